/*
 * Builds a SOAP ticket request from a workflow instance's form answers, posts it, and records the
 * response as runtime data for the task. Configuration comes in through LoadConfigurationData,
 * which also converts older key layouts, and is edited through the Get/Post settings and
 * question-selection methods. Before ExecuteRemedyRequest runs, LoadCurrentTaskInfo and
 * LoadInstanceData must supply the task's context row and the instance's answer rows, since the
 * request reads both. ExecuteRemedyRequest fills a message envelope read from disk, posts it, maps
 * the reply through inbound data mappings and sets the task state to Completed or Failed.
 */
using Obvetro.ObjConversionService;
using DataItemsContainer = Obvetro.Workflow.AppService.DataItemsContainer;
using MelreTix.TaskPlugin;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

/// <summary>
/// Settings are read at two levels: per-task configuration values first, then application settings
/// prefixed "remedy_" as fallbacks for summary and assigned group.
/// </summary>
public class Remedy : WebService
{
    /// <summary>
    /// Context row for the running task; ExecuteRemedyRequest reads its Client.NetworkID,
    /// Instance.ID, Instance.SID, SID, Culture and InstanceRecipientTaskSID entries.
    /// </summary>
    private Dictionary<string, object> _currentTaskInfo;
    /// <summary>
    /// One dictionary per instance answer, keyed by TaskSID, DataSID, DataType, SID, Label and
    /// Value as read in ExecuteRemedyRequest.
    /// </summary>
    private IEnumerable<Dictionary<string, object>> _instanceData;
    private string _postMsg;
    private string _getMsg;
    private string _inboundMsg;
    private string _legacyParamsXml;
    /// <summary>
    /// Compound legacy key (source text, ": _", parameter name) mapped to its path; filled only
    /// when old-style configuration is detected.
    /// </summary>
    private Dictionary<string, string> _legacyMappings;

    public void LoadConfigurationData(object[][] configData)
    {
        // With null configData the legacy conversion is skipped and InitializeConfigData receives
        // the null directly.
        if (configData != null)
        {
                //legacy data conversion for few customers
            if (configData[0].Where(o => ((o as string).IndexOf(": _") != -1)).Count() > 0)
            {
                //load up the _legacymappings (a lot like inboundmappings but not the same)
                for (int i = 0; i < configData[0].Length; i++)
                {
                    // Row 0 holds keys, row 1 values and row 2 a fallback value; any key
                    // containing ": _" marks the whole array as the old layout.
                    if ((configData[0][i] as string).IndexOf(": _") != -1)
                    {
                        // Created lazily so that a null dictionary later signals that no legacy
                        // keys were found; Dictionary.Add throws if the same key appears twice.
                        if (_legacyMappings == null)
                            _legacyMappings = new Dictionary<string, string>();
                        _legacyMappings.Add(configData[0][i] as string, configData[1][i] as string);
                    }
                    // An empty value in row 1 is filled from row 2 before the third row is
                    // dropped, so the fallback survives the trimming below.
                    if (configData[1][i] == null)
                        configData[1][i] = configData[2][i];
                }

                // Only the key and value rows are kept, the shape InitializeConfigData is handed
                // in the non-legacy case too.
                configData = configData.Take<object[]>(2).ToArray();
            }
            //end legacy upgrade

        }

        // Legacy mappings must be collected before this call because the trimming above changes
        // configData.
        InitializeConfigData(configData);

        // Without configuration none of the connection or message fields are set here.
        if (HasConfigData)
        {
            _wsUrl = GetConfigVal("WSUrl") as string;
            _postType = GetConfigVal("PostType") as string;
            _soapAction = GetConfigVal("SoapAction") as string;
            _proxyPassword = GetConfigVal("ProxyPassword") as string;
            _proxyUsername = GetConfigVal("ProxyUsername") as string;
            _proxyAddress = GetConfigVal("ProxyUrl") as string;

            _postMsg = GetConfigVal("PostMsg") as string;
            _getMsg = GetConfigVal("GetMsg") as string;
            _inboundMsg = GetConfigVal("InboundMsg") as string;

            //legacy customisation /////////
            _legacyParamsXml = GetConfigVal("Paramters") as string;
            // Runs before the ParameterName and InboundParam checks, so those loaders see any
            // mappings it created.
            if (_legacyMappings != null)
                RemedyLoadLegacyMappings();

            //legacy customisation - the old way of doing this was too time consuming for users
            if (ConfigSettingExists("ParameterName"))
                LoadParametersFromConfig();

            if (ConfigSettingExists("InboundParam"))
                LoadInboundParamMappings();
        }
    }

