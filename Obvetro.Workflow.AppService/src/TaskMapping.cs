/*
 * Maps PROCESS_TASK_MAPPING rows to TaskMapping objects and writes new ones back.
 * TaskMappingService opens a new DataService per call, binds its values as parameters, runs plain
 * SQL, and turns each row into a TaskMapping through GetTaskMappingFromDataRow, which List and
 * Select share. Rows with a DELETED_DATE are left out of both reads. Database errors are logged
 * and not rethrown: reads then return an empty or partial list or null, and Insert returns the
 * exception message.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Each property holds one PROCESS_TASK_MAPPING column: TaskID is PROCESS_TASK_GUID, KeyID is
    /// MAPPING_KEY, Text is MAPPING_TEXT, Type is DATA_TYPE, Value is DEFAULT_VALUE and Expose is
    /// MAPPING_EXPOSE. SID comes from the base object and holds PROCESS_TASK_MAPPING_GUID.
    /// </summary>
    public class TaskMapping : BaseObject
    {
        public TaskMapping()
        {

        }
        public TaskMapping(Token t)
        {
            _token = t;
            tv = true;
        }
        public TaskMapping(Token t, string sid)
        {
            Task.TaskService tasksvc = new Task.TaskService(t);
            _token = t;
             
        }

        #region Properties

        public string TaskID { get; set; }
        public string KeyID { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Stored as an integer in MAPPING_EXPOSE, not as a boolean.
        /// </summary>
        public int Expose { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// List and Select both sort on this column, so it sets the order in which a task's
        /// mappings are returned.
        /// </summary>
        public int Ordinal { get; set; }
        public string Filter { get; set; }
        public string FilterType { get; set; }
        public string QuestionType { get; set; }
        public string QuestionID { get; set; }

        #endregion

    }

    public class TaskMappingList : List<TaskMapping>
    {
        public TaskMappingList() { }
    }

    /// <summary>
    /// This task offers the services to find and select information about task mappings
    /// </summary>
    public class TaskMappingService : BaseService
    {
        /// <summary>
        /// If the token is missing or invalid, the object will not be created and an 
        /// exception is thrown.
        /// </summary>
        /// <param name="t">A valid database token.</param>
        public TaskMappingService(Token t) : base(t) { }

        /// <summary>
        /// Returns a list of task mappings of the given task.
        /// </summary>
        /// <param name="task_id">The ID of the task in the database.</param>
        /// <returns>A list of TaskMapping objects.</returns>
        public TaskMappingList List(string task_id)
        {
            DataService dataservice = new DataService(_token);

            TaskMappingList tasklist = new TaskMappingList();
            DataTable table = new DataTable();

            // Only mappings of the given task that are not soft-deleted are selected.
            string sql = @"SELECT PROCESS_TASK_MAPPING_GUID
              ,PROCESS_TASK_GUID
              ,MAPPING_KEY
              ,MAPPING_TEXT
              ,MAPPING_EXPOSE
              ,DATA_TYPE
              ,FILTER
              ,FILTER_TYPE
              ,QUESTION_ID
              ,QUESTION_TYPE                
              ,DEFAULT_VALUE
              ,ORDINAL
              FROM PROCESS_TASK_MAPPING 
                        WHERE PROCESS_TASK_GUID = @process_task_guid AND PROCESS_TASK_MAPPING.DELETED_DATE IS NULL ";
                        

            // The text above ends in a space, which keeps this clause apart from the preceding
            // condition.
            sql += "ORDER BY ORDINAL";

            dataservice.Provider.AddParameter("@process_task_guid", DbType.Guid, task_id);
    

            try
            {
                // Each row is converted as it is read. If one row fails to convert, the catch
                // below stops the loop and the rows added so far are still returned.
                foreach (DataRow row in dataservice.Provider.DataTable(sql).Rows)
                {
                    TaskMapping task = GetTaskMappingFromDataRow(row);
                    tasklist.Add(task);
                }
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }

            return tasklist;
        }

        /// <summary>
        /// Returns the non-deleted mapping with the given key on the given task. If several rows
        /// share that key, the one with the lowest ORDINAL is returned. Returns null when none
        /// match or the query fails.
        /// </summary>
        public TaskMapping Select(string process_task_id,string task_mapping_key)
        {
            DataService dataservice = new DataService(_token);

            TaskMappingList tasklist = new TaskMappingList();
            DataTable table = new DataTable();

            string sql = @"SELECT PROCESS_TASK_MAPPING_GUID
              ,PROCESS_TASK_GUID
              ,MAPPING_KEY
              ,MAPPING_TEXT
              ,MAPPING_EXPOSE
              ,DATA_TYPE
              ,FILTER
              ,FILTER_TYPE
              ,QUESTION_ID
              ,QUESTION_TYPE
              ,DEFAULT_VALUE
              ,ORDINAL
              FROM PROCESS_TASK_MAPPING 
                        WHERE PROCESS_TASK_GUID = @process_task_guid AND 
            MAPPING_KEY = @mapping_key AND 
            PROCESS_TASK_MAPPING.DELETED_DATE IS NULL ";

            sql += "ORDER BY ORDINAL";

            dataservice.Provider.AddParameter("@process_task_guid", DbType.Guid, process_task_id);

            dataservice.Provider.AddParameter("@mapping_key", DbType.String, task_mapping_key);

            TaskMapping taskRow = null;
            try
            {
                table = dataservice.Provider.DataTable(sql);
                // With no matching row, taskRow keeps its null value.
                if(table.Rows.Count > 0)
                {
                    taskRow = GetTaskMappingFromDataRow(table.Rows[0]);
                }
               
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }

            return taskRow;
        }

        /// <summary>
        /// On success, returns the value ExecuteNonQuery gives back. On failure, returns the
        /// exception message as a string, so callers have to check the type of the result. The
        /// caller must set SID, because it is written as the new row's key.
        /// </summary>
        public Object Insert(TaskMapping taskmapping)
        {
            Object result = 0;

            DataService dataservice = new DataService(_token);
            string sql = @"INSERT INTO PROCESS_TASK_MAPPING
                         (PROCESS_TASK_MAPPING_GUID,PROCESS_TASK_GUID, MAPPING_KEY, MAPPING_TEXT,
                          DEFAULT_VALUE, DATA_TYPE, ORDINAL, FILTER, FILTER_TYPE, QUESTION_ID, QUESTION_TYPE, MAPPING_EXPOSE, CREATED_DATE, CREATED_BY)
                      VALUES(@taskmapping_guid,@task_guid,
                      @keyid, @text, @value, @type, @ordinal, @filter, @filtertype, @questionid, @questiontype, @expose, @created_date, @created_by)";

            dataservice.Provider.AddParameter("@taskmapping_guid", DbType.Guid, taskmapping.SID);
            dataservice.Provider.AddParameter("@task_guid", DbType.Guid, taskmapping.TaskID);
            dataservice.Provider.AddParameter("@keyid", DbType.String, taskmapping.KeyID);
            dataservice.Provider.AddParameter("@text", DbType.String, taskmapping.Text);
            dataservice.Provider.AddParameter("@type", DbType.String, taskmapping.Type);
            dataservice.Provider.AddParameter("@value", DbType.String, taskmapping.Value);
            dataservice.Provider.AddParameter("@ordinal", DbType.Int32, taskmapping.Ordinal);
            dataservice.Provider.AddParameter("@expose", DbType.Int32, taskmapping.Expose);
            dataservice.Provider.AddParameter("@filter", DbType.String, taskmapping.Filter);
            dataservice.Provider.AddParameter("@filtertype", DbType.String, taskmapping.FilterType);
            dataservice.Provider.AddParameter("@questionid", DbType.String, taskmapping.QuestionID);
            dataservice.Provider.AddParameter("@questiontype", DbType.String, taskmapping.QuestionType);
            // Creation time is stored in UTC and the creator is the token's user.
            dataservice.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
            dataservice.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);

            try
            {
                result = dataservice.Provider.ExecuteNonQuery(sql);

            }
            catch (Exception ex)
            {
                LogError(ex, sql);
                result = ex.Message;
            }

            return result;
        }


        #region Private Members

        /// <summary>
        /// Used to generate objects for use in this class. Not generally intended for external use.
        /// </summary>
        private TaskMapping GetTaskMappingFromDataRow(DataRow r)
        {
            // Reads every column by name, so the row must contain all twelve columns that List and
            // Select select.
            TaskMapping task = new TaskMapping();
            task.SID = ParseGuid(r["PROCESS_TASK_MAPPING_GUID"]);
            task.TaskID = ParseGuid(r["PROCESS_TASK_GUID"]);
            // int.Parse throws on a NULL MAPPING_EXPOSE or ORDINAL, because DBNull.ToString() is
            // an empty string. Text columns that are NULL become empty strings, not null.
            task.Expose = int.Parse(r["MAPPING_EXPOSE"].ToString());
            task.Type = r["DATA_TYPE"].ToString();
            task.KeyID = r["MAPPING_KEY"].ToString();
            task.Text = r["MAPPING_TEXT"].ToString();
            task.Value = r["DEFAULT_VALUE"].ToString();
            task.Ordinal = int.Parse(r["ORDINAL"].ToString());
            task.Filter = r["FILTER"].ToString();
            task.FilterType = r["FILTER_TYPE"].ToString();
            task.QuestionType = r["QUESTION_TYPE"].ToString();
            task.QuestionID = r["QUESTION_ID"].ToString();

            return task;
        }

        #endregion

    }

}
