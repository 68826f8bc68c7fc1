/*
 * Entry point of the installer engine executable. It loads log4net from an embedded resource, sets
 * up trace and console logging plus an optional file log, then dispatches on the command line.
 * genFileIndex writes a file index for a directory, download runs FileEngine inside a WPF
 * application, and -checkinternet shows CheckWebConnectionWindow. Results are reported through
 * Environment.ExitCode, using the values in ExitCodes, which the other classes also set.
 */
using EVTARA.FIT.FiberChek.Installer.WebTransfer;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using log4net;
using log4net.Config;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository;
using log4net.Repository.Hierarchy;


namespace EVTARA.FIT.FiberChek.Installer {
   static class Program {

      /// <summary>
      /// Values for Environment.ExitCode: 0 is success, and each other value names one kind of
      /// failure.
      /// </summary>
      internal static class ExitCodes {
         public const int Success = 0;
         public const int FailedDownloads = 1;
         public const int LostConnection = 2;
         public const int UnknownError = 3;
         public const int NoInternetConnection = 4;
         public const int ProxyAuthenticationFailed = 5;
         public const int ProxyAuthenticationCancelled = 6;
      }

      /// <summary>
      /// Null until ConfigureLogging runs, so the exception handlers check it before use.
      /// </summary>
      internal static ILog Logger;

      /// <summary>
      /// Runs before Main, so the resolve handler is registered before log4net is first needed.
      /// </summary>
      static Program() {

         // redirect or assembly lookup to point to library containing log4net

         AppDomain.CurrentDomain.AssemblyResolve += currentDomain_AssemblyResolve;
         AppDomain.CurrentDomain.UnhandledException += currentDomain_UnhandledException;
      }

      static void currentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
         var err = e.ExceptionObject as Exception;
         if (Logger != null) {
            Logger.Error("AppDomain.UnhandledException:", err);
         }
         else {
            Trace.WriteLine("AppDomain.UnhandledException:", "ERROR");
            if (err != null) {
               Trace.WriteLine(err.ToString(), "ERROR");
            }
         }
      }

      static Assembly currentDomain_AssemblyResolve(object sender, ResolveEventArgs args) {
         // Any assembly whose name starts with "log4net", in any case, is loaded from the embedded
         // Resources.log4net.dll bytes; for other names, returning null lets normal resolution
         // fail.
         if (args.Name.ToLowerInvariant().StartsWith("log4net")) {
            using (var s = typeof(Program).Assembly.GetManifestResourceStream(typeof(Program), "Resources.log4net.dll")) {
               var data = new byte[s.Length];
               s.Read(data, 0, data.Length);
               return Assembly.Load(data);
            }
         }
         return null;
      }


      /// <summary>
      /// WPF windows need a single-threaded apartment on the thread that creates them.
      /// </summary>
      [STAThread]
      public static void Main(string[] args) {

         try {

            // configure logger 
            ConfigureLogging();

            Logger.Debug("Starting WebInstallerEngine.exe");

            var options = CommandLineParser.CommandLineArgs.Parse(args, false, true);

            if (options.HasOption("log")) {
               string logFilePath = options.GetOptionArg("log");
               // Creates the log file's folder first; a bare file name has no directory part and
               // skips this.
               if (!string.IsNullOrWhiteSpace(logFilePath)) {
                  string dirPath = Path.GetDirectoryName(logFilePath);
                  if (!string.IsNullOrEmpty(dirPath)) {
                     Directory.CreateDirectory(dirPath);
                  }

                  ConfigureFileLogging(logFilePath);
               }
            }


            // A command word is recognised only when it is the single positional parameter;
            // -checkinternet is checked only when neither command matched.
            if ((options.ParamsCount == 1) && string.Equals(options.Params[0], "genFileIndex", StringComparison.InvariantCultureIgnoreCase)) {

               string directory = options.GetOptionArg("dir").Trim('"');
               string indexPath = options.GetOptionArg("index").Trim('"');
               string component = options.GetOptionArg("component");
               bool append = options.HasOption("append");

               GenFileIndex(directory, indexPath, append, component);
            }
            else if ((options.ParamsCount == 1) && string.Equals(options.Params[0], "download", StringComparison.InvariantCultureIgnoreCase)) {
               string indexFilePath = options.GetOptionArg("index").Trim('"');
               var components = options.GetOptionArgs("components");
               string edition = options.GetOptionArg("edition");
               string appDir = options.HasOption("app") ? options.GetOptionArg("app").Trim('"') : "";
               string urlBase = options.GetOptionArg("urlbase").Trim('"');
               string destDir = options.GetOptionArg("dest").Trim('"');
               string dialogTitle = options.GetOptionArg("title");
               long ownerHandle = 0;
               // An absent or unparsable handle leaves 0, which means no owner window.
               long.TryParse(options.GetOptionArg("ownerhandle"), out ownerHandle);

               var engine = new FileEngine(indexFilePath, components, edition, appDir, urlBase, destDir, dialogTitle, ownerHandle);

               var app = new Application();

               // DownloadNeededFiles needs a running dispatcher, so it starts from Startup, and
               // app.Run then pumps messages until the application shuts down.
               app.Startup += delegate(object o, StartupEventArgs e) {
                  engine.DownloadNeededFiles();
               };

               app.Run();
            }
            else if (options.HasOption("checkinternet")) {
               CheckWebConnection();
            }

         }
         catch (Exception err) {
            if (Logger != null) {
               Logger.Fatal(string.Format("{0} exception caught in Main: \"{1}\"", err.GetType().FullName, err.Message), err);
            }
            else {
               Trace.WriteLine(err);
            }
            // Any exception escaping a command ends the process with UnknownError.
            Environment.ExitCode = ExitCodes.UnknownError;
         }
      }

