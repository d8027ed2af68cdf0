using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;


namespace WCFClientSecure.Security
{
    public static class Cryptography
    {
        /// <summary>
        /// The decryptor reports failure through the ref error text; a non-empty value becomes an
        /// exception. The result is base64.
        /// </summary>
        public static string Encrypt(string publicKey, string pairKey, string value)
        {
            //Variable aux
            string error = "";
            //Convertir cadena en arreglo de bytes
            byte[] bytesHeader = Encoding.UTF8.GetBytes(value);
            //Encriptar header
            byte[] headerEncrypted = new DigiPro.Criptografia.AES().Encrypt(bytesHeader, publicKey, pairKey, ref error);
            //Validar si fue exitosa la encriptacion
            if (!string.IsNullOrEmpty(error)) throw new Exception(error);
            //Codificar datos en base 64 y retornar el header result
            return Convert.ToBase64String(headerEncrypted);
        }

        /// <summary>
        /// The value must be base64, or FromBase64String throws a FormatException.
        /// </summary>
        public static string Decrypt(string publicKey, string pairKey, string value)
        {
            //Variable aux
            string error = "";
            //Convertir el parametro de entrada de base64 a arreglo de bytes
            byte[] messageEncrypted = Convert.FromBase64String(value);
            //Desencriptar cabecera del mensaje
            byte[] messageDecrypted = new DigiPro.Criptografia.AES().Decrypt(messageEncrypted, publicKey, pairKey, ref error);
            //Validar si fue exitosa la desencriptacion
            if (!string.IsNullOrEmpty(error)) throw new Exception(error);
            //Retornar la cabecera desencriptada
            return Encoding.UTF8.GetString(messageDecrypted);
        }

        /// <summary>
        /// UTF-8 text, gzip, then base64; Unzip reverses the steps in the opposite order.
        /// </summary>
        public static string Zip(string str)
        {
            using (var msi = new MemoryStream(Encoding.UTF8.GetBytes(str)))
            using (var mso = new MemoryStream())
            {
                // The GZipStream must be disposed before ToArray so the gzip trailer is written.
                // ToArray still works on the closed MemoryStream.
                using (var gs = new GZipStream(mso, CompressionMode.Compress))
                {
                    msi.CopyTo(gs);
                }

                return Convert.ToBase64String(mso.ToArray());
            }

        }
        public static string Unzip(string str)
        {
            using (var msi = new MemoryStream(Convert.FromBase64String(str)))
            using (var mso = new MemoryStream())
            {
                using (var gs = new GZipStream(msi, CompressionMode.Decompress))
                {
                    gs.CopyTo(mso);
                }

                return Encoding.UTF8.GetString(mso.ToArray());
            }

        }
        private static void CopyTo(this Stream input, Stream output)
        {
            int bytesRead;
            var buffer = new byte[2048];

            // Read may return fewer bytes than asked, so only bytesRead are written. A return of 0
            // ends the copy.
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }

    }
}
