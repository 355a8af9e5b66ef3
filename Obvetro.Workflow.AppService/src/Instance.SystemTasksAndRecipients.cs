/*
 * Evaluates workflow condition fields, runs tasks that the system completes itself, works out the
 * ordered recipient list of an instance task and publishes instance and task events over Redis
 * pub/sub. GetConditionValue reads values from earlier recipient tasks, task data, contacts or the
 * instance, and InitializeRecipients feeds condition results and assigner-task data into ordinal
 * numbering. ExecuteSystemTask and ScheduleSystemTask attach a recipient task owned by the system
 * user to the instance task, and ExecuteSystemTask then advances the instance task's
 * RecipientComplete count and state. CheckThreadedAssignment and InitializeRecipients both reload
 * the shared _allInstanceTasks field from the instance, so code that reads the field later sees
 * that snapshot.
 */
namespace Obvetro.Workflow.AppService
{
    using Obvetro.DataService;
    using Obvetro.ObjConversionService;
    using Obvetro.Workflow.IPlugIn.ITask;
    using MongoDB.Bson;
    using MongoDB.Driver;
    using MongoDB.Driver.Core.Connections;
    using Newtonsoft.Json;
    using StackExchange.Redis;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Reflection;

    public partial class Instance: BaseObject
    {
        #region Instance Service

