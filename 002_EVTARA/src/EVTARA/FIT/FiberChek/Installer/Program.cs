/*
 * Runs as an installer command: with install or uninstall it settles the version, edition and
 * build type from options or the executable's assembly version, sends a JSON lifecycle event by
 * HTTP POST, and then writes a timestamped record under the machine registry key. Static fields
 * carry the parsed options from Main to the recording methods, so Main must fill them before
 * calling those methods. The install history kept in the registry feeds the next install's event
 * through the reinstall check, so that check has to run before the new record is written. An event
 * that cannot be sent is saved base64-encoded in a log file. A separate option only sets the exit
 * code from the Windows version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.ComponentModel;
using System.Globalization;
using Microsoft.Win32;
using System.Reflection;
using System.Collections;
using System.Text;
using System.Net;
using System.Xml.Linq;
using EVTARA.FIT.Analytics;
using EVTARA.FIT.SST;
using EVTARA.FIT.FiberChek.Automation;

namespace EVTARA.FIT.FiberChek.Installer
{
    static class Program
    {
        /// <summary>
        /// Parsed application version; its first two parts name the per-version data folder used
        /// for unsent events.
        /// </summary>
        private static Version _AppVersion;
        /// <summary>
        /// Version text exactly as recorded in events and registry records; IsReinstall compares it
        /// verbatim.
        /// </summary>
        private static string _AppVersionString;
        /// <summary>
        /// Edition name used in records; the command-line code ATT becomes VALDARIX, and any other
        /// code is kept as given.
        /// </summary>
        private static string _AppEdition;
        private static string _EditionCode;
        private static bool _Debug;
        /// <summary>
        /// Installer type and previous version stay null unless passed, and only install events
        /// carry them.
        /// </summary>
        private static string _InstallerType;
        private static string _PreviousVersion;
        /// <summary>
        /// Defaults to Release when the option is missing or blank.
        /// </summary>
        private static string _BuildType;

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                var cmdlineArgs = CommandLineParser.CommandLineArgs.Parse(args);

                // The dir option is handled first because the relative executable name,
                // Environment.xml and the recorded install location all resolve against the
                // current directory; a directory that does not exist is silently ignored.
                string arg = cmdlineArgs.GetOptionArg("dir");
                if (!string.IsNullOrWhiteSpace(arg) && Directory.Exists(arg))
                {
                    Environment.CurrentDirectory = arg;
                    AssemblyResolveHelper.AddAssemblyDirectory(arg);
                }
                
                if (cmdlineArgs.HasOption("install") || cmdlineArgs.HasOption("uninstall"))
                {
                    #region Init version number, edition
                    // Check if application version is overridden
                    bool hasOverridenVersion = false;
                    // A ver4 value that Version.TryParse rejects, such as "abc" or a lone "5", is
                    // discarded, and the file version then overwrites the string as well.
                    if (cmdlineArgs.HasOption("ver4"))
                    {
                        _AppVersionString = cmdlineArgs.GetOptionArg("ver4");
                        hasOverridenVersion = Version.TryParse(_AppVersionString, out _AppVersion);
                    }

                    // App version number was not overridden, use the file version number
                    if (!hasOverridenVersion)
                    {
                        var assemblyName = AssemblyName.GetAssemblyName("FiberChekPRO.exe");
                        _AppVersion = assemblyName.Version;
                        _AppVersionString = _AppVersion.ToString(4);
                    }

                    _EditionCode = "STD";
                    if (cmdlineArgs.HasOption("edition"))
                        _EditionCode = cmdlineArgs.GetOptionArg("edition");
                    // The trimmed code is compared, but the untrimmed code is what gets stored as
                    // the edition.
                    if (_EditionCode != null && _EditionCode.Trim() == "ATT")
                        _AppEdition = "VALDARIX";
                    else
                        _AppEdition = _EditionCode;

                    _BuildType = cmdlineArgs.GetOptionArg("buildtype");
                    _BuildType = string.IsNullOrWhiteSpace(_BuildType) ? "Release" : _BuildType;

                    #endregion

                    // A missing or non-numeric timeout falls back to 5000.
                    if (!int.TryParse(cmdlineArgs.GetOptionArg("timeout"), out int shutdownTimeout))
                        shutdownTimeout = 5000;

                    if (cmdlineArgs.HasOption("prevVer"))
                        _PreviousVersion = cmdlineArgs.GetOptionArg("prevVer");

                    if (cmdlineArgs.HasOption("install"))
                    {
                        // Applied before the event is built, because ActMonRecordInstall reads the
                        // same setting back through IsActMonDisabled; a value other than true or
                        // false leaves the file untouched.
                        if (cmdlineArgs.HasOption("enableam") && bool.TryParse(cmdlineArgs.GetOptionArg("enableam"), out bool isActMonEnabled))
                            EnableActMon(isActMonEnabled);

                        if (cmdlineArgs.HasOption("type"))
                            _InstallerType = cmdlineArgs.GetOptionArg("type");

                        // The event is sent before the registry is updated, so the reinstall check
                        // sees only earlier records and not this install.
                        ActMonRecordInstall(shutdownTimeout);

                        RegistryRecordInstall();
                    }
                    else if (cmdlineArgs.HasOption("uninstall"))
                    {
                        // Same order as install: the event is sent before the uninstall record is
                        // written.
                        ActMonRecordUninstall(shutdownTimeout);

                        RegistryRecordUninstall();
                    }
                }
                else if (cmdlineArgs.HasOption("winVer"))
                {
                    // Set exit code that can be read from installation script to know whether using the win 7 or win 8 installer
                    Version version = Environment.OSVersion.Version;
                    // Only versions 6.2 and 6.3 give the non-zero codes 80 and 81; any other
                    // version, such as 6.1 or 10.0, gives 0.
                    if (version.Major == 6)
                    {
                        if (version.Minor == 2) // Microsoft Windows 8
                            Environment.ExitCode = 80;
                        else if (version.Minor == 3) // Microsoft Windows 8.1
                            Environment.ExitCode = 81;
                        else
                            Environment.ExitCode = 0;
                    }
                    else
                        Environment.ExitCode = 0;
                }
            }
            catch (Exception exc)
            {
                // Any failure in either branch is shown in a dialog, traced, and turned into exit
                // code 1 so the calling script can detect it.
                MessageBox.Show(exc.ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Trace.WriteLine(exc);
                Environment.ExitCode = 1;
            }
        }
        
        /// <summary>
        /// Serves both install and uninstall: the uninstall flag only flips the Action in the
        /// event, while the send and the fallback save are the same.
        /// </summary>
        private static void ActMonRecordInstall(int shutdownTimeout, bool uninstall = false)
        {
            bool isActMonDisabled = IsActMonDisabled();

            AnalyticsConfig config = new AnalyticsConfig();
            RegistryKey fcProKey = Registry.LocalMachine.OpenSubKey(@"Software\EVTARA\FiberChekPRO", false);
            // MachineID must exist under the key as a GUID string; it becomes the client ID sent
            // with the event.
            config.ClientID = new Guid((string) fcProKey.GetValue("MachineID"));
            object value = fcProKey.GetValue("IsInternalMachine");
            // Only a DWORD value, which arrives boxed as int, greater than zero marks an internal
            // machine; a string or missing value leaves the default.
            if (value != null && value is int)
                config.IsInternalMachine = (int) value > 0;

            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string appEdition = "";
            switch (_AppEdition)
            {
                case "VALDARIX": appEdition = " ATT"; break;
                case "BT": appEdition = " BT"; break;
                case "Dalradex": appEdition = " VZ"; break;
                default: break;
            }

            string appFolder = "FiberChekPRO " + _AppVersion.ToString(2) + appEdition;

            // Computed for uninstalls too, but only install events include it.
            bool isReinstall = IsReinstall();

            string programFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // On 64-bit Windows the default location is under Program Files (x86), and on 32-bit
            // Windows under Program Files.
            if (!Environment.Is64BitOperatingSystem)
                programFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string defaultInstallPath = Path.GetFullPath(Path.Combine(programFilesFolder, @"EVTARA\FiberChekPRO"));
            // Both paths are normalized with GetFullPath and compared ignoring case.
            bool isDefaultInstLoc = string.Equals(Path.GetFullPath(Environment.CurrentDirectory), defaultInstallPath, StringComparison.InvariantCultureIgnoreCase); // Default install path should always be C:\Program Files (x86)\EVTARA\FiberChekPRO
            // Both flags are inverted here, because the callee takes isInstall and isActMonEnabled
            // while this method holds uninstall and isActMonDisabled.
            string json = GetAppInstallString(!uninstall, config.ClientID, config.IsInternalMachine, isReinstall, isDefaultInstLoc, !isActMonDisabled);

            HttpWebResponse response = null;
            try
            {
                string baseUrl = string.Format("https://usagestats.example");
                HttpWebRequest req = (HttpWebRequest) WebRequest.Create(baseUrl + @"/ustatssvc?code=YOUR_FUNCTION_KEY&cmd=record");
                req.Method = "POST";
                req.ContentType = "text/plain; charset=utf-8";
                req.KeepAlive = false;
                Stream streamWrite = req.GetRequestStream();
                // Disposing the writer flushes the JSON and closes the request stream, which has
                // to happen before GetResponse is called.
                using (StreamWriter sw = new StreamWriter(streamWrite))
                {
                    sw.Write(json);
                }

                // GetResponse throws WebException on error statuses, so such failures arrive
                // through the catch with response still null.
                response = req.GetResponse() as HttpWebResponse;
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc.ToString());
            }

            // A 2xx status other than 200 is also treated as not delivered, and the event is
            // saved.
            if (response == null || response.StatusCode != HttpStatusCode.OK)
            {
                try
                {
                    // The saved file holds the same JSON, base64-encoded from its UTF-8 bytes.
                    // WriteAllText replaces any earlier file, so only the last unsent event per
                    // version folder is kept.
                    json = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
                    string logFilePath = Path.Combine(appDataPath, "EVTARA", appFolder, "InstallerLog");
                    // logFilePath names the file itself, so its parent is the folder that gets
                    // created.
                    Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));
                    File.WriteAllText(logFilePath, json);
                }
                catch (Exception exc)
                {
                    // A failed save is only traced, and the installer run continues.
                    Trace.WriteLine(exc.ToString());
                }
            }

            if (response != null)
                response.Close();
        }
        
        /// <summary>
        /// Builds the event as a property map and serializes it. Machine details are added only for
        /// installs; manufacturer and model are added only when monitoring is on or the machine is
        /// internal, and the user name only on internal machines.
        /// </summary>
        private static string GetAppInstallString(bool isInstall, Guid machineID, bool isInternalMachine, bool isReinstall, bool isDefaultInstLoc, bool isActMonEnabled)
        {
            var map = new PropertyMap();
            // The invariant culture keeps the timestamp format the same whatever the user's
            // locale.
            map.SetString("Timestamp", DateTime.Now.ToString(CultureInfo.InvariantCulture));

            #region Time Zone

            string timeZoneName;
            // Picks the daylight or standard name for the current moment, and the offset includes
            // daylight saving; a zone in standard time at UTC-8 gives its name followed by
            // (-08:00:00).
            if (TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now))
                timeZoneName = TimeZoneInfo.Local.DaylightName;
            else
                timeZoneName = TimeZoneInfo.Local.StandardName;
            TimeSpan utcOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            map.SetString("TimeZone", string.Format(CultureInfo.InvariantCulture, "{0} ({1})", timeZoneName, utcOffset));

            #endregion

            map.SetString("HitType", "Event");
            map.SetString("MachineID", machineID.ToString("D"));
            map.SetString("AppName", "FiberChekPRO");
            map.SetString("AppVersion", _AppVersionString);
            map.SetString("BuildType", _BuildType);
            map.SetString("AppEdition", _AppEdition);
            // On other machines the flag is left out rather than sent as false.
            if (isInternalMachine)
                map.SetBool("IsInternalMachine", true);
            map.SetString("InstallDirectory", Environment.CurrentDirectory);
            map.SetString("Category", "Application Lifecycle");
            map.SetString("Action", isInstall ? "Install" : "Uninstall");
            IPropertyMap eventProps = map.SetNewPropertyMap("EventProps");
            if (isInstall)
            {
                eventProps.SetString("OS", ComputerInfo.OS);
                if (isActMonEnabled || isInternalMachine)
                {
                    eventProps.SetString("ComputerMfg", ComputerInfo.Mfg);
                    eventProps.SetString("ComputerModel", ComputerInfo.Model);
                }
                eventProps.SetString("ComputerEncl", ComputerInfo.EnclosureType);
                eventProps.SetString("ComputerProc", ComputerInfo.Processor);
                eventProps.SetString("ComputerRAM", ComputerInfo.TotalRAMGB.ToString("f1") + " GB RAM");
                if (isInternalMachine)
                    eventProps.SetString("UserName", Environment.UserName);
                eventProps.SetBool("IsReinstall", isReinstall);
                eventProps.SetBool("IsDefaultInstLoc", isDefaultInstLoc);
                eventProps.SetString("InstallerType", _InstallerType);
                eventProps.SetString("PreviousVersion", _PreviousVersion);
            }
            // Sent for both install and uninstall, because it sits outside the install-only block.
            eventProps.SetBool("UStatsEnabled", isActMonEnabled);

            return map.ToJSONString(false);
        }

        private static void ActMonRecordUninstall(int shutdownTimeout)
        {
            ActMonRecordInstall(shutdownTimeout, true);
        }

        /// <summary>
        /// Null edition, installer type and build type are stored as empty strings. IsUninstall is
        /// stored as the text true or false so that GetInstallInfo can parse it back with
        /// bool.TryParse.
        /// </summary>
        private static void SaveToRegistryKey(InstallInfo info, RegistryKey key)
        {
            key.SetValue("Timestamp", info.Timestamp);
            key.SetValue("TimestampHex", info.TimestampHex); // 64-bit hex number used for sorting purpose
            key.SetValue("Version", info.Version);
            key.SetValue("Edition", info.Edition ?? string.Empty);
            key.SetValue("Location", info.Location);
            key.SetValue("InstallerType", info.InstallerType ?? string.Empty);
            key.SetValue("BuildType", info.BuildType ?? string.Empty);
            key.SetValue("IsUninstall", info.IsUninstall ? "true" : "false");
        }

        /// <summary>
        /// Writes a record only under its timestamp key and leaves Current untouched.
        /// </summary>
        private static void SaveToRegistry(InstallInfo info)
        {
            // HKLM\Software\EVTARA\FiberChekPRO
            RegistryKey fcProKey = Registry.LocalMachine.OpenSubKey(@"Software\EVTARA\FiberChekPRO", true);
            // HKLM\Software\EVTARA\FiberChekPRO\Installs
            RegistryKey installsKey = fcProKey.CreateSubKey("Installs");
            // HKLM\Software\EVTARA\FiberChekPRO\Installs\[64-bit hex time stamp]
            RegistryKey infoKey = installsKey.CreateSubKey(info.TimestampHex);
            SaveToRegistryKey(info, infoKey);
        }

        /// <summary>
        /// Reads back the timestamps plus the fields IsReinstall compares; build type and installer
        /// type are not read. Missing values become empty strings, and a missing or unreadable
        /// IsUninstall becomes false.
        /// </summary>
        private static InstallInfo GetInstallInfo(RegistryKey key)
        {
            var info = new InstallInfo();
            info.TimestampHex = TryToString(key.GetValue("TimestampHex"));
            info.Timestamp = TryToString(key.GetValue("Timestamp"));
            info.Version = TryToString(key.GetValue("Version"));
            info.Edition = TryToString(key.GetValue("Edition"));
            info.Location = TryToString(key.GetValue("Location"));
            bool.TryParse(TryToString(key.GetValue("IsUninstall")), out info.IsUninstall);
            return info;
        }

        /// <summary>
        /// Null gives an empty string; any other value is converted and trimmed, so a stored " 5.2
        /// " compares equal to "5.2".
        /// </summary>
        private static string TryToString(this object obj)
        {
            return (obj != null) ? obj.ToString().Trim() : string.Empty;
        }

        private static bool EqualsIgnoreCase(this string s1, string s2)
        {
            return string.Equals(s1, s2, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Returns one entry per timestamped record, in the order the subkey names come back.
        /// Current is skipped because it duplicates the latest install, and an absent Installs key
        /// gives an empty list.
        /// </summary>
        internal static IList<InstallInfo> GetInstallInfos()
        {
            var infos = new List<InstallInfo>();

            // HKLM\Software\EVTARA\FiberChekPRO\Installs
            RegistryKey installsKey = Registry.LocalMachine.OpenSubKey(@"Software\EVTARA\FiberChekPRO\Installs");
            if (installsKey != null)
            {
                foreach (string subKeyName in installsKey.GetSubKeyNames())
                {
                    // Don't include current installation in the output
                    if (!subKeyName.EqualsIgnoreCase("Current"))
                    {
                        RegistryKey subKey = installsKey.OpenSubKey(subKeyName);
                        InstallInfo info = GetInstallInfo(subKey);
                        subKey.Close();
                        infos.Add(info);
                    }
                }
                installsKey.Close();
            }

            return infos;
        }

        private static void RegistryRecordInstall()
        {
            var info = new InstallInfo();
            // ToBinary of a UTC time is the tick count with the kind bits set at the top.
            // Formatted as 16 uppercase hex digits, keys of equal width sort as text in the same
            // order as their times, and IsReinstall parses them back as hex numbers.
            info.TimestampHex = DateTime.UtcNow.ToBinary().ToString("X16", CultureInfo.InvariantCulture);
            info.Timestamp = DateTime.Now.ToString(CultureInfo.InvariantCulture);
            info.Version = _AppVersionString;
            info.Edition = _AppEdition;
            info.Location = Environment.CurrentDirectory;
            info.BuildType = _BuildType;
            info.InstallerType = _InstallerType;

            // HKLM\Software\EVTARA\FiberChekPRO
            RegistryKey fcProKey = Registry.LocalMachine.OpenSubKey(@"Software\EVTARA\FiberChekPRO", true);
            // HKLM\Software\EVTARA\FiberChekPRO\Installs
            RegistryKey installsKey = fcProKey.CreateSubKey("Installs");
            // HKLM\Software\EVTARA\FiberChekPRO\Installs\Current
            RegistryKey currentKey = installsKey.CreateSubKey("Current");
            // HKLM\Software\EVTARA\FiberChekPRO\Installs\[64-bit hex time stamp]
            RegistryKey infoKey = installsKey.CreateSubKey(info.TimestampHex);
            // The same data goes to Current, which each install replaces, and to a new timestamped
            // key that keeps the history.
            SaveToRegistryKey(info, currentKey);
            SaveToRegistryKey(info, infoKey);
        }

        /// <summary>
        /// Build type and installer type are not set here, so SaveToRegistryKey stores them as
        /// empty strings.
        /// </summary>
        private static void RegistryRecordUninstall()
        {
            var info = new InstallInfo();
            info.TimestampHex = DateTime.UtcNow.ToBinary().ToString("X16", CultureInfo.InvariantCulture);
            info.Timestamp = DateTime.Now.ToString(CultureInfo.InvariantCulture);
            info.Version = _AppVersionString;
            info.Edition = _AppEdition;
            info.Location = Environment.CurrentDirectory;
            info.IsUninstall = true;

            // HKLM\Software\EVTARA\FiberChekPRO
            RegistryKey fcProKey = Registry.LocalMachine.OpenSubKey(@"Software\EVTARA\FiberChekPRO", true);
            // HKLM\Software\EVTARA\FiberChekPRO\Installs
            RegistryKey installsKey = fcProKey.CreateSubKey("Installs");
            // HKLM\Software\EVTARA\FiberChekPRO\Installs\[64-bit hex time stamp]
            RegistryKey infoKey = installsKey.CreateSubKey(info.TimestampHex);
            SaveToRegistryKey(info, infoKey);

            // {REMOVE} HKLM\Software\EVTARA\FiberChekPRO\Installs\Current
            RegistryKey currentKey = installsKey.CreateSubKey("Current");
            InstallInfo currentInfo = GetInstallInfo(currentKey);
            // Current is removed only when it describes this same directory, ignoring case, so
            // uninstalling a copy elsewhere keeps the other install's Current record. Passing
            // false avoids an exception if the key is absent.
            if (currentInfo.Location.EqualsIgnoreCase(info.Location))
                installsKey.DeleteSubKeyTree("Current", false);
        }

        /// <summary>
        /// Version and edition must match exactly, while location ignores case; "last" means last
        /// in registry enumeration order. Returns false with no matching install, true with no
        /// matching uninstall, and otherwise compares their times.
        /// </summary>
        private static bool IsReinstall()
        {
            // Get all install infos including the current install
            IList<InstallInfo> infos = GetInstallInfos();

            // Get the most recent install with the same version number, edition and location
            InstallInfo lastRecordedInstall = infos.Where(f => !f.IsUninstall && f.Version == _AppVersionString && f.Edition == _AppEdition)
                .Where(f => f.Location.EqualsIgnoreCase(Environment.CurrentDirectory))
                .LastOrDefault();
            // No install has been recorded with the same version number, edition and directory? Then it's not a reinstall
            if (lastRecordedInstall == null) return false;

            // Get the most recent uninstall matching the criteria above
            InstallInfo lastRecordedUninstall = infos.Where(f => f.IsUninstall && f.Version == _AppVersionString && f.Edition == _AppEdition)
                .Where(f => f.Location.EqualsIgnoreCase(Environment.CurrentDirectory))
                .LastOrDefault();
            // No recorded install has been uninstalled? Then we are doing an upgrade installation
            if (lastRecordedUninstall == null) return true;

            // If the most recent installation came after the last uninstall or the same same time, then we are doing an upgrade installation (of the same application version). 
            // The same timestamp is possible when the update file was broken and the application cannot run, so the application will not get a chance to write the timestamp of the usage log.
            // This means we are sure that we are not losing any usage log data.
            long lastRecordedInstallTime; // install timestamp which is in 64-bit hex format
            long.TryParse(lastRecordedInstall.TimestampHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out lastRecordedInstallTime);
            long lastRecordedUninstallTime; // uninstall timestamp which is in 64-bit hex format
            long.TryParse(lastRecordedUninstall.TimestampHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out lastRecordedUninstallTime);
            // A timestamp that fails to parse counts as 0. For example, an install at 100 and an
            // uninstall at 90 give true, an uninstall at 110 gives false, and both at 100 give
            // true.
            if (lastRecordedUninstallTime > lastRecordedInstallTime)
                return false;
            else
                return true;
        }
        
        /// <summary>
        /// Reads Environment.xml from the current directory. A DisableActivityMonitor attribute on
        /// the root decides first and is true only for the text true in any case; otherwise the
        /// first such child element whose text parses as a bool decides. A missing file, bad XML or
        /// no setting all mean monitoring is enabled.
        /// </summary>
        private static bool IsActMonDisabled()
        {
            try
            {
                var doc = XDocument.Load("Environment.xml");
                foreach (XAttribute attrib in doc.Root.Attributes())
                {
                    if (attrib.Name.LocalName == "DisableActivityMonitor")
                        return string.Equals(attrib.Value, "true", StringComparison.InvariantCultureIgnoreCase);
                }
                foreach (XElement elem in doc.Root.Elements())
                {
                    bool value;
                    if (elem.Name.LocalName == "DisableActivityMonitor" && bool.TryParse(elem.Value, out value))
                        return value;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Stores the inverse because the file holds a disable flag.
        /// </summary>
        private static void EnableActMon(bool enabled)
        {
            var config = new FCProConfig("Environment.xml");
            config.SetProperty("DisableActivityMonitor", !enabled);
            config.Save();
        }
    }

    /// <summary>
    /// One install or uninstall record as stored in a registry key. It uses fields rather than
    /// properties, which lets GetInstallInfo pass IsUninstall as an out argument.
    /// </summary>
    class InstallInfo
    {
        public string Timestamp;
        /// <summary>
        /// Hex form of the UTC binary time, which is also the name of the record's registry key.
        /// </summary>
        public string TimestampHex;
        public string Version;
        public string Edition;
        public string Location;
        public bool IsUninstall;
        public string BuildType;
        public string InstallerType;
    }
}
