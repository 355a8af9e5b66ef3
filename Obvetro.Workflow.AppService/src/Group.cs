/*
 * Models a contact group and runs its database work. It reads, inserts, updates and soft-deletes
 * CONTACT_GROUPS rows, and adds or removes members in CONTACT_XREF_GROUPS. A group is either
 * static, with stored members that may include other groups nested to any depth, or dynamic, whose
 * members are the undeleted contacts matched by its stored SQL condition. The nested GroupService
 * does all the work: most methods open a token-scoped DataService per call and turn rows into
 * Group and GroupMember objects through two shared row mappers, while recursive helpers walk
 * nesting downward (members, individuals) and upward (groups a member belongs to). Dynamic
 * membership comes from a Redis cache, a precomputed mapping table, or by running each group's
 * condition directly. Several loops set DisposeParameters to false so parameters added once stay
 * bound and only change value between executions.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Obvetro.Common;
using Obvetro.DataService;
using System.Xml.Serialization;
using System.Xml;
using StackExchange.Redis;
using Newtonsoft.Json;
using Obvetro.ObjConversionService;


namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Group Object of Workflow Engine Application
    /// </summary>
    public class Group : BaseObject
    {
        /// <summary>
        /// Used by GetGroupFromDataRow and by JSON deserialization of cached groups; it only sets
        /// _seqcolumn to GROUP_ID, the integer key column that Insert writes from ID.
        /// </summary>
        public Group()
        {
            _seqcolumn = "GROUP_ID";
        }

        /// <summary>
        /// Binds the group to a token, which ObjectPermissions needs; without a token
        /// ObjectPermissions returns 0.
        /// </summary>
        public Group(Token t)
        {
            _token = t;
            tv = true;
            _seqcolumn = "GROUP_ID";
        }

        public Group(Token t, string id)
        {
            GroupService ts = new GroupService(t);
            _token = t;
        }

        private string _name;
        /// <summary>
        /// Yes marks a dynamic group, whose members come from _dynamicsql instead of
        /// CONTACT_XREF_GROUPS rows.
        /// </summary>
        private YesNo _dynamic;
        private string _description;
        private ContactList _contacts;
        /// <summary>
        /// A SQL boolean condition over contact columns; the service methods splice it verbatim
        /// inside parentheses after DELETED_DATE IS NULL AND.
        /// </summary>
        private string _dynamicsql;

        /// <summary>
        /// Starts as an empty list, so AssociatedGroups is not null on a new Group.
        /// </summary>
        private GroupList _childgroups = new GroupList();

        /// <summary>
        /// Name of group
        /// </summary>
        [XmlAttribute]
        public string Name { get => _name; set => _name = value; }

        /// <summary>
        /// The token user's permissions on groups, from their roles: the web service checks them before it
        /// shows, saves or deletes a group or changes its members.
        /// </summary>
        public new int ObjectPermissions => _token == null ? 0 : new BaseService(_token).GetPermissions(ObjectType.Group, SID);


        /// <summary>
        /// Description of group
        /// </summary>
        [XmlAttribute]
        public string Description { get => _description; set => _description = value; }

        /// <summary>
        /// Stored as the enum name by Insert and Update and parsed back by GetGroupFromDataRow; the
        /// literal 'Yes' in List's Dynamic query and 'No' in GetSubGroups and MemberListByPage
        /// depend on those names matching the DYNAMIC column values.
        /// </summary>
        public YesNo Dynamic { get => _dynamic; set => _dynamic = value; }

        /// <summary>
        /// Condition text only, with no WHERE keyword: a value of STATUS = 'A' produces ... WHERE
        /// DELETED_DATE IS NULL AND (STATUS = 'A') in the member queries.
        /// </summary>
        public string DynamicSQL { get => _dynamicsql; set => _dynamicsql = value; }

        /// <summary>
        /// Serialized as one Group element per child group directly inside the parent element, with
        /// no wrapping list element.
        /// </summary>
        [XmlElement("Group")]
        public GroupList AssociatedGroups { get => _childgroups; set => _childgroups = value; }

        public ContactList AssociatedContacts { get => _contacts; set => _contacts = value; }

        /// <summary>
        /// Group Service object for Group Table transactions
        /// </summary>
        public class GroupService : BaseService
        {
            /// <summary>
            /// All queries run under this token, which also supplies the UserID written to the
            /// audit columns.
            /// </summary>
            public GroupService(Token t) : base(t)
            {
            }

            /// <summary>
            /// Looks up one group by GUID. No DELETED_DATE filter is applied, so soft-deleted
            /// groups are still found. An unknown SID makes Rows[0] throw; the exception is logged
            /// and an empty list comes back, so callers that index [0] need the group to exist.
            /// </summary>
            public GroupList Select(string sid)
            {
                string sql = "";
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();
                GroupList returnlist = new GroupList();

                ds.Provider.AddParameter("@grp_guid", DbType.Guid, sid);
                sql = @" SELECT GROUP_GUID, GROUP_ID, GROUP_NAME, GROUP_DESC, DYNAMIC, GROUP_SQL FROM CONTACT_GROUPS 
                        WHERE  GROUP_GUID = @grp_guid";

                try
                {
                    dt = ds.Provider.DataTable(sql);
                    returnlist.Add(GetGroupFromDataRow(dt.Rows[0]));
                }
                catch (Exception e)
                {
                    LogError(e, sql);
                }

                return returnlist;
            }

            /// <summary>
            /// Same lookup keyed on the integer GROUP_ID. Here the parameter is bound inside the
            /// try, so a binding failure is also logged and yields an empty list.
            /// </summary>
            public GroupList Select(int id)
            {
                string sql = "";
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();
                GroupList returnlist = new GroupList();

                sql = @" SELECT GROUP_GUID, GROUP_ID, GROUP_NAME, GROUP_DESC, DYNAMIC, GROUP_SQL FROM CONTACT_GROUPS 
                           WHERE  GROUP_ID = @groupid";

                try
                {
                    ds.Provider.AddParameter("@groupid", DbType.Int32, id);
                    dt = ds.Provider.DataTable(sql);
                    returnlist.Add(GetGroupFromDataRow(dt.Rows[0]));
                }
                catch (Exception e)
                {
                    LogError(e, sql);
                }

                return returnlist;
            }

            /// <summary>
            /// Writes a new row whose creation audit fields hold the current UTC time and the
            /// token's user. SID and ID must already be set on the group, because nothing here
            /// generates them. A failure is logged and rethrown, so no history entry is written; on
            /// success the group's SID is returned.
            /// </summary>
            public object Insert(Group group)
            {
                DataService ds = new DataService(_token);

                string sql = @"INSERT INTO CONTACT_GROUPS (GROUP_GUID,GROUP_ID, GROUP_NAME, GROUP_DESC, DYNAMIC, GROUP_SQL, CREATED_DATE, CREATED_BY) VALUES (@group_guid,@group_id,@group_name, @group_desc,@dynamic, @sql, @created_date, @created_by)";
                ds.Provider.AddParameter("@group_guid", DbType.Guid, group.SID);
                ds.Provider.AddParameter("@group_id", DbType.Int32, group.ID);
                ds.Provider.AddParameter("@group_name", DbType.String, group.Name);
                ds.Provider.AddParameter("@group_desc", DbType.String, group.Description);
                // Dynamic is stored as the enum name, which GetGroupFromDataRow later parses with
                // Enum.Parse.
                ds.Provider.AddParameter("@dynamic", DbType.String, group.Dynamic.ToString());
                ds.Provider.AddParameter("@sql", DbType.String, group.DynamicSQL);
                ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);

                int retcode = 0;
                try
                {
                    retcode = ds.Provider.ExecuteNonQuery(sql);
                }
                catch (Exception e)
                {
                    LogError(e, sql);
                    throw;
                }
                LogHistory(_token, group, ObjectHistoryAction.Insert);
                return group.SID;
            }


            /// <summary>
            /// Reports whether a dynamic condition runs. The condition is wrapped into the same
            /// VW_CONTACTS query that MemberList uses for dynamic groups and executed once; the
            /// rows are discarded. Any exception, not only a syntax error, yields false.
            /// </summary>
            public bool DynamicSQLIsValid(string whereclause)
            {
                DataService ds = new DataService(_token);
                string sql = "SELECT CONTACT_GUID AS MEMBER_GUID, CONTACT_ID AS MEMBER_ID,NAME AS MEMBER_NAME, 'User' as MEMBER_TYPE,EMAIL,USER_NAME  FROM VW_CONTACTS WHERE DELETED_DATE IS NULL AND (" + whereclause + ")";
                try
                {
                    DataTable results = ds.Provider.DataTable(sql);
                }
                catch
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Changes name, description, dynamic flag and condition and stamps MODIFIED_DATE/BY;
            /// SID and ID stay as they are. Returns the affected row count boxed as object: 1 on
            /// success, 0 when no row matched or the statement failed, in which case the error is
            /// only logged.
            /// </summary>
            public object Update(Group group)
            {
                DataService ds = new DataService(_token);

                string sql = @"UPDATE CONTACT_GROUPS 
                                        SET  GROUP_NAME = @group_name, GROUP_DESC = @group_desc, DYNAMIC = @dynamic, GROUP_SQL = @sql, MODIFIED_DATE = @updated_date, MODIFIED_BY = @updated_by
                                        WHERE GROUP_GUID = @group_guid";

                ds.Provider.AddParameter("@group_guid", DbType.Guid, group.SID);
                ds.Provider.AddParameter("@group_name", DbType.String, group.Name);
                ds.Provider.AddParameter("@group_desc", DbType.String, group.Description);
                ds.Provider.AddParameter("@dynamic", DbType.String, group.Dynamic.ToString());
                ds.Provider.AddParameter("@sql", DbType.String, group.DynamicSQL == null ? group.DynamicSQL : group.DynamicSQL.ToString());
                ds.Provider.AddParameter("@updated_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@updated_by", DbType.Guid, _token.UserID);

                int retcode = 0;
                try
                {
                    retcode = ds.Provider.ExecuteNonQuery(sql);
                }
                catch (Exception e)
                {
                    LogError(e, sql);
                }
                // History is written only when exactly one row changed; a failure while logging it
                // is itself logged and does not change the return value.
                if (retcode == 1)
                {
                    try
                    {
                        LogHistory(_token, group, ObjectHistoryAction.Update);
                    }
                    catch (Exception e)
                    {
                        LogError(e, sql);
                    }
                }
                return retcode;
            }

            /// <summary>
            /// Soft delete: the row stays but gets DELETED_DATE/BY, which List and SelectList
            /// filter on, while Select by SID or ID still finds it. Returns the row count, or 0
            /// when the statement failed and was logged.
            /// </summary>
            public object Delete(Group g)
            {
                DataService ds = new DataService(_token);

                string sql;

                sql =  @"UPDATE CONTACT_GROUPS 
                                SET DELETED_DATE = @deleted_date,
                                DELETED_BY = @deleted_by
                                WHERE GROUP_GUID = @group_guid";


                ds.Provider.AddParameter("@group_guid", DbType.Guid, g.SID);
                ds.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);

                int retcode = 0;
                try
                {
                    retcode = ds.Provider.ExecuteNonQuery(sql);
                }
                catch (Exception e)
                {
                    LogError(e, sql);
                }
                LogHistory(_token, g as Workflow.AppService.Group, ObjectHistoryAction.Delete);
                return retcode;
            }

            /// <summary>
            /// Case-insensitive LIKE on the name with the filter as the whole pattern, so the
            /// caller adds the wildcards: '%sales%' finds names containing sales, while plain
            /// 'sales' matches only that exact name, ignoring case.
            /// </summary>
            public GroupList SearchByName(string filter)
            {
                return List(filter, GroupSelectType.NameSearch);
            }


            /// <summary>
            /// Lists undeleted groups ordered by name; in this mode the filter is not bound into
            /// the query.
            /// </summary>
            public GroupList List(string filter)
            {
                return List(filter, GroupSelectType.All);
            }

            /// <summary>
            /// Sorts the name-ordered result again in memory with DynamicComparer&lt;Group&gt;, so
            /// sort names Group properties such as Name rather than columns; an empty sort falls
            /// back to Name.
            /// </summary>
            public GroupList List(string filter, string sort)
            {
                if (sort.Length == 0)
                    sort = "Name";
                GroupList returnlist = List(filter, GroupSelectType.All);
                DynamicComparer<Group> comparer = new DynamicComparer<Group>(sort);
                returnlist.Sort(comparer.Compare);
                return returnlist;
            }

            /// <summary>
            /// Central query for group lists, where the select type picks the WHERE clause. All
            /// returns undeleted groups ordered by name. Dynamic returns undeleted groups flagged
            /// 'Yes', in database order. NameSearch binds filter as a case-insensitive LIKE
            /// pattern. Errors are logged and the rows mapped up to that point are returned.
            /// </summary>
            public GroupList List(string filter, GroupSelectType selecttype)
            {
                string sql = "";
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();
                GroupList returnlist = new GroupList();



                sql = @" SELECT GROUP_GUID, GROUP_ID, GROUP_NAME, GROUP_DESC, DYNAMIC, GROUP_SQL FROM CONTACT_GROUPS ";

                if (selecttype == GroupSelectType.All)
                {
                    sql += "WHERE DELETED_DATE IS NULL ";
					sql += "ORDER BY GROUP_NAME"; 
			//EVT-793
                }
                else if (selecttype == GroupSelectType.Dynamic)
                {
                    // The 'Yes' literal must match how Insert and Update store YesNo.Yes.
                    sql += "WHERE DELETED_DATE IS NULL AND DYNAMIC = 'Yes'";
                }
                else if (selecttype == GroupSelectType.NameSearch)
                {
                    sql += "WHERE DELETED_DATE IS NULL AND LOWER(GROUP_NAME) LIKE LOWER(@filter) ORDER BY GROUP_NAME";
                    ds.Provider.AddParameter("@filter", DbType.String, filter);
                    //EVT-793
                }

                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(sql).Rows)
                    {
                        Group group = GetGroupFromDataRow(r);
                        returnlist.Add(group);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, sql);
                }

                return returnlist;
            }

            /// <summary>
            /// List all groups except the one specified
            /// </summary>
            /// <param name="filter">SID of the group to exclude</param>
            /// <returns>List of groups</returns>
            public GroupList SelectList(string filter)
            {
                string sql = "";
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();
                GroupList returnlist = new GroupList();

                // NODE_LEVEL ordering lists shallower groups first, then sorts by name within a
                // level; the group whose SID is passed is left out.
                sql = @" SELECT GROUP_GUID, GROUP_ID, GROUP_NAME, GROUP_DESC, DYNAMIC, GROUP_SQL,PARENT_GUID FROM CONTACT_GROUPS 
                        WHERE DELETED_DATE IS NULL AND GROUP_GUID != @group_guid ORDER BY NODE_LEVEL, GROUP_NAME";
                ds.Provider.AddParameter("@group_guid", DbType.Guid, filter);

                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(sql).Rows)
                    {
                        Group group = GetGroupFromDataRow(r);
                        returnlist.Add(group);
                    }
                }
                catch(Exception e)
                {
                    LogError(e, sql);
                }

                return returnlist;
            }

            /// <summary>
            /// Add all dynamic group members. remove dynamic group members
            /// </summary>
            /// <returns></returns>
            public object MapAllDynamicGroupMembers(string table, out string message)
            {
                // Rebuilds a membership snapshot table for all dynamic groups. The table is
                // emptied, then each group's condition runs as an INSERT ... SELECT over CONTACT.
                // On success the return is the table's final row count as an int; if clearing
                // fails, an Exception describing it is returned rather than thrown. A group whose
                // insert fails does not stop the loop: its ID, name and database error are
                // appended to message.
                DataService ds = new DataService(_token);
                GroupList dynamicGroups = List(null, GroupSelectType.Dynamic);
                GroupList singleGroup = new GroupList();
                message = string.Empty;

                bool tableReady = false;
                int count = 0;
                Exception tableFailException = null;

                //EVT-1786 Truncate the table since no one's supposed to be able to see it
                try
                {
                    // TRUNCATE is tried first; if it throws, DELETE FROM is tried, and the table
                    // is reported as not cleared only when both fail.
                    ds.Provider.ExecuteNonQuery("TRUNCATE TABLE " + table);
                    tableReady = true;
                }
                catch
                {
                    try
                    {
                        ds.Provider.ExecuteNonQuery("DELETE FROM " + table);
                        tableReady = true;
                    }
                    catch (Exception tfe)
                    {
                        tableFailException = new Exception("Table " + table + " cannot be cleared", tfe);
                        tableReady = false;
                    }
                }

                if (tableReady) //EVT-2674 first clear the table
                {
                    int groupproc = 0;
                    int groupsize = dynamicGroups.Count;

                    DateTime created_date = DateTime.UtcNow;
                    // Keeps parameters bound across executions, so the three added below are
                    // created once and reused for every insert. Their order matters because the
                    // loop updates @group_guid by index 2.
                    ds.Provider.DisposeParameters = false;

                    ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                    ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
                    // Bound first with null; the loop sets its value for each group before that
                    // group's insert.
                    ds.Provider.AddParameter("@group_guid", DbType.Guid, null);

                    foreach (Group dg in dynamicGroups)
                    {
                        ds.Provider.SetParameterValue(2, dg.SID);

                        // The condition is spliced into the SELECT, pairing every undeleted
                        // CONTACT row it matches with the current group and the shared creation
                        // stamp. This reads CONTACT, while MemberList evaluates the same condition
                        // against VW_CONTACTS, so a condition must use columns present in both to
                        // work in each place.
                        string sql = @"INSERT INTO " + table + @"
                                        (GROUP_GUID,MEMBER_GUID,CREATED_DATE,CREATED_BY)
                                         SELECT @group_guid,CONTACT_GUID,@created_date,@created_by
                                    FROM 
                                   CONTACT WHERE DELETED_DATE IS NULL AND (" + dg.DynamicSQL + ")";

                        try
                        {
                            ds.Provider.ExecuteNonQuery(sql);
                            groupproc++;
                        }
                        catch (Exception e)
                        {
                            message += "Group " + dg.ID + " " + dg.Name + " not imported\r\n" + e.Message;
                        }

                    }

                    // Counts the rebuilt table; if this query fails, count stays 0 and 0 is
                    // returned as the success value.
                    try
                    {
                        string sqlcnt = "SELECT count(*) FROM " + table;
                        count = int.Parse(ds.Provider.GetSingleItem(sqlcnt));
                    }
                    catch { }


                    return count;
                }
                else
                {
                    return tableFailException;
                }
            }

            /// <summary>
            /// Answers from Redis alone. The hash '&lt;dataid&gt;.usergroupmap' maps a contact SID
            /// to a JSON array of group SIDs, and the string '&lt;dataid&gt;.dynamicgroups' holds a
            /// JSON list of all dynamic groups, both keyed by the token's lowercased DataID. The
            /// result is the cached groups whose SID is in the contact's array, compared as exact
            /// strings, so SID casing must agree between the two entries.
            /// </summary>
            public List<Group> ListRedisDynamicGroupsByMember(string contact_sid)
            {
                try
                {
                    IDatabase redis_db = GetRedisDB();
                    StreamMessageConverter converter = new StreamMessageConverter();
                    //Get user mapping from the table
                    RedisValue rvall = redis_db.HashGet(_token.DataID.ToLowerInvariant() + ".usergroupmap", contact_sid);
                    string allvalue = rvall.ToString();
                    //Get dynamic group list from the table
                    RedisValue rvall0 = redis_db.StringGet(_token.DataID.ToLowerInvariant() + ".dynamicgroups");
                    string allvalue0 = rvall0.ToString();
                    // If either entry is empty there is no usable answer: null is returned when
                    // the dynamic-group text is null, and an empty list otherwise.
                    // ListDynamicGroupsByMember falls back to SQL in both cases.
                    if (!string.IsNullOrEmpty(allvalue) && !string.IsNullOrEmpty(allvalue0))
                    {
                        List<Group> dynamicListCache = JsonConvert.DeserializeObject<List<Group>>(allvalue0);
                        string[] user_map = JsonConvert.DeserializeObject(allvalue, typeof(string[])) as string[];

                        return dynamicListCache.Where(dg => (user_map.Contains(dg.SID))).ToList();
                    }
                    else
                    {
                        if (allvalue0 == null)
                            return null;
                        else
                            return new List<Group>();
                    } //We return empty list as a successful return if Table is getting restarted.
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            /// <summary>
            /// Lists the groups that a member belongs to. This includes groups that the member may not be a physical member of but
            /// is considered to be one since it is a member of one or more dynamic groups.
            /// </summary>
            /// <param name="contact_sid">SID of the contact</param>
            /// <returns>List of groups that contact belongs to</returns>
            public GroupList ListCachedDynamicGroupsByMember(string contact_sid)
            {
                //EVT-2432 - Replaced #of inner joins with cached dynamic group relation
                //Fetch Table Name from cache
                object tname = GetCachedObject(CacheSettingKey.DynamicGroupMembers);

                // Default table name, used when neither the in-memory cache nor the cache
                // dependency supplies one.
                string dynamicTable = "CONTACT_GROUP_DYNMAP_1";
                GroupList lresults = new GroupList();

                if (tname == null)
                {
                    // On a cache miss the name comes from the cache dependency setting. Line
                    // breaks are stripped because a trailing one would split the qualified
                    // TABLE.GROUP_GUID in the join below. The cleaned name is then cached so later
                    // calls skip this lookup. An empty setting leaves the default in use and
                    // caches nothing.
                    string tablename = GetCacheDependency(CacheSettingKey.DynamicGroupMembers);
                    if (!String.IsNullOrEmpty(tablename))
                    {
                        //EVT-2784
                        dynamicTable = tablename.Replace("\r", "").Replace("\n", "");
                        this.SetCachedObject(CacheSettingKey.DynamicGroupMembers, dynamicTable);
                    }
                }
                else
                {
                    dynamicTable = (string)tname;
                }

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@contact_guid", DbType.Guid, contact_sid);
                //EVT-2432 Fetch cached table content
                string sql = @"SELECT CONTACT_GROUPS.GROUP_GUID, GROUP_ID, GROUP_NAME, GROUP_DESC, DYNAMIC, GROUP_SQL FROM CONTACT_GROUPS JOIN
                                   " + dynamicTable + @" ON (CONTACT_GROUPS.GROUP_GUID = " + dynamicTable + @".GROUP_GUID) WHERE MEMBER_GUID = @contact_guid";

                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(sql).Rows)
                    {
                        Group group = GetGroupFromDataRow(r);
                        lresults.Add(group);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, sql);
                }

                return lresults;
            }

            //EVT-1473 list dynamic groups that the person belongs to.
            //Modified for EVT-2432
            public List<Group> ListDynamicGroupsByMember(string contact_sid)
            {
                // Uses Redis first. A null or empty cached result falls through to evaluating
                // every dynamic group's condition for this contact, so a contact who is in no
                // dynamic group always takes the per-group SQL path.
                List<Group> redisCacheRes = this.ListRedisDynamicGroupsByMember(contact_sid);
                if (redisCacheRes == null || redisCacheRes.Count == 0)
                {
                    DataService ds = new DataService(_token);
                    GroupList dynamicGroups = List(null, GroupSelectType.Dynamic);
                    GroupList results = new GroupList();

                    // Keeps @contact_guid bound across the per-group COUNT queries instead of
                    // adding it again for each group.
                    ds.Provider.DisposeParameters = false;
                    ds.Provider.AddParameter("@contact_guid", DbType.Guid, contact_sid);

                    foreach (Group dg in dynamicGroups)
                    {
                        string sql = @"SELECT COUNT(*) 
                                  FROM VW_CONTACTS WHERE DELETED_DATE IS NULL AND (" + dg.DynamicSQL + ") AND CONTACT_GUID = @contact_guid";

                        // A failing condition or an unparsable count leaves count at 0, so that
                        // group is treated as not containing the contact.
                        int count = 0;
                        try
                        {
                            count = int.Parse(ds.Provider.GetSingleItem(sql));
                        }
                        catch
                        {
                        }

                        if (count > 0)
                            results.Add(dg);
                    }

                    return results;
                }
                else
                {
                    return redisCacheRes;
                }
            }

            //Change for #EVT-1165
            public List<GroupMember> DynamicAssignerList(DataTable dt)
            {
                // Finds contacts whose columns equal the values of any row in dt. Each column of
                // dt becomes an equality condition on the VW_CONTACTS column of the same name, and
                // the query runs once per row; for columns DEPT and SITE it ends ... AND DEPT =
                // @DEPT AND SITE = @SITE. Column names enter the SQL text as given, so they must
                // be real VW_CONTACTS columns. Query errors are not caught here.
                DataService ds = new DataService(_token);
                // Parameters must survive between executions: they are created once in the column
                // loop, and only their values change for each row.
                ds.Provider.DisposeParameters = false;
                List<GroupMember> result = new List<GroupMember>();

                string sql = "SELECT CONTACT_GUID AS MEMBER_GUID, CONTACT_ID AS MEMBER_ID,NAME AS MEMBER_NAME, 'User' as MEMBER_TYPE  FROM VW_CONTACTS WHERE DELETED_DATE IS NULL ";

                //3. Create parameters based on Matching table
                foreach (DataColumn dc in dt.Columns)
                {

                    DbType sqtype = System.Data.DbType.String;
                    // DateTime columns bind as DbType.DateTime; every parameter starts as DBNull
                    // and is given its value for each row below.
                    if (dc.DataType == typeof(DateTime))
                    {
                        sqtype = System.Data.DbType.DateTime;

                    }
                    else if (dc.DataType.ToString().ToLower().StartsWith("int"))
                    {
                        sqtype = System.Data.DbType.Int32;
                    }
                    else
                    {
                        sqtype = System.Data.DbType.String;
                    }
                    ds.Provider.AddParameter("@" + dc.ColumnName, sqtype, DBNull.Value);

                    //EVT - 1199 Modified the query to match column names.

                    sql += " AND " + dc.ColumnName + " = @" + dc.ColumnName;

                }
                foreach (DataRow r in dt.Rows) //We can only afford to send one data row even if we have few...
                {
                    //Set Parameter Values
                    for (int i = 0; i < r.Table.Columns.Count; i++)
                    {
                        // Parameters were added in column order, so index i is the parameter for
                        // column i.
                        ds.Provider.SetParameterValue(i, r[r.Table.Columns[i].ColumnName]);
                    }

                    DataTable pt;

                    pt = ds.Provider.DataTable(sql);

                    if (pt.Rows.Count > 0)
                    {
                        foreach (DataRow d in pt.Rows)
                        {
                            // A contact matched by several rows is added once; result.Contains
                            // relies on GroupMember's equality.
                            GroupMember gm = GetGroupMemberFromDataRow(d);

                            //Check for anonymous type
                            if (!result.Contains(gm))
                            {
                                result.Add(gm);
                            }


                        }

                    }

                }

                return result;
            } //EVT-1165 end

            /// <summary>
            /// Array form of the same lookup: matchData[0] holds column names and each later
            /// element holds one row of values, e.g. [[DEPT, SITE], [HR, North], [IT, South]] runs
            /// the query twice. Parameter types come from the values in matchData[1], so at least
            /// one data row is required and later rows should use the same value types. Guid values
            /// get DbType.Guid but are passed as their string form.
            /// </summary>
            public List<GroupMember> DynamicAssignerList(object[][] matchData) //first element is Column array, others are data sets
            {
                DataService ds = new DataService(_token);
                ds.Provider.DisposeParameters = false;
                List<GroupMember> result = new List<GroupMember>();

                //EVT:3037 Ensure dynamic assignment works like task visibility. Don't remove for anonymous assessor
                string sql = "SELECT CONTACT_GUID AS MEMBER_GUID, CONTACT_ID AS MEMBER_ID,NAME AS MEMBER_NAME, 'User' as MEMBER_TYPE  FROM VW_CONTACTS WHERE DELETED_DATE IS NULL ";

                //3. Create parameters based on Matching table
                for (int c = 0; c < matchData[0].Length; c++)
                {
                    DbType sqtype = System.Data.DbType.String;
                    Type colType = matchData[1][c].GetType();
                    if (colType == typeof(DateTime))
                    {
                        sqtype = System.Data.DbType.DateTime;
                    }
                    else if (colType.ToString().ToLower().StartsWith("int"))
                    {
                        sqtype = System.Data.DbType.Int32;
                    }
                    else if (colType == typeof(Guid))
                    {
                        sqtype = System.Data.DbType.Guid;
                    }
                    else
                    {
                        sqtype = System.Data.DbType.String;
                    }
                    ds.Provider.AddParameter("@" + matchData[0][c]?.ToString(), sqtype, DBNull.Value);

                    sql += " AND " + matchData[0][c]?.ToString() + " = @" + matchData[0][c]?.ToString();
                }

                // The row loop starts at 1 because element 0 is the column list; parameter index c
                // lines up with column c.
                for (int r = 1; r < matchData.Length; r++) //We can only afford to send one data row even if we have few...
                {
                    for (int c = 0; c < matchData[r].Length; c++)
                    {
                        //Set Parameter Values
                        ds.Provider.SetParameterValue(c, matchData[r][c] is Guid ? matchData[r][c].ToString() : matchData[r][c]);
                    }

                    DataTable pt = ds.Provider.DataTable(sql);

                    if (pt.Rows.Count > 0)
                    {
                        foreach (DataRow d in pt.Rows)
                        {
                            GroupMember gm = GetGroupMemberFromDataRow(d);

                            //Check for anonymous type
                            if (!result.Contains(gm))
                            {
                                result.Add(gm);
                            }
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// Recursively look up the groups that a group belongs to and add them to the list,
            /// following the chain up to the root.
            /// </summary>
            /// <param name="g">The group to start from.</param>
            /// <param name="groups">The list the parent groups are added to.</param>
            private void ExtractGroupsReverse(Group g, GroupList groups)
            {
                GroupList list = new GroupList();

                foreach (Group gl in ListGroupsByMember(g.SID, ContactType.Group))
                {
                    // The Exists check removes duplicates and also ends the recursion on circular
                    // nesting, since a group already in the list is never expanded again.
                    if (!groups.Exists(gm => gm.SID == gl.SID))
                    {
                        groups.Add(gl);
                        ExtractGroupsReverse(gl, groups);
                    }
                }
            }

            /// <summary>
            /// Returns the groups in which member_sid appears directly as the given member type,
            /// according to VW_GROUPMEMBERS. DISTINCT collapses repeated rows and the result is
            /// ordered by group name. Errors are logged, and the rows read so far are returned.
            /// </summary>
            public GroupList ListGroupsByMember(string member_sid, ContactType member_type)
            {
                string sql = "";
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();
                GroupList returnlist = new GroupList();


                sql = @"SELECT DISTINCT GROUP_GUID, GROUP_ID, GROUP_NAME, GROUP_DESC, DYNAMIC, GROUP_SQL 
                                FROM VW_GROUPMEMBERS
                                   WHERE MEMBER_GUID = @mguid AND MEMBER_TYPE = @mtype ORDER BY GROUP_NAME";
                ds.Provider.AddParameter("@mguid", DbType.Guid, member_sid);
                ds.Provider.AddParameter("@mtype", DbType.String, member_type.ToString());

                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(sql).Rows)
                    {
                        Group group = GetGroupFromDataRow(r);
                        returnlist.Add(group);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, sql);
                }

                return returnlist;
            }//EVT-1473
            //Get sub-users and sub-groups only.
            private List<GroupMember> GetSubGroups(string group_sid, ContactType member_type)
            {
                // Direct sub-members of one group, taken from VW_GROUPMEMBERS rows with DYNAMIC =
                // 'No'. MEMBER_TYPE is selected as the literal 'Group' whatever member_type is, so
                // GetGroupMemberFromDataRow marks every result as a group.
                string sql = "";
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();
                List<GroupMember> returnlist = new List<GroupMember>();


                sql = @"SELECT DISTINCT MEMBER_GUID, MEMBER_ID, MEMBER_NAME, 'Group' as MEMBER_TYPE
                                FROM VW_GROUPMEMBERS
                                   WHERE GROUP_GUID = @mguid AND MEMBER_TYPE = @mtype AND DYNAMIC = 'No' 
                                   ORDER BY MEMBER_NAME";
                ds.Provider.AddParameter("@mguid", DbType.Guid, group_sid);
                ds.Provider.AddParameter("@mtype", DbType.String, member_type.ToString());

                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(sql).Rows)
                    {
                        GroupMember gm = GetGroupMemberFromDataRow(r);
                        returnlist.Add(gm);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, sql);
                }

                return returnlist;
            }//EVT-1473

            /// <summary>
            /// Obtain a list of group members in the specified group (non-recursive)
            /// </summary>
            /// <param name="group_sid">The SID of the group for which to look up members.</param>
            /// <returns>A list of members including users, roles, or sub-groups (non-recursive)</returns>
            public List<GroupMember> MemberList(string group_sid)
            {
                // Full member list: no search, and a limit of -1 means no limit.
                return MemberList(group_sid, null, -1);
            }

            /// <summary>
            /// Obtain a list of group members in the specified group (non-recursive)
            /// </summary>
            /// <param name="group_sid">The SID of the group for which to look up members.</param>
            /// <returns>A list of members including users, roles, or sub-groups (non-recursive)</returns>
            public List<GroupMember> MemberList(string group_sid, string search, int limit)
            {
                // Select returns an empty list for an unknown SID, so indexing [0] throws
                // ArgumentOutOfRangeException; group_sid must name an existing group.
                Group group = Select(group_sid)[0];

                string sql = "";
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();


                //If group is dynamic, set sql to dynamic sql if not, get members (recursive)
                if (group.Dynamic != YesNo.Yes)
                {
                    // Static group: members are read from the view one level deep. With a search,
                    // only users are filtered by name, while groups and roles always pass, which
                    // lets ExtractIndividuals apply the same search inside them. The search is
                    // lowercased but not wrapped in %, so the caller supplies the wildcards.
                    if (search == null)
                    {
                        sql = @" SELECT MEMBER_GUID, MEMBER_ID, MEMBER_NAME, MEMBER_TYPE,EMAIL,USER_NAME,NT_ID
                                      FROM VW_GROUPMEMBERS 
                                      WHERE GROUP_GUID = @group_guid ORDER BY MEMBER_NAME";
                    }
                    else
                    {
                        sql = @" SELECT MEMBER_GUID, MEMBER_ID, MEMBER_NAME, MEMBER_TYPE,EMAIL,USER_NAME,NT_ID
                                  FROM VW_GROUPMEMBERS 
                                   WHERE GROUP_GUID = @group_guid AND
                                    ((MEMBER_TYPE = 'User' AND LOWER(MEMBER_NAME) LIKE @search) OR MEMBER_TYPE != 'User')
                                 ORDER BY MEMBER_NAME";
                        ds.Provider.AddParameter("@search", DbType.String, search.ToLower());
                    }
                    ds.Provider.AddParameter("@group_guid", DbType.Guid, group_sid);
                }
                else
                {
                    // Dynamic group: the members are the undeleted contacts matching the stored
                    // condition, each typed 'User'.
                    if (search == null)
                    {
                        sql = "SELECT CONTACT_GUID AS MEMBER_GUID, CONTACT_ID AS MEMBER_ID,NAME AS MEMBER_NAME, 'User' as MEMBER_TYPE,EMAIL,USER_NAME  FROM VW_CONTACTS WHERE DELETED_DATE IS NULL AND (" + group.DynamicSQL + ")";
                    }
                    else
                    {
                        sql = "SELECT CONTACT_GUID AS MEMBER_GUID, CONTACT_ID AS MEMBER_ID,NAME AS MEMBER_NAME, 'User' as MEMBER_TYPE,EMAIL,USER_NAME  FROM VW_CONTACTS WHERE DELETED_DATE IS NULL AND (" + group.DynamicSQL + ") AND LOWER(NAME) LIKE @search";
                        ds.Provider.AddParameter("@search", DbType.String, search.ToLower());
                    }
                }

                List<GroupMember> results = new List<GroupMember>();

                try
                {
                    DataTable dt1 = ds.Provider.DataTable(sql);

                    // i counts rows taken so far: with limit 3, rows 1 to 3 are added and the
                    // fourth pass breaks out of the loop. A limit of -1 turns the cap off.
                    int i = 1;

                    //EVT-2371 Limit number of results if searching
                    foreach (DataRow r in dt1.Rows)
                    {
                        if (limit != -1 && i > limit) //Break out of the loop when we hit our limit
                            break;

                        GroupMember gm = GetGroupMemberFromDataRow(r);
                        // Each member carries the SID of the group it was listed from.
                        gm.AssignedGroupSID = group_sid; //EVT-1529
                        results.Add(gm);
                        i++;
                    }
                }
                catch (Exception e)
                {
                    LogError(e, sql);
                }
                // Drops any member whose SID equals either of these two fixed GUIDs, ignoring
                // case. This runs after the limit, so a limited call can return fewer than limit
                // members.
                results.RemoveAll(m => (m.SID.Equals("D8C469C3-F781-4179-A09C-6D148885FB30", StringComparison.InvariantCultureIgnoreCase)
                    || m.SID.Equals("64ec8fc9-b426-4376-a1a4-3ad16f0f9906", StringComparison.InvariantCultureIgnoreCase)));

                return results;
            }
            //EVT-1744
            /// <summary>
            /// Obtains a paginated list of members that belong to a group. If the group is a parent group, the group must
            /// be converted by the parent group service to reverse the hierarchy.
            /// </summary>
            /// <param name="group_sid">The group SID</param>
            /// <param name="page">The current page of this listing</param>
            /// <param name="count">The number of records per page</param>
            /// <returns>A paginated list of the members</returns>
            public List<GroupMember> MemberListByPage(string group_sid, int page, int count, string sort, string filter)
            {
                // Overload that discards the total count.
                int totalCount;
                return MemberListByPage(group_sid, page, count, sort, filter, out totalCount);
            }
            //EVT-1744 With count to be able to show count of results per page.
            /// <summary>
            /// Obtains a paginated list of members that belong to a group. If the group is a parent group, the group must
            /// be converted by the parent group service to reverse the hierarchy.
            /// </summary>
            /// <param name="group_sid">The group SID</param>
            /// <param name="page">The current page of this listing</param>
            /// <param name="count">The number of records per page</param>
            /// <param name="sort">Sort column</param>
            /// <param name="filter">Text Filter</param>
            /// <param name="totalCount">Total records regardless of pagination settings</param>
            /// <returns>A paginated list of the members</returns>
            public List<GroupMember> MemberListByPage(string group_sid, int page, int count, string sort, string filter, out int totalCount)
            {
                // Wraps the one group as a single-entry list for the multi-group overload, tagged
                // Dynamic or Group so that overload picks the matching query. The group must
                // exist, since Select(...)[0] throws otherwise.
                Group group = Select(group_sid)[0];
                List<GroupMember> topList = new List<GroupMember>();
                GroupMember topGroup = new GroupMember();
                topGroup.SID = group.SID;
                topGroup.Name = group.Name;
                
                if (group.Dynamic != YesNo.Yes)
                {
                    topGroup.ContactType = ContactType.Group;
                }
                else
                {
                    topGroup.ContactType = ContactType.Dynamic;
                }

                topList.Add(topGroup);
                return this.MemberListByPage(topList, page, count, sort, filter, out totalCount);
            }


            //EVT-2361 We now support multiple groups for optimization purposes //EVT-2361
            public List<GroupMember> MemberListByPage(List<GroupMember> groups, int page, int count, string sort, string filter, out int totalCount)
            {

                List<GroupMember> results = new List<GroupMember>();
                totalCount = 0;
                // An empty list returns no members and a totalCount of 0 before any query runs.
                if (groups.Count < 1) return results;

                // The first entry's ContactType decides the query for the whole list. When the
                // first entry is Dynamic, only that group's condition is used and the other
                // entries are ignored.
                GroupMember group = groups[0];

                string sql = "";
                DataService ds = new DataService(_token);
                ds.Provider.DisposeParameters = false;

                //If group is dynamic, set sql to dynamic sql if not, get members (recursive)
                if (group.ContactType != ContactType.Dynamic)
                {
                    string groupList = "";

                    // Builds a quoted, comma-separated SID list with single quotes doubled, then
                    // drops the trailing comma, so SIDs a and b give 'a','b'. The list passes
                    // through FormatGuidString with the provider name before going into IN (...).
                    foreach (GroupMember g in groups)
                        groupList += "'" + g.SID?.Replace("'", "''") + "',";

                    groupList = groupList.Remove(groupList.Length-1);

                    sql = @" SELECT DISTINCT MEMBER_GUID, MEMBER_ID, MEMBER_NAME, MEMBER_TYPE,EMAIL,USER_NAME,NT_ID
                                  FROM VW_GROUPMEMBERS 
                                    WHERE GROUP_GUID IN (" + FormatGuidString(groupList, ds.Provider.Name) + ")";

                    // The filter is lowercased and wrapped in %; only user rows can match it, so
                    // groups and roles drop out of a filtered listing.
                    if (!String.IsNullOrEmpty(filter))
                    {
                        //EVT-2371 Only search for name of users
                        sql += " AND MEMBER_TYPE = 'User' AND LOWER(MEMBER_NAME) LIKE @search ";

                        ds.Provider.AddParameter("@search", DbType.String, "%" + filter.ToLower() + "%");
                    }

                    // With several groups, rows flagged dynamic in the view are excluded.
                    if (groups.Count > 1)
                        sql += " AND DYNAMIC = 'No' "; //We don't support dynamic groups at the parent level

                    // The sort is uppercased so column aliases can be substituted: 'name desc'
                    // becomes 'NAME DESC' and then 'MEMBER_NAME DESC', and 'id asc' becomes
                    // 'MEMBER_ID ASC'. A sort that fails IsSafeSort is dropped, leaving the view's
                    // order.
                    sort = (sort ?? string.Empty).ToUpper();

                    if (sort.StartsWith("NAME "))
                        sort = sort.Replace("NAME ", "MEMBER_NAME ");

                    if (sort.StartsWith("ID "))
                        sort = sort.Replace("ID ", "MEMBER_ID ");

                    if (IsSafeSort(sort))
                        sql = sql + " ORDER BY " + sort;
                }
                else
                {
                    sql = "SELECT CONTACT_GUID AS MEMBER_GUID, CONTACT_ID AS MEMBER_ID,NAME AS MEMBER_NAME, 'User' as MEMBER_TYPE,EMAIL,USER_NAME  FROM VW_CONTACTS WHERE DELETED_DATE IS NULL AND ";

                    if (!string.IsNullOrEmpty(filter))
                    {
                        sql += " LOWER(NAME) LIKE @search AND ";
                        ds.Provider.AddParameter("@search", DbType.String, "%" + filter.ToLower() + "%");
                    }
                    // The stored condition is read again by SID, because a GroupMember does not
                    // carry it; this also requires the group to exist.
                    Group groupSel = Select(group.SID)[0];
                    sql += " (" + groupSel.DynamicSQL + ") ";

                    //EVT:2334 Support sorting from groups
                    if (string.IsNullOrEmpty(sort) || !sort.Equals(sort.ToUpperInvariant()) || !IsSafeSort(sort)) //Default
                        //Or Set sort to last name...
                        sql += " ORDER BY LAST_NAME, FIRST_NAME ASC";
                    else
                    {
                        if (sort.StartsWith("NAME "))
                            sort = sort.Replace("NAME ", "LAST_NAME ");

                        sql = sql + " ORDER BY " + sort;
                    }
                }

                try
                {
                    // Paging is done in memory: every row is fetched, totalCount is the full row
                    // count, and only rows whose zero-based index lies in [count*page,
                    // count*page+count) are mapped. Page 2 with count 10 returns rows 20 to 29,
                    // and a count of 0 or less returns every row.
                    DataTable table = ds.Provider.DataTable(sql);
                    int q = 0;
                    int start = count * page;
                    int stop = start + count;

                    totalCount = table.Rows.Count;

                    foreach (DataRow r in table.Rows)
                    {
                        if (!(count > 0) || ((q >= start) && (q < stop)))
                        {
                            GroupMember gm = GetGroupMemberFromDataRow(r);
                            results.Add(gm);
                        }
                        q++;
                    }
                }
                catch (Exception e)
                {
                    LogError(e, sql);
                }

                return results;

            }

            public int MemberCount(string group_sid)
            {
                // Counts members of one existing group. For a dynamic group it counts the
                // undeleted contacts matching the condition; otherwise it counts the group's
                // direct rows in VW_GROUPMEMBERS, without recursion. Failures propagate to the
                // caller.
                Group group = Select(group_sid)[0];

                string sql = "";
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();

                int retval = 0;

                try
                {
                    //If group is dynamic, set sql to dynamic sql if not, get members (recursive)
                    if (group.Dynamic == YesNo.Yes)
                    {
                        sql = "SELECT count(*) FROM VW_CONTACTS WHERE DELETED_DATE IS NULL AND (" + group.DynamicSQL + ")";
                    }
                    else
                    {
                        sql = @" SELECT count(*)
                                  FROM VW_GROUPMEMBERS 
                                  WHERE GROUP_GUID = @group_guid ";
                        ds.Provider.AddParameter("@group_guid", DbType.Guid, group_sid);
                    }
                    retval = int.Parse(ds.Provider.GetSingleItem(sql));
                }
                catch (Exception e)
                {
                    throw e;
                }
                return retval;
            }
            /// <summary>
            /// List dynamic group members.
            /// </summary>
            /// <param name="filter"></param>
            /// <returns></returns>
            public List<GroupMember> DynamicMemberList(string filter)
            {

                // Reads the dynamic member types from CONTACT_DYNAMIC ordered by ID, leaving out
                // IDs 0 and 6. Each row becomes a GroupMember of type Dynamic carrying the row's
                // GUID, name and ID.
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();

                string sql = " SELECT DYNA_GUID, DYNA_NAME, DYNA_ID FROM CONTACT_DYNAMIC WHERE DYNA_ID NOT IN (0,6) ORDER BY DYNA_ID";
                DataTable dtr = ds.Provider.DataTable(sql);

                List<GroupMember> result = new List<GroupMember>();
                int count = 1;
                foreach (DataRow r in dtr.Rows)
                {
                    GroupMember g = new GroupMember();

                    g.SID = ParseGuid(r["DYNA_GUID"]);
                    g.Name = r["DYNA_NAME"].ToString();
                    g.ID = int.Parse(r["DYNA_ID"].ToString());
                    g.ContactType = ContactType.Dynamic;
                    result.Add(g);
                    count++;
                }

                return result;
            }

            /// <summary>
            /// Returns a list of dynamic members combined with response members from other tasks in the process
            /// </summary>
            /// <param name="filter">relevant filter</param>
            /// <param name="processTasks">Full List of the process's tasks</param>
            /// <returns>A list of dynamic group members</returns>
            public List<GroupMember> DynamicMemberList(string filter, List<Task> processTasks)
            {
                // Extends the dynamic member list with a copy of each of entries 9 to 12 for every
                // user-ranked task. A copy keeps the template's SID, takes the task name and ': '
                // as a prefix to its name, points ReferenceObjectSID at the task, and gets the
                // current list length as its ID, so four copies added to a list of 15 get IDs 15,
                // 16, 17 and 18. The list must contain IDs 9 to 12, since Find returns null
                // otherwise.
                List<GroupMember> response = DynamicMemberList(filter);
                foreach (Task aTask in processTasks)
                {
                    if (aTask.TaskQueueRank == TaskQueueRank.UserRanked)
                    {
                        //EVT-1555 Replace Hard-coding of UR
                        for (int i = 9; i <= 12; i++)
                        {
                            GroupMember groupMember = new GroupMember();
                            //Refer above to ensure IDs will be one more than the biggest value
                            groupMember.SID = response.Find(mf => (mf.ID == i)).SID;
                            groupMember.Name = aTask.Name + ": " + response.Find(mf => (mf.ID == i)).Name;
                            groupMember.ReferenceObjectSID = aTask.SID;
                            groupMember.ID = response.Count;
                            groupMember.ContactType = ContactType.Dynamic;
                            response.Add(groupMember);
                        }
                    }
                }

                //Remove Unused UR fields
                //EVT-1555 Replace Hard-coding of UR
                response.RemoveAll(mf => (mf.ID >= 9 && mf.ID <= 12 && mf.ReferenceObjectSID == string.Empty));

                return response;
            }

            /// <summary>
            /// Fetches one dynamic member type by ID; with no matching row the result is an empty
            /// GroupMember rather than null.
            /// </summary>
            public GroupMember DynamicMemberSelect(int id)
            {
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();

                GroupMember result = new GroupMember();
                string sql = " SELECT DYNA_GUID, DYNA_NAME, DYNA_ID FROM CONTACT_DYNAMIC WHERE DYNA_ID = @id";

                ds.Provider.AddParameter("@id", DbType.Int32, id);

                DataTable dtr = ds.Provider.DataTable(sql);

                List<GroupMember> members = new List<GroupMember>();
                foreach (DataRow r in dtr.Rows)
                {

                    result.SID = ParseGuid(r["DYNA_GUID"]);
                    result.Name = r["DYNA_NAME"].ToString();
                    result.ID = int.Parse(r["DYNA_ID"].ToString());
                    result.ContactType = ContactType.Dynamic;

                }

                return result;
            }

            /// <summary>
            /// Finds all groups a contact belongs to, in layers. First come groups where the
            /// contact is a direct, undeleted user member, each followed by the groups above it
            /// through ExtractGroupsReverse. Then come the dynamic groups whose condition matches
            /// the contact, with their ancestors. Each SID appears once.
            /// </summary>
            public GroupList ListGroupsByMember(string contact_sid)
            {
                string sql = "";
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();
                GroupList returnlist = new GroupList();//EVT-1473

                ds.Provider.AddParameter("@contgu", DbType.Guid, contact_sid);
                ds.Provider.AddParameter("@memtype", DbType.String, ContactType.User.ToString());

                //EVT-722
                sql = @"SELECT  CONTACT_GROUPS.GROUP_GUID,GROUP_NAME,GROUP_ID,GROUP_DESC,GROUP_SQL,""DYNAMIC"" FROM CONTACT_GROUPS " +
                     @"JOIN CONTACT_XREF_GROUPS ON (CONTACT_GROUPS.GROUP_GUID = CONTACT_XREF_GROUPS.GROUP_GUID)" +
                    @"WHERE   MEMBER_GUID = @contgu AND MEMBER_TYPE = @memtype AND CONTACT_GROUPS.DELETED_DATE IS NULL  AND CONTACT_XREF_GROUPS.DELETED_DATE IS NULL";

                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(sql).Rows)
                    {
                        Group group = GetGroupFromDataRow(r);

                        //EVT-1473
                        //Add the Primary group at start
                        if (!returnlist.Exists(gm => gm.SID == group.SID))
                        {
                            // Ancestors are added right after their group, so the order follows
                            // discovery rather than name.
                            returnlist.Add(group);

                            //Now extract parent to root of chain for security, membership and display purposes.
                            this.ExtractGroupsReverse(group, returnlist);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogError(e, sql);
                }

                //EVT-1473 list dynamic groups that the person belongs to. Part B) Set results to return

                foreach (Group gd in this.ListDynamicGroupsByMember(contact_sid))
                {
                    // Dynamic groups already reached as ancestors of a direct group are skipped,
                    // together with their ancestor chain.
                    if (!returnlist.Exists(gm => gm.SID == gd.SID))
                    {
                        returnlist.Add(gd);

                        //Now extract parent to root of chain for security, membership and display purposes.
                        this.ExtractGroupsReverse(gd, returnlist);
                    }
                }
                return returnlist;
            }

            #region Search by name functions
            /// <summary>
            /// Searches for contacts and groups with names containing the specified string
            /// </summary>
            /// <param name="filter">String that contact and group names should contain</param>
            /// <returns>List of GroupMember objects matching the given filter</returns>
            public List<GroupMember> MemberSearch(string filter, int maxrecords)
            {
                // includetypes 3 combines bit 1 (contacts) and bit 2 (groups).
                return this.MemberSearch(filter, maxrecords, 3);
            }
            /// <summary>
            /// Searches for contacts and groups with names containing the specified string
            /// </summary>
            /// <param name="filter">String that contact and group names should contain</param>
            /// <returns>List of GroupMember objects matching the given filter</returns>
            public List<GroupMember> MemberSearch(string filter, int maxrecords, int includetypes)
            {

                // Builds a merged list of contacts and groups according to the includetypes bits,
                // sorts it by ContactType then SortName, and truncates it to maxrecords when that
                // is positive. The contact search already caps contacts at 100 before merging, so
                // a larger maxrecords cannot return more contacts than that.
                List<GroupMember> members = new List<GroupMember>();

                //EVT-515 Implement search?query={term} as filter parameter on Contacts in addition to Name. 
                //Drawback is that since we can't differentiate eachother where fields are shared GUI lacks info (i.e. Name, email, username)

                if ((includetypes & 0x01) > 0)
                {
                    // Contacts come from ContactService.SearchByName sorted by Name, first 100
                    // only; each is copied into a User-typed GroupMember with the Contact
                    // attached.
                    List<Contact> contacts = new Contact.ContactService(_token).SearchByName(filter, "Name", 0, 100);
                    foreach (Contact c in contacts)
                    {
                        GroupMember gm = new GroupMember();
                        gm.SID = c.SID;
                        gm.Name = c.Name;
                        gm.ID = c.ID;
                        gm.ContactType = ContactType.User;
                        gm.Contact = c;
                        members.Add(gm);
                    }
                }

                // Groups are matched through SearchByName, which uses the filter as a raw LIKE
                // pattern, so wildcards in the filter decide whether partial group names match.
                if ((includetypes & 0x02) > 0)
                {
                    //EVT-1968 - searching groups here
                    List<Group> groups = SearchByName(filter);
                    foreach (Group g in groups)
                    {
                        GroupMember gm = new GroupMember();
                        gm.SID = g.SID;
                        gm.ID = g.ID;
                        gm.Name = g.Name;
                        gm.ContactType = ContactType.Group;
                        members.Add(gm);
                    }
                }

                // Sorting on ContactType first keeps each type together, in the enum's order, and
                // SortName orders names within each type.
                DynamicComparer<GroupMember> gsorter = new DynamicComparer<GroupMember>("ContactType,SortName");
                members.Sort(gsorter.Compare);

                // With 150 sorted members and maxrecords 50, the first 50 are returned in a new
                // list; a maxrecords of 0 or -1 returns all of them.
                if (maxrecords > 0 && members.Count > maxrecords)
                {
                    List<GroupMember> limitedMembers = new List<GroupMember>();
                    limitedMembers.AddRange(members.GetRange(0, maxrecords));
                    return limitedMembers;
                }

                return members;

            }

            public int MemberSearchCnt(string filter, int includetypes)
            {
                //EVT-515 Implement search?query={term} as filter parameter on Contacts in addition to Name. 
                //Drawback is that since we can't differentiate eachother where fields are shared GUI lacks info (i.e. Name, email, username)
                List<GroupMember> members = new List<GroupMember>();
                // Counts matching members. QueryGenerator builds one count statement per selected
                // type (bit 1 contacts, 2 groups, 4 roles), joins them as a union aliased members,
                // and the query sums its COUNT column. includetypes 5 therefore counts contacts
                // and roles but not groups. The name filter is wrapped as %filter% with its case
                // unchanged.
                QueryGenerator q = new QueryGenerator(_token, true);
                List<Filter> where = new List<Filter>();

                where.Add(new Filter()
                {
                    Field = "Name",
                    Data = new FilterData() { Comparison = "like", Value = "%" + filter + "%" },
                    Conjunction = "where"
                });

                //Count
                if ((includetypes & 0x01) == 0x01)
                {
                    q.CreateCountStatement("GroupMember", "Contact", where, false, true);
                }

                if ((includetypes & 0x02) == 0x02)
                {
                    q.CreateCountStatement("GroupMember", "Group", where, false, true);
                }

                if ((includetypes & 0x04) == 0x04)
                {
                    q.CreateCountStatement("GroupMember", "Role", where, false, true);
                }


                q.UnionStatements("members");
                return int.Parse(q.Provider.GetSingleItem("select sum(members.COUNT) from " + q.Statement));
            }

            public int NonMemberSearchCnt(string group_id, string filter, int includetypes)
            {
                //EVT-515 Implement search?query={term} as filter parameter on Contacts in addition to Name. 
                //Drawback is that since we can't differentiate eachother where fields are shared GUI lacks info (i.e. Name, email, username)
                List<GroupMember> members = new List<GroupMember>();
                // Same count as MemberSearchCnt, but SIDs that already have rows in
                // CONTACT_XREF_GROUPS for the group are excluded. The subquery refers to
                // @group_guid, which is added to the provider only after the statements are built
                // and before the query runs.
                QueryGenerator q = new QueryGenerator(_token, true);
                List<Filter> where = new List<Filter>();

                where.Add(new Filter()
                {
                    Field = "Name",
                    Data = new FilterData() { Comparison = "like", Value = "%" + filter + "%" },
                    Conjunction = "where"
                });


                //EVT-323
                where.Add(new Filter()
                {
                    Field = "sid",
                    Data = new FilterData() { Comparison = "not in", Value = "(select member_guid from contact_xref_groups where group_guid = @group_guid)" },
                    Conjunction = "and"
                });

                //Count
                if ((includetypes & 0x01) == 0x01)
                {
                    q.CreateCountStatement("GroupMember", "Contact", where, false, true);
                }

                if ((includetypes & 0x02) == 0x02)
                {
                    q.CreateCountStatement("GroupMember", "Group", where, false, true);
                }

                if ((includetypes & 0x04) == 0x04)
                {
                    q.CreateCountStatement("GroupMember", "Role", where, false, true);
                }


                q.UnionStatements("members");
                q.Provider.AddParameter("@group_guid", DbType.Guid, group_id);
                return int.Parse(q.Provider.GetSingleItem("select sum(members.COUNT) from " + q.Statement));
            }

            public List<GroupMember> MemberSearch(string filter, int page, int count, int includetypes, string dir)
            {
                // Paged search over contacts, groups and roles chosen by the includetypes bits,
                // combined as a union and sorted by Name in direction dir, or Asc when dir is
                // empty. The search text is lowercased with spaces turned into %, so 'ann lee'
                // becomes '%ann%lee%' and matches 'Ann Marie Lee'. Paging uses FirstResult = page
                // * count and MaxResult = count, so page is zero-based.
                List<GroupMember> members = new List<GroupMember>();
                QueryGenerator q = new QueryGenerator(_token, true);
                List<Filter> where = new List<Filter>();

                //EVT-515 Implement search?query={term} as filter parameter on Contacts in addition to Name. 
                //Drawback is that since we can't differentiate eachother where fields are shared GUI lacks info (i.e. Name, email, username)

                //EVT-3149 Add search to access control list
                where.Add(new Filter()
                {
                    Field = "NameSearch",
                    Data = new FilterData() { Comparison = "like", Value = "%" + filter.ToLowerInvariant().Replace(" ", "%") + "%" },
                    Conjunction = "where"
                });

                if ((includetypes & 0x01) == 0x01)
                {
                    q.CreateSelectStatement("GroupMember", "Contact", where, false, true);
                }
                where[0].Mapping = null;
                // The shared filter's Mapping is reset to null before each further type is added,
                // so no Mapping from the previous type's statement carries over.
                if ((includetypes & 0x02) == 0x02)
                {
                    q.CreateSelectStatement("GroupMember", "Group", where, false, true);
                }
                where[0].Mapping = null;
                if ((includetypes & 0x04) == 0x04)
                {
                    q.CreateSelectStatement("GroupMember", "Role", where, false, true);
                }

                q.UnionStatements("members");
                q.AppendSort("GroupMember", "Name", dir.Length > 0 ? dir : "Asc", true);
                q.Provider.MaxResult = count;
                q.Provider.FirstResult = page * count;

                DataTable dt = q.ExecuteQuery(QueryReturnType.DataTable,"SELECT members.* from " + q.Statement) as DataTable;

                foreach (DataRow r in dt.Rows)
                {
                    GroupMember gm = GetGroupMemberFromDataRow(r);
                    members.Add(gm);
                }

                return members;

            }

            public List<GroupMember> NonMemberSearch(string group_id, string filter, int page, int count, int includetypes, string sort, string dir)
            {
                // Works like the paged MemberSearch, but a 'not in' subquery on @group_guid
                // excludes the group's current members, and both the sort field and the direction
                // come from the caller.
                List<GroupMember> members = new List<GroupMember>();
                QueryGenerator q = new QueryGenerator(_token, true);
                List<Filter> where = new List<Filter>();

                //EVT-515 Implement search?query={term} as filter parameter on Contacts in addition to Name. 
                //Drawback is that since we can't differentiate eachother where fields are shared GUI lacks info (i.e. Name, email, username)

                where.Add(new Filter()
                {
                    Field = "NameSearch",
                    Data = new FilterData() { Comparison = "like", Value = "%" + filter.ToLowerInvariant().Replace(" ", "%") + "%" },
                    Conjunction = "where"
                });
                // EVT-323, as in NonMemberSearchCnt: leave out the group's members
                where.Add(new Filter() { Field = "sid", Data = new FilterData() { Comparison = "not in", Value = "(select member_guid from contact_xref_groups where group_guid = @group_guid)" }, Conjunction = "and" });

                if ((includetypes & 0x01) == 0x01)
                {
                    q.CreateSelectStatement("GroupMember", "Contact", where, false, true);
                }
                where.ForEach(w => w.Mapping = null);
                // Both filters are reset here, where the paged MemberSearch resets only its single
                // filter.
                if ((includetypes & 0x02) == 0x02)
                {
                    q.CreateSelectStatement("GroupMember", "Group", where, false, true);
                }
                where.ForEach(w => w.Mapping = null);
                if ((includetypes & 0x04) == 0x04)
                {
                    q.CreateSelectStatement("GroupMember", "Role", where, false, true);
                }

                q.UnionStatements("members");
                // The parameter is added after the union is built and before ExecuteQuery, which
                // is when the subquery needs it.
                q.Provider.AddParameter("@group_guid", DbType.Guid, group_id);
                q.Provider.MaxResult = count;
                q.Provider.FirstResult = page * count;

                q.AppendSort("GroupMember", sort, dir, true);

                DataTable dt = q.ExecuteQuery(QueryReturnType.DataTable,"SELECT members.* from " + q.Statement) as DataTable;

                foreach (DataRow r in dt.Rows)
                {
                    GroupMember gm = GetGroupMemberFromDataRow(r);
                    members.Add(gm);
                }

                return members;

            }

            /// <summary>
            /// Returns those SIDs of the given list that belong to existing users or groups.
            /// </summary>
            /// <param name="memberSIDs"></param>
            /// <returns></returns>
            public List<string> ValidUserOrGroupSids(string[] memberSIDs)
            {
                // Keeps only the SIDs that name an undeleted contact or group. The SIDs are quoted
                // with single quotes doubled, joined by commas and passed through
                // FormatGuidString, then used in two IN lists joined by UNION. A SID repeated in
                // the input therefore comes back once, and the input order is not kept.
                string sql = "";
                string sidconds = string.Empty;

                List<string> returnvals = new List<string>();

                for (int i = 0; i < memberSIDs.Length; i++)
                {
                    sidconds += "'" + memberSIDs[i]?.Replace("'", "''") + "'";
                    if (i < memberSIDs.Length - 1)
                        sidconds += ",";
                }

                DataService ds = new DataService(_token);
                sidconds = FormatGuidString(sidconds, ds.Provider.Name);
                sql = "select contact_guid sid from contact where contact_guid in (" + sidconds + ") and deleted_date is null union ";
                sql += "select group_guid sid from contact_groups where group_guid in (" + sidconds + ")  and deleted_date is null";

                foreach (DataRow r in ds.Provider.DataTable(sql).Rows)
                {
                    returnvals.Add(ParseGuid(r["sid"]));
                }

                return returnvals;
            }
            /// <summary>
            /// Detailed search from a list of SIDs
            /// </summary>
            /// <param name="memberSIDs"></param>
            /// <returns></returns>
            public List<GroupMember> MemberListBySIDs(string[] memberSIDs, int includetypes)
            {
                // Loads full member rows for a list of SIDs across the types chosen by
                // includetypes, sorted by name ascending, with no paging. The SIDs are joined with
                // the text ',' between them, so a and b give the filter value a','b for the 'in'
                // comparison.
                List<GroupMember> members = new List<GroupMember>();
                QueryGenerator q = new QueryGenerator(_token, true);
                List<Filter> where = new List<Filter>();

                //EVT-515 Implement search?query={term} as filter parameter on Contacts in addition to Name. 
                //Drawback is that since we can't differentiate eachother where fields are shared GUI lacks info (i.e. Name, email, username)

                where.Add(new Filter()
                {
                    Field = "SID",
                    Data = new FilterData() { Comparison = "in", Value = string.Join("','", memberSIDs) },
                    Conjunction = "where"
                });

                if ((includetypes & 0x01) == 0x01)
                {
                    q.CreateSelectStatement("GroupMember", "Contact", where, false, true);
                }
                where[0].Mapping = null;
                if ((includetypes & 0x02) == 0x02)
                {
                    q.CreateSelectStatement("GroupMember", "Group", where, false, true);
                }
                where[0].Mapping = null;
                if ((includetypes & 0x04) == 0x04)
                {
                    q.CreateSelectStatement("GroupMember", "Role", where, false, true);
                }

                q.UnionStatements("members");
                //EVT-1312 Default alphanumeric sorting
                q.AppendSort("GroupMember", "Name", "Asc", true);

                DataTable dt = q.Provider.DataTable("SELECT members.* from " + q.Statement);

                foreach (DataRow r in dt.Rows)
                {
                    GroupMember gm = GetGroupMemberFromDataRow(r);
                    members.Add(gm);
                }

                return members;

            }
           
            public List<GroupMember> MemberSearch(String filter)
            {
                // A maxrecords of -1 disables truncation, and includetypes defaults to 3.
                return this.MemberSearch(filter, -1);
            }
            #endregion

            #region Add/Remove Members

            /// <summary>
            /// Adds members to a group in two passes. First, for each non-dynamic group being
            /// added, its nested groups are collected; if the target group is among them, the whole
            /// call returns 0 and writes nothing, so adding B to A fails when B already contains A
            /// at any depth. Second, each member is inserted into CONTACT_XREF_GROUPS, or its
            /// existing row is revived. The return value is the row count of the last statement
            /// only.
            /// </summary>
            public object AddMembers(List<GroupMember> members, string group_id)
            {
                int rc = 0;

                Role.RoleService rs = new Role.RoleService(_token);

                foreach (GroupMember m in members)
                {
                    //EVT-1320
                    if (m.ContactType == ContactType.Group)
                    {
                        // Each group being added must exist, as Select(...)[0] throws for an
                        // unknown SID; dynamic groups skip the nesting check.
                        Group dynaCheck = Select(m.SID)[0];
                        if (dynaCheck.Dynamic != YesNo.Yes) //EVT-1345
                        {
                            //Check for infinite recursion problems if adding a member that's a parent of the group
                            List<GroupMember> submembers = new List<GroupMember>();
                            this.ExtractGroups(m, submembers);
                            if (submembers.Exists(sg => sg.SID != null && sg.SID.Equals(group_id, StringComparison.InvariantCultureIgnoreCase)))
                                return 0;
                        }
                    }
                }


                //Reenable/Update if group already exists. Prevents Orphan
                string sql1 = "";
                DataService ds1 = new DataService(_token);
                // One parameter set is reused for every statement in the loop; member SIDs are
                // written into the SQL text through FormatGuidString instead.
                ds1.Provider.DisposeParameters = false;

                ds1.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                ds1.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
                ds1.Provider.AddParameter("@group_guid", DbType.Guid, group_id);

                string strprov = ds1.Provider.Name;

                foreach (GroupMember m in members)
                {
                    // The existence check has no DELETED_DATE filter, so a soft-deleted membership
                    // counts as existing and is revived by the UPDATE branch rather than
                    // duplicated.
                    string sql = "SELECT count(*) FROM CONTACT_XREF_GROUPS WHERE GROUP_GUID = " + this.FormatGuidString(group_id, strprov) +
                        " AND MEMBER_GUID = " + this.FormatGuidString(m.SID, strprov);

                    // A member whose SID text equals group_id (compared case-sensitively) never
                    // gets an insert; it falls to the update branch, which matches no row unless
                    // one already exists.
                    if (Convert.ToInt32(ds1.Provider.GetSingleItem(sql)) == 0 && m.SID != group_id)
                    {

                        // MEMBER_TYPE is written as the ContactType name, the text
                        // GetGroupMemberFromDataRow later parses.
                        sql = @"INSERT INTO CONTACT_XREF_GROUPS (MEMBER_GUID, MEMBER_TYPE, GROUP_GUID, CREATED_DATE, CREATED_BY) VALUES (" +
                                this.FormatGuidString(m.SID, strprov) +
                                ",'" + m.ContactType.ToString() + "',@group_guid" +
                                @", @created_date, @created_by)";

                        try
                        {
                            rc = ds1.Provider.ExecuteNonQuery(sql);
                        }
                        catch (Exception e)
                        {
                            LogError(e, sql);
                            //EVT-1555 Interfering with Task assignments. Added for EVT-1999
                            rc = 0;//Try Next member
                        }
                    }
                    else
                    {
                        string sql2 = @"UPDATE CONTACT_XREF_GROUPS " +
                                    @"SET DELETED_DATE = NULL, DELETED_BY = NULL, MODIFIED_DATE = @created_date, MODIFIED_BY = @created_by " +
                                    @" WHERE GROUP_GUID = @group_guid AND MEMBER_GUID =  " +
                                    this.FormatGuidString(m.SID, strprov);

                        //Already Exists. Update Present.	
                        try
                        {
                            rc = ds1.Provider.ExecuteNonQuery(sql2);
                        }
                        catch (Exception e)
                        {
                            LogError(e, sql2);
                            //EVT-1555 Interfering with Task assignments. Added for EVT-1999
                            rc = 0;//Try Next member
                        }
                    }
                }

                return rc;
            }


            /// <summary>
            /// Soft-removes each member by stamping DELETED_DATE/BY on its CONTACT_XREF_GROUPS row,
            /// which AddMembers can later revive. Failures are logged and the loop continues. The
            /// return is the row count of the last member's update, so 0 can mean the last member
            /// was not in the group.
            /// </summary>
            public object RemoveMembers(List<GroupMember> members, string group_id)
            {
                string sql = string.Empty;

                DataService ds = new DataService(_token);

                ds.Provider.DisposeParameters = false;

                ds.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);
                ds.Provider.AddParameter("@group_guid", DbType.Guid, group_id);

                int rc = 0;

                string strprov = ds.Provider.Name;

                foreach (GroupMember m in members)
                {
                    sql = @"UPDATE CONTACT_XREF_GROUPS SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by " +
                        @" WHERE GROUP_GUID = @group_guid AND MEMBER_GUID =  " +
                        FormatGuidString(m.SID, strprov);

                    try
                    {
                        rc = ds.Provider.ExecuteNonQuery(sql);
                    }
                    catch (Exception e)
                    {
                        LogError(e, sql);
                        rc = 0;
                    }


                }
                return rc;
            }

            
            /// <summary>
            /// Depth-first check of whether a contact is a user member of the group, or of any
            /// group nested inside it at any depth. Direct users are checked before recursing. A
            /// dynamic group is searched through its condition, because MemberList expands it.
            /// Members of other types than User and Group are not expanded.
            /// </summary>
            public bool UserExists(string group_sid, string contact_sid)
            {
                List<GroupMember> gml = this.MemberList(group_sid);
                if (gml.Exists(m => (m.ContactType == ContactType.User && m.SID == contact_sid)))
                {
                    return true;
                }

                bool found = false;
                foreach (GroupMember gm in gml)
                {
                    if (gm.ContactType == ContactType.Group)
                    {
                        found = this.UserExists(gm.SID, contact_sid);
                        if (found)
                        {
                            return found;
                        }
                    }
                }
                return found;
            }

            //EVT-630
            public List<GroupMember> GetGroups(Group group)
            {
                // Collects the group's sub-groups at all depths: each direct group member is
                // added, then ExtractGroups adds its nested groups after it, depth-first.
                List<GroupMember> members = this.MemberList(group.SID);
                List<GroupMember> groups = new List<GroupMember>();

                foreach (GroupMember member in members)
                {
                    if (member.ContactType == ContactType.Group)
                    {
                        groups.Add(member);
                        this.ExtractGroups(member, groups);
                    }
                }

                return groups;
            }




            #endregion

            public int GroupFilterCountList(List<Filter> filters)
            {
                // Counts undeleted groups that match the filters. MapFilters rewrites each
                // filter's field to its column using the GroupMember mappings, and
                // FilterService.SetQuery appends the conditions after the ' AND '. A failure is
                // logged and the count is 0.
                DataService ds = new DataService(_token);
                int result = 0;

                string sql = @"SELECT count(*)                            
                              from contact_groups 
                              WHERE DELETED_DATE IS NULL ";
                if (filters != null && filters.Count > 0)
                {
                    sql += " AND ";
                    FilterService.SetQuery( ref sql, ref ds, MapFilters(filters));
                }
                try
                {
                    result = int.Parse(ds.Provider.GetSingleItem(sql));
                }
                catch (Exception e)
                {
                    LogError(e);
                }

                return result;
            }

            //EVT-1770
            public GenericListContainer GroupDetailSearch(int page, int count, string sort, List<Filter> filterList)
            {

                // Paged group search through QueryGenerator that returns the page together with
                // the total. sort must have the form 'Field Direction': 'Name Desc' splits into
                // field Name and direction Desc, while a sort with no space makes Split(' ')[1]
                // throw. An empty sort uses Name ascending.
                GroupList output = new GroupList();

                QueryGenerator q = new QueryGenerator(_token, true);
                DataService ds = new DataService(_token);
                int totalItemCnt = -1;
                //EVT-1687 - Replaced with filter list for general search
                q.CreateSelectStatement("Group",
                    filterList,
                    new string[] { "SID", "ID", "Name", "Description", "Dynamic", "DynamicSQL", "ModifiedDate", "CreatedDate" }
                );

                if (string.IsNullOrEmpty(sort))
                {
                    q.AppendSort("Group", "Name", "Asc", false);
                }
                else
                {
                    q.AppendSort("Group", sort.Split(' ')[0], sort.Split(' ')[1], false);
                }
                // Parameters must survive the first query, because the count query below reuses
                // the same statement and provider.
                q.Provider.DisposeParameters = false;

                try
                {
                    //EVT-1676
                    q.Provider.MaxResult = count;
                    q.Provider.FirstResult = page * count;

                    DataTable t = q.ExecuteQuery(QueryReturnType.DataTable,q.Statement) as DataTable;

                    // The total is counted only when count is positive; MaxResult and FirstResult
                    // are set to -1 first so the count covers every match. Otherwise TotalItemCnt
                    // stays -1.
                    if (count > 0)
                    {
                        q.Provider.MaxResult = -1;
                        q.Provider.FirstResult = -1;
                        totalItemCnt = q.ExecuteCountQueryFromSelect(q.Statement);
                    }

                    foreach (DataRow r in t.Rows)
                    {
                        Group g = GetGroupFromDataRow(r);

                        output.Add(g);
                    }
                }

                catch (Exception e)
                {
                    LogError(e);
                }

                return new GenericListContainer() { Items = output, TotalItemCnt = totalItemCnt };
            }

            /// <summary>
            /// Rewrites the caller's filters in place and returns the same list. Fields with a
            /// GroupMember mapping get the column name and value type, and a 'bit' type switches
            /// the comparison to bitand. Unmapped fields are left as given.
            /// </summary>
            private static List<Filter> MapFilters(List<Filter> filterList)
            {
                filterList.ForEach(delegate (Filter f)
                {
                    FieldMapping m = FieldMapper.GetMatch("GroupMember", f.Field);

                    if (!(m == null))
                    {
                        f.Field = m.ColumnName;
                        f.Data.Type = m.ValType;

                        if (f.Data.Type == "bit")
                        {
                            f.Data.Comparison = "bitand";
                        }
                    }
                });

                return filterList;
            }

            /// <summary>
            /// Accepts one or more comma-separated identifiers made of letters, digits, underscores
            /// and dots, not starting with a digit, each optionally followed by ASC or DESC in any
            /// case. 'MEMBER_NAME DESC, MEMBER_ID' passes, while text with quotes, parentheses or
            /// semicolons fails, and callers then skip ORDER BY or use a default.
            /// </summary>
            private static bool IsSafeSort(string sort)
            {
                return !string.IsNullOrEmpty(sort)
                    && Regex.IsMatch(sort, @"^\s*[A-Za-z_][A-Za-z0-9_\.]*(\s+(ASC|DESC))?(\s*,\s*[A-Za-z_][A-Za-z0-9_\.]*(\s+(ASC|DESC))?)*\s*$", RegexOptions.IgnoreCase);
            }

            public List<GroupMember> GetIndividuals(Group group)
            {
                // Flattens the group's direct members into individual users, expanding nested
                // groups.
                List<GroupMember> members = this.MemberList(group.SID);
                return GetIndividuals(members);
            }

            public List<GroupMember> GetIndividuals(List<GroupMember> members)
            {
                return this.GetIndividuals(members, null, -1);
            }

            //Search User/Aggregate List EVT-3111
            public List<GroupMember> GetIndividuals(List<GroupMember> members, string search, int limit)
            {

                // Flattens members into distinct users: users are kept once by case-insensitive
                // SID, and any other member type is handed to ExtractIndividuals for expansion. A
                // limit of -1 means no cap; otherwise the list stops growing at limit entries.
                // search applies only to members fetched from groups, not to users given directly.
                List<GroupMember> extractedMembers = new List<GroupMember>();

                foreach (GroupMember member in members)
                {
                    //EVT-324
                    if (member.ContactType == ContactType.User 
                        && !extractedMembers.Exists(ms => ms.SID.Equals(member.SID, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        if (limit == -1 || extractedMembers.Count < limit) //EVT-2371
                            extractedMembers.Add(member);
                    }
                    else if (member.ContactType != ContactType.User)
                    {
                        this.ExtractIndividuals(member, extractedMembers, search, limit);
                    }
                }

                return extractedMembers;
            }

            /// <summary>
            /// Only group members are expanded; for any other non-user type the member list stays
            /// empty and nothing is added. MemberList is asked for at most the remaining room: with
            /// limit 10 and 4 users collected, newLimit is 6. Nested groups are recursed into with
            /// the same search and the overall limit.
            /// </summary>
            private void ExtractIndividuals(GroupMember member, List<GroupMember> list, string search, int limit)
            {
                List<GroupMember> members = new List<GroupMember>();

                if (member.ContactType == ContactType.Group)
                {
                    if (limit == -1 || list.Count < limit) //EVT-2371
                    {

                        int newLimit = limit;

                        if (newLimit != -1)
                            newLimit -= list.Count;

                        members = this.MemberList(member.SID, search, newLimit);
                    }
                }

                foreach (GroupMember gm in members)
                {
                    //EVT-324
                    if (gm.ContactType == ContactType.User
                        && !list.Exists(ms => ms.SID.Equals(gm.SID, StringComparison.InvariantCultureIgnoreCase)))
                    {

                        if (limit == -1 || list.Count < limit)
                        {
                            // Each user takes the Ordinal of the group it was listed under.
                            gm.Ordinal = member.Ordinal;
                            list.Add(gm);
                        }
                    }
                    else if (gm.ContactType != ContactType.User)
                    {
                        this.ExtractIndividuals(gm, list, search, limit);
                    }
                }
            }

            #region Related information

            /// <summary>
            /// Returns a list of processes that the group is associated with
            /// </summary>
            /// <param name="group_sid">the SID of the group to select</param>
            /// <returns>List of Process objects</returns>
            public ProcessList ListProcessAssociation(string group_sid)
            {
                // Names the processes where the group is a recipient of an undeleted task, sorted
                // by process name. Only Process.Name is filled, and a process appears once per
                // matching recipient row, so names can repeat. Errors propagate.
                ProcessList lp = new ProcessList();

                DataService ds = new DataService(_token);

                try
                {
                    string sql = @"select process.process_name, process_task.task_name, contact_groups.group_name
                               from process join process_task on process.process_guid = process_task.process_guid
                               join process_task_recipient on process_task.process_task_guid = process_task_recipient.process_task_guid
                               join contact_groups  on process_task_recipient.recip_guid = contact_groups.group_guid
                               where process_task.deleted_date is null
                               and process_task_recipient.deleted_date is null
                               and process.deleted_date is null
                               and process_task_recipient.recip_guid = @recipGUID 
                               order by process.process_name asc ";
                    ds.Provider.AddParameter("@recipGUID", DbType.Guid, group_sid);

                    foreach (DataRow r in ds.Provider.DataTable(sql).Rows)
                    {
                        Process p = new Process();

                        p.Name = r["process_name"].ToString();

                        lp.Add(p);
                    }
                }

                catch (Exception e)
                {
                    throw e;
                }
                return lp;
            }

            /// <summary>
            /// Returns a list of roles that the group is associated with
            /// </summary>
            /// <param name="group_sid">the SID of the group to select</param>
            /// <returns>List of Role objects</returns>
            public RoleList ListRoleAssociation(string group_sid)
            {
                // Lists the group's role assignments from vw_rolemembers. Each entry carries the
                // role name and an OwnerType taken from scope_object (CATEGORY, PROCESS or SYSTEM,
                // matched ignoring case); other scope values leave OwnerType at its default.
                // Errors propagate.
                RoleList lp = new RoleList();

                DataService ds = new DataService(_token);

                try
                {
                    string sql = @"select vw_rolemembers.scope_object, contact_groups.group_name, role.role_name
                                from vw_rolemembers join contact_groups on vw_rolemembers.member_guid = contact_groups.group_guid
                                join role on role.role_guid = vw_rolemembers.role_guid
                                where member_guid = @memGUID ";
                    ds.Provider.AddParameter("@memGUID", DbType.Guid, group_sid);
                    foreach (DataRow r in ds.Provider.DataTable(sql).Rows)
                    {
                        Role role = new Role();

                        role.Name = r["role_name"].ToString();

                        switch (r["scope_object"].ToString().ToUpper())
                        {
                            case "CATEGORY":
                                role.OwnerType = ObjectType.Category;
                                break;
                            case "PROCESS":
                                role.OwnerType = ObjectType.Process;
                                break;
                            case "SYSTEM":
                                role.OwnerType = ObjectType.System;
                                break;
                        }
                        lp.Add(role);
                    }
                }

                catch (Exception e)
                {
                    throw e;
                }
                return lp;

            }


            #endregion

            /// <summary>
            /// Adds every group nested under member to list, depth-first. Each added group takes
            /// its parent's Ordinal, so the top member's Ordinal spreads down the whole subtree.
            /// list.Contains, which relies on GroupMember's equality, decides whether a group is
            /// already present and skipped.
            /// </summary>
            private void ExtractGroups(GroupMember member, List<GroupMember> list)
            {
                //Original Parent-Child Methodology
                List<GroupMember> members = new List<GroupMember>();

                foreach (GroupMember gm in this.MemberList(member.SID))
                {
                    if (gm.ContactType == ContactType.Group && !list.Contains(gm))
                    {
                        gm.Ordinal = member.Ordinal;
                        list.Add(gm);
                        this.ExtractGroups(gm, list);
                    }
                }
            }

            //EVT-1473
            public void ExtractGroupsOnly(GroupMember member, List<GroupMember> list)
            {
                //Original Parent-Child Methodology
                List<GroupMember> members = new List<GroupMember>();

                // Walks sub-groups through GetSubGroups, which reads only rows flagged DYNAMIC =
                // 'No', and adds them depth-first; unlike ExtractGroups, it leaves Ordinal
                // unchanged.
                foreach (GroupMember gm in this.GetSubGroups(member.SID, ContactType.Group))
                {
                    if (!list.Contains(gm))
                    {
                        list.Add(gm);
                        this.ExtractGroupsOnly(gm, list);
                    }
                }
            }

            /// <summary>
            /// Maps a CONTACT_GROUPS-shaped row: GROUP_GUID, GROUP_NAME, GROUP_ID, GROUP_DESC,
            /// DYNAMIC and GROUP_SQL are required. CREATED_DATE and MODIFIED_DATE are read only
            /// when the query selected them and they are not null. The service's token is copied so
            /// ObjectPermissions works on the result.
            /// </summary>
            private Group GetGroupFromDataRow(DataRow r)
            {
                Group group = new Group();

                group.SID = ParseGuid(r["GROUP_GUID"]);
                group.Name = r["GROUP_NAME"].ToString();
                group.ID = int.Parse(r["GROUP_ID"].ToString());
                group.Description = r["GROUP_DESC"].ToString();
                //EVT-371 Enable non-dynamic groups
                group.Dynamic = r["DYNAMIC"] != DBNull.Value ? (YesNo)(Enum.Parse(typeof(YesNo), r["DYNAMIC"].ToString())) : YesNo.No;
                // A DBNull DYNAMIC means a static group (No); any other value must be the text
                // 'Yes' or 'No' for Enum.Parse to succeed.
                group.DynamicSQL = r["GROUP_SQL"].ToString();
                group.HistoryName = group.Name;
                group._token = this._token;
                if (r.Table.Columns.Contains("CREATED_DATE") && r["CREATED_DATE"] != DBNull.Value)
                {
                    group.CreatedDate = (DateTime)r["CREATED_DATE"];
                }
                if (r.Table.Columns.Contains("MODIFIED_DATE") && r["MODIFIED_DATE"] != DBNull.Value)
                {
                    group.ModifiedDate = (DateTime)r["MODIFIED_DATE"];
                }

                return group;
            }


            /// <summary>
            /// Maps a member row: MEMBER_GUID, MEMBER_NAME, MEMBER_ID and MEMBER_TYPE are required,
            /// and MEMBER_TYPE must be a ContactType name such as User or Group. A Contact is
            /// attached only when the row has a non-null EMAIL column, which the VW_GROUPMEMBERS
            /// and VW_CONTACTS member queries here select; USER_NAME must then be present too,
            /// while NT_ID is optional.
            /// </summary>
            private GroupMember GetGroupMemberFromDataRow(DataRow r)
            {
                GroupMember gm = new GroupMember();

                gm.SID = ParseGuid(r["MEMBER_GUID"]);
                gm.Name = r["MEMBER_NAME"].ToString();
                gm.ID = int.Parse(r["MEMBER_ID"].ToString());
                gm.ContactType = (ContactType)(Enum.Parse(typeof(ContactType), r["MEMBER_TYPE"].ToString()));

                if (r.Table.Columns.Contains("EMAIL") && r["EMAIL"] != DBNull.Value)
                {
                    Contact contact = new Contact();
                    contact.SID = gm.SID;
                    contact.Name = gm.Name;
                    contact.UserName = r["USER_NAME"].ToString();
                    contact.Email = r["EMAIL"].ToString();
                    contact.NetworkID = r.Table.Columns.Contains("NT_ID") ? r["NT_ID"].ToString() : String.Empty;
                    gm.Contact = contact;
                }

                return gm;
            }


        }
    }
}
