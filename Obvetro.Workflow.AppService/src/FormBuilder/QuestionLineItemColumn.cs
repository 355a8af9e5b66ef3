/*
 * Describes one column of a line-item question and provides a nested service that reads and writes
 * its QUESTION_LINEITEM_COLUMN row through parameterised SQL on a DataService. The reads (List,
 * Select, FindByLabel) append a WHERE clause to the shared SelectColumns text and pass it to
 * GetList, which turns each row into a column object. The writes (Insert, Update, Delete) catch
 * and log database errors instead of throwing. After a write that affects at least one row, they
 * log object history and touch the owning form's modified date. Deletion only stamps DELETED_DATE,
 * and the three reads filter on that.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Obvetro.Workflow.AppService.FormBuilder
{
    /// <summary>
    /// A column of a line-item (table) question. A row's answer is its cells joined by ";;" in
    /// column order, so Ordinal is the index of the column's cell. Stored in
    /// QUESTION_LINEITEM_COLUMN.
    /// </summary>
    public class QuestionLineItemColumn : BaseObject
    {
        private string _columnlabel;
        private string _columntype;
        private string _columnstyle;
        private string _columnwidth;
        private string _extraconfig;
        private string _questionSid;
        /// <summary>
        /// Holds the form GUID; after each successful write the service uses it to choose which
        /// FORM row gets a new modified date.
        /// </summary>
        private string _formsid;
        /// <summary>
        /// Read back as 0 when the stored ORDINAL is null, so such a column sorts as the first
        /// cell.
        /// </summary>
        private int _ordinal;

        public QuestionLineItemColumn()
        {
        }

        /// <summary>
        /// Keeps the caller's token on the object; Insert and the row mapper also set _token, so
        /// columns the service creates or reads carry the service's token.
        /// </summary>
        public QuestionLineItemColumn(Token t)
        {
            _token = t;
            tv = true;
        }

        public string ColumnLabel
        {
            get { return _columnlabel; }
            set { _columnlabel = value; }
        }

        public string ColumnType
        {
            get { return _columntype; }
            set { _columntype = value; }
        }

        public string ColumnStyle
        {
            get { return _columnstyle; }
            set { _columnstyle = value; }
        }

        public string ColumnWidth
        {
            get { return _columnwidth; }
            set { _columnwidth = value; }
        }

        public string ExtraConfig
        {
            get { return _extraconfig; }
            set { _extraconfig = value; }
        }

        public string QuestionSID
        {
            get { return _questionSid; }
            set { _questionSid = value; }
        }

        public string FormSID
        {
            get { return _formsid; }
            set { _formsid = value; }
        }

        public int Ordinal
        {
            get { return _ordinal; }
            set { _ordinal = value; }
        }

        /// <summary>
        /// Each instance is bound to the token given to BaseService. Every call builds a fresh
        /// DataService from that token, so parameters added for one query never carry over to the
        /// next.
        /// </summary>
        public class QuestionLineItemColumnService : BaseService
        {
            /// <summary>
            /// The trailing space lets each query append its WHERE clause directly. The selected
            /// column names must match those GetQuestionLineItemColumnFromDataRow reads, or the
            /// mapping throws and GetList logs the error.
            /// </summary>
            private const string SelectColumns = "SELECT QUESTION_LINEITEM_COLUMN_GUID, QUESTION_GUID, FORM_GUID, COLUMN_LABEL, COLUMN_TYPE, COLUMN_STYLE, COLUMN_WIDTH, EXTRA_CONFIG, ORDINAL, CREATED_DATE, CREATED_BY, MODIFIED_DATE, MODIFIED_BY FROM QUESTION_LINEITEM_COLUMN ";

            public QuestionLineItemColumnService(Token t) : base(t) { }

            public QuestionLineItemColumnList List(Question q)
            {
                // Only the question's SID is used; a null question throws before any query runs.
                return List(q.SID);
            }

            /// <summary>
            /// The live columns of a question in ORDINAL order, which is the order of the cells
            /// in a stored row. Errors are logged and yield an empty list.
            /// </summary>
            public QuestionLineItemColumnList List(string question_sid)
            {
                // The ORDER BY gives the list the same order as the cells in a stored row. For
                // example, with columns at ordinals 0 and 1, the row answer "Red;;12" puts "Red"
                // under the first column and "12" under the second.
                string SQL = SelectColumns + "WHERE QUESTION_GUID = @question_guid AND DELETED_DATE IS NULL ORDER BY ORDINAL";

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@question_guid", DbType.Guid, question_sid);

                return GetList(ds, SQL);
            }

            /// <summary>
            /// Zero or one live column. Errors are logged and yield an empty list.
            /// </summary>
            public QuestionLineItemColumnList Select(string sid)
            {
                string SQL = SelectColumns + "WHERE QUESTION_LINEITEM_COLUMN_GUID = @column_guid AND DELETED_DATE IS NULL";

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@column_guid", DbType.Guid, sid);

                return GetList(ds, SQL);
            }

            /// <summary>
            /// The question's live column with this label, or null when there is none.
            /// </summary>
            public QuestionLineItemColumn FindByLabel(string question_sid, string label)
            {
                // If several live columns share a label, the ORDER BY and the l[0] below make the
                // one with the lowest ordinal win.
                string SQL = SelectColumns + "WHERE QUESTION_GUID = @question_guid AND COLUMN_LABEL = @column_label AND DELETED_DATE IS NULL ORDER BY ORDINAL";

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@question_guid", DbType.Guid, question_sid);
                ds.Provider.AddParameter("@column_label", DbType.String, label);

                QuestionLineItemColumnList l = GetList(ds, SQL);
                // GetList also returns an empty list after a logged error, so null can mean either
                // no match or a failed query.
                return l.Count > 0 ? l[0] : null;
            }

            /// <summary>
            /// Returns the column's SID whether or not the insert succeeded; a failure is only
            /// logged. History and the form's modified date are written only when a row was
            /// inserted.
            /// </summary>
            public object Insert(QuestionLineItemColumn column)
            {
                // The column takes the service's token before LogHistory receives it.
                column._token = _token;

                string SQL = "INSERT INTO QUESTION_LINEITEM_COLUMN (QUESTION_LINEITEM_COLUMN_GUID, QUESTION_GUID, FORM_GUID, COLUMN_LABEL, COLUMN_TYPE, COLUMN_STYLE, COLUMN_WIDTH, EXTRA_CONFIG, ORDINAL, CREATED_DATE, CREATED_BY) VALUES (@column_guid, @question_guid, @form_guid, @column_label, @column_type, @column_style, @column_width, @extra_config, @ordinal, @created_date, @created_by)";

                DataService ds = new DataService(_token);
                // The column's existing SID becomes the row key; this statement does not let the
                // database generate one.
                ds.Provider.AddParameter("@column_guid", DbType.Guid, column.SID);
                ds.Provider.AddParameter("@question_guid", DbType.Guid, column.QuestionSID);
                ds.Provider.AddParameter("@form_guid", DbType.Guid, column.FormSID);
                ds.Provider.AddParameter("@column_label", DbType.String, column.ColumnLabel);
                ds.Provider.AddParameter("@column_type", DbType.String, column.ColumnType);
                ds.Provider.AddParameter("@column_style", DbType.String, column.ColumnStyle);
                ds.Provider.AddParameter("@column_width", DbType.String, column.ColumnWidth);
                ds.Provider.AddParameter("@extra_config", DbType.String, column.ExtraConfig);
                ds.Provider.AddParameter("@ordinal", DbType.Int32, column.Ordinal);
                ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);

                // The count stays 0 when ExecuteNonQuery throws, which skips the history and
                // form-date steps below.
                int iSuccess = 0;
                try
                {
                    iSuccess = ds.Provider.ExecuteNonQuery(SQL);
                }
                catch (Exception err)
                {
                    LogError(err, SQL);
                }

                if (iSuccess > 0)
                {
                    LogHistory(_token, column, ObjectHistoryAction.Insert);
                    // Marks the form as changed whenever one of its columns changes.
                    SetModifiedDate("FORM", DateTime.UtcNow, "FORM_GUID", column.FormSID);
                }

                return column.SID;
            }

            /// <summary>
            /// Writes label, type, style, width, extra config and ordinal. The question and form
            /// are not changed. Returns the number of rows affected, 0 after a logged error.
            /// </summary>
            public int Update(QuestionLineItemColumn column)
            {
                // The WHERE clause does not test DELETED_DATE, so this statement also matches a
                // soft-deleted column with this GUID.
                string SQL = "UPDATE QUESTION_LINEITEM_COLUMN SET COLUMN_LABEL = @column_label, COLUMN_TYPE = @column_type, COLUMN_STYLE = @column_style, COLUMN_WIDTH = @column_width, EXTRA_CONFIG = @extra_config, ORDINAL = @ordinal, MODIFIED_DATE = @modified_date, MODIFIED_BY = @modified_by WHERE QUESTION_LINEITEM_COLUMN_GUID = @column_guid";

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@column_guid", DbType.Guid, column.SID);
                ds.Provider.AddParameter("@column_label", DbType.String, column.ColumnLabel);
                ds.Provider.AddParameter("@column_type", DbType.String, column.ColumnType);
                ds.Provider.AddParameter("@column_style", DbType.String, column.ColumnStyle);
                ds.Provider.AddParameter("@column_width", DbType.String, column.ColumnWidth);
                ds.Provider.AddParameter("@extra_config", DbType.String, column.ExtraConfig);
                ds.Provider.AddParameter("@ordinal", DbType.Int32, column.Ordinal);
                ds.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);

                int iSuccess = 0;
                try
                {
                    iSuccess = ds.Provider.ExecuteNonQuery(SQL);
                }
                catch (Exception err)
                {
                    LogError(err, SQL);
                }

                if (iSuccess > 0)
                {
                    LogHistory(_token, column, ObjectHistoryAction.Update);
                    // The FormSID on the caller's object, not the one stored in the row, chooses
                    // which form is touched.
                    SetModifiedDate("FORM", DateTime.UtcNow, "FORM_GUID", column.FormSID);
                }

                return iSuccess;
            }

            /// <summary>
            /// Soft delete: sets DELETED_DATE, so List, Select and FindByLabel skip the column from
            /// then on. Returns the number of rows affected, 0 after a logged error.
            /// </summary>
            public int Delete(QuestionLineItemColumn column)
            {
                // The clause does not check for an earlier deletion, so deleting twice moves
                // DELETED_DATE forward and logs a second Delete history entry.
                string SQL = "UPDATE QUESTION_LINEITEM_COLUMN SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by WHERE QUESTION_LINEITEM_COLUMN_GUID = @column_guid";

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@column_guid", DbType.Guid, column.SID);
                ds.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);

                int iSuccess = 0;
                try
                {
                    iSuccess = ds.Provider.ExecuteNonQuery(SQL);
                }
                catch (Exception err)
                {
                    LogError(err, SQL);
                }

                if (iSuccess > 0)
                {
                    LogHistory(_token, column, ObjectHistoryAction.Delete);
                    SetModifiedDate("FORM", DateTime.UtcNow, "FORM_GUID", column.FormSID);
                }

                return iSuccess;
            }

            /// <summary>
            /// Shared by the three reads; the caller must add the query's parameters to ds before
            /// calling. If one row fails to map, the rows already added are kept, the rest are
            /// dropped, and the error is logged.
            /// </summary>
            private QuestionLineItemColumnList GetList(DataService ds, string SQL)
            {
                QuestionLineItemColumnList l = new QuestionLineItemColumnList();

                try
                {
                    DataTable tb = ds.Provider.DataTable(SQL);
                    foreach (DataRow r in tb.Rows)
                    {
                        l.Add(GetQuestionLineItemColumnFromDataRow(r));
                    }
                }
                catch (Exception err)
                {
                    LogError(err, SQL);
                }

                return l;
            }

            private QuestionLineItemColumn GetQuestionLineItemColumnFromDataRow(DataRow r)
            {
                // DBNull.ToString() yields an empty string, so null text columns become "" rather
                // than null. A null MODIFIED_DATE becomes default(DateTime). CREATED_DATE has no
                // null check: a null value gives "" to DateTime.Parse, which throws, and GetList
                // catches and logs the error.
                QuestionLineItemColumn c = new QuestionLineItemColumn
                {
                    SID = ParseGuid(r["QUESTION_LINEITEM_COLUMN_GUID"]),
                    QuestionSID = ParseGuid(r["QUESTION_GUID"]),
                    FormSID = ParseGuid(r["FORM_GUID"]),
                    ColumnLabel = r["COLUMN_LABEL"].ToString(),
                    ColumnType = r["COLUMN_TYPE"].ToString(),
                    ColumnStyle = r["COLUMN_STYLE"].ToString(),
                    ColumnWidth = r["COLUMN_WIDTH"].ToString(),
                    ExtraConfig = r["EXTRA_CONFIG"].ToString(),
                    Ordinal = r["ORDINAL"] == DBNull.Value ? 0 : int.Parse(r["ORDINAL"].ToString()),
                    _createdby = ParseGuid(r["CREATED_BY"]),
                    _modifiedby = ParseGuid(r["MODIFIED_BY"]),
                    _createddate = DateTime.Parse(r["CREATED_DATE"].ToString()),
                    _modifieddate = r["MODIFIED_DATE"] == DBNull.Value ? new DateTime() : DateTime.Parse(r["MODIFIED_DATE"].ToString()),
                    _token = _token
                };
                return c;
            }
        }
    }

    /// <summary>
    /// The list type every service read returns.
    /// </summary>
    public class QuestionLineItemColumnList : List<QuestionLineItemColumn>
    {
    }
}
