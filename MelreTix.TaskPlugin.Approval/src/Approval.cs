using System;
using System.Collections.Generic;
using System.Linq;
using MelreTix.TaskPlugin;
using System.Xml;
using Newtonsoft.Json;

public class Approval : Task_Base
{
    string _selectedValue;
    object[][][] _configDataWithGuids;
    string _currentTask;

    internal static class eTaskData
    {
        //Enum to correspond to the task data from the stored procedure
        public const int DataClientID = 0;
        public const int DataID = 1;
        public const int DataSID = 2;
        public const int InstanceRecipTaskSID = 3;
        public const int InstanceRecipTaskID = 4;
        public const int InstanceTaskID = 5;
        public const int InstanceTaskSID = 6;
        public const int Property = 7;
        public const int SID = 8;
        public const int TaskSID = 9;
        public const int TaskState = 10;
        public const int Value = 11;
        public const int Meta1 = 12;
        public const int Meta2 = 13;
        public const int CreatedDate = 14;
        public const int UserSID = 15;

        public const int length = 16;
    }

    public object[][] ApprovalOptions { get; set; } //Label ... Value | Complete Task


    public void SetCurrentTask(object[][] data)
    {
        if (data != null) {
            // Only the first cell is used. It is compared with the open task's SID in
            // ListRuleOptions to tell an open process from a new rule.
            _currentTask = data[0][0] as string;
        }
    }

    public string ServiceURLSetting { get { return "ServiceURL"; } }
    string _sServiceURL;
    public void LoadServiceURL(string sServiceURL) {
        _sServiceURL = sServiceURL;
    }

    public void LoadOptions(object[][] configData)
    {
        //store any persisted data for display
        InitializeConfigData(configData);


        // Each config row that has an Approval value becomes a choice of {label, "Yes"/"No"}. A
        // missing ApprovalComplete counts as "No".
        if (HasConfigData) {//config data was loaded
                            //Task options
            ApprovalOptions = this._configData.Where(c => GetConfigVal("Approval", c) != null)
                .Select(c => new object[] { GetConfigVal("Approval", c) as string,
                                            GetConfigVal("ApprovalComplete", c) as string ?? "No" }
                ).ToArray();//Label,IsCompleteTask(Yes/No)
        }
    }
    public void LoadGuidOptions(object[][][] configDataWithGuids)
    {
        //store any persisted data for display
        _configDataWithGuids = configDataWithGuids;
    }

    public void UpdateOptions(object[][] options)
    {
        ApprovalOptions = options;
    }

    public object[][] PostEmailOptions(IEnumerable<object[]> keyVals)
    {
        var Config = keyVals.ToDictionary(o => o[0].ToString(), o => o[1]);

        var AllowEmailResponse = "No";
        if(Config.ContainsKey("AllowEmail"))
            AllowEmailResponse = Config["AllowEmail"] as string;

        var sApprovalConfirmText = "";
        if (Config.ContainsKey("ApprovalConfirmText"))
            sApprovalConfirmText = Config["ApprovalConfirmText"] as string;

        var sBtnReqComments = "No";
        if (Config.ContainsKey("RequireComments"))
            sBtnReqComments = Config["RequireComments"] as string;

        var sBtnFormsToShow = "";
        if (Config.ContainsKey("FormsToShow"))
            sBtnFormsToShow = Config["FormsToShow"] as string;

        var sBtnCHECK_LABEL = "";
        if (Config.ContainsKey("CHECK_LABEL"))
            sBtnCHECK_LABEL = Config["CHECK_LABEL"] as string;

        var sBtnCHECK_VALUE = "";
        if (Config.ContainsKey("CHECK_VALUE"))
            sBtnCHECK_VALUE = Config["CHECK_VALUE"] as string;

        return SaveAllOptions(AllowEmailResponse, sApprovalConfirmText, sBtnReqComments, sBtnFormsToShow, sBtnCHECK_LABEL, sBtnCHECK_VALUE);
    }

