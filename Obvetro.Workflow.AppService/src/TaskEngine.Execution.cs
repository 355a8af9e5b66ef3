/*
 * Runs workflow tasks in two ways: scripted task types create a script object inside a hosting
 * ScriptEngine and replay action lines against it, and node-based task types are sent as an HTTP
 * request to a plugin endpoint. ExecTaskInEngine resolves a TaskTypeMapping and builds one scope
 * per call. It swaps named scripts in or checks free-form actions against GUIDs and an
 * allowed-name setting, then runs each line, moving values in and out through
 * ExecuteCoreServiceAction using names found by GetMatchingTaskObject. ExecNodeTask either waits
 * for a TaskState string or hands the request to a pool thread, and both paths save failures as an
 * "Error" InstanceTaskData row. Most other methods pivot task attributes into a table and convert
 * between TaskPrefill, PrefillValue and InstanceTaskData so prefills can take the newest stored
 * data of a process task.
 */
#pragma warning disable 1591

namespace Obvetro.Workflow.AppService
{
    using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Linq;
	using System.Web;
	using System.Web.Services;
	using System.Data;
    using Obvetro.DataService;
    using Obvetro.ObjConversionService;
    using System.Data.SqlClient;
	using System.IO;
	using Newtonsoft.Json;
	using System.Net;
    using System.Text;
    using System.Threading.Tasks;
    using Obvetro.Workflow.AppService.FormBuilder;
    using System.Text.RegularExpressions;
	using Obvetro.Workflow.AppService.Common;
    using Obvetro.Common;
    using System.Configuration;
    using Microsoft.Scripting.Hosting;

    public partial class TaskEngine : BaseService
    {
        /// <summary>
        /// Each element of execActions is an action string followed by optional data. The action is
        /// either the name of a script on the task type, with or without '@', or a free-form line.
        /// It returns the value left in execTaskResult after every action has run, and throws when
        /// a free-form action is neither a GUID nor a call to an allowed method.
        /// </summary>
        public object ExecTaskInEngine(InstanceRecipientTask ireciptask, object[][] execActions, TaskAction actionMode)
        {
            TaskTypeMapping ttm = GetTaskType(ireciptask.BaseTask.TaskTypeSID);
            ScriptEngine engine = GetTaskEngine();
            ScriptScope scope = engine.CreateScope();
            // Records the running task on the instance before any script line executes.
            _irtCurrentExecutingTask = ireciptask;
            // Five random characters give a per-call scope variable such as "o_" plus the suffix.
            // Every "_." in an action line is later rewritten to this name, so scripts refer to
            // the object as "_".
            string temp_object_name = "o_" + BaseService.RandomString(5);
            string runtimeObjectName = ttm.RuntimeObject;

            // Config and ReadOnly swap in the task type's config or view object; any other mode
            // keeps RuntimeObject.
            if (actionMode == TaskAction.Config)
                runtimeObjectName = ttm.ConfigObject;
            else if (actionMode == TaskAction.ReadOnly)
                runtimeObjectName = ttm.ViewObject;

                // The object name is used both as a module and as a callable. For a name X this
                // runs "import X" and then assigns the result of "X()" to the temporary variable.
                engine.Execute(string.Format("import {0}", runtimeObjectName), scope);
            
                engine.Execute(string.Format("{0} = {1}()", temp_object_name, runtimeObjectName), scope);
            
                dynamic tempTaskObject = engine.Execute(temp_object_name, scope);

                // Objects that expose an ExecuteServiceAction event get it bound, by method name,
                // to this instance's ExecuteActionEventHandler. CreateDelegate is called with
                // ignoreCase and throwOnBindFailure both true. Objects without the event run with
                // no handler attached.
                System.Reflection.EventInfo executeActionEvent = tempTaskObject.GetType().GetEvent("ExecuteServiceAction");
                    
                if (executeActionEvent != null)
                    executeActionEvent.AddEventHandler(tempTaskObject, System.Delegate.CreateDelegate(executeActionEvent.EventHandlerType, this, "ExecuteActionEventHandler", true, true));

                // Kept across every action and line, so the result of one line can feed the GET or
                // SET of a later one.
                dynamic execTaskResult = null;

