/*
 * Checks InstallerUtils through the interfaces installer scripts use, against a fresh temp folder
 * for each test instance. Each test writes Environment.xml, BuildProperties.ini, ini files or
 * project files there, calls the utility, then rereads the files from disk to see what was saved.
 * xUnit builds a new instance for every test, so the constructor creates the folder and Dispose
 * deletes it with everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using EVTARA.FIT.FiberChek.Installer;
using Xunit;

namespace ActMonRecord.Tests
{
	/// <summary>
	/// The COM surface as installer scripts call it, through IInstallerUtils and IFCProConfig.
	/// </summary>
	public class InstallerUtilsTests : IDisposable
	{
		/// <summary>
		/// The GUID in the folder name keeps repeated or parallel runs from sharing files.
		/// </summary>
		readonly string _dir = Path.Combine(Path.GetTempPath(), "iu-" + Guid.NewGuid().ToString("N"));
		readonly IInstallerUtils _utils = new InstallerUtils();

		public InstallerUtilsTests()
		{
			Directory.CreateDirectory(_dir);
		}

		public void Dispose()
		{
			Directory.Delete(_dir, true);
		}

		/// <summary>
		/// Overwrites the same Environment.xml each time and returns its path, so a test can pass
		/// it straight to the config calls.
		/// </summary>
		string Env(string xml)
		{
			string path = Path.Combine(_dir, "Environment.xml");
			File.WriteAllText(path, xml);
			return path;
		}

		[Fact]
		public void Edition_GetFromMissingFileIsEmpty_SetThenGet()
		{
			string path = Path.Combine(_dir, "Environment.xml");
			// A missing file gives an empty edition instead of throwing, so the edition can be
			// read before the file exists.
			Assert.Equal("", _utils.GetEdition(path));
			Env("<Environment Edition=\"STD\"><Other>1</Other></Environment>");

			_utils.SetEdition(path, "VZ");

			Assert.Equal("VZ", _utils.GetEdition(path));
			// SetEdition must change only the edition and keep elements it doesn't own.
			Assert.Equal("1", XDocument.Load(path).Root.Element("Other").Value);
		}

		[Fact]
		public void FCProConfig_PropertiesAreSaved_FeaturePacksAddAndRemove()
		{
			string path = Path.Combine(_dir, "Environment.xml");
			var config = _utils.GetFCProConfig(path);
			config.SetProperty("Name", "value");
			config.SetProperty("Flag", true);
			// The spaces and empty entry in "A, B,,C" are dropped. Adding A again doesn't
			// duplicate it, and D is appended, which gives A, C, D once B is removed.
			config.SetProperty("InstalledFeaturePacks", "A, B,,C");
			config.AddFeaturePack("D");
			config.AddFeaturePack("A");
			config.RemoveFeaturePack("B");

			// A second config read from disk sees every set, add and remove, so each call saves
			// without a separate save step.
			var reread = _utils.GetFCProConfig(path);
			Assert.Equal("value", reread.GetProperty("Name"));
			Assert.Equal("", reread.GetProperty("Missing"));
			Assert.True(reread.GetPropertyBool("Flag"));
			// "value" is not a true flag, so GetPropertyBool gives false.
			Assert.False(reread.GetPropertyBool("Name"));
			Assert.Equal(new[] { "A", "C", "D" }, reread.GetInstalledFeaturePacks());
			Assert.True(reread.HasInstalledFeaturePack("C"));
			// Feature-pack lookup is case-sensitive.
			Assert.False(reread.HasInstalledFeaturePack("c"));
			// The static form takes the folder, not the file, and joins the packs with commas and
			// no spaces.
			Assert.Equal("A,C,D", InstallerUtils.GetInstalledFeaturePacks(_dir));

			// a file that can't be read just now is not taken for an empty one, to be saved over
			using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
				Assert.ThrowsAny<IOException>(() => _utils.GetFCProConfig(path));
			// Once the lock is released the earlier values are still there, so the failed read did
			// not write over the file.
			Assert.Equal("value", _utils.GetFCProConfig(path).GetProperty("Name"));
		}

		[Fact]
		public void FCProConfig_LegacyEditionFlags_UpdateLegacyFile_MergeFrom()
		{
			string path = Env("<Environment IsATTEdition=\"true\" IsBTEdition=\"true\" Edition=\"MFG\"><IsBTEdition>false</IsBTEdition></Environment>");
			var config = _utils.GetFCProConfig(path);
			// the element overrides the attribute, and the flags outrank Edition
			Assert.Equal("ATT", config.GetEdition());

			// Turns the flag attributes and elements into a single Edition element holding the
			// resolved value.
			config.UpdateLegacyFile();

			var root = XDocument.Load(path).Root;
			Assert.Empty(root.Attributes());
			Assert.Null(root.Element("IsATTEdition"));
			Assert.Equal("ATT", root.Element("Edition").Value);

			string other = Path.Combine(_dir, "response.xml");
			File.WriteAllText(other, "<Response><Edition Source=\"r\">VZ</Edition><Added>x</Added></Response>");
			// MergeFrom copies elements with their attributes over existing ones. A file that
			// doesn't exist is passed over without an exception.
			config.MergeFrom(other);
			config.MergeFrom(Path.Combine(_dir, "missing.xml"));

			var merged = _utils.GetFCProConfig(path);
			Assert.Equal("VZ", merged.GetEdition());
			Assert.Equal("x", merged.GetProperty("Added"));
			Assert.Equal("r", (string)XDocument.Load(path).Root.Element("Edition").Attribute("Source"));

			// SetEdition on a config object saves too.
			merged.SetEdition("STD");
			Assert.Equal("STD", _utils.GetFCProConfig(path).GetEdition());
		}

		[Fact]
		public void VersionChecks_ReadBuildProperties()
		{
			// With no BuildProperties.ini, the version check fails and the target check reports
			// FCPRO_TOO_OLD.
			Assert.False(_utils.IsFCProAtLeastVersion(_dir, "1.0"));
			Assert.Equal("FCPRO_TOO_OLD", _utils.IsValidATTFeaturePackTarget(_dir, "1.0", "1.0"));
			File.WriteAllLines(Path.Combine(_dir, "BuildProperties.ini"), new[] { "; build", "Version = 5.1.0.0", "MinATTFeaturePackVer=2.0", "[Other]", "Version=9.0" });

			Assert.True(_utils.IsFCProAtLeastVersion(_dir, "5.0"));
			Assert.False(_utils.IsFCProAtLeastVersion(_dir, "5.2"));
			Assert.True(_utils.IsFCProVersion(_dir, "5.1.0.0"));
			Assert.False(_utils.IsFCProVersion(_dir, "5.1"));
			Assert.Equal("OK", _utils.IsValidATTFeaturePackTarget(_dir, "5.0", "2.1"));
			Assert.Equal("FEAT_PACK_TOO_OLD", _utils.IsValidATTFeaturePackTarget(_dir, "5.0", "1.9"));
			Assert.Equal("FCPRO_TOO_OLD", _utils.IsValidATTFeaturePackTarget(_dir, "6.0", "2.1"));
			Assert.Equal("FCPRO_TOO_OLD", _utils.IsValidATTFeaturePackTarget(_dir, "5.0", "bad"));
		}

		[Fact]
		public void IniFile_RoundTrip()
		{
			string path = Path.Combine(_dir, "data.ini");
			// The "" section holds keys that come before any header. A null value is read back as
			// "".
			var data = new Dictionary<string, IDictionary<string, string>>
			{
				{ "Section", new Dictionary<string, string> { { "a", "b=c" }, { "empty", null } } },
				{ "", new Dictionary<string, string> { { "Schema", "1" } } },
			};

			InstallerUtils.WriteIniFile(data, path);
			// The appended lines add a comment, a padded repeat of the section header and a padded
			// key. Reading trims them, merges them into Section, and the later a wins.
			File.AppendAllText(path, "\n# comment\n  [Section]  \n a = again \n");
			var read = InstallerUtils.ReadIniFile(path);

			Assert.Equal("[Section]", File.ReadAllLines(path)[2]);
			Assert.Equal("1", read[""]["Schema"]);
			Assert.Equal("again", read["Section"]["a"]);
			Assert.Equal("", read["Section"]["empty"]);
			// ReadKVPFile returns only the keys outside any section.
			Assert.Equal(new Dictionary<string, string> { { "Schema", "1" } }, InstallerUtils.ReadKVPFile(path));
		}

		[Fact]
		public void FixExampleProjectFiles_PointsReferencesAtInstallDir()
		{
			const string oldPath = "C:\\Program Files (x86)\\Zalronex\\FiberChekPRO\\EVTARA.FIT.FiberChek.Automation.dll";
			string projects = Path.Combine(_dir, "Automation", "Example Projects", "Demo");
			Directory.CreateDirectory(projects);
			string csproj = Path.Combine(projects, "Demo.csproj");
			File.WriteAllLines(csproj, new[] { "<HintPath>" + oldPath + "</HintPath>", "<Other />" });

			// Only HintPath lines naming the old assembly path are pointed at the install folder;
			// other lines stay as they are.
			_utils.FixExampleProjectFiles(_dir);

			Assert.Equal(new[] { "<HintPath>" + Path.Combine(_dir, "EVTARA.FIT.FiberChek.Automation.dll") + "</HintPath>", "<Other />" }, File.ReadAllLines(csproj));
		}

		[Fact]
		public void PreviousVersion_FromMakerAssembliesWhenNoInstallIsRecorded()
		{
			// An empty folder gives an empty previous version.
			Assert.Equal("", _utils.GetPreviousFCProVersion(_dir));
			// built with the maker's name as company
			File.Copy(typeof(EVTARA.FIT.SST.ComputerInfo).Assembly.Location, Path.Combine(_dir, "EVTARA.FIT.SST.dll"));

			Assert.Equal(typeof(EVTARA.FIT.SST.ComputerInfo).Assembly.GetName().Version.ToString(), _utils.GetPreviousFCProVersion(_dir));
		}
	}
}
