/*
 * Carries a role and its permissions over the service contract and converts it to and from the
 * workflow library's Role. Both converter methods return null for a null role. Each copies the
 * role's own fields, converts the permissions one by one through UserPermission's converter, and
 * then passes both objects to BaseContract's converter. The nested List serializes a collection of
 * roles.
 */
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
    
    [DataContract]
    public class Role : BaseContract 
	{    
		[DataMember] public bool DefaultUser { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string ExtendedDescription { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string OwnerSID { get; set; }
        /// <summary>
        /// Converted to and from the workflow ObjectType by cast, which keeps the numeric value.
        /// </summary>
        [DataMember] public ObjectType OwnerType { get; set; }
        /// <summary>
        /// Serializes OwnerType's enum name as text next to the numeric OwnerType. The empty setter
        /// drops any incoming value on deserialization, so only OwnerType sets the owner type.
        /// </summary>
        [DataMember] private string OwnerTypeF { get { return OwnerType.ToString(); } set { } }
        [DataMember] public List<UserPermission> Permissions { get; set; }

        #region Converter

        public class Converter 
        {
            public static Role Import(Obvetro.Workflow.AppService.Role role)
            {
                if (role != null)
                {
                    // A null Permissions on the source stays null here, whereas Export turns a
                    // null list into an empty one.
                    Role rol = new Role
                    {
                        DefaultUser = role.DefaultUser
                        , Description = role.Description
                        , ExtendedDescription = role.ExtendedDescription
                        , Name = role.Name
                        , OwnerSID = role.OwnerSID
                        , OwnerType = (ObjectType)role.OwnerType
                        , Permissions = role.Permissions != null ? role.Permissions.Select(p => UserPermission.Converter.Import(p)).ToList() : null
                    };
                    BaseContract.Converter.Import(role, rol);
                    return rol;
                }
                else return null;
            }

            public static Obvetro.Workflow.AppService.Role Export(Role role)
            {
                if (role != null)
                {
                    // Created before the null check, so the exported role always gets a permission
                    // list, and it is empty when role.Permissions is null.
                    Obvetro.Workflow.AppService.UserPermissionList permissions = new Obvetro.Workflow.AppService.UserPermissionList();
                    if (role.Permissions != null)
                    {
                        // Each permission goes through UserPermission.Converter.Export, in the
                        // order of the source list.
                        foreach (UserPermission p in role.Permissions)
                        {
                            permissions.Add(UserPermission.Converter.Export(p));
                        }
                    }
                    Obvetro.Workflow.AppService.Role rol = new Obvetro.Workflow.AppService.Role
                    {
                        DefaultUser = role.DefaultUser
                        , Description = role.Description
                        , ExtendedDescription = role.ExtendedDescription
                        , Name = role.Name
                        , OwnerSID = role.OwnerSID
                        , OwnerType = (Obvetro.Workflow.AppService.ObjectType)role.OwnerType
                        , Permissions = permissions
                    };

                    BaseContract.Converter.Export(role, rol);
                    return rol;
                }
                else return null;
            }

		}
        #endregion  

        [DataContract]
        public class List : ObjectList
        {
            [DataMember]
            public List<Role> Items { get; set; }
        }
    }
}