                foreach (object[] action_args in execActions)
                {
                    // The first element must be a string; the optional second element is the data
                    // that a [data] placeholder later binds to.
                    string action = action_args[0] as string;
                    string cleaned_action = action;
                    if (!string.IsNullOrEmpty(cleaned_action))
                        cleaned_action = cleaned_action.Trim();
                    object data = action_args.Length > 1 ? action_args[1] : null;
                    object tempdata = data;

                    //isactions
                    if (ttm.Scripts.Exists(f => f.Name.Equals(action.Replace("@", ""))))
                    {
                        action = ttm.Scripts.Where(f => f.Name.Equals(action.Replace("@", ""))).FirstOrDefault().Script;
                    }
                    else
                    {
                        //custom/api actions
                        bool valid = false;
                        // A GUID passes, whether bare or wrapped in double quotes, as judged by
                        // IsGuid.
                        if (IsGuid(cleaned_action) || IsGuid(cleaned_action.Replace("\"", "")))
                        {
                            valid = true;
                        }
                        else if (ConfigurationManager.AppSettings["valid_actions"] != null && !string.IsNullOrEmpty(ConfigurationManager.AppSettings["valid_actions"]))
                        {
                            string[] valid_actions = ConfigurationManager.AppSettings["valid_actions"].Split(';');
                            // Accepts exactly one call on "_" with an optional "iapi.name ="
                            // prefix and at most one argument, which must be an iapi.name or the
                            // literal [data]. For example, "iapi.total = _.Sum([data])" matches
                            // with group 2 equal to "Sum", while "_.Sum(x)" fails. Group 2 is then
                            // compared, ignoring case, with each trimmed entry of the
                            // semicolon-separated valid_actions setting, and empty entries are
                            // skipped.
                            Match called = Regex.Match(cleaned_action, @"^(iapi\.\w+\s*=\s*)?_\.(\w+)\((iapi\.\w+|\[data\])?\)$");
                            for (int j = 0; j < valid_actions.Length; j++)
                            {
                                if (!string.IsNullOrEmpty(valid_actions[j]) && called.Success && called.Groups[2].Value.Equals(valid_actions[j].Trim(), StringComparison.CurrentCultureIgnoreCase))
                                {
                                    valid = true;
                                }
                            }
                        }
                        // Without a valid_actions setting, only named scripts and GUID actions get
                        // past this point.
                        if (!valid)
                        {
                            throw new Exception("Illegal action attempted in Engine: " + cleaned_action + " is not valid");
                        }
                    }

                    // Splits on '|' and on line breaks, drops blank lines and lines that start
                    // with //, and cuts trailing // text. For example, "_.A()|_.B() // note"
                    // yields "_.A()" and "_.B()".
                    var action_lines = action.Trim().Split(new[] { "|", "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Where(s => !s.Trim().StartsWith("//")).Select(s => s.IndexOf("//") == -1 ? s : s.Substring(0, s.IndexOf("//")).Trim());
                    // Once set, every following line is skipped until a line that is exactly "}".
                    // Blocks do not nest, so the first "}" ends skipping.
                    bool skip_till_else = false;
                    foreach (var action_line in action_lines)
                    {
                        // The replacement covers the whole line, including any "_." inside string
                        // literals.
                        string current_action = action_line.Trim().Replace("_.", temp_object_name + ".");
                        string orig = null;


                        // After every '(' of "if (" and every ')' are removed, the text is split
                        // on '!', '=' and space. The first token names an output object and the
                        // last token is the value to compare against. For example, "if
                        // (iapi.status != done)" fetches iapi.status. skip_till_else becomes
                        // result.Equals("done"), and because '!' is present it is then inverted. A
                        // condition without '=', or whose first token matches no object, leaves
                        // the skip state unchanged.
                        if (current_action.StartsWith("if ("))
                        {
                            current_action = current_action.Replace("if (", "").Replace(")", "").Trim();
                            string[] ifparams = current_action.Split('!', '=', ' ');
                            string if_matching_task_obj = GetMatchingTaskObject(ifparams[0].Trim(), TaskObjectType.Output);
                            if (if_matching_task_obj != null)
                            {
                                var result = ExecuteCoreServiceAction(ireciptask, if_matching_task_obj, null, "GET");

                                if (current_action.IndexOf("=") != -1)
                                {
                                    // The literal token null is compared by reference. Any other
                                    // token is compared as a string, so non-string results never
                                    // equal it.
                                    if (ifparams[ifparams.Length - 1] == "null")
                                        skip_till_else = result == null;
                                    else
                                        skip_till_else = result.Equals(ifparams[ifparams.Length - 1]);

                                    if (current_action.IndexOf("!") != -1)
                                    {
                                        skip_till_else = !skip_till_else;
                                    }
                                }
                            }
                        }
                        else if (current_action == "}")
                            skip_till_else = false;
                        else if (!skip_till_else && current_action != "{")
                        {
                            //get instance task data associated with the process task
                            string matchingTaskObject = GetMatchingTaskObject(current_action, TaskObjectType.Input);

                            //replace param with [paramData]
                            if (matchingTaskObject != null)
                            {
                                orig = current_action.Replace(matchingTaskObject, "[paramData]");
                            }

                            // This GET runs even when no input object matched, in which case the
                            // object name passed is null. Its result replaces any earlier
                            // tempdata.
                            tempdata = ExecuteCoreServiceAction(ireciptask, matchingTaskObject, execTaskResult, "GET");

                                current_action = orig ?? current_action;

                            //setting output
                            string settingOutput = GetMatchingTaskObject(current_action, TaskObjectType.Output);

                            if (settingOutput != null)
                            {
                                Match match = _returnObjMatchRegEx.Match(current_action);
                                string param_name = match.Value.Replace("=", "").Trim();

                                current_action = current_action.Replace(match.Value, "").Trim();
                            }

                            // The caller's data takes precedence over any value fetched by the GET
                            // above.
                            if (current_action.IndexOf("[data]", StringComparison.OrdinalIgnoreCase) != -1)
                            {
                                current_action = current_action.Replace("[data]", "[paramData]");
                                tempdata = data;
                            }

                            // Tenant, process task and instance SIDs are set before each executed
                            // line, so code reached from the script sees the current task.
                            SharedState.Tenant = _token.DataID;
                            SharedState.ProcessTaskSid = ireciptask.BaseTask.SID;
                            SharedState.InstanceSid = ireciptask.InstanceSID;

                            // Lines that still contain '=' are run only for their effect, and
                            // execTaskResult keeps its previous value; any other line's result
                            // replaces it.
                            if (current_action.Contains("[paramData]"))
                            {
                                scope.SetVariable("paramData", tempdata);
                                if (current_action.IndexOf("=") != -1)
                                {
                                    engine.Execute(current_action.Replace("[paramData]", "paramData"), scope);
                                }
                                else
                                    execTaskResult = engine.Execute(current_action.Replace("[paramData]", "paramData"), scope);
                            }
                            else
                                execTaskResult = engine.Execute(current_action, scope);

                            // The value returned by the SET call, not the raw script result,
                            // becomes the carried result.
                            if (settingOutput != null)
                                execTaskResult = ExecuteCoreServiceAction(ireciptask, settingOutput, execTaskResult, "SET");

                            // Cleared so that the next line does not reuse this line's parameter.
                            tempdata = null;
                        }

                    }
            }

            // Null when no line ran or none produced a value.
            return execTaskResult;
        }

        /// <summary>
        /// Calls the node plugin for the task type and returns the same task object. TaskState is
        /// updated only when the synchronous call succeeds and returns a state name.
        /// </summary>
        public InstanceRecipientTask ExecNodeTask(InstanceRecipientTask ireciptask)
        {
            // local_node_root, when configured, replaces the data instance's service URL as the
            // base.
            string plugins_root = _token.GetDataInstance().ServiceURL;
            if (ConfigurationManager.AppSettings["local_node_root"] != null)
            {
                plugins_root = ConfigurationManager.AppSettings["local_node_root"];
            }
            Uri uri = new Uri(plugins_root);
            // Only scheme, host and port of the base are kept. The path comes from the task type
            // name, lowercased with spaces turned into hyphens, so "Send Email" gives
            // /plugins/send-email/execute followed by the SIDs and license id as query values.
            string endpoint = uri.Scheme + "://" + uri.Host + ":" + uri.Port + "/plugins/" + ireciptask.BaseTask.TaskTypeName.ToLowerInvariant().Replace(" ", "-") + "/execute?instance_sid=" + ireciptask.InstanceSID + "&reciptask_sid=" + ireciptask.SID + "&ptask_sid=" + ireciptask.BaseTask.SID + "&process_sid=" + ireciptask.BaseTask.ProcessID + "&license_id=" + _token.DataID;


            TaskTypeMapping ttm = GetTaskType(ireciptask.BaseTask.TaskTypeSID);

            WebRequest request = WebRequest.Create(endpoint);
            // 200000 ms is 200 seconds for the synchronous request and response calls.
            request.Timeout = 200000;

            String oauth_token = _token.OAuthToken;


            OAuthService oauthService = new OAuthService(_token);
            // The caller's token is replaced by a restricted one limited to the two listed
            // commands, and that token is what the OAuth header carries.
            oauth_token = oauthService.GenerateRestrictedAccessToken(_token.DataID,
                                                       _token.UserID,
                                                       new int[] { (int)OAuthCommand.Command.TaskService_Including_UAPs, (int)OAuthCommand.Command.PrefillService });


            string receivedtext = "";

            request.Headers.Add("OAuth", "oauth_token=" + oauth_token);
            request.Headers.Add("FromObvetroWCF", "true");

            // Only these two execution modes send a POST body. Other modes send no body and use
            // the request's default method.
            if (ttm.TaskType.ExecutionMode == TaskExecutionMode.SystemWithRecips
                || ttm.TaskType.ExecutionMode == TaskExecutionMode.SystemWithRecipsAndNotification)
            {
                string recipsJsonString = GetTaskRecipientsJson(ireciptask);
                request.Method = "POST";
                StringBuilder sb = new StringBuilder();
                StringWriter stringWriter = new StringWriter(sb);
                // WriteRawValue inserts the recipients text unescaped, giving {"recipients":
                // <json>}, so GetTaskRecipientsJson must return valid JSON. ContentLength is set
                // before the stream is written.
                using (JsonTextWriter jsonWriter = new JsonTextWriter(stringWriter))
                {
                    jsonWriter.WriteStartObject();
                    jsonWriter.WritePropertyName("recipients");
                    jsonWriter.WriteRawValue(recipsJsonString);
                    jsonWriter.WriteEndObject();
                }
                stringWriter.Close();
                byte[] byteArray = Encoding.UTF8.GetBytes(sb.ToString());
                request.ContentLength = byteArray.Length;
                request.ContentType = "application/json";
                request.GetRequestStream().Write(byteArray, 0, byteArray.Length);
            }

            //don't wait for execution task type to finish
            bool isAsyncTask = ireciptask.BaseTask.TaskTypeSID == "de7dd43b-3845-40eb-b46f-9d3a2b751409" || ireciptask.BaseTask.TaskTypeSID == "4207f59d-61b7-4aec-9627-115637ee71b5";

            try
            {
                // Both conditions must hold; otherwise these task types also wait for the
                // response.
                bool useThreadsForNodeRestTask = ConfigurationManager.AppSettings["UseThreadsForNodeRestTask"] == "true";
                if (isAsyncTask && useThreadsForNodeRestTask)
                {
                    // The method returns without waiting, and TaskState is left unchanged for this
                    // call.
                    var info = new SendRequestOnThreadInfo(request, ireciptask);
                    System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(SendRequestOnThread), info);
                }
                else
                {
                    using (StreamReader sr2 = new StreamReader(request.GetResponse().GetResponseStream()))
                        receivedtext = sr2.ReadToEnd();

                    // The response body must be exactly a TaskState member name, because
                    // Enum.Parse here is case-sensitive. For example, "Completed" parses. Any
                    // other text throws into the general catch below and is saved as an error row.
                    ireciptask.TaskState = (TaskState)Enum.Parse(typeof(TaskState), receivedtext);
                }
            }
            catch (WebException webex)
            {

                try { 

                    // Error responses such as non-success status codes land here. Their body, or
                    // "Response is null", is combined with the exception message and saved as a
                    // data row labeled "Error". The task state stays as it was, and a failure
                    // while saving is only logged.
                    receivedtext = webex.Response == null ? "Response is null" : new StreamReader(webex.Response.GetResponseStream()).ReadToEnd();
                    receivedtext = receivedtext + " Web exception Message:" + webex.Message;
                    InstanceTaskDataList itdl = new InstanceTaskDataList();
                    InstanceTaskData itd = new InstanceTaskData();
						itd.InstanceRecipTaskSID = ireciptask.SID;
						itd.InstanceTaskSID = ireciptask.InstanceTaskSID;
						itd.TaskSID = ireciptask.TaskSID;
						itd.Label = "Error";
						itd.Value = receivedtext;
						itdl.Add(itd);
					InstanceTaskData.InstanceTaskDataService itds = new InstanceTaskData.InstanceTaskDataService(this._token);
						itds.Save(itdl);
						
						}
						catch (Exception ex)
						{
							LogError(ex);
						}
			}
			catch (Exception ex)
			{

                try { 

                    // Any other failure, including an unparseable state name, is saved with its
                    // message and stack trace.
                    receivedtext = ex.Message + ex.StackTrace;
                    InstanceTaskDataList itdl = new InstanceTaskDataList();
                    InstanceTaskData itd = new InstanceTaskData();
						itd.InstanceRecipTaskSID = ireciptask.SID;
						itd.InstanceTaskSID = ireciptask.InstanceTaskSID;
						itd.TaskSID = ireciptask.TaskSID;
						itd.Label = "Error";
						itd.Value = "Non-web exception message" + receivedtext;
						itdl.Add(itd);
					InstanceTaskData.InstanceTaskDataService itds = new InstanceTaskData.InstanceTaskDataService(this._token);
						itds.Save(itdl);
						
						}
						catch (Exception ex1)
						{
							LogError(ex1);
						}
			}

			return ireciptask;
		}

