using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using MelreTix.Service.Core;
using MelreTix.Service.Exceptions;
using Newtonsoft.Json;
using Obvetro.Workflow.AppService;

namespace MelreTix.Service
{
    /// <summary>
    /// The operations of region "Token/Auth System" of IRestService, plus Precache and Healthcheck.
    /// They are built from Obvetro.Workflow.AppService's OAuthService (request token, authorization, exchange, logout) and
    /// Token.SecurityService (sign-in). A tenant is reachable only when it is loaded, which needs its
    /// licence, and every sign-in below also refuses a tenant without one.
    /// </summary>
    public partial class ObvetroService
    {
        // A guest's access token lasts five minutes; a temporary guest token is announced for an hour.
        private const int GuestTokenSeconds = 300;
        private const int TempGuestTokenSeconds = 3600;

        /// <summary>A new request token of the signing consumer: "oauth_token=...&amp;oauth_token_secret=...".</summary>
        public string RequestToken()
        {
            return new OAuthService().CreateRequestTokenSecret(_consumer);
        }

        public string Auth_RequestToken()
        {
            return RequestToken();
        }

        /// <summary>
        /// A request token authorized in advance (PreAuthorized) for guest endpoints of the data
        /// instance: [null, seconds, token]. The user is set when the guest signs in.
        /// </summary>
        public string RequestTempGuestToken(string di)
        {
            GuestInstance(di);
            var oauth = new OAuthService();
            string requestToken = TokenOf(oauth.CreateRequestTokenSecret(_consumer));
            oauth.AuthorizeRequestToken(null, requestToken, di, true, Obvetro.Common.Constants.EndpointAccess.GUEST_ENDPOINT);
            return JsonConvert.SerializeObject(new object[] { null, TempGuestTokenSeconds, requestToken });
        }

