/*
 * Reads and writes named records in whatever table a data object type names, building SQL from
 * that type's table, ID column and name column. Each service method first loads the type by its
 * SID, gets a provider for the type's database, adds parameters and runs one statement. Deletion
 * only stamps DELETED_DATE and DELETED_BY, and listing skips rows where deleted_date is set, so
 * deleted records drop out of List and Select. FillRequests attaches the workflow instances linked
 * to each object as one delimited string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Data;

namespace Obvetro.Workflow.AppService
{
	public class DataObject : BaseObject
	{
		public DataObject() 
		{
			_seqcolumn = "DATA_OBJECT_ID";
		}
		
		public DataObject(Token t) 
		{ 
			_token = t; 
			tv = true;
			_seqcolumn = "DATA_OBJECT_ID"; 
		}

		private string _name;
		private string _description;
		[XmlAttribute]
		public string Name
		{
			get { return _name;}
			set { _name = value; }
		}
		[XmlAttribute]
		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}
		[XmlAttribute]
		public string ObjectID
		{
			// There is no setter here; it reads the SID held by the base class, so set SID before
			// calling Insert or Update.
			get { return this.SID; }
		}

		/// <summary>
		/// Not read from the database; only FillRequests sets it, as "sid;name" pairs of linked
		/// instances, or an empty string when none match.
		/// </summary>
		public string Requests { get; set; }
	}

	public class DataObjectService : BaseService
	{
		public DataObjectService(Token t)
			: base(t)
		{
		}
		/// <summary>
		/// Inserts a dataobject with the Name property. Returns objectID.
		/// </summary>
		/// <param name="data_obj_type_sid"></param>
		/// <param name="dataobj"></param>
		/// <returns></returns>
		public object Insert(string data_obj_type_sid, DataObject dataobj)
		{
			DataObjectTypeService typeService = new DataObjectTypeService(_token);
			DataObjectType otype = typeService.Select(data_obj_type_sid);
			Obvetro.DataService.Provider p = typeService.GetProviderFromDataObjectType(data_obj_type_sid);

			// Table and column names come from the type record and are concatenated, while only
			// the values travel as parameters; the table must also have CREATED_DATE and
			// CREATED_BY columns.
			string sql_insert = "INSERT INTO " + otype.TableName + " ( " + otype.IDColumn + "," + otype.NameColumn + ", CREATED_DATE, CREATED_BY ) VALUES " +
								"(@objectID, @objectName, @created_date, @created_by)";
			p.AddParameter("@objectID", DbType.Guid, dataobj.ObjectID);
			p.AddParameter("@objectName", DbType.String, dataobj.Name);
			p.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
			p.AddParameter("@created_by", DbType.Guid, _token.UserID);
			try
			{
				p.ExecuteNonQuery(sql_insert);
			}
			catch (Exception e)
			{
				LogError(e, sql_insert);
				// Errors are logged with the SQL text and rethrown, so the ID is returned only
				// after the statement succeeds.
				throw;
			}

			return dataobj.ObjectID;
		}

		/// <summary>
		/// Updates a dataobject with the Name property. Returns objectID.
		/// </summary>
		/// <param name="data_obj_type_sid"></param>
		/// <param name="dataobj"></param>
		/// <returns></returns>
		public object Update(string data_obj_type_sid, DataObject dataobj)
		{
			DataObjectTypeService typeService = new DataObjectTypeService(_token);
			DataObjectType otype = typeService.Select(data_obj_type_sid);
			Obvetro.DataService.Provider p = typeService.GetProviderFromDataObjectType(data_obj_type_sid);

			// Only the name and the modification stamp change, and the ID is returned whether or
			// not a row matched, since the affected-row count is not checked.
			string sql_update = "UPDATE " + otype.TableName + " SET " + otype.NameColumn + "=@objectName,  MODIFIED_DATE = @updated_date, MODIFIED_BY = @updated_by" +
				" WHERE " + otype.IDColumn + "=@objectID";
			p.AddParameter("@objectID", DbType.Guid, dataobj.ObjectID);
			p.AddParameter("@objectName", DbType.String, dataobj.Name);
			p.AddParameter("@updated_date", DbType.DateTime, DateTime.UtcNow);
			p.AddParameter("@updated_by", DbType.Guid, _token.UserID);
			try
			{
				p.ExecuteNonQuery(sql_update);
			}
			catch (Exception e)
			{
				LogError(e, sql_update);
				throw;
			}

			return dataobj.ObjectID;
		}

		/// <summary>
		/// Marks a dataobject as deleted.
		/// </summary>
		/// <param name="data_obj_type_sid"></param>
		/// <param name="data_object_id"></param>
		/// <returns></returns>
		public int Delete(string data_obj_type_sid, string data_object_id)
		{
			DataObjectTypeService typeService = new DataObjectTypeService(_token);
			DataObjectType otype = typeService.Select(data_obj_type_sid);
			Obvetro.DataService.Provider p = typeService.GetProviderFromDataObjectType(data_obj_type_sid);

			// The row is kept and only stamped as deleted, which is what makes List and Select
			// skip it.
			string sql_delete = "UPDATE " + otype.TableName +
							$" SET  DELETED_DATE = @DELETED_DATE, DELETED_BY = @DELETED_BY " +
							$" WHERE " + otype.IDColumn + "=@objectid";
			p.AddParameter("@DELETED_DATE", DbType.DateTime, DateTime.UtcNow);
			p.AddParameter("@DELETED_BY", DbType.Guid, _token.UserID);
			p.AddParameter("@objectID", DbType.Guid, data_object_id);

			// A failure is logged but not rethrown, so 0 means either no row matched or the
			// statement failed; otherwise this is the affected-row count.
			int result = 0;
			try
			{
				result = p.ExecuteNonQuery(sql_delete);
			}
			catch (Exception e)
			{
				LogError(e, sql_delete);
			}
			return result;
		}

		/// <summary>
		/// Returns the list of data objects/instances that they lnked to. Note: the caller instances are not filtered out from the
		/// resulting list
		/// </summary>
		/// <param name="dataObjects"></param>
		/// <returns></returns>
		public DataObjectList FillRequests(DataObjectList dataObjects, bool bCurrentOnly)
		{
			// The input objects themselves are modified and placed, in the same order, in a new
			// list; a null input gives null.
			if (dataObjects == null)
				return null;
			DataObjectList dataObjects2 = new DataObjectList();

			Instance.InstanceService iService = new Instance.InstanceService(this._token);
			for (int i = 0; i < dataObjects.Count; i++)
			{
				DataObject dataObject = dataObjects[i];

				InstanceList iList = iService.ListInstancesByDataObject(dataObject.ObjectID);
				string requests = "";
				foreach (Instance instance in iList)
				{
					// With bCurrentOnly, Cancelled and Completed instances are left out, so an
					// object whose instances have all finished gets an empty string.
					if (bCurrentOnly && (instance.State == InstanceState.Cancelled || instance.State == InstanceState.Completed))
						continue;
					requests += instance.SID + ";" + instance.Name + ";";
				}
				// Drops the trailing semicolon: instances a1/Alpha and b2/Beta give
				// "a1;Alpha;b2;Beta;" and then "a1;Alpha;b2;Beta".
				if (requests.Length > 0)
					requests = requests.Substring(0, requests.Length - 1);

				dataObject.Requests = requests;
				dataObjects2.Add(dataObject);
			}

			return dataObjects2;
		}

		/// <summary>
		/// Selects one data object from database.
		/// </summary>
		/// <param name="data_obj_type_sid"></param>
		/// <param name="data_obj_id"></param>
		/// <returns>DataObject object. Returns null if not found.</returns>
		public DataObject Select(string data_obj_type_sid, string data_obj_id)
		{
			// A deleted or absent ID gives an empty list, and so null.
			DataObjectList list = this.List(data_obj_type_sid, data_obj_id);
			if (list != null && list.Count > 0)
				return list[0];
			return null;
		}

		/// <summary>
		/// Returns a list of dataobjects
		/// </summary>
		/// <param name="data_obj_type_sid"></param>
		/// <returns></returns>
		public DataObjectList List(string data_obj_type_sid)
		{
			return List(data_obj_type_sid, null);
		}

		private DataObjectList List(string data_obj_type_sid, string data_obj_id)
		{
			DataObjectTypeService typeService = new DataObjectTypeService(_token);
			DataObjectType otype = typeService.Select(data_obj_type_sid);

			DatabaseConnectionService svc = new DatabaseConnectionService(_token);
			DatabaseConnection dbconnection = svc.Select(otype.DatabaseConnectionSid);
			Obvetro.DataService.Provider p = svc.GetDatabaseConnectionProvider(dbconnection);

			DataObjectList dataObjects = new DataObjectList();
			string whereclause = "";
			// With an ID the query narrows to that row; with a null or empty ID it returns every
			// undeleted row of the table.
			if (!String.IsNullOrEmpty(data_obj_id))
			{
				whereclause = " AND " + otype.IDColumn + "=@objectid";
				p.AddParameter("@objectID", DbType.Guid, data_obj_id);
			}

			// GetDataObjectFromDataRow reads the aliases OBJECTID and NAME, so these must change
			// together.
			string sql_list = " SELECT " + otype.IDColumn + " AS OBJECTID, " + otype.NameColumn + " AS NAME, CREATED_DATE, MODIFIED_DATE " +
							" FROM " + otype.TableName + " where deleted_date is null " +
							whereclause + " ORDER BY NAME";

			try
			{
				DataTable dt = p.DataTable(sql_list);
				foreach (DataRow r in dt.Rows)
				{
					DataObject dataObject = GetDataObjectFromDataRow(r);
					dataObjects.Add(dataObject);
				}
			}
			catch (Exception e)
			{
				LogError(e, sql_list);
				throw;
			}

			return dataObjects;
		}

		DataObject GetDataObjectFromDataRow(DataRow r)
		{
			DataObject o = new DataObject();
			o.SID = ParseGuid(r["OBJECTID"]);
			o.Name = r["NAME"].ToString();
			// Each date is taken only if the result has that column and the value is not DBNull;
			// otherwise CreatedDate keeps the value a new DataObject already had.
			o.CreatedDate = r.Table.Columns.Contains("CREATED_DATE")?r["CREATED_DATE"] != DBNull.Value?(DateTime)r["CREATED_DATE"]:o.CreatedDate: o.CreatedDate;
            // When MODIFIED_DATE is absent or null, this falls back to the CreatedDate set on the
            // line above, so a row that was never modified reports its creation time.
            o.ModifiedDate = r.Table.Columns.Contains("MODIFIED_DATE") ? r["MODIFIED_DATE"] != DBNull.Value ? (DateTime)r["MODIFIED_DATE"] : o.CreatedDate : o.CreatedDate;
            o._token = _token;
			return o;
		}
	}

	/// <summary>
	/// Generic typed list of DataObject objects.
	/// </summary>
	/// <remarks> 
	/// Simply a typed List.
	/// </remarks>
	public class DataObjectList : System.Collections.Generic.List<DataObject>
	{
	}
}
