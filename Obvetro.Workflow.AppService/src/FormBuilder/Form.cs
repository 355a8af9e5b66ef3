/*
 * Represents a form with its name, category, description, options bit mask and pages, and its
 * nested FormService loads, inserts, updates and soft-deletes these forms in the FORM table joined
 * to CATEGORY. GetFormPage loads one page and, when InstanceSID is set, fills `{QUESTION.n}`
 * tokens in each question's DbSourceQuery with the newest instance answers through
 * QuestionReplacer. The service's List overloads build one SQL query with an optional filter and a
 * checked sort, then map each row through GetFormFromDataRow. ListCachedForms, FilteredCacheList
 * and Select put a cache in front of List, and the write methods call UpdateDependency on the
 * FormList key when that cache is enabled. InsertDetail, MakeCopy and MakeCopyForImport walk
 * pages, questions, choices, attributes and line-item columns, pointing QuestionToSum attributes
 * at the new line-item question SIDs.
 */
using System;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.RegularExpressions;
using System.Web.Services;

namespace Obvetro.Workflow.AppService.FormBuilder
{
   /// <summary>
   /// Builds a Form based on passed in parameters
   /// </summary>
   public class Form : BaseObject
   {

      #region Properties
      private string _formname;
      private string _categoryid;
      private string _categoryname;
      private string _formdescription;
      private int    _pagecount;
      /// <summary>
      /// Answers for the current instance, sorted newest first. GetFormPage fills it, and
      /// QuestionReplacer reads it during the same call.
      /// </summary>
      private InstanceTaskDataList _instanceData;
      private System.Collections.Generic.List<FormPage> _pages;
      /// <summary>
      /// Bit mask of form options. RenderInFrame reads and toggles the bit given by mask value 1,
      /// and Update writes the whole value to the OPTIONS column.
      /// </summary>
      private int    _options;
      /// <summary>
      /// Starts as an empty string, so GetFormPage skips formula substitution until a caller sets
      /// an instance.
      /// </summary>
      private string _instancesid = string.Empty;

      // CONSTRUCTOR //////////////////////////////////////////////////////////////////
      public Form()
      {
         // Names FORM_ID as the sequence column for the base object, as the token constructor also
         // does.
         _seqcolumn = "FORM_ID";

      }

      /// <summary>
      /// Keeps the caller's token so that GetFormPage and the services it creates act for the same
      /// user.
      /// </summary>
      public Form(Token t  )
      {
         _token = t;
         tv = true;
         _seqcolumn="FORM_ID";
      }

      public Form(Token t, long localid)
      {
         FormService fs = new FormService(t);
         _token = t;
      }

      public Form (Token t, string id )
      {
         FormService fs = new FormService(t);
         _token = t;
      }

      public string Name
      {
         get{return _formname; }
         // Setting the name also sets the history name, so history entries written later carry the
         // current name.
         set{ _formname = value; _historyName = value;  }
      }

      public string CategorySID
         {
         get{return _categoryid; }
         set{ _categoryid = value; }
      }

      public string InstanceSID
      {
         get { return _instancesid; }
         set { _instancesid = value; }
      }

      public string Category
      {
         get{return _categoryname; }
         set{ _categoryname = value; }
      }

      public string FormDescription
      { 
         get {return _formdescription; }
         set {_formdescription = value; }
      }


      [WebServiceExposeAttribute(WSAttrType.Ignore)]
      public bool RenderInFrame
      {
         
         // Exposes one bit of _options, so setting it changes OptionsBMask and the value that
         // Update stores.
         get {return GetBitMaskVal(_options,1); }
         set { _options = ToggleBitMaskVal(_options,1,value); }
      }

      [WebServiceExposeAttribute(WSAttrType.Ignore)]
      public int OptionsBMask
      { 
         get {return _options; }
         set {_options = value; }
      }

         /// <summary>
         /// InsertDetail and MakeCopyForImport read pages from this list. MakeCopy loads each page
         /// through GetFormPage instead.
         /// </summary>
         public System.Collections.Generic.List<FormPage> Pages
      { 
         get {return _pages; }
         set {_pages = value; }
      }

      /// <summary>
      /// GetFormFromDataRow never sets this, so it stays 0 until Select fills it. InsertDetail
      /// indexes Pages from 0 to PageCount - 1, so Pages needs at least that many entries.
      /// </summary>
      public int PageCount
      {
         get{return _pagecount;}
         set{_pagecount = value;}
      }

      #endregion

