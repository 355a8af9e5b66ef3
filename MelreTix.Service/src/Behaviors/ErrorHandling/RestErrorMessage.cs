/*
 * Builds error replies that write no body and instead carry a RestErrorObject, holding the
 * message, status and description, in the "iapi_error" message property. Two main constructors
 * share one flow, taking the text either from a string or from an exception's Message, and two
 * shorter ones forward a RESTException's status and description. Inside a request that matched a
 * URI template, the request path picks the body format, and the outgoing response gets the status
 * and has its entity body suppressed; otherwise the status goes only on the message's HTTP
 * response property, and a 401 gets a referral to the token endpoint.
 */
using MelreTix.Service.Contracts;
using MelreTix.Service.Core;
using MelreTix.Service.Exceptions;
using System;
using System.Configuration;
using System.Net;
using System.ServiceModel.Channels;
using System.Xml;

namespace MelreTix.Service.Behaviors.ErrorHandling {
    /// <summary>
    /// Rest error message.
    /// </summary>
    public class RestErrorMessage : Message {

        private HttpStatusCode statusCode;
        /// <summary>
        /// Gets or sets the status code.
        /// </summary>
        /// <value>The status code.</value>
        public HttpStatusCode StatusCode {
            get {
                return this.statusCode;
            }
            set {
                this.statusCode = value;
            }
        }


        private String errorMessage;
        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        /// <value>The error message.</value>
        public String ErrorMessage {
            get {
                return this.errorMessage;
            }
            set {
                this.errorMessage = value;
            }
        }


        MessageHeaders headers;
        MessageProperties properties;
        MessageVersion version;


        /// <summary>
        /// Uses the exception's StatusDescription as both the error text and the description, with
        /// no context URL.
        /// </summary>
        public RestErrorMessage(RESTException restException)
            : this(restException.StatusCode, restException.StatusDescription, restException.StatusDescription, null) { }


        public RestErrorMessage(RESTException restException, String contextUrl)
            : this(restException.StatusCode, restException.StatusDescription, restException.StatusDescription, contextUrl) { }


        public RestErrorMessage(HttpStatusCode statusCode, String errorMessage, String statusDescription)
            : this(statusCode, errorMessage, statusDescription, null) { }


        /// <summary>
        /// Sets ErrorMessage, the error object and the response properties; the branch taken
        /// depends on whether a web context with a template match exists for the current call.
        /// </summary>
        public RestErrorMessage(HttpStatusCode statusCode, String errorMessage, String statusDescription, String contextUrl) {
            this.ErrorMessage = errorMessage;
            this.version = MessageVersion.None;

            this.headers = new MessageHeaders(this.version);
            this.properties = new MessageProperties();

            var restErrorObject = new RestErrorObject() {
                errorMessage = errorMessage,
                statusCode = statusCode,
                statusDescription = statusDescription,
            };

            // Xml is only a starting value; it is read solely inside the matched-request branch,
            // where the path result replaces it.
            EndpointContentType dynamicContentType = EndpointContentType.Xml;
            // On Mono an address that matches no operation has no UriTemplateMatch.
            if (System.ServiceModel.Web.WebOperationContext.Current != null && System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch != null) {
                // The same object is stored again after the branch; that later write is the one
                // the no-context branch relies on.
                this.Properties["iapi_error"] = restErrorObject;
                // The content type comes from the absolute request path and is then mapped to the
                // body-format property set on the message.
                dynamicContentType = ContentTypeMatcher.GetDynamicContentTypeFromUri(System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.AbsolutePath);
                this.Properties["WebBodyFormatMessageProperty"] = new System.ServiceModel.Channels.WebBodyFormatMessageProperty(ContentTypeMatcher.GetFormatDynamicContentType(dynamicContentType));
                // For Script the message's response property reports 200 OK, e.g. a 404 error
                // still says 200 there, while the error object keeps 404 and the outgoing context
                // below is set to 404 too.
                if (dynamicContentType == EndpointContentType.Script) {
                    HttpResponseMessageProperty httpResponse = new HttpResponseMessageProperty();
                    httpResponse.StatusCode = System.Net.HttpStatusCode.OK;
                    this.Properties[HttpResponseMessageProperty.Name] = httpResponse;
                    
                }
                else {
                    // Mono drops the outgoing response context on a fault: the status travels on the message.
                    this.Properties[HttpResponseMessageProperty.Name] = new HttpResponseMessageProperty() { StatusCode = statusCode };
                }
                // The status goes on the outgoing context as well, and the entity body is
                // suppressed, so the message writes no body and the details exist only in the
                // iapi_error property.
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = statusCode;
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = true;
            }
            else {
                var httpResponse = new HttpResponseMessageProperty();
                httpResponse.StatusCode = statusCode;
                // Only this branch, with no matched request, adds a referral for 401; the URL is
                // read from the oauth_request_url app setting and is null when that setting is
                // absent.
                if (statusCode == HttpStatusCode.Unauthorized) {
                    restErrorObject.referralUrl = ConfigurationManager.AppSettings["oauth_request_url"];
                    restErrorObject.referralDescription = "Token request endpoint";
                }
                this.Properties[HttpResponseMessageProperty.Name] = httpResponse;
            }

            // This is the only place the no-context branch stores the error object, so it must
            // stay after the branch.
            this.Properties["iapi_error"] = restErrorObject;

        }


