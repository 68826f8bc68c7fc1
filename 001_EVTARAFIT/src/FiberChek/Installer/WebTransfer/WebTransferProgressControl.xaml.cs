using System;
using System.Windows;
using System.Windows.Controls;

namespace EVTARA.FIT.FiberChek.Installer.WebTransfer {

   /// <summary>
   /// Status line, the current file's progress and the total progress of a transfer.
   /// </summary>
   public partial class WebTransferProgressControl : UserControl {

      public WebTransferProgressControl() {
         InitializeComponent();
      }

      /// <summary>
      /// In single file mode only the total progress bar is shown.
      /// </summary>
      public bool IsSingleFileMode {
         get { return _fileProgressBar.Visibility != Visibility.Visible; }
         set { _fileProgressBar.Visibility = value ? Visibility.Collapsed : Visibility.Visible; }
      }

      /// <summary>
      /// Shows the model's progress; runs on the UI thread.
      /// </summary>
      internal void Show(DownloadManager model) {
         switch (model.Status) {
            case TransferStatus.CalculatingSize:
               _statusLbl.Text = "Calculating Download Size...";
               break;
            case TransferStatus.Transfering:
               _statusLbl.Text = "Downloading \"" + model.CurrentFile + "\"...";
               break;
            case TransferStatus.Completed:
               _statusLbl.Text = "Download Complete";
               break;
         }
         _totalProgressBar.IsIndeterminate = model.Status == TransferStatus.CalculatingSize;
         _fileProgressBar.Value = Percent(model.CurrentFileBytes, model.CurrentFileSize);
         _totalProgressBar.Value = Percent(model.TransferredBytes, model.TotalBytes);
         _totalProgressLbl.Text = FormatSize(model.TransferredBytes) + " of " + FormatSize(model.TotalBytes);
      }

      static double Percent(long done, long total) {
         return total > 0 ? Math.Min(100.0, 100.0 * done / total) : 0;
      }

      static string FormatSize(long bytes) {
         var unit = SizeUnit.Bytes;
         while (unit < SizeUnit.GB && bytes >= Math.Pow(1024, (int)unit + 1)) {
            unit++;
         }
         return string.Format("{0:0.#} {1}", bytes / Math.Pow(1024, (int)unit), unit);
      }
   }
}
