/*
 * Moves spreadsheet cell values into form question data for a task plugin. Saved config rows are
 * loaded into _excelMappings and _sheets, edits come back through the Post methods, and
 * SaveSettings writes everything out again. The Get methods turn the same mapping list into grids
 * of object arrays. At run time SaveMappedExcelData or its V7 variant resolves each mapping's
 * "sheet|from|to" coordinates against the workbook in _attachmentInfo, so LoadAttachmentInfo must
 * run first. Each variant appends one row per mapping plus a row for the file, and CompleteTask
 * then gives the file to the instance data row that recorded it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using System.Transactions;
using System.Configuration;
using Obvetro.Common;
using System.Data;
using MelreTix.TaskPlugin;
using MelreTix.TaskPlugin.Files;

public partial class ExcelImport
{
    /// <summary>
    /// Set by LoadConfigData or PostTaskSettings. ListRuleOptions7 reports it on every row.
    /// </summary>
    public string MappedFormSID { get { return _mappedFormSID; } }
    public string AttachmentSID { get { return _attachmentSID; } }
    /// <summary>
    /// Comma-joined file keys whose owner PostTaskSettings sets to this task. It keeps its earlier
    /// value when a call brings no AttachmentSID.
    /// </summary>
    public string TempFileKey { get; set; }

    /// <summary>
    /// When no config rows are present, both IDs keep their current values.
    /// </summary>
    public void LoadConfigData(object[][] configData)
    {
        InitializeConfigData(configData);

        if (HasConfigData)
        {
            _mappedFormSID = GetConfigVal("Form ID") as string;
            _attachmentSID = GetConfigVal("Template Attachment") as string;
        }
    }

    /// <summary>
    /// Only acts when the saved config has a Sheets column; otherwise _sheets is left as it is.
    /// </summary>
    public void LoadSheets()
    {
        if (HasConfigData && ConfigSettingExists("Sheets"))
        {
            LoadSheetNames();
        }
    }

    public void LoadMappings()
    {
        if (HasConfigData && ConfigSettingExists("Coordinates"))
        {
            LoadExcelMappings();
        }
    }

    /// <summary>
    /// Uses the same check as LoadMappings, but also reads the label, type and mapping ID columns.
    /// It replaces any mappings loaded before.
    /// </summary>
    public void LoadPFMappings()
    {
        if (HasConfigData && ConfigSettingExists("Coordinates"))
        {
            LoadPFExcelMappings();
        }
    }

    /// <summary>
    /// Expects [name, value] rows. The keys read later are "physical_path", "formatted_filename"
    /// and "key". A null argument keeps the previous info, and duplicate names make ToDictionary
    /// throw.
    /// </summary>
    public void LoadAttachmentInfo(object[][] fileInfo)
    {
        if (fileInfo != null)
        {
            _attachmentInfo = fileInfo.ToDictionary(fi => fi[0] as string, fi => fi[1] as string);
        }
    }

    /// <summary>
    /// Builds one mapping per config row that has Coordinates, so rows holding only sheet names or
    /// top-level IDs are skipped. Label, type and mapping ID stay null here.
    /// </summary>
    public void LoadExcelMappings()
    {
        _excelMappings = _configData.Where(c => GetConfigVal("Coordinates", c) != null)
                                    .Select(c => new ExcelMapping()
                                    {
                                        Coordinates = GetConfigVal("Coordinates", c) as string,
                                        QuestionSID = GetConfigVal("Question ID", c) as string,
                                        CustomTag = GetConfigVal("Custom Tag", c) as string

                                    }).ToList();
    }

    public void LoadPFExcelMappings()
    {
        _excelMappings = _configData.Where(c => GetConfigVal("Coordinates", c) != null)
                                    .Select(c => new ExcelMapping()
                                    {
                                        Coordinates = GetConfigVal("Coordinates", c) as string,
                                        QuestionSID = GetConfigVal("Question ID", c) as string,
                                        CustomTag = GetConfigVal("Custom Tag", c) as string,
                                        QuestionLabel = GetConfigVal("QuestionLabel", c) as string,
                                        QuestionType = GetConfigVal("QuestionType", c) as string,
                                        MappingSID = GetConfigVal("MappingSID", c) as string,
                                    }).ToList();


    }

    /// <summary>
    /// Returns [question ID, custom tag, sheet, top-left cell] for each mapping, without the
    /// bottom-right part. With no mappings the result is an empty array, not null.
    /// </summary>
    public object[][] GetQueryMappings7()
    {
        var qryMappings = new List<object[]>();
        if (_excelMappings != null)
        {
            qryMappings.AddRange(_excelMappings.Select(m =>
                            new object[] { m.QuestionSID, m.CustomTag, m.Coordinates.Split('|')[0], m.Coordinates.Split('|')[1] }));
        }
        return qryMappings.ToArray();
    }

    /// <summary>
    /// The names are not copied here. The Where/Select query runs again over _configData each time
    /// _sheets is enumerated.
    /// </summary>
    public void LoadSheetNames()
    {
        _sheets = _configData.Where(c => GetConfigVal("Sheets", c) != null)
                             .Select(c => GetConfigVal("Sheets", c) as string);
    }

    /// <summary>
    /// Rows are [key, value]. FormSID is required, plus either an uploaded AttachmentSID in this
    /// call or a template already held in _attachmentSID; otherwise the same error is thrown in
    /// both cases. Duplicate keys make ToDictionary throw.
    /// </summary>
    public void PostTaskSettings(object[][] taskSettings)
    {
        var taskSettingData = taskSettings.ToDictionary( o => o[0].ToString(), o => o[1]);
        if (taskSettingData.ContainsKey("FormSID"))
        {
            if (taskSettingData.ContainsKey("AttachmentSID") || _attachmentSID != null)
            {
                _mappedFormSID = taskSettingData["FormSID"] as string;
                if (taskSettingData.ContainsKey("AttachmentSID"))
                {
                    TempFileKey = taskSettingData["AttachmentSID"] as string;
                    if (_attachmentSID != null)
                    {
                        // Both keys are joined so both files get the task owner; for example,
                        // upload "u1" and template "t1" give "u1,t1".
                        TempFileKey = TempFileKey + "," + _attachmentSID;
                    }
                }
            }
            else
            {
                throw new Exception("You must upload a valid spreadsheet and/or select a form for data mapping.");
            }
        }
        else
        {
            throw new Exception("You must upload a valid spreadsheet and/or select a form for data mapping.");
        }

        // Only reached after validation. With no upload in this call or an earlier one the key is
        // empty and no owners change.
        if (!String.IsNullOrEmpty(TempFileKey))
        {
            Files files = new Files(ConfigurationManager.AppSettings["mongo_connection"], SharedState.Tenant);
            var fw = new List<Owner>()
            {
                new Owner()
                {
                   ownerType = "Task",
                   ownerSid = SharedState.ProcessTaskSid
                }
            };
            files.UpdateFileOwners(TempFileKey, fw);
        }
    }

    /// <summary>
    /// A null value leaves the template ID unchanged, while a non-string value sets it to null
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
    /// Replaces the whole list with [coordinates, question ID, custom tag] rows. Label, type and
    /// mapping ID are left null.
    /// </summary>
    public void PostExcelMappings(object[][] excelMappings)
    {
        _excelMappings = excelMappings.Select(o => new ExcelMapping()
        {
            Coordinates = o[0] as string,
            QuestionSID = o[1] as string,
            CustomTag = o[2] as string
        }).ToList();
    }

    /// <summary>
    /// Reads six-column rows. The question ID goes through ToString, so non-string IDs are kept and
    /// null becomes an empty string. A row without a mapping ID gets a new GUID, which SaveSettings
    /// then writes, so later loads keep the same ID.
    /// </summary>
    public void PostPFExcelMappings(object[][] excelMappings)
    {
        _excelMappings = excelMappings.Select(o => new ExcelMapping()
        {
            Coordinates = o[0] as string,
            QuestionSID = (o[1] != null)? o[1].ToString(): "",
            CustomTag = o[2] as string,
            QuestionLabel = o[3] as string,
            QuestionType = o[4] as string,
            MappingSID = String.IsNullOrEmpty( o[5] as string ) ? Guid.NewGuid().ToString()  : o[5] as string,
        }).ToList();
    }

    /// <summary>
    /// Entries are added only when a template is set; otherwise the result is an empty array.
    /// SelectedForm is "Category - Name" from the form properties, so "HR" and "Intake" give "HR -
    /// Intake". A missing key throws, and a null value becomes empty.
    /// </summary>
    public object[][] GetConfigSettings()
    {
        var configData = new Dictionary<string, object>();
        if (_attachmentSID != null)
        {
            configData.Add("SelectedForm", ((Dictionary<string, object>)_formProperties)["Category"]?.ToString() + " - " + ((Dictionary<string, object>)_formProperties)["Name"]?.ToString());
            configData.Add("FormSID", _mappedFormSID);
            configData.Add("AttachmentSID", _attachmentSID);
            if (_attachmentInfo != null)
            {
                // Needs "formatted_filename" from LoadAttachmentInfo, or the dictionary indexer
                // throws.
                configData.Add("AttachmentName", _attachmentInfo["formatted_filename"]);
            }
            else
            {
                configData.Add("AttachmentName", "Error getting file name");
            }
        }
        return configData.Select(o => new object[] { o.Key, o.Value }).ToArray();
    }
    /// <summary>
    /// Rows are [name, name]. Sheets held from config come first; otherwise the workbook's tables
    /// are read and cached in _sheets. Returns null when there are neither sheets nor attachment
    /// info.
    /// </summary>
    public object[][] GetSheets()
    {
        if (_sheets != null)
        {
            return _sheets.Select(s => new object[] { s, s }).ToArray();
        }
        else if (_attachmentInfo != null)
        {
            LoadSchemaFromFile();
            return _sheets.Select(s => new object[] { s, s }).ToArray();
        }
        return null;
    }

    /// <summary>
    /// Six columns: question ID, custom tag, the three coordinate parts and the mapping ID.
    /// Coordinates need at least three pipe-separated parts, or the Split indexing throws.
    /// </summary>
    public object[][] GetPFExcelMappings()
    {
        var qryMappings = new List<object[]>();
        if (_excelMappings != null)
        {
            qryMappings.AddRange(_excelMappings.Select(m =>
                            new object[] { m.QuestionSID, m.CustomTag, m.Coordinates.Split('|')[0], m.Coordinates.Split('|')[1], m.Coordinates.Split('|')[2], m.MappingSID }));

        }
        return qryMappings.ToArray();
    }


    /// <summary>
    /// With form questions, returns one row per question (SID, ID, label, then the three coordinate
    /// parts), so unmapped questions are listed too, with nulls. Without questions it lists the
    /// mappings by custom tag instead.
    /// </summary>
    public object[][] GetExcelMappings()
    {
        var qryMappings = new List<object[]>();
        if (_formQuestions != null)
        {
            qryMappings.AddRange(_formQuestions.Select(q =>
            {
                string coordinates = null;
                string formatting = null;
                string maxRows = null;
                if (_excelMappings != null)
                {
                    // Only the first mapping for a question is used. A mapping with no question ID
                    // (a custom tag only) matches no question.
                    var mapping = _excelMappings.Where(m => m.QuestionSID != null && m.QuestionSID.Equals(q.SID, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (mapping != null)
                    {
                        var coords = mapping.Coordinates.Split('|');
                        coordinates = coords[0];
                        formatting = coords[1];
                        maxRows = coords[2];
                    }
                }
                return new object[] { q.SID, q.ID, q.Label,coordinates, formatting, maxRows };
            }));
        }
        else if (_excelMappings != null)
        {
            // Custom-tag rows have four columns instead of six and carry no question ID.
            qryMappings.AddRange(_excelMappings.Select(m =>
                            new object[] { m.CustomTag, m.Coordinates.Split('|')[0], m.Coordinates.Split('|')[1], m.Coordinates.Split('|')[2] }));
        }

        return qryMappings.ToArray();
    }

    /// <summary>
    /// The check is a case-insensitive substring test, so "C:\Temp\book.xlsx" is read as it is, and
    /// any other path is first resolved through the service action.
    /// </summary>
    private DataSet GetOleConnection(string filePath)
    {
        var fileLoc = filePath;
        if (!filePath.ToLowerInvariant().Contains("temp"))
        {
            //If the file path is not a temp directory then it's in the cloud storage and we need to copy it to a local directory first
            fileLoc = CallServiceAction("iapi.getlocalfilepath", filePath) as string;
        }
        return ReadWorkbook(fileLoc);
    }

    /// <summary>
    /// Sheet names follow the DataSet's table order. With no tables, _sheets is left as it was and
    /// null is returned.
    /// </summary>
    private string[] LoadSchemaFromFile()
    {
        string[] worksheets = null;
        var conn = GetOleConnection(_attachmentInfo["physical_path"]);
        // The table names are the sheet names as ACE reports them, and these are the names later
        // used in the sheet part of the coordinates.
        if (conn.Tables.Count > 0)
        {
            worksheets = new string[conn.Tables.Count];
            int i = 0;
            foreach (DataTable dr in conn.Tables)
            {
                worksheets[i] = dr.TableName;
                i++;
            }
            _sheets = worksheets;
        }
        return worksheets;
    }

    /// <summary>
    /// Coordinates are "sheet|from|to", passed either as that string or as a jagged array holding
    /// it at [0][0]. Cells are read column by column, top to bottom within each column, so
    /// "Data|B2|C3" yields B2, B3, C2, C3.
    /// </summary>
    public object[][] ReturnValuesFromSheet(object coordinates)
    {
        var firstMapping = (coordinates.GetType() == typeof(String)) ? (coordinates as string) : (coordinates as object[][])[0][0] as string;
        var mappingParts = firstMapping.Split('|');
        var sheetName = mappingParts[0];
        var tlCoords = mappingParts[1];
        var brCoords = mappingParts[2];
        var sheetData = LoadSpecifiedSheet(_attachmentInfo["physical_path"], sheetName);

        List<object[]> results = new List<object[]>();
        int fromColOrd = 0;
        int fromRowOrd = 0;
        int toColOrd = 0;
        int toRowOrd = 0;
        // Letters build the column and digits the row; for example, "b12" becomes "B12", giving
        // column 1 and row string "12".
        char[] fromChars = tlCoords.ToUpper().ToCharArray();
        int integerCheck = 0;
        int shiftCount = 1;
        string rowString = string.Empty;
        foreach (var c in fromChars)
        {
            // fromRowOrd is set only after the loop, so it is still 0 here and every letter counts
            // toward the column, wherever it stands.
            if (!int.TryParse(c.ToString(), out integerCheck) && fromRowOrd == 0)
            {
                // Letters are read as a base-26 column name with 'A' counting as 0, so "A" gives
                // 0, "Z" gives 25 and "AA" gives 26.
                fromColOrd = (shiftCount == 1 ? 0 : (fromColOrd + 1) * 26) + (c - 65);
                shiftCount++;
            }
            else if(int.TryParse(c.ToString(), out integerCheck))
            {
                rowString += c.ToString();
            }
        }

        if (rowString != string.Empty)
        {
            // Row numbers become zero-based DataTable indices, so "12" gives 11. Without digits
            // the start row stays 0.
            fromRowOrd = int.Parse(rowString) - 1;
        }

        toRowOrd = 0;
        toColOrd = 0;
        integerCheck = 0;
        shiftCount = 1;
        rowString = string.Empty;
        char[] toChars = brCoords.ToUpper().ToCharArray();

        foreach (var c in toChars)
        {
            if (!int.TryParse(c.ToString(), out integerCheck) && toRowOrd == 0)
            {
                toColOrd = (shiftCount == 1 ? 0 : (toColOrd + 1) * 26) + (c - 65);
                shiftCount++;
            }
            else if (int.TryParse(c.ToString(), out integerCheck))
            {
                rowString += c.ToString();
            }
        }
        if (rowString != string.Empty)
        {
            toRowOrd = int.Parse(rowString) - 1;
        }
        else
        {
            // An end part with no digits, including an empty one, marks a single cell.
            toRowOrd = -1;
        }

        // Both bounds fall back to the start cell, so "Data|C3|" reads C3 alone and any letters in
        // the end part are ignored.
        if (toRowOrd == -1)
        {
            toRowOrd = fromRowOrd;
            toColOrd = fromColOrd;
        }

        for (int i = fromColOrd; i <= toColOrd; i++)
        {
            for (int j = fromRowOrd; j <= toRowOrd; j++)
            {
                // Indices beyond the table's rows or columns throw and are skipped, so a range
                // larger than the data returns only the cells that exist. A DBNull cell is not
                // null and is added as an empty string.
                try
                {
                    var cellData = sheetData.Rows[j][i];
                    if (cellData != null)
                    {
                        results.Add(new object[] { cellData.ToString() });
                    }
                }
                catch
                {

                }
            }
        }

        return results.ToArray();
    }

    /// <summary>
    /// Each call reads the workbook again through GetOleConnection.
    /// </summary>
    private DataTable LoadSpecifiedSheet(string filePath, string sheetName)
    {
        var conn = GetOleConnection(filePath);
        // As ACE's "select * from [sheet]": the named sheet, and an error for a name the workbook
        // lacks.
        DataTable dtexcel = conn.Tables[sheetName];
        if (dtexcel == null)
        {
            throw new Exception("The workbook has no sheet " + sheetName);
        }
        return dtexcel;
    }

    /// <summary>
    /// Writes under the same keys that LoadConfigData, LoadSheetNames and LoadPFExcelMappings read,
    /// so a later load can restore the form, template, sheets and mappings.
    /// </summary>
    public object[][] SaveSettings()
    {
        SetConfigDataAttributes(new string[] { "Form ID", "Template Attachment", "Sheets", "Coordinates", "Question ID", "Custom Tag", "QuestionLabel", "QuestionType", "MappingSID" });
        AppendToConfigData(new object[] { "Template Attachment", _attachmentSID, "Form ID", _mappedFormSID });
        if (_sheets != null)
        {
            // Copied to an array before appending, since _sheets may be a query over the config
            // data being written.
            var sheets = _sheets.ToArray();
            for (int i = 0; i < sheets.Length; i++)
            {
                // Sheet i and mapping i are passed the same row index i.
                AppendToConfigData(i, new object[] { "Sheets", sheets[i] });
            }
        }
        if (_excelMappings != null)
        {
            for (int i = 0 ; i < _excelMappings.Count; i++)
            {
                AppendToConfigData(i, new object[] { "Coordinates", _excelMappings[i].Coordinates, "Question ID", _excelMappings[i].QuestionSID, "Custom Tag", _excelMappings[i].CustomTag,
                                                        "QuestionLabel", _excelMappings[i].QuestionLabel, "QuestionType", _excelMappings[i].QuestionType, "MappingSID", _excelMappings[i].MappingSID  });
            }
        }
        return ExportConfigData().ToArray();
    }

    /// <summary>
    /// Needs _excelMappings, _formQuestions and _attachmentInfo to be loaded. Each mapping reads
    /// its cells from the workbook again and joins them with commas, so cells 5, 7 and 9 give
    /// "5,7,9".
    /// </summary>
    public object SaveMappedExcelData()
    {
        SetRuntimeDataAttributes(new string[] { "DataSID", "DataClientID", "DataID", "Label", "ObjectType", "Property", "Value", "MetaValue1", "DataType", "Ordinal", "ObjectSID" });
        int count = 0;

        _excelMappings.ForEach(em =>
        {
            var mappedData = ReturnValuesFromSheet(em.Coordinates);
            string mappedValue = String.Join(",", mappedData.Select(r => r[0].ToString()).ToArray());

            // A mapping that matches no form question is skipped.
            var question = _formQuestions.Where(qu => qu.SID.Equals(em.QuestionSID, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (question == null)
            {
                // count does not advance for skipped mappings, so ordinals run 1, 2, 3 without
                // gaps.
                return;
            }

            AppendToRuntimeData(count, new object[]{
                                "DataSID", question.SID,
                                "DataClientID", question.ClientID,
                                "DataID", question.ID,
                                "Label", question.Label,
                                "ObjectType", "Form",
                                "Property", "Form Data",
                                "Value", mappedValue,
                                "MetaValue1", em.Coordinates,
                                "DataType", QuestionToDataType(question.QuestionType),
                                "Ordinal", count + 1,
                                "ObjectSID", _mappedFormSID
                            });
            count = count + 1;
        });

        // The file row takes the next index after the last question row; two mapped questions put
        // it at index 2.
        AppendToRuntimeData(count, new object[]{
                            "Property", "Excel File",
                            "ObjectSID", _attachmentInfo["key"],
                            "Value", _attachmentInfo["key"],
                            "MetaValue1", _attachmentInfo["formatted_filename"],
                            "DataType", "FileAttachment"});
        return ExportRuntimeData().ToArray();
    }
    /*Task Plugin v7 Change*/
    public object SaveMappedExcelDataV7()
    {
        SetRuntimeDataAttributes(new string[] { "DataSID", "DataClientID", "Property", "Label", "Value", "MetaValue1", "DataType", "QuestionType", "Ordinal", "ObjectSID" });
        int count = 0;

        _excelMappings.ForEach(em =>
        {
            var mappedData = ReturnValuesFromSheet(em.Coordinates);
            string mappedValue = String.Join(",", mappedData.Select(r => r[0].ToString()).ToArray());
            AppendToRuntimeData(count, new object[]{
                                "DataSID", em.MappingSID,
                                "Property", em.QuestionSID,
                                "DataClientID", em.QuestionSID,
                                "Label", em.QuestionLabel,
                                "Value", mappedValue,
                                "MetaValue1", em.Coordinates,
                                "DataType", "String",
                                "QuestionType", em.QuestionType,
                                "Ordinal", count + 1
                            });
            count = count + 1;
        });

        AppendToRuntimeData(count, new object[]{
                            "Property", "Excel File",
                            "ObjectSID", _attachmentInfo["key"],
                            "Value", _attachmentInfo["key"],
                            "MetaValue1", _attachmentInfo["formatted_filename"],
                            "DataType", "FileAttachment"});
        return ExportRuntimeData().ToArray();
    }

    /// <summary>
    /// Finds the first instance data row of type FileAttachment (the save methods write one) and
    /// passes a single InstanceData owner with that row's SID for the attachment key. Without such
    /// a row, owners are left unchanged and the task still reports Completed.
    /// </summary>
    public object CompleteTask()
    {
        //Find the SID of the InstanceData that created the file
        String insDataSID = null;
        Dictionary<String, Object> fileRow = AllInstanceData.FirstOrDefault(x => x.ContainsKey("DataType") && x["DataType"]?.ToString() == "FileAttachment");
        if (fileRow != null && fileRow.ContainsKey("SID"))
        {
            insDataSID = fileRow["SID"]?.ToString();
           //Update the owner of the file with the new InstanceData Sid
            var files = new Files(ConfigurationManager.AppSettings["mongo_connection"], SharedState.Tenant);
            var fw = new List<Owner>()
            {
                new Owner()
                {
                   ownerType = "InstanceData",
                   ownerSid = insDataSID
                }
            };
            files.UpdateFileOwners(_attachmentInfo["key"], fw);
        }
        return TaskState.Completed.ToString();
    }

    /// <summary>
    /// One row per mapping, in mapping order: question ID, label, type and the mapped form ID.
    /// </summary>
    public object[][] ListRuleOptions7()
    {
        object[][] questionOptions = new object[_excelMappings.Count][];
        var qcnt = 0;

        _excelMappings.ForEach(delegate (ExcelMapping q)
        {
            questionOptions[qcnt] = new object[] { q.QuestionSID, q.QuestionLabel, q.QuestionType, MappedFormSID };
            qcnt++;
        });
        return questionOptions;
    }

    /// <summary>
    /// Starts with a fixed Excel File row, then adds one row per form question. Types are compared
    /// case-insensitively: date and calendar map to "date", number to "numeric" and anything else
    /// to "string". The fourth column is null in every row.
    /// </summary>
    public object[][] ListRuleOptions()
    {
        List<object[]> questionOptions = new List<object[]>();
        questionOptions.Add(new object[] { "Excel File", "Excel File", "FileAttachment", null });

        _formQuestions.ForEach(delegate (Question q)
        {
            object[][] qOptions = null;
            String dataType = "string";
            if (q.QuestionType.Equals("date", StringComparison.OrdinalIgnoreCase) || q.QuestionType.Equals("calendar", StringComparison.OrdinalIgnoreCase))
            {
                dataType = "date";
            }
            else if (q.QuestionType.Equals("number", StringComparison.OrdinalIgnoreCase))
            {
                dataType = "numeric";
            }
            questionOptions.Add(new object[] { q.SID, q.Label, dataType, qOptions });
        });
        return questionOptions.ToArray();
    }
}
