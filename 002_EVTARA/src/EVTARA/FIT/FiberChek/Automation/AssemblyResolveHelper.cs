/*
 * Lets the process load assemblies from extra folders. AddAssemblyDirectory indexes every .exe and
 * .dll that carries an assembly name, keyed by simple name. The AssemblyResolve handler, attached
 * once by the static constructor, picks a match from that index when the runtime cannot find an
 * assembly itself. Both members share the static _AssyNames map, so a folder must be added before
 * the load that needs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;

namespace EVTARA.FIT.FiberChek.Automation
{
    public class AssemblyResolveHelper
    {
        /// <summary>
        /// Runs before the class is first used, so the handler is already attached by the time
        /// AddAssemblyDirectory fills the map.
        /// </summary>
        static AssemblyResolveHelper()
        {
            AppDomain.CurrentDomain.AssemblyResolve += appDomain_AssemblyResolve;
        }

        /// <summary>
        /// Keyed by simple name with the default case-sensitive comparer; each list holds every
        /// file found under that name, including repeats when a folder is added twice.
        /// </summary>
        private static IDictionary<string, IList<AssemblyName>> _AssyNames = new Dictionary<string, IList<AssemblyName>>();

        public static void AddAssemblyDirectory(string assemblyDir)
        {
            if (string.IsNullOrEmpty(assemblyDir) || !Directory.Exists(assemblyDir))
                return;

            foreach (string assyFname in Directory.GetFiles(assemblyDir))
            {
                try
                {
                    string assyExt = Path.GetExtension(assyFname).ToLowerInvariant();
                    if (assyExt == ".exe" || assyExt == ".dll")
                    {
                        // Throws for native DLLs and other non-assembly files; the empty catch
                        // skips them and goes on with the next file.
                        AssemblyName assyName = AssemblyName.GetAssemblyName(assyFname);
                        IList<AssemblyName> alternatives;
                        if (_AssyNames.ContainsKey(assyName.Name))
                        {
                            alternatives = _AssyNames[assyName.Name];
                        }
                        else
                        {
                            alternatives = new List<AssemblyName>();
                            _AssyNames.Add(assyName.Name, alternatives);
                        }
                        alternatives.Add(assyName);
                    }
                }
                catch { }
            }
        }

        private static Assembly appDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly result = null;
            try
            {
                AssemblyName assyName = new AssemblyName(args.Name);
                if (_AssyNames.ContainsKey(assyName.Name))
                {
                    var alternatives = _AssyNames[assyName.Name];
                    AssemblyName goodAssyName = null;
                    if (alternatives.Count == 1) // only one candidate - take it
                    {
                        goodAssyName = alternatives[0];
                    }
                    else if (alternatives.Count > 1) // if multiple candidates, prefer the exact version, otherwise the highest version number
                    {
                        goodAssyName = alternatives.FirstOrDefault(a => a.Version == assyName.Version);
                        if (goodAssyName == null)
                            goodAssyName = alternatives.OrderByDescending(a => a.Version).First();
                    }
                    // CodeBase is the file location recorded by GetAssemblyName; returning null
                    // leaves the runtime to raise its usual load failure.
                    if (goodAssyName != null)
                        result = Assembly.LoadFrom(goodAssyName.CodeBase);
                }
            }
            catch { }

            return result;
        }

    }
}
