using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web.Caching;
using System.Xml;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// How one kind of object (CacheSettingKey) is cached by BaseService.GetCachedObject and
    /// SetCachedObject. Settings come from the config section <c>CacheSettings</c>, read by
    /// <see cref="CacheSettingSectionHandler"/>.
    /// </summary>
    public class CacheSetting
    {
        /// <summary>
        /// The kind of object this setting is for.
        /// </summary>
        public CacheSettingKey Key { get; set; }

        /// <summary>
        /// Tenant id the setting is limited to; empty applies to every tenant.
        /// </summary>
        public string DataInstance { get; set; }

        /// <summary>
        /// Whether the object is cached at all. True unless configured otherwise, so the
        /// built-in defaults of BaseService.GetCacheSetting are in force.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// The cache key includes the user id.
        /// </summary>
        public bool CacheByUser { get; set; }

        /// <summary>
        /// The cache key includes the caller's key extension.
        /// </summary>
        public bool CacheByCustomExt { get; set; }

        /// <summary>
        /// The object is cached as an XML file under &lt;base dir&gt;/_cache.
        /// </summary>
        public bool ToFile { get; set; }

        /// <summary>
        /// The offset expiration is sliding rather than absolute.
        /// </summary>
        public bool SlidingExpiration { get; set; }

        /// <summary>
        /// Expiration offset as "hh:mm"; empty means none.
        /// </summary>
        public string OffsetExpirationTime { get; set; }

        /// <summary>
        /// <see cref="OffsetExpirationTime"/> as a time span; zero when not set.
        /// </summary>
        public TimeSpan OffsetExpirationTimeSpan
        {
            get { return string.IsNullOrEmpty(OffsetExpirationTime) ? TimeSpan.Zero : TimeSpan.Parse(OffsetExpirationTime); }
        }

        /// <summary>
        /// Time of day at which the object expires; zero means none.
        /// </summary>
        public TimeSpan FixedExpirationTimeSpan { get; set; }

        /// <summary>
        /// A dependency file is written and the cached object depends on it.
        /// </summary>
        public bool CreateDependency { get; set; }

        /// <summary>
        /// Each caching is logged next to the dependency file.
        /// </summary>
        public bool LoggingEnabled { get; set; }

        /// <summary>
        /// Folder of the dependency file; empty uses appSetting cachePath or the base dir.
        /// </summary>
        public string DependencyPath { get; set; }

        /// <summary>
        /// Name of the dependency file; empty uses _cache_&lt;tenant&gt;_&lt;Key&gt;.dep.
        /// </summary>
        public string DependencyFile { get; set; }

        /// <summary>
        /// Priority of the entry in the ASP.NET cache.
        /// </summary>
        public CacheItemPriority Priority { get; set; } = CacheItemPriority.Default;

        /// <summary>
        /// Type the file cache deserializes to (used when ToFile is set).
        /// </summary>
        public Type ObjectType { get; set; }

        /// <summary>
        /// Reads the <c>CacheSettings</c> config section into a <c>List&lt;CacheSetting&gt;</c>; a
        /// null section gives an empty list. One child element per setting, its attributes
        /// named as the properties (all optional but Key; booleans "true"/"false", times "hh:mm",
        /// ObjectType a type name as Type.GetType takes it):
        /// <code>
        /// &lt;section name="CacheSettings" type="Obvetro.Workflow.AppService.CacheSetting+CacheSettingSectionHandler, Obvetro.Workflow.AppService" /&gt;
        /// &lt;CacheSettings&gt;
        ///   &lt;add Key="TaskTypes" OffsetExpirationTime="01:00" /&gt;
        ///   &lt;add Key="UserPermissions" CacheByUser="true" OffsetExpirationTime="00:30" /&gt;
        /// &lt;/CacheSettings&gt;
        /// </code>
        /// </summary>
        public class CacheSettingSectionHandler : IConfigurationSectionHandler
        {
            public object Create(object parent, object configContext, XmlNode section)
            {
                List<CacheSetting> settings = new List<CacheSetting>();

                if (section == null)
                {
                    return settings;
                }

                foreach (XmlNode node in section.ChildNodes)
                {
                    XmlElement e = node as XmlElement;
                    if (e == null)
                    {
                        continue;
                    }

                    CacheSetting cs = new CacheSetting();
                    cs.Key = (CacheSettingKey)Enum.Parse(typeof(CacheSettingKey), e.GetAttribute("Key"), true);
                    cs.DataInstance = e.GetAttribute("DataInstance");
                    cs.Enabled = GetBool(e, "Enabled", true);
                    cs.CacheByUser = GetBool(e, "CacheByUser", false);
                    cs.CacheByCustomExt = GetBool(e, "CacheByCustomExt", false);
                    cs.ToFile = GetBool(e, "ToFile", false);
                    cs.SlidingExpiration = GetBool(e, "SlidingExpiration", false);
                    cs.OffsetExpirationTime = e.GetAttribute("OffsetExpirationTime");
                    if (e.HasAttribute("FixedExpirationTimeSpan"))
                    {
                        cs.FixedExpirationTimeSpan = TimeSpan.Parse(e.GetAttribute("FixedExpirationTimeSpan"));
                    }
                    cs.CreateDependency = GetBool(e, "CreateDependency", false);
                    cs.LoggingEnabled = GetBool(e, "LoggingEnabled", false);
                    cs.DependencyPath = e.GetAttribute("DependencyPath");
                    cs.DependencyFile = e.GetAttribute("DependencyFile");
                    if (e.HasAttribute("Priority"))
                    {
                        cs.Priority = (CacheItemPriority)Enum.Parse(typeof(CacheItemPriority), e.GetAttribute("Priority"), true);
                    }
                    if (e.HasAttribute("ObjectType"))
                    {
                        cs.ObjectType = Type.GetType(e.GetAttribute("ObjectType"), true);
                    }

                    settings.Add(cs);
                }

                return settings;
            }

            private static bool GetBool(XmlElement e, string name, bool defaultValue)
            {
                return e.HasAttribute(name) ? bool.Parse(e.GetAttribute(name)) : defaultValue;
            }
        }
    }
}
