/*
 * Holds one stored answer or field value of a workflow task recipient, and reads and writes those
 * values in the INSTANCE_DATA table, keeping values over 2000 UTF-8 bytes in INSTANCE_DATA_EXT.
 * The nested service builds a DataService from its token for each call, binds named parameters and
 * runs SQL. Reads go through GetInstanceTaskDataFromDataRow, which also fetches the extended text
 * when a row is flagged. Save chooses per item between soft delete, insert and Update, then writes
 * the extended text. Both write paths pass values through GetValueForDatabase, so form dates are
 * stored as yyyy-MM-dd, and the listing methods reformat date values for display.
 */
using Obvetro.Workflow.AppService;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Carries one task data value plus the keys that tie it to an instance task, a recipient task,
    /// a task definition and an optional object and role; the DBColumn attributes on some
    /// properties name the matching INSTANCE_DATA column.
    /// </summary>
    [Report("Task Data")]
    public class InstanceTaskData : BaseObject
    {
        #region Properties
        private DataType _datatype;
        private string _label;
        /// <summary>
        /// _datasid starts as an empty string, while the other string fields start as null.
        /// </summary>
        private string _datasid = string.Empty;
        private string _dataid;
        private string _dataclientid;
        private string _value;
        private string _ireciptask_sid;
        private string _itask_sid;
        private string _task_sid;
        private string _object_sid;
        private int _object_id;
        private int _itask_id;
        private int _ireciptask_id;
        private string _object_type;
        private string _user_sid;
        private string _role_sid;
        private string _property;
        private string _meta1;
        private string _meta2;
        private string _question_type;
        private int _iteration;
        /// <summary>
        /// Delete and HideView default to false; Save reads Delete to soft-delete the item instead
        /// of writing it, and reads HideView to decide whether DATA_HIDE is stored.
        /// </summary>
        private bool _delete = false;
        private bool _hideview = false;
        private int _ordinal;
        private TaskState _taskstate;
        /// <summary>
        /// Set by the Value setter and by the row mappers; it tells the service whether the full
        /// text belongs in INSTANCE_DATA_EXT instead of DATA_VALUE.
        /// </summary>
        private bool _value_ext;

        public InstanceTaskData()
        {
        }

        public string InstanceRecipTaskSID
        {
            get { return _ireciptask_sid; }
            set { _ireciptask_sid = value; }
        }
        public string InstanceTaskSID
        {
            get { return _itask_sid; }
            set { _itask_sid = value; }
        }
        public int InstanceTaskID
        {
            get { return _itask_id; }
            set { _itask_id = value; }
        }
        public int InstanceRecipTaskID
        {
            get { return _ireciptask_id; }
            set { _ireciptask_id = value; }
        }
        public string TaskSID
        {
            get { return _task_sid; }
            set { _task_sid = value; }
        }
        public string ObjectSID
        {
            get { return _object_sid; }
            set { _object_sid = value; }
        }
        [Report("Object ID", 40)]
        [DBColumn("OBJECT_ID")]
        public int ObjectID
        {
            get { return _object_id; }
            set { _object_id = value; }
        }
        public string ObjectType
        {
            get { return _object_type; }
            set { _object_type = value; }
        }
        public string QuestionType
        {
            get { return _question_type; }
            set { _question_type = value; }
        }
        public string RoleSID
        {
            // An empty role is reported as null, so Save writes a null ROLE_GUID and
            // ListByRecipient treats the question as visible to everyone.
            get { if (_role_sid == "") { return null; } else { return _role_sid; } }
            set { _role_sid = value; }
        }
        [Report("Task Data Type", 70)]
        [DBColumn("DATA_PROPERTY")]
        public string Property
        {
            get { return _property; }
            set { _property = value; }
        }
        [Report("Field ID", 40)]
        [DBColumn("DATA_ID")]
        public string DataID
        {
            get { return _dataid; }
            set { _dataid = value; }
        }
        public string DataSID
        {
            get { return _datasid; }
            set { _datasid = value; }
        }
        [Report("Field Client ID", 40)]
        [DBColumn("DATA_CLIENT_ID")]
        public string DataClientID
        {
            get { return _dataclientid; }
            set { _dataclientid = value; }
        }
        [Report("Field Label", 200)]
        [DBColumn("DATA_LABEL")]
        public string Label
        {
            get { return _label; }
            set { _label = value; }
        }
        [Report("Value", 200)]
        [DBColumn("DATA_VALUE")]
        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;

                // Every assignment recomputes ValueExt from the UTF-8 size, not the character
                // count: 1000 two-byte characters make 2000 bytes and stay inline, while 1001 of
                // them make 2002 bytes and set ValueExt. A null value counts as 0 bytes and clears
                // the flag.
                if (ByteCount(value) > 2000)
                {
                    ValueExt = true;
                }
                else
                {
                    ValueExt = false;
                }
            }
        }
        /// <summary>
        /// ValueExt can be set directly, but the next assignment to Value overwrites it, so the row
        /// mappers assign Value first and ValueExt after it.
        /// </summary>
        public bool ValueExt
        {
            get { return _value_ext; }
            set { _value_ext = value; }
        }
        public string MetaValue1
        {
            get { return _meta1; }
            set { _meta1 = value; }
        }
        public string MetaValue2
        {
            get { return _meta2; }
            set { _meta2 = value; }
        }
        public DataType DataType
        {
            get { return _datatype; }
            set { _datatype = value; }
        }
        public string UserSID
        {
            get { return _user_sid; }
            set { _user_sid = value; }
        }
        public int Iteration
        {
            get { return _iteration; }
            set { _iteration = value; }
        }
        public bool Delete
        {
            get { return _delete; }
            set { _delete = value; }
        }
        public bool HideView
        {
            get { return _hideview; }
            set { _hideview = value; }
        }
        public int Ordinal
        {
            get { return _ordinal; }
            set { _ordinal = value; }
        }
        public TaskState TaskState
        {
            get { return _taskstate; }
            set { _taskstate = value; }
        }

        /// <summary>
        /// Null counts as zero bytes, so the Value setter can take null without throwing.
        /// </summary>
        private int ByteCount(string s)
        {
            if (s != null)
            {
                return System.Text.Encoding.UTF8.GetByteCount(s);
            }
            else
            {
                return 0;
            }
        }
        #endregion


        /// <summary>
        /// Data access for InstanceTaskData. Each method creates its own DataService with the
        /// stored token. In every method except List, database errors are logged together with the
        /// SQL text and then swallowed, so the method returns its default result.
        /// </summary>
        public class InstanceTaskDataService : BaseService
        {
            #region Constructor
            public InstanceTaskDataService(Token t) : base(t)
            {
            }
            #endregion


            #region Method
            /// <summary>
            /// Returns the row's GUID string when an INSTANCE_DATA row with this SID exists, and
            /// null otherwise; Save uses null to choose an insert over an update, and a failed
            /// query is logged and also yields null.
            /// </summary>
            public string CheckExists(InstanceTaskData idata)
            {
                string exists = null;

                string sqlstr = "SELECT INSTANCE_DATA_GUID\r\n" +
                                "FROM INSTANCE_DATA\r\n" +
                                "WHERE INSTANCE_DATA_GUID = @idata_guid";
                DataService ds = new DataService(_token);

                ds.Provider.AddParameter("@idata_guid", DbType.Guid, idata.SID);

                try
                {
                    exists = ParseGuid(ds.Provider.GetScalar(sqlstr));

                    // An empty string from ParseGuid for a missing scalar is turned into null, so
                    // callers only have to test for one value.
                    exists = (exists == "") ? null : exists;
                }
                catch (Exception ex)
                {
                    LogError(ex, sqlstr);
                }

                return exists;
            }
            /// <summary>
            /// Does the same lookup against INSTANCE_DATA_EXT but returns a bool; a failed query is
            /// logged and reads as false, which makes UpdateExtendedValue choose the INSERT.
            /// </summary>
            public bool CheckExtendedValExists(InstanceTaskData idata)
            {
                string exists = null;
                string sqlstr = "SELECT INSTANCE_DATA_GUID\r\n" +
                                "FROM INSTANCE_DATA_EXT\r\n" +
                                "WHERE INSTANCE_DATA_GUID = @idata_guid";
                DataService ds = new DataService(_token);

                ds.Provider.AddParameter("@idata_guid", DbType.Guid, idata.SID);

                try
                {
                    exists = ParseGuid(ds.Provider.GetScalar(sqlstr));

                }
                catch (Exception ex)
                {
                    LogError(ex, sqlstr);
                }

                return !string.IsNullOrEmpty(exists);
            }
            /// <summary>
            /// Never returns null: an empty SID, a SID that is not a GUID, an unmatched SID or a
            /// failed query all give a new blank InstanceTaskData. Soft-deleted rows are still
            /// found, but the inner join means a data row whose ITASK_GUID has no INSTANCE_TASK row
            /// is not.
            /// </summary>
            public InstanceTaskData Select(string instance_data_sid)
            {
                InstanceTaskData itd = new InstanceTaskData();
                Guid t;
                if (!string.IsNullOrEmpty(instance_data_sid) && Guid.TryParse(instance_data_sid, out t))
                {
                    // This column list has no TASK_STATE, ITASK_ID or ITASK_RECIPIENT_ID, so the
                    // mapper leaves TaskState and the two IDs at their defaults for objects
                    // returned by Select.
                    string sqlstr = "SELECT INSTANCE_DATA_GUID, INSTANCE_DATA.ITASK_RECIPIENT_GUID, INSTANCE_DATA.ITASK_GUID, INSTANCE_DATA.TASK_GUID, DATA_PROPERTY, DATA_TYPE, DATA_ID, DATA_LABEL, \r\n" +
                                                    "  DATA_SID, DATA_CLIENT_ID, META_1, META_2, QUESTION_TYPE, \r\n" +
                                                  "DATA_VALUE, DATA_VALUE_EXT, INSTANCE_CONTACT_GUID, OBJECT_GUID, OBJECT_TYPE, OBJECT_ID, DATA_ORDINAL, ROLE_GUID, ITERATION,DATA_HIDE, INSTANCE_DATA.CREATED_DATE AS DATA_CREATED_DATE , INSTANCE_DATA.CREATED_BY AS DATA_CREATED_BY\r\n" +
                                                  "FROM INSTANCE_DATA JOIN INSTANCE_TASK ON (INSTANCE_DATA.ITASK_GUID = INSTANCE_TASK.ITASK_GUID)\r\n" +
                                                " WHERE INSTANCE_DATA.INSTANCE_DATA_GUID = @instance_data_guid";
                    DataService ds = new DataService(_token);

                    // The string SID is bound as a Guid only after TryParse has accepted it.
                    ds.Provider.AddParameter("@instance_data_guid", DbType.Guid, instance_data_sid);

                    try
                    {
                        DataTable dt = ds.Provider.DataTable(sqlstr);

                        if (dt.Rows.Count > 0)
                        {
                            itd = GetInstanceTaskDataFromDataRow(dt.Rows[0]);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError(ex, sqlstr);
                    }
                }

                return itd;
            }
            /// <summary>
            /// Lists the data of an instance, leaving out soft-deleted rows.
            /// </summary>
            public InstanceTaskDataList List(string instance_sid)
            {
                return List(instance_sid, false);
            }
            /// <summary>
            /// Collects all data of an instance by joining each data row to its recipient task and
            /// that task to the instance, maps the rows, then reformats date values for display in
            /// a second pass. Unlike the other reads, it rethrows after logging.
            /// </summary>
            public InstanceTaskDataList List(string instance_sid, bool includeDeleted)
            {
                InstanceTaskDataList dl = new InstanceTaskDataList();

                DataService ds = new DataService(_token);

                // This is the only query here that selects TASK_STATE, ITASK_ID and
                // ITASK_RECIPIENT_ID, so only objects from List have TaskState and the two IDs
                // filled.
                string sqlstr = "SELECT INSTANCE_DATA_GUID, INSTANCE_DATA.ITASK_RECIPIENT_GUID, INSTANCE_DATA.ITASK_GUID, INSTANCE_DATA.TASK_GUID, DATA_PROPERTY, DATA_TYPE, DATA_ID, DATA_LABEL, \r\n" +
                                " DATA_SID, DATA_CLIENT_ID, META_1, META_2, QUESTION_TYPE, \r\n" +
                              "DATA_VALUE,DATA_VALUE_EXT, INSTANCE_CONTACT_GUID, OBJECT_GUID, OBJECT_TYPE, OBJECT_ID, DATA_ORDINAL, ROLE_GUID,ITERATION,DATA_HIDE,INSTANCE_DATA.CREATED_DATE AS DATA_CREATED_DATE, INSTANCE_DATA.CREATED_BY AS DATA_CREATED_BY,\r\n" +
                                "TASK_STATE, ITASK_ID, ITASK_RECIPIENT_ID\r\n" +
                                "FROM INSTANCE_DATA JOIN INSTANCE_RECIPIENT_TASK ON (INSTANCE_DATA.ITASK_RECIPIENT_GUID = INSTANCE_RECIPIENT_TASK.ITASK_RECIPIENT_GUID)\r\n" +
                                "JOIN INSTANCE_TASK ON (INSTANCE_RECIPIENT_TASK.ITASK_GUID = INSTANCE_TASK.ITASK_GUID)\r\n" +
                              "WHERE INSTANCE_TASK.INSTANCE_GUID = @instance_guid";
                // The filter is appended after the WHERE, so it is ANDed with the instance match;
                // with includeDeleted set to true, rows that carry a DELETED_DATE are returned
                // too.
                if (!includeDeleted)
                    sqlstr += " AND INSTANCE_DATA.DELETED_DATE IS NULL";

                ds.Provider.AddParameter("@instance_guid", DbType.Guid, instance_sid);

                try
                {
                    foreach (DataRow dr in ds.Provider.DataTable(sqlstr).Rows)
                    {
                        InstanceTaskData itd = GetInstanceTaskDataFromDataRow(dr);

                        #region Legacy data - QuestionType set to MultiFileAttachment but DataType as text
                        // Only the in-memory DataType changes here; the stored DATA_TYPE is not
                        // touched by this mapping.
                        if ((itd.DataType == Workflow.AppService.DataType.String) && (itd.QuestionType == "MultiFileAttachment"))
                            itd.DataType = Workflow.AppService.DataType.FileAttachment;
                        #endregion

                        dl.Add(itd);
                    }
                    #region NarrativeWriter

                    // The display pass touches only non-empty DateTime values that belong to a
                    // form or to the Task Scheduled property; every other value is returned as
                    // stored.
                    foreach (InstanceTaskData itd in dl)
                    {

                        if (itd.DataType == Workflow.AppService.DataType.DateTime && !string.IsNullOrEmpty(itd.Value))
                        {

                            if (itd.ObjectType == "Form" || itd.Property == "Task Scheduled")
                            {
                                DateTime dateValue;
                                if (itd.ObjectType == "Form")
                                {
                                    try
                                    {
                                        // Form dates are parsed with the current culture and cut
                                        // to yyyy-MM-dd; a parse failure is logged and does not
                                        // stop the rest of the list from loading.
                                        dateValue = DateTime.Parse(itd.Value);
                                        itd.Value = dateValue.ToString("yyyy-MM-dd");
                                    }
                                    catch (Exception ex)
                                    {
                                        LogError(ex, sqlstr);
                                        //this will pick up non-universal date from mongo where forms configuration is set to use universal date.
                                        //Returns 2022-11-02T17:11:17.998 where as message format should be yyyy-MM-dd hh:mm tt
                                        itd.Value = itd.Value + " (Invalid date entered, please correct)";
                                    }
                                }
                                else if (DateTime.TryParse(itd.Value, out dateValue))
                                {
                                    // Converts the stored date to UTC for display
                                    {
                                        // This branch is reached only for non-form Task Scheduled
                                        // values that parse; one that does not parse is left
                                        // unchanged. The 12-hour pattern renders 17:05 as 05:05
                                        // PM, and because the Property is Task Scheduled here, the
                                        // UTC suffix is always added.
                                        var ba = new BaseObject();
                                        DateTime stamp = ba.StampUTC(dateValue);

                                        itd.Value = stamp.ToString("yyyy-MM-dd") + " " + stamp.ToString("hh:mm tt");
                                        if (itd.Property == "Task Scheduled")
                                            itd.Value += " UTC";
                                    }
                                }


                            }
                        }
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    // Any failure, including a mapping error in the first loop, is logged and
                    // rethrown, so callers of List get the exception rather than a partial list.
                    LogError(ex, sqlstr);
                    throw ex;
                }

                return dl;
            }
            /// <summary>
            /// Narrows a recipient task's visible data to one question (DataSID) and orders its
            /// entries numerically by MetaValue1, so values 10 and 2 come out as 2 then 10 rather
            /// than in text order.
            /// </summary>
            public List<InstanceTaskData> ListByRecipientAndQuestion(string ireciptask_sid, string data_sid)
            {
                InstanceTaskDataList IrecipientTLs = ListByRecipient(ireciptask_sid);

                // When there are no entries, the empty list from ListByRecipient is returned as it
                // is.
                if (IrecipientTLs == null || IrecipientTLs.Count == 0)
                    return IrecipientTLs;

                List<InstanceTaskData> idataList = IrecipientTLs.ToList<InstanceTaskData>();

                try
                {
                    // int.Parse throws when any matching MetaValue1 is empty or not a whole
                    // number, and ToList forces the sort inside the try, so one bad value sends
                    // the whole call to the fallback.
                    idataList = IrecipientTLs.FindAll(itd => itd.DataSID == data_sid).OrderBy(d => int.Parse(d.MetaValue1)).ToList();
                }
                catch (Exception)
                {
                    // The fallback keeps the matching entries in ListByRecipient's Ordinal order.
                    return IrecipientTLs.FindAll(itd => itd.DataSID == data_sid);
                }

                return idataList;
            }
            /// <summary>
            /// Loads the undeleted data of one recipient task, drops entries whose role the caller
            /// may not see, normalises form dates to yyyy-MM-dd and sorts the result by Ordinal. A
            /// failure is logged; the result is then empty, or holds only the entries already
            /// accepted when the failure came.
            /// </summary>
            public InstanceTaskDataList ListByRecipient(string ireciptask_sid)
            {
                InstanceTaskDataList dl = new InstanceTaskDataList();
                InstanceTaskDataList reuiredDl = new InstanceTaskDataList();
                DataService ds = new DataService(_token);

                string sqlstr = "SELECT INSTANCE_DATA_GUID, INSTANCE_DATA.ITASK_RECIPIENT_GUID, INSTANCE_DATA.ITASK_GUID, INSTANCE_DATA.TASK_GUID, DATA_PROPERTY, DATA_TYPE, DATA_ID, \r\n" +
                                " DATA_SID, DATA_CLIENT_ID, DATA_LABEL, META_1, META_2, QUESTION_TYPE, DATA_ORDINAL,\r\n" +
                              "DATA_VALUE, DATA_VALUE_EXT, INSTANCE_CONTACT_GUID,OBJECT_GUID, OBJECT_TYPE, OBJECT_ID, ROLE_GUID, ITERATION,DATA_HIDE, INSTANCE_DATA.CREATED_DATE AS DATA_CREATED_DATE, INSTANCE_DATA.CREATED_BY AS DATA_CREATED_BY\r\n" +
                                "FROM INSTANCE_DATA JOIN INSTANCE_TASK ON (INSTANCE_DATA.ITASK_GUID = INSTANCE_TASK.ITASK_GUID)\r\n" +
                              "WHERE ITASK_RECIPIENT_GUID = @ireciptask_guid AND INSTANCE_DATA.DELETED_DATE IS NULL";

                ds.Provider.AddParameter("@ireciptask_guid", DbType.Guid, ireciptask_sid);

                try
                {
                    foreach (DataRow dr in ds.Provider.DataTable(sqlstr).Rows)
                    {
                        InstanceTaskData itd = GetInstanceTaskDataFromDataRow(dr);

                        dl.Add(itd);
                    }

                    foreach (InstanceTaskData itd in dl)
                    {
                        // An entry with no role, including one stored with an empty role, is kept
                        // for every caller; otherwise CheckQuestionPermissions decides per role,
                        // and rejected entries are left out without notice.
                        if (itd.RoleSID == null || CheckQuestionPermissions(itd.RoleSID))
                        {
                            // Only form dates are rewritten here; other date values, such as Task
                            // Scheduled, keep their stored text, unlike in List.
                            if (itd.DataType == Workflow.AppService.DataType.DateTime && itd.Value != string.Empty && itd.ObjectType == "Form")
                            {
                                // A form date that fails to parse is left as stored.
                                DateTime dateValue;
                                if (DateTime.TryParse(itd.Value, out dateValue))
                                {
                                    itd.Value = dateValue.ToString("yyyy-MM-dd");

                                }


                            }
                            reuiredDl.Add(itd);
                        }
                    }

                }
                catch (Exception ex)
                {
                    LogError(ex, sqlstr);
                }

                // The comparer gets the property name Ordinal; entries stored without DATA_ORDINAL
                // carry 0 from the mapper.
                DynamicComparer<InstanceTaskData> myCustomSortingAlgorithm = new DynamicComparer<InstanceTaskData>("Ordinal");
                reuiredDl.Sort(myCustomSortingAlgorithm.Compare);

                return reuiredDl;
            }
            /// <summary>
            /// Returns the text to store for an item: a non-empty form date becomes yyyy-MM-dd,
            /// while every other value, and a form date that cannot be parsed, is returned
            /// unchanged.
            /// </summary>
            private string GetValueForDatabase(InstanceTaskData idata)
            {
                if (idata.DataType == Workflow.AppService.DataType.DateTime && !string.IsNullOrEmpty(idata.Value))
                {
                    if (idata.ObjectType == "Form")
                    {
                        string value;

                        try
                        {
                            DateTime dateValue;

                            var i = idata.Value.IndexOf("T");// Handles values that carry an appended part after the date
                            if (i != -1)
                            {
                                // Only the part before the first T is kept, and it is written back
                                // into idata.Value, which also recomputes ValueExt; a date
                                // followed by T and a clock time is therefore stored as the date
                                // alone.
                                var parts = idata.Value.Split('T');
                                idata.Value = parts[0].Trim(); // appended part is any number which we don't need here
                                dateValue = DateTime.Parse(idata.Value);
                                value = dateValue.ToString("yyyy-MM-dd");
                                return value;
                            }


                            // Without a T, the text is read with the current thread culture's date
                            // format, so the same input can be read day-first or month-first
                            // depending on the culture the server runs under.
                            dateValue = DateTime.Parse(idata.Value, Thread.CurrentThread.CurrentCulture.DateTimeFormat, System.Globalization.DateTimeStyles.None);
                            value = dateValue.ToString("yyyy-MM-dd");

                            return value;

                        }
                        catch (System.Exception ex)
                        {
                            // On a parse failure, the value is logged in place of the SQL text and
                            // then returned as it stands; after the T branch this is the already
                            // shortened text.
                            LogError(ex, idata.Value);
                        }
                    }
                }

                return idata.Value;
            }
            /// <summary>
            /// Rewrites only the value, the extended flag, the label, both meta values and the
            /// modification stamp of the row with this SID; the keys, type, property and ordinal
            /// keep the values from the insert.
            /// </summary>
            public InstanceTaskData Update(InstanceTaskData instancetaskdata)
            {
                DataService ds = new DataService(_token);

                string sqlstr = "UPDATE INSTANCE_DATA\r\n" +
                               "SET DATA_VALUE = @data_value, DATA_VALUE_EXT = @data_value_ext, DATA_LABEL = @data_label, META_1 = @meta_1, META_2 = @meta_2, MODIFIED_DATE = @modified_date, MODIFIED_BY = @modified_by\r\n" +
                              "WHERE INSTANCE_DATA_GUID  = @instance_data_guid";

                // The value is normalised before the flag is bound, because assigning Value
                // recomputes ValueExt from the size of the text actually stored.
                instancetaskdata.Value = GetValueForDatabase(instancetaskdata);
                ds.Provider.AddParameter("@instance_data_guid", DbType.Guid, instancetaskdata.SID);
                ds.Provider.AddParameter("@data_value_ext", DbType.Int32, Convert.ToInt32(instancetaskdata.ValueExt));

                // A flagged value leaves DATA_VALUE empty; its full text is kept only in
                // INSTANCE_DATA_EXT.
                if (!instancetaskdata.ValueExt)
                {
                    ds.Provider.AddParameter("@data_value", DbType.String, instancetaskdata.Value);
                }
                else
                {
                    ds.Provider.AddParameter("@data_value", DbType.String, string.Empty);
                }

                ds.Provider.AddParameter("@data_label", DbType.String, instancetaskdata.Label);
                ds.Provider.AddParameter("@meta_1", DbType.String, instancetaskdata.MetaValue1);
                ds.Provider.AddParameter("@meta_2", DbType.String, instancetaskdata.MetaValue2);
                ds.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);

                try
                {
                    ds.Provider.ExecuteNonQuery(sqlstr);
                    //ValueExt update is done in save method to avoid insert instead of update
                }
                catch (Exception ex)
                {
                    LogError(ex, sqlstr);
                }

                return instancetaskdata;
            }
            /// <summary>
            /// Soft-deletes the LineItem entries of a recipient task and returns how many Delete
            /// calls were made. It works from ListByRecipient, so entries hidden from the caller by
            /// role are not touched; because Delete logs and swallows errors, a failed delete is
            /// still counted.
            /// </summary>
            public int DeleteIRTLineItems(InstanceRecipientTask irtTask)
            {
                InstanceTaskDataList dataList = ListByRecipient(irtTask.SID);
                int deletedItems = 0;
                if (dataList == null)
                    return deletedItems;
                foreach (InstanceTaskData instancetaskdata in dataList)
                {
                    if (instancetaskdata.DataType == Workflow.AppService.DataType.LineItem)
                    {
                        Delete(instancetaskdata);
                        deletedItems += 1;
                    }
                }
                return deletedItems;
            }
            /// <summary>
            /// Soft delete: stamps DELETED_DATE and DELETED_BY, so List without includeDeleted and
            /// ListByRecipient skip the row, while Select and CheckExists still find it.
            /// </summary>
            public InstanceTaskData Delete(InstanceTaskData instancetaskdata)
            {
                DataService ds = new DataService(_token);
                string sqlstr = "UPDATE INSTANCE_DATA\r\n" +
                               "SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by\r\n" +
                              "WHERE INSTANCE_DATA_GUID  = @instance_data_guid";

                ds.Provider.AddParameter("@instance_data_guid", DbType.Guid, instancetaskdata.SID);
                ds.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);
                try
                {
                    ds.Provider.ExecuteNonQuery(sqlstr);
                }
                catch (Exception ex)
                {
                    LogError(ex, sqlstr);
                }

                return instancetaskdata;
            }
            /// <summary>
            /// Handles each item on its own: items marked Delete are soft-deleted, items with no
            /// SID or no matching row are inserted, and the rest go through Update. Afterwards,
            /// every item flagged ValueExt has its full text written to INSTANCE_DATA_EXT, even one
            /// that was just deleted. A failure on one item is logged and the loop moves on; the
            /// same list is returned, with values possibly rewritten by GetValueForDatabase.
            /// </summary>
            public List<InstanceTaskData> Save(List<InstanceTaskData> instancetaskdatalist)
            {
                DataService ds = new DataService(_token);

                // The insert parameters are added once below and refilled for each item with
                // SetParameterValue, so they have to survive each ExecuteNonQuery.
                ds.Provider.DisposeParameters = false;
                string sqlstr = "INSERT INTO INSTANCE_DATA\r\n" +
                              "(INSTANCE_DATA_GUID, ITASK_RECIPIENT_GUID, ITASK_GUID, TASK_GUID,DATA_PROPERTY, DATA_TYPE, DATA_ID, DATA_LABEL, DATA_VALUE, DATA_VALUE_EXT, INSTANCE_CONTACT_GUID, \r\n" +
                               "OBJECT_GUID, OBJECT_TYPE, OBJECT_ID, ROLE_GUID,DATA_HIDE, DATA_SID, DATA_CLIENT_ID, META_1, META_2,  QUESTION_TYPE, DATA_ORDINAL,\r\n" +
                                "CREATED_DATE, CREATED_BY)\r\n" +
                               "VALUES\r\n" +
                              "(@instance_data_guid, @itask_recipient_guid, @itask_guid, @task_guid, @data_property, @data_type, @data_id, @data_label, @data_value, @data_value_ext, @instance_contact_guid, \r\n" +
                                "@object_guid, @object_type, @object_id, @role_guid,@data_hide,\r\n" +
                                "@data_sid,@data_client_id,@meta_1,@meta_2, @question_type, @ordinal,\r\n" +
                                "@created_date, @created_by)";

                // Positions follow this add order: 0 @instance_data_guid, 1 @itask_recipient_guid,
                // 2 @data_property, 3 @data_id, 4 @data_label, 5 @data_value, 6 @data_value_ext, 7
                // @data_type, 8 @itask_guid, 9 @task_guid, 10 @instance_contact_guid, 11 to 21
                // @object_guid through @question_type as added, 22 @created_date and 23
                // @created_by. Adding or moving one parameter shifts every later index used in the
                // loop.
                ds.Provider.AddParameter("@instance_data_guid", DbType.Guid, null);
                ds.Provider.AddParameter("@itask_recipient_guid", DbType.Guid, null);
                ds.Provider.AddParameter("@data_property", DbType.String, null);
                ds.Provider.AddParameter("@data_id", DbType.String, null);
                ds.Provider.AddParameter("@data_label", DbType.String, null);
                ds.Provider.AddParameter("@data_value", DbType.String, null);
                ds.Provider.AddParameter("@data_value_ext", DbType.String, null);
                ds.Provider.AddParameter("@data_type", DbType.String, null);
                ds.Provider.AddParameter("@itask_guid", DbType.Guid, null);
                ds.Provider.AddParameter("@task_guid", DbType.Guid, null);
                // Positions 10, 22 and 23 are never reset in the loop, so every row inserted by
                // one call has the calling user as contact and creator and shares one
                // CREATED_DATE.
                ds.Provider.AddParameter("@instance_contact_guid", DbType.Guid, _token.UserID);
                ds.Provider.AddParameter("@object_guid", DbType.Guid, DBNull.Value);
                ds.Provider.AddParameter("@object_type", DbType.String, DBNull.Value);
                ds.Provider.AddParameter("@object_id", DbType.Int32, DBNull.Value);
                ds.Provider.AddParameter("@role_guid", DbType.Guid, DBNull.Value);
                ds.Provider.AddParameter("@data_hide", DbType.String, DBNull.Value);
                ds.Provider.AddParameter("@data_sid", DbType.Guid, DBNull.Value);
                ds.Provider.AddParameter("@data_client_id", DbType.String, DBNull.Value);
                ds.Provider.AddParameter("@meta_1", DbType.String, DBNull.Value);
                ds.Provider.AddParameter("@meta_2", DbType.String, DBNull.Value);
                ds.Provider.AddParameter("@ordinal", DbType.Int32, DBNull.Value);
                ds.Provider.AddParameter("@question_type", DbType.String, DBNull.Value);

                ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);

                foreach (InstanceTaskData instancetaskdata in instancetaskdatalist)
                {
                    try
                    {


                        // The Delete flag takes precedence over the choice between insert and
                        // update.
                        if (instancetaskdata.Delete)
                        {
                            Delete(instancetaskdata);
                        }
                        else if (string.IsNullOrEmpty(instancetaskdata._sid) || CheckExists(instancetaskdata) == null)
                        {
                            // An empty _sid skips the existence query; otherwise a null from
                            // CheckExists, which a failed lookup also gives, leads here. Every
                            // per-item slot from 0 to 21 except 10 is rewritten below, so nothing
                            // carries over from the previous item.
                            ds.Provider.SetParameterValue(0, instancetaskdata.SID);
                            ds.Provider.SetParameterValue(1, instancetaskdata.InstanceRecipTaskSID);
                            ds.Provider.SetParameterValue(2, instancetaskdata.Property);
                            ds.Provider.SetParameterValue(3, instancetaskdata.DataID);
                            // Only a null Label falls back to Property; an empty label is stored
                            // as it is.
                            ds.Provider.SetParameterValue(4, (instancetaskdata.Label == null) ? instancetaskdata.Property : instancetaskdata.Label);

                            ds.Provider.SetParameterValue(7, instancetaskdata.DataType.ToString());
                            // Normalising first also recomputes ValueExt, so the flag bound at
                            // position 6 matches the text that is actually stored.
                            instancetaskdata.Value = GetValueForDatabase(instancetaskdata);

                            var value = instancetaskdata.Value;
                            if (!string.IsNullOrEmpty(value))
                            {
                                // we do this because in @sql, ErrorMessage is case in-sensitive, therefore will replace errorMessages which we don't want to replace
                                // this replaces after GetValueForDatabase works on it, so that value with errorMessage (converted to dateFormat) won't be effected
                                value = value.Replace("errorMessage", "ErrorMessage");
                            }
                            if (!instancetaskdata.ValueExt)
                            {
                                ds.Provider.SetParameterValue(5, value);
                            }
                            else
                            {
                                ds.Provider.SetParameterValue(5, string.Empty);
                            }

                            ds.Provider.SetParameterValue(6, Convert.ToInt32(instancetaskdata.ValueExt));
                            ds.Provider.SetParameterValue(8, instancetaskdata.InstanceTaskSID);
                            ds.Provider.SetParameterValue(9, instancetaskdata.TaskSID);
                            ds.Provider.SetParameterValue(11, instancetaskdata.ObjectSID);
                            ds.Provider.SetParameterValue(12, instancetaskdata.ObjectType);
                            ds.Provider.SetParameterValue(13, instancetaskdata.ObjectID);
                            ds.Provider.SetParameterValue(14, instancetaskdata.RoleSID);
                            // DATA_HIDE is stored as the text True or left null; the mapper treats
                            // any non-null value as hidden.
                            if (instancetaskdata.HideView)
                            {
                                ds.Provider.SetParameterValue(15, instancetaskdata.HideView.ToString());
                            }
                            else
                            {
                                ds.Provider.SetParameterValue(15, DBNull.Value);
                            }
                            ds.Provider.SetParameterValue(16, instancetaskdata.DataSID);
                            ds.Provider.SetParameterValue(17, instancetaskdata.DataClientID);
                            ds.Provider.SetParameterValue(18, instancetaskdata.MetaValue1);
                            ds.Provider.SetParameterValue(19, instancetaskdata.MetaValue2);
                            ds.Provider.SetParameterValue(20, instancetaskdata.Ordinal);
                            ds.Provider.SetParameterValue(21, instancetaskdata.QuestionType);

                            ds.Provider.ExecuteNonQuery(sqlstr);
                        }
                        else
                        {
                            // Existing rows are updated in place, which leaves their keys and
                            // DATA_TYPE unchanged.
                            Update(instancetaskdata);
                        }

                        // Runs after the main row has been written, on whichever path was taken;
                        // if an earlier step threw, the catch skips it for that item.
                        if (instancetaskdata.ValueExt)
                        {

                            UpdateExtendedValue(instancetaskdata);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError(ex, sqlstr);
                    }

                }

                return instancetaskdatalist;
            }
            /// <summary>
            /// Writes the full text of one item into INSTANCE_DATA_EXT, keyed by its SID: the
            /// existence check chooses INSERT or UPDATE, and only the date parameter that the
            /// chosen statement names is added.
            /// </summary>
            private InstanceTaskData UpdateExtendedValue(InstanceTaskData idata)
            {
                bool exists = CheckExtendedValExists(idata);
                DataService ds = new DataService(_token);

                string sqlstr = String.Empty;

                if (!exists)
                {
                    sqlstr = "INSERT INTO INSTANCE_DATA_EXT\r\n" +
                            "(INSTANCE_DATA_GUID, EXT_DATA, CREATED_DATE, CREATED_BY)\r\n" +
                        "VALUES (@instance_data_guid,@data_value, @created_date, @user_guid)";
                    ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                }
                else
                {
                    sqlstr = "UPDATE INSTANCE_DATA_EXT\r\n" +
                           "SET EXT_DATA = @data_value, MODIFIED_DATE = @modified_date, MODIFIED_BY = @user_guid\r\n" +
                          "WHERE INSTANCE_DATA_GUID  = @instance_data_guid";
                    ds.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                }
                var value = idata.Value;
                if (!string.IsNullOrEmpty(value))
                {
                    // we do this because in @sql, ErrorMessage is case in-sensitive, therefore will replace errorMessages which we don't want to replace
                    value = value.Replace("errorMessage", "ErrorMessage");
                }

                // The adjusted copy is bound, while idata.Value itself keeps the casing it came in
                // with.
                ds.Provider.AddParameter("@data_value", DbType.String, value);
                ds.Provider.AddParameter("@instance_data_guid", DbType.Guid, idata.SID);
                ds.Provider.AddParameter("@user_guid", DbType.Guid, _token.UserID);

                try
                {
                    ds.Provider.ExecuteNonQuery(sqlstr);

                }
                catch (Exception ex)
                {
                    LogError(ex, sqlstr);
                }

                return idata;
            }
            /// <summary>
            /// Loads EXT_DATA into Value; that assignment reruns the size check, so afterwards
            /// ValueExt reflects the byte size of the loaded text rather than the stored flag.
            /// </summary>
            private InstanceTaskData SelectExtendedValue(InstanceTaskData idata)
            {
                DataService ds = new DataService(_token);

                string sqlstr = "SELECT EXT_DATA FROM INSTANCE_DATA_EXT\r\n" +
                              "WHERE INSTANCE_DATA_GUID = @idata_guid";

                ds.Provider.AddParameter("@idata_guid", DbType.Guid, idata.SID);

                try
                {
                    idata.Value = ds.Provider.GetSingleItem(sqlstr); ;

                }
                catch (Exception ex)
                {
                    LogError(ex, sqlstr);
                }

                return idata;
            }
            #endregion


            /// <summary>
            /// Maps one joined INSTANCE_DATA row to an object, handling the different column lists
            /// of Select, List and ListByRecipient, and runs one extra query for each row whose
            /// value is held in INSTANCE_DATA_EXT.
            /// </summary>
            private InstanceTaskData GetInstanceTaskDataFromDataRow(DataRow r)
            {
                InstanceTaskData id = new InstanceTaskData();
                string dataType = MatchAngularToNETDataType(r["DATA_TYPE"].ToString());

                id.SID = ParseGuid(r["INSTANCE_DATA_GUID"]);
                id.InstanceRecipTaskSID = ParseGuid(r["ITASK_RECIPIENT_GUID"]);
                id.InstanceTaskSID = ParseGuid(r["ITASK_GUID"]);
                id.TaskSID = ParseGuid(r["TASK_GUID"]);
                // The stored type name is first passed through MatchAngularToNETDataType and then
                // parsed ignoring case; a name that matches no DataType member throws, and the
                // calling method catches it.
                id.DataType = (DataType)Enum.Parse(typeof(DataType), dataType, true);
                id.DataSID = ParseGuid(r["DATA_SID"]);
                id.DataID = r["DATA_ID"].ToString();
                id.DataClientID = r["DATA_CLIENT_ID"].ToString();
                id.Label = r["DATA_LABEL"].ToString();
                // Value has to be assigned before ValueExt: the setter derives the flag from this
                // short inline text, and the ValueExt line below then replaces it with the stored
                // DATA_VALUE_EXT flag.
                id.Value = r["DATA_VALUE"].ToString();
                id.Property = r["DATA_PROPERTY"].ToString();
                id.UserSID = ParseGuid(r["INSTANCE_CONTACT_GUID"]);
                id.MetaValue1 = r["META_1"].ToString();
                id.MetaValue2 = r["META_2"].ToString();
                id.Iteration = int.Parse(r["ITERATION"].ToString());
                id.ObjectSID = ParseGuid(r["OBJECT_GUID"]);
                id.ObjectType = r["OBJECT_TYPE"].ToString();
                // A null OBJECT_ID becomes -1 and a null DATA_ORDINAL becomes 0; Save later writes
                // these back as numbers rather than nulls.
                id.ObjectID = (r["OBJECT_ID"] == DBNull.Value) ? -1 : int.Parse(r["OBJECT_ID"].ToString());
                id.RoleSID = ParseGuid(r["ROLE_GUID"]);
                id.Ordinal = (r["DATA_ORDINAL"] == DBNull.Value) ? 0 : int.Parse(r["DATA_ORDINAL"].ToString());
                id.HideView = (r["DATA_HIDE"] == DBNull.Value) ? false : true;
                // DATA_VALUE_EXT is read as an integer: a stored 1 gives true, 0 or null gives
                // false, and a non-numeric value throws.
                id.ValueExt = (r["DATA_VALUE_EXT"] != DBNull.Value && Convert.ToBoolean(int.Parse(r["DATA_VALUE_EXT"].ToString()))) ? true : false;
                // The created date is cast directly, so a null DATA_CREATED_DATE throws.
                id._createddate = (DateTime)r["DATA_CREATED_DATE"];
                id._createdby = ParseGuid(r["DATA_CREATED_BY"]);

                // TASK_STATE and the task IDs are read only when the query selected them;
                // otherwise the properties keep their defaults.
                if (r.Table.Columns.Contains("TASK_STATE"))
                    id.TaskState = (TaskState)Enum.Parse(typeof(TaskState), r["TASK_STATE"].ToString());

                if (r.Table.Columns.Contains("QUESTION_TYPE"))
                    id.QuestionType = r["QUESTION_TYPE"].ToString();

                if (r.Table.Columns.Contains("ITASK_ID"))
                {
                    // ITASK_RECIPIENT_ID is read whenever ITASK_ID is present, so a query that
                    // selects one must also select the other.
                    id.InstanceTaskID = int.Parse(r["ITASK_ID"].ToString());
                    id.InstanceRecipTaskID = int.Parse(r["ITASK_RECIPIENT_ID"].ToString());
                }

                id._token = _token;

                if (id.ValueExt)
                {
                    // Replaces the empty inline value with the full text; see SelectExtendedValue
                    // for how this also resets ValueExt.
                    id = SelectExtendedValue(id);
                }

                return id;
            }
            /// <summary>
            /// Does the same mapping from an IDataReader positioned on a row, with these
            /// differences: the DataType name is parsed case-sensitively, TASK_STATE and the task
            /// IDs are not read, and a flagged value is not loaded from INSTANCE_DATA_EXT, so Value
            /// stays the stored inline text.
            /// </summary>
            private InstanceTaskData GetInstanceTaskDataFromDataReader(IDataReader r, System.Collections.ArrayList columns)
            {
                InstanceTaskData id = new InstanceTaskData();
                string dataType = MatchAngularToNETDataType(r["DATA_TYPE"].ToString());

                id.SID = ParseGuid(r["INSTANCE_DATA_GUID"]);
                id.InstanceRecipTaskSID = ParseGuid(r["ITASK_RECIPIENT_GUID"]);
                id.InstanceTaskSID = ParseGuid(r["ITASK_GUID"]);
                id.TaskSID = ParseGuid(r["TASK_GUID"]);
                id.DataType = (DataType)Enum.Parse(typeof(DataType), dataType);

                id.DataSID = ParseGuid(r["DATA_SID"]);
                id.DataID = r["DATA_ID"].ToString();
                id.DataClientID = r["DATA_CLIENT_ID"].ToString();
                id.Label = r["DATA_LABEL"].ToString();
                id.Value = r["DATA_VALUE"].ToString();
                id.Property = r["DATA_PROPERTY"].ToString();
                id.UserSID = ParseGuid(r["INSTANCE_CONTACT_GUID"]);
                id.MetaValue1 = r["META_1"].ToString();
                id.MetaValue2 = r["META_2"].ToString();
                id.Iteration = int.Parse(r["ITERATION"].ToString());

                id.ObjectSID = ParseGuid(r["OBJECT_GUID"]);
                id.ObjectType = r["OBJECT_TYPE"].ToString();
                id.ObjectID = (r["OBJECT_ID"] == DBNull.Value) ? -1 : int.Parse(r["OBJECT_ID"].ToString());
                id.RoleSID = ParseGuid(r["ROLE_GUID"]);
                id.Ordinal = (r["DATA_ORDINAL"] == DBNull.Value) ? 0 : int.Parse(r["DATA_ORDINAL"].ToString());
                id.HideView = (r["DATA_HIDE"] == DBNull.Value) ? false : true;
                id.ValueExt = (r["DATA_VALUE_EXT"] != DBNull.Value && Convert.ToBoolean(int.Parse(r["DATA_VALUE_EXT"].ToString()))) ? true : false;

                id._createddate = (DateTime)r["DATA_CREATED_DATE"];
                id._createdby = ParseGuid(r["DATA_CREATED_BY"]);
                if (r.GetSchemaTable().Columns.Contains("QUESTION_TYPE"))
                {
                    id.QuestionType = r["QUESTION_TYPE"].ToString();
                }

                id._token = _token;

                return id;
            }
            private int ByteCount(string s)
            {
                return System.Text.Encoding.UTF8.GetByteCount(s);
            }
        }
    }
}
