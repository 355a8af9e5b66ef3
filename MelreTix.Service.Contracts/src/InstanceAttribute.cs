/*
 * Turns a workflow instance attribute into a serializable contract; the attribute is a keyed value
 * with an ordinal and a type, tagged to an instance. The conversion runs in one direction only,
 * from the workflow type to the contract.
 */
using System.Runtime.Serialization;

namespace MelreTix.Service.Contracts
{
    [DataContract]
    public class InstanceAttribute : BaseContract
    {
        [DataMember]
        public string InstanceSID { get; set; }
        [DataMember] 
        public string Key { get; set; }
        [DataMember]
        public string Value { get; set; }
        [DataMember]
        public int Ordinal { get; set; }
        [DataMember]
        public string Type { get; set; }

        public class Converter
        {
            /// <summary>
            /// Returns null for a null argument. Otherwise it copies all five members as they are,
            /// with Value staying a string whatever Type says, then applies the base converter.
            /// </summary>
            public static InstanceAttribute Import(Obvetro.Workflow.AppService.InstanceAttribute iattr)
            {
                if (iattr != null)
                {
                    InstanceAttribute ia = new InstanceAttribute()
                    {
                        InstanceSID = iattr.InstanceSID,
                        Key = iattr.Key,
                        Value = iattr.Value,
                        Ordinal = iattr.Ordinal,
                        Type = iattr.Type
                    };

                    BaseContract.Converter.Import(iattr, ia);

                    return ia;
                }
                return null;
            }
        }

        [DataContract]
        public new class List : ObjectList
        {
            [DataMember]
            public System.Collections.Generic.List<InstanceAttribute> Items { get; set; }
        }
    }
}