    /// <summary>
    /// Returns the ten core keys as key/value pairs for the settings editor; PostCoreSettings
    /// writes edited pairs back.
    /// </summary>
    public IEnumerable<object[]> GetCoreSettings()
    {
        return GetConfigKeyValuePairs("Summary", "InitialTask", "AssignedGroup", "IncludeComments", "FilterQuestions",
            "Attachment", "PrefillGroupTaskSID", "PrefillGroupQuestionSID", "PrefillDateTaskSID", "PrefillDateQuestionSID").ToArray();
    }
    /// <summary>
    /// Rebuilds _inboundDataMappings from _legacyMappings, so any earlier inbound mappings are
    /// discarded; requires _legacyMappings to be non-null.
    /// </summary>
    public void RemedyLoadLegacyMappings()
    {
        _inboundDataMappings = new List<InboundDataMapping>();

        foreach (string k in _legacyMappings.Keys)
        {
                //the "key" is actually compound - we're using the ": _" separator to distinguish param name from message source
             string[] paramDef = k.Split(new string[] { ": _" }, StringSplitOptions.None);

            // For a key "Response body: _TicketID" with value "/a/b", the split gives "Response
            // body" and "TicketID", so MessageSource is "Response" (first word), ParamName
            // "TicketID" and Path "/a/b".
            _inboundDataMappings.Add(new InboundDataMapping() { MessageSource = paramDef[0].Split(' ')[0], ParamName = paramDef[1], DataType = "string", Path = _legacyMappings[k] });
        }
    }
    public void PostCoreSettings(IEnumerable<object[]> keyVals)
    {
        UpdateConfigDataFromKeyValPairs(keyVals);
    }

    public object[][] GetFormTasks()
    {
        // The two task-type SIDs here are the same ones ExecuteRemedyRequest uses to gather
        // answers when no single form is chosen.
        object[][] arr = GetTasksForSelectList("B5AA194F-6A24-4C3E-949B-327413961AE8", "F66D2C1F-21EE-49A8-A8CA-3AA870A3AB77"); //Business Form, Instance Form
        return arr;
    }
    /// <summary>
    /// The prepended "All Forms" entry is the value ExecuteRemedyRequest treats as "use every form
    /// task" rather than a task SID.
    /// </summary>
    public object[][] GetInitialFormTasks()
    {
        object[][] coll = GetFormTasks();
        List<object[]> retList = new List<object[]>(coll.Count() + 1);
        retList.Add(new object[] { "All Forms", "All Forms" });
        retList.AddRange(coll);
        return retList.ToArray();
    }

    public string GetSelectedFormSID()
    {
        return GetConfigVal("InitialTask") as string;
    }

    /// <summary>
    /// Reduces the loaded questions to [SID, Label] pairs; null when LoadAndReturnQuestions gives
    /// null.
    /// </summary>
    public object[][] LoadReturnSimpleQuestionList(object[][] questionData)
    {
        List<Question> questions = LoadAndReturnQuestions(questionData);

        if(questions != null)
            return questions.Select(q=>new object[] { q.SID, q.Label}).ToArray();

        return null;
    }

    /// <summary>
    /// Takes the first cell of the first row; a null array yields null, but an empty one would
    /// throw.
    /// </summary>
    public string ReturnFormSID(object[][] formSID)
    {
        if (formSID == null)
            return null;

        return formSID[0][0] as string;
    }

