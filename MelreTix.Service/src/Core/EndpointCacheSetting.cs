namespace MelreTix.Service.Core
{
    /// <summary>
    /// How CacheMsgChannel caches the reply of an endpoint: ByConsumer replies are stored for the
    /// consumer and fetched again at RetrievalEndpoint (or Endpoint).
    /// </summary>
    public class EndpointCacheSetting
    {
        public EndpointAccessible Access { get; set; }
        public string Endpoint { get; set; }
        public string RetrievalEndpoint { get; set; }

        public static class Cache
        {
            /// <summary>
            /// No operation here declares cache settings, so there is never a match and
            /// CacheMsgChannel falls back to ByUser.
            /// </summary>
            public static EndpointCacheSetting GetMatch(string endpoint)
            {
                return null;
            }
        }
    }
}
