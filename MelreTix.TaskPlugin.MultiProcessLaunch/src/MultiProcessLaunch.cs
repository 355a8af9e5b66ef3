/*
 * Turns a spreadsheet attachment into a batch of launched requests, one for each row whose first
 * cell holds a value, and copies chosen cells into each request's runtime data. Settings arrive
 * through LoadConfigData or the Post methods and are read back by GetGeneralSettings and
 * GetExcelMappings. SaveSettings writes the fields back into config rows. At launch,
 * LaunchRequests reads the first sheet from the bottom row up: LaunchRequest builds each request's
 * name and starts it, GetMappedExcelData pulls every mapped range through ReturnValuesFromSheet,
 * and the result is stored under the row's parent marker. LoadAttachmentInfo must run first,
 * because the workbook reads, the summary entries and CompleteTask's ownership change look up its
 * "physical_path", "key" and "formatted_filename" values.
 */
using Obvetro.Common;
using MelreTix.TaskPlugin.Files;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;

namespace MelreTix.TaskPlugin
{
    public class MultiProcessLaunch : Task_Base
    {
        /// <summary>
        /// One cell mapping. Coordinates holds "sheet|startCell|endCell", and every reader splits
        /// it on '|' and indexes up to the third part, so a value with fewer than two pipes fails
        /// there.
        /// </summary>
        internal class ExcelMapping
        {
            public string Coordinates { get; set; }
            public string QuestionSID { get; set; }
            public string CustomTag { get; set; }
        }
        private string _mappedFormTaskSID;
        /// <summary>
        /// Ordered mappings. In GetMappedExcelData, a mapping's list position becomes its runtime
        /// data index, and its Ordinal is that position + 1.
        /// </summary>
        private List<ExcelMapping> _excelMappings;
        /// <summary>
        /// Sheet names, taken either from config rows through LoadSheetNames or from the workbook
        /// tables through LoadSchemaFromFile.
        /// </summary>
        private IEnumerable<string> _sheets;
        private string _attachmentSID;
        /// <summary>
        /// The value "0" means LaunchRequest takes the client from _sLaunchClientSID instead.
        /// </summary>
        private string _sLaunchClient;
        private string _sLaunchClientSID;
        /// <summary>
        /// The value "0" means LaunchRequest takes the requester from _sLaunchRequesterSID instead.
        /// </summary>
        private string _sLaunchRequester;
        private string _sLaunchRequesterSID;
        private string _sProcessToLaunchSID;
        private string _sRequestName;
        private string _sSkipFirstRow;
        private string _sParentView;
        private string _sSiblingView;
        /// <summary>
        /// Attachment metadata keyed by name and filled by LoadAttachmentInfo; its "physical_path",
        /// "key" and "formatted_filename" entries are looked up directly.
        /// </summary>
        private Dictionary<string, string> _attachmentInfo;
        /// <summary>
        /// Process rows of [name, value]; GetGeneralSettings shows the value of the "Name" row.
        /// </summary>
        private IEnumerable<object[]> _processInfo;

        #region properties
        public string TempFileKey { get; set; }
        public string MappedFormTaskSID
        {
            get
            {
                return _mappedFormTaskSID;
            }
        }
        public string AttachmentSID
        {
            get
            {
                return _attachmentSID;
            }
        }
        /// <summary>
        /// Copies each config value into its field, and keys that are absent or not strings come
        /// out null. The two view settings are the exception: they default to "0" so they can later
        /// be summed as numbers. When HasConfigData is false, the current fields are kept.
        /// </summary>
        public void LoadConfigData(object[][] configData)
        {
            InitializeConfigData(configData);
            if (HasConfigData)
            {
                _mappedFormTaskSID = GetConfigVal("FormReceivingData") as string;
                _attachmentSID = GetConfigVal("SampleSpreadsheetSID") as string;
                _sLaunchClient = GetConfigVal("LaunchClient") as string;
                _sLaunchClientSID = GetConfigVal("ClientSID") as string;
                _sLaunchRequester = GetConfigVal("LaunchRequester") as string;
                _sLaunchRequesterSID = GetConfigVal("RequesterSID") as string;
                _sProcessToLaunchSID = GetConfigVal("ProcessSID") as string;
                _sRequestName = GetConfigVal("RequestName") as string;
                _sSkipFirstRow = GetConfigVal("SkipFirstRow") as string;
                _sParentView = GetConfigVal("ParentView") as string;
                _sSiblingView = GetConfigVal("SiblingView") as string;
                if (string.IsNullOrEmpty(_sParentView))
                {
                    _sParentView = "0";
                }

                if (string.IsNullOrEmpty(_sSiblingView))
                {
                    _sSiblingView = "0";
                }

            }
        }
        public void LoadProcessInfo(IEnumerable<object[]> info)
        {
            _processInfo = info;    
        }
        /// <summary>
        /// Reads the stored configuration, not _sProcessToLaunchSID, so a value posted through
        /// PostGeneralSettings appears here only once the configuration holds it.
        /// </summary>
        public string ProcessToLaunch
        {
            get
            {
                return GetConfigVal("ProcessSID") as string;
            }
        }
        #endregion
        #region Methods (public)
        #region general

