/*
 * Models one workflow request (an INSTANCE row) and the service that writes and reads it. Instance
 * holds the row's values and lazily loads its children, siblings, parent and the current user's
 * open tasks on first access, but only when a token is set and _donotserialize_relatedreqprops has
 * been cleared. Each loaded relative has the flag cleared in turn, so it can load its own
 * relatives. InstanceService shares one token across its helper services and runs parameterized
 * SQL through DataService. Create inserts the row, copies the process and contacts, reloads the
 * instance through Select and then inserts the first task; the update methods each change a few
 * columns and log rather than throw on SQL errors.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService
{
    [WebServiceExpose("Request"), Report("Request"), DBColumn("INSTANCE")]
	public partial class Instance : BaseObject
	{
		/// <summary>
		/// Filled by Select from the same view row that supplies the instance columns, via the
		/// process service.
		/// </summary>
		private Process _process;
		/// <summary>
		/// Requester and client SIDs; Create sets the client to the requester whenever no client
		/// SID is given.
		/// </summary>
		private string _usersid, _clientsid;
		private string _name, _processsid, _processname;
		private InstanceState _instancestate;
		/// <summary>
		/// Raw stored dates, internal so the service can test them directly; DateTime.MinValue
		/// means not set, which Update writes as NULL and LastMilestoneDate treats as absent.
		/// </summary>
		internal DateTime _startdate, _enddate;
		private Contact _requester, _client;

		private InstanceTaskList _itasks;
		private InstanceTaskList _latestpersistentitasks;
		private InstanceTaskList _allpersistentitasks;
		private List<Comment> _comments;
		/// <summary>
		/// _milestonedate stays at DateTime.MinValue until a milestone date is assigned, which
		/// makes LastMilestoneDate fall back to the start date.
		/// </summary>
		internal DateTime _activitydate, _milestonedate;
		/// <summary>
		/// Read back through LastMilestone, which HTML-decodes it or substitutes the state name
		/// when it is empty.
		/// </summary>
		private string _milestone;
        /// <summary>
        /// While true, the lazy relative getters return whatever is cached (null at first) without
        /// querying. Each getter clears the flag on every instance it loads, so one cleared root
        /// lets its loaded relatives load further levels on demand.
        /// </summary>
        internal bool _donotserialize_relatedreqprops = true;
		/// <summary>
		/// _seerelatives is a string of visibility digits tested by substring: "1" lets the parent
		/// see this request, "2" lets it see its parent, "3" lets siblings see it. The default "0"
		/// contains none of these, so all three checks return false.
		/// </summary>
		private string _parentsid, _parenttasksid, _seerelatives="0", _asscDataObjectType, _asscDataObjectId;

        /// <summary>
        /// Caches for the lazy getters; once a value is non-null it is returned on every later
        /// access and never re-queried.
        /// </summary>
        private List<Instance> _children;
        private Instance _parent;
        private List<Instance> _siblings;
        /// <summary>
        /// Starts at the enum's default value until Create sets it from the string argument.
        /// </summary>
        private Obvetro.Common.Constants.InstanceCompletionReqs _completion_requirement;
        /// <summary>
        /// Cache for CurrentUsersOpenTasks, filled on the first qualifying access.
        /// </summary>
        private InstanceRecipientTaskList _currentUserOpenTasks;
		

		public Instance()
		{
			_seqcolumn = "INSTANCE_ID";
		}

		/// <summary>
		/// Hidden from the web service exposure but reported as a child object through its own
		/// report columns.
		/// </summary>
		[WebServiceExpose(WSAttrType.Ignore), Report("Process", ChildObj = "Process")]
		public Process Process
		{
			get{ return _process;} 
			set{ _process = value; }
		}

		public string UserSID
		{
			get{ return _usersid;} 
			set{ _usersid = value;}
		}

		public string ClientSID
		{
			get{ return _clientsid;} 
			set{ _clientsid = value;}
		}

		/// <summary>
		/// GUID of the instance that launched this one; checked with
		/// InstanceService.IsRealParentSID before any parent lookup or notification.
		/// </summary>
		[DBColumn("PARENT_INSTANCE_GUID"), Report("Parent SID", 150)]
		public string ParentSID
		{
			get{ return _parentsid;} 
			set{ _parentsid = value;}
		}

		/// <summary>
		/// Recipient-task GUID in the parent; NotifyParentOfChangedMilestone uses it to find the
		/// parent's status data row.
		/// </summary>
		[DBColumn("PARENT_IRT_GUID"), Report("Parent Task SID", 150)]
		public string ParentTaskSID
		{
			get{ return _parenttasksid;} 
			set{ _parenttasksid = value;}
		}

		public string DataObjectTypeSID
		{
			get{ return _asscDataObjectType;} 
			set{ _asscDataObjectType = value;}
		}

		/// <summary>
		/// Written to the database only by UpdateDataObject.
		/// </summary>
		public string DataObjectID
		{
			get{ return _asscDataObjectId;} 
			set{ _asscDataObjectId = value;}
		}

		/// <summary>
		/// Raw digit string that the three visibility properties below search.
		/// </summary>
		public string SeeRelatives
		{
			get{ return _seerelatives;} 
			set{ _seerelatives = value;}
		}

		/// <summary>
		/// True when the flags contain "2". Because the check is a substring test, "12" makes both
		/// CanSeeParent and ParentCanSeeMe true, and "123" turns on all three.
		/// </summary>
		public bool CanSeeParent
		{
			get
			{
				// A null or empty flag string grants no visibility, the same result as "0".
				if(string.IsNullOrEmpty(_seerelatives))
				{
					return false;
				}
					
				return _seerelatives.Contains("2");
			} 
		}

		public bool SiblingsCanSeeMe
		{
			get
			{
				if(string.IsNullOrEmpty(_seerelatives))
				{
					return false;
				}
					
				return _seerelatives.Contains("3");
			} 
		}

		public bool ParentCanSeeMe
		{
			get
			{
				if(string.IsNullOrEmpty(_seerelatives))
				{
					return false;
				}
					
				return _seerelatives.Contains("1");
			} 
		}

        /// <summary>
        /// Loads only when nothing is cached, a token is present and the flag has been cleared. A
        /// null result is not cached, so the next access queries again. The true argument is passed
        /// unchanged to ListLaunchedRequestChildren.
        /// </summary>
        public List<Instance> ViewableChildren
        {
            get
            {
                if(this._children == null && this._token != null && this._donotserialize_relatedreqprops == false)
                {
                    InstanceService svc = new InstanceService(this._token);
                    this._children = svc.ListLaunchedRequestChildren(this.SID, true);
                    if(this._children != null)
                    {
                        // Clearing the flag on each child lets that child load its own relatives
                        // lazily.
                        for(int i = 0; i < this._children.Count; i++)
                        {
                            this._children[i]._donotserialize_relatedreqprops = false;
                        }
                    }
                }
                return this._children;
            }
        }

        /// <summary>
        /// Same lazy pattern as ViewableChildren, but keyed by both this SID and ParentSID so the
        /// service can find instances that share the parent.
        /// </summary>
        public List<Instance> ViewableSiblings
        {
            get
            {
                if(this._siblings == null && this._token != null && this._donotserialize_relatedreqprops == false)
                {
                    InstanceService svc = new InstanceService(this._token);
                    this._siblings = svc.ListLaunchedRequestSiblings(this.SID, this.ParentSID, true);
                    if(this._siblings != null)
                    {
                        for(int i = 0; i < this._siblings.Count; i++)
                        {
                            this._siblings[i]._donotserialize_relatedreqprops = false;
                        }
                    }
                }
                return this._siblings;
            }
        }

        /// <summary>
        /// Returns null without caching when the "2" flag is missing or ParentSID is not a real
        /// parent SID. A null result or one with ID 0 from Select is treated as no parent.
        /// </summary>
        public Instance ViewableParent
        {
            get
            {
                if(this._parent == null && this._token != null && this._donotserialize_relatedreqprops == false)
                {
                    // Checked inside the load branch, so these visibility rules apply only on the
                    // access that performs the query.
                    if(this.CanSeeParent == false || InstanceService.IsRealParentSID(this.ParentSID) == false)
                    {
                        return null;
                    }
                    InstanceService svc = new InstanceService(this._token);
                    this._parent = svc.Select(this.ParentSID);
                    if(this._parent == null || this._parent.ID == 0)
                    {
                        return null;
                    }
                    // The loaded parent gets its flag cleared so its own relatives can be read
                    // from it.
                    this._parent._donotserialize_relatedreqprops = false;
                }
                return this._parent;
            }
        }

        /// <summary>
        /// Builds two filters and asks the recipient-task service for this user's tasks on this
        /// instance. The result is cached after the first qualifying access.
        /// </summary>
        public InstanceRecipientTaskList CurrentUsersOpenTasks
        {
            get
            {
                if(this._currentUserOpenTasks == null && this._token != null && this._donotserialize_relatedreqprops == false)
                {
                    List<Filter> filters = new List<Filter>();
                    Filter state_filter = new Filter();
                    state_filter.Field = "TaskStateF";
                    state_filter.Data = new FilterData();
                    // Pipe-separated values used with the "in" comparison, so tasks in either the
                    // Initialized or the Started state match.
                    state_filter.Data.Value = "Initialized|Started";
                    state_filter.Data.Comparison = "in";
                    filters.Add(state_filter);
                    Filter filter = new Filter();
                    filter.Field = "Instance.SID";
                    filter.Data = new FilterData();
                    filter.Data.Value = this.SID;
                    // Compares the instance SID as a guid for equality, restricting the list to
                    // tasks of this instance.
                    filter.Data.Type = "guid";
                    filter.Data.Comparison = "eq";
                    filters.Add(filter);
                    InstanceRecipientTask.InstanceRecipientTaskService svc = new InstanceRecipientTask.InstanceRecipientTaskService(this._token);
                    // The fixed arguments 0 and 1000 and the two nulls are passed together with
                    // both filters.
                    this._currentUserOpenTasks = svc.UserList(0, 1000, null, null, filters);
                }
                return this._currentUserOpenTasks;
            }
        }

        [Report("Name", 150), DBColumn("INSTANCE_NAME")]
		public string Name
		{
			get{ return _name;} 
			set{ _name = value;}
		}

		/// <summary>
		/// Getter only; Create writes PROCESS_NAME and PROCESS_GUID from the process object, not
		/// from these properties.
		/// </summary>
		[Report("Process Name", 150), DBColumn("PROCESS_NAME")]
		public string ProcessName
		{
			get{ return _processname;} 
		}

		[Report("Process SID", 150), DBColumn("PROCESS_GUID")]
		public string ProcessSID
		{
			get{ return _processsid;} 
		}

		[Report("Process Version", 150), DBColumn("VERSION")]
		public int ProcessVersion{ get; set;}

		[Report("Process ID", 150), DBColumn("PROCESS_ID")]
		public int ProcessID{ get; set;}

        /// <summary>
        /// Excluded from XML serialization. Create fills it by parsing a string name, with
        /// NO_DEPENDENCIES when none is given.
        /// </summary>
        [XmlIgnore]
        public Obvetro.Common.Constants.InstanceCompletionReqs CompletionRequirement
        {
            get
            {
                return this._completion_requirement;
            }
            set
            {
                this._completion_requirement = value;
            }
        }

        [Report("Date Started", 175), DBColumn("INSTANCE_START_DATE")]
		public DateTime StartDate
		{
			// The setter stores the raw value, and the getter passes it through StampUTC on every
			// read.
			get{ return StampUTC(_startdate); }
			set{ _startdate = value; }
		}

		/// <summary>
		/// Text is derived from StartDate on every read; the empty setter discards anything
		/// assigned.
		/// </summary>
		public string StartDateF
		{
			get{ return this.CultureFormat( this.StartDate ); }
			set{ }
		}

		[Report("Date Completed", 175), DBColumn("INSTANCE_END_DATE")]
		public DateTime EndDate
		{
			get{ return StampUTC(_enddate); }
			set{ _enddate = value; }
		}

		public string EndDateF
		{
			get{ return this.CultureFormat( this.EndDate );}
			set{ }
		}

		[WebServiceExpose(WSAttrType.Ignore)]
		public DateTime LastActivityDate
		{
			get{ return StampUTC(_activitydate); }
			set{ _activitydate = value; }
		}

		[WebServiceExpose(WSAttrType.Ignore)]
		public string LastActivityDateF
		{
			get{ return this.CultureFormat( this.LastActivityDate ); }
			set{ }
		}

		/// <summary>
		/// Picks one date in order: the end date if one is set, else the start date if no milestone
		/// date exists, else the milestone date. An open instance without milestones therefore
		/// reports its start date, and a finished one reports its end date even if a milestone date
		/// is set.
		/// </summary>
		[Report("Last Milestone Date", 175), DBColumn("LAST_MILESTONE_DATE")]
		public DateTime LastMilestoneDate
		{
			get
			{ 
				if(_enddate != DateTime.MinValue)
					return StampUTC(_enddate);
				else if(_milestonedate == DateTime.MinValue)
					return StampUTC(_startdate);
				else
					return StampUTC(_milestonedate);
			}
			// The setter writes only the milestone date, so the getter can return a different
			// value than the one just assigned.
			set{ _milestonedate = value; }
		}

		public string LastMilestoneDateF
		{
			get{ return this.CultureFormat( this.LastMilestoneDate );}
			set{ }
		}

		[WebServiceExpose(WSAttrType.Ignore)]
		public InstanceState State
		{
			get{ return _instancestate; }
			set{ _instancestate = value; }
		}

		/// <summary>
		/// With no milestone stored, the state name is returned, for example "Started". Otherwise
		/// the stored text is HTML-decoded, so "A &amp;amp; B" comes back as "A &amp; B".
		/// </summary>
		[Report("Last Milestone", 100), DBColumn("LAST_MILESTONE")]
		public string LastMilestone
		{
			get
			{ 
				if(string.IsNullOrEmpty(_milestone)) 
                    return this._instancestate.ToString();
                else
                    return System.Net.WebUtility.HtmlDecode(_milestone);
			}
			set{ _milestone = value; }
		}

		/// <summary>
		/// The setter stores a ContactProfile into the Contact field. The getter's cast through
		/// object succeeds at run time only if the stored object is a ContactProfile, and null
		/// passes through unchanged.
		/// </summary>
		[Report("Requester", ChildObj = "ContactProfile")]
		public ContactProfile Requester
		{
			get{ return (ContactProfile)(object)_requester; } 
			set{ _requester = value; }
		}

		[Report("Client", ChildObj = "ContactProfile")]
		public ContactProfile Client
		{
			get{ return (ContactProfile)(object)_client; } 
			set{ _client = value; }
		}

		/// <summary>
		/// The task lists and comments below are hidden from web service exposure and only hold
		/// what is assigned to them.
		/// </summary>
		[WebServiceExpose(WSAttrType.Ignore)]
		public InstanceTaskList InstanceTasks
		{
			get{ return _itasks; }
			set{ _itasks = value; }
		}

		[WebServiceExpose(WSAttrType.Ignore)]
		public InstanceTaskList LatestPersistentInstanceTasks
		{
			get{ return this._latestpersistentitasks; }
			set{ this._latestpersistentitasks = value; }
		}

		[WebServiceExpose(WSAttrType.Ignore)]
		public InstanceTaskList AllPersistentInstanceTasks
		{
			get{ return this._allpersistentitasks; }
			set{ this._allpersistentitasks = value; }
		}

		[WebServiceExpose(WSAttrType.Ignore)]
		public List<Comment> Comments
		{
			get{ return _comments; }
			set{ _comments = value; }
		}

        /// <summary>
        /// Plain holder for one comment on an instance. Its date is stamped as UTC on read, and its
        /// formatted date is derived from that value.
        /// </summary>
        public class Comment : BaseObject
		{
			private string _subj, _message;
			private int _attachmentcount;
			private bool _hasrecipients;
			private string _commentedby;
			internal DateTime _commentdate;
			private string _instancesid;
			private bool _private, _email;
            /// <summary>
            /// Backed by a field that starts as an empty string rather than null.
            /// </summary>
            public string EmailBodyTemplate {
                get {
                    return this._emailBodyTemplate;
                }

                set {
                    this._emailBodyTemplate = value;
                }
            }

            public string EmailSubjectTemplate {
                get {
                    return this._emailSubjectTemplate;
                }

                set {
                    this._emailSubjectTemplate = value;
                }
            }

            private ContactList _recipients;
			private string _commentersid;
            /// <summary>
            /// Thread and response SIDs start empty, not null.
            /// </summary>
            private string _thread_sid = string.Empty, _response_sid = string.Empty;
            private string _emailBodyTemplate = string.Empty, _emailSubjectTemplate = string.Empty;

			public string Subject
			{
				get{ return this._subj;} 
				set{ this._subj = value;}
			}
			public string Message
			{
				get{ return _message;} 
				set{ _message = value;}
			}
			public int AttachmentCount
			{
				get{ return _attachmentcount;} 
				set{ _attachmentcount = value;}
			}

            public string ThreadSID
            {
                get {
                    return this._thread_sid;
                }

                set {
                    this._thread_sid = value;
                }
            }

            public string ResponseSID
            {
                get {
                    return this._response_sid;
                }

                set {
                    this._response_sid = value;
                }
            }

			public bool Private
			{
				get{ return _private;} 
				set{ _private = value;}
			}

			public bool Email
			{
				get{ return _email;} 
				set{ _email = value;}
			}

			public bool HasRecipients
			{
				get{ return _hasrecipients;} 
				set{ _hasrecipients = value;}
			}
			public ContactList Recipients
			{
				get{ return _recipients;} 
				set{ _recipients = value;}
			}
			public string CommentedBy
			{
				get{ return _commentedby;} 
				set{ _commentedby = value; }
			}

			public string CommenterSID
			{
				get{ return _commentersid;} 
				set{ _commentersid = value; }
			}
			/// <summary>
			/// The stored raw date is returned through StampUTC, in the same way as the instance
			/// dates.
			/// </summary>
			public DateTime CommentDate
			{
				get{ return StampUTC(_commentdate); }
				set{ _commentdate = value; }
			}

			/// <summary>
			/// Derived from CommentDate; the empty setter ignores assigned values.
			/// </summary>
			public string CommentDateF
			{
				get{ return CultureFormat(this.CommentDate);}
				set{ }
			}
			/// <summary>
			/// SID of the instance the comment belongs to.
			/// </summary>
			public string InstanceSID
			{
				get{ return _instancesid;} 
				set{ _instancesid = value;} 
			}
		}

		public partial class InstanceService : BaseService
        {
            private InstanceTaskList instanceTasks = new InstanceTaskList();
            private InstanceTaskList _allInstanceTasks = new InstanceTaskList();
            private InstanceTask.InstanceTaskService _itaskService;
            /// <summary>
            /// Helper services are built once in the constructor and all share this service's
            /// token.
            /// </summary>
            private InstanceRecipientTask.InstanceRecipientTaskService _ireciptaskService;
            private Contact.ContactService _contactService;
            private Process.ProcessService _processService;
            private TransitionService _transitionService;
            private TaskAttributeService _taskAttributeService;
            private Task.TaskService _taskService;
            private List<InstanceTask> _latestInstanceTasks;
            private TaskTypeList _tasktypes;
            private TaskEngine _taskEngine;
            private List<string> _processSIDs;
            private bool _bDoEvaluatedRulesExist;
            private Obvetro.Workflow.AppService.NotificationFormatter _notificationFormatter;

            /// <summary>
            /// Builds every helper service with the same token and loads the cached task types. It
            /// then copies ExecutionMode from each task-engine mapping onto the matching cached
            /// type.
            /// </summary>
            public InstanceService (Token t) : base(t)
			{
				this._itaskService = new InstanceTask.InstanceTaskService(_token);
				this._contactService = new Contact.ContactService(_token);
				this._processService = new Process.ProcessService(_token);
				this._ireciptaskService = new InstanceRecipientTask.InstanceRecipientTaskService(_token);
				this._transitionService = new TransitionService(_token);
				this._taskAttributeService = new TaskAttributeService(_token);
				this._taskService = new Task.TaskService(_token);
				this._taskEngine = new TaskEngine(_token);
				this._tasktypes = new AppService.TaskTypeService(_token).ListCached();
                this._notificationFormatter = new NotificationFormatter(this._taskEngine, this._token);
                // Matches type SIDs case-insensitively and skips mappings whose type is not in the
                // cached list. The types are changed in place in the list returned by ListCached.
                this._taskEngine.GetTaskTypeMappings().ForEach(m => {
                    var tasktype = this._tasktypes.Where(tt => tt.SID.Equals(m.TaskType.SID, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if(tasktype != null) {
                        tasktype.ExecutionMode = m.TaskType.ExecutionMode;
                    }
                });
			}
			
            // this creates an instance, the initial itasks and orig task_id will be set as well
			public Instance Create(string process_sid, string user_sid, string client_sid, string instance_name)
			{
				// Passes nulls for the rest, so there is no parent, NO_DEPENDENCIES applies,
				// visibility is "0" and there is no data object.
				return Create(process_sid, user_sid, client_sid, instance_name, null, null, null, null);
			}

            public Instance Create(string process_sid, string user_sid, string client_sid, string instance_name, string parent_instance_sid, string parent_irt_sid, string completion_requirement, string see_relatives)
            {
                // Adds no data object, so the process's own data object type may be applied.
                return Create(process_sid, user_sid, client_sid, instance_name, parent_instance_sid, parent_irt_sid, completion_requirement, see_relatives, null, null);
            }

            /// <summary>
            /// Resolves the process, derives the name and data object type, inserts the INSTANCE
            /// row, then copies the process and contacts. For most process SIDs it also reloads the
            /// instance and inserts the Initialization task. process_sid must resolve: a null
            /// process makes the later process.Name or parameter reads throw NullReferenceException
            /// before the insert.
            /// </summary>
            public Instance Create(string process_sid, string user_sid, string client_sid, string instance_name, string parent_instance_sid, string parent_irt_sid, string completion_requirement, string see_relatives, string data_object_type_sid, string data_object_id)
            {
                var process = this._processService.SelectCached(process_sid);

                // set instance name by looking up the data when data object id is provided
                if(!string.IsNullOrEmpty(data_object_id) && !string.IsNullOrEmpty(data_object_type_sid))
                {
                    DataObjectService dos = new DataObjectService(_token);
                    var data_obj = dos.Select(data_object_type_sid, data_object_id);
                    // With empty instance_name, process "Purchase" and data object "Order 17", the
                    // name becomes "Purchase : Order 17"; a given name replaces "Purchase".
                    instance_name = (string.IsNullOrEmpty(instance_name) ? process.Name : instance_name) + " : " + data_obj.Name;
                }
                else if(!string.IsNullOrEmpty(data_object_type_sid))
                {
                    DataObjectTypeService dots = new DataObjectTypeService(_token);
                    var data_obj_type = dots.Select(data_object_type_sid);
                    // Only a type is known, so its type name is appended instead of an object
                    // name.
                    instance_name = (string.IsNullOrEmpty(instance_name) ? process.Name : instance_name) + " : " + data_obj_type.Name;
                }
                // set object type according to process if not specified
                else if(!string.IsNullOrEmpty(process.DataObjectTypeSID))
                {
                    // Applies only when the caller named no data object type at all; the two
                    // branches above keep the caller's type SID.
                    data_object_type_sid = process.DataObjectTypeSID;
                }

                string sql = "";
                DataService ds = new DataService(this._token);

                Instance instance = new Instance();
                instance._token = this._token;
                // After either data object branch, instance_name is already non-empty, so the
                // process name is used here only when neither branch ran.
                instance.Name = string.IsNullOrEmpty(instance_name) ? process.Name : instance_name;
                // Only null falls back to the token user here. The client falls back on null or
                // empty: first to user_sid, then to the token user.
                instance.UserSID = user_sid == null ? this._token.UserID : user_sid;
                instance.ClientSID = !string.IsNullOrEmpty(client_sid) ? client_sid : (user_sid == null ? this._token.UserID : user_sid);
                instance.State = InstanceState.Started;
                instance.ParentSID = parent_instance_sid;
                instance.ParentTaskSID = parent_irt_sid;
                // Enum.Parse needs an exact, case-sensitive member name or a numeric string. Any
                // other value throws before the try block, so nothing is inserted or logged.
                instance.CompletionRequirement = completion_requirement == null ? Obvetro.Common.Constants.InstanceCompletionReqs.NO_DEPENDENCIES : (Obvetro.Common.Constants.InstanceCompletionReqs)Enum.Parse(typeof(Obvetro.Common.Constants.InstanceCompletionReqs), completion_requirement);
                instance.SeeRelatives = see_relatives == null ? "0" : see_relatives;
                instance.DataObjectID = data_object_id;
                instance.DataObjectTypeSID = data_object_type_sid;

                sql = @"INSERT INTO INSTANCE 
                        (INSTANCE_GUID, INSTANCE_ID,INSTANCE_NAME,INSTANCE_STATE,START_DATE,REQUESTER_GUID,CLIENT_GUID, 
                         PROCESS_GUID, PROCESS_ID, PROCESS_NAME, PUBLISH_STATUS,CREATED_DATE, CREATED_BY,
                        PARENT_INSTANCE_GUID, PARENT_IRT_GUID, COMPLETION_REQ, SEE_RELATIVES)
                        VALUES
                        (@instance_guid,@instance_id,@instance_name,@state,@start_date,@requester_guid,@client_guid,
                         @process_guid,@process_id,@process_name,@publish_status,@created_date,@created_by,
                        @parent_instance, @parenttask, @completion_req, @see_relatives)";

                ds.Provider.AddParameter("@instance_guid", DbType.Guid, instance.SID);
                ds.Provider.AddParameter("@instance_id", DbType.String, instance.ID);
                ds.Provider.AddParameter("@instance_name", DbType.String, instance.Name);
                // The state is stored as its enum name, "Started" for every new instance.
                ds.Provider.AddParameter("@state", DbType.String, instance.State.ToString());
                // The start and created timestamps are read separately from DateTime.UtcNow, so
                // they can differ slightly.
                ds.Provider.AddParameter("@start_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@requester_guid", DbType.Guid, instance.UserSID);
                ds.Provider.AddParameter("@client_guid", DbType.Guid, instance.ClientSID);
                ds.Provider.AddParameter("@process_guid", DbType.Guid, process.SID);
                ds.Provider.AddParameter("@process_id", DbType.String, process.ID);
                ds.Provider.AddParameter("@process_name", DbType.String, process.Name);
                // The process's publish status is stored by name next to its SID, ID and name.
                ds.Provider.AddParameter("@publish_status", DbType.String, process.PublishStatus.ToString());
                ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@created_by", DbType.Guid, this._token.UserID);
                ds.Provider.AddParameter("@parent_instance", DbType.Guid, instance.ParentSID);
                ds.Provider.AddParameter("@parenttask", DbType.Guid, instance.ParentTaskSID);
                ds.Provider.AddParameter("@completion_req", DbType.String, instance.CompletionRequirement.ToString());
                ds.Provider.AddParameter("@see_relatives", DbType.String, instance.SeeRelatives);
                
                // Any failure in the insert or the copy steps is logged with the process SID and
                // then rethrown to the caller.
                try
                {
                    ds.Provider.ExecuteNonQuery(sql);

                    // insert overall process object copy
                    this._processService.InsertInstanceCopy(process, instance.SID);

                    // insert participant copies
                    this._contactService.InsertInstanceCopy(instance.UserSID, instance.SID, null);
                    // A second contact copy is made only when the client is a different person
                    // from the requester.
                    if (instance.ClientSID != instance.UserSID)
                    {
                        this._contactService.InsertInstanceCopy(instance.ClientSID, instance.SID, null);
                    }

                    // insert initial task in here also.
                    if (process_sid != "909ab4e4-ceaa-46b4-82cc-10ea2a9f321b")
                    {
                        // re-load instance so everything is available
                        instance = this.Select(instance.SID);
                        // Find returns the first task of the process whose rank is Initialization,
                        // or null if there is none. instance.Process is available only because
                        // Select has just reloaded the instance.
                        Task init_task = this._taskService.List(instance.Process.SID).Find(tf => tf.TaskQueueRank == TaskQueueRank.Initialization);
                        // insert the initial task
                        InstanceTask itask = new InstanceTask();
                        itask._token = this._token;
                        itask.BaseTask = init_task;
                        itask.TaskState = TaskState.Started;
                        itask.InstanceSID = instance.SID;
                        // Iteration 0 marks the first pass through the initial task, which starts
                        // already in the Started state.
                        itask.Iteration = 0;
                        itask = this._itaskService.Insert(itask);
                    }
                }
                catch (Exception ex)
                {
                    this.LogError(ex, "Error starting instance with process sid " + process_sid);
                    throw ex;
                }

                // When the initial-task branch ran, this is the object reloaded by Select rather
                // than the one built above.
                return instance;
            }


            // updates the state
            public Instance Update(Instance instance)
            {
                DataService ds = new DataService(this._token);
                DataTable dt = new DataTable();
                string sql = @"UPDATE INSTANCE
                                  SET INSTANCE_STATE = @state,END_DATE = @end_date, MODIFIED_DATE = @modified_date, MODIFIED_BY = @modified_by
                              WHERE INSTANCE_GUID = @instance_guid";
                ds.Provider.AddParameter("@instance_guid", DbType.Guid, instance.SID);
                ds.Provider.AddParameter("@state", DbType.String, instance.State.ToString());
                // An unset end date, DateTime.MinValue, is written as NULL so an open instance has
                // no completion date.
                if (instance._enddate == DateTime.MinValue)
                    ds.Provider.AddParameter("@end_date", DbType.DateTime, DBNull.Value);
                else
                    ds.Provider.AddParameter("@end_date", DbType.DateTime, instance._enddate);
                ds.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@modified_by", DbType.Guid, this._token.UserID);
                try
                {
                    ds.Provider.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    this.LogError(ex, sql);
                }

                return instance;
            }

            /// <summary>
            /// Returns the affected row count as an object: 1 for one matched row, and 0 when no
            /// row matched or the statement failed and was logged.
            /// </summary>
            public object UpdateDataObject(string instance_sid, string data_obj_id)
            {
                DataService ds = new DataService(this._token);
                DataTable dt = new DataTable();
                string sql = @"UPDATE INSTANCE
                                  SET DATA_OBJECT_ID = @dataobjectid, MODIFIED_DATE = @modified_date, MODIFIED_BY = @modified_by
                              WHERE INSTANCE_GUID = @instance_guid";
                ds.Provider.AddParameter("@instance_guid", DbType.Guid, instance_sid);
                ds.Provider.AddParameter("@dataobjectid", DbType.String, data_obj_id);
                ds.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@modified_by", DbType.Guid, this._token.UserID);
                int ret_val = 0;
                try
                {
                    ret_val = ds.Provider.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    this.LogError(ex, sql);
                    return ret_val;
                }

                return ret_val;
            }


            /// <summary>
            /// Same pattern as UpdateDataObject: only the name and modification stamps change, and
            /// the row count is returned.
            /// </summary>
            public object UpdateInstanceName(string instance_sid, string name)
            {
                DataService ds = new DataService(this._token);
                DataTable dt = new DataTable();
                string sql = @"UPDATE INSTANCE
                                  SET INSTANCE_NAME = @instancename, MODIFIED_DATE = @modified_date, MODIFIED_BY = @modified_by
                              WHERE INSTANCE_GUID = @instance_guid";
                ds.Provider.AddParameter("@instance_guid", DbType.Guid, instance_sid);
                ds.Provider.AddParameter("@instancename", DbType.String, name);
                ds.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@modified_by", DbType.Guid, this._token.UserID);
                int ret_val = 0;
                try
                {
                    ret_val = ds.Provider.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    this.LogError(ex, sql);
                    return ret_val;
                }

                return ret_val;
            }

            /// <summary>
            /// One timestamp parameter fills both LAST_MILESTONE_DATE and MODIFIED_DATE. After a
            /// successful update, the instance is reloaded so its LastMilestone can be pushed to
            /// the parent. A failed update returns 0 and skips the parent step.
            /// </summary>
            public object UpdateMilestone(string instance_sid, string milestone)
            {
                DataService ds = new DataService(this._token);
                DataTable dt = new DataTable();
                string sql = @"UPDATE INSTANCE
                                  SET LAST_MILESTONE = @milestone, LAST_MILESTONE_DATE = @modified_date, MODIFIED_DATE = @modified_date, MODIFIED_BY = @modified_by
                              WHERE INSTANCE_GUID = @instance_guid";
                ds.Provider.AddParameter("@instance_guid", DbType.Guid, instance_sid);
                ds.Provider.AddParameter("@milestone", DbType.String, milestone);
                ds.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@modified_by", DbType.Guid, this._token.UserID);
                int ret_val = 0;
                Instance inst;
                try
                {
                    ret_val = ds.Provider.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    this.LogError(ex, sql);
                    return ret_val;
                }

                // get current milestone in instance
                inst = this.Select(instance_sid);
                // update milestone in parent
                if (inst != null)
                    NotifyParentOfChangedMilestone(inst);
                // The returned count is for the INSTANCE update only, not for the parent's data
                // row.
                return ret_val;
            }

            /// <summary>
            /// Does nothing and returns 0 when ParentSID is not a real parent. Otherwise it writes
            /// LastMilestone into the parent's data rows that belong to the launching recipient
            /// task and hold the "LaunchedRequestStatus" property. Returns the affected row count,
            /// or 0 when the update fails and is logged.
            /// </summary>
            public object NotifyParentOfChangedMilestone(Instance instance)
            {
                if (!IsRealParentSID(instance.ParentSID))
                {
                    return 0;
                }
                DataService ds = new DataService(this._token);
                DataTable dt = new DataTable();

                // use instance task for parent related view and launched request status property to find data record to update
                string sql = @"UPDATE INSTANCE_DATA
                                  SET DATA_VALUE = @milestone,  MODIFIED_DATE = @modified_date, MODIFIED_BY = @modified_by
                              WHERE ITASK_RECIPIENT_GUID = @parent_irt  AND DATA_PROPERTY = @status_prop";
                ds.Provider.AddParameter("@parent_irt", DbType.Guid, instance.ParentTaskSID);
                // Goes through the LastMilestone getter, so an empty milestone sends the state
                // name and a stored one is sent HTML-decoded.
                ds.Provider.AddParameter("@milestone", DbType.String, instance.LastMilestone);
                ds.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@modified_by", DbType.Guid, this._token.UserID);
                ds.Provider.AddParameter("@status_prop", DbType.String, "LaunchedRequestStatus");
                int ret_val = 0;
                try
                {
                    ret_val = ds.Provider.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    this.LogError(ex, sql);
                }
                return ret_val;
            }

            /// <summary>
            /// ACTIVITY_DATE and MODIFIED_DATE receive the same timestamp. Errors are logged and
            /// the caller gets no result.
            /// </summary>
            public void UpdateActivityDate(string instance_sid)
            {
                DataService ds = new DataService(this._token);
                DataTable dt = new DataTable();
                string sql = @"UPDATE INSTANCE
                                  SET ACTIVITY_DATE = @modified_date, MODIFIED_DATE = @modified_date, MODIFIED_BY = @modified_by
                              WHERE INSTANCE_GUID = @instance_guid";
                ds.Provider.AddParameter("@instance_guid", DbType.Guid, instance_sid);
                ds.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@modified_by", DbType.Guid, this._token.UserID);
                try
                {
                    ds.Provider.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    this.LogError(ex, sql);
                }

            }

            /// <summary>
            /// Changes only CLIENT_GUID and the modification stamps; errors are logged and
            /// swallowed.
            /// </summary>
            public void UpdateInstanceClient(string sInstanceSID, string sClientSID)
            {
                DataService ds = new DataService(this._token);
                DataTable dt = new DataTable();
                string sql = @"UPDATE INSTANCE
                                  SET CLIENT_GUID = @client_guid, MODIFIED_DATE = @modified_date, MODIFIED_BY = @modified_by
                              WHERE INSTANCE_GUID = @instance_guid";
                ds.Provider.AddParameter("@client_guid", DbType.Guid, sClientSID);
                ds.Provider.AddParameter("@instance_guid", DbType.Guid, sInstanceSID);
                ds.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@modified_by", DbType.Guid, this._token.UserID);
                try
                {
                    ds.Provider.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    this.LogError(ex, sql);
                }
            }


            // gets the entire instance, including tasks
			public Instance Select(string instance_sid)
			{
                if(string.IsNullOrEmpty(instance_sid))
                {
                    return null;
                }
                string sql="";
				DataService ds = new DataService(_token);
				DataTable dt = new DataTable();
				Instance instance = null;

                sql = @"SELECT *
                            FROM VW_INSTANCE
                        WHERE INSTANCE_GUID = @instance_guid AND INSTANCE_DELETED_DATE IS NULL";
                ds.Provider.AddParameter("@instance_guid", DbType.Guid, instance_sid);
				try
				{
					dt = ds.Provider.DataTable(sql);
					// Zero rows leave instance null, and null is returned.
					if(dt.Rows.Count > 0)
					{
						instance = GetInstanceDataRow(dt.Rows[0]);
						instance._process = this._processService.GetProcessFromTable(dt.Rows[0]);

						// add request/client contact details
						instance._requester = _contactService.SelectDetailFromInstanceHistory(instance.UserSID, instance.SID)[0];
                        if(instance.UserSID != instance.ClientSID)
                        {
                            instance._client = _contactService.SelectDetailFromInstanceHistory(instance.ClientSID, instance.SID)[0];
                        }
                        else
                        {
                            // When the requester is also the client, both fields refer to the same
                            // contact object.
                            instance._client = instance.Requester;
                        }
					}
				}
				catch(Exception ex)
				{
					LogError(ex, sql, true);
				}

				return instance;
			}

            /// <summary>
            /// Unlike Select, this starts from a new empty Instance. When no row matches,
            /// dt.Rows[0] throws inside the try, the error is logged, and an empty Instance (not
            /// null) is returned. If several rows match, only the first is used.
            /// </summary>
            public Instance SelectByParentTask(string irt_parent_sid)
            {
                string sql = "";
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();
                Instance instance = new Instance();

                sql = @"SELECT *
                            FROM VW_INSTANCE
                        WHERE PARENT_IRT_GUID = @irt_parent_sid AND INSTANCE_DELETED_DATE IS NULL";
                ds.Provider.AddParameter("@irt_parent_sid", DbType.Guid, irt_parent_sid);
                try
                {
                    dt = ds.Provider.DataTable(sql);
                    instance = GetInstanceDataRow(dt.Rows[0]);
                    // Process and contacts are filled in the same way as in Select.
                    instance._process = this._processService.GetProcessFromTable(dt.Rows[0]);

                    // add request/client contact details
                    instance._requester = _contactService.SelectDetailFromInstanceHistory(instance.UserSID, instance.SID)[0];
                    if (instance.UserSID != instance.ClientSID)
                    {
                        instance._client = _contactService.SelectDetailFromInstanceHistory(instance.ClientSID, instance.SID)[0];
                    }
                    else
                    {
                        instance._client = instance.Requester;
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex, sql);
                }

                return instance;
            }
        }

	}
}
