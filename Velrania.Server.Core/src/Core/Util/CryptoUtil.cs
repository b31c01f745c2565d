using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;

namespace Velrania.Server.Core.Util
{
    public class CryptoUtil
    {
        public static string Base64EncodeString(string unencoded)
        {
            if (string.IsNullOrEmpty(unencoded))
            {
                return unencoded;
            }

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(unencoded));
        }

        public static string Base64DecodeString(string encoded)
        {
            if (string.IsNullOrEmpty(encoded))
            {
                return encoded;
            }

            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }

        /// <summary/>
        /// Returns the Base64-encoded hash of the given string using the SHA1 algorithm
        /// <param name="password"></param>
        /// <param name="salt"></param>
        /// <returns></returns>
        /// <remarks>
        /// NOTE: The salt needs to be 16 bytes in the legacy scheme for passed integrity verification
        /// </remarks>
        [ImplementsCryptography("SHA1")]
        public static string HashPasswordSHA(SecureString password, string salt)
        {
            var passwordBytes = Encoding.Unicode.GetBytes(password.ToUnsecureString());
            var saltBytes = Encoding.Unicode.GetBytes(salt);
            var bytes = new byte[saltBytes.Length + passwordBytes.Length];

            Buffer.BlockCopy(saltBytes, 0, bytes, 0, saltBytes.Length);
            Buffer.BlockCopy(passwordBytes, 0, bytes, saltBytes.Length, passwordBytes.Length);

            using (var algorithm = HashAlgorithm.Create("SHA1"))
            {
                var hashValue = algorithm.ComputeHash(bytes);
                return Convert.ToBase64String(hashValue);
            }
        }

        /// <summary/>
        /// Returns a Base64-encoded string containing a cryptographically-strong set of random numbers
        /// <returns></returns>
        [ImplementsCryptography("RNGCryptoServiceProvider")]
        public static string CreateRandomSalt()
        {
            var cleartext = new byte[8];
            using (var algorithm = new RNGCryptoServiceProvider())
            {
                algorithm.GetBytes(cleartext);
            }

            return Convert.ToBase64String(cleartext);
        }

        /// <summary/>
        /// Returns the Base64-encoded PBKDF2-derived key of the given string using the default parameters
        /// <param name="password"></param>
        /// <param name="salt"></param>
        /// <returns></returns>
        /// <remarks>
        /// NOTE: A salt of exactly 16 bytes denotes the legacy scheme and falls back to the SHA hash
        /// </remarks>
        [ImplementsCryptography("Rfc2898DeriveBytes")]
        public static string HashPassword(SecureString password, string salt)
        {
            var saltBytes = Encoding.Unicode.GetBytes(salt);

            if (saltBytes.Length == 16) // database legacy
            {
                return HashPasswordSHA(password, salt);
            }

            const int iterations = 1000;
            using (var algorithm = new Rfc2898DeriveBytes(password.ToUnsecureString(), saltBytes, iterations))
            {
                var pbkdf2bytes = algorithm.GetBytes(16);
                return Convert.ToBase64String(pbkdf2bytes);
            }
        }

