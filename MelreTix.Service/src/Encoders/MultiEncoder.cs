/*
 * Wraps the framework's web message encoder so that one endpoint can read form-encoded bodies as
 * JSON and write replies in several shapes. On the read side, a url-encoded form body becomes a
 * flat JSON object of strings and is handed to the inner encoder as JSON; other bodies pass
 * through unchanged. On the write side, message properties set elsewhere steer the output: an
 * error or override object, an Html content tag, a stream or help-page message type, an OAuth
 * token string, a JSONP callback name or a script variable name each replace or wrap what the
 * inner encoder would write. Both write overloads end in the buffered WriteMessage, which builds
 * the body in a MemoryStream and copies it into a buffer from the buffer manager. The reported
 * content and media type are fields of the instance, so a value set by SetContentMedia holds for
 * all later calls.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;
using System.Web;
using MelreTix.Service.Contracts;
using MelreTix.Service.Core;

namespace MelreTix.Service.Encoders
{
    public class MultiEncoder : MessageEncoder
    {
        /// <summary>
        /// Inner web encoder that does the actual XML and JSON reading and writing; the methods
        /// below only prepare its input or rework its output.
        /// </summary>
        private MessageEncoder _encoder;
        /// <summary>
        /// Reported content and media type start as the inner encoder's values and change only
        /// through SetContentMedia, never per message.
        /// </summary>
        private string _contentType;
        private string _mediaType;

        public MultiEncoder()
        {
            WebMessageEncodingBindingElement webBindingElement = new WebMessageEncodingBindingElement();
            // The quotas are raised to int.MaxValue so long strings, large arrays and big reads in
            // request bodies are not rejected by the default reader limits.
            webBindingElement.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            webBindingElement.ReaderQuotas.MaxArrayLength = int.MaxValue;
            webBindingElement.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            _encoder = webBindingElement.CreateMessageEncoderFactory().Encoder;
            _contentType = _encoder.ContentType;
            _mediaType = _encoder.MediaType;
        }

        /// <summary>
        /// Every content type is accepted, so the channel never refuses a request at this point;
        /// whether the body can be read is left to ReadMessage and the inner encoder.
        /// </summary>
        public override bool IsContentTypeSupported(string contentType) { return true; }

        /// <summary>
        /// Changes only what ContentType and MediaType report; the inner encoder and the bodies it
        /// writes are unaffected.
        /// </summary>
        public void SetContentMedia(string contentType, string mediaType)
        {
            _contentType = contentType;
            _mediaType = mediaType;
        }

        public override string ContentType { get { return _contentType; } }

        public override string MediaType { get { return _mediaType; } }

        public override MessageVersion MessageVersion { get { return _encoder.MessageVersion; } }

        public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
        {
            ArraySegment<byte> tempBuffer;

            // The match is exact and case-sensitive, so a form type followed by a charset
            // parameter goes to the inner encoder unchanged.
            if (contentType.Equals("application/x-www-form-urlencoded"))
            {
                // The JSON buffer is taken from the same buffer manager, and the content type is
                // switched so the inner encoder parses the body as JSON.
                tempBuffer = ReformatMessage(buffer, bufferManager, contentType);
                contentType = "application/json";
            }
            else
            {
                tempBuffer = buffer;
            }

            return _encoder.ReadMessage(tempBuffer, bufferManager, contentType);
        }

        public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
        {
            // Mono's transport reads only through this overload: a form body becomes JSON here too,
            // and its text stays on the message for MessageContext.
            if (contentType == "application/x-www-form-urlencoded")
            {
                // The body is copied to memory first because it is needed twice: once converted to
                // JSON and once as raw form text.
                var form = new MemoryStream();
                stream.CopyTo(form);
                ArraySegment<byte> json = ReformatMessage(new ArraySegment<byte>(form.ToArray()), BufferManager.CreateBufferManager(0, int.MaxValue), contentType);
                Message message = _encoder.ReadMessage(new MemoryStream(json.Array, json.Offset, json.Count), maxSizeOfHeaders, "application/json");
                // The stored text is the form body exactly as received, still url-encoded, decoded
                // only from its UTF-8 bytes.
                message.Properties["iapi_form"] = Encoding.UTF8.GetString(form.ToArray());
                return message;
            }
            return _encoder.ReadMessage(stream, maxSizeOfHeaders, contentType);
        }

        /// <summary>
        /// Copies the built body into a buffer from the manager and leaves messageOffset bytes free
        /// in front of it. Example: a 10-byte body with offset 4 takes a buffer of at least 14
        /// bytes, copies the body to indexes 4 to 13 and returns the segment (buffer, 4, 10).
        /// </summary>
        private ArraySegment<byte> ReturnCustomizedMessage(MemoryStream messageStream, BufferManager bufferManager, int messageOffset)
        {
            var messageBytes = messageStream.ToArray();
            var totalLength = messageBytes.Length + messageOffset;
            // Mono's buffer manager fails on a size of 0 (the empty reply of a void operation).
            var buffer = totalLength == 0 ? new byte[0] : bufferManager.TakeBuffer(totalLength);
            Array.Copy(messageBytes, 0, buffer, messageOffset, messageBytes.Length);

            return new ArraySegment<byte>(buffer, messageOffset, messageBytes.Length);

        }

        /// <summary>
        /// Builds the reply in messageStream in three stages. First, special properties or message
        /// types may produce a body. Then a callback or a script variable may wrap it. Finally, if
        /// no stage marked the body as built, the inner encoder writes the message as usual.
        /// customMessageSent records whether any stage produced output, because only then is the
        /// default write skipped.
        /// </summary>
        public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
        {
           
            MemoryStream messageStream = new MemoryStream();            
            bool customMessageSent = false;

            //Add WebBodyFormatMessageProperty, if it isn't already there
            if (!message.Properties.ContainsKey("WebBodyFormatMessageProperty"))
            {
                //check for dynamic content 
                var contentType = ContentTypeMatcher.GetDynamicContentTypeFromUri(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.AbsolutePath);

                // The format is chosen from the request path, so this step needs
                // WebOperationContext.Current with a matched URI template. It runs only when the
                // operation has not already set a format property.
                message.Properties["WebBodyFormatMessageProperty"] = new WebBodyFormatMessageProperty(ContentTypeMatcher.GetFormatDynamicContentType(contentType));

                if (contentType == EndpointContentType.Html)
                {
                    // This Html tag is what the second stage checks before it unwraps the
                    // serialized string into raw markup.
                    message.Properties["iapi_ctype"] = contentType.ToString();
                }
            }

            //Get WebBodyFormatMessageProperty from the properties collection
            var prop = message.Properties["WebBodyFormatMessageProperty"] as WebBodyFormatMessageProperty;

            // An error object takes priority over an override object when both are present; either
            // one replaces the operation's own result.
            if (message.Properties.ContainsKey("iapi_error") || message.Properties.ContainsKey("iapi_override"))
            {
                var messageObj = message.Properties.ContainsKey("iapi_error") ? message.Properties["iapi_error"] : message.Properties["iapi_override"];

                // JSON is used when the format is Json or a non-null script variable is requested.
                // A Raw format without a variable gets plain text, and anything else is written as
                // XML by DataContractSerializer.
                if (prop.Format == WebContentFormat.Json || (message.Properties.ContainsKey("iapi_var") && message.Properties["iapi_var"] != null))
                {
                    var encoding = new UTF8Encoding();
                    var ser = new DataContractJsonSerializer(messageObj.GetType());
                    if (message.Properties.ContainsKey("iapi_var"))
                    {
                        // For a script variable the object must be a RestErrorObject. Only its
                        // message text is passed to the serializer, with newlines removed and each
                        // single quote turned into a double quote.
                        ser.WriteObject(messageStream, ((RestErrorObject)messageObj).errorMessage.Replace("\n", "").Replace("'", "\""));
                    }
                    else
                    {
                        ser.WriteObject(messageStream, messageObj);
                    }
                }
                else if (prop.Format == WebContentFormat.Raw)
                {
                    // Raw output is the error message's UTF-8 bytes with no serializer, so the
                    // object must be a RestErrorObject here as well.
                    byte[] bytes = Encoding.UTF8.GetBytes(((RestErrorObject)messageObj).errorMessage);
                    messageStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    var ser = new DataContractSerializer(messageObj.GetType());
                    ser.WriteObject(messageStream, messageObj);
                }

                customMessageSent = true;

            }
            else
            {

                // Html replies are unwrapped: the inner encoder writes the operation's string
                // result, that body is read back as a serialized string, and the plain text
                // replaces the stream. This depends on the written body being a serialized string,
                // such as an operation that returns its markup as a string.
                if (message.Properties.ContainsKey("iapi_ctype") && message.Properties["iapi_ctype"].ToString().Equals(EndpointContentType.Html.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    var serializer = new DataContractSerializer(typeof(string));
                    _encoder.WriteMessage(message, messageStream);
                    messageStream.Position = 0;
                    var htmlString = (string)serializer.ReadObject(messageStream);
                    var htmlBytes = Encoding.UTF8.GetBytes(htmlString);
                    // The new stream is left positioned at its end. That later makes the callback
                    // and variable stages wrap these bytes instead of calling the inner encoder
                    // again.
                    messageStream = new MemoryStream();
                    messageStream.Write(htmlBytes, 0, htmlBytes.Length);
                    customMessageSent = true;

                }
                else
                {
                    // Message types are recognised by runtime class name only; a streamed reply is
                    // written by the inner encoder directly into the stream.
                    if (message.GetType().Name.Equals("HttpStreamMessage"))
                    {
                        _encoder.WriteMessage(message, messageStream);
                        customMessageSent = true;
                    }
                    else if (message.GetType().Name.Equals("HttpTransferHelpPageMessage", StringComparison.OrdinalIgnoreCase))
                    {
                        // The help page is replaced by a 404 error object whose message is the
                        // help message's text. JSON is chosen when the format is Json or a
                        // callback or script variable will wrap it; otherwise XML is used.
                        var resterror = new RestErrorObject();
                        resterror.errorMessage = message.ToString();
                        resterror.statusCode = HttpStatusCode.NotFound;
                        if (prop.Format == WebContentFormat.Json || message.Properties.ContainsKey("callback") || message.Properties.ContainsKey("iapi_var"))
                        {
                            var encoding = new UTF8Encoding();
                            var ser = new DataContractJsonSerializer(typeof(RestErrorObject));
                            ser.WriteObject(messageStream, resterror);
                        }
                        else
                        {
                            var ser = new DataContractSerializer(typeof(RestErrorObject));
                            ser.WriteObject(messageStream, resterror);
                        }

                        customMessageSent = true;
                    }
                    else if (message.Properties.ContainsKey("iapi_oauth_token"))
                    {
                        // The token string is written as bare UTF-8 text, with no serializer or
                        // quoting.
                        var oauthToken = (string)message.Properties["iapi_oauth_token"];
                        var encoding = new UTF8Encoding();
                        var bytes = encoding.GetBytes(oauthToken);
                        messageStream.Write(bytes, 0, bytes.Length);
                        customMessageSent = true;

                    }
                }

            }

            // A JSONP callback wraps the body unless the format is Raw, and it takes precedence: a
            // script variable is applied only when no callback is set. Example: callback cb with
            // JSON body {"a":1} gives cb({"a":1});.
            if (message.Properties.ContainsKey("callback") && prop.Format != WebContentFormat.Raw)
            {
                var encoding = new UTF8Encoding();

                byte[] openingBytes = null, closingBytes = null, builderBytes = null;

                if (prop.Format == WebContentFormat.Xml)
                {
                    // For XML the markup is turned into a JavaScript string literal. The inner
                    // encoder writes the message, each double quote gets a backslash, and the
                    // result is wrapped in cb(" and "). Example: <r a="1"/> becomes cb("<r
                    // a=\"1\"/>");.
                    openingBytes = encoding.GetBytes(((string)message.Properties["callback"]) + "(\"");
                    closingBytes = encoding.GetBytes("\");");
                    _encoder.WriteMessage(message, messageStream);
                    messageStream = ReformatXmlStream(messageStream.ToArray());
                }
                else
                {
                    openingBytes = encoding.GetBytes(((string)message.Properties["callback"]) + "(");
                    closingBytes = encoding.GetBytes(");");
                }

                // Position 0 means no earlier step wrote anything, so the opening is written first
                // and the inner encoder writes the body after it. Otherwise the existing bytes are
                // copied out and written again after the opening.
                if (messageStream.Position == 0)
                {
                    messageStream.Write(openingBytes, 0, openingBytes.Length);
                    _encoder.WriteMessage(message, messageStream);
                }
                else
                {
                    builderBytes = messageStream.ToArray();
                    messageStream = new MemoryStream();
                    messageStream.Write(openingBytes, 0, openingBytes.Length);
                    messageStream.Write(builderBytes, 0, builderBytes.Length);
                }

                messageStream.Write(closingBytes, 0, closingBytes.Length);
                customMessageSent = true;
            }
            else if (message.Properties.ContainsKey("iapi_var"))
            {
                var encoding = new UTF8Encoding();

                // The property holds name|type, and a missing type means string, which puts single
                // quotes around the value. Example: v|string gives the opening v = ' and the
                // closing ';, while v|int gives v = and ;.
                var varValue = ((string)message.Properties["iapi_var"]).Split('|');
                var varName = varValue[0];
                var varType = varValue.Length > 1 ? varValue[1] : "string";

                var openingMessage = string.Format("{0} = {1}", varName, varType == "string" ? "'" : "");

                // Only one fixed variable name with the string type passes this test, since the
                // fixed text ends in a quote. Any other name, any non-string type and any reply
                // carrying an error get the opening Error: instead, while the closing stays as
                // computed. Example: v|int gives Error: followed by the body and ;.
                if (message.Properties.ContainsKey("iapi_error") || openingMessage.Replace(" ", "") != "Obvetro.returnData='")
                {
                    openingMessage = "Error: ";
                }

                var closingMessage = string.Format("{0};", varType == "string" ? "'" : "");

                var openingBytes = encoding.GetBytes(openingMessage);

                byte[] builderBytes;

                // This is the same prepend-or-wrap choice as for callbacks, keyed on whether
                // anything has been written yet.
                if (messageStream.Position == 0)
                {
                    messageStream.Write(openingBytes, 0, openingBytes.Length);
                    _encoder.WriteMessage(message, messageStream);
                }
                else
                {
                    builderBytes = messageStream.ToArray();
                    messageStream = new MemoryStream();
                    messageStream.Write(openingBytes, 0, openingBytes.Length);
                    messageStream.Write(builderBytes, 0, builderBytes.Length);
                }

                var closingBytes = encoding.GetBytes(closingMessage);
                messageStream.Write(closingBytes, 0, closingBytes.Length);

                customMessageSent = true;

            }
            
            // Ordinary replies reach this point when no stage above built a body.
            if (!customMessageSent)
            {
                // Mono's web encoder writes only to a stream (its buffered overload is not implemented).
                _encoder.WriteMessage(message, messageStream);
            }

            return ReturnCustomizedMessage(messageStream, bufferManager, messageOffset);

        }

        // Mono's HTTP transport calls only this overload, so it goes through the buffered one,
        // which holds the error bodies, callbacks, script variables and Html unwrapping.
        public override void WriteMessage(Message message, Stream stream)
        {
            // Mono appends the operation's outgoing properties after the formatter's own response property
            // and its transport reads only the first: the operation's headers (a streamed file's name and
            // type) are carried into that one.
            HttpResponseMessageProperty first = null;
            foreach (var p in message.Properties)
            {
                // Headers from later response properties overwrite same-named headers in the first
                // one, and the first property object is modified in place.
                if (p.Key == HttpResponseMessageProperty.Name && first == null)
                    first = (HttpResponseMessageProperty)p.Value;
                else if (p.Key == HttpResponseMessageProperty.Name)
                    foreach (string header in ((HttpResponseMessageProperty)p.Value).Headers)
                        first.Headers[header] = ((HttpResponseMessageProperty)p.Value).Headers[header];
            }

            // A fresh buffer manager and offset 0 are used because the bytes go straight to the
            // stream, so no space is reserved in front.
            BufferManager bufferManager = BufferManager.CreateBufferManager(0, int.MaxValue);
            ArraySegment<byte> bytes = WriteMessage(message, int.MaxValue, bufferManager, 0);
            stream.Write(bytes.Array, bytes.Offset, bytes.Count);

            // Mono's transport takes the content type from the response property, else from
            // ContentType (Xml): a Json body that has none there (an error body) names it.
            object property;
            if (message.Properties.TryGetValue("WebBodyFormatMessageProperty", out property) && ((WebBodyFormatMessageProperty)property).Format == WebContentFormat.Json)
            {
                var response = message.Properties.TryGetValue(HttpResponseMessageProperty.Name, out property) ? (HttpResponseMessageProperty)property : new HttpResponseMessageProperty();
                // An existing content type header is kept and only an empty one gets the JSON
                // default. A response property is created and stored when none exists.
                response.Headers[HttpResponseHeader.ContentType] = response.Headers[HttpResponseHeader.ContentType] ?? "application/json; charset=utf-8";
                message.Properties[HttpResponseMessageProperty.Name] = response;
            }
        }

        /// <summary>
        /// Turns a form-encoded or multipart body into a flat JSON object whose values are all
        /// strings, and returns it in a buffer from the manager at offset 0. ReadMessage passes
        /// only form bodies here. For any other content type nothing is written and the result is
        /// empty.
        /// </summary>
        public ArraySegment<byte> ReformatMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
        {
            var encoder = new MemoryStream();
            // StreamWriter over a stream encodes UTF-8 without a byte-order mark, so the JSON
            // starts directly with {.
            var writer = new StreamWriter(encoder);

            //Create a JSON object from the url-encoded string
            if (contentType.Equals("application/x-www-form-urlencoded"))
            {
                var lData = new byte[buffer.Count];
                Array.Copy(buffer.Array, buffer.Offset, lData, 0, buffer.Count);
                // ParseQueryString decodes each key and value and joins repeated keys with commas.
                // Example: a=1&a=2&b=hello+world gives {"a":"1,2","b":"hello world"}.
                var urlEncoded = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(lData));

                writer.Write("{");
                var count = 0;
                for (var i = 0; i < urlEncoded.Count; i++)
                {
                    // A piece without an equals sign has a null key and is skipped. count, not i,
                    // decides the comma, so skipped pieces leave no stray comma.
                    if (urlEncoded.AllKeys[i] != null)
                    {
                        if (count > 0) { writer.Write(","); }
                        writer.Write("\"{0}\":\"{1}\"", urlEncoded.AllKeys[i], urlEncoded[i]);
                        count++;
                    }
                }
                writer.Write("}");
                // Closing the writer flushes it; MemoryStream.ToArray below still works after the
                // stream is closed.
                writer.Close();
            }
            else if (contentType.StartsWith("multipart"))
            {
                // The boundary is the text after the first equals sign. Example:
                // multipart/form-data; boundary=XYZ gives XYZ.
                var boundary = contentType.Split('=')[1].Trim();

                //Wrap buffer in a memory stream
                var sourceStream = new MemoryStream(buffer.Array, buffer.Offset, buffer.Count);
                var reader = new BinaryReader(sourceStream);

                //Create a JSON object from the multipart data
                var boundaryBytes = Encoding.UTF8.GetBytes(boundary);
                var semiColon = Convert.ToByte(';');
                var doubleQuote = Convert.ToByte('"');
                var CR = Convert.ToByte('\r');
                var LF = Convert.ToByte('\n');

                var sourceSize = sourceStream.Length;

                //record the position of the little bit of discovery work
                long discoveryStreamPosition = 0;

                //move past the hyphen
                reader.ReadBytes(2);

                //Write initial bracket to memory stream
                var builder = new BinaryWriter(encoder);
                // BinaryWriter writes a char as its UTF-8 bytes, so { and the other punctuation
                // take one byte each. Name and value bytes below are copied one byte at a time,
                // unchanged.
                builder.Write('{');

                bool passedFirstValidBoundary = false;

                // Each pass expects the reader to sit just after a boundary's two leading hyphens,
                // where the boundary text itself starts.
                while (reader.BaseStream.Position < sourceSize - 2)
                {
                    bool readingPart = false;
                    discoveryStreamPosition = reader.BaseStream.Position;

                    //Read in the next set of bytes
                    var fragmentBytes = reader.ReadBytes(boundaryBytes.Length);

                    //Compare what we have to the boundary
                    readingPart = Encoding.UTF8.GetString(fragmentBytes).Equals(boundary);

                    if (readingPart)
                    {
                        //read chars until a double quote is found
                        var currentByte = reader.ReadByte();
                        // The first double quote after the boundary is taken as the opening quote
                        // of the part's name, as in name="title". After the final boundary no
                        // quote follows, so the scan runs to the end and no field is written.
                        while (currentByte != doubleQuote && reader.BaseStream.Position < sourceSize) { currentByte = reader.ReadByte(); }

                        if (reader.BaseStream.Position < sourceSize)
                        {
                            //Add comma separator
                            if (passedFirstValidBoundary) { builder.Write(','); }
                            else { passedFirstValidBoundary = true; }

                            builder.Write('"');

                            //Read the content-disposition name
                            currentByte = reader.ReadByte();
                            // Name bytes are copied up to the closing quote.
                            while (currentByte != doubleQuote && reader.BaseStream.Position < sourceSize)
                            {
                                builder.Write(currentByte);
                                currentByte = reader.ReadByte();
                            }

                            builder.Write('"');
                            builder.Write(':');
                            builder.Write('"');

                            // The four skipped bytes are taken as the CR LF CR LF that ends the
                            // part headers, so the value is expected to start right after the
                            // name's closing quote and that blank line.
                            reader.ReadBytes(4);
                            currentByte = reader.ReadByte();

                            // The value is copied until CR LF is followed by two hyphens and the
                            // boundary; that check reads ahead and then moves the reader back.
                            while (readingPart && (reader.BaseStream.Position < sourceSize))
                            {
                                builder.Write(currentByte);
                                currentByte = reader.ReadByte();
                                if (currentByte == CR)
                                {
                                    currentByte = reader.ReadByte();
                                    if (currentByte == LF)
                                    {
                                        discoveryStreamPosition = reader.BaseStream.Position;
                                        reader.ReadBytes(2);
                                        fragmentBytes = reader.ReadBytes(boundaryBytes.Length);
                                        if (Encoding.UTF8.GetString(fragmentBytes).Equals(boundary))
                                        {
                                            readingPart = false;
                                            // Discovery position plus 2 leaves the reader just
                                            // after the next boundary's hyphens, where the outer
                                            // loop expects it. The CR LF before the boundary is
                                            // not copied into the value.
                                            reader.BaseStream.Position = discoveryStreamPosition + 2;
                                        }
                                        else
                                        {
                                            reader.BaseStream.Position = discoveryStreamPosition - 1;
                                        }

                                    }
                                }
                                
                            }

                            builder.Write('"');
                        }
                    }

                    else
                    {
                        reader.BaseStream.Position = discoveryStreamPosition;
                    }
                }
                reader.Close();
                //close with bracket
                builder.Write('}');
                builder.Close();
            }

            // TakeBuffer may return a larger array than requested, so the segment's count, not the
            // array length, marks where the JSON ends.
            var resultByte = encoder.ToArray();
            var resultBuffer = bufferManager.TakeBuffer(resultByte.Length);

            //determine the length of the result
            var resultLength = resultByte.Length;

            //copy the result to the buffer array
            Array.Copy(resultByte, 0, resultBuffer, 0, resultLength);

            return new ArraySegment<byte>(resultBuffer, 0, resultLength);
        }

        /// <summary>
        /// Puts a backslash before each double quote so the XML can sit inside a double-quoted
        /// JavaScript string; every other byte is copied as is. The returned stream is positioned
        /// at its end, which sends WriteMessage's callback stage to its wrapping branch.
        /// </summary>
        private MemoryStream ReformatXmlStream(byte[] messageBytes)
        {
            var reformattedStream = new MemoryStream();
            var quote = Convert.ToByte('"');
            var backslash = Convert.ToByte('\\');

            foreach (byte b in messageBytes)
            {
                if (b == quote) { reformattedStream.WriteByte(backslash); }
                reformattedStream.WriteByte(b);
            }

            return reformattedStream;
        }

    }
}
