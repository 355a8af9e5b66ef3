/*
 * Stores data object link records in the DATA_OBJECT_LINK table and manages the database table
 * behind each link, which holds one GUID column per linked data object type. Select, List, Insert,
 * Update and Delete each build their own DataService from the caller's token and run parameterized
 * SQL. Delete only stamps DELETED_DATE; List filters those rows out and Select does not.
 * GenerateUniqueTableName picks a table name, CreateDataObjectLinkTable builds the table, and
 * UpdateDataObjectLinkTable rebuilds it when the linked types change. The DDL is written in SQL
 * Server syntax with bracketed names and passed through DataObjectTypeService.AdaptDdl, which
 * rewrites it for the MySql provider.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;

using Obvetro.ObjConversionService;
using Obvetro.DataService;

namespace Obvetro.Workflow.AppService
{
	public class DataObjectLinkService : BaseService
	{
		public DataObjectLinkService(Token t):base(t)
		{

		}

		/// <summary>
		/// Looks a link up by GUID without checking DELETED_DATE, so soft-deleted links are still
		/// returned. When no row matches, Rows[0] throws inside the try. That error, like any
		/// provider error, is logged and null is returned.
		/// </summary>
		public DataObjectLink Select(string sid)
		{
			DataService ds = new DataService( _token );
			DataTable dt = new DataTable();
			DataObjectLink dataobjlink = null;

			string sSQL = @" SELECT DATA_OBJECT_LINK_GUID, DATA_OBJECT_LINK_ID, DATA_OBJECT_LINK_NAME, TABLE_NAME, DATA_OBJECT_LINK_DESC, 
				LINKED_TYPES FROM DATA_OBJECT_LINK 
				WHERE 
				DATA_OBJECT_LINK_GUID = @dataobjlink_guid";

			ds.Provider.AddParameter("@dataobjlink_guid", DbType.Guid, sid );

			try
			{
				dt =  ds.Provider.DataTable( sSQL );
				dataobjlink  = GetDataObjectLinkFromDataRow( dt.Rows[0] );
			}
			catch (Exception ex)
			{
				LogError( ex, sSQL);
			}
						
			return dataobjlink;
		}

		/// <summary>
		/// Inserts a link row stamped with the current UTC time and user. A failed insert is logged
		/// and thrown again, so no history entry is written and no SID is returned.
		/// </summary>
		public object Insert( DataObjectLink dataobjlink)
		{
			DataService ds = new DataService( _token );
			ds.Provider.DisposeParameters= false;

			string sSQL = @"INSERT INTO DATA_OBJECT_LINK 
							(DATA_OBJECT_LINK_GUID,DATA_OBJECT_LINK_ID, DATA_OBJECT_LINK_NAME, 
							DATA_OBJECT_LINK_DESC, LINKED_TYPES, TABLE_NAME, 
							CREATED_DATE, CREATED_BY) 
							 
							VALUES (@dataobjlink_guid,@dataobjlink_id,@dataobjlink_name,@dataobjlink_desc, 
							@linked_types, @table_name, 
							@created_date, @created_by)";

			ds.Provider.AddParameter("@dataobjlink_guid", DbType.Guid, dataobjlink.SID );
			ds.Provider.AddParameter("@dataobjlink_id", DbType.Int32, dataobjlink.ID );
			ds.Provider.AddParameter("@dataobjlink_name", DbType.String, dataobjlink.Name );
			ds.Provider.AddParameter("@dataobjlink_desc", DbType.String, dataobjlink.Description );
			ds.Provider.AddParameter("@table_name", DbType.String, dataobjlink.TableName );
			ds.Provider.AddParameter("@linked_types", DbType.String, dataobjlink.LinkedTypes );
			ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow );
			ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID );

			try 
			{			
				ds.Provider.ExecuteNonQuery( sSQL );
			}
			catch ( Exception ex )
			{
				LogError(ex, sSQL);
				throw;
			}
			
			LogHistory(_token, dataobjlink, ObjectHistoryAction.Insert);

			return dataobjlink.SID;
							
		}

		/// <summary>
		/// Writes the editable fields and the modified stamp, leaving the GUID, ID and created
		/// stamp as they are. A failed statement is logged and not thrown, the history entry is
		/// still written, and 0 is returned. A GUID that matches no row also returns 0.
		/// </summary>
		public object Update(DataObjectLink dataobjlink)
		{
			DataService ds = new DataService( _token );
			ds.Provider.DisposeParameters = false;

			string sSQL = @"UPDATE DATA_OBJECT_LINK 
                         SET  DATA_OBJECT_LINK_NAME = @dataobjlink_name, 
                         DATA_OBJECT_LINK_DESC = @dataobjlink_desc,
                         TABLE_NAME = @tablename, 
                         LINKED_TYPES = @linked_types,
                         MODIFIED_DATE = @updated_date, MODIFIED_BY = @updated_by
                         WHERE DATA_OBJECT_LINK_GUID = @dataobjlink_guid";

			ds.Provider.AddParameter("@dataobjlink_guid", DbType.Guid, dataobjlink.SID );
			ds.Provider.AddParameter("@dataobjlink_name", DbType.String, dataobjlink.Name );
			ds.Provider.AddParameter("@dataobjlink_desc", DbType.String, dataobjlink.Description );
			ds.Provider.AddParameter("@tablename", DbType.String, dataobjlink.TableName );
			ds.Provider.AddParameter("@linked_types", DbType.String, dataobjlink.LinkedTypes );
			ds.Provider.AddParameter("@updated_date", DbType.DateTime, System.DateTime.UtcNow );
			ds.Provider.AddParameter("@updated_by", DbType.Guid, _token.UserID );

            ds.Provider.DisposeParameters = true;

			int nRecsAffected = 0;

			try 
			{			
				nRecsAffected = ds.Provider.ExecuteNonQuery( sSQL );
			}
			catch (Exception ex )
			{
				LogError(ex, sSQL);
			}

			LogHistory(_token, dataobjlink, ObjectHistoryAction.Update);

			return nRecsAffected;
			
		}

		/// <summary>
		/// Soft delete: the row stays and only DELETED_DATE and DELETED_BY are set, which hides it
		/// from List. Errors are logged, not thrown, and history is written either way. The return
		/// is the affected row count, 0 on failure.
		/// </summary>
		public int Delete(DataObjectLink dataobjlink)
		{
			DataService ds = new DataService( _token );			

			string sSQL = @"UPDATE DATA_OBJECT_LINK 
				SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by WHERE DATA_OBJECT_LINK_GUID = @dataobjlink_guid";

			ds.Provider.AddParameter("@dataobjlink_guid", DbType.Guid, dataobjlink.SID );
			ds.Provider.AddParameter("@deleted_date", DbType.DateTime, System.DateTime.UtcNow );
			ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID );

			int nRecsAffected = 0;

			try 
			{			
				nRecsAffected = ds.Provider.ExecuteNonQuery( sSQL );
			}
			catch (Exception ex )
			{
				LogError(ex, sSQL);
			}

			LogHistory(_token, dataobjlink, ObjectHistoryAction.Delete);

			return nRecsAffected;
		}

		/// <summary>
		/// Returns every link whose DELETED_DATE is null. If the query or a row mapping fails, the
		/// error is logged and the list holds only the rows added before the failure.
		/// </summary>
		public DataObjectLinkList List()
		{
			DataService ds = new DataService( _token );
			DataTable dt = new DataTable();

			DataObjectLinkList arr = new DataObjectLinkList();

			string sSQL = @" SELECT DATA_OBJECT_LINK_GUID, DATA_OBJECT_LINK_ID, DATA_OBJECT_LINK_NAME, DATA_OBJECT_LINK_DESC, TABLE_NAME, 
                            LINKED_TYPES FROM DATA_OBJECT_LINK WHERE DELETED_DATE IS NULL ";

			try
			{
				dt =  ds.Provider.DataTable( sSQL );

				foreach (DataRow r in dt.Rows)
				{
					DataObjectLink dataobjlink = GetDataObjectLinkFromDataRow( r );
					arr.Add(dataobjlink);
				}
			}
			catch (Exception ex)
			{
				LogError( ex, sSQL);
			}
			
			return arr;
		}

		/// <summary>
		/// Upper-cases the name, strips spaces, semicolons, @ and hyphens, and cuts the result to
		/// 12 characters. It then appends 0, 1, 2 and so on until TableExists is false in this
		/// service's database. Example: "My Link-Table;X" becomes "MYLINKTABLEX"; if that exists it
		/// tries "MYLINKTABLEX0", then "MYLINKTABLEX1". The suffix is added after the cut, so
		/// results can be longer than 12 characters.
		/// </summary>
		public string GenerateUniqueTableName(string sDOLinkName)
		{
			string sTableName = sDOLinkName.ToUpper();
			sTableName = sTableName.Replace(" ", "").Replace(";", "").Replace("@", "").Replace("-", "");
			if (sTableName.Length > 12)
			{
				sTableName = sTableName.Substring(0, 12);
			}

			DataService ds = new DataService( _token );
			int x = 0;
			string sTest = sTableName;

			while (TableExists(sTableName) == true)
			{
				sTableName = sTest + (x++).ToString();
			}

			return sTableName;
		}

		/// <summary>
		/// Rebuilds a link table after its linked types change: drops any leftover X_OLD table,
		/// renames X to X_OLD, creates a new X, then copies the row's own GUID and audit columns
		/// with the linked GUID columns that exist in both tables. X_OLD is kept afterwards. No
		/// transaction wraps these steps, so a failure part-way can leave X missing while X_OLD
		/// holds the data.
		/// </summary>
		public DataObjectLink UpdateDataObjectLinkTable(DataObjectLink doLink)
		{
			Provider provider = new DataService( _token ).Provider;
			//EXEC sp_rename 'X', 'X_OLD' (RENAME TABLE on MySql)
			string sTable = doLink.TableName.ToUpper();
			bool bMySql = provider.Name.Equals("MySql", StringComparison.OrdinalIgnoreCase);
			// The SQL Server form checks sys.objects, passing the bracketed name as an N'' literal
			// to OBJECT_ID, e.g. N'[LINKS_OLD]'. Dropping first lets the rename below succeed when
			// an earlier rebuild left X_OLD behind.
			string sSQL = bMySql ? "DROP TABLE IF EXISTS " + QuoteName(doLink.TableName + "_OLD") :
				"IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(" + QuoteLiteral(QuoteName(doLink.TableName + "_OLD")) + ") AND type in (N'U')) DROP TABLE " + QuoteName(doLink.TableName + "_OLD");
			provider.ExecuteNonQuery(DataObjectTypeService.AdaptDdl(provider, sSQL));
			// sp_rename gets the current name bracketed but the new name bare, because its
			// new-name argument is taken literally. The rename must come before
			// CreateDataObjectLinkTable, which throws if a table named X still exists.
			sSQL = bMySql ? "RENAME TABLE " + QuoteName(sTable) + " TO " + QuoteName(sTable + "_OLD") :
				"EXEC sp_rename " + QuoteLiteral(QuoteName(sTable)) + ", " + QuoteLiteral(sTable + "_OLD");
			provider.ExecuteNonQuery(DataObjectTypeService.AdaptDdl(provider, sSQL));

			//Now create the new table
			CreateDataObjectLinkTable(sTable, doLink.LinkedTypes);

			//Copy the old data over to the new table
			sSQL = "SELECT * FROM " + QuoteName(sTable + "_OLD");
			DataTable dtOldData = provider.DataTable(DataObjectTypeService.AdaptDdl(provider, sSQL));
			string sColumnsToCopy = "";


			//Compare columns for sTable_OLD and DO_DataObjectType to know which columns to copy data from
			string[] arLinkedTypesSIDs = doLink.LinkedTypes.Split(';');
			// Each non-empty linked type SID is looked up to get its table name. A GUID column for
			// that type is copied only when X_OLD already had one, so newly added types start
			// empty.
			DataObjectTypeService dotypeService = new DataObjectTypeService(_token);

			for (int x = 0; x < arLinkedTypesSIDs.Length; x++)
			{
				string sLinkedType = arLinkedTypesSIDs[x];
				if (!String.IsNullOrEmpty(sLinkedType))
				{
					DataObjectType doType = dotypeService.Select(sLinkedType);

					string sTestColumn = doType.TableName + "_GUID";
					
					if (dtOldData.Columns.Contains(sTestColumn))
					{
						sColumnsToCopy = sColumnsToCopy + QuoteName(sTestColumn) + ",";
					}
					
				}
			}
			// If no linked column is shared, nothing is copied, not even the row GUIDs and audit
			// stamps, and X stays empty.
			if (sColumnsToCopy.Length > 0)
			{
				sColumnsToCopy = sColumnsToCopy.Substring(0, sColumnsToCopy.Length - 1);
				// The row's own GUID and all audit columns go first. Example: table LINKS with
				// shared columns [CUST_GUID] and [ORD_GUID] gives "[LINKS_GUID], CREATED_DATE,
				// ..., DELETED_BY, [CUST_GUID],[ORD_GUID]", used on both sides of the INSERT ...
				// SELECT.
				sColumnsToCopy = QuoteName(sTable + "_GUID") + ", CREATED_DATE, CREATED_BY, MODIFIED_DATE, MODIFIED_BY, DELETED_DATE, DELETED_BY, " + sColumnsToCopy;

				sSQL = "INSERT INTO " + QuoteName(sTable) + "(" + sColumnsToCopy + ") SELECT " + sColumnsToCopy + " FROM " + QuoteName(sTable + "_OLD");
				provider.ExecuteNonQuery(DataObjectTypeService.AdaptDdl(provider, sSQL));
			}
			// The link record is returned as passed in; DATA_OBJECT_LINK itself is not written
			// here.
			return doLink;
		}

		/// <summary>
		/// sDOTypesToLink is a semicolon-separated list of data object type SIDs. The table gets
		/// its own not-null GUID column named after the table, one nullable GUID column per linked
		/// type, and the created, modified and deleted audit columns.
		/// </summary>
		public string CreateDataObjectLinkTable(string sTableName, string sDOTypesToLink)
		{
			DataService ds = new DataService( _token );

			if (String.IsNullOrEmpty(sDOTypesToLink))
			{
				throw(new Exception("Must specify object types to link"));
			}

			if (TableExists(sTableName) == true)
			{
				throw new Exception("Table with that name (" + sTableName + ") already exists.");
			}

			string sTableCols = "";
			string[] arDOTypes = sDOTypesToLink.Split(';');
			// The count is taken before empty entries are skipped. So "A;" passes this check yet
			// yields only one linked column, while "A" alone throws.
			if (arDOTypes.Length < 2)
			{
				throw(new Exception("Must specify at least 2 object types to link"));
			}

			DataObjectTypeService dotypeService = new DataObjectTypeService(this._token);
			for (int x = 0; x < arDOTypes.Length; x++)
			{
				string sDatObjectType = arDOTypes[x];
				if (!String.IsNullOrEmpty(sDatObjectType))
				{
					// The type's TABLE_NAME sets the column name, e.g. a type stored in CUST gives
					// [CUST_GUID]. UpdateDataObjectLinkTable matches these same names when
					// copying.
					DataObjectType dotype = dotypeService.Select(sDatObjectType);
			
					sTableCols = sTableCols + QuoteName(dotype.TableName + "_GUID") + " uniqueidentifier, ";
				}
			}
			string sSQL = "CREATE TABLE " + QuoteName(sTableName) + " ( " 
				+ QuoteName(sTableName + "_GUID") + " uniqueidentifier not null, "
				+ sTableCols
				+ "CREATED_DATE datetime not null, CREATED_BY uniqueidentifier not null, "
				+ "MODIFIED_DATE datetime, MODIFIED_BY uniqueidentifier, "
				+ "DELETED_DATE datetime, DELETED_BY uniqueidentifier "	
				+ " ) ";
			// For MySql, AdaptDdl turns uniqueidentifier into BINARY(16) and the brackets into
			// backticks.
			ds.Provider.ExecuteNonQuery( DataObjectTypeService.AdaptDdl(ds.Provider, sSQL) );

			return sTableName;
		}

		/// <summary>
		/// Runs OBJECT_ID on the bracketed name so that names with special characters resolve, and
		/// counts only user tables (type 'U'). On MySql it looks the bare name up in
		/// information_schema.tables of the current database.
		/// </summary>
		private bool TableExists(string sTableName)
		{
			 DataService ds = new DataService( _token );

			 bool bMySql = ds.Provider.Name.Equals("MySql", StringComparison.OrdinalIgnoreCase);
			 string sSQL = bMySql ? "SELECT * FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = @table_name" :
				@"SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(@table_name) AND type in (N'U')";
			 ds.Provider.AddParameter("@table_name", DbType.String, bMySql ? sTableName : QuoteName(sTableName) );
			
			DataTable dt = ds.Provider.DataTable(sSQL);
			// Any returned row means the name is taken.
			if (dt.Rows.Count > 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Bracket-quotes an identifier, doubling any closing bracket: a]b becomes [a]]b]. For
		/// MySql, AdaptDdl later turns this into backticks.
		/// </summary>
		private static string QuoteName(string sName)
		{
			return "[" + sName.Replace("]", "]]") + "]";
		}

		/// <summary>
		/// Wraps a value as an N'' literal, doubling single quotes: O'Neil becomes N'O''Neil'.
		/// </summary>
		private static string QuoteLiteral(string sValue)
		{
			return "N'" + sValue.Replace("'", "''") + "'";
		}

		/// <summary>
		/// Maps one DATA_OBJECT_LINK row to a link that carries this service's token. DBNull text
		/// columns become empty strings through ToString. DATA_OBJECT_LINK_ID must hold a number,
		/// or int.Parse throws; Select and List catch and log that.
		/// </summary>
		private DataObjectLink GetDataObjectLinkFromDataRow( DataRow r)
		{
			DataObjectLink link = new DataObjectLink();

			link.SID = ParseGuid(r["DATA_OBJECT_LINK_GUID"]);
			link.Name = r["DATA_OBJECT_LINK_NAME"].ToString();
			link.Description = r["DATA_OBJECT_LINK_DESC"].ToString();
			link.TableName = r["TABLE_NAME"].ToString();
			link.LinkedTypes = r["LINKED_TYPES"].ToString();
			link.ID = int.Parse( r["DATA_OBJECT_LINK_ID"].ToString() );
			link._token = this._token;
			
			return link;
		}

		/// <summary>
		/// Same mapping as the DataRow version, read from a data reader positioned on a row.
		/// </summary>
		private DataObjectLink GetDataObjectLinkFromDataReader( IDataReader r, ArrayList schema)
		{
			DataObjectLink link = new DataObjectLink();

			link.SID = ParseGuid(r["DATA_OBJECT_LINK_GUID"]);
			link.Name = r["DATA_OBJECT_LINK_NAME"].ToString();
			link.Description = r["DATA_OBJECT_LINK_DESC"].ToString();
			link.TableName = r["TABLE_NAME"].ToString();
			link.LinkedTypes = r["LINKED_TYPES"].ToString();
			link.ID = int.Parse( r["DATA_OBJECT_LINK_ID"].ToString() );
			link._token = this._token;
			
			return link;
		}

	

	}

	public class DataObjectLinkList: System.Collections.Generic.List<DataObjectLink>
	{
		public DataObjectLinkList()
		{
		}
	}
}