      /// <summary>
      /// Loads the page with this 1-based number for this form's SID, then optionally rewrites its
      /// question queries with instance answers.
      /// </summary>
      public FormPage GetFormPage(int pagenumber)
      {
         FormPage.FormPageService fp = new FormPage.FormPageService(_token, this.SID , pagenumber);

         FormPage f = fp.GetFormPage();
         #region PARSE DATASOURCE FORMULAS
         // Substitution runs only when an instance SID has been set. Otherwise the page comes back
         // exactly as loaded.
         if (_instancesid != string.Empty)
         {
             try
             {
                 // Sorting by CreatedDate descending puts the newest answer first.
                 // QuestionReplacer's Find then returns the latest value when a DataID was
                 // answered more than once.
                 _instanceData = new InstanceTaskData.InstanceTaskDataService(_token).List(_instancesid);
                 DynamicComparer<InstanceTaskData> dc = new DynamicComparer<InstanceTaskData>("CreatedDate desc");
                 _instanceData.Sort(dc.Compare);

                 foreach (Question question in f.Questions)
                 {
                     // Skips questions without a query and queries with no opening brace, so plain
                     // SQL is left untouched.
                     if ( question.DbSourceQuery != string.Empty && question.DbSourceQuery.Contains("{") )
                     {

                         // Matches a run of characters that contains no "{" or line break and ends
                         // in "}". In "where id = {QUESTION.12}" the match is "QUESTION.12}", so
                         // the leading brace stays outside the match.
                         Regex rx = new Regex(@"[^\{\r\n]*\}", RegexOptions.Multiline);

                         // Each match is replaced by QuestionReplacer, and then every remaining
                         // "{" in the query is removed, including braces left before tokens that
                         // were not replaced.
                         question.DbSourceQuery = rx.Replace(question.DbSourceQuery, new MatchEvaluator(this.QuestionReplacer)).Replace("{","");
                     }
                 }
             }
             catch{ }

         }
         #endregion
         return f;
      }

       /// <summary>
       /// Splits the match on dots. For "QUESTION.12}", q becomes ["QUESTION", "12}"], and q[1]
       /// without the brace, "12", is compared with each answer's DataID. A null value becomes
       /// empty, and single quotes are doubled so the value can sit inside a SQL string literal. A
       /// match with any other prefix is returned unchanged, closing brace included.
       /// </summary>
       public string QuestionReplacer(Match m)
       {
           string replace = m.ToString();
           string[] q = m.ToString().Split(".".ToCharArray());
           if (q[0] == "QUESTION")
           {
               replace = (_instanceData.Find(delegate(InstanceTaskData s) { return s.DataID.ToString() == q[1].Replace("}",""); }).Value ?? string.Empty).Replace("'", "''"); 
           }

           return replace;
       }

 

      public class FormService : BaseService
      {
         /// <summary>
         /// Allows only word characters, dots, whitespace and commas. "CATEGORY_NAME desc,
         /// FORM_NAME" passes, while a sort containing quotes, parentheses or semicolons is
         /// silently ignored, and the list comes back unsorted.
         /// </summary>
         private static readonly Regex SortPattern = new Regex(@"^[\w\.\s,]+$");

         public FormService (Token t) : base (t) {}

               /// <summary>
               /// Looks the form up by its GUID among non-deleted forms and returns the first
               /// match, or null when there is none.
               /// </summary>
               public Form GetForm( string FormID)
               {
                  //  go pickup correct row

                  return this.List(FormID, FormFilterType.ById, string.Empty).FirstOrDefault(); 
               }
 

         /// <summary>
         /// Counts non-deleted rows in VW_FORM with this GUID. A failed query or an unparsable
         /// count is logged and reported as false.
         /// </summary>
         public bool FormExists(string form_sid)
         {
            string sql="SELECT count(FORM_GUID) FROM VW_FORM WHERE FORM_GUID = @form_guid AND DELETED_DATE IS NULL";

            DataService ds = new DataService(_token);
            ds.Provider.AddParameter("@form_guid",DbType.Guid, form_sid);

            int cnt=0;

            try
            {
                cnt = int.Parse(ds.Provider.GetScalar(sql).ToString() );
            }
            catch (Exception e1)
            {
                cnt = 0;
                LogError(e1, sql);
            }

            return (cnt > 0);


         }

         /// <summary>
         /// An empty sort falls back to ordering by form_guid. A null sort is passed on and ends up
         /// with no order clause.
         /// </summary>
         public System.Collections.Generic.List<Form> List( string sort)
         {
            
            //  go pickup correct row
            if (sort == string.Empty) 
            {
               return this.List(string.Empty, FormFilterType.All, "form_guid");

            }
            else 
            {
               return this.List(string.Empty, FormFilterType.All, sort);
            }
         }

         /// <summary>
         /// Returns every non-deleted form with no order clause, and ListCachedForms uses it to
         /// fill the cache.
         /// </summary>
         public System.Collections.Generic.List<Form> List( )
         {
            //  go pickup correct row

               return this.List(string.Empty, FormFilterType.All, string.Empty);
         }

