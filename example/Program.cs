// Example client: App.config registers WCFClientSecure on the endpoint, which then encrypts each
// call. Usage: mono Example.exe <file> [cliente]
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

namespace Example
{
    /// <summary>
    /// Operations the client calls through the Service endpoint. Main calls
    /// ObtieneParametrosPeticion first, and its reply goes into the dictionary header that is sent
    /// with Subir.
    /// </summary>
    [ServiceContract]
    public interface IService
    {
        [OperationContract]
        string ObtieneParametrosPeticion();

        [OperationContract]
        SubirRespuesta Subir(ArchivoRemoto request);
    }

    /// <summary>
    /// The message contract puts the file bytes in the body as an Archivo element inside an
    /// ArchivoRemoto wrapper.
    /// </summary>
    [MessageContract]
    public class ArchivoRemoto
    {
        [MessageBodyMember]
        public byte[] Archivo;
    }

    /// <summary>
    /// The reply body is only the SubirResponse wrapper. The result itself comes back as the
    /// Resultado header.
    /// </summary>
    [MessageContract(WrapperName = "SubirResponse")]
    public class SubirRespuesta
    {
        [MessageHeader]
        public string Resultado;
    }

    /// <summary>
    /// The h:dictionary header, written with the prefix h as .NET proxies write it.
    /// </summary>
    public class DictionaryHeader : MessageHeader
    {
        readonly Dictionary<string, string> dictionary;

        public DictionaryHeader(Dictionary<string, string> dictionary)
        {
            this.dictionary = dictionary;
        }

        public override string Name => "dictionary";
        public override string Namespace => "http://tempuri.org/";

        protected override void OnWriteStartHeader(XmlDictionaryWriter writer, MessageVersion messageVersion)
        {
            writer.WriteStartElement("h", Name, Namespace);
        }

        protected override void OnWriteHeaderContents(XmlDictionaryWriter writer, MessageVersion messageVersion)
        {
            // WriteObjectContent writes the dictionary's entries without an outer element of their
            // own, so each entry, with its Key and Value, sits directly inside h:dictionary.
            new DataContractSerializer(dictionary.GetType()).WriteObjectContent(writer, dictionary);
        }
    }

    public static class Program
    {
        /// <summary>
        /// Returns 2 when no file is given, 1 when any step throws (its message is printed), and 0
        /// after printing the result.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("uso: Example.exe <archivo> [cliente]");
                return 2;
            }
            var service = new ChannelFactory<IService>("Service").CreateChannel();
            try
            {
                // ParametrosSeg needs its own call to the service before the upload. Cliente
                // defaults to the machine name, and Nombre keeps only the file name, not its
                // folder.
                var dictionary = new Dictionary<string, string>
                {
                    { "Cliente", args.Length > 1 ? args[1] : Environment.MachineName },
                    { "ParametrosSeg", service.ObtieneParametrosPeticion() },
                    { "Nombre", Path.GetFileName(args[0]) }
                };
                Console.WriteLine(Subir(service, File.ReadAllBytes(args[0]), dictionary));
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Calls Subir with the dictionary header and returns the decrypted reply header.
        /// </summary>
        public static string Subir(IService service, byte[] archivo, Dictionary<string, string> dictionary)
        {
            // The scope makes OperationContext.Current belong to this channel until the block
            // ends, so the header added below goes only on the Subir call inside it.
            using (new OperationContextScope((IContextChannel)service))
            {
                OperationContext.Current.OutgoingMessageHeaders.Add(new DictionaryHeader(dictionary));
                return service.Subir(new ArchivoRemoto { Archivo = archivo }).Resultado;
            }
        }
    }
}
