using System;
using System.Runtime.InteropServices;
using System.Security;

namespace xScan
{
    /// <summary>
    /// Turns a SecureString into plain text and back.
    /// </summary>
    static class SecureStringHelper
    {
        public static string CreateString(SecureString secureString)
        {
            if (secureString == null)
            {
                return "";
            }
            IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(secureString);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }

        public static SecureString CreateSecureString(string value)
        {
            var secureString = new SecureString();
            foreach (char c in value ?? "")
            {
                secureString.AppendChar(c);
            }
            secureString.MakeReadOnly();
            return secureString;
        }
    }
}
