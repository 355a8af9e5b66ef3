/*
 * Authenticates each incoming request before any service runs and attaches the result to the
 * message. A MessageContext built from the request is checked by OAuthManager. On success the
 * user, consumer and OAuth token are placed in message properties, and any exception is answered
 * with an error reply.
 */
using System;
using System.ServiceModel.Channels;
using MelreTix.Service.Behaviors.ErrorHandling;
using MelreTix.Service.Channels.Core;
using MelreTix.Service.Core;
using MelreTix.Service.OAuth;
using Obvetro.Workflow.AppService;

namespace MelreTix.Service.Channels.OAuth
{
    class OAuthChannel : Obvetro50Channel
    {
        protected MessageContext Context { get; set; }

        public OAuthChannel(ChannelManagerBase manager, IReplyChannel innerChannel)
            : base(manager, innerChannel)
        {
        }

        protected override void OnReceive(ref Message message)
        {
            try
            {
                Context = new MessageContext(message);
                var oAuthManager = new OAuthManager();

                Object user, consumer;
                String oAuthToken;
                // When the request is not authenticated, no properties are added and the message
                // continues unchanged.
                if (oAuthManager.IsAuthenticated(Context, out user, out consumer, out oAuthToken))
                {
                    //Get custom view preference from user header

                    try
                    {
                        if (user != null)
                        {
                            // View preference defaults to desktop and is then set from the
                            // Referer: a Referer containing /m/ gives mobile, and any other
                            // non-empty Referer gives desktop. Failures here, including a user
                            // that is not a Token, are swallowed.
                            if (String.IsNullOrEmpty(((Token)user).ViewPreference))
                            {
                                ((Token)user).ViewPreference = "desktop";
                            }

                            if (Context.Headers != null && !String.IsNullOrEmpty(Context.Headers["Referer"]))
                            {
                                if (Context.Headers["Referer"].Contains("/m/"))
                                {
                                    ((Token)user).ViewPreference = "mobile";
                                }
                                else
                                {
                                    ((Token)user).ViewPreference = "desktop";
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //If there is an error, we use default view preference.
                    }

                    message.Properties["iapi_user_token"] = user;
                    message.Properties["iapi_consumer"] = consumer;
                    message.Properties["iapi_oauth_token"] = oAuthToken;
                }
            }
            catch (Exception ex)
            {
                // If there is any unauthenticated error, return error immediately for not call any service.
                var errorMessage = new RestErrorMessage(System.Net.HttpStatusCode.OK, ex, ex.Message, Context?.RequestUri?.AbsolutePath);
                // The error reply carries HTTP 200 and the request path, or null when the context
                // has no request URI.
                SendErrorMessage(ref message, errorMessage);
            }
        }

        /// <summary>
        /// Replies leave this channel untouched.
        /// </summary>
        protected override void OnSend(ref Message message)
        {
            //Do nothing for OnSend
        }
    }
}
