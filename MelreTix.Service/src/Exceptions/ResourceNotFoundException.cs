/*
 * A 404 error; when built from an exception, its description is that exception's message prefixed
 * with Resource Not Found.
 */
using System;
using System.Net;

namespace MelreTix.Service.Exceptions
{
    public class ResourceNotFoundException : RESTException
    {
        public ResourceNotFoundException(Exception ex) : base(ex, HttpStatusCode.NotFound, string.Format("Resource Not Found. {0}", ex.Message)) { }

        public ResourceNotFoundException(string statusDescription) : base(new Exception(statusDescription), HttpStatusCode.NotFound, statusDescription) { }
    }
}
