/*
 * Checks that restoring a backup into the same folder brings back a file's earlier content.
 */
using System.IO;
using NeuroTracServer.Helpers;
using Xunit;

namespace NeuroTrac.Tests
{
    public class BackupTests
    {
        [Fact]
        public void Restore_GivesTheBackedUpDataBack()
        {
            var data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(data, "Logs"));
            File.WriteAllText(Path.Combine(data, "Logs", "today.log"), "before");
            var zip = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");

            BackupHelper.Backup(zip, data);
            // Changing the file after the backup shows that Restore overwrites existing files,
            // including ones in subfolders.
            File.WriteAllText(Path.Combine(data, "Logs", "today.log"), "after");
            BackupHelper.Restore(zip, data);

            Assert.Equal("before", File.ReadAllText(Path.Combine(data, "Logs", "today.log")));
        }
    }
}
