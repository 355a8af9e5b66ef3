/*
 * Copies request details into message properties as each request arrives: the JSONP callback name
 * or the iapi_var value from the query string, and the Accept-Language header as the culture. It
 * runs as the OnReceive hook that Obvetro50Channel.ProcessRequestContext calls before the request
 * reaches the service. Any exception turns the request into a RestErrorMessage, which
 * SendErrorMessage marks to be sent straight back as the reply.
 */
using System;
using System.Web;
using System.ServiceModel.Channels;

using MelreTix.Service.Core;
using MelreTix.Service.Exceptions;
using MelreTix.Service.Channels.Core;
using MelreTix.Service.Behaviors.ErrorHandling;

namespace MelreTix.Service.Channels.JsonpCallback
{
    /// <summary>
    /// Captures the callback, callback variable and culture of the request.
    /// </summary>
    internal class JsonpCallbackChannel : Obvetro50Channel
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonpCallbackChannel"/> class.
        /// </summary>
        /// <param name="manager">The manager.</param>
        /// <param name="innerChannel">The inner channel.</param>
        public JsonpCallbackChannel(ChannelManagerBase manager, IReplyChannel innerChannel)
            : base(manager, innerChannel)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Called when [receive].
        /// </summary>
        /// <param name="message">The message.</param>
        protected override void OnReceive(ref Message message)
        {
            try
            {
                // If the message has no HTTP request property, the cast gives null and the next
                // line throws, which the general catch below turns into an error reply.
                HttpRequestMessageProperty messageProperty = message.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                if (!String.IsNullOrEmpty(messageProperty.QueryString))
                {
                    System.Collections.Specialized.NameValueCollection uriParameters = HttpUtility.ParseQueryString(messageProperty.QueryString);

                    // Only one of the two is kept: for "?callback=cb&iapi_var=v" the callback
                    // property is set to "cb" and iapi_var is ignored.
                    if (uriParameters["callback"] != null)
                    {
                        message.Properties["callback"] = uriParameters["callback"];
                    }
                    else if (uriParameters["iapi_var"] != null)
                    {
                        message.Properties["iapi_var"] = uriParameters["iapi_var"];
                    }
                }

                if (messageProperty.Headers["Accept-Language"] != null)
                {
                    // The header text is stored as it arrives, without parsing, so a value such as
                    // "en-US,en;q=0.8" keeps its quality list.
                    message.Properties["iapi_culture"] = messageProperty.Headers["Accept-Language"];
                }
            }
            catch (RESTException ex)
            {
                RestErrorMessage overrideMessage = new RestErrorMessage(ex);
                this.SendErrorMessage(ref message, overrideMessage);
            }
            catch (Exception ex)
            {
                // Exceptions other than RESTException, including the null case above, are wrapped
                // as an AuthenticationException before being returned.
                RestErrorMessage overrideMessage = new RestErrorMessage(new AuthenticationException(ex));
                this.SendErrorMessage(ref message, overrideMessage);
            }
        }

        /// <summary>
        /// Called when [send].
        /// </summary>
        /// <param name="message">The message.</param>
        protected override void OnSend(ref Message message)
        {

        }

        #endregion
    }
}
