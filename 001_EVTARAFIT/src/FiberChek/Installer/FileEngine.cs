/*
 * Works out which files from an index need fetching and downloads them into a destination folder
 * behind a progress dialog. DownloadNeededFiles shows the dialog, waits for it to load, then runs
 * DetermineNeededFiles on a pool thread. That step filters the index by component and edition
 * metadata, narrows it against the installed application folder, deletes stale files from the
 * destination, and narrows the list again against the destination. The remaining names go to
 * DownloadFiles, which hands them to a DownloadManager using any proxy settings
 * CheckWebConnectionWindow cached in user environment variables. Exit codes and error messages are
 * set from the download's background thread.
 */
using EVTARA.FIT.DotNetCommons.Threading;
using EVTARA.FIT.FiberChek.Installer.WebTransfer;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace EVTARA.FIT.FiberChek.Installer {
   public class FileEngine {

      /// <summary>
      /// Index that makes SetWindowLong change a window's owner.
      /// </summary>
      const int GWLP_HWNDPARENT = -8;

      [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
      static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

      /// <summary>
      /// There are separate entry points because 32-bit user32 exports only SetWindowLong and
      /// 64-bit exports SetWindowLongPtr.
      /// </summary>
      [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
      static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

      string _indexFilePath;
      IEnumerable<string> _components;
      string _edition;
      string _appDir;
      string _urlBase;
      string _destDir;
      string _dialogTitle;
      /// <summary>
      /// Native handle of an owner window; 0 means none.
      /// </summary>
      long _ownerHandle;
      WebTransferProgressDialog _dialog;

      public FileEngine(string indexFilePath, IEnumerable<string> components, string edition, string appDir, string urlBase, string destDir, string dialogTitle, long ownerHandle = 0) {

         _indexFilePath = indexFilePath;
         _components = components;
         _edition = edition;
         _appDir = appDir;
         _urlBase = urlBase;
         _destDir = destDir;
         _dialogTitle = dialogTitle;
         _ownerHandle = ownerHandle;
      }

      public void DownloadNeededFiles() {

         // create and show our download dialog

         _dialog = new WebTransferProgressDialog();

         // update dialog message while we're determining things
         _dialog.progressUI._statusLbl.Text = "Determining Required Files...";

         // set file icon
         _dialog.Icon = new BitmapImage(new Uri("pack://application:,,,/WebInstallerEngine;component/Resources/IconFCProMed.png"));

         _dialog.progressUI.IsSingleFileMode = true;
         _dialog.progressUI._totalProgressLbl.Text = "";
         _dialog.progressUI._totalLbl.Visibility = Visibility.Hidden;
         _dialog.progressUI._totalProgressBar.IsIndeterminate = true;

         var wait = new PseudoWaitHandle();

         _dialog.Loaded += delegate(object o, RoutedEventArgs e) {

            // The native handle exists only once the dialog has loaded, so the owner is set inside
            // the Loaded handler.
            if (_ownerHandle != 0) {
               var dialogHelper = new WindowInteropHelper(_dialog);
               SetWindowLongPtr(dialogHelper.Handle, GWLP_HWNDPARENT, new IntPtr(_ownerHandle));
            }

            wait.Set();
         };

         _dialog.Show();

         // The same handle is reused: first wait for the Loaded handler, then Reset it before the
         // background scan sets it again.
         wait.WaitOne();
         wait.Reset();

         // do our byte-ranging algo in the background

         IList<string> filesToDownload = null;
         ExceptionDispatchInfo error = null;

         ThreadPool.QueueUserWorkItem(o => {
            try {
               filesToDownload = DetermineNeededFiles();
            }
            catch (Exception err) {
               // rethrown below on this thread, so it reaches Main's handler
               error = ExceptionDispatchInfo.Capture(err);
            }

            wait.Set();
         });

         wait.WaitOne();
         if (error != null) {
            // Throw rethrows on this thread and keeps the original stack trace.
            error.Throw();
         }

         // With nothing to fetch, the dialog closes here; otherwise DownloadFiles takes over and
         // closes it when the download completes.
         if (filesToDownload.Count > 0) {
            DownloadFiles(filesToDownload);
         }
         else {
            _dialog.Close();
         }
      }

      /// <summary>
      /// Picks the entry point by pointer size; on 32 bits the pointer is narrowed to int.
      /// </summary>
      static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong) {
         if (IntPtr.Size == 8) {
            return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
         }
         else {
            return new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
         }
      }

      IList<string> DetermineNeededFiles() {

         var installationFiles = FileUtils.OpenFileInfos(_indexFilePath);

         var appFiles = (from f in installationFiles
                         where Filter(f, _components, _edition)
                         select f).ToList();

         IList<FileInfoX> neededFiles = null;

         // appDir is "" when no -app option was given, so Directory.Exists is false and every
         // filtered file counts as needed.
         if (Directory.Exists(_appDir)) {
            neededFiles = FileUtils.DetermineNeededFiles(_appDir, appFiles);
         }
         else {
            neededFiles = new List<FileInfoX>(appFiles);
         }

         // Deletion uses the full filtered list, not neededFiles, so a destination file that
         // matches an index entry is kept even when the app folder already holds it.
         if (Directory.Exists(_destDir)) {
            // delete unneeded files before we scan the dest dir
            // so that we don't waste extra time looking at them
            DeleteUnneededFiles(appFiles);
            neededFiles = FileUtils.DetermineNeededFiles(_destDir, neededFiles);
         }

         if (neededFiles.Count == 0) {
            Program.Logger.DebugFormat("FileIndex has {0} files. Determined that no files are needed.", installationFiles.Count);
         }
         else {
            Program.Logger.DebugFormat("FileIndex has {0} files. Determined that {1} files are needed:", installationFiles.Count, neededFiles.Count);
            foreach (var f in neededFiles) {
               Program.Logger.DebugFormat("    \"{0}\"", f.Name);
            }
         }

         // Only names leave this method; DownloadManager gets them together with UrlBase and
         // DestFolder.
         return (from f in neededFiles
                 select f.Name).ToList();
      }

      /// <summary>
      /// Deletes from the destination folder each file the filtered index does not name, or whose
      /// entry FileUtils.IsMatch rejects. Index entries are keyed by their InstalledName metadata
      /// when present, else by Name: an entry "a.bin" with InstalledName "b.bin" keeps destination
      /// file "b.bin". Both dictionaries use case-sensitive keys. Duplicate keys throw
      /// ArgumentException, which reaches DownloadNeededFiles as a captured error.
      /// </summary>
      void DeleteUnneededFiles(IList<FileInfoX> installationFiles) {

         var installedFiles = (from f in FileUtils.GetFileInfos(_destDir)
                               select f).ToDictionary(f => f.Name);

         var needed = new Dictionary<String, FileInfoX>();
         foreach (var f in installationFiles) {
            string installedName = f.Metadata.Get<string, string>("InstalledName");
            if (installedName.IsNullOrWhiteSpace()) {
               installedName = f.Name;
            }
            needed.Add(installedName, f);
         }

         var unneeded = new List<string>();

         foreach (var installedName in installedFiles.Keys) {
            if (!needed.ContainsKey(installedName)) {
               unneeded.Add(installedName);
            }
            else if (!FileUtils.IsMatch(installedFiles[installedName], needed[installedName])) {
               // is the same, but the size or modtimes are different, so we should delete/replace it
               unneeded.Add(installedName);
            }
         }

         string fileToDelete;

         foreach (var installedName in unneeded) {
            fileToDelete = Path.Combine(_destDir, installedName);
            try {
               File.Delete(fileToDelete);
            }
            catch (Exception err) {
               // A failed delete is logged, and the remaining deletes still run.
               Program.Logger.Warn(string.Format("Caught {0} exception trying to delete unneeded file \"{1}\"", err.GetType().Name, fileToDelete), err);
            }
         }
      }

      void DownloadFiles(IList<string> files) {

         // DownloadFiles runs on the UI thread, so the manager is bound to that thread's
         // dispatcher.
         var disp = Dispatcher.CurrentDispatcher;
         var downloadMgr = new DownloadManager(disp);
         downloadMgr.DestFolder = _destDir;
         downloadMgr.UrlBase = _urlBase;
         downloadMgr.DecompressDownload = true;

         // set up proxy support
         string address = Environment.GetEnvironmentVariable("WebInstallerEngine\\Address", System.EnvironmentVariableTarget.User);
         // A proxy is used only when an address was cached. The password is decoded in the reverse
         // order of how GetProxySettings stored it. If that throws, the catch leaves the
         // already-assigned proxy in place without credentials.
         if (!string.IsNullOrWhiteSpace(address)) {
            try {

               var proxy = new WebProxy(address);
               downloadMgr.ProxySettings = proxy;

               string username = Environment.GetEnvironmentVariable("WebInstallerEngine\\Username", System.EnvironmentVariableTarget.User);
               string pw = Environment.GetEnvironmentVariable("WebInstallerEngine\\Password", System.EnvironmentVariableTarget.User);
               if (!string.IsNullOrWhiteSpace(pw)) {
                  pw = Encoding.Unicode.GetString(ProtectedData.Unprotect(Convert.FromBase64String(pw), null, DataProtectionScope.CurrentUser));
               }

               proxy.Credentials = new NetworkCredential(username, pw);
            }
            catch {
            }
         }

         // route DownloadMgr trace messages to our logger
         if (Program.Logger != null) {
            downloadMgr.SetLogDelegate(Program.Logger.DebugFormat);
         }

         _dialog.Model = downloadMgr;

         _dialog.IsSingleFileMode = files.Count == 1;
         _dialog.Title = _dialogTitle;
         _dialog.progressUI._totalProgressLbl.Visibility = Visibility.Visible;
         _dialog.progressUI._totalLbl.Visibility = Visibility.Visible;

         // Lets the Completed handler wait for the worker to finish setting the exit code and
         // message.
         var bgCompleteEvent = new System.Threading.ManualResetEvent(false); 

         ThreadPool.QueueUserWorkItem((obj) => {

            int failedFiles = 0;
            string errorMessage = null;

            try {
               // Set first, so a run without errors reports success; the branches below overwrite
               // it.
               Environment.ExitCode = Program.ExitCodes.Success;

               failedFiles = downloadMgr.DownloadFiles(files);
            }
            catch (Exception err) {

               // A "LostConnection" key in the exception's Data chooses the lost-connection exit
               // code over UnknownError.
               if (err.Data.Contains("LostConnection")) {
                  errorMessage = "Lost connection with the FiberChekPRO web installer server. Verify that you have an internet connection and try again. If the problem persists, contact EVTARA support.";
                  Environment.ExitCode = Program.ExitCodes.LostConnection;
               }
               else {
                  errorMessage = string.Format("Download failed with the following error message: \"{0}\"\r\nFiberChekPRO may not install correctly", err.Message);
                  Environment.ExitCode = Program.ExitCodes.UnknownError;
               }

               _dialog.ForceClose();
            }

            // A thrown error takes precedence over a failed-file count. For example, failedFiles 3
            // gives "Failed to download 3 files." and 1 gives "file".
            if (failedFiles > 0 && errorMessage == null) {
               errorMessage = string.Format("Failed to download {0} {1}.\r\nFiberChekPRO may not install correctly.", failedFiles, (failedFiles > 1 ? "files" : "file"));
               Environment.ExitCode = Program.ExitCodes.FailedDownloads;
            }

            if (errorMessage != null) {
               // Stored in a user-scope environment variable as well as logged.
               Environment.SetEnvironmentVariable("WebInstallerEngine\\ErrorMsg", errorMessage, EnvironmentVariableTarget.User);
               Program.Logger.Error(errorMessage);
            }
            bgCompleteEvent.Set();
         });

         // DownloadFiles returns before the download ends; this handler closes the dialog, then
         // waits up to 5000 ms for the worker.
         downloadMgr.Completed += () => {
            _dialog.Close();
            bgCompleteEvent.WaitOne(5000);
         };
      }

      /// <summary>
      /// A file is kept only when both its component and its edition pass.
      /// </summary>
      static bool Filter(FileInfoX fileInfo, IEnumerable<string> components, string edition) {

         return Filter(fileInfo, components) && Filter(fileInfo, edition);
      }

      /// <summary>
      /// A file with blank Component metadata is included, and so is any file when no non-blank
      /// component was requested; otherwise the component must match ignoring case. For example,
      /// Component "Docs" passes with components ["", "docs"] but not with ["Core"].
      /// </summary>
      static bool Filter(FileInfoX fileInfo, IEnumerable<string> components) {
         // if it has no metadata, then we want to include it
         if (fileInfo.Metadata.GetString("Component").IsNullOrWhiteSpace()) {
            return true;
         }

         // if there are no components specified, then we want to include it
         if (!components.Any(s => !s.IsNullOrWhiteSpace())) {
            return true;
         }

         foreach (var c in components) {
            if ((!c.IsNullOrWhiteSpace()) && fileInfo.Metadata.GetString("Component").EqualsIgnoreCase(c)) {
               return true;
            }
         }

         return false;
      }

      /// <summary>
      /// A blank edition on either side includes the file; otherwise the editions must match
      /// ignoring case.
      /// </summary>
      static bool Filter(FileInfoX fileInfo, string edition) {

         // if it has no metadata or edition or is empty, then we want to include it
         if (fileInfo.Metadata.GetString("Edition").IsNullOrWhiteSpace() || edition.IsNullOrWhiteSpace()) {
            return true;
         }

         return fileInfo.Metadata.GetString("Edition").EqualsIgnoreCase(edition);
      }
   }
}
