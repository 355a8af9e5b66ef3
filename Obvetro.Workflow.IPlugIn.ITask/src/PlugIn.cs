/*
 * An abstract base for task plug-ins that moves values between its own public properties and
 * PluginDataItemList collections, using reflection and the PlugInPropertyAttribute on each
 * property. ConfigUpdate gathers Configurable properties, and RuntimeUpdate gathers non-Input
 * ones. Both hand the items to Updating subscribers, and RuntimeUpdate also keeps them as
 * OutputData. In the other direction, DataBindControl raises DataBinding and then fills non-Output
 * properties from DataItems, while ReloadInstanceData raises DataReloading and then fills
 * non-Input properties from InstanceData. The host sets the identity properties and the data lists
 * before calling these methods, because none of the lists is created here.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Obvetro.Workflow.IPlugIn.ITask
{
    /// <summary>
    /// MarshalByRefObject lets the host call the plug-in across an application domain boundary by
    /// proxy.
    /// </summary>
    public abstract class PlugIn : MarshalByRefObject
    {
        #region Protected fields
        /// <summary>
        /// Held as a plain object. This class only stores and returns it and never inspects it.
        /// </summary>
        protected object _token;
        protected string _id;
        protected string _dataid;
        /// <summary>
        /// The saved items that DataBindControl reads. It stays null until the host or a
        /// DataBinding handler assigns it.
        /// </summary>
        protected PluginDataItemList _dataitems;
        /// <summary>
        /// Read only by ReloadInstanceData, which matches its items to properties by key.
        /// </summary>
        protected PluginDataItemList _instancedata;
        /// <summary>
        /// Replaced by RuntimeUpdate whenever that method collects at least one item.
        /// </summary>
        protected PluginDataItemList _outputdata;
        private string _process_sid;
        private string _instancesid;
        private string _itasksid;
        private string _ireciptasksid;
        private int _ireciptaskid;
        private int _itaskiteration;
        private string _taskname;
        private bool _locked;
        /// <summary>
        /// Only stored and returned by this class; nothing here reads it.
        /// </summary>
        private string[] _nexttasksids;
        #endregion
        #region Events
        /// <summary>
        /// Raised through OnUpdate by both ConfigUpdate and RuntimeUpdate. The event args carry the
        /// collected items and the save mode.
        /// </summary>
        public event Update Updating;
        /// <summary>
        /// Raised at the start of DataBindControl, before any values are copied, so a handler can
        /// still assign DataItems.
        /// </summary>
        public event DataBind DataBinding;
        /// <summary>
        /// Raised at the start of ReloadInstanceData, before its Count check, so a handler can
        /// still fill InstanceData.
        /// </summary>
        public event DataReload DataReloading;
        #endregion
        #region Public Constructors
        /// <summary>
        /// Leaves every field at its default, so all three data lists are null until they are
        /// assigned.
        /// </summary>
        public PlugIn()
        {
        }
        #endregion
        #region Public Properties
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

        public string DataID
        {
            get
            {
                return _dataid;
            }
            set
            {
                _dataid = value;
            }
        }

        public string TaskName
        {
            get
            {
                return _taskname;
            }
            set
            {
                _taskname = value;
            }
        }

        public string ProcessSID
        {
            get
            {
                return _process_sid;
            }
            set
            {
                _process_sid = value;
            }
        }

        public object Token
        {
            get
            {
                return _token;
            }

            set
            {
                _token = value;
            }
        }

        public string InstanceRecipientTaskSID
        {
            get
            {
                return _ireciptasksid;
            }

            set
            {
                _ireciptasksid = value;
            }
        }

        public int InstanceRecipientTaskID
        {
            get
            {
                return _ireciptaskid;
            }

            set
            {
                _ireciptaskid = value;
            }
        }

        public string InstanceTaskSID
        {
            get
            {
                return _itasksid;
            }

            set
            {
                _itasksid = value;
            }
        }

        public string InstanceSID
        {
            get
            {
                return _instancesid;
            }

            set
            {
                _instancesid = value;
            }
        }

        public int Iteration
        {
            get
            {
                return _itaskiteration;
            }

            set
            {
                _itaskiteration = value;
            }
        }

        public bool Locked
        {
            get
            {
                return _locked;
            }

            set
            {
                _locked = value;
            }
        }

        /// <summary>
        /// The setter stores the given list reference. Later calls to DataBindControl read whatever
        /// that list then holds.
        /// </summary>
        public PluginDataItemList DataItems
        {
            get
            {
                return _dataitems;
            }
            set
            {
                _dataitems = value;
            }
        }

        public PluginDataItemList InstanceData
        {
            get
            {
                return _instancedata;
            }

            set
            {
                _instancedata = value;
            }
        }

        /// <summary>
        /// RuntimeUpdate assigns this field the same list instance that it places in the Updating
        /// event args.
        /// </summary>
        public PluginDataItemList OutputData
        {
            get
            {
                return _outputdata;
            }

            set
            {
                _outputdata = value;
            }
        }

        public string[] NextTaskSIDs
        {
            get
            {
                return _nexttasksids;
            }
            set
            {
                _nexttasksids = value;
            }
        }


        /// <summary>
        /// Subclasses supply the controls the host shows for setup and for running the task.
        /// </summary>
        public abstract System.Web.UI.Control ConfigControl { get; }
        public abstract System.Web.UI.Control RuntimeControl { get; }
        public abstract System.Web.UI.Control RuntimeControlWS { get; }
        #endregion
        #region Protected Methods

        /// <summary>
        /// Without a subscriber the event args are built and dropped, so nothing gets saved.
        /// </summary>
        protected virtual void OnUpdate(PlugInDataListEventArgs e)
        {
            if (Updating != null)
                Updating(this, e);
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// Save mode. What each mode does is decided by the Updating handlers, not by this class.
        /// </summary>
        public void ConfigUpdate()
        {
            ConfigUpdate(PlugInSaveMode.Save);
        }

        /// <summary>
        /// Passes SaveUpdate instead of Save; the properties are collected in exactly the same way.
        /// </summary>
        public void ConfigUpdateNoDelete()
        {
            ConfigUpdate(PlugInSaveMode.SaveUpdate);
        }

        /// <summary>
        /// Collects every Configurable property into data items and raises Updating; Save and
        /// SaveUpdate differ only in the mode passed to handlers.
        /// </summary>
        private void ConfigUpdate(PlugInSaveMode saveMode)
        {
            PlugInDataListEventArgs e = new PlugInDataListEventArgs();
            e.SaveMode = saveMode;

            PluginDataItemList l = new PluginDataItemList();
            // GetProperties with no arguments returns public properties only, so a non-public
            // property is never saved, whatever attribute it carries.
            foreach (PropertyInfo p in this.GetType().GetProperties())
            {
                // The inherit flag also picks up attributes declared on base-class properties.
                // Each matching attribute adds its own items, so a property with two attributes is
                // collected twice.
                foreach (Attribute att in p.GetCustomAttributes(typeof(PlugInPropertyAttribute), true))
                {
                    if (((PlugInPropertyAttribute)att).Configurable)
                    {
                        // The cast to object[] works for reference-type arrays only; a value-type
                        // array throws.
                        if (p.PropertyType.IsArray)
                        {
                            object[] oo = (object[])p.GetValue(this, null);
                            if (oo != null)
                            {
                                // Ordinals are 1-based and follow array order. A three-element
                                // array gives 1, 2 and 3, and a null element still uses up an
                                // ordinal.
                                int j = 1;
                                foreach (object o in oo)
                                {
                                    // This default item is discarded when the element is complex,
                                    // because GetComplexDataItem builds a new one.
                                    PlugInDataItem d = new PlugInDataItem();

                                    // Complex elements are keyed as KeyName_ID and carry no
                                    // Ordinal.
                                    if (o != null && ((PlugInPropertyAttribute)att).Complex)
                                        d = GetComplexDataItem(o, (PlugInPropertyAttribute)att);
                                    else
                                    {
                                        d.Value = o;
                                        d.Key = ((PlugInPropertyAttribute)att).KeyName;
                                        d.DataType = ((PlugInPropertyAttribute)att).DataType;
                                        d.Ordinal = j;
                                        
                                        // For extended data the text goes to ExtValue and Value is
                                        // emptied; a null element throws here.
                                        if (((PlugInPropertyAttribute)att).ExtendedData)
                                        {
                                            d.ExtValue = o.ToString();
                                            d.Value = string.Empty;
                                        }
                                    }

                                    l.Add(d);
                                    j++;
                                }
                            }
                        }
                        else
                        {
                            object o = p.GetValue(this, null);
                            // A single value always gets Ordinal 1.
                            int j = 1;
                            PlugInDataItem d = new PlugInDataItem();
                            d.Value = o;

                            if (((PlugInPropertyAttribute)att).ExtendedData)
                            {
                                // A null property value leaves ExtValue null when ExtendedData is
                                // set.
                                d.ExtValue = o != null ? o.ToString() : null;
                                d.Value = string.Empty;
                            }

                            d.Key = ((PlugInPropertyAttribute)att).KeyName;
                            d.DataType = ((PlugInPropertyAttribute)att).DataType;
                            d.Ordinal = j;
                            l.Add(d);
                        }
                    }
                }
            }

            // With nothing collected, DataItemList is left at its default rather than set to an
            // empty list.
            if (l.Count > 0)
                e.DataItemList = l;

            // Raised even when nothing was collected, so handlers always see the save mode.
            OnUpdate(e);
        }

        public void RuntimeUpdate()
        {
            // Equivalent to SaveComplete with IsSystem false and state Completed.
            RuntimeUpdate(PlugInSaveMode.SaveComplete);
        }

        public void RuntimeUpdate(PlugInSaveMode savemode)
        {
            RuntimeUpdate(savemode, false, ExecutionState.Completed);
        }

        /// <summary>
        /// Saves every property not marked Input, so Output and Both both count; Exit skips
        /// collection and only signals the state.
        /// </summary>
        public void RuntimeUpdate(PlugInSaveMode savemode, bool IsSystem, ExecutionState state)
        {
            PlugInDataListEventArgs e = new PlugInDataListEventArgs();

            PluginDataItemList l = new PluginDataItemList();

            // An Exit leaves l empty, so the check below keeps the earlier OutputData and handlers
            // receive no items.
            if (savemode != PlugInSaveMode.Exit)
            {
                foreach (PropertyInfo p in this.GetType().GetProperties())
                {
                    foreach (PlugInPropertyAttribute att in p.GetCustomAttributes(typeof(PlugInPropertyAttribute), true))
                    {
                        if (att.PropertyType != PlugInPropertyType.Input)
                        {
                            if (p.PropertyType.IsArray)
                            {
                                // This is the same object[] cast as in ConfigUpdate, so a property
                                // that is an array of a value type throws here too.
                                object[] o = (object[])p.GetValue(this, null);
                                if (o != null)
                                {
                                    int j = 1;
                                    foreach (object oi in o)
                                    {
                                        PlugInDataItem d = new PlugInDataItem();
                                        // Array elements here get the same Key as the single-value
                                        // branch.
                                        d.Key = att.KeyName;
                                        // Unlike ConfigUpdate, ExtendedData is ignored here and
                                        // complex elements are not flattened. Each raw element is
                                        // stored as is, with only the Complex flag set.
                                        d.Value = oi;              
                                        d.DataType = att.DataType;
                                        d.Ordinal = j;
                                        d.Complex = att.Complex;
                                        l.Add(d);
                                        j++;
                                    }
                                }
                            }
                            else
                            {
                                object o = p.GetValue(this, null);
                                int j = 1;
                                PlugInDataItem d = new PlugInDataItem();
                                d.Value = o;
                                d.Key = att.KeyName;
                                d.DataType = att.DataType;                                
                                d.Ordinal = j;
                                d.Complex = att.Complex;
                                l.Add(d);
                            }
                        }
                    }
                }
            }

            if (l.Count > 0)
            {
                e.DataItemList = l;
                // OutputData is replaced only when something was collected, so an empty run keeps
                // the earlier output.
                _outputdata = l;
            }
           
            // State, IsSystem and save mode are set in every case, including Exit and runs that
            // collect nothing.
            e.ExecutionState = state;
            e.IsSystem = IsSystem;
            e.SaveMode = savemode;

            OnUpdate(e);
        }

        protected virtual void OnDataBind(PlugInEventArgs e)
        {
            if (DataBinding != null)
                DataBinding(this, e);
        }

        protected virtual void OnDataReload(PlugInEventArgs e)
        {
            if (DataReloading != null)
                DataReloading(this, e);
        }

        /// <summary>
        /// Lists the properties that can be used in conditions; complex ones need their data loaded
        /// first, so DataBindControl runs at most once per call.
        /// </summary>
        public PluginDataItemList GetRuntimeProperties()
        {

            PluginDataItemList l = new PluginDataItemList();

            // Keeps DataBindControl from running again for each further complex property in the
            // same call.
            bool bound = false;

            foreach (PropertyInfo p in this.GetType().GetProperties())
            {
                foreach (Attribute att in p.GetCustomAttributes(typeof(PlugInPropertyAttribute), true))
                {
                    PlugInPropertyAttribute pAtt = (PlugInPropertyAttribute)att;

                    if (pAtt.ConditionAvailable)
                    {
                        if (pAtt.Complex)
                        {
                            if (!bound)
                            {
                                DataBindControl();
                                bound = true;
                            }

                            // A complex property must be a reference-type array, since a value of
                            // any other type fails this cast.
                            object[] oo = (object[])p.GetValue(this, null);
                            if (oo != null)
                            {
                                foreach (object o in oo)
                                {
                                    // Each element goes through GetComplexDataItem, so it is
                                    // listed under a KeyName_ID key with its value in ExtValue.
                                    l.Add(GetComplexDataItem(o, pAtt));
                                }
                            }
                        }
                        else
                        {
                            // Non-complex entries carry only key and type, no value.
                            PlugInDataItem d = new PlugInDataItem();
                            d.Key = ((PlugInPropertyAttribute)att).KeyName;
                            d.DataType = ((PlugInPropertyAttribute)att).DataType;
                            l.Add(d);
                        }
                    }
                }
            }

            return l;
        }

        /// <summary>
        /// Raises DataBinding first so handlers can fill DataItems, then copies saved items into
        /// every property not marked Output; DataItems must not be null.
        /// </summary>
        public void DataBindControl()
        {
            PlugInEventArgs e = new PlugInEventArgs();
            e.PlugIn = this;           
            OnDataBind(e);

            foreach (PropertyInfo p in this.GetType().GetProperties())
            {
                foreach (object att in p.GetCustomAttributes(typeof(PlugInPropertyAttribute), true))
                {
                    PlugInPropertyAttribute pAtt = (PlugInPropertyAttribute)att;

                    // Items whose key exactly equals KeyName are tried before the KeyName_ID
                    // fallback.
                    List<PlugInDataItem> l = _dataitems.FindAll(delegate(PlugInDataItem d) { return d.Key == ((PlugInPropertyAttribute)att).KeyName; });

                    // Falls back to the KeyName_ID keys written by GetComplexDataItem; an item
                    // with a null Key throws here.
                    if (l.Count == 0 && pAtt.Complex)
                        l = _dataitems.FindAll(delegate(PlugInDataItem d) { return d.Key.StartsWith(((PlugInPropertyAttribute)att).KeyName + "_"); });

                    // Properties marked Output are skipped, so Input and Both receive the saved
                    // values.
                    if (pAtt.PropertyType != PlugInPropertyType.Output)
                    {
                        if (p.PropertyType.IsArray)
                        {
                            // The values are first gathered into an object[]. Array.Copy then
                            // casts each one to the property's element type, so every stored value
                            // must already have that type. For complex properties the elements are
                            // the PlugInDataItem objects themselves.
                            object[] o = new object[l.Count];
                            for (int i = 0; i < l.Count; i++)
                            {
                                if (pAtt.Complex)
                                    o[i] = l[i];
                                else
                                {
                                    o[i] = l[i].Value;
                                    if (pAtt.ExtendedData)
                                        o[i] = l[i].ExtValue;
                                }
                            }

                            // An array property is always overwritten, with an empty array when
                            // nothing matched.
                            Array a = Array.CreateInstance(p.PropertyType.GetElementType(), o.Length);
                            Array.Copy(o, a, o.Length);
                            p.SetValue(this, a, null);
                        }
                        else
                        {
                            // A single-value property with no matching item keeps its current
                            // value.
                            if (l.Count > 0)
                            {
                                // Only the first match is used, and any later items with the same
                                // key are ignored.
                                p.SetValue(this, l[0].Value, null);
                                // For extended data the stored text replaces the Value just set.
                                if (pAtt.ExtendedData)
                                    p.SetValue(this, l[0].ExtValue, null);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raises DataReloading first, then copies instance values by key into non-Input
        /// properties; InstanceData must not be null.
        /// </summary>
        public void ReloadInstanceData()
        {
            PlugInEventArgs e = new PlugInEventArgs();
            e.PlugIn = this;
            OnDataReload(e);

            // An empty list skips all assignments, so every property keeps its value.
            if (_instancedata.Count > 0)
            {
                foreach (PropertyInfo p in this.GetType().GetProperties())
                {
                    foreach (object att in p.GetCustomAttributes(typeof(PlugInPropertyAttribute), true))
                    {
                        // Takes the first item whose key equals KeyName. The complex KeyName_ID
                        // fallback used by DataBindControl is not applied here.
                        PlugInDataItem d = _instancedata.Find(delegate(PlugInDataItem d1) { return d1.Key == ((PlugInPropertyAttribute)att).KeyName; });

                        if (((PlugInPropertyAttribute)att).PropertyType != PlugInPropertyType.Input && d != null)
                        {
                            // The stored value is assigned directly, with no array rebuilding or
                            // ExtValue handling, so it must already match the property's type.
                            p.SetValue(this, d.Value, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads ID, Value and DataType by reflection; the element must expose them as string,
        /// string and PlugInPropertyDataType or the casts fail. For KeyName Amt and ID 7 the key is
        /// Amt_7.
        /// </summary>
        private PlugInDataItem GetComplexDataItem(object o, PlugInPropertyAttribute propAttr)
        {
            PlugInDataItem p = new PlugInDataItem();
            // The ID property must return a string, and a null ID gives a key that ends in an
            // underscore.
            p.Key = string.Format("{0}_{1}", propAttr.KeyName, (string)o.GetType().GetProperty("ID").GetValue(o, null));
            // The value goes only into ExtValue. DataBindControl does not read it back for a
            // complex property, because there the item itself becomes the array element.
            p.ExtValue = (string)o.GetType().GetProperty("Value").GetValue(o, null);
            p.DataType = (PlugInPropertyDataType)o.GetType().GetProperty("DataType").GetValue(o, null);
            return p;
        }
        #endregion


       
    }
}
