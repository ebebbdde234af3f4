/*
 * Re-encrypts a legacy database file in place. It opens the file with the RC4 cipher and the old
 * password, sets the connection's cipher to ChaCha20, then rekeys it with the new password, and
 * reports each stage through the optional onProgress callback.
 */
using System;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace NeuroTrac.Helpers
{
    public static class DatabaseMigrator
    {
        /// <summary>Re-encrypts a legacy (RC4) database in place with the current cipher and the new password.</summary>
        public static void Migrate(string path, string oldPassword, string newPassword, Action<string> onProgress)
        {
            onProgress?.Invoke("Opening the legacy database");
            using (var connection = DatabaseHelper.OpenConnection(path, oldPassword, legacy: true))
            {
                onProgress?.Invoke("Encrypting the database in the current format");
                DatabaseHelper.Execute(connection, "PRAGMA cipher='chacha20'");
                SqliteException.ThrowExceptionForRC(raw.sqlite3_rekey(connection.Handle, Encoding.UTF8.GetBytes(newPassword)), connection.Handle);
            }
            onProgress?.Invoke("Migration complete");
        }
    }
}