		/// <summary>
		/// Runs on a pool thread. The response is disposed unread, so the plugin's answer never
		/// changes the task state here. Failures are saved as an "Error" row in the same way as the
		/// synchronous path.
		/// </summary>
		private void SendRequestOnThread(object state)
		{
			var info = (SendRequestOnThreadInfo)state;
			var request = info.webrequest;
			var ireciptask = info.ireciptask;
			try
			{
				using (var response = request.GetResponse()) { }
			}
			catch (Exception ex)
			{
                try { 
				String receivedtext = ex.Message + ex.StackTrace;
					InstanceTaskDataList itdl = new InstanceTaskDataList();
					InstanceTaskData itd = new InstanceTaskData();
						itd.InstanceRecipTaskSID = ireciptask.SID;
						itd.InstanceTaskSID = ireciptask.InstanceTaskSID;
						itd.TaskSID = ireciptask.TaskSID;
						itd.Label = "Error";
						itd.Value = "Send request on thread " + receivedtext;
						itdl.Add(itd);
					InstanceTaskData.InstanceTaskDataService itds = new InstanceTaskData.InstanceTaskDataService(this._token);
						itds.Save(itdl);
						}
					
					catch (Exception ex1)
						{
							LogError(ex1);
						}
						
			}
		}

		private void ThreadEvaluation(InstanceRecipientTask ireciptask, int delay)
		{
			// This allows to evaluate the Task after delay has executed.
			try
			{
				if (delay > 0)
				{
					// Blocks the current thread for delay seconds; zero or negative values do not
					// wait.
					System.Threading.Thread.Sleep(delay * 1000);
				}
				InstanceRecipientTask.InstanceRecipientTaskService irthttprequesttask_service = new InstanceRecipientTask.InstanceRecipientTaskService(this._token);

				// The end date is stored in UTC, and the task is marked Completed before any
				// re-evaluation.
				ireciptask.EndDate = DateTime.UtcNow;
				ireciptask.TaskState = TaskState.Completed;
                irthttprequesttask_service.SetState(ireciptask);

				if (delay > 0)
				{
					// The owning instance is re-evaluated only after a positive delay. Otherwise
					// the state change is saved with no evaluation, and any error is logged rather
					// than thrown.
					Instance.InstanceService service = new Instance.InstanceService(this._token);
					Instance i = service.Select(ireciptask.InstanceSID);
					service.Evaluate(i);
				}

			}
			catch (Exception ex)
			{
				LogError(ex);
			}


		}

