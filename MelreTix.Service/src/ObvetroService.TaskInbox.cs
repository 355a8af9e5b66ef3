/*
 * Builds the service's task inbox replies: an HTML result page for email approvals, JSON or XML
 * descriptions of a task together with its discovery data, prefill values for a recipient task,
 * and paged task lists. Every operation builds its workflow services from the shared _userToken,
 * so each call runs under that token's identity. The discovery methods run the task's
 * script_restdiscover script through TaskEngine, attach the result rows under a label chosen by
 * task type, and serialize task and rows as one wrapped message. The prefill logic merges
 * explicitly listed defaults with either the recipient task's own data or completed source tasks
 * named in its PrefillTaskList attribute. The list endpoints add state or due-date filters to the
 * caller's filters, then count matching rows and fetch one page.
 */
using Obvetro.Workflow.AppService;
using static Obvetro.Workflow.AppService.Instance;
using Obvetro.ObjConversionService;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Net.Security;
using MelreTix.Service.Contracts;
using System.Net.Mail;
using System.Xml.Schema;
// HTML to PDF converter
using InstanceRecipientTask = Obvetro.Workflow.AppService.InstanceRecipientTask;
using FilterService = Obvetro.Workflow.AppService.FilterService;
using Task = Obvetro.Workflow.AppService.Task;
using InstanceTaskData = Obvetro.Workflow.AppService.InstanceTaskData;
using TaskAttribute = Obvetro.Workflow.AppService.TaskAttribute;
using TaskState = Obvetro.Workflow.AppService.TaskState;

namespace MelreTix.Service
{
    #region Web Hosted Service Code
    public partial class ObvetroService
    {
        //Web hosted code

        private Stream ReturnHTML(string sText, InstanceRecipientTask ireciptask, bool bShowCloseButton, string sConfirmMessage = "")
        {
            // Uses the instance's own LogoUrl when it is set; otherwise the instance ResourceURL
            // with "/logo_new.png" appended.
            var strLogo = string.IsNullOrEmpty(_userToken.GetDataInstance().LogoUrl) ? _userToken.GetDataInstance().ResourceURL + "/logo_new.png" : _userToken.GetDataInstance().LogoUrl;

            // The page carries two placeholders, #MESSAGE# and #BUTTON#, which are both filled in
            // by the Replace calls near the end of the method.
            string sHTML = "<HTML><HEAD><meta name='viewport' content='width=device-width, initial-scale=1, maximum-scale=1'></HEAD>" +
                "<BODY><IMG SRC='" + strLogo + "'/><CENTER><BR/>#MESSAGE#<BR/><BR/>#BUTTON#</CENTER></BODY><HTML>";
            string sButton = "<INPUT TYPE=BUTTON VALUE='Close' onclick='javascript:window.close();'/>";

            // The button text is blanked rather than removed from the template, so the #BUTTON#
            // placeholder is still replaced and never shows on the page.
            if (!bShowCloseButton)
            {
                sButton = "";
            }

            string sMessage = string.Empty;
            // The task name is HTML-encoded because it goes straight into the page markup. A null
            // task leaves the name empty, so the messages read "task ''".
            string sTaskName = ireciptask == null ? string.Empty : System.Net.WebUtility.HtmlEncode(ireciptask.TaskName);

            // sText is a status code. Any code not listed, including null, falls to the default
            // branch, which shows the same text as INVALIDINPUT.
            switch (sText)
            {
                case "SUCCESS":


                    // A non-empty confirmation message from the caller replaces the standard text
                    // and is inserted as given, without encoding.
                    if (!string.IsNullOrEmpty(sConfirmMessage))
                    { // use the confirmation message specified
                        sMessage = sConfirmMessage;
                    }
                    else
                    {
                        sMessage = "Your approval selection for task '" + sTaskName + "' has been recorded.";
                    }

                    break;
                case "ALREADYFINISHED":

                    sMessage = "The task '" + sTaskName + "' is no longer waiting for your input. ";
                    sMessage += "<BR/>Please visit the portal for more information.";

                    break;
                case "NOTALLOWED":
                    sMessage = "The task '" + sTaskName + "' is not accepting email approvals. ";
                    sMessage += "<BR/>Please visit the portal for more information and/or to make your selection.";

                    break;
                case "NOTCOMPLETED":
                    sMessage = "There was an error recording your approval selection for task '" + sTaskName + "'.  ";
                    sMessage += "<BR/>Please visit the portal for more information and/or to make your selection.";
                    break;
                case "INVALIDINPUT":
                    sMessage = "Invalid entry.  No data has been recorded. ";
                    sMessage += "<BR/>Please visit the portal for more information and/or to make your selection.";
                    break;
                default:
                    sMessage = "Invalid entry.  No data has been recorded. ";
                    sMessage += "<BR/>Please visit the portal for more information and/or to make your selection.";
                    break;
            }

            // The message is substituted before the button, so a message that itself contains
            // "#BUTTON#" would also be replaced by the button markup.
            sHTML = sHTML.Replace("#MESSAGE#", sMessage).Replace("#BUTTON#", sButton);

            // Encoding.Default is the platform's default code page. The MemoryStream is built from
            // the byte array and starts at position 0, so the caller can read it from the
            // beginning.
            return new MemoryStream(Encoding.Default.GetBytes(sHTML));
        }

