/*
 * Wraps the workflow GroupService for the service layer: it lists groups the current user may
 * access with a given permission, edits a group's membership, and lists a group's process and role
 * associations. Listing builds text filters, has the workflow FilterService add permission filters
 * for the user token, then runs a paged search and converts the results to contract Groups.
 * Membership changes load the group, require the Manage bit in its ObjectPermissions, apply the
 * change, and return the refreshed member list through ListMembers. Each method creates its own
 * GroupService from this._userToken.
 */
using MelreTix.Service.Contracts;
using Obvetro.Workflow.AppService;
using static Obvetro.Workflow.AppService.Group;
using System;
using System.Collections.Generic;
using System.Linq;
using Group = MelreTix.Service.Contracts.Group;
using GroupMember = MelreTix.Service.Contracts.GroupMember;
using ObjectType = Obvetro.Workflow.AppService.ObjectType;

namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        /// <summary>
        /// ListByPermission - List the Groups by the supplied user sid and permission type, 
        /// Permissions are a cumulative value.  A user can have Read+Write+Delete permissions for
        /// a registry
        /// </summary>
        /// <param name="start"></param>
        /// <param name="count"></param>
        /// <param name="sort"></param>
        /// <param name="dir"></param>
        /// <param name="filters"></param>
        /// <param name="permissiontype"></param>
        /// <returns></returns>
        public Group.List ListGroupsByPermission(string start, string count, string sort, string dir, String filters, string permissiontype)
        {
            Group.List list = new Group.List();
            List<Filter> filterlist = new List<Filter>();
            // A non-empty filters string is matched as a substring against Name, ID and
            // Description, joined by "or", so a group matching any one of the three passes.
            if (!String.IsNullOrEmpty(filters))
            {
                filterlist.Add(new Filter{Field = "Name", Conjunction = "or", Data=new FilterData{Type = "string", Comparison = "contains", Value = filters }});
                filterlist.Add(new Filter {Field = "ID", Conjunction = "or", Data=new FilterData{Type = "string", Comparison = "contains", Value = filters }});
                filterlist.Add(new Filter {Field = "Description", Conjunction = "or", Data=new FilterData{Type = "string", Comparison = "contains", Value = filters }});
            }

            bool haspermissions = false;
            // permissiontype is parsed case-insensitively into the workflow PermissionType enum,
            // so a name that is not a member makes Enum.Parse throw. haspermissions is set through
            // ref by the FilterService call.
            filterlist = Obvetro.Workflow.AppService.FilterService.AddUserPermissionFilters(this._userToken, filterlist, ObjectType.Group, (Obvetro.Workflow.AppService.PermissionType)Enum.Parse(typeof(Obvetro.Workflow.AppService.PermissionType), permissiontype, true), ref haspermissions);

            // When the user holds no such permission, the search is skipped and the empty
            // Group.List created above is returned.
            if (haspermissions)
            {
                list = this.GroupFilteredSearch(start, count, sort, dir, filterlist);
            }

            return list;
        }

        /// <summary>
        /// GroupFilteredSearch(): utility function for taking a start, count, sort, dir, filter combo and return a List
        /// </summary>
        /// <returns>List Container</returns>
        private Group.List GroupFilteredSearch(string start, string count, string sort, string dir, List<Obvetro.Workflow.AppService.Filter> filterList)
        {
            // sort and dir are later joined as raw order-by text, so they are checked before any
            // query is built.
            Obvetro.Workflow.AppService.BaseService.VerifySQLParams(sort, dir);

            GroupService service = new GroupService(this._userToken);

            // Start from 0
            int pageStart = System.Convert.ToInt32((int.Parse(start)) / int.Parse(count));
            string orderBy = String.IsNullOrEmpty(sort) ? "" : sort + " " + dir;

            // start is a row offset turned into a zero-based page index by integer division. For
            // example, start 50 with count 25 gives page 2, and start 30 with count 25 rounds down
            // to page 1. A count of 0 throws DivideByZeroException.
            Obvetro.Workflow.AppService.GenericListContainer container = service.GroupDetailSearch(pageStart, int.Parse(count), orderBy, filterList);

            // Items is cast with as to GroupList, and each workflow group is converted to a
            // contract Group. TotalItemCnt is copied from the container, so it counts all matches
            // and can exceed the page size.
            List<Group> groups = (container.Items as GroupList).Select(i => Group.Converter.Import(i)).ToList();
            Group.List retlist = new Group.List();
            retlist.TotalItemCnt = container.TotalItemCnt;
            retlist.Items = groups;

            return retlist;
        }

        /// <summary>
        /// Add add members to a specific group
        /// </summary>
        /// <param name="group_sid"></param>
        /// <param name="members"></param>
        /// <returns></returns>
        public GroupMember.List AddGroupMembers(string group_sid, IEnumerable<GroupMember> members)
        {
            GroupService service = new GroupService(this._userToken);

            // Select returns a list, and its first entry is taken as the group.
            Obvetro.Workflow.AppService.Group group = service.Select(group_sid)[0];

            try
            {
                var groupMembers = members.Select(m => GroupMember.Converter.Export(m)).ToList();
                if (group == null) throw new Exception("Group not found");
                // The Manage flag must be fully set in the ObjectPermissions bitmask. Masking with
                // & ignores any other bits, so a group that also grants Read or Write still passes
                // as long as Manage is present.
                if ((group.ObjectPermissions & (int)Obvetro.Workflow.AppService.PermissionType.Manage) != (int)Obvetro.Workflow.AppService.PermissionType.Manage) throw new Exception("You do not have permission to manage group membership");
                service.AddMembers(groupMembers, group_sid);
            }
            catch (Exception ex) { throw ex; }

            // The result is re-read through ListMembers after the change rather than built from
            // the input members.
            return this.ListMembers(group_sid);
        }

        /// <summary>
        /// Removes the group members.
        /// </summary>
        /// <param name="group_sid">The sid.</param>
        /// <param name="members">The users.</param>
        public GroupMember.List RemoveGroupMembers(string group_sid, IEnumerable<GroupMember> members)
        {
            GroupService service = new GroupService(this._userToken);

            Obvetro.Workflow.AppService.Group group = service.Select(group_sid)[0];

            var groupMembers = members.Select(m => GroupMember.Converter.Export(m)).ToList();
            if (group == null) throw new Exception("Group not found");
            // This uses the same Manage-bit check as AddGroupMembers and must run before
            // RemoveMembers so that no change happens without permission.
            if ((group.ObjectPermissions & (int)Obvetro.Workflow.AppService.PermissionType.Manage) != (int)Obvetro.Workflow.AppService.PermissionType.Manage) throw new Exception("You do not have permission to manage group membership");
            service.RemoveMembers(groupMembers, group_sid);

            return this.ListMembers(group_sid);
        }

        /// <summary>
        /// Lists the process association.
        /// </summary>
        /// <param name="group_sid">The sid.</param>
        /// <returns></returns>
        public object[][] ListProcessAssociation(string group_sid)
        {
            GroupService service = new GroupService(this._userToken);
            Obvetro.Workflow.AppService.ProcessList list = service.ListProcessAssociation(group_sid);
            object[][] vals = new object[list.Count][];
            for (int i = 0; i < list.Count; i++)
            {
                // Each process becomes a one-element row holding its Name, in the order of the
                // ProcessList.
                vals[i] = new object[] { list[i].Name };
            }
            return vals;
        }

        /// <summary>
        /// Lists the role association.
        /// </summary>
        /// <param name="group_sid">The sid.</param>
        /// <returns></returns>
        public object[][] ListRoleAssociation(string group_sid)
        {
            GroupService service = new GroupService(this._userToken);
            Obvetro.Workflow.AppService.RoleList list = service.ListRoleAssociation(group_sid);
            object[][] vals = new object[list.Count][];
            for (int i = 0; i < list.Count; i++)
            {
                // Each role becomes a two-element row: its Name and its OwnerType as text.
                vals[i] = new object[] { list[i].Name, list[i].OwnerType.ToString() };
            }
            return vals;
        }
    }
}
