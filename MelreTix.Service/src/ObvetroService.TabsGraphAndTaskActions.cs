using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Obvetro.Workflow.AppService;
using System.Text;
using MelreTix.Service.Contracts;
using Obvetro.ObjConversionService;
using System.ServiceModel;
using Obvetro.Common;
using System.Dynamic;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using System.Xml;
using System.Net.Mail;
using System.IO;
using System.Net.Mime;
using Tab = Obvetro.Workflow.AppService.Tab;
using TaskState = Obvetro.Workflow.AppService.TaskState;
using UserPermission = Obvetro.Workflow.AppService.UserPermission;
using Task = Obvetro.Workflow.AppService.Task;
using FilterService = Obvetro.Workflow.AppService.FilterService;
using PermissionType = Obvetro.Workflow.AppService.PermissionType;
using ObjectType = Obvetro.Workflow.AppService.ObjectType;

namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        #region SystemMessage Service Methods
        

        public int DeleteSystemMessages(string[] messageSids)
        {
            Obvetro.Workflow.AppService.SystemMessage.SystemMessageService sysMessageService = new Obvetro.Workflow.AppService.SystemMessage.SystemMessageService(_userToken);
            object result = "0";

            foreach (string msgSid in messageSids)
            {
                Obvetro.Workflow.AppService.SystemMessage sysMessage = sysMessageService.Select(msgSid);

                if (!String.IsNullOrEmpty(sysMessage.SID))
                {
                    if (sysMessageService.CheckPermissions(ObjectType.System, sysMessage.SID, PermissionType.Delete))
                    {
                        result = sysMessageService.Delete(sysMessage.SID);
                    }
                    else
                    {
                        throw new Exception("Permission to delete denied");
                    }
                }

                if (result.GetType() == typeof(bool) && !(bool)result)
                {
                    throw new Exception("This message cannot be deleted");
                }
            }

            return int.Parse(result.ToString());
        }

        #endregion //SystemMessage Service Methods

        #region Tab Methods
        /// <summary>
        /// Fetches one tab by its SID
        /// </summary>
        /// <param name="sid"></param>
        /// <returns></returns>
        public Contracts.Tab TabGet(string sid)
        {
            Contracts.Tab contractTab = null;
            Tab.TabService tabService = new Tab.TabService(_userToken);
            Tab appTab = tabService.Select(sid);
            if ((appTab.ObjectPermissions & (int)Obvetro.Workflow.AppService.PermissionType.Run) != 0 ||
                (appTab.ObjectPermissions & (int)Obvetro.Workflow.AppService.PermissionType.ViewConfig) != 0)
            {
                contractTab = Contracts.Tab.Converter.Import(tabService.Select(sid));
            }
            else
            {
                throw new Exception("You do not have permission to view or executre this widget");
            }
            return contractTab;
        }

        /// <summary>
        /// Lists all tabs that the current user has ViewConfig or EditConfig Permissions to.
        /// </summary>
        /// <returns></returns>
        public Contracts.Tab.List TabAdminList(string start, string count, string sort, string dir, string filters)
        {
            return TabsByPermission("0", "10000", sort, dir, "ViewConfig", filters);
        }

        /// <summary>
        /// Lists all tabs, where the current user has been given any type of Run Widget Permission.
        /// </summary>
        /// <returns></returns>
        public Contracts.Tab.List TabUserList(string start, string count, string sort, string dir, string filters)
        {
            return TabsByPermission(start, count, sort, dir, "Run", filters);
        }

        /// <summary>
        /// USED BY DASHBOARD
        /// This method returns every tab regardless of permissions. This method was created because 
        /// after the Permission refactoring, there was a peformance issue on startip/when building the dashboard
        /// </summary>
        /// <returns></returns>
        public Contracts.Tab.List TabUserListAll()
        {
            return TabsByPermission("0", "0", "Ordinal", string.Empty, "Run", string.Empty);
        }

        /// <summary>
        /// Deletes a given tab SID, only if the user has the Delete Tab permission
        /// </summary>
        /// <param name="sid"></param>
        /// <returns></returns>
        public int TabDelete(string sid)
        {
            int result = 0;
            Tab.TabService tabService = new Tab.TabService(_userToken);
            Tab appTab = tabService.Select(sid);

            if ((appTab.ObjectPermissions & (int)Obvetro.Workflow.AppService.PermissionType.Delete) != 0)
            {
                result = (int)tabService.Delete(appTab);
            }

            return result;
        }

        /// <summary>
        /// Insertes or Updates a tab, depending on whether the Tab has a SID
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public Contracts.Tab TabSave(Contracts.Tab t)
        {
            Tab.TabService tabService = new Tab.TabService(_userToken);

            if (string.IsNullOrEmpty(t.SID))
            {
                if (tabService.CheckPermissions(ObjectType.Tab, Obvetro.Workflow.AppService.PermissionType.Create))
                {
                    Tab result = tabService.Insert(Contracts.Tab.Converter.Export(t));

                    if (t.Widgets != null)
                    {
                        foreach (Contracts.TabWidget contractWidget in t.Widgets)
                        {
                            contractWidget.TabSID = result.SID;
                            if (string.IsNullOrEmpty(contractWidget.SID))
                            {
                                tabService.InsertTabWidget(Contracts.TabWidget.Converter.Export(contractWidget));
                            }
                            else
                            {
                                tabService.UpdateTabWidget(Contracts.TabWidget.Converter.Export(contractWidget));
                            }
                        }
                    }
                    t = Contracts.Tab.Converter.Import(result);
                }
                else
                {
                    throw new Exception("Permission to insert denied");
                }
            }
            else
            {
                if (tabService.CheckPermissions(ObjectType.Tab, Obvetro.Workflow.AppService.PermissionType.Edit))
                {
                    tabService.Update(Contracts.Tab.Converter.Export(t));

                    if (t.Widgets != null)
                    {
                        foreach (Contracts.TabWidget contractWidget in t.Widgets)
                        {
                            if (string.IsNullOrEmpty(contractWidget.SID))
                            {
                                tabService.InsertTabWidget(Contracts.TabWidget.Converter.Export(contractWidget));
                            }
                            else
                            {
                                tabService.UpdateTabWidget(Contracts.TabWidget.Converter.Export(contractWidget));
                            }
                        }
                    }
                }
                else
                {
                    throw new Exception("Permission to update denied");
                }
            }
            return t;
        }

        /// <summary>
        /// We can update a tabs ordinal here when it's dragged
        /// in the tab manager.  The array of sids is already in the
        /// new order, so all we do is save the ordinal as the array
        /// index position and update each tab.
        /// </summary>
        /// <param name="tabSIDs"></param>
        /// <returns></returns>
        public int TabsReorder(string[] tabSIDs)
        {
            Tab.TabService tabService = new Tab.TabService(_userToken);
            if (tabService.CheckPermissions(ObjectType.Tab, PermissionType.Create))
            {
                for (int i = 0; i < tabSIDs.Length; i++)
                {
                    Tab tab = tabService.Select(tabSIDs[i]);
                    tab.Ordinal = i;
                    tabService.Update(tab);
                }
            }
            else
            {
                throw new Exception("Permission to insert denied");
            }
            return tabSIDs.Length;
        }

        /// <summary>
        /// Loops through an array of Tab Widgets, determines if they need to be inserted or updated.
        /// If the widgets needs to be inserted, then the exported widget is set to the widget object
        /// </summary>
        public Contracts.TabWidget[] TabWidgetsSave(Contracts.TabWidget[] widgets)
        {
            return TabWidgetsSaveAll(widgets, string.Empty);
        }

        public int TabWidgetDelete(Contracts.TabWidget widget)
        {
            Tab.TabService tabService = new Tab.TabService(_userToken);
            Obvetro.Workflow.AppService.TabWidget tabWidget = Contracts.TabWidget.Converter.Export(widget);
            return (int)tabService.DeleteTabWidget(tabWidget);
        }

        public Contracts.TabWidget[] TabWidgetsSaveAll(Contracts.TabWidget[] widgets, string TabSID)
        {
            Tab.TabService tabService = new Tab.TabService(_userToken);
            List<string> listWidgetInTabSIDs = new List<string>();
            Contracts.TabWidget[] result = null;

            if (tabService.CheckPermissions(ObjectType.Tab, PermissionType.Edit))
            {
                Tab tab = null;
                if (!string.IsNullOrEmpty(TabSID))
                {
                    tab = tabService.Select(TabSID);
                }
                else
                {
                    tab = tabService.Select(widgets[0].TabSID);
                }

                var existingWidgetClientIDs = tab.Widgets.Select(w => w.ClientID);
                bool multipleWidgetsFlag = widgets.Length > 1;
                int counter = 0;

                foreach (Contracts.TabWidget contractWidget in widgets)
                {
                    // Some devices and views cause multiple widgets to be raised at one time
                    // This was causing both widgets to be set to thej position of the last
                    // widget.  This results in effectively a single widget being drawn even
                    // when multiple exist.  Actually we then have two instances of it
                    // sitting on top of each other.
                    // Now when we see multiple widget updates are being serviced, we first
                    // clone the position to the widget prior to saving it to the database.
                    // Then we correct the last entry in the clone with the next unique
                    // subordinal.
                    if (multipleWidgetsFlag)
                    {
                        contractWidget.Position = string.Join(",", contractWidget.Position.Split(',').Take(2).ToArray()) + "," + counter;
                        counter++;
                    }

                    if (!existingWidgetClientIDs.Contains(contractWidget.ClientID))
                    {
                        Obvetro.Workflow.AppService.TabWidget appTabWidget = Contracts.TabWidget.Converter.Export(contractWidget);

                        tabService.InsertTabWidget(appTabWidget);
                        listWidgetInTabSIDs.Add(appTabWidget.SID);
                        contractWidget.SID = appTabWidget.SID;

                        Contracts.TabWidget.Converter.Import(appTabWidget);
                    }
                    else
                    {
                        if (contractWidget.Preferences == null || contractWidget.Name == null)
                        {
                            Obvetro.Workflow.AppService.TabWidget existingAppWidget = tab.Widgets.Single(wi => wi.ClientID == contractWidget.ClientID);
                            contractWidget.Preferences = contractWidget.Preferences ?? existingAppWidget.Preferences;
                            contractWidget.Name = contractWidget.Name ?? existingAppWidget.Name;
                        }
                        
                        tabService.UpdateTabWidget(Contracts.TabWidget.Converter.Export(contractWidget));
                        listWidgetInTabSIDs.Add(contractWidget.SID);
                    }
                }

                if (!string.IsNullOrEmpty(TabSID))
                {
                    tabService.DeleteTabWidgets(listWidgetInTabSIDs, TabSID);
                }
                result = tabService.ListTabWidget(tab.SID).Select(w => Contracts.TabWidget.Converter.Import(w)).ToArray();
            }
            else
            {
                throw new Exception("Permission denied");
            }
            return result;
        }

        /// <summary>
        /// Returns all tabs in the system
        /// </summary>
        /// <returns></returns>
        public Contracts.Tab.List ListAllTabs(string instanceID)
        {
            Contracts.Tab.List result = new Contracts.Tab.List();
            System.Collections.Generic.List<Filter> filterList = new System.Collections.Generic.List<Filter>();

            Token systemToken = Token.SecurityService.SystemToken(instanceID);
            Tab.TabService tabService = new Tab.TabService(systemToken);

            System.Collections.Generic.List<Contracts.Tab> newTabs = new System.Collections.Generic.List<Contracts.Tab>(tabService.TabList(0, 100000, null, filterList).Select(tab => Contracts.Tab.Converter.Import(tab)));

            result = new Contracts.Tab.List();
            result.TotalItemCnt = newTabs.ToArray().Length;
            result.Items = newTabs;

            return result;
        }
        #endregion //Tab Methods

        #region Private Tab methods
        #region TabPermission Methods
        public Contracts.Tab.List TabsByPermission(string start, string count, string sort, string dir, string permissiontype, string filters)
        {
            UserPermission[] tabUP = null;
            Contracts.Tab.List result = new Contracts.Tab.List();
            List<Filter> filterData = FilterService.Deserialize(filters);
            if (filterData == null)
            {
                filterData = new System.Collections.Generic.List<Filter>();
            }

            Tab.TabService tabService = new Tab.TabService(_userToken);
            int permissionmask = (int)Enum.Parse(typeof(PermissionType), permissiontype, true);

            List<UserPermission> tabPermission = tabService.GetUserPermissionsList().Where(p => p.ObjectType.Equals(Obvetro.Workflow.AppService.ObjectType.Tab)
                                                                                                && (p.Permissions & permissionmask) == permissionmask).ToList();

            UserPermission[] rootPermissions = tabPermission.Where(p => p.OwnerSID.Equals("BB6CB26B-D179-4763-B2CB-69D107DFD1D8", StringComparison.InvariantCultureIgnoreCase)).ToArray();


            if (rootPermissions.Length == 0 && tabPermission.Count > 0)
            {
                tabUP = tabPermission.Where(p => p.OwnerType.Equals(ObjectType.Tab)).ToArray();
                string ownerSIDs = string.Empty;

                if (tabUP.Length != 0)
                {
                    for (int i = 0; i < tabUP.Length; i++)
                    {
                        if (!String.IsNullOrEmpty(tabUP[i].OwnerSID))
                        {
                            ownerSIDs += tabUP[i].OwnerSID;
                            if (i < tabUP.Length - 1)
                            {
                                ownerSIDs += "|";
                            }
                        }
                    }

                    var filter = new Filter();
                    filter.Field = "SID";
                    filter.Data = new FilterData();
                    filter.Data.Type = "guid";
                    filter.Data.Comparison = "in";
                    filter.Data.Value = ownerSIDs;
                    filterData.Insert(0, filter);
                }
            }

            if (rootPermissions.Length != 0 || tabUP != null)
            {
                result = TabsFiltered(start, count, sort, dir, filterData);
            }

            return result;
        }
        #endregion


        /// <summary>
        /// A helper method that takes a Filterlist object that holds filters to be passed to the server
        /// </summary>
        /// <param name="start"></param>
        /// <param name="count"></param>
        /// <param name="sort"></param>
        /// <param name="dir"></param>
        /// <param name="filterList"></param>
        /// <returns></returns>
        private Contracts.Tab.List TabsFiltered(string start, string count, string sort, string dir, List<Filter> filterList)
        {
            BaseService.VerifySQLParams(sort, dir);
            Tab.TabService tabService = new Tab.TabService(_userToken);
            int filterCount = 0;
            List<Filter> accessFilter = filterList != null ? new List<Filter>(filterList.ToArray()) : null;
            filterCount = tabService.TabsFilterCountList(accessFilter);
            int pageOffset = 0;
            if (start != "0" && count != "0")
            {
                pageOffset = Convert.ToInt32(int.Parse(start) / int.Parse(count));
            }
            string orderinfo = string.IsNullOrEmpty(sort) ? string.Empty : sort + " " + dir;

            var widgetList = new List<Contracts.Tab>(tabService.TabList(pageOffset, int.Parse(count), orderinfo, filterList).Select(widget => Contracts.Tab.Converter.Import(widget)));
            Contracts.Tab.List result = new Contracts.Tab.List();
            result.TotalItemCnt = filterCount;
            result.Items = widgetList;
            return result;
        }
        #endregion //Private Tab methods
        #region Graph Methods

        public string GetAdminGraph(string process_sid, string displayRules, string displayRecips)
        {
            TaskFlowEngine engine = new TaskFlowEngine(_userToken);
            engine.FlowType = FlowType.Process;
            engine.ProcessSID = process_sid;
            engine.ObvetroService = this;
            engine.DisplayRules = !string.IsNullOrEmpty(displayRules) && displayRules == "1";
            engine.DisplayRecipients = !string.IsNullOrEmpty(displayRecips) && displayRecips == "1";

            return engine.StreamGraphXml();
        }

        public string GetInstanceGraph(string process_sid, string instance_sid)
        {
            TaskFlowEngine engine = new TaskFlowEngine(_userToken);
            engine.FlowType = FlowType.Instance;
            engine.InstanceSID = instance_sid;
            engine.ProcessSID = process_sid;

            return engine.StreamGraphXml();
        }

        public Stream SaveAdminGraph(string process_sid, Stream flowXml)
        {
            string json = null;
            using (StreamReader sr = new StreamReader(flowXml, Encoding.UTF8))
            {
                json = sr.ReadToEnd();
                sr.Close();
            }

            TaskFlowEngine me = new TaskFlowEngine(_userToken);
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.LoadXml(json);
            me.removeDuplicatePoints(xDoc);
            json = xDoc.OuterXml;

            json = Regex.Unescape(json);
            var taskTypes = new TaskTypeService(_userToken).ListCached();
            var transitionService = new TransitionService(_userToken);
            var taskService = new Task.TaskService(_userToken);
            var conditionService = new ConditionService(_userToken);
            taskService.SetModified("Process", process_sid, _userToken.UserID);

            var collConverter = new CollectionConverter();
            mxGraphModel graphModel = (mxGraphModel)taskService.Deserialize(json, typeof(mxGraphModel));
            graphModel.cells.RemoveAll(gc => gc.parent != "0" && gc.parent != "1");
            adminGraph = graphModel;

            //delete all tasks that are in the database but no longer in the graph, and each
            //transition into a stored task that no edge carries (GraphSync.CheckTransition)
            var tasksFromDatabase = taskService.List(process_sid);
            var tasksToDelete = new List<Obvetro.Workflow.AppService.Task>();
            var transitionsToDelete = new List<Transition>();
            GraphSync sync = AdminGraphSync(process_sid);
            sync.transitionsToDelete = transitionsToDelete;
            foreach (var task in tasksFromDatabase)
            {
                var flowCell = graphModel.cells.FirstOrDefault(gc => gc.id == task.SID);
                if (flowCell == null)
                {
                    tasksToDelete.Add(task);
                }
                transitionService.List(task.SID).ForEach(sync.CheckTransition);
            }

            //first delete transitions in case one of the tasks attached to it needs to be deleted first
            transitionsToDelete.ForEach(t => transitionService.Delete(t.SID));

            //delete all tasks that are no longer in the graph 
            //transitions should be deleted already from the above block of code
            tasksToDelete.ForEach(t => taskService.Delete(t));

            var tasksToSave = graphModel.cells.Where(gc =>
            {
                int cellID = 0;
                int.TryParse(gc.id, out cellID);
                return gc.edge != "1" && cellID > 1;
            }).ToList();

            newTransitions = graphModel.cells.Where(gc =>
            {
                int cellID = 0;
                int.TryParse(gc.id, out cellID);
                return gc.edge == "1" && cellID > 1;
            }).OrderBy(gc => int.Parse(gc.id)).ToList();
            newTaskSIDs = new List<string>();
            newTransitionSIDs = new List<string>();

            //save all tasks from the graph to the datbase, collecting SIDs in a new list if they need to be inserted
            tasksToSave.ForEach(t => SaveAdminTasks(taskService, collConverter, taskTypes, process_sid, t));

            newTransitions.ForEach(t => SaveTransitions(transitionService, conditionService, t));

            //need to add transition if it needs to in taskservice
            //the graph removes the transitions from the task, so we need to add it back in
            var transitionSIDs = graphModel.cells.Where(t => t.edge == "1").ToList();
            transitionSIDs.ForEach(t => AddTransitChildren(taskService, t));

            //dont send styles to the database
            graphModel.cells.Where(gc => gc.edge != "1").ToList().ForEach(gc => gc.style = null);

            TaskFlowService serviceClient = new TaskFlowService(_userToken);
            string tmp = BaseService.Serialize(graphModel).ToString();
            serviceClient.SaveFlowLayout(process_sid, tmp);

            OperationContext.Current.OutgoingMessageProperties["iapi_ctype"] = "application/json";
            string messageBody = "{\"layout\": \"" + process_sid + "\"}";


            if (OperationContext.Current.OutgoingMessageProperties.ContainsKey("callback") && OperationContext.Current.OutgoingMessageProperties["callback"] != null)
            {
                messageBody = OperationContext.Current.OutgoingMessageProperties["callback"] + "(" + messageBody + ");";
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(messageBody)) { Position = 0 };
        }

        // One SaveAdminGraph call's graph and the edges, task SIDs and transition SIDs it adds; the
        // service is created per call, so they hold one save's state. The steps below run the
        // matching steps of GraphSync (ObvetroService.ClosureClasses.cs) on them.
        private mxGraphModel adminGraph;
        private List<mxCell> newTransitions;
        private List<string> newTaskSIDs;
        private List<string> newTransitionSIDs;

        private GraphSync AdminGraphSync(string process_sid)
        {
            return new GraphSync
            {
                graphModel = adminGraph,
                service = this,
                process_sid = process_sid,
                newTransitions = newTransitions,
                newTaskSIDs = newTaskSIDs,
                newTransitionSIDs = newTransitionSIDs,
                taskService = new Task.TaskService(_userToken),
                transitionService = new TransitionService(_userToken),
                conditionService = new ConditionService(_userToken)
            };
        }

        // Stores a task cell drawn in the designer (its id is still a number) and points its edges
        // at the new task's SID.
        private void SaveAdminTasks(Task.TaskService taskService, CollectionConverter collConverter, TaskTypeList taskTypes, string process_sid, mxCell taskCell)
        {
            GraphSync sync = AdminGraphSync(process_sid);
            sync.taskService = taskService;
            sync.collConverter = collConverter;
            sync.taskTypes = taskTypes;
            sync.CreateNewTask(taskCell);
        }

        // Stores an edge drawn in the designer as a transition into its target task.
        private void SaveTransitions(TransitionService transitionService, ConditionService conditionService, mxCell edge)
        {
            GraphSync sync = AdminGraphSync(null);
            sync.transitionService = transitionService;
            sync.conditionService = conditionService;
            sync.AddTransition(edge);
        }

        // Moves the rule of a stored transition to the edge's current ends when the edge was
        // reconnected in the designer.
        private void AddTransitChildren(Task.TaskService taskService, mxCell edge)
        {
            GraphSync sync = AdminGraphSync(null);
            sync.taskService = taskService;
            sync.UpdateTransition(edge);
        }

        #endregion //Graph Methods

        #region Task Methods
        /// <summary>
        /// Fetches a recipient task using it's SID, then make a call to the 
        /// Open method on the AppServices.  If the recipient task has a 'ready'
        /// status it will be changed to 'open'.  This is the method to call
        /// if you are accessing this from a modal window, because it actually
        /// manipulates the underlying state of the task.
        /// Returns null unless the task belongs to the current user and is configured.
        /// </summary>
        /// <param name="ireciptask_sid"></param>
        /// <returns></returns>
        public Contracts.InstanceRecipientTask OpenTask(string ireciptask_sid)
        {
            Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService service = new Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService(_userToken);
            Obvetro.Workflow.AppService.InstanceRecipientTask nt = service.Select(ireciptask_sid);

            if (nt.UserSID == _userToken.UserID && nt.BaseTask.IsConfigured == "Yes")
            {
                if (nt.TaskState == TaskState.Started || nt.TaskState == TaskState.Initialized)
                {
                    service.Open(nt.SID);
                }

                return Contracts.InstanceRecipientTask.Converter.Import(nt);
            }

            return null;
        }

        /// <summary>
        /// Changes the state of a given recipient task.
        /// </summary>
        /// <param name="ireciptask_sid"></param>
        /// <param name="status">"Use TaskState.StringValue formats, so CANCEL, CLOSE, TERMINATE, READY, OPEN, PENDING"</param>
        public string SetState(string ireciptask_sid, string status)
        {
            Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService service = new Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService(_userToken);
            Obvetro.Workflow.AppService.InstanceRecipientTask nt = service.Select(ireciptask_sid);
            nt.TaskState = (TaskState)Enum.Parse(typeof(TaskState), status);
            nt.EndDate = DateTime.UtcNow;
            service.SetState(nt);

            return "success";
        }

        /// <summary>
        /// Cancels a given recipient task.
        /// </summary>
        /// <param name="ireciptask_sid"></param>
        public ReturnData CancelTask(string ireciptask_sid)
        {
            Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService service = new Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService(_userToken);

            Obvetro.Workflow.AppService.InstanceRecipientTask nt = service.Select(ireciptask_sid);
            ReturnData data = new ReturnData();
            if (nt != null)
            {
                InstanceRecipientTaskList updatedTaskList = service.CancelTask(nt);
                data.InstanceSID = nt.InstanceSID;
                var newTaskList = new Contracts.InstanceRecipientTask.List();
                newTaskList.Items = updatedTaskList.Select(irt => Contracts.InstanceRecipientTask.Converter.Import(irt)).ToList();
                data.Data = newTaskList;
            }

            return data;
        }

        /// <summary>
        /// Reassigns each of the given recipient tasks to the given member SID.
        /// </summary>
        /// <param name="member_sid"></param>
        /// <param name="irtSIDs"></param>
        /// <returns></returns>
        public int ReassignMultipleTasks(string member_sid, string[] irtSIDs)
        {
            Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService service = new Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService(_userToken);
            foreach (string irtsid in irtSIDs)
            {
                Obvetro.Workflow.AppService.InstanceRecipientTask nt = service.Select(irtsid);
                if (nt != null)
                {
                    service.Reassign(nt, member_sid);
                }
            }

            return irtSIDs.Count();
        }

        /// <summary>
        /// Reassigns the given recipient task to the given member SID.
        /// </summary>
        /// <param name="ireciptask_sid"></param>
        /// <param name="member_sid"></param>
        public ReturnData ReassignTask(string ireciptask_sid, string member_sid)
        {

            Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService service = new Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService(_userToken);
            Obvetro.Workflow.AppService.InstanceRecipientTask nt = service.Select(ireciptask_sid);
            ReturnData data = new ReturnData();
            if (nt != null)
            {
                data.InstanceSID = nt.InstanceSID;
                InstanceRecipientTaskList updatedTaskList = service.Reassign(nt, member_sid);
                var ntContract = new Contracts.InstanceRecipientTask.List();
                ntContract.Items = updatedTaskList.Select(irt => Contracts.InstanceRecipientTask.Converter.Import(irt)).ToList();
                data.Data = ntContract;
            }
            return data;
        }

        /// <summary>
        /// Fetches a given recipient task by its SID.
        /// </summary>
        /// <param name="ireciptask_sid"></param>
        /// <returns></returns>
        public Contracts.InstanceRecipientTask Select(string ireciptask_sid)
        {
            Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService service = new Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService(_userToken);
            return Contracts.InstanceRecipientTask.Converter.Import(service.Select(ireciptask_sid));
        }

        /// <summary>
        /// Gets the straight text value of the Task's Name property.
        /// </summary>
        /// <param name="task_sid"></param>
        /// <returns></returns>
        public string TaskName(string task_sid)
        {
            Task.TaskService taskService = new Task.TaskService(_userToken);
            return taskService.GetTaskName(task_sid);
        }
        #endregion //Task Methods
    }
}
