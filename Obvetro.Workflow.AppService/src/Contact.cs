/*
 * Models a workflow user (contact) with names, credentials, locale, time zone and delegation
 * settings, and reads groups, roles, delegate name and process names on demand through the stored
 * token. The nested ContactService turns these objects into SQL against the contact tables and
 * views through a per-call DataService provider. It covers lookups, searches with paging, detail
 * searches with mapped filters, counts, future-delegation lookup and replacement, signature
 * storage, insert, update, soft delete, password reset with an email, and copies into instance
 * history. Query rows become a ContactProfile when the row has an ADDRESS1 column, otherwise a
 * plain Contact. Every method binds its parameters on a fresh DataService before executing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using Obvetro.DataService;
using Obvetro.ObjConversionService;
using static Obvetro.Workflow.AppService.Token;
using System.Configuration;
using System.Xml;
using Newtonsoft.Json;

namespace Obvetro.Workflow.AppService
{
    public class Contact: BaseObject
    {
        #region Constructor

        /// <summary>
        /// Sets only the sequence column and no token, so the token-dependent getters (Group, Role,
        /// DelegateName, DelegationProcessesNames) return their empty or stored values.
        /// </summary>
        public Contact() { _seqcolumn = "CONTACT_ID"; } 

        /// <summary>
        /// Keeps the token so the lazily computed properties can reach other services;
        /// GetContactFromRow uses this form when includeObjPerms is true.
        /// </summary>
        public Contact(Token t) 
        {
            _token = t;
            tv = true;
            _seqcolumn = "CONTACT_ID";
        }


        public Contact(Token t, string id)
        {
            // The service instance built here is not kept, and the id argument is not read.
            Contact.ContactService cs = new Contact.ContactService(t);
            _token = t;
        }
        #endregion


        #region Properties
        /// <summary>
        /// Not serialized. GetContactFromRow sets it to true when DELETED_DATE is null, and Update
        /// combines it with MarkAsDeleted to decide whether to soft-delete a profile.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsActive { get; set; }

        #region Name Properties
        string _first = string.Empty;
        
        /// <summary>
        /// DBColumn names the storage column, Report gives a caption and width, and JsonProperty
        /// fixes the serialized name. The same pattern repeats on the other mapped properties.
        /// </summary>
        [EndUserCanUpdate]
        [Report("First Name", 150)]
        [DBColumn("FIRST_NAME")]
        [JsonProperty("first_name")]
        public string NameFirst { get { return _first; } set { _first = value; } }

        string _last = string.Empty;
        
        [EndUserCanUpdate]
        [Report("Last Name", 150)]
        [DBColumn("LAST_NAME")]
        [JsonProperty("last_name")]
        public string NameLast { get { return _last; } set { _last = value; }}
        
        /// <summary>
        /// Unlike first and last name, this starts as null. Name, NameEscaped and the history-name
        /// builders check IsNullOrEmpty before taking its first character.
        /// </summary>
        string _middle;
       
        [Report("Middle Name", 150)]
        [EndUserCanUpdate]
        [DBColumn("MIDDLE_NAME")]
        [JsonProperty("middle_name")]
        public string NameMiddle { get { return _middle; } set { _middle = value; } }

        #endregion

        string _username;
        
        /// <summary>
        /// The setter removes every single quote, so "o'neil" is stored as "oneil".
        /// GetContactFromRow and GetContactFromReader write _username directly and skip this
        /// stripping.
        /// </summary>
        [Report("Username", 150)]
        [DBColumn("USER_NAME")]
        [JsonProperty("user_name")]
        public string UserName {get{return _username;} set{ _username = value.Replace(@"'",string.Empty);}}
        
        string _password;
        
        [EndUserCanUpdate]
        [Newtonsoft.Json.JsonIgnore]
        public string Password
        {
            get
            {
                // A value of 1 to 35 characters is treated as plain text and hashed on every read,
                // with _pwSalt passed by reference. Null, empty or longer values come back as
                // stored. Insert compares this result with PasswordConfirm, and both getters pass
                // the same _pwSalt field.
                if (_password != null && _password.Length > 0 && _password.Length <= 35)
                    return BaseService.HashPassword(_password, ref _pwSalt);
                else
                    return _password;
            }
            set { _password = value; }
        }

        [Newtonsoft.Json.JsonIgnore]
        public string PasswordConfirm
        {
            get
            {
                // Follows the same length rule and the same shared _pwSalt as Password, so
                // Insert's equality check compares two outputs produced the same way.
                if (_password_confirm != null && _password_confirm.Length > 0 && _password_confirm.Length <= 35)
                    return BaseService.HashPassword(_password_confirm, ref _pwSalt);
                else
                    return _password_confirm;
            }
            set { _password_confirm = value; }
        }

        string _password_confirm;

        
        string _networkid;
        
        [EndUserCanUpdate]
        [Report("Network ID", 100)]
        [JsonProperty("nt_id")]
        public string NetworkID { get { return _networkid; } set { _networkid = value; } }
        string _email;
        
        [EndUserCanUpdate]
        [Report("Email", 100)]
        [JsonProperty("email")]
        public string Email { get { return _email; } set { _email = value; } }

        [EndUserCanUpdate]
        [JsonProperty("timezone")]
        public string TimeZone
        {
            get
            {
                // The getter rewrites the field as well as reading it. A null, empty or purely
                // numeric value such as "5" is replaced with the server's TimeZoneInfo.Local.Id,
                // which is then stored and returned on later reads.
                int i = 0;
                if (int.TryParse(_timezone, out i) || string.IsNullOrEmpty(_timezone))
                {
                    _timezone = TimeZoneInfo.Local.Id;
                }


                return _timezone;
            }
            set
            {
                _timezone = value;
            }
        }
        string _timezone;
        
        [EndUserCanUpdate]
        [JsonProperty("locale")]
        public string Locale
        {
            get
            {
                // The first read of an empty value stores the culture name of whichever thread
                // reads it, so later reads keep that culture even after the thread culture
                // changes.
                if (string.IsNullOrEmpty(_locale))
                    _locale = System.Threading.Thread.CurrentThread.CurrentCulture.Name;

                return _locale;
            }
            set
            {
                _locale = value;
            }
        }
        string _locale;

        string _pwSalt;
        
        [WebServiceExpose(WSAttrType.Ignore)]
        [Newtonsoft.Json.JsonIgnore]
        public string Group
        {
            get 
            {
                // Runs a group query on each read and returns member group SIDs joined with a
                // trailing comma, for example "A,B,". Without a token, or with no groups, the
                // result is an empty string.
                string grouplist = string.Empty;

                if (_token != null)
                {
                    Group.GroupService gs = new Group.GroupService(_token);
                    gs.ListGroupsByMember(this.SID).ForEach(g =>
                        {
                            grouplist += g.SID + ",";
                        });
                }
                return grouplist;
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        [Newtonsoft.Json.JsonIgnore]
        public string Role
        {
            get 
            {
                string rolelist = string.Empty;

                if (_token != null)
                {
                    Role.RoleService rs = new Role.RoleService(_token);
                    rs.ListUserPermissions(this.SID).ForEach(p =>
                        {
                            // The check uses substring Contains on the comma list, so a RoleSID
                            // already present anywhere in the text is not added again. The result
                            // also ends with a trailing comma.
                            if (!rolelist.Contains(p.RoleSID))
                                rolelist += p.RoleSID + ",";
                         });
                }
                
               
                return rolelist; 
            }
        }

        [WebServiceExpose(WSAttrType.Ignore)]
        [Newtonsoft.Json.JsonIgnore]
        public bool IsSynched 
        {
            get { return _isSynched; }
            set { _isSynched = value; }
        }
        /// <summary>
        /// Insert and Update use this flag to skip the stored password: Insert writes no PASSWORD
        /// column and Update skips the CONTACT_AUTH change.
        /// </summary>
        bool _isSynched = false;

        /// <summary>
        /// DisplayName
        /// </summary>
        [Report("Name", 200)]
        [DBColumn("NAME")]
        [JsonProperty("name")]
        public string Name
        {
            get
            {
                // Shows the middle name as an initial only. First "Ann", middle "Marie", last
                // "Lee" gives "Ann M Lee"; with no middle name it gives "Ann Lee".
                return _first + " " + (!string.IsNullOrEmpty(_middle) ? _middle.Substring(0, 1) + " " : "") + _last;
            }
            set
            {
                // The setter stores the whole value in _last and rebuilds _historyName from the
                // current fields. ListFutureDelegations relies on this, setting a full name from
                // GetNameFromSid on a fresh Contact whose first name is empty.
                _last = value;
                this._historyName = _first + " " + (!string.IsNullOrEmpty(_middle) ? _middle.Substring(0, 1) + " " : "") + _last;
            }
        }


        
        [WebServiceExpose(WSAttrType.Ignore)]
        [Newtonsoft.Json.JsonIgnore]
        public string NameEscaped
        {
            get
            {
                // Builds the same text as Name from the same fields and middle-initial rule.
                return (_first + " " + (!string.IsNullOrEmpty(_middle) ? _middle.Substring(0, 1) + " " : "") + _last).Replace("'", "'");
            }
            
        }

        #region Delegation Properties

        string _delegateName = string.Empty;
        
        /// <summary>
        /// DelegateName
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string DelegateName
        {
            get 
            {
                // While the delegate SID is not empty and a token exists, each read queries the
                // name again through ContactService. The setter discards assigned values, so only
                // DelegateSid controls the result.
                if (_delegatesid != string.Empty && this.Token != null)
                    _delegateName = new ContactService(this.Token).GetNameFromSid(_delegatesid);
                
                return _delegateName;
            }
            set
            {
            }
        }

        string _delegatesid = string.Empty;
        
        [EndUserCanUpdate]
        [MetaData("B67C581A-C046-4e1a-A033-E93DA40CD441")]
        [Newtonsoft.Json.JsonIgnore]
        public string DelegateSid
        {
            get
            {
                return _delegatesid;
            }
            set { _delegatesid = value; }
        }

        DateTime _delegationstart = DateTime.MinValue;
        
        [EndUserCanUpdate]
        [MetaData("103AA011-CAE7-4e49-AD1D-59D962E9B17F")]
        [Newtonsoft.Json.JsonIgnore]
        public DateTime DelegationStart
        {
            // Reads pass through StampUTC from the base class, while the field keeps the value as
            // set. DelegationStartF and DelegationStartTime format the raw field.
            get { return StampUTC(_delegationstart); }
            set { _delegationstart = value; }
        }

        DateTime _delegationend = DateTime.MinValue;
        
        [EndUserCanUpdate]
        [MetaData("FB0B5AD8-89FE-4628-8092-68ED55DCDEA7")]
        [Newtonsoft.Json.JsonIgnore]
        public DateTime DelegationEnd
        {
            get { return StampUTC(_delegationend); }
            set { _delegationend = value; }
        }

        string _delegationStartTime;
        string _delegationEndTime;

        string _delegationProcesses;
        
        [EndUserCanUpdate]
        [MetaData("2D2AAE24-D5E1-4A82-9969-A85640984E23")]
        [Newtonsoft.Json.JsonIgnore]
        public string DelegationProcesses
        {
            get { return _delegationProcesses; }
            set 
            {
                _delegationProcesses = value;
            }
        }


        string _delegationProcessesNames;

        [Newtonsoft.Json.JsonIgnore]
        public string DelegationProcessesNames
        {
            get
            {
                // The names are looked up once, the first time the field is empty and a token
                // exists, and then cached. Changing DelegationProcesses afterwards does not
                // refresh them unless this property is cleared.
                if (string.IsNullOrEmpty(_delegationProcessesNames) && _token != null)
                    _delegationProcessesNames = new Process.ProcessService(_token).GetProcessNamesFromIDList(_delegationProcesses);
                
                return _delegationProcessesNames;
            }
            set
            {
                _delegationProcessesNames = value;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public string DelegationStartTime
        {
            get
            {
                // Derived once from the raw start as 24-hour "HH:mm" and cached. The default
                // DateTime.MinValue yields "00:00".
                if (string.IsNullOrEmpty(_delegationStartTime))
                    _delegationStartTime = _delegationstart.ToString("HH:mm");
                
                return _delegationStartTime;

            }
            set { _delegationStartTime = value; }
        }
        [Newtonsoft.Json.JsonIgnore]
        public string DelegationEndTime
        {
            get
            {
                

                    // Same caching as DelegationStartTime, using the raw end value.
                    if (string.IsNullOrEmpty(_delegationEndTime))
                        _delegationEndTime = _delegationend.ToString("HH:mm");

                    return _delegationEndTime;
                
            }
            set { _delegationEndTime = value; }
        }
        #endregion

        /// <summary>
        /// Update soft-deletes a ContactProfile only when this is true and IsActive is false.
        /// </summary>
        bool _markAsDeleted = false;
        [Newtonsoft.Json.JsonIgnore]
        public bool MarkAsDeleted { get { return _markAsDeleted; } set { _markAsDeleted = value; } }

        #endregion


        #region Dates

        [Newtonsoft.Json.JsonIgnore]
        public string DelegationStartF
        {
            // DateTime.MinValue formats here to the same sentinel text that GetFutureDelegations
            // excludes as "no end set".
            get { return _delegationstart.ToString("yyyy-MM-dd"); }
            set
            {
                // Parses month-first en-US text whatever the thread culture is. Null or empty
                // resets to DateTime.MinValue, and unparseable text throws FormatException from
                // DateTime.Parse.
                if (!string.IsNullOrEmpty(value))
                {
                    System.DateTime f = DateTime.Parse(value, new System.Globalization.CultureInfo("en-us").DateTimeFormat);
                    _delegationstart = f;
                }
                else
                {
                    _delegationstart = DateTime.MinValue;
                }
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public string DelegationEndF
        {
            get { return _delegationend.ToString("yyyy-MM-dd"); }
            set
            {
                // Same parsing and reset rules as DelegationStartF, applied to the end value.
                if (!string.IsNullOrEmpty(value))
                {
                System.DateTime f = DateTime.Parse(value, new System.Globalization.CultureInfo("en-us").DateTimeFormat);
                _delegationend = f;
                }
                else
                {
                    _delegationend = DateTime.MinValue;
                }

            }
        }
        #endregion
        #region Service Class

        /// <summary>
        /// Each public query builds SQL text and binds parameters on a new DataService. Row results
        /// are turned into objects by GetContactFromRow.
        /// </summary>
        public class ContactService : BaseService
        {
            #region Constructor
            public ContactService(Token t) : base(t) { }
            #endregion

            #region Select
            public ContactList Select(string sid)
            {
                // Uses the short column list, so the result holds plain Contact objects.
                return this.List(sid, false, ContactSelectType.ById, null);
            }

            public ContactList SelectDetail(string sid)
            {
                // Selects the profile column list, and the ADDRESS1 column in it makes
                // GetContactFromRow return ContactProfile objects.
                return this.List(sid, true, ContactSelectType.ById, null);
            }

            public ContactList SelectDetailFromInstanceHistory(string sid, string instance_sid)
            {
                // A null instance SID falls back to the live contact views. Otherwise the contact
                // is read from the instance history view for that instance.
                if (instance_sid == null)
                    return this.List(sid, true, ContactSelectType.ById, null);
                else
                    return this.List(sid, true, ContactSelectType.ByIdFromInstance, instance_sid);
            }


            public ContactList SearchByName(string filter)
            {
                return this.List(filter, false, ContactSelectType.NameSearch, null);

            }
            public ContactList SearchByName(string filter, string sort)
            {
                return SearchByName(filter, sort, -1, -1);
            }
            public ContactList SearchByName(string filter, string sort, int pageindex, int pagesize)
            {

                // An empty sort defaults to last name and then first name. The sort text holds
                // property names for DynamicComparer, not column names.
                if (sort.Length == 0) sort = "NameLast,NameFirst";
                ContactList result;

                if (filter != null)
                {
                    // Spaces become % wildcards, so "ann lee" becomes "ann%lee". No wildcard is
                    // added at either end, so the LIKE match is anchored unless the caller
                    // includes %. A null filter returns an empty list without querying.
                    result = this.List(filter.Replace(" ", "%"), false, ContactSelectType.NameSearch, null);
                    DynamicComparer<Contact> comparer = new DynamicComparer<Contact>(sort);
                    result.Sort(comparer.Compare);
                    if (pageindex != -1)
                    {
                        // Paging is done in memory after sorting. With 25 rows, page 2 and size
                        // 10, the start is 20: twenty rows are removed and the 5 left stay. Page 3
                        // clamps the start to 25 and leaves nothing.
                        int start_index = Math.Min(Math.Max(pageindex * pagesize, 0), result.Count);
                        result.RemoveRange(0, start_index);
                        if (pagesize >= 0 && result.Count > pagesize)
                            result.RemoveRange(pagesize, result.Count - pagesize);
                    }
                }
                else
                    result = new ContactList();

                return result;
            }
            /// <summary>
            /// Retrieve a list of contacts using passed in bindings
            /// </summary>
            /// <param name="page"></param>
            /// <param name="count"></param>
            /// <param name="sort"></param>
            /// <param name="filterList"></param>
            /// <returns></returns>
            public ContactList ContactDetailSearch(int page, int count, string sort, List<Filter> filterList)
            {
                // Page goes to the provider unchanged as FirstResult and count as MaxResult. Query
                // errors are logged, and whatever rows were already added are returned.
                ContactList contactList = new ContactList();
                DataService _ds = new DataService(_token);
                _ds.Provider.DisposeParameters = false;

                _ds.Provider.MaxResult = count;
                _ds.Provider.FirstResult = page;
                string statement = @"select contact_guid, contact_id, user_name, nt_id, first_name, middle_name, last_name, name, email, phone, location, address1, address2, city, state,
                               zip,title, country, department, language_guid, division, cost_center, reports_to_name, reports_to_id, reports_to_guid, timezone, locale, c_field_1, c_field_2, created_date, modified_date,
                               modified_by, deleted_date , signature_guid
                               from vw_contacts where contact_guid != @system_sid and contact_guid != @guest_sid";


                // These two fixed contact GUIDs are left out of detail searches.
                // ContactFilterCountList binds the same pair so its count agrees with this list.
                _ds.Provider.AddParameter("@system_sid", System.Data.DbType.Guid, "D8C469C3-F781-4179-A09C-6D148885FB30");
                _ds.Provider.AddParameter("@guest_sid", System.Data.DbType.Guid, "64EC8FC9-B426-4376-A1A4-3AD16F0F9906");

                /*There's a need to use the Query Generator, but there's an issue when referencing "self" objects. We wanted to return a list of contacts from a vw_contacts object. Using the query generator would return the contact object inside each contact.
                  Instead of rewriting MapFilters to reference the query generator contact alias of "vw_contacts", we are using the Filter Service to set the query. This only impacts the "ContactDetailSearch" filtering that can be done. 
                 * There should not be a scenario where we need to use the Query Generator for ContactDetailSelect, because we have no need to pass in filters based on anything else but the actual contact.*/


                FilterService.SetQuery(ref statement, ref _ds, MapFilters(filterList));

                // A sort that is empty or not fully upper-case gets the default ordering.
                // "Last_Name" falls into this branch, while "LAST_NAME DESC" goes on to the next
                // check.
                if (string.IsNullOrEmpty(sort) || !sort.Equals(sort.ToUpperInvariant()))
                {
                    statement = statement + " ORDER BY last_name, first_name DESC";

                }
                else if ((sort.IndexOf("_") != -1 || sort.ToUpper().Contains("EMAIL"))
                    && System.Text.RegularExpressions.Regex.IsMatch(sort, @"^[A-Z0-9_ ,]+$"))
                {
                    // Only upper-case text made of letters, digits, underscores, spaces and commas
                    // that also has an underscore or EMAIL reaches the SQL. "CITY" passes the case
                    // test but fails this one, so no ORDER BY is added.
                    statement = statement + " ORDER BY " + sort;

                }

                try
                {   
                    DataTable dt = _ds.Provider.DataTable(statement);
                    foreach (DataRow row in dt.Rows)
                    {
                        // The column list includes address1, so each row can come back as a
                        // ContactProfile.
                        Contact c = this.GetContactFromRow(row);
                        contactList.Add(c);
                    }

                }
                catch (Exception ex)
                {
                    LogError(ex, statement);
                }


                return contactList;
            }

            /// <summary>
            /// Gets the count of contact (detail) based on the filters
            /// </summary>
            /// <param name="filters"></param>
            /// <returns>Count of Records that meet the criteria</returns>
            public int ContactFilterCountList(List<Filter> filters)
            {
                // Uses the same view, the same exclusions and the same mapped filters as
                // ContactDetailSearch, so the count matches its unpaged result. A failed query or
                // parse is logged and returns 0.
                DataService _ds = new DataService(_token);
                int count = 0;

                string statement = @"SELECT count(*)                            
                              from vw_contacts where contact_guid != @system_sid and contact_guid != @guest_sid";

                _ds.Provider.AddParameter("@system_sid", System.Data.DbType.Guid, "D8C469C3-F781-4179-A09C-6D148885FB30");
                _ds.Provider.AddParameter("@guest_sid", System.Data.DbType.Guid, "64EC8FC9-B426-4376-A1A4-3AD16F0F9906");
                FilterService.SetQuery(ref statement, ref _ds, MapFilters(filters));

                try {
                    count = int.Parse(_ds.Provider.GetSingleItem(statement));
                    }
                catch (Exception ex)
                {
                    LogError(ex);
                }

                return count;
            }



            /// <summary>
            /// Retrieve DataTable of Future Delegations
            /// ALSO USED BY THE STUDIO for Delegation Admin
            /// </summary>
            /// <param name="contact_sid">Contact_Guid of old user</param>
            /// <returns>Data Table with Metadata Value Guid they are used, and the owner_sid, the contact record is not modified</returns>
            /// <remarks>THIS IS A DANGELOUS METHOD, SHOULD NOT BE PUBLIC. For Studio Use</remarks>
            DataTable GetFutureDelegations(string contact_sid)
            {
                 // Finds the delegate metadata values that point at this contact, restricted to
                 // owners whose delegation end is set and after the current UTC time. Errors are
                 // logged and then rethrown.
                 DataService _ds = new DataService(_token);
                 string strQuery = @"SELECT METADATA_VALUE_GUID, OWNER_SID FROM METADATA_VALUE MV1  
                              WHERE MV1.VALUE = @oldUserSid
                              AND MV1.METADATA_ELEMENT_GUID = @delegateGuid
                              AND EXISTS 
                                ( SELECT METADATA_ELEMENT_GUID FROM METADATA_VALUE MV2
                                  WHERE MV1.OWNER_SID = MV2.OWNER_SID
                                  AND MV2.METADATA_ELEMENT_GUID = @delgationEndGuid
                                    AND MV2.VALUE <> '0001-01-01' ";

                 // The closing parenthesis added in either branch ends the EXISTS subquery. Only
                 // the text-to-date conversion differs between the two branches.
                 if (_ds.Provider.Name.Equals("Oracle", StringComparison.OrdinalIgnoreCase))
                     strQuery += @"  AND TO_DATE(MV2.VALUE) > @todayparam)";
                 else
                     strQuery += @"  AND CAST(MV2.VALUE AS DATE) > @todayparam)";

                try
                {
                    // VALUE is text: the user's SID is compared as the text it is stored as.
                    _ds.Provider.AddParameter("@oldUserSid", System.Data.DbType.String, contact_sid);
                    // These element GUIDs match the MetaData attributes on DelegateSid and
                    // DelegationEnd.
                    _ds.Provider.AddParameter("@delegateGuid", System.Data.DbType.Guid, "B67C581A-C046-4E1A-A033-E93DA40CD441");
                    _ds.Provider.AddParameter("@delgationEndGuid", System.Data.DbType.Guid, "FB0B5AD8-89FE-4628-8092-68ED55DCDEA7");
                    _ds.Provider.AddParameter("@todayparam", System.Data.DbType.DateTime, DateTime.UtcNow);

                    return _ds.Provider.DataTable(strQuery);

                }
                catch (Exception ex)
                {
                    LogError(ex, strQuery);
                    throw ex;
                }

            }

            /// <summary>
            /// Selects a list of the process owners (who are delegating to another person).
            /// ErrorLog Methodology: pass exceptions up. Handle at Interface level.
            /// </summary>
            /// <param name="contact_sid"></param>
            /// <returns></returns>
            public ContactList ListFutureDelegations(string contact_sid)
            {
                // Each owner becomes a minimal Contact holding only its SID and a name, with one
                // extra name query per row. Exceptions from GetFutureDelegations are not caught
                // here.
                ContactList cl = new ContactList();
                DataTable dt = GetFutureDelegations(contact_sid);


                foreach (DataRow row in dt.Rows)
                {
                    Contact c = new Contact();
                    c.SID = ParseGuid(row["OWNER_SID"]);
                    c.Name = this.GetNameFromSid(c.SID);
                    cl.Add(c);
                }

                return cl;
            }
            /// <summary>
            /// Used to update all future delegations when a user is deleted, making the new user the delegate
            /// </summary>
            /// <param name="sOldUserSid">Contact_Guid of Old User</param>
            /// <param name="sNewUserSid">Contact_Guid of New User</param>
            /// <returns>boolean true if success</returns>
            public Boolean ReplaceDelegate(string sOldUserSid, string sNewUserSid)
            {
                // Rewrites every future delegation found for the old user so its value becomes the
                // new user's SID, one MetaDataService.Update per row. It returns true whenever no
                // exception escapes, even when nothing matched.
                MetaDataService _mds = new MetaDataService(_token);

                DataTable dt = GetFutureDelegations(sOldUserSid);


                foreach (DataRow row in dt.Rows)
                {
                    MetaDataValue mtdtaval = new MetaDataValue();
                    mtdtaval.SID = ParseGuid(row["METADATA_VALUE_GUID"]);
                    mtdtaval.Value = sNewUserSid;
                    mtdtaval.OwnerSid = ParseGuid(row["OWNER_SID"]);
                    _mds.Update(mtdtaval);
                }

                return true;
            }


            /// <summary>
            /// Method Saves a Contact Signature from a temp folder to a permanent storage location under the contact_sid object
            /// </summary>
            /// <param name="contact_sid">Contact Sid of the profile that is being edited</param>
            /// <param name="fileKey"> FileKey of the signature that was saved to the temp location</param>
            /// <returns>String Sid of the Attachment that was made</returns>
            public string SaveContactSignature(string contact_sid, string fileKey) 
            {
                // Both values are checked before they are used in storage paths, so neither can
                // add directory parts or move outside the contact's signature folder.
                if (!IsPlainFileName(contact_sid))
                    throw new Exception("Contact does not exist or you do not have access to this contact.");
                if (!IsPlainFileName(fileKey))
                    throw new Exception("File does not exist or attachment upload failed");

                Obvetro.Workflow.AppService.Attachment.AttachmentService _attach =  new Attachment.AttachmentService(_token);
                ContactList cl = this.Select(contact_sid);
                if (cl != null)
                {
                    Attachment signature = new Attachment();
                     
                    //Save File To Permanent Storage
                     string AttachmentsPath = AttachmentsBasePath;
                     // The permanent location is the attachments base, then data ID, "contacts",
                     // the contact SID and "signature". The file key is appended with the storage
                     // delimiter.
                     string ContactProfilePermanentStorage = StoragePathCombine(AttachmentsPath, _token.DataID, @"contacts", contact_sid, @"signature");
                     string PermanentLocationFileNamePath = ContactProfilePermanentStorage + StorageDelimeter + fileKey;
                     
                     if (FileExists(PermanentLocationFileNamePath))
                     {
                         // An existing permanent copy returns the key at once, with no new
                         // attachment record.
                         return fileKey;
                     }
                     else //Does not exist at location yet, save
                     {
                         // Folders are created only for local storage, since cloud storage has no
                         // directories to prepare.
                         if (!UseCloudFiles)
                         {
                             if (!System.IO.Directory.Exists(ContactProfilePermanentStorage))
                                System.IO.Directory.CreateDirectory(ContactProfilePermanentStorage);
                         }

                         string TempDirectory = TempStoragePath;
                         Dictionary<string, string> Meta = new Dictionary<string, string>();

                         //set file name and path and ensure blob file exists
                         string FileNamePath = System.IO.Path.Combine(TempDirectory, fileKey);

                         if (System.IO.File.Exists(System.IO.Path.Combine(TempDirectory, fileKey)))
                         {
                             // fileKey and filePath exist in TempStorage
                             // read meta data
                             using (System.IO.StreamReader sr = new System.IO.StreamReader(FileNamePath + "_meta"))
                             {
                                 string line = sr.ReadLine();
                                 while (line != null)
                                 {
                                     // Each meta line is split on '|' into key and value, and a
                                     // repeated key keeps its last value. A line without '|'
                                     // throws IndexOutOfRangeException.
                                     Meta[line.Split('|')[0]] = line.Split('|')[1];
                                     line = sr.ReadLine();
                                 }
                                 sr.Close();
                                 sr.Dispose();
                             }

                             // copy files from temp location the specified permanent location
                             SaveFileToStorage(FileNamePath, ContactProfilePermanentStorage + StorageDelimeter + fileKey);
                             // The meta file is copied beside the signature so the permanent copy
                             // keeps its formatted_filename and other entries.
                             SaveFileToStorage(FileNamePath + "_meta", ContactProfilePermanentStorage + StorageDelimeter + fileKey + "_meta");

                             signature.AttachmentType = AttachmentType.File;
                             // The meta data must contain formatted_filename, otherwise the
                             // dictionary lookup throws KeyNotFoundException. The attachment SID
                             // is the file key itself, which the early-return path also returns.
                             signature.Name = Meta["formatted_filename"];
                             signature.SID = fileKey;
                             signature.OwnerType = "Contact";
                             signature.OwnerSID = contact_sid;

                             //Insert attachment Record for signature
                             _attach.Insert(signature);
                             return signature.SID;
                         }
                         else
                         {
                             throw new Exception("File does not exist or attachment upload failed");
                         }
                     }
                }
                else
                {
                    throw new Exception("Contact does not exist or you do not have access to this contact.");

                }
            }

            /// <summary>
            /// True if the value is a single file or folder name without any directory parts
            /// </summary>
            private static bool IsPlainFileName(string name)
            {
                // Rejects null or empty, "." and "..", names with invalid file-name characters,
                // and any value whose Path.GetFileName differs from itself. For example "sub\\x"
                // yields "x" and fails.
                return !string.IsNullOrEmpty(name)
                    && name != "." && name != ".."
                    && name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) == -1
                    && name == System.IO.Path.GetFileName(name);
            }
            #endregion

            #region Filter Helper Methods

            /// <summary>
            /// Uses the Field Mappings to set the Binding Fields that come from the OData Call to the SQL that is needed, also set Comparisons.
            /// </summary>
            /// <param name="filterList"></param>
            /// <returns></returns>
            static List<Filter> MapFilters(List<Filter> filterList)
            {
               

                //Map Dot Notation to Storage
                filterList.ForEach(f =>
                {
                    // Changes the Filter objects of the passed list in place and returns the same
                    // list. Fields with a ContactDetail mapping get its column and value type, and
                    // bit fields are compared with "bitand". Unmapped fields pass through
                    // unchanged.
                    FieldMapping match = FieldMapper.GetMatch("ContactDetail", f.Field);

                    if (match != null) // Mapping Exists
                    {
                        // Change the property in the filter obj so the SQL works properly
                        f.Field = match.ColumnName;
                        f.Data.Type = match.ValType;
                        if (f.Data.Type == "bit")
                            f.Data.Comparison = "bitand";
                    }
                });
              return filterList;
            }
            #endregion

            #region Count
            public long Count()
            {
                // Passes includeDeleted as false, so the public count never asks for deleted
                // contacts.
                return Count(false);
            }
            private long Count(bool includeDeleted)
            {
                DataService _ds = new DataService(_token);
                return _ds.Provider.GetCount("vw_contacts", includeDeleted);
            }
            #endregion

            public DataItemsContainer QuickNameSearch(int page, int count, string sort, List<Filter> filterList, int recTotal) {
                // The QueryGenerator with object aliases selects the listed Contact properties
                // under the given filters.
                QueryGenerator qryGen = new QueryGenerator(_token, true);
                qryGen.UseObjectAliases = true;
                qryGen.CreateSelectStatement("Contact", filterList, new string[] { "SID", "Name", "ID", "Email", "Title", "UserName" });
                if (string.IsNullOrEmpty(sort)) {
                    qryGen.AppendSort("Contact", "LastName", "Desc", false);
                } else {
                    // A sort must be a field and a direction separated by one space, such as "Name
                    // Asc". A single word makes the [1] index throw.
                    qryGen.AppendSort("Contact", sort.Split(' ')[0], sort.Split(' ')[1], false);
                }

                if (count > 0) {
                    qryGen.Provider.DisposeParameters = false;

                    qryGen.Provider.MaxResult = count;
                    // Unlike ContactDetailSearch, page is a page number here: page 2 with count 25
                    // starts at row 50.
                    qryGen.Provider.FirstResult = page * count;
                }

                DataTable dt = qryGen.ExecuteQuery(QueryReturnType.DataTable, qryGen.Statement) as DataTable;
                int resCount = -1;
                // The total is counted only when paging is on and the caller passes 0. The paging
                // limits are cleared first so the count covers every match; otherwise the caller's
                // recTotal is returned as is.
                if (count > 0 && recTotal == 0) { // Count total possible records that meet criteria
                    qryGen.Provider.MaxResult = -1;
                    qryGen.Provider.FirstResult = -1;
                    resCount = qryGen.ExecuteCountQueryFromSelect(qryGen.Statement);
                } else {
                    resCount = recTotal;
                }
                IEnumerable<object[]> result = new CollectionConverter().ConvertDataTableToFlatArray(dt, qryGen.Provider.Name);
                return new DataItemsContainer() { ColumnHeaders = true, Items = result, TotalItemCnt = resCount };
            }
            #region List
            public ContactList List(string filter, bool includeprofile, ContactSelectType selecttype, string filter2 = null)
            {
                // A page index and size of -1 mean no paging, so every matching row is returned.
                return List(filter, includeprofile, selecttype, filter2, -1, -1);
            }
            public ContactList List(string filter, bool includeprofile, ContactSelectType selecttype, string filter2, int pageindex, int pagesize)
            {
                return List(filter, includeprofile, selecttype, filter2, pageindex, pagesize, false);
            }
            public ContactList List(string filter, bool includeprofile, ContactSelectType selecttype, string filter2, int pageindex, int pagesize, bool includeSystemMetaData)
            {
                string statement = "";
                DataService _ds = new DataService(_token);
                DataTable dt = new DataTable();
                ContactList result = new ContactList();

                // The profile column list includes ADDRESS1, which is how GetContactFromRow knows
                // to build ContactProfile objects.
                if (includeprofile)
                {
                    statement = @"SELECT CONTACT_GUID, CONTACT_ID, USER_NAME, NT_ID, FIRST_NAME, MIDDLE_NAME,LAST_NAME, 
                            MODIFIED_DATE, MODIFIED_BY, EMAIL, PHONE, LOCATION, ADDRESS1,LOCALE,TIMEZONE,
                                ADDRESS2,CITY, STATE, ZIP, COUNTRY, DEPARTMENT, DIVISION, COST_CENTER, C_FIELD_1,  C_FIELD_2,
                            SIGNATURE_GUID, REPORTS_TO_GUID, REPORTS_TO_ID, REPORTS_TO_NAME, LANGUAGE_GUID, TITLE, CREATED_DATE, CREATED_BY, DELETED_DATE, DELETED_BY ";
                }
                else
                {
                    statement = @" SELECT CONTACT_GUID, CONTACT_ID,USER_NAME, EMAIL, NT_ID, FIRST_NAME,MIDDLE_NAME, LAST_NAME, TIMEZONE, LOCALE, SIGNATURE_GUID, MODIFIED_DATE, MODIFIED_BY, CREATED_DATE, CREATED_BY ";
                }

                if (selecttype == ContactSelectType.ById)
                {
                    // A comma-separated list becomes an IN clause through FormatGuidString for
                    // this provider. A single SID, including null, is bound as one GUID parameter.
                    if (filter != null && filter.Contains(","))
                    {

                        statement = statement + @" FROM VW_CONTACTS
                                WHERE CONTACT_GUID IN (" + FormatGuidString(filter, _ds.Provider.Name) + ")";
                    }
                    else
                    {
                        statement += @" FROM VW_CONTACTS
                                WHERE CONTACT_GUID = @contact_guid";
                        _ds.Provider.AddParameter("@contact_guid", DbType.Guid, filter);
                    }
                }
                else if (selecttype == ContactSelectType.ByIntID)
                {
                    // Each comma part is trimmed and parsed as an int before it goes into the SQL,
                    // so "3, 7" becomes "3,7". Non-numeric input throws FormatException before the
                    // try block, so the caller sees it.
                    if (filter.Contains(","))
                    {

                        statement = statement + @" FROM VW_CONTACTS
                                WHERE CONTACT_ID IN (" + string.Join(",", filter.Split(',').Select(s => int.Parse(s.Trim()).ToString())) + ")";
                    }
                    else
                    {
                        statement += @" FROM VW_CONTACTS
                                WHERE CONTACT_ID = @contact_id";
                        _ds.Provider.AddParameter("@contact_id", DbType.Int32, int.Parse(filter));
                    }
                }
                else if (selecttype == ContactSelectType.ByIdFromInstance)
                {
                    // Reads from the instance history view. In both branches the instance GUID
                    // comes from filter2.
                    if (filter.Contains(","))
                    {

                        statement = statement + @" FROM VW_CONTACTS_INSTANCE_HISTORY
                                WHERE CONTACT_GUID IN (" + FormatGuidString(filter, _ds.Provider.Name) + ") AND INSTANCE_GUID = @instance_guid";
                    }
                    else
                    {
                        statement += @" FROM VW_CONTACTS_INSTANCE_HISTORY
                                WHERE CONTACT_GUID = @contact_guid AND INSTANCE_GUID = @instance_guid";
                        _ds.Provider.AddParameter("@contact_guid", DbType.Guid, filter);
                    }
                    _ds.Provider.AddParameter("@instance_guid", DbType.Guid, filter2);

                }
                else if (selecttype == ContactSelectType.NameSearch)
                {
                    // A row matches on NAME or on first name, a space and last name joined with
                    // the provider's concatenation operator. Deleted contacts are left out.
                    statement += @" FROM VW_CONTACTS
                                WHERE ";
                    statement += "(NAME LIKE @filter OR ";
                    statement += "FIRST_NAME" + _ds.Provider.ConcatChr() +  "' '"+ _ds.Provider.ConcatChr() + " LAST_NAME LIKE @filter)";
                    statement += @" AND DELETED_DATE IS NULL";                     
 
                    _ds.Provider.AddParameter("@filter", DbType.String, filter);
                }
                else if (selecttype == ContactSelectType.ByUsername)
                {
                    statement += @" FROM VW_CONTACTS
                                WHERE user_name = @search AND DELETED_DATE IS NULL"; //use = not like as search for existing user must be exact
                    // The search text is upper-cased before the exact comparison, so the match
                    // depends on the stored user names being upper case.
                    _ds.Provider.AddParameter("@search", DbType.String, filter.ToUpper());
                }
                else if (selecttype == ContactSelectType.ByEmail)
                {
                    statement += @" FROM VW_CONTACTS
                                WHERE email = @search AND DELETED_DATE IS NULL"; //use = not like as search for existing user must be exact
                    // Unlike ByUsername, the email is compared exactly as given, with no case
                    // change.
                    _ds.Provider.AddParameter("@search", DbType.String, filter);
                }
                else if (selecttype == ContactSelectType.All)
                {

                    // Any other select type adds no FROM clause, so the query fails, the error is
                    // logged and an empty list is returned.
                    statement += @" FROM VW_CONTACTS
                                WHERE DELETED_DATE IS NULL";
                }

                try
                {
                    dt = _ds.Provider.DataTable(statement);
                    if (pageindex == -1)
                    {
                        // Only a single-row result is built with includeObjPerms true. Paged reads
                        // and multi-row reads use the plain form.
                        if (dt.Rows.Count == 1)
                        {
                            result.Add(GetContactFromRow(dt.Rows[0], true));
                        }
                        else
                        {
                            foreach (DataRow row in dt.Rows)
                            {
                                Contact c = GetContactFromRow(row);
                                result.Add(c);

                            }
                        }

                        if (includeSystemMetaData)
                        {
                            foreach (Contact c in result)
                            {
                                LoadSystemMetaData(c);
                            }
                        }
                    }
                    else
                    {
                        // Return a subset of data 
                        int start_index = pageindex * pagesize;
                        // With 12 rows, page 1 and size 5, rows 5 to 9 are returned, and page 2
                        // gives rows 10 and 11. Page 3 starts at 15, which is past the end, so it
                        // returns nothing.
                        int end_index = (pageindex + 1) * pagesize;

                        if (start_index < dt.Rows.Count)
                        {
                            if (end_index > dt.Rows.Count) end_index = dt.Rows.Count;
                            for (int i = start_index; i < end_index; i++)
                            {
                                Contact c = GetContactFromRow(dt.Rows[i]);

                                if (includeSystemMetaData)
                                {
                                    LoadSystemMetaData(c);
                                }
                                result.Add(c);

                            }
                        }
                    }
                }
                catch(Exception ex){
                    LogError(ex, statement);
                }

                // Name searches also remove the two fixed SIDs that ContactDetailSearch excludes,
                // comparing them case-insensitively. SearchByName therefore never returns them.
                if (selecttype == ContactSelectType.NameSearch)
                {
                    result.RemoveAll(
                        delegate(Contact c)
                        {
                            return c.SID.Equals("D8C469C3-F781-4179-A09C-6D148885FB30", StringComparison.InvariantCultureIgnoreCase)
                                || c.SID.Equals("64ec8fc9-b426-4376-a1a4-3ad16f0f9906", StringComparison.InvariantCultureIgnoreCase);
                        });
                }

                return result;

            }


            #endregion

            #region Misc
            

            /// <summary>
            /// Gets the correct name from contact guid
            /// </summary>
            /// <param name="contact_sid">Contact Guid</param>
            /// <returns>FirstName +" "+ LastName</returns>
            public string GetNameFromSid(string contact_sid)
            {
                // Reads the CONTACT table directly and includes the full middle name, unlike
                // Name's initial, so the result is "Ann Marie Lee". A DBNull middle name turns
                // into "" and is skipped. A missing contact returns an empty string.
                string name = string.Empty;

                string strSQL = @"select first_name, middle_name, last_name from contact where contact_guid = @contact_guid";
                DataService _ds = new DataService(_token);
                _ds.Provider.AddParameter("@contact_guid", System.Data.DbType.Guid, contact_sid);
                DataTable dt = _ds.Provider.DataTable(strSQL);
                if (dt.Rows.Count > 0)
                {
                    name = dt.Rows[0]["first_name"].ToString();
                    string middle = dt.Rows[0]["middle_name"].ToString();
                    if (middle != string.Empty)
                        name += " " + middle;

                    name += " " + dt.Rows[0]["last_name"].ToString();
                }



                return name;
            }
            #endregion

            #region Delete
            public object Delete(Contact c)
            {

                DataService _ds = new DataService(_token);
                int i = 0;
                
                // The system token's own user is never deleted and the call returns 0. Other
                // contacts are soft-deleted by stamping DELETED_DATE and DELETED_BY.
                if (c.SID != Obvetro.Workflow.AppService.Token.SecurityService.SystemToken(_token.DataID).UserID)
                {
                    string statement = @"UPDATE CONTACT  SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by WHERE CONTACT_GUID = @contact_guid";
                    _ds.Provider.AddParameter("@contact_guid", System.Data.DbType.Guid, c.SID);
                    _ds.Provider.AddParameter("@deleted_date", System.Data.DbType.DateTime, DateTime.UtcNow);
                    _ds.Provider.AddParameter("@deleted_by", System.Data.DbType.Guid, _token.UserID);
                    
                    try
                    {
                        // A database error is logged and leaves the count at 0, so no history is
                        // written. The boxed affected-row count is returned.
                        i = _ds.Provider.ExecuteNonQuery(statement);
                    }
                    catch (Exception ex)
                    {
                        LogError(ex, statement);
                    }
                    if (i > 0)
                    {
                        LogHistory(_token, c, ObjectHistoryAction.Delete);
                        // After a delete succeeds, it records history and removes the contact's
                        // recent-activity record.
                        new ObjectHistoryService(this._token).DeleteRecentUserActivityRecord(c.SID);
                    }


                }
                return i;
            }
            #endregion

            #region Save
            public ContactProfile InsertProfile(ContactProfile c)
            {
                return (ContactProfile)Insert((Contact)c);
            }

            public object GetTimeZones()
            {
               // Returns the server's time zones as an array, whose Id values are what the
               // TimeZone property stores.
               var timezones= TimeZoneInfo.GetSystemTimeZones();
               return timezones.ToArray();
            }

            public String ResetPassword(ContactProfile c)
            {
                
                return this.ResetPassword( (Contact) c);
            }

            public String ResetPassword(Contact c)
            {
                String pw = String.Empty;

                // Makes an 8-character password with no required non-alphanumeric characters.
                pw = System.Web.Security.Membership.GeneratePassword(8, 0);

                // Once assigned, the plain text is within the 35-character limit, so c.Password
                // reads back hashed for the update below. The plain text stays in pw for the email
                // and the return value.
                c.Password = pw;
                c.PasswordConfirm = pw;
                 
                string statement = "update contact_auth set password = @password where contact_guid = @contact_guid";
                

                DataService _ds = new DataService(_token);
                _ds.Provider.AddParameter("@password", DbType.String, c.Password);
                _ds.Provider.AddParameter("@contact_guid", DbType.Guid, c.SID);

                // This runs outside the try block, so a database failure reaches the caller.
                // Failures while preparing or sending the email are only logged, and pw is still
                // returned.
                _ds.Provider.ExecuteNonQuery(statement);

                try
                {
                    //send out an email notification to the contact
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    string body = string.Empty;
                    string subject = string.Empty;
                    string basePath = System.AppDomain.CurrentDomain.RelativeSearchPath;
                    
                    // notifications.xml is read from the parent of the private search path when
                    // one is set, for example the folder above bin. Otherwise the application base
                    // directory is used.
                    if  (basePath == null)
    basePath = System.AppDomain.CurrentDomain.BaseDirectory;
else if (basePath.EndsWith("\\"))
    basePath += "..\\";
else
    basePath += "\\..\\";
                    
                    // The SSO template is used when the data instance has an SSO URL. A missing
                    // body or subject node leaves that part empty.
                    doc.Load(System.IO.Path.Combine(basePath, "notifications.xml"));

                    //if using sso, select a different passwrod Reset email temapltes
                    if (this._token.GetDataInstance().SSOUrl != string.Empty)
                    {
                        if (doc.SelectSingleNode("//notification_email[@type = 'Password Reset SSO']/body") != null)
                            body = doc.SelectSingleNode("//notification_email[@type = 'Password Reset SSO']/body").InnerText;

                        if (doc.SelectSingleNode("//notification_email[@type = 'Password Reset SSO']/subject") != null)
                            subject = doc.SelectSingleNode("//notification_email[@type = 'Password Reset SSO']/subject").InnerText;

                    }
                    else
                    {
                        if (doc.SelectSingleNode("//notification_email[@type = 'Password Reset']/body") != null)
                            body = doc.SelectSingleNode("//notification_email[@type = 'Password Reset']/body").InnerText;

                        if (doc.SelectSingleNode("//notification_email[@type = 'Password Reset']/subject") != null)
                            subject = doc.SelectSingleNode("//notification_email[@type = 'Password Reset']/subject").InnerText;
                    }

                    string host = null;
                    DataInstance di = _token.GetDataInstance();
                    // The link host comes from the live request (host plus any non-root
                    // application path) unless IgnoreContext is "yes". Otherwise it comes from the
                    // instance host header, and failing that from the site_path app setting.
                    if (HttpContext.Current != null && !(di.IgnoreContext.Equals("yes", StringComparison.InvariantCultureIgnoreCase))) //Web Context is in taking
                    {
                        HttpRequest req = HttpContext.Current.Request;

                        if (req.ApplicationPath != "/")
                        {
                            host = req.Url.Host + req.ApplicationPath;
                        }
                        else
                        {
                            host = req.Url.Host;
                        }
                    }
                    else if (!string.IsNullOrEmpty(di.HostHeader))
                    {
                        host = _token.GetDataInstance().HostHeader;
                    }
                    else //Neither Web Context or Host Header is in use
                    {
                        host = ConfigurationManager.AppSettings["site_path"];
                    }


                    // Fills the template placeholders, putting the plain new password into the
                    // body. The link uses the data instance's scheme.
                    body = body.Replace("{Contact.Name}", c.Name);
                    body = body.Replace("{Contact.Password}", pw);
                    body = body.Replace("{Contact.UserName}", c.UserName);
                    body = body.Replace("[Link]", di.Scheme + @"://" + host);

                    this.SendEmail(EmailFormat.TEXT, c.Email, subject, body);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }

                return pw;
            }

            public Contact Insert(Contact c)
            {
                return Insert(c, false);
            }
            public Contact Insert(Contact c, bool saveSystemMetadata)
            {
                DataService _ds = new DataService(_token);
                // The duplicate check trims the user name and compares it case-insensitively.
                _ds.Provider.AddParameter("@username", DbType.String, c.UserName.Trim());
                int user_count = -1;
                try
                {
                    // If the count query fails, the error is ignored and user_count stays -1. That
                    // value, like a count above 1, skips both tests below and ends in the capacity
                    // exception.
                    user_count = int.Parse(_ds.Provider.GetSingleItem("select count(*) FROM VW_CONTACTS WHERE LOWER(USER_NAME) = LOWER(@username) "));
                }
                catch{ }
                if (user_count == 1)
                    throw new Exception("User " + c.UserName + " already exists");
                else if (_token.GetDataInstance().CanAddUser() && user_count == 0)
                {
                    int i = 0;

                    string statement1 = "";
                    string statement2 = "";
                    string statement4 = "";
                    string statement5 = "";


                    //Insert Into Contact_Auth
                    _ds.Provider.AddParameter("@username", DbType.String, c.UserName.Trim());

                    // Synched contacts get an auth row without a PASSWORD column.
                    if (c.IsSynched)
                    {
                        statement2 = @"INSERT INTO CONTACT_AUTH (CONTACT_GUID, USER_NAME)VALUES (@contact_guid,@username) ";
                    }
                    else
                    {
                        statement2 = @"INSERT INTO CONTACT_AUTH (CONTACT_GUID, USER_NAME, PASSWORD)VALUES (@contact_guid,@username,@password) ";
                        _ds.Provider.AddParameter("@password", DbType.String, c.Password);
                    }

                    //if both passwords the same try to insert into contact_auth
                    if (c.Password == c.PasswordConfirm)
                    {
                        // The hashed getter results are compared. On a mismatch, nothing has run
                        // yet and an exception is thrown.
                        _ds.Provider.AddParameter("@contact_guid", DbType.Guid, c.SID);
                        i = _ds.Provider.ExecuteNonQuery(statement2);


                    }
                    else
                    {
                        throw new Exception("Passwords do not match");
                    }

                    //Insert into contact
                    statement4 = @"INSERT INTO CONTACT (CONTACT_GUID, CONTACT_ID, FIRST_NAME, LAST_NAME, MIDDLE_NAME, NT_ID, EMAIL";
                    // The CONTACT row is written only after the auth row insert affected a row,
                    // reusing @contact_guid and the other bound parameters.
                    statement5 = @" VALUES (@contact_guid, @contact_id, @first, @last, @middle, @networkid, @email";

                    _ds.Provider.AddParameter("@contact_guid", DbType.Guid, c.SID);
                    _ds.Provider.AddParameter("@contact_id", DbType.String, c.ID);
                    _ds.Provider.AddParameter("@first", DbType.String, c.NameFirst);
                    _ds.Provider.AddParameter("@last", DbType.String, c.NameLast);
                    _ds.Provider.AddParameter("@middle", DbType.String, c.NameMiddle);
                    _ds.Provider.AddParameter("@networkid", DbType.String, c.NetworkID);
                    _ds.Provider.AddParameter("@email", DbType.String, c.Email);

                    // An exact type check, so profile columns are added only for a ContactProfile
                    // itself and not for any subclass.
                    if (c.GetType() == typeof(ContactProfile))
                    {
                        statement4 += ",ADDRESS1, ADDRESS2, CITY, COUNTRY, DEPARTMENT, DIVISION, COST_CENTER, C_FIELD_1, C_FIELD_2, LOCATION, REPORTS_TO_GUID, PHONE, STATE, ZIP, TITLE, LANGUAGE_GUID, TIMEZONE, LOCALE, SIGNATURE_GUID, CREATED_DATE, CREATED_BY";
                        statement5 += ",@address1, @address2, @city, @country, @department, @division, @costcenter,@custom1, @custom2, @location, @manager_id, @phone, @state, @postal, @title, @language, @timezone, @locale, @signature_guid, @created_date,@created_by";

                        ContactProfile prof = (ContactProfile)c;


                        _ds.Provider.AddParameter("@address1", DbType.String, prof.AddressLine1);
                        _ds.Provider.AddParameter("@address2", DbType.String, prof.AddressLine2);
                        _ds.Provider.AddParameter("@city", DbType.String, prof.City);
                        _ds.Provider.AddParameter("@country", DbType.String, prof.Country);
                        _ds.Provider.AddParameter("@department", DbType.String, prof.Department);
                        _ds.Provider.AddParameter("@division", DbType.String, prof.Division);
                        _ds.Provider.AddParameter("@costcenter", DbType.String, prof.CostCenter);

                        _ds.Provider.AddParameter("@custom1", DbType.String, prof.Custom1);
                        _ds.Provider.AddParameter("@custom2", DbType.String, prof.Custom2);
                        _ds.Provider.AddParameter("@location", DbType.String, prof.Location);

                        _ds.Provider.AddParameter("@manager_id", DbType.Guid, prof.ManagerSID);
                        _ds.Provider.AddParameter("@phone", DbType.String, prof.Phone);
                        _ds.Provider.AddParameter("@postal", DbType.String, prof.Postal);

                        _ds.Provider.AddParameter("@state", DbType.String, prof.State);
                        _ds.Provider.AddParameter("@title", DbType.String, prof.Title);
                        _ds.Provider.AddParameter("@language", DbType.Guid, prof.LanguageID);
                        _ds.Provider.AddParameter("@timezone", DbType.String, prof.TimeZone);
                        _ds.Provider.AddParameter("@locale", DbType.String, prof.Locale);
                        _ds.Provider.AddParameter("@signature_guid", DbType.Guid, prof.SignatureFileSid);
                        _ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                        _ds.Provider.AddParameter("@created_by", DbType.Guid, this._token.UserID);
                    }
                    statement4 += ")";
                    statement5 += ")";

                    if (i > 0)
                    {
                        statement1 = statement4 + " " + statement5;

                        try
                        {


                            i = _ds.Provider.ExecuteNonQuery(statement1);

                            if (saveSystemMetadata)
                            {
                                this.SaveSystemMetaData(c);
                            }

                        }
                        catch (Exception ex)
                        {
                          
                            // Errors from the CONTACT insert or the system metadata save are
                            // logged and kept in c.Exception instead of being thrown, so callers
                            // must check that property.
                            LogError(ex, statement1);
                          
                            c.Exception = ex;
                            
                        }
                    }

                    if (i > 0)
                        LogHistory(_token, c, ObjectHistoryAction.Insert);
                }
                else
                {
                    throw new Exception("The maximum user capacity of " + _token.GetDataInstance().UserCount.ToString() + " has been reached.");
                }

                return c;
            }

            public ContactProfile UpdateProfile(ContactProfile c)
            {
                return (ContactProfile)Update((Contact)c, false);
            }
            public Contact Update(Contact c)
            {
                return Update(c, false);
            }

            public Contact UpdateUserName(Contact c, string OldUserName)
            {
                DataService _ds = new DataService(_token);

                try
                {
                    //checking if new username is already in the DB
                    string duplicateCheck = "select count(*) from contact_auth \r\n                                            where user_name = @new_user_name";

                    // Unlike Insert, the check is an exact comparison on CONTACT_AUTH. Any
                    // existing match throws before the update.
                    _ds.Provider.AddParameter("@new_user_name", DbType.String, c.UserName);
                    if (int.Parse(_ds.Provider.GetSingleItem(duplicateCheck)) > 0)
                        throw new Exception("Duplicate User Name. Please select another.");

                    string statement = "Update contact_auth set\r\n                                             user_name = @new_user_name \r\n                                             where contact_guid = @contact_guid ";
                    _ds.Provider.AddParameter("@contact_guid", DbType.Guid, c.SID);
                    _ds.Provider.AddParameter("@new_user_name", DbType.String, c.UserName);
                    _ds.Provider.ExecuteNonQuery(statement);
                    return c;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                
            }

            public Contact Update(Contact c, bool saveSystemMetadata)
            {
                DataService _ds = new DataService(_token);

                string statement2 = "";
                string statement3 = "";

                int i = 0;

                // For non-synched contacts, a non-empty Password goes through its hashing getter
                // into CONTACT_AUTH. Errors here are logged and do not stop the CONTACT update.
                if (!c.IsSynched)
                {
                    if (c.Password != null && c.Password != string.Empty)
                    {
                        statement2 = @"UPDATE CONTACT_AUTH SET PASSWORD = @password
                                    WHERE CONTACT_GUID = @contact_guid";
                        _ds.Provider.AddParameter("@password", DbType.String, c.Password);
                        _ds.Provider.AddParameter("@contact_guid", DbType.Guid, c.SID);

                        try
                        {
                            i = _ds.Provider.ExecuteNonQuery(statement2);
                        }
                        catch (Exception ex)
                        {                            
                            LogError(ex, statement2);
                            
                        }
                    }
                }


                statement3 = @"UPDATE CONTACT
                                SET FIRST_NAME = @first, 
                                LAST_NAME = @last,  
                                MIDDLE_NAME = @middle, 
                                NT_ID = @networkid, 
                                EMAIL = @email";



                _ds.Provider.AddParameter("@contact_guid", DbType.Guid, c.SID);

                _ds.Provider.AddParameter("@first", DbType.String, c.NameFirst);
                _ds.Provider.AddParameter("@last", DbType.String, c.NameLast);
                _ds.Provider.AddParameter("@middle", DbType.String, c.NameMiddle);
                _ds.Provider.AddParameter("@email", DbType.String, c.Email);

                _ds.Provider.AddParameter("@networkid", DbType.String, c.NetworkID);

                // Only an exact ContactProfile updates the profile columns and the modified stamp.
                // A plain Contact updates only names, network ID and email.
                if (c.GetType() == typeof(ContactProfile))
                {
                    statement3 += ",ADDRESS1 = @address1, ADDRESS2 = @address2, CITY = @city, COUNTRY = @country,\r\n                                        DEPARTMENT = @department, DIVISION = @division, COST_CENTER = @costcenter, C_FIELD_1 = @custom1, C_FIELD_2 = @custom2, LOCATION = @location, \r\n                                        REPORTS_TO_GUID = @manager_id, PHONE = @phone, STATE = @state, ZIP = @postal, TITLE = @title, LANGUAGE_GUID = @language, TIMEZONE = @timezone, \r\n                                        LOCALE = @locale, SIGNATURE_GUID = @signature, MODIFIED_DATE = @modifieddate, MODIFIED_BY = @modifiedby";


                    ContactProfile prof = (ContactProfile)c;
                    // A profile marked for deletion and inactive is soft-deleted first, through a
                    // separate call and connection. The profile update below still runs, without
                    // touching the deleted columns.
                    if (c.MarkAsDeleted && !c.IsActive)
                    {
                        this.Delete(prof);
                    }
                    else
                    {
                        // Any other profile save clears DELETED_DATE and DELETED_BY, so saving an
                        // active profile also restores a deleted contact.
                        statement3 += " ,deleted_date = null, deleted_by = null ";
                    }

                    _ds.Provider.AddParameter("@address1", DbType.String, prof.AddressLine1);
                    _ds.Provider.AddParameter("@address2", DbType.String, prof.AddressLine2);
                    _ds.Provider.AddParameter("@city", DbType.String, prof.City);
                    _ds.Provider.AddParameter("@country", DbType.String, prof.Country);
                    _ds.Provider.AddParameter("@department", DbType.String, prof.Department);
                    _ds.Provider.AddParameter("@division", DbType.String, prof.Division);
                    _ds.Provider.AddParameter("@costcenter", DbType.String, prof.CostCenter);

                    _ds.Provider.AddParameter("@custom1", DbType.String, prof.Custom1);
                    _ds.Provider.AddParameter("@custom2", DbType.String, prof.Custom2);

                    _ds.Provider.AddParameter("@location", DbType.String, prof.Location);
                    _ds.Provider.AddParameter("@manager_id", DbType.Guid, prof.ManagerSID);
                    _ds.Provider.AddParameter("@phone", DbType.String, prof.Phone);
                    _ds.Provider.AddParameter("@postal", DbType.String, prof.Postal);

                    _ds.Provider.AddParameter("@state", DbType.String, prof.State);
                    _ds.Provider.AddParameter("@title", DbType.String, prof.Title);
                    _ds.Provider.AddParameter("@language", DbType.Guid, prof.LanguageID);
                    _ds.Provider.AddParameter("@timezone", DbType.String, prof.TimeZone);
                    _ds.Provider.AddParameter("@locale", DbType.String, prof.Locale);
                    _ds.Provider.AddParameter("@signature", DbType.Guid, prof.SignatureFileSid);

                    _ds.Provider.AddParameter("@modifieddate", DbType.DateTime, DateTime.UtcNow);
                    _ds.Provider.AddParameter("@modifiedby", DbType.Guid, this._token.UserID);
                }

                statement3 += " WHERE CONTACT_GUID = @contact_guid";

                try
                {
                    i = _ds.Provider.ExecuteNonQuery(statement3);

                    if (saveSystemMetadata)
                    {
                        this.SaveSystemMetaData(c);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex, statement3);

                    c.Exception = ex;

                }

                // The history name uses first and last name only, with no middle initial, and is
                // logged only when the CONTACT update affected a row.
                if (i > 0)
                {
                    c.HistoryName = c.NameFirst + " " + c.NameLast;
                    LogHistory(_token, c, ObjectHistoryAction.Update);
                }

                return c;
            }
            /// <summary>
            /// Retrieves a contact object from a datarow
            /// </summary>
            /// <param name="r"></param>
            /// <returns></returns>
            internal Contact GetContactFromRow(DataRow r)
            {
                return GetContactFromRow(r, false);
            }
            /// <summary>
            /// Retrieves a contact object from a datarow
            /// </summary>
            /// <param name="r">DataRow</param>
            /// <param name="includeObjPerms">bool, Fields used for Object Permission tests are included, increases time</param>
            /// <returns>A ContactProfile object if the row holds profile columns, otherwise a Contact object</returns>
            internal Contact GetContactFromRow(DataRow r, bool includeObjPerms)
            {
                // Profile columns are detected by an ADDRESS1 column. In that case the contact
                // created above is replaced by a new ContactProfile, and the token is set on every
                // result at the end.
                Contact c = null;
                if (includeObjPerms)
                {
                    c = new Contact(_token);
                }
                else
                {
                    c = new Contact();
                }
                //needed for code in the studio frame home page.aspx.cs
                if (r.Table.Columns.Contains("ADDRESS1"))
                {
                    c = new ContactProfile();
                    ((ContactProfile)c).AddressLine1 = r["ADDRESS1"].ToString();
                    ((ContactProfile)c).AddressLine2 = r["ADDRESS2"].ToString();
                    ((ContactProfile)c).City = r["CITY"].ToString();
                    ((ContactProfile)c).Country = r["COUNTRY"].ToString();
                    ((ContactProfile)c).Department = r["DEPARTMENT"].ToString();
                    ((ContactProfile)c).Division = r["DIVISION"].ToString();
                    ((ContactProfile)c).CostCenter = r["COST_CENTER"].ToString();
                    ((ContactProfile)c).Custom1 = r["C_FIELD_1"].ToString();
                    ((ContactProfile)c).Custom2 = r["C_FIELD_2"].ToString();
                    ((ContactProfile)c).Location = r["LOCATION"].ToString();
                    ((ContactProfile)c).ManagerSID = ParseGuid(r["REPORTS_TO_GUID"]);
                    ((ContactProfile)c).ManagerName = r["REPORTS_TO_NAME"].ToString();
                    ((ContactProfile)c).ManagerID = r["REPORTS_TO_ID"] == DBNull.Value ? 0 : int.Parse(r["REPORTS_TO_ID"].ToString());

                    ((ContactProfile)c).Phone = r["PHONE"].ToString();
                    ((ContactProfile)c).State = r["STATE"].ToString();

                    ((ContactProfile)c).Postal = r["ZIP"].ToString();
                    ((ContactProfile)c).Title = r["TITLE"].ToString();
                    ((ContactProfile)c).LanguageID = ParseGuid(r["LANGUAGE_GUID"]);
                    
                    // SIGNATURE_GUID and DELETED_DATE are optional. The other profile columns must
                    // be present once ADDRESS1 is.
                    if(r.Table.Columns.Contains("SIGNATURE_GUID"))
                        ((ContactProfile)c).SignatureFileSid = ParseGuid(r["SIGNATURE_GUID"]);

                    if (r.Table.Columns.Contains("DELETED_DATE"))
                    {
                        ((ContactProfile)c).IsActive = r["DELETED_DATE"] == DBNull.Value;
                        if (r["DELETED_DATE"] != DBNull.Value)
                        {
                            c._deleteddate = (DateTime)r["DELETED_DATE"];
                        }
                    }


                }
                // Fields are written directly, which skips setters such as the quote stripping in
                // UserName. CONTACT_GUID, CONTACT_ID, the name columns, USER_NAME, NT_ID, EMAIL,
                // LOCALE, TIMEZONE, CREATED_DATE, MODIFIED_DATE and MODIFIED_BY are always
                // required.
                c._sid = ParseGuid(r["CONTACT_GUID"]);
                c._id = int.Parse(r["CONTACT_ID"].ToString());
                c._first = r["FIRST_NAME"].ToString();
                c._middle = r["MIDDLE_NAME"].ToString();
                c._last = r["LAST_NAME"].ToString();
                c._username = r["USER_NAME"].ToString();
                c._historyName = c._first + " " + (!string.IsNullOrEmpty(c._middle) ? c._middle.Substring(0, 1) + " " : "") + c._last;
                c._networkid = r["NT_ID"].ToString();
                c._email = r["EMAIL"].ToString();
                c.Locale = r["LOCALE"].ToString();
                    // A null time zone falls back to the server's local zone id, and so does a
                    // numeric one such as "5", matching the TimeZone getter's rule.
                    c.TimeZone = r["TIMEZONE"]!=(object)DBNull.Value ? r["TIMEZONE"].ToString() : TimeZoneInfo.Local.Id;

                    int i = 0;
                    if (int.TryParse(c.TimeZone,out i))
                    {
                        c.TimeZone = TimeZoneInfo.Local.Id;
                    }

                // CREATED_DATE is cast directly, so a null value throws. A null MODIFIED_DATE
                // keeps the object's existing default.
                c._createddate = (DateTime)r["CREATED_DATE"];
                c._modifieddate = r["MODIFIED_DATE"] != DBNull.Value ? (DateTime)r["MODIFIED_DATE"] : c._modifieddate;
                c._modifiedby = ParseGuid(r["MODIFIED_BY"]);
                c._token = _token;
                
                return c;
            }
            /// <summary>
            /// Gets a Contact object from a Reader
            /// </summary>
            /// <param name="r">DataReader</param>
            /// <param name="schema">Arraylist of columns names contained in the datareader</param>
            /// <returns>Contact Object</returns>
            internal Contact GetContactFromReader(IDataReader r, ArrayList schema)
            {
                // Works like GetContactFromRow but checks the passed schema list. A plain Contact
                // gets no locale or time zone, so its getters fall back to thread and server
                // defaults. Deletion state is not read here.
                Contact c = new Contact();

                if (schema.Contains("ADDRESS1"))
                {
                    c = new ContactProfile();
                    ((ContactProfile)c).AddressLine1 = r["ADDRESS1"].ToString();
                    ((ContactProfile)c).AddressLine2 = r["ADDRESS2"].ToString();
                    ((ContactProfile)c).City = r["CITY"].ToString();
                    ((ContactProfile)c).Country = r["COUNTRY"].ToString();
                    ((ContactProfile)c).Department = r["DEPARTMENT"].ToString();                    
                    ((ContactProfile)c).Division = r["DIVISION"].ToString();
                    ((ContactProfile)c).CostCenter = r["COST_CENTER"].ToString();
                    ((ContactProfile)c).Custom1 = r["C_FIELD_1"].ToString();
                    ((ContactProfile)c).Custom2 = r["C_FIELD_2"].ToString();
                    ((ContactProfile)c).Location = r["LOCATION"].ToString();
                    ((ContactProfile)c).ManagerSID = ParseGuid(r["REPORTS_TO_GUID"]);
                    ((ContactProfile)c).ManagerName = r["REPORTS_TO_NAME"].ToString();
                    ((ContactProfile)c).ManagerID = r["REPORTS_TO_ID"] == DBNull.Value ? 0 : int.Parse(r["REPORTS_TO_ID"].ToString());
                    ((ContactProfile)c).Phone = r["PHONE"].ToString();
                    ((ContactProfile)c).State = r["STATE"].ToString();
                    ((ContactProfile)c).Postal = r["ZIP"].ToString();
                    ((ContactProfile)c).Title = r["TITLE"].ToString();
                    ((ContactProfile)c).LanguageID = ParseGuid(r["LANGUAGE_GUID"]);
                    ((ContactProfile)c).SignatureFileSid = ParseGuid(r["SIGNATURE_GUID"]);
                    ((ContactProfile)c).TimeZone = r["TIMEZONE"].ToString();
                    ((ContactProfile)c).Locale = r["LOCALE"].ToString();
                }

                c._sid = ParseGuid(r["CONTACT_GUID"]);
                c._id = int.Parse(r["CONTACT_ID"].ToString());
                c._first = r["FIRST_NAME"].ToString();
                c._middle = r["MIDDLE_NAME"].ToString();
                c._last = r["LAST_NAME"].ToString();
                c._username = r["USER_NAME"].ToString();
                c._historyName = c._first + " " + (!string.IsNullOrEmpty(c._middle) ? c._middle.Substring(0, 1) + " " : "") + c._last;
                c._networkid = r["NT_ID"].ToString();
                c._email = r["EMAIL"].ToString();
                c._createddate = (DateTime)r["CREATED_DATE"];
                c._modifieddate = r["MODIFIED_DATE"] != DBNull.Value ? (DateTime)r["MODIFIED_DATE"] : c._modifieddate;
                c._modifiedby = ParseGuid(r["MODIFIED_BY"]);
                c._token = _token;
                return c;
            }

            public Contact InsertInstanceCopy(string contact_sid, string instance_sid, string ireciptask_sid) {
                return InsertInstanceCopy(contact_sid, instance_sid, ireciptask_sid, false);
            }
            public Contact InsertInstanceCopy(string contact_sid, string instance_sid, string ireciptask_sid, bool returnContact)
            {
               
               // Copies the contact's current row from VW_CONTACTS into INSTANCE_CONTACT under a
               // new GUID, with the instance, task recipient, current UTC time and token user.
               // Errors are logged and rethrown.
               DataService _ds = new DataService(_token);
               string statement = @"INSERT INTO INSTANCE_CONTACT 
                                (INSTANCE_CONTACT_GUID,INSTANCE_GUID,ITASK_RECIPIENT_GUID,CONTACT_GUID, CONTACT_ID, FIRST_NAME, LAST_NAME, MIDDLE_NAME, NT_ID, EMAIL,
                                ADDRESS1, ADDRESS2, CITY, COUNTRY, DEPARTMENT, DIVISION, COST_CENTER, C_FIELD_1, C_FIELD_2, LOCATION,
                                         REPORTS_TO_GUID, PHONE, STATE, ZIP, TITLE, LANGUAGE_GUID, TIMEZONE, LOCALE, SIGNATURE_GUID, CREATED_DATE, CREATED_BY)
                                 
                                SELECT @ic_guid,@instance_guid,@itask_recipient_guid,CONTACT_GUID, CONTACT_ID, FIRST_NAME, LAST_NAME, MIDDLE_NAME, NT_ID, EMAIL,
                                ADDRESS1, ADDRESS2, CITY, COUNTRY, DEPARTMENT, DIVISION, COST_CENTER, C_FIELD_1, C_FIELD_2, LOCATION,
                                         REPORTS_TO_GUID, PHONE, STATE, ZIP, TITLE, LANGUAGE_GUID, TIMEZONE, LOCALE, SIGNATURE_GUID, @created_date,@created_by
                                FROM VW_CONTACTS WHERE CONTACT_GUID = @contact_guid";

                _ds.Provider.AddParameter("@ic_guid", DbType.Guid, Guid.NewGuid().ToString());
                _ds.Provider.AddParameter("@instance_guid", DbType.Guid, instance_sid);
                _ds.Provider.AddParameter("@itask_recipient_guid", DbType.Guid,ireciptask_sid );
                _ds.Provider.AddParameter("@contact_guid", DbType.Guid, contact_sid);
                _ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                _ds.Provider.AddParameter("@created_by", DbType.Guid, this._token.UserID);

                try
                {
                    _ds.Provider.ExecuteNonQuery(statement);
                }
                catch (Exception ex)
                {
                    LogError(ex, statement);
                    throw ex;

                }

                Contact result = null;
                if (returnContact)
                    result = this.Select(contact_sid)[0];

                return result;
            }
            #endregion

        }
        #endregion
    }
}
