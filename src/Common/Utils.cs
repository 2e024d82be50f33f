/*
 * Holds the service-tag check and the symmetric encryption used for stored secrets. Encrypt and
 * Decrypt both call DeriveKeys, which stretches one key string into separate AES and HMAC keys,
 * and Decrypt checks the signature before it decrypts anything.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DLC.ConfigUtility.Common
{
    public static class Utils
    {
        /// <summary>
        /// HMAC-SHA256 output length in bytes; Decrypt cuts exactly this many bytes off the end as
        /// the signature.
        /// </summary>
        private const int MacLength = 32;
        /// <summary>
        /// Whole-string match: "AB12C" and "AB12C34" pass, while a 6-character value fails.
        /// </summary>
        private static readonly Regex ServiceTagPattern = new Regex("^([A-Za-z0-9]{5}|[A-Za-z0-9]{7})$");
        private static readonly byte[] KeySalt = Encoding.UTF8.GetBytes("sccmutilities.site-code");

        /// <summary>
        /// A service tag is 5 or 7 letters or digits.
        /// </summary>
        public static bool IsValidServiceTag(string serviceTag)
        {
            return serviceTag != null && ServiceTagPattern.IsMatch(serviceTag);
        }

        /// <summary>
        /// Encrypts with AES and signs with HMAC-SHA256, both keyed from the given key (the site
        /// code); gives Base64 of the IV, the cipher text and the signature.
        /// </summary>
        public static string Encrypt(string plainText, string key)
        {
            byte[] aesKey, macKey;
            DeriveKeys(key, out aesKey, out macKey);
            using (Aes aes = Aes.Create())
            {
                aes.Key = aesKey;
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                using (var hmac = new HMACSHA256(macKey))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(plainText);
                    // Example: "abc" is 3 bytes, padded by the default PKCS7 mode to one 16-byte
                    // block. With the 16-byte IV the body is 32 bytes, the signature adds 32, and
                    // the 64 bytes become 88 Base64 characters.
                    byte[] body = aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                    return Convert.ToBase64String(body.Concat(hmac.ComputeHash(body)).ToArray());
                }
            }
        }

        /// <summary>
        /// The reverse of Encrypt; text signed with another key throws a CryptographicException.
        /// </summary>
        internal static string Decrypt(string encryptedText, string key)
        {
            byte[] aesKey, macKey;
            DeriveKeys(key, out aesKey, out macKey);
            byte[] data = Convert.FromBase64String(encryptedText);
            using (Aes aes = Aes.Create())
            using (var hmac = new HMACSHA256(macKey))
            {
                // AES has a 128-bit block, so the IV is 16 bytes, and anything shorter than 48
                // bytes cannot hold an IV plus a signature.
                int ivLength = aes.BlockSize / 8;
                if (data.Length < ivLength + MacLength)
                {
                    throw new CryptographicException("The encrypted text is too short");
                }
                byte[] body = data.Take(data.Length - MacLength).ToArray();
                byte[] mac = hmac.ComputeHash(body);
                // The signature covers the IV and the cipher text and is checked first, so a wrong
                // key fails here instead of in the decryptor's padding check.
                if (mac.Where((b, i) => b != data[body.Length + i]).Any())
                {
                    throw new CryptographicException("The text was not encrypted with this key");
                }
                aes.Key = aesKey;
                aes.IV = body.Take(ivLength).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(body, ivLength, body.Length - ivLength));
                }
            }
        }

        private static void DeriveKeys(string key, out byte[] aesKey, out byte[] macKey)
        {
            // PBKDF2 with a fixed salt and 10000 rounds. The first 32 bytes become the AES-256 key
            // and the next 32 the HMAC key, so the same key string always gives the same pair.
            using (var derived = new Rfc2898DeriveBytes(key ?? string.Empty, KeySalt, 10000))
            {
                aesKey = derived.GetBytes(32);
                macKey = derived.GetBytes(32);
            }
        }
    }
}
