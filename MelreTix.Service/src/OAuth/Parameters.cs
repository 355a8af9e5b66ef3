namespace MelreTix.Service.OAuth {
    public static class Parameters {
        /// <summary>
        /// OAuth 1.0 wire names, compared case-sensitively, so they must match the request
        /// parameters exactly.
        /// </summary>
        public const string OAuth_Consumer_Key = "oauth_consumer_key";
        public const string OAuth_Token = "oauth_token";
        public const string OAuth_Signature_Method = "oauth_signature_method";
        public const string OAuth_Signature = "oauth_signature";
        public const string OAuth_Timestamp = "oauth_timestamp";
        public const string OAuth_Nonce = "oauth_nonce";
        public const string OAuth_Version = "oauth_version";
        public const string Realm = "realm";
        // HTTP Authorization header name
        public const string OAuth_Authorization_Header = "Authorization";
        // jQuery adds a timestamp parameter to the query string when doing ajax requests with caching disabled
        public const string JQueryCache = "_";
    }
}
