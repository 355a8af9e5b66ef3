/*
 * Turns the service's ProcessAttributeSetting into this data contract: an attribute key with its
 * process identifier, ordinal and type. A null input yields null, and the base converter then
 * handles the shared members. Only the import direction exists here. The nested List carries
 * several settings under ObjectList.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MelreTix.Service.Contracts
{
    [DataContract]
    public class ProcessAttributeSetting : BaseContract
    {
        [DataMember]
        public string ProcessSID { get; set; }
        [DataMember]
        public string Key { get; set; }
        /// <summary>
        /// Copied as is. The converter applies no ordering by this value.
        /// </summary>
        [DataMember]
        public int Ordinal { get; set; }
        [DataMember]
        public string Type { get; set; }

        public class Converter
        {
            public static ProcessAttributeSetting Import(Obvetro.Workflow.AppService.ProcessAttributeSetting iattr)
            {
                if (iattr != null)
                {
                    var obj = new ProcessAttributeSetting
                    {
                        ProcessSID = iattr.ProcessSID,
                        Key = iattr.Key,
                        Ordinal = iattr.Ordinal,
                        Type=iattr.Type
                    };
                    BaseContract.Converter.Import(iattr, obj);
                    return obj;
                }
                return null;
            }
        }

        [DataContract]
        public class List : ObjectList
        {
            [DataMember]
            public List<ProcessAttributeSetting> Items { get; set; }
        }
    }
}
