using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CommandLineParser {

   /// <summary>
   /// Class used to parse the CommandLine.
   /// A command line is composed of parameters and options. 
   /// Options begins with a dash or a slash and can be followed by zero or many option parameters
   /// </summary>
   public class CommandLineArgs {

      /// <summary>
      /// Create a CommandLineArg base on the provided command line string. The command line string will be split "on the fly" to create the arguments array.
      /// </summary>
      /// <param name="args">The command line string as it is typically received by the Main</param>
      /// <param name="ignoreCase">True to ignore casing for options</param>
      /// <returns>The arguments hierachy as a <see cref="CommandLineArgs"/> instance.</returns>
      public static CommandLineArgs Parse(string args, bool ignoreCase) {
         // Quotes are removed by the split, so a value like "C:\My Files" becomes one argument
         // without quote marks.
         return new CommandLineArgs(SplitHonoringQuotes(args), ignoreCase);
      }

      /// <summary>
      /// Create a CommandLineArg using the specified arguments, using a case insensitive comparer.
      /// </summary>
      /// <param name="args">The command line arguments as they are typically received by the Main</param>
      /// <returns>The arguments hierachy as a <see cref="CommandLineArgs"/> instance.</returns>
      public static CommandLineArgs Parse(string[] args) {
         return new CommandLineArgs(args, true);
      }

      /// <summary>
      /// Create a CommandLineArg using the specified arguments.
      /// </summary>
      /// <param name="args">The command line arguments as they are typically received by the Main</param>
      /// <param name="ignoreCase">True to ignore casing for options</param>
      /// <returns>The arguments hierachy as a <see cref="CommandLineArgs"/> instance.</returns>
      public static CommandLineArgs Parse(string[] args, bool ignoreCase) {
         return new CommandLineArgs(args, ignoreCase);
      }

      /// <summary>
      /// Create a CommandLineArg using the specified arguments.
      /// </summary>
      /// <param name="args">The command line arguments as they are typically received by the Main</param>
      /// <param name="reparseSpaces">True to reparse the array to look for quoted spaces indicating that an argument contains spaces.  This is useful for seemingly broken command-line symbolic links.</param>
      /// <param name="ignoreCase">True to ignore casing for options</param>
      /// <returns>The arguments hierachy as a <see cref="CommandLineArgs"/> instance.</returns>
      public static CommandLineArgs Parse(string[] args, bool reparseSpaces, bool ignoreCase) {
         if (reparseSpaces) {
            // Joining then splitting again merges pieces that a caller already split inside a
            // quoted span, for example a,"b and c" become one argument b c.
            args = ResplitHonoringQuotes(args);
         }
         return new CommandLineArgs(args, ignoreCase);
      }


      /// <summary>
      /// Splits and strips quotes off of each major command line argument.  
      /// If encapsulated in quotes, the quotes are still removed, although the enclosed portion is preserved.
      /// Broken quotes (such as a,"b c",d) are still parsed and stripped, but ignored otherwise.
      /// </summary>
      /// <remarks>Default Split(new char[]{' '}) maintains all substrings except those that are separated by more than one delimiter.  Quotes are preserved as well.</remarks>
      public static string[] SplitHonoringQuotes(string args) {
         // Each match is either a run of characters with no whitespace or quote, or a quoted span
         // whose quotes are dropped; an empty pair "" yields an empty argument.
         return (from Match m in Regex.Matches(args, @"(?<match>[^\s""]+)|""(?<match>[^""]*)""")
                 select m.Groups["match"].Value).ToArray();
      }

      /// <summary>
      /// Resplit the parameter array by respecting quotes.
      /// Useful for simulated command line pipes which lose surrounded quotes.
      /// </summary>
      /// <remarks>Default Split(new char[]{' '}) maintains all substrings except those that are separated by more than one delimiter.  Quotes are preserved as well.</remarks>
      public static string[] ResplitHonoringQuotes(string[] args) {
         string joined = string.Join(" ", args);
         return SplitHonoringQuotes(joined);
      }

      /// <summary>
      /// Initializes a new instance of the CommandLineArgs class.
      /// </summary>
      /// <param name="args">Arguments to parses.</param>
      /// <param name="ignoreCase">Ignore case for options.</param>
      private CommandLineArgs(string[] args, bool ignoreCase) {
         // The original array is kept as passed, including null, even though the parsed members
         // are never null.
         _originalArgs = args;
         if (args == null) {
            Params = new string[0];
            _optionsMap = new Dictionary<string, string[]>();
            return;
         }

         //First extract all params
         //Params app_name param1 param2 ... paramn -a1 optionarg1 optionarg2 ... optionargn -a2 ...
         List<string> tmp_params = new List<string>();
         int i = 0;
         // Plain parameters are only those before the first option; anything after it is treated
         // as an option argument.
         for (; i < args.Length; i++) {
            if (IsOption(args[i])) {
               break;
            }
            tmp_params.Add(args[i]);
         }
         Params = tmp_params.ToArray();


         //Now get all options
         // The names compare as the final map compares them, so an option repeated in another
         // case replaces its earlier entry too.
         Dictionary<string, List<string>> tmp_optionsMap = ignoreCase ? new Dictionary<string, List<string>>(new CaseInsensitiveStringComparer()) : new Dictionary<string, List<string>>();
         // When no option is present the map stays empty, and the option-name dictionary below is
         // still created so lookups work.
         if (i < args.Length) {

            //Create the new option list
            string curr_option = args[i].Substring(1, args[i].Length - 1);
            tmp_optionsMap[curr_option] = new List<string>();

            //Get all arguments for all options found
            i++;
            for (; i < args.Length; i++) {
               if (!IsOption(args[i])) {
                  tmp_optionsMap[curr_option].Add(args[i]);
               }
               else {

                  //Detect a new option
                  curr_option = args[i].Substring(1, args[i].Length - 1);
                  // A repeated option replaces its earlier entry, so only the arguments after its
                  // last occurrence are kept.
                  tmp_optionsMap[curr_option] = new List<string>();
               }
            }
         }

         //Time to instanciate the map, remove dynamic container
         if (ignoreCase) {
            // Case is only ignored for option names; parameters and option arguments keep their
            // case.
            _optionsMap = new Dictionary<string, string[]>(new CaseInsensitiveStringComparer());
         }
         else {
            _optionsMap = new Dictionary<string, string[]>();
         }
         foreach (var keyValue in tmp_optionsMap) {
            _optionsMap.Add(keyValue.Key, keyValue.Value.ToArray());
         }
      }


      /// <summary>
      /// Parameter to put at the begining of an option
      /// </summary>
      /// <param name="s">String to check.</param>
      /// <returns>True if the given string is an option, false otherwise.</returns>
      private Boolean IsOption(String s) {
         // A lone dash or slash is not an option, so it is kept as a parameter or option argument;
         // negative numbers such as -5 count as options.
         return s != null && s.Length > 1 && (s[0] == '-' || s[0] == '/');
      }

      /// <summary>
      /// Gets all parameters.
      /// </summary>
      public String[] Params {
         get;
         private set;
      }

      /// <summary>
      /// Gets the original string that was used to construct this instance.
      /// </summary>
      public String[] OriginalArgs {
         get {
            return _originalArgs;
         }
      }
      /// <summary>
      /// Say if a given option is found.
      /// </summary>
      /// <param name="opt">Option to check.</param>
      /// <returns>True if the given option exists, false otherwise.</returns>
      public Boolean HasOption(String opt) {
         // Case sensitivity follows the comparer chosen at construction; a null option name throws
         // from the dictionary.
         return _optionsMap.ContainsKey(opt);
      }

      /// <summary>
      /// Return only the first arg for a given option.
      /// </summary>
      /// <param name="opt">Option to get.</param>
      /// <returns>First parameter of the option or null if option doesn't exist.</returns>
      public String GetOptionArg(String opt) {
         String optionArg = null;
         if (HasOption(opt)) {
            String[] args = _optionsMap[opt];

            // Leave NULL if there are no option arguments; don't force empty string.
            if (args.Length > 0) {
               optionArg = args[0];
            }
         }
         return optionArg;
      }

      /// <summary>
      /// Retrieve all option parameters.
      /// </summary>
      /// <param name="opt">Option to retrieve.</param>
      /// <returns>All arguments or null if option doesn't exist.</returns>
      public String[] GetOptionArgs(String opt) {
         if (HasOption(opt)) {
            // Returns the stored array itself, so changes by the caller show up in later lookups.
            return _optionsMap[opt];
         }
         return null;
      }

      /// <summary>
      /// Gets the number of parameters on the command line.
      /// </summary>
      public int ParamsCount {
         get {
            return Params.Length;
         }
      }

      /// <summary>
      /// Gets the number of options on the command line.
      /// </summary>
      public int OptionsCount {
         get {
            return _optionsMap.Count;
         }
      }

      /// <summary>
      /// Gets all the option names.
      /// </summary>
      public IEnumerable<String> Options {
         get {
            return _optionsMap.Keys;
         }
      }

      /// <summary>
      /// Store options path 
      /// key is option
      /// Value is option parameters
      /// </summary>
      private Dictionary<String, String[]> _optionsMap;
      private String[] _originalArgs;
   }


   /// <summary>
   /// Case insensitive comparer.
   /// </summary>
   class CaseInsensitiveStringComparer : IEqualityComparer<String> {

      /// <summary>
      /// Initializes a new instance of the CaseInsensitiveStringComparer class.
      /// </summary>
      /// <param name="cultureInfo">Culture info used for convert data.</param>
      public CaseInsensitiveStringComparer(CultureInfo cultureInfo) {
         _cultureInfo = cultureInfo;
      }

      /// <summary>
      /// Initializes a new instance of the CaseInsensitiveStringComparer class.
      /// </summary>
      public CaseInsensitiveStringComparer() : this(CultureInfo.InvariantCulture) {}

      /// <summary>
      /// Say if two strings are equals.
      /// </summary>
      /// <param name="x">The first string to compare.</param>
      /// <param name="y">The second string to compare.</param>
      /// <returns>True if the two string are equals, false otherwise.</returns>
      public Boolean Equals(String x, String y) {
         if (x == null && y == null) {
            return true;
         }
         else if (x == null && y != null) {
            return false;
         }
         else if (x != null && y == null) {
            return false;
         }

         // Both sides are lowered with the same culture, so equality agrees with GetHashCode
         // below, which the dictionary relies on.
         return x.ToLower(_cultureInfo) == y.ToLower(_cultureInfo);
      }

      /// <summary>
      /// Calculate the hashCode of the given string.
      /// </summary>
      /// <param name="obj">The string used to calculate the hashcode.</param>
      /// <returns>The calculated hashcode.</returns>
      public Int32 GetHashCode(String obj) {
         Int32 hashCode = 0;
         if (obj != null) {
            // Null hashes to 0 so a null value never throws here.
            hashCode = obj.ToLower(_cultureInfo).GetHashCode();
         }
         return hashCode;
      }

      private CultureInfo _cultureInfo;
   }
}
