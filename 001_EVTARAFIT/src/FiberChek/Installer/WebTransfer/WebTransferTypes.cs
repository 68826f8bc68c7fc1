/*
 * Shared web-transfer types: a format-string log callback, size units from bytes to GB, and
 * transfer states.
 */
namespace EVTARA.FIT.FiberChek.Installer.WebTransfer {

   public delegate void LogDelegate(string msg, params object[] args);

   public enum SizeUnit {
      Bytes = 0,
      KB = 1,
      MB = 2,
      GB = 3,
   }

   public enum TransferStatus {
      NotStarted = 0,
      CalculatingSize = 1,
      Transfering = 2,
      Completed = 3,
      Cancelled = 4,
   }
}