        #region Designer Tools
        /// <summary>
        /// Picks the task to describe, in order of precedence: a process task when task_sid or
        /// process_sid is given, and an existing recipient task only when both of those are null.
        /// </summary>
        public Stream DiscoverTaskConfiguration(string process_sid, string task_sid, string ireciptask_sid, string contentType)
        {
            InstanceService iserv = new InstanceService(_userToken);

            InstanceRecipientTask itask = null;
            
            if (task_sid != null || process_sid != null)
            {
                // A null task_sid, or the word "first" in any letter case, means the first task of
                // the process, found through InspectFirstTask.
                if (task_sid == null || task_sid.Equals("first", StringComparison.OrdinalIgnoreCase))
                {

                    itask = iserv.InspectFirstTask(process_sid);
                }
                else
                {
                    //get the process task
                    Task btask = new Task.TaskService(_userToken).Select(task_sid).FirstOrDefault();
                    //then instantiate a temporary object
                    itask = new InstanceRecipientTask();
                    // The process task is wrapped in a new recipient task so the engine gets the
                    // same type in every branch. Nothing in this method saves that wrapper.
                    itask.BaseTask = btask;
                }
            }
            else if (ireciptask_sid != null)
            {
                itask = new InstanceRecipientTask.InstanceRecipientTaskService(_userToken).Select(ireciptask_sid);
            }

            // A single parameter row holds the script name "script_restdiscover" with a null
            // value. The engine runs it with TaskAction.Execute.
            object[][] scriptParams = new object[1][];
            scriptParams[0] = new object[] { "script_restdiscover", null };

            // The engine result is cast with "as", so a result that is not a sequence of object
            // arrays gives null rows.
            IEnumerable<object[]> rows = new TaskEngine(_userToken).ExecTaskInEngine(itask, scriptParams, TaskAction.Execute) as IEnumerable<object[]>;
            StreamMessageConverter converter = new StreamMessageConverter();

            // Only the exact, case-sensitive value "xml" selects text/xml. Any other value,
            // including "XML", gives application/json.
            OperationContext.Current.OutgoingMessageProperties["iapi_ctype"] = (contentType.Equals("xml") ? "text/xml" : "application/json");
            // The Raw body format makes the returned stream the response body as it is, with no
            // further formatting.
            OperationContext.Current.OutgoingMessageProperties["WebBodyFormatMessageProperty"] = new WebBodyFormatMessageProperty(WebContentFormat.Raw);

            /*
             * we want to convert the incoming task object into a dictionary that can be 
             * serialized to a json / xml stream
             * then we want to run the enumerable SQL record set results into an object that can be 
             * serialized to a json array/object / xml array/object
             * then put that result into the dictionary and finally serialize that
             */
            string sTaskType = itask.BaseTask.TaskTypeName;
            // The label for the rows depends on the task type, compared without regard to case.
            // For example, TaskTypeName "Approval" gives "approvaloptions", and an unknown type
            // keeps "items".
            string sDataLabel = "items";
            if (sTaskType.Equals("form", StringComparison.OrdinalIgnoreCase))
            {
                sDataLabel = "questions";
            }
            else if (sTaskType.Equals("approval", StringComparison.OrdinalIgnoreCase))
            {
                sDataLabel = "approvaloptions";
            }
            else if (sTaskType.Equals("milestone", StringComparison.OrdinalIgnoreCase))
            {
                sDataLabel = "milestoneoptions";
            }

            // The rows go through MessageConvertFormat.None here. GetRecipientTaskDetail uses List
            // instead when the engine returns a DataItemsContainer.
            object objRecords = converter.ConvertEnumerableToSerializable(rows, MessageConvertFormat.None, contentType, sDataLabel);

            // The task is turned into a dictionary, with BaseTask.Name and BaseTask.TaskTypeName
            // passed as the property paths. Dictionary.Add on the next line throws if that
            // dictionary already holds a "Data" key.
            Dictionary<string, object> result = new CollectionConverter().ConvertObjectToDictionary(itask, new string[] { "BaseTask.Name", "BaseTask.TaskTypeName" });
            result.Add("Data", objRecords);

            // The dictionary is serialized as a wrapped message under the root name "task".
            var ret =  converter.ConvertEnumerableToMessage(result, MessageConvertFormat.Wrapped, contentType, "task");
            return ret;
        }

