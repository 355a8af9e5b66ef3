/*
 * Decides whether one workflow condition holds for a running instance by reading the value that
 * the condition's field type names. That value can come from task answers, a task or
 * recipient-task property, the instance or its parent, a data object, a contact, a task state, or
 * a remote evaluation service. The Condition passed in is changed in place: Value, Operator,
 * Percentage, DataType and Field can all be rewritten during evaluation. Most branches compare
 * through CompareTaskInput and return at once. The task-input, user and task-state branches
 * instead set a match count and recipient counts, and a shared test at the end compares them.
 * Evaluation relies on the service's token, its recipient-task and contact services, and its
 * cached _latestInstanceTasks list.
 */
using System;
using System.Reflection;
using System.Text;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Configuration;
using Obvetro.DataService;
using static Obvetro.Workflow.AppService.InstanceTaskData;
using static Obvetro.Workflow.AppService.InstanceTask;
using static Obvetro.Workflow.AppService.TaskType;
using static Obvetro.Workflow.AppService.InstanceRecipientTask;
using Obvetro.ObjConversionService;
using Obvetro.Common;
using System.Linq;
using Obvetro.Workflow.AppService.FormBuilder;
using System.Data;
using Newtonsoft.Json;
using static Obvetro.Workflow.AppService.Process;
using ICSharpCode.SharpZipLib.Zip;
using System.Threading.Tasks;
using static Obvetro.Workflow.AppService.DataObject;
using static Obvetro.Workflow.AppService.Group;
using static Obvetro.Workflow.AppService.Contact;
using StackExchange.Redis;
using Obvetro.Workflow.IPlugIn.ITask;
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;
using Process = Obvetro.Workflow.AppService.Process;