        /// <summary>
        /// Builds the settings screen as [key, value] pairs. Most values come straight from
        /// configuration, while Process, Client, Requester and SampleSpreadsheet are display values
        /// taken from loaded state or from a contact search.
        /// </summary>
        public IEnumerable<object[]> GetGeneralSettings()
        {

            var gSettings = new Dictionary<string, object>();
            gSettings.Add("ProcessSID", GetConfigVal("ProcessSID"));
            if (_processInfo != null)
            {
                // The process name is the second element of the first info row whose first element
                // is "Name"; First throws if no such row exists.
                gSettings.Add("Process", _processInfo.Where(i => i[0].ToString() == "Name").Select(i => i[1]).First());
            }

            if(_sLaunchClientSID != null)
            {
                // Searches contacts by GUID and takes the display name from column 2 of the first
                // result row. Both searches run for any non-null SID, including the empty string
                // that PostGeneralSettings stores when no SID is posted.
                object[][] searchParams = new object[][] { new object[] { "CONTACT_GUID" }, new object[] { _sLaunchClientSID } };
                object[][] contacts = CallServiceAction("iapi.contactmultisearch", searchParams) as object[][];
                if(contacts != null)
                {
                    gSettings.Add("Client", contacts[0][2] as string);
                }
            }

            if (_sLaunchRequesterSID != null)
            {
                object[][] searchParams = new object[][] { new object[] { "CONTACT_GUID" }, new object[] { _sLaunchRequesterSID } };
                object[][] contacts = CallServiceAction("iapi.contactmultisearch", searchParams) as object[][];
                if (contacts != null)
                {
                    gSettings.Add("Requester", contacts[0][2] as string);
                }
            }

            gSettings.Add("SampleSpreadsheetSID", GetConfigVal("SampleSpreadsheetSID"));
            gSettings.Add("ClientSID", GetConfigVal("ClientSID"));
            
            gSettings.Add("FormReceivingData", GetConfigVal("FormReceivingData"));
            gSettings.Add("LaunchClient", GetConfigVal("LaunchClient"));
            gSettings.Add("LaunchRequester", GetConfigVal("LaunchRequester"));
            gSettings.Add("RequesterSID", GetConfigVal("RequesterSID"));
            
            gSettings.Add("RequestName", GetConfigVal("RequestName"));
            gSettings.Add("SkipFirstRow", GetConfigVal("SkipFirstRow"));
            gSettings.Add("ParentView", GetConfigVal("ParentView"));
            gSettings.Add("SiblingView", GetConfigVal("SiblingView"));
            // this property is not saved to config history as it isn't configurable
            // but is used at run time.
            if(_attachmentSID != null)
            {
                if(_attachmentInfo != null)
                {
                    gSettings.Add("SampleSpreadsheet", _attachmentInfo["formatted_filename"]);
                }
                else
                {
                    gSettings.Add("SampleSpreadsheet", "Error getting file name");
                }
            }
            
            return gSettings.Select(c => new object[] { c.Key, c.Value }).ToArray();
        }

