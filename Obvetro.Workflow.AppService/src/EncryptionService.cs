using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Symmetric encryption of text: AES (CBC, PKCS7) with a 256-bit key that is the SHA-256 hash
    /// of the key string; the random IV is prepended to the cipher text and the whole is Base64.
    /// </summary>
    public class EncryptionService
    {
        /// <summary>
        /// Encrypts the text with the key; returns Base64 of IV + cipher text.
        /// </summary>
        public string Encrypt(string data, string key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = DeriveKey(key);
                aes.GenerateIV();

                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(data);
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    byte[] result = new byte[aes.IV.Length + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
                    return Convert.ToBase64String(result);
                }
            }
        }

        /// <summary>
        /// Decrypts text made by <see cref="Encrypt"/> with the same key; a wrong key or altered
        /// text throws a CryptographicException (or yields garbage).
        /// </summary>
        public string Decrypt(string data, string key)
        {
            byte[] input = Convert.FromBase64String(data);

            using (Aes aes = Aes.Create())
            {
                aes.Key = DeriveKey(key);
                byte[] iv = new byte[aes.BlockSize / 8];
                Buffer.BlockCopy(input, 0, iv, 0, iv.Length);
                aes.IV = iv;

                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(input, iv.Length, input.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static byte[] DeriveKey(string key)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
        }
    }
}

namespace Obvetro.Workflow.AppService.Common
{
    /// <summary>
    /// Encrypts stored secrets (database connection passwords) with <see cref="EncryptionService"/>
    /// under the key in appSetting <c>encryption_key</c>.
    /// </summary>
    public static class Encryption
    {
        private const string KeySetting = "encryption_key";

        /// <summary>
        /// Encrypts the text with the configured key.
        /// </summary>
        public static string Encrypt(string data)
        {
            return new EncryptionService().Encrypt(data, GetKey());
        }

        /// <summary>
        /// Decrypts text made by <see cref="Encrypt"/> with the configured key.
        /// </summary>
        public static string Decrypt(string data)
        {
            return new EncryptionService().Decrypt(data, GetKey());
        }

        private static string GetKey()
        {
            string key = ConfigurationManager.AppSettings[KeySetting];
            if (string.IsNullOrEmpty(key))
            {
                throw new ConfigurationErrorsException("appSetting '" + KeySetting + "' is not set.");
            }
            return key;
        }
    }
}
