/*
 * Stores plug-in definitions in the PLUG_IN table, loads a plug-in's assembly by reflection, runs
 * it for one recipient task and turns what it reports into InstanceTaskData records. PlugInService
 * builds a new DataService from the shared _token for every query, so each call binds its own
 * parameters and runs its own statement. GetPluginRuntimeInstance must run first: the object it
 * returns is what ExecuteRuntime expects. ExecuteRuntime copies the recipient task's identifiers
 * onto the plug-in and subscribes Updating, so later save events from the plug-in are written back
 * as task data and task state. The web-service pair sends work through TaskEngine instead, and the
 * small classes below hold attribute rows and process statistics.
 */
namespace Obvetro.Workflow.AppService
{
    using Obvetro.DataService;
    using Obvetro.Workflow.IPlugIn.ITask;
    using ITask = Obvetro.Workflow.IPlugIn.ITask;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Reflection;
    using System.Web.UI;
    using static Instance;
    using static InstanceRecipientTask;
    using static InstanceTask;
    using static InstanceTaskData;

    /// <summary>
    /// The database methods here (List through UnDelete) catch every exception, pass it to LogError
    /// and return a default (an empty list, false, 0, or the given SID), so callers cannot tell "no
    /// rows" apart from "query failed" by the result alone.
    /// </summary>
    public class PlugInService : BaseService
    {
        /// <summary>
        /// The token reaches BaseService, and _token is handed to every DataService and every other
        /// service created in this class.
        /// </summary>
        public PlugInService(Token t)
            : base(t)
        {

        }

        /// <summary>
        /// Returns every PLUG_IN row whose DELETED_DATE is null, so rows soft-deleted by Delete are
        /// left out until UnDelete clears the column.
        /// </summary>
        public PlugInList List(string filter = null)
        {
            // GetPlugInFromDataRow reads these columns by name, so their order in the SELECT does
            // not matter, but each name it reads must appear here.
            string query = "SELECT PLUG_IN_GUID, PLUG_IN_TYPE,PLUG_IN_ID, PLUG_IN_NAME, PLUG_IN_DESCRIPTION, PLUG_IN_CLASS, PLUG_IN_FILE_PATH, SOURCE_FILE FROM PLUG_IN WHERE DELETED_DATE IS NULL";

            PlugInList pilist = new PlugInList();

            DataService d = new DataService(_token);
            DataTable dt = new DataTable();

            try
            {
                // If one row fails to convert, for example because of an unknown PLUG_IN_TYPE, the
                // exception leaves the loop: rows added before it are returned and later rows are
                // dropped.
                foreach (DataRow r in d.Provider.DataTable(query).Rows)
                {
                    PlugIn p = GetPlugInFromDataRow(r);

                    pilist.Add(p);

                }


            }
            catch (Exception e)
            {
                LogError(e, query);

            }


            return pilist;
        }

        /// <summary>
        /// The filter is a plug-in GUID in string form; the result holds the active rows with that
        /// GUID and is empty when the GUID is unknown or soft-deleted.
        /// </summary>
        public PlugInList Select(string filter)
        {
            string query = "SELECT PLUG_IN_GUID, PLUG_IN_TYPE, PLUG_IN_DESCRIPTION, PLUG_IN_ID, PLUG_IN_NAME, PLUG_IN_CLASS, PLUG_IN_FILE_PATH, SOURCE_FILE FROM PLUG_IN WHERE PLUG_IN_GUID = @plugin_guid AND DELETED_DATE IS NULL";

            PlugInList pilist = new PlugInList();

            DataService d = new DataService(_token);
            DataTable dt = new DataTable();

            // The parameter name must match @plugin_guid in the query text exactly, because the
            // provider binds by name.
            d.Provider.AddParameter("@plugin_guid", DbType.Guid, filter);

            try
            {
                foreach (DataRow r in d.Provider.DataTable(query).Rows)
                {
                    PlugIn p = GetPlugInFromDataRow(r);

                    pilist.Add(p);

                }


            }
            catch (Exception e)
            {
                LogError(e, query);

            }


            return pilist;
        }

        /// <summary>
        /// PlugInType is stored as its enum name, which GetPlugInFromDataRow later turns back into
        /// the enum with Enum.Parse. The method returns plugin.SID even when the INSERT failed and
        /// was only logged.
        /// </summary>
        public object Insert(PlugIn plugin)
        {
            string query = "INSERT INTO PLUG_IN (PLUG_IN_GUID, PLUG_IN_ID, PLUG_IN_TYPE, PLUG_IN_DESCRIPTION,  PLUG_IN_NAME, PLUG_IN_CLASS, PLUG_IN_FILE_PATH, SOURCE_FILE, CREATED_DATE, CREATED_BY) VALUES (@plugin_guid, @plugin_id, @plugin_type, @description, @name,@classname, @assemblypath, @sourcefile, @date_created, @created_by)";

