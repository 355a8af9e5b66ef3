/*
 * Task-engine operations that move uploaded files from temp storage into task or instance storage,
 * launch child requests, and evaluate instances. They also build prefill values for a task's form
 * from several data sources, edit data objects and cached task settings, and hand out sequence
 * numbers. Each method builds the services it needs from the shared _token, so every lookup runs
 * in the caller's data instance. Attachment methods pass metadata through a "_meta" file beside
 * each stored file and build comma-joined name and key lists on InstanceTaskData. Prefill lookups
 * pick one source path and merge only into empty slots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Web;
using System.Linq;
using System.Xml;
using System.Net;
using System.Configuration;
using Obvetro.ObjConversionService;

namespace Obvetro.Workflow.AppService
{
    public partial class TaskEngine : BaseService
    {
        /// <summary>
        /// Holds a web request together with the recipient task it belongs to, so both can be
        /// handed on as one object.
        /// </summary>
        internal class SendRequestOnThreadInfo {
            public System.Net.WebRequest webrequest;
            public InstanceRecipientTask ireciptask;

            public SendRequestOnThreadInfo(System.Net.WebRequest request, InstanceRecipientTask instancereciptask)
            {
                webrequest = request;
                ireciptask = instancereciptask;
            }
        }

        /// <summary>
        /// Reports whether fullPath, once resolved, lies under baseFolder, and is used to keep a
        /// caller-supplied file key inside the temp folder. An empty or null base stands for the
        /// current directory. A trailing separator is added to the root, so with base "C:\temp" the
        /// path "C:\temp2\f" does not match. Resolving first means "C:\temp\..\x" becomes "C:\x"
        /// and is refused. The comparison ignores case.
        /// </summary>
        private static bool IsPathInFolder(string baseFolder, string fullPath)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(fullPath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true when any attribute of the recipient task's instance holds sFileKey anywhere
        /// in its value, since the test is a substring match and not an equality check. A null task
        /// returns false without any lookup.
        /// </summary>
        private bool IsInstanceAttributeAttachment(string sFileKey, InstanceTaskData id, InstanceRecipientTask irtTask)
        {
            if(irtTask == null)
                return false;

            string sInstanceID = irtTask.InstanceSID;
            InstanceAttributeService iAttSrv = new InstanceAttributeService(_token);
            InstanceAttribute iAtt = iAttSrv.List(sInstanceID).Where(ia => ia.Value.Contains(sFileKey)).FirstOrDefault();

            if(iAtt != null)
                return true;

            return false;
        }

        /// <summary>
        /// Lowers the task's required recipient count to 1, then moves every other recipient task
        /// still Initialized or Started to Excluded with an end date of now. The recipient to keep
        /// is matched without regard to case. Completed or already ended recipients are left as
        /// they are.
        /// </summary>
        public void CancelOutstandingTasks(string itask_recipient_sid, string instancetask_sid)
        {
            InstanceTask.InstanceTaskService instanceTaskService = new InstanceTask.InstanceTaskService(_token);
            InstanceTask oITask = instanceTaskService.Select(instancetask_sid);
            oITask.RecipientReq = 1;
            instanceTaskService.UpdateRecipientsRequired(oITask);

            InstanceRecipientTask.InstanceRecipientTaskService oService = new InstanceRecipientTask.InstanceRecipientTaskService(_token);
            List<InstanceRecipientTask> listIRT = oService.List(oITask.SID);

            foreach (InstanceRecipientTask irt in listIRT)
            {
                if (!irt.SID.Equals(itask_recipient_sid, StringComparison.OrdinalIgnoreCase) && (irt.TaskState == TaskState.Initialized || irt.TaskState == TaskState.Started))
                {
                    irt.TaskState = TaskState.Excluded;
                    irt.EndDate = DateTime.UtcNow;
                    oService.SetState(irt);
                }
            }
        }

        /// <summary>
        /// Links a temp upload to a task as an attachment and returns the attachment SID. fileKey
        /// may carry a second part, as in "abc,def", which gives file key "abc" and an attachment
        /// "def" to retire. Retiring deletes that attachment record, soft-deletes it in the file
        /// store, and copies its stored file and meta to "_deleted" names.
        /// </summary>
        public string SaveTaskAttachment(string task_sid, string fileKey)
        {
            string attachment_sid = null;
            if (fileKey.IndexOf(',') != -1)
            {
                attachment_sid = fileKey.Split(',')[1];
                fileKey = fileKey.Split(',')[0];
            }
            Task.TaskService taskService = new Task.TaskService(_token);
            Attachment.AttachmentService attService = new Attachment.AttachmentService(_token);
            Task oTask = taskService.Select(task_sid).FirstOrDefault();

            if (oTask != null)
            {
                Attachment att = new Attachment();
                string basePath = this.AttachmentsBasePath;
                string folderPath = StoragePathCombine(basePath, _token.DataID, "process", oTask.ProcessID, "task", task_sid);
                // Task files live under basePath/DataID/process/ProcessID/task/task_sid, and the
                // file key is the file's name there.
                string fullFilePath = folderPath + this.StorageDelimeter + fileKey;

                // A file that is already in the task folder is not copied or inserted again. Only
                // the replaced attachment is retired, and the same key is returned.
                if (FileExists(fullFilePath))
                {
                    if (attachment_sid != null)
                    {
                        attService.Delete(attachment_sid);

                        Files.Files files = new Files.Files(ConfigurationManager.AppSettings["mongo_connection"], _token.DataID);
                        files.SoftDelete(attachment_sid);

                        // Failure to copy the old file to its "_deleted" name is only logged, so
                        // the replacement still goes ahead.
                        try
                        {
                            SaveFileToStorage(StoragePathCombine(folderPath, attachment_sid), StoragePathCombine(folderPath, attachment_sid + "_deleted"));
                            SaveFileToStorage(StoragePathCombine(folderPath, attachment_sid + "_meta"), StoragePathCombine(folderPath, attachment_sid + "_meta_deleted"));
                        }
                        catch(Exception ex) {
                            LogError(ex);
                        }
                    }
                  
                    return fileKey;
                }

                // Only local storage needs the folder made in advance.
                if (!UseCloudFiles && !Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                string tempDir = TempStoragePath;
                Dictionary<string, string> dicMeta = new Dictionary<string, string>();

                string sFullPathFileKey = Path.Combine(tempDir, fileKey);
                // The key must resolve inside the temp folder. A key such as "..\x" fails here and
                // ends in the exception below.
                if (IsPathInFolder(tempDir, sFullPathFileKey) && File.Exists(sFullPathFileKey))
                {
                    // Each meta line reads "name|value". For example
                    // "formatted_filename|report.pdf" stores report.pdf under formatted_filename.
                    // A line without "|" throws, and a missing formatted_filename throws at the
                    // lookup below.
                    using (StreamReader sr = new StreamReader(sFullPathFileKey + "_meta"))
                    {
                        string line = sr.ReadLine();

                        while (line != null)
                        {
                            dicMeta[line.Split('|')[0]] = line.Split('|')[1];
                            line = sr.ReadLine();
                        }

                        sr.Close();
                        sr.Dispose();
                    }

                    if (attachment_sid != null)
                    {
                        attService.Delete(attachment_sid);

                        Files.Files files = new Files.Files(ConfigurationManager.AppSettings["mongo_connection"], _token.DataID);
                        files.SoftDelete(attachment_sid);

                        try
                        {
                            SaveFileToStorage(StoragePathCombine(folderPath, attachment_sid), StoragePathCombine(folderPath, attachment_sid + "_deleted"));
                            SaveFileToStorage(StoragePathCombine(folderPath, attachment_sid + "_meta"), StoragePathCombine(folderPath, attachment_sid + "_meta_deleted"));
                        }
                        catch(Exception ex)
                        {
                            LogError(ex);
                        }
                    }

                    // The file and its meta are both copied under the same key, because later
                    // readers open key + "_meta" beside the file.
                    SaveFileToStorage(sFullPathFileKey, StoragePathCombine(folderPath, fileKey));
                    SaveFileToStorage(sFullPathFileKey + "_meta", StoragePathCombine(folderPath, fileKey + "_meta"));

                    att.AttachmentType = AttachmentType.File;
                    att.Name = dicMeta["formatted_filename"];
                    // The attachment SID is the file key itself, so the stored file name and the
                    // record stay linked.
                    att.SID = fileKey;
                    att.OwnerType = "Task";
                    att.OwnerSID = task_sid;

                    attService.Insert(att);

                    return att.SID;
                }
                else
                {
                    throw new Exception("File does not exist or attachment upload failed");
                }
            }
            else
            {
                throw new Exception("Process does not exist or you do not have access to this process.");
            }
        }

        /// <summary>
        /// Uses the instance already attached to the recipient task, or loads it when none is
        /// attached. It then sets the data object id both in memory and in storage, and returns the
        /// id it was given.
        /// </summary>
        public string SetInstanceDataObject(InstanceRecipientTask irtTask, string data_obj_id)
        {
            Instance.InstanceService iSrv = new Instance.InstanceService(_token);
            Instance iInst = irtTask.Instance;
            if (iInst == null)
            {
                iInst = iSrv.Select(irtTask.InstanceSID);
            }

            iInst.DataObjectID = data_obj_id; //this will be the "dataset id" used to identify Instances associated with a particular "record"
            iSrv.UpdateDataObject(iInst.SID, data_obj_id);
            return data_obj_id;
        }

        /// <summary>
        /// Delegates to the attribute service, which creates the data object when needed or edits
        /// it, and returns its id.
        /// </summary>
        public string MakeOrEditDataObject(string data_obj_type_sid, string data_obj_id, object[][] attributes) {
            DataObjectAttributeValueService oSrv = new DataObjectAttributeValueService(_token);
            return oSrv.CreateOrEditDataObjectWithAttributes(data_obj_type_sid, data_obj_id, attributes);
        }

        /// <summary>
        /// Returns one [SID, ColumnLabel] pair per column of the data object type, or null when no
        /// type is given.
        /// </summary>
        public object[][] GetDataObjectTypeColumns(string data_obj_type_sid)
        {
            if (string.IsNullOrEmpty(data_obj_type_sid))
                return null;

            DataObjectTypeColumnService oSrv = new DataObjectTypeColumnService(_token);

             oSrv.List(data_obj_type_sid);
                return oSrv.List(data_obj_type_sid)
                           .Select(g => { return new object[] { g.SID, g.ColumnLabel }; }).ToArray();
        }

        /// <summary>
        /// Loads the object's attribute values, with the given prefills passed in, and flattens the
        /// collection into rows of plain values.
        /// </summary>
        public object[][] GetDataObjectAttributes(string data_obj_type_sid, string data_object_id, object[][] prefills){
            DataObjectAttributeValueService oSrv = new DataObjectAttributeValueService(_token);

            DataObjectAttributeValueList oList = oSrv.ListAttributesForDataObject(data_obj_type_sid, data_object_id, prefills);

            CollectionConverter converter = new CollectionConverter();
            return converter.ConvertCollectionToFlatArray(oList, true).ToArray();
        }

        /// <summary>
        /// Same as the full overload, with form auto-completion allowed.
        /// </summary>
        public string LaunchRequest(InstanceRecipientTask irecipTask, object oParams, bool bEvaluate)
        {
            return LaunchRequest(irecipTask, oParams, bEvaluate, true);
        }

        /// <summary>
        /// Creates a child request from a parameter dictionary and returns its SID. ClientGuid,
        /// RequesterGuid, ProcessSID, RequestName and ViewPermissions are read by indexer, so a
        /// missing ClientGuid or RequesterGuid key throws. Contact values pass through
        /// DetermineContactGuid, so "1" or "2" become the parent instance's client or requester.
        /// </summary>
        public string LaunchRequest(InstanceRecipientTask irecipTask, object oParams, bool bEvaluate, bool bAllowFormAutoCompletion)
        {
            Dictionary<string, object> paramsDict = oParams as Dictionary<string, object>;

            Instance.InstanceService iSrv = new Instance.InstanceService(_token);
            string instance_client = DetermineContactGuid(paramsDict["ClientGuid"] as string, irecipTask.InstanceSID);
            string instance_requester = DetermineContactGuid(paramsDict["RequesterGuid"] as string, irecipTask.InstanceSID);
            Instance iNewRequest;
            // With ParentRequestSID present, the parent recipient task comes from ParentIRTSID,
            // where the marker "USETHISIRT" stands for the current recipient task, and no
            // completion rule is passed. Otherwise the current recipient task is the parent, and
            // ProcessCompletesWhen is passed on.
            if (paramsDict.ContainsKey("ParentRequestSID"))
            {
                string sParentIRT_SID;
                sParentIRT_SID = paramsDict["ParentIRTSID"] as string;
                if ("USETHISIRT" == sParentIRT_SID)
                {
                    sParentIRT_SID = irecipTask.SID;
                }
                iNewRequest = iSrv.Create(paramsDict["ProcessSID"] as string, instance_requester,
                    instance_client, paramsDict["RequestName"] as string,
                    irecipTask.InstanceSID,
                    sParentIRT_SID, null, paramsDict["ViewPermissions"] as string);
            }
            else
            {
                iNewRequest = iSrv.Create(paramsDict["ProcessSID"] as string, instance_requester,
                    instance_client, paramsDict["RequestName"] as string,
                    irecipTask.InstanceSID,
                    irecipTask.SID, paramsDict["ProcessCompletesWhen"] as string,
                    paramsDict["ViewPermissions"] as string);
            }

            // When bEvaluate is false the request is only created and is left for a later
            // EvaluateInstance call.
            if (bEvaluate)
            {
                iSrv.Evaluate(iNewRequest, bAllowFormAutoCompletion);
            }

            return iNewRequest.SID;
        }

        /// <summary>
        /// Same as the full overload, with no copied instance and no client.
        /// </summary>
        public PrefillValue[] GetTaskPrefillValuesByPriority(string processtask_sid, string ireciptask_sid)
        {
            return GetTaskPrefillValuesByPriority(processtask_sid, ireciptask_sid, null, null);
        }

        /// <summary>
        /// Builds prefill values for a recipient task's form. It uses the first of three paths that
        /// applies. First is data already saved on this recipient task. Second is the latest
        /// completed run of the same process task in a copied instance. Third is the priority list
        /// held in a task attribute. The method returns null when the task has no attributes or no
        /// required prefills.
        /// </summary>
        public PrefillValue[] GetTaskPrefillValuesByPriority(string processtask_sid, string ireciptask_sid, String icopiedinstance_sid, string client_sid)
        {
            InstanceRecipientTask.InstanceRecipientTaskService ireciptaskSv = new InstanceRecipientTask.InstanceRecipientTaskService(_token);

            InstanceRecipientTask ireciptask = ireciptaskSv.Select(ireciptask_sid);

            // The recipient task's own TaskSID wins over the passed process task SID.
            string processtasksid = string.IsNullOrEmpty(ireciptask.TaskSID) ? processtask_sid : ireciptask.TaskSID;

            TaskAttributeService tasksrv = new TaskAttributeService(_token);
            TaskAttributeList tasklist = tasksrv.List(processtasksid, null);

            if (tasklist == null || tasklist.Count < 1)
                return null;

            //Get all required prefills for a task
            TaskPrefill[] nodetask_prefills = this.GetRequiredPrefillsForNodeTask(processtasksid);

            if (nodetask_prefills == null || nodetask_prefills.Length < 1)
                return null;

            // AllPreFillValues and nodetask_prefills are the same array, so filling a slot through
            // either name changes both.
            TaskPrefill[] AllPreFillValues = nodetask_prefills;
            TaskPrefill[] listedQueryParamPrefillValues = nodetask_prefills.AsQueryable()
                .Where((pf, index) => pf.SubType == "variables" || pf.SubType == "queryparams")
                .ToArray();


            //Check the task to see if the task has any data yet
            InstanceTaskData.InstanceTaskDataService itaskdataSrv = new InstanceTaskData.InstanceTaskDataService(_token);
            InstanceTaskDataList itaskdataList = itaskdataSrv.ListByRecipient(ireciptask_sid);

            //Fill Prefill from instance task data on the same task
            if (itaskdataList != null && itaskdataList.Count > 0)
            {
                //Get prefill from that task
                for (int i = 0; i < AllPreFillValues.Length; i++)
                {
                    string sLabel = AllPreFillValues[i].ParameterName;

                    InstanceTaskData itaskdata = FindMatchingDataForPrefill(itaskdataList, AllPreFillValues[i]);

                    if (itaskdata != null)
                    {
                        AllPreFillValues[i] = FillTaskPrefillValuesFromInstanceData(AllPreFillValues[i], itaskdata);
                    }
                }

                TaskPrefill[] ListedQPPrefills = GetSpecificallyListedPrefills(listedQueryParamPrefillValues, ireciptask.InstanceSID, ireciptask.SID, client_sid);

                AllPreFillValues = MergeMatchingTaskPrefillArrays(AllPreFillValues, ListedQPPrefills);

                return MakePrefillValuesFromTaskPrefills(AllPreFillValues);
            }

            //Fill Prefill from launching instance if applicable
            if (!string.IsNullOrEmpty(icopiedinstance_sid))
            {
                List<InstanceRecipientTask> listIRTasks = new List<InstanceRecipientTask>();
                listIRTasks = ireciptaskSv.List(icopiedinstance_sid, processtask_sid);
                listIRTasks = listIRTasks.FindAll(delegate (InstanceRecipientTask irt) { return irt.TaskState == TaskState.Completed; });

                if (listIRTasks.Count > 0)
                {
                    InstanceRecipientTask irecipTask = listIRTasks.OrderByDescending(mt => mt.EndDate).FirstOrDefault();

                    InstanceTaskDataList instaskdataList = itaskdataSrv.ListByRecipient(irecipTask.SID);

                    //Get prefill from that task
                    if (instaskdataList != null && instaskdataList.Count > 0)
                    {
                        for (int j = 0; j < nodetask_prefills.Length; j++)
                        {
                            InstanceTaskData itaskdata = FindMatchingDataForPrefill(instaskdataList, AllPreFillValues[j]);

                            if (itaskdata != null)
                            {
                                AllPreFillValues[j] = FillTaskPrefillValuesFromInstanceData(AllPreFillValues[j], itaskdata);
                            }
                        }
                    }
                }

                return MakePrefillValuesFromTaskPrefills(AllPreFillValues);

            }

            //Check the task attribute to see if it has an attribute like the following,
            //and if so, use it to substitute the PreFillvalues

            TaskAttribute prfPriorityAttribute = tasklist.Where(ta => ta.KeyID.Equals("PrefillByPriority", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            if (prfPriorityAttribute == null)
            {
                prfPriorityAttribute = tasklist.Where(ta => ta.KeyID.Equals("PrefillTaskList", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            }

            if (prfPriorityAttribute == null)
                return null;

            string[] arPrefillAttrValues = prfPriorityAttribute.Value.Split(';');
            if (arPrefillAttrValues == null || arPrefillAttrValues.Length < 1)
                return null;

            InstanceTaskData.InstanceTaskDataService itaskdataSv = new InstanceTaskData.InstanceTaskDataService(_token);
            itaskdataSv.List(ireciptask.InstanceSID);
            string sInstancetask_SIDs;

            //Iterate backwards because the last item is "most Important"
            for (int i = arPrefillAttrValues.Length - 1; i >= 0; i--)
            {
                if (string.IsNullOrEmpty(arPrefillAttrValues[i]))
                    continue;

                TaskPrefill[] arTempPrefills = nodetask_prefills;
                bool bFilledInAValue = false;

                // A GUID entry names instance task SIDs whose data is matched into the prefills.
                if (BaseObject.IsGuid(arPrefillAttrValues[i]))
                {
                    sInstancetask_SIDs = arPrefillAttrValues[i];
                    arTempPrefills = FillPrefillsWithMatchingTaskData(arTempPrefills, ireciptask.InstanceSID, sInstancetask_SIDs);
                    bFilledInAValue = true;
                }
                else if ("3" == arPrefillAttrValues[i])
                {
                    string sInstItemType = arPrefillAttrValues[i];
                    List<InstanceTaskData> ListITD = new InstanceTaskData.InstanceTaskDataService(_token).List(ireciptask.InstanceSID)
                        .OrderByDescending(d => d.CreatedDate).ToList();
                    for (int j = 0; j < arTempPrefills.Length; j++)
                    {
                        //Get Correct Match for Label
                        InstanceTaskData itask = FindMatchingDataForPrefill(ListITD, arTempPrefills[j]);

                        if (itask != null)
                        {
                            arTempPrefills[j] = FillTaskPrefillValuesFromInstanceData(arTempPrefills[j], itask);
                            bFilledInAValue = true;
                        }
                    }
                    bFilledInAValue = true;
                }
                else if ("1" == arPrefillAttrValues[i])
                {

                    arTempPrefills = GetSpecificallyListedPrefills(arTempPrefills, ireciptask.InstanceSID, ireciptask.SID, client_sid);
                    bFilledInAValue = true;
                }
                else if ("2" == arPrefillAttrValues[i])
                {
                    string sParentTask_Guid = GetParentTaskIfApplicable(ireciptask.InstanceSID, ireciptask.TaskSID, null);
                    if (!string.IsNullOrEmpty(sParentTask_Guid))
                    {
                        InstanceTaskDataList taskDataList = itaskdataSv.ListByRecipient(sParentTask_Guid);
                        if (taskDataList != null && taskDataList.Count > 0)
                        {
                            for (int k = 0; k < arTempPrefills.Length; k++)
                            {
                                //Get Correct Match for Label
                                InstanceTaskData itask = FindMatchingDataForPrefill(taskDataList, arTempPrefills[k]);

                                if (itask != null)
                                {
                                    arTempPrefills[k] = FillTaskPrefillValuesFromInstanceData(arTempPrefills[k], itask);
                                    bFilledInAValue = true;
                                }
                            }
                        }
                    }
                }
                else if (arPrefillAttrValues[i].IndexOf("-lr") > -1)
                {       //Latest of something
                    string sLookupString = arPrefillAttrValues[i].Replace("-lr", "");
                    List<InstanceTaskData> ldata = GetLatestFormDataFromLaunchedChild(ireciptask.InstanceSID, sLookupString, null);
                    if(ldata != null && ldata.Count > 0)
                    {
                        for (int k = 0; k < arTempPrefills.Length; k++)
                        {
                            InstanceTaskData itask = FindMatchingDataForPrefill(ldata, arTempPrefills[k]);

                            if (itask != null)
                            {
                                arTempPrefills[k] = FillTaskPrefillValuesFromInstanceData(arTempPrefills[k], itask);
                                bFilledInAValue = true;
                            }
                        }
                    }
                }

                if (bFilledInAValue)
                {
                    AllPreFillValues = MergeMatchingTaskPrefillArrays(AllPreFillValues, arTempPrefills);
                }

            }

            //Filter out signature questions
            AllPreFillValues = AllPreFillValues.Where(e => e.QuestionType != "Signature").ToArray();

            return MakePrefillValuesFromTaskPrefills(AllPreFillValues);

        }

        /// <summary>
        /// Copies the prefills into a list and resolves them with SetPrefillValues for the
        /// recipient task's thread. The result is cast back to List&lt;TaskPrefill&gt;, so a
        /// different list type would make the cast null and throw.
        /// </summary>
        public TaskPrefill[] GetSpecificallyListedPrefills(TaskPrefill[] taskprefills, string instance_sid, string ireciptask_sid, string client_sid)
        {
            List<TaskPrefill> listPrefills = new List<TaskPrefill>(taskprefills);
            InstanceRecipientTask.InstanceRecipientTaskService ireciptaskSv = new InstanceRecipientTask.InstanceRecipientTaskService(_token);
            InstanceRecipientTask ireciptask = ireciptaskSv.Select(ireciptask_sid);

            return (SetPrefillValues(listPrefills, instance_sid, ireciptask, ireciptask.ThreadSID, client_sid) as List<TaskPrefill>).ToArray();
        }

        /// <summary>
        /// Pairs the two arrays by index and fills each empty or null slot of arFirst from the same
        /// slot of arSecond. Slots that already hold a value are kept. When the lengths differ or
        /// either array is missing or empty, arFirst is returned unchanged. arFirst is changed in
        /// place and returned.
        /// </summary>
        private TaskPrefill[] MergeMatchingTaskPrefillArrays(TaskPrefill[] arFirst, TaskPrefill[] arSecond)
        {
            if (arSecond == null || arSecond.Length < 1 || arFirst == null || arFirst.Length != arSecond.Length)
                return arFirst;

            for (int i = 0; i < arFirst.Length; i++)
            {
                if (arFirst[i].Value == null || string.IsNullOrEmpty(arFirst[i].Value.ToString()))
                {
                    arFirst[i] = FillTaskPrefillValuesFromTaskPrefill(arFirst[i], arSecond[i]);
                }
            }

            return arFirst;
        }

        /// <summary>
        /// Applies changes to a per-process cached Hashtable. The "CacheSettingKey" entry names the
        /// cache by its enum name, and an unknown name makes Enum.Parse throw. That entry is
        /// removed before the loop so it is not stored as a setting.
        /// </summary>
        public void UpdateCachedTaskConfigData(InstanceRecipientTask irecipTask, Hashtable cacheSettingsTable) {
            CacheSettingKey cache_key = (CacheSettingKey) Enum.Parse(typeof(CacheSettingKey),
                cacheSettingsTable["CacheSettingKey"] as string);
            cacheSettingsTable.Remove("CacheSettingKey");

            object obCache = this.GetCachedObject(cache_key, irecipTask.BaseTask.ProcessID);
            Hashtable cacheTable = obCache != null ? (Hashtable)obCache : new Hashtable();

            foreach (string key in cacheSettingsTable.Keys)
            {
                // A null value removes the key, and the string "CurrentBaseTaskSID" is replaced by
                // the current base task's SID. For example {A: null, B: "CurrentBaseTaskSID"}
                // drops A and sets B to that SID.
                if (cacheSettingsTable[key] != null)
                {
                    if (cacheSettingsTable[key] is string && cacheSettingsTable[key] as string == "CurrentBaseTaskSID")
                    {
                        cacheTable[key] = irecipTask.BaseTask.SID;
                    }
                    else
                    {
                        cacheTable[key] = cacheSettingsTable[key];
                    }
                }
                else
                {
                    if (cacheTable.ContainsKey(key))
                    {
                        cacheTable.Remove(key);
                    }
                }
            }

            // A table left empty is not stored. The cache entry is set to null instead.
            if (cacheTable.Keys.Count > 0)
            {
                this.SetCachedObject(cache_key, cacheTable, irecipTask.BaseTask.ProcessID);
                return;
            }

            this.SetCachedObject(cache_key, null, irecipTask.Instance.ProcessSID);
        }

        /// <summary>
        /// Returns one setting by name, or null for any other name. "ResourceURL" falls back to the
        /// "resource_url" app setting when the data instance has none. "FileAccessToken" creates a
        /// restricted token for the data instance's system user.
        /// </summary>
        public object GetDataInstanceSetting(string dataInstanceKey)
        {
            if (dataInstanceKey == "ResourceURL")
            {
                string resurl = _token.GetDataInstance().ResourceURL;
                if (string.IsNullOrEmpty(resurl))
                {
                    resurl = ConfigurationManager.AppSettings["resource_url"];
                }
                return resurl;
            }
            else if (dataInstanceKey == "ServiceURL")
            {
                return _token.GetDataInstance().GetSystemSettingValue("ServiceURL");
            }
            else if (dataInstanceKey == "FileAccessToken")
            {
                OAuthService oauthsrv = new OAuthService();
                var restrictedToken = oauthsrv.GenerateRestrictedAccessToken(_token.DataID, Token.SecurityService.SystemToken(_token.DataID).UserID, null, new int[] { 4 });
                return restrictedToken;
            }
            else
            {
                return null;
            }
        }
        
        /// <summary>
        /// Evaluates the instance with form auto-completion and reloads it to read the state after
        /// evaluation. It returns "milestone;State", or just the state when there is no milestone.
        /// </summary>
        public string EvaluateInstance(string instance_sid)
        {
            Instance.InstanceService iSrv = new Instance.InstanceService(_token);
            Instance iRequest = iSrv.Select(instance_sid);
            iSrv.Evaluate(iRequest, true);

            //reload instance to make sure we get the updated state
            iRequest = iSrv.Select(instance_sid);
            if (iRequest.LastMilestone == null) {
                return iRequest.State.ToString();
            } else {
                return iRequest.LastMilestone + ";" + iRequest.State.ToString();
            }
        }

        /// <summary>
        /// An empty value or one longer than 5 characters is taken as an id already and returned as
        /// it is. "1" becomes the instance's client SID and "2" its requester's SID. Any other
        /// short value is returned unchanged.
        /// </summary>
        private string DetermineContactGuid(string sValue, string instance_sid)
        {
            if (string.IsNullOrEmpty(sValue) || sValue.Length > 5)
                return sValue;

            Instance.InstanceService iSrv = new Instance.InstanceService(_token);
            Instance iInstance = iSrv.Select(instance_sid);
            if ("1" == sValue)
            {
                return iInstance.ClientSID;
            }
            else if ("2" == sValue)
            {
                return iInstance.Requester.SID;
            }
            return sValue;

        }

        /// <summary>
        /// A null parameter object returns 4 without sending. Otherwise the parameters go to the
        /// normal or the alternate mail server.
        /// </summary>
        public object SendEmailFromParams(InstanceRecipientTask irecipTask, object oParams)
        {
            if (oParams == null)
            {
                return 4;
            }
            else
            {
                Dictionary<string, object> paramsDict = oParams as Dictionary<string, object>;

                BaseService bSrv = new BaseService(this._token);

                // When no email format is given, the base task's email format is used.
                if (!paramsDict.ContainsKey("EMAIL_FORMAT") || string.IsNullOrEmpty(paramsDict["EMAIL_FORMAT"] as string))
                {
                    paramsDict["EMAIL_FORMAT"] = irecipTask.BaseTask.EmailFormat;
                }

                // EMAIL_USE_ALT_SERVER must hold a bool, because the cast throws on any other
                // type.
                if (paramsDict.ContainsKey("EMAIL_USE_ALT_SERVER") && (bool)paramsDict["EMAIL_USE_ALT_SERVER"])
                {
                    return bSrv.SendEmailAltServer(paramsDict);
                }
                else
                {
                    return bSrv.SendEmail(paramsDict);
                }
            }
        }

        /// <summary>
        /// Serializes the instance to XML. The flag is set before serialization so related request
        /// properties are left out.
        /// </summary>
        public string GetInstanceXML(string sInstanceSID)
        {
            Instance.InstanceService iSrv = new Instance.InstanceService(_token);

            Instance requestInstance = iSrv.Select(sInstanceSID);
            requestInstance._donotserialize_relatedreqprops = true;
            XmlDocument xmlReq = BaseService.SerializeToDoc(requestInstance);

            return xmlReq.OuterXml;
        }

        public string GetDefaultProvider() {
            return _token.GetDataInstance().Provider;
        }
        
        /// <summary>
        /// Moves each file key in id.Value (comma-separated) from temp into the instance's "data"
        /// folder and rebuilds id.Value as file names and id.MetaValue2 as file keys. When
        /// instance_id is 0, the old values are kept and the rebuilt lists are appended to them.
        /// </summary>
        public void UpdateDataAttachment(InstanceTaskData id, InstanceRecipientTask irtTask, int instance_id)
        {
            Instance.InstanceService iSrv = new Instance.InstanceService(_token);

            string destFolder = iSrv.GetInstanceAttachmentPath(instance_id, "data");
            
            string sTempPath = TempStoragePath;
            // Without a configured temp path, "temp" under the application base directory is used.
            if (string.IsNullOrEmpty(sTempPath))
            {
                sTempPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");
            }

            string sFileKeys = id.Value;
            string[] fileKeyArr = sFileKeys.Split(',');

            id.Value = instance_id != 0 ? "" : id.Value;
            id.MetaValue2 = instance_id != 0 ? "" : id.MetaValue2;

            for (int i = 0; i < fileKeyArr.Length; i++)
            {
                sFileKeys = fileKeyArr[i];

                string sCloudFullPath = destFolder + StorageDelimeter + sFileKeys;
                string sFullPathFileKey = Path.Combine(sTempPath, sFileKeys);

                if (IsPathInFolder(sTempPath, sFullPathFileKey) && File.Exists(sFullPathFileKey))
                {
                    // The recipient task and instance task SIDs are appended to the file's temp
                    // meta before it is copied, so the stored meta records where the file came
                    // from.
                    using (StreamWriter sw = new StreamWriter(sFullPathFileKey + "_meta", true))
                    {
                        sw.WriteLine("ireciptask_sid|" + id.InstanceRecipTaskSID);
                        sw.WriteLine("itask_sid|" + id.InstanceTaskSID);
                        sw.Close();
                        sw.Dispose();
                    }

                    SaveFileToStorage(sFullPathFileKey, this.StoragePathCombine(destFolder, sFileKeys));
                    SaveFileToStorage(sFullPathFileKey + "_meta", this.StoragePathCombine(destFolder, sFileKeys + "_meta"));

                    this.UpdateFileInfo(id, destFolder, sFileKeys, true);
                }
                else
                {
                    // Keys not found in temp are treated as already stored. When a task is given,
                    // the folder is looked up through related instances too, and the value
                    // assigned here is reused for later keys in the loop.
                    if (irtTask != null)
                    {
                        //Check And Path again to get File Path From old Storage Spot
                        destFolder = iSrv.GetInstanceAttachmentPathCheckRelatives(instance_id, "data", sFileKeys, irtTask.InstanceSID);
                    }
                    //The following updates ID.Value to be formatted file name (i.e. actual file name, not <attachmentSID>.b64 )
                    this.UpdateFileInfo(id, destFolder, sFileKeys, false);
                }

            }

            //Remove last , if existed
            if (!string.IsNullOrEmpty(id.Value) && id.Value.LastIndexOf(",") == id.Value.Length - 1)
            {
                id.Value = id.Value.Remove(id.Value.LastIndexOf(","));
            }

            if (!string.IsNullOrEmpty(id.MetaValue2) && id.MetaValue2.LastIndexOf(",") == id.MetaValue2.Length - 1)
            {
                id.MetaValue2 = id.MetaValue2.Remove(id.MetaValue2.LastIndexOf(","));
            }

        }

        /// <summary>
        /// Appends "name," to id.Value and "key," to id.MetaValue2 for one file key. Any failure is
        /// rethrown with the key, path, data label and stage in the message. A file that cannot be
        /// found in storage adds nothing.
        /// </summary>
        public void UpdateFileInfo(InstanceTaskData id, string sFullPath, string sFileKey, bool bJustUploaded)
        {
            string sWhere = "First";
            try
            {
                // For files not just uploaded, names already saved on the stored data row are
                // reused. The row is found by id.SID, or by the file key when that key is a GUID.
                if (!bJustUploaded)
                {
                    InstanceTaskData.InstanceTaskDataService itdsv = new InstanceTaskData.InstanceTaskDataService(_token);
                    InstanceTaskData itd = itdsv.Select(id.SID);

                    if (itd == null || itd.MetaValue2 == null)
                    {
                        if (sFileKey != id.SID)
                        {
                            sWhere = "Second";
                            if (IsGuid(sFileKey))  //For Instance attributes with attachments
                            {
                                itd = itdsv.Select(sFileKey);
                            }
                        }
                    }

                    if (itd != null && itd.MetaValue2 != null)
                    {
                        string[] valueArr = itd.Value.ToString().Split(',');
                        string[] valueArrForSha1 = itd.MetaValue2.ToString().Split(',');

                        // A single saved value is copied whole. Otherwise the name at the index
                        // whose saved key equals sFileKey is taken. For keys "k1,k2" and sFileKey
                        // "k2", the second name is used.
                        if (valueArr.Length == 1)
                        {
                            id.Value = id.Value + itd.Value + ",";
                            id.MetaValue2 = id.MetaValue2 + itd.MetaValue2 + ",";
                            return;
                        }

                        for (int i = 0; i < valueArr.Length; i++)
                        {
                            if (valueArrForSha1[i] == sFileKey)
                            {
                                id.Value = id.Value + valueArr[i] + ",";
                                id.MetaValue2 = id.MetaValue2 + valueArrForSha1[i] + ",";

                                return;
                            }
                        }
                    }
                }

                Dictionary<string, string> dicMeta = new Dictionary<string, string>();
                string sCloudFullPathWithFile = sFullPath + this.StorageDelimeter + sFileKey;

                if (this.FileExists(sCloudFullPathWithFile))
                {
                    using (StreamReader sr = new StreamReader(this.GetFileStream(sCloudFullPathWithFile + "_meta")))
                    {
                        string line = sr.ReadLine();

                        //Json Format in Meta
                        if (!string.IsNullOrEmpty(line) && line.StartsWith("{"))
                        {
                            line = line + sr.ReadToEnd();
                            dicMeta = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(line);
                        }
                        else
                        {
                            //Previous Pipe delimited format in Meta
                            while (line != null)
                            {
                                dicMeta[line.Split('|')[0]] = line.Split('|')[1];
                                line = sr.ReadLine();
                            }
                        }

                        sr.Close();
                        sr.Dispose();
                    }

                    id.Value = id.Value + dicMeta["formatted_filename"] + ",";
                    id.MetaValue2 = id.MetaValue2 + sFileKey + ",";
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Update File Info Failed: file key was " + sFileKey + " sfullpath was " + sFullPath + " instancetaskdata was " + id.SID + ":" + id.Label + " swhere = " + sWhere + " exception is " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the next number of the named sequence. The row is created with 1 when it is
        /// missing, then the stored procedure "proc_newid" hands out the number. Any error is
        /// passed on to the caller.
        /// </summary>
        public int GetNextSequence(string seqcol)
        {
            try
            {
                DataService dsrv = new DataService(this._token);

                string sql = "SELECT * FROM SEQUENCES WHERE SEQUENCE = @seqcol";

                dsrv.Provider.AddParameter("@seqcol", DbType.String, seqcol);
                DataTable vc = dsrv.Provider.DataTable(sql);

                if (vc.Rows.Count == 0)
                {
                    sql = "INSERT INTO SEQUENCES (SEQUENCE, SEQUENCE_ID) VALUES (@seqcol, 1)";

                    DataService dsrv2 = new DataService(this._token);
                    dsrv2.Provider.AddParameter("@seqcol", DbType.String, seqcol);
                    dsrv2.Provider.ExecuteNonQuery(sql);
                }

                DataService dsrv3 = new DataService(this._token);

                // Keeps the parameters after execution so that the output value can be read back.
                dsrv3.Provider.DisposeParameters = false;

                    dsrv3.Provider.AddParameter("seqcol", DbType.String, seqcol);
                    dsrv3.Provider.AddParameter("seqid", DbType.Int32, 0);
                    ((IDbDataParameter)((IList)dsrv3.Provider.Parameters)[1]).Direction = ParameterDirection.Output;

                    dsrv3.Provider.DbCommand.CommandType = CommandType.StoredProcedure;
                    dsrv3.Provider.ExecuteNonQuery("proc_newid");

                    int nextId = Convert.ToInt32(((IDbDataParameter)((IList)dsrv3.Provider.Parameters)[1]).Value);

                return nextId;
            }
            catch
            {
                throw;
            }

        }

    }
}
