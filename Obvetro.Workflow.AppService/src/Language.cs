/*
 * Holds one language record, and its nested LanguageService reads, counts and soft-deletes rows of
 * the language table through a DataService built from the service's token. List builds a filtered
 * query, turns each row into a Language with GetLanguageFromDataRow, and can re-sort the result.
 * The single-item lookups take the first element of that list. The default language GUID is
 * queried once and then kept in the current AppDomain's data slots for later calls.
 */
using System;
using System.Collections.Generic;
using System.Data;




namespace Obvetro.Workflow.AppService
{
	public class Language : BaseObject
	{
		private bool _isdefault = false;
		private string _languagename = string.Empty;
		private string _languagedescription = string.Empty;
		/// <summary>
		/// Int32.MinValue marks an ordinal that was never set; rows loaded from the database get 0
		/// instead when the column is null.
		/// </summary>
		private int _ordinal = Int32.MinValue;
		private string _translationcode = string.Empty;

		public Language()
		{
		}

		public string LanguageName
		{
			get { return _languagename; }
			set { _languagename = value; }
		}
		public string LanguageDescription
		{
			get { return _languagedescription; }
			set { _languagedescription = value; }
		}

		public string TranslationCode
		{
			get { return _translationcode; }
			set { _translationcode = value; }
		}
		public int Ordinal
		{
			get { return _ordinal; }
			set { _ordinal = value; }
		}

		/// <summary>
		/// There is no setter, so only GetLanguageFromDataRow fills this, from the DEFAULT_LANGUAGE
		/// column.
		/// </summary>
		public bool IsDefault
		{
			get { return _isdefault; }
		}

		#region Langauge Service

	  public class LanguageService : BaseService
			{
				
				//Consrtuctor
				public LanguageService(Token t) : base(t) {}
                public Language GetLanguageByName(string name)
                {
                    // Takes the first match; if no row matches, indexing [0] on the empty list
                    // throws ArgumentOutOfRangeException.
                    return List(string.Empty, name, string.Empty)[0];
                }
				public Language GetLanguage(string sid)
				{
					return List(sid, string.Empty, string.Empty)[0];
				}


				/// Lists for combo box and all small list
				public LanguageList Select(string sid)
				{
					return List(sid, string.Empty, string.Empty);
				}

				

				public string GetDefaultLanguageSID()
				{
					string defaultLanguageSid;
                    System.AppDomain d = System.AppDomain.CurrentDomain;
                    // The first call runs the query and stores the GUID under
                    // "defaultLanguageSid". Later calls in the same AppDomain return that stored
                    // value, and this method never refreshes it.
                    if (d.GetData("defaultLanguageSid") == null)
					{
					string sql = "";
					DataService d2 = new DataService(_token);
					
					sql = "select LANGUAGE_GUID from language where DELETED_DATE is null and default_language = 1";
					defaultLanguageSid = (string)(ParseGuid(d2.Provider.GetScalar( sql)));
                        d.SetData("defaultLanguageSid", defaultLanguageSid);
					}
					else
					{
						defaultLanguageSid = (string)d.GetData("defaultLanguageSid");
					}
					return defaultLanguageSid;
				}

				public Int64 Count(bool includeDeleted)
				{
					DataService d = new DataService(_token);
					return d.Provider.GetCount("language", includeDeleted);
				}

				public LanguageList List()
				{
					return List(string.Empty, string.Empty, string.Empty);
				}

				/// <summary>
				/// An empty SID or name skips that filter, so List("", "", "") returns every
				/// non-deleted row ordered by ordinal, then name. Each filter's SQL fragment is
				/// added together with its parameter, and the two must stay paired.
				/// </summary>
				public LanguageList List(string SID, string languageName, string sort)
				{
					string sql = "";
					DataService d = new DataService(_token);
					DataTable dt = new DataTable();
					LanguageList languageList = new LanguageList();
		
					sql = @"select LANGUAGE_GUID, DEFAULT_LANGUAGE, LANGUAGE_NAME, LANGUAGE_DESC, ORDINAL, TRANSLATION_CODE, 
                    CREATED_DATE, MODIFIED_DATE, DELETED_DATE, CREATED_BY, MODIFIED_BY, DELETED_BY
                    from language where deleted_date is null";
					
					if (SID != string.Empty)
					{
						sql = sql + " and language_guid = @language_guid";
						d.Provider.AddParameter("@language_guid", DbType.Guid, SID);
					}

					if (languageName != string.Empty)
					{
						sql = sql + " and language_name = @language_name";
						d.Provider.AddParameter("@language_name", DbType.String, languageName);
					}
					sql = sql + @" order by ordinal, language_name";
					// Errors are logged and swallowed, so a failing query returns whatever rows
					// were already added, possibly none.
					try
					{
						foreach(DataRow r in d.Provider.DataTable(sql).Rows)
						{
							languageList.Add(GetLanguageFromDataRow(r));
						}
					}
					catch (Exception e)
					{
						LogError(e,sql);
					}

					// Sort is applied after the SQL ordering and replaces it, using the field
					// expression passed to DynamicComparer.
					if (sort != string.Empty)
					{											 
						var comp = new DynamicComparer<Language>(sort);
						languageList.Sort(comp.Compare);

					}
					return languageList;
				}

				//Insert, Update and Delete
				public object Delete(Language language)
				{

					DataService d = new DataService(_token);
					// Sets the deleted date and user instead of removing the row; List then
					// excludes it through its deleted_date is null filter.
					string sql = "UPDATE language  SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by WHERE language_GUID = @language_guid";

					d.Provider.AddParameter("@language_guid", DbType.Guid, language.SID);
					d.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
					d.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);
					int ret = 0;
					try
					{
						ret = d.Provider.ExecuteNonQuery(sql);
					}
					catch (Exception e)
					{
						LogError(e,sql);
					}
					// History is written only when a row changed; an update that fails or matches
					// nothing returns 0 and records no history.
					if (ret > 0)
						LogHistory(_token, language, ObjectHistoryAction.Delete);

					return ret;

				}

				private Language GetLanguageFromDataRow(DataRow r)
				{
					// Null ordinal becomes 0, null default flag becomes false, and null deleted or
					// modified dates become default(DateTime); CREATED_DATE is parsed without a
					// null check.
					Language language = new Language
					{
						_sid = ParseGuid(r["language_GUID"]),
						_languagename = r["language_name"].ToString(),
						_languagedescription = r["LANGUAGE_DESC"].ToString(),
						_ordinal = (r["ordinal"]==DBNull.Value) ? 0 : int.Parse(r["ordinal"].ToString()),
						_isdefault = (r["DEFAULT_LANGUAGE"]==DBNull.Value) ? false : Convert.ToBoolean(r["DEFAULT_LANGUAGE"]),
						_translationcode= r["TRANSLATION_CODE"].ToString(),
						_createdby = ParseGuid(r["CREATED_BY"]),
						_deletedby = ParseGuid(r["DELETED_BY"]),
						_modifiedby = ParseGuid(r["MODIFIED_BY"]),
						_createddate = DateTime.Parse(r["CREATED_DATE"].ToString()),
						_deleteddate = (r["DELETED_DATE"]==DBNull.Value ? new DateTime() : DateTime.Parse(r["DELETED_DATE"].ToString())),
						_modifieddate = (r["MODIFIED_DATE"]==DBNull.Value ? new DateTime() : DateTime.Parse(r["MODIFIED_DATE"].ToString())),
					};
					// The loaded object gets the service's token, so later calls made with it run
					// under the same token.
					language._token = _token;
					return language;
				}

			}
		#endregion 
	}
}
