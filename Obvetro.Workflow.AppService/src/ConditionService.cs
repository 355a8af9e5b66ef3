/*
 * Reads and writes workflow conditions in two tables: PROCESS_TASK_TCONDITION holds transition
 * conditions and PROCESS_TASK_RCONDITION holds recipient conditions, and GetConditionFromDataRow
 * maps each row to a Condition. A condition can own a match condition, which is stored as its own
 * row with MATCH_ORDER 1 and linked through the match guid column. Select, Insert, Update and
 * Delete recurse into that row, and the list methods fold it into its owner when asked for
 * evaluation. For a standalone Task_State condition with the Is operator on a transition, Insert
 * and Update find or create a Transition through TransitionService and keep its SID in Field, and
 * Delete and Update remove that transition again. Deletes are soft, grouping brackets are held as
 * strings of parentheses in memory and as counts in the database, and each database call runs in a
 * try block that hands the exception and SQL text to LogError.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Nearly every method builds its own DataService from _token, adds named parameters to its
    /// Provider and runs one statement. EvaluatedConditionsExist is the exception, since it runs
    /// two queries on one service, and BulkInsert runs on a service the caller passes in.
    /// </summary>
    public class ConditionService : BaseService
    {
        /// <summary>
        /// The token goes to BaseService, and the _token it exposes supplies the DataService
        /// context and the user id written to CREATED_BY, MODIFIED_BY and DELETED_BY.
        /// </summary>
        public ConditionService(Token t)
            : base(t) { }

        //get a list of conditions - for a transition
        public ConditionList List(string task_sid, TransitionType transtype)
        {
            // Passes forEvaluation as false, so match rows come back as entries of their own
            // rather than attached to their owners.
            return List(task_sid, transtype, false);
        }
        public ConditionList List(string task_sid, TransitionType transtype, bool forEvaluation)
        {
            // Rows are sorted by ORDINAL and then MATCH_ORDER, so within one ordinal a match row
            // with MATCH_ORDER 1 follows rows with a lower match order. The folding loop below
            // depends on this adjacency. MODIFIED_DATE DESC only breaks any remaining ties, newest
            // first.
            string ptccsql = @"SELECT PTTC_GUID, 
                                  DESTINATION_TASK_GUID,
                                    DESTINATION_ACTION, 
                                   PTTC_XREF_TYPE, XREF_GUID, FIELD, FIELD_TYPE, DATA_TYPE, OPERATOR, VAL,PERCENTAGE,MATCH_PTTC_GUID,MATCH_ORDER, BITWISE_CONCAT, ORDINAL,GROUPSTART,GROUPEND 
                            FROM PROCESS_TASK_TCONDITION  WHERE DESTINATION_TASK_GUID = @task_guid AND DESTINATION_ACTION = @transtype AND PROCESS_TASK_TCONDITION.DELETED_DATE IS NULL 
                          ORDER BY ORDINAL,MATCH_ORDER, MODIFIED_DATE DESC";

            ConditionList list = new ConditionList();
            DataService dServ = new DataService(_token);
            dServ.Provider.AddParameter("@task_guid", DbType.Guid, task_sid);
            // The transition type is bound as its enum name, which is the same form Insert writes
            // to DESTINATION_ACTION.
            dServ.Provider.AddParameter("@transtype", DbType.String, transtype.ToString());

            try
            {
                foreach (DataRow r in dServ.Provider.DataTable(ptccsql).Rows)
                {
                    Condition c = GetConditionFromDataRow(r, ConditionType.Transition);
                    // With forEvaluation set, a row with MatchOrder 1 is not listed on its own. It
                    // becomes the MatchCondition of the entry added just before it, and its
                    // GroupEnd replaces that entry's, so a closing bracket stored on the match row
                    // closes after the pair. For example, rows A (ordinal 1), A's match (ordinal
                    // 1, MatchOrder 1) and B (ordinal 2) yield [A with match, B].
                    if (forEvaluation && c.MatchOrder == 1)
                    {
                        list[list.Count - 1].MatchCondition = c;
                        list[list.Count - 1].GroupEnd = c.GroupEnd;
                    }
                    else
                    {
                        list.Add(c);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, ptccsql);
            }

            return list;
        }

        // all transition conditions of a destination task, of any transition type
        public ConditionList ListAll(string task_sid, bool forEvaluation)
        {
            // This is the same query as List by transition type but without the DESTINATION_ACTION
            // filter, so conditions for every transition type into the task come back together,
            // sorted by ordinal.
            string ptccsql = @"SELECT PTTC_GUID, 
                                  DESTINATION_TASK_GUID,
                                    DESTINATION_ACTION, 
                                   PTTC_XREF_TYPE, XREF_GUID, FIELD, FIELD_TYPE, DATA_TYPE, OPERATOR, VAL,PERCENTAGE,MATCH_PTTC_GUID,MATCH_ORDER, BITWISE_CONCAT, ORDINAL,GROUPSTART,GROUPEND 
                            FROM PROCESS_TASK_TCONDITION  WHERE DESTINATION_TASK_GUID = @task_guid AND PROCESS_TASK_TCONDITION.DELETED_DATE IS NULL 
                          ORDER BY ORDINAL,MATCH_ORDER, MODIFIED_DATE DESC";

            ConditionList list = new ConditionList();
            DataService dServ = new DataService(_token);
            dServ.Provider.AddParameter("@task_guid", DbType.Guid, task_sid);

            try
            {
                foreach (DataRow r in dServ.Provider.DataTable(ptccsql).Rows)
                {
                    Condition c = GetConditionFromDataRow(r, ConditionType.Transition);
                    // Match rows are folded into the entry added just before them, as in List.
                    if (forEvaluation && c.MatchOrder == 1)
                    {
                        list[list.Count - 1].MatchCondition = c;
                        list[list.Count - 1].GroupEnd = c.GroupEnd;
                    }
                    else
                    {
                        list.Add(c);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, ptccsql);
            }

            return list;
        }
        
        // all transition conditions where the task is the reference
        public ConditionList ListByXREF(string task_sid, bool forEvaluation)
        {
            // This filters on XREF_GUID instead, returning the conditions that reference the task
            // whatever their destination task or action.
            string ptccsql = @"SELECT PTTC_GUID, 
                                  DESTINATION_TASK_GUID,
                                    DESTINATION_ACTION, 
                                   PTTC_XREF_TYPE, XREF_GUID, FIELD, FIELD_TYPE, DATA_TYPE, OPERATOR, VAL,PERCENTAGE,MATCH_PTTC_GUID,MATCH_ORDER, BITWISE_CONCAT, ORDINAL,GROUPSTART,GROUPEND 
                            FROM PROCESS_TASK_TCONDITION  WHERE XREF_GUID = @task_guid AND PROCESS_TASK_TCONDITION.DELETED_DATE IS NULL 
                          ORDER BY ORDINAL,MATCH_ORDER, MODIFIED_DATE DESC";

            ConditionList list = new ConditionList();
            DataService dServ = new DataService(_token);
            dServ.Provider.AddParameter("@task_guid", DbType.Guid, task_sid);

            try
            {
                foreach (DataRow r in dServ.Provider.DataTable(ptccsql).Rows)
                {
                    Condition c = GetConditionFromDataRow(r, ConditionType.Transition);
                    if (forEvaluation && c.MatchOrder == 1)
                    {
                        list[list.Count - 1].MatchCondition = c;
                        list[list.Count - 1].GroupEnd = c.GroupEnd;
                    }
                    else
                    {
                        list.Add(c);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, ptccsql);
            }

            return list;
        }

        /// <summary>
        /// Writes each condition's current Ordinal through UpdateOrder, one UPDATE per item. It
        /// does not renumber, so callers set the ordinals first, and an empty list does nothing.
        /// </summary>
        public void RefreshOrder(List<Condition> conditions)
        {
            foreach (Condition cx in conditions)
            {
                UpdateOrder(cx);
            }
        }

        //get a list of conditions - for a recipient
        public ConditionList List(string task_recipient_sid)
        {
            // Passes forEvaluation as false, so recipient match rows are listed separately.
            return List(task_recipient_sid, false);
        }
        public ConditionList List(string task_recipient_sid, bool forEvaluation)
        {
            // Recipient rows use PTRC_GUID and MATCH_PTRC_GUID but share the PTTC_XREF_TYPE column
            // name with the transition table, and GetConditionFromDataRow reads that column for
            // both kinds.
            string prccsql = @"SELECT PTRC_GUID, 
                                  TASK_RECIPIENT_GUID,                                    
                                   PTTC_XREF_TYPE, XREF_GUID, FIELD, FIELD_TYPE, DATA_TYPE, OPERATOR, VAL,PERCENTAGE,MATCH_PTRC_GUID,MATCH_ORDER, BITWISE_CONCAT, ORDINAL,GROUPSTART,GROUPEND 
                            FROM PROCESS_TASK_RCONDITION  WHERE TASK_RECIPIENT_GUID = @task_recipient_guid AND DELETED_DATE IS NULL 
                          ORDER BY ORDINAL,MATCH_ORDER,MODIFIED_DATE DESC";

            ConditionList list = new ConditionList();
            DataService dServ = new DataService(_token);
            dServ.Provider.AddParameter("@task_recipient_guid", DbType.Guid, task_recipient_sid);

            try
            {
                foreach (DataRow r in dServ.Provider.DataTable(prccsql).Rows)
                {
                    Condition c = GetConditionFromDataRow(r, ConditionType.Recipient);
                    // Recipient match rows are attached to the previous entry like transition
                    // ones, and their closing brackets move to that entry as well.
                    if (forEvaluation && c.MatchOrder == 1)
                    {
                        list[list.Count - 1].MatchCondition = c;
                        list[list.Count - 1].GroupEnd = c.GroupEnd;
                    }
                    else
                    {
                        list.Add(c);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, prccsql);
            }

            return list;
        }

        /// <summary>
        /// Reports whether any live condition of either kind references a non-deleted task of the
        /// process through Task_State with the value Evaluated or Excluded. If a count cannot be
        /// parsed, evaluated keeps its 0, so the result then depends on the other table alone.
        /// </summary>
        public Boolean EvaluatedConditionsExist(string process_sid)
        {
            string ptccsql = @"SELECT count(*) FROM PROCESS_TASK_TCONDITION  WHERE XREF_GUID in (select process_task_guid from process_task where process_guid = @process_guid and DELETED_DATE IS NULL) AND FIELD_TYPE = 'Task_State' AND VAL IN ('Evaluated','Excluded') AND DELETED_DATE IS NULL";

            int evaluated = 0;
            DataService dServ = new DataService(_token);
            dServ.Provider.AddParameter("@process_guid", DbType.Guid, process_sid);

            try
            {
                // The scalar is converted to text and parsed with int.Parse to get the count.
                evaluated = int.Parse(dServ.Provider.GetScalar(ptccsql).ToString());
            }
            catch (Exception ex)
            {
                LogError(ex, ptccsql);
            }

            if (evaluated == 0)
            {
                // Runs only when the transition count is 0. It checks the recipient table with the
                // same filter on the same DataService, adding @process_guid again first.
                ptccsql = @"SELECT count(*) FROM PROCESS_TASK_RCONDITION  WHERE XREF_GUID in (select process_task_guid from process_task where process_guid = @process_guid and DELETED_DATE IS NULL) AND FIELD_TYPE = 'Task_State' AND VAL IN ('Evaluated','Excluded') AND DELETED_DATE IS NULL";
                dServ.Provider.AddParameter("@process_guid", DbType.Guid, process_sid);

                try
                {
                    evaluated = int.Parse(dServ.Provider.GetScalar(ptccsql).ToString());
                }
                catch (Exception ex)
                {
                    LogError(ex, ptccsql);
                }
            }

            // True as soon as either table has at least one matching row.
            return evaluated > 0;
        }
        //get a single condition
        public ConditionList Select(String sid, ConditionType conditiontype)
        {
            // Neither query filters on DELETED_DATE, so a soft-deleted condition can still be
            // selected by its guid. Delete and Update take element [0], so they need a row with
            // that guid to exist.
            string ptccsql = "";
            if (conditiontype == ConditionType.Transition)
            {
                ptccsql = @"SELECT PTTC_GUID, DESTINATION_TASK_GUID, DESTINATION_ACTION, PTTC_XREF_TYPE, XREF_GUID, FIELD, FIELD_TYPE, DATA_TYPE, OPERATOR, VAL,PERCENTAGE, MATCH_PTTC_GUID,MATCH_ORDER,BITWISE_CONCAT, ORDINAL,GROUPSTART,GROUPEND FROM PROCESS_TASK_TCONDITION
                          WHERE PTTC_GUID = @condition_guid";
            }
            else
            {
                ptccsql = @"SELECT PTRC_GUID, TASK_RECIPIENT_GUID, PTTC_XREF_TYPE, XREF_GUID, FIELD, FIELD_TYPE, DATA_TYPE, OPERATOR, VAL, PERCENTAGE, MATCH_PTRC_GUID,MATCH_ORDER,BITWISE_CONCAT, ORDINAL,GROUPSTART,GROUPEND FROM PROCESS_TASK_RCONDITION
                          WHERE PTRC_GUID = @condition_guid";
            }
            ConditionList list = new ConditionList();
            DataService dServ = new DataService(_token);
            dServ.Provider.AddParameter("@condition_guid", DbType.Guid, sid);

            try
            {
                foreach (DataRow r in dServ.Provider.DataTable(ptccsql).Rows)
                {
                    Condition c = GetConditionFromDataRow(r, conditiontype);
                    // A non-empty MatchGuid loads the match row through a recursive Select of the
                    // same condition type. A chain of matches is therefore loaded in full, and the
                    // recursion stops at a row with no MatchGuid.
                    if (!string.IsNullOrEmpty(c.MatchGuid))
                    {
                        c.MatchCondition = Select(c.MatchGuid, c.ConditionType)[0];
                    }
                    list.Add(c);
                }
            }
            catch (Exception ex)
            {
                LogError(ex, ptccsql);
            }

            return list;
        }

        /// <summary>
        /// Renumbers the conditions 1, 2, 3 and so on in list order and saves each one: a SID not
        /// yet in its table is inserted and an existing one is updated. For example, conditions in
        /// the order C, A, B get ordinals 1, 2, 3 whatever they held before. The same objects are
        /// returned, carrying any Field, MatchGuid or Value changes that Insert or Update made.
        /// </summary>
        public ConditionList UpdateList(ConditionList conditions)
        {
            int i = 1;
            foreach (Condition c in conditions)
            {
                c.Ordinal = i;
                // CheckExists compares only the SID and ignores DELETED_DATE, so a soft-deleted
                // row with this SID goes to Update rather than Insert.
                if (CheckExists(c) == null)
                {
                    Insert(c);
                }
                else
                {
                    Update(c);
                }
                i++;
            }
            return conditions;
        }
        /// <summary>
        /// Soft-deletes a condition after first deleting its match row. A standalone Task_State Is
        /// transition condition also deletes the Transition whose SID it keeps in Field. Returns
        /// the result of ExecuteNonQuery, or null if that call threw.
        /// </summary>
        public Object Delete(String sid, ConditionType condtype)
        {
            Condition condition = Select(sid, condtype)[0];

            if (condition.MatchCondition != null)
            {
                // The recursion removes the whole match chain before the owner, and each match row
                // is deleted with the owner's condition type.
                Delete(condition.MatchCondition.SID, condition.ConditionType);
            }

            // MatchOrder != 1 excludes match rows and the null MatchCondition test excludes owners
            // of matches. Only the remaining Task_State Is transition conditions carry a
            // transition SID in Field, as Insert and Update set it.
            if (condition.MatchOrder != 1 && condition.MatchCondition == null && condition.FieldType == "Task_State" && condition.Operator == ConditionOperator.Is && condtype == ConditionType.Transition)
            {
                TransitionService transitionServ = new TransitionService(_token);
                transitionServ.Delete(condition.Field);
            }

            DataService dServ = new DataService(_token);
            string ptccsql = "";
            if (condtype == ConditionType.Transition)
            {
                ptccsql = @"UPDATE PROCESS_TASK_TCONDITION SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by
                            WHERE PTTC_GUID = @condition_guid";
            }
            else
            if (condtype == ConditionType.Recipient)
            {
                ptccsql = @"UPDATE PROCESS_TASK_RCONDITION SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by
                            WHERE PTRC_GUID = @condition_guid";
            }

            dServ.Provider.AddParameter("@condition_guid", DbType.Guid, sid);
            // The deletion time is UTC, and the deleting user comes from the token.
            dServ.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
            dServ.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);
            object retval = null;
            try
            {
                retval = dServ.Provider.ExecuteNonQuery(ptccsql);
            }
            catch (Exception ex)
            {
                LogError(ex, ptccsql);
            }

            return retval;
        }

        /// <summary>
        /// Soft-deletes every live transition condition into dest_task_sid for this action that
        /// references source_task_sid and has VAL equal to source_state. This covers the Task_State
        /// conditions that InsertConditionFromTransition writes, whose VAL is the source state
        /// name. Unlike Delete, it touches neither match rows nor Transition records.
        /// </summary>
        public Object DeleteTransitionMatches(string source_task_sid, string dest_task_sid, TransitionType type, string source_state)
        {
            DataService dServ = new DataService(_token);
            string ptccsql = @"UPDATE PROCESS_TASK_TCONDITION SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by
                            WHERE XREF_GUID = @source_task_guid AND DESTINATION_TASK_GUID = @dest_task_guid AND DESTINATION_ACTION = @destination_action AND VAL = @source_state AND DELETED_DATE IS NULL";
            dServ.Provider.AddParameter("@source_task_guid", DbType.Guid, source_task_sid);
            dServ.Provider.AddParameter("@dest_task_guid", DbType.Guid, dest_task_sid);
            dServ.Provider.AddParameter("@destination_action", DbType.String, type.ToString());
            dServ.Provider.AddParameter("@source_state", DbType.String, source_state);
            dServ.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
            dServ.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);
            object retval = null;
            try
            {
                retval = dServ.Provider.ExecuteNonQuery(ptccsql);
            }
            catch (Exception ex)
            {
                LogError(ex, ptccsql);
            }

            return retval;
        }

        /// <summary>
        /// Stores only the lengths of groupstart and groupend, so callers pass bracket runs: "(("
        /// saves 2 and "" saves 0. GetConditionFromDataRow turns each count back into that many
        /// brackets. Both strings must be non-null, because .Length is read before the try block.
        /// bwlink goes into BITWISE_CONCAT as given.
        /// </summary>
        public Object UpdateGrouping(string sid, string groupstart, string groupend, string bwlink, ConditionType condtype)
        {
            DataService dServ = new DataService(_token);
            string ptccsql = "";
            if(condtype == ConditionType.Transition)
            {
                ptccsql = @"UPDATE PROCESS_TASK_TCONDITION SET  GROUPSTART = @groupstart,GROUPEND = @groupend ,
                        BITWISE_CONCAT = @bwlink,
                        MODIFIED_DATE = @modified_date, MODIFIED_BY = @modified_by 
                        WHERE PTTC_GUID = @condition_guid";
            }
            else
            {
                ptccsql = @"UPDATE PROCESS_TASK_RCONDITION SET  GROUPSTART = @groupstart,GROUPEND = @groupend ,
                          BITWISE_CONCAT = @bwlink,
                        MODIFIED_DATE = @modified_date, MODIFIED_BY = @modified_by 
                        WHERE PTRC_GUID = @condition_guid";
            }
            dServ.Provider.AddParameter("@condition_guid", DbType.Guid, sid);
            dServ.Provider.AddParameter("@groupstart", DbType.Int32, groupstart.Length);
            dServ.Provider.AddParameter("@groupend", DbType.Int32, groupend.Length);
            dServ.Provider.AddParameter("@bwlink", DbType.String, bwlink);
            dServ.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
            dServ.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);
            object retval = null;
            try
            {
                retval = dServ.Provider.ExecuteNonQuery(ptccsql);
            }
            catch (Exception ex)
            {
                LogError(ex, ptccsql);
            }

            return retval;
        }
        /// <summary>
        /// Builds a transition condition that compares the state of the transition's source task
        /// (ReferenceID) with Is against the transition's SourceState, and saves it with the next
        /// ordinal for the destination task and transition type.
        /// </summary>
        public Condition InsertConditionFromTransition(Transition transition)
        {
            
            Condition condition = new Condition();
            condition.ConditionType = ConditionType.Transition;
            condition.DataType = ConditionDataType.List;
            // Value holds the state's enum name, which Insert parses back with Enum.Parse.
            condition.Value = transition.SourceState.ToString();
            // Field holds the transition's SID, which Delete later uses to remove the transition.
            condition.Field = transition.SID;
            condition.FieldType = ConditionFieldType.Task_State.ToString();
            condition.Operator = ConditionOperator.Is;
            condition.ReferenceType = ConditionReferenceType.Task;
            condition.ReferenceID = transition.SourceTaskID;
            condition.DestinationTaskSID = transition.DestinationTaskID;
            condition.DestinationAction = transition.Type;

            // The ordinal is one past the highest existing one: ordinals 1, 2 and 5 give 6, and an
            // empty list gives 1. List is called without evaluation, so match rows count as well.
            ConditionList conditions = List(transition.DestinationTaskID, transition.Type);
            if (conditions.Count > 0)
            {
                condition.Ordinal = conditions.OrderByDescending(cx => cx.Ordinal).First().Ordinal + 1;
            }
            else
            {
                condition.Ordinal = 1;
            }

            Task.TaskService tServ = new Task.TaskService(_token);
            // Select(...)[0] needs the destination task to exist. When its rank is Completion and
            // TransitionService.List returns any entries for it, the condition is linked with OR;
            // otherwise BWLink keeps the value a new Condition has.
            if (tServ.Select(transition.DestinationTaskID)[0].TaskQueueRank == TaskQueueRank.Completion)
            {
                TransitionService transserv = new TransitionService(_token);
                if (transserv.List(transition.DestinationTaskID).Count > 0)
                {
                    condition.BWLink = ConditionBWLink.OR;
                }
            }

            // Insert may create or look up a Transition and overwrite Field with that SID when it
            // treats the condition as standalone.
            condition = Insert(condition);

            return condition;
        }

        /// <summary>
        /// Looks for a condition on the same target with equal field type, recipient, reference id,
        /// reference type, operator and value, comparing the value case-insensitively, so
        /// "Completed" matches a stored "completed". Unlike CheckExists it ignores the SID, and it
        /// does not compare Field or DataType.
        /// </summary>
        public Boolean CheckExistsByProperties(Condition c)
        {
            ConditionList cl = new ConditionList();
            if (c.ConditionType == ConditionType.Transition)
            {
                // Transition conditions are searched by destination task and action, including
                // match rows, because List is called without evaluation.
                cl = List(c.DestinationTaskSID, c.DestinationAction);
            }
            else
                if (c.ConditionType == ConditionType.Recipient)
            {
                // Recipient conditions are searched by RecipientSID. For any other condition type
                // the list stays empty and the result is false.
                cl = List(c.RecipientSID);
            }
            return cl.Exists(cm => cm.FieldType == c.FieldType && cm.RecipientSID == c.RecipientSID && cm.ReferenceID == c.ReferenceID && cm.ReferenceType == c.ReferenceType && cm.Value.ToLower() == c.Value.ToLower() && cm.Operator == c.Operator);
        }
        //determine if this condition exists already
        public string CheckExists(Condition c)
        {
            string id = null;
            string ptccsql = "";
            if (c.ConditionType == ConditionType.Transition)
            {
                ptccsql = @"SELECT PTTC_GUID FROM PROCESS_TASK_TCONDITION 
                            WHERE PTTC_GUID = @condition_guid";
            }
            else
            {
                ptccsql = @"SELECT PTRC_GUID FROM PROCESS_TASK_RCONDITION 
                            WHERE PTRC_GUID = @condition_guid";
            }
            DataService dServ = new DataService(_token);
            dServ.Provider.AddParameter("@condition_guid", DbType.Guid, c.SID);

            try
            {
                id = ParseGuid(dServ.Provider.GetScalar(ptccsql));
                // An empty result from ParseGuid is turned into null, so callers test for null
                // only.
                id = id == "" ? null : id;
            }
            catch (Exception ex)
            {
                LogError(ex, ptccsql);
            }

            return id;
        }
        //insert a new condition
        public Condition Insert(Condition condition)
        {
            DataService dServ = new DataService(_token);

            // Standalone means the condition has no MatchCondition and is not itself a match row.
            // Value must be a TaskState name, or Enum.Parse throws here, outside the try block.
            if (condition.MatchCondition == null && condition.MatchOrder != 1 && condition.FieldType == "Task_State" && condition.Operator == ConditionOperator.Is && condition.ConditionType == ConditionType.Transition)
            {
                Transition newTransition = new Transition();
                newTransition.SourceTaskID = condition.ReferenceID;
                newTransition.SourceParentTaskID = condition.ParentRefID;
                newTransition.DestinationTaskID = condition.DestinationTaskSID;
                newTransition.SourceState = (TaskState)Enum.Parse(typeof(TaskState), condition.Value);
                newTransition.Type = condition.DestinationAction;
                TransitionService transServ = new TransitionService(_token);

                // When TransitionService.CheckExists returns an id, that id is fetched again and
                // stored in Field. Otherwise the new transition is inserted and its SID is stored,
                // so in both cases Field ends up holding a Transition SID.
                if (transServ.CheckExists(newTransition) == null)
                {
                    transServ.Insert(newTransition);
                    condition.Field = newTransition.SID;
                }
                else
                {
                    condition.Field = transServ.CheckExists(newTransition);
                }
            }

            if (condition.MatchCondition != null)
            {
                // The match row is inserted before its owner so that MatchGuid holds its SID when
                // the owner's match guid column is written. This recurses down a chain of matches.
                condition.MatchCondition = Insert(condition.MatchCondition);
                condition.MatchGuid = condition.MatchCondition.SID;
            }

            string ptccsql = "";
            if (condition.ConditionType == ConditionType.Transition)
            {
                ptccsql = @"INSERT INTO PROCESS_TASK_TCONDITION 
                        (PTTC_GUID, DESTINATION_TASK_GUID, DESTINATION_ACTION, PTTC_XREF_TYPE, XREF_GUID, FIELD, FIELD_TYPE, DATA_TYPE, OPERATOR, VAL,PERCENTAGE,MATCH_PTTC_GUID,MATCH_ORDER, BITWISE_CONCAT, ORDINAL, GROUPSTART,GROUPEND, CREATED_DATE, CREATED_BY)
                         VALUES
                        (@condition_guid,@task_guid,@transtype,@xref_type,@xref_guid,@field, @fieldtype, @datatype,@operator,@val,@percentage,@match_guid,@match_order,@bitwise,@ordinal,@groupstart,@groupend,
                        @created_date,@created_by)";

                dServ.Provider.AddParameter("@transtype", DbType.String, condition.DestinationAction.ToString());
                dServ.Provider.AddParameter("@task_guid", DbType.Guid, condition.DestinationTaskSID);
            }
            else
            if (condition.ConditionType == ConditionType.Recipient)
            {
                ptccsql = @"INSERT INTO PROCESS_TASK_RCONDITION 
                        (PTRC_GUID, TASK_RECIPIENT_GUID, PTTC_XREF_TYPE, XREF_GUID, FIELD, FIELD_TYPE, DATA_TYPE, OPERATOR, VAL,PERCENTAGE,MATCH_PTRC_GUID,MATCH_ORDER, BITWISE_CONCAT, ORDINAL, GROUPSTART, GROUPEND,CREATED_DATE, CREATED_BY)
                         VALUES
                        (@condition_guid,@task_recipient_guid,@xref_type,@xref_guid,@field, @fieldtype, @datatype,@operator,@val,@percentage,@match_guid,@match_order,@bitwise,@ordinal,@groupstart,@groupend,
                        @created_date,@created_by)";

                dServ.Provider.AddParameter("@task_recipient_guid", DbType.Guid, condition.RecipientSID);
            }

            // A value is kept only for a plain comparison. Owners of a match, match rows
            // (MatchOrder 1) and Is_Empty or Is_Not_Empty conditions are stored with an empty VAL.
            if (condition.MatchCondition != null || condition.MatchOrder == 1 || condition.Operator == ConditionOperator.Is_Empty || condition.Operator == ConditionOperator.Is_Not_Empty)
            {
                condition.Value = string.Empty;
            }

            dServ.Provider.AddParameter("@condition_guid", DbType.Guid, condition.SID);
            dServ.Provider.AddParameter("@xref_type", DbType.String, condition.ReferenceType.ToString());
            dServ.Provider.AddParameter("@xref_guid", DbType.Guid, condition.ReferenceID);
            dServ.Provider.AddParameter("@field", DbType.String, condition.Field);
            dServ.Provider.AddParameter("@fieldtype", DbType.String, condition.FieldType);
            dServ.Provider.AddParameter("@datatype", DbType.String, condition.DataType);
            dServ.Provider.AddParameter("@operator", DbType.String, condition.Operator);
            dServ.Provider.AddParameter("@val", DbType.String, condition.Value);
            // A zero Percentage is sent as int.MinValue rather than 0. When read back, a NULL
            // PERCENTAGE becomes 0.
            dServ.Provider.AddParameter("@percentage", DbType.Int32, (condition.Percentage == 0) ? int.MinValue : condition.Percentage);
            dServ.Provider.AddParameter("@match_guid", DbType.Guid, condition.MatchGuid);
            // MATCH_ORDER gets int.MinValue for a standalone condition, meaning one with no
            // MatchGuid that is not a match row. An owner or a match row keeps its MatchOrder, and
            // a NULL MATCH_ORDER reads back as 0.
            dServ.Provider.AddParameter("@match_order", DbType.Int32, (string.IsNullOrEmpty(condition.MatchGuid) && condition.MatchOrder != 1) ? int.MinValue : condition.MatchOrder);
            dServ.Provider.AddParameter("@bitwise", DbType.String, condition.BWLink);
            dServ.Provider.AddParameter("@ordinal", DbType.Int32, condition.Ordinal);
            // The bracket strings are stored as their lengths, so "((" becomes 2, and neither
            // string may be null.
            dServ.Provider.AddParameter("@groupstart", DbType.Int32, condition.GroupStart.Length);
            dServ.Provider.AddParameter("@groupend", DbType.Int32, condition.GroupEnd.Length);
            dServ.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
            dServ.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);

            try
            {
                // The condition is returned whether or not this statement succeeded.
                dServ.Provider.ExecuteNonQuery(ptccsql);
            }
            catch (Exception ex)
            {
                LogError(ex, ptccsql);
            }

            return condition;
        }

        /// <summary>
        /// Appends to sb one value tuple for PROCESS_TASK_TCONDITION, 19 values in the column order
        /// of Insert's transition statement, ending with a comma. The collected text therefore
        /// needs an INSERT header and its last comma removed before BulkInsert runs it. Unlike
        /// Insert, this creates no Transition for Task_State conditions, so Field is written as
        /// given.
        /// </summary>
        public void BulkInsertTransitionConditionBuilder(Condition condition, StringBuilder sb, string provider)
        {

            // The match row goes straight to the database through Insert rather than into sb, so
            // it exists before the batch that refers to its SID runs.
            if (condition.MatchCondition != null)
            {
                condition.MatchCondition = Insert(condition.MatchCondition);
                condition.MatchGuid = condition.MatchCondition.SID;
            }

            // The same Value rule as in Insert applies: owners, match rows and emptiness operators
            // carry an empty value.
            if (condition.MatchCondition != null || condition.MatchOrder == 1 || condition.Operator == ConditionOperator.Is_Empty || condition.Operator == ConditionOperator.Is_Not_Empty)
            {
                condition.Value = string.Empty;
            }

            // Text values are placed inside single quotes. Guid values go through SqlText and
            // FormatGuidString (as the provider reads them), and an empty reference or match guid
            // becomes an unquoted NULL; the date is written as yyyy-MM-ddTHH:mm:ss.
            string ins = @"({0}, {1}, '{2}', '{3}', {4}, '{5}', '{6}', '{7}', '{8}', '{9}', {10}, {11}, {12}, '{13}', {14}, {15}, {16}, '{17}', {18}),";
            // DataType and Operator are formatted from their enum values, and BWLink from its
            // value too. Field and FieldType have their quotes doubled by SqlText, while Value has
            // its quotes removed. ReferenceID and MatchGuid must be non-null, because their Length
            // is read.
            sb.AppendFormat(ins,
                FormatGuidString(SqlText(condition.SID), provider),
                FormatGuidString(SqlText(condition.DestinationTaskSID), provider),
                condition.DestinationAction.ToString(),
                condition.ReferenceType.ToString(),
                (condition.ReferenceID.Length > 0) ? FormatGuidString(SqlText(condition.ReferenceID), provider) : "NULL",
                SqlText(condition.Field),
                SqlText(condition.FieldType),
                condition.DataType,
                condition.Operator,
                condition.Value.Replace("'", ""), // bulk insert doesn't care about quotes
                (condition.Percentage == 0) ? int.MinValue : condition.Percentage,
                (condition.MatchGuid.Length > 0) ? FormatGuidString(SqlText(condition.MatchGuid), provider) : "NULL",
                (string.IsNullOrEmpty(condition.MatchGuid) && condition.MatchOrder != 1) ? int.MinValue : condition.MatchOrder,
                condition.BWLink,
                condition.Ordinal,
                condition.GroupStart.Length,
                condition.GroupEnd.Length,
                DateTime.UtcNow.ToString("s"),
                FormatGuidString(_token.UserID, provider)
                );
        }

        /// <summary>
        /// Prepares text for a single-quoted SQL literal by doubling each quote, so O'Neil becomes
        /// O''Neil. A null input becomes an empty string.
        /// </summary>
        private static string SqlText(string s)
        {
            return s == null ? "" : s.Replace("'", "''");
        }

        /// <summary>
        /// Same as the transition builder, but with recipient columns. Here ReferenceID always goes
        /// through FormatGuidString, which gives NULL when it is empty.
        /// </summary>
        public void BulkInsertRecipientConditionBuilder(Condition condition, StringBuilder sb, string provider)
        {

            // As in the transition builder, the match row is written at once through Insert and
            // its SID is then used in this tuple.
            if (condition.MatchCondition != null)
            {
                condition.MatchCondition = Insert(condition.MatchCondition);
                condition.MatchGuid = condition.MatchCondition.SID;
            }

            if (condition.MatchCondition != null || condition.MatchOrder == 1 || condition.Operator == ConditionOperator.Is_Empty || condition.Operator == ConditionOperator.Is_Not_Empty)
            {
                condition.Value = string.Empty;
            }

            // There are 18 values, matching Insert's recipient column list: RecipientSID takes the
            // place of the destination task and there is no action column. MatchGuid still becomes
            // an unquoted NULL when empty.
            string ins = @"({0}, {1}, '{2}', {3}, '{4}', '{5}', '{6}', '{7}', '{8}', {9}, {10}, {11}, '{12}', {13}, {14}, {15}, '{16}', {17}),";
            sb.AppendFormat(ins,
                FormatGuidString(SqlText(condition.SID), provider),
                FormatGuidString(SqlText(condition.RecipientSID), provider),
                condition.ReferenceType.ToString(),
                FormatGuidString(SqlText(condition.ReferenceID), provider),
                SqlText(condition.Field),
                SqlText(condition.FieldType),
                condition.DataType,
                condition.Operator,
                condition.Value.Replace("'", ""), // bulk insert doesn't care about quotes
                (condition.Percentage == 0) ? int.MinValue : condition.Percentage,
                (condition.MatchGuid.Length > 0) ? FormatGuidString(SqlText(condition.MatchGuid), provider) : "NULL",
                (string.IsNullOrEmpty(condition.MatchGuid) && condition.MatchOrder != 1) ? int.MinValue : condition.MatchOrder,
                condition.BWLink,
                condition.Ordinal,
                condition.GroupStart.Length,
                condition.GroupEnd.Length,
                DateTime.UtcNow.ToString("s"),
                FormatGuidString(_token.UserID, provider)
                );
        }

        /// <summary>
        /// Runs a batch built from the builders on the caller's DataService, so any parameters
        /// already added to that service go with it. On failure the whole batch text is passed to
        /// LogError.
        /// </summary>
        public void BulkInsert(string sql, DataService dServ)
        {
            try
            {
                dServ.Provider.ExecuteNonQuery(sql);
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }
        }

        //update an existing condition
        public Condition Update(Condition condition)
        {
            Condition existingCond = Select(condition.SID, condition.ConditionType)[0];
            // Transition bookkeeping applies only to standalone conditions, and only when the old
            // or the new field type is Task_State.
            if (condition.MatchCondition == null && condition.MatchOrder != 1)
            {
                if (existingCond.FieldType == "Task_State" || condition.FieldType == "Task_State")
                {
                    if (condition.ConditionType == ConditionType.Transition)
                    {
                        // The old transition is deleted whenever the stored condition was a
                        // Task_State Is, even if an equal transition is recreated just below.
                        if (existingCond.FieldType == "Task_State" && existingCond.Operator == ConditionOperator.Is)
                        {
                            TransitionService transitionServ = new TransitionService(_token);
                            transitionServ.Delete(existingCond.Field);
                        }

                        // This follows the same steps as Insert: Value must parse as a TaskState,
                        // and the SID of the found or created transition goes into Field.
                        if (condition.Operator == ConditionOperator.Is && condition.FieldType == "Task_State" && condition.MatchCondition == null)
                        {
                            Transition newTransition = new Transition();
                            newTransition.SourceTaskID = condition.ReferenceID;
                            newTransition.SourceParentTaskID = condition.ParentRefID;
                            newTransition.DestinationTaskID = condition.DestinationTaskSID;
                            newTransition.SourceState = (TaskState)Enum.Parse(typeof(TaskState), condition.Value);
                            newTransition.Type = condition.DestinationAction;
                            TransitionService transServ = new TransitionService(_token);

                            if (transServ.CheckExists(newTransition) == null)
                            {
                                transServ.Insert(newTransition);
                                condition.Field = newTransition.SID;
                            }
                            else
                            {
                                condition.Field = transServ.CheckExists(newTransition);
                            }
                        }
                    }
                }
            }

            // This runs before the match branches, so an owner's VAL is cleared whether its match
            // is new or kept.
            if (condition.MatchCondition != null || condition.MatchOrder == 1 || condition.Operator == ConditionOperator.Is_Empty || condition.Operator == ConditionOperator.Is_Not_Empty)
            {
                condition.Value = string.Empty;
            }

            // There are three cases for the match row. A newly added match is inserted, a kept
            // match reuses the stored match SID and is updated recursively, and a removed match
            // has the stored row soft-deleted. When neither side has a match, nothing happens
            // here.
            if (condition.MatchCondition != null && existingCond.MatchCondition == null)
            {
                condition.MatchCondition = Insert(condition.MatchCondition);
                condition.MatchGuid = condition.MatchCondition.SID;
            }
            else
            if (condition.MatchCondition != null && existingCond.MatchCondition != null)
            {
                // Copying the stored SID makes the recursive Update target the existing match row,
                // whatever SID the incoming match object carries.
                condition.MatchCondition.SID = existingCond.MatchCondition.SID;
                condition.MatchCondition = Update(condition.MatchCondition);
                condition.MatchGuid = condition.MatchCondition.SID;
            }
                
            else
            if (condition.MatchCondition == null && existingCond.MatchCondition != null)
            {
                Delete(existingCond.MatchCondition.SID, existingCond.ConditionType);
            }

            DataService dServ = new DataService(_token);
            string ptccsql = "";
            if (condition.ConditionType == ConditionType.Transition)
            {
                ptccsql = @"UPDATE PROCESS_TASK_TCONDITION SET
                       PTTC_XREF_TYPE = @xref_type, XREF_GUID = @xref_guid, FIELD = @field , FIELD_TYPE = @fieldtype, DATA_TYPE = @datatype, 
                       OPERATOR = @operator, VAL = @val, 
                        MATCH_PTTC_GUID = @match_guid, MATCH_ORDER = @match_order,
                        ORDINAL = @ordinal, BITWISE_CONCAT = @bitwise,
                        DESTINATION_TASK_GUID = @destination_task_guid,  
                        PERCENTAGE = @percentage, 
                       MODIFIED_DATE = @modified_date,
                       MODIFIED_BY = @modified_by
                       WHERE PTTC_GUID = @condition_guid";
                // Only the transition table has DESTINATION_TASK_GUID rewritten, and neither
                // UPDATE changes DESTINATION_ACTION.
                dServ.Provider.AddParameter("@destination_task_guid", DbType.Guid, condition.DestinationTaskSID);
            }
            else
            {
                ptccsql = @"UPDATE PROCESS_TASK_RCONDITION SET
                       PTTC_XREF_TYPE = @xref_type, XREF_GUID = @xref_guid, FIELD = @field , FIELD_TYPE = @fieldtype, DATA_TYPE = @datatype, 
                       OPERATOR = @operator, VAL = @val, 
                       MATCH_PTRC_GUID = @match_guid, MATCH_ORDER = @match_order,
                        ORDINAL = @ordinal, BITWISE_CONCAT = @bitwise, 
                        PERCENTAGE = @percentage,
                       MODIFIED_DATE = @modified_date,
                       MODIFIED_BY = @modified_by
                       WHERE PTRC_GUID = @condition_guid";
            }

            dServ.Provider.AddParameter("@condition_guid", DbType.Guid, condition.SID);
            dServ.Provider.AddParameter("@xref_type", DbType.String, condition.ReferenceType.ToString());
            dServ.Provider.AddParameter("@xref_guid", DbType.Guid, condition.ReferenceID);
            dServ.Provider.AddParameter("@field", DbType.String, condition.Field);
            dServ.Provider.AddParameter("@fieldtype", DbType.String, condition.FieldType);
            dServ.Provider.AddParameter("@datatype", DbType.String, condition.DataType);
            dServ.Provider.AddParameter("@operator", DbType.String, condition.Operator);
            dServ.Provider.AddParameter("@val", DbType.String, condition.Value);
            // Percentage and match order are encoded with the same int.MinValue rules as in
            // Insert.
            dServ.Provider.AddParameter("@percentage", DbType.Int32, (condition.Percentage == 0) ? int.MinValue : condition.Percentage);
            dServ.Provider.AddParameter("@match_guid", DbType.Guid, condition.MatchGuid);
            dServ.Provider.AddParameter("@match_order", DbType.Int32, (string.IsNullOrEmpty(condition.MatchGuid) && condition.MatchOrder != 1) ? int.MinValue : condition.MatchOrder);
            dServ.Provider.AddParameter("@bitwise", DbType.String, condition.BWLink);
            dServ.Provider.AddParameter("@ordinal", DbType.Int32, condition.Ordinal);
            dServ.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
            dServ.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);
            try
            {
                dServ.Provider.ExecuteNonQuery(ptccsql);
            }
            catch (Exception ex)
            {
                LogError(ex, ptccsql);
            }
            return condition;
        }

        //update the ordinal of an existing condition
        public Condition UpdateOrder(Condition condition)
        {
            DataService dServ = new DataService(_token);
            string ptccsql = "";
            if (condition.ConditionType == ConditionType.Transition)
            {
                ptccsql = @"UPDATE PROCESS_TASK_TCONDITION SET
                       ORDINAL = @ordinal, 
                       MODIFIED_DATE = @modified_date,
                       MODIFIED_BY = @modified_by
                       WHERE PTTC_GUID = @condition_guid";
            }
            else
            {
                ptccsql = @"UPDATE PROCESS_TASK_RCONDITION SET
                       ORDINAL = @ordinal, 
                       MODIFIED_DATE = @modified_date,
                       MODIFIED_BY = @modified_by
                       WHERE PTRC_GUID = @condition_guid";
            }
            dServ.Provider.AddParameter("@condition_guid", DbType.Guid, condition.SID);
            dServ.Provider.AddParameter("@ordinal", DbType.Int32, condition.Ordinal);
            dServ.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
            dServ.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);
            try
            {
                dServ.Provider.ExecuteNonQuery(ptccsql);
            }
            catch (Exception ex)
            {
                LogError(ex, ptccsql);
            }
            return condition;
        }

        //helper function to translate a data row to a condition
        private Condition GetConditionFromDataRow(DataRow r, ConditionType conditiontype)
        {
            Condition condition = new Condition();
            if (conditiontype == ConditionType.Transition)
            {
                condition.SID = ParseGuid(r["PTTC_GUID"]);
                condition.DestinationTaskSID = ParseGuid(r["DESTINATION_TASK_GUID"]);
                condition.DestinationAction = (TransitionType)Enum.Parse(typeof(TransitionType), r["DESTINATION_ACTION"].ToString());
                condition.MatchGuid = ParseGuid(r["MATCH_PTTC_GUID"]);
            }
            else
            if (conditiontype == ConditionType.Recipient)
            {
                condition.SID = ParseGuid(r["PTRC_GUID"]);
                condition.RecipientSID = ParseGuid(r["TASK_RECIPIENT_GUID"]);
                condition.MatchGuid = ParseGuid(r["MATCH_PTRC_GUID"]);
            }

            condition.ReferenceType = (ConditionReferenceType)Enum.Parse(typeof(ConditionReferenceType), r["PTTC_XREF_TYPE"].ToString());
            condition.ReferenceID = ParseGuid(r["XREF_GUID"]);
            condition.Field = r["FIELD"].ToString();
            condition.FieldType = r["FIELD_TYPE"].ToString();
            condition.DataType = (ConditionDataType)Enum.Parse(typeof(ConditionDataType), r["DATA_TYPE"].ToString());
            condition.Operator = (ConditionOperator)Enum.Parse(typeof(ConditionOperator), r["OPERATOR"].ToString());
            condition.Value = r["VAL"].ToString();
            // A NULL PERCENTAGE reads as 0, the value Insert and Update send as int.MinValue.
            condition.Percentage = (r["PERCENTAGE"] == DBNull.Value) ? 0 : int.Parse(r["PERCENTAGE"].ToString());
            // A NULL BITWISE_CONCAT reads as AND.
            condition.BWLink = (r["BITWISE_CONCAT"] != DBNull.Value) ? (ConditionBWLink)Enum.Parse(typeof(ConditionBWLink), r["BITWISE_CONCAT"].ToString()) : condition.BWLink = ConditionBWLink.AND;
            condition.MatchOrder = (r["MATCH_ORDER"] == DBNull.Value) ? 0 : int.Parse(r["MATCH_ORDER"].ToString());
            // ORDINAL is parsed with no NULL check, so every row needs a value there.
            condition.Ordinal = int.Parse(r["ORDINAL"].ToString());
            // Counts become bracket runs: GROUPSTART 3 gives "(((" and GROUPEND 2 gives "))". The
            // Replace test treats NULL, which gives empty text, and 0 as no brackets. Other values
            // keep a non-zero digit and are parsed, so "10" gives ten brackets.
            condition.GroupStart = r["GROUPSTART"].ToString().Replace("0", "") == "" ? "" : new string('(', int.Parse(r["GROUPSTART"].ToString()));
            condition.GroupEnd = r["GROUPEND"].ToString().Replace("0", "") == "" ? "" : new string(')', int.Parse(r["GROUPEND"].ToString()));
            // The type is set from the argument, not from the row.
            condition.ConditionType = conditiontype;
            return condition;
        }

        /// <summary>
        /// Lists the fields a condition can test for "Contact", taken from ContactProfile, or
        /// "Request", taken from Instance. Each public property with a ReportAttribute whose
        /// ChildObj is null becomes a field named by the attribute and keyed by the property name,
        /// fixed extra fields are added per type, and the list is sorted by display Name.
        /// </summary>
        public List<ConditionField> GetConditionFields(string type)
        {
            PropertyInfo[] properties = null;
            List<ConditionField> lst = new List<ConditionField>();

            if (type == "Contact")
            {
                properties = typeof(ContactProfile).GetProperties();
            }
            else
                if (type == "Request")
            {
                properties = typeof(Instance).GetProperties();
            }
            foreach (PropertyInfo pi in properties)
            {
                // Only the first ReportAttribute is used, and inherit is false, so attributes
                // declared on base members are not searched.
                object[] attributes = pi.GetCustomAttributes(typeof(ReportAttribute), false);
                if (attributes.Length > 0)
                {
                    ReportAttribute ra = (ReportAttribute)attributes[0];
                    if (ra.ChildObj == null)
                    {
                        ConditionField cf = new ConditionField();
                        cf.Name = ra.Name;
                        cf.Type = type;
                        cf.ObjectKey = pi.Name;
                        // The data type comes from the CLR type name, so a property of type Int32
                        // becomes Numeric.
                        cf.DataType = GetDataType(pi.PropertyType.Name);
                        lst.Add(cf);
                    }
                }
            }
            // These Contact fields are added by hand. Group, Role and Language are lists,
            // Delegation Start and Delegation End are DateTime, and System ID, Delegate User, the
            // two delegation times, Delegation Processes and Time Zone are String.
            if (type == "Contact")
            {

                ConditionField cf = new ConditionField();
                cf.Name = "Group";
                cf.Type = "Contact";
                cf.ObjectKey = "Group";
                cf.DataType = ConditionDataType.List;
                lst.Add(cf);

                ConditionField roleField = new ConditionField();
                roleField.Name = "Role";
                roleField.Type = "Contact";
                roleField.ObjectKey = "Role";
                roleField.DataType = ConditionDataType.List;
                lst.Add(roleField);


                ConditionField languageField = new ConditionField();
                languageField.Name = "Language";
                languageField.Type = "Contact";
                // The field is shown as Language but keyed by LanguageID.
                languageField.ObjectKey = "LanguageID";
                languageField.DataType = ConditionDataType.List;
                lst.Add(languageField);

                ConditionField sidField = new ConditionField();
                sidField.Name = "System ID";
                sidField.Type = "Contact";
                sidField.ObjectKey = "SID";
                sidField.DataType = ConditionDataType.String;
                lst.Add(sidField);

                ConditionField delegateUserField = new ConditionField();
                ConditionField delegationStartField = new ConditionField();
                ConditionField delegationEndField = new ConditionField();
                ConditionField delegationStartTimeField = new ConditionField();
                ConditionField delegationEndTimeField = new ConditionField();
                ConditionField delegationProcessesField = new ConditionField();

                delegateUserField.Name = "Delegate User";
                delegateUserField.Type = "Contact";
                delegateUserField.ObjectKey = "DelegateSid";
                delegateUserField.DataType = ConditionDataType.String;

                delegationStartField.Name = "Delegation Start";
                delegationStartField.Type = "Contact";
                delegationStartField.ObjectKey = "DelegationStart";
                delegationStartField.DataType = ConditionDataType.DateTime;

                delegationStartTimeField.Name = "Delegation Start Time";
                delegationStartTimeField.Type = "Contact";
                delegationStartTimeField.ObjectKey = "DelegationStartTime";
                delegationStartTimeField.DataType = ConditionDataType.String;

                delegationEndField.Name = "Delegation End";
                delegationEndField.Type = "Contact";
                delegationEndField.ObjectKey = "DelegationEnd";
                delegationEndField.DataType = ConditionDataType.DateTime;

                delegationEndTimeField.Name = "Delegation End Time";
                delegationEndTimeField.Type = "Contact";
                delegationEndTimeField.ObjectKey = "DelegationEndTime";
                delegationEndTimeField.DataType = ConditionDataType.String;

                delegationProcessesField.Name = "Delegation Processes";
                delegationProcessesField.Type = "Contact";
                delegationProcessesField.ObjectKey = "DelegationProcesses";
                delegationProcessesField.DataType = ConditionDataType.String;

                ConditionField tz = new ConditionField();
                tz.Name = "Time Zone";
                tz.Type = "Contact";
                tz.ObjectKey = "TimeZone";
                tz.DataType = ConditionDataType.String;

                // The order in which these are added has no effect, because the result is sorted
                // by Name.
                lst.Add(delegateUserField);
                lst.Add(delegationStartField);
                lst.Add(delegationStartTimeField);
                lst.Add(delegationEndField);
                lst.Add(delegationEndTimeField);
                lst.Add(delegationProcessesField);
                lst.Add(tz);
            }
            // The Request fields SID, Parent Process Name, Parent Name, Parent Last Milestone and
            // Status (keyed State) are String, and Parent Process ID and Parent ID are Numeric.
            if (type == "Request")
            {
                ConditionField idcf = new ConditionField();
                idcf.Name = "SID";
                idcf.Type = "Request";
                idcf.ObjectKey = "SID";
                idcf.DataType = ConditionDataType.String;
                lst.Add(idcf);

                idcf = new ConditionField();
                idcf.Name = "Parent Process ID";
                idcf.Type = "Request";
                idcf.ObjectKey = "ParentProcessID";
                idcf.DataType = ConditionDataType.Numeric;
                lst.Add(idcf);

                idcf = new ConditionField();
                idcf.Name = "Parent Process Name";
                idcf.Type = "Request";
                idcf.ObjectKey = "ParentProcessName";
                idcf.DataType = ConditionDataType.String;
                lst.Add(idcf);

                idcf = new ConditionField();
                idcf.Name = "Parent ID";
                idcf.Type = "Request";
                idcf.ObjectKey = "ParentID";
                idcf.DataType = ConditionDataType.Numeric;
                lst.Add(idcf);

                idcf = new ConditionField();
                idcf.Name = "Parent Name";
                idcf.Type = "Request";
                idcf.ObjectKey = "ParentName";
                idcf.DataType = ConditionDataType.String;
                lst.Add(idcf);

                idcf = new ConditionField();
                idcf.Name = "Parent Last Milestone";
                idcf.Type = "Request";
                idcf.ObjectKey = "ParentLastMilestone";
                idcf.DataType = ConditionDataType.String;
                lst.Add(idcf);

                idcf = new ConditionField();
                idcf.Name = "Status";
                idcf.Type = "Request";
                idcf.ObjectKey = "State";
                idcf.DataType = ConditionDataType.String;
                lst.Add(idcf);
            }
            // Sorting by Name mixes reflected and added fields, so for example "Delegate User"
            // comes before "Delegation End".
            return lst.OrderBy(c => c.Name).ToList();
        }

        /// <summary>
        /// Prefixes are matched ignoring case under the current culture, so Int16, Int32 and Int64
        /// give Numeric and String gives String. Any other type name must be the name of a
        /// ConditionDataType member, such as DateTime, or Enum.Parse throws.
        /// </summary>
        private ConditionDataType GetDataType(string typename)
        {
            if (typename.StartsWith("int", true, null))
            { return ConditionDataType.Numeric; }
            if (typename.StartsWith("string", true, null))
            { return ConditionDataType.String; }
            return (ConditionDataType)Enum.Parse(typeof(ConditionDataType), typename);
        }
    }
}
