/*
 * Reads and writes DATABASE_CONNECTION rows through a DataService opened with the caller's token,
 * and maps them to DatabaseConnection objects. It also turns a connection into a connection string
 * and a data Provider. Passwords are encrypted on Insert and Update and decrypted when a DataRow
 * is mapped, so objects read that way carry plain text. Deletes are soft: Delete stamps
 * DELETED_DATE, List skips such rows and Select does not. SQL failures are caught and passed to
 * LogError, so callers get null, 0 or a partial list instead of an exception.
 */
using System;
using System.Collections;
using System.Data;
using System.Xml.Serialization;
using Obvetro.DataService;

using Obvetro.Common;

namespace Obvetro.Workflow.AppService
{
    public class DatabaseConnectionService : BaseService
    {
        public DatabaseConnectionService(Token t) : base(t) { }

        /// <summary>
        /// Built in memory and not read from the table, with ID 0 and a fixed SID. It adds a
        /// "Custom" entry to a selection list.
        /// </summary>
        public DatabaseConnection GetCustomDatabaseConnectionForSelectList()
        {
            return new DatabaseConnection() { Name = "Custom", ID = 0, SID = "f03066a5-71e6-424a-9a71-157770232e49" };
        }

        /// <summary>
        /// Returns an unsaved connection with ID 0 and no SID. Because UseCustomConnString is
        /// "Yes", GetConnectionString returns connstring unchanged for it.
        /// </summary>
        public DatabaseConnection CreateDatabaseConnection(string provider, string connstring)
        {
            DatabaseConnection _dbconn = new DatabaseConnection() { UseCustomConnString = "Yes", CustomConnString = connstring, DBProvider= provider, ID = 0 };
            return _dbconn;
        }

        public DatabaseConnection Select(string sid)
        {
            // A null or empty sid falls back to a fixed SID. Delete refuses this same SID, and
            // GetDatabaseConnectionProvider maps it to the service's own provider.
            if (String.IsNullOrEmpty(sid))
            {
                sid = "5aa8f7c2-c0fa-4913-8df7-3a5a4430e39a";
            }

            DataService ds = new DataService(_token);
            DataTable dt = new DataTable();
            string SQL = @" SELECT DATABASE_CONNECTION_GUID, DATABASE_CONNECTION_ID, DATABASE_CONNECTION_NAME, DATABASE_CONNECTION_DESC, SERVER_NAME, DATABASE_NAME, PROVIDER, DB_USER_NAME, DB_USER_PASSWORD, USE_CONN_STRING, CONNECTION_STRING FROM DATABASE_CONNECTION " +
                           " WHERE " +
                           " DATABASE_CONNECTION_GUID = @dbconn_guid";
            ds.Provider.AddParameter("@dbconn_guid", DbType.Guid, sid);

            try
            {
                dt = ds.Provider.DataTable(SQL);
                // The query does not test DELETED_DATE, so soft-deleted rows still load. When no
                // row matches, Rows[0] throws; the exception is logged and null is returned.
                return this.GetDatabaseConnectionFromDataRow(dt.Rows[0]);
            }
            catch (Exception e)
            {
                LogError(e, SQL);

            }

            return null;
        }

        /// <summary>
        /// Returns null when the insert fails. Errors are logged, and history is written only
        /// when the row was stored.
        /// </summary>
        public object Insert(DatabaseConnection dbconn)
        {
            DataService ds = new DataService(_token);
            ds.Provider.DisposeParameters = false;
            string pw = dbconn.DBPassword;

            // A null or empty password is stored as given. Any other value is stored encrypted,
            // which is the form GetDatabaseConnectionFromDataRow decrypts.
            if (!string.IsNullOrEmpty(pw))
            {
                pw = Common.Encryption.Encrypt(pw);
            }

            string SQL = "INSERT INTO DATABASE_CONNECTION (DATABASE_CONNECTION_GUID,DATABASE_CONNECTION_ID, DATABASE_CONNECTION_NAME," +
                        " DATABASE_CONNECTION_DESC, SERVER_NAME, DATABASE_NAME, PROVIDER, DB_USER_NAME, DB_USER_PASSWORD, USE_CONN_STRING, CONNECTION_STRING," +
                        "CREATED_DATE, CREATED_BY) " +
                        "VALUES (@dbconn_guid,@dbconn_id,@dbconn_name,@dbconn_desc, @server_name, @db_name, @provider, @db_user_name, @db_user_password, " +
                        "@use_conn_string, @connection_string, @created_date, @created_by)";