        /// <summary>
        /// An access token of the data instance's guest account, for guest endpoints only and
        /// valid for five minutes: [user_id, seconds, token].
        /// </summary>
        public string RequestGuestToken(string di)
        {
            Token guest = GuestInstance(di);
            int expires = (int)(DateTime.UtcNow.AddSeconds(GuestTokenSeconds) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            string accessToken = TokenOf(IssueAccessToken(guest.UserID, di, expires, Obvetro.Common.Constants.EndpointAccess.GUEST_ENDPOINT));
            return JsonConvert.SerializeObject(new object[] { guest.UserID, GuestTokenSeconds, accessToken });
        }

        /// <summary>
        /// An access token for API endpoints for a user of the consumer's data instance (by contact
        /// SID or user name). The consumer must allow programmatic access.
        /// </summary>
        public string RequestAPIToken(string user_id)
        {
            if (!_consumer.AllowProgrammaticAccess)
                throw new AuthorizationException("This consumer may not request API tokens.");
            string location = _consumer.DataInstanceID;
            RequireLicensedInstance(location);
            Token system = Token.SecurityService.SystemToken(location);
            var contacts = new Contact.ContactService(system);
            Obvetro.Workflow.AppService.Contact contact = (contacts.IsGuid(user_id)
                ? contacts.List(user_id, false, ContactSelectType.ById)
                : contacts.List(user_id, false, ContactSelectType.ByUsername)).FirstOrDefault();
            if (contact == null)
                throw new AuthenticationException("Unknown user " + user_id + ".");
            return TokenOf(IssueAccessToken(contact.SID, location, int.MinValue, EndpointContext.ApiUser));
        }

        /// <summary>
        /// Exchanges the authorized request token that signed the call for an access token:
        /// "oauth_token=...&amp;oauth_token_secret=...".
        /// </summary>
        public string ExchangeToken()
        {
            return new OAuthService().ExchangeTokenForAccess(_consumer, _oauthToken);
        }

        public string Auth_ExchangeToken()
        {
            return ExchangeToken();
        }

        /// <summary>
        /// The status of a request token of the calling consumer (Created, Authorized, Exchanged,
        /// ...), once its secret is shown: {"verifier": status}.
        /// </summary>
        public string GetTokenVerifier(string token, string secret)
        {
            var oauth = new OAuthService();
            CheckRequestTokenSecret(oauth, token, secret);
            object status = oauth.GetRequestTokenStatus(token);
            return JsonConvert.SerializeObject(new Dictionary<string, object> { { "verifier", ((TokenStatus)Convert.ToInt32(status)).ToString() } });
        }

        /// <summary>
        /// Signs a user in with e-mail or user name (Base64) and password, in the consumer's data
        /// instance, and authorizes the request token that signed the call for that user. The
        /// credentials are name/value rows: email (or username) and password.
        /// </summary>
        public string Authenticate(object[][] credentials)
        {
            Dictionary<string, object> rows = credentials.Where(r => r != null && r.Length > 1)
                .ToDictionary(r => r[0].ToString().ToLowerInvariant(), r => r[1]);
            object name = rows.ContainsKey("email") ? rows["email"] : rows.ContainsKey("username") ? rows["username"] : rows.ContainsKey("user") ? rows["user"] : null;
            object password = rows.ContainsKey("password") ? rows["password"] : null;
            if (name == null || password == null)
                throw new BadRequestException("Credentials need an email (or username) and a password.");

            string location = _consumer.DataInstanceID;
            Token user = new Token.SecurityService().Authenticate(Encoding.UTF8.GetString(Convert.FromBase64String(name.ToString())), password.ToString(), location, AuthenticationType.Database);
            if (user == null)
                throw new AuthenticationException("Invalid user name or password.");
            new OAuthService().AuthorizeRequestToken(user.UserID, _oauthToken, location);
            return UserInfo(user, null);
        }

        /// <summary>
        /// Signs a user (Base64 user name) in for a consumer that may authenticate remotely, on the
        /// strength of its request token and secret, and returns the user with an access token that
        /// expires at the given Unix time (0: the token's own expiry).
        /// </summary>
        public string RemoteAuthenticate(string user, string token, string secret, int expires)
        {
            if (!_consumer.AllowRemoteAuthentication)
                throw new AuthorizationException("This consumer may not authenticate users remotely.");
            var oauth = new OAuthService();
            CheckRequestTokenSecret(oauth, token, secret);

            string location = _consumer.DataInstanceID;
            // The consumer vouches for the user, so no password is checked (the pass-through path
            // of Windows sign-in); the data instance must still be licensed.
            Token signedIn = new Token.SecurityService().Authenticate(Encoding.UTF8.GetString(Convert.FromBase64String(user)), string.Empty, location, AuthenticationType.Windows);
            if (signedIn == null)
                throw new AuthenticationException("Unknown user.");
            oauth.AuthorizeRequestToken(signedIn.UserID, token, location);
            return UserInfo(signedIn, oauth.ExchangeTokenForAccess(_consumer, token, expires));
        }

        /// <summary>Ends the caller's access token: {"logout": true|false}.</summary>
        public string Logout()
        {
            bool loggedOut = new OAuthService(_userToken).Logout(_oauthToken);
            return JsonConvert.SerializeObject(new Dictionary<string, object> { { "logout", loggedOut } });
        }

        /// <summary>
        /// Warms a cache of a loaded data instance: "notification-custom" loads the notification
        /// templates, "file" opens the file store. Returns 200.
        /// </summary>
        public int Precache(string data_instance_id, string cachetype)
        {
            if (new SystemSettings.SystemSettingsService().LoadAllDataInstancesFromDB()[(data_instance_id ?? string.Empty).ToLowerInvariant()] == null)
                throw new BadRequestException("No loaded data instance " + data_instance_id + ".");
            Token system = Token.SecurityService.SystemToken(data_instance_id);
            switch ((cachetype ?? string.Empty).ToLowerInvariant())
            {
                case "notification-custom":
                    new NotificationTemplateService(system).ListTemplates();
                    break;
                case "file":
                    new Obvetro.Workflow.AppService.Files.Files(ConfigurationManager.AppSettings["mongo_connection"], system.DataID);
                    break;
                default:
                    throw new BadRequestException("Unknown cache type " + cachetype + ".");
            }
            return 200;
        }

        /// <summary>"OK" when the consumers database and Redis answer; otherwise the error is thrown.</summary>
        public string Healthcheck()
        {
            var oauth = new OAuthService();
            var consumers = oauth.GetConsumersProvider();
            try
            {
                consumers.GetScalar("select 1");
            }
            finally
            {
                consumers.CloseConnection();
            }
            oauth.GetRedisDB().Ping();
            return "OK";
        }

        // Only a licensed tenant is loaded (SystemSettings); one that is not has no system account or
        // users, and Obvetro.Workflow.AppService's SystemToken fails on it, so an API token checks this first.
        private static void RequireLicensedInstance(string location)
        {
            var instance = new SystemSettings.SystemSettingsService().LoadAllDataInstancesFromDB()[(location ?? string.Empty).ToLowerInvariant()] as DataInstance;
            if (instance == null || instance.License == null)
                throw new AuthenticationException("No licensed data instance " + location + ".");
        }

        // The guest account of a data instance that the signing consumer serves.
        private Token GuestInstance(string di)
        {
            if (!string.IsNullOrEmpty(_consumer.DataInstanceID) && !string.Equals(_consumer.DataInstanceID, di, StringComparison.OrdinalIgnoreCase))
                throw new AuthorizationException("This consumer does not serve " + di + ".");
            Token guest = new Token.SecurityService().AuthenticateAsGuest(di);
            if (guest == null)
                throw new AuthenticationException("Guest access is not available for " + di + ".");
            return guest;
        }

        // Request token, authorization for the user and endpoints, exchange: the access token pair.
        private string IssueAccessToken(string userSid, string location, int expires, params int[] endpoints)
        {
            var oauth = new OAuthService();
            string requestToken = TokenOf(oauth.CreateRequestTokenSecret(_consumer));
            if (!oauth.AuthorizeRequestToken(userSid, requestToken, location, false, endpoints))
                throw new AuthenticationException("Unknown data instance " + location + ".");
            return oauth.ExchangeTokenForAccess(_consumer, requestToken, expires);
        }

        private void CheckRequestTokenSecret(OAuthService oauth, string token, string secret)
        {
            if (string.IsNullOrEmpty(token) || secret == null || oauth.GetTokenSecret(_consumer.Key, token, TokenType.Request) != secret)
                throw new AuthenticationException("Unknown request token or secret.");
        }

        // The oauth_token of "oauth_token=...&oauth_token_secret=...".
        private static string TokenOf(string tokenPair)
        {
            return tokenPair.Split('&')[0].Split('=')[1];
        }

        private static string UserInfo(Token user, string accessTokenPair)
        {
            var info = new Dictionary<string, object>
            {
                { "user_id", user.UserID }, { "user_name", user.UserName },
                { "first_name", user.NameFirst }, { "last_name", user.NameLast }, { "data_instance", user.DataID }
            };
            if (accessTokenPair != null)
            {
                foreach (string pair in accessTokenPair.Split('&'))
                    info[pair.Split('=')[0]] = pair.Split('=')[1];
            }
            return JsonConvert.SerializeObject(info);
        }
    }
}
