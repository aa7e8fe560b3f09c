/*
 * Encrypts and decrypts strings with AES, taking both key and IV from one fixed passphrase and
 * salt through PBKDF2. Equal inputs therefore always give equal Base64 output, and Decrypt
 * reverses only what this same derivation encrypted. get_unique_string is separate: it returns a
 * random GUID as 32 hex digits.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MobileServices
{
    public static class PasswordHashing
    {
        static string key = "YOUR_ENCRYPTION_KEY";
        static byte[] salt = Encoding.UTF8.GetBytes("MobileServices");

        private static SymmetricAlgorithm Cipher()
        {
            Aes aes = Aes.Create();
            Rfc2898DeriveBytes derived = new Rfc2898DeriveBytes(key, salt, 1000);
            // Each GetBytes call continues the derived stream, so the key must be taken before the
            // IV.
            aes.Key = derived.GetBytes(32);
            aes.IV = derived.GetBytes(16);
            return aes;
        }

        public static string Encrypt(string text)
        {
            using (SymmetricAlgorithm aes = Cipher())
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                return Convert.ToBase64String(cipher);
            }
        }

        public static string Decrypt(string text)
        {
            using (SymmetricAlgorithm aes = Cipher())
            {
                byte[] cipher = Convert.FromBase64String(text);
                // Empty input returns empty text.
                if (cipher.Length == 0)
                {
                    return "";
                }
                byte[] plain = aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length);
                return Encoding.UTF8.GetString(plain);
            }
        }

        public static string get_unique_string()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