        /// <summary>
        /// Both prefill wrappers call the same engine method. This one fills the copied-parent
        /// argument and passes null for the client.
        /// </summary>
        public PrefillValue[] GetTaskPrefillValuesFromCopiedParent(string processtask_sid, string ireciptask_sid, string copiedparent_sid)
        {
            return new TaskEngine(_userToken).GetTaskPrefillValuesByPriority(processtask_sid, ireciptask_sid, copiedparent_sid, null);
        }

        /// <summary>
        /// Fills the client argument and passes null for the copied parent.
        /// </summary>
        public PrefillValue[] GetTaskPrefillValuesByPriority(string processtask_sid, string ireciptask_sid, string client_sid)
        {
            return new TaskEngine(_userToken).GetTaskPrefillValuesByPriority(processtask_sid, ireciptask_sid, null, client_sid);
        }

        /// <summary>
        /// Starts from the explicitly listed prefills, then lets either the recipient's saved data
        /// or the configured source tasks take precedence over them.
        /// </summary>
        public TaskPrefill[] GetTaskPrefillValues(TaskPrefill[] taskprefills, string instance_sid, string ireciptask_sid, string client_sid)
        {
            InstanceRecipientTask.InstanceRecipientTaskService iirserv = new InstanceRecipientTask.InstanceRecipientTaskService(_userToken);
            InstanceRecipientTask iirtask = iirserv.Select(ireciptask_sid);
            InstanceTaskData.InstanceTaskDataService idserv = new InstanceTaskData.InstanceTaskDataService(_userToken);
            TaskEngine te = new TaskEngine(_userToken);

            // The defaults are computed first. MergeTaskPrefillArrays keeps its first array whole,
            // so these values survive only for fields that no later source supplies.
            TaskPrefill[] defaultPrefills = te.GetSpecificallyListedPrefills(taskprefills, instance_sid, ireciptask_sid, client_sid);

            InstanceTaskDataList idlist = idserv.ListByRecipient(iirtask.SID);

            // Once the recipient task has data of its own, that data wins, and the PrefillTaskList
            // attribute is never read.
            if (idlist != null && idlist.Count > 0)
            {
                // pull from instance data - there's no serial requirement right now
                return this.MergeTaskPrefillArrays(te.GeneratePefillsFromInstanceData(idlist).ToArray(), defaultPrefills);
            }
            else
            {
                // print from nearest referenced source step, starting with the first serial calc dependency
                // or, if there isn't one, then a parallel calc dependency
                // or, if there isn't one, then default work order data
                TaskAttributeService taServ = new TaskAttributeService(_userToken);
                TaskAttributeList tatList = taServ.List(iirtask.TaskSID);
                if (tatList == null || tatList.Count < 1)
                {
                    // no prefills found on the task
                    return defaultPrefills; // not supported unless we want to handle it for each task type
                }

                // Only the first attribute whose KeyID matches "PrefillTaskList", ignoring case,
                // is used.
                TaskAttribute prefillsList = tatList.Where(ta => ta.KeyID.Equals("PrefillTaskList", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                if (prefillsList == null || string.IsNullOrEmpty(prefillsList.Value))
                {
                    // no serial prefills, can't do anything to search for a parallel task or look at the deafults
                    return defaultPrefills;
                }

                // Loads every data record of the instance once. Each source task's records are
                // picked out of this list in the loop below.
                InstanceTaskDataList dataList = new Obvetro.Workflow.AppService.InstanceTaskData.InstanceTaskDataService(_userToken).List(instance_sid);
                // The attribute value is a list of task SIDs separated by semicolons. Empty
                // entries, such as the one a trailing ";" leaves, are skipped inside the loop.
                string[] sIds = prefillsList.Value.Split(';');
                // Walks the list backwards, and each merge puts the newer source first, so the
                // earliest-listed source wins. For example, "A;B" merges B over the defaults and
                // then A over that result, so a field in both takes A's value.
                for (int i = sIds.Length - 1; i >= 0; i--)
                {
                    if (!string.IsNullOrEmpty(sIds[i]))
                    {
                        // find the instance task data records attached to the task sid 
                        string sTaskSID = sIds[i];
                        // Only completed records of this source task count. They are ordered by
                        // newest InstanceTaskID, then by newest InstanceRecipTaskID.
                        var srcDatas = dataList.Where(id => id.TaskState == TaskState.Completed && id.TaskSID.Equals(sTaskSID, StringComparison.OrdinalIgnoreCase)).OrderByDescending(id => id.InstanceTaskID).ThenByDescending(id => id.InstanceRecipTaskID);

                        if (srcDatas.Count() > 0)
                        {
                            // Keeps only the records of the single most recent recipient task, so
                            // values from different recipients never mix. For example, recipient
                            // IDs 7, 7, 5 in that order leave the two records with ID 7.
                            int matchRecipTaskID = srcDatas.First().InstanceRecipTaskID;
                            var matchDatas = srcDatas.Where(id => id.InstanceRecipTaskID.Equals(matchRecipTaskID));

                            defaultPrefills = this.MergeTaskPrefillArrays(te.GeneratePefillsFromInstanceData(matchDatas).ToArray(), defaultPrefills);
                        }
                    }
                } // end iteration over ordered source task sids

                return defaultPrefills;
            } // end else (no prefill source found
        }

        /// <summary>
        /// Keeps every item of arFirst and appends an item of arSecond only when its ParameterName
        /// is not yet present. For example, {a, b} merged with {b, c} gives {a, b from arFirst, c}.
        /// A null or empty arSecond returns arFirst unchanged, and a null arFirst returns null.
        /// </summary>
        private TaskPrefill[] MergeTaskPrefillArrays(TaskPrefill[] arFirst, TaskPrefill[] arSecond)
        {
            if (arSecond == null || arSecond.Length < 1 || arFirst == null)
                return arFirst;

            // very simple approach for now - only copy over unique field ids
            List<TaskPrefill> mergedArray = new List<TaskPrefill>();
            mergedArray.AddRange(arFirst);

            for (int i = 0; i < arSecond.Count(); i++)
            {
                string sField = arSecond[i].ParameterName;

                // ParameterName is compared with ==, which is ordinal and case-sensitive, so
                // "Name" and "name" count as two fields. A repeated name inside arSecond is added
                // only once.
                if (!mergedArray.Exists(tp => tp.ParameterName == sField))
                {
                    mergedArray.Add(arSecond[i]);
                }
            } // end iteration over second array

            return mergedArray.ToArray();
        }

        /// <summary>
        /// Describes an existing recipient task in the same way as DiscoverTaskConfiguration, but
        /// also copies its created date, start date and state.
        /// </summary>
        public Stream GetRecipientTaskDetail(string ireciptask_sid, string contentType)
        {
            InstanceService iserv = new InstanceService(_userToken);

            InstanceRecipientTask itask = null;

            itask = new InstanceRecipientTask.InstanceRecipientTaskService(_userToken).Select(ireciptask_sid);
            object[][] scriptParams = new object[1][];
            scriptParams[0] = new object[] { "script_restdiscover", null };

            object discovered = new TaskEngine(_userToken).ExecTaskInEngine(itask, scriptParams, TaskAction.Execute);
            // A grid's discovery (Custom Grid) is a DataItemsContainer: its Items, a header row then the rows.
            IEnumerable<object[]> results = discovered is DataItemsContainer ? ((DataItemsContainer)discovered).Items : discovered as IEnumerable<object[]>;

            StreamMessageConverter converter = new StreamMessageConverter();

            OperationContext.Current.OutgoingMessageProperties["iapi_ctype"] = (contentType.Equals("xml") ? "text/xml" : "application/json");
            OperationContext.Current.OutgoingMessageProperties["WebBodyFormatMessageProperty"] = new WebBodyFormatMessageProperty(WebContentFormat.Raw);

            /*
             * we want to convert the incoming task object into a dictionary that can be 
             * serialized to a json / xml stream
             * then we want to run the enumerable SQL record set results into an object that can be 
             * serialized to a json array/object / xml array/object
             * then put that result into the dictionary and finally serialize that
             */
            string sTaskType = itask.BaseTask.TaskTypeName;
            string sDataLabel = "items";
            if (sTaskType.Equals("form", StringComparison.OrdinalIgnoreCase))
            {
                sDataLabel = "questions";
            }
            else if (sTaskType.Equals("approval", StringComparison.OrdinalIgnoreCase))
            {
                sDataLabel = "approvaloptions";
            }
            else if (sTaskType.Equals("milestone", StringComparison.OrdinalIgnoreCase))
            {
                sDataLabel = "milestoneoptions";
            }

            // The format follows the shape of the engine result: List for a container, None for
            // plain rows.
            object objRecords = converter.ConvertEnumerableToSerializable(results, discovered is DataItemsContainer ? MessageConvertFormat.List : MessageConvertFormat.None, contentType, sDataLabel);

            // Adds CreatedDate, StartDate and TaskState to the two BaseTask paths used by
            // DiscoverTaskConfiguration.
            Dictionary<string, object> result = new CollectionConverter().ConvertObjectToDictionary(itask, new string[] { "CreatedDate", "StartDate", "TaskState", "BaseTask.Name", "BaseTask.TaskTypeName" });
            result.Add("Data", objRecords);

            return converter.ConvertEnumerableToMessage(result, MessageConvertFormat.Wrapped, contentType, "task");
        }

        #endregion Designer Tools

        #region Serialization Helpers
        private string Serialize(Object o)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                XmlWriterSettings settings = new XmlWriterSettings();
                // Turns off the writer's character checks, so values holding characters outside
                // the XML range do not make the writer throw.
                settings.CheckCharacters = false;
                XmlWriter writer = XmlWriter.Create(sb, settings);
                XmlSerializer serializer = new XmlSerializer(o.GetType());
                serializer.Serialize(writer, o);
                // Flush pushes any buffered output into the StringBuilder before its text is read.
                writer.Flush();
                writer.Close();
                return sb.ToString();
            }
            catch (Exception e)
            {
                // better exception serialization
                string sExcInfo = e.Message + " ";

                if (e.InnerException != null)
                {
                    sExcInfo += e.InnerException.Message + " ";

                    if (e.InnerException.GetType() != null)
                    {
                        sExcInfo += " type is: " + e.InnerException.GetType().FullName + " ";
                    }
                }
                else
                {
                    sExcInfo += " no inner exception.";
                }

                throw new Exception(sExcInfo, e);
            }
        }

