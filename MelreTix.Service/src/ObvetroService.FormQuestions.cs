/*
 * Handles form designer requests to read, save, reorder, delete and copy form questions, their
 * choices, their line-item columns and their attributes. Each method builds its own service
 * objects from _userToken, loads records, sets fields and then calls Insert or Update for each
 * record. Client data arrives as jagged object arrays whose positions map to fields. Results go
 * back as jagged arrays or as the question sid. New records get an ordinal one past the current
 * maximum, and after a delete the remaining choices (from 1) or columns (from 0) are renumbered in
 * list order.
 */
#region
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using Obvetro.ObjConversionService;
using Obvetro.Workflow.AppService;
using FormService = Obvetro.Workflow.AppService.FormBuilder.Form.FormService;
using QuestionService = Obvetro.Workflow.AppService.FormBuilder.Question.QuestionService;
using QuestionChoiceService = Obvetro.Workflow.AppService.FormBuilder.QuestionChoice.QuestionChoiceService;
using QuestionLineItemColumnService = Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumn.QuestionLineItemColumnService;
using QuestionAttribute = Obvetro.Workflow.AppService.FormBuilder.QuestionAttribute;
using Form = MelreTix.Service.Contracts.Form;
using Question = Obvetro.Workflow.AppService.FormBuilder.Question;
using QuestionChoice = Obvetro.Workflow.AppService.FormBuilder.QuestionChoice;
using Obvetro.Workflow.AppService.FormBuilder;
using MelreTix.Service.Contracts;
using Obvetro.Common;
using Obvetro.Workflow.AppService.Licensing;
using System.Data.SqlClient;
using System.Web;
using QuestionLineItemColumn = Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumn;
using YesNo = Obvetro.Workflow.AppService.YesNo;
using QuestionType = Obvetro.Workflow.AppService.FormBuilder.QuestionType;
#endregion

namespace MelreTix.Service {
    public partial class ObvetroService {

        #region Form Builder Methods

        /// <summary>
        /// Returns a question's help text as HTML, or "" when no question matches or it has no
        /// help. The sid may carry a client id after a comma: "abc,name1" gives sid "abc" and
        /// client id "name1", and any parts after the second are ignored.
        /// </summary>
        public string GetFormQuestionHelp(string question_sid, string form_sid) {
            QuestionService questionServ = new QuestionService(_userToken);
            string client_id = null;
            if (question_sid.Contains(',')) {
                client_id = question_sid.Split(',')[1];
                question_sid = question_sid.Split(',')[0];
            }
            // An unknown sid gives null here, so the ID used for matching falls back to 0.
            Question question = questionServ.GetQuestion(question_sid);
            int question_id = question != null ? question.ID : 0;
            // A question matches on the resolved ID or on the client id. When the sid is unknown
            // the ID is 0, so only the client id can match; when no client id was given, only the
            // ID can match.
            Question retQ = questionServ.List(form_sid).Where(q => q.ID == question_id || (client_id != null && q.ClientID == client_id)).FirstOrDefault();
            if (retQ != null && retQ.Help != null)
            {
                // Help containing none of these tags is treated as plain text, so its newlines
                // become breaks: "a\nb" is returned as "a<br />b". Help containing any of them is
                // returned unchanged.
                if (retQ.Help.IndexOf("<p") == -1 && retQ.Help.IndexOf("<br") == -1 && retQ.Help.IndexOf("<table") == -1 && retQ.Help.IndexOf("<div") == -1)
                {
                    return retQ.Help.Replace("\n", "<br />");
                }
                return retQ.Help;

            }
            else
                return "";
        }

        /// <summary>
        /// Lists the brace-delimited names in the question's DbSourceQuery, each returned as the
        /// pair [name, name]. For "where a={p1} and b={p2}" the result is
        /// [["p1","p1"],["p2","p2"]]. Repeated names are kept, and null is returned when the query
        /// is empty or has no braces.
        /// </summary>
        public object[][] GetQuestionQueryParameters(string question_sid) {
            QuestionService questionServ = new QuestionService(_userToken);

            Question question = questionServ.GetQuestion(question_sid);

            string dbQuery = question.DbSourceQuery;