    public IEnumerable<object[]> GetEmailOptions()
    {
        var settings = new Dictionary<string, object>()
        {
            { "AllowEmail", this.GetConfigVal("AllowEmail") },
            { "ApprovalConfirmText", this.GetConfigVal("ApprovalConfirmText") },
            { "ServiceURL", _sServiceURL }
        };

        return settings.Select(c => new object[] { c.Key, c.Value }).ToArray();
    }
    public IEnumerable<object[]> GetAdvancedSettings()
    {
        var options = new Dictionary<string, object>()
        {
            { "RequireComments", this.GetConfigVal("RequireComments") }
        };
        string forms = this.GetConfigVal("FormsToShow") as string;
        // Falls back to the older single-form key when the newer list key is empty.
        if (string.IsNullOrEmpty(forms)) forms = this.GetConfigVal("FormToShow") as string;
        options.Add("FormsToShow", forms);

        options.Add("CHECK_LABEL", this.GetConfigVal("CHECK_LABEL") as string ?? "Approval");

        options.Add("CHECK_VALUE", this.GetConfigVal("CHECK_VALUE") as string);

        return options.Select(c => new object[] { c.Key, c.Value }).ToArray();
    }
    public object[][] SaveOptions()
    {
        // A missing AllowEmail or RequireComments is stored as "No"; forms kept under the older
        // FormToShow key are stored under FormsToShow, as GetAdvancedSettings reads them.
        return SaveAllOptions(GetConfigVal("AllowEmail") as string ?? "No"//No is the default (if None chosen, treat as No)
                                , GetConfigVal("ApprovalConfirmText") as string
                                , GetConfigVal("RequireComments") as string ?? "No"
                                , string.IsNullOrEmpty(GetConfigVal("FormsToShow") as string) ? GetConfigVal("FormToShow") as string : GetConfigVal("FormsToShow") as string
                                , GetConfigVal("CHECK_LABEL") as string
                                , GetConfigVal("CHECK_VALUE") as string
                                );

    }
    object[][] SaveAllOptions(string sAllowEmail, string sConfirmText, string sRequireComments, string sFormsToShow, string sCheckLabel, string sCheckValue)
    {
        // Clears any earlier export so each save rebuilds the config from scratch.
        _configDataToExport = null;
        // The attribute list includes the older FormToShow key so it is written out empty below,
        // leaving FormsToShow as the only source after a save.
        SetConfigDataAttributes(new string[] { "AllowEmail", "ApprovalConfirmText", "FormsToShow", "FormToShow", "RequireComments", "CHECK_LABEL", "CHECK_VALUE", "Approval", "ApprovalComplete" });

        //Save options
        AppendToConfigData(new object[] { "AllowEmail", sAllowEmail, "ApprovalConfirmText", sConfirmText, "FormsToShow", sFormsToShow, "FormToShow", "", "RequireComments", sRequireComments, "CHECK_LABEL", sCheckLabel, "CHECK_VALUE", sCheckValue });

        if (ApprovalOptions != null) {
            for (int i = 0; i < ApprovalOptions.Length; i++) {
                // Only "Yes" is stored for ApprovalComplete; anything else is written as null, and
                // LoadOptions reads null back as "No".
                AppendToConfigData(i, new object[] { "Approval", ApprovalOptions[i][0], "ApprovalComplete", ApprovalOptions[i][1] as string == "Yes" ? ApprovalOptions[i][1] : null });
            }
        }

        return ExportConfigData().ToArray();//Label,IsCompleteTask
    }

    public object[][] GetFormTaskList()
    {
        return GetTasksForSelectList(new string[] { "b5aa194f-6a24-4c3e-949b-327413961ae8" });
    }

    public object[][] ListConfig()
    {
        return ApprovalOptions;
    }
    public object[][] ListApprovalChoices()
    {
        // The label is used as both key and display text.
        return ApprovalOptions.Select(a => new object[] { a[0], a[0] }).ToArray();
    }

