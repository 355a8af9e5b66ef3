/*
 * Assigns recipients to another task of the process, chosen by a remote database query. Settings
 * come in through LoadOptions (flattened config data or legacy XML) or the Post methods, are
 * reported back by GetConfigSettings and GetQueryParams, and are written out by SaveSettings. At
 * run time ReturnDynamicAssignerQuery supplies the query, connection details and typed parameter
 * values, the matched rows arrive through LoadMatchedAssignees, and SaveData turns them into
 * runtime data and sets the state that CompleteTask reports. All methods share the private fields,
 * so LoadMatchedAssignees must run before SaveData, and PostTaskSettings before
 * UpdateRecipsForTasks.
 */
using MelreTix.TaskPlugin;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;

public class DynamicAssigner : Task_Base
{
    #region Private Fields

    /// <summary>
    /// SID of the task that receives the recipients; lookups against _processTasks compare it
    /// case-insensitively.
    /// </summary>
    String _assignedTaskSID;
    /// <summary>
    /// Value held before the last PostTaskSettings call, so UpdateRecipsForTasks can tell whether
    /// the assignment changed.
    /// </summary>
    String _oldAssignedTaskSID;
    /// <summary>
    /// When true, SaveData numbers recipients by position in the Ordinal column; when false, every
    /// recipient gets 0.
    /// </summary>
    Boolean _queueIndividuals;
    String _connStr;
    String _query;
    String _provider;
    String _commandType;
    /// <summary>
    /// Written only by SaveData: Completed when assignees were recorded, Started otherwise.
    /// </summary>
    TaskState _taskState;
    String _sDBConnSid;
    /// <summary>
    /// SaveData reads columns 0 to 3 of each row; "!error" in the first cell of the first row marks
    /// the whole array as error data.
    /// </summary>
    Object[][] _selectedAssignees;
    String _legacyParamsXml;
    #endregion
    #region IObvetroTaskPlugin

    public void LoadOptions(Object[][] configData)
    {
        InitializeConfigData(configData);

        if (HasConfigData)
        {
            _assignedTaskSID = GetConfigVal("Assigned Task") as String;
            _queueIndividuals = (Boolean)GetConfigVal("Queue Individuals", "boolean");
            _connStr = GetConfigVal("Remote Connection String") as String;
            _query = GetConfigVal("Remote Query") as String;
            _commandType = GetConfigVal("CommandType") as String;
            _provider = GetConfigVal("Remote Provider") as String;
            _legacyParamsXml = GetConfigVal("Paramters") as String;
            _sDBConnSid = GetConfigVal("DatabaseConnectionSID") as String;

            // Legacy XML parameters load first; if flattened "ParameterName" settings also exist,
            // they load after it.
            if (!String.IsNullOrEmpty(_legacyParamsXml))
            {
                LoadSerializedParams(_legacyParamsXml);
            }

            if (ConfigSettingExists("ParameterName"))
            {
                LoadParametersFromConfig();
            }
        }
    }

    public void PostTaskSettings(Object[][] taskSettings)
    {
        // Each row is a key/value pair; a duplicate key makes ToDictionary throw, and a missing
        // "AssignedTask" key makes the indexer below throw.
        var data = taskSettings.ToDictionary(o => o[0].ToString(), o => o[1]);

        // Kept before overwriting so UpdateRecipsForTasks can report both the old and the new
        // task.
        _oldAssignedTaskSID = _assignedTaskSID;
        _assignedTaskSID = data["AssignedTask"] as String;

        // An absent key resets the flag to false, whereas the other optional keys leave their
        // previous value.
        if (data.ContainsKey("QueueIndividuals"))
        {
            _queueIndividuals = Convert.ToBoolean(data["QueueIndividuals"]);
        }
        else
        {
            _queueIndividuals = false;
        }

        if (data.ContainsKey("Query"))
        {
            _query = data["Query"] as String;
        }

        if (data.ContainsKey("Provider"))
        {
            _provider = data["Provider"] as String;
        }

        if (data.ContainsKey("CommandType"))
        {
            _commandType = data["CommandType"] as String;
        }

        if (data.ContainsKey("ConnectionString"))
        {
            _connStr = data["ConnectionString"] as String;
        }

        // Checked after the fields above were already overwritten, so they keep the new values
        // even when this throws.
        if (string.IsNullOrEmpty(_assignedTaskSID))
        {
            throw new Exception("A Task must be specified for assignment.");
        }

        if (data.ContainsKey("DatabaseConnectionSID"))
        {
            _sDBConnSid = data["DatabaseConnectionSID"] as String;
        }

    }

