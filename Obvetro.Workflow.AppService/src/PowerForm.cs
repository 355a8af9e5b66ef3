/*
 * Defines the PowerForm object and its nested service, which reads and writes rows of the
 * POWER_FORM table joined to CATEGORY through hand-written parameterised SQL. Select and List run
 * a query, then turn each DataRow into a PowerForm through GetPowerFormFromDataRow, which also
 * attaches the token user's permissions and the service token. Insert, Update and Delete each open
 * a new DataService from the service token, add named parameters, and run one statement. Delete
 * only stamps DELETED_DATE and DELETED_BY, so List hides deleted forms while Select still returns
 * them. Outside UpdatePowerFormDetail, database exceptions are logged with the SQL and swallowed,
 * leaving null, a partial list, a zero count or the caller's SID as the result.
 */
using System;
using System.Data;
using System.Xml.Serialization;
using Obvetro;
using System.Collections.Generic;
using System.Web.Services;
using Newtonsoft.Json;
namespace Obvetro.Workflow.AppService
{
	public class PowerForm : BaseObject
	{
        private string _name;
		private string _description;
        private string _mongo_id;
		private string _categoryid;
        private string _categoryname;
        private string _versionOf;
        /// <summary>
        /// A form starts at version 1, and GetPowerFormFromDataRow also falls back to 1 when
        /// VERSION_NUMBER is null.
        /// </summary>
        private int _version = 1;
		/// <summary>
		/// Raw option bits, exposed as OptionsBMask. The row mappers write this field directly and
		/// store 0 when OPTIONS is null.
		/// </summary>
		public int _options;
		/// <summary>
		/// Backing field for PowerFormType and the only input to IsTemplate.
		/// </summary>
		public PowerFormType _pftype;
		
		
		/// <summary>
		/// Both constructors set _seqcolumn to POWER_FORM_ID, but only the Token constructor also
		/// stores a token.
		/// </summary>
		public PowerForm()
		{
			_seqcolumn = "POWER_FORM_ID";	
		}
		/// <summary>
		/// Initialize a powerform object with token
		/// </summary>
		/// <param name="t">Reference to a token object</param>
		public PowerForm( Token t ) 
		{
			_token = t;
			tv = true;	
			_seqcolumn = "POWER_FORM_ID";
		}
		/// <summary>
		/// Name of the PowerForm
		/// </summary>
		[XmlAttribute]
        public string Name
		{
			set
			{
				this._name = value;
			}
			get
			{
				return this._name;
			}
		}
		/// <summary>
		/// Description of the PowerForm
		/// </summary>
		[XmlAttribute]
		public string Description
		{
			set
			{
				this._description = value;
			}
			get
			{
				return this._description;
			}
		}
		/// <summary>
		/// Category id
		/// </summary>
		public string CategorySID
		{
			set
			{
                this._categoryid = value;
			}
			get
			{
                return this._categoryid;
			}
		}
        public string CategoryName
        {
            get
            {
                return _categoryname;
            }
            set
            {
                _categoryname = value;
            }
        }
        /// <summary>
        /// Alias of CategoryName: both properties read and write _categoryname, so setting either
        /// one changes the other.
        /// </summary>
        public string Category
        {
            get
            {
                return _categoryname;
            }
            set
            {
                _categoryname = value;
            }
        }
		/// <summary>
		/// MongoId
		/// </summary>
		[XmlAttribute]
		public string MongoID
		{
			get
			{
				return this._mongo_id;
			}
			set
			{
				this._mongo_id = value;
			}
		}

        [JsonIgnore]
        public bool IsTemplate
        {
            // Derived on every read from the form type, so it has no setter and is left out of
            // JSON. The type itself is serialised under the JSON name type.
            get { return _pftype == PowerFormType.Template; }
        }

        [JsonProperty("type")]
        public PowerFormType PowerFormType
        {
            get
            {
                return _pftype;
            }
            set
            {
                _pftype = value;
            }
        }
        public int Version
        {
            set { _version = value; } get { return _version; }
        }

        public string VersionOf
        {
            get { return _versionOf; }
            set { _versionOf = value; }
        }
        
        /// <summary>
        /// Flag for Formtype = Form or Template
        /// </summary>
        [WebServiceExpose(WSAttrType.Ignore)]
        public int OptionsBMask
        {
            get
            {
                return _options;
            }
            set
            {
                _options = value;
            }
        }
        public class PowerFormService : BaseService
		{
            public PowerFormService(Token t) : base(t) { }

