using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;

namespace WCFClientSecure
{
    /// <summary>
    /// Helpers that move SOAP messages between Message objects, strings and temp files. The base64
    /// "Archivo" payload is always copied in 40 KB chunks (40 * 1024 = 40960 bytes), so large files
    /// are never held whole in memory.
    /// </summary>
    public static class MessageUtils
    {
        /// <summary>
        /// Convierte Message en un string
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static string MessageToString(ref Message message)
        {
            // Clonamos por que se debe cerrar el Message para poder leer el stream de la respuesta
            MessageBuffer buffer = message.CreateBufferedCopy(Int32.MaxValue);

            // se crear un Message a partir de la copia en el buffer
            // esto Asigna la nueva instancia en la referencia para dejarla en memoria y no se cierre
            // y no se cierre el message original
            message = buffer.CreateMessage();

            using (MemoryStream ms = new MemoryStream())
            {
                // configuracion del escritor del XML
                XmlWriterSettings settingsMsg = new XmlWriterSettings();
                // Without a declaration the output starts with '<', unless the writer emits a byte
                // order mark first.
                settingsMsg.OmitXmlDeclaration = true;
                settingsMsg.Indent = true;
                settingsMsg.CloseOutput = true;

                // creando el escritor del XML a la memoria
                XmlWriter writerXmlMsg = XmlWriter.Create(ms, settingsMsg);

                // escribiendo el stream de la respuesta en el XML
                buffer.CreateMessage().WriteMessage(writerXmlMsg);
                // The writer buffers, so without this flush ToArray could return a truncated
                // document.
                writerXmlMsg.Flush();

                // La posicion debe asignarse a cero antes de que se lean las propiedades.Position o CanSeek del MemoryStream.
                ms.Position = 0;

                // cerramos el buffer, ya no se usa
                buffer.Close();

                // A leading byte of 60 ('<') means there is no preamble, so everything is decoded.
                // Otherwise the first three bytes are taken as the UTF-8 byte order mark the
                // writer emitted and are dropped.
                byte[] messageBytes = ms.ToArray();
                if (messageBytes[0] == 60) return UTF8Encoding.UTF8.GetString(messageBytes, 0, messageBytes.Length);
                else return UTF8Encoding.UTF8.GetString(messageBytes, 3, messageBytes.Length - 3);
            }
        }

        //Create XmlReader from string XML
        public static XmlReader XmlReaderFromString(string xml)
        {
            // memoria stream del xml
            MemoryStream ms = new MemoryStream();

            // escribir el xml en el memstream
            StreamWriter sw = new StreamWriter(ms);
            // StreamWriter(Stream) encodes as UTF-8 without a byte order mark.
            sw.Write(xml);
            // Flush pushes the bytes into ms before rewinding. The writer is not disposed, so ms
            // stays open for the returned reader.
            sw.Flush();

            // asignacion de la posicion del memstream
            ms.Position = 0;

            // creo XML reader
            return XmlReader.Create(ms);
        }


        /// <summary>
        /// Retunrs a new message from string xml
        /// </summary>
        /// <param name="xml">XML String</param>
        /// <param name="messageVersion">Message Version Current</param>
        /// <returns></returns>
        public static Message CreateMessageFromString(MessageVersion messageVersion, string xml)
        {
            // The reader owns the MemoryStream; closing the message releases it.
            XmlReader xmlReader = XmlReaderFromString(xml);
            // maxSizeOfHeaders of Int32.MaxValue keeps large headers from being rejected.
            return Message.CreateMessage(xmlReader, Int32.MaxValue, messageVersion);
        }

        /// <summary>
        /// Create XML File from Message
        /// </summary>
        /// <returns>path XML File</returns>
        public static string MessageToFile(Message message)
        {
            // The file name is a GUID, so repeated calls never overwrite each other. The caller
            // owns the file and must delete it.
            string pathFile = GetTempFilePathWithExtension(".xml");
            using (FileStream fs = new FileStream(pathFile, FileMode.Create))
            {
                // configuracion del escritor del XML
                XmlWriterSettings settingsMsg = new XmlWriterSettings();
                settingsMsg.OmitXmlDeclaration = true;
                settingsMsg.Indent = true;
                settingsMsg.CloseOutput = true;

                // creando el escritor del XML al archivo
                XmlWriter writerXmlMsg = XmlWriter.Create(fs, settingsMsg);

                // escribiendo el stream de la respuesta en el XML
                message.WriteMessage(writerXmlMsg);
                // Flush runs before the using disposes fs; unflushed writer content would
                // otherwise be lost.
                writerXmlMsg.Flush();
            }
            // The message has been read and cannot be written again.
            return pathFile;
        }

