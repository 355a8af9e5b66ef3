/*
 * Configures and launches a new request from a running task, then tracks it. Settings are stored
 * as config values through the base task and read back by the settings getters.
 * LaunchConfiguredRequest builds a key/value map from them. It fills placeholders in the request
 * name from form data stored earlier by GetFormDataToPass, calls the iapi.launchrequest service
 * action and keeps the returned instance SID. PassFormData and PassFormData2 turn stored task data
 * or prefill rows into runtime data rows for the receiving form. EvaluateInstance later reads the
 * launched request's state, sets this task's state for ReturnCompletedStatus and exports a status
 * row that ListRuleOptions offers to rules.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MelreTix.TaskPlugin;

/// <summary>
/// State flows through private fields: LoadClientGuid and LoadRequesterGuid fill the recipients and
/// GetFormDataToPass fills the form rows, so these must run before LaunchConfiguredRequest for
/// their values to take effect.
/// </summary>
public class LaunchRequest : Task_Base
{
    #region Public Properties

    public List<Question> NewQuestions { get; set; }
    /// <summary>
    /// Returns the base task's form questions, which use the namespace's Question type, not the
    /// nested LaunchRequest.Question used by NewQuestions.
    /// </summary>
    public List<MelreTix.TaskPlugin.Question> OldQuestions { get { return _formQuestions ; } }
    /// <summary>
    /// Set by LaunchConfiguredRequest from the service call's result; null until then.
    /// </summary>
    public string NewInstanceSID { get; set; }
    public string MappedFormTaskSID { get { return GetConfigVal("FormContainingData") as string; } }
    public string ProcessToLaunch { get { return GetConfigVal("ProcessSID") as string; } }

    /// <summary>
    /// Returns the LaunchClient setting only when it has at least five characters, so a short code
    /// such as the "1" offered by GetLauncherOptions gives null while a longer SID is returned as
    /// is.
    /// </summary>
    public string TaskSIDForClient()
    {
        string client = GetConfigVal("LaunchClient") as string;
        if (string.IsNullOrEmpty(client) || client.Length < 5)
        {
            return null;
        }
        return client;
    }

    /// <summary>
    /// Same length rule as TaskSIDForClient, applied to the LaunchRequester setting.
    /// </summary>
    public string TaskSIDForRequester()
    {
        string req = GetConfigVal("LaunchRequester") as string;
        if (String.IsNullOrEmpty(req) || req.Length < 5 )
        {
            return null;
        }
        return req;
    }

    /// <summary>
    /// Pairs the launched instance SID with the receiving form; called before
    /// LaunchConfiguredRequest, the first item is null.
    /// </summary>
    public object[] NewInstanceAndForm()
    {
        return new object[] { NewInstanceSID, GetConfigVal("FormReceivingData") };
    }

    /// <summary>
    /// Pairs the configured source form with the receiving form, both read from settings.
    /// </summary>
    public object[] SourceFormAndDestForm()
    {
        return new object[] { MappedFormTaskSID, GetConfigVal("FormReceivingData") };
    }

    #endregion Public Properties

    #region Public Methods

    /// <summary>
    /// The rows stored here are searched by GetGeneralSettings for a "Name" entry.
    /// </summary>
    public void LoadProcessInfo(IEnumerable<object[]> info)
    {
        _processInfo = info;
    }

    /// <summary>
    /// A non-null argument always wins. With null, the LaunchClient setting is stored only when it
    /// is non-empty and shorter than five characters, the mirror of TaskSIDForClient; a setting of
    /// "1" is stored, a full SID leaves the field unchanged.
    /// </summary>
    public void LoadClientGuid(string recipient_sid)
    {
        if (recipient_sid == null)
        {
            string sParent = GetConfigVal("LaunchClient") as string;
            if (!string.IsNullOrEmpty(sParent) && sParent.Length < 5)
            {
                _launchedclient = sParent;
            }
        }
        else
        {
            _launchedclient = recipient_sid;
        }
    }

    /// <summary>
    /// Works like LoadClientGuid, but fills the requester field from the LaunchRequester setting.
    /// </summary>
    public void LoadRequesterGuid(string recipient_sid)
    {
        if (recipient_sid == null)
        {
            string sSibling = GetConfigVal("LaunchRequester") as string;
            if (!string.IsNullOrEmpty(sSibling) && sSibling.Length < 5 )
            {
                _launchedrequester = sSibling;
            }
        }
        else
        {
            _launchedrequester = recipient_sid;
        }
    }

    public object[][] GetFormTaskList()
    {
        // Filters the task list by two fixed identifiers passed to the base class helper.
        return GetTasksForSelectList(new[] { "b5aa194f-6a24-4c3e-949b-327413961ae8", "f66d2c1f-21ee-49a8-a8ca-3aa870a3ab77" });
    }

    public object GetLaunchedFormTaskList(object[][] passedTaskData)
    {
        // Without a configured process there is nothing to list, so an empty array is returned and
        // the passed task data is not loaded.
        if (string.IsNullOrEmpty(GetConfigVal("ProcessSID") as string))
        {
            return new List<object[]>(0).ToArray();
        }
        LoadAllTasks(passedTaskData);
        // Only the first of the two identifiers used by GetFormTaskList applies here, and it runs
        // after the passed rows are loaded.
        return GetTasksForSelectList(new[] { "b5aa194f-6a24-4c3e-949b-327413961ae8" });
    }

    public object[][] GetLauncherOptions()
    {
        // Offers only process tasks whose execution mode is Interactive or SystemIfNoRecips, each
        // as SID, a "Completer of" label and task type.
        List<object[]> ret = (from t in _processTasks
                              where t.ExecutionMode.Equals("Interactive") ||
                                 t.ExecutionMode.Equals("SystemIfNoRecips")
                              select new Object[] { t.SID, "Completer of " + t.Name, t.TaskTypeSID })
                              .ToList();
        // Each Insert at position 0 pushes earlier entries down, so the final order is "2"
        // (requester), then "1" (client), then the task rows; these two entries carry two items,
        // the task rows three.
        ret.Insert(0, new Object[] { "1", "This request's client" });
        ret.Insert(0, new Object[] { "2", "This request's requester" });
        return ret.ToArray();
    }

    public void PostGeneralSettings(IEnumerable<object[]> keyVals)
    {
        // General and permission settings go through the same key/value update.
        UpdateConfigDataFromKeyValPairs(keyVals);
    }

    public IEnumerable<object[]> GetGeneralSettings()
    {
        Dictionary<string, object> retList = new Dictionary<string, object>();
        retList.Add("ProcessSID", GetConfigVal("ProcessSID"));
        // The process name appears only after LoadProcessInfo has run; First needs a row whose
        // first item is "Name" and throws if none exists.
        if (_processInfo != null)
        {
            retList.Add("Process", (from i in _processInfo
                                    where i[0].ToString() == "Name"
                                    select i[1]).First());
        }
        retList.Add("RequestName", GetConfigVal("RequestName"));
        retList.Add("FormContainingData", GetConfigVal("FormContainingData"));
        retList.Add("FormReceivingData", GetConfigVal("FormReceivingData"));
        retList.Add("LaunchClient", GetConfigVal("LaunchClient"));
        retList.Add("LaunchRequester", GetConfigVal("LaunchRequester"));

        // Each entry becomes a two-item array of key and value, in the order added above.
        return retList.Select(c => new[] { c.Key, c.Value }).ToArray();
    }

    public void PostPermissionSettings(IEnumerable<object[]> keyVals)
    {
        UpdateConfigDataFromKeyValPairs(keyVals);
    }

    public IEnumerable<object[]> GetPermissionSettings()
    {
        // Returns the four permission keys; LaunchConfiguredRequest reads the view and process
        // ones, while EvaluateInstance and CompleteTask read TaskCompletesWhen.
        return GetConfigKeyValuePairs(new[] { "ParentView", "SiblingView",
                                              "ProcessCompletesWhen", "TaskCompletesWhen"})
              .ToArray();
    }

    public void LaunchConfiguredRequest()
    {
        string name = GetConfigVal("RequestName") as string;
        // Placeholders are replaced only when form data has been stored and the name contains an
        // opening brace.
        if (_fdOldFormData != null && _fdOldFormData.Length > 0 && name != null && name.IndexOf("{") > -1)
        {
            foreach (object[] td in _fdOldFormData)
            {
                // Each row can fill a placeholder by its client ID or its data ID. For example,
                // name "Order {7}" with a row whose DataID is 7 and Value "A12" becomes "Order
                // A12". A Value that is not a string becomes null, and Replace then removes the
                // placeholder.
                name = name.Replace("{" + td[eTaskData.DataClientID]?.ToString() + "}", td[eTaskData.Value] as string);
                name = name.Replace("{" + td[eTaskData.DataID]?.ToString() + "}", td[eTaskData.Value] as string);
            }
        }

        Dictionary<string, object> launch = new Dictionary<string, object>();
        launch.Add("ProcessSID", GetConfigVal("ProcessSID"));
        launch.Add("RequestName", name);
        // A missing process completion setting is sent as "0".
        launch.Add("ProcessCompletesWhen", GetConfigVal("ProcessCompletesWhen") ?? "0");
        // Adding the two values combines the parent and sibling bits into one mask. For example,
        // "4" and "8" give "12". The sum matches a bitwise OR only while the two settings never
        // share a bit. A missing or empty setting counts as 0.
        int iViews = Int32.Parse(string.IsNullOrEmpty(GetConfigVal("ParentView") as string) ? "0" : GetConfigVal("ParentView") as string); // we already get this back as a bitmask so we dont even have to send siblings or parents separately
        // Int32.Parse throws on a non-numeric setting, which stops the launch before the service
        // call.
        iViews += Int32.Parse(string.IsNullOrEmpty(GetConfigVal("SiblingView") as string) ? "0" : GetConfigVal("SiblingView") as string);
        launch.Add("ViewPermissions", iViews.ToString());
        // Without a loaded client or requester, the codes "1" and "2" are sent, the same codes
        // GetLauncherOptions lists for this request's client and requester.
        launch.Add("ClientGuid", _launchedclient ?? "1");
        launch.Add("RequesterGuid", _launchedrequester ?? "2");
        object ret = CallServiceAction("iapi.launchrequest", launch);
        // The returned object's text becomes the instance SID that NewInstanceAndForm hands on.
        NewInstanceSID = ret.ToString();
    }

    private string GetContactGuid(string sPreference)
    {
        return null;
    }

    public object[][] PassFormData2(object[][] prefillData)
    {
        string destFormSID = GetConfigVal("FormReceivingData") as string;
        // Returns null when there is no prefill data or no receiving form is configured.
        if (prefillData == null || string.IsNullOrEmpty(destFormSID)) { return null; }
        // Declares the column order that the name/value pairs appended below fill.
        SetRuntimeDataAttributes(new[] { 
            eDataSID, 
            eDataClientID, 
            eProperty, 
            eLabel, 
            eValue, 
            eMetaValue1, 
            eMetaValue2,
            eDataType,
            eQuestionType,
            eOrdinal});
        for (int i = 0; i < prefillData.Length; i++)
        {
            // Rows with a null Value are skipped, but the ordinal still follows the input
            // position, so three rows with a null middle value give ordinals 1 and 3.
            if (prefillData[i][(int)ePrefillData.Value] != null)
            {
                // Property repeats the client ID; a null data type falls back to "String", any
                // other is mapped by QuestionToDataType.
                AppendToRuntimeData(i, new[] { 
                    eDataSID, prefillData[i][(int)ePrefillData.InstanceDataSID],
                    eDataClientID, prefillData[i][(int)ePrefillData.ClientID],
                    eProperty, prefillData[i][(int)ePrefillData.ClientID],
                    eLabel, prefillData[i][(int)ePrefillData.Description],
                    eValue, prefillData[i][(int)ePrefillData.Value],
                    eMetaValue1, prefillData[i][(int)ePrefillData.Meta1],
                    eMetaValue2, prefillData[i][(int)ePrefillData.Meta2],
                    eDataType, prefillData[i][(int)ePrefillData.DataType] != null ? QuestionToDataType(prefillData[i][(int)ePrefillData.DataType].ToString()) : "String",
                    eQuestionType, prefillData[i][(int)ePrefillData.QuestionType],
                    eOrdinal, i+1 });
            }
        }
        return (_runtimeDataToExport as List<object[]>).ToArray();
    }

    public object[][] PassFormData(object[][] questions)
    {
        string destFormSID = GetConfigVal("FormReceivingData") as string;
        // Depends on GetFormDataToPass having stored rows; without them, or without a receiving
        // form, null is returned.
        if (_fdOldFormData == null || string.IsNullOrEmpty(destFormSID)) { return null; }
        SetRuntimeDataAttributes(new[] { 
            eDataSID,
            eDataClientID,
            eDataID,
            eProperty,
            eLabel,
            eValue,
            eMetaValue1,
            eMetaValue2,
            eHideView,
            eRoleSID,
            eDataType,
            eOrdinal,
            "SID" });
        // Unlike PassFormData2, every stored row is copied, with HideView false, no role, and
        // ordinal equal to position plus one.
        for (int i = 0; i < _fdOldFormData.Length; i++)
        {
            AppendToRuntimeData(i, new[] { 
                eDataSID, (_fdOldFormData[i][eTaskData.DataSID]),
                eDataClientID, (_fdOldFormData[i][eTaskData.DataClientID]),
                eDataID, (_fdOldFormData[i][eTaskData.DataID]),
                eProperty, (_fdOldFormData[i][eTaskData.Property]),
                eLabel, (_fdOldFormData[i][eTaskData.Label]),
                eValue, (_fdOldFormData[i][eTaskData.Value]),
                eMetaValue1, (_fdOldFormData[i][eTaskData.Meta1]),
                eMetaValue2, (_fdOldFormData[i][eTaskData.Meta2]),
                eHideView, false,
                eRoleSID, null ,
                eDataType, _fdOldFormData[i][eTaskData.DataType] != null ? QuestionToDataType(_fdOldFormData[i][eTaskData.DataType].ToString()) : "String", 
                eOrdinal, i+1 });
        }
        return ExportRuntimeData().ToArray();
    }

    private void AddToRuntimeData(Question q, object[] answer, int iCount, string sDestForm)
    {
        string dataType = QuestionToDataType(q.QuestionType);
        AppendToRuntimeData(iCount++, new object[] {
            "DataSID", q.SID,
            "DataClientID", q.ClientID,
            "DataID", q.ID,
            "Label", q.Label,
            "ObjectType", "Form",
            "Property", "Form Data",
            "Value", answer[eTaskData.Value],
            "MetaValue1", answer[eTaskData.Meta1],
            "MetaValue2", answer[eTaskData.Meta2],
            "HideView", false,
            "RoleSID", null,
            "ObjectSID", sDestForm,
            "DataType", dataType,
            "Ordinal", iCount + 1 });
    }

    public void GetFormDataToPass(object[][] taskData)
    {
        // Only stores the rows; LaunchConfiguredRequest and PassFormData read them later.
        _fdOldFormData = taskData; ;
    }

    public IEnumerable<object[]> EvaluateInstance(object sEvaluated)
    {
        string reqState = sEvaluated as string;
        string instState = reqState;
        // A value like "Running;Completed" splits into request state "Running" and instance state
        // "Completed". Without a semicolon, or with one at position 0, both states are the whole
        // string.
        if (reqState.IndexOf(";") > 0)
        {
            string[] vals = reqState.Split(';');
            reqState = vals[0];
            instState = vals[1];
        }
        // With TaskCompletesWhen set to "1", this task stays incomplete until the launched
        // instance reports Completed. Any other setting completes it at once.
        if ( instState != TaskState.Completed.ToString() && "1" == GetConfigVal("TaskCompletesWhen") as string)
        {
            _taskState = TaskState.Started;
        }
        else
        {
            _taskState = TaskState.Completed ;
        }
        // Clears earlier runtime rows so each evaluation exports a single status row.
        _runtimeDataToExport = null;
        SetRuntimeDataAttributes(new[] {
            "Label",
            "Property",
            "Value" });
        // The LaunchedRequestStatus property matches the field listed by ListRuleOptions, so rules
        // can test the request state.
        AppendToRuntimeData(new[] {
            "Label", "Launched Request Status",
            "Property", "LaunchedRequestStatus",
            "Value", reqState });
        return (List<object[]>)ExportRuntimeData();
    }

    private List<Question> LoadQuestions(object[][] questions)
    {
        _yesnoChoices = new List<QuestionChoice>();
        var qI = new {SID=0, ID=1, Label=2, QuestionType=3, ClientID=4, MaxLength=5, Required=6, Choices=7,ValidatorRegEx=8,ValidatorMsg=9,Help=10 };
        _yesnoChoices.Add(new QuestionChoice() { Label = "Yes", Value = "Yes", Ordinal = 0 });
        _yesnoChoices.Add(new QuestionChoice() { Label = "No", Value = "No", Ordinal = 1 });
        return questions.Select(q => new Question()
        {
            SID = q[qI.SID] as string,
            ID = (int)q[qI.ID],
            Label = q[qI.Label] as string,
            QuestionType = q[qI.QuestionType] as string,
            ClientID = q[qI.ClientID] as string,
            MaxLength = q[qI.MaxLength] as string,
            Required = q[qI.Required].ToString(),
            Choices = q[qI.Choices] != null 
                    ? (q[qI.Choices] as object[][]).Select(c => new QuestionChoice() { 
                        Label = c[0] as string, 
                        Value = c[1] as string,
                        Ordinal = (int)c[2],
                        Selected = c[3].Equals("Yes")?"true":"false" }).ToList()
                    : q[qI.QuestionType].Equals("YesNo")
                      ? _yesnoChoices
                      : null,
            ValidatorRegEx = q[qI.ValidatorRegEx] as string,
            ValidatorMsg = q[qI.ValidatorMsg] as string,
            Help = q[qI.Help] as string
        }).ToList();
    }

    /// <summary>
    /// Plain data holder for a question; NewQuestions holds this nested type, with QuestionChoice
    /// below for its choices.
    /// </summary>
    public class Question
    {
        public string SID { get; set; }
        public int ID { get; set; }
        public string Label { get; set; }
        public string ClientID { get; set; }
        public string Help { get; set; }
        public string Required { get; set; }
        public string MaxLength { get; set; }
        public string QuestionType { get; set; }
        public string DefaultValue { get; set; }
        public string DefaultValue2 { get; set; }
        public string Value { get; set; }
        public string Value2 { get; set; }
        public string Meta2 { get; set; }
        public bool Hide { get; set; }
        public List<QuestionChoice> Choices { get; set; }
        public string ValidatorRegEx { get; set; }
        public string ValidatorMsg { get; set; }
        internal string Access { get; set; }
    }
    public class QuestionChoice
    {
        public string Label { get; set; }
        public string Value { get; set; }
        public int Ordinal { get; set; }
        public string Selected { get; set; }
    }

    #endregion Public Method

    #region Private Data

    /// <summary>
    /// Task data rows read by eTaskData positions; null until GetFormDataToPass runs.
    /// </summary>
    private object[][] _fdOldFormData;
    private List<QuestionChoice> _yesnoChoices;
    /// <summary>
    /// Filled by LoadRequesterGuid and LoadClientGuid; while null, the launch sends the default
    /// codes.
    /// </summary>
    private string _launchedrequester;
    private string _launchedclient;
    /// <summary>
    /// Set by EvaluateInstance and returned by ReturnCompletedStatus.
    /// </summary>
    private TaskState _taskState;
    private IEnumerable<object[]> _processInfo;

    // Runtime data column names, as the task engine reads them.
    private const string eDataSID = "DataSID";
    private const string eDataClientID = "DataClientID";
    private const string eDataID = "DataID";
    private const string eProperty = "Property";
    private const string eLabel = "Label";
    private const string eValue = "Value";
    private const string eMetaValue1 = "MetaValue1";
    private const string eMetaValue2 = "MetaValue2";
    private const string eHideView = "HideView";
    private const string eRoleSID = "RoleSID";
    private const string eDataType = "DataType";
    private const string eQuestionType = "QuestionType";
    private const string eOrdinal = "Ordinal";

    #endregion Private Data

    /// <summary>
    /// Column positions within a task data row; length is the column count, 18.
    /// </summary>
    internal static class eTaskData
    {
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
        public const int DataType = 16;
        public const int Label = 17;
        public const int length = 18;
    }

    /// <summary>
    /// Column positions within a prefill row as read by PassFormData2; length gives the count, 14.
    /// </summary>
    internal static class ePrefillData
    {
        public const int ClientID = 0;
        public const int DataType = 1;
        public const int Description = 2;
        public const int InstanceDataSID = 3;
        public const int Meta1 = 4;
        public const int Meta2 = 5;
        public const int Ordinal = 6;
        public const int ParameterName = 7;
        public const int PrefillField = 8;
        public const int PrefillType = 9;
        public const int SubType = 10;
        public const int TaskSID = 11;
        public const int Value = 12;
        public const int QuestionType = 13;
        public const int length = 14;
    }

    public object CompleteTask(int iCallerCode)
    {
        // Only caller code 0 with TaskCompletesWhen "1" keeps the task started; any other code
        // completes it, whatever the launched instance state that EvaluateInstance checks.
        if ( iCallerCode == 0 && "1" == GetConfigVal("TaskCompletesWhen") as string)
        {
            return TaskState.Started;
        }
        return TaskState.Completed;
    }

    public object ReturnCompletedStatus()
    {
        return _taskState;
    }

    public object[][] ListRuleOptions()
    {
        // Offers one rule field, the status row written by EvaluateInstance, typed as string.
        return new[]{ new object[] { "LaunchedRequestStatus", "Launched Request Status", "string" } };
    }
}
