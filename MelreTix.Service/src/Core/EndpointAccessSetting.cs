using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Web;

namespace MelreTix.Service.Core
{
    /// <summary>
    /// The EndpointAccess of one IRestService operation, with its UriTemplate as Endpoint.
    /// </summary>
    public class EndpointAccessSetting
    {
        private static readonly Uri MatchBase = new Uri("http://localhost/");

        public EndpointAccessible Access { get; set; }
        public string Endpoint { get; set; }
        public int[] AccessLevels { get; set; }
        public string AuthorizeFailMessage { get; set; }

        /// <summary>
        /// True when the endpoint (a template, a path or an address) is this setting's.
        /// </summary>
        public bool IsMatch(string endpoint)
        {
            if (string.IsNullOrEmpty(endpoint) || string.IsNullOrEmpty(Endpoint))
            {
                return false;
            }
            if (string.Equals(endpoint.TrimStart('/'), Endpoint.TrimStart('/'), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            string relative = RelativePath(endpoint);
            return relative != null && new UriTemplate(Endpoint).Match(MatchBase, new Uri(MatchBase, relative)) != null;
        }

        /// <summary>
        /// The part of a path or address after its format segment (json, xml, script, html), with
        /// its query; null when there is none.
        /// </summary>
        internal static string RelativePath(string endpoint)
        {
            Uri uri;
            string pathAndQuery = Uri.TryCreate(endpoint, UriKind.Absolute, out uri) ? uri.PathAndQuery : endpoint;
            int q = pathAndQuery.IndexOf('?');
            string query = q < 0 ? "" : pathAndQuery.Substring(q);
            string[] segments = (q < 0 ? pathAndQuery : pathAndQuery.Substring(0, q)).Split('/');
            for (int i = 0; i < segments.Length; i++)
            {
                switch (segments[i].ToLowerInvariant())
                {
                    case "json":
                    case "xml":
                    case "script":
                    case "html":
                        return string.Join("/", segments.Skip(i + 1)) + query;
                }
            }
            return null;
        }

        /// <summary>
        /// The settings of every IRestService operation, read once from its attributes.
        /// </summary>
        public static class Cache
        {
            private static readonly Lazy<List<KeyValuePair<UriTemplate, EndpointAccessSetting>>> operations =
                new Lazy<List<KeyValuePair<UriTemplate, EndpointAccessSetting>>>(Load);

            /// <summary>
            /// The setting of the operation whose UriTemplate matches the path or address; of
            /// several, the one with the fewest path variables. Null when none matches or the
            /// operation has no EndpointAccess.
            /// </summary>
            public static EndpointAccessSetting GetMatch(string path)
            {
                string relative = path == null ? null : RelativePath(path);
                if (relative == null)
                {
                    return null;
                }
                Uri candidate = new Uri(MatchBase, relative);
                return operations.Value
                    .Where(op => op.Key.Match(MatchBase, candidate) != null)
                    .OrderBy(op => op.Key.PathSegmentVariableNames.Count)
                    .Select(op => op.Value)
                    .FirstOrDefault();
            }

            private static List<KeyValuePair<UriTemplate, EndpointAccessSetting>> Load()
            {
                var list = new List<KeyValuePair<UriTemplate, EndpointAccessSetting>>();
                foreach (var method in typeof(IRestService).GetMethods())
                {
                    var get = (WebGetAttribute)Attribute.GetCustomAttribute(method, typeof(WebGetAttribute));
                    var invoke = (WebInvokeAttribute)Attribute.GetCustomAttribute(method, typeof(WebInvokeAttribute));
                    string template = get != null ? get.UriTemplate : invoke != null ? invoke.UriTemplate : null;
                    if (template == null)
                    {
                        continue;
                    }
                    var access = (EndpointAccessAttribute)Attribute.GetCustomAttribute(method, typeof(EndpointAccessAttribute));
                    list.Add(new KeyValuePair<UriTemplate, EndpointAccessSetting>(new UriTemplate(template), access == null ? null : new EndpointAccessSetting
                    {
                        Access = access.Accessible,
                        Endpoint = template,
                        AccessLevels = access.AccessLevels,
                        AuthorizeFailMessage = access.AuthorizeFailMessage
                    }));
                }
                return list;
            }
        }
    }
}
