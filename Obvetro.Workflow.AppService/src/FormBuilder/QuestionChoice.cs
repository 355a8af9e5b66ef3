/*
 * Loads, saves and soft-deletes the answer choices of form questions. QuestionChoice holds one
 * choice, and its nested QuestionChoiceService does the database work. List either reads the
 * stored QUESTION_CHOICE rows for a question or, when the question names an external source query,
 * runs that query on the question's database connection and builds one choice per row. When that
 * query fails or returns nothing, List adds marker entries instead. Insert, Update and Delete
 * record history and touch the owning form's modified date only when a row was affected.
 */
using System;
using System.Data;
using System.Web;
using System.Collections.Generic;
using System.Web.Security;
using System.Xml.Xsl;
using System.Xml.XPath;

namespace Obvetro.Workflow.AppService.FormBuilder{
	/// <summary>
	/// A typed list of Question objects with no members of its own.
	/// </summary>
	public class QuestionList:List<Question>{
	}

	 /// <summary>
	 /// One selectable answer of a question, tied to its question and form by their SIDs and shown
	 /// in Ordinal order.
	 /// </summary>
	 public class QuestionChoice:BaseObject{

        /// <summary>
        /// The SIDs are kept as strings and passed to the database as Guid parameters.
        /// </summary>
        string _choicelabel,_choicevalue , _formsid,_questionSid;
        int _ordinal;
        YesNo _selected;

        public QuestionChoice(){
        }

        public QuestionChoice(Token t){
            _token = t;
            tv = true;
        }

        public QuestionChoice(Token t, string sid){
            QuestionChoiceService  s = new QuestionChoiceService(t);
            _token = t;
        }

        public string ChoiceLabel{
            get { return _choicelabel; }
            set { _choicelabel = value; }
        }

        public string ChoiceValue{
            get { 
                // An empty value falls back to the label and is stored, so label "Red" with value
                // "" returns "Red" from then on. A null value is not equal to string.Empty, so it
                // stays null.
                if(_choicevalue == string.Empty) _choicevalue = _choicelabel; 
                return _choicevalue;
            }
            set { _choicevalue = value; }
        }

        public string QuestionSID
        {
            get { return _questionSid; }
            set { _questionSid = value; }
        }

        public string FormSID
        {
            get { return _formsid; }
            set { _formsid = value; }
        }

        public YesNo Selected
        {
            get { return _selected; }
            set { _selected = value; }
        }

        public int Ordinal
        {
            get { return _ordinal; }
            set { _ordinal = value; }
        }

