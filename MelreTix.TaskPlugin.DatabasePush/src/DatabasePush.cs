using MelreTix.TaskPlugin;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;

public class DatabasePush : Task_Base
{
    private string _connStr;
    private string _query;
    private string _provider;
    private string _commandType;
    private string _sDBConnSid;
    private TaskState _currentTaskState;
    private string _legacyParamsXml;

    public void LoadConfigData(object[][] configData)
    {
        // Base function to split configuration data read in from our config file into a dictionary
        InitializeConfigData(configData);

        // Leave if there is nothing for us to work with.
        if (!HasConfigData)
        {
            return;
        }

        _connStr = GetConfigVal("Remote Connection String") as string;
        _query = GetConfigVal("Remote Query") as string;
        _provider = GetConfigVal("Remote Provider") as string;
        _commandType = GetConfigVal("CommandType") as string;
        _sDBConnSid = GetConfigVal("DatabaseConnectionSID") as string;

        // Load legacy serialized parameters
        _legacyParamsXml = GetConfigVal("Paramters") as string;
        if (!string.IsNullOrEmpty(_legacyParamsXml))
        {
            // Legacy XML is loaded first; if new-style "ParameterName" settings exist, they then
            // replace the legacy mappings.
            LoadSerializedParams(_legacyParamsXml);
        }
        // Check to see if we have new-type settings
        if (ConfigSettingExists("ParameterName"))
        {
            LoadParametersFromConfig();
        }
    }

    /// <summary>
    /// Post the plugin state, tied to an HTML form for this configuration.
    /// </summary>
    /// <param name="taskSettings"></param>
    public void PostTaskSettings(object[][] taskSettings)
    {
        // A duplicate key in the posted settings makes ToDictionary throw. Keys that are absent
        // leave the current value unchanged.
        var settings = taskSettings.ToDictionary(o => o[0].ToString(), o => o[1]);
        if (settings.ContainsKey("Query"))
        {
            _query = settings["Query"] as string;
        }
        if (settings.ContainsKey("Provider"))
        {
            _provider = settings["Provider"] as string;
        }
        if (settings.ContainsKey("ConnectionString"))
        {
            _connStr = settings["ConnectionString"] as string;
        }
        if (settings.ContainsKey("CommandType"))
        {
            _commandType = settings["CommandType"] as string;
        }
        if (settings.ContainsKey("DatabaseConnectionSID"))
        {
            _sDBConnSid = settings["DatabaseConnectionSID"] as string;
        }
        
    }

    public void PostParameterSettings(object[][] parameterSettings)
    {
        // Replaces every mapping, so parameters left out of the posted list are dropped.
        _mappingParams = parameterSettings.Select((o) =>
        {
            var mp = new MappingParameter();
            mp.ParameterName = o[0] as string;
            if (o[1] != null)
            {
                // The value is "type|field|taskSID", the same form GetQueryParams produces. Fewer
                // than two parts throws here, and a missing third part leaves TaskSID null.
                var vals = (o[1] as string).Split('|');
                mp.PrefillType = vals[0];
                mp.PrefillField = vals[1];
                mp.TaskSID = vals.Length > 2 ? vals[2] : null;
            }

            return mp;
        }).ToList();


    }

    /// <summary>
    /// Return a list representing the tasks within the process.
    /// </summary>
    /// <returns></returns>
    public object[][] GetPrefillTasksList()
    {
        return _processTasks.Select((t) => new object[] { t.SID, t.Name, t.TaskTypeSID }).ToList().ToArray();
    }

    /// <summary>
    /// Get the settings used to populate the HTML in this Task Plugin's configuration box.
    /// </summary>
    /// <returns></returns>
    public object[][] GetConfigSettings()
    {
        var configVals = new List<object[]>(2);
        configVals.Add(new object[] { "Query", _query });
        configVals.Add(new object[] { "ConnectionString", _connStr });
        configVals.Add(new object[] { "Provider", _provider });
        configVals.Add(new object[] { "CommandType", _commandType ?? "Text" });
        configVals.Add(new object[] { "DatabaseConnectionSID", _sDBConnSid });

        return configVals.ToArray();
    }

    /// <summary>
    /// Get the query parameter mappings.
    /// </summary>
    /// <returns></returns>
    public object[][] GetQueryParams()
    {
        if (_mappingParams != null)
        {
            // Null parts become empty strings, so a mapping with no task still round-trips as
            // "type|field|" through PostParameterSettings.
            return _mappingParams.Select(p => new object[] { p.ParameterName, p.PrefillType + "|" + p.PrefillField + "|" + p.TaskSID, p.Description }).ToArray();
        }

        return null;
    }

    /// <summary>
    /// Return the configuration you want the database to store.
    /// You can return an empty object[][] if you have nothing to save.
    /// </summary>
    /// <returns></returns>
    public object[][] SaveSettings()
    {
        SetConfigDataAttributes(new string[] {
            "Remote Query", "Remote Connection String", "Remote Provider", "DatabaseConnectionSID", "CommandType",
            "ParameterName", "Prefill Field Type", "Prefill Task", "Prefill Field"
        });

