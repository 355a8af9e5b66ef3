/*
 * Models one page of a form: its questions, its layout markup and its page number, with a
 * back-reference to the loaded Form that supplies the ID, name, description and token. The nested
 * FormPageService builds pages from the question service and the form_page_source table, where a
 * page's layout may be spread over several live rows that are joined in sort_order. Layout writes
 * first render the markup through FormParser, then update or insert rows, log form history and
 * touch the form's modified date. The service's _formid and _pagenumber pick the page that its
 * instance methods read and write, so they must be set before those calls.
 */
using Obvetro.ObjConversionService;
using Obvetro.Workflow.AppService.FormBuilder.FormControls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Security.Cryptography;

namespace Obvetro.Workflow.AppService.FormBuilder
{
	public class FormPage
	{
		private List<Question> _questions;
		private int _pagenumber;
		private string _layout;
		private FormParser _parser;

		/// <summary>
		/// Filled only by the service methods that load a Form; FormID, FormName and
		/// FormDescription fall back to it, and Token reads it directly.
		/// </summary>
		private Form _form;
		private string _formsid = string.Empty;
		private string _formname = string.Empty;
		private string _formdescription = string.Empty;

		public FormPage()
		{
		}

		[System.Xml.Serialization.XmlIgnore]
		public string FormID
		{
			get
			{
				// An empty string counts as unset, so the Form's SID is returned unless a
				// non-empty override was assigned.
				return _formsid != string.Empty ? _formsid : _form.SID;
			}
			set
			{
				_formsid = value;
			}
		}

		[System.Xml.Serialization.XmlIgnore]
		public string FormName
		{
			get
			{
				return _formname != string.Empty ? _formname : _form.Name;
			}
			set
			{
				_formname = value;
			}
		}

		[System.Xml.Serialization.XmlIgnore]
		public string FormDescription
		{
			get
			{
				return _formdescription != string.Empty ? _formdescription : _form.FormDescription;
			}
			set
			{
				_formdescription = value;
			}
		}

		public List<Question> Questions
		{
			get { return _questions; }
			set { _questions = value; }
		}

		[System.Xml.Serialization.XmlIgnore]
		public Token Token
		{
			get
			{
				return _form.Token;
			}
		}

		public string Layout
		{
			get { return _layout; }
			set { _layout = value; }
		}

		public int PageNumber
		{
			get { return _pagenumber; }
			set { _pagenumber = value; }
		}

		public FFormPage GetWebControl()
		{
			return new FFormPage(GetFormParser().GetFormDisplayHTML());
		}

		/// <summary>
		/// The parser is created once for this page and cached, so later calls return the same
		/// instance.
		/// </summary>
		public FormParser GetFormParser()
		{
			if (_parser == null)
				_parser = new FormParser(this);

			return _parser;
		}

		/// <summary>
		/// Each row holds a question SID at [0] and an array of [label, value] pairs at [1]. For
		/// example, { "q1", { {"Yes","Y"}, {"No","N"} } } gives question q1 two choices in that
		/// order. Rows whose [1] is null are skipped. A SID that matches no question builds a list
		/// that is then discarded. _questions must already be loaded.
		/// </summary>
		public void SetQuestionChoices(object[][] arChoices)
		{
			if (arChoices == null)
				return;

			for (int i = 0; i < arChoices.Length; i++)
			{
				if (arChoices[i][1] != null)
				{
					String sQuestionSID = arChoices[i][0] as string;
					object[][] objChoices = arChoices[i][1] as object[][];

					// FirstOrDefault means that if two questions share a SID, only the first gets
					// the choices.
					Question q = _questions.Where(q1 => q1.SID == sQuestionSID).FirstOrDefault();

					QuestionChoiceList li = new QuestionChoiceList();

					for (int k = 0; k < objChoices.Length; k++)
					{
						QuestionChoice c = new QuestionChoice();

						c.ChoiceLabel = objChoices[k][0] as string;
						c.ChoiceValue = objChoices[k][1] as string;
						li.Add(c);
					}

					if (q != null)
						q.Choices = li;
				}
			}
		}