        /// <summary>
        /// Create XMl Reader from xml file.
        /// </summary>
        /// <param name="rutaArchivo">Path file xml</param>
        /// <returns></returns>
        public static XmlReader XmlReaderFromFileXML(string rutaArchivo)
        {
            // The stream is not disposed here. CloseInput ties it to the reader, so the file stays
            // open and locked until the reader, or the message built on it, is closed.
            FileStream fs = new FileStream(rutaArchivo, FileMode.Open);
            fs.Position = 0;
            XmlReaderSettings settings = new XmlReaderSettings();
            // Without this, closing the reader would leave the file handle open.
            settings.CloseInput = true; //Close to finish with xml
            return XmlReader.Create(fs, settings);
        }

        /// <summary>
        /// Retunrs a new message from file xml
        /// </summary>
        /// <param name="rutaArchivo">XML file path</param>
        /// <param name="messageVersion">Message Version Current</param>
        /// <returns></returns>
        public static Message CreateMessageFromFileXML(MessageVersion messageVersion, string rutaArchivo)
        {
            XmlReader xmlReader = XmlReaderFromFileXML(rutaArchivo);
            // Close the returned message to release the file.
            return Message.CreateMessage(xmlReader, Int32.MaxValue, messageVersion);
        }

        /// <summary>
        /// Convert XmlDocument to String
        /// </summary>
        /// <param name="xmlDocument"></param>
        /// <returns></returns>
        public static string XmlDocumentToString(XmlDocument xmlDocument)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            // A StringWriter is UTF-16, so a declaration would claim utf-16 for text that may
            // later be sent as UTF-8.
            settings.OmitXmlDeclaration = true;
            settings.Indent = true;
            settings.CloseOutput = true;

            StringWriter sw = new StringWriter(new StringBuilder());
            XmlWriter xmlWriter = XmlWriter.Create(sw, settings);

            xmlDocument.Save(xmlWriter);
            return sw.ToString();
        }

