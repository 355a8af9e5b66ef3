using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Dynamic;
using Obvetro.ObjConversionService;

namespace MelreTix.TaskPlugin
{
    public delegate object ExecuteServiceAction(object sender, string action, object inputData);

    /// <summary>
    /// Task system base methods class.
    /// Provides reusable methods for working with task data.
    /// </summary>
    public class Task_Base
    {

        /// <summary>
        /// Lookup of default configuration settings from the task type.
        /// </summary>
        protected System.Collections.Generic.Dictionary<string, int> _configSettingKeys = new System.Collections.Generic.Dictionary<string, int>();
        /// <summary>
        /// All available Task objects loaded from the db for use in QuestionConfig development.
        /// </summary>
        protected List<Task> _processTasks = null;
        /// <summary>
        /// All available Question objects loaded from the db for use in QuestionConfig development.
        /// Includes any Choice objects.
        /// </summary>
        protected List<Question> _formQuestions = null;
        /// <summary>
        /// All available TaskMapping objects loaded from the db for use in QuestionConfig development.
        /// </summary>
        protected List<TaskMapping> _taskMappings = null;
        /// <summary>
        /// All available MappingParameter objects loaded from the db for use in QuestionConfig development.
        /// </summary>
        protected List<MappingParameter> _mappingParams = null;
        /// <summary>
        /// Properties of the form(initialize index?, process instance SID, etc.)
        /// </summary>
        protected System.Collections.Generic.Dictionary<string, object> _formProperties = null;
        /// <summary>
        /// All raw config data passed to the task.
        /// The first element is expected to contain column names.
        /// </summary>
        protected System.Collections.Generic.IEnumerable<object[]> _configData = null;
        /// <summary>
        /// The column names passed to the task during the Initialize call.
        /// </summary>
        protected string[] _configDataAttributes = null;
        /// <summary>
        /// Updated config data to export.
        /// </summary>
        protected List<object[]> _configDataToExport = null;
        /// <summary>
        /// The attributes to display with runtime data exports.
        /// Set these in InitializeConfigData.
        /// </summary>
        protected string[] _runtimeDataAttributes = null;
        /// <summary>
        /// Any columns and rows of data to display during execute task operations.
        /// </summary>
        protected List<object[]> _runtimeDataToExport = null;
        /// <summary>
        /// A collection converter service for converting task data to object collections.
        /// </summary>
        protected readonly CollectionConverter _collectionConverter = new CollectionConverter();

        #region MelreTix Service Call Action Support..

        /// <summary>
        /// Assign this event to allow the task to execute API service actions.
        /// </summary>
        public event ExecuteServiceAction ExecuteServiceAction;

        /// <summary>
        /// Executes a single MelreTix service action.
        /// </summary>
        /// <param name="sIAPIAction">A case sensitive service api string that points to a specific function (i.e. "IApiService.Tasks.GetTasksBySID"). These can be acquired through
        /// XML Editor Pro.</param>
        /// <param name="oInputData">An optional data object parameter that is passed to the action function.</param>
        /// <returns>The output data as returned by the action function. Null is returned if the output is an integer (as ExecuteIApiActions would treat these as errors) or if
        /// the action cannot be found (as with service misspellings).</returns>
        protected object CallServiceAction(string sIAPIAction, object oInputData)
        {
            // Without a handler attached, service calls quietly return null.
            if (ExecuteServiceAction != null)
                return ExecuteServiceAction(this, sIAPIAction, oInputData);
            return null;
        }

        protected object CallServiceAction(string sIAPIAction)
        {
            return CallServiceAction(sIAPIAction, null);
        }

        #endregion

        #region Basic Initialization Methods and Services...

        /// <summary>
        /// Did we receive non-empty configuration data from the workflow?
        /// Assigned in InitializeConfigData.
        /// </summary>
        public bool HasConfigData { get; set; }
        public Dictionary<string, object> CurrentTaskInfo { get; set; }
        public IEnumerable<Dictionary<string, object>> AllInstanceData { get; set; }

        /// <summary>
        /// Initializes the tasks list for use in later selection list generations etc.
        /// Generally called once in the Initialize method of the associated activity _Custom.cs class.
        /// </summary>
        /// <param name="passedTaskData">An object[][] containing rows of task data from query results.</param>
        public void LoadAllTasks(object[][] passedTaskData)
        {
            _processTasks = passedTaskData.Select(o =>
            {
                return new Task()
                {
                    SID = o[0] as string,
                    Name = o[1] as string,
                    TaskTypeSID = o[2] as string,
                    TaskTypeName = o[3] as string,
                    ExecutionMode = o[4] as string
                };
            }).ToList();
        }

        /// <summary>
        /// Fetches the loaded task SID/Name list in a format suitable for PROPERTY CONFIG selection lists.
        /// Option to filter tasks by one or more TaskTypeSID values.
        /// </summary>
        public object[][] GetTasksForSelectList(params string[] taskTypeSIDs)
        {
            if (_processTasks != null)
            {
                if (taskTypeSIDs != null)
                {
                    // Keeps tasks whose TaskTypeSID equals any given SID, ignoring case; passing
                    // no SIDs gives an empty array, not null, so the whole list is returned only
                    // when the array itself is null.
                    return _processTasks
                        .Where(t => taskTypeSIDs.Where(ts => ts.Equals(t.TaskTypeSID, StringComparison.OrdinalIgnoreCase)).Count() > 0)
                        .Select(t => new object[] { t.SID, t.Name, t.TaskTypeSID }).ToArray();
                }
                return _processTasks.Select(t => new object[] { t.SID, t.Name, t.TaskTypeSID }).ToArray();
            }
            return null;
        }