		public class FormPageService : BaseService
		{
			public string FormSID
			{
				get { return _formid; }
				set { _formid = value; }
			}

			public int PageNumber
			{
				get { return _pagenumber; }
				set { _pagenumber = value; }
			}

			int _pagenumber;
			string _formid;

			public FormPageService(Token t) : base(t)
			{

			}

			public FormPageService(Token t, string FormId, int PageNumber)
				: this(t)
			{
				_formid = FormId;
				_pagenumber = PageNumber;
			}

			/// <summary>
			/// Retrieves a specified page from the current form as a FormPage object.
			/// </summary>
			public FormPage GetFormPage()
			{
				FormPage FP = new FormPage();

				// Loads the whole form by _formid so that the page's fallback properties and Token
				// work.
				Form.FormService FS = new Form.FormService(_token);
				FP._form = FS.GetForm(_formid);

				FP._pagenumber = _pagenumber;

				FP._questions = this.GetQuestions();
				FP.Layout = this.GetLayout();

				return FP;
			}

			/// <summary>
			/// Reads every question of the form once and splits the set by Page for pages 1 to
			/// pages, each sorted by Ordinal. Questions whose Page lies outside that range appear
			/// on no page, and pages of 0 gives an empty list. The layout is read through the
			/// static GetLayout, which has no try/catch, so database errors reach the caller.
			/// </summary>
			public static List<FormPage> GetFormPages(Token t, string formSid, int pages, bool cdataWrap)
			{
				List<FormPage> lp = new List<FormPage>();
				Question.QuestionService questionService = new Question.QuestionService(t);
				List<Question> questions = new List<Question>(questionService.List(formSid));

				for (int i = 1; i <= pages; i++)
				{
					FormPage page = new FormPage();

					page._pagenumber = i;
					page._questions = questions.Where(q => q.Page == i).OrderBy(q => q.Ordinal).ToList();

					// Choices, config attributes and columns are loaded here for each question,
					// which the instance overloads do not do.
					foreach (Question question in page._questions)
					{
						question.Choices = question.GetChoices();
						question.ConfigAttributes = question.GetConfigAttributes();
						question.Columns = question.GetColumns();
					}

					page.Layout = GetLayout(t, formSid, i);

					// With cdataWrap, a layout of "<b/>" becomes "<![CDATA[<b/>]]>"; an empty
					// layout stays empty.
					if (cdataWrap && page.Layout != string.Empty)
						page.Layout = "<![CDATA[" + page.Layout + "]]>";

					lp.Add(page);
				}

				return lp;
			}

			/// <summary>
			/// Retrieves a list of all FormPage objects for a form.
			/// </summary>
			public List<FormPage> GetFormPages()
			{
				List<FormPage> lp = new List<FormPage>();

                Form.FormService FS = new Form.FormService(_token);
                Form f = FS.Select(_formid);
                
				Question.QuestionService qs = new Question.QuestionService(_token);
				List<Question> questions = new List<Question>(qs.List(_formid));

				// The page count comes from the Form, and every page created in this loop shares
				// the same Form instance f.
				for (int i = 1; i <= f.PageCount; i++)
				{
					FormPage p = new FormPage();

					// Sets the service's own page number so that the parameterless GetLayout reads
					// page i. After the loop the service is left on the last page.
					_pagenumber = i;
					p._form = f;

					p._questions = questions.Where(q => q.Page == i).OrderBy(q => q.Ordinal).ToList();

					p.Layout = this.GetLayout();
					lp.Add(p);
				}

				return lp;
			}

             public List<FormPage> GetFormPages(Form form, bool ignoreLayout)
            {
                List<FormPage> lp = new List<FormPage>();

                Form.FormService FS = new Form.FormService(_token);

                Question.QuestionService qs = new Question.QuestionService(_token);
                List<Question> questions = new List<Question>(qs.List(_formid));

                for (int i = 1; i <= form.PageCount; i++)
                {
                    FormPage p = new FormPage();

                    // As in the parameterless overload, this moves the service's page number so
                    // that GetLayout reads page i. When ignoreLayout is true, Layout stays at its
                    // default.
                    _pagenumber = i;
                    p._form = form;

                    p._questions = questions.Where(q => q.Page == i).OrderBy(q => q.Ordinal).ToList();

                    if(!ignoreLayout)
						p.Layout = this.GetLayout();
                    lp.Add(p);
                }

                return lp;
            }

