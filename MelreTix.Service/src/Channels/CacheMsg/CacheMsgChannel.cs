/*
 * Implements a two-step message cache on top of a reply channel. On receive, a request whose query
 * string carries iapi_cmsg is tagged with message properties: the cache text, the HTTP method, a
 * cache endpoint built by SetEndpoint, and a redirect target. A request carrying iapi_cid is
 * instead answered directly from MsgCacheService. On send, a message with the iapi_cmsg property
 * has its body stored in the cache and is replaced by a redirect for user access or by a link
 * reference for consumer access. Both paths read the iapi_user_token property, and the consumer
 * paths also read iapi_consumer.
 */
using static Obvetro.Workflow.AppService.MsgCache;
using MelreTix.Service.Behaviors.CacheMsgBehaviors;
using MelreTix.Service.Behaviors.ErrorHandling;
using MelreTix.Service.Channels.Core;
using MelreTix.Service.Core;
using MelreTix.Service.Exceptions;
using System;
using System.Collections.Specialized;
using System.ServiceModel.Channels;
using System.Web;


namespace MelreTix.Service.Channels.CacheMsg {
    /// <summary>
    /// Caches incoming messages and returns the cache ID in the  response
    /// </summary>
    class CacheMsgChannel : Obvetro50Channel {

        /// <summary>
        /// Cache ID.
        /// </summary>
        protected String CacheID { get; set; }

        /// <summary>
        /// Whether to cache data.
        /// </summary>
        protected Boolean CacheData { get; set; }

        protected Obvetro.Workflow.AppService.Token UserToken { get; set; }
        protected String CacheEndpoint { get; set; }
        protected String RedirectUrl { get; set; }
        protected String Method { get; set; }


        public CacheMsgChannel(ChannelManagerBase manager, IReplyChannel innerChannel)
            : base(manager, innerChannel) { }


        /// <summary>
        /// Caches a post/get data request and returns a cache ID
        /// on get, returns cached iem
        /// </summary>
        /// <param name="message"></param>
        protected override void OnReceive(ref Message message) {
            // Only RESTException is turned into an error reply; any other exception propagates out
            // of OnReceive.
            try {
                //don't cache regular requests
                CacheData = false;

                HttpRequestMessageProperty prop = message.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;

                //get requests do not have a cache message
                if (!String.IsNullOrEmpty(prop.QueryString)) {
                    NameValueCollection qs = HttpUtility.ParseQueryString(prop.QueryString);

                    //the POST to cache a message will have a cache message in the QS params
                    if (qs["iapi_cmsg"] != null) {
                        // OnSend checks for these properties, and without iapi_cmsg it leaves the
                        // reply as is. iapi_cep holds the request URL with caching and oauth
                        // parameters stripped and an empty iapi_cid parameter added.
                        message.Properties["iapi_cmsg"] = qs["iapi_cmsg"];
                        message.Properties["iapi_meth"] = prop.Method;
                        message.Properties["iapi_cep"] = SetEndpoint(message.Headers.To);
                        message.Properties["iapi_rdir"] = qs["iapi_rdir"];
                    }

                    //the GET to retrive a cached message should have a cache id
                    else if (qs["iapi_cid"] != null) {

                        //determine if the request wants a json, xml or html encoded return message
                        WebContentFormat format = ContentTypeMatcher.GetFormatFromUri(message.Headers.To.AbsolutePath);

                        //get endpoint access
                        var eaSettings = EndpointAccessSetting.Cache.GetMatch(message.Headers.To.AbsoluteUri);

                        String cacheId = qs["iapi_cid"];

                        MsgCacheService client = new MsgCacheService((Obvetro.Workflow.AppService.Token)message.Properties["iapi_user_token"]);
                        Obvetro.Workflow.AppService.MsgCache cachedMessage = null;

                        // With no matching access setting, retrieval falls back to the user-scoped
                        // lookup.
                        if (eaSettings == null || eaSettings.Access == EndpointAccessible.ByUser) {
                            cachedMessage = client.RetrieveMessage(cacheId);
                        }
                        else if (eaSettings.Access == EndpointAccessible.ByConsumer) {
                            var consumer = message.Properties["iapi_consumer"] as Obvetro.Workflow.AppService.Consumer;
                            cachedMessage = client.RetrieveConsumerMessage(consumer.SID, cacheId);
                            // A consumer-scoped hit is discarded unless its stored endpoint
                            // matches this access setting, so an entry cached for another endpoint
                            // is treated as not found.
                            if (cachedMessage != null && !eaSettings.IsMatch(cachedMessage.Endpoint)) {
                                cachedMessage = null;
                            }
                        }              

                        // When nothing is found, the original request continues on unchanged.
                        if (cachedMessage != null) {
                            WebBodyFormatMessageProperty wbfProp = new WebBodyFormatMessageProperty(format);
                            CacheMessage cacheMessage = new CacheMessage(System.Net.HttpStatusCode.OK, wbfProp, cachedMessage.Message);
                            SendOverrideMessage(ref message, cacheMessage);
                        }
                    }
                }
            }
            catch (RESTException ex) {
                var errorMsg = new RestErrorMessage(ex);
                SendErrorMessage(ref message, errorMsg);
            }
        }