            List<string> parameters = new List<string>();
            // Each pass takes the first {...} in what remains and then cuts the text after that
            // closing brace, so the loop ends once no "{" is left.
            while (!(string.IsNullOrEmpty(dbQuery))) {
                if (dbQuery.IndexOf("{") > -1) {
                    int start = dbQuery.IndexOf("{");
                    int end = dbQuery.IndexOf("}");
                    string parameter = dbQuery.Substring(start + 1, end - start - 1);
                    parameters.Add(parameter);
                    dbQuery = dbQuery.Substring(end + 1);
                }
                else {
                    dbQuery = null;
                }
                
            }

            if (parameters.Count > 0) {
               return parameters.Select(p => new object[] {p,p}).ToArray();
            }
            else {
                return null;
            }
            
        }

        /// <summary>
        /// Sets new ordinals on a question's line-item columns from rows of [column sid, ordinal].
        /// The sid is matched case-insensitively against the list loaded once, and only changed
        /// ordinals are written. The ordinal must arrive as a boxed int for the cast to succeed.
        /// </summary>
        public string ReorderLineItemColumns(string question_sid, object[][] columnData)
        {
            QuestionLineItemColumnService columnServ = new QuestionLineItemColumnService(_userToken);

            QuestionLineItemColumnList updatedColumns = columnServ.List(question_sid);
            Array.ForEach(columnData, c => {
                string columnSID = c[0] as string;
                int ordinal = (int)c[1];

                QuestionLineItemColumn existing = updatedColumns.FirstOrDefault(ec => ec.SID.Equals(columnSID, StringComparison.OrdinalIgnoreCase));

                if (existing.Ordinal != ordinal)
                {
                    existing.Ordinal = ordinal;
                    columnServ.Update(existing);
                }

            });
            return question_sid;
        }

        /// <summary>
        /// Inserts or updates a question's line-item columns from rows of [sid, label, type, width,
        /// style, extra config]. An empty sid marks a new column. The owning question is loaded
        /// first so each column can take its FormSID.
        /// </summary>
        public string SaveLineItemColumns(string question_sid, object[][] columnData)
        {
            Question question = new QuestionService(_userToken).Select(question_sid).First();
            QuestionLineItemColumnService columnServ = new QuestionLineItemColumnService(_userToken);

            for (int i = 0; i < columnData.Length; i++)
            {
                QuestionLineItemColumn column = null;
                object[] rowData = columnData[i];
                bool isNew = false;

                if (string.IsNullOrEmpty(rowData[0] as string))
                { // columnSID is not provided, so this is a new questionLineitemcolumn
                    column = new QuestionLineItemColumn(_userToken);
                    isNew = true;

                }
                else
                {
                    column = columnServ.Select(rowData[0] as string).FirstOrDefault();
                }

                column.ColumnLabel = rowData[1] as string;
                column.ColumnType = rowData[2] as string;
                if (rowData[3] != null)
                {
                    // Width is stored as text whatever type arrives, and "99" is used when none is
                    // given.
                    column.ColumnWidth = rowData[3].ToString();
                }
                else
                {
                    column.ColumnWidth = "99";
                }
                column.ColumnStyle = rowData[4] as string;
                column.ExtraConfig = rowData[5] as string;
                if (!string.IsNullOrEmpty(column.ExtraConfig))
                {
                    // Line breaks are stripped so the extra config is stored on a single line.
                    column.ExtraConfig = column.ExtraConfig.Replace("\n", "").Replace("\r", "");
                }

                column.QuestionSID = question_sid;
                column.FormSID = question.FormSID;

                if (isNew)
                {
                    // The list is read again for every new row rather than once, so several new
                    // rows in one call take ordinals from the latest stored maximum.
                    var columns = columnServ.List(question_sid);
                    if (columns != null && columns.Count() > 0)
                    {
                        column.Ordinal = columns.Max(cc => cc.Ordinal) + 1;
                    }
                    else
                    {
                        // Column ordinals start at 0, while choices and new questions start at 1.
                        column.Ordinal = 0; // If no row, insert at 0
                    }
                    columnServ.Insert(column);
                }
                else
                {
                    columnServ.Update(column);
                }
            }
            
            return question_sid;
        }

        /// <summary>
        /// Deletes each column in turn and returns the question sid of the last one, or "" for an
        /// empty array.
        /// </summary>
        public string DeleteColumns(string[] columnSIDs)
        {
            string returnAns = "";
            foreach (string columnSID in columnSIDs)
            {
                returnAns = DeleteColumn(columnSID);

            }
            return returnAns;
        }

