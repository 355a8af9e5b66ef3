/*
 * Reads a WCF message body as text by writing it into a memory stream through an XML writer and
 * reading the stream back. ReadRawEntityBody handles bodies written as a Binary element holding
 * base64 and decodes them to the raw text. Writing the body consumes the message, so it cannot be
 * read again afterwards.
 */
using System;
using System.IO;
using System.ServiceModel.Channels;
using System.Xml;

namespace MelreTix.Service.Core
{
    public static class HttpStreamReader
    { 
        public static string ReadRawEntityBody(Message message)
        {
            string body = string.Empty;

            Stream stream = new MemoryStream();
            XmlDictionaryWriter textWriter = System.Xml.XmlDictionaryWriter.CreateDictionaryWriter(XmlWriter.Create(stream));

            try
            {
                message.WriteBodyContents(textWriter);

                textWriter.Close();

                XmlDocument doc = new XmlDocument();
                // No resolver is set, so loading the document does not fetch external resources.
                doc.XmlResolver = null;
                body = HttpStreamReader.ReadContentsFromStream(stream, true);
                doc.LoadXml(body);

                // The XML is expected to have a Binary root element. Its base64 text is decoded
                // and read back with encoding detection.
                stream = new MemoryStream(Convert.FromBase64String(doc.SelectSingleNode("Binary").InnerText));

                body = HttpStreamReader.ReadContentsFromStream(stream, true);
            }
            finally
            {
                if (stream != null) stream.Close();
            }

            return body;
        }

        public static string ReadMessage(Message message)
        {
            string body = string.Empty;

            Stream stream = new MemoryStream();
            XmlDictionaryWriter textWriter = System.Xml.XmlDictionaryWriter.CreateDictionaryWriter(XmlWriter.Create(stream));

            try
            {
                message.WriteBodyContents(textWriter);
                textWriter.Close();
                body = HttpStreamReader.ReadContentsFromStream(stream, false);
            }
            finally
            {
                if (stream != null) stream.Close();
            }

            return body;
        }

        public static string ReadContentsFromStream(Stream stream, Boolean KeepOpen)
        {
            string contents;

            try
            {
                // The writer leaves the position at the end, so it is reset before reading. A
                // non-seekable stream is read from wherever it currently stands.
                if (stream.CanSeek)
                    stream.Position = 0;

                var textreader = new StreamReader(stream, true);

                contents = textreader.ReadToEnd();

                textreader.Close();
            }
            finally
            {
                if (KeepOpen == false)
                    stream.Close();
            }

            return contents;
        }
    }
}