        /// <summary>
        /// Applies posted [key, value] pairs to the fields, and a repeated key makes ToDictionary
        /// throw. A missing SampleSpreadsheetSID aborts with an error once FormReceivingData has
        /// been applied. Keys that are not posted keep their current values, except ClientSID and
        /// RequesterSID, which are cleared to empty.
        /// </summary>
        public void PostGeneralSettings(IEnumerable<object[]> keyVals)
        {
            var settings = keyVals.ToDictionary(o => o[0].ToString(), o => o[1]);

            if (settings.ContainsKey("FormReceivingData"))
            {
                _mappedFormTaskSID = settings["FormReceivingData"] as string;
            }

            if (settings.ContainsKey("SampleSpreadsheetSID"))
            {
                // When the posted spreadsheet differs from the current attachment, both keys are
                // joined so the ownership update below receives both; for example, posted "b" with
                // current "a" gives "b,a".
                TempFileKey = settings["SampleSpreadsheetSID"] as string;
                if(_attachmentSID != null && _attachmentSID != TempFileKey)
                {
                    TempFileKey = TempFileKey + "," + _attachmentSID;
                }
            }
            else
            {
                throw new Exception("You must upload a valid spreadsheet.");
            }

            if (settings.ContainsKey("SkipFirstRow"))
            {
                _sSkipFirstRow = settings["SkipFirstRow"] as string;
            }

            if (settings.ContainsKey("LaunchClient"))
            {
                _sLaunchClient = settings["LaunchClient"] as string;
            }

            if (settings.ContainsKey("ClientSID"))
            {
                _sLaunchClientSID = settings["ClientSID"] as string;
            }
            else
            {
                _sLaunchClientSID = string.Empty;
            }
            
            if (settings.ContainsKey("LaunchRequester"))
            {
                _sLaunchRequester = settings["LaunchRequester"] as string;
            }
            
            if (settings.ContainsKey("RequesterSID"))
            {
                _sLaunchRequesterSID = settings["RequesterSID"] as string;
            }
            else
            {
                _sLaunchRequesterSID = string.Empty;
            }
            
            if (settings.ContainsKey("ProcessSID"))
            {
                _sProcessToLaunchSID = settings["ProcessSID"] as string;
            }
            
            if (settings.ContainsKey("RequestName"))
            {
                _sRequestName = settings["RequestName"] as string;
            }

            if (settings.ContainsKey("ParentView"))
            {
                _sParentView = settings["ParentView"] as string;
            }

            if (settings.ContainsKey("SiblingView"))
            {
                _sSiblingView = settings["SiblingView"] as string;
            }

            if (!string.IsNullOrEmpty(TempFileKey))
            {
                // The file store connection comes from the "mongo_connection" app setting and is
                // scoped to the current tenant.
                var fileHelper = new Files.Files(ConfigurationManager.AppSettings["mongo_connection"], SharedState.Tenant);

                // Sets the current process task as the owner for the key or keys in TempFileKey.
                var owners = new List<Owner>() { new Owner() { ownerType = "Task", ownerSid = SharedState.ProcessTaskSid } };
                fileHelper.UpdateFileOwners(TempFileKey, owners);
            }
        }

        /// <summary>
        /// Replaces all mappings with rows of [coordinates, question SID, custom tag]. A row
        /// shorter than three elements throws, and non-string cells become null.
        /// </summary>
        public void PostExcelMappings(object[][] excelMappings)
        {
            _excelMappings = (from o in excelMappings
                              select new ExcelMapping()
                              {
                                  Coordinates = o[0] as string,
                                  QuestionSID = o[1] as string,
                                  CustomTag = o[2] as string
                              }).ToList();
        }
        /// <summary>
        /// A null argument leaves the current SID unchanged; a non-string argument sets it to null
        /// through the as cast.
        /// </summary>
        public void UpdateAttachmentSID(object sidData)
        {
            if (sidData != null)
            {
                _attachmentSID = sidData as string;
            }
        }
        /// <summary>
        /// Mappings are read from config only when ConfigSettingExists reports a Coordinates
        /// setting; otherwise _excelMappings keeps its current value.
        /// </summary>
        public void LoadMappings()
        {
            if(HasConfigData && ConfigSettingExists("Coordinates"))
            {
                LoadExcelMappings();
            }
        }
        public void LoadSheets()
        {
            if (HasConfigData && ConfigSettingExists("Sheets"))
            {
                LoadSheetNames();
            }
        }
        /// <summary>
        /// Loads sheet names from config data
        /// </summary>
        public void LoadSheetNames()
        {
            // The query is deferred, so it reads _configData each time _sheets is enumerated
            // rather than copying the names now. Rows without a Sheets value are skipped.
            _sheets = from c in _configData
                      where GetConfigVal("Sheets", c) != null
                      select GetConfigVal("Sheets", c) as string;
        }
        /// <summary>
        /// Returns each sheet name paired with itself. When no names are known but attachment info
        /// is loaded, the workbook is read once to fill _sheets; with neither, the result is null.
        /// </summary>
        public object[][] GetSheets()
        {
            if (_sheets != null)
            {
                return( from s in _sheets
                        select new object[] { s, s }).ToArray();
            }
            else if (_attachmentInfo != null)
            {
                LoadSchemaFromFile();
                return (from s in _sheets
                                      select new object[] { s, s }).ToArray();
            }
                
