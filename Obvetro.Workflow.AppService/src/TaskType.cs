/*
 * Reads and maintains task types in the TASK_TYPE table. Deleting only stamps DELETED_DATE and
 * DELETED_BY, and UnDelete clears them. List and ListAll skip rows with DELETED_DATE set, and
 * IsMarkedDeleted finds them. List and ListAll also drop any task type whose SID is not among the
 * licensed plugins of the token's data instance. ListCached keeps List's result under a cache key
 * and reuses it. Each call uses its own DataService, and rows are converted by
 * GetTaskTypeFromDataRow.
 */
using Obvetro.Workflow.AppService.Licensing;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Only SID, ID, Name, PluginID, IsSystem, Shape and Image are read or written by
    /// TaskTypeService's queries. The remaining properties are not touched there.
    /// </summary>
    public class TaskType : BaseObject
    {

        public TaskType()
        {

        }
        public TaskType(Token t)
        {
            _token = t;
            tv = true;
        }
        public TaskType(Token t, string sid)
        {
            Task.TaskService tasksvc = new Task.TaskService(t);
            _token = t;
        }

        #region Properties

        public string Name { get; set; }
        public string PluginID { get; set; }
        public TaskExecutionMode ExecutionMode { get; set; }
        public string Image { get; set; }
        public string Shape { get; set; }
        public bool IsSystem { get; set; }
        public bool IsConfigurable { get; set; }
        public bool IsPreviewable { get; set; }
        public CodeLanguage Language { get; set; }
        public string Template { get; set; }
        public bool IsLoadedInEngine { get; set; }


        #endregion 

    }
    public class TaskTypeList : List<TaskType>
    {
        public TaskTypeList() { }
    }

    public class TaskTypeService : BaseService
    {

        /// <summary>
        /// If the token is missing or invalid, the object will not be created and an 
        /// exception is thrown.
        /// </summary>
        /// <param name="t">A valid database token.</param>
        public TaskTypeService(Token t) : base(t)
        {
        }

        /// <summary>
        /// The first call builds the list with List and caches it. Later calls return the cached
        /// object without querying again, so deletes, updates and licence changes made after that
        /// are not reflected here.
        /// </summary>
        public TaskTypeList ListCached()
        {
            object cachedlist = GetCachedObject(CacheSettingKey.TaskTypes);
            if (cachedlist == null)
            {
                var tasktypes = List(null);
                SetCachedObject(CacheSettingKey.TaskTypes, tasktypes);
                return tasktypes;
            }
            else
            {
                return (TaskTypeList)cachedlist;
            }
        }

        /// <summary>
        /// Rows come back ordered by upper-cased name, so the order does not depend on letter case.
        /// </summary>
        public TaskTypeList List(string filter = null)
        {
            string sql = @"SELECT TASK_TYPE_GUID, TASK_TYPE_ID, TASK_TYPE_NAME, PLUG_IN_GUID, IS_SYSTEM, SHAPE, IMAGE
                          FROM TASK_TYPE WHERE DELETED_DATE IS NULL order by Upper(task_type_name)";
            TaskTypeList tasklist = new TaskTypeList();

            DataService dataservice = new DataService(_token);
            DataTable table = new DataTable();

            try
            {
                table = dataservice.Provider.DataTable(sql);
                // The licensed plugin list is read once per call, after the query succeeds.
                List<LicensedPluginItem> licensedPlugins = _token.GetDataInstance().License.LicensedPlugins;
                foreach (DataRow row in table.Rows)
                {
                    TaskType Task_Type = GetTaskTypeFromDataRow(row);
                    // A null licence list keeps every row. An empty list keeps none.
                    if (licensedPlugins != null)
                    {
                        // A row is kept when a licensed plugin item's SID equals the task type's
                        // SID, ignoring case. For example, SID "AB12" matches an item with SID
                        // "ab12". If either SID is null, ToLowerInvariant throws, the catch below
                        // logs the error, and only the rows added before that point are returned.
                        if (licensedPlugins.Count(p => { return p.SID.ToLowerInvariant() == Task_Type.SID.ToLowerInvariant(); }) > 0)
                        {
                            tasklist.Add(Task_Type);
                        }
                    }
                    else
                    {
                        tasklist.Add(Task_Type);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }
            return tasklist;
        }

        /// <summary>
        /// Runs the same deleted-row and licence filtering as List, without using the cache.
        /// </summary>
        public TaskTypeList ListAll()
        {
            string sql = @"SELECT TASK_TYPE_GUID, TASK_TYPE_ID, TASK_TYPE_NAME, PLUG_IN_GUID, IS_SYSTEM, SHAPE, IMAGE
                          FROM TASK_TYPE WHERE
                         DELETED_DATE IS NULL order by Upper(task_type_name)";

            TaskTypeList tasklist = new TaskTypeList();

            DataService dataservice = new DataService(_token);
            DataTable table = new DataTable();
            
            try
            {
                table = dataservice.Provider.DataTable(sql);
                List<LicensedPluginItem> licensedPlugins = _token.GetDataInstance().License.LicensedPlugins;
                foreach (DataRow row in table.Rows)
                {
                    TaskType Task_Type = GetTaskTypeFromDataRow(row);
                    if (licensedPlugins != null)
                    {
                        if (licensedPlugins.Count(p => { return p.SID.ToLowerInvariant() == Task_Type.SID.ToLowerInvariant(); }) > 0)
                        {
                            tasklist.Add(Task_Type);
                        }
                    }
                    else
                    {
                        tasklist.Add(Task_Type);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }
            return tasklist;
        }

        /// <summary>
        /// Returns the caller-supplied SID. A failed insert is logged and the exception is rethrown.
        /// </summary>
        public Object Insert(TaskType tasktype)
        {

            // TASK_TYPE_ID is taken from the caller's object, so the caller must supply both the
            // ID and the SID.
            string sql = @"INSERT INTO TASK_TYPE (TASK_TYPE_GUID, TASK_TYPE_ID, TASK_TYPE_NAME, PLUG_IN_GUID, SHAPE, IMAGE, IS_SYSTEM, CREATED_DATE, CREATED_BY) VALUES (@tasktype_guid, @tasktype_id, @tasktype_name, @plugin_guid, @shape, @image, @is_system, @date_created, @created_by)";

            DataService dataservice = new DataService(_token);

            dataservice.Provider.AddParameter("@tasktype_guid", DbType.Guid, tasktype.SID);
            dataservice.Provider.AddParameter("@tasktype_id", DbType.Int32, tasktype.ID);
            dataservice.Provider.AddParameter("@tasktype_name", DbType.String, tasktype.Name);
            dataservice.Provider.AddParameter("@plugin_guid", DbType.Guid, tasktype.PluginID);
            dataservice.Provider.AddParameter("@shape", DbType.String, tasktype.Shape);
            dataservice.Provider.AddParameter("@image", DbType.String, tasktype.Image);
            // The boolean is stored as 1 or 0. GetTaskTypeFromDataRow turns it back into a
            // boolean.
            dataservice.Provider.AddParameter("@is_system", DbType.Int32, Convert.ToInt32(tasktype.IsSystem));
            dataservice.Provider.AddParameter("@date_created", DbType.DateTime, DateTime.UtcNow);
            dataservice.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);

            try
            {
                dataservice.Provider.ExecuteNonQuery(sql);
            }
            catch (Exception ex)
            {
                LogError(ex, sql + " (" + tasktype.SID + ")");
                throw;
            }

            return tasktype.SID;
        }

        /// <summary>
        /// Soft delete: the row stays in the table and can be restored with UnDelete. Errors are
        /// logged and not reported to the caller.
        /// </summary>
        public void Delete(string tasktype_sid)
        {
            string sql = @"UPDATE TASK_TYPE
                            SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by
                            WHERE TASK_TYPE_GUID = @tasktype_guid";

            DataService dataservice = new DataService(_token);

            dataservice.Provider.AddParameter("@tasktype_guid", DbType.Guid, tasktype_sid);
            dataservice.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.Now);
            dataservice.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);

            try
            {
                dataservice.Provider.ExecuteNonQuery(sql);

            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }

        }


        /// <summary>
        /// PluginID and TASK_TYPE_ID are not updated. The SID is returned whether
        /// or not the update succeeded.
        /// </summary>
        public Object Update(TaskType tasktype)
        {


            // The WHERE clause does not check DELETED_DATE, so a soft-deleted task type is updated
            // too.
            string sql = @"UPDATE TASK_TYPE 
                    SET TASK_TYPE_NAME = @tasktype_name, 
                    SHAPE = @shape, 
                    IMAGE = @image,
                    IS_SYSTEM = @is_system, 
                    MODIFIED_DATE = @modified_date, 
                    MODIFIED_BY = @modified_by
                 WHERE TASK_TYPE_GUID = @tasktype_guid";

            DataService dataservice = new DataService(_token);
            dataservice.Provider.AddParameter("@tasktype_guid", DbType.Guid, tasktype.SID);
            dataservice.Provider.AddParameter("@tasktype_name", DbType.String, tasktype.Name);
            dataservice.Provider.AddParameter("@shape", DbType.String, tasktype.Shape);
            dataservice.Provider.AddParameter("@image", DbType.String, tasktype.Image);
            dataservice.Provider.AddParameter("@is_system", DbType.Int32, Convert.ToInt32(tasktype.IsSystem));
            dataservice.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
            dataservice.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);
            
            try
            {
                dataservice.Provider.ExecuteNonQuery(sql);
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }

            return tasktype.SID;
        }

        /// <summary>
        /// Check if tasktype is marked as deleted
        /// </summary>
        /// <param name="tasktype_guid"></param>
        /// <returns></returns>
        public bool IsMarkedDeleted(string tasktype_guid)
        {
            // Returns true only when the row exists and has a DELETED_DATE. It returns false for
            // an unknown GUID, for a row that is not deleted, and when the query fails.
            DataService ds = new DataService(_token);
            DataTable dt = new DataTable();
            string sql = @"SELECT * FROM TASK_TYPE WHERE TASK_TYPE_GUID = @tasktype_guid AND DELETED_DATE IS NOT NULL";

            ds.Provider.AddParameter("@tasktype_guid", DbType.Guid, tasktype_guid);
            bool result = false;

            try
            {
                if (ds.Provider.DataTable(sql).Rows.Count > 0)
                    result = true;
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }

            return result;
        }


        /// <summary>
        /// Returns the affected row count as an object: 1 when the row was restored, and 0 for an
        /// unknown GUID or a failed update.
        /// </summary>
        public Object UnDelete(string tasktype_guid)
        {
            DataService ds = new DataService(_token);

            string sql = @"UPDATE TASK_TYPE  SET DELETED_DATE = NULL, DELETED_BY = NULL WHERE TASK_TYPE_GUID = @tasktype_guid";

            ds.Provider.AddParameter("@tasktype_guid", DbType.Guid, tasktype_guid);

            int rows = 0;

            try
            {
                rows = ds.Provider.ExecuteNonQuery(sql);

            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }

            return rows;
        }

        #region Private Members

        /// <summary>
        /// Used to generate objects for use in this class. Not generally intended for external use.
        /// </summary>
        private TaskType GetTaskTypeFromDataRow(DataRow r)
        {

            // Reads exactly the seven columns that List and ListAll select.
            TaskType Task_Type = new TaskType();
            Task_Type.SID = ParseGuid(r["TASK_TYPE_GUID"]);
            // A NULL TASK_TYPE_ID becomes 0.
            Task_Type.ID = r["TASK_TYPE_ID"] == DBNull.Value ? 0 : int.Parse(r["TASK_TYPE_ID"].ToString());
            // NULL text columns become empty strings, because DBNull.ToString() is empty. Name,
            // Shape and Image are trimmed.
            Task_Type.Name = r["TASK_TYPE_NAME"].ToString().Trim();
            Task_Type.PluginID = ParseGuid(r["PLUG_IN_GUID"]);
            // NULL means false. Any other value is parsed as an integer, and any non-zero number
            // is true: "1" gives true and "0" gives false.
            Task_Type.IsSystem = r["IS_SYSTEM"] == DBNull.Value ? false : Convert.ToBoolean(int.Parse(r["IS_SYSTEM"].ToString()));
            Task_Type.Shape = r["SHAPE"].ToString().Trim();
            Task_Type.Image = r["IMAGE"].ToString().Trim();
            return Task_Type;
        }


        #endregion

    }

}
