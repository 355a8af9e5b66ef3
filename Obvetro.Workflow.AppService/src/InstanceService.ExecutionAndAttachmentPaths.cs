/*
 * Helpers of the instance service that apply per-task priority and time settings, test condition
 * operators against task input values, decide whether a task runs without a person, and find where
 * an instance's attachment files are stored. Attachment lookup starts at the instance's own
 * folder. When the requested file is not there, it walks up the parent chain, then checks launched
 * children and grandchildren, and finally searches every descendant of the highest ancestor it
 * reached. Every folder path comes from GetInstanceAttachmentPath, which builds a bucketed path
 * from the instance ID and creates the folder, while IsWithinFolder keeps subdir and file keys
 * from leaving their base folder. Several methods read shared service fields such as
 * _allInstanceTasks, _tasktypes and _itaskService.
 */
using BCrypt.Net;
using static Obvetro.Workflow.AppService.Token;
using Obvetro.Workflow.IPlugIn.ITask;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Obvetro.Workflow.AppService
{
    public partial class Instance : BaseObject
    {
        new public partial class InstanceService : BaseService
        {
            private bool UpdateTaskTimeBasedSettings(InstanceTask itask, IEnumerable<InstanceTaskData> settingsData)
            {

                // Tasks with a PersistenceVersion above zero are reported as handled (true) and
                // none of their settings are touched.
                if (itask.PersistenceVersion > 0)
                {
                    return true;
                }
                // AssignedHour is read once, without the MetaValue2 scope filter, and every Date
                // setting below takes its hour and time zone from it.
                var instanceTaskData = settingsData.Where(d => d.Property == "AssignedHour").FirstOrDefault();
                string assignedHour = instanceTaskData != null ? instanceTaskData.Value : null;

                // A setting applies only when its MetaValue2 is "all" or this base task's SID; if
                // several Priority rows match, the first one is used.
                var datapropertyPriority = settingsData.Where(d => d.Property.Equals("Priority", StringComparison.OrdinalIgnoreCase) && (d.MetaValue2 == "all" || d.MetaValue2 == itask.BaseTask.SID));
                if (datapropertyPriority != null && datapropertyPriority.Count() > 0)
                {
                    string priority = datapropertyPriority.First().Value;
                    // The checks run in order, so a digit or word found first decides the result:
                    // "Low" or "1" gives "1-Low", and "10" also gives "1-Low" because it contains
                    // "1". A value matching none of the checks is passed on unchanged.
                    if (priority.IndexOf("1", StringComparison.OrdinalIgnoreCase) != -1 || priority.IndexOf("Low", StringComparison.OrdinalIgnoreCase) != -1) { priority = "1-Low"; }
                    else if (priority.IndexOf("2", StringComparison.OrdinalIgnoreCase) != -1 || priority.IndexOf("Medium", StringComparison.OrdinalIgnoreCase) != -1) { priority = "2-Medium"; }
                    else if (priority.IndexOf("3", StringComparison.OrdinalIgnoreCase) != -1 || priority.IndexOf("High", StringComparison.OrdinalIgnoreCase) != -1) { priority = "3-High"; }
                    // An empty priority is not written, so an existing priority stays as it is.
                    if (!string.IsNullOrEmpty(priority)) { _itaskService.UpdatePriority(itask.SID, priority); }
                }


                // Matches properties ending in "Date" (absolute times) or containing "Interval"
                // (relative minutes), with the same "all" or task-SID scope.
                var datapropertyDueReminderTimeout = settingsData.Where(d => (d.Property.EndsWith("Date", StringComparison.OrdinalIgnoreCase) ||
                d.Property.IndexOf("Interval", StringComparison.OrdinalIgnoreCase) != -1) && (d.MetaValue2 == "all" || d.MetaValue2 == itask.BaseTask.SID));

                if (datapropertyDueReminderTimeout != null && datapropertyDueReminderTimeout.Count() > 0)
                {
                    // Each matching row is handled on its own; a return inside the lambda only
                    // ends the current row, not the method.
                    datapropertyDueReminderTimeout.ToList().ForEach((td =>
                    {

                        DateTime? dt = null;

                        // Date values are parsed with en-US formats, so month/day order is fixed
                        // whatever the server culture.
                        if (td.Property.EndsWith("Date", StringComparison.OrdinalIgnoreCase))
                        {
                            // convert Date values to UTC date time
                            dt = DateTime.Parse(td.Value,
                                new System.Globalization.CultureInfo("en-us").DateTimeFormat);

                            // AssignedHour is split on "AM"/"PM": the first part is the hour and
                            // the second is a time zone ID. For example "9 PM Pacific Standard
                            // Time" gives "9 " and " Pacific Standard Time".
                            var splits = assignedHour.Split(new[] { "AM", "PM" }, StringSplitOptions.RemoveEmptyEntries);

                            int assignedHour12 = int.Parse(splits[0].Trim());
                            TimeZoneInfo assignedZone = TimeZoneInfo.FindSystemTimeZoneById(splits[1].Trim());

                            // Replaces the parsed hour with the assigned one. For "12 AM", 12 % 12
                            // gives 0; for a value parsed at midnight with "9 PM", this adds 9
                            // hours, then the PM step adds 12, giving 21:00.
                            dt = dt.Value.AddHours((assignedHour12 % 12) - dt.Value.Hour);
                            if (assignedHour.IndexOf("PM") != -1) dt = dt.Value.AddHours(12);

                            // Unspecified kind makes ConvertTimeToUtc treat the value as
                            // wall-clock time in assignedZone rather than reading it by its own
                            // Kind.
                            var specialDt = DateTime.SpecifyKind(dt.Value, DateTimeKind.Unspecified);
                            dt = TimeZoneInfo.ConvertTimeToUtc(specialDt, assignedZone);

                            // DueDate, ReminderDate and TimeoutDate only set override fields on
                            // the in-memory base task; this method saves nothing for them.
                            if (td.Property.Equals("DueDate", StringComparison.OrdinalIgnoreCase))
                            {
                                itask.BaseTask.OverrideDueDate = (DateTime?)dt;
                                return;
                            }
                            else if (td.Property.Equals("ReminderDate", StringComparison.OrdinalIgnoreCase))
                            {
                                itask.BaseTask.OverrideReminderDate = (DateTime?)dt;
                                return;
                            }
                            else if (td.Property.Equals("TimeoutDate", StringComparison.OrdinalIgnoreCase))
                            {
                                itask.BaseTask.OverrideTimeoutDate = (DateTime?)dt;
                                return;
                            }
                            else if (td.Property.Equals("ScheduledDate", StringComparison.OrdinalIgnoreCase))
                            {
                                // Only ScheduledDate saves the instance task, and it also moves
                                // the task into the Scheduled state.
                                itask.ScheduledDate = dt.Value;
                                itask.TaskState = TaskState.Scheduled;
                                itask.OverrideTaskState = TaskState.Scheduled;
                                _itaskService.Update(itask);
                                return;
                            }
                        }
                        else
                        {
                            // Interval values count in minutes unless the name contains "Hours"
                            // (×60) or "Days" (×1440); for example "ReminderIntervalDays" = 2
                            // gives 2880. A value that is not an integer is skipped without any
                            // message.
                            if (td.Property.IndexOf("Interval", StringComparison.OrdinalIgnoreCase) != -1)
                            {
                                int iValue = 0;
                                if (int.TryParse(td.Value, out iValue))
                                {
                                    if (td.Property.IndexOf("Hours", StringComparison.OrdinalIgnoreCase) != -1)
                                    {
                                        iValue = iValue * 60;
                                    }
                                    else if (td.Property.IndexOf("Days", StringComparison.OrdinalIgnoreCase) != -1)
                                    {
                                        iValue = iValue * 1440;
                                    }

                                    // The keywords are checked in the order Due, Reminder,
                                    // Timeout, Scheduled, so a property name containing more than
                                    // one of them goes to the first match.
                                    if (td.Property.IndexOf("Due", StringComparison.OrdinalIgnoreCase) != -1)
                                    {
                                        itask.BaseTask.CompleteTime = iValue;
                                        _itaskService.UpdateTimeBasedSettings(itask);
                                        return;
                                    }
                                    else if (td.Property.IndexOf("Reminder", StringComparison.OrdinalIgnoreCase) != -1)
                                    {
                                        itask.BaseTask.ReminderTime = iValue;
                                        _itaskService.UpdateTimeBasedSettings(itask);
                                        return;
                                    }
                                    else if (td.Property.IndexOf("Timeout", StringComparison.OrdinalIgnoreCase) != -1)
                                    {
                                        itask.BaseTask.TimeoutTime = iValue;
                                        _itaskService.UpdateTimeBasedSettings(itask);
                                        return;
                                    }
                                    else if (td.Property.IndexOf("Scheduled", StringComparison.OrdinalIgnoreCase) != -1)
                                    {
                                        // A scheduled interval counts from the current UTC time,
                                        // not from any task date.
                                        itask.ScheduledDate = DateTime.UtcNow.AddMinutes(iValue);
                                        itask.TaskState = TaskState.Scheduled;
                                        itask.OverrideTaskState = TaskState.Scheduled;
                                        _itaskService.Update(itask);
                                    }
                                }

                            }
                        }
                    }));
                    // True once any Date or Interval row matched, even if none of them led to a
                    // change; a Priority row alone still returns false.
                    return true;
                }
                return false;

            }

            /// <summary>
            /// For a "Child Process" task, returns the Initialization-rank task of the launched
            /// process named by its "Process ID" attribute. Any other task is returned unchanged.
            /// The result is null if the child process has no such task.
            /// </summary>
            private Task CheckTaskType(Task task)
            {
                Task rTask = task;
                if (task.TaskTypeName == "Child Process")
                {
                    //child process
                    string sProcessId = _taskAttributeService.List(task.SID, task.PlugInID).Find(a => a.KeyID == "Process ID").Value;
                    rTask = _taskService.LaunchList(sProcessId).Find(t => t.TaskQueueRank == TaskQueueRank.Initialization);
                }
                return rTask;
            }

            /// <summary>
            /// Both sides are lowercased and trimmed before comparing, so every operator is
            /// case-insensitive and ignores surrounding whitespace.
            /// </summary>
            private bool CompareTaskInput(Condition c, string value)
            {
                bool bRet = false;

                decimal convValue, convInputValue = 0;
                DateTime convDateTime = DateTime.MinValue, convInputDateTime = DateTime.MinValue;

                value = value.ToLower().Trim();
                c.Value = c.Value.ToLower().Trim();
                switch (c.Operator)
                {
                    case ConditionOperator.Is:
                        bRet = value == c.Value;
                        if (!bRet)
                        {
                            if (c.DataType == ConditionDataType.List)
                                bRet = ("|||" + value.Replace(",", "|||") + "|||").Contains("|||" + c.Value + "|||");
                        }
                        if (!bRet)
                        {
                            if (c.FieldType != "Task Input")
                            {
                                if (c.Field == "Group" || c.Field == "Role")
                                {
                                    // Delimiters are added on both sides, so for Group and Role
                                    // every list item, including the last, can match.
                                    bRet = ("|||" + value.Replace(",", "|||") + "|||").Contains("|||" + c.Value + "|||");
                                }
                            }
                        }
                        break;
                    // For lists, true when any item begins with the condition value, because the
                    // search text is anchored only at the item's leading delimiter.
                    case ConditionOperator.Begins_With:
                        bRet = value.StartsWith(c.Value);
                        if (!bRet)
                        {
                            if (c.DataType == ConditionDataType.List)
                                bRet = ("|||" + value.Replace(",", "|||") + "|||").Contains("|||" + c.Value);
                        }
                        break;
                    // For lists, true when any item ends with the condition value, because the
                    // search text is anchored only at the item's trailing delimiter.
                    case ConditionOperator.Ends_With:
                        bRet = value.EndsWith(c.Value);
                        if (!bRet)
                        {
                            if (c.DataType == ConditionDataType.List)
                                bRet = ("|||" + value.Replace(",", "|||") + "|||").Contains(c.Value + "|||");
                        }
                        break;
                    case ConditionOperator.Is_Not:

                        // For Group and Role fields outside "Task Input", the result is true only
                        // when no list item equals the value, and the method returns at once.
                        if (c.FieldType != "Task Input")
                        {
                            if (c.Field == "Group" || c.Field == "Role")
                            {
                                bRet = !("|||" + value.Replace(",", "|||") + "|||").Contains("|||" + c.Value + "|||");

                                return bRet;
                            }
                        }

                        // Lists use whole-item absence; any other data type uses plain string
                        // inequality.
                        if (c.DataType == ConditionDataType.List)
                            bRet = ("|||" + value.Replace(",", "|||") + "|||").IndexOf("|||" + c.Value + "|||") == -1;
                        else
                        {
                            bRet = !(value == c.Value);
                        }
                        break;
                    // Tries a decimal comparison first after removing currency formatting, then a
                    // DateTime comparison, then a culture-sensitive string comparison. For example
                    // "$1,200" against "900" compares 1200 with 900 and gives true. Parentheses
                    // are removed, so "(50)" compares as 50.
                    case ConditionOperator.Greater_Than:
                        if (decimal.TryParse(StripNumeric(c.Value), out convValue) && decimal.TryParse(StripNumeric(value), out convInputValue))
                            bRet = convInputValue.CompareTo(convValue) > 0;
                        else if (DateTime.TryParse(c.Value, out convDateTime) && DateTime.TryParse(value, out convInputDateTime))
                            bRet = convInputDateTime.CompareTo(convDateTime) > 0;
                        else
                            bRet = value.CompareTo(c.Value) > 0;
                        break;
                    case ConditionOperator.Greater_Than_Eq_To:
                        if (decimal.TryParse(StripNumeric(c.Value), out convValue) && decimal.TryParse(StripNumeric(value), out convInputValue))
                            bRet = convInputValue.CompareTo(convValue) >= 0;
                        else if (DateTime.TryParse(c.Value, out convDateTime) && DateTime.TryParse(value, out convInputDateTime))
                            bRet = convInputDateTime.CompareTo(convDateTime) >= 0;
                        else
                            bRet = value.CompareTo(c.Value) >= 0;
                        break;
                    case ConditionOperator.Less_Than:
                        if (decimal.TryParse(StripNumeric(c.Value), out convValue) && decimal.TryParse(StripNumeric(value), out convInputValue))
                            bRet = convInputValue.CompareTo(convValue) < 0;
                        else if (DateTime.TryParse(c.Value, out convDateTime) && DateTime.TryParse(value, out convInputDateTime))
                            bRet = convInputDateTime.CompareTo(convDateTime) < 0;
                        else
                            bRet = value.CompareTo(c.Value) < 0;
                        break;
                    case ConditionOperator.Less_Than_Eq_To:
                        if (decimal.TryParse(StripNumeric(c.Value), out convValue) && decimal.TryParse(StripNumeric(value), out convInputValue))
                            bRet = convInputValue.CompareTo(convValue) <= 0;
                        else if (DateTime.TryParse(c.Value, out convDateTime) && DateTime.TryParse(value, out convInputDateTime))
                            bRet = convInputDateTime.CompareTo(convDateTime) <= 0;
                        else
                            bRet = value.CompareTo(c.Value) <= 0;
                        break;
                    // Substring test on the whole lowercased value, not item by item, so "b" also
                    // matches "abc".
                    case ConditionOperator.Contains:
                        bRet = value.Contains(c.Value);
                        break;
                    case ConditionOperator.Not_Contains:
                        bRet = !value.Contains(c.Value);
                        break;
                    // Because of the earlier Trim, a value made only of whitespace counts as
                    // empty.
                    case ConditionOperator.Is_Empty:
                        bRet = value == string.Empty;
                        break;
                    case ConditionOperator.Is_Not_Empty:
                        bRet = value != string.Empty;
                        break;

                }
                return bRet;
            }

            private string StripNumeric(string numeric)
            {
                // Strip numbers will this modifies: "$", ",", "(", ")"
                return numeric.Replace("$", "").Replace(",", "").Replace("(", "").Replace(")", "");
            }
            /// <summary>
            /// Returns null when the task has no attributes or no "Process ID" attribute; otherwise
            /// returns the first process that Select returns for that ID.
            /// </summary>
            private Process GetChildProcess(Task task)
            {
                TaskAttributeList list = _taskAttributeService.List(task.SID, task.PlugInID);
                Process childProcess = null;

                if (list.Count > 0)
                {
                    TaskAttribute item = list.Find(a => a.KeyID == "Process ID");
                    if (item != null)
                    {
                        childProcess = _processService.Select(item.Value)[0];
                    }
                }

                return childProcess;
            }

            private bool IsSystemFormTask(Task baseTask, Instance instance)
            {
                // Only these two task types can auto-complete.
                if (baseTask.TaskTypeSID.Equals("B5AA194F-6A24-4C3E-949B-327413961AE8", StringComparison.OrdinalIgnoreCase)
                    || baseTask.TaskTypeSID.Equals("322ffece-654f-49e4-bb5c-4ae41768d5be", StringComparison.OrdinalIgnoreCase))
                {
                    TaskAttributeService taskAttributeService = new TaskAttributeService(_token);
                    TaskAttribute ta = taskAttributeService.List(baseTask.SID).Where(t => t.KeyID.Equals("AutoComplete", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    // The AutoComplete attribute decides the result: missing or "0" gives false,
                    // "1" gives true, "2" gives true only under a parent instance and only while
                    // no instance task for this base task exists yet, and any other value gives
                    // false.
                    if (ta == null || ta.Value == "0")
                        return false;
                    if (ta.Value == "1")
                        return true;
                    else if (ta.Value == "2")
                    {
                        if (instance != null && !string.IsNullOrEmpty(instance.ParentSID))
                        {
                            if (!_allInstanceTasks.Exists(it => it.BaseTask.SID == baseTask.SID))
                                return true;
                        }
                        return false;
                    }
                }
                return false;
            }

            /// <summary>
            /// Unknown task types count as system-run (true). A form task allowed to auto-complete
            /// is system-run before the execution mode is checked.
            /// </summary>
            public bool ExecuteBySystem(InstanceTask itask, Instance instance, bool bAllowFormCompletion)
            {
                var tt = _tasktypes.Where(ty => itask.BaseTask.TaskTypeSID.Equals(ty.SID)).FirstOrDefault();
                if (tt != null)
                {
                    if (bAllowFormCompletion && IsSystemFormTask(itask.BaseTask, instance))
                    {
                        return true;
                    }

                    if (tt.ExecutionMode == TaskExecutionMode.System || tt.ExecutionMode == TaskExecutionMode.SystemWithRecips || tt.ExecutionMode == TaskExecutionMode.SystemWithNotification || tt.ExecutionMode == TaskExecutionMode.SystemWithRecipsAndNotification)
                    {
                        return true;
                    }
                    else if (tt.ExecutionMode == TaskExecutionMode.SystemIfNoRecips)
                    {
                        // SystemIfNoRecips runs by system when the task has no recipients, or when
                        // its only recipient is the data set's system user and that user has an
                        // open task for this instance task.
                        if (itask.RecipientCnt == 0 || (itask.RecipientCnt == 1 && _ireciptaskService.ListOpenTasksByInstanceAndRecipient(instance.SID, SecurityService.SystemToken(_token.DataID).UserID).Exists(it => it.InstanceTaskSID == itask.SID)))
                            return true;
                    }
                    return false;

                }
                return true;
            }
            /// <summary>
            /// Same lookup as the Child Process branch of CheckTaskType, but it starts from a task
            /// SID and lists attributes without a plug-in ID.
            /// </summary>
            private Task GetChildProcessStartTask(string task_sid)
            {
                string childProcessSid = _taskAttributeService.List(task_sid).Find(a => a.KeyID == "Process ID").Value;
                return _taskService.LaunchList(childProcessSid).Find(t => t.TaskQueueRank == TaskQueueRank.Initialization);
            }

            public bool IsSystemTask(string task_type_sid)
            {
                // Matches the type SID case-insensitively and also requires the type's IsSystem
                // flag.
                return _tasktypes.Exists(tt => tt.SID.Equals(task_type_sid, StringComparison.InvariantCultureIgnoreCase) && tt.IsSystem);

            }
            /// <summary>
            /// Returns DateTime.MinValue when nothing is scheduled. Otherwise it reads "Task
            /// Scheduled" data rows for this base task that were written by a completed "Task
            /// Scheduler" instance task, and returns the newest one by CreatedDate.
            /// </summary>
            private DateTime IsTaskScheduled(InstanceTask itask)
            {
                DateTime date = DateTime.MinValue;

                var task_schedulers = _allInstanceTasks.FindAll(it => it.BaseTask.TaskTypeName == "Task Scheduler" && it.TaskState == TaskState.Completed);

                if (task_schedulers.Count > 0)
                {
                    InstanceTaskData.InstanceTaskDataService id_service = new InstanceTaskData.InstanceTaskDataService(_token);
                    var id_list = id_service.List(itask.InstanceSID).FindAll(id => id.Property == "Task Scheduled" && id.ObjectSID == itask.BaseTask.SID && task_schedulers.Exists(it => it.SID == id.InstanceTaskSID));
                    if (id_list.Count > 0)
                    {
                        DynamicComparer<InstanceTaskData> dc = new DynamicComparer<InstanceTaskData>("CreatedDate DESC");
                        id_list.Sort(dc.Compare);
                        // The literal "UTC" is removed before the en-US parse.
                        date = DateTime.Parse(id_list[0].Value.Replace("UTC", ""),
                                   new System.Globalization.CultureInfo("en-us"));
                    }
                }
                return date;
            }

            public string GetInstanceAttachmentPathCheckRelatives(int instance_id, string subdir, string fileKey, string instance_sid)
            {
                string rPath = GetInstanceAttachmentPath(instance_id, subdir);
                string sFileKeyPath = rPath + StorageDelimeter + fileKey;
                // Returns null when the file key would resolve outside the instance's attachment
                // folder.
                if (!IsWithinFolder(rPath, sFileKeyPath))
                {
                    return null;
                }
                // When the file exists locally, the method returns the instance's own folder, not
                // the file path.
                if ((FileExists(sFileKeyPath) == false))
                {
                    Instance current_instance = Select(instance_sid);

                    if (current_instance == null)
                    {
                        return null;
                    }

                    // An instance with ID 0 whose parent is an email monitor gets no search in
                    // related instances.
                    if (instance_id == 0 && current_instance.ParentSID != null)
                        {
                        //check if the instance is in email
                        EmailMonitorService ems = new EmailMonitorService(_token);
                        if (ems.Select(current_instance.ParentSID) != null)
                            return null;
                        }


                    // find from top down from the instance
                    Instance parentReq = current_instance;
                    Instance highestLevel = parentReq;
                    int timesLoop = 0;
                    // Walks up the ancestors, returning the first ancestor folder that holds the
                    // file. It stops at a missing parent or after checking twelve ancestors:
                    // timesLoop reaches 11 on the twelfth pass and the test breaks out.
                    while (current_instance.ParentSID != null)
                    {
                        Instance parentInstance = Select(current_instance.ParentSID);
                        if (parentInstance == null)
                        {
                            break;
                        }
                        string rPath2 = GetInstanceAttachmentPath(parentInstance.ID, subdir);
                        string sFileKeyPath2 = rPath2 + StorageDelimeter + fileKey;
                        if ((FileExists(sFileKeyPath2) == true))
                        {
                            return rPath2;
                        }
                        current_instance = parentInstance;
                        // highestLevel keeps the topmost ancestor reached, which the final
                        // full-tree search starts from.
                        highestLevel = parentInstance;
                       
                        if (timesLoop++ > 10)
                        {
                            break;
                        }

                    }

                    // find from instance descendents
                    current_instance = Select(instance_sid);
                    List<Instance> relationships = ListLaunchedRequestChildren(current_instance.SID, false);

                    // find from child relationships
                    foreach (Instance ins in relationships)
                    {
                        string rPath2 = GetInstanceAttachmentPath(ins.ID, subdir);
                        string sFileKeyPath2 = rPath2 + StorageDelimeter + fileKey;

                        if ((FileExists(sFileKeyPath2) == true))
                        {
                            return rPath2;
                        }
                    }

                    //find from children relationships (children of children)
                    foreach (Instance ins in relationships)
                    {
                        // Checks grandchildren only after every direct child has been checked, so
                        // nearer relatives are found first.
                        List<Instance> childrenLevel2 = ListLaunchedRequestChildren(ins.SID, false);
                        foreach (Instance ins2 in childrenLevel2)
                        {
                            string rPath2 = GetInstanceAttachmentPath(ins2.ID, subdir);
                            string sFileKeyPath2 = rPath2 + StorageDelimeter + fileKey;

                            if ((FileExists(sFileKeyPath2) == true))
                            {
                                return rPath2;
                            }
                        }
                    }

                    // last.. need to find from any relationships in the tree.  use the highestLevel instance

                    return GetInstanceAttachmentPathFromAllDescendents(highestLevel.ID, subdir, fileKey, highestLevel.SID);

                }
                return rPath;

            }

            /// <summary>
            /// The recursive search reports success by throwing an exception with the message
            /// "FILEFOUND" and the folder as the inner exception's message. Catching it here leaves
            /// every recursion level at once. When nothing is found, or any other exception is
            /// thrown, the result is null.
            /// </summary>
            private string GetInstanceAttachmentPathFromAllDescendents(int instance_id, string subdir, string fileKey, string instance_sid)
            {
  
                // last.. need to find from any relationships in the tree.  use the highestLevel instance
                string ret = null;

                try
                {

                    GetInstanceAttachmentPathFromAllDescendentsRecursive(instance_id, subdir, fileKey, instance_sid);

                }
                catch (Exception ex)
                {
                    if (ex.Message == "FILEFOUND")
                    {
                        ret = ex.InnerException.Message;
                    }
                }

                 return ret;
             }

            /// <summary>
            /// Depth-first search that checks each instance's own folder before going into its
            /// launched children.
            /// </summary>
            private void GetInstanceAttachmentPathFromAllDescendentsRecursive(int instance_id, string subdir, string fileKey, string instance_sid)
            {

                string rPath2 = GetInstanceAttachmentPath(instance_id, subdir);
                string sFileKeyPath2 = rPath2 + StorageDelimeter + fileKey;

                if ((FileExists(sFileKeyPath2) == true))
                {
                    throw new Exception("FILEFOUND", new Exception(rPath2));

                }
                // find from instance descendents
                List<Instance> relationships = ListLaunchedRequestChildren(instance_sid, false);

                foreach (Instance ins in relationships)
                {
                    GetInstanceAttachmentPathFromAllDescendentsRecursive(ins.ID, subdir, fileKey, ins.SID);
                }
                   
             }

            public string GetInstanceAttachmentPath(int instance_id, string subdir)
            {
                // The ID is padded to 12 digits and split into four groups of three to spread
                // folders out. For example 1234567 gives "000001234567", which becomes
                // 000/001/234/567/1234567.
                string sID = instance_id.ToString().PadLeft(12, '0');
                string[] sPath = { sID.Substring(0, 3), sID.Substring(3, 3), sID.Substring(6, 3), sID.Substring(9, 3) };

                // The root is the "attachments_path" app setting, or an "attachments" folder under
                // the application base directory, followed by the data ID and "instance".
                string instanceRoot = Path.Combine(Path.Combine(Path.Combine(
                    System.Configuration.ConfigurationManager.AppSettings["attachments_path"] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "attachments"),
                    _token.DataID), "instance"), Path.Combine(string.Join(Path.DirectorySeparatorChar.ToString(), sPath), instance_id.ToString()));

                string rPath = Path.Combine(instanceRoot, string.Join("\\", sPath) == null ? subdir : "") ;
                // This assignment replaces the Path.Combine result above, so rPath is always the
                // instance root joined to subdir.
                rPath = Path.Combine(instanceRoot, subdir);

                // Rejects a subdir such as ".." that would leave the instance folder, by throwing
                // ArgumentException.
                if (!IsWithinFolder(instanceRoot, rPath))
                {
                    throw new ArgumentException("The attachment sub folder must stay inside the instance folder.", "subdir");
                }

                // The folder is created whenever a path is asked for, so the relative searches
                // above also create empty folders for every ancestor or descendant they check.
                if (!Directory.Exists(rPath))
                {
                    Directory.CreateDirectory(rPath);
                }
                return rPath;
            }

            private static bool IsWithinFolder(string baseFolder, string path)
            {
                // Both paths are made absolute and end with a separator, so "C:\a\b" is not
                // treated as lying inside "C:\a\bc". The base folder itself counts as inside, and
                // the comparison ignores case.
                string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                if (!fullPath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !fullPath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                {
                    fullPath += Path.DirectorySeparatorChar;
                }
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }

            private static string TimeDifferenceInMinutes(DateTime date1, DateTime date2)
            {
                // Absolute difference, so the argument order does not matter; it is rounded to two
                // decimals, so for example 90 seconds gives "1.5".
                return Math.Round(Math.Abs((date2 - date1).TotalMinutes), 2).ToString();
            }
        }
    }
}
