/*
 * Asks the Windows WinVerifyTrust call whether a file's Authenticode signature is valid,
 * marshalling the file path and the two interop structures into unmanaged memory by hand.
 */
using System;
using System.Runtime.InteropServices;

namespace NeuroTracServer.Helpers
{
    public static class SignatureHelper
    {
        /// <summary>
        /// Mirrors the native file-info structure field by field; sequential layout keeps the order
        /// in which the native side reads them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustFileInfo
        {
            public int StructSize;
            public IntPtr FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public int UIChoice;
            public int RevocationChecks;
            public int UnionChoice;
            public IntPtr File;
            public int StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public int ProvFlags;
            public int UIContext;
            public IntPtr SignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

        /// <summary>
        /// True when the file carries a valid Authenticode signature that chains to a trusted root
        /// (WinVerifyTrust with WINTRUST_ACTION_GENERIC_VERIFY_V2, no UI).
        /// </summary>
        public static bool IsTrusted(string path)
        {
            IntPtr filePath = Marshal.StringToHGlobalUni(path);
            var fileInfo = new WinTrustFileInfo { StructSize = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = filePath };
            // The file-info structure is copied into unmanaged memory because WinTrustData can
            // only point to it.
            IntPtr file = Marshal.AllocHGlobal(fileInfo.StructSize);
            try
            {
                Marshal.StructureToPtr(fileInfo, file, false);
                // The StructSize fields let the native side check the layout; File points at the
                // copied file info and the other pointers stay zero.
                var data = new WinTrustData { StructSize = Marshal.SizeOf<WinTrustData>(), UIChoice = 2, UnionChoice = 1, File = file };
                var verifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                // Only a zero result counts as trusted; any error or trust-failure code gives
                // false.
                return WinVerifyTrust(new IntPtr(-1), ref verifyV2, ref data) == 0;
            }
            finally
            {
                // Both blocks are freed after the call, whether it returns or throws, since the
                // native side no longer needs them.
                Marshal.FreeHGlobal(file);
                Marshal.FreeHGlobal(filePath);
            }
        }
    }
}
