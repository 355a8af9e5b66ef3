using Aspose.Pdf;
using MelreTix.TaskPlugin;
using Obvetro.ObjConversionService;
using DataItemsContainer = Obvetro.Workflow.AppService.DataItemsContainer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aspose.Pdf.Facades;
using System.Configuration;
using System.Xml.Linq;
using PluginShared = MelreTix.TaskPlugin;
using System.Text.RegularExpressions;

using MelreTix.TaskPlugin.Files;
using Obvetro.Common;

/// <summary>
/// PDFMerge class
/// </summary>
public class PDFMerge : Task_Base
{
    internal static class eTaskData
    {
        public const Int32 DataClientID = 0;
        public const Int32 DataID = 1;
        public const Int32 DataSID = 2;
        public const Int32 InstanceRecipTaskSID = 3;
        public const Int32 InstanceRecipTaskID = 4;
        public const Int32 InstanceTaskID = 5;
        public const Int32 InstanceTaskSID = 6;
        public const Int32 Property = 7;
        public const Int32 SID = 8;
        public const Int32 TaskSID = 9;
        public const Int32 TaskState = 10;
        public const Int32 Value = 11;
        public const Int32 Meta1 = 12;
        public const Int32 Meta2 = 13;
        public const Int32 length = 14;
    }

    /// <summary>
    /// LoadParameters property
    /// </summary>
    public List<MappingParameter> LoadParameters { get; set; }

    /// <summary>
    /// Merged pdf attachment information associated with a given data
    /// </summary>
    private Dictionary<string, string>[] _arFileInfos;

    private Dictionary<string, string> _pdfGeneratedInfo;

    public PDFMerge()
    {
        SetLicense();
    }

    /// <summary>
    /// SetLicenseMethod - required to set back on form validation calls. Doesn't hurt to set if not needed - gets reset in remote ap domain and cached by ap
    /// </summary>
    public void SetLicense()
    {
        // An AppDomain flag means the license is loaded once per domain; the flag is set before
        // SetLicense runs, so a failure there is not retried in the same domain.
        if (AppDomain.CurrentDomain.GetData("aspose_license") == null)
        {
            AppDomain.CurrentDomain.SetData("aspose_license", true);
            string licName = "MelreTix.TaskPlugin.PDFMerge.Aspose.Pdf.lic";
            Aspose.Pdf.License license = new Aspose.Pdf.License();
            license.SetLicense(licName);
        }
    }

    /// <summary>
    /// Returns a list of form (*or develop / parallel*) tasks for the puprpose of selecting PDF properties
    /// </summary>
    /// <returns></returns>
    public object[][] GetPDFTaskList()
    {
        return GetTasksForSelectList("33b1c35d-2cf3-4e5c-916c-260c421734ca", "4f9b0e05-3b26-440b-b694-226dcfee3fda");
    }
    
    public object[][] GetPDFOptionsList()
    {
        var options = new List<Task>();
        for (int i = 0; i < _processTasks.Count; i++)
        {
            if (_processTasks[i].TaskTypeSID.Equals("33b1c35d-2cf3-4e5c-916c-260c421734ca", StringComparison.InvariantCultureIgnoreCase)
                || _processTasks[i].TaskTypeSID.Equals("4f9b0e05-3b26-440b-b694-226dcfee3fda", StringComparison.InvariantCultureIgnoreCase))
            {
                // Renames the shared task object itself, so every later caller sees the " (PDF
                // Task)" suffix, and a second call appends it again.
                _processTasks[i].Name += " (PDF Task)";
                options.Add(_processTasks[i]);
            }
            else if (_processTasks[i].TaskTypeSID.Equals("322ffece-654f-49e4-bb5c-4ae41768d5be", StringComparison.InvariantCultureIgnoreCase))
            {
                // Steps of this type contribute one option per file attachment mapping, and the
                // option SID joins task and mapping with ";", which GetSelectedAttachmentIDs
                // splits again.
                var mappings = (object[][])CallServiceAction("iapi.taskmappings_simple", _processTasks[i].SID);
                List<TaskMapping> taskMaps = LoadAndReturnMappings(mappings).Where(q => q.DataType == "fileattachment").ToList();
                for (int j = 0; j < taskMaps.Count; j++)
                {
                    var ot = new Task();
                    ot.Name = _processTasks[i].Name + " : " + taskMaps[j].Text + " (Task Output)";
                    ot.SID = _processTasks[i].SID + ";" + taskMaps[j].SID;
                    ot.TaskTypeSID = _processTasks[i].TaskTypeSID;
                    ot.QuestionType = taskMaps[j].QuestionType;
                    options.Add(ot);
                }
            }
        }
        return options.Select(t => new object[4] { t.SID, t.Name, t.TaskTypeSID, t.QuestionType }).ToArray();


    }