         /// <summary>
         /// Builds one query over FORM joined to CATEGORY, with creator and modifier names taken
         /// from subselects on CONTACT. It then appends the filter chosen by FilterType and an
         /// optional sort, and maps every row.
         /// </summary>
         public System.Collections.Generic.List<Form> List( string filter, FormFilterType FilterType, string sort)
         {

            /*  instead of doing a row by row call to the nested table, this join is
             *  done once and then looped over, keeping to one sortie to the sql server */

           string sql = @"select FORM_GUID,
                                    FORM_ID,
                                    FORM_NAME, 
                                    CATEGORY.CATEGORY_ID, 
                                    CATEGORY.CATEGORY_GUID, 
                                    CATEGORY.CATEGORY_NAME, 
                                    FORM_DESCRIPTION, 
                                    OPTIONS, 
                                    FORM.CREATED_DATE, 
                                    FORM.CREATED_BY, 
                                    FORM.MODIFIED_DATE, 
                                    FORM.MODIFIED_BY, 
                                    FORM.DELETED_DATE,
                                    FORM.DELETED_BY,
                                    (SELECT dbo.fn_formatname(FIRST_NAME,MIDDLE_NAME,LAST_NAME)
                                        FROM CONTACT WHERE CONTACT_GUID = FORM.CREATED_BY)
                                        AS CREATED_BY_NAME,
                                   (SELECT dbo.fn_formatname(FIRST_NAME,MIDDLE_NAME,LAST_NAME)
                                       FROM CONTACT WHERE CONTACT_GUID = FORM.MODIFIED_BY)
                                       AS MODIFIED_BY_NAME
                                    
                                    from FORM 
                                      join CATEGORY on (FORM.CATEGORY_GUID = CATEGORY.CATEGORY_GUID)                                       
                                    where FORM.DELETED_DATE is null";

            System.Collections.Generic.List<Form> f = new System.Collections.Generic.List<Form>();
            // pickup only the filtered list of forms
            DataService ds = new DataService(_token);
            DataTable dt = new DataTable();
            // A null or empty filter ignores FilterType and returns all non-deleted forms.
            if (filter != null && filter != string.Empty)
            {
                switch (FilterType)
                {
                    case FormFilterType.ById:
                        sql = sql + " AND FORM_GUID = @filter";
                        ds.Provider.AddParameter("@filter", DbType.Guid, filter);
                        break;
                    // Wraps the filter in wildcards and lowers both sides, so "inv" matches
                    // "Invoice" anywhere in the name.
                    case FormFilterType.NameSearch:
                        sql = sql + " AND LOWER(FORM_NAME) like LOWER(@filter)";
                        ds.Provider.AddParameter("@filter", DbType.String, "%" + filter + "%");
                        break;
                    // A non-numeric filter makes int.Parse throw here, before the try block, so
                    // the exception reaches the caller.
                    case FormFilterType.ByIntID:
                        sql = sql + " AND FORM_ID = @filter";
                        ds.Provider.AddParameter("@filter", DbType.Int32, int.Parse(filter));
                        break;
                    case FormFilterType.ByCategorySid:
                        sql = sql + " AND CATEGORY.CATEGORY_GUID = @filter";
                        ds.Provider.AddParameter("@filter", DbType.Guid, filter);
                        break;
                    case FormFilterType.ByMultiCategorySid:
                        // Builds the IN list text from FormatGuidString, passing the provider
                        // name. No parameter is added for this case.
                        sql = sql + " AND CATEGORY.CATEGORY_GUID IN (" + FormatGuidString(filter,ds.Provider.Name) + ")";
                        break;
                    case FormFilterType.ByCategoryName:
                        sql = sql + " AND LOWER(CATEGORY.CATEGORY_NAME) like LOWER(@filter)";
                        ds.Provider.AddParameter("@filter", DbType.String, "%" + filter + "%");
                        break;
                }
            }
           // The sort is appended only when it is non-empty and matches SortPattern.
           if (sort != string.Empty && sort != null && SortPattern.IsMatch(sort)) {
              sql = sql + " order by " + sort;
           }
           

            try
            {
                // If the query fails, the error is logged and an empty list is returned. If a row
                // fails to map, the forms mapped before it are kept.
                DataTable ft = ds.Provider.DataTable(sql);


                foreach (DataRow r in ft.Rows)
                {

                    Form f1 = GetFormFromDataRow(r);
                    f.Add(f1);
                }
            }
            catch (Exception e)
            {
                base.LogError(e, sql);
            }

            return f;

         }

         /// <summary>
         /// On a cache miss, loads the full unsorted list, stores it with its count as the third
         /// argument and returns it. On a hit, returns the cached object cast back to a list.
         /// </summary>
         public System.Collections.Generic.List<Form> ListCachedForms()
         {
            object d = base.GetCachedObject(CacheSettingKey.FormList);

            if (d == null)
            {
               System.Collections.Generic.List<Form> l = List();
               base.SetCachedObject(CacheSettingKey.FormList, l, l.Count);
               return l;
            }

				return (System.Collections.Generic.List<Form>)d;
         }

