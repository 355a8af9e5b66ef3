/*
 * Reads and writes workflow transition rows in PROCESS_TASK_TRANSITION, each linking a source task
 * in a given state to a destination task. Most methods build their own DataService, bind named
 * parameters on its Provider, run the SQL and map rows through GetTransitionFromDataRow; one
 * CheckExists overload and BulkInsert use a DataService the caller passes in. Deletion is a soft
 * delete that stamps DELETED_DATE, and every read filters on DELETED_DATE IS NULL. After a write,
 * Insert, Update and PostInsertProcessing recompute the loop-back flag through
 * TaskFlowService.IsLoopBack and adjust the source task's EndProcess flag for Initiating
 * transitions into Completion-rank tasks, which Delete reverses. Most failures are logged and
 * swallowed.
 */
using static Obvetro.Workflow.AppService.TaskFlow;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web;

namespace Obvetro.Workflow.AppService
{
    public class TransitionService : BaseService
    {

        /// <summary>
        /// The token is handed to the base class; _token, LogError, ParseGuid and FormatGuidString
        /// used below are inherited.
        /// </summary>
        public TransitionService(Token t)
            : base(t)
        {
        }

        /// <summary>
        /// Returns the live transitions that lead into the task whose GUID is filter, oldest first,
        /// each carrying its source task's name from the join with PROCESS_TASK. On an error it
        /// logs and returns the rows mapped before the failure, possibly none.
        /// </summary>
        public TransitionList List(string filter)
        {
            string sql = @"SELECT PROCESS_TASK_TRANSITION_GUID, TRANSITION_TYPE, SOURCE_TASK_GUID,LOOPBACK, 
                        SOURCE_PARENT_TASK_GUID, TASK_NAME SOURCE_TASK_NAME, SOURCE_TASK_STATE, DESTINATION_TASK_GUID
                        FROM PROCESS_TASK_TRANSITION JOIN PROCESS_TASK ON SOURCE_TASK_GUID = PROCESS_TASK_GUID
                        WHERE DESTINATION_TASK_GUID = @task_guid AND PROCESS_TASK_TRANSITION.DELETED_DATE IS NULL
                        ORDER BY PROCESS_TASK_TRANSITION.CREATED_DATE";


            TransitionList list = new TransitionList();
            DataService dServ = new DataService(_token);
            DataTable dt = new DataTable();

            dServ.Provider.AddParameter("@task_guid", DbType.Guid, filter);


            try
            {
                dt = dServ.Provider.DataTable(sql);
                foreach (DataRow dr in dt.Rows)
                {
                    Transition transition = GetTransitionFromDataRow(dr);
                    list.Add(transition);
                }
            }
            catch (Exception ex)
            {

                LogError(ex, sql);
            }
            return list;
        }


        /// <summary>
        /// Returns every live transition of a process: the join matches a PROCESS_TASK row by
        /// source task or by source parent task, so transitions whose source parent belongs to the
        /// process are included, and deleted tasks are excluded through PROCESS_TASK.DELETED_DATE.
        /// SOURCE_TASK_NAME comes from whichever task row matched.
        /// </summary>
        public TransitionList ListAllForProcess(string process_sid)
        {
            string sql = @"SELECT PROCESS_TASK_TRANSITION_GUID, TRANSITION_TYPE, SOURCE_TASK_GUID,LOOPBACK, 
                        SOURCE_PARENT_TASK_GUID, TASK_NAME SOURCE_TASK_NAME, SOURCE_TASK_STATE, DESTINATION_TASK_GUID
                        FROM PROCESS_TASK_TRANSITION JOIN PROCESS_TASK ON (SOURCE_TASK_GUID = PROCESS_TASK_GUID
                            OR SOURCE_PARENT_TASK_GUID = PROCESS_TASK_GUID)
                        WHERE PROCESS_GUID = @process_guid AND PROCESS_TASK.DELETED_DATE IS NULL AND PROCESS_TASK_TRANSITION.DELETED_DATE IS NULL
                        ORDER BY PROCESS_TASK_TRANSITION.CREATED_DATE";


            TransitionList list = new TransitionList();
            DataService dServ = new DataService(_token);
            DataTable dt = new DataTable();

            dServ.Provider.AddParameter("@process_guid", DbType.Guid, process_sid);


            try
            {
                dt = dServ.Provider.DataTable(sql);
                foreach (DataRow dr in dt.Rows)
                {
                    Transition transition = GetTransitionFromDataRow(dr);
                    list.Add(transition);
                }
            }
            catch (Exception ex)
            {

                LogError(ex, sql);
            }
            return list;
        }
        
