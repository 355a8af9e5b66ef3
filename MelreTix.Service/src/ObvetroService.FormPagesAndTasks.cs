/*
 * Exposes form-page, form and task operations of the service by wrapping the workflow
 * application-service classes. Each method builds a fresh service object from the shared
 * _userToken, calls it, and converts between workflow models and contract types through the
 * Converter classes. Many calls first check a permission on the Form object type and throw a plain
 * Exception with a message when it is denied. Reads of form pages enrich multi-choice questions
 * with their choices, configuration attributes and line-item columns taken from three further
 * services. Settings travel as object[][] where each inner array holds a name first and its value
 * after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MelreTix.Service.Contracts;
using Obvetro.Workflow.AppService;
using System.Data;
using System.Diagnostics;
using System.ServiceModel;
using ObjectType = Obvetro.Workflow.AppService.ObjectType;
using PermissionType = Obvetro.Workflow.AppService.PermissionType;
using TaskState = Obvetro.Workflow.AppService.TaskState;
using TaskAttribute = Obvetro.Workflow.AppService.TaskAttribute;
using FieldMapper = MelreTix.Service.Contracts.FieldMapper;
using Condition = Obvetro.Workflow.AppService.Condition;
using TransitionType = Obvetro.Workflow.AppService.TransitionType;
using ConditionOperator = Obvetro.Workflow.AppService.ConditionOperator;
using TaskQueueRank = Obvetro.Workflow.AppService.TaskQueueRank;



namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        #region Form Pages	
        //Retrieves all of the form pages from the provided form
        public List<FormPage> GetFormPages(string form_sid)
        {
            // Loads the pages of the form; the constant 1 is passed as the page argument even
            // though every page is listed.
            List<Obvetro.Workflow.AppService.FormBuilder.FormPage> pageModel = new Obvetro.Workflow.AppService.FormBuilder.FormPage.FormPageService(_userToken, form_sid, 1).GetFormPages();
            // retPages is built from pageModel in the same order, so the counter pcount below
            // points at the converted page that matches each source page.
            List<FormPage> retPages = new List<FormPage>(pageModel.Select(p => FormPage.Converter.Import(p))).ToList();
            int pcount = 0;
            // The three enrichment services are created once and reused for every question on
            // every page.
            Obvetro.Workflow.AppService.FormBuilder.QuestionChoice.QuestionChoiceService choiceSvc = new Obvetro.Workflow.AppService.FormBuilder.QuestionChoice.QuestionChoiceService(_userToken);
            Obvetro.Workflow.AppService.FormBuilder.QuestionAttributeService qAttSvc = new Obvetro.Workflow.AppService.FormBuilder.QuestionAttributeService(_userToken);
            Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumn.QuestionLineItemColumnService qColSvc = new Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumn.QuestionLineItemColumnService(_userToken);

            pageModel.ForEach(fp =>
            {
                // pcount is advanced only after all questions of a page are handled, so questions
                // on page N are looked up in retPages[N].
                fp.Questions.ForEach(q =>
                {
                    // A question counts as multi-choice when its type name contains "MultiChoice"
                    // in any letter case. For example, a type whose name is "multichoicelist"
                    // would match, and a plain text type would not.
                    if (q.QuestionType.ToString().IndexOf("MultiChoice", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        Obvetro.Workflow.AppService.FormBuilder.QuestionChoiceList choiceSvcList = choiceSvc.List(q);
                        Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumnList colList = qColSvc.List(q);
                        Obvetro.Workflow.AppService.FormBuilder.QuestionAttributeList qAttrList = qAttSvc.SelectAllAttributes(q.SID);
                        // Each enrichment looks up the converted question by SID. This relies on
                        // the converted page holding a question with the same SID as the source
                        // question.
                        retPages[pcount].Questions.Find(qf => qf.SID == q.SID).Choices = choiceSvcList.Select(c => QuestionChoice.Converter.Import(c)).ToList();
                        retPages[pcount].Questions.Find(qf => qf.SID == q.SID).ConfigAttributes = qAttrList.Select(c => QuestionAttribute.Converter.Import(c)).ToList();
                        retPages[pcount].Questions.Find(qf => qf.SID == q.SID).Columns = colList.Select(c => QuestionLineItemColumn.Converter.Import(c)).ToList();
                    }
                });
                pcount++;
            });

            return retPages;
        }


        /// <summary>
        /// 	Gets the layout of the form page
        /// </summary>
        /// <param name="form_sid">	The datatype is string. This value refers to the form sid.</param>
        /// <param name="page">			Signifies the page number that the layout is retrieved from</param>
        /// <param name="unformatted">Whether or not to send back the unformatted html</param>
        /// <returns>The layout for the specified form</returns>
        public object[][] GetFormPageLayout(string form_sid, string page, string unformatted)
        {
            // int.Parse throws a FormatException when page is not numeric, so the caller must send
            // a plain page number.
            Obvetro.Workflow.AppService.FormBuilder.FormPage.FormPageService fpSvc = new Obvetro.Workflow.AppService.FormBuilder.FormPage.FormPageService(_userToken, form_sid, int.Parse(page));
            Obvetro.Workflow.AppService.FormBuilder.FormPage fp = fpSvc.GetFormPage();
            // Any non-empty unformatted value, even "false", selects the default HTML. Only a null
            // or empty value returns the display HTML.
            string layoutHtml = string.IsNullOrEmpty(unformatted) ? fp.GetFormParser().GetFormDisplayHTML() : fp.GetFormParser().GetDefaultHTML();
            // Returns two name/value pairs. For page 2 the result looks like { {"PageNumber", 2},
            // {"Layout", html} }.
            return new object[][] { new object[] { "PageNumber", fp.PageNumber }, new object[] { "Layout", layoutHtml } };
        }

        public Stream SaveFormPageLayout(string form_sid, string page, Stream layoutStream, string importQuestions)
        {
            string layoutStr = null;

            // The whole request body is read as UTF-8 text before any service call is made.
            using (StreamReader sR = new StreamReader(layoutStream, System.Text.Encoding.UTF8))
            {
                layoutStr = sR.ReadToEnd();
                sR.Close();
            }

            Obvetro.Workflow.AppService.FormBuilder.FormPage.FormPageService fpSvc = new Obvetro.Workflow.AppService.FormBuilder.FormPage.FormPageService(_userToken, form_sid, int.Parse(page));
            Obvetro.Workflow.AppService.FormBuilder.FormPage fp = fpSvc.GetFormPage();

            // Questions are imported for any non-empty value other than "false" (compared ignoring
            // case). For example, "true" or "1" import questions, while "False" or an empty value
            // skip the import.
            if (!string.IsNullOrEmpty(importQuestions) && !importQuestions.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                // The import returns a rewritten layout string, and that string replaces the
                // submitted one before saving.
                layoutStr = new Obvetro.Workflow.AppService.FormBuilder.FormParser(fp).ImportQuestions(layoutStr);
            }

            fpSvc.SaveLayout(layoutStr);
            // The page is read again after SaveLayout so that the reply reports the page number as
            // stored.
            fp = fpSvc.GetFormPage();

            // The reply content type is passed on through the outgoing message properties under
            // the key "iapi_ctype".
            OperationContext.Current.OutgoingMessageProperties["iapi_ctype"] = "application/json";

            string responseStr = "{page: " + fp.PageNumber.ToString() + "}";

            // When a "callback" property is present and not null, the reply is wrapped as a script
            // call. For example, a callback of "cb" for page 3 gives "cb({page: 3});" instead of
            // "{page: 3}".
            if (OperationContext.Current.OutgoingMessageProperties.ContainsKey("callback") && OperationContext.Current.OutgoingMessageProperties["callback"] != null)
            {
                responseStr = (string)OperationContext.Current.OutgoingMessageProperties["callback"] + "(" + responseStr + ");";
            }

            MemoryStream ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(responseStr));
            // The position is reset to the start so that whoever reads the returned stream gets
            // the full reply text.
            ms.Position = 0;
            return ms;
        }

        /// <summary>
        /// Deletes the saved layout of the page, then reloads the page and returns its display HTML
        /// in the same two-pair shape that GetFormPageLayout uses.
        /// </summary>
        public object[][] RestoreDefaultLayout(string form_sid, string page)
        {
            Obvetro.Workflow.AppService.FormBuilder.FormPage.FormPageService fpSvc = new Obvetro.Workflow.AppService.FormBuilder.FormPage.FormPageService(_userToken, form_sid, int.Parse(page));
            fpSvc.RemoveLayout();
            Obvetro.Workflow.AppService.FormBuilder.FormPage fp = fpSvc.GetFormPage();
            return new object[][] { new object[] { "PageNumber", fp.PageNumber }, new object[] { "Layout", fp.GetFormParser().GetFormDisplayHTML() } };
        }

        /// <summary>
        /// Builds one contract page for a form and page index. It requires the ViewConfig
        /// permission on forms and throws when that permission is missing.
        /// </summary>
        private FormPage GetFormPage(string form_sid, int index)
        {
            FormPage retPage = null;
            Obvetro.Workflow.AppService.FormBuilder.FormPage.FormPageService fpSvc = new Obvetro.Workflow.AppService.FormBuilder.FormPage.FormPageService(_userToken, form_sid, index);

            if (fpSvc.CheckPermissions(ObjectType.Form, PermissionType.ViewConfig))
            {
                Contracts.Question.List pageQuestions = new Contracts.Question.List();
                Obvetro.Workflow.AppService.FormBuilder.FormPage fp = fpSvc.GetFormPage();
                List<Obvetro.Workflow.AppService.FormBuilder.Question> questions = fp.Questions;
                Obvetro.Workflow.AppService.FormBuilder.QuestionChoice.QuestionChoiceService choiceSvc = new Obvetro.Workflow.AppService.FormBuilder.QuestionChoice.QuestionChoiceService(_userToken);
                Obvetro.Workflow.AppService.FormBuilder.QuestionAttributeService qAttSvc = new Obvetro.Workflow.AppService.FormBuilder.QuestionAttributeService(_userToken);
                Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumn.QuestionLineItemColumnService qColSvc = new Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumn.QuestionLineItemColumnService(_userToken);

                // The questions are converted up front into pageQuestions.Items, and the loop
                // below fills in the multi-choice extras on those converted items by matching SID.
                pageQuestions.Items = new List<Contracts.Question>(questions.Select(q => Contracts.Question.Converter.Import(q)));

                questions.ForEach(q =>
                {
                    if (q.QuestionType.ToString().IndexOf("MultiChoice", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        Obvetro.Workflow.AppService.FormBuilder.QuestionChoiceList choiceSvcList = choiceSvc.List(q);
                        Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumnList colList = qColSvc.List(q);
                        Obvetro.Workflow.AppService.FormBuilder.QuestionAttributeList qAttrList = qAttSvc.SelectAllAttributes(q.SID);
                        Contracts.Question match = pageQuestions.Items.Find(qf => qf.SID == q.SID);
                        match.Choices = choiceSvcList.Select(c => QuestionChoice.Converter.Import(c)).ToList();
                        match.ConfigAttributes = qAttrList.Select(c => QuestionAttribute.Converter.Import(c)).ToList();
                        match.Columns = colList.Select(c => QuestionLineItemColumn.Converter.Import(c)).ToList();
                    }
                });

                // The page is converted from the source model, and its Questions list is then
                // replaced with the enriched list. Without this step the choices, attributes and
                // columns would be dropped.
                retPage = FormPage.Converter.Import(fp);
                retPage.Questions = pageQuestions.Items;
            }
            else { throw new Exception("Permission to view denied"); }

            return retPage;
        }
        #endregion

        #region Forms
        /// <summary>
        /// An empty or null SID means a new form, which needs the Create permission and is
        /// inserted. Any other SID is an update, which needs the Edit permission.
        /// </summary>
        public Form SaveForm(Form form)
        {
            Obvetro.Workflow.AppService.FormBuilder.Form.FormService frmSvc = new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(_userToken);
            Obvetro.Workflow.AppService.FormBuilder.Form frm = null;
            if (string.IsNullOrEmpty(form.SID))
            {
                if (frmSvc.CheckPermissions(ObjectType.Form, PermissionType.Create))
                {
                    frm = frmSvc.Insert(Form.Converter.Export(form));
                }
                else { throw new Exception("Permission to insert denied"); }
            }
            else if (frmSvc.CheckPermissions(ObjectType.Form, PermissionType.Edit))
            {
                frm = frmSvc.Update(Form.Converter.Export(form));
            }
            else
            {
                throw new Exception("Permission to update denied");
            }

            // The form returned by Insert or Update is converted back, so the caller gets the
            // stored values, such as the SID assigned to a new form.
            return Form.Converter.Import(frm);
        }



        /// <summary>
        /// Deletes the form with the provided SID. Throws if the form is referenced in a task configuration.
        /// </summary>
        /// <param name="form_sid">The Form SID.</param>
        /// <returns>The result of the delete</returns>
        public int DeleteForm(string form_sid)
        {
            // -1 serves as both the starting value and the delete result that means the form is
            // still referenced. The check below therefore throws whenever Delete reports -1.
            int ret = -1;
            Obvetro.Workflow.AppService.FormBuilder.Form.FormService frmSvc = new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(_userToken);
            if (frmSvc.CheckPermissions(ObjectType.Form, PermissionType.Delete))
            {
                // Only the SID is set on the model handed to Delete; no other form data is loaded.
                Obvetro.Workflow.AppService.FormBuilder.Form f = new Obvetro.Workflow.AppService.FormBuilder.Form();
                f.SID = form_sid;
                ret = frmSvc.Delete(f);
            }
            else { throw new Exception("Permission to delete denied"); }

            if (ret == -1)
            {
                throw new Exception("This form is referenced in a task configuration and cannot be deleted.");
            }
            
            return ret;
        }

        /// <summary>
        /// 	Copies the specified form.
        /// </summary>
        /// <param name="form_sid">The form SID.</param>
        /// <returns>
        /// The SID of the copied Form.
        /// </returns>
        public string CopyForm(string form_sid)
        {
            Form retForm = null;
            Obvetro.Workflow.AppService.FormBuilder.Form.FormService frmSvc = new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(_userToken);
            // The Create permission is checked first on the form itself. If that fails, it is
            // checked on the form's category, which Select looks up by SID.
            bool allowed = frmSvc.CheckPermissions(ObjectType.Form, form_sid, PermissionType.Create);
            if (!allowed)
            {
                allowed = frmSvc.CheckPermissions(ObjectType.Form, frmSvc.Select(form_sid).CategorySID, PermissionType.Create);
            }

            if (allowed)
            {
                // The source form is selected again here and passed to MakeCopy. The SID of the
                // copy is taken from the converted result.
                retForm = Form.Converter.Import(frmSvc.MakeCopy(frmSvc.Select(form_sid)));
            }
            else { throw new Exception("Unable to copy form.  Permission to create denied. "); }

            return retForm.SID;

        }

        /// <summary>
        /// 	Gets a count of tasks in which this form is embedded.
        /// </summary>
        /// <param name="form_sid">The form SID.</param>
        /// <returns>
        /// 	An integer value representing count of tasks referencing this form.
        /// </returns>
        public int GetFormTaskCount(string form_sid)
        {
            int retCount = 0;
            try
            {
                TaskAttributeService tSvc = new TaskAttributeService(_userToken);
                // Counts task attributes named "Form ID" whose value equals the form SID. Each
                // match is one task that references the form.
                List<TaskAttribute> taskMatches = (List<TaskAttribute>)tSvc.ListValueMatches("Form ID", form_sid);


                retCount = taskMatches.Count;
            }
            catch (Exception ex)
            {
                // The rethrown exception carries only the original message, so the original
                // exception type and stack trace do not reach the caller.
                throw new Exception(ex.Message);
            }
            return retCount;
        }

        /// <summary>
        /// 	Save updated form details (Designer settings only, no form attributes updated here).
        /// </summary>
        /// <param name="detailSettings">	An array of objects holding key/value pairs. In order to specify a key/value pair, the
        /// 	object should look like:{{propertyName1},{setting-value1}}, {{propertyName2}, {setting-value2}}, ...
        /// </param>
        /// <returns>
        /// 	An array of objects holding key/value pairs, the pairs will represent the same properties in the detailSettings argument
        /// </returns>
        public object[][] SaveFormDetail(object[][] detailSettings)
        {

            Obvetro.Workflow.AppService.FormBuilder.Form.FormService frmSvc = new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(_userToken);
            // The Edit permission is checked on forms in general, not on the SID inside
            // detailSettings.
            if (frmSvc.CheckPermissions(ObjectType.Form, PermissionType.Edit))
            {
                Obvetro.Workflow.AppService.FormBuilder.Form f = frmSvc.UpdateFormDetail(detailSettings);
                // The saved details are read back through GetFormDetail, so the reply reflects
                // what was stored rather than echoing the input.
                return GetFormDetail(f.SID);

            }
            else { throw new Exception("Permisssion to update denied"); }

        }

        /// <summary>
        /// Works like the update path of SaveForm but never inserts. The Edit permission is
        /// required even when the contract form has no SID.
        /// </summary>
        public Form UpdateForm(Form f)
        {
            Form retForm = null;
            Obvetro.Workflow.AppService.FormBuilder.Form.FormService frmSvc = new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(_userToken);
            if (frmSvc.CheckPermissions(ObjectType.Form, PermissionType.Edit))
            {
                Obvetro.Workflow.AppService.FormBuilder.Form formArg = Contracts.Form.Converter.Export(f);
                retForm = Form.Converter.Import(frmSvc.Update(formArg));
            }
            else { throw new Exception("Permisssion to update denied"); }

            return retForm;

        }
        #endregion //  Forms





        #region Tasks
        #region Task creation and updating
        /// <summary>
        /// 	Create a task instance and return the task model.
        /// </summary>
        /// <param name="process_sid">Process SID of the process that this task should be a part of.</param>
        /// <param name="taskProperties">	An array of objects holding key/value pairs. In order to specify a key/value pair, the
        /// 	object should look like:{{propertyName1},{setting-value1}}, {{propertyName2}, {setting-value2}}, ...
        /// </param>
        /// <returns>
        /// 	Returns an instance of a task.
        /// </returns>
        public Contracts.Task CreateTask(string process_sid, object[][] taskProperties)
        {
            Obvetro.Workflow.AppService.Task.TaskService tSvc = new Obvetro.Workflow.AppService.Task.TaskService(_userToken);
            Obvetro.Workflow.AppService.Task t = new Obvetro.Workflow.AppService.Task();
            // Turns each pair into a dictionary entry keyed by the name at index 0. Duplicate
            // names make ToDictionary throw an ArgumentException, and a pair shorter than two
            // entries fails at index 1.
            Dictionary<String, Object> nTaskArgs = taskProperties.ToDictionary(o => o[0].ToString(), o => o[1]);
            // The process is read from the cache only to copy its StyleTemplate onto the new task.
            Obvetro.Workflow.AppService.Process proc = new Obvetro.Workflow.AppService.Process.ProcessService(_userToken).SelectCached(process_sid);
            // Copies the matching entries onto the task's properties. Unknown keys such as
            // TransitionSID are still read directly from nTaskArgs below.
            FieldMapper.MapFieldsToObject(nTaskArgs, t);
            // Turns "&#39;" back into an apostrophe and "&#xa;" into a space, then trims the
            // result. For example, "Manager&#39;s review&#xa;" becomes "Manager's review". A null
            // or empty name becomes "UNNAMED TASK".
            t.Name = (!string.IsNullOrEmpty(t.Name)) ? t.Name.Replace("&#39;", "'").Replace("&#xa;"," ").Trim() : "UNNAMED TASK";
            t.ProcessID = process_sid;
            t.StyleTemplate = proc.StyleTemplate;

            Obvetro.Workflow.AppService.Transition tr = new Obvetro.Workflow.AppService.Transition();
            Condition copiedCondition = null;
            ConditionService condSvc = new ConditionService(_userToken);
            // With TransitionSID, the new task is placed on an existing transition. The new
            // transition starts at the same source task, and the matching condition of the old
            // destination is later moved onto the new task.
            if (nTaskArgs.ContainsKey("TransitionSID") )
            {
                TransitionService transSvc = new TransitionService(_userToken);
                var existingTransition = transSvc.Select(nTaskArgs["TransitionSID"] as string);

                // switching SourceTaskID from the source of the original transition to source of the copy task transition
                tr.SourceTaskID = existingTransition.SourceTaskID;

                // set to "do nothing" initially
                tr.SourceState = TaskState.None;
                
                // switching conditions to new point back to this SID
                copiedCondition = condSvc.List(existingTransition.DestinationTaskID, TransitionType.Initiating)
                    .Where(c =>  c.FieldType == "Task_State" && c.Operator == ConditionOperator.Is && c.Value == existingTransition.SourceState.ToString()
                    ).FirstOrDefault() ;

            }
            else if (nTaskArgs.ContainsKey("SourceTaskSID"))
            {
                // With SourceTaskSID, the task hangs off that source task. The source state is
                // Started when the source is the Initialization-rank task, and None otherwise.
                tr.SourceTaskID = nTaskArgs["SourceTaskSID"] as string;
                // First() throws an InvalidOperationException when no task has that SID.
                Obvetro.Workflow.AppService.Task sourceTask = tSvc.Select(tr.SourceTaskID).First();
                tr.SourceState = sourceTask.TaskQueueRank == TaskQueueRank.Initialization ? TaskState.Started : TaskState.None;
            }
            else
            {
                // With neither key, the task is created without any incoming transition.
                tr = null;
            }

            //Default Email Format
            t.EmailFormat = EmailFormat.HTML;

            //Default Request History
            t.ShowRequestHistory = true;
            // Together with the line above, this sets defaults after the field mapping, so these
            // values override any ShowRequestHistory or ExpandRequestHistory passed in
            // taskProperties.
            t.ExpandRequestHistory = true;

            if (tr != null)
            {
                t.Transitions.Add(tr);
            }

            // The task is reassigned from Insert so that its new SID is available for the
            // condition update below.
            t = tSvc.Insert(t,true);

            // The condition can only be repointed after the insert, because it needs the new
            // task's SID as its ReferenceID.
            if (copiedCondition != null )
            {
                copiedCondition.ReferenceID = t.SID;
                condSvc.Update(copiedCondition);
            }

            return Contracts.Task.Converter.Import(t);
        }

        /// <summary>
        /// 	Create a copy of the task and return the copy.
        /// </summary>
        /// <param name="task_sid">SID of the task to copy.</param>
        /// <param name="newName">Not used; the copy is named after the original task.</param>
        /// <param name="options">Not used.</param>
        /// <returns>The copied task</returns>
        public Contracts.Task CopyTask(string task_sid, string newName, String options)
        {
            Obvetro.Workflow.AppService.Task.TaskService tSvc = new Obvetro.Workflow.AppService.Task.TaskService(_userToken);
            // First() throws when the SID matches no task.
            Obvetro.Workflow.AppService.Task tskArg = tSvc.Select(task_sid).First();
            // The copy is always named from the source. For example, a task named "Approve" is
            // copied as "Copy of Approve".
            return Contracts.Task.Converter.Import(tSvc.MakeCopy(tskArg, "Copy of " + tskArg.Name));
        }

        /// <summary>
        /// 	Saves the time settings.
        /// </summary>
        /// <param name="timeSettings">An array of timesettings to save.</param>
        /// <returns>
        /// 	The task that was saved.
        /// </returns>
        public Contracts.Task SaveTimeSettings(object[][] timeSettings)
        {
            Obvetro.Workflow.AppService.Task.TaskService tSvc = new Obvetro.Workflow.AppService.Task.TaskService(_userToken);
            Obvetro.ObjConversionService.CollectionConverter cVert = new Obvetro.ObjConversionService.CollectionConverter();
            // valueDict must contain a RemindManager entry; without it the indexer below throws
            // KeyNotFoundException.
            Dictionary<string, object> valueDict = cVert.ConvertArrayToDictionary(timeSettings);
            // RemindManager is turned into "No" or "Yes". An empty value gives "No"; otherwise the
            // value must be a boxed int, with 0 giving "No" and, for example, 2 giving "Yes". Any
            // other boxed type fails the cast.
            if (string.IsNullOrEmpty(valueDict["RemindManager"].ToString()))
                valueDict["RemindManager"] = "No";
            else
                valueDict["RemindManager"] = ((int)valueDict["RemindManager"]) == 0 ? "No" : "Yes";

            // The service returns an object that is cast back to a task before conversion.
            Obvetro.Workflow.AppService.Task taskArg = (Obvetro.Workflow.AppService.Task)tSvc.UpdateTimeSettings(valueDict);
            return Contracts.Task.Converter.Import(taskArg);
        }
        #endregion Task creation and updating

        /// <summary>
        /// Gets the name of this task from the Database.
        /// </summary>
        /// <param name="task_sid">The task SID.</param>
        /// <returns>A string value of the task name.</returns>
        /// 
        public string GetTaskName(string task_sid)
        {
            Obvetro.Workflow.AppService.Task.TaskService tSvc = new Obvetro.Workflow.AppService.Task.TaskService(_userToken);
            // Indexing [0] throws when no task has that SID.
            return tSvc.Select(task_sid)[0].Name;
            
        }

        public Contracts.Task GetTask(string task_sid)
        {
            Obvetro.Workflow.AppService.Task.TaskService tSvc = new Obvetro.Workflow.AppService.Task.TaskService(_userToken);
            return Contracts.Task.Converter.Import(tSvc.Select(task_sid)[0]);
        }

        /// <summary>
        /// Delete Task
        /// </summary>
        /// <param name="task_sid">The task SID.</param>
        /// <returns>The result of the delete as a string.</returns>
        public string DeleteTask(string task_sid)
        {
            Obvetro.Workflow.AppService.Task.TaskService taskServ = new Obvetro.Workflow.AppService.Task.TaskService(_userToken);
            Obvetro.Workflow.AppService.Task taskArg = new Obvetro.Workflow.AppService.Task();
            taskArg.SID = task_sid;
            // The delete result is returned as its string form; only the SID is set on the model
            // sent to Delete.
            return taskServ.Delete(taskArg).ToString();
        }




        public int DeleteTasks(string[] task_sids)
        {
            Obvetro.Workflow.AppService.Task.TaskService taskServ = new Obvetro.Workflow.AppService.Task.TaskService(_userToken);
            foreach (string sid in task_sids)
            {
                taskServ.Delete(new Obvetro.Workflow.AppService.Task() { SID = sid });
            }
            // Returns how many SIDs were passed in, whatever each Delete call returned. For
            // example, three SIDs give 3.
            return task_sids.Length;
        }



        #region settings
        public Object[][] ListAdvancedSettings(string task_sid)
        {

            // Maps each task property name to its display label. The keys must be public property
            // names on the task type.
            Dictionary<String, String> settings = new Dictionary<String, String>();
            settings.Add("CancelProcessOnTimeout", "Cancel process if task times out");
            settings.Add("IndependentEval", "Allow task to be executed as a thread");
            settings.Add("LoopbackThread", "Any loopbacks to this task will initiate a new thread");
            settings.Add("PersistentTask", "Keep this task open throughout lifetime of request (Form Task Only)");
            Obvetro.Workflow.AppService.Task.TaskService tSvc = new Obvetro.Workflow.AppService.Task.TaskService(_userToken);
            Obvetro.Workflow.AppService.Task task = tSvc.Select(task_sid)[0];
            // One row is made per setting. Each row is {property name, label, current value}, so
            // four settings give four rows of three entries.
            Object[][] retObjs = new Object[settings.Keys.Count][];

            int count = 0;
            Type t = task.GetType();
            foreach (String key in settings.Keys)
            {
                // The current value is read by reflection; GetProperty returns null for a name the
                // task type lacks, and the GetValue call would then throw.
                Object[] tObj = new Object[3] { key, settings[key], t.GetProperty(key).GetValue(task, null) };
                retObjs[count] = tObj;
                ++count;
            }
            return retObjs;
        }

        public Object[][] ListAdvancedNotificationSettings(string task_sid)
        {

            // Same reflection-based listing as ListAdvancedSettings, but for the five
            // notification-related task properties.
            Dictionary<String, String> settings = new Dictionary<String, String>();
            settings.Add("IncludeAttachments", "Include attachments in notification");
            settings.Add("AttachmentsAsLinks", "Use hyperlinks instead of attaching files");
            settings.Add("NotifyPreviousTaskCompleter", "Notify all recipients, including completer of previous task");
            settings.Add("EmailUrlOverride", "Email Url Override");
            settings.Add("EmailFromOverride", "Email From Override");

            Obvetro.Workflow.AppService.Task.TaskService tSvc = new Obvetro.Workflow.AppService.Task.TaskService(_userToken);
            Obvetro.Workflow.AppService.Task task = tSvc.Select(task_sid)[0];
            Object[][] retObjs = new Object[settings.Keys.Count][];

            int count = 0;
            Type t = task.GetType();
            foreach (String key in settings.Keys)
            {
                Object[] tObj = new Object[3] { key, settings[key], t.GetProperty(key).GetValue(task, null) };
                retObjs[count] = tObj;
                ++count;
            }
            return retObjs;
        }

        public Object[][] ListRecipientSettings(string task_sid)
        {
            Obvetro.Workflow.AppService.Task.TaskService tSvc = new Obvetro.Workflow.AppService.Task.TaskService(_userToken);
            // The SID is first tried as a task SID. When no task matches, it is treated as an
            // instance task SID and resolved to that instance's base task.
            Obvetro.Workflow.AppService.TaskList tempTasks = tSvc.Select(task_sid);
            Obvetro.Workflow.AppService.Task task = new Obvetro.Workflow.AppService.Task();
            if (tempTasks != null && tempTasks.Count > 0)
            {
                task = tSvc.Select(task_sid)[0];
            }
            else
            {
                Obvetro.Workflow.AppService.InstanceTask.InstanceTaskService iSvc = new Obvetro.Workflow.AppService.InstanceTask.InstanceTaskService(_userToken);
                task = tSvc.Select(iSvc.Select(task_sid).BaseTask.SID)[0];
            }
            Obvetro.ObjConversionService.CollectionConverter cConv = new Obvetro.ObjConversionService.CollectionConverter();
            // Returns the five recipient-related properties of the resolved task as key/value rows
            // built by the collection converter.
            return cConv.ConvertObjectToKeyValArray(task, new String[] { "RecipientProcessing", "CanReassign", "CanCancel", "ReassignAll", "IgnoreTimeout" }).ToArray();
        }


        /// <summary>
        /// Saves the advanced settings.
        /// </summary>
        /// <param name="advSettings">The advanced settings as key/value pairs.</param>
        /// <returns>The advanced settings of the saved task.</returns>
        public Object[][] SaveAdvancedSettings(object[][] advSettings)
        {

            // The task returned by the update supplies the SID, and ListAdvancedSettings then
            // re-reads the stored values in its three-entry row format.
            Obvetro.Workflow.AppService.Task task = (Obvetro.Workflow.AppService.Task)new Obvetro.Workflow.AppService.Task.TaskService(_userToken).UpdateAdvancedSettings(advSettings);

            return ListAdvancedSettings(task.SID);
        }
        #endregion
        #endregion Tasks
    }
}