        /// <summary/>
        /// Returns the MD5 hash of the lexicographically-sorted, CSV-flattened string of given item(s)
        /// <param name="items"></param>
        /// <returns></returns>
        [ImplementsCryptography("MD5")]
        public static string GetMd5(IList<string> items)
        {
            using (var md5 = MD5.Create())
            {
                var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(string.Join(",", items.OrderBy(x => x))));
                return string.Join(null, bytes.Select(x => x.ToString("x2")));
            }
        }

        /// <summary/>
        /// Returns the MD5 hash of the specified string
        /// <param name="item"></param>
        /// <returns></returns>
        [ImplementsCryptography("MD5")]
        public static string GetMd5(string item)
        {
            if (item == null)
            {
                return null;
            }

            using (var md5 = MD5.Create())
            {
                var bytes = md5.ComputeHash(Encoding.ASCII.GetBytes(item));
                return string.Join(null, bytes.Select(x => x.ToString("x2")));
            }
        }

        /// <summary/>
        /// Returns the MD5 hash of the specified stream
        /// <param name="stream"></param>
        /// <returns></returns>
        [ImplementsCryptography("MD5")]
        public static string GetMd5(Stream stream)
        {
            using (var md5 = MD5.Create())
            {
                var bytes = md5.ComputeHash(stream);
                return string.Join(null, bytes.Select(x => x.ToString("x2")));
            }
        }

        [ImplementsCryptography("MD5")]
        public static byte[] GetMd5Bytes(string item)
        {
            return GetMd5Bytes(Encoding.UTF8.GetBytes(item));
        }

        [ImplementsCryptography("MD5")]
        public static byte[] GetMd5Bytes(byte[] bytes)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(bytes);
            }
        }

        [ImplementsCryptography("RNGCryptoServiceProvider")]
        public static Guid CreateGuid()
        {
            Guid guid;
            using (var random = new RNGCryptoServiceProvider())
            {
                var bytes = new byte[16];
                random.GetBytes(bytes);
                guid = new Guid(bytes);
            }

            return guid;
        }

        /// <summary/>
        /// Encrypt the string contained by `plain` using the AES-128 algorithm with CBC mode and a 128-bit key
        /// <param name="plain"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        /// <remarks>
        /// From http://msdn.microsoft.com/en-us/library/system.security.cryptography.aes.aspx (retrieved 18 Apr 2013)
        /// NOTE: You have to clear the memory stream and/or close your stream writer to finalize your decrypted value
        /// </remarks>
        [ImplementsCryptography("AesManaged")]
        public static string Encrypt(string plain, string key)
        {
            var keyBytes = Convert.FromBase64String(key).Take(16).ToArray();

            var pdb = new PasswordDeriveBytes(keyBytes, keyBytes);

            var buffer = Encoding.Unicode.GetBytes(plain);
            var result = string.Empty;

            using (var algorithm = new AesManaged())
            {
                algorithm.KeySize = 128;
                algorithm.Key = keyBytes;
                algorithm.IV = pdb.Salt;
                algorithm.Mode = CipherMode.CBC;
                algorithm.Padding = PaddingMode.PKCS7;

                // Create an encryptor to perform the stream transform.
                using (var cryptoStream = new MemoryStream())
                {
                    using (var crStreamEncrypted = new CryptoStream(
                        cryptoStream, algorithm.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        // Write all data to the stream.
                        crStreamEncrypted.Write(buffer, 0, buffer.Length);
                    }

                    result = Convert.ToBase64String(cryptoStream.ToArray());
                }
            }

            return result;
        }

        /// <summary/>
        /// Decrypt the string contained by `encrypted` using the AES-128 algorithm with CBC mode and a 128-bit key
        /// </summary>
        /// <param name="encrypted"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        /// <remarks>
        /// From http://msdn.microsoft.com/en-us/library/system.security.cryptography.aes.aspx (retrieved 18 Apr 2013)
        /// NOTE: You have to clear the memory stream and/or close your stream writer to finalize your decrypted value
        /// </remarks>
        [ImplementsCryptography("AesManaged")]
        public static string Decrypt(string encrypted, string key)
        {
            var keyBytes = Convert.FromBase64String(key).Take(16).ToArray();

            var pdb = new PasswordDeriveBytes(keyBytes, keyBytes);

            var result = string.Empty;
            var buffer = Convert.FromBase64String(encrypted);

            using (var algorithm = new AesManaged())
            {
                algorithm.KeySize = 128;
                algorithm.IV = pdb.Salt;
                algorithm.Key = keyBytes;
                algorithm.Mode = CipherMode.CBC;
                algorithm.Padding = PaddingMode.PKCS7;

                // Create a decryptor to perform the stream transform.
                using (var cryptoStream = new MemoryStream())
                {
                    using (var crStreamDecrypted = new CryptoStream(
                        cryptoStream, algorithm.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        // Write all data to the stream.
                        crStreamDecrypted.Write(buffer, 0, buffer.Length);
                    }

                    result = Encoding.Unicode.GetString(cryptoStream.ToArray());
                }
            }

            return result;
        }



        /*
         * Returns a securestring of (at the very least, `bytes`) bytes
         * 
         * WARNING! This creates a base64 string from a byte array then converts it to securestring for performance
         * reasons. Derived data is briefly in memory in cleartext, meaning these bytes are readily harvestable by an
         * attacker with memory scanning capabilities
         */
        [ImplementsCryptography("RNGCryptoServiceProvider")]
        public static SecureString GenerateSecureString(int bytes)
        {
            var b = new byte[bytes];
            using (RandomNumberGenerator rand = new RNGCryptoServiceProvider())
            {
                rand.GetBytes(b);
            }

            var s = Convert.ToBase64String(b);
            var res = new SecureString();
            foreach (var c in s)
                res.AppendChar(c);
            return res;
        }
    }
}
