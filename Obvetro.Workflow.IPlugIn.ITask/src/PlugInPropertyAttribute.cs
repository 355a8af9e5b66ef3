/*
 * Attribute that describes one plug-in property: its direction, key name, data type and flags for
 * configuration, viewing, conditions, complex and extended data, plus optional stream data. Each
 * setting is a plain settable property, so the values come from named arguments where the
 * attribute is applied. Unset values read as Input for PropertyType, String for DataType, false
 * for the flags and null for KeyName and StreamData, apart from Viewable.
 */
using System;
using System.Xml.Serialization;

namespace Obvetro.Workflow.IPlugIn.ITask
{
    public class PlugInPropertyAttribute : Attribute
    {
        #region Private fields
        private PlugInPropertyType _proptype;
        private string _displayname;
        private bool _configurable;
        /// <summary>
        /// Viewable starts as true, so a property is viewable unless the attribute sets it to
        /// false.
        /// </summary>
        private bool _viewable = true;
        private bool _extendeddata;
        private bool _complex;
        private bool _conditionavail;
        private PlugInPropertyDataType _datatype;
        /// <summary>
        /// The setter keeps the array reference it is given, so changes made through that reference
        /// show through StreamData.
        /// </summary>
        private byte[] _streamdata;
        #endregion

        #region Constructors
        /// <summary>
        /// Parameterless, so every setting comes from named arguments in the attribute usage.
        /// </summary>
        public PlugInPropertyAttribute() { }
        #endregion

        #region Public properties
        public PlugInPropertyType PropertyType
        {
            get
            {
                return _proptype;
            }
            set
            {
                _proptype = value;
            }
        }

        /// <summary>
        /// KeyName is stored in the display name field; there is no separate DisplayName property
        /// on this attribute.
        /// </summary>
        public string KeyName
        {
            get
            {
                return _displayname;
            }
            set
            {
                _displayname = value;
            }
        }

        public bool Configurable
        {
            get
            {
                return _configurable;
            }
            set
            {
                _configurable = value;
            }
        }

        public bool Viewable
        {
            get
            {
                return _viewable;
            }
            set
            {
                _viewable = value;
            }
        }

        public bool ConditionAvailable
        {
            get
            {
                return _conditionavail;
            }
            set
            {
                _conditionavail = value;
            }
        }

        public bool Complex
        {
            get
            {
                return _complex;
            }
            set
            {
                _complex = value;
            }
        }

        public bool ExtendedData
        {
            get
            {
                return _extendeddata;
            }
            set
            {
                _extendeddata = value;
            }
        }

        public byte[] StreamData
        {
            get
            {
                return _streamdata;
            }
            set
            {
                _streamdata = value;
            }
        }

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
        #endregion
                
    }
}
