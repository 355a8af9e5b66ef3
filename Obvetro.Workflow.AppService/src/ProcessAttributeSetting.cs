/*
 * Describes the attributes defined for a process (key, type text and ordinal) and persists them in
 * PROCESS_ATTRIBUTE_SETTING through a separate service class. Reads map rows to objects through
 * GetProcessAttrFromDataRow. Writes bind named parameters on a new DataService and return either
 * the affected-row count or, on failure, the exception message, so callers must check the returned
 * object's type. Deletes are soft, stamping DELETED_DATE and DELETED_BY; Exists and List skip such
 * rows, while Select does not. AddEmailAttributesToProcess uses Exists and then Insert to give a
 * process a fixed set of mail-related attributes without duplicating live keys.
 */
using System;
using System.Data;
using System.Xml.Serialization;
using Obvetro;
using System.Collections.Generic;
using System.Web.Services;
namespace Obvetro.Workflow.AppService
{

    public class ProcessAttributeSetting : BaseObject
    {
        /// <summary>
        /// In AddEmailAttributesToProcess, _type receives values such as datetime and multifile,
        /// while _key receives names such as Subject.
        /// </summary>
        private string _type;
        private string _key;
        private string _process_sid;
        private int _ordinal;

        public ProcessAttributeSetting()
        {

        }
        /// <summary>
        /// Argument order is process, type, key, ordinal, with type before key, and
        /// AddEmailAttributesToProcess depends on this order.
        /// </summary>
        public ProcessAttributeSetting(string process_sid, string type, string key, int ordinal)
        {
            _process_sid = process_sid;
            _type = type;
            _key = key;
            _ordinal = ordinal;
        }