    /// <summary>
    /// Get all task settings
    /// </summary>
    /// <returns>Enumerable of key-value pairs</returns>
    public IEnumerable<object[]> GetTaskSettings()
    {
        return GetConfigKeyValuePairs("GeneratedFileName", "FirstPDF", "SecondPDF", "ThirdPDF", "FourthPDF", "FifthPDF").ToArray();
    }

    public void PostTaskSettings(IEnumerable<object[]> keyVals)
    {
        UpdateConfigDataFromKeyValPairs(keyVals, null);
    }

    public IEnumerable<object[]> GetRuntimeSettings()
    {
        var props = new Dictionary<string, object>
            {
                { "GeneratedPDF", _pdfGeneratedInfo["key"]},
                {"GeneratedFileName", _pdfGeneratedInfo["formatted_filename"]},
            };

        return props.Select(c => new object[] { c.Key, c.Value }).ToArray();
    }

    public object[] GetSelectedAttachmentIDs()
    {
        
        string[] arPropertiesToFind = new string[] { "FirstPDF", "SecondPDF", "ThirdPDF", "FourthPDF", "FifthPDF" };

        var selectedAttachmentsList = new List<string>();

        // each branch should return the first attachment of this property for this task
        for (int i = 0; i < arPropertiesToFind.Length; i++)
        {
            string sTaskSID = GetConfigVal(arPropertiesToFind[i]) as string;

            if (!string.IsNullOrEmpty(sTaskSID)) {

                // A ";" after the first character marks a form answer in "taskSID;questionSID"
                // form, as built by GetPDFOptionsList; without one the value is the SID of an
                // earlier merge step.
                if(sTaskSID.IndexOf(";") > 0){

                    var data = sTaskSID.Split(';');
                    var sFormTaskSID = data[0];
                    var sQuestionSID = data[1];
                    var taskData = (object[][])CallServiceAction("iapi.completedlatesttaskdata", sFormTaskSID);
                    // try to find the q sid
                    var formfiledata = taskData
                        .Where(ta => ta[eTaskData.DataSID] != null && ta[eTaskData.DataSID].ToString().Equals(sQuestionSID, StringComparison.OrdinalIgnoreCase))
                        .FirstOrDefault();

                    // When no row matches the question SID, the first row from the same task whose
                    // DataSID is set is used instead.
                    if (formfiledata == null)
                    {
                        formfiledata = taskData
                        .Where(ta => ta[eTaskData.DataSID] != null && ta[eTaskData.TaskSID].ToString().Equals(sFormTaskSID, StringComparison.OrdinalIgnoreCase))
                        .FirstOrDefault();
                    }
                    if (formfiledata != null)
                    {
                        // Meta2 of the form answer row holds the attachment SID.
                        string sFileAttSID = formfiledata[eTaskData.Meta2] as string;
                        selectedAttachmentsList.Add(sFileAttSID);
                    }
                
                
                } else {
                    var mergeData = AllInstanceData;
                    // The most recent GeneratedPDF of the chosen merge step is taken when that
                    // step ran more than once.
                    var mergeAttachmetInfo = mergeData
                        .Where(id => (id["TaskSID"] as string) == sTaskSID && (id["Property"] as string) == "GeneratedPDF")
                        .OrderByDescending(v => (DateTime)v["CreatedDate"]).FirstOrDefault();

                    if (mergeAttachmetInfo != null)
                    {
                        selectedAttachmentsList.Add(mergeAttachmetInfo["SID"] as string);
                    }



                }


                
            }

        }

            return selectedAttachmentsList.ToArray();
    }

    /// <summary>
    /// Return a list of available pdf fields
    /// </summary>
    /// <returns></returns>
    public object[][] GetPDFFields()
    {
       return new List<string>{"FILE_NAME"}.Select(f => new object[] { f, f }).ToArray();
    }

