using System;
using System.Security.Cryptography;
using System.Text;

namespace BraraFen.Connect.IntegrationHelpers
{
    /// <summary>
    /// Protects the stored server password for the Windows user running the client, so the
    /// database file alone does not give it away. Empty values stay as they are.
    /// </summary>
    public static class Cryptography
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BraraFen.Configuration.Password");

        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return plainText;
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        public static string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return cipherText;
            byte[] plainBytes = ProtectedData.Unprotect(Convert.FromBase64String(cipherText), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
    }
}