        /// <summary>
        /// The new modifier hides an inherited member of the same name from BaseObject. Each
        /// service is bound to the token it is built with, and that token is used for every
        /// DataService it creates and as the user recorded on writes.
        /// </summary>
        new public class QuestionChoiceService:BaseService{
		    public QuestionChoiceService(Token t):base(t){
		    }

            /// <summary>
            /// Every List overload ends in the four-argument form, filling the missing question,
            /// SID or sort with null or an empty string.
            /// </summary>
            public QuestionChoiceList List(string QuestionSID)
            {
                return List(null, QuestionSID, string.Empty);
            }
            
            public QuestionChoiceList List(Question q)
            {
                return List(q, string.Empty, string.Empty);
            }

            public QuestionChoiceList List(Question q, string sort)
            {
                return List(q, string.Empty, sort);
            }

            public QuestionChoiceList List(string QuestionSID, string sort)
            {
                return List(null, QuestionSID, sort);
            }

            public QuestionChoiceList List(object question, string QuestionSID, string sort)
            {
                return List(question, QuestionSID, sort, null);
            }

            /// <summary>
            /// oParams is an array of three-item arrays {parameter name, DbType name, value}. These
            /// are applied only to the external source query, not to the stored-choice query.
            /// </summary>
            public QuestionChoiceList List(object question, string QuestionSID, string sort, object[][] oParams)
            {
                Question q;
                // A passed question wins over the QuestionSID argument, which is overwritten with
                // the question's own SID.
                if (question != null)
                {
                    q = (Question)question;
                    QuestionSID = q.SID;
                }
                else {
                    Question.QuestionService s0 = new Question.QuestionService(_token);
                    // Without a question object, the question is loaded by SID and the first
                    // result is used.
                    q = s0.Select(QuestionSID)[0];
                }

                QuestionChoiceList l = new QuestionChoiceList();
                QuestionChoice qc;

                //get the  DataService instance
                DataService sv = new DataService(_token);

                //make a table to store the result
                DataTable tb = new DataTable();

                string SQL = "";

                // Stored choices are used only when the query, value column and label column are
                // all empty. Setting any one of them switches to the external query branch.
                if (string.IsNullOrEmpty(q.DbSourceQuery) && string.IsNullOrEmpty(q.DbSourceValueColumn) && string.IsNullOrEmpty(q.DbSourceLabelColumn))
                {
                    SQL = "select QUESTION_CHOICE_GUID, QUESTION_GUID, FORM_GUID, CHOICE_LABEL, CHOICE_VALUE, ORDINAL, SELECTED, CREATED_DATE, CREATED_BY, MODIFIED_DATE, MODIFIED_BY, DELETED_DATE, DELETED_BY from QUESTION_CHOICE where QUESTION_GUID = @question_guid and deleted_date is null ";
                    // The parameter is added before the ORDER BY text is appended. This is fine
                    // because only the SQL string grows.
                    sv.Provider.AddParameter("@question_guid", DbType.Guid, QuestionSID);
                    SQL += "order by ordinal,choice_label";

                    try
                    {
                        tb = sv.Provider.DataTable(SQL);

                        foreach (DataRow r in tb.Rows)
                        {
                            qc = GetQuestionChoiceFromDataRow(r);
                            l.Add(qc);
                        }
                    }
                    catch (System.Exception err)
                    {
                        // A failure is logged and not rethrown, so the caller gets whatever rows
                        // were added before the error, often an empty list.
                        LogError(err, SQL);
                    }

                }
                else
                {
                    // External branch: the question's own DbSourceQuery supplies the choices,
                    // using the database connection attached to the question.
                    DatabaseConnection dc = q.GetDatabaseConnection();
                    DatabaseConnectionService s = new DatabaseConnectionService(_token);
                    SQL = q.DbSourceQuery;
                    try
                    {
                        // A custom connection string is used only when the flag is exactly "Yes"
                        // and the string is non-empty. Otherwise the provider is built from the
                        // connection as it stands.
                        if (dc.UseCustomConnString == "Yes" && !string.IsNullOrEmpty(dc.CustomConnString))
                        {
                            Obvetro.DataService.Provider p = null;

                            if (dc.DBProvider.ToLower().Contains("sqlserver"))
                            {
                                // The provider="..." fragment is removed case-insensitively from
                                // the connection string before the provider is built from it.
                                dc.CustomConnString = System.Text.RegularExpressions.Regex.Replace(dc.CustomConnString, "provider=\"sqlserver\";", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                p = s.GetDatabaseConnectionProvider(dc);
                            }
                            else if (q.DbProvider.ToLower().Contains("oracle"))
                            {
                                dc.CustomConnString = System.Text.RegularExpressions.Regex.Replace(dc.CustomConnString, "provider = \"oracle\";", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                p = s.GetDatabaseConnectionProvider(dc);
                            }
                            else
                            {
                                dc.CustomConnString = System.Text.RegularExpressions.Regex.Replace(dc.CustomConnString, "provider = \"oledb\";", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                // A connection with no provider name defaults to OleDb before the
                                // provider is requested.
                                if (string.IsNullOrEmpty(dc.DBProvider)) { dc.DBProvider = "OleDb"; }
                                p = s.GetDatabaseConnectionProvider(dc);
                            }

                            // This path opens the connection and creates the command itself,
                            // before any parameters are added.
                            p.Connect();
                            p.CreateCommand(SQL);
                            //support arrays of parameters as a new option of the function.
                            if (oParams != null)
                            {
                                foreach (Object[] oArray in oParams)
                                {
                                    // A parameter is added only if its name appears in the query
                                    // text, ignoring case. For example, {"@dept","String","HR"} is
                                    // bound only when the query mentions @dept; unmatched entries
                                    // are skipped.
                                    if (SQL.IndexOf(oArray[0] as string, StringComparison.OrdinalIgnoreCase) != -1)
                                        p.AddParameter(oArray[0] as string, Obvetro.ObjConversionService.DiscreteFunctions.ParseDbType(oArray[1] as string), oArray[2]);
                                }
                            }
                            // The query runs as the question's DbSourceQuery, which is the same
                            // text held in SQL.
                            tb = p.DataTable(q.DbSourceQuery);
                        }
                        else
                        {
                            // Here the provider comes straight from the connection without an
                            // explicit Connect call in this method.
                            Obvetro.DataService.Provider db = s.GetDatabaseConnectionProvider(dc);
                            //support arrays of parameters as a new option of the function.
                            if (oParams != null)
                            {
                                foreach (Object[] oArray in oParams)
                                {
                                    if (SQL.IndexOf(oArray[0] as string, StringComparison.OrdinalIgnoreCase) != -1)
                                        db.AddParameter(oArray[0] as string, Obvetro.ObjConversionService.DiscreteFunctions.ParseDbType(oArray[1] as string), oArray[2]);
                                }
                            }
                            tb = db.DataTable(q.DbSourceQuery);
                        }

                        //now create a new QuestionChoice for each record in a query results column
                        foreach (DataRow r in tb.Rows)
                        {
                            // Rows become unsaved choices: label and value come from the
                            // configured columns with whitespace trimmed. SID and Ordinal stay
                            // unset, and all start unselected.
                            qc = new QuestionChoice();
                            qc._choicelabel = r[q.DbSourceLabelColumn].ToString().Trim();
                            qc._choicevalue = r[q.DbSourceValueColumn].ToString().Trim();
                            qc._formsid = q.FormSID;
                            qc._questionSid = q.SID;
                            qc._selected = YesNo.No;
                            l.Add(qc);
                        }

                    }
                    catch (Exception ex)
                    {
                        // On failure, the list keeps any rows added before the error and gains one
                        // pre-selected entry whose label carries the exception message, with an
                        // empty value.
                        qc = new QuestionChoice();
                        // A query containing "@" but given no parameters is reported as missing
                        // parameters, since unbound names are the likely cause of the failure.
                        if (q.DbSourceQuery.Contains("@") && oParams == null)
                        {
                            qc._choicelabel = "Query Parameters Not Set - " + ex.Message;
                        }
                        else
                        {
                            qc._choicelabel = "Query Failed - " + ex.Message;
                        }
                        qc._choicevalue = "";
                        qc._formsid = q.FormSID;
                        qc._questionSid = q.SID;
                        qc._selected = YesNo.Yes;
                        l.Add(qc);

                        //need to add a hidden entry of make sure that old checkbox responses can still be selected
                        QuestionChoice qc2 = new QuestionChoice();
                        qc2._choicelabel = "SELECTED_PLACEHOLDER";
                        qc2._choicevalue = "SELECTED_PLACEHOLDER";
                        qc2._formsid = q.FormSID;
                        qc2._questionSid = q.SID;
                        qc2._selected = YesNo.No;
                        l.Add(qc2);

                    }


                }


                // Because the stored-choice branch requires an empty DbSourceQuery, this check
                // only catches an external query that ran without error and returned zero rows. A
                // failed query has already added entries.
                if (q.QuestionType == QuestionType.MultiChoiceCheckbox || q.QuestionType == QuestionType.MultiChoiceRadioButton)
                {
                    if (l.Count == 0 && !string.IsNullOrEmpty(q.DbSourceQuery))
                    {
                        // The notice entry is pre-selected with an empty value, and its wording
                        // depends on the same "@" and missing-parameters test.
                        qc = new QuestionChoice();
                        if (q.DbSourceQuery.Contains("@") && oParams == null)
                        {
                            qc._choicelabel = "Query Parameters Not Set - Query Returned No Records";
                        }
                        else
                        {
                            qc._choicelabel = "Query Returned No Records";
                        }
                        qc._choicevalue = "";
                        qc._formsid = q.FormSID;
                        qc._questionSid = q.SID;
                        qc._selected = YesNo.Yes;
                        l.Add(qc);
                    }
                }

                // If sort specified then sort the list. Typically this would be sorted by category then label      
                if (!string.IsNullOrEmpty(sort))
                {
                    // The list is re-sorted in place by the comparer built from the sort text,
                    // replacing the ordinal-then-label order of stored choices.
                    DynamicComparer<QuestionChoice> sp = new DynamicComparer<QuestionChoice>(sort);
                    l.Sort(sp.Compare);
                }

                return l;
            }


            /// <summary>
            /// Looks up one choice by its own GUID. Soft-deleted rows are excluded, so a deleted or
            /// unknown SID gives an empty list, as does a logged query failure.
            /// </summary>
            public QuestionChoiceList Select(string sid)
            {
                string SQL = "select QUESTION_CHOICE_GUID, QUESTION_GUID, FORM_GUID, CHOICE_LABEL, CHOICE_VALUE, ORDINAL, SELECTED, CREATED_DATE, CREATED_BY, MODIFIED_DATE, MODIFIED_BY, DELETED_DATE, DELETED_BY from QUESTION_CHOICE where QUESTION_CHOICE_GUID = @question_choice_guid and deleted_date is null ";

                QuestionChoiceList l = new QuestionChoiceList();
                DataService sv = new DataService(_token);
                DataTable tb = new DataTable();

                sv.Provider.AddParameter("@question_choice_guid", DbType.Guid, sid);

                try
                {
                    tb = sv.Provider.DataTable(SQL);

                    foreach (DataRow r in tb.Rows)
                    {
                        QuestionChoice qc = GetQuestionChoiceFromDataRow(r);

			            l.Add(qc);
		            }
	            }
                catch (System.Exception err)
                {
                    LogError(err, SQL);
                }

	            return l;
            }

            public object Insert(QuestionChoice QuestionChoice)
            {
                // The choice takes this service's token before saving.
                QuestionChoice._token = _token;
			    DataService sv = new DataService(_token);

                    // The caller must have set SID, QuestionSID and FormSID, because no new GUID
                    // is generated here.
                    string SQL = "INSERT INTO QUESTION_CHOICE (QUESTION_CHOICE_GUID, QUESTION_GUID, FORM_GUID, CHOICE_LABEL, CHOICE_VALUE, ORDINAL, SELECTED, CREATED_DATE, CREATED_BY) VALUES(@QUESTION_CHOICE_GUID, @QUESTION_GUID, @FORM_GUID, @CHOICE_LABEL, @CHOICE_VALUE, @ORDINAL, @SELECTED, @CREATED_DATE, @CREATED_BY)";
                    sv.Provider.AddParameter("@QUESTION_CHOICE_GUID", DbType.Guid, QuestionChoice.SID);
                    sv.Provider.AddParameter("@QUESTION_GUID", DbType.Guid, QuestionChoice.QuestionSID);

                    sv.Provider.AddParameter("@FORM_GUID", DbType.Guid, QuestionChoice.FormSID);

                    sv.Provider.AddParameter("@CHOICE_LABEL", DbType.String, QuestionChoice.ChoiceLabel);
                    // ChoiceValue is read through its getter, so an empty value is saved as the
                    // label.
                    sv.Provider.AddParameter("@CHOICE_VALUE", DbType.String, QuestionChoice.ChoiceValue);

                    sv.Provider.AddParameter("@SELECTED", DbType.Int32, QuestionChoice.Selected == YesNo.Yes ? 1:0);

                    if(QuestionChoice.Ordinal == 0)
                        sv.Provider.AddParameter("@ORDINAL", DbType.Int32, 0);
                    else
                        sv.Provider.AddParameter("@ORDINAL", DbType.Int32, QuestionChoice.Ordinal);

                    // Creation time is stored in UTC, and the creator is the token's user.
                    sv.Provider.AddParameter("@CREATED_DATE", DbType.DateTime, DateTime.UtcNow);
                    sv.Provider.AddParameter("@CREATED_BY", DbType.Guid, _token.UserID);
                
			    int iSuccess = 0;
			    
			    try{
				    iSuccess = sv.Provider.ExecuteNonQuery(SQL);

			    }catch (System.Exception err){
				    LogError(err,SQL);
			    }
           
                // History and the form's modified date are written only when at least one row was
                // inserted. A failed insert is only logged.
                if (iSuccess > 0)
                {
                    LogHistory(_token, QuestionChoice, ObjectHistoryAction.Insert);
                    SetModifiedDate("FORM", DateTime.UtcNow, "FORM_GUID", QuestionChoice.FormSID);
                }

			    // The choice's SID is returned whether or not the insert succeeded, so callers
			    // cannot tell failure from the return value.
			    return QuestionChoice._sid;
            }


            public int Update(QuestionChoice QuestionChoice)
            {
			    DataService sv = new DataService(_token);

                // Only label, value, selection, ordinal and modified stamps change. The question
                // and form links stay as stored, and the WHERE clause does not skip soft-deleted
                // rows.
                string SQL = "UPDATE QUESTION_CHOICE set  CHOICE_LABEL = @CHOICE_LABEL, CHOICE_VALUE= @CHOICE_VALUE, SELECTED= @SELECTED, ORDINAL = @ORDINAL, MODIFIED_DATE = @MODIFIED_DATE, MODIFIED_BY = @MODIFIED_BY where QUESTION_CHOICE_GUID = @QUESTION_CHOICE_GUID";
                sv.Provider.AddParameter("@QUESTION_CHOICE_GUID", DbType.Guid, QuestionChoice.SID);
                sv.Provider.AddParameter("@CHOICE_LABEL", DbType.String, QuestionChoice.ChoiceLabel);
                sv.Provider.AddParameter("@CHOICE_VALUE", DbType.String, QuestionChoice.ChoiceValue);
                sv.Provider.AddParameter("@SELECTED", DbType.Int32, QuestionChoice.Selected == YesNo.Yes ? 1:0);
                sv.Provider.AddParameter("@ORDINAL", DbType.Int32, QuestionChoice.Ordinal);
                sv.Provider.AddParameter("@MODIFIED_DATE", DbType.DateTime, DateTime.UtcNow);
                sv.Provider.AddParameter("@MODIFIED_BY", DbType.Guid, _token.UserID);                

                int iSuccess = 0;
			    
			    try{
				    iSuccess = sv.Provider.ExecuteNonQuery(SQL);

			    }catch (System.Exception err){
				    LogError(err,SQL);
			    }

                if (iSuccess > 0)
                {
                    LogHistory(_token, QuestionChoice, ObjectHistoryAction.Update);
                    SetModifiedDate("FORM", DateTime.UtcNow, "FORM_GUID", QuestionChoice.FormSID);
                }
			
			    // Returns the affected row count: 0 when no row matched or the statement failed.
			    return iSuccess;
            }
            /// <summary>
            /// this is used to insert or update the choices attached to a question. to avoid updating the original
            /// choice id and destroying the response links, we must check if any existing question has been created
            /// for this choice. if not, do an insert, and update.
            /// </summary>
            public object UpdateList(QuestionChoiceList choices)
            {
                // Each choice is saved one at a time with separate existence checks, so there is
                // no transaction: a failure partway leaves earlier choices saved. The method
                // returns true whatever happened.
                foreach (QuestionChoice qc in choices)
                {
                    // Existing choices are updated rather than reinserted so their GUIDs, which
                    // responses link to, stay the same.
                    if (CheckExists(qc) == null)
                        Insert(qc);
                    else
                        Update(qc);
                }
                return true;
            }

            public string CheckExists(QuestionChoice c)
            {
                string result = null;
			    DataService sv = new DataService(_token);
			    
			    // The lookup has no deleted_date filter, so a soft-deleted choice counts as
			    // existing and goes to Update, which does not clear DELETED_DATE.
			    string SQL = "SELECT QUESTION_CHOICE_GUID FROM QUESTION_CHOICE WHERE QUESTION_CHOICE_GUID = @choice_guid";
			    sv.Provider.AddParameter("@choice_guid", DbType.Guid, c.SID);
			    
			    try {    
				    result = ParseGuid(sv.Provider.GetScalar(SQL));
				    // An empty parsed GUID means no row. A query error also leaves null, which
				    // makes UpdateList try an insert.
				    result = result == "" ? null : result; 
			    }catch (System.Exception err){
				    LogError(err,SQL);
			    }

                return result;            
            }


            public int Delete(QuestionChoice questionChoice)
            {
                DataService sv = new DataService(_token);

                // This is a soft delete: the row stays, stamped with UTC time and user. List and
                // Select skip rows whose deleted_date is set.
                string SQL = "UPDATE QUESTION_CHOICE set  DELETED_DATE = @DELETED_DATE, DELETED_BY = @DELETED_BY where QUESTION_CHOICE_GUID = @QUESTION_CHOICE_GUID";
                sv.Provider.AddParameter("@QUESTION_CHOICE_GUID", DbType.Guid, questionChoice.SID);
                sv.Provider.AddParameter("@DELETED_DATE", DbType.DateTime, DateTime.UtcNow);
                sv.Provider.AddParameter("@DELETED_BY", DbType.Guid, _token.UserID);

                int iSuccess = 0;
			    
			    try{
				    iSuccess = sv.Provider.ExecuteNonQuery(SQL);

			    }catch (System.Exception err){
				    LogError(err,SQL);
			    }

                // As with Insert and Update, history and the form's modified date are written only
                // when a row was actually marked.
                if (iSuccess > 0)
                {
                    LogHistory(_token, questionChoice, ObjectHistoryAction.Delete);
                    SetModifiedDate("FORM", DateTime.UtcNow, "FORM_GUID", questionChoice.FormSID);
                }

			    return iSuccess;
            }

            public QuestionChoice MakeCopy(QuestionChoice qc)
            {
                QuestionChoiceService cs = new QuestionChoiceService(_token);
                // The copy from GetCopyForInsert is saved through a fresh service on the same
                // token. The returned object is the inserted copy, not the original.
                QuestionChoice choice = (QuestionChoice)qc.GetCopyForInsert(true);
                string id = cs.Insert(choice).ToString();

                return choice;
            }

            private QuestionChoice GetQuestionChoiceFromDataRow(DataRow r)
            {
                // Maps one QUESTION_CHOICE row. SELECTED counts as Yes only when its text is
                // exactly "1", and a null ORDINAL becomes 0.
                QuestionChoice c = new QuestionChoice
                {
                    SID = ParseGuid(r["QUESTION_CHOICE_GUID"]),
                    QuestionSID = ParseGuid(r["QUESTION_GUID"]),
                    FormSID = ParseGuid(r["FORM_GUID"]),
                    ChoiceLabel = r["CHOICE_LABEL"].ToString(),
                    ChoiceValue = r["CHOICE_VALUE"].ToString(),
                    Selected = r["SELECTED"].ToString() == "1" ? YesNo.Yes : YesNo.No,
                    Ordinal = r["ORDINAL"] == DBNull.Value ? 0 : int.Parse(r["ORDINAL"].ToString()),
                    _createdby = ParseGuid(r["CREATED_BY"]),
                    _deletedby = ParseGuid(r["DELETED_BY"]),
                    _modifiedby = ParseGuid(r["MODIFIED_BY"]),
                    _createddate = DateTime.Parse(r["CREATED_DATE"].ToString()),
                    _deleteddate = r["DELETED_DATE"] == DBNull.Value ? new DateTime() : DateTime.Parse(r["DELETED_DATE"].ToString()),
                    _modifieddate = r["MODIFIED_DATE"] == DBNull.Value ? new DateTime() : DateTime.Parse(r["MODIFIED_DATE"].ToString()),
                    _token = _token
                };
                return c;
            }

		}
	}

	/// <summary>
	/// A typed list of QuestionChoice that every List and Select call returns.
	/// </summary>
	public class QuestionChoiceList:List<QuestionChoice>{
	}
}
