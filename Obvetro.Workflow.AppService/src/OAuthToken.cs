/*
 * Holds one request or access token row as OAuthService reads it; which properties get filled
 * depends on the query that built the object.
 */
using System.Collections;
using System;
namespace Obvetro.Workflow.AppService
{

    public class OAuthToken
    {
        public string Token { get; set; }
        public string Secret { get; set; }

        public string DataInstanceSID { get; set; }
        public string ConsumerSID { get; set; }
        public string DataInstanceID { get; set; }
        public string VerifiedSID { get; set; }

        public DateTime VerifiedDate { get; set; }
        public DateTime ExpiresDate { get; set; }
        public DateTime SessionExpires { get; set; }
        public TokenType Type { get; set; }
        public TokenStatus Status { get; set; }

        /// <summary>
        /// Endpoint permission flags indexed by number; null when the stored value is NULL.
        /// </summary>
        public BitArray Permissions { get; set; }

        public OAuthToken()
        {

        }
    }
}
