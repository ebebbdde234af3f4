using System.IO;
using Microsoft.Data.Sqlite;

namespace NeuroTrac.Helpers.DatabaseEncryptionAnalyzer
{
    public enum EncryptionType
    {
        Other,
        RC4Encryption
    }

    public enum DatabaseStatus
    {
        NoMigrationNeeded,
        RequiresMigration
    }

    public class DatabaseInfo
    {
        public EncryptionType EncryptionType { get; set; }
        public DatabaseStatus Status { get; set; }
    }

    public static class DatabaseEncryptionAnalyzer
    {
        /// <summary>A file that opens with the legacy RC4 cipher and password needs migration; an empty or missing file does not.</summary>
        public static DatabaseInfo AnalyzeDatabase(string path, string legacyPassword)
        {
            var info = new DatabaseInfo();
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
                return info;
            try
            {
                DatabaseHelper.OpenConnection(path, legacyPassword, legacy: true, mode: SqliteOpenMode.ReadOnly).Dispose();
                info.EncryptionType = EncryptionType.RC4Encryption;
                info.Status = DatabaseStatus.RequiresMigration;
            }
            catch (SqliteException)
            {
                // Not readable as the legacy format.
            }
            return info;
        }
    }
}
