// Stand-in for the maker's own cryptography library (DigiPro.Criptografia), which no registry
// serves. Only the two members that WCFClientSecure calls are here: real AES (CBC, PKCS7) from
// System.Security.Cryptography, with the key and IV taken as the bytes of the given texts.
using System;
using System.Security.Cryptography;
using System.Text;

namespace DigiPro.Criptografia
{
    public class AES
    {
        public byte[] Encrypt(byte[] data, string key, string iv, ref string error)
        {
            return Transform(data, key, iv, true, ref error);
        }

        public byte[] Decrypt(byte[] data, string key, string iv, ref string error)
        {
            return Transform(data, key, iv, false, ref error);
        }

        // On any failure the message goes into error and null is returned; callers test error.
        private static byte[] Transform(byte[] data, string key, string iv, bool encrypt, ref string error)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = Encoding.UTF8.GetBytes(key);
                    aes.IV = Encoding.UTF8.GetBytes(iv);
                    using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                    {
                        return transform.TransformFinalBlock(data, 0, data.Length);
                    }
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                return null;
            }
        }
    }
}