         /// <summary>
         /// Narrows the cached forms and returns them lazily. The permission test runs only when
         /// the result is enumerated.
         /// </summary>
         public System.Collections.Generic.IEnumerable<Form> FilteredCacheList(System.Collections.Generic.List<Filter> filterList , PermissionType permissionType)
         {
            System.Collections.Generic.IEnumerable<Form> List =null;
            System.Collections.Generic.List<Form> source = ListCachedForms();

				// GetLinqQuery turns the filters into a Dynamic LINQ predicate string. An empty
				// string means no filter, so the whole cached list is used.
				if (string.IsNullOrEmpty(FilterService.GetLinqQuery(filterList)))
            {
               List = source;
            }
            else
            {
               List = source.AsQueryable().Where(FilterService.GetLinqQuery(filterList));
            }

            // Loads the user's permissions once, and the lambda below reuses them for every form.
            var permissions = GetUserPermissionsList();

				// Keeps a form when the user has the requested permission either on Form objects
				// for its category or on Process objects for its own SID.
				return List.Where(p => (CheckPermissions(ObjectType.Form, p.CategorySID, permissionType, permissions) || CheckPermissions(ObjectType.Process, p.SID, permissionType, permissions)));
         }

         /// <summary>
         /// Uses the cached list only when it already exists, matching SIDs without regard to case.
         /// If the cache is empty or the SID is not in it, the form is read from the database.
         /// </summary>
         public Form Select(string sid)
         {
            object c = base.GetCachedObject(CacheSettingKey.FormList);
            Form f = null;

            if (c == null)
            {
               f = GetForm(sid);
            }
            else
            {
               f = ListCachedForms().Where(delegate(Form _f) { return _f.SID.Equals(sid, StringComparison.CurrentCultureIgnoreCase); }).FirstOrDefault();
            }

            if (f == null)
            {
               f = GetForm(sid);
            }

            // load page count if 0
            if (f != null && f.PageCount <= 0)
            {
               // Fills PageCount from the question table, so callers of Select get a page count
               // that list loading leaves at 0.
               f.PageCount = GetPageCount(f.SID);
            }

            return f;
         }

         /// <summary>
         /// Saves a form that was built in memory. It inserts the form row first, then each page's
         /// layout, questions, choices, attributes and line-item columns, and finally points
         /// QuestionToSum attributes at line-item questions.
         /// </summary>
         public Form InsertDetail(Form form)
         {
            FormPage.FormPageService s = new FormPage.FormPageService(_token);
            Question.QuestionService q = new Question.QuestionService(_token);
            QuestionChoice.QuestionChoiceService qc = new QuestionChoice.QuestionChoiceService(_token);
            QuestionAttributeService qa = new QuestionAttributeService(_token);
            QuestionLineItemColumn.QuestionLineItemColumnService qlic = new QuestionLineItemColumn.QuestionLineItemColumnService(_token);

				// The form SID is set once. PageNumber changes on each pass, so SaveLayout writes
				// to the current page.
				s.FormSID = form.SID;

				Insert(form);

				for (int p = 0; p < form.PageCount; p++)
				{
					s.PageNumber = p + 1;

					if (form.Pages[p].Layout != string.Empty)
					{
						// Strips CDATA markers from the layout before saving it.
						s.SaveLayout(form.Pages[p].Layout.Replace("<![CDATA[", "").Replace("]]>", ""));
					}

                    System.Collections.Generic.List<Question> lineItemQuestions = new System.Collections.Generic.List<Question>();

                    System.Collections.Generic.List<QuestionAttribute> attributes = new System.Collections.Generic.List<QuestionAttribute>();

					foreach (Question question in form.Pages[p].Questions)
               {
						q.Insert(question, false);

                     // Choices are stored only for questions without a DbSourceQuery.
                     if (string.IsNullOrEmpty(question.DbSourceQuery))
                     {
								foreach (QuestionChoice choice in question.Choices)
                        {
										qc.Insert(choice);
                        }
                     }

							if (question.ConfigAttributes != null && question.ConfigAttributes.Count > 0)
							{
								foreach (QuestionAttribute attribute in question.ConfigAttributes)
								{
									// QuestionToSum attributes are collected for the relinking
									// pass after all questions on the page exist, and they are
									// still inserted below with their current value.
									if (attribute.Key == "QuestionToSum")
									{
										attributes.Add(attribute);
									}

                            qa.Insert(attribute);
								}
							}

							if (question.QuestionType == QuestionType.LineItem && question.Columns != null && question.Columns.Count > 0)
							{
								foreach (QuestionLineItemColumn column in question.Columns)
								{
									qlic.Insert(column);
								}

								lineItemQuestions.Add(question);
							}
						}

						// Index into lineItemQuestions for attributes whose value matches no
						// question SID on this page.
						int i = 0;

						foreach (QuestionAttribute qad in attributes)
						{
							// Each QuestionToSum attribute that points at no question on this page
							// gets the next line-item question. The index stops at the last one,
							// so with line items A and B, three such attributes get A, B and B.
							// This needs at least one line-item question whenever an attribute is
							// unmatched.
							if (form.Pages[p].Questions.Where(t => t.SID == qad.Value).FirstOrDefault() == null)
							{
								Question lineItemQuestion = lineItemQuestions[i++];

								qad.Value = lineItemQuestion.SID;

                        // The attribute row was already inserted above, so it is updated in place
                        // by its SID.
                        qa.Update(qad , qad.SID);

								if (i >= lineItemQuestions.Count)
								{
									i--;
								}
							}
						}
				}

            return form;
         }

