/*
 * Reads and writes the column definitions of record types in DATA_OBJECT_TYPE_COLUMN through a
 * DataService built from the service's token. List and Select share one SELECT column list and one
 * reader, GetList, which maps each row to a DataObjectTypeColumn that carries the service's token.
 * Insert, Update and Delete each bind their parameters and run one statement. None of them throws:
 * each logs its error instead, and writes a history record only when a row was affected. Each
 * write stamps the current UTC time and the token's user id.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Obvetro.Workflow.AppService
{
    public class DataObjectTypeColumnList : List<DataObjectTypeColumn>
    {
    }

    /// <summary>
    /// Service for the column definitions of record types, stored in DATA_OBJECT_TYPE_COLUMN on
    /// the service's default connection. The record type's own table is built from these rows by
    /// DataObjectTypeService.UpdateDataObjectTypeTable.
    /// </summary>
    public class DataObjectTypeColumnService : BaseService
    {
        /// <summary>
        /// Ends in a space so a WHERE clause can be appended directly. DELETED_DATE is not
        /// selected, so it is only ever used as a filter.
        /// </summary>
        private const string SelectColumns = @"SELECT DATA_OBJECT_TYPE_COLUMN_GUID, DATA_OBJECT_TYPE_GUID, COLUMN_NAME, COLUMN_LABEL, COLUMN_TYPE, COLUMN_WIDTH,
                            REQUIRED, MANDATORY_COLUMN, SHOW_ON_FORM, EXTRA_CONFIG, ORDINAL, CREATED_DATE, CREATED_BY, MODIFIED_DATE, MODIFIED_BY
                            FROM DATA_OBJECT_TYPE_COLUMN ";

        /// <summary>
        /// The token opens every connection and supplies the user id stamped on writes.
        /// </summary>
        public DataObjectTypeColumnService(Token t) : base(t) { }

        /// <summary>
        /// The live columns of a record type in ORDINAL order. Errors are logged and yield an
        /// empty list.
        /// </summary>
        public DataObjectTypeColumnList List(string dataobjtype_sid)
        {
            // Soft-deleted columns are left out. Rows with equal ORDINAL come back in no set
            // order.
            string sSQL = SelectColumns + "WHERE DATA_OBJECT_TYPE_GUID = @dataobjtype_guid AND DELETED_DATE IS NULL ORDER BY ORDINAL";

            DataService ds = new DataService(_token);
            // The parameter goes on this DataService's provider because GetList runs the statement
            // on that same provider.
            ds.Provider.AddParameter("@dataobjtype_guid", DbType.Guid, dataobjtype_sid);

            return GetList(ds, sSQL);
        }

        /// <summary>
        /// Zero or one live column. Errors are logged and yield an empty list.
        /// </summary>
        public DataObjectTypeColumnList Select(string sid)
        {
            // A deleted SID and an unknown SID both give an empty list.
            string sSQL = SelectColumns + "WHERE DATA_OBJECT_TYPE_COLUMN_GUID = @column_guid AND DELETED_DATE IS NULL";

            DataService ds = new DataService(_token);
            ds.Provider.AddParameter("@column_guid", DbType.Guid, sid);

            return GetList(ds, sSQL);
        }

        /// <summary>
        /// A failed insert is only logged; the SID is returned either way.
        /// </summary>
        public object Insert(DataObjectTypeColumn col)
        {
            // The MODIFIED_* and DELETED_* columns are left out, so they start NULL. That is what
            // the DELETED_DATE IS NULL filter and the reader's MODIFIED_DATE check rely on.
            string sSQL = @"INSERT INTO DATA_OBJECT_TYPE_COLUMN
                            (DATA_OBJECT_TYPE_COLUMN_GUID, DATA_OBJECT_TYPE_GUID, COLUMN_NAME, COLUMN_LABEL, COLUMN_TYPE, COLUMN_WIDTH,
                            REQUIRED, MANDATORY_COLUMN, SHOW_ON_FORM, EXTRA_CONFIG, ORDINAL, CREATED_DATE, CREATED_BY)
                            VALUES (@column_guid, @dataobjtype_guid, @column_name, @column_label, @column_type, @column_width,
                            @required, @mandatory_column, @show_on_form, @extra_config, @ordinal, @created_date, @created_by)";

            DataService ds = new DataService(_token);
            // Reading col.SID makes a GUID when none was set. The same value is then returned at
            // the end.
            ds.Provider.AddParameter("@column_guid", DbType.Guid, col.SID);
            ds.Provider.AddParameter("@dataobjtype_guid", DbType.Guid, col.DataObjectTypeSID);
            ds.Provider.AddParameter("@column_name", DbType.String, col.Name);
            ds.Provider.AddParameter("@column_label", DbType.String, col.ColumnLabel);
            ds.Provider.AddParameter("@column_type", DbType.String, col.ColumnType);
            ds.Provider.AddParameter("@column_width", DbType.String, col.ColumnWidth);
            // These three flags are bound and read back as text, so whatever string the object
            // holds is stored.
            ds.Provider.AddParameter("@required", DbType.String, col.Required);
            ds.Provider.AddParameter("@mandatory_column", DbType.String, col.MandatoryColumn);
            ds.Provider.AddParameter("@show_on_form", DbType.String, col.ShowOnForm);
            ds.Provider.AddParameter("@extra_config", DbType.String, col.ExtraConfig);
            ds.Provider.AddParameter("@ordinal", DbType.Int32, col.Ordinal);
            ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
            ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);

            int nRecsAffected = 0;
            try
            {
                // On an exception nRecsAffected stays 0, so no history is written.
                nRecsAffected = ds.Provider.ExecuteNonQuery(sSQL);
            }
            catch (Exception ex)
            {
                LogError(ex, sSQL);
            }

            if (nRecsAffected > 0)
            {
                LogHistory(_token, col, ObjectHistoryAction.Insert);
            }

            // Returned even when the insert failed, so the return value does not show whether the
            // row exists.
            return col.SID;
        }

        /// <summary>
        /// Writes every field except the record type. Returns the number of rows affected, 0
        /// after a logged error.
        /// </summary>
        public int Update(DataObjectTypeColumn col)
        {
            // DATA_OBJECT_TYPE_GUID and the CREATED_* columns are not touched, so a column cannot
            // move to another record type. There is no DELETED_DATE filter, so a soft-deleted
            // column is still updated.
            string sSQL = @"UPDATE DATA_OBJECT_TYPE_COLUMN
                            SET COLUMN_NAME = @column_name, COLUMN_LABEL = @column_label, COLUMN_TYPE = @column_type,
                            COLUMN_WIDTH = @column_width, REQUIRED = @required, MANDATORY_COLUMN = @mandatory_column,
                            SHOW_ON_FORM = @show_on_form, EXTRA_CONFIG = @extra_config, ORDINAL = @ordinal,
                            MODIFIED_DATE = @modified_date, MODIFIED_BY = @modified_by
                            WHERE DATA_OBJECT_TYPE_COLUMN_GUID = @column_guid";

            DataService ds = new DataService(_token);
            ds.Provider.AddParameter("@column_guid", DbType.Guid, col.SID);
            ds.Provider.AddParameter("@column_name", DbType.String, col.Name);
            ds.Provider.AddParameter("@column_label", DbType.String, col.ColumnLabel);
            ds.Provider.AddParameter("@column_type", DbType.String, col.ColumnType);
            ds.Provider.AddParameter("@column_width", DbType.String, col.ColumnWidth);
            ds.Provider.AddParameter("@required", DbType.String, col.Required);
            ds.Provider.AddParameter("@mandatory_column", DbType.String, col.MandatoryColumn);
            ds.Provider.AddParameter("@show_on_form", DbType.String, col.ShowOnForm);
            ds.Provider.AddParameter("@extra_config", DbType.String, col.ExtraConfig);
            ds.Provider.AddParameter("@ordinal", DbType.Int32, col.Ordinal);
            ds.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
            ds.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);

            int nRecsAffected = 0;
            try
            {
                nRecsAffected = ds.Provider.ExecuteNonQuery(sSQL);
            }
            catch (Exception ex)
            {
                LogError(ex, sSQL);
            }

            if (nRecsAffected > 0)
            {
                LogHistory(_token, col, ObjectHistoryAction.Update);
            }

            // 0 means either no row had that SID or an error was logged.
            return nRecsAffected;
        }

        /// <summary>
        /// Soft delete: only sets DELETED_DATE and DELETED_BY. The record type's table keeps the
        /// column until it is rebuilt.
        /// </summary>
        public int Delete(DataObjectTypeColumn col)
        {
            // There is no DELETED_DATE filter, so deleting an already deleted column overwrites
            // its deleted stamp and user.
            string sSQL = @"UPDATE DATA_OBJECT_TYPE_COLUMN
                            SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by WHERE DATA_OBJECT_TYPE_COLUMN_GUID = @column_guid";

            DataService ds = new DataService(_token);
            ds.Provider.AddParameter("@column_guid", DbType.Guid, col.SID);
            ds.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
            ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);

            int nRecsAffected = 0;
            try
            {
                nRecsAffected = ds.Provider.ExecuteNonQuery(sSQL);
            }
            catch (Exception ex)
            {
                LogError(ex, sSQL);
            }

            if (nRecsAffected > 0)
            {
                LogHistory(_token, col, ObjectHistoryAction.Delete);
            }

            return nRecsAffected;
        }

        /// <summary>
        /// Shared by List and Select. The caller must have bound every parameter that sSQL uses on
        /// ds.
        /// </summary>
        private DataObjectTypeColumnList GetList(DataService ds, string sSQL)
        {
            DataObjectTypeColumnList arr = new DataObjectTypeColumnList();

            try
            {
                // All rows are loaded into the table before any of them is mapped.
                DataTable dt = ds.Provider.DataTable(sSQL);
                foreach (DataRow r in dt.Rows)
                {
                    arr.Add(GetDataObjectTypeColumnFromDataRow(r));
                }
            }
            catch (Exception ex)
            {
                // If a row fails to map, the rows mapped before it stay in the returned list and
                // the rest are dropped.
                LogError(ex, sSQL);
            }

            return arr;
        }

        /// <summary>
        /// A missing width stays null (callers treat null as "use the default width").
        /// </summary>
        private DataObjectTypeColumn GetDataObjectTypeColumnFromDataRow(DataRow r)
        {
            DataObjectTypeColumn col = new DataObjectTypeColumn();

            col.SID = ParseGuid(r["DATA_OBJECT_TYPE_COLUMN_GUID"]);
            col.DataObjectTypeSID = ParseGuid(r["DATA_OBJECT_TYPE_GUID"]);
            col.Name = r["COLUMN_NAME"].ToString();
            col.ColumnLabel = r["COLUMN_LABEL"].ToString();
            col.ColumnType = r["COLUMN_TYPE"].ToString();
            // NULL becomes null rather than an empty string, so callers can tell an unset width
            // from an empty one.
            col.ColumnWidth = r["COLUMN_WIDTH"] == DBNull.Value ? null : r["COLUMN_WIDTH"].ToString();
            col.Required = r["REQUIRED"].ToString();
            col.MandatoryColumn = r["MANDATORY_COLUMN"].ToString();
            col.ShowOnForm = r["SHOW_ON_FORM"].ToString();
            col.ExtraConfig = r["EXTRA_CONFIG"].ToString();
            // A NULL ORDINAL becomes 0. Otherwise the value is parsed from its text, so 3 in the
            // database gives 3.
            col.Ordinal = r["ORDINAL"] == DBNull.Value ? 0 : int.Parse(r["ORDINAL"].ToString());
            col.CreatedBy = ParseGuid(r["CREATED_BY"]);
            col.ModifiedBy = ParseGuid(r["MODIFIED_BY"]);
            // CREATED_DATE must not be NULL. DateTime.Parse of the empty text throws, and GetList
            // logs the error and stops there.
            col.CreatedDate = DateTime.Parse(r["CREATED_DATE"].ToString());
            // new DateTime() equals DateTime.MinValue, the unset value. StampUTC leaves it as it
            // is, and CultureFormat turns it into an empty ModifiedDateF.
            col.ModifiedDate = r["MODIFIED_DATE"] == DBNull.Value ? new DateTime() : DateTime.Parse(r["MODIFIED_DATE"].ToString());
            // With the token set, the column's CultureFormat uses the user's time zone and
            // culture. Its ID getter can also draw from a sequence when _seqcolumn is set.
            col._token = _token;

            return col;
        }
    }
}
