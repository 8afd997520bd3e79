using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WelveTra
{
    /// <summary>
    /// The encoding of the settings file (Data\data.dat): AES with a random IV in front of the
    /// cipher text, written as Base64, so a value is always one line of text that holds neither a
    /// new line nor the "@==" separator.
    /// </summary>
    public static class EncryptionHelper
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("WelveTra.RegistrationData"));

        public static string EncryptData(string data)
        {
            if (string.IsNullOrEmpty(data))
                return string.Empty;

            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(data), aes.IV);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        public static string DecryptData(string data)
        {
            if (string.IsNullOrEmpty(data))
                return string.Empty;

            byte[] bytes = Convert.FromBase64String(data);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
            }
        }
    }
}
