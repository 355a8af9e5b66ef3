/*
 * Works out what a workflow process will do next and settles task state as it runs. The preview
 * methods find the process's Initialization task, follow its transitions through InspectNextTask,
 * and check the first real task's type, recipient count and recipient. The private helpers then
 * settle an instance task's state from its recipient tasks, decide whether a transition may still
 * run against the newest record of its destination task, and combine per-condition matches into a
 * boolean expression. EvaluateExecution and WriteConditionResults read the service's
 * _latestInstanceTasks collection, so it must already hold the instance's latest task records
 * before they are called.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Obvetro.Common;

namespace Obvetro.Workflow.AppService
{
    public partial class Instance : BaseObject
    {
        public partial class InstanceService : BaseService
        {
            #region Public_Methods

            /// <summary>
            /// inspects the first task of a process returns the recipienttask of this first recipient.  This is often used when autogenerating
            /// new requests or when genned new requests are spawned from an existing request
            /// </summary>
            /// <param name="process_sid"></param>
            /// <returns></returns>
            public InstanceRecipientTask InspectFirstTask(String process_sid)
            {
                // Expects the process to have at least one task ranked Initialization; First
                // throws if none exists, and only the first such task is used.
                Task ftask = _taskService.List(process_sid).Where(t => t.TaskQueueRank == TaskQueueRank.Initialization).First();
                // The Initialization task is treated as Started so that transitions leaving it in
                // that state point to the first task a user would act on.
                InstanceRecipientTask preview_task = InspectNextTask(ftask.SID, TaskState.Started, process_sid);
                return preview_task;
            }

            /// <summary>
            /// Inspects first task / form to see if it is assigned to the requester
            /// </summary>
            /// <param name="process_sid"></param>
            /// <returns></returns>
            public Boolean IsFirstTaskAssignedToRequester(String process_sid)
            {
                // Permission checking is on by default, so an unauthorised caller gets an
                // exception rather than false.
                return IsFirstTaskAssignedToRequester(process_sid, true);
            }

            /// <summary>
            /// Returns true only when all of these hold: the first executable task has one of three
            /// fixed task type ids or a previewable type mapping, it has exactly one recipient, it
            /// is not a system form task, and that recipient is a Dynamic contact with ID 1.
            /// </summary>
            public Boolean IsFirstTaskAssignedToRequester(String process_sid, bool bCheckPermissions)
            {
                // Stays false when there is no next task or any of the checks below fails.
                Boolean retVal = false;
                var inst = new Process.ProcessService(_token);
                if (bCheckPermissions & !inst.CanStartProcess(ref process_sid))
                {
                    throw new Exception("You do not have permission to start this process.");
                }
                // As in InspectFirstTask, the Initialization task is required, and its Started
                // transitions lead to the task being checked.
                Task initTask = _taskService.List(process_sid).Where(t => t.TaskQueueRank == TaskQueueRank.Initialization).First();
                InstanceRecipientTask firstExecutableTask = InspectNextTask(initTask.SID, TaskState.Started, process_sid);
                // The type mappings let task types beyond the three fixed ids count as
                // previewable.
                var tasktypes = _taskEngine.GetTaskTypeMappings();
                if (firstExecutableTask != null)
                    if (firstExecutableTask.BaseTask.TaskTypeSID.Equals("b5aa194f-6a24-4c3e-949b-327413961ae8", StringComparison.OrdinalIgnoreCase) || firstExecutableTask.BaseTask.TaskTypeSID.Equals("4264555f-6c68-4f76-b448-0ee124737b82", StringComparison.OrdinalIgnoreCase) || firstExecutableTask.BaseTask.TaskTypeSID.Equals("322ffece-654f-49e4-bb5c-4ae41768d5be", StringComparison.OrdinalIgnoreCase) ||
                        tasktypes.Exists(tm => tm.SID == firstExecutableTask.BaseTask.TaskTypeSID && tm.TaskType.IsPreviewable==true))
                    {
                        // A task with several recipients cannot belong to the requester alone, so
                        // it is never reported as assigned to them.
                        if (firstExecutableTask.BaseTask._recipient_count == 1)
                        {
                            // System form tasks are ruled out before the recipient list is
                            // fetched.
                            if (IsSystemFormTask(firstExecutableTask.BaseTask, firstExecutableTask.Instance))
                            {
                                return false;
                            }
                            // The recipient count was checked as 1 above, so the first entry is
                            // taken to be the single recipient.
                            List<GroupMember> rl = new RecipientService(_token).RecipientList(firstExecutableTask.BaseTask.SID, false);
                            // For example, a recipient with ContactType Dynamic and ID 2 gives
                            // false, while Dynamic with ID 1 gives true.
                            retVal = (rl.First().ContactType == ContactType.Dynamic && rl.First().ID == 1);
                        }
                    }
                // Reached with false whenever the type check or the single-recipient check fails.
                return retVal;
            }

            public Boolean IsFirstTaskAForm(String process_sid)
            {
                // Access checking is on by default for this overload.
                return IsFirstTaskAForm(process_sid, true);
            }

            /// <summary>
            /// Inspects first task / form to see if it is a form
            /// </summary>
            /// <param name="process_sid"></param>
            /// <param name="bCheckAccess"></param>
            /// <returns></returns>
            public Boolean IsFirstTaskAForm(String process_sid, bool bCheckAccess)
            {
                // When bCheckAccess is false, CanStartProcess is skipped because &&
                // short-circuits.
                Process.ProcessService inst = new Process.ProcessService(_token);
                if (bCheckAccess && !inst.CanStartProcess(ref process_sid))
                {
                    throw new Exception("You do not have permission to start this process.");
                }
                // Needs an Initialization task; First throws if the process has none.
                Task initTask = _taskService.List(process_sid).Where(t => t.TaskQueueRank == TaskQueueRank.Initialization).First();
                InstanceRecipientTask firstExecutableTask = InspectNextTask(initTask.SID, TaskState.Started, process_sid);
                // A null result means no transition leaves the Initialization task in the Started
                // state, so the answer is false.
                if (firstExecutableTask != null)
                    if (IsAnyFormTask(firstExecutableTask.BaseTask.TaskTypeSID) && firstExecutableTask.BaseTask._recipient_count == 1)
                    {
                        // A form that passes the type and recipient checks is still rejected when
                        // it is a system form task.
                        if (IsSystemFormTask(firstExecutableTask.BaseTask, firstExecutableTask.Instance))
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                // Reached when there is no next task, its type is not one of the three form ids,
                // or its recipient count is not 1.
                return false;
            }

            /// <summary>
            /// Compares against a fixed set of three task type ids, ignoring case; task_type_sid
            /// must not be null or Equals throws.
            /// </summary>
            public bool IsAnyFormTask(string task_type_sid)
            {
                return task_type_sid.Equals("b5aa194f-6a24-4c3e-949b-327413961ae8", StringComparison.OrdinalIgnoreCase) ||
                    task_type_sid.Equals("dd235890-9dfe-11e2-8cd8-7dab4fba8719", StringComparison.OrdinalIgnoreCase) ||
                    task_type_sid.Equals("322ffece-654f-49e4-bb5c-4ae41768d5be", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Gathers every destination task reachable from task_sid in the given state, but
            /// returns only the first one found, or null when none match.
            /// </summary>
            public InstanceRecipientTask InspectNextTask(String task_sid, TaskState taskState, String process_sid)
            {
                InstanceRecipientTaskList irtl = new InstanceRecipientTaskList();
                // Transitions are looked up by their source task within the given process.
                TransitionList translist = _transitionService.ListBySourceTask(task_sid, process_sid);
                // if someone just clicks on preview, the process may not be launched.  In this case we need to determine if
                // that particular process can launch child requests.
                var processService = new Process.ProcessService(_token);
                // Assumes Select finds the process; FirstOrDefault would give null and the
                // property read would throw.
                bool processCanLaunchChild = processService.Select(process_sid).FirstOrDefault().CanLaunchChild;

                // The order of translist decides which destination ends up as irtl[0].
                foreach (Transition trans in translist)
                {
                    // A transition from Evaluated also fires when the task is Initialized or
                    // Excluded, so those states can move on as well as an exact state match.
                    if (trans.SourceState == taskState || (trans.SourceState == TaskState.Evaluated && (taskState == TaskState.Initialized || taskState == TaskState.Excluded)))
                    {
                        // Assumes the destination task exists; indexing an empty result throws.
                        Task task = _taskService.Select(trans.DestinationTaskID)[0];
                        task = CheckTaskType(task);
                        InstanceRecipientTask irt = new InstanceRecipientTask();
                        irt.BaseTask = task;
                        // Every preview entry carries the process-level child-launch flag read
                        // once before the loop.
                        irt.ProcessCanLaunchChild = processCanLaunchChild;
                        irtl.Add(irt);
                    }
                }
                // Any destinations after the first are built but then discarded.
                if (irtl.Count > 0)
                {
                    return irtl[0];
                }
                else
                {
                    return null;
                }
            }

            /// <summary>
            /// Marks every listed instance task Cancelled, and first cancels its recipient tasks
            /// that are still pending, with each end date set to the current UTC time.
            /// </summary>
            public void CancelAllOutstandingTasks(InstanceTaskList itasks)
            {
                foreach (InstanceTask it in itasks)
                {
                    // Recipient tasks already Completed, Failed, Cancelled or in another final
                    // state keep their state and end date.
                    foreach (InstanceRecipientTask irt in _ireciptaskService.List(it.SID))
                    {
                        if (irt.TaskState == TaskState.Initialized || irt.TaskState == TaskState.Queued || irt.TaskState == TaskState.Started || irt.TaskState == TaskState.Scheduled)
                        {
                            irt.EndDate = DateTime.UtcNow;
                            irt.TaskState = TaskState.Cancelled;
                            _ireciptaskService.SetState(irt, false);
                        }
                    }
                    // The instance task itself is cancelled whatever its state, even if none of
                    // its recipient tasks were pending.
                    it.EndDate = DateTime.UtcNow;
                    it.TaskState = TaskState.Cancelled;
                    _itaskService.Update(it);
                }
            }

            #endregion Public_Methods

            #region Private_Methods

            /// <summary>
            /// Works out an instance task's overall state from its recipient tasks, saves it, and
            /// returns the updated object from _itaskService.Update when an update was made.
            /// </summary>
            private InstanceTask EvalInstanceTaskState(InstanceTask itask, Instance instance)
            {
                // A Reassigned task is returned to Started and saved before its recipients are
                // checked.
                if (itask.TaskState == TaskState.Reassigned)
                {
                    itask.TaskState = TaskState.Started;
                    _itaskService.Update(itask);
                }
                // When RecipientCnt is negative, neither branch runs and the task is returned
                // unchanged apart from the Reassigned reset.
                if (itask.RecipientCnt > 0)
                {
                    InstanceRecipientTaskList irtl = _ireciptaskService.List(itask.SID);
                    // The task is settled once the completed count reaches the required count, for
                    // example RecipientReq 2 with RecipientComplete 2.
                    if (itask.RecipientReq <= itask.RecipientComplete && itask.RecipientCnt > 0)
                    {
                        // If every recipient task is Cancelled the task is Cancelled; an empty
                        // recipient list also meets this test, since 0 equals 0.
                        if (irtl.FindAll(irt => irt.TaskState == TaskState.Cancelled).Count == irtl.Count)
                        {
                            itask.TaskState = TaskState.Cancelled;
                        }
                        else if (irtl.FindAll(irt => irt.TaskState == TaskState.Cancelled || irt.TaskState == TaskState.Reassigned).Count == irtl.Count && irtl.FindAll(irt => irt.TaskState == TaskState.Cancelled).Count > 0)
                        {
                            // For example, one Cancelled and one Reassigned recipient gives
                            // Cancelled, while two Reassigned recipients fall through to the later
                            // checks.
                            itask.TaskState = TaskState.Cancelled;
                        }
                        else if (irtl.FindAll(irt => irt.TaskState == TaskState.Timed_Out).Count > 0)
                        {
                            // Branch order sets precedence: a Timed_Out recipient wins over
                            // Failed, and both win over Completed.
                            itask.TaskState = TaskState.Timed_Out;
                        }
                        else if (irtl.FindAll(irt => irt.TaskState == TaskState.Failed).Count > 0)
                        {
                            itask.TaskState = TaskState.Failed;
                        }
                        else if (irtl.FindAll(irt => irt.TaskState == TaskState.Completed).Count >= itask.RecipientReq)
                        {
                            //for sequential threaded tasks, there can be only one completed state
                            if (itask.TaskState != TaskState.Completed)
                            {
                                // Completion actions run only when the task moves into Completed,
                                // so a later call on an already Completed task does not repeat
                                // them.
                                itask.TaskState = TaskState.Completed;
                                FinishTaskCompletionActions(itask, instance);
                            }

                            //any task states that are in pending statuses (e.g., initialized, started, queued, or scheduled) should be cancelled
                            //This removes the buttons like [View] and [Vote] from "My task list", after the required number of votes is met
                            foreach (InstanceRecipientTask irt in irtl)
                            {
                                // Example: RecipientReq 2 with recipients Completed, Completed,
                                // Started gives Completed, and the Started recipient becomes
                                // Cancelled with an end date.
                                if (irt.TaskState == TaskState.Initialized || irt.TaskState == TaskState.Started || irt.TaskState == TaskState.Queued || irt.TaskState == TaskState.Scheduled)
                                {
                                    irt.TaskState = TaskState.Cancelled;
                                    irt.EndDate = DateTime.UtcNow;
                                    _ireciptaskService.SetState(irt, false);
                                }
                            }
                        }
                        else if (irtl.Exists(irt => irt.TaskState == TaskState.Reassigned && irt.EndDate == DateTime.MinValue))
                        {
                            // A reassignment without an end date is treated as still open, so the
                            // task becomes Reassigned.
                            itask.TaskState = TaskState.Reassigned;
                        }
                        // Only states other than Reassigned, Started and Initialized get an end
                        // date; if no branch matched, the state left from earlier decides this.
                        if (itask.TaskState != TaskState.Reassigned && itask.TaskState != TaskState.Started && itask.TaskState != TaskState.Initialized)
                        {
                            itask.EndDate = DateTime.UtcNow;
                        }
                        // The saved task from Update replaces the local reference, so the caller
                        // gets what was stored.
                        itask = _itaskService.Update(itask);
                    }
                    else //not satisfied requirement for this task.
                    {
                        // Even if the requirement is not met, an open reassignment still marks the
                        // task Reassigned.
                        if (irtl.Exists(irt => irt.TaskState == TaskState.Reassigned && irt.EndDate == DateTime.MinValue))
                        {
                            itask.TaskState = TaskState.Reassigned;
                            itask = _itaskService.Update(itask);
                        }
                    }
                }
                else if (itask.RecipientCnt == 0)
                {
                    // A task with no recipients gets an end date unless it is a UserRanked task
                    // still Initialized or Started, which stays open for a user.
                    if (itask.BaseTask.TaskQueueRank != TaskQueueRank.UserRanked || (itask.TaskState != TaskState.Initialized && itask.TaskState != TaskState.Started))
                    {
                        itask.EndDate = DateTime.UtcNow;
                        itask = _itaskService.Update(itask);
                    }
                }
                // Returns the task as last saved, or as passed in when no update happened.
                return itask;
            }

            /// <summary>
            /// Decides whether a transition from itask into destinationBaseTask should run: -1
            /// means ignore it, and any other value lets it proceed. The value is itask.ID, 1 or
            /// the destination's Iteration depending on the path.
            /// </summary>
            private int EvaluateExecution(Transition transition, InstanceTask itask, Task destinationBaseTask, Process process)
            {
                // strCurrentStep records the last step reached so the catch block can report where
                // an exception came from.
                string strCurrentStep = "1";
                try
                {
                    bool checkEvaluationStatus = true;
                    // When an independently evaluated task leads into a task that is not, the
                    // transition waits until every task in its grouping has left the pending
                    // states.
                    if (itask.BaseTask.IndependentEval && !destinationBaseTask.IndependentEval)
                    {
                        strCurrentStep = "2";
                        var idatalist = _itaskService.ThreadList(itask.GroupingSID);
                        strCurrentStep = "3";
                        // The latest instance tasks sharing itask's grouping are the ones checked
                        // for pending states.
                        List<InstanceTask> evalList = _latestInstanceTasks.FindAll(it => it.GroupingSID.Equals(itask.GroupingSID))
                            .OrderBy(it => it.ThreadSID)
                            .OrderByDescending(it => it.ID)
                            .ToList();
                        strCurrentStep = "4";
                        var pendingStates = new List<TaskState>() { TaskState.Initialized, TaskState.Queued, TaskState.Started, TaskState.Scheduled };
                        // Despite its name, pending holds the tasks that are not in a pending
                        // state.
                        var pending = evalList.FindAll(it => !pendingStates.Contains(it.TaskState));
                        strCurrentStep = "5";
                        // Evaluation goes ahead only when the non-pending tasks account for all of
                        // evalList, for example 3 of 3; with 2 of 3, the result is -1.
                        checkEvaluationStatus = (pending.Count >= evalList.Count) ? true : false;
                        strCurrentStep = "6";
                    }
                    strCurrentStep = "7";
                    if (checkEvaluationStatus)
                    {
                        // Assumes the instance has an Initialization task for this process; if
                        // not, firstTask is null, the next line throws, and the catch reports it.
                        InstanceTask firstTask = _latestInstanceTasks
                            .Where(it => it.BaseTask.TaskQueueRank == TaskQueueRank.Initialization && it.BaseTask.ProcessID == process.SID)
                            .FirstOrDefault();
                        strCurrentStep = "8";

                        // Iteration 0 on the Initialization task picks the first-pass rules, which
                        // compare against the most recently created destination record; later
                        // iterations compare against the highest Iteration.
                        if (firstTask.Iteration == 0)
                        {
                            strCurrentStep = "9";
                            // The destination's record with the newest CreatedDate is the one
                            // compared against.
                            InstanceTask activeTask = _latestInstanceTasks
                                .OrderByDescending(it => it.CreatedDate)
                                .Where(it => it.TaskSID == destinationBaseTask.SID)
                                .FirstOrDefault();
                            strCurrentStep = "10";
                            if (activeTask != null)
                            {
                                if (transition.Type == TransitionType.Initiating)
                                {
                                    strCurrentStep = "11";
                                    // When both the source and the destination are independently
                                    // evaluated, the transition always runs with itask's ID.
                                    if (activeTask.BaseTask.IndependentEval && itask.BaseTask.IndependentEval)
                                        return itask.ID;
                                    // A source older than the destination's current record (a
                                    // lower ID) is stale, so it is ignored.
                                    if (itask.ID < activeTask.ID)
                                        return -1;
                                    return itask.ID;
                                }
                                else if (transition.Type == TransitionType.Cancellation && itask.Iteration == activeTask.Iteration)
                                {
                                    // A cancellation is only applied when the source and
                                    // destination are on the same iteration.
                                    return activeTask.Iteration;
                                }
                                // Covers cancellations across iterations and any other transition
                                // type.
                                return -1; //this is an old itask.  Destination has newer state.  Ignore exec.
                            }
                            else
                            {
                                // A destination with no record yet has nothing newer to conflict
                                // with, so the transition runs.
                                return itask.ID;
                            }
                        }
                        else
                        {                            
                            // On later iterations, the destination record with the highest
                            // Iteration is the one compared against.
                            InstanceTask activeTask = _latestInstanceTasks
                                                .OrderByDescending(it => it.Iteration)
                                                .Where(it => it.TaskSID == destinationBaseTask.SID)
                                                .FirstOrDefault();
                            strCurrentStep = "13";
                            if (activeTask != null)
                            {
                                if (transition.Type == TransitionType.Initiating)
                                {
                                    // Loop-back transitions always run, so a process can go back
                                    // into a task it already completed.
                                    if (!transition.LoopBack)
                                    {
                                        // Example: itask ID 40 against a destination record with
                                        // ID 45 gives -1, while ID 50 gives 1.
                                        if (itask.ID <= activeTask.ID)
                                        {
                                            return -1;
                                        }
                                        return 1;
                                    }
                                    return 1;
                                }
                                else if (transition.Type == TransitionType.Cancellation && itask.Iteration == activeTask.Iteration)
                                {
                                    return activeTask.Iteration;
                                }
                                return -1; //this is an old itask.  Destination has newer state.  Ignore exec.
                            }
                            else
                            {
                                // No destination record yet, so the transition runs.
                                return 1;
                            }
                        }
                    }
                    else
                    {
                        // Reached when grouped tasks are still pending.
                        return -1;
                    }
                }
                catch (Exception ex)
                {
                    // Adds the step marker and whichever inputs are null to the message, and keeps
                    // the original exception as the inner exception.
                    string msg = "Error at " + strCurrentStep + " ";
                    if (itask == null)
                    {
                        msg += " itask is null ";
                    }
                    else
                    {
                        msg = msg + " itask is " + itask.SID + " ";
                    }
                    if (transition == null)
                    {
                        msg += " transition is null ";
                    }
                    if (destinationBaseTask == null)
                    {
                        msg += " destinationbasetask is null ";
                    }
                    if (process == null)
                    {
                        msg += " process is null ";
                    }
                    throw new Exception(msg + ex.Message, ex);
                }
            }

            /// <summary>
            /// Checks the conditions stored for the destination task and transition type against
            /// all task data of the instance; with no conditions the result is True.
            /// </summary>
            private ConditionEvalState EvaluateConditions(Transition transition, InstanceTask itask, Instance instance, Task destinationBaseTask)
            {
                ConditionEvalState retVal = ConditionEvalState.True;
                // Data is loaded for the whole instance, not just for itask.
                InstanceTaskDataList idatalist = new InstanceTaskData.InstanceTaskDataService(_token).List(itask.InstanceSID);
                ConditionList conditions = new ConditionService(_token).List(transition.DestinationTaskID, transition.Type, true);
                if (conditions.Count > 0)
                {
                    // A null recipient makes this a check for all recipients rather than a
                    // per-recipient one.
                    retVal = WriteConditionResults(conditions, idatalist, itask, transition, instance, destinationBaseTask, null);
                }
                return retVal;
            }

            /// <summary>
            /// Turns each condition's match into a term of a boolean expression string, evaluates
            /// it, and sorts a false result into complete or incomplete.
            /// </summary>
            private ConditionEvalState WriteConditionResults(ConditionList conditions, InstanceTaskDataList idatalist, InstanceTask itask, Transition transition, Instance instance, Task destinationBaseTask, GroupMember recipient)
            {
                Boolean retVal = true;
                String evalstr = "true";
                // These receive the out values from ProcessConditionMatches; only conditionDEA is
                // read afterwards.
                int conditionIEA = 0;
                int conditionDEA = 0;
                InstanceTask activeTask = null;
                // The destination's newest record on the same thread, or one with no thread, is
                // used as the active task when comparing against its state.
                if (destinationBaseTask != null)
                {
                    activeTask = _latestInstanceTasks
                     .Where(it => it.TaskSID.Equals(destinationBaseTask.SID) && (string.IsNullOrEmpty(it.ThreadSID) || it.ThreadSID == itask.ThreadSID))
                     .OrderByDescending(it => it.ID)
                     .FirstOrDefault();
                }
                bool evalTaskState = false;
                foreach (Condition c in conditions)
                {
                    Boolean match = true;
                    // The active destination task is only passed for Initiating transitions; other
                    // transition types and a null transition pass null.
                    match = ProcessConditionMatches(c, idatalist, itask, transition, instance, destinationBaseTask, (transition != null && transition.Type == TransitionType.Initiating) ? activeTask : null, recipient, out conditionIEA, out conditionDEA);
                    // An Is comparison on Task_State with conditionDEA 0 marks the result as
                    // possibly incomplete, because the outcome depends on task state that can
                    // still change.
                    if (c.Operator == ConditionOperator.Is && c.FieldType == "Task_State" && conditionDEA == 0)
                    {
                        evalTaskState = true;
                    }
                    // The first condition (Ordinal 1) is always joined with AND to the leading
                    // true, so a leading OR cannot make the whole expression true on its own.
                    if (c.BWLink == ConditionBWLink.AND || c.Ordinal == 1)
                    {
                        evalstr += " & " + c.GroupStart.ToString() + (match.ToString().ToLower()) + c.GroupEnd.ToString();
                    }
                    else
                    {
                        evalstr += " | " + c.GroupStart.ToString() + (match.ToString().ToLower()) + c.GroupEnd.ToString();
                    }
                }
                try
                {
                    // Example: if the first condition matches and a second OR-linked one does not,
                    // the string is true & true | false plus any group marks on each term, and the
                    // result depends on how ExpressionEval groups and orders the operators.
                    retVal = Convert.ToBoolean(ExpressionEval.Evaluate(evalstr));
                }
                catch(Exception ex)
                {
                    string message = "Error during evaluation of transition conditions.  ";
                    message += "Initial Task: " + itask.BaseTask.TaskTypeName + ": " + itask.BaseTask.Name + ".   ";
                    message += "Destination Task: " + destinationBaseTask.TaskTypeName + ": " + destinationBaseTask.Name + ".   ";
                    message += "Recipient: ";
                    message += (recipient == null) ? " All" : recipient.Name;
                    message += ".     ";
                    message += "Please check start rules for the destination task.     ";
                    message += "Error: " + ex.Message + " ";
                    // The message names the source and destination tasks and the recipient so a
                    // broken start rule can be traced, and the parse error is kept as the inner
                    // exception.
                    throw new Exception(message, ex);
                }

                // A true expression wins regardless of any task-state conditions.
                if (retVal)
                {
                    return ConditionEvalState.True;
                }
                // A false result with no task-state Is condition cannot change later, so
                // evaluation is complete.
                if (evalTaskState == false)
                {
                    return ConditionEvalState.FalseEvalComplete;
                }
                // A false result that hinges on a task-state condition may turn true once that
                // state changes.
                return ConditionEvalState.FalseEvalIncomplete;
            }

                #endregion Private_Methods
            }
        }
    }
