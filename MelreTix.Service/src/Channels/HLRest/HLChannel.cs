/*
 * Adjusts HTTP requests and replies as they pass through a reply channel. On receive, the HTTP
 * method is rewritten from a _method query value or an X-HTTP-Method-Override header, and any
 * failure becomes a RestErrorMessage handed to the base class's SendErrorMessage. On send, JSONP
 * values are copied from the request onto the reply, and the body format is chosen from the
 * request path when none is set. An HttpResponseMessageProperty with the matching content-type is
 * then attached. The iapi_ctype, callback and iapi_var message properties carry decisions between
 * these steps and the encoder.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using MelreTix.Service.Behaviors.ErrorHandling;
using MelreTix.Service.Channels.Core;
using MelreTix.Service.Core;
using MelreTix.Service.Exceptions;
using System.Web;
using System.ServiceModel.Dispatcher;


namespace MelreTix.Service.Channels.HLRest
{
    class HLChannel : Obvetro50Channel
    {
        public HLChannel(ChannelManagerBase manager, IReplyChannel innerChannel) : base(manager, innerChannel)
        {

        }

        /// <summary>
        /// The formatter changes the method only to PUT or DELETE, and only when asked to. A
        /// RESTException keeps its own error, while any other exception is wrapped in an
        /// AuthenticationException before it is reported.
        /// </summary>
        protected override void OnReceive(ref Message message)
        {
            try
            {
                var hlFormatter = new RESTHighLowFormatter();
                hlFormatter.FormatMessage(ref message);
            }
            catch (RESTException ex)
            {
                var errorMessage = new RestErrorMessage(ex);
                SendErrorMessage(ref message, errorMessage);
            }
            catch (Exception ex)
            {
                var errorMessage = new RestErrorMessage(new AuthenticationException(ex));
                SendErrorMessage(ref message, errorMessage);
            }
        }

        protected override void OnSend(ref Message message)
        {
            // The JSONP channel put callback and iapi_var on the request; the branches below and
            // the encoder read them from the reply.
            object value;
            // A value already set on the reply wins. With no current operation, nothing is copied.
            foreach (string key in new[] { "callback", "iapi_var" })
            {
                if (!message.Properties.ContainsKey(key) && OperationContext.Current != null && OperationContext.Current.IncomingMessageProperties.TryGetValue(key, out value))
                {
                    message.Properties[key] = value;
                }
            }

            // Only replies whose format nobody chose get one from the path. If no address is
            // known, Text is used, which maps to Raw.
            if (!message.Properties.ContainsKey("WebBodyFormatMessageProperty"))
            {
                // Mono replies to an address that matches no operation without a template match, and
                // to an error outside an operation without any context: then the path is unknown (Text).
                var requestUri = WebOperationContext.Current?.IncomingRequest.UriTemplateMatch?.RequestUri ?? OperationContext.Current?.IncomingMessageHeaders.To;
                // Example: a path of /api/json/events gives Json and so WebContentFormat.Json. A
                // path of /page/html gives Html, which maps to the Xml format and also sets
                // iapi_ctype below so the text/html branch applies.
                var contentType = requestUri == null ? EndpointContentType.Text : ContentTypeMatcher.GetDynamicContentTypeFromUri(requestUri.AbsolutePath);
                message.Properties["WebBodyFormatMessageProperty"] = new WebBodyFormatMessageProperty(ContentTypeMatcher.GetFormatDynamicContentType(contentType));

                if (contentType == EndpointContentType.Html)
                {
                    message.Properties["iapi_ctype"] = contentType.ToString();
                }

            }

            WebBodyFormatMessageProperty bodyProperty = message.Properties["WebBodyFormatMessageProperty"] as WebBodyFormatMessageProperty;

            // Help-page replies are recognised by their runtime type name. They get a response
            // property only when JSON or JSONP is wanted, and then with an explicit 200 status.
            if (message.GetType().Name.Equals("HttpTransferHelpPageMessage", StringComparison.OrdinalIgnoreCase))
            {
                if (bodyProperty.Format == WebContentFormat.Json || message.Properties.ContainsKey("callback") || message.Properties.ContainsKey("iapi_var"))
                {
                    var httpResponse = new HttpResponseMessageProperty();
                    httpResponse.StatusCode = System.Net.HttpStatusCode.OK;
                
                //Default responses to content type 
                if (bodyProperty.Format == WebContentFormat.Json)
                {
                    httpResponse.Headers["content-type"] = "application/json; charset=utf-8";
                }
                else
                {
                    httpResponse.Headers["content-type"] = "application/x-javascript; charset=utf-8";
                }
                message.Properties[HttpResponseMessageProperty.Name] = httpResponse;
                }
            }
            else
            {
                // The order of these tests decides precedence: a JSONP reply is always served as
                // script, an Html content type comes next, and only after that does a stream reply
                // get its own headers.
                if (message.Properties.ContainsKey("callback") || message.Properties.ContainsKey("iapi_var"))
                {
                    var httpResponse = new HttpResponseMessageProperty();
                    httpResponse.Headers["content-type"] = "application/x-javascript; charset=utf-8";

                    message.Properties[HttpResponseMessageProperty.Name] = httpResponse;
                }
                else if (message.Properties.ContainsKey("iapi_ctype") && message.Properties["iapi_ctype"].ToString().Equals(EndpointContentType.Html.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    var httpResponse = new HttpResponseMessageProperty();
                    httpResponse.Headers["content-type"] = "text/html; charset=utf-8";
                    message.Properties[HttpResponseMessageProperty.Name] = httpResponse;
                }
                else if (message.GetType().Name == "HttpStreamMessage")
                {
                    var httpResponse = new HttpResponseMessageProperty();

                    // If the quoted filename makes the header assignment throw, the name is
                    // retried URL-escaped.
                    if (message.Properties.ContainsKey("iapi_attachment"))
                    {
                        try
                        {
                            httpResponse.Headers["content-disposition"] = "attachment; filename=\"" + message.Properties["iapi_attachment"]?.ToString() + "\"";
                        }
                        catch
                        {
                            httpResponse.Headers["content-disposition"] = "attachment; filename=\"" + Uri.EscapeDataString((message.Properties["iapi_attachment"] as String)) + "\"";
                        }
                    }

                    /*Adding content-type header to HttpResponse. This data comes from the service level serialization. This is used in scenarios
                     * where there is not an extension such as with resources 
                     */
                    if (message.Properties.ContainsKey("iapi_ctype"))
                    {
                        httpResponse.Headers["content-type"] = message.Properties["iapi_ctype"] as String;
                    }


                    // A download with no content type of its own falls back to
                    // application/download, while a set iapi_ctype always wins.
                    if (message.Properties.ContainsKey("iapi_attachment") && !message.Properties.ContainsKey("iapi_ctype"))
                    {
                        httpResponse.Headers["content-type"] = "application/download";                        
                    }
                                 
                    
                    
                    // Each branch assigns a new response property, replacing any response property
                    // already on the message.
                    message.Properties[HttpResponseMessageProperty.Name] = httpResponse;

                }

            }
        }
    }
}
