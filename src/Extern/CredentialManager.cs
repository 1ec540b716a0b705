/*
 * Stores and reads a byte-array secret as a generic Windows credential keyed by application name,
 * through the advapi32 credential functions. WriteCredential pins the array and passes its address
 * to CredWriteW inside a marshaled CREDENTIAL struct. ReadCredential gets a native buffer from
 * CredReadW, copies the struct and blob into managed memory, then releases the buffer with
 * CredFree. The two enums supply the numeric type and persistence codes handed to the native
 * calls.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Extern
{
    internal enum PersistanceType : uint
    {
        SESSION = 1,
        LOCAL_COMPUTER = 2,
        ENTERPRISE = 3,
    }
    internal enum CredentialType : uint
    {
        NONE = 0,
        GENERIC = 1,
        DOMAIN_PASSWORD = 2,
        DOMAIN_CERTIFICATE = 3,
        DOMAIN_VISIBLE_PASSWORD = 4,
    }

    /// <summary>
    /// Keeps one secret per application name in the Windows credential store (generic, local computer).
    /// </summary>
    internal static class CredentialManager
    {
        /// <summary>
        /// Field order and types must mirror the native CREDENTIALW layout, because the struct is
        /// marshaled field by field; reordering or retyping a field would corrupt what the native
        /// calls read and write.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public uint Flags;
            public CredentialType Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public PersistanceType Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWriteW(ref CREDENTIAL credential, uint flags);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredReadW(string target, CredentialType type, uint flags, out IntPtr credential);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);

        public static void WriteCredential(string applicationName, string userName, byte[] secret)
        {
            // Pinning stops the garbage collector from moving the array while native code reads it
            // through the raw address stored in CredentialBlob.
            GCHandle blob = GCHandle.Alloc(secret, GCHandleType.Pinned);
            try
            {
                var credential = new CREDENTIAL
                {
                    Type = CredentialType.GENERIC,
                    TargetName = applicationName,
                    CredentialBlobSize = (uint)secret.Length,
                    CredentialBlob = blob.AddrOfPinnedObject(),
                    Persist = PersistanceType.LOCAL_COMPUTER,
                    UserName = userName
                };
                if (!CredWriteW(ref credential, 0))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                // Freed in finally so the pin is released even when CredWriteW fails and the
                // Win32Exception is thrown.
                blob.Free();
            }
        }

        public static byte[] ReadCredential(string applicationName)
        {
            IntPtr pointer;
            if (!CredReadW(applicationName, CredentialType.GENERIC, 0, out pointer))
            {
                // Any read failure, not only a missing entry, is reported as null instead of an
                // exception.
                return null;
            }
            try
            {
                var credential = (CREDENTIAL)Marshal.PtrToStructure(pointer, typeof(CREDENTIAL));
                byte[] secret = new byte[credential.CredentialBlobSize];
                Marshal.Copy(credential.CredentialBlob, secret, 0, secret.Length);
                return secret;
            }
            finally
            {
                // The buffer was allocated by CredReadW, so it must be released through CredFree,
                // and only after both copies out of it are done.
                CredFree(pointer);
            }
        }
    }
}
