/*
 * Stores and reads the master key as a generic credential under one fixed target name through the
 * advapi32 credential functions. StoreMasterKey copies the key into unmanaged memory for
 * CredWriteW, which persists it for the local machine, and frees that copy whether or not the
 * write succeeds. ReadMasterKey returns null when CredReadW fails; otherwise it copies the blob
 * out of the returned structure and releases the structure with CredFree.
 */
using System;
using System.Runtime.InteropServices;

namespace NeuroTrac
{
    /// <summary>
    /// Keeps the master key as one generic credential of the Windows Credential Manager.
    /// </summary>
    public static class WindowsCredentialManager
    {
        private const string TargetName = "NeuroTracServer/MasterKey";
        private const int CRED_TYPE_GENERIC = 1;
        private const int CRED_PERSIST_LOCAL_MACHINE = 2;

        /// <summary>
        /// Sequential Unicode layout that mirrors the native credential structure; the field order
        /// and sizes must match it, or the marshaller misreads the native data. LastWritten holds
        /// the 64-bit FILETIME as one long.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Credential
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public long LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWriteW(ref Credential credential, int flags);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredReadW(string target, int type, int flags, out IntPtr credential);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);

        public static void StoreMasterKey(byte[] masterKey)
        {
            var blob = Marshal.AllocHGlobal(masterKey.Length);
            try
            {
                Marshal.Copy(masterKey, 0, blob, masterKey.Length);
                var credential = new Credential
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = TargetName,
                    CredentialBlobSize = masterKey.Length,
                    CredentialBlob = blob,
                    Persist = CRED_PERSIST_LOCAL_MACHINE,
                    UserName = Environment.UserName
                };
                // On failure, SetLastError keeps the call's Win32 error code, which becomes the
                // exception.
                if (!CredWriteW(ref credential, 0))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                Marshal.FreeHGlobal(blob);
            }
        }

        /// <summary>Returns null when no master key is stored.</summary>
        public static byte[] ReadMasterKey()
        {
            // Any failure of CredReadW, not only a missing credential, returns null.
            if (!CredReadW(TargetName, CRED_TYPE_GENERIC, 0, out IntPtr pointer))
                return null;
            try
            {
                // The structure and its blob sit in memory owned by the credential API, so the
                // bytes are copied out before CredFree releases them.
                var credential = Marshal.PtrToStructure<Credential>(pointer);
                var masterKey = new byte[credential.CredentialBlobSize];
                Marshal.Copy(credential.CredentialBlob, masterKey, 0, masterKey.Length);
                return masterKey;
            }
            finally
            {
                CredFree(pointer);
            }
        }
    }
}
