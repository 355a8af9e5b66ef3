/*
 * An exception carrying an HTTP status code and description that SetResponse copies onto the
 * current web operation's outgoing response, suppressing the body by default.
 */
using System;
using System.Net;
using System.ServiceModel.Web;

namespace MelreTix.Service.Exceptions
{
    public class RESTException : Exception
    {
        /// <summary>
        /// This starts true, so the body is dropped unless SetResponse(false) has been called; the
        /// stored flag then also applies to later SetResponse calls.
        /// </summary>
        private bool suppressEntityBody = true;

        public RESTException(Exception ex) : this(ex, HttpStatusCode.InternalServerError) { }

        public RESTException(Exception ex, HttpStatusCode httpStatusCode) : this(ex, httpStatusCode, null) { }

        /// <summary>
        /// The exception's message is the inner exception's message. The one- and two-argument
        /// constructors leave StatusDescription null; for example, RESTException(ex) gives 500 with
        /// no description.
        /// </summary>
        public RESTException(Exception ex, HttpStatusCode httpStatusCode, string statusDescription) : base(ex.Message, ex)
        {
            StatusCode = httpStatusCode;
            StatusDescription = statusDescription;
        }

        public void SetResponse(bool suppressEntityBody)
        {
            this.suppressEntityBody = suppressEntityBody;
            SetResponse();
        }

        public virtual void SetResponse()
        {
            WebOperationContext.Current.OutgoingResponse.StatusCode = StatusCode;
            WebOperationContext.Current.OutgoingResponse.StatusDescription = StatusDescription;
            WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = suppressEntityBody;

        }
        public HttpStatusCode StatusCode { get; set; }

        public string StatusDescription { get; set; }
    }
}
