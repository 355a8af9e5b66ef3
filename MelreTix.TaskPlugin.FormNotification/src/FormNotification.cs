/*
 * Builds and sends a plain-text email notification for a workflow instance and reports how the
 * send went. The host passes in form answers, comments and recipients as rows of object arrays
 * through the three Get...ForEmail setters. SendNotification then runs the instance XML through a
 * form_notification.xsl template found on disk, fills the @formdata, @comments and
 * @catalog_version tokens, and calls the iapi.sendemail service once for each recipient. The
 * per-recipient results and the EmailFailure setting decide a task state, which CompleteTask
 * returns afterwards. The nested index classes give the column position of each field within those
 * rows.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using Contact = Obvetro.Workflow.AppService.Contact;
using static Obvetro.Workflow.AppService.Instance;
using MelreTix.TaskPlugin;

public class FormNotification : Task_Base
{
    /**********************************************************
    *   Plugin Settings
    **********************************************************/
    public void PostGeneralSettings(IEnumerable<object[]> keyVals)
    {
        UpdateConfigDataFromKeyValPairs(keyVals);
    }
    
    public IEnumerable<object[]> GetGeneralSettings()
    {
        // Reads the six named settings into one dictionary; the pairs are then flattened into
        // two-element {key, value} arrays for the host.
        Dictionary<string, object> q = GetConfigKeyValueDictionary("Subject", "FormContainingData", "Format", "IncludeComments", 
            "EmailFailure", "Version");
        // When FormContainingData is absent or null, the value under the older key is shown
        // instead, so settings saved before the rename still show the chosen form task.
        if (!q.ContainsKey("FormContainingData") || q["FormContainingData"] == null)
        {
            q["FormContainingData"] = GetConfigVal("Selected Task SID");	//Old variables were stored with this key - I wanted to change to be more logical
        }
        
        return q
            .Select(s => new object[] {s.Key, s.Value})
            .ToArray();
    }

    public object[][] GetFormTaskList()
    {
        // Keeps only process tasks whose type SID matches the fixed form-task type, compared
        // without regard to case, and returns each one as {SID, Name, TaskTypeSID}.
        return _processTasks
            .Where(t => t.TaskTypeSID.Equals("b5aa194f-6a24-4c3e-949b-327413961ae8", StringComparison.OrdinalIgnoreCase))
            .Select(t => new object[]{t.SID, t.Name, t.TaskTypeSID})
            .ToList()
            .ToArray();
    }

    /// <summary>
    /// Uses the same fallback as GetGeneralSettings: the new key first, then the older one. A value
    /// that is not a string counts as missing.
    /// </summary>
    public string MappedFormTaskSID => GetConfigVal("FormContainingData") as string ?? GetConfigVal("Selected Task SID") as string;
    
    /**********************************************************
    *   Plugin Variables
    **********************************************************/
    private object[][] _fdFormData;	//Our complete form data
    /// <summary>
    /// Comment rows laid out by eComment; they are read only when IncludeComments is Yes.
    /// </summary>
    private object[][] _icInstanceComments;
    /// <summary>
    /// Recipient rows laid out by eContact; each row leads to one send.
    /// </summary>
    private object[][] _recips;
    
    /// <summary>
    /// Set by SendNotification and returned by CompleteTask, so CompleteTask reports the outcome of
    /// the most recent send.
    /// </summary>
    private TaskState _tsTaskStatus;		//Our task state
    
    #region Class-Specific Porting
    public void GetFormDataForEmail(object[][] taskData)
    {
        // Only stores the reference. SendNotification reads these rows, so they must be stored
        // before it is called.
        _fdFormData = taskData;
    }

    public void GetCommentsForEmail(object[][] comments)
    {
        _icInstanceComments = comments;
    }

    public void GetRecipientsForEmail(object[][] recips)
    {
        _recips = recips;
    }

    #endregion
    
    /**********************************************************
     * Plugin Functions
     **********************************************************/
    public object[][] SendNotification(object instanceXml)
    {
        // The status row appended near the end names the same four attributes: Property, Label,
        // Value and Ordinal.
        SetRuntimeDataAttributes("Property", "Label", "Value", "Ordinal");
        
        //Get our Contents from our XSL File
        XslCompiledTransform template = GetCustomNotificationInfo();
        StringBuilder contents = new StringBuilder();
        //Load contents into our StringBuilder
        LoadCustomData(template, instanceXml as string, contents);
        
        //Parse our form data
        StringBuilder formContents = new StringBuilder();
        // A Format with no line break gets CRLF appended, so each answer lands on its own line.
        // For example, "{Label}: {Value}" with label Name and answer Ann yields "Name: Ann\r\n".
        string dbFormat = GetConfigVal("Format") as string;

        if (! dbFormat.Contains("\n"))
            dbFormat += "\r\n";
        
        // Walks the questions in their own order, not the data's. Each answer is found by matching
        // the row's DataSID to the question SID without regard to case; the first match wins, and
        // a question with no row is left out entirely.
        for (int i=0; i<_formQuestions.Count; i++)
        {
            string tmpVal = "";
            object[] taskDatum = _fdFormData
                .Where(ta => ta[FormNotification.eTaskData.DataSID] != null &&
                         ta[FormNotification.eTaskData.DataSID].ToString()
                         .Equals(_formQuestions[i].SID, StringComparison.OrdinalIgnoreCase))
                         .FirstOrDefault();
            
            if (taskDatum != null)
            {
                // A null value prints as empty text, so the label still appears.
                tmpVal = taskDatum[FormNotification.eTaskData.Value] != null ? taskDatum[FormNotification.eTaskData.Value].ToString() : string.Empty;
                if (_formQuestions[i].QuestionType.Equals("LongText", StringComparison.OrdinalIgnoreCase))
                {
                    formContents.Append(dbFormat.Replace("{Label}", _formQuestions[i].Label).Replace("{Value}", tmpVal));
                }
                else
                {
                    formContents.Append(dbFormat.Replace("{Label}", _formQuestions[i].Label).Replace("{Value}", tmpVal));
                }
            }
        }
        
        //Replace our @formdata variable with the correct contents of the form
        contents.Replace("@formdata", formContents.ToString());

        // Only the exact text Yes turns comments on; otherwise the @comments token stays in the
        // body as it is.
        if (GetConfigVal("IncludeComments") as string == "Yes")
            //Don't forget to replace the comments section with our loaded comments
        {
            StringBuilder cmt = new StringBuilder();
            // Each comment becomes a four-line block followed by a blank line, all under one fixed
            // heading.
            List<Comment> comments = LoadAndReturnComments(_icInstanceComments);
            
            cmt.Append("\r\n\r\n--- COMMENTS AND DISCUSSION ---\r\n\r\n");
            foreach (Comment comment in comments)
            {
                string commentStr = "Subject: " + comment.Subject + "\r\nPosted By: " + comment.CommentedBy + "\r\nDate: " + comment.CommentDateF + "\r\nComment: " + comment.Message + "\r\n\r\n";
                cmt.Append(commentStr);
            }
            
            contents.Replace("@comments", cmt.ToString());
        }
        
        //Replace the version
        contents.Replace("@catalog_version", GetConfigVal("Version") as string);
        
        //Ampersand replace
        contents.Replace("&amp;", "&");
        
        // The same dictionary is reused for every recipient; only EMAIL_TO changes between calls.
        Dictionary<string, object> parms = new Dictionary<string, object>
        {
            ["EMAIL_SUBJECT"] = GetConfigVal("Subject"),
            ["EMAIL_BODY"] = contents.ToString(),
            ["EMAIL_ASYNC"] = false
        };
        // Also attaches the body as a text/plain view in ISO-8859-1 with 7-bit transfer encoding;
        // one view object is shared by all sends.
        AlternateView alt = AlternateView.CreateAlternateViewFromString(contents.ToString(), 
            Encoding.GetEncoding("iso-8859-1"), "text/plain");
        alt.TransferEncoding = TransferEncoding.SevenBit;
        parms["EMAIL_ALT_VIEW"] = alt;
        List<Contact> recipients = LoadAndReturnRecipients(_recips);
        
        // Holds the last call's result. It starts at 0, so an empty recipient list ends as a full
        // success.
        object iRetVal = 0;
        bool bEmailSent = false;
        bool bEmailFailed = false;
        
        foreach (Contact recipient in recipients)
        {
            parms["EMAIL_TO"] = recipient.Email;
            
            iRetVal = CallServiceAction("iapi.sendemail", parms);
            // A result counts as a success only when it is non-null and its text parses to 0.
            if (iRetVal != null && int.Parse(iRetVal.ToString()) == 0)
            {
                bEmailSent = true;
            }
            else
            {
                bEmailFailed = true;
            }
        }
        
        // Mixed outcomes overwrite the last result with 3. For example, two successes and one
        // failure give 3, while all failures leave the last call's own non-zero result, or null.
        if (bEmailSent & bEmailFailed)
        { iRetVal = 3; } // The email was sent to at least one, but failed some...

        int emailSent;
        string emailFailure;
        
        // Null only when the last call returned null and no call succeeded; the task then fails
        // with a generic message and returns early.
        if (iRetVal == null)
        {
            _tsTaskStatus = TaskState.Failed;
            AppendToRuntimeData("Property", "Notification Status", "Label", "Detail", "Value", "Unspecified error, please see logs", "Ordinal", 0);
            return ((List<object[]>)ExportRuntimeData()).ToArray();
        }
        else
        {
            emailSent = (int)iRetVal;
            // A missing EmailFailure setting defaults to Any Address, which fails the task on any
            // failed recipient.
            emailFailure = GetConfigVal("EmailFailure") as string ?? "Any Address";
            
            if (emailSent == 0) //This means the email was sent to EVERY email
            {
                _tsTaskStatus = TaskState.Completed;
                AppendToRuntimeData("Property", "Notification Status", "Label", "Detail", "Value", "Email successfully sent", "Ordinal", 0);
            }
            else if (emailSent != 0 && "Never Fail" == emailFailure)	//This email was sent out, but "Never Fail" parameter was on...
            {
                _tsTaskStatus = TaskState.Completed;
                AppendToRuntimeData("Property", "Notification Status", "Label", "Detail", "Value", "Email successfully sent", "Ordinal", 0);
            }
            //From this point on, all other scenarios are partial or failed attempts, so the failure status is determined
            else 
            {
                // This uses the setting with its default applied. It is compared by exact,
                // case-sensitive text.
                if (emailFailure == "Any Address")
                {
                    _tsTaskStatus = TaskState.Failed;
                    AppendToRuntimeData("Property", "Notification Status", "Label", "Detail", "Value", "Email failed to some recipients, please see logs", "Ordinal", 0);
                }
                else
                {
                    if (emailSent != 3)	//If the email wasn't even sent to a single person, fail the attempt
                    {
                        _tsTaskStatus = TaskState.Failed;
                        AppendToRuntimeData("Property", "Notification Status", "Label", "Detail", "Value", "Email failed to all recipients, please see logs", "Ordinal", 0);
                    }
                    else	//We have to be in the final situation of when the email failed to any person..
                    {
                        // Reached only with a setting other than Any Address or Never Fail and a
                        // mixed result of 3. For example, with three recipients and one failure,
                        // the task still completes.
                        _tsTaskStatus = TaskState.Completed;
                        AppendToRuntimeData("Property", "Notification Status", "Label", "Detail", "Value", "TODO: FILEE THIS", "Ordinal", 0);
                    }
                }
            }
        }

        // The cast expects ExportRuntimeData to hand back a List<object[]>, which is then turned
        // into an array of rows.
        return ((List<object[]>)ExportRuntimeData()).ToArray();

    }

    private List<Comment> LoadAndReturnComments(object[][] passedComments)
    {
        // Maps each row to a Comment by eComment positions; a null input gives null rather than an
        // empty list. The date is parsed from text with DateTime.Parse, a null date becomes
        // DateTime.MinValue, and the three flag columns are unboxed directly, so they must hold
        // bools.
        return passedComments?.Select(o => new Comment
        {
            CommentDate = o[eComment.CommentDateF] != null
                ? DateTime.Parse((string) o[eComment.CommentDateF])
                : DateTime.MinValue,
            CommenterSID = o[eComment.CommenterSID] as string,
            CommentedBy = o[eComment.CommentedBy] as string,
            Subject = o[eComment.Subject] as string,
            Message = o[eComment.Message] as string,
            SID = o[eComment.SID] as string,
            ResponseSID = o[eComment.ResponseSID] as string,
            Private = (bool) o[eComment.Private],
            Email = (bool) o[eComment.Email],
            HasRecipients = (bool) o[eComment.HasRecipients],
            InstanceSID = o[eComment.InstanceSID] as string,
            ThreadSID = o[eComment.ThreadSID] as string
        })
        .ToList();
    }

    /*
     * Convert our Recipients
     */
    private List<Contact> LoadAndReturnRecipients(object[][] passedRecips)
    {
        // Maps each row by eContact positions. Unlike comments, the created date uses TryParse, so
        // missing or unparseable text becomes DateTime.MinValue instead of throwing; ID must hold
        // a boxed int.
        return passedRecips?.Select(o => new Contact
            {
                SID = o[eContact.SID] as string,
                ID = (int) o[eContact.ID],
                Name = o[eContact.Name] as string,
                NameFirst = o[eContact.NameFirst] as string,
                NameLast = o[eContact.NameLast] as string,
                NameMiddle = o[eContact.NameMiddle] as string,
                UserName = o[eContact.UserName] as string,
                Email = o[eContact.Email] as string,
                CreatedDate = DateTime.TryParse(o[eContact.CreatedDateF] as string, out var createdDate) ? createdDate : DateTime.MinValue
            })
            .ToList();
    }
    
    public object CompleteTask()
    {
        return _tsTaskStatus;
    }

    //Loads our XSL Template for custom notification emails
    private XslCompiledTransform GetCustomNotificationInfo()
    {
        XslCompiledTransform template = new XslCompiledTransform();
        // Searches the plugins_path folder, or the application's base directory when that setting
        // is missing, including all subfolders, and uses the first match the search returns.
        string[] paths = System.IO.Directory.GetFiles(ConfigurationManager.AppSettings["plugins_path"] ?? AppDomain.CurrentDomain.BaseDirectory, 
            "form_notification.xsl", SearchOption.AllDirectories);
        if (paths.Length > 0)
        {
            try
            {
                //Roll ahead with the file
                template.Load(paths[0]);
            }
            catch (Exception ex)
            {
                // A load failure yields null and writes the exception message, source and stack
                // trace to a file beside the template, with .xsl replaced by .error. For example,
                // form_notification.xsl becomes form_notification.error. Errors while writing that
                // file are ignored.
                template = null;
                try
                {
                    StreamWriter sw = new StreamWriter(paths[0].Replace(".xsl",".error"));
                    sw.WriteLine(ex.Message);
                    sw.WriteLine(ex.Source);
                    sw.WriteLine(ex.StackTrace);
                    sw.Close();
                }
                catch
                {
                }
            }

            return (template);
        }
            // Finding no template anywhere also gives null.
            return null;
    }
    
    private void LoadCustomData(XslCompiledTransform template, string sInstanceXml, StringBuilder sb)
    {
        MemoryStream ms = new MemoryStream();
        // The transformed output goes to memory in ISO-8859-1, the same encoding as the email view
        // built later.
        XmlTextWriter xmlWriter = new XmlTextWriter(ms, Encoding.GetEncoding("iso-8859-1"));
        
        XmlTextReader xmlReader = new XmlTextReader(sInstanceXml, XmlNodeType.Document, null);
        // With no resolver, external DTDs and entities referenced by the instance XML are not
        // fetched.
        xmlReader.XmlResolver = null;
        template.Transform(xmlReader, xmlWriter);
        
        xmlWriter.Flush();
        // Rewinds after flushing, so the reader starts at the beginning of the transformed output.
        ms.Position = 0;
        sb.Append(new StreamReader(ms).ReadToEnd());
    }

    /// <summary>
    /// Column positions within a comment row; length is the column count.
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

    /// <summary>
    /// Column positions within a recipient row, as read by LoadAndReturnRecipients; length is the
    /// column count.
    /// </summary>
    internal static class eContact
    {
        public const int SID = 0; 
        public const int ID = 1; 
        public const int Name = 2; 
        public const int NameFirst = 3; 
        public const int NameLast = 4; 
        public const int NameMiddle = 5; 
        public const int UserName = 6; 
        public const int Email = 7; 
        public const int CreatedDateF = 8; 
        public const int length = 9;
    }

    /// <summary>
    /// Column positions within a form data row; SendNotification reads only DataSID and Value.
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
