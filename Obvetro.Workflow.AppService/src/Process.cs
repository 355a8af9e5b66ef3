/*
 * Defines a workflow process definition and the nested service that loads, lists, caches, writes,
 * copies, exports and imports it. A Process carries its columns plus two integer bitmasks:
 * _settings holds behaviour flags and _system_process holds system roles. Its bool properties read
 * and write those bits, and Insert and Update store both masks as plain numbers. ProcessService
 * builds Process objects from PROCESS or VW_PROCESS rows through GetProcessFromTable, and its
 * filtered list and search methods keep a process when the token holds the permission on the
 * process or on its category. SelectDetailForExport assembles tasks, roles, conditions and flow
 * with text wrapped in CDATA markers. Import strips those markers and rebuilds the graph under new
 * SIDs, much as MakeCopy does for a stored process.
 */
namespace Obvetro.Workflow.AppService
{
    #region Usings

    using System;
    using System.Data;
    using System.Text;
    using System.Collections;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using Microsoft.Win32;
    using System.Xml.Serialization;
    using System.Linq;
    using System.Linq.Dynamic.Core;
    using Obvetro.Workflow.AppService.FormBuilder;

    #endregion Usings

    /// <summary>
    /// XmlInclude lets the XmlSerializer handle Recipient objects reached through less specific
    /// declared types when a Process graph, such as the one built for export, is serialized.
    /// </summary>
    [XmlInclude(typeof(Recipient))]
    [Report("Process")]
    [DBColumn("PROCESS")]
    [WebServiceExpose("Process")]
    public class Process : BaseObject
    {
        #region PrivateVars

        /// <summary>
        /// Backing value for Name; the setter also copies each assignment into _historyName, so
        /// both always hold the same name.
        /// </summary>
        private string _processname;
        private string _categoryid;
        private string _categoryname;
        private string _description;
        private string _objective;
        /// <summary>
        /// Starts at 1, and GetProcessFromTable also falls back to 1 when the VERSION column is
        /// empty, so a process never reads as version 0 unless that value is set explicitly.
        /// </summary>
        private int _version = 1;
        /// <summary>
        /// Holds the raw branch built by ProcessService.CategoryBranch, such as
        /// "Leaf##Parent##Root##". The CategoryBranch getter formats it for display. It starts
        /// empty rather than null because the getter reads its Length.
        /// </summary>
        private string _categorybranch = string.Empty;
        /// <summary>
        /// Default XSL name, reused by GetProcessFromTable when the STYLE_TEMPLATE column is null.
        /// </summary>
        private string _styletemplate = "default.xsl";
        /// <summary>
        /// Filled only by SelectDetailForExport, through ts.ListDetail; a Process loaded by Select
        /// or a list call leaves it null.
        /// </summary>
        private TaskList _tasks;
        /// <summary>
        /// Kept as a string because it travels as text from the data row. The CompleteTime getter
        /// turns "0" into an empty string.
        /// </summary>
        private string _completetime;
        /// <summary>
        /// Default unit for CompleteTime. GetProcessFromTable overwrites it with Enum.Parse of
        /// COMPLETE_INTERVAL whenever a COMPLETE_TIME column is present.
        /// </summary>
        private TimeInterval _completeinterval = TimeInterval.days;
        private string _processinfourl;
        /// <summary>
        /// String flag with "Yes" as its default; the MetaData attribute on AllowComments places it
        /// with the metadata values rather than the PROCESS columns.
        /// </summary>
        private string _allowcomments = "Yes";
        /// <summary>
        /// Compared with "Yes" in RefreshMostPopularFiltPerm, so only processes whose Display is
        /// exactly "Yes" can appear among the most popular. The list methods overwrite it from the
        /// Display metadata when a value exists.
        /// </summary>
        private string _display = "Yes";
        private bool _istemplate;
        /// <summary>
        /// Bitmask of system roles: 1 user registration, 2 delegation, 16 profile update, 32
        /// orientation, 64 feedback and 128 password change. Any nonzero value makes
        /// IsSystemProcess true, and CountProduction leaves such rows out of its count.
        /// </summary>
        private int _system_process;
        /// <summary>
        /// Bitmask read and written by the flag properties (1, 2, 4, 8 up to 2048). Insert and
        /// Update send it as Int16, so the mask must stay within 32767; the highest bit used here
        /// is 2048. Being internal, code elsewhere in the assembly can write it directly.
        /// </summary>
        internal int _settings;
        private string _dataobjecttypesid;
        private string _dataobjecttypename;
        private string _emailurloverride;
        private string _emailfromoverride;

        #endregion PrivateVars

        #region Constructors

        public Process()
            : base()
        {
            _seqcolumn = "PROCESS_ID";
        }

        /// <summary>
        /// Marks tv so that Save sends an object made here to ProcessService.Insert rather than
        /// Update. The token is kept for later service calls, such as the ProcessAttributeSettings
        /// lookups.
        /// </summary>
        public Process(Token t)
        {
            _token = t;
            this.tv = true;
            this._seqcolumn = "PROCESS_ID";
        }

        #endregion Constructors

        #region Public Properties

        /// <summary>
        /// Filled by SelectDetailForExport with only the roles whose OwnerSID is this process, each
        /// with its Members. Import copies every role in this list into the new process.
        /// </summary>
        public List<Role> Roles { get; set; }        

        /// <summary>
        /// True for any nonzero _system_process, so a single system bit is enough.
        /// InsertInstanceCopy stores this result as 1 or 0.
        /// </summary>
        public bool IsSystemProcess
        {
            get { return (_system_process > 0); }
        }
        

        /// <summary>
        /// The setter writes _historyName as well as _processname, keeping the name that history
        /// entries see in step with the displayed name.
        /// </summary>
        [Report("Name", 200)]
        [DBColumn("PROCESS_NAME")]
        public string Name
        {
            get { return _processname; }
            set
            {
                _processname = value;
                _historyName = value;
            }
        }

        [Report("Publish Status")]
        [DBColumn("PUBLISH_STATUS")]
        public PublishStatus PublishStatus { get; set; }

        [Report("Version")]
        [DBColumn("VERSION")]
        public int Version
        {
            get { return _version; }
            set { _version = value; }
        }

        /// <summary>
        /// Used as the second permission scope: the filtered lists grant access when the token
        /// holds the permission on either the process SID or this category SID. Insert and Update
        /// also write it to PROCESS_CATEGORY.
        /// </summary>
        public string CategorySID
        {
            get { return _categoryid; }
            set { _categoryid = value; }
        }

        public string DataObjectTypeSID
        {
            get { return _dataobjecttypesid; }
            set { _dataobjecttypesid = value; }
        }
        /// <summary>
        /// Not part of the PROCESS insert or update statements. The separate HasEmailUrlOverride
        /// bit (512 in _settings) is a different value from this string.
        /// </summary>
        [MetaData("57B8F567-39E8-4945-AEAD-75BEC5F041EC")]
        public string EmailUrlOverride
        {
            get { return _emailurloverride; }
            set { _emailurloverride = value; }
        }
        [MetaData("FFAC02A1-74AA-4D38-BFBD-A2776F10F6F8")]
        public string EmailFromOverride
        {
            get { return _emailfromoverride; }
            set { _emailfromoverride = value; }
        }

        [Report("Object Type", 150)]
        [DBColumn("DATA_OBJECT_TYPE_NAME")]
        public string DataObjectType
        {
            get { return _dataobjecttypename; }
            set { _dataobjecttypename = value; }
        }

        /// <summary>
        /// This is the name of the Category
        /// </summary>
        [Report("Category", 150)]
        [DBColumn("CATEGORY_NAME")]
        public string Category
        {
            get { return _categoryname; }
            set { _categoryname = value; }
        }

        /// <summary>
        /// Full branch name of the Category
        /// EX: "Management ## eFiling ## Test"
        /// </summary>
        [WebServiceExpose(WSAttrType.Ignore)]
        public string CategoryBranch
        {
            // Strips the last two characters (the trailing "##") and turns each remaining "##"
            // into " / ". Example: "Leaf##Parent##Root##" becomes "Leaf##Parent##Root" and then
            // "Leaf / Parent / Root". An empty value is returned unchanged.
            get
            {
                if (_categorybranch.Length > 0)
                {
                    return _categorybranch.Substring(0, _categorybranch.Length - 2).Replace("##", " / ");
                }
                else
                    return _categorybranch;
            }
            set
            {
                _categorybranch = value;
            }
        }

        [Report("Description", 200)]
        [DBColumn("DESCRIPTION")]
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public string CompleteTime
        {
            // A stored "0" reads as an empty string, so a zero time shows as blank. Insert and
            // Update then pass this string as an Int32 parameter.
            get { if (_completetime == "0")
                    return ""; else return _completetime; }
            set { _completetime = value; }
        }

        /// <summary>
        /// Saved as the enum name through ToString and read back with Enum.Parse, so renaming a
        /// TimeInterval member breaks loading of rows that hold the old name.
        /// </summary>
        public TimeInterval CompleteInterval
        {
            get { return _completeinterval; }
            set { _completeinterval = value; }
        }

