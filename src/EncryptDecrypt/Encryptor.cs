using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace EncryptDecrypt
{
    /// <summary>
    /// The loaders' passwords are stored as Base64 of AES-CBC (PKCS7): the 16-byte IV, then the
    /// cipher text of the UTF-8 password, under the key (Base64) of the setting EncryptKey.
    /// </summary>
    public static class Encryptor
    {
        public static string DecryptPassword(string text)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = Aes.Create())
            {
                byte[] iv = new byte[16];
                Array.Copy(data, iv, iv.Length);
                aes.Key = Convert.FromBase64String(ConfigurationManager.AppSettings["EncryptKey"]);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                }
            }
        }
    }
}
