/*
 * Collects what the OAuth checks need from an HTTP request message: headers, cookies, query and
 * form parameters, the method and a request URI. The constructor copies everything from the
 * message's HttpRequestMessageProperty in one pass. With no such property, all collections stay
 * empty and the other values stay null. Reading the form body is the one step that can consume the
 * message, which is why a copy stored by the encoder is preferred.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using System.Web;

namespace MelreTix.Service.Core
{
    public class MessageContext
    {
        public NameValueCollection Headers { get; set; }
        public NameValueCollection QueryParameters { get; set; }
        public NameValueCollection Cookies { get; set; }
        /// <summary>
        /// Stays null unless a POST or PUT form body was read.
        /// </summary>
        public NameValueCollection FormEncodedParameters { get; set; }

        public String RawEntityBody { get; set; }

        public Uri RequestUri { get; set; }
        public String RequestMethod { get; set; }

        public string ConsumerKey { get; set; }

        /// <summary>
        /// Returns null when no Authorization header was sent.
        /// </summary>
        public string AuthorizationHeader
        {
            get
            {
                if (Headers.AllKeys.Contains("Authorization", StringComparer.OrdinalIgnoreCase))
                    return Headers["Authorization"];
                else
                    return null;
            }
        }

        public MessageContext(Message message)
        {
            Headers = new NameValueCollection();
            QueryParameters = new NameValueCollection();
            Cookies = new NameValueCollection();

            BuildContext(message, false);
        }

        private void BuildContext(Message message, Boolean outgoingMessage)
        {
            var requestProperty = message.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;

            if (requestProperty == null)
                return;

            // Headers are copied first because PopulateRequestInfo and
            // PopulateFormEncodedParameters read Host, X-REWRITE-URL and Content-Type from them.
            PopulateHeaders(requestProperty);
            PopulateCookies(requestProperty); 
            PopulateQueryParameters(requestProperty);
            PopulateRequestInfo(requestProperty, message);

            if (!outgoingMessage)
                PopulateFormEncodedParameters(requestProperty, message);
        }

        private void PopulateHeaders(HttpRequestMessageProperty requestProperty)
        {
            foreach (var key in requestProperty.Headers.AllKeys)
                Headers.Add(key, requestProperty.Headers[key]);
        }

        private void PopulateCookies(HttpRequestMessageProperty requestProperty)
        {
            var cookieHeader = requestProperty.Headers[HttpRequestHeader.Cookie];
            if (!String.IsNullOrEmpty(cookieHeader))
            {
                // Each ;-separated piece is trimmed and kept only if it is a single token with no
                // inner spaces. The greedy pattern splits at the last =, so k=v=w stores w under
                // the name k=v.
                var cookies = cookieHeader.Split(new Char[] { ';' });
                foreach (var cookie in cookies)
                {
                    var formedCookie = cookie.Trim();
                    Regex regex = new Regex(@"^(\S*)=(\S*)$");
                    if (regex.IsMatch(formedCookie))
                    {
                        var match = regex.Match(formedCookie);
                        // UrlDecode turns + into a space and the Replace turns spaces back into +,
                        // so sid=ab+cd is stored as ab+cd, and %20 also ends up as +.
                        if (match.Groups.Count > 2)
                            Cookies.Add(match.Groups[1].Value,
                                        HttpUtility.UrlDecode(match.Groups[2].Value).Replace(' ', '+'));
                    }
                }
            }
        }

        private void PopulateQueryParameters(HttpRequestMessageProperty requestProperty)
        {
            String queryStringText = requestProperty.QueryString;
            // An empty query string gives an empty collection.
            QueryParameters = HttpUtility.ParseQueryString(requestProperty.QueryString);
        }

        private void PopulateRequestInfo(HttpRequestMessageProperty requestProperty, Message message)
        {
            RequestMethod = requestProperty.Method;
            // The base URI takes its scheme from the To address and its authority from the Host
            // header as the client sent it.
            var baseUri = new Uri(String.Format("{0}://{1}", message.Headers.To.Scheme, Headers[HttpRequestHeader.Host.ToString()]));

            // When present, X-REWRITE-URL is resolved against the base address in place of the
            // transport path. The To address (the request address; Mono's Via is the endpoint's
            // address) contributes only its path, so its query string never reaches RequestUri.
            if (Headers.AllKeys.Contains("X-REWRITE-URL", StringComparer.OrdinalIgnoreCase))
                RequestUri = new Uri(baseUri, Headers["X-REWRITE-URL"]);
            else
                RequestUri = new Uri(baseUri, message.Headers.To.AbsolutePath);
        }

        private void PopulateFormEncodedParameters(HttpRequestMessageProperty requestProperty, Message message)
        {
            if (requestProperty.Method == "POST" || requestProperty.Method == "PUT")
            {
                String contentType = Headers.AllKeys.Contains("Content-Type", StringComparer.OrdinalIgnoreCase) ? Headers["Content-Type"] : String.Empty;
                // The match is exact, so a Content-Type with a charset parameter is not parsed.
                // For a body of a=1&b=2 the parameters are a=1 and b=2, and RawEntityBody keeps
                // the whole text.
                if (contentType == "application/x-www-form-urlencoded" && !message.IsEmpty)
                {
                    // Reading the body would use up the message the operation reads: the encoder kept its text.
                    var text = message.Properties.ContainsKey("iapi_form") ? (string)message.Properties["iapi_form"] : HttpStreamReader.ReadRawEntityBody(message);
                    RawEntityBody = text;
                    FormEncodedParameters = HttpUtility.ParseQueryString(text);
                }
            }
        }
    }
}
