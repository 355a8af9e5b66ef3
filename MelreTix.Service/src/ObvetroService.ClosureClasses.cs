/*
 * Helper objects that ObvetroService's methods read from public fields and pass around as
 * predicates and callbacks. Their jobs are converting contract group members and permissions to
 * app-service types, renumbering and formatting condition rules, filtering search items by their
 * LD value, and reconciling a process's stored tasks and transitions with an edited mxGraph model.
 * Each helper reads its inputs from public fields, which must be set before its methods run.
 * RuleReorderer.Reorder and RuleFormatter.Format also carry running values (lastOrdinal, ccnt)
 * from one call to the next, so they must be fed conditions in sequence. GraphSync queues tasks
 * and transitions for deletion in lists rather than deleting them itself. When it creates tasks,
 * it swaps the diagram's temporary cell ids for stored SIDs so that later edge lookups match.
 */
using Obvetro.ObjConversionService;
using Obvetro.Workflow.AppService;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        private sealed partial class ContractConversions
        {
            /// <summary>
            /// Copies the identity and contact fields into a new app-service member. ContactType is
            /// a plain enum cast, so it relies on both enums sharing numeric values, and a number
            /// with no matching member passes through without error.
            /// </summary>
            internal global::Obvetro.Workflow.AppService.GroupMember ToAppGroupMember(global::MelreTix.Service.Contracts.GroupMember m)
            {
                return new global::Obvetro.Workflow.AppService.GroupMember
                {
                    BaseObjectSID = m.BaseObjectSID,
                    SID = m.SID,
                    ContactType = (global::Obvetro.Workflow.AppService.ContactType)m.ContactType,
                    ReferenceObjectSID = m.ReferenceObjectSID,
                };
            }

            /// <summary>
            /// Gives the same field-for-field copy as ToAppGroupMember; all five ToAppGroupMember
            /// variants produce identical results.
            /// </summary>
            internal global::Obvetro.Workflow.AppService.GroupMember ToAppGroupMember2(global::MelreTix.Service.Contracts.GroupMember m)
            {
                return new global::Obvetro.Workflow.AppService.GroupMember
                {
                    BaseObjectSID = m.BaseObjectSID,
                    SID = m.SID,
                    ContactType = (global::Obvetro.Workflow.AppService.ContactType)m.ContactType,
                    ReferenceObjectSID = m.ReferenceObjectSID,
                };
            }

            internal global::Obvetro.Workflow.AppService.GroupMember ToAppGroupMember3(global::MelreTix.Service.Contracts.GroupMember m)
            {
                return new global::Obvetro.Workflow.AppService.GroupMember
                {
                    BaseObjectSID = m.BaseObjectSID,
                    SID = m.SID,
                    ContactType = (global::Obvetro.Workflow.AppService.ContactType)m.ContactType,
                    ReferenceObjectSID = m.ReferenceObjectSID,
                };
            }

            internal global::Obvetro.Workflow.AppService.GroupMember ToAppGroupMember4(global::MelreTix.Service.Contracts.GroupMember m)
            {
                return new global::Obvetro.Workflow.AppService.GroupMember
                {
                    BaseObjectSID = m.BaseObjectSID,
                    SID = m.SID,
                    ContactType = (global::Obvetro.Workflow.AppService.ContactType)m.ContactType,
                    ReferenceObjectSID = m.ReferenceObjectSID,
                };
            }

            internal global::Obvetro.Workflow.AppService.GroupMember ToAppGroupMember5(global::MelreTix.Service.Contracts.GroupMember m)
            {
                return new global::Obvetro.Workflow.AppService.GroupMember
                {
                    BaseObjectSID = m.BaseObjectSID,
                    SID = m.SID,
                    ContactType = (global::Obvetro.Workflow.AppService.ContactType)m.ContactType,
                    ReferenceObjectSID = m.ReferenceObjectSID,
                };
            }

            /// <summary>
            /// Copies a contract permission field for field. OwnerType and ObjectType are both cast
            /// to ObjectType and Mode to PublishStatus, as numeric casts with no range check.
            /// </summary>
            internal global::Obvetro.Workflow.AppService.UserPermission ToAppUserPermission(global::MelreTix.Service.Contracts.UserPermission p)
            {
                return new global::Obvetro.Workflow.AppService.UserPermission
                {
                    ID = p.ID,
                    SID = p.SID,
                    OwnerType = (global::Obvetro.Workflow.AppService.ObjectType)p.OwnerType,
                    Permissions = p.Permissions,
                    ObjectType = (global::Obvetro.Workflow.AppService.ObjectType)p.ObjectType,
                    OwnerSID = p.OwnerSID,
                    Mode = (global::Obvetro.Workflow.AppService.PublishStatus)p.Mode,
                    RoleSID = p.RoleSID,
                };
            }

            /// <summary>
            /// Returns the item's LD value unchanged, the same number that SearchThreshold.IsClose
            /// tests.
            /// </summary>
            internal int GetDistance(global::Obvetro.Workflow.AppService.SearchItem s)
            {
                return s.LD;
            }
        }

        /// <summary>
        /// Converts group members while resolving delegation. instanceServ, instance and itask are
        /// all read on every call, so each must be set before ToDelegatedGroupMember runs.
        /// </summary>
        private sealed class DelegatedMemberConverter
        {
            public global::Obvetro.Workflow.AppService.Instance.InstanceService instanceServ;
            public global::Obvetro.Workflow.AppService.Instance instance;
            public global::Obvetro.Workflow.AppService.InstanceTask itask;
            public DelegatedMemberConverter()
            {
            }

            internal global::Obvetro.Workflow.AppService.GroupMember ToDelegatedGroupMember(global::MelreTix.Service.Contracts.GroupMember m)
            {
                // The member's SID is passed as both the first and second arguments to
                // CheckDelegation, together with the task's base queue rank, and the result
                // replaces the SID. The other fields are copied as in ToAppGroupMember.
                return new global::Obvetro.Workflow.AppService.GroupMember
                {
                    BaseObjectSID = m.BaseObjectSID,
                    SID = instanceServ.CheckDelegation(m.SID, m.SID, instance, itask.BaseTask.TaskQueueRank, 0),
                    ContactType = (global::Obvetro.Workflow.AppService.ContactType)m.ContactType,
                    ReferenceObjectSID = m.ReferenceObjectSID,
                };
            }
        }

        /// <summary>
        /// Renumbers condition ordinals one condition per call to Reorder. rule describes the moved
        /// rule, or, when it has no SID, asks for gaps to be closed; prevOrdinal is the rule's
        /// former position. The gap-closing pass relies on conditions arriving in ordinal order.
        /// </summary>
        private sealed class RuleReorderer
        {
            public global::MelreTix.Service.Contracts.Condition rule;
            /// <summary>
            /// Last ordinal written, carried between calls. The caller's starting value sets where
            /// gap closing begins: starting at 0, the first standalone rule is renumbered only if
            /// its ordinal is 2 or more.
            /// </summary>
            public int lastOrdinal;
            public global::Obvetro.Workflow.AppService.ConditionService condServ;
            /// <summary>
            /// Ordinal the moved rule had before the move; comparing it with rule.Ordinal decides
            /// the direction of the shift.
            /// </summary>
            public int prevOrdinal;
            public RuleReorderer()
            {
            }

            /// <summary>
            /// Matches on SID alone, so unlike Reorder it does not also match the rule's MatchGuid
            /// partner.
            /// </summary>
            internal bool IsRule(global::Obvetro.Workflow.AppService.Condition c)
            {
                return c.SID == rule.SID;
            }

            internal void Reorder(global::Obvetro.Workflow.AppService.Condition c)
            {
                // A rule with no SID means nothing is being moved; ordinals are compacted instead,
                // so each standalone rule sits at most one above the one before it.
                if (rule.SID == null)
                {
                    // Rows with MatchOrder above zero belong to the rule before them and take its
                    // ordinal, so a paired row stays on its lead row's number.
                    if (c.MatchOrder > 0)
                    {
                        c.Ordinal = lastOrdinal;
                        condServ.UpdateOrder(c);
                    }
                    else
                    {
                        // With lastOrdinal 0 and ordinals 1, 3, 4: 1 stays, 3 becomes 2 and 4
                        // becomes 3. A row whose gap is one or less is untouched and no update is
                        // sent.
                        if (c.Ordinal - lastOrdinal > 1)
                        {
                            c.Ordinal = lastOrdinal + 1;
                            condServ.UpdateOrder(c);
                        }
                    }
                }
                else
                {
                    // Both the moved rule and any condition whose SID equals the rule's MatchGuid
                    // take the new ordinal, keeping the pair together.
                    if (c.SID == rule.SID || c.SID == rule.MatchGuid)
                    {
                        c.Ordinal = rule.Ordinal;
                        condServ.UpdateOrder(c);
                    }
                    else
                    {
                        // Moving down, e.g. from 2 to 5: rows at 3, 4 and 5 each drop by one to 2,
                        // 3 and 4, freeing 5 for the moved rule.
                        if (rule.Ordinal - prevOrdinal > 0 && c.Ordinal > prevOrdinal && c.Ordinal <= rule.Ordinal)
                        {
                            c.Ordinal = c.Ordinal - 1;
                            condServ.UpdateOrder(c);
                        }
                        else
                        {
                            // Moving up, e.g. from 5 to 2: rows at 2, 3 and 4 each rise by one to
                            // 3, 4 and 5, freeing 2. When the ordinal is unchanged, neither branch
                            // applies and only the rule itself is rewritten.
                            if (rule.Ordinal - prevOrdinal < 0 && c.Ordinal >= rule.Ordinal && c.Ordinal < prevOrdinal)
                            {
                                c.Ordinal = c.Ordinal + 1;
                                condServ.UpdateOrder(c);
                            }
                        }
                    }
                }

                // Recorded on every call in both modes, though only the gap-closing mode reads it.
                lastOrdinal = c.Ordinal;
            }
        }

        /// <summary>
        /// Index of each column within RuleFormatter's 13-slot row array. The thirteen values must
        /// be distinct and within 0 to 12, or Format throws or overwrites one column with another.
        /// </summary>
        private sealed class RuleColumns
        {
            public int BWLink { get; set; }
            public int MatchGuid { get; set; }
            public int SID { get; set; }
            public int Ordinal { get; set; }
            public int Task { get; set; }
            public int Value { get; set; }
            public int Field { get; set; }
            public int MappingKey { get; set; }
            public int MappingText { get; set; }
            public int FieldType { get; set; }
            public int Operator { get; set; }
            public int GroupStart { get; set; }
            public int GroupEnd { get; set; }
        }

        /// <summary>
        /// Turns conditions into display rows one call at a time, storing each row in
        /// formattedRules at index ccnt and then advancing ccnt. formattedRules must therefore be
        /// allocated with at least one slot per condition passed in.
        /// </summary>
        private sealed class RuleFormatter
        {
            public RuleColumns rule;
            /// <summary>
            /// Row counter; a value of 0 also marks the first row, which never shows a BWLink.
            /// </summary>
            public int ccnt;
            public List<global::Obvetro.Workflow.AppService.Task> launchTasks;
            public List<global::Obvetro.Workflow.AppService.ConditionField> requestConditionFields;
            public global::Obvetro.Workflow.AppService.Group.GroupService groupServ;
            public global::Obvetro.Workflow.AppService.Role.RoleService roleServ;
            public LanguageList languages;
            public List<global::Obvetro.Workflow.AppService.ConditionField> contactConditionFields;
            public ObvetroService service;
            public string process_sid;
            public global::Obvetro.Workflow.AppService.TaskMappingService taskMappingServ;
            public object[][] formattedRules;
            public RuleFormatter()
            {
            }

            internal void Format(global::Obvetro.Workflow.AppService.Condition c)
            {
                var d = new object[13];
                // The link to the previous rule is blank on the first row and on rows with
                // MatchOrder 1, which continue the rule above them. For example, the third
                // condition with MatchOrder 0 shows its BWLink text.
                d[rule.BWLink] = ((ccnt == 0 || c.MatchOrder == 1) ? "" : c.BWLink.ToString());
                d[rule.MatchGuid] = c.MatchGuid;
                d[rule.SID] = c.SID;
                // Continuation rows (MatchOrder 1) show no ordinal of their own.
                if (c.MatchOrder != 1)
                {
                    d[rule.Ordinal] = c.Ordinal;
                }
                else
                {
                    d[rule.Ordinal] = null;
                }

                // The task column defaults to the name of the launch task whose SID equals
                // ReferenceID, or to a placeholder when none matches; several field types below
                // blank it again.
                var e = launchTasks.Find(t => t.SID == c.ReferenceID);
                d[rule.Task] = (e == null) ? "(No task found - check configuration)" : e.Name;
                d[rule.Value] = c.Value;
                // Enum.Parse matches FieldType case-sensitively here and throws ArgumentException
                // on a name that is not a ConditionFieldType member.
                var f = (global::Obvetro.Workflow.AppService.ConditionFieldType)Enum.Parse(typeof(global::Obvetro.Workflow.AppService.ConditionFieldType), c.FieldType);
                switch (f)
                {
                    // Instance attributes show the raw field key and no task.
                    case ConditionFieldType.Instance_Attribute:
                        d[rule.Task] = "";
                        d[rule.Field] = c.Field;
                        break;
                    // Fixed values have no field; only the value column carries content.
                    case ConditionFieldType.Fixed_Value:
                        d[rule.Field] = "";
                        break;
                    case ConditionFieldType.Request:
                        d[rule.Task] = "";
                        // The field is shown as the name of the request field whose ObjectKey
                        // matches, compared case-insensitively.
                        d[rule.Field] = requestConditionFields.Find(x => x.ObjectKey.Equals(c.Field, StringComparison.OrdinalIgnoreCase)).Name;
                        break;
                    case ConditionFieldType.Current_User:
                    case ConditionFieldType.Requester:
                    case ConditionFieldType.Client:
                    case ConditionFieldType.Task_Recipient:
                    case ConditionFieldType.Task_Completer:
                    case ConditionFieldType.Requester_Manager:
                    case ConditionFieldType.Client_Manager:
                    case ConditionFieldType.Task_Completer_Manager:
                    case ConditionFieldType.Task_Recipient_Manager:
                        // Only the Task_-prefixed types (Task_Recipient, Task_Completer and their
                        // manager variants) keep the task name; every other contact type blanks
                        // it.
                        if (!c.FieldType.StartsWith("Task_", StringComparison.OrdinalIgnoreCase))
                        {
                            d[rule.Task] = "";
                        }

                        // Stored ids are swapped for names: groups and roles via the first record
                        // their services return, languages via the list entry whose SID equals the
                        // value. Other fields keep the raw value, and an empty value skips this
                        // lookup.
                        if (!string.IsNullOrEmpty(c.Value))
                        {
                            if (c.Field == "Group")
                            {
                                d[rule.Value] = groupServ.Select(c.Value)[0].Name;
                            }
                            else if (c.Field == "Role")
                            {
                                d[rule.Value] = roleServ.Select(c.Value)[0].Name;
                            }
                            else if (c.Field == "LanguageID")
                            {
                                d[rule.Value] = languages.Find(l => l.SID.Equals(c.Value)).LanguageName;
                            }
                        }

                        // View_Preference gets a fixed label. Every other contact field takes its
                        // name from contactConditionFields, matched on ObjectKey
                        // case-insensitively.
                        if (c.Field == "View_Preference")
                        {
                            d[rule.Field] = "Viewing From";
                        }
                        else
                        {
                            d[rule.Field] = contactConditionFields.Find(x => x.ObjectKey.Equals(c.Field, StringComparison.OrdinalIgnoreCase)).Name;
                        }

                        break;
                    case ConditionFieldType.Process_Data_Object:
                        // Field holds a data object column SID behind a "DATAOBJECT;" prefix. The
                        // label is found by loading the process, listing the attributes of its
                        // data object type and taking the first whose ColumnSID matches. Each call
                        // builds new services with the service's user token.
                        var dataObjectService = new DataObjectTypeService(service._userToken);
                        string sDataObjectProperty = c.Field.Replace("DATAOBJECT;", "");
                        var dataObjectAttrValsServ = new DataObjectAttributeValueService(service._userToken);
                        var processServ = new Obvetro.Workflow.AppService.Process.ProcessService(service._userToken);
                        var process = processServ.Select(process_sid).FirstOrDefault();
                        DataObjectAttributeValue a = dataObjectAttrValsServ.ListAttributesForDataObject(process.DataObjectTypeSID, null).Where(v => v.ColumnSID == sDataObjectProperty).FirstOrDefault();
                        d[rule.Field] = a.ColumnLabel;
                        break;
                    case ConditionFieldType.Task_Input:
                    case ConditionFieldType.Task:
                        // Task fields show the raw field name. The mapping columns come from the
                        // task mapping table when it has an entry for this task and field.
                        d[rule.Field] = c.Field;

                        //lookup to see if field name is in the task mapping table
                        TaskMapping m = taskMappingServ.Select(c.ReferenceID, c.Field);
                        if (m != null)
                        {
                            d[rule.MappingKey] = m.KeyID;
                            d[rule.MappingText] = m.Text;
                        }
                        else
                        {
                            // With no mapping, the question text is found among the task's
                            // attributes. The attribute whose Value is the field name gives an
                            // Ordinal, and the "Question Label" attribute with that same Ordinal
                            // supplies the text. If no attribute matches, both mapping columns
                            // stay null.
                            var taskAttrServ = new TaskAttributeService(service._userToken);
                            TaskAttributeList taskAttrs = taskAttrServ.List(c.ReferenceID);
                            TaskAttribute attr = taskAttrs.Find(ta => ta.Value == c.Field);

                            if (attr != null)
                            {
                                TaskAttribute text = taskAttrs.Find(ta => ta.KeyID == "Question Label" && ta.Ordinal == attr.Ordinal);
                                d[rule.MappingKey] = c.Field;
                                d[rule.MappingText] = text != null ? text.Value : "(Question not found)";
                            }
                        }

                        break;
                }

                // Shows the enum's StringEnum string value rather than its member name; FieldType
                // is parsed again, with the same case-sensitive match.
                d[rule.FieldType] = global::Obvetro.Workflow.AppService.StringEnum.GetStringValue((Enum)(ConditionFieldType)Enum.Parse(typeof(ConditionFieldType), c.FieldType));
                if (c.MatchOrder != 1)
                {
                    d[rule.Operator] = global::Obvetro.Workflow.AppService.StringEnum.GetStringValue((Enum)c.Operator);
                    if (!string.IsNullOrEmpty(c.MatchGuid))
                    {
                        // When a MatchGuid is present, Is and Is_Not get " Equal To" appended.
                        if (c.Operator == ConditionOperator.Is || c.Operator == ConditionOperator.Is_Not)
                        {
                            d[rule.Operator] = global::Obvetro.Workflow.AppService.StringEnum.GetStringValue((Enum)c.Operator) + " Equal To";
                        }
                    }

                    // A positive percentage replaces any earlier operator text, including the
                    // Equal To suffix; a percentage of 50 gives the operator string followed by "
                    // 50%".
                    if (c.Percentage > 0)
                    {
                        d[rule.Operator] = global::Obvetro.Workflow.AppService.StringEnum.GetStringValue((Enum)c.Operator) + " " + c.Percentage + "%";
                    }
                }
                else
                {
                    d[rule.Operator] = string.Empty;
                }

                // Empty tests carry no value, so the value column is cleared for them even on
                // continuation rows.
                if (c.Operator == ConditionOperator.Is_Empty || c.Operator == ConditionOperator.Is_Not_Empty)
                {
                    d[rule.Value] = string.Empty;
                }

                d[rule.GroupStart] = c.GroupStart;
                d[rule.GroupEnd] = c.GroupEnd;
                // The row is written at the current count before the count advances, so the next
                // call fills the next slot.
                formattedRules[ccnt] = d;
                ccnt = ccnt + 1;
            }
        }

        /// <summary>
        /// Predicate holder matching a data object attribute to the column SID in
        /// sDataObjectProperty, the same test Format applies inline.
        /// </summary>
        private sealed class DataObjectColumnMatcher
        {
            public string sDataObjectProperty;
            public DataObjectColumnMatcher()
            {
            }

            internal bool IsColumn(global::Obvetro.Workflow.AppService.DataObjectAttributeValue a)
            {
                return a.ColumnSID == sDataObjectProperty;
            }
        }

        private sealed class SearchThreshold
        {
            public int ldThreshold;
            public double dDivisor;
            public SearchThreshold()
            {
            }

            internal bool IsClose(global::Obvetro.Workflow.AppService.SearchItem s)
            {
                // An item passes only if its LD is at most ldThreshold and at most half of
                // dDivisor. With threshold 3 and divisor 8, LD 3 passes (0.375) and LD 4 fails the
                // first test; with divisor 4, LD 3 fails (0.75). With dDivisor 0 every item fails,
                // since the division yields infinity or NaN.
                return s.LD <= ldThreshold && ((double)s.LD) / dDivisor <= 0.5;
            }
        }

        /// <summary>
        /// Reconciles a process's stored tasks and transitions with an edited mxGraph model.
        /// SyncTask and CheckTransition only queue items in tasksToDelete and transitionsToDelete.
        /// DeleteTask, DeleteTransitionCondition, CreateNewTask, AddTransition and UpdateTransition
        /// write to storage. Edge cells are those whose edge attribute is "1".
        /// </summary>
        private sealed class GraphSync
        {
            public global::Obvetro.Workflow.AppService.mxGraphModel graphModel;
            public global::Obvetro.Workflow.AppService.Task.TaskService taskService;
            public List<global::Obvetro.Workflow.AppService.Task> tasksToDelete;
            public TransitionService transitionService;
            public List<global::Obvetro.Workflow.AppService.Transition> transitionsToDelete;
            public ConditionService conditionService;
            public ObvetroService service;
            public string process_sid;
            public TaskTypeList taskTypes;
            public List<global::Obvetro.Workflow.AppService.mxCell> newTransitions;
            public CollectionConverter collConverter;
            /// <summary>
            /// SIDs of the tasks CreateNewTask stores.
            /// </summary>
            public List<string> newTaskSIDs;
            /// <summary>
            /// SIDs of the transitions CreateNewTask finds for new tasks' incoming edges.
            /// </summary>
            public List<string> newTransitionSIDs;
            /// <summary>
            /// Cached CheckTransition delegate, created on SyncTask's first call and reused
            /// afterwards.
            /// </summary>
            public Action<global::Obvetro.Workflow.AppService.Transition> transitionCheck;
            public GraphSync()
            {
            }

            internal void SyncTask(global::Obvetro.Workflow.AppService.Task loopTask)
            {
                var a = new TaskCellMatcher();
                a.loopTask = loopTask;
                // Any cell, vertex or edge, whose id equals the task SID is taken as the task's
                // shape.
                mxCell c = graphModel.cells.Where(new Func<mxCell, bool>(a.IsTaskCell)).FirstOrDefault();
                // When the label differs, encoded line breaks "&#xa;" become spaces, and the label
                // is trimmed, HTML-decoded and saved. An empty label becomes "UNNAMED TASK".
                if (c != null && c.value != a.loopTask.Name)
                {
                    a.loopTask.Name = c.value;
                    a.loopTask.Name = !string.IsNullOrEmpty(a.loopTask.Name) ?
                            WebUtility.HtmlDecode(a.loopTask.Name.Replace("&#xa;", " ").Trim()) :
                            "UNNAMED TASK";
                    taskService.Update(a.loopTask);
                }

                // Completion-rank tasks are kept even without a shape. Any other task with no
                // non-edge cell bearing its SID is queued for deletion, not deleted here.
                if (a.loopTask.TaskQueueRank != TaskQueueRank.Completion && !graphModel.cells.Exists(new Predicate<mxCell>(a.IsTaskVertex)))
                {
                    tasksToDelete.Add(a.loopTask);
                }

                // Every transition listed for the task is checked against the model's edges,
                // whether or not the task itself was queued.
                transitionService.List(a.loopTask.SID).ForEach(transitionCheck ?? (transitionCheck = CheckTransition));
            }

            internal void CheckTransition(global::Obvetro.Workflow.AppService.Transition loopTransition)
            {
                // A transition survives only when an edge cell carries it: by its SID as id, or (for
                // imported layouts, whose edges have fresh ids) by its source and target.
                if (!graphModel.cells.Exists(gc => gc.edge == "1" && (gc.id == loopTransition.SID || gc.target == loopTransition.DestinationTaskID
                    && gc.source == (string.IsNullOrEmpty(loopTransition.SourceParentTaskID) ? loopTransition.SourceTaskID : loopTransition.SourceParentTaskID))))
                {
                    // The transition is queued only; it is not deleted here.
                    transitionsToDelete.Add(loopTransition);
                }
            }

            /// <summary>
            /// Deletes the initiating condition on the destination task that refers to this
            /// transition through its Field, but only a standalone one. A condition with a
            /// MatchGuid, or with a MatchOrder of 1 or more, is kept, and nothing is reordered.
            /// </summary>
            internal void DeleteTransitionCondition(global::Obvetro.Workflow.AppService.Transition loopTransition)
            {
                Condition c = conditionService.List(loopTransition.DestinationTaskID, TransitionType.Initiating)
                    .Where(iterCondition => iterCondition.Field == loopTransition.SID)
                    .FirstOrDefault();
                if (c != null && string.IsNullOrEmpty(c.MatchGuid) && c.MatchOrder < 1)
                {
                    conditionService.Delete(c.SID, ConditionType.Transition);

                    // reorder remaining rules
                    var rule = new MelreTix.Service.Contracts.Condition
                    {
                        DestinationAction = (global::MelreTix.Service.Contracts.TransitionType)c.DestinationAction,
                        ConditionType = MelreTix.Service.Contracts.ConditionType.Transition,
                        RecipientSID = c.RecipientSID
                    };
                    // The rule passed has no SID, which in RuleReorderer.Reorder selects gap
                    // closing rather than a move.
                    service.ReorderRules(process_sid, loopTransition.DestinationTaskID, rule);
                }
            }

            internal void DeleteTask(global::Obvetro.Workflow.AppService.Task iterTask)
            {
                taskService.Delete(iterTask, dependentDataOnly: false, updateTransitions: false);
                foreach (Condition delCondition in conditionService.ListByXREF(
                    iterTask.SID, false))
                {
                }
            }

            /// <summary>
            /// Creates a stored task for a shape drawn in the diagram. It then renames the cell and
            /// every edge touching it from the temporary diagram id to the new SID, so later steps
            /// see real ids.
            /// </summary>
            internal void CreateNewTask(global::Obvetro.Workflow.AppService.mxCell loopNewTask)
            {
                var c = new Hashtable();
                // The task type comes from the shape style. The text after "image=" is taken, and
                // its first 27 characters serve as a case-insensitive prefix; the first task type
                // whose SID starts with it supplies the full SID.
                string shapeImageUri = loopNewTask.style.Split(new string[] { "image=" }, StringSplitOptions.None)[1];
                string taskTypeSIDPartial = shapeImageUri.Substring(0, 27);
                string taskTypeSID = taskTypes.Where(tt => tt.SID.StartsWith(taskTypeSIDPartial, StringComparison.OrdinalIgnoreCase)).FirstOrDefault().SID;
                c["Name"] = loopNewTask.value;
                c["TaskTypeSID"] = taskTypeSID;
                // The first new edge pointing at this cell, if any, supplies the source task the
                // new task is created from.
                mxCell transitionEdge = newTransitions.Where(nt => nt.target == loopNewTask.id).FirstOrDefault();
                if (transitionEdge != null)
                {
                    c["SourceTaskSID"] = transitionEdge.source;
                }

                // collConverter flattens the hashtable into the array form CreateTask takes. A
                // null result leaves the cell and its edges unchanged.
                MelreTix.Service.Contracts.Task createdTask = service.CreateTask(process_sid, collConverter.ConvertHashTableToFlatArray(c).ToArray());
                if (createdTask != null)
                {
                    newTaskSIDs.Add(createdTask.SID);
                    // The old id is saved before it is overwritten, so edges still pointing at it
                    // can be found.
                    string tempTaskId = loopNewTask.id;
                    loopNewTask.id = createdTask.SID;
                    // ToList snapshots the matching edges before they are modified.
                    graphModel.cells.Where(ec => ec.edge == "1" && ec.source == tempTaskId).ToList().ForEach(delegate (mxCell me)
                    {
                        me.source = createdTask.SID;
                    }
                        );
                    graphModel.cells.Where(ec => ec.edge == "1" && ec.target == tempTaskId).ToList().ForEach(delegate (mxCell me)
                    {
                        me.target = createdTask.SID;
                    }
                        );
                    loopNewTask.tasktypesid = createdTask.TaskTypeSID;
                    if (transitionEdge != null)
                    {
                        // The incoming edge is pointed at the new SID, and any stored transition
                        // between its source and the new task is looked up.
                        transitionEdge.target = createdTask.SID;
                        global::Obvetro.Workflow.AppService.Transition tr = transitionService.Select(
                            transitionEdge.source,
                            transitionEdge.target);
                        // When that transition exists, the edge is dropped from newTransitions so
                        // it is not added again. The edge then takes the transition's SID as its
                        // id and is recorded as new.
                        if (tr != null)
                        {
                            newTransitions.RemoveAll(tc => tc.id == transitionEdge.id);
                            transitionEdge.id = tr.SID;
                            newTransitionSIDs.Add(tr.SID);
                        }
                    }
                }
            }

            /// <summary>
            /// Stores a transition for a new edge on its target task. Both tasks must exist, since
            /// First throws InvalidOperationException on an empty result.
            /// </summary>
            internal void AddTransition(global::Obvetro.Workflow.AppService.mxCell nt)
            {
                // get target task and add transition
                global::Obvetro.Workflow.AppService.Task target = taskService.Select(nt.target).First();
                global::Obvetro.Workflow.AppService.Task source = taskService.Select(nt.source).First();
                global::Obvetro.Workflow.AppService.Task parentTask = null;
                if (source.TaskTypeSID == "3ca34a27-2b31-4243-93f2-fe436083210a") // Child Process End task
                {
                    // For that source, the transition is anchored on the task
                    // GetChildProcessEndTask returns, and the original source is kept as
                    // SourceParentTaskID. That is the id CheckTransition compares with an edge's
                    // source when it is set.
                    parentTask = taskService.GetChildProcessEndTask(source);
                }

                // SourceState is Completed when the anchoring task is UserRanked, and None
                // otherwise.
                var t = new global::Obvetro.Workflow.AppService.Transition
                {
                    SourceParentTaskID = parentTask != null ? source.SID : null,
                    SourceTaskID = parentTask != null ? parentTask.SID : source.SID,
                    SourceState = (parentTask ?? source).TaskQueueRank == TaskQueueRank.UserRanked ? TaskState.Completed : TaskState.None
                };
                // Saved by updating the target task's transition list as a whole.
                target.Transitions.Add(t);
                taskService.UpdateTransitions(target);
            }

            /// <summary>
            /// For an edge whose id is a GUID, loads its stored transition; other ids get a blank
            /// transition. If the edge's endpoints no longer match, the initiating condition tied
            /// to the transition is re-pointed to the edge's target and source. Its Value becomes
            /// "Completed", and the edge takes the updated condition's Field as its id.
            /// </summary>
            internal void UpdateTransition(global::Obvetro.Workflow.AppService.mxCell iterCell)
            {
                global::Obvetro.Workflow.AppService.Transition matchTransition = conditionService.IsGuid(iterCell.id) ?
                    transitionService.Select(iterCell.id) :
                    new global::Obvetro.Workflow.AppService.Transition();
                if (matchTransition != null)
                {
                    // For a transition from A with SourceParentTaskID P to B, an edge from A or
                    // from P to B is unchanged. An edge from A to C, or from X to B, is treated as
                    // moved.
                    if ((matchTransition.SourceTaskID != iterCell.source && (string.IsNullOrEmpty(matchTransition.SourceParentTaskID) || matchTransition.SourceParentTaskID != iterCell.source)) ||
                        matchTransition.DestinationTaskID != iterCell.target)
                    {
                        Condition condition = conditionService.List(matchTransition.DestinationTaskID, TransitionType.Initiating)
                            .Where(iterCondition => iterCondition.Field == matchTransition.SID)
                            .FirstOrDefault();
                        if (condition != null)
                        {
                            condition.DestinationTaskSID = iterCell.target;
                            condition.ReferenceID = iterCell.source;
                            condition.Value = "Completed";
                            condition = conditionService.Update(condition);
                            // The cell carries the Field returned by the update, the value
                            // conditions use to reference a transition SID.
                            iterCell.id = condition.Field;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Predicate holder for one task. IsTaskCell matches any cell with the task's SID as id,
        /// and IsTaskVertex matches only non-edge cells; SyncTask uses both.
        /// </summary>
        private sealed class TaskCellMatcher
        {
            public global::Obvetro.Workflow.AppService.Task loopTask;
            public TaskCellMatcher()
            {
            }

            internal bool IsTaskCell(global::Obvetro.Workflow.AppService.mxCell gc)
            {
                return gc.id == loopTask.SID;
            }

            internal bool IsTaskVertex(global::Obvetro.Workflow.AppService.mxCell gc)
            {
                return (gc.edge == null || gc.edge != "1") && gc.id == loopTask.SID;
            }
        }

        /// <summary>
        /// Conditions reference a transition by storing its SID in Field, the same link
        /// DeleteTransitionCondition and UpdateTransition follow.
        /// </summary>
        private sealed class TransitionConditionMatcher
        {
            public global::Obvetro.Workflow.AppService.Transition loopTransition;
            public TransitionConditionMatcher()
            {
            }

            internal bool IsTransitionCondition(Condition iterCondition)
            {
                return iterCondition.Field == loopTransition.SID;
            }
        }

        /// <summary>
        /// Holds the same inputs as CreateNewTask's lambdas, with equivalent predicates and
        /// setters. createdTask and transitionEdge must be set before SetSource, SetTarget or
        /// IsTransitionEdge run.
        /// </summary>
        private sealed class NewTaskState
        {
            public string taskTypeSIDPartial;
            public global::Obvetro.Workflow.AppService.mxCell loopNewTask;
            public MelreTix.Service.Contracts.Task createdTask;
            public global::Obvetro.Workflow.AppService.mxCell transitionEdge;
            public NewTaskState()
            {
            }

            internal bool IsTaskType(global::Obvetro.Workflow.AppService.TaskType tt)
            {
                return tt.SID.StartsWith(taskTypeSIDPartial, StringComparison.OrdinalIgnoreCase);
            }

            internal bool IsIncomingEdge(global::Obvetro.Workflow.AppService.mxCell nt)
            {
                // Reads loopNewTask.id on each call, so once the id becomes the new SID, it
                // matches edges pointing at that SID.
                return nt.target == loopNewTask.id;
            }

            internal void SetSource(global::Obvetro.Workflow.AppService.mxCell me)
            {
                me.source = createdTask.SID;
            }

            internal void SetTarget(global::Obvetro.Workflow.AppService.mxCell me)
            {
                me.target = createdTask.SID;
            }

            internal bool IsTransitionEdge(global::Obvetro.Workflow.AppService.mxCell tc)
            {
                return tc.id == transitionEdge.id;
            }
        }

        private sealed partial class EdgeSourceMatcher
        {
            public string tempTaskId;
            public EdgeSourceMatcher()
            {
            }

            internal bool IsOutgoingEdge(mxCell ec)
            {
                // The same test CreateNewTask uses to find edges leaving a cell by its temporary
                // id.
                return ec.edge == "1" && ec.source == tempTaskId;
            }
        }
    }
}
