/*
 * Decrypts a base64 license token with AES and keeps both the original and the decrypted text,
 * which subclasses parse. The key material is derived from a fixed passphrase with
 * Rfc2898DeriveBytes, salted with the token's own last 16 bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Velrania.Rendering.Server
{
    internal abstract class TokenBase
    {
        private string _token = string.Empty;
        private string _plaintext = string.Empty;

        internal string Token
        {
            get { return _token; }
        }

        internal string PlainText
        {
            get { return _plaintext; }
        }

        internal TokenBase(string token)
        {
            _token = token;
            _plaintext = StringDecrypt(_token);
        }

        private static byte[] Decrypt(byte[] cipherData,
                                    byte[] Key, byte[] IV)
        {
            MemoryStream ms = new MemoryStream(cipherData);
            AesManaged aes = new AesManaged();

            aes.Key = Key;
            aes.IV = IV;

            CryptoStream cs = new CryptoStream(ms,
               aes.CreateDecryptor(), CryptoStreamMode.Read);

            byte[] plainTextData = new byte[cipherData.Length];

            cs.Read(plainTextData, 0, cipherData.Length);

            cs.Close();

            return plainTextData;
        }


        private static string StringDecrypt(string cipherText)
        {
            string passPhrase = "<license-passphrase>";

            byte[] cipherBytes = Convert.FromBase64String(cipherText);

            // The last 16 decoded bytes serve as the salt and the rest as ciphertext; for example,
            // 48 decoded bytes give ciphertext at 0–31 and salt at 32–47.
            byte[] IV = new byte[16];

            for (int i = (cipherBytes.Length - IV.Length);
                        i < cipherBytes.Length; i++)
            {
                IV[i - (cipherBytes.Length - IV.Length)] = cipherBytes[i];
            }

            byte[] cypherData = new byte[cipherBytes.Length - IV.Length];

            for (int i = 0; i < (cipherBytes.Length - IV.Length); i++)
            {
                cypherData[i] = cipherBytes[i];
            }

            Rfc2898DeriveBytes k1 = new Rfc2898DeriveBytes(passPhrase, IV);

            // The two GetBytes calls continue one derived stream, so the 32-byte AES key and the
            // 16-byte IV are different consecutive slices.
            byte[] bytes = Decrypt(cypherData, k1.GetBytes(32), k1.GetBytes(16));

            // The decrypted bytes are read as UTF-16, so the token's plaintext must have been
            // encoded that way.
            return Encoding.Unicode.GetString(bytes, 0, bytes.Length);
        }
    }
}
