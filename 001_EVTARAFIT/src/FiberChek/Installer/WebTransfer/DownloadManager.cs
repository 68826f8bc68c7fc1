/*
 * Downloads a list of files over HTTP in two passes. First it sends a HEAD request for each name
 * to learn the sizes and their total, then a GET for each name that streams the body into
 * DestFolder. Every progress property is set through Set, which raises PropertyChanged on the
 * thread running DownloadFiles, so listeners must marshal to their own thread. Request builds each
 * URL from UrlBase and the name. It returns false on a server error status, which counts as a
 * failed file, and rethrows a lost connection. UrlBase and DestFolder must be set before
 * DownloadFiles is called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows.Threading;

namespace EVTARA.FIT.FiberChek.Installer.WebTransfer {

   /// <summary>
   /// Downloads files named relative to UrlBase into DestFolder, keeping its progress in properties
   /// that a progress dialog shows. Completed is raised on the dispatcher when all files are done.
   /// </summary>
   public class DownloadManager : INotifyPropertyChanged {

      /// <summary>
      /// 64 KiB per read; each chunk read raises two progress notifications.
      /// </summary>
      const int BufferSize = 64 * 1024;

      readonly Dispatcher _dispatcher;
      LogDelegate _log;
      TransferStatus _status;
      string _currentFile;
      long _currentFileBytes, _currentFileSize, _transferredBytes, _totalBytes;

      public DownloadManager(Dispatcher dispatcher) {
         _dispatcher = dispatcher;
      }

      public event PropertyChangedEventHandler PropertyChanged;
      public event Action Completed;

      public string DestFolder { get; set; }
      public string UrlBase { get; set; }
      public bool DecompressDownload { get; set; }
      public IWebProxy ProxySettings { get; set; }

      /// <summary>
      /// Set raises PropertyChanged on every assignment, even when the value is unchanged.
      /// </summary>
      public TransferStatus Status { get { return _status; } private set { Set(ref _status, value, "Status"); } }
      public string CurrentFile { get { return _currentFile; } private set { Set(ref _currentFile, value, "CurrentFile"); } }
      public long CurrentFileBytes { get { return _currentFileBytes; } private set { Set(ref _currentFileBytes, value, "CurrentFileBytes"); } }
      public long CurrentFileSize { get { return _currentFileSize; } private set { Set(ref _currentFileSize, value, "CurrentFileSize"); } }
      public long TransferredBytes { get { return _transferredBytes; } private set { Set(ref _transferredBytes, value, "TransferredBytes"); } }
      public long TotalBytes { get { return _totalBytes; } private set { Set(ref _totalBytes, value, "TotalBytes"); } }

      public void SetLogDelegate(LogDelegate log) {
         _log = log;
      }

      /// <summary>
      /// Returns how many files failed; a lost connection throws with "LostConnection" in its Data.
      /// </summary>
      public int DownloadFiles(IList<string> names) {
         int failed = 0;
         var sizes = new Dictionary<string, long>();

         Status = TransferStatus.CalculatingSize;
         TransferredBytes = 0;
         long total = 0;
         foreach (var name in names) {
            long size = 0;
            // ContentLength is -1 when the server sends no length, and Math.Max turns that into 0
            // so the total is not reduced; a HEAD answered with an error status leaves size at 0,
            // because the lambda never runs.
            Request(name, "HEAD", response => size = Math.Max(response.ContentLength, 0));
            sizes[name] = size;
            // A name listed twice is added to the total twice, while sizes keeps a single entry
            // for it.
            total += size;
         }
         TotalBytes = total;

         Status = TransferStatus.Transfering;
         foreach (var name in names) {
            CurrentFile = name;
            CurrentFileSize = sizes[name];
            CurrentFileBytes = 0;
            // Kept so that a failed file can still be credited with its full size below.
            long doneBefore = TransferredBytes;
            // Backslashes in names become the platform separator, so "sub\a.dat" lands in
            // DestFolder/sub/a.dat on Unix.
            string destPath = Path.Combine(DestFolder, name.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(destPath));

            bool ok = Request(name, "GET", response => {
               using (var input = response.GetResponseStream())
               using (var output = File.Create(destPath)) {
                  var buffer = new byte[BufferSize];
                  int read;
                  while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                     output.Write(buffer, 0, read);
                     // Both counters grow per chunk, so the file bar and the total bar advance
                     // together.
                     CurrentFileBytes += read;
                     TransferredBytes += read;
                  }
               }
            });
            if (!ok) {
               failed++;
               // A failed file is counted as done so the total bar still reaches its end; e.g.
               // doneBefore 1000 and a HEAD size of 500 give 1500.
               TransferredBytes = doneBefore + CurrentFileSize;
            }
         }

         // Reached only when no lost connection was thrown, so after a throw neither Completed
         // status nor the Completed event occurs.
         Status = TransferStatus.Completed;
         Log("Downloaded {0} files, {1} failed.", names.Count, failed);
         // Completed is queued with BeginInvoke rather than called, so handlers run on the
         // dispatcher's thread.
         _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
            if (Completed != null) {
               Completed();
            }
         }));
         return failed;
      }

      /// <summary>
      /// False when the server answers with an error status; throws on a lost connection.
      /// </summary>
      bool Request(string name, string method, Action<HttpWebResponse> handle) {
         // Trailing slashes on UrlBase and leading ones on the name are trimmed so exactly one
         // slash joins them; a base ending in "/x/" and the name "\y\z.bin" give ".../x/y/z.bin".
         string url = UrlBase.TrimEnd('/') + "/" + name.Replace('\\', '/').TrimStart('/');
         var request = (HttpWebRequest)WebRequest.Create(url);
         request.Method = method;
         request.AutomaticDecompression = DecompressDownload ? DecompressionMethods.GZip | DecompressionMethods.Deflate : DecompressionMethods.None;
         // With no ProxySettings the request keeps its default proxy.
         if (ProxySettings != null) {
            request.Proxy = ProxySettings;
         }
         Log("{0} \"{1}\"", method, url);
         try {
            // GetResponse throws a WebException for a non-success status, and the response is
            // disposed after handle has read it.
            using (var response = (HttpWebResponse)request.GetResponse()) {
               handle(response);
            }
            return true;
         }
         catch (WebException err) when (err.Status == WebExceptionStatus.ProtocolError) {
            Log("{0} \"{1}\" failed: {2}", method, url, err.Message);
            return false;
         }
         catch (Exception err) when (err is WebException || err is IOException) {
            Log("Lost connection at \"{0}\": {1}", url, err.Message);
            err.Data["LostConnection"] = true;
            throw;
         }
      }

      /// <summary>
      /// Logging is silent until SetLogDelegate has been called.
      /// </summary>
      void Log(string msg, params object[] args) {
         if (_log != null) {
            _log(msg, args);
         }
      }

      void Set<T>(ref T field, T value, string propertyName) {
         field = value;
         if (PropertyChanged != null) {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
         }
      }
   }
}
