/*
 * Plugin task that takes the file uploaded to one chosen form question and PUTs it into a
 * configured SharePoint folder. Settings are stored as config key/value pairs and read back with
 * GetConfigVal. UploadFileToSharePoint looks up the attachment through a service action, reads the
 * file from disk and hands it to QuickUpload. It turns each outcome into a one-row runtime-data
 * result through MakeRuntimeData, which also sets the state that CompleteTask returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using MelreTix.TaskPlugin;

public class UploadToSharePoint : Task_Base
{
    /// <summary>
    /// Stays Started until MakeRuntimeData is called with success, and CompleteTask reports this
    /// value.
    /// </summary>
    TaskState _currentTaskState = TaskState.Started;
        
    public void PostGeneralSettings(IEnumerable<object[]> keyVals)
    {
        UpdateConfigDataFromKeyValPairs(keyVals);
    }
    public IEnumerable<object[]> GetGeneralSettings()
    {
        // Only these six keys are exposed as general settings, and they are the ones
        // UploadFileToSharePoint reads.
        return GetConfigKeyValuePairs("FormTaskSID", "FolderURL", "AttachmentQuestion", "SharePointUserName", "SharePointPassword", "SharePointDomain").ToArray();
    }
    
    #region Events
    public object[][] GetFormTaskList()
    {
        //get the SIDs because the DB alias could change
        return GetTasksForSelectList("B5AA194F-6A24-4C3E-949B-327413961AE8");
    }
    public string GetFormTaskSID()
    {
        return GetConfigVal("FormTaskSID") as string;
    }
    public object[][] GetFormTaskQuestionList()
    {
        // A null or empty question list yields null, not an empty array.
        if (_formQuestions == null || _formQuestions.Count < 1) return null;
        
        // Each row is [SID, Label], ready for a select list.
        return _formQuestions.Select(t => new object[] { t.SID, t.Label }).ToArray();
    }
    
    public object[][] UploadFileToSharePoint(object[][] taskData)
    {
        string sUploadURL = GetConfigVal("FolderURL") as string;
        string sFormTaskSID = GetConfigVal("FormTaskSID") as string;
        string sQuestionID = GetConfigVal("AttachmentQuestion") as string;
        
        // All three settings are required. If any is missing, the task fails before taskData is
        // searched.
        if (string.IsNullOrEmpty(sUploadURL) || string.IsNullOrEmpty(sFormTaskSID) || string.IsNullOrEmpty(sQuestionID))
            return MakeRuntimeData("Task not configured.", false);

        //Find the value for the form task
        object[] formTaskData = taskData.Where(ta => ta[2] != null && ta[2].ToString().Equals(sQuestionID, StringComparison.OrdinalIgnoreCase))
                                        .FirstOrDefault();
        //Value is column 13
        string sValue = formTaskData != null ? formTaskData[13] as string : null;
        // The lookup above matches index 2 against the question SID, ignoring case, and takes the
        // first match. Its index 13 holds the reference passed to the attachment-info service.
        if (string.IsNullOrEmpty(sValue)) return MakeRuntimeData("No uploaded file found in form question", false);

        object[][] oAttachmentInfo = CallServiceAction("iapi.instanceattachmentinfo", sValue) as object[][];
        if (oAttachmentInfo == null) return MakeRuntimeData("Unable to find attachment to upload", false);

        // The service returns [key, value] rows. A duplicate key throws here, and the "filename",
        // "physical_path" and "length" keys read below must be present. These lines sit outside
        // the try, so such exceptions leave the method.
        Dictionary<string, string> dAttachmentInfo = oAttachmentInfo.ToDictionary(fi => fi[0] as string, fi => fi[1] as string);

        string sFileName = Path.GetFileName(dAttachmentInfo["filename"]);
        // Joins with exactly one slash: "folder" and "folder/" both give "folder/a.pdf" for
        // "a.pdf".
        string sFullUploadPath = (sUploadURL.EndsWith("/")) ? (sUploadURL + sFileName) : (sUploadURL + @"/" + sFileName);

        Dictionary<string, object> dData = new Dictionary<string, object>();
        dData.Add("Title", sFileName);

        string sResult = "";
        try
        {
            using (FileStream oStream = new FileStream(dAttachmentInfo["physical_path"], FileMode.Open))
            {
                // The buffer size comes from the attachment info's "length" value, not from the
                // file itself. A non-numeric value throws FormatException, which the catch below
                // reports.
                int nLength = int.Parse(dAttachmentInfo["length"]); 
                byte[] bytes = new byte[nLength];
                oStream.Read(bytes, 0, nLength);

                QuickUpload oQUSP = new QuickUpload();
                //if domain is entered, use it
                string sUserName = GetConfigVal("SharePointUserName") as string;
                string sPassword = GetConfigVal("SharePointPassword") as string;
                string sDomain = GetConfigVal("SharePointDomain") as string;
                
                oQUSP.SetVariables(sUserName, sPassword, sDomain);
                // Upload catches its own errors, so a failed PUT arrives as a non-null message in
                // sResult rather than as an exception.
                sResult = oQUSP.Upload(sFullUploadPath, bytes);
            }
        }
        catch (Exception oEx)
        {
            return MakeRuntimeData("Error while uploading file to SharePoint: " + oEx.Message, false);
        }
        
        // A null or empty result means the PUT succeeded.
        if (!string.IsNullOrEmpty(sResult))
            return MakeRuntimeData("Error uploading file to SharePoint: " + sResult, false);
        
        return MakeRuntimeData("File Uploaded to " + sUploadURL.Replace("http://", "").Replace("https://", ""), true);
    }

    private object[][] MakeRuntimeData(string sMessage, bool bSuccess)
    {
        // Only success changes the state, and a later failure never sets it back to Started.
        if (bSuccess) _currentTaskState = TaskState.Completed;

        // Each call declares the columns and appends one row holding the message, so every result
        // has exactly one "Upload Status" row.
        SetRuntimeDataAttributes("Property", "Label", "Value", "Ordinal");
        AppendToRuntimeData("Property", "Upload Status", "Label", "Detail", "Value", sMessage, "Ordinal", 0);

        return (ExportRuntimeData() as List<object[]>).ToArray();
    }
    #endregion

    public object CompleteTask()
    {
        return _currentTaskState;
    }

    /// <summary>
    /// Named indexes into a taskData row. DataSID (2) is the slot matched against the question SID,
    /// and Meta2 (13) is the slot read for the attachment reference.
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
        public const int length = 14;
    }
}
