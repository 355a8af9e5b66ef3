using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using System.IO;
using System.Configuration;
using System.Web;

using Obvetro.ObjConversionService;
using Obvetro.Workflow.AppService;
using static Obvetro.Workflow.AppService.Instance;
using System.Xml.XPath;

namespace MelreTix.Service
{
    public partial class ObvetroService 
    {
        #region Service Helper Methods
        private Hashtable TransformRequestForTask(string instance_sid, string itask_sid, string resource_url, 
            bool bForPDFExport, string tasks_to_show)
        {
            Hashtable htResult = new Hashtable();
            InstanceService instanceService = new InstanceService(_userToken);

            int id;
            Obvetro.Workflow.AppService.Instance instance;
            if( int.TryParse( instance_sid, out id ))
            {
                instance = instanceService.SelectDetailByID( id );
            }
            else
            {
                instance = instanceService.SelectDetail( instance_sid, false, true );
            }

            if( !CanViewInstance( instance ))
            {
                throw new Exception( "You do not have permission to view this request." );
            }
            
            if( tasks_to_show == "all" )
            {
                foreach( var task in instance.InstanceTasks )
                {
                    task.BaseTask.ExcludeHistory = false;
                    task.BaseTask.PersistentTask = false;
                }
            }
            
            // Style template
            var st = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "styletemplates/" + _userToken.DataID);
            var sttname = instance.Process.StyleTemplate;
            if (!string.IsNullOrEmpty(itask_sid))
            {
                var task = instance.InstanceTasks.Where( it => it.RecipientTasks.Exists( irt => irt.SID.Equals(itask_sid))).FirstOrDefault();

                if ( task != null )
                {
                    sttname = task.BaseTask.StyleTemplate;
                    if( sttname.IndexOf( "_threadonly", StringComparison.InvariantCultureIgnoreCase ) != -1)
                    {
                        // We only want to include tasks that are a part of the thread
                        // that the itask_sid is in
                        var recipTask = instance.InstanceTasks.SelectMany( it => it.RecipientTasks).Where( 
                            irt => irt.SID.Equals(itask_sid)).FirstOrDefault();

                        if( recipTask != null )
                        {
                            instance.InstanceTasks.RemoveAll( it => 
                                string.IsNullOrEmpty( it.ThreadSID ) || !it.ThreadSID.Equals(recipTask.ThreadSID ));
                        }
                    }
                }

            }
            var xsltPath = Path.Combine(st, sttname);

            // Convert to an XML document so that we can pass it to the stylesheet
            var xmlDoc = new XmlDocument();
            string serializedContract = Serialize(Contracts.Instance.Converter.Import(instance));

            // Fix for the escape character issue
            // unicode characters were getting converted to &#xB; or \u000B which aren't considered valid xml characters
            serializedContract = serializedContract.Replace( "&#xB;", "").Replace("\u000B","");

            // \u001b is an invalid character and when passed to HttpResponse.Write throws an exception.
            serializedContract = serializedContract.Replace( "&#x1B;", " " );

            // Fix for IRN-5012. The errorMessage property is null (hence [NullValueHandling.Ignore] attribute was created ) , but the XmlDoc contains data that was converted to xml but the same property
            // does not exist in the Instance contract (Legacy HF3_Sprint40 development)
            serializedContract = serializedContract.Replace("errorMessage", "ErrorMessage");
            xmlDoc.LoadXml( serializedContract );
            
            var xslt = new XslCompiledTransform();

