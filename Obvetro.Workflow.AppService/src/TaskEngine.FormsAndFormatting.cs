/*
 * Reshapes workflow records (attachments, form pages and questions, instance task data, comments,
 * prefills and notifications) into jagged object arrays or HTML strings for a client. Methods that
 * read the store build short-lived service objects from the shared _token, so no other state is
 * kept between calls. Attachment lookups go through AttachmentService, and instance data files
 * fall back to temp-file info when no stored file matches. Form methods either flatten pages and
 * questions into fixed-position arrays or render them to HTML through FormParser. Task data
 * methods filter, order and regroup InstanceTaskData, including joining line-item rows and mapping
 * a header row back to objects.
 */
using System;
using System.Collections.Generic;
using static Obvetro.Workflow.AppService.FormBuilder.Form;
using static Obvetro.Workflow.AppService.FormBuilder.FormPage;
using static Obvetro.Workflow.AppService.FormBuilder.Question;
using System.Linq;
using Obvetro.Workflow.AppService.FormBuilder;
using static Obvetro.Workflow.AppService.FormBuilder.QuestionChoice;
using static Obvetro.Workflow.AppService.FormBuilder.QuestionAttribute;
using static Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumn;
using static Obvetro.Workflow.AppService.Attachment;
using System.Data.SqlClient;
using Obvetro.ObjConversionService;



namespace Obvetro.Workflow.AppService
{
	public partial class TaskEngine:BaseService
	{
		/// <summary>
		/// Returns one entry per attachment sid, in the same order, each built by
		/// GetInstanceAttachmentInfo for the same instance, so an empty sid yields a null entry at
		/// its position; a null sid array throws.
		/// </summary>
		public object[][][] GetMultiInstanceAttachmentInfo (string[] attachment_sids,string instance_sid){
			
			object[][][] fileInfoList = new object[attachment_sids.Length][][];
			for(int i = 0; i < attachment_sids.Length;i++)
			{
				fileInfoList[i] = GetInstanceAttachmentInfo(attachment_sids[i],instance_sid,null);

			}
			return fileInfoList;
		}
		/// <summary>
		/// used for thread messages in react
		/// </summary>
		public object[][] GetAttachmentInfo(string attachment_sid,string task_sid)
		{
			// An empty or null sid returns null before any service is created.
			if(!string.IsNullOrEmpty(attachment_sid))
			{
				Attachment.AttachmentService attSvc = new Attachment.AttachmentService(_token);

				// Looks the file up against the task with owner kind "task" and no category
				// filter, unlike the instance lookups below.
				System.Collections.Generic.Dictionary<string, string> fileInfo = attSvc.GetFileInfo(task_sid, "task", attachment_sid, null);
								if(fileInfo != null)
				{
					// Each dictionary entry becomes a two-element [key, value] row, in the
					// dictionary's enumeration order.
					return fileInfo.Select(fi => new object[]{fi.Key,fi.Value}).ToArray();
				}
				else
					return null;
			}
			else
				return null;
		}

		/// <summary>
		/// Looks the file up against the instance in the "attribute" category and flattens each
		/// entry to a [key, value] row.
		/// </summary>
		public object[][] GetInstanceAttributeAttachmentInfo(string file_sid, string instance_sid)
		{
			if(!string.IsNullOrEmpty(file_sid))
			{
				Attachment.AttachmentService attSvc = new AttachmentService(_token);
				return attSvc.GetFileInfo(instance_sid,"instance",file_sid,"attribute").Select(fi => new object[]{fi.Key,fi.Value}).ToArray();
			}
			else
				return null;

		}
		/// <summary>
		/// Looks first for a stored file in the instance's "data" category and flattens it to [key,
		/// value] rows.
		/// </summary>
		public object[][] GetInstanceAttachmentInfo(string attachment_sid, string instance_sid, string not_used_task_sid)
		{
			