        /// <summary>
        /// Load the properties of the workflow form.
        /// Dictionary is built from a property name column 1 and property value column2 etc.
        /// Used for getting values like the process instance SID etc.
        /// </summary>
        /// <param name="passedFormProps"></param>
        public void LoadForm(object[][] passedFormProps)
        {
            if (passedFormProps != null)
            {
                // ToDictionary throws on a duplicate or null property name.
                _formProperties = passedFormProps.ToDictionary(p => p[0] as string, p => p[1]);
            }
        }

        /// <summary>
        /// Loads all questions from the provided query data.
        /// Expects columns in order of SID, ID, Label, QuestionType, ClientId.
        /// </summary>
        /// <param name="passedQuestionData"></param>
        public void LoadAllQuestions(object[][] passedQuestionData)
        {
            if (passedQuestionData != null)
            {
                _formQuestions = LoadAndReturnQuestions(passedQuestionData);
            }
        }

        public List<Question> LoadAndReturnQuestions(object[][] passedQuestionData)
        {
            if (passedQuestionData != null)
            {
                return passedQuestionData.Select(o => new Question()
                {
                    SID = o[0] as string,
                    ID = (int)o[1],
                    Label = o[2] as string,
                    QuestionType = o[3] as string,
                    ClientID = o[4] as string,
                    Choices = o.Length > 7 && o[7] != null ? (o[7] as object[][]).Select(c => new object[] { c[1] as string, c[0] as string }).ToArray() : null
                }).ToList();
            }
            return null;
        }

        /// <summary>
        /// Loads all task mappings from the provided query data.
        /// Expects columns in order of SID, Key, Text, DataType, Ordinal, QuestionID, QuestionType.
        /// </summary>
        /// <param name="passedMappings"></param>
        public void LoadAllTaskMappings(object[][] passedMappings)
        {
            if (passedMappings != null)
            {
                _taskMappings = LoadAndReturnMappings(passedMappings);
            }
        }

        /// <summary>
        /// Loads all task mappings..
        /// Note that in this case the calling method is expected to know which task_sid to pass in the GetTaskMappingsBySID service.
        /// </summary>
        /// <param name="passedMappings">Define mapping service variables in the calling function.</param>
        /// <returns>All task mappings found, but no mapping parameter data.</returns>
        public System.Collections.Generic.List<TaskMapping> LoadAndReturnMappings(object[][] passedMappings)
        {
            if (passedMappings != null)
            {
                return passedMappings.Select(o => new TaskMapping()
                {
                    SID = o[0] as string,
                    Key = o[1] as string,
                    Text = o[2] as string,
                    DataType = o[3] as string,
                    Ordinal = (int)o[4],
                    QuestionID = o[5] as string,
                    QuestionType = o[6] as string
                }).ToList();
            }
            return null;
        }

        /// <summary>
        /// Assumes that parameters in _mappingParams Ordinal values will match the mapping SID Ordinal value.
        /// </summary>
        /// <param name="mappingArray"></param>
        public void LoadMappingParamDescriptions(object[][] mappingArray)
        {
            LoadMappingParamDescriptions(mappingArray, _mappingParams);
        }

        public void LoadMappingParamDescriptions(object[][] mappingArray, List<MappingParameter> parameters)
        {
            if (mappingArray != null)
            {
                parameters.ForEach(p =>
                {
                    // Finds the first row whose column 1 matches the parameter's Ordinal and takes
                    // column 5; throws when no row matches.
                    p.Description = (mappingArray.Where(pd => p.Ordinal == (int)pd[1]).First()[5]) as string;
                });
            }
        }

        /// <summary>
        /// Returns the task mapping parameters as an object array for use in an XML Editor Pro PROPERTY CONFIG.
        /// </summary>
        public object[][] GetParameterMappings()
        {
            return GetParameterMappings(_mappingParams);
        }

        /// <summary>
        /// Returns the task mapping parameters as an object array for use in an XML Editor Pro PROPERTY CONFIG.
        /// </summary>
        public object[][] GetParameterMappings(List<MappingParameter> mappingParams)
        {
            if (mappingParams != null)
            {
                return mappingParams.Select(qp => new object[] { qp.TaskSID, qp.Ordinal, qp.PrefillType, qp.PrefillField }).ToArray();
            }
            return null;
        }

        public void LoadMappingParamData(object[][] mappingArray)
        {
            if (mappingArray != null)
            {
                // Requires _mappingParams to be loaded first; each parameter must match exactly
                // one row by Ordinal in column 1, otherwise Single throws.
                _mappingParams.ForEach(p =>
                {
                    var paramData = mappingArray.Where(pd => p.Ordinal == (int)pd[1]).Single() as object[];
                    p.Value = paramData[4];
                    p.Meta1 = paramData[5] as string;
                    p.Meta2 = paramData[6] as string;
                    p.InstanceDataSID = paramData[7] as string;
                });
            }
        }

