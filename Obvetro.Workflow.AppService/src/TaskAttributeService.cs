/*
 * Reads and writes task attribute rows in PROCESS_TASK_ATTRIBUTE and their overflow text in
 * PROCESS_TASK_ATTRIBUTE_EXT, building a new DataService from the service token on each call. A
 * value longer than 1000 UTF-8 bytes is moved into an extension row linked by ATTRIBUTE_EXT_GUID,
 * and Select and List load that text back into ExtAttribute. Deletes are soft: they stamp
 * DELETED_DATE and DELETED_BY, and List and ListValueMatches skip stamped rows. Most database
 * failures are caught and logged, leaving an empty list, null or the exception message as the
 * result. Insert, Update and Delete clear cached parent-task entries for attributes keyed "Process
 * ID".
 */
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using System;
using System.Xml.Serialization;

namespace Obvetro.Workflow.AppService
{
    public class TaskAttributeService : BaseService
    {
        public TaskAttributeService(Token t) : base(t) { }

        /// <summary>
        /// Finds live attributes of one plug-in whose key matches exactly and whose value contains
        /// the search text in any letter case. For example, "abc" becomes the pattern "%abc%",
        /// which is compared against the lowered ATTRIBUTE_VALUE. Extension text is not loaded into
        /// the results.
        /// </summary>
        public TaskAttributeList ListValueMatches(string plug_in_guid, string key,string value)
        {
             string sql_str = @"SELECT PROCESS_TASK_ATTRIBUTE_GUID, PROCESS_TASK_GUID, PLUG_IN.PLUG_IN_GUID, ATTRIBUTE_KEY,  ATTRIBUTE_TYPE, ATTRIBUTE_VALUE, ORDINAL, ATTRIBUTE_EXT_GUID
                            FROM PROCESS_TASK_ATTRIBUTE JOIN PLUG_IN ON (PROCESS_TASK_ATTRIBUTE.PLUG_IN_GUID = PLUG_IN.PLUG_IN_GUID) 
                            WHERE PLUG_IN.PLUG_IN_GUID = @plugin_guid AND ATTRIBUTE_KEY = @key AND LOWER(ATTRIBUTE_VALUE) LIKE @value AND PROCESS_TASK_ATTRIBUTE.DELETED_DATE IS NULL ";
            TaskAttributeList taskattrlist = new TaskAttributeList();
            DataService ds = new DataService(_token);
            DataTable dt = new DataTable();
            // value must not be null: ToLower runs before the try block, so a null value throws to
            // the caller.
            ds.Provider.AddParameter("@value", DbType.String, "%" + value.ToLower() + "%");
            ds.Provider.AddParameter("@plugin_guid", DbType.Guid, plug_in_guid);
            ds.Provider.AddParameter("@key", DbType.String, key);
            try
            {
                dt = ds.Provider.DataTable(sql_str);
                foreach (DataRow r in dt.Rows)
                {
                    TaskAttribute taskattr = GetTaskAttrFromDataRow(r);
                    taskattrlist.Add(taskattr);
                }
            }
            catch (Exception ex)
            {
                // On a query or parse failure the error is logged, and the rows added so far are
                // returned.
                base.LogError(ex, sql_str);
            }
            return taskattrlist;
        }

