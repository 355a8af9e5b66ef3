using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;
using System.IO;
#if (!_COMPACT)
using System.Web.Services;
using System.Web.Services.Protocols;
#endif
using System.Linq;
using Obvetro.Workflow.AppService.FormBuilder;
using System.Collections;
using Obvetro.Workflow.AppService.Files;
using System.Dynamic;
using System.Configuration;

namespace Obvetro.Workflow.AppService
{
    #region Request Info
    /// <summary>
    /// Contains all configuration information relative to a single task.
    /// </summary>
    [ReportAttribute("Root Task Info"), DBColumn("PROCESS_TASK"), WebServiceExposeAttribute("Task")]
    public class Task : BaseObject
    {
        private string _processid;
        private string _tasktypesid;
        private string _tasktypename;
        private int _tasktypeid;
        private string _name;
        private string _pluginid;
        private string _internalnotes;
        private string _helpnotes;
        private string _childprocessname;
        private TaskAttributeList _attributes = new TaskAttributeList();
        private TaskMappingList _mappings = new TaskMappingList();
        private TransitionList _transitions = new TransitionList();
        private ConditionList _conditions = new ConditionList();
        private List<GroupMember> _recipientlist = new List<GroupMember>();
        private TaskQueueRank _taskqueuerank = TaskQueueRank.UserRanked;
        private Transition _endingtransition;
        private bool _endprocess;
        private bool _canreassign;
        private bool _reassignall;
        private bool _expanddata;
        private bool _excludehistory = false;
        private bool _showrequesthistory = true;
        private bool _cancancel;
        private bool _expandrequesthistory = false;
        private bool _setMilestone = false;
        private YesNo _remindermanager;
        private string _milestoneText = "";
        private string _notifysubj;
        private string _notifybody;
        private string _notifyattachmentsids;
        private string _notifyattachmentnames;
        private bool _sendemail = true;
        private EmailFormat _emailformat = EmailFormat.HTML;
        private string _recipientprocessing = "Single";
        private int _attribute_count;
        internal int _recipient_count;
        private string _parenttask_sid;
        private string _tasktypecolor;
        private int _statevalbm;
        private string _styletemplate = "default.xsl";
        private string _priority = string.Empty;
        private Form _form;
        private string _dynamictaskname;
        private string _dynamicrequestname;
        private string _emailurloverride;
        private string _emailfromoverride;

        public Task()
        {
            _seqcolumn = "PROCESS_TASK_ID";
        }

        public Task(Token t)
        {
            _token = t;
            tv = true;
            _seqcolumn = "PROCESS_TASK_ID";
        }

        public Task(Token t, string id)
        {
            new TaskService(t);
            _token = t;
        }

        #region TaskService
        public class TaskService : BaseService
        {
            public TaskService(Token t) : base(t) { }
            /// <summary>
            /// Default method of listing tasks associated with a process.
            /// </summary>
            /// <param name="processid">The Process ID</param>
            /// <returns>A list of Task objects associated with the process.</returns>
            public TaskList List(string processid)
            { return List(processid, "TaskQueueRank, CreatedDate"); }

            /// <summary>
            /// Default method of listing tasks associated with a process with custom sorting
            /// </summary>
            /// <param name="processid">The Process ID</param>
            /// <param name="sort">Comma delimited fields and sort direction for custom sorting</param>
            /// <returns>A list of Tasks objects associated with the process.</returns>
            public TaskList List(string processid, string sort)
            {
                string q = @"SELECT PROCESS_TASK_GUID, PROCESS_TASK_ID, PROCESS_GUID, TASK_TYPE_GUID, TASK_TYPE_ID, TASK_TYPE_NAME, COMPLETION_TASK, PLUG_IN_GUID, TASK_NAME, STYLE_TEMPLATE, EXCLUDE_HISTORY, SHOW_REQUEST_HIST, EXPAND_REQUEST_HIST, 
                                SET_MILESTONE, MILESTONE_TEXT, SEND_EMAIL, EMAIL_FORMAT, DYNAMIC_TASK_NAME, DYNAMIC_REQUEST_NAME, EMAIL_URL_OVERRIDE, EMAIL_FROM_OVERRIDE,
                                TASK_QUEUE_RANK, INTERNAL_NOTES, HELP_NOTES, CAN_REASSIGN, REASSIGN_ALL, EXPAND_DATA, CAN_CANCEL, CREATED_DATE, MODIFIED_DATE, ATTRIBUTE_COUNT, RECIPIENT_COUNT, IMAGE, LOOPBACK_EVAL,PRIORITY,
                                COMPLETE_TIME, TIMEOUT_TIME, REMINDER_TIME, REMIND_MANAGER, NOTIFICATION_SUBJ, NOTIFICATION_BODY, RECIPIENT_PROCESSING
                            FROM VW_PROCESS_TASKS
                            WHERE PROCESS_GUID = @process_guid AND DELETED_DATE IS NULL
                            ORDER BY CREATED_DATE";
                TaskList lst = new TaskList();
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();

                ds.Provider.AddParameter("@process_guid", DbType.Guid, processid);

                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(q).Rows)
                    {
                        Task task = GetTaskFromDataRow(r);
                        lst.Add(task);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, q);
                }

                if (sort == string.Empty) sort = "TaskQueueRank, CreatedDate";
                var comparer = new DynamicComparer<Task>(sort);
                lst.Sort(comparer.Compare);

