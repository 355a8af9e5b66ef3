using System;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MelreTix.Service.Exceptions;

namespace MelreTix.Service.OAuth
{
    /// <summary>
    /// OAuth 1.0 request signature (RFC 5849 section 3.4). OAuthManager fills the request's
    /// parameters and secrets, calls CreateDigitalSignature, then reads DigitalSignature, which
    /// throws DigitalSignatureException when the request carries a signature that differs.
    /// </summary>
    public class OAuthDigitalSigner
    {
        private string signature;

        public NameValueCollection RequestParameters { get; set; }

        /// <summary>
        /// True when the parameters came from the Authorization header rather than the query.
        /// </summary>
        public bool FromHeader { get; set; }

        /// <summary>
        /// Scheme, authority and path, without the query.
        /// </summary>
        public string RequestUrl { get; set; }
        public string RequestMethod { get; set; }
        public string ConsumerKey { get; set; }
        public string ConsumerSecret { get; set; }
        public string Token { get; set; }
        public string TokenSecret { get; set; }
        public string Nonce { get; set; }
        public string Timestamp { get; set; }
        public string Version { get; set; }
        public SignatureMethod SigningMethod { get; set; }

        public void AddParameterSet(NameValueCollection parameters)
        {
            RequestParameters = RequestParameters ?? new NameValueCollection();
            foreach (string key in parameters.AllKeys.Where(k => k != null))
            {
                RequestParameters.Add(key, parameters[key]);
            }
        }

        public void CreateDigitalSignature()
        {
            string key = Encode(ConsumerSecret ?? "") + "&" + Encode(TokenSecret ?? "");
            switch (SigningMethod)
            {
                case SignatureMethod.HMAC_SHA1:
                    using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(key)))
                    {
                        signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(SignatureBase())));
                    }
                    break;
                case SignatureMethod.PLAINTEXT:
                    signature = key;
                    break;
                default:
                    throw new DigitalSignatureException("RSA-SHA1 signatures are not accepted: no consumer certificate is kept.");
            }
        }

        /// <summary>
        /// The signature computed by CreateDigitalSignature. A '+' in the request's
        /// oauth_signature arrives as a space after URL decoding, so it is put back before the two
        /// are compared.
        /// </summary>
        public string DigitalSignature
        {
            get
            {
                string sent = RequestParameters == null ? null : RequestParameters[Parameters.OAuth_Signature];
                if (sent != null && sent.Replace(" ", "+") != signature)
                {
                    throw new DigitalSignatureException("Invalid digital signature.");
                }
                return signature;
            }
        }

        /// <summary>
        /// Method, address and the sorted, encoded parameters other than oauth_signature and realm.
        /// </summary>
        private string SignatureBase()
        {
            var pairs = RequestParameters.AllKeys
                .Where(k => k != null && k != Parameters.OAuth_Signature && k != Parameters.Realm)
                .SelectMany(k => RequestParameters.GetValues(k).Select(v => Encode(k) + "=" + Encode(v)))
                .OrderBy(p => p, StringComparer.Ordinal);
            return (RequestMethod ?? "GET").ToUpperInvariant() + "&" + Encode(RequestUrl) + "&" + Encode(string.Join("&", pairs));
        }

        /// <summary>
        /// RFC 3986 percent-encoding of UTF-8 bytes; only unreserved characters stay as they are.
        /// </summary>
        private static string Encode(string value)
        {
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value ?? ""))
            {
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '.' || c == '_' || c == '~')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append('%').Append(b.ToString("X2"));
                }
            }
            return sb.ToString();
        }
    }
}
