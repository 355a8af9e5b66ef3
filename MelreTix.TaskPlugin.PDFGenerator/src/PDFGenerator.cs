/*
 * Fills a PDF form with mapped workflow values and saves the result as a file attachment for a
 * task. Settings flow in through LoadConfigData and the Post*Settings methods, are edited as
 * fields, and are written back by the Update*Settings methods. At run time FillLoadParameters must
 * run before LoadPrefillParams so that LoadParameters exists to receive values. GeneratePDF then
 * loads the form from the uploaded template or from another task's generated PDF, and
 * ReplaceParams fills its fields and expands the file name pattern. The filled form is saved under
 * a new GUID key with a "_meta" sidecar, and the status it sets is what CompleteTask returns.
 * _pdfForm, _sFileName and the attachment info dictionaries are shared across these calls.
 */
using Aspose.Pdf;
using Aspose.Pdf.Facades;
using Obvetro.Common;
using Obvetro.ObjConversionService;
using DataItemsContainer = Obvetro.Workflow.AppService.DataItemsContainer;
using MelreTix.TaskPlugin;
using MelreTix.TaskPlugin.Files;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Configuration;

    /// <summary>
    /// Holds per-task state between separate calls, so the order in which the host invokes the
    /// Load*, Post* and Generate* methods decides what each field holds.
    /// </summary>
    public class PDFGenerator : Task_Base
    {
        /// <summary>
        /// Display suffix for a repeating group of fields named Base_1, Base_2 and so on;
        /// GetPDFFields appends it and ReplaceParams strips it to rebuild the numbered names.
        /// </summary>
        private const string USE_ITERATOR = " (multiple values)";
        /// <summary>
        /// Set only by GeneratePDF: Failed when its catch ran, Completed otherwise. Until
        /// generation runs it holds the enum's default value.
        /// </summary>
        private TaskState _tsTaskStatus;
        /// <summary>
        /// Comes from config or UpdateAttachmentSID; PostGeneralSettings compares it with the
        /// posted SID to detect a replaced template.
        /// </summary>
        private string _pdfTemplateSID ;

        public string PDFTemplateSID
        {
            get { return _pdfTemplateSID; }
        }

        /// <summary>
        /// Either the posted template SID alone, or "new,old" when a different template was already
        /// set (posted "b" with "a" stored gives "b,a"). Passed as one key to UpdateFileOwners.
        /// </summary>
        public string TempFileKey { get; set; }

        /// <summary>
        /// Flag settings such as PrintAndSign and KeepEditable are kept as the strings "Yes" or
        /// "No", not as booleans, and are compared as strings.
        /// </summary>
        private string _sPrintAndSign;
        /// <summary>
        /// File name pattern; ReplaceParams rewrites it in place, replacing {ParameterName} and
        /// {UNIQUE} placeholders.
        /// </summary>
        private string _sFileName;
        private string _sNameField;
        private string _sDateField;
        private string _sSignatureField;
        /// <summary>
        /// Signer text from SaveSignature; GeneratePDF records it as the SignedBy row of a signed
        /// run.
        /// </summary>
        private string _sSignature;
        /// <summary>
        /// Image used when a parameter matches the configured signature field; ReplaceParams throws
        /// if it is empty at that point.
        /// </summary>
        private string _sSignatureFilePath;
        private string _sSource;
        private string _sTask;
        private string _sKeepEditable;

        /// <summary>
        /// Attachment info dictionaries built from rows of [key, value]; keys read here include
        /// physical_path, formatted_filename, key, filename, contenttype and length.
        /// </summary>
        private Dictionary<string, string> _pdfTemplateInfo;
        private Dictionary<string, string> _pdfGeneratedInfo;
        private Dictionary<string, string> _pdfTaskAttInfo;

        /// <summary>
        /// Loaded lazily by GetPDFFields for settings and reloaded on every generation, so fills
        /// from one attempt never carry into a retry.
        /// </summary>
        private Form _pdfForm;
        

        /// <summary>
        /// Field mappings with their prefill values; null until FillLoadParameters runs.
        /// </summary>
        public List<MappingParameter> LoadParameters { get; set; }

        public PDFGenerator()
        {
            SetLicense();
        }

        /// <summary>
        /// Uses an AppDomain data slot as a once-per-process guard.
        /// </summary>
        public void SetLicense()
        {
            if (AppDomain.CurrentDomain.GetData("aspose_license") == null)
            {

                // The flag is stored before the license call, so later instances in the same
                // AppDomain skip the call whatever its outcome.
                AppDomain.CurrentDomain.SetData("aspose_license", true);
                License p = new License();
                p.SetLicense("MelreTix.TaskPlugin.PDFGenerator.Aspose.Pdf.lic");
            }
        }


        #region "General Configuration"
        public void LoadConfigData(object[][] configData)
        {
            // InitializeConfigData must run before any GetConfigVal; when there is no config data
            // every field keeps its current value.
            InitializeConfigData(configData);
            if (HasConfigData)
            {
                // Values that are not strings become null through the as-cast.
                _pdfTemplateSID = GetConfigVal("PDFTemplateSID") as string;
                _sPrintAndSign = GetConfigVal("PrintAndSign") as string;
                _sFileName = GetConfigVal("GeneratedFileName") as string;
                _sNameField = GetConfigVal("NameField") as string;
                _sDateField = GetConfigVal("DateField") as string;
                _sSignatureField = GetConfigVal("SignatureField") as string;
                _sTask = GetConfigVal("PDFTask") as string;
                _sSource = GetConfigVal("PDFSource") as string;
                _sKeepEditable = GetConfigVal("KeepEditable") as string;
            }
        }

        public void SaveSignature(object[][] signature)
        {
            // Reads only the first cell; an empty array throws.
            _sSignature = signature[0][0] as string;
        }

        public void UpdateFileName(object[][] newFileName)
        {
            var dummy = newFileName[0][0];

        }
        public void LoadSignatureFilePath(object[][] fileInfo)
        {
            // Duplicate keys make ToDictionary throw, and a missing physical_path entry throws
            // KeyNotFoundException on the next line.
            Dictionary<string, string> fileDict = fileInfo.ToDictionary(fi => fi[0] as string, fi => fi[1] as string);
            _sSignatureFilePath = fileDict["physical_path"];
        }

        /// <summary>
        /// The template entries are added only when both the SID and the loaded template info
        /// exist; each pair is returned as a [key, value] row.
        /// </summary>
        public IEnumerable<object[]> GetGeneralSettings()
        {
            Dictionary<string, object> outDict = new Dictionary<string, object>();
            if (_pdfTemplateSID != null && _pdfTemplateInfo != null)
            {
                outDict.Add("PDFTemplateSID", _pdfTemplateSID);
                outDict.Add("PDFTemplate", _pdfTemplateInfo["formatted_filename"]);
            }
            outDict.Add("GeneratedFileName", _sFileName);
            outDict.Add("PDFSource", _sSource);
            outDict.Add("PDFTask", _sTask);

            return outDict.Select(c => new object[] { c.Key, c.Value }).ToArray();
        }

        public void PostGeneralSettings(IEnumerable<object[]> keyVals)
        {
            // A posted duplicate key makes ToDictionary throw before any field changes.
            Dictionary<string, object> newValues = keyVals.ToDictionary(o => o[0].ToString(), o => o[1]);

            if (newValues.ContainsKey("PDFTemplateSID"))
            {
                // A posted null value leaves TempFileKey null, which skips the owner update below.
                TempFileKey = (newValues["PDFTemplateSID"] as string);
                if (_pdfTemplateSID != null && _pdfTemplateSID != TempFileKey)
                {
                    TempFileKey = TempFileKey + "," + _pdfTemplateSID;
                }
            }
            else
            {
                // A post without a template SID is rejected before any other setting is applied.
                throw new Exception("You must upload a valid PDF document.");
            }
            // Keys absent from the post leave the matching field unchanged.
            if (newValues.ContainsKey("GeneratedFileName"))
            {
                _sFileName = newValues["GeneratedFileName"] as string;
            }
            if (newValues.ContainsKey("PDFSource"))
            {
                _sSource = newValues["PDFSource"] as string;
            }
            if (newValues.ContainsKey("PDFTask"))
            {
                _sTask = newValues["PDFTask"] as string;
            }
            if (!string.IsNullOrEmpty(TempFileKey))
            {
                // Reassigns the uploaded file(s) to the current process task so they are owned by
                // it rather than left as temporary uploads.
                Files filesmanager = new Files(ConfigurationManager.AppSettings["mongo_connection"], SharedState.Tenant);
                List<Owner> owner = new List<Owner>() { new Owner() { ownerType = "Task", ownerSid = SharedState.ProcessTaskSid } };
                filesmanager.UpdateFileOwners(TempFileKey, owner);
            }
        }
        #endregion

        #region "Signature Configuration"
        public IEnumerable<object[]> GetSignSettings()
        {
            // Returned in this fixed key order for the signing settings form.
            Dictionary<string, object> outDict = new Dictionary<string, object>
                {
                    {"PrintAndSign",_sPrintAndSign}, 
                    {"NameField",_sNameField},
                    {"DateField",_sDateField}, 
                    {"SignatureField",_sSignatureField},
                    {"KeepEditable",_sKeepEditable}
                };

            return outDict.Select(c => new object[] { c.Key, c.Value }).ToArray();
        }

        public object[][] GetPDFTaskList()
        {
            //List PDF Generator, List PDF Updater tasks can be selected
            return GetTasksForSelectList(new [] {"33b1c35d-2cf3-4e5c-916c-260c421734ca", "4f9b0e05-3b26-440b-b694-226dcfee3fda" });
        }


        /// <summary>
        /// Picks the property GeneratePDF would have written for an unsigned run; a non-empty
        /// result tells GenerateUnsignedPDF that this task already produced its PDF.
        /// </summary>
        public string GetGeneratedUnsignedPDFSID()
        {
            if ((GetConfigVal("PrintAndSign") as string) == "Yes")
            {
                return GetGeneratedPDFSID("GeneratedUnsignedPDF");
            }
            else
            {
                return GetGeneratedPDFSID("GeneratedPDF");
            }
        }

        /// <summary>
        /// Returns MetaValue2 of the first instance record whose InstanceRecipTaskSID is the
        /// current task's SID and whose Property matches, or null when there is none.
        /// </summary>
        private string GetGeneratedPDFSID(string sPropertyName)
        {
            if (AllInstanceData == null || AllInstanceData.Count() == 0)
            {
                return null;
            }
            Dictionary<string, object> foundRecord =
                AllInstanceData.Where(id => ((id["InstanceRecipTaskSID"] as string).Equals(CurrentTaskInfo["SID"] as string)))
                               .Where(d => (d["Property"] as string).Equals(sPropertyName))
                               .FirstOrDefault();
            if (foundRecord == null)
            {
                return null;
            }

            return foundRecord["MetaValue2"] as string;
        }

        /// <summary>
        /// A null _pdfGeneratedInfo means no generated attachment was loaded, so an error text and
        /// an ERROR marker row are returned instead of the key and name.
        /// </summary>
        public IEnumerable<object[]> GetRuntimeSettings()
        {
            Dictionary<string, object> outDict = new Dictionary<string, object>();
            if (_pdfGeneratedInfo == null)
            {
                outDict.Add("GeneratedFileName", "Unable to generate PDF, see request details for more information");
                outDict.Add("ERROR", "ERROR");
            }
            else
            {
                outDict.Add("GeneratedPDF", _pdfGeneratedInfo["key"]);
                outDict.Add("GeneratedFileName", _pdfGeneratedInfo["formatted_filename"]);
            }
            outDict.Add("PrintAndSign", _sPrintAndSign);

            return outDict.Select(c => new object[] { c.Key, c.Value }).ToArray();
        }

        /// <summary>
        /// Only keys present in the post overwrite fields; the rest stay as loaded.
        /// </summary>
        public void PostSignSettings(IEnumerable<object[]> keyVals)
        {
            Dictionary<string, object> newValues = keyVals.ToDictionary(o => o[0].ToString(), o => o[1]);
            if (newValues.ContainsKey("PrintAndSign"))
            {
                _sPrintAndSign = newValues["PrintAndSign"] as string;
            }
            if (newValues.ContainsKey("DateField"))
            {
                _sDateField = newValues["DateField"] as string;
            }
            if (newValues.ContainsKey("NameField"))
            {
                _sNameField = newValues["NameField"] as string;
            }
            if (newValues.ContainsKey("SignatureField"))
            {
                _sSignatureField = newValues["SignatureField"] as string;
            }
            if (newValues.ContainsKey("KeepEditable"))
            {
                _sKeepEditable = newValues["KeepEditable"] as string;
            }
        }

        #endregion

        #region "Generation"

        /// <summary>
        /// A null argument keeps the previously loaded template info.
        /// </summary>
        public void LoadAttachmentInfo(object[][] fileInfo)
        {
            if (fileInfo != null)
            {
                _pdfTemplateInfo = fileInfo.ToDictionary(fi => fi[0] as string, fi => fi[1] as string);
            }
        }

        public void LoadTaskAttachmentInfo(object[][] fileInfo)
        {
            if (fileInfo != null)
            {
                _pdfTaskAttInfo = fileInfo.ToDictionary(fi => fi[0] as string, fi => fi[1] as string);
            }
        }

        /// <summary>
        /// Besides keeping the info, registers the generated file in the file store owned by the
        /// first instance data record.
        /// </summary>
        public void LoadGeneratedAttachmentInfo(object[][] fileInfo)
        {
            if (fileInfo != null)
            {
                _pdfGeneratedInfo = fileInfo.ToDictionary(fi => fi[0] as string, fi => fi[1] as string);
                string tenant = SharedState.Tenant;
                string sSID = null;
                // The owner SID comes from the first instance record only; without one no file
                // record is inserted.
                Dictionary<string, object> firstRecord = AllInstanceData.FirstOrDefault();
                if (firstRecord != null)
                {
                    if (firstRecord.TryGetValue("SID", out var sFound))
                    {
                        sSID = sFound.ToString();
                    }
                }
                // Insertion needs all four keys plus an owner SID; any missing value silently
                // skips it.
                if (_pdfGeneratedInfo.TryGetValue("filename", out var sPdfFileName) &&
                    _pdfGeneratedInfo.TryGetValue("key", out var sPdfKey) &&
                    _pdfGeneratedInfo.TryGetValue("contenttype", out var sPdfContentType) &&
                    _pdfGeneratedInfo.TryGetValue("length", out var sPdfLength) && sSID != null)
                {
                    Files filesmanager = new Files(ConfigurationManager.AppSettings["mongo_connection"], tenant);
                    List<Owner> owner = new List<Owner>() { new Owner() { ownerType = "InstanceData", ownerSid = sSID } };
                    // A non-numeric length throws FormatException here.
                    long sFileLength = long.Parse(sPdfLength);

                    filesmanager.InsertFileRecord(sPdfKey, sPdfFileName, sPdfContentType, sFileLength, owner);
                }
            }
        }

        public void UpdateAttachmentSID(object sidData)
        {
            if (sidData != null)
            {
                // A non-null value that is not a string sets the SID to null through the as-cast.
                _pdfTemplateSID = sidData as string;
            }
        }



        /// <summary>
        /// Builds the list of mappable field names for settings. For example, fields Item_1, Item_2
        /// and Total come back as "Item (multiple values)", "Total" and "FILE_NAME", each as a
        /// [value, label] pair.
        /// </summary>
        public object[][] GetPDFFields()
        {
            if (_pdfForm == null)
            {
                LoadPDFFormForSettings();
            }
            if (_pdfForm != null)
            {
                var fields = _pdfForm.FieldNames;
                List<string> psFields = new List<string>();
                List<string> psReturnFields = new List<string>();
                for (int iFields = 0; iFields < fields.Length; iFields++)
                {
                    // Names outside a topmostSubform hierarchy have the form1 body path prefix and
                    // every "[0]" index removed to leave short names.
                    if (fields[iFields].IndexOf("topmostSubform[0]") == -1)
                    {
                        fields[iFields] = fields[iFields].
                            Replace("form1[0].#subform[0].Body[0].", "").Replace("[0]", "");
                    }
                    // Any name ending in "_1" marks its base as the start of a repeating group.
                    if (fields[iFields].EndsWith("_1"))
                    {
                        string sField = fields[iFields].Replace("_1", "");
                        psFields.Add(sField);
                    }
                }
                for (int iFields = 0; iFields < fields.Length; iFields++)
                {
                    bool bIsPreFix = false;
                    for (int iFieldPrefix = 0; iFieldPrefix < psFields.Count; iFieldPrefix++)
                    {
                        // Every member of a group is hidden, and only the _1 member emits the
                        // single group entry, so a group appears once however many members it has.
                        if (fields[iFields].StartsWith(psFields[iFieldPrefix] + "_"))
                        {
                            bIsPreFix = true;
                            if (fields[iFields].EndsWith("_1"))
                            {
                                psReturnFields.Add(psFields[iFieldPrefix] + USE_ITERATOR);
                            }
                            break;
                        }
                    }
                    if (!bIsPreFix)
                    {
                        psReturnFields.Add(fields[iFields]);
                    }
                }
                // FILE_NAME is a pseudo-field: mapping it feeds the {FILE_NAME} placeholder of the
                // file name, and ReplaceParams never fills it into the form.
                psReturnFields.Add("FILE_NAME");
                return psReturnFields.Select(f => new object[] { f, f }).ToArray();
            }

            return null;
        }

        /// <summary>
        /// Always reads the uploaded template, whatever PDFSource says, because settings are edited
        /// against the template.
        /// </summary>
        private void LoadPDFFormForSettings()
        {
            string gdocPath = CallServiceAction("iapi.getlocalfilepath", _pdfTemplateInfo["physical_path"]) as string;
            _pdfForm = new Form(gdocPath);
        }
        /// <summary>
        /// With PDFSource "Task" the form comes from another task's generated PDF
        /// (_pdfTaskAttInfo), otherwise from the uploaded template.
        /// </summary>
        private void LoadPDFForm()
        {
            string gdocPath = "";
            try
            {
                if ((GetConfigVal("PDFSource") as string) == "Task")
                {
                    gdocPath = CallServiceAction("iapi.getlocalfilepath", _pdfTaskAttInfo["physical_path"]) as string;

                }
                else
                {
                    gdocPath = CallServiceAction("iapi.getlocalfilepath", _pdfTemplateInfo["physical_path"]) as string;
                }
            }
            catch (Exception ex)
            {
                // Missing info dictionaries or paths surface as one message pointing at the task
                // configuration.
                throw new Exception("Unable to get PDF Form to fill.  Please check task configuration to ensure template is correct. " + ex.Message);
            }
            // Outside the try, so errors opening the file reach GeneratePDF's catch with their own
            // message.
            _pdfForm = new Form(gdocPath);
        }


        /// <summary>
        /// Writes the general fields back as a keys row and a values row, then returns the whole
        /// exported config; the cast requires ExportConfigData to return a List&lt;object[]&gt;.
        /// </summary>
        public object[][] UpdateGeneralSettings()
        {
            var keys = new object[] { "PDFTemplateSID", "GeneratedFileName", "PDFSource", "PDFTask" };
            var values = new object[] { _pdfTemplateSID, _sFileName, _sSource, _sTask };

            var configData = new object[][] { keys, values };

            UpdateConfigData(configData.AsEnumerable());
            return ((List<object[]>)ExportConfigData()).ToArray();
        }

        /// <summary>
        /// Same write-back as UpdateGeneralSettings for the five signing settings.
        /// </summary>
        public object[][] UpdateSignSettings()
        {
            var keys = new object[] { "PrintAndSign", "NameField", "DateField", "SignatureField", "KeepEditable" };
            var values = new object[] { _sPrintAndSign, _sNameField, _sDateField, _sSignatureField, _sKeepEditable };

            var configData = new object[][] { keys, values };

            UpdateConfigData(configData.AsEnumerable());
            return ((List<object[]>)ExportConfigData()).ToArray();
        }


        public void FillLoadParameters()
        {
            // Reads mappings stored as columns; the legacy branch applies only when no
            // ParameterName column setting exists.
            LoadParameters = LoadParametersFromConfig("ParameterName", "PrefillType", "PrefillField", "TaskSID", "Description");
            if (HasConfigData)
            {
                //Legacy support
                if (!ConfigSettingExists("ParameterName"))
                {
                    if (ConfigSettingExists("Paramters"))
                    {
                        string sParams = GetConfigVal("Paramters") as string;
                        if (!String.IsNullOrEmpty(sParams))
                        {
                            LoadParameters = LoadSerializedParams(sParams);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects ArrayOfCondition/Condition elements with Value, FieldType, Field and, for Task
        /// types, ReferenceID; a missing element throws NullReferenceException.
        /// </summary>
        private List<MappingParameter> LoadSerializedParams(string xml)
        {
            XDocument xParam = XDocument.Parse(xml);
            _mappingParams = xParam.Element("ArrayOfCondition")
                                   .Elements("Condition")
                                   .Select(param => new MappingParameter
                                   {
                                       ParameterName = param.Element("Value").Value,
                                       PrefillType = param.Element("FieldType").Value,
                                       TaskSID = (param.Element("FieldType").Value.Contains("Task")) ? param.Element("ReferenceID").Value : null,
                                       PrefillField = param.Element("Field").Value
                                   }).ToList();

            // Ordinals are assigned 1..n in document order, which is what LoadPrefillParams
            // matches against.
            int pCount = 1;
            _mappingParams.ForEach(mp => mp.Ordinal = pCount++);
            return _mappingParams;
        }

        /// <summary>
        /// Requires LoadParameters to be loaded. For each parameter the row whose column 1 equals
        /// its Ordinal supplies the value and metadata from columns 4 to 7.
        /// </summary>
        public void LoadPrefillParams(object[][] mappingArray)
        {
            if (mappingArray != null)
            {
                LoadParameters.ForEach(p =>
                    {
                        // Single throws when an ordinal has no row or more than one, failing the
                        // whole load.
                        var mapping = mappingArray.Where(pd => p.Ordinal == (int)pd[1]).Single();
                        p.Value = mapping[4];
                        p.Meta1 = mapping[5] as string;
                        p.Meta2 = mapping[6] as string;
                        p.InstanceDataSID = mapping[7] as string;
                    });
            }
        }

        /// <summary>
        /// Returns a header row followed by one row per mapping in the listed column order, or null
        /// before FillLoadParameters.
        /// </summary>
        public DataItemsContainer GetLoadParameters()
        {
            if (LoadParameters != null)
            {
                DataItemsContainer dictr = new DataItemsContainer();
                dictr.Items = new CollectionConverter().ConvertCollectionToFlatArray(LoadParameters, true, "ParameterName", "PrefillType", "PrefillField", "Description", "TaskSID");
                dictr.ColumnHeaders = true;
                dictr.TotalItemCnt = LoadParameters.Count();
                return dictr;
            }
            return null;
        }

        public void PostLoadParameters(IEnumerable<object[]> paramData)
        {
            // Persists edited rows under the same five column names that FillLoadParameters reads.
            UpdateConfigData(paramData, "ParameterName", "PrefillType", "PrefillField", "Description", "TaskSID");
        }

        public object[][] GetPrefillTasksList()
        {
            // One [SID, Name, TaskTypeSID] row per process task.
            return _processTasks.Select(t => new object[] { t.SID, t.Name, t.TaskTypeSID }).ToList().ToArray();
        }


        /// <summary>
        /// With PDFSource "Task", returns the SID of the newest GeneratedPDF record of the
        /// configured task, judged by CreatedDate; null in every other case.
        /// </summary>
        public string GetPDFTaskAttachmentSID()
        {
            if ((GetConfigVal("PDFSource") as string) == "Task")
            {
                string sTaskSID = GetConfigVal("PDFTask") as string;
                if (!string.IsNullOrEmpty(sTaskSID))
                {
                    Dictionary<string, object> pdfRecord = AllInstanceData.Where(id => (id["TaskSID"] as string == sTaskSID) && (id["Property"] as string == "GeneratedPDF"))
                                   .OrderByDescending(v => (DateTime)v["CreatedDate"]).FirstOrDefault();
                    if (pdfRecord != null)
                    {
                        return pdfRecord["SID"] as string;
                    }

                }
            }

            return null;
        }


        #region "PDF Generation"
        /// <summary>
        /// Returns null without generating when this task already has its generated PDF recorded,
        /// so a repeat call does not produce a second file.
        /// </summary>
        public object[][] GenerateUnsignedPDF()
        {
            if (!string.IsNullOrEmpty(GetGeneratedUnsignedPDFSID()))
            {
                return null;
            }
            return GeneratePDF(false, false);
        }
        /// <summary>
        /// Signed runs always regenerate and are recorded as GeneratedPDF.
        /// </summary>
        public object[][] GenerateSignedPDF()
        {
            return GeneratePDF(true, false);
        }

        /// <summary>
        /// bDocCantFlatten is false on the first attempt and true only on the retry made when
        /// flattening is refused.
        /// </summary>
        private object[][] GeneratePDF(bool bSigned, bool bDocCantFlatten)
        {
            bool bErr = false;
            // Declares the column order that the name/value pairs of AppendToRuntimeData fill.
            SetRuntimeDataAttributes("Property", "ObjectType", "Label", "Value", "DataType", "Ordinal");

            // The output path is the temp folder plus a fresh GUID, for example temp\<guid>, with
            // the metadata written beside it as temp\<guid>_meta.
            string sTempPath = ConfigurationManager.AppSettings["temp_path"];
            string sFileKey = System.Guid.NewGuid().ToString();
            if (string.IsNullOrEmpty(sTempPath))
            {
                sTempPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");
            }

            string fullTempPath = System.IO.Path.Combine(sTempPath, sFileKey);
            
            try
            {
                LoadPDFForm();
                ReplaceParams();
                // Fields are flattened unless KeepEditable holds a value other than "No"; on the
                // retry the flatten is skipped and a FlattenError row is recorded instead.
                if (string.IsNullOrEmpty(_sKeepEditable)||_sKeepEditable == "No")
                {
                    if (bDocCantFlatten)
                    {
                        AppendToRuntimeData("Property", "FlattenError", "ObjectType", "FlattenError", "Label", "Error Locking PDF", "Value",
                        "PDF was generated, but the document could not be locked", "DataType", "String", "Ordinal", 0);
                    }
                    else
                    {
                        _pdfForm.FlattenAllFields();
                    }
                }
                // Saving must come after filling and flattening, and MakeMetaFile reads the size
                // of this saved file, so the two must stay in this order.
                _pdfForm.Save(fullTempPath);
                MakeMetaFile(fullTempPath, sFileKey, _sFileName);
                // An unsigned run with PrintAndSign "Yes" is stored as GeneratedUnsignedPDF, the
                // property GetGeneratedUnsignedPDFSID looks for; every other run is stored as
                // GeneratedPDF.
                string sGeneratedPropertyName = "GeneratedPDF";
                string sPrintAndSign = GetConfigVal("PrintAndSign") as string;
                string sLabel = "PDF Created";
                if (!bSigned)
                {
                    if (sPrintAndSign == "Yes")
                    {
                        sGeneratedPropertyName = "GeneratedUnsignedPDF";
                        sLabel = "PDF Created (unsigned)";
                    }

                }

                // The value is the file key, which links the runtime row to the saved temp file
                // and its metadata.
                AppendToRuntimeData("Property", sGeneratedPropertyName, "ObjectType", sGeneratedPropertyName, "Label", sLabel, "Value", sFileKey, "DataType",
                            "FileAttachment", "Ordinal", 0);

                if (bSigned)
                {
                    AppendToRuntimeData("Property", "SignedBy", "ObjectType", "SignedBy", "Label", "Signed By", "Value", _sSignature, "DataType",
                            "String", "Ordinal", 0);
                }
            }
            catch (System.Exception e)
            {

                // Aspose refuses to flatten in append mode with this message; the recursive call
                // reloads the form and runs the fill again without flattening.
                if (e.Message.Equals("aspose does not support field flattening in append mode.", StringComparison.InvariantCultureIgnoreCase))
                {
                    return GeneratePDF(bSigned, true);
                }

                // Only the exact text "Field not found" is replaced by guidance about mapped
                // fields.
                string _msg = e.Message;
                if (_msg == "Field not found")
                {
                    _msg = "Field not found.  Please check your task configuration to make sure that all mapped fields are in the PDF document.";
                }
                // The error is recorded as a runtime row instead of being rethrown, so the caller
                // still receives the exported rows.
                bErr = true;
                AppendToRuntimeData("Property", "GenerationError", "ObjectType", "GenerationError", "Label", "Error Generating PDF", "Value",
                        _msg, "DataType", "String", "Ordinal", 0);
            }

            // Any error closes the task as Failed, and the error row is still exported. A clean
            // run closes it.
            if (bErr)
            {
                _tsTaskStatus = TaskState.Failed;
            }
            else
            {
                _tsTaskStatus = TaskState.Completed;
            }
            return ((List<object[]>)ExportRuntimeData()).ToArray();


        }

        /// <summary>
        /// Fills every mapped field and expands the file name pattern; errors are thrown to
        /// GeneratePDF, so the true result carries no information. Expects _sFileName to be set.
        /// For example, "Invoice_{Customer}_{UNIQUE}" with Customer "Acme" and sequence 42 becomes
        /// "Invoice_Acme_42".
        /// </summary>
        public bool ReplaceParams()
        {

            if (LoadParameters != null && LoadParameters.Count > 0)
            {

                // The signature field is recognised only when PrintAndSign is "Yes"; otherwise a
                // parameter with that name is filled like any other.
                string signatureField = "";
                var PrintAndSign = GetConfigVal("PrintAndSign") as string;
                if (PrintAndSign == "Yes")
                {
                    signatureField = GetConfigVal("SignatureField") as string;
                }

                for (int i = 0; i < LoadParameters.Count; i++)
                {
                    MappingParameter prefillParam = LoadParameters[i];
                    string sParameterName = prefillParam.ParameterName;
                    // A null value fills as an empty string, which FillTextField skips and
                    // FillField treats as an unchecked checkbox.
                    string sParameterValue = prefillParam.Value != null ? prefillParam.Value.ToString() : string.Empty;
                    // Group parameters take every instance value whose DataSID and TaskSID match,
                    // oldest first; three values for "Item (multiple values)" fill Item_1, Item_2
                    // and Item_3.
                    if (sParameterName.Contains(USE_ITERATOR))
                    {
                        var taskFieldDataItems = AllInstanceData.Where(id => (((id["DataSID"] as string == prefillParam.PrefillField) &&
                             id["TaskSID"] as string == prefillParam.TaskSID))).OrderBy(v => (DateTime)v["CreatedDate"]);
                        for (int jj = 0; jj < taskFieldDataItems.Count(); jj++)
                        {
                            string sParamValue = taskFieldDataItems.ElementAt(jj)["Value"] as string;
                            string sParamName = sParameterName.Replace(USE_ITERATOR, "") + "_" + (jj + 1).ToString();
                            FillField(_pdfForm, sParamName, sParamValue);
                        }
                    }
                    else if ((!string.IsNullOrEmpty(signatureField)) && sParameterName.Equals(signatureField))
                    {
                        // A missing signature image path aborts generation, which GeneratePDF
                        // records as a GenerationError.
                        if (String.IsNullOrEmpty(_sSignatureFilePath))
                        {
                            throw new Exception("Signature File requested but not configured for this user");
                        }
                        _pdfForm.FillImageField(sParameterName, _sSignatureFilePath);
                    }
                    else
                    {
                        // An image fill is tried when Meta2 is at least 32 characters long or the
                        // parameter is the recipient signature mapping, and only if the field is
                        // not a text field.
                        if ((!string.IsNullOrEmpty(prefillParam.Meta2)&&prefillParam.Meta2.Length >= 32) || (prefillParam.PrefillField == "SignatureFileSid"))
                        {
                            if (GetFieldType(_pdfForm, sParameterName) != FieldType.Text)
                            {
                                // Any failure below falls back to filling the text value, so a
                                // missing upload leaves the field as plain text instead of failing
                                // the run.
                                try
                                {
                                    object[][] pdfData = null;
                                    if (prefillParam.PrefillField == "SignatureFileSid")
                                    {
                                        try
                                        {
                                            pdfData = CallServiceAction("iapi.contactsignature", prefillParam.Meta2) as object[][];
                                        }
                                        catch (Exception)
                                        {
                                            // For signature lookups the text is replaced by an
                                            // error message first, so the message is what the
                                            // fallback writes into the field.
                                            sParameterValue = "Error getting signature file for this user.";
                                            throw new System.Exception("No Signature File Found or Error, use text");
                                        }
                                        if (pdfData == null)
                                        {
                                            sParameterValue = "Signature file not configured for this user.";
                                            throw new System.Exception("No Signature File Found, use text");
                                        }
                                    }
                                    else
                                    {
                                        pdfData = CallServiceAction("iapi.instanceattachmentinfo", prefillParam.Meta2) as object[][];
                                    }
                                    if (pdfData == null)
                                    {
                                        //No File attachect, just fill the text (Most likely they didn't upload a file here)
                                        throw new System.Exception("No File Found, use text");
                                    }
                                    Dictionary<string, string> fileDict = pdfData.ToDictionary(fi => fi[0] as string, fi => fi[1] as string);
                                    // The attachment's stored physical path must be resolved to a
                                    // local file path before Aspose can read the image.
                                    string sFilePath = CallServiceAction("iapi.getlocalfilepath", fileDict["physical_path"]) as string;
                                    _pdfForm.FillImageField(sParameterName, sFilePath);
                                }
                                catch (Exception)
                                {
                                    FillField(_pdfForm, sParameterName, sParameterValue);
                                }
                                // The placeholder is replaced here because continue skips the
                                // replacement at the end of the loop body.
                                _sFileName = _sFileName.Replace("{" + sParameterName + "}", sParameterValue);
                                continue;
                            }

                        }
                        // FILE_NAME is not a real form field, but its value still replaces
                        // {FILE_NAME} in the file name below.
                        if (sParameterName != "FILE_NAME")
                        {
                            FillField(_pdfForm, sParameterName, sParameterValue);
                        }
                    }
                    _sFileName = _sFileName.Replace("{" + sParameterName + "}", sParameterValue);
                }
            }
            // Every {UNIQUE} occurrence takes the same next "PDF_ID" sequence number; if the
            // service returns null the placeholder stays in the name.
            if (_sFileName.IndexOf("{UNIQUE}") != -1)
            {
                object nextSequence = CallServiceAction("iapi.nextsequence", "PDF_ID");
                if (nextSequence != null)
                {
                    _sFileName = _sFileName.Replace("{UNIQUE}", nextSequence.ToString());
                }
            }
            return true;
        }

        /// <summary>
        /// Returns Text when the lookup throws before any result. An InvalidNameOrType answer is
        /// retried with the full field name, and any exception leaves the last value obtained.
        /// </summary>
        private FieldType GetFieldType(Form pdfForm, string sFieldName)
        {
            FieldType rVal = FieldType.Text;
            try
            {
                rVal = pdfForm.GetFieldType(sFieldName);
                if (rVal == FieldType.InvalidNameOrType)
                {
                    //Replace the field name, with a root level full field name, and try again
                    string sFKFieldName = pdfForm.GetFullFieldName(sFieldName);
                    if (!string.IsNullOrEmpty(sFKFieldName))
                    {
                        rVal = pdfForm.GetFieldType(sFKFieldName);
                    }

                }
            }
            catch (Exception)
            {
            }
            return rVal;
        }

        /// <summary>
        /// Routes by field type: checkboxes get a boolean and every other type, including unknown
        /// ones, gets text.
        /// </summary>
        private void FillField(Form pdfForm, string sFieldName, string sValue)
        {
            switch (GetFieldType(pdfForm, sFieldName))
            {
                case FieldType.Text:
                    FillTextField(pdfForm, sFieldName, sValue);
                    break;
                case FieldType.CheckBox:
                    //If checkbox, set checked if sParameterValue has some value, else set not checked
                    if (!string.IsNullOrEmpty(sValue))
                    {
                        pdfForm.FillField(sFieldName, true);
                    }
                    else
                    {
                        pdfForm.FillField(sFieldName, false);
                    }
                    break;
                default:
                    FillTextField(pdfForm, sFieldName, sValue);
                    break;

            }
        }

        private void FillTextField(Form pdfForm, string sFieldName, string sValue)
        {
            // Null or empty values leave the field's existing content untouched.
            if(string.IsNullOrEmpty(sValue))
            {
                return;
            }
            //Format tabs
            sValue = sValue.Replace("\t", "     ");
            // Tabs are written as five spaces each before the value is set.
            pdfForm.FillField(sFieldName, sValue);
        }

        /// <summary>
        /// Writes the file metadata as key|value lines to "&lt;path&gt;_meta" and returns the file
        /// key unchanged.
        /// </summary>
        private string MakeMetaFile(string sTempFilePath, string sFileKey, string sFileName)
        {
            // The size is taken from the saved file on disk, so the file must exist.
            FileStream quickLengthFound = File.OpenRead(sTempFilePath);
            long fileSize = quickLengthFound.Length;
            quickLengthFound.Close();
            quickLengthFound.Dispose();

            Dictionary<string, string> fileInfo = new Dictionary<string, string>();
            fileInfo["contenttype"] = "application/pdf";
            fileInfo["length"] = fileSize.ToString();
            fileInfo["key"] = sFileKey;
            fileInfo["temppath"] = sTempFilePath;
            fileInfo["filename"] = sFileName;

            // formatted_filename keeps only letters, digits, underscore, hyphen and dot: "Q1
            // Report (final).pdf" becomes "Q1Reportfinal.pdf".
            Regex outputFilename = new Regex("[a-zA-Z0-9_\\-\\.]*");
            MatchCollection finfo = outputFilename.Matches(sFileName);
            string formattedPart = "";
            foreach (Match m in finfo)
            {
                formattedPart += m.Value;
            }
            fileInfo["formatted_filename"] = formattedPart;
            using (StreamWriter outputFile = new StreamWriter(fileInfo["temppath"] + "_meta"))
            {
                foreach (string key in fileInfo.Keys)
                {
                    outputFile.WriteLine(key + "|" + fileInfo[key]);
                }
                outputFile.Close();
                outputFile.Dispose();
            }


            return sFileKey;
        }
        #endregion

        /// <summary>
        /// With PrintAndSign "Yes", appends name, signature and date mappings to LoadParameters
        /// itself, so ReplaceParams later fills them too. Ordinals continue from the last one:
        /// after ordinal 5, with all three fields configured, they get 6, 7 and 8.
        /// </summary>
        public object[][] GetParameterMappingsWithSignData()
        {
            //Add name, signature and date fields into mapping params, get the mapping params
            string PrintAndSign = GetConfigVal("PrintAndSign") as string;
            if (PrintAndSign == "Yes")
            {
                int pCount = LoadParameters.Any() ? LoadParameters.Last().Ordinal + 1 : 1;
                if (!string.IsNullOrEmpty(GetConfigVal("NameField") as string))
                {
                    MappingParameter nameParam = new MappingParameter();
                    nameParam.ParameterName = GetConfigVal("NameField") as string;
                    nameParam.TaskSID = null;
                    nameParam.Ordinal = pCount++;
                    nameParam.PrefillType = "Task_Recipient";
                    nameParam.PrefillField = "Name";
                    LoadParameters.Add(nameParam);
                }

                if (!string.IsNullOrEmpty(GetConfigVal("SignatureField") as string))
                {

                    MappingParameter signParam = new MappingParameter();
                    signParam.ParameterName = GetConfigVal("SignatureField") as string;
                    signParam.TaskSID = null;
                    signParam.Ordinal = pCount++;
                    signParam.PrefillType = "Task_Recipient";
                    // This PrefillField value is what ReplaceParams checks to fetch the
                    // recipient's signature image.
                    signParam.PrefillField = "SignatureFileSid";
                    LoadParameters.Add(signParam);
                }

                if (!string.IsNullOrEmpty(GetConfigVal("DateField") as string))
                {
                    MappingParameter dateParam = new MappingParameter();
                    dateParam.ParameterName = GetConfigVal("DateField") as string;
                    dateParam.TaskSID = null;
                    dateParam.Ordinal = pCount++;
                    dateParam.PrefillType = "Fixed_Value";
                    // The date is a fixed value whose text is the {TIMESTAMP} token.
                    dateParam.PrefillField = "{TIMESTAMP}";
                    LoadParameters.Add(dateParam);
                }
            }
            return GetParameterMappings(LoadParameters);
        }

        /// <summary>
        /// Offers GeneratedPDF as the single file attachment output that rules can reference.
        /// </summary>
        public object[][] ListRuleOptions()
        {
            return (new object[][]{
                            new object[]{"GeneratedPDF", "Generated PDF", "FileAttachment"}
                        });
        }

        /// <summary>
        /// Returns the status set by the last GeneratePDF; CompleteTaskWithRecips returns the same
        /// value.
        /// </summary>
        public object CompleteTask()
        {
            return _tsTaskStatus;
        }

        public object CompleteTaskWithRecips()
        {
            return _tsTaskStatus;
        }

        /// <summary>
        /// Fixed outcomes that ignore the generation result.
        /// </summary>
        public object CompleteSuccess()
        {
            return TaskState.Completed;
        }

        public object CompleteFail()
        {
            return TaskState.Failed;
        }

        #endregion


    }
