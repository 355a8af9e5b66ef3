/*
 * Converts groups between the service contract and the workflow application group. Import builds
 * the contract from the workflow object, turning each associated contact into a Contact and
 * recursing into associated groups, then lets the base converter copy the shared members. Export
 * goes the other way but carries only the scalar members, leaving both association lists behind.
 * Both methods return null for null input.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ObvetroGroup = Obvetro.Workflow.AppService.Group;

namespace MelreTix.Service.Contracts
{
    [DataContract]
    public class Group : BaseContract
    {
        [DataMember]
        public List<Contact> AssociatedContacts { get; set; }
        [DataMember]
        public List<Group> AssociatedGroups { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public YesNo Dynamic { get; set; }
        [DataMember]
        public string DynamicSQL { get; set; }
        [DataMember]
        public string Name { get; set; }

        public class Converter
        {
            public static Group Import(Obvetro.Workflow.AppService.Group grp)
            {
                if (grp != null)
                {
                    Group g = new Group()
                    {
                        AssociatedContacts = grp.AssociatedContacts != null ? grp.AssociatedContacts.Select(c => Contact.Converter.Import((Obvetro.Workflow.AppService.ContactProfile)c)).ToList() : null,
                        AssociatedGroups = grp.AssociatedGroups != null ? grp.AssociatedGroups.Select(subGroup => Group.Converter.Import(subGroup)).ToList() : null,
                        Description = grp.Description,
                        Dynamic = (YesNo)grp.Dynamic,
                        DynamicSQL = grp.DynamicSQL,
                        Name = grp.Name,
                    };

                    BaseContract.Converter.Import(grp, g);

                    return g;
                }
                return null;
            }
            public static ObvetroGroup Export(Group grp)
            {
                if (grp != null)
                {
                    ObvetroGroup g = new ObvetroGroup()
                    {
                        Description = grp.Description,
                        Dynamic = (Obvetro.Workflow.AppService.YesNo)grp.Dynamic,
                        DynamicSQL = grp.DynamicSQL == null ? "" : grp.DynamicSQL,
                        Name = grp.Name,
                        SID = grp.SID,
                    };

                    BaseContract.Converter.Export(grp, g);

                    return g;
                }

                return null;
            }
        }

        [DataContract]
        public new class List : ObjectList
        {
            [DataMember]
            public System.Collections.Generic.List<Group> Items { get; set; }
        }
    }
}