        protected override void OnSend(ref Message message) {
            if (message.Properties.ContainsKey("iapi_cmsg")) {
                String method = (String)message.Properties["iapi_meth"];
                String msg = HttpStreamReader.ReadMessage(message);
                String iapiCep = (String)message.Properties["iapi_cep"];
                EndpointCacheSetting endpointSettings = EndpointCacheSetting.Cache.GetMatch(iapiCep);
                // Endpoints without a cache setting are treated as user access.
                endpointSettings = endpointSettings ?? new EndpointCacheSetting() { Access = EndpointAccessible.ByUser };

                MsgCacheService client = new MsgCacheService((Obvetro.Workflow.AppService.Token)message.Properties["iapi_user_token"]);

                //just do a redirect back to the client with the cache ID in the URL, on the host the message came to
                Uri redirectUri;
                // The redirect target is resolved against iapiCep, so relative paths are accepted,
                // but the result must be on the same host. Otherwise, for user access, nothing is
                // cached and the reply is not replaced.
                if (endpointSettings.Access == EndpointAccessible.ByUser && message.Properties.ContainsKey("iapi_rdir") && message.Properties["iapi_rdir"] != null
                    && Uri.TryCreate(new Uri(iapiCep), (String)message.Properties["iapi_rdir"], out redirectUri) && redirectUri.Host == new Uri(iapiCep).Host) {
                    String cacheId = client.CacheMessage(msg);

                    String redirectUrl = (String)message.Properties["iapi_rdir"];
                    RedirectMessage redirectMessage = new RedirectMessage(String.Format("{0}{1}{2}={3}&{4}={5}",
                        redirectUrl,
                        ((redirectUrl.Contains("?")) ? "&" : "?"),
                        "iapi_meth",
                        method,
                        "iapi_rdir",
                        HttpUtility.UrlEncode(iapiCep + cacheId)));

                    SendOverrideMessage(ref message, redirectMessage);
                }
                else if (endpointSettings.Access == EndpointAccessible.ByConsumer) {
                    String cmsg = (String)message.Properties["iapi_cmsg"];
                    var consumer = message.Properties["iapi_consumer"] as Obvetro.Workflow.AppService.Consumer;

                    // The iapi_cmsg value from the query string is used as the cache ID here. It
                    // is stored against the retrieval endpoint when one is configured, else
                    // against the setting's endpoint.
                    client.CacheConsumerMessage(msg, endpointSettings.RetrievalEndpoint ?? endpointSettings.Endpoint, cmsg, consumer.SID);
                    Uri iapiUri = new Uri(iapiCep);
                    EndpointContentType contentType = ContentTypeMatcher.GetDynamicContentTypeFromUri(iapiCep);
                    LinkRefMessage linkRefMessage = new LinkRefMessage(String.Format("{0}://{1}{2}/{3}/{4}{5}?{6}={7}&{8}={9}",
                        iapiUri.Scheme, //0
                        iapiUri.Host, //1
                        System.Configuration.ConfigurationManager.AppSettings["service_path"], //2
                        endpointSettings.RetrievalEndpoint, //3
                        contentType.ToString().ToLowerInvariant(), //4
                        (iapiCep.IndexOf("callback=", StringComparison.OrdinalIgnoreCase) != -1) ? "/" : "", //5
                        "iapi_cid", //6
                        cmsg, //7
                        "oauth_consumer_key", //8
                        consumer.Key)); //9
  
                    // Carries a callback property over to the replacement message.
                    if (message.Properties.ContainsKey("callback")) {
                        linkRefMessage.Properties["callback"] = message.Properties["callback"];
                    }

                    SendOverrideMessage(ref message, linkRefMessage);
                }
            }
        }


        /// <summary>
        /// Sets the Endpoint.
        /// </summary>
        /// <param name="currentEndpoint">Current endpoint.</param>
        /// <returns>The service endpoint.</returns>
        String SetEndpoint(Uri currentEndpoint) {
            // Rebuilds the URL from scheme, host and path plus the filtered query. Host carries no
            // port, so no port appears in the result.
            var queryStr = StripParams(currentEndpoint.Query);

            return String.Format("{0}://{1}{2}{3}",
                            currentEndpoint.Scheme,
                            currentEndpoint.Host,
                            currentEndpoint.AbsolutePath,
                            queryStr);
        }


        /// <summary>
        /// Strips query string parameters used when caching a message
        /// </summary>
        /// <param name="queryStr">Query string.</param>
        /// <returns>The params.</returns>
        String StripParams(String queryStr) {
            var finalParams = String.Empty;

            NameValueCollection qs = HttpUtility.ParseQueryString(queryStr);
            // Adding an empty iapi_cid makes that key appear in the result. When the query had no
            // iapi_cid it comes last, so a cache ID can be appended directly.
            qs.Add("iapi_cid", String.Empty);

            foreach (String key in qs.Keys) {
                // oauth_ parameters in any case, together with iapi_cmsg and iapi_rdir, are
                // dropped. The first kept key gets "?" and the rest "&". Example:
                // "?a=1&oauth_nonce=x&iapi_cmsg=y" becomes "?a=1&iapi_cid=".
                if (!key.StartsWith("oauth_", StringComparison.OrdinalIgnoreCase) && key != "iapi_cmsg" && key != "iapi_rdir") {
                    finalParams += String.Format("{0}{1}={2}", (finalParams != String.Empty) ? "&" : "?", key, HttpUtility.UrlEncode(qs[key]));
                }
            }
            return finalParams;
        }
    }
}
