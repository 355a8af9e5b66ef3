/*
 * Stores data object type records in DATA_OBJECT_TYPE and manages each type's own table. That
 * table lives on the database connection the type names, not in the application database. The
 * record methods follow the same pattern as DataObjectLinkService. The table methods look up the
 * connection through DatabaseConnectionService and get a Provider for it. Column definitions come
 * from DataObjectTypeColumnService; GetColumnTypeForDB and GetParameterTypeForDB map each column
 * kind to a SQL type and a DbType. AdaptDdl, which DataObjectLinkService also uses, rewrites the
 * SQL Server DDL both services build when the provider is MySql.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;

using Obvetro.ObjConversionService;
using Obvetro.DataService;

namespace Obvetro.Workflow.AppService
{
	public class DataObjectTypeService : BaseService
	{
		public DataObjectTypeService(Token t):base(t)
		{

		}

		/// <summary>
		/// Returns the type by GUID, soft-deleted ones included. No match, or any provider error,
		/// is logged and gives null.
		/// </summary>
		public DataObjectType Select(string sid)
		{
			DataService ds = new DataService( _token );
			DataTable dt = new DataTable();
			DataObjectType dataobjtype = null;

			string sSQL = @" SELECT DATA_OBJECT_TYPE_GUID, DATA_OBJECT_TYPE_ID, DATA_OBJECT_TYPE_NAME, DATA_OBJECT_TYPE_DESC, 
							DATABASE_CONNECTION_GUID, TABLE_NAME, 
							NAME_COLUMN, ID_COLUMN, DESC_COLUMN FROM DATA_OBJECT_TYPE 
							WHERE 
							DATA_OBJECT_TYPE_GUID = @dataobjtype_guid";

			ds.Provider.AddParameter("@dataobjtype_guid", DbType.Guid, sid );

			try
			{
				dt =  ds.Provider.DataTable( sSQL );
				dataobjtype  = GetDataObjectTypeFromDataRow( dt.Rows[0] );
			}
			catch (Exception ex)
			{
				LogError( ex, sSQL);
			}
						
			return dataobjtype;
		}

		/// <summary>
		/// A failed insert is logged and thrown again, so no history entry is written and no SID
		/// is returned.
		/// </summary>
		public object Insert( DataObjectType dataobjtype)
		{
			DataService ds = new DataService( _token );
			ds.Provider.DisposeParameters= false;

			string sSQL = @"INSERT INTO DATA_OBJECT_TYPE 
							(DATA_OBJECT_TYPE_GUID,DATA_OBJECT_TYPE_ID, DATA_OBJECT_TYPE_NAME, 
							DATA_OBJECT_TYPE_DESC, DATABASE_CONNECTION_GUID, TABLE_NAME, 
							NAME_COLUMN, ID_COLUMN, DESC_COLUMN, 
							CREATED_DATE, CREATED_BY) 
							 
							VALUES (@dataobjtype_guid,@dataobjtype_id,@dataobjtype_name,@dataobjtype_desc, @dbconnguid, @table_name, @name_col, @id_col, @desc_col, 
							@created_date, @created_by)";

			ds.Provider.AddParameter("@dataobjtype_guid", DbType.Guid, dataobjtype.SID );
			ds.Provider.AddParameter("@dataobjtype_id", DbType.Int32, dataobjtype.ID );
			ds.Provider.AddParameter("@dataobjtype_name", DbType.String, dataobjtype.Name );
			ds.Provider.AddParameter("@dataobjtype_desc", DbType.String, dataobjtype.Description );
			ds.Provider.AddParameter("@dbconnguid", DbType.Guid, dataobjtype.DatabaseConnectionSid );
			ds.Provider.AddParameter("@table_name", DbType.String, dataobjtype.TableName );
			ds.Provider.AddParameter("@name_col", DbType.String, dataobjtype.NameColumn );
			// ID_COLUMN is written from the derived IDColumn, the table name plus _GUID; Update
			// does the same.
			ds.Provider.AddParameter("@id_col", DbType.String, dataobjtype.IDColumn );
			ds.Provider.AddParameter("@desc_col", DbType.String, dataobjtype.DescColumn );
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
			
			LogHistory(_token, dataobjtype, ObjectHistoryAction.Insert);

			return dataobjtype.SID;
							
		}

		/// <summary>
		/// Unlike the link Update, a failed statement is logged and thrown again, so no history
		/// entry is written. On success it returns the number of rows matched by the GUID.
		/// </summary>
		public object Update(DataObjectType dataobjtype)
		{
			DataService ds = new DataService( _token );
			ds.Provider.DisposeParameters = false;

			string sSQL = @"UPDATE DATA_OBJECT_TYPE 
                         SET  DATA_OBJECT_TYPE_NAME = @dataobjtype_name, 
                         DATA_OBJECT_TYPE_DESC = @dataobjtype_desc,
                         DATABASE_CONNECTION_GUID = @dbconnguid,
                         TABLE_NAME = @tablename, 
                         NAME_COLUMN = @name_col, ID_COLUMN = @id_col, DESC_COLUMN = @desc_col,
                         MODIFIED_DATE = @updated_date, MODIFIED_BY = @updated_by
                         WHERE DATA_OBJECT_TYPE_GUID = @dataobjtype_guid";

			ds.Provider.AddParameter("@dataobjtype_guid", DbType.Guid, dataobjtype.SID );
			ds.Provider.AddParameter("@dataobjtype_name", DbType.String, dataobjtype.Name );
			ds.Provider.AddParameter("@dataobjtype_desc", DbType.String, dataobjtype.Description );
			ds.Provider.AddParameter("@dbconnguid", DbType.Guid, dataobjtype.DatabaseConnectionSid );
			ds.Provider.AddParameter("@tablename", DbType.String, dataobjtype.TableName );
			ds.Provider.AddParameter("@name_col", DbType.String, dataobjtype.NameColumn );
			ds.Provider.AddParameter("@id_col", DbType.String, dataobjtype.IDColumn );
			ds.Provider.AddParameter("@desc_col", DbType.String, dataobjtype.DescColumn );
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
				LogError( ex, sSQL);
				throw;
			}

			LogHistory(_token, dataobjtype, ObjectHistoryAction.Update);

			return nRecsAffected;
			
		}

		/// <summary>
		/// Soft delete as in the link service: only DELETED_DATE and DELETED_BY are set. Errors are
		/// logged without throwing, and history is written either way. The type's own table is left
		/// in place.
		/// </summary>
		public int Delete(DataObjectType dataobjtype)
		{
			DataService ds = new DataService( _token );			

			string sSQL = @"UPDATE DATA_OBJECT_TYPE 
							SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by WHERE DATA_OBJECT_TYPE_GUID = @dataobjtype_guid";

			ds.Provider.AddParameter("@dataobjtype_guid", DbType.Guid, dataobjtype.SID );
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

			LogHistory(_token, dataobjtype, ObjectHistoryAction.Delete);

			return nRecsAffected;
		}

		/// <summary>
		/// Lists types whose DELETED_DATE is null. On failure the error is logged and the rows
		/// mapped so far are returned.
		/// </summary>
		public DataObjectTypeList List()
		{
			DataService ds = new DataService( _token );
			DataTable dt = new DataTable();

			DataObjectTypeList arr = new DataObjectTypeList();

			string sSQL = @" SELECT DATA_OBJECT_TYPE_GUID, DATA_OBJECT_TYPE_ID, DATA_OBJECT_TYPE_NAME, DATA_OBJECT_TYPE_DESC, DATABASE_CONNECTION_GUID, TABLE_NAME, 
                            NAME_COLUMN, ID_COLUMN, DESC_COLUMN FROM DATA_OBJECT_TYPE WHERE DELETED_DATE IS NULL ";

			try
			{
				dt =  ds.Provider.DataTable( sSQL );

				foreach (DataRow r in dt.Rows)
				{
					DataObjectType dataobjtype = GetDataObjectTypeFromDataRow( r );
					arr.Add(dataobjtype);
				}
			}
			catch (Exception ex)
			{
				LogError( ex, sSQL);
			}
			
			return arr;
		}

		/// <summary>
		/// Goes from the type SID to its DatabaseConnectionSid, loads that connection and returns a
		/// provider for it. This is how callers reach the database that holds a type's table.
		/// </summary>
		public Provider GetProviderFromDataObjectType(string data_obj_type_sid)
		{
			DataObjectTypeService dotypeService = new DataObjectTypeService(this._token);
			DataObjectType dotype = dotypeService.Select(data_obj_type_sid);
			DatabaseConnectionService dbconnService = new DatabaseConnectionService(this._token);
			DatabaseConnection dbconn = dbconnService.Select(dotype.DatabaseConnectionSid);
			return dbconnService.GetDatabaseConnectionProvider(dbconn);
		}
		
		/// <summary>
		/// Same name rules as the link version: upper-case, strip spaces, ;, @ and -, cut to 12,
		/// then add 0, 1, ... until the name is free. Here uniqueness is checked in the given
		/// connection's database. Example: "Customer Accounts" gives "CUSTOMERACCO", then
		/// "CUSTOMERACCO0" if that is taken.
		/// </summary>
		public string GenerateUniqueTableName(string sDOTName, string sDBConnSID)
		{
			string sTableName = sDOTName.ToUpper();
			sTableName = sTableName.Replace(" ", "").Replace(";", "").Replace("@", "").Replace("-", "");
			if (sTableName.Length > 12)
			{
				sTableName = sTableName.Substring(0, 12);
			}

			//First, get the dbconn
			DatabaseConnectionService dbconnService = new DatabaseConnectionService(_token);
			DatabaseConnection dbconn = dbconnService.Select(sDBConnSID);
			Provider provider = dbconnService.GetDatabaseConnectionProvider(dbconn);

			int x = 0;
			string sTest = sTableName;

			while (TableExists(dbconn, sTableName) == true)
			{
				sTableName = sTest + (x++).ToString();
			}

			return sTableName;
		}

		/// <summary>
		/// Creates a type's starter table on the given connection, with four columns named after
		/// the table. Example: CUST gives CUST_GUID not null, CUST_ID int, CUST_NAME nvarchar(100)
		/// not null and CUST_DESC nvarchar(200), plus the audit columns. It throws if the name is
		/// already taken there.
		/// </summary>
		public string CreateDataObjectTypeTable(string sTableName, string sDBConnSID)
		{
			DatabaseConnectionService dbconnService = new DatabaseConnectionService(_token);
			DatabaseConnection dbconn = dbconnService.Select(sDBConnSID);
			Provider provider = dbconnService.GetDatabaseConnectionProvider(dbconn);

			if (TableExists(dbconn, sTableName) == true)
			{
				throw new Exception("Table with that name (" + sTableName + ") already exists.");
			}

			string sSQL = "CREATE TABLE " + QuoteName(sTableName) + " ( " 
				+ QuoteName(sTableName + "_GUID") + " uniqueidentifier not null, "
				+ QuoteName(sTableName + "_ID") + " int , "
				+ QuoteName(sTableName + "_NAME") + " nvarchar(100) not null, "
				+ QuoteName(sTableName + "_DESC") + " nvarchar(200), "
				+ "CREATED_DATE datetime not null, CREATED_BY uniqueidentifier not null, "
				+ "MODIFIED_DATE datetime, MODIFIED_BY uniqueidentifier, "
				+ "DELETED_DATE datetime, DELETED_BY uniqueidentifier "	
				+ " ) ";
			provider.Connect();
			provider.ExecuteNonQuery( AdaptDdl(provider, sSQL) );

			return sTableName;
		}

		/// <summary>
		/// Opens a new provider for each call. The lookup uses the bracketed name, like the link
		/// version; on MySql it uses the bare name in information_schema.tables of the current
		/// database.
		/// </summary>
		private bool TableExists(DatabaseConnection dbconn, string sTableName)
		{
			DatabaseConnectionService dbconnService = new DatabaseConnectionService(_token);
			Provider provider = dbconnService.GetDatabaseConnectionProvider(dbconn);
			// Each call gets and connects a new provider for dbconn, so GenerateUniqueTableName
			// opens one per candidate name.
			provider.Connect();

			bool bMySql = provider.Name.Equals("MySql", StringComparison.OrdinalIgnoreCase);
			string sSQL = bMySql ? "SELECT * FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = @table_name" :
				@"SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(@table_name) AND type in (N'U')";
			provider.AddParameter("@table_name", DbType.String, bMySql ? sTableName : QuoteName(sTableName) );
			
			DataTable dt = provider.DataTable(sSQL);
			if (dt.Rows.Count > 0)
			{
				return true;
			}
			return false;
		}

		private static string QuoteName(string sName)
		{
			return "[" + sName.Replace("]", "]]") + "]";
		}

		private static string QuoteLiteral(string sValue)
		{
			return "N'" + sValue.Replace("'", "''") + "'";
		}

		/// <summary>
		/// For the MySql provider (MariaDB) rewrites the SQL Server DDL built here and in
		/// DataObjectLinkService: [a]]b] becomes `a]b`, uniqueidentifier BINARY(16), nvarchar(n)
		/// VARCHAR(n) up to 255 and TEXT above (MariaDB caps a row's VARCHARs at 64 KB),
		/// nvarchar(MAX) LONGTEXT. Other providers get sSQL unchanged.
		/// </summary>
		internal static string AdaptDdl(Provider provider, string sSQL)
		{
			if (!provider.Name.Equals("MySql", StringComparison.OrdinalIgnoreCase))
				return sSQL;
			// Group 1 captures a bracketed name, with ]] allowed inside; group 2 captures the
			// nvarchar width. Brackets are tried first, so a word like uniqueidentifier inside a
			// name stays part of that name. Example: "[X_GUID] uniqueidentifier not null, [N]
			// nvarchar(300)" becomes "`X_GUID` BINARY(16) not null, `N` TEXT". Backticks inside a
			// name are doubled, and IgnoreCase also catches NVARCHAR(max).
			return System.Text.RegularExpressions.Regex.Replace(sSQL, @"\[((?:[^\]]|\]\])*)\]|\buniqueidentifier\b|\bnvarchar\((\d+|MAX)\)", m =>
				m.Groups[1].Success ? "`" + m.Groups[1].Value.Replace("]]", "]").Replace("`", "``") + "`"
				: !m.Groups[2].Success ? "BINARY(16)"
				: m.Groups[2].Value.Equals("MAX", StringComparison.OrdinalIgnoreCase) ? "LONGTEXT"
				: int.Parse(m.Groups[2].Value) <= 255 ? "VARCHAR(" + m.Groups[2].Value + ")" : "TEXT",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// Returns the trimmed width when it is an integer or MAX in any case: " 50 " gives "50",
		/// and "max" stays "max". Null, empty or other text throws ArgumentException, which stops
		/// the CREATE TABLE from being built.
		/// </summary>
		private static string GetColumnWidthForDB(DataObjectTypeColumn col)
		{
			string sWidth = (col.ColumnWidth ?? "").Trim();
			int nWidth;
			if (int.TryParse(sWidth, out nWidth) || sWidth.Equals("MAX", StringComparison.OrdinalIgnoreCase))
			{
				return sWidth;
			}
			throw new ArgumentException("Invalid column width: " + col.ColumnWidth);
		}

		/// <summary>
		/// Rebuilds a type's table from its current column list on the type's own connection. It
		/// drops a leftover X_OLD, renames X to X_OLD, creates X with one column per
		/// DataObjectTypeColumn, then copies every column whose name exists in both tables. X_OLD
		/// is kept. No transaction wraps these steps, so a failure after the rename can leave X
		/// missing. Returns null when it finishes.
		/// </summary>
		public DataObjectType UpdateDataObjectTypeTable(DataObjectType doType)
		{
			//Get the dbconn
			DatabaseConnectionService dbconnService = new DatabaseConnectionService(_token);
			DatabaseConnection dbconn = dbconnService.Select(doType.DatabaseConnectionSid);
			Provider provider = dbconnService.GetDatabaseConnectionProvider(dbconn);

			//EXEC sp_rename 'X', 'X_OLD' (RENAME TABLE on MySql)
			string sTable = doType.TableName.ToUpper();
			provider.Connect();

			bool bMySql = provider.Name.Equals("MySql", StringComparison.OrdinalIgnoreCase);
			// Drops any earlier X_OLD so the rename can succeed. The SQL Server form checks
			// sys.objects with the bracketed name as a literal, e.g. N'[CUST_OLD]'.
			string sSQL = bMySql ? "DROP TABLE IF EXISTS " + QuoteName(doType.TableName + "_OLD") :
				"IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(" + QuoteLiteral(QuoteName(doType.TableName + "_OLD")) + ") AND type in (N'U')) DROP TABLE " + QuoteName(doType.TableName + "_OLD");
			provider.ExecuteNonQuery(AdaptDdl(provider, sSQL));
			// The new name goes to sp_rename bare because that argument is taken literally.
			sSQL = bMySql ? "RENAME TABLE " + QuoteName(sTable) + " TO " + QuoteName(sTable + "_OLD") :
				"EXEC sp_rename " + QuoteLiteral(QuoteName(sTable)) + ", " + QuoteLiteral(sTable + "_OLD");
			provider.ExecuteNonQuery(AdaptDdl(provider, sSQL));

			//Get the column list from the data object type
			DataObjectTypeColumnService columnService = new DataObjectTypeColumnService(_token);
			// This list drives both the new table and the copy, so the values of a renamed or
			// removed column stay only in X_OLD.
			DataObjectTypeColumnList arColList = columnService.List(doType.SID);

			//Now create the new table
			sSQL = "CREATE TABLE " + QuoteName(sTable) + "( ";
			// Columns are added in the order the column service returns them. A bad width makes
			// GetColumnTypeForDB throw here, after the rename has already run.
			foreach (DataObjectTypeColumn col in arColList)
			{
				sSQL = sSQL + QuoteName(col.Name) + " " + GetColumnTypeForDB(col) + ",";
			}
			// Drops the trailing comma, e.g. "CREATE TABLE [CUST]( [A] int,[B] datetime," becomes
			// "... [B] datetime" before " )" is appended.
			sSQL = sSQL.Substring(0 , sSQL.Length - 1);
			sSQL = sSQL + " )";
			provider.ExecuteNonQuery(AdaptDdl(provider, sSQL));

			//Copy the old data over to the new table
			sSQL = "SELECT * FROM " + QuoteName(sTable + "_OLD");
			DataTable dtOldData = provider.DataTable(AdaptDdl(provider, sSQL));
			string sColumnsToCopy = "";

			
			//Compare columns for sTable_OLD and DO_DataObjectTypeColumn to know which columns to copy data from
			
			foreach (DataObjectTypeColumn col in arColList)
			{
				// Columns are matched by name only. A column whose kind changed keeps its name and
				// is still copied, leaving any conversion to the database.
				if (dtOldData.Columns.Contains(col.Name))
				{
					sColumnsToCopy = sColumnsToCopy + QuoteName(col.Name) + ",";	
				}
			}
			if (sColumnsToCopy.Length > 0)
			{
				sColumnsToCopy = sColumnsToCopy.Substring(0, sColumnsToCopy.Length - 1);

				sSQL = "INSERT INTO " + QuoteName(sTable) + "(" + sColumnsToCopy + ") SELECT " + sColumnsToCopy + " FROM " + QuoteName(sTable + "_OLD");
				provider.ExecuteNonQuery(AdaptDdl(provider, sSQL));
			}
			return null;
		}

		/// <summary>
		/// Maps a column kind to its SQL Server type (AdaptDdl gives the MySql one). Any name
		/// starting with "DOTYPE" is a uniqueidentifier reference. Unknown kinds fall back to
		/// nvarchar with a checked width. Keep this in step with GetParameterTypeForDB.
		/// </summary>
		public static string GetColumnTypeForDB(DataObjectTypeColumn col)
		{
			string sType = col.ColumnType.ToUpper();
			switch(sType)
			{
				case "STRING":
					return "nvarchar(" + GetColumnWidthForDB(col) + ")";
				case "TEXT":
					return "nvarchar(" + GetColumnWidthForDB(col) + ")";
				case "GUID":
					return "uniqueidentifier";
				case "DATETIME":
					return "datetime";
				case "INT":
					return "int";
				case "NUMBER":
					return "int";
				case "FILE":
					return "uniqueidentifier";
				case "PICTURE":
					return "uniqueidentifier"; 
				case "YESNO":
					return "nvarchar(50)";
				case "CONTACT":
					return "uniqueidentifier";
				default:
					if (sType.StartsWith("DOTYPE"))
					{
						return "uniqueidentifier";
					}
					return "nvarchar(" + GetColumnWidthForDB(col) + ")";
			}
		}

		/// <summary>
		/// Gives the DbType used to bind values for a column, kind for kind with
		/// GetColumnTypeForDB. GUID, FILE, PICTURE, CONTACT and DOTYPE kinds bind as Guid, INT and
		/// NUMBER as Int32, DATETIME as DateTime, and everything else as String. It does not read
		/// the width, so a bad width never throws here; a null ColumnType throws on ToUpper.
		/// </summary>
		public static DbType GetParameterTypeForDB(DataObjectTypeColumn col)
		{
			string sType = col.ColumnType.ToUpper();
			switch(sType)
			{
				case "STRING":
					return DbType.String;
				case "TEXT":
					return DbType.String;
				case "GUID":
					return DbType.Guid;
				case "DATETIME":
					return DbType.DateTime;
				case "INT":
					return DbType.Int32;
				case "NUMBER":
					return DbType.Int32;
				case "FILE":
					return DbType.Guid;
				case "PICTURE":
					return DbType.Guid;
				case "YESNO":
					return DbType.String;
				case "CONTACT":
					return DbType.Guid;
				default:
					if (sType.StartsWith("DOTYPE"))
					{
						return DbType.Guid;
					}
					return DbType.String;
			}
		}

		/// <summary>
		/// ID_COLUMN is selected but not mapped, because IDColumn is derived from TABLE_NAME.
		/// DATA_OBJECT_TYPE_ID must be numeric, or int.Parse throws; Select and List catch and log
		/// that.
		/// </summary>
		private DataObjectType GetDataObjectTypeFromDataRow( DataRow r)
		{
			DataObjectType dataobjtype = new DataObjectType();;

			dataobjtype.SID = ParseGuid(r["DATA_OBJECT_TYPE_GUID"]);
			dataobjtype.Name = r["DATA_OBJECT_TYPE_NAME"].ToString();
			dataobjtype.Description = r["DATA_OBJECT_TYPE_DESC"].ToString();
			dataobjtype.DatabaseConnectionSid = ParseGuid(r["DATABASE_CONNECTION_GUID"]);
			dataobjtype.TableName = r["TABLE_NAME"].ToString();
			dataobjtype.NameColumn = r["NAME_COLUMN"].ToString();
			dataobjtype.DescColumn = r["DESC_COLUMN"].ToString();
			dataobjtype.ID = int.Parse( r["DATA_OBJECT_TYPE_ID"].ToString() );
			dataobjtype._token = this._token;

			return dataobjtype;
		}

		/// <summary>
		/// Same mapping as the DataRow version, read from a data reader positioned on a row.
		/// </summary>
		private DataObjectType GetDataObjectTypeFromDataReader( IDataReader r, ArrayList schema)
		{
			DataObjectType dataobjtype = new DataObjectType();;

			dataobjtype.SID = ParseGuid(r["DATA_OBJECT_TYPE_GUID"]);
			dataobjtype.Name = r["DATA_OBJECT_TYPE_NAME"].ToString();
			dataobjtype.Description = r["DATA_OBJECT_TYPE_DESC"].ToString();
			dataobjtype.DatabaseConnectionSid = ParseGuid(r["DATABASE_CONNECTION_GUID"]);
			dataobjtype.TableName = r["TABLE_NAME"].ToString();
			dataobjtype.NameColumn = r["NAME_COLUMN"].ToString();
			dataobjtype.DescColumn = r["DESC_COLUMN"].ToString();
			dataobjtype.ID = int.Parse( r["DATA_OBJECT_TYPE_ID"].ToString() );
			dataobjtype._token = this._token;

			return dataobjtype;
		}
	}

	public class DataObjectTypeList: System.Collections.Generic.List<DataObjectType>
	{
		public DataObjectTypeList()
		{
		}
	}
}
