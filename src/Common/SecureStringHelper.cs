/*
 * Moves secret text between char arrays, SecureString and the encrypted strings Utils produces.
 * The encrypt and decrypt extensions unwrap the SecureString into a char array, turn it into a
 * string and pass it to Utils with the site code as key.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace DLC.ConfigUtility.Common
{
    public static class SecureStringHelper
    {
        /// <summary>
        /// Each char is appended in order; the source array is left as it is and the result is not
        /// made read-only.
        /// </summary>
        public static SecureString GetSecureString(char[] chars)
        {
            var secureString = new SecureString();
            foreach (char c in chars)
            {
                secureString.AppendChar(c);
            }
            return secureString;
        }
    }

    public static class SecureStringExtensions
    {
        public static char[] ConvertToUnsecureString(this SecureString value)
        {
            IntPtr text = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                var chars = new char[value.Length];
                Marshal.Copy(text, chars, 0, chars.Length);
                return chars;
            }
            finally
            {
                // Runs even when the copy throws, so the unmanaged copy is zeroed before it is
                // freed; the returned array still holds the plain text.
                Marshal.ZeroFreeGlobalAllocUnicode(text);
            }
        }

        /// <summary>
        /// Encrypts with the given key (the site code), as Utils.Encrypt does.
        /// </summary>
        public static string GetSecureStringEncrypted(this SecureString value, string key)
        {
            return Utils.Encrypt(new string(value.ConvertToUnsecureString()), key);
        }

        /// <summary>
        /// Decrypts text that GetSecureStringEncrypted gave with the same key; another key throws a
        /// CryptographicException.
        /// </summary>
        public static SecureString GetSecureStringDecrypted(this SecureString value, string key)
        {
            return SecureStringHelper.GetSecureString(Utils.Decrypt(new string(value.ConvertToUnsecureString()), key).ToCharArray());
        }
    }
}
