using System.Xml.Serialization;

namespace Obvetro.Workflow.AppService
{
	public class DataObjectLink : BaseObject
	{
		public DataObjectLink()
		{
			_seqcolumn = "DATA_OBJECT_LINK_ID";
		}
		
		public DataObjectLink(Token t) 
		{ 
			_token = t; 
			tv = true;
			_seqcolumn = "DATA_OBJECT_LINK_ID"; 
		}

		private string _name;
		private string _description;
		private string _tablename;
		private string _linkedtypes;

		/// <summary>
		/// The token user's permissions on data object types, from their roles: the web service checks them
		/// before it shows, saves or deletes a link between types.
		/// </summary>
		public new int ObjectPermissions => _token == null ? 0 : new BaseService(_token).GetPermissions(ObjectType.DataObjectType, SID);

		[XmlAttribute]
		public string Name
		{
			get { return _name;}
			set { _name = value; }
		}
		[XmlAttribute]
		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}
		[XmlAttribute]
		public string TableName
		{
			get { return _tablename; }
			set { _tablename = value; }
		}
		[XmlAttribute]
		public string LinkedTypes
		{
			get { return _linkedtypes; }
			set { _linkedtypes = value; }
		}
		
	}
}
