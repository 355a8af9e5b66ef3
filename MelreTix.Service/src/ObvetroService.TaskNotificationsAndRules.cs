/*
 * Exposes workflow-editing operations for tasks: saving task detail, display, name and
 * notification settings; rendering a notification prefill label as a PNG; listing a process's
 * tasks; and creating, ordering, grouping, deleting and listing conditions (rules). Every method
 * builds its app-service objects with _userToken. It returns either a converted contract object,
 * [name, value] pairs, or rows of object arrays. Notification saves end by reloading through
 * GetTaskNotification, and rule changes end in ListRules, so callers always get the refreshed
 * state. DeleteRule goes through ReorderRules so the remaining ordinals are renumbered after each
 * removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Data;
using System.Data.Sql;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Web.SessionState;
using System.Web.Security;
using System.Web.Compilation;
using System.Data.SqlClient;
using System.Drawing;
using System.Net.Mail;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.Xml.XPath;
using System.Xml.Xsl;
using Obvetro.Common;
using Obvetro.ObjConversionService;
using MelreTix.Service.Contracts;
using Obvetro.Workflow.AppService;
using static Obvetro.Workflow.AppService.Attachment;
using static Obvetro.Workflow.AppService.FormBuilder.Question;
using static Obvetro.Workflow.AppService.Group;
using static Obvetro.Workflow.AppService.Language;
using static Obvetro.Workflow.AppService.Role;
using static Obvetro.Workflow.AppService.Task;
using static Obvetro.Workflow.AppService.TaskType;
using Condition = MelreTix.Service.Contracts.Condition;
using TaskQueueRank = Obvetro.Workflow.AppService.TaskQueueRank;
using ConditionDataType = Obvetro.Workflow.AppService.ConditionDataType;
using TransitionType = Obvetro.Workflow.AppService.TransitionType;
using ConditionReferenceType = Obvetro.Workflow.AppService.ConditionReferenceType;
using FieldMapper = MelreTix.Service.Contracts.FieldMapper;

namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        #region Notification Methods
        /// <summary>
        /// Passes the raw [name, value] pairs straight to UpdateTaskDetail and converts the
        /// returned app-service task into the contract task.
        /// </summary>
        public Contracts.Task SaveTaskDetail(object[][] detailSettings)
        {
            Obvetro.Workflow.AppService.Task task = new TaskService(_userToken).UpdateTaskDetail(detailSettings);
            return Contracts.Task.Converter.Import(task);
        }

        /// <summary>
        /// Same round trip as SaveTaskDetail, but the pairs go to UpdateTaskDynamicNames.
        /// </summary>
        public Contracts.Task SaveTaskDynamicNames(object[][] dynamicNamesSettings)
        {
            Obvetro.Workflow.AppService.Task task = new TaskService(_userToken).UpdateTaskDynamicNames(dynamicNamesSettings);
            return Contracts.Task.Converter.Import(task);
        }

        /// <summary>
        /// Same round trip as SaveTaskDetail, but the pairs go to UpdateDisplaySettings.
        /// </summary>
        public Contracts.Task SaveDisplaySettings(object[][] displaySettings)
        {
            Obvetro.Workflow.AppService.Task task = new TaskService(_userToken).UpdateDisplaySettings(displaySettings);
            return Contracts.Task.Converter.Import(task);
        }

        /// <summary>
        /// Returns the notification-related properties of one task as [name, value] pairs.
        /// Enable/disable, restore and save all reload their result through this method.
        /// </summary>
        public object[][] GetTaskNotification(string task_sid)
        {
            TaskService taskServ = new TaskService(_userToken);
            // Takes the first task returned, so the lookup must yield at least one task for
            // task_sid.
            Obvetro.Workflow.AppService.Task t = taskServ.Select(task_sid)[0];
            CollectionConverter converter = new CollectionConverter();
            // EmailFormat goes out by its name, as it is posted back: the reply's serializer knows no enum types.
            object[][] converted = converter.ConvertObjectToKeyValArray(t, new string[] { 
                "NotifySubj", "NotifyBody", "EmailFormat", "SendEmail", "TaskTypeSID", "NotifyAttachmentSIDs", "NotifyAttachmentNames",
            }).Select(kv => kv[1] is Enum ? new object[] { kv[0], kv[1].ToString() } : kv).ToArray();

            return converted;
        }

        /// <summary>
        /// Only "enable", in any letter case, turns email on; any other string turns it off. A null
        /// toggleSetting throws before the service is called.
        /// </summary>
        public object[][] EnableDisableNotification(string task_sid, string toggleSetting)
        {
            TaskService taskServ = new TaskService(_userToken);
            bool isEnable = toggleSetting.Equals("enable", StringComparison.OrdinalIgnoreCase);
            Obvetro.Workflow.AppService.Task t = taskServ.ToggleSendEmail(task_sid, isEnable);
            // Reloads by the SID of the task the toggle returned, so the reply reflects the stored
            // state.
            return GetTaskNotification(t.SID);
        }

        /// <summary>
        /// Resets a task's notification subject and body to the template of its task type. It then
        /// forces HTML format, clears both overrides and saves everything through
        /// SaveTaskNotification.
        /// </summary>
        public object[][] RestoreDefaultNotification(string task_sid)
        {
            TaskService taskServ = new TaskService(_userToken);
            CollectionConverter converter = new CollectionConverter();
            Obvetro.Workflow.AppService.Task selTask = taskServ.Select(task_sid)[0];
            NotificationTemplateService nTemplServ = new NotificationTemplateService(_userToken);
            TaskTypeService ttServ = new TaskTypeService(_userToken);
            // First throws if the task's TaskTypeSID is missing from the cached type list.
            Obvetro.Workflow.AppService.TaskType tType = ttServ.ListCached().First(t => t.SID == selTask.TaskTypeSID);
            Obvetro.Workflow.AppService.NotificationTemplate nTempl = nTemplServ.GetTemplate(tType.Name);
            // The template's Subject and Body become the pairs NotifySubj (index 0) and NotifyBody
            // (index 1). The body replacement below relies on that order.
            List<object[]> kvNotification = converter.ConvertObjectToKeyValArray(nTempl, new string[] {
                "Subject=>NotifySubj", "Body=>NotifyBody",
            }).ToList();
            // A body with neither "<pre>" nor "<br />" (any case) is treated as plain text. Its
            // newlines become "<br />" so the line breaks survive HTML format, e.g.
            // "Hello\nThanks" becomes "Hello<br />Thanks".
            if (nTempl.Body.IndexOf("<pre>", StringComparison.OrdinalIgnoreCase) == -1 &&
                nTempl.Body.IndexOf("<br />", StringComparison.OrdinalIgnoreCase) == -1)
                kvNotification[1][1] = nTempl.Body.Replace("\n", "<br />");
            // The SID pair tells UpdateTaskNotification which task to change.
            kvNotification.Add(new object[] {
                "SID", task_sid
            });
            // The format is sent by name, matching the form GetTaskNotification emits.
            kvNotification.Add(new object[] {
                "EmailFormat", EmailFormat.HTML.ToString()
            });
            // The empty URL and sender overrides clear any values set earlier.
            kvNotification.Add(new object[] {
                "EmailUrlOverride", string.Empty
            });
            kvNotification.Add(new object[] {
                "EmailFromOverride", string.Empty
            });

            // Saving goes through SaveTaskNotification, so the reply is the reloaded notification,
            // not the pairs built here.
            return SaveTaskNotification(kvNotification.ToArray());
        }

        /// <summary>
        /// Hands the pairs to UpdateTaskNotification, then returns a fresh GetTaskNotification read
        /// of the saved task.
        /// </summary>
        public object[][] SaveTaskNotification(object[][] notificationSettings)
        {
            Obvetro.Workflow.AppService.Task tsk = new TaskService(_userToken).UpdateTaskNotification(notificationSettings);
            return GetTaskNotification(tsk.SID);
        }

        /// <summary>
        /// Renders prefillFormat as black text on a yellow box with a one-pixel black border and
        /// returns it as a PNG stream. Size is in pixels and defaults to 11; font defaults to
        /// Tahoma. A non-numeric size makes int.Parse throw.
        /// </summary>
        public System.IO.Stream GetNotificationPrefillIcon(string prefillFormat, string font, string size)
        {
            Bitmap bm = new Bitmap(1, 1);
            int w = 0;
            int h = 0;
            int s = string.IsNullOrEmpty(size) ? 11 : int.Parse(size);
            if (string.IsNullOrEmpty(font)) font = "Tahoma";
            Font f = new Font(font, s, FontStyle.Regular, GraphicsUnit.Pixel);
            // The 1x1 bitmap exists only to get a Graphics object for measuring the text.
            Graphics workingGraphic = Graphics.FromImage(bm);

            // Width gets 5 pixels of padding and both casts truncate, e.g. a measured 40.7 x 13.2
            // yields a 45 x 13 image.
            w = (int)workingGraphic.MeasureString(prefillFormat, f).Width + 5;
            h = (int)workingGraphic.MeasureString(prefillFormat, f).Height;
            workingGraphic.Dispose();

            // The 1x1 measuring bitmap is released once the sized copy is made.
            using (Bitmap measureBM = bm)
                bm = new Bitmap(measureBM, new Size(w, h));

            // The resized copy's contents are irrelevant because Clear paints the whole surface
            // yellow.
            Graphics backDrop = Graphics.FromImage(bm);
            backDrop.Clear(Color.Yellow);
            // The rectangle spans w-1 by h-1 so its right and bottom edges fall on the last pixel
            // column and row instead of outside the image.
            using (Pen pen = new Pen(Color.Black, 1))
                backDrop.DrawRectangle(pen, new Rectangle(0, 0, w - 1, h - 1));
            backDrop.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

            using (SolidBrush brush = new SolidBrush(Color.Black))
                backDrop.DrawString(prefillFormat, f, brush, 0, 0);
            backDrop.Flush();
            backDrop.Dispose();
            f.Dispose();

            // The caller receives the stream still open and owns it.
            MemoryStream stream = new MemoryStream();
            try
            {
                /*** work around for a gdi bitmap bug reported by microsoft ***/
                using (Bitmap newBM = new Bitmap(bm))
                    newBM.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                // Rewinding lets the caller read the PNG from the start.
                stream.Position = 0;
            }
            catch (Exception exp)
            {
                // Save errors are logged rather than thrown, so the caller still receives the
                // stream.
                new ExceptionLogger().LogError(exp);
            }
            // bm is disposed only after its copy has been saved.
            bm.Dispose();

            return stream;
        }
        #endregion

        #region Task Methods
        /// <summary>
        /// Builds a grid of the process's tasks with a header row. Non-launch tasks (rank other
        /// than Initialization) come out ordered by ID with several columns left null. Launch tasks
        /// carry full detail and can be sorted by any Task property named in sort.
        /// </summary>
        public ObjectArrayList ListTasksWithDetail(string process_sid, string sort, string dir)
        {
            TaskTypeService ttServ = new TaskTypeService(_userToken);
            TaskTypeList taskTypes = ttServ.ListCached();

            // A missing "task_types" entry in the AppDomain data leaves ttMaps null, and the
            // ForEach below then throws.
            List<TaskTypeMapping> ttMaps = AppDomain.CurrentDomain.GetData("task_types") as List<TaskTypeMapping>;

            // Copies ExecutionMode and IsConfigurable from each mapping onto the type with the
            // same SID (case-insensitive) in the list ListCached returned. The launch rows below
            // read these values from that same list.
            ttMaps.ForEach(delegate(TaskTypeMapping m)
            {
                Obvetro.Workflow.AppService.TaskType t = taskTypes.Where(tt =>
                        tt.SID.Equals(m.TaskType.SID, StringComparison.OrdinalIgnoreCase)
                    ).FirstOrDefault();
                if (t != null)
                {
                    t.ExecutionMode = m.TaskType.ExecutionMode;
                    t.IsConfigurable = m.TaskType.IsConfigurable;
                }
            });
            TaskService taskServ = new TaskService(_userToken);
            List<Obvetro.Workflow.AppService.Task> tasks = null;
            tasks = taskServ.List(process_sid);

            List<object[]> lstTasks = new List<object[]>();

            lstTasks.Add(new object[]{
                "SID", "ID", "Name", "TaskTypeName", "TaskTypeSID", "TaskQueueRank", "Configured", "Recipients", "ExecutionMode", "IsConfigurable", "CreatedDate", "ModifiedDate"
            });

            // For these rows, ID, Configured, Recipients, ExecutionMode and IsConfigurable are
            // left null.
            lstTasks.AddRange(tasks.Where(t => t.TaskQueueRank != TaskQueueRank.Initialization)
                .OrderBy(t => t.ID).Select(t => new object[]{
                        t.SID, null, t.Name, t.TaskTypeName, t.TaskTypeSID, t.TaskQueueRank.ToString(), null, null, null, null, t.CreatedDate, t.ModifiedDate
                    }));

            // Only tasks ranked Initialization get the full detail columns.
            var filtered = tasks.Where(t => t.TaskQueueRank == TaskQueueRank.Initialization);
            if (!string.IsNullOrEmpty(sort))
            {
                // The name must match a public Task property exactly, since GetProperty is
                // case-sensitive here. An unknown name yields null and fails once the sort runs.
                // With sort given, a null dir throws.
                var sortProperty = typeof(Obvetro.Workflow.AppService.Task).GetProperty(sort);
                if (dir.Equals("desc", StringComparison.OrdinalIgnoreCase))
                    filtered = filtered.OrderByDescending(t => sortProperty.GetValue(t, null));
                else
                    filtered = filtered.OrderBy(t => sortProperty.GetValue(t, null));
            }

            // Launch tasks go in at index 2, after the header row at 0 and the first non-launch
            // row at 1 (after the header alone when there is no non-launch row). This depends on
            // the non-launch rows having been added first.
            lstTasks.InsertRange(Math.Min(2, lstTasks.Count), filtered.Select(t => new object[]{
                    t.SID, t.ID, t.Name, 
                    (t.PersistentTask ? t.TaskTypeName + 
                        " (Request Record)" : t.TaskTypeName), 
                    t.TaskTypeSID, t.TaskQueueRank.ToString(), 
                    t.IsConfigured, t.HasRecipients, 
                    taskTypes.Where(tt => tt.SID.Equals(t.TaskTypeSID, StringComparison.OrdinalIgnoreCase)).First().ExecutionMode.ToString(), 
                    taskTypes.Where(tt => tt.SID.Equals(t.TaskTypeSID, StringComparison.OrdinalIgnoreCase)).First().IsConfigurable, 
                    t.CreatedDate, t.ModifiedDate
                }));

            // Each launch row looks up its type twice with First, which throws if the task's type
            // SID is absent from taskTypes.
            ObjectArrayList output = new ObjectArrayList()
            {
                Items = lstTasks.ToArray()
            };
            // The count leaves out the header row, e.g. 3 non-launch and 2 launch tasks give 6
            // rows and a TotalItemCnt of 5.
            output.TotalItemCnt = lstTasks.Count - 1;
            output.ColumnHeaders = true;

            return output;
        }

        /// <summary>
        /// Lists the process's tasks whose type SID equals one fixed value (case-insensitive), as
        /// [SID, Name, TaskTypeSID] rows. Include "2" makes ListProcessTasks use the full list with
        /// no removals, and its name ordering carries through.
        /// </summary>
        public object[][] ListFormProcessTasks(string process_sid)
        {
            return ListProcessTasks(process_sid, "2", null)
                .Select(o => new Obvetro.Workflow.AppService.Task()
                {
                    SID = o[0] as string,
                    Name = o[1] as string,
                    TaskTypeSID = o[2] as string
                })
                .ToList()
                .Where(t =>
                    t.TaskTypeSID.Equals("b5aa194f-6a24-4c3e-949b-327413961ae8", StringComparison.OrdinalIgnoreCase)
                )
                .Select(t => new object[] {
                    t.SID, t.Name, t.TaskTypeSID
                })
                .ToArray();
        }

        /// <summary>
        /// The include level widens the source and then trims it. Empty, 0 or 1 uses List. 2 uses
        /// FullList. 3 also drops two fixed task types. 4 or more also drops system task types.
        /// Levels are cumulative, so "4" applies both removals; a non-numeric value makes int.Parse
        /// throw.
        /// </summary>
        public object[][] ListProcessTasks(string process_sid, string include, string tasktypefilter)
        {
            int i = 0;
            if (!string.IsNullOrEmpty(include))
                i = int.Parse(include);

            TaskTypeService ttServ = new TaskTypeService(_userToken);
            TaskTypeList taskTypes = ttServ.List();
            TaskService taskServ = new TaskService(_userToken);
            List<Obvetro.Workflow.AppService.Task> tasks = null;

            if (i > 1)
            {
                tasks = taskServ.FullList(process_sid);
                if (i > 2)
                {
                    tasks.RemoveAll(delegate(Obvetro.Workflow.AppService.Task t)
                    {
                        // Exact, case-sensitive comparison against two fixed type SIDs.
                        return (
                           t.TaskTypeSID.Equals("35b989bf-bc68-487a-b1bb-d225b1ee6057") || 
                           t.TaskTypeSID.Equals("aa00f5eb-39de-407f-ba68-1ea3f24c7dc5"));
                    });
                }
                if (i > 3)
                {
                    tasks.RemoveAll(delegate(Obvetro.Workflow.AppService.Task t)
                    {
                        // A task is dropped when any type in taskTypes with its SID has IsSystem
                        // set.
                        return taskTypes.Exists((tt) => tt.SID.Equals(t.TaskTypeSID) && tt.IsSystem);
                    });
                }
            }
            else
            {
                tasks = taskServ.List(process_sid);
            }

            if (!string.IsNullOrEmpty(tasktypefilter))
            {
                // Filter entries are lowercased and split on commas or pipes. A task is kept when
                // its lowercased type name, or its type SID as stored, equals one of the entries.
                string[] taskTypesArr = tasktypefilter.ToLowerInvariant().Split(',', '|');
                tasks = tasks.Where(
                    t => Array.IndexOf(taskTypesArr, t.TaskTypeName.ToLowerInvariant()) != -1 ||
                        Array.IndexOf(taskTypesArr, t.TaskTypeSID) != -1).ToList();
            }

            // Rows are [SID, Name, TaskTypeSID] ordered by task name; ListFormProcessTasks reads
            // them by these positions.
            return tasks.OrderBy(t => t.Name)
                .Select(t => new object[] {
                    t.SID,
                    t.Name,
                    t.TaskTypeSID
                }).ToArray();
        }

        /// <summary>
        /// Returns one [ObjectKey, Name, DataType name] row per condition field of source, in
        /// service order. No fields give an empty array.
        /// </summary>
        public object[][] RuleProperties(string source)
        {
            ConditionService condServ = new ConditionService(_userToken);

            List<ConditionField> fields = condServ.GetConditionFields(source);
            object[][] output = new object[fields.Count][];
            for (int i = 0; i < fields.Count; i++)
            {
                output[i] = new object[] { 
                fields[i].ObjectKey, 
                fields[i].Name, 
                fields[i].DataType.ToString() 
            };
            }
            return output;
        }

        /// <summary>
        /// Creates or updates a condition from [name, value] pairs, with an optional second
        /// condition linked as its match condition. The presence of a "SID" key chooses update over
        /// insert. Either way, the process is then marked modified by the current user.
        /// </summary>
        public Condition UpdateRule(string process_sid, string task_sid, object[][] ruleProperties)
        {
            ConditionService condServ = new ConditionService(_userToken);

            TaskService taskServ = new TaskService(_userToken);
            List<Obvetro.Workflow.AppService.Task> tasks = taskServ.FullList(process_sid);

            // A duplicate name in ruleProperties makes ToDictionary throw.
            Dictionary<string, object> props = ruleProperties.ToDictionary(o => o[0].ToString(), o => o[1]);
            Obvetro.Workflow.AppService.Condition cond = new Obvetro.Workflow.AppService.Condition();

            FieldMapper.MapFieldsToObject(props, cond);

            // A condition with a RecipientSID is a recipient rule; without one it is a transition
            // rule.
            cond.ConditionType = ((cond.RecipientSID == null) ? Obvetro.Workflow.AppService.ConditionType.Transition : Obvetro.Workflow.AppService.ConditionType.Recipient);
            // The primary condition takes MatchOrder 0 and its match condition 1; ReorderRules
            // uses MatchOrder > 0 to tell the two apart.
            cond.MatchOrder = 0;
            cond.DestinationTaskSID = task_sid;
            if (props.ContainsKey("Source"))
            {
                cond.ReferenceID = props["Source"] as string;
                // ParentRefID comes from the task whose SID equals Source. A Source matching no
                // task in the full list leaves FirstOrDefault null, and reading ParentTaskSID then
                // throws.
                cond.ParentRefID = tasks.Where(t => t.SID.Equals(cond.ReferenceID)).FirstOrDefault().ParentTaskSID;
            }

            // The indexer throws if no "SourceType" pair was sent.
            cond.FieldType = props["SourceType"] as string;
            cond.ReferenceType = ConditionReferenceType.Task;

            // Process data object sources refer to the process and take their field from
            // DataObjectAttribute, which must then be present.
            if (cond.FieldType == "Process_Data_Object")
            {
                cond.ReferenceType = ConditionReferenceType.Process;
                cond.Field = props["DataObjectAttribute"] as string;
            }
            if (props.ContainsKey("RuleDataType") && props["RuleDataType"] != null)
            {
                // The data type name is matched ignoring case, e.g. "datetime" parses to DateTime.
                cond.DataType = (ConditionDataType)Enum.Parse(typeof(ConditionDataType), props["RuleDataType"] as string, true);
            }
            // The match condition starts as an insert copy of the primary. It then gets MatchOrder
            // 1 and its own source type, source, parent reference and field.
            if (props.ContainsKey("MSourceType"))
            {
                Obvetro.Workflow.AppService.Condition c = new Obvetro.Workflow.AppService.Condition();
                c = cond.GetCopyForInsert() as Obvetro.Workflow.AppService.Condition;
                c.MatchOrder = 1;

                c.FieldType = props["MSourceType"] as string;
                if (props.ContainsKey("MSource"))
                {
                    c.ReferenceID = props["MSource"] as string;

                    if (c.ReferenceID != null)
                    {
                        c.ParentRefID = tasks.Where(t => t.SID.Equals(c.ReferenceID)).FirstOrDefault().ParentTaskSID;
                    }
                }
                // A missing MField leaves the match condition's field null rather than inheriting
                // the primary's.
                c.Field = props.ContainsKey("MField") ? props["MField"] as string : null;
                cond.MatchCondition = c;
            }

            if (!props.ContainsKey("SID"))
            {
                Obvetro.Workflow.AppService.ConditionList currConds = cond.RecipientSID != null ? 
                    condServ.List(cond.RecipientSID) : condServ.List(task_sid, cond.DestinationAction);

                // A new rule goes after the existing ones. It counts only conditions with an empty
                // MatchGuid in the same recipient list or task and action list, e.g. three such
                // conditions give Ordinal 4.
                cond.Ordinal = currConds.Where(cn => string.IsNullOrEmpty(cn.MatchGuid)).Count() + 1;
                // The match condition shares the primary's ordinal so the pair stays together in
                // ordering.
                if (cond.MatchCondition != null)
                    cond.MatchCondition.Ordinal = cond.Ordinal;

                cond = condServ.Insert(cond);
            }
            else
            {
                cond = condServ.Update(cond);
            }

            // The process is marked modified whether the condition was inserted or updated.
            condServ.SetModified("Process", process_sid, _userToken.UserID);
            return Condition.Converter.Import(cond);
        }

        /// <summary>
        /// Renumbers conditions in one list: a recipient's list, or a task's list for one
        /// transition action. With rule.SID null, it closes gaps, as after a delete. With a SID, it
        /// moves that rule to rule.Ordinal and shifts the rules between its old and new positions.
        /// Each changed condition is saved through UpdateOrder.
        /// </summary>
        public object[][] ReorderRules(string process_sid, string task_sid, Condition rule)
        {
            ConditionService condServ = new ConditionService(_userToken);

            ConditionList conds = new ConditionList();
            if (rule.ConditionType == Contracts.ConditionType.Recipient)
            {
                conds = condServ.List(rule.RecipientSID);
            }
            else
            {
                conds = condServ.List(task_sid, (TransitionType)rule.DestinationAction);
            }

            int prevOrdinal = 0;

            if (rule.SID != null)
            {
                // Single throws unless exactly one condition in the list has rule.SID.
                Obvetro.Workflow.AppService.Condition cond = conds.Single(c => c.SID == rule.SID);
                prevOrdinal = cond.Ordinal;
            }
            int lastOrdinal = 0;

            conds.ForEach(c =>
            {
                // Gap closing walks the list in the order returned, so it depends on that order
                // being by ordinal. A condition with MatchOrder > 0 takes the ordinal of the one
                // before it. Any other condition more than one above the previous is pulled down
                // to previous + 1, e.g. ordinals 1, 3, 4 become 1, 2, 3.
                if (rule.SID == null)
                {
                    if (c.MatchOrder > 0)
                    {
                        c.Ordinal = lastOrdinal;
                        condServ.UpdateOrder(c);
                    }
                    else if (c.Ordinal - lastOrdinal > 1)
                    {
                        c.Ordinal = lastOrdinal + 1;
                        condServ.UpdateOrder(c);
                    }
                }
                else if (c.SID == rule.SID || c.SID == rule.MatchGuid)
                {
                    // The moved rule and the condition whose SID equals its MatchGuid both take
                    // the new ordinal.
                    c.Ordinal = rule.Ordinal;
                    condServ.UpdateOrder(c);
                }
                else if (rule.Ordinal - prevOrdinal > 0 && c.Ordinal > prevOrdinal && c.Ordinal <= rule.Ordinal)
                {
                    c.Ordinal--;
                    condServ.UpdateOrder(c);
                }
                else if (rule.Ordinal - prevOrdinal < 0 && c.Ordinal >= rule.Ordinal && c.Ordinal < prevOrdinal)
                {
                    c.Ordinal++;
                    condServ.UpdateOrder(c);
                }
                // lastOrdinal takes the value after any change, which the gap rule for the next
                // condition relies on.
                lastOrdinal = c.Ordinal;
            });

            // ListRules gets the recipient SID, so a recipient rule lists that recipient's
            // conditions and a transition rule lists the task's conditions for its action.
            return ListRules(process_sid, task_sid, rule.DestinationAction.ToString(), rule.RecipientSID);
        }

        /// <summary>
        /// Saves each rule's group start and end flags and BWLink name. It picks recipient or
        /// transition type by whether RecipientSID is set.
        /// </summary>
        public object[][] UpdateRuleGrouping(string process_sid, string task_sid, IEnumerable<Condition> rules)
        {
            ConditionService condServ = new ConditionService(_userToken);
            rules.ToList().ForEach(rule =>
            {
                condServ.UpdateGrouping(rule.SID, rule.GroupStart, rule.GroupEnd, rule.BWLink.ToString(),
                rule.RecipientSID == null ? Obvetro.Workflow.AppService.ConditionType.Transition : Obvetro.Workflow.AppService.ConditionType.Recipient);
            });

            // The refreshed list comes from the first rule's action and recipient, so all rules
            // are expected to share one list. An empty sequence makes First throw.
            return ListRules(process_sid, task_sid, rules.First().DestinationAction.ToString(), rules.First().RecipientSID);
        }

        /// <summary>
        /// Deletes the rules one by one, each with its own renumbering. Only the last listing is
        /// returned, and an empty rule_sids returns null.
        /// </summary>
        public object[][] DeleteRules(string process_sid, string task_sid, string rule_type, string[] rule_sids)
        {
            object[][] output = null;
            foreach (string rule_sid in rule_sids)
            {
                output = DeleteRule(process_sid, task_sid, rule_sid, rule_type);
            }

            return output;
        }

        public object[][] DeleteRule(string process_sid, string task_sid, string rule_sid, string conditionType)
        {
            ConditionService condServ = new ConditionService(_userToken);
            // The type is parsed by name or number, case-sensitively; null means value 0.
            Obvetro.Workflow.AppService.ConditionType tType = (Obvetro.Workflow.AppService.ConditionType)Enum.Parse(typeof(Obvetro.Workflow.AppService.ConditionType), conditionType ?? "0");
            // The condition is read before deletion so its action and recipient are still known
            // for renumbering the rest of its list.
            Obvetro.Workflow.AppService.Condition cond = condServ.Select(rule_sid, tType)[0];
            condServ.Delete(rule_sid, tType);

            // The Condition passed has no SID, so ReorderRules closes the gap the deleted rule
            // left.
            return ReorderRules(process_sid, task_sid,
                new Condition()
                {
                    DestinationAction = (Contracts.TransitionType)cond.DestinationAction,
                    ConditionType = (Contracts.ConditionType)tType,
                    RecipientSID = cond.RecipientSID
                });
        }

        /// <summary>
        /// Same type parsing as DeleteRule, returning the first matching condition as a contract
        /// condition.
        /// </summary>
        public Condition SelectRule(string rule_sid, string conditionType)
        {
            ConditionService condServ = new ConditionService(_userToken);
            Obvetro.Workflow.AppService.ConditionType tType = (Obvetro.Workflow.AppService.ConditionType)Enum.Parse(typeof(Obvetro.Workflow.AppService.ConditionType), conditionType ?? "0");
            Obvetro.Workflow.AppService.Condition cond = condServ.Select(rule_sid, tType)[0];

            return Condition.Converter.Import(cond);
        }

        /// <summary>
        /// Returns one 13-column display row per condition, in list order. When recip_sid is set
        /// the recipient's conditions are listed and type is ignored; otherwise the task's
        /// conditions for the parsed transition type are listed.
        /// </summary>
        public object[][] ListRules(string process_sid, string task_sid, string type, string recip_sid)
        {
            ConditionService condServ = new ConditionService(_userToken);
            TaskService taskServ = new TaskService(_userToken);
            RoleService roleServ = new RoleService(_userToken);
            QuestionService qstnServ = new QuestionService(_userToken);
            TaskMappingService taskMappingServ = new TaskMappingService(_userToken);
            GroupService groupServ = new GroupService(_userToken);
            LanguageService langServ = new LanguageService(_userToken);
            var langList = langServ.List();

            // A null type parses as value 0; a name is matched case-sensitively.
            TransitionType tType = (TransitionType)Enum.Parse(typeof(TransitionType), type ?? "0");
            ConditionList conds = new ConditionList();
            if (string.IsNullOrEmpty(recip_sid))
            {
                conds = condServ.List(task_sid, tType);
            }
            else
            {
                conds = condServ.List(recip_sid);
            }

            List<ConditionField> requestConditionFields = condServ.GetConditionFields("Request");
            List<ConditionField> contactConditionFields = condServ.GetConditionFields("Contact");

            int rulecount = 0;
            object[][] formattedRules = new object[conds.Count][];

            // The anonymous object only names column positions so the row writes below read as
            // rule.Source instead of 3.
            var rule = new
            {
                SID = 0,
                MatchOrder = 1,
                Ordinal = 2,
                Source = 3,
                SourceType = 4,
                Field = 5,
                Condition = 6,
                Type = 7,
                DataType = 8,
                Prefill = 9,
                PrefillType = 10,
                ApplyNot = 11,
                MatchGuid = 12
            };

            // The full task list of the process is used to turn a condition's ReferenceID into a
            // task name.
            var launchTasks = taskServ.FullList(process_sid);

            // The delegate writes the row at rulecount and then advances it, so rows follow the
            // order ForEach visits conditions.
            Action<Obvetro.Workflow.AppService.Condition> formatRule = delegate(Obvetro.Workflow.AppService.Condition c)
            {
                // The MatchOrder column is always written as 0 here.
                formattedRules[rulecount] = new object[] { 
               c.SID,
               0,
               c.Ordinal,
               c.ReferenceID,
               c.FieldType,
               c.Field,
               c.Operator,
               c.AddtValueType,
               c.DataType,
               c.Value,
               c.PrefillType,
               c.ApplyNot,
               c.MatchGuid
            };
                // Conditions with a parent reference are task-sourced. A field in the request
                // catalog shows that field's name and type as its source.
                if (c.ParentRefID != null)
                {
                    object refObj = requestConditionFields.Where(f => f.ObjectKey.Equals(c.Field)).FirstOrDefault();
                    if (refObj != null)
                    {
                        formattedRules[rulecount][rule.Source] = (refObj as ConditionField).Name;
                        formattedRules[rulecount][rule.SourceType] = (refObj as ConditionField).Type;
                    }
                    else
                    {
                        Obvetro.Workflow.AppService.Task t = launchTasks.Where(o => o.SID.Equals(c.ReferenceID)).FirstOrDefault();
                        object obj = requestConditionFields.Where(f => f.ObjectKey.Equals(c.Field)).FirstOrDefault();
                        if (t != null)
                            formattedRules[rulecount][rule.Source] = t.Name;

                        if (obj != null)
                        {
                            formattedRules[rulecount][rule.Field] = (obj as ConditionField).Name;
                            RoleService tRoleServ = new RoleService(_userToken);
                            DataTable tasks = tRoleServ.ListByTask((t as Obvetro.Workflow.AppService.Task).SID);
                            List<string> ignoreStackFields = new List<string>()
                        {
                            "i.PROCESS_ID", "i.PROCESS_NUMBER"
                        };

                            if (!ignoreStackFields.Contains((obj as ConditionField).ObjectKey))
                            {
                                while (tasks.Rows.Count > 0)
                                {
                                    formattedRules[rulecount][rule.Source] = formattedRules[rulecount][rule.Source] + " (" + (tasks.Rows[0]["RoleName"] as string) + ")";
                                    tasks = tRoleServ.ListByTask((tasks.Rows[0]["TaskSID"] as string));
                                    formattedRules[rulecount][rule.SourceType] = "Role";
                                }
                                formattedRules[rulecount][rule.SourceType] = "Task";
                            }
                            else
                            {
                                formattedRules[rulecount][rule.SourceType] = "Task_Attribute";
                            }
                        }
                        // For a non-launch source task, the field column shows the task mapping
                        // text whose KeyID equals the condition's field, if one exists.
                        if (t != null && t.TaskQueueRank != TaskQueueRank.Initialization)
                        {
                            var arrMappings = taskMappingServ.List(t.SID).Select(m => new object[] { m.Text, m.KeyID }).ToArray();
                            var reference = arrMappings.Where(map => map[1].Equals(c.Field)).FirstOrDefault();
                            if (reference != null)
                            {
                                formattedRules[rulecount][rule.Field] = reference[0];
                            }
                        }
                    }
                }
                else
                {
                    // Other conditions show "SourceName:" plus the language name when Field is a
                    // language SID, or the raw Field otherwise.
                    var lang = langList.Find(l => l.SID.Equals(c.Field));

                    formattedRules[rulecount][rule.Field] = c.SourceName + ":" + (lang == null ? c.Field : lang.LanguageName);
                    // Only when ReferenceID is a contact field key, the label is cut back from its
                    // second dot.
                    if (contactConditionFields.Where(f => f.ObjectKey.Equals(c.ReferenceID)).FirstOrDefault() != null)
                    {
                        //// Contact.Comments.1.Body
                        if (formattedRules[rulecount][rule.Field] != null)
                        {
                            string point = formattedRules[rulecount][rule.Field] as string;
                            // The label is cut at its second dot, e.g.
                            // "Src:Contact.Comments.1.Body" gives ".1.Body", which falls to the
                            // last branch and becomes "1.Body". A remainder of two characters such
                            // as ".5" becomes "5: Latest".
                            int pos = point.IndexOf('.', point.IndexOf('.') + 1);
                            if (pos != -1)
                            {
                                point = point.Substring(pos);
                                if (point.Length == 2)
                                {
                                    formattedRules[rulecount][rule.Field] = point.Substring(point.IndexOf('.') + 1) + ": Latest";
                                }
                                else if (point.StartsWith(".Comments.All Index"))
                                {
                                    formattedRules[rulecount][rule.Field] = "Comment Index:" + point.Substring(18);
                                }
                                else if (point.StartsWith(".Attachments.All Index"))
                                {
                                    formattedRules[rulecount][rule.Field] = "Attachment Index:" + point.Substring(18);
                                }
                                else
                                {
                                    formattedRules[rulecount][rule.Field] = point.Substring(point.IndexOf('.') + 1);
                                }
                            }
                        }
                    }

                    // The MatchGuid column is replaced with a readable recipient: a group name, a
                    // process role name, or a mapping's text, chosen by the MSRecipient prefix.
                    if (!string.IsNullOrEmpty(c.MSRecipient))
                    {
                        if (c.MSRecipient.Substring(0, 6) == "Group:")
                        {
                            var group = groupServ.Select(c.MSRecipient.Substring(6))[0];
                            formattedRules[rulecount][rule.MatchGuid] = "Group:" + group.Name;
                        }
                        else if (c.MSRecipient.Substring(0, 5) == "Role:")
                        {
                            var role = roleServ.ProcessRolesList(process_sid, "").Where(r => r.SID == c.MSRecipient.Substring(5)).FirstOrDefault();
                            formattedRules[rulecount][rule.MatchGuid] = "Role:" + role.Name;
                        }
                        else if (c.MSRecipient.StartsWith("Mapping==>"))
                        {
                            var mapping = taskMappingServ.Select(c.ReferenceID, c.MSRecipient.Substring(10));
                            formattedRules[rulecount][rule.MatchGuid] = "Recipient: " + mapping.Text;
                        }
                    }
                }
                
                // Nulls become empty strings so every output cell holds a value, and enum values
                // their names (the reply's serializer knows no enum types).
                int i = 0;
                for (i = 0; i < formattedRules[rulecount].Length; i++)
                {
                    if (formattedRules[rulecount][i] == null)
                        formattedRules[rulecount][i] = string.Empty;
                    else if (formattedRules[rulecount][i] is Enum)
                        formattedRules[rulecount][i] = formattedRules[rulecount][i].ToString();
                }
                // The Field and Prefill columns both end up as the contract condition's
                // FormatReferences, replacing the labels set above.
                formattedRules[rulecount][5] = ((Condition)Condition.Converter.Import(c)).FormatReferences;
                formattedRules[rulecount][9] = ((Condition)Condition.Converter.Import(c)).FormatReferences;
                // For a DateTime rule whose type column is ToDate or FromDate, the prefill becomes
                // a JavaScript Date constructor. The month is lowered by one because script months
                // count from 0, so month 3, day 5 at 14:30 gives "new Date(year,2,5,14,30)". An
                // unparsable Value makes DateTime.Parse throw.
                if (c.DataType == ConditionDataType.DateTime)
                {
                    string param = formattedRules[rulecount][rule.Type] as string;
                    if (param == "ToDate" || param == "FromDate")
                    {
                        DateTime dt = DateTime.Parse(c.Value);
                        formattedRules[rulecount][rule.Prefill] = string.Format(string.Format("new Date({0},{1},{2},{3},{4})", dt.Year, dt.Month - 1, dt.Day, dt.Hour, dt.Minute));
                    }
                }

                // Advancing here keeps every condition's row in its own slot of the array sized to
                // conds.Count.
                rulecount++;
            };

            // Formats the conditions in the order the service listed them.
            conds.ForEach(formatRule);

            return formattedRules;
        }
        #endregion

    }
}
