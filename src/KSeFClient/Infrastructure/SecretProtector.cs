/*
 * Encrypts strings with Windows DPAPI bound to the current user and stores them as Base64. Empty
 * input and any failure both return an empty string, so a value protected under another account
 * reads back empty.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace KSeFClient.Infrastructure
{
    // Szyfrowanie danych uwierzytelniajacych (Windows DPAPI, zakres konta Windows).
    public static class SecretProtector
    {
        /// <summary>
        /// Unprotect must use the same entropy bytes as Protect, or decryption fails.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("KSeF_Client.Auth.v1");

        public static string Protect(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return "";
            try
            {
                byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), Entropy, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(cipher);
            }
            catch { return ""; }
        }

        public static string Unprotect(string protectedBase64)
        {
            if (string.IsNullOrEmpty(protectedBase64)) return "";
            try
            {
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch { return ""; }
        }
    }
}
