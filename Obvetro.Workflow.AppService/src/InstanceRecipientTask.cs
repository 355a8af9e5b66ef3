/*
 * Represents one recipient's assignment to an instance task: its state, dates, ordering and group,
 * along with links to the task definition, the instance and the contact shown as the recipient.
 * The nested service reads these rows from recipient views and tables and maps each one through
 * GetInstanceRecipientTaskFromDataRow. It then adds task, instance, process, contact and data
 * objects as each caller needs. Insert writes the recipient row and then its dates row, and
 * SetState writes state changes. When a row has just ended, SetState also updates the instance
 * task's completion counts and, for sequential tasks, releases the next ordinal's queued
 * recipients with e-mail. Cancel, reassign and reminder operations are built from these calls plus
 * instance evaluation and notifications. Most list methods log query errors and return whatever
 * rows were read before the failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Data;
using Obvetro.DataService;
using Obvetro.Common;
using Obvetro.ObjConversionService;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// SID, ID, _token, _createddate, _createdby, _seqcolumn and the StampUTC, CultureFormat and
    /// bitmask helpers used here come from BaseObject. The nested service class reaches these
    /// fields directly on the objects it builds.
    /// </summary>
    [WebServiceExpose("MyTask")]
    [ReportAttribute("Individual Task Detail")]
    public class InstanceRecipientTask : BaseObject 
    {
        /// <summary>
        /// Backs BaseTask, the task definition. Service methods read its RecipientProcessing,
        /// ReassignAll, SendEmail, EmailFormat, reminder, completion and timeout settings. Callers
        /// of CancelTask, Reassign, SendReminder and Insert must therefore have it populated, and
        /// Insert fails without it.
        /// </summary>
        Task _task;
        /// <summary>
        /// _rootitasksid backs InstanceTaskSID, the ITASK_GUID of the instance task this recipient
        /// row belongs to. _tasksid holds the definition's TASK_GUID, which can be shared by
        /// several instance tasks of one instance.
        /// </summary>
        string _instancesid, _usersid, _tasksid, _pluginsid, _rootitasksid; 
        /// <summary>
        /// The original recipient of a reassigned row. The name is only filled while mapping a row
        /// that selects ORIG_RECIPIENT_GUID, through one contact lookup per such row.
        /// </summary>
        string _origrecipsid,_origrecipname;
        /// <summary>
        /// Filled only from rows that select GROUPING_GUID, which also read THREAD_GUID.
        /// GetDataObjectAttributeValues filters completed recipients by the thread id.
        /// </summary>
        string _groupingsid,_threadsid;
        int _instanceid;
        TaskState _taskstate;
        /// <summary>
        /// Raw stored dates. The public getters return them through StampUTC, while SetState and
        /// SetScheduledDate use the fields directly when building SQL.
        /// </summary>
        internal DateTime _startdate, _enddate, _reminderdate, _scheduleddate,_duedate,_timeoutdate;
        string _taskname, _processname, _instancename;
        int _iteration;
        /// <summary>
        /// Stays null unless ListWithData or ListFromInstanceWithData finds at least one data entry
        /// for this recipient.
        /// </summary>
        InstanceTaskDataList _taskdata;
        /// <summary>
        /// Held as Contact, but the Completer getter casts it to ContactProfile. Whatever is stored
        /// here must be a ContactProfile for that getter to succeed.
        /// </summary>
        Contact _completer;
        /// <summary>
        /// Filled from REPORTS_TO_GUID when the query selects it. SendReminder takes the manager
        /// from the contact record instead.
        /// </summary>
        string  _managersid;
        Instance _instance;
        /// <summary>
        /// Position in a sequential chain. Recipients sharing an ordinal work side by side, and
        /// SetState releases the next queued ordinal only after none of them is still Initialized
        /// or Started.
        /// </summary>
        int _ordinal;
        bool _processCanLaunchChild;
        /// <summary>
        /// Process settings bitmask, read from SETTINGS when a query selects it.
        /// AllowProcessComments and HideFlowTab each read and change a single bit of it.
        /// </summary>
        int _process_settings;
        /// <summary>
        /// Bitmask shared with GroupRecipDisplay. It is internal so the service's row mapping and
        /// ListWithData can fill it directly, and it is zero when the column is absent or NULL.
        /// </summary>
        internal int _statevalbm;

        public InstanceRecipientTask()
        {
            // Sets the inherited _seqcolumn to ITASK_RECIPIENT_ID, the column Insert writes the ID
            // into.
            _seqcolumn = "ITASK_RECIPIENT_ID";
        }

        public string InstanceSID
        {
            get { return _instancesid; }
            set { _instancesid = value; }
        }

        public int InstanceID
        {
            get { return _instanceid; }
            set { _instanceid = value; }
        }

        public string UserSID
        {
            get { return _usersid; }
            set { _usersid = value; }
        }

        /// <summary>
        /// GROUP_GUID of the group the recipient was assigned through, null or empty for a direct
        /// assignment. TransformToGroupRecipTasks sorts and collapses rows on this value.
        /// </summary>
        public string GroupSID { get; set; }

        /// <summary>
        /// Contact shown as the recipient. ListFromInstance fills it from each row's instance
        /// contact columns. ListWithData fills it from the contact's instance history copy.
        /// TransformToGroupRecipTasks overwrites its name and id with the group's.
        /// </summary>
        [WebServiceExpose("Recipient", WSAttrType.XmlElement)]
        [Report("Task Completer", ChildObj = "ContactProfile")]
        public ContactProfile Completer
        {
            get { return (ContactProfile)_completer; }
            set { _completer = value; }
        }
        public Task BaseTask
        {
            get { return _task; }
            set { _task = value; }
        }

        /// <summary>
        /// Read-only in effect: assignments are ignored. The value comes only from row mapping, as
        /// the display name looked up for OriginalUserSID.
        /// </summary>
        public string OriginalUserName
        {
            get { return _origrecipname; }
            set { }
        }

        /// <summary>
        /// Set on the new row that Reassign and ReassignAllOpenTasks create, to the user who held
        /// the task before. Insert writes it to ORIG_RECIPIENT_GUID.
        /// </summary>
        public string OriginalUserSID
        {
            get { return _origrecipsid; }
            set { _origrecipsid = value; }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public string TaskSID
        {
            get { return _tasksid; }
            set { _tasksid = value; }
        }
        /// <summary>
        /// Stored as the enum name in TASK_STATE. Insert and SetState write ToString(), and row
        /// mapping parses the text back with Enum.Parse.
        /// </summary>
        [Report("Task Status", 90)]
        [DBColumn("TASK_STATE")]
        public TaskState TaskState
        {
            get { return _taskstate; }
            set { _taskstate = value; }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public string PlugInSID
        {
            get { return _pluginsid; }
            set { _pluginsid = value; }
        }

        /// <summary>
        /// Holds the instance task id (ITASK_GUID). List, CancelTask, Reassign and SetState use it
        /// as the key to find sibling recipients and to update the instance task's counts.
        /// </summary>
        [WebServiceExpose(WSAttrType.Ignore)]
        public string InstanceTaskSID
        {
            get { return _rootitasksid; }
            set { _rootitasksid = value; }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public string TaskName
        {
            get { return _taskname; }
            set { _taskname = value; }
        }

        public Instance Instance
        {
            get { return _instance; }
            set { _instance = value; }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool ProcessCanLaunchChild
        {
            get { return _processCanLaunchChild; }
            set { _processCanLaunchChild = value; }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public string ProcessName
        {
            get { return _processname; }
            set { _processname = value; }
        }
        [WebServiceExpose(WSAttrType.Ignore)]
        public string InstanceName
        {
            get { return _instancename; }
            set { _instancename = value; }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool AllowProcessComments
        {
            // Bit 1 of _process_settings, read and set through the inherited bitmask helpers. Only
            // rows whose query selected SETTINGS carry a loaded mask; on other rows this reads a
            // zero mask.
            get { return GetBitMaskVal(_process_settings, 1); }
            set { _process_settings = ToggleBitMaskVal(_process_settings, 1, value); }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool HideFlowTab
        {
            // Bit 16 of the same process settings mask, handled the same way as
            // AllowProcessComments.
            get { return GetBitMaskVal(_process_settings, 16); }
            set { _process_settings = ToggleBitMaskVal(_process_settings, 16, value); }
        }

        [DBColumn("START_DATE")]
        [Report("Start Date", 80)]
        public DateTime StartDate
        {
            // The stored value is returned through the inherited StampUTC helper. Open, CancelTask
            // and Reassign store DateTime.UtcNow values here.
            get { return StampUTC(_startdate); }
            set { _startdate = value; }
        }
        /// <summary>
        /// Display text of StartDate, formatted by the inherited CultureFormat helper. Assigning to
        /// it has no effect, and the same holds for the other F-suffixed date properties.
        /// </summary>
        public String StartDateF
        {
            get
            {
               return  CultureFormat(this.StartDate);
            }
            set
            {                
            }
        }

        [DBColumn("END_DATE")]
        [Report("End Date", 80)]
        public DateTime EndDate
        {
            get { return StampUTC(_enddate); }
            set { _enddate = value; }
        }
        public String EndDateF
        {
            get
            {
                return CultureFormat(this.EndDate);
            }
            set
            {
            }
        }

        [DBColumn("REMINDER_DATE")]
        [Report("Last Reminder Date", 80)]
        public DateTime ReminderDate
        {
            get { return StampUTC(_reminderdate); }
            set { _reminderdate = value; }
        }
        public String ReminderDateF
        {
            get
            {
                return CultureFormat(this.ReminderDate);
            }
            set
            {
            }
        }

        [DBColumn("SCHEDULED_DATE")]
        [Report("Scheduled Date", 80)]
        public DateTime ScheduledDate
        {
            get { return StampUTC(_scheduleddate); }
            set { _scheduleddate = value; }
        }
        public String ScheduledDateF
        {
            get
            {
                return CultureFormat(_scheduleddate);
            }
            set
            {
            }
        }

        /// <summary>
        /// Not tied to a DB column attribute. It is filled only when a query selects TIMEOUT_DATE
        /// and is otherwise DateTime.MinValue, the default.
        /// </summary>
        public DateTime TimeoutDate
        {
            get { return StampUTC(_timeoutdate); }
            set { _timeoutdate = value; }
        }

        [Report("Due Date", 80)]
        public DateTime DueDate
        {
            get { return StampUTC(_duedate); }
            set { _duedate = value; }
        }

        public String DueDateF
        {
            get
            {
                return CultureFormat(this.DueDate);
            }
            set
            {
            }
        }

        /// <summary>
        /// Instance task iteration from ITERATION. Every mapped row must supply it, since the
        /// mapping parses it without a presence check.
        /// </summary>
        public int Iteration
        {
            get { return _iteration; }
            set { _iteration = value; }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public InstanceTaskDataList TaskData
        {
            get { return _taskdata; }
            set { _taskdata = value; }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public string ManagerSID
        {
            get { return _managersid; }
            set { _managersid = value; }
        }

        public int Ordinal
        {
            get { return _ordinal; }
            set { _ordinal = value; }
        }

        public string GroupingSID
        {
            get { return _groupingsid; }
            set { _groupingsid = value; }
        }

        public string ThreadSID
        {
            get { return _threadsid; }
            set { _threadsid = value; }
        }

        /// <summary>
        /// These four are read only from rows that select ITASK_STATE and RECIPIENT_COUNT.
        /// TransformToGroupRecipTasks compares a recipient's state with InstanceTaskState, and
        /// SetState reads the counts from the InstanceTask it updates, not from these properties.
        /// </summary>
        [WebServiceExpose(WSAttrType.Ignore)]
        public TaskState InstanceTaskState { get; set; }
        [WebServiceExpose(WSAttrType.Ignore)]
        public int RecipientCnt { get; set; }
        [WebServiceExpose(WSAttrType.Ignore)]
        public int RecipientComplete { get; set; }
        [WebServiceExpose(WSAttrType.Ignore)]
        public int RecipientReq { get; set; }

        public bool GroupRecipDisplay
        {
            // Reads bit 128. The setter adds or subtracts 128 only when the bit differs from the
            // value, so other bits survive: 130 set to false becomes 2, 2 set to true becomes 130,
            // and 130 set to true stays 130.
            get { return  (_statevalbm & 128) == 128;}
            set
            {
                if ((_statevalbm & 128) == 128 && value == false)
                    _statevalbm -= 128;
                else
                    if ((_statevalbm & 128) ==0)
                  {
                      if(value==true)
                        _statevalbm += 128;
                  }
            }
        }

        /// <summary>
        /// Loads, for the DataObjectAttribute prefills, the attributes of the data object that the step
        /// task_sid handled in the request: the step's "DataObjectTypeSid" attribute names the type and
        /// the "DataObjectId" value the data-object plug-ins append to their runtime data names the
        /// object. That value comes from the step's newest completed recipient task, kept to thread_sid
        /// (or no thread) when one is given. values holds task_sid only when both exist.
        /// </summary>
        public void GetDataObjectAttributeValues(string task_sid, string instance_sid, string thread_sid, out Dictionary<string, DataObjectAttributeValueList> values)
        {
            // The dictionary is created first, so callers always receive one, empty when any of
            // the early returns below is taken.
            values = new Dictionary<string, DataObjectAttributeValueList>();
            // Find returns the first attribute with the matching key, or null. An attribute with
            // an empty value counts as absent.
            TaskAttribute typeAttr = new TaskAttributeService(_token).List(task_sid).Find(ta => ta.KeyID == "DataObjectTypeSid");
            if (typeAttr == null || string.IsNullOrEmpty(typeAttr.Value))
                return;

            // This List overload logs and rethrows query errors, so database failures surface from
            // this method.
            List<InstanceRecipientTask> recipTasks = new InstanceRecipientTaskService(_token).List(instance_sid, task_sid).FindAll(irt => irt.TaskState == TaskState.Completed);
            // With a thread given, recipients with no thread qualify along with those on that
            // thread. With none given, all completed recipients qualify.
            if (!string.IsNullOrEmpty(thread_sid))
                recipTasks = recipTasks.FindAll(irt => string.IsNullOrEmpty(irt.ThreadSID) || irt.ThreadSID == thread_sid);
            // The latest EndDate wins. FirstOrDefault yields null when nothing qualifies, which
            // ends the method.
            InstanceRecipientTask source = recipTasks.OrderByDescending(irt => irt.EndDate).FirstOrDefault();
            if (source == null)
                return;

            // Only the first data entry named DataObjectId on that recipient is used, and an empty
            // value counts as absent.
            InstanceTaskData objectId = new InstanceTaskData.InstanceTaskDataService(_token).ListByRecipient(source.SID).Find(idata => idata.Property == "DataObjectId");
            if (objectId == null || string.IsNullOrEmpty(objectId.Value))
                return;

            // The list is stored under task_sid, so one call adds at most one entry.
            values[task_sid] = new DataObjectAttributeValueService(_token).ListAttributesForDataObject(typeAttr.Value, objectId.Value, null);
        }

        /// <summary>
        /// Service for the InstanceRecipientTask class. Contains all the logic for working with the object and database.
        /// </summary>
        public class InstanceRecipientTaskService : BaseService
        {
            /// <summary>
            /// The token carries the user whose id goes into audit columns and user filters.
            /// SendReminder also changes its time zone.
            /// </summary>
            public InstanceRecipientTaskService(Token t): base(t) { }

            /// <summary>
            /// Lists every non-deleted recipient of a definition task within an instance, newest ID
            /// first, across all instance tasks of that definition in the instance. ORDINAL and
            /// GROUP_GUID are not selected, so those keep their defaults. Thread, instance task
            /// state and recipient counts are selected.
            /// </summary>
            public InstanceRecipientTaskList List(string instance_sid, string task_sid)
            {                
                DataService dataSrvc = new DataService(_token);
                InstanceRecipientTaskList ireciptasks = new InstanceRecipientTaskList();

                // Parameters go on the provider before the query runs. DataTable executes the text
                // with whatever parameters the provider holds.
                dataSrvc.Provider.AddParameter("@instance_guid", System.Data.DbType.Guid, instance_sid);
                dataSrvc.Provider.AddParameter("@task_guid", System.Data.DbType.Guid, task_sid);

                string query = @"SELECT ITASK_RECIPIENT_GUID, ITASK_RECIPIENT_ID, ITASK_GUID, RECIPIENT_GUID, TASK_STATE, 
                         START_DATE, END_DATE, DUE_DATE, REMINDER_DATE, SCHEDULED_DATE, IRECIPTASK_CREATED_DATE, IRECIPTASK_CREATED_BY, 
                        PROCESS_NAME, TASK_GUID, ITASK_TASK_NAME, INSTANCE_NAME, INSTANCE_GUID, COMPLETE_TIME, ITERATION, REPORTS_TO_GUID,
                        THREAD_GUID, GROUPING_GUID,ITASK_STATE,RECIPIENT_REQ,RECIPIENT_COUNT,RECIPIENT_COMPLETE
                        FROM  VW_RECIPIENT_TASKS 
                        WHERE INSTANCE_GUID = @instance_guid AND TASK_GUID = @task_guid AND  DELETED_DATE IS NULL 
                        ORDER BY ITASK_RECIPIENT_ID DESC";

                try
                {
                    foreach (System.Data.DataRow r in dataSrvc.Provider.DataTable(query).Rows)
                    {
                        InstanceRecipientTask ireciptask = GetInstanceRecipientTaskFromDataRow(r);                        
                        ireciptasks.Add(ireciptask);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex, query);
                    // The error is logged with its SQL and passed on. Most other list methods here
                    // return a partial list instead.
                    throw ex;
                }
                return ireciptasks;
            }

            /// <summary>
            /// Open means END_DATE is NULL, so any state without an end date qualifies. Rows come
            /// oldest ID first. GROUPING_GUID is not selected, so ThreadSID stays null. Errors are
            /// logged and the rows read so far are returned.
            /// </summary>
            public InstanceRecipientTaskList ListOpenTasksByInstanceAndRecipient(string instance_sid, string user_sid)
            {
                DataService dataSrvc = new DataService(_token);
                InstanceRecipientTaskList ireciptasks = new InstanceRecipientTaskList();

                dataSrvc.Provider.AddParameter("@instance_guid", System.Data.DbType.Guid, instance_sid);
                dataSrvc.Provider.AddParameter("@recipient_guid", System.Data.DbType.Guid, user_sid);

                string query = @"SELECT ITASK_RECIPIENT_GUID, ITASK_RECIPIENT_ID, ITASK_GUID, RECIPIENT_GUID, TASK_STATE, 
                         START_DATE, END_DATE, REMINDER_DATE, SCHEDULED_DATE, IRECIPTASK_CREATED_DATE, IRECIPTASK_CREATED_BY, PROCESS_NAME, TASK_GUID, ITASK_TASK_NAME, INSTANCE_NAME, INSTANCE_GUID, TIMEOUT_DATE, ITERATION, REPORTS_TO_GUID
                        FROM  VW_RECIPIENT_TASKS 
                        WHERE INSTANCE_GUID = @instance_guid AND RECIPIENT_GUID = @recipient_guid AND END_DATE IS NULL AND DELETED_DATE IS NULL
                        ORDER BY ITASK_RECIPIENT_ID";

                try
                {
                    foreach (System.Data.DataRow r in dataSrvc.Provider.DataTable(query).Rows)
                    {
                        InstanceRecipientTask ireciptask = GetInstanceRecipientTaskFromDataRow(r);
                        ireciptasks.Add(ireciptask);
                    }
                }
                catch (Exception ex) { LogError(ex, query); }

                return ireciptasks;
            }

            /// <summary>
            /// This method list InstanceRecipientTask
            /// </summary>
            /// <param name="instance_sid">Instance Session Id</param>
            /// <returns>List of InstanceRecipientTask InstanceRecipientTask</returns>
            public InstanceRecipientTaskList ListFromInstance(string instance_sid)
            {
                // Defaults: deleted recipients are left out and group collapsing is off.
                return ListFromInstance(instance_sid, false, false);
            }

            /// <summary>
            /// This method list InstanceRecipientTask
            /// </summary>
            /// <param name="instance_sid">Instance Session Id</param>
            /// <returns>List of InstanceRecipientTask InstanceRecipientTask</returns>
            public InstanceRecipientTaskList ListFromInstance(string instance_sid, bool includeDeleted, bool showDisplayRecipients)
            {
                // Builds one wide row per recipient in a single query, joining instance, process
                // copy, task base, notification text, task type, recipient and instance contact.
                // The inner joins drop recipients missing any of those rows. Timeout and scheduled
                // dates come from a left join, so a recipient without a dates row still appears
                // with those dates empty.
                DataService dataSrvc = new DataService(_token);
                InstanceRecipientTaskList ireciptasks = new InstanceRecipientTaskList();
                // Used for each row to build the Completer from the INSTANCE_CONTACT columns of
                // that same row.
                Contact.ContactService cSrvc = new Contact.ContactService(_token);

                dataSrvc.Provider.AddParameter("@instance_guid", System.Data.DbType.Guid, instance_sid);

                string query = @"SELECT
                                 INSTANCE.INSTANCE_GUID,
	                            INSTANCE.INSTANCE_ID,
	                            INSTANCE.INSTANCE_NAME,
	                            INSTANCE.REQUESTER_GUID,
	                            INSTANCE.CLIENT_GUID,
	                            INSTANCE.INSTANCE_STATE,
	                            INSTANCE_PROCESS.PROCESS_ID,
                                    INSTANCE_PROCESS.PROCESS_NAME,
	                            INSTANCE_PROCESS.PUBLISH_STATUS,
	                            INSTANCE_PROCESS.CATEGORY_NAME,
	                            INSTANCE_PROCESS.CATEGORY_GUID,
	                            INSTANCE_PROCESS.DESCRIPTION,
	                            INSTANCE_PROCESS.OBJECTIVE,
	                            INSTANCE_PROCESS.VERSION,
	                            INSTANCE_PROCESS.CREATED_DATE PROCESS_CREATED_DATE,
                                   INSTANCE_PROCESS.CREATED_BY  PROCESS_CREATED_BY,
	                            INSTANCE_PROCESS.MODIFIED_DATE PROCESS_MODIFIED_DATE,
	                            INSTANCE_PROCESS.MODIFIED_BY PROCESS_MODIFIED_BY,
	                            INSTANCE_PROCESS.DELETED_DATE PROCESS_DELETED_DATE,
	                            INSTANCE_PROCESS.DELETED_BY PROCESS_DELETED_BY,
                                    INSTANCE.START_DATE INSTANCE_START_DATE,
	                            INSTANCE.END_DATE INSTANCE_END_DATE,
	                            INSTANCE.ACTIVITY_DATE,
	                            INSTANCE.LAST_MILESTONE,
	                            INSTANCE.LAST_MILESTONE_DATE,
	                            INSTANCE.CREATED_DATE INSTANCE_CREATED_DATE,
	                            INSTANCE.CREATED_BY INSTANCE_CREATED_BY,
                                    INSTANCE.MODIFIED_DATE INSTANCE_MODIFIED_DATE,
	                            INSTANCE.MODIFIED_BY INSTANCE_MODIFIED_BY,
	                            INSTANCE.DELETED_DATE INSTANCE_DELETED_DATE,
	                            INSTANCE.DELETED_BY INSTANCE_DELETED_BY,
	                            INSTANCE_RECIPIENT_TASK.ITASK_RECIPIENT_GUID,
                                INSTANCE_RECIPIENT_TASK.GROUP_GUID,
	                            ITASK_RECIPIENT_ID,
	                            INSTANCE_RECIPIENT_TASK.ITASK_GUID,
	                            INSTANCE_RECIPIENT_TASK.RECIPIENT_GUID,
                                 INSTANCE_RECIPIENT_TASK.ORIG_RECIPIENT_GUID,
	                            INSTANCE_RECIPIENT_TASK.ORDINAL,
                                 INSTANCE_RECIPIENT_TASK.TASK_STATE,
                                    INSTANCE_RECIPIENT_TASK.START_DATE,
	                            INSTANCE_RECIPIENT_TASK.END_DATE,
	                            INSTANCE_RECIPIENT_TASK.REMINDER_DATE,
	                            INSTANCE_RECIPIENT_TASK.CREATED_DATE IRECIPTASK_CREATED_DATE,
                                    INSTANCE_RECIPIENT_TASK.DELETED_DATE IRECIPTASK_DELETED_DATE,
	                            INSTANCE_RECIPIENT_TASK.CREATED_BY IRECIPTASK_CREATED_BY,
                                    INSTANCE_TASK.TASK_NAME ITASK_TASK_NAME,
	                            INSTANCE_TASK.TASK_GUID,
                                    INSTANCE_TASK.ITASK_STATE,
	                            INSTANCE_TASK.RECIPIENT_COUNT,
	                            INSTANCE_TASK.RECIPIENT_REQ,
	                            INSTANCE_TASK.RECIPIENT_COMPLETE,
	                            INSTANCE_TASK.START_DATE ITASK_START_DATE,
	                            INSTANCE_TASK.END_DATE ITASK_END_DATE,	
     	                            ITERATION,
                                 INSTANCE_TASK.GROUPING_GUID,
                                INSTANCE_TASK.THREAD_GUID,
                                    INSTANCE_TASK_BASE.PROCESS_TASK_GUID,
	                            INSTANCE_TASK_BASE.PROCESS_TASK_ID,
	                            INSTANCE_TASK_BASE.PROCESS_GUID,
	                            TASK_TYPE.TASK_TYPE_GUID,
	                            TASK_TYPE.TASK_TYPE_NAME,
	                            INSTANCE_TASK_BASE.COMPLETION_TASK,
	                            TASK_TYPE.TASK_TYPE_ID,
	                            TASK_TYPE.PLUG_IN_GUID,
	                            INSTANCE_TASK_BASE.TASK_NAME,
	                            INSTANCE_TASK_BASE.INTERNAL_NOTES,
	                            INSTANCE_TASK_BASE.HELP_NOTES,
	                            INSTANCE_TASK_BASE.TASK_QUEUE_RANK,
	                            TASK_TYPE.IMAGE,
	                            INSTANCE_TASK_BASE.CREATED_DATE,
	                            INSTANCE_TASK_BASE.MODIFIED_DATE,
	                            INSTANCE_TASK_BASE.DELETED_DATE,
	                            INSTANCE_TASK_BASE.CAN_REASSIGN,
	                            INSTANCE_TASK_BASE.REASSIGN_ALL,
	                            INSTANCE_TASK_BASE.CAN_CANCEL,
	                            INSTANCE_TASK_BASE.EXPAND_DATA,
	                            INSTANCE_TASK_BASE.LOOPBACK_EVAL,
	                            INSTANCE_TASK_BASE.COMPLETE_TIME,
	                             INSTANCE_TASK_BASE.REMINDER_TIME,
	                              INSTANCE_TASK_BASE.TIMEOUT_TIME,
	                            INSTANCE_TASK_BASE.REMIND_MANAGER,
	                            INSTANCE_TASK_BASE.RECIPIENT_PROCESSING,
	                            INSTANCE_TASK_BASE_NOT.NOTIFICATION_SUBJ,
	                            INSTANCE_TASK_BASE_NOT.NOTIFICATION_BODY,
	                            INSTANCE_TASK_BASE.SHOW_REQUEST_HIST,
	                            INSTANCE_TASK_BASE.EXPAND_REQUEST_HIST,
	                            INSTANCE_TASK_BASE.SEND_EMAIL,
	                            INSTANCE_TASK_BASE.PRIORITY,
	                            INSTANCE_TASK_BASE.EMAIL_FORMAT,
	                            INSTANCE_TASK_BASE.STYLE_TEMPLATE,
	                            0 ATTRIBUTE_COUNT,
	                            INSTANCE_CONTACT.CONTACT_GUID,
	                            INSTANCE_CONTACT.CONTACT_ID,
	                            NULL USER_NAME,
	                            INSTANCE_CONTACT.NT_ID,
	                            INSTANCE_CONTACT.FIRST_NAME,
	                            INSTANCE_CONTACT.MIDDLE_NAME,
	                            INSTANCE_CONTACT.LAST_NAME,
	                            INSTANCE_CONTACT.EMAIL,
	                            INSTANCE_CONTACT.PHONE,
	                            INSTANCE_CONTACT.LOCATION,
	                            INSTANCE_CONTACT.ADDRESS1,
	                            INSTANCE_CONTACT. ADDRESS2,
	                            INSTANCE_CONTACT.CITY,
	                            INSTANCE_CONTACT.STATE,
	                            INSTANCE_CONTACT.ZIP,
	                            INSTANCE_CONTACT.COUNTRY,
	                            INSTANCE_CONTACT.DEPARTMENT,
	                            INSTANCE_CONTACT.DIVISION,
                                INSTANCE_CONTACT.LOCALE,
                                INSTANCE_CONTACT.SIGNATURE_GUID,
	                            INSTANCE_CONTACT.COST_CENTER,
	                            INSTANCE_CONTACT.REPORTS_TO_GUID,
	                            dbo.fn_formatname(INSTANCE_CONTACT.FIRST_NAME,INSTANCE_CONTACT.MIDDLE_NAME,INSTANCE_CONTACT.LAST_NAME) NAME,
                                dbo.fn_formatname(M_CONTACT.FIRST_NAME,M_CONTACT.MIDDLE_NAME,M_CONTACT.LAST_NAME) REPORTS_TO_NAME,
     	                        M_CONTACT.CONTACT_ID REPORTS_TO_ID,
	                            INSTANCE_CONTACT.LANGUAGE_GUID,
	                            INSTANCE_CONTACT.TIMEZONE,
	                            INSTANCE_CONTACT.TITLE,
	                            INSTANCE_CONTACT.MODIFIED_BY,
	                            INSTANCE_CONTACT.DELETED_BY,
	                            INSTANCE_CONTACT.C_FIELD_1,
                                INSTANCE_CONTACT.C_FIELD_2,
                                INSTANCE_RECIP_DATES.TIMEOUT_DATE,
                                INSTANCE_RECIP_DATES.SCHEDULED_DATE
	                            FROM INSTANCE
                                    JOIN INSTANCE_PROCESS ON (INSTANCE.INSTANCE_GUID = INSTANCE_PROCESS.INSTANCE_GUID)
                                    JOIN INSTANCE_TASK ON (INSTANCE.INSTANCE_GUID = INSTANCE_TASK.INSTANCE_GUID)
                                    JOIN INSTANCE_TASK_BASE ON (INSTANCE_TASK.ITASK_GUID = INSTANCE_TASK_BASE.ITASK_GUID)
                                    JOIN INSTANCE_TASK_BASE_NOT ON (INSTANCE_TASK.ITASK_GUID = INSTANCE_TASK_BASE_NOT.ITASK_GUID)
		                            JOIN TASK_TYPE ON INSTANCE_TASK_BASE.TASK_TYPE_GUID = TASK_TYPE.TASK_TYPE_GUID
                                    JOIN INSTANCE_RECIPIENT_TASK ON (INSTANCE_TASK.ITASK_GUID = INSTANCE_RECIPIENT_TASK.ITASK_GUID)
         	                        JOIN INSTANCE_CONTACT ON (INSTANCE_RECIPIENT_TASK.ITASK_RECIPIENT_GUID =  INSTANCE_CONTACT.ITASK_RECIPIENT_GUID)
                                    LEFT  JOIN  CONTACT M_CONTACT ON INSTANCE_CONTACT.REPORTS_TO_GUID = M_CONTACT.CONTACT_GUID
                                    LEFT JOIN INSTANCE_RECIP_DATES ON INSTANCE_RECIP_DATES.ITASK_RECIPIENT_GUID = INSTANCE_RECIPIENT_TASK.ITASK_RECIPIENT_GUID                                
                                WHERE INSTANCE.INSTANCE_GUID = @instance_guid ";

                // Soft-deleted recipient rows are left out unless includeDeleted is set.
                if (!includeDeleted)
                    query += " AND INSTANCE_RECIPIENT_TASK.DELETED_DATE IS NULL ";                

                // Rows are ordered by instance task creation, so recipients of earlier steps come
                // first.
                query += "ORDER BY INSTANCE_TASK.CREATED_DATE";


                // On Oracle, the leading SELECT is cut off so index hints can be placed after it,
                // and the dbo schema prefix is dropped from function names.
                if (dataSrvc.Provider.Name.Equals("Oracle", StringComparison.OrdinalIgnoreCase))
                {
                    // Remove(0, 6) strips exactly the six letters of the leading SELECT keyword.
                    // The query text must keep that keyword as its first characters for this to
                    // work.
                    query = query.Remove(0, 6);
                    query = query.Replace("dbo.fn_", "fn_");
                    query = @"SELECT
                        /*+ index (INSTANCE_TASK IX_IT_I_IG_IG)
                        index(INSTANCE_TASK_BASE IX_ITB_IT_IG_IG) index(INSTANCE_TASK_BASE_NOT IX_ITBN_IT_IG_IG) 
                        index(INSTANCE_RECIPIENT_TASK IX_IRT_IT_IG_IG) index (INSTANCE_CONTACT IX_IC_IRT_IRG_IRG)  
                        */
                        " + query;
                }
                try
                {
                    foreach (System.Data.DataRow r in dataSrvc.Provider.DataTable(query).Rows)
                    {
                        InstanceRecipientTask ireciptask = GetInstanceRecipientTaskFromDataRow(r);
                        // The cast requires GetContactFromRow to build a ContactProfile from the
                        // row.
                        ireciptask.Completer = (ContactProfile)cSrvc.GetContactFromRow(r);
                        ireciptasks.Add(ireciptask);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged. Recipients mapped before the failing row are still
                    // returned and still go through group collapsing.
                    LogError(ex, query);
                }

                // Collapsing reads bit 128 loaded from LOOPBACK_EVAL, which this query selects, so
                // only steps whose task base sets that bit are grouped.
                if (showDisplayRecipients)
                    ireciptasks = TransformToGroupRecipTasks(ireciptasks);

                        

                return ireciptasks;
            }

            /// <summary>
            /// Returns a new list ordered by instance task and group rather than in the input
            /// order. Rows are changed in place, so each representative row's Completer ends up
            /// carrying the group's name and id.
            /// </summary>
            private InstanceRecipientTaskList TransformToGroupRecipTasks(InstanceRecipientTaskList ireciptasks)
            {

                Group.GroupService groupService = new Group.GroupService(_token);

                // The ordering keeps members of a group adjacent, so comparing against the last
                // group and task seen is enough to collapse them.
                var orderedTasks = ireciptasks.OrderBy(irt => irt.InstanceTaskSID)
                                                .ThenBy(irt => irt.GroupSID)
                                                .ToList();

                // Result list. Rows that are not grouped are added as they come, and each group
                // contributes at most one row per instance task.
                var groupRecipTasks = new InstanceRecipientTaskList();
                string last_group_sid = null;
                string last_itask_sid = null;
                // The delegate updates the two captured last_ variables, which carry the current
                // group and instance task from one row to the next.
                orderedTasks.ForEach(delegate(InstanceRecipientTask irt)
                {

                    // Rows with no group, or without group display, pass through unchanged.
                    // Grouped rows collapse to one per instance task and group.
                    if (string.IsNullOrEmpty(irt.GroupSID) || !irt.GroupRecipDisplay)
                        groupRecipTasks.Add(irt);
                    else
                        if (last_group_sid != irt.GroupSID
                            || irt.InstanceTaskSID != last_itask_sid)
                        {
                            // Only a group member whose state equals the instance task's state
                            // stands for the group. Its completer is renamed to the group. Other
                            // members are dropped.
                            if (irt.TaskState == irt.InstanceTaskState)
                            {
                                // Select returns a list, and the first entry supplies the name and
                                // id copied into the completer.
                                var group = groupService.Select(irt.GroupSID).FirstOrDefault();
                                irt.Completer.NameFirst = "";
                                irt.Completer.NameMiddle ="";
                                irt.Completer.NameLast = group.Name;
                                irt.Completer.SID = group.SID;
                                irt.TaskState = irt.InstanceTaskState;
                                // The last_ markers move only when a representative is chosen. For
                                // members A Cancelled, B Started and C Started of one group, with
                                // the instance task Started, A is dropped, B is kept, and C is
                                // skipped because the markers now match.
                                last_group_sid = irt.GroupSID;
                                last_itask_sid = irt.InstanceTaskSID;
                                groupRecipTasks.Add(irt);
                            }
                        }
                });

                return groupRecipTasks;
            }

            /// <summary>
            /// Lists all InstanceRecipientTasks by specific ITaskSid
            /// </summary>
            /// <param name="itask_sid">INSTANCE_TASK_GUID</param>
            /// <returns>List of all InstanceRecipientTasks. If none, return empty list</returns>
            public InstanceRecipientTaskList List(string itask_sid)
            {
                // Lists the non-deleted recipients of one instance task in ordinal order.
                // Sequential release, cancellation, reassignment and GetCancelReassignCount all
                // use this sibling lookup. LOOPBACK_EVAL and the recipient counts are not
                // selected, so GroupRecipDisplay reads false on these rows.
                DataService dataSrvc = new DataService(_token);
                InstanceRecipientTaskList ireciptasks = new InstanceRecipientTaskList();

                dataSrvc.Provider.AddParameter("@itask_guid", System.Data.DbType.Guid, itask_sid);

                string query = @"SELECT ITASK_RECIPIENT_GUID, ITASK_RECIPIENT_ID, ITASK_GUID, RECIPIENT_GUID,GROUP_GUID, TASK_STATE, 
                         START_DATE, END_DATE, REMINDER_DATE, SCHEDULED_DATE, IRECIPTASK_CREATED_DATE, IRECIPTASK_CREATED_BY, PROCESS_NAME, 
                        TASK_GUID, ITASK_TASK_NAME, INSTANCE_NAME, INSTANCE_GUID, TIMEOUT_DATE, DUE_DATE, ITERATION, REPORTS_TO_GUID, ORDINAL,
                         ITASK_STATE,THREAD_GUID, GROUPING_GUID  
                        FROM VW_RECIPIENT_TASKS
                        WHERE ITASK_GUID = @itask_guid AND IRECIPTASK_DELETED_DATE IS NULL
                         order by ORDINAL";

                try
                {
                    foreach (System.Data.DataRow r in dataSrvc.Provider.DataTable(query).Rows)
                    {
                        InstanceRecipientTask ireciptask = GetInstanceRecipientTaskFromDataRow(r);
                        ireciptasks.Add(ireciptask);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and a partial or empty list is returned. Callers such as
                    // CancelTask and SetState then act only on the rows that were read.
                    LogError(ex, query);
                }
                return ireciptasks;
            }

            /// <summary>
            /// Lists all InstanceRecipientTasks by specific ITaskSid.  Also lists all InstanceTaskData that have been recorded for each InstanceRecipientTask
            /// </summary>
            /// <param name="itask_sid">INSTANCE_TASK_GUID</param>
            /// <returns>List of all InstanceRecipientTasks. If none, return empty list</returns>
            public InstanceRecipientTaskList ListWithData(string itask_sid)
            {
                return ListWithData(itask_sid, false);
            }

            /// <summary>
            /// Builds on List(itask_sid), then attaches each recipient's data entries and a contact
            /// taken from the instance history.
            /// </summary>
            public InstanceRecipientTaskList ListWithData(string itask_sid, bool showDisplayRecipients)
            {
                InstanceRecipientTaskList ireciptasks = List(itask_sid);
                InstanceTaskData.InstanceTaskDataService itaskdataService = new InstanceTaskData.InstanceTaskDataService(_token);
                Contact.ContactService contactService = new Contact.ContactService(_token);
                var instanceContacts = new Dictionary<string, Contact>();

                ireciptasks.ForEach(delegate(InstanceRecipientTask ireciptask)
                {
                    // Entries without a role are always kept. Entries with a role are kept only
                    // when CheckQuestionPermissions allows that role for the current token.
                    var DataList =
                       itaskdataService.ListByRecipient(ireciptask.SID)
                            .FindAll(idata => (idata.RoleSID == null) || (CheckQuestionPermissions(idata.RoleSID)));

                    // TaskData is left null when no entries survive the filter, not set to an
                    // empty list.
                    if (DataList.Count > 0)
                    {
                        ireciptask.TaskData = new InstanceTaskDataList();
                        ireciptask.TaskData.AddRange(DataList);
                    }
                    // Contacts are cached by user id so each recipient's historical contact is
                    // loaded once per call.
                    if (instanceContacts.ContainsKey(ireciptask.UserSID))
                        ireciptask._completer = instanceContacts[ireciptask.UserSID];
                    else
                    {
                        // The contact is taken from the instance history copy, so it shows the
                        // details as they were for this request.
                        ireciptask._completer = contactService.SelectDetailFromInstanceHistory(ireciptask.UserSID, ireciptask.InstanceSID)[0];
                        instanceContacts.Add(ireciptask.UserSID, ireciptask._completer);
                    }
                });

                if (showDisplayRecipients)
                {
                    // Every row is marked for group display, so all group-assigned recipients
                    // collapse when showDisplayRecipients is set.
                    ireciptasks.ForEach(irt => irt.GroupRecipDisplay = true);
                    ireciptasks = TransformToGroupRecipTasks(ireciptasks);
                }

                return ireciptasks;
            }

            public InstanceRecipientTaskList ListFromInstanceWithData(string instance_sid)
            {
                // Defaults: deleted rows are left out and group collapsing is off.
                return ListFromInstanceWithData(instance_sid, false, false);
            }

            public InstanceRecipientTaskList ListFromInstanceWithData(string instance_sid, bool includeDeleted, bool showDisplayRecipients)
            {
                InstanceTaskData.InstanceTaskDataService itaskdataService = new InstanceTaskData.InstanceTaskDataService(_token);
                // Group collapsing runs inside ListFromInstance, before data is attached, so
                // dropped group members never get data.
                InstanceRecipientTaskList ireciptasks = ListFromInstance(instance_sid, includeDeleted, showDisplayRecipients);

                if (ireciptasks.Count > 0)
                {
                    // All data of the instance is read in one query and matched to recipients in
                    // memory by InstanceRecipTaskSID. includeDeleted applies to the data as well
                    // as to the recipients.
                    InstanceTaskDataList itdatas = itaskdataService.List(instance_sid, includeDeleted);
                    ireciptasks.ForEach(delegate(InstanceRecipientTask ireciptask)
                    {
                        List<InstanceTaskData> DataList = itdatas.FindAll(idata => idata.InstanceRecipTaskSID == ireciptask.SID);

                        if (DataList.Count > 0)
                        {
                            ireciptask.TaskData = new InstanceTaskDataList();
                            ireciptask.TaskData.AddRange(DataList);
                        }
                    });
                }

                return ireciptasks;
            }

         
            /// <summary>
            /// This method counts the list which user recipient resource for specific user and list filters.
            /// </summary>
            /// <param name="filterList">List of filters</param>
            /// <returns>Indicating the number of the list</returns>
            public int UserListFilterCount(List<Filter> filterList)
            {
                DataService dataSrvc = new DataService(_token);
                int count = 0;

                dataSrvc.Provider.AddParameter("@contact_guid", System.Data.DbType.Guid, _token.UserID);

                string query = @"SELECT count(*)
                        FROM VW_RECIPIENT_TASKS_ACTIVE
                        WHERE RECIPIENT_GUID = @contact_guid";

                // SetQuery receives the query and the data service by reference, so it can append
                // conditions and add their parameters. MapFilters first rewrites each filter's
                // field into a column name.
                FilterService.SetQuery(ref query, ref dataSrvc, MapFilters(filterList));

                // Column names prefixed with INSTANCE_TASK. are renamed to the view, since only
                // the view appears in the FROM clause.
                query = query.Replace("INSTANCE_TASK.", "VW_RECIPIENT_TASKS_ACTIVE.");

                try
                {
                    // Any failure, including a result that does not parse as an integer, is logged
                    // and leaves the count at 0.
                    count = Int32.Parse(dataSrvc.Provider.GetSingleItem(query));
                }
                catch (Exception ex)
                {
                    LogError(ex, query);
                }

                return count;
            }


            /// <summary>
            /// This method inquires the list which user recipient resource for specific user, search, sort and list filters.
            /// </summary>
            /// <param name="page">Page number to retrieve</param>
            /// <param name="count">Number of records per page</param>
            /// <param name="sort">The sorting type towards specific data</param>
            /// <param name="filterList">List of filters</param>
            /// <returns>The list which user recipient resource for specific user, search, sort and filters</returns>

            public InstanceRecipientTaskList UserList(int page, int count, Dashboard search, string sort, List<Filter> filterList)
            {

                // Lists the current user's active recipient tasks, each with its task, instance,
                // process, requester and client filled.
                DataService dataSrvc = new DataService(_token);
                InstanceRecipientTaskList ireciptasks = new InstanceRecipientTaskList();
                Task.TaskService tSrvc = new Task.TaskService(_token);
                Instance.InstanceService iSrvc = new Instance.InstanceService(_token);
                Process.ProcessService pSrvc = new Process.ProcessService(_token);

                // The provider is told not to dispose its parameters. The same provider runs the
                // main query and then the contact history query.
                dataSrvc.Provider.DisposeParameters = false;

                // An all-uppercase sort is treated as a column sort done in the database with real
                // paging. Otherwise every row up to the end of the page is fetched and paged in
                // memory.
                if (!string.IsNullOrEmpty(sort) && sort.Equals(sort.ToUpperInvariant()))
                {
                    // Database paging: page 2 with count 10 asks for 10 rows starting at row 20.
                    dataSrvc.Provider.MaxResult = count;
                    dataSrvc.Provider.FirstResult = page * count;
                }

                else
                {
                    // In-memory paging: page 2 with count 10 fetches the first 30 rows, and the
                    // GetRange step below keeps rows 20 to 29.
                    dataSrvc.Provider.MaxResult = (page * count) + count;
                    dataSrvc.Provider.FirstResult = 0;
                }

                dataSrvc.Provider.AddParameter("@contact_guid", System.Data.DbType.Guid, _token.UserID);


                string query = @"SELECT 
                                ITASK_RECIPIENT_GUID,
                                ITASK_RECIPIENT_ID,
                                ITASK_GUID,
                                RECIPIENT_GUID,
                                TASK_STATE,
                                START_DATE,
                                END_DATE,
                                REMINDER_DATE,
                                SCHEDULED_DATE,                    
                                DUE_DATE,
                                TIMEOUT_DATE,
                                IRECIPTASK_CREATED_DATE,
                                IRECIPTASK_DELETED_DATE,
                                IRECIPTASK_CREATED_BY,
                                ITASK_TASK_NAME,
                                TASK_GUID,
                                INSTANCE_GUID,
                                INSTANCE_ID,
                                INSTANCE_NAME,
                                REQUESTER_GUID,
                                dbo.fn_getcontactname(REQUESTER_GUID) REQUESTER_NAME,
                                CLIENT_GUID,
								dbo.fn_getcontactname(CLIENT_GUID) CLIENT_NAME,
                                INSTANCE_STATE,
                                PROCESS_ID,
                                PROCESS_NAME,
                                PUBLISH_STATUS,
                                CATEGORY_NAME,
                                CATEGORY_GUID,
                                DESCRIPTION,
                                OBJECTIVE,
                                VERSION,
                                PROCESS_CREATED_DATE,
                                PROCESS_CREATED_BY,
                                PROCESS_MODIFIED_DATE,
                                PROCESS_MODIFIED_BY,
                                PROCESS_DELETED_DATE,
                                PROCESS_DELETED_BY,
                                INSTANCE_START_DATE,
                                INSTANCE_END_DATE,
                                ACTIVITY_DATE,
                                LAST_MILESTONE,
                                LAST_MILESTONE_DATE,
                                INSTANCE_CREATED_DATE,
                                INSTANCE_CREATED_BY,
                                INSTANCE_MODIFIED_DATE,
                                INSTANCE_MODIFIED_BY,
                                INSTANCE_DELETED_DATE,
                                INSTANCE_DELETED_BY,
                                ITERATION,
                                PROCESS_TASK_GUID,
                                PROCESS_TASK_ID,
                                PROCESS_GUID,
                                TASK_TYPE_GUID,
                                TASK_TYPE_NAME,
                                COMPLETION_TASK,
                                TASK_TYPE_ID,
                                PLUG_IN_GUID,
                                TASK_NAME,
                                INTERNAL_NOTES,
                                HELP_NOTES,
                                TASK_QUEUE_RANK,
                                IMAGE,
                                CREATED_DATE,
                                MODIFIED_DATE,
                                DELETED_DATE,
                                CAN_REASSIGN,
                                REASSIGN_ALL,
                                CAN_CANCEL,
                                REMIND_MANAGER,
                                REPORTS_TO_GUID,
                                EXPAND_DATA,
                                PRIORITY,
                                ORDINAL
                        FROM VW_RECIPIENT_TASKS_ACTIVE
                        WHERE RECIPIENT_GUID = @contact_guid ";

                // Oracle and MySql name these functions without the dbo schema prefix.
                if (dataSrvc.Provider.Name.Equals("Oracle", StringComparison.OrdinalIgnoreCase) || dataSrvc.Provider.Name.Equals("MySql", StringComparison.OrdinalIgnoreCase))
                {
                    query = query.Replace("dbo.fn_", "fn_");
                }

                if (search != null)
                {
                    // A search disables the in-memory paging below by setting count to -1, and
                    // returns every match.
                    count = -1;
                    dataSrvc.Provider.MaxResult = 0;
                    dataSrvc.Provider.FirstResult = 0;
                    // A non-empty InstanceID must parse as an integer. Otherwise int.Parse throws
                    // before any query runs, and the exception leaves the method.
                    if (search.InstanceID != string.Empty)
                    {
                        dataSrvc.Provider.AddParameter("@id", System.Data.DbType.Int32, int.Parse(search.InstanceID));
                        query += " AND INSTANCE_ID = @id";
                    }

                    // Task and process names match as case-insensitive substrings. Both the
                    // instance creation date and the recipient assignment date must fall within
                    // their ranges.
                    query = query + " AND LOWER(TASK_NAME) LIKE @task_name AND LOWER(PROCESS_NAME) LIKE @process_name  AND (INSTANCE_CREATED_DATE >= @mindate AND INSTANCE_CREATED_DATE <= @maxdate)\r\n                             AND (IRECIPTASK_CREATED_DATE >= @assigned_mindate AND IRECIPTASK_CREATED_DATE <= @assigned_maxdate)";

                    // Only the task name is trimmed. Spaces around RequestType stay inside the
                    // LIKE pattern.
                    dataSrvc.Provider.AddParameter("@task_name", System.Data.DbType.String, "%" + search.TaskName.ToLower().Trim() + "%");
                    dataSrvc.Provider.AddParameter("@process_name", System.Data.DbType.String, "%" + search.RequestType.ToLower() + "%");

                    dataSrvc.Provider.AddParameter("@assigned_mindate", System.Data.DbType.DateTime, search.AssignedMinDate == DateTime.MinValue ? DateTime.UtcNow.AddYears(-1) : search.AssignedMinDate);
                    // An unset maximum date defaults to now. A set one is pushed a day forward so
                    // the chosen end day is included. An unset minimum means one year back.
                    dataSrvc.Provider.AddParameter("@assigned_maxdate", System.Data.DbType.DateTime, search.AssignedMaxDate == DateTime.MinValue ? DateTime.UtcNow : search.AssignedMaxDate.AddDays(1));

                    // Submitted dates use the same defaults as assigned dates. Unset means a
                    // one-year window ending now. A set maximum moves one day later, so a maximum
                    // at midnight starting a day includes all of that day.
                    dataSrvc.Provider.AddParameter("@mindate", System.Data.DbType.DateTime, search.SubmittedMinDate == DateTime.MinValue ? DateTime.UtcNow.AddYears(-1) : search.SubmittedMinDate);
                    dataSrvc.Provider.AddParameter("@maxdate", System.Data.DbType.DateTime, search.SubmittedMaxDate == DateTime.MinValue ? DateTime.UtcNow : search.SubmittedMaxDate.AddDays(1));
                }

                // Filters are appended after the search conditions and before the ORDER BY that
                // QueryGenerator adds.
                FilterService.SetQuery(ref query, ref dataSrvc, MapFilters(filterList));

                QueryGenerator qg = new QueryGenerator(dataSrvc.Provider, _token);
                qg.Statement = query + " ";

                // With no sort the order is CreatedDate descending. A given sort must hold a field
                // and a direction separated by a space, otherwise the index 1 access throws.
                if (string.IsNullOrEmpty(sort))
                    qg.AppendSort("InstanceRecipientTask", "CreatedDate", "Desc");
                else
                    qg.AppendSort("InstanceRecipientTask", sort.Split(new char[] { ' ' })[0], sort.Split(new char[] { ' ' })[1]);

                query = qg.Statement;

                // The same rename as in the count query, applied after sorting, so mapped sort
                // columns are also rewritten.
                query = query.Replace("INSTANCE_TASK.", "VW_RECIPIENT_TASKS_ACTIVE.");

                // Distinct instance ids of the fetched rows, gathered so one contact history query
                // covers all of them.
                List<string> instance_guids = new List<string>();

                try
                {
                    foreach (System.Data.DataRow r in dataSrvc.Provider.DataTable(query).Rows)
                    {
                        InstanceRecipientTask ireciptask = GetInstanceRecipientTaskFromDataRow(r);
                        if (!instance_guids.Contains(ireciptask.InstanceSID))
                            instance_guids.Add(ireciptask.InstanceSID);
                        // Task, instance and process objects are all built from the same wide row,
                        // so the query must carry their columns.
                        ireciptask.BaseTask = tSrvc.GetTaskFromDataRow(r);
                        ireciptask.Instance = iSrvc.GetInstanceDataRow(r);
                        ireciptask.Instance.Process = pSrvc.GetProcessFromTable(r);

                        if (search != null && search.DueMinDate != DateTime.MinValue)
                        {
                            // A due-date filter matches the 24 hours from the chosen date, applied
                            // after loading.
                            if (ireciptask.DueDate >= search.DueMinDate && ireciptask.DueDate <= search.DueMinDate.AddDays(1))
                                ireciptasks.Add(ireciptask);
                        }
                        else
                            ireciptasks.Add(ireciptask);
                    }

                    // Builds a quoted list: ids a and b give 'a','b'. A comma is left out only
                    // after the value equal to the last id, and the Contains check above keeps ids
                    // unique.
                    string instance_guid_string = null;
                    instance_guids.ForEach(delegate(string s)
                    {
                        instance_guid_string += "'" + s + "'";
                        if (s != instance_guids[instance_guids.Count - 1]) instance_guid_string += ",";
                    });
                    if (instance_guid_string != null)
                    {
                        // The history query must not inherit the page limit of the main query.
                        dataSrvc.Provider.MaxResult = 0;
                        // History rows with no recipient task id are the ones matched to requester
                        // and client below.
                        string query3 = @"SELECT * FROM VW_CONTACTS_INSTANCE_HISTORY WHERE INSTANCE_GUID IN (" + FormatGuidString(instance_guid_string, dataSrvc.Provider.Name) + @") AND ITASK_RECIPIENT_GUID IS NULL";

                        Contact.ContactService cSrvc = new Contact.ContactService(_token);                        
                        try
                        {
                            foreach (DataRow r in dataSrvc.Provider.DataTable(query3).Rows)
                            {
                                Contact c = cSrvc.GetContactFromRow(r);
                                string instance_sid = ParseGuid(r["INSTANCE_GUID"]);
                                // Each history contact is checked against every fetched task of
                                // its instance. One contact can be set as both requester and
                                // client.
                                ireciptasks.FindAll(ir => ir.InstanceSID == instance_sid).ForEach(delegate(InstanceRecipientTask ir)
                                {
                                    if (c.SID == ir.Instance.UserSID)
                                        ir.Instance.Requester = (ContactProfile)c;
                                    if (c.SID == ir.Instance.ClientSID)
                                        ir.Instance.Client = (ContactProfile)c;
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed history query leaves requester and client unset but keeps
                            // the tasks.
                            LogError(ex, query3);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure in the main loop is logged, and the tasks mapped so far still go
                    // through the status filter and paging below.
                    LogError(ex, query);
                }

                if (search != null && search.RequestStatus != string.Empty)
                {
                    // The status filter runs in memory on LastMilestone, case-insensitively, after
                    // the database query and the due-date check.
                    ireciptasks.RemoveAll(im => !im.Instance.LastMilestone.ToLower().Contains(search.RequestStatus.ToLower()));

                }

                InstanceRecipientTaskList newireciptasks = new  InstanceRecipientTaskList();

                //We can distinguish the matched priority with not matched results in default.js, but the rest columns are empty, so we directly return the results according to search criteria here
                if (ireciptasks.Count > (count * page) && count != -1)
                {
                    // GetRange takes a start index and a count. With page 1 and count 10 it starts
                    // at index 10 and takes up to 10 items.
                    newireciptasks.AddRange(ireciptasks.GetRange(count * page, Math.Min(count, ireciptasks.Count - (count * page))));
                }

                else
                {
                    // Reached when count is -1, or when the list holds no more than count times
                    // page rows. In the database-paged case the list holds at most count rows.
                    // From page 1 on, that fetched page is returned whole: 10 rows with count 10
                    // and page 1 give 10 > 10, which is false.
                    newireciptasks.AddRange(ireciptasks);
                }

                return newireciptasks;
            }


            public DataItemsContainer UserList(int page, int count, string sort, List<Filter> filterList, int recTotal)
            {
                // Defaults bHideStandardUI to false.
                return UserList(page, count, sort, filterList, recTotal, false);
            }


            /// <summary>
            /// Returns flat row arrays with a total count instead of objects. The columns are named
            /// by object property paths, which QueryGenerator turns into SQL.
            /// </summary>
            public DataItemsContainer UserList(int page, int count, string sort, List<Filter> filterList, int recTotal, bool bHideStandardUI)
            {
                var qg = new QueryGenerator(_token, true);
                qg.UseObjectAliases = true;
                // With UseObjectAliases on, result columns carry the property names. Two-element
                // arrays pair a column name with the property path that supplies it. The filters
                // are applied as part of the generated statement.
                qg.CreateSelectStatement("InstanceRecipientTask", filterList,
                              "Instance.SID",
                              "SID",
                              "ID",
                              new object[] { "TaskName", "BaseTask.Name" },
                              "BaseTask.TaskTypeName",
                              "BaseTask.TaskTypeSID",
                              "CreatedDate",
                              "EndDate",
                              "DueDate",
                              "BaseTask.Priority",
                              "Instance.ID",
                              "Instance.Name",
                              "Instance.LastMilestone",
                              "Instance.LastMilestoneFilter",
                              "InstanceTaskBase.LoopbackEval",
                              new object[] { "ProcessName", "Instance.ProcessName" },
                              new object[] { "Requester", "Instance.Requester.Name" },
                              new object[] { "Client", "Instance.Client.Name" },
                              "ProcessSID",
                              "Process.PublishStatus");

                // Keeps instances whose publish status is Production or equals their process's
                // status, and drops cancelled instances.
                string strQual = 
                                @"AND ((PROCESS.PUBLISH_STATUS = 'Inactive' AND INSTANCE.PUBLISH_STATUS = 'Production') 
			                                OR (INSTANCE.PUBLISH_STATUS = 'Production' OR INSTANCE.PUBLISH_STATUS = PROCESS.PUBLISH_STATUS))
                                            AND INSTANCE.INSTANCE_STATE != 'Cancelled' ";

                // When the standard UI is hidden, processes with bit 1024 of SETTINGS set are left
                // out. Oracle needs BITAND for the bitwise test.
                if (bHideStandardUI)
                {
                    if (qg.Provider.Name.Equals("Oracle", StringComparison.OrdinalIgnoreCase))
                        strQual+=" AND (BITAND(PROCESS.SETTINGS,1024) = 0) ";
                    else
                        strQual+=" AND PROCESS.SETTINGS & 1024 = 0 ";
                }

                qg.AppendRawSql(strQual);

                // The sort must hold a field and a direction separated by a space, otherwise the
                // indexing throws.
                qg.AppendSort("InstanceRecipientTask", sort.Split(new char[] { ' ' })[0], sort.Split(new char[] { ' ' })[1], false, false);

                // With count 0 or less no paging is set, so every row comes back. Page 3 with
                // count 25 starts at row 75.
                if (count > 0)
                {
                    qg.Provider.DisposeParameters = false;
                    qg.Provider.MaxResult = count;
                    qg.Provider.FirstResult = page * count;
                }

                DataTable dt = qg.ExecuteQuery(QueryReturnType.DataTable, qg.Statement) as DataTable;
                int totalCount = -1;

                // The total is counted only when none was passed in, so later pages can reuse the
                // first page's total.
                if (count > 0 && recTotal == 0)
                {
                    // Limits are reset to -1 so the count covers every matching row, not just the
                    // page.
                    qg.Provider.MaxResult = -1;
                    qg.Provider.FirstResult = -1;

                    totalCount = qg.ExecuteCountQueryFromSelect(qg.Statement);
                }
                else
                    totalCount = recTotal;

                // The DataTable is flattened into object arrays for the container, using the
                // provider name.
                IEnumerable<object[]> o = new CollectionConverter().ConvertDataTableToFlatArray(dt, qg.Provider.Name);
                return new DataItemsContainer { ColumnHeaders = true, Items = o, TotalItemCnt = totalCount };

            }


            /// <summary>
            /// This method counts the list which user recipient resource for Global Search and list filters.
            /// </summary>
            /// <param name="filterList">List of filters</param>
            /// <returns>Indicating the number of the list</returns>
            public int GlobalListFilterCount(List<Filter> filterList)
            {
                // Unlike UserListFilterCount there is no user condition. The count covers all
                // active recipient tasks, and the filters supply the whole WHERE clause.
                DataService dataSrvc = new DataService(_token);
                int count = 0;

                string query = @"SELECT count(*)
                        FROM VW_RECIPIENT_TASKS_ACTIVE WHERE ";

                FilterService.SetQuery(ref query, ref dataSrvc, MapFilters(filterList));

                try
                {
                    count = Int32.Parse(dataSrvc.Provider.GetSingleItem(query));
                }
                catch (Exception ex)
                {
                    LogError(ex, query);
                }

                return count;
            }


            /// <summary>
            /// This method inquiries the list which user recipient resource for Global Search, sort and list filters.
            /// </summary>
            /// <param name="page">Page number to retrieve</param>
            /// <param name="count">Number of records per page</param>
            /// <param name="sort">The sorting type towards specific data</param>
            /// <param name="filterList">List of filters</param>
            /// <returns>The list which user recipient resource for specific Global Search, sort and filters</returns>

            public InstanceRecipientTaskList GlobalList(int page, int count, string sort, List<Filter> filterList)
            {
                // Lists active recipient tasks of any user that match the filters, with the WHERE
                // clause built entirely from the filters. ListOpenTasksByRecipient calls it with a
                // user filter and the open states.
                DataService dataSrvc = new DataService(_token);
                InstanceRecipientTaskList ireciptasks = new InstanceRecipientTaskList();
                Task.TaskService tSrvc = new Task.TaskService(_token);
                Instance.InstanceService iSrvc = new Instance.InstanceService(_token);
                Process.ProcessService pSrvc = new Process.ProcessService(_token);

                dataSrvc.Provider.DisposeParameters = false;

                // Same paging split as UserList. With page 0 and count -1, as
                // ListOpenTasksByRecipient passes, both branches give MaxResult -1 and FirstResult
                // 0.
                if (!string.IsNullOrEmpty(sort) && sort.Equals(sort.ToUpperInvariant()))
                {
                    dataSrvc.Provider.MaxResult = count;
                    dataSrvc.Provider.FirstResult = page * count;
                }

                else
                {
                    dataSrvc.Provider.MaxResult = (page * count) + count;
                    dataSrvc.Provider.FirstResult = 0;
                }

                string query = @"SELECT 
                                ITASK_RECIPIENT_GUID,
                                ITASK_RECIPIENT_ID,
                                ITASK_GUID,
                                RECIPIENT_GUID,
                                TASK_STATE,
                                START_DATE,
                                END_DATE,
                                REMINDER_DATE,
                                SCHEDULED_DATE,
                                IRECIPTASK_CREATED_DATE,
                                IRECIPTASK_DELETED_DATE,
                                IRECIPTASK_CREATED_BY,
                                ITASK_TASK_NAME,
                                TASK_GUID,
                                INSTANCE_GUID,
                                INSTANCE_ID,
                                INSTANCE_NAME,
                                REQUESTER_GUID,
                                CLIENT_GUID,
                                INSTANCE_STATE,
                                PROCESS_ID,
                                PROCESS_NAME,
                                PUBLISH_STATUS,
                                CATEGORY_NAME,
                                CATEGORY_GUID,
                                DESCRIPTION,
                                OBJECTIVE,
                                VERSION,
                                SETTINGS,
                                PROCESS_CREATED_DATE,
                                PROCESS_CREATED_BY,
                                PROCESS_MODIFIED_DATE,
                                PROCESS_MODIFIED_BY,
                                PROCESS_DELETED_DATE,
                                PROCESS_DELETED_BY,
                                INSTANCE_START_DATE,
                                INSTANCE_END_DATE,
                                ACTIVITY_DATE,
                                LAST_MILESTONE,
                                LAST_MILESTONE_DATE,
                                INSTANCE_CREATED_DATE,
                                INSTANCE_CREATED_BY,
                                INSTANCE_MODIFIED_DATE,
                                INSTANCE_MODIFIED_BY,
                                INSTANCE_DELETED_DATE,
                                INSTANCE_DELETED_BY,
                                ITERATION,
                                PROCESS_TASK_GUID,
                                PROCESS_TASK_ID,
                                PROCESS_GUID,
                                TASK_TYPE_GUID,
                                TASK_TYPE_NAME,
                                COMPLETION_TASK,
                                TASK_TYPE_ID,
                                PLUG_IN_GUID,
                                TASK_NAME,
                                INTERNAL_NOTES,
                                HELP_NOTES,
                                TASK_QUEUE_RANK,
                                IMAGE,
                                CREATED_DATE,
                                MODIFIED_DATE,
                                DELETED_DATE,
                                CAN_REASSIGN,
                                REASSIGN_ALL,
                                CAN_CANCEL,
                                REMIND_MANAGER,
                                REPORTS_TO_GUID,
                                DUE_DATE,                              
                                EXPAND_DATA,
                                PRIORITY,
                                ORDINAL,
                                SET_MILESTONE,
                                MILESTONE_TEXT
                        FROM VW_RECIPIENT_TASKS_ACTIVE
                        WHERE ";


                // Filter conditions are appended directly after WHERE.
                FilterService.SetQuery(ref query, ref dataSrvc, MapFilters(filterList));

                if (!string.IsNullOrEmpty(sort) && sort.Equals(sort.ToUpperInvariant()))
                {
                    // A sort is added to the SQL only when it has an underscore and only letters,
                    // digits, underscores, spaces and commas.
                    if(sort.IndexOf("_") != -1 && sort.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == ' ' || ch == ',')){
                        query = query + " ORDER BY " + sort;
                    }
                }
                else
                {
                    // The default order is newest first.
                    query += " ORDER BY CREATED_DATE DESC";
                }

                // Distinct instance ids, collected for the single requester and client lookup
                // below.
                List<string> instance_guids = new List<string>();

                try
                {
                    foreach (System.Data.DataRow r in dataSrvc.Provider.DataTable(query).Rows)
                    {
                        InstanceRecipientTask ireciptask = GetInstanceRecipientTaskFromDataRow(r);
                        if (!instance_guids.Contains(ireciptask.InstanceSID))
                            instance_guids.Add(ireciptask.InstanceSID);
                        ireciptask.BaseTask = tSrvc.GetTaskFromDataRow(r);
                        ireciptask.Instance = iSrvc.GetInstanceDataRow(r);
                        // The process is built from the same row, including the SETTINGS column
                        // this query selects, which also fills the recipient's process settings
                        // bits.
                        ireciptask.Instance.Process = pSrvc.GetProcessFromTable(r);
                        ireciptasks.Add(ireciptask);
                    }

                    // Same quoted id list and history lookup as in UserList.
                    string instance_guid_string = null;
                    instance_guids.ForEach(delegate(string s)
                    {
                        instance_guid_string += "'" + s + "'";
                        if (s != instance_guids[instance_guids.Count - 1]) instance_guid_string += ",";
                    });
                    if (instance_guid_string != null)
                    {
                        dataSrvc.Provider.MaxResult = 0;
                        string query3 = @"SELECT * FROM VW_CONTACTS_INSTANCE_HISTORY WHERE INSTANCE_GUID IN (" + FormatGuidString(instance_guid_string, dataSrvc.Provider.Name) + @") AND ITASK_RECIPIENT_GUID IS NULL";

                        Contact.ContactService cSrvc = new Contact.ContactService(_token);
                        try
                        {
                            foreach (DataRow r in dataSrvc.Provider.DataTable(query3).Rows)
                            {
                                Contact c = cSrvc.GetContactFromRow(r);
                                string instance_sid = ParseGuid(r["INSTANCE_GUID"]);
                                ireciptasks.FindAll(ir => ir.InstanceSID == instance_sid).ForEach(delegate(InstanceRecipientTask ir)
                                {
                                    if (c.SID == ir.Instance.UserSID)
                                        ir.Instance.Requester = (ContactProfile)c;
                                    if (c.SID == ir.Instance.ClientSID)
                                        ir.Instance.Client = (ContactProfile)c;
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            LogError(ex, query3);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Rows mapped before a failure are kept and still sorted and paged below.
                    LogError(ex, query);
                }
                // Sorts that are not all uppercase are property sorts applied in memory. A dotted
                // name compares nested properties.
                if (!string.IsNullOrEmpty(sort) && !sort.Equals(sort.ToUpperInvariant()))
                {
                    if (sort.Contains("."))
                    {
                        // ComplexDynamicComparer follows the dotted property path. DynamicComparer
                        // below handles a single property name.
                        var comparer = new ComplexDynamicComparer<InstanceRecipientTask>(sort);
                        ireciptasks.Sort(comparer.Compare);
                    }
                    else
                    {
                        var comparer = new DynamicComparer<InstanceRecipientTask>(sort);
                        ireciptasks.Sort(comparer.Compare);
                    }
                }

                InstanceRecipientTaskList newireciptasks = new InstanceRecipientTaskList();

                // With count -1 the whole list is returned.
                if (ireciptasks.Count > (count * page) && count != -1)
                {
                    newireciptasks.AddRange(ireciptasks.GetRange(count * page, Math.Min(count, ireciptasks.Count - (count * page))));
                }

                else
                {
                    newireciptasks.AddRange(ireciptasks);
                }

                return newireciptasks;
            }

            /// <summary>
            /// Lists all open InstanceRecipientTasks that have a due, timeout or reminder date or are scheduled.
            /// </summary>
            /// <returns>List of all open InstanceRecipientTasks with pending dates</returns>
            public InstanceRecipientTaskList OutstandingTasks()
            {
                // Covers open recipients of every user and instance. The inner join on
                // INSTANCE_RECIP_DATES limits it to recipients that have a dates row that is not
                // soft-deleted, in processes and instances that are not deleted or cancelled.
                DataService dataSrvc = new DataService(_token);
                InstanceRecipientTaskList ireciptasks = new InstanceRecipientTaskList();
                Task.TaskService tService = new Task.TaskService(_token);

                string query = @" SELECT
	INSTANCE_RECIPIENT_TASK.ITASK_RECIPIENT_GUID,
	ITASK_RECIPIENT_ID,
	INSTANCE_RECIPIENT_TASK.ITASK_GUID,
	INSTANCE_RECIPIENT_TASK.RECIPIENT_GUID,
	INSTANCE_RECIPIENT_TASK.ORDINAL,
        INSTANCE_RECIPIENT_TASK.TASK_STATE,
        INSTANCE_RECIPIENT_TASK.START_DATE,
	INSTANCE_RECIPIENT_TASK.END_DATE,
	INSTANCE_RECIP_DATES.REMINDER_DATE,
	INSTANCE_RECIP_DATES.SCHEDULED_DATE,
	INSTANCE_RECIP_DATES.DUE_DATE,
	INSTANCE_RECIP_DATES.TIMEOUT_DATE,
	INSTANCE_RECIPIENT_TASK.CREATED_DATE IRECIPTASK_CREATED_DATE,
        INSTANCE_RECIPIENT_TASK.DELETED_DATE IRECIPTASK_DELETED_DATE,
	INSTANCE_RECIPIENT_TASK.CREATED_BY IRECIPTASK_CREATED_BY,
        INSTANCE_TASK.TASK_NAME ITASK_TASK_NAME,
	INSTANCE_TASK.TASK_GUID,
        INSTANCE_TASK.ITASK_STATE,
	INSTANCE_TASK.RECIPIENT_COUNT,
	INSTANCE_TASK.RECIPIENT_REQ,
	INSTANCE_TASK.RECIPIENT_COMPLETE,
	INSTANCE_TASK.START_DATE ITASK_START_DATE,
	INSTANCE_TASK.END_DATE ITASK_END_DATE,
    INSTANCE_TASK.GROUPING_GUID,
    INSTANCE_TASK.THREAD_GUID,
	INSTANCE.INSTANCE_GUID,
	INSTANCE.INSTANCE_ID,
    INSTANCE.INSTANCE_NAME,
     	ITERATION,
        INSTANCE_TASK_BASE.PROCESS_TASK_GUID,
	INSTANCE_TASK_BASE.PROCESS_TASK_ID,
	INSTANCE_TASK_BASE.PROCESS_GUID,
	INSTANCE_TASK_BASE.TASK_TYPE_GUID,
	INSTANCE_TASK_BASE.COMPLETION_TASK,
	INSTANCE_TASK_BASE.TASK_NAME,
	INSTANCE_TASK_BASE.TASK_QUEUE_RANK,
	INSTANCE_TASK_BASE.CREATED_DATE,
	INSTANCE_TASK_BASE.MODIFIED_DATE,
	INSTANCE_TASK_BASE.DELETED_DATE,
	INSTANCE_TASK_BASE.CAN_REASSIGN,
   INSTANCE_TASK_BASE.REASSIGN_ALL,
   INSTANCE_TASK_BASE.CAN_CANCEL,
   INSTANCE_TASK_BASE.EXPAND_DATA,
    INSTANCE_TASK_BASE.HELP_NOTES,
   INSTANCE_TASK_BASE.RECIPIENT_PROCESSING,
    INSTANCE_TASK_BASE.INTERNAL_NOTES,
	INSTANCE_TASK_BASE.LOOPBACK_EVAL,
	INSTANCE_TASK_BASE.COMPLETE_TIME,
	INSTANCE_TASK_BASE.REMINDER_TIME,
	INSTANCE_TASK_BASE.TIMEOUT_TIME,
   INSTANCE_TASK_BASE.REMIND_MANAGER,
    INSTANCE_TASK_BASE.SEND_EMAIL,
    INSTANCE_TASK_BASE.EMAIL_FORMAT,    
    INSTANCE_TASK_BASE.PRIORITY,
    INSTANCE_TASK_BASE.SET_MILESTONE,
 INSTANCE_TASK_BASE.MILESTONE_TEXT,
    TASK_TYPE_NAME,
    TASK_TYPE_ID,
    PLUG_IN_GUID,
    IMAGE,
	REPORTS_TO_GUID,
    PROCESS.PROCESS_NAME,
	INSTANCE_TASK_BASE_NOT.NOTIFICATION_SUBJ,
	INSTANCE_TASK_BASE_NOT.NOTIFICATION_BODY,
    INSTANCE_TASK_BASE_NOT.ATTACHMENTS,
    INSTANCE_TASK_BASE.EMAIL_FROM_OVERRIDE 
	FROM INSTANCE_RECIPIENT_TASK
		JOIN INSTANCE_TASK ON (INSTANCE_RECIPIENT_TASK.ITASK_GUID = INSTANCE_TASK.ITASK_GUID)
		JOIN INSTANCE ON (INSTANCE_TASK.INSTANCE_GUID = INSTANCE.INSTANCE_GUID)
		JOIN INSTANCE_TASK_BASE ON (INSTANCE_TASK.ITASK_GUID = INSTANCE_TASK_BASE.ITASK_GUID)
        JOIN INSTANCE_TASK_BASE_NOT ON INSTANCE_TASK_BASE.ITASK_GUID = INSTANCE_TASK_BASE_NOT.ITASK_GUID
        JOIN TASK_TYPE ON (INSTANCE_TASK.TASK_TYPE_GUID = TASK_TYPE.TASK_TYPE_GUID)
		LEFT JOIN CONTACT ON (INSTANCE_RECIPIENT_TASK.RECIPIENT_GUID =  CONTACT.CONTACT_GUID)
         JOIN PROCESS ON (INSTANCE.PROCESS_GUID = PROCESS.PROCESS_GUID)
	  JOIN INSTANCE_RECIP_DATES ON (INSTANCE_RECIPIENT_TASK.ITASK_RECIPIENT_GUID = INSTANCE_RECIP_DATES.ITASK_RECIPIENT_GUID)
   
         WHERE INSTANCE_RECIPIENT_TASK.END_DATE IS NULL
                    AND ((DUE_DATE IS NOT NULL OR TIMEOUT_DATE IS NOT NULL OR INSTANCE_RECIP_DATES.REMINDER_DATE IS NOT NULL
                    OR TASK_STATE = 'Scheduled') AND
        ((PROCESS.PUBLISH_STATUS = 'Inactive' AND INSTANCE.PUBLISH_STATUS = 'Production') 
			                                OR (INSTANCE.PUBLISH_STATUS = 'Production' OR INSTANCE.PUBLISH_STATUS = PROCESS.PUBLISH_STATUS))
                                            AND INSTANCE.INSTANCE_STATE != 'Cancelled')
           AND PROCESS.DELETED_DATE IS NULL
            AND INSTANCE.DELETED_DATE IS NULL AND
             CONTACT.DELETED_DATE IS NULL AND
            INSTANCE_TASK.DELETED_DATE IS NULL AND
            INSTANCE_RECIPIENT_TASK.DELETED_DATE IS NULL AND 
            INSTANCE_RECIP_DATES.DELETED_DATE IS NULL";

                try
                {
                    foreach (System.Data.DataRow r in dataSrvc.Provider.DataTable(query).Rows)
                    {
                        InstanceRecipientTask ireciptask = GetInstanceRecipientTaskFromDataRow(r);
                        // BaseTask is filled from the same row, so reminder and timing settings
                        // are at hand for callers such as SendReminder.
                        ireciptask.BaseTask = tService.GetTaskFromDataRow(r);
                        ireciptasks.Add(ireciptask);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex, query);
                }

                return ireciptasks;
            }

            /// <summary>
            /// Lists all open InstanceRecipientTasks with a priority that have a due, timeout or reminder date or are scheduled.
            /// </summary>
            /// <returns>List of all open prioritized InstanceRecipientTasks with pending dates</returns>
            public InstanceRecipientTaskList PriorityTasks()
            {
                // Works like OutstandingTasks over the active view, restricted to tasks with a
                // priority and with no user condition.
                DataService dataSrvc = new DataService(_token);
                InstanceRecipientTaskList ireciptasks = new InstanceRecipientTaskList();
                Task.TaskService tService = new Task.TaskService(_token);

                //Left out instance and instance contact information.  Not currently required for portal user page
                string query = @"select * 
                      FROM VW_RECIPIENT_TASKS_ACTIVE
                     WHERE END_DATE IS NULL and priority is not null 
                    AND (DUE_DATE IS NOT NULL OR TIMEOUT_DATE IS NOT NULL OR REMINDER_DATE IS NOT NULL
                    OR TASK_STATE = 'Scheduled')";

                try
                {
                    foreach (System.Data.DataRow r in dataSrvc.Provider.DataTable(query).Rows)
                    {
                        InstanceRecipientTask ireciptask = GetInstanceRecipientTaskFromDataRow(r);
                        ireciptask.BaseTask = tService.GetTaskFromDataRow(r);
                        ireciptasks.Add(ireciptask);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex, query);
                }

                return ireciptasks;
            }

            /// <summary>
            /// This method selects an instance of InstanceRecipientTask and will set the state to "Started" if it is currently in the "Initialized" state.
            /// </summary>
            /// <param name="ireciptask_sid">Id of the InstanceRecipientTask to Select</param>
            public InstanceRecipientTask Open(string ireciptask_sid)
            {
                // Select never returns null. With no matching row it returns an empty object,
                // whose state decides whether the block below runs.
                InstanceRecipientTask ir = Select(ireciptask_sid);

                // Only the first open moves the task from Initialized to Started. Later opens
                // leave the start date unchanged.
                if (ir.TaskState == TaskState.Initialized)
                {
                    // The start time is recorded in UTC before the state is written.
                    ir._startdate = DateTime.UtcNow;
                    ir.TaskState = TaskState.Started;
                    // No end date is set, so SetState changes only this row and leaves completion
                    // counts alone.
                    SetState(ir);

                    //Update the instance Task to started
                    new InstanceTask.InstanceTaskService(_token).UpdateStartTime(ir.InstanceTaskSID);
                }

                return ir;
            }

            public InstanceRecipientTask Select(string ireciptask_sid)
            {
                // Defaults bCheckIRecipStatus to false.
                return Select(ireciptask_sid, false);
            }

            public InstanceRecipientTask Select(string ireciptask_sid, bool bCheckIRecipStatus)
            {
                DataService dataSrvc = new DataService(_token);
                // Returned as it is when no row matches or the query fails, so callers get an
                // empty object rather than null.
                InstanceRecipientTask ireciptask = new InstanceRecipientTask();
                Task.TaskService tService = new Task.TaskService(_token);
                Instance.InstanceService iSrvc = new Instance.InstanceService(_token);

                dataSrvc.Provider.AddParameter("@itaskrecip_guid", System.Data.DbType.Guid, ireciptask_sid);

                string query = @"SELECT *
                            FROM VW_RECIPIENT_TASKS
                        WHERE ITASK_RECIPIENT_GUID = @itaskrecip_guid AND DELETED_DATE IS NULL";

                // The base query already excludes rows whose view DELETED_DATE is set. This adds
                // the recipient row's own deleted date.
                if (bCheckIRecipStatus)
                    query += " AND IRECIPTASK_DELETED_DATE IS NULL";

                try
                {
                    DataTable dt = dataSrvc.Provider.DataTable(query);

                    if (dt.Rows.Count > 0)
                    {
                        // Only the first row is used, for the recipient, its task and its
                        // instance.
                        ireciptask = GetInstanceRecipientTaskFromDataRow(dt.Rows[0]);
                        ireciptask.BaseTask = tService.GetTaskFromDataRow(dt.Rows[0]);
                        ireciptask.Instance = iSrvc.GetInstanceDataRow(dt.Rows[0]);

                    }
                }
                catch (Exception ex)
                {
                    LogError(ex, query);
                }
                return ireciptask;
            }

            /// <summary>
            /// True when this recipient stored data_value under data_label for the task, in any
            /// instance task of the instance and so across all iterations.
            /// </summary>
            public bool AlreadyCompletedWithSkipValue(string task_guid, string instance_guid, string recip_guid, string data_label, string data_value)
            {
                DataService dataSrvc = new DataService(_token);
                string query = @"SELECT ITASK_RECIPIENT_GUID FROM INSTANCE_DATA
                            WHERE DATA_LABEL = @data_label
                            AND DATA_VALUE = @data_value
                             AND TASK_GUID = @task_guid 
                            AND INSTANCE_CONTACT_GUID = @recip_guid 
                             AND ITASK_GUID IN (SELECT ITASK_GUID FROM INSTANCE_TASK WHERE
                             INSTANCE_GUID = @instance_guid)";
                dataSrvc.Provider.AddParameter("@task_guid", System.Data.DbType.Guid, task_guid);
                dataSrvc.Provider.AddParameter("@recip_guid", System.Data.DbType.Guid, recip_guid);
                dataSrvc.Provider.AddParameter("@instance_guid", System.Data.DbType.Guid, instance_guid);
                dataSrvc.Provider.AddParameter("@data_label", System.Data.DbType.String, data_label);
                dataSrvc.Provider.AddParameter("@data_value", System.Data.DbType.String, data_value);
                try
                {
                    // Any matching data row means this recipient already answered with the skip
                    // value. Query errors read as false.
                    if (dataSrvc.Provider.DataTable(query).Rows.Count > 0)
                        return true;
                }
                catch
                {
                    return false;
                }

                return false;
            }

            public InstanceRecipientTask Insert(InstanceRecipientTask ireciptask)
            {
                // Expects SID, ID, InstanceTaskSID, UserSID and BaseTask to be set. Errors are not
                // caught here, so a failed insert surfaces to the caller.
                DataService dataSrvc = new DataService(_token);

                // A recipient built without a token takes the service's token.
                if (ireciptask._token == null) ireciptask._token = _token;

                // CreatedDate is reset to now, and InsertRecipDates measures the due and timeout
                // intervals from it.
                ireciptask._createddate = DateTime.UtcNow;

                dataSrvc.Provider.AddParameter("@itask_recip_guid", System.Data.DbType.Guid, ireciptask.SID);
                dataSrvc.Provider.AddParameter("@itask_guid", System.Data.DbType.Guid, ireciptask.InstanceTaskSID);
                dataSrvc.Provider.AddParameter("@itask_recip_id", System.Data.DbType.Int64, ireciptask.ID);
                dataSrvc.Provider.AddParameter("@recip_guid", System.Data.DbType.Guid, ireciptask.UserSID);
                dataSrvc.Provider.AddParameter("@group_guid", System.Data.DbType.Guid, ireciptask.GroupSID);
                // The state is stored as its enum name, matching how row mapping parses it.
                dataSrvc.Provider.AddParameter("@task_state", System.Data.DbType.String, ireciptask.TaskState.ToString());
                dataSrvc.Provider.AddParameter("@ordinal", System.Data.DbType.Int32, ireciptask.Ordinal);
                dataSrvc.Provider.AddParameter("@created_date", System.Data.DbType.DateTime, ireciptask._createddate);
                dataSrvc.Provider.AddParameter("@created_by", System.Data.DbType.Guid, _token.UserID);
                dataSrvc.Provider.AddParameter("@orig_recip_guid", System.Data.DbType.Guid, ireciptask.OriginalUserSID);

                string query = @"INSERT INTO INSTANCE_RECIPIENT_TASK
                        (ITASK_RECIPIENT_GUID, ITASK_GUID, ITASK_RECIPIENT_ID, RECIPIENT_GUID, GROUP_GUID,TASK_STATE, ORDINAL,ORIG_RECIPIENT_GUID,
                                CREATED_DATE, CREATED_BY)
                        VALUES
                         (@itask_recip_guid, @itask_guid,@itask_recip_id,@recip_guid,@group_guid,@task_state,@ordinal,@orig_recip_guid,@created_date,@created_by)";

                dataSrvc.Provider.ExecuteNonQuery(query);
                // The dates row is written with the same data service right after the recipient
                // row. BaseTask must be set or this throws.
                InsertRecipDates(ireciptask, true, dataSrvc);

                return ireciptask;
            }

            /// <summary>
            /// This method is used to cancel an Instance Recipient Task.  It handles the individual cancellation of a task or if the BaseTask definition is set to cancel each recipient instance of the task.  
            /// </summary>
            /// <param name="ireciptask">InstanceRecipientTask to be Cancelled</param>
            public InstanceRecipientTaskList CancelTask(InstanceRecipientTask ireciptask)
            {
                // One timestamp is shared by all rows closed in this call.
                DateTime currDate = DateTime.UtcNow;

                // With Single processing, cancelling one recipient cancels every still-open
                // recipient of the same instance task. Otherwise only the given recipient is
                // cancelled.
                if (ireciptask.BaseTask.RecipientProcessing == "Single")
                {
                    foreach (InstanceRecipientTask ir in List(ireciptask.InstanceTaskSID))
                    {
                        // Only Initialized and Started rows are cancelled. Queued rows of a
                        // sequential chain and rows already finished keep their state.
                        if (ir.TaskState == TaskState.Initialized || ir.TaskState==TaskState.Started)
                        {
                            ir.TaskState = TaskState.Cancelled;
                            // The end date makes each SetState call update the instance task's
                            // completion count, since Cancelled is not Excluded.
                            ir.EndDate = currDate;
                            SetState(ir);
                        }
                    }
                }
                else
                {
                    ireciptask.TaskState = TaskState.Cancelled;
                    ireciptask.EndDate = currDate;
                    SetState(ireciptask);
                }

                Instance.InstanceService iService = new Instance.InstanceService(_token);
                // The instance is loaded after the state changes have been written, so evaluation
                // sees them.
                Instance i = iService.Select(ireciptask.InstanceSID);

                // The instance is re-evaluated after the state change so it can move past the
                // task. The list it returns becomes the result.
                return iService.Evaluate(i);
            }

            /// <summary>
            /// This method is used to reassign an Instance Recipient Task to another user.  
            /// </summary>
            /// <param name="ireciptask">InstanceRecipientTask to be reassigned</param>
            /// <param name="contact_sid">User the task is reassigned to</param>
            public InstanceRecipientTaskList Reassign(InstanceRecipientTask ireciptask, string contact_sid)
            {
                Instance.InstanceService iService = new Instance.InstanceService(_token);
                Instance i = iService.Select(ireciptask.InstanceSID);
                // The target contact is first passed through delegation, so the task may land with
                // that contact's delegate rather than contact_sid itself.
                contact_sid = iService.CheckDelegation(contact_sid, contact_sid, i,ireciptask.BaseTask.TaskQueueRank,0);

                DateTime currDate = DateTime.UtcNow;
                string origrecipsid = null;
                // Captured before any state change, because the loop below overwrites the state.
                bool wasQueued = ireciptask.TaskState == TaskState.Queued;

                if (ireciptask.BaseTask.ReassignAll)
                {
                    foreach (InstanceRecipientTask ir in List(ireciptask.InstanceTaskSID))
                    {
                        // Open here means Initialized, Started or Queued, a wider set than
                        // CancelTask uses.
                        if (ir.TaskState == TaskState.Initialized || ir.TaskState == TaskState.Started || ir.TaskState == TaskState.Queued)
                        {
                            ir.TaskState = TaskState.Reassigned;
                            // With ReassignAll, the other open recipients are closed here. The
                            // passed-in recipient gets its end date near the end of the method,
                            // after the new recipient and e-mail exist.
                            if (ir.SID != ireciptask.SID)
                                ir.EndDate = currDate;
                            // The passed-in recipient has no end date yet, so its SetState leaves
                            // the counts alone. Siblings given an end date update them.
                            SetState(ir);
                            // The original recipient recorded on the new task is always the
                            // passed-in recipient's user, not each sibling's.
                            origrecipsid = ireciptask.UserSID;
                        }
                    }
                }
                else
                {
                    ireciptask.TaskState = TaskState.Reassigned;
                    SetState(ireciptask);
                    origrecipsid = ireciptask.UserSID;
                }

                // The new row is a copy prepared for insert, then given a cleared start date, a
                // fresh state and the new user.
                InstanceRecipientTask ir_new = (InstanceRecipientTask)ireciptask.GetCopyForInsert(true);
                ir_new.StartDate = DateTime.MinValue;
                ir_new.TaskState = TaskState.Initialized;
                // A Queued recipient stays Queued after reassignment, so sequential ordering is
                // kept. Any other state restarts as Initialized.
                if (wasQueued)
                    ir_new.TaskState = TaskState.Queued;
                ir_new.OriginalUserSID = origrecipsid;
                ir_new.UserSID = contact_sid;

                // Insert stamps the created date and writes the dates row from the BaseTask
                // settings the copy carries.
                Insert(ir_new);

                InstanceTask.InstanceTaskService iTSrvc = new InstanceTask.InstanceTaskService(_token);
                InstanceTask iT = iTSrvc.Select(ireciptask.InstanceTaskSID);
                // The reassigned row stays in the task and the new row is added, so the recipient
                // count grows by one for each reassignment.
                iT.RecipientCnt = iT.RecipientCnt + 1;
                // The updated recipient count is written with UpdateRecipientsRequired on the
                // instance task.
                iTSrvc.UpdateRecipientsRequired(iT);

                iService = new Instance.InstanceService(_token);
                // The instance is evaluated before the e-mail goes out and before the original row
                // gets its end date.
                InstanceRecipientTaskList ret = iService.Evaluate(i);

                string subject;
                string body;
                object attachments;
                // The notification is formatted for the new recipient row, so task-specific
                // placeholders refer to it.
                iService.FormatNotification(out subject, out body, out attachments, ireciptask.BaseTask, i, ireciptask.ThreadSID, ir_new, null);
                Contact.ContactService CService = new Contact.ContactService(_token);
                // An instance history copy of the new contact is created for the new row. Its
                // e-mail address receives the notification.
                Contact contact = CService.InsertInstanceCopy(contact_sid, i.SID, ir_new.SID, true);
                // An approval token is created only when the template holds the placeholder, and
                // it is issued for the new contact.
                string approvalToken = body.Contains("#appauthtoken#") ? iService.CreateApprovalToken(contact_sid) : "";
                string fromAddress = iService.GetFromAddressToUse(ireciptask, i, null);

                SendEmailWithAttachments(ireciptask.BaseTask.EmailFormat, contact.Email
                    , iService.AddIRTSpecificData(subject, ir_new)
                    , iService.AddIRTSpecificData(body, ir_new).Replace("#appauthtoken#", approvalToken)
                    ,fromAddress
                    , attachments);
                // The original row is closed last. With an end date now set, this SetState counts
                // it on the instance task.
                ireciptask.EndDate = currDate;
                ireciptask.TaskState = TaskState.Reassigned;
                SetState(ireciptask);

                // The list returned by Evaluate is the result, not the new row.
                return ret;
            }


            /// <summary>
            /// This method is used to reassign all active instance recipient tasks to another user.  
            /// </summary>
            /// <param name="CurrentUserSid">The current owner of the instance recipient tasks to be reassigned</param>
            /// <param name="newUserSid">The new owner of the instance recepient tasks</param>
            /// <returns>The count of tasks re-assigned to the new owner</returns>
            public int ReassignAllOpenTasks(string CurrentUserSid, string newUserSid)
            {
                // bListAll makes GlobalList run with count -1, so every open task is returned
                // instead of the first page of 100.
                InstanceRecipientTaskList ireciptasks = this.ListOpenTasksByRecipient(CurrentUserSid, string.Empty, true);

                int returnval = 0;

                // Each task is handled in full before the next: new row, recipient count, contact
                // copy, then closing the old row.
                foreach (InstanceRecipientTask ireciptask in ireciptasks)
                {

                    TaskState newstate = TaskState.Initialized;
                    // As in Reassign, Queued tasks keep their place in a sequential chain. No
                    // e-mail is sent and the instance is not re-evaluated here.
                    if (ireciptask.TaskState == TaskState.Queued) newstate = TaskState.Queued;

                    string origrecipsid = ireciptask.UserSID;

                    InstanceRecipientTask ir_new = (InstanceRecipientTask)ireciptask.GetCopyForInsert(true);
                    ir_new.StartDate = DateTime.MinValue;
                    ir_new.TaskState = newstate;
                    ir_new.OriginalUserSID = origrecipsid;
                    ir_new.UserSID = newUserSid;

                    // Unlike Reassign, the new user is not passed through delegation, and the new
                    // row is tied to that user directly.
                    this.Insert(ir_new);

                    // The instance task is read again for each task, so several open tasks on one
                    // instance task each add one to its count.
                    InstanceTask.InstanceTaskService iTSrvc = new InstanceTask.InstanceTaskService(_token);
                    InstanceTask iT = iTSrvc.Select(ireciptask.InstanceTaskSID);
                    iT.RecipientCnt = iT.RecipientCnt + 1;
                    iTSrvc.UpdateRecipientsRequired(iT);

                    Contact.ContactService cService = new Contact.ContactService(_token);
                    cService.InsertInstanceCopy(newUserSid, ireciptask.InstanceSID, ir_new.SID, true);

                    // Each old row gets its own timestamp. Its SetState updates completion counts,
                    // since Reassigned is not Excluded.
                    ireciptask.EndDate = DateTime.UtcNow;
                    ireciptask.TaskState = TaskState.Reassigned;
                    this.SetState(ireciptask);

                    // The result counts every open task returned by the lookup, including Queued
                    // ones.
                    returnval++;

                }

                return returnval;

            }

            public InstanceRecipientTaskList ListOpenTasksByRecipient(string contact_sid, string sort, bool bListAll)
            {
                // Two filters: the recipient id, and the open states as a pipe-separated list
                // compared with IN.
                Filter filter1 = new Filter { Field = "UserSID", Data = new FilterData() { Type="guid", Comparison="eq", Value=contact_sid } };

                List<Filter> currFilter = new List<Filter> { filter1 };

                Filter filter2 = new Filter { Field = "TaskStateF", Data = new FilterData() { Value="Initialized|Started|Queued", Comparison="in" } };

                currFilter.Add(filter2);

                // An empty sort leads GlobalList to its newest-first default.
                if (sort == null) sort = string.Empty;

                if (!bListAll)
                {
                    // Without bListAll, only the first 100 open tasks are returned.
                    return GlobalList(0, 100, sort, currFilter);
                }
                else
                {
                    return GlobalList(0, -1, sort, currFilter);
                }
            }

            /// <summary>
            /// Sends one reminder to the recipient, then moves ReminderDate forward and stores it.
            /// BaseTask must be populated.
            /// </summary>
            public InstanceRecipientTask SendReminder(InstanceRecipientTask ireciptask)
            {


                try
                {
                    Instance.InstanceService i_srvc = new Instance.InstanceService(_token);
                    Instance instance = i_srvc.Select(ireciptask.InstanceSID);
                    // SelectDetail returns a list, and the first contact is used for its address,
                    // time zone and manager id.
                    Contact contact = new Contact.ContactService(_token).SelectDetail(ireciptask.UserSID)[0];
                    // The token's time zone is switched to the recipient's so dates in the
                    // formatted notification read in their local time. This changes the shared
                    // token for the rest of the call.
                    _token.TimeZone = ((ContactProfile)contact).TimeZone;

                    string subject;
                    string body;
                    object attachments;
                    i_srvc.FormatNotification(out subject, out body, out attachments, ireciptask.BaseTask, instance, ireciptask.ThreadSID, ireciptask, null);
                   
                    string managerEmail = null;

                    // The manager is copied only when the task asks for it and the contact has a
                    // manager id. An empty string means no manager.
                    if (ireciptask.BaseTask.RemindManager == YesNo.Yes && ((ContactProfile)contact).ManagerSID != string.Empty)
                    {
                        // The manager's address comes from a separate contact lookup and is passed
                        // to SendEmail along with the recipient's address.
                        managerEmail = new Contact.ContactService(_token).Select(((ContactProfile)contact).ManagerSID)[0].Email;
                    }

                    // The approval token is issued for the recipient's contact and replaces the
                    // placeholder in the body.
                    string approvalToken = body.Contains("#appauthtoken#") ? i_srvc.CreateApprovalToken(contact.SID) : "";

                    string fromAddress = i_srvc.GetFromAddressToUse(ireciptask, instance, null);

                    // Subject and body both get recipient-specific data added, and the subject is
                    // prefixed with Reminder:.
                    SendEmail(ireciptask.BaseTask.EmailFormat, contact.Email, "Reminder: " + i_srvc.AddIRTSpecificData(subject, ireciptask), i_srvc.AddIRTSpecificData(body, ireciptask).Replace("#appauthtoken#", approvalToken), managerEmail, fromAddress, null, false, null, attachments);

                    if (ireciptask.BaseTask.ReminderTime != null)
                    {
                        // The next reminder is one reminder interval after the previous reminder
                        // date, measured in business time when ApplyBusinessTimes is set.
                        ireciptask.ReminderDate = new BizHours(_token).CalcIntervalDate(ireciptask.ReminderDate, (int)ireciptask.BaseTask.ReminderTime, ireciptask.UserSID, ireciptask.BaseTask.ApplyBusinessTimes);
                    }

                    // The date is written even when ReminderTime is null and the date did not
                    // change.
                    this.SetReminderDate(ireciptask);
                    return ireciptask;
                }
                catch (Exception ex)
                {
                    // Any failure is logged and null is returned. Callers must treat null as
                    // "reminder not sent, date unchanged".
                    LogError(ex, "");
                    return null;
                }
            }

            public void SetState(InstanceRecipientTask ireciptask)
            {
                // Defaults updateITask to true.
                SetState(ireciptask, true);
            }

            /// <summary>
            /// Writes the state and the start and end dates. When the row has just ended, it then
            /// updates the instance task's completion counts and, for sequential tasks, releases
            /// the next ordinal.
            /// </summary>
            public void SetState(InstanceRecipientTask ireciptask, bool updateITask)
            {
                DataService dataSrvc = new DataService(_token);

                dataSrvc.Provider.AddParameter("@itask_recip_guid", System.Data.DbType.Guid, ireciptask.SID);
                dataSrvc.Provider.AddParameter("@task_state", System.Data.DbType.String, ireciptask.TaskState.ToString());

                // DateTime.MinValue is the in-memory marker for "no date". It is written to the
                // database as NULL, matching how GetInstanceRecipientTaskFromDataRow maps NULL
                // back to MinValue.
                if (ireciptask._startdate == DateTime.MinValue)
                    dataSrvc.Provider.AddParameter("@start_date", System.Data.DbType.DateTime, DBNull.Value);
                else
                    dataSrvc.Provider.AddParameter("@start_date", System.Data.DbType.DateTime, ireciptask._startdate);

                if (ireciptask._enddate == DateTime.MinValue)
                    dataSrvc.Provider.AddParameter("@end_date", System.Data.DbType.DateTime, DBNull.Value);
                else
                    dataSrvc.Provider.AddParameter("@end_date", System.Data.DbType.DateTime, ireciptask._enddate);

                dataSrvc.Provider.AddParameter("@modified_date", System.Data.DbType.DateTime, DateTime.UtcNow);
                dataSrvc.Provider.AddParameter("@modified_by", System.Data.DbType.Guid, _token.UserID);

                string query = @"UPDATE INSTANCE_RECIPIENT_TASK SET 
                                    TASK_STATE = @task_state,
                                    START_DATE = @start_date,
                                    END_DATE = @end_date,
                                    MODIFIED_DATE = @modified_date,
                                    MODIFIED_BY = @modified_by";

                // CREATED_DATE is only overwritten when a created date is set. Callers that leave
                // it at MinValue keep the stored value.
                if (ireciptask._createddate != DateTime.MinValue)
                {
                    dataSrvc.Provider.AddParameter("@created_date", System.Data.DbType.DateTime, ireciptask._createddate);
                    query += @",
                                    CREATED_DATE = @created_date";
                }

                query += @"
                            WHERE ITASK_RECIPIENT_GUID = @itask_recip_guid";

                int cnt = 0;
                try
                {
                    // A failed update is logged and leaves cnt at 0, which skips the count update
                    // and any release.
                    cnt = dataSrvc.Provider.ExecuteNonQuery(query);
                }
                catch (Exception ex)
                {
                    LogError(ex, query);
                }

                InstanceTask iTask = null;
                // Counts are only updated when exactly one row changed and the recipient now has
                // an end date. Excluded recipients never count toward completion.
                if (cnt == 1 && ireciptask.EndDate != DateTime.MinValue)
                {
                    if (updateITask && ireciptask.TaskState != TaskState.Excluded)
                    {
                        InstanceTask.InstanceTaskService iTSrvc = new InstanceTask.InstanceTaskService(_token);
                        iTask = iTSrvc.UpdateRecipientsComplete(ireciptask.InstanceTaskSID);
                    }
                }

                //logic for sequential task processing
                List<InstanceRecipientTask> task_recips_to_queue = new List<InstanceRecipientTask>();
                int cancel_reassign_count = 0;
                // Sequential release needs iTask, which is set only when the completion update
                // above ran. Without an end date or BaseTask, nothing is queued.
                if (ireciptask.BaseTask != null)
                {
                    // Release needs Sequential processing, a Completed recipient, and the count
                    // update above having returned an instance task.
                    if (ireciptask.BaseTask.RecipientProcessing == "Sequential" && iTask != null && ireciptask.TaskState == TaskState.Completed)
                    {
                        cancel_reassign_count = GetCancelReassignCount(iTask.SID);

                        // Cancelled and Reassigned recipients count toward RecipientComplete. They
                        // are subtracted so that only real completions count against RecipientReq.
                        // For example, 3 complete minus 1 reassigned gives 2, and with 3 required
                        // the chain continues.
                        if ((iTask.RecipientComplete - cancel_reassign_count) < iTask.RecipientReq)
                        {
                            string subj; string body; object atch;
                            Instance.InstanceService srvc = new Instance.InstanceService(_token);
                            // The notification is formatted once, with no recipient task, for all
                            // released recipients.
                            srvc.FormatNotification(out subj, out body, out atch, ireciptask.BaseTask, srvc.Select(ireciptask.InstanceSID), ireciptask.ThreadSID,null,null);

                            // Siblings come from List, in ordinal order and without soft-deleted
                            // rows.
                            var all_recips = List(ireciptask.InstanceTaskSID);
                            // When the completed recipient shares its ordinal with other
                            // recipients still Initialized or Started, the next ordinal is not
                            // released. Parallel recipients at the same step must all finish
                            // first.
                            var active_recips = all_recips.FindAll(nTask => nTask.Ordinal == ireciptask.Ordinal 
                                                                    && nTask.ID != ireciptask.ID 
                                                                    && (nTask.TaskState == TaskState.Initialized || nTask.TaskState == TaskState.Started));
                            if (active_recips.Count == 0)
                            {
                                // Sorting by Ordinal makes the loop below pick the lowest Queued
                                // ordinal greater than the current one. Ordinals can skip values,
                                // so this does not assume current plus one.
                                all_recips.Sort(new DynamicComparer<InstanceRecipientTask>("Ordinal").Compare);
                                InstanceRecipientTask nextTask = null;
                                foreach (var rt in all_recips)
                                {
                                    if (rt.Ordinal > ireciptask.Ordinal
                                        && rt.TaskState == TaskState.Queued)
                                    {
                                        nextTask = rt;
                                        break;
                                    }
                                }
                                if (nextTask != null)
                                {
                                    // Every Queued recipient sharing the next ordinal is released
                                    // together. With ordinals 1,1,2,2,3 and both ordinal-1
                                    // recipients done, the two ordinal-2 recipients move to
                                    // Initialized and ordinal 3 stays Queued.
                                    task_recips_to_queue = all_recips.FindAll(irt => irt.Ordinal == nextTask.Ordinal 
                                                                              && irt.TaskState == TaskState.Queued);
                                    task_recips_to_queue.ForEach(delegate(InstanceRecipientTask irt)
                                    {
                                        irt.TaskState = TaskState.Initialized;
                                        // List rows carry no BaseTask or Instance, so these are
                                        // copied from the completed recipient before e-mail and
                                        // SetState.
                                        irt.BaseTask = ireciptask.BaseTask;
                                        irt.Instance = ireciptask.Instance;
                                        // Resetting the created date to now makes the SetState
                                        // update below write a fresh CREATED_DATE, so the released
                                        // recipient shows when it became actionable rather than
                                        // when it was queued.
                                        irt._createddate = DateTime.UtcNow;

                                        Contact.ContactService CService = new Contact.ContactService(_token);
                                        // The recipient's current contact record supplies the
                                        // address, not an instance history copy.
                                        Contact rcContact = CService.Select(irt.UserSID)[0];

                                        if (irt.BaseTask.SendEmail)
                                        {
                                            string approvalToken = body.Contains("#appauthtoken#") ? srvc.CreateApprovalToken(irt.UserSID) : "";
                                             string fromAddress = new Instance.InstanceService(_token).GetFromAddressToUse(ireciptask, ireciptask.Instance, null);

                                            // The body was formatted once, with no recipient task,
                                            // before this loop. Each recipient gets its own copy
                                            // with its own task id and approval token substituted.
                                            SendEmailWithAttachments(ireciptask.BaseTask.EmailFormat, rcContact.Email, subj, body.Replace("#ireciptask_id#",irt.SID).Replace("#appauthtoken#",approvalToken), fromAddress, atch);
                                        }
                                        // This recursive SetState passes updateITask true but the
                                        // recipient has no end date, so recipient counts are not
                                        // touched. Its state is Initialized, so no further release
                                        // is triggered.
                                        SetState(irt);

                                    });
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Soft-deletes the recipient's dates row. OutstandingTasks skips deleted dates rows,
            /// so the recipient drops out of it.
            /// </summary>
            public void DeactivateDates(InstanceRecipientTask ireciptask)
            {
                string query = @"UPDATE INSTANCE_RECIP_DATES  SET DELETED_BY = @deleted_by, 
                                    DELETED_DATE = @deleted_date where itask_recipient_guid = @sid";
                var ds = new DataService(_token);
                ds.Provider.AddParameter("@deleted_date", System.Data.DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@deleted_by", System.Data.DbType.Guid, _token.UserID);
                ds.Provider.AddParameter("@sid", System.Data.DbType.Guid, ireciptask.SID);
                ds.Provider.ExecuteNonQuery(query);
            } 

            /// <summary>
            /// With calcDates set, dates are worked out from the task definition. Otherwise the
            /// object's own dates are written.
            /// </summary>
            public void InsertRecipDates(InstanceRecipientTask irt, bool calcDates, DataService ds)
            {
                if (calcDates)
                {
                    if (irt.BaseTask != null)
                    {
                        // business time calcualtions
                        BizHours bh = new BizHours(_token);
                      
                        // Override dates from the base task win. Computed dates fill only the
                        // values left null.
                        DateTime? duedate = irt.BaseTask.OverrideDueDate;
                        DateTime? remdate = irt.BaseTask.OverrideReminderDate;
                        DateTime? timedate = irt.BaseTask.OverrideTimeoutDate;
                        DateTime? scheddate = null;
                        // A scheduled date already set on the object is kept.
                        if (irt.ScheduledDate != DateTime.MinValue)
                            scheddate = irt.ScheduledDate;

                        if (duedate == null)
                        {
                            if (irt.BaseTask.CompleteTime != null)
                            {
                                // The due date is CreatedDate plus CompleteTime, measured by the
                                // recipient's business hours when set. Insert sets CreatedDate
                                // just before this, so the interval starts at insertion.
                                duedate = bh.CalcIntervalDate(irt.CreatedDate, (int)irt.BaseTask.CompleteTime, irt.UserSID, irt.BaseTask.ApplyBusinessTimes);
                            }
                        }
                        // With no overrides and both CompleteTime and ReminderTime set, the due
                        // date is computed and the reminder equals it. With CompleteTime unset and
                        // no override due date, neither is set.
                        if (remdate == null)
                        {
                            if (irt.BaseTask.ReminderTime != null && duedate != null)
                            {
                                // The first reminder falls on the due date itself, and only when
                                // both a reminder interval and a due date exist. Later reminders
                                // are spaced by SendReminder.
                                remdate = duedate;
                            }
                        }
                        if (timedate == null)
                        {
                            // The timeout interval is measured from CreatedDate on its own,
                            // independent of the due date.
                            if (irt.BaseTask.TimeoutTime != null)
                            {
                                timedate = bh.CalcIntervalDate(irt.CreatedDate, (int)irt.BaseTask.TimeoutTime, irt.UserSID, irt.BaseTask.ApplyBusinessTimes);
                            }
                        }
                        // No dates row is written when every date is empty. OutstandingTasks
                        // inner-joins this table, so such recipients never appear there.
                        if (duedate != null || remdate != null || timedate != null || scheddate!=null)
                        {
                            this.InsertRecipDates(irt.SID, irt.InstanceTaskSID, irt.UserSID, duedate, remdate, timedate, scheddate, ds);
                        }
                    }
                    else
                        throw new Exception("BaseTask was not found for this InstanceRecipientTask. This needs to be populated to calculate dates.");
                }
                else
                {
                    // With calcDates false, the object's dates are passed as they stand; the
                    // provider's AddParameter writes a MinValue date as NULL.
                    this.InsertRecipDates(irt.SID, irt.InstanceTaskSID, irt.UserSID, irt.DueDate, irt.ReminderDate, irt.TimeoutDate, irt.ScheduledDate, ds);
                }
            }

            /// <summary>
            /// Writes one dates row. A data service passed in is reused, so its provider runs this
            /// insert alongside the caller's earlier statement.
            /// </summary>
            public void InsertRecipDates(string itaskRecipSid, string itaskSid, string recipSid, DateTime? dueDate, DateTime? reminderDate, DateTime? timeoutDate, DateTime? scheduledDate, DataService ds)
            {
                string query = @"INSERT INTO INSTANCE_RECIP_DATES
                           (ITASK_RECIPIENT_GUID
                           ,ITASK_GUID
                           ,RECIPIENT_GUID
                           ,DUE_DATE
                           ,TIMEOUT_DATE
                           ,REMINDER_DATE
                           ,SCHEDULED_DATE
                           ,CREATED_DATE
                           ,CREATED_BY)
                        VALUES(
			                @ITASK_RECIPIENT_GUID
                           ,@ITASK_GUID
                           ,@RECIPIENT_GUID
                           ,@DUE_DATE
                           ,@TIMEOUT_DATE
                           ,@REMINDER_DATE
                           ,@SCHEDULED_DATE
                           ,@CREATED_DATE
                           ,@CREATED_BY)";

                // A null data service is replaced by a new one.
                if (ds == null) ds = new DataService(_token);
                ds.Provider.AddParameter("@ITASK_RECIPIENT_GUID", System.Data.DbType.Guid, itaskRecipSid);
                ds.Provider.AddParameter("@ITASK_GUID", System.Data.DbType.Guid, itaskSid);
                ds.Provider.AddParameter("@RECIPIENT_GUID", System.Data.DbType.Guid, recipSid);
                // Null nullable dates are passed as they are.
                ds.Provider.AddParameter("@DUE_DATE", System.Data.DbType.DateTime, dueDate);
                ds.Provider.AddParameter("@TIMEOUT_DATE", System.Data.DbType.DateTime, timeoutDate);
                ds.Provider.AddParameter("@REMINDER_DATE", System.Data.DbType.DateTime, reminderDate);
                ds.Provider.AddParameter("@SCHEDULED_DATE", System.Data.DbType.DateTime, scheduledDate);
                // The created date of the dates row is always now, independent of the recipient's
                // own created date.
                ds.Provider.AddParameter("@CREATED_DATE", System.Data.DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@CREATED_BY", System.Data.DbType.Guid, _token.UserID);
                ds.Provider.ExecuteNonQuery(query);
            }

            /// <summary>
            /// This method should be called only if you require an upsert of this object.  
            /// </summary>
            /// <param name="itaskRecipSid"></param>
            public void UpdateorInsertRecipDates(string itaskRecipSid, string itaskSid, string recipSid, DateTime? dueDate, DateTime? reminderDate, DateTime? timeoutDate,DateTime? scheduledDate)
            {
                // Inserts when no dates row exists for the recipient, otherwise updates the
                // existing one.
                try {
                    DataService ds = new DataService(_token);

                    if (!HasDates(itaskRecipSid)) {
                        // The insert path passes the dates as given.
                        InsertRecipDates(itaskRecipSid, itaskSid, recipSid, dueDate, reminderDate, timeoutDate, scheduledDate, ds);
                    } else {
                        string sql = @"UPDATE INSTANCE_RECIP_DATES
                           SET ITASK_RECIPIENT_GUID = @ITASK_RECIPIENT_GUID
                           ,DUE_DATE = @DUE_DATE
                           ,TIMEOUT_DATE = @TIMEOUT_DATE
                           ,REMINDER_DATE = @REMINDER_DATE
                           ,SCHEDULED_DATE = @SCHEDULED_DATE
                           ,MODIFIED_DATE = @MODIFIED_DATE
                           ,MODIFIED_BY = @MODIFIED_BY  
                        WHERE 
                        ITASK_RECIPIENT_GUID = @ITASK_RECIPIENT_GUID";

                        ds.Provider.AddParameter("@ITASK_RECIPIENT_GUID", System.Data.DbType.Guid, itaskRecipSid);
                        // MinValue dates are written as NULL so the outstanding-task queries do
                        // not treat them as pending.
                        ds.Provider.AddParameter("@DUE_DATE", System.Data.DbType.DateTime, dueDate == DateTime.MinValue ? null : dueDate);
                        ds.Provider.AddParameter("@TIMEOUT_DATE", System.Data.DbType.DateTime, timeoutDate == DateTime.MinValue ? null : timeoutDate);
                        ds.Provider.AddParameter("@REMINDER_DATE", System.Data.DbType.DateTime, reminderDate == DateTime.MinValue ? null : reminderDate);
                        ds.Provider.AddParameter("@SCHEDULED_DATE", System.Data.DbType.DateTime, scheduledDate == DateTime.MinValue ? null : scheduledDate);
                        ds.Provider.AddParameter("@MODIFIED_DATE", System.Data.DbType.DateTime, DateTime.UtcNow);
                        ds.Provider.AddParameter("@MODIFIED_BY", System.Data.DbType.Guid, _token.UserID);

                        ds.Provider.ExecuteNonQuery(sql);
                    }
                } catch (Exception ex) {
                    // Errors are logged and rethrown wrapped with a message that includes the
                    // original text.
                    LogError(ex,"UpdateorInsertRecipDates()");
                    throw new Exception("Unable to update recipient dates " + ex.Message, ex);
                }
            }

            /// <summary>
            /// True when at least one dates row exists for the recipient id.
            /// </summary>
            private bool HasDates(string ireciptask_sid)
            {
                var ds = new DataService(_token);
                string sql = @"SELECT ITASK_RECIPIENT_GUID FROM INSTANCE_RECIP_DATES 
                        WHERE 
                        ITASK_RECIPIENT_GUID = @ITASK_RECIPIENT_GUID";

                ds.Provider.AddParameter("@ITASK_RECIPIENT_GUID", System.Data.DbType.Guid, ireciptask_sid);
                var dt = ds.Provider.DataTable(sql);

                if (dt.Rows.Count > 0) return true;

                return false;
            }
                       

            /// <summary>
            /// Updates only the reminder date on the dates row.
            /// </summary>
            public void SetReminderDate(InstanceRecipientTask ireciptask)
            {
                DataService dataSrvc = new DataService(_token);

                dataSrvc.Provider.AddParameter("@itask_recip_guid", System.Data.DbType.Guid, ireciptask.SID);
                // The property value is written, as returned through StampUTC.
                dataSrvc.Provider.AddParameter("@reminder_date", System.Data.DbType.DateTime, ireciptask.ReminderDate);
                dataSrvc.Provider.AddParameter("@modified_date", System.Data.DbType.DateTime, DateTime.UtcNow);
                dataSrvc.Provider.AddParameter("@modified_by", System.Data.DbType.Guid, _token.UserID);

                string query = @"UPDATE INSTANCE_RECIP_DATES SET 
                                    REMINDER_DATE = @reminder_date,
                                    MODIFIED_DATE = @modified_date,
                                    MODIFIED_BY = @modified_by
                               WHERE ITASK_RECIPIENT_GUID = @itask_recip_guid";

                int rowsaffected = dataSrvc.Provider.ExecuteNonQuery(query);
                // No row was updated because the recipient has no dates row yet, so one is
                // inserted from the object's current dates instead.
                if (rowsaffected != 1)
                {
                    ireciptask.ReminderDate = ireciptask.ReminderDate;
                    // calcDates false writes the object's dates as they stand, and the same data
                    // service runs the insert.
                    this.InsertRecipDates(ireciptask, false, dataSrvc);
                }
            }

            /// <summary>
            /// Updates only the scheduled date on the dates row.
            /// </summary>
            public void SetScheduledDate(InstanceRecipientTask ireciptask)
            {
                DataService dataSrvc = new DataService(_token);

                dataSrvc.Provider.AddParameter("@itask_recip_guid", System.Data.DbType.Guid, ireciptask.SID);
                // The raw field is written here, not the property.
                dataSrvc.Provider.AddParameter("@scheduled_date", System.Data.DbType.DateTime, ireciptask._scheduleddate);
                dataSrvc.Provider.AddParameter("@modified_date", System.Data.DbType.DateTime, DateTime.UtcNow);
                dataSrvc.Provider.AddParameter("@modified_by", System.Data.DbType.Guid, _token.UserID);

                string query = @"UPDATE INSTANCE_RECIP_DATES SET 
                                    SCHEDULED_DATE = @scheduled_date,
                                    MODIFIED_DATE = @modified_date,
                                    MODIFIED_BY = @modified_by
                               WHERE ITASK_RECIPIENT_GUID = @itask_recip_guid";

                int rowsaffected = dataSrvc.Provider.ExecuteNonQuery(query);
                // This follows the same fallback as SetReminderDate: when the update hits no row,
                // a full dates row is inserted.
                if (rowsaffected != 1)
                {
                    this.InsertRecipDates(ireciptask, false, dataSrvc);
                }
            }

            /// <summary>
            /// Counted over List(itask_sid), so soft-deleted recipient rows are left out.
            /// </summary>
            public int GetCancelReassignCount(string itask_sid)
            {
                List<InstanceRecipientTask> reassign_cancel = List(itask_sid).FindAll(ir => ir.TaskState == TaskState.Cancelled
                    || ir.TaskState == TaskState.Reassigned);

                // FindAll never returns null, so this always yields the match count, and 0 when
                // none match.
                if (reassign_cancel == null) return 0;
                else return reassign_cancel.Count;
            }

            /// <summary>
            /// Columns read without a presence check must be in every query that uses this mapping:
            /// recipient, instance task, task and instance ids, recipient id, state, start, end,
            /// reminder and scheduled dates, names, created date and creator, and ITERATION. Other
            /// columns are read only when present.
            /// </summary>
            private InstanceRecipientTask GetInstanceRecipientTaskFromDataRow(System.Data.DataRow r)
            {
                InstanceRecipientTask irt = new InstanceRecipientTask();
                irt.SID = ParseGuid(r["ITASK_RECIPIENT_GUID"]);
                irt.InstanceTaskSID = ParseGuid(r["ITASK_GUID"]);
                // Enum.Parse throws on a TASK_STATE value that TaskState does not define. Callers
                // catch and log, and the list comes back shorter.
                irt.ID = int.Parse(r["ITASK_RECIPIENT_ID"].ToString());
                irt.UserSID = ParseGuid(r["RECIPIENT_GUID"]);
                irt.TaskState = (TaskState)Enum.Parse(typeof(TaskState), r["TASK_STATE"].ToString());
                irt._startdate = (r["START_DATE"] == System.DBNull.Value) ? DateTime.MinValue : (DateTime)r["START_DATE"];
                irt._enddate = (r["END_DATE"] == System.DBNull.Value) ? DateTime.MinValue : (DateTime)r["END_DATE"];
                irt.ProcessName = r["PROCESS_NAME"].ToString();
                irt.TaskName = r["ITASK_TASK_NAME"].ToString();
                irt.TaskSID = ParseGuid(r["TASK_GUID"]);
                irt.InstanceName = r["INSTANCE_NAME"].ToString();
                irt.InstanceSID = ParseGuid(r["INSTANCE_GUID"]);
                if (r.Table.Columns.Contains("INSTANCE_ID")) irt.InstanceID = int.Parse(r["INSTANCE_ID"].ToString());
                // The cast needs a non-null IRECIPTASK_CREATED_DATE.
                irt._createddate = (DateTime)r["IRECIPTASK_CREATED_DATE"];
                irt._createdby = ParseGuid(r["IRECIPTASK_CREATED_BY"]);
                irt.Iteration = int.Parse(r["ITERATION"].ToString());
                if (r.Table.Columns.Contains("REPORTS_TO_GUID")) irt.ManagerSID = ParseGuid(r["REPORTS_TO_GUID"]);
                // DataColumnCollection.Contains ignores case, so this matches the ORDINAL column.
                if (r.Table.Columns.Contains("Ordinal")) irt.Ordinal = int.Parse(r["ORDINAL"].ToString());
                if (r.Table.Columns.Contains("ORIG_RECIPIENT_GUID"))
                {
                    // ORIG_RECIPIENT_GUID is selected only by ListFromInstance among the explicit
                    // column lists.
                    irt.OriginalUserSID = ParseGuid(r["ORIG_RECIPIENT_GUID"]);

                    // A display name is looked up per row that has an original recipient, which
                    // costs one extra query per reassigned row.
                    if (irt.OriginalUserSID != null && irt.OriginalUserSID != string.Empty)
                        irt._origrecipname = new Contact.ContactService(_token).GetNameFromSid(irt.OriginalUserSID);


                }
                irt._reminderdate = (r["REMINDER_DATE"] == System.DBNull.Value) ? DateTime.MinValue : (DateTime)r["REMINDER_DATE"];
                irt._scheduleddate = (r["SCHEDULED_DATE"] == System.DBNull.Value) ? DateTime.MinValue : (DateTime)r["SCHEDULED_DATE"];
                if (r.Table.Columns.Contains("DUE_DATE"))
                    irt._duedate = (r["DUE_DATE"] == System.DBNull.Value) ? DateTime.MinValue : (DateTime)r["DUE_DATE"];
                if (r.Table.Columns.Contains("TIMEOUT_DATE"))
                    irt.TimeoutDate = (r["TIMEOUT_DATE"] == System.DBNull.Value) ? DateTime.MinValue : (DateTime)r["TIMEOUT_DATE"];

                // GROUP_GUID is selected by ListFromInstance and List(itask_sid), the two sources
                // of group collapsing.
                if (r.Table.Columns.Contains("GROUP_GUID"))
                    irt.GroupSID = ParseGuid(r["GROUP_GUID"]);

                if (r.Table.Columns.Contains("SETTINGS"))
                {
                    irt._process_settings = Int32.Parse(r["SETTINGS"].ToString());
                    // Bit 8 of the process settings means the process can launch a child. Bits 1
                    // and 16 back AllowProcessComments and HideFlowTab.
                    irt.ProcessCanLaunchChild = ((irt._process_settings & 8) == 8);
                }

                if (r.Table.Columns.Contains("GROUPING_GUID"))
                {
                    // THREAD_GUID is read only with GROUPING_GUID, so every query selecting
                    // GROUPING_GUID must also select THREAD_GUID.
                    irt.GroupingSID = ParseGuid(r["GROUPING_GUID"]);
                    irt.ThreadSID = ParseGuid(r["THREAD_GUID"]);
                }

                if (r.Table.Columns.Contains("ITASK_STATE"))
                    irt.InstanceTaskState = (TaskState)Enum.Parse(typeof(TaskState), r["ITASK_STATE"].ToString());

                if (r.Table.Columns.Contains("RECIPIENT_COUNT"))
                {
                    irt.RecipientCnt = int.Parse(r["RECIPIENT_COUNT"].ToString());
                    irt.RecipientReq = int.Parse(r["RECIPIENT_REQ"].ToString());
                    irt.RecipientComplete = int.Parse(r["RECIPIENT_COMPLETE"].ToString());
                }

                // LOOPBACK_EVAL fills the state bitmask. Its bit 128 drives GroupRecipDisplay.
                if (r.Table.Columns.Contains("LOOPBACK_EVAL"))
                    irt._statevalbm = (r["LOOPBACK_EVAL"] == System.DBNull.Value) ? 0 : int.Parse(r["LOOPBACK_EVAL"].ToString());

                // Each mapped object gets the service's token, so its own service calls run as the
                // same user.
                irt._token = this._token;
                return irt;
            }

            /// <summary>
            /// Changes the given filters in place and returns the same list. A filter whose field
            /// has no mapping is left as it is.
            /// </summary>
            private static List<Filter> MapFilters(List<Filter> filterList)
            {
                filterList.ForEach(
                    delegate(Filter f)
                    {
                        // FieldMapper maps an InstanceRecipientTask property name to a column and
                        // a value type.
                        FieldMapping m = FieldMapper.GetMatch("InstanceRecipientTask", f.Field);
                        if (m != null)
                        {
                            f.Field = m.ColumnName;
                            f.Data.Type = m.ValType;

                            // Bit-typed fields are compared by bitwise AND rather than equality.
                            if (f.Data.Type == "bit")
                                f.Data.Comparison = "bitand";

                            // A guid filter holding commas or pipes is treated as a list and
                            // compared with IN.
                            if (f.Data.Type == "guid" && f.Data.Value != null && f.Data.Value.IndexOfAny(new char[] { ',', '|' }) != -1)
                                f.Data.Comparison = "in";

                            // Process name and task state filters always compare with IN, whatever
                            // comparison they arrived with.
                            if (f.Field.Equals("INSTANCE.PROCESSNAME", StringComparison.OrdinalIgnoreCase) || f.Field.Equals("TASKSTATEF", StringComparison.OrdinalIgnoreCase))
                                f.Data.Comparison = "in";
                        }
                    });

                return filterList;
            }
        }
    }
}
