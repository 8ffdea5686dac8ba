/*
 * Turns strings into Base64 Triple DES ciphertext and back, using one shared secret. Both methods
 * hash the constant with MD5 to get the key, use ECB mode with PKCS7 padding, and push the whole
 * input through a single TransformFinalBlock. Decrypt reverses Encrypt only because key derivation
 * and cipher settings match on both sides. Changing either side alone leaves earlier ciphertext
 * unreadable.
 */
using System;
using System.Text;
using System.Security.Cryptography;


namespace Website.MonitorDataService
{
    public class Encryption
    {
        private const string EncryptionString = "YOUR-ENCRYPTION-KEY";

        /// <summary>
        /// Encrypr a string
        /// </summary>
        /// <param name="toEncrypt">string</param>
        /// <returns>string</returns>
        public static string Encrypt(string toEncrypt)
        {
            byte[] keyArray;
            byte[] toEncryptArray = UTF8Encoding.UTF8.GetBytes(toEncrypt);

            string key = EncryptionString;

            MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();

            // MD5 gives 16 bytes, a key length Triple DES accepts.
            keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(key));

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;



            ICryptoTransform cTransform = tdes.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            // Base64 keeps the ciphertext as text, so SetupProperties can store the encrypted key
            // in its XML file.
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        /// <summary>
        /// Decrypt a string
        /// </summary>
        /// <param name="toDecrypt">string</param>
        /// <returns>string</returns>
        public static string Decrypt(string toDecrypt)
        {

            byte[] keyArray;
            // Input that is not valid Base64 throws FormatException here. A null input also
            // throws.
            byte[] toEncryptArray = Convert.FromBase64String(toDecrypt);

            string key = EncryptionString;

            MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();

            keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(key));

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;



            ICryptoTransform cTransform = tdes.CreateDecryptor();
            // Ciphertext made with different settings or a damaged block normally fails the PKCS7
            // padding check and throws CryptographicException.
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            return UTF8Encoding.UTF8.GetString(resultArray);

        }


    }
}
