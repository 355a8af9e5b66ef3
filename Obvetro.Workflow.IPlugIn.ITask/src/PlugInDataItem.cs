/*
 * Plain data holder for one plug-in value: identity, ordinal, key, an untyped value, an extended
 * value with its own id, a data type and a complex flag. It has no XML attributes, validation or
 * option lists, so it stays a simple in-memory shape, while wsDataItem carries the serializable
 * fields. PluginDataItemList is the collection that PlugInDataListEventArgs passes to Update
 * handlers.
 */
using System.Collections.Generic;

namespace Obvetro.Workflow.IPlugIn.ITask
{
    public class PlugInDataItem
    {
        #region Private fields
        private string _id;
        private int _ordinal;
        private string _key;
        private object _value;
        /// <summary>
        /// ExtValue starts as an empty string rather than null, while ExtAttSID starts as null.
        /// </summary>
        private string _extval = string.Empty;
        private string _extval_id;
        /// <summary>
        /// Unset, this reads as String, the first member of PlugInPropertyDataType.
        /// </summary>
        private PlugInPropertyDataType _datatype;
        private bool _complex;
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
        /// Stored as given with no conversion; DataType is kept separately and is not checked
        /// against the value's runtime type.
        /// </summary>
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
        #endregion
    }

    /// <summary>
    /// A named subclass with no members of its own, so it behaves exactly like a List of
    /// PlugInDataItem.
    /// </summary>
    public class PluginDataItemList : List<PlugInDataItem> { }
}