            return null;
        }
        
        /// <summary>
        /// Returns excel mappings for mapped questions
        /// </summary>
        public object[][] GetExcelMappings()
        {
            // Produces one row for each form question when those are loaded, otherwise one for
            // each task mapping, otherwise one for each stored mapping. Questions without a
            // mapping get nulls in the three cell columns.
            List<object[]> mappings = new List<object[]>();
            if(_formQuestions != null)
            {
                // Matches mappings by question SID, ignoring case, and takes the first match. The
                // last column is the third '|' part of Coordinates, so "Sheet1|B2|B4" yields
                // "Sheet1", "B2" and "B4".
                mappings.AddRange((from q in _formQuestions
                                   let coordinates = (from m in _excelMappings ?? new List<ExcelMapping>()
                                                      where m.QuestionSID != null && m.QuestionSID.Equals(q.SID, StringComparison.OrdinalIgnoreCase)
                                                      select m).FirstOrDefault()
                                   let sheetName = coordinates == null ? null : (coordinates.Coordinates.Split('|')[0])
                                   let cellRange = coordinates == null ? null : (coordinates.Coordinates.Split('|')[1])
                                   let customTag = coordinates == null ? null : (coordinates.Coordinates.Split('|')[2])
                                   select new object[] { q.SID, q.ID, q.Label, sheetName, cellRange, customTag}).ToList());
            }
            else if (_taskMappings != null)
            {
                mappings.AddRange((from q in _taskMappings
                                   let coordinates = (from m in _excelMappings ?? new List<ExcelMapping>()
                                                      where m.QuestionSID != null && m.QuestionSID.Equals(q.SID, StringComparison.OrdinalIgnoreCase)
                                                      select m).FirstOrDefault()
                                   let sheetName = coordinates == null ? null : (coordinates.Coordinates.Split('|')[0])
                                   let cellRange = coordinates == null ? null : (coordinates.Coordinates.Split('|')[1])
                                   let customTag = coordinates == null ? null : (coordinates.Coordinates.Split('|')[2])
                                   select new object[] { q.SID, q.Key, q.Text, sheetName, cellRange, customTag}).ToList());
            }
            else if (_excelMappings != null)
            {
                // Without questions, each row is [custom tag, sheet, start cell, end cell].
                mappings.AddRange((from m in _excelMappings
                                   select new object[] { m.CustomTag, m.Coordinates.Split('|')[0], m.Coordinates.Split('|')[1], m.Coordinates.Split('|')[2] }));
            }

            return mappings.ToArray();
        }
        public void LoadExcelMappings()
        {
            // Builds one mapping for each config row that has a Coordinates value; ToList takes a
            // snapshot, unlike LoadSheetNames.
            _excelMappings = (from c in _configData
                              where GetConfigVal("Coordinates", c) != null
                              select new ExcelMapping
                              {
                                  Coordinates = GetConfigVal("Coordinates", c) as string,
                                  QuestionSID = GetConfigVal("Question ID", c) as string,
                                  CustomTag = GetConfigVal("Custom Tag", c) as string
                              }).ToList();
        }
        /// <summary>
        /// Each row is [name, value]. A duplicate name makes ToDictionary throw, and a null
        /// argument keeps the earlier info.
        /// </summary>
        public void LoadAttachmentInfo(object[][] fileInfo)
        {
            if (fileInfo != null)
            {
                _attachmentInfo = fileInfo.ToDictionary(fi => fi[0] as string, fi => fi[1] as string);
            }
        }
        /// <summary>
        /// Clears the listed config attributes, writes the scalar settings as one entry, then
        /// appends sheet names and mappings with their list index, so the i-th sheet and the i-th
        /// mapping share index i. Returns the exported configuration.
        /// </summary>
        public object[][] SaveSettings()
        {
            // clear out config data
            SetConfigDataAttributes(new string[] { "SampleSpreadsheetSID", "FormReceivingData", "LaunchClient", "LaunchRequester", "ProcessSID", "RequestName", "SkipFirstRow", "RequesterSID", "ClientSID", "ParentView", "SiblingView", "Sheets", "Coordinates", "Question ID", "Custom Tag" });

