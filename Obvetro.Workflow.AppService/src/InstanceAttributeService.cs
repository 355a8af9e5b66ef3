/*
 * Reads and writes instance attributes in the INSTANCE_ATTRIBUTE table, turning each row into an
 * InstanceAttribute through one shared mapper. Each method builds its own DataService from the
 * service's token, adds its parameters to the provider, then runs one SQL statement. Deletes are
 * soft: they stamp DELETED_DATE and DELETED_BY, and Find and List skip stamped rows while Select
 * does not. No method throws a database error to its caller: reads log it and return null or an
 * empty or partial list, and writes log it and return the exception message in place of the
 * ExecuteNonQuery result.
 */
using System;
using System.Collections.Generic;
using System.Data;


namespace Obvetro.Workflow.AppService {


	/// <summary>
	/// Summary description for InstanceAttributeList.
	/// </summary>
	public class InstanceAttributeList :  List<InstanceAttribute> {

		public InstanceAttributeList() {
		}
	}

	/// <summary>
	///  Service class for managing Instance Attributes
	/// </summary>
	public class InstanceAttributeService : BaseService {

		public InstanceAttributeService(Token t) : base(t) { }

		/// <summary>
		/// Matches on the attribute GUID alone, with no DELETED_DATE filter, so it also returns
		/// soft-deleted attributes. It returns null when no row matches or the query fails.
		/// </summary>
		public InstanceAttribute Select(string instance_attribute_sid) {
			string sql = @"SELECT INSTANCE_ATTRIBUTE_GUID, INSTANCE_GUID, ATTRIBUTE_KEY,  
                        ATTRIBUTE_TYPE, ATTRIBUTE_VALUE, ORDINAL
                        FROM INSTANCE_ATTRIBUTE 
                        WHERE INSTANCE_ATTRIBUTE_GUID = @instance_attribute_guid";

			DataService db = new DataService(_token);

			DataTable dt = new DataTable();

			InstanceAttribute item = null;

			db.Provider.AddParameter("@instance_attribute_guid", DbType.Guid, instance_attribute_sid);

			try {
				dt = db.Provider.DataTable(sql);
				if (dt.Rows.Count > 0) {
					item = GetInstanceAttrFromDataRow(dt.Rows[0]);
				}
			} catch (Exception ex) {
				this.LogError(ex, sql);
			}
			return item;

		}

		/// <summary>
		/// Only live rows match, and if several share the key, the first row of an unordered result
		/// is used.
		/// </summary>
		public InstanceAttribute Find(string instance_sid, string key) {
			string sql = @"SELECT INSTANCE_ATTRIBUTE_GUID, INSTANCE_GUID, ATTRIBUTE_KEY,  
                    ATTRIBUTE_TYPE, ATTRIBUTE_VALUE, ORDINAL
                        FROM INSTANCE_ATTRIBUTE 
                        WHERE INSTANCE_GUID = @instance_guid 
                        AND ATTRIBUTE_KEY = @key AND DELETED_DATE IS NULL ";

			DataService db = new DataService(_token);

			DataTable dt = new DataTable();

			InstanceAttribute item = null;

			db.Provider.AddParameter("@instance_guid", DbType.Guid, instance_sid);
			db.Provider.AddParameter("@key", DbType.String, key);


			try {
				dt = db.Provider.DataTable(sql);
				if (dt.Rows != null) {
					if (dt.Rows.Count > 0) {
						item = GetInstanceAttrFromDataRow(dt.Rows[0]);
					}
				}
			} catch (Exception ex) {
				this.LogError(ex, sql);
			}
			return item;

		}

		/// <summary>
		/// Returns an empty list when nothing matches or the query fails at once. If mapping a
		/// later row throws, the items already added are still returned.
		/// </summary>
		public InstanceAttributeList List(string instance_id) {
			string sql = @"SELECT INSTANCE_ATTRIBUTE_GUID, INSTANCE_GUID, ATTRIBUTE_KEY,  
                    ATTRIBUTE_TYPE, ATTRIBUTE_VALUE, ORDINAL
                        FROM INSTANCE_ATTRIBUTE 
                        WHERE INSTANCE_GUID = @instance_guid AND DELETED_DATE IS NULL ";

			InstanceAttributeList list = new InstanceAttributeList();

			DataService db = new DataService(_token);

			DataTable dt = new DataTable();

			// Appended after the WHERE clause, which works only because the literal ends with a
			// space, giving "... IS NULL ORDER BY ORDINAL".
			sql += "ORDER BY ORDINAL";

			InstanceAttribute item = null;

			db.Provider.AddParameter("@instance_guid", DbType.Guid, instance_id);

			try {
				dt = db.Provider.DataTable(sql);
				foreach (DataRow r in dt.Rows) {
					item = GetInstanceAttrFromDataRow(r);
					list.Add(item);
				}

			} catch (Exception ex) {
				this.LogError(ex, sql);
			}
			return list;

		}

		/// <summary>
		/// Returns whatever ExecuteNonQuery yields, or the exception's message string on failure,
		/// so callers must check the returned type. CREATED_BY is taken from the token's user
		/// rather than from the attribute.
		/// </summary>
		public object Insert(InstanceAttribute instanceAttribute) {
			object retVal = 0;
			DataService db = new DataService(_token);

			string sql = @"INSERT INTO INSTANCE_ATTRIBUTE
                         (INSTANCE_ATTRIBUTE_GUID,INSTANCE_GUID, ATTRIBUTE_KEY, 
                          ATTRIBUTE_VALUE, ATTRIBUTE_TYPE, ORDINAL, CREATED_DATE, CREATED_BY)
                      VALUES(@instance_attribute_guid,@instance_guid, 
                      @keyid, @value, @type, @ordinal, @created_date, @created_by)";