            ds.Provider.AddParameter("@dbconn_guid", DbType.Guid, dbconn.SID);
            // The ID is written as supplied; this method does not generate one.
            ds.Provider.AddParameter("@dbconn_id", DbType.Int32, dbconn.ID);
            ds.Provider.AddParameter("@dbconn_name", DbType.String, dbconn.Name);
            ds.Provider.AddParameter("@dbconn_desc", DbType.String, dbconn.Description);
            ds.Provider.AddParameter("@server_name", DbType.String, dbconn.Server);
            ds.Provider.AddParameter("@db_name", DbType.String, dbconn.DatabaseName);
            ds.Provider.AddParameter("@provider", DbType.String, dbconn.DBProvider);
            ds.Provider.AddParameter("@db_user_name", DbType.String, dbconn.DBUserName);
            ds.Provider.AddParameter("@db_user_password", DbType.String, pw);
            ds.Provider.AddParameter("@use_conn_string", DbType.String, dbconn.UseCustomConnString);
            ds.Provider.AddParameter("@connection_string", DbType.String, dbconn.CustomConnString);
            // Timestamps are UTC, as in Update and Delete.
            ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
            ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
            try
            {
                ds.Provider.ExecuteNonQuery(SQL);
            }
            catch (Exception e)
            {
                LogError(e, SQL);
                return null;
            }
            BaseService.LogHistory(_token, dbconn, ObjectHistoryAction.Insert);
            // Returns the SID typed as object, so callers must cast it.
            return dbconn.SID;
        }

        /// <summary>
        /// Returns the affected row count, boxed as object. It is 0 when no row has this SID or
        /// when the statement throws. Only the columns in the SET list change; the GUID, ID and
        /// CREATED_* columns stay as inserted.
        /// </summary>
        public Object Update(DatabaseConnection dbconn)
        {
          
                DataService ds = new DataService(_token);
                ds.Provider.DisposeParameters = false;
                string pw = dbconn.DBPassword;

                // As in Insert, an empty password is written empty, so clearing DBPassword blanks
                // the stored password.
                if (!string.IsNullOrEmpty(pw))
                {
                    pw = Common.Encryption.Encrypt(pw);
                }

                string SQL = @"UPDATE DATABASE_CONNECTION 
                         SET  DATABASE_CONNECTION_NAME = @dbconn_name, 
                         DATABASE_CONNECTION_DESC = @dbconn_desc,
                         SERVER_NAME = @server_name,
                         DATABASE_NAME = @db_name,
                         PROVIDER = @provider, DB_USER_NAME = @db_user_name, DB_USER_PASSWORD = @db_user_password,
                         USE_CONN_STRING = @use_conn_string, CONNECTION_STRING = @connection_string,
                         MODIFIED_DATE = @updated_date, MODIFIED_BY = @updated_by
                         WHERE DATABASE_CONNECTION_GUID = @dbconn_guid";

                ds.Provider.AddParameter("@dbconn_guid", DbType.Guid, dbconn.SID);
                ds.Provider.AddParameter("@dbconn_name", DbType.String, dbconn.Name);
                ds.Provider.AddParameter("@dbconn_desc", DbType.String, dbconn.Description);
                ds.Provider.AddParameter("@server_name", DbType.String, dbconn.Server);
                ds.Provider.AddParameter("@db_name", DbType.String, dbconn.DatabaseName);
                ds.Provider.AddParameter("@provider", DbType.String, dbconn.DBProvider);
                ds.Provider.AddParameter("@db_user_name", DbType.String, dbconn.DBUserName);
                ds.Provider.AddParameter("@db_user_password", DbType.String, pw);
                ds.Provider.AddParameter("@use_conn_string", DbType.String, dbconn.UseCustomConnString);
                ds.Provider.AddParameter("@connection_string", DbType.String, dbconn.CustomConnString);
                ds.Provider.AddParameter("@updated_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@updated_by", DbType.Guid, _token.UserID);
                ds.Provider.DisposeParameters = true;

                int numrows = 0;
                try
                {
                    numrows = ds.Provider.ExecuteNonQuery(SQL);
                }
                catch (Exception e)
                {
                    LogError(e, SQL);
                }
                // This runs after the catch, so history is logged whatever numrows is.
                BaseService.LogHistory(_token, dbconn, ObjectHistoryAction.Update);
                return numrows;
        }

