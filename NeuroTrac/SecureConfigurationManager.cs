namespace NeuroTrac
{
    /// <summary>
    /// Holds the master key that encrypts the database, as loaded from the credential store.
    /// </summary>
    public static class SecureConfigurationManager
    {
        /// <summary>The fixed password of the old (RC4) database format.</summary>
        public const string LEGACY_DATABASE_PASSWORD = "NeuroTracLegacyDatabase";

        private static readonly object sync = new object();
        private static byte[] masterKey;

        /// <summary>True when a master key is loaded, loading it from the credential store when one is there.</summary>
        public static bool IsInitialized()
        {
            lock (sync)
            {
                masterKey = masterKey ?? WindowsCredentialManager.ReadMasterKey();
                return masterKey != null;
            }
        }

        /// <summary>Returns the master key, creating and storing a random one when none exists yet.</summary>
        public static byte[] InitializeMasterKey()
        {
            lock (sync)
            {
                if (!IsInitialized())
                {
                    var key = RecoveryKeyManager.RandomBytes(32);
                    WindowsCredentialManager.StoreMasterKey(key);
                    masterKey = key;
                }
                return masterKey;
            }
        }

        public static bool TryExportMasterKeyForBackup(out byte[] key)
        {
            lock (sync)
            {
                key = IsInitialized() ? (byte[])masterKey.Clone() : null;
                return key != null;
            }
        }

        /// <summary>Forgets the loaded key, so that the next use reads the credential store again.</summary>
        public static void Reset()
        {
            lock (sync)
                masterKey = null;
        }
    }
}
