namespace MelreTix.Service.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Web;
    using System.Runtime.Serialization;    
    using Obvetro.Workflow.AppService;

    /// <summary>
    /// One posted action and its rows of values. The concrete types inside Data are only resolvable
    /// through the known types registered for the payload.
    /// </summary>
    [DataContract]
    public class PostDataItem 
    {
        [DataMember]
        public string Action { get; set; }
        [DataMember]
        public object[][] Data { get; set; }
    }

    /// <summary>
    /// Known types are supplied at run time by GetKnownTypes.
    /// </summary>
    [DataContract]
    [KnownType("GetKnownTypes")]
    public class PostData
    {
        [DataMember]
        public PostDataItem[] Items { get; set; }

        /// <summary>
        /// Reads the type map stored under "knownTypes" in the current AppDomain. It must be stored
        /// before the serializer for this type is first built. When nothing is stored it returns
        /// an empty array, and no extra types are known.
        /// </summary>
        static System.Type[] GetKnownTypes()
        {
            var obj = AppDomain.CurrentDomain.GetData("knownTypes");
            if (obj != null)
            {
                var items = (obj as Dictionary<string, Type>).Values.ToArray();
                return items;
            }
            return Type.EmptyTypes;
        }
    }

    /// <summary>
    /// Returned payload. Data is typed as object, so its runtime type must appear in the registered
    /// known types to be serialized.
    /// </summary>
    [DataContract]
    [KnownType("GetKnownTypes")]
    public class ReturnData
    {
        [DataMember]
        public object Data { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string InstanceSID { get; set; }
        [DataMember]
        public string IRecipTaskSID { get; set; }
        [DataMember]
        public bool AllowProcessComments { get; set; }
        [DataMember]
        public bool HideFlowTab { get; set; }

        /// <summary>
        /// Same lookup as PostData, reading the same "knownTypes" entry.
        /// </summary>
        static System.Type[] GetKnownTypes()
        {
            var obj = AppDomain.CurrentDomain.GetData("knownTypes");
            if (obj != null)
            {
                var items = (obj as Dictionary<string, Type>).Values.ToArray();
                return items;
            }
            return Type.EmptyTypes;
        }
    }
}