			if(!string.IsNullOrEmpty(attachment_sid))
			{
				Attachment.AttachmentService attSvc = new Attachment.AttachmentService(_token);
				// If this returns null, attachment_sid is treated as an InstanceTaskData SID; when
				// no such row exists, the null-conditional passes null on, and GetTempFileInfo
				// returns null.
				Dictionary<string, string> fileInfo = attSvc.GetFileInfo(instance_sid,"instance",attachment_sid,"data");
				// A generated file (GeneratedPDF of PDF Generator or PDF Merge) stays in temp, its key the row's value.
				if(fileInfo == null)
					return GetTempFileInfo(new InstanceTaskData.InstanceTaskDataService(_token).Select(attachment_sid)?.Value);
				return fileInfo.Select(fi => new object[]{fi.Key,fi.Value}).ToArray();
			}
			else
				return null;
		}

		/// <summary>
		/// Returns null for a null or empty key; otherwise keeps the first two elements of each
		/// temp-file entry as a [name, value] row.
		/// </summary>
		public object[][] GetTempFileInfo(string file_key)
		{
			if(!string.IsNullOrEmpty(file_key))
			{
				Attachment.AttachmentService attSvc = new AttachmentService(_token);
				return attSvc.GetTempFileInfo(file_key).Select(fi => new object[]{fi[0],fi[1]}).ToArray();
			}
			return null;
		}
		/// <summary>
		/// Each row is [group_sid, flag] with the flag as a boxed int: 0 removes the group's
		/// dynamic members with ID 6 whose ReferenceObjectSID is ref_task_sid, and any other value
		/// adds a fresh dynamic member 6 pointing at ref_task_sid. A null array does nothing.
		/// </summary>
		private void UpdateDynamicRecipConfig(string ref_task_sid, object[][] dynamicRecipData)
		{
			if(dynamicRecipData != null)
			{
				Group.GroupService grpSvc = new Obvetro.Workflow.AppService.Group.GroupService(_token);
				RecipientService svc = new RecipientService(_token);
				foreach(object[] r_data in dynamicRecipData)
				{
					string group_sid = r_data[0] as string;
					List<GroupMember> recips = svc.RecipientList(group_sid);
					// The unboxing cast requires r_data[1] to be a boxed int; any other type
					// throws InvalidCastException.
					if((int)r_data[1] == 0)
					{
						//remove datato
						var rm_dt = recips.Where(m => m.ContactType == Obvetro.Workflow.AppService.ContactType.Dynamic && m.ID == 6 && m.ReferenceObjectSID == ref_task_sid);
						// RemoveMembers is only called when at least one member matches, so a
						// group without a matching member is left untouched.
						if(rm_dt.Count() > 0)
						{
							svc.RemoveMembers(rm_dt.ToList(), group_sid);
						}
					}
					else
					{
						// A new dynamic member is fetched for each row, so its ReferenceObjectSID
						// can be set without affecting other rows.
						GroupMember dt = grpSvc.DynamicMemberSelect(6);
						
						dt.ReferenceObjectSID = ref_task_sid;
						svc.AddMembers(new List<GroupMember>() {dt}, group_sid);
					}
				}
			}
		}

	
		/// <summary>
		/// Each question becomes a five-element row [SID, ID, Label, question type name, ClientID].
		/// </summary>
		public object[][] GetQuestionsForTask(string form_sid)
		{
			QuestionService qSvc = new QuestionService(_token);
			return qSvc.List(form_sid).Select(q => new object[]{q.SID, q.ID, q.Label, q.QuestionType.ToString(), q.ClientID}).ToArray();
		}	
		