    public void PostParameterSettings(Object[][] parameterSettings)
    {
        // Replaces the whole list. Column 1 holds "type|field|taskSID": "Task|Email|A1" gives type
        // "Task", field "Email", TaskSID "A1", while "Form|Name" leaves TaskSID null; at least two
        // parts are expected.
        _mappingParams = parameterSettings.Select<Object[], MappingParameter>(o =>
        {
            var p = new MappingParameter();
            p.ParameterName = o[0] as String;

            if (o[1] != null)
            {
                var keyParts = (o[1] as String).Split('|');
                p.PrefillType = keyParts[0];
                p.PrefillField = keyParts[1];
                p.TaskSID = keyParts.Length > 2 ? keyParts[2] : null;
            }

            return p;
        }).ToList();
    }

    /// <summary>
    /// Returns one row of SID, Name and TaskTypeSID per process task, the same rows as
    /// GetAssignableTasksList.
    /// </summary>
    public Object[][] GetPrefillTasksList()
    {
        return _processTasks.Select(t => new Object[] { t.SID, t.Name, t.TaskTypeSID }).ToList().ToArray();
    }

    public Object[][] GetAssignableTasksList()
    {
        return _processTasks.Select(t => new Object[] { t.SID, t.Name, t.TaskTypeSID }).ToList().ToArray();
    }