            // copy configuration to model
            AppendToConfigData(new object[] { 
                                            "SampleSpreadsheetSID", _attachmentSID,
                                            "FormReceivingData", _mappedFormTaskSID,
                                            "LaunchClient", _sLaunchClient,
                                            "LaunchRequester", _sLaunchRequester,
                                            "ProcessSID", _sProcessToLaunchSID,
                                            "RequestName", _sRequestName,
                                            "SkipFirstRow", _sSkipFirstRow,
                                            "RequesterSID", _sLaunchRequesterSID,
                                            "ClientSID", _sLaunchClientSID,
                                            "ParentView", _sParentView,
                                            "SiblingView", _sSiblingView
                                            });
            if(_sheets != null)
            {
                var sheets = _sheets.ToArray();
                for(int i = 0; i < sheets.Length; i++)
                {
                    AppendToConfigData(i, new object[] {"Sheets", sheets[i]});
                }
            }

            if (_excelMappings != null)
            {
                for (int i = 0; i < _excelMappings.Count; i++)
                {
                    AppendToConfigData(i, new object[] { "Coordinates", _excelMappings[i].Coordinates, "Question ID", _excelMappings[i].QuestionSID, "Custom Tag", _excelMappings[i].CustomTag });
                }
            }

            // return updated configuration for saving in model
            return ExportConfigData().ToArray();
        }
        #endregion
        #region excel operations
        
        /// <summary>
        /// Method for loading in the schema, mainly meant to get a listing of the 
        /// worksheets in an attached file
        /// </summary>
        private string[] LoadSchemaFromFile()
        {
            string[] schemaTables = null;
            var conn = GetOleConnection(_attachmentInfo["physical_path"]);
            // Every sheet of the workbook, named as ACE names it, is offered as a sheet choice.
            if (conn.Tables.Count > 0)
            {
                // Sheet order follows table order, and the array also replaces _sheets. When the
                // workbook has no tables, the method returns null and leaves _sheets unchanged.
                schemaTables = new string[conn.Tables.Count];
                int i = 0;
                foreach (DataTable row in conn.Tables)
                {
                    schemaTables[i] = row.TableName;
                    i++;
                }

                _sheets = schemaTables;
            }

            return schemaTables;
        }
        /// <summary>
        /// returns connection for excel 
        /// </summary>
        private DataSet GetOleConnection(string filePath)
        {
            // Paths containing "temp" in any case are read directly; any other path is first
            // resolved by the "iapi.getlocalfilepath" service, so "C:\Temp\book.xlsx" skips that
            // call. Each call reads the workbook anew, so every sheet lookup and every range read
            // re-reads the file.
            var localPath = filePath;
            if(!filePath.ToLowerInvariant().Contains("temp"))
            {
                localPath = CallServiceAction("iapi.getlocalfilepath", filePath) as string;
            }
            return ReadWorkbook(localPath);
        }
        /// <summary>
        /// Returns an empty array when no ProcessSID is configured. Otherwise it maps each row
        /// [SID, name, type SID, type name, mode] to a task, keeps those whose type SID equals the
        /// fixed type identifier (ignoring case), and returns [SID, name, type SID] for each.
        /// </summary>
        public object GetLaunchedFormTaskList(object[][] passedTaskData)
        {
            if (string.IsNullOrEmpty(GetConfigVal("ProcessSID") as string))
            {
                return new List<object[]>(0).ToArray();
            }
            else
            {
                return (from t in passedTaskData.Select(o => new Task { SID = o[0] as string, Name = o[1] as string, TaskTypeSID = o[2] as string, TaskTypeName = o[3] as string, ExecutionMode = o[4] as string }).ToList()
                        where t.TaskTypeSID.Equals("b5aa194f-6a24-4c3e-949b-327413961ae8", StringComparison.OrdinalIgnoreCase)
                        select new object[] { t.SID, t.Name, t.TaskTypeSID }).ToList().ToArray();
            }
        }

        /// <summary>
        /// Reads at row 1, which leaves the cell references exactly as written.
        /// </summary>
        public object[][] ReturnValuesFromSheet(object coordinates)
        {
            return ReturnValuesFromSheet(coordinates, 1);
        }

