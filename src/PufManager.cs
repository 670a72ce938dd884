using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace NVXTool
{
    /// <summary>
    /// A .puf firmware bundle: an archive of firmware .zip files, each naming the models it fits in
    /// its own ~info.ini. The zip for a model is extracted to a temporary file, deleted on Dispose.
    /// </summary>
    public class PufManager : IDisposable
    {
        private readonly string PufPath;
        private readonly Dictionary<string, ZipInfo> Bundled = new Dictionary<string, ZipInfo>();
        private readonly Dictionary<string, string> Extracted = new Dictionary<string, string>();

        public PufManager(string PufPath)
        {
            this.PufPath = PufPath;
            using (ZipArchive Archive = ZipFile.OpenRead(PufPath))
            {
                foreach (ZipArchiveEntry Entry in Archive.Entries.Where(e => e.Name.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase)))
                {
                    using (ZipArchive Inner = new ZipArchive(Entry.Open()))
                    {
                        ZipArchiveEntry Ini = Inner.Entries.FirstOrDefault(a => a.Name.ToLowerInvariant() == "~info.ini");
                        if (Ini != null)
                        {
                            using (StreamReader Reader = new StreamReader(Ini.Open(), Encoding.ASCII))
                            {
                                Bundled[Entry.FullName] = new ZipInfo(Reader.ReadToEnd());
                            }
                        }
                    }
                }
            }
        }

        public bool ContainsDevice(string ModelName)
        {
            return Bundled.Values.Any(z => z.ContainsDevice(ModelName));
        }

        /// <summary>
        /// The path of the model's firmware .zip on disk, or null when the bundle has none for it.
        /// </summary>
        public string GetFirmwareZip(string ModelName)
        {
            string EntryName = Bundled.Where(z => z.Value.ContainsDevice(ModelName)).Select(z => z.Key).FirstOrDefault();
            if (EntryName == null) return null;
            if (!Extracted.ContainsKey(EntryName))
            {
                string Folder = Path.Combine(Path.GetTempPath(), "NvxTool", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Folder);
                string ZipPath = Path.Combine(Folder, Path.GetFileName(EntryName));
                using (ZipArchive Archive = ZipFile.OpenRead(PufPath))
                {
                    Archive.GetEntry(EntryName).ExtractToFile(ZipPath);
                }
                Extracted[EntryName] = ZipPath;
            }
            return Extracted[EntryName];
        }

        public void Dispose()
        {
            foreach (string ZipPath in Extracted.Values)
            {
                try { Directory.Delete(Path.GetDirectoryName(ZipPath), true); } catch (IOException) { }
            }
            Extracted.Clear();
        }
    }
}
