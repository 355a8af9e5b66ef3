/*
 * Builds the flat rows (object[][], plus one dictionary and one JSON form) that callers get when
 * they ask the task engine about processes, tasks, instances, recipients, contacts, groups,
 * question searches and forms. Each method creates its own service objects from the shared _token,
 * so the calls carry the caller's token and need no set order. SetPrefillDescriptions is the
 * longest path. It rebuilds prefill rows with a readable description made from task names,
 * question labels, task mappings and data object column labels, and it calls
 * GetProcessTasksForTask to scan sibling tasks. The recipient methods share GetTaskRecipientList,
 * which sorts instance tasks and evaluates dynamic recipients before it loads contacts.
 * UpdateUserProfile maps a key row and a value row onto a ContactProfile by reflection, then
 * inserts or updates it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json;

namespace Obvetro.Workflow.AppService
{
    public partial class TaskEngine : BaseService
    {
        /// <summary>
        /// Takes rows of [TaskSID, Ordinal, PrefillType, PrefillField] and returns six-column rows
        /// of [TaskSID, Ordinal, PrefillType, PrefillField, Value, Description]. Value and ClientID
        /// are not copied from the input rows. The description starts as the string value of the
        /// parsed ConditionFieldType, and each branch appends " - " segments. For example, a "Task"
        /// prefill whose PrefillField is the SID of a task named Review ends as "&lt;type text&gt;
        /// - Review".
        /// </summary>
        private object[][] SetPrefillDescriptions(object[][] prefills, string process_sid)
        {
            // A null input returns null without any service being created.
            if (prefills != null)
            {
                // pf[1] is unboxed straight to int, so the ordinal must arrive as a boxed int; a
                // long or a numeric string throws InvalidCastException.
                List<TaskPrefill> newPrefills = new List<TaskPrefill>(prefills.Select(pf => new TaskPrefill()
                {
                    TaskSID = pf[0] as string,
                    Ordinal = (int)pf[1],
                    PrefillType = pf[2] as string,
                    PrefillField = pf[3] as string,               
                }));

                //Get all tasks for the process
                var taskServ = new Task.TaskService(this._token);
                // The process's tasks are fetched once, and every prefill's task lookup below
                // searches this list.
                var allTasks = taskServ.FullList(process_sid);

                // These services are created once outside the loop, and every prefill shares them.
                var questServ = new FormBuilder.Question.QuestionService(this._token);
                var taskMappingServ = new TaskMappingService(this._token);
                var attrService = new TaskAttributeService(this._token);

                //for the matched sections (task groups and tasks) get the labels
                newPrefills.ForEach(tp =>
                {
                    // Enum.Parse is case-sensitive and throws ArgumentException on an unknown
                    // PrefillType, which ends the whole method and not just that row.
                    ConditionFieldType cFieldType = (ConditionFieldType) Enum.Parse(typeof(ConditionFieldType), tp.PrefillType);
                    // This text is the base of every description; the branches below only append
                    // to it.
                    string sTypeDescription = StringEnum.GetStringValue(cFieldType);

                    // Any enum member whose name starts with "Task" comes here when TaskSID is
                    // set, and that includes ConditionFieldType.Task itself. So the Task branch
                    // further down runs only when TaskSID is empty.
                    if (!string.IsNullOrEmpty(tp.TaskSID) && cFieldType.ToString().StartsWith("Task"))
                    {
                        //Find Task
                        var matchTask = allTasks.Where(t => t.SID.Equals(tp.TaskSID)).FirstOrDefault();
                        // When TaskSID matches no task in the process, nothing is appended, not
                        // even PrefillField, so the description is only the type text.
                        if (matchTask != null)
                        {
                            sTypeDescription += " - " + matchTask.Name;
                            // Only Task_Input prefills look at the task's type. Other
                            // Task-prefixed types append the raw PrefillField instead.
                            if (cFieldType == ConditionFieldType.Task_Input) 
                            {
                                // For this task type, PrefillField is used as a question SID and
                                // the question's label is appended.
                                if (matchTask.TaskTypeSID.Equals("B5AA194F-6A24-4C3E-949B-327413961AE8", StringComparison.OrdinalIgnoreCase))
                                {
                                    var question = questServ.Select(tp.PrefillField).FirstOrDefault();
                                    if (question != null)
                                    {
                                        sTypeDescription += " - " + question.Label;
                                    }
                                    else {
                                        sTypeDescription += " - (Question does not exist)";
                                    }
                                  
                                }else if (matchTask.TaskTypeSID.Equals("322ffece-654f-49e4-bb5c-4ae41768d5be", StringComparison.OrdinalIgnoreCase) 
                                   || matchTask.TaskTypeSID.Equals("f66d2c1f-21ee-49a8-a8ca-3aa870a3ab77", StringComparison.OrdinalIgnoreCase)
                                    || matchTask.TaskTypeSID.Equals("dd235890-9dfe-11e2-8cd8-7dab4fba8719", StringComparison.OrdinalIgnoreCase))
                                {
                                    //First try for exact task match
                                    /*if context column is not blank then use it like task mapping table primary key*/
                                    var matchedMapping = taskMappingServ.Select(tp.TaskSID, !string.IsNullOrEmpty(tp.ClientID) ?  tp.ClientID : tp.PrefillField);
                                    // The mapping above is looked up by the task SID plus ClientID
                                    // when ClientID is set, and by PrefillField otherwise. A hit
                                    // appends the mapping's text for any of the three task types
                                    // in this group.
                                    if (matchedMapping != null)
                                    {
                                        sTypeDescription += " - " + matchedMapping.Text;
                                    }
                                    else if (matchTask.TaskTypeSID.Equals("f66d2c1f-21ee-49a8-a8ca-3aa870a3ab77", StringComparison.OrdinalIgnoreCase))
                                    {
                                        //Find tasks that use the same form sid and then check for mapping
                                        var attr = attrService.List(tp.TaskSID, null).Find(ta=> ta.KeyID == "Form ID");
                                        // Only one of the three types gets a fallback after a
                                        // miss. Its "Form ID" attribute value becomes the key for
                                        // finding other tasks in the process that carry the same
                                        // form, and a missing attribute appends "(Mapping does not
                                        // exist)" at once.
                                        if (attr !=null)
                                        {
                                            string sFormSID = attr.Value;

                                            // The rows hold only user-ranked tasks, laid out as
                                            // [SID, Name, TaskTypeSID, TaskTypeName,
                                            // ExecutionMode], so column 0 is the task SID and
                                            // column 2 its type SID.
                                            object[][] otasks = GetProcessTasksForTask(process_sid);
                                            bool bFound = false;
                                            for (int i=0; i<otasks.Length; i++)
                                            {
                                                object[] task = otasks[i];
                                                string sTaskSID = task[0] as string;
                                                // This comparison uses == and is therefore
                                                // case-sensitive, unlike the OrdinalIgnoreCase
                                                // checks above, so the type SID in the row must
                                                // match this text exactly.
                                                if (task[2] as string == "322ffece-654f-49e4-bb5c-4ae41768d5be")
                                                {
                                                    //if uses the same form
                                                    var attr2 = attrService.List(sTaskSID, null).Find(ta => ta.KeyID == "FormID");
                                                    // Only candidates whose "FormID" attribute equals
                                                    // sFormSID are tried. Each candidate appends its own
                                                    // segment, so two matching tasks add two " - "
                                                    // parts.
                                                    if (attr2 !=null && attr2.Value == sFormSID)
                                                    {
                                                        //try for mapping
                                                        //use context column if not blank
                                                        matchedMapping = taskMappingServ.Select(sTaskSID, !string.IsNullOrEmpty(tp.ClientID) ? tp.ClientID : tp.PrefillField);
                                                        // The lookup key is chosen the same way as for the
                                                        // original task, but it is paired with the candidate
                                                        // task's SID.
                                                        if (matchedMapping != null)
                                                        {
                                                            // bFound is set only on a mapping hit. If no
                                                            // candidate hits, one more "(Mapping does not
                                                            // exist)" is appended after the loop.
                                                            bFound = true;
                                                            sTypeDescription += " - " + matchedMapping.Text; 
                                                        }
                                                        else {
                                                            sTypeDescription += " - (Mapping does not exist)";
                                                        }
                                                   
                                                    }
                                                }

                                            }
                                            //Did not find anything
                                            if (!bFound)
                                            {
                                                sTypeDescription += " - (Mapping does not exist)";
                                            }
                                        }
                                        else {
                                            sTypeDescription += " - (Mapping does not exist)";
                                        }
                                    }
                                    else
                                    {
                                        sTypeDescription += " - (Mapping does not exist)";
                                    }
                                }
                                else if (tp.PrefillField.StartsWith("DATAOBJECT;")) {
                                    // For task types outside the two groups above, a PrefillField
                                    // starting with "DATAOBJECT;" names a data object column. The
                                    // task's DataObjectTypeSid attribute gives the type whose
                                    // columns are searched.
                                    var attr3 = attrService.List(tp.TaskSID, null).Find(ta => ta.KeyID == "DataObjectTypeSid");
                                    if (attr3 != null)
                                    {
                                        // Removes the marker text, so "DATAOBJECT;COL1" becomes
                                        // "COL1". Replace removes every occurrence, not just the
                                        // leading one.
                                        string sDataObjectProperty = tp.PrefillField.Replace("DATAOBJECT;", "");
                                        DataObjectAttributeValueService valService = new DataObjectAttributeValueService(_token);
                                        // The first column whose ColumnSID equals the stripped
                                        // property supplies the label.
                                        var valueFound = valService.ListAttributesForDataObject(attr3.Value, null, null).Where(a => a.ColumnSID == sDataObjectProperty).FirstOrDefault();
                                        if (valueFound != null)
                                        {
                                            sTypeDescription += " - " + valueFound.ColumnLabel;
                                        }
                                        else
                                        {
                                            sTypeDescription += " - Not Found (Please Check)";
                                        }
                                    }
                                    else
                                    {
                                        // When the task has no data object type attribute, the raw
                                        // field text, marker included, is shown.
                                        sTypeDescription += " - " + tp.PrefillField;
                                    }

                                }
                                else
                                {
                                    sTypeDescription += " - " + tp.PrefillField;
                                }
                            }
                            else
                            {
                                sTypeDescription += " - " + tp.PrefillField;
                            }
                        }
                    }
                    else if (cFieldType == ConditionFieldType.Process_Data_Object) {
                        // Process data object prefills look up columns on the process's own data
                        // object type instead of a task attribute.
                        Process.ProcessService procServ = new Process.ProcessService(_token);
                        string sDataObjectTypeSid = procServ.Select(process_sid).FirstOrDefault().DataObjectTypeSID;
                        // When the process has no data object type, the raw PrefillField is
                        // appended unchanged.
                        if (!string.IsNullOrEmpty(sDataObjectTypeSid))
                        {
                            DataObjectAttributeValueService valService = new DataObjectAttributeValueService(_token);
                            // The column is matched on PrefillField as-is, with no marker
                            // stripped, unlike the task-level data object branch.
                            var valueFound = valService.ListAttributesForDataObject(sDataObjectTypeSid, null, null).Where(a => a.ColumnSID == tp.PrefillField).FirstOrDefault();
                            if (valueFound != null)
                            {
                                sTypeDescription += " - " + valueFound.ColumnLabel;
                            }
                            else {
                                sTypeDescription += " - Not Found (Please Check)"; 
                            }
                        }
                        else {
                            sTypeDescription += " - " + tp.PrefillField;
                        }
                    }
                    else if (cFieldType == ConditionFieldType.Task)
                    {
                        // This is reached only when TaskSID is empty (see the Task check above).
                        // Here PrefillField holds the referenced task's SID, compared with
                        // case-sensitive Equals.
                        Task taskFound = allTasks.Where(t => t.SID.Equals(tp.PrefillField)).FirstOrDefault();
                        if (taskFound !=null)
                        {
                            sTypeDescription += " - " + taskFound.Name;
                        }
                        else
                        {
                            sTypeDescription += " - Not Found (Please Check)";
                        }
                    }                    
                    else
                    {
                        //Prefill Description
                        sTypeDescription += " - " + tp.PrefillField;                                                   
                    }
                    // ForEach mutates the TaskPrefill objects in place, so the projection below
                    // reads the finished descriptions.
                    tp.Description = sTypeDescription;
                });

                // The column order here is the contract for callers: the four input columns, then
                // Value, then Description.
                object[][] taskPrefillArray = newPrefills.Select(pf => new object[]
                    {
                        pf.TaskSID,
                        pf.Ordinal,
                        pf.PrefillType,
                        pf.PrefillField,
                        pf.Value,
                        pf.Description
                }).ToArray();
                return taskPrefillArray;
            }
            return null;
        }


        /// <summary>
        /// Returns user-ranked tasks sorted by name as [SID, Name, TaskTypeSID, TaskTypeName,
        /// ExecutionMode]. ExecutionMode comes from the task type whose SID matches, and First()
        /// throws InvalidOperationException if a task's type SID is not in the cached list.
        /// </summary>
        public object[][] GetProcessTasksForTask(string process_sid)
        {
            // The cached type list is read once and searched for each task in the projection.
            var tTypes = new TaskTypeService(_token).ListCached();

            Task.TaskService taskServ = new Task.TaskService(_token);
            object[][] aReturn = taskServ.FullList(process_sid).Where(t => t.TaskQueueRank == TaskQueueRank.UserRanked).OrderBy(t => t.Name).Select(t => new object[]
                {t.SID, t.Name, t.TaskTypeSID, t.TaskTypeName, tTypes.Where(tt => tt.SID.Equals(t.TaskTypeSID)).First().ExecutionMode.ToString()}
                    ).ToArray();
            return aReturn;
        }

        /// <summary>
        /// Returns [propertyName, value] pairs for the five listed names, in the order
        /// GetProperties yields them and not the order of propsToReturn. The Where/Select is
        /// deferred, so the values are read from the process object only when the caller enumerates
        /// the result.
        /// </summary>
        public System.Collections.Generic.IEnumerable<object[]> GetProcessInfo(string process_sid)
        {
            var process = new Process.ProcessService(_token).Select(process_sid).FirstOrDefault();
            if (process != null)
            {
                // Listed names that are not public properties of Process simply produce no row.
                var props = typeof(Process).GetProperties();
                string[] propsToReturn = {"SID", "ID", "Name", "CategorySID", "CategoryName"};

                var returnArray = props.Where(p => propsToReturn.Contains(p.Name)).Select(p => new object[] {p.Name, p.GetValue(process, null)});

                return returnArray;
            }
            else
            {
                // A missing process raises a general Exception with this message instead of
                // returning an empty sequence.
                throw new Exception("Error: Process does not exist or was deleted.");
            }
        }

        /// <summary>
        /// Serializes the same contact list that GetTaskRecipients returns as rows. Property names
        /// are shaped by LowercaseContractResolver, and Formatting.None puts everything on a single
        /// line.
        /// </summary>
        public string GetTaskRecipientsJson(InstanceRecipientTask irecipTask)
        {
            var contacts = GetTaskRecipientList(irecipTask);
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new LowercaseContractResolver(),
            };
            string json = JsonConvert.SerializeObject(contacts, Newtonsoft.Json.Formatting.None, settings);
            return json;
        }

        /// <summary>
        /// Nine columns per recipient: SID, ID, Name, first, last and middle name, UserName, Email
        /// and CreatedDateF.
        /// </summary>
        public object[][] GetTaskRecipients(InstanceRecipientTask irecipTask)
        {

            var contacts = GetTaskRecipientList(irecipTask);
            var cReturn = contacts.Select(c => new object[] { c.SID, c.ID, c.Name, c.NameFirst, c.NameLast, c.NameMiddle, c.UserName, c.Email, c.CreatedDateF }).ToArray();
            return cReturn;

        }

        /// <summary>
        /// Resolves who receives a task in an instance. It loads the instance and its tasks, sorts
        /// them by iteration, picks the latest completed task and the task being asked about,
        /// builds group-based recipients, then applies dynamic recipient rules. Only after that are
        /// full contacts loaded.
        /// </summary>
        private List<Contact> GetTaskRecipientList(InstanceRecipientTask irecipTask)
        {
            var iService = new Instance.InstanceService(this._token);
            var itService = new InstanceTask.InstanceTaskService(this._token);
            var cService = new Contact.ContactService(this._token);
            //Get Instance for Client SID
           var inst = iService.SelectDetail(irecipTask.InstanceSID);
            //Get Previous Task for Dynamic Recipients
           var tasks = itService.List(irecipTask.InstanceSID);
            // When executing later tasks for a process some dynamic recipient
            // rules reference an earlier task whose recipients may have changed
            // (possibly as the result of a dynamic recipient rule applied to that
            // earlier task). The tasks are listed in descending order of iteration,
            // so the most recently completed task is always found first when
            // searching for a completed task in the list.
            //
            DynamicComparer<InstanceTask> comparer = new DynamicComparer<InstanceTask>("Iteration DESC");
            // List.Find returns the first match in list order, so this sort must come before the
            // Find below; otherwise compTask could be an older completed iteration. If no task is
            // completed, compTask is null and is passed on as null.
            tasks.Sort(comparer.Compare);
            //find an Completed task
            var compTask = tasks.Find(it => it.TaskState == TaskState.Completed);
            //Get the group for this task
            var cTask = tasks.Find(it => it.SID.Equals(irecipTask.InstanceTaskSID, StringComparison.InvariantCultureIgnoreCase));
            //Setup the members just with groups
           var contactList = iService.InitializeRecipients(cTask, inst);


            //Evaluate Dynamic Recipients
            iService.EvaluateDynamicRecipients(contactList, compTask, inst, cTask);

            //Get the details on the users
            List<Contact> contacts = new List<Contact>();
            // The loop reads contactList after EvaluateDynamicRecipients has run and issues one
            // Select per recipient SID.
            for (int i = 0; i < contactList.Count; i++)
            {
                var c = cService.Select(contactList[i].SID);
                // FirstOrDefault adds null for a SID with no contact, so the result always has the
                // same count as contactList.
                contacts.Add(c.FirstOrDefault());
            }

            return contacts;
        }

        /// <summary>
        /// Delegates with asDictionary set to false. That branch returns an object[][], so the
        /// as-cast yields the array.
        /// </summary>
        public object[][] GetCurrentTaskInfo(InstanceRecipientTask irecipTask)
        {
            var cReturn = GetCurrentTaskInfo(irecipTask, false) as object[][];
            return cReturn;
        }

        /// <summary>
        /// Returns a dictionary when asDictionary is true, and [name, value] rows otherwise. The
        /// dictionary branch first loads the instance onto irecipTask, so the converter can read
        /// the Instance paths listed below.
        /// </summary>
        public object GetCurrentTaskInfo(InstanceRecipientTask irecipTask, bool asDictionary)
        {
            //get the underlying iTask
            if (asDictionary)
            {
                if (!string.IsNullOrEmpty(irecipTask.InstanceSID))
                {
                    var iService = new Instance.InstanceService(this._token);
                    // This assigns irecipTask.Instance on the caller's object, so the loaded
                    // instance stays on it after the call.
                    irecipTask.Instance = iService.Select(irecipTask.InstanceSID);
                }
                Obvetro.ObjConversionService.CollectionConverter converter = new Obvetro.ObjConversionService.CollectionConverter();
                Dictionary<string, object> irecipTaskDict = converter.ConvertObjectToDictionary(irecipTask,
                    "Instance.SID",
                    "InstanceSID",
                    "Instance.ID",
                    "InstanceTaskSID",
                    "ID",                   
                    "SID",
                    "ThreadSID",                    
                    "Instance.Name",
                    "BaseTask.SID=>TaskSID",
                    "Instance.Client.NetworkID=>Client.NetworkID");

                // These keys are written after conversion and overwrite any converter output with
                // the same name. "UserSID" holds the token's UserID, while "UserID" below holds
                // the contact's ID.
                irecipTaskDict["Culture"] = _token.Culture;
                irecipTaskDict["UserSID"] = _token.UserID;
                if (irecipTask.UserSID != null)
                {
                    // The first element is taken by index, so an empty result throws instead of
                    // skipping the user keys.
                    var user = new Contact.ContactService(this._token).Select(irecipTask.UserSID)[0];
                    if (user != null)
                    {
                        irecipTaskDict["UserID"] = user.ID;
                        irecipTaskDict["UserName"] = user.UserName;
                    }
                }

                return irecipTaskDict;
            }
            else
            {
                // Every public property is included except those typed exactly DateTime or Token.
                // Nullable DateTime properties have a different type and are kept.
                List<object[]> irecipTaskInfo = irecipTask.GetType().GetProperties()
                    .Where(pi => pi.PropertyType != typeof(DateTime) && pi.PropertyType != typeof(Token))
                    .Select(pi => {
                        object pValue = pi.GetValue(irecipTask, null);

                        string sKey = pi.Name;
                        // BaseTask is replaced by its SID under the key "Task", so callers get a
                        // string and not a Task object.
                        if (pi.Name == "BaseTask")
                        {
                            pValue = ((Task)pValue).SID;
                            sKey = "Task";
                        }

                        return new object[] { sKey, pValue };
                    }).ToList();
                // Culture is always the last row.
                irecipTaskInfo.Add(new object[] { "Culture", _token.Culture });
                return irecipTaskInfo.ToArray();
            }
        }

        /// <summary>
        /// Completed recipient tasks, newest ID first, as [SID, UserSID, TaskSID, TaskName].
        /// </summary>
        public object[][] GetCompletedTasks(string instance_sid)
        {
            InstanceRecipientTask.InstanceRecipientTaskService service = new InstanceRecipientTask.InstanceRecipientTaskService(_token);
            object[][] aReturn = service.ListFromInstance(instance_sid).Where(rt => rt.TaskState == TaskState.Completed).OrderByDescending(rt => rt.ID).Select(ct => new object[] { ct.SID, ct.UserSID, ct.TaskSID, ct.TaskName }).ToArray();
            return aReturn;
        }

        public string GetCurrentTaskRecipientSID(string instance_sid, string task_sid)
        {
            InstanceRecipientTask.InstanceRecipientTaskService irtService = new InstanceRecipientTask.InstanceRecipientTaskService(_token);
            // Only Assigned, Started or Initialized rows count as current. Because of the
            // descending ID sort, FirstOrDefault picks the highest ID; for example, with ID 12
            // Started and ID 10 Assigned for the same task, ID 12's UserSID is returned. TaskSID
            // is compared with ==, so case matters.
            var record = irtService.ListFromInstance(instance_sid).OrderByDescending(rt => rt.ID).Where(
            rt => rt.TaskSID == task_sid && (rt.TaskState == TaskState.Assigned || rt.TaskState == TaskState.Started || rt.TaskState == TaskState.Initialized)).FirstOrDefault();
            //since tasks can have inserts and updates, we need to find the last one only
            if (record != null)
            {
                return record.UserSID;
            }
            else
            {
                // A null return means no open recipient record exists for that task.
                return null;
            }
        }

        /// <summary>
        /// Returns [SID, Name] rows for the tasks that LaunchList gives for this process and task.
        /// </summary>
        public object[][] GetLaunchTasks(string process_id, string task_id)
        {
            Task.TaskService taskserv = new Task.TaskService(_token);
            var lTasksToLaunch = taskserv.LaunchList(process_id, task_id).Select(ct => new object[] { ct.SID, ct.Name }).ToArray();
            return lTasksToLaunch;
        }

        /// <summary>
        /// Returns [SID, Name] rows for the process's roles, requested sorted by "Name". It returns
        /// null, not an empty array, when there are none.
        /// </summary>
        public object[][] GetProcessRolesForTask(string process_sid)
        {
            object[][] roleInfoArray = null;

            Role.RoleService rService = new Role.RoleService(this._token);
            var roles = rService.ProcessRolesList(process_sid, "Name");
            if (roles.Count() > 0)
            {
                roleInfoArray = roles.Select(r => new object[] { r.SID, r.Name }).ToArray();
            }
            return roleInfoArray;
        }

        /// <summary>
        /// Accepts either a single SID string, which is wrapped as a one-row array, or rows whose
        /// first column is a SID. Any other input type makes the as-cast yield null, and the method
        /// returns null.
        /// </summary>
        public object[][] GetMemberInfoFromSIDs(object oSidInput)
        {
            object[][] sidInputArray = null;
            if (oSidInput is string)
            {
                sidInputArray = new object[1][];
                sidInputArray[0] = new object[1] { oSidInput as string };
            }
            else
            {
                sidInputArray = oSidInput as object[][];
            }
            
            if (sidInputArray != null && sidInputArray.Length > 0)
            {
                object[][] sidInfoArray = null;
                Group.GroupService gService = new Group.GroupService(this._token);
                // Only column 0 of each input row is sent; other columns are ignored. The number
                // argument is passed through unchanged.
                var members = gService.MemberListBySIDs(sidInputArray.Select(s => s[0] as string).ToArray(), 7);
                if (members.Count() > 0)
                {
                    // Member rows are [SID, ID, Name, ContactType name], and null is returned when
                    // no members match.
                    sidInfoArray = members.Select(m => new object[] { m.SID, m.ID, m.Name, m.ContactType.ToString() }).ToArray();
                }
                return sidInfoArray;
            }
            return null;
        }

        /// <summary>
        /// Row 0 of profileData holds property names and row 1 holds values at the same index, so
        /// at least two rows are needed. A "SID" key selects update of the existing contact;
        /// without it a new profile is inserted.
        /// </summary>
        public object[][] UpdateUserProfile(object[][] profileData)
        {
            if (profileData == null)
            {
                return null;
            }

            //Is Update or Insert
            string[] keys = profileData.First().Select(o => o as string).ToArray();
            object[] values = profileData[1];
            ContactProfile contactProfile = null;
            bool bInsert = true;
            Contact.ContactService cServ = new Contact.ContactService(this._token);
            //It needs a SID for update
            if (keys.Contains("SID"))
            {
                int i = Array.IndexOf(keys, "SID");
                // The as-cast yields null if the detail record is not a ContactProfile, and the
                // property assignments below would then have no object to set.
                contactProfile = cServ.SelectDetail(values[i] as string).FirstOrDefault() as ContactProfile;

                bInsert = false;
            }
            else
            {
                // A new profile is built from the token. Its generated SID and ID are read here
                // but not used afterwards.
                contactProfile = new ContactProfile(this._token);
                string sSid = contactProfile.SID;
                string sId = contactProfile.ID.ToString();
            }
            Type t = typeof(ContactProfile);

            //Set The Values for the Object
            for (int i = 0; i < keys.Length; i++)
            {
                // Keys that do not name a ContactProfile property are skipped, except "Password",
                // which still feeds PasswordConfirm below.
                PropertyInfo pi = t.GetProperty(keys[i]);
                if (pi !=null)
                {
                    // Guid values are stored as their string form. DateTime properties are parsed
                    // from exact "yyyy-MM-dd" text in the invariant culture, and any other layout
                    // throws FormatException. Nullable date properties do not have the type name
                    // "DateTime", so they take the plain SetValue path.
                    if (values[i] is Guid)
                    {
                        pi.SetValue(contactProfile, values[i].ToString(), null);
                    }  
                    else if (pi.PropertyType.Name == "DateTime" && values[i] != null) 
                    {
                        pi.SetValue(contactProfile, DateTime.ParseExact(values[i].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture), null);
                    } 
                    else
                    {
                        pi.SetValue(contactProfile, values[i], null);
                    }
                }
                //Have to set the confirmation after otherwise it will not be set.
                if (keys[i] == "Password")
                {
                    contactProfile.PasswordConfirm = values[i] as string;
                }
            }

            //Correct Times
            if(contactProfile.DelegationStart != DateTime.MinValue)
            {
                // MinValue means no delegation start was set. Otherwise the date part is joined
                // with DelegationStartTime, or "00:00" when that is blank; for example, a time of
                // "14:30" gives that day at 14:30. DateTime.Parse uses the current culture.
                string sTime = "00:00";
                if (!string.IsNullOrEmpty(contactProfile.DelegationStartTime))
                {
                    sTime = contactProfile.DelegationStartTime;
                }
                string sDateTime = contactProfile.DelegationStart.ToString("yyyy-MM-dd") + " " + sTime;
                contactProfile.DelegationStart = DateTime.Parse(sDateTime);
            }
            if(contactProfile.DelegationEnd != DateTime.MinValue)
            {
                // The end date is rebuilt the same way from DelegationEndTime, with the same
                // "00:00" default.
                string sTime = "00:00";    
                if (!string.IsNullOrEmpty(contactProfile.DelegationEndTime))
                {
                    sTime = contactProfile.DelegationEndTime;
                }
                string sDateTime = contactProfile.DelegationEnd.ToString("yyyy-MM-dd") + " " + sTime;
                contactProfile.DelegationEnd = DateTime.Parse(sDateTime);
            }

            // The result is always a single row: [SID, ID, Name, "User", error message or null].
            object[][] cReturn = new object[1][];
            try
            {
                if (bInsert)
                {
                    // On insert, blank NetworkID, NameFirst and NameLast all default to UserName.
                    contactProfile.NetworkID = string.IsNullOrEmpty(contactProfile.NetworkID) ? contactProfile.UserName : contactProfile.NetworkID;
                    contactProfile.NameFirst = string.IsNullOrEmpty(contactProfile.NameFirst) ? contactProfile.UserName : contactProfile.NameFirst;
                    contactProfile.NameLast = string.IsNullOrEmpty(contactProfile.NameLast) ? contactProfile.UserName : contactProfile.NameLast;
                    // The flag is true only when the incoming keys included "DelegationStart".
                    contactProfile = (ContactProfile)cServ.Insert(contactProfile, keys.Contains("DelegationStart"));
                }
                else
                {
                    contactProfile = (ContactProfile)cServ.Update(contactProfile, keys.Contains("DelegationStart"));
                }
            }
            catch (Exception ex)
            {
                // A thrown exception is reported in column 4 and does not propagate. The ID and
                // SID come from the profile as it was before the failed call.
                cReturn[0] = new object[] { contactProfile.SID, contactProfile.ID, contactProfile.Name, "User", ex.Message };
                return cReturn;
            }
            // Without a thrown exception, column 4 carries the saved profile's Exception message,
            // or null when there is none.
            cReturn[0] = new object[] { contactProfile.SID, contactProfile.ID, contactProfile.Name, "User", contactProfile.Exception != null ? contactProfile.Exception.Message : null };
 
            return cReturn;
        }



        /// <summary>
        /// Returns the absolute gap in minutes, rounded to two decimals, so argument order does not
        /// matter; for example, 10:00 and 09:58:30 give 1.5.
        /// </summary>
        private static double TimeDifferenceInMinutes(DateTime date1, DateTime date2)
        {
            TimeSpan span = date2 - date1;
            return Math.Round(Math.Abs(span.TotalMinutes), 2);
        }

        public bool UpdateProcessInstanceClient(string sNewClientSID, string sInstanceSID)
        {
            // Either SID being null or empty returns false before any service call.
            if (string.IsNullOrEmpty(sNewClientSID) || string.IsNullOrEmpty(sInstanceSID))
            {
                return false;
            }

            //Move to a new client
            var iService = new Instance.InstanceService(_token);
            // The instance is moved to the new client first, then the copy below runs for the same
            // instance and new client. If either call throws, the exception propagates and true is
            // not returned.
            iService.UpdateInstanceClient(sInstanceSID, sNewClientSID);
            //Copy Data Objects      
            var cService = new Contact.ContactService(this._token);
            cService.InsertInstanceCopy(sNewClientSID, sInstanceSID, null);
            return true;
        }

        /// <summary>
        /// Expects a Dictionary&lt;string, object[]&gt; with "GROUP_LIST" (group SIDs) and
        /// "USER_LIST" (user SIDs). If either key is missing it returns false without adding
        /// anyone; otherwise it returns true after the loop.
        /// </summary>
        public bool AddUsersToGroups(object oParams)
        {
            Dictionary<string, object[]> inputsDict = oParams as Dictionary<string, object[]>;
            if (!inputsDict.ContainsKey("GROUP_LIST") || !inputsDict.ContainsKey("USER_LIST"))
            {
                return false;
            }
            object[] aGroupSids = inputsDict["GROUP_LIST"];
            // One member list is built and added to every group in turn.
            List<GroupMember> gmMemberList = MakeMemberListFromArray(inputsDict["USER_LIST"]);
            Group.GroupService gService = new Group.GroupService(_token);
            for (int i = 0; i < aGroupSids.Length; i++)
            {
                gService.AddMembers(gmMemberList, aGroupSids[i] as string);
            }
            return true;
        }

        /// <summary>
        /// Every entry becomes a User-type member. Entries that are not strings get a null SID.
        /// </summary>
        List<GroupMember> MakeMemberListFromArray(object[] oMembers)
        {
            List<GroupMember> gmMembers = new List<GroupMember>();
            for (int i = 0; i < oMembers.Length; i++)
            {
                GroupMember gm = new GroupMember();
                gm.SID = oMembers[i] as string;
                gm.ContactType = ContactType.User;
                gmMembers.Add(gm);
            }
            return gmMembers;
        }

        /// <summary>
        /// Needs at least two rows; otherwise it returns null. When row 0 starts with "!error", the
        /// input is returned unchanged, so callers receive the error rows as-is.
        /// </summary>
        public object[][] GetMemberInfoFromSearchData(object[][] searchData)
        {
            //If no search data ignore this method
            if (searchData != null && searchData.Length > 1)
            {
                if (searchData[0][0] as string != "!error")
                {
                    object[][] searchInfoArray = null;
                    Group.GroupService gService = new Group.GroupService(this._token);
                    // The whole search array, including row 0, goes to DynamicAssignerList.
                    // Results are [SID, ID, Name, ContactType name], or null when nothing matches.
                    var members = gService.DynamicAssignerList(searchData);
                    if (members.Count() > 0)
                    {
                        searchInfoArray = members.Select(m => new object[] { m.SID, m.ID, m.Name, m.ContactType.ToString() }).ToArray();
                    }
                    return searchInfoArray;
                }
                else {
                    return searchData;
                }
            }
            return null;
        }

        /// <summary>
        /// oInputData is a set of [key, value] rows. ToDictionary throws ArgumentException on a
        /// duplicate key, and keys are matched case-sensitively. Missing keys fall back to null, or
        /// to "0" for start and limit.
        /// </summary>
        public object[][] GetQuestionSearchResults(object[][] oInputData, object[][] oQueryParams)
        {
            Dictionary<string, object> inputDict = null;
         
            inputDict = oInputData.ToDictionary(o => o[0].ToString(), o => o[1]);
            
            string sQuestionSid = inputDict.ContainsKey("sid") ? inputDict["sid"].ToString() : null;
            string sKeyword = inputDict.ContainsKey("keyword") ? inputDict["keyword"].ToString() : null;
            string sTaskSid = inputDict.ContainsKey("task_sid") ? inputDict["task_sid"].ToString() : null;
            string sClientSID = inputDict.ContainsKey("client_sid") ? inputDict["client_sid"].ToString() : null;
            string sInstanceID = inputDict.ContainsKey("instance_id") ? inputDict["instance_id"].ToString() : null;
            string sStart = inputDict.ContainsKey("start") ? inputDict["start"].ToString() : "0";
            string sLimit = inputDict.ContainsKey("limit") ? inputDict["limit"].ToString() : "0";
            string sSort = inputDict.ContainsKey("sort") ? inputDict["sort"].ToString() : null;
            string sSortDir = inputDict.ContainsKey("dir") ? inputDict["dir"].ToString() : null;
 
            int iStart = 0;
            string sSortCM = "";
            if (!string.IsNullOrEmpty(sSort))
            {
                sSortCM = sSort + " " + sSortDir;
            }

            FormBuilder.Question.QuestionService qService = new FormBuilder.Question.QuestionService(_token);
            Instance iObj;
            // Uses the real instance when a task SID is given, is not the text "undefined", and
            // the instance ID is not "0". Otherwise it builds a stand-alone Instance with ID -1
            // whose requester is the current user and whose client is set when client_sid is
            // usable.
            if (sTaskSid != null & sTaskSid != "undefined" & sInstanceID != "0")
            {
                Instance.InstanceService iService = new Instance.InstanceService(_token);
                InstanceRecipientTask.InstanceRecipientTaskService irtService = new InstanceRecipientTask.InstanceRecipientTaskService(_token);
                // The task SID is a recipient task SID, resolved to its instance task and then to
                // the instance itself.
                var iTask = irtService.Select(sTaskSid);
                InstanceTask.InstanceTaskService itService = new InstanceTask.InstanceTaskService(_token);
                var oTask = itService.Select(iTask.InstanceTaskSID);
                iObj = iService.Select(oTask.InstanceSID);
            }
            else {
                Contact.ContactService cService = new Contact.ContactService(this._token);
                iObj = new Instance();
                iObj.ID = -1;
                iObj.Requester = (ContactProfile)cService.SelectDetail(_token.UserID)[0];
                if (!string.IsNullOrEmpty(sClientSID) && sClientSID != "undefined")
                {
                    iObj.Client = (ContactProfile)cService.SelectDetail(sClientSID)[0];
                }
            }


            // int.Parse throws FormatException if "limit" is not numeric. The sort column is
            // passed without the direction.
            var sbQuestionList = qService.SearchBoxResults(sQuestionSid, sKeyword, iStart, int.Parse(sLimit), sSort, iObj, oQueryParams);

            // Five result rows: [0][0] column headers, [1] column info, [2] items, [3][0] page
            // size and [4][0] total item count.
            object[][] cReturn = new object[][] { new object[1], null, null, null, null };
            cReturn[0][0] = sbQuestionList.ColumnHeaders;
            cReturn[1] = sbQuestionList.ColumnInfo.ToArray();
            cReturn[2] = sbQuestionList.Items.ToArray();

            cReturn[3] = new object[1];
            cReturn[3][0] = sbQuestionList.PageSize;
            cReturn[4] = new object[1];
            cReturn[4][0] = sbQuestionList.TotalItemCnt;
            return cReturn;
        }

        /// <summary>
        /// Looks the SID up as a PowerForm first and falls back to the FormBuilder form service
        /// only when that returns null. It returns [name, value] pairs for whichever listed
        /// properties the returned object's runtime type has.
        /// </summary>
        public object[][] GetFormForTask(string form_sid)
        {
            BaseObject form = null;
            string[] propsToPass = {"ID", "SID", "Category", "CategorySID", "Name"};

            PowerForm.PowerFormService pfService = new PowerForm.PowerFormService(_token);
            form = pfService.Select(form_sid);

            if (form == null)
            {
                FormBuilder.Form.FormService fService = new FormBuilder.Form.FormService(_token);
                form = fService.Select(form_sid);
            }

            var formArray = form.GetType().GetProperties()
                    .Where(pi => propsToPass.Contains(pi.Name))
                    .Select(pi => new object[] { pi.Name, pi.GetValue(form, null) }).ToArray();

            return formArray;
        }

        public object[][] GetContactSignatureInfo(string sInputData, InstanceRecipientTask iRecipTask)
        {
            Contact.ContactService cService = new Contact.ContactService(_token);
            // An explicit contact SID wins. The recipient task's UserSID is used only when
            // sInputData is null, not when it is an empty string.
            ContactProfile cProfile = (ContactProfile)cService.SelectDetail(sInputData ?? iRecipTask.UserSID)[0];

            // A contact without a signature file returns null rather than an empty array.
            if (string.IsNullOrEmpty(cProfile.SignatureFileSid))
            {
                return null;
            }

            Attachment.AttachmentService attService = new Attachment.AttachmentService(_token);
            Dictionary<string, string> oSignatureArray = attService.GetFileInfo(cProfile.SID, "contact", cProfile.SignatureFileSid, null);
            // Each file info entry becomes a [key, value] row, in the dictionary's enumeration
            // order.
            return oSignatureArray.Select(fi => new object[] { fi.Key, fi.Value }).ToArray();
        }
    }
}
