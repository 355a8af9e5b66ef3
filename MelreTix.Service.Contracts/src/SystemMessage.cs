/*
 * Defines the wire contract for a system message and converts it to and from the workflow
 * service's message object. Converter.Import builds a contract from a service object, and Export
 * does the reverse. Both fill the message fields in an object initializer, then call
 * BaseContract.Converter to copy the shared fields, passing the source first and the target
 * second. List wraps a set of messages in the shared ObjectList envelope for serialization.
 */
namespace MelreTix.Service.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Web;
    using System.Runtime.Serialization;    
    using Obvetro.Workflow.AppService;
    
    /// <summary>
    /// System message with a display window from StartDate to EndDate and a Priority.
    /// </summary>
    [DataContract]
    public class SystemMessage : BaseContract 
	{    
		[DataMember] public string CreatedByEmail { get; set; }
        [DataMember] public string CreatedByName { get; set; }
        /// <summary>
        /// DateTime is a value type, so StartDate and EndDate are copied with their Kind intact,
        /// and neither converter compares the two.
        /// </summary>
        [DataMember] public DateTime EndDate { get; set; }
        [DataMember] public string MessageBody { get; set; }
        [DataMember] public string MessageSubject { get; set; }
        /// <summary>
        /// The enum is cast by numeric value in both directions, so SystemMessageType and the
        /// service enum must keep the same underlying numbers; a number with no matching member
        /// still casts without throwing.
        /// </summary>
        [DataMember] public SystemMessageType MessageType { get; set; }
        [DataMember] public int Priority { get; set; }
        [DataMember] public DateTime StartDate { get; set; }

        #region Converter

        public class Converter 
        {
            /// <summary>
            /// Null in gives null out. All eight message fields are copied, then the base fields.
            /// </summary>
            public static SystemMessage Import(Obvetro.Workflow.AppService.SystemMessage systemmessage)
            {
                if (systemmessage != null)
                {
                    SystemMessage sys = new SystemMessage
                    {
                        CreatedByEmail = systemmessage.CreatedByEmail
                        , CreatedByName = systemmessage.CreatedByName
                        , EndDate = systemmessage.EndDate
                        , MessageBody = systemmessage.MessageBody
                        , MessageSubject = systemmessage.MessageSubject
                        , MessageType = (SystemMessageType)systemmessage.MessageType
                        , Priority = systemmessage.Priority
                        , StartDate = systemmessage.StartDate
                    };
                    // The service object is passed as the source and the new contract as the
                    // target; Export passes them in the opposite roles.
                    BaseContract.Converter.Import(systemmessage, sys);
                    return sys;
                }
                else return null;
            }

            /// <summary>
            /// Mirror of Import. Null in gives null out, and the same eight fields are copied back
            /// to the service object.
            /// </summary>
            public static Obvetro.Workflow.AppService.SystemMessage Export(SystemMessage systemmessage)
            {
                if (systemmessage != null)
                {
                    Obvetro.Workflow.AppService.SystemMessage sys = new Obvetro.Workflow.AppService.SystemMessage
                    {
                        CreatedByEmail = systemmessage.CreatedByEmail
                        , CreatedByName = systemmessage.CreatedByName
                        , EndDate = systemmessage.EndDate
                        , MessageBody = systemmessage.MessageBody
                        , MessageSubject = systemmessage.MessageSubject
                        , MessageType = (Obvetro.Workflow.AppService.SystemMessageType)systemmessage.MessageType
                        , Priority = systemmessage.Priority
                        , StartDate = systemmessage.StartDate
                    };

                    // Base fields are copied last, onto the service object built above.
                    BaseContract.Converter.Export(systemmessage, sys);
                    return sys;
                }
                else 
                    return null;
            }
		}

        #endregion  

        /// <summary>
        /// Items is not initialized, so a new List holds null until a caller sets it.
        /// </summary>
        [DataContract]
        public class List : ObjectList
        {
            [DataMember]
            public List<SystemMessage> Items { get; set; }
        }
    }
}
