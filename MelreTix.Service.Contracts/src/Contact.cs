/*
 * Carries user records between service callers and the engine: Contact is the serializable
 * contract, and its nested Converter copies it to and from the engine's ContactProfile. Each
 * Converter method returns null for null input. Otherwise it builds the target in one object
 * initializer and then passes source and target to BaseContract.Converter for the inherited
 * members. The two directions copy different member sets, so a value Import reads is not always
 * written back by Export. ObjectList, GenericObjectList and ObjectArrayList wrap result
 * collections, and every nested List class in these contracts derives from ObjectList.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Obvetro.Workflow.AppService;

namespace MelreTix.Service.Contracts
{
    /// <summary>
    /// Every property here is a DataMember. Members the Converter uses but this class does not
    /// declare, such as ID, SID and the created, modified and deleted dates, are inherited from
    /// BaseContract.
    /// </summary>
    [DataContract()]
    public class Contact : BaseContract
    {
        /// <summary>
        /// Import fills ContactID from the profile's ID, but Export reads the inherited ID instead,
        /// so setting ContactID alone does not carry a key to the engine.
        /// </summary>
        [DataMember()]
        public int ContactID { get; set; }
        [DataMember()]
        public string NameFirst { get; set; }
        [DataMember()]
        public string NameLast { get; set; }
        [DataMember()]
        public string NameMiddle { get; set; }
        [DataMember()]
        public string UserName { get; set; }
        /// <summary>
        /// Password and PasswordConfirm are sent by Export but never filled by Import, so a contact
        /// read from the engine has both null.
        /// </summary>
        [DataMember()]
        public string Password { get; set; }
        [DataMember()]
        public string PasswordConfirm { get; set; }
        [DataMember()]
        public string NetworkID { get; set; }
        [DataMember()]
        public string Email { get; set; }
        /// <summary>
        /// Name is read from the profile on Import but is not written back by Export.
        /// </summary>
        [DataMember()]
        public string Name { get; set; }
        [DataMember()]
        public string DelegateName { get; set; }
        [DataMember()]
        public string DelegateSid { get; set; }
        /// <summary>
        /// A non-nullable DateTime: when unset it holds DateTime.MinValue, and Export passes that
        /// value on unchanged.
        /// </summary>
        [DataMember()]
        public DateTime DelegationStart { get; set; }
        [DataMember()]
        public DateTime DelegationEnd { get; set; }
        [DataMember()]
        public string DelegationStartTime { get; set; }
        [DataMember()]
        public string DelegationEndTime { get; set; }
        [DataMember()]
        public string DelegationProcesses { get; set; }
        [DataMember()]
        public string DelegationProcessesNames { get; set; }
        /// <summary>
        /// Unlike the created and modified ...F strings, the delegation start and end ...F strings
        /// are copied in both directions.
        /// </summary>
        [DataMember()]
        public string DelegationStartF { get; set; }
        [DataMember()]
        public string DelegationEndF { get; set; }
        [DataMember()]
        public string Phone { get; set; }
        [DataMember()]
        public string Title { get; set; }
        [DataMember()]
        public string Department { get; set; }
        [DataMember()]
        public string Division { get; set; }
        [DataMember()]
        public string CostCenter { get; set; }
        [DataMember()]
        public string Custom1 { get; set; }
        [DataMember()]
        public string Custom2 { get; set; }
        [DataMember()]
        public string ManagerSID { get; set; }
        [DataMember()]
        public int ManagerID { get; set; }
        [DataMember()]
        public string ManagerName { get; set; }
        /// <summary>
        /// Only Import sets SignatureFile. Export sends SignatureFileSID, as the profile's
        /// SignatureFileSid, but not this value.
        /// </summary>
        [DataMember()]
        public string SignatureFile { get; set; }
        [DataMember()]
        public string SignatureFileSID { get; set; }
        [DataMember()]
        public string Location { get; set; }
        [DataMember()]
        public string AddressLine1 { get; set; }
        [DataMember()]
        public string AddressLine2 { get; set; }
        [DataMember()]
        public string City { get; set; }
        [DataMember()]
        public string State { get; set; }
        [DataMember()]
        public string Postal { get; set; }
        [DataMember()]
        public string Country { get; set; }
        [DataMember()]
        public string LanguageID { get; set; }
        [DataMember()]
        public string TimeZone { get; set; }
        [DataMember()]
        public string Locale { get; set; }
        [DataMember()]
        public string PrimaryGroupGUID { get; set; }
        /// <summary>
        /// A bool, so a contract deserialized without this member reads false.
        /// </summary>
        [DataMember()]
        public bool IsActive { get; set; }
        /// <summary>
        /// A jagged object array that neither Converter method touches. The data contract
        /// serializer can write only element types it knows, such as primitives or registered known
        /// types.
        /// </summary>
        [DataMember()]
        public object[][] Properties { get; set; }
        /// <summary>
        /// Like Properties, this flag is never copied by the Converter in either direction.
        /// </summary>
        [DataMember()]
        public bool NewPasswordNeeded { get; set; }

        public Contact()
            : base()
        {
        }

        /// <summary>
        /// Static mapping between Contact and ContactProfile. Both methods are null-in, null-out
        /// and call BaseContract.Converter only after the explicit member copies.
        /// </summary>
        public class Converter
        {
            /// <summary>
            /// Builds a new Contact from the profile. Password, PasswordConfirm, Properties and
            /// NewPasswordNeeded stay at their defaults.
            /// </summary>
            public static Contact Import(ContactProfile contact)
            {
                Contact c = null;

                if (contact != null)
                {
                    c = new Contact
                    {
                        ContactID = contact.ID,
                        Name = contact.Name,
                        NameFirst = contact.NameFirst,
                        NameLast = contact.NameLast,
                        NameMiddle = contact.NameMiddle,
                        NetworkID = contact.NetworkID,
                        UserName = contact.UserName,
                        Email = contact.Email,
                        AddressLine1 = contact.AddressLine1,
                        AddressLine2 = contact.AddressLine2,
                        City = contact.City,
                        CostCenter = contact.CostCenter,
                        Country = contact.Country,
                        Custom1 = contact.Custom1,
                        Custom2 = contact.Custom2,
                        Department = contact.Department,
                        Division = contact.Division,
                        LanguageID = contact.LanguageID,
                        Location = contact.Location,
                        ManagerID = contact.ManagerID,
                        ManagerName = contact.ManagerName,
                        ManagerSID = contact.ManagerSID,
                        Phone = contact.Phone,
                        Postal = contact.Postal,
                        PrimaryGroupGUID = contact.PrimaryGroupGUID,
                        State = contact.State,
                        TimeZone = contact.TimeZone,
                        Locale = contact.Locale,
                        Title = contact.Title,
                        IsActive = contact.IsActive,
                        ModifiedDate = contact.ModifiedDate,
                        ModifiedDateF = contact.ModifiedDateF,
                        CreatedDate = contact.CreatedDate,
                        CreatedDateF = contact.CreatedDateF,
                        DelegationStart = contact.DelegationStart,
                        DelegationStartF = contact.DelegationStartF,
                        DelegationEnd = contact.DelegationEnd,
                        DelegationEndF = contact.DelegationEndF,
                        DelegationStartTime = contact.DelegationStartTime,
                        DelegationEndTime = contact.DelegationEndTime,
                        DelegateSid = contact.DelegateSid,
                        DelegateName = contact.DelegateName,
                        DelegationProcesses = contact.DelegationProcesses,
                        DelegationProcessesNames = contact.DelegationProcessesNames,
                        SignatureFileSID = contact.SignatureFileSid,
                        SignatureFile = contact.SignatureFile
                    };

                    // Runs after the initializer, so any member the base converter also assigns on
                    // c replaces the value set above.
                    BaseContract.Converter.Import(contact, c);

                }

                return c;
            }

            /// <summary>
            /// Export sends ID and SID explicitly, and DeletedDate is sent only in this direction. The
            /// engine formats its own ...DateF strings from the dates, so they are not sent.
            /// </summary>
            public static ContactProfile Export(Contact contact)
            {
                ContactProfile c = null;

                if (contact != null)
                {
                    c = new ContactProfile
                    {

                        ID = contact.ID,
                        SID = contact.SID,
                        NameFirst = contact.NameFirst,
                        NameLast = contact.NameLast,
                        NameMiddle = contact.NameMiddle,
                        NetworkID = contact.UserName,
                        UserName = contact.UserName,
                        Email = contact.Email,
                        AddressLine1 = contact.AddressLine1,
                        AddressLine2 = contact.AddressLine2,
                        City = contact.City,
                        CostCenter = contact.CostCenter,
                        Country = contact.Country,
                        Custom1 = contact.Custom1,
                        Custom2 = contact.Custom2,
                        Department = contact.Department,
                        Division = contact.Division,
                        LanguageID = contact.LanguageID,
                        Location = contact.Location,
                        ManagerID = contact.ManagerID,
                        ManagerName = contact.ManagerName,
                        ManagerSID = contact.ManagerSID,
                        Phone = contact.Phone,
                        Postal = contact.Postal,
                        Password = contact.Password,
                        PasswordConfirm = contact.PasswordConfirm,
                        PrimaryGroupGUID = contact.PrimaryGroupGUID,
                        State = contact.State,
                        TimeZone = contact.TimeZone,
                        Locale = contact.Locale,
                        Title = contact.Title,
                        IsActive = contact.IsActive,
                        ModifiedDate = contact.ModifiedDate,
                        CreatedDate = contact.CreatedDate,
                        DeletedDate = contact.DeletedDate,
                        DelegationStart = contact.DelegationStart,
                        DelegationStartF = contact.DelegationStartF,
                        DelegationEnd = contact.DelegationEnd,
                        DelegationEndF = contact.DelegationEndF,
                        DelegateSid = contact.DelegateSid,
                        DelegationEndTime = contact.DelegationEndTime,
                        DelegationStartTime = contact.DelegationStartTime,
                        DelegateName = contact.DelegateName,
                        DelegationProcesses = contact.DelegationProcesses,
                        DelegationProcessesNames = contact.DelegationProcessesNames,
                        SignatureFileSid = contact.SignatureFileSID
                    };

                    // Called last, as in Import, so any field the base converter also sets on the
                    // profile replaces the explicit assignment above.
                    BaseContract.Converter.Export(contact, c);

                }

                return c;
            }
        }

        /// <summary>
        /// XmlRoot affects only XmlSerializer, which writes the root element as contactlist in the
        /// given namespace. The data contract serializers ignore it.
        /// </summary>
        [DataContract]
        [XmlRoot(Namespace = "api.workflow.example", ElementName = "contactlist")]
        public class List : ObjectList
        {
            /// <summary>
            /// Not initialized, so a new List has null Items until a caller assigns one.
            /// </summary>
            [DataMember]
            public List<Contact> Items { get; set; }
        }

    }

    /// <summary>
    /// Base class for each nested List wrapper. TotalItemCnt travels beside the Items each subclass
    /// declares, and nothing here sets it or checks it against the item count.
    /// </summary>
    [DataContract()]
    public class ObjectList
    {
        [DataMember()]
        public int TotalItemCnt { get; set; }
    }

    /// <summary>
    /// Does not derive from ObjectList and types Items as object. The serializer can write it only
    /// when the runtime type is one it knows, such as a primitive or a registered known type.
    /// </summary>
    [DataContract()]
    public class GenericObjectList
    {
        [DataMember()]
        public int TotalItemCnt { get; set; }
        [DataMember()]
        public object Items { get; set; }
    }

    /// <summary>
    /// Items is an IEnumerable of rows, so serializing it enumerates the sequence and any deferred
    /// query behind it runs at write time.
    /// </summary>
    [DataContract()]
    public class ObjectArrayList : ObjectList
    {
        [DataMember()]
        public IEnumerable<object[]> Items { get; set; }
        [DataMember()]
        public bool ColumnHeaders { get; set; }
    }
}
