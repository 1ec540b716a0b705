using System.Security;
using System.Security.Cryptography;
using System.Text;
using Extern;

namespace xScan
{
    /// <summary>
    /// Keeps a password in the credential store, protected for the current user with the key as entropy.
    /// </summary>
    static class PasswordStorage
    {
        public static void Store(string target, string userName, SecureString password, byte[] key)
        {
            byte[] data = Encoding.UTF8.GetBytes(SecureStringHelper.CreateString(password));
            CredentialManager.WriteCredential(target, userName, ProtectedData.Protect(data, key, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Returns null when nothing is stored for the target.
        /// </summary>
        public static SecureString Load(string target, byte[] key)
        {
            byte[] secret = CredentialManager.ReadCredential(target);
            if (secret == null)
            {
                return null;
            }
            byte[] data = ProtectedData.Unprotect(secret, key, DataProtectionScope.CurrentUser);
            return SecureStringHelper.CreateSecureString(Encoding.UTF8.GetString(data));
        }
    }
}
