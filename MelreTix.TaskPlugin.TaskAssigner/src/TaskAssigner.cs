using MelreTix.TaskPlugin;
using System;
using System.Collections.Generic;
using System.Linq;
using Task = MelreTix.TaskPlugin.Task;
using TaskState = MelreTix.TaskPlugin.TaskState;

public class TaskAssigner : Task_Base
{
    private string _assignedTaskSID;
    private string _oldAssignedTaskSID;
    private bool _queueIndividuals;
    private bool _forceSelection;
    private object[] _allowableAssigneeSIDs;
    private object[][] _allowableAssignees;
    private object[][] _selectedAssignees;

    public void LoadOptions(object[][] configData)
    {
        InitializeConfigData(configData);

        if (HasConfigData)
        {
            _assignedTaskSID = GetConfigVal("Assigned Task") as string;
            _queueIndividuals = (bool)GetConfigVal("Queue Individuals", "boolean");

            if (ConfigSettingExists("AllowableAssignee"))
            {
                _allowableAssigneeSIDs = GetConfigValueList("AllowableAssignee").ToArray();
            }
            if (ConfigSettingExists("ForceSelection"))
            {
                _forceSelection = (bool) GetConfigVal("ForceSelection", "boolean");
            }
            else
            {
                // A config with no ForceSelection entry defaults to requiring a selection, so
                // older saved steps still demand recipients.
                _forceSelection = true;
            }
        }
    }

    public object[][] GetAssignableTasksList()
    {
        return _processTasks.Select(t => new object[] { t.SID, t.Name, t.TaskTypeSID}).ToList().ToArray(); // return SID, Name, TaskTypeSID
    }

    public object[][] GetAssignedTaskInfo()
    {
        return _processTasks.Where(t => t.SID.Equals(_assignedTaskSID, StringComparison.OrdinalIgnoreCase)).Select(t => new object[] { t.SID, t.Name, t.TaskTypeSID, t.TaskTypeName }).ToArray(); // return SID, Name, TaskTypeSID, TaskTypeName
    }

    public object[][] GetConfigSettings()
    {
        List<object[]> configSettings = new List<object[]>(2);