        /// <summary>
        /// Builds mapping parameters from the config data columns with the given names.
        /// Ordinals are assigned in row order, starting at 1.
        /// </summary>
        public List<MappingParameter> LoadParametersFromConfig(string paramPropName, string fieldTypePropName, string fieldPropName, string taskPropName)
        {
            if (HasConfigData && ConfigSettingExists(paramPropName))
            {
                // Each "Column=>Property" pair renames a config column to the MappingParameter
                // property it fills.
                var paramDicts = GetConfigValuesDictionaryArray(paramPropName + "=>ParameterName", fieldTypePropName + "=>PrefillType", fieldPropName + "=>PrefillField", taskPropName + "=>TaskSID");
                var parameters = _collectionConverter.ConvertIEnumDictToObjCollection(paramDicts, typeof(MappingParameter), typeof(List<MappingParameter>)) as List<MappingParameter>;
                // Ordinals follow the order of the non-empty rows, starting at 1;
                // LoadMappingParamData and LoadMappingParamDescriptions match on these numbers.
                int ord = 1;
                parameters.ForEach(p =>
                {
                    p.Ordinal = ord;
                    ord++;
                });
                return parameters;
            }
            return null;
        }

        /// <summary>
        /// Builds mapping parameters, including descriptions, from the config data columns with the given names.
        /// Ordinals are assigned in row order, starting at 1.
        /// </summary>
        public List<MappingParameter> LoadParametersFromConfig(string paramPropName, string fieldTypePropName, string fieldPropName, string taskPropName, string description)
        {
            if (HasConfigData && ConfigSettingExists(paramPropName))
            {
                var paramDicts = GetConfigValuesDictionaryArray(paramPropName + "=>ParameterName", fieldTypePropName + "=>PrefillType", fieldPropName + "=>PrefillField", description + "=>Description", taskPropName + "=>TaskSID");
                var parameters = _collectionConverter.ConvertIEnumDictToObjCollection(paramDicts, typeof(MappingParameter), typeof(List<MappingParameter>)) as List<MappingParameter>;
                int ord = 1;
                parameters.ForEach(p =>
                {
                    p.Ordinal = ord;
                    ord++;
                });
                return parameters;
            }
            return null;
        }

        /// <summary>
        /// Loads _mappingParams from the default parameter config columns.
        /// </summary>
        public void LoadParametersFromConfig()
        {
            _mappingParams = LoadParametersFromConfig("ParameterName", "Prefill Field Type", "Prefill Field", "Prefill Task");
        }

