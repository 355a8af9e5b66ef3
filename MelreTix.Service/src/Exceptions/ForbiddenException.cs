/*
 * A 403 error; when built from an exception, its status description stays null.
 */
using System;
using System.Net;

namespace MelreTix.Service.Exceptions
{
    public class ForbiddenException : RESTException
    {
        public ForbiddenException(Exception ex) : base(ex, HttpStatusCode.Forbidden) { }
        public ForbiddenException(string statusDescription) : base(new Exception(statusDescription), HttpStatusCode.Forbidden, statusDescription) { }

    }
}