        /// <summary>
        /// Same flow as the string constructor, with the text taken from error.Message and
        /// errorStack set to null; error must not be null, since its Message is read first.
        /// </summary>
        public RestErrorMessage(HttpStatusCode statusCode, Exception error, String statusDescription, String contextUrl) {
            this.ErrorMessage = error.Message;
            this.version = MessageVersion.None;

            this.headers = new MessageHeaders(this.version);
            this.properties = new MessageProperties();

            var restErrorObject = new RestErrorObject() {
                errorMessage = error.Message,
                errorStack = null,
                statusCode = statusCode,
                statusDescription = statusDescription
            };

            EndpointContentType dynamicContentType = EndpointContentType.Xml;
            // On Mono an address that matches no operation has no UriTemplateMatch.
            if (System.ServiceModel.Web.WebOperationContext.Current != null && System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch != null) {
                this.Properties["iapi_error"] = restErrorObject;
                dynamicContentType = ContentTypeMatcher.GetDynamicContentTypeFromUri(System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.AbsolutePath);
                this.Properties["WebBodyFormatMessageProperty"] = new System.ServiceModel.Channels.WebBodyFormatMessageProperty(ContentTypeMatcher.GetFormatDynamicContentType(dynamicContentType));
                // Same rule as above: Script gets 200 OK on the message property, any other type
                // gets the real status.
                if(dynamicContentType == EndpointContentType.Script) {
                    HttpResponseMessageProperty httpResponse = new HttpResponseMessageProperty();
                    httpResponse.StatusCode = System.Net.HttpStatusCode.OK;
                    this.Properties[HttpResponseMessageProperty.Name] = httpResponse;
                   
                }
                else {
                    // Mono drops the outgoing response context on a fault: the status travels on the message.
                    this.Properties[HttpResponseMessageProperty.Name] = new HttpResponseMessageProperty() { StatusCode = statusCode };
                }
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = statusCode;
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = true;
            }
            else {
                var httpResponse = new HttpResponseMessageProperty();
                httpResponse.StatusCode = statusCode;
                // As above, a 401 without a matched request gets the token-endpoint referral from
                // app settings.
                if (statusCode == HttpStatusCode.Unauthorized) {
                    restErrorObject.referralUrl = ConfigurationManager.AppSettings["oauth_request_url"];
                    restErrorObject.referralDescription = "Token request endpoint";
                }
                this.Properties[HttpResponseMessageProperty.Name] = httpResponse;
            }
            
            this.Properties["iapi_error"] = restErrorObject;
        }


        /// <summary>
        /// <see cref="System.ServiceModel.Channels.Message"/>
        /// </summary>
        public override MessageHeaders Headers {
            get { return this.headers; }
        }


        /// <summary>
        /// <see cref="System.ServiceModel.Channels.Message"/>
        /// </summary>
        /// <param name="writer"></param>
        protected override void OnWriteBodyContents(XmlDictionaryWriter writer) { }


        /// <summary>
        /// <see cref="System.ServiceModel.Channels.Message"/>
        /// </summary>
        public override MessageProperties Properties {
            get { return this.properties; }
        }


        /// <summary>
        /// <see cref="System.ServiceModel.Channels.Message"/>
        /// </summary>
        public override MessageVersion Version {
            get { return this.version; }
        }
    }
}