			/// <summary>
			/// Select a single PowerForm 
			/// </summary>
			/// <param name="sid">
			/// SID of the form.
			/// </param>
			/// <returns>
			/// PowerForm structure or null if nothing found.
			/// </returns>
			public PowerForm Select( string sid )
			{
                
                // A null or empty SID returns null before any DataService is created.
                if (string.IsNullOrEmpty(sid))
                {
                    return null;
                }
			
				DataService db		= new DataService(_token);
				DataTable dt		= new DataTable();
				
				// The comma join with CATEGORY works as an inner join, so a form whose
				// CATEGORY_GUID has no category row is not found. There is no DELETED_DATE filter
				// here, so soft-deleted forms are still returned.
				string sql =  " SELECT POWER_FORM_GUID, POWER_FORM_ID, POWER_FORM_NAME, POWER_FORM_DESCRIPTION, POWER_FORM.CATEGORY_GUID, " +
							 " POWER_FORM_TYPE, OPTIONS, MONGO_ID, CATEGORY_NAME, POWER_FORM.CREATED_DATE, POWER_FORM.CREATED_BY," + 
                             "POWER_FORM.DELETED_DATE, POWER_FORM.DELETED_BY, POWER_FORM.MODIFIED_DATE, POWER_FORM.MODIFIED_BY, " +
                             "POWER_FORM.VERSION_NUMBER, POWER_FORM.VERSION_OF " +
                             "FROM POWER_FORM, CATEGORY " +  
                             " WHERE  POWER_FORM_GUID = @pform_guid " +
							 " AND POWER_FORM.CATEGORY_GUID = CATEGORY.CATEGORY_GUID";
                             
                db.Provider.AddParameter("@pform_guid",DbType.Guid, sid);
                
                try
                {
                    dt = db.Provider.DataTable(sql);
                    
                    // With no matching row, Rows[0] throws. The catch logs it and the method falls
                    // through to return null.
                    return this.GetPowerFormFromDataRow(dt.Rows[0]);
                }
                catch (Exception e)
                {
                    LogError(e,sql);
                }
                
                return null;
			}
			
			
			/// <summary>
			/// Insert a new PowerForm
			/// </summary>
			/// <param name="pform">
			/// reference to a PowerForm object
			/// </param>
			/// <returns>
			/// the SID of the new PowerForm
			/// </returns>
			public string Insert( PowerForm pform )
			{
				DataService db = new DataService( _token );
                db.Provider.DisposeParameters = false;
				
				string sql =  "INSERT INTO POWER_FORM (POWER_FORM_GUID,POWER_FORM_ID, POWER_FORM_NAME, POWER_FORM_DESCRIPTION, "+
							  "MONGO_ID, POWER_FORM_TYPE, CATEGORY_GUID, " +
							  "OPTIONS,CREATED_DATE, CREATED_BY, " +
                              "VERSION_NUMBER, VERSION_OF) " +
							  "VALUES (@pform_guid,@pform_id,@pform_name,@pform_desc, " +
							  "@mongo_id, @pftype, @category_guid, @options, " +
							  "@created_date, @created_by, @version_number, @version_of)";
				// The SID and ID both come from the caller. This method generates neither and
				// returns the same SID it was given.
				db.Provider.AddParameter("@pform_guid",DbType.Guid,pform.SID);
                
                db.Provider.AddParameter("@pform_id",DbType.Int32,pform.ID);
                
                db.Provider.AddParameter("@pform_name",DbType.String,pform.Name);
				db.Provider.AddParameter("@pform_desc",DbType.String,pform.Description);
				db.Provider.AddParameter("@mongo_id",DbType.String,pform.MongoID);
				db.Provider.AddParameter("@pftype",DbType.Int32,pform.PowerFormType);
				db.Provider.AddParameter("@options",DbType.Int32,pform.OptionsBMask);
                db.Provider.AddParameter("@category_guid", DbType.Guid, pform.CategorySID);
				// Creation time is stamped in UTC from the server clock, and the creator is the
				// token user rather than anything on pform.
				db.Provider.AddParameter("@created_date",DbType.DateTime,DateTime.UtcNow);
				db.Provider.AddParameter("@created_by",DbType.Guid,this._token.UserID);
                db.Provider.AddParameter("@version_number", DbType.Int32, pform.Version);
                db.Provider.AddParameter("@version_of", DbType.Guid, pform.VersionOf);
				
                
                try 
                { 
                    db.Provider.ExecuteNonQuery(sql);
                }
                catch (Exception e) 
                { 
                    LogError(e,sql);
                }
				
				// History is written after the try block, so it is logged even when the INSERT
				// threw and was only recorded as an error.
				LogHistory(_token, pform, ObjectHistoryAction.Insert);
				return pform.SID;	
			}
			/// <summary>
			/// Update a single PowerForm
			/// </summary>
			/// <param name="pform">
			/// reference to a PowerForm object
			/// </param>
			/// <returns></returns>
			public string Update( PowerForm pform )
			{
				DataService db = new DataService( _token );
				db.Provider.DisposeParameters = false;
				
				// POWER_FORM_ID, CREATED_DATE and CREATED_BY are not in the SET list, so an update
				// never changes them.
				string sql = @"UPDATE POWER_FORM 
                         SET  POWER_FORM_NAME = @pform_name, 
                         POWER_FORM_DESCRIPTION = @pform_desc,
                         MONGO_ID = @mongo_id, POWER_FORM_TYPE=@pftype,
                         OPTIONS = @options,
                         CATEGORY_GUID = @category_guid,
                         MODIFIED_DATE = @updated_date, MODIFIED_BY = @updated_by,
                         VERSION_NUMBER = @version_number,
                         VERSION_OF = @version_of
                         WHERE POWER_FORM_GUID = @pform_guid";
				db.Provider.AddParameter("@pform_guid",DbType.Guid, pform.SID);
				db.Provider.AddParameter("@pform_name",DbType.String,pform.Name);
				db.Provider.AddParameter("@pform_desc",DbType.String,pform.Description);
				db.Provider.AddParameter("@mongo_id",DbType.String,pform.MongoID);
				db.Provider.AddParameter("@options",DbType.Int32,pform.OptionsBMask);
				db.Provider.AddParameter("@pftype",DbType.Int32,pform.PowerFormType);
                db.Provider.AddParameter("@category_guid", DbType.Guid, pform.CategorySID);
				// MODIFIED_DATE and MODIFIED_BY come from the UTC clock and the token user,
				// ignoring any values held on pform.
				db.Provider.AddParameter("@updated_date",DbType.DateTime,DateTime.UtcNow);
				db.Provider.AddParameter("@updated_by",DbType.Guid,_token.UserID);
                db.Provider.AddParameter("@version_number", DbType.Int32, pform.Version);
                db.Provider.AddParameter("@version_of", DbType.Guid, pform.VersionOf);			
				
                db.Provider.DisposeParameters = true;
                
				try 
				{
					db.Provider.ExecuteNonQuery(sql);
				}
				catch (Exception e) 
				{ 
                    LogError(e,sql);   
				}
				// Returns the caller's SID whether or not the UPDATE succeeded. Unlike Insert and
				// Delete, no history entry is logged.
				return pform.SID;
			}
			
