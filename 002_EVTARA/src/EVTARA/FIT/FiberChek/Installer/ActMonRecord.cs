/*
 * Runs as an installer helper process: Main parses the command line and moves the working
 * directory to the install folder, so later relative file names resolve there. It then runs one
 * action. An install or uninstall fills static fields with version, edition, feature packs, build
 * type and previous version. It posts a JSON usage event and keeps a base64 copy on disk when the
 * post does not return OK, then appends a record under the application's Installs registry key.
 * Other options post a feature-pack event, report the Windows version through the exit code, or
 * record patch installs and removals. The static fields must be set before the message builders
 * and registry writers read them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;

using EVTARA.FIT.Analytics;
using EVTARA.FIT.SST;
using EVTARA.FIT.FiberChek.Automation;
using EnvConfig = EVTARA.FIT.FiberChek.Installer.FCProConfig;
using System.Xml.Linq;
using System.Globalization;

namespace EVTARA.FIT.FiberChek.Installer
{
	static class Program
	{
		/// <summary>
		/// Set in Main only when -ver4 parses, or in the feature-pack branch from the executable's
		/// assembly version; otherwise it stays null.
		/// </summary>
		static Version _AppVersion;
		static string _AppVersionString;
		static string _AppEdition;
		/// <summary>
		/// Comma-separated feature pack list from the install directory, forced to an empty string
		/// for the "BT" edition.
		/// </summary>
		static string _InstalledFeaturePacks;
		static bool _Debug;
		static string _InstallerType;
		static string _PreviousVersion;
		static string _BuildType;
		/// <summary>
		/// Value of -version, used only by the feature-pack event.
		/// </summary>
		static string _AttFeatPackVersion;

		[STAThread]
		static void Main(string[] args)
		{
			// Every action runs inside this try, so any exception shows a message box, goes to the
			// trace and sets exit code 1.
			try
			{
				var cmdLineArgs = CommandLineParser.CommandLineArgs.Parse(args);

				// -dir is honoured only when it names an existing folder; after that,
				// Environment.xml, BuildProperties.ini, the executable name and the InstallerLog
				// file all resolve inside it.
				var installDirectory = cmdLineArgs.GetOptionArg("dir");
				if (!string.IsNullOrWhiteSpace(installDirectory) && Directory.Exists(installDirectory))
				{
					Environment.CurrentDirectory = installDirectory;
                    AssemblyResolveHelper.AddAssemblyDirectory(installDirectory);
				}

				if (cmdLineArgs.HasOption("install") || cmdLineArgs.HasOption("uninstall"))
				{

					bool successful = false;

					if (cmdLineArgs.HasOption("ver4"))
					{
						_AppVersionString = cmdLineArgs.GetOptionArg("ver4");

						successful = Version.TryParse(_AppVersionString, out _AppVersion);
					}

					if (!successful)
					{
						_AppVersionString = GetVersionFromBuildProperties(Environment.CurrentDirectory);
					}

					if (cmdLineArgs.HasOption("edition"))
					{
						_AppEdition = cmdLineArgs.GetOptionArg("edition");
					}

					// BT installs report no feature packs; every other edition, including no
					// -edition at all, reads them from the install directory.
					if (_AppEdition == "BT")
					{
						_InstalledFeaturePacks = "";
					}
					else
					{
						_InstalledFeaturePacks = InstallerUtils.GetInstalledFeaturePacks(Environment.CurrentDirectory);
					}

					_BuildType = cmdLineArgs.GetOptionArg("buildtype");
					// A missing or blank -buildtype is reported as "Release".
					_BuildType = string.IsNullOrWhiteSpace(_BuildType) ? "Release" : _BuildType;

					int shutdownTimeout = 5000;
					// TryParse sets the out value to 0 on failure, so this restores the 5000 ms
					// default for a missing or non-numeric -timeout such as "abc".
					if (!int.TryParse(cmdLineArgs.GetOptionArg("timeout"), out shutdownTimeout))
					{
						shutdownTimeout = 5000;
					}

					if (cmdLineArgs.HasOption("prevVer"))
					{
						_PreviousVersion = cmdLineArgs.GetOptionArg("prevVer");
					}

					if (cmdLineArgs.HasOption("install"))
					{
						bool bVal;
						// -enableam is stored inverted as DisableActivityMonitor in
						// Environment.xml before the event is built, so the event's UStatsEnabled
						// follows this argument; a value other than true/false is ignored.
						if (cmdLineArgs.HasOption("enableam") && bool.TryParse(cmdLineArgs.GetOptionArg("enableam"), out bVal))
						{
							EnableActMon(bVal);
						}

						if (cmdLineArgs.HasOption("type"))
						{
							_InstallerType = cmdLineArgs.GetOptionArg("type");
						}

						// The event is sent before the registry record is written, so IsReinstall
						// inside it only sees earlier installs, not this one.
						ActMonRecordInstall(shutdownTimeout);
						RegistryRecordInstall();
					}
					else if (cmdLineArgs.HasOption("uninstall"))
					{
						// Uninstall keeps the same order: event first, then the uninstall record
						// and the possible removal of the Current key.
						ActMonRecordUninstall(shutdownTimeout);
						RegistryRecordUninstall();

					}
                }
				else if (cmdLineArgs.HasOption("installAttFeatPack") ||
						 cmdLineArgs.HasOption("uninstallAttFeatPack"))
				{
					// The app version comes from the executable's assembly metadata in all four
					// parts, and the build is always reported as Release.
					_AttFeatPackVersion = cmdLineArgs.GetOptionArg("version");
					_AppVersion = AssemblyName.GetAssemblyName("FiberChekPRO.exe").Version;
					_AppVersionString = _AppVersion.ToString(4);
					_InstalledFeaturePacks = InstallerUtils.GetInstalledFeaturePacks(Environment.CurrentDirectory);
					_BuildType = "Release";

					// uninstalledOldAtt is a presence flag; the message includes it only for
					// installs.
					ActMonRecordFeaturePackInstall(cmdLineArgs.HasOption("installAttFeatPack"), cmdLineArgs.HasOption("uninstalledOldAtt"));
				}
				else if (cmdLineArgs.HasOption("winVer"))
				{
					Version ver = Environment.OSVersion.Version;
					// Only 6.2 (exit code 80) and 6.3 (exit code 81) change the exit code; any
					// other version leaves it at its default of 0.
					if (ver.Major == 6)
					{
						if (ver.Minor == 2)
						{
							Environment.ExitCode = 80; //win 8
						}
						else if (ver.Minor == 3)
						{
							Environment.ExitCode = 81; //win 8.1
						}
					}
				}
				else if (cmdLineArgs.HasOption("installPatch"))
				{
					InstallerUtils installerUtils = new InstallerUtils();
					// Patch name, ID and uninstall path come straight from the command line.
					installerUtils.RecordPatchInstall(installDirectory, cmdLineArgs.GetOptionArg("patchName"), cmdLineArgs.GetOptionArg("patchID"), cmdLineArgs.GetOptionArg("uninstPath"));
				}
				else if (cmdLineArgs.HasOption("uninstallPatch"))
				{
					InstallerUtils installerUtils = new InstallerUtils();
					string targetPath = Path.Combine(installDirectory, "FiberChekPro.exe");
					// The running app is asked to close and is waited for before the patch removal
					// is recorded.
					installerUtils.TryCloseApp(targetPath);
					installerUtils.WaitForAppExit(targetPath);
					installerUtils.RecordPatchUninstall(installDirectory, cmdLineArgs.GetOptionArg("patchName"));
				}
			}
			catch (Exception exc)
			{
				MessageBox.Show(exc.ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Error);
				System.Diagnostics.Trace.WriteLine(exc);
				Environment.ExitCode = 1;
			}
		   
		}



		/// <summary>
		/// Builds the install or uninstall lifecycle event and posts it; posting failures are only
		/// traced, and a failed post leaves a copy on disk instead.
		/// </summary>
		static void ActMonRecordInstall(int shutdownTimeout, bool uninstall = false)
		{
			bool disableActMon = IsActMonDisabled();

			var analyticsConfig = new AnalyticsConfig();
			// Opened writable because a BT install may need to store a newly generated MachineID.
			var key = Registry.LocalMachine.OpenSubKey(@"Software\EVTARA\FiberChekPRO", true);

			var machineIDVal = key.GetValue("MachineID");
			// A stored MachineID string is parsed as a Guid; if none exists, BT creates one and
			// saves it so later events reuse it, while other editions send Guid.Empty.
			if (machineIDVal != null && machineIDVal is string)
			{
				analyticsConfig.ClientID = new Guid((string)machineIDVal);
			}
			else if (_AppEdition == "BT")
			{
				analyticsConfig.ClientID = Guid.NewGuid();
				key.SetValue("MachineID", analyticsConfig.ClientID.ToString("D"), RegistryValueKind.String);
			}
			else
			{
				analyticsConfig.ClientID = Guid.Empty;
			}

			var isInternal = key.GetValue("IsInternalMachine");
			// Only a DWORD counts: any positive value such as 1 marks the machine internal, while
			// 0 or a string value leaves it false.
			if (isInternal != null && isInternal is int)
			{
				analyticsConfig.IsInternalMachine = ((int)isInternal) > 0;
			}

			bool reinstall = IsReinstall();




			// On 64-bit Windows the default folder sits under the 32-bit Program Files; on 32-bit
			// Windows the single Program Files folder is used.
			string progFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
			if (!Environment.Is64BitOperatingSystem)
			{
				progFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			}

			string defaultLoc = Path.GetFullPath(Path.Combine(progFilesFolder, @"Zalronex\FiberChekPRO"));
			// Full paths are compared case-insensitively, so a working directory that differs only
			// in case still counts as the default location.
			bool defaultLocSelected = String.Equals(Path.GetFullPath(Environment.CurrentDirectory), defaultLoc, StringComparison.InvariantCultureIgnoreCase);

			string appInstallMsg = GetAppInstallString(!uninstall,
													   analyticsConfig.ClientID,
													   analyticsConfig.IsInternalMachine,
													   reinstall,
													   defaultLocSelected,
													   !disableActMon);

			HttpWebResponse appResponse = null;
			try
			{
                // Sets TLS 1.2 as the protocol for this process's web requests before the post.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

				// The endpoint is the UStatsUrl app setting followed by a fixed path and query.
				HttpWebRequest appInstallRequest = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["UStatsUrl"] + "/ustatssvc" + "?code=ACCESS_CODE_PLACEHOLDER" + "&cmd=record");

				appInstallRequest.Method = "POST";
				appInstallRequest.ContentType = "text/plain; charset=utf-8";
				appInstallRequest.KeepAlive = false;

				using (StreamWriter wrtr = new StreamWriter(appInstallRequest.GetRequestStream()))
				{
					wrtr.Write(appInstallMsg);
				}

				// An error status makes GetResponse throw a WebException, which the catch turns
				// into a trace line and leaves appResponse null.
				appResponse = appInstallRequest.GetResponse() as HttpWebResponse;

			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc.ToString());
			}

			//this is here as a backup.
			if (appResponse == null || appResponse.StatusCode != HttpStatusCode.OK)
			{
				// The message is saved as base64 of its UTF-8 bytes and overwrites any earlier
				// InstallerLog in the install directory; a write failure is only traced.
				try
				{
					appInstallMsg = Convert.ToBase64String(Encoding.UTF8.GetBytes(appInstallMsg));
					File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "InstallerLog"), appInstallMsg);
				}
				catch (Exception exc)
				{
					Trace.WriteLine(exc.ToString());
				}
			}

			// The response is closed whenever one was received, whatever its status.
			if (appResponse != null)
				appResponse.Close();
		}

        /// <summary>
        /// Same post as ActMonRecordInstall, but for the feature-pack event and with no file copy;
        /// a MachineID string must already exist, since a missing one makes the Guid constructor
        /// throw into Main's handler.
        /// </summary>
        static void ActMonRecordFeaturePackInstall(bool isInstall, bool uninstalledOldATT)
		{
			bool disableActMon = IsActMonDisabled();

			var key = Registry.LocalMachine.OpenSubKey(@"Software\EVTARA\FiberChekPRO");
			var machineID = new Guid((string)key.GetValue("MachineID"));

			var isInternal = key.GetValue("IsInternalMachine");
			bool isInternalMachine = false;
			if (isInternal != null && isInternal is int)
			{
				isInternalMachine = ((int)isInternal) > 0;
			}

			string appInstallMsg = GetFeaturePackInstallString(isInstall,
															   machineID,
															   isInternalMachine,
															   !disableActMon,
															   uninstalledOldATT);

			try
			{
				HttpWebRequest appInstallRequest = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["UStatsUrl"] + "/ustatssvc"+ "?code=ACCESS_CODE_PLACEHOLDER" + "&cmd=record");

				appInstallRequest.Method = "POST";
				appInstallRequest.ContentType = "text/plain; charset=utf-8";
				appInstallRequest.KeepAlive = false;

				using (StreamWriter wrtr = new StreamWriter(appInstallRequest.GetRequestStream()))
				{
					wrtr.Write(appInstallMsg);
				}

				// The response is closed unread; any failure, including an error status, is only
				// traced.
				appInstallRequest.GetResponse().Close();
			}
			catch(Exception exc)
			{
				Trace.WriteLine(exc.ToString());
			}
		}

		/// <summary>
		/// Builds the event: a header with time, zone, machine and app fields, then Category and
		/// Action, then an EventProps map whose hardware and install fields are filled only for
		/// installs; UStatsEnabled is added in both cases.
		/// </summary>
		static string GetAppInstallString(bool isInstall, Guid machineID, bool isInternalMachine, bool isReinstall, bool isDefaultInstLoc, bool isActMonEnabled)
		{
			var pm = new PropertyMap();

			#region Standard Header

			//standard header
			pm.SetString("Timestamp", DateTime.Now.ToString(CultureInfo.InvariantCulture));

			string timeZoneName;
			if (TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now))
			{
				timeZoneName = TimeZoneInfo.Local.DaylightName;
			}
			else
			{
				timeZoneName = TimeZoneInfo.Local.StandardName;
			}
			TimeSpan utcOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
			// The zone is written as a name plus a signed offset, e.g. "Pacific Standard Time
			// (-08:00:00)".
			pm.SetString("TimeZone", string.Format(CultureInfo.InvariantCulture, "{0} ({1})", timeZoneName, utcOffset));

			pm.SetString("HitType", "Event");
			pm.SetString("MachineID", machineID.ToString("D"));
			pm.SetString("AppName", "FiberChekPRO");
			pm.SetString("AppVersion", _AppVersionString);
			pm.SetString("BuildType", _BuildType);
			// AppEdition is left out when no -edition was given, while FeaturePacks is always
			// written.
			if (_AppEdition != null) pm.SetString("AppEdition", _AppEdition);
			pm.SetString("FeaturePacks", _InstalledFeaturePacks);
			if (isInternalMachine) pm.SetBool("IsInternalMachine", true);
			pm.SetString("InstallDirectory", Environment.CurrentDirectory);

			#endregion

			#region Event
			pm.SetString("Category", "Application Lifecycle");
			pm.SetString("Action", isInstall ? "Install" : "Uninstall");
			var evtMap = pm.SetNewPropertyMap("EventProps");
			if (isInstall)
			{
				evtMap.SetString("OS", ComputerInfo.OS);
				// Manufacturer and model are sent only when monitoring is enabled or the machine
				// is internal; the other hardware fields are sent either way.
				if (isActMonEnabled || isInternalMachine)
				{
					evtMap.SetString("ComputerMfg", ComputerInfo.Mfg);
					evtMap.SetString("ComputerModel", ComputerInfo.Model);
				}
				evtMap.SetString("ComputerEncl", ComputerInfo.EnclosureType);
				evtMap.SetString("ComputerProc", ComputerInfo.Processor);
				// One decimal place in the current culture, e.g. 7.86 becomes "7.9 GB RAM".
				evtMap.SetString("ComputerRAM", ComputerInfo.TotalRAMGB.ToString("f1") + " GB RAM");
				// The Windows user name is included only for internal machines.
				if (isInternalMachine) evtMap.SetString("UserName", Environment.UserName);
				evtMap.SetBool("IsReinstall", isReinstall);
				evtMap.SetBool("IsDefaultInstLoc", isDefaultInstLoc);
				evtMap.SetString("InstallerType", _InstallerType);
				evtMap.SetString("PreviousVersion", _PreviousVersion);
			}
			evtMap.SetBool("UStatsEnabled", isActMonEnabled);
			#endregion

			return pm.ToJSONString(false);
		}

		/// <summary>
		/// Unlike the app event, this one has no BuildType, AppEdition, FeaturePacks or reinstall,
		/// location and installer fields; it adds AttFeatPackVersion, and UninstalledOldATT only
		/// for installs.
		/// </summary>
		static string GetFeaturePackInstallString(bool isInstall,
												  Guid machineID,
												  bool isInternalMachine,
												  bool isActMonEnabled,
												  bool uninstalledOldATT)
		{
			var pm = new PropertyMap();

			#region Standard Header

			//standard header
			pm.SetString("Timestamp", DateTime.Now.ToString(CultureInfo.InvariantCulture));

			string timeZoneName;
			if (TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now))
			{
				timeZoneName = TimeZoneInfo.Local.DaylightName;
			}
			else
			{
				timeZoneName = TimeZoneInfo.Local.StandardName;
			}
			TimeSpan utcOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
			pm.SetString("TimeZone", string.Format(CultureInfo.InvariantCulture, "{0} ({1})", timeZoneName, utcOffset));

			pm.SetString("HitType", "Event");
			pm.SetString("MachineID", machineID.ToString("D"));
			pm.SetString("AppName", "VALDARIX Feature Pack");
			pm.SetString("AppVersion", _AppVersionString);
			pm.SetString("AttFeatPackVersion", _AttFeatPackVersion);
			if (isInstall) pm.SetBool("UninstalledOldATT", uninstalledOldATT);

			if (isInternalMachine) pm.SetBool("IsInternalMachine", true);
			pm.SetString("InstallDirectory", Environment.CurrentDirectory);

			#endregion

			#region Event
			pm.SetString("Category", "Application Lifecycle");
			pm.SetString("Action", isInstall ? "Install" : "Uninstall");
			var evtMap = pm.SetNewPropertyMap("EventProps");
			if (isInstall)
			{
				evtMap.SetString("OS", ComputerInfo.OS);
				if (isActMonEnabled || isInternalMachine)
				{
					evtMap.SetString("ComputerMfg", ComputerInfo.Mfg);
					evtMap.SetString("ComputerModel", ComputerInfo.Model);
				}
				evtMap.SetString("ComputerEncl", ComputerInfo.EnclosureType);
				evtMap.SetString("ComputerProc", ComputerInfo.Processor);
				evtMap.SetString("ComputerRAM", ComputerInfo.TotalRAMGB.ToString("f1") + " GB RAM");
				if (isInternalMachine) evtMap.SetString("UserName", Environment.UserName);
			}
			evtMap.SetBool("UStatsEnabled", isActMonEnabled);
			#endregion

			return pm.ToJSONString(false);
		}

		/// <summary>
		/// Reuses the install sender with the flag inverted, which makes Action "Uninstall" and
		/// leaves EventProps holding only UStatsEnabled.
		/// </summary>
		static void ActMonRecordUninstall(int shutdownTimeout)
		{
			ActMonRecordInstall(shutdownTimeout, true);
		}

		/// <summary>
		/// Every field is written as a string value: null Edition, InstallerType and BuildType
		/// become empty strings, and IsUninstall becomes "true"/"false" so GetInstallInfo can parse
		/// it back.
		/// </summary>
		static void SaveToRegistryKey(InstallInfo info, RegistryKey key)
		{
			key.SetValue("Timestamp", info.Timestamp);
			key.SetValue("TimestampHex", info.TimestampHex);
			key.SetValue("Version", info.Version);
			key.SetValue("Edition", info.Edition ?? string.Empty);
			key.SetValue("Location", info.Location);
			key.SetValue("InstallerType", info.InstallerType ?? string.Empty);
			key.SetValue("BuildType", info.BuildType ?? string.Empty);
			key.SetValue("IsUninstall", info.IsUninstall ? "true" : "false");
		}

		/// <summary>
		/// Writes one record under Installs\&lt;TimestampHex&gt;, creating Installs if needed.
		/// </summary>
		static void SaveToRegistry(InstallInfo info)
		{
			RegistryKey appKey = Registry.LocalMachine.OpenSubKey(@"Software\EVTARA\FiberChekPRO", true);
			RegistryKey installsKey = appKey.CreateSubKey("Installs");
			RegistryKey subKey = installsKey.CreateSubKey(info.TimestampHex);
			SaveToRegistryKey(info, subKey);
		}
		/// <summary>
		/// Missing values read back as empty strings, and a missing or unparsable IsUninstall reads
		/// back as false.
		/// </summary>
		static InstallInfo GetInstallInfo(RegistryKey key)
		{
			InstallInfo info = new InstallInfo();
			info.TimestampHex = key.GetValue("TimestampHex").TryToString();
			info.Timestamp = key.GetValue("Timestamp").TryToString();
			info.Version = key.GetValue("Version").TryToString();
			info.Edition = key.GetValue("Edition").TryToString();
			info.Location = key.GetValue("Location").TryToString();
			bool.TryParse(key.GetValue("IsUninstall").TryToString(), out info.IsUninstall);
			return info;
		}

		static string TryToString(this object obj)
		{
			// Registry reads return null for absent values; this turns them into empty strings and
			// trims stray whitespace.
			return (obj != null) ? obj.ToString().Trim() : string.Empty;
		}

		static bool EqualsIgnoreCase(this string s1, string s2)
		{
			return string.Equals(s1, s2, StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// Collects every per-event record under Installs and skips the Current mirror; with no
		/// Installs key the list is empty.
		/// </summary>
		internal static IList<InstallInfo> GetInstallInfos()
		{
			List<InstallInfo> infos = new List<InstallInfo>();

			RegistryKey installsKey = Registry.LocalMachine.OpenSubKey(@"Software\EVTARA\FiberChekPRO\Installs");
			if (installsKey != null)
			{
				foreach (string keyName in installsKey.GetSubKeyNames())
				{
					if (keyName.EqualsIgnoreCase("Current"))
						continue;

					RegistryKey subKey = installsKey.OpenSubKey(keyName, false);
					InstallInfo info = GetInstallInfo(subKey);
					subKey.Close();
					infos.Add(info);
				}
				installsKey.Close();
			}

			return infos;
		}

		static void RegistryRecordInstall()
		{
			InstallInfo info = new InstallInfo();
			// UTC ToBinary packs ticks and kind bits into 64 bits, and X16 pads the result to 16
			// hex digits, so the name sorts and parses in time order.
			info.TimestampHex = DateTime.UtcNow.ToBinary().ToString("X16", CultureInfo.InvariantCulture);
			info.Timestamp = DateTime.Now.ToString(CultureInfo.InvariantCulture);
			info.Version = _AppVersionString;
			info.Edition = _AppEdition;
			info.Location = Environment.CurrentDirectory;
			info.BuildType = _BuildType;
			info.InstallerType = _InstallerType;

			RegistryKey appKey = Registry.LocalMachine.OpenSubKey(@"Software\EVTARA\FiberChekPRO", true);
			RegistryKey installsKey = appKey.CreateSubKey("Installs");

			// Current mirrors the latest install, next to the permanent timestamped record.
			RegistryKey currentKey = installsKey.CreateSubKey("Current");
			RegistryKey subKey = installsKey.CreateSubKey(info.TimestampHex);

			SaveToRegistryKey(info, currentKey);
			SaveToRegistryKey(info, subKey);
		}
		static void RegistryRecordUninstall()
		{
			InstallInfo info = new InstallInfo();
			info.TimestampHex = DateTime.UtcNow.ToBinary().ToString("X16", CultureInfo.InvariantCulture);
			info.Timestamp = DateTime.Now.ToString(CultureInfo.InvariantCulture);
			info.Version = _AppVersionString;
			info.Location = Environment.CurrentDirectory;
			// Edition, BuildType and InstallerType stay null here and are saved as empty strings.
			info.IsUninstall = true;

			RegistryKey appKey = Registry.LocalMachine.OpenSubKey(@"Software\EVTARA\FiberChekPRO", true);
			RegistryKey installsKey = appKey.CreateSubKey("Installs");
			RegistryKey subKey = installsKey.CreateSubKey(info.TimestampHex);

			SaveToRegistryKey(info, subKey);

			//have to delete the current key but only if the install location is the same for this uninstall
			var currentInfo = GetInstallInfo(installsKey.CreateSubKey("Current"));
			// A missing Current is created empty by CreateSubKey; its empty Location never matches
			// this path, so nothing is deleted in that case.
			if (currentInfo.Location.EqualsIgnoreCase(info.Location))
			{
				installsKey.DeleteSubKeyTree("Current", false);
			}
		}

		/// <summary>
		/// best effort to determine if an install is a reinstall
		/// </summary>
		static bool IsReinstall()
		{
			var infos = GetInstallInfos();

			// Only install records for the same version and folder count; LastOrDefault takes
			// whichever of them the registry enumerates last.
			var lastInstInfo = infos
							.Where(f => !f.IsUninstall && f.Version == _AppVersionString)
							.LastOrDefault(f => f.Location.EqualsIgnoreCase(Environment.CurrentDirectory));

			//if never installed before
			if (lastInstInfo == null) return false;

			var lastUninstInfo = infos
							.Where(f => f.IsUninstall && f.Version == _AppVersionString)
							.LastOrDefault(f => f.Location.EqualsIgnoreCase(Environment.CurrentDirectory));

			//if no previous uninstalls
			if (lastUninstInfo == null) return true;

			// A TimestampHex that fails to parse counts as 0. Both stamps come from UTC ToBinary,
			// so a larger value is later: an uninstall stamped after the install returns false.
			long timestampInst = 0;
			long.TryParse(lastInstInfo.TimestampHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out timestampInst);
			long timestampUninst = 0;
			long.TryParse(lastUninstInfo.TimestampHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out timestampUninst);

			//if last uninstall was after the install
			if (timestampUninst > timestampInst) return false;

			//else the last install came after the last uninstall
			return true;
		}

		/// <summary>
		/// Reads DisableActivityMonitor from Environment.xml: a root attribute is checked before
		/// child elements and counts only as a case-insensitive "true"; a missing file, a parse
		/// error or an unparsable element all mean not disabled.
		/// </summary>
		static bool IsActMonDisabled()
		{
			try
			{
				XDocument xdoc = XDocument.Load("Environment.xml");
				foreach (var attr in xdoc.Root.Attributes())
				{
					if (attr.Name.LocalName == "DisableActivityMonitor")
					{
						return string.Equals(attr.Value, "true", StringComparison.InvariantCultureIgnoreCase);
					}
				}

				foreach (var elem in xdoc.Root.Elements())
				{
					bool b = false;
					if (elem.Name.LocalName == "DisableActivityMonitor" && bool.TryParse(elem.Value, out b))
					{
						return b;
					}
				}
			}
			catch { }

			return false;
		}

		static void EnableActMon(bool enabled)
		{
			// FCProConfig starts a new empty root when the file is missing or malformed;
			// SetProperty already saves, and Save writes the file again.
			EnvConfig config = new EnvConfig("Environment.xml");
			config.SetProperty("DisableActivityMonitor", !enabled);
			config.Save();
		}

		static string GetVersionFromBuildProperties(string installDirectory)
		{
			string version = "0.0.0.0";
			string propFile = Path.Combine(installDirectory, "BuildProperties.ini");

			if (!File.Exists(propFile)) return version;

			try
			{
				var lines = File.ReadAllLines(propFile);
				foreach (var l in lines)
				{
					var splitLine = l.Split('=');
					if (splitLine.Length == 2 && splitLine[0].Trim() == "Version")
					{
						version = splitLine[1].Trim();
						break;
					}
				}
			}
			catch { }

			return version;
		}
	}

	/// <summary>
	/// One install or uninstall event, stored in and read back from the registry as string values.
	/// </summary>
	class InstallInfo
	{
		public string Timestamp;
		/// <summary>
		/// Used both as the record's subkey name and as the sortable time in IsReinstall.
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
