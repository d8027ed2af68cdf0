/*
 * Checks that Zip/Unzip and Encrypt/Decrypt give back text holding non-ASCII characters, and that
 * Decrypt with a different public key throws.
 */
using System;
using WCFClientSecure.Security;
using Xunit;

namespace WCFClientSecure.Tests
{
    public class CryptographyTests
    {
        /// <summary>
        /// Keys of 32 and 16 characters, the lengths StandInService makes for each request.
        /// </summary>
        const string PublicKey = "0123456789abcdefghijklmnopqrstuv";
        const string PairKey = "ABCDEFGHIJKLMNOP";

        [Fact]
        public void ZipAndEncryptGiveTheTextBack()
        {
            string text = "<h:Resultado xmlns:h=\"http://tempuri.org/\">Año ñ</h:Resultado>";
            Assert.Equal(text, Cryptography.Unzip(Cryptography.Zip(text)));
            string encrypted = Cryptography.Encrypt(PublicKey, PairKey, text);
            Assert.NotEqual(text, encrypted);
            Assert.Equal(text, Cryptography.Decrypt(PublicKey, PairKey, encrypted));
        }

        [Fact]
        public void DecryptWithAnotherKeyThrows()
        {
            string encrypted = Cryptography.Encrypt(PublicKey, PairKey, "texto de prueba");
            // The reversed key has the same length, so only the key's content differs.
            Assert.ThrowsAny<Exception>(() => Cryptography.Decrypt("vutsrqponmlkjihgfedcba9876543210", PairKey, encrypted));
        }
    }
}
