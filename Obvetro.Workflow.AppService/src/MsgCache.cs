/*
 * Stores and reads text messages in two database tables, building a new DataService from the
 * caller's token for each call. Plain messages go into MESSAGE_CACHE under a new sequential id,
 * which is returned for later lookup. Consumer messages go into CONSUMER_CACHE and are reached
 * either by their own id or by a consumer id plus key. CacheConsumerMessage looks that pair up
 * first and then inserts or updates, so a pair keeps reusing the row it already has. Consumer
 * reads skip deleted or expired rows and return null when nothing matches.
 */
using System;
using System.Data;
using System.Linq;
using Obvetro.ObjConversionService;
using Newtonsoft.Json;
using System.Data.SqlClient;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Result of the retrieve methods, which fill Message and, for consumer rows, Endpoint; none of
    /// them sets Expires.
    /// </summary>
    public class MsgCache
    {
        public string Message { get; set; }
        public string Endpoint { get; set; }
        public DateTime? Expires { get; set; }
        public class MsgCacheService : BaseService
        {
            public MsgCacheService(Token t)
                : base(t)
            {
            }

            /// <summary>
            /// Inserts the body under a new sequential id, stamped with the token's user and the
            /// current UTC time, and returns that id as the key for RetrieveMessage.
            /// </summary>
            public string CacheMessage(string messageBody)
            {
                DataService dbService = new DataService(_token);
                string messageGUID = NewSeqGuid();
                dbService.Provider.AddParameter("@message_guid", DbType.Guid, messageGUID);
                dbService.Provider.AddParameter("@message", DbType.String, messageBody);
                dbService.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
                dbService.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                string sql = @"insert into MESSAGE_CACHE
                                (MESSAGE_GUID,MESSAGE,CREATED_BY,CREATED_DATE)
                                values
                                (@message_guid,@message,@created_by,@created_date)";
                dbService.Provider.ExecuteNonQuery(sql);
                return messageGUID;
            }

            /// <summary>
            /// Looks the row up by id only and returns null when no row has it. Unlike the consumer
            /// reads, it applies no expiry or deletion filter.
            /// </summary>
            public MsgCache RetrieveMessage(string msgSID)
            {
                DataService dbService = new DataService(_token);
                dbService.Provider.AddParameter("@message_guid", DbType.Guid, msgSID);
                dbService.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
                string sql = @"select MESSAGE from MESSAGE_CACHE
                                where MESSAGE_GUID = @message_guid";
                var table = dbService.Provider.DataTable(sql);
                MsgCache msg = null;
                if (table.Rows.Count > 0)
                {
                    msg = new MsgCache()
                    {
                        Message = table.Rows[0][0].ToString()
                    };
                }

                return msg;
            }

            /// <summary>
            /// Adds a consumer row with a new sequential id; a null expires is read as never
            /// expiring. It does not check for an existing row with the same consumer and key,
            /// which CacheConsumerMessage does first.
            /// </summary>
            public string InsertConsumerMessage(string messageBody, string endpoint, string key, string consumer_guid, DateTime? expires)
            {
                DataService dbService = new DataService(_token);
                string messageGUID = NewSeqGuid();
                dbService.Provider.AddParameter("@ccache_guid", DbType.Guid, messageGUID);
                dbService.Provider.AddParameter("@message", DbType.String, messageBody);
                dbService.Provider.AddParameter("@key", DbType.String, key);
                dbService.Provider.AddParameter("@endpoint", DbType.String, endpoint);
                dbService.Provider.AddParameter("@consumer_guid", DbType.Guid, consumer_guid);
                dbService.Provider.AddParameter("@expires", DbType.DateTime, expires);
                dbService.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
                dbService.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                string sql = @"insert into CONSUMER_CACHE
                                (CCACHE_GUID,MESSAGE,CACHE_KEY,ENDPOINT,CONSUMER_GUID,EXPIRATION_DATE,CREATED_BY,CREATED_DATE)
                                values
                                (@ccache_guid,@message,@key,@endpoint,@consumer_guid,@expires,@created_by,@created_date)";
                dbService.Provider.ExecuteNonQuery(sql);
                return messageGUID;
            }

            /// <summary>
            /// Overwrites the message, endpoint and expiry of the row with this id. It also sets
            /// DELETED_DATE back to null, so a row marked deleted becomes readable again. Consumer
            /// and key are left as they were, and the id passed in is returned.
            /// </summary>
            public string UpdateConsumerMessage(string msgSID, string messageBody, string endpoint, DateTime? expires)
            {
                DataService dbService = new DataService(_token);
                dbService.Provider.AddParameter("@ccache_guid", DbType.Guid, msgSID);
                dbService.Provider.AddParameter("@message", DbType.String, messageBody);
                dbService.Provider.AddParameter("@endpoint", DbType.String, endpoint);
                dbService.Provider.AddParameter("@expires", DbType.DateTime, expires);
                dbService.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);
                dbService.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                string sql = @"update CONSUMER_CACHE
                                    SET MESSAGE = @message,
                                        ENDPOINT = @endpoint,
                                        EXPIRATION_DATE = @expires,
                                        DELETED_DATE = null,
                                        MODIFIED_BY = @modified_by,
                                        MODIFIED_DATE = @modified_date
                                    WHERE CCACHE_GUID = @ccache_guid";
                dbService.Provider.ExecuteNonQuery(sql);
                return msgSID;
            }

            /// <summary>
            /// Upsert by consumer and key. The id lookup matches rows whatever their deleted or
            /// expiration dates, so a deleted or expired entry for the pair is revived in place
            /// instead of gaining a second row. A null or empty id inserts a new row. Leaving
            /// expires out stores null, meaning no expiry.
            /// </summary>
            public string CacheConsumerMessage(string messageBody, string endpoint, string key, string consumer_guid, DateTime? expires = null)
            {
                string msg_sid = GetConsumerMessageID(consumer_guid, key);
                if (string.IsNullOrEmpty(msg_sid))
                {
                    return InsertConsumerMessage(messageBody, endpoint, key, consumer_guid, expires);
                }
                else
                {
                    return UpdateConsumerMessage(msg_sid, messageBody, endpoint, expires);
                }
            }

            /// <summary>
            /// Reads a consumer entry by its own id. Returns null when the row is missing, deleted
            /// or expired; otherwise returns Message and Endpoint from the first row.
            /// </summary>
            public MsgCache RetrieveConsumerMessage(string msgSID)
            {
                DataService dbService = new DataService(_token);
                dbService.Provider.AddParameter("@message_guid", DbType.Guid, msgSID);
                // The expiry test is strict: a row whose EXPIRATION_DATE equals this UtcNow value
                // is already expired. Because the comparison is against UtcNow, stored expiry
                // values are read as UTC.
                dbService.Provider.AddParameter("@expires", DbType.DateTime, DateTime.UtcNow);
                string sql = @"select MESSAGE,ENDPOINT from CONSUMER_CACHE
                                where CCACHE_GUID = @message_guid and DELETED_DATE is null 
                            and (EXPIRATION_DATE is null or EXPIRATION_DATE > @expires)";
                var table = dbService.Provider.DataTable(sql);
                MsgCache msg = null;
                if (table.Rows.Count > 0)
                {
                    msg = new MsgCache()
                    {
                        Message = table.Rows[0][0].ToString(),
                        Endpoint = table.Rows[0][1].ToString()
                    };
                }
                return msg;
            }

            /// <summary>
            /// Uses the same filters as the id overload, but finds the row by consumer and key. If
            /// several live rows match, only the first row the query returns is used.
            /// </summary>
            public MsgCache RetrieveConsumerMessage(string consumer_guid, string key)
            {
                DataService dbService = new DataService(_token);
                dbService.Provider.AddParameter("@consumer_guid", DbType.Guid, consumer_guid);
                dbService.Provider.AddParameter("@key", DbType.String, key);
                dbService.Provider.AddParameter("@expires", DbType.DateTime, DateTime.UtcNow);
                string sql = @"select MESSAGE,ENDPOINT from CONSUMER_CACHE
                                where CONSUMER_GUID = @consumer_guid and CACHE_KEY = @key AND
                                DELETED_DATE is null 
                            and (EXPIRATION_DATE is null or EXPIRATION_DATE > @expires)";
                var table = dbService.Provider.DataTable(sql);
                MsgCache msg = null;
                if (table.Rows.Count > 0)
                {
                    msg = new MsgCache()
                    {
                        Message = table.Rows[0][0].ToString(),
                        Endpoint = table.Rows[0][1].ToString()
                    };
                }
                return msg;
            }

            /// <summary>
            /// Returns the pair's row id through GetSingleItem with no filter on deleted or
            /// expiration dates, which lets CacheConsumerMessage reuse such rows.
            /// </summary>
            public string GetConsumerMessageID(string consumer_guid, string key)
            {
                DataService dbService = new DataService(_token);
                dbService.Provider.AddParameter("@consumer_guid", DbType.Guid, consumer_guid);
                dbService.Provider.AddParameter("@key", DbType.String, key);
                string sql = @"select CCACHE_GUID from CONSUMER_CACHE
                                where CONSUMER_GUID = @consumer_guid and CACHE_KEY = @key";
                return dbService.Provider.GetSingleItem(sql);
            }
        }
    }
}
