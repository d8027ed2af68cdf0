using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.Xml;
using WCFClientSecure.Security;
using DigiPro.Criptografia;
using System.IO;
using Newtonsoft.Json;
using System.ServiceModel;
using System.Text;

namespace WCFClientSecure
{
    /// <summary>
    /// Encrypts the header of every outgoing call not in the exclusion list and decrypts the
    /// Metadata reply header. The keys for the reply come from its own request, as the correlation state.
    /// </summary>
    public class WCFClientSecureMessageInspector : IClientMessageInspector
    {
        List<string> excludedActions = new List<string>()
        {
            //Peticiones que no deben ser encriptadas
            "http://tempuri.org/IService/RollbackInsercionDocumentos",
            "http://tempuri.org/IService/GetCodebarDocument",
            "http://tempuri.org/IService/ObtienePlantilla",
            "http://tempuri.org/IService/ObtieneFormato",
            "http://tempuri.org/IService/GuardaFormato",
            "http://tempuri.org/IService/GeneraPdf",
            "http://tempuri.org/IService/Publicar",
            "http://tempuri.org/IService/InvokeMethodApp",
            "http://tempuri.org/IService/ObtieneElementosFormato",
            "http://tempuri.org/IService/CreaFormatoPorElementos",
            "http://tempuri.org/IService/ActualizaElementosFormato",
            "http://tempuri.org/IService/ObtieneFilasTabla",
            "http://tempuri.org/IService/ObtieneJsonTabla",
            "http://tempuri.org/IService/ObtieneEstructuraFilaTabla",
            "http://tempuri.org/IService/ObtieneParametrosPeticion"
        };
        public WCFClientSecureMessageInspector() 
        {
           
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            if (reply.Properties.TryGetValue(HttpResponseMessageProperty.Name, out object result))
            {
                HttpResponseMessageProperty httpResponseMessageProperty = result as HttpResponseMessageProperty;
                var action = httpResponseMessageProperty.Headers["SOAPAction"];
                if (!string.IsNullOrEmpty(action))
                {
                    //Si es una petición excluida enviar respuesta sin desencriptar
                    if (excludedActions.Contains(action.Replace("Response",string.Empty))) return;
                }
                
                //Eliminar archivo temporal de la petición
                var requestClientId = httpResponseMessageProperty.Headers["RequestClientID"];
                // Only a bare file name other than "." or ".." is accepted, so the deleted file
                // always lies directly in the temp folder.
                if (!string.IsNullOrEmpty(requestClientId)
                    && requestClientId == Path.GetFileName(requestClientId)
                    && requestClientId != "." && requestClientId != "..")
                    MessageUtils.DeleteFile(Path.Combine(System.IO.Path.GetTempPath(), requestClientId));

                //Obtenemos parametro de la cabecera HTTP que nos indica si la respuesta ha sido encriptada
                var encrypted = httpResponseMessageProperty.Headers["Encrypted"];
                // Without the Encrypted HTTP header the reply is passed on untouched.
                if (encrypted == null || encrypted.Length == 0) return;  

                //Obtener cabecera SOAP cifrada
                var dataHeader = reply.Headers.GetHeader<string>("Metadata", "http://tempuri.org/");

                // An empty Metadata header leaves the reply as it is.
                if (dataHeader == null || dataHeader.Length == 0) return;

                // The keys of this reply's own request; a request that was not encrypted has none,
                // and its reply is left as it is.
                var keys = correlationState as EncryptKeys;
                if (keys == null) return;

                //Desencriptar cabecera cifrada
                dataHeader = Cryptography.Decrypt(keys.PublicKey, keys.PairKey, dataHeader);
                
                //Convertir el mensaje [Message] en un [string] XML
                var xmlDocumentString =  MessageUtils.MessageToString(ref reply);

                //Cambiar cabecera XML por la desencriptada
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(xmlDocumentString);
                XmlNamespaceManager xmlns = new XmlNamespaceManager(xmlDocument.NameTable);
                xmlns.AddNamespace("h", "http://tempuri.org/");
                xmlns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
                // Only a header in the SOAP 1.1 envelope namespace is matched. Without it the
                // reply is rebuilt with its header unchanged.
                var headerNode = xmlDocument.SelectSingleNode("//s:Header", xmlns);
                if (headerNode != null)
                {
                    //Eliminar encabezado en bruto
                    headerNode.RemoveChild(headerNode.SelectSingleNode("h:Metadata", xmlns));

                    //Agregar cabecera desencriptada
                    XmlDocument nuevaCabecera = new XmlDocument();
                    // The decrypted text may hold several sibling elements, so it is wrapped in
                    // one root to load. It must still be well-formed XML, or LoadXml throws.
                    nuevaCabecera.LoadXml($"<Header>{dataHeader}</Header>");
                    //Copiar nodos hijos
                    var nuevaCabeceraNode = nuevaCabecera.SelectSingleNode("Header");
                    if (nuevaCabeceraNode != null)
                    {
                        // Nodes from another XmlDocument must be imported before they can be
                        // appended. They go after any header children that are already there.
                        foreach (XmlNode node in nuevaCabeceraNode.ChildNodes)
                        {
                            // Importar el nodo en el documento destino
                            XmlNode importedNode = xmlDocument.ImportNode(node, true);
                            // Agregar el nodo importado al documento destino
                            headerNode.AppendChild(importedNode);
                        }
                    }
                }

                //Convertir el documento XML en un [string]
                xmlDocumentString = MessageUtils.XmlDocumentToString(xmlDocument);

                //Finalmente convertir el [string] en mensaje y añadir nuevo mensaje desencriptado
                reply = MessageUtils.CreateMessageFromString(reply.Version, xmlDocumentString);

            }
        }
        
        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            // Excluded actions are matched exactly and sent unchanged with no correlation state.
            if (excludedActions.Contains(request.Headers.Action)) return null;
            //1.- Parsear el mensaje y extraer los parametros del API Service para obtener llaves de cifrado
            //1.1.-Crear copia del archivo en temp
            // Every later step works on this file copy, not on the Message.
            string path = MessageUtils.MessageToFile(request);
            string requestImagesPath = string.Empty;
            string requestImagesCompressPath = string.Empty;
            EncryptKeys keys;

