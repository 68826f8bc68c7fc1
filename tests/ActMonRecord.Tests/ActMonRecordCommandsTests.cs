/*
 * Runs ActMonRecord.exe end to end as a Mono child process for each command and checks what it
 * leaves behind. That includes the JSON event the local UStatsServer records, the values written
 * to a registry kept as folders and values.xml files, Environment.xml and PatchInfo.ini. xUnit
 * builds a new instance for each test, so every test gets its own temporary root with an install
 * folder, a registry folder and a server on a fresh port. Dispose stops that server and deletes
 * the root. Run copies the exe, its config and the libraries before each start, so the copies from
 * an earlier run are overwritten.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using EVTARA.FIT.FiberChek.Installer;
using EVTARA.FIT.UStatsServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ActMonRecord.Tests
{
	/// <summary>
	/// Runs ActMonRecord.exe under Mono as the installer starts it, inside the install folder with
	/// "-dir ." (the parser takes a leading '/' for an option), with a registry of its own
	/// (MONO_REGISTRY_PATH) and its config pointed at a stats server on this machine.
	/// </summary>
	public class ActMonRecordCommandsTests : IDisposable
	{
		/// <summary>
		/// Copied beside the exe, or into the install folder only when a test checks that they are
		/// resolved from there.
		/// </summary>
		static readonly string[] Libraries = { "EVTARA.FIT.Analytics.dll", "EVTARA.FIT.SST.dll", "Newtonsoft.Json.dll" };

		/// <summary>
		/// The "N" format gives 32 hex digits without hyphens, so each instance gets its own
		/// folder.
		/// </summary>
		readonly string _root = Path.Combine(Path.GetTempPath(), "amr-" + Guid.NewGuid().ToString("N"));
		readonly UStatsServer _server;
		readonly string _serverUrl;

		string Dir { get { return Path.Combine(_root, "dir"); } }
		string Reg { get { return Path.Combine(_root, "reg"); } }
		/// <summary>
		/// The application's key inside the registry folder; its values live in values.xml, which
		/// SetValue writes and Values reads.
		/// </summary>
		string AppKey { get { return Path.Combine(Reg, "LocalMachine", "software", "evtara", "fiberchekpro"); } }

		public ActMonRecordCommandsTests()
		{
			Directory.CreateDirectory(Dir);
			Directory.CreateDirectory(AppKey); // the installer creates the key
			_serverUrl = "http://localhost:" + FreePort();
			// The server is listening before any test starts the exe.
			_server = new UStatsServer(_serverUrl + "/");
		}

		public void Dispose()
		{
			_server.Dispose();
			Directory.Delete(_root, true);
		}

		/// <summary>
		/// Binding port 0 lets the OS pick a free port; the listener is stopped at once so the port
		/// can be reused by the server or left empty on purpose.
		/// </summary>
		static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		void SetValue(string name, string type, string value)
		{
			string path = Path.Combine(AppKey, "values.xml");
			var doc = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("values"));
			// Appends a value element and never replaces one of the same name; the file and its
			// "values" root are created on first use.
			doc.Root.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", type), value));
			doc.Save(path);
		}

		static Dictionary<string, string> Values(string keyDir)
		{
			// Maps each value's name to its text; ToDictionary throws if a name appears twice.
			return XDocument.Load(Path.Combine(keyDir, "values.xml")).Root.Elements("value")
				.ToDictionary(e => (string)e.Attribute("name"), e => e.Value);
		}

		string[] HistoryKeys()
		{
			// One folder per recorded install or uninstall, other than "current"; this throws if
			// no "installs" folder exists yet.
			return Directory.GetDirectories(Path.Combine(AppKey, "installs")).Select(Path.GetFileName).Where(n => n != "current").ToArray();
		}

		/// <summary>
		/// Runs the exe from a folder of its own, with the libraries beside it or, when librariesInDir,
		/// only in the install folder.
		/// </summary>
		int Run(string ustatsUrl, bool librariesInDir, params string[] args)
		{
			string bin = AppDomain.CurrentDomain.BaseDirectory;
			string app = Path.Combine(_root, "app");
			Directory.CreateDirectory(app);
			File.Copy(Path.Combine(bin, "ActMonRecord.exe"), Path.Combine(app, "ActMonRecord.exe"), true);
			// The server address in the copied config is replaced with the given URL, so events go
			// to this test's server or, when nothing listens there, fail.
			File.WriteAllText(Path.Combine(app, "ActMonRecord.exe.config"),
				File.ReadAllText(Path.Combine(bin, "ActMonRecord.exe.config")).Replace("https://ustats.example", ustatsUrl));
			foreach (var lib in Libraries)
				File.Copy(Path.Combine(bin, lib), Path.Combine(librariesInDir ? Dir : app, lib), true);

			// Each argument is wrapped in quotes; "-dir ." together with the working directory
			// makes the install folder the target.
			var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(app, "ActMonRecord.exe") + "\" -dir . " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
			psi.WorkingDirectory = Dir;
			psi.UseShellExecute = false;
			// Mono reads and writes its registry under this folder, which keeps runs apart from
			// the machine's registry.
			psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Reg;
			using (var process = Process.Start(psi))
			{
				// an exception ends in a message box, which waits for a click that never comes
				if (!process.WaitForExit(60000))
				{
					process.Kill();
					throw new TimeoutException("ActMonRecord.exe did not end: " + psi.Arguments);
				}
				// Tests expect 0 for every command they run.
				return process.ExitCode;
			}
		}

		JObject LastEvent()
		{
			// The server records a body before it answers, so a POST the exe finished is already
			// here; Last throws if nothing was posted.
			return JObject.Parse(_server.Bodies.Last());
		}

		[Fact]
		public void Install_PostsEvent_SwitchesActivityMonitor_RecordsHistory_DetectsReinstall()
		{
			File.WriteAllText(Path.Combine(Dir, "Environment.xml"), "<Environment><InstalledFeaturePacks>FP1,FP2</InstalledFeaturePacks></Environment>");
			// Stored as int 1 and expected as true in the event.
			SetValue("IsInternalMachine", "int", "1");
			string[] args = { "-install", "-ver4", "2.3.4.5", "-edition", "STD", "-buildtype", "Debug", "-prevVer", "2.0", "-enableam", "true", "-type", "Web" };

			Assert.Equal(0, Run(_serverUrl, false, args));

			var evt = LastEvent();
			Assert.Equal("Install", (string)evt["Action"]);
			Assert.Equal("2.3.4.5", (string)evt["AppVersion"]);
			Assert.Equal("STD", (string)evt["AppEdition"]);
			Assert.Equal("Debug", (string)evt["BuildType"]);
			Assert.Equal("FP1,FP2", (string)evt["FeaturePacks"]);
			// With no MachineID stored and a non-BT edition, the event carries the empty GUID; the
			// BT test expects a new one to be stored instead.
			Assert.Equal(Guid.Empty.ToString(), (string)evt["MachineID"]);
			Assert.True((bool)evt["IsInternalMachine"]);
			var props = (JObject)evt["EventProps"];
			Assert.Equal("Web", (string)props["InstallerType"]);
			Assert.Equal("2.0", (string)props["PreviousVersion"]);
			Assert.False((bool)props["IsReinstall"]);
			Assert.True((bool)props["UStatsEnabled"]);
			Assert.Equal(Environment.UserName, (string)props["UserName"]);
			Assert.NotNull(props["ComputerMfg"]);
			// No InstallerLog is written when the server accepted the event.
			Assert.False(File.Exists(Path.Combine(Dir, "InstallerLog")));
			Assert.False(new FCProConfig(Path.Combine(Dir, "Environment.xml")).GetPropertyBool("DisableActivityMonitor"));

			var current = Values(Path.Combine(AppKey, "installs", "current"));
			Assert.Equal("2.3.4.5", current["Version"]);
			Assert.Equal("STD", current["Edition"]);
			Assert.Equal("Web", current["InstallerType"]);
			Assert.Equal("false", current["IsUninstall"]);
			Assert.Equal(Path.GetFullPath(Dir), current["Location"]);
			Assert.Single(HistoryKeys());

			// The same install again is flagged as a reinstall and adds a second history entry.
			Assert.Equal(0, Run(_serverUrl, false, args));
			Assert.True((bool)LastEvent()["EventProps"]["IsReinstall"]);
			Assert.Equal(2, HistoryKeys().Length);
		}

		[Fact]
		public void Uninstall_PostsEvent_RemovesCurrent_LaterInstallIsNoReinstall()
		{
			Assert.Equal(0, Run(_serverUrl, false, "-install", "-ver4", "3.0.0.0", "-edition", "VZ"));
			// The uninstall is expected to remove "current" and to leave a history entry marked
			// IsUninstall.
			Assert.Equal(0, Run(_serverUrl, false, "-uninstall", "-ver4", "3.0.0.0"));

			var evt = LastEvent();
			Assert.Equal("Uninstall", (string)evt["Action"]);
			Assert.Null(evt["EventProps"]["OS"]);
			Assert.False(Directory.Exists(Path.Combine(AppKey, "installs", "current")));
			Assert.Contains(HistoryKeys(), k => Values(Path.Combine(AppKey, "installs", k))["IsUninstall"] == "true");

			// Once the uninstall has removed "current", the next install of the same version is
			// not a reinstall.
			Assert.Equal(0, Run(_serverUrl, false, "-install", "-ver4", "3.0.0.0", "-edition", "VZ"));
			Assert.False((bool)LastEvent()["EventProps"]["IsReinstall"]);
		}

		[Fact]
		public void Install_BTEditionStoresNewMachineID_DisabledMonitorLeavesOutMachineMaker()
		{
			File.WriteAllText(Path.Combine(Dir, "Environment.xml"), "<Environment><InstalledFeaturePacks>FP1</InstalledFeaturePacks></Environment>");

			// The BT edition is expected to generate and store a MachineID; "-enableam false" sets
			// DisableActivityMonitor and leaves machine and user details out of the event.
			Assert.Equal(0, Run(_serverUrl, false, "-install", "-ver4", "1.0.0.0", "-edition", "BT", "-enableam", "false"));

			var evt = LastEvent();
			string machineID = Values(AppKey)["MachineID"];
			Assert.NotEqual(Guid.Empty, new Guid(machineID));
			Assert.Equal(machineID, (string)evt["MachineID"]);
			Assert.Equal("", (string)evt["FeaturePacks"]);
			Assert.Null(evt["IsInternalMachine"]);
			Assert.False((bool)evt["EventProps"]["UStatsEnabled"]);
			Assert.Null(evt["EventProps"]["ComputerMfg"]);
			Assert.Null(evt["EventProps"]["UserName"]);
			Assert.True(new FCProConfig(Path.Combine(Dir, "Environment.xml")).GetPropertyBool("DisableActivityMonitor"));
		}

		[Fact]
		public void Install_NothingListening_WritesInstallerLog_WithLibrariesResolvedFromDir()
		{
			// A freshly picked port with no listener makes the post fail; the libraries sit only
			// in the install folder, so the exe must load them from there.
			Assert.Equal(0, Run("http://localhost:" + FreePort(), true, "-install", "-ver4", "4.0.0.0", "-edition", "MFG"));

			// The log holds the unsent event as Base64 of its UTF-8 JSON.
			string log = Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(Path.Combine(Dir, "InstallerLog"))));
			Assert.Equal("MFG", (string)JObject.Parse(log)["AppEdition"]);
			Assert.Equal("4.0.0.0", Values(Path.Combine(AppKey, "installs", "current"))["Version"]);
		}

		[Fact]
		public void FeaturePackInstallAndUninstall_PostEvents()
		{
			// any managed file stands in for the application, whose version is read
			File.Copy(typeof(Xunit.FactAttribute).Assembly.Location, Path.Combine(Dir, "FiberChekPRO.exe"));
			// A stored MachineID is expected to be sent as it is.
			SetValue("MachineID", "string", "0f8fad5b-d9cb-469f-a165-70867728950e");

			Assert.Equal(0, Run(_serverUrl, false, "-installAttFeatPack", "-version", "1.5", "-uninstalledOldAtt"));
			var evt = LastEvent();
			Assert.Equal("VALDARIX Feature Pack", (string)evt["AppName"]);
			Assert.Equal("Install", (string)evt["Action"]);
			Assert.Equal("1.5", (string)evt["AttFeatPackVersion"]);
			Assert.True((bool)evt["UninstalledOldATT"]);
			Assert.Equal("0f8fad5b-d9cb-469f-a165-70867728950e", (string)evt["MachineID"]);
			// The version is read from the file named FiberChekPRO.exe, here the xUnit assembly,
			// in four parts.
			Assert.Equal(typeof(Xunit.FactAttribute).Assembly.GetName().Version.ToString(4), (string)evt["AppVersion"]);

			Assert.Equal(0, Run(_serverUrl, false, "-uninstallAttFeatPack", "-version", "1.5"));
			Assert.Equal("Uninstall", (string)LastEvent()["Action"]);
			// Without "-uninstalledOldAtt" the event has no UninstalledOldATT field.
			Assert.Null(LastEvent()["UninstalledOldATT"]);
		}

		[Fact]
		public void WinVer_ExitCodeIsZeroOffWindows8()
		{
			// The test expects exit code 0 when the machine is not Windows 8.
			Assert.Equal(0, Run(_serverUrl, false, "-winVer"));
		}

		[Fact]
		public void PatchInstallAndUninstall_KeepPatchInfo()
		{
			Assert.Equal(0, Run(_serverUrl, false, "-installPatch", "-patchName", "P1", "-patchID", "ID1", "-uninstPath", "u1.exe"));
			Assert.Equal(0, Run(_serverUrl, false, "-installPatch", "-patchName", "P2", "-patchID", "ID2", "-uninstPath", "u2.exe"));
			string iniPath = Path.Combine(Dir, "PatchInfo.ini");
			var ini = InstallerUtils.ReadIniFile(iniPath);
			// The test expects Schema "1" in the unnamed section, beside one section per patch.
			Assert.Equal("1", ini[""]["Schema"]);
			Assert.Equal("ID2", ini["P2"]["PatchID"]);
			Assert.Equal("u1.exe", ini["P1"]["UninstallPath"]);

			Assert.Equal(0, Run(_serverUrl, false, "-uninstallPatch", "-patchName", "P1"));
			// Removing P1 leaves only the unnamed section and P2, in that order.
			Assert.Equal(new[] { "", "P2" }, InstallerUtils.ReadIniFile(iniPath).Keys);

			// an option given again in another case (here -dir) counts once
			Assert.Equal(0, Run(_serverUrl, false, "-uninstallPatch", "-patchName", "P2", "-Dir", "."));
			// Removing the last patch deletes the file.
			Assert.False(File.Exists(iniPath));
		}
	}
}
