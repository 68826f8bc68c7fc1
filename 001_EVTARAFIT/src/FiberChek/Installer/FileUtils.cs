using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace EVTARA.FIT.FiberChek.Installer {

   /// <summary>
   /// Key/value data attached to an indexed file (Component, Edition, InstalledName).
   /// </summary>
   public class Metadata {

      readonly Dictionary<string, string> _values = new Dictionary<string, string>();

      internal IEnumerable<KeyValuePair<string, string>> Values {
         get { return _values; }
      }

      /// <summary>
      /// Gives default(TValue), null for strings, when the key is absent.
      /// </summary>
      public TValue Get<TKey, TValue>(TKey key) {
         string value;
         if (!_values.TryGetValue(Convert.ToString(key, CultureInfo.InvariantCulture), out value)) {
            return default(TValue);
         }
         return (TValue)Convert.ChangeType(value, typeof(TValue), CultureInfo.InvariantCulture);
      }

      public string GetString(string key) {
         return Get<string, string>(key);
      }

      /// <summary>
      /// A null value removes the key.
      /// </summary>
      public void SetString(string key, string value) {
         if (value == null) {
            _values.Remove(key);
         }
         else {
            _values[key] = value;
         }
      }
   }

   /// <summary>
   /// One file of an index: its path relative to the indexed folder, size and last write time.
   /// </summary>
   public class FileInfoX {

      public FileInfoX() {
         Metadata = new Metadata();
      }

      public string Name { get; set; }
      public long Size { get; set; }
      public DateTime LastWriteTimeUtc { get; set; }
      public Metadata Metadata { get; private set; }
   }

   /// <summary>
   /// Builds, saves and reads file indexes (an XML file of File elements) and compares them with folders.
   /// </summary>
   public static class FileUtils {

      public static IList<FileInfoX> GetFileInfos(string directory) {
         string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
         var result = new List<FileInfoX>();
         foreach (var path in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) {
            var info = new FileInfo(path);
            result.Add(new FileInfoX {
               Name = info.FullName.Substring(root.Length + 1),
               Size = info.Length,
               LastWriteTimeUtc = info.LastWriteTimeUtc
            });
         }
         return result;
      }

      /// <summary>
      /// With append, the entries already in the file stay, except those the new list names again.
      /// </summary>
      public static void SaveFileInfos(IList<FileInfoX> fileInfos, string indexPath, bool append) {
         var all = new List<FileInfoX>();
         if (append && File.Exists(indexPath)) {
            var names = new HashSet<string>(fileInfos.Select(f => f.Name), StringComparer.InvariantCultureIgnoreCase);
            all.AddRange(OpenFileInfos(indexPath).Where(f => !names.Contains(f.Name)));
         }
         all.AddRange(fileInfos);

         var root = new XElement("Files",
            from f in all
            select new XElement("File",
               new XAttribute("Name", f.Name),
               new XAttribute("Size", f.Size),
               new XAttribute("LastWriteTimeUtc", f.LastWriteTimeUtc.Ticks),
               from m in f.Metadata.Values
               select new XElement("Metadata", new XAttribute("Key", m.Key), new XAttribute("Value", m.Value))));

         string dir = Path.GetDirectoryName(Path.GetFullPath(indexPath));
         Directory.CreateDirectory(dir);
         new XDocument(root).Save(indexPath);
      }

      public static IList<FileInfoX> OpenFileInfos(string indexPath) {
         var result = new List<FileInfoX>();
         foreach (var e in XDocument.Load(indexPath).Root.Elements("File")) {
            var info = new FileInfoX {
               Name = (string)e.Attribute("Name"),
               Size = (long)e.Attribute("Size"),
               LastWriteTimeUtc = new DateTime((long)e.Attribute("LastWriteTimeUtc"), DateTimeKind.Utc)
            };
            foreach (var m in e.Elements("Metadata")) {
               info.Metadata.SetString((string)m.Attribute("Key"), (string)m.Attribute("Value"));
            }
            result.Add(info);
         }
         return result;
      }

      /// <summary>
      /// True when both have the same size and modification time; the times are compared to the
      /// second, as copies and file systems may keep them less precisely.
      /// </summary>
      public static bool IsMatch(FileInfoX a, FileInfoX b) {
         return a.Size == b.Size && Math.Abs((a.LastWriteTimeUtc - b.LastWriteTimeUtc).TotalSeconds) < 1;
      }

      /// <summary>
      /// The files that the directory does not hold with a matching size and time; a file lies
      /// there under its InstalledName when that is set, else under its Name.
      /// </summary>
      public static IList<FileInfoX> DetermineNeededFiles(string directory, IList<FileInfoX> files) {
         var needed = new List<FileInfoX>();
         foreach (var f in files) {
            string installedName = f.Metadata.GetString("InstalledName");
            if (installedName.IsNullOrWhiteSpace()) {
               installedName = f.Name;
            }
            var onDisk = new FileInfo(Path.Combine(directory, installedName));
            if (!onDisk.Exists || !IsMatch(f, new FileInfoX { Size = onDisk.Length, LastWriteTimeUtc = onDisk.LastWriteTimeUtc })) {
               needed.Add(f);
            }
         }
         return needed;
      }
   }
}
