/*
 * Stores system messages in the SYSTEM_MESSAGES table and reads them back through the
 * vw_system_messages view, which also supplies creator name and email. SystemMessage holds one
 * record, and the nested SystemMessageService does every database call with the caller's Token.
 * Each call builds its own DataService, binds named parameters and runs one statement. Read paths
 * map rows back to objects through GetSystemMessageFromRow. Deletion only stamps DELETED_DATE, and
 * every read here skips rows that carry that stamp.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Obvetro.Workflow.AppService
{
/// <summary>
/// One message record with its priority, subject, body, display window and type; audit fields come
/// from BaseObject.
/// </summary>
public class SystemMessage : BaseObject
{
    public int Priority { get; set; }
    public string MessageSubject { get; set; }
    public string MessageBody { get; set; }
    public string CreatedByName{ get; set; }
    public string CreatedByEmail { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public SystemMessageType MessageType { get; set; }

    /// <summary>
    /// Sets the sequence column to MESSAGE_ID; GetSystemMessageFromRow uses this constructor, then
    /// assigns the token itself.
    /// </summary>
    public SystemMessage()
    {
        _seqcolumn = "MESSAGE_ID";
    }

    /// <summary>
    /// Keeps the caller's token and sets tv, in addition to what the parameterless constructor
    /// does.
    /// </summary>
    public SystemMessage(Token t)
    {
        _token = t;
        tv = true;
        _seqcolumn = "MESSAGE_ID";
    }

    /// <summary>
    /// Nested inside SystemMessage, so callers reach it as SystemMessage.SystemMessageService.
    /// </summary>
    public class SystemMessageService : BaseService
    {

        public SystemMessageService(Token t) : base(t) { }

        /// <summary>
        /// The public count always passes false as the includeDeleted flag of the provider's
        /// GetCount.
        /// </summary>
        public long Count()
        {
            return Count(false);
        }

        private long Count(bool includeDeleted)
        {
            DataService d = new DataService(_token);
            return d.Provider.GetCount("system_messages", includeDeleted);
        } 

        /// <summary>
        /// Filters pass through MapFilters first, so callers may name properties such as StartDate
        /// instead of column names.
        /// </summary>
        public List<SystemMessage> List(List<Filter> filterList)
        {
            DataService d = new DataService(_token);
            string query = "select * from vw_system_messages where deleted_date is null";
            FilterService.SetQuery(ref query, ref d, SystemMessageService.MapFilters(filterList));
            List
                <SystemMessage> l = new List
                    <SystemMessage>();
            // A failure while reading is logged with the query text and not rethrown, so the
            // caller gets whatever rows were added before the error, possibly none.
            try
            {
                
                foreach (DataRow r in d.Provider.DataTable(query).Rows)
                {
                    SystemMessage m = GetSystemMessageFromRow(r);
                    l.Add(m);
                }
            }
            catch (Exception ex)
            {
                LogError(ex, query);
            }
            return l;
        }

        /// <summary>
        /// sid is bound as a Guid parameter against message_guid.
        /// </summary>
        public SystemMessage Select(string sid)
        {
            DataService d = new DataService(_token);
            string query = "select * from vw_system_messages where deleted_date is null and message_guid = @MESSAGE_GUID";
            d.Provider.AddParameter("@MESSAGE_GUID", DbType.Guid, sid);
            SystemMessage t = null;
            // If no row matches, Rows[0] throws, the catch logs it, and the method returns null
            // instead of a message.
            try
            {
                DataTable dt = d.Provider.DataTable(query);
                t = GetSystemMessageFromRow(dt.Rows[0]);
            }
            catch (Exception ex)
            {
                LogError(ex, query);                
            }
            return t;
        }

        /// <summary>
        /// Lists messages whose window covers the whole current UTC day, newest start first.
        /// </summary>
        public List<SystemMessage> ListActive(List<Filter> filterList)
        {
            DataService d = new DataService(_token);
            string query = @"select * from vw_system_messages where deleted_date is null
                and start_date <= @start_date
                and end_date >= @end_date order by start_date desc
                ";
            // With a current UTC date of the 10th, a row qualifies only when start_date is at or
            // before 00:00 on the 10th and end_date is at or after 00:00 on the 11th.
            DateTime startdate = DateTime.UtcNow.Date;
            DateTime enddate = DateTime.UtcNow.Date.AddDays(1);
            d.Provider.AddParameter("@start_date", DbType.DateTime, startdate);
            d.Provider.AddParameter("@end_date", DbType.DateTime, enddate);

            // The date parameters are already on the provider when the same DataService is handed
            // to SetQuery by reference.
            FilterService.SetQuery(ref query, ref d, SystemMessageService.MapFilters(filterList));
            List
                <SystemMessage> l = new List
                    <SystemMessage>();
            try
            {
                
                foreach (DataRow r in d.Provider.DataTable(query).Rows)
                {
                    SystemMessage m = GetSystemMessageFromRow(r);
                    l.Add(m);
                }
            }
            catch (Exception ex)
            {
                LogError(ex, query);
            }
            return l;
        }

        public SystemMessage Insert(SystemMessage m)
        {
            string query = @"INSERT INTO SYSTEM_MESSAGES (
                MESSAGE_GUID
               ,MESSAGE_ID
               ,PRIORITY
               ,MESSAGE_SUBJECT
               ,MESSAGE_BODY
               ,START_DATE
               ,END_DATE
               ,MESSAGE_TYPE
               ,CREATED_DATE
               ,CREATED_BY)
                VALUES
               (@MESSAGE_GUID
               ,@MESSAGE_ID 
               ,@PRIORITY
               ,@MESSAGE_SUBJECT
               ,@MESSAGE_BODY
               ,@START_DATE
               ,@END_DATE
               ,@MESSAGE_TYPE
               ,@CREATED_DATE
               ,@CREATED_BY
               )";

            // The creator is always taken from the token, and the creation time from the UTC
            // clock, overwriting any values the caller set.
            m._createdby = _token.UserID;
            m._createddate = System.DateTime.UtcNow;

            DataService d = new DataService(_token);
            // MESSAGE_GUID and MESSAGE_ID come straight from the object, so the caller must set
            // SID and ID before inserting.
            d.Provider.AddParameter("@MESSAGE_GUID", DbType.Guid, m.SID);
            d.Provider.AddParameter("@MESSAGE_ID", DbType.Int16, m.ID);
            d.Provider.AddParameter("@PRIORITY", DbType.Int16, m.Priority);
            d.Provider.AddParameter("@MESSAGE_SUBJECT", DbType.String, m.MessageSubject);
            d.Provider.AddParameter("@MESSAGE_BODY", DbType.String, m.MessageBody);
            d.Provider.AddParameter("@START_DATE", DbType.DateTime, m.StartDate);
            d.Provider.AddParameter("@END_DATE", DbType.DateTime, m.EndDate);
            d.Provider.AddParameter("@MESSAGE_TYPE", DbType.Int16, m.MessageType);
            d.Provider.AddParameter("@CREATED_DATE", DbType.DateTime, m.CreatedDate);
            d.Provider.AddParameter("@CREATED_BY", DbType.Guid, m.CreatedBy);
            d.Provider.ExecuteNonQuery(query);
            // Returns the same instance it was given, now carrying the creator stamps.
            return m;
        }

        /// <summary>
        /// Matches on message_guid only; the ID and the creation fields are left as stored.
        /// </summary>
        public SystemMessage Update(SystemMessage m)
        {
            string query = @"update SYSTEM_MESSAGES set 
                PRIORITY = @PRIORITY
               ,MESSAGE_SUBJECT = @MESSAGE_SUBJECT
               ,MESSAGE_BODY = @MESSAGE_BODY
               ,START_DATE = @START_DATE
               ,END_DATE = @END_DATE
               ,MESSAGE_TYPE = @MESSAGE_TYPE
               ,MODIFIED_DATE = @MODIFIED_DATE
               ,MODIFIED_BY = @MODIFIED_BY
                where message_guid = @MESSAGE_GUID";

            // The modifier and modification time are stamped on the object before binding, so the
            // returned instance matches what was written.
            m._modifiedby = _token.UserID;
            m._modifieddate = System.DateTime.UtcNow;
            
            DataService d = new DataService(_token);
            d.Provider.AddParameter("@MESSAGE_GUID", DbType.Guid, m.SID);
            d.Provider.AddParameter("@PRIORITY", DbType.Int16, m.Priority);
            d.Provider.AddParameter("@MESSAGE_SUBJECT", DbType.String, m.MessageSubject);
            d.Provider.AddParameter("@MESSAGE_BODY", DbType.String, m.MessageBody);
            d.Provider.AddParameter("@START_DATE", DbType.DateTime, m.StartDate);
            d.Provider.AddParameter("@END_DATE", DbType.DateTime, m.EndDate);
            d.Provider.AddParameter("@MESSAGE_TYPE", DbType.Int16, m.MessageType);
            d.Provider.AddParameter("@MODIFIED_DATE", DbType.DateTime, m._modifieddate);
            d.Provider.AddParameter("@MODIFIED_BY", DbType.Guid, m._modifiedby);

            d.Provider.ExecuteNonQuery(query);
            return m;
        }

        /// <summary>
        /// Soft delete, so the row stays in the table but no longer appears in Select, List or
        /// ListActive.
        /// </summary>
        public int Delete (string message_guid)
        {
            string query = @"update SYSTEM_MESSAGES set 
                DELETED_DATE = @DELETED_DATE
               ,DELETED_BY = @DELETED_BY
                where message_guid = @MESSAGE_GUID";

            DataService d = new DataService(_token);
            d.Provider.AddParameter("@MESSAGE_GUID", DbType.Guid, message_guid);
            d.Provider.AddParameter("@DELETED_DATE", DbType.DateTime, System.DateTime.UtcNow);
            d.Provider.AddParameter("@DELETED_BY", DbType.Guid, _token.UserID);
            // Returns the provider's ExecuteNonQuery result for the update.
            return d.Provider.ExecuteNonQuery(query);
        }
        #region Private Methods

        /// <summary>
        /// Rewrites each filter in place, changing the list the caller passed in, and returns that
        /// same list; a null list comes back as null.
        /// </summary>
        private static List
            <Filter> MapFilters(List
                <Filter> filterList)
        {

            if (filterList != null)
            {
                filterList.ForEach(f =>
                {

                    // Matching is case-insensitive: "startDate" becomes "STARTDATE", so Field
                    // becomes START_DATE and the data type becomes "date".
                    switch (f.Field.ToUpperInvariant())
                    {
                        case "SID":
                            f.Field = "MESSAGE_GUID";
                            f.Data.Type = "guid";
                            break;

                        case "ID":
                            f.Field = "MESSAGE_ID";
                            f.Data.Type = "string";
                            break;

                        case "PRIORITY":
                            f.Field = "PRIORITY";
                            f.Data.Type = "string";
                            break;

                        case "MESSAGESUBJECT":
                            f.Field = "MESSAGE_SUBJECT";
                            f.Data.Type = "string";
                            break;


                        // Only the column name changes here; the filter's existing data type is
                        // kept.
                        case "MESSAGEBODY":
                            f.Field = "MESSAGE_BODY";
                            break;

                        case "STARTDATE":
                            f.Field = "START_DATE";
                            f.Data.Type = "date";
                            break;

                        case "ENDDATE":
                            f.Field = "END_DATE";
                            f.Data.Type = "date";
                            break;

                        case "CREATEDDATE":
                            f.Field = "CREATED_DATE";
                            f.Data.Type = "date";
                            break;

                        case "CREATEDBY":
                            f.Field = "CREATED_BY";
                            f.Data.Type = "guid";
                            break;

                        case "CREATEDBYNAME":
                            f.Field = "CREATOR_NAME";
                            f.Data.Type = "string";
                            // Field names not listed fall through unchanged, so they must already
                            // be column names of the view.
                            break;
                    }
                });
            }
            return filterList;
        }
        /// <summary>
        /// Expects the column set of vw_system_messages, including the CREATOR_NAME and EMAIL
        /// columns that SYSTEM_MESSAGES itself does not receive on insert.
        /// </summary>
        internal SystemMessage GetSystemMessageFromRow(DataRow r)
        {
            SystemMessage m = new SystemMessage();
            m.SID = ParseGuid(r["MESSAGE_GUID"]);
            m.ID = int.Parse(r["MESSAGE_ID"].ToString());
            // MESSAGE_TYPE is converted to text and parsed, so a stored number such as 2 maps to
            // the enum member with that value.
            m.MessageType = (SystemMessageType)Enum.Parse(typeof(SystemMessageType), r["MESSAGE_TYPE"].ToString());
            m.MessageSubject = r["MESSAGE_SUBJECT"].ToString();
            m.MessageBody = r["MESSAGE_BODY"].ToString();
            // A missing start becomes DateTime.MinValue and a missing end becomes
            // DateTime.MaxValue, so callers see an open-ended window instead of a null.
            m.StartDate = r["START_DATE"] == System.DBNull.Value ? System.DateTime.MinValue : (System.DateTime)r["START_DATE"];
            m.EndDate = r["END_DATE"] == System.DBNull.Value ? System.DateTime.MaxValue : (System.DateTime)r["END_DATE"];
            m._createdby = ParseGuid(r["CREATED_BY"]);
            m._createddate = (System.DateTime)r["CREATED_DATE"];
            m.CreatedByName = r["CREATOR_NAME"].ToString();
            m.CreatedByEmail = r["EMAIL"].ToString();
            // A null DELETED_DATE leaves the value the new instance already holds.
            m._deleteddate = r["DELETED_DATE"] == DBNull.Value ? m._deleteddate : (DateTime)r["DELETED_DATE"];
            m._deletedby = ParseGuid(r["DELETED_BY"]);
            m._modifieddate = r["MODIFIED_DATE"] == DBNull.Value ? m._deleteddate : (DateTime)r["MODIFIED_DATE"];
            m._modifiedby = ParseGuid(r["MODIFIED_BY"]);
            // The returned message carries the service's token, so it acts for the same user as
            // the service that loaded it.
            m._token = _token;
            return m;
        }

        #endregion
    }
}
}