        public object[][] ReturnValuesFromSheet(object coordinates, int iRow)
        {
            // coordinates is either a "sheet|start|end" string or a jagged array whose [0][0]
            // holds that string.
            string[] sheetParams = (coordinates.GetType() == typeof(string) ? coordinates as string : (coordinates as object[][])[0][0] as string).Split('|');
            string sheetName = sheetParams[0];
            string cellRange1 = sheetParams[1];
            string cellRange2 = sheetParams[2];
            // Every '1' character in both references is replaced by the row number, so references
            // are written against row 1; for example, "B1" with iRow 7 becomes "B7".
            cellRange1 = cellRange1.Replace("1", iRow.ToString());
            cellRange2 = cellRange2.Replace("1", iRow.ToString());
            
            DataTable myData = LoadSpecifiedSheet(_attachmentInfo["physical_path"], sheetName);

            List<object[]> data = new List<object[]>();

            int x_index = 0;
            int y_index_start = 0;
            int x_index_end = 0;
            int y_index = 0;

            // Letters give a zero-based column in base 26, so "A" is 0, "B" is 1 and "AB" is
            // (0+1)*26+1 = 27. Digits are gathered into the row, whose table index is the number
            // minus one; "C5" gives column 2 and row index 4.
            char[] chars = cellRange1.ToUpper().ToCharArray();
            int i_number;
            int charCount = 1;
            string numbers = string.Empty;
            foreach (char c in chars)
            {
                if (!int.TryParse(c.ToString(), out i_number) && y_index_start == 0)
                {
                    x_index = (charCount == 1 ? 0 : (x_index + 1) * 26) + (c - 65);
                    charCount++;
                }
                else if(int.TryParse(c.ToString(), out i_number))
                {
                    numbers += c.ToString();
                }
            }

            if (numbers != string.Empty)
            {
                y_index_start = int.Parse(numbers) - 1;
            }

            x_index_end = 0;
            y_index = 0;
            i_number = 0;
            charCount = 1;
            numbers = string.Empty;
            // Parses the end reference the same way, putting its column into y_index and its row
            // into x_index_end. So x_index and y_index bound the columns, and y_index_start and
            // x_index_end bound the rows.
            foreach (char c in cellRange2.ToUpper().ToCharArray())
            {
                if (!int.TryParse(c.ToString(), out i_number) && x_index_end == 0)
                {
                    y_index = (charCount == 1 ? 0 : (y_index + 1) * 26) + (c - 65);
                    charCount++;
                }
                else if (int.TryParse(c.ToString(), out i_number))
                {
                    numbers += c.ToString();
                }
            }

            if (numbers != string.Empty)
            {
                x_index_end = int.Parse(numbers) - 1;
            }
            else
            {
                // An end reference with no digits, such as an empty third part, is marked here and
                // collapses below to the single start cell.
                x_index_end = -1;
            }

