using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace Lanrator.Data
{
    /// <summary>
    /// The password transport encoding: AES-256-CBC with the key and IV given in hex by the
    /// CryptKey and CryptIV settings of the configuration, as Base64 text. The same password always
    /// gives the same text.
    /// </summary>
    public static class CryptUtil
    {
        public static string Decrypt(string text)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = FromHex(ConfigurationManager.AppSettings["CryptKey"]);
                aes.IV = FromHex(ConfigurationManager.AppSettings["CryptIV"]);
                byte[] cipher = Convert.FromBase64String(text);
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        internal static byte[] FromHex(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }
    }
}
