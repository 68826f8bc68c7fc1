/*
 * Checks that the installer server's test file can be downloaded, and turns the outcome into the
 * process exit code. When the window loads, it queues DoCheck at Background priority. DoCheck
 * probes the URL without a proxy; on a 407 response it asks for proxy settings through
 * ProxySettingsDialog and probes once more with them. The final ConnectionResult picks one of the
 * On* handlers. Each handler sets _okayToClose before calling Close, because OnClosing cancels
 * every close until that flag is set. Proxy settings the user accepts are cached in user-scope
 * environment variables, where FileEngine.DownloadFiles reads them back.
 */
using EVTARA.FIT.DotNetCommons.Threading;

using System;
using System.ComponentModel;
using System.Windows;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace EVTARA.FIT.FiberChek.Installer {

   /// <summary>
   /// Interaction logic for CheckWebConnectionWindow.xaml
   /// </summary>
   public partial class CheckWebConnectionWindow : Window {

      /// <summary>
      /// Outcome of one probe. ProxyAuthenticationRequired comes only from a probe made without a
      /// proxy, and leads to the proxy prompt. ProxyAuthenticationFailed comes only from a probe
      /// made with a proxy, and ends in an error.
      /// </summary>
      enum ConnectionResult {
         Success,
         Failed,
         ProxyAuthenticationRequired,
         ProxyAuthenticationFailed,
         Cancelled
      }

      const string TestUrl = "https://installer-files.example/fiberchekpro/testconnection.txt";

      /// <summary>
      /// Set just before each Close made by the code; until then OnClosing cancels closing, so the
      /// user cannot dismiss the window during the check.
      /// </summary>
      bool _okayToClose;
      bool _connectionSucceeded;
      ConnectionResult _connectionResult;
      /// <summary>
      /// Time the window finished loading; SleepIfNeeded measures from it.
      /// </summary>
      DateTime _startTime;
      /// <summary>
      /// Created only by the failure handlers; OnClosed sets it so they can wait for the window to
      /// be gone before showing their message box.
      /// </summary>
      PseudoWaitHandle _closeWait;
      /// <summary>
      /// Last proxy dialog shown; its values prefill the next one.
      /// </summary>
      ProxySettingsDialog _proxyDialog;

      public CheckWebConnectionWindow() {
         InitializeComponent();
         Loaded += this_Loaded;
      }

      void this_Loaded(object sender, RoutedEventArgs e) {
         _startTime = DateTime.Now;
         // Background priority lets the window render before DoCheck runs, since DoCheck blocks
         // while it probes.
         Dispatcher.BeginInvoke(new Action(DoCheck), System.Windows.Threading.DispatcherPriority.Background);
      }

      void DoCheck() {

         // Each probe gets 10000 ms; CheckConnection then returns whatever result its worker has
         // set by then, which is Failed if the worker has not finished.
         var connectionResult = CheckConnection(TestUrl, 10000, null);

         if (connectionResult == ConnectionResult.ProxyAuthenticationRequired) {
            
            // Keeps the check window up for its minimum time before the proxy dialog opens over
            // it.
            SleepIfNeeded();
            IWebProxy proxy;
            if (GetProxySettings(out proxy)) {
               connectionResult = CheckConnection(TestUrl, 10000, proxy);
            }
            else {
               // Dismissing the proxy dialog, or an error while building the proxy, ends as
               // Cancelled.
               connectionResult = ConnectionResult.Cancelled;
            }
         }

         switch (connectionResult) {

            case ConnectionResult.Success:
               OnSuccess();
               break;

            case ConnectionResult.Failed:
               OnFailed();
               break;

            case ConnectionResult.ProxyAuthenticationFailed:
               OnProxyFailed();
               break;

            // default shares the Cancelled branch, so any value not listed above ends with the
            // cancelled exit code.
            default:
            case ConnectionResult.Cancelled:
               OnCancelled();
               break;
         }
      }

      bool GetProxySettings(out IWebProxy proxy) {

         proxy = null;

         // A closed WPF window cannot be shown again, so each prompt builds a new dialog and
         // copies the previous dialog's field values into it.
         var dialog = new ProxySettingsDialog();
         if (_proxyDialog != null) {
            dialog.Address = _proxyDialog.Address;
            dialog.Port = _proxyDialog.Port;
            dialog.Username = _proxyDialog.Username;
            dialog.Password = _proxyDialog.Password;
         }

         _proxyDialog = dialog;

         bool? dialogResult = _proxyDialog.ShowDialog();
         if (dialogResult == true) {
            string address = _proxyDialog.Address.TryTrim();
            // The port is appended only when given: Address " host " with Port " 8080 " becomes
            // "host:8080"; with a blank port the result stays "host".
            if (!string.IsNullOrWhiteSpace(_proxyDialog.Port)) {
               address = address + ":" + _proxyDialog.Port.Trim();
            }
            string username = _proxyDialog.Username.TryTrim();
            string pw = _proxyDialog.Password.TryTrim();

            try {
               if (!string.IsNullOrEmpty(address)) {
                  proxy = new WebProxy(address);
               }
               else {
                  // With no address, the WebProxy has no proxy address but still carries the
                  // credentials set below.
                  proxy = new WebProxy();
               }

               // TryTrim passes null through, so a null field gives a null user name or password
               // here.
               proxy.Credentials = new NetworkCredential(username, pw);



               // cache proxy settings to be reused later

               if (!string.IsNullOrWhiteSpace(address)) {
                  Environment.SetEnvironmentVariable("WebInstallerEngine\\Address", address, EnvironmentVariableTarget.User);
               }

               if (!string.IsNullOrWhiteSpace(username)) {
                  Environment.SetEnvironmentVariable("WebInstallerEngine\\Username", username, EnvironmentVariableTarget.User);
               }

               if (!string.IsNullOrWhiteSpace(pw)) {
                  // The password is encoded as UTF-16 bytes, protected with DPAPI for the current
                  // user, then Base64-encoded to fit in a string variable; DownloadFiles reverses
                  // these steps.
                  Environment.SetEnvironmentVariable("WebInstallerEngine\\Password", Convert.ToBase64String(ProtectedData.Protect(System.Text.Encoding.Unicode.GetBytes(pw), null, DataProtectionScope.CurrentUser)), EnvironmentVariableTarget.User);
               }

               return true;
            }
            catch {
            }
         }

         // Reached when the dialog was not accepted, or when building the proxy or storing the
         // settings threw.
         return false;
      }

      /// <summary>
      /// ensure that we show the window for at least 2000ms, so that we
      /// aren't just flashing up a message
      /// </summary>
      void SleepIfNeeded() {

         // For example, 700 ms after load it sleeps 1300 ms; at 2000 ms or later it returns at
         // once.
         int elapsedMSec = (int)(DateTime.Now - _startTime).TotalMilliseconds;
         if (elapsedMSec < 2000) {
            PseudoWaitHandle.Sleep(2000 - elapsedMSec);
         }
      }

      void OnSuccess() {
         SleepIfNeeded();
         _okayToClose = true;
         Close();
      }

      void OnFailed() {
         SleepIfNeeded();

         _closeWait = new PseudoWaitHandle();
         _okayToClose = true;
         Close();
         // Returns once OnClosed has set the handle, so the message box appears after the window
         // is gone.
         _closeWait.WaitOne();

         Environment.ExitCode = Program.ExitCodes.NoInternetConnection;
         string msg = 
            "Failed to connect to the FiberChekPRO web installer server. Verify that you have an internet connection and try again.\r\n\r\n" +
            "If the problem persists, contact Zalronex support or download the offline installer from http://offline-installer.example.";
         MessageBox.Show(msg, "", MessageBoxButton.OK, MessageBoxImage.Error);
      }

      void OnProxyFailed() {

         // No SleepIfNeeded here, because the proxy path already waited before prompting.
         _closeWait = new PseudoWaitHandle();
         _okayToClose = true;
         Close();
         _closeWait.WaitOne();

         Environment.ExitCode = Program.ExitCodes.ProxyAuthenticationFailed;
         string msg = 
            "Authentication failed. Verify the proxy settings and try again.\r\n\r\n" +
            "If the problem persists, contact Zalronex support or download the offline installer from http://offline-installer.example.";
         MessageBox.Show(msg, "", MessageBoxButton.OK, MessageBoxImage.Error);
      }

      /// <summary>
      /// Shows no message; the exit code alone reports the cancellation.
      /// </summary>
      void OnCancelled() {
         _okayToClose = true;
         Close();

         Environment.ExitCode = Program.ExitCodes.ProxyAuthenticationCancelled;
      }

      /// <summary>
      /// Runs the download on a pool thread and waits on a handle the worker sets, with result
      /// captured by the worker's lambda. Only a 407 response is told apart from other failures;
      /// any other WebException or exception leaves Failed.
      /// </summary>
      static ConnectionResult CheckConnection(string url, int timeout, IWebProxy proxy) {

         ConnectionResult result = ConnectionResult.Failed;

         var wait = new PseudoWaitHandle();

         ThreadPool.QueueUserWorkItem(o => {

            HttpWebResponse response = null;

            try {

               using (var webClient = new WebClient()) {

                  if (proxy != null) {
                     webClient.Proxy = proxy;
                  }

                  // Opening the response stream is enough; the body is never read.
                  using (webClient.OpenRead(url)) {
                     result = ConnectionResult.Success;
                  }
               }
            }
            catch (WebException e) {
               response = e.Response as HttpWebResponse;
               if (response != null && response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired) {
                  if (proxy == null) {
                     result = ConnectionResult.ProxyAuthenticationRequired;
                  }
                  else {
                     result = ConnectionResult.ProxyAuthenticationFailed;
                  }
               }
               // Closes the error response so its connection is released.
               if (e.Response != null) {
                  e.Response.Close();
               }
            }
            catch {
            }

            // Reached on success and after either catch block, so the waiting caller is always
            // signalled.
            wait.Set();
         });

         wait.WaitOne(timeout);

         return result;
      }

      protected override void OnClosing(CancelEventArgs e) {
         base.OnClosing(e);
         // Cancels the close unless a handler has set _okayToClose.
         e.Cancel = !_okayToClose;
      }

      protected override void OnClosed(EventArgs e) {
         base.OnClosed(e);
         // Null on the success and cancel paths, which do not wait for the close.
         if (_closeWait != null) {
            _closeWait.Set();
         }
      }
   }
}
