/*
 * Holds one stored-file record, and through the nested S3Service reads and writes its row in the
 * S3_OBJECT table. Each service method builds a fresh DataService from the caller's token,
 * registers named parameters on its Provider, then runs one SQL statement. Database errors are
 * logged with the SQL and swallowed, so callers get an empty or partial list, null, false or zero
 * instead of an exception. Rows are soft-deleted by stamping DELETED_DATE, and every read filters
 * those rows out. GetS3ObjectFromDataRow fills the backing fields directly, which the nested class
 * may do because it sits inside S3Object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;

namespace Obvetro.Workflow.AppService
{
	public class S3Object : BaseObject
	{
		private string _itaskrecipguid;
		private string _filesizestr;
		private string _awsobjectid;
		private string _origfilename;
		private DateTime _expires;
		private string _s3bucketname;
		private int _bytes;

		public S3Object()
		{
		}

		public string ITaskRecipGUID
		{
			get { return _itaskrecipguid; }
			set { _itaskrecipguid = value;}
		}

		public string FileSizePretty
		{
			get { return _filesizestr; }
			set { _filesizestr = value; }
		}

		public string AwsObjectID
		{
			get { return _awsobjectid; }
			set { _awsobjectid = value; }
		}

		public string OrigFileName
		{
			get { return _origfilename; }
			set { _origfilename = value; }
		}

		public DateTime Expires
		{
			get { return _expires; }
			set { _expires = value; }
		}

		public string S3BucketName
		{
			get { return _s3bucketname; }
			set { _s3bucketname = value; }
		}

		public int Bytes
		{
			get { return _bytes; }
			set { _bytes = value; }
		}

		/// <summary>
		/// Each call runs under the token passed in here, and its UserID is written into
		/// CREATED_BY, MODIFIED_BY or DELETED_BY.
		/// </summary>
		public class S3Service : BaseService
		{
			public S3Service(Token t) : base(t)
			{
			}
			
			/// <summary>
			/// Returns the live files of one task recipient, oldest first by CREATED_DATE. The
			/// string argument is sent as a Guid parameter.
			/// </summary>
			public S3ObjectList List(string ireciptaskguid)
			{
				string sql = "SELECT S3_OBJECT_GUID, ITASK_RECIPIENT_GUID, FILE_SIZE_PRETTY, AWS_OBJECT_ID, ORIG_FILE_NAME, EXPIRES, S3_BUCKET_NAME, BYTES, CREATED_DATE, MODIFIED_DATE "
					+ " FROM S3_OBJECT WHERE ITASK_RECIPIENT_GUID = @itask_recip_guid AND DELETED_DATE IS NULL ORDER BY CREATED_DATE";

				S3ObjectList _objectlist = new S3ObjectList();
				DataService _dataservice = new DataService(_token);
				DataTable _datatable = new DataTable();

				_dataservice.Provider.AddParameter("@itask_recip_guid", DbType.Guid, ireciptaskguid);

				try
				{
					// If a row fails to map, the loop stops there. The catch logs the error, and
					// the rows added before that one are still returned.
					foreach (DataRow s3row in _dataservice.Provider.DataTable(sql).Rows)
					{
						S3Object s = this.GetS3ObjectFromDataRow(s3row);
						_objectlist.Add(s);
					}
				}
				catch (Exception ex)
				{
					LogError(ex, sql);
				}

				return _objectlist;
			}

			/// <summary>
			/// Returns live files whose EXPIRES is strictly earlier than the argument, so a row
			/// expiring exactly at expiresbefore is left out.
			/// </summary>
			public S3ObjectList List(DateTime expiresbefore)
			{
				string sql = "SELECT S3_OBJECT_GUID, ITASK_RECIPIENT_GUID, FILE_SIZE_PRETTY, AWS_OBJECT_ID, ORIG_FILE_NAME, EXPIRES, S3_BUCKET_NAME, BYTES, CREATED_DATE, MODIFIED_DATE "
					+ " FROM S3_OBJECT WHERE EXPIRES < @expires_before AND DELETED_DATE IS NULL ORDER BY CREATED_DATE";

				S3ObjectList _objectlist = new S3ObjectList();
				DataService _dataservice = new DataService(_token);
				DataTable _datatable = new DataTable();

				_dataservice.Provider.AddParameter("@expires_before", DbType.DateTime, expiresbefore);

				try
				{
					foreach (DataRow s3row in _dataservice.Provider.DataTable(sql).Rows)
					{
						S3Object s = this.GetS3ObjectFromDataRow(s3row);
						_objectlist.Add(s);
					}
				}
				catch (Exception ex)
				{
					LogError(ex, sql);
				}

				return _objectlist;
			}


			/// <summary>
			/// Uses the caller's SID as the key, so SID must be set before the call. If the insert
			/// fails, the error is logged and null is returned.
			/// </summary>
			public Object Insert(S3Object s3object)
			{
				DataService _dataservice = new DataService(_token);
				string sql = "INSERT INTO S3_OBJECT (S3_OBJECT_GUID, ITASK_RECIPIENT_GUID, FILE_SIZE_PRETTY, AWS_OBJECT_ID, ORIG_FILE_NAME,"
				+ " EXPIRES, S3_BUCKET_NAME, BYTES, CREATED_DATE, CREATED_BY) VALUES(@s3_object_guid, @itask_recipient_guid, @file_size_pretty, @aws_object_id, @orig_file_name,"
				+ " @expires, @s3_bucket_name, @bytes, @created_date, @created_by)";
					
				_dataservice.Provider.AddParameter("@s3_object_guid", DbType.Guid, s3object.SID);
				_dataservice.Provider.AddParameter("@itask_recipient_guid", DbType.Guid, s3object.ITaskRecipGUID);
				_dataservice.Provider.AddParameter("@file_size_pretty", DbType.String, s3object.FileSizePretty);
				_dataservice.Provider.AddParameter("@aws_object_id", DbType.String, s3object.AwsObjectID);
				_dataservice.Provider.AddParameter("@orig_file_name", DbType.String, s3object.OrigFileName);
				_dataservice.Provider.AddParameter("@expires", DbType.DateTime, s3object.Expires);
				_dataservice.Provider.AddParameter("@s3_bucket_name", DbType.String, s3object.S3BucketName);
				_dataservice.Provider.AddParameter("@bytes", DbType.Int32, s3object.Bytes);
				_dataservice.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
				// CREATED_DATE is stamped here in UTC rather than taken from the object, while
				// EXPIRES is stored exactly as the caller set it.
				_dataservice.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);

				try
				{
					_dataservice.Provider.ExecuteNonQuery(sql);
				}
				catch (Exception ex)
				{
					LogError(ex, sql);
					return null;
				}
				// On success the caller's own SID comes back, so a non-null result means the row
				// was written under that key.
				return s3object.SID;
			}


			/// <summary>
			/// True when at least one live row carries this AWS object id. A query error is logged
			/// and leaves the empty DataTable in place, so it reads as false.
			/// </summary>
			public Boolean S3ObjUploaded(string awsobjectid)
			{
				DataService _dataservice = new DataService(_token);
				string sql = "SELECT S3_OBJECT_GUID, ITASK_RECIPIENT_GUID, FILE_SIZE_PRETTY, AWS_OBJECT_ID, ORIG_FILE_NAME, EXPIRES, S3_BUCKET_NAME, BYTES, CREATED_DATE, MODIFIED_DATE "
					+ " FROM S3_OBJECT WHERE AWS_OBJECT_ID = @aws_object_id AND DELETED_DATE IS NULL ";

				DataTable _datatable = new DataTable();

				_dataservice.Provider.AddParameter("@aws_object_id", DbType.String, awsobjectid);

				try
				{
					_datatable = _dataservice.Provider.DataTable(sql);
				}
				catch (Exception ex)
				{
					LogError(ex, sql);
				}

				Boolean result = false;
				if (_datatable.Rows.Count > 0)
				{
					result = true;
				}
				return result;
				
			}


			/// <summary>
			/// Overwrites every editable column of the row keyed by SID and stamps MODIFIED_DATE
			/// and MODIFIED_BY, leaving the CREATED columns alone. It returns the number of rows
			/// affected, so 0 means no row had that SID or the statement failed and was logged.
			/// </summary>
			public int Update(S3Object s3object)
			{
				DataService _dataservice = new DataService(_token);
				string sql = "UPDATE S3_OBJECT SET " +
							"ITASK_RECIPIENT_GUID =  @itask_recipient_guid, " +
							"FILE_SIZE_PRETTY = @file_size_pretty, " +
							"AWS_OBJECT_ID = @aws_object_id, " +
							"ORIG_FILE_NAME = @orig_file_name, " +
							"EXPIRES = @expires, " +
							"S3_BUCKET_NAME = @s3_bucket_name, " +
							"BYTES = @bytes, " +
							"MODIFIED_DATE = @modified_date, " +
							"MODIFIED_BY = @modified_by " +
							" WHERE S3_OBJECT_GUID = @s3_object_guid";


				_dataservice.Provider.AddParameter("@s3_object_guid", DbType.Guid, s3object.SID);
				_dataservice.Provider.AddParameter("@itask_recipient_guid", DbType.Guid, s3object.ITaskRecipGUID);
				_dataservice.Provider.AddParameter("@file_size_pretty", DbType.String, s3object.FileSizePretty);
				_dataservice.Provider.AddParameter("@aws_object_id", DbType.String, s3object.AwsObjectID);
				_dataservice.Provider.AddParameter("@orig_file_name", DbType.String, s3object.OrigFileName);
				_dataservice.Provider.AddParameter("@expires", DbType.DateTime, s3object.Expires);
				_dataservice.Provider.AddParameter("@s3_bucket_name", DbType.String, s3object.S3BucketName);
				_dataservice.Provider.AddParameter("@bytes", DbType.Int32, s3object.Bytes);
				_dataservice.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
				_dataservice.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);

				int retval = 0;
				try 
				{
					retval = _dataservice.Provider.ExecuteNonQuery(sql);
				}
				catch (Exception ex) 
				{
					LogError(ex, sql);
				}
				
				return retval;
			}

			/// <summary>
			/// The row stays in the table but gets DELETED_DATE and DELETED_BY, which hides it from
			/// both List overloads and S3ObjUploaded. The affected-row count comes back boxed as an
			/// Object, with 0 when nothing matched or the update failed.
			/// </summary>
			public Object Delete(string s3object_guid)
			{
				DataService _dataservice = new DataService(_token);
				string sql = @"UPDATE S3_OBJECT " +
							"SET DELETED_DATE = @deleted_date, " +
							"DELETED_BY = @deleted_by " +
							"WHERE S3_OBJECT_GUID = @s3_object_guid";

				_dataservice.Provider.AddParameter("@s3_object_guid", DbType.Guid, s3object_guid);
				_dataservice.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
				_dataservice.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);

				int retval = 0;
				try
				{
					retval = _dataservice.Provider.ExecuteNonQuery(sql);
				}
				catch (Exception ex)
				{
					LogError(ex, sql);
				}
				return retval;
			}

			/// <summary>
			/// Maps one S3_OBJECT row onto a new S3Object. CREATED_DATE and MODIFIED_DATE are read
			/// only when the table has those columns, and a null MODIFIED_DATE keeps the object's
			/// default. The other columns must be present.
			/// </summary>
			internal S3Object GetS3ObjectFromDataRow(DataRow r)
			{
				S3Object _answer = new S3Object();
				_answer._awsobjectid = r["AWS_OBJECT_ID"].ToString();
				// BYTES passes through its string form. A null column gives an empty string, which
				// int.Parse rejects with an exception that the calling List catches.
				_answer._bytes = int.Parse(r["BYTES"].ToString());
				_answer._createddate =  r.Table.Columns.Contains("CREATED_DATE") ? (DateTime)r["CREATED_DATE"] : _answer.CreatedDate ;
				_answer._expires = (DateTime)r["EXPIRES"];
				_answer._filesizestr = r["FILE_SIZE_PRETTY"].ToString();
				_answer._itaskrecipguid = ParseGuid(r["ITASK_RECIPIENT_GUID"]);
				_answer._modifieddate = r.Table.Columns.Contains("MODIFIED_DATE") ? r["MODIFIED_DATE"] != System.DBNull.Value ? (DateTime)r["MODIFIED_DATE"] : _answer.ModifiedDate : _answer.ModifiedDate;
				_answer._origfilename = r["ORIG_FILE_NAME"].ToString();
				_answer._s3bucketname = r["S3_BUCKET_NAME"].ToString();
				_answer._sid = ParseGuid(r["S3_OBJECT_GUID"]); 
				return _answer;
			}


		} //end nested s3 object sqlservice
	}
}
