using System;
using System.Collections.Specialized;
using System.ServiceModel.Channels;
using System.Web;
using MelreTix.Service.Exceptions;

namespace MelreTix.Service.Core
{
    /// <summary> 
    /// This class handled the high-low formatting. High-low formatting implements tricks 
    /// to go around the RESTful style of services, to some variables to be passed in from the
    /// browser instead of the server. This can be useful for browser/server communication
    /// or can be ignored
    /// </summary>
    class RESTHighLowFormatter
    {
        /// <summary>
        /// Lets clients limited to GET and POST ask for PUT or DELETE. A "_method" query value
        /// takes priority over the X-HTTP-Method-Override header. Matching is case-sensitive, so
        /// "put" or any other value leaves the method unchanged. The request property is changed in
        /// place and the same message is returned.
        /// </summary>
        public Message FormatMessage(ref Message requestMessage)
        {
            var paramsCollection = new NameValueCollection();
            String httpMethod = String.Empty;

            var messageHeaders = requestMessage.Headers;
            var requestProperties = requestMessage.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;

            String method = requestProperties.Method;
            String queryString = requestProperties.QueryString;

            // The substring test skips parsing the query when no override key can be present.
            if (queryString.ToLower().Contains("_method"))
            {
                paramsCollection = HttpUtility.ParseQueryString(queryString);
            }

            if (paramsCollection.Count > 0 && !String.IsNullOrEmpty(paramsCollection["_method"]))
            {
                httpMethod = paramsCollection["_method"];
            }

            if ( String.IsNullOrEmpty(httpMethod) && !String.IsNullOrEmpty(requestProperties.Headers["X-HTTP-Method-Override"]))
            {
                httpMethod = requestProperties.Headers["X-HTTP-Method-Override"];
            }

            switch (httpMethod)
            {
                case "PUT":
                    {
                        requestProperties.Method = "PUT";
                        break;
                    }
                case "DELETE":
                    {
                        requestProperties.Method = "DELETE";
                        break;
                    }
            }

            return requestMessage;
        }
    }
}
