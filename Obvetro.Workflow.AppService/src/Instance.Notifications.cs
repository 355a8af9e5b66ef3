/*
 * Creates recipient tasks for a workflow instance task and emails each recipient, building subject
 * and body from the task's notification templates. NotifyRecipients resolves and filters the
 * recipient list and adjusts the instance task's recipient counts. It formats the notification
 * once, then for each recipient resolves delegation through CheckDelegation, inserts an
 * InstanceRecipientTask, and sends mail filled in by AddIRTSpecificData and LocalizeDatesInText.
 * FormatNotification sends brace templates through an XSLT transform of the serialized instance
 * and gives every other template to _notificationFormatter. NotifyRecipient resends the
 * notification for one existing recipient task, falling back to a default template from
 * notifications.xml when formatting throws.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using System.Data;
using Obvetro.Common;
using static Obvetro.Workflow.AppService.Token;
using System.IO;
using System.Web;
using MongoDB.Bson;


namespace Obvetro.Workflow.AppService
{
	partial class Instance : BaseObject
	{
		public partial class InstanceService : BaseService
		{
            /// <summary>
            /// Returns one of three things: the recipient task for the current user when one was
            /// created in an active state, the Failed placeholder task when nobody remains to
            /// notify, or null. Passing null for recipients makes the method build and evaluate the
            /// list itself. skipDeveloperReassign stops the developer reassign setting from being
            /// read.
            /// </summary>
            public InstanceRecipientTask NotifyRecipients(InstanceTask itask, InstanceTask completedtask, Instance instance, TaskState taskState, List<GroupMember> recipients, bool skipDeveloperReassign, bool AppendCount)
		    {
                // The given list is used as it is. Only a null list triggers the lookup below, so
                // an empty list skips it and goes straight to the no-recipient branch.
                var recipientsToBeNotified = recipients;

                var recipientsToBeNotifiedFinal = new List<GroupMember>();

                InstanceRecipientTask resultTask = null;

                if (recipientsToBeNotified == null)
                {
                    // The list from InitializeRecipients is handed, as the same object, to
                    // EvaluateDynamicRecipients together with the completed task.
                    recipientsToBeNotified = this.InitializeRecipients(itask, instance);

                    this.EvaluateDynamicRecipients(recipientsToBeNotified, completedtask, instance, itask);
                }

                //notify only if the checked label does not already hold the checked value
                bool checkBehaviorEnabled = false;
                string checkLabel = string.Empty;
                string checkValue = string.Empty;

                // Only a task whose type SID equals this value can turn on the check. For every
                // other type, every recipient passes the filter below.
                if (itask.BaseTask.TaskTypeSID == "3eb88f70-b41b-4764-9d5d-0de0752340e6")
                {
                    TaskAttributeService tservice = new TaskAttributeService(this._token);

                    TaskAttributeList attlist = tservice.List(itask.BaseTask.SID, null);

                    TaskAttribute att;

                    // CHECK_VALUE is only looked up once CHECK_LABEL exists, and the check is
                    // turned on only when both attributes are found. A label without a value
                    // leaves it off.
                    att = attlist.Find(ta => ta.KeyID == "CHECK_LABEL");
                    if (att != null){
                        checkLabel = att.Value;

                        att = attlist.Find(ta => ta.KeyID == "CHECK_VALUE");

                        if (att != null)
                        {
                            checkValue = att.Value;
                            checkBehaviorEnabled = true;
                        }
                    }
                }

                //filter any duplicates
                foreach (var rec in recipientsToBeNotified)
                {
                    // When the check is on, a recipient is dropped if
                    // AlreadyCompletedWithSkipValue returns true for this base task, instance,
                    // recipient SID and label/value pair. Otherwise every recipient is kept.
                    if (!checkBehaviorEnabled || !this._ireciptaskService.AlreadyCompletedWithSkipValue(itask.BaseTask.SID, instance.SID, rec.SID, checkLabel, checkValue))
                    {
                        recipientsToBeNotifiedFinal.Add(rec);
                    }
                }

                // System form tasks skip this branch even with no recipients. They fall to the
                // else branch, where the empty loop creates no recipient tasks and resultTask
                // stays null.
                if (recipientsToBeNotifiedFinal.Count == 0 && !this.IsSystemFormTask(itask.BaseTask, instance))
                {
                    //no recipients: just create a basic ireciptask and set it to failed
                    InstanceRecipientTask irecipTask = new InstanceRecipientTask();
                    irecipTask._token = this._token;
                    irecipTask.InstanceTaskSID = itask.SID;
                    // The placeholder is owned by the system user of the current data ID, so a
                    // record exists even though no real recipient does.
                    irecipTask.UserSID = SecurityService.SystemToken(this._token.DataID).UserID;
                    irecipTask.BaseTask = itask.BaseTask;
                    irecipTask.TaskState = TaskState.Failed;
                    // Setting count, required and complete all to 1 records one required recipient
                    // as already complete. These counts are saved through UpdateRecipientsRequired
                    // before the placeholder is inserted.
                    itask.RecipientCnt = 1;
                    itask.RecipientReq = 1;
                    itask.RecipientComplete = 1;
                    this._itaskService.UpdateRecipientsRequired(itask);
                    // Insert returns the stored task, whose SID is needed to link the system
                    // user's instance copy.
                    irecipTask = this._ireciptaskService.Insert(irecipTask);
                    this._contactService.InsertInstanceCopy(irecipTask.UserSID, instance.SID, irecipTask.SID, true);
                    // Start and end get the same UTC moment, and SetState with true then saves the
                    // Failed state. The SetState call at the end of the recipient loop passes no
                    // second argument.
                    irecipTask.StartDate = DateTime.UtcNow;
                    irecipTask.EndDate = DateTime.UtcNow;
                    this._ireciptaskService.SetState(irecipTask, true);
                    resultTask = irecipTask;
                }
                else
                {
                    //update recipients required count
                    if (itask.RecipientCnt != recipientsToBeNotifiedFinal.Count)
                    {
                        // RecipientCnt always follows the filtered count, and RecipientReq follows
                        // it too except under Single processing. For example, with 3 recipients
                        // and Single the stored required value is kept, while any other mode sets
                        // it to 3. Nothing is written when the count already matches.
                        itask.RecipientCnt = recipientsToBeNotifiedFinal.Count;

                        if (itask.BaseTask.RecipientProcessing != "Single" &&
                            itask.RecipientReq != recipientsToBeNotifiedFinal.Count)
                        {
                            itask.RecipientReq = recipientsToBeNotifiedFinal.Count;
                        }

                        this._itaskService.UpdateRecipientsRequired(itask);
                    }

                    // Recipients are sorted on their Ordinal property through DynamicComparer. The
                    // first entry after sorting supplies least_ordinal for Sequential processing.
                    DynamicComparer<GroupMember> GroupMemberComparer =
                        new DynamicComparer<GroupMember>("Ordinal");
                    recipientsToBeNotifiedFinal.Sort(GroupMemberComparer.Compare);

                    // Matches month/day/four-digit-year dates followed by h:mm:ss and AM or PM, so
                    // LocalizeDatesInText can rewrite them for each recipient's time zone.
                    System.Text.RegularExpressions.Regex dateregex =
                        new System.Text.RegularExpressions.Regex(@"[0-9]+/[0-9]+/[0-9]{4} [0-9]+:[0-9]{2}:[0-9]{2} [AP]M");

                    // An override stored on the instance task replaces the state passed in, for
                    // every recipient task created below.
                    if (itask.OverrideTaskState != null)
                    {
                        taskState = (TaskState)itask.OverrideTaskState;
                    }

                    // Formatting runs once for all recipients. Per-recipient values such as dates
                    // and the approval token are substituted later, inside the loop.
                    string subj = null;
                    string body = null;
                    object attachments = null;
                    var myFileSids = new List<string>();
                    var myOauthAccessTokens = new List<string>();

                    try
                    {
                        // The file SIDs and OAuth tokens returned here are paired by index in the
                        // loop below.
                        this.FormatNotification(out subj, out body, out attachments, itask.BaseTask, instance,
                            itask.ThreadSID, null, itask, out myFileSids, out myOauthAccessTokens);
                    }
                    catch (Exception ex)
                    {
                        // On a formatting failure, the base task's templates are replaced by an
                        // error text carrying the exception message and stack trace, the format is
                        // set to TEXT, and formatting runs again. An exception from this second
                        // call is not caught here.
                        itask.BaseTask.NotifyBody = "ERROR IN THE CUSTOM NOTIFICATION FOR THIS EMAIL. PLEASE NOTIFY THE PROCESS OWNER\n\n" + ex.Message + "\n\n" + ex.StackTrace;
                        itask.BaseTask.NotifySubj = "Error in " + itask.BaseTask.Name + " notification for request id " + instance.ID.ToString() + " (" + instance.ProcessName + ")";
                        itask.BaseTask.EmailFormat = EmailFormat.TEXT;

                        this.FormatNotification(out subj, out body, out attachments, itask.BaseTask, instance,
                            itask.ThreadSID, null, itask, out myFileSids, out myOauthAccessTokens);
                    }

                    // Zero is only a fallback. This branch is reached with an empty list only for
                    // system form tasks, and there the loop does nothing.
                    int least_ordinal =
                        recipientsToBeNotifiedFinal.Count > 0 ? recipientsToBeNotifiedFinal[0].Ordinal : 0;
                    bool oneIsCompleter = false;
                    bool developerReassign = false;
                    bool userReassigned = false;
                    bool notificationSent = false;
                    bool developerReassignSkip = false;

                    // Developer reassign is read only for processes in Development when the caller
                    // has not asked to skip it. It is on when the data instance setting equals
                    // Yes, ignoring case.
                    if (instance.Process.PublishStatus == PublishStatus.Development && !skipDeveloperReassign)
                    {
                        developerReassignSkip = this._token.GetDataInstance().DeveloperReassign.Equals("Yes",
                            StringComparison.InvariantCultureIgnoreCase);
                    }

                    var lowLevelProcess = instance.Process;
                    // With an email URL override, the process is reloaded through Select with
                    // true, and the first result supplies EmailFromOverride below.
                    if (lowLevelProcess.HasEmailUrlOverride)
                    {
                        lowLevelProcess = _processService.Select(instance.Process.SID, true)[0];
                    }

                    foreach (var recipient in recipientsToBeNotifiedFinal)
                    {

                        // A fresh parameter dictionary for each recipient keeps values set for one
                        // recipient from carrying over to the next.
                        Dictionary<string, object> emailparams = this.GetEmptyEmailParams();

                        emailparams["EMAIL_FORMAT"] = itask.BaseTask.EmailFormat;

                        // Email from override. Task First then Process.
                        if (!string.IsNullOrEmpty(itask.BaseTask.EmailFromOverride))
                        {
                            emailparams["EMAIL_FROM"] = itask.BaseTask.EmailFromOverride;
                        }
                        else if (!string.IsNullOrEmpty(lowLevelProcess.EmailFromOverride))
                        {
                            // When neither override is set, EMAIL_FROM keeps whatever
                            // GetEmptyEmailParams put there.
                            emailparams["EMAIL_FROM"] = lowLevelProcess.EmailFromOverride;
                        }

                        emailparams["EMAIL_ATTACHMENTS"] = attachments;
                        emailparams["EMAIL_ASYNC"] = true; //does not wait for notification to send before continuing

                        // Starts as the listed recipient and may be replaced by a delegate, or by
                        // the instance's user under developer reassign.
                        string currentrecipient_sid = recipient.SID;

                        Contact c = null;

                        //Make sure the recipient is delegating to the right recipient
                        TaskQueueRank taskQueueRank =
                            (TaskQueueRank) (completedtask != null && completedtask.BaseTask != null
                                ? completedtask.BaseTask.TaskQueueRank
                                : TaskQueueRank.Initialization);

                        // The completed task's queue rank goes to CheckDelegation. Without a
                        // completed task the rank is Initialization, which keeps the instance's
                        // own user from delegating. Delegation is only resolved when developer
                        // reassign is off.
                        if (developerReassignSkip == false)
                        {
                            currentrecipient_sid = CheckDelegation(recipient.SID, recipient.SID, instance, taskQueueRank, 0);
                        }

                        // Under developer reassign, delegation was skipped, so
                        // currentrecipient_sid still equals recipient.SID and the task is given to
                        // the instance's user instead.
                        if (developerReassignSkip == true && userReassigned == false && recipient.SID == currentrecipient_sid)
                        {
                            currentrecipient_sid = instance.UserSID;
                        }

                        InstanceRecipientTask irecipTask = new InstanceRecipientTask();
                        irecipTask._token = this._token;
                        irecipTask.InstanceTaskSID = itask.SID;
                        irecipTask.UserSID = currentrecipient_sid;
                        irecipTask.GroupSID = recipient.AssignedGroupSID;
                        irecipTask.BaseTask = itask.BaseTask;
                        // OriginalUserSID is set only when the assignee changed. It records the
                        // listed recipient the task was delegated or reassigned from.
                        if (currentrecipient_sid != recipient.SID)
                        {
                            irecipTask.OriginalUserSID = recipient.SID;
                        }
                        irecipTask.Ordinal = recipient.Ordinal;

                        // Without Sequential processing, every recipient starts in taskState. With
                        // Sequential, only recipients sharing the first Ordinal start in taskState
                        // and the rest are Queued. For example, ordinals 1, 1, 2 give two tasks in
                        // taskState and one Queued.
                        if ((itask.BaseTask.RecipientProcessing != "Sequential") || (itask.BaseTask.RecipientProcessing == "Sequential" && recipient.Ordinal == least_ordinal))
                        {
                            irecipTask.TaskState = taskState;
                        }
                        else
                        {
                            irecipTask.TaskState = TaskState.Queued;
                        }

                        // The task must be inserted first, because the file access tokens and the
                        // instance copy below both use its SID.
                        irecipTask = this._ireciptaskService.Insert(irecipTask);

                        OAuthService oauthService = new OAuthService();

                        // Each attachment file SID gets an access token, built from the OAuth
                        // token at the same index and tied to this recipient task.
                        for (int i = 0; myFileSids != null && i < myFileSids.Count; i++)
                        {
                            string fileSid = myFileSids[i];
                            string theOauthAccessToken = myOauthAccessTokens[i];
                            oauthService.CreateFileAccessToken(theOauthAccessToken, fileSid, "InstanceTaskRecipient", irecipTask.SID, "Notification");
                        }

                        string currentSubj = subj;
                        string currentBody = body;
                        string currentBodyNoLinks = currentBody;
                        object currentAttachments = null;
                        // When the formatted text holds prefill tags, it is written back into the
                        // base task and formatted again for this recipient with attachments turned
                        // off. This changes the shared base task for the recipients that follow.
                        // Without prefill tags, currentBodyNoLinks is simply the body.
                        if (currentBody.Contains("<pf ") || subj.Contains("<pf "))
                        {
                            //use prefill to determine (otherwise string formatting messes it up).
                            itask.BaseTask.NotifyBody = currentBody;
                            itask.BaseTask.NotifySubj = currentSubj;
                            itask.BaseTask.IncludeAttachments = false;

                            _notificationFormatter.Format(out currentSubj, out currentBody, out currentBodyNoLinks, out currentAttachments, itask.BaseTask, instance, itask.ThreadSID, irecipTask, null);
                        }

                        // A token is created only when the shared formatted body contains the
                        // placeholder. Otherwise the placeholder is replaced with an empty string.
                        string approvalToken = body.Contains("#appauthtoken#") ? CreateApprovalToken(currentrecipient_sid) : "";

                        // Scheduled tasks get an instance copy without the true flag and take
                        // their scheduled date from the instance task. No email is sent for them.
                        if (irecipTask.TaskState == TaskState.Scheduled)
                        {
                            this._contactService.InsertInstanceCopy(currentrecipient_sid, instance.SID, irecipTask.SID);
                            irecipTask.ScheduledDate = itask._scheduleddate;
                            this._ireciptaskService.SetScheduledDate(irecipTask);
                        }
                        else if (currentrecipient_sid == _token.UserID
                                 && irecipTask.TaskState != TaskState.None && irecipTask.TaskState != TaskState.Queued)
                        {
                            // This is the current user's own task, so it becomes the result. A
                            // current-user task in state None or Queued falls through to the
                            // general branch instead.
                            resultTask = irecipTask;

                            // With developer reassign off, the current user is emailed only when
                            // NotifyPreviousTaskCompleter is set. With it on, the first match goes
                            // to the second branch, which sends whenever SendEmail is set and sets
                            // oneIsCompleter. Any later match then goes through this first branch.
                            if (developerReassignSkip == false || oneIsCompleter == true)
                            {
                                //update instance copy to link both forms/tasks together.
                                c = this._contactService.InsertInstanceCopy(currentrecipient_sid, instance.SID, irecipTask.SID, true);

                                // Emails go out only for PersistenceVersion 0.
                                if (itask.PersistenceVersion == 0 && itask.BaseTask.SendEmail &&
                                    itask.BaseTask.NotifyPreviousTaskCompleter == true)
                                {
                                    string userTimeZone = c.TimeZone;
                                    // The address and time zone come from the contact returned by
                                    // InsertInstanceCopy.
                                    emailparams["EMAIL_TO"] = c.Email;
                                    emailparams["EMAIL_SUBJECT"] =
                                        this.LocalizeDatesInText(AddIRTSpecificData(currentSubj, irecipTask), userTimeZone,
                                            dateregex);
                                    emailparams["EMAIL_BODY"] =
                                        this.LocalizeDatesInText(
                                                AddIRTSpecificData(currentBody, irecipTask)
                                                    .Replace("#appauthtoken#", approvalToken), userTimeZone, dateregex);

                                    // The body with links is emailed first. EMAIL_BODY is then
                                    // rebuilt from the no-links text, and the same dictionary goes
                                    // to PublishNotificationToRedis.
                                    this.SendEmail(emailparams);

                                    emailparams["EMAIL_BODY"] =
                                        this.LocalizeDatesInText(
                                                AddIRTSpecificData(currentBodyNoLinks, irecipTask)
                                                    .Replace("#appauthtoken#", approvalToken), userTimeZone, dateregex);

                                    this.PublishNotificationToRedis(emailparams, c, instance, irecipTask);
                                }
                            }
                            else if (oneIsCompleter == false)
                            {
                                //update instance copy to link both forms/tasks together.
                                c = this._contactService.InsertInstanceCopy(currentrecipient_sid, instance.SID, irecipTask.SID, true);

                                if (itask.PersistenceVersion == 0 && itask.BaseTask.SendEmail)
                                {
                                    string userTimeZone = c.TimeZone;
                                    emailparams["EMAIL_TO"] = c.Email;
                                    emailparams["EMAIL_SUBJECT"] =
                                        this.LocalizeDatesInText(AddIRTSpecificData(currentSubj, irecipTask), userTimeZone,
                                            dateregex);
                                    emailparams["EMAIL_BODY"] =
                                        this.LocalizeDatesInText(
                                                AddIRTSpecificData(currentBody, irecipTask)
                                                    .Replace("#appauthtoken#", approvalToken), userTimeZone, dateregex);

                                    this.SendEmail(emailparams);

                                    emailparams["EMAIL_BODY"] =
                                        this.LocalizeDatesInText(
                                                AddIRTSpecificData(currentBodyNoLinks, irecipTask)
                                                    .Replace("#appauthtoken#", approvalToken), userTimeZone, dateregex);

                                    this.PublishNotificationToRedis(emailparams, c, instance, irecipTask);
                                }

                                //the completer has been notified
                                oneIsCompleter = true;
                            }
                        }
                        else
                        {
                            // Every other recipient lands here, including the current user when
                            // the state is None or Queued. Each gets an instance copy even when no
                            // email is sent.
                            c = this._contactService.InsertInstanceCopy(currentrecipient_sid, instance.SID, irecipTask.SID, true);
                            string toEmail = c.Email;

                            // Only non-Queued states are mailed here, and only when SendEmail is
                            // set.
                            if (irecipTask.TaskState != TaskState.Queued &&
                                irecipTask.TaskState != TaskState.Scheduled && itask.BaseTask.SendEmail)
                            {
                                string userTimeZone = c.TimeZone;

                                // With developer reassign off, each recipient is mailed. With it
                                // on, every task belongs to the instance's user, and
                                // notificationSent limits this branch to one email per call.
                                if (itask.PersistenceVersion == 0 && developerReassignSkip == false)
                                {
                                    emailparams["EMAIL_TO"] = toEmail;
                                    emailparams["EMAIL_SUBJECT"] =
                                        this.LocalizeDatesInText(AddIRTSpecificData(currentSubj, irecipTask), userTimeZone,
                                            dateregex);
                                    emailparams["EMAIL_BODY"] =
                                        this.LocalizeDatesInText(
                                                AddIRTSpecificData(currentBody, irecipTask)
                                                    .Replace("#appauthtoken#", approvalToken), userTimeZone, dateregex);

                                    this.SendEmail(emailparams);

                                    emailparams["EMAIL_BODY"] =
                                        this.LocalizeDatesInText(
                                                AddIRTSpecificData(currentBodyNoLinks, irecipTask)
                                                    .Replace("#appauthtoken#", approvalToken), userTimeZone, dateregex);

                                    this.PublishNotificationToRedis(emailparams, c, instance, irecipTask);
                                }
                                else if (itask.PersistenceVersion == 0)
                                {
                                    if (developerReassignSkip == true && notificationSent == false)
                                    {
                                        emailparams["EMAIL_TO"] = toEmail;
                                        emailparams["EMAIL_SUBJECT"] =
                                            this.LocalizeDatesInText(AddIRTSpecificData(currentSubj, irecipTask), userTimeZone,
                                                dateregex);
                                        emailparams["EMAIL_BODY"] =
                                            this.LocalizeDatesInText(
                                                    AddIRTSpecificData(currentBody, irecipTask)
                                                        .Replace("#appauthtoken#", approvalToken), userTimeZone,
                                                    dateregex);

                                        this.SendEmail(emailparams);

                                        emailparams["EMAIL_BODY"] =
                                            this.LocalizeDatesInText(
                                                    AddIRTSpecificData(currentBodyNoLinks, irecipTask)
                                                        .Replace("#appauthtoken#", approvalToken), userTimeZone,
                                                    dateregex);

                                        this.PublishNotificationToRedis(emailparams, c, instance, irecipTask);

                                        notificationSent = true;
                                    }
                                }
                            }
                        }

                        // Tasks created in state None are closed at once: start and end get the
                        // same UTC time, and SetState saves them.
                        if (irecipTask.TaskState == TaskState.None)
                        {
                            irecipTask.StartDate = DateTime.UtcNow;
                            irecipTask.EndDate = DateTime.UtcNow;
                            this._ireciptaskService.SetState(irecipTask);
                        }
                    }
                }

                return resultTask;
            }

		    /// <summary>
		    /// Fills placeholders specific to a recipient task. Due and timeout dates are written
		    /// with DateTime.ToString, or removed when they are MinValue or MaxValue. The task SID,
		    /// process ID and task type name are inserted as they are. Null or empty text is
		    /// returned unchanged.
		    /// </summary>
		    public string AddIRTSpecificData(string sText, InstanceRecipientTask irtTask)
            {
                if (string.IsNullOrEmpty(sText))
                {
                    return sText;
                }

                // The task is reloaded by SID only when a date placeholder is present and either
                // date is still MinValue, so text without dates causes no lookup.
                if (sText.IndexOf("#duedate") >= 0 ||
                    sText.IndexOf("#timeoutdate#") >= 0)
                {
                    if (irtTask.DueDate == DateTime.MinValue || irtTask.TimeoutDate == DateTime.MinValue)
                    {
                        InstanceRecipientTask.InstanceRecipientTaskService serv = new InstanceRecipientTask.InstanceRecipientTaskService(this._token);

                        //not the loveliest code. Need a way to reload this object.
                        irtTask = serv.Select(irtTask.SID);

                    }
                }

                string sRetVal = sText;

                // A DueDate of MaxValue counts as no due date. For example, such a task turns
                // #duedate# into empty text.
                if (irtTask.DueDate != DateTime.MinValue && irtTask.DueDate != DateTime.MaxValue)
                {
                    sRetVal = sRetVal.Replace("#duedate#", irtTask.DueDate.ToString());
                }
                else
                {
                    sRetVal = sRetVal.Replace("#duedate#", "");
                }

                if (irtTask.TimeoutDate != DateTime.MinValue && irtTask.TimeoutDate != DateTime.MaxValue)
                {
                    sRetVal = sRetVal.Replace("#timeoutdate#", irtTask.TimeoutDate.ToString());
                }
                else
                {
                    sRetVal = sRetVal.Replace("#timeoutdate#", "");
                }

                sRetVal = sRetVal.Replace("#ireciptask_id#", irtTask.SID);
                sRetVal = sRetVal.Replace("#process_sid#", irtTask.BaseTask.ProcessID);
                sRetVal = sRetVal.Replace("#task_type_name#", irtTask.BaseTask.TaskTypeName);

                return sRetVal;
            }

            /// <summary>
            /// Follows the delegation chain from contact_sid and returns the SID that should
            /// receive the task. A contact keeps the task when its delegation list excludes this
            /// process, when no delegation window is open, or when it is the instance's user
            /// reached after a hop. Otherwise the method recurses to the contact's delegate.
            /// </summary>
            public string CheckDelegation(string contact_sid, string original_sid, Instance instance, TaskQueueRank rank, int iCount)
            {
                Contact contact = new Contact();
                contact.SID = contact_sid;
                // The system metadata supplies the delegation fields and the time zone read below.
                this._contactService.LoadSystemMetaData(contact);

                // iCount counts hops, and once it passes 10 the original recipient keeps the task.
                // This also ends any cycle that never leads back to original_sid.
                if (iCount > 10)
                {
                    return original_sid;
                }

                if (string.IsNullOrEmpty(contact.DelegationProcesses) == false)
                {

                    // Wrapping both the list and the SID in commas makes the match whole-item:
                    // list a,b becomes ,a,b, where ,b, is found. The numeric ProcessID is then
                    // searched as a plain substring.
                    string strDelegationProcesses = "," + contact.DelegationProcesses.ToLower() + ",";

                    // An empty list places no process restriction. A non-empty list that names
                    // neither the process SID nor its ID keeps the task with this contact.
                    if (strDelegationProcesses.IndexOf("," + instance.ProcessSID.ToLower() + ",") == -1)
                    {
                        if (strDelegationProcesses.IndexOf(instance.ProcessID.ToString()) == -1)
                        {
                            return contact.SID;
                        }
                    }
                }
                
                // A start of MinValue means there is no delegation window, so the contact keeps
                // the task.
                if (contact.DelegationStart != DateTime.MinValue)
                {
                    DateTime dtStart = contact.DelegationStart;
                    DateTime dtEnd = contact.DelegationEnd;

                    // The stored start and end are treated as wall-clock times in the contact's
                    // time zone and converted to UTC before being compared with now. Both ends are
                    // inclusive.
                    DateTime start = DateTime.SpecifyKind(dtStart, DateTimeKind.Unspecified);
                    dtEnd = DateTime.SpecifyKind(dtEnd, DateTimeKind.Unspecified);
                    TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(contact.TimeZone);
                    DateTime start2 = TimeZoneInfo.ConvertTimeToUtc(start, zone);
                    dtEnd = TimeZoneInfo.ConvertTimeToUtc(dtEnd, zone);

                    // The instance's own user delegates only when the rank is not Initialization.
                    // Any other contact delegates at any rank while its window is open.
                    if (start2 <= DateTime.UtcNow && dtEnd >= DateTime.UtcNow
                        &&
                        (original_sid != instance.UserSID || original_sid == instance.UserSID && rank != TaskQueueRank.Initialization)
                        )
                    {
                        // Once the chain reaches the instance's user after at least one hop, that
                        // user keeps the task.
                        if (contact.SID == instance.UserSID && iCount > 0)
                        {
                            return contact.SID;
                        }
                        Contact cont = new Contact();
                        cont.SID = contact.DelegateSid;

                        // A delegate equal to original_sid closes a loop back to the start, so the
                        // original recipient keeps the task.
                        if (cont.SID == original_sid)
                        {
                            return original_sid;
                        }
                        else
                        {
                            return this.CheckDelegation(cont.SID, original_sid, instance, rank, iCount += 1);
                        }
                    }
                }
                return contact.SID;
            }

            /// <summary>
            /// Issues a restricted OAuth access token for the data instance and user, scoped by the
            /// given array. The result replaces #appauthtoken# in email bodies.
            /// </summary>
            public string CreateApprovalToken(string user_sid)
            {
                OAuthService serv = new OAuthService();

                //3 == approval
                return serv.GenerateRestrictedAccessToken(this._token.GetDataInstance().ID, user_sid, new[] { 3 });
            }

		    /// <summary>
		    /// For HTML, the link becomes an anchor whose text is the URL itself. Any other format
		    /// returns the URL unchanged.
		    /// </summary>
		    private string FormatLinkStyle(EmailFormat format, string link)
            {
                if (format == EmailFormat.HTML)
                {
                    link = "<a href=\"" + link + "\">" + link + "</a>";
                }

                return link;
            }

            /// <summary>
            /// Works like FormatLinkStyle, except that the anchor text is the literal #href_title#
            /// placeholder.
            /// </summary>
            private string FormatTitledLinkStyle(EmailFormat format, string link)
            {
                if (format == EmailFormat.HTML)
                {
                    link = "<a href=\"" + link + "\">#href_title#</a>";
                }

                return link;
            }

            /// <summary>
            /// Passes straight to _notificationFormatter.Format with no instance task, and also
            /// returns the formatter's bodyAttsAsLinks variant of the body.
            /// </summary>
            public void FormatNotification_50(out string subj, out string body, out string bodyAttsAsLinks, out object attachments, Task baseTask, Instance instance, string threadSID, InstanceRecipientTask irTask)
            {
                this._notificationFormatter.Format(out subj, out body, out bodyAttsAsLinks, out attachments, baseTask, instance, threadSID, irTask, null);
            }

            /// <summary>
            /// Makes the same formatter call without the links body. The file SIDs and tokens the
            /// formatter returns are discarded.
            /// </summary>
            public void FormatNotification_50(out string subj, out string body, out object attachments, Task baseTask, Instance instance, string threadSID, InstanceRecipientTask irTask)
            {
                List<string> myFileSids = null;
                List<string> myOauthAccessTokens = null;

                this._notificationFormatter.Format(out subj, out body, out attachments, baseTask, instance, threadSID, irTask, null, out myFileSids, out myOauthAccessTokens);
            }

            /// <summary>
            /// Overload for callers that do not need the file SIDs and access tokens.
            /// </summary>
            public void FormatNotification(out string subj, out string body, out object attachments, Task baseTask, Instance passedInstance, string threadSID, InstanceRecipientTask irTask, InstanceTask itask)
            {
                List<string> myFileSids = null;
                List<string> myOauthAccessTokens = null;

                FormatNotification(out subj, out body, out attachments, baseTask, passedInstance, threadSID, irTask,
                    itask, out myFileSids, out myOauthAccessTokens);
            }

            /// <summary>
            /// Chooses a formatter. Templates with a pf prefill tag, or with no brace at all, go to
            /// _notificationFormatter. Other brace templates become an XSLT stylesheet applied to
            /// the serialized instance. Only _notificationFormatter fills attachments, file SIDs
            /// and tokens; the XSLT path leaves them null.
            /// </summary>
            public void FormatNotification(out string subj, out string body, out object attachments, Task baseTask, Instance passedInstance, string threadSID, InstanceRecipientTask irTask, InstanceTask itask, out List<string> fileSids, out List<string> oauthAccessTokens)
            {
                subj = "";
                body = "";
                attachments = null;
                fileSids = null;
                oauthAccessTokens = null;

                // The prefill search ignores case. NotifyBody and NotifySubj must both be
                // non-null, because IndexOf is called on each.
                if (baseTask.NotifyBody.IndexOf("<pf prefill", StringComparison.OrdinalIgnoreCase) == -1
                    && baseTask.NotifySubj.IndexOf("<pf prefill", StringComparison.OrdinalIgnoreCase) == -1)
                {
                    //only look for regex date in old formatter
                    System.Text.RegularExpressions.Regex dateregex = new System.Text.RegularExpressions.Regex(@"[0-9]+/[0-9]+/[0-9]{4} [0-9]+:[0-9]{2}:[0-9]{2} [AP]M");

                    //use the old serializer if the notification contains braces
                    if (baseTask.NotifyBody.IndexOf("{", StringComparison.OrdinalIgnoreCase) != -1 ||
                        baseTask.NotifySubj.IndexOf("{", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        // The instance is reloaded by SID for serialization, with related request
                        // properties flagged not to be serialized.
                        Instance i = this.Select(passedInstance.SID);

                        i._donotserialize_relatedreqprops = true;

                        bool include_task_data = false;

                        // The stylesheet's output method is EmailFormat in lower case, so HTML
                        // gives html. The converted template becomes the content of the single
                        // template matching the root.
                        string methodString = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                              "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">" +
                                              "<xsl:output method=\"" + baseTask.EmailFormat.ToString().ToLower() +
                                              "\" />" +
                                              "<xsl:preserve-space elements=\"text\"/>" +
                                              "<xsl:template match=\"/\">";
                        string methodString2 = "</xsl:template>" + "</xsl:stylesheet>";

                        // Index 0 holds the subject and index 1 the body. Both go through the same
                        // conversions in the same order.
                        string[] bodysubj = new string[] {baseTask.NotifySubj, baseTask.NotifyBody};

                        string[] result = new string[2];

                        for (int k = 0; k < bodysubj.Length; k++)
                        {
                            //new line replacement in html
                            if (baseTask.EmailFormat == EmailFormat.HTML)
                            {
                                // Literal text ends up inside CDATA, so markup such as these br
                                // tags is escaped by the transform and restored by the HtmlDecode
                                // that follows it.
                                bodysubj[k] = bodysubj[k].Replace("\n", "<br />");
                            }
                            //method transformation manipulations
                            //convert to cdata
                            bodysubj[k] = "<![CDATA[" + bodysubj[k] + "]]>";

                            //convert escaped braces into tilde and caret patterns to protect them from regex
                            bodysubj[k] = bodysubj[k].Replace("^{", "^^").Replace("^}", "~~");

                            //convert braces into valid xslt information
                            bodysubj[k] = Regex.Replace(bodysubj[k], "{[^{}]*}",
                                (System.Text.RegularExpressions.Match m) =>
                                {
                                    // Each {path} closes the CDATA, inserts an xsl:value-of whose
                                    // select is the path with dots turned into slashes, and
                                    // reopens the CDATA. For example, {Request.Name} becomes a
                                    // select of Request/Name, which is later renamed to
                                    // Instance/Name.
                                    return m.Value.Replace("{", "]]><xsl:value-of select=\"").Replace("}", "\" /><![CDATA[").Replace(".", "/");
                                }, RegexOptions.IgnoreCase);

                            //Task regex replacement
                            bodysubj[k] = Regex.Replace(bodysubj[k], @"Task\[[^/]*\]", delegate(Match m)
                            {
                                // Task[...] selectors become the last InstanceTask whose BaseTask
                                // matches, and [ID becomes the attribute test [@ID. For example,
                                // Task[Name='A'] gives //InstanceTask[BaseTask[Name='A']][last()].
                                return
                                    m.Value.Replace("Task[", "//InstanceTask[BaseTask[").Replace("]", "]][last()]").Replace("[ID",
                                        "[@ID");
                            }, RegexOptions.IgnoreCase);

                            //Recipient/Completer requires attachment of InstanceRecipientTask anyway, so Task xml will always also
                            //be injected into the method call
                            bodysubj[k] = Regex.Replace(bodysubj[k], @"/Completer", delegate(Match m)
                            {
                                // Completer paths point into the last completed recipient task.
                                // They set include_task_data so the task lists are loaded before
                                // serialization.
                                include_task_data = true;

                                return
                                    m.Value.Replace("/Completer",
                                        "//InstanceRecipientTask[TaskState='Completed'][last()]//Completer").Replace(
                                            "[ID", "[@ID");
                            }, RegexOptions.IgnoreCase);

                            bodysubj[k] = Regex.Replace(bodysubj[k], @"/Recipient", delegate(Match m)
                            {
                                // Recipient paths use the last recipient task whatever its state,
                                // and read its Completer element.
                                include_task_data = true;

                                return
                                    m.Value.Replace("/Recipient", "//InstanceRecipientTask[last()]//Completer").Replace(
                                        "[ID", "[@ID");
                            }, RegexOptions.IgnoreCase);

                            bodysubj[k] = Regex.Replace(bodysubj[k], @"/Data[^>]*/Value", delegate(Match m)
                            {
                                // Data paths ending in Value read the InstanceTaskData of the last
                                // completed recipient task. Milestone and Approval segments become
                                // Label filters, Question segments are dropped, and ID= becomes
                                // DataID=.
                                include_task_data = true;

                                return
                                    m.Value.Replace("/Data", "//InstanceRecipientTask[TaskState='Completed'][last()]//InstanceTaskData")
                                        .Replace("/Milestone/", "[Label = 'Milestone']/")
                                        .Replace("/Approval/", "[Label = 'Approval']/")
                                        .Replace("/Question", "")
                                        .Replace("ID=", "DataID=")
                                        .Replace("ID =", "DataID=");
                            }, RegexOptions.IgnoreCase);

                            // A /ChildProcessName reference turns on the filling of child process
                            // names on the instance tasks before serialization.
                            var childProcessRegex = new System.Text.RegularExpressions.Regex(@"/ChildProcessName", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            bool fullDateSerialization = childProcessRegex.IsMatch(bodysubj[k]);

                            // Request/ is renamed to the serialized Instance element and /ID to
                            // the ID attribute. This happens after the Task and Data rewrites
                            // above.
                            result[k] = bodysubj[k].Replace("Request/", "Instance/").Replace("/ID", "/@ID");

                            // A \x85 character between two tags is replaced with a non-breaking
                            // space entity.
                            Regex r = new Regex(@">\x85<", RegexOptions.IgnoreCase);
                            result[k] = r.Replace(result[k], ">&#160;<");

                            //cleanup, change tilde and caret to normal braces now to allow for xslt output of real braces
                            result[k] = result[k].Replace("^^", "{").Replace("~~", "}");
                            // A CDATA section holding only a space becomes an xsl:text holding a
                            // non-breaking space, so the space still shows in the output.
                            result[k] = result[k].Replace("<![CDATA[ ]]>", "<xsl:text>&#160;</xsl:text>");

                            // Task lists with their data are loaded only when a rewrite above
                            // referenced recipient, completer or data paths. include_task_data is
                            // never reset, so once the subject sets it, it also holds for the body
                            // pass.
                            if (include_task_data)
                            {
                                i.InstanceTasks = new InstanceTask.InstanceTaskService(this._token).ListWithData(i.SID);
                                i.LatestPersistentInstanceTasks = new InstanceTask.InstanceTaskService(this._token).ListPersistentTasksWithData(i.SID, false, false, true);
                                i.AllPersistentInstanceTasks = new InstanceTask.InstanceTaskService(this._token).ListPersistentTasksWithData(i.SID, false, false, false);
                            }
                            // additional serializations for complex fields
                            if (fullDateSerialization)
                            {

                                // For tasks whose type matches this SID, the name of the process
                                // returned by GetChildProcess is copied onto the base task.
                                foreach (InstanceTask task in i.InstanceTasks)
                                {
                                    if(task.BaseTask.TaskTypeSID.Equals("3CA34A27-2B31-4243-93F2-FE436083210A", StringComparison.InvariantCultureIgnoreCase)) {
                                        task.BaseTask.ChildProcessName = GetChildProcess(task.BaseTask).Name;
                                    }
                                }
                            }

                            // The converted template is first parsed here, so a malformed template
                            // throws from LoadXml. NotifyRecipients and NotifyRecipient catch such
                            // exceptions around their FormatNotification calls.
                            XmlDocument methodDoc = new XmlDocument();
                            methodDoc.LoadXml(methodString + result[k] + methodString2);

                            MemoryStream stream = new MemoryStream();

                            // The instance is serialized again on each pass, after any task data
                            // and child process names have been added.
                            XmlDocument docSource = BaseService.SerializeToDoc(i);

                            XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);

                            var transform = new System.Xml.Xsl.XslCompiledTransform();
                            transform.Load(methodDoc);

                            // The transform reads the serialized XML text and writes UTF-8 into
                            // the memory stream, which is rewound before it is read.
                            XmlTextReader reader = new XmlTextReader(docSource.OuterXml, XmlNodeType.Document, null);

                            transform.Transform(reader, writer);
                            writer.Flush();

                            stream.Position = 0;

                            if (k == 0)
                            {
                                // Subject and body are HTML-decoded, which undoes the transform's
                                // escaping of the CDATA text.
                                subj = HttpUtility.HtmlDecode(new StreamReader(stream).ReadToEnd());
                            }
                            else
                            {
                                body = new StreamReader(stream).ReadToEnd();

                                body = HttpUtility.HtmlDecode(body);

                                //wrap whole thing in body.
                                if (baseTask.EmailFormat == EmailFormat.HTML)
                                {
                                    // Only HTML bodies are wrapped in a styled body element.
                                    body =
                                        "<body style='font-family:arial,helvetica;font-size:10pt;'>" +
                                        body + "</body>";
                                }
                            }

                            // The [Link] placeholder is replaced only in the body. A [Link] in the
                            // subject stays as written.
                            var extraLinks = _notificationFormatter.GetFormattedEmailLinks(baseTask, i);
                            if (baseTask.TaskTypeSID.Equals("5FF9C103-405E-4A30-82BE-35BAADC8675F", StringComparison.OrdinalIgnoreCase))
                            {
                                // Use request link for start request task
                                body = body.Replace("[Link]", extraLinks["request_link"]);
                            }
                            else
                            {
                                body = body.Replace("[Link]", extraLinks["task_link"]);
                            }

                            if (k == 0)
                            {
                                // Dates matched by dateregex are converted by UtcDatesInText using
                                // the current token's time zone. The body is converted on both
                                // passes.
                                subj = this.UtcDatesInText(subj, this._token.TimeZone, dateregex);
                            }
                            body = this.UtcDatesInText(body, this._token.TimeZone, dateregex);
                        }
                    }
                    else
                    {
                        // Templates without braces and without prefill tags go to
                        // _notificationFormatter.
                        this._notificationFormatter.Format(out subj, out body, out attachments, baseTask, passedInstance, threadSID, irTask, itask, out fileSids, out oauthAccessTokens);
                    }
                }
                else
                {
                    // Prefill templates always use _notificationFormatter and skip the date regex
                    // handling.
                    this._notificationFormatter.Format(out subj, out body, out attachments, baseTask, passedInstance, threadSID, irTask, itask, out fileSids, out oauthAccessTokens);
                }
            }

            /// <summary>
            /// Sends the notification for one existing recipient task to that task's user, with
            /// attachments and the from address chosen by GetFromAddressToUse. Nothing is sent when
            /// SendEmail is false. Unlike NotifyRecipients, it creates no tasks or instance copies.
            /// </summary>
            public void NotifyRecipient(InstanceRecipientTask ireciptask, Instance instance)
            {
                System.Text.RegularExpressions.Regex dateregex =
                    new System.Text.RegularExpressions.Regex(@"[0-9]+/[0-9]+/[0-9]{4} [0-9]+:[0-9]{2}:[0-9]{2} [AP]M");

                if (ireciptask.BaseTask.SendEmail)
                {
                    string subj = null;
                    string body = null;
                    object attachments = null;

                    try
                    {
                        this.FormatNotification(out subj, out body, out attachments, ireciptask.BaseTask, instance,
                            ireciptask.ThreadSID, ireciptask, null);
                    }
                    catch (Exception ex)
                    {
                        // After logging, the task type's default subject and body are read from
                        // notifications.xml, mapped through HttpContext.Current, so this fallback
                        // needs a current HTTP request.
                        this.LogError(ex);

                        var doc = new XmlDocument();
                        doc.Load(HttpContext.Current.Server.MapPath("~/notifications.xml"));

                        // Each default is copied only when the file has an element for this task
                        // type name. The body gets a notice in front, and the format is forced to
                        // TEXT before the uncaught second formatting call.
                        if (
                            doc.SelectSingleNode("//notification_email[@type = '" + ireciptask.BaseTask.TaskTypeName +
                                                 "']/body") != null)
                        {
                            ireciptask.BaseTask.NotifyBody =
                                "THIS IS THE DEFAULT EMAIL. THERE IS A SYNTAX ERROR IN THE CUSTOM NOTIFICATION FOR THIS EMAIL. PLEASE NOTIFY THE PROCESS OWNER\n\n" +
                                doc.SelectSingleNode("//notification_email[@type = '" + ireciptask.BaseTask.TaskTypeName +
                                                     "']/body").InnerText;
                        }

                        if (
                            doc.SelectSingleNode("//notification_email[@type = '" + ireciptask.BaseTask.TaskTypeName +
                                                 "']/subject") != null)
                        {
                            ireciptask.BaseTask.NotifySubj =
                                doc.SelectSingleNode("//notification_email[@type = '" + ireciptask.BaseTask.TaskTypeName +
                                                     "']/subject").InnerText;
                        }

                        ireciptask.BaseTask.EmailFormat = EmailFormat.TEXT;

                        this.FormatNotification(out subj, out body, out attachments, ireciptask.BaseTask, instance,
                            ireciptask.ThreadSID, ireciptask, null);
                    }

                    Contact.ContactService conserv = new Contact.ContactService(this._token);

                    // The first contact returned for the task's user supplies the address and the
                    // time zone.
                    var c = conserv.Select(ireciptask.UserSID)[0];

                    if (ireciptask.BaseTask.SendEmail)
                    {
                        // As in NotifyRecipients, a token is created only when the formatted body
                        // holds the placeholder.
                        string approvalToken = body.Contains("#appauthtoken#")
                            ? this.CreateApprovalToken(ireciptask.UserSID)
                            : "";
                        string _fromAddress = GetFromAddressToUse(ireciptask, instance, null);

                        this.SendEmailWithAttachments(ireciptask.BaseTask.EmailFormat, c.Email,
                            this.LocalizeDatesInText(this.AddIRTSpecificData(subj, ireciptask), c.TimeZone,
                                dateregex),
                            this.LocalizeDatesInText(
                                this.AddIRTSpecificData(body, ireciptask).Replace("#appauthtoken#", approvalToken),
                                c.TimeZone, dateregex), _fromAddress, attachments);
                    }
                }
            }
		}
    }
}
