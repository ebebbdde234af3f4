using System;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace NeuroTrac
{
    public static class DatabaseHelper
    {
        public static string DatabaseFile { get; set; }

        /// <summary>The text of the master key, which is created on first use.</summary>
        public static string DatabasePassword
        {
            get { return Convert.ToBase64String(SecureConfigurationManager.InitializeMasterKey()); }
        }

        /// <summary>
        /// Opens the file with its key: the legacy format uses the RC4 cipher, the current one the
        /// default cipher (ChaCha20). A wrong key fails here with SQLite error 26.
        /// </summary>
        public static SqliteConnection OpenConnection(string file, string password, bool legacy = false,
            SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = mode, Pooling = false }.ToString());
            try
            {
                connection.Open();
                if (legacy)
                    Execute(connection, "PRAGMA cipher='rc4'");
                SqliteException.ThrowExceptionForRC(raw.sqlite3_key(connection.Handle, Encoding.UTF8.GetBytes(password)), connection.Handle);
                Execute(connection, "SELECT count(*) FROM sqlite_master");
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        internal static void Execute(SqliteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }
}
