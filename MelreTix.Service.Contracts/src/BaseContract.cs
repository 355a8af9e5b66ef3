/*
 * Base data contract for the service's entities, holding identity, audit dates in raw and
 * formatted form, and a permissions value. Its nested Converter copies these shared fields between
 * a contract and the workflow-layer BaseObject. The per-entity converters call it after they fill
 * their own fields.
 */
using System;
using System.Runtime.Serialization;
using Obvetro.Workflow.AppService;

namespace MelreTix.Service.Contracts
{
    [DataContract()]
    public class BaseContract
    {
        [DataMember()]
        public string SID { get; set; }
        [DataMember()]
        public int ID { get; set; }
        [DataMember()]
        public DateTime CreatedDate { get; set; }
        [DataMember()]
        public DateTime ModifiedDate { get; set; }
        [DataMember()]
        public DateTime DeletedDate { get; set; }
        [DataMember()]
        public string CreatedDateF { get; set; }
        [DataMember()]
        public string ModifiedDateF { get; set; }
        [DataMember()]
        public string DeletedDateF { get; set; }
        [DataMember()]
        public int ObjectPermissions { get; set; }
        /// <summary>
        /// Token has no DataMember attribute, so the data contract serializer leaves it out. It is
        /// only set in code and passed on through Export.
        /// </summary>
        public Token Token { get; set; }

        public class Converter
        {
            /// <summary>
            /// Both parameters are typed Object and cast inside, so passing anything other than a
            /// BaseObject and a BaseContract (or their subclasses) throws InvalidCastException.
            /// Import copies ID, SID, the three dates, their formatted strings and the permissions,
            /// but not Token.
            /// </summary>
            public static void Import(Object inBaseObject, Object outBaseContract)
            {
                BaseContract BaseContract = (BaseContract)outBaseContract;
                BaseObject BaseObject = (BaseObject)inBaseObject;

                BaseContract.CreatedDate = BaseObject.CreatedDate;
                BaseContract.DeletedDate = BaseObject.DeletedDate;
                BaseContract.ModifiedDate = BaseObject.ModifiedDate;
                BaseContract.CreatedDateF = BaseObject.CreatedDateF;
                BaseContract.ModifiedDateF = BaseObject.ModifiedDateF;
                BaseContract.DeletedDateF = BaseObject.DeletedDateF;
                BaseContract.ObjectPermissions = BaseObject.ObjectPermissions;
                BaseContract.ID = BaseObject.ID;
                BaseContract.SID = BaseObject.SID;
            }

            /// <summary>
            /// Export copies back only ID, SID and Token. The dates, their formatted strings and
            /// the permissions stay as the BaseObject already has them.
            /// </summary>
            public static void Export(Object inBaseContract, Object outBaseObject)
            {
                BaseObject BaseObject = (BaseObject)outBaseObject;
                BaseContract BaseContract = (BaseContract)inBaseContract;

                BaseObject.ID = BaseContract.ID;
                BaseObject.SID = BaseContract.SID;
                BaseObject.Token = BaseContract.Token;
            }
        }
    }
}