    /// <summary>
    /// Load parameters that were saved into the object structure back into the LoadParameters property
    /// </summary>
    public void FillLoadParameters()
    {
        //This can be done by a straight call to LoadParametersFromConfig() when the working properties are named as below
        LoadParameters = LoadParametersFromConfig("ParameterName", "PrefillType", "PrefillField", "TaskSID");

        //However, the post conversion tasks use a different structure requiring the custom code below
        if (HasConfigData && !ConfigSettingExists("ParameterName") && ConfigSettingExists("Paramters"))
        {
            string configParamsXml = GetConfigVal("Paramters") as string;
            if (!string.IsNullOrEmpty(configParamsXml))
            {
                LoadParameters = LoadSerializedParams(configParamsXml);
            }
        }
    }

    /// <summary>
    /// Get load parameters as a simple data container to be returned across the api boundary
    /// </summary>
    /// <returns></returns>
    public DataItemsContainer GetLoadParameters()
    {
        if (LoadParameters != null)
        {
            DataItemsContainer exportContainer = new DataItemsContainer();
            exportContainer.Items = new CollectionConverter().ConvertCollectionToFlatArray(LoadParameters, true, 
                new string[] { "ParameterName", "PrefillType", "PrefillField", "Description", "TaskSID" });
            exportContainer.ColumnHeaders = true;
            exportContainer.TotalItemCnt = LoadParameters.Count();
            return exportContainer;
        }
        return null;
    }

    /// <summary>
    /// Update data using load parameters received from the site
    /// </summary>
    /// <returns></returns>
    public void PostLoadParameters(IEnumerable<object[]> paramData)
    {
        base.UpdateConfigData(paramData, new string[] { "ParameterName", "PrefillType", "PrefillField", "TaskSID" });
    }

    /// <summary>
    /// Read the stored xml and extract the individual parameter names and values into a list 
    /// </summary>
    /// <param name="xml"></param>
    private List<MappingParameter> LoadSerializedParams(string xml)
    {
        XDocument doc = XDocument.Parse(xml);
        _mappingParams = doc.Element("ArrayOfCondition").Elements("Condition").Select(param => new MappingParameter
        {
            ParameterName = param.Element("Value").Value,

            PrefillType = param.Element("FieldType").Value,
            TaskSID = param.Element("FieldType").Value.Contains("Task") ? param.Element("ReferenceID").Value : null,
            PrefillField = param.Element("Field").Value
        }).ToList();

        int pCount = 1;
        // Ordinals start at 1 in XML order, and LoadPrefillParams matches rows against them.
        _mappingParams.ForEach(mp => mp.Ordinal = pCount++);

        return _mappingParams;
    }

    /// <summary>
    /// Load information about merged pdf attachments
    /// </summary>
    /// <param name="multiFileInfo">Array of file information arrays (each referring to a different merge attachment)</param>
    public void LoadMultiAttachmentInfo(object[][][] multiFileInfo)
    {
        if (multiFileInfo != null)
        {

            // Indexes are kept one-to-one with the input, so null entries stay as null slots.
            _arFileInfos = new Dictionary<string, string>[multiFileInfo.Length];
            for (int i = 0; i < multiFileInfo.Length; i++)
            {

                if (multiFileInfo[i] != null)
                {
                    // Each inner pair is [name, value]; a repeated name makes ToDictionary throw.
                    _arFileInfos[i] = multiFileInfo[i].ToDictionary(fi => fi[0] as string, fi => fi[1] as string);
                }
                else
                {
                    _arFileInfos[i] = null;

                }

            }
        }
    }

    /// <summary>
    /// Load special parameters needed for this implementation from data given to us by the calling portal
    /// </summary>
    /// <param name="mappingArray"></param>
    public void LoadPrefillParams(object[][] mappingArray)
    {
        if (mappingArray != null)
        {
            LoadParameters.ForEach(p =>
            {
                // Single throws unless exactly one mapping row carries this parameter's ordinal,
                // so a missing or duplicated ordinal stops the load. LoadParameters must already
                // be filled.
                var mapppingRows = mappingArray.Where(pd => p.Ordinal == (Int32)pd[1]); //Ordinal
                object[] mapRow = mapppingRows.Single();

                p.Value = mapRow[4]; //Value
                p.Meta1 = mapRow[5] as string; //Meta1
                p.Meta2 = mapRow[6] as string; //Meta2
                p.InstanceDataSID = mapRow[7] as string; //InstanceDataSID
            });
        }
    }

    /// <summary>
    /// Merge all PDF attachments in _arFiles (only accepting up to 5 as per the site)
    /// </summary>
    /// <returns></returns>
    public object[][] GeneratePDF()
    {
        // Returns null rather than merging again when this step already recorded a GeneratedPDF
        // for the current task, so each task instance produces at most one merged attachment.
        if (!string.IsNullOrEmpty(GetMergedPDFSID()))
        {
            // if we have already generate, re-use that
            return null;
        }
        // Column order declared here must match the name/value pairs appended by
        // AppendToRuntimeData below and in MakeError.
        SetRuntimeDataAttributes(new string[] { "Property", "ObjectType", "Label", "Value", "DataType", "Ordinal" });