			/// <summary>
			/// Passes null as the key value, leaving QueryGenerator to build the statement from
			/// detailSettings, then re-reads the form using qg.LastKey. No try block wraps
			/// execution, so database errors reach the caller.
			/// </summary>
			public PowerForm UpdatePowerFormDetail(object detailSettings)
            {
                QueryGenerator qg = new QueryGenerator(_token, true);
                qg.InlineBMaskUpdates = true;
                qg.CreateUpdateStatement("PowerForm", "SID", null, detailSettings);
                qg.Provider.ExecuteNonQuery(qg.Statement);

                // The FormList cache dependency is signalled with Update only when caching is
                // enabled for that key.
                if (IsCacheEnabled(CacheSettingKey.FormList))
                {
                    UpdateDependency(CacheSettingKey.FormList, "Update");
                }
                
                return this.Select(qg.LastKey);
            }

			/// <summary>
			/// Delete a PowerForm
			/// </summary>
			/// <param name="pform">
			/// reference to a PowerForm object
			/// </param>
			/// <returns></returns>
			public int Delete( PowerForm pform )
			{
				DataService db = new DataService(this._token);
			
				// Soft delete: the row stays in the table, and List excludes it through
				// DELETED_DATE IS NULL.
				string sql =  "UPDATE POWER_FORM " +
                              " SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by WHERE POWER_FORM_GUID = @pform_guid";
                
				db.Provider.AddParameter("@pform_guid",DbType.Guid,pform.SID);
				db.Provider.AddParameter("@deleted_date",DbType.DateTime,DateTime.UtcNow);
				db.Provider.AddParameter("@deleted_by",DbType.Guid,this._token.UserID);
			
				
				// Holds the affected-row count. It stays 0 if the statement throws, and history is
				// still logged afterwards.
				int i = 0;
				try
				{
					i = db.Provider.ExecuteNonQuery(sql);
				}
				catch(Exception e)
				{
					LogError(e,sql);
				}
				
				LogHistory(_token, pform, ObjectHistoryAction.Delete);
				return i;
			}
			/// <summary>
			/// Generate a PowerForm collection
			/// </summary>
			/// <returns>
			/// PowerFormList containing every PowerForm that has not been deleted.
			/// </returns>
			public PowerFormList List(  )
			{
				// An empty type and a null permission type skip both filters, so every non-deleted
				// form with a matching category row is returned.
				return List(String.Empty, null);
			}
            /// <summary>
            /// Check list for permission 
            /// </summary>
            /// <param name="permissionType"></param>
            /// <returns></returns>
            public PowerFormList List(string power_form_type, PermissionType? permissionType)
            {
			 	DataService db = new DataService(this._token);
                
                DataTable dt = new DataTable();
                PowerFormList list = new PowerFormList();

                string sql = " SELECT POWER_FORM_GUID, POWER_FORM_ID, POWER_FORM_NAME, POWER_FORM_DESCRIPTION, MONGO_ID, " +
                             "POWER_FORM_TYPE, OPTIONS, POWER_FORM.CATEGORY_GUID, CATEGORY_NAME, POWER_FORM.CREATED_DATE, POWER_FORM.CREATED_BY, " +
                             "POWER_FORM.DELETED_DATE, POWER_FORM.DELETED_BY, POWER_FORM.MODIFIED_DATE, POWER_FORM.MODIFIED_BY, " +
                             "POWER_FORM.VERSION_NUMBER, POWER_FORM.VERSION_OF "+
                             "FROM POWER_FORM, CATEGORY WHERE POWER_FORM.DELETED_DATE IS NULL AND " +
                             " POWER_FORM.CATEGORY_GUID = CATEGORY.CATEGORY_GUID ";
                             
                // The type arrives as a string and is bound as Int32, and null or empty means no
                // type filter. For example, "1" adds POWER_FORM_TYPE = 1 to the WHERE clause.
                if (!string.IsNullOrEmpty (power_form_type))
                {
                     sql += " AND POWER_FORM.POWER_FORM_TYPE = @pftype";
                     db.Provider.AddParameter("@pftype", DbType.Int32, power_form_type);
                }
				
                try
                {
                    dt = db.Provider.DataTable(sql);
                    
                    // Permissions are fetched once before the loop and reused for every row, not
                    // queried per form.
                    UserPermissionList upl = GetUserPermissionsList();
                    //Filter out those workflows and categories that the user doesnt have read permissions for..
                    foreach (DataRow r in dt.Rows)
                    {
                        PowerForm p = GetPowerFormFromDataRow(r);
                        // A form is kept when either check passes: ObjectType.PowerForm checked
                        // against its category SID, or ObjectType.Process checked against the
                        // form's own SID. Without a permission type, every row is kept.
                        if (permissionType.HasValue)
                        {
                            if (CheckPermissions(ObjectType.PowerForm, p.CategorySID, permissionType.Value, upl) 
                                || CheckPermissions(ObjectType.Process, p.SID, permissionType.Value, upl))
                                list.Add(p);
                        }
                        else
                        {
                            list.Add(p);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Rows added before an exception stay in the returned list, so a failure can
                    // yield a partial list rather than an empty one.
                    LogError(e,sql);
                }
				
				
				return list;
                
            }
			/// <summary>
			/// Factory method for getting a single PowerForm from a generic DataRow.
			/// </summary>
			/// <param name="r">
			/// DataRow containing a set of columns to fill a PowerForm
			/// </param>
			/// <returns>
			/// PowerForm with attributes filled from the data row db values.
			/// </returns>
			private PowerForm GetPowerFormFromDataRow( DataRow r )
			{
				
				// Uses the parameterless constructor, so the service token is attached at the end
				// instead of through the Token constructor.
				PowerForm p	= new PowerForm ();
				
				p.SID					= this.ParseGuid(r["POWER_FORM_GUID"]);
				// The token user's permissions on it, which the web service checks before it shows or deletes it.
				p.ObjectPermissions		= GetPermissions(ObjectType.PowerForm, p.SID);
                p.Name                 = r["POWER_FORM_NAME"].ToString();
                p.Description           = r["POWER_FORM_DESCRIPTION"].ToString();
                p.CategorySID           = this.ParseGuid(r["CATEGORY_GUID"]);
                p.CategoryName          = r["CATEGORY_NAME"].ToString();
				p.MongoID				= r["MONGO_ID"].ToString();
                // Enum.Parse accepts the stored numeric text, so "0" becomes the enum value 0.
                // Text that is neither a number nor a member name throws.
                p.PowerFormType = (PowerFormType)Enum.Parse(typeof(PowerFormType), r["POWER_FORM_TYPE"].ToString());
				p._options				= r["OPTIONS"] != DBNull.Value? int.Parse(r["OPTIONS"].ToString()):0;
				p.ID = int.Parse(r["POWER_FORM_ID"].ToString());
				
				// CREATED_DATE is cast with no DBNull fallback, so it must be non-null. DataRow
				// falls back to a case-insensitive column lookup, so these mixed-case names still
				// find the upper-case columns.
				p._createddate			= (DateTime)r["Created_Date"];
				p._createdby			= this.ParseGuid(r["Created_By"]);
				// Null modified and deleted dates become DateTime.MinValue, which therefore stands
				// for not modified or not deleted.
				p._modifieddate			= r["Modified_Date"] != DBNull.Value? ( DateTime )r["Modified_Date"]:DateTime.MinValue;
				p._modifiedby			= ParseGuid(r["Modified_By"]);
				p._deleteddate			= r["Deleted_Date"] != DBNull.Value? ( DateTime )r["Deleted_Date"]:DateTime.MinValue;
				p._deletedby			= ParseGuid(r["Deleted_By"]);

                p._options = r["OPTIONS"] != DBNull.Value ? int.Parse(r["OPTIONS"].ToString()) : 0;
                // A null VERSION_NUMBER converts to an empty string and falls back to version 1. A
                // null VERSION_OF becomes an empty string.
                p.Version = (r["VERSION_NUMBER"].ToString() != string.Empty) ? int.Parse(r["VERSION_NUMBER"].ToString()) : 1;
                p.VersionOf = r["VERSION_OF"].ToString();

                p._token                = _token;
				return p;
			}
			
			
			/// <summary>
			/// Factory method for getting a single PowerForm from a generic DataReader
			/// and a schema.
			/// </summary>
			/// <param name="r">
			/// IDataReader.
			/// </param>
			/// <param name="schema">
			/// Array list containing fields representing officially what columns should be
			/// available to retrieve from the IDataReader.
			/// </param>
			/// <returns>
			/// PowerForm with attributes filled from the dataReader.
			/// </returns>
			private PowerForm GetPowerFormFromDataReader( IDataReader r, System.Collections.ArrayList schema )
			{
				
				// Maps the same columns as GetPowerFormFromDataRow but reads from an open reader,
				// and it does not set ObjectPermissions.
				PowerForm p	= new PowerForm();
				
				p.SID					= this.ParseGuid(r["POWER_FORM_GUID"]);
				p.Name					= r["POWER_FORM_NAME"].ToString();
                p.Description = r["POWER_FORM_DESCRIPTION"].ToString();
                p.CategorySID = this.ParseGuid(r["CATEGORY_GUID"]);
                p.CategoryName = r["CATEGORY_NAME"].ToString();
				p.MongoID				= r["MONGO_ID"].ToString();
				p._createddate			= (DateTime)r["Created_Date"];
                p.PowerFormType = (PowerFormType)Enum.Parse(typeof(PowerFormType), r["POWER_FORM_TYPE"].ToString());
				p._createdby			= this.ParseGuid(r["Created_By"]);
				p._modifieddate			= r["Modified_Date"] != DBNull.Value? ( DateTime )r["Modified_Date"]:DateTime.MinValue;
				p._modifiedby			= ParseGuid(r["Modified_By"]);
				p._deleteddate			= r["Deleted_Date"] != DBNull.Value? ( DateTime )r["Deleted_Date"]:DateTime.MinValue;
				p._deletedby			= ParseGuid(r["Deleted_By"]);
				p._options				= r["OPTIONS"] != DBNull.Value? int.Parse(r["OPTIONS"].ToString()):0;
				p.ID = int.Parse(r["POWER_FORM_ID"].ToString());
				p._token				= _token;
                p.Version = (r["VERSION_NUMBER"].ToString() != string.Empty) ? int.Parse(r["VERSION_NUMBER"].ToString()) : 1;
                p.VersionOf = r["VERSION_OF"].ToString();
				return p;
			}

        
        }
    }
    /// <summary>
    /// Contains a list of PowerForm objects
    /// </summary>
    public class PowerFormList : System.Collections.Generic.List<PowerForm>
    {
        public PowerFormList()
        {}
    }
}
