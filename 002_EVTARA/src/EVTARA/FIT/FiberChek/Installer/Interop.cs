/*
 * Declares two COM-visible dual interfaces with fixed GUIDs, so installer scripts can call them
 * either late-bound through IDispatch or through the vtable.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace EVTARA.FIT.FiberChek.Installer
{
    #region Interfaces for COM Interop

    [Guid("D8DA0C7F-93EF-4973-A52D-E067297B4E83")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IInstallerUtils
    {
        string GetEdition(string envXmlFilePath);

        void SetEdition(string envXmlFilePath, string edition);
        
        IFCProConfig GetFCProConfig(string xmlFilePath);
        
        bool IsAppRunning(string exePath);
        
        void TryCloseApp(string exePath);

        void WaitForAppExit(string exePath);

        /// <summary>
        /// Window handles are passed as 64-bit long, which holds a handle from either a 32-bit or a
        /// 64-bit process.
        /// </summary>
        void SetParent(long childHwnd, long parentHwnd);

		string GetPreviousFCProVersion(string directory);

        bool OldP5000iDriversInstalled();

        bool HasUpToDateP5000iDrivers(string installDir);
    }

    /// <summary>
    /// Changing either GUID or the member order breaks clients bound to the registered vtable
    /// layout.
    /// </summary>
    [Guid("9B7F64DE-073D-4B1E-AAD4-6F34B5CE5AA5")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IFCProConfig
    {
        string GetProperty(string key);
        
        void SetProperty(string key, string value);
        
        bool GetPropertyBool(string key);

        void SetProperty(string key, bool value);

        string GetEdition();

        void SetEdition(string edition);

        void UpdateLegacyFile();

        void MergeFrom(string otherXmlFilePath);
    }

    #endregion
}