			/// <summary>
			/// Retrieves a list all of Questions for this FormPage.
			/// </summary>
			public QuestionList GetQuestions()
			{
				return GetQuestions(string.Empty);
			}

			public QuestionList GetQuestions(string sort)
			{
				Question.QuestionService qs = new Question.QuestionService(_token);

				// The sort string is passed through unchanged, and the empty default leaves
				// ordering to the question service.
				return qs.List(_formid, _pagenumber, sort);
			}

			/// <summary>
			/// Concatenates the source column of every live row for the page in sort_order; if
			/// there are no rows, the result is an empty string.
			/// </summary>
			public static string GetLayout(Token t, string formSid, int page)
			{
				string strLayout = string.Empty;

				DataService s = new DataService(t);

				string strSQL = "select source from form_page_source where deleted_date is null and form_guid = @form_guid and page_number = @page_number";
				strSQL += " order by sort_order";

				s.Provider.AddParameter("@form_guid", DbType.Guid, formSid);
				s.Provider.AddParameter("@page_number", DbType.Int32, page);

				foreach (DataRow r in s.Provider.DataTable(strSQL).Rows)
				{
					strLayout += r["source"].ToString();
				}

				return strLayout;
			}

			public string GetLayout()
			{
				string strLayout = string.Empty;

				DataService s = new DataService(_token);

				string strSQL = "select source from form_page_source where deleted_date is null and form_guid = @form_guid and page_number = @page_number";
				strSQL += " order by sort_order";

				s.Provider.AddParameter("@form_guid", DbType.Guid, _formid);
				s.Provider.AddParameter("@page_number", DbType.Int32, _pagenumber);

				// A query failure is logged and whatever was concatenated before it is returned,
				// possibly an empty string.
				try
				{
					foreach (DataRow r in s.Provider.DataTable(strSQL).Rows)
					{
						strLayout += r["source"].ToString();
					}
				}
				catch (Exception Ex)
				{
					LogError(Ex, strSQL);
				}

				return strLayout;
			}

			/// <summary>
			/// Adds a table row for the question above the existing markup. When the page has no
			/// layout yet, nothing is saved.
			/// </summary>
			public void AppendToLayout(Question q)
			{
				FormPage fp = GetFormPage();

				if (fp.Layout != string.Empty)
					SaveLayout("<table>" + Formatter.CreateDefaultFormControlRowHTML(q) + "</table><br/>" + fp.Layout);
			}