namespace Obvetro.Workflow.AppService
{
    public partial class Instance : BaseObject
    {
        public partial class InstanceService : BaseService
        {
            /// <summary>
            /// Returns true when condition c holds for itask in instance. transition,
            /// destinationBaseTask and recipient matter only to some field types. The out values
            /// stay 0 except in the Task_State branch when a transition is passed; there
            /// transitions_cnt and transitions_eval report how many referenced tasks have finished
            /// or are in the compared state.
            /// </summary>
            private Boolean ProcessConditionMatches(Condition c, InstanceTaskDataList idatalist, InstanceTask itask, Transition transition, Instance instance, Task destinationBaseTask, InstanceTask latestDestTask, GroupMember recipient, out int transitions_eval, out int transitions_cnt)
            {
               var result = false;
               // -1 means "no match". It fails the final cnt >= recipientReq test even when
               // recipientReq stays 0, which a cnt of 0 would pass.
               var cnt = -1;
               var recipientCnt = 0;
               var recipientComplete = 0;
               // All three recipient counts stay 0 unless a branch finds a completed recipient
               // task or sets them to 1 for a single-answer match.
               var recipientReq = 0;

               // Keeps the operator the condition had before it is rewritten to Is, so the
               // percentage and majority steps can apply it afterwards.
               ConditionOperator origConditionOperator = ConditionOperator.Is;
               // Both out parameters must be assigned on every return path, so they are zeroed
               // before any branch can return.
               transitions_cnt = 0;
               transitions_eval = 0;
               if (c.MatchCondition != null)
               {
                    // A condition with MatchCondition takes its comparison value from another
                    // source rather than a fixed literal. A null result becomes an empty string.
                    var v1 = GetConditionValue(c.MatchCondition, idatalist, itask, instance);
                    c.Value = v1 == null ? String.Empty : v1.ToString();
                    // Here a percentage scales the resolved value, so the comparison runs against
                    // that share of it.
                    if (c.Percentage > 0)
                    {
                        if (c.DataType == ConditionDataType.Numeric || c.DataType == ConditionDataType.UNDEFINED)
                        {
                            // The value is passed through StripNumeric before the float parse.
                            var striped = StripNumeric(c.Value);
                            float val = 0;
                            if (float.TryParse(striped, out val))
                            {
                                // For example, a resolved value that parses as 200 with Percentage
                                // 50 gives 200 * 0.5, so Value becomes "100".
                                c.Value = (val * (Convert.ToDouble(c.Percentage) * 0.01f)).ToString();
                            }
                            // Percentage is cleared even when parsing fails, in which case Value
                            // keeps the unscaled text. Either way the percentage-of-recipients
                            // step further down is then skipped.
                            c.Percentage = 0;
                        }
                    }
                }

               // A percentage still set at this point, or a Majority operator, has no literal
               // value to compare answers to. Answers are therefore first tested with Is, and the
               // original operator is applied afterwards.
               if (c.Percentage > 0 || c.Operator == ConditionOperator.Majority)
               {
                   /* convert to "is" condition since we do not know specific values to cmop paqre with */
                   origConditionOperator = c.Operator;
                   c.Operator = ConditionOperator.Is;
               }

               // Enum.Parse is case-sensitive here and throws ArgumentException when FieldType is
               // not a ConditionFieldType name.
               ConditionFieldType fieldType = (ConditionFieldType)Enum.Parse(typeof(ConditionFieldType), c.FieldType);
               switch (fieldType)
               {
                    case ConditionFieldType.Task_Input:
                        // Task_Input reads the completed recipient tasks of the referenced task,
                        // newest created first. The newest one supplies the recipient counts. When
                        // none exist, cnt stays -1 and the condition fails at the end unless the
                        // majority step returns first.
                        var recipTasksComplete = _ireciptaskService.List(itask.InstanceSID, c.ReferenceID).Where(irt => irt.TaskState == TaskState.Completed).OrderByDescending(irt => irt.CreatedDate);
                        var latestCompleteRecipTask = recipTasksComplete.FirstOrDefault();
                        if (latestCompleteRecipTask != null)
                        {
                            // For LineItem, Field holds three ';'-separated parts: the question
                            // SID, a target column (or "NONE"), and the label of the column to
                            // test.
                            if (c.DataType == ConditionDataType.LineItem)
                            {
                                try
                                {
                                    var sField = c.Field.Split(';')[0];
                                    var TagetLineItemColumn = c.Field.Split(';')[1];
                                    var testLineItemColumn = c.Field.Split(';')[2];
                                    var inputs = idatalist.Where(id => id.DataSID.Equals(sField));
                                    if (inputs != null && inputs.Count()  > 0)
                                    {
                                        bool is_match = false;
                                        foreach (InstanceTaskData id in inputs)
                                        {
                                            string[] separator = { ";;" };
                                            // A line-item answer stores its column values joined
                                            // by ";;", and the column's Ordinal indexes into that
                                            // split.
                                            var lineItemValues = id.Value.Split(separator, StringSplitOptions.None);
                                            QuestionLineItemColumn.QuestionLineItemColumnService qlic = new QuestionLineItemColumn.QuestionLineItemColumnService(_token);
                                            // The test column is looked up by the question SID and
                                            // the column label.
                                            QuestionLineItemColumn cqlic = qlic.FindByLabel(sField, testLineItemColumn);                                           
                                            var testLineItemColumnValue = lineItemValues[cqlic.Ordinal];
                                            // Answers are checked in turn, and the first one whose
                                            // tested column meets the condition stops the loop.
                                            if (CompareTaskInput(c, testLineItemColumnValue))
                                            {
                                                is_match = true;
                                                break;
                                            }
                                        }
                                        // A target of "NONE" inverts the result: cnt is 1 only
                                        // when no answer matched.
                                        if (TagetLineItemColumn == "NONE")
                                            cnt = (is_match == false) ? 1 : 0;
                                        else
                                            cnt = is_match == true ? 1 : 0;
                                    }
                                    else
                                    {
                                        cnt = 0;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Any failure, such as too few parts in Field, a missing
                                    // column or an ordinal past the end of the values, counts as
                                    // no match.
                                    cnt = 0;
                                }
                            }
                            else if (c.DataType == ConditionDataType.Count)
                            {
                                // For Count, the number of answers to the field is compared. For
                                // example, three answers to a condition "greater than 2" compare
                                // "3" with "2", and cnt is 1 when that holds.
                                var sField = c.Field.Split(';')[0];
                                var inputs = idatalist.Where(id => id.DataSID.Equals(sField));
                                cnt = CompareTaskInput(c, inputs.Count().ToString()) == true ? 1 : 0;
                            }
                            else if (c.DataType == ConditionDataType.Sum)
                            {
                                // For Sum, Field is "sum question SID;column label", and only the
                                // first answer to the sum question is read.
                                var sField = c.Field.Split(';')[0];
                                // If no answer exists for the field, input is null and the
                                // condition counts as no match.
                                var input = idatalist.Where(id => id.DataSID.Equals(sField)).FirstOrDefault();
                                if (input != null && !String.IsNullOrEmpty(input.Value))
                                {
                                    string[] separator = { ";;" };
                                    var lineItemValues = input.Value.Split(separator, StringSplitOptions.None);
                                    var TestLineItemColumnLabel = c.Field.Split(';')[1];
                                    Question.QuestionService qs = new Question.QuestionService(_token);
                                    // The sum question is mapped to its line-item question, and
                                    // the column label is resolved on that question rather than on
                                    // the sum question itself.
                                    Question cq = qs.GetLineItemFromLineItemSum(c.Field.Split(';')[0]);
                                    QuestionLineItemColumn.QuestionLineItemColumnService qlic = new QuestionLineItemColumn.QuestionLineItemColumnService(_token);
                                    QuestionLineItemColumn cqlic = qlic.FindByLabel(cq.SID, TestLineItemColumnLabel);
                                    // This branch has no try block, so a missing column or a short
                                    // value list throws to the caller.
                                    var testLineItemColumnValue = lineItemValues[cqlic.Ordinal];
                                    cnt = CompareTaskInput(c, testLineItemColumnValue) == true ? 1 : 0;
                                }
                                else {
                                    cnt = 0 ;
                                }
                            }
                            else if (!String.IsNullOrEmpty(c.Field) && c.Field.StartsWith("DATAOBJECT;"))
                            {
                                // DataObject
                                TaskAttributeService tas = new TaskAttributeService(_token);
                                // The referenced task's DataObjectTypeSid attribute gives both the
                                // data object type (its Value) and the task whose "DataObjectId"
                                // answer names the object.
                                var dataObjectTypeSid = tas.List(c.ReferenceID).Find(ta => ta.KeyID == "DataObjectTypeSid");
                                var doi = idatalist.Where(id => id.TaskSID == dataObjectTypeSid.TaskID && id.Property == "DataObjectId").FirstOrDefault();
                                // Both the task's DataObjectTypeSid attribute and an answer for
                                // its field must exist. The previous line already dereferences
                                // dataObjectTypeSid.TaskID, so a missing attribute throws before
                                // this test.
                                if (dataObjectTypeSid != null && doi != null)
                                {   
                                    var dataObjectProperty = c.Field.Replace("DATAOBJECT;", "");
                                    DataObjectAttributeValueService doas = new DataObjectAttributeValueService(_token);
                                    // cnt becomes the number of attributes on that data object
                                    // whose name equals the text after "DATAOBJECT;". c.Value is
                                    // not compared here.
                                    var attributeCount = doas.ListAttributesForDataObject(dataObjectTypeSid.Value, doi.Value, null).Where(x => x.AttributeName.Equals(dataObjectProperty)).Count();
                                    cnt = attributeCount;
                                }
                                else
                                {
                                    cnt = 0;
                                }
                            }
                            else
                            {
                                // Match by field id first and fall back to the label. cnt is the
                                // number of those answers whose value meets the condition.
                                var inputs = idatalist.Where(id => id.DataSID == c.Field);
                                if (inputs == null || inputs.Count() == 0)
                                    inputs = idatalist.Where(id => id.Label == c.Field);
                                cnt = inputs.Count(id => CompareTaskInput(c, id.Value));
                            }
                            // These counts describe the newest completed recipient task: how many
                            // recipients it had, how many completed, and how many completions are
                            // required.
                            recipientCnt = latestCompleteRecipTask.RecipientCnt;
                            recipientComplete = latestCompleteRecipTask.RecipientComplete;
                            recipientReq = latestCompleteRecipTask.RecipientReq;
                        }

                        /* reset condition operator  - and setup for comparing cnt to recipcnt */
                        if (c.Percentage > 0)
                        {
                            // Percentage of recipients: cnt, the number of matching answers, is
                            // compared against the required share of recipientReq, using the
                            // original operator.
                            c.Operator = origConditionOperator;
                            /* compute #  responses needed and set that value as Number of Tasks required */
                            /* then set cnt to number with decision */
                            c.Value = String.Format("{0:#.00}", Math.Round((recipientReq * (Convert.ToDecimal(c.Percentage) * Convert.ToDecimal(0.01))), 2));
                            c.DataType = ConditionDataType.Numeric;
                            c.Percentage = 0;
                            // On a match cnt takes the completed-recipient count, so the final
                            // test also needs recipientComplete >= recipientReq. Otherwise cnt
                            // becomes 0 and then -1 below unless the operator is Is_Not.
                            if (CompareTaskInput(c, String.Format("{0:#.00}", Math.Round(Convert.ToDecimal(cnt), 2))) == true)
                                cnt = recipientComplete;
                            else
                                cnt = 0;
                        }

                        /* if majority of responses are the same, then ok else fail - since we do not have a value to compare to, this will be true if one response is repeated by
                         * more than half of the completed recipients */
                        if (origConditionOperator == ConditionOperator.Majority)
                        {
                            // Majority ignores cnt from above and counts every answer to the field
                            // in idatalist for each distinct value.
                            var answers = idatalist.Where(id => id.DataSID  == c.Field).OrderBy(id => id.Value);
                            // As for the other operators, answers are matched by field id, else by label.
                            if (answers.Count() == 0)
                                answers = idatalist.Where(id => id.Label == c.Field).OrderBy(id => id.Value);
                            string[] answeractuals = answers.Select(id => id.Value).Distinct().ToArray();
                            // The majority is measured against completed recipients, not against
                            // the number of answers.
                            cnt = recipientComplete;
                            // True when one distinct answer was given by more than half of the
                            // completed recipients. For example, 3 completed with answers A, A, B
                            // gives A twice, 2 * 2 > 3, which is true.
                            if (cnt > 0 && answeractuals.Any(a => answers.Count(id => id.Value == a) * 2 > cnt))
                                return true;
                            // Majority returns here and skips the final recipient-count test.
                            return false;
                        }
                        // A zero count for any operator but Is_Not becomes -1. With recipientReq
                        // 0, cnt 0 would pass the final test, but -1 fails it. For Is_Not, zero
                        // matches stays 0 and can pass.
                        if (cnt == 0 && c.Operator != ConditionOperator.Is_Not)
                            cnt = -1;

                        break;
                   // Task reads a property either of the current instance task or of the newest
                   // completed recipient task of the referenced task, then compares it directly.
                   case ConditionFieldType.Task:
                        var propValue = String.Empty;
                        List<InstanceRecipientTask> IRTS = new List<InstanceRecipientTask>();
                        InstanceRecipientTask.InstanceRecipientTaskService ircs = new InstanceRecipientTask.InstanceRecipientTaskService(_token);
                        Contact.ContactService contactService = new Contact.ContactService(_token);
                        IRTS = ircs.List(instance.SID, c.ReferenceID);
                        IRTS = IRTS.FindAll(irt => irt.TaskState == TaskState.Completed);
                        InstanceRecipientTask recipientTask = null;
                        if (IRTS.Count > 0)
                        {
                            // The newest completion is chosen by EndDate, whereas Task_Input
                            // orders by CreatedDate.
                            IRTS = IRTS.OrderByDescending(mt => mt.EndDate).ToList();
                            recipientTask = IRTS[0];
                        }
                        if (c.Field.Equals("ITaskSID") || c.Field.Equals("SID"))
                        {
                            // Both names resolve to the SID of the current instance task, not of
                            // the referenced task.
                            propValue = itask.SID;
                        }
                        else if (c.Field.Equals("Name") || c.Field.Equals("Priority") || c.Field.Equals("TaskType"))
                        {
                            // The field is renamed on the condition itself, so a later evaluation
                            // of the same object reads TaskTypeName.
                            if (c.Field.Equals("TaskType")) 
                                c.Field = "TaskTypeName";
                            // Reflection reads the property by name. A null value gives an empty
                            // string. A name that is not a public property makes GetProperty
                            // return null, and the GetValue call then throws.
                            if (itask.BaseTask.GetType().GetProperty(c.Field).GetValue(itask.BaseTask, null) == null)
                                propValue = string.Empty;
                            else
                                propValue = itask.BaseTask.GetType().GetProperty(c.Field).GetValue(itask.BaseTask, null).ToString();
                        }
                        else
                        {
                            // These fields are read from the recipient task only when one exists.
                            // With no completed recipient task, the same names fall through to the
                            // final branch and are read from itask instead.
                            if (recipientTask != null && (c.Field.Equals("StartDate") || c.Field.Equals("DueDate") || c.Field.Equals("ReminderDate") ||
                                c.Field.Equals("TaskState") || c.Field.Equals("TimeoutDate")))
                            {
                                if (recipientTask.GetType().GetProperty(c.Field).GetValue(recipientTask, null) == null)
                                    propValue = string.Empty;
                                else
                                    propValue = recipientTask.GetType().GetProperty(c.Field).GetValue(recipientTask, null).ToString();
                            }
                            else if (c.Field.Equals("RecipientName") && recipientTask != null && !string.IsNullOrEmpty(recipientTask.UserSID))
                            {
                                // The first contact returned for the recipient's user SID supplies
                                // the name.
                                propValue = contactService.Select(recipientTask.UserSID)[0].Name;
                            }
                            else if (c.Field.Equals("MinutesPastDue") && recipientTask != null && recipientTask.DueDate != DateTime.MinValue)
                            {
                                // Minutes from the due date to now. DateTime.MinValue marks a due
                                // date that was never set, and that case falls through to the
                                // itask branch.
                                propValue = TimeDifferenceInMinutes(DateTime.Now, (DateTime)recipientTask.DueDate);
                            }
                            else if (c.Field.Equals("MinutesAssignToStart") && recipientTask != null && recipientTask.StartDate != DateTime.MinValue && recipientTask.CreatedDate != DateTime.MinValue)
                            {
                                // The MinValue checks in this and the following branches keep
                                // unset dates out of the minute differences. Those cases read from
                                // itask instead.
                                propValue = TimeDifferenceInMinutes(recipientTask.StartDate, recipientTask.CreatedDate);
                            }
                            else if (c.Field.Equals("RequestStartToTaskEndMinutes") && recipientTask != null && instance.StartDate != DateTime.MinValue && recipientTask.EndDate != DateTime.MinValue)
                            {
                                propValue = TimeDifferenceInMinutes(instance.StartDate, recipientTask.EndDate);
                            }
                            else if (c.Field.Equals("RequestStartToTaskStartMinutes") && recipientTask != null && instance.StartDate != DateTime.MinValue && recipientTask.StartDate != DateTime.MinValue)
                            {
                                propValue = TimeDifferenceInMinutes(instance.StartDate, recipientTask.StartDate);
                            }
                            else if (c.Field.Equals("MinutesStartToComplete") && recipientTask != null && recipientTask.StartDate != DateTime.MinValue && recipientTask.EndDate != DateTime.MinValue)
                            {
                                propValue = TimeDifferenceInMinutes(recipientTask.StartDate, recipientTask.EndDate);
                            }
                            else if (c.Field.Equals("MinutesAssignToComplete") && recipientTask != null && recipientTask.CreatedDate != DateTime.MinValue && recipientTask.EndDate != DateTime.MinValue)
                            {
                                propValue = TimeDifferenceInMinutes(recipientTask.CreatedDate, recipientTask.EndDate);
                            }
                            else
                            {
                                // ITaskState is renamed on the condition to TaskState, and that
                                // property is read from the current instance task.
                                if (c.Field.Equals("ITaskState")) c.Field = "TaskState";
                                if (itask.GetType().GetProperty(c.Field).GetValue(itask, null) == null)
                                    propValue = string.Empty;
                                else
                                    propValue = itask.GetType().GetProperty(c.Field).GetValue(itask, null).ToString();
                            }
                        }
                        return CompareTaskInput(c, propValue);
                    case ConditionFieldType.Process_Data_Object :
                        string data_object_type_sid = instance.DataObjectTypeSID;
                        string data_object_id = instance.DataObjectID;
                        DataObjectAttributeValueService doavs = new DataObjectAttributeValueService(_token);
                        // Process_Data_Object reads the attributes of the data object linked to
                        // the instance itself, not to a task.
                        DataObjectAttributeValueList doavl = doavs.ListAttributesForDataObject(data_object_type_sid, data_object_id, null);
                        var sDataObjectProperty = c.Field.Replace("DATAOBJECT;", "");
                        DataObjectAttributeValue doav = doavl.Where(x => x.AttributeName.Equals(sDataObjectProperty)).FirstOrDefault();
                        // If the data object has no attribute with that name, the value is empty.
                        return CompareTaskInput(c, doav?.AttributeValue ?? string.Empty);
                    case ConditionFieldType.Request:
                        // Request compares a property of the instance or of its parent instance.
                        var requestValue = String.Empty;
                        Instance pInstance;
                        if (c.Field.Equals("LastMilestone"))
                        {
                            // LastMilestone is reloaded with Select, so the stored value is
                            // compared rather than the one on the passed instance.
                            requestValue = Select(instance.SID).LastMilestone;
                        }
                        else if (instance.ParentSID != null && (c.Field.Equals("ParentProcessID") || c.Field.Equals("ParentProcessName") || c.Field.Equals("ParentID") || c.Field.Equals("ParentName") || c.Field.Equals("ParentLastMilestone")))
                        {
                            // The parent instance is loaded by ParentSID. If it is not found,
                            // every parent field compares as an empty string.
                            pInstance = Select(instance.ParentSID);
                            if (pInstance != null)
                            {
                                if (c.Field.Equals("ParentProcessID"))
                                    requestValue = pInstance.ProcessID.ToString();
                                else if (c.Field.Equals("ParentProcessName"))
                                    requestValue = pInstance.ProcessName != null ? pInstance.ProcessName : string.Empty;
                                else if (c.Field.Equals("ParentID"))
                                    requestValue = pInstance.ID.ToString();
                                else if (c.Field.Equals("ParentName"))
                                    requestValue = pInstance.Name  != null ? pInstance.Name : string.Empty;
                                else if (c.Field.Equals("ParentLastMilestone"))
                                    requestValue = pInstance.LastMilestone != null ? pInstance.LastMilestone : string.Empty;
                            }
                            else
                            {
                                requestValue = string.Empty;
                            }
                        }
                        else if (instance.ParentSID == null && (c.Field.Equals("ParentProcessID") || c.Field.Equals("ParentProcessName") || c.Field.Equals("ParentID") || c.Field.Equals("ParentName") || c.Field.Equals("ParentLastMilestone")))
                        {
                            // An instance with no parent compares every parent field as an empty
                            // string.
                            requestValue = string.Empty;
                        }
                        else
                        {
                            // Any other field name is read from the instance by reflection, with
                            // the same null and missing-property behaviour as in the Task branch.
                            if (instance.GetType().GetProperty(c.Field).GetValue(instance, null) == null)
                                requestValue = string.Empty;
                            else
                                requestValue = instance.GetType().GetProperty(c.Field).GetValue(instance, null).ToString();
                        }                       
                        
                        return CompareTaskInput(c, requestValue);
                    case ConditionFieldType.Current_User :
                    case ConditionFieldType.Requester:
                    case ConditionFieldType.Client:
                    case ConditionFieldType.Task_Completer:
                    case ConditionFieldType.Task_Recipient:
                    case ConditionFieldType.Requester_Manager:
                    case ConditionFieldType.Client_Manager:
                    case ConditionFieldType.Task_Completer_Manager:
                    case ConditionFieldType.Task_Recipient_Manager:
                        // The person-based field types first find a contact SID in mergeSID, then
                        // test it by name or by recipient count.
                        var mergeSID = null as string;
                        List<InstanceRecipientTask> irts = null;
                        var compareLatestCompleteRecipTask = null as InstanceRecipientTask;
                        switch (fieldType)
                        {
                            case ConditionFieldType.Task_Completer:
                            case ConditionFieldType.Task_Recipient:
                            case ConditionFieldType.Task_Completer_Manager:
                            case ConditionFieldType.Task_Recipient_Manager:
                                // The completed recipient tasks of the referenced task are listed
                                // newest created first, as in Task_Input.
                                irts = _ireciptaskService.List(itask.InstanceSID, c.ReferenceID).Where(irt => irt.TaskState == TaskState.Completed).OrderByDescending(irt => irt.CreatedDate).ToList();
                                compareLatestCompleteRecipTask = irts.FirstOrDefault();
                                if (compareLatestCompleteRecipTask != null)
                                {
                                    irts.ForEach(delegate(InstanceRecipientTask irt) {
                                        // Only recipient tasks created at the same moment as the
                                        // newest one are taken, and their user SIDs are joined
                                        // with "\r\n".
                                        if (irt.CreatedDate == compareLatestCompleteRecipTask.CreatedDate)
                                            mergeSID += (fieldType == ConditionFieldType.Task_Completer || fieldType == ConditionFieldType.Task_Completer_Manager) ? irt.UserSID + "\r\n" : irt.UserSID + "\r\n";
                                    });
                                }
                                // mergeSID is null when no completed recipient task exists.
                                // Otherwise the trailing "\r\n" is cut off.
                                if (mergeSID != null)
                                    mergeSID = mergeSID.Substring(0, (mergeSID.Length - 2));
                                break;
                            case ConditionFieldType.Requester:
                            case ConditionFieldType.Client:
                            case ConditionFieldType.Requester_Manager:
                            case ConditionFieldType.Client_Manager:
                                // Client uses the instance's ClientSID, and the other three use
                                // its UserSID.
                                mergeSID = (fieldType == ConditionFieldType.Client) ? instance.ClientSID : instance.UserSID;
                                if (fieldType == ConditionFieldType.Client_Manager || fieldType == ConditionFieldType.Requester_Manager)
                                {
                                    // The manager variants replace that SID with ManagerSID from
                                    // the first detail record, cast to ContactProfile.
                                    mergeSID = ((ContactProfile)_contactService.SelectDetail(mergeSID)[0]).ManagerSID;
                                }
                                break;
                            case ConditionFieldType.Current_User:
                                mergeSID = _token.UserID;
                                // View_Preference compares the token's view preference, empty when
                                // unset, and returns without any contact lookup.
                                if (c.Field == "View_Preference")
                                {
                                    var viewPref = String.IsNullOrEmpty(_token.ViewPreference) ? String.Empty : _token.ViewPreference;
                                    return CompareTaskInput(c, viewPref);
                                }
                                break;
                        }

                        var contacts = _contactService.SelectDetail(mergeSID);
                        // A contact matches when its Name contains c.Value. string.Contains with a
                        // string argument is an ordinal, case-sensitive test.
                        var contactmatches = contacts.FindAll(contact => contact.Name.Contains(c.Value) == true);
                        if (fieldType == ConditionFieldType.Task_Completer || fieldType == ConditionFieldType.Task_Completer_Manager || 
                            fieldType == ConditionFieldType.Task_Recipient || fieldType == ConditionFieldType.Task_Recipient_Manager)
                        {
                            if (compareLatestCompleteRecipTask != null)
                            {
                                recipientReq = compareLatestCompleteRecipTask.RecipientReq;
                                // cnt counts the listed recipient tasks whose UserSID equals the
                                // whole mergeSID string. That string is one SID only when the
                                // newest batch had one recipient.
                                cnt = irts.FindAll(irt => irt.UserSID != null && irt.UserSID.Equals(mergeSID)).Count();
                                recipientComplete = compareLatestCompleteRecipTask.RecipientComplete;
                            }
                            // As in Task_Input, zero becomes -1 so that the final test fails
                            // unless the operator is Is_Not.
                            if (cnt == 0 && c.Operator != ConditionOperator.Is_Not)
                                cnt = -1;
                        }
                        else if (contactmatches.Count > 0)
                        {
                            // For requester, client and current-user checks, one contact name
                            // match is enough: all three counts become 1, so the final test
                            // passes. Without a match cnt stays -1 and it fails.
                            cnt = 1;
                            recipientComplete = 1;
                            recipientReq = 1;
                        }
                        break;
                    case ConditionFieldType.Task_State:
                        if (transition == null)
                        {
                            // c.Value must name a TaskState, otherwise Enum.Parse throws.
                            TaskState compareState = (TaskState)Enum.Parse(typeof(TaskState), c.Value);
                            // Without a transition, the other cached instance tasks of this
                            // instance that come from the referenced task are used. They are
                            // matched by base task SID or library SID, case-insensitively, and the
                            // current task is excluded.
                            List<InstanceTask> _latests = _latestInstanceTasks.Where(it => ((string.Equals(c.ReferenceID, it.BaseTask.SID, StringComparison.OrdinalIgnoreCase) || string.Equals(c.ReferenceID, it.BaseTask.LibrarySID, StringComparison.OrdinalIgnoreCase))) && it.InstanceSID == itask.InstanceSID && it.SID != itask.SID).ToList();
                            // A task running in a thread only looks at referenced tasks in the
                            // same thread.
                            if (!String.IsNullOrEmpty(itask.ThreadSID))
                                _latests.RemoveAll(it => it.ThreadSID != itask.ThreadSID);
                            InstanceTask _sourcelatestInstanceTask = null;
                            if (_latests.Count > 0)
                            {
                                // The first entry in the cached list's order is taken as the
                                // source task.
                                _sourcelatestInstanceTask = _latests[0];
                            }
                            if (_sourcelatestInstanceTask != null)
                            {
                                if (c.Operator == ConditionOperator.Is)
                                {
                                    // Evaluated is also met by a Completed or Excluded source
                                    // task.
                                    if (_sourcelatestInstanceTask.TaskState == compareState || ((compareState == TaskState.Evaluated) && ((_sourcelatestInstanceTask.TaskState == TaskState.Completed) || (_sourcelatestInstanceTask.TaskState == TaskState.Excluded))))
                                    {
                                        recipientComplete = 1;
                                        recipientReq = 1;
                                        cnt = 1;
                                        // This break leaves the whole switch, so the Is_Not test
                                        // below is skipped and the final test passes.
                                        break;
                                    }
                                }
                                // Is_Not holds when the state differs. For Evaluated, the source
                                // must also be neither Completed nor Excluded.
                                if ((c.Operator == ConditionOperator.Is_Not) && (_sourcelatestInstanceTask.TaskState != compareState) && ((compareState != TaskState.Evaluated) || ((_sourcelatestInstanceTask.TaskState != TaskState.Completed) && ((_sourcelatestInstanceTask.TaskState != TaskState.Excluded)))))
                                {
                                    recipientComplete = 1;
                                    recipientReq = 1;
                                    cnt = 1;
                                }
                            }
                            else if ((compareState == TaskState.Evaluated) && (c.Operator == ConditionOperator.Is_Not))
                            {
                                // With no source task, only "is not Evaluated" holds. Every other
                                // case leaves cnt at -1 and fails.
                                recipientComplete = 1;
                                recipientReq = 1;
                                cnt = 1;
                            }
                        }
                        else
                        {
                            TaskState compareState = (TaskState)Enum.Parse(typeof(TaskState), c.Value);
                            // With a transition, the current task is not excluded, and the cached
                            // tasks of the referenced task are still filtered by thread.
                            List<InstanceTask> _latests = _latestInstanceTasks.Where(it => ((string.Equals(c.ReferenceID, it.BaseTask.SID, StringComparison.OrdinalIgnoreCase) || string.Equals(c.ReferenceID, it.BaseTask.LibrarySID, StringComparison.OrdinalIgnoreCase))) && it.InstanceSID == itask.InstanceSID).ToList();
                            if (!String.IsNullOrEmpty(itask.ThreadSID))
                                _latests.RemoveAll(it => it.ThreadSID != itask.ThreadSID);
                            // transitions_cnt counts the referenced tasks that have moved past
                            // Initialized, Started, Scheduled and Queued.
                            transitions_cnt = _latests.Where(it => it.TaskState != TaskState.Initialized && it.TaskState != TaskState.Started && it.TaskState != TaskState.Scheduled && it.TaskState != TaskState.Queued).Count();
                           
                            // The setting only needs to exist. When it is absent, the newest
                            // referenced task decides alone, and a match also sets transitions_cnt
                            // to 1.
                            if (ConfigurationManager.AppSettings["disable_eval_latest_task_state"] == null)
                            {
                                    var _sourcelatestInstanceTask = _latests.OrderByDescending(it => it.CreatedDate).FirstOrDefault();
                                    if (_sourcelatestInstanceTask != null && _sourcelatestInstanceTask.TaskState == compareState)
                                    {
                                        cnt = 1;
                                        transitions_cnt = 1;
                                    }
                                    else
                                        cnt = 0;
                            }
                            else
                            {
                                // When the setting exists, every task in the compared state
                                // counts. For example, two Completed and one Started with
                                // compareState Completed give transitions_eval and cnt of 2.
                                var _sourceInstanceTasks = _latests.Where(it => it.TaskState == compareState);
                                transitions_eval = _sourceInstanceTasks.Count();
                                cnt = transitions_eval;
                            }
                            // For Is_Not the match is inverted: cnt is 1 only when no task counted
                            // above is in the state, and transitions_cnt is cleared.
                            if (c.Operator == ConditionOperator.Is_Not)
                            {
                                cnt = cnt == 0 ? 1 : 0;
                                transitions_cnt = 0;
                                // Is_Not Evaluated also holds when the referenced task has no
                                // cached tasks at all.
                                if (compareState == TaskState.Evaluated && _latests.Count() == 0)
                                    cnt = 1; 

                            }

                            // With both recipient counts at 1, the final test reduces to cnt >= 1.
                            recipientComplete = 1;
                            recipientReq = 1;
                        } 
                        break;
                    case ConditionFieldType.Prebuilt:

                        // Prebuilt posts the condition to an evaluation endpoint on the same
                        // scheme, host and port as the data instance's service URL, and compares
                        // the response text.
                        var serviceUri = new Uri(_token.GetDataInstance().ServiceURL);
                        var evaluate_path = serviceUri.Scheme + "://" + serviceUri.Host + ":" + serviceUri.Port.ToString() + "/tasks/mappings/prebuilt/eval";
                        WebRequest myReq = WebRequest.Create(evaluate_path);
                        myReq.Method = "POST";
                        StringBuilder _jobjectBuilder = new StringBuilder();

                        StringWriter _swriter = new StringWriter(_jobjectBuilder);
                        JsonTextWriter _jsonWriter = new JsonTextWriter(_swriter);

                        // The JSON body names the prebuilt check in c.Field and identifies the
                        // instance, the current task and its base task.
                        _jsonWriter.WriteStartObject();
                        _jsonWriter.WritePropertyName("name");
                        _jsonWriter.WriteValue(c.Field);
                        _jsonWriter.WritePropertyName("instance_sid");
                        _jsonWriter.WriteValue(instance.SID);
                        _jsonWriter.WritePropertyName("task_sid");
                        _jsonWriter.WriteValue(itask.SID);
                        _jsonWriter.WritePropertyName("ptask_sid");
                        _jsonWriter.WriteValue(itask.BaseTask.SID);
                        
                        if (destinationBaseTask != null) {
                            _jsonWriter.WritePropertyName("dest_ptask_sid");
                            _jsonWriter.WriteValue(destinationBaseTask.SID);
                        }

                        if (recipient != null)
                        {
                            _jsonWriter.WritePropertyName("recipient");
                            // The recipient is serialized separately and written raw, so it
                            // appears as a nested JSON object rather than a string.
                            _jsonWriter.WriteRawValue(JsonConvert.SerializeObject(recipient));
                        }

                        _jsonWriter.WriteEndObject();
                        _jsonWriter.Flush();
                        _jsonWriter.Close();
                        _swriter.Close();

                        // ContentLength must be the UTF-8 byte count of the body, which can exceed
                        // its character count.
                        byte[] formData = System.Text.Encoding.UTF8.GetBytes(_jobjectBuilder.ToString());
                        myReq.ContentLength = formData.Length;
                        myReq.ContentType = "application/json";
                        
                        /* generate token */
                        OAuthService oauth = new OAuthService(_token);
                        // A restricted access token for the current user is created and sent in an
                        // "OAuth" header.
                        var oauth_token = oauth.GenerateRestrictedAccessToken(_token.DataID, _token.UserID, new int[] { 8 });
                        myReq.Headers.Add("OAuth", "oauth_token=" + oauth_token);

                        // The body has to be written before GetResponse, which sends the request.
                        using (Stream post = myReq.GetRequestStream())
                        {
                            post.Write(formData, 0, formData.Length);
                        }
                        var reqResult = "";
                        try
                        {
                            // The whole response body becomes the value compared against c.Value.
                            reqResult = new StreamReader(myReq.GetResponse().GetResponseStream()).ReadToEnd();
                        }
                        catch (System.Net.WebException ex) 
                        {
                            // An error status still yields its response body for comparison.
                            // Without a response, reqResult stays empty. Exceptions other than
                            // WebException reach the caller.
                            if (ex.Response != null)
                            {
                                try
                                {
                                    reqResult = new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                                }
                                catch { }
                            }
                        }

                        return CompareTaskInput(c, reqResult);
                }
                // The counting branches end here: enough matches and enough completed recipients.
                // For example, recipientReq 2, recipientComplete 3 and cnt 2 give true, but cnt 1
                // gives false.
                if (cnt >= recipientReq && recipientComplete >= recipientReq)
                {
                   result = true;
                }
                return result;
            }
        }
    }
}