        /// <summary>
        /// Matches across all plug-ins and also searches extension text, through a left join so
        /// attributes without an extension row still match. PLUG_IN_GUID is returned as NULL for
        /// every row.
        /// </summary>
        public TaskAttributeList ListValueMatches(string key, string value)
        {
            // EXT_ATTRIBUTE is compared without LOWER, so whether it matches the lowered pattern
            // regardless of case depends on the database collation.
            string sql_str = @"SELECT PROCESS_TASK_ATTRIBUTE.PROCESS_TASK_ATTRIBUTE_GUID, PROCESS_TASK_GUID, NULL PLUG_IN_GUID, ATTRIBUTE_KEY,  ATTRIBUTE_TYPE, ATTRIBUTE_VALUE, ORDINAL, PROCESS_TASK_ATTRIBUTE.ATTRIBUTE_EXT_GUID
                            FROM PROCESS_TASK_ATTRIBUTE LEFT JOIN PROCESS_TASK_ATTRIBUTE_EXT ON (PROCESS_TASK_ATTRIBUTE.ATTRIBUTE_EXT_GUID = PROCESS_TASK_ATTRIBUTE_EXT.ATTRIBUTE_EXT_GUID) 
                            WHERE ATTRIBUTE_KEY = @key AND (LOWER(ATTRIBUTE_VALUE) LIKE @value OR EXT_ATTRIBUTE LIKE @value) AND PROCESS_TASK_ATTRIBUTE.DELETED_DATE IS NULL ";
            TaskAttributeList taskattrlist = new TaskAttributeList();
            DataService ds = new DataService(_token);
            DataTable dt = new DataTable();
            ds.Provider.AddParameter("@value", DbType.String, "%" + value.ToLower() + "%");
            ds.Provider.AddParameter("@key", DbType.String, key);
            try
            {
                dt = ds.Provider.DataTable(sql_str);
                foreach (DataRow r in dt.Rows)
                {
                    TaskAttribute taskattr = GetTaskAttrFromDataRow(r);
                    taskattrlist.Add(taskattr);
                }
            }
            catch (Exception ex)
            {
                base.LogError(ex, sql_str);
            }
            return taskattrlist;
        }
        /// <summary>
        /// Loads one attribute by its GUID, whether or not it is soft-deleted, and returns null
        /// when no row is found or the query fails.
        /// </summary>
        public TaskAttribute Select(string task_attribute_sid)
        {
            string sql_str = @"SELECT PROCESS_TASK_ATTRIBUTE_GUID, PROCESS_TASK_GUID, PLUG_IN_GUID, ATTRIBUTE_KEY,  ATTRIBUTE_TYPE, ATTRIBUTE_VALUE, ORDINAL, ATTRIBUTE_EXT_GUID 
                        FROM PROCESS_TASK_ATTRIBUTE 
                        WHERE PROCESS_TASK_ATTRIBUTE_GUID = @process_task_attribute_guid";
            DataService ds = new DataService(_token);
            DataTable dt = new DataTable();
            TaskAttribute taskattribute = null;
            ds.Provider.AddParameter("@process_task_attribute_guid", DbType.Guid, task_attribute_sid);

            try
            {
                dt = ds.Provider.DataTable(sql_str);
                if (dt.Rows.Count > 0)
                {
                    taskattribute = GetTaskAttrFromDataRow(dt.Rows[0]);
                }
                // Loads the extension text only when ExtAttSID is anything other than the empty
                // string.
                if (taskattribute != null && taskattribute.ExtAttSID != string.Empty)
                {
                    taskattribute = SelectedExtendedAttribute(taskattribute);
                }
            }
            catch (Exception ex)
            {
                base.LogError(ex, sql_str);
            }
            return taskattribute;
        }
        /// <summary>
        /// Lists a task's live attributes in ORDINAL order, optionally narrowed to one plug-in, and
        /// loads extension text for each row that has an extension id.
        /// </summary>
        public TaskAttributeList List(string task_id, string plugin_id = null)
        {
            // The trailing space after IS NULL lets the optional plug-in filter and the ORDER BY
            // clause be appended directly.
            string sql_str = @"SELECT PROCESS_TASK_ATTRIBUTE_GUID, PROCESS_TASK_GUID, PLUG_IN_GUID, ATTRIBUTE_KEY,  ATTRIBUTE_TYPE, ATTRIBUTE_VALUE, ORDINAL, ATTRIBUTE_EXT_GUID 
                        FROM PROCESS_TASK_ATTRIBUTE 
                        WHERE PROCESS_TASK_GUID = @process_task_guid AND PROCESS_TASK_ATTRIBUTE.DELETED_DATE IS NULL ";
            TaskAttributeList taskattrlist = new TaskAttributeList();
            DataService ds = new DataService(_token);
            DataTable dt = new DataTable();
            if(!string.IsNullOrEmpty(plugin_id)) {
                sql_str += "AND PLUG_IN_GUID = @plugin_guid ";
                ds.Provider.AddParameter("@plugin_guid", DbType.Guid, plugin_id);
            }
            // ORDER BY is appended after the optional filter, because the SQL needs it as the last
            // clause.
            sql_str += "ORDER BY ORDINAL";
            ds.Provider.AddParameter("@process_task_guid", DbType.Guid, task_id);
            try
            {
                dt = ds.Provider.DataTable(sql_str);
                foreach (DataRow r in dt.Rows)
                {
                    TaskAttribute taskattr = GetTaskAttrFromDataRow(r);
                    if (taskattr.ExtAttSID != string.Empty)
                    {
                        taskattr = SelectedExtendedAttribute(taskattr);
                    }
                    taskattrlist.Add(taskattr);
                }
            }
            catch (Exception ex)
            {
                LogError(ex, sql_str);
            }
            return taskattrlist;
        }
        #region Insert,Update & Deletion
        
