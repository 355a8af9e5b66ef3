/*
 * Serializable form of a plug-in data item that carries the same key, value and type data as
 * PlugInDataItem plus validation state, list options and multiple values. The XML serialization
 * attributes decide what travels: members marked XmlIgnore are dropped, and members with
 * DefaultValue are left out of the XML when they hold that value. Because Value is typed object,
 * content of an unknown type can come back from deserialization as an XmlNode array, which
 * GetStringValue and GetOuterXmlValue unwrap by reading the first node.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Obvetro.Workflow.IPlugIn.ITask
{
    public class wsDataItem
    {
        #region Private fields
        private string _id;
        private int _ordinal;
        private string _key;
        private object _value;
        private string _extval = string.Empty;
        private string _extval_id;
        private PlugInPropertyDataType _datatype;
        private bool _required;
        private bool _valid = true;
        private bool _allowmultiple;
        private List<wsListOption> _listoptions;
        private List<object> _values;
        private string _invalidmsg;
        #endregion

        #region Public properties
        public string ID
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        /// <summary>
        /// XmlSerializer writes no Ordinal element when it is 0, and a missing element leaves the
        /// field at 0 on reading.
        /// </summary>
        [DefaultValue(0)]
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

        public string Key
        {
            get
            {
                return _key;
            }
            set
            {
                _key = value;
            }
        }

        /// <summary>
        /// IsNullable makes a null Value appear as an element marked nil instead of being left out.
        /// </summary>
        [XmlElement(IsNullable = true)]
        public object Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }

        /// <summary>
        /// XmlSerializer leaves out DataType when it equals Object; the field itself starts as
        /// String when unset.
        /// </summary>
        [DefaultValue(PlugInPropertyDataType.Object)]
        public PlugInPropertyDataType DataType
        {
            get
            {
                return _datatype;
            }
            set
            {
                _datatype = value;
            }
        }

        /// <summary>
        /// Not serialized, so after a round trip through XmlSerializer ExtValue is back to its
        /// initial empty string.
        /// </summary>
        [XmlIgnore]
        public string ExtValue
        {
            get
            {
                return _extval;
            }
            set
            {
                _extval = value;
            }
        }

        /// <summary>
        /// Not serialized either; a deserialized item has ExtAttSID null.
        /// </summary>
        [XmlIgnore]
        public string ExtAttSID
        {
            get
            {
                return _extval_id;
            }
            set
            {
                _extval_id = value;
            }
        }

        [DefaultValue(false)]
        public bool Required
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

        /// <summary>
        /// Starts true and is omitted from the XML while true, so only a false result is written
        /// out.
        /// </summary>
        [DefaultValue(true)]
        public bool Valid
        {
            get
            {
                return _valid;
            }
            set
            {
                _valid = value;
            }
        }

        public string ValidateMsg
        {
            get
            {
                return _invalidmsg;
            }
            set
            {
                _invalidmsg = value;
            }
        }

        [DefaultValue(false)]
        public bool AllowMultiple
        {
            get
            {
                return _allowmultiple;
            }
            set
            {
                _allowmultiple = value;
            }
        }

        /// <summary>
        /// Null unless assigned; a null list is left out of the XML.
        /// </summary>
        public List<wsListOption> ListOptions
        {
            get
            {
                return _listoptions;
            }
            set
            {
                _listoptions = value;
            }
        }

        public List<object> Values
        {
            get
            {
                return _values;
            }
            set
            {
                _values = value;
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Returns the text of the value: empty for null, the first node's InnerText when
        /// deserialization produced an XmlNode array, otherwise ToString, so an int 42 gives "42".
        /// </summary>
        public string GetStringValue()
        {
            if (_value == null) return string.Empty;

            // The check compares the exact runtime type, so only a plain XmlNode array takes this
            // branch.
            if (_value.GetType() == typeof(XmlNode[]))
                return ((XmlNode[])_value)[0].InnerText;
            else
                return _value.ToString();
        }

        /// <summary>
        /// Like GetStringValue but keeps the markup: for an XmlNode array it returns the first
        /// node's OuterXml, tags included, not only its text.
        /// </summary>
        public string GetOuterXmlValue()
        {
            if (_value == null) return string.Empty;

            if (_value.GetType() == typeof(XmlNode[]))
                return ((XmlNode[])_value)[0].OuterXml;
            else
                return _value.ToString();
        }
        #endregion
    }

    public class wsDataItemList : List<wsDataItem> { }
}
