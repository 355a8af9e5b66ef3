/*
 * Configures and runs a task that reads rows from a remote database and maps chosen cells of the
 * result onto form questions. Settings come either from stored config rows through LoadConfigData
 * or from editor posts (PostTaskSettings, PostParameterSettings, PostResultMappings), and
 * SaveSettings writes the same fields back as config data. At run time ReturnDBPullQuery hands out
 * the query, connection details and typed parameters, and ProcessReturnedData takes a result set
 * whose row 0 holds column names. It turns each result mapping into a runtime data row and records
 * the task state that CompleteTask returns. The query, connection, mapping and inherited parameter
 * fields are shared state across all these calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Linq;
using System.Collections;
using System.Xml.Linq;
using MelreTix.TaskPlugin;

public class DatabasePull : Task_Base
{
    /// <summary>
    /// Connection, query and form settings, filled by LoadConfigData or PostTaskSettings and read
    /// back by the getters, SaveSettings and ReturnDBPullQuery.
    /// </summary>
    string _mappedFormSID, _connStr, _query, _provider, _commandType, _sDBConnSid;
    /// <summary>
    /// Raw XML of the older parameter format; it is parsed only when it is non-empty.
    /// </summary>
    string _legacyParamsXml;

    /// <summary>
    /// Each entry ties a Coordinates value of the form "column|row" to a form question.
    /// ProcessReturnedData and ListRuleOptions7 use it without a null check, so it must be loaded
    /// or posted before they run.
    /// </summary>
    List<ResultMapping> _resultMappings;
    /// <summary>
    /// Holds its default value until ProcessReturnedData sets Completed or Failed; CompleteTask
    /// returns it.
    /// </summary>
    TaskState _taskState;

    public string MappedFormSID
    {
        get { return _mappedFormSID; }
    }

    public void LoadConfigData(object[][] configData)
    {
        // Must run first, because GetConfigVal and ConfigSettingExists read the data it loads.
        base.InitializeConfigData(configData);
        if (HasConfigData)
        {
            //Remote Database Connection Items
            _connStr = GetConfigVal("Remote Connection String") as string;
            _query = GetConfigVal("Remote Query") as string;
            _provider = GetConfigVal("Remote Provider") as string;
            _commandType = GetConfigVal("CommandType") as string;
            _sDBConnSid = GetConfigVal("DatabaseConnectionSID") as string;

            _mappedFormSID = GetConfigVal("Form ID") as string;

            // Parameters can come from a legacy XML blob, from per-row ParameterName settings, or
            // both; the per-row form is loaded second.
            _legacyParamsXml = GetConfigVal("Paramters") as string;
            if (!String.IsNullOrEmpty(_legacyParamsXml))
            {
                LoadSerializedParams(_legacyParamsXml);
            }

            if (ConfigSettingExists("ParameterName"))
            {
                LoadParametersFromConfig();
            }

            if (ConfigSettingExists("Coordinates"))
            {
                LoadQueryResultMappings();
            }
        }

    }

    public void LoadQueryResultMappings()
    {
        // Builds one mapping per config row that has a Coordinates value and skips the other rows,
        // so the list can be shorter than _configData.
        _resultMappings = (from c in _configData
                   where GetConfigVal("Coordinates", c) != null
                   select new ResultMapping()
                   {
                       Coordinates = GetConfigVal("Coordinates", c) as string,
                       QuestionSID = GetConfigVal("Question ID", c) as string,
                       CustomTag = GetConfigVal("Result Tag", c) as string,
                       ClientID = GetConfigVal("Question Client ID", c) as string,
                       Label = GetConfigVal("Question Label", c) as string,
                       QuestionType = GetConfigVal("Question Type", c) as string,
                       MappingSID = GetConfigVal("Mapping SID", c) as string
                   }).ToList();
    }

    public void PostTaskSettings(object[][] taskSettings)
    {
        // Settings arrive as [key, value] pairs; ToDictionary throws if a key appears twice.
        Dictionary<string, object> props = taskSettings.ToDictionary(o => o[0].ToString(), o => o[1]);
        if (props.ContainsKey("Query"))
        {
            _query = props["Query"] as string;
            // FormSID and ConnectionString are cleared when absent from the post, while Provider,
            // CommandType and DatabaseConnectionSID keep their earlier values.
            if (props.ContainsKey("FormSID"))
            {
                _mappedFormSID = props["FormSID"] as string;
            }
            else
            {
                _mappedFormSID = null;
            }

            if (props.ContainsKey("Provider"))
            {
                _provider = props["Provider"] as string;
            }

            if (props.ContainsKey("ConnectionString"))
            {
                _connStr = props["ConnectionString"] as string;
            }
            else
            {
                _connStr = null;
            }

            if (props.ContainsKey("CommandType"))
            {
                _commandType = props["CommandType"] as string;
            }

            if (props.ContainsKey("DatabaseConnectionSID"))
            {
                _sDBConnSid = props["DatabaseConnectionSID"] as string;
            }
        }
        else
        {
            // A post without Query changes no field and throws instead.
            throw new Exception("A query must be specified");
        }
    }

    public void PostParameterSettings(object[][] parameterSettings)
    {
        // Replaces the whole parameter list. Each row is [name, prefill], where prefill is
        // "type|field" or "type|field|taskSID". For example, "Task|Amount|abc" gives PrefillType
        // "Task", PrefillField "Amount" and TaskSID "abc". A null prefill leaves all three null.
        _mappingParams = parameterSettings.Select(o =>
        {
            MappingParameter param = new MappingParameter();
            param.ParameterName = o[0] as string;
            if (o[1] != null)
            {
                string[] prefillParts = (o[1] as string).Split('|');
                param.PrefillType = prefillParts[0];
                param.PrefillField = prefillParts[1];
                param.TaskSID = prefillParts.Length > 2 ? prefillParts[2] : null;
            }
            return param;
        }).ToList();
    }

    public void PostResultMappings(object[][] resultMappings)
    {
        // Rows are positional: coordinates, question SID, tag, client ID, label, type, mapping
        // SID. A blank mapping SID gets a new GUID, so every posted mapping carries an identifier.
        _resultMappings = (from o in resultMappings
                           select new ResultMapping()
                           {
                               Coordinates = o[0] as string,
                               QuestionSID = o[1] as string,
                               CustomTag = o[2] as string,
                               ClientID = o[3] as string,
                               Label = o[4] as string,
                               QuestionType = o[5] as string,
                               MappingSID = string.IsNullOrEmpty(o[6] as string) ? Guid.NewGuid().ToString() : o[6] as string
                           }).ToList();
    }

    public object[][] GetPrefillTasksList()
    {
        // Lists every inherited process task as [SID, Name, TaskTypeSID].
        return _processTasks.Select(t => new object[] { t.SID, t.Name, t.TaskTypeSID }).ToList().ToArray();
    }

    public object[][] GetFormTaskList()
    {
        // Same row shape as GetPrefillTasksList, but keeps only tasks whose type SID matches this
        // fixed identifier, compared case-insensitively.
        return _processTasks.Where(t => t.TaskTypeSID.Equals("b5aa194f-6a24-4c3e-949b-327413961ae8", StringComparison.OrdinalIgnoreCase))                
                            .Select(t => new object[] { t.SID, t.Name, t.TaskTypeSID }).ToList().ToArray();
    }

    public object[][] GetConfigSettings()
    {
        Dictionary<string, object> configs = new Dictionary<string, object>();
        // With no query nothing is configured yet, so an empty array is returned.
        if (_query != null)
        {
            if (_mappedFormSID != null)
            {
                // The display name is built as "Category - Name" from the loaded form properties.
                configs["SelectedForm"] = _formProperties["Category"]?.ToString() + " - " + _formProperties["Name"]?.ToString();
                configs["FormSID"] = _mappedFormSID;
            }
            configs["Query"] = _query;
            configs["ConnectionString"] = _connStr;
            configs["Provider"] = _provider;
            // A missing command type is shown as "Text". SaveSettings stores "text" as null, so
            // this default survives a save and reload.
            configs["CommandType"] = (_commandType != null ? _commandType : "Text");
            configs["DatabaseConnectionSID"] = _sDBConnSid;
        }
        return configs.Select(o => new object[] { o.Key, o.Value }).ToArray();
    }

    public object[][] GetQueryParams()
    {
        if (_mappingParams != null)
        {

            // Joins the prefill back into the "type|field|taskSID" form that PostParameterSettings
            // splits. A null TaskSID leaves a trailing separator, as in "Form|Name|".
            return _mappingParams.Select(p => new object[]
            {
                p.ParameterName,
                p.PrefillType + "|" + p.PrefillField + "|" + p.TaskSID,
                p.Description
            }).ToArray();
        }
        return null;
    }

    public object[][] GetQueryMappings()
    {
        List<object[]> returnList = new List<object[]>();
        // When form questions are loaded, this returns one row per question as [SID, ID, Label,
        // column, row], taken from the first mapping whose QuestionSID matches case-insensitively,
        // with nulls if none matches. Otherwise it returns one row per mapping as [tag, column,
        // row].
        if (_formQuestions != null)
        {
            returnList.AddRange(_formQuestions.Select(q =>
            {
                string coordinates = null, tag = null;
                if (_resultMappings != null)
                {
                    ResultMapping mapping = _resultMappings.Where(m => m.QuestionSID != null && m.QuestionSID.Equals(q.SID, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (mapping != null)
                    {
                        string[] coordParts = mapping.Coordinates.Split('|');
                        coordinates = coordParts[0];
                        tag = coordParts[1];
                    }
                }
                return new object[] { q.SID, q.ID, q.Label, coordinates, tag };
            }));
        }
        else if (_resultMappings != null)
        {
            returnList.AddRange(_resultMappings.Select(m => new object[] { m.CustomTag, m.Coordinates.Split('|')[0], m.Coordinates.Split('|')[1] }));
        }
        return returnList.ToArray();
    }

    public object[][] GetQueryMappings7()
    {
        List<object[]> returnList = new List<object[]>();
        if (_resultMappings != null)
        {
            // Always builds rows from the mappings, with the question SID first, whether or not
            // form questions are loaded.
            returnList.AddRange(_resultMappings.Select(m => new object[] { m.QuestionSID, m.CustomTag, m.Coordinates.Split('|')[0], m.Coordinates.Split('|')[1] }));
        }
        return returnList.ToArray();
    }

    public object[][] SaveSettings()
    {
        // Declares the attribute names for the exported config. The first append then writes the
        // task-level values as alternating name and value pairs.
        SetConfigDataAttributes(new string[] { "Remote Query", "Remote Connection String", "Remote Provider",
            "DatabaseConnectionSID", "CommandType", "Form ID", "ParameterName", "Prefill Field Type",
            "Prefill Task", "Prefill Field", "Coordinates", "Question ID", "Result Tag", "Question Client ID",
            "Question Label", "Question Type", "Mapping SID"});
        // An empty connection string is stored as null, and a command type of "text" in any case
        // is stored as null, so the default is not persisted.
        AppendToConfigData(new object[] { "Remote Query", _query, "Remote Connection String",
                    (!string.IsNullOrEmpty(_connStr) ? _connStr : null), "Remote Provider", _provider,
                    "DatabaseConnectionSID", _sDBConnSid, "CommandType",
                    (!string.IsNullOrEmpty(_commandType) && !_commandType.Equals("text", StringComparison.OrdinalIgnoreCase) ? _commandType:null),
                    "Form ID", _mappedFormSID
            }
        );

        if (_mappingParams != null)
        {
            for (int i = 0; i < _mappingParams.Count; i++)
            {
                // Parameter i and result mapping i are both written with index i, so parameters
                // and mappings share row numbers in the exported data.
                AppendToConfigData(i, new object[]{
                    "ParameterName", _mappingParams[i].ParameterName,
                    "Prefill Task", _mappingParams[i].TaskSID,
                    "Prefill Field", _mappingParams[i].PrefillField,
                    "Prefill Field Type", _mappingParams[i].PrefillType
                });
            }
        }
        if(_resultMappings != null)
        {
            for (int i = 0; i < _resultMappings.Count; i++)
            {
                AppendToConfigData(i, new object[]
                {
                    "Coordinates", _resultMappings[i].Coordinates,
                    "Question ID", _resultMappings[i].QuestionSID,
                    "Result Tag", _resultMappings[i].CustomTag,
                    "Question Client ID", _resultMappings[i].ClientID,
                    "Question Label", _resultMappings[i].Label,
                    "Question Type", _resultMappings[i].QuestionType,
                    "Mapping SID", _resultMappings[i].MappingSID
                });
            }
        }
        return ExportConfigData().ToArray();
    }

    public void LoadPrefillParamData(object[][] prefillArray)
    {
        base.LoadMappingParamData(prefillArray);
   }

    /// <summary>
    /// One question-to-cell mapping. Coordinates is "column|row", where column is either a 1-based
    /// number or a column name.
    /// </summary>
    internal class ResultMapping
    {
        public string Coordinates { get; set; }
        public string QuestionSID { get; set; }
        public string CustomTag { get; set; }
        public string ClientID { get; set; }
        public string Label { get; set; }
        public string QuestionType { get; set; }
        public string MappingSID { get; set; }
    }

    public object[][] ReturnDBPullQuery()
    {
        // The returned rows are positional: query, connection string, provider, command type and
        // connection SID. These are followed by one [name, DbType name, value] row per parameter.
        List<object[]> queryAttributes = new List<object[]>();
        queryAttributes.Add(new object[] { _query });
        queryAttributes.Add(new object[] { _connStr });
        queryAttributes.Add(new object[] { _provider });
        queryAttributes.Add(new object[] { _commandType });
        queryAttributes.Add(new object[] { _sDBConnSid });

        if (_mappingParams != null)
        {
            _mappingParams.ForEach(p =>
            {
                // Only DateTime, int and Guid values get a matching DbType; any other type, and
                // null, is sent as String.
                DbType dType = DbType.String;
                Type pType = p.Value != null ? p.Value.GetType() : null;
                if (p.Value != null)
                {
                    if (pType == typeof(DateTime))
                    {
                        dType = DbType.DateTime;
                    }
                    else if (pType == typeof(int))
                    {
                        dType = DbType.Int32;
                    }
                    else if (pType == typeof(Guid))
                    {
                        dType = DbType.Guid;
                        // The Guid is replaced by its string form on the parameter itself, and
                        // Guid.Empty becomes null.
                        p.Value = ((Guid)p.Value != Guid.Empty ? p.Value.ToString() : null);
                    }
                }
                // The "@" prefix is added only when the query uses "@", the name lacks it, and
                // "@name" appears in the query (case-insensitive). For example, the name "id" with
                // "... WHERE Id = @Id" becomes "@id". The name is changed in place, so a second
                // call does not prefix it again.
                if (_query.IndexOf("@") != -1 && p.ParameterName.Substring(0, 1) != "@" && _query.IndexOf("@" + p.ParameterName, StringComparison.OrdinalIgnoreCase) != -1) {
                    p.ParameterName = "@" + p.ParameterName;
                }
                queryAttributes.Add(new object[] { p.ParameterName, dType.ToString(), p.Value });
            });
        }

        return queryAttributes.ToArray();
    }

    public IEnumerable<object[]> ProcessReturnedData(object[][] resultSet)
    {
        string[] colNames;
        SetRuntimeDataAttributes(new string[] { "DataSID", "DataClientID", "DataID", "Label", "ObjectType", "Property", "Value", "MetaValue1", "MetaValue2", "DataType", "Ordinal" });
        try
        {
            // A first cell of "!error" marks a failure result set: the state becomes Failed and
            // the error rows are exported instead of mappings.
            if (resultSet != null && resultSet.Count() > 0 && (resultSet[0][0] as string).Equals("!error", StringComparison.OrdinalIgnoreCase))
            {
                _taskState = TaskState.Failed;
                return ExportErrorData(resultSet);
            }
            else if (resultSet != null && resultSet.Count() > 0)
            {
                // Row 0 holds the column names, so data rows start at index 1 and a bookmark row
                // number can be used directly as an index.
                colNames = resultSet[0].Select(o => o as string).ToArray();
                int count = 0;
                _resultMappings.ForEach(m =>
                {
                    // For example, "2|1" reads resultSet[1][1], the second column of the first
                    // data row. "Total|3" reads the column named Total in resultSet[3].
                    string col = m.Coordinates.Split('|')[0];
                    string bk = m.Coordinates.Split('|')[1];
                    int c = -1;
                    bool colIsInt = int.TryParse(col, out c);
                    int bkint = -1;
                    int.TryParse(bk, out bkint);

                    string value = null, errorMessage = null;

                    // An unparsable row number, or one below 1, is clamped to 1, and a numeric
                    // column below 1 is clamped to 1 as well.
                    if (bkint < 1)
                    {
                        bkint = 1;
                    }
                    if (colIsInt)
                    {
                        if (c < 1)
                        {
                            c = 1;
                        }
                    }
                    // The row must be below Length because of the header row: with two data rows,
                    // Length is 3 and only rows 1 and 2 are valid.
                    if (bkint < resultSet.Length) //Check row in bookmark
                    {
                        if (colIsInt) // Search by column number
                        {
                            // A column number equal to the header count is still valid, because it
                            // is read at index c - 1.
                            if (c > colNames.Length)
                            {
                                errorMessage = "Results have less than " + c.ToString() + " columns";
                            }
                            else
                            {
                                value = resultSet[bkint][c - 1] == null ? null : resultSet[bkint][c - 1].ToString();
                            }
                        }
                        else // Search by column name
                        {
                            // Column names match case-insensitively against the trimmed configured
                            // name, and the first match wins.
                            string cname = colNames.Where(s => s.Equals(col.Trim(), StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                            if (cname != null)
                            {

                                value = resultSet[bkint][Array.IndexOf(colNames, cname)] == null ? null : resultSet[bkint][Array.IndexOf(colNames, cname)].ToString();
                            }
                            else
                            {
                                errorMessage = "Results do not contain column name: " + col.Trim();
                            }
                        }
                    }
                    else
                    {
                        errorMessage = "Results have less than " + bkint.ToString() + " rows";
                    }
                    // An error adds an extra label row ahead of the mapping's own row. The mapping
                    // row is still appended with a null value, and both rows share the same
                    // ordinal.
                    if (errorMessage != null) {
                        AppendToRuntimeData(new object[] { "Label", "Data mapping error - " + m.Label, "Value", errorMessage, "DataType", "String", "Ordinal", count + 1});
                    }

                    string metaValue2 = null;
                    string metaValue1 = null;

                    AppendToRuntimeData(new object[] { "DataSID", m.MappingSID,
                        "DataClientID", m.ClientID,"DataID", m.QuestionSID,"Label", m.Label,"ObjectType", "Form",
                        "Property", m.ClientID,"Value", value,"DataType", "String",
                        "MetaValue1",metaValue1,"MetaValue2", metaValue2, "Ordinal", count + 1 });
                    count++;
                });
                // The state is Completed even when some mappings produced error rows.
                _taskState = TaskState.Completed;
                return ExportRuntimeData().ToArray();
            }
            else
            {
                // A null or empty result set still counts as completed and yields a single message
                // row.
                _taskState = TaskState.Completed;
                AppendToRuntimeData(new object[] { "Label", "Data return error", "Value", "No data returned from query", "DataType", "String", "Ordinal", 1 });
                return ExportRuntimeData().ToArray();
            }
        }
        catch (Exception ex)
        {
            // Any exception, such as a Coordinates value without "|", sets Failed. The error row
            // includes the exception message and stack trace.
            _taskState = TaskState.Failed;
            AppendToRuntimeData(new object[] { "Label", "Unable to map data", "Value", "Please check your task configuration.  " + ex.Message + " " + ex.StackTrace, "DataType", "String", "Ordinal", 1 });
            return ExportRuntimeData().ToArray();
        }

    }

    public object CompleteTask()
    {
        // Returns the state recorded by the last ProcessReturnedData call, boxed as an object.
        return _taskState;
    }

    private void LoadSerializedParams(string xml)
    {
        // Expects an ArrayOfCondition root holding Condition elements with Value, FieldType and
        // Field children. ReferenceID is read only when FieldType contains "Task".
        XDocument doc = XDocument.Parse(xml);
        _mappingParams = doc.Element("ArrayOfCondition").Elements("Condition").Select(param => new MappingParameter()
        {
            ParameterName = param.Element("Value").Value,
            PrefillType = param.Element("FieldType").Value,
            TaskSID = param.Element("FieldType").Value.Contains("Task") ? param.Element("ReferenceID").Value : null,
            PrefillField = param.Element("Field").Value
        }).ToList();

        // Ordinals are assigned 1-based, in document order.
        int pCount = 1;
        _mappingParams.ForEach(mp => { mp.Ordinal = pCount; pCount++; });
    }

    public object[][] ListRuleOptions()
    {
        // Produces one row per form question as [SID, Label, data type, choices]. "date" and
        // "calendar" map to "date", "number" maps to "numeric", and anything else maps to
        // "string", all compared case-insensitively.
        object[][] questionOptions = new object[_formQuestions.Count][];
        int qcnt = 0;
        _formQuestions.ForEach(q =>
        {
            string dataType = "string";
            if (q.QuestionType.Equals("date", StringComparison.OrdinalIgnoreCase) || q.QuestionType.Equals("calendar", StringComparison.OrdinalIgnoreCase))
            {
                dataType = "date";
            }
            else if (q.QuestionType.Equals("number", StringComparison.OrdinalIgnoreCase))
            {
                dataType = "numeric";
            }
            questionOptions[qcnt] = new object[] { q.SID, q.Label, dataType, (object[][])q.Choices };
            qcnt++;
        });
        return questionOptions;
    }

    public object[][] ListRuleOptions7()
    {
        // Builds rows from the mappings instead of the form questions, passing QuestionType
        // through unchanged and adding the mapped form SID to every row.
        object[][] questionOptions = new object[_resultMappings.Count][];
        int qcnt = 0;
        _resultMappings.ForEach(q =>
        {
            questionOptions[qcnt] = new object[] { q.QuestionSID, q.Label, q.QuestionType, this.MappedFormSID };
            qcnt++;
        });
        return questionOptions;
    }
}
