using System;
using System.Security.Cryptography;
using System.Text;

namespace Dorletia
{
    /// <summary>
    /// Encryption of the lines of the log that hold secrets (the command line).
    /// </summary>
    public static class EncryptHashClass
    {
        /// <summary>AES-128 (CBC) of <paramref name="plain"/> with a key derived from <paramref name="key"/>: base64 of IV + cipher text.</summary>
        public static string AES128_Encrypt(string plain, string key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key)).AsSpan(0, 16).ToArray();
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }
    }
}