    public Object[][] GetConfigSettings()
    {
        var settings = new List<Object[]>(2);

        // With no assigned task, an empty array is returned.
        if (_assignedTaskSID != null)
        {
            // The assigned task is reported as null if the stored SID matches no task in _processTasks.
            var relevantTask = _processTasks.Where(t => t.SID.Equals(_assignedTaskSID, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            settings.Add(new Object[] { "AssignedTask", relevantTask != null ? relevantTask.SID : null });

            if (_queueIndividuals)
            {
                settings.Add(new Object[] { "QueueIndividuals", 1 });
            }
            else
            {
                settings.Add(new Object[] { "QueueIndividuals", 0 });
            }

            settings.Add(new Object[] { "Query", _query });
            settings.Add(new Object[] { "ConnectionString", _connStr });
            settings.Add(new Object[] { "Provider", _provider });
            // A null command type is reported as "Text", matching SaveSettings, which stores
            // "Text" as null.
            settings.Add(new Object[] { "CommandType", _commandType == null ? "Text" : _commandType });
            settings.Add(new Object[] { "DatabaseConnectionSID", _sDBConnSid });
        }

        return settings.ToArray();
    }

    public Object[][] GetQueryParams()
    {
        if (_mappingParams != null)
        {
            // Rebuilds the "type|field|taskSID" key read by PostParameterSettings; a null part
            // concatenates as empty, so "Form|Name|" results.
            return _mappingParams.Select(p => new Object[] { p.ParameterName, p.PrefillType + "|" + p.PrefillField + "|" + p.TaskSID, p.Description }).ToArray();
        }

        return null;
    }

    public Object[][] SaveSettings()
    {
        // Declares every attribute name, including the per-parameter columns written in the loop
        // below.
        SetConfigDataAttributes(new[] { "Assigned Task",
            "Queue Individuals",
            "Remote Query",
            "Remote Connection String",
            "CommandType",
            "Remote Provider",
            "DatabaseConnectionSID",
            "ParameterName", "Prefill Field Type", "Prefill Task", "Prefill Field" });

        // Alternating name/value pairs. Default values are stored as null: Queue Individuals only
        // when true, the connection string only when non-empty, CommandType only when not "text"
        // in any case.
        AppendToConfigData(
            new object[] {"Assigned Task", _assignedTaskSID,
                "Queue Individuals", (_queueIndividuals ? _queueIndividuals.ToString() : null),
                "Remote Query", _query,
                "Remote Connection String", (!string.IsNullOrEmpty(_connStr) ? _connStr : null),
            "CommandType", (!string.IsNullOrEmpty(_commandType) && !_commandType.Equals("text", StringComparison.OrdinalIgnoreCase) ? _commandType : null),
                "Remote Provider", _provider,
                "DatabaseConnectionSID", _sDBConnSid
            });

        if (_mappingParams != null)
        {
            for (int i = 0; i < _mappingParams.Count; i++)
            {
                // One indexed row per parameter, so row i holds the i-th mapping parameter.
                AppendToConfigData(i, new object[] { 
                  "ParameterName", _mappingParams[i].ParameterName, 
                  "Prefill Task",  _mappingParams[i].TaskSID, 
                  "Prefill Field", _mappingParams[i].PrefillField, 
                  "Prefill Field Type", _mappingParams[i].PrefillType });
            }
        }

        return ExportConfigData().ToArray();
    }

    public Object[][] UpdateRecipsForTasks()
    {
        // Case-sensitive comparison. Example: old "A", new "B" gives [["A",0],["B",1]]; a first
        // assignment (old null) gives only [["B",1]]; no change gives null.
        if (_oldAssignedTaskSID != _assignedTaskSID)
        {
            var recipData = new List<Object[]>(2);

            if (_oldAssignedTaskSID != null)
            {
                recipData.Add(new Object[] { _oldAssignedTaskSID, 0 });
            }

            recipData.Add(new Object[] { _assignedTaskSID, 1 });
            return recipData.ToArray();
        }

        return null;
    }

    public void LoadPrefillParamData(Object[][] prefillArray)
    {
        LoadMappingParamData(prefillArray);
    }

    public void LoadMatchedAssignees(Object[][] assigneeInfo)
    {
        _selectedAssignees = assigneeInfo;
    }

    public Object[][] ReturnDynamicAssignerQuery()
    {
        // Five single-item rows in fixed order (query, connection string, provider, command type,
        // connection SID); each parameter adds a three-item row after them.
        var queryAttributes = new List<Object[]>();
        queryAttributes.Add(new Object[] { _query });
        queryAttributes.Add(new Object[] { _connStr });
        queryAttributes.Add(new Object[] { _provider });
        queryAttributes.Add(new Object[] { _commandType });
        queryAttributes.Add(new Object[] { _sDBConnSid });
        
        if (_mappingParams != null)
        {
            _mappingParams.ForEach(p =>
            {
                // Null values and types other than DateTime, int and Guid are typed as String.
                DbType t = DbType.String;
                if (p.Value != null)
                {
                    var valType = p.Value.GetType();
                    if (valType == typeof(DateTime))
                    {
                        t = DbType.DateTime;
                    }
                    else if (valType == typeof(int))
                    {
                        t = DbType.Int32;
                    }
                    else if (valType == typeof(Guid))
                    {
                        t = DbType.Guid;
                        // The Guid is replaced in the stored parameter by its string form
                        // (Guid.Empty by null), so a later call types that value as String.
                        p.Value = (Guid)p.Value != Guid.Empty ? p.Value.ToString() : null;
                    }
                }

                // Adds "@" only when the query uses @-parameters, the name lacks the prefix and
                // "@name" appears in the query. Example: query "WHERE id = @UserId" with name
                // "userid" becomes "@userid", and the stored name keeps the prefix.
                if (_query.IndexOf("@") != -1 && p.ParameterName.Substring(0,1) != "@" && _query.IndexOf("@" + p.ParameterName,StringComparison.OrdinalIgnoreCase) != -1)
                {
                    p.ParameterName = "@" + p.ParameterName;
                }

                // The DbType goes out as its name, such as "Int32" or "Guid".
                queryAttributes.Add(new Object[] { p.ParameterName, t.ToString(), p.Value }); 
            });
        }

        return queryAttributes.ToArray();
    }

    public Object SaveData()
    {
        if (_selectedAssignees != null && _selectedAssignees.Length > 0)
        {
            // On the error marker, the rows go out through ExportErrorData and the state stays
            // Started.
            if (_selectedAssignees[0][0] as String != "!error")
            {
                SetRuntimeDataAttributes(new[] { "Property", "Value", "DataSID", "DataID", "Label", "MetaValue1", "MetaValue2", "Ordinal" });

                // The first runtime row records the assigned task; MetaValue2 holds its name, or
                // null when no process task matches.
                AppendToRuntimeData(
                    new object[] { "Property", "Assigned Task", "Value", _assignedTaskSID, "Label", "Assigned Task", "MetaValue2", _processTasks.Where(t => t.SID.Equals(_assignedTaskSID, StringComparison.OrdinalIgnoreCase)).Select(t => t.Name).FirstOrDefault() });

                for (var i = 0; i < _selectedAssignees.Length; i++)
                {
                    // Column 0 is DataSID, 1 is DataID (unboxed to Int32), 2 is Label, and 3
                    // serves as both Value and MetaValue1; three queued assignees get Ordinals 0,
                    // 1, 2.
                    AppendToRuntimeData(
                     new object[] { "Property", "Assigned Recipients", "Value", _selectedAssignees[i][3] as String, "DataSID", _selectedAssignees[i][0] as String, "DataID", (Int32)_selectedAssignees[i][1], "Label", _selectedAssignees[i][2] as String, "MetaValue1", _selectedAssignees[i][3] as String, "Ordinal", _queueIndividuals ? i : 0 });
                }

                _taskState = TaskState.Completed;
                return ExportRuntimeData().ToArray();
            }

            _taskState = TaskState.Started;
            return ExportErrorData(_selectedAssignees);
        }

        // Null or empty assignee data yields an error message and leaves the state Started.
        _taskState = TaskState.Started;
        return ExportErrorMessage("No recipients assigned");
    }

    public Object CompleteTask()
    {
        return _taskState;
    }

    public Object[] CompleteTaskAndRelaunchPersistentTasks()
    {
        // Pairs the state set by SaveData with the assigned task SID.
        return new Object[] { _taskState, _assignedTaskSID };
    }
    #endregion
    #region Private Methods

    /// <summary>
    /// Loads parameters from a serialized Xml string.
    /// <remarks>
    /// This method should only be maintained for the time being. The new way the parameters are stored is in flattened config data.
    /// Loading serialized parameters should only occur for tasks that have yet to be corrected in the database.
    /// </remarks>
    /// </summary>
    private void LoadSerializedParams(String xml)
    {
        // Expects ArrayOfCondition/Condition elements with Value, FieldType, ReferenceID and Field
        // children; TaskSID is set only when FieldType contains "Task", compared case-sensitively.
        var document = XDocument.Parse(xml);

        _mappingParams = document.Element("ArrayOfCondition")
            .Elements("Condition").Select(param =>
         new MappingParameter
         {
             ParameterName = param.Element("Value").Value,
             PrefillType = param.Element("FieldType").Value,
             TaskSID = (param.Element("FieldType").Value.Contains("Task") ? param.Element("ReferenceID").Value : null),
             PrefillField = param.Element("Field").Value
         }).ToList();

        // Ordinals are 1-based in document order: three conditions get 1, 2 and 3.
        int pCount = 1;
        _mappingParams.ForEach(mp =>
        {
            mp.Ordinal = pCount;
            pCount++;
        });
    }

    #endregion
}