        private object Deserialize(string xml, Type type, Type overrideType)
        {
            object ret = null;

            // Reads the given string as a whole document. No resolver is set, so external
            // resources the XML points to are not fetched.
            XmlTextReader reader = new XmlTextReader(xml, XmlNodeType.Document, null);
            reader.XmlResolver = null;

            XmlAttributes attrs = new XmlAttributes();
            // Xmlns is turned off on both the target type and overrideType through the same
            // attribute set.
            attrs.Xmlns = false;
            XmlAttributeOverrides overrides = new XmlAttributeOverrides();

            // we have to add every type that we find in the load to the serializer for it to recognize these types when it opens and deserializes them - this way if you have a List<something> in any object type then you don't have to find the type and add it manually
            overrides.Add(type, attrs);
            overrides.Add(overrideType, attrs);

            XmlSerializer serializer = new XmlSerializer(type, overrides);
            // CanDeserialize checks whether the reader sits on a root element this serializer
            // accepts. When it does not, the method returns null instead of throwing.
            if (serializer.CanDeserialize(reader))
            {
                ret = serializer.Deserialize(reader);
            }

            return ret;
        }
        #endregion Serialization Helpers

        #region Service Requests: Tasks
        /// <summary>
        /// Counts all matching rows first, then fetches one page with the same filters. The page
        /// index is start divided by count in integer arithmetic. For example, start 50 with count
        /// 25 gives page 2, and start 30 gives page 1.
        /// </summary>
        private Contracts.InstanceRecipientTask.List UserTasksFiltered(string start, string count, string sort, string dir, List<Filter> filterList)
        {
            // Checks sort and dir before they are joined into the order-by text below.
            BaseService.VerifySQLParams(sort, dir);

            InstanceRecipientTask.InstanceRecipientTaskService iserv = new InstanceRecipientTask.InstanceRecipientTaskService(_userToken);

            int row_total = 0;

            row_total = iserv.UserListFilterCount(filterList);

            int CurrentPage = System.Convert.ToInt32(int.Parse(start) / int.Parse(count));

            // Gives text such as "DueDate DESC". An empty sort gives an empty order-by, and dir is
            // then ignored.
            string orderby = string.IsNullOrEmpty(sort) ? string.Empty : (sort + " " + dir);


            // Each workflow task is converted to its contract form through Converter.Import before
            // it is returned.
            List<MelreTix.Service.Contracts.InstanceRecipientTask> irlist = new List<Contracts.InstanceRecipientTask>(iserv.UserList(CurrentPage, int.Parse(count), null, orderby, filterList).Select(irtask => Contracts.InstanceRecipientTask.Converter.Import(irtask)));
            return new Contracts.InstanceRecipientTask.List() { TotalItemCnt = row_total, Items = irlist };

        }

