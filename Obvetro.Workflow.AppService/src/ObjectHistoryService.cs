/*
 * Records and reads audit history for objects, and keeps a per-user list of recently acted-on
 * objects. LogHistory writes to object_history only when the audit_object_hitory app setting is
 * "true". The Get methods build parameterized queries on the V_OBJECT_ACTIVITY and
 * V_OBJECT_HISTORY views, adding a filter only for arguments that are not empty or
 * DateTime.MinValue, and turn rows into ObjectHistory items through GetObjectHistoryFromDataRow.
 * The recent-activity methods read and write the USER_RECENT_ACTIVITY table and share an
 * AppDomain-wide cache of lists, keyed first by data id and then by user sid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Configuration;

using Obvetro.Common;
using Obvetro.DataService;
using static Obvetro.Workflow.AppService.Task;
using Obvetro.Workflow.AppService.FormBuilder;
using System.Reflection;
using static Obvetro.Workflow.AppService.Process;


namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Container Class for Audit History services
    /// </summary>
    /// <history>
    /// Added Sort functionality for returned values
    /// </history>
    public class ObjectHistoryService : BaseService
    {
        /// <summary>
        /// The token given to the base is read back as _token, which supplies the data service
        /// connection, the current user id and the data id that keys the caches.
        /// </summary>
        public ObjectHistoryService(Token t) : base(t){}

        /// <summary>
        /// Records an event with respect to an object in the system
        /// to the object_history table
        /// </summary>
        /// <param name="o">The object that is being recorded in history. Instance, Process, Task, Form, Group, etc. </param>
        /// <param name="action">The action performed on the object being logged, Add, Edit, View, Delete</param>
        public void LogHistory(BaseObject o, ObjectHistoryAction action)
        {
            // Uses the object's runtime type, so a subclass is logged under its own type name
            // rather than BaseObject.
            LogHistory(o.GetType(), o.SID, o.HistoryName, action);
        }

        public void LogHistory(Type t, string sid, string historyName, ObjectHistoryAction action)
        {

            // Auditing is off unless the setting is exactly the string "true"; a missing key or
            // any other value skips all work without error.
            if (ConfigurationManager.AppSettings["audit_object_hitory"] == "true") 
            {
                DataService s = new DataService(_token);
                DataTable d = new DataTable();
                string qry;
                bool saveFlag = true;
                ObjectHistoryList checkHistory = new ObjectHistoryList();
                if (action == ObjectHistoryAction.View)
                {

                    // A View is dropped when the same object already has a View row newer than one
                    // minute ago in UTC. For example, views at 10:00:00 and 10:00:40 store one
                    // row, and a third at 10:01:30 stores another, since the only stored row is
                    // then older than 10:00:30.
                    qry = "select count(*) from object_history where object_sid = @object_id and action_date > @one_minute_ago and action = 'View'";
                    s.Provider.AddParameter("@one_minute_ago", DbType.DateTime, DateTime.UtcNow.AddMinutes(-1));
                    s.Provider.AddParameter("@object_id", DbType.Guid, sid);
                    int count = 0; 
                    try
                    {
                        // If the count query or the parse fails, the error is logged and count
                        // stays 0, so the view is still recorded.
                        count = Int32.Parse(s.Provider.GetSingleItem(qry));

                    }
                    catch (Exception e)
                    {
                        LogError(e, qry);
                    }
                    if (count > 0)
                    {
                        saveFlag = false;
                    }
                }

                //do not track system process

                if (_token.UserID == Token.SecurityService.SystemToken(_token.DataID).UserID)
                {
                    // Any action done under the system token of this data id is never written,
                    // whatever its kind.
                    saveFlag = false;
                }

                if (saveFlag)
                {

                    qry = "insert into object_history (OBJECT_SID, OBJECT_TYPE, OBJECT_NAME, ACTION, ACTION_DATE, CONTACT_SID,ACTIVE) values(@OBJECT_SID, @OBJECT_TYPE, @OBJECT_NAME, @ACTION, @ACTION_DATE, @CONTACT_SID, 1)";


                    s.Provider.AddParameter("@OBJECT_SID", DbType.Guid, sid);
                    // Type.ToString gives the namespace-qualified type name, the same form the
                    // readers below compare OBJECT_TYPE against.
                    s.Provider.AddParameter("@OBJECT_TYPE", DbType.String, t.ToString());
                    // Names longer than 255 characters are stored as their first 250 characters.
                    s.Provider.AddParameter("@OBJECT_NAME", DbType.String, historyName.Length > 255 ? historyName.Substring(0,250) : historyName);
                    s.Provider.AddParameter("@ACTION", DbType.String, action.ToString());
                    // Stored in UTC, the same clock the one-minute View window above is measured
                    // on.
                    s.Provider.AddParameter("@ACTION_DATE", DbType.DateTime, DateTime.UtcNow);
                    s.Provider.AddParameter("@CONTACT_SID", DbType.Guid, _token.UserID);
                    try
                    {
                        s.Provider.ExecuteNonQuery(qry);
                        //update flag for deleted items to show that deleted items are not active
                        if (action == ObjectHistoryAction.Delete)
                        {
                            s.Provider.AddParameter("@OBJECT_SID", DbType.Guid, sid);
                            // After a Delete, every row for this object, including the one just
                            // inserted, gets ACTIVE = 0, so its whole history is marked inactive.
                            s.Provider.ExecuteNonQuery("update object_history set active = 0 where object_sid = @OBJECT_SID");
                        }

                    }
                    catch (Exception e)
                    {
                        // Insert or update failures are logged and swallowed; the caller gets no
                        // signal that nothing was stored.
                        LogError(e, qry);
                    }
                }
            }

        }

        public ObjectHistoryList GetTopLevelObjectActivity(string ContactSID, string Keywords, DateTime StartRange, int maxResults)
        {
            // One contact's activity on forms, processes, contact profiles, groups and instances,
            // through the multi-type overload, which builds an IN list for these five types.
            Type[] objectTypes = { typeof(Form), typeof(Process), typeof(ContactProfile),typeof(Group), typeof(Instance) };
            return GetObjectActivity(objectTypes, ContactSID, Keywords, StartRange, maxResults);
        }   


        /// <summary>
        /// Retrieving the actions performed on objects of a certain type. 
        /// </summary>
        public ObjectHistoryList GetObjectActivity(Type ObjectType, string ContactSID, DateTime StartRange, int maxResults)
        {
            Type[] objectTypes = { ObjectType};
            // An empty keyword string means no name filter in the overload below.
            return GetObjectActivity(objectTypes, ContactSID, string.Empty, StartRange, maxResults);
        }   



        /// <summary>
        /// Always filters by contact. A single type uses an equality test, several types use an IN
        /// list of numbered parameters, and an empty array adds no type filter at all.
        /// </summary>
        public ObjectHistoryList GetObjectActivity(Type[] ObjectTypes, string ContactSID, string Keywords, DateTime StartRange, int maxResults)
        {
            DataService s = new DataService(_token);
            DataTable d = new DataTable();
            ObjectHistoryList o = new ObjectHistoryList();
            string qry = "select OBJECT_SID, OBJECT_TYPE,OBJECT_NAME, ACTION, ACTION_DATE, CONTACT_SID,CONTACT_NAME FROM V_OBJECT_ACTIVITY WHERE contact_sid = @CONTACT_SID";
            s.Provider.AddParameter("@CONTACT_SID", DbType.Guid, ContactSID);

            if (ObjectTypes.Length > 0)
            {
                if (ObjectTypes.Length == 1)
                {
                    qry += " and object_type = @OBJECT_TYPE";
                    s.Provider.AddParameter("@OBJECT_TYPE", DbType.String, ObjectTypes[0].ToString());
                }
                else
                {
                    string typeParams = string.Empty;
                    int typeIndex = 0;
                    foreach (Type t in ObjectTypes)
                    {
                        // Each type gets its own numbered parameter; three types give
                        // "@OBJECT_TYPE0,@OBJECT_TYPE1,@OBJECT_TYPE2," and the trailing comma is
                        // cut off below.
                        typeParams += "@OBJECT_TYPE" + typeIndex + ",";
                        s.Provider.AddParameter("@OBJECT_TYPE" + typeIndex, DbType.String, t.ToString());
                        typeIndex++;
                    }
                    typeParams = typeParams.Substring(0, typeParams.Length - 1);
                    qry += " and object_type in (" + typeParams + ")";
                }
            }

            // DateTime.MinValue stands for no lower bound; any other value keeps rows on or after
            // it.
            if (StartRange != DateTime.MinValue)
            {
                qry += " and action_date >= @START_RANGE";
                s.Provider.AddParameter("@START_RANGE", DbType.DateTime, StartRange);
            }

            if (Keywords != string.Empty)
            {
                qry += " and object_name like  @OBJECT_NAME";
                // The keywords may appear anywhere in the object name because they are wrapped in
                // % wildcards.
                s.Provider.AddParameter("@OBJECT_NAME", DbType.String, "%" + Keywords + "%");
            }

            qry += " order by action_date desc";


            try
            {
                // The row limit is handed to the provider before the query runs.
                s.Provider.MaxResult = maxResults;
                foreach (DataRow r in s.Provider.DataTable(qry).Rows)
                {

                    ObjectHistory activityItem = GetObjectHistoryFromDataRow(r);
                    o.Add(activityItem);


                }
            }
            catch (Exception e)
            {
                // On a failed query or a row that will not map, the error is logged and the rows
                // read so far are still returned.
                LogError(e, qry);
            }
            ObjectHistoryList worker = new ObjectHistoryList();
            // The list is trimmed to maxResults again. When fewer rows came back, maxResults is
            // lowered to the count so GetRange stays in range; for example, 8 rows with maxResults
            // 20 return all 8.
            if (o.Count < maxResults)
                maxResults = o.Count;
            worker.AddRange(o.GetRange(0, maxResults));

            return worker;

        }

        /// <summary>
        /// Return a history item for an object in the system for further evaluation or display
        /// </summary>
        /// <param name="o">The object to investigate</param>
        public ObjectHistoryList GetObjectHistory(BaseObject o)
        {
            // No contact, date or sort filter, so every row for the object comes back in the
            // query's newest-first order.
            return GetObjectHistory(o, string.Empty, DateTime.MinValue, DateTime.MinValue, string.Empty);
        }


        /// <summary>
        /// Return the History of an object in the system based on the parameters
        /// </summary>
        /// <param name="ContactSID">The contact who is looking at the object</param>
        /// <param name="StartRange">Date to start collecting objects</param>
        /// <param name="EndRange">Date to end collecting objects</param>
        /// <param name="sort">sortable string in the Sort Utility Format</param>
        /// <history>ability to sort the returned results </history>
        public ObjectHistoryList GetObjectHistory(BaseObject o, string ContactSID, DateTime StartRange, DateTime EndRange, string sort)
        {
            // Empty ContactSID and MinValue dates each drop their filter. Both date bounds are
            // inclusive, so StartRange and EndRange together select a closed span.
            DataService s = new DataService(_token);
            DataTable d = new DataTable();
            ObjectHistoryList history = new ObjectHistoryList();
            string qry = "select OBJECT_SID, OBJECT_TYPE, OBJECT_NAME, ACTION, ACTION_DATE, CONTACT_SID,CONTACT_NAME FROM V_OBJECT_HISTORY WHERE OBJECT_SID = @OBJECT_SID";
            s.Provider.AddParameter("@OBJECT_SID", DbType.Guid, o.SID);
            if (ContactSID != string.Empty)
            {
                qry += " and contact_sid = @CONTACT_SID";
                s.Provider.AddParameter("@CONTACT_SID", DbType.Guid, ContactSID);
            }
            if (StartRange != DateTime.MinValue)
            {
                qry += " and action_date >= @START_RANGE";
                s.Provider.AddParameter("@START_RANGE", DbType.DateTime, StartRange);
            }

            if (EndRange != DateTime.MinValue)
            {
                qry += " and action_date <= @END_RANGE";
                s.Provider.AddParameter("@END_RANGE", DbType.DateTime, EndRange);
            }

            qry += " order by action_date desc";

            try
            {
                foreach (DataRow r in s.Provider.DataTable(qry).Rows)
                {

                    ObjectHistory h = GetObjectHistoryFromDataRow(r);
                    history.Add(h);

                }
            }
            catch (Exception e)
            {
                LogError(e, qry);
            }
            // Sorting is done in memory after the query and replaces the action_date desc order.
            // The string is a DynamicComparer expression, such as the "ActionDate DESC" used in
            // ListRecentUserActivity.
            if (sort != string.Empty)
            {
                DynamicComparer<ObjectHistory> comparer = new DynamicComparer<ObjectHistory>(sort);
                history.Sort(comparer.Compare);
            }
            return history;
        }

        /// <summary>
        /// Return the History of object types in the system based on the parameters
        /// </summary>
        public ObjectHistoryList GetObjectTypeHistory(Type t, ObjectHistoryAction Action, string ContactSid, DateTime StartRange, string sort)
        {
            // Passes DateTime.MinValue as EndRange, so no upper date bound is applied.
            return GetObjectTypeHistory(t, Action, ContactSid, StartRange, DateTime.MinValue, sort);
        }


        public ObjectHistoryList GetObjectTypeHistory(Type t, DateTime StartRange, string sort)
        {
            // Uses ObjectHistoryAction.All and an empty contact, so no contact filter is applied.
            return GetObjectTypeHistory(t, ObjectHistoryAction.All, string.Empty, StartRange, DateTime.MinValue, sort);
        }

        public ObjectHistoryList GetObjectTypeHistory(Type t, ObjectHistoryAction Action, string ContactSid, DateTime StartRange, DateTime EndRange, string sort)
        {
            DataService s = new DataService(_token);
            DataTable d = new DataTable();
            ObjectHistoryList history = new ObjectHistoryList();
            string qry = "select OBJECT_SID, OBJECT_TYPE, OBJECT_NAME, ACTION, ACTION_DATE, CONTACT_SID,CONTACT_NAME FROM V_OBJECT_HISTORY WHERE OBJECT_TYPE = @OBJECT_TYPE";
            // Compares against the namespace-qualified name, the same form LogHistory writes, so
            // pass the same type that was logged.
            s.Provider.AddParameter("@OBJECT_TYPE", DbType.String, t.ToString());
            if (ContactSid != string.Empty)
            {
                qry += " and contact_sid = @CONTACT_SID";
                s.Provider.AddParameter("@CONTACT_SID", DbType.Guid, ContactSid);
            }
            if (StartRange != DateTime.MinValue)
            {
                qry += " and action_date >= @START_RANGE";
                s.Provider.AddParameter("@START_RANGE", DbType.DateTime, StartRange);
            }

            if (EndRange != DateTime.MinValue)
            {
                qry += " and action_date <= @END_RANGE";
                s.Provider.AddParameter("@END_RANGE", DbType.DateTime, EndRange);
            }
            // This query has no order by, so without a sort string the rows come in whatever order
            // the view returns them.
            try
            {
                foreach (DataRow r in s.Provider.DataTable(qry).Rows)
                {

                    ObjectHistory h = GetObjectHistoryFromDataRow(r);
                    history.Add(h);

                }
            }
            catch (Exception e)
            {
                LogError(e, qry);
            }

            if (sort != string.Empty)
            {
                DynamicComparer<ObjectHistory> comparer = new DynamicComparer<ObjectHistory>(sort);
                history.Sort(comparer.Compare);
            }
            return history;
        }


        /// <summary>
        /// Maps one view row. The action text must match an ObjectHistoryAction name and
        /// action_date must parse as a date; otherwise the exception goes to the caller's catch,
        /// which logs it and keeps only the rows mapped before it.
        /// </summary>
        private ObjectHistory GetObjectHistoryFromDataRow(DataRow r)
        {
            ObjectHistory entry = new ObjectHistory();
            entry.ObjectType = r["object_type"].ToString();
            entry.ObjectSID = r["object_sid"].ToString();
            entry.ContactSID = r["contact_sid"].ToString();
            entry.ContactName = r["contact_name"].ToString();
            entry.Action = (ObjectHistoryAction)Enum.Parse(typeof(ObjectHistoryAction), r["action"].ToString());
            entry.ActionDate = DateTime.Parse(r["action_date"].ToString());
            entry.ObjectName = r["object_name"].ToString();
            return entry;
        }

        internal ObjectHistoryList CheckUserActivityCache(string user_sid)
        {
            object cache = null;
            ObjectHistoryList history = null;
            if (cache == null)
            {
                AppDomain.CurrentDomain.SetData("activityCache_" + _token.DataID, new Dictionary<string, ObjectHistoryList>());
            }
            else
            {
                Dictionary<string, ObjectHistoryList> activityCache = (Dictionary<string, ObjectHistoryList>)cache;
                if (activityCache.ContainsKey(user_sid))
                    history = activityCache[user_sid];
            }

            return history;
        }


        /// <summary>
        /// Looks in the history cache, stored as AppDomain data under "historyCache_" plus the data
        /// id. On first use it stores an empty dictionary and returns null; a user with no entry
        /// also gives null.
        /// </summary>
        internal ObjectHistoryList CheckObjectHistoryCache(string user_sid)
        {
            object cache = AppDomain.CurrentDomain.GetData("historyCache_" + _token.DataID);
            ObjectHistoryList history = null;
            if (cache == null)
            {
                AppDomain.CurrentDomain.SetData("historyCache_" + _token.DataID, new Dictionary<string, ObjectHistoryList>());
            }
            else
            {
                Dictionary<string, ObjectHistoryList> objectHistoryCache = (Dictionary<string, ObjectHistoryList>)cache;
                if (objectHistoryCache.ContainsKey(user_sid))
                    history = objectHistoryCache[user_sid];
            }

            return history;
        }

        /// <summary>
        /// Puts a user's list into the activity cache, creating the dictionary when none is stored
        /// yet; the assignment replaces any earlier list for that user.
        /// </summary>
        internal void UpdateUserActivityCache(ObjectHistoryList historyItems, string user_sid)
        {
            object cache = AppDomain.CurrentDomain.GetData("activityCache_" + _token.DataID);
            Dictionary<string, ObjectHistoryList> activityCache = null;
            if (cache == null)
            {
                activityCache = new Dictionary<string, ObjectHistoryList>();
            }
            else
            {
                activityCache = (Dictionary<string, ObjectHistoryList>)cache;


            }

            // The dictionary is shared by every caller in this AppDomain with the same data id, so
            // the write is made under a lock on it.
            lock (activityCache)
            {
                activityCache[user_sid] = historyItems;
            }
            // Needed when the dictionary was just created; for an existing one it stores the same
            // instance back.
            AppDomain.CurrentDomain.SetData("activityCache_" + _token.DataID, activityCache);
        }

        /// <summary>
        /// Works like UpdateUserActivityCache, but for the dictionary under "historyCache_" plus
        /// the data id.
        /// </summary>
        internal void UpdateObjectHistoryCache(ObjectHistoryList historyItems, string user_sid)
        {
            object cache = AppDomain.CurrentDomain.GetData("historyCache_" + _token.DataID);
            Dictionary<string, ObjectHistoryList> objectHistoryCache = null;
            if (cache == null)
            {
                objectHistoryCache = new Dictionary<string, ObjectHistoryList>();
            }
            else
            {
                objectHistoryCache = (Dictionary<string, ObjectHistoryList>)cache;
            }

            objectHistoryCache[user_sid] = historyItems;
            AppDomain.CurrentDomain.SetData("historyCache_" + _token.DataID, objectHistoryCache);
        }


        /// <summary>
        /// Get the list of recently viewed objects for a specific user in the system
        /// </summary>
        /// <returns>A set of recently viewed history items for the current user</returns>
        /// <history>
        /// new function to track a custom view table for 
        /// recently viewed objects to give users a more 
        /// custom experience in the system
        /// </history>
        public ObjectHistoryList ListRecentUserActivity(string user_sid, bool refresh)
        {
            // With refresh true the cache is not consulted and the table is always read.
            ObjectHistoryList history = refresh ? null : CheckUserActivityCache(user_sid);

            if (history == null)
            {
                DataService s = new DataService(_token);
                DataTable d = new DataTable();
                history = new ObjectHistoryList();
                string qry = @"SELECT URA_SID, OBJECT_SID, OBJECT_TYPE, USER_SID,ACTION, SOURCE,
                           SOURCE_TYPE, LOG_NOTE, DESCRIPTION, ORDINAL, ACTIVITY_COUNT, ACTION_DATE,ACTIVE_STATE
                           FROM USER_RECENT_ACTIVITY 
                           WHERE USER_SID = @user_sid AND ACTIVE_STATE != 0";
                // Rows are selected for the token's user only, and ACTIVE_STATE != 0 leaves out
                // entries soft-deleted by DeleteRecentUserActivityRecord.
                s.Provider.AddParameter("@user_sid", DbType.Guid, _token.UserID);

                try
                {
                    foreach (DataRow r in s.Provider.DataTable(qry).Rows)
                    {

                        ObjectHistory h = GetRecentActivityFromDataRow(r);
                        history.Add(h);

                    }
                }
                catch (Exception e)
                {
                    LogError(e, qry);
                }

                // Newest first, and UpdateRecentUserActivity relies on this order to treat the
                // last item of a group as its oldest. The sorted list is then cached under the
                // token's user id.
                DynamicComparer<ObjectHistory> comparer = new DynamicComparer<ObjectHistory>("ActionDate DESC");
                history.Sort(comparer.Compare);

                //update the cache for this user
                UpdateUserActivityCache(history, _token.UserID);
            }
            return history;
        }


        /// <summary>
        /// Update the recent user activity list with the object passed to this method
        /// we will check to see if the object is already in the list and update it if it is
        /// there will always be only one object... if an item comes through that is
        /// already sitting in the list, we will update
        /// the current version that is in the system
        /// </summary>
        /// <param name="obj">The object that was acted on</param>
        public RaItem UpdateRecentUserActivity(object obj, ObjectHistoryAction action, string source, string source_type)
        {
            // obj must derive from BaseObject, or this cast throws InvalidCastException.
            BaseObject o = (BaseObject)obj;
            string obj_sid = o.SID;
            Type t = obj.GetType();
            // Stores the short Type.Name here, not the namespace-qualified name LogHistory writes,
            // so the two tables hold different type strings for the same class.
            string obj_type = t.Name;
            string obj_name = string.Empty;
            // Objects with no public Name property get an empty name. An Instance gets its ID in
            // front; for example, ID 42 named Leave Request becomes "42 - Leave Request".
            if (t.GetProperty("Name") != null)
            {
                //if instance, set name to Instance Number so that user can see the instance number
                if (t == typeof(Instance))
                {
                    obj_name = o.ID.ToString() + " - " + (string)obj.GetType().GetProperty("Name").GetValue(obj, null);
                }
                else
                {
                    obj_name = (string)obj.GetType().GetProperty("Name").GetValue(obj, null);
                }
            }

            UpdateRecentUserActivity(obj_sid, obj_type, obj_name, action, source, source_type);

            // The returned item is built here, not read back from the table. Date is the current
            // UTC time, taken after the write, so it can differ slightly from the stored
            // ACTION_DATE.
            return new RaItem()
            {
                Action = action,
                Date = DateTime.UtcNow.ToBinary(),
                ObjT = obj_type,
                Source = source,
                Name = obj_name
            };

        }


        /// <summary>
        /// Keeps one entry per object, type and action in the user's recent list. A match is
        /// rewritten in place; otherwise a new row is inserted, unless that type and action group
        /// already holds 25 entries, in which case its oldest entry is overwritten.
        /// </summary>
        public ObjectHistoryList UpdateRecentUserActivity(string obj_sid, string obj_type, string obj_name, ObjectHistoryAction action, string source, string source_type)
        {
            DataService s = new DataService(_token);
            DataTable d = new DataTable();
            // Reads the table fresh, bypassing the cache, so the match and count checks below see
            // current rows.
            ObjectHistoryList history = ListRecentUserActivity(_token.UserID, true);

            bool isNew = false;
            if (history == null)
                history = new ObjectHistoryList();

            ObjectHistory h = history.Find(delegate(ObjectHistory oh)
            {
                // A match needs all three of object sid, short type name and action; the same
                // object with a different action is a separate entry.
                return oh.ObjectSID == obj_sid && oh.ObjectType == obj_type && oh.Action == action;
            });

            if (h == null)
            {
                //check the list of the current obj_type && action for 25, since we have 
                //selected this list, we need only check to see if it is at 25, and then 
                //we will overwrite the last one.
                List<ObjectHistory> test = history.FindAll(delegate(ObjectHistory oh)
                {
                    return oh.ObjectType == obj_type && oh.Action == action;
                });

                // Only an exact count of 25 triggers reuse. Because the list is newest first, the
                // last item is the oldest; for example, a 26th distinct Form View rewrites the
                // least recent Form View entry.
                if (test.Count == 25)
                {
                    h = test[test.Count - 1];
                }
            }

            if (h == null)
            {
                isNew = true;
                h = new ObjectHistory();
            }

            // A found or reused item keeps its own SID, which UpdateRecentUserActivityRecord uses
            // to pick the row. Every other field takes the new values and the current UTC time.
            h.ObjectSID = obj_sid;
            h.ObjectType = obj_type;
            h.ContactSID = _token.UserID;
            h.ActionDate = DateTime.UtcNow;
            h.Action = action;
            h.Source = source;
            h.SourceType = source_type;
            h.ObjectName = obj_name;


            if (isNew)
            {
                InsertRecentUserActivityRecord(h);
            }
            else
            {
                UpdateRecentUserActivityRecord(h);

            }


            // Reads the table again so the returned list, and the cache this call refreshes,
            // include the change just written.
            history = ListRecentUserActivity(_token.UserID, true);
            return history;
        }

        private ObjectHistory InsertRecentUserActivityRecord(ObjectHistory activityItem)
        {
            DataService s = new DataService(_token);

            string qry = @"INSERT INTO USER_RECENT_ACTIVITY
                            (URA_SID,OBJECT_SID,OBJECT_TYPE,DESCRIPTION,USER_SID,ACTION,SOURCE,SOURCE_TYPE,ACTION_DATE,ACTIVE_STATE)
                           VALUES
                            (@oh_sid,@obj_sid,@obj_type,@description,@user_sid,@action,@source,@source_type,@action_date,@active)";

            // URA_SID is taken from the item's own SID, the key that later updates match on.
            s.Provider.AddParameter("@oh_sid", DbType.Guid, activityItem.SID);
            s.Provider.AddParameter("@obj_sid", DbType.Guid, activityItem.ObjectSID);
            s.Provider.AddParameter("@obj_type", DbType.String, activityItem.ObjectType);
            // Description is cut to 255 characters and source to 512 before the insert.
            s.Provider.AddParameter("@description", DbType.String, activityItem.ObjectName.Length > 255 ? activityItem.ObjectName.Substring(0,255) : activityItem.ObjectName);
            s.Provider.AddParameter("@user_sid", DbType.Guid, activityItem.ContactSID);
            s.Provider.AddParameter("@action", DbType.String, activityItem.Action.ToString());
            s.Provider.AddParameter("@source", DbType.String, activityItem.Source.Length > 512 ? activityItem.Source.Substring(0, 512) : activityItem.Source);
            s.Provider.AddParameter("@source_type", DbType.String, activityItem.SourceType);
            s.Provider.AddParameter("@action_date", DbType.DateTime, activityItem.ActionDate);
            s.Provider.AddParameter("@active", DbType.Int32, 1);


            try
            {
                s.Provider.ExecuteNonQuery(qry);
            }
            catch (Exception e)
            {
                LogError(e, qry);
                // On failure the exception is logged and attached to the returned item instead of
                // being thrown.
                activityItem.Exception = e;
            }
            return activityItem;
        }

        /// <summary>
        /// Soft-deletes, for every user, each active recent-activity row of the object by setting
        /// ACTIVE_STATE to 0.
        /// </summary>
        internal void DeleteRecentUserActivityRecord(string obj_sid)
        {
            DataService s = new DataService(_token);

            string qry = @"UPDATE USER_RECENT_ACTIVITY
                                SET 
                                    ACTIVE_STATE = 0
                                WHERE
                                    OBJECT_SID = @obj_sid AND                                
                                    ACTIVE_STATE = 1";

            s.Provider.AddParameter("@obj_sid", DbType.Guid, obj_sid);

            try
            {
                // After a successful update, the whole activity cache for this data id is replaced
                // with an empty dictionary, so no user's cached list survives.
                s.Provider.ExecuteNonQuery(qry);
                //release cache   
                AppDomain.CurrentDomain.SetData("activityCache_" + _token.DataID, new Dictionary<string, ObjectHistoryList>());
            }
            catch (Exception e)
            {
                LogError(e, qry);
            }
        }

        /// <summary>
        /// Rewrites the row whose URA_SID equals the item's SID. Unlike the insert, it neither
        /// shortens description or source nor changes ACTIVE_STATE.
        /// </summary>
        private ObjectHistory UpdateRecentUserActivityRecord(ObjectHistory activityItem)
        {
            DataService s = new DataService(_token);

            string qry = @"UPDATE USER_RECENT_ACTIVITY
                                SET 
                                    OBJECT_SID = @obj_sid,
                                    OBJECT_TYPE = @obj_type,
                                    ACTION = @action,
                                    SOURCE = @source,
                                    DESCRIPTION = @description,
                                    SOURCE_TYPE = @source_type,
                                    ACTION_DATE = @action_date
                                    
                            WHERE 
                                    URA_SID = @oh_sid";

            s.Provider.AddParameter("@oh_sid", DbType.Guid, activityItem.SID);
            s.Provider.AddParameter("@obj_sid", DbType.Guid, activityItem.ObjectSID);
            s.Provider.AddParameter("@obj_type", DbType.String, activityItem.ObjectType);
            s.Provider.AddParameter("@action", DbType.String, activityItem.Action.ToString());
            s.Provider.AddParameter("@source", DbType.String, activityItem.Source);
            s.Provider.AddParameter("@description", DbType.String, activityItem.ObjectName);
            s.Provider.AddParameter("@source_type", DbType.String, activityItem.SourceType);
            s.Provider.AddParameter("@action_date", DbType.DateTime, activityItem.ActionDate);

            try
            {
                s.Provider.ExecuteNonQuery(qry);
            }
            catch (Exception e)
            {
                LogError(e, qry);
                activityItem.Exception = e;
            }
            return activityItem;
        }

        /// <summary>
        /// Maps a USER_RECENT_ACTIVITY row: DESCRIPTION fills ObjectName and USER_SID fills
        /// ContactSID. Unparseable ACTION or ACTION_DATE text throws into the caller's catch.
        /// </summary>
        private ObjectHistory GetRecentActivityFromDataRow(DataRow r)
        {
            ObjectHistory entry = new ObjectHistory();
            entry.SID = ParseGuid(r["URA_SID"]);

            entry.ObjectType = r["OBJECT_TYPE"].ToString();
            entry.ObjectSID = ParseGuid(r["OBJECT_SID"]);
            entry.ContactSID = ParseGuid(r["USER_SID"]);
            entry.Action = (ObjectHistoryAction)Enum.Parse(typeof(ObjectHistoryAction), r["ACTION"].ToString());
            entry.ActionDate = DateTime.Parse(r["ACTION_DATE"].ToString());
            entry.ObjectName = r["DESCRIPTION"].ToString();
            entry.Source = r["SOURCE"].ToString();
            entry.SourceType = r["SOURCE_TYPE"].ToString();

            return entry;
        }
    }
}
