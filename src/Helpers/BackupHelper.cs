using System;
using System.IO;
using System.IO.Compression;

namespace NeuroTracServer.Helpers
{
    /// <summary>Backs the data folder up into a ZIP file and restores it from one.</summary>
    public static class BackupHelper
    {
        public static string CreateFileName()
        {
            return "Backup_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        }

        public static void Backup(string zipPath, string dataPath)
        {
            File.Delete(zipPath);
            ZipFile.CreateFromDirectory(dataPath, zipPath);
        }

        /// <summary>Extracts every file of the backup into the data folder, over the files there.</summary>
        public static void Restore(string zipPath, string dataPath)
        {
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in zip.Entries)
                {
                    var path = Path.Combine(dataPath, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    if (entry.Name.Length > 0)
                        entry.ExtractToFile(path, true);
                }
            }
        }
    }
}
