/*
 * Turns one task prefill entry into a concrete value by first normalising its PrefillType label
 * into a ConditionFieldType name and then switching on it. Each case reads from its own source:
 * instance data rows of the latest completed recipient task, properties of the request or its
 * parent, data-object attributes, instance attributes, the current recipient task, a fixed value,
 * task records, or contact profiles of people linked to the request. Many cases find properties by
 * name through reflection, so PrefillField must match a property name exactly. The dAttVals
 * dictionary is shared between the Task_Input and Process_Data_Object cases, so each data object's
 * attribute list is fetched once per dictionary.
 */
namespace Obvetro.Workflow.AppService
{
	using System;
	using System.Collections.Generic;
	using static DataObject;
	using static DataObjectType;
	using static DataObjectAttributeValue;
	using static Group;
	using Obvetro.DataService;
	using static InstanceTask;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using System.Data;
	using System.Diagnostics;
	using System.IO;
	using System.Security.Cryptography;
	using System.Linq;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Web.Configuration;
	using static Task;
	using Microsoft.Scripting.Hosting;
	using IronPython.Hosting;
	using static TaskType;
	using static System.Net.Mime.MediaTypeNames;
	using static Instance;
	using Newtonsoft.Json.Serialization;
	using System.Web.UI.WebControls;
	using System.Security.Policy;
	using StackExchange.Redis;
	using System.Threading.Tasks;
	using System.Globalization;
	using static System.Activator;
	using StringBuilder = System.Text.StringBuilder;
	using System.Reflection;
	using static Obvetro.Workflow.AppService.FormBuilder.Question;
	using Obvetro.Workflow.AppService.FormBuilder;
	using static Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumn;
	using MongoDB.Driver;