        /// <summary>
        /// Returns the outgoing transitions of task_sid from VW_INSTANCE_TRANSITIONS, keeping those
        /// whose destination is in the source's own process or in one of process_sids. Rows come
        /// with LOOPBACK 0 before 1, then by creation date. Unlike the other readers, a failure is
        /// logged and then rethrown to the caller.
        /// </summary>
        public TransitionList ListBySourceTask(string task_sid, string process_sids)
        {
            TransitionList list = new TransitionList();
            DataService dServ = new DataService(_token);
            DataTable dt = new DataTable();
            string sql = null;
            // A comma marks a list; a single value takes the else branch and is bound as it
            // stands, without trimming or quote removal.
            if (process_sids.IndexOf(',') != -1)
            {
                List<string> processParams = new List<string>();
                string[] sids = process_sids.Split(',');
                for (int i = 0; i < sids.Length; i++)
                {
                    // Spaces are trimmed before single quotes, so "'A', 'B'" yields A and B;
                    // entries left empty are skipped.
                    string sid = sids[i].Trim().Trim('\'');
                    if (sid.Length == 0) continue;
                    // The name uses the entry's position in the split array, so a skipped entry
                    // leaves a gap: "A,,B" binds @process_guid0 and @process_guid2.
                    string paramName = "@process_guid" + i;
                    dServ.Provider.AddParameter(paramName, DbType.Guid, sid);
                    processParams.Add(paramName);
                }
                // With no usable entry the clause becomes IN (NULL), which matches no row, leaving
                // only same-process transitions.
                string inList = processParams.Count > 0 ? string.Join(", ", processParams) : "NULL";
                // Only parameter names are concatenated into the SQL text; the values themselves
                // stay bound parameters.
                sql = @"SELECT PROCESS_TASK_TRANSITION_GUID, TRANSITION_TYPE, SOURCE_TASK_GUID, SOURCE_PARENT_TASK_GUID, DESTINATION_TASK_NAME, SOURCE_TASK_STATE, DESTINATION_TASK_GUID,LOOPBACK, TASK_TYPE_GUID
                            FROM VW_INSTANCE_TRANSITIONS
                            WHERE SOURCE_TASK_GUID = @task_guid AND ((SOURCE_PROCESS_GUID = DESTINATION_PROCESS_GUID) OR DESTINATION_PROCESS_GUID IN (" + inList + @")) AND DELETED_DATE IS NULL
                            ORDER BY LOOPBACK,CREATED_DATE";
            }
            else
            {
                sql = @"SELECT PROCESS_TASK_TRANSITION_GUID, TRANSITION_TYPE, SOURCE_TASK_GUID, SOURCE_PARENT_TASK_GUID, DESTINATION_TASK_NAME, SOURCE_TASK_STATE, DESTINATION_TASK_GUID,LOOPBACK, TASK_TYPE_GUID
                            FROM VW_INSTANCE_TRANSITIONS
                            WHERE SOURCE_TASK_GUID = @task_guid AND ((SOURCE_PROCESS_GUID = DESTINATION_PROCESS_GUID) OR DESTINATION_PROCESS_GUID = @process_guid) AND DELETED_DATE IS NULL
                            ORDER BY LOOPBACK,CREATED_DATE";
                dServ.Provider.AddParameter("@process_guid", DbType.Guid, process_sids);
            }

            dServ.Provider.AddParameter("@task_guid", DbType.Guid, task_sid);

            try
            {
                dt = dServ.Provider.DataTable(sql);
                foreach (DataRow dr in dt.Rows)
                {
                    Transition transition = GetTransitionFromDataRow(dr);
                    list.Add(transition);
                }


            }
            catch (Exception ex)
            {
                LogError(ex, sql);
                throw ex;
            }

            return list;
        }

