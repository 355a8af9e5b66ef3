using System;
using System.Collections.Generic;
using System.Configuration;

namespace Obvetro.Workflow.AppService
{
    public class CacheSetting
    {
        public class CacheSettingSectionHandler : IConfigurationSectionHandler
        {
            public object Create(object parent, object configContext, System.Xml.XmlNode section)
            {
                return new List<CacheSetting>();
            }
        }
    }
}
