/*
 * Splits a command line into leading positional parameters and named options, each option carrying
 * the values that follow it. The Parse overloads either take an already split array or first split
 * a single string with the quote-aware regex. They then hand the array to the private constructor,
 * which builds Params and the option map once; the getters only read that map. Option lookups use
 * the case-insensitive comparer below when ignoreCase is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CommandLineParser
{
    public class CommandLineArgs
    {
        public static CommandLineArgs Parse(string args, bool ignoreCase)
        {
            return new CommandLineArgs(SplitHonoringQuotes(args), ignoreCase);
        }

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
            if (reparseSpaces)
            {
                args = ResplitHonoringQuotes(args);
            }

            return new CommandLineArgs(args, ignoreCase);
        }

        // Splits 'args' line honoring quotes
        public static string[] SplitHonoringQuotes(string args)
        {
            // Each match is either a run without whitespace or quotes, or quoted text with the
            // quotes dropped: a "b c" -x gives a, b c and -x, and "" gives an empty string.
            var list = (from Match m in System.Text.RegularExpressions.Regex.Matches(args, @"(?<match>[^\s""]+)|""(?<match>[^""]*)""") select m.Groups["match"].Value).ToArray();

            return list;
        }

        // Splits previously parsed arguments honoring quotes
        public static string[] ResplitHonoringQuotes(string[] args)
        {
            // Rejoins with single spaces, so quotes that survived inside elements are honored
            // again by the second split.
            string line = string.Join(" ", args);

            return SplitHonoringQuotes(line);
        }

        private CommandLineArgs(string[] args, bool ignoreCase)
        {
            _originalArgs = args;
            if (args == null)
            {
                // A null array yields empty Params and no options, while OriginalArgs stays null.
                Params = new string[0];
                _optionsMap = new Dictionary<string, string[]>();
                return;
            }

            // before first option found assume the remaining part contains arguments
            var paramsArgs = new List<string>();
            int i;
            for (i = 0; i < args.Length; ++i)
            {
                if (IsOption(args[i]))
                    break;

                paramsArgs.Add(args[i]);
            }
            // For in.txt out.txt -v -f a b, Params is in.txt and out.txt; v gets no values and f
            // gets a and b.
            Params = paramsArgs.ToArray();

            // Names compare as in _optionsMap, so with ignoreCase -F a -f b leaves F with only b.
            var optionsArgs = ignoreCase ? new Dictionary<string, List<string>>(new CaseInsensitiveStringComparer()) : new Dictionary<string, List<string>>();
            if (i < args.Length)
            {
                // Only the first character is removed, so --name is stored as -name.
                string currentOption = args[i].Substring(1, args[i].Length - 1); // strip '-'/'/'
                optionsArgs[currentOption] = new List<string>();
                ++i;
                for (; i < args.Length; ++i)
                {
                    if (!IsOption(args[i]))
                    {
                        optionsArgs[currentOption].Add(args[i]);
                    }
                    else
                    {
                        currentOption = args[i].Substring(1, args[i].Length - 1); // strip '-'/'/'
                        // A repeated option starts a fresh list, so -f a -f b leaves f with only
                        // b.
                        optionsArgs[currentOption] = new List<string>();
                    }
                }
            }

            if (ignoreCase)
            {
                _optionsMap =
                    new Dictionary<string, string[]>(new CaseInsensitiveStringComparer());

            }
            else
            {
                _optionsMap = new Dictionary<string, string[]>();

            }
            foreach (var item in optionsArgs)
            {
                _optionsMap.Add(item.Key, item.Value.ToArray());
            }
        }

        private bool IsOption(string s)
        {
            // A lone - or / is a value, not an option; any longer token starting with either, such
            // as -5 or /tmp, counts as an option.
            bool result = (s != null && s.Length > 1 && (s[0] == '-' || s[0] == '/'));
            return result;
        }

        public string[] Params { get; private set; }

        public string[] OriginalArgs
        {
            get { return _originalArgs; }
        }

        public bool HasOption(string opt)
        {
            return _optionsMap.ContainsKey(opt);
        }

        public string GetOptionArg(string opt)
        {
            // Returns null both when the option is absent and when it has no values; use HasOption
            // to tell them apart.
            string result = null;
            if (HasOption(opt))
            {
                string[] optArgs = _optionsMap[opt];
                if (optArgs.Length > 0)
                {
                    result = optArgs[0];
                }
            }
            return result;
        }

        public string[] GetOptionArgs(string opt)
        {
            if (HasOption(opt))
            {
                // Returns the stored array itself, not a copy.
                return _optionsMap[opt];
            }

            return null;
        }

        public int ParamsCount
        {
            get { return Params.Length; }
        }

        public int OptionsCount
        {
            get
            {
                return _optionsMap.Count;
            }
        }

        public IEnumerable<string> Options
        {
            get
            {
                return _optionsMap.Keys;
            }
        }

        private Dictionary<string, string[]> _optionsMap;
        private string[] _originalArgs;
    }

    internal class CaseInsensitiveStringComparer : IEqualityComparer<string>
    {
        private System.Globalization.CultureInfo _cultureInfo;

        public CaseInsensitiveStringComparer(System.Globalization.CultureInfo cultureInfo)
        {
            _cultureInfo = cultureInfo;
        }

        public CaseInsensitiveStringComparer()
            : this(System.Globalization.CultureInfo.InvariantCulture)
        {
        }

        #region IEqualityComparer<string> Members

        public bool Equals(string x, string y)
        {
            if (x == null && y == null)
            {
                return true;
            }
            if (x == null && y != null)
            {
                return false;
            }
            if (x != null && y == null)
            {
                return false;
            }
            // Both sides are lowered with the same culture, and GetHashCode does the same, so
            // equal keys always hash alike; null hashes to 0.
            return x.ToLower(_cultureInfo) == y.ToLower(_cultureInfo);
        }

        public int GetHashCode(string obj)
        {
            int result = 0;
            if (obj != null)
            {
                result = obj.ToLower(_cultureInfo).GetHashCode();
            }

            return result;
        }

        #endregion
    }
}
