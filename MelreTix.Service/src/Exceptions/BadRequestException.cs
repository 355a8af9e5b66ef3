/*
 * A 400 error; when built from an exception, its description is that exception's message prefixed
 * with Bad request.
 */
using System;
using System.Net;

namespace MelreTix.Service.Exceptions
{
    public class BadRequestException : RESTException
    {
        public BadRequestException(Exception ex) : base(ex, HttpStatusCode.BadRequest, string.Format("Bad request. {0}", ex.Message)) { }

        public BadRequestException(string statusDescription) : base(new Exception(statusDescription), HttpStatusCode.BadRequest, statusDescription) { }

    }
}
