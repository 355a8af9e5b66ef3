using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService {

	/// <summary>
	///	Represents an instance of a <see cref="Obvetro.Workflow.AppService.Task" /> object.
	/// </summary>
	[ReportAttribute("Overall Task Info")]
	[DBColumnAttribute("ITASK")]
	public class InstanceTask : BaseObject {
		
		Task _task = null;
		string _instancesid;
		string _usersid;
		string _tasksid;
		string _pluginsid;
		TaskState _taskstate;
		int _recipcomplete;
        string _groupingsid;
        int _groupingid;

        /// <summary>
        /// Tasks start at the first iteration.
        /// </summary>
        int _iteration = 1;
        /// <summary>
        /// -1 marks the counts as unset. Insert fills them from the base task's recipients only
        /// when the recipient count is still -1.
        /// </summary>
        int _recipcount = -1;
        int _recipreq = -1;
        string _threadsid;

		//Dates
		internal DateTime _startdate;
		internal DateTime _enddate;
		internal DateTime _scheduleddate; 
		
		//Child objects
		InstanceRecipientTaskList _ireciptasks;

        /// <summary>
        /// Increments when there is a modification of the execution when there is a loopback
        /// </summary>
        int _persistence_version;

        /// <summary>
        /// If the task is persistent then return the current assigned user's instance recipient
        /// </summary>
        InstanceRecipientTask _currentUserOpenMatchingPersistentTask = null;
		
		/// <summary>
		/// Public constructor
		/// </summary>
		public InstanceTask() {
			// The ID sequence is taken from the ITASK_ID column.
			_seqcolumn = "ITASK_ID";			
		}

		/// <summary>
		/// String instance SID
		/// </summary>
		public string InstanceSID {
			get {
				return(_instancesid);
			}
			set {
				_instancesid = value;
			}
		}
		
		/// <summary>
		/// String related user SID
		/// </summary>
		public string UserSID {
			get {
				return(_usersid);
			}
			set {
				_usersid = value;
			}
		}

		/// <summary>
		/// <see cref="Obvetro.Workflow.AppService.TaskState" /><br/>
		/// Current state of the instance task 
		/// </summary>
		[ReportAttribute("Status", 100)]
		[DBColumnAttribute("ITASK_STATE")]
		public TaskState TaskState {
			get {
				return(_taskstate);}
			set {
				_taskstate = value;}
		}
        
		/// <summary>
		/// <see cref="Obvetro.Workflow.AppService.Task" /><br/>
		/// Base task for this instance
		/// </summary>
		[ReportAttribute("Task", ChildObj = "Task")]
		public Task BaseTask {
			get {
				return(_task);
			}
			set {
				_task = value;
			}
		}

		/// <summary>
		/// String base task SID
		/// </summary>
		public string TaskSID {
			get {
				return(_tasksid);
			}
			set {
				_tasksid = value;
			}
		}

        /// <summary>
        /// String grouping SID - used to group tasks that are part of a loop
        /// </summary>
        public string GroupingSID {
            get {
                return (_groupingsid);
            }
            set {
                _groupingsid = value;
            }
        }

        /// <summary>
        /// Integer grouping ID used to linearly order the list of tasks in a loop
        /// </summary>
        public int GroupingID {
            get {
                return (_groupingid);
            }
            set {
                _groupingid = value;
            }
        }

        /// <summary>
        /// Version of the task instance for a persistent loop backs
        /// </summary>
        public int PersistenceVersion {
            get {
                return (_persistence_version);
            }
            set {
                _persistence_version = value;
            }
        }

        /// <summary>
        /// Finds, if it exists, other instance recipient that has not been completed 
        /// by the user associated with the token and is not skipped. 
        /// </summary>
        public InstanceRecipientTask CurrentUserOpenMatchingPersistentTask {
            get {
                // The lookup runs only while no match has been cached, a token is present and the
                // base task is persistent. BaseTask must already be set here, or this line throws.
                // If no open task matches, the result stays null and the query runs again on the
                // next read.
                if (_currentUserOpenMatchingPersistentTask == null && _token != null && BaseTask.PersistentTask) {
                    InstanceRecipientTask.InstanceRecipientTaskService irecipservice = new InstanceRecipientTask.InstanceRecipientTaskService(_token);
                    _currentUserOpenMatchingPersistentTask =
                        irecipservice.ListOpenTasksByInstanceAndRecipient(InstanceSID, _token.UserID)
                            .Find(delegate(InstanceRecipientTask irt) { return irt.TaskSID == TaskSID; });
                }
                return _currentUserOpenMatchingPersistentTask;
            }
        }

        /// <summary>
        /// String Thread SID - used to group the recipient tasks assigned to an instance task
        /// </summary>
        public string ThreadSID {
            get {
                return (_threadsid);
            }
            set {
                _threadsid = value;
            }
        }

        /// <summary>
		/// String plugin sid
		/// </summary>
		public string PlugInSID {
			get {
				return(_pluginsid);
			}
			set {
				_pluginsid = value;
			}
		}

		/// <summary>
		/// Integer number of recipients assigned
		/// </summary>
		[ReportAttribute("Recipients Assigned", 100)]
		[DBColumnAttribute("RECIPIENT_COUNT")]
		public int RecipientCnt {
			get {
				return(_recipcount);
			}
			set {
				_recipcount = value;
			}
		}

		/// <summary>
		/// Integer number of recipients required for sub flow approval
		/// </summary>
		[ReportAttribute("Recipients Required", 100)]
		[DBColumnAttribute("RECIPIENT_REQ")]
		public int RecipientReq {
			get {
				return(_recipreq);
			}
			set {
				_recipreq = value;
			}
		}

		/// <summary>
		/// Integer number of recipients that have completed a recipient sub-task (set in kernel move operation)
		/// </summary>
		[ReportAttribute("Recipients Complete", 100)]
		[DBColumnAttribute("RECIPIENT_COMPLETE")]
		public int RecipientComplete {
			get {
				return(_recipcomplete);
			}
			set {
				_recipcomplete = value;
			}
		}

		/// <summary>
		/// Integer overall iteration of this task for instance
		/// </summary>
		[ReportAttribute("Iteration", 20)]
		[DBColumnAttribute("ITERATION")]
		public int Iteration {
			get {
				return(_iteration);
			}
			set {
				_iteration = value;
			}
		}
		
		/// <summary>
		/// <see cref="System.DateTime" /><br/>
		/// Date the task was first created
		/// </summary>
		[ReportAttribute("Start Date", 80)]
		[DBColumnAttribute("ITASK_START_DATE")]
		public DateTime StartDate {
			get {
				return(StampUTC(_startdate));
			}
			set {
				_startdate = value;
			}
		}

        ///<summary>
        ///Start date as formatted string
        ///</summary>
        public string StartDateF {
            // A setter that does nothing, so the formatted value is derived from the date and
            // never stored.
            get { return CultureFormat(StartDate); }
            set { }
        }
		
		/// <summary>
		/// <see cref="System.DateTime" /><br/>
		/// Date the task was last completed
		/// </summary>
		[ReportAttribute("End Date", 80)]
		[DBColumnAttribute("ITASK_END_DATE")]
		public DateTime EndDate {
			get {
				return(StampUTC(_enddate));
			}
			set {
				_enddate = value;
			}
        }

        ///<summary>
        ///End date as formatted string
        ///</summary>
        public string EndDateF {
            get { return CultureFormat(EndDate); }
            set { }
        }

		/// <summary>
		/// <see cref="System.DateTime" /><br/>
		/// Scheduled date for an email or fork task
		/// </summary>
		[ReportAttribute("Scheduled Date", 80)]
		[DBColumnAttribute("SCHEDULED_DATE")]
		public DateTime ScheduledDate
		{
			get { return(StampUTC(_scheduleddate));}
			set { _scheduleddate = value;}
        }

        ///<summary>
        ///Scheduled date as formatted string
        ///</summary>
        public string ScheduledDateF {
            get { return CultureFormat(ScheduledDate); }
            set { }
        }

        /// <summary>
        /// <see cref="Obvetro.Workflow.AppService.InstanceRecipientTaskList" /><br/>
        /// List of recipient tasks for this instance
        /// </summary>
        public InstanceRecipientTaskList RecipientTasks {
			get { return(_ireciptasks);}
			set { _ireciptasks = value;}
		}

        internal void GenerateGroupingID() {
            // Takes a new value from the GROUPING_ID sequence to set this task's place in its
            // loop.
            _groupingid = GetID("GROUPING_ID");
        }

        #region Transient Props

        ///<summary>
        ///Allows the task state to be over-ridden
        ///</summary>
        public TaskState? OverrideTaskState { get; set; }

        ///<summary>
        ///Used to get the SID of the InstanceTaskBaseNot table. This id is needed for updating NotificationBody because
        ///the body may be too large to fit in a simple oracle query so it must be inserted in chunks once the id is known
        ///</summary>
        public string InstanceTaskBaseNotSid { get; set; }

        #endregion

        /// <summary>
		/// Performs persistance functions on an instance task
		/// </summary>
		public class InstanceTaskService : BaseService {
			Task.TaskService _taskService;
			/// <summary>
			/// Public constructor
			/// </summary>
			/// <param name="t">A valid logged in token</param>
			public InstanceTaskService(Token t) : base(t) {
				_taskService = new Task.TaskService(_token);
			}

			/// <summary>
			/// Retrieve all open but not started instancetask objects
			/// </summary>
			/// <param name="instance_sid"></param>
			/// <returns></returns>
			public InstanceTaskList SelectOpen(string instance_sid){
				DataService ds = new DataService(_token);
                InstanceTaskList itlist = new InstanceTaskList();

				string sql = @"SELECT *
                        FROM VW_INSTANCE_TASK 
                        WHERE INSTANCE_GUID = @instance_guid AND END_DATE IS NULL
                        AND ITASK_DELETED_DATE IS NULL
                        ORDER BY CREATED_DATE DESC";

				ds.Provider.AddParameter("@instance_guid",DbType.Guid,instance_sid);
				try {
					DataTable dt = ds.Provider.DataTable(sql);
					foreach (DataRow r in dt.Rows) {
						InstanceTask itask = GetInstanceTaskFromDataRow(r);
						// The view row also holds the base task columns, so both objects are built
						// from the same row.
						itask.BaseTask = _taskService.GetTaskFromDataRow(r);
						itlist.Add(itask);
					}
				} catch (Exception ex){
					LogError(ex,sql);
				}
				return itlist;
			}

            /// <summary>
            /// Select a list of instance tasks given an instance SID
            /// </summary>
            /// <param name="instance_sid"></param>
            /// <returns></returns>
            public InstanceTaskList List(string instance_sid)
            {
                return (List(instance_sid, false));
            }

            /// <summary>
            /// List all the completed persistent tasks of the workflow instance, ordered by task and
            /// persistence version; optionally only the latest version of each task
            /// </summary>
            /// <param name="instance_sid"></param>
            /// <returns></returns>
            public InstanceTaskList ListPersistentTasks(string instance_sid, bool includeDeleted, bool bLatestOnly)
            {
                // Keeps only persistent base tasks in the Completed state. The rows come from List
                // ordered by TASK_GUID and then PERSISTENCE_VERSION descending, so every version
                // of one task sits together with the newest first.
                List<InstanceTask> li = List(instance_sid, includeDeleted, true).FindAll(delegate(InstanceTask it) { return it.BaseTask.PersistentTask && it.TaskState == TaskState.Completed; });
                InstanceTaskList itlist = new InstanceTaskList();
                if (li != null && li.Count > 0) {
                    // The starting value "0" only has to differ from every real task SID, so that
                    // the first row always counts as the start of a new run.
                    string curTaskSID = "0";
                    for (int i = 0; i < li.Count; ++i) {
                        // With bLatestOnly set, only the first row of each run of equal TaskSID
                        // values is kept, which is the highest persistence version. For example,
                        // versions 3, 2 and 1 of task A followed by version 1 of task B give A3
                        // and B1. This only works while the SQL keeps its ordering.
                        if (!bLatestOnly || li[i].TaskSID != curTaskSID)
                            itlist.Add(li[i]);
                        // The current SID is updated on every row, skipped or not, so a run stays
                        // detected for its whole length.
                        curTaskSID = li[i].TaskSID;
                    }
                }
                return itlist;
            }

            /// <summary>
            /// Select a list of instance tasks given an instance SID
            /// </summary>
            /// <param name="instance_sid"></param>
            /// <returns></returns>
            public InstanceTaskList List(string instance_sid, bool includeDeleted)
            {
                return (List(instance_sid, includeDeleted, false));
            }

            /// <summary>
            /// List of instance tasks ordered by end date or by persistence version (for persistent tasks)
            /// </summary>
            /// <param name="instance_sid">workflow instance sid</param>
            /// <param name="includeDeleted">whether to include deleted tasks</param>
            /// <param name="bOrderByPersistenceVersion">if true than order by task guid and persistent version descending</param>
            /// <returns></returns>
            public InstanceTaskList List(string instance_sid, bool includeDeleted, bool bOrderByPersistenceVersion )
            {
                DataService ds = new DataService(_token);
                InstanceTaskList itlist = new InstanceTaskList();

                string sql = @"SELECT
                                INSTANCE_TASK.ITASK_GUID,
	                            ITASK_ID,
	                            INSTANCE_GUID,
	                            ITASK_STATE,
                                    TASK_GUID,
	                            INSTANCE_TASK.RECIPIENT_COUNT,
	                            RECIPIENT_REQ,
	                            RECIPIENT_COMPLETE,
	                            ITERATION,
                                 START_DATE,
	                            END_DATE,
                                GROUPING_GUID,
                                GROUPING_ID,
                                THREAD_GUID,
                                PERSISTENCE_VERSION,
	                            INSTANCE_TASK.CREATED_DATE ITASK_CREATED_DATE,
	                            INSTANCE_TASK.CREATED_BY ITASK_CREATED_BY,
	                            INSTANCE_TASK.DELETED_DATE ITASK_DELETED_DATE,
	                            INSTANCE_TASK.DELETED_BY ITASK_DELETED_BY,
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
	                            0 ATTRIBUTE_COUNT,
	                            INSTANCE_TASK_BASE.EXCLUDE_HISTORY,
	                            INSTANCE_TASK_BASE.SHOW_REQUEST_HIST,
	                            INSTANCE_TASK_BASE.EXPAND_REQUEST_HIST,
                                INSTANCE_TASK_BASE.SET_MILESTONE,
                                INSTANCE_TASK_BASE.MILESTONE_TEXT,
                                INSTANCE_TASK_BASE.DYNAMIC_TASK_NAME,
                                INSTANCE_TASK_BASE.DYNAMIC_REQUEST_NAME,
                                INSTANCE_TASK_BASE.EMAIL_URL_OVERRIDE,
                                INSTANCE_TASK_BASE.EMAIL_FROM_OVERRIDE,
	                            INSTANCE_TASK_BASE.SEND_EMAIL,
	                            INSTANCE_TASK_BASE.EMAIL_FORMAT,
                                INSTANCE_TASK_BASE.STYLE_TEMPLATE

	                            FROM INSTANCE_TASK
                                    JOIN INSTANCE_TASK_BASE ON (INSTANCE_TASK.ITASK_GUID = INSTANCE_TASK_BASE.ITASK_GUID)
                                   JOIN TASK_TYPE ON INSTANCE_TASK_BASE.TASK_TYPE_GUID = TASK_TYPE.TASK_TYPE_GUID
                                    JOIN INSTANCE_TASK_BASE_NOT ON INSTANCE_TASK_BASE.ITASK_GUID = INSTANCE_TASK_BASE_NOT.ITASK_GUID
                                
                          WHERE INSTANCE_GUID = @instance_guid ";

                if (!includeDeleted) {
                    sql += " AND INSTANCE_TASK.DELETED_DATE IS NULL ";
                }

                if (bOrderByPersistenceVersion) {
                    sql += "ORDER BY INSTANCE_TASK.TASK_GUID, INSTANCE_TASK.PERSISTENCE_VERSION DESC";
                }
                else {
                    sql += "ORDER BY INSTANCE_TASK.END_DATE";
                }

                ds.Provider.AddParameter("@instance_guid", DbType.Guid, instance_sid);

                //append index hint for Oracle 
                if(ds.Provider.Name.Equals("Oracle",StringComparison.InvariantCultureIgnoreCase)) {
                    // Removes the six characters of the leading "SELECT" so that the hint can be
                    // placed straight after it. This depends on the query text starting with
                    // exactly that keyword and no leading whitespace.
                    sql = sql.Remove(0,6);
                    // The /*+ index...*/ syntax is an Oracle optimizer hint. 
                    sql = "SELECT\n/*+ index(INSTANCE_TASK IX_IT_I_IG_IG)  index(INSTANCE_TASK_BASE IX_ITB_IT_IG_IG) index(INSTANCE_TASK_BASE_NOT IX_ITBN_IT_IG_IG) */\n" + sql;
                }
                try {
                    DataTable dt = ds.Provider.DataTable(sql);
                    foreach (DataRow r in dt.Rows) {
                        InstanceTask itask = GetInstanceTaskFromDataRow(r);
                        itask.BaseTask = _taskService.GetTaskFromDataRow(r);
                        itlist.Add(itask);
                    }
                } catch (Exception ex) {
                    LogError(ex, sql);
                }
                return itlist;
            }

            /// <summary>
            /// List all the tasks that are part of a loop. This is needed because 
            /// loop grouping details are stored in the instance record and rendered in this list
            /// </summary>
            /// <param name="grouping_sid"></param>
            /// <returns></returns>
            public InstanceTaskList ListGroup(string grouping_sid) {
                DataService ds = new DataService(_token);
                InstanceTaskList itlist = new InstanceTaskList();

                string sql = @"SELECT
                                INSTANCE_TASK.ITASK_GUID,
	                            ITASK_ID,
	                            INSTANCE_GUID,
	                            ITASK_STATE,
                                    TASK_GUID,
	                            INSTANCE_TASK.RECIPIENT_COUNT,
	                            RECIPIENT_REQ,
	                            RECIPIENT_COMPLETE,
	                            ITERATION,
                                 START_DATE,
	                            END_DATE,
                                GROUPING_GUID,
                                GROUPING_ID,
                                THREAD_GUID,
                                PERSISTENCE_VERSION,
	                            INSTANCE_TASK.CREATED_DATE ITASK_CREATED_DATE,
	                            INSTANCE_TASK.CREATED_BY ITASK_CREATED_BY,
	                            INSTANCE_TASK.DELETED_DATE ITASK_DELETED_DATE,
	                            INSTANCE_TASK.DELETED_BY ITASK_DELETED_BY,
                                TASK_TYPE.TASK_TYPE_GUID,
	                            TASK_TYPE.TASK_TYPE_NAME,
	                            TASK_TYPE.TASK_TYPE_ID,
	                            TASK_TYPE.PLUG_IN_GUID
	                           

	                            FROM INSTANCE_TASK
                                JOIN TASK_TYPE ON INSTANCE_TASK.TASK_TYPE_GUID = TASK_TYPE.TASK_TYPE_GUID
                                             
                        WHERE GROUPING_GUID = @grouping_guid AND
                         INSTANCE_TASK.DELETED_DATE IS NULL
                        ORDER BY THREAD_GUID,ITASK_ID DESC";


                ds.Provider.AddParameter("@grouping_guid", DbType.Guid, grouping_sid);
             
               
                try {
                    DataTable dt = ds.Provider.DataTable(sql);
                    foreach (DataRow r in dt.Rows) {
                        // This query does not join the base tables, so BaseTask is left null for
                        // every task in the result.
                        InstanceTask itask = GetInstanceTaskFromDataRow(r);
                        itlist.Add(itask);
                    }
                } catch (Exception ex) {
                    LogError(ex, sql);
                }
                return itlist;
            }

			/// <summary>
			/// Select a list of instance tasks with their instance recipient tasks -
			/// Does not include deleted tasks
			/// </summary>
			/// <param name="instance_sid">instance sid</param>
			/// <returns></returns>
			public InstanceTaskList ListWithData(string instance_sid) {
				return(ListWithData(instance_sid,false,false));
			}

            /// <summary>
            /// List the workflow tasks and instance recipient tasks 
            /// </summary>
            /// <param name="instance_sid"></param>
            /// <param name="includeDeleted"></param>
            /// <param name="showDisplayRecipients"></param>
            /// <returns></returns>
            public InstanceTaskList ListWithData(string instance_sid, bool includeDeleted, bool showDisplayRecipients) {
                InstanceTaskList il = List(instance_sid,includeDeleted);
                InstanceRecipientTask.InstanceRecipientTaskService irecipservice = new InstanceRecipientTask.InstanceRecipientTaskService(_token);
                InstanceRecipientTaskList irecipTasks = irecipservice.ListFromInstanceWithData(instance_sid,includeDeleted, showDisplayRecipients);
                // Tasks arrive in END_DATE order from List and are sorted again by creation date
                // after their recipient tasks are attached.
                DynamicComparer<InstanceTask> c = new DynamicComparer<InstanceTask>("CreatedDate");
                il.ForEach(delegate(InstanceTask itask) {
                    // Each task gets a new list filled with the recipient tasks whose
                    // InstanceTaskSID equals its SID. All recipient tasks of the instance are
                    // loaded once and matched in memory.
                    itask.RecipientTasks = new InstanceRecipientTaskList();
                    itask.RecipientTasks.AddRange(irecipTasks.FindAll(delegate(InstanceRecipientTask irtask) { return irtask.InstanceTaskSID == itask.SID; }));
                });
                il.Sort(c.Compare);                
            
				return il;
			}

            /// <summary>
            /// Lists the workflow tasks and instance recipient tasks but only tasks that are completed and persistent so that
            /// this list can be passed in the recipient object to the rule that controls when persistent tasks are created.
            /// This is needed to prevent infinite loops with persistent tasks that have a condition task on them.
            /// </summary>
            /// <param name="instance_sid"></param>
            /// <param name="includeDeleted"></param>
            /// <param name="showDisplayRecipients"></param>
            /// <returns></returns>
            public InstanceTaskList ListPersistentTasksWithData(string instance_sid, bool includeDeleted, bool showDisplayRecipients,bool bLatestOnly)
            {
                InstanceTaskList insTaskList = ListPersistentTasks(instance_sid, includeDeleted, bLatestOnly);

                InstanceRecipientTask.InstanceRecipientTaskService irecipservice = new InstanceRecipientTask.InstanceRecipientTaskService(_token);
                // The recipient query runs only when at least one completed persistent task
                // exists. Otherwise the empty list is returned without touching the recipient
                // data.
                if (insTaskList.Count > 0) {
                    InstanceRecipientTaskList irecipTasks = irecipservice.ListFromInstanceWithData(instance_sid, includeDeleted, showDisplayRecipients);
                    DynamicComparer<InstanceTask> c = new DynamicComparer<InstanceTask>("CreatedDate");
                    insTaskList.ForEach(delegate(InstanceTask itask) {
                        itask.RecipientTasks = new InstanceRecipientTaskList();
                        itask.RecipientTasks.AddRange(irecipTasks.FindAll(delegate(InstanceRecipientTask irtask) { return irtask.InstanceTaskSID == itask.SID; }));
                    });
                    insTaskList.Sort(c.Compare);
                }

                return insTaskList;
            }

			/// <summary>
			/// Select an instance task based on the instance task sid
			/// </summary>
			/// <param name="itask_sid">instance task SID</param>
			/// <returns></returns>
			public InstanceTask Select(string itask_sid) {
				DataService ds = new DataService(_token);
				InstanceTask ins = null;

				string sql = @"SELECT *
                        FROM VW_INSTANCE_TASK 
                        WHERE ITASK_GUID = @itask_guid";

				ds.Provider.AddParameter("@itask_guid",DbType.Guid,itask_sid);
				try {
					DataTable dt = ds.Provider.DataTable(sql);
					if (dt.Rows.Count > 0) {
                        ins = GetInstanceTaskFromDataRow(dt.Rows[0]);
                        ins.BaseTask = _taskService.GetTaskFromDataRow(dt.Rows[0]);
					}
				} catch (Exception ex){
					LogError(ex,sql);
				}
				return ins;
			}
			/// <summary>
			/// Select an instance tasks at every itearation based on the task sid and the instance sid
			/// </summary>
			/// <param name="instance_sid">instance sid</param>
			/// <param name="task_sid">task sid</param>
			/// <returns></returns>
			public InstanceTaskList Select(string instance_sid, string task_sid) {
				DataService ds = new DataService(_token);
				InstanceTaskList ins = new InstanceTaskList();

				string sql = @"SELECT *
                        FROM VW_INSTANCE_TASK 
                        WHERE INSTANCE_GUID = @instance_guid AND TASK_GUID = @task_guid AND ITASK_DELETED_DATE IS NULL ORDER BY ITASK_CREATED_DATE DESC";

				ds.Provider.AddParameter("@task_guid",DbType.Guid,task_sid);
				ds.Provider.AddParameter("@instance_guid",DbType.Guid,instance_sid);
				try {
					DataTable dt = ds.Provider.DataTable(sql);
					foreach (DataRow r in dt.Rows) {						
						// BaseTask is not loaded here, and callers must not read it from these
						// results.
						InstanceTask it = GetInstanceTaskFromDataRow(r);
						ins.Add(it);
					}
				} catch (Exception ex){
					LogError(ex,sql);
				}
				return ins;
			}
		
			/// <summary>
			/// Select the instance task based on the iteration
			/// </summary>
			/// <param name="instance_sid">instance sid</param>
			/// <param name="task_sid">task sid</param>
			/// <param name="iteration">iteration where task was completed</param>
			/// <returns></returns>
			public InstanceTask Select(string instance_sid, string task_sid,int iteration) {
				DataService ds = new DataService(_token);
				InstanceTask ins = null;

				string sql = @"SELECT *
                        FROM VW_INSTANCE_TASK 
                        WHERE INSTANCE_GUID = @instance_guid AND TASK_GUID = @task_guid 
                        AND ITERATION = @iteration
                        AND ITASK_DELETED_DATE IS NULL";

				ds.Provider.AddParameter("@task_guid",DbType.Guid,task_sid);
				ds.Provider.AddParameter("@instance_guid",DbType.Guid,instance_sid);
				ds.Provider.AddParameter("@iteration",DbType.Int32,iteration);
				try {
					DataTable dt = ds.Provider.DataTable(sql);
					if (dt.Rows.Count > 0) {
						// If more than one undeleted row matches, only the first is used, and
						// BaseTask is left unset.
						ins = GetInstanceTaskFromDataRow(dt.Rows[0]);
					}
				} catch (Exception ex){
					LogError(ex,sql);
				}
				return ins;
			
			}
		
			/// <summary>
			/// List all the instance tasks based on instance sid and task sid
			/// </summary>
			/// <param name="instance_sid"></param>
			/// <param name="task_sid"></param>
			/// <returns></returns>
			public InstanceTaskList List(string instance_sid, string task_sid) {
				DataService ds = new DataService(_token);
				InstanceTaskList ils = new InstanceTaskList();

				string sql = @"SELECT *
                        FROM VW_INSTANCE_TASK 
                        WHERE INSTANCE_GUID = @instance_guid AND TASK_GUID = @task_guid
                        AND ITASK_DELETED_DATE IS NULL
                        ORDER BY ITERATION DESC";

				ds.Provider.AddParameter("@task_guid",DbType.Guid,task_sid);
				ds.Provider.AddParameter("@instance_guid",DbType.Guid,instance_sid);
				try {
					DataTable dt = ds.Provider.DataTable(sql);
					foreach (DataRow r in dt.Rows) {
						InstanceTask itask = GetInstanceTaskFromDataRow(r);
						ils.Add(itask);
					}
				} catch (Exception ex){
					LogError(ex,sql);
				}
				return ils;
			}

			/// <summary>
			/// Insert current task snapshot to history table
			/// </summary>
			/// <param name="itask"></param>
			/// <returns></returns>
			public InstanceTask InsertHistoryRecord(InstanceTask itask) {
                // The marker advances as each group of parameters is added, so that the outer
                // error message shows how far the method got.
                string marker = "1";
                try
                {
                    string sql = "";
                    DataService ds = new DataService(_token);
                    DataTable dt = new DataTable();
                    marker = "2";
                    ds.Provider.AddParameter("@itask_guid", DbType.Guid, itask.SID);
                    ds.Provider.AddParameter("@itask_id", DbType.Int64, itask.ID);
                    marker = "3";
                    ds.Provider.AddParameter("@task_state", DbType.String, itask.TaskState.ToString());
                    marker = "4";
                    ds.Provider.AddParameter("@task_guid", DbType.Guid, itask.BaseTask.SID);
                    marker = "5";
                    ds.Provider.AddParameter("@task_type_guid", DbType.Guid, itask.BaseTask.TaskTypeSID);
                    ds.Provider.AddParameter("@task_name", DbType.String, itask.BaseTask.Name);
                    ds.Provider.AddParameter("@instance_guid", DbType.Guid, itask.InstanceSID);
                    ds.Provider.AddParameter("@recip_count", DbType.String, itask.RecipientCnt);
                    ds.Provider.AddParameter("@recip_req", DbType.String, itask.RecipientReq);
                    ds.Provider.AddParameter("@recip_complete", DbType.String, itask.RecipientComplete);
                    ds.Provider.AddParameter("@end_date", DbType.DateTime, itask._enddate);
                    ds.Provider.AddParameter("@start_date", DbType.DateTime, itask._startdate);
                    ds.Provider.AddParameter("@iteration", DbType.Int32, itask.Iteration);
                    ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                    ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
                    marker = "6";
                    ds.Provider.AddParameter("@itask_history_guid", DbType.Guid, Guid.NewGuid().ToString());
                    marker = "7";
                    sql = @"INSERT INTO INSTANCE_TASK_HISTORY
                            (ITASK_HISTORY_GUID,ITASK_GUID, ITASK_ID, INSTANCE_GUID, ITASK_STATE, 
                                    TASK_GUID, TASK_TYPE_GUID, TASK_NAME, 
                                    RECIPIENT_COUNT, RECIPIENT_REQ, RECIPIENT_COMPLETE, ITERATION,START_DATE,END_DATE,
                                        CREATED_DATE, CREATED_BY)
                            VALUES
                             (@itask_history_guid,@itask_guid,@itask_id,@instance_guid,@task_state,@task_guid, @task_type_guid, @task_name,
                               @recip_count, @recip_req, @recip_complete,@iteration,@start_date,@end_date,
                                @created_date,@created_by)";
                    marker = "8";
                    //A unique constraint may prevent this insertion if the task already exists in the history table
                    try
                    {
                        ds.Provider.ExecuteNonQuery(sql);
                    }
                    catch (Exception ex)
                    {
                        marker = "9";
                        LogError(ex, sql);
                    }
                    marker = "10";
                    return itask;
                }
                catch (Exception ex)
                {
                    // The marker records the last parameter step that completed. Together with the
                    // null checks, it tells apart a missing task, a missing BaseTask and a bad
                    // value.
                    string errMsg = "Error at " + marker + " ";
                    if (itask == null) errMsg += "itask is null ";
                    else if (itask.BaseTask == null) errMsg += "itask.BaseTask is null ";
                    else errMsg += "itask.SID is " + itask.SID + " ";
                    throw new Exception(errMsg + ex.Message, ex);
                }
			}

			/// <summary>
			/// Insert an instance task
			/// </summary>
			/// <param name="itask"></param>
			/// <returns></returns>
			public InstanceTask Insert(InstanceTask itask) {
                // A recipient count of -1 is the field default and marks a task whose counts were
                // never set. Only then are the count and the required count taken from the base
                // task's individual recipients.
                if (itask.RecipientCnt == -1) {
					itask.RecipientCnt = new RecipientService(_token).IndividualList(itask.BaseTask.SID).Count;
                    // "Single" processing needs only one recipient to finish. Any other value
                    // requires every recipient. For example, with 4 recipients, Single gives a
                    // requirement of 1 and any other setting gives 4.
                    itask.RecipientReq = itask.BaseTask.RecipientProcessing == "Single" ? 1 : itask.RecipientCnt;
                }

                string sql = "";
				DataService ds = new DataService(_token);
				DataTable dt = new DataTable();
				ds.Provider.AddParameter("@itask_guid",DbType.Guid,itask.SID);
				ds.Provider.AddParameter("@itask_id",DbType.Int64,itask.ID);
				ds.Provider.AddParameter("@task_state",DbType.String,itask.TaskState.ToString());
				ds.Provider.AddParameter("@task_guid",DbType.Guid,itask.BaseTask.SID);
				ds.Provider.AddParameter("@task_type_guid",DbType.Guid,itask.BaseTask.TaskTypeSID);				
				ds.Provider.AddParameter("@task_name",DbType.String,itask.BaseTask.Name);				
				ds.Provider.AddParameter("@instance_guid",DbType.Guid,itask.InstanceSID);
				ds.Provider.AddParameter("@recip_count",DbType.String,itask.RecipientCnt);
				ds.Provider.AddParameter("@recip_req",DbType.String,itask.RecipientReq);
				ds.Provider.AddParameter("@recip_complete",DbType.String,itask.RecipientComplete);
				ds.Provider.AddParameter("@iteration",DbType.Int32,itask.Iteration);
                ds.Provider.AddParameter("@grouping_guid",DbType.Guid,itask.GroupingSID);
                ds.Provider.AddParameter("@grouping_id",DbType.Int32,itask.GroupingID);
                ds.Provider.AddParameter("@thread_guid",DbType.Guid,itask.ThreadSID);
                ds.Provider.AddParameter("@persistence_version",DbType.Int32,itask.PersistenceVersion);
				ds.Provider.AddParameter("@created_date",DbType.DateTime,DateTime.UtcNow);	
				ds.Provider.AddParameter("@created_by",DbType.Guid,_token.UserID);

				sql = @"INSERT INTO INSTANCE_TASK
                            (ITASK_GUID, ITASK_ID, INSTANCE_GUID, ITASK_STATE, 
                                    TASK_GUID, TASK_TYPE_GUID, TASK_NAME, 
                                    RECIPIENT_COUNT, RECIPIENT_REQ, RECIPIENT_COMPLETE, ITERATION,GROUPING_GUID,THREAD_GUID,GROUPING_ID,
                                    PERSISTENCE_VERSION,
                                        CREATED_DATE, CREATED_BY)
                            VALUES
                             (@itask_guid,@itask_id,@instance_guid,@task_state,@task_guid, @task_type_guid, @task_name,
                               @recip_count, @recip_req, @recip_complete,@iteration,@grouping_guid,@thread_guid,@grouping_id,@persistence_version,
                                @created_date,@created_by)";
				try {
					ds.Provider.ExecuteNonQuery(sql);
				} catch (Exception ex){					
					LogError(ex,sql);
					// Unlike the other writes in this class, a failed insert is logged and
					// rethrown. This stops the base record below from being created for a task row
					// that does not exist.
					throw ex;
				}

                string instanceTaskBaseNotSid;
                // The base and notification records are written only after the INSTANCE_TASK row
                // exists. The notification SID passed back is kept so that a long notification
                // body can later be written in chunks.
                _taskService.InsertInstanceRecord(itask.BaseTask, itask.SID, out instanceTaskBaseNotSid);
                itask.InstanceTaskBaseNotSid = instanceTaskBaseNotSid;

                return itask;
			}

			/// <summary>
			/// Update an instance task
			/// </summary>
			/// <param name="itask"></param>
			public InstanceTask Update(InstanceTask itask) {
                string sql = "";
				DataService ds = new DataService(_token);
				DataTable dt = new DataTable();
				ds.Provider.AddParameter("@itask_guid",DbType.Guid,itask.SID);
				ds.Provider.AddParameter("@task_state",DbType.String,itask.TaskState.ToString());
				ds.Provider.AddParameter("@recip_complete",DbType.String,itask.RecipientComplete);
                // A MinValue end date is stored as NULL, so an unfinished task keeps END_DATE
                // empty. SelectOpen depends on this, because it filters on END_DATE IS NULL.
                if (itask._enddate == DateTime.MinValue) {
                    ds.Provider.AddParameter("@end_date", DbType.DateTime,DBNull.Value);
                } else {
                    ds.Provider.AddParameter("@end_date", DbType.DateTime, itask._enddate); 
                }
                ds.Provider.AddParameter("@modified_date",DbType.DateTime,DateTime.UtcNow);	
				ds.Provider.AddParameter("@modified_by",DbType.Guid,_token.UserID);


				sql = @"UPDATE INSTANCE_TASK
                         SET ITASK_STATE = @task_state,
                            RECIPIENT_COMPLETE = @recip_complete,
                            END_DATE = @end_date,
                            MODIFIED_DATE = @modified_date,
                            MODIFIED_BY = @modified_by
                        WHERE ITASK_GUID = @itask_guid";
				try {
					ds.Provider.ExecuteNonQuery(sql);
				} catch (Exception ex){					
					LogError(ex,sql);
				}
				return itask;
			}

            /// <summary>
            /// Increases the recipients required for the task
            /// </summary>
            /// <param name="itask"></param>
            /// <returns></returns>
            public InstanceTask UpdateRecipientsRequired(InstanceTask itask) {
                string sql = "";
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();
                ds.Provider.AddParameter("@itask_guid", DbType.Guid, itask.SID);
                ds.Provider.AddParameter("@recip_required", DbType.String, itask.RecipientReq);
                ds.Provider.AddParameter("@recip_count", DbType.String, itask.RecipientCnt);
                ds.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);


                sql = @"UPDATE INSTANCE_TASK
                            SET RECIPIENT_REQ = @recip_required,
                             RECIPIENT_COUNT = @recip_count,
                             MODIFIED_DATE = @modified_date,
                            MODIFIED_BY = @modified_by
                        WHERE ITASK_GUID = @itask_guid";
                try {
                    ds.Provider.ExecuteNonQuery(sql);
                } catch (Exception ex) {
                    LogError(ex, sql);
                }
                return itask;
            }
		
			/// <summary>
			/// Modify instance task start date and set task state to started
			/// </summary>
			/// <param name="itask_sid"></param>
			public void UpdateStartTime(string itask_sid) {
				InstanceTask itask = Select(itask_sid);
				// A MinValue start date means the task has never been started. The start is
				// recorded only once, so calling this again does not move the start time or reset
				// the state. Select returns null for an unknown SID, and this line would then
				// throw.
				if (itask.StartDate == DateTime.MinValue) {
					DataService ds = new DataService(_token);				
					ds.Provider.AddParameter("@itask_guid",DbType.Guid,itask.SID);
					ds.Provider.AddParameter("@itask_state",DbType.String,TaskState.Started);
					ds.Provider.AddParameter("@start_date",DbType.DateTime,DateTime.UtcNow);	
					string sql = @"UPDATE INSTANCE_TASK SET START_DATE = @start_date, 
                                    ITASK_STATE = @itask_state WHERE ITASK_GUID = @itask_guid";		
					try {
						ds.Provider.ExecuteNonQuery(sql);
					} catch (Exception ex){					
						LogError(ex,sql);
					}
				}
			}

            /// <summary>
            /// Modify instance task priority
            /// </summary>
            /// <param name="itask_sid"></param>
            public void UpdatePriority(string itask_sid, string priority) {
                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@itask_guid", DbType.Guid, itask_sid);
                ds.Provider.AddParameter("@priority", DbType.String, priority);
                string sql = @"UPDATE INSTANCE_TASK_BASE SET PRIORITY = @priority WHERE ITASK_GUID = @itask_guid";
                try {
                    ds.Provider.ExecuteNonQuery(sql);
                } catch (Exception ex) {
                    LogError(ex, sql);
                }
            }

			/// <summary>
			/// Set instance task time based settings - reminders
			/// </summary>
			/// <param name="itask"></param>
			public void UpdateTimeBasedSettings(InstanceTask itask) {
				DataService ds = new DataService(_token);				
				ds.Provider.AddParameter("@itask_guid",DbType.Guid,itask.SID);
				// The reminder, completion and timeout values are copied from the current base
				// task settings onto this instance's base record. Other columns are left
				// unchanged.
				ds.Provider.AddParameter("@reminder_time",DbType.Int32,itask.BaseTask.ReminderTime);
				ds.Provider.AddParameter("@complete_time",DbType.Int32,itask.BaseTask.CompleteTime);
				ds.Provider.AddParameter("@timeout_time",DbType.Int32,itask.BaseTask.TimeoutTime);
				string sql = @"UPDATE INSTANCE_TASK_BASE SET REMINDER_TIME = @reminder_time,
                            COMPLETE_TIME = @complete_time,
                                TIMEOUT_TIME = @timeout_time
                                 WHERE ITASK_GUID = @itask_guid";		
				try {
					ds.Provider.ExecuteNonQuery(sql);
				} catch (Exception ex){					
					LogError(ex,sql);
				}
			}

			/// <summary>
			/// Modify instance task number of recipients completed by one
			/// </summary>
			/// <param name="itask_sid"></param>
			public InstanceTask UpdateRecipientsComplete(string itask_sid) {
				InstanceTask itask = Select(itask_sid);
		
				// The count is raised by one in memory, while the stored count is raised by a
				// single atomic SQL increment and then read back.
				itask.RecipientComplete ++;

				DataService ds = new DataService(_token);
				ds.Provider.AddParameter("@itask_guid",DbType.Guid,itask.SID);

				string sql = @"UPDATE INSTANCE_TASK SET RECIPIENT_COMPLETE = RECIPIENT_COMPLETE + 1 WHERE ITASK_GUID = @itask_guid";		
				try {
					ds.Provider.ExecuteNonQuery(sql);
				} catch (Exception ex){					
					LogError(ex,sql);
				}
				InstanceTask updated = Select(itask_sid);
				if (updated != null) itask = updated;
				return itask;
			}

			/// <summary>
			/// Delete timeout if specific by user
			/// </summary>
			/// <param name="itask_sid"></param>
			public void DeleteTimeoutIfSpecified(string itask_sid) {				
				// This throws if no task has this SID. The timeout is cleared only when the base
				// task says to ignore it.
				if (Select(itask_sid).BaseTask.IgnoreTimeout) {				
					DataService ds = new DataService(_token);
					ds.Provider.AddParameter("@itask_guid",DbType.Guid,itask_sid);
					ds.Provider.AddParameter("@modified_by",DbType.Guid,_token.UserID);
					ds.Provider.AddParameter("@modified_date",DbType.DateTime,DateTime.UtcNow);

					string sql = @"UPDATE INSTANCE_TASK_BASE SET TIMEOUT_TIME = NULL, 
                                     MODIFIED_DATE = @modified_date,
                                     MODIFIED_BY = @modified_by
                    WHERE ITASK_GUID = @itask_guid";		
					try {
						ds.Provider.ExecuteNonQuery(sql);
					} catch (Exception ex){					
						LogError(ex,sql);
					}
				}
			}

            /// <summary>
            /// Counts the number of unique threads within a group
            /// </summary>
            /// <param name="grouping_sid"></param>
            /// <returns></returns>
            public int ThreadCount(string grouping_sid) {
                DataService ds = new DataService(_token);
                int count = 0;

                string sql = @"select count(DISTINCT THREAD_GUID) FROM INSTANCE_TASK WHERE GROUPING_GUID = @grouping_guid";

                ds.Provider.AddParameter("@grouping_guid", DbType.Guid, grouping_sid);
                try {
                    // Any failure, such as an unparseable result, is logged and gives a count of
                    // 0.
                    count = int.Parse(ds.Provider.GetSingleItem(sql));
                } catch (Exception ex) {
                    LogError(ex, sql);
                }
                return count;          
            }

            /// <summary>
            /// Select a list of thread sids
            /// </summary>
            /// <param name="grouping_sid"></param>
            /// <returns></returns>
            public List<string> ThreadList(string grouping_sid) {
                DataService ds = new DataService(_token);
                List<string> li = new List<string>();

                string sql = @"select DISTINCT THREAD_GUID FROM INSTANCE_TASK WHERE GROUPING_GUID = @grouping_guid";

                ds.Provider.AddParameter("@grouping_guid", DbType.Guid, grouping_sid);
                try {
                    // The reader and connection are closed only on success. When an exception is
                    // thrown, the method logs it and returns whatever SIDs were read so far.
                    IDataReader rs = ds.Provider.ExecuteQuery(sql);
                    while (rs.Read()) {
                        li.Add(ParseGuid(rs[0]));  
                    }
                    
                    rs.Close();
                    ds.Provider.CloseConnection();

                } catch (Exception ex) {
                    LogError(ex, sql);
                }
              
                return li;
            }

			/// <summary>
			/// Updates task to be deleted & logs who deleted it
			/// </summary>
			/// <param name="instance_task_sid"></param>
			public Object DeleteInstanceTaskAndDependentData(string instance_task_sid) {
				ArrayList dataErrors = new ArrayList();
				DataService ds = new DataService(_token);
				ds.Provider.AddParameter("@deleted_date",DbType.DateTime,DateTime.UtcNow);
				ds.Provider.AddParameter("@deleted_by",DbType.Guid,_token.UserID);
				ds.Provider.AddParameter("@itask_sid",DbType.Guid,instance_task_sid);
				// The parameters are kept after each statement so that all six statements below
				// can reuse the same date, user and task values.
				ds.Provider.DisposeParameters = false;
				// Dependent rows are soft-deleted before the task and base rows. The contact
				// update finds its rows through INSTANCE_RECIPIENT_TASK by task GUID, with no
				// deleted-date filter on that subquery, so it works whether or not the recipient
				// rows have already been marked.
				string[] taskDeletes = new string[6]{
														"UPDATE INSTANCE_DATA SET DELETED_DATE = @deleted_date,\r\n\t\t\t                  DELETED_BY = @deleted_by\r\n                                WHERE ITASK_GUID = @itask_sid\r\n                                AND DELETED_DATE IS NULL",
														"UPDATE INSTANCE_CONTACT SET DELETED_DATE = @deleted_date,\r\n\t\t\t                    DELETED_BY = @deleted_by\r\n                                WHERE ITASK_RECIPIENT_GUID IN (SELECT ITASK_RECIPIENT_GUID FROM INSTANCE_RECIPIENT_TASK\r\n\t\t\t\t                                WHERE ITASK_GUID = @itask_sid)\r\n                                AND DELETED_DATE IS NULL",
														"UPDATE INSTANCE_RECIPIENT_TASK SET DELETED_DATE = @deleted_date,\r\n\t\t\t                  DELETED_BY  = @deleted_by\r\n                            WHERE ITASK_GUID = @itask_sid \r\n\t                            AND DELETED_DATE IS NULL",
														"UPDATE INSTANCE_RECIP_DATES SET DELETED_DATE = @deleted_date,\r\n\t\t\t                  DELETED_BY  = @deleted_by\r\n                            WHERE ITASK_GUID = @itask_sid \r\n\t                            AND DELETED_DATE IS NULL",
														"UPDATE INSTANCE_TASK SET DELETED_DATE = @deleted_date,\r\n\t\t\t               DELETED_BY  = @deleted_by\r\n                        WHERE ITASK_GUID = @itask_sid",
														"UPDATE INSTANCE_TASK_BASE SET DELETED_DATE = @deleted_date,\r\n\t\t\t               DELETED_BY  = @deleted_by\r\n                        WHERE ITASK_GUID = @itask_sid"};

				// Each statement runs even if an earlier one failed. The failures are gathered and
				// reported together, so a partial soft delete can happen.
				foreach (string sql in taskDeletes) {
					
					try {
						ds.Provider.ExecuteNonQuery(sql);
					} catch (Exception ex) {
                        dataErrors.Add(ex);
					}
				}

				if(dataErrors.Count > 0) {
					foreach (Exception ex in dataErrors) {
                        try {
                            LogError(ex, "Error in deleting instance_task_data");
                        } catch { }
					}
					// The error is returned rather than thrown. Callers must check for a non-null
					// result. Null means every statement succeeded.
					return new Exception("Task data could not be deleted");
				}
				return null;				
			}
						
			/// <summary>
			/// Update an instance task detail w/ data from a
			/// serialized task
			/// </summary>
			/// <param name="detailSettings"></param>		
			public InstanceTask UpdateInstanceTaskDetail(Object detailSettings) {
				QueryGenerator qg = new QueryGenerator(_token,true);
				qg.CreateUpdateStatement("InstanceTaskBase","ITaskSID",null,detailSettings);

                qg.Provider.ExecuteNonQuery(qg.Statement);
				// This re-reads the task using the key the generator recorded, so the result
				// reflects what is stored rather than the settings that were passed in.
				return Select(qg.LastKey);
            }

            ///<summary>
            /// Updates the recipient processing setting of the instance task base record
            /// </summary>
            public Object UpdateInstanceRecipientProcessing(string val, string itask_sid) {
                DataService ds = new DataService(_token);
                // Unlike the other updates here, an error is not caught. The caller gets the
                // result of ExecuteNonQuery or the exception.
                string sql = "UPDATE INSTANCE_TASK_BASE SET RECIPIENT_PROCESSING = @val WHERE ITASK_GUID = @itask_sid";
                ds.Provider.AddParameter("@itask_sid", DbType.Guid, itask_sid);
                ds.Provider.AddParameter("@val", DbType.String, val);
                return ds.Provider.ExecuteNonQuery(sql);
            }
	
			/// <summary>
			/// Return an instance task from datarow
			/// </summary>
			/// <param name="r"></param>
			/// <returns></returns>
			internal InstanceTask GetInstanceTaskFromDataRow(DataRow r) {
				InstanceTask ins = new InstanceTask();
				ins.SID = ParseGuid(r["ITASK_GUID"]);
				ins.InstanceSID = ParseGuid(r["INSTANCE_GUID"]);
				ins.ID = int.Parse(r["ITASK_ID"].ToString());
				ins.TaskSID = ParseGuid(r["TASK_GUID"]);
				ins.TaskState = (TaskState) System.Enum.Parse(typeof(TaskState),r["ITASK_STATE"].ToString());
				ins.RecipientCnt = int.Parse(r["RECIPIENT_COUNT"].ToString());
				ins.RecipientReq = int.Parse(r["RECIPIENT_REQ"].ToString());
				ins.RecipientComplete = int.Parse(r["RECIPIENT_COMPLETE"].ToString());
				ins.Iteration = int.Parse(r["ITERATION"].ToString());
                ins.GroupingSID = ParseGuid(r["GROUPING_GUID"]);
                // A NULL grouping ID becomes 0.
                ins.GroupingID = r["GROUPING_ID"] != DBNull.Value ? int.Parse(r["GROUPING_ID"].ToString()) : 0;
                ins.ThreadSID = ParseGuid(r["THREAD_GUID"]);
				// A NULL date leaves the field at its default, DateTime.MinValue. Elsewhere in
				// this class, MinValue is what marks "not started" and "not ended".
				ins._startdate = r["START_DATE"] == DBNull.Value? ins._startdate:(DateTime) r["START_DATE"];
				ins._enddate = r["END_DATE"] == DBNull.Value? ins._enddate:(DateTime) r["END_DATE"];
				ins._createddate = (DateTime) r["ITASK_CREATED_DATE"];
                // Queries that do not select ITASK_DELETED_DATE, or that return NULL for it, leave
                // the deleted date at its default.
                ins._deleteddate = r.Table.Columns.Contains("ITASK_DELETED_DATE") ? (r["ITASK_DELETED_DATE"] == DBNull.Value ? ins._deleteddate : (DateTime)r["ITASK_DELETED_DATE"]) : ins._deleteddate;
                // Views or queries without the PERSISTENCE_VERSION column, or with NULL in it,
                // give version 0.
                ins.PersistenceVersion = r.Table.Columns.Contains("PERSISTENCE_VERSION") && r["PERSISTENCE_VERSION"] != DBNull.Value ? int.Parse(r["PERSISTENCE_VERSION"].ToString()) : 0;
				// The token is attached so that lazy properties such as
				// CurrentUserOpenMatchingPersistentTask can run their own queries later.
				ins._token = _token;
				return ins;
			}
		}		
	}
}