        /// <summary>
        /// Deletes one column, then renumbers the question's remaining columns 0, 1, 2… in list
        /// order and writes only those that change. With ordinals 0, 1, 2 and column 1 deleted, the
        /// rest read 0, 2 and become 0, 1, so only one update is written.
        /// </summary>
        public string DeleteColumn(string column_sid)
        {
            
            QuestionLineItemColumnService columnServ = new QuestionLineItemColumnService(_userToken);

            // The owning question's sid is read before the delete because the renumbering needs it
            // afterwards.
            QuestionLineItemColumn column = columnServ.Select(column_sid).First();
            string question_sid = column.QuestionSID;
            columnServ.Delete(column);

            
            QuestionLineItemColumnList updatedColumns = columnServ.List(question_sid);
            if (updatedColumns != null && updatedColumns.Count > 0)
            {
                int newOrdinal = 0;
                updatedColumns.ForEach(c =>
                {
                    if (c.Ordinal != newOrdinal)
                    {
                        c.Ordinal = newOrdinal;
                       columnServ.Update(c);
                    }

                    newOrdinal++;
                });
            }

            return question_sid;


        }


        /// <summary>
        /// Inserts or updates choices from rows of [sid, label, value, selected]. An empty sid
        /// creates a choice with ordinal one past the question's highest, or 1 if it has none.
        /// GetChoiceList returns the same positions, so its rows can be sent back here.
        /// </summary>
        public string SaveChoices(string question_sid, object[][] choiceData) {
            QuestionChoiceService questionChoiceServ = new QuestionChoiceService(_userToken);
            Array.ForEach(choiceData, c => {
                bool isNew = false;
                Obvetro.Workflow.AppService.FormBuilder.QuestionChoice choice = null;
                if (!string.IsNullOrEmpty(c[0] as string))
                {
                    choice = questionChoiceServ.Select(c[0] as string).FirstOrDefault();
                }
                else {
                  
                    choice = new Obvetro.Workflow.AppService.FormBuilder.QuestionChoice();
                    isNew = true;
                    choice.QuestionSID = question_sid;

                    QuestionChoiceList choices = questionChoiceServ.List(question_sid);
                    if (choices != null && choices.Count() > 0)
                    {
                        choice.Ordinal = choices.Max(cc => cc.Ordinal) + 1;
                    }
                    else
                    {
                        choice.Ordinal = 1;
                    }

                    // The new choice takes the form sid of its owning question.
                    Question question = new QuestionService(_userToken).Select(question_sid).First();
                    choice.FormSID = question.FormSID;
                }
                choice.ChoiceLabel = c[1] as string;
                choice.ChoiceValue = c[2] as string;

                // Selected is parsed case-insensitively as a YesNo member name, and a text that
                // names no member throws.
                choice.Selected = (YesNo)Enum.Parse(typeof(YesNo), c[3] as string, true);
                
                if (isNew)
                {
                    questionChoiceServ.Insert(choice);
                }
                else
                {
                    questionChoiceServ.Update(choice);
                }
            });
            return question_sid;
        }

        /// <summary>
        /// Deletes one choice, then renumbers the rest of its question from 1 in list order. With
        /// ordinals 1, 2, 3 and choice 2 deleted, choice 3 becomes 2.
        /// </summary>
        public string DeleteChoice(string choice_sid)
        {
            QuestionChoiceService questionChoiceServ = new QuestionChoiceService(_userToken);

            QuestionChoice q = questionChoiceServ.Select(choice_sid).First();
            string question_sid = q.QuestionSID;
            questionChoiceServ.Delete(q);

            //now fix the ordinals...
            QuestionChoiceList updatedChoices = questionChoiceServ.List(question_sid);
            if (updatedChoices != null && updatedChoices.Count > 0)
            {
                int newOrdinal = 1;
                updatedChoices.ForEach(c =>
                {
                    if (c.Ordinal != newOrdinal)
                    {
                        c.Ordinal = newOrdinal;
                        questionChoiceServ.Update(c);
                    }

                    newOrdinal++;
                });
            }

            return question_sid;
        }

