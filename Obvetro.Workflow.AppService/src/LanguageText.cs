/*
 * Handles phrase translations and the service that reads and writes them. The parameterless List
 * loads every live row of the phrase view once and caches it under UserLabels. The phrase lookups,
 * the label dictionary, FilteredList and the duplicate check all filter that cached list in
 * memory. Insert, Update and Delete write straight to the language_phrase table and then call
 * UpdateDependency so the cache is refreshed. The paged List bypasses the cache and queries
 * through QueryGenerator. The default-language SID from LanguageService decides the fallback
 * language for missing phrases and for callers whose token has no language.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;




namespace Obvetro.Workflow.AppService
{
	/// <summary>
	/// A phrase translation keyed by its default text and language.
	/// </summary>
	public class LanguageText : BaseObject
	{
		/// <summary>
		/// Holds the string that ParseGuid returns; every filter in the service compares it to the
		/// token language or the default SID by plain string equality, so both sides must be in the
		/// same form.
		/// </summary>
		private string _languageguid = string.Empty;
		private string _languagename = string.Empty;
		private string _defaulttext = string.Empty;
		private string _translatedtext = string.Empty;

		public LanguageText()
		{
		}

		public string DefaultText
		{
			get { return _defaulttext; }
			set { _defaulttext = value; }
		}
		public string TranslatedText
		{
			get { return _translatedtext; }
			set { _translatedtext = value; }
		}
		public string LanguageGuid
		{
			get { return _languageguid; }
			set { _languageguid = value; }
		}
		public string LanguageName
		{
			get { return _languagename; }
			set { _languagename = value; }
		}

		#region LanguagePhrase Service

	  /// <summary>
	  /// Reads and writes phrase rows, and keeps the cached UserLabels list in step after each
	  /// change.
	  /// </summary>
	  public class LanguageTextService : BaseService
			{
				
				//Consrtuctor
				public LanguageTextService(Token t) : base(t) {}

                public LanguageText GetLanguagePhrase(string defaultText)
                {
                   // If the token language is empty or null, the language filter is dropped, and
                   // the first cached phrase with this text in any language is returned.
                   return GetLanguagePhrase(defaultText, _token.Language);
                
                }
                /// <summary>
                /// Adds the text under the default language only if no phrase with that text exists
                /// there yet; this guards against duplicates.
                /// </summary>
                public void SaveDefaultPhrase(string defaultText)
                {
                    // The default SID comes from the AppDomain cache kept by LanguageService, so
                    // it is read from the database at most once per domain.
                    Language.LanguageService ls = new Language.LanguageService(_token);
                    string defaultLangSid = ls.GetDefaultLanguageSID();
                    // The duplicate check reads the cached list, so it only sees rows that were
                    // loaded when the cache was last filled.
                    if (

                        List().Where(d => d.DefaultText == defaultText && d.LanguageGuid == defaultLangSid).FirstOrDefault() == null)

                    {
                        // The translated text starts out equal to the default text, so under the
                        // default language each phrase maps to itself.
                        Insert

                                (new LanguageText()
                                {
                                    LanguageGuid = defaultLangSid,
                                    _token = _token,
                                    DefaultText = defaultText,
                                    TranslatedText = defaultText
                                });
                    }
                }

                /// <summary>
                /// Empty or null arguments drop that filter; with both empty the first cached
                /// phrase is returned.
                /// </summary>
                public LanguageText GetLanguagePhrase(string defaultText, string LanguageGuid)
                {
                    Language.LanguageService ls = new Language.LanguageService(_token);
                    string defaultLangSid = ls.GetDefaultLanguageSID();
                    LanguageText lf;

                    // Find returns the first match in the cached order (default_language, then
                    // language name, then default text) and hands back the cached object itself,
                    // so changes made to it show in later lookups until the cache is reloaded. For
                    // example, ("Save", null) returns the first "Save" row in any language.
                    lf = List().Find(

                                search =>
                                {   // assume match
                                    bool match = true;
                                    if (defaultText != string.Empty && defaultText != null)
                                        match = (search.DefaultText == defaultText);

                                    if (LanguageGuid != string.Empty && LanguageGuid != null)
                                        match = match && (search.LanguageGuid == LanguageGuid);

                                    // return the bool result
                                    return match;
                                }
                            );


                    // A missing phrase falls back to the default text under the default language,
                    // even when another language was asked for.
                    if (lf == null)
                    {
                        // The fallback object is built fresh on each miss; it only enters the
                        // cache after Insert succeeds and the dependency refresh reloads the list.
                        lf = new LanguageText();
                        lf.DefaultText = defaultText;
                        lf.LanguageGuid = defaultLangSid;
                        lf.TranslatedText = defaultText;

                        // The fallback is stored only for users on the default language, so other
                        // languages never get untranslated copies.
                        if (_token.Language == defaultLangSid)

                            Insert(lf);
                    }
                    return lf;
                }

                /// <summary>
                /// Paged query from the database with no cache. page is zero-based: page 2 with
                /// count 20 skips 40 rows.
                /// </summary>
                public List<LanguageText> List(int page, int count, string sort, List<Filter> filterList)
                {
                 
                    List<LanguageText> list = new List<LanguageText>();
                    // Filters go to the generated select, and paging is applied through the
                    // provider's MaxResult and FirstResult, not in memory.
                    QueryGenerator queryGenerator = new QueryGenerator(_token, true);

                    queryGenerator.CreateSelectStatement("LanguageText", "*", filterList, false, true);
                    // The sort string is split on spaces: "DefaultText desc" gives column
                    // DefaultText and direction desc, "DefaultText" alone gives Asc, and any words
                    // after the second are ignored.
                    if (string.IsNullOrEmpty(sort))
                        queryGenerator.AppendSort("LanguageText", "DefaultText", "Desc", false);
                    else
                        queryGenerator.AppendSort("LanguageText", sort.Split(' ')[0], sort.Split(' ').Length > 1 ? sort.Split(' ')[1] : "Asc", false);
                    queryGenerator.Provider.MaxResult = count;
                    // With page 3 and count 10, FirstResult is 30 and at most 10 rows come back; a
                    // count of 0 gives a first result of 0.
                    queryGenerator.Provider.FirstResult = page * count;

                    foreach (DataRow r in queryGenerator.Provider.DataTable(queryGenerator.Statement).Rows)
                    {
                        LanguageText languagephrase = GetLanguagePhraseFromDataRow(r);
                        list.Add(languagephrase);
                    }
                    return list;
                }

                public LanguageTextList List()
                {
                    return List(false);
                }
				/// <summary>
				/// forceRefresh is not read; the cache is used whenever it holds a list.
				/// </summary>
				public LanguageTextList List(bool forceRefresh)
				{
                    LanguageTextList languageList;

                    // The full phrase list is cached under UserLabels; writes in this service
                    // refresh it through UpdateDependency.
                    if (GetCachedObject(CacheSettingKey.UserLabels) == null)
                    {
                        languageList = new LanguageTextList();
                        string sql = "";
                        DataService d = new DataService(_token);
                        DataTable dt = new DataTable();

                        sql = @"SELECT LANGUAGE_PHRASE_GUID, DEFAULT_TEXT, LANGUAGE_GUID, LANGUAGE_NAME, 
                        TRANSLATED_TEXT, CREATED_DATE, CREATED_BY, MODIFIED_DATE, MODIFIED_BY,
                        DELETED_DATE, DELETED_BY
                        FROM VW_Language_Phrase WHERE deleted_date is null
                        order by default_language,language_NAME,DEFAULT_TEXT";

                        // Unlike the write methods, a load failure is logged and rethrown, so
                        // callers get the exception rather than an empty list.
                        try
                        {
                            foreach (DataRow r in d.Provider.DataTable(sql).Rows)
                            {
                                languageList.Add(GetLanguagePhraseFromDataRow(r));
                            }
                            // The cache is filled only after all rows load, so a failed query is
                            // retried on the next call.
                            SetCachedObject(CacheSettingKey.UserLabels, languageList);
                        }
                        catch (Exception e)
                        {
                            LogError(e , sql);
                            throw;
                        }
                    }
                    else
                        languageList = (LanguageTextList)GetCachedObject(CacheSettingKey.UserLabels);

					return languageList;
				}

                /// <summary>
                /// Returns default text mapped to translation for the caller's language, or for the
                /// default language when the caller has none.
                /// </summary>
                public Dictionary<string, string> UserList()
                {
                    string languagesid=_token.Language;
                    // The fallback is taken only when the token language is null or empty; an
                    // unknown but non-empty SID matches no rows and yields an empty dictionary.
                    if (string.IsNullOrEmpty(_token.Language))
                    {
                        Language.LanguageService ls = new Language.LanguageService(_token);
                        languagesid = ls.GetDefaultLanguageSID();
                    }
                    Dictionary<string, string> userLabelList = new Dictionary<string, string>();
                    // ToList copies the filtered rows, so the loop never enumerates the cached
                    // list directly.
                    foreach (LanguageText lp in List().Where(p => p.LanguageGuid == languagesid).ToList())
                    {
                        // Indexer assignment so a repeated default text keeps the last row instead
                        // of throwing.
                        userLabelList[lp.DefaultText] = lp.TranslatedText;
                    }
                    
                    return userLabelList;
                }

                //Lists for combo box and all small list
                public List<LanguageText> FilteredList(string defaultText, string LanguageSID, string sort)
				{

                    // FindAll builds a new list, so the sort below reorders only this result and
                    // never the cached list.
                    List<LanguageText> list = List().FindAll(
                                  search =>
                                  {   // assume match
                                      bool match = true;
                                      if (defaultText != string.Empty && defaultText != null)
                                          match = (search.DefaultText == defaultText);

                                      if (LanguageSID != string.Empty && LanguageSID != null)
                                          match = match && (search.LanguageGuid == LanguageSID);

                                      // return the bool result
                                      return match;
                                  }
                              );

                    // An empty sort leaves the result in cached order; any other value is handed
                    // to DynamicComparer unchanged.
                    if (sort != string.Empty)
                    {
                        var comp = new DynamicComparer<LanguageText>(sort);
                        list.Sort(comp.Compare);
                    }
                    return list;
				}

				//Insert, Update and Delete
				public object Insert(LanguageText languageText)
				{
					DataService d = new DataService(_token);
					string sql = string.Empty;

					// Only the table's own columns are written; the language name shown in the
					// view is not part of this insert.
					sql = @"INSERT INTO language_Phrase 
                (LANGUAGE_PHRASE_GUID, DEFAULT_TEXT, LANGUAGE_GUID, TRANSLATED_TEXT, CREATED_DATE, CREATED_BY)
                 VALUES
                (@LANGUAGE_PHRASE_GUID,@DEFAULT_TEXT, @LANGUAGE_GUID, @TRANSLATED_TEXT, @CREATED_DATE, @CREATED_BY)";

					d.Provider.AddParameter("@LANGUAGE_PHRASE_GUID", DbType.Guid, languageText.SID);
                    d.Provider.AddParameter("@DEFAULT_TEXT", DbType.String, languageText.DefaultText);
                    d.Provider.AddParameter("@LANGUAGE_GUID", DbType.Guid, languageText.LanguageGuid);
					d.Provider.AddParameter("@TRANSLATED_TEXT", DbType.String, languageText.TranslatedText);
					d.Provider.AddParameter("@CREATED_DATE", DbType.DateTime, System.DateTime.UtcNow);
					d.Provider.AddParameter("@CREATED_BY", DbType.Guid, _token.UserID);
					try
					{
						d.Provider.ExecuteNonQuery(sql);
						// The cache is refreshed only after a successful write.
						if (IsCacheEnabled(CacheSettingKey.UserLabels))
						{
							UpdateDependency(CacheSettingKey.UserLabels, "Update");
						}
					}
					catch (Exception e)
					{
						LogError(e,sql);
					}

					// Exceptions are logged and not rethrown, so the SID is returned whether or
					// not the row was written.
					return languageText._sid;
				}

				public int Update(LanguageText languageText)
				{

					DataService d = new DataService(_token);
					// Only the translated text and the modification stamp change; the default text
					// and the language stay as stored, so a phrase cannot be moved to another
					// language here.
					string sql = @"UPDATE language_phrase set 
                        LANGUAGE_PHRASE_GUID = @LANGUAGE_PHRASE_GUID, 
                        TRANSLATED_TEXT = @TRANSLATED_TEXT, 
                        MODIFIED_DATE = @MODIFIED_DATE,
                        MODIFIED_BY = @MODIFIED_BY where language_phrase_GUID = @LANGUAGE_PHRASE_GUID";

					d.Provider.AddParameter("@LANGUAGE_PHRASE_GUID", DbType.Guid, languageText.SID);
					d.Provider.AddParameter("@TRANSLATED_TEXT", DbType.String, languageText.TranslatedText);
					d.Provider.AddParameter("@MODIFIED_DATE", DbType.DateTime, DateTime.UtcNow);
					d.Provider.AddParameter("@MODIFIED_BY", DbType.Guid, _token.UserID);

					// Stays 0 when the statement throws, since the exception is logged and
					// swallowed, so 0 covers both no matching row and a failed statement.
					int ret = 0;
					try
					{
						ret = d.Provider.ExecuteNonQuery(sql);
						if (IsCacheEnabled(CacheSettingKey.UserLabels))
						{
							UpdateDependency(CacheSettingKey.UserLabels, "Update");
						}
					}
					catch (Exception e)
					{
						LogError(e,sql);
					}

					return ret;
				}

				/// <summary>
				/// Hard delete, unlike languages, which are soft-deleted.
				/// </summary>
				public int Delete(LanguageText languageText)
				{

					DataService d = new DataService(_token);
					string sql = @"delete from language_phrase  
                   where language_phrase_GUID = @LANGUAGE_PHRASE_GUID";

					d.Provider.AddParameter("@LANGUAGE_PHRASE_GUID", DbType.Guid, languageText.SID);
					int ret = 0;
					try
					{
						ret = d.Provider.ExecuteNonQuery(sql);
						// The refresh runs after any statement that does not throw, even one that
						// matched no row.
						if (IsCacheEnabled(CacheSettingKey.UserLabels))
						{
							UpdateDependency(CacheSettingKey.UserLabels, "Update");
						}
					}
					catch (Exception e)
					{
						LogError(e,sql);
					}

					return ret;
				}

                LanguageText GetLanguagePhraseFromDataRow(DataRow r)
                {
                    // Null DELETED_DATE and MODIFIED_DATE become default(DateTime), while
                    // CREATED_DATE is parsed without a null check, so each row must carry a
                    // creation date for this to succeed.
                    LanguageText languageText = new LanguageText
                    {
                        _sid = ParseGuid(r["Language_PHRASE_GUID"]),
                        _languageguid = ParseGuid(r["Language_GUID"]),
                        _defaulttext = r["default_text"].ToString(),
                        _translatedtext = r["TRANSLATED_TEXT"].ToString(),
                        _createdby = ParseGuid(r["CREATED_BY"]),
                        _deletedby = ParseGuid(r["DELETED_BY"]),
                        _modifiedby = ParseGuid(r["MODIFIED_BY"]),
                        _createddate = DateTime.Parse(r["CREATED_DATE"].ToString()),
                        _deleteddate = (r["DELETED_DATE"] == DBNull.Value ? new DateTime() : DateTime.Parse(r["DELETED_DATE"].ToString())),
                        _modifieddate = (r["MODIFIED_DATE"] == DBNull.Value ? new DateTime() : DateTime.Parse(r["MODIFIED_DATE"].ToString()))
                    };
					// Each loaded phrase gets this service's token, in the same way that
					// LanguageService sets it on the languages it loads.
					languageText._token = _token;
					
					return languageText;
				}
			}
		#endregion 


	}
}
