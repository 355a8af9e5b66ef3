/*
 * UserPermission records which PermissionType bits an owner has on an object type, stored as an
 * int bitmask. Read-only string companions (ModeF, ObjectTypeF, OwnerTypeF, PermissionsF)
 * serialize the enum names next to the raw values. Their setters discard whatever is deserialized.
 * Converter maps the AppService type in both directions by casting enums by number and then
 * copying the base fields.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

namespace MelreTix.Service.Contracts
{
    [DataContract]
    public class UserPermission : BaseContract
    {
        [DataMember]
        public ObjectType ChildType { get; set; }

        [DataMember]
        public PublishStatus Mode { get; set; }

        /// <summary>
        /// The data contract serializer also handles private members marked [DataMember], so ModeF
        /// is written even though it is private. Its empty setter drops any incoming value.
        /// </summary>
        [DataMember]
        private string ModeF
        {
            get { return Mode.ToString(); }
            set { /*never set*/}
        }

        [DataMember]
        public ObjectType ObjectType { get; set; }

        [DataMember]
        public string ObjectTypeF
        {
            get { return ObjectType.ToString(); }
            set { /*no setter*/}
        }

        [DataMember]
        private string OwnerTypeF
        {
            get { return OwnerType.ToString(); }
            set { /*no setter*/}
        }

        [DataMember]
        public string OwnerSID { get; set; }

        [DataMember]
        public ObjectType OwnerType { get; set; }

        /// <summary>
        /// This is a bitmask of PermissionType values, for example 18 for Edit and Run.
        /// </summary>
        [DataMember]
        public int Permissions { get; set; }

        [DataMember]
        public int AvailablePermissions { get; set; }

        [DataMember]
        public string PermissionsF
        {
            get
            {
                // Zero is handled first, so it gives "None" instead of an empty string.
                if (Permissions == 0)
                    return "None";

                var sb = new StringBuilder();
                // Enum.GetValues returns the members in ascending value order, so the names come
                // out from ViewConfig up to Publish. None is skipped because 0 & mask is always 0.
                var prmTypes = Enum.GetValues(typeof(PermissionType));
                for (var i = 0; i < prmTypes.Length; i++)
                {
                    // This parses each member's name back to its number and tests that bit against
                    // the mask. With Permissions = 18, Edit (2) and Run (16) match, which builds
                    // "Edit, Run, ".
                    if (((int)Enum.Parse(typeof(PermissionType), prmTypes.GetValue(i).ToString()) & Permissions) != 0)
                    {
                        sb.Append(prmTypes.GetValue(i) + ", ");
                    }
                }
                // The count works out to 2, so this removes the trailing ", ". For example, "Edit,
                // Run, " becomes "Edit, Run". A non-zero mask must include at least one defined
                // bit, because an empty builder makes Remove start at -2 and throw an
                // ArgumentOutOfRangeException.
                return sb.Remove(sb.Length - 2, sb.Length - (sb.Length - 2)).ToString();
            }
            set { /*no setter*/}
        }

        [DataMember]
        public string RoleSID { get; set; }

        public class Converter
        {
            /// <summary>
            /// Returns null for a null source. Otherwise it casts ChildType, Mode, ObjectType and
            /// OwnerType by numeric value, so the two enum sets must share numbering.
            /// </summary>
            public static UserPermission Import(Obvetro.Workflow.AppService.UserPermission userpermission)
            {
                if (userpermission != null)
                {
                    var up = new UserPermission()
                    {
                        ChildType = (ObjectType)userpermission.ChildType,
                        Mode = (PublishStatus)userpermission.Mode,
                        ObjectType = (ObjectType)userpermission.ObjectType,
                        OwnerSID = userpermission.OwnerSID,
                        OwnerType = (ObjectType)userpermission.OwnerType,
                        Permissions = userpermission.Permissions,
                        AvailablePermissions = userpermission.AvailablePermissions,
                        RoleSID = userpermission.RoleSID
                    };

                    BaseContract.Converter.Import(userpermission, up);

                    return up;
                }

                return null;
            }

            /// <summary>
            /// This is the reverse mapping; it returns null for null input and casts each enum back
            /// to its AppService counterpart.
            /// </summary>
            public static Obvetro.Workflow.AppService.UserPermission Export(UserPermission userpermission)
            {
                if (userpermission != null)
                {
                    var c = new Obvetro.Workflow.AppService.UserPermission()
                    {
                        ChildType = (Obvetro.Workflow.AppService.ObjectType)userpermission.ChildType,
                        Mode = (Obvetro.Workflow.AppService.PublishStatus)userpermission.Mode,
                        ObjectType = (Obvetro.Workflow.AppService.ObjectType)userpermission.ObjectType,
                        OwnerSID = userpermission.OwnerSID,
                        OwnerType = (Obvetro.Workflow.AppService.ObjectType)userpermission.OwnerType,
                        Permissions = userpermission.Permissions,
                        RoleSID = userpermission.RoleSID
                    };

                    // This copies the inherited base fields onto the new AppService object after
                    // the initializer has set the permission fields.
                    BaseContract.Converter.Export(userpermission, c);

                    return c;
                }

                return null;
            }
        }

        [DataContract]
        public class List : ObjectList
        {
            [DataMember]
            public System.Collections.Generic.List<UserPermission> Items { get; set; }
        }
    }
}
