/*
 * ExecuteCoreServiceAction is a single dispatcher: a plug-in task names an "iapi." key and the
 * method runs the read or write that key stands for, then returns the result as a plain object.
 * The InstanceRecipientTask gives the context, that is, its own SID, the instance SID, the
 * instance task SID, and the base task SID and process ID. The input's shape depends on the key: a
 * string, an object[] of positional parameters, Object[][] rows, a bool or a boxed int. Each case
 * builds the data services it needs from the engine's _token, and read results are mostly shaped
 * by the Format* helpers into jagged arrays or dictionaries.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using System.Web;
using Obvetro.DataService;
using Obvetro.ObjConversionService;
using Obvetro.Workflow.AppService.FormBuilder;
using static Obvetro.Workflow.AppService.FormBuilder.QuestionChoice;
using Obvetro.Workflow.IPlugIn.ITask;
using ICSharpCode.SharpZipLib.Zip;
using Obvetro.Common;
using StackExchange.Redis;

namespace Obvetro.Workflow.AppService
{
    public partial class TaskEngine : BaseService
    {
        /// <summary>
        /// The key is matched exactly and case-sensitively, so an unknown or differently cased key
        /// runs no case and returns null. sActionType is read by only two cases, iapi.configdata
        /// and iapi.runtimedata.
        /// </summary>
        public object ExecuteCoreServiceAction(InstanceRecipientTask irtTask, string sIAPITaskObject, object oInputData, string sActionType)
        {
            // This stays null for the write-only cases (iapi.configdata SET, iapi.dynamicrecip,
            // iapi.data_attachment, iapi.canceltasks, iapi.cachetaskdata) and wherever a guard
            // below skips the work.
            object returnval = null;
            switch (sIAPITaskObject)
            {
                case "iapi.configdata":
                {
                    // Only the exact string "SET" writes the config; any other action type,
                    // including null or "set", reads it instead. The rows come as an array (a plug-in's
                    // Save* member) or as Task_Base.ExportConfigData's list (the Post*Settings plug-ins).
                    if (sActionType == "SET")
                        UpdateTaskConfig(irtTask.BaseTask.SID, irtTask.BaseTask.PlugInID, oInputData as Object[][] ?? (oInputData as IEnumerable<object[]>)?.ToArray());
                    else
                        returnval = GetTaskConfigData(irtTask.BaseTask.SID);
                    break;
                }

                // Reads the config of the task whose SID is the input string rather than the
                // current task's. A non-string input reaches GetTaskConfigData as null.
                case "iapi.taskconfigdataspecifytask":
                {
                    returnval = GetTaskConfigData(oInputData as string);
                    break;
                }

                // Reads the same task's config as iapi.configdata, but passes true to both
                // GetTaskConfigData and FormatConfigData.
                case "iapi.configdatawithguid":
                {
                    returnval = FormatConfigData(GetTaskConfigData(irtTask.BaseTask.SID, true), true);
                    break;
                }

                // Generic Associated functions //
                case "iapi.currenttaskdata":
                {
                    // Covers only the rows saved by the current recipient task. The next two cases
                    // read every row in the instance instead.
                    returnval = FormatInstanceTaskData(ProcessInstanceTaskDataLineItems(new InstanceTaskData.InstanceTaskDataService(this._token).ListByRecipient(irtTask.SID)));
                    break;
                }

                case "iapi.instancedata":
                {
                    // Covers every data row of the whole instance, whichever recipient task wrote
                    // it.
                    returnval = FormatInstanceTaskData(ProcessInstanceTaskDataLineItems(new InstanceTaskData.InstanceTaskDataService(this._token).List(irtTask.InstanceSID)));
                    break;
                }

                case "iapi.instancedatadict":
                {
                    // Builds the same instance-wide rows as iapi.instancedata, passing true to
                    // FormatInstanceTaskData for the dictionary form.
                    returnval = FormatInstanceTaskData(ProcessInstanceTaskDataLineItems(new InstanceTaskData.InstanceTaskDataService(this._token).List(irtTask.InstanceSID)), true);
                    break;
                }

                case "iapi.instancesid":
                {
                    // Returns the raw instance SID with no lookup.
                    returnval = irtTask.InstanceSID;
                    break;
                }

                case "iapi.completedlatestdatadict":
                {
                    // Keeps only the latest completed data from the instance's rows, in dictionary
                    // form.
                    returnval = FormatLatestCompletedInstanceTaskData(ProcessInstanceTaskDataLineItems(new InstanceTaskData.InstanceTaskDataService(this._token).List(irtTask.InstanceSID)), true);
                    break;
                }

                // The input is a task SID. This case takes the data of one completed recipient
                // task of that task in this instance, in array form.
                case "iapi.completedlatesttaskdata":
                {
                    returnval = null;
                    InstanceTaskDataList finalDataList = new InstanceTaskDataList();

                    if(oInputData != null)
                    {
                        // The list is scoped by instance SID and the task SID from the input.
                        InstanceRecipientTaskList irtSIDs = new InstanceRecipientTask.InstanceRecipientTaskService(_token).List(irtTask.InstanceSID, (oInputData as string));
                        if (irtSIDs != null && irtSIDs.Count > 0)
                        {
                            // The first Completed entry in the order List returns wins, with no
                            // sort by EndDate. iapi.prevtaskdata, by contrast, sorts by EndDate.
                            for (int i = 0; i < irtSIDs.Count; i++)
                            {
                                if (irtSIDs[i].TaskState == TaskState.Completed)
                                {
                                    finalDataList.AddRange(new InstanceTaskData.InstanceTaskDataService(this._token).ListByRecipient(irtSIDs[i].SID));
                                    // This break leaves only the for loop. The formatting below
                                    // still runs.
                                    break;
                                }                                
                            }
                        }
                        // If no recipient task is completed, an empty list is formatted. The "as"
                        // cast yields null whenever the helper returns something other than
                        // Object[][].
                        returnval = FormatLatestCompletedInstanceTaskData(ProcessInstanceTaskDataLineItems(finalDataList), false) as Object[][];
                    }
                    break;
                }

                case "iapi.taskdatadict":
                {
                    // Its result is the same as iapi.runtimedatadict's: the current recipient's
                    // rows in dictionary form.
                    returnval = FormatInstanceTaskData(ProcessInstanceTaskDataLineItems(new InstanceTaskData.InstanceTaskDataService(this._token).ListByRecipient(irtTask.SID)), true);
                    break;
                }
                case "iapi.taskdata":
                {
                    // The input is a task SID. The first recipient task listed for it in this
                    // instance is used whatever its state, and null is returned when none exists.
                    returnval = null;
                    if (oInputData != null)
                    {
                        InstanceRecipientTaskList irtSIDs = new InstanceRecipientTask.InstanceRecipientTaskService(this._token).List(irtTask.InstanceSID, (oInputData as string));
                        if (irtSIDs != null && irtSIDs.Count > 0)
                        {
                            returnval = FormatInstanceTaskData(ProcessInstanceTaskDataLineItems(new InstanceTaskData.InstanceTaskDataService(this._token).ListByRecipient(irtSIDs[0].SID)));
                        }
                    }
                    break;
                }

                case "iapi.prevtaskdata":
                {
                    // Looks up earlier runs of the current base task in this instance and returns
                    // the data of the completed run with the latest EndDate.
                    returnval = null;
                    InstanceRecipientTaskList irtSIDs = new InstanceRecipientTask.InstanceRecipientTaskService(this._token).List(irtTask.InstanceSID, irtTask.BaseTask.SID);
                    if (irtSIDs != null && irtSIDs.Count > 0)
                    {
                        // For example, if two completed runs ended one hour apart, the later one
                        // is chosen. Runs in any other state are ignored, and when none is
                        // completed the result stays null.
                        InstanceRecipientTask prevIrt = irtSIDs.Where(r => r.TaskState == TaskState.Completed).OrderByDescending(r => r.EndDate).FirstOrDefault();
                        if (prevIrt != null)
                            returnval = FormatInstanceTaskData(ProcessInstanceTaskDataLineItems(new InstanceTaskData.InstanceTaskDataService(this._token).ListByRecipient(prevIrt.SID)));
                    }
                    break;
                }

                case "iapi.allinstancecomments":
                {
                    // Formats every comment on the instance. The next case calls ListComments with
                    // true instead.
                    returnval = FormatInstanceComments(new Instance.InstanceService(this._token).ListAllComments(irtTask.InstanceSID));
                    break;
                }

                case "iapi.instancecomments":
                {
                    // Formats the comments from ListComments(instance, true), unlike the full list
                    // that ListAllComments gives above.
                    returnval = FormatInstanceComments(new Instance.InstanceService(this._token).ListComments(irtTask.InstanceSID, true));
                    break;
                }

                case "iapi.completedtasks":
                {
                    // Lists the tasks already completed in this instance.
                    returnval = GetCompletedTasks(irtTask.InstanceSID);
                    break;
                }

                case "iapi.launchtasks":
                {
                    // Looks up launch tasks by the current base task's process ID and SID.
                    returnval = GetLaunchTasks(irtTask.BaseTask.ProcessID, irtTask.BaseTask.SID);
                    break;
                }

                case "iapi.form":
                {
                    // The input's string form is used as a task SID. Null input leaves the result
                    // null.
                    if (oInputData != null)
                    {
                        string sTaskSID = oInputData.ToString();
                        returnval = GetFormForTask(sTaskSID);
                    }
                    break;
                }

                case "iapi.processinfo":
                {
                    // The input is passed as a string. A null input skips the lookup.
                    if (oInputData != null)
                        returnval = GetProcessInfo(oInputData as string);
                    break;
                }

                case "iapi.tasknotification":
                {
                    // Builds the formatted notification from the whole current recipient task.
                    returnval = GetFormattedNotification(irtTask);
                    break;
                }

                case "iapi.processtasks":
                {
                    // An input of 32 or more characters is taken as a process ID. Anything
                    // shorter, or null, falls back to the current task's process. For example, a
                    // 32-character SID is used as given, while "x" selects the current process.
                    if (oInputData != null && oInputData.ToString().Length >= 32)
                        returnval = GetProcessTasksForTask(oInputData as string);
                    else
                        returnval = GetProcessTasksForTask(irtTask.BaseTask.ProcessID);
                    
                    break;
                }

                case "iapi.passprefilldata":
                {
                    // Expects an object[] of at least two strings. Element 1 names the node task
                    // whose required prefills are fetched, and element 0 goes to
                    // FillPrefillsWithMatchingTaskData together with this instance.
                    Object[] dataParams = oInputData as Object[];
                    TaskPrefill[] requiredPrefillsData = GetRequiredPrefillsForNodeTask(dataParams[1] as string);
                    requiredPrefillsData = FillPrefillsWithMatchingTaskData(requiredPrefillsData, irtTask.InstanceSID, dataParams[0] as string);

                    // Returns at once instead of using break; the effect is the same as setting
                    // returnval.
                    return FormatPrefillData(requiredPrefillsData);
                }

                case "iapi.formquestionsfrominstance":
                {
                    // Expects an object[] whose first two strings are turned into a form SID. An
                    // empty SID leaves the result null.
                    Object[] dataParams = oInputData as Object[];
                    string sFormSID = GetFormSIDForQuestions(dataParams[0] as string, dataParams[1] as string);
                    if (!string.IsNullOrEmpty(sFormSID))
                        returnval = GetFormDataForTask(sFormSID, false);
                    break;
                }

                case "iapi.parentdata":
                {
                    // With a non-empty string input, the input is passed where other cases pass an
                    // instance SID. Without one, the inline-concurrency branch below runs.
                    if (oInputData != null && !string.IsNullOrEmpty(oInputData as string))
                    {
                        string matchRecipTaskSID = string.Empty;
                        string taskSID = oInputData as string;
                        string parentSID = irtTask.BaseTask.SID;

                        List<InstanceRecipientTask> matchingParentTasks = new List<InstanceRecipientTask>();
                        // Finds runs of the current base task inside the instance that the input
                        // names. The empty list created on the line above is replaced at once.
                        matchingParentTasks = new InstanceRecipientTask.InstanceRecipientTaskService(this._token).List(taskSID, parentSID);

                        // Only completed runs count. The latest by EndDate is taken next, so its
                        // SID is the one whose data is kept.
                        matchingParentTasks = matchingParentTasks.FindAll(delegate(InstanceRecipientTask irt) { return irt.TaskState == TaskState.Completed; });

                        if (matchingParentTasks.Count > 0)
                        {
                            matchingParentTasks = matchingParentTasks.OrderByDescending(mt => mt.EndDate).ToList();
                            matchRecipTaskSID = matchingParentTasks[0].SID;
                        }

                        // Loads every row in the named instance, not passed through
                        // ProcessInstanceTaskDataLineItems, and then filters it to the chosen run.
                        InstanceTaskDataList itds = new InstanceTaskData.InstanceTaskDataService(this._token).List(taskSID);

                        // If no completed run was found, the SID stays empty and the result stays
                        // null.
                        if (itds != null && !string.IsNullOrEmpty(matchRecipTaskSID))
                            returnval = FormatInstanceTaskData(itds.Where(idata => idata.InstanceRecipTaskSID.Equals(matchRecipTaskSID)), true);
                    }

                    else
                    {
                        // check if this is an inline concurrency

                        string sParentDataIRT = GetParentTaskIfApplicable(irtTask.InstanceSID, irtTask.TaskSID, irtTask.Instance);

                        if (!string.IsNullOrEmpty(sParentDataIRT))
                        {
                            // The parent's rows are returned only if at least one of them has an
                            // ObjectSID equal to the current TaskSID. In that case the parent's
                            // whole row list is formatted, not only the matching rows.
                            InstanceTaskDataList itds = new InstanceTaskData.InstanceTaskDataService(this._token).ListByRecipient(sParentDataIRT);
                            if (itds != null && itds.Count > 0)
                            {
                                for (int i = 0; i < itds.Count; i++)
                                {
                                    if (itds[i].ObjectSID == irtTask.TaskSID)
                                    {
                                        returnval = FormatInstanceTaskData(itds, true);
                                        break;
                                    }
                                }
                            }
                        }

                    }

                    break;
                }

                case "iapi.childlaunchdata":
                {
                    // The input names the child task. The latest form data from the child it
                    // launched is returned in dictionary form.
                    List<InstanceTaskData> childData = GetLatestFormDataFromLaunchedChild(irtTask.InstanceSID, oInputData as string, irtTask.Instance);
                    returnval = FormatInstanceTaskData(childData, true);
                    break;
                }

                case "iapi.formquestions_simple":
                {
                    // The input's string form is used directly as a form SID.
                    if (oInputData != null)
                    {
                        string sFormSID = oInputData.ToString();
                        returnval = GetQuestionsForTask(sFormSID);
                    }
                    break;
                }
                case "iapi.formtaskquestions_simple":
                    {
                        if (oInputData != null)
                        {
                            // The input here is a task SID. Its form SID comes from the first task
                            // attribute keyed "Form ID", compared ignoring case. With no such
                            // attribute the result stays null.
                            string sTaskSID = oInputData.ToString();
                            TaskAttributeService taskAttSvc = new TaskAttributeService(this._token);
                            var formIDAttr = taskAttSvc.List(sTaskSID).Where(ta => ta.KeyID.Equals("Form ID", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                            if (formIDAttr != null)
                                returnval = GetQuestionsForTask(formIDAttr.Value);
                        }
                        break;
                    }
                case "iapi.formquestions":
                {
                    // Only a non-empty string input is used. Any other input, including a
                    // non-string object, gives null.
                    if (!string.IsNullOrEmpty(oInputData as string))
                    {
                        string sFormSID = oInputData.ToString();
                        // false selects the form-level read. iapi.formpage passes true for a page
                        // SID.
                        returnval = GetFormDataForTask(sFormSID, false);
                    }
                    else
                        returnval = null;
                    
                    break;
                }

                case "iapi.formpage":
                {
                    // Unlike iapi.formquestions, this case has no null check on the input.
                    string sFormPageSID = oInputData.ToString();
                    returnval = GetFormDataForTask(sFormPageSID, true);
                    break;
                }

                case "iapi.formpagesformatted":
                {
                    string sFormPageSID = oInputData.ToString();
                    // The input is a form page SID, and the current recipient task is passed along
                    // for its data.
                    returnval = GetFormattedFormPagesWithData(sFormPageSID, irtTask);
                    break;
                }

                case "iapi.formpagehtml":
                {
                    // The input's object[] is passed through whole. A different input type reaches
                    // the helper as null.
                    returnval = GetFormPageHtml(oInputData as object[]);
                    break;
                }

                case "iapi.formpagehtmlnewchoices":
                {
                    // The same pass-through as iapi.formpagehtml, sent to the new-choices variant.
                    returnval = GetFormPageHtmlNewChoices(oInputData as object[]);
                    break;
                }

                case "iapi.questionchoicesfromquery":
                {
                    Obvetro.Workflow.AppService.FormBuilder.QuestionChoice.QuestionChoiceService qcservice = new Obvetro.Workflow.AppService.FormBuilder.QuestionChoice.QuestionChoiceService(_token);
                    Object[] queryParams = oInputData as Object[];
                    // Element 0 is the query string and element 1 its Object[][] parameters. Each
                    // choice becomes [label, value, ordinal, selected as a string], for example
                    // [label, value, 2, "True"].
                    returnval = qcservice.List(null, queryParams[0] as string, null, queryParams[1] as Object[][]).Select(t => new Object[] { t.ChoiceLabel, t.ChoiceValue, t.Ordinal, t.Selected.ToString() }).ToArray();
                    break;
                }

                case "iapi.taskmappings_simple":
                {
                    TaskMappingService taskMappingService = new TaskMappingService(_token);
                    // Each mapping of the task named by the input becomes a seven-element array in
                    // this fixed order, which callers index by position.
                    returnval = taskMappingService.List(oInputData as string).Select(t => new Object[] { t.SID, t.KeyID, t.Text, t.Type, t.Ordinal, t.QuestionID, t.QuestionType}).ToArray();
                    break;
                }

                case "iapi.prefilldata":
                {
                    // The raw input goes to SetPrefillValues together with the instance, the task
                    // and its thread SID. A result that isn't object[][] becomes null.
                    returnval = SetPrefillValues(oInputData, irtTask.InstanceSID, irtTask, irtTask.ThreadSID) as object[][];
                    break;
                }

                case "iapi.prefilldesc":
                {
                    // Adds descriptions to the given prefill rows, using the current process.
                    returnval = SetPrefillDescriptions(oInputData as object[][], irtTask.BaseTask.ProcessID);
                    break;
                }

                case "iapi.processroles":
                {
                    // Lists the roles defined in the current task's process.
                    returnval = GetProcessRolesForTask(irtTask.BaseTask.ProcessID);
                    break;
                }

                case "iapi.memberinfo":
                {
                    // The raw input is passed on. Its shape is whatever GetMemberInfoFromSIDs
                    // accepts.
                    returnval = GetMemberInfoFromSIDs(oInputData);
                    break;
                }

                case "iapi.contactmultisearch":
                {
                    // Expects Object[][] search rows. Any other input reaches the helper as null.
                    returnval = GetMemberInfoFromSearchData(oInputData as Object[][]);
                    break;
                }

                case "iapi.questionsearchresults":
                {
                    // Expects an object[] holding two Object[][] arguments, at positions 0 and 1.
                    Object[] searchParams = oInputData as Object[];
                    returnval = GetQuestionSearchResults(searchParams[0] as Object[][], searchParams[1] as Object[][]);
                    break;
                }

                case "iapi.attachmentinfo":
                {
                    // Reads attachment info for the given string, scoped to the current base task.
                    returnval = GetAttachmentInfo(oInputData as string, irtTask.BaseTask.SID);
                    break;
                }

                case "iapi.multiinstanceattachmentinfo":
                {
                    // Expects an enumerable of strings, each of which may list several SIDs
                    // separated by commas. Any other input returns null.
                    IEnumerable<string> fileSIDArr = oInputData as IEnumerable<string>;
                    if (fileSIDArr == null)
                        break;

                    // Loop my file SIDs
                    List<string> fileSIDParams = new List<string>();
                    // Entries that are null or whitespace are skipped, and the rest are split on
                    // commas without trimming. For example, ["a,b", " ", "c"] gives [a, b, c],
                    // while "a,,b" gives [a, "", b].
                    foreach (string fileSIDArgument in fileSIDArr)
                    {
                        if (!String.IsNullOrWhiteSpace(fileSIDArgument))
                        {
                            string[] fileSIDs = fileSIDArgument.Split(',');
                            fileSIDParams.AddRange(fileSIDs);
                        }                        
                    }
                    string[] fileSIDS = fileSIDParams.ToArray();

                    returnval = GetMultiInstanceAttachmentInfo(fileSIDS, irtTask.InstanceSID);
                    break;
                }

                case "iapi.instanceattachmentinfo":
                {
                    // Reads attachment info for the given string, scoped to both the instance and
                    // the base task.
                    returnval = GetInstanceAttachmentInfo(oInputData as string, irtTask.InstanceSID, irtTask.BaseTask.SID);
                    break;
                }

                case "iapi.tempfileinfo":
                {
                    returnval = GetTempFileInfo(oInputData as string);
                    break;
                }

                case "iapi.contactsignature":
                {
                    // Passes the input string and the whole recipient task to the signature
                    // lookup.
                    returnval = GetContactSignatureInfo(oInputData as string, irtTask);
                    break;
                }

                case "iapi.currenttask":
                {
                    // Returns info about the current task. The next case passes true for the
                    // dictionary form.
                    returnval = GetCurrentTaskInfo(irtTask);
                    break;
                }
                case "iapi.currenttaskdict":
                {
                    returnval = GetCurrentTaskInfo(irtTask, true);
                    break;
                }

                case "iapi.lastaction":
                {
                    // Echoes the input back unchanged, with no lookup or storage.
                    returnval = oInputData;
                    break;
                }

                // UPDATE METHODS //
                case "iapi.storeruntimedata":
                {
                    // Expects an object[] of [target recipient-task SID, Object[][] rows]. The
                    // literal "USETHISIRT" stands for the current recipient task.
                    Object[] runtimeDataParams = oInputData as Object[];
                    String sIRTSID = runtimeDataParams[0] as string;
                    Object[][] arrITD = runtimeDataParams[1] as Object[][];

                    if ("USETHISIRT".Equals(sIRTSID))
                        sIRTSID = irtTask.SID;

                    // Unlike iapi.runtimedata, each row's TaskSID is left as mapped from the
                    // input.
                    List<InstanceTaskData> itdColl = MapInstanceTaskData(arrITD);

                    // Every row is forced onto the target recipient task, overriding any SID
                    // carried in the input, and onto its instance task, which ListByRecipient joins on.
                    itdColl.ForEach(delegate(InstanceTaskData itd)
                    {
                        itd.InstanceRecipTaskSID = sIRTSID;
                        itd.InstanceTaskSID = irtTask.InstanceTaskSID;
                    });

                    // An empty row set saves nothing, inserts no recipient task and returns null.
                    if (itdColl.Count > 0)
                    {
                        // If the target SID is not the current one, a completed copy of the
                        // current recipient task is inserted under that SID before the rows that
                        // point to it are saved.
                        if (sIRTSID != irtTask.SID)
                        {
                            InstanceRecipientTask.InstanceRecipientTaskService irtService = new InstanceRecipientTask.InstanceRecipientTaskService(_token);
                            InstanceRecipientTask relaunchTask = (InstanceRecipientTask)irtTask.Clone();
                            relaunchTask.SID = sIRTSID;
                            relaunchTask.TaskState = TaskState.Completed;
                            irtService.Insert(relaunchTask);
                        }
                    
                        InstanceTaskData.InstanceTaskDataService itdService = new InstanceTaskData.InstanceTaskDataService(_token);
                        returnval = itdService.Save(itdColl);
                    }
                    break;
                }

                case "iapi.runtimedata":
                {
                    // Only the exact string "GET" reads. Any other action type, including null,
                    // saves the input rows.
                    if (sActionType == "GET")
                    {
                        returnval = FormatInstanceTaskData(ProcessInstanceTaskDataLineItems(new InstanceTaskData.InstanceTaskDataService(this._token).ListByRecipient(irtTask.SID)));
                    }
                    else
                    {
                        if (oInputData != null)
                        {
                            // Each mapped row is tied to the current recipient task, instance task
                            // and base task, whatever SIDs it carried.
                            List<InstanceTaskData> itdColl = MapInstanceTaskData(oInputData as IEnumerable<Object[]>);

                            itdColl.ForEach(delegate(InstanceTaskData itd)
                            {
                                itd.InstanceRecipTaskSID = irtTask.SID;
                                itd.InstanceTaskSID = irtTask.InstanceTaskSID;
                                itd.TaskSID = irtTask.BaseTask.SID;
                            });

                            // If no rows were mapped, nothing is saved and the result is null.
                            if (itdColl.Count > 0)
                            {
                                InstanceTaskData.InstanceTaskDataService itdService = new InstanceTaskData.InstanceTaskDataService(_token);
                                returnval = itdService.Save(itdColl);
                            }
                        }
                    }
                    break;
                }

                case "iapi.runtimedatadict":
                {
                    returnval = FormatInstanceTaskData(ProcessInstanceTaskDataLineItems(new InstanceTaskData.InstanceTaskDataService(this._token).ListByRecipient(irtTask.SID)), true);
                    break;
                }

                case "iapi.deletepreviouslineitems":
                {
                    // Removes line-item rows through the data service, which receives the whole
                    // recipient task.
                    returnval = new InstanceTaskData.InstanceTaskDataService(this._token).DeleteIRTLineItems(irtTask);
                    break;
                }
                case "iapi.taskrecipients":
                {
                    // Lists the recipients of the current task.
                    returnval = GetTaskRecipients(irtTask);
                    break;
                }

                case "iapi.currentrecipientsid":
                {
                    // Looks up the current recipient SID for the task the input names, in this
                    // instance.
                    returnval = GetCurrentTaskRecipientSID(irtTask.InstanceSID, oInputData as string);
                    break;
                }

                case "iapi.instancexml":
                {
                    // Returns the instance as produced by GetInstanceXML.
                    returnval = GetInstanceXML(irtTask.InstanceSID);
                    break;
                }

                case "iapi.dynamicrecip":
                {
                    // Writes the dynamic-recipient config for the current base task and returns
                    // nothing.
                    UpdateDynamicRecipConfig(irtTask.BaseTask.SID, oInputData as Object[][]);
                    break;
                }

                case "iapi.dbquery":
                {
                    // true asks ExecuteDbQuery for a result set. iapi.dbnonquery below passes
                    // false.
                    returnval = ExecuteDbQuery(oInputData, true);
                    break;
                }

                case "iapi.dbnonquery":
                {
                    returnval = ExecuteDbQuery(oInputData, false);
                    break;
                }

                case "iapi.dbbulkoperation":
                {
                    // Expects a Dictionary<String, Object>. Any other input type arrives as null.
                    returnval = ExecuteBulkDbOperation(oInputData as Dictionary<String, Object>);
                    break;
                }

                case "iapi.tablecolumns":
                {
                    // The raw input is passed to GetTableColumns.
                    returnval = GetTableColumns(oInputData);
                    break;
                }

                case "iapi.instancesetting":
                {
                    // The input string names the instance setting that is read.
                    returnval = GetDataInstanceSetting(oInputData as string);
                    break;
                }

                case "iapi.userprofile":
                {
                    // Expects Object[][] rows describing the profile update.
                    returnval = UpdateUserProfile(oInputData as Object[][]);
                    break;
                }

                case "iapi.instanceclient":
                {
                    // Sets the instance's client from the input string.
                    returnval = UpdateProcessInstanceClient(oInputData as string, irtTask.InstanceSID);
                    break;
                }

                case "iapi.groupaddusers":
                {
                    // The raw input is passed to AddUsersToGroups.
                    returnval = AddUsersToGroups(oInputData);
                    break;
                }
                // All three keys set the current recipient task's state. They differ in what
                // happens next once the state is terminal, meaning neither Initialized nor
                // Started.
                case "iapi.taskstatus": //Deprecated. Please Use after code: "iapi.taskstatus_noeval_relaunch" or "iapi.taskstatus_noeval"
                case "iapi.taskstatus_noeval_relaunch":
                case "iapi.taskstatus_noeval":
                {
                    string irtStatus;
                    if(sIAPITaskObject.Equals("iapi.taskstatus_noeval_relaunch"))
                    {
                        // For the relaunch key the input is an object[] of [state name,
                        // persistent-task argument]. The other two keys take the input itself as
                        // the state.
                        irtStatus = (oInputData as object[])[0].ToString();
                    }
                    else
                    {
                        irtStatus = oInputData.ToString();
                    }
                    // Enum.Parse matches the name case-sensitively. For example, "Completed" gives
                    // TaskState.Completed, and an unknown name throws ArgumentException.
                    TaskState tsRecipState = (TaskState)Enum.Parse(typeof(TaskState), irtStatus);
                    InstanceRecipientTask.InstanceRecipientTaskService irtService = new InstanceRecipientTask.InstanceRecipientTaskService(_token);

                    //update
                    irtTask.TaskState = tsRecipState;
                    
                    //apply changes
                    if (tsRecipState != TaskState.Initialized && tsRecipState != TaskState.Started)
                    {
                        // Only terminal states get an EndDate, which is in UTC. Later lookups sort
                        // completed runs by this value.
                        irtTask.EndDate = DateTime.UtcNow;
                        irtService.SetState(irtTask);

                        // Only the bare legacy key re-evaluates the instance and returns that
                        // evaluation instead of the task.
                        if (sIAPITaskObject.Equals("iapi.taskstatus")) //Deprecated. Please Use after code: "iapi.taskstatus_noeval_relaunch" or "iapi.taskstatus_noeval"
                        {
                            Instance.InstanceService insService = new Instance.InstanceService(_token);

                            var currInst = insService.Select(irtTask.InstanceSID);

                            returnval = insService.Evaluate(currInst);
                        }
                        else
                        {
                            returnval = irtTask;
                            if (sIAPITaskObject.Equals("iapi.taskstatus_noeval_relaunch"))
                            {
                                InstanceTask.InstanceTaskService itService = new InstanceTask.InstanceTaskService(_token);
                                InstanceTask itTask = itService.Select(irtTask.InstanceTaskSID);
                                // The relaunch key also counts one more finished recipient on the
                                // instance task, copies the new state to it, and then resets the
                                // persistent task using element 1 of the input.
                                itTask.RecipientComplete += 1;
                                itTask.TaskState = irtTask.TaskState;
                                itService.Update(itTask);

                                Instance.InstanceService insService = new Instance.InstanceService(_token);
                                insService.ResetPersistentTaskForNewRecips((oInputData as object[])[1] as string, irtTask.InstanceSID);
                            }
                        }
                    }
                    else
                    {
                        // Initialized and Started are saved without an EndDate, and the task is
                        // returned. The relaunch handling above is skipped for them as well.
                        irtService.SetState(irtTask);
                        returnval = irtTask;
                    }

                    break;
                }
                case "iapi.taskstatus_delayeval":
                {
                    // The input must be a boxed int, because an unboxing cast to int fails for any
                    // other type.
                    int delayTime = (int) oInputData;
                    
                    //return the task
                    InstanceRecipientTask.InstanceRecipientTaskService irtService = new InstanceRecipientTask.InstanceRecipientTaskService(_token);
                    // The task is marked Started and persisted before any evaluation, and it is
                    // returned immediately.
                    irtTask.TaskState = TaskState.Started;
                    irtService.SetState(irtTask);

                    returnval = irtTask;

                    // A delay of 0 runs ThreadEvaluation synchronously on the calling thread.
                    if (delayTime == 0)
                    {
                        ThreadEvaluation(irtTask, delayTime);
                    }
                    else
                    {
                        //delay and eval
                        Thread newThr = new Thread(delegate()
                        {
                            ThreadEvaluation(irtTask, delayTime);
                        });

                        newThr.Start();
                    }
                    break;
                }

                case "iapi.requestmilestone":
                {
                    // The milestone is updated only for non-null input, but the task is returned
                    // either way.
                    if (oInputData != null)
                    {
                        Instance.InstanceService insService = new Instance.InstanceService(_token);
                        insService.UpdateMilestone(irtTask.InstanceSID, oInputData as string);
                    }

                    returnval = irtTask;

                    break;
                }

                case "iapi.attachment":
                {
                    if (oInputData == null)
                        break;

                    // Saves the input string as an attachment of the current base task.
                    returnval = SaveTaskAttachment(irtTask.BaseTask.SID, oInputData as string);

                    break;
                }

                case "iapi.data_attachment":
                {
                    if (oInputData == null)
                        break;

                    // The row carries only the value and the current recipient-task and
                    // instance-task SIDs. Nothing is returned.
                    InstanceTaskData itdVal = new InstanceTaskData {Value = oInputData.ToString(), InstanceRecipTaskSID = irtTask.SID, InstanceTaskSID = irtTask.InstanceTaskSID};

                    UpdateDataAttachment(itdVal, irtTask, irtTask.InstanceID);
                    break;
                }

                case "iapi.canceltasks":
                {
                    // The input must be a boxed bool. false does nothing, and null fails when
                    // unboxed.
                    if ((bool)oInputData == false)
                        break;

                    // Cancels outstanding tasks using the current recipient-task and instance-task
                    // SIDs.
                    CancelOutstandingTasks(irtTask.SID, irtTask.InstanceTaskSID);
                    break;
                }

                case "iapi.launchrequest":
                {
                    // The raw input is forwarded to LaunchRequest with false for its last
                    // argument.
                    returnval = LaunchRequest(irtTask, oInputData, false);

                    break;
                }

                case "iapi.dataobjectcolumns":
                {
                    // The input string names the data object type whose columns are read.
                    returnval = GetDataObjectTypeColumns(oInputData as string);
                    break;
                }

                case "iapi.dataobjectattributes":
                {
                    Object[] objectParams = oInputData as Object[];
                    // Expects an object[] of two strings followed by Object[][] rows, passed on
                    // positionally.
                    returnval = GetDataObjectAttributes(objectParams[0] as string, objectParams[1] as string, objectParams[2] as Object[][]);
                    break;
                }

                case "iapi.makedataobjectwithattributes":
                {
                    Object[] objectParams = oInputData as Object[];
                    // The same three-part input as iapi.dataobjectattributes, used here to create
                    // or edit the object.
                    returnval = MakeOrEditDataObject(objectParams[0] as string, objectParams[1] as string, objectParams[2] as Object[][]);
                    break;
                }
                case "iapi.setinstancedataobject":
                    {
                        // Links the data object named by the input string to the current instance.
                        returnval = SetInstanceDataObject(irtTask, oInputData as string);
                        break;
                    }
                case "iapi.evaluateinstance":
                {
                    // Null input skips evaluation. Otherwise the input's string form is evaluated.
                    if (oInputData != null)
                        returnval = EvaluateInstance(oInputData.ToString());

                    break;
                }

                case "iapi.defaultprovider":
                {
                    // Takes no input and returns the default provider.
                    returnval = GetDefaultProvider();
                    break;
                }

                case "iapi.sendemail":
                {
                    // The raw input holds the email parameters and is sent with the current task.
                    returnval = SendEmailFromParams(irtTask, oInputData); 
                    break;
                }

                case "iapi.cachetaskdata":
                {
                    // Expects a Hashtable. Nothing is returned.
                    UpdateCachedTaskConfigData(irtTask, oInputData as Hashtable);

                    break;
                }

                case "iapi.getlocalfilepath":
                {
                    Attachment.AttachmentService attSvc = new Attachment.AttachmentService(_token);
                    // Returns the local file path that the attachment service gives for the input
                    // string.
                    returnval = attSvc.GetLocalFilePath(oInputData as string);

                    break;
                }

                case "iapi.savefiletostorage":
                {
                    Attachment.AttachmentService attSvc = new Attachment.AttachmentService(_token);
                    // Returns the result of GetFileStream for the input string. This case does
                    // nothing else.
                    returnval = attSvc.GetFileStream(oInputData as string);

                    break;
                }

                case "iapi.nextsequence":
                {
                    // The input string names the sequence to advance.
                    returnval = GetNextSequence(oInputData as string);

                    break;
                }

                case "iapi.relaunchpersistenttask":
                {
                    Instance.InstanceService insService = new Instance.InstanceService(_token);
                    // Makes the same reset call as the relaunch branch of the task-status case,
                    // but takes the input string directly, leaves the task's state alone and
                    // returns the call's result.
                    returnval = insService.ResetPersistentTaskForNewRecips(oInputData as string, irtTask.InstanceSID);
                    
                    break;
                }
            }

            // Every case that used break reaches here. Only iapi.passprefilldata returns earlier.
            return returnval;
        }
    }
}
