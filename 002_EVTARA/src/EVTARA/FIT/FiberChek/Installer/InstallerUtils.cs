/*
 * Exposes installer helpers to COM callers through one class without a generated class interface.
 * The edition helpers read and rewrite the Edition attribute on the root of the settings XML,
 * while GetFCProConfig returns an FCProConfig for element-based settings. The process helpers find
 * a running copy by comparing full executable paths, ask its top-level windows to close through UI
 * Automation, and block until it exits. TryCloseApp does not wait, so a caller that needs the app
 * gone follows it with WaitForAppExit. The remaining methods reparent windows, report the newest
 * installed version, and compare bundled driver files with copies in the Windows driver store.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Text;

namespace EVTARA.FIT.FiberChek.Installer
{
    [ComVisible(true), Guid("39275528-A2A6-4382-A040-2593C0E8D2A7"), ProgId("EVTARA.FIT.FiberChek.Installer.InstallerUtils")]
    [ComSourceInterfaces(typeof(IInstallerUtils))]
    [ClassInterface(ClassInterfaceType.None)]
    public class InstallerUtils
    {
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "GetDesktopWindow")]
        private static extern IntPtr GetDesktopWindow();

        public string GetEdition(string envXmlFilePath)
        {
            // Returns an empty string when the file is missing, the root has no Edition attribute,
            // or loading fails; the failure is only traced.
            string result = "";

            if (File.Exists(envXmlFilePath))
            {
                try
                {
                    XDocument xdoc = XDocument.Load(envXmlFilePath);
                    XAttribute edition = xdoc.Root.Attribute("Edition");
                    if (edition != null)
                    {
                        result = edition.Value;
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError(e.ToString());
                }
            }

            return result;
        }

        public void SetEdition(string envXmlFilePath, string edition)
        {
            // Unlike GetEdition, this throws on a missing or malformed file. The whole document is
            // loaded before the writer opens the same path, because XmlWriter.Create truncates the
            // file.
            XDocument xdoc = XDocument.Load(envXmlFilePath);
            xdoc.Root.SetAttributeValue("Edition", edition);

            XmlWriterSettings xws = new XmlWriterSettings();
            xws.Indent = true;
            xws.CloseOutput = true;
            xws.IndentChars = "    "; // 4 spaces
            xws.Encoding = Encoding.UTF8;

            using (XmlWriter writer = XmlWriter.Create(envXmlFilePath, xws))
            {
                xdoc.Save(writer);
            }
        }

        public IFCProConfig GetFCProConfig(string xmlFilePath)
        {
            return new FCProConfig(xmlFilePath);
        }

        public bool IsAppRunning(string exePath)
        {
            return GetProcess(exePath) != null;
        }

        public void TryCloseApp(string exePath)
        {
            Process proc = GetProcess(exePath);
            if (proc != null)
            {
                try
                {
                    // The children of RootElement are the desktop's top-level windows, so this
                    // keeps only the windows owned by the found process.
                    var windows = AutomationElement.RootElement.FindAll(
                        TreeScope.Children, new AndCondition(
                            new PropertyCondition(AutomationElement.ProcessIdProperty, proc.Id),
                            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window)));

                    foreach (AutomationElement window in windows)
                    {
                        CloseDescendentsAndSelf(window);
                    }
                }
                catch { }
            }
        }

        public void WaitForAppExit(string exePath)
        {
            // Waits with no timeout, so the call blocks until the process ends; if no copy is
            // running it returns at once.
            Process proc = GetProcess(exePath);
            if (proc != null)
            {
                try
                {
                    proc.WaitForExit();
                }
                catch { }
            }
        }

        private static Process GetProcess(string exePath)
        {
            // This sits outside the try, so an invalid exePath throws before any process is
            // checked.
            string fullExePath = Path.GetFullPath(exePath);
            foreach (Process proc in Process.GetProcesses())
            {
                try
                {
                    // Reading MainModule throws for processes this one cannot inspect; the catch
                    // skips them so the scan continues. The first path match wins.
                    if(proc.MainModule != null)
                    {
                        string procName = Path.GetFullPath(proc.MainModule.FileName);
                        if (string.Equals(fullExePath, procName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return proc;
                        }
                    }
                }
                catch { }
                proc.Dispose();
            }
            return null;
        }

        private static void CloseDescendentsAndSelf(AutomationElement window)
        {
            try
            {
                // Child windows are closed first, depth first, and a failed search still lets this
                // window be asked to close below.
                var windows = window.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window));

                foreach (AutomationElement childWindow in windows)
                {
                    CloseDescendentsAndSelf(childWindow);
                }
            }
            catch { }

            try
            {
                WindowPattern pattern = window.GetCurrentPattern(WindowPattern.Pattern) as WindowPattern;
                if (pattern != null)
                {
                    pattern.Close();
                }
            }
            catch { }
        }

        public void SetParent(long childHwnd, long parentHwnd)
        {
            // A zero parent stands for the desktop window.
            if (parentHwnd == 0)
                parentHwnd = GetDesktopWindow().ToInt64();

            SetWindowLongPtr(new IntPtr(childHwnd), -8, new IntPtr(parentHwnd));
        }

        private static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            // A 64-bit process calls the SetWindowLongPtr export. A 32-bit process uses
            // SetWindowLong and narrows the handle with ToInt32, which fits at that pointer size.
            if (IntPtr.Size == 8)
            {
                return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
            }
            else
            {
                return new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
            }
        }

        /// <summary>
        /// Gets the most recent FCPro version installed, looking at previously installed or existing files in the installation directory (if provided)
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        public string GetPreviousFCProVersion(string directory)
        {
            Version maxVersion = new Version(0, 0, 0, 0);

            // Get install information from previously installed versions
            var installInfos = Program.GetInstallInfos();
            foreach (var installInfo in installInfos)
            {
                Version v;
                if (Version.TryParse(installInfo.Version, out v) && v > maxVersion)
                {
                    maxVersion = v;
                }
            }
            if (installInfos.Count > 0)
            {
                return maxVersion.ToString();
            }

            // Get version information from existing install files
            int fcPluginCount = 0;

            if (Directory.Exists(directory))
            {
                var files = Directory.GetFiles(directory, "*.dll").Concat(Directory.GetFiles(directory, "*.exe"));
                foreach (var file in files)
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(file);
                    // Only files whose version resource names this fixed company are considered.
                    if (fvi.CompanyName == "EVTARA")
                    {
                        try
                        {
                            fcPluginCount++;
                            AssemblyName an = AssemblyName.GetAssemblyName(file);
                            {
                                if (an.Version > maxVersion)
                                    maxVersion = an.Version;
                            }
                        }
                        catch { }
                    }
                }
            }
            if (fcPluginCount > 0)
            {
                return maxVersion.ToString();
            }
            // An empty string means there is no install record and no matching file in the folder,
            // including when the folder does not exist.
            return "";
        }

        // is there at least one smartfiber driver from the original release?
        public bool OldP5000iDriversInstalled()
        {
            string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // Only subfolder names are checked, by a case-insensitive prefix; a missing store
            // folder gives false.
            DirectoryInfo di = new DirectoryInfo(Path.Combine(systemFolder, @"DriverStore\FileRepository"));
            if (di.Exists)
            {
                foreach (var childDi in di.GetDirectories())
                {
                    if (childDi.Name.ToLowerInvariant().StartsWith("smartfiber"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Returns true if there's at least one up-to-date smartfiber driver from the current release
        public bool HasUpToDateP5000iDrivers(string installDir)
        {
            string infFilePath = "Drivers\\EVTARA USB2 Smart Class Driver Installation Disk\\Signed\\cdcacmpo.inf";
            string catFilePath = "Drivers\\EVTARA USB2 Smart Class Driver Installation Disk\\Signed\\cdcacmpo.cat";

            // The bundled files are hashed outside any try, so a missing .inf or .cat under
            // installDir throws instead of returning false.
            string infFileHash = GetFileMD5Hash(Path.Combine(installDir, infFilePath));
            string catFileHash = GetFileMD5Hash(Path.Combine(installDir, catFilePath));

            string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
            DirectoryInfo di = new DirectoryInfo(Path.Combine(systemFolder, @"DriverStore\FileRepository"));
            if (di.Exists)
            {
                foreach (var childDi in di.GetDirectories())
                {
                    // A store folder counts only if its name starts with the .inf file name and
                    // both of its files hash the same as the bundled ones; the first such folder
                    // returns true.
                    if (childDi.Name.ToLowerInvariant().StartsWith("cdcacmpo.inf")
                        && HasDriverMatches(childDi, infFileHash, catFileHash))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static string GetFileMD5Hash(string filePath)
        {
            using (MD5 md5 = MD5.Create())
            {
                // FileShare.ReadWrite lets the file be opened even while another process holds it
                // open for writing; a stricter share mode would make the open fail.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) // EVTARA fcprossti.dll locks this file
                {
                    byte[] hash = md5.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hash.Length; i++)
                    {
                        // X2 writes two uppercase hex digits per byte, so the 16-byte digest
                        // becomes a 32-character string that is compared with plain equality.
                        sb.Append(hash[i].ToString("X2"));
                    }
                    return sb.ToString();
                }
            }
        }

        private static bool HasDriverMatches(DirectoryInfo dir, string infFileHash, string catFileHash)
        {
            string infPath = Path.Combine(dir.FullName, "cdcacmpo.inf");
            if (!File.Exists(infPath))
            {
                // .inf file must exist
                return false;
            }
            // The .cat file is hashed only once the .inf matches.
            string infHash = GetFileMD5Hash(infPath);
            if (infHash != infFileHash)
            {
                // .inf hashes must match
                return false;
            }
            string catPath = Path.Combine(dir.FullName, "cdcacmpo.cat");
            if (!File.Exists(catPath))
            {
                // .cat file must exist
                return false;
            }
            string catHash = GetFileMD5Hash(catPath);
            if (catHash != catFileHash)
            {
                // .cat hashes must match
                return false;
            }
            return true;
        }
    }
}
