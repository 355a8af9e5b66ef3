using Obvetro.Workflow.AppService.Licensing;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Linq;

namespace Obvetro.Workflow.AppService
{

    /// <summary>
    /// TaskFlow represents a task to task link
    /// </summary>
    public class TaskFlowService : BaseService
    {

        /// <summary>
        /// If the token is missing or invalid, the object will not be created and an 
        /// exception is thrown.
        /// </summary>
        /// <param name="t">A valid database token.</param>
        public TaskFlowService(Token t) : base(t)
        {

        }

        /// <summary>
        /// Deletes every .png directly under the scratchimages folder beside the application base
        /// directory. Only the top level is searched, so subfolders are left alone. A missing
        /// folder makes GetFiles throw, since nothing here creates it.
        /// </summary>
        public void ClearImages()
        {
            DirectoryInfo di = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scratchimages"));
            foreach (FileInfo file in di.GetFiles("*.png"))
            {
                file.Delete();
            }
        }

        /// <summary>
        /// Returns only the links whose transition type is Initiating. A row with a null
        /// TRANSITION_TYPE counts as Initiating, so it is kept. Query errors are logged and
        /// swallowed, so a failure looks the same as an empty process.
        /// </summary>
        public List<TaskFlow> GetTaskFlow(string process_id)
        {
            
            string sql = @"SELECT PROCESS_TASK_GUID, PROCESS_TASK_ID,  TASK_NAME, TRANSITION_TYPE, TASK_QUEUE_RANK, SOURCE_TASK_STATE, SOURCE_TASK_GUID, SOURCE_PARENT_TASK_GUID, TASK_TYPE_GUID, IMAGE, SHAPE, PROCESS_TASK_TRANSITION_GUID,LOOPBACK,LOOPBACK_EVAL
                            FROM VW_TASK_FLOW 
                           WHERE PROCESS_GUID = @process_guid";

            List<TaskFlow> tasktransitionlist = new List<TaskFlow>();

            DataService dataservice = new DataService(_token);
            DataTable table = new DataTable();
            // The process id is run through ParseGuid before binding, unlike IsLoopBack, which
            // binds the raw string.
            dataservice.Provider.AddParameter("@process_guid", DbType.Guid, ParseGuid(process_id));
            try
            {
                foreach (DataRow row in dataservice.Provider.DataTable(sql).Rows)
                {
                    TaskFlow task_trans = GetTaskFlowFromDataRow(row);
                    if (task_trans.TransitionType == TransitionType.Initiating)
                    {
                        tasktransitionlist.Add(task_trans);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }
            return tasktransitionlist;
        }

        /// <summary>
        /// Returns the stored layout XML for the process, or null when no ProcessFlow row exists.
        /// SaveFlowLayout depends on that null to choose between insert and update.
        /// </summary>
        public string GetFlowLayout(string process_sid)
        {
            string result = null;
            QueryGenerator generator = new QueryGenerator(_token, true);
            List<Filter> filters = new List<Filter>();
            filters.Add(new Filter { Field = "ProcessSID", Data = new FilterData { Comparison = "eq", Value = process_sid } });
            generator.UseObjectAliases = true;
            generator.CreateSelectStatement("ProcessFlow", filters, new string[] { "SID", "FlowLayout" });
            DataTable flowtable = generator.ExecuteQuery(QueryReturnType.DataTable) as DataTable;
            if (flowtable.Rows.Count > 0)
            {
                // When several rows match, only the first is used.
                result = flowtable.Rows[0]["FlowLayout"].ToString();
            }
            return result;
        }

        /// <summary>
        /// Returns null when no layout is stored; otherwise the stored XML is deserialized into an
        /// mxGraphModel.
        /// </summary>
        public mxGraphModel GetGraphModel(string process_sid)
        {
            object result = null;
            string xmlContent = GetFlowLayout(process_sid);
            if (xmlContent != null)
            {
                return (mxGraphModel)Deserialize(xmlContent, typeof(mxGraphModel), null);

            }
            return (mxGraphModel) result;

        }

        /// <summary>
        /// Upsert keyed on ProcessSID. An existing layout is detected by reading it first, so two
        /// concurrent first saves can both take the insert path. Version is written as 1 on both
        /// insert and update. The input XML is returned unchanged whatever the row count.
        /// </summary>
        public string SaveFlowLayout(string process_sid, string flowXml)
        {
            QueryGenerator generator = new QueryGenerator(_token, true);
            var flowlayout = GetFlowLayout(process_sid);
            if (flowlayout == null)
            {
                generator.CreateInsertStatement("ProcessFlow", new object[] { "SID", NewSeqGuid(), "ProcessSID", process_sid, "FlowLayout", flowXml, "Version", 1 });
            }
            else
            {
                generator.CreateUpdateStatement("ProcessFlow", "ProcessSID", process_sid, new object[] { "FlowLayout", flowXml, "Version", 1 });
            }

            int count = (int)(generator.ExecuteQuery(QueryReturnType.NonQuery));
            return flowXml;

        }


        /// <summary>
        /// Used to generate objects for use in this class. Not generally intended for external use.
        /// </summary>
        private TaskFlow GetTaskFlowFromDataRow(DataRow r)
        {
            // Each optional field falls back to a default when its column is absent. This lets the
            // same mapper serve both the full VW_TASK_FLOW query and the three-column query in
            // IsLoopBack.
            TaskFlow tf = new TaskFlow();
            tf.SID = ParseGuid(r["PROCESS_TASK_GUID"]);
            tf.Name = r.Table.Columns.Contains("TASK_NAME") ? r["TASK_NAME"].ToString() : null;
            if (r.Table.Columns.Contains("TRANSITION_TYPE"))
            {
                tf.TransitionType = r["TRANSITION_TYPE"] == DBNull.Value ? TransitionType.Initiating : (TransitionType)Enum.Parse(typeof(TransitionType), r["TRANSITION_TYPE"].ToString());
            }
            else
            {
                tf.TransitionType = TransitionType.Initiating;
            }
            if (r.Table.Columns.Contains("SOURCE_TASK_STATE"))
            {
                // A missing column defaults the state to Initialized, but a null value in a
                // present column defaults it to Started.
                tf.State = r["SOURCE_TASK_STATE"] == DBNull.Value ? TaskState.Started : (TaskState)Enum.Parse(typeof(TaskState), r["SOURCE_TASK_STATE"].ToString());
            }
            else
            {
                tf.State = TaskState.Initialized;
            }
            if (r.Table.Columns.Contains("SOURCE_PARENT_TASK_GUID"))
            {
                // The parent task id takes precedence over the direct source task. Loop detection
                // follows links by this SourceTaskID, so it works at the parent level whenever a
                // parent is set.
                tf.SourceTaskID = r["SOURCE_PARENT_TASK_GUID"] != DBNull.Value ? ParseGuid(r["SOURCE_PARENT_TASK_GUID"]) : ParseGuid(r["SOURCE_TASK_GUID"]);
            }
            else
            {
                tf.SourceTaskID = null;
            }
            // Unlike the neighbouring fields, a null TASK_QUEUE_RANK is not handled. Its empty
            // string makes Enum.Parse throw.
            tf.QueueRank = r.Table.Columns.Contains("TASK_QUEUE_RANK") ? (TaskQueueRank)Enum.Parse(typeof(TaskQueueRank), r["TASK_QUEUE_RANK"].ToString()) : TaskQueueRank.UserRanked;
            tf.Shape = r.Table.Columns.Contains("SHAPE") ? r["SHAPE"].ToString() : null;
            tf.Image = r.Table.Columns.Contains("IMAGE") ? r["IMAGE"].ToString() : null;
            tf.TaskTypeSID = r.Table.Columns.Contains("TASK_TYPE_GUID") ? ParseGuid(r["TASK_TYPE_GUID"]) : null;
            tf.TransitionID = r.Table.Columns.Contains("PROCESS_TASK_TRANSITION_GUID") ? ParseGuid(r["PROCESS_TASK_TRANSITION_GUID"]) : null;
            // The LOOPBACK read is guarded on the PROCESS_TASK_TRANSITION_GUID column, not on
            // LOOPBACK itself. The value is stored as an integer flag: 0 means false and any other
            // integer means true.
            if (r.Table.Columns.Contains("PROCESS_TASK_TRANSITION_GUID"))
            {
                tf.LoopBack = r["LOOPBACK"] != DBNull.Value && Convert.ToBoolean(int.Parse(r["LOOPBACK"].ToString()));
            }
            else
            {
                tf.LoopBack = false;
            }
            tf._statevalbm = r.Table.Columns.Contains("LOOPBACK_EVAL") ? int.Parse(r["LOOPBACK_EVAL"].ToString()) : 0;
            return tf;
        }
        /// <summary>
        /// Reports whether t's SID appears in any level from t.Level up to the last level of
        /// treeList.
        /// </summary>
        private bool AnyHigher(TaskFlow t, List<List<TaskFlow>> treeList)
        {
            bool exists = false;
            for (int l = t.Level; l < treeList.Count; l++)
            {
                exists = treeList[l].Exists(f => { return f.SID == t.SID; });
                if (exists)
                    break;
            }
            return exists;
        }

        /// <summary>
        /// Reports whether the proposed link from start_task to dest_task would close a cycle. It
        /// does this by searching forward from dest_task's outgoing links for a path that reaches
        /// start_task.
        /// </summary>
        public bool IsLoopBack(string start_task_sid, string dest_task_sid, string transition_sid, string process_sid)
        {
            //Find the transitions going out from dest_task and check whether any path leads back to the start.

            string sql = @"SELECT pt.PROCESS_TASK_GUID, ptt.SOURCE_TASK_GUID, ptt.SOURCE_PARENT_TASK_GUID
                  FROM PROCESS_TASK pt
                  LEFT JOIN PROCESS_TASK_TRANSITION ptt ON pt.PROCESS_TASK_GUID = ptt.DESTINATION_TASK_GUID
                  WHERE pt.PROCESS_GUID = @process_guid
                  AND ptt.PROCESS_TASK_TRANSITION_GUID != @transition_sid
                  AND ptt.DELETED_DATE IS NULL AND pt.DELETED_DATE IS NULL";
            List<TaskFlow> tasktransitionlist = new List<TaskFlow>();

            DataService dataservice = new DataService(_token);
            DataTable table = new DataTable();
            dataservice.Provider.AddParameter("@process_guid", DbType.Guid, process_sid);
            dataservice.Provider.AddParameter("@transition_sid", DbType.Guid, transition_sid);
            try
            {
                foreach (DataRow row in dataservice.Provider.DataTable(sql).Rows)
                {
                    TaskFlow task_trans = GetTaskFlowFromDataRow(row);
                    tasktransitionlist.Add(task_trans); //add all regardless of initiating or receiving type as this isn't based on data in a from/to source and destination anymore
                }
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }
            // First ring: links whose resolved source (parent, else task) is dest_task. If the
            // query failed, the list is empty and the result is false.
            List<TaskFlow> firstdestinations = tasktransitionlist.FindAll(f => { return f.SourceTaskID == dest_task_sid; });
            //we have found our first ring of destinations -- from the dest_task
            //we need to check all rings of destinations to see if any reach the start

            HashSet<string> checkedDestinations = new HashSet<string>();
            return CheckDestinations(tasktransitionlist, firstdestinations, start_task_sid, checkedDestinations);

        }

        /// <summary>
        /// Recursively check the transitions for any destination in the chosen path to the final destination
        /// </summary>
        /// <param name="allitems">the list of all tasks and trnasitions stored in a list</param>
        /// <param name="destinations">the current ring of destinations to check (generated from all items)</param>
        /// <param name="dest_sid">the sid we are looking for to create a loopback, shouldn't be the forward task but should be something before it</param>
        /// <param name="checkedDestinations">a hashset of checked items to make sure we aren't checking the same paths over and over</param>
        /// <returns></returns>
        private bool CheckDestinations(List<TaskFlow> allitems, List<TaskFlow> destinations, string dest_sid, HashSet<string> checkedDestinations)
        {
            bool complete = false;
            foreach (TaskFlow dest in destinations)
            {
                if (dest.SID.Equals(dest_sid, StringComparison.InvariantCultureIgnoreCase))
                {
                    //we found the start from the destination
                    complete = true;
                }
                else
                {
                    //A loopback was encountered, stop checking this split part of the recursion as when this path is explored and
                    //eventually reaches this loopback, that will be when it should show as a loopback
                    //E.g. (A to B), (B to C), (c to D), (C to B) - start at (A to B), go to (B to C), go to (C to D) and stop here
                    //go to (C to B) if that goes past the forward-most part of the first path, see this as a loopback, if not
                    //it is a different path to be taken into consideration somwhere else. 
                    if (!dest.LoopBack)
                    {
                        // The second clause tests dest rather than f, so it is the same for every
                        // candidate. It drops all expansion from a task whose resolved source is
                        // itself.
                        List<TaskFlow> newDestinations = allitems.FindAll(f => { return f.SourceTaskID.Equals(dest.SID, StringComparison.InvariantCultureIgnoreCase) && !dest.SID.Equals(dest.SourceTaskID, StringComparison.InvariantCultureIgnoreCase); });
                        // The key is the task SID plus the source ids of its outgoing links. For
                        // example, task B with two outgoing links gives "B_B,B,". The same task
                        // reached by another route produces the same key, so it is expanded only
                        // once.
                        StringBuilder sb = new StringBuilder(dest.SID + "_");
                        foreach (TaskFlow newdest in newDestinations)
                        {
                            sb.Append(newdest.SourceTaskID).Append(",");
                        }
                        string chk = sb.ToString();
                        if (!checkedDestinations.Contains(chk))
                        {
                            checkedDestinations.Add(chk);
                            // A false result from a deeper branch is assigned here, but the loop
                            // continues with the remaining siblings.
                            complete = CheckDestinations(allitems, newDestinations, dest_sid, checkedDestinations);
                        }
                    }
                }
                if (complete)
                {
                    break;
                }
            }
            return complete;
        }
    }
}
