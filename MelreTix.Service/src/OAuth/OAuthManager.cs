/*
 * Checks a request's OAuth credentials against the access setting that matches its path.
 * IsAuthenticated is the entry point: open endpoints pass with no checks, user-unsigned endpoints
 * need only a known access token, and every other level builds a signer through
 * CreateDigitalSigner, which gathers the OAuth parameters, looks up the consumer and token secrets
 * and computes the signature. AccessToken is shared state: the unsigned path and GetTokenSecret
 * set it, and the permission check and the final token and consumer lookups read it. Failures are
 * thrown as BadRequestException, with the setting's own fail message when it has one.
 */
using System;
using System.Collections.Specialized;

using System.Configuration;
using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Web;
using Obvetro.Workflow.AppService;
using MelreTix.Service.Core;
using MelreTix.Service.Exceptions;

namespace MelreTix.Service.OAuth
{
    public class OAuthManager
    {
        public string ConsumerKey { get; set; }
        public OAuthToken AccessToken { get; set; }
        protected bool isValid;
        /// <summary>
        /// The number of minutes a signed request's timestamp stays valid. It is read from the
        /// OAuthExpirationTime app setting and is 15 when that setting is missing or not an
        /// integer.
        /// </summary>
        protected int timestampExpirationMinutes;

        public OAuthManager()
        {
            OAuthSigner = new OAuthDigitalSigner();
            Int32 timestamp;
            timestampExpirationMinutes = Int32.TryParse(ConfigurationManager.AppSettings["OAuthExpirationTime"], out timestamp) ? timestamp : 15;
        }

        /// <summary>
        /// The timestamp is treated as epoch seconds. Example: with 15 minutes, a timestamp of 1000
        /// expires once the current epoch passes 1900. A timestamp in the future never counts as
        /// expired.
        /// </summary>
        protected bool IsTimestampExpired(int epochTime, int expirationMinutes)
        {
            return DateTimeExtensions.UtcNowEpoch() > epochTime + (expirationMinutes * 60);
        }

        public OAuthDigitalSigner OAuthSigner { get; set; }

        /// <summary>
        /// The query key check is exact, while the header check ignores case, so headers starting
        /// with both oauth and OAuth count.
        /// </summary>
        public static bool IsOAuth(MessageContext context)
        {   
            if (context.QueryParameters.AllKeys.Contains("oauth_consumer_key")) { return true; }
            if (!string.IsNullOrEmpty(context.AuthorizationHeader) && context.AuthorizationHeader.ToUpper().StartsWith("OAUTH"))
            {
                return true;
            }
            return false;
        }

