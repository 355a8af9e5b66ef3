/*
 * Carries a signed-in user's identity and locale settings, and moves them as a pipe-delimited
 * string of twelve fields stored either in the forms-authentication cookie or in an encrypted
 * text. The nested SecurityService builds tokens: Authenticate looks a user up in VW_CONTACTS
 * under a system token for the requested data instance, while SystemToken and GuestToken build
 * fixed identities and insert their contact row when it is missing. GetDataInstance resolves a
 * token's DataID to the cached DataInstance holding per-instance settings such as IgnoreUIDCase
 * and the license. The concurrent-login methods keep a row per ConcurrentID in concurrent_logins,
 * refresh it on activity and purge it after ten minutes without a refresh.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Data;

namespace Obvetro.Workflow.AppService
{
	public class Token
	{
		/// <summary>
		/// The fields from _userid through _logindate form the serialised token; _oauthToken and
		/// _viewPreference live only in memory and are lost across a cookie or encrypted round
		/// trip.
		/// </summary>
		private string _userid;
		private string _username;
		private string _first;
		private string _last;
		private string _siteid;
		private string _language;
		private string _timezone;
		private string _locale;
		private string _dataid;
		private string _culture;
		private string _concurrentid;
		private DateTime _logindate;
		private string _oauthToken;
		public DateTime _activityDate;
		private string _viewPreference;

		/// <summary>
		/// Outside a web request the fields stay null; inside one, every field a caller does not
		/// overwrite afterwards keeps the value read from the current auth cookie.
		/// </summary>
		public Token()
		{
			if (HttpContext.Current != null) //Filling data from cookie will only work if this constructor is used within the appication
			{
				FillFromCookie();
			}
		}

		/// <summary>
		/// Leaves user name, first and last name, site id and concurrent id null; it can be called
		/// only from within this assembly.
		/// </summary>
		internal Token(string userid, string dataid, string culture, string language, string timezone, string locale, string oauthToken, DateTime logindate)
		{
			_userid = userid;
			_dataid = dataid;
			_language = language;
			_timezone = timezone;
			_locale = locale;
			_culture = culture;
			_oauthToken = oauthToken;
			_logindate = logindate;
		}

		/// <summary>
		/// Splits the forms ticket's UserData on '|' using the same index order as RebuildCookie
		/// and TokenDecrypt, so any field value that contains '|' shifts every later field. Nothing
		/// is read when the cookie is absent or carries the one name excluded below.
		/// </summary>
		private void FillFromCookie()
		{
			string cookie_name = FormsAuthentication.FormsCookieName;
			HttpCookie authCookie = HttpContext.Current.Request.Cookies[cookie_name];
			if (authCookie != null && authCookie.Name != "ObvetroAdminConsole")
			{
				string tok = FormsAuthentication.Decrypt(authCookie.Value).UserData;
				string[] flds = tok.Split('|');

				_userid = flds[0];
				_username = flds[1];
				_first = flds[2];
				_last = flds[3];
				_siteid = flds[4];
				_language = flds[5];
				_dataid = flds[6];
				_timezone = flds[7];
				_locale = flds[8];
				_culture = flds[9];
				_concurrentid = flds[10];
				// Field 11 holds DateTime.Ticks; rebuilding from ticks restores the same instant
				// but with DateTimeKind.Unspecified.
				_logindate = new DateTime(long.Parse(flds[11]));
			}

		}

		public string UserID
		{
			get { return _userid; }
		}

		public string ConcurrentID
		{
			get { return _concurrentid; }
			set { _concurrentid = value; }
		}

		public DateTime LoginDate
		{
			get { return _logindate; }
		}

		public string UserName
		{
			get { return _username; }
			set { }
		}

		public string NameFirst
		{
			get
			{
				return _first;
			}
		}

		public string NameLast
		{
			get
			{
				return _last;
			}
		}

		public string SiteID
		{
			get { return _siteid; }
		}

		public string Language
		{
			get
			{
				return _language;
			}
			set
			{
				_language = value;
				// Setting Language re-issues the cookie at once, so this setter needs
				// HttpContext.Current; the Culture, TimeZone and Locale setters only change the
				// field and leave the cookie as it was.
				RebuildCookie();
			}
		}

		public string DataID
		{
			get
			{
				return _dataid;
			}
		}

		public string Culture
		{
			get
			{
				return _culture;
			}
			set
			{
				_culture = value;
			}
		}

		public string ViewPreference
		{
			get { return _viewPreference; }
			set { _viewPreference = value; }
		}

		public string TimeZone
		{
			get { return _timezone; }
			set { _timezone = value; }
		}

		public string Locale
		{
			get { return _locale; }
			set { _locale = value; }
		}

		public string OAuthToken
		{
			get { return _oauthToken; }
		}

		/// <summary>
		/// Serialises the twelve fields in the order FillFromCookie reads them and wraps them in a
		/// new non-persistent ticket. The response entry under the same cookie name is first given
		/// an expiry a year in the past, then the new cookie is added.
		/// </summary>
		private void RebuildCookie()
		{
			string cookie_name = FormsAuthentication.FormsCookieName;

			string tok = _userid + "|" +
							_username + "|" +
							_first + "|" +
							_last + "|" +
							_siteid + "|" +
							_language + "|" +
							_dataid + "|" +
							_timezone + "|" +
							_locale + "|" +
							_culture + "|" +
							_concurrentid + "|" +
							_logindate.Ticks.ToString();
			//Expire after 1 hour
			FormsAuthenticationTicket ticket = new FormsAuthenticationTicket(1, cookie_name, DateTime.UtcNow, DateTime.UtcNow.AddHours(1), false, tok);
			HttpCookie authCookie = new HttpCookie(cookie_name, FormsAuthentication.Encrypt(ticket));

			//remove old
			HttpContext.Current.Response.Cookies[cookie_name].Expires = DateTime.UtcNow.AddYears(-1);

			//set new
			HttpContext.Current.Response.Cookies.Add(authCookie);

		}

		/// <summary>
		/// Uses the SortedList cached in the AppDomain slot; when that slot is empty, every call
		/// loads all instances from the database without storing the result here. The id is
		/// lower-cased before lookup, so entries must be keyed in lower case to be found: "Main"
		/// looks up "main". An unknown id gets null from the SortedList indexer, and a null DataID
		/// gets a fresh DataInstance.
		/// </summary>
		public DataInstance GetDataInstance()
		{
			object instance_table = AppDomain.CurrentDomain.GetData("DATA_INTANCES_HASH_TABLE");
			SortedList htInstances = null;
			if (instance_table == null)
			{
				SystemSettings.SystemSettingsService ci = new SystemSettings.SystemSettingsService();
				htInstances = ci.LoadAllDataInstancesFromDB();
			}
			else
				htInstances = (SortedList)instance_table;

			if (DataID != null)
			{
				return (DataInstance)htInstances[DataID.ToLower()];
			}
			else
				return new DataInstance();

		}

		/// <summary>
		/// Static factories SystemToken, GuestToken and CentralToken need no service instance; the
		/// other members report failures through LogError.
		/// </summary>
		public class SecurityService : BaseService
		{
			public Token AuthenticateAsGuest(string location)
			{
				// Uses the database path with an empty password, so Authenticate skips its
				// password branch and takes the guest branch.
				return Authenticate("GUEST", string.Empty, location, AuthenticationType.Database, true);
			}

			public Token Authenticate(string uname, string password, string location, AuthenticationType authType)
			{
				return Authenticate(uname, password, location, authType, false);
			}

			/// <summary>
			/// Returns null instead of throwing on every failure: the data instance cannot be
			/// reached, guest login is refused, the lookup returns zero or several rows, the
			/// password does not match, the instance has no license, or the query throws.
			/// </summary>
			private Token Authenticate(string uname, string password, string location, AuthenticationType authType, bool bLoginAsGuest)
			{

				Token ret_val = null;
				DataInstance inst;
				string sql = string.Empty;
				DataService dataservice;

				try
				{
					// The lookup runs as the system identity of the requested instance, because
					// the caller has no token of its own yet.
					Token systemToken = SecurityService.SystemToken(location.ToLower());
					dataservice = new DataService(systemToken);
					//System settings will be cached by the datainstance infomation when the application is started
					inst = systemToken.GetDataInstance();
				}
				catch
				{
					return null;
				}

				// With IgnoreUIDCase both the column and the input are upper-cased, so a typed
				// "abc" matches a stored "AbC".
				string uidfld = inst.IgnoreUIDCase ? "UPPER(USER_NAME)" : "USER_NAME";
				bool bVerifyPassword = false;

				if (inst.IgnoreUIDCase)
				{
					uname = uname.ToUpper();
				}

				dataservice.Provider.AddParameter("@username", DbType.String, uname);
				// Windows and Active Directory types select the contact by user name alone; no
				// password column is read or compared on this path.
				if (authType == AuthenticationType.Windows ||
				   authType == AuthenticationType.ActiveDirectory ||
				   authType == AuthenticationType.WindowsOrAD)
				{
					sql = "SELECT CONTACT_GUID, FIRST_NAME, LAST_NAME, USER_NAME, LANGUAGE_GUID, TIMEZONE, LOCALE, TRANSLATION_CODE " +
						  " FROM VW_CONTACTS " +
						  " WHERE " + uidfld + " = @username AND DELETED_DATE IS NULL";
				}
				else if (uname != string.Empty && password != string.Empty)
				{
					// Database login needs both a non-empty user name and password; PASSWORD is
					// added to the select list so the stored value can be checked once the row is
					// read.
					sql = "SELECT CONTACT_GUID, FIRST_NAME, LAST_NAME, USER_NAME, LANGUAGE_GUID, TIMEZONE, LOCALE, TRANSLATION_CODE, PASSWORD" +
						  " FROM VW_CONTACTS " +
						  " WHERE " + uidfld + " = @username AND DELETED_DATE IS NULL";

					bVerifyPassword = true;
				}
				else if (bLoginAsGuest)
				{
					// Guest login is refused only when AllowGuest is not "yes" and no registration
					// process is set; either setting on its own enables it.
					if (inst.AllowGuest != "yes" && string.IsNullOrEmpty(inst.UserRegistrationProcess))
					{
						return null;
					}
					else
					{
						// The guest row is fetched by the fixed contact id that GuestToken also
						// uses, not by user name.
						sql = "SELECT CONTACT_GUID, FIRST_NAME, LAST_NAME, USER_NAME, LANGUAGE_GUID, TIMEZONE, LOCALE, TRANSLATION_CODE " +
							" FROM VW_CONTACTS " +
							" WHERE CONTACT_GUID = @contactguid AND DELETED_DATE IS NULL";
						dataservice.Provider.AddParameter("@contactguid", DbType.Guid, "64EC8FC9-B426-4376-A1A4-3AD16F0F9906");
					}
				}
				else
				{
					return null;
				}

				try
				{
					DataTable dtUsers = dataservice.Provider.DataTable(sql);
					// Exactly one matching row is required; several matches are treated like no
					// match.
					if (dtUsers.Rows.Count == 1)
					{
						DataRow dr = dtUsers.Rows[0];
						// new Token() may pre-fill fields from a cookie, which is why each
						// serialised field, including site id, is assigned here.
						ret_val = new Token();
						ret_val._siteid = null;
						ret_val._userid = ParseGuid(dr["CONTACT_GUID"]);
						ret_val._username = dr["USER_NAME"].ToString();
						ret_val._first = dr["FIRST_NAME"].ToString();
						ret_val._last = dr["LAST_NAME"].ToString();
						ret_val._language = ParseGuid(dr["LANGUAGE_GUID"]);
						ret_val._dataid = location.ToLower();
						ret_val._timezone = dr["TIMEZONE"].ToString();
						ret_val._locale = dr["LOCALE"].ToString();
						// Each login gets a fresh ConcurrentID, which becomes the key of its
						// concurrent_logins row.
						ret_val._concurrentid = Guid.NewGuid().ToString();
						ret_val._logindate = DateTime.UtcNow;

						if (System.Threading.Thread.CurrentThread.CurrentCulture.Name == null)
                        {
							string uiCulture = System.Globalization.CultureInfo.InstalledUICulture.Name;
                        }
            
						// Culture comes from the server thread's current culture, not from the
						// contact row.
						ret_val._culture = System.Threading.Thread.CurrentThread.CurrentCulture.Name;

						// The password check runs after the token is built, so a mismatch simply
						// discards it.
						if (bVerifyPassword)
						{
							if (!Token.SecurityService.VerifyPassword(password, dr["PASSWORD"].ToString()))
							{
								ret_val = null;
							}
						}

						// GetDataInstance resolves through the new token's DataID, which is the
						// lower-cased location.
						if ((ret_val != null) && (ret_val.GetDataInstance().License == null))
						{
							ret_val = null;
						}
					}
					else
					{
						ret_val = null;
					}

				}
				catch (Exception ex)
				{
					LogError(ex, sql);
					return null;
				}

				return ret_val;
			}

			/// <summary>
			/// Unlike Authenticate, this throws on failure: errors resolving the instance, a lookup
			/// that does not return exactly one contact, and update errors all propagate, the
			/// latter two after logging. On success it stores the HashPassword result and the UTC
			/// reset time that IsPasswordExpired compares against.
			/// </summary>
			public bool ResetPassword(string uname, string password, string location)
			{
				//you should perform password reset operations as system since they are often executed as guest
				Token t = Token.SecurityService.SystemToken(location.ToLower());

				string sql = string.Empty;
				DataInstance inst;
				DataService dataservice;
				try
				{
					dataservice = new DataService(t);
					//System settings will be cached by the datainstance infomation when the application is started
					inst = t.GetDataInstance();
				}
				catch (Exception e)
				{
					throw e;
				}

				string uidfld = inst.IgnoreUIDCase ? "UPPER(USER_NAME)" : "USER_NAME";
				if (inst.IgnoreUIDCase)
				{
					uname = uname.ToUpper();
				}

				// The join on contact_auth means a contact without an auth row is never matched
				// and so cannot be reset.
				sql = "select contact.contact_guid " +
					" from contact_auth join contact on contact_auth.contact_guid = contact.contact_guid " +
					" where contact.deleted_date is null " +
					" and " + uidfld + " =@username";
				dataservice.Provider.AddParameter("@username", DbType.String, uname);
				try
				{
					DataTable dtUsers = dataservice.Provider.DataTable(sql);
					if (dtUsers.Rows.Count == 1)
					{ //only reset passwords for existng users

						string update_sql = @"update contact_auth set 
                                        password = @pwd, 
                                        password_reset_date = @reset_date
                                        where contact_guid = @contact_guid";
						string pwd_hash = Token.SecurityService.HashPassword(password);
						dataservice.Provider.AddParameter("@pwd", DbType.String, pwd_hash);
						dataservice.Provider.AddParameter("@reset_date", DbType.DateTime, DateTime.UtcNow);

						dataservice.Provider.AddParameter("@contact_guid", DbType.Guid, ParseGuid(dtUsers.Rows[0]["contact_guid"]));
						dataservice.Provider.ExecuteNonQuery(update_sql);
					}
					else
					{
						Exception ex = new Exception("Multiple rows returned when updating user password. Aborted operation (" + dtUsers.Rows.Count + ", " + uname + ")");
						LogError(ex);
						throw ex;
					}

				}
				catch (Exception ex2)
				{
					LogError(ex2);
					throw ex2;
				}

				return true;
			}

			/// <summary>
			/// Returns false when the instance cannot be resolved or the query fails, including
			/// when no user matches and Rows[0] throws; a null reset date counts as expired.
			/// </summary>
			public bool IsPasswordExpired(string uname, string location)
			{
				//you should perform password reset operations as system since they are often executed as guest
				Token t = Token.SecurityService.SystemToken(location.ToLower());

				string sql = string.Empty;
				DataInstance inst;
				bool isPwdExpired = false;
				DateTime lastPwdReset = DateTime.MinValue;
				DataService dataservice;
				try
				{
					dataservice = new DataService(t);
					//System settings will be cached by the datainstance infomation when the application is started
					inst = t.GetDataInstance();
				}
				catch
				{
					return false;
				}

				if (inst.IgnoreUIDCase)
				{
					uname = uname.ToUpper();
				}

				sql = @"select password_reset_date
                        from contact_auth join contact on contact_auth.contact_guid = contact.contact_guid
                        where contact.deleted_date is null
                        and " + (inst.IgnoreUIDCase ? "UPPER(user_name)" : "user_name") + " = @username ";
				dataservice.Provider.AddParameter("@username", DbType.String, uname);
				try
				{
					DataTable dtPwd = dataservice.Provider.DataTable(sql);                    
					DataRow dr = dtPwd.Rows[0];
					if(dr["password_reset_date"] != System.DBNull.Value)
					{
						lastPwdReset = (DateTime)dr["password_reset_date"];
					}

					if(lastPwdReset == DateTime.MinValue)
					{
						isPwdExpired = true;
					}
					else
					{
						// With PWD_EXPIRATION "90", a reset 91 days ago gives span.Days 91 > 90
						// and is expired, while exactly 90 whole days is not. An empty setting
						// leaves the limit at 0, so any reset a full day old is expired; a
						// non-numeric setting throws in Convert.ToInt32 and the catch returns
						// false.
						TimeSpan span = DateTime.UtcNow.Subtract(lastPwdReset);
						int expiresOn = 0;
						if (!string.IsNullOrEmpty(inst.GetSystemSettingValue("PWD_EXPIRATION")))
						{
							expiresOn = Convert.ToInt32(inst.GetSystemSettingValue("PWD_EXPIRATION"));
						}
						if(span.Days > expiresOn)
						{
							isPwdExpired = true;
						}
					}
				}
				catch (Exception ex2)
				{
					LogError(ex2, sql);
					return false;
				}
				return isPwdExpired;
			}

			//---- Token Storage and Serialization

			public Token TokenDecrypt(string encrypted_data, string key)
			{
				EncryptionService es = new EncryptionService();
				string data = es.Decrypt(encrypted_data, key);
				string[] flds = data.Split('|');
				return new Token()
				{
					_userid = flds[0],
					_username = flds[1],
					_first = flds[2],
					_last = flds[3],
					_siteid = flds[4],
					_language = flds[5],
					_dataid = flds[6],
					_timezone = flds[7],
					_locale = flds[8],
					_culture = flds[9],
					_concurrentid = flds[10],
					_logindate = new DateTime(long.Parse(flds[11]))
				};
			}

			/// <summary>
			/// Writes the same twelve-field layout but leaves the fifth field, site id, empty, so a
			/// round trip through TokenDecrypt yields an empty SiteID.
			/// </summary>
			public string TokenEncrypt(Token t, string key)
			{
				string data = t._userid;
				data += "|" + t._username;
				data += "|" + t._first;
				data += "|" + t._last;
				data += "|";
				data += "|" + t._language;
				data += "|" + t._dataid;
				data += "|" + t.TimeZone;
				data += "|" + t.Locale;
				data += "|" + t.Culture;
				data += "|" + t.ConcurrentID;
				data += "|" + t._logindate.Ticks.ToString();
				EncryptionService es = new EncryptionService();
				return es.Encrypt(data, key);
			}

			//----- Concurrent user logins

			public int UpdateConcurrentUser(Token t)
			{
				int rows_updated = 0;
				DataInstance di = t.GetDataInstance();
				try
				{
					//clean up the table prior to the update
					RemoveExpiredUsers(t);

					DataService db = new DataService(t);
					//Update the current record if there is one
					string sql = "update concurrent_logins set login_date = @login_date where login_history_id = @login_history_id";
					db.Provider.AddParameter("@login_history_id", DbType.Guid, t.ConcurrentID);
					db.Provider.AddParameter("@login_date", DbType.DateTime, DateTime.UtcNow);
					rows_updated = db.Provider.ExecuteNonQuery(sql);

					if (rows_updated == 0)
					{ //insert a new record if not

						sql = "insert into concurrent_logins (login_history_id, login_date) values (@login_history_id, @login_date)";
						db.Provider.AddParameter("@login_history_id", DbType.Guid, t.ConcurrentID);
						db.Provider.AddParameter("@login_date", DbType.DateTime, DateTime.UtcNow);
						db.Provider.ExecuteNonQuery(sql);

						rows_updated = 1;
					}

				}
				catch (Exception ex)
				{
					LogError(ex);
				}
				return rows_updated;
			}

			public void RemoveConcurrentUser(Token t)
			{
				try
				{
					string sql = "delete from concurrent_logins where login_history_id = @login_history_id";
					DataService db = new DataService(t);
					db.Provider.AddParameter("@login_history_id", DbType.Guid, t.ConcurrentID);
					db.Provider.ExecuteNonQuery(sql);
				}
				catch (Exception ex)
				{
					LogError(ex);
				}

			}

			/// <summary>
			/// A row refreshed at 12:00 survives a purge at 12:09 and is deleted by one at 12:11,
			/// so a session must call UpdateConcurrentUser within ten minutes to stay counted.
			/// </summary>
			public void RemoveExpiredUsers(Token t)
			{
				try
				{
					string sql = "delete from concurrent_logins where login_date < @login_date";
					DataService db = new DataService(t);
					db.Provider.AddParameter("@login_date", DbType.DateTime, DateTime.UtcNow.AddMinutes(-10));
					db.Provider.ExecuteNonQuery(sql);
				}
				catch (Exception ex)
				{
					LogError(ex);
				}
			}

			/// <summary>
			/// Counts every row in the table, whatever instance user it belongs to; a failed query
			/// or parse is logged and reported as 9999.
			/// </summary>
			public int GetConcurrentCount(Token t)
			{
				try
				{
					string sql = "select count(*) from concurrent_logins";
					DataService db = new DataService(t);
					return int.Parse(db.Provider.GetSingleItem(sql));
				}
				catch (Exception ex)
				{
					LogError(ex);
					return 9999;
				}
			}

			/// <summary>
			/// SignOut is called only inside a web request, because it acts on the current HTTP
			/// response.
			/// </summary>
			public void LogOut(Token t)
			{
				//remove it from the concurrent user list, if it exists
				try
				{
					RemoveConcurrentUser(t);
				}
				catch (Exception ex) { }

				if (HttpContext.Current != null)
				{
					FormsAuthentication.SignOut();
				}
			}

			/// <summary>
			/// The instance id comes from the central_instance app setting, so that setting decides
			/// which instance this token addresses.
			/// </summary>
			public static Token CentralToken()
			{
				return SecurityService.SystemToken(System.Configuration.ConfigurationManager.AppSettings["central_instance"]);
			}

			/// <summary>
			/// Builds the fixed system identity for a data instance and makes sure its contact row
			/// exists. HasSystemAcount on the cached DataInstance skips both checks once set;
			/// otherwise a count query sets it, and if the row is still missing it is inserted.
			/// After an insert the flag stays false until a later call's count finds the row.
			/// </summary>
			public static Token SystemToken(string DataID)
			{
				Token tok = new Token();
				tok._dataid = DataID;
				tok._first = "Obvetro";
				tok._last = "System";
				tok._username = "Obvetro";
				tok._userid = "D8C469C3-F781-4179-A09C-6D148885FB30";
				tok._culture = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
				tok._locale = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
				if (!tok.GetDataInstance().HasSystemAcount)
				{
					DataService ds1 = new DataService(tok);
					string sql = "select count(*) from contact where contact_guid = @contact_guid";
					ds1.Provider.AddParameter("@contact_guid", System.Data.DbType.Guid, tok._userid);
					// A count other than 1, including a duplicate, leaves the flag unset, so the
					// insert below still runs.
					if (short.Parse(ds1.Provider.GetSingleItem(sql)) == 1)
					{
						tok.GetDataInstance().HasSystemAcount = true;
					}
				}
				if (!tok.GetDataInstance().HasSystemAcount)
				{
					DataService ds2 = new DataService(tok);
					string sql = @"INSERT INTO CONTACT 
                     (CONTACT_GUID, CONTACT_ID, FIRST_NAME, LAST_NAME, NT_ID, EMAIL, CREATED_DATE,CREATED_BY)
                     VALUES (@contact_guid, @contact_id, @first, @last, @networkid, @email, @created_date,@created_by)";
					Contact c = new Contact(tok);
					ds2.Provider.AddParameter("@contact_guid", System.Data.DbType.Guid, tok.UserID);
					ds2.Provider.AddParameter("@contact_id", System.Data.DbType.Int32, c.ID);
					ds2.Provider.AddParameter("@first", System.Data.DbType.String, tok.NameFirst);
					ds2.Provider.AddParameter("@last", System.Data.DbType.String, tok.NameLast);
					ds2.Provider.AddParameter("@networkid", System.Data.DbType.String, tok.UserName);
					ds2.Provider.AddParameter("@email", System.Data.DbType.String, "Obvetro.System@obvetro.example");
					ds2.Provider.AddParameter("@created_date", System.Data.DbType.DateTime, DateTime.UtcNow);
					ds2.Provider.AddParameter("@created_by", System.Data.DbType.Guid, tok._userid);
					ds2.Provider.ExecuteNonQuery(sql);
				}
				return tok;
			}

			/// <summary>
			/// Mirrors SystemToken for the guest identity, using HasGuestAccount as its cache flag
			/// and also fixing the language id; its contact id is the one that Authenticate's guest
			/// branch queries.
			/// </summary>
			public static Token GuestToken(string DataID)
			{
				Token tok = new Token();
				tok._dataid = DataID;
				tok._first = "Guest";
				tok._last = "Account";
				tok._username = "guest";
				tok._userid = "64ec8fc9-b426-4376-a1a4-3ad16f0f9906";
				tok._language = "2A803D80-DE6D-4ADC-A642-4E3D831F5460";
				tok._culture = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
				tok._locale = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
				if (!tok.GetDataInstance().HasGuestAccount)
				{
					DataService ds1 = new DataService(tok);
					string sql = "select count(*) from contact where contact_guid = @contact_guid";
					ds1.Provider.AddParameter("@contact_guid", System.Data.DbType.Guid, tok._userid);
					if (short.Parse(ds1.Provider.GetSingleItem(sql)) == 1)
					{
						tok.GetDataInstance().HasGuestAccount = true;
					}
				}
				if (!tok.GetDataInstance().HasGuestAccount)
				{
					DataService ds2 = new DataService(tok);
					string sql = @"INSERT INTO CONTACT 
                     (CONTACT_GUID, CONTACT_ID, FIRST_NAME, LAST_NAME, NT_ID, EMAIL, CREATED_DATE,CREATED_BY)
                     VALUES (@contact_guid, @contact_id, @first, @last, @networkid, @email, @created_date,@created_by)";
					Contact c = new Contact(tok);
					ds2.Provider.AddParameter("@contact_guid", System.Data.DbType.Guid, tok.UserID);
					ds2.Provider.AddParameter("@contact_id", System.Data.DbType.Int32, c.ID);
					ds2.Provider.AddParameter("@first", System.Data.DbType.String, tok.NameFirst);
					ds2.Provider.AddParameter("@last", System.Data.DbType.String, tok.NameLast);
					ds2.Provider.AddParameter("@networkid", System.Data.DbType.String, tok.UserName);
					ds2.Provider.AddParameter("@email", System.Data.DbType.String, "anonymous@obvetro.example");
					ds2.Provider.AddParameter("@created_date", System.Data.DbType.DateTime, DateTime.UtcNow);
					ds2.Provider.AddParameter("@created_by", System.Data.DbType.Guid, tok._userid);
					ds2.Provider.ExecuteNonQuery(sql);
				}
				return tok;
			}

		}
	}
}
