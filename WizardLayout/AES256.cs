/*
 * Encrypts a string with AES in CBC mode (128-bit block, 256-bit key) and returns the ciphertext
 * as Base64. The key text's UTF-16 bytes are the salt for PasswordDeriveBytes, whose first 32
 * output bytes become the AES key. The IV is the UTF-8 bytes of a fixed 16-character string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace WizardLayout
{
    public class AES256
    {
        private static string IV = "0123456789123456";

        public static String Encrypt(String toEncrypt, String key)
        {
            System.Security.Cryptography.RijndaelManaged RM = new System.Security.Cryptography.RijndaelManaged();
            RM.BlockSize = 128;
            RM.KeySize = 256;
            RM.IV = Encoding.UTF8.GetBytes(IV);
            UnicodeEncoding UE = new UnicodeEncoding();
            byte[] PassBytes = UE.GetBytes(key);
            PasswordDeriveBytes passDeriv = new PasswordDeriveBytes("", PassBytes);
            RM.Key = passDeriv.GetBytes(RM.KeySize / 8);
            RM.Mode = System.Security.Cryptography.CipherMode.CBC;
            ICryptoTransform CT = RM.CreateEncryptor();
            Byte[] ByteData = Encoding.UTF8.GetBytes((toEncrypt));

            return Convert.ToBase64String(CT.TransformFinalBlock(ByteData, 0, ByteData.Length));
        }
       
    }
}
