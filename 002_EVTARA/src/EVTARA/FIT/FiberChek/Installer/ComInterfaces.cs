/*
 * Declares two dual COM interfaces for COM clients: one reads and changes an XML configuration's
 * properties, edition and feature packs, and the other covers edition files, running-application
 * checks, version comparisons and patch records, with GetFCProConfig handing out the first
 * interface for a given file.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EVTARA.FIT.FiberChek.Installer
{
    /// <summary>
    /// COM clients bind to this fixed Guid and, through the dual interface, to member order, so
    /// changing either breaks existing callers.
    /// </summary>
    [ComVisible(true)]
    [Guid("9B7F64DE-073D-4B1E-AAD4-6F34B5CE5AA5")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IFCProConfig
    {
        string GetProperty(string key);
        void SetProperty(string key, string value);

        bool GetPropertyBool(string key);
        /// <summary>
        /// COM has no overloads, so COM interop exports this second SetProperty under a decorated
        /// name for COM callers.
        /// </summary>
        void SetProperty(string key, bool value);

        string GetEdition();
        void SetEdition(string edition);

        void UpdateLegacyFile();

        void MergeFrom(string otherXmlFilePath);

        string[] GetInstalledFeaturePacks();
        bool HasInstalledFeaturePack(string id);
        void AddFeaturePack(string id);
        void RemoveFeaturePack(string id);
    }

    [ComVisible(true)]
    [Guid("D8DA0C7F-93EF-4973-A52D-E067297B4E83")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IInstallerUtils
    {
        string GetEdition(string envXmlFilePath);
        void SetEdition(string envXmlFilePath, string edition);
        IFCProConfig GetFCProConfig(string xmlFilePath);

        bool IsAppRunning(string exePath);
        void TryCloseApp(string exePath);
        void WaitForAppExit(string exePath);
        /// <summary>
        /// Window handles travel as 64-bit long so they fit on either process bitness.
        /// </summary>
        void SetParent(long childHwnd, long parentHwnd);
        string GetPreviousFCProVersion(string directory);
        bool AnySCFDriversInstalled();
        bool HasUpToDateSCFDrivers(string installDir);
        bool IsInternalMachine();
        string IsValidATTFeaturePackTarget(string installDir, string minFCProVersion, string featurePackVersion);
        string FindOldATTEditionInstall();
        bool IsFCProAtLeastVersion(string installDir, string version);
        bool IsFCProVersion(string installDir, string version);

        void RecordPatchInstall(string installDir, string patchName, string patchID, string uninstPath);
        void RecordPatchUninstall(string installDir, string patchName);
        void FixExampleProjectFiles(string installDir);
    }

}