        /// <summary>
        /// Writes a new attribute row using the SID the caller supplies. It returns the
        /// ExecuteNonQuery result, or the exception message as a string if the insert fails.
        /// </summary>
        public object Insert(TaskAttribute taskattribute)
        {
            object ret = 0;
            DataService ds = new DataService(_token);

            string sql_str = @"INSERT INTO PROCESS_TASK_ATTRIBUTE
                         (PROCESS_TASK_ATTRIBUTE_GUID,PROCESS_TASK_GUID, PLUG_IN_GUID,ATTRIBUTE_KEY, 
                          ATTRIBUTE_VALUE, ATTRIBUTE_TYPE, ORDINAL,ATTRIBUTE_EXT_GUID, CREATED_DATE, CREATED_BY)
                      VALUES(@taskattribute_guid,@task_guid, @plugin_guid,
                      @keyid, @value, @type, @ordinal, @ext_att_guid, @created_date, @created_by)";
            // Any ExtAttSID other than the empty string, null included, is replaced with a fresh
            // value from NewSeqGuid.
            if (taskattribute.ExtAttSID != string.Empty)
            {
                taskattribute.ExtAttSID = NewSeqGuid();
            }
            // The limit counts bytes, not characters: 600 two-byte characters make 1200 bytes, so
            // that value moves into ExtAttribute and the main row stores a null value.
            if (taskattribute.Value != null && System.Text.Encoding.UTF8.GetByteCount(taskattribute.Value) > 1000) {
                taskattribute.ExtAttSID = NewSeqGuid();
                taskattribute.ExtAttribute = taskattribute.Value;
                taskattribute.Value = null;
            }
            ds.Provider.AddParameter("@taskattribute_guid", DbType.Guid, taskattribute.SID);
            ds.Provider.AddParameter("@task_guid", DbType.Guid, taskattribute.TaskID);
            ds.Provider.AddParameter("@plugin_guid", DbType.Guid, taskattribute.PlugInID);
            ds.Provider.AddParameter("@keyid", DbType.String, taskattribute.KeyID);
            ds.Provider.AddParameter("@type", DbType.String, taskattribute.Type);
            ds.Provider.AddParameter("@value", DbType.String, taskattribute.Value);
            ds.Provider.AddParameter("@ordinal", DbType.Int32, taskattribute.Ordinal);
            ds.Provider.AddParameter("@ext_att_guid", DbType.Guid, taskattribute.ExtAttSID);
            ds.Provider.AddParameter("@created_date", DbType.DateTime, System.DateTime.UtcNow);
            ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);