        // Null or zero-length file info means nothing was loaded to merge; the step reports an
        // error row instead of calling the editor with no inputs.
        if (_arFileInfos == null || _arFileInfos.Length == 0)
        {
            return MakeError("No PDF files were found.");
        }

        PdfFileEditor pdfEditor = new PdfFileEditor();

        // let's get physical path
        var arFilePaths = new List<string>();
        // Null entries are skipped, so a slot left empty in the settings does not break the merge;
        // the remaining files keep their slot order (first to fifth) in the output.
        for (int i = 0; i < _arFileInfos.Length; i++)
        {
            if (_arFileInfos[i] != null)
            {
                arFilePaths.Add(CallServiceAction("iapi.getlocalfilepath", _arFileInfos[i]["physical_path"]) as string);
            }
        }

        string tempFolder = ConfigurationManager.AppSettings["temp_path"]; //To get around file ownership issues, using client writeble folder

        //Better option for services
        if (string.IsNullOrEmpty(tempFolder)) tempFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");

        // A new GUID names the temp PDF, its meta file and the stored attachment key, so runs
        // sharing the temp folder never overwrite each other.
        string sTempKey = Guid.NewGuid().ToString();
        string sTempFilePath = Path.Combine(tempFolder, sTempKey);

        //Hack to allow us to cycle through the api calls - it doesn't like params object[] so lets convert it to array
        pdfEditor.Concatenate(arFilePaths.ToArray(), sTempFilePath);

        // A missing GeneratedFileName setting falls back to "Merged PDF" before parameter
        // substitution.
        string fileName = GetConfigVal("GeneratedFileName") as string ?? "Merged PDF";
        fileName = ReplaceParams(fileName);

        Dictionary<string, string> property;
        // The size, key and both file names captured here are kept in _pdfGeneratedInfo, which
        // GetRuntimeSettings and LoadGeneratedAttachmentInfo read later; both fail if GeneratePDF
        // has not run first.
        MakeMetaFile(sTempFilePath, sTempKey, fileName, out property);
        _pdfGeneratedInfo = property;


        var prop = "GeneratedPDF";
        // The Value is the temp key rather than a path, matching the "key" entry written to the
        // meta file.
        AppendToRuntimeData(new object[] {
                            "Property",  prop,
                            "ObjectType",  prop,
                            "Label", "PDF Created",
                            "Value", sTempKey,
                            "DataType", "FileAttachment",
                            "Ordinal", 0});


        return ExportRuntimeData().ToArray();
    }

    /// <summary>
    /// Replace parameter codes sprinkled throughout the filename string, looking it and up by uid. E.g: {4121}
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public string ReplaceParams(string fileName)
    {
        string val = fileName;
        if (LoadParameters != null && LoadParameters.Count > 0)
        {
            for (int i = 0; i < LoadParameters.Count; i++)
            {

                var d = LoadParameters[i] as MappingParameter;
                var param = d.ParameterName;
                var val1 = d.Value != null ? d.Value.ToString() : string.Empty;
              
                
                // Each {ParameterName} token is replaced with the parameter's value, or removed
                // when the value is null. For example "Report {Client}" with Client = "Acme"
                // becomes "Report Acme".
                val = val.Replace("{" + param + "}", val1);

            }

        }
        // A sequence number is requested only when {UNIQUE} appears, so names without it use up no
        // numbers; if the service returns null the token stays in the name.
        if (val.IndexOf("{UNIQUE}") != -1)
        {

            var seq_SID = CallServiceAction("iapi.nextsequence", "PDF_ID");

            if (seq_SID != null)
            {
                val = val.Replace("{UNIQUE}", seq_SID.ToString());
            }
        }

        return val;
    }

    public object[][] MakeError(string sError)
    {
        AppendToRuntimeData(new object[] {
                            "Property",  "Error",
                            "ObjectType", "Error",
                            "Label", "Merge Error",
                            "Value", sError,
                            "DataType", "String",
                            "Ordinal", 0});
        return ExportRuntimeData().ToArray();
    }

