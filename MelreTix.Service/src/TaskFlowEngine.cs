using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Obvetro.Workflow.AppService;
using AppTask = Obvetro.Workflow.AppService.Task;

namespace MelreTix.Service
{
    /// <summary>
    /// The mxGraph XML of a process flow (the designer's graph) or of one request's flow. It starts
    /// from the layout that SaveAdminGraph stores (TaskFlowService); a process without a stored
    /// layout gets one drawn from its tasks and transitions.
    /// </summary>
    public class TaskFlowEngine
    {
        private readonly Token _token;

        public TaskFlowEngine(Token token)
        {
            _token = token;
        }

        public FlowType FlowType { get; set; }
        public string ProcessSID { get; set; }
        public string InstanceSID { get; set; }
        /// <summary>The calling service; the rule counts of DisplayRules come from its ListRules.</summary>
        public ObvetroService ObvetroService { get; set; }
        /// <summary>Adds each task's rule count to its label.</summary>
        public bool DisplayRules { get; set; }
        /// <summary>Adds each task's recipients to its label.</summary>
        public bool DisplayRecipients { get; set; }

        public string StreamGraphXml()
        {
            mxGraphModel graph = new TaskFlowService(_token).GetGraphModel(ProcessSID) ?? DrawGraph();
            List<mxCell> taskCells = graph.cells.Where(c => c.vertex == "1" && c.edge != "1").ToList();

            if (FlowType == FlowType.Process)
            {
                RecipientService recipients = new RecipientService(_token);
                foreach (mxCell cell in taskCells)
                {
                    if (DisplayRules && ObvetroService != null)
                        cell.value += "\n[" + ObvetroService.ListRules(ProcessSID, cell.id, null, null).Length + " rules]";
                    if (DisplayRecipients)
                        cell.value += "\n(" + string.Join(", ", recipients.RecipientList(cell.id).Select(r => r.Name)) + ")";
                }
            }
            else if (!string.IsNullOrEmpty(InstanceSID))
            {
                // Each task carries the SIDs of its instance tasks and the state of the latest one.
                InstanceTaskList itasks = new InstanceTask.InstanceTaskService(_token).List(InstanceSID);
                foreach (mxCell cell in taskCells)
                {
                    List<InstanceTask> cellTasks = itasks.Where(it => it.TaskSID == cell.id).OrderBy(it => it.CreatedDate).ToList();
                    if (cellTasks.Count == 0)
                        continue;
                    cell.itask_sids = string.Join(",", cellTasks.Select(it => it.SID));
                    cell.status = cellTasks.Last().TaskState.ToString();
                }
            }

            return BaseService.Serialize(graph).ToString();
        }

        /// <summary>
        /// Drops each waypoint of an edge that repeats the point just before it.
        /// </summary>
        public void removeDuplicatePoints(XmlDocument doc)
        {
            foreach (XmlElement array in doc.GetElementsByTagName("Array").OfType<XmlElement>().ToList())
            {
                string last = null;
                foreach (XmlElement point in array.ChildNodes.OfType<XmlElement>().Where(p => p.Name == "mxPoint").ToList())
                {
                    string here = point.GetAttribute("x") + "," + point.GetAttribute("y");
                    if (here == last)
                        array.RemoveChild(point);
                    last = here;
                }
            }
        }

        // The tasks in rows of five, then one edge per transition into each task.
        private mxGraphModel DrawGraph()
        {
            var cells = new List<mxCell> { new mxCell { id = "0" }, new mxCell { id = "1", parent = "0" } };
            List<AppTask> tasks = new AppTask.TaskService(_token).List(ProcessSID);
            for (int i = 0; i < tasks.Count; i++)
            {
                cells.Add(new mxCell
                {
                    id = tasks[i].SID, value = tasks[i].Name, vertex = "1", parent = "1", tasktypesid = tasks[i].TaskTypeSID,
                    mxGeometry = new GraphGeometry { x = (40 + 160 * (i % 5)).ToString(), y = (40 + 120 * (i / 5)).ToString(), width = "120", height = "60", asval = "geometry" }
                });
            }
            TransitionService transitions = new TransitionService(_token);
            foreach (AppTask task in tasks)
            {
                foreach (Transition t in transitions.List(task.SID))
                {
                    cells.Add(new mxCell
                    {
                        id = t.SID, edge = "1", parent = "1", source = string.IsNullOrEmpty(t.SourceParentTaskID) ? t.SourceTaskID : t.SourceParentTaskID, target = task.SID,
                        mxGeometry = new GraphGeometry { relative = "1", asval = "geometry" }
                    });
                }
            }
            return new mxGraphModel { cells = cells };
        }
    }
}
