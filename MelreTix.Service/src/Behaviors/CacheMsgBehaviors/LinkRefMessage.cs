/*
 * Builds a reply whose body is written as nothing, carrying the response text instead in the
 * "iapi_override" property together with a content-type tag in "iapi_ctype". Inside a web request
 * the last path segment chooses both the tag and the outgoing Content-Type, and the entity body is
 * suppressed; outside one only the 200 OK response property is set.
 */
using static Obvetro.Workflow.AppService.MsgCache;
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Xml;

namespace MelreTix.Service.Behaviors.CacheMsgBehaviors {
    public class LinkRefMessage : Message {
        MessageHeaders headers;
        MessageProperties properties;
        MessageVersion version;
        string _messageBody;


        public LinkRefMessage(string messageBody) {
            version = MessageVersion.None;
            headers = new MessageHeaders(version);
            properties = new MessageProperties();

            _messageBody = messageBody;

            HttpResponseMessageProperty httpResponse = new HttpResponseMessageProperty();
            httpResponse.StatusCode = HttpStatusCode.OK;
            Properties[HttpResponseMessageProperty.Name] = httpResponse;

            if (WebOperationContext.Current != null) {
                Collection<string> segments = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RelativePathSegments;
                // Takes the final segment of the matched path, e.g. a path ending in
                // /orders/7/json gives "json"; at least one segment must be present for this
                // index.
                string lastSegment = segments[segments.Count - 1];

                Properties["iapi_override"] = messageBody;

                // The comparison is exact and case-sensitive: "json" and "jsonp" both give
                // application/json, while "JSON" falls through to text/html.
                if (lastSegment.Equals("json") || lastSegment.Equals("jsonp")) {
                    WebOperationContext.Current.OutgoingResponse.ContentType = "application/json";
                    Properties["iapi_ctype"] = "json";
                } else if (lastSegment.Equals("xml")) {
                    WebOperationContext.Current.OutgoingResponse.ContentType = "text/xml";
                    Properties["iapi_ctype"] = "xml";
                } else {
                    WebOperationContext.Current.OutgoingResponse.ContentType = "text/html";
                    Properties["iapi_ctype"] = "text";
                }

                WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = true;
            }
        }


        public override MessageHeaders Headers {
            get { return headers; }
        }


        protected override void OnWriteBodyContents(XmlDictionaryWriter writer) { }


        public override MessageProperties Properties {
            get { return properties; }
        }


        public override MessageVersion Version {
            get { return version; }
        }
    }
}