            if(x_index_end == -1)
            {
                x_index_end = y_index_start;
                y_index = x_index;
            }
            // Reads column by column, and row by row within each column, so "A2" to "B3" yields
            // A2, A3, B2, B3 as one-element rows. Cells outside the table throw and are dropped by
            // the empty catch, and database nulls come through as empty strings.
            for (int y = x_index; y <= y_index; y++)
            {
                for (int x = y_index_start; x <= x_index_end; x++)
                {
                    try
                    {
                        var newRow = myData.Rows[x][y];
                        if (newRow != null)
                        {
                            data.Add(new object[] { newRow.ToString() });
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return data.ToArray();
        }
        private DataTable LoadFirstSheet(string filePath)
        {
            // Tables[0] throws when the workbook has no tables.
            var conn = GetOleConnection(filePath);

            // The first sheet decides which sheet is used to launch requests.
            string tableName = conn.Tables[0].TableName;

            return LoadSpecifiedSheet(filePath, tableName);
        }
        private DataTable LoadSpecifiedSheet(string filePath, string sheetName)
        {
            var conn = GetOleConnection(filePath);
            // As ACE's "select * from [sheet]": the named sheet, and an error for a name the
            // workbook lacks.
            DataTable mydata = conn.Tables[sheetName ?? string.Empty];
            if (mydata == null)
            {
                throw new Exception("The workbook has no sheet " + sheetName);
            }

            return mydata;
        }
        #endregion
        #region launching
        public void LaunchRequests()
        {
            // The sheet is read before the mappings are checked, so even a missing mapping list
            // costs a workbook read.
            DataTable data = LoadFirstSheet(_attachmentInfo["physical_path"]);

            if (_excelMappings == null)
            {
                throw new Exception("No mappings set.  Will not launch requests.");
            }

            if (data == null || data.Rows.Count < 1)
            {
                throw new Exception("No data found, no requests will be launched");
            }
            
            int startingRow = 0;
            // Only the exact string "Yes" skips table row 0.
            if(GetConfigVal("SkipFirstRow") as string == "Yes")
            {
                startingRow = 1;
            }
            int iRequestCount = 0;

            // Rows run from last to first, so the starting row is handled last. It alone gets the
            // "USETHISIRT" marker and the summary entries, and by then iRequestCount holds the
            // total launched. For example, with 5 rows and SkipFirstRow "Yes", indexes 4 down to 1
            // launch and index 1 comes last with a count of 4. If the starting row's first cell is
            // empty, no row gets the marker or the summary.
            for(int i = data.Rows.Count - 1; i >= startingRow; i--)
            {
                // A row is launched and counted only when its first cell passes this null and
                // database-null check; the other columns are not checked.
                var firstCell = data.Rows[i][0];

                if(firstCell != null && firstCell != DBNull.Value)
                {
                    iRequestCount++;
                    // Every other row gets a fresh GUID as its parent marker, and that marker also
                    // keys its stored runtime data.
                    string sParentSID = Guid.NewGuid().ToString();
                    if(i == startingRow)
                    {
                        sParentSID = "USETHISIRT";
                    }
                    // Passes the one-based row number that ReturnValuesFromSheet expects, so index
                    // 4 becomes row 5.
                    string sRequestSID = LaunchRequest(i + 1, sParentSID);

                    object[][] runtimeData = GetMappedExcelData(i + 1, sParentSID, iRequestCount, i == startingRow);
                    object[] args = new object[] { sParentSID, runtimeData };
                    // Stores the runtime data before "iapi.evaluateinstance" runs on the new
                    // request.
                    CallServiceAction("iapi.storeruntimedata", args);
                    CallServiceAction("iapi.evaluateinstance", sRequestSID);

                }
                
            }
        }

        /// <summary>
        /// Picks the client and requester, fills the name template from the row, launches through
        /// "iapi.launchrequest" and returns the result as a string.
        /// </summary>
        private string LaunchRequest(int iRow, string sParentIRT)
        {
            string clientSID = _sLaunchClient;
            string requesterSID = _sLaunchRequester;
            if ("0" == _sLaunchClient)
            {
                clientSID = _sLaunchClientSID;
            }
            if ("0" == _sLaunchRequester)
            {
                requesterSID = _sLaunchRequesterSID;
            }
            string requestName = GetConfigVal("RequestName") as string;
            // Each "{sheet|start|end}" placeholder is replaced by that range's values for this
            // row, joined by commas; "Order {Sheet1|A1|}" on row 3 reads A3. The loop stops when
            // no "{" comes before a "}", and a null RequestName fails at IndexOf.
            int iStart = requestName.IndexOf("{");
            int iEnd = requestName.IndexOf("}");
            while (iStart >= 0 && iEnd > iStart)
            {
                string parameter = requestName.Substring(iStart + 1, iEnd - iStart - 1);
                var replacements = ReturnValuesFromSheet(parameter, iRow);
                string sValue = String.Join(",", replacements.Select(r => r[0].ToString()).ToArray());
                requestName = requestName.Replace("{" + parameter + "}", sValue);
                iStart = requestName.IndexOf("{");
                iEnd = requestName.IndexOf("}");
            }

            Dictionary<string, object> info = new Dictionary<string, object>();
            info.Add("ProcessSID", GetConfigVal("ProcessSID"));
            info.Add("RequestName", requestName);
            info.Add("ClientGuid", clientSID);
            info.Add("RequesterGuid", requesterSID);
            info.Add("ParentRequestSID", "9E04CBB6-67F2-439D-8EF3-D7C304929096");
            info.Add("ParentIRTSID", sParentIRT);
            // Parses the parent and sibling view values as integers, counting empty as 0, and sums
            // them, so "1" and "2" give "3". A non-numeric value makes int.Parse throw.
            int viewValue = int.Parse(string.IsNullOrEmpty(GetConfigVal("ParentView") as string) ? "0" : GetConfigVal("ParentView") as string);
            viewValue += int.Parse(string.IsNullOrEmpty(GetConfigVal("SiblingView") as string) ? "0" : GetConfigVal("SiblingView") as string);
            info.Add("ViewPermissions", viewValue.ToString());

            return CallServiceAction("iapi.launchrequest", info).ToString();
        }

        /// <summary>
        /// Rebuilds the runtime data for one row. The attribute set depends on whether task
        /// mappings are loaded, and each mapping adds one entry at its list index with its range's
        /// values joined by commas. Every mapping's QuestionSID must match a loaded task mapping or
        /// form question, because the matched item is dereferenced.
        /// </summary>
        public object[][] GetMappedExcelData(int iRow, string sParentSID, int iRowCount, bool bLastRow)
        {
            _runtimeDataToExport = null;
            if (_taskMappings != null)
            {
                SetRuntimeDataAttributes(new string[] { "DataSID", "DataClientID", "Property", "Label", "Value", "MetaValue1", "DataType", "QuestionType", "Ordinal", "ObjectSID"});

            }
            else
            {
                SetRuntimeDataAttributes(new string[] { "DataSID", "DataClientID", "DataID", "Label", "ObjectType", "Property", "Value", "MetaValue1", "DataType", "Ordinal", "ObjectSID" });
            }
            int count = 0;
            _excelMappings.ForEach(em =>
                {
                    var values = ReturnValuesFromSheet(em.Coordinates, iRow);
                    string formValue = String.Join(",", values.Select(r => r[0].ToString()).ToArray());

                    if (_taskMappings != null)
                    {
                        var tm = _taskMappings.Where(qu => qu.SID.Equals(em.QuestionSID, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        AppendToRuntimeData(count,
                            new object[] { "DataSID", tm.SID, "Property", tm.Key, "DataClientID", tm.QuestionID, "Label", tm.Text, "Value", formValue, "MetaValue1", em.Coordinates, "DataType", tm.DataType, "Ordinal", count + 1 });
                    }
                    else
                    {
                        var q = _formQuestions.Where(qu => qu.SID.Equals(em.QuestionSID, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        AppendToRuntimeData(count,
                            new object[] { "DataSID", q.SID, "DataClientID", q.ClientID, "DataID", q.ID, "Label", q.Label, "ObjectType", "Form", "Property", "Form Data", "Value", formValue, "MetaValue1", em.Coordinates, "DataType", QuestionToDataType(q.QuestionType), "Ordinal", count + 1, "ObjectSID", _mappedFormTaskSID });
                    }
                    count++;
                });
            
            // On the last row, two more entries follow at count and count + 1, so with three
            // mappings they sit at 3 and 4. CompleteTask later finds the file entry by its
            // "FileAttachment" type.
            if (bLastRow)
            {
                AppendToRuntimeData(count,
                    new object[] { "Property", "Excel File", "ObjectSID", _attachmentInfo["key"], "Value", _attachmentInfo["key"], "MetaValue1", _attachmentInfo["formatted_filename"], "DataType", "FileAttachment"});
                AppendToRuntimeData(count + 1,
                    new object[] { "Property", "Number of requests launched", "Value", iRowCount.ToString(), "DataType", "String" });
            }

            return ExportRuntimeData().ToArray();
        }
        #endregion
        /// <summary>
        /// Finds the first instance data entry typed "FileAttachment" and makes it the owner of the
        /// attachment file, so attachment info must be loaded by then. Returns Completed even when
        /// no such entry is found.
        /// </summary>
        public object CompleteTask()
        {
            string instanceAttachmentKey = null;
            var attachmentData = AllInstanceData.FirstOrDefault(x => x.ContainsKey("DataType") && x["DataType"]?.ToString() == "FileAttachment");
            if (attachmentData != null && attachmentData.ContainsKey("SID"))
            {
                instanceAttachmentKey = attachmentData["SID"]?.ToString();
                var fileHelper = new Files.Files(ConfigurationManager.AppSettings["mongo_connection"], SharedState.Tenant);
                var owners = new List<Owner>() { new Owner() { ownerType = "InstanceData", ownerSid = instanceAttachmentKey } };
                fileHelper.UpdateFileOwners(_attachmentInfo["key"], owners);
            }

            return TaskState.Completed;
        }
        #endregion
    }
}