    /// <summary>
    /// Only text, email and select-list questions are offered; each is marked Selected "Yes" when
    /// its SID matches a saved "Question ID" value, otherwise "No".
    /// </summary>
    public DataItemsContainer GetFormQuestions()
    {
        if(_formQuestions != null)
        {
            CollectionConverter ccv = new CollectionConverter();
            string[] allowableQuestionTypes = new string[] { "ShortText", "LongText", "MultiChoiceSelectList", "EmailAddress" };

            //convert to lookalike dictionary structure for child control
            List<Question> validQuestions = _formQuestions.Where(q => (Array.IndexOf(allowableQuestionTypes, q.QuestionType) != -1)).ToList();
            if(validQuestions.Count() > 0)
            {
                // The property list fixes the column order of the flattened result; "Selected" is
                // included so the loop below can overwrite it.
                IEnumerable<Dictionary<string, object>> convertedQuestions = ccv.ConvertCollectionToDictionaryCollection(validQuestions, new string[] {"SID", "ID", "Label", "QuestionType", "Selected"});
                IEnumerable<Dictionary<string, object>> chosenQs = GetConfigValuesDictionaryArray(new string[] { "Question ID"});

                foreach(Dictionary<string, object> question in convertedQuestions)
                {
                    if (chosenQs.Where(sq=>(sq["Question ID"].Equals(question["SID"]))).FirstOrDefault() != null)
                        question["Selected"] = "Yes";
                    else
                        question["Selected"] = "No";

                }
                // ColumnHeaders true means the flattened array carries a header row, while
                // TotalItemCnt counts questions only.
                return new DataItemsContainer() { Items = ccv.ConvertDictionaryCollectionToFlatArray(convertedQuestions, true),
                        ColumnHeaders=true, TotalItemCnt = convertedQuestions.Count() };
            }

            return new DataItemsContainer() { Items = new object[0][], ColumnHeaders = true, TotalItemCnt = 0 };

        }
        else
        {
            return new DataItemsContainer() { Items = new object[0][], ColumnHeaders = true, TotalItemCnt = 0 };
        }
    }

    /// <summary>
    /// Stores each selected row's SID under the "Question ID" key, which GetFormQuestions and the
    /// FilterQuestions path in ExecuteRemedyRequest read back.
    /// </summary>
    public void PostSelectedQuestions(IEnumerable<object[]> selectionData)
    {
        UpdateConfigData(selectionData, new string[] { "SID=>Question ID" });
    }