			db.Provider.AddParameter("@instance_attribute_guid", DbType.Guid, instanceAttribute.SID);
			db.Provider.AddParameter("@instance_guid", DbType.Guid, instanceAttribute.InstanceSID);
			db.Provider.AddParameter("@keyid", DbType.String, instanceAttribute.Key);
			db.Provider.AddParameter("@type", DbType.String, instanceAttribute.Type);
			db.Provider.AddParameter("@value", DbType.String, instanceAttribute.Value);
			db.Provider.AddParameter("@ordinal", DbType.Int32, instanceAttribute.Ordinal);
			db.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
			db.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);

			try {
				retVal = db.Provider.ExecuteNonQuery(sql);
			} catch (Exception ex) {
				this.LogError(ex, sql);
				retVal = ex.Message;
			}
			return retVal;
		}

		/// <summary>
		/// Runs Update once per item, each with its own DataService, and returns only the last
		/// result. An earlier failure's message is overwritten by later results, and an empty list
		/// returns 0.
		/// </summary>
		public object UpdateList(InstanceAttributeList instanceAttributes) {
			object retVal = 0;
			foreach (InstanceAttribute ia in instanceAttributes) {
				retVal = Update(ia);
			}
			return retVal;
		}

		/// <summary>
		/// Leaves INSTANCE_GUID and the delete stamps unchanged. It has no DELETED_DATE filter, so
		/// it also rewrites soft-deleted rows.
		/// </summary>
		public object Update(InstanceAttribute instanceAttribute) {
			object retVal = 0;
			DataService db = new DataService(_token);

			string sql = @"UPDATE INSTANCE_ATTRIBUTE 
                        SET ATTRIBUTE_KEY = @keyid,
                        ATTRIBUTE_TYPE =  @type, 
                        ATTRIBUTE_VALUE = @value, 
                        ORDINAL = @ordinal, 
                        MODIFIED_DATE = @modified_date, 
                        MODIFIED_BY = @modified_by
                      WHERE INSTANCE_ATTRIBUTE_GUID = @instance_attribute_guid";

			db.Provider.AddParameter("@instance_attribute_guid", DbType.Guid, instanceAttribute.SID);
			db.Provider.AddParameter("@keyid", DbType.String, instanceAttribute.Key);
			db.Provider.AddParameter("@type", DbType.String, instanceAttribute.Type);
			db.Provider.AddParameter("@value", DbType.String, instanceAttribute.Value);
			db.Provider.AddParameter("@ordinal", DbType.Int32, instanceAttribute.Ordinal);
			db.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
			db.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);

			try {
				retVal = db.Provider.ExecuteNonQuery(sql);
			} catch (Exception ex) {
				this.LogError(ex, sql);
				retVal = ex.Message;
			}
			return retVal;
		}

		/// <summary>
		/// Soft-deletes every live attribute of the instance. The DELETED_DATE IS NULL filter keeps
		/// the original stamps on rows that were already deleted.
		/// </summary>
		public object DeleteAttributesForInstance(string instance_id) {

			object retVal = 0;
			DataService db = new DataService(_token);
			db.Provider.DisposeParameters = false;

			string sql = @"UPDATE INSTANCE_ATTRIBUTE 
                        SET DELETED_DATE = @deleted_date, 
                        DELETED_BY = @deleted_by
                         WHERE INSTANCE_GUID = @instance_guid AND DELETED_DATE IS NULL";

			db.Provider.AddParameter("@instance_guid", DbType.Guid, instance_id);
			db.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
			db.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);

			try {
				retVal = db.Provider.ExecuteNonQuery(sql);
			} catch (Exception ex) {
				this.LogError(ex, sql);
				retVal = ex.Message;
			}


			return retVal;
		}

		/// <summary>
		/// Has no DELETED_DATE filter, so deleting an already deleted attribute again overwrites
		/// its original delete date and user.
		/// </summary>
		public object Delete(InstanceAttribute instanceAttribute) {
			object retVal = 0;
			DataService db = new DataService(_token);
			db.Provider.DisposeParameters = false;


			string sql = @"UPDATE INSTANCE_ATTRIBUTE 
                            SET DELETED_DATE = @deleted_date, 
                            DELETED_BY = @deleted_by
                           WHERE INSTANCE_ATTRIBUTE_GUID = @instance_attribute_guid";

			db.Provider.AddParameter("@instance_attribute_guid", DbType.Guid, instanceAttribute.SID);
			db.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
			db.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);

			try {
				retVal = db.Provider.ExecuteNonQuery(sql);
			} catch (Exception ex) {
				this.LogError(ex, sql);
				retVal = ex.Message;
			}

			return retVal;
		}

		/// <summary>
		/// A NULL key, type or value becomes an empty string, because DBNull's text is empty. A
		/// NULL or non-numeric ORDINAL makes int.Parse throw, and the calling method's catch then
		/// logs the error.
		/// </summary>
		private InstanceAttribute GetInstanceAttrFromDataRow(DataRow r) {
			return new InstanceAttribute {
				SID = ParseGuid(r["INSTANCE_ATTRIBUTE_GUID"]),
				InstanceSID = ParseGuid(r["INSTANCE_GUID"]),
				Type = r["ATTRIBUTE_TYPE"].ToString(),
				Key = r["ATTRIBUTE_KEY"].ToString(),
				Value = r["ATTRIBUTE_VALUE"].ToString(),
				Ordinal = int.Parse(r["ORDINAL"].ToString())
			};
		}
	}
}
