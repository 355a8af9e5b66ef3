using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelreTix.TaskPlugin;
using System.Xml.Linq;


public class UserProfile: Task_Base
{

    private static String USER_INSERT_SETTING = "UserInsert";
    private static String ATTIBUTE_FORM_SETTING = "CompleterOfTask";
    private static String MAKE_OWNER_SETTING = "MakeOwner";
    private static String ADD_TO_GROUP_SETTING = "AddToGroup";


    private Boolean _bUserInsert;
    private Boolean _bMakeOwner;
    private String _sAddToGroup;
    private String _sFormForAttributes;

    private Object[][] _completedTasks;
    private Object[][] _updatedProfiles;


    #region Added to support configuration value upgrade

    // Legacy configuration settings conversion
    private String _legacyParamsXml = null;

    #endregion




    #region Available documentation interface methods

    /// <summary>
    /// Called to load in the configuration settings.  These are loaded by name.
    /// To reduce future "BACKWARD COMPATIBILITY" maintenance, make sure you use a 
    /// different configuration setting name if the core functionality of the 
    /// configuration setting changes.
    /// </summary>
    /// <param name="configData"></param>
    public void LoadOptions(Object[][] configData)
    {
        // Initialize the configuration data
        InitializeConfigData(configData);

        if (HasConfigData)
        {
            _sFormForAttributes = GetConfigVal(ATTIBUTE_FORM_SETTING) as String;
            _bUserInsert = (Boolean) GetConfigVal(USER_INSERT_SETTING,"boolean");
            _bMakeOwner = (Boolean)GetConfigVal(MAKE_OWNER_SETTING, "boolean");
            _sAddToGroup = GetConfigVal(ADD_TO_GROUP_SETTING) as String;


            #region Added to support configuration value upgrade
            // BACKWARD COMPATIBILITY - load in the serialized parameter values if available
            // NOTE - THIS WILL BE AUTOMATICALLY UNLOADED AND CONVERTED INTO INDIVIDUAL SETTINGS IN SaveSettings()
            if (ConfigSettingExists("Paramters"))
            {
                // The setting name is spelled "Paramters" and must match the stored key exactly.
                _legacyParamsXml = GetConfigVal("Paramters") as String;

                if (!String.IsNullOrEmpty(_legacyParamsXml))
                {
                    // Legacy XML wins over the individual settings: its mappings replace any
                    // others, and the method returns early.
                    LoadSerializedParams(_legacyParamsXml);

                    // We don't want to continue past this point if we found and loaded the legacy params.
                    return;
                }
            }
            else if (ConfigSettingExists("ParameterName"))
                LoadParametersFromConfig();
            #endregion
        }       
    }


    public void PostTaskSettings(Object[][] taskSettings)
    {
        // Each row is a name/value pair; a repeated name makes ToDictionary throw.
        var dict = taskSettings.ToDictionary(o => o[0].ToString(), o => o[1]);

        if (dict.ContainsKey(USER_INSERT_SETTING))
        {
            _bUserInsert = Convert.ToBoolean(dict[USER_INSERT_SETTING]);
        }
        else
        {
            // A missing flag resets to false, while a missing form or group setting keeps its
            // previous value.
            _bUserInsert = false;
        }
        if (dict.ContainsKey(MAKE_OWNER_SETTING))
        {
            _bMakeOwner = Convert.ToBoolean(dict[MAKE_OWNER_SETTING]);
        }
        else
        {
            _bMakeOwner = false;
        }
        if (dict.ContainsKey(ATTIBUTE_FORM_SETTING))
        {
            _sFormForAttributes = dict[ATTIBUTE_FORM_SETTING] as String;
        }
        if (dict.ContainsKey(ADD_TO_GROUP_SETTING))
        {
            _sAddToGroup = dict[ADD_TO_GROUP_SETTING] as String;
        }
    }

    public void PostParameterSettings(Object[][] parameterSettings)
    {
        // ParameterName, Prefill Task, Prefill Field

        _mappingParams = parameterSettings.Select(o =>
        {
            MappingParameter p = new MappingParameter();
            p.ParameterName = o[0] as String;
            if (o[1] != null)    // Should be "PrefillType|PrefillField|TaskSID"
            {
                // The value is split on '|' as type|field|task. A value without a '|' makes ar[1]
                // throw, and the task part is optional.
                String[] ar = (o[1] as string).Split('|');
                p.PrefillType = ar[0];
                p.PrefillField = ar[1];
                p.TaskSID = ar.Length>2 ? ar[2] : null;
            }

            return p;

        }
        ).ToList();
    }