        /// <summary>
        /// Looks up one live transition by its own GUID and returns null when no row matches. If
        /// the query throws, the error is logged and the empty Transition created at the start is
        /// returned instead of null.
        /// </summary>
        public Transition Select(string filter)
        {
            string sql = @"SELECT PROCESS_TASK_TRANSITION_GUID, TRANSITION_TYPE, SOURCE_TASK_GUID, SOURCE_PARENT_TASK_GUID, SOURCE_TASK_STATE, DESTINATION_TASK_GUID, LOOPBACK
                         FROM PROCESS_TASK_TRANSITION 
                         WHERE PROCESS_TASK_TRANSITION_GUID = @transition_guid AND PROCESS_TASK_TRANSITION.DELETED_DATE IS NULL";

            Transition transition = new Transition();
            DataService dServ = new DataService(_token);
            DataTable dt = new DataTable();

            dServ.Provider.AddParameter("@transition_guid", DbType.Guid, filter);

            try
            {
                dt = dServ.Provider.DataTable(sql);

                if (dt.Rows.Count == 0)
                {
                    transition = null;
                }
                else
                {
                    transition = GetTransitionFromDataRow(dt.Rows[0]);
                }

            }
            catch (Exception ex)
            {

                LogError(ex, sql);
            }


            return transition;
        }

        /// <summary>
        /// Finds the live transition from source_task_sid to dest_task_sid for a source state that
        /// defaults to Completed. The state is matched by its enum name, the form Insert and Update
        /// store. Returns null on no match and, as in the single-GUID Select, an empty Transition
        /// if the query fails.
        /// </summary>
        public Transition Select(string source_task_sid, string dest_task_sid, TaskState source_state = TaskState.Completed)
        {
            string sql = @"SELECT PROCESS_TASK_TRANSITION_GUID, TRANSITION_TYPE, SOURCE_TASK_GUID, SOURCE_PARENT_TASK_GUID, SOURCE_TASK_STATE, DESTINATION_TASK_GUID, LOOPBACK
                         FROM PROCESS_TASK_TRANSITION 
                         WHERE SOURCE_TASK_GUID = @source_guid AND DESTINATION_TASK_GUID = @destination_guid AND SOURCE_TASK_STATE = @source_state AND PROCESS_TASK_TRANSITION.DELETED_DATE IS NULL";
            Transition transition = new Transition();
            DataService dServ = new DataService(_token);
            DataTable dt = new DataTable();

            dServ.Provider.AddParameter("@source_guid", DbType.Guid, source_task_sid);
            dServ.Provider.AddParameter("@destination_guid", DbType.Guid, dest_task_sid);
            dServ.Provider.AddParameter("@source_state", DbType.String, source_state.ToString());


            try
            {
                dt = dServ.Provider.DataTable(sql);
                if (dt.Rows.Count == 0)
                {
                    transition = null;
                }
                else
                {
                    transition = GetTransitionFromDataRow(dt.Rows[0]);
                }

            }
            catch (Exception ex)
            {

                LogError(ex, sql);
            }


            return transition;
        }

        /// <summary>
        /// Soft-deletes a transition by stamping DELETED_DATE in UTC and DELETED_BY, returning what
        /// ExecuteNonQuery returns, or null if it fails. For an Initiating transition into a
        /// Completion-rank task it then clears EndProcess on the source task, reversing what Insert
        /// sets.
        /// </summary>
        public object Delete(string sid)
        {
            string sql = "UPDATE PROCESS_TASK_TRANSITION SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by  WHERE PROCESS_TASK_TRANSITION_GUID = @transition_guid";

            // Read before the update because Select skips rows whose DELETED_DATE is set; after
            // the soft delete the transition could no longer be found.
            Transition t = Select(sid);

            DataService dServ = new DataService(_token);
            DataTable dt = new DataTable();

            dServ.Provider.AddParameter("@transition_guid", DbType.Guid, sid);
            dServ.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
            dServ.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);

            object result = null;
            try
            {
                result = dServ.Provider.ExecuteNonQuery(sql);

                Task.TaskService taskS = new Task.TaskService(_token);

                // Failures in this follow-up are swallowed, so the completed soft delete is still
                // reported through result.
                if (t.Type == TransitionType.Initiating)
                    try
                    {
                        // The task service's Select is indexed at [0], taking the first task it
                        // returns for the id.
                        if (taskS.Select(t.DestinationTaskID)[0].TaskQueueRank == TaskQueueRank.Completion)
                        {
                            Task task = taskS.Select(t.SourceTaskID)[0];
                            if (task.EndProcess)
                            {
                                task.EndProcess = false;
                                taskS.Update(task);
                            }
                        }
                    }
                    catch { }
            }
            catch (Exception ex)
            {

                LogError(ex, sql);
            }
            return result;
        }

