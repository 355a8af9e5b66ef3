/*
 * Issues, authorizes, exchanges, looks up and revokes request and access tokens held in the
 * consumers database, and turns an access token into a cached per-user delegate Token.
 * AuthorizeRequestToken moves a Created or PreAuthorized request token to Authorized or
 * PreAuthorized. ExchangeTokenForAccess accepts only Authorized ones, marks them Exchanged and
 * inserts the access token. GenerateRestrictedAccessToken runs those steps in one call. Consumer
 * records come from a shared cache filled by CacheConsumerList, which also writes each consumer to
 * Redis. GetDelegateToken reads the delegate Token from the cache and falls back to
 * CacheDelegateToken, which builds it from the access-token row and the user's CONTACT row.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using newtonsoft_json = Newtonsoft.Json;
using Obvetro.DataService;
using Obvetro.ObjConversionService;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// The cache accessors come from BaseService; the delegate-token cache is read and written
    /// through separate BaseService instances built on "consumers" tokens.
    /// </summary>
    public class OAuthService: BaseService
    {

        #region constructors

        public OAuthService(){ }
        public OAuthService(Token token) : base(token)
        {
        }
        #endregion


        // ------------------- helper methods --------------------------------

        #region consumer methods

        public Consumer GetConsumerRecord(string consumerKey)
        {
            // Consumers come from the shared cache; on a miss CacheConsumerList reloads every
            // non-deleted OAUTH_CONSUMER row, stores the list in the cache and returns it.
            var cachedConsumers = GetCachedObject(CacheSettingKey.Consumers);
            if (cachedConsumers == null)
            {
                // Assuming this call puts the result in the cache
                cachedConsumers = CacheConsumerList();
            }

            // Both sides are lowered with ToLowerInvariant, so "AppKey" finds a consumer stored as
            // "appkey". A null consumerKey throws NullReferenceException, and no match makes First
            // throw InvalidOperationException.
            return (cachedConsumers as List<Consumer>).Where(c => c.Key.ToLowerInvariant().Equals(consumerKey.ToLowerInvariant())).First();
        }

        public Consumer GetConsumerRecordBySID(string consumerSID)
        {
            var cachedConsumers = GetCachedObject(CacheSettingKey.Consumers);
            if (cachedConsumers == null)
            {
                // Assuming this call puts the result in the cache
                cachedConsumers = CacheConsumerList();
            }

            // SID comparison is exact and case-sensitive against the value ParseGuid produced for
            // CONSUMER_GUID; with no match First throws.
            return (cachedConsumers as List<Consumer>).Where(c => c.SID.Equals(consumerSID)).First();
        }


        public Consumer GetConsumerRecordByDataInstanceID(string sDataInstanceID)
        {
            var cachedConsumers = GetCachedObject(CacheSettingKey.Consumers);
            if (cachedConsumers == null)
            {
                // Assuming this call puts the result in the cache
                cachedConsumers = CacheConsumerList();
            }
            List<Consumer> lConsumers = cachedConsumers as List<Consumer>;
            // Linear scan with ordinal == comparison; the first consumer with that DataInstanceID
            // wins.
            for (int i = 0; i < lConsumers.Count; i++)
            {
                if (sDataInstanceID == lConsumers[i].DataInstanceID)
                {
                    return lConsumers[i];
                }
            }
            // With an empty consumer list this index throws ArgumentOutOfRangeException.
            return lConsumers[0];// avoids an "endless" loop when the instance was deleted from consumers
        }


        public string GetConsumerSecret(string consumerKey)
        {
            
            // The SQL parameter is cRecord.Key, the stored spelling, so a caller's differently
            // cased key still reaches the right CONSUMER_KEY row. The secret is re-read from the
            // database rather than taken from the cached Consumer.Secret.
            Consumer cRecord = GetConsumerRecord(consumerKey);
            if (cRecord != null)
            {
                Provider prov = GetConsumersProvider();
                string strSql = "select SECRET from OAUTH_CONSUMER where CONSUMER_KEY = @consumer_key and DELETED_DATE is NULL";
                prov.AddParameter("@consumer_key", DbType.String, cRecord.Key);
                return prov.GetScalar(strSql) as string;
            }
            else
            {
                throw new Exception("No consumer key exists.",new Exception(GetType().Name));
            }
        }

        public string GetTokenSecret(string consumerKey, string token, TokenType tokenType)
        {
            Consumer cRecord = GetConsumerRecord(consumerKey);
            if (cRecord != null)
            {
                Provider prov = GetConsumersProvider();


                string strSql;
                // TokenType.Request reads the request-token table; any other TokenType reads the
                // access-token table.
                if (tokenType == TokenType.Request)
                {
                    strSql =
                        "select SECRET from OAUTH_REQUEST_TOKEN where REQ_TOKEN = @token";

                }
                else
                {
                    strSql =
                        "select SECRET from OAUTH_ACCESS_TOKEN where ACC_TOKEN = @token";
                }

                // new Guid(token) rejects a non-GUID token with FormatException, and ToString()
                // normalises it: a 32-digit "N" token becomes the hyphenated 8-4-4-4-12 form used
                // in every token-table query here.
                prov.AddParameter("@token", DbType.Guid, new Guid(token).ToString());

                object result = prov.GetScalar(strSql);
                // A DBNull scalar becomes an exception; any other value is returned as the SECRET
                // string.
                return result == DBNull.Value ? throw new Exception("Token does not exist") : result as string;

            }
            else
            {
                throw new Exception("Consumer does not exist.",new Exception(GetType().Name));
            }
        }



        public Token GetSystemToken(string consumerKey)
        {
            // Resolves the consumer by case-insensitive key and builds a system token for that
            // consumer's DataInstanceID.
            return Token.SecurityService.SystemToken(GetConsumerRecord(consumerKey).DataInstanceID);
        }

        public Token GetDelegateToken(string token) { return GetDelegateToken(token,true); }
        public Token GetDelegateToken(string token, bool checkCache)
        {
            // The cache read below goes through a BaseService on this token, with the access token
            // passed as the entry key.
            Token sys = new Token(null, "consumers", null,null,null,null, token, DateTime.MinValue);
            Token delegateToken = null;
            // cache with the access token as a key if not found get from database and cache
            if(checkCache) {
                delegateToken = new BaseService(sys).GetCachedObject(CacheSettingKey.DelegateToken, token) as Token;
            }

            // With checkCache false the cache is skipped, and CacheDelegateToken rebuilds and
            // re-caches the token. A null result means the token's user has no CONTACT row.
            if (delegateToken == null)
            {
                delegateToken = CacheDelegateToken(token) as Token;
            }
            else if(delegateToken._activityDate < DateTime.UtcNow.AddSeconds(-30))
            {
                // A cached token refreshes its activity date and concurrent-user records only when
                // the last activity is over 30 seconds old: activity at 12:00:00 and a call at
                // 12:00:31 triggers it, a call at 12:00:20 does not.
                delegateToken._activityDate = DateTime.UtcNow;
                Token.SecurityService sec = new Token.SecurityService();
                sec.RemoveExpiredUsers(delegateToken);
                sec.UpdateConcurrentUser(delegateToken);
            }
            return delegateToken;

        }

        /// <summary>
        /// Builds the delegate Token for an access token. It validates the access token, resolves
        /// its data-instance name and consumer, and reads the verified user's CONTACT row in that
        /// instance. It then caches the result under the access token, records a concurrent user
        /// and caches role permissions. Returns null when the contact row is missing.
        /// </summary>
        public object CacheDelegateToken(string token)
        {
            // sqlid records the last step reached, and the catch puts it at the front of the
            // rethrown message: "At 4 for ..." means the CONTACT query itself failed.
            string sqlid = "1";
            string instanceSid = "";
            string sAccTokenMessage = "";
            OAuthToken accToken = null;
            try
            {
                try
                {
                    // The access-token error (no row, several rows or expired) is kept in
                    // sAccTokenMessage instead of thrown here, so the final exception text can
                    // include it.
                    accToken = GetAccessTokenThrowException(token);
                }
                catch(Exception x) {
                    sAccTokenMessage = x.Message;
                }
                if (accToken == null)
                {
                    sqlid = "1.5";
                }
                string instanceName = GetDataInstanceName(accToken.DataInstanceSID);

                sqlid = "2";
                // An unknown consumer SID makes First throw here, which stops the delegate token
                // from being built.
                Consumer c = GetConsumerRecordBySID(accToken.ConsumerSID);
                // get the correct data instance from the token and then get the display name for the user
                Token sys = Token.SecurityService.SystemToken(instanceName);

                sqlid = "3";

                // The CONTACT query runs against the token's own data instance, through a system
                // token for that instance name, not against the consumers database.
                DataService data = new DataService(sys);

                string strSql = @"select CONTACT_GUID,LANGUAGE_GUID,TIMEZONE, LOCALE
                            from CONTACT
                           WHERE CONTACT_GUID = @contact_guid";

                sqlid = "3.5";

                // VerifiedSID is the DELEGATED_GUID from the access-token row, the user the token
                // was issued for.
                data.Provider.AddParameter("@contact_guid", DbType.Guid, accToken.VerifiedSID);

                sqlid = "4";

                DataTable dt = data.Provider.DataTable(strSql);

                Token delegateToken = null;
                sqlid = "5";

                // Only the first returned row is read, and its columns are taken by position in
                // SELECT order: CONTACT_GUID, LANGUAGE_GUID, TIMEZONE, LOCALE.
                if (dt.Rows.Count > 0)
                {
                    sqlid = "6";
                    // instanceSid receives CONTACT_GUID and becomes the Token's first argument; it
                    // also appears in the error message if a later step fails.
                    instanceSid = ParseGuid(dt.Rows[0][0]);
                    sqlid = "6.5";



                    string languageSID = ParseGuid(dt.Rows[0][1]);

                    sqlid = "7";
                    string timeZone = dt.Rows[0][2].ToString();

                    sqlid = "8";
                    string locale = dt.Rows[0][3].ToString();


                    sqlid = "9";
                    // The third argument is the literal "en-US"; the user's language travels
                    // separately as languageSID.
                    delegateToken = new Token(instanceSid, instanceName, "en-US", languageSID,
                                              timeZone, locale, token, DateTime.UtcNow);
                    sqlid = "10";
                    // ConcurrentID holds the access token in the same normalised hyphenated GUID
                    // text that the token tables are queried with.
                    delegateToken.ConcurrentID = new Guid(token).ToString();
                    sqlid = "11";
                    delegateToken._activityDate = DateTime.UtcNow;
                    sqlid = "12";

                }

                if (delegateToken == null)
                {
                    return null;
                }

                // The cache write goes through a Token whose token argument is null, while
                // GetDelegateToken reads through one carrying the access token. Both pass the
                // access token explicitly as the entry key.
                Token systemToken = new Token(null, "consumers", null,null,null,null, null, DateTime.MinValue);
                sqlid = "13";
                // don't set the cache key to the delegate token
                new BaseService(systemToken).SetCachedObject(CacheSettingKey.DelegateToken, delegateToken, token);
                sqlid = "14";

                Token.SecurityService sec = new Token.SecurityService();
                // Registers the session as a concurrent user; GetDelegateToken repeats this for
                // cached tokens whose activity is over 30 seconds old.
                sec.UpdateConcurrentUser(delegateToken);
                sqlid = "15";

                // A missing contact has already returned null above, so this runs only for a
                // found user.
                DataInstance di = delegateToken.GetDataInstance();

                sqlid = "16";

                if (delegateToken != null)
                {
                    new Role.RoleService(delegateToken).CachePermissions();
                }

                sqlid = "17";
                return delegateToken;

            }
            catch (Exception ex)
            {
                // The rethrown message chains the step marker, the contact GUID (empty if that row
                // wasn't reached), the access token and any access-token lookup error ahead of the
                // original message. The original exception stays as InnerException.
                String sMessage = "At " + sqlid + " for " + instanceSid + " ";
                if (token != null)
                {
                    sMessage += " token is " + token + " ";
                }
                else
                {
                    sMessage += " token is null ";
                }
                sMessage += " sAccTokenMessage is " + sAccTokenMessage;
                throw new Exception(sMessage + ex.Message, ex);
            }
        }

        /// <summary>
        /// Records that an access token may reach a file. The access token must exist exactly once
        /// and be unexpired, and its consumer must exist. Then a FILE_ACCESS_TOKENS row is written
        /// in the token's data instance with no expiration, created by the system token's user.
        /// </summary>
        public void CreateFileAccessToken(string oauthAccessTokenSid, string fileSid, string ownerType, string ownerSid, string context)
        {
            OAuthToken accToken = GetAccessTokenThrowException(oauthAccessTokenSid);
            string instanceName = GetDataInstanceName(accToken.DataInstanceSID);

            Consumer c = GetConsumerRecordBySID(accToken.ConsumerSID); // test if consumer is valid

            // need to get user/instance info
            // get the correct data instance from the token and then get the display name for the user
            Token sys = Token.SecurityService.SystemToken(instanceName);

            DataService data = new DataService(sys);

            Provider prov = data.Provider;

            string strSql = @"INSERT INTO FILE_ACCESS_TOKENS
                    (OAUTH_ACCESS_TOKEN_GUID,
                     FILE_GUID,
                     TOKEN_OWNER_TYPE,
                     TOKEN_OWNER_GUID,
                     CONTEXT,
                     EXPIRATION_DATE_TIME,
                     CREATED_DATE,
                     CREATED_BY)
                   VALUES
                    (@token_guid,
                     @file_guid,
                     @owner_type,
                     @owner_guid,
                     @context,
                     @expiration_date,
                     @created_date,
                     @created_by)";

            // oauthAccessTokenSid is bound as given rather than normalised through new Guid, as
            // the token-table queries do.
            prov.AddParameter("@token_guid", DbType.Guid, oauthAccessTokenSid);
            prov.AddParameter("@file_guid", DbType.Guid, fileSid);
            prov.AddParameter("@owner_type", DbType.String, ownerType);
            prov.AddParameter("@owner_guid", DbType.Guid, ownerSid);
            prov.AddParameter("@context", DbType.String, context);
            prov.AddParameter("@expiration_date", DbType.DateTime, DBNull.Value);
            prov.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
            prov.AddParameter("@created_by", DbType.Guid, sys.UserID);

            prov.ExecuteNonQuery(strSql);

        }

        /// <summary>
        /// Creates a request token with status Created for the consumer and returns it with a
        /// RandomString(10) secret as
        /// "oauth_token=&lt;token&gt;&amp;oauth_token_secret=&lt;secret&gt;".
        /// GenerateRestrictedAccessToken parses the token back out of that text.
        /// </summary>
        public string CreateRequestTokenSecret(Consumer consumer)
        {
            Provider prov = GetConsumersProvider();

            string strSql = @"insert into OAUTH_REQUEST_TOKEN
                            (REQ_TOKEN,SECRET,CONSUMER_GUID,CREATED_DATE,STATUS)
                           values
                             (@req_token,@secret,@consumer_guid,@created_date,@status)";

            // GenerateToken yields "N" format (32 hex digits, no hyphens), which new Guid parses
            // for storage, so the returned text and the stored GUID name the same token.
            string token = GenerateToken();
            string secret = RandomString(10);

            // Will not allow database SID generation here because they want to compare the token generated with the
            // token we send back...
            prov.AddParameter("@req_token", DbType.Guid, new Guid(token).ToString());
            prov.AddParameter("@consumer_guid", DbType.Guid, consumer.SID);
            prov.AddParameter("@secret", DbType.String, secret);
            prov.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
            prov.AddParameter("@status", DbType.Int32, (int)TokenStatus.Created);

            prov.ExecuteNonQuery(strSql);

            return
                string.Format("oauth_token={0}&oauth_token_secret={1}"
                    , token
                    , secret);
        }


        /// <summary>
        /// In the full overload, an expires of int.MinValue means none was given, and 0 is treated
        /// the same way.
        /// </summary>
        private string CreateAccessTokenSecret(Consumer consumer, OAuthToken reqToken, int expires)
        {
           return CreateAccessTokenSecret(consumer, reqToken, null, expires);
        }
        private string CreateAccessTokenSecret(Consumer consumer, OAuthToken reqToken, string overrideAccessTokenVal)
        {
            return CreateAccessTokenSecret(consumer, reqToken, overrideAccessTokenVal, int.MinValue);
        }
        private string CreateAccessTokenSecret(Consumer consumer, OAuthToken reqToken)
        {
            return CreateAccessTokenSecret(consumer, reqToken, null, int.MinValue);
        }
        /// <summary>
        /// Inserts the access-token row for an exchanged request token, copying its verified user,
        /// data instance and permissions. Returns the new token and secret in the same text form as
        /// CreateRequestTokenSecret.
        /// </summary>
        private string CreateAccessTokenSecret(Consumer consumer, OAuthToken reqToken, string overrideAccessTokenVal, int expires)
        {
            Provider prov = GetConsumersProvider();


            string strSql = @"insert into OAUTH_ACCESS_TOKEN
                            (ACC_TOKEN,REQ_TOKEN,SECRET,DELEGATED_GUID,DATA_INSTANCE_GUID,DELEGATED_DATE,CONSUMER_GUID,EXPIRES,PERMISSIONS)
                           values
                             (@acc_token,@req_token,@secret,@delegated_guid,@instance_guid,@delegated_date,@consumer_guid,@expires,@permissions)";

            // generate tokens
            string token = overrideAccessTokenVal ?? GenerateToken();
            string secret = RandomString(10);

            // With an override value, any expired access-token row already using it is deleted
            // first, so a later lookup finds one row rather than two, which
            // GetAccessTokenThrowException rejects. An unexpired row is left alone, since the
            // delete matches only EXPIRES < now.
            if (overrideAccessTokenVal != null)
            {
                // The DELETE runs on its own Provider so its parameters don't mix with the INSERT
                // parameters being built on prov.
                Provider delProv = GetConsumersProvider();
                delProv.AddParameter("@acc_token", DbType.Guid, new Guid(token).ToString());
                delProv.AddParameter("@now", DbType.DateTime, DateTime.UtcNow);
                delProv.ExecuteNonQuery(@"delete from OAUTH_ACCESS_TOKEN where ACC_TOKEN = @acc_token and EXPIRES < @now");
            }

            // Will not allow database SID generation here because they want to compare the token generated with the
            // token we send back...
            prov.AddParameter("@acc_token", DbType.Guid, new Guid(token).ToString());
            prov.AddParameter("@req_token", DbType.Guid, new Guid(reqToken.Token).ToString());

            prov.AddParameter("@secret", DbType.String, secret);
            prov.AddParameter("@delegated_guid", DbType.Guid, reqToken.VerifiedSID);
            prov.AddParameter("@instance_guid", DbType.Guid, reqToken.DataInstanceSID);
            prov.AddParameter("@delegated_date", DbType.DateTime, DateTime.UtcNow);
            prov.AddParameter("@consumer_guid", DbType.Guid, consumer.SID);


            // expires is Unix time in seconds: 86400 gives the epoch plus one day, and
            // ToUniversalTime leaves that Utc value unchanged. Otherwise reqToken.ExpiresDate is
            // used, which GetRequestToken never fills, so @expires gets DateTime.MinValue.
            if (expires != int.MinValue && expires != 0)
            {

                DateTime dtExpire = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
                dtExpire = dtExpire.AddSeconds(expires).ToUniversalTime();
                reqToken.ExpiresDate = dtExpire;
            }



            prov.AddParameter("@expires", DbType.DateTime, reqToken.ExpiresDate);
            // Permissions are stored back as bytes. A 300-bit set written by AuthorizeRequestToken
            // as 38 bytes reads back as 304 bits, and ToByteArray turns that into 38 bytes again.
            prov.AddParameter("@permissions", DbType.Binary, reqToken.Permissions == null ? null : ToByteArray(reqToken.Permissions));

            prov.ExecuteNonQuery(strSql);


            return
                string.Format("oauth_token={0}&oauth_token_secret={1}"
                    , token
                    , secret);
        }

        /// <summary>
        /// Allows the consumer to authorize the access token.  The user_sid for the user is supplied to create the access token.
        /// </summary>
        public bool AuthorizeRequestToken(string user_sid, string token, string instance)
        {
            // The null reaches the params array directly, so PERMISSIONS is set to NULL, and the
            // token is authorized, not pre-authorized.
            return AuthorizeRequestToken(user_sid, token, instance, false, null);
        }
        
        /// <summary>
        /// Marks a request token as verified by a user in a named data instance. It returns false
        /// without touching the token when the instance name isn't found. It throws when the token
        /// is missing or its status is neither Created nor PreAuthorized, so a pre-authorized token
        /// can later be authorized, but an Authorized or Exchanged one cannot be re-authorized.
        /// </summary>
        public bool AuthorizeRequestToken(string user_sid, string token, string instance, bool preauth, params int[] arrEndpointPermissions)
        {
            string strInstanceSid = GetDataInstanceSID(instance);

            // Instance SID not found for the instance name, don't allow the token authorization
            if (string.IsNullOrEmpty(strInstanceSid))
            {
                return false;
            }

            OAuthToken rToken = GetRequestToken(token);

            if (rToken == null)
            {
                throw new Exception("Request token/secret does not exist");
            }
            else if (rToken.Status != TokenStatus.Created && rToken.Status != TokenStatus.PreAuthorized)
            {
                throw new Exception("Token cannot be authorized. Current status is [" + rToken.Status.ToString() + "]");
            }

            Provider prov = GetConsumersProvider();


            string strSql = @"update OAUTH_REQUEST_TOKEN
                            set 
                                STATUS = @status,
                                VERIFIED_BY = @verified_by,
                                VERIFIED_INSTANCE_GUID = @instance_guid,
                                VERIFIED_DATE = @verified_date,
                                PERMISSIONS = @permissions
                            WHERE 
                                REQ_TOKEN = @req_token";

            prov.AddParameter("@req_token", DbType.Guid, new Guid(token).ToString());
            prov.AddParameter("@verified_date", DbType.DateTime, DateTime.UtcNow);
            prov.AddParameter("@instance_guid", DbType.Guid, strInstanceSid);
            // A null user_sid keeps the user stored by an earlier authorization, as when a
            // pre-authorization names the user and a later call passes null.
            prov.AddParameter("@verified_by", DbType.Guid, user_sid ?? rToken.VerifiedSID);
            prov.AddParameter("@status", DbType.Int32, preauth ? (int)TokenStatus.PreAuthorized : (int)TokenStatus.Authorized);


            // convert arrEndpointPermissions to a FLAG

            byte[] btArr = null;
            // Each permission number sets one bit in a 300-bit set, packed low bit first: {3, 9}
            // gives byte 0 = 0x08 and byte 1 = 0x02 out of 38 bytes. A number below 0 or above 299
            // throws ArgumentOutOfRangeException. Null permissions store NULL, replacing earlier
            // ones.
            if (arrEndpointPermissions != null)
            {
                BitArray myBA = new BitArray(300, false); // initial false value
                foreach (int intPerm in arrEndpointPermissions)
                {
                    myBA[intPerm] = true;
                }
                btArr = ToByteArray(myBA);
            }


            prov.AddParameter("@permissions", DbType.Binary, btArr);
            prov.ExecuteNonQuery(strSql);

            return true;

        }

        public string GenerateRestrictedAccessToken(string sDataInstanceID, string sUserSID, params int[] iArrEndpointPermissions)
        {
            return GenerateRestrictedAccessToken(sDataInstanceID, sUserSID, null,iArrEndpointPermissions);
        }
        /// <summary>
        /// Issues an access token in one call: finds the data instance's consumer (or the first
        /// consumer), creates a request token, authorizes it with the given permissions and
        /// exchanges it. If AuthorizeRequestToken returns false, the request token stays Created
        /// and ExchangeTokenForAccess throws.
        /// </summary>
        public string GenerateRestrictedAccessToken(string sDataInstanceID, string sUserSID,string overrideTokenVal, params int[] iArrEndpointPermissions)
        {
            // With an override value, an existing unexpired access token under that value is
            // returned as is. A missing one is created, and an expired one gets a new token under
            // the same value.
            if (overrideTokenVal != null && !string.IsNullOrEmpty(GetTokenDelegate(overrideTokenVal)))
            {
                OAuthToken oathToken = GetAccessToken(overrideTokenVal);
                if (oathToken != null)
                {
                    return oathToken.Token;
                }
            }

            Consumer consRecord = GetConsumerRecordByDataInstanceID(sDataInstanceID);
            // The token is cut out of "oauth_token=X&oauth_token_secret=Y": splitting on '&' gives
            // "oauth_token=X", and splitting that on '=' gives X.
            string sReqTokenId = CreateRequestTokenSecret(consRecord).Split('&')[0].Split('=')[1];
            AuthorizeRequestToken(sUserSID, sReqTokenId, sDataInstanceID, false, iArrEndpointPermissions);
            string sAccToken = ExchangeTokenForAccess(consRecord, sReqTokenId, overrideTokenVal).Split('&')[0].Split('=')[1];

            return sAccToken;
        }

        /// <summary>
        /// Returns the raw STATUS scalar, the TokenStatus integer, without converting it.
        /// </summary>
        public object GetRequestTokenStatus(string token)
        {
            Provider prov = GetConsumersProvider();

            string strSql = @"select STATUS 
                                from OAUTH_REQUEST_TOKEN
                            where REQ_TOKEN = @req_token";

            prov.AddParameter("@req_token", DbType.Guid, new Guid(token).ToString());

            return prov.GetScalar(strSql);
        }

        /// <summary>
        /// Matches INSTANCE_NAME case-insensitively after trimming, among instances not deleted.
        /// AuthorizeRequestToken treats a null or empty result as not found.
        /// </summary>
        internal string GetDataInstanceSID(string instance_name)
        {
            Provider prov = GetConsumersProvider();


            string strSql = @"select DATA_INSTANCE_GUID 
                                from DATA_INSTANCE
                            where LOWER(INSTANCE_NAME) = LOWER(@instance_name) AND DELETED_DATE IS NULL";

            prov.AddParameter("@instance_name", DbType.String, instance_name.Trim());

            return ParseGuid(prov.GetScalar(strSql));
        }

        /// <summary>
        /// Unlike GetDataInstanceSID, this lookup does not exclude deleted instances.
        /// </summary>
        private string GetDataInstanceName(string instance_sid)
        {
            Provider prov = GetConsumersProvider();


            string strSql = @"select INSTANCE_NAME 
                                from DATA_INSTANCE
                            where DATA_INSTANCE_GUID = @instance_guid";

            prov.AddParameter("@instance_guid", DbType.Guid, instance_sid);

            return prov.GetSingleItem(strSql);
        }

        /// <summary>
        /// Returns null when no row matches; with several rows the last one read wins. ExpiresDate,
        /// ConsumerSID and Secret are not filled, so ExpiresDate stays DateTime.MinValue.
        /// </summary>
        public OAuthToken GetRequestToken(string token)
        {
            Provider prov = GetConsumersProvider();

            OAuthToken result = null;

            string strSql =
                @"select REQ_TOKEN, STATUS, VERIFIED_DATE,VERIFIED_BY,VERIFIED_INSTANCE_GUID,PERMISSIONS
                                from OAUTH_REQUEST_TOKEN
                            where REQ_TOKEN = @req_token";



            prov.AddParameter("@req_token", DbType.Guid, new Guid(token).ToString());

            DataTable dt = prov.DataTable(strSql);

            foreach (DataRow row in dt.Rows)
            {
                // Columns are read by position. NULL VERIFIED_DATE maps to DateTime.MinValue, and
                // NULL PERMISSIONS maps to null.
                result = new OAuthToken
                {
                    Token = ParseGuid(row[0]),
                    Status = (TokenStatus)int.Parse(row[1].ToString()),
                    VerifiedSID = ParseGuid(row[3]),
                    DataInstanceSID = ParseGuid(row[4]),
                    VerifiedDate =  row[2] == DBNull.Value ? DateTime.MinValue : (DateTime)row[2],
                    Permissions = row[5] == DBNull.Value ? null : new BitArray((byte[])row[5])
                };
            }

            return result;
        }

        /// <summary>
        /// Strict access-token lookup: it needs exactly one row that has not expired, and otherwise
        /// throws with the token in the message. An ExpiresDate of DateTime.MinValue, from NULL
        /// EXPIRES, never expires.
        /// </summary>
        public OAuthToken GetAccessTokenThrowException(string token)
        {
            Provider prov = GetConsumersProvider();
            OAuthToken result = null;

            string strSql =
                @"select ACC_TOKEN, DELEGATED_GUID,DELEGATED_DATE,DATA_INSTANCE_GUID,EXPIRES,CONSUMER_GUID,PERMISSIONS,SECRET
                                from OAUTH_ACCESS_TOKEN
                            where ACC_TOKEN = @acc_token";


            prov.AddParameter("@acc_token", DbType.Guid, new Guid(token).ToString());

            DataTable dt = prov.DataTable(strSql);
            if (dt.Rows.Count < 1)
            {
                throw new Exception("No rows returned for token " + token);
            }
            else if (dt.Rows.Count > 1)
            {
                throw new Exception("More than one row returned for token " + token + " count: " + dt.Rows.Count.ToString());
            }
            DataRow row = dt.Rows[0];

            result = new OAuthToken
            {
                Token = ParseGuid(row[0]),
                VerifiedSID = ParseGuid(row[1]),
                DataInstanceSID = ParseGuid(row[3]),
                VerifiedDate = row[2] == DBNull.Value ? DateTime.MinValue : (DateTime)row[2],
                ExpiresDate = row[4] == DBNull.Value ? DateTime.MinValue : (DateTime)row[4],
                ConsumerSID = ParseGuid(row[5]),
                Permissions = row[6] == DBNull.Value ? null : new BitArray((byte[])row[6]),
                Secret = row[7].ToString(),
                Type = TokenType.Access
            };

            // Expiry is compared with UtcNow, so EXPIRES is read as UTC; a row that expired one
            // second ago already throws.
            if (result.ExpiresDate != DateTime.MinValue && result.ExpiresDate < DateTime.UtcNow)
            {
                throw new Exception("accToken expired " + token + " row 0: " + dt.Rows[0].ToString());
            }
            if (result == null)
            {
                throw new Exception("Tried to create accToken, but failed " + token + " row 0: " + dt.Rows[0].ToString());
            }
            return result;
        }
        /// <summary>
        /// Lenient access-token lookup: a missing token throws, an expired one returns null, and
        /// with several rows the last one read is used. GenerateRestrictedAccessToken relies on
        /// that null to issue a replacement under the same value.
        /// </summary>
        public OAuthToken GetAccessToken(string token)
        {
            Provider prov = GetConsumersProvider();


            string strSql =
                @"select ACC_TOKEN, DELEGATED_GUID,DELEGATED_DATE,DATA_INSTANCE_GUID,EXPIRES,CONSUMER_GUID,PERMISSIONS,SECRET
                                from OAUTH_ACCESS_TOKEN
                            where ACC_TOKEN = @acc_token";

            OAuthToken oathToken = null;

            prov.AddParameter("@acc_token", DbType.Guid, new Guid(token).ToString());

            DataTable dt = prov.DataTable(strSql);
            
            foreach (DataRow row in dt.Rows)
            {
                oathToken = new OAuthToken
                {
                    Token = ParseGuid(row[0]),
                    VerifiedSID = ParseGuid(row[1]),
                    DataInstanceSID = ParseGuid(row[3]),
                    VerifiedDate = row[2] == DBNull.Value ? DateTime.MinValue : (DateTime)row[2],
                    ExpiresDate = row[4] == DBNull.Value ? DateTime.MinValue : (DateTime)row[4],
                    ConsumerSID = ParseGuid(row[5]),
                    Permissions = row[6] == DBNull.Value ? null : new BitArray((byte[])row[6]),
                    Secret = row[7].ToString(),
                    Type = TokenType.Access
                };
            }

            if (oathToken == null)
            {
                throw new Exception("Invalid token access attempted. " + token + " not found. Please check that it is not expired.");
            }
            else if (oathToken.ExpiresDate != DateTime.MinValue && oathToken.ExpiresDate < DateTime.UtcNow)
            {
                oathToken = null;
            }
            return oathToken;
        }
        /// <summary>
        /// Returns the token's DELEGATED_GUID through ParseGuid; GenerateRestrictedAccessToken uses
        /// it only to test whether an access-token row exists.
        /// </summary>
        private string GetTokenDelegate(string token)
        {
            Provider prov = GetConsumersProvider();


            string strSql =
                @"select DELEGATED_GUID
                                from OAUTH_ACCESS_TOKEN
                            where ACC_TOKEN = @acc_token";

            prov.AddParameter("@acc_token", DbType.Guid, new Guid(token).ToString());

            return ParseGuid(prov.GetScalar(strSql));
        }

        public string ExchangeTokenForAccess(Consumer consumer, string token)
        {
            return ExchangeTokenForAccess(consumer, token, null);
        }

        public string ExchangeTokenForAccess(Consumer consumer, string token, int expires)
        {
            return ExchangeTokenForAccess(consumer, token, null, expires);
        }
        public string ExchangeTokenForAccess(Consumer consumer, string token, string overrideAccessTokenVal)
        {
            return ExchangeTokenForAccess(consumer, token, overrideAccessTokenVal, int.MinValue);
        }
        /// <summary>
        /// Only an Authorized request token can be exchanged, so a PreAuthorized one needs a
        /// further authorization first. The status is set to Exchanged before the access token is
        /// inserted, so a repeat exchange of the same request token throws.
        /// </summary>
        public string ExchangeTokenForAccess(Consumer consumer, string token, string overrideAccessTokenVal, int expires)
        {
            OAuthToken reqToken = GetRequestToken(token);
            if (reqToken == null)
            {
                throw new Exception("Request token/secret does not exist");
            }
            else if (reqToken.Status != TokenStatus.Authorized)
            {
                throw new Exception("Token cannot be exchanged.  Current status is [" + reqToken.Status.ToString() + "]");
            }

            Provider prov = GetConsumersProvider();


            string strSql = @"update OAUTH_REQUEST_TOKEN
                               set STATUS = @status,
                               EXCHANGED_DATE = @exchanged_date
                            WHERE 
                                REQ_TOKEN = @req_token";

            prov.AddParameter("@req_token", DbType.Guid, new Guid(token).ToString());
            prov.AddParameter("@exchanged_date", DbType.DateTime, DateTime.UtcNow);

            prov.AddParameter("@status", DbType.Int32, (int)TokenStatus.Exchanged);

            prov.ExecuteNonQuery(strSql);

            return CreateAccessTokenSecret(consumer, reqToken,overrideAccessTokenVal, expires);

        }

        /// <summary>
        /// Revokes an access token together with its request token. Returns true when the
        /// access-token DELETE removes at least one row.
        /// </summary>
        public bool Logout(string accessTokenStr)
        {
            // no matter what happens, we remove the delegate token for it
            Provider prov = GetConsumersProvider();


            string strSql = @"delete from OAUTH_REQUEST_TOKEN
                            where REQ_TOKEN = (select REQ_TOKEN from OAUTH_ACCESS_TOKEN where ACC_TOKEN = @acc_token)";

            string strSql2 = @"delete from OAUTH_ACCESS_TOKEN
                            where ACC_TOKEN = @acc_token";


            // Keeps @acc_token on the provider after the first DELETE so the second one can reuse
            // it.
            prov.DisposeParameters = false;

            prov.AddParameter("@acc_token", DbType.Guid, new Guid(accessTokenStr).ToString());

            Token token = new Token(null, "consumers", null,null,null,null, accessTokenStr, DateTime.MinValue);
            // The cache entry keyed by accessTokenStr is cleared. The concurrent-user update uses
            // this service's _token.
            new BaseService(token).SetCachedObject(CacheSettingKey.DelegateToken, null, accessTokenStr);
            new Token.SecurityService().RemoveConcurrentUser(_token);

            // The request token must be deleted first, because its DELETE finds REQ_TOKEN through
            // the access-token row that the second DELETE removes.
            prov.ExecuteNonQuery(strSql);


            

            return Convert.ToBoolean(prov.ExecuteNonQuery(strSql2));
        }

        #endregion // consumer methods
        #region helpers


        /// <summary>
        /// Connection settings are read on each call: a non-empty consumersConn app setting, with
        /// consumersProvider, wins over the consumersConn connection string. The Provider is
        /// returned already connected.
        /// </summary>
        public Provider GetConsumersProvider()
        {
            string connString = null, provString = null;

            //handle changes to the config
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["consumersConn"]))
            {
                connString = System.Configuration.ConfigurationManager.AppSettings["consumersConn"];
                provString = System.Configuration.ConfigurationManager.AppSettings["consumersProvider"];
            }
            else
            {
                connString = System.Configuration.ConfigurationManager.ConnectionStrings["consumersConn"].ConnectionString;
                provString = System.Configuration.ConfigurationManager.ConnectionStrings["consumersConn"].ProviderName;
            }
            Provider prov = new Provider(connString, provString);

            prov.Connect();

            return prov;
        }

        /// <summary>
        /// Caches the consumer list for all of the consumer keys and returns the list.
        /// </summary>
        public object CacheConsumerList()
        {
            // store consumer keys in a cache since key/secret will never change unless the record is deleted
            List<Consumer> c = new List<Consumer>();
            Provider prov = GetConsumersProvider();


            string strSql = @"select CONSUMER_KEY, SECRET, ALLOW_PROGRAMMATIC_ACCESS, FORCE_USER_NAME, DATAINSTANCE_ID, RESTRICT_TO_IP, CONSUMER_GUID from OAUTH_CONSUMER where DELETED_DATE is NULL";


            DataTable dt = prov.DataTable(strSql);
            foreach (DataRow row in dt.Rows)
            {
                // ALLOW_PROGRAMMATIC_ACCESS NULL maps to 0; other values must parse as int or the
                // reload throws.
                Consumer consumer = new Consumer
                {
                    DataInstanceID = row["DATAINSTANCE_ID"].ToString(),
                    Key = row["CONSUMER_KEY"].ToString(),
                    Secret = row["SECRET"].ToString(),
                    SID = ParseGuid(row["CONSUMER_GUID"]),
                    UserName = row["FORCE_USER_NAME"].ToString(),
                    RestrictToIP = row["restrict_to_ip"].ToString(),
                    _access = row["ALLOW_PROGRAMMATIC_ACCESS"] == DBNull.Value ? 0 : int.Parse(row["allow_programmatic_access"].ToString())
                };


                c.Add(consumer);
            }

            // The list reaches the shared cache before the Redis writes, so cached consumer
            // lookups work even when a Redis write throws.
            SetCachedObject(CacheSettingKey.Consumers, c);

            var redisConnection = GetRedisDB();

            try
            {
                var converter = new StreamMessageConverter();

                // Each consumer is also written to Redis as JSON under "appkey." plus its stored
                // key, e.g. "appkey.abc123".
                c.ForEach((cl) => {
                    redisConnection.StringSet("appkey." + cl.Key, converter.ConvertObjectToJson(cl));
                });
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return c;
        }

        /// <summary>
        /// Builds a 32-hex-digit "N" token from a new GUID whose bytes 9 to 14 are overwritten with
        /// bytes 1 to 6 of the local clock's tick count. b1 has 8 bytes, so b1.Length - 7 = 1; b2
        /// has 16, so b2.Length - 7 = 9.
        /// </summary>
        private string GenerateToken()
        {
            byte[] b1;
            byte[] b2;
            b1 = BitConverter.GetBytes(System.DateTime.Now.Ticks);
            b2 = Guid.NewGuid().ToByteArray();
            System.Array.Copy(b1, b1.Length - 7, b2, b2.Length - 7, 6);


            return new Guid(b2).ToString("N");
        }


        /// <summary>
        /// Packs bits into ceil(Length / 8) bytes, low bit first: 300 bits give 38 bytes, with the
        /// top 4 bits of the last byte zero.
        /// </summary>
        private byte[] ToByteArray(BitArray bits)
        {
            int numBytes = (int)Math.Ceiling(bits.Length / 8.0);
            byte[] bytes = new byte[numBytes];

            bits.CopyTo(bytes, 0);
            return bytes;
        }




        #endregion // helpers


    } // class
} // namespace
