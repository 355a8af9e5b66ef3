/*
 * Exposes service operations for administering form questions, their choices and reports, each
 * building a fresh application-layer service from the caller's _userToken and converting between
 * contract objects and workflow objects through the Converter Export/Import pairs. The question
 * operations insert, update, delete, list and renumber questions within one page of a form, and
 * two of them return a page number for the client to show next. The report operations check Edit,
 * Create, Delete or ViewConfig rights on either the report itself or its category, then save or
 * read report settings. ExportReport and ImportReport share one XML layout: export writes a header
 * of report properties at the top of the report file, and import reads that header back and strips
 * it before storing the file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Obvetro.Common;
using Obvetro.Workflow.AppService;
using static Obvetro.Workflow.AppService.FormBuilder.Form;
using static Obvetro.Workflow.AppService.FormBuilder.Question;
using static Obvetro.Workflow.AppService.FormBuilder.QuestionChoice;
using static Obvetro.Workflow.AppService.Report50;
using MelreTix.Service.Contracts;
using Report = Obvetro.Workflow.AppService.Report50.Report;
using PermissionType = Obvetro.Workflow.AppService.PermissionType;
using ObjectType = Obvetro.Workflow.AppService.ObjectType;
using ReportType = Obvetro.Workflow.AppService.Report50.ReportType;
using FilterService = Obvetro.Workflow.AppService.FilterService;
using Instance = Obvetro.Workflow.AppService.Instance;
using ReportDataType = Obvetro.Workflow.AppService.Report50.ReportDataType;
using InstanceTask = Obvetro.Workflow.AppService.InstanceTask;

namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        // QUESTIONS
        public int DeleteQuestion(string question_sid)
        {
            // Looks the question up first because its page and form are needed after it is gone;
            // if nothing matches, the method deletes nothing and returns page 1.
            QuestionService svc = new QuestionService(_userToken);
            Obvetro.Workflow.AppService.FormBuilder.Question question = svc.Select(question_sid).FirstOrDefault();
            int pageNumber = 1;

            if (question != null)
            {
                pageNumber = question.Page;
                string formSID = question.FormSID;

                // DELETE
                svc.Delete(question);

                // Get existing questions
                Obvetro.Workflow.AppService.FormBuilder.QuestionList existingQuestions = svc.List(formSID, pageNumber);

                // RE-ORDER questions if any remain on this page
                if (existingQuestions != null && existingQuestions.Count > 0)
                {
                    // Renumbers the remaining questions 1..n in list order, writing back only
                    // those whose ordinal changed. Example: ordinals 1, 3, 4 after deleting the
                    // second question become 1, 2, 3, with two updates.
                    int newOrdinal = 1;
                    existingQuestions.ForEach(q =>
                                                  {
                                                      if (q.Ordinal != newOrdinal)
                                                      {
                                                          q.Ordinal = newOrdinal;
                                                          svc.UpdateQuestionBasics(q);
                                                      }
                                                      newOrdinal++;
                                                  });
                }
                else // Update cache for page count
                {
                    // The page is now empty, so the returned page number becomes the form's
                    // current page count, letting the client move to a page that still exists.
                    FormService formServ = new FormService(_userToken);
                    pageNumber = formServ.GetPageCount(formSID);

                    // Refreshes the cached form list only when that cache is enabled, so other
                    // readers see the changed page count.
                    if (formServ.IsCacheEnabled(CacheSettingKey.FormList))
                    {
                        formServ.UpdateDependency(CacheSettingKey.FormList, "Update");
                    }
                }
            }

            return pageNumber;
        }

        public Contracts.Question SaveQuestion(Contracts.Question question)
        {
            QuestionService service = new QuestionService(_userToken);

            // Verify the page exist
            FormService formService = new FormService(_userToken);
            // A page of 0 on a question that belongs to a form means a new page: the question goes
            // after the last one. Example: a form with 3 pages puts the question on page 4.
            if (!string.IsNullOrEmpty(question.FormSID) && question.Page == 0)
            {
                question.Page = formService.GetPageCount(question.FormSID) + 1;
            }


            // No SID means a new question. Only the update branch below is gated by a Form Edit
            // permission check in this method.
            if (string.IsNullOrEmpty(question.SID))
            {
                Obvetro.Workflow.AppService.FormBuilder.Question insertQuestion = (Obvetro.Workflow.AppService.FormBuilder.Question)service.Insert(Contracts.Question.Converter.Export(question));
                // Re-reads the inserted question by its new SID, so the returned contract carries
                // the values the service assigned rather than the ones sent in.
                question = Contracts.Question.Converter.Import(service.Select(insertQuestion.SID)[0]);
            }
            else if (service.CheckPermissions(ObjectType.Form, PermissionType.Edit))
            {
                // On update the argument is returned as it was passed, without re-reading the
                // stored row.
                service.Update(Contracts.Question.Converter.Export(question));
            }
            else
            {
                // Reached when the question already has a SID but the user lacks Edit permission
                // on forms.
                throw new Exception("Permisssion to update denied");
            }

            return question;
        }

        public Contracts.Question UpdateQuestion(Contracts.Question q)
        {
            Contracts.Question result = null;
            QuestionService service = new QuestionService(_userToken);

            // Requires Form Edit permission before any change; the stored question is then read
            // back by SID, so the result reflects what the service saved.
            if (service.CheckPermissions(ObjectType.Form, PermissionType.Edit))
            {
                Obvetro.Workflow.AppService.FormBuilder.Question question = Contracts.Question.Converter.Export(q);

                service.Update(question);
                result = Contracts.Question.Converter.Import(service.Select(q.SID)[0]);
            }
            else
            {
                throw new Exception("Permisssion to update denied");
            }

            return result;
        }

        public Contracts.Question.List QuestionDetailSearch(string start, string count, string sort, string dir, string filters)
        {
            // Filters arrive as a serialized string; when deserializing yields null an empty list
            // is used, so the shared search always gets a non-null filter list.
            return this.QuestionDetailFiltered(start, count, sort, dir, FilterService.Deserialize(filters) ?? new List<Filter>());
        }

        public Contracts.Question.List QuestionDetailSearchByPage(string start, string count, string sort, string dir, string filters)
        {
            // Same behaviour as QuestionDetailSearch; both routes end in QuestionDetailFiltered
            // with identical arguments.
            return this.QuestionDetailFiltered(start, count, sort, dir, FilterService.Deserialize(filters) ?? new List<Filter>());
        }

        /// <summary>
        /// Returns one page of question details plus the total number of matches, so a paging grid
        /// can show both the rows and the page count.
        /// </summary>
        private Contracts.Question.List QuestionDetailFiltered(string start, string limit, string sort, string dir, List<Filter> filterList)
        {
            // Checks the client-supplied sort column and direction before they are joined into the
            // sort text further down.
            Obvetro.Workflow.AppService.BaseService.VerifySQLParams(sort, dir);

            List<Filter> countList;
            QuestionService service = new QuestionService(_userToken);
            int count = 0;
            var sortBy = string.Empty;
            // The count query gets its own shallow copy of the filter list, so any change that
            // call makes to its list does not reach the list used for the page search.
            if (filterList != null)
                countList = new List<Filter>(filterList.ToArray());
            else
                countList = null;

            count = service.QuestionFilterCountList(countList);

            // Converts a row offset into a zero-based page index by integer division. Example:
            // start 40 with limit 20 gives page 2; start 45 also gives page 2. A limit of 0 throws
            // DivideByZeroException, and non-numeric text throws FormatException.
            var pgNum = Convert.ToInt32(int.Parse(start) / int.Parse(limit));
            // An empty sort passes an empty string, leaving order to the service; otherwise the
            // result looks like "Ordinal ASC".
            sortBy = string.IsNullOrEmpty(sort) ? string.Empty : sort + " " + dir;
            List<Contracts.Question> questions = new List<Contracts.Question>(service.QuestionDetailSearch(pgNum, int.Parse(limit), sortBy, filterList).Select(question => Contracts.Question.Converter.Import(question)));

            Contracts.Question.List result = new Contracts.Question.List();
            result.TotalItemCnt = count;
            result.Items = questions;
            return result;
        }

        /// <summary>
        /// Applies ordinals sent by the client, given as [questionSID, ordinal] pairs, to the
        /// questions on one page, and returns that page number.
        /// </summary>
        public int ReorderQuestions(string question_sid, string page, object[][] questionData)
        {
            QuestionService questionServ = new QuestionService(_userToken);
            // The first argument is passed as the identifier for listing a page of questions, the
            // same position where DeleteQuestion passes a form SID.
            Obvetro.Workflow.AppService.FormBuilder.QuestionList existingQuestions = questionServ.List(question_sid, int.Parse(page));
            Array.ForEach(questionData, c =>
                                            {
                                                string questionSID = c[0] as string;
                                                // The ordinal must arrive already boxed as an int;
                                                // this cast throws InvalidCastException for any
                                                // other boxed type, such as a long or a string.
                                                int ordinal = (int)c[1];

                                                // SIDs are matched without regard to case, so a
                                                // client value in different casing still finds the
                                                // question.
                                                var existing = existingQuestions.FirstOrDefault(eq => eq.SID.Equals(questionSID, StringComparison.OrdinalIgnoreCase));

                                                // Writes back only questions whose ordinal actually
                                                // changes, one UpdateQuestionBasics call each.
                                                if (existing.Ordinal != ordinal)
                                                {
                                                    existing.Ordinal = ordinal;
                                                    questionServ.UpdateQuestionBasics(existing);
                                                }
                                            });

            return int.Parse(page);
        }


        /// <summary>
        /// Runs a search-box lookup for a question, giving the service an instance so it can
        /// evaluate answers in the context of that instance or of the current user.
        /// </summary>
        public Obvetro.Workflow.AppService.DataItemsContainer GetQuestionSearchResults(
            string question_sid, string keyword, string task_sid, string client_sid, string instance_id, string start, string count, string sort, string dir)
        {
            BaseService.VerifySQLParams(sort, dir);

            // Same offset-to-page conversion as QuestionDetailFiltered: start 30 with count 10
            // gives page 3.
            var pageNum = Convert.ToInt32(int.Parse(start) / int.Parse(count));

            var service = new QuestionService(_userToken);

            Instance instance = null;
            // The text "undefined" is treated like a missing task, and an instance_id of "0" also
            // skips the lookup, so both fall through to the placeholder instance below.
            if (task_sid != null && task_sid != "undefined" && instance_id != "0")
            {
                // Walks from the recipient task to its instance task and then to the owning
                // instance; each step uses the SID the previous record holds.
                Obvetro.Workflow.AppService.Instance.InstanceService svcInstance = new Obvetro.Workflow.AppService.Instance.InstanceService(_userToken);
                Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService svcTask = new Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService(_userToken);
                Obvetro.Workflow.AppService.InstanceRecipientTask currentTask = svcTask.Select(task_sid);
                InstanceTask task = new Obvetro.Workflow.AppService.InstanceTask.InstanceTaskService(_userToken).Select(currentTask.InstanceTaskSID);
                instance = svcInstance.Select(task.InstanceSID);
            }
            else
            {
                Obvetro.Workflow.AppService.Contact.ContactService contactSvc = new Obvetro.Workflow.AppService.Contact.ContactService(_userToken);
                // No real instance applies here, so a placeholder with ID -1 is built. The current
                // user is the requester, and the client is set only when a usable client SID was
                // sent.
                instance = new Instance();
                instance.ID = -1;
                instance.Requester = (ContactProfile)contactSvc.SelectDetail(_userToken.UserID)[0];

                if (!string.IsNullOrEmpty(client_sid) && client_sid != "undefined")
                {
                    instance.Client = (ContactProfile)contactSvc.SelectDetail(client_sid)[0];
                }
            }

            return service.SearchBoxResults(question_sid, keyword, pageNum, int.Parse(count), sort, instance);
        }

        public Contracts.QuestionChoice.List QuestionChoiceList(string questionSID)
        {
            QuestionChoiceService service = new QuestionChoiceService(_userToken);
            // Converts every choice the service lists for the question into a contract object; the
            // list wrapper carries only Items.
            List<Contracts.QuestionChoice> questionChoices = new List<Contracts.QuestionChoice>(service.List(questionSID).Select(questionChoice => Contracts.QuestionChoice.Converter.Import(questionChoice)));
            return new Contracts.QuestionChoice.List { Items = questionChoices };
        }

        public Contracts.QuestionChoice SaveQuestionChoice(Contracts.QuestionChoice qc)
        {
            QuestionChoiceService service = new QuestionChoiceService(_userToken);
            // An empty SID inserts a new choice, otherwise the existing choice is updated. The
            // argument is returned as passed, so after an insert its SID is still empty.
            if (string.IsNullOrEmpty(qc.SID))
            {
                service.Insert(Contracts.QuestionChoice.Converter.Export(qc));
            }
            else
            {
                service.Update(Contracts.QuestionChoice.Converter.Export(qc));
            }

            return qc;
        }


        public Contracts.Report.List GetAdminReportsByCategory(string category_sid)
        {
            // Lists reports in a category that the user may view the configuration of; the third
            // argument is passed as null.
            return this.GetReportsByCategory(category_sid, PermissionType.ViewConfig, null);
        }

        public int SaveReportColumns(string sReportSID, IEnumerable<ReportColumn> reportColumns)
        {
            Obvetro.Workflow.AppService.Report50.Service service = new Obvetro.Workflow.AppService.Report50.Service(_userToken);
            // The report is loaded first so its category can be checked: Edit permission on either
            // the report or its category is enough.
            Report report = service.Select(sReportSID);
            if (!service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, sReportSID, PermissionType.Edit) && !service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, report.CategorySID, PermissionType.Edit))
            {
                throw new Exception("Permission to edit denied");
            }
            else
            {
                service.SaveReportColumns(sReportSID, reportColumns);
            }
            // Returns the constant 1 whenever no exception was thrown.
            return 1;
        }

        /// <summary>
        /// Creates a report either by copying an existing one (ImportSID) or from an uploaded XML
        /// file (ImportFile). ImportSID wins when both keys are present, and when neither is
        /// present nothing is created.
        /// </summary>
        public Contracts.Report ImportReport(IEnumerable<object[]> reportData)
        {
            Obvetro.Workflow.AppService.Report50.Service service = new Obvetro.Workflow.AppService.Report50.Service(_userToken);

            // A general Create right on reports is needed before any import path runs.
            if (!service.CheckPermissions(ObjectType.Report, PermissionType.Create))
            {
                throw new Exception("Permission to import denied");
            }

            Report report = new Report();
            Report result = null;
            // Each entry is a [key, value] pair. A repeated key makes ToDictionary throw
            // ArgumentException, and a null key throws ArgumentNullException.
            Dictionary<string, object> reportDictionary = reportData.ToDictionary(o => o[0] as string, o => o[1]);

            // Category, object and name from the caller are applied only when a CategorySID key is
            // present; Name is then read directly and must be present too.
            if (reportDictionary.ContainsKey("CategorySID"))
            {
                report.CategorySID = reportDictionary["CategorySID"] as string;
                report.ObjectSID = reportDictionary.ContainsKey("ObjectSID") ?
                                        reportDictionary["ObjectSID"] as string :
                                        null;
                report.Name = reportDictionary["Name"] as string;
            }

            if (reportDictionary.ContainsKey("ImportSID"))
            {
                Report existingReport = service.Select(reportDictionary["ImportSID"] as string);

                if (existingReport != null)
                {
                    // Copying needs ViewConfig on the source report or its category, the same
                    // check ExportReport uses.
                    if (!service.CheckPermissions(ObjectType.Report, existingReport.SID, PermissionType.ViewConfig) && !service.CheckPermissions(ObjectType.Report, existingReport.CategorySID, PermissionType.ViewConfig))
                    {
                        throw new Exception("Permission to view denied");
                    }

                    // Carries the source's type, data type, description and display flags over to
                    // the new report, while the category, object and name stay as the caller gave
                    // them.
                    report.ReportType = existingReport.ReportType;
                    report.DataType = existingReport.DataType;
                    report.Description = existingReport.Description;
                    report.AllowChart = existingReport.AllowChart;
                    report.HideInMyReports = existingReport.HideInMyReports;

                    result = service.Copy(existingReport.SID, report);
                }
            }
            else if (reportDictionary.ContainsKey("ImportFile"))
            {
                // The file name is resolved under the service's temporary storage folder before
                // loading; ResolveImportFilePath rejects names that point outside it.
                XDocument reportXml = XDocument.Load(ResolveImportFilePath(service.TempStoragePath, reportDictionary["ImportFile"] as string));
                // These header elements are the ones ExportReport writes at the top of the file;
                // each lookup takes the first match anywhere in the document.
                XElement reportType = reportXml.Descendants("ReportType").FirstOrDefault();
                XElement dataType = reportXml.Descendants("DataType").FirstOrDefault();
                XElement description = reportXml.Descendants("Description").FirstOrDefault();
                XElement xCategorySID = reportXml.Descendants("CategorySID").FirstOrDefault();
                XElement xObjectSID = reportXml.Descendants("ObjectSID").FirstOrDefault();
                XElement xName = reportXml.Descendants("Name").FirstOrDefault();
                XElement xAllowChart = reportXml.Descendants("AllowChart").FirstOrDefault();
                XElement xHideInMyReports = reportXml.Descendants("HideInMyReports").FirstOrDefault();

                // ReportType and DataType are required: a missing element makes .Value throw
                // NullReferenceException. Parsing ignores case, so "custom" and "Custom" give the
                // same value.
                report.ReportType = (ReportType)Enum.Parse(typeof(ReportType), reportType.Value, true);
                report.DataType = (ReportDataType)Enum.Parse(typeof(ReportDataType), dataType.Value, true);

                if (description != null)
                {
                    report.Description = description.Value;
                    // The description is moved out of the XML into the report record, so it is not
                    // stored again inside the report file.
                    description.Remove();
                }

                if (xAllowChart != null)
                {
                    // Optional flags: bool.Parse accepts "True"/"False" in any casing and throws
                    // FormatException for anything else, such as "1".
                    report.AllowChart = bool.Parse(xAllowChart.Value);
                }

                if (xHideInMyReports != null)
                {
                    report.HideInMyReports = bool.Parse(xHideInMyReports.Value);
                }

                // The file's ObjectSID is used only when the caller gave none; in that case the
                // CategorySID and Name elements are stripped too, and otherwise they stay in the
                // stored file.
                if (xObjectSID != null && string.IsNullOrEmpty(report.ObjectSID))
                {
                    report.ObjectSID = xObjectSID.Value;
                    xObjectSID.Remove();

                    if (xCategorySID != null)
                    {
                        xCategorySID.Remove();
                    }

                    if (xName != null)
                    {
                        xName.Remove();
                    }
                }

                // Removes the two type headers after their values have been copied; removing them
                // earlier would lose the values read above.
                reportType.Remove();
                dataType.Remove();

                // Insert runs first because the report file is saved under the SID the insert
                // assigns.
                result = service.Insert(report);
                service.SaveReportFile(result.SID, reportXml);
            }


            return Contracts.Report.Converter.Import(result);
        }

        /// <summary>
        /// Builds the absolute path of an import file and requires it to lie inside basePath.
        /// Example: base "C:\\tmp" and name "a.irml" gives "C:\\tmp\\a.irml", while "..\\a.irml"
        /// resolves outside the base and throws.
        /// </summary>
        private static string ResolveImportFilePath(string basePath, string fileName)
        {
            // An empty base path means the process's current directory.
            string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            // A trailing separator is appended so the prefix test below cannot match a sibling
            // folder; without it, "C:\\tmp" would also match "C:\\tmp2\\a.irml".
            if (!baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += System.IO.Path.DirectorySeparatorChar;
            }

            string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFull, fileName));
            // The comparison ignores case, matching the case-insensitive file paths of Windows.
            if (!fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Invalid import file");
            }

            return fullPath;
        }

        /// <summary>
        /// Inserts a new report or updates an existing one, choosing by whether the contract has a
        /// SID, and returns the stored report converted back to a contract.
        /// </summary>
        public Contracts.Report SaveReport(Contracts.Report report, string properties)
        {
            Obvetro.Workflow.AppService.Report50.Service service = new Obvetro.Workflow.AppService.Report50.Service(_userToken);

            Obvetro.Workflow.AppService.Report50.Report wfReport = null;
            if (string.IsNullOrEmpty(report.SID))
            {
                // Creating a report needs Create permission on the target category.
                if (service.CheckPermissions(ObjectType.Report, report.CategorySID, PermissionType.Create))
                {
                    wfReport = service.Insert(Contracts.Report.Converter.Export(report));
                }
                else
                {
                    throw new Exception("Permission to insert denied");
                }
            }
            else
            {
                // Updating needs Edit on the report or on its stored category; the category lookup
                // runs only when the report-level check fails.
                if (service.CheckPermissions(ObjectType.Report, report.SID, PermissionType.Edit) ||
                    service.CheckPermissions(ObjectType.Report, service.Select(report.SID, true).CategorySID, PermissionType.Edit))
                {
                    // The properties text is split on commas into the names passed to Update, e.g.
                    // "Name,Description" gives ["Name", "Description"]; null passes null.
                    wfReport = service.Update(Contracts.Report.Converter.Export(report), properties != null ? properties.Split(',') : null);
                }
                else
                {
                    throw new Exception("Permission to update denied");
                }
            }

            return Contracts.Report.Converter.Import(wfReport);
        }

        public int DeleteReport(string sReportSID)
        {
            Obvetro.Workflow.AppService.Report50.Service service = new Obvetro.Workflow.AppService.Report50.Service(_userToken);

            // The report is loaded before the check so its category's Delete right can stand in
            // for the report's own.
            Report report = service.Select(sReportSID);
            if (!service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, sReportSID, PermissionType.Delete) && !service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, report.CategorySID, PermissionType.Delete))
            {
                throw new Exception("Permission to delete denied");
            }

            int result = 0;

            // Returns the service's delete result, or 0 when the SID is empty.
            if (sReportSID != null && sReportSID != "")
            {
                result = service.Delete(sReportSID);
            }
            return result;
        }

        /// <summary>
        /// Streams the stored report definition as a downloadable .irml XML file, with the report's
        /// properties added as a header that ImportReport reads back.
        /// </summary>
        public System.IO.Stream ExportReport(string sReportSID)
        {
            Obvetro.Workflow.AppService.Report50.Service service = new Obvetro.Workflow.AppService.Report50.Service(_userToken);

            Report report = service.Select(sReportSID);
            if (!service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, sReportSID, PermissionType.ViewConfig) && !service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, report.CategorySID, PermissionType.ViewConfig))
            {
                throw new Exception("Permission to update denied");
            }

            // The stored file must have a root element named "report"; otherwise Element returns
            // null and AddFirst throws NullReferenceException.
            XDocument reportXml = service.GetReportFile(sReportSID);
            // add report to top of file
            reportXml.Element("report").AddFirst(
                    new XElement("ReportType", report.ReportType.ToString()),
                    new XElement("DataType", report.DataType.ToString()),
                    new XElement("ObjectSID", report.ObjectSID),
                    new XElement("Name", report.Name),
                    new XElement("AllowChart", report.AllowChart),
                    new XElement("HideInMyReports", report.HideInMyReports),
                    new XElement("CategorySID", report.CategorySID),
                    new XElement("Description", report.Description));

            // The XML is written to an in-memory stream as UTF-8 so the whole document can be
            // returned as the response body.
            XmlTextWriter writer = new XmlTextWriter(new System.IO.MemoryStream(), Encoding.UTF8);
            reportXml.WriteTo(writer);
            writer.Flush();

            HttpResponseMessageProperty property = new HttpResponseMessageProperty();
            // Builds the download name from the report name with spaces turned to underscores and
            // both slashes to dashes. Example: "Q1 Sales/Region" becomes "Q1_Sales-Region.irml".
            property.Headers.Add("Content-Disposition", "attachment; filename=\"" + report.Name.Replace(" ", "_").Replace("/", "-").Replace("\\", "-") + ".irml\"");
            property.Headers.Add("Content-Type", @"application/xml");
            // Adds the headers to the current WCF operation's outgoing message, so they apply only
            // to this response.
            OperationContext.Current.OutgoingMessageProperties.Add(HttpResponseMessageProperty.Name, property);

            // Rewinds the stream after writing; without this the caller would read from the end
            // and get an empty body.
            writer.BaseStream.Position = 0;
            return writer.BaseStream;
        }

        /// <summary>
        /// Builds a property grid for one report: the first row holds the column names, and each
        /// later row gives property, label, display text, underlying value and a read-only flag.
        /// </summary>
        public Contracts.ObjectArrayList GetReportSummary(string sid, string permissionType)
        {
            Obvetro.Workflow.AppService.Report50.Service service = new Obvetro.Workflow.AppService.Report50.Service(_userToken);
            Obvetro.Workflow.AppService.Contact.ContactService contactService = new Obvetro.Workflow.AppService.Contact.ContactService(_userToken);

            // ViewConfig on the report or on its category is enough to see the summary.
            Report report = service.Select(sid, true);

            if (!service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, sid, PermissionType.ViewConfig) && !service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, report.CategorySID, PermissionType.ViewConfig))
            {
                throw new Exception("Permission to view denied");
            }

            List<object[]> items = new List<object[]>();
            items.Add(new object[] { "Property", "Label", "Text", "Value", "ReadOnly" });
            items.Add(new object[] { "Name", "Name", report.Name, null, false });
            items.Add(new object[] { "ID", "ID", report.ID, null, true });
            items.Add(new object[] { "CategorySID", "Category", report.CategoryName, report.CategorySID, false });
            items.Add(new object[] { "Description", "Description", report.Description, null, false });
            // Boolean settings are shown as "Yes"/"No" text, with no separate value column.
            items.Add(new object[] { "AllowChart", "Show options for building charts?", report.AllowChart ? "Yes" : "No", null, false });
            items.Add(new object[] { "HideInMyReports", "Hide in My Reports?", report.HideInMyReports ? "Yes" : "No", null, false });
            items.Add(new object[] { "ReportType", "Report Type", report.ReportType.ToString(), null, true });
            // The process row appears only for non-Custom reports that are linked to an object.
            if (report.ReportType != ReportType.Custom && !string.IsNullOrEmpty(report.ObjectSID))
            {
                items.Add(new object[] { "ObjectSID", "Process", report.ObjectName, report.ObjectSID, false });
            }

            items.Add(new object[] { "DataType", "Data To Itemize/Summarize", report.DataType.ToString(), report.DataType.ToString(), true });
            items.Add(new object[] { "CreatedDate", "Created Date", report.CreatedDate, null, true });
            items.Add(new object[] { "CreatedByName", "Created By", report.CreatedByName, report.CreatedBy, true });
            items.Add(new object[] { "ModifiedDate", "Modified Date", report.ModifiedDate, null, true });
            items.Add(new object[] { "ModifiedByName", "Modified By", report.ModifiedByName, report.ModifiedBy, true });
            items.Add(new object[] { "ObjectPermissions", "Permissions", report.ObjectPermissions, null, true });
            // ColumnHeaders = true tells the consumer that the first row of Items is the header
            // row.
            return new Contracts.ObjectArrayList { Items = items, ColumnHeaders = true };
        }

        public int SaveReportFilters(string sReportSID, IEnumerable<ReportFilter> reportFilters)
        {
            Obvetro.Workflow.AppService.Report50.Service service = new Obvetro.Workflow.AppService.Report50.Service(_userToken);
            // Same pattern as the other report saves: Edit on the report or its category, then the
            // constant 1 is returned on success.
            Report report = service.Select(sReportSID);
            if (!service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, sReportSID, PermissionType.Edit) && !service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, report.CategorySID, PermissionType.Edit))
            {
                throw new Exception("Permission to edit denied");
            }
            else
            {
                service.SaveReportFilters(sReportSID, reportFilters);
            }
            return 1;
        }

        public int SaveReportParameters(string sReportSID, IEnumerable<ReportParameter> reportParameters)
        {
            Obvetro.Workflow.AppService.Report50.Service service = new Obvetro.Workflow.AppService.Report50.Service(_userToken);
            // Parameters are saved under the same report-or-category Edit check as the filters and
            // columns.
            Report report = service.Select(sReportSID);
            if (!service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, sReportSID, PermissionType.Edit) && !service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, report.CategorySID, PermissionType.Edit))
            {
                throw new Exception("Permission to edit denied");
            }
            else
            {
                service.SaveReportParameters(sReportSID, reportParameters);
            }
            return 1;
        }

        public int SaveReportLimits(string sReportSID, IEnumerable<object[]> reportLimits)
        {
            Obvetro.Workflow.AppService.Report50.Service service = new Obvetro.Workflow.AppService.Report50.Service(_userToken);
            // Limits arrive as untyped object arrays and are passed to the service unchanged.
            Report report = service.Select(sReportSID);
            if (!service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, sReportSID, PermissionType.Edit) && !service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, report.CategorySID, PermissionType.Edit))
            {
                throw new Exception("Permission to edit denied");
            }
            else
            {
                service.SaveReportLimits(sReportSID, reportLimits);
            }
            return 1;
        }

        public int SaveReportChartOptions(string sReportSID, IEnumerable<object[]> reportChartOptions)
        {
            Obvetro.Workflow.AppService.Report50.Service service = new Obvetro.Workflow.AppService.Report50.Service(_userToken);
            // Chart options arrive as untyped object arrays and are passed unchanged to the
            // service's chart-option save call.
            Report report = service.Select(sReportSID);
            if (!service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, sReportSID, PermissionType.Edit) && !service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, report.CategorySID, PermissionType.Edit))
            {
                throw new Exception("Permission to edit denied");
            }
            else
            {
                service.SaveReportChartOtions(sReportSID, reportChartOptions);
            }
            return 1;
        }

        public ReportColumn[] GetReportColumns(string sReportSID)
        {
            Obvetro.Workflow.AppService.Report50.Service service = new Obvetro.Workflow.AppService.Report50.Service(_userToken);
            Report report = service.Select(sReportSID);
            // Reading columns needs only ViewConfig on the report or its category, not Edit.
            if (!service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, sReportSID, PermissionType.ViewConfig) && !service.CheckPermissions(Obvetro.Workflow.AppService.ObjectType.Report, report.CategorySID, PermissionType.ViewConfig))
            {
                throw new Exception("Permission to view denied");
            }
            else
            {
                return service.ListReportColumns(sReportSID);
            }
        }
    }
}