         /// <summary>
         /// Public entry: makes one attempt and allows one retry with a shortened name.
         /// </summary>
         public Form Insert(Form form)
         {
            return this.Insert(form, true);
         }
         
         /// <summary>
         /// Inserts the form row with the caller as creator and the current UTC time. Failures are
         /// logged and stored on form.Exception, and the form is returned either way.
         /// </summary>
         private Form Insert(Form form, bool firstTry)
         {
            DataService ds = new DataService(_token);
            form._token = _token;

            string sql = "INSERT INTO Form (FORM_GUID, FORM_ID, FORM_NAME, CATEGORY_GUID, FORM_DESCRIPTION, CREATED_DATE, CREATED_BY) " +
               "VALUES(@FORM_GUID,@FORM_ID, @FORM_NAME, @CATEGORY_GUID, @FORM_DESCRIPTION, @CREATED_DATE, @CREATED_BY)";

            // On the retry, a name longer than 100 characters is cut to 97 characters plus "...",
            // exactly 100.
            if (!firstTry && form.Name.Length > 100)
            {
               form.Name = form.Name.Substring(0, 100 - 3) + "...";
            }

            ds.Provider.AddParameter("@FORM_GUID", DbType.Guid, form.SID);
            ds.Provider.AddParameter("@FORM_ID", DbType.String, form.ID);
            ds.Provider.AddParameter("@FORM_NAME", DbType.String, form.Name);
            ds.Provider.AddParameter("@CATEGORY_GUID", DbType.Guid, form.CategorySID);
            ds.Provider.AddParameter("@FORM_DESCRIPTION", DbType.String, form.FormDescription);
            ds.Provider.AddParameter("@CREATED_DATE", DbType.DateTime, DateTime.UtcNow);
            ds.Provider.AddParameter("@CREATED_BY", DbType.Guid, _token.UserID);

            int result = 0;

            try
            {
               result = ds.Provider.ExecuteNonQuery(sql);
            }
            catch (Exception e)
            {
               base.LogError(e, sql);

               // A failed first attempt is retried only when the name exceeds 100 characters. Any
               // other failure is recorded on the form without a retry.
               if (firstTry && form.Name.Length > 100)
               {
                  return Insert(form, false);
               }

               form.Exception = e;
            }

            // History is written only when a row was inserted. The cache dependency below is
            // updated in either case.
            if (result > 0)
            {
					BaseService.LogHistory(_token, form, ObjectHistoryAction.Insert);
            }

            // UPDATE CACHE
				if (this.IsCacheEnabled(CacheSettingKey.FormList))
				{
					base.UpdateDependency(CacheSettingKey.FormList, "Insert");
				}

            return form;
         }