        /// <summary>
        /// Does the same as UserTasksFiltered, but runs the count and the page through GlobalList.
        /// </summary>
        private Contracts.InstanceRecipientTask.List AllTasksFiltered(string start, string count, string sort, string dir, List<Filter> filterList)
        {

            BaseService.VerifySQLParams(sort, dir);

            InstanceRecipientTask.InstanceRecipientTaskService iserv = new InstanceRecipientTask.InstanceRecipientTaskService(_userToken);

            int row_total = 0;
            // The count works on a copy of the filter list and the page query on the original, so
            // the two calls never share one list object.
            List<Filter> cpyFilterList = filterList == null ? null : new List<Filter>(filterList.ToArray());

            row_total = iserv.GlobalListFilterCount(cpyFilterList);

            int CurrentPage = System.Convert.ToInt32(int.Parse(start) / int.Parse(count));

            string orderby = string.IsNullOrEmpty(sort) ? string.Empty : (sort + " " + dir);


            List<MelreTix.Service.Contracts.InstanceRecipientTask> irlist = new List<Contracts.InstanceRecipientTask>(iserv.GlobalList(CurrentPage, int.Parse(count), orderby, filterList).Select(irtask => Contracts.InstanceRecipientTask.Converter.Import(irtask)));

            return new Contracts.InstanceRecipientTask.List() { TotalItemCnt = row_total, Items = irlist };

        }
        #endregion