        /// <summary>
        /// Each row's first element is a choice sid. Renumbering runs after every delete for that
        /// choice's own question, so one call may span several questions. The return value is the
        /// number of rows given.
        /// </summary>
        public int DeleteChoices(object[][] choice_sids)
        {
            QuestionChoiceService questionChoiceServ = new QuestionChoiceService(_userToken);

            foreach(object[] cids in choice_sids)
            {
                var cid = cids[0];
                QuestionChoice q = questionChoiceServ.Select(cid.ToString()).First();
                string qid = q.QuestionSID;
                questionChoiceServ.Delete(q);

                //now fix the ordinals...
                QuestionChoiceList updatedChoices = questionChoiceServ.List(qid);
                if (updatedChoices != null && updatedChoices.Count > 0)
                {
                    int newOrdinal = 1;
                    updatedChoices.ForEach(c =>
                    {
                        if (c.Ordinal != newOrdinal)
                        {
                            c.Ordinal = newOrdinal;
                            questionChoiceServ.Update(c);
                        }

                        newOrdinal++;
                    });
                }
            }

            return choice_sids.Count();


        }


        /// <summary>
        /// Applies new choice ordinals from rows of [choice sid, ordinal], matching sids
        /// case-insensitively against the list loaded once and writing only changed ordinals.
        /// </summary>
        public string ReorderChoices(string question_sid, object[][] choiceData) {
            QuestionChoiceService questionChoiceServ = new QuestionChoiceService(_userToken);

            QuestionChoiceList existingChoices = questionChoiceServ.List(question_sid);
            Array.ForEach(choiceData, c => {
                string choiceSID = c[0] as string;
                int ordinal = (int) c[1];

                Obvetro.Workflow.AppService.FormBuilder.QuestionChoice existing = existingChoices.FirstOrDefault(ec => ec.SID.Equals(choiceSID, StringComparison.OrdinalIgnoreCase));

                if (existing.Ordinal != ordinal) {
                    existing.Ordinal = ordinal;
                    questionChoiceServ.Update(existing);
                }
            });

            return question_sid;
        }

        /// <summary>
        /// Copies one question through the service's MakeCopy and returns the copy converted to the
        /// contract type.
        /// </summary>
        public MelreTix.Service.Contracts.Question CopyQuestion(string question_sid) {
            QuestionService questionServ = new QuestionService(_userToken);

            return MelreTix.Service.Contracts.Question.Converter.Import(questionServ.MakeCopy(questionServ.GetQuestion(question_sid)));
        }

        /// <summary>
        /// Copies each listed question and returns the count of sids given, not a count of copies
        /// confirmed.
        /// </summary>
        public int CopyQuestions(string[] question_sids) {
            QuestionService questionServ = new QuestionService(_userToken);
            foreach (string question_sid in question_sids) {
                questionServ.MakeCopy(questionServ.GetQuestion(question_sid));
            }

            return question_sids.Length;
        }

        #endregion

        #region Form Designer Methods

        /// <summary>
        /// Returns one page of a form's questions, page 1 when no page is given, as a header row
        /// followed by one row per question. TotalPages comes from the form's PageCount, and
        /// IsDynamic is true when the question has a DbSourceQuery.
        /// </summary>
        public MelreTix.Service.Contracts.ObjectArrayList GetQuestionList(string form_sid, string page) {
            FormService formServ = new FormService(_userToken);
            QuestionService questionServ = new QuestionService(_userToken);
            QuestionList questions = null;
            if (!string.IsNullOrEmpty(page)) {
                questions = questionServ.List(form_sid, Int32.Parse(page));
            }
            else
            {
                questions = questionServ.List(form_sid, 1);
            }

            questions.OrderBy(q => q.Page).ThenBy(q => q.Ordinal);
            int totalPages = formServ.Select(form_sid).PageCount;


            // Capacity allows for the header row plus one row per question.
            List<object[]> items = new List<object[]>(questions.Count + 1);
            items.Add(new object[] { "SID", "ID", "Label", "QuestionType", "ClientID", "Required", "Page", "Ordinal", "TotalPages", "IsDynamic" });
            items.AddRange(questions.Select(q => new object[] { q.SID, q.ID, q.Label, q.QuestionType.ToString(), q.ClientID, q.Required.ToString(), q.Page, q.Ordinal, totalPages , !string.IsNullOrEmpty(q.DbSourceQuery)}));

            ObjectArrayList result = new ObjectArrayList(){Items = items, ColumnHeaders = true};
            // The count includes the header row, so a page with 3 questions reports 4.
            result.TotalItemCnt = items.Count();
            return result;
        }

