/*
 * Tests the PIN-protected recovery file and the credential-store round trip for a random 32-byte
 * master key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace NeuroTrac.Tests
{
    /// <summary>
    /// Tests in this collection run one at a time, since they share the stored master key with the
    /// server tests.
    /// </summary>
    [CollectionDefinition("CredentialStore", DisableParallelization = true)]
    public class CredentialStoreCollection
    {
    }

    [Collection("CredentialStore")]
    public class MasterKeyTests
    {
        [Fact]
        public void RecoveryFile_GivesTheKeyBackOnlyForTheRightPin()
        {
            var masterKey = RandomNumberGenerator.GetBytes(32);
            var file = Path.GetTempFileName();

            RecoveryKeyManager.CreateRecoveryKey(masterKey, "1234", file);

            Assert.Equal(masterKey, RecoveryKeyManager.RecoverMasterKey(file, "1234"));
            Assert.Throws<CryptographicException>(() => RecoveryKeyManager.RecoverMasterKey(file, "4321"));
            // Overwriting the file with twenty zero bytes makes recovery fail even with the right
            // PIN.
            File.WriteAllBytes(file, new byte[20]);
            Assert.Throws<CryptographicException>(() => RecoveryKeyManager.RecoverMasterKey(file, "1234"));
            Assert.Throws<FileNotFoundException>(() => RecoveryKeyManager.RecoverMasterKey(file + ".missing", "1234"));
            // Three characters are one below the four-character minimum that the message states.
            var tooShort = Assert.Throws<ArgumentException>(() => RecoveryKeyManager.CreateRecoveryKey(masterKey, "123", file));
            Assert.Equal("The PIN must be 4 to 12 characters long.", tooShort.Message);
        }

        [Fact]
        public void StoredKey_IsReadBackAfterResetAndExported()
        {
            var masterKey = RandomNumberGenerator.GetBytes(32);

            WindowsCredentialManager.StoreMasterKey(masterKey);
            // The checks after Reset show that the key survives it and is found again.
            SecureConfigurationManager.Reset();

            Assert.True(SecureConfigurationManager.IsInitialized());
            Assert.True(SecureConfigurationManager.TryExportMasterKeyForBackup(out byte[] exported));
            Assert.Equal(masterKey, exported);
            // The database password is the Base64 text of the stored key.
            Assert.Equal(Convert.ToBase64String(masterKey), DatabaseHelper.DatabasePassword);
        }
    }
}
