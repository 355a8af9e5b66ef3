/*
 * Exposes workflow process metadata to callers as contract lists or as loosely typed object-array
 * rows, and saves edits back. Each public method builds its own engine or service objects from the
 * shared _userToken, so every read and write runs under the caller's identity and permission
 * checks. List methods build Filter objects, pass them to ProcessService.FilteredCacheList with a
 * permission level, convert each engine Process with Contracts.Process.Converter.Import, and wrap
 * the result. Detail methods load the full process, add attachment data from
 * GetProcessAttachmentInfo, and emit rows keyed by property name. SaveProcessDetail reads the same
 * row shape back and returns a fresh GetProcessDetail result after writing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Collections;
using Obvetro.Workflow.AppService;
using static Obvetro.Workflow.AppService.Contact;
using MelreTix.Service.Contracts;
using static MelreTix.Service.Contracts.Task;
using static MelreTix.Service.Contracts.Instance;
using static Obvetro.Workflow.AppService.Instance;
using static Obvetro.Workflow.AppService.Instance.Comment;
using static Obvetro.Workflow.AppService.Role;
using static MelreTix.Service.Contracts.Process;
using static MelreTix.Service.Contracts.Contact;
using static MelreTix.Service.Contracts.Role;
using static MelreTix.Service.Contracts.Category;
using static Obvetro.Workflow.AppService.Category;
using System.ServiceModel;
using System.ServiceModel.Activation;
using Obvetro.ObjConversionService;
using static Obvetro.Workflow.AppService.Process;
using static Obvetro.Workflow.AppService.Task;
using Process = Obvetro.Workflow.AppService.Process;
using PermissionType = Obvetro.Workflow.AppService.PermissionType;
using TaskType = Obvetro.Workflow.AppService.TaskType;
using PublishStatus = Obvetro.Workflow.AppService.PublishStatus;
using ObjectType = Obvetro.Workflow.AppService.ObjectType;
using FilterService = Obvetro.Workflow.AppService.FilterService;

namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        #region Task Types

        /// <summary>
        /// Returns rows of { lower-cased SID, type name }, sorted by name. A mapping whose SID has
        /// no counterpart in the cached task type list is dropped.
        /// </summary>
        public object[][] GetTaskTypes()
        {
            // The task type mappings come from application-wide data, loaded from the templates on
            // first use; only mappings whose SID also appears in the caller's cached task types are
            // returned, matched without regard to case.
            List<TaskTypeMapping> tskMap = new TaskEngine(_userToken).GetTaskTypeMappings();
            // Loaded once per call so that the Exists check below searches an in-memory list
            // rather than calling the service for each mapping.
            List<TaskType> taskTypes = new TaskTypeService(_userToken).ListCached();

            return tskMap.Where(tt =>
            {
                return taskTypes.Exists(delegate(TaskType ty)
                {
                    // Case-insensitive, so a mapping SID "ABC" matches a cached type "abc". The
                    // output SID is then lower-cased, so callers always get one spelling.
                    return ty.SID.Equals(tt.SID, StringComparison.OrdinalIgnoreCase);
                });
            }).OrderBy(t => t.TaskType.Name).Select(tt => new object[] { tt.SID.ToLowerInvariant(), tt.TaskType.Name }).ToArray();
        }
        #endregion

        #region Process

        /// <summary>
        /// Returns every process the caller may see at the given permission level, with no category
        /// filter and no paging. TotalItemCnt is simply the item count.
        /// </summary>
        public MelreTix.Service.Contracts.Process.List GetProcesses(string permissionType)
        {
            PermissionType viewType = PermissionType.ViewConfig;
            if (!String.IsNullOrEmpty(permissionType))
            {
                // Enum.Parse is case-sensitive here and throws for a name that is not a
                // PermissionType member. An empty or null argument keeps ViewConfig.
                viewType = (PermissionType)Enum.Parse(typeof(PermissionType), permissionType);
            }
            List<MelreTix.Service.Contracts.Process> procList = new List<MelreTix.Service.Contracts.Process>(new ProcessService(_userToken).FilteredCacheList(null, viewType, false).Select(process=>Contracts.Process.Converter.Import(process)));

            MelreTix.Service.Contracts.Process.List procs = new Contracts.Process.List();
            procs.TotalItemCnt = procList.Count;
            procs.Items = procList;
            return procs;
        }

        /// <summary>
        /// Lists the processes in one category that the caller can manage, optionally narrowed to
        /// one publish status, sorted by name without regard to case.
        /// </summary>
        public MelreTix.Service.Contracts.Process.List AdministerProcessesByCategory(string category_sid, string publish_status)
        {
            ProcessService service = new ProcessService(_userToken);
            List<Filter> filters = new List<Filter>();
            Filter sf = new Filter();
            sf.Field = "CategorySID";
            sf.Data = new FilterData();
            sf.Data.Type = "string";
            sf.Data.Comparison = "eq";
            sf.Data.Value = category_sid;
            // A single equality filter on CategorySID. The Manage permission passed below excludes
            // processes the caller can only view.
            filters.Add(sf);

            System.Collections.Generic.IEnumerable<Process> processList = service.FilteredCacheList(filters, PermissionType.Manage, false);
            List<MelreTix.Service.Contracts.Process> procList;

            // Both an empty status and "any", in any letter case, skip status filtering.
            if (String.IsNullOrEmpty(publish_status) || publish_status.ToLower() == "any")
            {
                procList = new List<MelreTix.Service.Contracts.Process>(processList.Select(process => Contracts.Process.Converter.Import(process)));
            }
            else
            {
                // The status string is parsed inside the Where lambda, so it is parsed once per
                // process. With an empty category the lambda never runs, and an invalid status
                // name does not throw.
                procList = new List<MelreTix.Service.Contracts.Process>(processList.Where(p => p.PublishStatus == (PublishStatus)Enum.Parse(typeof(PublishStatus), publish_status)).Select(process => Contracts.Process.Converter.Import(process)));
            }

            // Sorting on the lower-cased name puts "alpha" before "Beta", which an ordinal compare
            // of the raw names would reverse.
            procList = procList.OrderBy(p => p.Name.ToLowerInvariant()).ToList();

            MelreTix.Service.Contracts.Process.List procs = new Contracts.Process.List();
            procs.TotalItemCnt = procList.Count;
            procs.Items = procList;
            return procs;
        }

        /// <summary>
        /// Like AdministerProcessesByCategory but at ViewConfig level, and with an optional
        /// "request" view that keeps only processes shown in the start menu.
        /// </summary>
        public MelreTix.Service.Contracts.Process.List GetProcessesByCategory(string category_sid, string viewMode)
        {
            ProcessService service = new ProcessService(_userToken);

            int category_id = 0;
            // Callers may pass a numeric category ID instead of a SID. For example, "12" is parsed
            // and replaced with the SID that CategoryService reports for ID 12. Any non-numeric
            // string is used as a SID unchanged.
            if (int.TryParse(category_sid, out category_id))
            {
                category_sid = new CategoryService(_userToken).GetSidFromId(category_id);
            }

            List<Filter> filters = new List<Filter>();
            Filter sf = new Filter();
            sf.Field = "CategorySID";
            sf.Data = new FilterData();
            sf.Data.Type = "string";
            sf.Data.Comparison = "eq";
            sf.Data.Value = category_sid;
            filters.Add(sf);

            List<MelreTix.Service.Contracts.Process> procList = new List<MelreTix.Service.Contracts.Process>(service.FilteredCacheList(filters, PermissionType.ViewConfig, false).Select(process => Contracts.Process.Converter.Import(process)));

            procList = procList.OrderBy(p => p.Name.ToLowerInvariant()).ToList();

            // Only the value "request", in any case, triggers the start-menu filter. A null
            // viewMode or any other value returns all visible processes.
            if (viewMode!=null && viewMode.Equals("request", StringComparison.OrdinalIgnoreCase))
            {
                // RemoveAll keeps the relative order of the remaining items, so the name sort done
                // above still holds.
                procList.RemoveAll(p => (p.DisplayInStartMenu == false));

            }

            MelreTix.Service.Contracts.Process.List procs = new Contracts.Process.List();
            procs.TotalItemCnt = procList.Count;
            procs.Items = procList;
            return procs;
        }

        /// <summary>
        /// Takes the caller's serialized filters and always adds an IsSystemProcess = true
        /// condition joined with "and", so only system processes can come back.
        /// </summary>
        public MelreTix.Service.Contracts.Process.List GetSystemProcessList(string filters)
        {
        
            //Filter for isSystemProcess = true + user filters
            ProcessService service = new ProcessService(_userToken);
            
            List<Filter> Filters = FilterService.Deserialize(filters);
            // When the filter string yields no list, the system-process condition is the only
            // filter applied.
            if (Filters == null)
                Filters = new List<Filter>();
            Filter sf = new Filter();
            sf.Conjunction = "and";
            sf.Data = new FilterData();
            sf.Field = "IsSystemProcess";
            sf.Data.Type = "bool";
            sf.Data.Comparison = "eq";
            sf.Data.Value = "true";
            Filters.Add(sf);


            List<MelreTix.Service.Contracts.Process> procList = new List<MelreTix.Service.Contracts.Process>(service.FilteredCacheList(Filters, PermissionType.ViewConfig, false).Select(process => Contracts.Process.Converter.Import(process)));

            MelreTix.Service.Contracts.Process.List procs = new Contracts.Process.List();
            procs.TotalItemCnt = procList.Count;
            procs.Items = procList;
            // This sort uses the default string comparer on Name rather than the lower-cased key
            // used elsewhere. The count was taken before sorting, but sorting does not change it.
            procs.Items = procs.Items.OrderBy(process => process.Name).ToList();
            
            return procs;
        }


        /// <summary>
        /// Finds the process flagged for one SystemProcessType by filtering on the matching boolean
        /// field and returns the first one visible at ViewConfig level.
        /// </summary>
        public MelreTix.Service.Contracts.Process GetSystemProcess(string systemprocesstype)
        {
            ProcessService service = new ProcessService(_userToken);

            var conditions = new List<Obvetro.Workflow.AppService.Filter>();

            var filter = new Obvetro.Workflow.AppService.Filter();

            // Enum.Parse throws for a name that is not a SystemProcessType member, so an unknown
            // type fails before any lookup.
            SystemProcessType processtype = (SystemProcessType)Enum.Parse(typeof(SystemProcessType), systemprocesstype);

            // Each case names the boolean process field that marks that kind of system process.
            // For example, "PasswordChange" filters on IsPasswordChangeProcess = true.
            switch (processtype)
            {
                case SystemProcessType.Feedback:
                    filter.Field = "IsFeedbackProcess";
                    break;

                case SystemProcessType.ProfileUpdate:
                    filter.Field = "IsProfileUpdateProcess";
                    break;
                
                case SystemProcessType.PasswordChange:
                    filter.Field = "IsPasswordChangeProcess";
                    break;

                case SystemProcessType.UserRegistration:
                    filter.Field = "IsUserRegistrationProcess";
                    break;

                case SystemProcessType.ObvetroOrientation:
                    filter.Field = "IsObvetroOrientationProcess";
                    break;

                case SystemProcessType.Delegation:
                    filter.Field = "IsDelegationProcess";
                    break;
            }

            filter.Data = new FilterData();
            filter.Data.Type = "bool";
            filter.Data.Value = "true";
            conditions.Add(filter);

            List<MelreTix.Service.Contracts.Process> procList = new List<MelreTix.Service.Contracts.Process>(service.FilteredCacheList(conditions, PermissionType.ViewConfig, false).Select(process => Contracts.Process.Converter.Import(process)));

            MelreTix.Service.Contracts.Process.List procs = new Contracts.Process.List();
            procs.TotalItemCnt = procList.Count;
            procs.Items = procList;

            // Returns only the first match. If no visible process carries the flag, indexing the
            // empty list throws.
            return procs.Items[0];
        }



        /// <summary>
        /// Converts the process to the contract type. A lookup that returns null, whether the
        /// process is missing or access is refused, becomes an exception with one combined message.
        /// </summary>
        public MelreTix.Service.Contracts.Process GetProcess(string sid, string permissionType)
        {
            var Process=GetProcessByPermission(sid, permissionType);
            if (Process == null)
                throw new Exception("Process does not exist or you do not have permission to access it.");
            return MelreTix.Service.Contracts.Process.Converter.Import(Process);
        }

        /// <summary>
        /// Reads from the process cache and returns only the name. It does no permission filtering
        /// of its own beyond what the service applies.
        /// </summary>
        public string GetProcessName(string process_sid)
        {
            ProcessService service = new ProcessService(_userToken);
            Process process = service.SelectCached(process_sid);
            return process.Name;
        }

        /// <summary>
        /// Builds the { key, value } pairs used when starting a request. Optional entries are added
        /// only when non-empty, so consumers must look rows up by key, not by position.
        /// </summary>
        public object[][] GetProcessStartDetail(string sid)
        {
            List<object[]> objProperties = new List<object[]>();

            ProcessService ProcServ = new ProcessService(_userToken);
            InstanceService iis = new Obvetro.Workflow.AppService.Instance.InstanceService(_userToken);

            // The second argument to Select loads the full process record. The first element of
            // the result is taken.
            Obvetro.Workflow.AppService.Process pl = (ProcServ.Select(sid, true))[0];

            if (pl == null)
                return null;
            
            objProperties.Add(new object[] { "ID", pl.ID });
            objProperties.Add(new object[] { "SID", pl.SID });
            objProperties.Add(new object[] { "Name", pl.Name });
            objProperties.Add(new object[] { "CategorySID", pl.CategorySID });
            objProperties.Add(new object[] { "CategoryName", pl.Category });
            
            if (!String.IsNullOrEmpty(pl.Description))
            {
                objProperties.Add(new object[] { "Description", pl.Description });
            }
            if (!String.IsNullOrEmpty(pl.Objective))
            {
                objProperties.Add(new object[] { "Objective", pl.Objective });
            }

            IEnumerable<string> attachmentStringSplitted = null;
            IEnumerable<string> guids = null;
            // Fills two parallel sequences: display strings for the attachments and their GUIDs. A
            // null display sequence means the process has no attachments, and both rows are then
            // omitted.
            GetProcessAttachmentInfo(pl.SID, out guids, out attachmentStringSplitted);
            
            if (attachmentStringSplitted != null)
            {
                // The C# literal "\\|" is the two-character separator backslash-pipe. Here the
                // GUIDs use the same separator, while GetProcessDetail and GetProcessSummary join
                // GUIDs with commas.
                var attachments = String.Join("\\|", attachmentStringSplitted.ToArray());
                objProperties.Add(new object[] { "Attachments", attachments });

                var attachmentGuids = String.Join("\\|", guids.ToArray());
                objProperties.Add(new object[] { "AttachmentGuids", attachmentGuids });



            }
            if (!String.IsNullOrEmpty(pl.ProcessInfoURL))
            {
                objProperties.Add(new object[] { "ProcessInfoURL", pl.ProcessInfoURL });
            }
            // Boolean flags are sent as strings via ToString, so consumers receive "True" or
            // "False".
            objProperties.Add(new object[] { "BypassStart", pl.BypassStart.ToString() });
            // Preview is offered only when the engine reports that the first task is assigned to
            // the requester.
            objProperties.Add(new object[] { "Previewable", iis.IsFirstTaskAssignedToRequester(pl.SID, false).ToString() });
            if (!String.IsNullOrEmpty(pl.StyleTemplate))
            {
                objProperties.Add(new object[] { "StyleTemplate", pl.StyleTemplate });
            }
            objProperties.Add(new object[] { "CanLaunchChild", pl.CanLaunchChild.ToString() });
         
            objProperties.Add(new object[] { "CanCancelRequest", pl.CanCancelRequest.ToString()});
            
            // Copying is offered only when the process allows it and its first task is a form. If
            // either check is false, "False" is sent.
            bool showCopyRequest = pl.CanCopyRequest
                        && iis.IsFirstTaskAForm(pl.SID, false);
            objProperties.Add(new object[] { "CanCopyRequest", showCopyRequest.ToString() });

            return objProperties.ToArray();
        }

        /// <summary>
        /// Returns the fixed 29-row editor grid for one process. Each row is { key, label, display
        /// value, read-only flag } with an optional fifth raw value, or null if the permission
        /// lookup yields no process.
        /// </summary>
        public object[][] GetProcessDetail(string sid, string permissionType)
        {
            ProcessService ProcServ = new ProcessService(_userToken);

            //use view permissions if none provided
            PermissionType pt = PermissionType.ViewConfig;
            if (!String.IsNullOrEmpty(permissionType))
            {
                pt = (PermissionType)Enum.Parse(typeof(PermissionType), permissionType);
            }

            // The list by ID applies the permission level. Only the first element is examined, and
            // a null there makes the method return null.
            List<Process> pcs = ProcServ.List(sid, ProcessFilterType.ById, pt);
            Process pl = pcs[0];
            if (pl != null)
            {
                ContactService cs = new ContactService(_userToken);
                //load full process with styletemplate field
                pl = (ProcServ.Select(pl.SID, true))[0];
                StyleTemplateService sts = new StyleTemplateService();

                // Matches the process's template file name case-insensitively against the
                // available templates. When nothing matches, DefaultIfEmpty supplies an empty
                // StyleTemplate so First does not throw.
                var copyTemplate = (from template in sts.ListTemplates(_userToken)
                                        where template.TemplateFile.Equals(pl.StyleTemplate, StringComparison.OrdinalIgnoreCase)
                                     select template).DefaultIfEmpty(new StyleTemplate()).First();
                // When the chosen template has a null name, as checked for the empty placeholder,
                // the first listed template is shown instead. The grid therefore always names a
                // template if any exist.
                if (copyTemplate.TemplateName == null)
                    copyTemplate = sts.ListTemplates(_userToken).First();

                IEnumerable<string> attachmentStringSplitted = null;
                IEnumerable<string> attachmentGuids = null;
                GetProcessAttachmentInfo(pl.SID, out attachmentGuids, out attachmentStringSplitted);

                // Slot positions are fixed and consumers may rely on them. Adding or removing a
                // row means renumbering every later index and the array size.
                object[][] objProperties = new object[29][];
                objProperties[0] = new object[] { "ID", "ID", pl.ID, true };
                objProperties[1] = new object[] { "Name", "Name", pl.Name, false };
                objProperties[2] = new object[] { "Version", "Version", pl.Version, true };
                // The fifth element carries the enum's numeric value alongside its name, so a
                // client can set a selection without parsing text.
                objProperties[3] = new object[] { "PublishStatus", "Publish Status", pl.PublishStatus.ToString(), false, (int)pl.PublishStatus };
                objProperties[4] = new object[] { "CategorySID", "Category", pl.Category, false, pl.CategorySID };
                objProperties[5] = new object[] { "Description", "Description", pl.Description, false };
                objProperties[6] = new object[] { "StyleTemplate", "Style Template", copyTemplate.TemplateName, false, copyTemplate.TemplateFile };
                objProperties[7] = new object[] { "Objective", "Objective", pl.Objective, false };
                objProperties[8] = new object[] { "ProcessInfoURL", "Information URL", pl.ProcessInfoURL, false };
                // Display names are joined with backslash-pipe. The fifth element holds the GUIDs
                // joined with commas, and both are null when there are no attachments.
                objProperties[9] = new object[] { "Attachments", "Attachments", attachmentStringSplitted != null ? String.Join("\\|", attachmentStringSplitted.ToArray()) : null, true, attachmentGuids != null ? String.Join(",", attachmentGuids.ToArray()) : null };
                objProperties[10] = new object[] { "AllowProcessComments", "Allow Comments", pl.AllowProcessComments, false };
                objProperties[11] = new object[] { "AllowDynamicLaunch", "Allow Ad-hoc Related Requests", pl.CanLaunchChild, false };
                objProperties[12] = new object[] { "AllowCopyRequest", "Allow Request to be Copied", pl.CanCopyRequest, false };
                objProperties[13] = new object[] { "AllowCancelRequest", "Allow Request to be Cancelled", pl.CanCancelRequest, false };
                objProperties[14] = new object[] { "DisplayInStartMenu", "Visible to Desktop Users Starting New Request", pl.DisplayInStartMenu, false };
                objProperties[15] = new object[] { "ExposeMobile", "Visible to Mobile App Users Starting New Request", pl.ExposeMobile, false };
                objProperties[16] = new object[] { "HideInStandardUI", "Hide in My Tasks and My Requests Widgets", pl.HideInStandardUI, false };
                objProperties[17] = new object[] { "BypassStart", "Skip Start Request Entry", pl.BypassStart, false };
                objProperties[18] = new object[] { "HideFlowTab", "Hide Flow Tab In Requests/Tasks", pl.HideFlowTab, false };

                string daysHoursMinutesString = "";
                if (!String.IsNullOrEmpty(pl.CompleteTime))
                {
                    // CompleteTime is stored as a whole number of minutes. int.Parse throws if the
                    // stored text is not an integer.
                    int totalMinutes = int.Parse(pl.CompleteTime);
                    int displayUnitNumeric = totalMinutes;
                    // The largest unit that divides evenly is used. For example, 2880 gives "2
                    // days", 120 gives "2 hours" and 90 stays "90 minutes". Days are tested first,
                    // so 1440 is "1 days", and 0 comes out as "0 days".
                    if (totalMinutes % 1440 == 0)
                    {
                        displayUnitNumeric = totalMinutes / 1440;
                        daysHoursMinutesString = displayUnitNumeric.ToString() + " days";
                    }
                    else if (totalMinutes % 60 == 0)
                    {
                        displayUnitNumeric = totalMinutes / 60;
                        daysHoursMinutesString = displayUnitNumeric.ToString() + " hours";
                    }
                    else
                    {
                        daysHoursMinutesString = displayUnitNumeric.ToString() + " minutes";
                    }
                }
                // The friendly text is for display, and the raw minute string is passed as the
                // fifth element for editing.
                objProperties[19] = new object[] { "CompleteTime", "This process should be completed in...", daysHoursMinutesString, false, pl.CompleteTime };
                objProperties[20] = new object[] { "EmailUrlOverride", "Email URL Override", pl.EmailUrlOverride, false };
                objProperties[21] = new object[] { "EmailFromOverride", "Email From Override", pl.EmailFromOverride, false };
                objProperties[22] = new object[] { "CreatedDate", "Created", pl.CreatedDate, true };
                if (!String.IsNullOrEmpty(pl.CreatedBy))
                {
                    // The stored creator SID is resolved to a display name through the contact
                    // service. A missing SID leaves the value null.
                    objProperties[23] = new object[] { "CreatedByName", "Created By", cs.GetNameFromSid(pl.CreatedBy), true };
                }
                else
                {
                    objProperties[23] = new object[] { "CreatedByName", "Created By", null, true };
                }

                // DateTime.MinValue is treated as "never modified" and sent as null rather than as
                // the minimum date.
                if (pl.ModifiedDate != DateTime.MinValue)
                {
                    objProperties[24] = new object[] { "ModifiedDate", "Last Modified", pl.ModifiedDate, true };
                }
                else
                {
                    objProperties[24] = new object[] { "ModifiedDate", "Last Modified", null, true };
                }

                if (!String.IsNullOrEmpty(pl.ModifiedBy))
                {
                    objProperties[25] = new object[] { "ModifiedByName", "Modified By", cs.GetNameFromSid(pl.ModifiedBy), true };
                }
                else
                {
                    objProperties[25] = new object[] { "ModifiedByName", "Modified By", null, true };
                }
                objProperties[26] = new object[] { "SID", "SID", pl.SID, true };
                objProperties[27] = new object[] { "ObjectPermissions", "Permissions", pl.ObjectPermissions, true };
                objProperties[28] = new object[] { "RestrictAccessToParticipants", "Restrict access to participants", pl.RestrictAccessToParticipants, false };
                return objProperties;
            }
            return null;
        }

        /// <summary>
        /// Returns a small grid whose first row holds column headers, flagged by ColumnHeaders =
        /// true. Each later row is { property, label, display text, raw value, read-only, visible
        /// }.
        /// </summary>
        public ObjectArrayList GetProcessAdvancedSettings(string sid, string permission_type)
        {
            ProcessService ProcServ = new ProcessService(_userToken);

            //use view permissions if none provided
            PermissionType pt = PermissionType.ViewConfig;

            if (!String.IsNullOrEmpty(permission_type))
            {
                pt = (PermissionType)Enum.Parse(typeof(PermissionType), permission_type);
            }

            List<Process> pcs = ProcServ.List(sid, ProcessFilterType.ById, pt);
            Process pl = pcs[0];
            if (pl != null)
            {
                List<object[]> objProperties = new List<object[]>();
                objProperties.Add(new object[] { "Property", "Label", "Text", "Value", "ReadOnly", "Visible" });
                // The boolean is shown as "Yes"/"No" text for display, with the raw value kept in
                // the Value column.
                objProperties.Add(new object[] { "IgnoreIterationCnt", "Optimize execution for multiple loopbacks", (pl.IgnoreIterationCnt ? "Yes" : "No"), pl.IgnoreIterationCnt, false, true });
                
                // Permissions travel with the grid as read-only and not visible, so they reach the
                // client without being displayed.
                objProperties.Add(new object[] { "ObjectPermissions", "Permissions", null, pl.ObjectPermissions, true, false });

                ObjectArrayList generalList = new ObjectArrayList()
                {
                    Items = objProperties,
                    ColumnHeaders = true
                };
                return generalList;
            }
            return null;
        }

        /// <summary>
        /// Gives a read-only summary as { key, label, value } rows. Empty optional fields are
        /// skipped.
        /// </summary>
        public object[][] GetProcessSummary(string sid, string permissionType)
        {
            Process pl = GetProcessByPermission(sid, permissionType);
            if (pl != null)
            {
                ProcessService service = new ProcessService(_userToken);
                // Reloads the full record after the permission check, because the permission
                // lookup result is not used for the detail fields.
                pl = (service.Select(pl.SID, true))[0];

                List<object[]> objProperties = new List<object[]>();

                IEnumerable<string> attachmentStringSplitted = null;
                IEnumerable<string> guids = null;
                GetProcessAttachmentInfo(pl.SID, out guids, out attachmentStringSplitted);
                

                objProperties.Add(new object[] { "ID", "ID", pl.ID });
                objProperties.Add(new object[] { "Name", "Name", pl.Name });
                objProperties.Add(new object[] { "CategorySID", "Category", pl.Category });
                if (!String.IsNullOrEmpty(pl.Description))
                {
                    objProperties.Add(new object[] { "Description", "Description", pl.Description });
                }
                if (!String.IsNullOrEmpty(pl.Objective))
                {
                    objProperties.Add(new object[] { "Objective", "Objective", pl.Objective });
                }
                if (attachmentStringSplitted != null)
                {
                    // This is the only row with five elements: a read-only flag and the
                    // comma-joined GUIDs follow the backslash-pipe joined display names.
                    objProperties.Add(new object[] { "Attachments", "Attachments", String.Join("\\|", attachmentStringSplitted.ToArray()), true, String.Join(",", guids.ToArray()) });
                }
                if (!String.IsNullOrEmpty(pl.ProcessInfoURL))
                {
                    objProperties.Add(new object[] { "ProcessInfoURL", "Information URL", pl.ProcessInfoURL });
                }

                return objProperties.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Saves edits sent in the GetProcessDetail row shape. Row 0 must hold the process SID at
        /// index 1. The key of the last row chooses which kind of save runs, and the refreshed
        /// 29-row detail grid is returned.
        /// </summary>
        public object[][] SaveProcessDetail(object[][] detailSettings, string apply_instance)
        {
            ProcessService ProcServ = new ProcessService(_userToken);

            Process pl = (ProcServ.Select(detailSettings[0][1] as string))[0];
            // Edit rights on either the process itself or its category are enough, and only a lack
            // of both is refused.
            if (!((BaseService)ProcServ).CheckPermissions(ObjectType.Process, pl.SID, PermissionType.Edit) && !((BaseService)ProcServ).CheckPermissions(ObjectType.Process, pl.CategorySID, PermissionType.Edit))
                throw new Exception("Permission to edit denied");

            // Promoting to Production is checked against the instance's limit on production
            // processes. The check looks only at row 1, so the status edit must arrive in that
            // position.
            if (detailSettings[1][0] as string == "PublishStatus" && detailSettings[1][1] as string == "Production" && !_userToken.GetDataInstance().CanAddProcess())
                throw new Exception("Permission Denied: Maximum number of production Processes.");

            // An attribute-settings save writes nothing to the process record. It only adds the
            // email-launch attributes when the settings string contains "EMAILLAUNCH;", then
            // returns the current detail.
            if (detailSettings[detailSettings.Length - 1][0] as string == "ProcessAttributeSettings")
            {
                ProcessAttributeSettingService service = new ProcessAttributeSettingService(_userToken);
                string attributes = detailSettings[detailSettings.Length - 1][1] as string;
                if (!String.IsNullOrEmpty(attributes) && attributes.IndexOf("EMAILLAUNCH;")!=-1)
                    service.AddEmailAttributesToProcess(pl.SID);

                return GetProcessDetail(pl.SID, PermissionType.ViewConfig.ToString());
            }
            else if (detailSettings[detailSettings.Length - 1][0] as string != "ProcessInfoURL" && detailSettings[detailSettings.Length - 1][0] as string != "EmailUrlOverride" && detailSettings[detailSettings.Length - 1][0] as string != "EmailFromOverride")     
            {
                // Every key other than the three single-field keys goes through the bulk update.
                // Instances are also updated only when apply_instance is "true", in any case.
                Process process = ProcServ.UpdateProcessDetail(detailSettings, (apply_instance != null && apply_instance.Equals("true", StringComparison.OrdinalIgnoreCase)));
                return GetProcessDetail(process.SID, PermissionType.ViewConfig.ToString());
            }
            else
            {
                //Got the Process
                ProcessList pl2 = ProcServ.Select(detailSettings[0][1] as string, true);
                // For the single-field keys, the new value is read from row 1, index 1. The full
                // record is loaded, that one field is set, and the record is saved with
                // UpdateWithMetaData.
                if (detailSettings[detailSettings.Length - 1][0] as string == "EmailUrlOverride")
                {
                    pl2[0].EmailUrlOverride = detailSettings[1][1] as string;
                    pl2[0].HasEmailUrlOverride = true;
                }
                else if (detailSettings[detailSettings.Length - 1][0] as string == "EmailFromOverride")
                {
                    pl2[0].EmailFromOverride = detailSettings[1][1] as string;
                    pl2[0].HasEmailUrlOverride = true;
                }
                else
                {
                    pl2[0].ProcessInfoURL = detailSettings[1][1] as string;
                }
                ProcServ.UpdateWithMetaData(pl2[0]);
                return GetProcessDetail(pl2[0].SID, PermissionType.ViewConfig.ToString());
            }




 
        }

        #endregion

    }
}
