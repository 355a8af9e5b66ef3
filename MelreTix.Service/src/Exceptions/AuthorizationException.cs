/*
 * An internal 401 error for failed authorization; when built from an exception, its description is
 * prefixed with Authorization failed.
 */
using System;
using System.Net;

namespace MelreTix.Service.Exceptions
{
    class AuthorizationException : RESTException
    {
        public AuthorizationException(Exception ex) : base(ex, HttpStatusCode.Unauthorized, string.Format("Authorization failed. {0}", ex.Message)) { }

        public AuthorizationException(string statusDescription) : base(new Exception(statusDescription), HttpStatusCode.Unauthorized, statusDescription) { }
    }
}
