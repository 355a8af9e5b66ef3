using System;

namespace MelreTix.Service.Core
{
    /// <summary>
    /// Who may call an operation. EndpointAccessSetting.Cache reads it from IRestService, and
    /// OAuthManager checks each request against it. An operation without it is ByUser.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EndpointAccessAttribute : Attribute
    {
        public EndpointAccessAttribute() { }

        public EndpointAccessAttribute(int[] accessLevels)
        {
            AccessLevels = accessLevels;
        }

        public EndpointAccessible Accessible { get; set; }

        /// <summary>
        /// EndpointContext values. A token restricted to some endpoint levels (its Permissions)
        /// passes only where one of its levels is listed here.
        /// </summary>
        public int[] AccessLevels { get; set; }

        public string AuthorizeFailMessage { get; set; }
    }
}