        /// <summary>
        /// Returns a question's choices as [sid, label, value, selected, ordinal], with selected
        /// given as the YesNo name.
        /// </summary>
        public object[][] GetChoiceList(string question_sid) {
            QuestionChoiceService questionChoiceServ = new QuestionChoiceService(_userToken);

            return questionChoiceServ.List(question_sid).Select(c => new object[] { c.SID, c.ChoiceLabel, c.ChoiceValue, c.Selected.ToString(), c.Ordinal }).ToArray();
        }

        /// <summary>
        /// Returns [sid, label] for the form's questions whose type is LineItem.
        /// </summary>
        public object[][] GetLineItemQuestionsList(string form_sid) {
            QuestionService questionServ = new QuestionService(_userToken);

            var lineItemTypeQuestions = questionServ.List(form_sid).Where(c => c.QuestionType == QuestionType.LineItem);
            return lineItemTypeQuestions.Select(q => new object[] { q.SID, q.Label }).ToArray();
        }

        /// <summary>
        /// Returns line-item columns as [sid, label, type, width, style, ordinal, extra config].
        /// For a LineItemSum question the columns belong to the question whose sid is stored in its
        /// QuestionToSum attribute.
        /// </summary>
        public object[][] GetLineItemColumnsList(string question_sid) {
            QuestionService questionServ = new QuestionService(_userToken);
            Question question = questionServ.Select(question_sid).FirstOrDefault();
            if (question.QuestionType == QuestionType.LineItemSum) {

                var sumAttr = question.ConfigAttributes.Where(ca => ca.Key == "QuestionToSum").FirstOrDefault();
                if (sumAttr == null) {
                    // A sum question without a QuestionToSum attribute has no columns to show, so
                    // an empty array is returned.
                    return new object[0][];
                }
                question_sid = sumAttr.Value;
            }
            QuestionLineItemColumnService columnServ = new QuestionLineItemColumnService(_userToken);

            var columns = columnServ.List(question_sid);

            // A column with an empty width is reported as 200 wide.
            return columns.Select(c => new object[] { c.SID, c.ColumnLabel, c.ColumnType, Int32.Parse(string.IsNullOrEmpty(c.ColumnWidth)  ? "200" : c.ColumnWidth), c.ColumnStyle, c.Ordinal, c.ExtraConfig }).ToArray();
        }

