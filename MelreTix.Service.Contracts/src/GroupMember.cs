/*
 * Maps group members and recipients between the workflow service types and the serializable
 * contracts sent to clients. Each Converter.Import copies the service object's fields into a new
 * contract, then passes both to BaseContract.Converter.Import. GroupMember.Converter.Export goes
 * the other way but sets only four identity fields. Recipient extends GroupMember with RuleCount
 * and hides the nested Converter and List so they work with Recipient. Recipient.Converter has no
 * Export, so a Recipient can only be exported through GroupMember.Converter.Export, which drops
 * RuleCount.
 */
using System.Runtime.Serialization;
using Obvetro.Workflow.AppService;

namespace MelreTix.Service.Contracts
{
    /// <summary>
    /// Member of a group. Export carries only the identity of the member (BaseObjectSID, SID,
    /// ContactType, ReferenceObjectSID).
    /// </summary>
    [DataContract]
    public class GroupMember : BaseContract
    {
        [DataMember]
        public string BaseObjectSID { get; set; }
        [DataMember]
        public Contact Contact { get; set; }
        [DataMember]
        public ContactType ContactType { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public int Ordinal { get; set; }
        [DataMember]
        public string OwnerSID { get; set; }

        [DataMember]
        public string ReferenceObjectSID { get; set; }

        [DataMember]
        public bool Removable { get; set; }

        [DataMember]
        public string SortName { get; set; }

        [DataMember]
        public string RoleGuid { get; set; }

        [DataMember]
        public string ScopeGuid { get; set; }

        [DataMember]
        public string ScopeObject { get; set; }

        [DataMember]
        public string CategoryLevel { get; set; }

        [DataMember]
        public string NodeLevel { get; set; }

        public class Converter
        {
            /// <summary>
            /// Returns null for null input instead of throwing. Contact is not mapped here, so it
            /// stays null after import.
            /// </summary>
            public static GroupMember Import(Obvetro.Workflow.AppService.GroupMember groupmember)
            {
                // A null source gives null rather than an empty contract, so callers mapping many
                // members must expect null entries.
                if (groupmember != null)
                {
                    // ContactType is cast between two distinct enums, which keeps the underlying
                    // number. For example, a service value of 2 becomes whichever ContactType
                    // member has the value 2, so both enums must keep matching numbers.
                    GroupMember data = new GroupMember()
                    {
                        BaseObjectSID = groupmember.BaseObjectSID,
                        ContactType = (ContactType)groupmember.ContactType,
                        Name = groupmember.Name,
                        Ordinal = groupmember.Ordinal,
                        OwnerSID = groupmember.OwnerSID,
                        ReferenceObjectSID = groupmember.ReferenceObjectSID,
                        Removable = groupmember.Removable,
                        SortName = groupmember.SortName,
                        RoleGuid = groupmember.RoleGuid,
                        ScopeGuid = groupmember.ScopeGuid,
                        ScopeObject = groupmember.ScopeObject,
                        CategoryLevel = groupmember.CategoryLevel,
                        NodeLevel = groupmember.NodeLevel,
                    };

                    // Runs after the initializer, so anything it writes on data lands on top of
                    // the values mapped above.
                    BaseContract.Converter.Import(groupmember, data);

                    return data;
                }

                return null;
            }

            /// <summary>
            /// Returns null for null input.
            /// </summary>
            public static Obvetro.Workflow.AppService.GroupMember Export(GroupMember groupmember)
            {
                if (groupmember != null)
                {
                    // Import followed by Export does not round-trip. Name, Ordinal, OwnerSID,
                    // Removable, SortName and the role, scope and level fields are not set here,
                    // so they keep whatever the service type's constructor gives them.
                    return new Obvetro.Workflow.AppService.GroupMember()
                    {
                        BaseObjectSID = groupmember.BaseObjectSID,
                        SID = groupmember.SID,
                        ContactType = (Obvetro.Workflow.AppService.ContactType)groupmember.ContactType,
                        ReferenceObjectSID = groupmember.ReferenceObjectSID
                    };
                }

                return null;
            }
        }

        /// <summary>
        /// The list contract for many members; its Items collection is typed as GroupMember, while
        /// the list type itself derives from ObjectList.
        /// </summary>
        [DataContract]
        public new class List : ObjectList
        {
            [DataMember]
            public System.Collections.Generic.List<GroupMember> Items { get; set; }
        }
    }

    /// <summary>
    /// Recipient carries its own DataContract attribute, so its DataMember RuleCount is serialized
    /// along with the members of the base type.
    /// </summary>
    [DataContract]
    public class Recipient : GroupMember
    {
        [DataMember]
        public int RuleCount { get; set; }

        /// <summary>
        /// Hides GroupMember.Converter so Recipient.Converter.Import yields a Recipient.
        /// </summary>
        public new class Converter
        {
            /// <summary>
            /// Takes the base GroupMember type but casts it to the service Recipient to read
            /// RuleCount; passing a plain group member throws InvalidCastException.
            /// </summary>
            public static Recipient Import(Obvetro.Workflow.AppService.GroupMember recipient)
            {
                if (recipient != null)
                {
                    // Repeats the field list of GroupMember.Converter.Import and adds RuleCount. A
                    // field added to GroupMember must be mapped in both places, or Recipient
                    // imports leave it at its default.
                    Recipient data = new Recipient()
                    {
                        BaseObjectSID = recipient.BaseObjectSID,
                        ContactType = (ContactType)recipient.ContactType,
                        Name = recipient.Name,
                        Ordinal = recipient.Ordinal,
                        OwnerSID = recipient.OwnerSID,
                        ReferenceObjectSID = recipient.ReferenceObjectSID,
                        Removable = recipient.Removable,
                        SortName = recipient.SortName,
                        RuleCount = ((Obvetro.Workflow.AppService.Recipient)recipient).RuleCount,
                        RoleGuid = recipient.RoleGuid,
                        ScopeGuid = recipient.ScopeGuid,
                        ScopeObject = recipient.ScopeObject,
                        CategoryLevel = recipient.CategoryLevel,
                        NodeLevel = recipient.NodeLevel,
                    };

                    BaseContract.Converter.Import(recipient, data);

                    return data;
                }

                return null;
            }
        }

        /// <summary>
        /// Hides GroupMember.List so that Recipient.List carries Items typed as Recipient.
        /// </summary>
        [DataContract]
        public new class List : ObjectList
        {
            [DataMember]
            public System.Collections.Generic.List<Recipient> Items { get; set; }
        }
    }
}
