using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;

namespace EVTARA.FIT.FiberChek.Automation
{
    /// <summary>
    /// Helps to resolve a dependency issue by loading directly from a specified
    /// assembly directory
    /// </summary>
    public class AssemblyResolveHelper
    {
        static AssemblyResolveHelper()
        {
            // The handler is attached once, when the type is first used, so the first call to
            // AddAssemblyDirectory also hooks AssemblyResolve; the event fires only after normal
            // probing fails.
            System.AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(appDomain_AssemblyResolve);
        }

        /// <summary>
        /// Adds the assembly directory.
        /// </summary>
        /// <param name="assemblyDir">The assembly dir.</param>
        public static void AddAssemblyDirectory(string assemblyDir)
        {
            // A missing or empty directory is skipped silently, so callers get no error for a bad
            // path.
            if (string.IsNullOrEmpty(assemblyDir) || !Directory.Exists(assemblyDir))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(assemblyDir))
            {
                try
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext == ".exe" || ext == ".dll")
                    {
                        // GetAssemblyName reads the manifest without loading the file;
                        // non-assembly .dll or .exe files throw here and are skipped by the catch.
                        AssemblyName assyName = AssemblyName.GetAssemblyName(file);
                        IList<AssemblyName> names;
                        if (_AssyNames.ContainsKey(assyName.Name))
                        {
                            names = _AssyNames[assyName.Name];
                        }
                        else
                        {
                            names = new List<AssemblyName>();
                            _AssyNames.Add(assyName.Name, names);
                        }
                        // Duplicates are not filtered, so adding the same directory twice lists
                        // each file twice, which makes the count exceed one for that name.
                        names.Add(assyName);
                    }
                }
                catch
                {
                    // ignore errors and just continue onto the next file;
                }
            }
        }
        
        /// <summary>
        /// Resolves a requested assembly from the registered assembly directories
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The args.</param>
        /// <returns></returns>
        private static Assembly appDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly assy = null;
            try
            {
                AssemblyName assyName = new AssemblyName(args.Name);
                if (_AssyNames.ContainsKey(assyName.Name))
                {
                    IList<AssemblyName> names = _AssyNames[assyName.Name];
                    AssemblyName foundAssyName = null;
                    // A single candidate is used whatever version was requested.
                    if (names.Count == 1)
                    {
                        foundAssyName = names[0];
                    }
                    else if (names.Count > 1)
                    {
                        // try to match up the version first
                        foundAssyName = names.FirstOrDefault(a => a.Version == assyName.Version);
                        if (foundAssyName == null)
                        {
                            // no matching version found, so take the highest version number of any found
                            foundAssyName = names.OrderByDescending(a => a.Version).First();
                        }
                    }

                    if (foundAssyName != null)
                    {
                        // LoadFrom uses the load-from context, so the file is loaded from the
                        // registered directory path.
                        assy = Assembly.LoadFrom(foundAssyName.CodeBase);
                    }
                }
            }
            catch
            {
                // just ignore all errors
            }

            // Returning null lets the runtime report the original load failure.
            return assy;
        }

        #region attributes
        /// <summary>
        /// Keyed by simple name, so one name can map to several versions from different
        /// directories.
        /// </summary>
        static IDictionary<string, IList<AssemblyName>> _AssyNames
            = new Dictionary<string, IList<AssemblyName>>();

        #endregion
    }
}
