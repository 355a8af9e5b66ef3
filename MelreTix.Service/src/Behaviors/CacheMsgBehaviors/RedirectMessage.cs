/*
 * Builds a body-less 302 Found reply whose Location header is the given URL, using no envelope
 * version so the status and header go out on the plain HTTP response.
 */
using System;
using System.ServiceModel.Channels;
using System.Xml;

namespace MelreTix.Service.Behaviors.CacheMsgBehaviors {
    /// <summary>
    /// Redirect message.
    /// </summary>
    public class RedirectMessage : Message {
        MessageHeaders headers;
        MessageProperties properties;
        MessageVersion version;


        public RedirectMessage(String redirectUrl) {
            version = MessageVersion.None;
            headers = new MessageHeaders(version);
            properties = new MessageProperties();


            HttpResponseMessageProperty httpResponse = new HttpResponseMessageProperty();
            httpResponse.StatusCode = System.Net.HttpStatusCode.Found;
            // The URL is placed in the header exactly as passed in, so a relative value stays
            // relative.
            httpResponse.Headers.Add("Location", redirectUrl);

            Properties[HttpResponseMessageProperty.Name] = httpResponse;
        }


        public override MessageHeaders Headers {
            get { return headers; }
        }


        /// <summary>
        /// Writes nothing: the status line and Location header make up the whole reply.
        /// </summary>
        protected override void OnWriteBodyContents(XmlDictionaryWriter writer) { }


        public override MessageProperties Properties {
            get { return properties; }
        }


        public override MessageVersion Version {
            get { return version; }
        }
    }
}