    /// <summary>
    /// Process List of Prefill Tasks (the array formatting is different from config because we use this for 'Prefill Task' Lookup field which requires the ID for the 'display value' field
    /// </summary>
    /// <returns></returns>
    public Object[][] GetPrefillTasksList()
    {
        // Each row is SID, Name, TaskTypeSID, with the ID first so the lookup can use it as the
        // display value.
        return _processTasks.Select(t => new Object[] { t.SID, t.Name, t.TaskTypeSID }).ToList().ToArray();
    }

    /// <summary>
    /// Tasks with assigned recipients (non-System tasks) (used for Completer of Task reference field list)
    /// </summary>
    /// <returns></returns>
    public Object[][] GetTasksWithRecipientsList()
    {
        // Only tasks not run in "System" mode have a person who completes them, so only those can
        // supply the user.
        return _processTasks
            .Where(t => !t.ExecutionMode.Equals("System"))
            .Select(t => new Object[] { t.SID, t.Name, t.TaskTypeSID }).ToList().ToArray();
    }

    /// <summary>
    /// Called by the task manager to get the list of configuration settings.
    /// </summary>
    /// <returns></returns>
    public Object[][] GetConfigSettings()
    {
        List<Object[]> ConfigSettings = new List<object[]>(2);
        ConfigSettings.Add(new object[] { USER_INSERT_SETTING, _bUserInsert} );
        ConfigSettings.Add(new object[] { ATTIBUTE_FORM_SETTING, _sFormForAttributes });
        ConfigSettings.Add(new object[] { MAKE_OWNER_SETTING, _bMakeOwner });
        ConfigSettings.Add(new object[] { ADD_TO_GROUP_SETTING, _sAddToGroup });

        return ConfigSettings.ToArray();
    }

    public Object[][] GetMappingParams()
    {
        if( _mappingParams!=null)
            return _mappingParams.Select(p => new Object[] { p.ParameterName, p.PrefillType + "|" + p.PrefillField + "|" + p.TaskSID, p.Description }).ToArray();

        return null;
    }

    /// <summary>
    /// Called by the task management system to get the list of data back to store.
    /// </summary>
    /// <returns></returns>
    public Object[][] SaveSettings()
    {
        List<Object[]> settingsList = new List<object[]>();

        // This header order sets the column layout of the stored rows; the index dictionary below
        // maps each name to its position, so columns can be added without renumbering.
        Object[] columnHeaders = new Object[] { ATTIBUTE_FORM_SETTING, USER_INSERT_SETTING, MAKE_OWNER_SETTING, ADD_TO_GROUP_SETTING,"ParameterName", "Prefill Field Type", "Prefill Task", "Prefill Field" };
        // Index lookup of column headers by name
        Dictionary<String, Int32> indexDictionary = new Dictionary<string, int>();
        int i;
        for (i = 0; i < columnHeaders.Length; i++)
        {
            indexDictionary[columnHeaders[i].ToString()] = i;
        }

        settingsList.Add(columnHeaders);


        Object[] settingsRow = new Object[columnHeaders.Length];
        settingsRow[indexDictionary[ATTIBUTE_FORM_SETTING]] = _sFormForAttributes;
        settingsRow[indexDictionary[ADD_TO_GROUP_SETTING]] = _sAddToGroup;
        // Booleans are written only when true, as "True"; false is stored as null, so a reload
        // must treat a missing value as false.
        settingsRow[indexDictionary[USER_INSERT_SETTING]] = _bUserInsert ? _bUserInsert.ToString() : null;
        settingsRow[indexDictionary[MAKE_OWNER_SETTING]] = _bMakeOwner ? _bMakeOwner.ToString() : null;

        settingsList.Add(settingsRow);

        if (_mappingParams != null)
        {
            
            for (i = 0; i < _mappingParams.Count; i++)
            {
                // Mapping rows share physical rows with the settings: mapping i goes into
                // settingsList[i + 1], so the first mapping lands on the settings row and later
                // mappings append new rows. Example: three mappings give four rows in all, the
                // header plus three, with the task settings only on row 1.
                Object[] paramRow = settingsList.Count > i + 1 ? settingsList[i + 1] : new Object[columnHeaders.Length];

                paramRow[indexDictionary["ParameterName"]] = _mappingParams[i].ParameterName;
                paramRow[indexDictionary["Prefill Task"]] = _mappingParams[i].TaskSID;
                paramRow[indexDictionary["Prefill Field"]] = _mappingParams[i].PrefillField;
                paramRow[indexDictionary["Prefill Field Type"]] = _mappingParams[i].PrefillType;
                if (settingsList.Count <= i + 1)
                {
                    settingsList.Add(paramRow);
                }
            }


            
        }



        return settingsList.ToArray();
    }
    #endregion

