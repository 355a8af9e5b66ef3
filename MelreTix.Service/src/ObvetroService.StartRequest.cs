/*
 * Handles the request (workflow instance) side of the service. It lists requests using filters
 * built from the status view, and it starts single requests, batches of sub-requests and requests
 * that carry a file answer. It also inspects a process's first task, reads request details and
 * renders forms or request detail as PDF streams. The StartRequest overloads, StartRequestViaPost
 * and StartMultipleRequestsViaPost all end in the six-argument private StartRequest, which checks
 * start permission, creates the instance and converts it to the contract type. Each method builds
 * fresh service objects from the shared _userToken, so the current user drives permissions, the
 * default client and the ownership filters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel.Web;
using System.ServiceModel;
using System.ServiceModel.Channels;

using Conv = Obvetro.ObjConversionService.CollectionConverter;

using IO = System.IO;

using MelreTix.Service.Contracts;

using static Obvetro.Common.Constants;
using Obvetro.Workflow.AppService;
using static Obvetro.Workflow.AppService.Instance;
using Obvetro.Workflow.AppService.FormBuilder;
using static Obvetro.Workflow.AppService.Process;
using static Obvetro.Workflow.AppService.InstanceRecipientTask;
using static Obvetro.Workflow.AppService.InstanceTaskData;
using static Obvetro.Workflow.AppService.InstanceTask;
using PermissionType = Obvetro.Workflow.AppService.PermissionType;
using Instance = Obvetro.Workflow.AppService.Instance;
using InstanceRecipientTask = Obvetro.Workflow.AppService.InstanceRecipientTask;
using Question = Obvetro.Workflow.AppService.FormBuilder.Question;
using InstanceTaskData = Obvetro.Workflow.AppService.InstanceTaskData;
using ObjectType = Obvetro.Workflow.AppService.ObjectType;
using InstanceTask = Obvetro.Workflow.AppService.InstanceTask;
using TaskAttribute = Obvetro.Workflow.AppService.TaskAttribute;
using DataType = Obvetro.Workflow.AppService.DataType;
using TaskState = Obvetro.Workflow.AppService.TaskState;

namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        /// <summary>
        /// Builds one page of requests for a list view. It deserializes the posted filters,
        /// rewrites some of them, adds filters implied by status, then calls InstanceList. Statuses
        /// other than all, monitor and manage are limited to the user's own requests. Monitor and
        /// manage get permission filters instead. start and count go through int.Parse, so
        /// non-numeric text throws.
        /// </summary>
        private DataItemsContainer GetRequestsArray(string status, string start, string count, string sort, string dir, string filters, string total, string data_obj_type_sid, string data_obj_id)
        {
            // sort and dir are checked here before they are joined into the order-by text below,
            // which then gets its own character check as well.
            BaseService.VerifySQLParams(sort, dir);

            InstanceService serv = new InstanceService(_userToken);

            List<Filter> filter_list = MelreTix.Service.Contracts.FilterService.Deserialize(filters);

            // A null result becomes an empty list, so the Exists, Insert and Add calls below work
            // without further null checks.
            if (filter_list == null)
            {
                filter_list = new List<Filter>();
            }

            // A Requester filter holding a GUID becomes an exact guid match on REQUESTER_GUID. A
            // non-GUID value is left untouched. Only the first Requester filter is looked at.
            if (filter_list.Exists(f => f.Field == "Requester"))
            {
                Filter requesterFilter = filter_list.Where(f => f.Field == "Requester").FirstOrDefault();
                if (serv.IsGuid(requesterFilter.Data.RawValue))
                {
                    // The same object is changed in place, then inserted at its own index, and the
                    // copy that slid down one slot is removed. For example, at index 2 the object
                    // sits at 2 and 3 after Insert, and RemoveAt(3) leaves one, so the list's
                    // order and length are kept.
                    var indexOf = filter_list.IndexOf(requesterFilter);
                    requesterFilter.Field = "REQUESTER_GUID";
                    requesterFilter.Data = new FilterData() { Type = "guid", Comparison = "eq", Value = requesterFilter.Data.RawValue };
                    filter_list.Insert(indexOf, requesterFilter);
                    filter_list.RemoveAt(indexOf + 1);
                }
            }

            // A ProcessSID filter whose value is not a GUID is renamed PROCESS_NAME, so it matches
            // by name. Its Data is kept as it was.
            if (filter_list.Exists(f => f.Field == "ProcessSID"))
            {
                Filter processFilter = filter_list.Where(f => f.Field == "ProcessSID").FirstOrDefault();
                if (!serv.IsGuid(processFilter.Data.RawValue))
                {
                    var indexOf = filter_list.IndexOf(processFilter);
                    processFilter.Field = "PROCESS_NAME";
                    filter_list.Insert(indexOf, processFilter);
                    filter_list.RemoveAt(indexOf + 1);
                }
            }


            // Both filters are inserted at position 0 in reverse order. REQUESTER_GUID ends up
            // first with GroupStart '(', and CLIENT_GUID follows with Conjunction 'or' and
            // GroupEnd ')'. Together they form (requester = me or client = me) ahead of every
            // other filter.
            if (status != "all" && status != "monitor" && status != "manage")
            {
                filter_list.Insert(
                    0,
                    new Filter()
                    {
                        Field = "CLIENT_GUID",
                        GroupEnd = ")",
                        Conjunction = "or",
                        Data = new FilterData()
                        {
                            Type = "guid",
                            Comparison = "eq",
                            Value = _userToken.UserID
                        }
                    }
                );

                filter_list.Insert(
                    0,
                    new Filter()
                    {
                        Field = "REQUESTER_GUID",
                        GroupStart = "(",
                        Data = new FilterData()
                        {
                            Type = "guid",
                            Comparison = "eq",
                            Value = _userToken.UserID
                        }
                    }
                );

            }

            // inprogress means EndDate is null. Both status filters are appended, so they come
            // after the grouped ownership condition.
            if (status == "inprogress")
            {
                filter_list.Add(
                    new Filter()
                    {
                        Field = "EndDate",
                        Data = new FilterData()
                        {
                            Type = "date",
                            Comparison = "null"
                        }
                    }
                );
            }

            // completed means EndDate is set, the reverse of inprogress.
            if(status == "completed")
            {
                filter_list.Add(
                    new Filter()
                    {
                        Field = "EndDate",
                        Data = new FilterData()
                        {
                            Type = "date",
                            Comparison = "not null"
                        }
                    }
                );
            }

            // hasAccess stays true unless AddUserPermissionFilters clears it through the ref
            // argument.
            bool hasAccess = true;
            bool skipRequesterFilter = true; //requests accessible by monitor and manage roles do not automatically include requester = current user

            //Is this a monitor or manage list view? These have special permissions
            if (status == "monitor" || status == "manage")
            {
                skipRequesterFilter = false; //include requester as a filter, if that's the desired result

                // The status text is parsed case-insensitively into PermissionType, so 'monitor'
                // and 'manage' must match enum names. The helper returns the extended list and can
                // report no access through hasAccess.
                filter_list = Obvetro.Workflow.AppService.FilterService.AddUserPermissionFilters(
                    _userToken,
                    filter_list,
                    ObjectType.Process,
                    (PermissionType)Enum.Parse(typeof(PermissionType), status, true),
                    ref hasAccess
                );
            }

            int recordCount = 0;
            // A missing or unparsable total leaves recordCount at 0 instead of throwing.
            int.TryParse(total, out recordCount);

            // Integer division gives a zero-based page index. start 50 with count 25 gives page 2,
            // and start 30 with count 25 gives page 1. A count of 0 throws DivideByZeroException.
            int pageCount = Convert.ToInt32(int.Parse(start) / int.Parse(count));
            // Without a sort field the newest requests come first. Otherwise sort 'Name' with dir
            // 'ASC' gives 'Name ASC'.
            string orderBy = string.IsNullOrEmpty(sort) ? "CreatedDate DESC" : sort + " " + dir;

            // Rejects a semicolon, asterisk, slash, single quote or double dash anywhere in the
            // order-by text.
            if (System.Text.RegularExpressions.Regex.IsMatch(orderBy, "[;*/']|(--)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                throw new Exception("Invalid sort param characters");
            }

            if (hasAccess)
            {
                return serv.InstanceList(pageCount, int.Parse(count), orderBy, filter_list, recordCount, data_obj_type_sid, data_obj_id, skipRequesterFilter);
            }
            else
            {
                // Without access the caller gets an empty item array with ColumnHeaders set, not
                // an error.
                DataItemsContainer DataItems = new DataItemsContainer();
                DataItems.ColumnHeaders = true;
                DataItems.Items = new object[0][];
                return DataItems;
            }
        }

        /// <summary>
        /// No parent is passed, so the request is created as top-level and evaluated at once.
        /// </summary>
        public MelreTix.Service.Contracts.Instance StartRequest(string process_sid, string client_sid, string description)
        {
            return StartRequest(process_sid, client_sid, description, null);
        }

        /// <summary>
        /// Adds a parent but passes null for the data object type and id.
        /// </summary>
        private MelreTix.Service.Contracts.Instance StartRequest(string process_sid, string client_sid, string description, string parent_sid)
        {

            return StartRequest(process_sid, client_sid, description, parent_sid, null, null);
        }


        /// <summary>
        /// CanStartProcess takes process_sid by ref, so the value used for the prefill comparison
        /// and for Create is whatever that call leaves in it.
        /// </summary>
        private MelreTix.Service.Contracts.Instance StartRequest(string process_sid, string client_sid, string description, string parent_sid, string data_obj_type_sid, string data_obj_id)
        {
            // An empty client makes the current user the client as well as the requester.
            if (string.IsNullOrEmpty(client_sid))
            {
                client_sid = _userToken.UserID;
            }
            // The literal text 'null' is treated the same as no description.
            if (description != null && description == "null")
            {
                description = null;
            }

            ProcessService procServ = new ProcessService(_userToken);
            InstanceService serv = new InstanceService(_userToken);

            MelreTix.Service.Contracts.Instance NewRequest = null;
            Instance InstanceData = null;

            // Make sure that this user can access this process
            if (!procServ.CanStartProcess(ref process_sid))
            {
                throw new Exception("You do not have permission to start this process.");
            }

            // Sub-requests (those with a parent) get the NO_DEPENDENCIES completion requirement
            // and a wait time of '1200'. Top-level requests pass null for both.
            var instanceCompletionReq = parent_sid == null ? null : InstanceCompletionReqs.NO_DEPENDENCIES.ToString();
            var instanceCompletionReqWaitTime = parent_sid == null ? null : "1200";

            if ("909ab4e4-ceaa-46b4-82cc-10ea2a9f321b" == process_sid) //prefill process
            {
                // For this one process id the instance is created but never evaluated, so
                // NextTasks stays unset. StartMultipleRequestsViaPost starts it as the parent that
                // groups sub-requests. The comparison is exact and case-sensitive.
                InstanceData = serv.Create(process_sid, _userToken.UserID, client_sid, description, parent_sid, null, instanceCompletionReq, instanceCompletionReqWaitTime, data_obj_type_sid, data_obj_id);
                NewRequest = MelreTix.Service.Contracts.Instance.Converter.Import(InstanceData);
            }
            else if (!string.IsNullOrEmpty(process_sid))
            {
                // Any other non-empty process is created and then evaluated to produce its next
                // tasks.
                InstanceData = serv.Create(process_sid, _userToken.UserID, client_sid, description, parent_sid, null, instanceCompletionReq, instanceCompletionReqWaitTime, data_obj_type_sid, data_obj_id);
                InstanceRecipientTaskList nextTasks = serv.Evaluate(InstanceData, parent_sid == null); //don't evaluate sub processes yet, because we want to execute the first service task of the parent request first

                // NextTasks carries the converted tasks that Evaluate returned.
                NewRequest = MelreTix.Service.Contracts.Instance.Converter.Import(InstanceData);
                NewRequest.NextTasks =
                    nextTasks.Select(nextTask =>
                        MelreTix.Service.Contracts.InstanceRecipientTask.Converter.Import(nextTask)
                    ).ToList();
            }

            // An empty process_sid that passes the permission check creates nothing, and null is
            // returned.
            return NewRequest;
        }

        public MelreTix.Service.Contracts.Instance StartRequestWithFile()
        {
            return StartRequestWithFile(null, null, null, null, null, null);
        }

        /// <summary>
        /// Starts a request whose form task is completed at once with a file answer. It creates and
        /// evaluates the instance, finds the form task and the question, stores file_key as that
        /// question's attachment data, and records the recipient task as completed. It then runs
        /// the task by the system when required and evaluates again.
        /// </summary>
        public MelreTix.Service.Contracts.Instance StartRequestWithFile(string process_sid, string client_sid, string request_name, string file_key, string form_task_sid, string question_id)
        {
            // This one generated id is passed as the sixth Create argument and reused as the
            // recipient task SID and the data's InstanceRecipTaskSID, which ties the three records
            // together.
            string instranceSID = Guid.NewGuid().ToString();
            InstanceService serv = new InstanceService(_userToken);
            Instance InstanceData = serv.Create(process_sid, _userToken.UserID, client_sid, request_name, "3F481E74-4890-4449-B3AC-2FB0D4219241", instranceSID/*dummy sup process sid GUID*/, null, null);

            // Evaluated with false. The tasks returned here are the ones reported in the response,
            // not those from the final Evaluate.
            InstanceRecipientTaskList nextTasks = serv.Evaluate(InstanceData, false);

            // The form task is matched by TaskSID ignoring case. fTask, formIDAttri and question
            // are all used directly below, so a missing match ends in an exception.
            InstanceTask fTask = new InstanceTaskService(_userToken).List(InstanceData.SID).Where(ta => ta.TaskSID.Equals(form_task_sid, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();


            TaskAttributeService tas = new TaskAttributeService(_userToken);
            // The task's 'Form ID' attribute, matched case-insensitively, names the form whose
            // questions are searched. The question is then matched by its numeric ID as text,
            // compared exactly.
            TaskAttribute formIDAttri = tas.List(form_task_sid, null).Where(ta => ta.KeyID.Equals("Form ID", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            Question question = new Question.QuestionService(_userToken).List(formIDAttri.Value).Where(qu => qu.ID.ToString().Equals(question_id)).FirstOrDefault();

            // Builds the answer record. Value holds the file key, the Data fields identify the
            // question, and ObjectSID points at the form task definition rather than the instance
            // task.
            InstanceTaskData itd = new InstanceTaskData();
            itd.SID = Guid.NewGuid().ToString();
            itd.InstanceRecipTaskSID = instranceSID;
            itd.InstanceTaskSID = fTask.SID;
            itd.TaskSID = fTask.BaseTask.SID;
            itd.UserSID = _userToken.UserID;
            itd.Value = file_key;
            itd.DataSID = question.SID;
            itd.DataClientID = question.ClientID;
            itd.DataID = question.ID.ToString();
            itd.Label = question.Label;
            itd.ObjectType = "Form";
            itd.Property = "Form Data";
            itd.DataType = DataType.FileAttachment;
            itd.Ordinal = 1;
            itd.ObjectSID = form_task_sid;

            InstanceTaskDataList itdl = new InstanceTaskDataList();
            itdl.Add(itd);

            // The attachment is handed to the engine with the instance ID before the data list
            // itself is saved further down.
            new TaskEngine(_userToken).UpdateDataAttachment(itd, null, InstanceData.ID);
            //mark this instance recipient task as complete for the first task of the instance
            InstanceRecipientTaskService irts = new InstanceRecipientTaskService(_userToken);
            // The recipient task is inserted already Completed, with the current user as both user
            // and original user, so the form step counts as done.
            InstanceRecipientTask irt = new InstanceRecipientTask();
            irt.Token = _userToken;
            irt.InstanceSID = InstanceData.SID;
            irt.InstanceTaskSID = fTask.SID;
            irt.Instance = InstanceData;
            irt.BaseTask = fTask.BaseTask;
            irt.SID = instranceSID;
            irt.UserSID = _userToken.UserID;
            irt.OriginalUserSID = _userToken.UserID;
            irt.CreatedDate = DateTime.UtcNow;
            irt.TaskState = TaskState.Completed;

            irts.Insert(irt);

            // Because this save comes after the insert, the record's InstanceRecipTaskSID already
            // names an inserted recipient task.
            new InstanceTaskDataService(_userToken).Save(itdl);

            // If the completed task is one the system executes, it runs now. Evaluate with true
            // then moves the request on.
            if (serv.ExecuteBySystem(fTask, InstanceData, true))
            {
                serv.ExecuteSystemTask(fTask, null, InstanceData, null);
            }

            serv.Evaluate(InstanceData, true);

            MelreTix.Service.Contracts.Instance newRequest = MelreTix.Service.Contracts.Instance.Converter.Import(InstanceData);
            newRequest.NextTasks =
                nextTasks.Select(nextTask =>
                    MelreTix.Service.Contracts.InstanceRecipientTask.Converter.Import(nextTask)
                ).ToList();

            return newRequest;
        }

        /// <summary>
        /// Starts one sub-request per non-empty entry of data_obj_ids split on ';', all under one
        /// parent. For example, 'a;b;' yields two sub-requests with data_obj_id a and b. A missing
        /// or empty data_obj_ids returns null before anything is created.
        /// </summary>
        public MelreTix.Service.Contracts.Instance.List StartMultipleRequestsViaPost(IEnumerable<object[]> startRequestData)
        {
            MelreTix.Service.Contracts.Instance.List requestsList = new MelreTix.Service.Contracts.Instance.List();
            requestsList.Items = new List<MelreTix.Service.Contracts.Instance>();

            // Create the converter object
            Conv converter = new Conv();
            
            // Create a dictionary using the startRequestData object array
            Dictionary<string, object> startRequestDataDict = converter.ConvertArrayToDictionary(startRequestData);
            
            // Pull the values out of the dictionary
            string data_obj_ids = startRequestDataDict.ContainsKey("data_obj_ids") ? startRequestDataDict["data_obj_ids"] as string : null;

            if (string.IsNullOrEmpty(data_obj_ids))
            {
                return null;
            }

            // parent_sid comes either from a newly started prefill request or from the posted
            // value.
            string parent_sid = "";
            MelreTix.Service.Contracts.Instance evalRequest = null;

            if (!startRequestDataDict.ContainsKey("parent_sid"))
            {
                //this is for a use case where the parent_sid is not supplied because the request is for just group eval requests, the sub requests are joined by the parent request and must have a parent_sid
                evalRequest = StartRequest("909ab4e4-ceaa-46b4-82cc-10ea2a9f321b"/*prefill process*/, startRequestDataDict.ContainsKey("client_sid") ? startRequestDataDict["client_sid"] as string : null, startRequestDataDict.ContainsKey("request_name") ? startRequestDataDict["request_name"] as string : null, null, startRequestDataDict.ContainsKey("data_obj_type_sid") ? startRequestDataDict["data_obj_type_sid"] as string : null, null);
                // The prefill parent gets the posted client, name and data object type but no data
                // object id, and it is not evaluated.
                parent_sid = evalRequest.SID;
            }
            else
            {
                // A posted parent_sid that is not a string becomes null through 'as', and the
                // sub-requests are then started as top-level.
                parent_sid = startRequestDataDict["parent_sid"] as string;
            }

            string[] requestgroups = data_obj_ids.Split(';');

            foreach (string requestgroup in requestgroups)
            {
                if (!string.IsNullOrEmpty(requestgroup))
                {
                    
                    // Every group shares the same process, client, name and type, and only
                    // data_obj_id differs. With a non-null parent each one gets the completion
                    // requirement and is evaluated with false.
                    MelreTix.Service.Contracts.Instance subRequest = StartRequest(startRequestDataDict.ContainsKey("process_sid") ? startRequestDataDict["process_sid"] as string : null, startRequestDataDict.ContainsKey("client_sid") ? startRequestDataDict["client_sid"] as string : null, startRequestDataDict.ContainsKey("request_name") ? startRequestDataDict["request_name"] as string : null, parent_sid, startRequestDataDict.ContainsKey("data_obj_type_sid") ? startRequestDataDict["data_obj_type_sid"] as string : null, requestgroup);

                    requestsList.Items.Add(subRequest);
                }
            }

            //complete the prefill master request.
            if (evalRequest != null)
            {
                // Only a prefill parent created here is closed. It is reloaded, given an EndDate
                // of now and the Completed state, then saved. A posted parent is left as it is.
                InstanceService serv = new InstanceService(_userToken);
                Instance pReq = serv.Select(evalRequest.SID);
                pReq.EndDate = DateTime.UtcNow;
                pReq.State = Obvetro.Workflow.AppService.InstanceState.Completed;
                serv.Update(pReq);
            }

            return requestsList;
        }

        public MelreTix.Service.Contracts.Instance StartRequestViaPost(IEnumerable<object[]> startRequestData)
        {
            Conv converter = new Conv();
            Dictionary<string, object> startRequestDataDict = converter.ConvertArrayToDictionary(startRequestData);

            string process_sid = startRequestDataDict.ContainsKey("process_sid") ? startRequestDataDict["process_sid"] as string : null;
            string client_sid = startRequestDataDict.ContainsKey("client_sid") ? startRequestDataDict["client_sid"] as string : null;
            string description = startRequestDataDict.ContainsKey("request_name") ? startRequestDataDict["request_name"] as string : null;
            string parent_sid = startRequestDataDict.ContainsKey("parent_sid") ? startRequestDataDict["parent_sid"] as string : null;
            string data_obj_type_sid = startRequestDataDict.ContainsKey("data_obj_type_sid") ? startRequestDataDict["data_obj_type_sid"] as string : null;
            string data_obj_id = startRequestDataDict.ContainsKey("data_obj_id") ? startRequestDataDict["data_obj_id"] as string : null;

            return StartRequest(process_sid, client_sid, description, parent_sid, data_obj_type_sid, data_obj_id);
        }

        public MelreTix.Service.Contracts.InstanceRecipientTask InspectForCopy(string parent_sid)
        {
            // Returns null for an empty sid or an unknown request. Otherwise it inspects the first
            // task of that request's process.
            if (string.IsNullOrEmpty(parent_sid))
            {
                return null;
            }
            Obvetro.Workflow.AppService.Instance parent_dummy_request = new Obvetro.Workflow.AppService.Instance.InstanceService(_userToken).Select(parent_sid);
            if (parent_dummy_request == null)
            {
                return null;
            }
            return Inspect(parent_dummy_request.ProcessSID);
        }

        public MelreTix.Service.Contracts.InstanceRecipientTask Inspect(string process_sid)
        {
            // Checks start permission, then asks InstanceService for the process's first task.
            InstanceService serv = new InstanceService(_userToken);
            MelreTix.Service.Contracts.InstanceRecipientTask InspectedProcess = null;

            // Make sure that this user can access this process
            if (!new ProcessService(_userToken).CanStartProcess(ref process_sid))
            {
                throw new Exception("You do not have permission to start this process.");
            }

            InstanceRecipientTask initialTask = serv.InspectFirstTask(process_sid);

            // When the base task has a dynamic name, its display Name is replaced by that template
            // with prefills filled in for the task's instance and thread.
            if (!string.IsNullOrEmpty(initialTask.BaseTask.DynamicTaskName))
            {
                initialTask.BaseTask.Name = serv.ProcessStringWithPrefills
                (
                    initialTask.BaseTask.DynamicTaskName,
                    initialTask.InstanceSID,
                    initialTask.ThreadSID
                );
            }

            InspectedProcess = MelreTix.Service.Contracts.InstanceRecipientTask.Converter.Import(initialTask);

            return InspectedProcess;
        }

        public bool Previewable(string process_sid)
        {
            try
            {
                InstanceService serv = new InstanceService(_userToken);
                // A non-GUID process_sid is read as a numeric process id and resolved to the SID
                // of the latest active version. Any error is rethrown with the sid appended to the
                // message and the original kept as the inner exception.
                if (!serv.IsGuid(process_sid))
                {
                    process_sid = new ProcessService(_userToken).GetLatestActiveProcessVersionById(Int32.Parse(process_sid)).SID;
                }

                return serv.IsFirstTaskAssignedToRequester(process_sid);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message + " Process_sid is " + process_sid, ex);
            }
        }

        public bool CanBypassStart(string process_sid)
        {
            try
            {
                ProcessService procServ = new ProcessService(_userToken);
                // A GUID reads BypassStart from the cached process. Any other value searches by
                // name among processes the user can run and uses the first match. Any error,
                // including no match, yields false.
                if (procServ.IsGuid(process_sid))
                {
                    return procServ.SelectCached(process_sid).BypassStart;
                }
                return procServ.List(process_sid, ProcessFilterType.NameSearch, PermissionType.Run).FirstOrDefault().BypassStart;
            }
            catch
            {
                return false;
            }
        }

        public bool AddChildToRequest(string request_sid, string child_sid)
        {
            // A request cannot be its own child, so AddChild is not called and false is returned.
            // Otherwise the result is true once AddChild returns.
            if (request_sid == child_sid) { return false; }

            new InstanceService(_userToken).AddChild(request_sid, child_sid);

            return true;
        }

        public MelreTix.Service.Contracts.Instance RequestInfo(string instance_sid)
        {
            MelreTix.Service.Contracts.Instance request = MelreTix.Service.Contracts.Instance.Converter.Import(new InstanceService(_userToken).Select(instance_sid));
            InstanceService serv = new InstanceService(_userToken);
            // CommentCount is the one field filled beyond the converted instance.
            request.CommentCount = serv.ListComments(instance_sid).Count();

            return request;
        }

        public MelreTix.Service.Contracts.Instance RequestDetail(string instance_sid)
        {
            return MelreTix.Service.Contracts.Instance.Converter.Import(new InstanceService(_userToken).SelectDetail(instance_sid));
        }

        public MelreTix.Service.Contracts.Instance RequestDetailByID(string instance_id)
        {
            // instance_id must be numeric text, or Int32.Parse throws.
            return MelreTix.Service.Contracts.Instance.Converter.Import(new InstanceService(_userToken).SelectDetailByID(Int32.Parse(instance_id)));
        }

        public object[][] TransformRequest(string instance_sid, string resource_url)
        {
            // Uses the 'configured' setting for which tasks to show.
            return TransformRequest2(instance_sid, resource_url, "configured");
        }

        public object[][] TransformRequest2(string instance_sid, string resource_url, string tasks_to_show)
        {
            // The Hashtable produced for an empty task sid is flattened into rows by the
            // converter.
            System.Collections.Hashtable transformedRequest = TransformRequestForTask(instance_sid, string.Empty, resource_url, false, tasks_to_show);

            Conv converter = new Conv();
            return converter.ConvertHashTableToFlatArray(transformedRequest).ToArray();
        }

        public object[][] TransformRequestForTask(string request_sid, string itask_sid, string resource_url)
        {
            System.Collections.Hashtable transformedRequest = TransformRequestForTask(request_sid, itask_sid, resource_url, false, "configured");

            Conv converter = new Conv();
            return converter.ConvertHashTableToFlatArray(transformedRequest).ToArray();
        }

        #region system methods

        /// <summary>
        /// Renders one recipient task's form as a downloadable PDF. The task engine runs
        /// 'script_loadformattedhtml' to get HTML pages, which are adjusted for local rendering,
        /// joined and prefixed with a local stylesheet link. The result is converted and returned
        /// as a stream with attachment headers.
        /// </summary>
        public System.IO.Stream ExportFormPDF(string task_sid)
        {
            ExpertPdf.HtmlToPdf.PdfConverter pdfConverter = new ExpertPdf.HtmlToPdf.PdfConverter(1024, 0);
            pdfConverter.LicenseKey = "YOUR_EXPERTPDF_LICENSE_KEY";

            InstanceRecipientTaskService serv = new InstanceRecipientTaskService(_userToken);

            InstanceRecipientTask task = serv.Select(task_sid);


            TaskEngine taskEngine = new TaskEngine(_userToken);
            object[][] transform = {

                           new object[] {"script_loadformattedhtml",                        null},
            };
            // The engine result is cast to string[] with 'as', and each element is one page of
            // HTML.
            string[] t = taskEngine.ExecTaskInEngine(task, transform, TaskAction.Execute) as string[];

            string resourceURL = _userToken.GetDataInstance().ResourceURL;

            string linkCssString = "<link rel='stylesheet' type='text/css' href='file:///" + AppDomain.CurrentDomain.BaseDirectory + "/styletemplates/css/ext-custom-pdf.css' />";

            StringBuilder restructureStr = new StringBuilder();

            for (int i = 0; i < t.Length; i++)
            {
               // The calendar image path is pointed at a file under the application base directory
               // so the converter can load it from disk. Radio inputs are rendered as checkboxes.
               string replacedHtml = t[i].ToString().Replace("/app_themes/obvetrostandard/images/cal.gif", "file:///" + AppDomain.CurrentDomain.BaseDirectory + "/styletemplates/image/calendar.gif");

                replacedHtml = replacedHtml.Replace("type=\"radio\"", "type=\"checkbox\"");

                restructureStr.Append(replacedHtml);
                // A horizontal rule follows every page, including the last one.
                restructureStr.Append("<hr size='1' color='e5e5e5'>");
            }

            var pagesHtml = restructureStr.ToString();

            string transformHtml = linkCssString + pagesHtml.ToString();

            System.IO.MemoryStream ms = new System.IO.MemoryStream(pdfConverter.GetPdfBytesFromHtmlString(transformHtml));

            // The stream is set back to position 0 before it is returned.
            ms.Position = 0;
            HttpResponseMessageProperty headers = new HttpResponseMessageProperty();
            headers.Headers.Add("iapi_attachment", "Form.pdf");
            headers.Headers.Add("Content-Disposition", "attachment; filename=\"Form.pdf\"");
            headers.Headers.Add("Content-Type", "binary/octet-stream");
            // The headers are added to the current WCF operation, so the client receives the
            // stream as a Form.pdf attachment. This needs an active OperationContext.
            OperationContext.Current.OutgoingMessageProperties.Add(HttpResponseMessageProperty.Name, headers);


            return ms;
        }

        /// <summary>
        /// Renders the whole request detail HTML, with the fourth argument true, as a PDF. Three
        /// resource paths are rewritten to files under the application base directory so the
        /// converter can load them.
        /// </summary>
        public System.IO.Stream TransformRequestPDF(string instance_sid)
        {
            ExpertPdf.HtmlToPdf.PdfConverter pdfConverter = new ExpertPdf.HtmlToPdf.PdfConverter(1024, 0);
            pdfConverter.LicenseKey = "YOUR_EXPERTPDF_LICENSE_KEY";

            string transformedHtml = TransformRequestForTask(instance_sid, string.Empty, string.Empty, true, "configured")["Html"] as string;

            transformedHtml = transformedHtml.Replace("obvetro/resources/css/styletemplates.css", "file:///" + AppDomain.CurrentDomain.BaseDirectory + "/styletemplates/css/styletemplates.css");
            transformedHtml = transformedHtml.Replace("obvetro/resources/css/icons/book.png", "file:///" + AppDomain.CurrentDomain.BaseDirectory + "/styletemplates/images/book.png");
            transformedHtml = transformedHtml.Replace("obvetro/resources/themes/images/default/tree/elbow-plus-nl.gif", "file:///" + AppDomain.CurrentDomain.BaseDirectory + "/styletemplates/images/elbow-plus-nl.gif");

            System.IO.MemoryStream ms = new
                System.IO.MemoryStream(pdfConverter.GetPdfBytesFromHtmlString(transformedHtml));

            ms.Position = 0;
            HttpResponseMessageProperty headers = new HttpResponseMessageProperty();
            headers.Headers.Add("iapi_attachment", "RequestDetail.pdf");
            headers.Headers.Add("Content-Disposition", "attachment; filename=\"RequestDetail.pdf\"");
            headers.Headers.Add("Content-Type", "binary/octet-stream");
            OperationContext.Current.OutgoingMessageProperties.Add(HttpResponseMessageProperty.Name, headers);

            return ms;
        }


        #endregion

        #region PermissionChecking

        private bool CanViewInstance(Instance instance)
        {
            // ObjectPermissions is a bit set, and each check masks out one flag. Any value with
            // the Manage or Monitor bit set passes whatever its other bits are. Otherwise the user
            // must be the requester or the client.
            int pPerms = instance.Process.ObjectPermissions;

            if ((pPerms & (int)PermissionType.Manage) == (int)PermissionType.Manage
                ||
                (pPerms & (int)PermissionType.Monitor) == (int)PermissionType.Monitor
                || instance.Requester.SID == _userToken.UserID
                || instance.Client.SID == _userToken.UserID
                )
            {
                return true;
            }

            return false;
        }
        #endregion

    }
}