		/// <summary>
		/// Renders every page of the form as HTML, filled with the answers saved for this recipient
		/// task, one string per page in GetFormPages order.
		/// </summary>
		public string[] GetFormattedFormPagesWithData(string form_sid, InstanceRecipientTask irecipTask)
		{
			FormPageService fpSvc = new FormPageService(_token, form_sid, 1 );

			List<FormPage> fPages  = fpSvc.GetFormPages();
			List<string> formPageHtml = new List<string>(fPages.Count);

			// Loaded once and shared by all pages, so the date reformatting below is done only
			// once.
			InstanceTaskDataList taskData = new InstanceTaskData.InstanceTaskDataService(_token).ListByRecipient(irecipTask.SID);
			taskData.ForEach(td => 
				{
					// Only non-empty DateTime values from form questions are rewritten in place:
					// they are parsed with the thread's current culture, then written in the short
					// date pattern of the token's culture. These changed values are what
					// FillFromInstance sees.
					if(td.DataType == DataType.DateTime && !string.IsNullOrEmpty(td.Value) && td.ObjectType == "Form")
					{
						//need to format date based on culture info
						System.DateTime dt = System.DateTime.Parse(td.Value);
						
						// An unknown culture name in _token.Culture makes the CultureInfo
						// constructor throw, and a value that DateTime.Parse cannot read throws
						// before this line.
						td.Value = dt.ToString(new System.Globalization.CultureInfo(_token.Culture).DateTimeFormat.ShortDatePattern);
					}
				});
			fPages.ForEach(fp => 
				{				
					FormParser fParser = new FormParser(fp);
					fParser.FillFromInstance(taskData);
					
					String formdisplayhtml = fParser.GetFormDisplayHTML();
					// These string replacements add CSS classes to file inputs and to the calendar
					// and help images; they match exact markup text, so a change in FormParser
					// output stops them from applying.
					formdisplayhtml = formdisplayhtml.Replace("type=\"file\"","type=\"file\" class=\"file\"");
					// The preceding line break is dropped and href becomes deadlink, so the
					// attachment anchor no longer has a target to navigate to.
					formdisplayhtml = formdisplayhtml.Replace("<br /><a href=\"/attachments","<a class=\"attachment_link\" deadlink=\"/attachments");					
					formdisplayhtml = formdisplayhtml.Replace("cal.gif\"","cal.gif\" class=\"calender_img\"");
					formdisplayhtml = formdisplayhtml.Replace("help.gif\"","help.gif\" class=\"help_img\"");
			
					formPageHtml.Add(formdisplayhtml);
				});
			return formPageHtml.ToArray();
		}
		/// <summary>
		/// Returns the value of the form task's first attribute whose key is "Form ID", compared
		/// without case, or null if there is none.
		/// </summary>
		public string GetFormSIDForQuestions(string instance_sid, string formtask_sid)
		{
			TaskAttributeService taSvc = new TaskAttributeService(_token);
			var ta = taSvc.List(formtask_sid).Where(ta1 => ta1.KeyID.Equals("Form ID", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
			if(ta != null)
				return ta.Value;
			else
				return null;
		}
		/// <summary>
		/// Returns the instance's ParentTaskSID when the parent is not a real instance sid, when it
		/// is an email monitor, when the parent recipient task has no TaskSID, or when that task's
		/// "FormReceivingData" attribute equals task_sid. In all other cases, including an instance
		/// without a parent, it returns null.
		/// </summary>
		public string GetParentTaskIfApplicable(string instance_sid, string task_sid, Instance instance) 
		{
			// A passed-in instance is used as is; the sid is only read when no instance is given.
			if(instance == null && !string.IsNullOrEmpty(instance_sid))
				instance = (new Instance.InstanceService(_token)).Select(instance_sid);

			if(instance == null || string.IsNullOrEmpty(instance.ParentSID))
				return null;
			
			//parent sid could be anything
			if (!Instance.InstanceService.IsRealParentSID(instance.ParentSID))
			{
				return instance.ParentTaskSID;
			}

			// Checked before the recipient-task lookup, so monitor-launched children return the
			// parent task without loading any task attributes.
			EmailMonitorService emailMonSvc = new EmailMonitorService(_token);
			EmailMonitor em = emailMonSvc.Select(instance.ParentSID);
			
			if(em != null)
				return instance.ParentTaskSID;
			
			InstanceRecipientTask.InstanceRecipientTaskService irecipSvc = new InstanceRecipientTask.InstanceRecipientTaskService(_token);
			InstanceRecipientTask irs = irecipSvc.Select(instance.ParentTaskSID);
			if(irs.TaskSID == null)
				return instance.ParentTaskSID;
			
			Task.TaskService tSvc = new Task.TaskService(_token);
			var task = tSvc.Select(irs.TaskSID).FirstOrDefault();
			
			TaskAttributeService taSvc = new TaskAttributeService(_token);
			var ta = taSvc.List(irs.TaskSID).Where(ta1 => ta1.KeyID.Equals("FormReceivingData", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
			
			// The comparison is case-sensitive string equality, unlike the case-insensitive key
			// match above.
			if(ta != null && ta.Value == task_sid)
				return instance.ParentTaskSID;
			
			return null;
		}
		/// <summary>
		/// Follows this instance's most recent recipient task for task_sid to the child instance it
		/// launched, then returns the completed data rows of that child's highest-ID completed task
		/// of the one task type shown. Any missing link returns an empty list, never null.
		/// </summary>
		public List<InstanceTaskData> GetLatestFormDataFromLaunchedChild(string instance_sid, string task_sid, Instance instance) 
		{
			
			List<InstanceTaskData> formData = new List<InstanceTaskData>();
			if(instance == null && !string.IsNullOrEmpty(instance_sid))
				instance = (new Instance.InstanceService(_token)).Select(instance_sid);
			
			if(instance != null)
			{
				InstanceRecipientTask.InstanceRecipientTaskService irecipSvc = new InstanceRecipientTask.InstanceRecipientTaskService(_token);
				
				// Sorting by EndDate descending makes the latest-finished recipient task the one
				// whose child instance is read.
				InstanceRecipientTask irec = irecipSvc.List(instance.SID, task_sid).OrderByDescending(irt => irt.EndDate).FirstOrDefault();
				
				if(irec != null)
				{
				
					// The instance variable is reused, so from here on it holds the child
					// instance, not the caller's.
					instance = (new Instance.InstanceService(_token)).SelectByParentTask(irec.SID);
					if(instance != null)
					{
						InstanceTask.InstanceTaskService itSvc = new InstanceTask.InstanceTaskService(_token);

						InstanceTask latestFormTask = 
							itSvc.List(instance.SID)
							.Where(it => it.BaseTask.TaskTypeSID.Equals("322ffece-654f-49e4-bb5c-4ae41768d5be", StringComparison.OrdinalIgnoreCase) && it.TaskState == TaskState.Completed)
							.OrderByDescending(it => it.ID)	
							.FirstOrDefault();
						if(latestFormTask != null)
						{
							InstanceTaskData.InstanceTaskDataService itDataSvc = new InstanceTaskData.InstanceTaskDataService(_token);
							// The data rows are filtered by task SID and must also be Completed
							// themselves, so incomplete rows of the chosen task are left out.
							formData = itDataSvc.List(instance.SID)
								.Where(idata => idata.InstanceTaskSID == latestFormTask.SID && idata.TaskState == TaskState.Completed).ToList();
						}
					}
				}
			}

			return formData;
		}
		/// <summary>
		/// With asPages, returns one 11-slot row per page holding [FormID, PageNumber, FormName,
		/// Layout, FormDescription, questions]; slots 6 to 10 stay null. Without it, returns one
		/// row per question. In both cases each question is a 14-element array in the same order.
		/// </summary>
		public object[][] GetFormDataForTask(string form_sid, bool asPages) //edited form questions, paging, etc, for task execution
		{
			object[][] formDataArr = null;
			var choiceSvc = new QuestionChoiceService(_token);

			if (asPages)
			{
				Obvetro.Workflow.AppService.FormBuilder.Form.FormService fSvc = new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(_token);
				var form = fSvc.Select(form_sid);

				FormPageService fpSvc = new FormPageService(_token, form_sid, 1);
				var formPages = fpSvc.GetFormPages(form, false);

				formDataArr = new object[formPages.Count][];

				// The lambda captures arrCnt and increments it once per page, so row positions
				// follow the order of formPages.
				int arrCnt = 0;
				formPages.ForEach(fp =>
				{
					formDataArr[arrCnt] = new object[11];

					formDataArr[arrCnt][0] = fp.FormID;
					formDataArr[arrCnt][1] = fp.PageNumber;
					formDataArr[arrCnt][2] = fp.FormName;
					formDataArr[arrCnt][3] = fp.Layout;
					formDataArr[arrCnt][4] = fp.FormDescription;
					formDataArr[arrCnt][5] = fp.Questions == null ? null : fp.Questions.Select(q => new object[]
					{
					q.SID,
					q.ID,
					q.Label,
					q.QuestionType.ToString(),
					q.ClientID,
					q.Maxlength,
					q.Required,
					q.Choices != null ? q.Choices.Select(c => new object[] {c.ChoiceLabel, c.ChoiceValue, c.Ordinal, c.Selected}).ToArray() : null,
					q.ValidatorRegex,
					q.ValidatorMessage,
					q.Help,
					q.ConfigAttributes != null ? q.ConfigAttributes.Select(a => new object[]{a.Key, a.Value, a.Type, a.Ordinal}).ToArray() : null,
					q.Columns != null ? q.Columns.Select(c => new object[]{c.ColumnLabel, c.ColumnType, c.ColumnWidth, c.ColumnStyle, c.Ordinal}).ToArray() : null,
					q.DbSourceQuery
					}).ToArray();

					arrCnt++;
				});
			}
			else
			{
				// Choices are loaded explicitly with GetChoices here; in the paged path they are
				// taken from what GetFormPages returned.
				QuestionService qSvc = new QuestionService(_token);
				var qList = qSvc.List(form_sid);
				qList.ForEach(q => q.GetChoices());

				formDataArr = qList.Select(q => new object[]{
					q.SID, 
					q.ID, 
					q.Label, 
					q.QuestionType.ToString(), 
					q.ClientID,
					q.Maxlength,
					q.Required,
					q.Choices != null ? q.Choices.Select(c => new object[] {c.ChoiceLabel, c.ChoiceValue, c.Ordinal, c.Selected}).ToArray() : null,
					q.ValidatorRegex,
					q.ValidatorMessage,
					q.Help,
					q.ConfigAttributes != null ? q.ConfigAttributes.Select(a => new object[]{a.Key, a.Value, a.Type, a.Ordinal}).ToArray() : null,
					q.Columns != null ? q.Columns.Select(c => new object[]{c.ColumnLabel, c.ColumnType, c.ColumnWidth, c.ColumnStyle, c.Ordinal}).ToArray() : null,
					q.DbSourceQuery
				}).ToArray();
			}

			return formDataArr;
		
		}
		/// <summary>
		/// Expects formParams[0] to be the form sid and formParams[1] a zero-based page index as a
		/// boxed int; index 0 requests page number 1. Any other type for the index throws on
		/// unboxing.
		/// </summary>
		public String GetFormPageHtml(object[] formParams)
		{
			FormPageService fpSvc = new FormPageService(_token, formParams[0] as string, (int)formParams[1] + 1);
		    var formPage = fpSvc.GetFormPage();

		    return formPage.GetFormParser().GetFormDisplayHTML();
		}
		public String GetFormPageHtmlNewChoices(object[] formParams)
		{
			string fsid = formParams[0] as string;
			// The index must arrive as a string: "2" selects page number 3, while a boxed int or
			// null falls back to the first page. A non-numeric string throws FormatException.
			int formPageIndex =  formParams[1] is string ? int.Parse(formParams[1] as string) : 0;
			FormPageService fpSvc = new FormPageService(_token, fsid, formPageIndex + 1);
		    var formPage = fpSvc.GetFormPage();

		    // formParams[2] replaces the page's question choices before rendering; if it is not an
		    // object[][], the as-cast passes null.
		    formPage.SetQuestionChoices(formParams[2] as object[][]);
		    
			return formPage.GetFormParser().GetFormDisplayHTML();
		}
		
		/// <summary>
		/// Returns an array of the same shape as configData. With headersFirst, each cell of row 0
		/// is wrapped as a one-element array. Every other cell becomes [KeyID, SID, Value, Type] if
		/// it is a TaskAttribute, or null otherwise. For example, {{"Name"},{ta}} with headersFirst
		/// gives {{["Name"]},{[ta.KeyID, ta.SID, ta.Value, ta.Type]}}. headersFirst needs at least
		/// one row.
		/// </summary>
		public object[][] FormatConfigData(object[][] configData, bool headersFirst)
		{
			object[][][] formattedArr = new object[configData.Length][][];
			int low = 0;
			if(headersFirst)
			{ 
				formattedArr[0] = new object[configData[0].Length][];
				for(int i = 0; i < configData[0].Length; i++)
				{
					formattedArr[0][i] = new object[1];
					formattedArr[0][i][0] = configData[0][i];
				}
				low = 1;
			}
			for(int i = low; i < configData.Length; i++)
			{
				formattedArr[i] = new object[configData[i].Length][];
				for(int j = 0; j < configData[i].Length; j++)
				{
					TaskAttribute ta = configData[i][j] as TaskAttribute;
					if(ta == null)
						formattedArr[i][j] = null;
					else
					{
						formattedArr[i][j] = new object[4];
						formattedArr[i][j][0] = ta.KeyID;
						formattedArr[i][j][1] = ta.SID;
						formattedArr[i][j][2] = ta.Value;
						formattedArr[i][j][3] = ta.Type;
					}
				}
			}
			
			return formattedArr;
		}
		/// <summary>
		/// Each comment becomes a 12-element row with the formatted date first and the thread sid
		/// last.
		/// </summary>
		public object[][] FormatInstanceComments(List<Obvetro.Workflow.AppService.Instance.Comment> instanceComments) 
		{
			return instanceComments.Select(ic => new object[]{ic.CommentDateF, ic.CommenterSID, ic.CommentedBy, ic.Subject, ic.Message, ic.SID, ic.ResponseSID, ic.Private, ic.Email, ic.HasRecipients, ic.InstanceSID, ic.ThreadSID}).ToArray();
		}
		public object[][] FormatInstanceTaskData(List<InstanceTaskData> instanceTaskData) 
		{
			
			// With asDictionary false the overload returns object[][], so the cast below returns
			// the same array.
			return FormatInstanceTaskData(instanceTaskData as IEnumerable<InstanceTaskData>, false) as object[][];
		}
		/// <summary>
		/// Keeps, for each TaskSID, only the data of its highest completed InstanceTaskID. For
		/// example, completed rows for task A with instance task IDs 3 and 5 and for task B with ID
		/// 4 keep IDs 5 and 4.
		/// </summary>
		public object FormatLatestCompletedInstanceTaskData(IEnumerable<InstanceTaskData> instanceTaskData, bool asDictionary)
		{
			
			var maxItIds = instanceTaskData.Where(id => id.TaskState == TaskState.Completed).OrderByDescending(id => id.InstanceTaskID).Select(id => new {task_sid = id.TaskSID, itask_id = id.InstanceTaskID} );
			List<string> taskSidsFound = new List<string>();
			List<int> distinctITaskIds = new List<int>();
			foreach(var maxid in maxItIds)
			{
				// The list is already sorted by InstanceTaskID descending, so the first ID seen
				// for each TaskSID is its highest one.
				if(!taskSidsFound.Contains(maxid.task_sid))
				{
					taskSidsFound.Add(maxid.task_sid);
					distinctITaskIds.Add(maxid.itask_id);
				}
			}
				
			// This filters on the kept IDs only, so rows of those instance tasks in any state are
			// included, newest CreatedDate first.
			var latestITData = instanceTaskData.Where(id => distinctITaskIds.Contains(id.InstanceTaskID)).OrderByDescending(id => id.CreatedDate);
				
		
			return FormatInstanceTaskData(latestITData, asDictionary);
			
		}
		public object FormatInstanceTaskData(IEnumerable<InstanceTaskData> instanceTaskData, bool asDictionary)
		{
			// The dictionary path reorders rows and uses the listed field names. The array path
			// keeps the input order and a fixed 19-position layout, where DataType, Label and
			// QuestionType come last.
			if(asDictionary)
			{
				CollectionConverter cc = new CollectionConverter();
				return cc.ConvertCollectionToDictionaryCollection(instanceTaskData.OrderByDescending(id => id.InstanceRecipTaskID).ThenBy(id => id.Ordinal) //added order by to make sure the values saved to the file is the latest value
					, new string[]{"DataClientID", "DataID", "DataSID", "DataType", "InstanceRecipTaskSID", "InstanceRecipTaskID", "InstanceTaskID", "InstanceTaskSID", "Property", "Ordinal", "SID", "TaskSID", "TaskState", "Label", "Value", "MetaValue1", "MetaValue2", "CreatedDate", "UserSID"});
			}
			else
			{
				return instanceTaskData.Select(id => new object[]{
									  id.DataClientID, 
									  id.DataID, 
									  id.DataSID,
									  id.InstanceRecipTaskSID,
									  id.InstanceRecipTaskID,
									  id.InstanceTaskID,
									  id.InstanceTaskSID,
									  id.Property,
									  id.SID, 
									  id.TaskSID, 
									  id.TaskState.ToString(),
									  id.Value, 
									  id.MetaValue1,
									  id.MetaValue2,
									  id.CreatedDate,
									  id.UserSID,
									  id.DataType,
									  id.Label,
									  id.QuestionType
									  }).ToArray();
			}
		}

		/// <summary>
		/// A null array returns null; otherwise each prefill becomes a 14-element row.
		/// </summary>
		public object FormatPrefillData(TaskPrefill[] prefills)
		{
			if(prefills == null)
				return null;
			
			return prefills.Select(tp => new object[]{tp.ClientID, tp.DataType, tp.Description, tp.InstanceDataSID, tp.Meta1, tp.Meta2, tp.Ordinal, tp.ParameterName, tp.PrefillField, tp.PrefillType,tp.SubType, tp.TaskSID, tp.Value, tp.QuestionType}).ToArray();
		}
		public InstanceTaskDataList ProcessInstanceTaskDataLineItems(InstanceTaskDataList instanceTaskData) 
		{
			InstanceTaskDataList processedData = new InstanceTaskDataList();
			
			foreach(InstanceTaskData itd in instanceTaskData)
			{
				if(itd.DataType == DataType.LineItem)
				{
					if(itd.MetaValue1 == "0")
					{
						string li_metaVal2 = "";
						List<InstanceTaskData> li_data = null;
						try
						{
							// Rows are sorted by MetaValue1 as an integer. If any value does not
							// parse, the exception is raised during ToList inside the try, and the
							// catch rebuilds the list in its original order.
							li_data = instanceTaskData.FindAll(idata => idata.DataSID==  itd.DataSID && idata.InstanceRecipTaskSID == itd.InstanceRecipTaskSID).OrderBy(d => int.Parse(d.MetaValue1)).ToList();
						}
						catch(Exception)
						{
							li_data = instanceTaskData.FindAll(idata => idata.DataSID ==  itd.DataSID && idata.InstanceRecipTaskSID == itd.InstanceRecipTaskSID).ToList();
						}
						
						for(int c = 0; c < li_data.Count; c++)
						{
							li_metaVal2 += li_data[c].MetaValue1 + ";;" + li_data[c].Value + "@@";
						}
						
						itd.MetaValue2 = li_metaVal2;
						processedData.Add(itd);
					}
				}
				else
				{
					processedData.Add(itd);
				}
			}
			return processedData;

		}
		 /// <summary>
		 /// The first element of returnedData must be a header row of column names; each later row
		 /// is mapped by those names. A missing column, or a row too short to reach it, leaves the
		 /// field at its default. An empty sequence throws in First.
		 /// </summary>
		 public List<InstanceTaskData> MapInstanceTaskData(IEnumerable<object[]> returnedData)
		{
			var returned_idata_map = new Dictionary<string, int>(); 
	
			int tmpcnt = 0;
			// The lambda captures tmpcnt, so each name maps to its header position; a repeated
			// name keeps its last position.
			Array.ForEach((object[])returnedData.First(), o => {returned_idata_map[o as string] = tmpcnt; tmpcnt++;});

			// ObjectID and Ordinal are unboxed with an int cast, so those cells must hold boxed
			// ints. DataType is parsed without case, and the exact string "date" maps to Unknown.
			return returnedData.Skip(1).Select(id => new InstanceTaskData()
			{ 
				SID = returned_idata_map.ContainsKey("SID") && id.Length > returned_idata_map["SID"] ? id[returned_idata_map["SID"]] as string : null,
				DataSID = returned_idata_map.ContainsKey("DataSID") && id.Length > returned_idata_map["DataSID"] ? id[returned_idata_map["DataSID"]] as string : null,
				DataClientID = returned_idata_map.ContainsKey("DataClientID") && id.Length > returned_idata_map["DataClientID"] ? id[returned_idata_map["DataClientID"]] as string : null,
				DataID = returned_idata_map.ContainsKey("DataID") && id.Length > returned_idata_map["DataID"] && id[returned_idata_map["DataID"]] != null ? id[returned_idata_map["DataID"]].ToString() : null, //can be null sometimes
				ObjectType = returned_idata_map.ContainsKey("ObjectType") && id.Length > returned_idata_map["ObjectType"] ? id[returned_idata_map["ObjectType"]] as string : null,
				ObjectSID = returned_idata_map.ContainsKey("ObjectSID") && id.Length > returned_idata_map["ObjectSID"] ? id[returned_idata_map["ObjectSID"]] as string : null,
				ObjectID = returned_idata_map.ContainsKey("ObjectID") && id.Length > returned_idata_map["ObjectID"] && id[returned_idata_map["ObjectID"]] != null ? (int)id[returned_idata_map["ObjectID"]] : 0,
				Property = returned_idata_map.ContainsKey("Property") && id.Length > returned_idata_map["Property"] ? id[returned_idata_map["Property"]] as string : null,
				Label = returned_idata_map.ContainsKey("Label") && id.Length > returned_idata_map["Label"] ? id[returned_idata_map["Label"]] as string : null,
				Value = returned_idata_map.ContainsKey("Value") && id.Length > returned_idata_map["Value"] ? id[returned_idata_map["Value"]] as string : null,
				MetaValue1 = returned_idata_map.ContainsKey("MetaValue1") && id.Length > returned_idata_map["MetaValue1"] ? id[returned_idata_map["MetaValue1"]] as string : null,
				MetaValue2 = returned_idata_map.ContainsKey("MetaValue2") && id.Length > returned_idata_map["MetaValue2"] ? id[returned_idata_map["MetaValue2"]] as string : null,
				HideView = returned_idata_map.ContainsKey("HideView") && id.Length > returned_idata_map["HideView"] ? Convert.ToBoolean(id[returned_idata_map["HideView"]])  : false,
				RoleSID = returned_idata_map.ContainsKey("RoleSID") && id.Length > returned_idata_map["RoleSID"] ? id[returned_idata_map["RoleSID"]] as string : null,
				DataType = returned_idata_map.ContainsKey("DataType") && id.Length > returned_idata_map["DataType"] && (id[returned_idata_map["DataType"]] as string) != "date" ? (DataType)Enum.Parse(typeof(DataType), id[returned_idata_map["DataType"]] as string, true) : DataType.Unknown,
				QuestionType = returned_idata_map.ContainsKey("QuestionType") && id.Length > returned_idata_map["QuestionType"] ? id[returned_idata_map["QuestionType"]] as string : null,
				Ordinal = returned_idata_map.ContainsKey("Ordinal") && id.Length > returned_idata_map["Ordinal"] && id[returned_idata_map["Ordinal"]] != null ? (int)id[returned_idata_map["Ordinal"]] : 0

			}).ToList();
		}
		/// <summary>
		/// Loads the instance and instance task for the recipient task and lets FormatNotification
		/// fill the subject, body and attachments. It returns them as three [name, value] rows in
		/// the order Subject, Body, Attachments.
		/// </summary>
		public object[][] GetFormattedNotification(InstanceRecipientTask irecipTask)
		{
			Instance.InstanceService instSvc = new Instance.InstanceService(_token);
			Instance instance = instSvc.Select(irecipTask.InstanceSID);
			
			string subject; 
			string body;
			
			object attachments;
			
			InstanceTask.InstanceTaskService itSvc = new InstanceTask.InstanceTaskService(_token);
			InstanceTask itask = itSvc.Select(irecipTask.InstanceTaskSID);
			
			instSvc.FormatNotification(out subject, out body, out attachments, irecipTask.BaseTask, instance,irecipTask.ThreadSID, irecipTask, itask);
			
			List<object[]> returnVal = new List<object[]>(2);
			returnVal.Add(new object[]{"Subject", subject});
			returnVal.Add(new object[]{"Body", body});
			returnVal.Add(new object[]{"Attachments", attachments});
			
			return returnVal.ToArray();
		}
	}
}
