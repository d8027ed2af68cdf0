// Stand-in for the remote service (IService, http://tempuri.org/) that WCFClientSecure's clients
// call, which can't be had here. Over HttpListener it answers ObtieneParametrosPeticion in clear,
// with key material made for each call, and Subir encrypted, doing the service's part with the
// library's own MessageUtils and Security.Cryptography.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json;
using WCFClientSecure;
using WCFClientSecure.Security;

namespace ServiceStandIn
{
    /// <summary>
    /// Listens over HTTP on a single background thread and answers two SOAP actions.
    /// ObtieneParametrosPeticion returns fresh random key material and remembers it by its
    /// complement. Subir finds those keys from the start of h:Metadata, decrypts the header, saves
    /// the uploaded file under the RequestClientID name and replies with an encrypted summary.
    /// Start must run before requests can arrive. An exception while answering, such as an unknown
    /// complement, is sent back as a 500 fault.
    /// </summary>
    public class StandInService
    {
        const string Tempuri = "http://tempuri.org/";
        readonly HttpListener listener = new HttpListener();
        readonly string folder;
        const int ComplementLength = 40;
        // Public and Pair keys by the complement that a request's h:Metadata starts with.
        readonly ConcurrentDictionary<string, string[]> keys = new ConcurrentDictionary<string, string[]>();

        /// <param name="url">Loopback prefix ending in '/', e.g. http://127.0.0.1:8733/Service/</param>
        /// <param name="folder">Where the uploaded files are saved.</param>
        public StandInService(string url, string folder)
        {
            listener.Prefixes.Add(url);
            this.folder = folder;
        }

        public void Start()
        {
            Directory.CreateDirectory(folder);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                string requestPath = MessageUtils.GetTempFilePathWithExtension(".xml");
                try
                {
                    using (FileStream file = File.Create(requestPath)) context.Request.InputStream.CopyTo(file);
                    Answer(context, requestPath);
                }
                catch (Exception e)
                {
                    Write(context.Response, 500, "<s:Fault><faultcode>s:Server</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></s:Fault>", "");
                }
                finally
                {
                    MessageUtils.DeleteFile(requestPath);
                }
            }
        }

        void Answer(HttpListenerContext context, string requestPath)
        {
            string action = (context.Request.Headers["SOAPAction"] ?? "").Trim('"');
            if (action == Tempuri + "IService/ObtieneParametrosPeticion")
            {
                Write(context.Response, 200, "<ObtieneParametrosPeticionResponse xmlns=\"" + Tempuri + "\"><ObtieneParametrosPeticionResult>"
                    + SecurityElement.Escape(Parametros()) + "</ObtieneParametrosPeticionResult></ObtieneParametrosPeticionResponse>", "");
            }
            else if (action == Tempuri + "IService/Subir" && context.Request.Headers["Encrypted"] == "1")
            {
                Subir(context, requestPath);
            }
            else
            {
                throw new InvalidOperationException("Acción no soportada: " + action);
            }
        }

        /// <summary>
        /// The reverse of the inspector's RetrieveParameters: the text a client puts into its
        /// dictionary header as ParametrosSeg.
        /// </summary>
        string Parametros()
        {
            string publicKey = RandomText(32), pairKey = RandomText(16), complement = RandomText(ComplementLength);
            keys[complement] = new[] { publicKey, pairKey };
            string complemento = Cryptography.Encrypt(publicKey, pairKey, complement);
            string info = Cryptography.Encrypt(complemento.Substring(16, 32), complemento.Substring(5, 16),
                JsonConvert.SerializeObject(new { Public = publicKey, Pair = pairKey }));
            return JsonConvert.SerializeObject(new { Info = info, Complemento = complemento });
        }

        void Subir(HttpListenerContext context, string requestPath)
        {
            // h:Metadata holds the complement, then the encrypted header elements.
            string metadata = MessageUtils.GetInnerXMLFromElementInMessageFile(requestPath, "h:Metadata");
            string[] claves = keys[metadata.Substring(0, ComplementLength)];
            string header = Cryptography.Decrypt(claves[0], claves[1], metadata.Substring(ComplementLength));
            string packed = string.Empty, plain = string.Empty;
            string plainRequest = MessageUtils.GetTempFilePathWithExtension(".xml");
            try
            {
                MessageUtils.ExtractFileImagesOfMessageFileInServer(requestPath, ref packed, ref plain);
                MessageUtils.CreaRequestToFileInServer(plainRequest, header, plain);
                // The saved file is named after the request's RequestClientID, which is echoed back.
                string requestClientId = context.Request.Headers["RequestClientID"];
                string name = Path.GetFileName(requestClientId) + ".dat";
                File.Copy(plain, Path.Combine(folder, name));
                XmlDocument dictionary = new XmlDocument();
                dictionary.LoadXml(MessageUtils.GetOuterXMLFromElementInMessageFile(plainRequest, "h:dictionary"));
                var entries = dictionary.SelectNodes("//*[local-name()='Key']").Cast<XmlNode>()
                    .Select(key => key.InnerText + "=" + key.NextSibling.InnerText);
                string resultado = "Archivo " + name + ", " + new FileInfo(plain).Length + " bytes; " + string.Join(", ", entries);
                string metadataReply = Cryptography.Encrypt(claves[0], claves[1],
                    "<h:Resultado xmlns:h=\"" + Tempuri + "\">" + SecurityElement.Escape(resultado) + "</h:Resultado>");
                context.Response.Headers.Add("Encrypted", "1");
                context.Response.Headers.Add("RequestClientID", requestClientId);
                Write(context.Response, 200, "<SubirResponse xmlns=\"" + Tempuri + "\"/>",
                    "<h:Metadata xmlns:h=\"" + Tempuri + "\">" + metadataReply + "</h:Metadata>");
            }
            finally
            {
                MessageUtils.DeleteFile(packed);
                MessageUtils.DeleteFile(plain);
                MessageUtils.DeleteFile(plainRequest);
            }
        }

        static void Write(HttpListenerResponse response, int status, string body, string header)
        {
            byte[] bytes = Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Header>"
                + header + "</s:Header><s:Body>" + body + "</s:Body></s:Envelope>");
            response.StatusCode = status;
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        static string RandomText(int length)
        {
            const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            byte[] random = new byte[length];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) rng.GetBytes(random);
            return new string(random.Select(b => letters[b % letters.Length]).ToArray());
        }
    }
}
