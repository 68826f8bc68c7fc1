/*
 * Lets installer code, through a COM-visible class, check and edit an existing installation: it
 * reads and writes the edition attribute of an environment XML file, finds and closes a running
 * program by its executable path, reparents a window, works out the previously installed version,
 * compares installed driver files with the driver store by MD5, and keeps a patch record file.
 * Most settings checks go through a small INI reader: ReadIniFile groups key/value lines into
 * sections, ReadKVPFile keeps only the untitled top section, and WriteIniFile writes the same
 * shape back. The class has no instance fields, so its methods can be called in any order. Several
 * lookups catch failures and return a default value, while the methods that write files let
 * exceptions reach the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using System.Xml;
using System.Xml.Linq;

namespace EVTARA.FIT.FiberChek.Installer
{
	/// <summary>
	/// With ClassInterfaceType.None no class interface is generated, so COM callers reach these
	/// methods through the interfaces the class implements.
	/// </summary>
	[ComVisible(true)]
	[Guid("39275528-A2A6-4382-A040-2593C0E8D2A7")]
	[ProgId("EVTARA.FIT.FiberChek.Installer.InstallerUtils")]
	[ComSourceInterfaces(typeof(IInstallerUtils))]
	[ClassInterface(ClassInterfaceType.None)]
	public class InstallerUtils : IInstallerUtils
	{
		#region Importing Win32 API's

		/// <summary>
		/// Two entry points are imported; the SetWindowLongPtr wrapper below chooses between them
		/// by pointer size.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "SetWindowLong")]
		static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

		[DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
		static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

		[DllImport("user32.dll")]
		static extern IntPtr GetDesktopWindow();
		#endregion

		#region SharedEdition

		public string GetEdition(string envXmlFilePath)
		{
			// Stays empty when the file is missing, has no Edition attribute on its root, or fails
			// to load (that error is traced).
			var edition = "";
			if (File.Exists(envXmlFilePath))
			{
				try
				{
					var envDoc = XDocument.Load(envXmlFilePath);
					XAttribute editionAtt = envDoc.Root.Attribute("Edition");
					if (editionAtt != null) edition = editionAtt.Value;
				}
				catch (Exception x)
				{
					Trace.TraceError(x.ToString());
				}
			}

			return edition;
		}

		public void SetEdition(string envXmlFilePath, string edition)
		{
			// Unlike GetEdition, load and write failures propagate to the caller.
			XDocument envDoc = XDocument.Load(envXmlFilePath);

			envDoc.Root.SetAttributeValue("Edition", edition);

			var writerSettings = new XmlWriterSettings();
			writerSettings.Indent = true;
			writerSettings.CloseOutput = true;
			writerSettings.IndentChars = "    ";
			writerSettings.Encoding = Encoding.UTF8;

			// Overwrites the same file as UTF-8 with four-space indentation; other root attributes
			// and content are kept as loaded.
			var writer = XmlWriter.Create(envXmlFilePath, writerSettings);
			envDoc.Save(writer);
			writer.Close();
		}
		#endregion

		#region FiberChekProConfig
		
		public IFCProConfig GetFCProConfig(string xmlFilePath)
		{
			return new FCProConfig(xmlFilePath);
		}

		#endregion

		#region App Management

		public bool IsAppRunning(string exePath)
		{
			return GetProcess(exePath) != null;
		}

		public void TryCloseApp(string exePath)
		{
			var process = GetProcess(exePath);
			if (process != null)
			{
				try
				{
					// Searches only the desktop's direct children, which are top-level windows,
					// for Window elements owned by the matched process id.
					foreach (var window in AutomationElement.RootElement.FindAll(TreeScope.Children, new AndCondition(new Condition[] { new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id), new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window) })))
					{
						CloseDescendentsAndSelf((AutomationElement)window);
					}
				}
				catch { }
			}
		}

		public void WaitForAppExit(string exePath)
		{
			var process = GetProcess(exePath);
			if (process != null)
			{
				try
				{
					// Blocks with no timeout until the process ends; returns at once when no
					// process runs from that path.
					process.WaitForExit();
				}
				catch { }
			}
		}

		private static Process GetProcess(string exePath)
		{
			// Both sides are normalized to full paths and compared case-insensitively, so relative
			// or differently cased paths still match.
			var fullpath = Path.GetFullPath(exePath);
			foreach (var p in Process.GetProcesses())
			{
				try
				{
					// Reading MainModule can throw for processes this one can't inspect; the empty
					// catch skips those.
					if (p.MainModule == null)
						continue;
					var proc_fullpath = Path.GetFullPath(p.MainModule.FileName);
					if (String.Equals(fullpath, proc_fullpath, StringComparison.InvariantCultureIgnoreCase))
						return p;
				}
				catch
				{
				}
				// Only non-matching processes are disposed here; the matched one is returned to
				// the caller as is.
				p.Dispose();
			}
			return null;
		}

		private static void CloseDescendentsAndSelf(AutomationElement window)
		{
			try
			{
				// Child windows are closed depth-first before the window itself, and a failure at
				// one level doesn't stop closing the window itself.
				foreach (var child in window.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window)))
				{
					CloseDescendentsAndSelf((AutomationElement)child);
				}
			}
			catch { }
			try
			{
				var wp = window.GetCurrentPattern(WindowPattern.Pattern) as WindowPattern;
				if (wp != null)
					wp.Close();
			}
			catch {	}
		}
		#endregion

		#region Window Management

		/// <summary>
		/// A zero parent is replaced by the desktop window handle before the call.
		/// </summary>
		public void SetParent(long childHwnd, long parentHwnd)
		{
			//if no parent specified, then use root desktop 
			if (parentHwnd == 0)
				parentHwnd = GetDesktopWindow().ToInt64();

			SetWindowLongPtr(new IntPtr(childHwnd), -8, new IntPtr(parentHwnd));
		}

		static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
		{
			// In a 64-bit process the pointer-sized entry point is used; in a 32-bit process the
			// handle fits in an int, so ToInt32 loses nothing.
			if (IntPtr.Size == 8)
			{

				return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
			}
			else
			{
				return new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
			}
		}
		#endregion

		#region Version Checking

		public string GetPreviousFCProVersion(string directory)
		{
			//start with the lowest assumed version
			var latestVersion = new Version(0, 0, 0, 0);

			//prefer previous install infos
			var installInfos = Program.GetInstallInfos();
			foreach ( var info in installInfos)
			{
				Version infoVer;
				if (Version.TryParse(info.Version, out infoVer) && infoVer > latestVersion)
					latestVersion = infoVer;
			}

			//if we found <any> previous installs, use the latest version that we know about
			if (installInfos.Count > 0)
				return latestVersion.ToString();

			//if we hadn't loked up previous installations in registry, fallback to looking at .dll/.exe file versions
			var parsedAtFile = 0;
			// The file scan runs only when no install records were found.
			if (Directory.Exists(directory))
			{
				var fcFiles = Directory.GetFiles(directory, "*.dll")
					.Concat(Directory.GetFiles(directory, "*.exe"));
				foreach ( var fPath in fcFiles )
				{
					var fVers = FileVersionInfo.GetVersionInfo(fPath);
					if (fVers.CompanyName == null)
						continue;
					// A file counts when its company name contains either of two fixed upper-case
					// substrings, matched after ToUpper.
					if (fVers.CompanyName.ToUpper().Contains("EVTARA") || fVers.CompanyName.ToUpper().Contains("ZALRONEX"))
					{
						try
						{
							++parsedAtFile;
							var ass = AssemblyName.GetAssemblyName(fPath);
							if (ass.Version > latestVersion)
								latestVersion = ass.Version;
						}
						catch
						{
							// file likely not a managed assembly and therefore simply unsupported.
						}
					}
				}
			}

			if (parsedAtFile > 0)
				return latestVersion.ToString();

			return "";
		}
		#endregion

		#region Driver Management

		public bool AnySCFDriversInstalled()
		{
			// Resolves to the Windows driver store under the system folder; each staged driver
			// package has its own subfolder there.
			var driverStoreDir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "DriverStore", "FileRepository"));
			if (driverStoreDir.Exists)
			{
				foreach (var dir in driverStoreDir.GetDirectories())
				{
					// Names are compared lower-cased, so any package folder starting with either
					// prefix counts.
					if (dir.Name.ToLowerInvariant().StartsWith("smartfiber"))
						return true;
					if (dir.Name.ToLowerInvariant().StartsWith("cdcacmpo.inf"))
						return true;
					
				}
			}

			return false;
		}

		public bool HasUpToDateSCFDrivers(string installDir)
		{
			// Any OS with major version 10 uses the Win10 driver folder; every other version uses
			// the Win7 one.
			var win10orWin7 = Environment.OSVersion.Version.Major == 10 ? "Win10" : "Win7";
			var installedInfFile = String.Format(@"Drivers\P5000i and Smart Class Fiber\{0}\cdcacmpo.inf", win10orWin7);
			var installedCatFile = String.Format(@"Drivers\P5000i and Smart Class Fiber\{0}\cdcacmpo.cat", win10orWin7);
			// Both install-folder files must exist, or FileStream throws out of this method.
			var installedDriversINF = GetFileMD5Hash(Path.Combine(installDir, installedInfFile));
			var installedDriversCAT = GetFileMD5Hash(Path.Combine(installDir, installedCatFile));

			var driverStoreDir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "DriverStore", "FileRepository"));
			if (driverStoreDir.Exists)
			{
				foreach (var dir in driverStoreDir.GetDirectories())
				{
					// True as soon as one staged package folder has both files matching; for
					// example, a folder with a matching .inf but a different .cat is passed over.
					if (dir.Name.ToLowerInvariant().StartsWith("cdcacmpo.inf") && 
						HasDriverMatches(dir, installedDriversINF, installedDriversCAT))
						return true;
				}
			}

			return false;
		}

		static string GetFileMD5Hash(string filePath)
		{
			using (var md5 = MD5.Create())
			{
				// FileShare.ReadWrite allows reading a file that another process holds open for
				// writing.
				using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					// The 16-byte digest becomes 32 upper-case hex characters, so the hashes
					// compared in HasDriverMatches share one format.
					var hash = md5.ComputeHash(stream);
					var sb = new StringBuilder();
					for (var x = 0; x < hash.Length; x++)
						sb.Append(hash[x].ToString("X2"));
					return sb.ToString();
				}
			}
		}

		static bool HasDriverMatches(DirectoryInfo dir, string infFileHash, string catFileHash)
		{
			var infPath = Path.Combine(dir.FullName, "cdcacmpo.inf");
			// A missing file in the package folder is a mismatch, not an error.
			if (!File.Exists(infPath))
				return false;
			var thisInfHash = GetFileMD5Hash(infPath);
			if (thisInfHash != infFileHash)
				return false;

			var catPath = Path.Combine(dir.FullName, "cdcacmpo.cat");
			if (!File.Exists(catPath))
				return false;
			var thisCATHash = GetFileMD5Hash(catPath);
			if (thisCATHash != catFileHash)
				return false;

			return true;
		}

		#endregion

		#region Internal Machine Test
		public bool IsInternalMachine()
		{
			bool rtnValue = false;

			try
			{
				Trace.WriteLine("Calling IsInternalMachine()...");
				// Any failure, such as a missing key, ends in the empty catch and the result stays
				// false.
				var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\EVTARA\FiberChekPRO");
				var isInternalMachine = key.GetValue("IsInternalMachine");
				key.Close();
				// Only a DWORD value above zero means true; a string value such as "1" is not an
				// Int32 and stays false.
				if (isInternalMachine != null && isInternalMachine is Int32) 
					rtnValue = ((Int32)isInternalMachine) > 0;
			}
			catch
			{
			}

			return rtnValue;
		}
		#endregion

		#region Feature Pack Support
		public static string GetInstalledFeaturePacks(string installDirectory)
		{
			var fcProConfig = new FCProConfig(Path.Combine(installDirectory, "Environment.xml"));
			return fcProConfig.GetProperty("InstalledFeaturePacks");
		}

		public string IsValidATTFeaturePackTarget(string installDir, string minFCProVersion, string featurePackVersion)
		{
			// A missing properties file is reported the same way as an installed version below the
			// minimum.
			var buildPropsFile = Path.Combine(installDir, "BuildProperties.ini");
			if (!File.Exists(buildPropsFile))
				return "FCPRO_TOO_OLD";

			var buildProps = ReadKVPFile(buildPropsFile);
			Version fcproVer, minVer;

			// check fcpro version
			if (buildProps.ContainsKey("Version") &&
				Version.TryParse(buildProps["Version"], out fcproVer) &&
				Version.TryParse(minFCProVersion, out minVer) &&
				fcproVer >= minVer)
			{
				// check feature pack version if present
				if (buildProps.ContainsKey("MinATTFeaturePackVer"))
				{
					Version fpMinVer, fpVer;
					// Example: Version=2.1, minFCProVersion "2.0", MinATTFeaturePackVer=1.2,
					// featurePackVersion "1.1" gives FEAT_PACK_TOO_OLD; if either of these two
					// values fails to parse, control falls through to FCPRO_TOO_OLD.
					if (Version.TryParse(buildProps["MinATTFeaturePackVer"], out fpMinVer) &&
						Version.TryParse(featurePackVersion, out fpVer))
					{
						if (fpVer >= fpMinVer)
							return "OK";
						else
							return "FEAT_PACK_TOO_OLD";
					}
				}
				else
				{ // no feature pack checking necessary
					return "OK";
				}
			}

			return "FCPRO_TOO_OLD";
		}

		public string FindOldATTEditionInstall()
		{
			// Scans only the direct subfolders of one fixed folder under Program Files and returns
			// the first that qualifies, in GetDirectories order.
			var evtaraDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EVTARA");
			if (Directory.Exists(evtaraDir))
			{
				var subDirs = Directory.GetDirectories(evtaraDir);
				foreach (var dir in subDirs)
				{
					if (IsOldATTEditionInstall(dir))
						return dir;
				}
			}

			return null;
		}

		static bool IsOldATTEditionInstall(string installDir)
		{
			var fcProConfig = new FCProConfig(Path.Combine(installDir, "Environment.xml"));
			var valueFound = fcProConfig.GetEdition();
			// Exact, case-sensitive match against a single edition value.
			return valueFound == "ATT";
		}
		#endregion

		#region Misc FCPRO Installation Property Management

		public bool IsFCProAtLeastVersion(string installDir, string version)
		{
			var buildPropsFile = Path.Combine(installDir, "BuildProperties.ini");
			if (!File.Exists(buildPropsFile))
				return false;

			var buildProps = ReadKVPFile(buildPropsFile);
			Version fcproVer, minVer;

			// False also when the Version key is absent or either string isn't a valid Version.
			return (buildProps.ContainsKey("Version") &&
				Version.TryParse(buildProps["Version"], out fcproVer) &&
				Version.TryParse(version, out minVer) &&
				fcproVer >= minVer);
		}

		public bool IsFCProVersion(string installDir, string version)
		{
			var buildPropsFile = Path.Combine(installDir, "BuildProperties.ini");
			if (!File.Exists(buildPropsFile))
				return false;

			var buildProps = ReadKVPFile(buildPropsFile);
			Version fcproVer, gotVer;

			// Version equality compares every component, so "2.1" and "2.1.0" are not equal.
			return (buildProps.ContainsKey("Version") &&
				Version.TryParse(buildProps["Version"], out fcproVer) &&
				Version.TryParse(version, out gotVer) &&
				fcproVer == gotVer);
		}

		public void RecordPatchInstall(string installDir, string patchName, string patchID, string uninstPath)
		{
			var patchInfoFile = Path.Combine(installDir, "PatchInfo.ini");
			IDictionary<string, IDictionary<string, string>> patchInfoData = null;
			IDictionary<string, string> patchData = null;

			if (!File.Exists(patchInfoFile))
			{	// initialize the file
				patchInfoData = new Dictionary<string, IDictionary<string, string>>();
				// The untitled top section holds the schema number and is written before every
				// patch section.
				patchInfoData[""] = new Dictionary<string, string>{ {"Schema", "1"} };
			}
			else
			{	// read the current file
				patchInfoData = ReadIniFile(patchInfoFile);
			}

			// add/update section for this patch
			if (patchInfoData.ContainsKey(patchName))
			{
				// Re-installing an existing patch updates its section in place and keeps any other
				// keys it already had.
				patchData = patchInfoData[patchName];
			}
			else
			{
				patchData = new Dictionary<string, string>();
				patchInfoData[patchName] = patchData;
			}

			// set patch info
			patchData["PatchID"] = patchID;
			// The invariant culture keeps the stored time format the same on every machine.
			patchData["LastInstallDate"] = DateTime.Now.ToString(CultureInfo.InvariantCulture);
			patchData["UninstallPath"] = uninstPath;

			// write the file
			WriteIniFile(patchInfoData, patchInfoFile);
		}

		public void RecordPatchUninstall(string installDir, string patchName)
		{
			var patchInfoFile = Path.Combine(installDir, "PatchInfo.ini");
			if (File.Exists(patchInfoFile))
			{
				var patchInfoData = ReadIniFile(patchInfoFile);
				patchInfoData.Remove(patchName);

				// Only the untitled section has an empty name, so a count of zero means no patch
				// sections are left.
				if (patchInfoData.Keys.Count(s => !String.IsNullOrEmpty(s)) == 0)
				{	//last patch, delete file
					File.Delete(patchInfoFile);
				}
				else
				{	// write updated file
					WriteIniFile(patchInfoData, patchInfoFile);
				}				
			}
		}

		public void FixExampleProjectFiles(string installDir)
		{
			/*
			 * Upgrading from the ATT Edition has our EVTARA.FIT.FiberChek.Automation.dll reference inside of the 
			 * csproj files hard-coded to point to the old install directory - fix that. 
			 */
			var oldDllPath = "C:\\Program Files (x86)\\Zalronex\\FiberChekPRO\\EVTARA.FIT.FiberChek.Automation.dll";
			var newDllPath = Path.Combine(installDir, "EVTARA.FIT.FiberChek.Automation.dll");
			// Paths are compared case-insensitively; when the install folder is the old one, the
			// project files are already correct.
			if (oldDllPath.ToLowerInvariant() == newDllPath.ToLowerInvariant()) // in-place upgrade, so nothing to do
				return;

			var exampleProjectsDir = Path.Combine(installDir, "Automation", "Example Projects");
			if (Directory.Exists(exampleProjectsDir))
			{
				foreach (var csFile in Directory.GetFiles(exampleProjectsDir, "*.csproj", SearchOption.AllDirectories))
				{
					ReplaceText(csFile, oldDllPath, newDllPath);
				}
			}
		}

		static void ReplaceText(string filePath, string oldValue, string newValue)
		{
			bool changesMade = false;
			var textLines = File.ReadAllLines(filePath);
			for (int i=0; i < textLines.Length; i++)
			{
				var textLine = textLines[i];
				// The replacement is case-sensitive, so a reference written in different case is
				// left unchanged.
				var newLine = textLine.Replace(oldValue, newValue);				
				if (textLine != newLine)
				{
					changesMade = true;
					textLines[i] = newLine;
				}
			}

			// Files with no matching line are never rewritten.
			if (changesMade)
				File.WriteAllLines(filePath, textLines);
		}
		#endregion

		#region .ini file util methods

		public static IDictionary<string, string> ReadKVPFile(string kvpFile)
		{
			var data = ReadIniFile(kvpFile);
			if (data.ContainsKey(""))
				return data[""]; // return general section

			return new Dictionary<string, string>();
		}

		public static IDictionary<string, IDictionary<string, string>> ReadIniFile(string iniFile)
		{
			return ReadIniFile(FileReadAllLines(iniFile));
		}

		public static string [] FileReadAllLines(string file)
		{
			var lines = new List<string>();
			using (var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				using (var reader = new StreamReader(fileStream))
				{
					string line = null;
					while ((line = reader.ReadLine()) != null)
						lines.Add(line);
				}
			}
			return lines.ToArray();
		}

		static IDictionary<string, IDictionary<string, string>> ReadIniFile(String[] lines)
		{
			var data = new Dictionary<string, IDictionary<string, string>>();

			// read the file
			var currentSection = "";
			var sectionRegex = new Regex(@"^\s*\[(?<name>.*)\]\s*$");
			var commentRegex = new Regex(@"^\s*[#;]");

			for (var i = 0; i < lines.Length; i++)
			{
				// Trimmed lines are written back into the array passed in.
				lines[i] = lines[i].Trim();
				if (lines[i].Length == 0)
					continue; // skip blank lines
				if (commentRegex.IsMatch(lines[i]))
					continue; // skip comment lines

				var sectionMatch = sectionRegex.Match(lines[i]);
				if (sectionMatch.Success)
				{
					currentSection = sectionMatch.Groups["name"].Value;
					continue;
				}

				// Splitting at most once keeps later '=' signs in the value: "Path=a=b" gives key
				// "Path" and value "a=b"; a line without '=' gives that key a null value.
				var kvps = lines[i].Split(new char[] { '=' }, 2);
				string key = null;
				string value = null;

				if (kvps.Length >= 1)
					key = kvps[0].Trim();
				if (kvps.Length >= 2)
					value = kvps[1].Trim();

				if (key == null)
					continue;

				if (!data.ContainsKey(currentSection))
					data.Add(currentSection, new Dictionary<string, string>()); //first time through this section, add it

				// A repeated key in the same section keeps its last value, and lines before any
				// header go to the "" section.
				data[currentSection][key] = value;
			}

			return data;
		}

		public static void WriteIniFile(IDictionary<string, IDictionary<string, string>> data, string iniFilePath)
		{
			var sections = new List<string>();
			// make sure that top-level section is written before trying to write any that start with [
			if (data.ContainsKey(""))
				sections.Add("");
			// Named sections follow in dictionary key order after the untitled one.
			sections.AddRange(data.Keys.Except(new string[] { "" }));

			var lines = new List<string>();

			var i = 1;
			foreach (var section in sections)
			{
				if (section != "")
					lines.Add(@"[" + section + "]");

				foreach (var kvp in data[section])
				{
					// A null value is written as "key = ", which ReadIniFile reads back as an
					// empty string, not null.
					lines.Add(String.Format(@"{0} = {1}", kvp.Key, kvp.Value));
				}

				// A blank line separates sections, with none after the last.
				if (i < sections.Count)
					lines.Add(""); // all but the last section
				i++;
			}

			if (File.Exists(iniFilePath))
				File.Delete(iniFilePath);

			File.WriteAllLines(iniFilePath, lines);
		}

		#endregion
	}

}