	public partial class TaskEngine : BaseService
	{
			/// <summary>
			/// Resolves one prefill entry in place: tp.Value, and for some sources DataType, Meta1,
			/// Meta2, InstanceDataSID, QuestionType, PrefillField or Description, are overwritten
			/// on the object passed in. Nothing is returned.
			/// Called from SetPrefillValues for every prefill type it does not handle itself; the
			/// other parameters are SetPrefillValues' own arguments and the lookups it prepared.
			/// </summary>
			private void ResolvePrefill(TaskPrefill tp, string instance_sid, InstanceRecipientTask irtTask, string threadSID, string client_sid,
				Instance instance, InstanceTaskDataList instanceData, Contact.ContactService contactService,
				InstanceRecipientTask.InstanceRecipientTaskService irecipTaskService, Instance.InstanceService instanceService,
				Dictionary<string, DataObjectAttributeValueList> dAttVals)
            {
                // Stored display labels are mapped to enum names first; "(None)" in particular
                // would not become a valid name through the generic rewrite below.
                if(tp.PrefillType == "Current Task")
                {
                    tp.PrefillType = ConditionFieldType.Current_Task.ToString();
                }
                if (tp.PrefillType == "(None)")
                {
                    tp.PrefillType = ConditionFieldType.None.ToString();
                }
                if (tp.PrefillType == "Fixed Value")
                {
                    tp.PrefillType = ConditionFieldType.Fixed_Value.ToString();
                }
                // Generic rewrite: spaces become underscores and "'s" is removed, so "Task
                // Completer's Manager" becomes "Task_Completer_Manager", which then parses.
                if (!string.IsNullOrEmpty(tp.PrefillType))
                {
                    tp.PrefillType = tp.PrefillType.Replace(" ", "_");
                    tp.PrefillType = tp.PrefillType.Replace("'s", "");
                }
                // Enum.Parse is case-sensitive here and throws for a null, empty or unknown name.
                // A name that parses but has no case below, such as None, leaves tp unchanged.
                switch ((ConditionFieldType)Enum.Parse(typeof(ConditionFieldType), tp.PrefillType))
                {
                    // Task_Input resolves a value entered in another task. It first picks the
                    // latest completed recipient task, then tries a direct row match, and only if
                    // none is found decodes marker suffixes in PrefillField.
                    case ConditionFieldType.Task_Input:
                        // Stays empty when no completed recipient task is found, so the row
                        // lookups below then only match rows whose InstanceRecipTaskSID is the
                        // empty string.
                        var matchRecipTaskSID = string.Empty;
                        // A missing TaskSID is taken from MappingVal, read as three '|'-separated
                        // parts with the task SID last. For "a|b|c" TaskSID becomes "c"; any other
                        // part count leaves it unset.
                        if(string.IsNullOrEmpty(tp.TaskSID))
                        {
                            var vals = tp.MappingVal.Split('|');
                            if(vals.Length == 3)
                            {
                                tp.TaskSID = vals[2];
                            }
                        }

                        // Takes the most recently ended completed recipient task. When a thread is
                        // set, only rows with no thread or the same thread are kept. The filter
                        // delegate is built on each call.
                        var recipTasks = new List<InstanceRecipientTask>();
                        recipTasks = irecipTaskService.List(instance_sid, tp.TaskSID).FindAll(irt => irt.TaskState == TaskState.Completed);
                        if (!string.IsNullOrEmpty(threadSID)) recipTasks = recipTasks.FindAll(irt => string.IsNullOrEmpty(irt.ThreadSID) || irt.ThreadSID == threadSID);
                        if (recipTasks.Count > 0)
                        {
                            // Latest EndDate first; the first row after sorting is the recipient
                            // task whose data is used.
                            recipTasks = recipTasks.OrderByDescending(mt => mt.EndDate).ToList();
                            matchRecipTaskSID = recipTasks[0].SID;
                        }
                         
                        // A row matches by DataSID or by Property. When nothing matches, the
                        // else-if chain below tests PrefillField markers in a fixed order:
                        // ";DATA"/";JSON" are tested before ";COUNT", ";NONE;" and ";ANY;", and
                        // the bare ";" form comes last. A field holding several markers takes the
                        // first branch that matches.
                        var taskInput = instanceData.Find(idata => idata.InstanceRecipTaskSID == matchRecipTaskSID && (idata.DataSID == tp.PrefillField || idata.Property == tp.PrefillField));                        
						// Matches a string made only of digits, including the empty string; used
						// below to treat PrefillField as a numeric DataID.
						var regex = new Regex(@"^\d*$");
						// For an approval link only Description is set, to the text of the task
						// attribute whose SID is what remains after "ApprovalLink" is removed, or
						// to that remainder itself when no attribute has that SID. Value is not
						// touched.
						if (taskInput == null && tp.PrefillField.StartsWith("ApprovalLink"))
						{

							var sOptionSID = tp.PrefillField.Replace("ApprovalLink", "");

							// The task's attributes are listed again on every call; nothing is
							// cached for this lookup.
							var taOption = new TaskAttributeService(_token).List(tp.TaskSID, null).Find(ta => ta.SID == sOptionSID);
							if(taOption != null)
							{
								tp.Description = taOption.Value;
							}
							else
							{
								tp.Description = sOptionSID;
							}
								
						}
						else if(taskInput == null && tp.PrefillField.StartsWith("DATAOBJECT;"))
						{
							var taService = new TaskAttributeService(_token);
							var taTypes = taService.List(tp.TaskSID, null).Find(ta => ta.KeyID == "DataObjectTypeSid");

							var idaf = instanceData.Find(idata => idata.InstanceRecipTaskSID == matchRecipTaskSID && idata.Property == "DataObjectId");

                            if (taTypes != null && idaf != null)
							{
								DataObjectAttributeValueList doavl = null;
								var daService = new DataObjectAttributeValueService(_token);
								var sDataObjectProperty = tp.PrefillField.Replace("DATAOBJECT;", "");
								// Attribute lists are cached in dAttVals for this object, keyed by
								// data-object SID, as in the Process_Data_Object case. Both share one
								// dictionary.
								if(dAttVals.ContainsKey(idaf.Value))
								{
									doavl = dAttVals[idaf.Value];
								}
								else
								{
									doavl = daService.ListAttributesForDataObject(taTypes.Value, idaf.Value, null);
									dAttVals.Add(idaf.Value, doavl);
								}
								
								// Takes the first attribute whose ColumnSID equals the requested
								// column.
								var doav = doavl.Where(a => a.ColumnSID == sDataObjectProperty).FirstOrDefault();
								tp.Value = doav.AttributeValue;
							}
							else
							{
								// Without the type attribute or the object-id row, the value is
								// cleared to null.
								tp.Value = null;
							}
						}
						else if (taskInput == null && (tp.PrefillField.IndexOf(";DATA") > 0 || tp.PrefillField.IndexOf(";JSON") > 0))
                        {
							var sPrefillField = tp.PrefillField;
							var tableDataArray = sPrefillField.Split(';');
							sPrefillField = tableDataArray[0];

							// Rows are ordered by MetaValue1 parsed as an int, with null counted
							// as 0. A non-numeric MetaValue1 makes int.Parse throw a
							// FormatException.
							var dbAttrs = instanceData.FindAll(idata => idata.InstanceRecipTaskSID == matchRecipTaskSID && (idata.DataSID == sPrefillField || idata.Property == sPrefillField)).OrderBy(m => m.MetaValue1 != null ? int.Parse(m.MetaValue1.ToString()) : 0).ToList();
							var fqService = new Obvetro.Workflow.AppService.FormBuilder.Question.QuestionService(_token);
							var fqlic = new QuestionLineItemColumnService(_token);
							var Columns = new QuestionLineItemColumnList();
							Columns = fqlic.List(sPrefillField);
							// Each row's Value is a ";;"-joined list of cell values ending in
							// ";;". Splitting "a;;b;;" gives ["a","b",""], which is why the loops
							// stop one element short of the split length.
							var delimiter = new string[] { ";;" };
							string strAns = "";
							string htmlAns = "";
							string hdnLineItemSIDs = "";
							// jsonAns carries the raw cell text and jsonRaw the formatted text;
							// despite the names, only the ";JSONRAW" marker selects jsonAns.
							string jsonAns = "";
							string jsonRaw = "";
				
							htmlAns += "<table border='1'>";
							jsonRaw = "{\"headers\":[";
							//Adding heading row
							htmlAns += "<tr>";
							// Header row. JsonConvert.ToString yields a quoted, escaped JSON
							// string, so labels containing quotes stay valid JSON.
							for (int i = 0; i < Columns.Count; i++)
							{
								strAns = strAns + Columns[i].ColumnLabel + "\t";
								htmlAns = htmlAns + "<td><b>" + System.Net.WebUtility.HtmlEncode(Columns[i].ColumnLabel) + "</b></td>";
								jsonRaw += JsonConvert.ToString(Columns[i].ColumnLabel);
								if (i < (Columns.Count - 1))
								{
									jsonRaw += ",";
								}
							}
							strAns = strAns + "\n\r";
							htmlAns = htmlAns + "</tr>";
							jsonRaw += "],";
							jsonRaw += "\"rows\":[";
							// Both JSON strings share the same "headers" prefix; from here on each
							// one gets its own row text.
							jsonAns = jsonRaw;
							for (int j = 0; j < dbAttrs.Count(); j++)
							{
								string columnVals = dbAttrs[j].Value;
				
								// StringSplitOptions.None keeps empty cells, so split position i
								// stays aligned with Columns[i].
								var colVals = columnVals.Split(delimiter, StringSplitOptions.None);
								htmlAns += "<tr>";
								jsonRaw += "{";
								jsonAns += "{";

								// Hidden value per row is "MetaValue1;;rawValue" followed by "@@".
								// A row with MetaValue1 "2" and value "a;;b;;" adds "2;;a;;b;;@@".
								hdnLineItemSIDs += dbAttrs[j].MetaValue1 + ";;" + columnVals;

								for (int i = 0; i < colVals.Length - 1; i++)
								{
									// Cell values and columns are matched by position, so a row is
									// expected to have no more values than there are columns.
									var value = fqService.FormatLineItemValue(colVals[i], Columns[i].ColumnStyle);
									strAns = strAns + value + "\t";
									htmlAns = htmlAns + "<td>" + System.Net.WebUtility.HtmlEncode(value) + "</td>";
									jsonRaw += JsonConvert.ToString(Columns[i].ColumnLabel) + ":" + JsonConvert.ToString(value);
									jsonAns += JsonConvert.ToString(Columns[i].ColumnLabel) + ":" + JsonConvert.ToString(colVals[i]);
									// Length - 2 is the last index used, so commas go only between
									// pairs. For "a;;b;;" (length 3) a comma follows i = 0 only.
									if (i < (colVals.Length - 2))
									{
										jsonRaw += ",";
										jsonAns += ",";
									}
								}
								strAns = strAns + "\n\r";
								htmlAns = htmlAns + "</tr>";
								jsonRaw += "}";
								jsonAns += "}";
								// Separates row objects, so the last row gets no trailing comma.
								if (j < (dbAttrs.Count() - 1))
								{
									jsonRaw += ",";
									jsonAns += ",";
								}
								hdnLineItemSIDs += "@@";
							}
							jsonRaw += "]";
							jsonAns += "]";
				
							//Check for SUM line
							var lineItemSum = fqService.GetLineItemSumFromLineItem(sPrefillField);
							// When the line item has a sum question, both JSON strings get a "sum"
							// key holding a one-element array, or [] when no sum row was entered.
							// Example result:
							// {"headers":["A"],"rows":[{"A":"1"}],"sum":[{"A":"1"}]}.
							if (lineItemSum != null)
							{

								jsonRaw += ",\"sum\":";
								jsonAns += ",\"sum\":";

								// Sum rows are sorted by MetaValue1 as a string; only the first
								// one is rendered.
								var sumAttrs = instanceData.FindAll(idata => idata.InstanceRecipTaskSID == matchRecipTaskSID && idata.DataSID == lineItemSum.SID).OrderBy(d => d.MetaValue1).ToList();
								// ";PLUSSUM" makes the hidden string also carry "#SUMROW#"
								// followed by the raw sum row.
								var plusSUM = tp.PrefillField.IndexOf(";PLUSSUM") > 0;


								if (sumAttrs != null && sumAttrs.Count() > 0)
								{
									htmlAns += "<tr>";
									jsonRaw += "[{";
									jsonAns += "[{";

									if (plusSUM)
									{
										hdnLineItemSIDs = hdnLineItemSIDs + "#SUMROW#" + sumAttrs[0].Value;
									}

									var sumVals = sumAttrs[0].Value.Split(delimiter, StringSplitOptions.None);
									for (int i = 0; i < sumVals.Length - 1; i++)
									{
										var value = fqService.FormatLineItemValue(sumVals[i], Columns[i].ColumnStyle);
										strAns = strAns + value + "\t";
										htmlAns = htmlAns + "<td><b>" + System.Net.WebUtility.HtmlEncode(value) + "</td>";
										jsonRaw += JsonConvert.ToString(Columns[i].ColumnLabel) + ":" + JsonConvert.ToString(value);
										jsonAns += JsonConvert.ToString(Columns[i].ColumnLabel) + ":" + JsonConvert.ToString(sumVals[i]);
										if (i < (sumVals.Length - 2))
										{
											jsonRaw += ",";
											jsonAns += ",";
										}
									}
									strAns = strAns + "\n\r";
									htmlAns = htmlAns + "</tr>";
									jsonRaw += "}]";
									jsonAns += "}]";
								}
								else
								{
									jsonRaw += "[]";
									jsonAns += "[]";
								}
							}
				
							htmlAns += "</table>";
							jsonRaw += "}";
							jsonAns += "}";
				
							// ";JSON" also matches ";JSONRAW", so JSONRAW always selects JSON
							// output. It then replaces the formatted JSON with the raw-value JSON.
							var useJSON = tp.PrefillField.IndexOf(";JSON") > 0;
				
							if (tp.PrefillField.IndexOf(";JSONRAW") > 0)
							{
								jsonRaw = jsonAns;
							}
				
							// Value gets JSON or tab text and Meta1 gets JSON or HTML; Meta2
							// carries the per-row hidden string.
							tp.Value = useJSON ? jsonRaw : strAns;
							tp.Meta1 = useJSON ? jsonRaw : htmlAns;
							tp.Meta2 = hdnLineItemSIDs;
							tp.DataType = DataType.LineItem;
						}
						else if (taskInput == null && tp.PrefillField.IndexOf(";COUNT") > 0)
						{
							var sPrefillField = tp.PrefillField;
							var countArray = sPrefillField.Split(';');
							sPrefillField = countArray[0];

							var dbAttrs = instanceData.FindAll(idata => idata.InstanceRecipTaskSID == matchRecipTaskSID && (idata.DataSID == sPrefillField || idata.Property == sPrefillField));
							tp.Value = dbAttrs.Count();
							tp.DataType = DataType.String;
						}
						else if (taskInput == null && tp.PrefillField.IndexOf(";NONE;") > 0)
						{
							tp.Value = "";
							tp.DataType = DataType.String;
						}
						else if (taskInput == null && tp.PrefillField.IndexOf(";ANY;") > 0)
						{
							// "Question;ANY;Label" reads the column with that label from the first
							// row, the one with the lowest MetaValue1. The value is raw, not
							// formatted. Any failure, such as no rows, no such column or an index
							// out of range, produces an empty string.
							try
							{
								var sPrefillField = tp.PrefillField;
								var prefillInfoArray = sPrefillField.Split(';');
								var sVal = sPrefillField.Split(';')[1];
								var sIndex = sPrefillField.Split(';')[2];
								sPrefillField = prefillInfoArray[0];

								var dbAttrs = instanceData.FindAll(idata => idata.InstanceRecipTaskSID == matchRecipTaskSID && (idata.DataSID == sPrefillField || idata.Property == sPrefillField)).OrderBy(m => m.MetaValue1 != null ? int.Parse(m.MetaValue1.ToString()) : 0).ToList();
								var fqService = new Obvetro.Workflow.AppService.FormBuilder.Question.QuestionService(_token);
								var fqlic = new QuestionLineItemColumnService(_token);
								var Column = new QuestionLineItemColumn();
								var delimiter = new string[] { ";;" };
								Column = fqlic.FindByLabel(sPrefillField, sIndex);
								var colVals = dbAttrs[0].Value.Split(delimiter, StringSplitOptions.None);
								tp.Value = colVals[Column.Ordinal];
								tp.DataType = DataType.String;
							}
							catch (Exception ex)
							{
								tp.Value = "";
								tp.DataType = DataType.String;
							}
						}
						else if (taskInput == null && tp.PrefillField.IndexOf(";") > 0)
						{
							var sPrefillField = tp.PrefillField;
							var prefillInfoArray = sPrefillField.Split(';');
							sPrefillField = prefillInfoArray[0];
							var sIndex = prefillInfoArray[1];

							var dbAttr = instanceData.Find(idata => idata.InstanceRecipTaskSID == matchRecipTaskSID && idata.DataSID == sPrefillField);
							if (dbAttr != null)
							{
								var fqService = new Obvetro.Workflow.AppService.FormBuilder.Question.QuestionService(_token);
								Obvetro.Workflow.AppService.FormBuilder.Question currLineItem = fqService.GetLineItemFromLineItemSum(sPrefillField);
								var fqlic = new QuestionLineItemColumnService(_token);
								var Column = new QuestionLineItemColumn();
								Column = fqlic.FindByLabel(currLineItem.SID, sIndex);

								var delimiter = new string[] { ";;" };
								var colVals = dbAttr.Value.Split(delimiter, StringSplitOptions.None);

								tp.Value = fqService.FormatLineItemValue(colVals[Column.Ordinal], Column.ColumnStyle);
								tp.DataType = DataType.String;
							}
						}
                        else if (taskInput == null && regex.IsMatch(tp.PrefillField) && irtTask != null && irtTask.BaseTask.TaskTypeName.ToLower() != "power form")
                        {
                            var idaf = instanceData.Where(idata => idata.TaskSID == tp.TaskSID && idata.DataID == tp.PrefillField).FirstOrDefault();
                            if (idaf != null)
                            {
                                tp.Value = idaf.Value;
                            }
                        }
						else if (taskInput != null)
						{
							// A direct match copies the value together with its metadata, type,
							// row SID and question type.
							tp.Value = taskInput.Value;
							tp.Meta1 = taskInput.MetaValue1;
							tp.Meta2 = taskInput.MetaValue2;
							tp.DataType = taskInput.DataType;
							tp.InstanceDataSID = taskInput.SID;
                            tp.QuestionType = taskInput.QuestionType;
                            
                            // For file-attachment questions with FilenameWithoutExt, each
                            // comma-separated name is trimmed and loses its directory and
                            // extension. "a.pdf, b.docx" becomes "a,b".
                            if(tp.QuestionType != null && 
                               tp.QuestionType.Contains("FileAttachment") &&
                               tp.FileAttribute == "FilenameWithoutExt" &&
                               !string.IsNullOrEmpty(taskInput.Value) )
							{
								var prefillValues = taskInput.Value.Split(',');
								var valuesWithoutext = new List<string>();
								foreach (var fileWithExt in prefillValues)
								{
									var fileWithoutExt = Path.GetFileNameWithoutExtension(fileWithExt.Trim());
									valuesWithoutext.Add(fileWithoutExt);
                                }

								var concatenatedValues = string.Join(",", valuesWithoutext);
								tp.Value = concatenatedValues;
							}

							// The conversions below run after the file-name step and read
							// taskInput.Value again. A DateTime or Numeric row therefore ends with
							// the converted original value.
							if (!string.IsNullOrEmpty(taskInput.Value))
							{
								//Special handling for contact search  
								if(taskInput.MetaValue2 != null && taskInput.MetaValue2.
								   Equals("ContactSearch", StringComparison.OrdinalIgnoreCase) &&
								   !taskInput.Value.Contains(","))
								{
									try
									{
										tp.Value = new Guid(taskInput.Value);
									}
									catch
									{
										tp.Value = null;
									}

								}

								if (taskInput.DataType == DataType.DateTime)
								{
									// Parsed with US conventions (month before day). An
									// unparseable string throws a FormatException.
									tp.Value = DateTime.Parse(taskInput.Value, new CultureInfo("en-us").DateTimeFormat);
								}
								else if (taskInput.DataType == DataType.Numeric)
								{
									// decimal.TryParse uses the current culture. On failure
									// tp.Value keeps the string copied above.
									decimal valNum = decimal.MinusOne;
									if (decimal.TryParse(taskInput.Value, out valNum))
									{
										tp.Value = valNum;
									}
								}
							}
						}

						break;

					// Request reads a property of the instance named by PrefillField. Names
					// containing "SID" (case-sensitive here) are converted to a Guid, with null or
					// empty becoming Guid.Empty.
					case ConditionFieldType.Request:

						if (instance != null)
						{
							var pInfo = instance.GetType().GetProperty(tp.PrefillField);
							object val = null;

							if (pInfo != null)
							{
								val = pInfo.GetValue(instance, null);
								if (pInfo.Name.IndexOf("SID", StringComparison.Ordinal) != -1)
								{
									val = !string.IsNullOrEmpty(val as string) ? new Guid(val as string) : Guid.Empty;
								}
							}
							else
							{
								// "Parent…" fields are not instance properties and are served from
								// the parent instance. A field that is neither a property nor one
								// of these five names leaves tp unchanged.
								if (instance.ParentSID != null)
								{
									if (tp.PrefillField.Equals("ParentProcessID")
										|| tp.PrefillField.Equals("ParentProcessName")
										|| tp.PrefillField.Equals("ParentID")
										|| tp.PrefillField.Equals("ParentName")
										|| tp.PrefillField.Equals("ParentLastMilestone")
									   )
									{

										var parentInstance = instanceService.Select(instance.ParentSID);
										if (parentInstance != null)
										{
											if (tp.PrefillField.Equals("ParentProcessID"))
												tp.Value = parentInstance.ProcessID;
											else if (tp.PrefillField.Equals("ParentProcessName"))
												tp.Value = parentInstance.ProcessName;
											else if (tp.PrefillField.Equals("ParentID"))
												tp.Value = parentInstance.ID;
											else if (tp.PrefillField.Equals("ParentName"))
												tp.Value = parentInstance.Name;
											else if (tp.PrefillField.Equals("ParentLastMilestone"))
												tp.Value = parentInstance.LastMilestone;
										}
										else
										{
											tp.Value = null;
										}
									} //Load the parent information if exist

								}

								// Without a parent, the five parent fields resolve to null, not to
								// a leftover value.
								if (instance.ParentSID == null)
								{
									if (tp.PrefillField.Equals("ParentProcessID")
										|| tp.PrefillField.Equals("ParentProcessName")
										|| tp.PrefillField.Equals("ParentID")
										|| tp.PrefillField.Equals("ParentName")
										|| tp.PrefillField.Equals("ParentLastMilestone")
									   )
										tp.Value = null;
								}

							}

							// Only the reflection path sets val, and a null property value leaves
							// tp.Value as it was.
							if (val != null)
							{
								tp.Value = val;
							}
							
						}
						else
						{
							// With no instance only "Name" resolves: the recipient task's instance
							// name, or, when that is empty, the name in the first row returned for
							// the task's process.
							if (tp.PrefillField == "Name")
							{
								if (irtTask != null)
								{
									tp.Value = irtTask.InstanceName;

									if (string.IsNullOrEmpty(irtTask.InstanceName) && irtTask.BaseTask != null)
									{
										tp.Value = new Obvetro.Workflow.AppService.Process.ProcessService(_token).Select(irtTask.BaseTask.ProcessID)[0].Name;
									}
								}
							}
						}
						break;

					case ConditionFieldType.Process_Data_Object:
						// Process_Data_Object treats PrefillField as a column SID of the
						// instance's data object and always yields String type.
						tp.DataType = DataType.String;

						if (instance == null)
						{
							tp.Value = "";
						}
						else
						{
							var dobjtypeSID = instance.DataObjectTypeSID;
							var dobjSID = instance.DataObjectID;
							DataObjectAttributeValueList dobjAttrs = null;
							// The data object ID is the cache key in the shared dictionary, so it
							// must not be null; ContainsKey throws on a null key.
							if (dAttVals.ContainsKey(dobjSID))
							{
								dobjAttrs = dAttVals[dobjSID];
							}
							else
							{
								dobjAttrs = new DataObjectAttributeValueService(_token).ListAttributesForDataObject(dobjtypeSID, dobjSID, null);
								dAttVals.Add(dobjSID, dobjAttrs);
							}

							var dobjAttr = dobjAttrs.Where(a => a.ColumnSID == tp.PrefillField).FirstOrDefault();
							tp.Value = dobjAttr.AttributeValue;
						}

						break;

					case ConditionFieldType.Instance_Attribute:
						// Empty string is the result when there is no instance or no attribute
						// with that key.
						tp.Value = "";
						if (instance != null)
						{
							var instAttr = new InstanceAttributeService(_token).Find(instance.SID, tp.PrefillField);

							if (instAttr != null)
							{
								var value = "";
								//If its a file divide the result by , and get the formatted_filename
								if (instAttr.Type == "FileAttachment")
								{
									var prefillValues = instAttr.Value.Split(',');
									for (var a = 0; a < prefillValues.Length; a++)
									{
										var fileInfo = GetInstanceAttributeAttachmentInfo(prefillValues[a], instance.SID).ToDictionary(p => p[0] as string, p => p[1]);
										value = value + (fileInfo["formatted_filename"] as string) + ",";
									}

									// Split always returns at least one element, so the loop ran
									// and there is a trailing comma to remove.
									value = value.Substring(0, value.Length - 1);

									tp.Value = value;

									tp.InstanceDataSID = prefillValues[0];
									tp.Meta2 = instAttr.Value;

								}
								else
								{
									tp.Value = instAttr.Value;
								}


							}
						}
						break;

					case ConditionFieldType.Current_Task:
						// Due and timeout dates fall back to the literal "#duedate#" or
						// "#timeoutdate#" when there is no current task or the date is unset
						// (DateTime.MinValue).
						if(tp.PrefillField == "DueDate")
						{
							if (irtTask != null && irtTask.DueDate != DateTime.MinValue)
							{
								tp.Value = irtTask.DueDate;
							}
							else
							{
								tp.Value = "#duedate#";
							}
						}
						else if(tp.PrefillField == "TimeoutDate")
						{
							if (irtTask != null && irtTask.TimeoutDate != DateTime.MinValue)
							{
								tp.Value = irtTask.TimeoutDate;
							}
							else
							{
								tp.Value = "#timeoutdate#";
							}
						}
						else if (irtTask != null)
						{
							object valCr = null;
							if (tp.PrefillField == "Name")
							{
								// PrefillField is renamed to "TaskName" on tp itself, so the
								// rename stays on the object after this call.
								tp.PrefillField = "TaskName";
								valCr = irtTask.TaskName ?? irtTask.BaseTask.Name;
							}
							else if (tp.PrefillField == "RecipientName" && !string.IsNullOrEmpty(irtTask.UserSID))
							{
								// The recipient's display name comes from the first contact row
								// for the task's UserSID.
								valCr = contactService.Select(irtTask.UserSID)[0].Name;
							}
							else if (tp.PrefillField == "Priority" && irtTask.BaseTask != null)
							{
								valCr = irtTask.BaseTask.Priority;
							}
							else if (tp.PrefillField == "TaskType" && irtTask.BaseTask != null)
							{
								valCr = irtTask.BaseTask.TaskTypeName;
							}
							else
							{
								// Other fields are read from the current recipient task by name.
								// "SID" matching is case-insensitive here, and string SIDs become
								// Guids.
								var pInfo = irtTask.GetType().GetProperty(tp.PrefillField);
								if (pInfo != null)
								{
									valCr = pInfo.GetValue(irtTask, null);
									if (pInfo.Name.IndexOf("SID", StringComparison.OrdinalIgnoreCase) != -1)
									{
										valCr = !string.IsNullOrEmpty(valCr as string) ? new Guid(valCr as string) : Guid.Empty;
									}
								}
							}

							// A null result leaves any earlier Value in place.
							if (valCr != null)
							{
								tp.Value = valCr;
							}
						}

						break;

                    case ConditionFieldType.Fixed_Value:
                        // "{TIMESTAMP}" gives the current date and time in the token's time zone,
                        // formatted with the global date format or, if none is set, the locale's
                        // short date pattern. FindSystemTimeZoneById throws for an unknown zone
                        // ID.
                        if (!string.IsNullOrEmpty(tp.PrefillField) && tp.PrefillField.ToString() == "{TIMESTAMP}")
                        {
                            TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById(_token.TimeZone);
                            var currentTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
                            string dateFormat = _token.GetDataInstance().GlobalDateFormat;
                            if (string.IsNullOrEmpty(dateFormat))
                            {
                                dateFormat = new CultureInfo(_token.Locale).DateTimeFormat.ShortDatePattern;
                            }
                            tp.Value = currentTime.ToString(dateFormat);
                        }
                        else if (!string.IsNullOrEmpty(tp.PrefillField))
                        {
                            tp.Value = tp.PrefillField;
                        }
                        else
                        {
                            // With no field, the fixed text is taken from Description with every
                            // "Fixed Value - " removed.
                            tp.Value = tp.Description.Replace("Fixed Value - ", "");
                        }

                        tp.DataType = DataType.String;
                        break;

                    case ConditionFieldType.Task_State:
						// ?? only falls back on null, so an empty TaskSID ends the case without
						// trying PrefillField.
						var taskTsSID = tp.TaskSID ?? tp.PrefillField;
						if(string.IsNullOrEmpty(taskTsSID)) break;

						var recipTaskTss = new List<InstanceRecipientTask>();
						recipTaskTss = irecipTaskService.List(instance_sid, taskTsSID);
						if(recipTaskTss.Count > 0)
						{
                            // Uses the first recipient row as listed, with no state, thread or
                            // date filtering, and reports the state name of its instance task.
                            var tss = new InstanceTaskService(_token).Select(recipTaskTss[0].InstanceTaskSID);
                            tp.Value = Convert.ToString(tss.TaskState);
                        }
						break;


                    case ConditionFieldType.Task:
                        // Task resolves fields of the task instance (instTask, from the first
                        // recipient row) or of its latest completed recipient (recipTaskO),
                        // depending on PrefillField.
                        var taskSID = tp.TaskSID ?? tp.PrefillField;
                        if (string.IsNullOrEmpty(taskSID)) break;

                        var recipTask = new List<InstanceRecipientTask>();
                        recipTask = irecipTaskService.List(instance_sid, taskSID);
                        if (recipTask.Count > 0)
                        {
                            var instTask = new InstanceTaskService(_token).Select(recipTask[0].InstanceTaskSID);

                            var completedRecipTasks = new List<InstanceRecipientTask>();
                            // This query uses tp.TaskSID, not the taskSID fallback, so when only
                            // PrefillField carries the SID, the list is queried with a null task.
                            completedRecipTasks = irecipTaskService.List(instance_sid, tp.TaskSID).FindAll(irt => irt.TaskState == TaskState.Completed);
                            var recipTaskO = default(InstanceRecipientTask);
                            object val = null;
                            if (!string.IsNullOrEmpty(threadSID)) completedRecipTasks = completedRecipTasks.FindAll(irt => string.IsNullOrEmpty(irt.ThreadSID) || irt.ThreadSID == threadSID);
                            if (completedRecipTasks.Count > 0)
                            {
                                completedRecipTasks = completedRecipTasks.OrderByDescending(mt => mt.EndDate).ToList();
                                recipTaskO = completedRecipTasks[0];
                            }

                            // Definition fields come from the base task. TaskType is renamed to
                            // TaskTypeName on tp to match the property name.
                            if (tp.PrefillField == "Name" ||
                                tp.PrefillField == "Priority" ||
                                tp.PrefillField == "TaskType")
							{
								if(tp.PrefillField == "TaskType")
                                {
									tp.PrefillField = "TaskTypeName";
                                }

								var pInfo = instTask.BaseTask.GetType().GetProperty(tp.PrefillField);
                                if (pInfo != null)
                                {
                                    val = pInfo.GetValue(instTask.BaseTask, null);
                                    if (val != null)
                                    {
                                        tp.Value = val;
                                    }
                                }
                            }
                            else if (tp.PrefillField == "ITaskSID" || tp.PrefillField == "SID")
                            {
                                // Yields the instance task's SID as stored, without converting it
                                // to a Guid.
                                tp.Value = instTask.SID;
                            }
                            else if (tp.PrefillField == "RecipientName" && recipTaskO != null && !string.IsNullOrEmpty(recipTaskO.UserSID))
                            {
                                tp.Value = contactService.Select(recipTaskO.UserSID)[0].Name;
                            }
                            else if (recipTaskO != null && (tp.PrefillField == "StartDate" ||
                                      tp.PrefillField == "DueDate" ||
                                      tp.PrefillField == "ReminderDate" ||
                                      tp.PrefillField == "TaskState" ||
                                      tp.PrefillField == "TimeoutDate"))
							{
                                var pInfo = recipTaskO.GetType().GetProperty(tp.PrefillField);
                                if (pInfo != null)
                                {
                                    val = pInfo.GetValue(recipTaskO, null);
                                    if (val != null)
                                    {
                                        if (!(val is DateTime) || (DateTime)val != DateTime.MinValue)
                                        {
                                            tp.Value = val;
                                        }

                                        if (tp.PrefillField == "TaskState")
                                        {
                                            tp.Value = Convert.ToString((TaskState)val);
                                        }
                                    }
                                }
                            }
							else if(tp.PrefillField == "MinutesPastDue" && recipTaskO != null && 
								recipTaskO.DueDate != DateTime.MinValue)
							{
								tp.Value = TaskEngine.TimeDifferenceInMinutes(DateTime.Now, recipTaskO.DueDate);
							}
							else if(tp.PrefillField == "MinutesAssignToStart" && recipTaskO != null && 
								recipTaskO.StartDate != DateTime.MinValue && recipTaskO.CreatedDate != DateTime.MinValue)
							{
								tp.Value = TaskEngine.TimeDifferenceInMinutes(recipTaskO.StartDate, recipTaskO.CreatedDate);
							}
                            else if (tp.PrefillField == "RequestStartToTaskEndMinutes" && recipTaskO != null &&
                                instance.StartDate != DateTime.MinValue && recipTaskO.EndDate != DateTime.MinValue)
                            {
                                tp.Value = TaskEngine.TimeDifferenceInMinutes(instance.StartDate, recipTaskO.EndDate);
                            }
                            else if (tp.PrefillField == "RequestStartToTaskStartMinutes" && recipTaskO != null &&
                                instance.StartDate != DateTime.MinValue && recipTaskO.StartDate != DateTime.MinValue)
                            {
                                tp.Value = TaskEngine.TimeDifferenceInMinutes(instance.StartDate, recipTaskO.StartDate);
                            }
                            else if (tp.PrefillField == "MinutesStartToComplete" && recipTaskO != null &&
                                recipTaskO.StartDate != DateTime.MinValue && recipTaskO.EndDate != DateTime.MinValue)
                            {
                                tp.Value = TaskEngine.TimeDifferenceInMinutes(recipTaskO.StartDate, recipTaskO.EndDate);
                            }
                            else if (tp.PrefillField == "MinutesAssignToComplete" && recipTaskO != null &&
                                recipTaskO.CreatedDate != DateTime.MinValue && recipTaskO.EndDate != DateTime.MinValue)
                            {
                                tp.Value = TaskEngine.TimeDifferenceInMinutes(recipTaskO.CreatedDate, recipTaskO.EndDate);
                            }
							//Return link to the complete task page
							else if(tp.PrefillField == "CompletedFormLink" && recipTaskO != null)
							{
								// A completed-form link sets only Meta1 (recipient task SID) and
								// Meta2 (task SID); Value is left unchanged.
								tp.Meta1 = recipTaskO.SID;
								tp.Meta2 = recipTaskO.TaskSID;
							}
							else
							{
                                // Remaining fields are read from the instance task by name, with
                                // ITaskState as an alias for TaskState.
                                if (tp.PrefillField == "ITaskState")
                                {
                                    tp.PrefillField = "TaskState";
                                }

                                var pInfo = instTask.GetType().GetProperty(tp.PrefillField);
                                if (pInfo != null)
                                {
                                    val = pInfo.GetValue(instTask, null);
                                    if (val != null)
                                    {
                                        if (!(val is DateTime) || (DateTime)val != DateTime.MinValue)
                                        {
                                            tp.Value = val;
                                        }

                                        if (tp.PrefillField == "TaskState")
                                        {
                                            tp.Value = Convert.ToString((TaskState)val);
                                        }
                                    }
                                }
                            }
                        }
                        break;

					case ConditionFieldType.Requester:
					case ConditionFieldType.Client:
					case ConditionFieldType.Task_Completer:
					case ConditionFieldType.Task_Recipient:
					case ConditionFieldType.Requester_Manager:
					case ConditionFieldType.Client_Manager:
					case ConditionFieldType.Task_Completer_Manager:
					case ConditionFieldType.Task_Recipient_Manager:
					case ConditionFieldType.Current_User:
						// Person-based types first pick a contact SID (persSid) and then read the
						// ContactProfile property named by PrefillField. The inner switch parses
						// the already normalised PrefillType a second time.
						string persSid = null;

						switch ((ConditionFieldType)Enum.Parse(typeof(ConditionFieldType), tp.PrefillType))
						{
							case ConditionFieldType.Task_Completer:
							case ConditionFieldType.Task_Recipient:
							case ConditionFieldType.Task_Completer_Manager:
							case ConditionFieldType.Task_Recipient_Manager:

								// With neither a request nor a task, recipient types fall back to
								// the current user or that user's manager; completer types get no
								// person.
								if (instance == null && irtTask == null)
								{
									if(tp.PrefillType == ConditionFieldType.Task_Recipient.ToString())
                                    {
										persSid = _token.UserID;
                                    } else if (tp.PrefillType == ConditionFieldType.Task_Recipient_Manager.ToString())
                                    {
										persSid = ((ContactProfile)contactService.SelectDetail(_token.UserID)[0]).ManagerSID;
                                    }
								}
								else if (instance != null)
								{
									var recipients = new List<InstanceRecipientTask>();
									if (tp.PrefillType == ConditionFieldType.Task_Completer.ToString() ||
									    tp.PrefillType == ConditionFieldType.Task_Completer_Manager.ToString())
									{
										// Completer types consider only completed recipient tasks;
										// recipient types consider every state.
										recipients = irecipTaskService.List(instance_sid, tp.TaskSID).FindAll(irtask => irtask.TaskState == TaskState.Completed);
									}
									else
									{
										recipients = irecipTaskService.List(instance_sid, tp.TaskSID);
									}

									// This filter tests for null only, so an empty threadSID still
									// filters, keeping rows whose ThreadSID is null or empty.
									if (threadSID != null) recipients = recipients.FindAll(irt => irt.ThreadSID == null || irt.ThreadSID == threadSID);
									if (recipients.Count > 0)
									{
										// The latest row by EndDate is used; manager types then
										// read ManagerSID from that user's first profile row.
										recipients = recipients.OrderByDescending(mt => mt.EndDate).ToList();
										if (tp.PrefillType == ConditionFieldType.Task_Completer.ToString() ||
									        tp.PrefillType == ConditionFieldType.Task_Recipient.ToString())
										{
											persSid = recipients[0].UserSID;
										}else if (tp.PrefillType == ConditionFieldType.Task_Completer_Manager.ToString() ||
									              tp.PrefillType == ConditionFieldType.Task_Recipient_Manager.ToString())
										{
											persSid = ((ContactProfile)contactService.SelectDetail(recipients[0].UserSID)[0]).ManagerSID;
										}
									}
									else
									{
										// When no rows match and there is no current task,
										// recipient types fall back to the current user or that
										// user's manager.
										if (irtTask == null)
										{
											if (tp.PrefillType == ConditionFieldType.Task_Recipient.ToString())
											{
												persSid = _token.UserID;
											}
											else if (tp.PrefillType == ConditionFieldType.Task_Recipient_Manager.ToString())
											{
												persSid = ((ContactProfile)contactService.SelectDetail(_token.UserID)[0]).ManagerSID;
											}
										}
									}

									// A recipient type with no TaskSID that is still unresolved
									// falls back to the current task's recipient.
									if (persSid == null &&
									   tp.PrefillType == ConditionFieldType.Task_Recipient.ToString() &&
									   tp.TaskSID == null &&
									   irtTask != null)
									{
										persSid = irtTask.UserSID;
									}
								}

								break;

							case ConditionFieldType.Requester:
							case ConditionFieldType.Client:
							case ConditionFieldType.Requester_Manager:
							case ConditionFieldType.Client_Manager:
								if (instance == null)
								{
                                    // irtTask is not null-checked here. For Client types with
                                    // no request, the task's ManagerSID is preferred over
                                    // client_sid.
                                    if (tp.PrefillType.StartsWith("Client") && !string.IsNullOrEmpty(irtTask.ManagerSID))
                                    {
                                        persSid = irtTask.ManagerSID;
                                    }
                                    else if (!string.IsNullOrEmpty(client_sid) && tp.PrefillType == ConditionFieldType.Client.ToString())
									{
										persSid = client_sid;
									}
									else
									{
										persSid = _token.UserID;
									}
								}
								else
								{
									// With a request, Client types use its ClientSID and Requester
									// types its UserSID.
									persSid = tp.PrefillType.StartsWith("Client") ? instance.ClientSID : instance.UserSID;
								}

								// Manager types swap the person for the ManagerSID on their first
								// profile row.
								if (tp.PrefillType == ConditionFieldType.Requester_Manager.ToString())
								{
									persSid = ((ContactProfile)contactService.SelectDetail(persSid)[0]).ManagerSID;
								}
								
								// Client_Manager prefers client_sid when given. With no request,
								// an empty task ManagerSID and client_sid "c", persSid is first
								// the token user and then becomes the manager of "c".
								if (tp.PrefillType == ConditionFieldType.Client_Manager.ToString())
								{
									if (string.IsNullOrEmpty(client_sid))
									{
										persSid = ((ContactProfile)contactService.SelectDetail(persSid)[0]).ManagerSID;
									}
									else
									{
										persSid = ((ContactProfile)contactService.SelectDetail(client_sid)[0]).ManagerSID;
									}
								}

								break;

							case ConditionFieldType.Current_User:
								persSid = _token.UserID;
								break;
						}

						// A null or empty persSid leaves tp unchanged.
						if (persSid != null && persSid != string.Empty)
						{
							// View_Preference comes from the token, not from the selected person's
							// profile.
							if (tp.PrefillField == "View_Preference")
							{
								tp.DataType = DataType.String;
								tp.Value = (string.IsNullOrEmpty(_token.ViewPreference) ? string.Empty : _token.ViewPreference);
							}
							else
							{
								var pdr = (ContactProfile)contactService.SelectDetail(persSid)[0];
								// Profile properties are found by name. SID-named values become
								// Guids, and SignatureFileSid also puts the profile's own SID into
								// Meta2.
								var pInfo = typeof(ContactProfile).GetProperty(tp.PrefillField);
								if (pInfo != null)
								{
									tp.Value = pInfo.GetValue(pdr, null);
									if (pInfo.Name.IndexOf("SID", StringComparison.OrdinalIgnoreCase) != -1)
									{
										tp.Value = !string.IsNullOrEmpty(tp.Value as string) ? new Guid(tp.Value as string) : Guid.Empty;

										if (tp.PrefillField == "SignatureFileSid")
										{
											tp.Meta2 = pdr.SID;
										}
									}
								}
							}
						}

						break;
				};
            }

    }
}
