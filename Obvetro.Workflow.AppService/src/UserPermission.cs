using System;
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// One permission grant of a role (a ROLE_PERMISSION row), scoped to an owner object. Cached
    /// per user as JSON in Redis, so every member is a plain public get/set property.
    /// </summary>
    public class UserPermission : BaseObject
    {
        /// <summary>
        /// SID of the scope object the grant applies to; empty or the root category SID means
        /// every object of the type.
        /// </summary>
        public string OwnerSID { get; set; }

        /// <summary>
        /// Type of the scope object (SCOPE_OBJECT).
        /// </summary>
        public ObjectType OwnerType { get; set; }

        /// <summary>
        /// Object type the permission is for (OBJECT_TYPE).
        /// </summary>
        public ObjectType ObjectType { get; set; }

        /// <summary>
        /// Child object type (CHILD_TYPE); equals ObjectType when the row has none.
        /// </summary>
        public ObjectType ChildType { get; set; }

        /// <summary>
        /// SID of the role holding the permission.
        /// </summary>
        public string RoleSID { get; set; }

        /// <summary>
        /// Bit mask of PermissionType values granted.
        /// </summary>
        public int Permissions { get; set; }

        /// <summary>
        /// Bit mask of the permissions the object type offers (ROLE_OBJECT_TYPE.PERMISSIONS).
        /// </summary>
        public int AvailablePermissions { get; set; }

        /// <summary>
        /// Publish status the grant applies to (OBJECT_MODE); NA for non-process objects.
        /// </summary>
        public PublishStatus Mode { get; set; }
    }

    /// <summary>
    /// A list of user permissions.
    /// </summary>
    public class UserPermissionList : List<UserPermission>
    {
    }

    /// <summary>
    /// An object type that permissions can be granted on (a ROLE_OBJECT_TYPE row).
    /// </summary>
    public class BasePermissionObject : BaseObject
    {
        /// <summary>
        /// The object type (OBJECT_TYPE).
        /// </summary>
        public ObjectType ObjectType { get; set; }

        /// <summary>
        /// The child object type (CHILD_TYPE); equals ObjectType when the row has none.
        /// </summary>
        public ObjectType ChildType { get; set; }

        /// <summary>
        /// The OBJECT_MODE flag of the type.
        /// </summary>
        public YesNo ApplyMode { get; set; }

        /// <summary>
        /// Bit mask of the PermissionType values the type offers.
        /// </summary>
        public int Permissions { get; set; }
    }

    /// <summary>
    /// A list of permission object types.
    /// </summary>
    public class BasePermissionObjectList : List<BasePermissionObject>
    {
    }
}
