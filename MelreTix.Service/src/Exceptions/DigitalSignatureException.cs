/*
 * A 401 error for a failed request signature. SetResponse sets the status through the base class
 * first, then adds a WWW-Authenticate header asking for a signed request.
 */
using System;
using System.Net;
using System.ServiceModel.Web;

namespace MelreTix.Service.Exceptions
{
    public class DigitalSignatureException : RESTException
    {
        /// <summary>
        /// When built from an inner exception, the description starts with Digital Signing failed.
        /// </summary>
        public DigitalSignatureException(Exception ex) : base(ex, HttpStatusCode.Unauthorized, string.Format("Digital Signing failed. {0}", ex.Message)) { }

        public DigitalSignatureException(string statusDescription) : base(new Exception(statusDescription), HttpStatusCode.Unauthorized, statusDescription) { }


        public override void SetResponse()
        {
            base.SetResponse();

            WebOperationContext.Current.OutgoingResponse.Headers[HttpResponseHeader.WwwAuthenticate] = "Please digitally sign your request";

        }

        
    }
}