        /// <summary>
        /// Returns the GUID of a live transition that either has the same source, source state and
        /// destination as t or carries t's own SID, so it catches both a duplicate link and a
        /// re-save of the same record. Returns null when nothing matches, when ParseGuid yields an
        /// empty string, or when the query fails.
        /// </summary>
        public string CheckExists(Transition t)
        {
            string result = null;
            string sql = @"SELECT PROCESS_TASK_TRANSITION_GUID
                            FROM PROCESS_TASK_TRANSITION
                            WHERE ((SOURCE_TASK_GUID = @s_guid AND SOURCE_TASK_STATE = @source_state AND DESTINATION_TASK_GUID = @dest_guid) OR PROCESS_TASK_TRANSITION_GUID = @trans_guid)  AND PROCESS_TASK_TRANSITION.DELETED_DATE IS NULL";
            Transition transition = new Transition();
            DataService dServ = new DataService(_token);
            DataTable dt = new DataTable();

            dServ.Provider.AddParameter("@dest_guid", DbType.Guid, t.DestinationTaskID);
            dServ.Provider.AddParameter("@s_guid", DbType.Guid, t.SourceTaskID);
            dServ.Provider.AddParameter("@source_state", DbType.String, t.SourceState.ToString());
            dServ.Provider.AddParameter("@trans_guid", DbType.Guid, t.SID);

            try
            {
                dt = dServ.Provider.DataTable(sql);

                if (dt.Rows.Count > 0)
                {
                    result = ParseGuid(dt.Rows[0][0]);
                    // ParseGuid's empty result becomes null so callers need only a null check.
                    result = result == "" ? null : result;
                }
            }
            catch (Exception ex)
            {

                LogError(ex, sql);
            }
            return result;
        }

        /// <summary>
        /// Same check as the overload above, but run on a DataService the caller owns and may use
        /// for further statements.
        /// </summary>
        public string CheckExists(Transition t, DataService dServ)
        {
            string result = null;
            string sql = @"SELECT PROCESS_TASK_TRANSITION_GUID
                            FROM PROCESS_TASK_TRANSITION
                            WHERE ((SOURCE_TASK_GUID = @s_guid AND SOURCE_TASK_STATE = @source_state AND DESTINATION_TASK_GUID = @dest_guid) OR PROCESS_TASK_TRANSITION_GUID = @trans_guid)  AND PROCESS_TASK_TRANSITION.DELETED_DATE IS NULL";
            Transition transition = new Transition();
            DataTable dt = new DataTable();

            dServ.Provider.AddParameter("@dest_guid", DbType.Guid, t.DestinationTaskID);
            dServ.Provider.AddParameter("@s_guid", DbType.Guid, t.SourceTaskID);
            dServ.Provider.AddParameter("@source_state", DbType.String, t.SourceState.ToString());
            dServ.Provider.AddParameter("@trans_guid", DbType.Guid, t.SID);

            try
            {
                dt = dServ.Provider.DataTable(sql, false);
                // Clearing here lets the next statement on the caller's provider start without
                // these four parameters.
                dServ.Provider.ClearParameters();
                if (dt.Rows.Count > 0)
                {
                    result = ParseGuid(dt.Rows[0][0]);
                    result = result == "" ? null : result;
                }
            }
            catch (Exception ex)
            {

                LogError(ex, sql);
            }
            return result;
        }

