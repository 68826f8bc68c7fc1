using System;
using System.ComponentModel;
using System.Windows;

namespace EVTARA.FIT.FiberChek.Installer.WebTransfer {

   /// <summary>
   /// Shows the progress of a DownloadManager; while it transfers, only ForceClose closes the dialog.
   /// </summary>
   public partial class WebTransferProgressDialog : Window {

      DownloadManager _model;
      bool _forceClose;

      public WebTransferProgressDialog() {
         InitializeComponent();
      }

      public DownloadManager Model {
         get { return _model; }
         set {
            _model = value;
            _model.PropertyChanged += model_PropertyChanged;
         }
      }

      public bool IsSingleFileMode {
         get { return progressUI.IsSingleFileMode; }
         set { progressUI.IsSingleFileMode = value; }
      }

      /// <summary>
      /// Closes the dialog from any thread, whatever the transfer's state.
      /// </summary>
      public void ForceClose() {
         Dispatcher.BeginInvoke(new Action(() => {
            _forceClose = true;
            Close();
         }));
      }

      void model_PropertyChanged(object sender, PropertyChangedEventArgs e) {
         Dispatcher.BeginInvoke(new Action(() => progressUI.Show(_model)));
      }

      protected override void OnClosing(CancelEventArgs e) {
         base.OnClosing(e);
         bool busy = _model != null && (_model.Status == TransferStatus.CalculatingSize || _model.Status == TransferStatus.Transfering);
         e.Cancel = busy && !_forceClose;
      }
   }
}
