/*
 * Creates throwaway SQLite databases in the temp folder and checks how the encryption analyzer
 * classifies legacy and current files, and that migration keeps the rows while changing the key.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using NeuroTrac.Helpers;
using NeuroTrac.Helpers.DatabaseEncryptionAnalyzer;
using Xunit;

namespace NeuroTrac.Tests
{
    public class DatabaseTests
    {
        private const string Legacy = SecureConfigurationManager.LEGACY_DATABASE_PASSWORD;

        [Fact]
        public void LegacyDatabase_IsFoundAndMigratedWithItsRows()
        {
            var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Opening with legacy: true and the legacy password writes the file in the old
            // encryption format.
            using (var connection = DatabaseHelper.OpenConnection(file, Legacy, legacy: true))
                new SqliteCommand("CREATE TABLE Patients (Name TEXT); INSERT INTO Patients VALUES ('a'), ('b')", connection).ExecuteNonQuery();

            var before = DatabaseEncryptionAnalyzer.AnalyzeDatabase(file, Legacy);
            Assert.Equal(EncryptionType.RC4Encryption, before.EncryptionType);
            Assert.Equal(DatabaseStatus.RequiresMigration, before.Status);

            DatabaseMigrator.Migrate(file, Legacy, "new password", onProgress: null);

            // After migration the analyzer no longer sees the old format, and the new password
            // reads both rows back.
            Assert.Equal(EncryptionType.Other, DatabaseEncryptionAnalyzer.AnalyzeDatabase(file, Legacy).EncryptionType);
            using (var connection = DatabaseHelper.OpenConnection(file, "new password"))
            using (var command = new SqliteCommand("SELECT group_concat(Name) FROM Patients", connection))
                Assert.Equal("a,b", command.ExecuteScalar());
            // Error code 26 is SQLite's not-a-database result, so the legacy password can no
            // longer open the migrated file.
            var error = Assert.Throws<SqliteException>(() => DatabaseHelper.OpenConnection(file, Legacy, legacy: true));
            Assert.Equal(26, error.SqliteErrorCode);
        }

        [Fact]
        public void CurrentFormat_DoesNotNeedMigration()
        {
            var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            using (var connection = DatabaseHelper.OpenConnection(file, "current key"))
                new SqliteCommand("CREATE TABLE Patients (Name TEXT)", connection).ExecuteNonQuery();

            // The legacy password is passed even here; a file in the current format still needs no
            // migration.
            var info = DatabaseEncryptionAnalyzer.AnalyzeDatabase(file, Legacy);

            Assert.Equal(EncryptionType.Other, info.EncryptionType);
            Assert.Equal(DatabaseStatus.NoMigrationNeeded, info.Status);
        }
    }
}