            DataService d = new DataService(_token);
            d.Provider.AddParameter("@plugin_guid", DbType.Guid, plugin.SID);

            d.Provider.AddParameter("@plugin_id", DbType.Int32, plugin.ID);

            d.Provider.AddParameter("@plugin_type", DbType.String, plugin.PlugInType.ToString());

            d.Provider.AddParameter("@description", DbType.String, plugin.Description);


            d.Provider.AddParameter("@name", DbType.String, plugin.Name);


            d.Provider.AddParameter("@classname", DbType.String, plugin.ClassName);

            d.Provider.AddParameter("@assemblypath", DbType.String, plugin.AssemblyPath);

            d.Provider.AddParameter("@sourcefile", DbType.String, plugin.SourceFile);

            // Audit timestamps are written in UTC, as are the modified and deleted dates below.
            d.Provider.AddParameter("@date_created", DbType.DateTime, DateTime.UtcNow);



            // The token's user is recorded as the creator; Update and Delete record the same token
            // user in their audit columns.
            d.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
            try
            {
                d.Provider.ExecuteNonQuery(query);

            }
            catch (Exception e)
            {
                LogError(e, query);

            }

            return plugin.SID;
        }

        /// <summary>
        /// Rewrites every editable column of the row with this GUID but leaves PLUG_IN_ID and the
        /// creation audit columns unchanged. It returns the affected-row count boxed as object: 1
        /// for a single match, 0 when nothing matched or the statement threw.
        /// </summary>
        public object Update(PlugIn plugin)
        {
            string query = "UPDATE PLUG_IN " +
                                " SET PLUG_IN_TYPE = @plugin_type, " +
                                "PLUG_IN_DESCRIPTION = @description, " +
                                " PLUG_IN_NAME = @name, " +
                                "PLUG_IN_CLASS = @classname, " +
                                "PLUG_IN_FILE_PATH = @assemblypath, " +
                                "SOURCE_FILE = @sourcefile, " +
                                "MODIFIED_DATE = @date_modified, " +
                                "MODIFIED_BY = @modified_by " +
                                " WHERE PLUG_IN_GUID = @plugin_guid";

            DataService d = new DataService(_token);
            d.Provider.AddParameter("@plugin_guid", DbType.Guid, plugin.SID);

            d.Provider.AddParameter("@plugin_type", DbType.String, plugin.PlugInType.ToString());

            d.Provider.AddParameter("@description", DbType.String, plugin.Description);
            d.Provider.AddParameter("@name", DbType.String, plugin.Name);
            d.Provider.AddParameter("@classname", DbType.String, plugin.ClassName);
            d.Provider.AddParameter("@assemblypath", DbType.String, plugin.AssemblyPath);
            d.Provider.AddParameter("@sourcefile", DbType.String, plugin.SourceFile);

            d.Provider.AddParameter("@date_modified", DbType.DateTime, DateTime.UtcNow);



            d.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);

            // Stays 0 if ExecuteNonQuery throws, because the assignment inside try never happens.
            int results = 0;
            try
            {
                results = d.Provider.ExecuteNonQuery(query);

            }
            catch (Exception e)
            {
                LogError(e, query);

            }

            return results;

        }

        /// <summary>
        /// Soft delete: the row stays in PLUG_IN with DELETED_DATE and DELETED_BY set, which hides
        /// it from List, Select and GetPluginRuntimeInstance and makes IsMarkedDeleted return true.
        /// plugin_id is bound as the GUID.
        /// </summary>
        public object Delete(string plugin_id)
        {
            DataService d = new DataService(_token);
            string query = "UPDATE PLUG_IN " +
                                    " SET DELETED_DATE = @deleted_date, " +
                                    "DELETED_BY = @deleted_by " +
                                   "WHERE PLUG_IN_GUID = @plugin_guid";
            d.Provider.AddParameter("@plugin_guid", DbType.Guid, plugin_id);
            d.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
            d.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);

            int results = 0;

            try
            {
                results = d.Provider.ExecuteNonQuery(query);
            }
            catch (Exception e)
            {
                LogError(e, query);

            }