        #region External Service Calls

        /// <summary>
        /// Lists tasks through the global list, where UserTasks uses the per-user list.
        /// </summary>
        public Contracts.InstanceRecipientTask.List AllTasks(string start, string count, string sort, string dir, string filters)
        {
            // An empty or missing filter string is an empty filter list.
            return AllTasksFiltered(start, count, sort, dir, FilterService.Deserialize(filters) ?? new List<Filter>());
        }

        public Contracts.InstanceRecipientTask.List UserTasks(string start, string count, string sort, string dir, string filters)
        {
            return UserTasksFiltered(start, count, sort, dir, FilterService.Deserialize(filters) ?? new List<Filter>());
        }

        /// <summary>
        /// Appends a state filter to the caller's filters. Its value "Initialized|Started" lists
        /// the states separated by a pipe, for use with the "in" comparison.
        /// </summary>
        public Contracts.InstanceRecipientTask.List UserOpenTasks(string start, string count, string sort, string dir, string filters)
        {
            //filter only tasks that are initialized or started
            List<Filter> filterList = FilterService.Deserialize(filters);

            if (filterList == null)
            {
                filterList = new List<Filter>();
            }

            Filter stateFilter = new Filter();
            stateFilter.Field = "TaskStateF";
            stateFilter.Data = new FilterData();
            stateFilter.Data.Value = "Initialized|Started";
            stateFilter.Data.Comparison = "in";
            filterList.Add(stateFilter);

            return UserTasksFiltered(start, count, sort, dir, filterList);
        }

