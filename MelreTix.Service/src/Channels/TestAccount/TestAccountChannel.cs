/*
 * Authenticates every incoming request as the single account set in the testAccount app setting
 * and attaches the resulting token to the message as iapi_user_token. It runs as the OnReceive
 * hook called by Obvetro50Channel.ProcessRequestContext, and any failure replaces the request with
 * an error message that is sent back at once.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.ServiceModel.Channels;
using Obvetro.Workflow.AppService;

using MelreTix.Service.Core;
using MelreTix.Service.Exceptions;
using MelreTix.Service.Channels.Core;
using MelreTix.Service.Behaviors.ErrorHandling;

namespace MelreTix.Service.Channels.TestAccount
{
    /// <summary>
    /// The setting is read and a new SecurityService authenticates on each request, so nothing is
    /// cached between requests.
    /// </summary>
    internal class TestAccountChannel : Obvetro50Channel
    {
        #region Properties
        protected MessageContext Context { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TestAccountChannel"/> class.
        /// </summary>
        /// <param name="manager">The manager.</param>
        /// <param name="innerChannel">The inner channel.</param>
        public TestAccountChannel(ChannelManagerBase manager, IReplyChannel innerChannel)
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
                // Expects "key=value" pairs separated by semicolons. A missing setting throws here
                // and ends as an authentication error reply.
                string[] testAccount = ConfigurationManager.AppSettings["testAccount"].Split(';');
                Dictionary<string, string> parameters = new Dictionary<string,string>();

                foreach (string param in testAccount)
                {
                    // Pieces without "=" are skipped, so a trailing ";" is harmless.
                    if (param.Contains("="))
                    {
                        // Only the first two pieces are used: "password=a=b" yields "a".
                        string[] paramVals = param.Split('=');
                        // Keys are lowercased so "UserName=x" matches "username". A duplicate key
                        // makes Add throw, which gives an error reply.
                        parameters.Add(paramVals[0].ToLower(), paramVals[1]);
                    }
                }

                // If username, password or group is absent, the lookup throws
                // KeyNotFoundException, which becomes an authentication error.
                Token userToken = new Token.SecurityService().Authenticate(parameters["username"], parameters["password"], parameters["group"], AuthenticationType.Database);
                message.Properties["iapi_user_token"] = userToken;
            }
            catch (RESTException ex)
            {
                // A RESTException is passed through as is, while other exceptions are wrapped as
                // an AuthenticationException.
                RestErrorMessage overrideMessage = new RestErrorMessage(ex);
                this.SendErrorMessage(ref message, overrideMessage);
            }
            catch (Exception ex)
            {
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