            // Make sure the stylesheet exists, else default to use the one in the base styletemplates dir.
            if (!File.Exists(xsltPath))
            {
                xsltPath = Path.Combine(st.Substring(0, st.LastIndexOf(_userToken.DataID)), sttname);
            }
            if (!File.Exists(xsltPath))
            {
                xsltPath = Path.Combine(st.Substring(0, st.LastIndexOf(_userToken.DataID)), "default.xsl");
            }
            if (!File.Exists(xsltPath))
            {
                xsltPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "styletemplates/" + sttname);
            }
            if (!File.Exists(xsltPath))
            {
                xsltPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "styletemplates/default.xsl");
            }


            // For PDF Export, change sttname to end with "_export". This will allow us to have style templates specifically designed
            // for VDL to PDF Export if a particular process requires it. 
            if (bForPDFExport)
            {
                xsltPath = xsltPath.Replace(".xsl", "_export.xsl");
                if (!File.Exists(xsltPath))
                {
                    xsltPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "styletemplates/forms_on_top_export.xsl");
                }
            }

            // Load the stylesheet
            xslt.Load(xsltPath);

            // Employ the Application_Path element so that the stylesheet has a datapoint to the root of the app.
            var appPath = xmlDoc.CreateElement("Application_Path");
            if( !string.IsNullOrEmpty(resource_url))    // passed in 
            {
                appPath.InnerText = resource_url;
            }
            else if( !String.IsNullOrEmpty( _userToken.GetDataInstance().ResourceURL))  // On the instance
            {
                appPath.InnerText = _userToken.GetDataInstance().ResourceURL;
            }
            else   //  in web.config
            {
                appPath.InnerText = ConfigurationManager.AppSettings["resource_url"] ?? "";
                
            }
            xmlDoc.DocumentElement.AppendChild(appPath);

            // Transform the XML by using the XSLT
            MemoryStream ms = new MemoryStream();

            // Create the extension function object list
            XsltArgumentList argsList = new XsltArgumentList();
            
            FormatFunctions funcs = new FormatFunctions(_userToken);
            argsList.AddExtensionObject("urn:obvetro-format", funcs);

            xslt.Transform(xmlDoc, argsList, ms);
            ms.Position = 0;
            var strResult = new StreamReader(ms).ReadToEnd();
            htResult.Add("Html", strResult);
            htResult.Add("CanLaunchChild",instance.Process.CanLaunchChild);

            htResult.Add("CanCancelRequest", instance.Process.CanCancelRequest
                && instance.State != InstanceState.Completed 
                && (instance.Requester.SID == _userToken.UserID 
                || instance.Client.SID == _userToken.UserID ));

            htResult.Add("CanCopyRequest", instance.Process.CanCopyRequest
                && instance.Requester.SID == _userToken.UserID
                && instanceService.IsFirstTaskAForm( instance.ProcessSID ));

            return htResult;
        }
        #endregion 

        public object[][] GetRequestHtmlMeta(string instance_sid)
        {
            Obvetro.Workflow.AppService.Instance instance = null;

            try
            {
                Hashtable htResult = new Hashtable();
                InstanceService instanceService = new InstanceService(_userToken);

                int id;
                if (int.TryParse(instance_sid, out id))
                {
                    instance = instanceService.SelectByRequestID(id);
                }
                else
                {
                    instance = instanceService.Select(instance_sid);
                }

                if (!CanViewInstance(instance))
                {
                    throw new Exception("You do not have permission to view this request.");
                }

                // Add Style Template name
                string strStyleTemplate = instance.Process.StyleTemplate;

                htResult.Add("StyleTemplate", strStyleTemplate);
                htResult.Add("CanLaunchChild", instance.Process.CanLaunchChild);
                htResult.Add("CanCancelRequest", instance.Process.CanCancelRequest &&
                    instance.State != InstanceState.Completed &&
                    (instance.Requester.SID == _userToken.UserID
                    || instance.Client.SID == _userToken.UserID));

                htResult.Add("CanCopyRequest", instance.Process.CanCopyRequest &&
                    instance.Requester.SID == _userToken.UserID &&
                    instanceService.IsFirstTaskAForm(instance.ProcessSID));

                // Flatten the hash table. Flat arrays are more easily serialized.
                CollectionConverter converter = new CollectionConverter();
                return converter.ConvertHashTableToFlatArray(htResult).ToArray();
            }
            catch (Exception e)
            {
                string msg = "Error in GetRequestHtmlMeta for instance_sid " + instance_sid;
                if (instance == null)
                {
                    msg += " instance is null ";
                }
                else
                {
                    msg += (instance.Process == null) ? " process is null " : " process is " + instance.Process.Name;
                    msg += (instance.Requester == null) ? " requester is null " : " requester sid is " + instance.Requester.SID;
                    msg += (instance.Client == null) ? " client is null " : " client sid is " + instance.Client.SID;
                }
                
                throw new Exception (msg + " Exception is " + e.Message, e);
            }
        }

        /// <summary>
        /// Convert the input tasl to be executed before other tasks execute
        /// Note: The methods where this is used are obselete, so this
        /// needs to run only when we remove the WF Layer.
        /// </summary>
        private Task CheckTaskType(Task task)
        {
            Task retVal = task;
            if (task.TaskTypeName == "Child Process")
            {
                var taService = new TaskAttributeService(_userToken);
                var taList = taService.List(task.SID,task.PlugInID);
                if (taList != null && taList.Count > 0)
                {
                    var procID = taList.Find(a => a.KeyID == "Process ID").Value;
                    var taskService = new Task.TaskService(_userToken);
                    var taskList = taskService.LaunchList(procID, null);
                    if (taskList != null)
                    {
                        retVal = taskList.Find(t => t.TaskQueueRank == TaskQueueRank.Initialization);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Find all the tasks (recursively) fired from the source _task_
        /// This will work in the non-legacy transition execution mode
        /// because we have a clear parent child relationship
        /// This is probably better  / more accurate than 
        /// InstanceTasksFiredBySourceLegacy
        /// at picking up the list of itasks to be deleted when an itask is restarted
        /// </summary>
        /// <param name="allInstanceTasks">The full list of instance tasks for an instance</param>
        private List<InstanceTask> InstanceTasksFiredBySource(InstanceTask sourceTask, IEnumerable<InstanceTask> allInstanceTasks)
        {
            List<InstanceTask> retVal = new List<InstanceTask>();

            // Add the itasks defined as children of this itask
            var children = from it in allInstanceTasks
                           where it.Iteration == sourceTask.ID
                           select it;
            retVal.AddRange(children);

            // Now for each child itask, find the children and add it to retVal
            foreach (InstanceTask childTask in children)
            {
                retVal.AddRange(InstanceTasksFiredBySource(childTask, allInstanceTasks));
            }

            return retVal;
        }

        /// <summary>
        /// FInd the list of instance tasks fired by the firedTask.
        /// This is used to find which instance to restart (when firedTask is restarted)
        /// and the list of tasks which needs to be deleted
        /// </summary>
        private void InstanceTasksFiredBySourceLegacy(InstanceTask firedTask, List<InstanceTask> itasksExecuted, List<InstanceTask> itaskToDelete, string process_sid, Task.TaskService taskService, TransitionService transitionService)
        {
             // For each of the transitions which start from the starting task, find the itask
            /// which created that task. 
            /// If that itask was created before the startingTask, this code will not find it. We use
            /// itaskToDelete at the end to avoid this condition.
            foreach (Transition t in transitionService.ListBySourceTask(firedTask.BaseTask.SID, process_sid))
            {
                // Legacy Execution Mode fix.
                // The Destination task can be a FORM 
                // instead of start task because legacy execution mode generates 2 itasks. 
                // One for the destination task of the transition, and one for the destination task of the actual form that was 
                // the actual destination task technically
                List<Task> tasks = taskService.Select(t.DestinationTaskID);
                Task destTask = tasks[0];

                destTask = CheckTaskType(destTask);

                InstanceTask itask = itasksExecuted.Find(it => it.TaskSID == destTask.SID && it.ID > firedTask.ID);

                if (itask != null && !itaskToDelete.Exists(ite => ite.SID == itask.SID))
                {
                    itaskToDelete.Add(itask);
                    InstanceTasksFiredBySourceLegacy(itask, itasksExecuted, itaskToDelete,
                         process_sid, taskService, transitionService);
                }
            }
        }

        public string ResetTask(string request_sid, string itask_sid)
        {
            return ResetTask(request_sid, itask_sid, false);
        }

        public string ResetTask(string request_sid, string itask_sid, bool refireEvaluationOnly)
        {
            /// In appservice, itask sid can be a delimited list and we will delete all the 
            /// itasks in the list
            if (itask_sid.IndexOf("_") != -1)
            {
                itask_sid = itask_sid.Split('_').First<string>();
            }


            InstanceService instanceService = new InstanceService(_userToken);
            Task.TaskService taskService = new Task.TaskService(_userToken);
            InstanceTask.InstanceTaskService instanceTaskService = new InstanceTask.InstanceTaskService(_userToken);
            TransitionService transitionService = new TransitionService(_userToken);
            var instance = instanceService.Select(request_sid);

            string processSid = instance.ProcessSID;

              // instanceTaskService.List returns asc ordered by created date
            var itasksAll = instanceTaskService.List(request_sid).OrderByDescending(it => it.CreatedDate);
           
            InstanceTask instanceTask = itasksAll.Where(t =>t.SID == itask_sid).FirstOrDefault();
            
            InstanceTask itask_to_restart = new InstanceTask();

            // First Get the process for the instance
            List<Task> processes = taskService.Select(instanceTask.BaseTask.SID);

            // Next Get the starting Task of the procesess
            Task processStartingTask = CheckTaskType(processes[0]);

            string match_task_sid = processStartingTask.SID;

            InstanceTask startingTask = itasksAll.Where(it => it.BaseTask.SID == match_task_sid).FirstOrDefault();

            if (startingTask != null)
            {
                // Find the itask fired as part of the latest iteration of the pogroxx
                InstanceTask latestIteration = itasksAll.Where(it => it.BaseTask.TaskQueueRank == TaskQueueRank.Initialization
                   && it.BaseTask.ProcessID == instance.ProcessSID).FirstOrDefault();
                
                List<InstanceTask> itasksToDelete = null;
                if (latestIteration.Iteration == 0)
                {
                    itasksToDelete = InstanceTasksFiredBySource(startingTask, itasksAll);
                    itask_to_restart = refireEvaluationOnly ? startingTask : itasksAll.Where(it => it.ID == startingTask.Iteration).FirstOrDefault();
                     
                }
                else
                {
                    // Get the transitions that initiate or could possibly initiate this particular task.
                    // Because of the way the cases are set up, we will not be able to find
                    // the actual transition that initiated the execution of this itask.
                    TransitionList startingTransitions = transitionService.List(instanceTask.BaseTask.SID);

                    // Get all the itask ancestors of the matching itask (top starting starting task) which
                    // were executed BEFORE the itask itself, filtering out any itask that could not
                    // possibly be involved in the starting of this itask
                    itask_to_restart = refireEvaluationOnly ? startingTask : (from it in itasksAll
                                                                  where startingTransitions.Exists(st => st.SourceTaskID == it.TaskSID && st.SourceState == it.TaskState)
                                                                  && (it.BaseTask.TaskQueueRank  == TaskQueueRank.Initialization || // If the itask is to a form, don't check start/end dates. They could 
                                                                                                                                   // be a replication of the itask and could have been fired after our itask
                                                                      it.EndDate <= instanceTask.CreatedDate) // If the itask is not to a form itask, make sure it ends before our itask starts
                                                                                                              // or ends before our task finished.
                                                                  && it.ID < instanceTask.ID
                                                                  select it).OrderByDescending( it => it.EndDate).FirstOrDefault();

                    // Rather than setting the date on the itask_to_restart, we will find all the itasks that were starting from
                    // this one and delete them.
                    itasksToDelete = new List<InstanceTask>();
                    InstanceTasksFiredBySourceLegacy(itask_to_restart, itasksAll.ToList(), itasksToDelete, instance.ProcessSID, taskService, transitionService);  

                }
                //Delete PropertyVals, PropertyModifies, RecipientTasks, TaskAttributes, WorkQueue for the itasksToDelete List

                foreach (var deleteItask in itasksToDelete)
                {
                    instanceTaskService.DeleteInstanceTaskAndDependentData(deleteItask.SID);
                }

                // if we are only refiring the transition, don't delete the itask itself.
                if (!refireEvaluationOnly)
                {
                    instanceTaskService.DeleteInstanceTaskAndDependentData(startingTask.SID);
                }   
             

                // Update the instance state to active, and clear the endate
                instance.EndDate = DateTime.MinValue;
                instance.State = InstanceState.Started;
                instanceService.Update(instance);

                // This will fire the BC to determine the outbound transitions to refire
                instanceService.RefireEvaluation(itask_to_restart.SID);
            }
            return itask_sid;
        }

        public string RefireTransitionEvaluation(string request_sid, string itask_sid)
        {
            // refires the transition but does not relaunch the itask_sid task itself
            return ResetTask(request_sid, itask_sid, true);
        }

        
        public int DeleteRequest(string sid)
        {
            InstanceService instanceService = new InstanceService(_userToken);
            return (int)(instanceService.Delete(sid));
        }

        public int DeleteRequests(string[] instanceSIDs)
        {
            int retVal = 0;
            foreach (string currentSid in instanceSIDs)
            {
                retVal = DeleteRequest(currentSid);
            }
            return retVal;
        }

        public Contracts.InstanceTask GetInstanceTask(string itask_sid)
        {
            InstanceTask.InstanceTaskService itaskService = new InstanceTask.InstanceTaskService(_userToken);
            return Contracts.InstanceTask.Converter.Import(itaskService.Select(itask_sid));
        }

        public Contracts.InstanceTask SaveInstanceTaskDetail(object[][] detailSettings)
        {
            InstanceTask.InstanceTaskService itaskService = new InstanceTask.InstanceTaskService(_userToken);
            return Contracts.InstanceTask.Converter.Import(itaskService.UpdateInstanceTaskDetail(detailSettings));
        }

        public Contracts.InstanceRecipientTask GetFirstInstanceRecipTask(string itask_sid)
        {
            InstanceRecipientTask.InstanceRecipientTaskService recipService = new InstanceRecipientTask.
                InstanceRecipientTaskService(_userToken);
            Obvetro.Workflow.AppService.InstanceRecipientTaskList tasks = recipService.List(itask_sid);
            if (tasks == null || tasks.Count < 1)
            {
                return null;
            }
            return Contracts.InstanceRecipientTask.Converter.Import(recipService.Select(tasks[0].SID));
        }

        public Contracts.InstanceRecipientTask ChangeTimeSettings(string itask_sid, object[][] timeSettings)
        {
            InstanceRecipientTask.InstanceRecipientTaskService recipService = new InstanceRecipientTask.
                InstanceRecipientTaskService(_userToken);
            // Get all the recipients
            Obvetro.Workflow.AppService.InstanceRecipientTaskList tasks = recipService.ListWithData(itask_sid);
            if (tasks == null || tasks.Count < 1)
            {
                return null;
            }

            // Local variable to store our dates in UTC
            DateTime reminderDate = DateTime.MinValue, scheduledDate = DateTime.MinValue, dueDate = DateTime.MinValue, timeoutDate = DateTime.MinValue;

            // Convert the time settings into a Dictionary of objects for easy access
            CollectionConverter converter = new CollectionConverter();
            Dictionary<string, object> times = converter.ConvertArrayToDictionary(timeSettings);
            int hour = int.Parse((times["TimeBasedHour"] as string) ?? "9");
            if (times.ContainsKey("TimeBasedAMPM"))
            {
                hour %= 12;
                if ((times["TimeBasedAMPM"] as string) == "PM")
                {
                    hour += 12;
                }
            }

            TimeZoneInfo zone = TimeZoneInfo.Local;
            if (times.ContainsKey("TimeBasedZone"))
            {
                /// This may not be reliable after the zone is stored in the DB.
                zone = TimeZoneInfo.FindSystemTimeZoneById(times["TimeBasedZone"] as string);
            }

            // Convert each date (if it exists) to a local date, then convert to UTC
            DateTime newDate;
            string sDate;
            if( times.ContainsKey("reminderdate"))
            {
                sDate = times["reminderdate"] as string;
                if( !string.IsNullOrEmpty( sDate ))
                {
                    newDate = DateTime.Parse(sDate);
                    reminderDate = TimeZoneInfo.ConvertTimeToUtc(newDate.AddHours(hour), zone);
                }
            }

            if( times.ContainsKey("scheduleddate"))
            {
                sDate = times["scheduleddate"] as string;
                if( !string.IsNullOrEmpty(sDate))
                {
                    newDate = DateTime.Parse(sDate);
                    scheduledDate = TimeZoneInfo.ConvertTimeToUtc(newDate.AddHours(hour), zone);
                }
            }


            if( times.ContainsKey("timeoutdate"))
            {
                sDate = times["timeoutdate"] as string;
                if( !string.IsNullOrEmpty(sDate))
                {
                    newDate = DateTime.Parse(sDate);
                    timeoutDate = TimeZoneInfo.ConvertTimeToUtc(newDate.AddHours(hour), zone);
                }
            }

            if (times.ContainsKey("duedate"))
            {
                sDate = times["duedate"] as string;
                if (!string.IsNullOrEmpty(sDate))
                {
                    newDate = DateTime.Parse(sDate);
                    dueDate = TimeZoneInfo.ConvertTimeToUtc(newDate.AddHours(hour), zone);
                }
            }

            // Set the timeout date and Instance Task Timeout Date for each RecipientTask
            foreach (var task in tasks)
            {
                recipService.UpdateorInsertRecipDates(task.SID, itask_sid, task.UserSID, dueDate,
                   reminderDate, timeoutDate, scheduledDate);
            }

            // Clear cache instance so it doesn't regenerate, causing stale data to come through
            InstanceTask.InstanceTaskService itService = new InstanceTask.InstanceTaskService(_userToken);
            var instanceService = new InstanceService(_userToken);
            var itask = itService.Select(itask_sid);
            instanceService.clearCachedInstance(itask.InstanceSID);

            // Return the first recipienttask
            return Contracts.InstanceRecipientTask.Converter.Import(recipService.Select(tasks[0].SID));
        }

        public object[][] GetInstanceTaskSummary(string itask_sids)
        {
            var retVal = new List<object[]>();
            InstanceTask.InstanceTaskService taskService = new InstanceTask.InstanceTaskService(_userToken);
            InstanceRecipientTask.InstanceRecipientTaskService recipService = new InstanceRecipientTask.InstanceRecipientTaskService(_userToken);
            Task.TaskService tService = new Task.TaskService(_userToken);

            // The parameters passed in could be a itask SID, or a list of itaskSids, or a list of RequestTaskIDS (ex. 32456_43210_...)
            var itasks = itask_sids.Split(new string[] { "," }, System.StringSplitOptions.RemoveEmptyEntries);
            if (itasks.Length > 0 && !tService.IsGuid(itasks[0]))
            {
                itasks = itask_sids.Split(new string[] { "_" }, System.StringSplitOptions.RemoveEmptyEntries);
            }

            int threadCount = 1;
            foreach (string itask_sid in itasks)
            {
                // Get the instance task
                var it = taskService.Select(itask_sid);
                if (it == null)
                {
                    // Get the task
                    var task = tService.Select(itask_sid)[0];
                    retVal.Add(new object[] { "Task", task.Name + " (" + task.TaskTypeName + ")" } );
                    retVal.Add(new object[] { "Current State", "NA" });
                    return retVal.ToArray();
                }
                else
                {
                    if (retVal.Count() == 0)
                    {
                        retVal.Add(new object[] { "Task", it.BaseTask.Name + " (" + it.BaseTask.TaskTypeName + ")" });
                    }
                    // If this is a thread launch, don't show iteration, but show thread
                    if (!string.IsNullOrEmpty(it.ThreadSID))
                    {
                        retVal.Add(new object[] { "Thread #", threadCount });
                        threadCount++;
                    }
                    // Otherwise if this is an iteration, show the iteration count
                    else if (itasks.Length > 1)
                    {
                        retVal.Add(new object[] { "Iteration", itasks.Length - Array.IndexOf(itasks, itask_sid)});
                    }
                    // If this is a form, show all the recipients and their status
                    if (it.BaseTask.TaskQueueRank == TaskQueueRank.UserRanked)
                    {
                        retVal.Add(new object[] { "Current State", it.TaskState.ToString().Replace("Started", "In Progress") });
                        retVal.Add(new object[] { "Assigned Date", it.CreatedDate });
                        if (it.EndDate != DateTime.MinValue)
                        {
                            retVal.Add(new object[] { it.TaskState.ToString()+ " Date", it.EndDate });
                        }
                        var recipients = from rt in recipService.ListWithData(itask_sid, it.BaseTask.GroupRecipDisplay)
                                         select rt.Completer.Name + " (" + rt.TaskState.ToString().Replace("Started", "In Progress") + ")";
                        if (recipients.Count() > 0)
                        {
                            retVal.Add(new object[] { "Recipients", string.Join("\n", recipients.ToArray()) });
                        }

                    }
                    // Otherwise show the run timestamp
                    else
                    {
                        retVal.Add(new object[] { "Run Date", it.EndDate == DateTime.MinValue ? it.CreatedDate : it.EndDate});
                    }
                }

            }
            return retVal.ToArray();
        }
    }
}
