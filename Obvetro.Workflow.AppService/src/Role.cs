using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Data;
using System.Xml.Serialization;

using Obvetro.Workflow.AppService.FormBuilder;
using StackExchange.Redis;
using Obvetro.ObjConversionService;

namespace Obvetro.Workflow.AppService
{
    ///<summary>
    ///	Defines a administration role for the WorkFlow application that is defined at an object level.
    ///</summary>
    ///<remarks>
    ///	A role is associated with a Group or an Individual Contact and identifies what object it is applicable to.
    ///For example, a administrator role for a Category called “Lunch Request” would grant certain rights to
    ///any group or contact that is associated with the role for objects it owns.
    ///</remarks>
    ///
    public class Role : BaseObject
    {
        #region Private Fields
        private string _name;
        private string _description;
        /// <summary>
        /// Backs ExtendedDescription and is read from and written to the ROLE_DETAIL_INFO column.
        /// </summary>
        private string _detailinfo;
        /// <summary>
        /// Owner SID and owner type are written to OWNER_GUID and OWNER_TYPE only by Insert; Update
        /// does not touch those columns, so a role keeps its owner after it is created.
        /// </summary>
        private string _ownersid;
        private ObjectType _ownertype;
        /// <summary>
        /// Filled by RoleService.List, ListObjectRoles and GetRoleByObject; GetRoleFromDataRow and
        /// Select leave it unset, so it is null on roles that come only from Select.
        /// </summary>
        private UserPermissionList _permissions;
        /// <summary>
        /// Stored in DEFAULT_USER as an integer: Insert and Update write Convert.ToInt32 of the
        /// flag (1 or 0), and GetRoleFromDataRow reads it back with Convert.ToBoolean, so any
        /// non-zero value becomes true.
        /// </summary>
        private bool _defaultuserrole;
        #endregion

        /// <summary>
        /// The token user's permissions on roles, from their roles: the web service checks them before it
        /// shows a role or changes its members.
        /// </summary>
        public new int ObjectPermissions => _token == null ? 0 : new BaseService(_token).GetPermissions(ObjectType.Role, SID);
        #region Public Constructors
        ///<summary>
        ///	Constructor for the Role class.
        ///</summary>
        public Role() : base()
        {
            // The parameterless constructor is what GetRoleFromDataRow and
            // ListDirectlyAssociatedRoles use, so roles built from rows get their token only by
            // the explicit _token assignment in the mapper, not through a constructor.
            _seqcolumn = "ROLE_ID";
        }

        ///<summary>
        ///	Constructor for the Role class.
        ///</summary>
        ///<param name="t">
        ///This is the token that needs to be passed.
        ///</param>
        public Role(Token t) : base()
        {
            // Without a token ObjectPermissions returns 0 instead of calling BaseService, so a
            // role created with the parameterless constructor reports no permissions until _token
            // is set.
            _token = t;
            tv = true;
            _seqcolumn = "ROLE_ID";
        }

        ///<summary>
        ///	Constructor for the Role class.
        ///</summary>
        ///<param name="t">
        ///This is the token that needs to be passed.
        ///</param>
        ///<param name="id">
        ///This is the ID for which it requires to get the details.
        ///</param>
        public Role(Token t, string id) : base()
        {
            RoleService roleService = new RoleService(t);
            _token = t;
        }
        #endregion
        #region Public Properties

        ///<summary>
        ///This property gets/sets the name of the Role.
        ///</summary>
        [XmlAttribute] 
        public string Name
        {
            get { return _name; }
            set
            {
                // Every name assignment is mirrored into _historyName; GetRoleFromDataRow sets
                // both from ROLE_NAME as well, so the two start equal for a role loaded from the
                // database.
                _name = value;
                _historyName = value;
            }
        }

        ///<summary>
        ///This property gets/sets the description of the Role.
        ///</summary>
        [XmlAttribute] 
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        /// <summary>
        /// This property gets/sets the detailed information about the Role.
        /// </summary>
        public string ExtendedDescription
        {
            get { return _detailinfo; }
            set { _detailinfo = value; }
        }

        /// <summary>
        /// This property gets/sets the SID of the system.
        /// </summary>
        public string OwnerSID
        {
            get { return _ownersid; }
            set { _ownersid = value; }
        }

        /// <summary>
        /// This property gets/sets the type of the system.
        /// </summary>
        public ObjectType OwnerType
        {
            get { return _ownertype; }
            set { _ownertype = value; }
        }

        /// <summary>
        /// Maps to the DEFAULT_USER column; see the note on _defaultuserrole for how the flag is
        /// converted to and from an integer.
        /// </summary>
        public bool DefaultUser
        {
            get { return _defaultuserrole;}
            set { _defaultuserrole = value;}
        }

        /// <summary>
        /// This property gets/sets the Permissions of the system.
        /// </summary>
        public UserPermissionList Permissions
        {
            get { return _permissions; }
            set { _permissions = value; }
        }

        /// <summary>
        /// No RoleService method shown here assigns this list; member data is returned separately
        /// by the MemberList, MemberListByPage and ListDirectlyAssociatedRoles methods.
        /// </summary>
        public List<GroupMember> Members { get; set; }

        #endregion
        #region Service Class

        /// <summary>
        /// Every method creates a fresh DataService from the token held by BaseService, so
        /// parameters bound in one call never leak into another call; within one method, parameters
        /// accumulate on the same provider until its statement runs.
        /// </summary>
        public class RoleService : BaseService
        {
            /// <summary>
            /// RootCategorySid acts as the system-wide owner and scope: role lists always include
            /// roles owned by it, member scopes always include it, and category permissions owned
            /// by it are not expanded into child categories.
            /// </summary>
            private const string RootCategorySid = "BB6CB26B-D179-4763-B2CB-69D107DFD1D8";
            /// <summary>
            /// ListUserPermissions compares the contact against SystemUserSid case-insensitively
            /// and, on a match, skips the group-membership lookup so only the contact's own SID is
            /// used.
            /// </summary>
            private const string SystemUserSid = "64ec8fc9-b426-4376-a1a4-3ad16f0f9906";

            public RoleService(Token t): base(t)
            {
            }

            /// <summary>
            /// Returns the input unchanged when Guid.TryParse accepts it and the text of Guid.Empty
            /// otherwise, so only GUID-formatted text, or the empty GUID, is placed inside the
            /// quoted lists this service concatenates into SQL; null input also yields the empty
            /// GUID.
            /// </summary>
            private static string SanitizeSid(string sid)
            {
                Guid parsed;
                return Guid.TryParse(sid, out parsed) ? sid : Guid.Empty.ToString();
            }