        /// <summary>
        /// Extract elemente xml archivo en cliente
        /// </summary>
        /// <param name="pathMessageFileXML"></param>
        /// <param name="pathFileImages"></param>
        public static void ExtractFileImagesOfMessageFileInClient(string pathMessageFileXML, ref string pathFileImages, ref string pathFileImagesCompress)
        {
            // Only the first "Archivo" element is used. If there is none, both paths are still
            // assigned but no files are created.
            using (FileStream fs = new FileStream(pathMessageFileXML, FileMode.Open))
            {
                fs.Position = 0;
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.CloseInput = true; //Close to finish with xml

                XmlDictionaryReader xmlReader = XmlDictionaryReader.CreateDictionaryReader(XmlReader.Create(fs, settings));
                bool archivoEncontrado = false;
                // Both paths are assigned before the search, so the ref outputs are set even when
                // nothing is found.
                pathFileImages = GetTempFilePathWithExtension(".tmp");
                // The content is a gzip stream, not a zip archive, despite the extension.
                pathFileImagesCompress = GetTempFilePathWithExtension(".zip");

                while (xmlReader.Read() && archivoEncontrado == false)
                {
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        xmlReader.MoveToElement();
                        // The match is on the qualified name, so a prefixed element such as
                        // x:Archivo is not found.
                        if (xmlReader.Name == "Archivo")
                        {
                            var buffer = new byte[40 * 1024];
                            int count = 0;
                            // OpenWrite does not truncate. This only works because the path is a
                            // fresh GUID name with no existing file.
                            using (FileStream output = File.OpenWrite(pathFileImages))
                            {
                                using (BinaryWriter wb = new BinaryWriter(output))
                                {
                                    // Each call decodes the next chunk of base64 and returns 0 at
                                    // the end. The reader then sits past the end tag.
                                    while ((count = xmlReader.ReadElementContentAsBase64(buffer, 0, buffer.Length)) > 0)
                                    {
                                        wb.Write(buffer, 0, count);
                                    }
                                }
                            }


                            // The second pass gzips the decoded file. Disposing the GZipStream
                            // writes the gzip trailer, so the .zip file is complete only after the
                            // using ends.
                            using (Stream input = File.OpenRead(pathFileImages))
                            using (Stream output = File.Create(pathFileImagesCompress))
                            using (Stream compressionStream = new GZipStream(output, CompressionMode.Compress))
                            {
                                var bufferCompress = new byte[40 * 1024];
                                int read;
                                while ((read = input.Read(bufferCompress, 0, bufferCompress.Length)) > 0)
                                {
                                    compressionStream.Write(bufferCompress, 0, read);
                                }
                            }

                            archivoEncontrado = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Extract elemente xml archivo en servidor
        /// </summary>
        /// <param name="pathMessageFileXML"></param>
        /// <param name="pathFileImages"></param>
        public static void ExtractFileImagesOfMessageFileInServer(string pathMessageFileXML, ref string pathFileImages, ref string pathFileImagesUnCompress)
        {
            using (FileStream fs = new FileStream(pathMessageFileXML, FileMode.Open))
            {
                fs.Position = 0;
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.CloseInput = true; //Close to finish with xml

                XmlDictionaryReader xmlReader = XmlDictionaryReader.CreateDictionaryReader(XmlReader.Create(fs, settings));
                bool archivoEncontrado = false;
                // Both outputs are new .tmp files. The first holds the decoded bytes, which must
                // be gzip data.
                pathFileImages = GetTempFilePathWithExtension(".tmp");

                pathFileImagesUnCompress = GetTempFilePathWithExtension(".tmp");

                while (xmlReader.Read() && archivoEncontrado == false)
                {
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        xmlReader.MoveToElement();
                        if (xmlReader.Name == "Archivo")
                        {
                            var buffer = new byte[40 * 1024];
                            int count = 0;
                            using (FileStream output = File.OpenWrite(pathFileImages))
                            {
                                using (BinaryWriter wb = new BinaryWriter(output))
                                {
                                    while ((count = xmlReader.ReadElementContentAsBase64(buffer, 0, buffer.Length)) > 0)
                                    {
                                        wb.Write(buffer, 0, count);
                                    }
                                }
                            }

                            // If the decoded payload is not gzip data, GZipStream throws
                            // InvalidDataException and the uncompressed file is left partial.
                            using (Stream dStream = File.Create(pathFileImagesUnCompress))
                            using (Stream input = File.OpenRead(pathFileImages))
                            using (Stream compressStream = new GZipStream(input, CompressionMode.Decompress))
                            {
                                var buf = new byte[40 * 1024];
                                int read;
                                while ((read = compressStream.Read(buf, 0, buf.Length)) > 0)
                                {
                                    dStream.Write(buf, 0, read);
                                }
                            }
                            archivoEncontrado = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Extraer elemnto xml
        /// </summary>
        /// <param name="pathMessageFileXML">path fila message</param>
        /// <param name="nameElement">name element</param>
        /// <returns>xml element</returns>
        public static string GetOuterXMLFromElementInMessageFile(string pathMessageFileXML, string nameElement)
        {
            // An empty string is returned when no element with that qualified name exists.
            string soapMessage = string.Empty;
            using (FileStream fs = new FileStream(pathMessageFileXML, FileMode.Open))
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.CloseInput = true; //Close to finish with xml

                XmlDictionaryReader xmlReader = XmlDictionaryReader.CreateDictionaryReader(XmlReader.Create(fs, settings));
                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        xmlReader.MoveToElement();
                        if (xmlReader.Name == nameElement)
                        {
                            // The element is read with its tags and held whole in a string. On
                            // "Archivo" this loads the full payload into memory.
                            soapMessage = xmlReader.ReadOuterXml();
                            break;
                        }
                    }
                }
            }
            return soapMessage;
        }

        /// <summary>
        /// Extraer elemnto xml
        /// </summary>
        /// <param name="pathMessageFileXML">path fila message</param>
        /// <param name="nameElement">name element</param>
        /// <returns>xml element</returns>
        public static string GetInnerXMLFromElementInMessageFile(string pathMessageFileXML, string nameElement)
        {
            // An empty string is returned when nothing matches. A matching empty element also
            // yields an empty string.
            string soapMessage = string.Empty;
            using (FileStream fs = new FileStream(pathMessageFileXML, FileMode.Open))
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.CloseInput = true; //Close to finish with xml

                XmlDictionaryReader xmlReader = XmlDictionaryReader.CreateDictionaryReader(XmlReader.Create(fs, settings));
                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        xmlReader.MoveToElement();
                        if (xmlReader.Name == nameElement)
                        {
                            // Only the content is returned; the element's own tags are excluded.
                            soapMessage = xmlReader.ReadInnerXml();
                            break;
                        }
                    }
                }
            }
            return soapMessage;
        }

        /// <summary>
        /// Cambiar el valor de un elemento xml
        /// </summary>
        /// <param name="pathMessageFileXML">File path of the XML message</param>
        /// <param name="nameElement">Name of the element to be changed</param>
        /// <param name="value">New value for the element</param>
        public static void ChangeValueElementInMessageFile(string pathMessageFileXML, string nameElement, string value)
        {
            // Create the settings for the XML reader
            XmlReaderSettings settingReader = new XmlReaderSettings();
            // Closing the reader closes fsR.
            settingReader.CloseInput = true;

            // Create the settings for the XML writer
            XmlWriterSettings settingWriter = new XmlWriterSettings();
            settingWriter.Indent = true;
            settingWriter.OmitXmlDeclaration = true; // Avoid duplicating the XML declaration
            settingWriter.CloseOutput = true;

            // Get temporary path for the file to be created with the changes
            string pathTemp = GetTempFilePathWithExtension(".xml");

            // Read the original XML file
            using (FileStream fsR = new FileStream(pathMessageFileXML, FileMode.Open, FileAccess.Read, FileShare.Write))
            {
                fsR.Position = 0; // Reset position in case it has changed
                XmlDictionaryReader xmlReader = XmlDictionaryReader.CreateDictionaryReader(XmlReader.Create(fsR, settingReader));

                // Open a stream to write the modified file
                using (FileStream fsW = new FileStream(pathTemp, FileMode.Append, FileAccess.Write))
                {
                    // The temp file is new and empty, so position 0 is also the append point. In
                    // Append mode, seeking before the existing end throws.
                    fsW.Position = 0; // Start writing from the beginning
                    XmlWriter writerXmlMsg = XmlWriter.Create(fsW, settingWriter);

                    // Iterate through the XML nodes
                    while (xmlReader.Read())
                    {
                        xmlReader.MoveToElement();
                        switch (xmlReader.NodeType)
                        {
                            // s:Body gets a null namespace so the writer resolves the "s" prefix
                            // from the Envelope instead of declaring it again.
                            case XmlNodeType.Element:
                                // Start writing an element
                                writerXmlMsg.WriteStartElement(xmlReader.Prefix, xmlReader.LocalName, xmlReader.Name == "s:Body" ? null : xmlReader.NamespaceURI);
                                // The true argument also copies default attributes from a schema
                                // or DTD.
                                writerXmlMsg.WriteAttributes(xmlReader, true);

                                // Process the "Archivo" element
                                if (xmlReader.Name == "Archivo")
                                {
                                    // The payload is streamed as decoded chunks instead of going
                                    // through the Text case.
                                    byte[] buffer = new byte[40 * 1024];
                                    int count = 0;
                                    while ((count = xmlReader.ReadElementContentAsBase64(buffer, 0, buffer.Length)) > 0)
                                    {
                                        writerXmlMsg.WriteBase64(buffer, 0, count);
                                    }
                                }

                                // Change the value if the name matches
                                if (xmlReader.Name == nameElement)
                                {
                                    // The new value is written as escaped text, never as markup.
                                    writerXmlMsg.WriteString(value);
                                    writerXmlMsg.WriteEndElement(); // Close the element
                                    // Skip moves past the original end tag, so the EndElement case
                                    // does not close this element a second time.
                                    xmlReader.Skip(); // Skip the internal content of the element
                                }

                                // If the element is empty, close it
                                if (xmlReader.IsEmptyElement)
                                {
                                    writerXmlMsg.WriteEndElement();
                                }
                                break;
                            // Only the node types listed are copied. Comments, CDATA and
                            // non-significant whitespace are dropped, and Indent re-lays the
                            // whitespace.
                            case XmlNodeType.Text:
                                writerXmlMsg.WriteString(xmlReader.Value);
                                break;
                            case XmlNodeType.EndElement:
                                writerXmlMsg.WriteFullEndElement();
                                break;
                            case XmlNodeType.ProcessingInstruction:
                            case XmlNodeType.XmlDeclaration:
                                writerXmlMsg.WriteProcessingInstruction(xmlReader.Name, xmlReader.Value);
                                break;
                            case XmlNodeType.SignificantWhitespace:
                                writerXmlMsg.WriteWhitespace(xmlReader.Value);
                                break;
                        }
                    }

                    // Finish writing the XML and save the changes
                    writerXmlMsg.WriteEndElement();
                    // After both streams close, RenameFile copies the temp file over the original
                    // and deletes the temp.
                    writerXmlMsg.Flush();
                }
            }

            // Rename the file with the definitive path
            RenameFile(pathTemp, pathMessageFileXML);
        }

        /// <summary>
        /// Change the InnerXml value of an XML element in a message file
        /// </summary>
        /// <param name="pathMessageFileXML">Path of the XML message file</param>
        /// <param name="nameElement">Name of the element to be changed</param>
        /// <param name="xmlContent">New InnerXml content for the element</param>
        public static void ChangeInnerXMLElementInMessageFile(string pathMessageFileXML, string nameElement, string xmlContent)
        {
            // Configure the XML reader
            XmlReaderSettings settingReader = new XmlReaderSettings();
            // Closing the reader closes fsR.
            settingReader.CloseInput = true; // Close the stream after reading

            // Configure the XML writer
            XmlWriterSettings settingWriter = new XmlWriterSettings();
            settingWriter.Indent = true;
            settingWriter.OmitXmlDeclaration = true; // Don't add the XML declaration
            settingWriter.CloseOutput = true;

            // Get a temporary file path for the modified content
            string pathTemp = GetTempFilePathWithExtension(".xml");

            // Read the original XML file
            using (FileStream fsR = new FileStream(pathMessageFileXML, FileMode.Open, FileAccess.Read, FileShare.Write))
            {
                fsR.Position = 0; // Reset position in case it was changed
                XmlDictionaryReader xmlReader = XmlDictionaryReader.CreateDictionaryReader(XmlReader.Create(fsR, settingReader));

                // Open a stream to write the modified file
                using (FileStream fsW = new FileStream(pathTemp, FileMode.Append, FileAccess.Write))
                {
                    // The temp file is new and empty, so position 0 is already the append point.
                    fsW.Position = 0; // Start writing from the start of the file
                    XmlWriter writerXmlMsg = XmlWriter.Create(fsW, settingWriter);

                    // Iterate over the XML nodes
                    while (xmlReader.Read())
                    {
                        xmlReader.MoveToElement();
                        switch (xmlReader.NodeType)
                        {
                            case XmlNodeType.Element:
                                // Write element start
                                writerXmlMsg.WriteStartElement(
                                    xmlReader.Prefix,
                                    xmlReader.LocalName,
                                    xmlReader.Name == "s:Body" ? null : xmlReader.NamespaceURI // Avoid duplicating the namespace in s:Body
                                );
                                writerXmlMsg.WriteAttributes(xmlReader, true);

                                // If this is the element "Archivo", its content is read in Base64
                                if (xmlReader.Name == "Archivo")
                                {
                                    var buffer = new byte[40 * 1024];
                                    int count = 0;
                                    while ((count = xmlReader.ReadElementContentAsBase64(buffer, 0, buffer.Length)) > 0)
                                    {
                                        writerXmlMsg.WriteBase64(buffer, 0, count);
                                    }
                                }

                                // If this is the element to be changed, write the new InnerXml content
                                if (xmlReader.Name == nameElement)
                                {
                                    // An empty fragment makes AddChildElements return without
                                    // writing, so the element is closed here and left empty.
                                    if (string.IsNullOrEmpty(xmlContent))
                                    {
                                        AddChildElements(writerXmlMsg, xmlContent);
                                        writerXmlMsg.WriteEndElement(); // Close the element
                                        xmlReader.Skip(); // Skip the original content of the element
                                    }
                                    else if (!string.IsNullOrEmpty(xmlContent))
                                    {
                                        // No WriteEndElement follows, because the end tag of
                                        // AddChildElements' wrapper root closes this element. The
                                        // fragment must be well-formed XML, or XmlException is
                                        // thrown.
                                        AddChildElements(writerXmlMsg, xmlContent);
                                        xmlReader.Skip(); // Skip the original content of the element
                                    }
                                }

                                // If the element is empty, close it
                                if (xmlReader.IsEmptyElement)
                                {
                                    writerXmlMsg.WriteEndElement();
                                }
                                break;

                            case XmlNodeType.Text:
                                // If it is a text node, write it directly
                                writerXmlMsg.WriteString(xmlReader.Value);
                                break;

                            case XmlNodeType.EndElement:
                                // Close the element explicitly
                                writerXmlMsg.WriteFullEndElement();
                                break;

                            case XmlNodeType.ProcessingInstruction:
                            case XmlNodeType.XmlDeclaration:
                                // Write XML declarations or processing instructions
                                writerXmlMsg.WriteProcessingInstruction(xmlReader.Name, xmlReader.Value);
                                break;
                            case XmlNodeType.SignificantWhitespace:
                                // Write significant white spaces
                                writerXmlMsg.WriteWhitespace(xmlReader.Value);
                                break;
                        }
                    }

                    // Close the XML document and save the changes
                    writerXmlMsg.WriteEndElement();
                    writerXmlMsg.Flush();
                }
            }

            // Rename the generated file to the original path
            RenameFile(pathTemp, pathMessageFileXML);
        }

        /// <summary>
        /// Writes the elements, attributes and text of an XML fragment into the writer's current
        /// element. Comments, CDATA and whitespace are not copied.
        /// </summary>
        public static void AddChildElements(XmlWriter writer, string xmlContent)
        {
            // Null or empty input writes nothing, so the caller's element is not closed.
            if (string.IsNullOrEmpty(xmlContent))
            {
                return; // If there's no content, exit the function
            }

            bool isEmptyElement = false; // Initialize the variable

            // Load the provided XML into an XmlReader
            XmlReader innerReader = XmlReaderFromString($"<root>{xmlContent}</root>");
            // MoveToContent stops on the wrapper's start tag, and the first Read steps past it, so
            // <root> itself is never written.
            innerReader.MoveToContent(); // Move to the content of the XML fragment

            // Iterate through the child nodes
            while (innerReader.Read())
            {
                switch (innerReader.NodeType)
                {
                    case XmlNodeType.Element:
                        // Write the element's start
                        writer.WriteStartElement(innerReader.Prefix, innerReader.LocalName, innerReader.NamespaceURI);
                        // This is read before moving to the attributes, because IsEmptyElement is
                        // false on attribute nodes.
                        isEmptyElement = innerReader.IsEmptyElement; // Check if it's empty

                        // Copy the attributes of the element
                        if (innerReader.HasAttributes)
                        {
                            for (int i = 0; i < innerReader.AttributeCount; i++)
                            {
                                innerReader.MoveToAttribute(i);
                                writer.WriteAttributeString(innerReader.Prefix, innerReader.LocalName, innerReader.NamespaceURI, innerReader.Value);
                            }
                        }

                        // If it is empty, close it immediately
                        if (isEmptyElement)
                        {
                            writer.WriteEndElement();
                        }
                        break;

                    // The wrapper's own </root> also lands here and closes the writer's enclosing
                    // element. Callers rely on this and do not close it themselves.
                    case XmlNodeType.EndElement:
                        // If it's a closing tag, write the end of the element
                        writer.WriteEndElement();
                        break;

                    case XmlNodeType.Text:
                        // Allow text content inside an element
                        writer.WriteString(innerReader.Value);
                        break;
                }
            }
        }

        /// <summary>
        /// Encriptar el header de un mensaje
        /// </summary>
        /// <param name="headerXML">header xml a encriptar</param>
        /// <param name="keys">llaves de encriptación</param>
        /// <returns>headerXML encriptado</returns>
        public static string EncriptHeader(string headerXML, EncryptKeys keys)
        {
            // An empty string is returned when the input has no s:Header.
            string headerEncriptado = string.Empty;
            // Para trabajar en el DOM Parser
            XmlDocument xmlDom = new XmlDocument();

            // Añadir el manejador para recuperar el nombre del elemento que quieres
            XmlNamespaceManager xnm = new XmlNamespaceManager(xmlDom.NameTable);
            // These prefixes apply only to the XPath queries. The input must declare its own
            // namespaces, and nodes are matched by namespace URI, not by prefix.
            xnm.AddNamespace("h", "http://tempuri.org/");
            xnm.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            // The wrapper root lets the header be given as one or more sibling fragments.
            xmlDom.LoadXml(string.Format("<root>{0}</root>", headerXML));

            // obtener el nodo header
            XmlNode nodoHeader = xmlDom.SelectSingleNode("//s:Header", xnm);
            if (nodoHeader != null)
            {
                // Obtenemos la lista de elementos que estan dentro del <Header>
                XmlNodeList list = nodoHeader.SelectNodes("//s:Header/h:*", xnm);
                StringBuilder headerInnerXml = new StringBuilder();
                for (int i = 0; i < list.Count; i++)
                {
                    XmlNode item = list[i]; // Aqui obtenemos el Nodo (child de Header)
                    headerInnerXml.Append(item.OuterXml);
                }
                //encryptar el inner del heder 
                headerEncriptado = Security.Cryptography.Encrypt(keys.PublicKey, keys.PairKey, headerInnerXml.ToString());
                // For example, Complement "AB" and ciphertext "xyz" give "ABxyz".
                headerEncriptado = keys.Complement + headerEncriptado;
                headerInnerXml = null;
            }

            return headerEncriptado;
        }

        /// <summary>
        /// Writes a SOAP 1.1 request for IService/Subir. Metadata is written as escaped text, and
        /// the file at pathFileImages is embedded as base64 in Archivo. FileMode.Append adds to any
        /// existing content, so pass a new path.
        /// </summary>
        public static void CreaRequestToFileInClient(string pathMessageFile, string headerMetadata, string pathFileImages)
        {
            // Configuración del XML Writer
            using (FileStream fs = new FileStream(pathMessageFile, FileMode.Append))
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.OmitXmlDeclaration = true;
                settings.Indent = true;
                settings.CloseOutput = true;

                XmlWriter xmlWriter = XmlWriter.Create(fs, settings);
                // Escribir un documento XML
                xmlWriter.WriteStartElement("s", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
                // A null namespace makes the writer reuse the "s" declaration from Envelope.
                xmlWriter.WriteStartElement("s", "Header", null);
                // This declares the addressing-none URI as the default namespace on Action only.
                xmlWriter.WriteStartElement("Action", "http://schemas.microsoft.com/ws/2005/05/addressing/none");
                xmlWriter.WriteAttributeString("s", "mustUnderstand", null, "1");
                xmlWriter.WriteValue("http://tempuri.org/IService/Subir");
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("h", "Metadata", "http://tempuri.org/");
                // WriteValue escapes the string, so markup in headerMetadata stays text.
                xmlWriter.WriteValue(headerMetadata);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("s", "Body", null);
                xmlWriter.WriteStartElement("ArchivoRemoto", "http://tempuri.org/");
                // Without a namespace argument, Archivo takes the default tempuri namespace
                // declared on ArchivoRemoto.
                xmlWriter.WriteStartElement("Archivo");
                using (FileStream input = File.OpenRead(pathFileImages))
                {
                    int count;
                    var buffer = new byte[40 * 1024];
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Successive calls form one continuous base64 text, with no padding
                        // between chunks. The writer carries leftover bytes between calls, since
                        // 40960 is not a multiple of 3.
                        xmlWriter.WriteBase64(buffer, 0, count);
                    }

                }
                // These close Archivo, ArchivoRemoto, Body and Envelope, in that order.
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.Flush();
            }
        }

        public static void CreaRequestToFileInServer(string pathFileToCreate, string headerMetadata, string pathFileImages)
        {
            using (FileStream fs = new FileStream(pathFileToCreate, FileMode.Append))
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.OmitXmlDeclaration = true;
                settings.Indent = true;
                // Characters that are invalid in XML are written without an exception.
                settings.CheckCharacters = false;
                settings.CloseOutput = true;

                XmlWriter xmlWriter = XmlWriter.Create(fs, settings);
                // Escribir un documento XML
                xmlWriter.WriteStartElement("s", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
                xmlWriter.WriteStartElement("s", "Header", null);
                xmlWriter.WriteStartElement("Action", "http://schemas.microsoft.com/ws/2005/05/addressing/none");
                xmlWriter.WriteAttributeString("s", "mustUnderstand", null, "1");
                xmlWriter.WriteValue("http://tempuri.org/IService/Subir");
                xmlWriter.WriteEndElement();

                // Copiar los elementos del header metadata
                bool isEmpty = false;
                // Unlike the client version, headerMetadata is parsed as XML here, and its
                // elements are copied into the Header.
                XmlReader readerHeaderMetadata = XmlReaderFromString(string.Format("<header>{0}</header>", headerMetadata));
                // The wrapper start tag is passed over and never written.
                readerHeaderMetadata.MoveToContent(); // ubicar el reader en el inicio del archivo.
                while (readerHeaderMetadata.Read())
                {
                    switch (readerHeaderMetadata.NodeType)
                    {
                        case XmlNodeType.Element:
                            xmlWriter.WriteStartElement(readerHeaderMetadata.Prefix, readerHeaderMetadata.LocalName, readerHeaderMetadata.NamespaceURI);
                            isEmpty = readerHeaderMetadata.IsEmptyElement;
                            if (readerHeaderMetadata.HasAttributes)
                            {
                                for (int i = 0; i < readerHeaderMetadata.AttributeCount; i++)
                                {
                                    readerHeaderMetadata.MoveToAttribute(i);
                                    xmlWriter.WriteAttributeString(readerHeaderMetadata.Prefix, readerHeaderMetadata.LocalName, readerHeaderMetadata.NamespaceURI, readerHeaderMetadata.Value);
                                }
                            }
                            if (isEmpty)
                            {
                                xmlWriter.WriteEndElement();
                            }
                            break;
                        // The wrapper's end tag also arrives here and closes s:Header, so no
                        // explicit Header close follows.
                        case XmlNodeType.EndElement:
                            xmlWriter.WriteEndElement();
                            break;
                        case XmlNodeType.Text:
                            xmlWriter.WriteString(readerHeaderMetadata.Value);
                            break;
                    }
                }
                xmlWriter.WriteStartElement("s", "Body", null);
                xmlWriter.WriteStartElement("ArchivoRemoto", "http://tempuri.org/");
                xmlWriter.WriteStartElement("Archivo");
                using (FileStream input = File.OpenRead(pathFileImages))
                {
                    int count;
                    var buffer = new byte[40 * 1024];
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        xmlWriter.WriteBase64(buffer, 0, count);
                    }

                }
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.Flush();
            }
        }