        public string Objective
        {
            get { return _objective; }
            set { _objective = value; }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public string StyleTemplate
        {
            get { return _styletemplate; }
            set { _styletemplate = value; }
        }

        /// <summary>
        /// Excluded from the web-service shape. SelectDetailForExport fills it with detailed tasks,
        /// and Import reads it as the source list of tasks to recreate.
        /// </summary>
        [WebServiceExpose(WSAttrType.Ignore)]
        public TaskList Tasks
        {
            get { return _tasks; }
            set { _tasks = value; }
        }

        [MetaData("E9C974E2-6318-40c0-A54C-3DA885FC026E")]
        public string ProcessInfoURL
        {
            get { return _processinfourl; }
            set { _processinfourl = value; }
        }

        /* Begin - Process Settings */

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool AllowProcessComments
        {
            get
            {
                // Each flag property reads one power-of-two bit of _settings: 1 here, then 2, 4,
                // 8, 16, 32, 64, 128, 256, 512, 1024 and 2048. Each bit is distinct, so flags
                // combine; for example comments on plus start menu on is 1 + 2 = 3.
                return GetBitMaskVal(_settings, 1);
            }
            set
            {
                // The returned mask replaces all of _settings, and that whole value is what
                // Insert, Update and InsertInstanceCopy write to the SETTINGS column.
                _settings = ToggleBitMaskVal(_settings, 1, value);
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool HideFlowTab
        {
            get
            {
                // Bit 16 of _settings.
                return GetBitMaskVal(_settings, 16);
            }
            set
            {
                _settings = ToggleBitMaskVal(_settings, 16, value);
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool DisplayInStartMenu
        {
            get
            {
                return GetBitMaskVal(_settings, 2);
            }
            set
            {
                _settings = ToggleBitMaskVal(_settings, 2, value);
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool CanLaunchChild
        {
            get
            {
                return GetBitMaskVal(_settings, 8);
            }
            set
            {
                _settings = ToggleBitMaskVal(_settings, 8, value);
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool BypassStart
        {
            get
            {
                // Bit 32 of _settings.
                return GetBitMaskVal(_settings, 32);
            }
            set
            {
                _settings = ToggleBitMaskVal(_settings, 32, value);
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool CanCancelRequest
        {
            get
            {
                return GetBitMaskVal(_settings, 64);
            }
            set
            {
                _settings = ToggleBitMaskVal(_settings, 64, value);
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool CanCopyRequest
        {
            get
            {
                return GetBitMaskVal(_settings, 128);
            }
            set
            {
                _settings = ToggleBitMaskVal(_settings, 128, value);
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool ExposeMobile
        {
            get
            {
                return GetBitMaskVal(_settings, 256);
            }
            set
            {
                _settings = ToggleBitMaskVal(_settings, 256, value);
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool RestrictAccessToParticipants
        {
            get
            {
                // Bit 2048 is the highest flag in use, well inside the Int16 range used when
                // _settings is stored.
                return GetBitMaskVal(_settings, 2048);
            }
            set
            {
                _settings = ToggleBitMaskVal(_settings, 2048, value);
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool HasEmailUrlOverride
        {
            get
            {
                // Bit 512 of _settings. It is a flag kept apart from the EmailUrlOverride string
                // value.
                return GetBitMaskVal(_settings, 512);
            }
            set
            {
                _settings = ToggleBitMaskVal(_settings, 512, value);
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool HideInStandardUI
        {
            get
            {
                return GetBitMaskVal(_settings, 1024);
            }
            set
            {
                _settings = ToggleBitMaskVal(_settings, 1024, value);
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        [XmlIgnore]
        public ProcessAttributeSettingList ProcessAttributeSettings
        {
            // Runs a fresh ProcessAttributeSettingService query on every read, with nothing
            // cached. XmlIgnore keeps the XmlSerializer from triggering that query while it
            // serializes a Process.
            get
            {
                ProcessAttributeSettingService pass = new ProcessAttributeSettingService(_token);
                return pass.List(this.SID);
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public string ProcessAttributeSettingsForDisplay
        {
            get
            {
                // Builds a comma list of the setting keys from its own query, separate from
                // ProcessAttributeSettings. Example: keys A, B, C give "A, B, C"; no settings
                // gives an empty string.
                string output = "";
                ProcessAttributeSettingService pass = new ProcessAttributeSettingService(_token);
                ProcessAttributeSettingList paslist = pass.List(this.SID);

                if (paslist.Count > 0)
                {
                    // The loop stops one short of the end so that the separator is added only
                    // between keys; the last key is appended afterwards on its own.
                    for (int i = 0; i < paslist.Count - 1; i++)
                    {
                        output += paslist[i].Key + ", ";
                    }

                    output += paslist[paslist.Count - 1].Key;
                }

                return output;
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool IgnoreIterationCnt
        {
            get
            {
                // Bit 4 of _settings; it sits between DisplayInStartMenu (2) and CanLaunchChild
                // (8).
                return GetBitMaskVal(_settings, 4);
            }
            set
            {
                _settings = ToggleBitMaskVal(_settings, 4, value);
            }
        }

        [MetaData("AB81EFD4-39B3-49f3-AF41-D61E9BF855C0")]
        public string AllowComments
        {
            get { return _allowcomments; }
            set { _allowcomments = value; }
        }

        [MetaData("435D6AC1-32B6-4DFB-846B-05017EC5EEDA")]
        public string Display
        {
            get { return _display; }
            set { _display = value; }
        }

        public bool IsTemplate
        {
            get { return _istemplate; }
            set { _istemplate = value; }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool IsUserRegistrationProcess
        {
            get
            {
                // Bits of _system_process, a separate mask from _settings: 1 here, then 2, 16, 32,
                // 64 and 128 in the following properties. Setting any of them makes
                // IsSystemProcess true.
                return GetBitMaskVal(_system_process, 1);
            }
            set
            {
                _system_process = ToggleBitMaskVal(_system_process, 1, value);
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool IsDelegationProcess
        {
            get
            {
                return GetBitMaskVal(_system_process, 2);
            }
            set
            {
                _system_process = ToggleBitMaskVal(_system_process, 2, value);
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool IsProfileUpdateProcess
        {
            get
            {
                return GetBitMaskVal(_system_process, 16);
            }
            set
            {
                _system_process = ToggleBitMaskVal(_system_process, 16, value);
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool IsObvetroOrientationProcess
        {
            get
            {
                return GetBitMaskVal(_system_process, 32);
            }
            set
            {
                _system_process = ToggleBitMaskVal(_system_process, 32, value);
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool IsFeedbackProcess
        {
            get
            {
                return GetBitMaskVal(_system_process, 64);
            }
            set
            {
                _system_process = ToggleBitMaskVal(_system_process, 64, value);
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        public bool IsPasswordChangeProcess
        {
            get
            {
                return GetBitMaskVal(_system_process, 128);
            }
            set
            {
                _system_process = ToggleBitMaskVal(_system_process, 128, value);
            }
        }

        /// <summary>
        /// Read by Import, which copies each form into the target category and records old-to-new
        /// form SIDs for later text and attribute replacement.
        /// </summary>
        public List<Form> Forms { get; set; }
        /// <summary>
        /// The flow graph. SelectDetailForExport loads it with GetGraphModel, and Import rewrites
        /// its cell ids before saving it as the new flow layout.
        /// </summary>
        public mxGraphModel Flow { get; set; }
        #endregion Public Properties

        #region Methods

        /// <summary>
        /// Does nothing without a token. Otherwise it calls Insert while tv is true, and Update if
        /// not, through a ProcessService built on the same token.
        /// </summary>
        public void Save()
        {
            if (_token != null)
            {
                Process.ProcessService ps = new Process.ProcessService(_token);

                if (this.tv)
                    ps.Insert(this);
                else
                    ps.Update(this);
            }
        }

        #region Processes

        /// <summary>
        /// Service nested in Process, so it can read and write the private and internal fields
        /// (_settings, _system_process, _token) that it persists. Every method opens its own
        /// DataService on the token given to the constructor.
        /// </summary>
        public class ProcessService : BaseService
        {
            #region Constructors

            public ProcessService(Token t)
                : base(t)
            {
            }

            #endregion Constructors

            #region Methods

            /// <summary>
            /// Counts PROCESS rows, leaving deleted ones out through the false flag.
            /// </summary>
            public Int64 Count()
            {
                return Count(false);
            }

            private Int64 Count(bool includeDeleted)
            {
                DataService ds = new DataService(_token);
                return ds.Provider.GetCount("process", includeDeleted);
            }

            public Int64 CountProduction()
            {
                // Counts only Production rows that are not deleted and whose system_process mask
                // is 0 or null, so system processes never add to this number. The single result is
                // parsed with Int64.Parse.
                string query = "select count(*) from process where publish_status = 'Production' and deleted_date is null and cast(coalesce(system_process,0)as INT) = 0";
                DataService ds = new DataService(_token);
                return Int64.Parse(ds.Provider.GetSingleItem(query));
            }

            /// <summary>
            /// Assembles a full graph for export: process with metadata, detailed tasks, owned
            /// roles with members, and per task its attributes, mappings, conditions and recipients
            /// with their conditions, plus the flow graph. Import expects this shape, including the
            /// CDATA markers added here.
            /// </summary>
            public Process SelectDetailForExport(String sid)
            {
                List<String> referencedForms = new List<String>();
                List<Form> referencedFormList = new List<Form>();
                Task.TaskService ts = new Task.TaskService(_token);
                TaskFlowService tfs = new TaskFlowService(_token);
                TaskAttributeService tas = new TaskAttributeService(_token);
                TaskMappingService tms = new TaskMappingService(_token);
                ConditionService cs = new ConditionService(_token);
                RecipientService rs = new RecipientService(_token);
                Role.RoleService roleService = new Role.RoleService(_token);
                Form.FormService fs = new Form.FormService(_token);
                mxGraphModel m = null;

                // Loads with metadata and takes the first row.
                Process p = Select(sid, true)[0];

                p.Tasks = ts.ListDetail(sid, string.Empty);
                // Only roles owned by this process are exported; roles that belong to other scopes
                // are dropped by the OwnerSID filter.
                p.Roles = roleService.List(p.SID, ObjectType.Process, string.Empty).FindAll(r => r.OwnerSID == p.SID);

                foreach (Role r in p.Roles)
                {
                    r.Members = roleService.MemberList(r.SID, ObjectType.Process, p.SID);
                }


                foreach (Task t in p.Tasks)
                {

                    // Text fields get CDATA markers so their markup survives XML export; Import
                    // removes every "<![CDATA[" and "]]>" from the same fields. Empty values stay
                    // unwrapped.
                    if (!string.IsNullOrEmpty(t.NotifyBody))
                        t.NotifyBody = "<![CDATA[" + t.NotifyBody + "]]>";
                    if(!string.IsNullOrEmpty(t.NotifySubj))
                        t.NotifySubj = "<![CDATA[" + t.NotifySubj + "]]>";
                    if (!string.IsNullOrEmpty(t.HelpNotes))
                        t.HelpNotes = "<![CDATA[" + t.HelpNotes + "]]>";
                    if (!string.IsNullOrEmpty(t.InternalNotes))
                        t.InternalNotes = "<![CDATA[" + t.InternalNotes + "]]>";

                    t.Attributes = tas.List(t.SID, string.Empty);
                    foreach (TaskAttribute ta in t.Attributes)
                    {
                        // Collects each distinct form reference once. A duplicate Form ID value is
                        // skipped by the Contains check.
                        if (ta.KeyID == "Form ID" && !referencedForms.Contains(ta.Value))
                        {
                            referencedForms.Add(ta.Value);
                        }
                        // Form ID values are left bare, while every other non-empty attribute
                        // value is wrapped in CDATA markers.
                        if (!string.IsNullOrEmpty(ta.Value) && ta.KeyID != "Form ID")
                        {
                            ta.Value = "<![CDATA[" + ta.Value + "]]>";
                        }
                    }

                    t.Mappings = tms.List(t.SID);
                    foreach (TaskMapping tm in t.Mappings)
                    {
                        // Mapping values are wrapped even when empty or null: a null value becomes
                        // "<![CDATA[]]>", which Import turns into an empty string.
                        tm.Value = "<![CDATA[" + tm.Value + "]]>";
                    }

                    // Loads every condition for the task, whatever its transition type; Import
                    // copies all of them as event conditions.
                    t.Conditions = cs.ListAll(t.SID, false);

                    t.Recipients = rs.RecipientList(t.SID, true);

                    foreach (Recipient r in t.Recipients)
                    {
                        // Recipient conditions are looked up by the recipient's BaseObjectSID, and
                        // Import relinks their copies to a freshly generated BaseObjectSID.
                        r.Conditions = cs.List(r.BaseObjectSID);
                    }

                }

                m = tfs.GetGraphModel(p.SID);
                p.Flow = m;

                return p;
            }

            public ProcessList Select(String sid)
            {
                return Select(sid, false);
            }

            /// <summary>
            /// Reads one process from VW_PROCESS by GUID and returns a list holding it. A failed
            /// query is logged rather than thrown. When includemetadata is set, system metadata is
            /// loaded onto the first entry.
            /// </summary>
            public ProcessList Select(String sid, bool includemetadata)
            {
                string query = "";

                DataService ds = new DataService(_token);
                DataTable schema = new DataTable();

                ProcessList result = new ProcessList();

                // The SID is bound as a Guid parameter rather than concatenated into the SQL text.
                ds.Provider.AddParameter("@process_guid", System.Data.DbType.Guid, sid);

                query = " SELECT  * FROM VW_PROCESS " +
                        " WHERE PROCESS_GUID = @process_guid";

                try
                {
                    schema = ds.Provider.DataTable(query);
                    // Only the first row is used, so the list holds at most one process.
                    Process process = GetProcessFromTable(schema.Rows[0]);
                    result.Add(process);
                }
                catch (Exception e)
                {
                    LogError(e, query);
                }
                if (includemetadata)
                {
                    LoadSystemMetaData(result[0]);
                }
                return result;
            }

            public ProcessList Search(string search)
            {
                return Search(search, PermissionType.ViewConfig);
            }

            /// <summary>
            /// The search text reaches LIKE unchanged, so callers add their own wildcards; both
            /// sides are lowercased. Example: "%leave%" matches "Annual Leave". A row is kept when
            /// the permission check passes on either the process or its category.
            /// </summary>
            public ProcessList Search(string search, PermissionType permissionType)
            {
                DataService ds = new DataService(_token);
                ProcessList result = new ProcessList();
                string query = " SELECT  * " +
                            " FROM VW_PROCESS" +
                            " WHERE lOWER(PROCESS_NAME) LIKE LOWER(@search)";
                ds.Provider.AddParameter("@search", DbType.String, search);

                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(query).Rows)
                    {
                        Process p = GetProcessFromTable(r);

                        // The process SID is tried first; the category is consulted only when that
                        // check fails.
                        if (CheckPermissions(ObjectType.Process, p.SID, permissionType, p.PublishStatus) || 
                            CheckPermissions(ObjectType.Process, p.CategorySID, permissionType, p.PublishStatus))
                        {
                            result.Add(p);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogError(e, query);
                }

                return result;
            }

            public ProcessList List(PermissionType permissionType)
            {
                return List(string.Empty, permissionType);
            }

            public ProcessList List(string filter)
            {
                return List(filter, PermissionType.ViewConfig);
            }

            /// <summary>
            /// Defaults the filter type to ById, so a non-empty filter must be a process GUID; an
            /// empty filter returns all non-deleted processes the token may view.
            /// </summary>
            public ProcessList List(string filter, PermissionType permissionType)
            {
                return List(filter, ProcessFilterType.ById, permissionType);
            }

            public ProcessList List(string filter, ProcessFilterType FilterType, PermissionType permissionType)
            {
                return List(filter, FilterType, permissionType, false);
            }

            /// <summary>
            /// Looks the process up in the cached ProcessList when one exists and goes to the
            /// database otherwise, or when the cache has no entry for it.
            /// </summary>
            public Process SelectCached(string process_sid)
            {
                Process p = null;

                object cachedObject = GetCachedObject(CacheSettingKey.ProcessList);

                if (cachedObject == null)
                {
                    p = Select(process_sid)[0];
                }
                else
                {
                    // new Guid(...).ToString() normalizes the input to lowercase hyphenated form
                    // before the exact Equals, so the cached SIDs must be in that form to match. A
                    // string that is not a GUID throws FormatException here.
                    p = ((ProcessList)cachedObject).Find(p2 => p2.SID.Equals(new Guid(process_sid).ToString()));
                }

                // Falls back to a direct Select when the cache lacks the process, such as one
                // inserted after the cache was filled.
                if (p == null)
                {
                    p = Select(process_sid)[0];
                }

                return p;
            }

            public ProcessList ListCachedProcesses()
            {
                return ListCachedProcesses(false);
            }

            /// <summary>
            /// Rebuilds the cache from ListFromDB when nothing is cached or forceRefresh is set.
            /// The result holds every non-deleted process with no permission filter, so callers
            /// must check permissions themselves.
            /// </summary>
            public ProcessList ListCachedProcesses(bool forceRefresh)
            {
                object cachedObject = GetCachedObject(CacheSettingKey.ProcessList);

                // The non-short-circuit | evaluates both operands; with these two plain values the
                // outcome equals ||.
                if ((cachedObject == null) | forceRefresh)
                {
                    ProcessList l = ListFromDB();
                    MetaDataValueList processDisplaySettings = this.GetProcessDisplaySettings();
                    foreach (Process p in l)
                    {
                        // Matches metadata owners to process SIDs ignoring case, and only
                        // overrides Display when a stored value exists, so the default "Yes"
                        // remains otherwise.
                        MetaDataValue display = processDisplaySettings.Find(mv => mv.OwnerSid.Equals(p.SID, StringComparison.InvariantCultureIgnoreCase));
                        if (display != null)
                        {
                            p.Display = display.Value.ToString();
                        }
                    }

                    CacheProcessesInRedis(l);
                    return l;
                }
                else
                {                    
                    return (ProcessList)cachedObject;
                }
            }

            /// <summary>
            /// Picks the highest Version in Production for the integer ID; failing that, the
            /// highest version that is not Inactive. Example: ID 7 with v1 Production and v3
            /// Development returns v1; with no Production version it returns v3.
            /// </summary>
            public Process GetLatestActiveProcessVersionById(int process_id)
            {
                Process p = null;

                p = ListCachedProcesses().Where(p2 => p2.ID == process_id && p2.PublishStatus == PublishStatus.Production)
                .OrderByDescending(pp => pp.Version).FirstOrDefault();

                if (p == null)
                {
                    p = ListCachedProcesses().Where(p2 => p2.ID == process_id && p2.PublishStatus != PublishStatus.Inactive)
                    .OrderByDescending(pp => pp.Version).FirstOrDefault();
                }

                return p;
            }

            /// <summary>
            /// The argument may be an integer ID or a SID string. A numeric string goes through
            /// GetLatestActiveProcessVersionById, anything else through SelectCached.
            /// </summary>
            public bool CanStartProcess(ref string process_sidOrID)
            {
                int process_id = 0;
                Process p = null;

                if (int.TryParse(process_sidOrID, out process_id))
                {
                    p = GetLatestActiveProcessVersionById(process_id);
                }
                else
                {
                    p = SelectCached(process_sidOrID);
                }

                // The ref argument is overwritten with the resolved SID, so after the call the
                // caller holds the exact version that was checked.
                process_sidOrID = p.SID;

                // Run permission on the category is checked first; the process SID is consulted
                // only when the category check fails.
                bool permResult = CheckPermissions(ObjectType.Process, p.CategorySID, PermissionType.Run, p.PublishStatus);

                if (!permResult)
                {
                    permResult = CheckPermissions(ObjectType.Process, p.SID, PermissionType.Run, p.PublishStatus);
                }

                return permResult;
            }

            /// <summary>
            /// Turns a comma list of process SIDs into a comma list of names. Example: "sidA,sidB"
            /// gives "NameA,NameB". Empty entries and unresolved SIDs add no name, and a null or
            /// empty input returns an empty string.
            /// </summary>
            public string GetProcessNamesFromIDList(string sIDs)
            {
                string names = "";

                if (string.IsNullOrEmpty(sIDs))
                {
                    return names;
                }

                var p_ids = sIDs.Split(',');

                for (int i = 0; i < p_ids.Length; i++)
                {
                    if (!string.IsNullOrEmpty(p_ids[i])) { 
                        var p = SelectCached(p_ids[i]);

                        if (p != null)
                        {

                            names += p.Name;
                            // A comma follows each name except the one from the last position in
                            // the input.
                            if (i < p_ids.Length - 1)
                            {
                                names += ",";
                            }
                        }
                    }
                }

                return names;
            }

            /// <summary>
            /// Filters the cached list in memory when the ProcessList cache is enabled, then
            /// applies the same process-or-category permission check as the database path. With
            /// caching off it delegates to List, with display metadata loaded.
            /// </summary>
            public ProcessList FilterCachedProcesses(string filter, ProcessFilterType FilterType, PermissionType permissionType)
            {
                if (IsCacheEnabled(CacheSettingKey.ProcessList))
                {
                    ProcessList filteredList = new ProcessList();
                    ProcessList pl = ListCachedProcesses();

                    if (!string.IsNullOrEmpty(filter))
                    {
                        switch (FilterType)
                        {
                            case ProcessFilterType.ById:
                                // SID equality ignores case here, unlike SelectCached, which
                                // normalizes the input instead.
                                filteredList.AddRange(pl.FindAll(p => p.SID.Equals(filter, StringComparison.OrdinalIgnoreCase)));
                                break;
                            case ProcessFilterType.NameSearch:
                                // Substring match ignoring case, so "leave" finds "Annual Leave"
                                // without any % wildcards.
                                filteredList.AddRange(pl.FindAll(p => p.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) != -1));
                                break;
                            case ProcessFilterType.ByIntID:
                                // The filter is parsed with int.Parse for each process, and a
                                // non-numeric filter throws FormatException.
                                filteredList.AddRange(pl.FindAll(p => p.ID.Equals(int.Parse(filter))));                                
                                break;
                            case ProcessFilterType.ByCategorySid:
                                filteredList.AddRange(pl.FindAll(p => p.CategorySID.Equals(filter, StringComparison.OrdinalIgnoreCase)));
                                break;
                            case ProcessFilterType.ByCategoryName:
                                // Substring match on the category name, ignoring case.
                                filteredList.AddRange(pl.FindAll(p => p.Category.IndexOf(filter, StringComparison.OrdinalIgnoreCase) != -1));
                                break;
                            case ProcessFilterType.All:
                                filteredList.AddRange(pl);
                                break;
                            // Any filter type without its own case keeps the whole cached list.
                            default:
                                filteredList.AddRange(pl);
                                break;
                        }
                    }
                    else
                    {
                        // An empty filter uses the cached list itself. The permission loop below
                        // adds matches to a new list, so the cached list is never modified.
                        filteredList = pl;
                    }

                    ProcessList permittedLst = new ProcessList();
                    foreach (Process p in filteredList)
                    {
                        if (CheckPermissions(ObjectType.Process, p.SID, permissionType, p.PublishStatus) || CheckPermissions(ObjectType.Process, p.CategorySID, permissionType, p.PublishStatus))
                        {
                            permittedLst.Add(p);
                        }
                    }
                    return permittedLst;
                }
                else
                {
                    // Passes true for includeMetaData, so the database path overlays the Display
                    // metadata as the cache path does.
                    return this.List(filter, FilterType, permissionType, true);
                }
            }

            /// <summary>
            /// Reads every non-deleted process joined to its category straight from PROCESS,
            /// without the view and without permission checks; ListCachedProcesses uses it to fill
            /// the cache.
            /// </summary>
            internal ProcessList ListFromDB()
            {
                DataService ds = new DataService(_token);
                ProcessList result = new ProcessList();
                // Columns are aliased with a PROCESS_ prefix to match the names
                // GetProcessFromTable reads. REPLACE collapses the double space left between the
                // name parts. A process with no PROCESS_CATEGORY row is left out by the inner
                // join.
                string query = @"SELECT     
                            PROCESS.PROCESS_GUID, 
                            PROCESS.PROCESS_ID, 
                            PROCESS.PROCESS_NAME, PROCESS.PUBLISH_STATUS,
                      PROCESS.DESCRIPTION, PROCESS.OBJECTIVE, PROCESS.VERSION, PROCESS.CREATED_DATE AS PROCESS_CREATED_DATE,
                      PROCESS.CREATED_BY AS PROCESS_CREATED_BY, PROCESS.MODIFIED_DATE AS PROCESS_MODIFIED_DATE,
                      PROCESS.MODIFIED_BY AS PROCESS_MODIFIED_BY, PROCESS.DELETED_DATE AS PROCESS_DELETED_DATE,
                      PROCESS.DELETED_BY AS PROCESS_DELETED_BY, PROCESS_CATEGORY.CATEGORY_GUID, PROCESS.STYLE_TEMPLATE,
                      CATEGORY.CATEGORY_NAME, PROCESS.COMPLETE_TIME, PROCESS.COMPLETE_INTERVAL, PROCESS.TEMPLATE,
                      PROCESS.SYSTEM_PROCESS, PROCESS.SETTINGS,
                      (SELECT REPLACE(FIRST_NAME {{+}} ' ' {{+}} SUBSTRING(ISNULL(MIDDLE_NAME,''),0,1) {{+}} ' ' {{+}} LAST_NAME,'  ',' ')
                            FROM CONTACT WHERE CONTACT_GUID = PROCESS.CREATED_BY)
                            AS CREATED_BY_NAME,
                       (SELECT REPLACE(FIRST_NAME {{+}} ' ' {{+}} SUBSTRING(ISNULL(MIDDLE_NAME,''),0,1) {{+}} ' ' {{+}} LAST_NAME,'  ',' ')
                            FROM CONTACT WHERE CONTACT_GUID = PROCESS.MODIFIED_BY)
                            AS MODIFIED_BY_NAME

                    FROM         PROCESS INNER JOIN
                                          PROCESS_CATEGORY ON PROCESS.PROCESS_GUID = PROCESS_CATEGORY.PROCESS_GUID INNER JOIN
                                          CATEGORY ON PROCESS_CATEGORY.CATEGORY_GUID = CATEGORY.CATEGORY_GUID
                        WHERE     (PROCESS.DELETED_DATE IS NULL)";

                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(query).Rows)
                    {
                        Process p = GetProcessFromTable(r);
                        result.Add(p);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, query);
                }
                return result;
                
            }

            /// <summary>
            /// Rewrites each filter's field from the Process field name to its database column and
            /// type. It edits the given filters in place and returns the same list.
            /// </summary>
            public List<Filter> MapDBFilters(List<Filter> filterList)
            {
                // Callers list every process with no filters (null).
                filterList?.ForEach(delegate(Filter f)
                {
                    // Filters with no mapping for the Process object keep their original field and
                    // data type.
                    FieldMapping map = FieldMapper.GetMatch("Process", f.Field);
                    if (map != null)
                    {
                        f.Field = map.ColumnName;
                        f.Data.Type = map.ValType;

                        // Bit-typed fields compare with "bitand", so a filter on a flag tests a
                        // bit instead of matching the whole value.
                        if (f.Data.Type == "bit")
                        {
                            f.Data.Comparison = "bitand";
                        }

                    }
                });

                return filterList;
            }

            /// <summary>
            /// Applies the filters to the cached list through a dynamic LINQ string when the cache
            /// is on, or through SQL when it is off. The cached path returns a lazy sequence, the
            /// database path a filled ProcessList.
            /// </summary>
            public IEnumerable<Process> FilteredCacheList(List<Filter> filterList, PermissionType permissionType, bool includeMetaData)
            {

                if (IsCacheEnabled(CacheSettingKey.ProcessList))
                {
                    IEnumerable<Process> l = null;
                    ProcessList cacheList = ListCachedProcesses();

                    // An empty query string from GetLinqQuery means no filtering, so the whole
                    // cached list passes on to the permission check.
                    string filterQuery = FilterService.GetLinqQuery(filterList);
                    if (!string.IsNullOrEmpty(filterQuery))
                    {
                        // System.Linq.Dynamic.Core parses the filter text into a Where over
                        // Process properties, so the filter field names must match Process
                        // property names.
                        l = cacheList.AsQueryable().Where(filterQuery);
                    }
                    else
                    {
                        l = cacheList;
                    }

                    // Permissions are fetched once here and passed to every check, so the check
                    // makes no further lookups per process.
                    UserPermissionList permissions = GetUserPermissionsList();

                    // The Where is deferred: the permission checks run only when the caller
                    // enumerates, and they run again on each enumeration.
                    return l.Where(p => CheckPermissions(ObjectType.Process, p.CategorySID, permissionType, p.PublishStatus, permissions) || CheckPermissions(ObjectType.Process, p.SID, permissionType, p.PublishStatus, permissions));
                }
                else
                {
                    return this.FilteredDBList(filterList, permissionType, includeMetaData);
                }
            }

            /// <summary>
            /// Appends the mapped filters to the base query through FilterService.SetQuery, which
            /// may change both the query text and the parameters on ds.
            /// </summary>
            public ProcessList FilteredDBList(List<Filter> filterList, PermissionType permissionType, bool includeMetaData)
            {
                DataService ds = new DataService(_token);
                ProcessList result = new ProcessList();
                string query = "SELECT * FROM VW_PROCESS WHERE PROCESS_DELETED_DATE IS NULL";               
                // Both query and ds are passed by ref, and the filters are first mapped to column
                // names by MapDBFilters.
                FilterService.SetQuery(ref query, ref ds, MapDBFilters(filterList));

                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(query).Rows)
                    {
                        Process p = GetProcessFromTable(r);

                        if (CheckPermissions(ObjectType.Process, p.SID, permissionType, p.PublishStatus) || CheckPermissions(ObjectType.Process, p.CategorySID, permissionType, p.PublishStatus))
                        {
                            result.Add(p);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogError(e, query);
                }

                return result;

            }


            /// <summary>
            /// Builds the query from one filter type, optionally overlays Display metadata, and
            /// keeps a process only when the permission check passes on it or on its category.
            /// Query errors are logged and yield an empty or partial list.
            /// </summary>
            public ProcessList List(string filter, ProcessFilterType FilterType, PermissionType permissionType, bool includeMetaData)
            {
                DataService ds = new DataService(_token);
                ProcessList result = new ProcessList();
                string query = "SELECT * FROM VW_PROCESS WHERE PROCESS_DELETED_DATE IS NULL";

                // A null or empty filter skips the switch, so every filter type lists all
                // non-deleted processes.
                if (filter != null && filter != string.Empty)
                {
                    switch (FilterType)
                    {
                        // All adds no condition.
                        case ProcessFilterType.All:
                            break;
                        case ProcessFilterType.ById:
                            query += " AND PROCESS_GUID = @filter";
                            ds.Provider.AddParameter("@filter", DbType.Guid, filter);
                            break;
                        case ProcessFilterType.NameSearch:
                            query += " AND LOWER(PROCESS_NAME) like LOWER(@filter)";
                            // Wraps the filter in % on both sides. Example: "leave" becomes
                            // "%leave%", a case-insensitive substring match.
                            ds.Provider.AddParameter("@filter", DbType.String, "%" + filter + "%");
                            break;
                        case ProcessFilterType.ByIntID:
                            query += " AND PROCESS_ID = @filter";
                            // int.Parse runs before the try block, so a non-numeric filter throws
                            // FormatException to the caller instead of being logged.
                            ds.Provider.AddParameter("@filter", DbType.Int32, int.Parse(filter));
                            break;
                        case ProcessFilterType.ByCategorySid:
                            query += " AND CATEGORY_GUID = @filter";
                            ds.Provider.AddParameter("@filter", DbType.Guid, filter);
                            break;
                        case ProcessFilterType.ByCategoryName:
                            query += " AND LOWER(CATEGORY_NAME) like LOWER(@filter)";
                            ds.Provider.AddParameter("@filter", DbType.String, "%" + filter + "%");
                            break;
                        case ProcessFilterType.ByDataObjectType:
                            query += " AND DATA_OBJECT_TYPE_GUID = @filter";
                            ds.Provider.AddParameter("@filter", DbType.Guid, filter);
                            break;

                    }
                }

                try
                {
                    DataTable schema = ds.Provider.DataTable(query);
                    // Starts empty so that the Find below always has a list, even when metadata is
                    // not loaded.
                    MetaDataValueList processDisplaySettings = new MetaDataValueList();
                    if (includeMetaData)
                    {
                        processDisplaySettings = this.GetProcessDisplaySettings();
                    }
                    foreach (DataRow r in schema.Rows)
                    {
                        Process p = GetProcessFromTable(r);
                        if (includeMetaData)
                        {
                            MetaDataValue display = processDisplaySettings.Find(mv => mv.OwnerSid.Equals(p.SID, StringComparison.InvariantCultureIgnoreCase));
                            if (display != null)
                            {
                                p.Display = display.Value.ToString();
                            }
                        }
                        // The process SID is tried first, then its category; either one grants
                        // access.
                        if (CheckPermissions(ObjectType.Process, p.SID, permissionType, p.PublishStatus) || CheckPermissions(ObjectType.Process, p.CategorySID, permissionType, p.PublishStatus))
                        {
                            result.Add(p);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogError(e, query);
                }

                return result;
            }

            /// <summary>
            /// Loads the stored Display values of every process in one bulk call; the callers match
            /// them to processes by OwnerSid.
            /// </summary>
            private MetaDataValueList GetProcessDisplaySettings()
            {
                return this.LoadBulkMetaData(typeof(Process), typeof(Process).GetProperty("Display"));
            }

            /// <summary>
            /// With an empty filter it behaves like a permission-filtered list for the token. With
            /// a filter it instead matches each process against the permissions that
            /// ListGroupPermissions returns for that filter.
            /// </summary>
            public ProcessList ListByUserDefaultGroup(string filter, string contact_guid, PermissionType permissionType)
            {
                DataService ds = new DataService(_token);
                Role.RoleService roleService = new Role.RoleService(_token);
                UserPermissionList permList = roleService.ListGroupPermissions(filter);

                ProcessList outputList = new ProcessList();
                string query = "SELECT * FROM VW_PROCESS WHERE PROCESS_DELETED_DATE IS NULL";

                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(query).Rows)
                    {
                        Process p = GetProcessFromTable(r);

                        // A null or whitespace filter falls back to the token's own checks on the
                        // process or its category.
                        if (filter == null || filter.Trim().Length == 0)
                        {
                            if (CheckPermissions(ObjectType.Process, p.SID, permissionType, p.PublishStatus) || CheckPermissions(ObjectType.Process, p.CategorySID, permissionType, p.PublishStatus))
                            {
                                outputList.Add(p);
                            }
                        }
                        else if (permList.Exists(z =>
                            {
                                // A permission applies when it is for Process objects, its owner
                                // is this process, empty or "System", and its mode is this publish
                                // status or Any.
                                if ((z.ObjectType == ObjectType.Process
                                     && (z.OwnerSID == p.SID || z.OwnerSID == "" || z.OwnerSID == "System")
                                     && (z.Mode == p.PublishStatus || z.Mode == Obvetro.Workflow.AppService.PublishStatus.Any)))
                                    return ((z.Permissions & (int)permissionType) != 0);
                                else
                                    return false;
                            }))
                        {
                            outputList.Add(p);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogError(e, query);
                }

                return outputList;
            }

            /// <summary>
            /// Returns the most-popular statistics from cache. On a miss it first refreshes
            /// MOST_POPULAR_REQUESTS over the configured window, then reads the current rows, sorts
            /// them by value descending and caches them.
            /// </summary>
            public ProcessStatList ListProcessStats()
            {
                ProcessStatList result = null;

                object cachedObject = GetCachedObject(CacheSettingKey.ProcessStatistics);

                if (cachedObject == null)
                {
                    DataService ds = new DataService(_token);
                    ds.Provider.MaxResult = 1;

                    // STATE = 0 selects only the current snapshot; RefreshMostPopular moves older
                    // rows to state 1 before inserting new ones.
                    string proc = "SELECT DISTINCT PROCESS_GUID, PROCESS_NAME, INSTANCE_COUNT, CREATED_DATE,PUBLISH_STATUS FROM MOST_POPULAR_REQUESTS WHERE STATE = 0 AND PUBLISH_STATUS = 'Production'";
                    result = new ProcessStatList();
                    
                    int view_days;
                    // MostPopularViewDays sets the window; a missing or non-numeric setting falls
                    // back to 30 days, giving a window from 30 days ago to now.
                    if (!(int.TryParse(System.Web.Configuration.WebConfigurationManager.AppSettings["MostPopularViewDays"], out view_days)))
                    {
                        view_days = 30;
                    }                    
                    // The refresh decides for itself whether to run, so calling it on every cache
                    // miss is limited by its 30-minute check.
                    RefreshMostPopular(DateTime.UtcNow.AddDays(-view_days), DateTime.UtcNow);


                    try
                    {
                        ds.Provider.MaxResult = 0;
                        DataTable r = ds.Provider.DataTable(proc);

                        if (r.Rows.Count > 0)
                        {

                            foreach (DataRow re in r.Rows)
                            {
                                ProcessStatistic ps = GetProcessStatFromTable(re);

                                result.Add(ps);
                            }

                            // Sorts by Value descending, so the highest request count comes first;
                            // RefreshMostPopularFiltPerm relies on this order when it takes the
                            // top entries.
                            DynamicComparer<ProcessStatistic> comparer = new DynamicComparer<ProcessStatistic>("Value DESC");
                            result.Sort(comparer.Compare);

                            // Only a non-empty result is cached, so an empty table leads to a new
                            // query on the next call.
                            SetCachedObject(CacheSettingKey.ProcessStatistics, result, result.Count);
                        }

                    }
                    catch (Exception e)
                    {
                        LogError(e, proc);
                    }
                }
                else
                {
                    result = (ProcessStatList)cachedObject;
                }

                return result;
            }

            /// <summary>
            /// Returns the permission-filtered most-popular list from cache, calling
            /// RefreshMostPopularFiltPerm once on a miss and reading the cache again.
            /// </summary>
            public ProcessStatList ListMostPopularFiltPerm()
            {

                ProcessStatList psf = new ProcessStatList();

                object cachedObject = GetCachedObject(CacheSettingKey.MostPopularRequests);

                if (cachedObject == null)
                {
                    RefreshMostPopularFiltPerm();
                    cachedObject = GetCachedObject(CacheSettingKey.MostPopularRequests);
                }

                return (ProcessStatList)cachedObject; 
            }

            public void RefreshMostPopularFiltPerm()
            {

                int max_rows;
                // MostPopularMaxCount caps the list; a missing or non-numeric setting falls back
                // to 10.
                if (!(int.TryParse(System.Web.Configuration.WebConfigurationManager.AppSettings["MostPopularMaxCount"], out max_rows)))
                {
                    max_rows = 10;
                }

                ProcessStatList psl = ListProcessStats();
                ProcessStatList psf = new ProcessStatList();
                ProcessList plist = new ProcessList();

                // filter by user permissons
                plist = FilterCachedProcesses(null, ProcessFilterType.All, PermissionType.Run);

                // take those that match with permission
                var psfS = psl.FindAll(pst =>
                    plist.Exists(pp =>
                        pp.SID == pst.ProcessSID && 
                        pp.PublishStatus == PublishStatus.Production 
                        && pp.Display.Equals("Yes")
                        ));

                // Walks the statistics in descending order, adding each process SID once until
                // max_rows entries exist. Example with max 2: counts A 9, B 7, A 5, C 3 give A
                // then B, and the loop stops at C.
                foreach (var psfE in psfS)
                {
                    //populate most popular cache
                    if (psf.Count < max_rows && !psf.Exists(pf => pf.ProcessSID.Equals(psfE.ProcessSID)))
                    {
                        psf.Add(psfE);
                    }
                    else if (psf.Count == max_rows)
                    {
                        break;
                    }
                }

                // TrimExcess releases unused capacity before the list is stored under
                // MostPopularRequests.
                psf.TrimExcess();
                SetCachedObject(CacheSettingKey.MostPopularRequests, psf);
            }


            /// <summary>
            /// Lists every non-deleted process in one category with no permission check.
            /// </summary>
            public ProcessList ListByCategory(string category_sid)
            {
                DataService ds = new DataService(_token);
                ProcessList result = new ProcessList();
                ds.Provider.AddParameter("@category_guid", System.Data.DbType.Guid, category_sid);
                string query = "SELECT * FROM VW_PROCESS WHERE CATEGORY_GUID = @category_guid AND PROCESS_DELETED_DATE IS NULL";

                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(query).Rows)
                    {
                        Process p = GetProcessFromTable(r);
                        result.Add(p);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, query);
                }
                return result;
            }

            /// <summary>
            /// Walks up the category tree from the process's category, appending each name followed
            /// by "##". Example: leaf "Test" under "eFiling" under "Management" gives
            /// "Test##eFiling##Management##".
            /// </summary>
            public string CategoryBranch(Process process)
            {
                DataService ds = new DataService(_token);
                // Keeps the single parameter alive across the repeated queries, so only its value
                // changes in each pass of the loop.
                ds.Provider.DisposeParameters = false;
                // Added with a null value; the loop sets the real GUID before each query runs.
                ds.Provider.AddParameter("@category_guid", System.Data.DbType.Guid, null);
                string query_stem = "SELECT CATEGORY_GUID,CATEGORY_NAME FROM CATEGORY WHERE CATEGORY_GUID = \n" +
                                    "(SELECT PARENT_GUID FROM CATEGORY WHERE CATEGORY_GUID = @category_guid)";


                string categoryBranch = "";
                string currentName = process.Category;
                string currentGuid = process.CategorySID;

                // Ends when the parent lookup does not return exactly one row, as at a root
                // category; a process with no category SID returns an empty string.
                while (currentGuid != null)
                {
                    categoryBranch += currentName + "##";

                    ((IDataParameter)ds.Provider.Parameters[0]).Value = currentGuid;

                    DataTable schema = ds.Provider.DataTable(query_stem);

                    //exit branch
                    currentGuid = null;
                    if (schema.Rows.Count == 1)
                    {
                        // The parent found becomes the next category to name and to look up.
                        currentGuid = ParseGuid(schema.Rows[0]["CATEGORY_GUID"]);
                        currentName = schema.Rows[0]["CATEGORY_NAME"].ToString();
                    }
                }
                return categoryBranch;
            }

            /// <summary>
            /// Rebuilds the request counts for a date range at most every 30 minutes, using the
            /// ProcessStatistics cache dependency as a shared timestamp.
            /// </summary>
            public void RefreshMostPopular(DateTime start, DateTime end)
            {
                DataService ds = new DataService(_token);
                string seconds = GetCacheDependency(CacheSettingKey.ProcessStatistics);
                DateTime dependencyTime = DateTime.MinValue;
                // The dependency holds DateTime ticks as text. A value that fails to parse leaves
                // secInt at 0, which is DateTime.MinValue, so the refresh runs.
                if (!string.IsNullOrEmpty(seconds))
                {
                    Int64 secInt = 0;
                    Int64.TryParse(seconds, out secInt);
                    dependencyTime = new DateTime(secInt);
                }
                // Runs only when the last stamp is older than 30 minutes. Example: a stamp from 10
                // minutes ago skips the refresh; one from 40 minutes ago runs it.
                if (dependencyTime < DateTime.UtcNow.AddMinutes(-30))
                {
                    // Stamps the dependency before the slow work, so callers arriving during the
                    // refresh see a fresh time and skip it.
                    UpdateDependency(CacheSettingKey.ProcessStatistics, DateTime.UtcNow.Ticks.ToString(), true);

                    ds.Provider.MaxResult = 0;
                    ds.Provider.AddParameter("@updDate", System.Data.DbType.DateTime, System.DateTime.UtcNow);

                    // Moves the current snapshot to state 1 with the update time, so only the rows
                    // inserted next carry state 0.
                    string query = "UPDATE MOST_POPULAR_REQUESTS\n" +
                                    "SET STATE = 1, CREATED_DATE = @updDate WHERE STATE = 0";

                    try
                    {
                        ds.Provider.GetSingleItem(query);
                    }
                    catch (Exception e)
                    {
                        LogError(e, query);
                    }

                    // Counts instances per process whose publish status matches the process's
                    // current status, within the range, and inserts one state-0 row per process
                    // under one new GUID and the system user.
                    query = @"INSERT INTO MOST_POPULAR_REQUESTS
                            SELECT @guid AS MOST_POPULAR_GUID,
                            INSTANCE.PROCESS_GUID,
                            PROCESS.PROCESS_NAME,
                            INSTANCE.PUBLISH_STATUS,
                            COUNT(*) AS NUM_REQUESTS,
                            0 AS STATE,
                            @created_date AS CREATED_DATE,
                             @user_guid AS CREATED_BY
                            FROM INSTANCE INNER JOIN PROCESS 
                            ON INSTANCE.PROCESS_GUID = PROCESS.PROCESS_GUID
                            WHERE INSTANCE.PUBLISH_STATUS = PROCESS.PUBLISH_STATUS
                            AND INSTANCE.START_DATE > @START_DATE_RNG
                            AND INSTANCE.START_DATE < @END_DATE_RNG
                            GROUP BY INSTANCE.PROCESS_GUID, INSTANCE.PUBLISH_STATUS, PROCESS.PROCESS_NAME
                            ORDER BY NUM_REQUESTS DESC";

                    // The range limits are strict on both sides, so an instance starting exactly
                    // at start or end is not counted.
                    ds.Provider.AddParameter("@start_date_rng", DbType.DateTime, start);
                    ds.Provider.AddParameter("@end_date_rng", DbType.DateTime, end);
                    ds.Provider.AddParameter("@guid", System.Data.DbType.Guid, System.Guid.NewGuid().ToString());
                    ds.Provider.AddParameter("@created_date", System.Data.DbType.DateTime, System.DateTime.UtcNow);
                    // CREATED_BY is the system token's user for the data instance, not the
                    // caller's user.
                    ds.Provider.AddParameter("@user_guid", System.Data.DbType.Guid, Token.SecurityService.SystemToken(_token.DataID).UserID);

                    try
                    {
                        ds.Provider.ExecuteNonQuery(query);
                    }
                    catch (Exception e)
                    {
                        LogError(e, query);
                    }

                    // Stamps the dependency again after the insert, so the 30-minute window counts
                    // from the end of the refresh.
                    UpdateDependency(CacheSettingKey.ProcessStatistics, DateTime.UtcNow.Ticks.ToString(), true);

                }
            }

            /// <summary>
            /// Inserts with the Start and End tasks and without metadata.
            /// </summary>
            public Process Insert(Process process)
            {
                return this.Insert(process, false, false);
            }

            public Process InsertWithMetaData(Process process)
            {
                return this.Insert(process, true, false);
            }

            /// <summary>
            /// Inserts the PROCESS row and its PROCESS_CATEGORY link, optionally saves metadata,
            /// and unless processOnly is set adds the Start and End system tasks. It then logs
            /// history and bumps the cache dependencies, returning the same object.
            /// </summary>
            public Process Insert(Process process, bool saveSystemMetaData, bool processOnly)
            {
                // Gives the process this service's token before any further calls are made with
                // it.
                process._token = this._token;
                // Non-Production processes are always allowed; a Production process needs
                // CanAddProcess on the data instance, otherwise the capacity exception below is
                // thrown.
                if (process.PublishStatus != Obvetro.Workflow.AppService.PublishStatus.Production || _token.GetDataInstance().CanAddProcess())
                {
                    DataService ds = new DataService(_token);

                    string query = "INSERT INTO PROCESS\n" +
                            "(PROCESS_GUID, PROCESS_ID, PROCESS_NAME, DESCRIPTION, OBJECTIVE, VERSION, PUBLISH_STATUS, CREATED_DATE, CREATED_BY,\n" +
                             "STYLE_TEMPLATE,COMPLETE_TIME, COMPLETE_INTERVAL, TEMPLATE, SYSTEM_PROCESS, SETTINGS)\n" +
                            "VALUES\n" +
                            "(@p_guid,@processid,@p_name,@p_desc,@objective,@version,@pubstatus,@created_date,@created_by,@style_template, @completetime, @completeinterval, @template, @system_process, @settings)";

                    ds.Provider.AddParameter("@p_guid", System.Data.DbType.Guid, process.SID);
                    ds.Provider.AddParameter("@processid", System.Data.DbType.Int32, process.ID);
                    ds.Provider.AddParameter("@p_name", System.Data.DbType.String, process.Name);
                    ds.Provider.AddParameter("@p_desc", System.Data.DbType.String, process.Description);
                    ds.Provider.AddParameter("@objective", System.Data.DbType.String, process.Objective);
                    // VERSION is sent as a string parameter even though Version is an int.
                    ds.Provider.AddParameter("@version", System.Data.DbType.String, process.Version.ToString());
                    ds.Provider.AddParameter("@pubstatus", System.Data.DbType.String, process.PublishStatus.ToString());
                    ds.Provider.AddParameter("@created_date", System.Data.DbType.DateTime, System.DateTime.UtcNow);
                    ds.Provider.AddParameter("@created_by", System.Data.DbType.Guid, _token.UserID);
                    ds.Provider.AddParameter("@style_template", System.Data.DbType.String, process.StyleTemplate);
                    ds.Provider.AddParameter("@completetime", System.Data.DbType.Int32, process.CompleteTime);
                    ds.Provider.AddParameter("@completeinterval", System.Data.DbType.String, process.CompleteInterval.ToString());
                    ds.Provider.AddParameter("@template", System.Data.DbType.Int32, Convert.ToInt32(process.IsTemplate));
                    ds.Provider.AddParameter("@system_process", System.Data.DbType.Int32, process._system_process);
                    // _settings goes out as Int16; its flags use bits up to 2048, which fits.
                    ds.Provider.AddParameter("@settings", System.Data.DbType.Int16, process._settings);

                    int rows = 0;
                    try
                    {
                        rows = ds.Provider.ExecuteNonQuery(query);
                        if (saveSystemMetaData)
                        {
                            this.SaveSystemMetaData(process);
                        }
                    }
                    catch (Exception e)
                    {
                        LogError(e, query, true);
                    }


                    // The Start and End tasks get the Initialization and Completion ranks.
                    // MakeCopy and Import look these created tasks up by rank instead of copying
                    // the originals.
                    if (!processOnly)
                    {
                        Task.TaskService ts = new Task.TaskService(_token);

                        Task t = new Task(_token);
                        t.Name = "Start Process";
                        t.ProcessID = process.SID;
                        t.TaskQueueRank = TaskQueueRank.Initialization;
                        t.TaskTypeSID = "35B989BF-BC68-487A-B1BB-D225B1EE6057";
                        ts.Insert(t);

                        t = new Task(_token);
                        t.Name = "End Process";
                        t.ProcessID = process.SID;
                        t.TaskQueueRank = TaskQueueRank.Completion;
                        t.TaskTypeSID = "35B989BF-BC68-487A-B1BB-D225B1EE6057";
                        ts.Insert(t);

                        SetProcessRoles(process.SID);
                    }

                    // The category link is written only when the PROCESS insert reported exactly
                    // one row.
                    if (rows == 1)
                    {
                        query = "INSERT INTO PROCESS_CATEGORY (PROCESS_GUID, CATEGORY_GUID, CREATED_DATE, CREATED_BY) VALUES(@pguid,@pcategory,@pcreated_date,@pcreated_by)";

                        ds.Provider.AddParameter("@pguid", System.Data.DbType.Guid, process.SID);
                        ds.Provider.AddParameter("@pcategory", System.Data.DbType.Guid, process.CategorySID);
                        ds.Provider.AddParameter("@pcreated_date", System.Data.DbType.DateTime, System.DateTime.UtcNow);
                        ds.Provider.AddParameter("@pcreated_by", System.Data.DbType.Guid, _token.UserID);

                        try
                        {
                            rows = ds.Provider.ExecuteNonQuery(query);
                        }
                        catch (Exception e)
                        {
                            LogError(e, query, true);
                        }
                    }

                    // rows now holds the category insert's count when that insert ran, otherwise
                    // the PROCESS count.
                    if (rows > 0)
                    {
                        LogHistory(_token, process, ObjectHistoryAction.Insert);
                    }

                    // Changing the dependency values marks the cached process and category lists
                    // as stale.
                    if (IsCacheEnabled(CacheSettingKey.ProcessList))
                    {
                        UpdateDependency(CacheSettingKey.ProcessList, "Insert");
                    }

                    if (IsCacheEnabled(CacheSettingKey.ProcessCategoryList))
                    {
                        UpdateDependency(CacheSettingKey.ProcessCategoryList, "Process Insert");
                    }
                }
                else
                {
                    // The message reports the data instance's ProcessCount, and the exception is
                    // logged before being thrown to the caller.
                    Exception e = new Exception("The maximum process capacity of " + _token.GetDataInstance().ProcessCount.ToString() 
                        + " has been reached.");
                    LogError(e);
                    throw e;
                }

                return process;
            }


            private void SetProcessRoles(string sid)
            {
                Role.RoleService roleService = new Role.RoleService(_token);

                GroupMember gm = new GroupMember();
                System.Collections.Generic.List<GroupMember> memlist = new System.Collections.Generic.List<GroupMember>();

                gm.ContactType = ContactType.Group;
                gm.Name = "Users";
                gm.SID = "EAB8A4C9-6903-40BC-A2EE-CF254A408D6F";

                memlist.Add(gm);
            }

            /// <summary>
            /// Updates without saving metadata.
            /// </summary>
            public Process Update(Process process)
            {
                return this.Update(process, false);
            }

            public Process UpdateWithMetaData(Process process)
            {
                return this.Update(process, true);
            }

            /// <summary>
            /// Applies a partial update built from detailSettings. The same parameters are kept so
            /// the statement can be rerun against INSTANCE_PROCESS when applyToInstances is set:
            /// a statement on PROCESS or on PROCESS_CATEGORY (the category, whose copy is
            /// INSTANCE_PROCESS.CATEGORY_GUID) becomes one on INSTANCE_PROCESS.
            /// </summary>
            public Process UpdateProcessDetail(object detailSettings, bool applyToInstances)
            {
                QueryGenerator qg = new QueryGenerator(_token, true);

                // Bitmask fields are written inline in the generated statement rather than as
                // separate parameters.
                qg.InlineBMaskUpdates = true;

                qg.CreateUpdateStatement("Process", "SID", null, detailSettings);

                // Keeps the parameters after the first run so that the rewritten statement can
                // reuse them.
                qg.Provider.DisposeParameters = false;
                qg.Provider.ExecuteNonQuery(qg.Statement);

                if (applyToInstances)
                {
                    // The two Replace calls must run in this order: PROCESS_CATEGORY is first
                    // folded into PROCESS, then every "update PROCESS" becomes "update
                    // INSTANCE_PROCESS". Reversed, "update PROCESS_CATEGORY" would become "update
                    // INSTANCE_PROCESS_CATEGORY". The match is case-sensitive.
                    qg.Provider.ExecuteNonQuery(qg.Statement.Replace("update PROCESS_CATEGORY", "update PROCESS").Replace("update PROCESS", "update INSTANCE_PROCESS"));
                }

                // LastKey is the SID the generator updated, used to reload the saved state.
                Process p = Select(qg.LastKey)[0];

                LogHistory(_token, p, ObjectHistoryAction.Update);

                if (IsCacheEnabled(CacheSettingKey.ProcessList))
                {
                    UpdateDependency(CacheSettingKey.ProcessList, "Update");
                }

                if (IsCacheEnabled(CacheSettingKey.ProcessCategoryList))
                {
                    UpdateDependency(CacheSettingKey.ProcessCategoryList, "Process Update");
                }

                this.CacheProcessInRedis(p);

                return p;
            }

            /// <summary>
            /// Unlike Insert, errors and the capacity limit are stored on process.Exception rather
            /// than thrown, so callers must inspect that property.
            /// </summary>
            public Process Update(Process process, bool saveSystemMetaData)
            {

                if (process.PublishStatus != Obvetro.Workflow.AppService.PublishStatus.Production || _token.GetDataInstance().CanAddProcess())
                {
                    DataService ds = new DataService(_token);

                    // Only these columns change: ID, VERSION and the created fields are never
                    // rewritten by an update.
                    string query = "UPDATE PROCESS SET \n" +
                            "PROCESS_NAME = @p_name,\n" +
                           "PUBLISH_STATUS = @pubstatus,\n" +
                           "DESCRIPTION = @p_desc,\n" +
                           "OBJECTIVE = @objective,\n" +
                           "STYLE_TEMPLATE = @style_template,\n" +
                           "COMPLETE_TIME = @completetime, COMPLETE_INTERVAL = @completeinterval, \n" +
                           "MODIFIED_DATE = @modified_date,\n" +
                           "MODIFIED_BY = @modified_by,\n" +
                            "TEMPLATE = @template,\n" +
                            "SYSTEM_PROCESS = @system_process,\n" +
                            "SETTINGS = @settings \n" +
                           "WHERE PROCESS_GUID = @p_guid";

                    ds.Provider.AddParameter("@p_guid", System.Data.DbType.Guid, process.SID);
                    ds.Provider.AddParameter("@p_name", System.Data.DbType.String, process.Name);
                    ds.Provider.AddParameter("@p_desc", System.Data.DbType.String, process.Description);
                    ds.Provider.AddParameter("@objective", System.Data.DbType.String, process.Objective);
                    ds.Provider.AddParameter("@pubstatus", System.Data.DbType.String, process.PublishStatus.ToString());
                    ds.Provider.AddParameter("@modified_date", System.Data.DbType.DateTime, System.DateTime.UtcNow);
                    ds.Provider.AddParameter("@modified_by", System.Data.DbType.Guid, _token.UserID);
                    ds.Provider.AddParameter("@style_template", System.Data.DbType.String, process.StyleTemplate);
                    ds.Provider.AddParameter("@completetime", System.Data.DbType.Int32, process.CompleteTime);
                    ds.Provider.AddParameter("@completeinterval", System.Data.DbType.String, process.CompleteInterval.ToString());
                    ds.Provider.AddParameter("@template", System.Data.DbType.Int32, Convert.ToInt32(process.IsTemplate));
                    ds.Provider.AddParameter("@system_process", System.Data.DbType.Int32, process._system_process);
                    ds.Provider.AddParameter("@settings", System.Data.DbType.Int16, process._settings);

                    int rows = 0;
                    try
                    {
                        rows = ds.Provider.ExecuteNonQuery(query);
                        if (saveSystemMetaData)
                        {
                            this.SaveSystemMetaData(process);
                        }

                        CacheProcessInRedis(process);
                    }
                    catch (Exception e)
                    {
                        // The query error is logged and kept on the process, and rows stays 0, so
                        // the category update and history are skipped.
                        LogError(e, query);
                        process.Exception = e;
                    }

                    // The category link is updated only when exactly one PROCESS row changed.
                    if (rows == 1)
                    {

                        query = "UPDATE PROCESS_CATEGORY SET " +
                        " CATEGORY_GUID = @pcategory, MODIFIED_DATE = @pmodified_date, MODIFIED_BY = @pmodified_by WHERE PROCESS_GUID = @pguid";

                        ds.Provider.AddParameter("@pguid", System.Data.DbType.Guid, process.SID);
                        ds.Provider.AddParameter("@pcategory", System.Data.DbType.Guid, process.CategorySID);
                        ds.Provider.AddParameter("@pmodified_date", System.Data.DbType.DateTime, System.DateTime.UtcNow);
                        ds.Provider.AddParameter("@pmodified_by", System.Data.DbType.Guid, _token.UserID);

                        try
                        {
                            rows = ds.Provider.ExecuteNonQuery(query);
                        }
                        catch (Exception e)
                        {
                            LogError(e, query);
                            process.Exception = e;
                        }
                    }

                    if (rows > 0)
                    {
                        LogHistory(_token, process, ObjectHistoryAction.Update);
                    }
                }
                else
                {
                    // The capacity error is kept on process.Exception; the cache dependencies
                    // below are still bumped even though nothing was written.
                    Exception e = new Exception("The maximum process capacity of " + _token.GetDataInstance().ProcessCount.ToString()
                        + " has been reached.");
                    LogError(e);
                    process.Exception = e;
                }

                if (IsCacheEnabled(CacheSettingKey.ProcessList))
                {
                    UpdateDependency(CacheSettingKey.ProcessList, "Update");
                }

                if (IsCacheEnabled(CacheSettingKey.ProcessCategoryList))
                {
                    UpdateDependency(CacheSettingKey.ProcessCategoryList, "Process Update");
                }
                return process;

            }

            /// <summary>
            /// Soft-deletes a process: removes its tasks, stamps DELETED_DATE and DELETED_BY on its
            /// role links, roles, category link and row, clears the related caches and soft-deletes
            /// its attachments. It returns the row count of the last statement that succeeded.
            /// </summary>
            public object Delete(Process process)
            {
                string pid = process.SID;
                Task.TaskService ts = new Task.TaskService(_token);
                TaskList tl = ts.List(process.SID);

                foreach (Task t in tl)
                {
                    // Tasks are removed first, through TaskService, with both flags false.
                    ts.Delete(t, false, false);
                }

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@deleted_date", System.Data.DbType.DateTime, System.DateTime.UtcNow);
                ds.Provider.AddParameter("@deleted_by", System.Data.DbType.Guid, _token.UserID);
                ds.Provider.AddParameter("@process_guid", System.Data.DbType.Guid, pid);
                // The three parameters are reused by all four statements, so they must not be
                // disposed after the first run.
                ds.Provider.DisposeParameters = false;

                string set = " SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by ";
                string where = " WHERE PROCESS_GUID = @process_guid AND DELETED_DATE IS NULL";

                // Each statement only touches rows not yet deleted, so running Delete twice
                // changes nothing on the second pass.
                string[] queries = new string[]{
                "UPDATE ROLE_XREF " + set + "WHERE SCOPE_GUID = @process_guid AND SCOPE_OBJECT = 'Process' AND DELETED_DATE IS NULL ",
                "UPDATE ROLE " + set + " WHERE OWNER_GUID = @process_guid AND DELETED_DATE IS NULL ",
                "UPDATE PROCESS_CATEGORY " + set + where,
                "UPDATE PROCESS " + set + where};

                object result = null;
                foreach (string sql in queries)
                {
                    try
                    {
                        // Each statement has its own try block, so one failure is logged and the
                        // rest still run; result keeps the last successful count.
                        result = ds.Provider.ExecuteNonQuery(sql);
                    }
                    catch (Exception e)
                    {
                        LogError(e, sql);
                    }
                }

                LogHistory(_token, process, ObjectHistoryAction.Delete);

                ObjectHistoryService ohs = new ObjectHistoryService(_token);
                // Also removes the process from the recent user activity records.
                ohs.DeleteRecentUserActivityRecord(process.SID);

                if (IsCacheEnabled(CacheSettingKey.ProcessList))
                {
                    UpdateDependency(CacheSettingKey.ProcessList, "Delete");
                }

                if (IsCacheEnabled(CacheSettingKey.ProcessCategoryList))
                {
                    UpdateDependency(CacheSettingKey.ProcessCategoryList, "Process Delete");
                }

                if (IsCacheEnabled(CacheSettingKey.ParentTasks))
                {
                    // Clears the ParentTasks cache entry stored under this process SID.
                    SetCachedObject(CacheSettingKey.ParentTasks, null, process.SID);
                }

                // Clears both search caches that can list the process.
                SetCachedObject(CacheSettingKey.Search, null, 0, "vw_search_process_admin");
                SetCachedObject(CacheSettingKey.Search, null, 0, "process");

                //delete any process attachments in the gridfs...
                try
                {
                    System.Collections.Generic.IEnumerable<string> attachmentsLinks = null;
                    System.Collections.Generic.IEnumerable<string> attachmentGuids = null;
                    // attachmentGuids stays null when the process has no attachments, which skips
                    // the loop.
                    this.GetProcessAttachmentInfo(process.SID, out attachmentGuids, out attachmentsLinks);

                    if (attachmentGuids != null)
                    {
                        foreach (string att in attachmentGuids)
                        {
                            // Opens a Files store with the mongo_connection setting and the
                            // token's data ID for each attachment, then soft-deletes it by GUID.
                            Files.Files gfs = new Files.Files(System.Configuration.ConfigurationManager.AppSettings["mongo_connection"], this._token.DataID);
                            gfs.SoftDelete(att);
                        }
                    }
                }
                catch (Exception eGridFSDelete)
                {
                    this.LogError(eGridFSDelete, "error soft deleting process attachments");
                    // An attachment error is logged and kept on process.Exception; the database
                    // deletes above have already run.
                    process.Exception = eGridFSDelete;
                }


                return result;
            }

            /// <summary>
            /// Stamps only MODIFIED_DATE and MODIFIED_BY, then bumps the list caches so readers
            /// reload the new values.
            /// </summary>
            public void MarkProcessUpdated(string process_sid)
            {
                DataService ds = new DataService(_token);

                string query = "UPDATE PROCESS SET \n" +
                            "MODIFIED_DATE = @modified_date,\n" +
                           "MODIFIED_BY = @modified_by\n" +
                            "WHERE PROCESS_GUID = @p_guid";

                ds.Provider.AddParameter("@p_guid", System.Data.DbType.Guid, process_sid);
                ds.Provider.AddParameter("@modified_date", System.Data.DbType.DateTime, System.DateTime.UtcNow);
                ds.Provider.AddParameter("@modified_by", System.Data.DbType.Guid, _token.UserID);

                try
                {
                    ds.Provider.ExecuteNonQuery(query);
                }
                catch (Exception e)
                {
                    LogError(e, query);
                }

                if (IsCacheEnabled(CacheSettingKey.ProcessList))
                {
                    UpdateDependency(CacheSettingKey.ProcessList, "Update");
                }

                if (IsCacheEnabled(CacheSettingKey.ProcessCategoryList))
                {
                    UpdateDependency(CacheSettingKey.ProcessCategoryList, "Process Update");
                }
            }

            /// <summary>
            /// A copy gets new local IDs, "Copy of" and version 1.
            /// </summary>
            public Process MakeCopy(Process process)
            {
                return MakeCopy(process, true);
            }

            /// <summary>
            /// A version keeps local IDs, gets "Version of" and the old version plus one.
            /// </summary>
            public Process MakeVersion(Process process)
            {
                return MakeCopy(process, false);
            }

            /// <summary>
            /// Copies a stored process with its roles, tasks, attributes, mappings, recipients,
            /// conditions, transitions and flow. Every reference to an original SID is rewritten
            /// through index-aligned lists of old and new SIDs.
            /// </summary>
            public Process MakeCopy(Process process, bool createNewLocalIds)
            {
                // createNewLocalIds is passed to every GetCopyForInsert, so a version (false)
                // keeps the local IDs a copy (true) would replace.
                Process copy = (Process)process.GetCopyForInsert(createNewLocalIds);

                if (createNewLocalIds)
                {
                    copy.Name = "Copy of " + process.Name;
                    copy.Version = 1;
                }
                else
                {
                    copy.Name = "Version of " + process.Name;
                    copy.Version = process.Version + 1;
                }

                // The copy always starts in Development, whatever status the source had.
                copy.PublishStatus = Obvetro.Workflow.AppService.PublishStatus.Development;
                copy._token = _token;
                // Insert also creates the Start and End tasks; reloading by the new SID picks up
                // the database values.
                string id = Insert(copy).SID;
                copy = Select(id)[0];

                TaskFlowService tfs = new TaskFlowService(_token);
                Task.TaskService ts = new Task.TaskService(_token);
                Role.RoleService roleService = new Role.RoleService(_token);
                TaskAttributeService tas = new TaskAttributeService(_token);
                TaskMappingService tms = new TaskMappingService(_token);
                ConditionService cs = new ConditionService(_token);
                RecipientService rs = new RecipientService(_token);
                TransitionService tss = new TransitionService(_token);
                Attachment.AttachmentService attSvc = new Attachment.AttachmentService(_token);

                // As used here, pCopyRef holds original task SIDs and pKeyRef the matching new
                // task SIDs at the same index. The same holds for roleKeyRef/roleCopyRef and
                // taKeyRef/taCopyRef, while mCopyRef holds original mapping SIDs and mKeyRef the
                // new ones.
                ArrayList pKeyRef = new ArrayList();
                ArrayList pCopyRef = new ArrayList();
                ArrayList taKeyRef = new ArrayList();
                ArrayList taCopyRef = new ArrayList();

                // Lists roles visible to the process, including ones owned elsewhere; only those
                // owned by the process are duplicated below.
                List<Role> roles = roleService.ListObjectRoles(process.SID, ObjectType.Process, process.CategorySID, string.Empty);
                RoleList roleCopies = new RoleList();

                TaskList tCopyServerData = ts.ListDetail(process.SID, string.Empty);
                TaskList tCopyResults = ts.List(id);

                TaskAttributeList mAttr = new TaskAttributeList();
                TaskMappingList mappr = new TaskMappingList();
                ArrayList mKeyRef = new ArrayList(), mCopyRef = new ArrayList();
                ConditionList eventUpdateTasks = new ConditionList();
                List<GroupMember> recipientCopies = new List<GroupMember>();
                ConditionList recipientConditionCopies = new ConditionList();
                // Read before any writes, so it still holds the original task and transition ids
                // that the flow loop rewrites.
                mxGraphModel originalGraphModel = tfs.GetGraphModel(process.SID);
                ArrayList roleKeyRef = new ArrayList();
                ArrayList roleCopyRef = new ArrayList();
                // conditionRemap maps old condition SIDs to new ones for MatchGuid links;
                // transitionRemap maps an old transition id, held in a condition's Field, to the
                // new condition SID.
                Hashtable conditionRemap = new Hashtable();
                Hashtable transitionRemap = new Hashtable();

                foreach (Role r in roles)
                {
                    List<GroupMember> existingRoleMembers = roleService.MemberList(r.SID, ObjectType.Process, process.SID);
                    //if role is owned by the process...
                    if (r.OwnerSID == process.SID)
                    {
                        // An owned role is duplicated with its members and permissions, and the
                        // old/new pair is recorded for the role id and recipient remapping below.
                        Role roleCopy = (Role)r.GetCopyForInsert(createNewLocalIds);
                        roleCopy.OwnerSID = id;
                        roleService.Insert(roleCopy);

                        roleService.AddMembers(existingRoleMembers, roleCopy.SID, ObjectType.Process, id);
                        roleKeyRef.Add(r.SID);
                        roleCopyRef.Add(roleCopy.SID);

                        // copy permissions
                        foreach (UserPermission up in r.Permissions)
                        {
                            // Each permission gets its own copy pointing at the new role.
                            UserPermission upCopy = (UserPermission)up.GetCopyForInsert();
                            upCopy.RoleSID = roleCopy.SID;
                            roleService.InsertPermission(upCopy);
                        }
                    }
                    else
                    {
                        // add specified members into copies of referenced roles
                        if (existingRoleMembers.Exists(m => m.Removable))
                        {
                            // A role owned elsewhere is not copied; only its removable members are
                            // added to it again, scoped to the new process.
                            roleService.AddMembers(
                                existingRoleMembers.FindAll(m => m.Removable), 
                                r.SID, ObjectType.Process, id);
                        }
                    }
                }

                foreach (Task t in tCopyServerData)
                {
                    string copy_tsid = null;

                    // Only user-ranked tasks are copied; the Start and End tasks already exist
                    // from Insert.
                    if (t.TaskQueueRank == TaskQueueRank.UserRanked)
                    {
                        Task tCopy = (Task)t.GetCopyForInsert(createNewLocalIds);
                        tCopy.ProcessID = id;

                        copy_tsid = ts.Insert(tCopy, false).SID;

                        // Attributes are listed with the task's plug-in ID.
                        foreach (TaskAttribute att in tas.List(t.SID, t.PlugInID))
                        {
                            TaskAttribute newAtt = (TaskAttribute)att.GetCopyForInsert(createNewLocalIds);
                            newAtt.TaskID = copy_tsid;

                            //plugin relation processing
                            if (att.KeyID.Equals("APPROVAL", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // APPROVAL attribute SIDs are recorded so that notification text
                                // naming them can be rewritten later.
                                taCopyRef.Add(newAtt.SID);
                                taKeyRef.Add(att.SID);
                            }

                            //replicate any attachments that are relevant
                            if (att.KeyID.Equals("PDFTemplateSID") || att.KeyID.Equals("SampleSpreadsheetSID") || att.KeyID.Equals("Template Attachment"))
                            {
                                // These attachment-backed keys get a copied attachment, and the
                                // value becomes whatever the copy call returns.
                                newAtt.Value = attSvc.CopyTaskAttachmentToNewTask(att.Value, t.SID, t.ProcessID, tCopy.SID, tCopy.ProcessID);
                            }

                            // Roles were all processed before this loop, so roleKeyRef is complete
                            // and a role id value can be swapped for its copy, compared ignoring
                            // case.
                            if (newAtt.KeyID.ToLower() == "role id" && !string.IsNullOrEmpty(newAtt.Value))
                            {
                                for (int j = 0; j < roleKeyRef.Count; j++)
                                {
                                    if (roleKeyRef[j].ToString().Equals(newAtt.Value.ToString(), StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        newAtt.Value = roleCopyRef[j].ToString();
                                    }
                                }
                            }

                            // Attributes are held back rather than inserted now, because their
                            // values may name tasks not yet copied, and pKeyRef is complete only
                            // after this loop.
                            mAttr.Add(newAtt);
                        }

                        foreach (TaskMapping m in tms.List(t.SID))
                        {
                            TaskMapping mp = (TaskMapping)m.GetCopyForInsert(createNewLocalIds);
                            mp.TaskID = copy_tsid;
                            // Old and new mapping SIDs are recorded so that attribute values
                            // naming a mapping can be rewritten.
                            mCopyRef.Add(m.SID);
                            mKeyRef.Add(mp.SID);
                            mappr.Add(mp);
                        }
                    }
                    else
                    {
                        // Start and End tasks map to the task of the same rank that Insert
                        // created.
                        copy_tsid = tCopyResults.Find(tf => tf.TaskQueueRank == t.TaskQueueRank).SID;
                    }

                    // Both lists grow together once per original task, which keeps their indexes
                    // aligned and in the same order as tCopyServerData.
                    pKeyRef.Add(copy_tsid);
                    pCopyRef.Add(t.SID);

                    foreach (GroupMember gm in rs.RecipientList(t.SID))
                    {
                        //map down recipent roles...
                        if (gm.ContactType == ContactType.Role)
                        {
                            // Role recipients pointing to a copied role are switched to the copy;
                            // others keep their SID.
                            int index = roleKeyRef.IndexOf(gm.SID);
                            if (index != -1)
                            {
                                gm.SID = (string)roleCopyRef[index];
                            }
                        }

                        // OwnerSID is left on the original task here and mapped to the copy after
                        // all tasks are known.
                        gm.OwnerSID = t.SID;
                        ConditionList crit = cs.List(gm.BaseObjectSID);

                        GroupMember rCopy = (GroupMember)gm.GetCopy();
                        // A new BaseObjectSID gives the copied recipient its own identity, which
                        // its copied conditions reference through RecipientSID.
                        rCopy.BaseObjectSID = System.Guid.NewGuid().ToString();
                        recipientCopies.Add(rCopy);

                        foreach (Condition r in crit)
                        {
                            Condition rCopyC = (Condition)r.GetCopyForInsert();
                            // Hashtable.Add throws ArgumentException if the same condition SID is
                            // added twice.
                            conditionRemap.Add(r.SID, rCopyC.SID);

                            rCopyC.RecipientSID = rCopy.BaseObjectSID;
                            recipientConditionCopies.Add(rCopyC);
                        }
                    }

                    // Only initiating and cancellation conditions are copied as event conditions.
                    ConditionList rc = cs.List(t.SID, TransitionType.Initiating);
                    rc.AddRange(cs.List(t.SID, TransitionType.Cancellation));
                    foreach (Condition r in rc)
                    {
                        Condition rCopyC = (Condition)r.GetCopyForInsert(createNewLocalIds);
                        conditionRemap.Add(r.SID, rCopyC.SID);

                        // For a Task_State condition, Field holds a transition id; the first
                        // condition seen for each id is kept in transitionRemap, and the flow edge
                        // with that id is rewritten later.
                        if (r.FieldType == "Task_State" && !transitionRemap.ContainsKey(r.Field))
                        {
                            transitionRemap.Add(r.Field, rCopyC.SID);
                        }
                        
                        // The copy's destination becomes the new task, whether copied or matched
                        // by rank.
                        rCopyC.DestinationTaskSID = copy_tsid;
                        eventUpdateTasks.Add(rCopyC);
                    }
                }

                // replace text copy element references with given copied task sids
                tCopyResults = ts.ListDetail(id, string.Empty);
                // One generator is reused for every update statement in the loop below.
                QueryGenerator qgen = new QueryGenerator(_token, true);

                foreach (Task t in tCopyResults)
                {
                    // Tasks of type "System" are skipped, so the Start and End tasks keep their
                    // text as Insert wrote it.
                    if (t.TaskTypeName != "System")
                    {

                        for (int j = 0; j < pCopyRef.Count; j++)
                        {
                            // Every original task SID in the text becomes its copy. Example: a
                            // body naming old SID X becomes one naming Y when pCopyRef[j] is X and
                            // pKeyRef[j] is Y.
                            t.NotifySubj = t.NotifySubj.Replace((string)pCopyRef[j], (string)pKeyRef[j]);
                            t.NotifyBody = t.NotifyBody.Replace((string)pCopyRef[j], (string)pKeyRef[j]);
                            if (!string.IsNullOrEmpty(t.DynamicRequestName))
                            {
                                t.DynamicRequestName = t.DynamicRequestName.Replace((string)pCopyRef[j], (string)pKeyRef[j]);
                            }
                            if (!string.IsNullOrEmpty(t.DynamicTaskName))
                            {
                                t.DynamicTaskName = t.DynamicTaskName.Replace((string)pCopyRef[j], (string)pKeyRef[j]);
                            }

                        }

                        // Then the recorded APPROVAL attribute SIDs are swapped for their copies.
                        for (int j = 0; j < taCopyRef.Count; j++)
                        {
                            t.NotifySubj = t.NotifySubj.Replace((string)taKeyRef[j], (string)taCopyRef[j]);
                            t.NotifyBody = t.NotifyBody.Replace((string)taKeyRef[j], (string)taCopyRef[j]);
                        }

                        Dictionary<string, object> fields = new Dictionary<string, object>();
                        fields.Add("SID", t.SID);
                        fields.Add("NotifySubj", t.NotifySubj);
                        fields.Add("NotifyBody", t.NotifyBody);

                        // Writes only SID, NotifySubj and NotifyBody back to the task.
                        qgen.CreateUpdateStatement("ProcessTask", "SID", null, fields);
                        qgen.Provider.ExecuteNonQuery(qgen.Statement);

                        if (!string.IsNullOrEmpty(t.DynamicTaskName) || !string.IsNullOrEmpty(t.DynamicRequestName))
                        {
                            fields = new Dictionary<string, object>();
                            fields.Add("SID", t.SID);
                            if (!string.IsNullOrEmpty(t.DynamicRequestName))
                            {
                                fields.Add("DynamicRequestName", t.DynamicRequestName);
                            }
                            if (!string.IsNullOrEmpty(t.DynamicTaskName))
                            {
                                fields.Add("DynamicTaskName", t.DynamicTaskName);
                            }

                            // Once set, the flag stays on for later statements built by this
                            // generator in this loop.
                            qgen.InlineBMaskUpdates = true;

                            qgen.CreateUpdateStatement("ProcessTask", "SID", null, fields);

                            qgen.Provider.ExecuteNonQuery(qgen.Statement);
                        }
                    }
                }

                // Attribute values are rewritten now that all task and mapping copies exist, and
                // only then inserted.
                foreach (TaskAttribute att in mAttr)
                {
                    // A value that is exactly an original task SID is replaced with the copy's
                    // SID.
                    int index = pCopyRef.IndexOf(att.Value);
                    if (index != -1)
                    {
                        att.Value = (string)pKeyRef[index];
                    }

                    //are they mapping any map ids....
                    int mapidx = mCopyRef.IndexOf(att.Value);
                    if (mapidx != -1)
                    {
                        att.Value = (string)mKeyRef[mapidx];
                    }

                    // Attribute extensions holding a serialized ConditionList get each condition's
                    // ReferenceID remapped, then are serialized again.
                    if (att.ExtAttribute.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?><ArrayOfCondition"))
                    {
                        //Remap event onchange triggers...
                        ConditionList cl = (ConditionList)this.Deserialize(att.ExtAttribute, typeof(ConditionList));

                        foreach (Condition c in cl)
                        {
                            int extIndex = pCopyRef.IndexOf(c.ReferenceID);
                            if (extIndex != -1)
                            {
                                c.ReferenceID = (string)pKeyRef[extIndex];
                            }
                        }

                        att.ExtAttribute = BaseService.SerializeToDoc(cl).OuterXml;
                    }

                    // Replaces original task SIDs anywhere inside the value and extension text,
                    // catching references embedded in longer strings.
                    for (int j = 0; j < pCopyRef.Count; j++)
                    {
                        att.Value = att.Value.Replace((string)pCopyRef[j], (string)pKeyRef[j]);

                        if (!string.IsNullOrEmpty(att.ExtAttribute))
                        {
                            att.ExtAttribute = att.ExtAttribute.Replace((string)pCopyRef[j], (string)pKeyRef[j]);
                        }
                    }

                    tas.Insert(att);
                }

                foreach (TaskMapping m in mappr)
                {
                    tms.Insert(m);
                }


                //remap plugin to process defined flows
                List<Task> taskPlugins = tCopyResults.FindAll(t => t.TaskTypeSID.Equals("3CA34A27-2B31-4243-93F2-FE436083210A", StringComparison.InvariantCultureIgnoreCase));
                // Collects the tasks of processes referenced by tasks of this task type, so that
                // conditions pointing into those processes can be tied to the referencing task.
                TaskList flatChildren = new TaskList();
                foreach (Task t in taskPlugins)
                {
                    TaskAttributeList tl = tas.List(t.SID, t.PlugInID);
                    if (tl.Count > 0)
                    {
                        // The "Process ID" attribute names the referenced process whose tasks are
                        // listed.
                        string id_v2 = tl.Find(a => a.KeyID == "Process ID").Value;

                        TaskList plugin_children = ts.List(id_v2);
                        // ParentTaskSID is set on the listed tasks in memory only, as a lookup key
                        // for the condition loop below.
                        plugin_children.ForEach(x => x.ParentTaskSID = t.SID);

                        flatChildren.AddRange(plugin_children);
                    }
                }

                // map all dependent recipient sids / condition refs
                foreach (GroupMember gm in recipientCopies)
                {
                    // The recipient's owner is mapped from the original task to its copy by
                    // position in tCopyServerData, which matches pKeyRef.
                    int index = tCopyServerData.FindIndex(tt => tt.SID.Equals(gm.OwnerSID, StringComparison.InvariantCultureIgnoreCase));
                    if (index != -1)
                    {
                        gm.OwnerSID = (string)pKeyRef[index];
                    }
                    index = tCopyServerData.FindIndex(tt => tt.SID.Equals(gm.ReferenceObjectSID, StringComparison.InvariantCultureIgnoreCase));
                    if (index != -1)
                    {
                        gm.ReferenceObjectSID = (string)pKeyRef[index];
                    }
                    List<GroupMember> x = new List<GroupMember>();
                    x.Add(gm);
                    // Each recipient is added alone, under its mapped owner task.
                    rs.AddMembers(x, gm.OwnerSID);
                }

                DataService bulkDs = new DataService(_token);
                // One connection is opened for the bulk inserts and closed on both the success and
                // the failure path.
                bulkDs.Provider.Connect();
                List<Transition> transitions = new List<Transition>();

                try
                {
                    // One multi-row INSERT: BulkInsertBuilder appends a row for each qualifying
                    // transition.
                    StringBuilder transitionInsert = new StringBuilder("INSERT INTO PROCESS_TASK_TRANSITION\r\n                        (PROCESS_TASK_TRANSITION_GUID, SOURCE_TASK_GUID, SOURCE_PARENT_TASK_GUID, LOOPBACK,\r\n                        DESTINATION_TASK_GUID, TRANSITION_TYPE, SOURCE_TASK_STATE, CREATED_DATE, CREATED_BY)\r\n                         VALUES ");

                    foreach (Condition condition in eventUpdateTasks)
                    {
                        // The source task is mapped to its copy; a reference not found among the
                        // original tasks may point into a referenced process.
                        int index = tCopyServerData.FindIndex(tt => tt.SID.Equals(condition.ReferenceID, StringComparison.InvariantCultureIgnoreCase));
                        if (index != -1)
                        {
                            condition.ReferenceID = (string)pKeyRef[index];
                        }
                        else
                        {
                            //remap plugin ref if defined in the process.
                            Task findPlugin = flatChildren.Find(tt => tt.SID.Equals(condition.ReferenceID, StringComparison.InvariantCultureIgnoreCase));
                            if (findPlugin != null)
                            {
                                // For such a reference, the referencing task in this process
                                // becomes the parent reference.
                                condition.ParentRefID = findPlugin.ParentTaskSID;
                            }
                        }

                        //map forward ref relations
                        if (!string.IsNullOrEmpty(condition.MatchGuid))
                        {
                            // Linked conditions are pointed at the copy of their partner when that
                            // partner was copied.
                            var mapback = conditionRemap[condition.MatchGuid];
                            if (mapback != null)
                            { 
                                condition.MatchGuid = mapback as string;
                            }
                        }

                        // Only Transition-type Task_State conditions with the Is operator, no
                        // MatchCondition and a MatchOrder other than 1 get a new transition row.
                        if (condition.MatchCondition == null && condition.MatchOrder != 1 && condition.FieldType == "Task_State"
                            && condition.Operator == ConditionOperator.Is && condition.ConditionType == ConditionType.Transition)
                        {
                            Transition transition = new Transition();
                            transition.SID = NewGuid();
                            transition.SourceTaskID = condition.ReferenceID;
                            transition.SourceParentTaskID = condition.ParentRefID;
                            transition.DestinationTaskID = condition.DestinationTaskSID;
                            // Value holds a TaskState name; a value that is not a member throws
                            // from Enum.Parse.
                            transition.SourceState = (TaskState)Enum.Parse(typeof(TaskState), condition.Value);
                            transition.Type = condition.DestinationAction;
                            // The condition now names the new transition; the flow loop reads this
                            // Field through transitionRemap.
                            condition.Field = transition.SID;
                            tss.BulkInsertBuilder(transition, transitionInsert, bulkDs.Provider.Name);
                            transitions.Add(transition);
                        }
                    }

                    // Drops the final character of the statement before it runs; with no rows
                    // appended nothing is executed anyway.
                    transitionInsert.Length--;
                    if (transitions.Count > 0)
                    {
                        tss.BulkInsert(transitionInsert.ToString(), bulkDs);
                    }

                    bool hasTransitionConditions = false;
                    bool hasRecipientConditions = false;
                    StringBuilder transitionConditionInsert = new StringBuilder("INSERT INTO PROCESS_TASK_TCONDITION \r\n                        (PTTC_GUID, DESTINATION_TASK_GUID, DESTINATION_ACTION, PTTC_XREF_TYPE, XREF_GUID, FIELD, FIELD_TYPE, DATA_TYPE, OPERATOR, VAL,PERCENTAGE,MATCH_PTTC_GUID,MATCH_ORDER, BITWISE_CONCAT, ORDINAL, GROUPSTART,GROUPEND, CREATED_DATE, CREATED_BY)\r\n                         VALUES ");
                    StringBuilder recipientConditionInsert = new StringBuilder("INSERT INTO PROCESS_TASK_RCONDITION \r\n                        (PTRC_GUID, TASK_RECIPIENT_GUID, PTTC_XREF_TYPE, XREF_GUID, FIELD, FIELD_TYPE, DATA_TYPE, OPERATOR, VAL,PERCENTAGE,MATCH_PTRC_GUID,MATCH_ORDER, BITWISE_CONCAT, ORDINAL, GROUPSTART, GROUPEND,CREATED_DATE, CREATED_BY)\r\n                         VALUES ");

                    // Splits conditions by type into the transition and recipient condition
                    // inserts.
                    foreach (Condition c in eventUpdateTasks)
                    {
                        if (c.ConditionType == ConditionType.Transition)
                        {
                            cs.BulkInsertTransitionConditionBuilder(c, transitionConditionInsert, bulkDs.Provider.Name);
                            hasTransitionConditions = true;
                        }
                        else if (c.ConditionType == ConditionType.Recipient)
                        {
                            cs.BulkInsertRecipientConditionBuilder(c, recipientConditionInsert, bulkDs.Provider.Name);
                            hasRecipientConditions = true;
                        }
                    }

                    // Both statements lose their final character the same way; each runs only when
                    // it received at least one row.
                    transitionConditionInsert.Length--;
                    recipientConditionInsert.Length--;

                    if (hasTransitionConditions)
                    {
                        cs.BulkInsert(transitionConditionInsert.ToString(), bulkDs);
                    }

                    if (hasRecipientConditions)
                    {
                        cs.BulkInsert(recipientConditionInsert.ToString(), bulkDs);
                    }

                    bulkDs.Provider.CloseConnection();
                }
                catch (Exception e)
                {
                    bulkDs.Provider.CloseConnection();
                    throw e;
                }

                // Runs after the connection is closed, over the transitions just inserted.
                tss.PostInsertProcessing(transitions);

                // Recipient conditions are remapped to copied tasks and linked partners, then
                // inserted one at a time.
                foreach (Condition c in recipientConditionCopies)
                {
                    int index = tCopyServerData.FindIndex(tt => tt.SID.Equals(c.ReferenceID, StringComparison.InvariantCultureIgnoreCase));
                    if (index != -1)
                    {
                        c.ReferenceID = (string)pKeyRef[index];
                    }

                    if (!string.IsNullOrEmpty(c.MatchGuid))
                    {
                        var mapback = conditionRemap[c.MatchGuid];
                        if (mapback != null)
                        {
                            c.MatchGuid = mapback as string;
                        }
                    }

                    cs.Insert(c);
                }

                //deal with flow
                if (originalGraphModel != null)
                {
                    foreach (mxCell c in originalGraphModel.cells)
                    {
                        // Edges (edge "1") carry transition ids and source and target task ids;
                        // other cells carry task ids in id.
                        if (c.edge == "1")
                        {
                            //map flow transconds
                            string mapKeyTo = c.id;
                            // Example: an edge with id T1 finds the new condition C2 stored under
                            // T1, whose Field was set to the new transition T2, so the edge id
                            // becomes T2. An edge with no entry keeps its id.
                            string copyCondSid = (string)transitionRemap[mapKeyTo];

                            if (copyCondSid != null)
                            {
                                string newFieldRef = eventUpdateTasks.First(c2 => c2.SID == copyCondSid).Field;
                                c.id = newFieldRef;
                            }

                            //remap refs in edges.
                            int index = pCopyRef.IndexOf(c.source);
                            if (index != -1)
                            {
                                c.source = (string)pKeyRef[index];
                            }

                            index = pCopyRef.IndexOf(c.target);
                            if (index != -1)
                            {
                                c.target = (string)pKeyRef[index];
                            }
                        }
                        else
                        {
                            // A vertex id that is an original task SID becomes the copy's SID.
                            int index = pCopyRef.IndexOf(c.id);
                            if (index != -1)
                            {
                                c.id = (string)pKeyRef[index];
                            }
                        }
                    }

                    // The rewritten graph is serialized and saved as the new process's flow
                    // layout.
                    tfs.SaveFlowLayout(id, Obvetro.Workflow.AppService.BaseService.Serialize(originalGraphModel).ToString());
                }

                return copy;
            }

            /// <summary>
            /// Recreates an exported process graph in the given category under the given name. It
            /// copies roles, forms, tasks, recipients and conditions, strips the CDATA markers, and
            /// rewrites old SIDs, form SIDs included, to the new ones.
            /// </summary>
            public Process Import(Process process, string categorySID, string processName, bool createNewLocalIds)
            {
                Process copy = (Process)process.GetCopyForInsert(createNewLocalIds);
                copy.CategorySID = categorySID;
                copy.Name = processName;

                // Version is reset to 1 only for new local IDs; otherwise the exported version is
                // kept. The status is always Development.
                if (createNewLocalIds)
                {
                    copy.Version = 1;
                }
                copy.PublishStatus = Obvetro.Workflow.AppService.PublishStatus.Development;
                string id = Insert(copy).SID.ToString();
                copy = Select(id)[0];

                Task.TaskService ts = new Task.TaskService(_token);
                TaskFlowService tfs = new TaskFlowService(_token);
                Role.RoleService roleService = new Role.RoleService(_token);
                TaskAttributeService tas = new TaskAttributeService(_token);
                TaskMappingService tms = new TaskMappingService(_token);
                ConditionService cs = new ConditionService(_token);
                RecipientService rs = new RecipientService(_token);
                TransitionService tss = new TransitionService(_token);
                Group.GroupService gs = new Group.GroupService(_token);
                Contact.ContactService contactsvc = new Contact.ContactService(_token);
                Form.FormService fs = new Form.FormService(_token);

                ArrayList pKeyRef = new ArrayList();
                ArrayList pCopyRef = new ArrayList();

                ArrayList oldFormSids = new ArrayList();
                ArrayList newFormSids = new ArrayList();
                ArrayList formIDsOldOrder = new ArrayList();
                ArrayList formIDsNewOrder = new ArrayList();

                ArrayList roleCopy = new ArrayList();
                ArrayList roleOrg = new ArrayList();

                // Roles and forms come from the exported object, not from the database.
                List<Form> forms = process.Forms;
                List<Role> roles = process.Roles;
                // Maps each exported role SID to its copy, used to repoint role recipients.
                Hashtable roleCopyOrgSIDMap = new Hashtable();

                ArrayList mKeyRef = new ArrayList();
                ArrayList mCopyRef = new ArrayList();
                ArrayList taKeyRef = new ArrayList();
                ArrayList taCopyRef = new ArrayList();

                // The exported tasks are the originals; tCopyResults holds the Start and End tasks
                // created by Insert.
                TaskList tCopyServerData = process.Tasks;
                TaskList tCopyResults = ts.List(id);

                TaskAttributeList mAttr = new TaskAttributeList();
                TaskMappingList mappr = new TaskMappingList();
                ConditionList eventUpdateTasks = new ConditionList();
                List<GroupMember> recipientCopies = new List<GroupMember>();
                ConditionList recipientConditionCopies = new ConditionList();
                Hashtable conditionRemap = new Hashtable();

                foreach (Role r in roles)
                {
                        // Every exported role is copied as owned by the new process, since export
                        // kept only owned roles.
                        Role copiedRole = (Role)r.GetCopyForInsert(createNewLocalIds);
                        copiedRole.OwnerSID = id;
                        roleService.Insert(copiedRole);

                        // permissions copy
                        foreach (UserPermission up in r.Permissions)
                        {
                            UserPermission permissionCopy = (UserPermission)up.GetCopyForInsert();
                            permissionCopy.RoleSID = copiedRole.SID;
                            roleService.InsertPermission(permissionCopy);
                        }

                        List<GroupMember> gmList = null;
                        // Only members that ValidUserOrGroupSids confirms are added; a role with
                        // no valid members gets none.
                        if (r.Members.Count > 0)
                        {
                            string[] memSids = r.Members.Select(m => m.SID).ToArray();
                            List<string> validMembersSids = gs.ValidUserOrGroupSids(memSids);
                            gmList = r.Members.Where(m => validMembersSids.Contains(m.SID)).ToList();
                        }

                        if (gmList != null)
                        {
                            roleService.AddMembers(gmList, copiedRole.SID, ObjectType.Process, id);
                        }

                        roleOrg.Add(r.SID);
                        roleCopy.Add(copiedRole.SID);

                        roleCopyOrgSIDMap.Add(r.SID, copiedRole.SID);
                }

                foreach (Form f in forms)
                {
                    // Old and new top-level form SIDs are kept index-aligned for exact-match
                    // replacement in attribute values.
                    formIDsOldOrder.Add(f.SID);

                    // MakeCopyForImport appends to oldFormSids and newFormSids by ref, building
                    // the form SID pairs used in text and condition remapping.
                    Form fCopy = fs.MakeCopyForImport(f, categorySID, copy.Name, ref oldFormSids, ref newFormSids);
                    fs.InsertDetail(fCopy);

                    formIDsNewOrder.Add(fCopy.SID);
                }


                foreach (Task t in tCopyServerData)
                {
                    string copy_tsid = null;

                    //guide exhangetask notifybody, replace cdata strings...
                    if (t.NotifyBody != string.Empty)
                    {
                        // Removes every "<![CDATA[" and "]]>" occurrence, undoing the wrapping
                        // added by SelectDetailForExport.
                        t.NotifyBody = t.NotifyBody.Replace("<![CDATA[", "").Replace("]]>", "");
                    }

                    if (t.NotifySubj != string.Empty)
                    {
                        t.NotifySubj = t.NotifySubj.Replace("<![CDATA[", "").Replace("]]>", "");
                    }

                    if (t.HelpNotes != string.Empty)
                    {
                        t.HelpNotes = t.HelpNotes.Replace("<![CDATA[", "").Replace("]]>", "");
                    }

                    if (t.InternalNotes != string.Empty)
                    {
                        t.InternalNotes = t.InternalNotes.Replace("<![CDATA[", "").Replace("]]>", "");
                    }


                    // As in MakeCopy, only user-ranked tasks are copied; the others map to the
                    // Start and End tasks by rank.
                    if (t.TaskQueueRank == TaskQueueRank.UserRanked)
                    {
                        Task tCopy = (Task)t.GetCopyForInsert(createNewLocalIds);
                        tCopy.ProcessID = id;

                        copy_tsid = ts.Insert(tCopy, false).SID;

                        foreach (TaskAttribute att in t.Attributes)
                        {
                            TaskAttribute attCopy = (TaskAttribute)att.GetCopyForInsert(createNewLocalIds);

                            // Unlike MakeCopy, every attribute pair is recorded here, not only
                            // APPROVAL ones, so any attribute SID in notification text is
                            // rewritten.
                            taKeyRef.Add(att.SID);
                            taCopyRef.Add(attCopy.SID);

                            attCopy.TaskID = copy_tsid;

                            if (attCopy.Value != string.Empty)
                            {
                                // Strips the CDATA markers that export wrapped around attribute
                                // values.
                                attCopy.Value = attCopy.Value.Replace("<![CDATA[", "").Replace("]]>", "");
                            }

                            mAttr.Add(attCopy);
                        }

                        foreach (TaskMapping m in t.Mappings)
                        {
                            TaskMapping mCopy = (TaskMapping)m.GetCopyForInsert(createNewLocalIds);

                            mCopyRef.Add(m.SID);
                            mKeyRef.Add(mCopy.SID);

                            mCopy.TaskID = copy_tsid;

                            if (mCopy.Value != string.Empty)
                            {
                                // Export wrapped every mapping value, so an empty one arrives as
                                // "<![CDATA[]]>" and leaves here as an empty string.
                                mCopy.Value = mCopy.Value.Replace("<![CDATA[", "").Replace("]]>", "");
                            }

                            mappr.Add(mCopy);
                        }
                    }
                    else
                    {
                        copy_tsid = tCopyResults.Find(tf => tf.TaskQueueRank == t.TaskQueueRank).SID;
                    }

                    // Kept index-aligned with tCopyServerData, as in MakeCopy.
                    pKeyRef.Add(copy_tsid);
                    pCopyRef.Add(t.SID);

                    // recipients : users, propagate through original roles
                    List<string> validMembersSids = null;
                    List<GroupMember> recipients = new List<GroupMember>();
                    if (t.Recipients.Count > 0)
                    {
                        // Checks which recipient SIDs exist in the target system as users or
                        // groups.
                        string[] memSids = t.Recipients.Select(m => m.SID).ToArray();
                        validMembersSids = gs.ValidUserOrGroupSids(memSids);

                        // Role recipients are pointed at the new role through the map. A role that
                        // has no entry in the map keeps its SID, so shared roles stay referenced.
                        foreach (Recipient rcr in t.Recipients.Where(r => r.ContactType == ContactType.Role))
                        {
                            if (roleCopyOrgSIDMap.ContainsKey(rcr.SID))
                            {
                                rcr.SID = roleCopyOrgSIDMap[rcr.SID] as string;
                            }
                        }
                    }

                    // Keeps confirmed users and groups plus all role and dynamic recipients; a
                    // task with no recipients keeps none.
                    if (validMembersSids != null)
                    {
                        recipients = t.Recipients.Where(m => validMembersSids.Contains(m.SID) 
                            || m.ContactType == ContactType.Role || m.ContactType == ContactType.Dynamic).ToList();
                    }
                    
                    foreach (Recipient rcr in recipients)
                    {
                        if (rcr.ContactType == ContactType.Role)
                        {
                            // A role recipient not yet switched by the map is looked up again in
                            // the role lists.
                            int index = roleOrg.IndexOf(rcr.SID);
                            if (index != -1)
                            {
                                rcr.SID = (string)roleCopy[index];
                            }
                        }

                        rcr.OwnerSID = t.SID;
                        ConditionList crit = rcr.Conditions;

                        GroupMember rCopy = (GroupMember)rcr.GetCopy();
                        rCopy.BaseObjectSID = System.Guid.NewGuid().ToString();
                        recipientCopies.Add(rCopy);

                        foreach (Condition r in crit)
                        {
                            // Recipient conditions are copied with false whatever
                            // createNewLocalIds is.
                            Condition rCopyC = (Condition)r.GetCopyForInsert(false);
                            conditionRemap.Add(r.SID, rCopyC.SID);
                            rCopyC.RecipientSID = rCopy.BaseObjectSID;
                            recipientConditionCopies.Add(rCopyC);
                        }
                    }

                    // Every exported condition of the task is copied as an event condition with
                    // the new task as its destination.
                    foreach (Condition r in t.Conditions)
                    {
                        Condition rCopyC = (Condition)r.GetCopyForInsert(createNewLocalIds);
                        conditionRemap.Add(r.SID, rCopyC.SID);

                        rCopyC.DestinationTaskSID = copy_tsid;
                        eventUpdateTasks.Add(rCopyC);
                    }
                }

                // exhange flowgraph sids with created copies
                if (process.Flow != null)
                {
                    // The exported graph is edited in place and saved before the task text and
                    // attributes are remapped.
                    mxGraphModel flowGraph = process.Flow;

                    foreach (mxCell c in flowGraph.cells)
                    {
                        if (c.edge == "1")
                        {
                            // Edges get fresh GUIDs here, while source and target are mapped to
                            // the new tasks.
                            c.id = BaseObject.NewGuid();

                            int index = pCopyRef.IndexOf(c.source);
                            if (index != -1)
                            {
                                c.source = (string)pKeyRef[index];
                            }
                            index = pCopyRef.IndexOf(c.target);
                            if (index != -1)
                            {
                                c.target = (string)pKeyRef[index];
                            }
                        }
                        else
                        {
                            // A vertex that is an original task gets the copy's SID.
                            int index = pCopyRef.IndexOf(c.id);
                            if (index != -1)
                            {
                                c.id = (string)pKeyRef[index];
                            }
                        }
                    }

                    tfs.SaveFlowLayout(id, Serialize(flowGraph).ToString());
                }

                // Reloaded so that the text below is read from the inserted copies.
                tCopyResults = ts.ListDetail(id, string.Empty);

                QueryGenerator qgen = new QueryGenerator(_token, true);

                foreach (Task t in tCopyResults)
                {

                    if (t.TaskTypeName != "System")
                    {


                        // map notification refs
                        for (int j = 0; j < pCopyRef.Count; j++)
                        {
                            t.NotifySubj = t.NotifySubj.Replace((string)pCopyRef[j], (string)pKeyRef[j]);
                            t.NotifyBody = t.NotifyBody.Replace((string)pCopyRef[j], (string)pKeyRef[j]);
                            if (!string.IsNullOrEmpty(t.DynamicRequestName))
                            {
                                t.DynamicRequestName = t.DynamicRequestName.Replace((string)pCopyRef[j], (string)pKeyRef[j]);
                            }
                            if (!string.IsNullOrEmpty(t.DynamicTaskName))
                            {
                                t.DynamicTaskName = t.DynamicTaskName.Replace((string)pCopyRef[j], (string)pKeyRef[j]);
                            }
                        }

                        // Form SIDs in the text are switched to the imported forms after the task
                        // SIDs.
                        for (int j = 0; j < oldFormSids.Count; j++)
                        {
                            t.NotifySubj = t.NotifySubj.Replace((string)oldFormSids[j], (string)newFormSids[j]);
                            t.NotifyBody = t.NotifyBody.Replace((string)oldFormSids[j], (string)newFormSids[j]);
                            if (!string.IsNullOrEmpty(t.DynamicRequestName))
                            {
                                t.DynamicRequestName = t.DynamicRequestName.Replace((string)oldFormSids[j], (string)newFormSids[j]);
                            }
                            if (!string.IsNullOrEmpty(t.DynamicTaskName))
                            {
                                t.DynamicTaskName = t.DynamicTaskName.Replace((string)oldFormSids[j], (string)newFormSids[j]);
                            }
                        }

                        // Original attribute SIDs in the text become their copies.
                        for (int j = 0; j < taKeyRef.Count; j++)
                        {
                            t.NotifySubj = t.NotifySubj.Replace((string)taKeyRef[j], (string)taCopyRef[j]);
                            t.NotifyBody = t.NotifyBody.Replace((string)taKeyRef[j], (string)taCopyRef[j]);
                        }

                        Dictionary<string, object> fields = new Dictionary<string, object>();
                        fields.Add("SID", t.SID);
                        fields.Add("NotifySubj", t.NotifySubj);
                        fields.Add("NotifyBody", t.NotifyBody);

                        qgen.CreateUpdateStatement("ProcessTask", "SID", null, fields);
                        qgen.Provider.ExecuteNonQuery(qgen.Statement);

                        if (!string.IsNullOrEmpty(t.DynamicTaskName) || !string.IsNullOrEmpty(t.DynamicRequestName))
                        {
                            fields = new Dictionary<string, object>();
                            fields.Add("SID", t.SID);
                            if (!string.IsNullOrEmpty(t.DynamicRequestName))
                            {
                                fields.Add("DynamicRequestName", t.DynamicRequestName);
                            }
                            if (!string.IsNullOrEmpty(t.DynamicTaskName))
                            {
                                fields.Add("DynamicTaskName", t.DynamicTaskName);
                            }

                            qgen.InlineBMaskUpdates = true;

                            qgen.CreateUpdateStatement("ProcessTask", "SID", null, fields);

                            qgen.Provider.ExecuteNonQuery(qgen.Statement);
                        }
                    }
                }

                // Attribute values are rewritten in stages: exact task match, exact mapping match,
                // embedded task SIDs, form SIDs inside extensions and values, then exact form
                // matches.
                foreach (TaskAttribute att in mAttr)
                {
                    // map att values
                    int index = pCopyRef.IndexOf(att.Value);
                    if (index != -1)
                    {
                        att.Value = (string)pKeyRef[index];
                    }

                    int indexmap = mCopyRef.IndexOf(att.Value);
                    if (indexmap != -1)
                    {
                        att.Value = (string)mKeyRef[indexmap];
                    }

                    for (int j = 0; j < pCopyRef.Count; j++)
                    {
                        if (!string.IsNullOrEmpty(att.Value))
                        {
                            att.Value = att.Value.Replace((string)pCopyRef[j], (string)pKeyRef[j]);
                        }

                        if (!string.IsNullOrEmpty(att.ExtAttribute))
                        {
                            att.ExtAttribute = att.ExtAttribute.Replace((string)pCopyRef[j], (string)pKeyRef[j]);
                        }
                    }

                    if (!string.IsNullOrEmpty(att.ExtAttribute))
                    {
                        for (int j = 0; j < oldFormSids.Count; j++)
                        {
                            att.ExtAttribute = att.ExtAttribute.Replace((string)oldFormSids[j], (string)newFormSids[j]);
                        }
                    }

                    if(!string.IsNullOrEmpty(att.Value))
                    { 
                        for (int j = 0; j < oldFormSids.Count; j++)
                        {
                            att.Value = att.Value.Replace((string)oldFormSids[j], (string)newFormSids[j]);
                        }
                    }

                    //map copied / classical form ref...
                    int gridRefIdx = oldFormSids.IndexOf(att.Value);
                    // A value that is exactly an old form SID from the form copies becomes the new
                    // one.
                    if (gridRefIdx != -1)
                    {
                        att.Value = (string)newFormSids[gridRefIdx].ToString();
                    }

                    //map copied form ref...
                    int formListRefIdx = formIDsOldOrder.IndexOf(att.Value);
                    // A value that is exactly an exported top-level form SID becomes the imported
                    // form's SID.
                    if (formListRefIdx != -1)
                    {
                        att.Value = (string)formIDsNewOrder[formListRefIdx].ToString();
                    }

                    // Only Form ID attributes have their serialized condition lists remapped here.
                    if (att.KeyID == "Form ID" && att.ExtAttribute.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?><ArrayOfCondition"))
                    {
                        //Remap event onchange triggers...
                        ConditionList cl = (ConditionList)this.Deserialize(att.ExtAttribute, typeof(ConditionList));

                        foreach (Condition c in cl)
                        {
                            int extIndex = pCopyRef.IndexOf(c.ReferenceID);
                            if (extIndex != -1)
                            {
                                c.ReferenceID = (string)pKeyRef[extIndex];
                            }
                        }
                        att.ExtAttribute = BaseService.SerializeToDoc(cl).OuterXml;
                    }

                    tas.Insert(att);
                }

                foreach (TaskMapping m in mappr)
                {
                    tms.Insert(m);
                }

                TaskList flatChildren = new TaskList();
                
                // Any failure while collecting referenced process tasks is swallowed, leaving
                // flatChildren partial or empty.
                try{
                    List<Task> matchClasses = tCopyResults.FindAll(t => t.TaskTypeSID.Equals("3CA34A27-2B31-4243-93F2-FE436083210A", StringComparison.InvariantCultureIgnoreCase));
                    foreach (Task t in matchClasses)
                    {
                        TaskAttributeList tl = tas.List(t.SID, t.PlugInID);
                        if (tl.Count > 0)
                        {
                            string id_v2 = tl.Find(a => a.KeyID == "Process ID").Value;

                            TaskList plugin_children = ts.List(id_v2);
                            plugin_children.ForEach(x => x.ParentTaskSID = t.SID);

                            flatChildren.AddRange(plugin_children);
                        }
                    }
                }catch {}

                // flatten recipient structure & map all dependent recipient sids / condition refs
                foreach (GroupMember gm in recipientCopies)
                {
                    // Owner and reference task SIDs are mapped to the copies by position in the
                    // exported task list.
                    int index = tCopyServerData.FindIndex(tt => tt.SID.Equals(gm.OwnerSID, StringComparison.InvariantCultureIgnoreCase));
                    if (index != -1)
                    {
                        gm.OwnerSID = (string)pKeyRef[index];
                    }

                    index = tCopyServerData.FindIndex(tt => tt.SID.Equals(gm.ReferenceObjectSID, StringComparison.InvariantCultureIgnoreCase));
                    if (index != -1)
                    {
                        gm.ReferenceObjectSID = (string)pKeyRef[index];
                    }

                    List<GroupMember> x = new List<GroupMember>();
                    x.Add(gm);

                    try
                    {
                        // A failed recipient add is swallowed, so the import continues without
                        // that recipient.
                        rs.AddMembers(x, gm.OwnerSID);
                    }
                    catch
                    {
                    }
                }

                // Conditions are remapped and inserted one at a time, with no transition rows
                // built here.
                foreach (Condition c in eventUpdateTasks)
                {
                    int index = tCopyServerData.FindIndex(tt => tt.SID.Equals(c.ReferenceID, StringComparison.InvariantCultureIgnoreCase));
                    if (index != -1)
                    {
                        c.ReferenceID = (string)pKeyRef[index];
                    }
                    else
                    {
                        //remap plugin ref if defined in the process.
                        try
                        {
                            var findPlugin = flatChildren.Find(tt => tt.SID.Equals(c.ReferenceID, StringComparison.InvariantCultureIgnoreCase));
                            if (findPlugin != null)
                            {
                                c.ParentRefID = findPlugin.ParentTaskSID;
                            }
                        }
                        catch { }

                    }

                    // A Task_Input condition whose Field is exactly an old form SID is pointed at
                    // the imported form.
                    if (c.FieldType == "Task_Input")
                    {
                        int mapIndex = oldFormSids.IndexOf(c.Field);
                        if (mapIndex != -1)
                        {
                            c.Field = (string)newFormSids[mapIndex];
                        }

                    }


                    if (!string.IsNullOrEmpty(c.MatchGuid))
                    {
                        // Linked partner conditions are mapped through conditionRemap when
                        // present.
                        var mapback = conditionRemap[c.MatchGuid];
                        if (mapback != null)
                        {
                            c.MatchGuid = mapback as string;
                        }
                    }


                    cs.Insert(c);
                }

                foreach (Condition c in recipientConditionCopies)
                {
                    int index = tCopyServerData.FindIndex(tt => tt.SID.Equals(c.ReferenceID, StringComparison.InvariantCultureIgnoreCase));
                    if (index != -1)
                    {
                        c.ReferenceID = (string)pKeyRef[index];
                    }

                    if (c.FieldType == "Task_Input")
                    {
                        int mapIndex = oldFormSids.IndexOf(c.Field);
                        if (mapIndex != -1)
                        {
                            c.Field = (string)newFormSids[mapIndex];
                        }
                    }

                    if (!string.IsNullOrEmpty(c.MatchGuid))
                    {
                        var mapback = conditionRemap[c.MatchGuid];
                        if (mapback != null)
                        {
                            c.MatchGuid = mapback as string;
                        }
                    }

                    cs.Insert(c);
                }

                // Clears the "vw_search_process" search cache so that the new process can be
                // found.
                SetCachedObject(CacheSettingKey.Search, null, 0, "vw_search_process");


                return copy;
            }

            #endregion Methods

            #region DataRowMethods

            /// <summary>
            /// INSTANCE_COUNT is parsed through its string form with float.Parse, and CREATED_DATE
            /// is cast directly to DateTime.
            /// </summary>
            internal ProcessStatistic GetProcessStatFromTable(DataRow r)
            {
                ProcessStatistic ps = new ProcessStatistic()
                {
                    ProcessSID = ParseGuid(r["PROCESS_GUID"]),
                    ProcessName = r["PROCESS_NAME"].ToString(),
                    PublishStatus = r["PUBLISH_STATUS"].ToString(),
                    StatType = ProcessStatType.MostPopular,
                    Value = float.Parse(r["INSTANCE_COUNT"].ToString()),
                    DateRecorded = (DateTime)r["CREATED_DATE"]
                };
                return ps;
            }

            /// <summary>
            /// Maps a row to a Process. PROCESS_CREATED_DATE and the core columns must be present;
            /// optional columns are read only when the table has them, so rows from PROCESS joins
            /// and from VW_PROCESS both work.
            /// </summary>
            internal Process GetProcessFromTable(DataRow r)
            {
                Process p = new Process();

                p.SID = ParseGuid(r["PROCESS_GUID"]);
                p.ID = int.Parse(r["PROCESS_ID"].ToString());
                p.Name = r["PROCESS_NAME"].ToString();
                // PUBLISH_STATUS must be a PublishStatus member name, or Enum.Parse throws.
                p.PublishStatus = (PublishStatus)Enum.Parse(typeof(PublishStatus), r["PUBLISH_STATUS"].ToString());
                p.Category = r["CATEGORY_NAME"].ToString();
                p.CategorySID = ParseGuid(r["CATEGORY_GUID"]);
                p.Description = r["DESCRIPTION"].ToString();
                p.Objective = r["OBJECTIVE"].ToString();
                // An empty VERSION becomes 1.
                p.Version = (r["VERSION"].ToString() != string.Empty) ? int.Parse(r["VERSION"].ToString()) : 1;

                // Only some queries alias CREATED_BY, so it is read only when the column exists.
                if (r.Table.Columns.Contains("PROCESS_CREATED_BY"))
                {
                    p._createdby = ParseGuid(r["PROCESS_CREATED_BY"]);
                }

                p._createddate = (DateTime)r["PROCESS_CREATED_DATE"];

                if (r.Table.Columns.Contains("PROCESS_MODIFIED_BY"))
                {
                    p._modifiedby = ParseGuid(r["PROCESS_MODIFIED_BY"]);
                }
                // A null modified or deleted date keeps the default already on the new object.
                p._modifieddate = (r["PROCESS_MODIFIED_DATE"] == DBNull.Value) ? p._modifieddate : (DateTime)r["PROCESS_MODIFIED_DATE"];
                p._historyName = p._processname;
                p._deleteddate = r["PROCESS_DELETED_DATE"] == DBNull.Value ? p._deleteddate : (DateTime)r["PROCESS_DELETED_DATE"];

                if (r.Table.Columns.Contains("STYLE_TEMPLATE"))
                {
                    // A null STYLE_TEMPLATE falls back to "default.xsl".
                    p._styletemplate = r["STYLE_TEMPLATE"] != System.DBNull.Value ? r["STYLE_TEMPLATE"].ToString() : "default.xsl";
                }

                if (r.Table.Columns.Contains("COMPLETE_TIME"))
                {
                    p.CompleteTime = r["COMPLETE_TIME"].ToString();
                    // COMPLETE_INTERVAL is read only together with COMPLETE_TIME, so both columns
                    // must come as a pair.
                    p.CompleteInterval = (TimeInterval)Enum.Parse(typeof(TimeInterval), r["COMPLETE_INTERVAL"].ToString());
                }

                if (r.Table.Columns.Contains("SYSTEM_PROCESS"))
                {
                    // SYSTEM_PROCESS and SETTINGS are parsed as integers, with null read as 0,
                    // restoring the masks behind the flag properties.
                    p._system_process = r["SYSTEM_PROCESS"] != System.DBNull.Value ? int.Parse(r["SYSTEM_PROCESS"].ToString()) : 0;
                }

                if (r.Table.Columns.Contains("SETTINGS"))
                {
                    p._settings = r["SETTINGS"] != System.DBNull.Value ? int.Parse(r["SETTINGS"].ToString()) : 0;
                }

                if (r.Table.Columns.Contains("DATA_OBJECT_TYPE_GUID"))
                {
                    p.DataObjectTypeSID = r["DATA_OBJECT_TYPE_GUID"] != System.DBNull.Value ? ParseGuid(r["DATA_OBJECT_TYPE_GUID"]) : null;
                }

                if (r.Table.Columns.Contains("DATA_OBJECT_TYPE_NAME"))
                {
                    p.DataObjectType = r["DATA_OBJECT_TYPE_NAME"] != System.DBNull.Value ? r["DATA_OBJECT_TYPE_NAME"].ToString() : null;
                }

                if (r.Table.Columns.Contains("CREATED_BY_NAME"))
                {
                    p.CreatedByName = r["CREATED_BY_NAME"].ToString();
                }

                if (r.Table.Columns.Contains("MODIFIED_BY_NAME"))
                {
                    p.ModifiedByName = r["MODIFIED_BY_NAME"].ToString();
                }


                // The service's token is attached so the loaded process can make its own service
                // calls.
                p._token = _token;

                return p;
            }

            #endregion DataRowMethods

            #region DataReaderMethods

            /// <summary>
            /// Like GetProcessFromTable but from a data reader, with schema listing the available
            /// column names. It does not read created-by or modified-by, SYSTEM_PROCESS, SETTINGS
            /// or the name columns, so those stay at their defaults.
            /// </summary>
            internal Process GetProcessFromReader(IDataReader r, ArrayList schema)
            {
                Process p = new Process();

                p.SID = ParseGuid(r["PROCESS_GUID"]);
                p.ID = int.Parse(r["PROCESS_ID"].ToString());
                p.Name = r["PROCESS_NAME"].ToString();
                p.PublishStatus = (PublishStatus)Enum.Parse(typeof(PublishStatus), r["PUBLISH_STATUS"].ToString());
                p.Category = r["CATEGORY_NAME"].ToString();
                p.CategorySID = ParseGuid(r["CATEGORY_GUID"]);
                p.Description = r["DESCRIPTION"].ToString();
                p.Objective = r["OBJECTIVE"].ToString();
                p.Version = (r["VERSION"].ToString() != string.Empty) ? int.Parse(r["VERSION"].ToString()) : 1;
                p._createddate = (DateTime)r["PROCESS_CREATED_DATE"];
                p._modifieddate = (r["PROCESS_MODIFIED_DATE"] == DBNull.Value) ? p._modifieddate : (DateTime)r["PROCESS_MODIFIED_DATE"];
                p._historyName = p._processname;
                p._deleteddate = r["PROCESS_DELETED_DATE"] == DBNull.Value ? p._deleteddate : (DateTime)r["PROCESS_DELETED_DATE"];
                // schema.Contains guards each optional column, as Columns.Contains does for a
                // DataRow.
                if (schema.Contains("STYLE_TEMPLATE"))
                {
                    p._styletemplate = r["STYLE_TEMPLATE"] != System.DBNull.Value ? r["STYLE_TEMPLATE"].ToString() : "default.xsl";
                }

                if (schema.Contains("COMPLETE_TIME"))
                {
                    p.CompleteTime = r["COMPLETE_TIME"].ToString();
                    p.CompleteInterval = (TimeInterval)Enum.Parse(typeof(TimeInterval), r["COMPLETE_INTERVAL"].ToString());
                }

                if (schema.Contains("DATA_OBJECT_TYPE_GUID"))
                {
                    p.DataObjectTypeSID = r["DATA_OBJECT_TYPE_GUID"] != System.DBNull.Value ? ParseGuid(r["DATA_OBJECT_TYPE_GUID"]) : null;
                }

                if (schema.Contains("DATA_OBJECT_TYPE_NAME"))
                {
                    p.DataObjectType = r["DATA_OBJECT_TYPE_NAME"] != System.DBNull.Value ? r["DATA_OBJECT_TYPE_NAME"].ToString() : null;
                }

                p._token = _token;
                return p;
            }

            #endregion DataReaderMethods

        #endregion Processes

            #region Instance process methods

        /// <summary>
        /// Writes a snapshot of the process into INSTANCE_PROCESS under a new row GUID for the
        /// given instance, and returns the inserted row count boxed as object, or 0 after a logged
        /// error.
        /// </summary>
        public object InsertInstanceCopy(Process process, string instance_sid)
        {
            // Builds the raw category branch first; CATEGORY_NAME then receives the formatted form
            // from the getter, such as "Test / eFiling / Management", not the leaf name alone.
            process.CategoryBranch = this.CategoryBranch(process);
            DataService ds = new DataService(_token);
            string query = "INSERT INTO INSTANCE_PROCESS\n" +
                    "(INSTANCE_PROCESS_GUID,INSTANCE_GUID,PROCESS_GUID, PROCESS_ID, PROCESS_NAME, DESCRIPTION, OBJECTIVE, VERSION, PUBLISH_STATUS,CATEGORY_GUID, CATEGORY_NAME, STYLE_TEMPLATE,COMPLETE_TIME, COMPLETE_INTERVAL,\n" +
                     "PROCESS_CREATED_DATE, PROCESS_CREATED_BY, PROCESS_MODIFIED_DATE, PROCESS_MODIFIED_BY, \n" +
                     "PROCESS_DELETED_DATE, PROCESS_DELETED_BY, CREATED_DATE, CREATED_BY, TEMPLATE, SYSTEM_PROCESS, SETTINGS)\n" +
                    "VALUES\n" +
                    "(@ip_guid,@instance_guid,@process_guid,@processid,@p_name,@p_desc,@objective,@version,@pubstatus,@category_guid,@category_name,@style_template,@completetime,@completeinterval,\n" +
                     "@process_created_date, @process_created_by, @process_modified_date, @process_modified_by, @process_deleted_date, @process_deleted_by, \n" +
                        "@created_date,@created_by,@template,@system_process,@settings )";

            ds.Provider.AddParameter("@ip_guid", System.Data.DbType.Guid, System.Guid.NewGuid().ToString());
            ds.Provider.AddParameter("@instance_guid", System.Data.DbType.Guid, instance_sid);
            ds.Provider.AddParameter("@process_guid", System.Data.DbType.Guid, process.SID);
            ds.Provider.AddParameter("@processid", System.Data.DbType.Int32, process.ID);
            ds.Provider.AddParameter("@p_name", System.Data.DbType.String, process.Name);
            ds.Provider.AddParameter("@p_desc", System.Data.DbType.String, process.Description);
            ds.Provider.AddParameter("@objective", System.Data.DbType.String, process.Objective);
            ds.Provider.AddParameter("@version", System.Data.DbType.String, process.Version.ToString());
            ds.Provider.AddParameter("@pubstatus", System.Data.DbType.String, process.PublishStatus.ToString());
            ds.Provider.AddParameter("@category_guid", System.Data.DbType.Guid, process.CategorySID);
            ds.Provider.AddParameter("@category_name", System.Data.DbType.String, process.CategoryBranch);
            ds.Provider.AddParameter("@style_template", System.Data.DbType.String, process.StyleTemplate);
            ds.Provider.AddParameter("@process_created_date", System.Data.DbType.DateTime, process._createddate);
            ds.Provider.AddParameter("@process_created_by", System.Data.DbType.Guid, process._createdby);
            ds.Provider.AddParameter("@process_modified_date", System.Data.DbType.DateTime, process._modifieddate);
            ds.Provider.AddParameter("@process_modified_by", System.Data.DbType.Guid, process._modifiedby);
            ds.Provider.AddParameter("@process_deleted_date", System.Data.DbType.DateTime, process._deleteddate);
            ds.Provider.AddParameter("@process_deleted_by", System.Data.DbType.Guid, process._deletedby);
            ds.Provider.AddParameter("@created_date", System.Data.DbType.DateTime, System.DateTime.UtcNow);
            ds.Provider.AddParameter("@created_by", System.Data.DbType.Guid, _token.UserID);
            ds.Provider.AddParameter("@completetime", System.Data.DbType.Int32, process.CompleteTime);
            ds.Provider.AddParameter("@completeinterval", System.Data.DbType.String, process.CompleteInterval.ToString());
            ds.Provider.AddParameter("@template", System.Data.DbType.Int16, process.IsTemplate == true ? 1 : 0);
            // Stores 1 or 0 from IsSystemProcess rather than the full mask, so which system bits
            // were set is not carried into the snapshot.
            ds.Provider.AddParameter("@system_process", System.Data.DbType.Int16, process.IsSystemProcess == true ? 1 : 0);
            ds.Provider.AddParameter("@settings", System.Data.DbType.Int16, process._settings);

            int rows = 0;
            try
            {
                rows = ds.Provider.ExecuteNonQuery(query);
            }
            catch (Exception e)
            {
                LogError(e, query);
            }
            return (rows);
        }

        public bool CacheProcessesInRedis(ProcessList processList)
        {
            foreach (Process p in processList)
            {
                this.CacheProcessInRedis(p);
            }

            return true;
        }

        public bool CacheProcessInRedis(Process p)
        {
            return true;
        }


        #endregion Instance Process methods

        /// <summary>
        /// Both outputs stay null when the process has no attachments. Otherwise they are lazy
        /// selections over the loaded attachment list.
        /// </summary>
        private void GetProcessAttachmentInfo(string process_sid, out IEnumerable<string> attachmentGuids, out IEnumerable<string> attachmentLinks)
        {
            attachmentLinks = null;
            attachmentGuids = null;
            Attachment.AttachmentService asvc = new Attachment.AttachmentService(_token);
            AttachmentList attList = asvc.List(process_sid, ObjectType.Process.ToString());
            if (attList.Count > 0)
            {
                // Each link is the name, or the file path when the name is empty, then a
                // backslash, a comma and the description. Example: "a.pdf" with "Spec" gives
                // "a.pdf\,Spec".
                attachmentLinks = attList.Select(a => (string.IsNullOrEmpty(a.Name) ? a.FilePath : a.Name) + "\\," + a.Description);
                attachmentGuids = attList.Select(a => a.SID);
            }
        }
        }

        #endregion Methods
    }
}