         /// <summary>
         /// Soft-deletes the form, its questions and its choices only when no task attribute
         /// references the form or any of its questions. Otherwise it returns -1 and changes
         /// nothing.
         /// </summary>
         public int Delete(Form form)
         {

            DataService ds = new DataService(_token);
            // Keeps the parameters after each statement, so the three UPDATE statements below
            // share the same GUID, date and user, then clears them at the end.
            ds.Provider.DisposeParameters = false;


            TaskAttributeService taskAttribute = new TaskAttributeService(_token);

            // Collects task attributes under "Form ID" whose value equals this form's SID.
            TaskAttributeList list = taskAttribute.ListValueMatches("1664c0d6-43e2-4ed5-b8e4-8466aae3838a", "Form ID", form.SID);

            Question.QuestionService questions = new Question.QuestionService(_token);
            var qs = questions.List(form.SID);

				foreach (Question question in qs)
				{
                // Adds task attributes whose value matches any of the form's question SIDs.
                list.AddRange(taskAttribute.ListValueMatches("Paramters", question.SID));
				}

				if (list.Count == 0)
				{
					string sql = "UPDATE Form set DELETED_DATE=@DELETED_DATE, DELETED_BY=@DELETED_BY where FORM_GUID = @FORM_GUID";

					ds.Provider.AddParameter("@FORM_GUID", DbType.Guid, form.SID);
					ds.Provider.AddParameter("@DELETED_DATE", DbType.DateTime, DateTime.UtcNow);
					ds.Provider.AddParameter("@DELETED_BY", DbType.Guid, _token.UserID);

					int result = 0;

					try
					{
						result = ds.Provider.ExecuteNonQuery(sql);
						
						// Questions and choices are marked deleted with the same date and user as
						// the form row.
						sql = "UPDATE question set DELETED_DATE=@DELETED_DATE, DELETED_BY=@DELETED_BY where FORM_GUID = @FORM_GUID";
						ds.Provider.ExecuteNonQuery(sql);

						sql = "UPDATE question_choice set DELETED_DATE=@DELETED_DATE, DELETED_BY=@DELETED_BY where FORM_GUID = @FORM_GUID";
						ds.Provider.ExecuteNonQuery(sql);

						ds.Provider.Parameters.Clear();
					}
					catch (Exception e)
					{
						LogError(e, sql);
					}

					// History, removal of the recent-activity record, the cache update and search
					// cache reset all happen only when the form row itself was updated.
					if (result > 0)
					{
						BaseService.LogHistory(_token, form, ObjectHistoryAction.Delete);

						// Delete recent
						new ObjectHistoryService(_token).DeleteRecentUserActivityRecord(form.SID);

						if (this.IsCacheEnabled(CacheSettingKey.FormList))
						{
							base.UpdateDependency(CacheSettingKey.FormList, "Delete");
						}

						// Update Search Index Also
						SetCachedObject(CacheSettingKey.Search, null, 0, "vw_search_form");
					}

					// Returns the number of form rows marked deleted, or 0 if the update failed.
					return result;
				}
				else
				{
					return -1;
				}
         }

         /// <summary>
         /// Builds an UPDATE on Form from an arbitrary settings object keyed by SID and runs it
         /// with no try block. It then reloads the form by the generated key through Select and
         /// logs history.
         /// </summary>
         public Form UpdateFormDetail(object detailSettings)
         {
            QueryGenerator qg = new QueryGenerator(_token, true);
            qg.InlineBMaskUpdates = true;
            qg.CreateUpdateStatement("Form", "SID", null, detailSettings);
            qg.Provider.ExecuteNonQuery(qg.Statement);

            // UPDATE CACHE
            if (this.IsCacheEnabled(CacheSettingKey.FormList))
            {
               base.UpdateDependency(CacheSettingKey.FormList, "Update");
            }

            Form f = Select(qg.LastKey);
            BaseService.LogHistory(_token, f, ObjectHistoryAction.Update);

            return f;
         }

         /// <summary>
         /// Writes name, category, description, options and modifier fields. Errors are logged and
         /// stored on form.Exception, and the same form instance is returned.
         /// </summary>
         public Form Update(Form form)
         {
            DataService ds = new DataService(_token);

            string sql = "UPDATE Form set" +
               "  FORM_NAME=@FORM_NAME," +
               "CATEGORY_GUID=@CATEGORY_GUID," +
               "FORM_DESCRIPTION=@FORM_DESCRIPTION," +
               "OPTIONS = @OPTIONS," +
               "MODIFIED_DATE=@MODIFIED_DATE," +
               "MODIFIED_BY=@MODIFIED_BY" +
               " where FORM_GUID = @FORM_GUID";


            ds.Provider.AddParameter("@FORM_GUID", DbType.Guid, form.SID);
            ds.Provider.AddParameter("@FORM_NAME", DbType.String, form.Name);
            ds.Provider.AddParameter("@CATEGORY_GUID", DbType.Guid, form.CategorySID);
            ds.Provider.AddParameter("@FORM_DESCRIPTION", DbType.String, form.FormDescription);
            ds.Provider.AddParameter("@OPTIONS", DbType.Int32, form._options);

            ds.Provider.AddParameter("@MODIFIED_DATE", DbType.DateTime, DateTime.UtcNow);
            ds.Provider.AddParameter("@MODIFIED_BY", DbType.Guid, _token.UserID);

            int result = 0;
            try
            {
               result = ds.Provider.ExecuteNonQuery(sql);
            }
            catch (Exception e)
            {
               base.LogError(e, sql);

               form.Exception = e;
            }

            if (result > 0)
            {
               BaseService.LogHistory(_token, form, ObjectHistoryAction.Update);
            }



            // UPDATE CACHE
            if (this.IsCacheEnabled(CacheSettingKey.FormList))
            {
               base.UpdateDependency(CacheSettingKey.FormList, "Update");
            }

            return form;
         }

         /// <summary>
         /// Returns the highest page number among non-deleted questions. An empty result counts as
         /// one page, and a failure is logged and returns 0.
         /// </summary>
         public int GetPageCount(string form_id)
         {
            DataService ds = new DataService(_token);

            string sql = "select max(page) from question where form_guid = @form_guid and deleted_date is null";
            ds.Provider.AddParameter("@form_guid", DbType.Guid, form_id);

            int i = 0;

            try
            {
               string p = ds.Provider.GetSingleItem(sql);
               i = p == "" ? 1 : int.Parse(p);
            }
            catch (Exception e)
            {
               base.LogError(e,sql);
            }

            return i;
         }