        /// <summary>
        /// Unlike the open-task filter, this state filter sets Type to "string" and uses an "eq"
        /// comparison against the single value "Completed".
        /// </summary>
        public Contracts.InstanceRecipientTask.List UserCompletedTasks(string start, string count, string sort, string dir, string filters)
        {
            //filter only tasks that are completed
            List<Filter> filterList = FilterService.Deserialize(filters);

            if (filterList == null)
            {
                filterList = new List<Filter>();
            }

            Filter stateFilter = new Filter();
            stateFilter.Field = "TaskStateF";
            stateFilter.Data = new FilterData()
            {
                Type = "string",
                Value = "Completed",
                Comparison = "eq"
            };
            filterList.Add(stateFilter);

            return UserTasksFiltered(start, count, sort, dir, filterList);
        }

        /// <summary>
        /// Adds a due-date filter and an open-state filter, then repeats the paging steps of
        /// UserTasksFiltered inline.
        /// </summary>
        public Contracts.InstanceRecipientTask.List UserDueTasks(string start, string count, string sort, string dir, string filters)
        {
            BaseService.VerifySQLParams(sort, dir);

            //filter on tasks with a due date greater than now (not yet due)

            List<Filter> filterList = FilterService.Deserialize(filters);

            if (filterList == null)
            {
                filterList = new List<Filter>();
            }

            Filter stateFilter = new Filter();
            stateFilter.Field = "DueDate";
            stateFilter.Data = new FilterData();
            stateFilter.Data.Type = "date";
            // The current UTC time is turned into text with DateTime.ToString(), so its format
            // follows the current culture. Only due dates later than now match.
            stateFilter.Data.Value = DateTime.UtcNow.ToString();
            stateFilter.Data.Comparison = "gt";
            filterList.Add(stateFilter);

            Filter taskFilter = new Filter();
            taskFilter.Field = "TaskStateF";
            taskFilter.Data = new FilterData()
            {
                Type = "string",
                Value = "Initialized|Started",
                Comparison = "in"
            };
            filterList.Add(taskFilter);

            InstanceRecipientTask.InstanceRecipientTaskService iserv = new InstanceRecipientTask.InstanceRecipientTaskService(_userToken);

            int row_total = 0;

            row_total = iserv.UserListFilterCount(filterList);

            // Uses the same paging as UserTasksFiltered: page index start / count in integer
            // arithmetic.
            int CurrentPage = System.Convert.ToInt32(int.Parse(start) / int.Parse(count));

            string orderby = string.IsNullOrEmpty(sort) ? string.Empty : (sort + " " + dir);


            List<MelreTix.Service.Contracts.InstanceRecipientTask> irlist = new List<Contracts.InstanceRecipientTask>(iserv.UserList(CurrentPage, int.Parse(count), null, orderby, filterList).Select(irtask => Contracts.InstanceRecipientTask.Converter.Import(irtask)));
            return new Contracts.InstanceRecipientTask.List() { TotalItemCnt = row_total, Items = irlist };
        }

