using System;

namespace MelreTix.Service.Core
{
    /// <summary>
    /// Marks an operation whose reply format follows the format segment of the request path
    /// (/json, /xml, /script, /html; see ContentTypeMatcher). The attribute itself holds no logic:
    /// the channels and the encoder read the path.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DynamicContentTypeAttribute : Attribute
    {
    }
}