         /// <summary>
         /// Maps one row from List's query. Null modified and deleted dates become default DateTime
         /// values, and a null OPTIONS becomes 0.
         /// </summary>
         private Form GetFormFromDataRow(DataRow r)
         {
            Form f = new Form();
            f.SID = ParseGuid(r["Form_GUID"]);
            f.ID = int.Parse(r["form_id"].ToString());
            f.CategorySID = ParseGuid(r["CATEGORY_GUID"]);
            f.Category = r["CATEGORY_NAME"].ToString();
            f.Name = r["form_name"].ToString();
            f.FormDescription = r["Form_Description"].ToString();
            f._createddate = (DateTime)r["Created_Date"];
				f._createdby = this.ParseGuid(r["Created_By"]);
            f._modifieddate = r["Modified_Date"] == DBNull.Value ? new DateTime() : (DateTime)r["Modified_Date"];
				f._modifiedby = this.ParseGuid(r["Modified_By"]);
            f._deleteddate = r["Deleted_Date"] == DBNull.Value ? new DateTime() : (DateTime)r["Deleted_Date"];
				f._deletedby = this.ParseGuid(r["Deleted_By"]); 


            // OPTIONS - added for version 3.5
            f._options = r["OPTIONS"] != DBNull.Value ? int.Parse(r["OPTIONS"].ToString()) : 0;

            // TOKEN
            f._token = _token;

            // CREATED BY AND MODIFIED BY

            if (r.Table.Columns.Contains("CREATED_BY_NAME"))
               f.CreatedByName = r["CREATED_BY_NAME"].ToString();

            // Name columns are read only when present, so rows from queries without the CONTACT
            // subselects still map.
            if (r.Table.Columns.Contains("MODIFIED_BY_NAME"))
               f.ModifiedByName = r["MODIFIED_BY_NAME"].ToString();

            return f;
         }

         /// <summary>
         /// Copies a form and all its pages into the database. The new form row is inserted first
         /// to get its SID, then each source page is read and its questions and children are
         /// inserted under the copy.
         /// </summary>
         public Form MakeCopy(Form form)
         {
            // Create form
            Form copy = (Form)form.GetCopyForInsert();
            // Prefixes "Copy of " to the source name. A long result may be shortened by Insert's
            // retry.
            copy.Name = "Copy of " + form.Name;
            string copyFormSid = this.Insert(copy).SID;

            try
            {
               copy = this.GetForm(copyFormSid); // Get the form that has been copied

               // Load each page
					FormPage.FormPageService fp;
					Question.QuestionService qs = new Question.QuestionService(_token);
					QuestionChoice.QuestionChoiceService qcs = new QuestionChoice.QuestionChoiceService(_token);
					QuestionAttributeService qas = new QuestionAttributeService(_token);
					QuestionLineItemColumn.QuestionLineItemColumnService qlics = new QuestionLineItemColumn.QuestionLineItemColumnService(_token);

               // Page numbers run from 1 to PageCount inclusive, and each source page is read
               // through GetFormPage on the source form.
               for (int pageIndex = 1; pageIndex < form.PageCount + 1; pageIndex++)
               {
						FormPage page = form.GetFormPage(pageIndex);

						fp = new FormPage.FormPageService(_token, copyFormSid, pageIndex);

						if (page.Layout != string.Empty)
						{
							fp.SaveLayout(page.Layout);
						}

                  System.Collections.Generic.List<Question> copyQuestions = page.Questions;
                  System.Collections.Generic.List<Question> lineItemQuestions = new System.Collections.Generic.List<Question>();
                  System.Collections.Generic.List<QuestionAttribute> attributes = new System.Collections.Generic.List<QuestionAttribute>();

						foreach (Question question in copyQuestions)
						{
							Question copyQuestion = (Question)question.GetCopyForInsert();
							copyQuestion.FormSID = copy.SID;
							// The inserted copy supplies the new SID that the choices, attributes
							// and columns below point to.
							copyQuestion = (Question)qs.Insert(copyQuestion, false);

							// Unlike InsertDetail, choices are copied whether or not the question
							// has a DbSourceQuery.
							var copyChoices = question.GetChoices();

							foreach (QuestionChoice choice in copyChoices)
							{
								QuestionChoice copyChoice = (QuestionChoice)choice.GetCopyForInsert();
								copyChoice.FormSID = copy.SID;
								copyChoice.QuestionSID = copyQuestion.SID;
                           qcs.Insert(copyChoice).ToString();
							}

							var questionAttributes = question.GetConfigAttributes();

							foreach (QuestionAttribute attribute in questionAttributes)
							{
								QuestionAttribute copyQuestionAttribute = (QuestionAttribute)attribute.GetCopyForInsert();
								copyQuestionAttribute.QuestionSID = copyQuestion.SID;

								if (attribute.Key == "QuestionToSum")
								{
									attributes.Add(copyQuestionAttribute);
								}
								
                        qas.Insert(copyQuestionAttribute);
							}

							if (question.QuestionType == QuestionType.LineItem)
							{
								var copyColumns = question.GetColumns();

								foreach (QuestionLineItemColumn column in copyColumns)
								{
									QuestionLineItemColumn copyColumn = (QuestionLineItemColumn)column.GetCopyForInsert();
									copyColumn.FormSID = copy.SID;
									copyColumn.QuestionSID = copyQuestion.SID;
									qlics.Insert(copyColumn);
								}

								lineItemQuestions.Add(copyQuestion);
							}
						}

                  // Each QuestionToSum attribute still holds a source question SID. The source
                  // question is found by that SID, then the copied line-item question with the
                  // same ID, and the attribute is updated to the copy's SID. An attribute whose
                  // target is missing fails here and triggers the cleanup below.
                  foreach (QuestionAttribute qa in attributes)
                  {
                     Question liq = copyQuestions.Where(q => q.SID == qa.Value).FirstOrDefault();
                     Question cq  = lineItemQuestions.Where(q => q.ID == liq.ID).FirstOrDefault();
                     qa.Value = cq.SID;
                     qas.Update(qa, qa.SID);
                  }
					}

            }
            catch (Exception e)
            {
               // Something failed, so delete the newly created form
               this.Delete(copy);

               // The partly built copy has been passed to Delete, and the error is rethrown with
               // its message and inner exception kept.
               throw new Exception("Unable to copy form. " + e.Message, e);
            }

            return copy;
         }