			public int SaveLayout(string layout)
			{
				DataService s = new DataService(_token);

				int iResult = 0;

				// The page is loaded with its current questions so that FormParser can render the
				// given layout against them; the rendered HTML, not the raw input, is what gets
				// stored.
				FormPage fp = GetFormPage();
				fp.Layout = layout;

				FormParser p = new FormParser(fp);
				layout = p.GetFormDisplayHTML();

				string strSQL = "select count(*) from form_page_source where deleted_date is null and form_guid = @FORM_GUID and page_number = @PAGE_NUMBER";

				s.Provider.AddParameter("@FORM_GUID", DbType.Guid, _formid);
				s.Provider.AddParameter("@PAGE_NUMBER", DbType.Int32, _pagenumber);

				// The count covers only live rows, meaning deleted_date is null, and picks the
				// branch below.
				int iRecCount = int.Parse(s.Provider.GetScalar(strSQL).ToString());

				// An empty rendered layout soft-deletes the page's rows instead of saving. Exactly
				// one live row is updated in place; zero or several live rows lead to a new row
				// being inserted, several live rows being soft-deleted first.
				if (string.IsNullOrEmpty(layout))
					RemoveLayout();
				else if (iRecCount == 1)
				{
					strSQL = @"update form_page_source set modified_date = @MODIFIED_DATE,
                         modified_by = @MODIFIED_BY,
                         source = @SOURCE
                      where form_guid = @FORM_GUID and page_number = @PAGE_NUMBER";

					s.Provider.AddParameter("@FORM_GUID", DbType.Guid, _formid);
					s.Provider.AddParameter("@PAGE_NUMBER", DbType.Int32, _pagenumber);
					s.Provider.AddParameter("@MODIFIED_DATE", DbType.DateTime, DateTime.UtcNow);
					s.Provider.AddParameter("@MODIFIED_BY", DbType.Guid, _token.UserID);
					s.Provider.AddParameter("@SOURCE", DbType.String, layout);
				}
				else
				{
					if (iRecCount > 1)
						RemoveLayout();

					strSQL = "insert into form_page_source (FORM_GUID, PAGE_NUMBER, SOURCE, CREATED_DATE, CREATED_BY) values (@FORM_GUID, @PAGE_NUMBER, @SOURCE, @CREATED_DATE, @CREATED_BY)";

					s.Provider.AddParameter("@FORM_GUID", DbType.Guid, _formid);
					s.Provider.AddParameter("@PAGE_NUMBER", DbType.Int32, _pagenumber);
					s.Provider.AddParameter("@SOURCE", DbType.String, layout);
					s.Provider.AddParameter("@CREATED_DATE", DbType.DateTime, DateTime.UtcNow);
					s.Provider.AddParameter("@CREATED_BY", DbType.Guid, _token.UserID);
				}

				// History is logged after every write that does not throw, even one that affects
				// no rows, while the form's modified date changes only when rows were affected.
				// Failures are logged and 0 is returned.
				try
				{
					iResult = s.Provider.ExecuteNonQuery(strSQL);

					Form.FormService fs = new Form.FormService(_token);
					Form f = fs.GetForm(_formid);

					LogHistory(_token, f, ObjectHistoryAction.Update);

					if (iResult > 0)
						SetModifiedDate("FORM", DateTime.UtcNow, "FORM_GUID", _formid);
				}
				catch (Exception Ex)
				{
					LogError(Ex, strSQL);
				}

				return iResult;
			}

			/// <summary>
			/// A soft delete: it stamps deleted_date and deleted_by on the page's rows, which
			/// removes them from the live-row queries above. The result is the number of affected
			/// rows, or 0 after a logged error.
			/// </summary>
			public int RemoveLayout()
			{
				DataService s = new DataService(_token);

				int iResult = 0;

				string strSQL = "update form_page_source set deleted_date = @DELETED_DATE, deleted_by = @DELETED_BY " +
								" where form_guid = @FORM_GUID and page_number = @PAGE_NUMBER";

				s.Provider.AddParameter("@FORM_GUID", DbType.Guid, _formid);
				s.Provider.AddParameter("@PAGE_NUMBER", DbType.Int32, _pagenumber);
				s.Provider.AddParameter("@DELETED_DATE", DbType.DateTime, DateTime.UtcNow);
				s.Provider.AddParameter("@DELETED_BY", DbType.Guid, _token.UserID);

				try
				{
					iResult = s.Provider.ExecuteNonQuery(strSQL);

					Form.FormService fs = new Form.FormService(_token);
					Form f = fs.GetForm(_formid);

					LogHistory(_token, f, ObjectHistoryAction.Update);

					if (iResult > 0)
						SetModifiedDate("FORM", DateTime.UtcNow, "FORM_GUID", _formid);
				}
				catch (Exception Ex)
				{
					LogError(Ex, strSQL);
				}

				return iResult;
			}


			/// <summary>
			/// Hands the question to QuestionService, which works independently of this service's
			/// form and page number.
			/// </summary>
			public int DeleteQuestion(Question question)
			{
				Question.QuestionService QS = new Question.QuestionService(_token);
				return QS.Delete(question);
			}

			public void UpdateQuestionBasics(Question question)
			{
				Question.QuestionService QS = new Question.QuestionService(_token);
				QS.UpdateQuestionBasics(question);
			}

			public void UpdateQuestionsFromLayout(string layout)
			{
			}
		}
	}
}