        /// <summary>
        /// Create temp file path to use in the client
        /// </summary>
        /// <param name="extension"> extension</param>
        /// <returns></returns>
        public static string GetTempFilePathWithExtension(string extension)
        {
            // Only a path is returned; no file is created.
            var path = Path.GetTempPath();
            var fileName = Guid.NewGuid().ToString() + extension;
            return Path.Combine(path, fileName);
        }

        /// <summary>
        /// Delete file given in path.
        /// </summary>
        /// <param name="pathFile"></param>
        public static void DeleteFile(string pathFile)
        {
            // A missing file is a no-op, so callers may clean up paths that were never created.
            if (File.Exists(pathFile))
            {
                File.Delete(pathFile);
            }
        }

        /// <summary>
        /// Change path file .
        /// </summary>
        /// <param name="pathFileOld">Old File</param>
        /// <param name="pathFileNew">New File</param>
        public static void RenameFile(string pathFileOld, string pathFileNew)
        {
            // If the source is missing, nothing happens and the target is kept. Otherwise the
            // target is deleted first and is briefly absent until the copy ends.
            if (File.Exists(pathFileOld))
            {
                DeleteFile(pathFileNew);
                File.Copy(pathFileOld, pathFileNew, true);
                DeleteFile(pathFileOld);
            }
        }
    }
}