        /// <summary>
        /// Mirrors UserDueTasks but compares with "lt", so only open tasks whose due date is
        /// already before now match.
        /// </summary>
        public Contracts.InstanceRecipientTask.List UserPastDueTasks(string start, string count, string sort, string dir, string filters)
        {
            BaseService.VerifySQLParams(sort, dir);

            //filter on tasks with a due date less than now (past due)

            List<Filter> filterList = FilterService.Deserialize(filters);

            if (filterList == null)
            {
                filterList = new List<Filter>();
            }

            Filter stateFilter = new Filter();
            stateFilter.Field = "DueDate";
            stateFilter.Data = new FilterData();
            stateFilter.Data.Type = "date";
            stateFilter.Data.Value = DateTime.UtcNow.ToString();
            stateFilter.Data.Comparison = "lt";
            filterList.Add(stateFilter);

            Filter taskFilter = new Filter();
            taskFilter.Field = "TaskStateF";
            taskFilter.Data = new FilterData()
            {
                Type = "string",
                Value = "Initialized|Started",
                Comparison = "in"
            };
            filterList.Add(taskFilter);

            InstanceRecipientTask.InstanceRecipientTaskService iserv = new InstanceRecipientTask.InstanceRecipientTaskService(_userToken);

            int row_total = 0;

            row_total = iserv.UserListFilterCount(filterList);

            int CurrentPage = System.Convert.ToInt32(int.Parse(start) / int.Parse(count));

            string orderby = string.IsNullOrEmpty(sort) ? string.Empty : (sort + " " + dir);


            List<MelreTix.Service.Contracts.InstanceRecipientTask> irlist = new List<Contracts.InstanceRecipientTask>(iserv.UserList(CurrentPage, int.Parse(count), null, orderby, filterList).Select(irtask => Contracts.InstanceRecipientTask.Converter.Import(irtask)));
            return new Contracts.InstanceRecipientTask.List() { TotalItemCnt = row_total, Items = irlist };
        }

        /// <summary>
        /// Limits the list to open tasks whose BaseTask.Priority is set.
        /// </summary>
        public Contracts.InstanceRecipientTask.List UserPriorityTasks(string start, string count, string sort, string dir, string filters)
        {
            List<Filter> filterList = FilterService.Deserialize(filters);

            if (filterList == null)
            {
                filterList = new List<Filter>();
            }

            Filter stateFilter = new Filter();
            stateFilter.Field = "TaskStateF";
            stateFilter.Data = new FilterData();
            stateFilter.Data.Value = "Initialized|Started";
            stateFilter.Data.Comparison = "in";
            filterList.Add(stateFilter);

            Filter priorityFilter = new Filter();
            priorityFilter.Field = "BaseTask.Priority";
            priorityFilter.Data = new FilterData();
            // The "not null" comparison needs no value, so Data.Value stays unset.
            priorityFilter.Data.Comparison = "not null";
            filterList.Add(priorityFilter);

            return UserTasksFiltered(start, count, sort, dir, filterList);
        }
        #endregion
    }
    #endregion Web Hosted service code

}
