/*
 * Exposes workflow task operations over the service: listing a user's tasks, running task actions,
 * starting requests with posted data, completing tasks, and approving tasks from links that answer
 * with HTML. Most paths load or build an InstanceRecipientTask through the workflow app services
 * and pack the work as rows of action name and data. They pass these to
 * TaskEngine.ExecTaskInEngine and shape the engine's result into a contract ReturnData or a
 * response stream. ExecuteTaskAction, GetTaskRuleOptions and GetApprovalTaskRuleOptions all go
 * through ExecutePostTaskAction, which uses the numeric mode to decide how the task is obtained.
 * The stream methods write response properties on OperationContext.Current, so they must run
 * inside a WCF operation, and every service call uses the shared _userToken.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;
using System.Data;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.ServiceModel;

using Obvetro.Workflow.AppService;
using Obvetro.ObjConversionService;
using MelreTix.Service.Contracts;
using TaskState = Obvetro.Workflow.AppService.TaskState;


namespace MelreTix.Service
{
    /// <summary>
    /// Service that accepts and returns XML or JSON
    /// </summary>
	public partial class ObvetroService
	{
        /// <summary>
        /// Lists pending tasks for a user
        /// </summary>
        /// <param name="contact_sid">Contact Id</param>
        /// <returns></returns>
		public Contracts.Task.List ListProcessTasksByUser(string contact_sid)
		{
            // Only tasks assigned directly to the contact are fetched; each one is converted into
            // the contract Task below.
            Obvetro.Workflow.AppService.TaskList tasks = new RecipientService(_userToken).ListDirectlyAssignedTasks(contact_sid);
			Contracts.Task.List returnTasks = new Contracts.Task.List();

			returnTasks.Items = new List<MelreTix.Service.Contracts.Task>(tasks.Select(task => MelreTix.Service.Contracts.Task.Converter.Import(task)));
            // The count is read from the same list through its List<Task> view, so TotalItemCnt
            // always equals the number of converted items and no paging happens here.
            returnTasks.TotalItemCnt = ((List<Obvetro.Workflow.AppService.Task>)(tasks)).Count;

			return returnTasks;
		}

        public Contracts.InstanceRecipientTask.List ListOpenTasksByUser(string contact_sid)
        {
            // Open tasks are fetched for the recipient; the two literal arguments are passed to
            // ListOpenTasksByRecipient unchanged.
            IEnumerable<Obvetro.Workflow.AppService.InstanceRecipientTask> iRecipTasks = 
                new Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService(_userToken).ListOpenTasksByRecipient(
                contact_sid, 
                "INSTANCE_ID", 
                false);
            List<MelreTix.Service.Contracts.InstanceRecipientTask> returnTasks = new List<MelreTix.Service.Contracts.InstanceRecipientTask>(
                iRecipTasks.Select(irtask => MelreTix.Service.Contracts.InstanceRecipientTask.Converter.Import(irtask)));
            MelreTix.Service.Contracts.InstanceRecipientTask.List taskList = new MelreTix.Service.Contracts.InstanceRecipientTask.List ();
            // TotalItemCnt is taken from the converted list, so it matches Items exactly.
            taskList.TotalItemCnt = returnTasks.Count;
            taskList.Items = returnTasks;
            return taskList;
        }
        
        /// <summary>
        /// Runs ExecuteTaskAction and unwraps its Data as a raw response. Two shapes are handled: a
        /// Stream is returned as is, and an object[] is read as the stream followed by its content
        /// type. Any other Data, including null, yields a null stream.
        /// </summary>
        public Stream ExecuteTaskActionStream(string ireciptask_sid, string mode, string actions, string data)
        {
            Contracts.ReturnData returnData = ExecuteTaskAction(ireciptask_sid, mode, actions, data);
            if (returnData.Data is Stream)
            {
                return returnData.Data as Stream;
            }
            if (returnData.Data is object[])
            {
                object[] retdata = returnData.Data as object[];
                Stream retStream = retdata[0] as Stream;
                // The content type string is stored in the outgoing "iapi_ctype" message property
                // for the response to use.
                OperationContext.Current.OutgoingMessageProperties["iapi_ctype"] = retdata[1] as string;
                // The stream is rewound so the response is written from its first byte, even if
                // the engine left the position at the end after writing.
                retStream.Position = 0;
                return retStream;
            }

            return null;
        }

        /// <summary>
        /// Echoes the posted stream back unchanged.
        /// </summary>
        public Stream ExecutePostStream(Stream streamPost)
        {
            return streamPost;
        }

        /// <summary>
        /// Execute a task action
        /// </summary>
        /// <param name="ireciptask_sid"></param>
        /// <param name="mode"></param>
        /// <param name="actions"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public Contracts.ReturnData ExecuteTaskAction(string ireciptask_sid, string mode, string actions, string data)
        {
            MelreTix.Service.Contracts.PostData postObj = null;
            // A non-empty data string becomes a single row holding a single cell; for example
            // "abc" becomes [["abc"]]. Null or empty data gives null.
            object[][] dataObj = string.IsNullOrEmpty(data) ? null : new object[][] { new object[] { data } };
            // An actions value starting with "{" is read as a JSON-serialized PostData that may
            // hold several items, and data is then ignored. Any other value is treated as one
            // action name paired with dataObj.
            if (actions.StartsWith("{"))
            {
                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(actions));
                postObj = new DataContractJsonSerializer(typeof(Contracts.PostData)).ReadObject(ms) as Contracts.PostData;
            }
            else
            {
                Contracts.PostDataItem dataItem = new Contracts.PostDataItem { Action = actions, Data = dataObj };
                postObj = new Contracts.PostData();
                postObj.Items = new Contracts.PostDataItem[] { dataItem };
            }
            // request_name and client_sid go in as null; a leading start_request item in the JSON
            // form can supply them.
            return ExecutePostTaskAction(ireciptask_sid, mode, null, null, postObj);
        }

        //execute action(evaluate, next, and approval) passed via POST
        public Contracts.ReturnData ExecutePostTaskAction(string object_sid, string mode, string request_name, string client_sid, Contracts.PostData postData)
        {
            // The whole body is wrapped so any failure is rethrown with the call's parameters in
            // the message.
            try
            {
                // These values are filled only from a leading start_request item and are read only
                // by the StartRequest mode.
                string parent_sid = null;
                string dataSourceType = null;
                string dataSourceSID = null;
                bool isCopiedRequest = false;

                //  varify postData; remove any empty space
                for (int i = 0; i < postData.Items.Length; i++)
                {
                    // Action names are trimmed so comparisons such as "start_request" still match
                    // when the caller sent surrounding spaces; null or empty names are left as
                    // they are.
                    string action = postData.Items[i].Action;
                    if (!string.IsNullOrEmpty(action))
                        postData.Items[i].Action = action.Trim();
                }

                // A leading start_request item carries request settings, not an action. Its data
                // rows become a dictionary, and the item is removed so the engine never sees it.
                // Its values replace the request_name and client_sid arguments and set them to
                // null when a key is absent.
                if (postData.Items[0].Action == "start_request")
                {
                    Dictionary<string, object> dataDic = new CollectionConverter().ConvertArrayToDictionary((object[][])postData.Items[0].Data);
                    postData.Items = postData.Items.Skip(1).ToArray();
                    client_sid = dataDic.ContainsKey("client_sid") ? dataDic["client_sid"] as string : null;
                    request_name = dataDic.ContainsKey("request_name") ? dataDic["request_name"] as string : null;
                    parent_sid = dataDic.ContainsKey("parent_sid") ? dataDic["parent_sid"] as string : null;
                    dataSourceType = dataDic.ContainsKey("data_obj_type_sid") ? dataDic["data_obj_type_sid"] as string : null;
                    dataSourceSID = dataDic.ContainsKey("data_obj_id") ? dataDic["data_obj_id"] as string : null;
                    // is_copied_request must hold a boxed bool; any other type fails the unboxing
                    // cast and ends up in the catch below.
                    isCopiedRequest = dataDic.ContainsKey("is_copied_request") ? (bool)dataDic["is_copied_request"] : false;
                }

                // Empty strings are turned into null so later calls see a single form of "not
                // given".
                if (request_name == "")
                    request_name = null;
                if (client_sid == "")
                    client_sid = null;

                Contracts.ReturnData ret = null;
                // mode must be a decimal integer string. Enum.ToObject does not validate the
                // value, so a number that matches no branch below leaves both _irtask and ret
                // null, and the method returns null.
                TaskAction modeAct = (TaskAction)Enum.ToObject(typeof(TaskAction), Int32.Parse(mode));
                Obvetro.Workflow.AppService.InstanceRecipientTask _irtask = null;

                // Execute mode opens the recipient task and lets it run only while it is
                // Initialized or Started.
                if (modeAct == TaskAction.Execute)
                {
                    //Compute
                    Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService _serviceir = new Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService(_userToken);
                    _irtask = _serviceir.Open(object_sid);

                    if (_irtask.TaskState != TaskState.Initialized && _irtask.TaskState != TaskState.Started)
                    {
                        ret = new MelreTix.Service.Contracts.ReturnData();
                        // The description carries the task's current state in lower case, so the
                        // caller can see why nothing ran.
                        ret.Description = "The status for this task is now set to " + _irtask.TaskState.ToString().ToLower() + ". Please review the request summary";
                        // Clearing the task skips the engine, and because resultEval then stays
                        // null, the Execute block below adds nothing to this description-only
                        // result.
                        _irtask = null;
                    }
                }
                else if (modeAct == TaskAction.ReadOnly)
                {
                    // Resend assignments
                    Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService _serviceir = new Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService(_userToken);
                    // ReadOnly mode loads the task with Select instead of Open and does not check
                    // its state.
                    _irtask = _serviceir.Select(object_sid);
                }
                else if (modeAct == TaskAction.Preview || modeAct == TaskAction.Config)
                {
                    // In Preview and Config modes object_sid names a base task. An unsaved
                    // recipient task wraps the first match, which is null when there is none.
                    Obvetro.Workflow.AppService.Task.TaskService es = new Obvetro.Workflow.AppService.Task.TaskService(_userToken);
                    Obvetro.Workflow.AppService.Task ltask = es.Select(object_sid).FirstOrDefault();
                    _irtask = new Obvetro.Workflow.AppService.InstanceRecipientTask();
                    _irtask.BaseTask = ltask;
                    // The first cell of the first item may hold "|"-separated key~value pairs,
                    // matched by key prefix. For example, "request_name~Laptop|client_sid~42" sets
                    // InstanceName to "Laptop" and ManagerSID to "42".
                    if (postData.Items[0].Data != null && ((object[][])postData.Items[0].Data).Length > 0)
                    {
                        string[] pairs = (((object[][])postData.Items[0].Data)[0][0] as string).Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string pair in pairs)
                        {
                            if (pair.StartsWith("request_name"))
                                _irtask.InstanceName = pair.Split('~')[1];
                            else if (pair.StartsWith("client_sid"))
                                _irtask.ManagerSID = pair.Split('~')[1];
                        }
                    }
                }
                else if (modeAct == TaskAction.StartRequest)
                {
                    // StartRequest mode treats object_sid as the process to start and creates a
                    // new instance with the current user as its creator.
                    Obvetro.Workflow.AppService.Instance.InstanceService _serviceInstance = new Obvetro.Workflow.AppService.Instance.InstanceService(_userToken);
                    Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService _serviceReciptask = new Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService(_userToken);
                    // Only child requests, where parent_sid is set, get the CHILD_FIRST completion
                    // requirement.
                    string autoCompleteRequirements = (parent_sid == null) ? null : Obvetro.Common.Constants.InstanceCompletionReqs.CHILD_FIRST.ToString();
                    // The view lock is applied only to child requests that are not copies.
                    string viewLockTime = (parent_sid == null || isCopiedRequest) ? null : "1200"; //1200 seconds = 20 minutes
                    Obvetro.Workflow.AppService.Instance _instance = _serviceInstance.Create(object_sid, _userToken.UserID, client_sid, request_name, parent_sid, null, autoCompleteRequirements, viewLockTime, dataSourceType, dataSourceSID);
                    // Evaluate is told whether this is a top-level request. The first recipient
                    // task it yields, if any, is reloaded through Open before the engine runs;
                    // with none, the engine step is skipped.
                    _irtask = _serviceInstance.Evaluate(_instance, (parent_sid == null)).FirstOrDefault();
					if(_irtask != null)
					    _irtask = _serviceReciptask.Open(_irtask.SID);
                }
                else if (modeAct == TaskAction.Direct)
                {
                    // Direct mode loads nothing: object_sid is set as the task type on an
                    // in-memory placeholder task.
                    _irtask = new Obvetro.Workflow.AppService.InstanceRecipientTask();
                    _irtask.BaseTask = new Obvetro.Workflow.AppService.Task();
                    _irtask.BaseTask.TaskTypeSID = object_sid;
                }

                //execute actions
                object resultEval = null;
                if (_irtask != null)
                {
                    // Each PostDataItem becomes an [Action, Data] row in its original order, and
                    // the mode is passed on to the engine.
                    resultEval = new TaskEngine(_userToken).ExecTaskInEngine(_irtask, postData.Items.Select(i => new object[] { i.Action, i.Data }).ToArray(), modeAct);

                    ret = new MelreTix.Service.Contracts.ReturnData();
                    // For the Preview, Config and Direct placeholder tasks, InstanceSID may be
                    // null.
                    ret.InstanceSID = _irtask.InstanceSID;

                    // object[][] shares List<object[]>'s data contract name, so it can't be a second known type of
                    // ReturnData.Data: its rows travel as the registered List<object[]>.
                    if (resultEval != null && !(resultEval is Obvetro.Workflow.AppService.InstanceRecipientTask))
                        ret.Data = resultEval is object[][] ? ((object[][])resultEval).ToList() : resultEval;
                }

                // resultEval is assigned only when _irtask was non-null, so the _irtask reads
                // below are reached only with a task present.
                if (modeAct == TaskAction.Execute || modeAct == TaskAction.StartRequest)
                {
                    if (resultEval != null)
                    {
                        // A list of next recipient tasks replaces the raw value set above with
                        // converted contract items.
                        if (resultEval is Obvetro.Workflow.AppService.InstanceRecipientTaskList)
                        {
                            Obvetro.Workflow.AppService.InstanceRecipientTaskList iRecipientTasks = resultEval as Obvetro.Workflow.AppService.InstanceRecipientTaskList;

                            Contracts.InstanceRecipientTask.List tasksList = new Contracts.InstanceRecipientTask.List();
                            tasksList.Items = iRecipientTasks.Select(nt => Contracts.InstanceRecipientTask.Converter.Import(nt)).ToList();

                            ret.Data = tasksList;
                        }
                        // The recipient task SID and its comment setting are returned only when
                        // the engine produced a result.
                        ret.InstanceSID = _irtask.InstanceSID;
                        ret.IRecipTaskSID = _irtask.SID;
                        ret.AllowProcessComments = _irtask.AllowProcessComments;
                    }
                }

                return ret;
            }
            catch (Exception ex)
            {
                // The message records every input so the failing call can be reconstructed from
                // the log.
                string message = "Error in ExecutePostTaskAction, params object_sid: " + object_sid + " mode: " + mode +
                    " request_name: " + request_name + " client_sid: " + client_sid + "postData: " ;

                if (postData != null)
                {
                    message += " not null " + postData.ToString();
                }
                else
                {
                    message += " is null ";
                }
                message += " Exception is " + ex.Message + " Stack trace: " + ex.StackTrace;

                // The original exception is kept as the inner exception, so its type and stack are
                // still available to callers.
                throw new Exception(message, ex);
               
            }

        }


        /// <summary>
        /// Execute a script
        /// </summary>
        /// <param name="task_sid"></param>
        /// <param name="script"></param>
        /// <returns></returns>
        public object[][] GetTaskRuleOptions(string task_sid, string script)
        {
            // Sends the script name as the only action, with no data. Mode "4" is parsed into a
            // TaskAction by ExecutePostTaskAction.
            MelreTix.Service.Contracts.PostData postObj = null;
            MelreTix.Service.Contracts.PostDataItem dataItem = new Contracts.PostDataItem { Action = script, Data = null };
            postObj = new MelreTix.Service.Contracts.PostData();
            postObj.Items = new MelreTix.Service.Contracts.PostDataItem[] { dataItem };
            // Row results come back as List<object[]> after the ReturnData conversion and are
            // turned back into object[][]; any other Data gives null.
            return (ExecutePostTaskAction(task_sid, "4", null, null, postObj).Data as List<object[]>)?.ToArray();
        }


        /// <summary>
        /// Execute a script
        /// </summary>
        /// <param name="task_sid"></param>
        /// <param name="original_sid"></param>
        /// <param name="script"></param>
        /// <returns></returns>
        public object[][] GetApprovalTaskRuleOptions(string task_sid, string original_sid, string script)
        {
            // Works like GetTaskRuleOptions, but a given original_sid is sent as the single data
            // cell [[original_sid]].
            MelreTix.Service.Contracts.PostData postObj = null;
            object[][] dataObj = null;
            if (!string.IsNullOrEmpty(original_sid))
            {
                dataObj = new object[1][];
                dataObj[0] = new object[] { original_sid };
            }
            MelreTix.Service.Contracts.PostDataItem dataItem = new Contracts.PostDataItem { Action = script, Data = dataObj};
            postObj = new MelreTix.Service.Contracts.PostData();
            postObj.Items = new MelreTix.Service.Contracts.PostDataItem[] { dataItem };
            return (ExecutePostTaskAction(task_sid, "4", null, null, postObj).Data as List<object[]>)?.ToArray();
        }
        
        /// Returns a stream instead of a returndata which gives LOTS of XML
    
        public Stream StartRequestWithDataReturnDetail(string process_sid, string client_sid, string request_name, string contenttype, Stream info)
        {
            // Forces the detailed form of the response.
            return this.StartRequestWithData(process_sid, client_sid, request_name, true, contenttype, info);
       
        }

        public System.IO.Stream StartRequestWithData(string process_sid, string client_sid, string request_name, string contenttype, Stream info)
        {
            // Uses the short form, which lists the next tasks when there are any.
            return this.StartRequestWithData(process_sid,client_sid,request_name,false,contenttype,info);
       
        }
               

        /// <summary>
        /// Starts a new request with the posted data and returns the request or next task info (track # etc)
        /// </summary>
        /// <param name="process_sid"></param>
        /// <returns></returns>
        public System.IO.Stream StartRequestWithData(string process_sid, string client_sid, string request_name, bool returnDetailAlways, string contenttype, Stream info)
        {
            // When no client is given, the calling user becomes the client.
            if (string.IsNullOrEmpty(client_sid))
                client_sid = _userToken.UserID;
            Obvetro.Workflow.AppService.Instance.InstanceService _service = new Obvetro.Workflow.AppService.Instance.InstanceService(_userToken);
            // The new instance is evaluated at once; its first recipient task, if any, is reloaded
            // with Open so the engine gets the opened task.
            Obvetro.Workflow.AppService.Instance _instance = _service.Create(process_sid, _userToken.UserID, client_sid, request_name);
            Obvetro.Workflow.AppService.InstanceRecipientTask _irtask = _service.Evaluate(_instance).FirstOrDefault();
            if (_irtask != null)
            {
                Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService _serviceReciptask = new Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService(_userToken);
                _irtask = _serviceReciptask.Open(_irtask.SID);
            }

            StreamMessageConverter msgConverter = new StreamMessageConverter();
            // The posted body is parsed into a dictionary and handed to the engine as the data of
            // a single "script_restpost" action.
            object info2 = msgConverter.ConvertStreamMessageToDictionary(info);
            
            object[][] customData = new object[1][];
            customData[0] = new object[] { "script_restpost", info2 };

            object resultEval = new TaskEngine(_userToken).ExecTaskInEngine(_irtask, customData, TaskAction.Execute);

            HttpResponseMessageProperty responseProperty = new HttpResponseMessageProperty();
            // Only the exact string "xml" selects text/xml; any other value, including "XML", gets
            // JSON.
            string resContentType = contenttype.Equals("xml") ? "text/xml" : "application/json";
            responseProperty.Headers.Add("Content-Type", resContentType);
            OperationContext.Current.OutgoingMessageProperties.Add(HttpResponseMessageProperty.Name, responseProperty);
                Dictionary<string,object> firstTask = null;
                CollectionConverter aconv = new CollectionConverter();
                // When the engine returns at least one next task, the response describes the next
                // tasks; otherwise it falls through to the instance summary.
                if (resultEval is Obvetro.Workflow.AppService.InstanceRecipientTaskList && (resultEval as Obvetro.Workflow.AppService.InstanceRecipientTaskList).Count > 0)
                {
                    
                    if (returnDetailAlways)
                    {
                        // The instance is reloaded after the engine ran, so the returned fields
                        // reflect its stored state.
                        _instance = _service.Select(_instance.SID);
                        IEnumerable<Dictionary<string, Object>> recipientsConverted = aconv.ConvertCollectionToDictionaryCollection(resultEval as Obvetro.Workflow.AppService.InstanceRecipientTaskList, new string[] { "SID", "BaseTask.Name", "BaseTask.TaskTypeName" });
                        firstTask = aconv.ConvertObjectToDictionary(_instance, new string[] { "SID", "ID", "Name", "StartDate", "LastMilestone", "LastMilestoneDate"});
                        // The values are taken by position, which relies on each converted
                        // dictionary listing SID, BaseTask.Name and BaseTask.TaskTypeName in the
                        // order they were requested.
                        firstTask.Add("nextTaskSID", recipientsConverted.FirstOrDefault().ElementAt(0).Value);
                        firstTask.Add("nextTaskName", recipientsConverted.FirstOrDefault().ElementAt(1).Value);
                        firstTask.Add("nextTaskType", recipientsConverted.FirstOrDefault().ElementAt(2).Value);
                        return msgConverter.ConvertEnumerableToMessage(firstTask, MessageConvertFormat.Dictionary, contenttype, "request");
                    }
                    else
                    {
                        // The short form returns one flat row per next task under the "nexttasks"
                        // root.
                        IEnumerable<Object[]> recipientsConverted = aconv.ConvertCollectionToFlatArray(resultEval as Obvetro.Workflow.AppService.InstanceRecipientTaskList, true, new string[] { "SID", "BaseTask.Name", "BaseTask.TaskTypeName" }); 
                        return msgConverter.ConvertEnumerableToMessage(recipientsConverted, MessageConvertFormat.StringArray, contenttype, "nexttasks");
                    }
                }
                else
                {
                    // With no next tasks, the reloaded instance's summary fields are returned
                    // under the "request" root.
                    _instance = _service.Select(_instance.SID);
                    firstTask = aconv.ConvertObjectToDictionary(_instance, new string[] { "SID", "ID", "Name", "StartDate", "LastMilestone", "LastMilestoneDate" });
                    return msgConverter.ConvertEnumerableToMessage(firstTask, MessageConvertFormat.Dictionary, contenttype, "request");
                }
        }

        /// <summary>
        /// Completes a recipient task with posted data. It runs only when the task is assigned to
        /// the caller, is Initialized or Started, and its base task has IsConfigured set to "Yes";
        /// otherwise it answers with an error message.
        /// </summary>
        public System.IO.Stream CompleteTask(string ireciptask_sid, string contenttype, Stream info)
        {
            Obvetro.Workflow.AppService.Instance.InstanceService _serviceir = new Obvetro.Workflow.AppService.Instance.InstanceService(_userToken);
            StreamMessageConverter msgConverter = new StreamMessageConverter();
            object info2 = msgConverter.ConvertStreamMessageToDictionary(info);
            
            object[][] customData = new object[1][];
            customData[0] = new object[] { "script_restpost", info2 };

            TaskEngine taskEngine = new TaskEngine(_userToken);	

            Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService _serviceReciptask = new Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService(_userToken);
            Obvetro.Workflow.AppService.InstanceRecipientTask _irtask = _serviceReciptask.Select(ireciptask_sid);

            // The content type goes into the "iapi_ctype" property and the body format is set to
            // Raw, instead of writing the Content-Type header directly as StartRequestWithData
            // does.
            OperationContext.Current.OutgoingMessageProperties["iapi_ctype"] = contenttype.Equals("xml") ? "text/xml" : "application/json";
            OperationContext.Current.OutgoingMessageProperties["WebBodyFormatMessageProperty"] = new WebBodyFormatMessageProperty(WebContentFormat.Raw);

            if (_irtask.UserSID == _userToken.UserID && (_irtask.TaskState == Obvetro.Workflow.AppService.TaskState.Initialized || _irtask.TaskState == Obvetro.Workflow.AppService.TaskState.Started))
            {
                if (_irtask.BaseTask.IsConfigured == "Yes")
                {
                    // Open's return value is discarded; the engine receives the task loaded by
                    // Select above.
                    _serviceReciptask.Open(_irtask.SID);
                    object retVal =  taskEngine.ExecTaskInEngine(_irtask, customData, TaskAction.Execute);
                    // Next tasks are returned as flat rows; otherwise the instance summary is
                    // reloaded and returned.
                    if (retVal is InstanceRecipientTaskList && (retVal as InstanceRecipientTaskList).Count > 0)
                    {
                        IEnumerable<Object[]> recipients = new CollectionConverter().ConvertCollectionToFlatArray(retVal as InstanceRecipientTaskList, true, new string[] { "SID", "BaseTask.Name", "BaseTask.TaskTypeName" });
                        return msgConverter.ConvertEnumerableToMessage(recipients, MessageConvertFormat.StringArray, contenttype, "nexttasks");

                    }
                    else {
                        Obvetro.Workflow.AppService.Instance _inst = _serviceir.Select(_irtask.InstanceSID);
                        IDictionary<string, object> dynobj = new CollectionConverter().ConvertObjectToDictionary(_inst, new string[] { "SID", "ID", "Name", "StartDate", "LastMilestone", "LastMilestoneDate" });
                        return msgConverter.ConvertEnumerableToMessage(dynobj, MessageConvertFormat.Dictionary, contenttype, "request");
                    }
                }
            }

            // The same message covers a missing task, a task owned by someone else, a closed state
            // and an unconfigured base task.
            Dictionary<string, object> errdynobj = new Dictionary<string, object>();
            errdynobj.Add("error", "Task is not configured, does not exist or is not assigned to you");
            return msgConverter.ConvertEnumerableToMessage(errdynobj, MessageConvertFormat.Dictionary, contenttype, "message");
        }

		/// <summary>
		///  Approves the task based upon a choice id and optionally comments, authorization via ireciptask sid only
		/// </summary>
		/// <param name="ireciptask"></param>
		/// <param name="choice_sid"></param>
		/// <returns></returns>
        public System.IO.Stream ApproveTaskWithComments(string ireciptask_sid, string choice_sid, string comments_to_add, string authtoken)
        {
            // Marks the call as coming from the comment page, so the comment prompt is skipped.
            return InternalApproveTask(ireciptask_sid, choice_sid, comments_to_add,authtoken, true);
        }

        /// <summary>
		///  Approves the task based upon a choice id, authorization via ireciptask sid only
		/// </summary>
		/// <param name="ireciptask"></param>
		/// <param name="choice_sid"></param>
		/// <returns></returns>
        public System.IO.Stream ApproveTask(string ireciptask_sid, string choice_sid, string authtoken)
        {         
            // Passes no comments and lets the comment prompt appear when the task asks for one.
            return InternalApproveTask(ireciptask_sid, choice_sid, null,authtoken, false);
        }

		/// <summary>
		/// Runs a series of checks, each of which can end the call with an HTML status page:
		/// missing input, unknown task, wrong task type, email approval not allowed, and task
		/// already finished. It may then return a comment form. Otherwise it runs the approval
		/// script, confirms the task completed, and logs the token out. Each ReturnHTML call gets
		/// !bFromCommentPage as its bShowCloseButton argument.
		/// </summary>
		private System.IO.Stream InternalApproveTask(string ireciptask_sid, string choice_sid, string comments_to_add, string authtoken, bool bFromCommentPage)
		{
			// always return html
			HttpResponseMessageProperty responseProperty = new HttpResponseMessageProperty();
			// The header is set before any check, so error pages are also served as HTML.
			responseProperty.Headers.Add("Content-Type", "text/html");
			OperationContext.Current.OutgoingMessageProperties.Add(HttpResponseMessageProperty.Name, responseProperty);

			if (string.IsNullOrEmpty(ireciptask_sid) || string.IsNullOrEmpty(choice_sid))
			{
				return ReturnHTML("INVALIDINPUT", null, !bFromCommentPage);
			}

			// remove the { and } from the choise_sid and ireciptask sid
			ireciptask_sid = ireciptask_sid.Replace("{", "").Replace("}", "");
			// Braces are stripped so that "{abc}" and "abc" name the same task and choice.
			choice_sid = choice_sid.Replace("{", "").Replace("}", "");

            Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService _serviceReciptask =
				new Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService(_userToken);
            // Either a missing task or a task without an instance is reported as invalid input.
            Obvetro.Workflow.AppService.InstanceRecipientTask iRecipttask = _serviceReciptask.Select(ireciptask_sid, true);
			if (iRecipttask == null || string.IsNullOrEmpty(iRecipttask.InstanceSID))
			{
				return ReturnHTML("INVALIDINPUT", null, !bFromCommentPage);
			}
			// Only tasks of this single task type id, compared case-insensitively, can be approved
			// through this path.
			if (!(iRecipttask.BaseTask.TaskTypeSID.Equals("3eb88f70-b41b-4764-9d5d-0de0752340e6", StringComparison.InvariantCultureIgnoreCase)))
			{
				return ReturnHTML("INVALIDTASKTYPE", iRecipttask, !bFromCommentPage);
			}
			// if the base task doesn't allow email
			TaskAttributeService ta_service = new TaskAttributeService(_userToken);
			TaskAttributeList taskAttributes = ta_service.List(iRecipttask.TaskSID, null);
			// AllowEmail must be exactly "Yes"; a missing attribute yields null and is refused.
			if (taskAttributes.Where<Obvetro.Workflow.AppService.TaskAttribute>(t => t.KeyID == "AllowEmail").Select(t => t.Value).FirstOrDefault() != "Yes")
			{
				return ReturnHTML("NOTALLOWED", iRecipttask, !bFromCommentPage);
			}

			// Don't do anything if the ireceiptask is already completed
			if (!(iRecipttask.TaskState == Obvetro.Workflow.AppService.TaskState.Initialized || iRecipttask.TaskState == Obvetro.Workflow.AppService.TaskState.Started))
			{
				return ReturnHTML("ALREADYFINISHED", iRecipttask, !bFromCommentPage);
			}

			// if comments are required or optional then first check to see if comments were sent
			Obvetro.Workflow.AppService.TaskAttribute commentsRequired = taskAttributes.Where<Obvetro.Workflow.AppService.TaskAttribute>(t => t.KeyID == "RequireComments").FirstOrDefault();
			// On a call that is not from the comment page, a RequireComments value of Required or
			// Optional returns the comment form instead of approving. A later call with
			// bFromCommentPage true skips this step.
			if (!bFromCommentPage && commentsRequired!=null)
			{
				if (commentsRequired.Value == "Required" || commentsRequired.Value == "Optional")
				{
					// return the page which opens
					return ReturnHTMLForComments(iRecipttask, choice_sid, authtoken, commentsRequired.Value=="Required");
				}
			}

			object[][] customData = new object[1][];
			// The script receives the choice first and the comments second; the comments are null
			// when the call came from ApproveTask.
			object[] scriptOption = new object[2] { choice_sid, comments_to_add };
			customData[0] = new object[] { "script_emailapprove", scriptOption };
			// The engine's return value is ignored, and success is judged by reloading the task
			// state.
			new TaskEngine(_userToken).ExecTaskInEngine(iRecipttask, customData, TaskAction.Execute);
			// did the script alook ok?
			if (_serviceReciptask.Select(ireciptask_sid).TaskState != Obvetro.Workflow.AppService.TaskState.Completed)
			{
				// Any state other than Completed after the script ran is reported as not
				// completed.
				return ReturnHTML("NOTCOMPLETED", iRecipttask, !bFromCommentPage);
			}

			// since the webservice file is just called normally from a browser we don't need to remember the token so logout manually
			// so that tokens don't hang out..

			OAuthService os = new OAuthService(_userToken);
            System.ServiceModel.Channels.MessageProperties prop = System.ServiceModel.OperationContext.Current.IncomingMessageProperties;
            // The token comes from the incoming "iapi_oauth_token" property and is null when that
            // property is absent.
            string token = prop.Keys.Contains("iapi_oauth_token") ? (string)prop["iapi_oauth_token"] : null;
			os.Logout(token);

			// if the task contains the ApprovalConfirmText attribute display its text
			Obvetro.Workflow.AppService.TaskAttribute t1 = taskAttributes.Where<Obvetro.Workflow.AppService.TaskAttribute>(t => t.KeyID == "ApprovalConfirmText").FirstOrDefault();
			// A non-empty ApprovalConfirmText attribute replaces the default success message.
			if (t1 != null && !string.IsNullOrEmpty(t1.Value)) {
				return ReturnHTML("SUCCESS", iRecipttask, !bFromCommentPage, t1.Value);
			}
			return ReturnHTML("SUCCESS", iRecipttask, !bFromCommentPage);
        }

		private Stream ReturnHTMLForComments(Obvetro.Workflow.AppService.InstanceRecipientTask ireciptask, string choice_sid, string authtoken, bool bCommentsRequired)
		{
            // When the instance has no LogoUrl, the logo falls back to "/logo_new.png" under its
            // ResourceURL.
            string logoSrc;
            if (string.IsNullOrEmpty(_userToken.GetDataInstance().LogoUrl))
            {
                logoSrc = _userToken.GetDataInstance().ResourceURL + "/logo_new.png";
            }
            else
            {
                logoSrc = _userToken.GetDataInstance().LogoUrl;
            }
			string serviceurl = _userToken.GetDataInstance().GetSystemSettingValue("ServiceURL");
			if (!string.IsNullOrEmpty(serviceurl) && !serviceurl.StartsWith("http")) serviceurl = _userToken.GetDataInstance().Scheme + "://" + serviceurl;
			string postURL = serviceurl + "/rest-service/requests/tasks/" + ireciptask.SID + "/commentapprove/";
			// The form uses GET, so comments, choice and approval_token are sent in the query
			// string to the commentapprove path. #MESSAGE# and #BUTTON# are placeholders that are
			// filled further down.
			string format = "<HTML><HEAD><meta name='viewport' content='width=device-width, initial-scale=1, maximum-scale=1'></HEAD><BODY><IMG SRC='" + logoSrc + "'/><CENTER>"
			    + "<FORM NAME='comment_form' METHOD='GET' ACTION='" + postURL + "'>"
				+ "<BR/>#MESSAGE#<BR/><BR/>"
				+ "#BUTTON#</FORM></CENTER></BODY><HTML>";
			string buttonHTML = "<INPUT TYPE=SUBMIT VALUE='Submit'/>";
			// When comments are required, the submit button runs a browser check that blocks an
			// empty comments field.
			if (bCommentsRequired) buttonHTML = "<INPUT TYPE=SUBMIT VALUE='Submit' onclick='return CheckComments();'/>"
			    + "<SCRIPT language=\"JavaScript\">\nfunction CheckComments() { \nif (document.comment_form.comments.value == \"\"){\n alert('Comments are required.'); \nreturn false;\n}\n}\n"
				+ "</SCRIPT>\n";
			// The task name, choice and token are HTML-encoded before they are placed into the
			// markup.
			string messageHTML = "Please enter comments below to complete task '" + WebUtility.HtmlEncode(ireciptask.TaskName)
																+ "'.</BR>"
															+ "<TEXTAREA NAME='comments' ROWS='5' COLS='50'></TEXTAREA>"
															+ "<INPUT TYPE=HIDDEN NAME='choice' VALUE='" + WebUtility.HtmlEncode(choice_sid) + "' />"
															+ "<INPUT TYPE=HIDDEN NAME='approval_token' VALUE='" + WebUtility.HtmlEncode(authtoken) + "'  />";
			format = format.Replace("#MESSAGE#", messageHTML).Replace("#BUTTON#", buttonHTML);
			// The page bytes use Encoding.Default, whose code page depends on the platform the
			// service runs on.
			return new MemoryStream(Encoding.Default.GetBytes(format));
		}

		private Stream ReturnHTML(string sText, Obvetro.Workflow.AppService.InstanceRecipientTask ireciptask, bool bShowCloseButton)
		{
			// Forwards to the four-argument overload with no custom message text.
			return ReturnHTML(sText, ireciptask, bShowCloseButton, null);
		}
    }
}