        // only return config settings if we're sure the handler pulled at least
        // the right task SID
        if (_assignedTaskSID != null)
        {
            // This match ignores case, like the lookups in GetAssignedTaskInfo and
            // SaveData. A SID that matches no process task is reported as null.
            Task processTask = _processTasks.Where(t => t.SID.Equals(_assignedTaskSID, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            configSettings.Add(new object[] { "AssignedTask", processTask != null ? processTask.SID : null});
            configSettings.Add(new object[] { "QueueIndividuals", _queueIndividuals});
            configSettings.Add(new object[] { "ForceSelection", _forceSelection});
        }

        return configSettings.ToArray();
    }

    public object[][] GetAllowableAssigneeSIDs()
    {
        if(_allowableAssigneeSIDs != null)
            return _allowableAssigneeSIDs.Select(a => new object[]{a}).ToArray();
        return null;
    }

    public object[][] GetAllowableAssignees()
    {
        return _allowableAssignees;
    }

    public void LoadAssigneeInfo(object[][] assigneeInfo)
    {
        _allowableAssignees = assigneeInfo;
    }

    public void PostAllowableAssignees(object[][] assigneeInfo)
    {
        // Only the first column of each posted row, the SID, is kept; names and other columns are
        // dropped.
        _allowableAssigneeSIDs = assigneeInfo.Select(o => o[0]).ToArray();
    }

    public void PostSelectedAssignees(object[][] assigneeInfo)
    {
        _selectedAssignees = assigneeInfo;
    }

    public void PostTaskSettings(object[][] taskSettings)
    {
        Dictionary<string, object> taskProperties = taskSettings.ToDictionary(o => o[0].ToString(), o => o[1]) as Dictionary<string, object>;
        // Keeps the previous task SID so UpdateRecipsForTasks can tell whether the assigned task
        // changed and release the old one.
        _oldAssignedTaskSID = _assignedTaskSID;
        _assignedTaskSID = taskProperties["AssignedTask"] as string;
        // A missing QueueIndividuals entry resets the flag to false instead of keeping the loaded
        // value.
        if (taskProperties.ContainsKey("QueueIndividuals"))
            _queueIndividuals = Convert.ToBoolean(taskProperties["QueueIndividuals"]);
        else
            _queueIndividuals = false;
        // A missing ForceSelection entry keeps the loaded value.
        if (taskProperties.ContainsKey("ForceSelection"))
            _forceSelection = Convert.ToBoolean(taskProperties["ForceSelection"]);
    }

    public object[][] SaveSettings()
    {
        SetConfigDataAttributes(new string[] { "Assigned Task", "Queue Individuals", "AllowableAssignee", "ForceSelection"});

        // need to check for queue individuals for backwards compatiblity; ForceSelection is always
        // written, as a missing entry reads back as true
        AppendToConfigData(new object[] { "Assigned Task", _assignedTaskSID, "Queue Individuals", _queueIndividuals ? _queueIndividuals.ToString() : null, "ForceSelection", _forceSelection.ToString() });

        if (_allowableAssigneeSIDs != null)
        {
            for(int i = 0; i < _allowableAssigneeSIDs.Length; i++)
            {
                // Each allowable assignee is written as its own indexed row under the same
                // attribute name.
                AppendToConfigData(i, new object[] { "AllowableAssignee", _allowableAssigneeSIDs[i] as string});
            }
        }

        return ExportConfigData().ToArray();
    }

    public object[][] UpdateRecipsForTasks()
    {
        // if the assigned task SID has changed, request to remove the old run recipient
        if(_oldAssignedTaskSID != _assignedTaskSID)
        {
            List<object[]> updateTasks = new List<object[]>(2);
            if(_oldAssignedTaskSID != null)
                updateTasks.Add(new object[]{_oldAssignedTaskSID, 0}); // remove this task as a run recip assignment for the provided user


            updateTasks.Add(new object[] { _assignedTaskSID, 1}); // make this task as a run recip assignment for the provided user

            return updateTasks.ToArray();
        }

        return null;
    }

    public object SaveData()
    {
        SetRuntimeDataAttributes(new string[] { "Property", "Value", "DataSID", "DataID", "Label", "MetaValue1", "MetaValue2", "Ordinal" });

        AppendToRuntimeData(new object[] { "Property", "Assigned Task",
                                              "Value", _assignedTaskSID,
                                              "Label", "Assigned Task",
                                              "MetaValue2", _processTasks.Where(t => t.SID.Equals(_assignedTaskSID, StringComparison.OrdinalIgnoreCase)).Select(t => t.Name).FirstOrDefault()});


        // Each selected assignee row is read as SID, ID, label, type, where type 1 means User and
        // any other value Group.
        for (int i = 0; _selectedAssignees != null && i < _selectedAssignees.Length; i++)
        {
            AppendToRuntimeData(new object[] { "Property", "Assigned Recipients",
                                           "Value", (int)_selectedAssignees[i][3] == 1 ? "User" : "Group",
                                           "DataSID", _selectedAssignees[i][0] as string,
                                           "DataID", (int)_selectedAssignees[i][1],
                                            "Label", _selectedAssignees[i][2] as string,
                                          "MetaValue1", (int)_selectedAssignees[i][3] == 1 ? "User" : "Group",
                                          "Ordinal", _queueIndividuals ? i : 0});
        }

        return ExportRuntimeData().ToArray();
    }

    public object RelaunchPersistantTask()
    {
        CallServiceAction("iapi.relaunchpersistenttask", _assignedTaskSID);
        return 0;
    }

    public object CompleteTask()
    {
        // Without ForceSelection the step always finishes; with it, at least one selected assignee
        // is needed, and a null or empty selection leaves the state at Started so the step is not
        // counted as finished.
        return (_forceSelection == false || (_forceSelection && _selectedAssignees != null && _selectedAssignees.Count() > 0)) ? TaskState.Completed.ToString() : TaskState.Started.ToString();
    }
}
