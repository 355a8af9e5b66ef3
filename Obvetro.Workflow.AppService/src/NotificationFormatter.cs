/*
 * Fills in a workflow task's notification subject and body by replacing <pf ...> placeholder tags
 * with formatted instance data, links and attachment references. The full Format overload reads
 * each tag's prefill attribute into a TaskPrefill, numbering body tags first and subject tags
 * after them. It then has the task engine load their values and runs Regex.Replace over the body
 * and then the subject; the callbacks pick each tag's prefill by a shared running counter. Link
 * templates from GetFormattedEmailLinks carry tokens such as #owner_sid# that the callbacks fill
 * in, and values are HTML-encoded only for HTML email. The task's AttachmentsAsLinks flag decides
 * whether files are gathered as attachment records or written into the body as token-bearing
 * links, and the shorter overload flips that flag to produce both body variants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Globalization;

using Newtonsoft.Json;
using HandlebarsDotNet;
using Obvetro.Workflow.IPlugIn.ITask;
using Obvetro.Workflow.AppService.Notification;

namespace Obvetro.Workflow.AppService
{
    public partial class NotificationFormatter
    {
        /// <summary>
        /// Set once by the constructor; the engine loads prefill values, and the token supplies the
        /// data instance, locale, user ID and data ID used throughout.
        /// </summary>
        TaskEngine _taskEngine;
        Token _token;
        /// <summary>
        /// Handlebars grid layout: a bold header cell for each entry of colHeaders, then one row
        /// for each entry of rows, shaded when that row's isEven is true, with one cell per item
        /// showing its value.
        /// </summary>
        static string _gridTemplate =
            "<table>\r\n" +
            "    <tr>\r\n" +
            "    {{#each colHeaders}}\r\n" +
            "        <th style='font-weight: bold; border: 1px solid black; padding: 3px;'>{{this}}</th>\r\n" +
            "    {{/each}}\r\n" +
            "    </tr>\r\n" +
            "    {{#each rows}}\r\n" +
            "        {{#if isEven}}\r\n" +
            "            <tr style='background-color: #f5f5f5;'>\r\n" +
            "        {{else}}\r\n" +
            "            <tr>\r\n" +
            "        {{/if}}\r\n" +
            "        {{#each this}}\r\n" +
            "            <td style='border: 1px solid black; padding: 3px;'>\r\n" +
            "                <span>{{value}}</span>\r\n" +
            "            </td>\r\n" +
            "        {{/each}}\r\n" +
            "        </tr>\r\n" +
            "    {{/each}}\r\n" +
            "</table>";
        /// <summary>
        /// Compiled once when the type is initialised and shared by every instance; GetGridHtml
        /// renders decoded grid JSON through it.
        /// </summary>
        static HandlebarsTemplate<object, object> _template = Handlebars.Compile(_gridTemplate);

        public NotificationFormatter(TaskEngine taskEngine, Token token) 
        {
            _taskEngine = taskEngine;
            _token = token;
        }
        
        /// <summary>
        /// Produces the body twice: once in the task's own attachment mode, and once with
        /// attachments as links, which goes to bodyAttsAsLinks. When the task already uses links,
        /// the first body serves for both. The file SID and token lists from both runs are dropped
        /// here, and the subject and attachments of the second run are not used.
        /// </summary>
        public void Format(out string subj, out string body, out string bodyAttsAsLinks, out object attachments, Task baseTask, Instance instance, string threadSID, InstanceRecipientTask irTask, InstanceTask itask)
        { 
            List<string> newFileSids;
            List<string> newOauthAccessTokens;
            
            Format(out subj, out body, out attachments, baseTask, instance, threadSID, irTask, itask, out newFileSids, out newOauthAccessTokens);
            
            if (baseTask.AttachmentsAsLinks)
            {
                bodyAttsAsLinks = body;
                return;
            }
            
            string subj2 = null;
            object att = null;
            
            // Switch it over so attachments are formatted as links, then back for later notifications
            baseTask.AttachmentsAsLinks = true;
            
            Format(out subj2, out bodyAttsAsLinks, out att, baseTask, instance, threadSID, irTask, itask, out newFileSids, out newOauthAccessTokens);            
            // This path runs only when the flag started out false, so setting it to false restores
            // it for later notifications on the same Task object.
            baseTask.AttachmentsAsLinks = false;
        }
        
        /// <summary>
        /// Starts from the task's raw subject and body templates and returns them untouched when no
        /// tag matches and the task has no attachment SIDs. Otherwise each &lt;pf&gt; tag is
        /// replaced by its loaded value or a link, file attachments are gathered or linked, and the
        /// subject is formatted from the same prefill list. fileSids and oauthAccessTokens receive
        /// the file SID and the token of each single-file attachment link written into the body.
        /// </summary>
        public void Format(out string subj, out string body, out object attachments, Task baseTask, Instance instance, string threadSID, InstanceRecipientTask irTask, InstanceTask itask, out List<string> fileSids, out List<string> oauthAccessTokens)
        {
            Attachment.AttachmentService attachmentService = null;

            // Output argument initial values
            subj = baseTask.NotifySubj;
            body = baseTask.NotifyBody;
            attachments = null;
            fileSids = new List<string>();
            oauthAccessTokens = new List<string>();
            
            // Get email links
            var emailLinks = GetFormattedEmailLinks(baseTask, instance);

            // Format date settings
            var sDateFormat = _token.GetDataInstance().GlobalDateFormat;
            EnableFileSecurityChecksExtensions.FromString(_token.GetDataInstance().GetSystemSettingValue("EnableFileSecurityChecks"));
            // Without a global date format, the short date pattern of the token's locale is used,
            // e.g. M/d/yyyy for en-US.
            if (string.IsNullOrEmpty(sDateFormat))
            {
                var retriever = new CultureInfo(_token.Locale);
                sDateFormat = retriever.DateTimeFormat.ShortDatePattern;
            }

            // Matches a whole <pf ...> opening tag up to its first '>'. Without a recipient task,
            // the lookahead skips tags whose attributes mention Current Task, so those tags are
            // neither counted nor replaced and stay in the text. With a recipient task, every <pf>
            // tag is taken.
            Regex r = new Regex(@"<pf\s(?![^>]*Current Task)[^>]*>");
            if (irTask != null)
            {
                r = new Regex(@"<pf\s[^>]*>");
            }
            // Captures prefill= with its quoted value; the value may not contain either quote
            // character, so it ends at the first quote.
            Regex r2 = new Regex(@"prefill=['""][^""']*['""]");
            // Body and subject are scanned with the same pattern that the later Replace calls use,
            // so the match lists and the replacement callbacks see the same tags in the same
            // order.
            var matches = r.Matches(baseTask.NotifyBody);
            var matchesSubj = r.Matches(baseTask.NotifySubj);

            // Get prefill results
            var prefills = new List<TaskPrefill>();
            // Ordinal counter shared by both loops: body tags get 0..n-1 and subject tags continue
            // from n. After the loops it holds the total tag count.
            int i = 0;
            foreach (Match m in matches)
            {
                // The prefill attribute, in double or single quotes, must hold
                // "type|field[|taskSID[|linkText]]"; a tag without a prefill attribute or with
                // fewer than two parts throws here.
                var prefillParts = r2.Match(m.Value).Value.Split(new[] { '=' }, 2)[1].Replace("\"", "").Replace("'", "").Split(new[] { '|' });
                var pf = new TaskPrefill() 
                                { 
                                    Ordinal = i,
                                    PrefillType = prefillParts[0],
                                    PrefillField = prefillParts[1],
                                    TaskSID = prefillParts.Length > 2 ? prefillParts[2] : null,
                                    CustomLinkText = prefillParts.Length > 3 ? prefillParts[3] : null
                                   };
                prefills.Add(pf);
                i++;
            }
            // Subject tags are parsed the same way; their prefills follow the body's in the list,
            // which the subject callback depends on.
            foreach (Match m in matchesSubj)
            {
                var prefillParts = r2.Match(m.Value).Value.Split(new[] { '=' }, 2)[1].Replace("\"", "").Replace("'", "").Split(new[] { '|' });
                var pf = new TaskPrefill() 
                                { 
                                    Ordinal = i,
                                    PrefillType = prefillParts[0],
                                    PrefillField = prefillParts[1],
                                    TaskSID = prefillParts.Length > 2 ? prefillParts[2] : null,
                                    CustomLinkText = prefillParts.Length > 3 ? prefillParts[3] : null
                                    };
                prefills.Add(pf);
                i++;
            }

            // Running count of tags replaced so far. Both Replace callbacks pre-increment it, so
            // it indexes the body's prefills first and then carries on into the subject's.
            int prefillReplaceCnt = 0;

            // Used to store file sids and oauth access tokens
            var temporaryFileSids = new List<string>();
            var temporaryOauthAccessTokens = new List<string>();
            
            // Values are loaded only when at least one placeholder was found or the task has its
            // own attachments; otherwise the templates are returned as they are.
            if (i > 0 || !string.IsNullOrEmpty(baseTask.NotifyAttachmentSIDs))
            {
                // Note: we're overwriting the "prefills" variable with the prefills that have their values and impacts loaded
                prefills = _taskEngine.SetPrefillValues(prefills, instance.SID, irTask, threadSID, null) as List<TaskPrefill>;
                
                // Stays null unless at least one file record is found, so attachments is null when
                // nothing is attached.
                List<Dictionary<string, string>> localAttachments = null;
                // Replaces each body tag with text built from its prefill. A non-null value is
                // formatted by its data type or control kind; a null value is treated as a link
                // field named by PrefillField.
                body = r.Replace(baseTask.NotifyBody, me =>
                {
                    // Regex.Replace calls this once per match, in order, and the pre-increment
                    // turns the running count into a zero-based index: the first tag moves the
                    // count from 0 to 1 and reads prefills[0].
                    var currPrefill = prefills[++prefillReplaceCnt - 1];
                    
                    if (currPrefill.Value != null)
                    {
                        // Set when the text placed in the body is markup built here, such as
                        // line-item markup or attachment anchors, so the final step does not
                        // HTML-encode it.
                        bool valueIsMarkup = false;

                        // These will have special handling
                        if (currPrefill.DataType == DataType.LineItem)
                        {
                            // For HTML email a line item shows the markup in Meta1 instead of its
                            // value; for plain text the value falls through to the final step.
                            if (baseTask.EmailFormat == EmailFormat.HTML)
                            {
                                prefills[prefillReplaceCnt - 1].Value = currPrefill.Meta1;
                                valueIsMarkup = true;
                            }                           
                        } 
                        // attachments
                        else if (currPrefill.DataType == DataType.FileAttachment && baseTask.IncludeAttachments && !string.IsNullOrEmpty((currPrefill.Value as string)))
                        {
                            // Not as links: the file records are gathered for attaching, and the
                            // tag itself still falls through to the final step, which writes the
                            // encoded value.
                            if (!(baseTask.AttachmentsAsLinks))
                            {
                                attachmentService = attachmentService ?? new Attachment.AttachmentService(_token);
                                string meta2 = null;
                                
                                if (currPrefill.Meta2 != null)
                                {
                                    meta2 = currPrefill.Meta2;
                                }

                                // A comma past the first character marks Meta2 as a list of file
                                // SIDs, each looked up separately; e.g. "f1,f2" gives two lookups.
                                // Otherwise the single file is looked up by the prefill's
                                // InstanceDataSID. Lookups that return null are skipped.
                                if (!string.IsNullOrEmpty(meta2) && meta2.IndexOf(',') > 0) {
                                    string[] valueArr = meta2.Split(',');
                                    for (int v = 0; v < valueArr.Length; v++)
                                    {
                                        var att = attachmentService.GetFileInfo(instance.SID, "instance", valueArr[v], "data");
                                        if (att != null)
                                        {
                                            localAttachments = localAttachments ?? new List<Dictionary<string, string>>();
                                            localAttachments.Add(att);
                                        }
                                    }
                                } else {
                                    var att = attachmentService.GetFileInfo(instance.SID, "instance", currPrefill.InstanceDataSID, "data");
                                    if (att != null)
                                    {
                                        localAttachments = localAttachments ?? new List<Dictionary<string, string>>();
                                        localAttachments.Add(att);
                                    }
                                }
                            }
                            else if (emailLinks.ContainsKey("attachment_link"))
                            {
                                OAuthService oauth = new OAuthService();

                                if (!string.IsNullOrEmpty(currPrefill.Meta2) && currPrefill.Meta2.IndexOf(',') > 0) {
                                    string temp1 = "";
                                    // Value holds display names and Meta2 holds the file SIDs,
                                    // both comma-separated; e.g. Value "a.pdf,b.pdf" with Meta2
                                    // "s1,s2" gives two links titled a.pdf and b.pdf.
                                    string[] valueLinkArr = currPrefill.Value.ToString().Split(',');
                                    string[] valueSidArr = currPrefill.Meta2.Split(',');
                                    // One link per SID in Meta2. A name from Value is paired by
                                    // position only when both list as many entries; a name with a
                                    // comma splits into more, and then each link shows its SID.
                                    for (int v = 0; v < valueSidArr.Length; v++)
                                    {
                                       // generate the app authentication token
                                        Guid appAuthToken = Guid.ParseExact(
                                            oauth.GenerateRestrictedAccessToken(_token.DataID, _token.UserID, new int[] { 4 }), "N");

                                        // ParseExact with "N" requires the generated token to be
                                        // 32 hex digits without hyphens and throws FormatException
                                        // otherwise; "D" writes it back in the hyphenated
                                        // 8-4-4-4-12 form that goes into the link.
                                        string formattedAppAuthToken = appAuthToken.ToString("D");

                                        // replace app auth token name with actual token generated
                                        string eachLink = emailLinks["attachment_link"]
                                            .Replace("#owner_sid#", instance.SID)
                                            .Replace("#object_sid#", valueSidArr[v])
                                            .Replace("#href_title#", EncodeForFormat(baseTask.EmailFormat, valueLinkArr.Length == valueSidArr.Length ? valueLinkArr[v] : valueSidArr[v]));
                                        if (!string.IsNullOrEmpty(formattedAppAuthToken))
                                        {
                                            eachLink = eachLink.Replace("#appauthtoken#", formattedAppAuthToken);
                                        }

                                        // Each file gets its own freshly generated token; links
                                        // are separated by ", " with nothing after the last one.
                                        temp1 = temp1 + eachLink;
                                        if (v < valueSidArr.Length - 1)
                                        {
                                            temp1 = temp1 + ", ";
                                        }
                                    }
                                    // The joined anchors replace the value so that the final step
                                    // writes them; in this multi-file path no file SID or token is
                                    // recorded in the output lists.
                                    prefills[prefillReplaceCnt - 1].Value = temp1;
                                    valueIsMarkup = true;
                                } else {
                                    // generate the app authentication token
                                    Guid appAuthToken = Guid.ParseExact(
                                        oauth.GenerateRestrictedAccessToken(_token.DataID, _token.UserID, new int[] { 4 }), "N");

                                    string formattedAppAuthToken = appAuthToken.ToString("D");

                                    // Meta2 is the file SID in the single-file case and may be
                                    // null; string.Replace with a null replacement removes
                                    // #file_sid# from the link.
                                    var fileSid = currPrefill.Meta2;

                                    // Add to temp list so we can output as an argument
                                    temporaryFileSids.Add(fileSid);

                                    // replace app auth token name with actual token generated
                                    string eachLink = emailLinks["attachment_link"]
                                        .Replace("#owner_sid#", instance.SID)
                                        .Replace("#object_sid#", currPrefill.InstanceDataSID)
                                        .Replace("#context_sid#", itask.InstanceTaskBaseNotSid)                                    
                                        .Replace("#href_title#", EncodeForFormat(baseTask.EmailFormat, currPrefill.Value.ToString()))
                                        .Replace("#file_sid#", fileSid);
                                    // The token is recorded next to the file SID, so the two
                                    // output lists get matching entries.
                                    if (!string.IsNullOrEmpty(formattedAppAuthToken))
                                    {
                                        temporaryOauthAccessTokens.Add(formattedAppAuthToken);                                    
                                        eachLink = eachLink.Replace("#appauthtoken#", formattedAppAuthToken);
                                    }

                                    prefills[prefillReplaceCnt - 1].Value = eachLink;
                                    valueIsMarkup = true;
                                }
                            }
                        }
                        else
                        {
                            // Contact search values are comma-separated contact SIDs. Each is
                            // looked up, and the names found are joined with commas, dropping
                            // unknown SIDs and the trailing comma; e.g. "c1,c2" with only c1 known
                            // gives c1's name alone. These special cases return directly and skip
                            // the final step.
                            if (currPrefill.Meta2 == "ContactSearch" && prefills[prefillReplaceCnt - 1].Value != null)
                            {
                                var cSvc = new Contact.ContactService(_token);
                                var arr = prefills[prefillReplaceCnt - 1].Value.ToString().Split(',');
                                var aName = "";
                                foreach (var con in arr)
                                {
                                    var a = cSvc.Select(con).FirstOrDefault();
                                    if (a != null)
                                    {
                                        aName = aName + a.Name + ",";
                                    }
                                }
                                if (aName.Length > 0)
                                {
                                    aName = aName.Substring(0, aName.Length-1);
                                }
                                return EncodeForFormat(baseTask.EmailFormat, aName);
                            }
                            else if (currPrefill.Meta2 == "Grid" && prefills[prefillReplaceCnt - 1].Value != null)
                            {
                                // Grid values are JSON rendered through the Handlebars grid
                                // template and returned without further encoding; Handlebars
                                // escapes each {{value}} and header itself.
                                return GetGridHtml(currPrefill.Value.ToString());
                            }
                            else if (currPrefill.Meta2 == "SearchBox" && prefills[prefillReplaceCnt - 1].Value != null)
                            {
                                // Search box controls show Meta1 rather than the stored value.
                                return EncodeForFormat(baseTask.EmailFormat, currPrefill.Meta1);
                            }
                            else if (currPrefill.PrefillField == "Group" && prefills[prefillReplaceCnt - 1].Value != null)
                            {
                                // Groups are matched by field name rather than Meta2, and their
                                // SIDs are resolved to names the same way as contacts.
                                var gSvc = new Group.GroupService(_token);
                                var arr = prefills[prefillReplaceCnt - 1].Value.ToString().Split(',');
                                var gName = "";
                                foreach (var con in arr)
                                {
                                    var a = gSvc.Select(con).FirstOrDefault();
                                    if (a != null)
                                    {
                                        gName = gName + a.Name + ",";
                                    }
                                }
                                if (gName.Length > 0)
                                {
                                    gName = gName.Substring(0, gName.Length - 1);
                                }
                                return EncodeForFormat(baseTask.EmailFormat, gName);
                            }
                            else if (currPrefill.Meta2 == "Number" && prefills[prefillReplaceCnt - 1].Value != null && prefills[prefillReplaceCnt - 1].Meta1.Length > 0)
                            {
                                // Numbers use Meta1 when it is non-empty; otherwise the raw value
                                // goes to the final step.
                                return EncodeForFormat(baseTask.EmailFormat, prefills[prefillReplaceCnt - 1].Meta1);
                            }
                            // Format any fields specified as calendar.
                            else if (currPrefill.Meta2 == "Calendar" && (currPrefill.DataType == DataType.DateTime || currPrefill.DataType == DataType.Unknown))
                            {
                                // Calendar fields show the date only, in the date format chosen
                                // above.
                                if (string.IsNullOrEmpty(currPrefill.Value.ToString()))
                                {
                                    return "";
                                }
                                else
                                {
                                    DateTime dt = Convert.ToDateTime(currPrefill.Value);
                                    return dt.ToString(sDateFormat);
                                }
                            }
                                
                            else if (currPrefill.Value is DateTime)
                                {
                                    if (string.IsNullOrEmpty(currPrefill.Value.ToString()))
                                    {
                                        return "";
                                    }
                                    else
                                    {
                                        DateTime dt = Convert.ToDateTime(currPrefill.Value);
                                        // Other date-time values get the time added when the
                                        // pattern is shorter than 11 characters, e.g. "M/d/yyyy"
                                        // (8) becomes "M/d/yyyy h:mm tt"; a pattern of 11 or more
                                        // characters is used as is.
                                        string format = sDateFormat.Length < 11 ? sDateFormat + " h:mm tt" : sDateFormat;
                                        return dt.ToString(format);
                                    }
                                }
                        }

                        // Final step for everything not returned above: markup built here is
                        // written raw, and other text is HTML-encoded for HTML email.
                        string valueText = prefills[prefillReplaceCnt - 1].Value.ToString();
                        return valueIsMarkup ? valueText : EncodeForFormat(baseTask.EmailFormat, valueText);

                    }

                    // A null value marks a link field, and PrefillField names which link. These
                    // lookups use the dictionary indexer, which throws KeyNotFoundException when
                    // the key was not added.
                    if (currPrefill.PrefillField == "TaskLink" || currPrefill.PrefillField == "TASK_LINK")
                    {
                        // CustomLinkText comes from the fourth part of the prefill attribute and
                        // replaces the link's visible text.
                        if (currPrefill.CustomLinkText == null)
                        {
                            return emailLinks["task_link"];
                        }
                        else
                        {
                            return ReplaceLinkWithCustomText(emailLinks["task_link"], currPrefill.CustomLinkText);
                        }
                    }
                    else if (currPrefill.PrefillField == "RequestLink" || currPrefill.PrefillField == "ReqLink" || currPrefill.PrefillField == "REQUEST_LINK")
                    {
                        if (currPrefill.CustomLinkText == null)
                        {
                            return emailLinks["request_link"];
                        }
                        else
                        {
                            return ReplaceLinkWithCustomText(emailLinks["request_link"], currPrefill.CustomLinkText);
                        }
                    }
                    else if (currPrefill.PrefillField == "CompletedFormLink")
                    {
                        if (currPrefill.CustomLinkText == null)
                        {
                            // Meta1 and Meta2 supply the recipient task SID and the process task
                            // SID for the completed-form link's tokens.
                            return emailLinks["completed_form_link"].Replace("#ireciptask_sid#", currPrefill.Meta1.ToString()).Replace("#processTaskSid#", currPrefill.Meta2.ToString());
                        }
                        else
                        {
                            return ReplaceLinkWithCustomText(emailLinks["completed_form_link"], currPrefill.CustomLinkText)
                                .Replace("#ireciptask_sid#", currPrefill.Meta1.ToString())
                                .Replace("#processTaskSid#", currPrefill.Meta2.ToString());
                        }
                    }
                    else if (currPrefill.PrefillField == "MobileTaskLink")
                    {
                        // This key is present only when MobileEmailLinkURL is set.
                        return emailLinks["mobile_task_link"];
                    }
                    else if (currPrefill.PrefillField == "MobileRequestLink")
                    {
                        return emailLinks["mobile_request_link"];
                    }
                    else if (currPrefill.PrefillField == "IntranetTaskLink")
                    {
                        return emailLinks["intranet_task_link"];
                    }
                    else if (currPrefill.PrefillField == "IntranetRequestLink")
                    {
                        return emailLinks["intranet_request_link"];
                    }
                    else if (currPrefill.PrefillField.StartsWith("ApprovalLink"))
                    {
                        // The suffix after ApprovalLink becomes the choice; e.g. ApprovalLink2
                        // puts 2 into #prtaskatt_id#. Description becomes the encoded title, and
                        // #ireciptask_id# and #appauthtoken# are left in the text.
                        return emailLinks["approval_link"].Replace("#prtaskatt_id#", this.GetRecipTaskAtt(currPrefill.PrefillField)).Replace("#href_title#", EncodeForFormat(baseTask.EmailFormat, currPrefill.Description));
                    }
                    else
                    {
                        // Any other tag with a null value is removed.
                        return string.Empty;
                    }
                });

                // Handle task attachments
                if (!string.IsNullOrEmpty(baseTask.NotifyAttachmentSIDs))
                {
                    // Task-level attachments are comma-separated SIDs looked up against the task
                    // rather than the instance.
                    string[] valueArr = baseTask.NotifyAttachmentSIDs.Split(',');
                    attachmentService = attachmentService ?? new Attachment.AttachmentService(_token);
                    string temp = "";

                    for (int v = 0; v < valueArr.Length; v++)
                    {
                        var att = attachmentService.GetFileInfo(baseTask.SID, "task", valueArr[v], null);
                        if (att != null)
                        {
                            // Not as links: added to the same list as the prefill attachments.
                            if (!(baseTask.AttachmentsAsLinks))
                            {
                                localAttachments = localAttachments ?? new List<Dictionary<string, string>>();
                                localAttachments.Add(att);
                            }
                            else if (emailLinks.ContainsKey("attachment_link"))
                            {
                                // generate the app authentication token
                                string appAuthToken = new OAuthService().GenerateRestrictedAccessToken(_token.DataID, _token.UserID,
                                    new int[] { 4 });

                                // replace app auth token name with actual token generated
                                string eachLink = emailLinks["attachment_link"]
                                    .Replace("#owner_sid#", baseTask.SID)
                                    .Replace("#object_sid#", valueArr[v])
                                    .Replace("#href_title#", EncodeForFormat(baseTask.EmailFormat, att["formatted_filename"]))
                                    .Replace("#file_sid#", att["key"])
                                    .Replace("#context_sid#", itask.InstanceTaskBaseNotSid);
                                if (!string.IsNullOrEmpty(appAuthToken))
                                {
                                    eachLink = eachLink.Replace("#appauthtoken#", appAuthToken);
                                }

                                // Links are joined with ", " and appended to the end of the body
                                // when the loop reaches the last SID with its file found. Unlike
                                // prefill links, this token is used as returned, without GUID
                                // reformatting, and it is not recorded in the output lists.
                                temp = temp + eachLink;
                                if (v < valueArr.Length - 1)
                                {
                                    temp = temp + ", ";
                                }
                                else
                                {
                                    body = body + temp;
                                }
                            }
                        }
                    }
                }

                // Null when no file record was found in either pass.
                attachments = localAttachments;

                // only format the subject if we don't have any remaining prefill controls in the body
                if (prefillReplaceCnt <= i)
                {
                    // Only a few control kinds get special handling in the subject, and no value
                    // is HTML-encoded here.
                    subj = r.Replace(baseTask.NotifySubj, me =>
                    {
                        // Continues the shared count, so the first subject tag reads the prefill
                        // at the body's tag count, matching the ordinals assigned when the subject
                        // was parsed.
                        var currPrefill = prefills[++prefillReplaceCnt - 1];

                        if (currPrefill.Value != null)
                        {
                            if (currPrefill.Meta2 == "ContactSearch")
                            {
                                var cSvc = new Contact.ContactService(_token);
                                var arr = prefills[prefillReplaceCnt - 1].Value.ToString().Split(',');
                                var aName = "";
                                foreach (var con in arr)
                                {
                                    var a = cSvc.Select(con).FirstOrDefault();
                                    if (a != null)
                                    {
                                        aName = aName + a.Name + ",";
                                    }
                                }
                                if (aName.Length > 0)
                                {
                                    aName = aName.Substring(0, aName.Length - 1);
                                }
                                // Same contact-name lookup as in the body, returned without
                                // encoding.
                                return aName;
                            }
                            else if (currPrefill.Meta2 == "SearchBox" && prefills[prefillReplaceCnt - 1].Value != null)
                            {
                                return currPrefill.Meta1;
                            }
                            else if (currPrefill.Meta2 == "Calendar" && (currPrefill.DataType == DataType.DateTime || currPrefill.DataType == DataType.Unknown))
                            {
                                if (string.IsNullOrEmpty(currPrefill.Value.ToString()))
                                {
                                    return "";
                                }
                                else
                                {
                                    DateTime dt = Convert.ToDateTime(currPrefill.Value);
                                    return dt.ToString(sDateFormat);
                                }
                            }
                            else if (currPrefill.Value is DateTime)
                            {
                                if (string.IsNullOrEmpty(currPrefill.Value.ToString()))
                                {
                                    return "";
                                }
                                else
                                {
                                    DateTime dt = Convert.ToDateTime(currPrefill.Value);
                                    string format = sDateFormat.Length < 11 ? sDateFormat + " h:mm tt" : sDateFormat;
                                    return dt.ToString(format);
                                }
                            }
                            return prefills[prefillReplaceCnt - 1].Value.ToString();
                        }
                        else
                        {
                            // Null values, link fields included, become empty text in the subject.
                            return string.Empty;// no value
                        }                        
                    });
                }
            }
            
            // Filled on every path; empty when no single-file attachment link was written.
            fileSids.AddRange(temporaryFileSids);
            oauthAccessTokens.AddRange(temporaryOauthAccessTokens);
            // Line breaks and tabs are stripped, including any brought in by values, so the
            // subject stays on one line.
            subj = Regex.Replace(subj, @"[\r\n\t]", "");
        }

        /// <summary>
        /// Builds the link templates keyed by name. Tokens such as "#owner_sid#" are filled in
        /// later by the caller. Keys are added only when their base URL is set, except the task,
        /// request and completed-form links, which the prefills always read: without EmailLinkURL
        /// or an override they are relative to the dashboard route.
        /// </summary>
        internal Dictionary<string, string> GetFormattedEmailLinks(Task baseTask, Instance instance)
        {
            var data = _token.GetDataInstance();

            // Handle email link
            var emailLink = data.GetSystemSettingValue("EmailLinkURL") ?? string.Empty;

            // The task's override wins. The process is loaded only when the instance's process is
            // flagged as having one, and an empty process override is ignored.
            string emailUrlOverride = null;
            if (!string.IsNullOrEmpty(baseTask.EmailUrlOverride))
            {
                emailUrlOverride = baseTask.EmailUrlOverride;
            }
            else if (instance.Process != null && instance.Process.HasEmailUrlOverride)
            {
                // Query database to get process
                var process = new Process.ProcessService(_token).Select(instance.Process.SID, true)[0];
                if (!string.IsNullOrEmpty(process.EmailUrlOverride))
                {
                    emailUrlOverride = process.EmailUrlOverride;
                }
            }

            // Check for the process and task task overrides
            if (!string.IsNullOrEmpty(emailUrlOverride))
            {
                emailLink = emailUrlOverride;
            }

            if (!emailLink.EndsWith("/#/section-dashboard"))
            {
                emailLink += "/#/section-dashboard";
            }
            // Parsed from the setting; below, it decides which attachment link, if any, is
            // offered.
            var fileProxyMode = EnableFileSecurityChecksExtensions.FromString(data.GetSystemSettingValue("EnableFileSecurityChecks"));
            
            // Handle mobile email link
            var mobileEmailLink = data.GetSystemSettingValue("MobileEmailLinkURL");

            // Handle intranet email link
            var intranetEmailLink = data.GetSystemSettingValue("ServiceURL");
            if (!string.IsNullOrEmpty(intranetEmailLink) && !intranetEmailLink.StartsWith("http"))
            {
                intranetEmailLink = $"{data.Scheme}://{intranetEmailLink}";
            }

            // Check for the process and task task overrides
            if (!string.IsNullOrEmpty(emailUrlOverride))
            {
                // An override also replaces the service URL, so approval and attachment links
                // point at it too.
                intranetEmailLink = emailUrlOverride;
            }
            
            var links = new Dictionary<string,string>();

            if(!string.IsNullOrEmpty(intranetEmailLink))
            {
                // Titled links put #href_title# as the anchor text so that each use can supply its
                // own title.
                links.Add("approval_link", FormatTitledLinkStyle(baseTask.EmailFormat, $"{intranetEmailLink}/rest-service/requests/tasks/#ireciptask_id#/approve/?choice=#prtaskatt_id#&approval_token=#appauthtoken#"));

                // isForExternalUser is set when the task type SID equals one fixed SID, compared
                // without regard to case.
                var isForExternalUser = baseTask.TaskTypeSID.Equals("b9a3ff29-93e7-4de4-b5cd-3f6fbf3407a0", StringComparison.InvariantCultureIgnoreCase);

                // Three outcomes: an external task without file security checks enabled gets the
                // streamexternal link; any task that isn't external gets the files API link; an
                // external task with checks enabled gets no attachment_link.
                if (fileProxyMode != EnableFileSecurityChecks.Enabled && isForExternalUser)
                {
                    links.Add("attachment_link", FormatTitledLinkStyle(baseTask.EmailFormat, $"{intranetEmailLink}/rest-service/files/streamexternal/?owner_sid=#owner_sid#&object_sid=#object_sid#&file_token=#appauthtoken#"));
                }
                else if (!(fileProxyMode == EnableFileSecurityChecks.Enabled && isForExternalUser))
                {
                     links.Add("attachment_link", FormatTitledLinkStyle(baseTask.EmailFormat, $"{intranetEmailLink}/api/v2.0/files/#appauthtoken#"));
                }
            }

            // Always true, since the route was appended above, so these three keys are always
            // present.
            if (!string.IsNullOrEmpty(emailLink))
            {
                links.Add("task_link", FormatLinkStyle(baseTask.EmailFormat, $"{emailLink}/recipienttask/#ireciptask_id#"));
                links.Add("request_link", FormatLinkStyle(baseTask.EmailFormat, $"{emailLink}/request/{instance.SID}"));
                links.Add("completed_form_link", FormatLinkStyle(baseTask.EmailFormat, $"{emailLink}/request/{instance.SID}/recipientTask/#ireciptask_sid#/view-powerform?processTaskSid=#processTaskSid#"));
            }
            
            // Mobile links are plain, untitled links and exist only when a mobile URL is set.
            if (!string.IsNullOrEmpty(mobileEmailLink))
            {
                links.Add("mobile_task_link", FormatLinkStyle(baseTask.EmailFormat, $"{mobileEmailLink}/recipienttask/#ireciptask_id#"));
                links.Add("mobile_request_link", FormatLinkStyle(baseTask.EmailFormat, $"{mobileEmailLink}/request/{instance.SID}"));                
            }
            
            return links;
        }

        /// <summary>
        /// Keeps the opening tag and the closing tag and swaps the text between them, e.g. "&lt;a
        /// href=x&gt;x&lt;/a&gt;" with "Open" gives "&lt;a href=x&gt;Open&lt;/a&gt;". A plain-text
        /// link, with no tags, is returned as it is.
        /// </summary>
        private static string ReplaceLinkWithCustomText(string input, string customLinkText)
        {
            // The index just past the first '>' ends the opening tag, and LastIndexOf('<') marks
            // where the closing tag starts.
            int index = input.IndexOf('>') + 1;
            int lastIndex = input.LastIndexOf('<');;

            // A plain-text link has no tags: it stays the address itself.
            if (lastIndex < 0) return input;
            return input.Substring(0, index) + customLinkText + input.Substring(lastIndex);
        }

        /// <summary>
        /// In HTML the address is both the target and the visible text; plain text gets the bare
        /// address.
        /// </summary>
        private string FormatLinkStyle(EmailFormat format, string link)
        {
            if (format == EmailFormat.HTML)
            {
                link = $"<a href=\"{link}\">{link}</a>";
            }
            return link;
        }

        /// <summary>
        /// Like FormatLinkStyle, but the anchor text is the #href_title# token, replaced later;
        /// plain text gets the bare address, which has no title token.
        /// </summary>
        private string FormatTitledLinkStyle(EmailFormat format, string link)
        {
            if (format == EmailFormat.HTML)
            {
                link = $"<a href=\"{link}\">#href_title#</a>";
            }
            return link;
        }

        /// <summary>
        /// Encodes only for HTML email; plain-text email and null text pass through unchanged.
        /// </summary>
        private static string EncodeForFormat(EmailFormat format, string text)
        {
            if (format == EmailFormat.HTML && text != null)
            {
                return WebUtility.HtmlEncode(text);
            }
            return text;
        }

        /// <summary>
        /// Removes every "ApprovalLink" occurrence, leaving the suffix; null stays null.
        /// </summary>
        private string GetRecipTaskAtt(string sLinkCode)
        {
            return sLinkCode?.Replace("ApprovalLink", "");
        }

        /// <summary>
        /// Decodes the JSON into a dynamic object, passes it through handleGrid, then renders it
        /// with the shared template, which reads colHeaders and rows from it.
        /// </summary>
        private string GetGridHtml(string gridJson)
        {
            dynamic grid = DynamicJsonObject.Decode(gridJson);
            this.handleGrid(grid);
            return _template(grid);
        }
    }
}