        public bool IsAuthenticated(MessageContext context, out object userToken,out object consumerRecord, out string tokenStr)
        {
            // The outputs start as null, so an open endpoint returns true with no user token,
            // consumer record or token string.
            userToken = null;
            consumerRecord = null;
            tokenStr = null;

            bool isAuthorized = true;

            // With no matching setting, the path is treated as ByUser and goes through the signed
            // branch below.
            var accessSetting = EndpointAccessSetting.Cache.GetMatch(context.RequestUri.AbsolutePath) ?? new EndpointAccessSetting()
            {
                Access = EndpointAccessible.ByUser, Endpoint = context.RequestUri.AbsolutePath
            };

            if (accessSetting.Access != EndpointAccessible.Open)
            {
                if (accessSetting.Access == EndpointAccessible.ByUserUnsigned)
                {
                    NameValueCollection RequestParameters = new NameValueCollection();

                    // Header parameters win over the query, and here the OAuth prefix match is
                    // case-sensitive, unlike in IsOAuth. Each comma-separated piece's value is the
                    // piece with its key= text and all quotes removed, then URL-decoded. Example:
                    // OAuth oauth_token="a%2Bb" gives oauth_token a+b.
                    if (!string.IsNullOrEmpty(context.AuthorizationHeader) && context.AuthorizationHeader.IndexOf("OAuth ") != -1)
                    {
                        foreach (var par in context.AuthorizationHeader.Substring(context.AuthorizationHeader.IndexOf("OAuth ") + 6).Trim().Split(','))
                        {
                            var kvp = par.Split('=');
                            kvp[1] = par.Replace(string.Format("{0}=", kvp[0].Trim()), string.Empty).Replace("\"", "");
                            RequestParameters.Add(kvp[0].Trim(), HttpUtility.UrlDecode(kvp[1]));
                        }
                    }
                    else
                    {
                        foreach (var key in context.QueryParameters.Keys)
                        {
                            RequestParameters.Add((string)key, HttpUtility.UrlDecode(context.QueryParameters[(string)key]));
                        }
                    }

                    //expect to have a user token
                    if (RequestParameters["oauth_token"] != null)
                    {
                        // Only the token's existence is checked on this path; no signature is
                        // computed.
                        var service = new OAuthService();
                        AccessToken = service.GetAccessToken(RequestParameters["oauth_token"]);

                        if (AccessToken == null)
                        {
                            throw new BadRequestException(accessSetting.AuthorizeFailMessage ?? "No token provided");
                           
                        }
                    }
                    else
                    {
                        throw new BadRequestException(accessSetting.AuthorizeFailMessage ?? "No token provided");
                    }
                }
                else
                {
                    // On the signed path the signer is replaced with one built from this request.
                    // Building it also sets AccessToken when the token is an access token.
                    OAuthSigner = CreateDigitalSigner(context, accessSetting);

                    if (accessSetting.Access != EndpointAccessible.ByConsumer)
                    {
                        var plusSign = "+";
                        // URL decoding turns a + into a space, and Base64 signatures contain +, so
                        // spaces are turned back. ByConsumer is skipped because
                        // CreateDigitalSigner does not require oauth_signature for it.
                        OAuthSigner.RequestParameters["oauth_signature"] = OAuthSigner.RequestParameters["oauth_signature"].Replace(" ", plusSign);
                    }

                    var s = OAuthSigner.DigitalSignature;

                    // ByConsumer requests skip the expiry check, in line with CreateDigitalSigner
                    // not requiring oauth_timestamp for them. A timestamp that is not an integer
                    // makes Int32.Parse throw a FormatException here.
                    if ((accessSetting == null || accessSetting.Access != EndpointAccessible.ByConsumer) && IsTimestampExpired(Int32.Parse(OAuthSigner.Timestamp), timestampExpirationMinutes))
                    {
                        throw new BadRequestException(accessSetting.AuthorizeFailMessage ?? "Digital signature has expired.");
                    }
                }

                // Permissions are checked only when an access token with permissions was loaded;
                // consumer-signed and request-token calls skip this step.
                if (isAuthorized && AccessToken != null && AccessToken.Permissions != null)
                {
                    // A token with permissions is refused on an endpoint that lists no access
                    // levels.
                    if (accessSetting.AccessLevels == null)
                    {
                        throw new BadRequestException(accessSetting.AuthorizeFailMessage ?? "You do not have access to this endpoint.");
                    }
                    else
                    {
                        // Any one listed level is enough. Example: with levels 2 and 5 listed and
                        // only permission 5 granted, the request passes.
                        isAuthorized = false;

                        //check if any of the required levels are a match
                        foreach (int level in accessSetting.AccessLevels) 
                        {
                            if (AccessToken.Permissions[level]) 
                            {
                                isAuthorized = true;
                            }
                        }

                        if (!isAuthorized) 
                        {
                             throw new BadRequestException(accessSetting.AuthorizeFailMessage ?? "You do not have access to this endpoint.");
                        }
                    }
                    
                }

                if (isAuthorized)
                {
                    var service = new OAuthService();
                    // The token string comes from the access token when one was loaded, and
                    // otherwise from the signer's oauth_token, which can be null for consumer-only
                    // calls.
                    tokenStr = AccessToken != null ? AccessToken.Token : OAuthSigner.Token;

                    // A delegate user token is fetched only for the enum's zero level and for
                    // ByUserUnsigned.
                    if (accessSetting.Access == 0 || accessSetting.Access == EndpointAccessible.ByUserUnsigned)
                    {
                        userToken = service.GetDelegateToken(tokenStr);
                    }

                    // The consumer comes from the access token's consumer SID when there is one,
                    // and otherwise from the signed oauth_consumer_key.
                    if (AccessToken != null)
                    {
                        consumerRecord = service.GetConsumerRecordBySID(AccessToken.ConsumerSID);
                    }
                    else
                    {
                        consumerRecord = service.GetConsumerRecord(OAuthSigner.ConsumerKey);
                    }
                }
            }

            return isAuthorized;
        }

