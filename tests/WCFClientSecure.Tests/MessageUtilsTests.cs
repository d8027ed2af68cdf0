/*
 * Exercises the file-based message helpers. A client request holding a gzip-packed file is
 * unpacked on the server side, a plain request is rebuilt from header text and the unpacked file,
 * and elements are edited in a request file. Each test deletes the temp files it creates.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;
using Xunit;

namespace WCFClientSecure.Tests
{
    public class MessageUtilsTests
    {
        /// <summary>
        /// A raw header fragment. Each element declares the h namespace itself, so it stays valid
        /// wherever it is inserted.
        /// </summary>
        const string Header = "<h:Nombre xmlns:h=\"http://tempuri.org/\">prueba.bin</h:Nombre>"
            + "<h:dictionary xmlns:h=\"http://tempuri.org/\"><h:Key>uno</h:Key></h:dictionary>";
        /// <summary>
        /// 100 * 1024 = 102400 random bytes, the same on every run through the fixed seed.
        /// </summary>
        readonly byte[] original = new byte[100 * 1024];

        public MessageUtilsTests()
        {
            new Random(7).NextBytes(original);
        }

        [Fact]
        public void ServerUnpacksArchivoAndWritesThePlainRequest()
        {
            string packed = MessageUtils.GetTempFilePathWithExtension(".zip");
            string message = MessageUtils.GetTempFilePathWithExtension(".xml");
            string gzip = string.Empty, plain = string.Empty;
            // Gzip-compresses the original into the packed file that a client would send.
            using (Stream output = new GZipStream(File.Create(packed), CompressionMode.Compress))
                output.Write(original, 0, original.Length);
            MessageUtils.CreaRequestToFileInClient(message, "metadata", packed);

            // The two ref arguments come back as the paths of the packed file and the unpacked
            // file, and both are deleted at the end.
            MessageUtils.ExtractFileImagesOfMessageFileInServer(message, ref gzip, ref plain);
            Assert.Equal(original, File.ReadAllBytes(plain));

            string request = MessageUtils.GetTempFilePathWithExtension(".xml");
            // Rebuilds the envelope with the given header elements and the file as base64 in the
            // body.
            MessageUtils.CreaRequestToFileInServer(request, Header, plain);
            XmlDocument document = new XmlDocument();
            document.Load(request);
            XmlNamespaceManager ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.AddNamespace("h", "http://tempuri.org/");
            Assert.Equal("prueba.bin", document.SelectSingleNode("/s:Envelope/s:Header/h:Nombre", ns).InnerText);
            Assert.Equal("uno", document.SelectSingleNode("/s:Envelope/s:Header/h:dictionary/h:Key", ns).InnerText);
            Assert.Equal(original, Convert.FromBase64String(document.SelectSingleNode("/s:Envelope/s:Body/h:ArchivoRemoto/h:Archivo", ns).InnerText));
            foreach (string path in new[] { packed, message, gzip, plain, request }) MessageUtils.DeleteFile(path);
        }

        [Fact]
        public void ChangingAnElementKeepsTheArchivo()
        {
            string plain = MessageUtils.GetTempFilePathWithExtension(".tmp");
            string request = MessageUtils.GetTempFilePathWithExtension(".xml");
            File.WriteAllBytes(plain, original);
            MessageUtils.CreaRequestToFileInServer(request, Header, plain);

            MessageUtils.ChangeValueElementInMessageFile(request, "h:Nombre", "otro.bin");
            MessageUtils.ChangeInnerXMLElementInMessageFile(request, "h:dictionary", "<h:Key xmlns:h=\"http://tempuri.org/\">dos</h:Key>");

            Assert.Equal("otro.bin", MessageUtils.GetInnerXMLFromElementInMessageFile(request, "h:Nombre"));
            Assert.Equal("dos", MessageUtils.GetInnerXMLFromElementInMessageFile(request, "h:Key"));
            // The whole 100 KB still reads back as the same base64 after both edits.
            Assert.Equal(Convert.ToBase64String(original), MessageUtils.GetInnerXMLFromElementInMessageFile(request, "Archivo"));
            MessageUtils.DeleteFile(plain);
            MessageUtils.DeleteFile(request);
        }
    }
}