        /// <summary>
        /// Writes a new transition row and returns the same object; nothing is written when
        /// DestinationTaskID is null or empty. After the insert it recomputes the loop-back flag
        /// and, for an Initiating transition from a Completed source into a Completion-rank task,
        /// sets EndProcess on the source task. Errors are logged and the transition is returned
        /// either way.
        /// </summary>
        public Transition Insert(Transition transition)
        {
            if (!string.IsNullOrEmpty(transition.DestinationTaskID))
            {
                DataService dServ = new DataService(_token);
                string sql = @"INSERT INTO PROCESS_TASK_TRANSITION
                        (PROCESS_TASK_TRANSITION_GUID, SOURCE_TASK_GUID, SOURCE_PARENT_TASK_GUID, LOOPBACK,
                        DESTINATION_TASK_GUID, TRANSITION_TYPE, SOURCE_TASK_STATE, CREATED_DATE, CREATED_BY)
                        VALUES
                        (@transition_guid,@source_task_guid, @source_parent_task_guid,@loopback, @destination_task_guid,@ttype,
                        @source_state,
                        @created_date,@created_by)";

                dServ.Provider.AddParameter("@transition_guid", DbType.Guid, transition.SID);
                dServ.Provider.AddParameter("@source_task_guid", DbType.Guid, transition.SourceTaskID);
                dServ.Provider.AddParameter("@source_parent_task_guid", DbType.Guid, transition.SourceParentTaskID);
                // LoopBack is stored as an integer, true as 1 and false as 0, which
                // GetTransitionFromDataRow reads back with int.Parse.
                dServ.Provider.AddParameter("@loopback", DbType.Int32, Convert.ToInt32(transition.LoopBack));
                dServ.Provider.AddParameter("@destination_task_guid", DbType.Guid, transition.DestinationTaskID);
                // Type and SourceState are stored as enum names, which GetTransitionFromDataRow
                // turns back with Enum.Parse.
                dServ.Provider.AddParameter("@ttype", DbType.String, transition.Type.ToString());
                dServ.Provider.AddParameter("@source_state", DbType.String, transition.SourceState.ToString());
                dServ.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                dServ.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);

                try
                {
                    dServ.Provider.ExecuteNonQuery(sql);

                    Obvetro.Workflow.AppService.Task.TaskService taskS = new Task.TaskService(_token);
                    // The process comes from the destination task; this runs after the insert, so
                    // the new row is already in the table when IsLoopBack receives its SID.
                    string processSid = taskS.Select(transition.DestinationTaskID)[0].ProcessID;
                    bool isLoopBack = new TaskFlowService(_token).IsLoopBack(transition.SourceTaskID, transition.DestinationTaskID, transition.SID, processSid);
                    // Only a changed flag costs a second write through UpdateLoopBack, which
                    // touches LOOPBACK alone and so does not start this recompute again.
                    if (isLoopBack != transition.LoopBack)
                    {
                        transition.LoopBack = isLoopBack;
                        UpdateLoopBack(transition);
                    }

                    // Failures in this follow-up are swallowed; the inserted row stays in place.
                    if (transition.Type == TransitionType.Initiating)
                        try
                        {
                            if (taskS.Select(transition.DestinationTaskID)[0].TaskQueueRank == TaskQueueRank.Completion)
                            {
                                if (transition.SourceState == TaskState.Completed)
                                {
                                    Obvetro.Workflow.AppService.Task task = taskS.Select(transition.SourceTaskID)[0];
                                    if (task.EndProcess == false)
                                    {
                                        task.EndProcess = true;
                                        taskS.Update(task);
                                    }
                                }
                            }
                        }
                        catch { }

                }
                catch (Exception ex)
                {

                    LogError(ex, sql);
                }
            }

