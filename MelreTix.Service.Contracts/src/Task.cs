/*
 * Task is a serializable description of one workflow task's settings. Its nested Converter.Import
 * builds it from an Obvetro.Workflow.AppService.Task. Import copies most properties one by one,
 * converts the attribute and recipient lists through their own converters, casts enums by numeric
 * value, and then lets BaseContract.Converter.Import fill the inherited fields. A null source
 * gives null. The nested List class carries a list of tasks in the Items property of an
 * ObjectList.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Web;

namespace MelreTix.Service.Contracts
{

    [DataContract]
    public class Task : BaseContract
    {
        [DataMember]
        public bool ApplyBusinessTimes { get; set; }

        /// <summary>
        /// Inside Task the nested class List has no type parameters, so the generic form
        /// List&lt;TaskAttribute&gt; still resolves to System.Collections.Generic.List&lt;T&gt;. C#
        /// name lookup tells the two apart by their number of type arguments.
        /// </summary>
        [DataMember]
        public List<TaskAttribute> Attributes { get; set; }

        [DataMember]
        public bool CanCancel { get; set; }
        [DataMember]
        public bool CancelProcessOnTimeout { get; set; }
        [DataMember]
        public bool CanReassign { get; set; }
        [DataMember]
        public string ChildProcessName { get; set; }
        /// <summary>
        /// This is nullable and is copied straight from the source, so a missing source value stays
        /// null instead of becoming 0.
        /// </summary>
        [DataMember]
        public int? CompleteTime { get; set; }

        [DataMember]
        public string DynamicRequestName { get; set; }
        [DataMember]
        public string DynamicTaskName { get; set; }
        [DataMember]
        public bool EndProcess { get; set; }

        [DataMember]
        public bool ExcludeHistory { get; set; }

        [DataMember]
        public bool ExpandData { get; set; }

        [DataMember]
        public bool ExpandRequestHistory { get; set; }

        /// <summary>
        /// This is a string rather than a bool and is passed through unchanged from the source.
        /// </summary>
        [DataMember]
        public string HasRecipients { get; set; }

        [DataMember]
        public string HelpNotes { get; set; }

        [DataMember]
        public bool IgnoreNonTriggeringStates { get; set; }

        [DataMember]
        public bool IgnoreTimeout { get; set; }

        [DataMember]
        public string InternalNotes { get; set; }

        [DataMember]
        public bool IndependentEval { get; set; }

        /// <summary>
        /// Like HasRecipients, this flag is held as a string and copied as is.
        /// </summary>
        [DataMember]
        public string IsConfigured { get; set; }

        [DataMember]
        public bool LoopbackEval { get; set; }

        [DataMember]
        public bool LoopbackThread { get; set; }

        [DataMember]
        public string MilestoneText { get; set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// NotifyBody and NotifySubj have [XmlIgnore] instead of [DataMember]. The data contract
        /// serializer includes only [DataMember] members of a [DataContract] class, and XmlIgnore
        /// keeps them out of XML serialization. Import fills them, but neither serializer writes
        /// them.
        /// </summary>
        [XmlIgnore]
        public string NotifyBody { get; set; }

        [XmlIgnore]
        public string NotifySubj { get; set; }

        [DataMember]
        public string ParentTaskSID { get; set; }

        [DataMember]
        public string PlugInID { get; set; }

        [DataMember]
        public string Priority { get; set; }

        [DataMember]
        public string ProcessID { get; set; }

        [DataMember]
        public string ProcessSID { get; set; }

        [DataMember]
        public bool ReassignAll { get; set; }

        [DataMember]
        public bool GroupRecipDisplay { get; set; }

        [DataMember]
        public bool FocusSummary { get; set; }

        [DataMember]
        public string RecipientProcessing { get; set; }

        [DataMember]
        public List<GroupMember> Recipients { get; set; }

        /// <summary>
        /// This is nullable like CompleteTime and TimeoutTime; Import copies it as is.
        /// </summary>
        [DataMember]
        public int? ReminderTime { get; set; }

        /// <summary>
        /// Import sets this by a numeric cast from the source's RemindManager.
        /// </summary>
        [DataMember]
        public YesNo RemindManager { get; set; }

        [DataMember]
        public bool SendEmail { get; set; }

        [DataMember]
        public bool SetMilestone { get; set; }

        [DataMember]
        public bool ShowRequestHistory { get; set; }

        [DataMember]
        public string StyleTemplate { get; set; }

        /// <summary>
        /// Import casts the source rank by number, so a source value of 2 becomes UserRanked.
        /// </summary>
        [DataMember]
        public TaskQueueRank TaskQueueRank { get; set; }

        [DataMember]
        public string TaskTypeColor { get; set; }

        /// <summary>
        /// Unlike the timing fields this is a plain int, so it is never null.
        /// </summary>
        [DataMember]
        public int TaskTypeID { get; set; }

        [DataMember]
        public string TaskTypeName { get; set; }

        [DataMember]
        public string TaskTypeSID { get; set; }

        [DataMember]
        public int? TimeoutTime { get; set; }

        [DataMember]
        public bool PersistentTask { get; set; }

        public class Converter
        {
            /// <summary>
            /// Builds a Task in one object initializer. Attributes and Recipients stay null when
            /// the source lists are null; otherwise each item is mapped through
            /// TaskAttribute.Converter.Import or GroupMember.Converter.Import, which yields a new
            /// list of the same length.
            /// </summary>
            public static Task Import(Obvetro.Workflow.AppService.Task task)
            {
                // A null source skips all mapping, and the method returns null.
                if (task != null)
                {
                    // The Name is HTML-decoded on the way in. For example, "A &amp; B" becomes "A
                    // & B". A name that is already plain text passes through unchanged unless it
                    // contains entity-like sequences.
                    var t = new Task
                    {
                        ApplyBusinessTimes = task.ApplyBusinessTimes,
                        Attributes = task.Attributes == null ? null : task.Attributes.Select(ta => TaskAttribute.Converter.Import(ta)).ToList(),
                        CanCancel = task.CanCancel,
                        CancelProcessOnTimeout = task.CancelProcessOnTimeout,
                        CanReassign = task.CanReassign,
                        ChildProcessName = task.ChildProcessName,
                        CompleteTime = task.CompleteTime,
                        DynamicRequestName = task.DynamicRequestName,
                        DynamicTaskName = task.DynamicTaskName,
                        EndProcess = task.EndProcess,
                        ExcludeHistory = task.ExcludeHistory,
                        ExpandData = task.ExpandData,
                        ExpandRequestHistory = task.ExpandRequestHistory,
                        HasRecipients = task.HasRecipients,
                        HelpNotes = task.HelpNotes,
                        IgnoreNonTriggeringStates = task.IgnoreNonTriggeringStates,
                        IgnoreTimeout = task.IgnoreTimeout,
                        IndependentEval = task.IndependentEval,
                        InternalNotes = task.InternalNotes,
                        IsConfigured = task.IsConfigured,
                        LoopbackEval = task.LoopbackEval,
                        LoopbackThread = task.LoopbackThread,
                        GroupRecipDisplay = task.GroupRecipDisplay,
                        MilestoneText = task.MilestoneText,
                        Name = HttpUtility.HtmlDecode(task.Name),
                        NotifyBody = task.NotifyBody,
                        NotifySubj = task.NotifySubj,
                        PersistentTask = task.PersistentTask,
                        ParentTaskSID = task.ParentTaskSID,
                        PlugInID = task.PlugInID,
                        Priority = task.Priority,
                        ProcessID = task.ProcessID,
                        ProcessSID = task.ProcessID,
                        ReassignAll = task.ReassignAll,
                        RecipientProcessing = task.RecipientProcessing,
                        Recipients = task.Recipients == null ? null : task.Recipients.Select(r => GroupMember.Converter.Import(r)).ToList(),
                        ReminderTime = task.ReminderTime,
                        RemindManager = (YesNo)task.RemindManager,
                        SendEmail = task.SendEmail,
                        SetMilestone = task.SetMilestone,
                        ShowRequestHistory = task.ShowRequestHistory,
                        FocusSummary = task.FocusSummary,
                        StyleTemplate = task.StyleTemplate,
                        TaskQueueRank = (TaskQueueRank)task.TaskQueueRank,
                        TaskTypeColor = task.TaskTypeColor,
                        TaskTypeID = task.TaskTypeID,
                        TaskTypeName = task.TaskTypeName,
                        TaskTypeSID = task.TaskTypeSID,
                        TimeoutTime = task.TimeoutTime
                    };

                    // The initializer sets only members declared on Task, and this call then
                    // copies the inherited BaseContract fields from the same source.
                    BaseContract.Converter.Import(task, t);

                    return t;
                }

                return null;
            }
        }

        [DataContract]
        public class List :ObjectList
        {
            /// <summary>
            /// This also resolves to the generic List&lt;T&gt;, for the same reason as Attributes
            /// above.
            /// </summary>
            [DataMember]
            public List<Task> Items { get; set; }
        }
    }
}