        /// <summary>
        /// Initialize a ProcessAttributeSetting object with Token
        /// </summary>
        /// <param name="t">Reference to a Token object</param>
        public ProcessAttributeSetting(Token t)
        {
            // Only this constructor stores a token; the other two leave it unset.
            _token = t;
            tv = true;
        }
        public string ProcessSID
        {
            get
            {
                return _process_sid;
            }
            set
            {
                _process_sid = value;
            }
        }
        public string Key
        {
            get
            {
                return _key;
            }
            set
            {
                _key = value;
            }
        }
        public string Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }
        public int Ordinal
        {
            get
            {
                return _ordinal;
            }
            set
            {
                _ordinal = value;
            }

        }


    }

    /// <summary>
	/// Contains a list of ProcessAttributeSetting objects
	/// </summary>
	public class ProcessAttributeSettingList : System.Collections.Generic.List<ProcessAttributeSetting>
	{
        public ProcessAttributeSettingList()
		{}
    }

    /// <summary>
    /// Every method creates its own DataService from the service token, so each call binds its own
    /// parameters and runs on its own.
    /// </summary>
    public class ProcessAttributeSettingService : BaseService
    {
        public ProcessAttributeSettingService(Token t) : base(t) { }

        /// <summary>
        /// Returns null when no row matches or the query fails. Soft-deleted rows are still found
        /// because there is no DELETED_DATE filter.
        /// </summary>
        public ProcessAttributeSetting Select(string process_attribute_sid)
        {
            string sql = @"SELECT PROCESS_ATTRIBUTE_SETTING_GUID, PROCESS_GUID, ATTRIBUTE_KEY,  
                        ATTRIBUTE_TYPE, ORDINAL
                        FROM PROCESS_ATTRIBUTE_SETTING 
                        WHERE PROCESS_ATTRIBUTE_SETTING_GUID = @process_attribute_guid";
            DataService db = new DataService(_token);
            DataTable dt = new DataTable();
            ProcessAttributeSetting processAttribute = null;
            db.Provider.AddParameter("@process_attribute_guid", DbType.Guid, process_attribute_sid);
            try
            {
                dt = db.Provider.DataTable(sql);
                if (dt.Rows.Count > 0)
                {
                    processAttribute = GetProcessAttrFromDataRow(dt.Rows[0]);
                }
            }
            catch (Exception e)
            {
                LogError(e, sql);
            }
            return processAttribute;
        }

        /// <summary>
        /// Checks only process and key among live rows. Soft-deleted rows do not count as
        /// existing, so a deleted key can be re-added through AddEmailAttributesToProcess.
        /// </summary>
        public bool Exists(string process_sid, string key)
        {
            string sql = @"SELECT PROCESS_ATTRIBUTE_SETTING_GUID, PROCESS_GUID, ATTRIBUTE_KEY,  
                        ATTRIBUTE_TYPE, ORDINAL
                        FROM PROCESS_ATTRIBUTE_SETTING 
                        WHERE PROCESS_GUID = @process_guid AND ATTRIBUTE_KEY = @attribute_key AND DELETED_DATE IS NULL";
            DataService db = new DataService(_token);
            DataTable dt = new DataTable();
            db.Provider.AddParameter("@process_guid", DbType.Guid, process_sid);
            db.Provider.AddParameter("@attribute_key", DbType.String, key);

            try
            {
                // Any matching live row counts as existing. A query failure is logged and reported
                // as false, which makes AddEmailAttributesToProcess attempt an insert.
                dt = db.Provider.DataTable(sql);
                if (dt.Rows.Count > 0)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                LogError(e, sql);
            }
            return false;
        }

        public ProcessAttributeSettingList List(string process_id)
        {
            string sql = @"SELECT PROCESS_ATTRIBUTE_SETTING_GUID, PROCESS_GUID, ATTRIBUTE_KEY,  
                        ATTRIBUTE_TYPE, ORDINAL
                        FROM PROCESS_ATTRIBUTE_SETTING 
                        WHERE PROCESS_GUID = @process_guid AND DELETED_DATE IS NULL ";
            ProcessAttributeSettingList processAttributes = new ProcessAttributeSettingList();

            DataService db = new DataService(_token);
            DataTable dt = new DataTable();
            // The base query ends with a space, so the appended ORDER BY forms a valid statement,
            // and rows come back sorted by ORDINAL ascending.
            sql += "ORDER BY ORDINAL";
            db.Provider.AddParameter("@process_guid", DbType.Guid, process_id);

            try
            {
                dt = db.Provider.DataTable(sql);
                foreach (DataRow r in dt.Rows)
                {
                    ProcessAttributeSetting p = GetProcessAttrFromDataRow(r);
                    processAttributes.Add(p);
                }
            }
            catch (Exception e)
            {
                LogError(e, sql);
            }

            // After a failed query or an unparsable ORDINAL, the list holds whatever rows were
            // mapped before the exception.
            return processAttributes;
        }

        /// <summary>
        /// Returns the affected-row count as a boxed int on success, or the exception message
        /// string on failure. The row key is taken from processAttribute.SID as given.
        /// </summary>
        public object Insert(ProcessAttributeSetting processAttribute)
        {
            object i = 0;
            DataService db = new DataService(_token);
            string sql = @"INSERT INTO PROCESS_ATTRIBUTE_SETTING
                         (PROCESS_ATTRIBUTE_SETTING_GUID,PROCESS_GUID, ATTRIBUTE_KEY, 
                          ATTRIBUTE_TYPE, ORDINAL, CREATED_DATE, CREATED_BY)
                      VALUES(@process_attribute_guid,@process_guid, 
                      @keyid, @type, @ordinal, @created_date, @created_by)";

            db.Provider.AddParameter("@process_attribute_guid", DbType.Guid, processAttribute.SID);
            db.Provider.AddParameter("@process_guid", DbType.Guid, processAttribute.ProcessSID);
            db.Provider.AddParameter("@keyid", DbType.String, processAttribute.Key);
            db.Provider.AddParameter("@type", DbType.String, processAttribute.Type);
            db.Provider.AddParameter("@ordinal", DbType.Int32, processAttribute.Ordinal);
            db.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
            db.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);

            try
            {
                i = db.Provider.ExecuteNonQuery(sql);
            }
            catch (Exception e)
            {
                LogError(e, sql);
                i = e.Message;
            }

            return i;
        }

        /// <summary>
        /// Each setting is updated through its own DataService and only the last Update's result is
        /// returned. An empty list returns 0, and an earlier failure is not reported if a later
        /// update succeeds.
        /// </summary>
        public object UpdateList(ProcessAttributeSettingList processAttributes)
        {
            object i = 0;
            foreach (ProcessAttributeSetting pa in processAttributes)
            {
                i = this.Update(pa);
            }

            return i;
        }
        public object Update(ProcessAttributeSetting processAttribute)
        {
            object i = 0;
            DataService db = new DataService(_token);
            // PROCESS_GUID is not in the SET list, so an update never moves a setting to another
            // process. With no DELETED_DATE filter, deleted rows are updated too.
            string sql = @"UPDATE PROCESS_ATTRIBUTE_SETTING 
                        SET ATTRIBUTE_KEY = @keyid,
                        ATTRIBUTE_TYPE =  @type, 
                        ORDINAL = @ordinal, 
                        MODIFIED_DATE = @modified_date, 
                        MODIFIED_BY = @modified_by
                      WHERE PROCESS_ATTRIBUTE_SETTING_GUID = @process_attribute_guid";
            db.Provider.AddParameter("@process_attribute_guid", DbType.Guid, processAttribute.SID);
            db.Provider.AddParameter("@keyid", DbType.String, processAttribute.Key);
            db.Provider.AddParameter("@type", DbType.String, processAttribute.Type);
            db.Provider.AddParameter("@ordinal", DbType.Int32, processAttribute.Ordinal);
            db.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
            db.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);

            try
            {
                i = db.Provider.ExecuteNonQuery(sql);
            }
            catch (Exception e)
            {
                LogError(e, sql);
                i = e.Message;
            }

            return i;
        }

        public void AddEmailAttributesToProcess(string process_sid)
        {
            // The two arrays are parallel: index i pairs a key in attrType with its type text in
            // attrValue, and i also becomes the ordinal.
            string[] attrType = {"Received", "From", "Subject", "Body", "Attachments", "To"};
            string[] attrValue ={"datetime", "string", "string", "string", "multifile", "string"};

            for (int i = 0; i < attrType.Length; i++)
            {
                if (!Exists(process_sid, attrType[i]))
                {
                    // attrValue fills the type slot and attrType fills the key slot. For i = 0
                    // this creates key Received, type datetime, ordinal 0. A key that already
                    // exists live is skipped, leaving its ordinal as it was, and Insert's result
                    // is not checked.
                    ProcessAttributeSetting attribute = new ProcessAttributeSetting(process_sid, attrValue[i], attrType[i], i);
                    Insert(attribute);
                }
            }
        }

        public object DeleteAttributesForProcess(string process_id)
        {
            object i = 0;
            DataService db = new DataService(_token);
            db.Provider.DisposeParameters = false;
            // Only live rows are stamped, so settings deleted earlier keep their original deletion
            // date and user. The result is the number of rows stamped, or the exception message.
            string sql = @"UPDATE PROCESS_ATTRIBUTE_SETTING 
                        SET DELETED_DATE = @deleted_date, 
                        DELETED_BY = @deleted_by
                         WHERE PROCESS_GUID = @process_guid AND DELETED_DATE IS NULL";

            db.Provider.AddParameter("@process_guid", DbType.Guid, process_id);
            db.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
            db.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);

            try
            {
                i = db.Provider.ExecuteNonQuery(sql);
            }
            catch (Exception e)
            {
                LogError(e, sql);
                i = e.Message;
            }

            return i;
        }

        public object Delete(ProcessAttributeSetting processAttribute)
        {
            object i = 0;
            DataService db = new DataService(_token);
            db.Provider.DisposeParameters = false;
            // Unlike DeleteAttributesForProcess, this has no DELETED_DATE IS NULL condition, so
            // deleting an already deleted setting overwrites its deletion stamp.
            string sql = @"UPDATE PROCESS_ATTRIBUTE_SETTING 
                            SET DELETED_DATE = @deleted_date, 
                            DELETED_BY = @deleted_by
                           WHERE PROCESS_ATTRIBUTE_SETTING_GUID = @process_attribute_guid";

            db.Provider.AddParameter("@process_attribute_guid", DbType.Guid, processAttribute.SID);
            db.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
            db.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);


            try
            {
                i = db.Provider.ExecuteNonQuery(sql);
            }
            catch (Exception e)
            {
                LogError(e, sql);
                i = e.Message;
            }

            return i;
        }

        /// <summary>
        /// Builds the object with the parameterless constructor, so no token is attached. GUID
        /// columns go through ParseGuid, and text columns go through ToString, which turns a null
        /// into an empty string.
        /// </summary>
        private ProcessAttributeSetting GetProcessAttrFromDataRow(DataRow r)
        {
            ProcessAttributeSetting processAttribute = new ProcessAttributeSetting();
            processAttribute.SID = ParseGuid(r["PROCESS_ATTRIBUTE_SETTING_GUID"]);
            processAttribute.ProcessSID = ParseGuid(r["PROCESS_GUID"]);
            processAttribute.Type = r["ATTRIBUTE_TYPE"].ToString();
            processAttribute.Key = r["ATTRIBUTE_KEY"].ToString();
            // int.Parse throws on a null or non-numeric ORDINAL, and Select and List catch and log
            // that inside their own try blocks.
            processAttribute.Ordinal = int.Parse(r["ORDINAL"].ToString());

            return processAttribute;
        }

    }
}
