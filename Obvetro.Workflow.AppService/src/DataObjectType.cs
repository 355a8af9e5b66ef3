/*
 * Holds a data object type's settings: its name and description, the SID of the database
 * connection its table lives on, the table name, and the columns that supply each object's name
 * and description. The read/write properties carry XmlAttribute, so they serialize as attributes.
 * DataObjectTypeService fills, stores and loads these objects.
 */
using System.Xml.Serialization;

namespace Obvetro.Workflow.AppService
{
	/// <summary>
	/// DataObjectType
	/// </summary>
	public class DataObjectType : BaseObject
	{
		private string _name;
		private string _description;
		private string _dbconnsid;
		private string _tablename;
		private string _namecolumn;
		private string _desccolumn;

		/// <summary>
		/// The token user's permissions on data object types, from their roles: the web service checks them
		/// before it shows, saves or deletes a type.
		/// </summary>
		public new int ObjectPermissions => _token == null ? 0 : new BaseService(_token).GetPermissions(ObjectType.DataObjectType, SID);

		/// <summary>
		/// Both constructors set _seqcolumn to DATA_OBJECT_TYPE_ID; only the token version stores a
		/// token.
		/// </summary>
		public DataObjectType()
		{
			this._seqcolumn = "DATA_OBJECT_TYPE_ID";
		}

		public DataObjectType(Token t)
		{
			this._token = t;
			this.tv = true;
			this._seqcolumn = "DATA_OBJECT_TYPE_ID";
		}

		[XmlAttribute]
		public string Name
		{
			get
			{ return _name;   }
			set
			{ _name = value; }
		}

		[XmlAttribute]
		public string Description
		{
			get
			{ return _description;   }
			set
			{ _description = value; }
		}

		[XmlAttribute]
		public string DatabaseConnectionSid
		{
			get
			{ return _dbconnsid;   }
			set
			{ _dbconnsid = value; }
		}

		[XmlAttribute]
		public string TableName
		{
			get
			{ return _tablename;   }
			set
			{ _tablename = value; }
		}
		
		[XmlAttribute]
		public string NameColumn
		{
			get
			{ return _namecolumn;   }
			set
			{ _namecolumn = value; }
		}

		/// <summary>
		/// Derived, not stored: a table named CUST gives CUST_GUID, the GUID column
		/// CreateDataObjectTypeTable creates. Insert and Update write this value to ID_COLUMN, and
		/// the row mapping never reads ID_COLUMN back.
		/// </summary>
		[XmlAttribute]
		public string IDColumn
		{
			get
			{	return _tablename + "_GUID";	 }
		}
		
		[XmlAttribute]
		public string DescColumn
		{
			get
			{ return _desccolumn;   }
			set
			{ _desccolumn = value; }
		}


	}
}
