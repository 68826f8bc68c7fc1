using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CommandLineParser
{

	/// <summary>
	/// Command Line Arguments Parser Class
	/// </summary>
	public class CommandLineArgs
	{

		#region Static Methods

		/// <summary>
		/// Parse the application entry point command string arguments
		/// </summary>
		public static CommandLineArgs Parse(string args, bool ignoreCase)
		{
			// break up the string honoring quotes
			return new CommandLineArgs(SplitHonoringQuotes(args), ignoreCase);
		}

		/// <summary>
		/// Parse the application entry point command line arguments
		/// </summary>
		/// <param name="args"></param>
		/// <returns></returns>
		public static CommandLineArgs Parse(string[] args)
		{
			return new CommandLineArgs(args, true);
		}

		public static CommandLineArgs Parse(string[] args, bool ignoreCase)
		{
			return new CommandLineArgs(args, ignoreCase);
		}

		public static CommandLineArgs Parse(string[] args, bool reparseSpaces, bool ignoreCase)
		{
			// the primary purpose of this is to preserve the proper spacing to allow for double quoted strings.
			if (reparseSpaces)
				args = ResplitHonoringQuotes(args);
			return new CommandLineArgs(args, ignoreCase);
		}

		public static string[] SplitHonoringQuotes(string args)
		{
			// Each token is a run of characters without spaces or quotes, or quoted text with the
			// quotes removed. For example `a "b c" d` gives ["a", "b c", "d"], and `""` gives an
			// empty token. A quote inside a run ends that token.
			var parsedArgs = from Match m in Regex.Matches(args, "(?<match>[^\\s\"]+)|\"(?<match>[^\"]*)\"")
							 select m.Groups["match"].Value;
			return parsedArgs.ToArray();
		}

		public static string[] ResplitHonoringQuotes(string[] args)
		{
			// Tokens are rejoined with single spaces and then split again. For example ["-p",
			// "\"a", "b\""] gives ["-p", "a b"]. Runs of spaces inside the quotes collapse to one.
			return SplitHonoringQuotes(string.Join(" ", args));
		}

		/// <summary>
		/// Parse the application entry point command line arguments
		/// </summary>
		/// <param name="args"></param>
		private CommandLineArgs(string[] args, bool ignoreCase)
		{
			_originalArgs = args;

			// Null input gives no params and no options, while OriginalArgs stays null.
			if (args == null)
			{
				this.Params = new string[0];
				_optionsMap = new Dictionary<string, string[]>();
				return;
			}
				
			//collect command line params
			List<string> paramsTemp = new List<string>();
			int i = 0;
			// Only tokens before the first option are params. After that, every non-option token
			// belongs to the most recent option.
			while (i < args.Length && !this.IsOption(args[i]))
			{
				paramsTemp.Add(args[i]);
				i++;
			}

			this.Params = paramsTemp.ToArray();

			//collect command line options along with their options arguments
			// The names compare as the final map compares them, so "-A x -a y" leaves a = ["y"].
			Dictionary<string, List<string>> optionsMapTemp = ignoreCase ? new Dictionary<string, List<string>>(new CaseInsensitiveStringComparer()) : new Dictionary<string, List<string>>();
			if (i < args.Length)
			{
				// Only the leading '-' or '/' is stripped, so "--x" is stored under "-x".
				string opt = args[i].Substring(1, args[i].Length - 1);
				optionsMapTemp[opt] = new List<string>();
				i++;
				while (i < args.Length)
				{
					//if its an new option then we cease insertion into the current options
					if (IsOption(args[i]))
					{
						opt = args[i].Substring(1, args[i].Length - 1);
						// A repeated option starts a new list, so "-f a -f b" leaves f = ["b"].
						optionsMapTemp[opt] = new List<string>();
					}
					else
					{
						optionsMapTemp[opt].Add(args[i]);
					}
					i++;
				}
			}

			//create a private dictionary based on the input parameter of the constructor
			if(ignoreCase)
				_optionsMap = new Dictionary<string, string[]>(new CaseInsensitiveStringComparer());
			else
				_optionsMap = new Dictionary<string, string[]>();

			foreach (KeyValuePair<string , List<string>> opt in optionsMapTemp)
			{
				_optionsMap.Add(opt.Key, opt.Value.ToArray());
			}
		}

		/// <summary>
		/// Function to determine if current argument is an option or not
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		private bool IsOption(string s)
		{
			// A lone "-" or "/" is a param. "-5" and paths such as "/tmp" count as options.
			return s != null && s.Length > 1 && (s[0] == '-' || s[0] == '/');
		}

		#endregion
		
		#region Properties

		/// <summary>
		/// Command Line Params
		/// </summary>
		public string[] Params { get; private set; }

		/// <summary>
		/// The original arguments passed to this object
		/// </summary>
		public string[] OriginalArgs
		{
			get { return _originalArgs; }
		}

		/// <summary>
		/// Command Line Options
		/// </summary>
		public bool HasOption(string opt)
		{
			return _optionsMap.ContainsKey(opt);
		}

		/// <summary>
		/// Get the first command line args for a given option
		/// </summary>
		public string GetOptionArg(string opt)
		{
			string optionArg = null;

			if (HasOption(opt))
			{
				string[] optionArgs = _optionsMap[opt];
				// An option with no arguments returns null here, the same as an absent option. Use
				// HasOption to tell them apart.
				if (optionArgs.Length >= 1)
					optionArg = optionArgs[0];
			}

			return optionArg;
		}

		/// <summary>
		/// Get all the option arguments for a given option
		/// </summary>
		/// <param name="opt"></param>
		/// <returns>if there's args for the option, return them. otherwise return null</returns>
		public string[] GetOptionArgs(string opt)
		{
			// An option given without arguments returns an empty array. Null means the option is
			// absent.
			if (HasOption(opt))
				return _optionsMap[opt];

			return null;
		}

		/// <summary>
		/// The count of parameters in the command line args
		/// </summary>
		public int ParamsCount { get { return this.Params.Length; } }

		/// <summary>
		/// The count of options in the command line args
		/// </summary>
		public int OptionsCount { get { return _optionsMap.Count; } }

		public IEnumerable<string> Options { get { return _optionsMap.Keys; } }

		#endregion

		#region Data Members
		
		/// <summary>
		/// Dictionary containing the options and their arguments
		/// </summary>
		private Dictionary<string, string[]> _optionsMap;

		private string[] _originalArgs;

		#endregion
	}

	#region Case-insensitive string comparer
	/// <summary>
	/// String comparer to check case insensitive equality, needed for comparing options while ignoring case
	/// </summary>
	class CaseInsensitiveStringComparer : IEqualityComparer<string>
	{
		/// <summary>
		/// Equals and GetHashCode lower-case with the same culture, which the dictionary needs to
		/// stay consistent.
		/// </summary>
		public bool Equals(string x, string y)
		{
			if (x == null && y == null)
				return true;
			else if(x == null && y != null)
				return false;
			else if(x != null && y == null)
				return false;
			else
				return x.ToLower(_cultureInfo) == y.ToLower(_cultureInfo);
		}

		public int GetHashCode(string obj)
		{
			int hashCode = 0;
			if (obj != null)
				hashCode = obj.ToLower(_cultureInfo).GetHashCode();
			return hashCode;
		}

		System.Globalization.CultureInfo _cultureInfo;

		public CaseInsensitiveStringComparer(System.Globalization.CultureInfo cultureInfo)
		{
			_cultureInfo = cultureInfo;
		}

		/// <summary>
		/// With invariant culture, option matching does not depend on the machine's locale.
		/// </summary>
		public CaseInsensitiveStringComparer()
			: this(System.Globalization.CultureInfo.InvariantCulture)
		{
		}

	}
	#endregion
}
