using System;
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService
{
    public class UserPermission : BaseObject
    {
    }

    public class UserPermissionList : List<UserPermission>
    {
    }

    public class BasePermissionObject : BaseObject
    {
    }

    public class BasePermissionObjectList : List<BasePermissionObject>
    {
    }
}
