/*
 * Runs the example client against StandInService in four ways: a full upload whose saved file and
 * reply are checked, refusals of bad request parameters that must leave no temp file, an inspector
 * driven by hand to show that each reply is decrypted with the keys of its own request, and an
 * unencrypted ObtieneParametrosPeticion. All tests share one ServiceFixture through IClassFixture,
 * so a file saved by one test stays in Folder for the next unless it is removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Example;
using Newtonsoft.Json.Linq;
using ServiceStandIn;
using Xunit;

// The refusal test compares the temp folder before and after, so no other test may run beside it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WCFClientSecure.Tests
{
    /// <summary>
    /// The stand-in service on a free loopback port, and a client whose endpoint the example's
    /// configuration sets up with WCFClientSecure.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// A new folder under the temp path for each fixture. Dispose deletes it along with
        /// everything saved in it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly IService Service;
        readonly StandInService standIn;

        public ServiceFixture()
        {
            TcpListener port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/Service/";
            port.Stop();
            standIn = new StandInService(url, Folder);
            standIn.Start();
            Service = new ChannelFactory<IService>("Service", new EndpointAddress(url)).CreateChannel();
        }

        public void Dispose()
        {
            standIn.Stop();
            Directory.Delete(Folder, true);
        }
    }

    public class ClientTests : IClassFixture<ServiceFixture>
    {
        readonly ServiceFixture fixture;

        public ClientTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void UploadIsEncryptedAndTheReplyDecrypted()
        {
            // 50 * 1024 = 51200 bytes, the size the expected result names. The fixed seed makes
            // the content the same on every run.
            byte[] archivo = new byte[50 * 1024];
            new Random(3).NextBytes(archivo);
            var dictionary = new Dictionary<string, string>
            {
                { "Cliente", Environment.MachineName },
                { "ParametrosSeg", fixture.Service.ObtieneParametrosPeticion() },
                { "Nombre", "prueba.bin" }
            };

            string resultado = Program.Subir(fixture.Service, archivo, dictionary);

            // Single needs this to be the only file in the folder, which is why the inspector test
            // deletes the files it saves.
            string saved = Directory.GetFiles(fixture.Folder).Single();
            Assert.Equal(archivo, File.ReadAllBytes(saved));
            // Of the three keys sent, only Nombre is expected among the entries the service lists,
            // so Cliente and ParametrosSeg must not reach it.
            Assert.Equal("Archivo " + Path.GetFileName(saved) + ", 51200 bytes; Nombre=prueba.bin", resultado);
            // The saved file is named after the RequestClientID, and no temp file with that bare
            // name may be left behind.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(saved))));
        }

        [Fact]
        public void IncorrectParametersAreRefusedAndLeaveNoTempFile()
        {
            string parametros = fixture.Service.ObtieneParametrosPeticion();
            // Valid JSON and base64, but Info does not decrypt with the key cut from Complemento.
            string ajenos = "{\"Info\":\"" + Convert.ToBase64String(new byte[32]) + "\",\"Complemento\":\"" + new string('A', 64) + "\"}";
            // Snapshot of the temp folder, so any file a refused call leaves behind shows up in
            // the comparison at the end.
            string[] before = Directory.GetFiles(Path.GetTempPath());

            AssertRefused(", No se encontró el parámetro [Cliente]",
                new Dictionary<string, string> { { "ParametrosSeg", parametros } });
            AssertRefused(", El valor del parámetro [Cliente] no corresponde",
                new Dictionary<string, string> { { "Cliente", "OTRA-" + Environment.MachineName }, { "ParametrosSeg", parametros } });
            AssertRefused(", Error al descifrar el parámetro [Info]",
                new Dictionary<string, string> { { "Cliente", Environment.MachineName }, { "ParametrosSeg", ajenos } });

            Assert.Empty(Directory.GetFiles(Path.GetTempPath()).Except(before));
        }

        /// <summary>
        /// Any exception type is accepted. Only its message is checked: the fixed prefix followed
        /// by the reason.
        /// </summary>
        void AssertRefused(string reason, Dictionary<string, string> dictionary)
        {
            Exception e = Assert.ThrowsAny<Exception>(() => Program.Subir(fixture.Service, new byte[] { 1, 2, 3 }, dictionary));
            Assert.Equal("Parámetros de petición incorrectos" + reason, e.Message);
        }

        [Fact]
        public void EachReplyIsDecryptedWithTheKeysOfItsOwnRequest()
        {
            // Both requests pass BeforeSendRequest before either reply comes back. The first reply
            // can therefore only be decrypted correctly with the keys carried in the object
            // returned for the first request.
            var inspector = new WCFClientSecureMessageInspector();
            Message first = SubirRequest("uno.bin"), second = SubirRequest("dos.bin");
            object firstKeys = inspector.BeforeSendRequest(ref first, null);
            inspector.BeforeSendRequest(ref second, null);
            // A bare BasicHttpBinding channel runs no configured behaviors, so the inspector acts
            // only where the test calls it.
            IChannelFactory<IRequestChannel> factory = new BasicHttpBinding().BuildChannelFactory<IRequestChannel>();
            factory.Open();
            IRequestChannel channel = factory.CreateChannel(((IClientChannel)fixture.Service).RemoteAddress);
            channel.Open();

            Message reply = channel.Request(first);
            inspector.AfterReceiveReply(ref reply, firstKeys);
            Assert.EndsWith("Nombre=uno.bin", reply.Headers.GetHeader<string>("Resultado", "http://tempuri.org/"));

            // An inspector that sent no encrypted request has no keys, and leaves the reply as it is.
            reply = channel.Request(second);
            new WCFClientSecureMessageInspector().AfterReceiveReply(ref reply, null);
            Assert.NotEqual(-1, reply.Headers.FindHeader("Metadata", "http://tempuri.org/"));
            // Removes the files these two uploads saved, so the upload test's Single still finds
            // only its own file.
            foreach (string saved in Directory.GetFiles(fixture.Folder)) File.Delete(saved);
        }

        Message SubirRequest(string nombre)
        {
            Message request = TypedMessageConverter.Create(typeof(ArchivoRemoto), "http://tempuri.org/IService/Subir")
                .ToMessage(new ArchivoRemoto { Archivo = new byte[] { 1, 2, 3 } }, MessageVersion.Soap11);
            request.Headers.Add(new DictionaryHeader(new Dictionary<string, string>
            {
                { "Cliente", Environment.MachineName },
                { "ParametrosSeg", fixture.Service.ObtieneParametrosPeticion() },
                { "Nombre", nombre }
            }));
            return request;
        }

        [Fact]
        public void ExcludedActionPassesInClear()
        {
            // Parsing succeeds only if the reply came back as plain JSON text.
            JObject parametros = JObject.Parse(fixture.Service.ObtieneParametrosPeticion());

            Assert.False(string.IsNullOrEmpty((string)parametros["Info"]));
            Assert.False(string.IsNullOrEmpty((string)parametros["Complemento"]));
        }
    }
}