                return lst;
            }
            public TaskList ListDetail(string processid, string sort)
            {
                string q = @"SELECT PROCESS_TASK_GUID, PROCESS_TASK_ID, PROCESS_GUID, TASK_TYPE_GUID, PLUG_IN_GUID, TASK_TYPE_NAME, COMPLETION_TASK, TASK_TYPE_ID, TASK_NAME, COMPLETION_TASK, INTERNAL_NOTES, HELP_NOTES, TASK_QUEUE_RANK, CAN_REASSIGN,STYLE_TEMPLATE, EXCLUDE_HISTORY, SHOW_REQUEST_HIST, EXPAND_REQUEST_HIST, 
                            SET_MILESTONE, MILESTONE_TEXT, SEND_EMAIL, EMAIL_FORMAT,DYNAMIC_TASK_NAME, DYNAMIC_REQUEST_NAME, EMAIL_URL_OVERRIDE, EMAIL_FROM_OVERRIDE,
                            REASSIGN_ALL, EXPAND_DATA, CAN_CANCEL, COMPLETE_TIME, TIMEOUT_TIME, REMINDER_TIME, REMIND_MANAGER, RECIPIENT_PROCESSING, NOTIFICATION_SUBJ, NOTIFICATION_BODY,IMAGE, LOOPBACK_EVAL,PRIORITY
                           FROM VW_PROCESS_TASKS
                            WHERE PROCESS_GUID = @process_guid AND DELETED_DATE IS NULL
                            ORDER BY CREATED_DATE";
                TaskList lst = new TaskList();
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();

                ds.Provider.AddParameter("@process_guid", DbType.Guid, processid);

                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(q).Rows)
                    {
                        Task task = GetTaskFromDataRow(r);
                        lst.Add(task);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, q);
                }

                if (sort == string.Empty) sort = "TaskQueueRank, CreatedDate";
                var comparer = new DynamicComparer<Task>(sort);
                lst.Sort(comparer.Compare);

                return lst;
            }
            public TaskList DestinationList(string filter)
            {
                string q = @"SELECT PROCESS_TASK_GUID, PROCESS_TASK_ID, PROCESS_GUID, TASK_TYPE_GUID, TASK_TYPE_ID, TASK_TYPE_NAME, COMPLETION_TASK, PLUG_IN_GUID, TASK_NAME, INTERNAL_NOTES, HELP_NOTES, TASK_QUEUE_RANK, CAN_REASSIGN, REASSIGN_ALL, EXPAND_DATA, CAN_CANCEL, IMAGE, LOOPBACK_EVAL,PRIORITY 
                                FROM VW_PROCESS_TASKS 
                                WHERE PROCESS_GUID = (SELECT PROCESS_GUID FROM PROCESS_TASK WHERE PROCESS_TASK_GUID = @process_task_guid) AND PROCESS_TASK_GUID != @process_task_guid AND DELETED_DATE IS NULL AND TASK_QUEUE_RANK != 'Initialization' 
                                ORDER BY CREATED_DATE";
                TaskList lst = new TaskList();
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();

                ds.Provider.AddParameter("@process_task_guid", DbType.Guid, filter);

                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(q).Rows)
                    {
                        Task task = GetTaskFromDataRow(r);
                        lst.Add(task);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, q);
                }
                return lst;
            }
            public List<Task> LaunchList(string process_id, string task_id = null)
            {
                List<Task> lst = new List<Task>();
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();
                string sql = @"SELECT PROCESS_TASK_GUID, PROCESS_TASK_ID, PROCESS_GUID, TASK_TYPE_GUID, TASK_TYPE_ID, TASK_TYPE_NAME, COMPLETION_TASK, PLUG_IN_GUID, TASK_NAME, INTERNAL_NOTES, HELP_NOTES, TASK_QUEUE_RANK, CAN_REASSIGN, REASSIGN_ALL, EXPAND_DATA, CAN_CANCEL, IMAGE, LOOPBACK_EVAL, STYLE_TEMPLATE,PRIORITY
                             FROM VW_PROCESS_TASKS 
                             WHERE PROCESS_GUID = @process_guid  AND PROCESS_TASK_GUID != @process_task_guid AND DELETED_DATE IS NULL AND TASK_QUEUE_RANK != @rank 
                             ORDER BY CREATED_DATE";
                ds.Provider.AddParameter("@process_guid", DbType.Guid, process_id);
                ds.Provider.AddParameter("@process_task_guid", DbType.Guid, task_id ?? Guid.Empty.ToString());
                ds.Provider.AddParameter("@rank", DbType.String, "Completion");
                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(sql).Rows)
                    {
                        Task task = GetTaskFromDataRow(r);
                        lst.Add(task);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, sql);
                }
                return lst;
            }
            /// <summary>
            /// List all tasks within a process and all initiating sub process tasks (recursively)
            /// </summary>
            /// <param name="process_sid"></param>
            /// <returns></returns>
            public List<Task> FullList(string process_sid)
            {
                List<Task> tasks = LaunchList(process_sid, null);
                List<Task> initTasks = tasks.Where(t => t.TaskTypeSID.Equals("3ca34a27-2b31-4243-93f2-fe436083210a", StringComparison.OrdinalIgnoreCase)).ToList();
                var attributeService = new TaskAttributeService(_token);
                initTasks.ForEach(t =>
                {
                    var attributes = attributeService.List(t.SID, t.PlugInID);
                    if (attributes.Count > 0)
                    {
                        string pid = attributes.Where(a => a.KeyID == "Process ID").First().Value;
                        TaskList childTasks = this.List(pid);

                        childTasks.ForEach(x =>
                            {
                                x.ParentTaskSID = t.SID;
                                x.Name = t.Name + ": " + x.Name;
                            });
                        tasks.InsertRange(tasks.IndexOf(t), childTasks);
                    }
                    tasks.Remove(t);
                });
                LoadParentProcess(tasks,process_sid);
                return tasks;
            }
            //loads tasks from process initialization task that initialized the child process
            private void LoadParentProcess(List<Task> tasks, string process_sid)
            {
                var pp = GetCachedObject(CacheSettingKey.ParentTasks, process_sid);
                if (pp == null)
                {
                    //no cached value, fetch from db and create cache value. 
                    //then return task list
                    List<Task> Parents = new List<Task>();
                    TaskAttributeService attributeService = new TaskAttributeService(_token);
                    Process.ProcessService pService = new Process.ProcessService(_token);
                    var initiators = attributeService.ListValueMatches("Process ID", process_sid);
                    foreach (TaskAttribute ia in initiators)
                    {
                        string initiatingTaskSID = this.Select(ia.TaskID).First().ProcessID;
                        string processname = pService.Select(initiatingTaskSID).First().Name;
                        TaskList initTasksParents = this.List(initiatingTaskSID);
                        initTasksParents.ForEach(x =>
                        {
                            x.Name = processname + ": " + x.Name;

                        });
                        Parents.InsertRange(0, initTasksParents);
                    }
                    tasks.InsertRange(0, Parents);
                    this.SetCachedObject(CacheSettingKey.ParentTasks, Parents, process_sid);
                }
                else
                {
                    tasks.InsertRange(0, (List<Task>)pp);
                }
            }

            /// <summary>
            /// Get the task name associated with a task id
            /// </summary>
            /// <param name="sid">Task ID</param>
            /// <returns>Task Name</returns>
            public string GetTaskName(string sid)
            {
                string q = @"SELECT TASK_NAME FROM PROCESS_TASK 
                            WHERE PROCESS_TASK_GUID = @process_task_guid";

                TaskList lst = new TaskList();
                DataService ds = new DataService(_token);
                string result = string.Empty;

                ds.Provider.AddParameter("@process_task_guid", DbType.Guid, sid);

                try
                {
                    result = ds.Provider.GetScalar(q).ToString();
                }
                catch (Exception e)
                {
                    LogError(e, q);
                }
                return result;
            }
            /// <summary>
            /// Default method for retrieving a task based on it's ID.
            /// </summary>
            /// <param name="sid">The task ID</param>
            /// <returns>Returns a task object which represents the task specified in the SID parameter.</returns>
            public TaskList Select(string sid)
            {
                string q = @"SELECT PROCESS_TASK_GUID, PROCESS_TASK_ID, PROCESS_GUID, TASK_TYPE_GUID, PLUG_IN_GUID, TASK_TYPE_NAME, COMPLETION_TASK, TASK_TYPE_ID, TASK_NAME, COMPLETION_TASK, INTERNAL_NOTES, HELP_NOTES, TASK_QUEUE_RANK, CAN_REASSIGN, REASSIGN_ALL, EXPAND_DATA, CAN_CANCEL, 
                            COMPLETE_TIME, TIMEOUT_TIME, REMINDER_TIME,RECIPIENT_COUNT, REMIND_MANAGER, RECIPIENT_PROCESSING, NOTIFICATION_SUBJ, NOTIFICATION_BODY,ATTACHMENTS, IMAGE, LOOPBACK_EVAL, STYLE_TEMPLATE, EXCLUDE_HISTORY, SHOW_REQUEST_HIST, EXPAND_REQUEST_HIST, 
                            SET_MILESTONE, MILESTONE_TEXT, SEND_EMAIL, EMAIL_FORMAT,PRIORITY, DYNAMIC_TASK_NAME, DYNAMIC_REQUEST_NAME , EMAIL_URL_OVERRIDE, EMAIL_FROM_OVERRIDE 
                            FROM VW_PROCESS_TASKS 
                            WHERE PROCESS_TASK_GUID = @process_task_guid";

                TaskList lst = new TaskList();
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();

                ds.Provider.AddParameter("@process_task_guid", DbType.Guid, sid);

                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(q).Rows)
                    {
                        Task task = GetTaskFromDataRow(r);
                        lst.Add(task);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, q);
                }
                return lst;
            }

            public Task SelectSingleProcessTask(string sid, DataService dServ)
            {
                string q = @"SELECT PROCESS_TASK_GUID, PROCESS_TASK_ID, PROCESS_GUID ,TASK_TYPE_GUID, TASK_NAME, COMPLETION_TASK, 
                    TASK_ORDINAL, RECIPIENT_PROCESSING, INTERNAL_NOTES, HELP_NOTES, TASK_QUEUE_RANK, COMPLETE_TIME,
                    COMPLETE_INTERVAL, TIMEOUT_TIME, TIMEOUT_INTERVAL, REMINDER_TIME, REMINDER_INTERVAL, REMIND_MANAGER, 
                    CAN_REASSIGN, REASSIGN_ALL, EXPAND_DATA, CAN_CANCEL, LOOPBACK_EVAL, CREATED_DATE, CREATED_BY, MODIFIED_DATE,
                    MODIFIED_BY, DELETED_DATE, DELETED_BY, STYLE_TEMPLATE, EXCLUDE_HISTORY, SHOW_REQUEST_HIST, EXPAND_REQUEST_HIST,
                    SET_MILESTONE, MILESTONE_TEXT, SEND_EMAIL, EMAIL_FORMAT, PRIORITY, DYNAMIC_REQUEST_NAME, DYNAMIC_TASK_NAME,
                    EMAIL_URL_OVERRIDE, EMAIL_FROM_OVERRIDE 
                    FROM PROCESS_TASK 
                    WHERE PROCESS_TASK_GUID = @process_task_guid
                    AND DELETED_DATE IS NULL";
                Task task = null;
                DataTable dt = new DataTable();

                dServ.Provider.AddParameter("@process_task_guid", DbType.Guid, sid);

                try
                {
                    DataTable tmpDT = dServ.Provider.DataTable(q, false);
                    dServ.Provider.ClearParameters();

                    foreach (DataRow r in tmpDT.Rows)
                    {
                        task = GetTaskFromDataRow(r);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, q);
                }
                return task;
            }

            /// <summary>
            /// Default method for inserting a new task record. 
            /// </summary>
            /// <param name="task">The Task object to insert.</param>
            /// <returns>Returns the task object (Same object passed in with ID set as well).</returns>
            public Task Insert(Task task)
            { return Insert(task, true); }

            public Task Insert(Task task, bool initializeData)
            {
                DataService ds = new DataService(_token);
                task._token = this._token;
                string getNextOrdinal = @"SELECT count(*) FROM PROCESS_TASK WHERE PROCESS_GUID = @process_guid AND DELETED_DATE IS NULL";
                string q = @"INSERT INTO PROCESS_TASK 
                       (PROCESS_TASK_GUID, PROCESS_TASK_ID, PROCESS_GUID, TASK_TYPE_GUID, TASK_NAME, STYLE_TEMPLATE,TASK_QUEUE_RANK, COMPLETION_TASK, INTERNAL_NOTES, HELP_NOTES, TASK_ORDINAL, CAN_REASSIGN, REASSIGN_ALL, EXPAND_DATA, EXCLUDE_HISTORY, SHOW_REQUEST_HIST, EXPAND_REQUEST_HIST, CAN_CANCEL, 
                       COMPLETE_TIME, TIMEOUT_TIME, REMINDER_TIME, REMIND_MANAGER,RECIPIENT_PROCESSING, LOOPBACK_EVAL, 
                       SET_MILESTONE, MILESTONE_TEXT, SEND_EMAIL, EMAIL_FORMAT, PRIORITY, DYNAMIC_TASK_NAME, DYNAMIC_REQUEST_NAME,
                       EMAIL_URL_OVERRIDE, EMAIL_FROM_OVERRIDE,
                       CREATED_DATE, CREATED_BY)
                       VALUES
                       (@task_guid, @task_id, @process_guid,@task_type_guid,@task_name,@style_template,@task_rank,@completion_task,@internal_notes,@help_notes, @task_ordinal, @can_reassign, @reassign_all, @expand_data,@exclude_history,@show_request_hist,@expand_request_hist,@can_cancel,  
                       @completetime, @timeouttime,@remindertime,@remind_manager,@recipient_processing, @loopback_eval, @set_milestone, @milestone_text, @send_email, @email_format, 
                        @priority, @dynamictaskname, @dynamicrequestname, @emailurloverride, @emailfromoverride, 
                       @created_date,@created_by)";

                ds.Provider.AddParameter("@process_guid", DbType.Guid, task.ProcessID);
                int nextOrdinal = Convert.ToInt32(ds.Provider.GetSingleItem(getNextOrdinal));
                ds.Provider.AddParameter("@task_type_guid", DbType.Guid, task.TaskTypeSID);
                ds.Provider.AddParameter("@task_name", DbType.String, task.Name);
                ds.Provider.AddParameter("@task_rank", DbType.String, task.TaskQueueRank.ToString());
                ds.Provider.AddParameter("@completion_task", DbType.Int32, Convert.ToInt32(task.EndProcess));
                ds.Provider.AddParameter("@internal_notes", DbType.String, task.InternalNotes);
                ds.Provider.AddParameter("@help_notes", DbType.String, task.HelpNotes);
                ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
                ds.Provider.AddParameter("@task_guid", DbType.Guid, task.SID);
                ds.Provider.AddParameter("@task_id", DbType.Int32, task.ID);
                ds.Provider.AddParameter("@completetime", DbType.Int32, task.CompleteTime);
                ds.Provider.AddParameter("@timeouttime", DbType.Int32, task.TimeoutTime);
                ds.Provider.AddParameter("@remindertime", DbType.Int32, task.ReminderTime);
                ds.Provider.AddParameter("@remind_manager", DbType.String, task.RemindManager.ToString());
                ds.Provider.AddParameter("@process_guid", DbType.Guid, task.ProcessID);
                ds.Provider.AddParameter("@task_ordinal", DbType.Int32, nextOrdinal + 1);
                ds.Provider.AddParameter("@can_reassign", DbType.Int32, Convert.ToInt32(task.CanReassign));
                ds.Provider.AddParameter("@reassign_all", DbType.Int32, Convert.ToInt32(task.ReassignAll));
                ds.Provider.AddParameter("@expand_data", DbType.Int32, Convert.ToInt32(task.ExpandData));
                ds.Provider.AddParameter("@show_request_hist", DbType.Int32, Convert.ToInt32(task.ShowRequestHistory));
                ds.Provider.AddParameter("@expand_request_hist", DbType.Int32, Convert.ToInt32(task.ExpandRequestHistory));
                ds.Provider.AddParameter("@exclude_history", DbType.Int32, Convert.ToInt32(task.ExcludeHistory));
                ds.Provider.AddParameter("@set_milestone", DbType.Int32, Convert.ToInt32(task.SetMilestone));
                ds.Provider.AddParameter("@milestone_text", DbType.String, task.MilestoneText);
                ds.Provider.AddParameter("@send_email", DbType.Int32, Convert.ToInt32(task.SendEmail));
                ds.Provider.AddParameter("@email_format", DbType.String, task.EmailFormat.ToString());
                ds.Provider.AddParameter("@dynamictaskname", DbType.String, task.DynamicTaskName);
                ds.Provider.AddParameter("@dynamicrequestname", DbType.String, task.DynamicRequestName);
                ds.Provider.AddParameter("@emailurloverride", DbType.String, task.EmailUrlOverride);
                ds.Provider.AddParameter("@emailfromoverride", DbType.String, task.EmailFromOverride);
                ds.Provider.AddParameter("@priority", DbType.String, task.Priority.ToString());
                ds.Provider.AddParameter("@can_cancel", DbType.Int32, Convert.ToInt32(task.CanCancel));
                ds.Provider.AddParameter("@recipient_processing", DbType.String, task.RecipientProcessing);
                ds.Provider.AddParameter("@loopback_eval", DbType.Int32, task._statevalbm);
                ds.Provider.AddParameter("@style_template", DbType.String, task.StyleTemplate);


                if (ds.Provider.ExecuteNonQuery(q) != 0)
                {
                    InsertTaskNotification(task);
                    MarkTaskProcessUpdated(task);
                }
                if (initializeData)
                {
                    this.UpdateTransitions(task);
                }
                
                task = Select(task.SID).First();
                if (task.TaskTypeName == "Milestone")
                {

                    if (initializeData)
                    {
                        var ta = new TaskAttribute();
                        ta.TaskID = task.SID;
                        ta.PlugInID = task.PlugInID;
                        ta.KeyID = "Milestone";
                        ta.Type = "List";
                        ta.Value = task.Name;
                        ta.Ordinal = 1;
                        new TaskAttributeService(_token).Insert(ta);
                    }
                }

                return task;
            }
            /// <summary>
            /// Temporary method for tracking a task's template (possibly wrong or changed during an instance)
            /// </summary>
            /// <param name="task"></param>
            /// <param name="itask_sid"></param>
            /// <param name="itaskBaseNotGuid"></param>
            /// <returns></returns>
            public Task InsertInstanceRecord(Task task, string itask_sid, out string itaskBaseNotGuid)
            {
                itaskBaseNotGuid = string.Empty;
                DataService ds = new DataService(_token);

                string q = @"INSERT INTO INSTANCE_TASK_BASE
                       (ITASK_BASE_GUID,ITASK_GUID, PROCESS_TASK_GUID, PROCESS_TASK_ID, PROCESS_GUID, TASK_TYPE_GUID, TASK_NAME, STYLE_TEMPLATE,TASK_QUEUE_RANK, COMPLETION_TASK, INTERNAL_NOTES, HELP_NOTES, CAN_REASSIGN, REASSIGN_ALL, EXPAND_DATA, EXCLUDE_HISTORY, SHOW_REQUEST_HIST, EXPAND_REQUEST_HIST, CAN_CANCEL, LOOPBACK_EVAL, 
                       RECIPIENT_PROCESSING, COMPLETE_TIME, TIMEOUT_TIME, REMINDER_TIME, REMIND_MANAGER,SET_MILESTONE, MILESTONE_TEXT, 
                       DYNAMIC_TASK_NAME, DYNAMIC_REQUEST_NAME, EMAIL_URL_OVERRIDE, EMAIL_FROM_OVERRIDE, SEND_EMAIL, EMAIL_FORMAT,PRIORITY,
                       CREATED_DATE, CREATED_BY)
                       SELECT 
                       @itask_base_guid,@itask_guid,PROCESS_TASK_GUID, PROCESS_TASK_ID, PROCESS_GUID, TASK_TYPE_GUID, @task_name, STYLE_TEMPLATE,TASK_QUEUE_RANK, COMPLETION_TASK, INTERNAL_NOTES, HELP_NOTES, CAN_REASSIGN, REASSIGN_ALL, EXPAND_DATA, EXCLUDE_HISTORY, SHOW_REQUEST_HIST, EXPAND_REQUEST_HIST, CAN_CANCEL, LOOPBACK_EVAL, 
                       RECIPIENT_PROCESSING, COMPLETE_TIME, TIMEOUT_TIME,  REMINDER_TIME,  REMIND_MANAGER, SET_MILESTONE, MILESTONE_TEXT, 
                       DYNAMIC_TASK_NAME, DYNAMIC_REQUEST_NAME, EMAIL_URL_OVERRIDE,  EMAIL_FROM_OVERRIDE, SEND_EMAIL, EMAIL_FORMAT,PRIORITY,
                       @created_date, @created_by
                       FROM VW_PROCESS_TASKS WHERE PROCESS_TASK_GUID = @task_guid";

                ds.Provider.AddParameter("@created_date", DbType.DateTime, System.DateTime.UtcNow);
                ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
                ds.Provider.AddParameter("@task_guid", DbType.Guid, task.SID);
                ds.Provider.AddParameter("@itask_base_guid", DbType.Guid, Guid.NewGuid().ToString());
                ds.Provider.AddParameter("@itask_guid", DbType.Guid, itask_sid);
                ds.Provider.AddParameter("@task_name", DbType.String, task.Name);
                try
                {
                    if (ds.Provider.ExecuteNonQuery(q) != 0)
                    {

                        ds.Provider.AddParameter("@created_date", DbType.DateTime, System.DateTime.UtcNow);
                        ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
                        ds.Provider.AddParameter("@task_guid", DbType.Guid, task.SID);
                        var id_id_not_guid = NewSeqGuid();
                        ds.Provider.AddParameter("@itask_base_not_guid", DbType.Guid, id_id_not_guid);
                        ds.Provider.AddParameter("@itask_guid", DbType.Guid, itask_sid);
                        q = @"INSERT INTO INSTANCE_TASK_BASE_NOT 
                              (ITB_NOT_GUID,ITASK_GUID,PROCESS_TASK_GUID,NOTIFICATION_SUBJ,NOTIFICATION_BODY,ATTACHMENTS, CREATED_DATE,CREATED_BY)
                              SELECT @itask_base_not_guid,@itask_guid,PROCESS_TASK_GUID, NOTIFICATION_SUBJ, NOTIFICATION_BODY,ATTACHMENTS, @created_date, @created_by
                              FROM VW_PROCESS_TASKS WHERE PROCESS_TASK_GUID = @task_guid";
                        ds.Provider.ExecuteNonQuery(q);
                        itaskBaseNotGuid = id_id_not_guid.ToString();
                    }
                    
                }
                catch (Exception ex)
                {
                    LogError(ex, q);
                    throw ex;
                }
                return task;
            }
            /// <summary>
            /// Inserts Task transitions without saving the task object. Can be used when only updating the transitions.
            /// </summary>
            /// <param name="task">Task object</param>
            /// <remarks>Task transitions are supposed to be deleted as well but is not yet supported.</remarks>
            public void UpdateTransitions(Task task)
            {
                TransitionService ts = new TransitionService(this._token);

                ConditionService cs = new ConditionService(this._token);

                if (task.Transitions.Count > 0)
                {
                    foreach (Transition tr in task.Transitions)
                    {
                        tr.DestinationTaskID = task.SID;

                        if (ts.CheckExists(tr) == null)
                        {
                            ts.Insert(tr);

                            cs.InsertConditionFromTransition(tr);
                        }
                    }
                }
                Transition ntr = new Transition();
                ntr.SourceTaskID = task.SID;
                ntr.SourceState = TaskState.Completed;
                ntr.DestinationTaskID = this.CompletionTaskID(task.ProcessID);
                ntr.Type = TransitionType.Initiating;
                if (task.TaskTypeSID.Equals("3CA34A27-2B31-4243-93F2-FE436083210A", StringComparison.InvariantCultureIgnoreCase))
                {
                    ntr.SourceParentTaskID = task.SID;
                    Task endTask = this.GetChildProcessEndTask(task);
                    if (endTask != null)
                    {
                        ntr.SourceTaskID = endTask.SID;
                    }
                    
                }

                var exists = ts.CheckExists(ntr);

                if (task.EndProcess)
                {
                    //if the transition has been setup to become a completion transition make sure there's a link from 
                    //this task to the completion task.

                    if (exists == null)
                    {
                        ts.Insert(ntr);
                        cs.InsertConditionFromTransition(ntr);
                    }
                }
                else if (!task.EndProcess && exists != null)
                {
                    //if previously an ending transition delete this transition.

                    ts.Delete(exists);
                    cs.DeleteTransitionMatches(ntr.SourceTaskID, ntr.DestinationTaskID, ntr.Type, ntr.SourceState.ToString());
                }

                this.MarkTaskProcessUpdated(task);
            }

            private void InsertTaskNotification(Task task)
            {
                TaskTypeService ttServ = new TaskTypeService(_token);
                NotificationTemplateService templServ = new NotificationTemplateService(_token);
                if (task.TaskQueueRank == TaskQueueRank.UserRanked)
                {
                    TaskType type = ttServ.ListCached().First(t => t.SID == task.TaskTypeSID);
                    NotificationTemplate template = templServ.GetTemplate(type.Name);

                    if (!string.IsNullOrEmpty(task.NotifyBody))
                    {
                        template.Body = task.NotifyBody;
                    }
                    else if (template.Body.IndexOf("<pre>", StringComparison.OrdinalIgnoreCase) == -1 && template.Body.IndexOf("<br />", StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        //convert new lines to HTML line breaks
                        template.Body = template.Body.Replace("\n", "<br />");
                    }

                    if (!string.IsNullOrEmpty(task.NotifySubj)) { template.Subject = task.NotifySubj; }

                    // The execution mode is the task type template's (TASK_TYPE rows carry none).
                    if (!type.IsSystem || template.TaskTypeName != "_default" || new TaskEngine(_token).GetTaskTypeMappings().Exists(m => m.SID.Equals(type.SID, StringComparison.OrdinalIgnoreCase) && m.TaskType.ExecutionMode == TaskExecutionMode.SystemWithNotification))
                    {
                        DataService ds = new DataService(_token);

                        ds.Provider.AddParameter("@created_date", DbType.DateTime, System.DateTime.UtcNow);
                        ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
                        ds.Provider.AddParameter("@task_not_guid", DbType.Guid, NewSeqGuid());
                        ds.Provider.AddParameter("@task_guid", DbType.Guid, task.SID);
                        ds.Provider.AddParameter("@subj", DbType.String, template.Subject);
                        ds.Provider.AddParameter("@body", DbType.String, template.Body);

                        string q = @"INSERT INTO PROCESS_TASK_NOTIFICATION
                    (PROCESS_TASK_NOT_GUID,PROCESS_TASK_GUID,NOTIFICATION_SUBJ,NOTIFICATION_BODY,CREATED_DATE,CREATED_BY)
                   VALUES
                      (@task_not_guid,@task_guid,@subj,@body,@created_date,@created_by)";

                        ds.Provider.ExecuteNonQuery(q);

                        MarkTaskProcessUpdated(task);
                    }
                }
            }

            /// <summary>
            /// Updates a task record in the core Task table. 
            /// </summary>
            /// <param name="task">Task object</param>
            /// <returns>Returns update status 0=Failed 1=Success</returns>
            public int Update(Task task)
            {
                DataService ds = new DataService(_token);
                Task orig = Select(task.SID).First();
                if (task.TaskTypeSID != orig.TaskTypeSID)
                { DeleteAllTaskDependentData(orig); }

                string query = @"UPDATE PROCESS_TASK 
                          SET TASK_TYPE_GUID = @task_type_guid, TASK_NAME = @task_name, STYLE_TEMPLATE = @style_template,TASK_QUEUE_RANK = @task_rank,
                           INTERNAL_NOTES = @internal_notes, HELP_NOTES = @help_notes, CAN_REASSIGN = @can_reassign, 
                           CAN_CANCEL = @can_cancel, REASSIGN_ALL = @reassign_all, EXCLUDE_HISTORY = @exclude_history,EXPAND_DATA = @expand_data,
                            SHOW_REQUEST_HIST = @show_request_hist,EXPAND_REQUEST_HIST = @expand_request_hist,
                               COMPLETION_TASK = @completion_task,
                               COMPLETE_TIME = @completetime,
                               TIMEOUT_TIME = @timeouttime,  
                               REMINDER_TIME = @remindertime,
                               REMIND_MANAGER = @remind_manager, 
                               LOOPBACK_EVAL = @loopback_eval,
                               SET_MILESTONE = @set_milestone, MILESTONE_TEXT = @milestone_text,
                               DYNAMIC_REQUEST_NAME = @dynamicrequestname, DYNAMIC_TASK_NAME = @dynamictaskname,
                                EMAIL_URL_OVERRIDE = @emailurloverride, EMAIL_FROM_OVERRIDE = @emailfromoverride,
                               SEND_EMAIL = @send_email, EMAIL_FORMAT = @email_format,
                               PRIORITY = @priority,
                             MODIFIED_DATE = @updated_date, MODIFIED_BY = @updated_by
                            WHERE PROCESS_TASK_GUID = @task_guid";

                ds.Provider.AddParameter("@task_guid", DbType.Guid, task.SID);
                ds.Provider.AddParameter("@task_type_guid", DbType.Guid, task.TaskTypeSID);
                ds.Provider.AddParameter("@task_name", DbType.String, task.Name);
                ds.Provider.AddParameter("@task_rank", DbType.String, task.TaskQueueRank.ToString());
                ds.Provider.AddParameter("@completion_task", DbType.Int32, Convert.ToInt32(task.EndProcess));
                ds.Provider.AddParameter("@internal_notes", DbType.String, task.InternalNotes);
                ds.Provider.AddParameter("@help_notes", DbType.String, task.HelpNotes);
                ds.Provider.AddParameter("@can_reassign", DbType.Int32, Convert.ToInt32(task.CanReassign));
                ds.Provider.AddParameter("@reassign_all", DbType.Int32, Convert.ToInt32(task.ReassignAll));
                ds.Provider.AddParameter("@exclude_history", DbType.Int32, Convert.ToInt32(task.ExcludeHistory));
                ds.Provider.AddParameter("@expand_data", DbType.Int32, Convert.ToInt32(task.ExpandData));
                ds.Provider.AddParameter("@show_request_hist", DbType.Int32, Convert.ToInt32(task.ShowRequestHistory));
                ds.Provider.AddParameter("@expand_request_hist", DbType.Int32, Convert.ToInt32(task.ExpandRequestHistory));
                ds.Provider.AddParameter("@set_milestone", DbType.Int32, Convert.ToInt32(task.SetMilestone));
                ds.Provider.AddParameter("@milestone_text", DbType.String, task.MilestoneText);
                ds.Provider.AddParameter("@dynamicrequestname", DbType.String, task.DynamicRequestName);
                ds.Provider.AddParameter("@dynamictaskname", DbType.String, task.DynamicTaskName);
                ds.Provider.AddParameter("@emailurloverride", DbType.String, task.EmailUrlOverride);
                ds.Provider.AddParameter("@emailfromoverride", DbType.String, task.EmailFromOverride);
                ds.Provider.AddParameter("@send_email", DbType.Int32, Convert.ToInt32(task.SendEmail));
                ds.Provider.AddParameter("@email_format", DbType.String, task.EmailFormat.ToString());
                ds.Provider.AddParameter("@priority", DbType.String, task.Priority);
                ds.Provider.AddParameter("@can_cancel", DbType.Int32, Convert.ToInt32(task.CanCancel));
                ds.Provider.AddParameter("@loopback_eval", DbType.Int32, task._statevalbm);
                ds.Provider.AddParameter("@completetime", DbType.Int32, task.CompleteTime);
                ds.Provider.AddParameter("@timeouttime", DbType.Int32, task.TimeoutTime);
                ds.Provider.AddParameter("@remindertime", DbType.Int32, task.ReminderTime);
                ds.Provider.AddParameter("@remind_manager", DbType.String, task.RemindManager.ToString());
                ds.Provider.AddParameter("@updated_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@updated_by", DbType.Guid, _token.UserID);
                ds.Provider.AddParameter("@style_template", DbType.String, task.StyleTemplate);

                int ret = 0;

                try
                {
                    ret = ds.Provider.ExecuteNonQuery(query);
                    if(ret != 0)
                    {
                       UpdateTaskNotification(new object[][] { new object[] { "SID", task.SID }, new object[] { "EmailFormat", task.EmailFormat.ToString() },
                           new object[] { "EmailUrlOverride", task.EmailUrlOverride }, new object[] { "EmailFromOverride", task.EmailFromOverride }, new object[] { "IncludeAttachments", task.IncludeAttachments },
                           new object[] { "AttachmentsAsLinks", task.AttachmentsAsLinks }, new object[] { "NotifyPreviousTaskCompleter", task.NotifyPreviousTaskCompleter }, new object[] { "NotifySubj", task.NotifySubj }, new object[] { "NotifyBody", task.NotifyBody } });
                    }
                    this.UpdateTransitions(task);
                    MarkTaskProcessUpdated(task);
                }
                catch (Exception e)
                {
                    LogError(e, query);
                }
                return ret;
            }

            public Task UpdateTimeSettings(object timeSettings)
            {
                QueryGenerator qg = new QueryGenerator(_token, true);
                qg.InlineBMaskUpdates = true; //bit columns need to be processed in-line w/ the query
                qg.CreateUpdateStatement("ProcessTask", "SID", null, timeSettings);
                var result = qg.ExecuteQuery(QueryReturnType.NonQuery, qg.Statement);
                Task task = Select(qg.LastKey).First();
                MarkTaskProcessUpdated(task);
                return task;
            }
            public Task UpdateDisplaySettings(object displaySettings)
            {
                QueryGenerator qg = new QueryGenerator(_token, true);

                qg.CreateUpdateStatement("ProcessTask", "SID", null, displaySettings);

                //Handle special case where Style = "0-None" needs to be set to DBNull
                foreach (IDataParameter param in qg.Provider.Parameters)
                {
                    if (param.DbType == DbType.String)
                    {
                        string s = param.Value as string;
                        if (!string.IsNullOrEmpty(s) && s == "0-None")
                        {
                            param.Value = DBNull.Value;
                        }
                    }
                }

                var result = qg.Provider.ExecuteNonQuery(qg.Statement);
                Task task = Select(qg.LastKey).First();
                MarkTaskProcessUpdated(task);
                return task;
            }
            public Task UpdateAdvancedSettings(object advancedSettings)
            {
                QueryGenerator qg = new QueryGenerator(_token, true);
                qg.InlineBMaskUpdates = true; //bit columns need to be processed in-line w/ the query
                qg.CreateUpdateStatement("ProcessTask", "SID", null, advancedSettings);
                var result = qg.Provider.ExecuteNonQuery(qg.Statement);
                Task task = Select(qg.LastKey).First();
                MarkTaskProcessUpdated(task);
                return task;
            }
            public Task ToggleSendEmail(string task_sid, bool sendEmail)
            {
                QueryGenerator qg = new QueryGenerator(_token, true);
                qg.CreateUpdateStatement("ProcessTask", "SID", task_sid, "SendEmail", sendEmail);
                qg.Provider.ExecuteNonQuery(qg.Statement);
                return Select(qg.LastKey).First();
            }

            /// <summary>
            /// Mark the associated task process as 'need update'
            /// </summary>
            public void MarkTaskProcessUpdated(Task task)
            {
                Process.ProcessService pServ = new Process.ProcessService(_token);
                pServ.MarkProcessUpdated(task.ProcessID);
            }

            public Task UpdateTaskNotification(object notificationSettings)
            {
                //since notification settings are spread across two objects we have to parse them here
                QueryGenerator qg = new QueryGenerator(_token, true);
                Dictionary<string, object> settings = (notificationSettings as object[][]).ToDictionary(o => o[0].ToString(), o => o[1]);

                //update settings for this object
                qg.InlineBMaskUpdates = true; //bit columns need to be processed in-line w/ the query
                qg.CreateUpdateStatement("ProcessTask", "SID", settings["SID"],
                    new object[] { "EmailFormat", settings["EmailFormat"], 
                        "EmailUrlOverride",  settings.ContainsKey("EmailUrlOverride") ? settings["EmailUrlOverride"] : string.Empty, 
                        "EmailFromOverride", settings.ContainsKey("EmailFromOverride") ? settings["EmailFromOverride"] : string.Empty, 

                        "IncludeAttachments", settings.ContainsKey("IncludeAttachments") ? settings["IncludeAttachments"] : (object)0, 
                        "AttachmentsAsLinks", settings.ContainsKey("AttachmentsAsLinks") ? settings["AttachmentsAsLinks"] : (object)0,
                        "NotifyPreviousTaskCompleter", settings.ContainsKey("NotifyPreviousTaskCompleter") ? settings["NotifyPreviousTaskCompleter"] : (object)0 });

                qg.Provider.ExecuteNonQuery(qg.Statement);

                //remove column properties and sid for second update
                settings.Remove("EmailFormat");
                settings.Remove("IncludeAttachments");
                settings.Remove("AttachmentsAsLinks");
                settings.Remove("NotifyPreviousTaskCompleter");
                settings.Remove("EmailUrlOverride");
                settings.Remove("EmailFromOverride");

                //update settings for this object: a generated update writes the first key's table only, so one per table
                foreach (var table in settings.Keys.Where(k => k != "SID" && FieldMapper.GetMatch("ProcessTask", k) != null).GroupBy(k => FieldMapper.GetMatch("ProcessTask", k).TableName))
                {
                    qg = new QueryGenerator(_token, true);
                    qg.CreateUpdateStatement("ProcessTask", "SID", settings["SID"], table.ToDictionary(k => k, k => settings[k]));
                    qg.Provider.ExecuteNonQuery(qg.Statement);
                }

                Task task = Select(qg.LastKey).First();

                if (settings.ContainsKey("NotifyAttachmentSIDs") && !string.IsNullOrEmpty(settings["NotifyAttachmentSIDs"].ToString()))
                {
                    string[] s = settings["NotifyAttachmentSIDs"].ToString().Split(',');
                    for (int i = 0; i < s.Length; i++)
                    {
                        SaveAttachedFileForEmail(task.SID, task.ProcessID, s[i]);
                    }
                }

                MarkTaskProcessUpdated(task);
                return task;
            }
            /// <summary>
            /// Copies a file from temporary to permanent task storage
            /// and registers it as a task attachment.
            /// </summary>
            /// <param name="task_sid"></param>
            /// <param name="process_id"></param>
            /// <param name="fileKey"></param>
            /// <returns></returns>
            private string SaveAttachedFileForEmail(string task_sid, string process_id, string fileKey)
            {
                //service
                Attachment.AttachmentService aServ = new Attachment.AttachmentService(this._token);

                //objs related to file
                Attachment a = new Attachment();
                string saveFilePath;
                Dictionary<string, string> d = new Dictionary<string, string>();

                //the file key names a single file directly inside the storage folders
                if (!IsPlainFileName(fileKey))
                {
                    throw new Exception("Unable to store file for attachment");
                }

                //path to store file in permenent storage (from Task)
                var basePath = AttachmentsBasePath;

                string destinationDir = StoragePathCombine(basePath, _token.DataID, "process", process_id, "task", task_sid);

                saveFilePath = destinationDir + StorageDelimeter + fileKey;
                if (!FileExists(saveFilePath))
                {
                    if (!UseCloudFiles && !Directory.Exists(destinationDir))
                    {
                        //create the intermediate directories if they don't exist
                        Directory.CreateDirectory(destinationDir);
                    }

                    var sourcePath = TempStoragePath;

                    string storageFileLocation = Path.Combine(sourcePath, fileKey);

                    if (File.Exists(Path.Combine(sourcePath, fileKey)))
                    {
                        using (StreamReader reader = new StreamReader(storageFileLocation + "_meta"))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                d[line.Split('|')[0]] = line.Split('|')[1];
                            }

                            reader.Close();
                            reader.Dispose();
                        }
                        SaveFileToStorage(storageFileLocation, StoragePathCombine(destinationDir, fileKey));
                        SaveFileToStorage(storageFileLocation + "_meta", StoragePathCombine(destinationDir, fileKey + "_meta"));

                        a.AttachmentType = AttachmentType.File;
                        a.Name = d["formatted_filename"];
                        a.SID = fileKey;
                        a.OwnerType = "Task";
                        a.OwnerSID = task_sid;

                        aServ.Insert(a);

                        Obvetro.Workflow.AppService.Files.Files mongoFiles = new Files.Files(System.Configuration.ConfigurationManager.AppSettings["mongo_connection"], _token.DataID);
                        List<Owner> filesOwners = new List<Owner>();
                        Owner fileOwner = new Owner();
                        fileOwner.ownerType = "Task";
                        fileOwner.ownerSid = task_sid;

                        filesOwners.Add(fileOwner);

                        mongoFiles.UpdateFileOwners(fileKey, filesOwners);

                        return a.SID;
                    }
                    else
                    {
                        throw new Exception("Unable to store file for attachment");
                    }
                }
                return fileKey;
            }

            private static bool IsPlainFileName(string name)
            {
                return !string.IsNullOrEmpty(name)
                    && name != "."
                    && name != ".."
                    && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
            }


            public Task UpdateTaskDetail(object detailSettings)
            {
                QueryGenerator qg = new QueryGenerator(_token, true);
                qg.InlineBMaskUpdates = true; //bit columns need to be processed in-line w/ the query
                qg.CreateUpdateStatement("ProcessTask", "SID", null, detailSettings);
                qg.Provider.ExecuteNonQuery(qg.Statement);
                Task task = Select(qg.LastKey).First();

                if ((detailSettings as object[][]).Any(o => o[0] as string == "EndProcess"))
                {
                    UpdateTransitions(task);
                }

                MarkTaskProcessUpdated(task);
                return task;
            }

            public Task UpdateTaskDynamicNames(object dynamicSettings)
            {
                QueryGenerator qg = new QueryGenerator(_token, true);
                qg.InlineBMaskUpdates = true; //bit columns need to be processed in-line w/ the query
                qg.CreateUpdateStatement("ProcessTask", "SID", null, dynamicSettings);
                qg.Provider.ExecuteNonQuery(qg.Statement);
                Task task = Select(qg.LastKey).First();

                if ((dynamicSettings as object[][]).Any(o => o[0] as string == "EndProcess"))
                {
                    UpdateTransitions(task);
                }

                MarkTaskProcessUpdated(task);
                return task;
            }
            public object UpdateRecipientProcessing(string val, string task_id)
            {
                DataService ds = new DataService(_token);
                string q = @"UPDATE PROCESS_TASK SET RECIPIENT_PROCESSING = @val WHERE PROCESS_TASK_GUID = @task_guid";
                ds.Provider.AddParameter("@task_guid", DbType.Guid, task_id);
                ds.Provider.AddParameter("@val", DbType.String, val);
                Task task = Select(task_id).FirstOrDefault();
                MarkTaskProcessUpdated(task);
                return ds.Provider.ExecuteNonQuery(q);
            }

            /// <summary>
            /// Deletes the task record and any dependent data in other tables.
            /// </summary>
            /// <param name="task">Task Object</param>
            /// <returns>Returns deletion status 0=Failed,1 = Success</returns>
            public object Delete(Task task)
            {
                return Delete(task, false);
            }

            /// <summary>
            /// Deletes the task record and/or any dependent data in other tables.
            /// </summary>
            /// <param name="task">Task Object</param>
            /// <param name="dependentDataOnly">Boolean value indicating whether to delete dependent data only.</param>
            /// <returns>Returns deletion status 0=Failed,1 = Success</returns>
            public object Delete(Task task, bool dependentDataOnly)
            {
                return Delete(task, dependentDataOnly, true);
            }

            public object Delete(Task task, bool dependentDataOnly, bool updateTransitions)
            {
                DataService ds = new DataService(_token);

                List<string> queries = new List<string>();

                task = Select(task.SID).First();
                if (!dependentDataOnly && updateTransitions)
                {
                    TransitionService tService = new TransitionService(_token);
                    ConditionService condService = new ConditionService(_token);
                    TransitionList trList = tService.ListBySourceTask(task.SID, task.ProcessID);
                    if (trList != null && trList.Exists(tr => tr.Type == TransitionType.Initiating))
                    {
                        string newStartingTaskSID = tService.List(task.SID).Where(tr => tr.Type == TransitionType.Initiating).First().SourceTaskID;
                        Task newSrcTask = Select(newStartingTaskSID).First();
                        trList.ForEach(tr =>
                        {
                            var isplaceHolders = condService.List(tr.DestinationTaskID, TransitionType.Initiating).Where(c => c.FieldType == "Task_State" && c.ReferenceID == task.SID && c.Operator == ConditionOperator.Is && !string.IsNullOrEmpty(c.Value));

                            foreach (Condition c in isplaceHolders)
                            {
                                c.ReferenceID = newSrcTask.SID;
                                if (newSrcTask.TaskQueueRank == TaskQueueRank.Initialization)
                                {
                                    c.Value = TaskState.Started.ToString();
                                }
                                condService.Update(c);
                            }
                        });
                    }
                }

                TaskAttributeService taService = new TaskAttributeService(this._token);
                taService.List(task.SID, null).
                    ForEach(ta =>
                    {
                        taService.DeleteCacheRelatedDependencies(ta);

                        if (ta.KeyID == "PDFTemplateSID" || ta.KeyID == "SampleSpreadsheetSID" || ta.KeyID == "Template Attachment")
                        {
                            //this is a file attachment
                            string storageFileLocation = ta.Value;

                            Obvetro.Workflow.AppService.Files.Files mongoFiles = new Files.Files(System.Configuration.ConfigurationManager.AppSettings["mongo_connection"], _token.DataID);
                            mongoFiles.SoftDelete(storageFileLocation);
                        }
                    });

                queries.Add(@"UPDATE PROCESS_TASK_TRANSITION
                                SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by
                                 WHERE SOURCE_TASK_GUID = @task_guid OR DESTINATION_TASK_GUID = @task_guid  AND DELETED_DATE IS NULL");

                queries.Add(@"UPDATE PROCESS_TASK_TCONDITION
                                SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by
                                WHERE DESTINATION_TASK_GUID = @task_guid AND DELETED_DATE IS NULL");

                queries.Add(@"UPDATE PROCESS_TASK_ATTRIBUTE
                                SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by
                                WHERE PROCESS_TASK_GUID = @task_guid  AND DELETED_DATE IS NULL");

                queries.Add(@"UPDATE PROCESS_TASK_MAPPING
                                SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by
                                WHERE PROCESS_TASK_GUID = @task_guid  AND DELETED_DATE IS NULL");

                queries.Add(@"UPDATE PROCESS_TASK_ATTRIBUTE
                                SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by
                                WHERE PROCESS_TASK_GUID IN
                                (SELECT  PROCESS_TASK_GUID FROM PROCESS_TASK_ATTRIBUTE WHERE ATTRIBUTE_VALUE = @task_guid  AND DELETED_DATE IS NULL)");

                queries.Add(@"UPDATE PROCESS_TASK_ATTRIBUTE
                                SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by
                                 WHERE DELETED_DATE IS NULL AND PROCESS_TASK_GUID IN (SELECT PROCESS_TASK_GUID FROM PROCESS_TASK WHERE PROCESS_GUID = @process_guid) AND
                                ATTRIBUTE_KEY = 'Paramters' AND (ATTRIBUTE_VALUE = @task_guid OR (ATTRIBUTE_EXT_GUID IS NOT NULL AND PROCESS_TASK_ATTRIBUTE_GUID IN 
                                    (SELECT PROCESS_TASK_ATTRIBUTE_GUID FROM PROCESS_TASK_ATTRIBUTE_EXT 
                                    WHERE PROCESS_TASK_ATTRIBUTE_EXT.PROCESS_TASK_ATTRIBUTE_GUID = PROCESS_TASK_ATTRIBUTE.PROCESS_TASK_ATTRIBUTE_GUID  AND DELETED_DATE IS NULL AND EXT_ATTRIBUTE LIKE @task_sid_pattern)))");

                queries.Add(@"UPDATE PROCESS_TASK_ATTRIBUTE_EXT
					                    SET DELETED_DATE = @deleted_date, 
					                    DELETED_BY = @deleted_by
					                    WHERE  PROCESS_TASK_ATTRIBUTE_GUID IN (SELECT PROCESS_TASK_ATTRIBUTE_GUID FROM PROCESS_TASK_ATTRIBUTE 
                                           WHERE PROCESS_TASK_GUID IN (SELECT PROCESS_TASK_GUID FROM PROCESS_TASK WHERE PROCESS_GUID = @process_guid) OR ATTRIBUTE_VALUE = @task_guid) 
					                    AND DELETED_DATE IS NULL AND EXT_ATTRIBUTE LIKE @task_sid_pattern");

                queries.Add(@"UPDATE PROCESS_TASK_RCONDITION 
                                    SET PROCESS_TASK_RCONDITION.DELETED_DATE = @deleted_date, PROCESS_TASK_RCONDITION.DELETED_BY = @deleted_by WHERE (EXISTS (SELECT *
                                   FROM PROCESS_TASK_RECIPIENT WHERE REFERENCE_TASK_GUID = @task_guid AND PROCESS_TASK_RECIP_GUID = TASK_RECIPIENT_GUID) OR XREF_GUID = @task_guid) AND PROCESS_TASK_RCONDITION.DELETED_DATE IS NULL");

                queries.Add(@"UPDATE PROCESS_TASK_RECIPIENT
                            SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by
                            WHERE PROCESS_TASK_GUID = @task_guid OR REFERENCE_TASK_GUID = @task_guid AND DELETED_DATE IS NULL");

                if (!dependentDataOnly)
                {
                    queries.Add(@"UPDATE PROCESS_TASK
                                    SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by
                                    WHERE PROCESS_TASK_GUID = @task_guid");
                }

                ds.Provider.AddParameter("@task_guid", DbType.Guid, task.SID);
                ds.Provider.AddParameter("@process_guid", DbType.Guid, task.ProcessID);
                ds.Provider.AddParameter("@task_sid_pattern", DbType.String, "%" + task.SID + "%");
                ds.Provider.AddParameter("@deleted_date", DbType.DateTime, System.DateTime.UtcNow);
                ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);
                int result = 0;
                ds.Provider.DisposeParameters = false;
                foreach (string q in queries)
                {
                    try
                    {
                        result = ds.Provider.ExecuteNonQuery(q);
                    }
                    catch (Exception e)
                    {
                        LogError(e, q);
                    }
                }
                return result;
            }
            public object DeleteAllTaskDependentData(Task task)
            {
                return Delete(task, true);
            }

            internal Task GetTaskFromDataRow(DataRow r)
            {
                Task task = new Task();
                task.SID = ParseGuid(r["PROCESS_TASK_GUID"]);
                task.ID = int.Parse(r["PROCESS_TASK_ID"].ToString());
                task.ProcessID = ParseGuid(r["PROCESS_GUID"]);
                task.Name = r["TASK_NAME"].ToString();
                task.TaskTypeSID = ParseGuid(r["TASK_TYPE_GUID"]);
                task.TaskTypeName = r.Table.Columns.Contains("TASK_TYPE_NAME") ? r["TASK_TYPE_NAME"].ToString() : null;
                task.TaskQueueRank = (TaskQueueRank)Enum.Parse(typeof(TaskQueueRank), r["TASK_QUEUE_RANK"].ToString());
                task.HelpNotes = r["HELP_NOTES"].ToString();
                task.InternalNotes = r["INTERNAL_NOTES"].ToString();
                task.PlugInID = r.Table.Columns.Contains("PLUG_IN_GUID") ? ParseGuid(r["PLUG_IN_GUID"]) : null;
                task.TaskTypeColor = r.Table.Columns.Contains("IMAGE") ? r["IMAGE"].ToString() : null;
                task.CanReassign = Convert.ToBoolean(int.Parse(r["CAN_REASSIGN"].ToString()));
                task.ReassignAll = Convert.ToBoolean(int.Parse(r["REASSIGN_ALL"].ToString()));
                task.CanCancel = Convert.ToBoolean(int.Parse(r["CAN_CANCEL"].ToString()));
                task.ExpandData = Convert.ToBoolean(int.Parse(r["EXPAND_DATA"].ToString()));
                task.EndProcess = Convert.ToBoolean(int.Parse(r["COMPLETION_TASK"].ToString()));
                task._createddate = r.Table.Columns.Contains("CREATED_DATE") ? (DateTime)r["CREATED_DATE"] : task.CreatedDate;
                task._modifieddate = r.Table.Columns.Contains("MODIFIED_DATE") ? (r["MODIFIED_DATE"] != DBNull.Value ? (DateTime)r["MODIFIED_DATE"] : task.ModifiedDate) : task.ModifiedDate;
                task._attribute_count = r.Table.Columns.Contains("ATTRIBUTE_COUNT") ? int.Parse(r["ATTRIBUTE_COUNT"].ToString()) : 0;
                task._recipient_count = r.Table.Columns.Contains("RECIPIENT_COUNT") ? int.Parse(r["RECIPIENT_COUNT"].ToString()) : 0;
                if (r.Table.Columns.Contains("STYLE_TEMPLATE"))
                {
                    task._styletemplate = r["STYLE_TEMPLATE"] != DBNull.Value ? r["STYLE_TEMPLATE"].ToString() : "default.xsl";
                }
                if (r.Table.Columns.Contains("EXCLUDE_HISTORY"))
                {
                    task._excludehistory = r["EXCLUDE_HISTORY"] != DBNull.Value ? Convert.ToBoolean(int.Parse(r["EXCLUDE_HISTORY"].ToString())) : false;
                }
                if (r.Table.Columns.Contains("LOOPBACK_EVAL"))
                {
                    task._statevalbm = r["LOOPBACK_EVAL"] != DBNull.Value ? int.Parse(r["LOOPBACK_EVAL"].ToString()) : 0;
                }
                if (r.Table.Columns.Contains("PRIORITY") && r["PRIORITY"] != DBNull.Value)
                {
                    task.Priority = r["PRIORITY"].ToString();
                }
                if (r.Table.Columns.Contains("COMPLETE_TIME"))
                {
                    if (r["COMPLETE_TIME"] != DBNull.Value)
                    {
                        task.CompleteTime = int.Parse(r["COMPLETE_TIME"].ToString());
                    }
                    if (r["TIMEOUT_TIME"] != DBNull.Value)
                    {
                        task.TimeoutTime = int.Parse(r["TIMEOUT_TIME"].ToString());
                    }
                    if (r["REMINDER_TIME"] != DBNull.Value)
                    {
                        task.ReminderTime = int.Parse(r["REMINDER_TIME"].ToString());
                    }
                    if (r["REMIND_MANAGER"] != DBNull.Value)
                    {
                        task.RemindManager = (YesNo)Enum.Parse(typeof(YesNo), r["REMIND_MANAGER"].ToString());
                    }
                    task.RecipientProcessing = r["RECIPIENT_PROCESSING"] == DBNull.Value ? "Single" : r["RECIPIENT_PROCESSING"].ToString();
                    task.NotifySubj = r.Table.Columns.Contains("NOTIFICATION_SUBJ") ? r["NOTIFICATION_SUBJ"].ToString() : null;
                    task.NotifyBody = r.Table.Columns.Contains("NOTIFICATION_BODY") ? r["NOTIFICATION_BODY"].ToString() : null;
                    if (r.Table.Columns.Contains("ATTACHMENTS") && r["ATTACHMENTS"] != DBNull.Value)
                    {
                        task.NotifyAttachmentSIDs = r["ATTACHMENTS"].ToString();
                    }
                    if (r["SEND_EMAIL"] != DBNull.Value)
                    {
                        task.SendEmail = Convert.ToBoolean(int.Parse(r["SEND_EMAIL"].ToString()));
                        string format = r["EMAIL_FORMAT"].ToString();
                        task.EmailFormat = format == "" ? EmailFormat.HTML : (EmailFormat)Enum.Parse(typeof(EmailFormat), format);
                    }
                    if (r["SET_MILESTONE"] != DBNull.Value)
                    {
                        task.SetMilestone = Convert.ToBoolean(int.Parse(r["SET_MILESTONE"].ToString()));
                        task.MilestoneText = r["MILESTONE_TEXT"].ToString();
                    }
                    if (r.Table.Columns.Contains("DYNAMIC_REQUEST_NAME"))
                    {
                        task.DynamicRequestName = r["DYNAMIC_REQUEST_NAME"].ToString();
                    }
                    if (r.Table.Columns.Contains("DYNAMIC_TASK_NAME"))
                    {
                        task.DynamicTaskName = r["DYNAMIC_TASK_NAME"].ToString();
                    }
                    if (r.Table.Columns.Contains("SHOW_REQUEST_HIST"))
                    {
                        task._showrequesthistory = r["SHOW_REQUEST_HIST"] != DBNull.Value ? Convert.ToBoolean(int.Parse(r["SHOW_REQUEST_HIST"].ToString())) : false;
                    }
                    if (r.Table.Columns.Contains("EXPAND_REQUEST_HIST"))
                    {
                        task._expandrequesthistory = r["EXPAND_REQUEST_HIST"] != DBNull.Value ? Convert.ToBoolean(int.Parse(r["EXPAND_REQUEST_HIST"].ToString())) : false;
                    }
                    if (r.Table.Columns.Contains("EMAIL_URL_OVERRIDE"))
                    {
                        task.EmailUrlOverride = r["EMAIL_URL_OVERRIDE"].ToString();
                    }
                    if (r.Table.Columns.Contains("EMAIL_FROM_OVERRIDE"))
                    {
                        task.EmailFromOverride = r["EMAIL_FROM_OVERRIDE"].ToString();
                    }
                }
                task._token = _token;
                return task;
            }

            internal Task GetTaskFromDataReader(IDataReader r, ArrayList schema)
            {
                Task task = new Task();
                task.SID = ParseGuid(r["PROCESS_TASK_GUID"]);
                task.ID = int.Parse(r["PROCESS_TASK_ID"].ToString());
                task.ProcessID = ParseGuid(r["PROCESS_GUID"]);
                task.Name = r["TASK_NAME"].ToString();
                task.TaskTypeSID = ParseGuid(r["TASK_TYPE_GUID"]);
                task.TaskTypeID = int.Parse(r["TASK_TYPE_ID"].ToString());
                task.TaskTypeName = r["TASK_TYPE_NAME"].ToString();
                task.TaskQueueRank = (TaskQueueRank)Enum.Parse(typeof(TaskQueueRank), r["TASK_QUEUE_RANK"].ToString());
                task.HelpNotes = r["HELP_NOTES"].ToString();
                task.InternalNotes = r["INTERNAL_NOTES"].ToString();
                task.PlugInID = ParseGuid(r["PLUG_IN_GUID"]);
                task.TaskTypeColor = r["IMAGE"].ToString();
                task.CanReassign = Convert.ToBoolean(int.Parse(r["CAN_REASSIGN"].ToString()));
                task.ReassignAll = Convert.ToBoolean(int.Parse(r["REASSIGN_ALL"].ToString()));
                task.CanCancel = Convert.ToBoolean(int.Parse(r["CAN_CANCEL"].ToString()));
                task.ExpandData = Convert.ToBoolean(int.Parse(r["EXPAND_DATA"].ToString()));
                task.EndProcess = Convert.ToBoolean(int.Parse(r["COMPLETION_TASK"].ToString()));
                task._createddate = schema.Contains("CREATED_DATE") ? (DateTime)r["CREATED_DATE"] : task.CreatedDate;
                task._modifieddate = schema.Contains("MODIFIED_DATE") ? (r["MODIFIED_DATE"] != DBNull.Value ? (DateTime)r["MODIFIED_DATE"] : task.ModifiedDate) : task.ModifiedDate;
                task._attribute_count = schema.Contains("ATTRIBUTE_COUNT") ? int.Parse(r["ATTRIBUTE_COUNT"].ToString()) : 0;
                task._recipient_count = schema.Contains("RECIPIENT_COUNT") ? int.Parse(r["RECIPIENT_COUNT"].ToString()) : 0;
                if (schema.Contains("STYLE_TEMPLATE"))
                {
                    task._styletemplate = r["STYLE_TEMPLATE"] != DBNull.Value ? r["STYLE_TEMPLATE"].ToString() : "default.xsl";
                }
                if (schema.Contains("EXCLUDE_HISTORY"))
                {
                    task._excludehistory = r["EXCLUDE_HISTORY"] != DBNull.Value ? Convert.ToBoolean(int.Parse(r["EXCLUDE_HISTORY"].ToString())) : false;
                }
                if (schema.Contains("LOOPBACK_EVAL"))
                {
                    task._statevalbm = r["LOOPBACK_EVAL"] != DBNull.Value ? int.Parse(r["LOOPBACK_EVAL"].ToString()) : 0;
                }
                if (schema.Contains("PRIORITY") && r["PRIORITY"] != DBNull.Value)
                {
                    task.Priority = r["PRIORITY"].ToString();
                }
                if (schema.Contains("COMPLETE_TIME"))
                {
                    task.CompleteTime = r["COMPLETE_TIME"] as int?;
                    task.TimeoutTime = r["TIMEOUT_TIME"] as int?;
                    task.ReminderTime = r["REMINDER_TIME"] as int?;
                    if (r["REMIND_MANAGER"] != DBNull.Value)
                    {
                        task.RemindManager = (YesNo)Enum.Parse(typeof(YesNo), r["REMIND_MANAGER"].ToString());
                    }
                    task.RecipientProcessing = r["RECIPIENT_PROCESSING"] == DBNull.Value ? "Single" : r["RECIPIENT_PROCESSING"].ToString();
                    task.NotifySubj = r["NOTIFICATION_SUBJ"].ToString();
                    task.NotifyBody = r["NOTIFICATION_BODY"].ToString();
                    if (r["SEND_EMAIL"] != DBNull.Value)
                    {
                        task.SendEmail = Convert.ToBoolean(int.Parse(r["SEND_EMAIL"].ToString()));
                        task.EmailFormat = (EmailFormat)Enum.Parse(typeof(EmailFormat), r["EMAIL_FORMAT"].ToString());
                    }
                    if (r["SET_MILESTONE"] != DBNull.Value)
                    {
                        task.SetMilestone = Convert.ToBoolean(int.Parse(r["SET_MILESTONE"].ToString()));
                        task.MilestoneText = r["MILESTONE_TEXT"].ToString();
                    }
                    if (schema.Contains("SHOW_REQUEST_HIST"))
                    {
                        task._showrequesthistory = r["SHOW_REQUEST_HIST"] != DBNull.Value ? Convert.ToBoolean(int.Parse(r["SHOW_REQUEST_HIST"].ToString())) : false;
                    }
                    if (schema.Contains("EXPAND_REQUEST_HIST"))
                    {
                        task._expandrequesthistory = r["EXPAND_REQUEST_HIST"] != DBNull.Value ? Convert.ToBoolean(int.Parse(r["EXPAND_REQUEST_HIST"].ToString())) : false;
                    }
                    if (schema.Contains("DYNAMIC_REQUEST_NAME"))
                    {
                        task.DynamicRequestName = r["DYNAMIC_REQUEST_NAME"].ToString();
                    }
                    if (schema.Contains("DYNAMIC_TASK_NAME"))
                    {
                        task.DynamicTaskName = r["DYNAMIC_TASK_NAME"].ToString();
                    }
                    if (schema.Contains("EMAIL_URL_OVERRIDE"))
                    {
                        task.EmailUrlOverride = r["EMAIL_URL_OVERRIDE"].ToString();
                    }
                    if (schema.Contains("EMAIL_FROM_OVERRIDE"))
                    {
                        task.EmailFromOverride = r["EMAIL_FROM_OVERRIDE"].ToString();
                    }
                }
                task._token = _token;
                return task;
            }

            private string CompletionTaskID(string process_id)
            {
                string q = @"SELECT PROCESS_TASK_GUID FROM PROCESS_TASK WHERE PROCESS_GUID = @process_guid AND TASK_QUEUE_RANK = @rank ORDER BY PROCESS_TASK.CREATED_DATE";
                DataService ds = new DataService(_token);

                ds.Provider.AddParameter("@process_guid", DbType.Guid, process_id);
                ds.Provider.AddParameter("@rank", DbType.String, "Completion");

                DataTable dt = ds.Provider.DataTable(q);
                string result = null;
                if (dt.Rows.Count > 0)
                {
                    result = ParseGuid(dt.Rows[0][0]);
                }
                return result;
            }

            public Task GetChildProcessEndTask(Task sourceTask)
            {
                TaskAttributeList attributes = new TaskAttributeService(_token).List(sourceTask.SID, sourceTask.PlugInID);
                if (attributes.Count > 0)
                {
                    string pid = attributes.Find(a => a.KeyID == "Process ID").Value;
                    TaskList childTasks = List(pid);
                    if (childTasks.Count > 0)
                    {
                        sourceTask = childTasks.Find(x => x.TaskQueueRank == TaskQueueRank.Completion);
                    }
                }
                else
                {
                    sourceTask = null;
                }
                return sourceTask;
            }

            public string[] ListTaskStates()
            {
                return Enum.GetNames(typeof(TaskState));
            }

            public Task MakeCopy(Task taskToCopy, string newTaskName)
            {
                TaskService taskService = new TaskService(_token);
                TaskAttributeService attributeService = new TaskAttributeService(_token);
                TaskMappingService mappingService = new TaskMappingService(_token);
                ConditionService conditionService = new ConditionService(_token);
                RecipientService recipientService = new RecipientService(_token);
                Attachment.AttachmentService attachmentService = new Attachment.AttachmentService(_token);
                TaskAttributeList newAttributes = new TaskAttributeList();
                TaskMappingList newMappings = new TaskMappingList();
                List<GroupMember> newRecipients = new List<GroupMember>();
                ConditionList newConditions = new ConditionList();

                Task newTask = (Task)taskToCopy.GetCopyForInsert(true);
                newTask.Name = newTaskName;
                string newTaskSID = taskService.Insert(newTask, false).SID;

                foreach (TaskAttribute attribute in attributeService.List(taskToCopy.SID, taskToCopy.PlugInID))
                {
                    TaskAttribute attributeCopy = (TaskAttribute)attribute.GetCopyForInsert(true);
                    attributeCopy.TaskID = newTaskSID;
                    if (attribute.KeyID.Equals("PDFTemplateSID") || attribute.KeyID.Equals("SampleSpreadsheetSID") || attribute.KeyID.Equals("Template Attachment"))
                    {
                        attributeCopy.Value = attachmentService.CopyTaskAttachmentToNewTask(attribute.Value, taskToCopy.SID, taskToCopy.ProcessID, newTask.SID, newTask.ProcessID);
                    }
                    newAttributes.Add(attributeCopy);
                }

                foreach (TaskMapping mapping in mappingService.List(taskToCopy.SID))
                {
                    TaskMapping mappingCopy = (TaskMapping)mapping.GetCopyForInsert(true);
                    mappingCopy.TaskID = newTaskSID;
                    newMappings.Add(mappingCopy);
                }

                foreach (GroupMember member in recipientService.RecipientList(taskToCopy.SID))
                {
                    ConditionList memberConditions = conditionService.List(member.BaseObjectSID);
                    GroupMember memberCopy = (GroupMember)member.GetCopy();
                    memberCopy.BaseObjectSID = Guid.NewGuid().ToString();
                    newRecipients.Add(memberCopy);

                    foreach (Condition condition in memberConditions)
                    {
                        Condition conditionCopy = (Condition)condition.GetCopyForInsert();
                        conditionCopy.RecipientSID = memberCopy.BaseObjectSID;
                        newConditions.Add(conditionCopy);
                    }
                }

                foreach (TaskAttribute attribute in newAttributes)
                {
                    attributeService.Insert(attribute);
                }
                foreach (TaskMapping mapping in newMappings)
                {
                    mappingService.Insert(mapping);
                }
                foreach (GroupMember member in newRecipients)
                {
                    List<GroupMember> members = new List<GroupMember>();
                    members.Add(member);
                    recipientService.AddMembers(members, newTask.SID);
                }
                foreach (Condition condition in newConditions)
                {
                    conditionService.Insert(condition);
                }

                return newTask;
            }
        }
        #endregion


        #region Parameters
        [ReportAttribute("Name", 150), DBColumn("TASK_NAME")]
        public string Name
        {
            get { return _name.Trim(); }
            set { _name = value.Trim(); }
        }

        public string ProcessID
        {
            get { return _processid; }
            set { _processid = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public string InternalNotes
        {
            get { return _internalnotes; }
            set { _internalnotes = value; }
        }       
        [WebServiceExpose(WSAttrType.Ignore)]
        public string HelpNotes
        {
            get { return _helpnotes; }
            set { _helpnotes = value; }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public string NotifySubj
        {
            get { return _notifysubj; }
            set { _notifysubj = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public string NotifyBody
        {
            get { return _notifybody; }
            set { _notifybody = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public string NotifyAttachmentSIDs
        {
            get { return _notifyattachmentsids; }
            set { _notifyattachmentsids = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public string NotifyAttachmentNames
        {
            get
            {
                if (string.IsNullOrEmpty(_notifyattachmentnames))
                {
                    _notifyattachmentnames = new NotificationTemplateService(_token).GetNotifyAttachmentNames(this);
                }
                return _notifyattachmentnames;
            }
            set { _notifyattachmentnames = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public string DynamicTaskName
        {
            get { return _dynamictaskname; }
            set { _dynamictaskname = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public string DynamicRequestName
        {
            get { return _dynamicrequestname; }
            set { _dynamicrequestname = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public string EmailUrlOverride
        {
            get { return _emailurloverride; }
            set { _emailurloverride = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public string EmailFromOverride
        {
            get { return _emailfromoverride; }
            set { _emailfromoverride = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public Form Form
        {
            set { _form = value; }
            get { return _form; }
        }
        public string TaskTypeSID
        {
            get { return _tasktypesid; }
            set { _tasktypesid = value; }
        }
        public int TaskTypeID
        {
            get { return _tasktypeid; }
            set { _tasktypeid = value; }
        }
        [XmlIgnore, WebServiceExpose(WSAttrType.Ignore)]
        public string TaskTypeColor
        {
            get 
            {
                if (_tasktypecolor != null && _tasktypecolor.Contains(","))
                {
                    string[] values = _tasktypecolor.Split(',');
                    return string.Format("#{0:X2}{1:X2}{2:X2}", int.Parse(values[0]), int.Parse(values[1]), int.Parse(values[2]));
                }
                return null;
            }
            set { _tasktypecolor = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public string PlugInID
        {
            get { return _pluginid; }
            set { _pluginid = value; }
        }
        [ReportAttribute("Task Type", 100), DBColumn("TASK_TYPE_NAME")]
        public string TaskTypeName
        {
            get { return _tasktypename; }
            set { _tasktypename = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public TaskAttributeList Attributes
        {
            get { return _attributes; }
            set { _attributes = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public TaskMappingList Mappings
        {
            get { return _mappings; }
            set { _mappings = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public TransitionList Transitions
        {
            get { return _transitions; }
            set { _transitions = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public ConditionList Conditions
        {
            get { return _conditions; }
            set { _conditions = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public TaskQueueRank TaskQueueRank
        {
            get { return _taskqueuerank; }
            set { _taskqueuerank = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public Transition EndingTransition
        {
            get { return _endingtransition; }
            set { _endingtransition = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public bool EndProcess
        {
            get { return _endprocess; }
            set { _endprocess = value; }
        }
        public bool CanReassign
        {
            get { return _canreassign; }
            set { _canreassign = value; }
        }
        public bool ReassignAll
        {
            get { return _reassignall; }
            set { _reassignall = value; }
        }
        public bool ExpandData
        {
            get { return _expanddata; }
            set { _expanddata = value; }
        }
        public bool ExcludeHistory
        {
            get { return _excludehistory; }
            set { _excludehistory = value; }
        }
        public bool ShowRequestHistory
        {
            get { return _showrequesthistory; }
            set { _showrequesthistory = value; }
        }
        public bool ExpandRequestHistory
        {
            get { return _expandrequesthistory; }
            set { _expandrequesthistory = value; }
        }
        public bool SetMilestone
        {
            get { return _setMilestone; }
            set { _setMilestone = value; }
        }
        public string MilestoneText
        {
            get { return _milestoneText; }
            set { _milestoneText = value; }
        }

        public bool SendEmail
        {
            get { return _sendemail; }
            set { _sendemail = value; }
        }
        public EmailFormat EmailFormat
        {
            get { return _emailformat; }
            set { _emailformat = value; }
        }

        public bool CanCancel
        {
            get { return _cancancel; }
            set { _cancancel = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public bool LoopbackEval
        {
            get { return (_statevalbm & 1) == 1; }
            set
            {
                if ((_statevalbm & 1) == 1 && !value) _statevalbm -= 1;
                else if ((_statevalbm & 1) == 0) { if (value) _statevalbm += 1; }
            }
        } //1 - Loopback Eval
        [WebServiceExpose(WSAttrType.Ignore)]
        public bool IgnoreNonTriggeringStates
        {
            get { return (_statevalbm & 2) == 2; }
            set
            {
                if ((_statevalbm & 2) == 2 && !value) _statevalbm -= 2;
                else if ((_statevalbm & 2) == 0) { if (value) _statevalbm += 2; }
            }
        } //2 - Ignore stateings that do not have conditions associated with them
        [WebServiceExpose(WSAttrType.Ignore)]
        public bool IgnoreTimeout
        {
            get { return (_statevalbm & 16) == 16; }
            set
            {
                if ((_statevalbm & 16) == 16 && !value) _statevalbm -= 16;
                else if ((_statevalbm & 16) == 0) { if (value) _statevalbm += 16; }
            }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public bool CancelProcessOnTimeout
        {
            get { return (_statevalbm & 32) == 32; }
            set
            {
                if ((_statevalbm & 32) == 32 && !value) _statevalbm -= 32;
                else if ((_statevalbm & 32) == 0) { if (value) _statevalbm += 32; }
            }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public bool ApplyBusinessTimes
        {
            get { return (_statevalbm & 64) == 64; }
            set
            {
                if ((_statevalbm & 64) == 64 && !value) _statevalbm -= 64;
                else if ((_statevalbm & 64) == 0) { if (value) _statevalbm += 64; }
            }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public bool IndependentEval
        {
            get { return (_statevalbm & 4) == 4; }
            set
            {
                if ((_statevalbm & 4) == 4 && !value) _statevalbm -= 4;
                else if ((_statevalbm & 4) == 0) { if (value) _statevalbm += 4; }
            }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public bool LoopbackThread
        {
            get { return (_statevalbm & 8) == 8; }
            set
            {
                if ((_statevalbm & 8) == 8 && !value) _statevalbm -= 8;
                else if ((_statevalbm & 8) == 0) { if (value) _statevalbm += 8; }
            }
        }//8 - Create a new thread for event loopback and delay message sends (XSL sending)
        [WebServiceExpose(WSAttrType.Ignore)]
        public bool GroupRecipDisplay
        {
            get { return (_statevalbm & 128) == 128; }
            set
            {
                if ((_statevalbm & 128) == 128 && !value) _statevalbm -= 128;
                else if ((_statevalbm & 128) == 0) { if (value) _statevalbm += 128; }
            }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public bool IncludeAttachments
        {
            get { return (_statevalbm & 256) == 256; }
            set
            {
                if ((_statevalbm & 256) == 256 && !value) _statevalbm -= 256;
                else if ((_statevalbm & 256) == 0) { if (value) _statevalbm += 256; }
            }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public bool AttachmentsAsLinks
        {
            get { return (_statevalbm & 512) == 512; }
            set
            {
                if ((_statevalbm & 512) == 512 && !value) _statevalbm -= 512;
                else if ((_statevalbm & 512) == 0) { if (value) _statevalbm += 512; }
            }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public bool FocusSummary
        {
            get { return (_statevalbm & 1024) == 1024; }
            set
            {
                if ((_statevalbm & 1024) == 1024 && !value) _statevalbm -= 1024;
                else if ((_statevalbm & 1024) == 0) { if (value) _statevalbm += 1024; }
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool NotifyPreviousTaskCompleter
        {
            get { return (_statevalbm & 2048) == 2048; }
            set
            {
                if ((_statevalbm & 2048) == 2048 && !value) _statevalbm -= 2048;
                else if ((_statevalbm & 2048) == 0) { if (value) _statevalbm += 2048; }
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool PersistentTask
        {
            get { return (_statevalbm & 4096) == 4096; }
            set
            {
                if ((_statevalbm & 4096) == 4096 && !value) _statevalbm -= 4096;
                else if ((_statevalbm & 4096) == 0) { if (value) _statevalbm += 4096; }
            }
        }

        public int? CompleteTime { get; set; }

        public int? TimeoutTime { get; set; }

        public int? ReminderTime { get; set; }

        [WebServiceExpose(WSAttrType.Ignore)]
        public string StyleTemplate
        {
            get { return _styletemplate; }
            set { _styletemplate = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public string Priority
        {
            get { return _priority; }
            set { _priority = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public YesNo RemindManager
        {
            get { return _remindermanager; }
            set { _remindermanager = value; }
        }
        public string RecipientProcessing
        {
            get { return _recipientprocessing; }
            set { _recipientprocessing = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public List<GroupMember> Recipients
        {
            get { return _recipientlist; }
            set { _recipientlist = value; }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public string IsConfigured
        {
            get
            {
                if (_attribute_count > 0)
                {
                    return "Yes";
                }
                else if (_attribute_count == 0)
                {
                    return "No";
                }
                else
                {
                    return "";
                }
            }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public string HasRecipients
        {
            get 
            {
                if (_recipient_count > 0)
                {
                    return "Yes";
                }
                else
                {
                    return "No";
                }
            }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public string ParentTaskSID
        {
            get { return _parenttask_sid; }
            set { _parenttask_sid = value; }
        }
        /// <summary>
        /// SID of the library task this step was made from; a Task_State condition naming it also
        /// matches the step (Instance.ConditionMatching.cs). PROCESS_TASK has no column for it in this product, so it
        /// stays null unless a caller sets it.
        /// </summary>
        [WebServiceExpose(WSAttrType.Ignore)]
        public string LibrarySID { get; set; }
        [WebServiceExpose(WSAttrType.Ignore)]
        public string ChildProcessName
        {
            get { return _childprocessname; }
            set { _childprocessname = value; }
        }
        internal DateTime? OverrideDueDate { get; set; }
        internal DateTime? OverrideReminderDate { get; set; }
        internal DateTime? OverrideTimeoutDate { get; set; }
        #endregion
    }
    #endregion
}