		//for string contains instead of equals
		private bool IApiParamExists(string action, string param, out string reformattedAction)
		{
			// A param found at position 0 does not count. The search ignores case but Replace does
			// not, so a match that differs in case returns true with the action text unchanged.
			reformattedAction = null;
			if (action.IndexOf(param, StringComparison.OrdinalIgnoreCase) > 0)
			{
				reformattedAction = action.Replace(param, "[paramData]");
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the first entry of _iapiTaskObjectList, in list order, that the line contains,
		/// ignoring case. Input entries must appear after the first character, and output entries
		/// must start the line. When one name is a prefix of another, whichever comes first in the
		/// list wins. Returns null when none match.
		/// </summary>
		private string GetMatchingTaskObject(string currentAction, TaskObjectType taskObjectType)
		{
			string taskObject = null;
			if (taskObjectType == TaskObjectType.Input)
				taskObject = _iapiTaskObjectList.FirstOrDefault(s => currentAction.IndexOf(s, StringComparison.OrdinalIgnoreCase) > 0);
			else
				taskObject = _iapiTaskObjectList.FirstOrDefault(s => currentAction.IndexOf(s, StringComparison.OrdinalIgnoreCase) == 0);
			return taskObject;
		}
		private TaskTypeMapping GetTaskType(string task_type_sid)
		{
			// Case-insensitive SID match; returns null for an unknown SID.
			return GetTaskTypeMappings().Where(tt => tt.SID.Equals(task_type_sid, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
		}

		/// <summary>
		/// Pivots the task's attributes into a table. Row 0 holds the distinct KeyIDs in list
		/// order, and each later row is one distinct Ordinal in first-seen order. For example,
		/// attributes (Name,0), (Url,0), (Name,1) give [[Name,Url],[v,v],[v,null]]. A key missing
		/// for an ordinal stays null.
		/// </summary>
		public object[][] GetTaskConfigData(string task_sid, bool getObjs = false)
		{
			TaskAttributeService tas = new TaskAttributeService(this._token);

			TaskAttributeList tat = tas.List(task_sid, null);

			//item 1 is (keys)/ column headers
			var _keys = tat.OrderBy(ta => ta.Ordinal).ThenBy(ta => ta.KeyID);
			var column_headers = tat.Select(ta => ta.KeyID).Distinct().ToArray();
			var ords = tat.Select(ta => ta.Ordinal).Distinct().ToArray();

			object[][] retData = new object[ords.Length + 1][];

			retData[0] = column_headers;

			for (int row = 0; row < ords.Length; row++)
			{

				int currentOrd = ords[row];
				var rowData = new object[column_headers.Length];

				for (int column = 0; column < column_headers.Length; column++)
				{
					string key = column_headers[column];

                    // Only the first attribute with this key and ordinal is used.
                    TaskAttribute ta = tat.Where(at => at.KeyID == key && at.Ordinal == currentOrd).DefaultIfEmpty(null).FirstOrDefault();

					if (ta != null)
					{
						if (!getObjs)
						{
							// A non-empty ExtAttribute takes precedence over Value; with getObjs
							// set, the attribute object itself is returned instead.
							rowData[column] = !string.IsNullOrEmpty(ta.ExtAttribute) ? ta.ExtAttribute : ta.Value;
						}
						else
						{
							rowData[column] = ta;
						}
					}
				}
				retData[row + 1] = rowData;
			}

			return retData; ;
		}

		public TaskPrefill[] GetRequiredPrefillsForNodeTask(string process_task_sid)
		{
			TaskAttributeService tas = new TaskAttributeService(this._token);

			TaskAttributeList tat = tas.List(process_task_sid, null);

			// Looks for PrefillParams first, then queryParams, both matched ignoring case.
			var pre_prefill_query_param_atr = tat.Where(ta => ta.KeyID.Equals("PrefillParams", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();


			//query_param may still be new to some processes... so just check
			//for queryParams
			if (pre_prefill_query_param_atr == null)
			{
				pre_prefill_query_param_atr = tat.Where(ta => ta.KeyID.Equals("queryParams", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
			}

			// Returns null when neither attribute exists or both its Value and ExtAttribute are
			// empty.
			if (pre_prefill_query_param_atr == null || (string.IsNullOrEmpty(pre_prefill_query_param_atr.Value) && string.IsNullOrEmpty(pre_prefill_query_param_atr.ExtAttribute)))
				return null;

			// Value is preferred over ExtAttribute, and the chosen text must be a JSON array of
			// TaskPrefill; malformed JSON throws.
			TaskPrefill[] prefill_from_config_datas = JsonConvert.DeserializeObject<TaskPrefill[]>(string.IsNullOrEmpty(pre_prefill_query_param_atr.Value) ? pre_prefill_query_param_atr.ExtAttribute : pre_prefill_query_param_atr.Value);

			return prefill_from_config_datas;
		}

        //assumes that only one matching Instance Task Data will be found
        public TaskPrefill[] FillPrefillsWithMatchingTaskData(TaskPrefill[] tpPrefills, string instance_sid, string process_task_sid)
        {
            // A null array returns null. With no stored rows, the array is returned untouched.
            // Otherwise matching entries are replaced in place, and the same array is returned.
            if (tpPrefills == null)
                return null;
            
            InstanceTaskData.InstanceTaskDataService itdsvc = new InstanceTaskData.InstanceTaskDataService(this._token);
			
			InstanceTaskDataList itdl = itdsvc.List(instance_sid);

			// Keeps rows for this process task whose TaskState is the default value, newest first
			// by instance task id and then recipient task id. The query is deferred, so Count,
			// First and the Where below each enumerate it again.
			var itdlFrez = itdl.Where(id => id.TaskState == default(TaskState) && id.TaskSID.Equals(process_task_sid, StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(id => id.InstanceTaskID)
					 .ThenByDescending(id => id.InstanceRecipTaskID);

            if (itdlFrez.Count() > 0)
            {
                //get the last set of Instance Task Data 
			
				var matchRecipTaskID = itdlFrez.First().InstanceRecipTaskID;
				// Only rows from the newest recipient task are considered, so older runs never
				// supply values.
				var relevantMatchingTaskData = itdlFrez.Where(id => id.InstanceRecipTaskID.Equals(matchRecipTaskID));

                for (int currentPrefill = 0; currentPrefill < tpPrefills.Length; currentPrefill++)
                {
                    InstanceTaskData currentTaskData = FindMatchingDataForPrefill(relevantMatchingTaskData, tpPrefills[currentPrefill]);

                    if (currentTaskData != null)
                    {
						tpPrefills[currentPrefill] = FillTaskPrefillValuesFromInstanceData(tpPrefills[currentPrefill], currentTaskData);
						// QuestionType is taken from the matched row after the values are copied.
						tpPrefills[currentPrefill].QuestionType = currentTaskData.QuestionType;
                    }
                }
            }

            return tpPrefills;
        }

        public InstanceTaskData FillInstanceDataWithMatchingPrefill(TaskMapping tm, PrefillValue[] prefills)
        {
            // Returns null for a missing mapping, for null or empty prefills, or when no prefill
            // matches. Otherwise it builds a new InstanceTaskData from the mapping and the
            // prefill's value and meta fields.
            if (prefills == null || prefills.Length == 0 || tm == null)
                return null;

            var tpMatch = FindMatchingTaskPrefill(tm, prefills);

            if (tpMatch != null)
                return new InstanceTaskData
                {
                    DataClientID = tpMatch.ClientID,
                    DataSID = tm.SID,
                    Value = tpMatch.Value != null ? tpMatch.Value.ToString() : null,
                    DataType = FormParser.GetDataType(tm.QuestionType),
                    QuestionType = tm.QuestionType,
                    MetaValue1 = tpMatch.Meta1,
                    MetaValue2 = tpMatch.Meta2,
					Label = tm.Text,
					Property = tm.KeyID
                };

            return null;
        }

        private PrefillValue FindMatchingTaskPrefill(TaskMapping tm, PrefillValue[] prefills)
        {
            // A prefill matches on either QuestionID or KeyID, and the first match in array order
            // wins.
            return prefills.Where(tp => tp.ClientID == tm.QuestionID || tp.ClientID == tm.KeyID).FirstOrDefault();
        }

		//if prefill does not have a value, but the ITD has a matching DataClientID then use it, otherwise try DataSID
        public InstanceTaskData FindMatchingDataForPrefill(IEnumerable<InstanceTaskData> itdl, TaskPrefill tp)
        {
            // Tries DataSID, then DataClientID, then Property, each compared exactly with the
            // prefill's ClientID. Empty fields never match. Returns null when no pass matches.
            string sPrefillID = tp.ClientID;
            var matchingData = itdl.Where(d => !string.IsNullOrEmpty(d.DataSID) && d.DataSID == sPrefillID).FirstOrDefault();
            
			if (matchingData == null)
				matchingData = itdl.Where(d => !string.IsNullOrEmpty(d.DataClientID) && d.DataClientID == sPrefillID).FirstOrDefault();

			if (matchingData == null)
				matchingData = itdl.Where(d => !string.IsNullOrEmpty(d.Property) && d.Property == sPrefillID).FirstOrDefault();

			return matchingData;
        }

		//if no instance task found for prefill, do nothing.
		//Otherwise replace the prefill values with the found instance task data
        public TaskPrefill FillTaskPrefillValuesFromInstanceData(TaskPrefill tp, InstanceTaskData itd)
        {
            // ClientID is overwritten only when the row has a DataClientID. InstanceDataSID is set
            // on every call that passes the null check, linking the prefill to the row.
            if (tp == null || itd == null)
                return tp;
                tp.Value = itd.Value;
                tp.Meta1 = itd.MetaValue1;
                tp.Meta2 = itd.MetaValue2;

			if (!string.IsNullOrEmpty(itd.DataClientID))
			{ 
				tp.ClientID =  itd.DataClientID;
            }

            tp.InstanceDataSID = itd.SID;
			return tp;
        }

		//meant to be used when the instance task data has never existed
		//because the task has never been run before
        public TaskPrefill FillTaskPrefillValuesFromTaskPrefill(TaskPrefill tp, TaskPrefill tp1)
        {
            // Copies value, metas and ClientID only; ParameterName, SubType and InstanceDataSID
            // keep their old values.
            if (tp == null || tp1 == null)
                return tp;

            tp.Value = tp1.Value;
            tp.Meta1 = tp1.Meta1;
            tp.Meta2 = tp1.Meta2;
            tp.ClientID = tp1.ClientID;
            return tp;
        }

        //Node overwrites the object passed - so here's a let's try to go back conversion;
        public PrefillValue[] MakePrefillValuesFromTaskPrefills(TaskPrefill[] tpPrefills)
        {
            // Creates one new PrefillValue per prefill, in the same order, copying seven fields; a
            // null array returns null.
            if (tpPrefills == null)
                return null;

			PrefillValue[] pvs = new PrefillValue[tpPrefills.Length];
            for (int i = 0; i < tpPrefills.Length; i++)
            {
                pvs[i] = new PrefillValue();
                pvs[i].ClientID = tpPrefills[i].ClientID;
                pvs[i].Meta1 = tpPrefills[i].Meta1;
                pvs[i].Meta2 = tpPrefills[i].Meta2;
                pvs[i].ParameterName = tpPrefills[i].ParameterName;
                pvs[i].SubType = tpPrefills[i].SubType;
                pvs[i].Value = tpPrefills[i].Value;
                pvs[i].InstanceDataSID = tpPrefills[i].InstanceDataSID;
            }
            return pvs;
        }

        //here. Given a list of Instance Task Data, create the equivalent prefills for passing to 
        //the Task Plugin
        public List<TaskPrefill> GeneratePefillsFromInstanceData(IEnumerable<InstanceTaskData> itdl)
        {
            // Returns null for a null or empty sequence. Property becomes ParameterName, and
            // ClientID is not set on the resulting prefills.
            if (itdl == null || itdl.Count() < 1)
                return null;

            List<TaskPrefill> taskPrefills = new List<TaskPrefill>();

            foreach (InstanceTaskData currentData in itdl)
            {
                TaskPrefill tp = new TaskPrefill();
                tp.DataType = currentData.DataType;
                tp.InstanceDataSID = currentData.SID;
                tp.Meta1 = currentData.MetaValue1;
                tp.Meta2 = currentData.MetaValue2;
                tp.Ordinal = currentData.Ordinal;
                tp.ParameterName = currentData.Property;
                tp.TaskSID = currentData.TaskSID;
                tp.Value = currentData.Value;
                taskPrefills.Add(tp);
            }

            return taskPrefills;
        }
        

    }
}
