/*
 * Holds one key/value attribute of a workflow instance: its type, value, ordinal position and the
 * instance it belongs to. InstanceAttributeService fills these fields from the INSTANCE_ATTRIBUTE
 * table and writes them back.
 */
using System;

namespace Obvetro.Workflow.AppService {


	/// <summary>
	/// Summary description for InstanceAttribute.
	/// </summary>
	public class InstanceAttribute : BaseObject {
		private string _type;
		private string _value;
		private string _key;
		private string _instance_sid;
		private int _ordinal;

		public InstanceAttribute() {
		}

		/// <summary>
		/// Assigns no SID, so the caller must set it before InstanceAttributeService.Insert, which
		/// writes SID as the row's key.
		/// </summary>
		public InstanceAttribute(string instance_sid, string type, string key, string value, int ordinal) {

			this._instance_sid = instance_sid;
			this._type = type;
			this._key = key;
			this._value = value;
			this._ordinal = ordinal;
		}

		/// <summary>
		/// Keeps the caller's token on the object and sets tv, leaving every attribute field at its
		/// default.
		/// </summary>
		public InstanceAttribute(Token t) {
			this._token = t;
			tv = true;
		}

		public string InstanceSID {
			get { return _instance_sid; }
			set { _instance_sid = value; }
		}

		public string Key {
			get { return _key; }
			set { _key = value; }
		}

		public string Type {
			get { return _type; }
			set { _type = value; }
		}

		public string Value {
			get { return _value; }
			set { _value = value; }
		}

		public int Ordinal {
			get { return _ordinal; }
			set { _ordinal = value; }
		}
	}
}