    /// <summary>
    /// Create a meta file for the merged pdf file to be sent back to the portal where it will be uploaded to a repository
    /// </summary>
    /// <param name="sTempFilePath">Physical path of generated pdf</param>
    /// <param name="sFileKey">Generated unique name for pdf file</param>
    /// <param name="sFileName">Generated or given file name for saving in the system</param>
    /// <param name="fileDict">Output meta info container</param>
    /// <returns>Meta file path</returns>
    private string MakeMetaFile(string sTempFilePath, string sFileKey, string sFileName, out Dictionary<string, string> fileDict)
    {
        FileStream fstream = File.OpenRead(sTempFilePath);
        long length = fstream.Length;
        fstream.Close();
        fstream.Dispose();
        fileDict = new Dictionary<string, string>();
        fileDict["contenttype"] = "application/pdf";
        fileDict["length"] = length.ToString();
        fileDict["key"] = sFileKey;
        fileDict["temppath"] = sTempFilePath;
        fileDict["filename"] = sFileName;
        // Every match is a run of letters, digits, underscore, hyphen or dot, so joining the
        // matches drops all other characters. For example "My Report (v2).pdf" becomes
        // "MyReportv2.pdf".
        Regex reg = new Regex(@"[a-zA-Z0-9_\-\.]*");
        MatchCollection results = reg.Matches(sFileName);
        string newStr = "";
        foreach (Match m in results)
        {
            newStr += m.Value;
        }
        fileDict["formatted_filename"] = newStr;
        // The meta file sits beside the temp PDF with "_meta" appended and holds one "key|value"
        // line per entry; a value containing "|" or a newline would make that line ambiguous.
        using (StreamWriter sw = new StreamWriter(fileDict["temppath"] + "_meta"))
        {
            foreach (string key in fileDict.Keys)
            {
                sw.WriteLine(key + "|" + fileDict[key]);
            }
            sw.Close();
            sw.Dispose();
        }
        return sFileKey;
    }


    public string GetMergedPDFSID()
    {
        return GetGeneratedPDFSID("GeneratedPDF");
    }
    /// <summary>
    /// Get the PDF file attachment set SID if it was set
    /// </summary>
    /// <returns></returns>
    private string GetGeneratedPDFSID(string sPropertyName)
    {
        // Matches on the current task's SID and returns the first row with the given property, or
        // null when there is no instance data.
        if (AllInstanceData == null || AllInstanceData.Count() == 0) return null;

        var data = AllInstanceData
                 .Where(id => (id["InstanceRecipTaskSID"] as string)
                 .Equals((CurrentTaskInfo as Dictionary<string, object>)["SID"] as string))
                 .Where(d => (d["Property"] as string).Equals(sPropertyName)).FirstOrDefault();

        if (data == null) return null;
        return data["SID"] as string;
    }

    /// <summary>
    /// Load information about the generated pdf attachment
    /// </summary>
    /// <param name="fileInfo">Array of file information arrays (each referring to a different prepopulated attachment)</param>
    public void LoadGeneratedAttachmentInfo(object[][] fileInfo)
    {
        if (_pdfGeneratedInfo != null)
        {
            string sInstanceTask = null;
            object value;
            // The first instance data row's SID becomes the owner of the new file record; with no
            // rows, or no generated PDF, nothing is inserted.
            var fD = AllInstanceData.FirstOrDefault();
            if (fD != null && fD.TryGetValue("SID", out value))
                sInstanceTask = value.ToString();
            if (sInstanceTask != null)
                {
                Files files = new Files(ConfigurationManager.AppSettings["mongo_connection"], SharedState.Tenant);
                List<Owner> owners = new List<Owner>() { new Owner() { ownerType = "InstanceData", ownerSid = sInstanceTask } };
                // The length was stored as a string in the meta dictionary, so it is parsed back
                // to a long here.
                long file_size = long.Parse(_pdfGeneratedInfo["length"]);
                files.InsertFileRecord(_pdfGeneratedInfo["key"], _pdfGeneratedInfo["filename"], _pdfGeneratedInfo["contenttype"], file_size, owners);
            }
        }
    }
    /// <summary>
    /// Custom MOC task complete & route required by IApi
    /// </summary>
    /// <returns></returns>
    public object CompleteTask()
    {
        return MelreTix.TaskPlugin.TaskState.Completed;
    }

    public object CompleteTaskWithRecips()
    {
        return MelreTix.TaskPlugin.TaskState.Completed;
    }

    public object[][] ListRuleOptions()
    {
        return new object[][]{new object[] {"GeneratedPDF", "Generated PDF", "FileAttachment"}};
    }
}
