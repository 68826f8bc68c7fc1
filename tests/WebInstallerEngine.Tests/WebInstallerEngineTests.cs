/*
 * Tests the web installer engine's file index and downloads without running Program.Main. Private
 * Program methods are called by reflection through Invoke, FileUtils is called directly, and
 * DownloadManager is pointed at a local HttpListener on a free port. The static constructor hooks
 * log4net resolution before Program is loaded, and each instance constructor then sets up logging
 * through Program. Every test instance works in its own temp folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Threading;
using EVTARA.FIT.FiberChek.Installer;
using EVTARA.FIT.FiberChek.Installer.WebTransfer;
using Xunit;

namespace WebInstallerEngine.Tests {

   // Program.Main needs WPF, which Mono lacks, so the commands are entered at the methods Main hands them to.
   public class WebInstallerEngineTests : IDisposable {

      readonly string _dir = Path.Combine(Path.GetTempPath(), "wie-" + Guid.NewGuid().ToString("N"));

      static WebInstallerEngineTests() {
         // Mono loads the type of Program.Logger before Program's static constructor hooks its
         // resolver, so log4net is resolved here first, from the same embedded resource.
         AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => {
            // Returning null for any other assembly leaves it to normal resolution.
            if (!args.Name.StartsWith("log4net")) {
               return null;
            }
            using (var s = typeof(FileUtils).Assembly.GetManifestResourceStream("EVTARA.FIT.FiberChek.Installer.Resources.log4net.dll")) {
               var data = new byte[s.Length];
               s.Read(data, 0, data.Length);
               // log4net is loaded from the bytes of the embedded copy rather than from a file.
               return Assembly.Load(data);
            }
         };
      }

      // looked up by name, as naming the type makes Mono load it before the resolver above is hooked
      static readonly Type ProgramType = typeof(FileUtils).Assembly.GetType("EVTARA.FIT.FiberChek.Installer.Program");

      public WebInstallerEngineTests() {
         // Program can't be named directly here, so logging is set up through the reflected type.
         Invoke(ProgramType, null, "ConfigureLogging");
      }

      public void Dispose() {
         // Some tests never create the folder, so deleting it without checking would throw.
         if (Directory.Exists(_dir)) {
            Directory.Delete(_dir, true);
         }
      }

      static object Invoke(Type type, object target, string name, params object[] args) {
         var flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;
         // Methods are matched by name and parameter count. Single throws if no method or more
         // than one fits, so args must give the exact count.
         var method = type.GetMethods(flags).Single(m => m.Name == name && m.GetParameters().Length == args.Length);
         return method.Invoke(target, args);
      }

      void Write(string relativePath, string content) {
         string path = Path.Combine(_dir, relativePath);
         Directory.CreateDirectory(Path.GetDirectoryName(path));
         File.WriteAllText(path, content);
      }

      [Fact]
      public void GenFileIndex_IndexesSubfolders_AndAppendKeepsEntries() {
         Write("core/a.txt", "12345");
         Write("core/sub/b.txt", "1234567");
         Write("extra/c.txt", "1");
         string index = Path.Combine(_dir, "out", "index.xml");

         // The arguments are the source folder, the index path, the append flag and the component
         // name. Names are stored relative to the source folder, and sizes are byte counts (5 and
         // 7).
         Invoke(ProgramType, null, "GenFileIndex", Path.Combine(_dir, "core"), index, false, "Core");
         var files = FileUtils.OpenFileInfos(index).OrderBy(f => f.Name).ToList();
         Assert.Equal(new[] { "a.txt", Path.Combine("sub", "b.txt") }, files.Select(f => f.Name));
         Assert.Equal(new long[] { 5, 7 }, files.Select(f => f.Size));
         Assert.All(files, f => Assert.Equal("Core", f.Metadata.GetString("Component")));
         // No edition was given, so the index has no Edition metadata.
         Assert.Null(files[0].Metadata.GetString("Edition"));

         // With append true, the two Core entries are kept and c.txt is added, making three.
         Invoke(ProgramType, null, "GenFileIndex", Path.Combine(_dir, "extra"), index, true, "Extra");
         var all = FileUtils.OpenFileInfos(index);
         Assert.Equal(3, all.Count);
         Assert.Equal("Extra", all.Single(f => f.Name == "c.txt").Metadata.GetString("Component"));
         // The core files match their index entries, so nothing is needed.
         Assert.Empty(FileUtils.DetermineNeededFiles(Path.Combine(_dir, "core"), files));

         // Main's parse: an option given again in another case keeps its last arguments
         var options = CommandLineParser.CommandLineArgs.Parse(new[] { "genFileIndex", "-component", "Core", "-Component", "Extra" }, false, true);
         // Option names match regardless of case, so "-Component" replaces the earlier
         // "-component".
         Assert.Equal("Extra", options.GetOptionArg("component"));
      }

      // FileEngine's Filter and DeleteUnneededFiles can't be reached under Mono: loading FileEngine
      // needs the WPF type of its _dialog field.
      [Fact]
      public void DetermineNeededFiles_MissingChangedPresentAndInstalledName() {
         string source = Path.Combine(_dir, "source"), app = Path.Combine(_dir, "app");
         Write("source/present.dll", "same");
         Write("source/changed.dll", "new content");
         Write("source/missing.dll", "m");
         Write("source/renamed.cfg", "cfg");
         var infos = FileUtils.GetFileInfos(source);
         // With InstalledName set, the file is looked for as app.cfg in the target folder rather
         // than under its source name.
         infos.Single(f => f.Name == "renamed.cfg").Metadata.SetString("InstalledName", "app.cfg");
         string index = Path.Combine(_dir, "index.xml");
         FileUtils.SaveFileInfos(infos, index, false);

         Directory.CreateDirectory(app);
         foreach (var name in new[] { "present.dll", "renamed.cfg" }) {
            string target = Path.Combine(app, name == "renamed.cfg" ? "app.cfg" : name);
            File.Copy(Path.Combine(source, name), target);
            // The copies take the source timestamps, so their size and time both match the index.
            File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(Path.Combine(source, name)));
         }
         Write("app/changed.dll", "old");
         // changed.dll has the source's time but a different size (3 bytes against 11), so it
         // still counts as needed. missing.dll is never copied.
         File.SetLastWriteTimeUtc(Path.Combine(app, "changed.dll"), File.GetLastWriteTimeUtc(Path.Combine(source, "changed.dll")));

         var needed = FileUtils.DetermineNeededFiles(app, FileUtils.OpenFileInfos(index));
         Assert.Equal(new[] { "changed.dll", "missing.dll" }, needed.Select(f => f.Name).OrderBy(n => n));
      }

      static int FreePort() {
         // Port 0 lets the OS choose a port, and stopping the listener frees it for the HTTP
         // server or the unreachable test.
         var listener = new TcpListener(IPAddress.Loopback, 0);
         listener.Start();
         int port = ((IPEndPoint)listener.LocalEndpoint).Port;
         listener.Stop();
         return port;
      }

      /// <summary>
      /// Serves a.txt, sub/b.txt and gzip-encoded z.txt; anything else is 404.
      /// </summary>
      static HttpListener Serve(string prefix) {
         var files = new Dictionary<string, string> { { "/files/a.txt", "alpha" }, { "/files/sub/b.txt", "bravo" }, { "/files/z.txt", "zulu zulu zulu" } };
         var listener = new HttpListener();
         listener.Prefixes.Add(prefix);
         listener.Start();
         // The callback is declared first so the lambda can refer to itself when it re-arms.
         AsyncCallback onRequest = null;
         onRequest = ar => {
            HttpListenerContext context;
            try {
               context = listener.EndGetContext(ar);
               // The next accept is started before this request is handled, so requests keep
               // flowing. EndGetContext throws once the listener is closed, and the catch ends the
               // loop.
               listener.BeginGetContext(onRequest, null);
            }
            catch (Exception) {
               return;
            }
            string content;
            if (!files.TryGetValue(context.Request.Url.AbsolutePath, out content)) {
               context.Response.StatusCode = 404;
               context.Response.Close();
               return;
            }
            byte[] body = Encoding.UTF8.GetBytes(content);
            if (context.Request.Url.AbsolutePath.EndsWith("z.txt")) {
               var zipped = new MemoryStream();
               // The GZipStream is disposed before ToArray so that all compressed data, footer
               // included, is in the buffer.
               using (var gzip = new GZipStream(zipped, CompressionMode.Compress)) {
                  gzip.Write(body, 0, body.Length);
               }
               body = zipped.ToArray();
               context.Response.AddHeader("Content-Encoding", "gzip");
            }
            context.Response.ContentLength64 = body.Length;
            // A HEAD request gets the length but no body.
            if (context.Request.HttpMethod != "HEAD") {
               context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
         };
         listener.BeginGetContext(onRequest, null);
         return listener;
      }

      DownloadManager NewManager(int port) {
         var manager = new DownloadManager(Dispatcher.CurrentDispatcher);
         manager.DestFolder = Path.Combine(_dir, "dest");
         // No trailing slash: each file name is appended after a separator, and "sub\\b.txt" must
         // reach /files/sub/b.txt and a sub folder under DestFolder.
         manager.UrlBase = "http://localhost:" + port + "/files";
         // z.txt is served gzip-encoded, and this setting makes it saved as plain text.
         manager.DecompressDownload = true;
         return manager;
      }

      [Fact]
      public void DownloadFiles_DownloadsIntoSubfolders_CountsFailures_Decompresses() {
         int port = FreePort();
         using (var server = Serve("http://localhost:" + port + "/")) {
            var manager = NewManager(port);
            int failed = manager.DownloadFiles(new[] { "a.txt", "sub\\b.txt", "missing.txt", "z.txt" });

            // Only the 404 for missing.txt counts as a failure, and the transfer as a whole still
            // ends as Completed.
            Assert.Equal(1, failed);
            Assert.Equal(TransferStatus.Completed, manager.Status);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_dir, "dest", "a.txt")));
            Assert.Equal("bravo", File.ReadAllText(Path.Combine(_dir, "dest", "sub", "b.txt")));
            Assert.Equal("zulu zulu zulu", File.ReadAllText(Path.Combine(_dir, "dest", "z.txt")));
            Assert.False(File.Exists(Path.Combine(_dir, "dest", "missing.txt")));
         }
      }

      [Fact]
      public void DownloadFiles_ServerUnreachable_ThrowsLostConnection() {
         // Nothing listens on the free port, so the connection is refused. The exception that
         // comes out carries a LostConnection entry in its Data.
         var manager = NewManager(FreePort());
         var err = Assert.ThrowsAny<Exception>(() => manager.DownloadFiles(new[] { "a.txt" }));
         Assert.True(err.Data.Contains("LostConnection"));
      }
   }
}