            //remove cached dependencies
            DeleteCacheRelatedDependencies(taskattribute);
            try
            {
                ret = ds.Provider.ExecuteNonQuery(sql_str);
            }
            catch (Exception ex)
            {
                base.LogError(ex, sql_str);
                ret = ex.Message;
            }
            // The extension row carries the attribute's SID, so it is inserted after the main row.
            // It is still attempted when the main insert has failed.
            if (taskattribute.ExtAttSID != string.Empty) { 
                taskattribute = InsertExtendedAttribute(taskattribute);
            }
            return ret;
        }
        /// <summary>
        /// Replaces a task's attributes for one plug-in by soft-deleting them all and then
        /// inserting the given list. It returns the result of the last insert, or of the delete
        /// when the list is empty.
        /// </summary>
        public object UpdateList(TaskAttributeList taskattributes, string taskid, string pluginid)
        {
            object retVal = DeleteList(taskid, pluginid);
            foreach (TaskAttribute ta in taskattributes)
            {
                retVal = Insert(ta);
            }
            return retVal;
        }
        /// <summary>
        /// Updates a task's attributes for one plug-in in place, pairing new and stored attributes
        /// by key and position, and returns 1 whatever the individual writes return.
        /// </summary>
        public object UpdateList(TaskAttributeList taskattributes, string taskid, string pluginid, bool update)
        {
            // Existing rows arrive in ORDINAL order, which decides which stored row each new
            // attribute reuses.
            TaskAttributeList existingTaskAttributes = List(taskid, pluginid);
            //get list of unique attribute keys
            List<string> taskAttrKeys = new List<string> { };
            taskattributes.ForEach(ta => {
                if (!taskAttrKeys.Contains(ta.KeyID)) {
                    taskAttrKeys.Add(ta.KeyID);
                }
            });
            //foreach key, getallwith key, updatewithmatchincommon, mark rest for deletion
            foreach (string key in taskAttrKeys) {
                // For example, with two stored rows and three new attributes under key "A", the
                // first two new attributes take over the stored SIDs and extension ids and are
                // updated, and the third is inserted.
                var keyMatchingExistingAttrs = existingTaskAttributes.FindAll(ta => ta.KeyID.Equals(key));
                var keyMatchingNewAttrs = taskattributes.FindAll(ta => ta.KeyID.Equals(key));
                int i = 0;
                int existingAttrsCount = keyMatchingExistingAttrs == null ? 0 : keyMatchingExistingAttrs.Count;
                foreach(TaskAttribute ta in keyMatchingNewAttrs) {
                    if(i < existingAttrsCount) {
                        keyMatchingNewAttrs[i].SID = keyMatchingExistingAttrs[i].SID;
                        keyMatchingNewAttrs[i].ExtAttSID = keyMatchingExistingAttrs[i].ExtAttSID;
                        // Clearing TaskID marks this stored row as reused. Rows left unmarked,
                        // including every row whose key is absent from the new list, are
                        // soft-deleted at the end.
                        keyMatchingExistingAttrs[i].TaskID = null;
                        Update(keyMatchingNewAttrs[i]);
                    } else {
                        Insert(keyMatchingNewAttrs[i]);
                    }
                    i++;
                }
            }
            //if taskid is not null - delete from list
            existingTaskAttributes.FindAll(ta => { return ta.TaskID != null; }).ForEach(ta => Delete(ta));
            return 1;
        }
        
        /// <summary>
        /// Rewrites an attribute row by SID and keeps its extension row in step with the size of
        /// the new value. It returns the ExecuteNonQuery result or the exception message.
        /// </summary>
        public object Update(TaskAttribute taskattribute)
        {
            object retVal = 0;
            DataService ds = new DataService(_token);

            //remove cached dependencies for the stored and the new attribute
            TaskAttribute existingTA = Select(taskattribute.SID);
            // The stored row's cache entry is cleared as well as the new one's, because the key or
            // value may change in this update.
            if(existingTA != null) {
                DeleteCacheRelatedDependencies(existingTA);
            }
            DeleteCacheRelatedDependencies(taskattribute);

            string sql_str = @"UPDATE PROCESS_TASK_ATTRIBUTE 
                        SET ATTRIBUTE_KEY = @keyid,
                        ATTRIBUTE_TYPE =  @type, 
                        ATTRIBUTE_VALUE = @value, 
                        ORDINAL = @ordinal, 
                        ATTRIBUTE_EXT_GUID = @ext_att_guid,
                        MODIFIED_DATE = @modified_date, 
                        MODIFIED_BY = @modified_by
                      WHERE PROCESS_TASK_ATTRIBUTE_GUID = @taskattribute_guid";

            bool insertextAtt = false;
            
            // A value over the limit moves into ExtAttribute. A short value instead retires any
            // existing extension row and clears the link to it.
            if (taskattribute.Value != null && System.Text.Encoding.UTF8.GetByteCount(taskattribute.Value) > 1000) {//if att value is a lot of characters, move it to the ext attribute and set Value = null
               taskattribute.ExtAttribute = taskattribute.Value;
                taskattribute.Value = null;
            } else if (!string.IsNullOrEmpty(taskattribute.ExtAttSID)) {
                // This call sits outside any try block, so its exceptions propagate out of Update.
                DeleteExtendedAttr(taskattribute);
                taskattribute.ExtAttSID = null;
            }

            // An existing extension id means the row is updated in place. Otherwise, extension
            // text with no id gets a new id, and that row is inserted after the main update.
            if (!string.IsNullOrEmpty(taskattribute.ExtAttSID)) {
                taskattribute = UpdateExtendedAttribute(taskattribute);
            } else if (!string.IsNullOrEmpty(taskattribute.ExtAttribute)) {
                taskattribute.ExtAttSID = NewSeqGuid();
                insertextAtt = true;
            }   

