/*
 * Byte helpers for gzip compression, file reads and writes, and XML serialization. Compress and
 * Decompress work on in-memory streams. The private CompressValue and DeCompressValue chain them
 * with UTF-8 and Base64 to turn a string into compact text and back. SerializeToBytes turns an
 * object into UTF-8 XML bytes using its runtime type, and DeserializeBytes or DeserializeStream
 * read such bytes back when given the same type.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Xml;
using System.Linq;

namespace Obvetro.Workflow.AppService
{
    public class IOUtils
    {
        public Byte[] Compress(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            // leaveOpen is true, so closing the gzip stream leaves output usable. Close is the
            // call that writes the final compressed block and the gzip footer, so output must be
            // read only after it.
            System.IO.Compression.GZipStream gzip =
              new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionMode.Compress, true);
            gzip.Write(data, 0, data.Length);
            gzip.Close();
            return output.ToArray();
        }

        public byte[] Decompress(byte[] data)
        {
            MemoryStream input = new MemoryStream();
            input.Write(data, 0, data.Length);
            // The data is copied into a fresh stream, so Position must be reset to 0; otherwise
            // the gzip reader would start at the end and read nothing.
            input.Position = 0;
            System.IO.Compression.GZipStream gzip =
              new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress, true);
            MemoryStream output = new MemoryStream();
            byte[] buff = new byte[64];
            int read = -1;
            // Reads in 64-byte chunks until Read returns 0, which marks the end of the
            // decompressed data.
            read = gzip.Read(buff, 0, buff.Length);
            while (read > 0)
            {
                output.Write(buff, 0, read);
                read = gzip.Read(buff, 0, buff.Length);
            }
            gzip.Close();
            return output.ToArray();
        }

        /// <summary>
        /// Round trip of UTF-8 bytes, then gzip, then Base64 text; DeCompressValue undoes the same
        /// steps in reverse order.
        /// </summary>
        string CompressValue(string val)
        {
            byte[] b = new UTF8Encoding().GetBytes(val);
            b = this.Compress(b);
            val = Convert.ToBase64String(b);
            return val;
        }
        string DeCompressValue(string val)
        {
            UTF8Encoding utf = new UTF8Encoding();
            byte[] param = Convert.FromBase64String(val);
            param = this.Decompress(param);
            val = utf.GetString(param);
            return val;
        }

        public void WriteBytesToFile(byte[] inputbytes, string path)
        {
            FileStream fs = new FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            fs.Write(inputbytes, 0, inputbytes.Length);
            fs.Close();
        }

        public byte[] ReadBytesFromFile(string path)
        {
            FileStream fs = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            byte[] databytes = new byte[fs.Length];
            fs.Read(databytes, 0, databytes.Length);
            fs.Close();
            return databytes;
        }

        public byte[] SerializeToBytes(object o)
        {
            MemoryStream output = new MemoryStream();
            // The serializer is built from the object's runtime type, so a derived instance is
            // written as itself; o must not be null.
            XmlSerializer localSerializer = new XmlSerializer(o.GetType());
            XmlTextWriter localWriter = new XmlTextWriter(output, UTF8Encoding.UTF8);
            localSerializer.Serialize(localWriter, o);

            localWriter.BaseStream.Position = 0;

            byte[] result = new byte[localWriter.BaseStream.Length];
            localWriter.BaseStream.Read(result, 0, result.Length);
            localWriter.Flush();
            localWriter.Close();

            return result;
        }

        public object DeserializeBytes(byte[] serializedbytes, Type type)
        {
            object result = null;
            MemoryStream theStream = new MemoryStream(serializedbytes);
            XmlSerializer localSerializer = new XmlSerializer(type);
            XmlTextReader localReader;
            localReader = new XmlTextReader(theStream, XmlNodeType.Document, null);
            // A null resolver keeps the reader from fetching DTDs or external resources named in
            // the document.
            localReader.XmlResolver = null;
            // Returns null, without throwing, when the root element is not what the serializer
            // expects for type.
            if (localSerializer.CanDeserialize(localReader))
            {
                result = localSerializer.Deserialize(localReader);
            }
            theStream.Close();
            return result;
        }

        public object DeserializeStream(Stream doc, Type type)
        {
            XmlTextReader localReader = new XmlTextReader(doc, XmlNodeType.Document, null);
            localReader.XmlResolver = null;
            XmlSerializer localSerializer = new XmlSerializer(type);
            if (localSerializer.CanDeserialize(localReader))
            {
                return localSerializer.Deserialize(localReader);
            }
            // Reached when CanDeserialize is false; this overload is passed "UTF-8" as its
            // encoding-style argument. The caller keeps ownership of doc, which is not closed
            // here.
            return localSerializer.Deserialize(localReader, "UTF-8");
        }
    }
}
