/*
 * Builds or updates a data object through workflow service actions, driven by per-task
 * configuration and a list of mapping parameters. Configuration arrives through LoadConfigData and
 * PostBasicSettings. FillLoadParameters builds LoadParameters from it, and LoadPrefillParams
 * copies runtime values into those parameters by ordinal. MakeDataObject or SaveDataObjectFromUser
 * then sends name/value pairs to the make action, records the returned SID as a runtime data row
 * and marks the task completed, which CompleteTask reports. LoadParameters must be filled before
 * LoadPrefillParams, MakeDataObject or GetRuntimeSettings run, or they dereference null.
 */
using System;
using MelreTix.TaskPlugin;
using Obvetro.ObjConversionService;
using DataItemsContainer = Obvetro.Workflow.AppService.DataItemsContainer;
using System.Collections.Generic;
using System.Linq;

namespace MelreTix.TaskPlugin
{
    public class ManageDataObject : Task_Base
    {
        #region Variables

        /// <summary>
        /// Holds the SID string returned by the make action; stays empty until MakeorEditDataObject
        /// runs.
        /// </summary>
        private string _sSelectedDataObjectSID = "";

        /// <summary>
        /// Output status of the task.
        /// </summary>
        private TaskState _tsTaskStatus;

        #endregion

        #region Properties
        /// <summary>
        /// Null until FillLoadParameters assigns it; only GetLoadParameters checks for null.
        /// </summary>
        public List<MappingParameter> LoadParameters { get; set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the basic settings for the task plugin
        /// </summary>
        /// <returns>array of key and value pair arrays</returns>
        public IEnumerable<object[]> GetBasicSettings()
        {
            // Only these two settings are exported, each as a key/value array.
            return base.GetConfigKeyValuePairs("DataObjectTypeSid", "SetProcessObject").ToArray();
        }

        /// <summary>
        /// Posts the basic settings for the task plugin.
        /// </summary>
        /// <param name="keyVals">The key and value pairs.</param>
        public void PostBasicSettings(IEnumerable<object[]> keyVals)
        {
            base.UpdateConfigDataFromKeyValPairs(keyVals, null);
        }

        /// <summary>
        /// Loads the configuration data.
        /// </summary>
        /// <param name="configData">key and value pair arrays for this task.</param>
        public void LoadConfigData(object[][] configData)
        {
            //Prefill Configdata.
            base.InitializeConfigData(configData);

            bool bHasConfigData = base.HasConfigData;
        }

        public void FillLoadParameters()
        {
            // Each parameter is built from these four config columns.
            this.LoadParameters = base.LoadParametersFromConfig("ParameterName", "PrefillType", "PrefillField", "TaskSID");

            //CHECK FOR DATA INTEGRITY
            if (base.HasConfigData && !base.ConfigSettingExists("ParameterName") && base.ConfigSettingExists("Paramters"))
            {
                string sParams = base.GetConfigVal("Paramters") as string;
            }
        }

        public DataItemsContainer GetLoadParameters()
        {
            if (LoadParameters != null)
            {
                // TotalItemCnt counts parameters, so it does not include any header row in Items.
                return new DataItemsContainer()
                {
                    Items = new CollectionConverter().ConvertCollectionToFlatArray(LoadParameters, true, "ParameterName", "PrefillType", "PrefillField", "Description", "TaskSID"),
                    ColumnHeaders = true,
                    TotalItemCnt = LoadParameters.Count()
                };
            }

            // Null means FillLoadParameters has not run yet.
            return null;
        }

        public object[][] GetPrefillTasksList()
        {
            //Return list of inputs in the process
            var ret = _processTasks.Select(t => new object[] { t.SID, t.Name, t.TaskTypeSID }).ToList();
            // Each row is SID, Name and TaskTypeSID of a task in the inherited _processTasks list.
            return ret.ToArray();

        }

        public void PostLoadParameters(IEnumerable<object[]> paramData)
        {
            base.UpdateConfigData(paramData, "ParameterName", "PrefillType", "PrefillField", "TaskSID");
        }

        public void LoadPrefillParams(object[][] mappingArray)
        {
            if (mappingArray != null)
            {
                //Load Prefill Params
                LoadParameters.ForEach(delegate(MappingParameter p)
                {
                    // Column 1 of each mapping row is cast to int and matched against the
                    // parameter's Ordinal; Single throws unless exactly one row matches, and each
                    // row needs at least eight columns. For example, a parameter with Ordinal 3
                    // takes its value from index 4 of the row whose index 1 is 3.
                    var match = mappingArray.Where(pd => p.Ordinal == (int)pd[1]).Single();
                    //Found it, assign column 4 to data
                    p.Value = match[4];
                    // The "as string" casts give null for non-string metadata instead of throwing.
                    p.Meta1 = match[5] as string;
                    p.Meta2 = match[6] as string;
                    p.InstanceDataSID = match[7] as string;
                });
            }
        }
        private void SetRuntimeAttributes()
        {
            // Declares the runtime data columns, which must exist before MakeorEditDataObject
            // appends its row.
            base.SetRuntimeDataAttributes("Property", "ObjectType", "Label", "Value", "DataType", "Ordinal");
        }

        public object[][] MakeDataObject()
        {
            SetRuntimeAttributes();

            // Each attribute is a two-element array holding the parameter name and its current
            // value.
            var attributes = LoadParameters.Select(p => new object[] { p.ParameterName, p.Value }).ToArray();

            MakeorEditDataObject(attributes);

            // CompleteTask returns this status later.
            _tsTaskStatus = TaskState.Completed;

            return this.ExportRuntimeData().ToArray();
        }

        private bool MakeorEditDataObject(object[][] attributes) 
        {
            var type = base.GetConfigVal("DataObjectTypeSid");
            var dataid = base.GetConfigVal("DataObjectId");

            // The SID is null if the service returns anything other than a string.
            _sSelectedDataObjectSID = base.CallServiceAction("iapi.makedataobjectwithattributes", new object[] { type, dataid, attributes }) as String;

            // Arguments alternate column name and value, producing a single row with Ordinal 0.
            base.AppendToRuntimeData("Property", "DataObjectId", "ObjectType", "DataObjectId", "Label", "Object Created", "Value", _sSelectedDataObjectSID, "DataType", "String", "Ordinal", 0);

            // Returns true on every path, and callers ignore the result.
            return true;
        }

        public object[][] GetRuntimeSettings()
        {
            var attributes = LoadParameters.Select(p => new object[] { p.ParameterName, p.Value }).ToArray();

            var type = base.GetConfigVal("DataObjectTypeSid") as String;
            var dataid = base.GetConfigVal("DataObjectId") as String;

            // Result is null if the service does not return an object[][].
            var settings = base.CallServiceAction("iapi.dataobjectattributes", new object[] { type, dataid, attributes }) as object[][];

            return settings;
        }

        public object[][] SaveDataObjectFromUser(object[][] attributes)
        {
            SetRuntimeAttributes();

            // The caller's attributes are sent as given, without going through LoadParameters.
            MakeorEditDataObject(attributes);

            _tsTaskStatus = TaskState.Completed;

            return this.ExportRuntimeData().ToArray();
        }
        public string GetDataObjectType()
        {
            return base.GetConfigVal("DataObjectTypeSid") as String;
        }


        public object CompleteTask()
        {
            // Holds the enum's default value until a make or save call sets Completed.
            return _tsTaskStatus;
        }




        public object[][] ListRuleOptions(object[][] attributes)
        {
            object[][] filters = null;

            // The type check comes first, so an unconfigured task reports that even when
            // attributes are supplied.
            if (string.IsNullOrEmpty(base.GetConfigVal("DataObjectTypeSid") as String))
            {
                filters = new object[1][];
                filters[0] = new object[] { "Task_Not_Configured", "Task Not Configured", "string" };
                return filters;
            }
            else if (attributes == null)
            {
                filters = new object[1][];
                filters[0] = new object[] { "No_Attributes_For_Type", "Object Type Not Configured", "string" };
                return filters;
            }

            filters = new object[attributes.Length][];
            for (int i = 0; i < attributes.Length; i++)
            {
                // For example, the attribute row {"Name", "Full name"} becomes {"DATAOBJECT;Name",
                // "Full name", "string"}.
                filters[i] = new object[] { "DATAOBJECT;" + attributes[i][0], attributes[i][1], "string" };
            }

            return filters;
        }
        #endregion
    }
}
