/*
 * Reads and writes the rows of QUESTION_ATTRIBUTE that hold a question's key/value settings. Each
 * service call builds its own DataService from the token, binds every value as a typed parameter,
 * and reads only rows whose DELETED_DATE is null. Rows become objects through
 * GetQuestionAttributeFromDataRow. Writes record an object history entry only when the statement
 * reports at least one affected row. Database errors are logged with the SQL text instead of being
 * thrown. CheckExists returns a row SID in the form that Update takes as its second argument.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Obvetro.Workflow.AppService.FormBuilder
{
    /// <summary>
    /// A key/value setting of a question (for example "DefaultText" of a display label, or
    /// "QuestionToSum", whose value is the SID of the line-item question a summary adds up).
    /// Stored in QUESTION_ATTRIBUTE.
    /// </summary>
    public class QuestionAttribute : BaseObject
    {
        private string _type;
        private string _key;
        private string _value;
        private string _questionSid;
        /// <summary>
        /// Position among the question's attributes. SelectAllAttributes sorts by it, and a null
        /// ORDINAL column reads back as 0.
        /// </summary>
        private int _ordinal;

        public QuestionAttribute()
        {
        }

        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public string QuestionSID
        {
            get { return _questionSid; }
            set { _questionSid = value; }
        }

        public int Ordinal
        {
            get { return _ordinal; }
            set { _ordinal = value; }
        }
    }

    public class QuestionAttributeList : List<QuestionAttribute>
    {
    }

    public class QuestionAttributeService : BaseService
    {
        /// <summary>
        /// The token is passed to each DataService and supplies the user ID written to CREATED_BY
        /// and MODIFIED_BY.
        /// </summary>
        public QuestionAttributeService(Token t) : base(t) { }

        /// <summary>
        /// The live attributes of a question in ORDINAL order. Errors are logged and yield an
        /// empty list.
        /// </summary>
        public QuestionAttributeList SelectAllAttributes(string question_sid)
        {
            string SQL = "SELECT QUESTION_ATTRIBUTE_GUID, QUESTION_GUID, ATTRIBUTE_KEY, ATTRIBUTE_VALUE, ATTRIBUTE_TYPE, ORDINAL, CREATED_DATE, CREATED_BY, MODIFIED_DATE, MODIFIED_BY FROM QUESTION_ATTRIBUTE WHERE QUESTION_GUID = @question_guid AND DELETED_DATE IS NULL ORDER BY ORDINAL";

            QuestionAttributeList l = new QuestionAttributeList();
            DataService ds = new DataService(_token);
            ds.Provider.AddParameter("@question_guid", DbType.Guid, question_sid);

            try
            {
                DataTable tb = ds.Provider.DataTable(SQL);
                foreach (DataRow r in tb.Rows)
                {
                    l.Add(GetQuestionAttributeFromDataRow(r));
                }
            }
            catch (Exception err)
            {
                // The catch also covers row mapping. If one row fails to map (for example, an
                // unparsable CREATED_DATE), the rows added before it stay in the list, so the
                // result can be partial rather than empty.
                LogError(err, SQL);
            }

            return l;
        }

        /// <summary>
        /// The SID of the question's live attribute with this key, or null when there is none.
        /// </summary>
        public string CheckExists(string question_sid, string key)
        {
            string result = null;
            string SQL = "SELECT QUESTION_ATTRIBUTE_GUID FROM QUESTION_ATTRIBUTE WHERE QUESTION_GUID = @question_guid AND ATTRIBUTE_KEY = @attribute_key AND DELETED_DATE IS NULL";

            DataService ds = new DataService(_token);
            ds.Provider.AddParameter("@question_guid", DbType.Guid, question_sid);
            ds.Provider.AddParameter("@attribute_key", DbType.String, key);

            try
            {
                result = ParseGuid(ds.Provider.GetScalar(SQL));
                // An empty result from ParseGuid becomes null, so callers test only for null.
                result = result == "" ? null : result;
            }
            catch (Exception err)
            {
                LogError(err, SQL);
            }

            return result;
        }

        /// <summary>
        /// An attribute without a SID gets a new one. Returns the SID whether or not the insert
        /// succeeded; a failure is only logged.
        /// </summary>
        public object Insert(QuestionAttribute attribute)
        {
            // A SID set by the caller is kept. A new one is written back onto the passed object,
            // so the caller sees it after the call.
            if (string.IsNullOrEmpty(attribute.SID))
            {
                attribute.SID = NewGuid();
            }
            // The attribute carries the service's token, as rows read through this service do.
            attribute._token = _token;

            string SQL = "INSERT INTO QUESTION_ATTRIBUTE (QUESTION_ATTRIBUTE_GUID, QUESTION_GUID, ATTRIBUTE_KEY, ATTRIBUTE_VALUE, ATTRIBUTE_TYPE, ORDINAL, CREATED_DATE, CREATED_BY) VALUES (@question_attribute_guid, @question_guid, @attribute_key, @attribute_value, @attribute_type, @ordinal, @created_date, @created_by)";

            DataService ds = new DataService(_token);
            ds.Provider.AddParameter("@question_attribute_guid", DbType.Guid, attribute.SID);
            ds.Provider.AddParameter("@question_guid", DbType.Guid, attribute.QuestionSID);
            ds.Provider.AddParameter("@attribute_key", DbType.String, attribute.Key);
            ds.Provider.AddParameter("@attribute_value", DbType.String, attribute.Value);
            ds.Provider.AddParameter("@attribute_type", DbType.String, attribute.Type);
            ds.Provider.AddParameter("@ordinal", DbType.Int32, attribute.Ordinal);
            // Only the CREATED_ fields are written. MODIFIED_DATE stays null, which
            // GetQuestionAttributeFromDataRow reads back as the default DateTime.
            ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
            ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);

            // The count stays 0 when ExecuteNonQuery throws, so a failed insert writes no history
            // entry.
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
                LogHistory(_token, attribute, ObjectHistoryAction.Insert);
            }

            return attribute.SID;
        }

        /// <summary>
        /// Writes the attribute's key, value and type to the row with the given SID (the
        /// attribute's own SID may be unset). The question and the ordinal are not changed.
        /// Returns the number of rows affected, 0 after a logged error.
        /// </summary>
        public int Update(QuestionAttribute attribute, string question_attribute_sid)
        {
            string SQL = "UPDATE QUESTION_ATTRIBUTE SET ATTRIBUTE_KEY = @attribute_key, ATTRIBUTE_VALUE = @attribute_value, ATTRIBUTE_TYPE = @attribute_type, MODIFIED_DATE = @modified_date, MODIFIED_BY = @modified_by WHERE QUESTION_ATTRIBUTE_GUID = @question_attribute_guid";

            DataService ds = new DataService(_token);
            // The row is matched only by the SID argument, with no DELETED_DATE condition, so a
            // row with a deleted date set can still be updated.
            ds.Provider.AddParameter("@question_attribute_guid", DbType.Guid, question_attribute_sid);
            ds.Provider.AddParameter("@attribute_key", DbType.String, attribute.Key);
            ds.Provider.AddParameter("@attribute_value", DbType.String, attribute.Value);
            ds.Provider.AddParameter("@attribute_type", DbType.String, attribute.Type);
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
                // History receives the attribute object as passed, whose own SID is not set from
                // question_attribute_sid.
                LogHistory(_token, attribute, ObjectHistoryAction.Update);
            }

            return iSuccess;
        }

        /// <summary>
        /// ATTRIBUTE_KEY, ATTRIBUTE_VALUE and ATTRIBUTE_TYPE go through ToString, so a null column
        /// becomes an empty string. ORDINAL and MODIFIED_DATE fall back to 0 and the default
        /// DateTime when null. CREATED_DATE is parsed unconditionally, so a null there makes
        /// DateTime.Parse throw a FormatException on an empty string.
        /// </summary>
        private QuestionAttribute GetQuestionAttributeFromDataRow(DataRow r)
        {
            QuestionAttribute a = new QuestionAttribute
            {
                SID = ParseGuid(r["QUESTION_ATTRIBUTE_GUID"]),
                QuestionSID = ParseGuid(r["QUESTION_GUID"]),
                Key = r["ATTRIBUTE_KEY"].ToString(),
                Value = r["ATTRIBUTE_VALUE"].ToString(),
                Type = r["ATTRIBUTE_TYPE"].ToString(),
                Ordinal = r["ORDINAL"] == DBNull.Value ? 0 : int.Parse(r["ORDINAL"].ToString()),
                _createdby = ParseGuid(r["CREATED_BY"]),
                _modifiedby = ParseGuid(r["MODIFIED_BY"]),
                _createddate = DateTime.Parse(r["CREATED_DATE"].ToString()),
                _modifieddate = r["MODIFIED_DATE"] == DBNull.Value ? new DateTime() : DateTime.Parse(r["MODIFIED_DATE"].ToString()),
                _token = _token
            };
            return a;
        }
    }
}