        /// <summary>
        /// Builds and signs a signer for this request. Parameters come from the OAuth Authorization
        /// header when present and otherwise from the query. The required parameters are then
        /// checked per access level, the secrets are looked up, and CreateDigitalSignature is
        /// called last, once all fields are set.
        /// </summary>
        private OAuthDigitalSigner CreateDigitalSigner(MessageContext context, EndpointAccessSetting accessSetting)
        {
            OAuthDigitalSigner RetVal = new OAuthDigitalSigner();

            if (context.RequestUri == null)
            {
                // A missing URI is thrown as a plain Exception, not as a BadRequestException.
                throw new Exception(accessSetting.AuthorizeFailMessage ?? "RequestUri does not exist.");
            }

            RetVal.RequestParameters = new NameValueCollection();

            if (!string.IsNullOrEmpty(context.AuthorizationHeader) && context.AuthorizationHeader.IndexOf("OAuth ") != -1)
            {
                RetVal.FromHeader = true;
                foreach (var par in context.AuthorizationHeader.Substring(context.AuthorizationHeader.IndexOf("OAuth ") + 6).Trim().Split(','))
                {
                    var kvp = par.Split('=');
                    kvp[1] = par.Replace(string.Format("{0}=", kvp[0].Trim()), string.Empty).Replace("\"", "");
                    RetVal.RequestParameters.Add(kvp[0].Trim(), HttpUtility.UrlDecode(kvp[1]));
                }
            }
            else
            {
                RetVal.AddParameterSet(context.QueryParameters);
            }

            //check required parameters
            if (!RetVal.RequestParameters.AllKeys.Contains("oauth_consumer_key"))
            {
                throw new BadRequestException(accessSetting.AuthorizeFailMessage ?? string.Format("Missing required parameter : {0}", "oauth_consumer_key"));
            }

            // ByConsumer needs only oauth_consumer_key. The zero level and ByConsumerToken also
            // need oauth_token, and every level other than ByConsumer needs signature, method,
            // timestamp and nonce.
            if (accessSetting.Access != EndpointAccessible.ByConsumer)
            {
                if (accessSetting.Access == 0 || accessSetting.Access == EndpointAccessible.ByConsumerToken)
                {
                    if (!RetVal.RequestParameters.AllKeys.Contains("oauth_token"))
                    {
                        throw new BadRequestException(accessSetting.AuthorizeFailMessage ?? string.Format("Missing required parameter : {0}", "oauth_token"));
                    }
                }

                if (!RetVal.RequestParameters.AllKeys.Contains("oauth_signature"))
                {
                    // Without a fail message, the text names the endpoint. Example: endpoint
                    // /api/x gives endpoint/api/x MESSAGE - Missing required parameter :
                    // oauth_signature.
                    throw new BadRequestException(accessSetting.AuthorizeFailMessage ?? string.Format("endpoint"+accessSetting.Endpoint+" MESSAGE"+accessSetting.AuthorizeFailMessage +" - Missing required parameter : {0}", "oauth_signature"));
                }

                if (!RetVal.RequestParameters.AllKeys.Contains("oauth_signature_method"))
                {
                    throw new BadRequestException(accessSetting.AuthorizeFailMessage ?? string.Format("Missing required parameter : {0}", "oauth_signature_method"));
                }

                if (!RetVal.RequestParameters.AllKeys.Contains("oauth_timestamp"))
                {
                    throw new BadRequestException(accessSetting.AuthorizeFailMessage ?? string.Format("Missing required parameter : {0}", "oauth_timestamp"));
                }

                if (!RetVal.RequestParameters.AllKeys.Contains("oauth_nonce"))
                {
                    throw new BadRequestException(accessSetting.AuthorizeFailMessage ?? string.Format("Missing required parameter : {0}", "oauth_nonce"));
                }

            }

            //setup RetVal data
            RetVal.RequestUrl = string.Format("{0}://{1}{2}", context.RequestUri.Scheme, context.RequestUri.Authority, context.RequestUri.AbsolutePath);
            // The request URL above keeps the scheme, the authority (host and any non-default
            // port) and the path, but drops the query. Secrets are looked up next, so the consumer
            // and token secrets are both known before signing.
            RetVal.ConsumerKey = RetVal.RequestParameters["oauth_consumer_key"];
            RetVal.ConsumerSecret = GetConsumerSecret(RetVal.ConsumerKey);
            RetVal.Nonce = RetVal.RequestParameters["oauth_nonce"];
            RetVal.SigningMethod = GetSignatureMethod(RetVal.RequestParameters["oauth_signature_method"]);
            RetVal.Timestamp = RetVal.RequestParameters["oauth_timestamp"];
            // Parameters a ByConsumer call did not send become null here.
            RetVal.Token = RetVal.RequestParameters["oauth_token"];

            if (!string.IsNullOrEmpty(RetVal.Token))
            {
                // An empty or missing token leaves TokenSecret unset.
                RetVal.TokenSecret = GetTokenSecret(RetVal.Token, RetVal.ConsumerKey, context.RequestUri.AbsolutePath);
            }

            if (RetVal.RequestParameters.AllKeys.Contains("oauth_version"))
            {
                RetVal.Version = RetVal.RequestParameters["oauth_version"];
            }

            RetVal.RequestMethod = context.RequestMethod;

            RetVal.CreateDigitalSignature();

            return RetVal;

        }