            return results;
        }

        /// <summary>
        /// True only when a row with this GUID exists and has a non-null DELETED_DATE. An active
        /// row, an unknown GUID and a failed query all give false.
        /// </summary>
        public bool IsMarkedDeleted(string plugin_guid)
        {
            DataService d = new DataService(_token);

            DataTable dt = new DataTable();

            string q = "SELECT * FROM PLUG_IN WHERE PLUG_IN_GUID = @plugin_guid AND DELETED_DATE IS NOT NULL";

            d.Provider.AddParameter("@plugin_guid", DbType.Guid, plugin_guid);

            bool deleted = false;
            try
            {
                dt = d.Provider.DataTable(q);
                if (dt.Rows.Count > 0)
                    deleted = true;
            }
            catch (Exception e)
            {
                LogError(e, q);
            }
            return deleted;

        }

        /// <summary>
        /// Reverses Delete by setting both deletion columns back to NULL, so List and Select return
        /// the row again; the result is the affected-row count.
        /// </summary>
        public object UnDelete(string plugin_guid)
        {
            DataService d = new DataService(_token);
            string query = "UPDATE PLUG_IN " +
                                    " SET DELETED_DATE = NULL, " +
                                    "DELETED_BY = NULL " +
                                   "WHERE PLUG_IN_GUID = @plugin_guid";
            d.Provider.AddParameter("@plugin_guid", DbType.Guid, plugin_guid);

            int results = 0;

            try
            {
                results = d.Provider.ExecuteNonQuery(query);
            }
            catch (Exception e)
            {
                LogError(e, query);

            }

            return results;
        }


        #region "Helper"

        /// <summary>
        /// Enum.Parse is case-sensitive here, so PLUG_IN_TYPE must hold an exact PlugInType member
        /// name. PLUG_IN_ID goes through its string form, so "42" becomes 42, while a NULL id
        /// becomes "" and makes int.Parse throw. NULL text columns become empty strings.
        /// </summary>
        private PlugIn GetPlugInFromDataRow(DataRow r)
        {
            PlugIn p = new PlugIn();
            p.SID = ParseGuid(r["PLUG_IN_GUID"]);

            p.PlugInType = (PlugInType)Enum.Parse(typeof(PlugInType), r["PLUG_IN_TYPE"].ToString());
            p.Description = r["PLUG_IN_DESCRIPTION"].ToString();
            p.Name = r["PLUG_IN_NAME"].ToString();
            p.ID = int.Parse(r["PLUG_IN_ID"].ToString());
            p.ClassName = r["PLUG_IN_CLASS"].ToString();
            p.AssemblyPath = r["PLUG_IN_FILE_PATH"].ToString();
            p.SourceFile = r["SOURCE_FILE"].ToString();

            return p;
        }
        #endregion // Helper

        /// <summary>
        /// Loads the plugin's assembly and creates an instance of its main class.
        /// </summary>
        /// <param name="plugin_sid"></param>
        /// <returns></returns>
        internal object GetPluginRuntimeInstance(string plugin_sid)
        {
            // Select skips soft-deleted rows, so only an active plug-in can be instantiated; the
            // first record in the list is used.
            PlugInList pi = Select(plugin_sid);

            PlugIn p = pi[0];

            // Now load the assembly and instantiate a plugin
            Assembly DLL = Assembly.LoadFrom(p.AssemblyPath);

            // Only public types are searched, and they are matched by simple name, not namespace.
            // The loop does not stop at a match, so when two exported types share the name, the
            // later one is used.
            Type[] exportedTypes = DLL.GetExportedTypes();
            Type thePlugin = null;
            // Scan through all the exported types to find the plugin's main class.
            foreach (Type item in exportedTypes)
            {
                if (item.Name == p.ClassName)
                {
                    thePlugin = item;
                }
            }

            // Create a local instance of the plugin's main class.
            object pluginclass = DLL.CreateInstance(thePlugin.FullName);
            // The created object must implement ITask.PlugIn or this cast throws. Its ID is set to
            // the GUID string it was looked up by.
            ITask.PlugIn plugin = (ITask.PlugIn)pluginclass;
            plugin.ID = plugin_sid;


            // The instance is returned only when RuntimeControl's immediate base type is exactly
            // Control, or when RuntimeControlWS is set. A class Y : UserControl has BaseType
            // UserControl, so it passes only through the second test. When neither test holds, the
            // loaded instance is discarded and null is returned.
            if (plugin.RuntimeControl != null && plugin.RuntimeControl.GetType().BaseType == typeof(Control))
            {
                return pluginclass;
            }

            else if (plugin.RuntimeControlWS != null)
            {
                return pluginclass;
            }


            return null;


        }

        /// <summary>
        /// This is the meat and potatoes to retrieving execution data and return in some kind of common format
        /// </summary>
        internal bool ExecuteRuntime(InstanceRecipientTask ireciptask, object pluginInstance, out InstanceTaskDataList returnedData, out TaskState taskstate)
        {
            // converts our generic object back to the expected type
            ITask.PlugIn plugin = (ITask.PlugIn)pluginInstance;

            // Set the plugin instance properties
            plugin.DataID = ireciptask.TaskSID;

            // These identifiers must be set before Execute runs, because Updating and
            // GetPluginOutputData read them back to tag every data record.
            plugin.Token = _token;
            plugin.InstanceSID = ireciptask.InstanceSID;

            plugin.InstanceTaskSID = ireciptask.InstanceTaskSID;
            plugin.InstanceRecipientTaskSID = ireciptask.SID;
            plugin.Iteration = ireciptask.Iteration;
            plugin.ProcessSID = ireciptask.BaseTask.ProcessID;
            plugin.TaskName = ireciptask.BaseTask.Name;
            // A new subscription is added on each call, so running ExecuteRuntime twice on the
            // same instance makes each Updating event run the handler twice.
            plugin.Updating += Updating;
            // The out parameter gets a value here so that it is set before anything can throw.
            // Both branches below overwrite it when execution returns normally.
            taskstate = TaskState.Initialized;

            // Loads the stored name/value attributes for this task and its plug-in;
            // GetDataItemsFromAttributes turns them into the items DataBindControl applies.
            TaskAttributeList TaskAttributeList_ = new TaskAttributeService(_token).List(ireciptask.BaseTask.SID, ireciptask.BaseTask.PlugInID);

            plugin.DataItems = GetDataItemsFromAttributes(TaskAttributeList_);

            // set any input parameters for the plugin using the stored name/value pairs
            plugin.DataBindControl();

            // Plugin will do its thing, Execute returns the execution result
            object execreturn = plugin.RuntimeControl.GetType().GetMethod("Execute").Invoke(plugin.RuntimeControl, null);
            // Execute is looked up by name on RuntimeControl and called with no arguments, so the
            // control needs exactly one public method named Execute that takes none.
            bool Execution_Result;

            // An ExecutionState result counts as a successful call whatever its value. Its name is
            // mapped to TaskState, for example ExecutionState.Completed becomes "Completed" and
            // then TaskState.Completed, so every ExecutionState member returned needs a TaskState
            // member with the same name.
            if (execreturn.GetType() == typeof(ExecutionState))
            {
                Execution_Result = true;
                // Convert between the two task state enums
                taskstate = (TaskState)Enum.Parse(typeof(TaskState), ((ExecutionState)execreturn).ToString());
            }
            else
            {
                // Any result that is not an ExecutionState is unboxed as bool, so a plug-in
                // returning another type throws InvalidCastException here. true maps to Completed
                // and false to Failed.
                Execution_Result = (bool)execreturn;

                if (Execution_Result == true)
                {
                    taskstate = TaskState.Completed;

                }
                else
                {
                    taskstate = TaskState.Failed;

                }
            }

            // OutputData is read only after Execute has finished, so it reflects what the plug-in
            // produced during this run.
            returnedData = GetPluginOutputData(plugin, ireciptask);

            // return the task status as determined by the plugin
            return Execution_Result;

        }

        /// <summary>
        /// This will execute runtime code in a web service "mode"
        /// </summary>
        /// <param name="ireciptask"></param>
        public List<wsDataItem> ExecuteRuntimeWS_Get(InstanceRecipientTask ireciptask)
        {

            // Runs the task in the engine with the "script_soapget" action. The result must be a
            // sequence of arrays shaped [id, key, type name, required, ordinal, options], or the
            // as-cast yields null.
            TaskEngine te = new TaskEngine(_token);
            var result = te.ExecTaskInEngine(ireciptask, new object[][] { new object[] { "script_soapget", null } }, TaskAction.Execute) as IEnumerable<object[]>;


            try
            {
                // ToList forces the lazy projection inside try, so a null result, a wrong cast or
                // an unknown type name is caught here and gives null rather than failing later in
                // the caller.
                return result.Select(r => new wsDataItem
                {
                    ID = r[0] as string,
                    Key = r[1] as string,
                    DataType = (PlugInPropertyDataType)Enum.Parse(typeof(PlugInPropertyDataType), r[2] as string, true),
                    Required = (bool)r[3],
                    Ordinal = (int)r[4],
                    ListOptions = r[5] == null || (r[2] as string) != "list" ? null : (r[5] as IEnumerable<object[]>).Select(o => new wsListOption { Value = o[0] as string, Label = o[1] as string, Selected = o[2].ToString() == "true" }).ToList()

                }).ToList();
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Posts the submitted values and advances the workflow. It returns [new TaskState, SIDs of
        /// the recipient tasks that Evaluate creates or null, TaskState name].
        /// </summary>
        public object[] ExecuteRuntimeWS_Post(wsDataItemList dataItems, InstanceRecipientTask ireciptask)
        {
            TaskEngine te = new TaskEngine(_token);

            InstanceTaskService InstanceTask_ = new InstanceTaskService(_token);

            // The instance task is read before the engine runs; its recipient counter and state
            // are changed and saved after the engine returns.
            InstanceTask it = InstanceTask_.Select(ireciptask.InstanceTaskSID);

            // Each posted item becomes [ID, Key, Value, Values]. The projection is lazy and is
            // enumerated only when the engine reads it.
            var wsdata = dataItems.Select(di => new object[] { di.ID, di.Key, di.Value, di.Values });

            // The engine's result replaces ireciptask and must be an InstanceRecipientTask; its
            // TaskState feeds the instance task and the return value.
            ireciptask = te.ExecTaskInEngine(ireciptask, new object[][] { new object[] { "script_soappost", wsdata } }, TaskAction.Execute) as InstanceRecipientTask;
            // Each post counts as one more finished recipient on the shared instance task.
            it.RecipientComplete++;

            it.TaskState = ireciptask.TaskState;

            InstanceTask_.Update(it);

            InstanceService instance_service = new InstanceService(_token);

            Instance instance = instance_service.Select(ireciptask.InstanceSID);
            // Evaluate is run after the instance task is saved, so it sees the updated recipient
            // count and state when it decides which tasks come next.
            InstanceRecipientTaskList newirl = instance_service.Evaluate(instance);

            string[] ir_sids = null;
            // ir_sids stays null when Evaluate returns null or an empty list, so the caller gets
            // null and never an empty array.
            if (newirl != null && newirl.Count > 0)
            {
                ir_sids = new string[newirl.Count];
                for (int i = 0; i < newirl.Count; i++)
                {
                    ir_sids[i] = newirl[i].SID;
                }

            }
            return new object[] { ireciptask.TaskState, ir_sids, ireciptask.TaskState.ToString() };
        }

        /// <summary>
        /// Maps each task attribute to a PlugInDataItem in list order, carrying ID, key, value and
        /// ordinal. An empty Type string defaults to String. Any other Type is parsed
        /// case-sensitively, so it must name a PlugInPropertyDataType member, and a null Type makes
        /// Enum.Parse throw.
        /// </summary>
        public PluginDataItemList GetDataItemsFromAttributes(TaskAttributeList attributes)
        {

            PluginDataItemList di_list = new PluginDataItemList();

            foreach (TaskAttribute TaskAttribute_ in attributes)
            {
                PlugInDataItem item = new PlugInDataItem();

                item.DataType = TaskAttribute_.Type == "" ? PlugInPropertyDataType.String : (PlugInPropertyDataType)Enum.Parse(typeof(PlugInPropertyDataType), TaskAttribute_.Type);

                // ExtValue is set only when ExtAttribute is non-empty; otherwise the item keeps
                // its default ExtValue.
                if (TaskAttribute_.ExtAttribute != string.Empty)
                {
                    item.ExtValue = TaskAttribute_.ExtAttribute;
                }

                item.Value = TaskAttribute_.Value;

                // Associate the datakeys with the LOV 
                item.Key = TaskAttribute_.KeyID;

                item.ID = TaskAttribute_.SID;

                item.Ordinal = TaskAttribute_.Ordinal;

                di_list.Add(item);


            }
            return di_list;
        }

        /// <summary>
        /// Runs when the plug-in raises Updating. It first saves the reported values as
        /// InstanceTaskData tagged with the plug-in's identifiers. On a completing save or a system
        /// event it then updates the recipient task and instance task state, and it moves the
        /// process milestone for Milestone tasks.
        /// </summary>
        private void Updating(object sender, PlugInDataListEventArgs e)
        {
            ITask.PlugIn plugin = (ITask.PlugIn)sender;

            InstanceTaskDataList dil = new InstanceTaskDataList();
            // Get data from the Key/value DataItem

            if (e.DataItemList != null)
            {
                // DataItemList must be a List<ITask.PlugInDataItem> at runtime or this cast
                // throws.
                foreach (PlugInDataItem pdi in (List<ITask.PlugInDataItem>)e.DataItemList)
                {
                    // Need to handle multivalue objects
                    if (pdi.Value != null && pdi.Value.GetType() == typeof(InstanceTaskDataList))
                    {
                        InstanceTaskDataList dilist = (InstanceTaskDataList)pdi.Value;
                        dilist.ForEach(idata =>
                        {
                            // For multi-value items the key renames every record: with Complex
                            // set, key "Address" and property "City" give "Address_City"; without
                            // it, every record becomes "Address". An empty key leaves the records'
                            // own property names unchanged.
                            if (pdi.Key != string.Empty)
                            {
                                if (pdi.Complex)
                                {
                                    idata.Property = pdi.Key + "_" + idata.Property;
                                }
                                else
                                {
                                    idata.Property = pdi.Key;
                                }
                            }
                            idata.InstanceRecipTaskSID = plugin.InstanceRecipientTaskSID;
                            idata.InstanceTaskSID = plugin.InstanceTaskSID;
                            idata.TaskSID = plugin.DataID;
                            idata.UserSID = _token.UserID;
                        });
                        // Records already in the multi-value list are re-tagged in place and added
                        // as they are, so they keep their own values and data types.
                        dil.AddRange(dilist);
                    }
                    else if (pdi.Value != null)
                    {
                        InstanceTaskData idata = new InstanceTaskData();
                        idata.InstanceRecipTaskSID = plugin.InstanceRecipientTaskSID;

                        idata.InstanceTaskSID = plugin.InstanceTaskSID;
                        idata.TaskSID = plugin.DataID;
                        idata.UserSID = _token.UserID;
                        idata.Property = pdi.Key;
                        // As in GetPluginOutputData, a null value is skipped rather than stored;
                        // the data type name must exist in DataType.
                        idata.Value = pdi.Value.ToString();
                        // The plug-in data type is mapped to DataType by member name, so the name
                        // must exist in DataType or Enum.Parse throws.
                        idata.DataType = (DataType)Enum.Parse(typeof(DataType), pdi.DataType.ToString());
                        idata.Label = pdi.Key;
                        dil.Add(idata);

                    }

                }
                // Saving happens whenever DataItemList is non-null, even if every value was null
                // and dil is empty.
                InstanceTaskDataService idata_serv = new InstanceTaskDataService(_token);
                idata_serv.Save(dil);
            }

            // State changes only on a completing save mode or a system event; other saves only
            // store data.
            if (e.SaveMode == PlugInSaveMode.SaveComplete || e.SaveMode == PlugInSaveMode.SaveCompleteNoRedirect || e.IsSystem)
            {
                InstanceTaskService instancetask_service = new InstanceTaskService(_token);
                InstanceRecipientTaskService ireciptask_service = new InstanceRecipientTaskService(_token);

                InstanceRecipientTask ireciptask = ireciptask_service.Select(plugin.InstanceRecipientTaskSID);
                InstanceTask it = instancetask_service.Select(ireciptask.InstanceTaskSID);
                if (!e.IsSystem)
                {
                    // A user completion always ends the recipient task as Completed, whatever the
                    // plug-in reports.
                    ireciptask.TaskState = TaskState.Completed;
                    ireciptask.EndDate = DateTime.UtcNow;

                    ireciptask_service.SetState(ireciptask);
                    instancetask_service.Update(it);

                }
                else
                {
                    // System events take the state from the plug-in's ExecutionState by member
                    // name. Only a terminal state, one that is neither Initialized nor Started,
                    // sets the end date and writes the state and a RecipientComplete of 1 to the
                    // instance task; otherwise only the recipient task's state is saved.
                    ireciptask.TaskState = (TaskState)Enum.Parse(typeof(TaskState), e.ExecutionState.ToString());
                    if (ireciptask.TaskState != TaskState.Initialized && ireciptask.TaskState != TaskState.Started)
                    {
                        ireciptask.EndDate = DateTime.UtcNow;
                        it.TaskState = ireciptask.TaskState;

                        ireciptask_service.SetState(ireciptask);
                        it.TaskState = ireciptask.TaskState;
                        it.RecipientComplete = 1;
                        instancetask_service.Update(it);

                    }
                    else
                    {
                        ireciptask_service.SetState(ireciptask);
                    }
                }

                // Post completion code should be maintained here
                if (ireciptask.BaseTask.TaskTypeName == "Milestone")
                {
                    // Milestone tasks update the process instance milestone directly
                    InstanceTaskData milestonedata = dil.Find(idata => idata.Property == "Milestone");
                    if (milestonedata != null)
                    {
                        Instance.InstanceService i_service = new Instance.InstanceService(_token);

                        i_service.UpdateMilestone(ireciptask.InstanceSID, milestonedata.Value);
                    }


                }
            }

        }

        /// <summary>
        /// Rebuilds the plug-in's InstanceData from this recipient task's saved records, grouping
        /// them by Property in the order each property first appears. For example, records Color,
        /// Size, Color give two items: Color holding two records and Size holding one.
        /// </summary>
        private void DataReloading(object sender, PlugInEventArgs e)
        {

            ITask.PlugIn plugin = (ITask.PlugIn)sender;

            InstanceTaskDataService InstanceTaskData_ = new InstanceTaskDataService(_token);
            InstanceTaskDataList dil = InstanceTaskData_.ListByRecipient(plugin.InstanceRecipientTaskSID);

            PluginDataItemList dataitems = new PluginDataItemList();

            dil.ForEach(idata =>
            {

                // Does the list already contain this key?
                int i = dataitems.FindIndex(di => di.Key == idata.Property);
                // A key seen for the first time gets a new item whose Value is an empty
                // InstanceTaskDataList, and i then points at that last-added item.
                if (i == -1)
                {
                    PlugInDataItem new_di = new PlugInDataItem();
                    new_di.Key = idata.Property;
                    new_di.Value = new InstanceTaskDataList();

                    dataitems.Add(new_di);

                    i = dataitems.Count - 1;
                }
                ((InstanceTaskDataList)dataitems[i].Value).Add(idata);

            });

            e.PlugIn.InstanceData = dataitems;
        }
        /// <summary>
        /// Converts OutputData into InstanceTaskData tagged with the recipient task's identifiers,
        /// following the same rules as Updating, but takes TaskSID from BaseTask.SID and also sets
        /// DataSID to the key. Nothing is saved here; the list is returned to ExecuteRuntime, and
        /// null values are skipped.
        /// </summary>
        private InstanceTaskDataList GetPluginOutputData(ITask.PlugIn plugin, InstanceRecipientTask ireciptask)
        {
            InstanceTaskDataList dil = new InstanceTaskDataList();
            // Get data from the Key/value DataItem

            if (plugin.OutputData != null)
            {
                // OutputData must be a List<ITask.PlugInDataItem> at runtime or this cast throws.
                foreach (PlugInDataItem pdi in (List<ITask.PlugInDataItem>)plugin.OutputData)
                {
                    if (pdi.Value != null)
                    {
                        // Update existing InstanceData that came in CorrelationData
                        if (pdi.Value.GetType() == typeof(InstanceTaskDataList))
                        {
                            InstanceTaskDataList dilist = (InstanceTaskDataList)pdi.Value;
                            dilist.ForEach(idata =>
                            {
                                if (pdi.Key != string.Empty)
                                {
                                    if (pdi.Complex)
                                    {
                                        idata.Property = pdi.Key + "_" + idata.Property;
                                    }
                                    else
                                    {
                                        idata.Property = pdi.Key;
                                    }
                                }
                                idata.InstanceRecipTaskSID = ireciptask.SID;
                                idata.InstanceTaskSID = ireciptask.InstanceTaskSID;
                                idata.TaskSID = ireciptask.BaseTask.SID;
                                idata.UserSID = _token.UserID;

                            });
                            dil.AddRange(dilist);
                        }
                        else
                        {
                            InstanceTaskData idata = new InstanceTaskData();
                            idata.InstanceRecipTaskSID = ireciptask.SID;
                            idata.InstanceTaskSID = ireciptask.InstanceTaskSID;
                            idata.TaskSID = ireciptask.BaseTask.SID;
                            idata.UserSID = _token.UserID;
                            idata.Property = pdi.Key;
                            idata.DataSID = pdi.Key;
                            idata.Value = pdi.Value.ToString();
                            // As in Updating, the data type name must exist in DataType for this
                            // parse to succeed.
                            idata.DataType = (DataType)Enum.Parse(typeof(DataType), pdi.DataType.ToString());
                            idata.Label = pdi.Key;
                            dil.Add(idata);

                        }
                    }
                }
            }
            return dil;
        }


    }

}
namespace Obvetro.Workflow.AppService
{
    using System.Collections.Generic;
    /// <summary>
    /// Holds one attribute row of a plug-in: the SID inherited from BaseObject plus label, ordinal
    /// and runtime flag. The parameterless constructor is used when rows are read from the
    /// database.
    /// </summary>
    public class PlugInAttribute : BaseObject
    {
        private string _label;
        private int _ordinal;
        private bool _isruntime;
        public PlugInAttribute()
        {

        }

        /// <summary>
        /// Keeps the token for later calls that need the user's context.
        /// </summary>
        public PlugInAttribute(Token t)
        {
            _token = t;
            tv = true;
        }

        public PlugInAttribute(Token t, string sid)
        {
            PlugInAttributeService PlugInAttributeService_ = new PlugInAttributeService(t);
            _token = t;
        }


        #region Properties

        public string Label
        {
            get { return _label; }
            set { _label = value; }
        }
        public bool IsRunTime
        {
            get { return _isruntime; }
            set { _isruntime = value; }
        }

        public int Ordinal
        {
            get { return _ordinal; }
            set { _ordinal = value; }
        }

        #endregion //Properties
    }

    /// <summary>
    /// Represents a collection of plugin attributes.
    /// </summary>
    public class PlugInAttributeList : List<PlugInAttribute>
    {
        public PlugInAttributeList()
        {
        }

    }
}
namespace Obvetro.Workflow.AppService
{
    using System;
    using System.Data;
    using System.Collections.Generic;
    using System.Linq;
    using Obvetro.DataService;

    /// <summary>
    /// Reads plug-in attributes from PLUG_IN_ATTRIBUTE with the same pattern as PlugInService: a
    /// fresh DataService per call, with errors logged and an empty or partial list returned.
    /// </summary>
    public class PlugInAttributeService : BaseService
    {
        public PlugInAttributeService(Token t)
            : base(t)
        {

        }

        /// <summary>
        /// The filter is the owning plug-in's GUID. Only rows with a null DELETED_DATE are
        /// returned, sorted by ATTRIBUTE_ORDINAL ascending.
        /// </summary>
        public PlugInAttributeList List(string filter)
        {
            string query = "SELECT ATTRIBUTE_GUID, ATTRIBUTE_LABEL,ATTRIBUTE_ORDINAL, IS_RUNTIME FROM PLUG_IN_ATTRIBUTE WHERE PLUG_IN_GUID = @plugin_guid AND DELETED_DATE IS NULL ORDER BY ATTRIBUTE_ORDINAL";


            PlugInAttributeList teamList = new PlugInAttributeList();

            DataService d = new DataService(_token);
            DataTable dt = new DataTable();

            d.Provider.AddParameter("@plugin_guid", DbType.Guid, filter);

            try
            {
                // A row that fails to convert stops the loop; attributes added before it are still
                // returned.
                foreach (DataRow r in d.Provider.DataTable(query).Rows)
                {
                    PlugInAttribute t = GetPlugInAttrFromDataRow(r);

                    teamList.Add(t);

                }

            }
            catch (Exception e)
            {
                LogError(e, query);

            }

            return teamList;
        }
        /// <summary>
        /// The ordinal goes through its string form, so a NULL ordinal throws in int.Parse.
        /// Convert.ToBoolean accepts bit or bool values, non-zero numbers and "True"/"False" text,
        /// but throws on DBNull.
        /// </summary>
        private PlugInAttribute GetPlugInAttrFromDataRow(DataRow r)
        {
            PlugInAttribute p = new PlugInAttribute();
            p.SID = ParseGuid(r["ATTRIBUTE_GUID"]);
            p.Label = r["ATTRIBUTE_LABEL"].ToString();
            p.Ordinal = int.Parse(r["ATTRIBUTE_ORDINAL"].ToString());
            p.IsRunTime = Convert.ToBoolean(r["IS_RUNTIME"]);

            return p;
        }


    }
}
namespace Obvetro.Workflow.AppService
{
    using System;

    /// <summary>
    /// Holds one recorded statistic value for a process, with its name, stat type and publish
    /// status; nothing is validated or computed here.
    /// </summary>
    public class ProcessStatistic
    {
        private string _processSID;
        private string _processName;
        private ProcessStatType _statType;
        private string _publishStatus;
        private float _value;
        private DateTime _dateRecorded;

        public string ProcessSID
        {
            get { return _processSID; }
            set { _processSID = value; }
        }

        public string ProcessName
        {
            get { return _processName; }
            set { _processName = value; }
        }

        public ProcessStatType StatType
        {
            get { return _statType; }
            set { _statType = value; }
        }

        public string PublishStatus
        {
            get { return _publishStatus; }
            set { _publishStatus = value; }
        }

        public float Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public DateTime DateRecorded
        {
            get { return _dateRecorded; }
            set { _dateRecorded = value; }
        }
    }
}