        /// <summary>
        /// Stores each [key, value] row as a String-typed attribute of the question. CheckExists
        /// returns the sid of an existing attribute with that key, which is then updated; otherwise
        /// a new attribute is inserted. The method returns 0.
        /// </summary>
        public int SaveQuestionAttributes(string question_sid, object[][] questionAttributes) {
            QuestionAttributeService attributeServ = new QuestionAttributeService(_userToken);

            for (int i = 0; i < questionAttributes.Length; i++) {
                Obvetro.Workflow.AppService.FormBuilder.QuestionAttribute qa = new Obvetro.Workflow.AppService.FormBuilder.QuestionAttribute();
                qa.QuestionSID = question_sid;
                qa.Type = "String";

                qa.Key = questionAttributes[i][0] as string;
                qa.Value = questionAttributes[i][1] as string;

                //will determine whether to call Update or Insert...
                string updateSID = attributeServ.CheckExists(question_sid, qa.Key);

                if (string.IsNullOrEmpty(updateSID)) {
                    attributeServ.Insert(qa);
                }
                else {
                    attributeServ.Update(qa, updateSID);
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the question's attributes as [key, value] rows. When a QuestionToSum attribute
        /// exists, an extra LineItemFields row is added listing the summed question's column
        /// labels.
        /// </summary>
        public object[][] GetQuestionAttributes(string question_sid) {
            QuestionAttributeService attributeServ = new QuestionAttributeService(_userToken);

            QuestionAttributeList cQA = attributeServ.SelectAllAttributes(question_sid);
            QuestionAttribute qaSum = cQA.Find(a => a.Key == "QuestionToSum");
            if (qaSum != null) {
                string columns = "";
                QuestionService QS = new QuestionService(_userToken);

                if (!string.IsNullOrEmpty(qaSum.Value)) {
                    Question sumQuestion = QS.Select(qaSum.Value).FirstOrDefault();
                    QuestionLineItemColumnList c_columns = sumQuestion != null ? sumQuestion.Columns : null;
                    if (c_columns != null) {
                        for (int i = 0; i < c_columns.Count; i++) {
                            // Each label is followed by ";", so columns "Qty" and "Price" give
                            // "Qty;Price;". The text stays "" when the sum question is unset or
                            // not found.
                            columns = columns + c_columns[i].ColumnLabel + ";";
                        }
                    }
                }
                QuestionAttribute new_qa = new QuestionAttribute();
                new_qa.Key = "LineItemFields";
                new_qa.Value = columns;
                // The LineItemFields entry is only added to the returned list and is never saved.
                cQA.Add(new_qa);
            }
            return cQA.Select(c => new object[] { c.Key, c.Value }).ToArray();
        }

        /// <summary>
        /// Returns the question's column labels each followed by ";", or "" when the question or
        /// its columns are absent.
        /// </summary>
        public string GetQuestionLineItemColumns(string question_sid)
        {
            string text = "";
            QuestionService QS = new QuestionService(_userToken);
            Obvetro.Workflow.AppService.FormBuilder.Question question = QS.Select(question_sid).FirstOrDefault();
            if (question != null)
            {
                if (question.Columns != null)
                {
                    QuestionLineItemColumnList columns = question.Columns;
                    for (int i = 0; i < columns.Count; i++)
                    {
                        text = text + columns[i].ColumnLabel + ";";
                    }

                }
            }


            return text;
        }

        /// <summary>
        /// Inserts or updates questions from rows of [sid, label, type, required, optional page].
        /// An empty sid creates a question with Maxlength 4000 and an ordinal one past the highest
        /// on its page, or 1 if that page is empty. Returns the page of the last row, or 1 when
        /// there are no rows.
        /// </summary>
        public int SaveQuestions(string form_sid, object[][] questionData) {
            QuestionService questionService = new QuestionService(_userToken);
            FormService formService = new FormService(_userToken);
            Obvetro.Workflow.AppService.FormBuilder.Question question = null;
            int page = 1;
            Array.ForEach(questionData, d =>
            {
                bool isNew = false;
                if (!string.IsNullOrEmpty(d[0] as string))
                {
                    question = questionService.Select(d[0] as string).FirstOrDefault();
                }
                else
                {
                    question = new Obvetro.Workflow.AppService.FormBuilder.Question();
                    isNew = true;
                    question.Maxlength = 4000;
                    // Rows with fewer than five elements place the new question on page 1. A fifth
                    // element that is null opens a new page after the form's last one, so a 3-page
                    // form puts it on page 4.
                    if(d.Length>4){
                        if (d[4] != null){
                            question.Page = Int32.Parse(d[4].ToString());
                        }
                        else{
                            question.Page = formService.GetPageCount(form_sid)+1;
                        }
                    }else {
                        question.Page = 1;
                    }

                    question.FormSID = form_sid;
                    QuestionList questions = questionService.List(form_sid, question.Page);
                    if (questions != null && questions.Count() > 0)
                    {
                        question.Ordinal = questions.Max(pq => pq.Ordinal) + 1;
                    }
                    else
                    {
                        question.Ordinal = 1;
                    }
                }
                question.Label = d[1] as string;
                // Type and required are parsed case-insensitively by enum member name, and names
                // that match no member throw.
                question.QuestionType = (QuestionType)Enum.Parse(typeof(QuestionType), d[2] as string, true);
                question.Required = (YesNo)Enum.Parse(typeof(YesNo), d[3] as string, true);

                if (isNew)
                {
                    questionService.Insert(question);

                }
                else
                {
                    questionService.Update(question);
                }
                page = question.Page;
            
            });
            return page;
        }

        /// <summary>
        /// Deletes each question and returns the result of the last DeleteQuestion call, or 0 for
        /// an empty array.
        /// </summary>
        public int DeleteQuestions(string[] questionSIDs) {
            int result = 0;
            foreach (string questionSID in questionSIDs) {
                result = DeleteQuestion(questionSID);
                
            }
    
            return result;
        }

        #endregion
    }
}