            return transition;
        }

        /// <summary>
        /// Appends one VALUES tuple with a trailing comma; the caller must remove the last comma
        /// and add the INSERT prefix. GUIDs are written for the given provider (FormatGuidString).
        /// </summary>
        public void BulkInsertBuilder(Transition transition, System.Text.StringBuilder sb, string provider)
        {
            // Transitions without a destination add nothing, matching the guard in Insert.
            if (!string.IsNullOrEmpty(transition.DestinationTaskID))
            {
                // Placeholders follow Insert's column order: transition, source, source parent,
                // loopback, destination, type, state, created date, created by. Slots 0 to 4 and 8
                // are unquoted, so FormatGuidString's output or NULL must be a complete SQL
                // literal, while slots 5 to 7 are wrapped in single quotes.
                string insert = "({0}, {1}, {2}, {3}, {4}, '{5}', '{6}', '{7}', {8}),";
                // Each GUID passes through EscapeSqlLiteral before FormatGuidString, and a missing
                // source parent is written as the bare keyword NULL. The date uses the "s" pattern
                // yyyy-MM-ddTHH:mm:ss taken from UtcNow.
                sb.AppendFormat(insert,
                FormatGuidString(EscapeSqlLiteral(transition.SID), provider),
                FormatGuidString(EscapeSqlLiteral(transition.SourceTaskID), provider),
                string.IsNullOrEmpty(transition.SourceParentTaskID) ? "NULL" : FormatGuidString(EscapeSqlLiteral(transition.SourceParentTaskID), provider),
                Convert.ToInt32(transition.LoopBack),
                FormatGuidString(EscapeSqlLiteral(transition.DestinationTaskID), provider),
                transition.Type.ToString(),
                transition.SourceState.ToString(),
                DateTime.UtcNow.ToString("s"),
                FormatGuidString(_token.UserID, provider));
            }
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal, e.g. a'b
        /// becomes a''b; null stays null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Runs a statement assembled from BulkInsertBuilder output on the caller's DataService.
        /// Failures are logged and swallowed, so the caller gets no signal from this method about
        /// whether rows were written. PostInsertProcessing does the per-row follow-up that Insert
        /// does inline.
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

        /// <summary>
        /// Applies Insert's follow-up steps to transitions already written in bulk: the loop-back
        /// recompute and, for Initiating transitions from a Completed source into a Completion-rank
        /// task, setting EndProcess on the source task. Entries without a destination are skipped,
        /// matching BulkInsertBuilder.
        /// </summary>
        public void PostInsertProcessing(List<Transition> transitions)
        {
            Task.TaskService taskS = new Task.TaskService(_token);

            foreach (Transition transition in transitions)
            {
                if (!string.IsNullOrEmpty(transition.DestinationTaskID))
                {
                    // Each transition has its own try, so a failing entry is logged without its
                    // SQL and the rest are still processed.
                    try
                    {
                        string processSid = taskS.Select(transition.DestinationTaskID)[0].ProcessID;
                        bool isLoopBack = new TaskFlowService(_token).IsLoopBack(transition.SourceTaskID, transition.DestinationTaskID, transition.SID, processSid);
                        if (isLoopBack != transition.LoopBack)
                        {
                            transition.LoopBack = isLoopBack;
                            UpdateLoopBack(transition);
                        }

                        if (transition.Type == TransitionType.Initiating)
                            try
                            {
                                if (taskS.Select(transition.DestinationTaskID)[0].TaskQueueRank == TaskQueueRank.Completion)
                                {
                                    if (transition.SourceState == TaskState.Completed)
                                    {
                                        Obvetro.Workflow.AppService.Task task = taskS.Select(transition.SourceTaskID)[0];
                                        if (task.EndProcess == false)
                                        {
                                            task.EndProcess = true;
                                            taskS.Update(task);
                                        }
                                    }
                                }
                            }
                            catch { }
                    }
                    catch (Exception ex)
                    {
                        this.LogError(ex);
                    }
                }
            }

        }

        /// <summary>
        /// Updates each transition in order and returns the last Update's result, which is that
        /// Transition; an empty list returns the boxed 0 set at the start.
        /// </summary>
        public object UpdateList(TransitionList transitions)
        {
            object result = 0;
            foreach (Transition transition in transitions)
            {
                result = Update(transition);
            }

            return result;
        }

        /// <summary>
        /// Update transition record.
        /// </summary>
        public Transition Update(Transition transition)
        {
            // Overwrites every editable column of the row matched by SID and stamps MODIFIED_DATE
            // in UTC and MODIFIED_BY; CREATED_* and DELETED_* columns are not touched. The
            // follow-up mirrors Insert, except that the EndProcess branch does not look at
            // SourceState.
            DataService dServ = new DataService(_token);
            string sql = @"UPDATE PROCESS_TASK_TRANSITION 
                           SET SOURCE_TASK_GUID = @source_task_guid,
                            SOURCE_PARENT_TASK_GUID = @source_parent_task_guid,
                            DESTINATION_TASK_GUID = @destination_task_guid,
                           SOURCE_TASK_STATE = @source_state, 
                           TRANSITION_TYPE = @type, 
                            LOOPBACK = @loopback,
                           MODIFIED_DATE = @modified_date, 
                           MODIFIED_BY = @modified_by
                            WHERE PROCESS_TASK_TRANSITION_GUID = @transition_guid";

            dServ.Provider.AddParameter("@transition_guid", DbType.Guid, transition.SID);
            dServ.Provider.AddParameter("@source_task_guid", DbType.Guid, transition.SourceTaskID);
            dServ.Provider.AddParameter("@source_parent_task_guid", DbType.Guid, transition.SourceParentTaskID);
            dServ.Provider.AddParameter("@destination_task_guid", DbType.Guid, transition.DestinationTaskID);
            dServ.Provider.AddParameter("@source_state", DbType.String, transition.SourceState.ToString());
            dServ.Provider.AddParameter("@type", DbType.String, transition.Type.ToString());
            dServ.Provider.AddParameter("@loopback", DbType.Int32, Convert.ToInt32(transition.LoopBack));
            dServ.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
            dServ.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);

            try
            {
                dServ.Provider.ExecuteNonQuery(sql);

                Task.TaskService taskS = new Task.TaskService(_token);
                // Recomputed after the write, so a changed source or destination is reflected in
                // the stored LOOPBACK.
                string processSid = taskS.Select(transition.DestinationTaskID)[0].ProcessID;
                bool isLoopBack = new TaskFlowService(_token).IsLoopBack(transition.SourceTaskID, transition.DestinationTaskID, transition.SID, processSid);
                if (isLoopBack != transition.LoopBack)
                {
                    transition.LoopBack = isLoopBack;
                    UpdateLoopBack(transition);
                }

                if (transition.Type == TransitionType.Initiating)
                    try
                    {
                        if (taskS.Select(transition.DestinationTaskID)[0].TaskQueueRank == TaskQueueRank.Completion)
                        {
                            Task task = taskS.Select(transition.SourceTaskID)[0];
                            if (task.EndProcess == false)
                            {
                                task.EndProcess = true;
                                taskS.Update(task);
                            }
                        }
                    }
                    catch { }
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
                var e = ex.Message;
            }
            return transition;

        }

        /// <summary>
        /// Writes only the LOOPBACK column of the row with the transition's SID, leaving
        /// MODIFIED_DATE and MODIFIED_BY as they were. Insert, Update and PostInsertProcessing call
        /// it only when the recomputed flag differs from the stored one. Errors are logged and the
        /// transition is returned as passed in.
        /// </summary>
        public Transition UpdateLoopBack(Transition transition)
        {
            DataService dServ = new DataService(_token);
            string sql = @"UPDATE PROCESS_TASK_TRANSITION 
                           SET LOOPBACK = @loopback
                           WHERE PROCESS_TASK_TRANSITION_GUID = @transition_guid";

            dServ.Provider.AddParameter("@transition_guid", DbType.Guid, transition.SID);
            dServ.Provider.AddParameter("@loopback", DbType.Int32, Convert.ToInt32(transition.LoopBack));

            try
            {
                dServ.Provider.ExecuteNonQuery(sql);
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
                var e = ex.Message;
            }
            return transition;
        }

        /// <summary>
        /// Maps one result row to a Transition. SOURCE_TASK_NAME and TASK_TYPE_GUID are read only
        /// when the query selected them: List and ListAllForProcess supply the name,
        /// ListBySourceTask the task type, and both Select overloads neither, so those properties
        /// stay null there. LOOPBACK must be integer text, e.g. "1" gives true and "0" false; a
        /// non-integer value or an enum name that is not a member throws, which ends the caller's
        /// row loop and is handled by the caller's catch.
        /// </summary>
        private Transition GetTransitionFromDataRow(DataRow r)
        {
            return new Transition
            {
                SID = ParseGuid(r["PROCESS_TASK_TRANSITION_GUID"]),
                SourceTaskID = ParseGuid(r["SOURCE_TASK_GUID"]),
                SourceParentTaskID = ParseGuid(r["SOURCE_PARENT_TASK_GUID"]),
                SourceState = (TaskState)Enum.Parse(typeof(TaskState), r["SOURCE_TASK_STATE"].ToString()),
                Type = (TransitionType)Enum.Parse(typeof(TransitionType), r["TRANSITION_TYPE"].ToString()),
                DestinationTaskID = ParseGuid(r["DESTINATION_TASK_GUID"]),
                SourceTaskName = r.Table.Columns.Contains("SOURCE_TASK_NAME") ? r["SOURCE_TASK_NAME"].ToString() : null,
                LoopBack = Convert.ToBoolean((int.Parse(r["LOOPBACK"].ToString()))),
                DestinationTaskTypeSID = r.Table.Columns.Contains("TASK_TYPE_GUID") ? ParseGuid(r["TASK_TYPE_GUID"]) : null
            };
        }

    }
}