         /// <summary>
         /// Builds a copy entirely in memory for import and writes nothing to the database. Old and
         /// new question SIDs are appended to the two lists in the same order, so the same index in
         /// each gives the source SID and its copy's SID.
         /// </summary>
         public Form MakeCopyForImport(Form form, string categorySID, string processName, ref System.Collections.ArrayList origQuestionSids, ref System.Collections.ArrayList newQuestionSids)
         {
            // Create form

            Form copy = (Form)form.GetCopyForInsert();
            // The copy is moved to the given category and named after the process.
            copy.CategorySID = categorySID;
            copy.Name = form.Name + " for " + processName;
            string copyFormSid = copy.SID;
            copy.Pages = new System.Collections.Generic.List<FormPage>();

            // Load each page
				foreach (FormPage page in form.Pages)
				{
					// The source form's page objects are reused and changed in place. After this
					// call, they point at the copy's SID, name and description.
					page.FormID = copyFormSid;
					page.FormName = copy.Name;
					page.FormDescription = copy.FormDescription;

				    System.Collections.Generic.List<Question> questions = new System.Collections.Generic.List<Question>();

					foreach (Question question in page.Questions)
					{
						origQuestionSids.Add(question.SID);

						Question copyQuestion = (Question)question.GetCopyForInsert();

						newQuestionSids.Add(copyQuestion.SID);

						copyQuestion.FormSID = copy.SID;

						QuestionChoiceList choices = new QuestionChoiceList();

						// Choices and attributes are read from the copied question, while
						// line-item columns below are read from the source question. Every child
						// gets the copy's form and question SIDs.
						foreach (QuestionChoice choice in copyQuestion.GetChoices())
						{
							QuestionChoice copyChoice = (QuestionChoice)choice.GetCopyForInsert();
							copyChoice.FormSID = copy.SID;
							copyChoice.QuestionSID = copyQuestion.SID;
							choices.Add(copyChoice);
						}

						copyQuestion.Choices = choices;

						QuestionAttributeList attributes = new QuestionAttributeList();

						foreach (QuestionAttribute attribute in copyQuestion.GetConfigAttributes())
						{
							QuestionAttribute copyQuestionAttribute = (QuestionAttribute)attribute.GetCopyForInsert();
							copyQuestionAttribute.QuestionSID = copyQuestion.SID;

							attributes.Add(copyQuestionAttribute);
						}

						copyQuestion.ConfigAttributes = attributes;

						if (question.QuestionType == QuestionType.LineItem)
						{
							QuestionLineItemColumnList columns = new QuestionLineItemColumnList();

							foreach (QuestionLineItemColumn column in question.GetColumns())
							{
								QuestionLineItemColumn copyColumn = (QuestionLineItemColumn)column.GetCopyForInsert();
								copyColumn.FormSID = copy.SID;
								copyColumn.QuestionSID = copyQuestion.SID;
								columns.Add(copyColumn);
							}

							copyQuestion.Columns = columns;
						}

                  questions.Add(copyQuestion);
					}

					// The page's question list is replaced by the copies before the page is added
					// to the copy's pages.
					page.Questions = questions;
					copy.Pages.Add(page);
				}

            return copy;
         }
      }
   }
}