        AppendToConfigData(new object[]
        {
            "Remote Query", _query,
            "Remote Connection String", !string.IsNullOrEmpty(_connStr) ? _connStr : null,
            "Remote Provider", _provider,
            "DatabaseConnectionSID", _sDBConnSid,
            "CommandType", !string.IsNullOrEmpty(_commandType) && !_commandType.Equals("text", StringComparison.OrdinalIgnoreCase) ? _commandType : null
        });

        if (_mappingParams != null)
        {
            for (var pCount = 0; pCount < _mappingParams.Count; pCount++)
            {
                // Each parameter goes into its own indexed config row, so the values stay grouped
                // under the attribute names listed above.
                AppendToConfigData(pCount, new object[] {
                    "ParameterName", _mappingParams[pCount].ParameterName,
                    "Prefill Task", _mappingParams[pCount].TaskSID,
                    "Prefill Field", _mappingParams[pCount].PrefillField,
                    "Prefill Field Type", _mappingParams[pCount].PrefillType
                });
            }
        }

        return ExportConfigData().ToArray();
    }

    /// <summary>
    /// Gather all data, format it appropriately.
    /// </summary>
    /// <returns></returns>
    public object[][] ReturnDatabasePushQuery()
    {
        var queryAttributes = new List<object[]>();
        // The worker reads these by position: query, connection string, provider, command type,
        // connection SID, then one entry per parameter as name, DbType name and value.
        queryAttributes.Add(new object[]{ _query }); 	            // Query 
        queryAttributes.Add(new object[] { _connStr }); 		    // Connection String 
        queryAttributes.Add(new object[] { _provider }); 		    // Connection Provider 
        queryAttributes.Add(new object[] { _commandType }); 		// Command Type 
        queryAttributes.Add(new object[] { _sDBConnSid }); 		    // DB Connection SID

        if (_mappingParams != null)
        {
            _mappingParams.ForEach(p =>
            {
                // Values that are null or of any type other than DateTime, int or Guid are sent as
                // DbType.String.
                var paramType = DbType.String;
                if (p.Value != null)
                {
                    var t = p.Value.GetType();
                    if (t == typeof(DateTime))
                    {
                        paramType = DbType.DateTime;
                    }
                    else if (t == typeof(int))
                    {
                        paramType = DbType.Int32;
                    }
                    else if (t == typeof(Guid))
                    {
                        paramType = DbType.Guid;
                        // An empty Guid is sent as null, any other Guid as its string form, while
                        // the type stays DbType.Guid.
                        p.Value = ((Guid)p.Value) != Guid.Empty ? p.Value.ToString() : null;
                    }
                }    

                // Prefixes "@" only when the query uses named "@" parameters, the name lacks one,
                // and "@name" appears in the query ignoring case. This mutates the stored mapping,
                // so later calls see the already-prefixed name and skip it.
                if(_query.IndexOf("@") != -1 && p.ParameterName.Substring(0, 1) != "@" && _query.IndexOf("@" + p.ParameterName, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    p.ParameterName = "@" + p.ParameterName;
                }
                queryAttributes.Add(new object[] { p.ParameterName, paramType.ToString(), p.Value }); // Query Parameter - Param1, Param2,  Param3...
            });
        }

        return queryAttributes.ToArray();
    }

    /// <summary>
    /// Check the return values from our background worker
    /// </summary>
    /// <param name="retVal"></param>
    /// <returns></returns>
    public IEnumerable<object[]> LoadDbReturn(IEnumerable<object[]> retVal)
    {
        // An error is reported only when there are at least two rows and the first row's first
        // cell is "!error". A single row, null, or any other first cell counts as Completed.
        if (retVal != null && retVal.Count() > 1 && (retVal.First()[0] as string).Equals("!error", StringComparison.OrdinalIgnoreCase))
        {
            _currentTaskState = TaskState.Failed;
            return ExportErrorData(retVal);
        }
        _currentTaskState = TaskState.Completed;
        return null;
    }

    /// <summary>
    /// Final check to see if we need to run again
    /// </summary>
    /// <returns></returns>
    public Object CompleteTask()
    {
        // Just return the TaskState determined during return data handling,
        // no processing happens here.

        return _currentTaskState;
    }

    private void LoadSerializedParams(string xml)
    {
        var doc = XDocument.Parse(xml);
        _mappingParams = doc.Element("ArrayOfCondition").Elements("Condition").Select((param) =>
                            new MappingParameter()
                            {
                                ParameterName = param.Element("Value").Value,
                                PrefillType = param.Element("FieldType").Value,
                                TaskSID = param.Element("FieldType").Value.Contains("Task") ? param.Element("ReferenceID").Value : null,
                                PrefillField = param.Element("Field").Value
                            }).ToList();

        // Ordinals are 1-based in document order. For three conditions they are 1, 2, 3.
        int pCount = 1;
        _mappingParams.ForEach(mp => mp.Ordinal = pCount++);
    }
}
