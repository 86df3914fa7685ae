/*
 * Encrypts text to Base64 with DES and decrypts it back. Both directions build the cipher from the
 * same key string, so DESDecrypt reads only what DESEncrypt wrote with that key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BrimeRel.Models
{
    /// <summary>DES of the saved password (Preferences "lastUserPwd", Account.Password): Base64 text, the key's first 8 characters as key and IV.</summary>
    public static class Crypto
    {
        public static string DESEncrypt(string plain, string key)
        {
            using (DES des = CreateDes(key))
            {
                byte[] data = Encoding.UTF8.GetBytes(plain);
                return Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// Null or empty input returns "" without decrypting. Input that is not Base64 throws
        /// FormatException.
        /// </summary>
        public static string DESDecrypt(string cipher, string key)
        {
            if (string.IsNullOrEmpty(cipher))
            {
                return "";
            }
            using (DES des = CreateDes(key))
            {
                byte[] data = Convert.FromBase64String(cipher);
                return Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static DES CreateDes(string key)
        {
            // A key shorter than 8 characters makes Substring throw. The 8 characters must also
            // encode to 8 UTF-8 bytes, the key size DES takes.
            byte[] keyBytes = Encoding.UTF8.GetBytes(key.Substring(0, 8));
            DES des = DES.Create();
            des.Key = keyBytes;
            // With the key also used as IV, the same text and key always give the same Base64
            // output.
            des.IV = keyBytes;
            return des;
        }
    }
}