            ds.Provider.AddParameter("@taskattribute_guid", DbType.Guid, taskattribute.SID);
            ds.Provider.AddParameter("@keyid", DbType.String, taskattribute.KeyID);
            ds.Provider.AddParameter("@type", DbType.String, taskattribute.Type);
            ds.Provider.AddParameter("@value", DbType.String, taskattribute.Value);
            ds.Provider.AddParameter("@ordinal", DbType.Int32, taskattribute.Ordinal);
            ds.Provider.AddParameter("@ext_att_guid", DbType.Guid, taskattribute.ExtAttSID);
            ds.Provider.AddParameter("@modified_date", DbType.DateTime, System.DateTime.UtcNow);
            ds.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);
            try
            {
                retVal = ds.Provider.ExecuteNonQuery(sql_str);
            }
            catch (Exception ex)
            {
                base.LogError(ex, sql_str);
                retVal = ex.Message;
            }
            // Inserted only after the main row has been updated to carry the new
            // ATTRIBUTE_EXT_GUID.
            if (insertextAtt) {
                taskattribute = InsertExtendedAttribute(taskattribute);
            }

            return retVal;
        }


        /// <summary>
        /// Soft-deletes 'Paramters' attributes in one process whose extension text contains the
        /// given task id, and then soft-deletes the matching extension rows.
        /// </summary>
        public object DeleteDependentAttributes(string task_sid, string process_sid)
        {
            object ret = 0;
            DataService ds = new DataService(_token);
            // Both statements run on the parameters added once below, so those parameters must
            // survive the first execution.
            ds.Provider.DisposeParameters = false;
            string sql_str = @"UPDATE PROCESS_TASK_ATTRIBUTE
                                SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by
                                 WHERE DELETED_DATE IS NULL AND PROCESS_TASK_GUID IN (SELECT PROCESS_TASK_GUID FROM PROCESS_TASK WHERE PROCESS_GUID = @process_sid) AND
                                ATTRIBUTE_KEY = 'Paramters' AND PROCESS_TASK_ATTRIBUTE_GUID IN 
                                    (SELECT PROCESS_TASK_ATTRIBUTE_GUID FROM PROCESS_TASK_ATTRIBUTE_EXT 
                                    WHERE PROCESS_TASK_ATTRIBUTE_EXT.PROCESS_TASK_ATTRIBUTE_GUID = PROCESS_TASK_ATTRIBUTE.PROCESS_TASK_ATTRIBUTE_GUID  AND DELETED_DATE IS NULL AND EXT_ATTRIBUTE LIKE @task_sid)";
            ds.Provider.AddParameter("@process_sid", DbType.Guid, process_sid);
            // Wrapped in % so the id matches anywhere inside the extension text.
            ds.Provider.AddParameter("@task_sid", DbType.String, "%" + task_sid + "%");
            ds.Provider.AddParameter("@deleted_date", DbType.DateTime, System.DateTime.UtcNow);
            ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);

            try
            {
                ret = ds.Provider.ExecuteNonQuery(sql_str);

                // Must run second: the first statement only selects attributes whose extension row
                // is not yet stamped. On failure the method returns 0 or the first statement's
                // count.
                sql_str = @"UPDATE PROCESS_TASK_ATTRIBUTE_EXT
                        SET DELETED_DATE = @deleted_date, 
                        DELETED_BY = @deleted_by
                        WHERE  PROCESS_TASK_ATTRIBUTE_GUID IN (SELECT PROCESS_TASK_ATTRIBUTE_GUID FROM PROCESS_TASK_ATTRIBUTE 
                           WHERE PROCESS_TASK_GUID IN (SELECT PROCESS_TASK_GUID FROM PROCESS_TASK WHERE PROCESS_GUID = @process_sid)) 
                        AND DELETED_DATE IS NULL AND EXT_ATTRIBUTE LIKE @task_sid";
                ret = ds.Provider.ExecuteNonQuery(sql_str);
            }
            catch (Exception ex)
            {
                base.LogError(ex, sql_str);
            }
            return ret;
        }
        /// <summary>
        /// Soft-deletes every live attribute of a task for one plug-in, then its extension rows,
        /// and returns the last count or the exception message.
        /// </summary>
        public object DeleteList(string task_id, string plugin_id)
        {
            object ret = 0;
            DataService ds = new DataService(_token);
            ds.Provider.DisposeParameters = false;
            string sql_str = @"UPDATE PROCESS_TASK_ATTRIBUTE 
                        SET DELETED_DATE = @deleted_date, 
                        DELETED_BY = @deleted_by
                         WHERE PROCESS_TASK_GUID = @task_guid AND PLUG_IN_GUID = @plugin_guid AND DELETED_DATE IS NULL";
            ds.Provider.AddParameter("@task_guid", DbType.Guid, task_id);
            ds.Provider.AddParameter("@plugin_guid", DbType.Guid, plugin_id);
            ds.Provider.AddParameter("@deleted_date", DbType.DateTime, System.DateTime.UtcNow);
            ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);

            try
            {
                ret = ds.Provider.ExecuteNonQuery(sql_str);
                // The subquery does not filter on DELETED_DATE, so it includes the attribute rows
                // that were just stamped.
                sql_str = @"UPDATE PROCESS_TASK_ATTRIBUTE_EXT
                        SET DELETED_DATE = @deleted_date, 
                        DELETED_BY = @deleted_by
                         WHERE PROCESS_TASK_ATTRIBUTE_GUID IN (SELECT PROCESS_TASK_ATTRIBUTE_GUID FROM PROCESS_TASK_ATTRIBUTE 
                          WHERE PROCESS_TASK_GUID = @task_guid AND PLUG_IN_GUID = @plugin_guid)";
                ret = ds.Provider.ExecuteNonQuery(sql_str);
            }
            catch (Exception ex)
            {
                base.LogError(ex, sql_str);
                ret = ex.Message;
            }
            return ret;
        }
        /// <summary>
        /// Soft-deletes one attribute and its extension rows by SID.
        /// </summary>
        public object Delete(TaskAttribute taskattribute)
        {
            object ret = 0;
            DataService ds = new DataService(_token);
            ds.Provider.DisposeParameters = false;
            string sql_str = @"UPDATE PROCESS_TASK_ATTRIBUTE 
                            SET DELETED_DATE = @deleted_date, 
                            DELETED_BY = @deleted_by
                           WHERE PROCESS_TASK_ATTRIBUTE_GUID = @taskattribute_guid";
            ds.Provider.AddParameter("@taskattribute_guid", DbType.Guid, taskattribute.SID);
            ds.Provider.AddParameter("@deleted_date", DbType.DateTime, System.DateTime.UtcNow);
            ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);
            try
            {
                ret = ds.Provider.ExecuteNonQuery(sql_str);
                sql_str = @"UPDATE PROCESS_TASK_ATTRIBUTE_EXT
                               SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by
                              WHERE PROCESS_TASK_ATTRIBUTE_GUID  = @taskattribute_guid";
                ret = ds.Provider.ExecuteNonQuery(sql_str);
            }
            catch (Exception ex)
            {
                base.LogError(ex, sql_str);
                ret = ex.Message;
            }
            // Runs even when the update failed, so the cache entry is cleared either way.
            DeleteCacheRelatedDependencies(taskattribute);
            return ret;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Overwrites the extension text addressed by ExtAttSID. Errors are logged, and the same
        /// object is returned.
        /// </summary>
        private TaskAttribute UpdateExtendedAttribute(TaskAttribute att)
        {
            DataService ds2 = new DataService(_token);
            string sql_str = @"UPDATE PROCESS_TASK_ATTRIBUTE_EXT
                                SET EXT_ATTRIBUTE = @ext_att,
                                  MODIFIED_DATE = @modified_date,
                                MODIFIED_BY = @modified_by
                WHERE ATTRIBUTE_EXT_GUID = @ext_guid";

            ds2.Provider.AddParameter("@ext_att", DbType.String, att.ExtAttribute);
            ds2.Provider.AddParameter("@ext_guid", DbType.Guid, att.ExtAttSID);
            ds2.Provider.AddParameter("@modified_date", DbType.DateTime, System.DateTime.UtcNow);
            ds2.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);
            try
            {
                ds2.Provider.ExecuteNonQuery(sql_str);
            }
            catch (Exception ex)
            {
                base.LogError(ex, sql_str);
            }
            return att;
        }
        /// <summary>
        /// Soft-deletes the extension row by its own id. It has no error handling.
        /// </summary>
        private void DeleteExtendedAttr(TaskAttribute att)
        {
            DataService ds = new DataService(_token);
            string sql_str = @"UPDATE PROCESS_TASK_ATTRIBUTE_EXT
                                SET DELETED_DATE = @deleted_date,
                                DELETED_BY = @deleted_by 
                                WHERE ATTRIBUTE_EXT_GUID = @ext_guid";
            ds.Provider.AddParameter("@deleted_date", DbType.DateTime, System.DateTime.UtcNow);
            ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);
            ds.Provider.AddParameter("@ext_guid", DbType.Guid, att.ExtAttSID);
            ds.Provider.ExecuteNonQuery(sql_str);
        }
        /// <summary>
        /// Creates the extension row that links ExtAttSID to the attribute's SID. Errors are
        /// logged, not raised.
        /// </summary>
        private TaskAttribute InsertExtendedAttribute(TaskAttribute att)
        {
            DataService ds = new DataService(_token);
            string sql_str = @"INSERT INTO PROCESS_TASK_ATTRIBUTE_EXT
                               (ATTRIBUTE_EXT_GUID, PROCESS_TASK_ATTRIBUTE_GUID,EXT_ATTRIBUTE,CREATED_DATE, CREATED_BY)
                             VALUES
                                (@ext_guid,@att_guid,@ext_att, @created_date, @created_by)";

            ds.Provider.AddParameter("@ext_att", DbType.String, att.ExtAttribute);
            ds.Provider.AddParameter("@ext_guid", DbType.Guid, att.ExtAttSID);
            ds.Provider.AddParameter("@att_guid", DbType.Guid, att.SID);
            ds.Provider.AddParameter("@created_date", DbType.DateTime, System.DateTime.UtcNow);
            ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
            
            try
            {
                ds.Provider.ExecuteNonQuery(sql_str);
            }
            catch (Exception ex)
            {
                base.LogError(ex, sql_str);
            }
            return att;
        }
        /// <summary>
        /// Looks up extension text by the parent attribute's GUID rather than by the extension id.
        /// </summary>
        private string ExtendedAttributeExists(string att_sid)
        {
            DataService ds = new DataService(_token);
            string sql_str = @"SELECT EXT_ATTRIBUTE FROM PROCESS_TASK_ATTRIBUTE_EXT
                              WHERE PROCESS_TASK_ATTRIBUTE_GUID = @att_guid";
            ds.Provider.AddParameter("@att_guid", DbType.Guid, att_sid);
            // as string gives null for any non-string result, including a database null.
            return ds.Provider.GetScalar(sql_str) as string;
        }
        /// <summary>
        /// Fills ExtAttribute from the extension row addressed by ExtAttSID and returns the same
        /// object.
        /// </summary>
        private TaskAttribute SelectedExtendedAttribute(TaskAttribute att)
        {
            DataService ds = new DataService(_token);
            string sql_str = @"SELECT EXT_ATTRIBUTE FROM PROCESS_TASK_ATTRIBUTE_EXT
                              WHERE ATTRIBUTE_EXT_GUID = @ext_guid";
            ds.Provider.AddParameter("@ext_guid", DbType.Guid, att.ExtAttSID);
            try
            {
                att.ExtAttribute = ds.Provider.GetSingleItem(sql_str);
            }
            catch (Exception ex)
            {
                base.LogError(ex, sql_str);
            }
            return att;
        }

        private TaskAttribute GetTaskAttrFromDataRow(DataRow r)
        {
            // A database null in ATTRIBUTE_VALUE becomes an empty string. An empty or null ORDINAL
            // makes int.Parse throw, which the calling methods catch and log.
            return new TaskAttribute
            {
                SID = ParseGuid(r["PROCESS_TASK_ATTRIBUTE_GUID"]),
                TaskID = ParseGuid(r["PROCESS_TASK_GUID"]),
                PlugInID = ParseGuid(r["PLUG_IN_GUID"]),
                Type = r["ATTRIBUTE_TYPE"].ToString(),
                KeyID = r["ATTRIBUTE_KEY"].ToString(),
                Value = r["ATTRIBUTE_VALUE"].ToString(),
                Ordinal = int.Parse(r["ORDINAL"].ToString()),
                ExtAttSID = ParseGuid(r["ATTRIBUTE_EXT_GUID"])
            };
        }
        /// <summary>
        /// Acts only on attributes keyed "Process ID", calling SetCachedObject for ParentTasks with
        /// a null object and the attribute's Value.
        /// </summary>
        public void DeleteCacheRelatedDependencies(TaskAttribute ta) {
            //if taskattribute key is Process ID
            if (ta.KeyID == "Process ID") {
                SetCachedObject(CacheSettingKey.ParentTasks,null, ta.Value);
            }
        }
        #endregion

        #region objects

        #endregion
    }
}