        public int Delete(DatabaseConnection dbconn)
        {
            DataService ds = new DataService(_token);
            // This check runs before any SQL, so the fixed SID is rejected with an exception
            // rather than a row count.
            if (dbconn.SID == "5aa8f7c2-c0fa-4913-8df7-3a5a4430e39a")
            {
                throw new Exception("Obvetro Internal Database Connection can not be deleted.");

            }
            // The row stays in the table: List hides it from then on, while Select can still load
            // it. The method returns 0 when no row matches or the statement throws.
            string SQL = "UPDATE DATABASE_CONNECTION " +
                        " SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by" +
                        " WHERE DATABASE_CONNECTION_GUID = @dbconn_guid";

            ds.Provider.AddParameter("@dbconn_guid", DbType.Guid, dbconn.SID);
            ds.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
            ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);

            int numrows = 0;
            try
            {
                numrows = ds.Provider.ExecuteNonQuery(SQL);
            }
            catch (Exception e)
            {
                LogError(e, SQL);

            }
            BaseService.LogHistory(_token, dbconn, ObjectHistoryAction.Delete);
            return numrows;

        }

        public DatabaseConnectionList List()
        {
            DataService ds = new DataService(_token);
            DataTable dt = new DataTable();
            DatabaseConnectionList list = new DatabaseConnectionList();

            // Only rows never soft-deleted are listed.
            string SQL = " SELECT DATABASE_CONNECTION_GUID, DATABASE_CONNECTION_ID, DATABASE_CONNECTION_NAME, DATABASE_CONNECTION_DESC, SERVER_NAME, " +
                         " DATABASE_NAME, PROVIDER, DB_USER_NAME, DB_USER_PASSWORD, USE_CONN_STRING, CONNECTION_STRING FROM DATABASE_CONNECTION" +
                         " WHERE DELETED_DATE IS NULL ";
            try
            {
                dt = ds.Provider.DataTable(SQL);
                // If mapping a row throws, for example on Int32.Parse, the loop stops and the rows
                // added so far are returned.
                foreach (DataRow r in dt.Rows)
                {
                    DatabaseConnection connection = GetDatabaseConnectionFromDataRow(r);
                    list.Add(connection);
                }
            }
            catch (Exception e)
            {
                LogError(e, SQL);

            }
            return list;
        }

        public Obvetro.DataService.Provider GetDatabaseConnectionProvider(DatabaseConnection dbconn)
        {
            // The fixed SID ignores the stored fields and uses the provider of a DataService
            // opened with the caller's token.
            if (dbconn.SID == "5aa8f7c2-c0fa-4913-8df7-3a5a4430e39a")
            {
                DataService ds = new DataService(_token);
                return ds.Provider;
            }


            string connstring = this.GetConnectionString(dbconn);
            Obvetro.DataService.Provider p = null;
            // An empty result covers two cases: custom mode with empty text, or a DBProvider that
            // is neither SQLServer nor Oracle. Either way this falls back to the service's own
            // provider.
            if (!string.IsNullOrEmpty(connstring))
            {
                p = new Obvetro.DataService.Provider(connstring, dbconn.DBProvider);
            }
            else
            {
                DataService ds = new DataService(_token);
                p = ds.Provider;
            }

            return p;
        }

