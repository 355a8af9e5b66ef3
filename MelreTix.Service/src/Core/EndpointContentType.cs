/*
 * Enumerates five content formats, from XML and JSON to plain text.
 */
namespace MelreTix.Service.Core {
    public enum EndpointContentType {
        Xml,
        Json,
        Script,
        Html,
        Text
    }
}