            //Retornar ruta temporal con cabeza del mensaje ya cifrada para se incorporada al mensaje de petición un paso después 
            var requestTempPath = MessageUtils.GetTempFilePathWithExtension(string.Empty);

            //1.2.-Extraer parametros
            AjaxResponse responseParams = RetrieveParameters(path);

            //2.- Generar llave de cifrado AES
            if (responseParams.Success)
            {
                //Apartir de este punto se realiza el cifrado de la cabecera
                var parameters = JsonConvert.DeserializeAnonymousType(Convert.ToString(responseParams.ReturnedObject), new
                {
                    info = new
                    {
                        Public = string.Empty,
                        Pair = string.Empty
                    },
                    comp = string.Empty
                });
                //Crear llaves de cifrado
                keys = new EncryptKeys();
                keys.PublicKey = parameters.info.Public;
                keys.PairKey = parameters.info.Pair;
                keys.Complement = parameters.comp;
            }
            else
            {
                //Eliminar archivo
                MessageUtils.DeleteFile(path);
                // The temp copy is removed before throwing. The message text is the one assembled
                // by RetrieveParameters.
                throw new Exception(responseParams.Mensaje);
            }

            //3.- Generar copia del archivo original que no incluya las imagenes y guardarlo como temporal
            MessageUtils.ExtractFileImagesOfMessageFileInClient(path, ref requestImagesPath, ref requestImagesCompressPath);

            //4.- Cifrar cabecera del mensaje
            var encryptedClientHeader = MessageUtils.EncriptHeader(MessageUtils.GetOuterXMLFromElementInMessageFile(path, "s:Header"), keys);

            //5.- Incorporar parametros de seguridad a la copia temporal eliminando las imagenes en caso de existir y guardarla como temporal
            MessageUtils.CreaRequestToFileInClient(requestTempPath, encryptedClientHeader, requestImagesCompressPath);

            //6.- Crear mensaje para envio y añadir nuevo mensaje cifrado
            request = MessageUtils.CreateMessageFromFileXML(request.Version, requestTempPath);

            HttpRequestMessageProperty httpRequestMessageProperty = new HttpRequestMessageProperty();
            httpRequestMessageProperty.Headers.Add("Encrypted", "1");
            // requestTempPath is not deleted below. AfterReceiveReply deletes the file named by
            // the RequestClientID reply header.
            httpRequestMessageProperty.Headers.Add("RequestClientID", Path.GetFileName(requestTempPath)); //Identificador de la petición y nombre del archivo de petición temporal
            request.Properties.Add(HttpRequestMessageProperty.Name, httpRequestMessageProperty);

            //Eliminar temporales
            MessageUtils.DeleteFile(path);
            // These paths are filled by ExtractFileImagesOfMessageFileInClient above.
            MessageUtils.DeleteFile(requestImagesPath);
            MessageUtils.DeleteFile(requestImagesCompressPath);

            //Las llaves de esta petición son el estado de correlación con el que se descifra su respuesta
            return keys;
        }