    public string GetFormTasksSID()
    {
        return GetConfigVal("FormsToShow") as string;
    }
    public IEnumerable<object[]> ListRuntimeSettings()
    {
        var act_SetOtherTaskRTSetting = new Dictionary<String, object>();

        string sFormToShow = GetConfigVal("FormsToShow") as string;
        // Same fallback to the older FormToShow key as in GetAdvancedSettings.
        if (string.IsNullOrEmpty(sFormToShow)) sFormToShow = GetConfigVal("FormToShow") as string;
        if (!string.IsNullOrEmpty(sFormToShow)) {
            // Form SIDs are separated by ';'; empty pieces, such as one after a trailing
            // separator, are skipped.
            string[] ary_sFormSIDs = sFormToShow.Split(';');
            string sTaskName = "", sJSONReturn = "", sTaskSID = "", sTaskType = "", sJSONReturn2 = "";
            foreach (string sFormSID in ary_sFormSIDs) {
                if (!string.IsNullOrEmpty(sFormSID)) {
                    MelreTix.TaskPlugin.Task tCurTask = _processTasks.Where(t => t.SID.Equals(sFormSID, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                    object[][] arrayTaskData = CallServiceAction("iapi.completedlatesttaskdata", sFormSID) as object[][];
                    // Forms with no completed data are left out of every list, so the ";;"-joined
                    // lists stay aligned with each other.
                    if (arrayTaskData != null && arrayTaskData.Length > 0 && arrayTaskData[0].Length > 0) {

                        // tCurTask is null when the SID is not among _processTasks, and this line
                        // would then throw.
                        sTaskName = sTaskName + tCurTask.Name + ";;";
                        sJSONReturn = sJSONReturn + (arrayTaskData[0][eTaskData.InstanceRecipTaskSID] as string) + ";;";
                        object[][] ConfigData = CallServiceAction("iapi.taskconfigdataspecifytask", sFormSID) as object[][];
                        sTaskSID = sTaskSID + sFormSID + ";;";

                        if (tCurTask.TaskTypeSID.Equals("322ffece-654f-49e4-bb5c-4ae41768d5be", StringComparison.InvariantCultureIgnoreCase)) {
                            sTaskType += "POWERFORM;;";
                            if (ConfigData == null || ConfigData.Length == 0) {
                                sJSONReturn2 = sJSONReturn2 + "TASKNOTCONFIGUREDFOR" + sFormSID + ";;";
                            } else {
                                bool hasSID = false;
                                // Row 0 of ConfigData holds property names and row 1 their values.
                                // A direct powerformSID is used, and otherwise the sid field of
                                // the powerform JSON. The first hit ends the search.
                                for (int i = 0; i < ConfigData[0].Length; i++) {
                                    if (ConfigData[0][i] != null && (ConfigData[0][i] as string).Equals("powerformSID", StringComparison.InvariantCultureIgnoreCase)) {
                                        sJSONReturn2 = sJSONReturn2 + (ConfigData[1][i] as string) + ";;";
                                        hasSID = true;
                                        break;
                                    }
                                    if (ConfigData[0][i] != null && (ConfigData[0][i] as string).Equals("powerform", StringComparison.InvariantCultureIgnoreCase)) {
                                        //Convert the JSON to a dictionary
                                        Dictionary<string, string> formdata = JsonConvert.DeserializeObject<Dictionary<string, string>>(ConfigData[1][i] as string);
                                        if (formdata != null && formdata.ContainsKey("sid")) {
                                            sJSONReturn2 = sJSONReturn2 + formdata["sid"] + ";;";
                                            hasSID = true;
                                            break;
                                        }
                                    }
                                }
                                if (!hasSID) {
                                    // Each form still adds one entry here, so this list keeps the
                                    // same count as the task names.
                                    sJSONReturn2 = sJSONReturn2 + "TASKNOTCONFIGUREDNOPFORMSIDFOUNDFOR" + sFormSID + ";;";
                                }
                            }


                        } else if (tCurTask.TaskTypeSID.Equals("dd235890-9dfe-11e2-8cd8-7dab4fba8719", StringComparison.InvariantCultureIgnoreCase)) {
                            sTaskType += "DEVELOPERFORM;;";
                            sJSONReturn2 = sJSONReturn2 + "NOTNEEDED;;";
                        } else {
                            sTaskType += "LEGACYFORM;;";
                            sJSONReturn2 = sJSONReturn2 + "NOTNEEDED;;";
                        }
                    }
                }
            }
            // An empty name list means none of the chosen forms had data.
            if (!string.IsNullOrEmpty(sTaskName)) {
                act_SetOtherTaskRTSetting.Add("TaskNameToShow", sTaskName);
                act_SetOtherTaskRTSetting.Add("IRTToShow", sJSONReturn);
                act_SetOtherTaskRTSetting.Add("FormTasksToShow", sTaskSID);
                act_SetOtherTaskRTSetting.Add("TaskTypesToShow", sTaskType);

                act_SetOtherTaskRTSetting.Add("FormSIDSToShow", sJSONReturn2);
            } else {
                act_SetOtherTaskRTSetting.Add("IssueWithFormsToShow", "Tried to add " + sFormToShow + ", but there was no data for any task");
            }
        } else {
            act_SetOtherTaskRTSetting.Add("IssueWithFormsToShow", "No Forms selected");
        }

        //Add the require comments one too
        act_SetOtherTaskRTSetting.Add("RequireComments", GetConfigVal("RequireComments") as string);

        return act_SetOtherTaskRTSetting.Select(c => new object[] { c.Key, c.Value }).ToArray();
    }

    public object[][] ListRuleOptions(object[][][] configWithGuids)
    {
        object[][] rule_options = null;
        int rule_options_length = 2;//Can always have approval

        //If we have email permission, include the link options so we can get Guids from the rule designer when it's opening
        if ("Yes" == GetConfigVal("AllowEmail") as string && configWithGuids != null //not the norm
            && ApprovalOptions != null && !string.IsNullOrEmpty(_currentTask) && (CurrentTaskInfo["TaskSID"] as string) == _currentTask)//Not just creating an empty rule but actually built with an existing task while open.
        {
            //Set location of "Approval" in the config col guids
            int index = -1;
            for (var col = 0; col < configWithGuids[0].Length; col++)
            {
                if((configWithGuids[0])[col][0] as string == "Approval")
                {
                    index = col;
                    break;
                }
            }

            //Detect all the added links
            if (index > -1)
            {
                // Row 0 holds the column headers, so data rows start at 1.
                for(var row = 1; row < configWithGuids.Length; row++)
                {
                    if ((configWithGuids[row])[index] != null) //The rows without anything in this col are there just to make a readable json. Trying to keep them from causing unecessary options.
                    {
                        rule_options_length++;//add 1 for each link
                    }
                }
            }

            // Size is 2 plus one per row with a value in the Approval column: the choice, each
            // link, then comments last.
            rule_options = new object[rule_options_length][];//Because we are including Guids, instantiate the below aparts individually 

            rule_options[0] = new object[] { "Approval", "Approval Choice", "string", ApprovalOptions.Select(a => new object[] { a[0], a[0] }).ToArray() };//approval - includes options which we are not doing for the below ones

            // This overwrites the row just built, so in the email-link case the Approval rule
            // option carries no choice list.
            rule_options[0] = new object[] { "Approval", "Approval Choice", "string", null };//approval - includes options which we are not doing for the below ones

            // Slots run from 1 to length-2 and take the Approval link rows in order; an empty row
            // is skipped. A counted cell that is not an Approval link leaves a slot null.
            for (int i = 1, row = 1; row < configWithGuids.Length; row++)
            {
                if((configWithGuids[row])[index]?[0] as string == "Approval")
                {
                    rule_options[i++] = new object[] { "ApprovalLink" + (configWithGuids[row])[index][1].ToString(), "Link to " + (configWithGuids[row])[index][2].ToString(), "string" };//Setting this task instead of another
                }   
            }
        }
        //This condition is good for the plugin info section when editing an approval task besides from within the process open to edit
        // Without loaded options (a task not configured yet) the choice carries no list.
        else
        {
            rule_options = new object[rule_options_length][];//Just approval and approval comments, no options needed for the comments

            rule_options[0] = new object[] { "Approval", "Approval Choice", "string", ApprovalOptions?.Select(a => new object[] { a[0], a[0] }).ToArray() };//approval - includes options which we are not doing for the below ones
        }

        rule_options[rule_options_length - 1] = new object[] { "ApprovalComments", "Comments", "string" };//Approval comments
        return rule_options;
    }
    public void Select(object[][] option)
    {
        //Selected value
        _selectedValue = option[0][0] as string;
    }

    public IEnumerable<object[]> SaveData(object[][] data)
    {
        SetRuntimeDataAttributes(new[] { "Label", "Property", "Value" });

        //Append session rows
        AppendToRuntimeData(new object[] { "Label", "Approval", "Property", "Approval", "Value", _selectedValue });
        //Comments, if any
        if (CanHaveComments())
        {
            AppendToRuntimeData(new object[] { "Label", "Comments", "Property", "ApprovalComments", "Value", data[0][0] as string });
        }

        return ExportRuntimeData();
    }

    bool CanHaveComments()
    {
        string sRequireComments = GetConfigVal("RequireComments") as string;
        // Any other value, "No" or null included, means no comments row is saved.
        if (sRequireComments == "Required" || sRequireComments == "Optional")
        {
            return true;
        }

        return false;
    }


    public IEnumerable<object[]> SaveEmailData(object[] data)
    {
        SetRuntimeDataAttributes(new[] { "Label", "Property", "Value" });

        // An empty link id or Guid config not loaded through LoadGuidOptions gives an error row
        // instead of a selection.
        if (string.IsNullOrEmpty(data[0] as string) || _configDataWithGuids == null)
        {
            AppendToRuntimeData(new object[] { "Label", "Error Approving Via Email", "Property", "ErrorFromEmail", "Value", "Invalid input: " + data[0] });
            return ExportRuntimeData();
        }

        int index = -1;
        try
        {
            //Set location of "Approval" and index of label in the config col guids
            for (var col = 0; col < _configDataWithGuids[0].Length; col++)
            {
                if ((_configDataWithGuids[0])[col][0] as string == "Approval")
                {
                    index = col;
                    break;
                }
            }

            //Find the correct value
            for (var i = 1; i < _configDataWithGuids.Length; i++)
            {
                // Each Guid cell is read as [0] = property name, [1] = link id, [2] = choice
                // label; a row with no Approval cell is skipped. If no column is named Approval,
                // index stays -1, the lookup throws, and the catch turns it into an error row.
                if ((_configDataWithGuids[i])[index]?[0] as string == "Approval" && (_configDataWithGuids[i])[index][1] as string == data[0].ToString())
                {
                    _selectedValue = (_configDataWithGuids[i])[index][2] as string;
                    break;
                }
            }

            if(_selectedValue != null)
            {
                AppendToRuntimeData(new object[] { "Label", "Approval", "Property", "Approval", "Value", _selectedValue });
                //Comments, if any
                if (CanHaveComments())
                {
                    // Comments come from the second element of the email data, next to the link id
                    // in the first.
                    AppendToRuntimeData(new object[] { "Label", "Comments", "Property", "ApprovalComments", "Value", data[1] as string });
                }

                return ExportRuntimeData();
            }
        }
        catch (Exception e)
        {
            AppendToRuntimeData(new object[] { "Label", "Error Approving Via Email", "Property", "ErrorFromEmail", "Value", e.Message });
            return ExportRuntimeData();
        }

        // Reached when no row matched, so the task stays unanswered and only the error row is
        // saved.
        AppendToRuntimeData(new object[] { "Label", "Error Approving Via Email", "Property", "ErrorFromEmail", "Value", "No match found for selection choice: " + data[0].ToString() });
        return ExportRuntimeData();
    }

    public IEnumerable<object[]> GetApprovalsForSOAP()
    {
        var ary_lstReturnValues = new[] {
            new object[] { null, "ApprovalOption", "List", true, 0 //This means ApprovalOption and choices will be added in the key-label-boolean selected
                        , ApprovalOptions.Select(a => new object[] { a[0], a[0],
                                                                     false })
            },
        };
        return ary_lstReturnValues;
    }

    public IEnumerable<object[]> GetApprovalsForREST()
    {
        List<object[]> reData = new List<object[]>();
        reData.Add(new object[] { "Value", "CompletesTask" });
        // The rows follow the header order Value, CompletesTask, taking the label and the
        // "Yes"/"No" pair from ApprovalOptions.
        reData.AddRange(ApprovalOptions);

        return reData;
    }


    public IEnumerable<object[]> PostDataFromSOAP(IEnumerable<object[]> passedData)
    {
        if (passedData != null && passedData.Count() > 0)
        {
            //Get selected value
            var objValue = passedData.ElementAt(0)[2];
            if (objValue is XmlNode[])
                _selectedValue = ((XmlNode[])objValue)[0].Value;
            else
                _selectedValue = objValue.ToString();

            // The comments come in the row after the choice's, if any.
            var objComments = passedData.ElementAtOrDefault(1)?[2];
            return SaveData(new[] { new object[] { objComments is XmlNode[] ? ((XmlNode[])objComments)[0].Value : objComments?.ToString() } });

        }
        else
        {
            throw new Exception("No approval value passed from web service post");
        }
    }

    public IEnumerable<object[]> PostDataFromREST(IEnumerable<Dictionary<string, object>> passedData)
    {
        if (passedData != null && passedData.Count() > 0)
        {
            //Get selected value
            _selectedValue = passedData.ElementAt(0).Values.First().ToString();

            // The comments are the posted object's value after the choice, if any.
            return SaveData(new[] { new object[] { passedData.ElementAt(0).Values.ElementAtOrDefault(1)?.ToString() } });

        }
        else
        {
            throw new Exception("No milestone value passed from web service post");
        }
    }

    //If this task is an approval, what it returns from the status function will decide whether to cancel other work tasks or not
    public bool CancelOtherTasks()
    {
        if(_selectedValue != null)
        {
            // Labels are compared trimmed and case-insensitively. A value that matches no label
            // cancels nothing.
            var foundapprov = ApprovalOptions.Where(o => (o[0] as string).Trim().Equals(_selectedValue.Trim(), StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?[1].ToString();
            return foundapprov?.Equals("Yes", StringComparison.OrdinalIgnoreCase) == true;
        }
        return false;
        
    }

    public Object CompleteTask()
    {
        //Return if task is completed
        if (_selectedValue != null)
        {
            // Any recorded choice completes the task, whether or not that choice ends the
            // workflow. That second question is answered by CancelOtherTasks.
            return TaskState.Completed.ToString();
        }

        return TaskState.Started.ToString();
    }
}

enum TaskState { Started, Completed, Failed, Cancelled };