        public partial class InstanceService: BaseService
        {
            /// <summary>
            /// Returns the value a condition compares against, or null when no source row, task or
            /// contact is found. Task_State yields a TaskState value, and every other handled field
            /// type yields the string form of a property or a stored data value.
            /// </summary>
            private object GetConditionValue(Condition c, InstanceTaskDataList idatalist, InstanceTask itask, Instance instance)
            {
                object conditionValue = null;
                // c.FieldType must hold the exact name of a ConditionFieldType member; Enum.Parse
                // throws on any other text, including null or empty.
                ConditionFieldType fieldType = (ConditionFieldType)Enum.Parse(typeof(ConditionFieldType), c.FieldType);
                switch (fieldType)
                {
                    case ConditionFieldType.Task_Input:
                        // Candidates are completed recipient tasks of the referenced task,
                        // excluding any that belong to the current instance task, newest
                        // CreatedDate first.
                        IEnumerable<InstanceRecipientTask> recipTasksComplete = _ireciptaskService.List(itask.InstanceSID, c.ReferenceID).Where(irt => irt.TaskState == TaskState.Completed && irt.InstanceTaskSID != itask.SID).OrderByDescending(irt => irt.CreatedDate);
                        // Of those, only a recipient task whose parent instance task is also
                        // completed is used, so input from a still-open instance task is never
                        // read.
                        InstanceRecipientTask latestCompleteRecipTask = recipTasksComplete.Where(irt => irt.InstanceTaskState == TaskState.Completed).FirstOrDefault();
                        if (latestCompleteRecipTask != null)//task inputs come from recip task only
                        {
                            var conditionMatchingReciptaskInputs = idatalist.Where(id => id.InstanceRecipTaskSID == latestCompleteRecipTask.SID);
                            if (conditionMatchingReciptaskInputs == null || conditionMatchingReciptaskInputs.Count() == 0)//no data is present on recip task, use latest itask lookup
                            {
                                conditionMatchingReciptaskInputs = idatalist.Where(id => id.InstanceTaskSID == latestCompleteRecipTask.InstanceTaskSID);
                            }
                            if (conditionMatchingReciptaskInputs.Count() > 0)
                            {
                                // When several rows match, the first one in idatalist order
                                // supplies the value; c.Field is not used to choose among them.
                                conditionValue = conditionMatchingReciptaskInputs.First().Value;
                            }
                        }
                        break;
                    case ConditionFieldType.Request:
                        // c.Field names a public property of the Instance object, read by
                        // reflection; its ToString result becomes the value, so a numeric property
                        // holding 42 yields the string "42".
                        var propertyInfo = instance.GetType().GetProperty(c.Field);
                        var value = propertyInfo.GetValue(instance, null);
                        string value_s = value.ToString();
                        conditionValue = value_s;
                        break;
                    case ConditionFieldType.Requester://contact attribute literals tied to source - task stands in for instance
                    case ConditionFieldType.Client:
                    case ConditionFieldType.Task_Completer:
                    case ConditionFieldType.Task_Recipient:
                    case ConditionFieldType.Requester_Manager:
                    case ConditionFieldType.Client_Manager:
                    case ConditionFieldType.Task_Completer_Manager:
                    case ConditionFieldType.Task_Recipient_Manager:
                        // Holds the contact SID, or a quoted SID list, passed to
                        // _contactService.SelectDetail; it stays null when no recipient task
                        // matches.
                        string contact_in_clause = null;
                        switch (fieldType)
                        {
                            case ConditionFieldType.Task_Completer:
                            case ConditionFieldType.Task_Recipient:
                            case ConditionFieldType.Task_Completer_Manager:
                            case ConditionFieldType.Task_Recipient_Manager:
                               
                                // Same candidate set as Task_Input: completed recipient tasks of
                                // the referenced task outside the current instance task, newest
                                // first.
                                var irt_result = _ireciptaskService.List(itask.InstanceSID, c.ReferenceID).Where(irt => irt.TaskState == TaskState.Completed && irt.InstanceTaskSID != itask.SID).OrderByDescending(irt => irt.CreatedDate);
                                var result = irt_result.AsEnumerable();
                                // Completer variants also require the parent instance task to be
                                // completed; recipient variants accept recipient tasks whose
                                // instance task is still open.
                                if (fieldType == ConditionFieldType.Task_Completer || fieldType == ConditionFieldType.Task_Completer_Manager)
                                {
                                    result = result.Where(irt => irt.InstanceTaskState == TaskState.Completed && irt.TaskState == TaskState.Completed); //recipient instance task
                                }
                                // Only recipients of the newest matching instance task are
                                // collected, so a run completed by two users yields both SIDs
                                // while earlier runs of the same task are ignored.
                                string match_itaskguid = result.Count() > 0 ? result.First().InstanceTaskSID : null;
                                result.ToList().ForEach(irt => {
                                    if (irt.InstanceTaskSID == match_itaskguid)
                                    {
                                        // Builds a quoted, comma-separated list of user SIDs for
                                        // the contact lookup; its outer quotes and last comma are
                                        // cut below, so a single SID is passed bare.
                                        contact_in_clause += "'" + irt.UserSID + "',";
                                    }
                                });
                                if (contact_in_clause != null)
                                {
                                    // Example: SIDs a and b build 'a','b', and Substring(1, Length
                                    // - 3) leaves a','b; a single SID a builds 'a', and leaves a.
                                    contact_in_clause = contact_in_clause.Substring(1, contact_in_clause.Length - 3);
                                }
                                break;
                            case ConditionFieldType.Requester:
                            case ConditionFieldType.Client:
                            case ConditionFieldType.Requester_Manager:
                            case ConditionFieldType.Client_Manager:
                                // Client reads the instance ClientSID; Requester and both manager
                                // variants, including Client_Manager, start from the instance
                                // UserSID.
                                contact_in_clause = fieldType == ConditionFieldType.Client ? instance.ClientSID : instance.UserSID;
                                if (fieldType == ConditionFieldType.Client_Manager || fieldType == ConditionFieldType.Requester_Manager)
                                {
                                    // Manager variants replace the SID with the ManagerSID of the
                                    // first contact detail returned, so the attribute is then read
                                    // from the manager's contact record.
                                    contact_in_clause = ((ContactProfile)_contactService.SelectDetail(contact_in_clause)[0]).ManagerSID;
                                }
                                break;
                            default:
                                break;
                        }
                        // The attribute named by c.Field is read by reflection from each returned
                        // contact; with several contacts the value from the last one in the list
                        // is kept.
                        _contactService.SelectDetail(contact_in_clause).ForEach(cont => {
                            propertyInfo = cont.GetType().GetProperty(c.Field);
                            value = propertyInfo.GetValue(cont, null);
                            value_s = value.ToString();
                            conditionValue = value_s;
                        });
                        break;
                    case ConditionFieldType.Task_State:
                        // Instance tasks of the referenced task in this instance; the first entry
                        // left after filtering supplies the state.
                        InstanceTaskList ilist = _itaskService.List(itask.InstanceSID, c.ReferenceID);
                        if (!string.IsNullOrEmpty(itask.ThreadSID)) //remove other thread task states
                        {
                            ilist.RemoveAll(it =>
                            {
                                // ThreadSID holds a JSON array of string maps; a task is dropped
                                // when its array is non-empty and the last entry's task_sid
                                // differs from the current itask's TaskSID, while tasks with an
                                // empty array are kept.
                                var tps = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(it.ThreadSID);
                                return tps.Count > 0 && !tps.Last()["task_sid"].Equals(itask.TaskSID);
                            });
                        }
                        InstanceTask matchingTask = null;
                        // With no task left, the value stays null.
                        if (ilist.Count > 0)
                        {
                            matchingTask = ilist[0];
                        }
                        if (matchingTask != null)
                        {
                            conditionValue = matchingTask.TaskState;
                        }
                        break;
                }
                return conditionValue;
            }

