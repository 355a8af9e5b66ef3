/*
 * Wraps a stored response string as an outgoing message without a SOAP envelope, so the string is
 * sent as the raw HTTP body. The constructor attaches a 200 OK response property and the caller's
 * body-format property, and the string is only parsed when the body is written.
 */
using static Obvetro.Workflow.AppService.MsgCache;
using System;
using System.IO;
using System.Net;
using System.ServiceModel.Channels;
using System.Xml;
using System.ServiceModel.Web;

namespace MelreTix.Service.Behaviors.CacheMsgBehaviors {
    public class CacheMessage : Message {
        MessageHeaders headers;
        MessageProperties properties;
        MessageVersion version;
        string _messageBody;


        public CacheMessage(HttpStatusCode statusCode, WebBodyFormatMessageProperty formatProp, string messageBody) {
            this.version = MessageVersion.None;
            this.headers = new MessageHeaders(this.version);
            this.properties = new MessageProperties();

            _messageBody = messageBody;

            HttpResponseMessageProperty httpResponse = new HttpResponseMessageProperty();
            httpResponse.StatusCode = HttpStatusCode.OK;
            this.Properties[HttpResponseMessageProperty.Name] = httpResponse;
            this.Properties["WebBodyFormatMessageProperty"] = formatProp;
            
        }


        public override MessageHeaders Headers {
            get { return this.headers; }
        }


        /// <summary>
        /// Parses the stored string as XML on each write and copies every node, with defaults, into
        /// the writer; text that isn't well-formed XML fails here with an XmlException, not in the
        /// constructor.
        /// </summary>
        protected override void OnWriteBodyContents(XmlDictionaryWriter writer) {
            using (StringReader sr = new StringReader(_messageBody)) {
                using (XmlReader rdr = XmlReader.Create(sr)) {
                    writer.WriteNode(rdr, true);
                }
            }
        }


        public override MessageProperties Properties {
            get { return this.properties; }
        }


        public override MessageVersion Version {
            get { return this.version; }
        }

    }
}