    /// <summary>
    /// Reads a file whose path is stored in app setting "remedy_&lt;type&gt;_message"; a missing
    /// setting or any read error yields an empty string, which makes ExecuteRemedyRequest skip the
    /// post.
    /// </summary>
    private string GetMsgEnvelope(string message_type)
    {
        if(!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["remedy_" + message_type + "_message"]))
        {
            try
            {
                using (StreamReader sr = new StreamReader(System.Configuration.ConfigurationManager.AppSettings["remedy_" + message_type + "_message"]))
                {
                    string retString = sr.ReadToEnd();
                    sr.Close();
                    return retString;
                }
            }
            catch
            {
                return string.Empty;
            }
        }
        return string.Empty;
    }

    public void LoadInstanceData(IEnumerable<Dictionary<string, object>> data)
    {
        _instanceData = data;
    }
    public void LoadCurrentTaskInfo(Dictionary<string, object> taskInfo)
    {
        _currentTaskInfo = taskInfo;
    }

    /// <summary>
    /// Connection values from app settings replace those loaded from task configuration, and
    /// inbound mappings are reset so only the three response mappings added after the post apply.
    /// </summary>
    public object[][] ExecuteRemedyRequest()
    {
        _wsUrl = System.Configuration.ConfigurationManager.AppSettings["remedy_url"];
        _soapAction = System.Configuration.ConfigurationManager.AppSettings["remedy_soap_action"];
        _postType = System.Configuration.ConfigurationManager.AppSettings["remedy_soap_type"];

        _inboundDataMappings = new List<InboundDataMapping>();

        object[][] destData = null;
        XmlDocument retMsg = null;

        try
        {
            Dictionary<string, string> messageParameters = new Dictionary<string, string>();

            string xml = GetMsgEnvelope("request");

            // Missing task info throws here; the catch block then turns that into a Failed state
            // with an error payload.
            messageParameters.Add("@requester", _currentTaskInfo["Client.NetworkID"].ToString());
            messageParameters.Add("@request_id", _currentTaskInfo["Instance.ID"].ToString());
            messageParameters.Add("@request_sid", _currentTaskInfo["Instance.SID"] as string);
            messageParameters.Add("@taskid", _currentTaskInfo["SID"] as string);


            //first we'll grab data from the instance
            //fall back to legacy settings
            string summary = GetConfigVal("Summary") as string;
            // Summary precedence: task setting "Summary", then app setting "remedy_summary"; if
            // both are empty the envelope's Summary element is emptied later.
            if (string.IsNullOrEmpty(summary))
            {
                //the legacy condition
                if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["remedy_summary"]))
                    summary = ConfigurationManager.AppSettings["remedy_summary"];
            }

            messageParameters.Add("@summary", summary);
            messageParameters.Add("@source", "Web");
            messageParameters.Add("@status", "Assigned");

            StringBuilder instanceSummaryBuf = new StringBuilder();

            string initialTask = GetConfigVal("InitialTask") as string;

            IEnumerable<Dictionary<string, object>> formTasks = null;
            // A specific InitialTask selects answers of that task only, compared case-sensitively;
            // null or "All Forms" takes every answer from tasks of the two form task types,
            // compared ignoring case.
            if (initialTask != null && !initialTask.Equals("All Forms"))
            {
                formTasks = _instanceData.Where(id => ((id["TaskSID"] as string).Equals(initialTask)));
            }
            else
            {
                List<string> formtaskSIDs = _processTasks.Where(pt => pt.TaskTypeSID.Equals("B5AA194F-6A24-4C3E-949B-327413961AE8", StringComparison.OrdinalIgnoreCase) || pt.TaskTypeSID.Equals("F66D2C1F-21EE-49A8-A8CA-3AA870A3AB77", StringComparison.OrdinalIgnoreCase))
                    .Select(pt => pt.SID).ToList();

                formTasks = _instanceData.Where(id => (formtaskSIDs.Contains(id["TaskSID"] as string)));
            }

            // Filtering is on only when the setting equals exactly "FilterQuestions"; a null
            // questionSIDs list then means every answer is included.
            bool filtered = ((GetConfigVal("FilterQuestions")) != null && (GetConfigVal("FilterQuestions") as string).Equals("FilterQuestions")) ? true : false;
            List<string> questionSIDs = filtered ? GetConfigValueList("Question ID").Select(o => o as string).ToList() : null;
            string serviceUrl = CallServiceAction("iapi.instancesetting", "ServiceURL") as string;
            foreach (Dictionary<string, object> id in formTasks)
            {

                // Each included answer becomes a "Label: Value" line ending in CRLF in the
                // description text.
                if (questionSIDs == null || questionSIDs.Contains(id["DataSID"] as string))
                {
                    if (id["DataType"]?.ToString() == "FileAttachment")
                    {
                        // A non-empty attachment answer is written as a download URL built from
                        // the service URL, the instance SID as owner, the answer row's SID as
                        // object and a token fetched per attachment.
                        if (!string.IsNullOrEmpty(id["Value"] as string))
                        {
                            //provide an attachment url
                            string appToken = CallServiceAction("iapi.instancesetting", "FileAccessToken") as string;
                            string urlPattern = serviceUrl + "/files/streamexternal/?owner_sid=#owner_sid#&object_sid=#object_sid#&oauth_token=#appauthtoken#";
                            urlPattern = urlPattern.Replace("#owner_sid#", _currentTaskInfo["Instance.SID"] as string).Replace("#object_sid#", id["SID"] as string);
                            urlPattern = urlPattern.Replace("#appauthtoken#", appToken);

                            instanceSummaryBuf.Append(id["Label"] as string + ": " + urlPattern + "\r\n");
                        }
                        else
                        {
                            instanceSummaryBuf.Append(id["Label"] as string + ": " + id["Value"] + "\r\n");
                        }
                    }
                    else
                    {
                        instanceSummaryBuf.Append(id["Label"] as string + ": " + id["Value"] + "\r\n");
                    }
                }
            }

            string assignedGroup = string.Empty;
            // Prefill lookups match an answer row on both the configured task SID and question
            // SID, taking the first match.
            if (!string.IsNullOrEmpty(GetConfigVal("PrefillGroupTaskSID") as string))
            {
                string prefillGroupTaskSID = GetConfigVal("PrefillGroupTaskSID") as string;
                string prefillGroupQuestionSID = GetConfigVal("PrefillGroupQuestionSID") as string;

                Dictionary<string, object> assignedGroupRow = _instanceData.Where(id => ((id["TaskSID"] as string).Equals(prefillGroupTaskSID) && (id["DataSID"] as string).Equals(prefillGroupQuestionSID))).FirstOrDefault();
                if (assignedGroupRow != null)
                    assignedGroup = assignedGroupRow["Value"].ToString();
            }


            string completedbyDate = string.Empty;
            if (!string.IsNullOrEmpty(GetConfigVal("PrefillDateTaskSID") as string))
            {
                string prefillDateTaskSID = GetConfigVal("PrefillDateTaskSID") as string;
                string prefillDateQuestionSID = GetConfigVal("PrefillDateQuestionSID") as string;

                Dictionary<string, object> completedbyRow = _instanceData.Where(id => ((id["TaskSID"] as string).Equals(prefillDateTaskSID) && (id["DataSID"] as string).Equals(prefillDateQuestionSID))).FirstOrDefault();
                if (completedbyRow != null)
                {
                    DateTime completedByDateObj = DateTime.MinValue;
                    // The answer is parsed with the culture named in the task info and re-emitted
                    // as yyyy-MM-ddTHH:mm:ss; an unparseable value leaves completedbyDate empty
                    // and the element is emptied later.
                    if (DateTime.TryParse(completedbyRow["Value"].ToString(), new System.Globalization.CultureInfo(_currentTaskInfo["Culture"] as string).DateTimeFormat, System.Globalization.DateTimeStyles.None, out completedByDateObj))
                        completedbyDate = completedByDateObj.ToString(@"yyyy-MM-ddTHH:mm:ss");
                }
            }
            //end customer data

            if (string.IsNullOrEmpty(assignedGroup))
                assignedGroup = GetConfigVal("AssignedGroup") as string;

            //fall back to legacy
            if (string.IsNullOrEmpty(assignedGroup))
                assignedGroup = ConfigurationManager.AppSettings["remedy_assigned_group"];

            // Group precedence: prefilled answer, task setting "AssignedGroup", then app setting
            // "remedy_assigned_group".
            messageParameters.Add("@group", assignedGroup);
            // The parameter is added only when a date exists; otherwise the placeholder element is
            // replaced with an empty one below.
            if (!string.IsNullOrEmpty(completedbyDate))
                messageParameters.Add("@completedby_date", completedbyDate);

            //now include comments if we need to provide them.
            if ((GetConfigVal("IncludeComments") != null) && (GetConfigVal("IncludeComments") as string).Equals("True"))
            {
                // Each comment row is read by the column positions in eComment and appended after
                // a separator heading.
                object[][] comments = CallServiceAction("iapi.allinstancecomments") as object[][];
                if (comments != null)
                {
                    StringBuilder commsBuf = new StringBuilder();
                    foreach (object[] comment in comments)
                    {
                        string appended = "Subject: " + comment[eComment.Subject] + "\r\nPosted By: " + comment[eComment.CommentedBy] + "\r\nDate: " + comment[eComment.CommentDateF] + "\r\nComment: " + comment[eComment.Message] + "\r\n\r\n";
                        commsBuf.Append(appended);
                    }
                    instanceSummaryBuf = instanceSummaryBuf.Append("\r\n\r\n--- COMMENTS AND DISCUSSION ---\r\n\r\n" + commsBuf.ToString());
                }
            }

            //Remember; we need to provide null else the MergeParameters function will bark
            if (String.IsNullOrEmpty(assignedGroup))
                xml = xml.Replace("<urn:AssignedToGroup>@group</urn:AssignedToGroup>", "<urn:AssignedToGroup />");

            // These exact-text replacements only match when the envelope file contains the element
            // text exactly as written here.
            if (String.IsNullOrEmpty(completedbyDate))
                xml = xml.Replace("<urn:Ind_Negotiated_Date xsi:type=\"xsd:dateTime\">@completedby_date</urn:Ind_Negotiated_Date>", "<urn:Ind_Negotiated_Date />");

            if (String.IsNullOrEmpty(summary))
                xml = xml.Replace("<urn:Summary>@summary</urn:Summary>", "<urn:Summary />");

            // With "Yes" the description text goes out as a base64 UTF-16 file named after
            // InstanceRecipientTaskSID instead of as @description, and the envelope's empty
            // attachment elements are turned into placeholders for merging.
            if((GetConfigVal("Attachment") as string) == "Yes")
            {
                string base64EncodedData = Convert.ToBase64String(new System.Text.UnicodeEncoding().GetBytes(instanceSummaryBuf.ToString()));
                messageParameters.Add("@attachment-data", base64EncodedData);
                messageParameters.Add("@attachment-filename", "att_" + _currentTaskInfo["InstanceRecipientTaskSID"] + ".txt");

                xml = xml.Replace("<urn:Attachment_Field_attachmentName />", "<urn:Attachment_Field_attachmentName>@attachment-filename</urn:Attachment_Field_attachmentName>");
                xml = xml.Replace("<urn:Attachment_Field_attachmentData />", "<urn:Attachment_Field_attachmentData>@attachment-data</urn:Attachment_Field_attachmentData>");
            }
            else
            {
                // The summary is wrapped in CDATA so that form answers containing markup do not
                // break the XML; it is merged apart, unescaped, as "&" stays literal in CDATA.
                messageParameters.Add("@description", "<![CDATA[" + ToCDataContent(instanceSummaryBuf.ToString()) + "]]>");
            }

            // An empty envelope skips posting and mapping, leaving the task state unchanged by
            // this method.
            if (xml != string.Empty)
            {
                // The description is merged separately with a plain Replace, which substitutes
                // every "@description" occurrence in the filled message.
                string filledMsg = MergeParametersIntoMessage(xml, messageParameters.Where(p => p.Key != "@description").ToDictionary(p => p.Key, p => p.Value));
                if (messageParameters.ContainsKey("@description")) filledMsg = filledMsg.Replace("@description", messageParameters["@description"]);

                // Logging happens only when the setting is exactly "yes"; the log file is
                // overwritten on each request rather than appended to.
                if (ConfigurationManager.AppSettings["remedy_log_requests"] == "yes")
                {
                    using (StreamWriter reqMsg = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_remedy_requests.log")))
                    {
                        reqMsg.WriteLine(DateTime.Now.ToLongDateString());
                        reqMsg.WriteLine();
                        reqMsg.WriteLine("----------------------------------");
                        reqMsg.Write(filledMsg);
                        reqMsg.WriteLine();
                        reqMsg.WriteLine("-----------------------------------");
                        reqMsg.Close();
                        reqMsg.Dispose();
                    }
                }

                // The post result and the mapping result are both needed for success; a response
                // is still recorded when either fails.
                bool success = WebServicePost(filledMsg, out retMsg);

                // The ticket ID XPath can be overridden by app setting
                // "remedy_response_ticket_id_xpath"; fault string and detail mappings capture SOAP
                // faults.
                _inboundDataMappings.Add(new InboundDataMapping() { DataType = "String", MessageSource = "Response", ParamName = "Ticket ID",
                    Path = (ConfigurationManager.AppSettings["remedy_response_ticket_id_xpath"] != null) ?  ConfigurationManager.AppSettings["remedy_response_ticket_id_xpath"] : "/soapenv:Envelope/soapenv:Body/urn:Clarity_SubmitResponse/urn:Ticket_ID" });

                _inboundDataMappings.Add(new InboundDataMapping() { DataType = "String", ParamName = "Error Message", MessageSource="Response", Path = "/soapenv:Envelope/soapenv:Body/soapenv:Fault/faultstring" });
                _inboundDataMappings.Add(new InboundDataMapping() { DataType = "String", ParamName = "Error Detail", MessageSource = "Response", Path = "/soapenv:Envelope/soapenv:Body/soapenv:Fault/detail" });

                bool successInData = AssignData(retMsg, "Response", out destData);

                // The raw response XML is stored as one more runtime property, with an ordinal
                // equal to the number of mapped rows.
                AppendToRuntimeData("Property", "Remedy Response", "DataType", "String", "Ordinal", destData.Length, "Value", retMsg.OuterXml);

                if (!successInData || !success)
                {
                    //throw a failbot when we can't parse the expected inbound data. save the outbound anyway so people can see what went wrong
                    _taskState = TaskState.Failed;
                }
                else
                {
                    _taskState = TaskState.Completed;
                }
            }

            // The success path drops the first exported row, while the error path below returns
            // every row.
            destData = ((List<object[]>)ExportRuntimeData()).Skip(1).ToArray();
        }
        catch (Exception genex)
        {
            _taskState = TaskState.Failed;
            // Exception text is wrapped in CDATA through ToCDataContent so the error payload
            // remains well-formed XML.
            string errorMessage = "<error><message><![CDATA[" + ToCDataContent(genex.Message) + "]]></message>";
            errorMessage += "<source><![CDATA[" + ToCDataContent(genex.Source) + "]]></source>";
            errorMessage += "<stack><![CDATA[" + ToCDataContent(genex.StackTrace) + "]]></stack>";
            errorMessage += "</error>";

            // Attributes are set again here because the failure may have occurred before any
            // runtime data was written.
            SetRuntimeDataAttributes(new string[] { "Property", "DataType", "Ordinal", "Value" });
            AppendToRuntimeData(0, new object[] { "Property", "Remedy Response", "DataType", "String", "Ordinal",  0, "Value", errorMessage });
            _taskState = TaskState.Failed;
            destData = ((List<object[]>)ExportRuntimeData()).ToArray();
        }

        return destData;

    }

    /// <summary>
    /// For "a]]&gt;b" the result is "a]]]]&gt;&lt;![CDATA[&gt;b", which inside the surrounding
    /// CDATA reads back as "a]]" followed by "&gt;b"; null is passed through unchanged.
    /// </summary>
    private static string ToCDataContent(string text)
    {
        //a CDATA section cannot contain its own terminator, so split it across two sections
        return text == null ? text : text.Replace("]]>", "]]]]><![CDATA[>");
    }

    /// <summary>
    /// Column positions within each comment row returned by "iapi.allinstancecomments"; length is
    /// the column count.
    /// </summary>
    internal static class eComment
    {
        public const int CommentDateF = 0;
        public const int CommenterSID = 1;
        public const int CommentedBy = 2;
        public const int Subject = 3;
        public const int Message = 4;
        public const int SID = 5;
        public const int ResponseSID = 6;
        public const int Private = 7;
        public const int Email = 8;
        public const int HasRecipients = 9;
        public const int InstanceSID = 10;
        public const int ThreadSID = 11;
        public const int length = 12;
    }

}