            /// <summary>
            /// Runs a system task without a threaded recipient list.
            /// </summary>
            public void ExecuteSystemTask(InstanceTask itask, InstanceTask completedtask, Instance instance, InstanceRecipientTask ireciptask)
            {
                ExecuteSystemTask(itask, completedtask, instance, ireciptask, null);
            }

            /// <summary>
            /// Executes a task that needs no human recipient. A null ireciptask marks the first
            /// run, in which case a recipient task owned by the system user is created; otherwise
            /// the existing one is reset to Initialized and run again. The branch taken depends on
            /// the base task's type SID and on the language of its registered type mapping.
            /// </summary>
            public void ExecuteSystemTask(InstanceTask itask, InstanceTask completedtask, Instance instance, InstanceRecipientTask ireciptask, List<GroupMember> threadedRecipients)
            {
                // For this task type the work is notifying recipients rather than running code,
                // and the method returns after saving the instance task's state.
                if (itask.BaseTask.TaskTypeSID.Equals("5FF9C103-405E-4A30-82BE-35BAADC8675F", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Only the first visit sends notifications, creating recipient tasks in the
                    // Completed state and passing the optional threaded recipient list through.
                    if (ireciptask == null)//first visit
                    {
                        _itaskService.UpdateStartTime(itask.SID);
                        NotifyRecipients(itask, completedtask, instance, TaskState.Completed, threadedRecipients);
                        itask.RecipientComplete = itask.RecipientCnt; //successfull finish
                    }

                    // The outcome depends only on whether any recipient task rows exist for this
                    // instance task: at least one gives Completed, none gives Failed, on every
                    // visit.
                    if (_ireciptaskService.List(itask.SID).Count > 0)
                    {
                        itask.TaskState = TaskState.Completed;
                    }
                    else
                    {
                        itask.TaskState = TaskState.Failed;
                    }
                    _itaskService.Update(itask);
                    return;
                }

                TaskTypeMapping ttMapping = null;
                if (ireciptask == null)
                {
                    ireciptask = new InstanceRecipientTask
                    {
                        InstanceSID = itask.InstanceSID,
                        InstanceTaskSID = itask.SID,
                        TaskSID = itask.BaseTask.SID,
                        BaseTask = itask.BaseTask, //using for mapping
                        TaskState = TaskState.Initialized
                    };

                    // The system token for the current license (_token.DataID) supplies the user
                    // SID, and a copy of that contact is attached to the instance for this
                    // recipient task before the row is inserted.
                    Token systemToken = Token.SecurityService.SystemToken(this._token.DataID);
                    _contactService.InsertInstanceCopy(systemToken.UserID, instance.SID, ireciptask.SID);
                    ireciptask.UserSID = systemToken.UserID;
                    ireciptask = _ireciptaskService.Insert(ireciptask);
                }
                else
                {
                    // Re-run: the existing recipient task is set back to Initialized and that
                    // state is saved before execution.
                    ireciptask.TaskState = TaskState.Initialized;
                    _ireciptaskService.SetState(ireciptask);
                }
           
                // Looks up the registered type mapping in the AppDomain's "task_types" list by
                // case-insensitive type SID; its language decides between the Node and script
                // engine branches below.
                ttMapping = (AppDomain.CurrentDomain.GetData("task_types") as List<TaskTypeMapping>).Where(tt => tt.SID.Equals(ireciptask.BaseTask.TaskTypeSID, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                // For this type no script runs; prefill values are copied into task data rows and
                // the recipient task is finished here.
                if (itask.BaseTask.TaskTypeSID == "322ffece-654f-49e4-bb5c-4ae41768d5be")
                {
                    try
                    {
                        // Prefill values come ordered by priority for the base task and this
                        // recipient task, and each task mapping then takes its matching value.
                        PrefillValue[] prefillValueArray = _taskEngine.GetTaskPrefillValuesByPriority(itask.BaseTask.SID, ireciptask.SID);
                        TaskMappingService mappingService = new TaskMappingService(_token);
                        TaskMappingList mappingList = mappingService.List(itask.BaseTask.SID);
                        InstanceTaskDataList datalist = new InstanceTaskDataList();
                        foreach (var mapping in mappingList)
                        {
                            // A mapping with no matching prefill returns null and adds no row.
                            InstanceTaskData idata = _taskEngine.FillInstanceDataWithMatchingPrefill(mapping, prefillValueArray);
                            if (idata != null)
                            {
                                idata.InstanceRecipTaskSID = ireciptask.SID;
                                idata.InstanceTaskSID = itask.SID;
                                idata.TaskSID = itask.BaseTask.SID;
                                datalist.Add(idata);
                            }
                        }
                        // All collected rows are saved in one call, each tagged with this
                        // recipient task, instance task and base task.
                        new InstanceTaskData.InstanceTaskDataService(_token).Save(datalist);//overwrite
                        ireciptask.EndDate = DateTime.UtcNow;
                        ireciptask.TaskState = TaskState.Completed;
                    }
                    catch (Exception)
                    {
                        // Any exception from the prefill lookup, mapping or save marks the
                        // recipient task Failed instead of propagating.
                        ireciptask.EndDate = DateTime.UtcNow;
                        ireciptask.TaskState = TaskState.Failed;
                    }
                    // Both outcomes persist the recipient state, count one more finished recipient
                    // and copy the recipient task's state onto the instance task before saving it.
                    _ireciptaskService.SetState(ireciptask);
                    itask.RecipientComplete += 1;
                    itask.TaskState = ireciptask.TaskState;
                    _itaskService.Update(itask);
                    return;
                }
                else if (ttMapping.TaskType.Language == CodeLanguage.Node)
                {
                    // Node tasks run through ExecNodeTask, whose returned recipient task is used
                    // from here on.
                    ireciptask = _taskEngine.ExecNodeTask(ireciptask);
                    // For the two listed types nothing more is saved here; this method leaves the
                    // end date, the recipient state and the instance task counters as they are.
                    if (ireciptask.BaseTask.TaskTypeSID != "de7dd43b-3845-40eb-b46f-9d3a2b751409" && ireciptask.BaseTask.TaskTypeSID != "4207f59d-61b7-4aec-9627-115637ee71b5")
                    {
                        ireciptask.EndDate = DateTime.UtcNow;
                        _ireciptaskService.SetState(ireciptask);
                        itask.RecipientComplete += 1;
                        itask.TaskState = ireciptask.TaskState;
                        _itaskService.Update(itask);
                        return;
                    }

                }
                else
                {
                    // The script engine receives one global, script_systemexecute, set to null,
                    // together with the Execute action.
                    object[][] newSetOfGlobals = new object[][] { new object[] { "script_systemexecute", null } };
                    // The result is cast with as, so a return value of any other type becomes
                    // null.
                    ireciptask = _taskEngine.ExecTaskInEngine(ireciptask, newSetOfGlobals, TaskAction.Execute) as InstanceRecipientTask;

                    // Every type except these two gets its counter and state saved here.
                    if (!itask.BaseTask.TaskTypeSID.Equals("e5407240-ba69-4a5d-a0a2-638e09ff6158", StringComparison.InvariantCultureIgnoreCase)
                        && !itask.BaseTask.TaskTypeSID.Equals("a07fe9c4-be8b-4435-acc0-936ed7c0efdf", StringComparison.InvariantCultureIgnoreCase))
                    {
                        itask.RecipientComplete += 1;
                        itask.TaskState = ireciptask.TaskState;
                        _itaskService.Update(itask);
                        return;
                    }
                    // For the two listed types the count and state are set on itask only, with no
                    // Update call in this method.
                    itask.RecipientComplete += 1;
                    itask.TaskState = ireciptask.TaskState;
                }
            }

            /// <summary>
            /// Creates a recipient task in the Scheduled state, owned by the system user, with its
            /// date taken from itask._scheduleddate; nothing is executed here.
            /// </summary>
            private void ScheduleSystemTask(InstanceTask itask, InstanceTask completedtask, Instance instance)
            {
                InstanceRecipientTask ireciptask = new InstanceRecipientTask();
                {
                    ireciptask.InstanceTaskSID = itask.SID;
                    ireciptask.InstanceSID = itask.InstanceSID;
                    ireciptask.TaskSID = itask.BaseTask.SID;
                    ireciptask.BaseTask = itask.BaseTask; 
                }
                Token systemToken = Token.SecurityService.SystemToken(this._token.DataID);
                _contactService.InsertInstanceCopy(systemToken.UserID, instance.SID, ireciptask.SID);
                ireciptask.UserSID = systemToken.UserID;
                ireciptask.TaskState = TaskState.Scheduled;
                ireciptask.ScheduledDate = itask._scheduleddate;
                ireciptask = _ireciptaskService.Insert(ireciptask);
                // The scheduled date is written in a separate call after the insert, using the row
                // that Insert returned.
                _ireciptaskService.SetScheduledDate(ireciptask);
            }

            /// <summary>
            /// Builds recipients from the assigner task's "Assigned Recipients" data only when
            /// every recipient of itask's base task is a Dynamic member with ID 6; otherwise it
            /// returns an empty list. With no recipients at all the Exists test is false, so the
            /// loop runs over nothing and the list is empty too.
            /// </summary>
            private List<GroupMember> CheckThreadedAssignment(InstanceTask itask, InstanceTask currTask, Instance instance)
            {
                //NOTE: THIS IS NOT THE ITASK THAT CREATED THE THREADED COPY
                List<GroupMember> threadedRecipients = new List<GroupMember>();
                RecipientService rService = new RecipientService(_token);
                List<GroupMember> recipients = rService.RecipientList(itask.BaseTask.SID);
               
                if (!recipients.Exists(r => r.ID != 6 || r.ContactType != ContactType.Dynamic))
                {
                    InstanceTaskDataList datalist = new InstanceTaskData.InstanceTaskDataService(_token).List(itask.InstanceSID);
                    foreach (Recipient recipient in recipients)
                    {
                        // Each recipient's ReferenceObjectSID names the task that assigns it, and
                        // the first selected task is used.
                        Task sourceTask = _taskService.Select(recipient.ReferenceObjectSID)[0];
                        // Assigned members are read only when the source task is not independently
                        // evaluated and the current task has no thread; otherwise a dynamic
                        // placeholder is kept instead.
                        if (!sourceTask.IndependentEval && string.IsNullOrEmpty(currTask.ThreadSID))
                        {
                            // Reloads the shared _allInstanceTasks field from the instance,
                            // replacing whatever list it held.
                            _allInstanceTasks = _itaskService.List(instance.SID);
                            List<InstanceTask> matchingAssignerTask = _allInstanceTasks.FindAll(it => it.TaskSID.Equals(sourceTask.SID));

                            // Only the newest run of the assigner task counts, and only while it
                            // is still Initialized.
                            if (matchingAssignerTask.Count > 0 && matchingAssignerTask[matchingAssignerTask.Count - 1].TaskState == TaskState.Initialized)
                            {
                                string itask_sid = matchingAssignerTask[matchingAssignerTask.Count - 1].SID;
                                // "Assigned Task" rows of that run whose value matches this base
                                // task SID, compared case-insensitively; the "Assigned Recipients"
                                // rows are then taken from the same task and run.
                                var taskAssignerData = datalist.FindAll(idata => idata.Property.Equals("Assigned Task") && idata.Value.Equals(itask.BaseTask.SID, StringComparison.OrdinalIgnoreCase) && idata.InstanceTaskSID.Equals(itask_sid));
                                List<InstanceTaskData> assignedTasks = taskAssignerData.Count > 0 ? datalist.FindAll(idata => idata.Property == "Assigned Recipients" && idata.TaskSID.Equals(taskAssignerData[0].TaskSID) && idata.InstanceTaskSID.Equals(itask_sid)) : new List<InstanceTaskData>();

                                // The sort spec orders members by Iteration descending, then by
                                // Ordinal.
                                DynamicComparer<InstanceTaskData> dc = new DynamicComparer<InstanceTaskData>("Iteration DESC, Ordinal");
                                assignedTasks.Sort(dc.Compare);
                                foreach (var taskData in assignedTasks)
                                {
                                    GroupMember gm = new GroupMember();
                                    // Each row's Value must be a ContactType member name; Label,
                                    // DataSID and Ordinal become the member's name, SID and
                                    // ordinal.
                                    gm.ContactType = (ContactType)System.Enum.Parse(typeof(ContactType), taskData.Value);
                                    gm.Name = taskData.Label;
                                    gm.SID = taskData.DataSID;
                                    gm.Ordinal = taskData.Ordinal;
                                    threadedRecipients.Add(gm);
                                }
                            }
                        }
                        else //add dynamic recipient
                        {
                            // At most one placeholder is added per base task: a Dynamic member
                            // with ID 9 that refers back to itask's base task.
                            if (!threadedRecipients.Exists(r => r.ContactType == ContactType.Dynamic && r.ReferenceObjectSID == itask.BaseTask.SID))
                            {
                                threadedRecipients.Add(new GroupMember { ContactType = ContactType.Dynamic, ID = 9, ReferenceObjectSID = itask.BaseTask.SID });// re-add dynamic recipient
                            }
                        }
                    }
                }
                return threadedRecipients;
            }

            /// <summary>
            /// Set ordinal based on conditions, BaseTask.RecipientProcessing, and itask variables (dynamic recipient resolution)
            /// </summary>
            public List<GroupMember> InitializeRecipients(InstanceTask itask, Instance instance)
            {
                 // Refreshes the shared instance task list and keeps a separate copy in
                 // _latestInstanceTasks.
                 _allInstanceTasks = _itaskService.List(instance.SID);
                _latestInstanceTasks = new List<InstanceTask>(_allInstanceTasks);

                InstanceTaskDataList datalist = new InstanceTaskData.InstanceTaskDataService(_token).List(itask.InstanceSID);//input values are primary - so this must be fetched in any case
                // Matches data rows that name this task, either as an "Assigned Task" value or
                // through MetaValue2, and only from completed instance tasks. Newest
                // InstanceTaskID first, so First() below is the most recent assigner.
                IEnumerable<InstanceTaskData> matchingAssignedTasks = datalist.Where(idata => ((idata.Property == "Assigned Task" && idata.Value == itask.BaseTask.SID) || idata.MetaValue2 == itask.BaseTask.SID) && _allInstanceTasks.Exists(it => it.TaskState == TaskState.Completed && it.SID == idata.InstanceTaskSID)).OrderByDescending(id => id.InstanceTaskID); //MetaValue2 contains reference key for match to target task sid
               
                // The newest completed assigner's data rows drive UpdateTaskTimeBasedSettings for
                // itask before any recipient is resolved.
                if (matchingAssignedTasks.Count() > 0)
                {
                    string matchingItaskSID = matchingAssignedTasks.First().InstanceTaskSID;
                    UpdateTaskTimeBasedSettings(itask, datalist.Where(id => id.InstanceTaskSID == matchingItaskSID));
                }


                RecipientService recipientService = new RecipientService(_token);
                ConditionService conditionService = new ConditionService(_token);

                List<GroupMember> recipients = recipientService.RecipientList(itask.BaseTask.SID);
                List<GroupMember> finalRecipients = new List<GroupMember>();
                // curr_ordinal is the ordinal given to the next accepted recipient and
                // prev_ordinal the source ordinal last accepted; both start at -1 so the first
                // Sequential recipient gets 0.
                int curr_ordinal = -1;
                int prev_ordinal = -1;
                for (int i = 0; i < recipients.Count; i++)
                {
                    GroupMember recipient = recipients[i];
                    // Conditions are looked up by the recipient's BaseObjectSID; a recipient
                    // without conditions counts as True, and any other result skips it without
                    // touching the ordinals.
                    ConditionList cl = conditionService.List(recipient.BaseObjectSID);
                    ConditionEvalState evaluatedCndtn = ConditionEvalState.True; 
                    {
                        if (cl.Count > 0)
                        {
                           evaluatedCndtn = WriteConditionResults(cl, datalist, itask, null, instance, null, recipient);
                        }
                    }
                    if (evaluatedCndtn == ConditionEvalState.True)
                    {
                        // Sequential ordinals are packed: the counter grows only when a source
                        // ordinal is higher than the previous accepted one, so source ordinals 0,
                        // 0, 3 become 0, 0, 1. Under any other processing mode curr_ordinal stays
                        // -1, and every recipient gets -1.
                        if (itask.BaseTask.RecipientProcessing == "Sequential" && recipients[i].Ordinal > prev_ordinal)
                        {
                            curr_ordinal++;
                        }
                        prev_ordinal = recipient.Ordinal;
                        recipient.Ordinal = curr_ordinal;
                        // A dynamic recipient with ID 6 is not added itself; it is replaced by the
                        // members its assigner task chose, and contributes nothing when none are
                        // found.
                        if (recipient.ID == 6 && recipient.ContactType == ContactType.Dynamic)
                        {
                            // Only runs of the referenced task outside any thread or in itask's
                            // own thread are considered, and the newest of them must be Completed.
                            List<InstanceTask> matchTaskelement = _allInstanceTasks.FindAll(it => it.TaskSID == recipient.ReferenceObjectSID && (string.IsNullOrEmpty(it.ThreadSID) || it.ThreadSID.Equals(itask.ThreadSID)));
                            if (matchTaskelement.Count > 0 && matchTaskelement[matchTaskelement.Count - 1].TaskState == TaskState.Completed)
                            {

                                string itask_sid = matchTaskelement[matchTaskelement.Count - 1].SID;
                                IEnumerable<InstanceTaskData> idataOfAssignerTask = datalist.Where(idata => idata.InstanceTaskSID.Equals(itask_sid, StringComparison.OrdinalIgnoreCase));
                                
                                List<InstanceTaskData> assignedTasks = new List<InstanceTaskData>();

                                // An assigner row counts when it names this task as "Assigned
                                // Task", or when it is an "Assigned Recipients" row whose
                                // MetaValue2 is this task SID or "all".
                                var taskAssignerData = idataOfAssignerTask.Where(idata => ((idata.Property == "Assigned Task" && idata.Value == itask.BaseTask.SID) || (idata.Property == "Assigned Recipients" && (idata.MetaValue2 == itask.BaseTask.SID || idata.MetaValue2 == "all"))) && idata.InstanceTaskSID.Equals(itask_sid));

                                if (taskAssignerData.Count() > 0)
                                {
                                    // Member rows come from the same task as the first assigner
                                    // row, and here an empty MetaValue2 is accepted as well.
                                    assignedTasks = idataOfAssignerTask.Where(idata => idata.Property == "Assigned Recipients" && (idata.TaskSID == taskAssignerData.First().TaskSID) && idata.InstanceTaskSID.Equals(itask_sid) && (idata.MetaValue2 == "all" || idata.MetaValue2 == itask.BaseTask.SID || string.IsNullOrEmpty(idata.MetaValue2))).ToList();
                                } 
                                
                                {
                                    // ord starts at curr_ordinal, so with no member rows the
                                    // counter is unchanged.
                                    int ord = curr_ordinal;
                                    foreach (var taskData in assignedTasks)
                                    {
                                        GroupMember gm = new GroupMember();
                                        gm.ContactType = (ContactType)System.Enum.Parse(typeof(ContactType), taskData.Value);
                                        gm.Name = taskData.Label;
                                        gm.SID = taskData.DataSID;
                                        if (itask.BaseTask.RecipientProcessing == RecipientProcessing.Sequential.ToString())
                                        {
                                            // Sequential members are offset from the current
                                            // ordinal: curr_ordinal 1 with member ordinals 0, 1, 2
                                            // gives 1, 2, 3, and curr_ordinal ends at 3 for the
                                            // recipients that follow.
                                            gm.Ordinal = taskData.Ordinal + curr_ordinal;
                                        }
                                        else
                                        {
                                            gm.Ordinal = curr_ordinal;
                                        }
                                        finalRecipients.Add(gm);
                                        ord = gm.Ordinal;
                                    }
                                    // Carries the last member's ordinal forward so later
                                    // recipients continue after this group.
                                    curr_ordinal = ord;
                                }
                            }
                        }
                        else
                        {
                            // Static recipients keep the ordinal set above and are added as they
                            // are.
                            recipient.Ordinal = curr_ordinal;
                            finalRecipients.Add(recipient);
                        }
                    }
                }
                // The final list goes through IndividualList together with the process ID of the
                // base task.
                return recipientService.IndividualList(finalRecipients, itask.BaseTask.ProcessID);
            }

            /// <summary>
            /// Notifies with recipient tasks in the Initialized state and no preset recipient list.
            /// </summary>
            internal InstanceRecipientTask NotifyRecipients(InstanceTask itask, InstanceTask completedtask, Instance instance)
            {
                return NotifyRecipients(itask, completedtask, instance, TaskState.Initialized);
            }

            private InstanceRecipientTask NotifyRecipients(InstanceTask itask, InstanceTask completedtask, Instance instance, TaskState taskState)
            {
                return NotifyRecipients(itask, completedtask, instance, taskState, null);
            }

            /// <summary>
            /// Passes false for both remaining flags of the full overload.
            /// </summary>
            public InstanceRecipientTask NotifyRecipients(InstanceTask itask, InstanceTask completedtask, Instance instance, TaskState taskState, List<GroupMember> recipients)
            {
                return NotifyRecipients(itask, completedtask, instance, taskState, recipients, false, false);
            }

            /// <summary>
            /// Publishes a JSON message naming the instance, user, license and OAuth token on the
            /// license's instance.cache.clear channel.
            /// </summary>
            public bool clearCachedInstance(string instanceSID)
            {
                // GetRedisProvider and GetSubscriber are called before the try, so a failure there
                // reaches the caller instead of returning false.
                ISubscriber sub = GetRedisProvider().GetSubscriber();
                bool success = false;
                try
                {
                    StreamMessageConverter smc = new StreamMessageConverter();
                    var msgData = new Dictionary<string, Object>();
                    msgData.Add("userSid", _token.UserID);
                    msgData.Add("instanceSid", instanceSID);
                    msgData.Add("licenseId", _token.DataID);
                    msgData.Add("token", _token.OAuthToken);
                    // Channel names start with the lowercased license ID from _token.DataID, so a
                    // license ABC publishes on abc.instance.cache.clear.
                    sub.Publish(_token.DataID.ToLowerInvariant() + ".instance.cache.clear", smc.ConvertObjectToJson(msgData));
                    success = true;
                }
                catch (Exception ex)
                {
                    LogError(ex, "Error publishing to redis");
                }
                // True only when Publish returned without throwing; errors are logged, not
                // rethrown.
                return success;
            }

            /// <summary>
            /// Publishes the instance's SID, ID, name and process SID together with the user,
            /// license and OAuth token on the license's instance.updates channel.
            /// </summary>
            public bool PublishInstanceUpdateToRedisInstance(Instance instance)
            {
                ISubscriber sub = GetRedisProvider().GetSubscriber();
                bool success = false;
                try
                {
                    StreamMessageConverter smc = new StreamMessageConverter();
                    var msgData = new Dictionary<string, Object>();
                    msgData.Add("userSid", _token.UserID);
                    msgData.Add("instanceSid", instance.SID);
                    msgData.Add("instanceId", instance.ID);
                    msgData.Add("instanceName", instance.Name);
                    msgData.Add("processSid", instance.ProcessSID);
                    msgData.Add("licenseId", _token.DataID);
                    msgData.Add("token", _token.OAuthToken);
                    sub.Publish(_token.DataID.ToLowerInvariant() + ".instance.updates", smc.ConvertObjectToJson(msgData));
                    success = true;
                }
                catch (Exception ex)
                {
                    LogError(ex, "Error publishing to redis");
                }
                return success;
            }

            /// <summary>
            /// Adds instance and recipient task fields to the caller's emailParams dictionary and
            /// publishes the whole dictionary on the license's task.notifications channel.
            /// </summary>
            public bool PublishNotificationToRedis(Dictionary<string, Object> emailParams, Contact user, Instance instance, InstanceRecipientTask irt)
            {
                ISubscriber sub = GetRedisProvider().GetSubscriber();
                bool success = false;
                try
                {
                    StreamMessageConverter smc = new StreamMessageConverter();
                    // These Add calls change the caller's dictionary; if it already holds one of
                    // these keys, Add throws, the error is logged and the method returns false.
                    emailParams.Add("userSid", user.SID);
                    emailParams.Add("instanceSid", instance.SID);
                    emailParams.Add("processSid", instance.ProcessSID);
                    emailParams.Add("recipTaskSid", irt.SID);
                    // The task type name is lowercased with spaces removed, so "Data Entry"
                    // becomes "dataentry".
                    emailParams.Add("taskType", irt.BaseTask.TaskTypeName.ToLower().Replace(" ", ""));
                    sub.Publish(_token.DataID.ToLowerInvariant() + ".task.notifications", smc.ConvertObjectToJson(emailParams));
                    success = true;
                }
                catch (Exception ex)
                {
                    LogError(ex, "Error publishing to redis");
                }
                return success;
            }

            /// <summary>
            /// Publishes task, instance and process details plus a completion time on a channel
            /// that also names this machine.
            /// </summary>
            public bool PublishTaskCompletionToRedis(Instance instance, InstanceTask instanceTask)
            {
                ISubscriber sub = GetRedisProvider().GetSubscriber();
                bool success = false;
                try
                {
                    StreamMessageConverter smc = new StreamMessageConverter();
                    var msgData = new Dictionary<string, Object>();
                    msgData.Add("itaskSid", instanceTask.SID);
                    msgData.Add("taskSid", instanceTask.BaseTask.SID);
                    msgData.Add("taskId", instanceTask.BaseTask.ID);
                    msgData.Add("taskName", instanceTask.BaseTask.Name);
                    // The completion time is the UTC time at the moment of publishing.
                    msgData.Add("completed", DateTime.UtcNow);

                    msgData.Add("instanceSid", instance.SID);
                    msgData.Add("instanceId", instance.ID);
                    msgData.Add("instanceName", instance.Name);

                    msgData.Add("processSid", instance.ProcessSID);
                    msgData.Add("processId", instance.ProcessID);
                    msgData.Add("processName", instance.ProcessName);

                    msgData.Add("processVersion", instance.Process.Version);
                    msgData.Add("processPublishStatus", instance.Process.PublishStatus);


                    DebugMesssage("publishing to " + GetMachineName() + "." + _token.DataID.ToLowerInvariant() + ".task.completions for task " + instanceTask.BaseTask.SID, "pubsub.log");
                    // The machine name sits between the license ID and the suffix, giving
                    // license.machine.task.completions.
                    sub.Publish($"{_token.DataID.ToLowerInvariant()}.{GetMachineName()}.task.completions", smc.ConvertObjectToJson(msgData));
                    DebugMesssage("published to subscribers", "pubsub.log");

                    success = true;
                }
                catch (Exception ex)
                {
                    // Failures are written to pubsub.log with message and stack trace before the
                    // usual error log.
                    DebugMesssage(ex.Message, "pubsub.log");
                    DebugMesssage(ex.StackTrace, "pubsub.log");
                    LogError(ex, "Error publishing to redis");
                }
                return success;
            }
        }
        #endregion
    }
}
