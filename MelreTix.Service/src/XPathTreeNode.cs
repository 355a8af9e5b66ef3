using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MelreTix.Service
{
    /// <summary>
    /// One element of an XML document for the XPath picker (GenerateNodeTree): its local name,
    /// its prefixed name as Path ("def" stands for no prefix), and its child elements.
    /// </summary>
    [DataContract]
    public class XPathTreeNode
    {
        [DataMember]
        public string NodeName { get; set; }

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public List<XPathTreeNode> ChildNodes { get; set; }
    }
}
