/*
 * A workflow task plugin that uploads one or more files to an FTP server and builds the option
 * lists its settings screen uses. Site, credentials, PickDirectory and FileToFTP come from the
 * base task's config. LoadMultiAttachmentInfo fills the per-file dictionaries and
 * SaveDestinationFolder sets an optional remote subfolder. UploadFile then streams each file
 * through a request built by FTPConnect and adds a status row, or an error row, to the runtime
 * data. CompleteTask reports the state UploadFile left behind. GetFileOptionsList, GetFTPFileIDs
 * and ListFTPDirectories serve configuration: they list possible file sources, resolve the chosen
 * source into file IDs, and list remote folders.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using MelreTix.TaskPlugin;

/// <summary>
/// FTPPush.cs
/// Push files via FTP from a workflow process either to file (both for outgoing file processing and bulk dispatch).
/// </summary>
public class FTPPush : Task_Base
{
    /// <summary>
    /// One dictionary per submitted file, read through the keys "formatted_filename", "length" and
    /// "physical_path"; an entry is null where the matching input entry was null, and the array
    /// stays null until LoadMultiAttachmentInfo gets non-null input.
    /// </summary>
    Dictionary<string, string>[] _arFileInfos;
    /// <summary>
    /// Set only by UploadFile; until it runs, CompleteTask returns the field's default value.
    /// </summary>
    TaskState _tsTaskStatus;
    /// <summary>
    /// Empty means the upload goes to the site root; FTPConnect puts a non-empty value into the URL
    /// and UploadFile adds it to the status text.
    /// </summary>
    string _sDestinationFolder = "";

    public IEnumerable<object[]> GetFileSettings()
    {
        // Reads the five settings keys as key/value pairs; ToArray builds the sequence once so the
        // caller gets a fixed snapshot.
        return this.GetConfigKeyValuePairs("PickDirectory", "FileToFTP", "FTPPassword", "FTPSite", "FTPUsername").ToArray();
    }

    public void PostFileSettings(IEnumerable<object[]> keyVals)
    {
        this.UpdateConfigDataFromKeyValPairs(keyVals, null);
    }

    public IEnumerable<object[]> GetRuntimeSettings()
    {
        // Keys go in the order PickDirectory, then FileToFTP or FTP_ERROR, then FTPSite; each is
        // added once per path, so Dictionary.Add never sees a duplicate key.
        Dictionary<string, object> dRT = new Dictionary<string, object>();
        dRT.Add("PickDirectory", GetConfigVal("PickDirectory") as string);
        if (_arFileInfos == null || _arFileInfos.Length < 1)
        {
            dRT.Add("FTP_ERROR", "No file was submitted for upload."); // required parameter so we add this in so the task doesn't bomb.
        }
        else if (_arFileInfos.Length == 1)
        {
            // A dictionary without a "formatted_filename" key makes the indexer throw
            // KeyNotFoundException, so each loaded entry must carry that key.
            if(_arFileInfos[0] == null || string.IsNullOrEmpty(_arFileInfos[0]["formatted_filename"]))
            {
                dRT.Add("FTP_ERROR", "No file was submitted for upload."); // required parameter so we add this in so the task doesn't bomb.
            }
            else
            {
                dRT.Add("FileToFTP", _arFileInfos[0]["formatted_filename"]);
            }
        }
        else
        {
            // With two or more files, no single name is shown; the literal "multiple files" stands
            // in its place.
            dRT.Add("FileToFTP", "multiple files");
        }
        dRT.Add("FTPSite", GetConfigVal("FTPSite") as string);
        // Each entry becomes a two-element [key, value] row, the same shape GetFileSettings
        // returns.
        return dRT.Select(c => new object[] { c.Key, c.Value }).ToArray();
    }

    public void LoadMultiAttachmentInfo(object[][][] multiFileInfo)
    {
        // A null argument leaves any earlier _arFileInfos in place.
        if (multiFileInfo != null)
        {
            // The array is as long as the input, and null entries are kept, so the indices
            // UploadFile reports in its error messages match the caller's order.
            _arFileInfos = new Dictionary<string, string>[multiFileInfo.Length];
            for (int i = 0; i < multiFileInfo.Length; i++)
            {
                if (multiFileInfo[i] != null)
                {
                    // Each inner row is [key, value]; values that are not strings become null
                    // through "as", and a repeated or null key makes ToDictionary throw.
                    _arFileInfos[i] = multiFileInfo[i].ToDictionary(fi => (fi[0] as string), fi => (fi[1] as string));
                }
                else
                {
                    _arFileInfos[i] = null;
                }
            }
        }
    }

    public void SaveDestinationFolder(object[][] folder)
    {
        // Only the first cell of the first row is used, so the argument needs at least one row
        // with at least one cell.
        _sDestinationFolder = folder[0][0] as string;
    }

    public object[][] UploadFile()
    {
        // Registers the six attribute names that the FTPStatus and Error rows below supply as
        // name/value pairs.
        SetRuntimeAttributes();
        if (_arFileInfos == null || _arFileInfos.Length < 1)
        {
            _tsTaskStatus = TaskState.Failed;
            return MakeError("No file was submitted for upload.");
        }
        // Files are sent in order, and the first failure returns at once. Files already sent stay
        // on the server, and their status rows stay in the runtime data that MakeError exports.
        for(int i = 0; i < _arFileInfos.Length; i++)
        {
            try
            {
                if (_arFileInfos[i] == null)
                {
                    _tsTaskStatus = TaskState.Failed;
                    // The index is zero-based: a null third entry gives "File 2 to upload not
                    // found."
                    if (i == 0)
                    {
                        return MakeError("No file was submitted for upload.");
                    }
                    else
                    {
                        return MakeError("File " + i.ToString() + " to upload not found.");
                    }
                }
                // this section is the prepration for the upload
                FtpWebRequest ftpReq = FTPConnect(_arFileInfos[i]["formatted_filename"]);
                ftpReq.KeepAlive = false;
                ftpReq.UseBinary = true;
                ftpReq.Method = "STOR";
                // "length" is parsed as Int32, so a non-numeric value or one above Int32.MaxValue
                // throws; the catch below turns that into an error row.
                ftpReq.ContentLength = Int32.Parse(_arFileInfos[i]["length"]);
                int iBufferLength = 2048;
                // The file is copied in 2048-byte chunks; Read returns 0 only at end of file,
                // which ends the loop.
                byte[] btBuffer = new byte[2048];
                int iBytesRead = 0;
                FileStream fsSource = new FileStream(_arFileInfos[i]["physical_path"], FileMode.Open);
                Stream strmRequestStream = ftpReq.GetRequestStream();
                
                //this section is the actual upload
                iBytesRead = fsSource.Read(btBuffer, 0, iBufferLength);
                while (iBytesRead != 0)
                {
                    strmRequestStream.Write(btBuffer, 0, iBytesRead);
                    iBytesRead = fsSource.Read(btBuffer, 0, iBufferLength);
                }
                // Closing the request stream finishes the STOR transfer; no response is read
                // afterwards.
                strmRequestStream.Close();
                fsSource.Close();

                //this returns the status to the activity
                string sFTPStatus = _arFileInfos[i]["formatted_filename"] + " successfully uploaded to " + GetConfigVal("FTPSite")?.ToString();
                if (!string.IsNullOrEmpty(_sDestinationFolder))
                {
                    sFTPStatus += "/" + _sDestinationFolder;
                }
                // One FTPStatus row is added per uploaded file, all with Ordinal 0.
                AppendToRuntimeData(new object[] { "Property", "FTPStatus",
                                                "ObjectType", "FTPStatus",
                                                "Label", "FTP Status",
                                                "Value", sFTPStatus,
                                                "DataType", "String",
                                                "Ordinal", 0
                                            });
            }
            catch (Exception ex)
            {
                // Transfer failures are marked Failed, as missing input is
                // above; CompleteTask returns whichever state was set last.
                _tsTaskStatus = TaskState.Failed;
                return MakeError(ex.Message);
            }
        }
        // Completed is set only after every entry has uploaded; the exported data holds one status
        // row per file.
        _tsTaskStatus = TaskState.Completed;
        return ExportRuntimeData().ToArray();
    }

    void SetRuntimeAttributes()
    {
        SetRuntimeDataAttributes("Property", "ObjectType", "Label", "Value", "DataType", "Ordinal");
    }

    FtpWebRequest FTPConnect()
    {
        // With no file name, the URL points at the site or the destination folder, which the
        // directory listings need.
        return FTPConnect(null);
    }

    FtpWebRequest FTPConnect(string sFileName)
    {
        // FTPSite must be set, because StartsWith is called on it directly.
        string sFTPSite = GetConfigVal("FTPSite") as string;

        if (!sFTPSite.StartsWith("ftp://"))
        {
            sFTPSite = "ftp://" + sFTPSite;
        }

        // The folder gets no trailing slash here, so the file-name step below adds the separator
        // when needed.
        if (!string.IsNullOrEmpty(_sDestinationFolder))
        {
            if (!sFTPSite.EndsWith("/"))
            {
                sFTPSite = sFTPSite + "/" + _sDestinationFolder;
            }
            else
            {
                sFTPSite += _sDestinationFolder;
            }
        }

        if (!string.IsNullOrEmpty(sFileName))
        {
            if(!sFTPSite.EndsWith("/"))
            {
                sFTPSite = sFTPSite + "/" + sFileName;
            }
            else
            {
                sFTPSite += sFileName;
            }
        }
        FtpWebRequest ftpReq = (FtpWebRequest)FtpWebRequest.Create(sFTPSite);
        // Credentials are attached only when a username is configured; otherwise the request uses
        // FtpWebRequest's default login.
        if (!string.IsNullOrEmpty(GetConfigVal("FTPUsername") as string))
        {
            ftpReq.Credentials = new NetworkCredential(GetConfigVal("FTPUsername") as string, GetConfigVal("FTPPassword") as string);
        }
        // With keep-alive off, the control connection closes after each request, so every upload
        // or listing opens a new one.
        ftpReq.KeepAlive = false;
        return ftpReq;
    }

    public object[][] ListFTPDirectories()
    {
        List<string> listOfDirectories = new List<string>();
        // Only the exact, case-sensitive value "Yes" turns on listing; any other value returns an
        // empty array.
        if (GetConfigVal("PickDirectory") as string == "Yes")
        { 
            try
            {
                // Two listings are made: a plain name list, and a detailed list whose Unix-style
                // lines start with "d" for directories. Names from the first are matched against
                // the ends of lines in the second.
                FtpWebRequest ftpRequestFiles = FTPConnect();
                ftpRequestFiles.Method = WebRequestMethods.Ftp.ListDirectory;
                WebResponse responseFiles = ftpRequestFiles.GetResponse();
                StreamReader srFiles = new StreamReader(responseFiles.GetResponseStream());
                string fileString = srFiles.ReadLine();
                List<string> allFiles = new List<string>();
                while (fileString != null)
                {
                    allFiles.Add(fileString);
                    fileString = srFiles.ReadLine();
                }
                srFiles.Close();
                responseFiles.Close();

                FtpWebRequest ftpRequest = FTPConnect();
                ftpRequest.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
                FtpWebResponse response = (FtpWebResponse)ftpRequest.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream());
                string data = sr.ReadLine();
                while (data != null)
                {
                    // Lines ending in "." are skipped, which drops the "." and ".." entries.
                    if (data.StartsWith("d") && !data.EndsWith("."))
                    {
                        foreach (string sc in allFiles)
                        {
                            string sCheck = sc;
                            // Names are cut to their last path segment; IndexOf > 0 means a name
                            // whose only slash is at position 0 is left as is.
                            if (sCheck.IndexOf("/") > 0)
                            {
                                int idx = sCheck.LastIndexOf("/");
                                sCheck = sCheck.Substring(idx+1);
                            }
                            // A name is added once for each directory line it ends, so a detail
                            // line ending " out" and a listed name "out" add "out".
                            if (data.EndsWith(" " + sCheck))
                            {
                                listOfDirectories.Add(sCheck);
                            }
                        }
                    }
                    data = sr.ReadLine();
                }
                sr.Close();
                response.Close();
            }
            catch (Exception ex)
            {
                // The error text is returned as if it were a directory option, so the caller sees
                // it in the list.
                string errorMessage = ex.Message;
                listOfDirectories.Add(errorMessage);
            }
        }
        // Each entry becomes [value, text] with both set to the same string.
        return listOfDirectories.Select(f => new object[] { f, f }).ToArray();
    }

    void SetDirectory()
    {
    }

    public object[] GetFTPFileIDs()
    {
        List<string> settingsString = new List<string>();
        string sTaskSID = GetConfigVal("FileToFTP") as string;

        //FileToFTP stores either a task output or PDF Task SID, or in the case of a form task it stores the SID of the form
        //and the SID of the question separated by ';'.  In the case of the form we need to get the completed form, find the 
        //question, and that will contain our fileid/sids.

        if(!string.IsNullOrEmpty(sTaskSID))
        {
            // IndexOf > 0 means a semicolon at position 0 sends the value to the non-form branch.
            if (sTaskSID.IndexOf(";") > 0)
            {
                //here we have a form setting
                string[] arTaskSIDs = sTaskSID.Split(';');
                string sTaskSIDValue = arTaskSIDs[0];
                // The matched row is the first whose column 2 equals the question SID, ignoring
                // case; its column 13 is split on commas. For example "a,b" gives two IDs, and no
                // match or a null column gives none.
                string sQuestionSID = arTaskSIDs[1];

                //we get the last instance of the task
                string[] arFileIDs = ((((Object[][])CallServiceAction("iapi.completedlatesttaskdata", sTaskSIDValue))
                    .Where(ta => ta[2] != null && ta[2].ToString().Equals(sQuestionSID, StringComparison.OrdinalIgnoreCase))).FirstOrDefault()?[13] as string)
                    ?.Split(',') ?? new string[0];
                for(int i = 0; i < arFileIDs.Length; i++)
                {
                    settingsString.Add(arFileIDs[i]);
                }
            }
            else
            {
                //here we get a regular task output from a regular task or a pdf task
                //pdf tasks store the file by a generated SID, so we grab the latest SID for that instance
                Dictionary<string, object> conn = AllInstanceData.Where(id => ((id["TaskSID"] as string) == sTaskSID) && (id["Property"] as string == "GeneratedPDF"))
                    .OrderByDescending(v => ((DateTime)v["CreatedDate"])).FirstOrDefault();
                // The newest GeneratedPDF row for the task is taken by CreatedDate, which must be
                // a DateTime or the cast throws; with no match, nothing is added.
                if (conn != null)
                    settingsString.Add(conn["SID"] as string);
            }
        }
        // The result may be empty when FileToFTP is unset or nothing resolves.
        Object[] settings = settingsString.ToArray();
        return settings;
    }

    //this part sets up the select control, we assume that the _processTasks will contain all the tasks in the process
    //so from the process we find the task types and from there we find out what fields it can have.
    //pdf tasks are taken whole, forms bring their file questions, and all other tasks bring their file attachment mappings.
    public object[][] GetFileOptionsList()
    {
        List<MelreTix.TaskPlugin.Task> resultTasks = new List<MelreTix.TaskPlugin.Task>();

        for (int i = 0; i < _processTasks.Count; i++)
        {
            // Two type SIDs are treated as PDF tasks and one as a form; every other type is read
            // through its mappings.
            if (_processTasks[i].TaskTypeSID.Equals("33b1c35d-2cf3-4e5c-916c-260c421734ca", StringComparison.InvariantCultureIgnoreCase) 
                || _processTasks[i].TaskTypeSID.Equals("4f9b0e05-3b26-440b-b694-226dcfee3fda", StringComparison.InvariantCultureIgnoreCase))
            {
                //here we are dealing with a PDF Task
                _processTasks[i].Name = _processTasks[i].Name + " (PDF Task)";
                resultTasks.Add(_processTasks[i]);
            }
            else if (_processTasks[i].TaskTypeSID.Equals("b5aa194f-6a24-4c3e-949b-327413961ae8", StringComparison.InvariantCultureIgnoreCase))
            {
                //here we are dealing with a Form, we need to get the Questions and get the file attachments
                object[][] arFormQuestions = (object[][])CallServiceAction("iapi.formtaskquestions_simple", _processTasks[i].SID);
                var fileQuestions = (LoadAndReturnQuestions(arFormQuestions)
                            .Where(q => q.QuestionType == "FileAttachment" || q.QuestionType == "MultiFileAttachment")).ToList();
                for (int z = 0; z < fileQuestions.Count; z++)
                {
                    MelreTix.TaskPlugin.Task fileTask = new MelreTix.TaskPlugin.Task();
                    fileTask.Name = _processTasks[i].Name + " : " + fileQuestions[z].Label + " (Form Question)";
                    // The "taskSID;questionSID" form is what GetFTPFileIDs splits on ';' when this
                    // option is saved as FileToFTP.
                    fileTask.SID = _processTasks[i].SID + ";" + fileQuestions[z].SID;
                    fileTask.TaskTypeSID = "b5aa194f-6a24-4c3e-949b-327413961ae8";
                    resultTasks.Add(fileTask);
                }
            }
            else
            {
                //here we are dealing with an outgoing legacy task or a database task
                object[][] arMappingList = (object[][])CallServiceAction("iapi.taskmappings_simple", _processTasks[i].SID);
                var fileMaps = (LoadAndReturnMappings(arMappingList).Where(q => q.DataType == "fileattachment")).ToList();
                for (int z = 0; z < fileMaps.Count; z++)
                {
                    MelreTix.TaskPlugin.Task fileTask = new MelreTix.TaskPlugin.Task();
                    fileTask.Name = _processTasks[i].Name + " : " + fileMaps[z].Text + " (Task Output)";
                    // These options use the same "taskSID;mappingSID" form, so GetFTPFileIDs
                    // splits them the same way as a form selection; the source task's type SID is
                    // kept.
                    fileTask.SID = _processTasks[i].SID + ";" + fileMaps[z].SID;
                    fileTask.TaskTypeSID = _processTasks[i].TaskTypeSID;
                    resultTasks.Add(fileTask);
                }
            }
        }

        // Each option is a row of [SID, Name, TaskTypeSID].
        return resultTasks.Select(t => new object[] { t.SID, t.Name, t.TaskTypeSID }).ToArray();
    }

    public object[][] MakeError(string sError)
    {
        // Error rows use the same six attributes as the FTPStatus rows, with Property "Error" and
        // Ordinal 0.
        AppendToRuntimeData(new object[] { "Property", "Error",
                                            "ObjectType", "Error",
                                            "Label", "FTP Error",
                                            "Value", sError,
                                            "DataType", "String",
                                            "Ordinal", 0
                                        });
        // The export holds every row added so far, so status rows for files sent before the
        // failure come back with the error.
        return ExportRuntimeData().ToArray();
    }

    public object CompleteTask()
    {
        // Returns the state from the most recent UploadFile call.
        return _tsTaskStatus;
    }

    /// <summary>
    /// Column positions within a task data row, from 0 to 13; length holds the count, 14.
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
