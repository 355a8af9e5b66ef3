/*
 * Describes one node of a navigation tree as JSON, using the lowercase member names set on each
 * DataMember, and turns JSON array text into a list of such nodes. Children holds nodes of the
 * same type, so one read rebuilds the whole nested tree. ObjectType, PublishStatus and
 * PermissionType carry no DataMember, so the serializer neither writes nor reads them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Obvetro.Workflow.AppService;

namespace MelreTix.Service.Contracts {
    [DataContract]
    public class NavigationItem : ICloneable
    {
        #region Primary Properties

        [DataMember(Name = "id")]
        public string ID { get; set; }
        [DataMember(Name = "text")]
        public string Text { get; set; }
        [DataMember(Name = "leaf")]
        public string Leaf { get; set; }
        [DataMember(Name = "iconCls")]
        public string IconCls { get; set; }
        [DataMember(Name = "expanded")]
        public bool Expanded { get; set; }
        [DataMember(Name = "options")]
        public string Options { get; set; }
        [DataMember(Name="view")]
        public string View { get; set; }
        [DataMember(Name = "controller")]
        public string Controller { get; set; }
        [DataMember(Name = "qtip")]
        public string Tip { get; set; }
        #endregion

        #region Non-Serializable Properties

        public ObjectType ObjectType { get; set; }
        public PublishStatus PublishStatus { get; set; }

        public PermissionType PermissionType { get; set; }
        #endregion

        #region ICloneable Interface

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone and the original share the same
        /// Children list object. Adding or removing children through one of them changes the other.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
        #endregion
        #region DataContracts

        [DataMember(Name ="children")]
        public List<NavigationItem> Children { get; set; }
        #endregion

    }

    public static class NavigationService
    {

        public static List<NavigationItem> Deserialize(string navitems)
        {
            List<NavigationItem> result = null;
            // A null or empty string returns null rather than an empty list. Malformed JSON makes
            // ReadObject throw a SerializationException.
            if(!String.IsNullOrEmpty(navitems))
            {

                // The text is turned into UTF-16 bytes because the serializer reads from a byte
                // stream rather than from a string.
                byte[] buffer = Encoding.Unicode.GetBytes(navitems);
                MemoryStream stream = new MemoryStream(buffer);

                DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(List<NavigationItem>));
                result = (List<NavigationItem>)s.ReadObject(stream);
            }
            return result;
        }

    }
}
