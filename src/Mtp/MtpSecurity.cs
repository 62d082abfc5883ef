/*
 * Holds AES keys and IVs for each direction, shared by the whole process, and encrypts or decrypts
 * byte ranges with them using CBC mode and PKCS7 padding. Init loads both key pairs. Encrypt and
 * Decrypt log any failure and return an empty array instead of throwing.
 */
using BelsaNex.Common;
using System;
using System.Security.Cryptography;

namespace BelsaNex.Mtp
{
    class MtpSecurity
    {
        private static byte[] mDecryptKey = new byte[16];
        private static byte[] mDecryptIV = new byte[16];
        private static byte[] mEncryptKey = new byte[16];
        private static byte[] mEncryptIV = new byte[16];

        /// <summary>
        /// Each argument holds a 16-byte key followed by a 16-byte IV, so it must be at least 32
        /// bytes long. The bytes are copied, so later changes to the caller's arrays have no
        /// effect. A null argument leaves all four arrays unchanged.
        /// </summary>
        public static void Init(byte[] encrypt,byte[] decrypt)
        {
            if (encrypt == null || decrypt == null)
            {
                return;
            }
            Array.Copy(encrypt, 0, mEncryptKey, 0, mEncryptKey.Length);
            Array.Copy(encrypt, 16, mEncryptIV, 0, mEncryptIV.Length);
            Array.Copy(decrypt, 0, mDecryptKey, 0, mDecryptKey.Length);
            Array.Copy(decrypt, 16, mDecryptIV, 0, mDecryptIV.Length);
        } 
        
        public static byte[] Encrypt(byte[] data,int offset,int length)
        {
            try
            {
                return AESEncrypt(data, offset, length, mEncryptKey, mEncryptIV);
            }
            catch(Exception e)
            {
                Logger.Instance.Error("MtpSecurity:Encrypt", e.Message);
                return new byte[0];
            }
        }
        /// <summary>
        /// An empty range returns an empty array without calling AES. Ciphertext with a bad length
        /// or bad padding throws inside AESDecrypt and also yields an empty array.
        /// </summary>
        public static byte[] Decrypt(byte[] data, int offset, int length)
        {
            try
            {
                if (length < 1)
                {
                    return new byte[0];
                }
                return AESDecrypt(data, offset, length, mDecryptKey, mDecryptIV);
            }
            catch(Exception e)
            {
                Logger.Instance.Error("MtpSecurity:Decrypt", e.Message);
                return new byte[0];
            }
            
        }
        /// <summary>
        /// Builds a new cipher object and transform on every call and disposes them before
        /// returning, so no cipher state carries over between calls.
        /// </summary>
        public static byte[] AESEncrypt(byte[] encrypt, int offset, int length, byte[] keyArray, byte[] ivArray)
        {
            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = keyArray;
            rDel.Mode = CipherMode.CBC;
            rDel.Padding = PaddingMode.PKCS7;
            rDel.IV = ivArray;
            ICryptoTransform cTransform = rDel.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(encrypt, offset, length);
            cTransform.Dispose();
            rDel.Dispose();
            return resultArray;
        }
        public static byte[] AESDecrypt(byte[] decrypt, int offset, int length, byte[] keyArray, byte[] ivArray)
        {
            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = keyArray;
            rDel.Mode = CipherMode.CBC;
            rDel.Padding = PaddingMode.PKCS7;
            rDel.IV = ivArray;
            ICryptoTransform cTransform = rDel.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(decrypt, offset, length);
            cTransform.Dispose();
            rDel.Dispose();
            return resultArray;
        }
    } 
}