        /// <summary>
        /// Reads a workbook with ExcelDataReader in place of the ACE OLE DB provider (Windows only):
        /// one table per sheet, named as ACE names it ("Sheet1$"), the first row as data (HDR=NO) and
        /// every cell as text (IMEX=1).
        /// </summary>
        protected static System.Data.DataSet ReadWorkbook(string path)
        {
            var workbook = new System.Data.DataSet();
            using (var stream = System.IO.File.OpenRead(path))
            using (var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    var sheet = workbook.Tables.Add(reader.Name + "$");
                    while (reader.Read())
                    {
                        while (sheet.Columns.Count < reader.FieldCount) sheet.Columns.Add();
                        sheet.Rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i)?.ToString()).ToArray());
                    }
                } while (reader.NextResult());
            }
            return workbook;
        }

        /// <summary>
        /// Maps a question type to the matching mapping data type.
        /// </summary>
        protected string QuestionToDataType(string questionType)
        {
            string dataType = "String";
            // Anything not matched here maps to "String"; a null questionType reaches Contains and
            // throws.
            if (questionType == "Calendar" || questionType == "Date" || questionType == "DateTime")
                dataType = "DateTime";
            else if (questionType.Contains("Attachment"))
                dataType = "FileAttachment";
            else if (questionType.Contains("MultiChoice") || questionType == "List")
                dataType = "List";
            else if (questionType == "Number" || questionType == "Numeric")
                dataType = "Numeric";
            else if (questionType == "LineItem")
                dataType = "LineItem";
            else if (questionType == "LineItemSum")
                dataType = "LineItemSum";
            return dataType;
        }

        #endregion

        #region Configuration Data Services...

        public bool IsFormTypeTask(string task_sid, bool bIncludeLaunch)
        {
            if (String.IsNullOrEmpty(task_sid))
                return false;
            // Form-type tasks are recognised by fixed task SIDs, ignoring case; the last SID
            // counts only when bIncludeLaunch is set.
            return task_sid.Equals("b5aa194f-6a24-4c3e-949b-327413961ae8", StringComparison.OrdinalIgnoreCase) || // follow-up form
                task_sid.Equals("dd235890-9dfe-11e2-8cd8-7dab4fba8719", StringComparison.OrdinalIgnoreCase) || // submit form
                task_sid.Equals("f66d2c1f-21ee-49a8-a8ca-3aa870a3ab77", StringComparison.OrdinalIgnoreCase) || // pre-approval form
                bIncludeLaunch && task_sid.Equals("30baf3f9-59a2-4288-a1ce-e139447ff39e", StringComparison.OrdinalIgnoreCase); // launch external form
        }

        /// <summary>
        /// Makes configuration data available to the custom workflow task instance.
        /// Call this each time Task_Params is altered in the Initialize method.
        /// </summary>
        /// <param name="configData">Minimum 1D of configuration data in key/value pairs.</param>
        public void InitializeConfigData(object[][] configData)
        {
            // Row 0 is the header and at least one data row is required; with less, HasConfigData
            // stays false and existing keys are left unchanged.
            if (configData != null && configData.Length > 1) // Need at least an array of header info and 1 data array for config to be loaded
            {
                var headerArray = configData[0]; // Config property names
                for (int i = 0; i < headerArray.Length; i++)
                {
                    // A repeated header name keeps the last column index.
                    _configSettingKeys[headerArray[i].ToString()] = i;
                }
                // Skip is lazy, so _configData reads the passed array each time it is enumerated.
                _configData = configData.Skip(1); // Actual config values
                HasConfigData = true;
            }
        }

        public object GetConfigVal(string configKey, object[] configDataItem)
        {
            return GetConfigVal(configKey, null, configDataItem);
        }

        /// <summary>
        /// Retrieves a config object.
        /// </summary>
        /// <param name="configKey">The case-insensitive key used in the config array.</param>
        /// <returns></returns>
        public object GetConfigVal(string configKey)
        {
            // Reads from the first data row only.
            if (_configData == null) return null;
            return GetConfigVal(configKey, null, _configData.First());
        }

        /// <summary>
        /// Retrieves a config object.
        /// </summary>
        /// <param name="configKey">The case-insensitive key used in the config array.</param>
        /// <param name="type">The data type to return if any. Currently supports bool conversion.</param>
        /// <returns></returns>
        public object GetConfigVal(string configKey, string type)
        {
            // No null check here, unlike the single-argument overload, so this throws when no
            // config data was loaded.
            return GetConfigVal(configKey, type, _configData.First());
        }

        /// <summary>
        /// Returns a config value.
        /// </summary>
        /// <param name="configKey"></param>
        /// <param name="type"></param>
        /// <param name="configDataItem">The row containing the data to retrieve. Key location is extracted from _configSettingKeys.</param>
        /// <returns></returns>
        public object GetConfigVal(string configKey, string type, object[] configDataItem)
        {
            object returnVal = null;
            if (_configSettingKeys.ContainsKey(configKey))
            {
                int index = _configSettingKeys[configKey];
                // Rows shorter than the key's column index give null rather than throwing.
                returnVal = configDataItem.Length > index ? configDataItem[index] : null;
            }
            else
            {
                returnVal = null;
            }
            if (type != null)
            {
                type = type.ToLowerInvariant();
                if (type == "bool" || type == "boolean")
                {
                    // Null, non-string or empty values become false for bool types; other strings
                    // go through Convert.ToBoolean, which throws on text other than true or false.
                    returnVal = (((returnVal as string) == null || (returnVal as string) == String.Empty) ? false : Convert.ToBoolean(returnVal));
                }
            }
            return returnVal;
        }

        /// <summary>
        /// Returns a given key's value for all rows of data.
        /// </summary>
        /// <param name="configKey"></param>
        /// <returns></returns>
        public IEnumerable<object> GetConfigValueList(string configKey)
        {
            // Throws when configKey is not a known column, unlike GetConfigVal.
            int index = _configSettingKeys[configKey];
            return _configData.Where(c => c.Length > index).Select(c => c[index]);
        }

        /// <summary>
        /// Returns a dictionary list for each row of _configData and each provided configKey.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> GetConfigValuesDictionaryArray(params string[] configKeys)
        { return GetConfigValuesDictionaryArray(true, configKeys); }

        /// <summary>
        /// Returns a dictionary list for each row of _configData and each provided configKey.
        /// </summary>
        /// <param name="bNullEmptyStrings">Return null instead of a string Empty value.</param>
        public IEnumerable<Dictionary<string, object>> GetConfigValuesDictionaryArray(bool bNullEmptyStrings, params string[] configKeys)
        {
            var resultsList = new List<Dictionary<string, object>>();
            if (_configData != null)
            {
                foreach (object[] row in _configData)
                {
                    var dict = new System.Collections.Generic.Dictionary<string, object>(configKeys.Length);
                    foreach (var configKey in configKeys)
                    {
                        var underScoreKey = configKey;
                        // A "Column=>Name" key reads Column but stores it under Name, e.g.
                        // "Prefill Field=>PrefillField".
                        if (configKey.Contains("=>"))
                        {
                            string[] newKey = configKey.Split(new string[] { "=>" }, StringSplitOptions.None);
                            underScoreKey = newKey[1];
                            dict[underScoreKey] = GetConfigVal(newKey[0], row);
                        }
                        else
                            dict[underScoreKey] = GetConfigVal(underScoreKey, row);

                        if (bNullEmptyStrings && (dict[underScoreKey] as string) == String.Empty)
                            dict[underScoreKey] = null;
                    }
                    // Rows whose requested values are all null (after empty-string nulling) are
                    // dropped, so result rows may not line up with config rows.
                    if (dict.Where(o => o.Value != null).Count() > 0)
                        resultsList.Add(dict);
                }
            }
            return resultsList.AsEnumerable();
        }

        /// <summary>
        /// Returns array data of rows consisting of the given keys values.
        /// </summary>
        /// <param name="includeHeaders">Include key headers in the first row of data?</param>
        public IEnumerable<object[]> GetConfigValuesArray(bool includeHeaders, params string[] configKeys)
        {
            var resultsList = new List<object[]>();
            if (includeHeaders)
                resultsList.Add(configKeys.Select(s => s as object).ToArray());

            if (_configData != null)
            {
                foreach (object[] row in _configData)
                {
                    object[] outputRow = new object[configKeys.Length];
                    int i = 0;
                    foreach (var configKey in configKeys)
                    {
                        outputRow[i] = GetConfigVal(configKey, row);
                        i++;
                    }
                    // Rows with every requested value null are skipped, so the result can have
                    // fewer rows than _configData.
                    if (outputRow.Where(o => o != null).Count() > 0)
                        resultsList.Add(outputRow);
                }
            }
            return resultsList.AsEnumerable();
        }

        /// <summary>
        /// Returns key/value pair data of GetConfigVal(configKeys[i]) data.
        /// </summary>
        public IEnumerable<object[]> GetConfigKeyValuePairs(params string[] configKeys)
        {
            var resultsList = new List<object[]>();
            if (_configData != null)
            {
                // Throws if _configData is set but has no rows; InitializeConfigData never sets it
                // that way.
                var mainRow = _configData.First();
                var secondRow = _configData.Count() > 1 ? _configData.Skip(1).First() : null;
                foreach (var configKey in configKeys)
                {
                    var value = GetConfigVal(configKey, mainRow);
                    // When the first row has no value for a key, the second row is used as a
                    // fallback.
                    if (value == null && secondRow != null) // Support Contract / Worktype symmetry of config values..
                        value = GetConfigVal(configKey, secondRow);
                    resultsList.Add(new object[] { configKey, value });
                }
            }
            return resultsList.AsEnumerable();
        }

        public System.Collections.Generic.Dictionary<string, object> GetConfigKeyValueDictionary(params string[] configKeys)
        { return GetConfigKeyValueDictionary(true, configKeys); }

        /// <summary>
        /// Convenience method for building a dictionary of given config key/Values, using the first row of config data.
        /// </summary>
        /// <param name="bNullEmptyStrings">Return null instead of a string Empty value.</param>
        public System.Collections.Generic.Dictionary<string, object> GetConfigKeyValueDictionary(bool bNullEmptyStrings, params string[] configKeys)
        {
            var resultsDict = new System.Collections.Generic.Dictionary<string, object>();
            if (_configData != null)
            {
                var mainRow = _configData.First();
                foreach (var configKey in configKeys)
                {
                    // Non-string values become null here because of the string cast.
                    string configVal = GetConfigVal(configKey, mainRow) as string;
                    if (bNullEmptyStrings && configVal == String.Empty)
                        configVal = null;
                    // Add throws on a duplicate key in configKeys.
                    resultsDict.Add(configKey, configVal);
                }
            }
            return resultsDict;
        }

        public bool ConfigSettingExists(string configKey)
        {
            // Keys may remain from an earlier load even while HasConfigData is false, so both must
            // hold.
            return HasConfigData && _configSettingKeys.ContainsKey(configKey);
        }

        /// <summary>
        /// Arranges the first row of data in attributeKeys as the configuration setting keys.
        /// Useful for creating collection definitions from scratch(as opposed to InitializeConfigData, which accepts an array from the ACTIVITY DATA INPUTS).
        /// </summary>
        /// <param name="attributeKeys"></param>
        public void SetConfigDataAttributes(params string[] attributeKeys)
        {
            _configDataAttributes = attributeKeys;
        }

        /// <summary>
        /// Completely replaces variable config data with the given arrays.
        /// Also sets global values needed for GetConfigVal
        /// </summary>
        /// <param name="configArray"></param>
        public int UpdateConfigData(IEnumerable<object[]> configArray)
        { return UpdateConfigData(configArray, null); }

        /// <summary>
        /// Completely replaces variable config data with the given arrays.
        /// Also sets global values needed for GetConfigVal
        /// </summary>
        /// <param name="configArray"></param>
        /// <param name="filterPropertyNames">Optional selection of column names to include in the imported data. Alias support: 'PropertyOne=>Prop1' would refer to column names "PropertyOne" but become "Prop1".</param>
        public int UpdateConfigData(IEnumerable<object[]> configArray, params string[] filterPropertyNames)
        {
            // Returns the count of data rows merged; the header row is not counted, so a 4-row
            // input with one header returns 3.
            int index = 0; // which Config row is being processed.
            if (configArray.Count() > 0)
            {
                var headerRow = configArray.First();
                String[] newPropNames = null;
                if (filterPropertyNames == null)
                    newPropNames = headerRow.Select(o => o as string).ToArray();
                else
                {
                    // Alias entries "Source=>Target" are split in two: this keeps the target
                    // names, which become the new column names, and the next line keeps the source
                    // names used to match the incoming header.
                    newPropNames = filterPropertyNames.Select(pn => pn.IndexOf("=>") != -1 ? pn.Split('>')[1].Trim() : pn).ToArray(); // Convert any "alias" types to the actual target variables for the new config..
                    filterPropertyNames = filterPropertyNames.Select(pn => pn.IndexOf("=>") != -1 ? pn.Split('=')[0].Trim() : pn).ToArray(); // The alias names, which are actually listed as the "key" not the destination parameter..
                }
                // The target columns are nulled in the existing export buffer before new rows are
                // merged, so rows beyond the incoming count keep no stale values in those columns.
                ClearConfigData(newPropNames);
                if (_configSettingKeys == null)
                    _configSettingKeys = new System.Collections.Generic.Dictionary<string, int>();

                System.Collections.Generic.List<int> configIndexes = new System.Collections.Generic.List<int>();

                // use filterPropertyNames either as a list of indexes and/or as a way to alias column names
                int colCount = 0;
                foreach (var headerProp in headerRow)
                {
                    string headerPropName = headerProp as string;
                    string newHeaderPropName = headerPropName;
                    // A matched source header is renamed to its alias; headers outside the filter
                    // keep their name and are kept only when that name is itself a target.
                    if (filterPropertyNames != null && filterPropertyNames.Contains(headerPropName))
                        newHeaderPropName = newPropNames[Array.IndexOf(filterPropertyNames, headerPropName)];
                    if (newPropNames.Contains(newHeaderPropName))
                    {
                        configIndexes.Add(colCount);
                        // New column names are appended after existing keys, so earlier column
                        // positions stay stable across repeated updates.
                        if (!_configSettingKeys.Keys.Contains(newHeaderPropName))
                            _configSettingKeys.Add(newHeaderPropName, _configSettingKeys.Keys.Count());
                    }
                    colCount++;
                }
                _configDataAttributes = _configSettingKeys.Keys.ToArray();

                // process data..
                foreach (object[] r in configArray.Skip(1))
                {
                    colCount = 0;
                    // Each output row is a flat name/value pair list as expected by
                    // AppendToConfigData, twice the count of kept columns.
                    object[] data = new object[configIndexes.Count * 2];
                    foreach (var c in configIndexes)
                    {
                        string attributeProp = headerRow.ElementAt(c) as string;
                        if (filterPropertyNames != null && filterPropertyNames.Contains(attributeProp))
                            attributeProp = newPropNames[Array.IndexOf(filterPropertyNames, attributeProp)];
                        data[colCount * 2] = attributeProp;
                        data[colCount * 2 + 1] = r[c];
                        colCount++;
                    }
                    // Row i of the input is merged into export row i, keeping existing export data
                    // for columns not being replaced.
                    AppendToConfigData(index, true, data); // Merges only the named rows into the temp table.
                    index++;
                }

            }
            return index;
        }

        /// <summary>
        /// Completely replaces variable config data with the given key/values array.
        /// Expects an array of 2-length arrays.
        /// First length must be scalar, second length can be an array.
        /// </summary>
        /// <param name="configArray"></param>
        public int UpdateConfigDataFromKeyValPairs(IEnumerable<object[]> configArray, params string[] configPropertyNames)
        {
            // Only one row is ever written, so this always returns 0.
            int index = 0; // which Config row is being processed.
            if (configPropertyNames != null && configPropertyNames.Length == 0)
                configPropertyNames = null; // called with no names: C# passes an empty array, not null
            if (configArray.Count() > 0)
            {
                // Each input pair is treated as one column: element 0 is the column name and
                // element 1 its value.
                System.Collections.Generic.IEnumerable<string> newPropNames = configArray.Select(o => o[0] as string);
                if (configPropertyNames != null)
                    ClearConfigData(configPropertyNames);
                else
                    ClearConfigData(newPropNames.ToArray());
                if (_configSettingKeys == null)
                    _configSettingKeys = new System.Collections.Generic.Dictionary<string, int>();

                System.Collections.Generic.List<int> configIndexes = new System.Collections.Generic.List<int>();

                // use filterPropertyNames either as a list of indexes and/or as a way to alias column names. Not supported in config key/value updates..
                int colCount = 0;
                // Without configPropertyNames every pair is kept; otherwise only pairs named there
                // are kept.
                foreach (var headerProp in newPropNames)
                {
                    if (configPropertyNames == null || configPropertyNames.Contains(headerProp as string))
                    {
                        configIndexes.Add(colCount);
                        if (!_configSettingKeys.Keys.Contains(headerProp as string))
                            _configSettingKeys.Add(headerProp as string, _configSettingKeys.Keys.Count());
                    }
                    colCount++;
                }
                _configDataAttributes = _configSettingKeys.Keys.ToArray();

                // process data..
                colCount = 0;
                object[] data = new object[configIndexes.Count * 2];
                foreach (var c in configIndexes)
                {
                    data[colCount * 2] = configArray.ElementAt(c)[0];
                    data[colCount * 2 + 1] = configArray.ElementAt(c)[1];
                    colCount++;
                }
                AppendToConfigData(index, true, data); // Merges only the named rows into the temp table.
            }
            return index;
        }

        /// <summary>
        /// Appends new key/Value data to temporary configuration data array.
        /// Result can be accessed by ExportConfigData in InitializeExport.
        /// Do not use this to replace existing data(in cases where data must be cleared) - there is no support. Just import the entire data set using UpdateConfigData.
        /// If configKey isn't found, output is appended to the end of the collection.
        /// </summary>
        /// <param name="keyVals">A minimum of two columns per row.</param>
        /// <returns>The index of which row was updated.</returns>
        public int AppendToConfigData(params object[] keyVals)
        {
            return AppendToConfigData(-1, keyVals);
        }

        /// <summary>
        /// Appends new key/Value data to temporary configuration data array.
        /// Result can be accessed by ExportConfigData in InitializeExport.
        /// Do not use this to replace existing data(in cases where data must be cleared) - there is no support. Just import the entire data set using UpdateConfigData.
        /// </summary>
        /// <param name="keyVals">A minimum of two columns per row.</param>
        /// <param name="index">The row number to update. Set to -1 to write a new row to the end of all existing rows.</param>
        /// <returns>The index of which row was updated.</returns>
        public int AppendToConfigData(int index, params object[] keyVals)
        {
            return AppendToConfigData(index, false, keyVals);
        }

        /// <summary>
        /// Inserts data even if it's null.
        /// </summary>
        /// <param name="appendToExisting">Set true to keep existing export data, otherwise only export data will exist if the target index doesn't exist.</param>
        /// <returns></returns>
        public int AppendToConfigData(int index, bool appendToExisting, params object[] keyVals)
        {
            // The export buffer is seeded only on first use; with appendToExisting it copies the
            // incoming config rows so later writes merge into them. Those copies share the same
            // row arrays, so writes also change _configData rows.
            if (_configDataToExport == null)
            {
                if (appendToExisting)
                    _configDataToExport = _configData.ToList();
                else
                    _configDataToExport = new List<object[]>();
            }
            // Target does not exist, so create..
            if (index < 0 || _configDataToExport.Count <= index)
            {
                index = _configDataToExport.Count;
                _configDataToExport.Add(new object[_configDataAttributes.Length]);
            }

            // Insert data..
            for (int i = 0; i < keyVals.Length; i += 2)
            {
                // Keys come in pairs (name, value); a name missing from _configDataAttributes
                // gives -1 and the write then fails on the row.
                int insertIndex = Array.IndexOf(_configDataAttributes, keyVals[i] as string); // find destination index

                // Target insert index is greater than the length of the row, so write nulls to fill any gaps..
                if (_configDataToExport[index].Length <= insertIndex)
                    _configDataToExport[index] = _configDataToExport[index].Concat(new object[insertIndex + 1 - _configDataToExport[index].Length]).ToArray();
                _configDataToExport[index][insertIndex] = keyVals[i + 1];
            }
            return index;
        }

        /// <summary>
        /// Clears specific keys with null values.
        /// </summary>
        /// <param name="keys"></param>
        public void ClearConfigData(params string[] keys)
        {
            if (_configDataToExport == null)
            {
                // Rows are copied by reference from the incoming config, so clearing also nulls
                // those columns in _configData.
                _configDataToExport = _configData != null ? _configData.ToList() : new List<object[]>();
            }

            _configDataToExport.ForEach(cd =>
            {
                foreach (var key in keys)
                {
                    // Unknown keys are ignored.
                    var colIndex = _configSettingKeys.ContainsKey(key) ? _configSettingKeys[key] : -1;
                    if (colIndex != -1 && colIndex < cd.Length)
                        cd[colIndex] = null;
                }
            });
        }

        /// <summary>
        /// Returns the updated config data, with the attribute names inserted as the first row when set.
        /// </summary>
        /// <returns></returns>
        public List<object[]> ExportConfigData()
        {
            // return the new config.
            var configs = (_configDataToExport != null ? _configDataToExport : new List<object[]>());
            // Insert changes the stored export list, so each call adds another header row at the
            // top.
            if (_configDataAttributes != null)
                configs.Insert(0, _configDataAttributes.Select(s => s as object).ToArray()); // Insert attributes..
            return configs;
        }

        #endregion

        #region Runtime Data Helper Support...

        /// <summary>
        /// Used to display errors during the execution mode of the Task system.
        /// Converts an OnConfigLoadError object[][] to showable runtime data.
        /// </summary>
        public List<object[]> ExportErrorData(IEnumerable<object[]> errorData)
        {
            SetRuntimeDataAttributes("Property", "Value");
            // Expects error data with the labels in the first row and values in the last, three
            // columns each; rows are added at 0, 1 and 2.
            AppendToRuntimeData("Property", errorData.First()[0] as string, "Value", errorData.Last()[0] as string);
            AppendToRuntimeData(1, "Property", errorData.First()[1] as string, "Value", errorData.Last()[1] as string);
            AppendToRuntimeData(2, "Property", errorData.First()[2] as string, "Value", errorData.Last()[2] as string);
            return ExportRuntimeData();
        }

        /// <summary>
        /// Used to display exceptions during the execution mode of the Task system.
        /// Converts an System.Exception to displayable runtime data.
        /// </summary>
        public List<object[]> ExportException(Exception e)
        {
            SetRuntimeDataAttributes("Property", "Value");
            AppendToRuntimeData("Property", "Error", "Value", e.Message);
            AppendToRuntimeData(1, "Property", "ErrorStack", "Value", e.StackTrace);
            return ExportRuntimeData();
        }


        /// <summary>
        /// Used to display generic string error messages or custom messages during the execution mode of the Task system.
        /// </summary>
        public List<object[]> ExportErrorMessage(string errorMessage)
        {
            SetRuntimeDataAttributes("Property", "Value");
            AppendToRuntimeData("Property", "!error", "Value", errorMessage);
            return ExportRuntimeData();
        }

        public bool DoQueryResultsContainError(object[][] resultSet)
        {
            // Only the first cell of the first row is checked; a non-string there throws.
            return resultSet != null && resultSet.Count() > 0 && (resultSet[0][0] as string).Equals("!error", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Arranges the first row of data in attributeKeys as the configuration setting keys.
        /// Useful for creating collection definitions from scratch(as opposed to InitializeConfigData, which accepts an array from the ACTIVITY DATA INPUTS).
        /// </summary>
        /// <param name="attributeKeys"></param>
        public void SetRuntimeDataAttributes(params string[] attributeKeys)
        {
            _runtimeDataAttributes = attributeKeys;
        }

        /// <summary>
        /// Appends new key/Value data to Runtime data array.
        /// Result can be accessed by ExportRuntimeData in InitializeExecute.
        /// Do not use this to replace existing data(in cases where data must be cleared) - there is no support. Just import the entire data set using UpdateRuntimeData.
        /// If key isn't found, output is appended to the end of the collection.
        /// </summary>
        /// <param name="keyVals">A minimum of two columns per row.</param>
        /// <returns>The index of which row was updated.</returns>
        public int AppendToRuntimeData(params object[] keyVals)
        {
            return AppendToRuntimeData(-1, keyVals);
        }

        /// <summary>
        /// Appends new key/Value data to temporary configuration data array.
        /// Result can be accessed by ExportRuntimeData in InitializeExport.
        /// Do not use this to replace existing data(in cases where data must be cleared) - there is no support. Just import the entire data set using UpdateRuntimeData.
        /// </summary>
        /// <param name="keyVals">A minimum of two columns per row.</param>
        /// <param name="index">The row number to update. Set to -1 to write a new row to the end of all existing rows.</param>
        /// <returns>The index of which row was updated.</returns>
        public int AppendToRuntimeData(int index, params object[] keyVals)
        {
            if (_runtimeDataToExport == null)
            {
                _runtimeDataToExport = new List<object[]>();
            }
            // Target does not exist, so create..
            if (index < 0 || _runtimeDataToExport.Count <= index)
            {
                index = _runtimeDataToExport.Count;
                // SetRuntimeDataAttributes must be called first, since the row size comes from it.
                _runtimeDataToExport.Add(new object[_runtimeDataAttributes.Length]);
            }

            // Insert data..
            for (int i = 0; i < keyVals.Length; i += 2)
            {
                // An unknown key name gives -1 and the write throws.
                int insertIndex = Array.IndexOf(_runtimeDataAttributes, keyVals[i] as string); // find destination index
                _runtimeDataToExport[index][insertIndex] = keyVals[i + 1];
            }
            return index;
        }

        public List<object[]> ExportRuntimeData()
        {
            // return the new info.
            var runtime = _runtimeDataToExport != null ? _runtimeDataToExport : new List<object[]>();
            // Each export call inserts another header row into the stored list.
            runtime.Insert(0, _runtimeDataAttributes.Select(s => s as object).ToArray()); // Insert attributes..
            return runtime;
        }

        #endregion

    }

    #region Task System Data Classes...

    public class Task
    {
        public string SID { get; set; }
        public string Name { get; set; }
        public string TaskTypeSID { get; set; }
        public string TaskTypeName { get; set; }
        public string ExecutionMode { get; set; }
        public string QuestionType { get; set; }

    }

    public class Question
    {
        public string SID { get; set; }
        public int ID { get; set; }
        public string ClientID { get; set; }
        public string Label { get; set; }
        public string QuestionType { get; set; }
        public object[][] Choices { get; set; }

    }

    public class TaskMapping
    {
        public string SID { get; set; }
        public string Key { get; set; }
        public string Text { get; set; }
        public string DataType { get; set; }
        public int Ordinal { get; set; }
        public string QuestionID { get; set; }
        public string QuestionType { get; set; }

    }

    public class QuestionChoice
    {
        public string Label { get; set; }
        public string Value { get; set; }
        public int Ordinal { get; set; }
        public string Selected { get; set; }
    }

    public class MappingParameter
    {
        public string ParameterName { get; set; }
        public String TaskSID { get; set; }
        public string PrefillType { get; set; }
        public string PrefillField { get; set; }
        public int Ordinal { get; set; }
        public string Description { get; set; }
        public object Value { get; set; }
        public string Meta1 { get; set; }
        public string Meta2 { get; set; }
        public string InstanceDataSID { get; set; }

    }

    #endregion
}
