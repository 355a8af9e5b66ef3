/*
 * Reads and writes the attribute values of a data object, which is one row in the table named by
 * its DataObjectType, with columns listed by DataObjectTypeColumnService. Each
 * DataObjectAttributeValue holds one column's value as a string along with that column's form
 * metadata. ListAttributesForDataObject builds those lists. CreateOrEditDataObjectWithAttributes
 * inserts a row when no ID is given and otherwise hands off to UpdateAttributesForDataObject. On
 * both writes, FILE and PICTURE values are file keys: SaveDataObjectFile moves each one from temp
 * storage into the object's folder and registers it as an attachment before the key is written to
 * the column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Obvetro.Workflow.AppService
{
	/// <summary>
	/// Label, type, width, required, mandatory and show-on-form settings are copied from the column
	/// definition, so each value carries what a form needs to render it.
	/// </summary>
	public class DataObjectAttributeValue : BaseObject
	{
		private string _attributename;
		private string _attributevalue;
		private string _columnlabel;
		private string _columntype;
		private string _columnwidth;
		private string _dataobjectypeSid;
		private string _dataobjectId;
		private int _ordinal;
		private string _required;
		private string _mandatory;
		private string _showonform;
		private string _columnSid;


		public DataObjectAttributeValue()
		{ }
		/// <summary>
		/// Only this constructor keeps a token; the parameterless one, which the service uses,
		/// leaves it unset.
		/// </summary>
		public DataObjectAttributeValue(Token t)
		{
			_token = t;
			tv = true;
		}

		public string AttributeName
		{
			get { return _attributename; }
			set { _attributename = value; }
		}
		public string AttributeValue
		{
			get { return _attributevalue; }
			set { _attributevalue = value; }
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

		public string ColumnWidth
		{
			get { return _columnwidth; }
			set { _columnwidth = value; }
		}
		public string ColumnSID
		{
			get { return _columnSid; }
			set { _columnSid = value; }
		}
		public string DataObjectTypeSID
		{
			get { return _dataobjectypeSid; }
			set { _dataobjectypeSid = value; }
		}
		public string DataObjectID
		{
			get { return _dataobjectId; }
			set { _dataobjectId = value; }
		}
		public string Required
		{
			get { return _required; }
			set { _required = value; }
		}
		public string MandatoryColumn
		{
			get { return _mandatory; }
			set { _mandatory = value; }
		}
		public string ShowOnForm
		{
			get { return _showonform; }
			set { _showonform = value; }
		}
		public int Ordinal
		{
			get { return _ordinal; }
			set { _ordinal = value; }
		}

	}

	public class DataObjectAttributeValueService : BaseService
	{
		public DataObjectAttributeValueService(Token t)
			: base(t)
		{
		}

		/// <summary>
		/// Returns one entry per type column, in the order the column service lists them. When an
		/// ID is given, the values come from the stored row; with no ID, every value is null. Each
		/// prefillValues item is a pair of column name and value, and it overrides the entry with
		/// the same name.
		/// </summary>
		public DataObjectAttributeValueList ListAttributesForDataObject(string data_obj_type_sid, string dataobjectid, object[][] prefillValues = null)
		{
			DataObjectTypeService typeService = new DataObjectTypeService(_token);
			DataObjectType otype = typeService.Select(data_obj_type_sid);
			
			Obvetro.DataService.Provider p = typeService.GetProviderFromDataObjectType(data_obj_type_sid);

			DataObjectAttributeValueList aList = new DataObjectAttributeValueList();

			DataTable dt = new DataTable();
			DataObjectTypeColumnService tcService = new DataObjectTypeColumnService(_token);
			DataObjectTypeColumnList tcList = tcService.List(data_obj_type_sid);

			if (!String.IsNullOrEmpty(dataobjectid))
			{
				string sql_select = "SELECT ";
				foreach (DataObjectTypeColumn tc in tcList)
					sql_select += (tc.Name + ",");
				// remove last comma
				sql_select = sql_select.Substring(0, sql_select.Length - 1);
				sql_select += " FROM " + otype.TableName + " WHERE " + otype.IDColumn + "=@dataojbectid";
				// The ID is bound as a Guid parameter on the provider chosen for this type.
				p.AddParameter("@dataojbectid", DbType.Guid, dataobjectid);

				try
				{
					DataTable dtAttributes = p.DataTable(sql_select);
					foreach (DataRow r in dtAttributes.Rows)
						aList = GetDataOjbectAttributeValuesFromDataRow(r, tcList, otype, dataobjectid);
				}
				catch (Exception e)
				{
					// A failed read is logged with its SQL and not rethrown, so the caller gets an
					// empty list, apart from any prefill.
					LogError(e, sql_select);
				}
			}
			else
			{
				// Create empty item if data obj is not defined. 
				// Initialize object with empty values.
				foreach (DataObjectTypeColumn tc in tcList)
				{
					DataObjectAttributeValue aObj = new DataObjectAttributeValue();
					aObj.DataObjectID = dataobjectid;
					aObj.DataObjectTypeSID = otype.SID;
					aObj.AttributeName = tc.Name;
					aObj.AttributeValue = null;
					aObj.ColumnLabel = tc.ColumnLabel;
					aObj.ColumnType = tc.ColumnType;
					aObj.ColumnWidth = tc.ColumnWidth;
					aObj.ColumnSID = tc.SID;
					aObj.Required = tc.Required;
					aObj.ShowOnForm = tc.ShowOnForm;
					aObj.MandatoryColumn = tc.MandatoryColumn;
					aList.Add(aObj);
				}
			}
			if (prefillValues != null)
			{
				// ToDictionary throws if two pairs share a name or a name is null.
				Dictionary<string, object> prefillDict = prefillValues.ToDictionary(o => o[0].ToString(), o => o[1]);
                foreach (var x in aList)
                {
                    if (prefillDict.ContainsKey(x.AttributeName))
                        x.AttributeValue = prefillDict[x.AttributeName] as string;
                }
            }

			return aList;

		}

        /// <summary>
        /// Returns the object's ID: the new one after an insert, or the given one after an update.
        /// </summary>
        public string CreateOrEditDataObjectWithAttributes(string data_obj_type_sid, string data_obj_id, object[][] attributes)
        {
            if (!string.IsNullOrEmpty(data_obj_id))
                return UpdateAttributesForDataObject(data_obj_type_sid, data_obj_id, attributes);

            DataObjectTypeService typeService = new DataObjectTypeService(_token);
            DataObjectType otype = typeService.Select(data_obj_type_sid);

            Obvetro.DataService.Provider p = typeService.GetProviderFromDataObjectType(data_obj_type_sid);

            DataObjectTypeColumnService tcService = new DataObjectTypeColumnService(_token);
            DataObjectTypeColumnList tcList = tcService.List(otype.SID);

            // The new DataObject's ObjectID is the key of the inserted row and names the folder
            // for its files.
            DataObject dataobj = new DataObject(_token);

            string sql_insert = "INSERT INTO " + otype.TableName + " ( " + otype.IDColumn + ",";
            // With attributes NAME and PHOTO and table T keyed by ID, the statement becomes
            // "INSERT INTO T ( ID,NAME,PHOTO, CREATED_DATE, CREATED_BY ) VALUES (@objectID,
            // @param0,@param1,@created_date, @created_by)". Index i ties each column name to its
            // parameter.
            for (int i = 0; i < attributes.Length; i++)
                sql_insert += attributes[i][0]?.ToString() + ",";
            // Add creator and creation date always
            sql_insert += " CREATED_DATE, CREATED_BY ) VALUES (@objectID,  ";
            for (int i = 0; i < attributes.Length; i++)
                sql_insert += "@param" + i + ",";
            sql_insert += "@created_date, @created_by)";

            p.AddParameter("@objectID", DbType.Guid, dataobj.ObjectID);
            p.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
            p.AddParameter("@created_by", DbType.Guid, _token.UserID);

            for (int i = 0; i < attributes.Length; i++)
            {
                // The column is matched by exact name; when no column matches, col is null and the
                // lines below throw.
                DataObjectTypeColumn col = tcList.Find(delegate(DataObjectTypeColumn t) { return t.Name == attributes[i][0] as string; });
                DbType type = DataObjectTypeService.GetParameterTypeForDB(col);
                object o = attributes[i][1];

                if (col.ColumnType == "FILE" || col.ColumnType == "PICTURE")
                {
                    // save file in the data object storage location
                    o = SaveDataObjectFile(dataobj.ObjectID, o as string);
                }

                p.AddParameter("@param" + i, type, o);                
            }

            try
            {
                p.ExecuteNonQuery(sql_insert);
            }
            catch (Exception e)
            {
                LogError(e, sql_insert);
                // Unlike the read in ListAttributesForDataObject, a failed write is logged and
                // then rethrown.
                throw;
            }

            return dataobj.ObjectID;
        }



        /// <summary>
        /// Update DataObject attribute with given ObjID
        /// Updates file into storage under storage\dataid\dataobjects\data_object_id\file
        /// </summary>
        /// <param name="data_obj_type_sid"></param>
        /// <param name="dataobjectid"></param>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public string UpdateAttributesForDataObject(string data_obj_type_sid, string dataobjectid, object[][] attributes)
		{
			DataObjectTypeService typeService = new DataObjectTypeService(_token);
			DataObjectType otype = typeService.Select(data_obj_type_sid);

			Obvetro.DataService.Provider p = typeService.GetProviderFromDataObjectType(data_obj_type_sid);

			DataObjectTypeColumnService tcService = new DataObjectTypeColumnService(_token);
			DataObjectTypeColumnList tcList = tcService.List(otype.SID);

			string sql_update = "UPDATE " + otype.TableName + " SET ";
			// With attributes NAME and PHOTO this becomes "UPDATE T SET
			// NAME=@param0,PHOTO=@param1,MODIFIED_DATE = @updated_date, MODIFIED_BY = @updated_by
			// WHERE ID=@dataojbectid".
			for (int i = 0; i < attributes.Length; i++)
				sql_update += attributes[i][0]?.ToString() + "=@param" + i + ",";
			// update modifier and date always
			sql_update += "MODIFIED_DATE = @updated_date, MODIFIED_BY = @updated_by ";
			sql_update += " WHERE " + otype.IDColumn + "=@dataojbectid";

			p.AddParameter("@dataojbectid", DbType.Guid, dataobjectid);
			for (int i = 0; i < attributes.Length; i++)
            {
                DataObjectTypeColumn col = tcList.Find(delegate (DataObjectTypeColumn t) { return t.Name == attributes[i][0] as string; });
                DbType type = DataObjectTypeService.GetParameterTypeForDB(col);
                object o = attributes[i][1];

                if (col.ColumnType == "FILE" || col.ColumnType == "PICTURE")
                {
                    // save file in the data object storage location
                    o = SaveDataObjectFile(dataobjectid, o as string);
                }

                p.AddParameter("@param" + i, type, o);
            }
				

			p.AddParameter("@updated_date", DbType.DateTime, DateTime.UtcNow);
			p.AddParameter("@updated_by", DbType.Guid, _token.UserID);

			try
			{
				p.ExecuteNonQuery(sql_update);
			}
			catch (Exception e)
			{
				LogError(e, sql_update);
				throw;
			}

			return dataobjectid;
		}


		/// <summary>
		/// Turns one table row into a value list in column order, tagged with the object ID and
		/// type SID.
		/// </summary>
		private DataObjectAttributeValueList GetDataOjbectAttributeValuesFromDataRow(DataRow r, DataObjectTypeColumnList columns, DataObjectType dotype, string dataobjectid)
		{
			DataObjectAttributeValueList aList = new DataObjectAttributeValueList();
			Attachment.AttachmentService atService = new Attachment.AttachmentService(_token);

			foreach (DataObjectTypeColumn tc in columns)
			{
				DataObjectAttributeValue aObj = new DataObjectAttributeValue();
				aObj.DataObjectID = dataobjectid;
				aObj.DataObjectTypeSID = dotype.SID;
				aObj.AttributeName = tc.Name;
				if (tc.IsFileAttribute() && !r.IsNull(tc.Name))
				{
					// A stored file reference becomes "key|file name", joining the parsed key and
					// the attachment's file name with a pipe.
					aObj.AttributeValue = ParseGuid(r[tc.Name]) + "|" + atService.GetFileName(ParseGuid(r[tc.Name]));
				}
				else
				{
					// A database null arrives as DBNull rather than null, so for plain columns it
					// comes back as an empty string.
					aObj.AttributeValue = GetColumnValue(r[tc.Name], tc);
				}
				aObj.ColumnLabel = tc.ColumnLabel;
				aObj.ColumnType = tc.ColumnType;
				aObj.ColumnWidth = tc.ColumnWidth;
				aObj.ColumnSID = tc.SID;
				aObj.Required = tc.Required;
				aObj.ShowOnForm = tc.ShowOnForm;
				aObj.MandatoryColumn = tc.MandatoryColumn;
				aList.Add(aObj);
			}

			return aList;
		}

		private string GetColumnValue(object value, DataObjectTypeColumn col)
		{
			if (value == null)
				return null;

			// GUID and DOTYPE-prefixed columns are normalized through ParseGuid; every other type
			// uses ToString.
			if (col.ColumnType == "GUID" || col.ColumnType.StartsWith("DOTYPE"))
			{
				return ParseGuid(value);
			}
			return value.ToString();
		}

        /// <summary>
        /// Moves an uploaded dataobject file and its _meta file from temp storage to
        /// storage\dataid\dataobjects\data_object_sid\fileKey and registers it as an attachment.
        /// </summary>
		public string SaveDataObjectFile(string data_object_sid, string fileKey)
		{
            // An empty key means there is no file to save, and the caller stores null.
            if (string.IsNullOrEmpty(fileKey))
                return null;
            // The key is used as a file name in both the temp folder and the storage folder. A key
            // that differs from its own file-name part (such as "a/b"), or that is "." or "..", is
            // rejected.
            if (fileKey != System.IO.Path.GetFileName(fileKey) || fileKey == "." || fileKey == "..")
                throw new ArgumentException("Invalid file key", "fileKey");

			Attachment.AttachmentService atService = new Attachment.AttachmentService(_token);
			Attachment attachment = new Attachment();

			string basepath = AttachmentsBasePath;
			
            string fulldir = StoragePathCombine(basepath, _token.DataID, "dataobjects", data_object_sid);
            // A key already in the object's folder is returned as is, so saving again with an
            // unchanged key creates no second attachment.
            if (File.Exists(fulldir + StorageDelimeter + fileKey))
            {
                return fileKey;
            }
            else if (!UseCloudFiles)
            {
				if (!System.IO.Directory.Exists(fulldir))
					System.IO.Directory.CreateDirectory(fulldir);
			}

			string tmpBasePath = TempStoragePath;
			Dictionary<string, string> meta = new Dictionary<string, string>();
			string tmppath = System.IO.Path.Combine(tmpBasePath, fileKey);

            // if the uploaded file exists in temp storage, move it to the dataobject folder
            if (File.Exists(System.IO.Path.Combine(tmpBasePath, fileKey)))
			{
				// Each meta line has the form "name|value". A repeated name keeps its last value,
				// a line with no pipe throws, and any text after a second pipe is ignored.
				using (StreamReader metaReader = new StreamReader(tmppath + "_meta"))
				{
					string str = metaReader.ReadLine();
					while (str != null)
					{
						meta[str.Split('|')[0]] = str.Split('|')[1];
						str = metaReader.ReadLine();
					}
					metaReader.Close();
					metaReader.Dispose();
				}

				// save data obj file on the proper location under the dataobjects folder
				SaveFileToStorage(tmppath, fulldir + StorageDelimeter + fileKey);
				SaveFileToStorage(tmppath + "_meta", fulldir + StorageDelimeter + fileKey + "_meta");

				attachment.AttachmentType = AttachmentType.File;
				// The meta file must have a formatted_filename line, or this lookup throws.
				attachment.Name = meta["formatted_filename"];
				// The attachment SID is the file key, which is returned and written to the column.
				attachment.SID = fileKey;

				attachment.OwnerType = "DataObject";
				attachment.OwnerSID = data_object_sid;
				
				atService.Insert(attachment);
				return attachment.SID;
			}
			else
				throw new Exception("File does not exist or attachment upload failed");
		}
	}

	/// <summary>
	/// Generic typed list of DataObjectAttributeValue objects.
	/// </summary>
	/// <remarks> 
	/// Simply a typed List.
	/// </remarks>
	public class DataObjectAttributeValueList : System.Collections.Generic.List<DataObjectAttributeValue>
	{
	}
}