      /// <summary>
      /// Adds trace and console appenders to the root logger; each line shows the date with
      /// milliseconds, the padded level and the message.
      /// </summary>
      static void ConfigureLogging() {

         // gross logging hack from http://stackoverflow.com/questions/2870601/how-to-configure-log4net-logger-at-runtime
         var hierarchy = (Hierarchy)LogManager.GetRepository();

         var layout = new PatternLayout();
         layout.ConversionPattern = "%date{yyyy-MM-dd HH:mm:ss.fff} %-5level: %message%newline";
         layout.ActivateOptions();

         var traceAppender = new TraceAppender();
         traceAppender.Layout = layout;
         traceAppender.ActivateOptions();

         hierarchy.Root.AddAppender(traceAppender);

         var consoleAppender = new ConsoleAppender();
         consoleAppender.Layout = layout;
         consoleAppender.ActivateOptions();

         hierarchy.Root.AddAppender(consoleAppender);

         hierarchy.Configured = true;

         Logger = LogManager.GetLogger("WebInstallerEngine");
      }

      /// <summary>
      /// Adds a file appender that appends to an existing log, alongside the appenders from
      /// ConfigureLogging.
      /// </summary>
      static void ConfigureFileLogging(string logFilePath) {

         if (logFilePath == null) {
            return;
         }

         var hierarchy = (Hierarchy)LogManager.GetRepository();

         var layout = new PatternLayout();
         layout.ConversionPattern = "%date{yyyy-MM-dd HH:mm:ss.fff} %-5level: %message%newline";
         layout.ActivateOptions();

         var fileAppender = new FileAppender();
         fileAppender.AppendToFile = true;
         fileAppender.File = logFilePath;
         fileAppender.Layout = layout;
         fileAppender.ActivateOptions();

         hierarchy.Root.AddAppender(fileAppender);

         hierarchy.Configured = true;
      }

      static void GenFileIndex(string directory, string indexPath, bool append, string component) {

         Logger.DebugFormat("Generating file index from directory \"{0}\"...", directory);
         var fileInfos = FileUtils.GetFileInfos(directory);

         Logger.DebugFormat("Indexed {0} files.", fileInfos.Count);
         foreach (var fi in fileInfos) {
            // Every indexed file gets the same Component metadata, which FileEngine.Filter later
            // matches against the requested components.
            fi.Metadata.SetString("Component", component);
         }

         FileUtils.SaveFileInfos(fileInfos, indexPath, append);
      }

      static void CheckWebConnection() {

         var app = new Application();

         app.Startup += delegate(object o, StartupEventArgs e) {
            var window = new CheckWebConnectionWindow();
            window.Show();
         };

         app.Run();
      }

      /// <summary>
      /// Trims without failing on null: null stays null.
      /// </summary>
      internal static string TryTrim(this string s) {
         if (s == null) {
            return null;
         }
         return s.Trim();
      }

      /// <summary>
      /// Being an extension, it can be called on a null reference, and returns true for it.
      /// </summary>
      internal static bool IsNullOrWhiteSpace(this string s) {
         return string.IsNullOrWhiteSpace(s);
      }

      /// <summary>
      /// Compares with invariant culture, ignoring case; two nulls compare equal.
      /// </summary>
      internal static bool EqualsIgnoreCase(this string s, string other) {
         return string.Equals(s, other, StringComparison.InvariantCultureIgnoreCase);
      }
   }
}
