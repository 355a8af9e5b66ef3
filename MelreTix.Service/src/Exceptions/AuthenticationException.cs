/*
 * A 401 error for failed authentication whose SetResponse also adds a WWW-Authenticate header to
 * the current web response.
 */
using System;
using System.Net;
using System.ServiceModel.Web;

namespace MelreTix.Service.Exceptions
{
    public class AuthenticationException : RESTException
    {
        /// <summary>
        /// When built from an inner exception, the description is that exception's message prefixed
        /// with Authentication failed.
        /// </summary>
        public AuthenticationException(Exception ex) : base(ex, HttpStatusCode.Unauthorized, string.Format("Authentication failed. {0}", ex.Message)) { } 

        public AuthenticationException(string statusDescription) : base(new Exception(statusDescription), HttpStatusCode.Unauthorized, statusDescription) { }

        public override void SetResponse()
        {
            base.SetResponse();

            WebOperationContext.Current.OutgoingResponse.Headers[HttpResponseHeader.WwwAuthenticate] = "Please Use Authentication Token";
            
        }
    }
}
