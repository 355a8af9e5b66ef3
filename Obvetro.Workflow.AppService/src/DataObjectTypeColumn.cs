/*
 * Describes one column of a data object type: its database name, label, kind, width, owning type
 * SID, order and form flags, all kept as plain fields. DataObjectTypeService turns ColumnType and
 * ColumnWidth into SQL types and widths when it rebuilds the type's table. The same service uses
 * Name both as the new column's name and to find matching data in the old table.
 */
using System.Xml.Serialization;

namespace Obvetro.Workflow.AppService
{
	public class DataObjectTypeColumn : BaseObject
	{
		private string _name;
		private string _columnlabel;
		private string _columntype;
		private string _columnwidth;
		private string _dataobjectypeSid;
		private int _ordinal;
		private string _required;
		private string _extraconfig;
		private string _mandatory;
		private string _showonform;

		public DataObjectTypeColumn()
		{
		}

		public DataObjectTypeColumn(Token t)
		{
			this._token = t;
			this.tv = true;
		}

		public DataObjectTypeColumn(Token t, string sid)
		{
			DataObjectTypeColumnService ctcs = new DataObjectTypeColumnService(t);
			_token = t;
		}
		
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}

		public string ColumnLabel
		{
			get
			{
				return _columnlabel;
			}
			set
			{
				_columnlabel = value;
			}
		}

		/// <summary>
		/// The kinds GetColumnTypeForDB knows are STRING, TEXT, GUID, DATETIME, INT, NUMBER, FILE,
		/// PICTURE, YESNO, CONTACT and names starting with DOTYPE. Its matching ignores case.
		/// </summary>
		public string ColumnType
		{
			get
			{
				return _columntype;
			}
			set
			{
				_columntype = value;
			}
		}

		/// <summary>
		/// For kinds that map to nvarchar, this must be an integer or MAX, or the table rebuild
		/// throws ArgumentException.
		/// </summary>
		public string ColumnWidth
		{
			get
			{
				return _columnwidth;
			}
			set
			{
				_columnwidth = value;
			}
		}

		public string Required
		{
			get
			{
				return _required;
			}
			set
			{
				_required = value;
			}
		}

		public string MandatoryColumn
		{
			get
			{
				return _mandatory;
			}
			set
			{
				_mandatory = value;
			}
		}
		public string ShowOnForm
		{
			get
			{
				return _showonform;
			}
			set
			{
				_showonform = value;
			}
		}

		public string DataObjectTypeSID
		{
			get
			{
				return _dataobjectypeSid;
			}
			set
			{
				_dataobjectypeSid = value;
			}
		}

		public string ExtraConfig
		{
			get
			{
				return _extraconfig;
			}
			set
			{
				_extraconfig = value;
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

		/// <summary>
		/// Compares case-sensitively, so "file" returns false here even though GetColumnTypeForDB
		/// still maps it to uniqueidentifier.
		/// </summary>
		public bool IsFileAttribute()
		{
			if (this.ColumnType == "FILE" || this.ColumnType == "PICTURE")
			{
				return true;
			}
			return false;
		}

	}
}