    #region The Core of the Plugin

    /// <summary>
    /// Send the Completed Tasks at Run Time - prior to calculations
    /// </summary>
    /// <param name="completedTaskData"></param>
    public void LoadCompletedTasks(Object[][] completedTaskData)
    {
        _completedTasks = completedTaskData;
    }

    public Object[][] GetUpdatedProfileData()
    {
        var allData = new List<object[]>();
        // Columns
        allData.Add(_mappingParams.Select(mp => (Object)mp.ParameterName).ToArray());
        // Values
        allData.Add(_mappingParams.Select(mp => (Object)mp.Value).ToArray());

        // We need to add the user ID so we can update their profile
        if (!_bUserInsert && _completedTasks != null && _sFormForAttributes!=null)
        {
            // The completer's row is matched on column 2 against the chosen task, ignoring case;
            // column 1 of that row is taken as the user's SID. If no completed task matches, there is
            // no user to update, and no data is returned (without a SID the profile service would insert).
            var iaFormData = _completedTasks.FirstOrDefault(ct => ct[2].ToString().Equals(_sFormForAttributes, StringComparison.OrdinalIgnoreCase));
            if (iaFormData == null)
            {
                return null;
            }

            // The extra "SID" column is added only when updating, never when inserting, so the
            // profile service can tell which user to change.
            allData[0] = allData[0].Concat(new object[] { "SID" }).ToArray();
            allData[1] = allData[1].Concat(new object[] { iaFormData[1] as String }).ToArray();
        }
        return allData.ToArray();
    }

    public void LoadUpdatedProfiles(Object updatedProfiles)
    {
        // A null, non-matching or empty input leaves _updatedProfiles null, and the updates below
        // are skipped.
        _updatedProfiles = updatedProfiles as Object[][];
        if (_updatedProfiles == null || _updatedProfiles.Length == 0)
        {
            _updatedProfiles = null;
            return;
        }

        // Update user with Make Admin or Add to Group if 'Error' field is empty
        if (_bMakeOwner && String.IsNullOrEmpty(_updatedProfiles[0][4] as String))
        {
            // Column 0 of the first result row is passed as the user identifier to both the owner
            // and group service calls.
            CallServiceAction("iapi.instanceclient", _updatedProfiles[0][0]);
        }

        if (!String.IsNullOrEmpty(_sAddToGroup) && String.IsNullOrEmpty(_updatedProfiles[0][4] as String))
        {
            Dictionary<String, Object[]> grpUsrAddlist = new Dictionary<string, object[]>();
            grpUsrAddlist["GROUP_LIST"] = new Object[] { _sAddToGroup };
            grpUsrAddlist["USER_LIST"] = new Object[] { _updatedProfiles[0][0] };

            CallServiceAction("iapi.groupaddusers", (Object)grpUsrAddlist);
        }

    }


    public Object SaveData()
    {
        // Column Headers
        List<object[]> saveDataList = new List<object[]>();
        saveDataList.Add(new object[] { "Label", "Value" });

        if( _updatedProfiles!=null)
        { 
            // Column 2 of the result row is shown as the updated user.
            saveDataList.Add(new Object[] { "User Updated", _updatedProfiles[0][2] as string });
            if (!String.IsNullOrEmpty(_updatedProfiles[0][4] as String))
            {
                saveDataList.Add(new Object[] { "Error", _updatedProfiles[0][4] as string });
            }

        }

        return saveDataList.ToArray();
    }

    public Object CompleteTask()
    {
        // The task is Completed only when a result came back with no error; otherwise it reports
        // NA (not applicable).
        if (_updatedProfiles!=null && String.IsNullOrEmpty(_updatedProfiles[0][4] as String))
        {
            return TaskState.Completed.ToString();
        }

        // If there was no profile to update, there is no real task
        return TaskState.NA.ToString();
    }
    #endregion

    #region BACKWARD COMPATIBILITY - unused when convert command executed in UI

    private void LoadSerializedParams(String xml)
    {
        XDocument xdoc = XDocument.Parse(xml);

        // Each Condition element becomes one mapping; TaskSID is read only when FieldType contains
        // "Task".
        _mappingParams = xdoc.Element("ArrayOfCondition").Elements("Condition").Select(param => new MappingParameter()
        {
            ParameterName = param.Element("Value").Value,
            PrefillType = param.Element("FieldType").Value,
            TaskSID = param.Element("FieldType").Value.Contains("Task") ? param.Element("ReferenceID").Value : null,
            PrefillField = param.Element("Field").Value
        }).ToList();
    }
    #endregion
}