        /// <summary>
        /// Names match case-sensitively. Any other value, including a lower-case hmac-sha1 or a
        /// missing method, falls back to PLAINTEXT.
        /// </summary>
        private SignatureMethod GetSignatureMethod(string name)
        {
            switch (name)
            {
                case "HMAC-SHA1":
                    return SignatureMethod.HMAC_SHA1;
                case "RSA-SHA1":
                    return SignatureMethod.RSA_SHA1;
                default:
                    return SignatureMethod.PLAINTEXT;
            }
        }

        private string GetConsumerSecret(string consumerKey)
        {
            var service = new OAuthService();
            return service.GetConsumerSecret(consumerKey);
        }

        /// <summary>
        /// The token type comes from the path: a path ending in _token, case ignored (for example
        /// one ending in access_token), is a request-token call. Other paths look up an access
        /// token, store it in AccessToken and return its secret, or null when the token is unknown.
        /// </summary>
        private string GetTokenSecret(string token, string consumerKey, string uriPath)
        {
            // authenticate carries the request token that the sign-in authorizes.
            TokenType tokenType = uriPath.EndsWith("_token", StringComparison.OrdinalIgnoreCase) || uriPath.EndsWith("/authenticate", StringComparison.OrdinalIgnoreCase) ? TokenType.Request : TokenType.Access;
            var service = new OAuthService();

            if (tokenType == TokenType.Access)
            {
                AccessToken = service.GetAccessToken(token);
                if (AccessToken == null) { return null; }
                return AccessToken.Secret;
                
            }
            else
            {   
                return service.GetTokenSecret(consumerKey, token, TokenType.Request);
            }
        }
    }
}