            #region Select
            ///<summary>
            ///	This method checks for the given ID exists or not and returns the respective details.
            ///</summary>
            ///<param name="id">
            ///This is the ID for checking the value.
            ///</param>
            ///<returns>
            ///It returns the details of the role (if present).
            ///</returns>
            public RoleList Select(string id)
            {
                // This lookup by ROLE_GUID has no DELETED_DATE filter, so a soft-deleted role is
                // still returned; an unknown GUID or a database error yields an empty list, which
                // makes callers that index [0] throw.
                string strSql = @"SELECT ROLE_GUID, ROLE_ID, ROLE_NAME, OWNER_TYPE, OWNER_GUID,  ROLE_DESCRIPTION, ROLE_DETAIL_INFO, DEFAULT_USER
                                FROM ROLE WHERE ROLE_GUID =  @role_guid";
                RoleList list = new RoleList();

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@role_guid", DbType.Guid, id);

                try
                {
                    DataTable dt = ds.Provider.DataTable(strSql);

                    foreach (DataRow rw in dt.Rows)
                    {
                        Role r = GetRoleFromDataRow(rw);
                        list.Add(r);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                return list;
            }

            /// <summary>
            /// This method inserts the data to Role
            /// </summary>
            /// <param name="role"></param>
            /// <returns></returns>
            public object Insert(Role role)
            {

                // ROLE_ID comes from role.ID as set by the caller; this method does not generate
                // it. CREATED_DATE is the current UTC time and CREATED_BY is the token's user.
                string strSql = @"INSERT INTO ROLE 
                       (ROLE_GUID, ROLE_ID, ROLE_NAME, OWNER_TYPE, OWNER_GUID,  
                            ROLE_DESCRIPTION, ROLE_DETAIL_INFO, DEFAULT_USER, CREATED_DATE, CREATED_BY)
                       VALUES (@role_guid,@role_id,@name,@type,@owner_guid,@description,@extended,
                                    @default_user, @created_date, @created_by) ";

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@role_guid", DbType.Guid, role.SID);
                ds.Provider.AddParameter("@role_id", DbType.Int32, role.ID);
                ds.Provider.AddParameter("@name", DbType.String, role.Name);
                ds.Provider.AddParameter("@description", DbType.String, role.Description);
                ds.Provider.AddParameter("@type", DbType.String, role.OwnerType.ToString());
                ds.Provider.AddParameter("@owner_guid", DbType.Guid, role.OwnerSID);
                ds.Provider.AddParameter("@extended", DbType.String, role.ExtendedDescription);
                ds.Provider.AddParameter("@default_user", DbType.Int32, Convert.ToInt32(role.DefaultUser));
                ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);

                object ret = null;

                try
                {
                    // When ExecuteNonQuery throws, the error is logged, ret stays null and
                    // execution continues to the history entry below, so callers see null rather
                    // than an exception.
                    ret = ds.Provider.ExecuteNonQuery(strSql);
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }
                // Log history
                LogHistory(_token, role, ObjectHistoryAction.Insert);

                return ret;
            }

            /// <summary>
            /// This method updates the Role data 
            /// </summary>
            /// <param name="role"></param>
            /// <returns></returns>
            public object Update(Role role)
            {
                // Only name, descriptions, default flag and modification stamp change; owner
                // columns and ROLE_ID stay as inserted. The row is matched by ROLE_GUID alone, so
                // a soft-deleted role can still be updated.
                string strSql = @"UPDATE ROLE 
                           SET ROLE_NAME = @name, ROLE_DESCRIPTION = @description, ROLE_DETAIL_INFO = @extended, 
                            DEFAULT_USER = @default_user, MODIFIED_DATE = @updated_date, MODIFIED_BY = @updated_by 
                            WHERE ROLE_GUID = @role_guid ";

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@role_guid", DbType.Guid, role.SID);
                ds.Provider.AddParameter("@name", DbType.String, role.Name);
                ds.Provider.AddParameter("@description", DbType.String, role.Description);
                ds.Provider.AddParameter("@extended", DbType.String, role.ExtendedDescription);
                ds.Provider.AddParameter("@default_user", DbType.Int32, Convert.ToInt32(role.DefaultUser));
                ds.Provider.AddParameter("@updated_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@updated_by", DbType.Guid, _token.UserID);

                object ret = null;

                try
                {
                    ret = ds.Provider.ExecuteNonQuery(strSql);
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                return ret;
            }

            /// <summary>
            /// This method Deletes the Role 
            /// </summary>
            /// <param name="role"></param>
            /// <returns></returns>
            public object Delete(Role role)
            {
                // Order matters: member links (ROLE_XREF) and permissions (ROLE_PERMISSION) are
                // soft-deleted before the ROLE row itself. Each table gets the same timestamp
                // because the parameters are bound once.
                string[] ctables = { "ROLE_XREF", "ROLE_PERMISSION", "ROLE" };

                string strSql = @"UPDATE {table} SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by WHERE ROLE_GUID = @role_guid ";

                DataService ds = new DataService(_token);
                // Turned off so the three bound parameters survive each ExecuteNonQuery and can be
                // reused by the next table's statement in the loop.
                ds.Provider.DisposeParameters = false;
                ds.Provider.AddParameter("@role_guid", DbType.Guid, role.SID);
                ds.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);

                object ret = null;

                // A failure on one table is logged and the loop carries on with the next; the
                // returned value is whatever the last statement (the ROLE table) produced, or the
                // previous table's result if that last one threw.
                foreach (string ctable in ctables)
                {
                    string sqlrep = strSql.Replace("{table}", ctable);

                    try
                    {
                        ret = ds.Provider.ExecuteNonQuery(sqlrep);
                    }
                    catch (Exception e)
                    {
                        LogError(e, strSql);
                    }
                }
                return ret;
            }

            #endregion
            #region List
            ///<summary>
            ///	This method asks the credentials and forwards it and returns the values.
            ///</summary>
            ///<param name="object_sid">
            ///It is the ID of the respective object.
            ///</param>
            ///<param name="objecttype">
            ///ObjectType is either a Category or a Form or a Process or report.
            ///</param>
            ///<param name="sort">
            ///It is the string for sorting.
            ///</param>
            ///<returns>
            ///It returns the list of roles.
            ///</returns>
            public RoleList List(string object_sid, ObjectType objecttype, string sort)
            {
                // Only an empty string gets the default sort; a null sort is passed on to
                // DynamicComparer as it is. The default orders by owner SID descending, then
                // description.
                if (sort == "")
                {
                    sort = "OwnerSID DESC,Description";
                }

                // Returns roles of the given owner type owned either by the object or by the root
                // category, so system-wide roles appear alongside the object's own roles.
                string strSql = @"SELECT ROLE_GUID, ROLE_ID, ROLE_NAME, OWNER_TYPE, OWNER_GUID, ROLE_DESCRIPTION, ROLE_DETAIL_INFO, DEFAULT_USER
                             FROM ROLE WHERE OWNER_TYPE = @object_type AND (OWNER_GUID = @object_guid OR OWNER_GUID = @system_guid) AND DELETED_DATE IS NULL";

                RoleList list = new RoleList();

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@object_guid", DbType.Guid, object_sid);
                ds.Provider.AddParameter("@object_type", DbType.String, objecttype.ToString());
                ds.Provider.AddParameter("@system_guid", DbType.Guid, RootCategorySid);

                try
                {
                    
                    DataTable dt = ds.Provider.DataTable(strSql);

                    foreach (DataRow rw in dt.Rows)
                    {
                        Role r = GetRoleFromDataRow(rw);
                        // Permissions are loaded with a separate query per role, so a list of n
                        // roles costs n+1 database round trips.
                        r.Permissions = ListRolePermissions(r.SID);
                        list.Add(r);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                // Sorting happens in memory after all rows are read, so it also runs, on an empty
                // list, when the query failed.
                DynamicComparer<Role> comparer = new DynamicComparer<Role>(sort);
                list.Sort(comparer.Compare);

                return list;
            }


            ///<summary>
            ///	This method check the condition and returns the values.
            ///</summary>
            ///<param name="object_sid">
            ///It is the ID of the respective object.
            ///</param>
            ///<param name="sort">
            ///It is the string for sorting.
            ///</param>
            ///<returns>
            ///It returns the list of roles.
            ///</returns>
            public RoleList ProcessRolesList(string object_sid, string sort)
            {
                if (sort == "")
                {
                    sort = "OwnerSID DESC,Description";
                }
               
                // Reads from VW_PROCESS_ROLES with no owner-type filter and, unlike List, does not
                // load each role's permissions, so Permissions stays null on the returned roles.
                string strSql = @"SELECT ROLE_GUID, ROLE_ID, ROLE_NAME, OWNER_TYPE, OWNER_GUID, ROLE_DESCRIPTION, ROLE_DETAIL_INFO, DEFAULT_USER
                             FROM VW_PROCESS_ROLES WHERE (OWNER_GUID = @object_guid OR OWNER_GUID = @system_guid) AND DELETED_DATE IS NULL";

                RoleList list = new RoleList();

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@object_guid", DbType.Guid, object_sid);
                ds.Provider.AddParameter("@system_guid", DbType.Guid, RootCategorySid);

                try
                {

                    DataTable dt = ds.Provider.DataTable(strSql);

                    foreach (DataRow rw in dt.Rows)
                    {
                        Role r = GetRoleFromDataRow(rw);
                        list.Add(r);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                DynamicComparer<Role> comparer = new DynamicComparer<Role>(sort);
                list.Sort(comparer.Compare);

                return list;
            }

            #endregion
            #region | Member Functions |


            /// <summary>
            /// This method returns the count of the admin members
            /// </summary>
            /// <returns></returns>
            public int AdminMemberCount()
            {
                // Counts people holding admin roles: direct user members count once each, and each
                // group member is replaced by the number of individuals
                // GroupService.GetIndividuals returns for it.
                DataService ds = new DataService(_token);
                string strSql = @"SELECT * FROM VW_ROLEMEMBERS_ADMIN";

                List<GroupMember> list = new List<GroupMember>();

                try
                {
                    DataTable dt = ds.Provider.DataTable(strSql);

                    foreach (DataRow rw in dt.Rows)
                    {
                        GroupMember member = GetGroupMemberFromDataRow(rw);

                        list.Add(member);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                int count = 0;
                Group.GroupService gs = new Group.GroupService(_token);

                foreach (GroupMember member in list)
                {
                    // Counts are simply summed, so an individual reached through two listed
                    // groups, or listed directly and through a group, is counted more than once.
                    // Example: one direct user plus a group of 3 gives 4.
                    if (member.ContactType == ContactType.Group)
                    {
                        Group group = new Group();
                        group.SID = member.SID;
                        count += gs.GetIndividuals(group).Count;
                    }
                    else
                    {
                        count++;
                    }
                }

                return count;
            }

            /// <summary>
            /// This method checks if the user has administrative rights
            /// </summary>
            /// <param name="objecttype"></param>
            /// <param name="object_sid"></param>
            /// <returns></returns>
            public bool HasAdministrativeRights(ObjectType objecttype, string object_sid)
            {
                DataService ds = new DataService(_token);
                bool hasRights = false;
                string strSql = string.Empty;

                // Only Group and Role select a query; for any other type strSql stays empty and
                // hasRights can only become true through the ROLE_GUID check in the row loop.
                if (objecttype == ObjectType.Group)
                {
                    strSql = @"SELECT * FROM VW_ROLEMEMBERS_ADMIN";
                }
                else if (objecttype == ObjectType.Role)
                {
                    strSql = @"SELECT * FROM VW_ROLES_ADMIN";
                }

                List<GroupMember> list = new List<GroupMember>();
                try
                {
                    DataTable dt = ds.Provider.DataTable(strSql);
                    Group.GroupService gs = new Group.GroupService(_token);

                    foreach (DataRow rw in dt.Rows)
                    {
                        if (objecttype == ObjectType.Group)
                        {
                            // For the Group case every admin member is collected, and each member
                            // that is itself a group adds the results of GroupService.GetGroups
                            // for it, so object_sid is also found when it appears among those
                            // groups.
                            GroupMember member = GetGroupMemberFromDataRow(rw);
                            list.Add(member);

                            if (member.ContactType == ContactType.Group)
                            {
                                Group grp = new Group();
                                grp.SID = member.SID;
                                List<GroupMember> larr = gs.GetGroups(grp);

                                list.AddRange(larr);
                            }
                        }
                        else
                        {
                            // For Role, the check succeeds when any admin row's ROLE_GUID equals
                            // object_sid ignoring case; the loop keeps going after a match but
                            // never resets hasRights.
                            if (ParseGuid(rw["ROLE_GUID"]).Equals(object_sid, StringComparison.InvariantCultureIgnoreCase))
                                hasRights = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                if (objecttype == ObjectType.Group)
                {
                    // This match uses plain string equality on SID, so unlike the Role branch it
                    // is case-sensitive; an empty member list gives false.
                    hasRights = list.Exists(new Predicate<GroupMember>(delegate(GroupMember m) { return m.SID == object_sid; }));
                }

                return hasRights;
            }

            /// <summary>
            /// This method returns the list of memebers by the specified permission
            /// </summary>
            /// <param name="permission"></param>
            /// <param name="scope_object"></param>
            /// <param name="object_sid"></param>
            /// <returns></returns>
            public List<GroupMember> MemberList(int permission, ObjectType scope_object, string object_sid)
            {
                // Delegates with a null search, which selects the unfiltered query in the
                // four-argument overload; an empty string instead would run the search query.
                return MemberList(permission, scope_object, object_sid, null);
            }

            /// <summary>
            /// This method returns the list of members by the specified permission
            /// </summary>
            /// <param name="permission"></param>
            /// <param name="scope_object"></param>
            /// <param name="object_sid"></param>
            /// <param name="search"></param>
            /// <returns></returns>
            public List<GroupMember> MemberList(int permission, ObjectType scope_object, string object_sid, string search)
            {
                // Builds the inner part of a quoted IN list of scope object names; wrapped later
                // as ('...'), for a Process scope this gives ('Process','System') and, when the
                // object is not the root category, ('Process','System','Category').
                string scope_sids = scope_object.ToString() + "','" + ObjectType.System.ToString();
                // Default scope GUID list for the root category itself: the sanitized object SID
                // plus the root SID. For any other object it is replaced by the object's own SID,
                // the root, its category and all parent categories from
                // GetScopeSidsForParentCategories.
                string scope_guids = "'" + SanitizeSid(object_sid) + "','" + RootCategorySid + "'";
                if (!object_sid.Equals(RootCategorySid, StringComparison.InvariantCultureIgnoreCase))
                {
                    scope_guids = GetScopeSidsForParentCategories(scope_object, object_sid, string.Empty);
                    scope_sids = scope_sids + "','" + ObjectType.Category.ToString();
                }

                string strSql = String.Empty;

                DataService ds = new DataService(_token);
                scope_guids = FormatGuidString(scope_guids, ds.Provider.Name);

                DataTable dt = new DataTable();

                if (search == null)
                {
                    // The bitwise test keeps rows whose PERMISSIONS contain every bit of the
                    // requested mask. Example: requesting 5 matches a row with 7 (7 & 5 = 5) but
                    // not one with 4 (4 & 5 = 4).
                    strSql = @"SELECT MEMBER_GUID, MEMBER_ID, MEMBER_NAME, MEMBER_TYPE,SCOPE_OBJECT,SCOPE_GUID,EMAIL,NT_ID,USER_NAME 
                          FROM VW_ROLEMEMBERS_PERMISSION 
                         WHERE BITAND(PERMISSIONS & @permissions) = @permissions  AND SCOPE_OBJECT IN ('" + scope_sids + "') AND SCOPE_GUID IN (" + scope_guids + ") ORDER BY CREATED_DATE";
                }
                else
                {
                    strSql = @"SELECT MEMBER_GUID, MEMBER_ID, MEMBER_NAME, MEMBER_TYPE,SCOPE_OBJECT,SCOPE_GUID,EMAIL,NT_ID,USER_NAME  
                          FROM VW_ROLEMEMBERS_PERMISSION 
                         WHERE ((MEMBER_TYPE = 'User' AND LOWER(MEMBER_NAME) LIKE @search) OR MEMBER_TYPE != 'User') AND BITAND(PERMISSIONS & @permissions) = @permissions  AND SCOPE_OBJECT IN ('" + scope_sids + "') AND SCOPE_GUID IN (" + scope_guids + ") ORDER BY CREATED_DATE";
                    // Spaces become % and no wildcards are added at the ends, so "john smith"
                    // becomes "john%smith" and matches lower-cased user names starting with john
                    // and ending with smith. Members that are not users pass the search filter
                    // regardless.
                    ds.Provider.AddParameter("@search", DbType.String, search.ToLower().Replace(" ", "%"));
                }

                ds.Provider.AddParameter("@permissions", DbType.Int32, permission);

                List<GroupMember> list = new List<GroupMember>();

                try
                {
                    dt = ds.Provider.DataTable(strSql);

                    foreach (DataRow rw in dt.Rows)
                    {
                        GroupMember member = GetGroupMemberFromDataRow(rw);

                        // A member whose row scope differs from the requested scope object was
                        // granted at System or Category level, so it is marked not removable from
                        // this object.
                        if (rw["SCOPE_OBJECT"].ToString() != scope_object.ToString())
                        {
                            member.Removable = false;
                        }
                        // The same member can come back once per matching scope and role; Contains
                        // drops later rows already in the list, so only the first by CREATED_DATE
                        // is kept, along with its Removable flag.
                        if (!list.Contains(member))
                        {
                            list.Add(member);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                return list;
            }

            /// <summary>
            /// This method returns the list of members by the specified role GUID
            /// </summary>
            /// <param name="role_sid"></param>
            /// <param name="scope_object"></param>
            /// <param name="object_sid"></param>
            /// <returns></returns>
            public List<GroupMember> MemberList(string role_sid, ObjectType scope_object, string object_sid)
            {
                // Same as the permission-based overload but filters by one role GUID and passes a
                // null search.
                return MemberList(role_sid, scope_object, object_sid, null);
            }

            /// <summary>
            /// This method returns list of members by the specified role GUID
            /// </summary>
            /// <param name="role_sid"></param>
            /// <param name="scope_object"></param>
            /// <param name="object_sid"></param>
            /// <param name="search"></param>
            /// <returns></returns>
            public List<GroupMember> MemberList(string role_sid, ObjectType scope_object, string object_sid, string search)
            {
                string scope_sids = scope_object.ToString() + "','" + ObjectType.System.ToString();
                string scope_guids = "'" + SanitizeSid(object_sid) + "','" + RootCategorySid + "'";
                if (!object_sid.Equals(RootCategorySid, StringComparison.InvariantCultureIgnoreCase))
                {
                    scope_guids = GetScopeSidsForParentCategories(scope_object, object_sid, string.Empty);
                    scope_sids = scope_sids + "','" + ObjectType.Category.ToString();
                }

                DataService ds = new DataService(_token);
                scope_guids = FormatGuidString(scope_guids, ds.Provider.Name);

                string strSql = String.Empty;

                DataTable dt = new DataTable();

                if (search == null)
                {
                    strSql = @"SELECT MEMBER_GUID, MEMBER_ID, MEMBER_NAME, MEMBER_TYPE,SCOPE_OBJECT,SCOPE_GUID,EMAIL,NT_ID,USER_NAME
                          FROM VW_ROLEMEMBERS 
                         WHERE ROLE_GUID = @role_guid AND SCOPE_OBJECT IN ('" + scope_sids + "') AND SCOPE_GUID IN (" + scope_guids + ") ORDER BY CREATED_DATE";
                }
                else
                {
                    strSql = @"SELECT MEMBER_GUID, MEMBER_ID, MEMBER_NAME, MEMBER_TYPE,SCOPE_OBJECT,SCOPE_GUID,EMAIL,NT_ID,USER_NAME
                          FROM VW_ROLEMEMBERS 
                         WHERE ROLE_GUID = @role_guid AND SCOPE_OBJECT IN ('" + scope_sids + "') AND SCOPE_GUID IN (" + scope_guids + @")
                             AND ((MEMBER_TYPE = 'User' AND LOWER(MEMBER_NAME) LIKE @search) OR MEMBER_TYPE != 'User') ORDER BY CREATED_DATE";

                    // The search is trimmed and lower-cased but gets no % wildcards here, so
                    // without wildcards typed by the caller it matches a user name exactly,
                    // ignoring case. Unlike the permission-based overload, duplicate rows are not
                    // removed.
                    ds.Provider.AddParameter("@search", DbType.String, search.Trim().ToLower());
                }
                ds.Provider.AddParameter("@role_guid", DbType.Guid, role_sid);

                List<GroupMember> list = new List<GroupMember>();

                try
                {
                    dt = ds.Provider.DataTable(strSql);

                    foreach (DataRow rw in dt.Rows)
                    {
                        GroupMember member = GetGroupMemberFromDataRow(rw);

                        if (rw["SCOPE_OBJECT"].ToString() != scope_object.ToString())
                        {
                            member.Removable = false;
                        }

                        list.Add(member);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                return list;
            }

            //List members in pages
            public List<GroupMember> MemberListByPage(string role_sid, ObjectType scope_object, string scope_sid, string category_sid,
                int page, int count, string sort, string dir, string filter, out int totalCount)
            {
                // totalCount counts every matching row before paging, and stays 0 when the query
                // fails.
                totalCount = 0;
                string strSql = String.Empty;
                DataService ds = new DataService(_token);

                string scope_sids = scope_object.ToString() + "','" + ObjectType.System.ToString();
                string scope_guids = "'" + SanitizeSid(scope_sid) + "','" + RootCategorySid + "'";
                // category_sid is passed on to GetScopeSidsForParentCategories; when it is given,
                // the object lookup there is skipped and that category's parents are used
                // directly.
                if (!scope_sid.Equals(RootCategorySid, StringComparison.InvariantCultureIgnoreCase))
                {
                    scope_guids = GetScopeSidsForParentCategories(scope_object, scope_sid, category_sid);
                    scope_sids = scope_sids + "','" + ObjectType.Category.ToString();
                }
                scope_guids = FormatGuidString(scope_guids, ds.Provider.Name);

                // Turned off so the parameters bound below remain on the provider for the query
                // built afterwards.
                ds.Provider.DisposeParameters = false;

                strSql = @"SELECT 
                        VW_ROLEMEMBERS.MEMBER_GUID, 
                        VW_ROLEMEMBERS.MEMBER_ID, 
                        VW_ROLEMEMBERS.MEMBER_NAME, 
                        VW_ROLEMEMBERS.MEMBER_TYPE,
                        VW_ROLEMEMBERS.SCOPE_OBJECT,
                        VW_ROLEMEMBERS.SCOPE_GUID,
                        VW_ROLEMEMBERS.EMAIL,
                        VW_ROLEMEMBERS.NT_ID,
                        VW_ROLEMEMBERS.USER_NAME,
                        VW_ROLEMEMBERS.ROLE_GUID,
                        VW_FULL_CATEGORY.CATEGORY_LEVEL,
                        VW_FULL_CATEGORY.NODE_LEVEL
                        FROM VW_ROLEMEMBERS
                        LEFT JOIN VW_FULL_CATEGORY
                        ON VW_ROLEMEMBERS.SCOPE_GUID = VW_FULL_CATEGORY.CATEGORY_GUID 
                        WHERE ROLE_GUID = @role_guid AND SCOPE_OBJECT IN ('" + scope_sids + "') AND SCOPE_GUID IN (" + scope_guids + ") ";

                ds.Provider.AddParameter("@role_guid", DbType.Guid, role_sid);

                if (!string.IsNullOrEmpty(filter))
                {
                    // The filter is a contains match ("%filter%") on lower-cased names and also
                    // limits results to User members, so groups and other member types disappear
                    // whenever a filter is given.
                    strSql += " AND MEMBER_TYPE = 'User' AND LOWER(MEMBER_NAME) LIKE @search ";
                    ds.Provider.AddParameter("@search", DbType.String, "%" + filter.ToLower() + "%");
                }


                List<GroupMember> list = new List<GroupMember>();

                if (!string.IsNullOrEmpty(sort))
                {
                    sort = sort.ToUpper();
                    bool noPagingFilter = false;
                    // Friendly sort keys are mapped to view columns; "MEMBERSHIP OWNER" is
                    // replaced by a computed ordering, and any other key must consist only of
                    // upper-case letters, digits, underscores, commas, dots and spaces or it falls
                    // back to NODE_LEVEL.
                    if (sort == "NAME")
                    {
                        sort = "MEMBER_NAME";
                    }
                    else if (sort == "ID")
                    {
                        sort = "MEMBER_ID";
                    }
                    else if (sort == "CONTACTTYPE")
                    {
                        sort = "MEMBER_TYPE";
                    }
                    else if (sort == "MEMBERSHIP OWNER")
                    {
                        noPagingFilter = true;
                        if (string.IsNullOrEmpty(dir))
                        {
                            dir = "asc";
                        }
                        dir = dir.ToLower();

                        if (dir == "asc")
                        {
                            // Ascending owner order puts System grants first, then Category grants
                            // by NODE_LEVEL, then grants on the object itself, each group ordered
                            // by member name; the descending branch reverses the group order and
                            // NODE_LEVEL but keeps names ascending.
                            sort = @"
                                    CASE WHEN SCOPE_OBJECT = 'System' THEN 1
                                         WHEN SCOPE_OBJECT = 'Category' THEN 2
                                         WHEN SCOPE_OBJECT not in ('System', 'Category') THEN 3
                                         END,
                                    CASE WHEN SCOPE_OBJECT = 'Category' THEN NODE_LEVEL END ASC,
                                    MEMBER_NAME ASC";
                        }
                        else
                        {
                            sort = @" 
                                    CASE WHEN SCOPE_OBJECT = 'System' THEN 3
                                         WHEN SCOPE_OBJECT = 'Category' THEN 2 
                                         WHEN SCOPE_OBJECT not in ('System', 'Category') THEN 1
                                         END,
                                    CASE WHEN SCOPE_OBJECT = 'Category' THEN NODE_LEVEL END DESC,
                                    MEMBER_NAME ASC";
                        }
                    }
                    else if (!Regex.IsMatch(sort, @"^[A-Z0-9_., ]+$"))
                    {
                        sort = "NODE_LEVEL";
                    }

                    strSql += " ORDER BY " + sort;

                    // A direction is appended only for plain column sorts and only when it is asc
                    // or desc in any case; the membership-owner ordering already carries its own
                    // directions.
                    if (!string.IsNullOrEmpty(dir) && !noPagingFilter
                        && (dir.Equals("asc", StringComparison.OrdinalIgnoreCase) || dir.Equals("desc", StringComparison.OrdinalIgnoreCase)))
                    {
                        strSql += " " + dir;
                    }
                }
                else
                {
                    strSql += " ORDER BY NODE_LEVEL ASC";
                }

                try
                {
                    DataTable dt = ds.Provider.DataTable(strSql);
                    int i = 0;
                    // page is zero-based and count is the page size: page 2 with count 10 keeps
                    // rows 20 through 29. A count of 0 or less returns every row, and paging is
                    // done in memory after the full result is read.
                    int fromCount = count * page;
                    int toCount = fromCount + count;
                    totalCount = dt.Rows.Count;
                    foreach (DataRow rw in dt.Rows)
                    {
                        if ((count <= 0) || (i >= fromCount && i < toCount))
                        {
                            GroupMember member = GetGroupMemberFromDataRow(rw);
                            list.Add(member);
                        }
                        i++;
                    }
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                return list;
            }

            private string GetScopeSidsForParentCategories(ObjectType scope_object, string scope_sid, string category_sid)
            {
                // Starts the list with the sanitized scope SID and the root SID, inner quotes
                // only; the outer quotes are added at the end. Example: process P in category C
                // whose parents are A and B gives 'P','root','C','A','B'.
                string scope_guids = SanitizeSid(scope_sid) + "','" + RootCategorySid;
                // The object lookup runs only when no category was passed; each Select(...)[0]
                // here throws when the object does not exist, which aborts the calling method.
                if (string.IsNullOrEmpty(category_sid))
                {
                    switch (scope_object)
                    {
                        case ObjectType.Process:
                            Process.ProcessService process = new Process.ProcessService(_token);
                            Process process1 = (process.Select(scope_sid))[0];
                            if (!string.IsNullOrEmpty(process1.CategorySID))
                            {
                                scope_guids = scope_guids + "','" + process1.CategorySID;
                            }
                            category_sid = process1.CategorySID;
                            break;
                        // For a Category scope its parent category is added, but category_sid is
                        // not set, so the parent walk below does not run for it.
                        case ObjectType.Category:
                            CategoryService category = new CategoryService(_token);
                            Category category1 = (category.Select(scope_sid))[0];
                            if (!string.IsNullOrEmpty(category1.CategorySID))
                            {
                                scope_guids = scope_guids + "','" + category1.CategorySID;
                            }
                            break;
                        case ObjectType.Form:
                            FormBuilder.Form.FormService form = new FormBuilder.Form.FormService(_token);
                            FormBuilder.Form form1 = form.Select(scope_sid);
                            if (!string.IsNullOrEmpty(form1.CategorySID))
                            {
                                scope_guids = scope_guids + "','" + form1.CategorySID;
                            }
                            category_sid = form1.CategorySID;
                            break;
                        case ObjectType.Report:
                            Report50.Service reportService = new Report50.Service(_token);
                            Report50.Report report1 = reportService.Select(scope_sid);
                            if (!string.IsNullOrEmpty(report1.CategorySID))
                            {
                                scope_guids = scope_guids + "','" + report1.CategorySID;
                            }
                            category_sid = report1.CategorySID;
                            break;
                    }
                }

                // ParentCategorySIDs supplies the remaining ancestors; object types not handled in
                // the switch contribute only the scope SID and the root SID.
                if (!string.IsNullOrEmpty(category_sid))
                {
                    CategoryService catService = new CategoryService(_token);
                    foreach (string sid in catService.ParentCategorySIDs(category_sid))
                    {
                        scope_guids = scope_guids + "','" + sid;
                    }
                }

                scope_guids = "'" + scope_guids + "'";

                return scope_guids;
            }

            /// <summary>
            /// Builds the same scope lists as MemberListByPage without the join, filter or paging,
            /// and returns the count from GetScalar; a failing query or a non-numeric scalar is
            /// logged and yields 0.
            /// </summary>
            public int MemberCount(string role_sid, ObjectType scope_object, string scope_sid, string category_sid)
            {
                string strSql = String.Empty;
                int totalCount = 0;
                DataService ds = new DataService(_token);

                string scope_sids = scope_object.ToString() + "','" + ObjectType.System.ToString();
                string scope_guids = "'" + SanitizeSid(scope_sid) + "','" + RootCategorySid + "'";
                if (!scope_sid.Equals(RootCategorySid, StringComparison.InvariantCultureIgnoreCase))
                {
                    scope_guids = GetScopeSidsForParentCategories(scope_object, scope_sid, category_sid);
                    scope_sids = scope_sids + "','" + ObjectType.Category.ToString();
                }

                scope_guids = FormatGuidString(scope_guids, ds.Provider.Name);

                strSql = @"SELECT count(*) FROM VW_ROLEMEMBERS 
                         WHERE ROLE_GUID = @role_guid AND SCOPE_OBJECT IN ('" + scope_sids + "') AND SCOPE_GUID IN (" + scope_guids + ") ";

                ds.Provider.AddParameter("@role_guid", DbType.Guid, role_sid);

                try
                {
                    totalCount = int.Parse(ds.Provider.GetScalar(strSql).ToString());
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                return totalCount;
            }

            /// <summary>
            /// This method is adding the members with the specified role/scope and scope object
            /// </summary>
            /// <param name="members"></param>
            /// <param name="role_id"></param>
            /// <param name="scope_object"></param>
            /// <param name="scope_sid"></param>
            /// <returns></returns>
            public object AddMembers(List<GroupMember> members, string role_id, ObjectType scope_object, string scope_sid)
            {
                int ret = 1;
                int count = 0;
                string strSql = "";

                if (ret != 0)
                {
                    DataService ds = new DataService(_token);
                    // For each member the active ROLE_XREF link for this role, scope and member is
                    // looked up first, and a new link is inserted only if none exists, so adding
                    // the same member twice creates one row.
                    foreach (GroupMember member in members)
                    {
                        ds.Provider.AddParameter("@role_guid", DbType.Guid, role_id);
                        ds.Provider.AddParameter("@object_scope", DbType.String, scope_object.ToString());
                        ds.Provider.AddParameter("@object_guid", DbType.Guid, scope_sid);
                        ds.Provider.AddParameter("@mem_guid", DbType.Guid, member.SID);
                        string sql = "SELECT ROLE_XREF_GUID FROM ROLE_XREF WHERE ROLE_GUID = @role_guid AND SCOPE_OBJECT = @object_scope AND SCOPE_GUID = @object_guid AND DELETED_DATE IS NULL AND MEMBER_GUID = @mem_guid";

                        // This lookup is outside any try block, so a failure here propagates to
                        // the caller and stops processing of the remaining members.
                        DataTable xrefDataTable = ds.Provider.DataTable(sql);
                        string xrefGUID = string.Empty;

                        if (xrefDataTable.Rows.Count > 0)
                        {
                            xrefGUID = ParseGuid(xrefDataTable.Rows[0][0]);
                        }

                        if (string.IsNullOrEmpty(xrefGUID))
                        {
                            ds.Provider.AddParameter("@object_scope", DbType.String, scope_object.ToString());
                            ds.Provider.AddParameter("@object_guid", DbType.Guid, scope_sid);
                            ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                            ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
                            ds.Provider.AddParameter("@role_guid", DbType.Guid, role_id);
                            // Each new link gets a fresh GUID, and MEMBER_TYPE is inlined as the
                            // member's ContactType name.
                            ds.Provider.AddParameter("@xref_guid", DbType.Guid, Guid.NewGuid().ToString());
                            ds.Provider.AddParameter("@mem_guid", DbType.Guid, member.SID);
                            strSql = @"INSERT INTO ROLE_XREF
                                            (ROLE_XREF_GUID,MEMBER_GUID, MEMBER_TYPE, ROLE_GUID, SCOPE_OBJECT, SCOPE_GUID, CREATED_DATE, CREATED_BY)
                                            VALUES
                                           (@xref_guid,@mem_guid,'" + member.ContactType.ToString() + "',@role_guid,@object_scope,@object_guid, @created_date, @created_by)";

                            try
                            {
                                // count holds the result of the most recent insert only, not a
                                // running total; a member that already had a link leaves it
                                // unchanged, an empty member list returns 0, and a failed insert
                                // resets it to 0.
                                count = ds.Provider.ExecuteNonQuery(strSql);
                            }
                            catch (Exception e)
                            {
                                LogError(e, strSql);
                                count = 0;
                            }

                        }

                    }

                }

                return count;
            }

            /// <summary>
            /// This method removes the members
            /// </summary>
            /// <param name="members"></param>
            /// <param name="role_sid"></param>
            /// <param name="scope_object"></param>
            /// <param name="object_sid"></param>
            /// <returns></returns>
            public object RemoveMembers(List<GroupMember> members, string role_sid, ObjectType scope_object, string object_sid)
            {
                string strSql = "";
                DataService ds = new DataService(_token);
                // Shared parameters are bound once before the loop and kept across executions;
                // only the member GUID differs per statement and is inlined after SanitizeSid and
                // FormatGuidString.
                ds.Provider.DisposeParameters = false;
                ds.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);
                ds.Provider.AddParameter("@object_scope", DbType.String, scope_object.ToString());
                ds.Provider.AddParameter("@object_guid", DbType.Guid, object_sid);
                ds.Provider.AddParameter("@role_guid", DbType.Guid, role_sid);

                int count = 0;
                string ttype = ds.Provider.Name;
                foreach (GroupMember member in members)
                {
                    strSql = @"UPDATE ROLE_XREF
                                         SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by
                                         WHERE ROLE_GUID = @role_guid AND SCOPE_OBJECT = @object_scope AND SCOPE_GUID = @object_guid AND MEMBER_GUID =  " + FormatGuidString(SanitizeSid(member.SID), ttype);

                    try
                    {
                        // Like AddMembers, the return value is the affected-row count of the last
                        // member's update, 0 when that update failed or when the member list is
                        // empty.
                        count = ds.Provider.ExecuteNonQuery(strSql);
                    }
                    catch (Exception e)
                    {
                        LogError(e, strSql);
                        count = 0;
                    }
                }

                return count;
            }

            /// <summary>
            /// OWNER_TYPE NULL maps to ObjectType.System; DEFAULT_USER must be numeric text or
            /// Int32.Parse throws, which the callers' catch blocks log, ending the read with the
            /// roles mapped so far. The token is copied so the role's ObjectPermissions can query.
            /// </summary>
            private Role GetRoleFromDataRow(DataRow r)
            {
                Role role = new Role
                {
                    SID = ParseGuid(r["ROLE_GUID"]),
                    ID = Int32.Parse(r["ROLE_ID"].ToString()),
                    Name = r["ROLE_NAME"].ToString(),
                    Description = r["ROLE_DESCRIPTION"].ToString(),
                    ExtendedDescription = r["ROLE_DETAIL_INFO"].ToString(),
                    DefaultUser = Convert.ToBoolean(Int32.Parse(r["DEFAULT_USER"].ToString())),
                    OwnerType = r["OWNER_TYPE"] == DBNull.Value ? ObjectType.System : (ObjectType)Enum.Parse(typeof(ObjectType), r["OWNER_TYPE"].ToString()),
                    OwnerSID = ParseGuid(r["OWNER_GUID"]),
                    _historyName = r["ROLE_NAME"].ToString(),
                    _token = _token
                };
                return role;
            }

            /// <summary>
            /// Optional columns (ROLE_GUID, CATEGORY_LEVEL, NODE_LEVEL, NT_ID) are read only when
            /// the result set contains them and default to empty strings, so this mapper serves
            /// every member query here despite their different column lists.
            /// </summary>
            private GroupMember GetGroupMemberFromDataRow(DataRow r)
            {
                GroupMember m = new GroupMember();

                m.SID = ParseGuid(r["MEMBER_GUID"]);
                m.Name = r["MEMBER_NAME"].ToString();
                m.ID = int.Parse(r["MEMBER_ID"].ToString());
                m.ContactType = (ContactType)Enum.Parse(typeof(ContactType), r["MEMBER_TYPE"].ToString());
                if (r.Table.Columns.Contains("ROLE_GUID"))
                    m.RoleGuid = ParseGuid(r["ROLE_GUID"]);
                else
                    m.RoleGuid = string.Empty;
                m.ScopeObject = r["SCOPE_OBJECT"].ToString();
                m.ScopeGuid = ParseGuid(r["SCOPE_GUID"]);

                if (r.Table.Columns.Contains("CATEGORY_LEVEL"))
                    m.CategoryLevel = r["CATEGORY_LEVEL"].ToString();
                else
                    m.CategoryLevel = string.Empty;

                if (r.Table.Columns.Contains("NODE_LEVEL"))
                    m.NodeLevel = r["NODE_LEVEL"].ToString();
                else
                    m.NodeLevel = string.Empty;

                // A Contact is attached only when the row has a non-NULL EMAIL; otherwise
                // m.Contact is left as GroupMember creates it.
                if (r.Table.Columns.Contains("EMAIL") && r["EMAIL"] != DBNull.Value)
                {
                    Contact contact = new Contact()
                    {
                        SID = m.SID,
                        Name = m.Name,
                        UserName = r["USER_NAME"].ToString(),
                        Email = r["EMAIL"].ToString(),
                        NetworkID = r.Table.Columns.Contains("NT_ID") ? r["NT_ID"].ToString() : string.Empty
                    };
                    m.Contact = contact;
                }

                return m;

            }

            /// <summary>
            /// This method updates the user permission
            /// </summary>
            /// <param name="permission"></param>
            /// <returns></returns>
            public UserPermission UpdatePermission(UserPermission permission)
            {
                // ID 9999 marks a placeholder produced by ListRolePermissions for a mode with no
                // stored row; it is inserted only when some permission bit is set. A placeholder
                // with 0 permissions goes to the update branch instead.
                if (permission.ID == 9999 && permission.Permissions > 0)
                {
                    InsertPermission(permission);
                }
                else
                {
                    string strSql = "";
                    DataService ds = new DataService(_token);
                    ds.Provider.AddParameter("@role_permission_guid", DbType.Guid, permission.SID);
                    ds.Provider.AddParameter("@object_type", DbType.String, permission.ObjectType.ToString());
                    // CHILD_TYPE is stored as NULL when it equals the object type; the row mappers
                    // turn NULL back into the object type, so the value round-trips.
                    ds.Provider.AddParameter("@child_type", DbType.String, permission.ChildType == permission.ObjectType ? null : permission.ChildType.ToString());
                    ds.Provider.AddParameter("@o_mode", DbType.String, permission.Mode.ToString());
                    ds.Provider.AddParameter("@o_permissions", DbType.Int32, permission.Permissions);
                    ds.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                    ds.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);

                    strSql = @"UPDATE ROLE_PERMISSION SET 
                                    OBJECT_TYPE = @object_type,
                                    CHILD_TYPE = @child_type,
                                    OBJECT_MODE = @o_mode,
                                    PERMISSIONS = @o_permissions,
                                    MODIFIED_DATE = @modified_date,
                                    MODIFIED_BY = @modified_by   WHERE ROLE_PERMISSION_GUID = @role_permission_guid";

                    try
                    {
                        ds.Provider.ExecuteNonQuery(strSql);
                    }
                    catch (Exception e)
                    {
                        LogError(e, strSql);
                    }
                }

                return permission;
            }

            /// <summary>
            /// Soft delete of one permission row by ROLE_PERMISSION_GUID; the passed object is
            /// returned unchanged, whether or not the update succeeded.
            /// </summary>
            public UserPermission DeletePermission(UserPermission permission)
            {
                string strSql = "";
                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@role_permission_guid", DbType.Guid, permission.SID);
                ds.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);

                strSql = @"UPDATE ROLE_PERMISSION SET 
                                    DELETED_DATE = @deleted_date,
                                    DELETED_BY = @deleted_by   WHERE ROLE_PERMISSION_GUID = @role_permission_guid";

                try
                {
                    ds.Provider.ExecuteNonQuery(strSql);
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                return permission;
            }

            /// <summary>
            /// This method inserts permission 
            /// </summary>
            /// <param name="permission"></param>
            /// <returns></returns>
            public UserPermission InsertPermission(UserPermission permission)
            {
                string strSql = "";
                DataService ds = new DataService(_token);
                // The ROLE_PERMISSION_GUID comes from permission.SID as set by the caller; this
                // method does not create a new GUID.
                ds.Provider.AddParameter("@role_permission_guid", DbType.Guid, permission.SID);
                ds.Provider.AddParameter("@role_guid", DbType.Guid, permission.RoleSID);
                ds.Provider.AddParameter("@role_object_type", DbType.String, permission.ObjectType.ToString());
                ds.Provider.AddParameter("@child_type", DbType.String, permission.ChildType == permission.ObjectType ? null : permission.ChildType.ToString());
                ds.Provider.AddParameter("@role_mode", DbType.String, permission.Mode.ToString());
                ds.Provider.AddParameter("@role_permissions", DbType.Int32, permission.Permissions);
                ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);

                strSql = @"INSERT INTO ROLE_PERMISSION
                                (ROLE_PERMISSION_GUID,ROLE_GUID,OBJECT_TYPE,CHILD_TYPE,OBJECT_MODE,PERMISSIONS,
                                    CREATED_DATE,CREATED_BY)
                               VALUES
                                (@role_permission_guid,@role_guid,@role_object_type,@child_type,@role_mode,@role_permissions,
                                    @created_date,@created_by)";
                try
                {
                    ds.Provider.ExecuteNonQuery(strSql);
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                return permission;
            }

            /// <summary>
            /// This method caches the permissions
            /// </summary>
            public void CachePermissions()
            {
                // Effective permissions come from every role linked to the user or the user's
                // groups, with category grants expanded to child categories.
                UserPermissionList permissionList = ListUserPermissions(_token.UserID);

                var systemPermissions = permissionList.Where(p => p.OwnerType == ObjectType.System);

                var nonSystemPermissions = permissionList.Where(p => p.OwnerType != ObjectType.System);

                UserPermissionList newPermissions = new UserPermissionList();
                UserPermissionList duplicatePermissions = new UserPermissionList();

                if (systemPermissions.Count() > 0)
                {
                    // A non-system permission is a duplicate when some system permission has the
                    // same ObjectType and Mode and all its bits. Example: system 7 covers a
                    // category grant of 5 (7 & 5 = 5), so 5 goes to the duplicate list; a grant of
                    // 8 stays unique.
                    var uniquePermissions = nonSystemPermissions.Where(p => systemPermissions.FirstOrDefault(
                    sp => sp.ObjectType == p.ObjectType &&
                            sp.Mode == p.Mode &&
                            (sp.Permissions & p.Permissions) == p.Permissions
                    ) == null);

                    newPermissions.AddRange(systemPermissions);
                    newPermissions.AddRange(uniquePermissions);

                    var duplicatedPermissions = nonSystemPermissions.Where(p => systemPermissions.FirstOrDefault(
                    sp => sp.ObjectType == p.ObjectType &&
                            sp.Mode == p.Mode &&
                            (sp.Permissions & p.Permissions) == p.Permissions
                    ) != null);

                    duplicatePermissions.AddRange(duplicatedPermissions);

                }
                else
                {
                    // With no system permissions at all, every permission is kept and the
                    // duplicate list stays empty.
                    newPermissions = permissionList;
                }

                var isCache = IsCacheEnabled(CacheSettingKey.UserPermissions);



                // The cache date, the filtered permissions and the duplicates are stored under
                // three separate keys before the Redis write, so they are set even if Redis fails.
                SetCachedObject(CacheSettingKey.UserPermissionsCacheDate, DateTime.UtcNow);
                SetCachedObject(CacheSettingKey.UserPermissions, newPermissions);
                SetCachedObject(CacheSettingKey.DuplicateUserPermissions, duplicatePermissions);
                // cache in redis
                // alternative to replace application cache

                StreamMessageConverter smc = new StreamMessageConverter();
                try
                {
                    // Redis gets the same list as JSON under a key made of the lower-cased DataID,
                    // the user ID and ".userpermissions", with SETEX expiry of 3600 seconds (one
                    // hour); any error from Redis is rethrown to the caller.
                    GetRedisDB().Execute("setex", _token.DataID.ToLowerInvariant() + "." + _token.UserID + ".userpermissions", "3600", smc.ConvertObjectToJson(newPermissions));
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            #endregion

            public BasePermissionObjectList ListBasePermissionObjects()
            {
                DataService ds = new DataService(_token);
                BasePermissionObjectList temp = new BasePermissionObjectList();

                string strSql = @"SELECT OBJECT_TYPE, CHILD_TYPE, OBJECT_MODE, PERMISSIONS FROM ROLE_OBJECT_TYPE WHERE DELETED_DATE IS NULL";

                try
                {
                    DataTable dt = ds.Provider.DataTable(strSql);

                    foreach (DataRow rw in dt.Rows)
                    {
                        BasePermissionObject obj = new BasePermissionObject();

                        // CHILD_TYPE NULL means the child type equals the object type, the same
                        // convention InsertPermission and UpdatePermission use when writing.
                        obj.ObjectType = (ObjectType)Enum.Parse(typeof(ObjectType), rw["OBJECT_TYPE"].ToString());
                        obj.ChildType = rw["CHILD_TYPE"] != DBNull.Value ? (ObjectType)Enum.Parse(typeof(ObjectType), rw["CHILD_TYPE"].ToString()) : obj.ObjectType;
                        obj.ApplyMode = (YesNo)Enum.Parse(typeof(YesNo), rw["OBJECT_MODE"].ToString());
                        obj.Permissions = int.Parse(rw["PERMISSIONS"].ToString());

                        temp.Add(obj);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                return temp;
            }


            public DataTable RolePermissionsList(int page, int count, string sort, List<Filter> filterList, out int totalCount)
            {
                string query = @"select role_guid, role_name, object_type, object_mode, permissions, scope_object, 
                    scope_guid, scope_name,
                    owner_type, owner_guid, owner_name
                     from vw_role_permission_dtl";

                if (filterList != null && filterList.Count > 0)
                {
                    query += " WHERE";
                }

                DataService ds = new DataService(_token);
                // totalCount counts the whole view before filters are applied, so with filters it
                // can be larger than the number of rows actually matching.
                totalCount = int.Parse(ds.Provider.GetSingleItem("select count(*) from vw_role_permission_dtl"));

                // " WHERE" is appended only when there are filters; FilterService.SetQuery then
                // adds the conditions and their parameters to the query and the same DataService.
                FilterService.SetQuery(ref query, ref ds, MapFilters(filterList, "RolePermissionsList"));
                ds.Provider.MaxResult = count;
                ds.Provider.FirstResult = page;

                // A sort is used only when it is entirely upper case, contains an underscore and
                // matches the allowed characters. Example: "ROLE_NAME DESC" is appended,
                // "role_name" falls back to ROLE_NAME DESC, and "NAME" gets no ORDER BY at all.
                if (string.IsNullOrEmpty(sort) || !sort.Equals(sort.ToUpperInvariant()))
                {
                    query += " ORDER BY ROLE_NAME DESC";
                }
                else if (sort.IndexOf("_") != -1 && Regex.IsMatch(sort, @"^[A-Z0-9_, ]+$"))
                {
                    query += " ORDER BY " + sort;
                }

                return ds.Provider.DataTable(query);
            }

            #region [ Role Permission Methods ]

            /// <summary>
            /// This method lists the user permissions from role_permissions by specific role_guid
            /// </summary>
            /// <param name="role_sid"></param>
            /// <returns></returns>
            public UserPermissionList ListRolePermissions(string role_sid)
            {
                // ObjectType.Unknown works as "no type filter", and no placeholder modes are
                // added.
                return ListRolePermissions(role_sid, false, ObjectType.Unknown);
            }

            public UserPermissionList ListRolePermissions(string role_sid, bool includeAvailableModes, ObjectType ot)
            {

                DataService ds = new DataService(_token);
                UserPermissionList list = new UserPermissionList();

                string strSql = @"SELECT ROLE_PERMISSION.ROLE_PERMISSION_GUID, ROLE_PERMISSION.ROLE_GUID, 
                ROLE_PERMISSION.OBJECT_TYPE, ROLE_PERMISSION.CHILD_TYPE, ROLE_PERMISSION.OBJECT_MODE, ROLE_PERMISSION.PERMISSIONS,
                ROLE_OBJECT_TYPE.PERMISSIONS AVAILABLE_PERMISSIONS
                               FROM ROLE_PERMISSION 
                JOIN
	            ROLE_OBJECT_TYPE ON (ROLE_PERMISSION.OBJECT_TYPE = ROLE_OBJECT_TYPE.OBJECT_TYPE)
                WHERE ROLE_PERMISSION.ROLE_GUID = @role_guid AND ROLE_PERMISSION.DELETED_DATE IS NULL";

                ds.Provider.AddParameter("@role_guid", DbType.Guid, role_sid);

                try
                {
                    DataTable dt = ds.Provider.DataTable(strSql);

                    foreach (DataRow rw in dt.Rows)
                    {
                        UserPermission temp = GetUserPermissionFromDataRow(rw);

                        // Rows are filtered by object type in memory after the query, since the
                        // SQL selects all of the role's active permissions.
                        if (ot == ObjectType.Unknown || temp.ObjectType == ot) list.Add(temp);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                // add permissions to the role 
                // 

                if (includeAvailableModes)
                {
                    // Placeholders copy owner data from the role, so a role GUID with no ROLE row
                    // makes Select return an empty list and [0] throws.
                    Role role = Select(role_sid)[0];
                    int availablePermissions = 0;


                    ds.Provider.AddParameter("@object_type", DbType.String, ot);
                    availablePermissions = int.Parse(ds.Provider.GetScalar("select permissions from role_object_type where object_type = @object_type").ToString());


                    // For Process, one permission per publish mode (Any, Inactive, Production,
                    // Testing, Development) must exist; each missing mode gets a placeholder with
                    // ID 9999 and 0 permissions. Other types need only the NA mode.
                    // UpdatePermission later inserts placeholders whose bits were set.
                    if (ot == ObjectType.Process)
                    {
                        if (list.Where(p => p.Mode == PublishStatus.Any).Count() == 0)
                        {
                            UserPermission up = new UserPermission();

                            up.OwnerSID = role.OwnerSID;
                            up.OwnerType = role.OwnerType;
                            up.RoleSID = role.SID;
                            up.ObjectType = ot;
                            up.AvailablePermissions = availablePermissions;
                            up.Mode = PublishStatus.Any;
                            up.ID = 9999; // no id created yet
                            list.Add(up);
                        }

                        if (list.Where(p => p.Mode == PublishStatus.Inactive).Count() == 0)
                        {
                            UserPermission up = new UserPermission();

                            up.OwnerSID = role.OwnerSID;
                            up.OwnerType = role.OwnerType;
                            up.RoleSID = role.SID;
                            up.ObjectType = ot;
                            up.AvailablePermissions = availablePermissions;
                            up.Mode = PublishStatus.Inactive;
                            up.ID = 9999; // no id created yet
                            list.Add(up);
                        }

                        if (list.Where(p => p.Mode == PublishStatus.Production).Count() == 0)
                        {
                            UserPermission up = new UserPermission();

                            up.OwnerSID = role.OwnerSID;
                            up.OwnerType = role.OwnerType;
                            up.RoleSID = role.SID;
                            up.ObjectType = ot;
                            up.AvailablePermissions = availablePermissions;
                            up.Mode = PublishStatus.Production;
                            up.ID = 9999; // no id created yet
                            list.Add(up);
                        }

                        if (list.Where(p => p.Mode == PublishStatus.Testing).Count() == 0)
                        {
                            UserPermission up = new UserPermission();

                            up.OwnerSID = role.OwnerSID;
                            up.OwnerType = role.OwnerType;
                            up.RoleSID = role.SID;
                            up.ObjectType = ot;
                            up.AvailablePermissions = availablePermissions;
                            up.Mode = PublishStatus.Testing;
                            up.ID = 9999; // no id created yet
                            list.Add(up);
                        }
                        if (list.Where(p => p.Mode == PublishStatus.Development).Count() == 0)
                        {
                            UserPermission up = new UserPermission();

                            up.OwnerSID = role.OwnerSID;
                            up.OwnerType = role.OwnerType;
                            up.ObjectType = ot;
                            up.RoleSID = role.SID;
                            up.AvailablePermissions = availablePermissions;
                            up.Mode = PublishStatus.Development;
                            up.ID = 9999; // no id created yet
                            list.Add(up);
                        }
                    }
                    else
                    {
                        if (list.Where(p => p.Mode == PublishStatus.NA).Count() == 0)
                        {
                            UserPermission up = new UserPermission();

                            up.OwnerSID = role.OwnerSID;
                            up.OwnerType = role.OwnerType;
                            up.ObjectType = ot;
                            up.RoleSID = role.SID;
                            up.AvailablePermissions = availablePermissions;
                            up.Mode = PublishStatus.NA;
                            up.ID = 9999; // no id created yet
                            list.Add(up);
                        }
                    }
                }

                return list;
            }
            #endregion

            #region [ Role Permission Methods ]

            public List<Role> ListObjectRoles(string objectSid, ObjectType objectType, string categorySid, string sort)
            {
                // Only an empty string gets the Description default; a null sort skips
                // DynamicComparer and sorts by Name instead.
                if (sort == "")
                {
                    sort = "Description";
                }

                string strSql = @"select * from vw_object_roles WHERE object_TYPE = @object_type 
                AND (OWNER_GUID = @object_guid OR OWNER_GUID = @system_guid) AND DELETED_DATE IS NULL";

                List<Role> list = new List<Role>();

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@object_guid", DbType.Guid, objectSid);
                ds.Provider.AddParameter("@object_type", DbType.String, objectType.ToString());
                ds.Provider.AddParameter("@system_guid", DbType.Guid, RootCategorySid);

                try
                {
                    DataTable dt = ds.Provider.DataTable(strSql);

                    foreach (DataRow rw in dt.Rows)
                    {
                        Role r = GetRoleFromDataRow(rw);
                        UserPermissionList _listTempRolePermissions = new UserPermissionList();

                        UserPermissionList _accessList = ListRolePermissions(r.SID);

                        // Upper-casing objectSid makes this a case-insensitive match against the
                        // upper-case root constant. For the root every role is kept; otherwise a
                        // role is kept only if it has at least one permission of any type, and its
                        // list is then narrowed to objectType.
                        if (objectSid.ToUpperInvariant() == RootCategorySid || _accessList.Count > 0)
                        {
                            _listTempRolePermissions.AddRange(_accessList.Where(p => p.ObjectType == objectType).ToList());
                            r.Permissions = _listTempRolePermissions;

                            list.Add(r);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                // Roles owned by the category and its parents are added without the
                // permission-count check; this part runs outside the try block, so its errors
                // propagate. A role can appear twice when both queries return it.
                if (!string.IsNullOrEmpty(categorySid))
                {
                    //Category parents are the categories that categorySid has access.
                    CategoryService catService = new CategoryService(_token);
                    string[] parent_arr = catService.ParentCategorySIDs(categorySid);
                    string category_guids = "'";
                    // Produces 'A','B','C' for parents A and B of category C; the category itself
                    // is sanitized, while the parent SIDs are inlined as ParentCategorySIDs
                    // returns them.
                    parent_arr.ToList().ForEach(s => category_guids += s + "','");
                    category_guids += SanitizeSid(categorySid) + "'";
                    category_guids = FormatGuidString(category_guids, ds.Provider.Name);

                    strSql = @"SELECT * FROM VW_OBJECT_ROLES WHERE OBJECT_TYPE = @object_type 
                    AND OWNER_GUID in (" + category_guids + ") AND DELETED_DATE IS NULL";

                    ds.Provider.AddParameter("@object_type", DbType.String, objectType.ToString());
                    DataTable dt = ds.Provider.DataTable(strSql);

                    foreach (DataRow rw in dt.Rows)
                    {
                        Role r = GetRoleFromDataRow(rw);
                        UserPermissionList _listTempRolePermissions = new UserPermissionList();

                        _listTempRolePermissions.AddRange(ListRolePermissions(r.SID).Where(p => p.ObjectType == objectType).ToList());

                        r.Permissions = _listTempRolePermissions;

                        list.Add(r);
                    }
                }

                if (!string.IsNullOrEmpty(sort))
                {
                    DynamicComparer<Role> comparer = new DynamicComparer<Role>(sort);
                    list.Sort(comparer.Compare);
                }
                else
                {
                    list = list.OrderBy(r => r.Name).ToList();
                }

                return list;
            }

            /// <summary>
            /// This methosd gets a single role by object
            /// </summary>
            /// <param name="roleSid"></param>
            /// <param name="ownerSid"></param>
            /// <param name="objectType"></param>
            /// <returns></returns>
            public Role GetRoleByObject(string roleSid, string ownerSid, ObjectType objectType)
            {
                string strSql = @"select * from vw_object_roles WHERE role_guid = @role_guid and
                object_type = @object_type AND OWNER_GUID = @owner_guid AND DELETED_DATE IS NULL";

                RoleList list = new RoleList();

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@role_guid", DbType.Guid, roleSid);
                ds.Provider.AddParameter("@owner_guid", DbType.Guid, ownerSid);
                ds.Provider.AddParameter("@object_type", DbType.String, objectType.ToString());


                try
                {
                    DataTable dt = ds.Provider.DataTable(strSql);

                    foreach (DataRow rw in dt.Rows)
                    {
                        Role r = GetRoleFromDataRow(rw);
                        UserPermissionList _listTempRolePermissions = new UserPermissionList();

                        // Permissions include placeholders for missing modes
                        // (includeAvailableModes is true) and are ordered by Mode.
                        _listTempRolePermissions.AddRange(ListRolePermissions(r.SID, true, objectType).OrderBy(p => p.Mode).ToList());

                        r.Permissions = _listTempRolePermissions;

                        list.Add(r);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                // Exactly one matching role is expected; when the view returns nothing, list[0]
                // throws instead of returning null.
                return list[0];
            }

            /// <summary>
            /// The role recipients of a task, each with the task it refers to: columns RoleName and
            /// TaskSID (null when the role refers to no task). A role that refers back to the task
            /// itself is left out, as callers follow TaskSID until no row comes back.
            /// </summary>
            public DataTable ListByTask(string task_sid)
            {
                DataTable table = new DataTable();
                table.Columns.Add("RoleName");
                table.Columns.Add("TaskSID");
                // An empty or null task SID returns a table with both columns and no rows.
                if (!string.IsNullOrEmpty(task_sid))
                    foreach (GroupMember m in new RecipientService(_token).RecipientList(task_sid).Where(m => m.ContactType == ContactType.Role && m.ReferenceObjectSID != task_sid))
                        table.Rows.Add(m.Name, m.ReferenceObjectSID);
                return table;
            }

            /// <summary>
            /// This methods lists directly associated roles 
            /// </summary>
            /// <param name="contact_sid"></param>
            /// <returns></returns>
            public RoleList ListDirectlyAssociatedRoles(string contact_sid)
            {
                RoleList list = new RoleList();

                DataService ds = new DataService(_token);

                try
                {
                    // Only links where the contact is a direct User member count; roles reached
                    // through groups are not listed. OwnerSID and OwnerType are filled from the
                    // link's scope, not from the role's owner columns.
                    string sqlstr1 = @"SELECT role.role_guid, scope_object, scope_guid, role_name 
                                    FROM role_xref, role 
                                   WHERE role_xref.member_guid = @memGUID AND role_xref.member_type = @memType AND 
                                   role.role_guid = role_xref.role_guid AND 
                                    role_xref.DELETED_DATE IS NULL AND 
                                    role.DELETED_DATE IS NULL ";

                    ds.Provider.AddParameter("@memGUID", DbType.Guid, contact_sid);
                    ds.Provider.AddParameter("@memType", DbType.String, ContactType.User.ToString());

                    DataTable dt = ds.Provider.DataTable(sqlstr1);

                    foreach (DataRow r in dt.Rows)
                    {
                        Role role = new Role
                        {
                            SID = ParseGuid(r["role_guid"]),
                            OwnerSID = ParseGuid(r["scope_guid"]),
                            Name = r["role_name"] as string,
                            OwnerType = (ObjectType)Enum.Parse(typeof(ObjectType), r["scope_object"].ToString())
                        };
                        list.Add(role);
                    }
                }
                catch (Exception ex)
                {
                    // Unlike most methods here, errors are rethrown rather than logged, so callers
                    // see the database exception.
                    throw ex;
                }

                return list;
            }

            /// <summary>
            /// This method lists the user permissions for a given contact
            /// </summary>
            /// <param name="contact_sid"></param>
            /// <returns></returns>
            internal UserPermissionList ListUserPermissions(string contact_sid)
            {
                UserPermissionList list = new UserPermissionList();

                // Builds a quoted list of the contact's group SIDs followed by the contact itself.
                // Example: groups G1 and G2 for contact C give 'G1','G2','C'.
                string member_guids = "'";

                if (!contact_sid.Equals(SystemUserSid, StringComparison.InvariantCultureIgnoreCase))
                {
                    Group.GroupService gServ = new Group.GroupService(_token);
                    List<Group> groups = gServ.ListGroupsByMember(contact_sid);
                    groups.ForEach(g => member_guids += g.SID + "','");
                }

                member_guids += SanitizeSid(contact_sid) + "'";

                DataService ds = new DataService(_token);

                member_guids = FormatGuidString(member_guids, ds.Provider.Name);

                // get permissions from the role_permissions table

                string strSql = @"select  distinct                                 
                                    OBJECT_TYPE,                                    
                                    SCOPE_GUID,
                                    SCOPE_OBJECT,
                                    OBJECT_MODE,
                                    PERMISSIONS,
                                    -- ROLE_PERMISSION_GUID,
                                    ROLE.ROLE_GUID
                            from
                                    ROLE
                                    join ROLE_PERMISSION on (ROLE.ROLE_GUID = ROLE_PERMISSION.ROLE_GUID)
                                    join ROLE_XREF on (ROLE.ROLE_GUID = ROLE_XREF.ROLE_GUID)
                                    left join CONTACT_GROUPS on (ROLE_XREF.MEMBER_TYPE = 'Group' and
                                                        ROLE_XREF.MEMBER_GUID = CONTACT_GROUPS.GROUP_GUID)
                            where 
                                    MEMBER_GUID IN (" + member_guids + @")
                                   and ROLE.DELETED_DATE is null
                                   and ROLE_XREF.DELETED_DATE is null
                                   and ROLE_PERMISSION.DELETED_DATE is null
                                   and CONTACT_GROUPS.DELETED_DATE is null
                            order by
                                   OBJECT_TYPE,OBJECT_MODE,PERMISSIONS desc
                            ";

                try
                {
                    DataTable dt = ds.Provider.DataTable(strSql);
                    CategoryService cServ = new CategoryService(_token);

                    foreach (DataRow rw in dt.Rows)
                    {
                        UserPermission temp = GetUserPermissionFromDataRow(rw);

                        // A category grant other than the root is replaced by one copy per SID
                        // from ChildCategorySIDs; the original row is not added itself, and a
                        // category with no returned children contributes nothing.
                        if (temp.OwnerType == ObjectType.Category && !temp.OwnerSID.Equals(RootCategorySid, StringComparison.InvariantCultureIgnoreCase))
                        {
                            string[] children = cServ.ChildCategorySIDs(temp.OwnerSID);
                            foreach (string cat_sid in children)
                            {
                                UserPermission tempp = temp.GetCopyForInsert() as UserPermission;
                                tempp.OwnerSID = cat_sid;
                                list.Add(tempp);
                            }
                        }
                        else
                        {
                            list.Add(temp);
                        }

                    }

                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                return list;
            }

            #region Group Permissions

            /// <summary>
            /// This method returns the group role permissions for a given Individual with permissions
            /// </summary>
            /// <param name="group_sid"></param>
            /// <returns></returns>
            internal UserPermissionList ListGroupPermissions(string group_sid)
            {
                // Same expansion as ListUserPermissions but for one member GUID only, without
                // group lookup, reading from VW_ROLE_PERMISSIONS.
                UserPermissionList list = new UserPermissionList();

                DataService ds = new DataService(_token);
                string member_guids = "'";
                member_guids += SanitizeSid(group_sid) + "'";
                member_guids = FormatGuidString(member_guids, ds.Provider.Name);

                string strSql = @"SELECT * FROM VW_ROLE_PERMISSIONS WHERE MEMBER_GUID IN (" + member_guids + ") AND ROLE_XREF_DELETED_DATE IS NULL AND PERMISSION_DELETED_DATE IS NULL";

                try
                {
                    DataTable dt = ds.Provider.DataTable(strSql);

                    foreach (DataRow rw in dt.Rows)
                    {
                        UserPermission temp = GetUserPermissionFromDataRow(rw);

                        // if we are dealing scope/owner categories

                        if (temp.OwnerType == ObjectType.Category &&
                            !temp.OwnerSID.Equals(RootCategorySid, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // A new CategoryService is created for every category-owned row.
                            CategoryService cServ = new CategoryService(_token);
                            string[] children = cServ.ChildCategorySIDs(temp.OwnerSID);

                            foreach (string cat_sid in children)
                            {
                                UserPermission tempp = temp.GetCopyForInsert() as UserPermission;
                                tempp.OwnerSID = cat_sid;
                                list.Add(tempp);
                            }
                        }
                        else
                        {
                            list.Add(temp);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogError(e, strSql);
                }

                return list;
            }

            #endregion

            /// <summary>
            /// Serves three different queries: optional columns are read only when present.
            /// OBJECT_MODE NULL becomes NA and PERMISSIONS NULL becomes 0. OwnerSID and OwnerType
            /// come from SCOPE_GUID and SCOPE_OBJECT, so for user permissions the owner is where
            /// the role was granted.
            /// </summary>
            private UserPermission GetUserPermissionFromDataRow(DataRow r)
            {
                UserPermission up = new UserPermission();
                up.ObjectType = (ObjectType)Enum.Parse(typeof(ObjectType), r["OBJECT_TYPE"].ToString());
                up.ChildType = up.ObjectType;

                if (r.Table.Columns.Contains("CHILD_TYPE"))
                    up.ChildType = r["CHILD_TYPE"] != DBNull.Value ? (ObjectType)Enum.Parse(typeof(ObjectType), r["CHILD_TYPE"].ToString()) : up.ObjectType;

                if (r.Table.Columns.Contains("SCOPE_GUID"))
                    up.OwnerSID = ParseGuid(r["SCOPE_GUID"]);

                if (r.Table.Columns.Contains("SCOPE_OBJECT"))
                    up.OwnerType = (ObjectType)Enum.Parse(typeof(ObjectType), r["SCOPE_OBJECT"].ToString());

                up.Mode = r["OBJECT_MODE"] != DBNull.Value ? (PublishStatus)Enum.Parse(typeof(PublishStatus), r["OBJECT_MODE"].ToString()) : PublishStatus.NA;
                up.Permissions = r["PERMISSIONS"] != DBNull.Value ? int.Parse(r["PERMISSIONS"].ToString()) : 0;

                if (r.Table.Columns.Contains("ROLE_PERMISSION_GUID"))
                    up.SID = ParseGuid(r["ROLE_PERMISSION_GUID"]);

                up.RoleSID = ParseGuid(r["ROLE_GUID"]);

                // AVAILABLE_PERMISSIONS exists only in ListRolePermissions, where it comes from
                // the ROLE_OBJECT_TYPE join and holds the bits that the object type supports.
                if (r.Table.Columns.Contains("AVAILABLE_PERMISSIONS"))
                    up.AvailablePermissions = int.Parse(r["AVAILABLE_PERMISSIONS"].ToString());

                return up;
            }

            #endregion
        }


        #endregion
    }
}
