/*
 * Maps a request path to a response format by searching it case-insensitively for marker segments;
 * the first test that matches wins.
 */
using System;
using System.ServiceModel.Channels;

namespace MelreTix.Service.Core
{
    public static class ContentTypeMatcher
    {
        public static WebContentFormat GetFormatFromUri(string uri)
        {
            // Example: /api/script/data gives Json here. /xml/jsonp also gives Json, because /json
            // is found inside /jsonp and is tested before /xml.
            if (uri.IndexOf("/json", StringComparison.OrdinalIgnoreCase) != -1 || uri.IndexOf("/script", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return WebContentFormat.Json;
            }
            if (uri.IndexOf("/xml", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return WebContentFormat.Xml;
            }

            return WebContentFormat.Raw;
        }

        public static EndpointContentType GetDynamicContentTypeFromUri(string uri)
        {
            // Script is tested first, so /script/xml gives Script, while /xml/json gives Xml. A
            // path with none of the markers gives Text.
            if (uri.IndexOf("/script", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return EndpointContentType.Script;
            }
            if (uri.IndexOf("/xml", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return EndpointContentType.Xml;
            }
            if (uri.IndexOf("/json", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return EndpointContentType.Json;
            }
            if (uri.IndexOf("/html", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return EndpointContentType.Html;
            }  

            return EndpointContentType.Text;
        }

        public static WebContentFormat GetFormatDynamicContentType(EndpointContentType contentType)
        {
            // Script replies are JSON bodies, Html travels as Xml, and Text becomes Raw.
            if (contentType == EndpointContentType.Json || contentType == EndpointContentType.Script)
            {
                return WebContentFormat.Json;
            }
            if (contentType == EndpointContentType.Xml || contentType == EndpointContentType.Html)
            {    
                return WebContentFormat.Xml;
            } 

            return WebContentFormat.Raw;
        }
    }
}
