using Obvetro.Common;
using static Obvetro.Common.Constants;
using Obvetro.DataService;
using Obvetro.ObjConversionService;
using Obvetro.Workflow.IPlugIn.ITask;
using ICSharpCode.SharpZipLib.Zip;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Services;


namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Obvetro Workflow Service
    /// </summary>
    /// <remarks>
    /// For fields SID and ID, we should always attempt parse the empty string before
    /// assigning a value to it
    /// </remarks>
    public partial class Instance : BaseObject
    {

        #region Service

        /// <summary>
        /// Instance Web Service
        /// </summary>
        public partial class InstanceService : BaseService
        {
            /// <summary>
            /// Selects an Instance object by the Instance ID
            /// </summary>
            /// <remarks>
            /// Reads the value from the View VW_INSTANCE of an Instance object from the database.
            /// A new Instance object is filled with the values.
            /// The Instance Object also contains the Process and the Contacts
            /// which created the request or are the client of the request.
            /// </remarks>
            /// <param name="instance_id">An Integer value which is the Instance ID of the Instance object that is to be returned.</param>
            /// <returns>An Instance object with the Instance ID as specified by the int parameter param.</returns>
            /// <see>Instance</see>
            public Instance SelectByRequestID(long instance_id)
            {
                // Returns an empty Instance, not null, when no row matches: the indexer on Rows[0]
                // throws, the catch only logs, and the new Instance created here is what comes
                // back.
                string s = "";
                DataService ds = new DataService(_token);
                DataTable dt = new DataTable();
                Instance i = new Instance();
                
                s = @"SELECT *
                            FROM VW_INSTANCE
                        WHERE INSTANCE_ID = @instance_id AND INSTANCE_DELETED_DATE IS NULL";

                // The ID is a long but is passed as DbType.String, so the database compares it
                // after conversion to the column type.
                ds.Provider.AddParameter("@instance_id", DbType.String, instance_id);

                try
                {
                    // Only the first row is used; the view is expected to hold one undeleted row
                    // per INSTANCE_ID.
                    dt = ds.Provider.DataTable(s);
                    i = GetInstanceDataRow(dt.Rows[0]);
                    i._process = _processService.GetProcessFromTable(dt.Rows[0]);
                    // The requester is read from the contact snapshot stored with this request's
                    // history, so it reflects the contact as it was when the request was made; an
                    // empty result throws on [0] and is swallowed by the catch below.
                    i._requester = _contactService.SelectDetailFromInstanceHistory(i.UserSID, i.SID)[0];

                    // When requester and client are the same contact, the requester object is
                    // reused and the second lookup is skipped.
                    if (i.UserSID != i.ClientSID)
                    {
                        i._client = _contactService.SelectDetailFromInstanceHistory(i.ClientSID, i.SID)[0];
                    }
                    else
                    {
                        i._client = i.Requester;
                    }
                }
                catch (System.Exception e)
                {
                    // Any failure (no row, missing contact, bad column value) is logged with the
                    // SQL text and the partly filled Instance is still returned.
                    LogError(e, s);
                }

                return i;
            }

            #region ListByDataObject && ListClosedByDataObject && ListLatestWithDataObject

            /// <summary>
            /// Lists Instances by the GUID of the data object that they are associated with.
            /// </summary>
            /// <param name="data_object_id">The object ID (GUID) associated with the requests</param>
            /// <returns></returns>
            /// <remarks>Only requests that have not been deleted are returned, newest first.</remarks>
            public InstanceList ListInstancesByDataObject(string data_object_id)
            {
                string s = "";
                DataService ds = new DataService(_token);
                InstanceList l = new InstanceList();

                s = "SELECT * FROM VW_INSTANCE ";
                s += "WHERE DATA_OBJECT_ID = @data_object_id ";
                s += "AND INSTANCE_DELETED_DATE IS NULL order by instance_created_date desc";
                // The parameter is bound as DbType.Guid, so data_object_id has to be a GUID
                // string.
                ds.Provider.AddParameter("@data_object_id", DbType.Guid, data_object_id);
                
                try
                {
                    Instance i = null;

                    DataTable t = ds.Provider.DataTable(s);
                    foreach (DataRow r in t.Rows)
                    {
                        i = GetInstanceDataRow(r);
                        l.Add(i);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, s);
                }

                // On a query error the list is returned empty or partly filled; the caller cannot
                // tell that apart from no matches.
                return l;
            }


            /// <summary>
            /// Lists the most recent Instances running the process.
            /// </summary>
            /// <param name="process_sid"></param>
            /// <param name="maxrows"></param>
            /// <returns></returns>
            public InstanceList ListLatestByProcess(string process_sid, int maxrows)
            {
                string s = "";
                DataService ds = new DataService(_token);
                InstanceList l = new InstanceList();

                // Compares the provider name against the literal "sqlsever" as written; a provider
                // whose name does not match it exactly falls to the else branch.
                if (ds.Provider.Name.ToLower() == "sqlsever")
                {
                    // maxrows is placed into the SQL text as a number; only an int can reach it,
                    // so no quoting is involved.
                    s = "SELECT top " + Convert.ToString(maxrows) + " * FROM VW_INSTANCE ";
                    s += "WHERE process_GUID = @process_guid AND INSTANCE_DELETED_DATE IS NULL order by instance_created_date desc";
                }
                else if (ds.Provider.Name.ToLower() == "oracle")
                {
                    // Oracle applies ROWNUM before ORDER BY, so the sort happens in the inner
                    // query and the row limit in the outer one; for example maxrows 10 keeps the
                    // 10 newest rows.
                    s = "SELECT *  FROM (";
                    s += "SELECT * FROM VW_INSTANCE ";
                    s += "WHERE process_GUID = @process_guid AND INSTANCE_DELETED_DATE IS NULL order by instance_created_date desc) ";
                    s += "WHERE ROWNUM <= " + Convert.ToString(maxrows);
                }
                else
                {
                    // The fallback query has no row limit in SQL and depends on MaxResult below to
                    // cap the rows.
                    s = "SELECT * FROM VW_INSTANCE ";
                    s += "WHERE process_GUID = @process_guid AND INSTANCE_DELETED_DATE IS NULL order by instance_created_date desc";
                }
                // MaxResult is set for every provider, so the cap also holds on the fallback path.
                ds.Provider.MaxResult = maxrows;
                ds.Provider.AddParameter("@process_guid", DbType.Guid, process_sid);

                try
                {
                    Instance i = null;

                    DataTable t = ds.Provider.DataTable(s);
                    foreach (DataRow r in t.Rows)
                    {
                        i = GetInstanceDataRow(r);
                        l.Add(i);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, s);
                }

                return l;
            }

            #endregion
            /// <summary>
            /// Returns detailed information about an <see cref="Obvetro.Workflow.AppService.Instance">Instance</see>
            /// object.
            /// </summary>
            /// <param name="instance_sid">GUID of the Instance object</param>
            /// <returns>An instance object with more Instance Object properties filled such as the Process and
            /// Requester (Client).
            /// </returns>
            public Instance SelectDetail(string instance_sid)
            {
                // The default includes no deleted tasks and shows display recipients.
                return SelectDetail(instance_sid, false, true);
            }
            
            public Instance SelectDetail(string instance_sid, bool includeDeleted, bool showDisplayRecipients)
            {
                // Fails fast with an exception here, unlike the Select methods above, which log
                // and return.
                if (string.IsNullOrEmpty(instance_sid))
                {
                    throw new System.Exception("Missing or empty instance_sid");
                }

                // Select is expected to return null for an unknown SID, which is reported as an
                // invalid instance_sid.
                Instance result = this.Select(instance_sid);
                if (result == null)
                {
                    throw new System.Exception("Invalid instance_sid");
                }

                // Turns on serialization of the related request properties, which stay off on
                // instances from the plain Select.
                result._donotserialize_relatedreqprops = false;

                result.InstanceTasks = this._itaskService.ListWithData(instance_sid, includeDeleted, showDisplayRecipients);
                // The last argument picks between only the latest version of each persistent task
                // (true) and every version (false), which fill the next two properties.
                result.LatestPersistentInstanceTasks = this._itaskService.ListPersistentTasksWithData(instance_sid, includeDeleted, showDisplayRecipients, true);
                result.AllPersistentInstanceTasks = this._itaskService.ListPersistentTasksWithData(instance_sid, includeDeleted, showDisplayRecipients, false);
                return result;
            }

            /// <summary>
            /// Returns detailed information (via a <see cref="Obvetro.Workflow.AppService.Instance">instance</see> object) about the specific Request,
            /// given the Instance ID.
            /// </summary>
            /// <param name="instance_id">Instance ID (the user facing ID of an Instance object)</param>
            /// <returns>An instance object with more Instance Object properties filled such as the Process and Requester (by calling instance.SelectDetail)</returns>
            public Instance SelectDetailByID(int instance_id)
            {
                // Throws on SelectDetail if the ID matches nothing, since SelectByRequestID
                // returns an Instance with no SID and SelectDetail rejects an empty SID.
                Instance instance = this.SelectByRequestID(instance_id);
                instance = this.SelectDetail(instance.SID);
		        // Replaces the task lists SelectDetail filled with display recipients, loading
		        // them again without display recipients; the full persistent-task history from
		        // SelectDetail is kept.
		        instance.InstanceTasks = this._itaskService.ListWithData(instance.SID, false, false);
                instance.LatestPersistentInstanceTasks = this._itaskService.ListPersistentTasksWithData(instance.SID, false, true, true);

                return instance;
            }

            /// <summary>
            /// Turns a DataRow returned from VW_INSTANCE view into an Instance Object
            /// </summary>
            /// <param name="r">DataRow object</param>
            /// <returns>An instance object without any related object (Process or Contact) information</returns>
            internal Instance GetInstanceDataRow(DataRow r)
            {
                Instance i = new Instance();
                i.SID = ParseGuid(r["INSTANCE_GUID"]);
                i.Name = r["INSTANCE_NAME"].ToString();
                // int.Parse throws on an INSTANCE_ID above int range, even though
                // SelectByRequestID accepts a long.
                i.ID = int.Parse(r["INSTANCE_ID"].ToString());
                i.UserSID = ParseGuid(r["REQUESTER_GUID"]);
                i.ClientSID = ParseGuid(r["CLIENT_GUID"]);
                i._processname = r["PROCESS_NAME"].ToString();
                i._processsid = ParseGuid(r["PROCESS_GUID"]);
                i.ProcessVersion = int.Parse(r["VERSION"].ToString());
                i.ProcessID = int.Parse(r["PROCESS_ID"].ToString());
                i._createddate = (DateTime)r["INSTANCE_CREATED_DATE"];
                i._createdby = ParseGuid(r["INSTANCE_CREATED_BY"]);
                // The state column holds the enum name or its number; Enum.Parse accepts both and
                // throws on anything else.
                i.State = (InstanceState)System.Enum.Parse(typeof(InstanceState), r["INSTANCE_STATE"].ToString());
                // A null date column leaves the field at the value set by the constructor rather
                // than forcing a value.
                i._startdate = r["INSTANCE_START_DATE"] == DBNull.Value ? i._startdate : (DateTime)r["INSTANCE_START_DATE"];
                i._enddate = r["INSTANCE_END_DATE"] == DBNull.Value ? i._enddate : (DateTime)r["INSTANCE_END_DATE"];
                i._modifieddate = r["INSTANCE_MODIFIED_DATE"] == DBNull.Value ? i._modifieddate : (DateTime)r["INSTANCE_MODIFIED_DATE"];
                i._activitydate = r["ACTIVITY_DATE"] == DBNull.Value ? i._activitydate : (DateTime)r["ACTIVITY_DATE"];
                i._milestonedate = r["LAST_MILESTONE_DATE"] == DBNull.Value ? i._milestonedate : (DateTime)r["LAST_MILESTONE_DATE"];
                
                i._milestone = r["LAST_MILESTONE"].ToString();
                // The history name starts as the numeric ID and gets "-Name" appended below, for
                // example 1042 and "Loan" give "1042-Loan".
                i._historyName = i._id.ToString();
                // The optional columns are checked because not every view or query that calls this
                // method returns them.
                if (r.Table.Columns.Contains("PARENT_INSTANCE_GUID"))
                {
                    i.ParentSID = r["PARENT_INSTANCE_GUID"] != DBNull.Value ? ParseGuid(r["PARENT_INSTANCE_GUID"]) : null;
                }

                if (r.Table.Columns.Contains("PARENT_IRT_GUID"))
                {
                    i.ParentTaskSID = r["PARENT_IRT_GUID"] != DBNull.Value ? ParseGuid(r["PARENT_IRT_GUID"]) : null;
                }

                if (r.Table.Columns.Contains("COMPLETION_REQ"))
                {
                    // A null completion requirement becomes 0, the enum's zero value.
                    i.CompletionRequirement = r["COMPLETION_REQ"] != DBNull.Value ? (Obvetro.Common.Constants.InstanceCompletionReqs)System.Enum.Parse(typeof(Obvetro.Common.Constants.InstanceCompletionReqs), r["COMPLETION_REQ"].ToString()) : 0;
                }

                if (r.Table.Columns.Contains("SEE_RELATIVES"))
                {
                    // A null or non-string SEE_RELATIVES becomes "0".
                    i.SeeRelatives = r["SEE_RELATIVES"] as string ?? "0";
                }

                if (r.Table.Columns.Contains("DATA_OBJECT_TYPE_GUID"))
                {
                    i.DataObjectTypeSID = r["DATA_OBJECT_TYPE_GUID"] != DBNull.Value ? ParseGuid(r["DATA_OBJECT_TYPE_GUID"]) : null;
                }

                if (r.Table.Columns.Contains("DATA_OBJECT_ID"))
                {
                    i.DataObjectID = r["DATA_OBJECT_ID"] != DBNull.Value ? r["DATA_OBJECT_ID"].ToString() : null;
                }

                // The name is appended only when not empty, so a request without a name gets just
                // its ID.
                if (i._name != string.Empty)
                    i._historyName = i._historyName + "-" + i._name;

                i._token = this._token;
                return i;
            }

            /// <summary>
            /// Turns a record read from the VW_INSTANCE view into an Instance Object
            /// </summary>
            /// <param name="r">IDataReader object</param>
            /// <returns>An instance object without any related object (Process or Contact) information</returns>
            internal Instance GetInstanceFromReader(IDataReader r)
            {
                // Same mapping as GetInstanceDataRow, except that VERSION and PROCESS_ID are not
                // read and the parent, completion and relatives columns are required: the reader
                // throws if any of them is missing.
                Instance i = new Instance();
                i.SID = ParseGuid(r["INSTANCE_GUID"]);
                i.Name = r["INSTANCE_NAME"].ToString();
                i.ID = int.Parse(r["INSTANCE_ID"].ToString());
                i.UserSID = ParseGuid(r["REQUESTER_GUID"]);
                i.ClientSID = ParseGuid(r["CLIENT_GUID"]);
                i._processname = r["PROCESS_NAME"].ToString();
                i._processsid = ParseGuid(r["PROCESS_GUID"]);
                i._createddate = (DateTime)r["INSTANCE_CREATED_DATE"];
                i._createdby = ParseGuid(r["INSTANCE_CREATED_BY"]);
                i.State = (InstanceState)System.Enum.Parse(typeof(InstanceState), r["INSTANCE_STATE"].ToString());
                i._startdate = r["INSTANCE_START_DATE"] == DBNull.Value ? i._startdate : (DateTime)r["INSTANCE_START_DATE"];
                i._enddate = r["INSTANCE_END_DATE"] == DBNull.Value ? i._enddate : (DateTime)r["INSTANCE_END_DATE"];
                i._modifieddate = r["INSTANCE_MODIFIED_DATE"] == DBNull.Value ? i._modifieddate : (DateTime)r["INSTANCE_MODIFIED_DATE"];
                i._activitydate = r["ACTIVITY_DATE"] == DBNull.Value ? i._activitydate : (DateTime)r["ACTIVITY_DATE"];
                i._milestonedate = r["LAST_MILESTONE_DATE"] == DBNull.Value ? i._milestonedate : (DateTime)r["LAST_MILESTONE_DATE"];

                i._milestone = r["LAST_MILESTONE"].ToString();
                i._historyName = i._id.ToString();
                i.ParentSID = r["PARENT_INSTANCE_GUID"] != DBNull.Value ? ParseGuid(r["PARENT_INSTANCE_GUID"]) : null;
                i.ParentTaskSID = r["PARENT_IRT_GUID"] != DBNull.Value ? ParseGuid(r["PARENT_IRT_GUID"]) : null;
                i.CompletionRequirement = r["COMPLETION_REQ"] != DBNull.Value ? (Obvetro.Common.Constants.InstanceCompletionReqs)System.Enum.Parse(typeof(Obvetro.Common.Constants.InstanceCompletionReqs), r["COMPLETION_REQ"].ToString()) : 0;
                i.SeeRelatives = r["SEE_RELATIVES"] as string ?? "0";

                if (i._name != string.Empty)
                    i._historyName = i._historyName + "-" + i._name;

                i._token = this._token;
                return i;
            }

            /// <summary>
            /// Attempts to reopen the evalutaion of an Instance from an InstanceTask 
            /// </summary>
            /// <param name="instancetask_sid">The SID of the instancetask from which to attempt to re-evaluate
            /// the whole instance</param>
            /// <returns>An InstanceRecipientTaskList of tasks that were re-evaluated</returns>
            public InstanceRecipientTaskList RefireEvaluation(string instancetask_sid)
            {
                /* 
                 * NOTE:  There is the chance we will need to reset the instance state since the 
                 * initial evaluation may have canceled the attempt to evaluate the instance, but
                 * that is left to the calling program if it is deemed necessary
                 */

                InstanceRecipientTaskList irt_result = new InstanceRecipientTaskList();
                // Throws if the task SID is unknown, since parenttask would be null.
                InstanceTask parenttask = _itaskService.Select(instancetask_sid);
                Instance parentrequest = Select(parenttask.InstanceSID);

                // Make it a list so we can use EvalInstanceTask (which takes a list)
                InstanceTaskList tlist = new InstanceTaskList();
                tlist.Add(parenttask);

                // needed for some special conditions;
                this._allInstanceTasks = this._itaskService.List(parentrequest.SID);
                this._bDoEvaluatedRulesExist = new ConditionService(_token).EvaluatedConditionsExist(parentrequest.ProcessSID);
                this._processSIDs = new List<string>();
                this._processSIDs.Add(parentrequest.ProcessSID);
                // Collects the request's own process plus every process reached by its tasks, so
                // transitions from child processes are found too.
                this._allInstanceTasks.ForEach(it =>
                {
                    if (!string.IsNullOrEmpty(it.BaseTask.ProcessID))
                    {
                        if (!this._processSIDs.Contains(it.BaseTask.ProcessID))
                        {
                            this._processSIDs.Add(it.BaseTask.ProcessID);
                        }
                    }
                });

                // now call EvalInstanceTask for the "parent" instance task
                foreach (InstanceTask t in tlist)
                {
                    // Evaluates the given task even if it already has an end date, unlike
                    // Evaluate, which only starts from open tasks.
                    irt_result.AddRange(EvalInstanceTask(t, parentrequest, true));
                }

                /*
                 * Now perform *regular* evaluation on all instancetasks that result as the parent's 
                 * children (I don't know why but we have to create an InstanceTaskList here and step
                 * through it or we are getting "Collection was modified" errors)                 * 
                 */
                while (instanceTasks.Count > 0)
                {
                    irt_result.AddRange(EvalInstanceTask(instanceTasks[0], parentrequest, true));
                    instanceTasks.RemoveAt(0);
                }
                // Publishes the update and clears the cache only after all queued tasks are done,
                // so readers never see a half-evaluated request.
                PublishInstanceUpdateToRedisInstance(parentrequest);
                clearCachedInstance(parentrequest.SID);

                return irt_result;
            }

            /// <summary>
            /// The main driver code for the workflow system. Evaluates a particular instance's status and
            /// sets the tasks/recipients/notifications/etc as needed.
            /// </summary>
            /// <param name="instance">The instance to be evaluated</param>
            /// <returns>Returns the list of instancetaskrecipient objects that are determined by evaluation</returns>
            public InstanceRecipientTaskList Evaluate(Instance instance)
            {
                // Evaluation allows form auto-completion by default.
                return Evaluate(instance, true);
            }

            public InstanceRecipientTaskList Evaluate(Instance instance, bool bAllowFormAutoCompletion)
            {
                //needed for some special conditions;
                this._bDoEvaluatedRulesExist = new ConditionService(_token).EvaluatedConditionsExist(instance.ProcessSID);

                InstanceRecipientTaskList result = new InstanceRecipientTaskList();
                               
                //...load the current tasks, find ones without end dates, and do evaluations on those
                this._allInstanceTasks = _itaskService.List(instance.SID);
                this._processSIDs = new List<string>();
                this._processSIDs.Add(instance.ProcessSID);
                this._allInstanceTasks.ForEach(it =>
                {
                    if (!string.IsNullOrEmpty(it.BaseTask.ProcessID))
                    {
                        if (!this._processSIDs.Contains(it.BaseTask.ProcessID))
                        {
                            this._processSIDs.Add(it.BaseTask.ProcessID);
                        }
                    }
                });

                InstanceTaskList tlist = new InstanceTaskList();
                // Only open tasks, those whose EndDate is still DateTime.MinValue, start the
                // evaluation; their follow-ups come through the instanceTasks queue below.
                tlist.AddRange(this._allInstanceTasks.FindAll(it => { return it.EndDate == DateTime.MinValue; }));
                foreach (InstanceTask t in tlist)
                {
                    result.AddRange(EvalInstanceTask(t, instance, bAllowFormAutoCompletion));
                }
                while (instanceTasks.Count > 0)
                {
                    result.AddRange(EvalInstanceTask(instanceTasks[0], instance, bAllowFormAutoCompletion));
                    instanceTasks.RemoveAt(0);
                }

                // Stamps the request SID on each result, including the ones produced by child
                // process tasks.
                result.ForEach(rt =>
                {
                    rt.InstanceSID = instance.SID;
                });
                PublishInstanceUpdateToRedisInstance(instance);
                clearCachedInstance(instance.SID);
                return result;
            }

            /// <summary>
            /// This is the main code which handles the evaluation of any particular workflow instance, from looking new possible instancetask
            /// objects, to evaluating the transitions and conditions for those tasks and seeing which ones can be created, to doing the actual
            /// implementation of the instancetask into the instance -- including the creation and notification of recipients and their tasks,
            /// notifications, and schedule items.
            /// 
            /// This is the core function of event evaluation driver code.
            /// </summary>
            /// <param name="itask">May be an InstanceTask that will be used as the new task for instancetask creation, or a child
            /// instancetask for the purposes of evaluation</param>
            /// <param name="instance">The instance to work with</param>
            /// <returns>InstanceRecipientTaskList is returned because we need to know the tasks which are determined at execution time
            /// such as human resolved tasks</returns>
            private InstanceRecipientTaskList EvalInstanceTask(InstanceTask itask, Instance instance, bool bAllowFormAutoCompletion)
            {
                InstanceRecipientTaskList result = new InstanceRecipientTaskList();

                #region Set Instance Task State

                //...itask may be a child instancetask
                itask = EvalInstanceTaskState(itask, instance);

                #endregion

                //...we need to filter the transitions by process id when evaluating destination prefilled values & source prefilled values
                this.instanceTasks.ForEach(it =>
                {
                    if (!string.IsNullOrEmpty(it.BaseTask.ProcessID))
                    {
                        if (!this._processSIDs.Contains(it.BaseTask.ProcessID))
                        {
                            this._processSIDs.Add(it.BaseTask.ProcessID);
                        }
                    }
                });
                // Joins the process SIDs with "','" for a quoted IN list, for example "A','B" for
                // A and B; the quotes around the ends are expected to be added in
                // ListBySourceTask.
                string s = string.Join("','", this._processSIDs.ToArray());

                #region Select Transitions

                TransitionList transitions = _transitionService.ListBySourceTask(itask.BaseTask.SID, s);

                #endregion 

                #region Instance Time Out

                // A timeout cancels the whole request only if the task is set to cancel on
                // timeout; otherwise the task goes on to normal transition handling.
                if (itask.TaskState == TaskState.Timed_Out && itask.BaseTask.CancelProcessOnTimeout == true)
                {
                    //...cancel the task
                    instance.EndDate = DateTime.UtcNow;
                    instance.State = InstanceState.Cancelled;
                    Update(instance);

                    CancelAllOutstandingTasks(this._itaskService.SelectOpen(instance.SID));
                }

                #endregion

                #region Process Completion

                //...if there are no transitions and the task is the completion task for the process, end the instance
                else if (itask.BaseTask.TaskQueueRank == TaskQueueRank.Completion && itask.BaseTask.ProcessID.Equals(instance.ProcessSID, StringComparison.OrdinalIgnoreCase) && transitions.Count == 0)
                {
                    //...we're supposed to close the instance if all child requests are completed as
                    //well first -- check that here
                    List<Instance> child_requests = ListLaunchedRequestChildren(instance.SID, false);
                    if (CanCompleteBasedOnParentChildRelationships(instance, child_requests))
                    {
                        instance.EndDate = DateTime.UtcNow;
                        instance.State = InstanceState.Completed;
                        Update(instance);

                        CancelAllOutstandingTasks(this._itaskService.SelectOpen(instance.SID));
                        NotifyParentsChildrenAndTaskOfCompletion(instance, child_requests, true);
                    }
                    else
                    {
                        // If the children block completion, the request is set to Pending and its
                        // open tasks are cancelled anyway, so nothing else can run until a child
                        // finishes.
                        instance.State = InstanceState.Pending;
                        Update(instance);
                        CancelAllOutstandingTasks(this._itaskService.SelectOpen(instance.SID));
                    }
                }

                #endregion

                #region Persistent Task

                //...persistent tasks are special
                else if (itask.BaseTask.PersistentTask == true && itask.PersistenceVersion > 0)
                {
                    if (itask.TaskState == TaskState.Completed)
                    {
                        ReLaunchPersistentTask(itask, instance);
                    }
                }

                #endregion

                else
                {

                    //...remove any loop backs (a loop back to self shouldn't count as a a real loopback
                    //	and causes problems with evaluation going forward)
                    if (itask.BaseTask.TaskQueueRank == TaskQueueRank.Completion)
                    {
                        transitions.RemoveAll(tr => tr.DestinationTaskID.Equals(tr.SourceTaskID));
                    }

                    foreach (Transition t in transitions)
                    {
                        // A transition fires when its source state matches the task, or when it
                        // fires on Evaluated and the task is either Completed or Excluded.
                        if (t.SourceState == itask.TaskState ||
                            (
                            t.SourceState == TaskState.Evaluated &&
                            (
                            itask.TaskState == TaskState.Completed ||
                            itask.TaskState == TaskState.Excluded
                            )
                            )
                            )
                        {
                            // Unused lookup; dest_task is loaded separately below.
                            Task dest_task_template = _taskService.Select(t.DestinationTaskID)[0];

                            Task dest_task = null; 
                            // Child process destinations are replaced by the start task of the
                            // child process, so the new task runs inside that process.
                            if (t.DestinationTaskTypeSID.Equals("3CA34A27-2B31-4243-93F2-FE436083210A", StringComparison.OrdinalIgnoreCase)) //child_process type
                            {
                                dest_task = GetChildProcessStartTask(t.DestinationTaskID);  //pay attention to the child process transitions. 
                            }
                            else
                            {
                                //...get the destination task template
                                dest_task = _taskService.Select(t.DestinationTaskID)[0]; //the inner transitions. the destination task is a child process task. 
                            }

                            // Reloaded on each transition so that tasks inserted by earlier
                            // transitions in this loop are seen by EvaluateExecution and the
                            // conditions.
                            _latestInstanceTasks = this._itaskService.List(instance.SID);
                            //...check if the transition should be evaluated
                            //if it returns -1
                            //destination task (new instance task) should be NOT created
                            //else
                            //the number expresses the iteration count (starting from 0), it gets keeped for InstanceTask object
                            int iteration = this.EvaluateExecution(t, itask, dest_task, instance.Process);
                            // EvaluateExecution returns -1 when no task should be created,
                            // otherwise the zero-based iteration number, for example 2 for the
                            // third pass through a loop.
                            if (iteration != -1)
                            {
                                //...this evalates whether or not conditions exist, and if they do (for
                                //...the transition/destination task) evaluates whether they pass
                                ConditionEvalState condition_eval = this.EvaluateConditions(t, itask, instance, dest_task);
                                // Pass and fail both continue; only FalseEvalIncomplete stops
                                // here. A failed condition can still add an Excluded task or skip
                                // a cancellation below.
                                if (condition_eval != ConditionEvalState.FalseEvalIncomplete)
                                {
                                    InstanceTaskList inserted_task_list = new InstanceTaskList();
                                    List<GroupMember> gmlist = null;
                                    //...we need a groupingsid that is common to all iterations in a loop
                                    //the setting goes here
                                    InstanceTask new_itask = new InstanceTask();
                                    new_itask._token = _token;
                                    // A new grouping starts whenever the source and destination
                                    // differ in independent evaluation; otherwise the new task
                                    // stays in the source task's grouping.
                                    if (dest_task.IndependentEval != itask.BaseTask.IndependentEval)
                                    {
                                        //...this will be ignored if the task is not ind. eval.
                                        new_itask.GroupingSID = System.Guid.NewGuid().ToString();
                                        new_itask.GenerateGroupingID();
                                    }
                                    else
                                    {
                                        new_itask.GroupingSID = itask.GroupingSID;
                                        new_itask.GroupingID = itask.GroupingID;
                                    }

                                    #region Independent 

                                    if (dest_task.IndependentEval == true)
                                    {
                                        /*
                                         * Reasoning -- in a loop back situation that leads to independent tasks (either forward
                                         * or backward paths), we don't want to thread out tasks that already interacted with the
                                         * loop back.
                                         * 
                                         * It could be possible to do this, but it comes at the cost of tracking where the multi-looped backwards 
                                         * task instances went to independent pieces.  For example, A->B->C-(ind)->D->Back A and we make 3 
                                         * loop backs to A making a total of 4 evaluated, if we threaded off C, then D threads off as well, and in a
                                         * loop back the *last* instance of A, which is treated like B0-C0-D0->A3 no longer has D0-A3->D1 leg, and
                                         * so upon completion of the loop back of A3, it will not go back to D1 which is incorrect.
                                         *
                                         * It is possible to track this, but it is complex. No particular reason why we should
                                         * do it at this point.  Letting the first thread of A-D carry through in the loop if the
                                         * base task is independent and wasn't set if a loop back is executed.
                                         */
                                        if (string.IsNullOrEmpty(itask.ThreadSID) || itask.BaseTask.SID.Equals(dest_task.SID) || t.LoopBack && dest_task.LoopbackThread)
                                        {
                                            new_itask.ThreadSID = System.Guid.NewGuid().ToString();
                                        }
                                        else
                                        {
                                            new_itask.ThreadSID = itask.ThreadSID;
                                        }
                                    }

                                    #endregion

                                    new_itask.Iteration = iteration;
                                    new_itask.BaseTask = dest_task;
                                    new_itask.InstanceSID = itask.InstanceSID;
                                    if (!string.IsNullOrEmpty(new_itask.BaseTask.DynamicTaskName))
                                    {
                                        // The dynamic name is filled from prefills for this
                                        // thread; an empty result keeps the name from the
                                        // template.
                                        string taskname = ProcessStringWithPrefills(new_itask.BaseTask.DynamicTaskName, new_itask.InstanceSID, new_itask.ThreadSID);
                                        if (!string.IsNullOrEmpty(taskname))
                                        {
                                            new_itask.BaseTask.Name = taskname;
                                        }
                                    }

                                    // New tasks are created only when conditions pass on a Normal
                                    // transition; a failed Normal transition may add an Excluded
                                    // task, and a Cancellation transition cancels a task.
                                    if (condition_eval == ConditionEvalState.True && t.Type == TransitionType.Initiating)
                                    {
                                        // The scheduled start is checked for every task, but it
                                        // only applies when the task is neither an initialization
                                        // nor a completion task.
                                        DateTime sched_start_date = this.IsTaskScheduled(new_itask);
                                        //Changing this to manage task type initialization state
                                        if (dest_task.TaskQueueRank == TaskQueueRank.Initialization)
                                        {
                                            new_itask.TaskState = TaskState.Started;
                                        }
                                            
                                        else if (dest_task.TaskQueueRank == TaskQueueRank.Completion)
                                        {
                                            // A completion task is marked Completed before insert
                                            // and its completion actions run at once, since it has
                                            // no work of its own.
                                            new_itask.TaskState = TaskState.Completed;
                                            this.FinishTaskCompletionActions(new_itask, instance);
                                        }
                                        else if (sched_start_date != DateTime.MinValue) //if there is time-operation, the state is set to scheduled
                                        {
                                            new_itask.TaskState = TaskState.Scheduled;
                                            new_itask.ScheduledDate = sched_start_date;
                                        }
                                        else
                                        {
                                            new_itask.TaskState = TaskState.Initialized;
                                        }

                                        //timeout enabled tasks are kept as 'Initialized' for submission and scheduled like other tasks

                                        //we don't need to do the rest of this stuff for computer tasks
                                        //confirmed -this is the case for inserting those child processes. 
                                        if (t.Type == TransitionType.Initiating) //enum for 'Normal' or 'Cancellation' and the nomral == 0 in enum
                                        {
                                            //Set an independent eval aside from the regular instance task grouping
                                            if (dest_task.IndependentEval == true)
                                            {
                                                // Each group member returned for an independent task
                                                // gets its own copy of the task on its own thread;
                                                // for example 3 members give the inserted task plus
                                                // 2 copies.
                                                gmlist = CheckThreadedAssignment(new_itask, itask, instance);
                                                if (gmlist.Count > 0)
                                                {
                                                    new_itask = this._itaskService.Insert(new_itask);

                                                    inserted_task_list.Add(new_itask);
                                                    //...if there is more than one assignment, create the same tasks
                                                    //...just going to the dbo.getNewGUID call twice a  
                                                    //...little slower than copying the last one but 
                                                    //...more safe
                                                    for (int i = 0; i < gmlist.Count - 1; i++)
                                                    {
                                                        InstanceTask instask = (InstanceTask)new_itask.GetCopyForInsert(true);
                                                        instask.ThreadSID = System.Guid.NewGuid().ToString();
                                                        instask = this._itaskService.Insert(instask);

                                                        inserted_task_list.Add(instask);
                                                    }
                                                }
                                            }

                                            // Inserts the task once when there are no per-member
                                            // copies, whether the task is independent with no
                                            // members or not independent.
                                            if (inserted_task_list.Count == 0)
                                            {
                                                new_itask = this._itaskService.Insert(new_itask);
                                            }
                                        }
                                            
                                        
                                        // Initialization and completion tasks are queued for
                                        // evaluation at once, so their outgoing transitions run in
                                        // this same pass.
                                        if (dest_task.TaskQueueRank == TaskQueueRank.Initialization)
                                        {
                                            instanceTasks.Add(new_itask);
                                        }
                                        else if (dest_task.TaskQueueRank == TaskQueueRank.Completion)
                                        {
                                            instanceTasks.Add(new_itask);
                                        }
                                        else
                                        {
                                            // If the task runs as a system task, it is executed
                                            // here instead of notifying people, and the transition
                                            // loop moves on with continue.
                                            if (ExecuteBySystem(new_itask, instance, bAllowFormAutoCompletion))
                                            {
                                                if (inserted_task_list.Count == 0)
                                                {
                                                    inserted_task_list.Add(new_itask);
                                                }
                                                int recipientctr = 0;

                                                foreach (InstanceTask tk in inserted_task_list)
                                                {
                                                    List<GroupMember> role = null;
                                                    //handle the groupmember association with the newly created itask
                                                    //as we might have augmented the list in createwithdataobject
                                                    if (gmlist != null && gmlist.Count > 0)
                                                    {
                                                        role = new List<GroupMember>();
                                                        // Members are paired with tasks in insert order:
                                                        // task n gets gmlist[n].
                                                        role.Add(gmlist[recipientctr]);
                                                        recipientctr++;
                                                    }

                                                    //these should have been received as system tasks
                                                    //we need to give this a value of one b/c these will be scheduled to start at thier appointed times (sent to task system on resp)
                                                    tk.RecipientReq = 1;
                                                    tk.RecipientCnt = 1;
                                                    this._itaskService.UpdateRecipientsRequired(tk);

                                                    //Adding Task Time Based Settings To This Country Changing Task
                                                    if (this._allInstanceTasks.Exists(ait => ait.BaseTask.TaskTypeSID == "e5407240-ba69-4a5d-a0a2-638e09ff6158")
                                                        || itask.BaseTask.TaskTypeSID == "e5407240-ba69-4a5d-a0a2-638e09ff6158")
                                                    {
                                                        InstanceTaskDataList idatalist = new InstanceTaskData.InstanceTaskDataService(_token).List(itask.InstanceSID);
                                                        var itaskdata = idatalist.Where(idata => (
                                                                                                    idata.Property == "Assigned Task"
                                                                                                    && idata.Value == tk.BaseTask.SID
                                                                                                    || idata.MetaValue2 == tk.BaseTask.SID
                                                                                                  )
                                                                                                  && (this._allInstanceTasks.Exists(ait => ait.TaskState == TaskState.Completed && ait.SID == idata.InstanceTaskSID)
                                                                                                      || itask.SID == idata.InstanceTaskSID)
                                                        ).OrderByDescending(id => id.InstanceTaskID);
                                                        if (itaskdata.Count() > 0)
                                                        {
                                                            string matchingItaskSID = itaskdata.First().InstanceTaskSID;
                                                            UpdateTaskTimeBasedSettings(tk, idatalist.Where(id => (id.InstanceTaskSID == matchingItaskSID)));
                                                        }
                                                    }

                                                    // A scheduled system task is handed to the scheduler
                                                    // instead of running now.
                                                    if (tk.TaskState == TaskState.Scheduled)
                                                    {
                                                        this.ScheduleSystemTask(tk, itask, instance);
                                                    }
                                                    else
                                                    {
                                                        //...this sets recipients req to 1
                                                        //...even if there is no need to have someone complete the task for things to move on
                                                        this.ExecuteSystemTask(tk, itask, instance, null, role); //executes computer generated action, which may start new child_process tasks
                                                        // Completion actions run only if the system task
                                                        // finished at once; a task still open waits for a
                                                        // later evaluation.
                                                        if (tk.TaskState == TaskState.Completed)
                                                        {
                                                            this.FinishTaskCompletionActions(tk, instance);
                                                        }
                                                    }

                                                    // Every system task is queued for evaluation
                                                    // whatever its result, so its transitions are
                                                    // checked in this same pass.
                                                    instanceTasks.Add(tk);
                                                }

                                                continue;

                                            }
                                            
                                            //...if something is to be executed later (when another task is completed)
                                            //...then make it "initialized" so that when it is checked later, we can see
                                            //...that other tasks are completed at that point which can complete the task
                                            TaskState state = (TaskState)(new_itask.TaskState == TaskState.Scheduled ? TaskState.Scheduled : TaskState.Initialized);

                                            if (inserted_task_list.Count == 0)
                                            {
                                                inserted_task_list.Add(new_itask);
                                            }

                                            int notifyctr = 0;

                                            //...insert the record for the InstanceTask and call the appropriate notification(s)
                                            //...needed up top to do the mult-assignment thread and assigntasks into the workflow
                                            foreach (InstanceTask tk in inserted_task_list)
                                            {
                                                List<GroupMember> recipients = null;
                                                //handle the groupmember association with the newly created itask
                                                //as we might have augmented the list in createwithdataobject
                                                if (gmlist != null && gmlist.Count > 0)
                                                {
                                                    //Adding Task Time Based Settings To This Country Changing Task
                                                    if (this._allInstanceTasks.Exists(ait => ait.BaseTask.TaskTypeSID == "e5407240-ba69-4a5d-a0a2-638e09ff6158")
                                                        || itask.BaseTask.TaskTypeSID == "e5407240-ba69-4a5d-a0a2-638e09ff6158")
                                                    {
                                                        InstanceTaskDataList idatalist = new InstanceTaskData.InstanceTaskDataService(_token).List(itask.InstanceSID);
                                                        var itaskdata = idatalist.Where(idata => (
                                                                                                    idata.Property == "Assigned Task"
                                                                                                    && idata.Value == tk.BaseTask.SID
                                                                                                    || idata.MetaValue2 == tk.BaseTask.SID
                                                                                                  )
                                                                                                  && (this._allInstanceTasks.Exists(ait => ait.TaskState == TaskState.Completed && ait.SID == idata.InstanceTaskSID)
                                                                                                      || itask.SID == idata.InstanceTaskSID)
                                                        ).OrderByDescending(id => id.InstanceTaskID);
                                                        if (itaskdata.Count() > 0)
                                                        {
                                                            string matchingItaskSID = itaskdata.First().InstanceTaskSID;
                                                            UpdateTaskTimeBasedSettings(tk, idatalist.Where(id => (id.InstanceTaskSID == matchingItaskSID)));
                                                        }
                                                    }
                                                    recipients = new List<GroupMember>();
                                                    // Each per-member copy is notified to its own member
                                                    // only; with no group members, NotifyRecipients gets
                                                    // null and finds the recipients itself.
                                                    recipients.Add(gmlist[notifyctr]);
                                                    notifyctr++;
                                                }

                                                InstanceRecipientTask irt = NotifyRecipients(tk, itask, instance, state, recipients);
                                                if (irt != null)
                                                {
                                                    // A failed notification puts the task back in the
                                                    // queue for evaluation instead of returning a
                                                    // recipient task.
                                                    if (irt.TaskState == TaskState.Failed)
                                                    {
                                                        instanceTasks.Add(tk);
                                                    }
                                                    else
                                                    {
                                                        result.Add(irt);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else if (t.Type == TransitionType.Initiating)
                                    {
                                        //...offshoot the non-branching task
                                        //...new_itask should not be null at this point
                                        if (new_itask.BaseTask.TaskQueueRank != TaskQueueRank.Completion && this._bDoEvaluatedRulesExist == true)
                                        {
                                            new_itask.TaskState = TaskState.Excluded;
                                            new_itask.RecipientCnt = 0;
                                            new_itask.RecipientReq = 0;
                                            new_itask.RecipientComplete = 0;
                                            new_itask = _itaskService.Insert(new_itask);
                                            instanceTasks.Add(new_itask);
                                        }
                                    }

                                    else if (t.Type == TransitionType.Cancellation && condition_eval == ConditionEvalState.True)
                                    {
                                        // Cancels only the destination task at this exact
                                        // iteration, and only while it is still Initialized or
                                        // Started.
                                        InstanceTask t2 = _itaskService.Select(instance.SID, new_itask.BaseTask.SID, iteration);
                                        if (t2 != null)
                                        {
                                            if (t2.TaskState == TaskState.Initialized || t2.TaskState == TaskState.Started)
                                            {
                                                InstanceTaskList tlist2 = new InstanceTaskList();
                                                tlist2.Add(t2);
                                                CancelAllOutstandingTasks(tlist2);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // A completed persistent task at version 0 is relaunched after its transitions
                    // have run.
                    if (itask.TaskState == TaskState.Completed)
                    {
                        ReLaunchPersistentTask(itask, instance);
                    }
                }

                return result;
            }

            /// <summary>
            /// Fires for the purposes of a shell task by the workflow rest api only
            /// </summary>
            /// <param name="task_sid">The SID of a persistent instance task whose form just got resubmitted</param>
            /// <param name="instance_sid">The SID of the instance that owns the persistent instance task</param>
            /// <returns>One of two possible results: Success = 0/Fail = 1</returns>
            public int ResetPersistentTaskForNewRecips(string task_sid, string instance_sid)
            {
                // Returns 1 for failure and 0 for success.
                if (String.IsNullOrEmpty(task_sid) || String.IsNullOrEmpty(instance_sid))
                {
                    return 1;
                }
                InstanceTask.InstanceTaskService its = new InstanceTask.InstanceTaskService(this._token);
                // Uses the most recently created instance of the task as the one to replace.
                InstanceTask ittoswap = its.List(instance_sid, task_sid).OrderByDescending(it => it.CreatedDate).FirstOrDefault();
                if (ittoswap != null)
                {
                    ittoswap = its.Select(ittoswap.SID);
                }
                else
                {
                    return 1;   //no need to continue unless there's an existing instancetask
                }

                // Only a persistent task still waiting in Initialized can be replaced; one that
                // has started or finished is left as is.
                if (ittoswap == null || !(ittoswap.BaseTask.PersistentTask == true && ittoswap.TaskState == TaskState.Initialized))
                {
                    return 1;
                }

                // The open task and its data are deleted before the relaunch, so two open copies
                // never exist together.
                its.DeleteInstanceTaskAndDependentData(ittoswap.SID);
                Instance instance = this.Select(ittoswap.InstanceSID);

                // ReLaunchPersistentTask adds 1, so lowering it here keeps the same version
                // number, for example 3 goes to 2 and is inserted again as 3.
                ittoswap.PersistenceVersion = ittoswap.PersistenceVersion - 1;  //have to subtract 1 because the persistent launcher always adds 1
                ReLaunchPersistentTask(ittoswap, instance);
                return 0;

            }

            private void ReLaunchPersistentTask(InstanceTask itask, Instance instance)
            {
                // Does nothing for tasks that are not persistent.
                if (itask.BaseTask.PersistentTask == true)
                {
                    InstanceTask new_itask = new InstanceTask();
                    new_itask._token = this._token;
                    // The new version keeps the same iteration and grouping, so it stays in the
                    // same place in the request's history.
                    new_itask.Iteration = itask.Iteration;
                    new_itask.BaseTask = itask.BaseTask;
                    new_itask.InstanceSID = itask.InstanceSID;
                    new_itask.GroupingSID = itask.GroupingSID;
                    new_itask.GroupingID = itask.GroupingID;
                    new_itask.TaskState = TaskState.Initialized;
                    new_itask.PersistenceVersion = itask.PersistenceVersion + 1;
                    if (!string.IsNullOrEmpty(new_itask.BaseTask.DynamicTaskName))
                    {
                        // Keeps the name already resolved for the previous version instead of
                        // filling in the dynamic name again.
                        new_itask.BaseTask.Name = itask.BaseTask.Name;
                    }

                    new_itask = this._itaskService.Insert(new_itask);
                    // Recipients are notified as soon as the new version is inserted; its result
                    // is not added to the evaluation result.
                    NotifyRecipients(new_itask, itask, instance);
                }
            }
        }
        #endregion
    }
}