        public string GetConnectionString(DatabaseConnection dbconn)
        {
            string connstring = null;
            // The test is exact and case-sensitive: "yes", "true" or null take the built form. In
            // custom mode CustomConnString is returned as is, even when empty.
            if (dbconn.UseCustomConnString == "Yes" || dbconn.UseCustomConnString == "1")
            {
                connstring = dbconn.CustomConnString;
            }
            else
            {
                // The match is against the enum member names. For example, Server "db1",
                // DatabaseName "wf", DBUserName "app" and DBPassword "pw" give
                // "server=db1;database=wf;user id=app;password=pw;".
                if (dbconn.DBProvider == Provider.enuProviders.SQLServer.ToString())
                {
                    connstring = "server=" + dbconn.Server + ";database=" + dbconn.DatabaseName + ";user id=" + dbconn.DBUserName + ";password=" + dbconn.DBPassword + ";";
                }
                else if (dbconn.DBProvider == Provider.enuProviders.Oracle.ToString())
                {
                    // This form has no DatabaseName; Server becomes the data source. For example,
                    // "orcl", "app" and "pw" give "data source=orcl;user id=app;password=pw;".
                    connstring = "data source=" + dbconn.Server + ";user id=" + dbconn.DBUserName + ";password=" + dbconn.DBPassword + ";";
                }
            }
            // Returns null when the flag is off and DBProvider matches neither branch.
            return connstring;
        }

        private DatabaseConnection GetDatabaseConnectionFromDataRow(DataRow r)
        {
            DatabaseConnection result = new DatabaseConnection();


            // DBNull.ToString() yields an empty string, so a null column skips Decrypt and stays
            // empty.
            string userPass = r["DB_USER_PASSWORD"].ToString();
            if (!string.IsNullOrEmpty(userPass))
            {
                userPass = Common.Encryption.Decrypt(userPass);
            }
            result.SID = this.ParseGuid(r["DATABASE_CONNECTION_GUID"]);
            result.Name = r["DATABASE_CONNECTION_NAME"].ToString();
            result.Description = r["DATABASE_CONNECTION_DESC"].ToString();
            result.DBProvider = r["PROVIDER"].ToString();
            result.DBUserName = r["DB_USER_NAME"].ToString();
            result.DBPassword = userPass;
            result.UseCustomConnString = r["USE_CONN_STRING"].ToString();
            result.CustomConnString = r["CONNECTION_STRING"].ToString();
            // The ID is parsed from text, so a DBNull ID column throws a FormatException, which
            // Select and List catch and log.
            result.ID = Int32.Parse(r["DATABASE_CONNECTION_ID"].ToString());
            result.Server = r["SERVER_NAME"].ToString();
            result.DatabaseName = r["DATABASE_NAME"].ToString();
            // The service token is copied in so that ObjectPermissions on the returned object
            // reflects the caller.
            result._token = this._token;

            return result;
        }

        #region GetFromDataReader
        /// <summary>
        /// Maps the same columns as GetDatabaseConnectionFromDataRow, except that DB_USER_PASSWORD
        /// is assigned as stored, without Decrypt.
        /// </summary>
        private DatabaseConnection GetDatabaseConnectionFromDataReader(IDataReader r, System.Collections.ArrayList schema)
        {
            DatabaseConnection result = new DatabaseConnection();
            result.SID = this.ParseGuid(r["DATABASE_CONNECTION_GUID"]);
            result.Name = r["DATABASE_CONNECTION_NAME"].ToString();
            result.Description = r["DATABASE_CONNECTION_DESC"].ToString();
            result.DBProvider = r["PROVIDER"].ToString();
            result.DBUserName = r["DB_USER_NAME"].ToString();
            result.DBPassword = r["DB_USER_PASSWORD"].ToString();
            result.UseCustomConnString = r["USE_CONN_STRING"].ToString();
            result.CustomConnString = r["CONNECTION_STRING"].ToString();
            result.ID = Int32.Parse(r["DATABASE_CONNECTION_ID"].ToString());
            result.Server = r["SERVER_NAME"].ToString();
            result.DatabaseName = r["DATABASE_NAME"].ToString();
            result._token = this._token;
            return result;
        }
        #endregion

    }

    /// <summary>
    /// List returns this type; it is empty when the query fails before any row is mapped.
    /// </summary>
    public class DatabaseConnectionList : System.Collections.Generic.List<DatabaseConnection>
    {
        public DatabaseConnectionList()
        { }
    }
}