        private AjaxResponse RetrieveParameters(string pathMessage)
        {
            AjaxResponse responseAjax = new AjaxResponse();
            responseAjax.Mensaje = "Parámetros de petición incorrectos"; //Mensaje de respuesta por defecto.
            string error = "";
            string cliente = null;
            string confApi = null;
            string clienteInputValue = Environment.MachineName;
            var dictionaryXml = MessageUtils.GetOuterXMLFromElementInMessageFile(pathMessage, "h:dictionary");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(dictionaryXml);
            XmlNodeList keyNodes = doc.SelectNodes("//*[local-name()='Key']");
            // The entry whose Key text is exactly "Cliente" wins if it appears first. Its value is
            // the last child of the same entry.
            XmlNode keyNodo = keyNodes.Cast<XmlNode>().FirstOrDefault(n => n.InnerText == "Cliente");
            if (keyNodo == null)
            {
                responseAjax.Mensaje = $"{responseAjax.Mensaje}, No se encontró el parámetro [Cliente]";
                return responseAjax;
            }
            XmlNode clienteNodo = keyNodo.ParentNode;
            cliente = clienteNodo.LastChild.InnerText;
            //Remover hijo de documento
            doc.FirstChild.RemoveChild(clienteNodo);
            //Valor de key de parametro confApi
            keyNodo = keyNodes.Cast<XmlNode>().FirstOrDefault(n => n.InnerText == "ParametrosSeg");
            if (keyNodo == null)
            {
                responseAjax.Mensaje = $"{responseAjax.Mensaje}, No se encontró el parámetro [ParametrosSeg]";
                return responseAjax;
            }
            XmlNode parametrosSegNodo = keyNodo.ParentNode;
            confApi = parametrosSegNodo.LastChild.InnerText;
            //Remover hijo de documento
            doc.FirstChild.RemoveChild(parametrosSegNodo);
            //Convertir el documento XML en un [string] de nuevo sin los parámetros de seguridad
            var newDictionaryXml = doc.FirstChild.InnerXml;
            //Cambiar xml en archivo
            MessageUtils.ChangeInnerXMLElementInMessageFile(pathMessage, "h:dictionary", newDictionaryXml);

            if (string.IsNullOrEmpty(confApi))
            {
                responseAjax.Mensaje = $"{responseAjax.Mensaje}, El valor del parámetro [ParametrosSeg] esta vacío";
                return responseAjax;
            }
            // The request must name this machine; the value is compared with
            // Environment.MachineName, case-sensitive.
            if (cliente != clienteInputValue)
            {
                responseAjax.Mensaje = $"{responseAjax.Mensaje}, El valor del parámetro [Cliente] no corresponde";
                return responseAjax;
            }

            // Only the decryption steps are guarded. A failure while loading the dictionary above
            // goes straight to the caller.
            try
            {
                //Descifrar parámetros
                AES aesDigipro = new AES();
                var confApiJson = JsonConvert.DeserializeAnonymousType(confApi, new
                {
                    Info = "",
                    Complemento = ""
                });
                //Obtener información
                byte[] infoByte = System.Convert.FromBase64String(confApiJson.Info);
                // The AES key and IV are cut from Complemento, so it needs at least 48 characters
                // (16 + 32). A shorter value throws inside the try and is reported as a failed
                // response.
                byte[] infoDecrypt = aesDigipro.Decrypt(infoByte, confApiJson.Complemento.Substring(16, 32), confApiJson.Complemento.Substring(5, 16), ref error);
                //Validar si no existe error
                if (!string.IsNullOrEmpty(error))
                {
                    responseAjax.Mensaje = $"{responseAjax.Mensaje}, Error al descifrar el parámetro [Info]";
                    return responseAjax;
                }
                //Cambiar el JSONString por JSONObject
                var infoJson = JsonConvert.DeserializeAnonymousType(Encoding.ASCII.GetString(infoDecrypt), new
                {
                    Public = "",
                    Pair = ""
                });
                //Desencriptar complemento
                byte[] compByte = System.Convert.FromBase64String(confApiJson.Complemento);
                // The same Complemento string, read as base64, is the ciphertext here. It is
                // decrypted with the Public and Pair keys taken from Info.
                byte[] compDecrypt = aesDigipro.Decrypt(compByte, infoJson.Public, infoJson.Pair, ref error);
                //Validar si no existe error
                if (!string.IsNullOrEmpty(error))
                {
                    responseAjax.Mensaje = $"{responseAjax.Mensaje}, Error al descifrar el parámetro [Complemento]";
                    return responseAjax;
                }
                //Asignar response de parámetros discifrados
                string comp = Encoding.ASCII.GetString(compDecrypt);
                // This shape (info.Public, info.Pair, comp) must match the anonymous type read in
                // BeforeSendRequest. A renamed property arrives there as null.
                responseAjax.ReturnedObject = JsonConvert.SerializeObject(new
                {
                    info = infoJson,
                    comp = comp
                });
                //Asignar resultado correcto.
                responseAjax.Success = true;
                responseAjax.Mensaje = null;
                //Retornar responseAjax
                return responseAjax;
            }
            catch (Exception e)
            {
                // Bad base64, an out-of-range Substring or bad JSON all end here as a failed
                // response. BeforeSendRequest then throws with this text.
                responseAjax.Mensaje = $"{responseAjax.Mensaje}, Error: {e.Message}";
                return responseAjax;
            }
        }
    }
}
