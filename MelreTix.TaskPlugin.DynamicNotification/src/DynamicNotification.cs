/*
 * Sends a notification email from a workflow task, taking recipients, CC and sender from form
 * answers, from fixed configuration, or from a prefill lookup on the mapped form task. Settings
 * and question selections are stored through the Post methods into the base class config data, and
 * LoadSelectedQuestions turns the selections back into SelectedQuestion records. At run time
 * PrepareEmailAddresses must run before SendNotification, because it fills the four _sRuntime
 * fields that SendNotification copies into the send arguments. SendNotification records the
 * outcome in _tsTaskStatus and the runtime data, and CompleteTask later returns that status.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Net.Mail;
using MelreTix.TaskPlugin;
using static Obvetro.Common.Constants;
using Obvetro.Common;

    #region DYNAMIC NOTIFICATION TASK PLUGIN
    /*
     * This plugin send an email to a recipient based on a selection on the form; otherwise it goes to the addresses you configure.
     * 
     * If mapped email can be sent to the client and/or the form task completer by selecting "Requester", "Client" or "FormTaskCompleter"
     */
    #endregion

    public class DynamicNotification:Task_Base
    {           
        #region class definitions

        /// <summary>
        /// One configured form question and the role chosen for it; AnswerValue stays null until
        /// PrepareEmailAddresses copies in the answer found in the task data.
        /// </summary>
        internal class SelectedQuestion
        {
            /// <summary>
            /// Role of the question, compared against "Yes" (a To address), "EmailCCAddress",
            /// "EmailSenderAddress" and "EmailSenderName".
            /// </summary>
            public string SelectedValue { get; set; }
            public string QuestionSID { get; set; }
            public string AnswerValue { get; set; }
        }

        /// <summary>
        /// Column positions within one row of the taskData passed to PrepareEmailAddresses; length
        /// is the column count, and the question SID is matched at position 2 (DataSID).
        /// </summary>
        internal static class eTaskData
        {
            public const int DataClientID=0;
            public const int DataID=1;
            public const int DataSID=2;
            public const int InstanceRecipTaskSID=3;
            public const int InstanceRecipTaskID=4;
            public const int InstanceTaskID=5;
            public const int InstanceTaskSID=6;
            public const int Property=7;
            public const int SID=8;
            public const int TaskSID=9;
            public const int TaskState=10;
            public const int Value=11;
            public const int Meta1=12;
            public const int Meta2=13;
            public const int length=14;
        }

        #endregion

        #region member variables

        /// <summary>
        /// Set on every return path of SendNotification and read by CompleteTask; it keeps its
        /// default value if SendNotification never ran.
        /// </summary>
        TaskState _tsTaskStatus;
        /// <summary>
        /// Null until LoadSelectedQuestions runs; PrepareEmailAddresses loads it on first use.
        /// </summary>
        List<SelectedQuestion> _lsqSelectedQuestions;

        #endregion

        #region plugin settings

        //user selections for email from and CC address
        private string _sRuntimeEmailAddresses = "";
        /// <summary>
        /// All four start empty per instance; PrepareEmailAddresses appends to the To and CC
        /// strings without clearing them first.
        /// </summary>
        private string _sRuntimeFromAddress = "";
        private string _sRuntimeFromDisplayName = "";
        private string _sRuntimeEmailCCAddress = "";



        public void PostGeneralSettings(IEnumerable<object[]> keyVals)
        {
            // Stores the posted general settings in the base class config data, where GetConfigVal
            // reads them.
            this.UpdateConfigDataFromKeyValPairs(keyVals);
        }

        public IEnumerable<object[]> GetGeneralSettings()
        {
            // Returns the current values of the general email keys; SingleEmail, EmailFailure,
            // EmailFromOption and EmailCCOption steer the branches in PrepareEmailAddresses and
            // SendNotification.
            return GetConfigKeyValuePairs("FormForEmails", "EmailFrom", "SingleEmail", "EmailFailure", "EmailFromOption", "EmailFromName", "EmailCC", "EmailCCOption").ToArray();
        }

        public void PostServerSettings(IEnumerable<object[]> keyVals)
        {
            
            // Stores the posted server settings in the base class config data.
            UpdateConfigDataFromKeyValPairs(keyVals);
        }

        public IEnumerable<object[]> GetServerSettings()
        {
            // These keys are read by SendNotification only when UseAlternateServer is "Yes".
            return GetConfigKeyValuePairs("UseAlternateServer", "EmailServer", "EmailPassword", "EmailPort","UseSSL","EmailUserName").ToArray();
        }



        /// <summary>
        /// SID of the form task chosen under FormForEmails, used as the TaskSID of every prefill
        /// lookup; null when unset or not a string.
        /// </summary>
        public string MappedFormTaskSID
        {
            get
            {
                return (GetConfigVal("FormForEmails") as string);
            }
        }

        public object[][] GetFormTaskList()
        {
            
            // Keeps only process tasks whose type SID matches one of two fixed values, ignoring
            // case, and returns each as a row of SID, Name and TaskTypeSID.
            return _processTasks.Where(t => t.TaskTypeSID.Equals("b5aa194f-6a24-4c3e-949b-327413961ae8", System.StringComparison.OrdinalIgnoreCase) || t.TaskTypeSID.Equals("f66d2c1f-21ee-49a8-a8ca-3aa870a3ab77", System.StringComparison.OrdinalIgnoreCase)).Select(t => new object[] { t.SID, t.Name, t.TaskTypeSID }).ToArray();
            
        }

        /// <summary>
        /// Loads the list of selected questions from the configdata collection
        /// </summary>
        public void LoadSelectedQuestions()
        {
            // Only config entries with a SelectedQuestion value become records, each paired with
            // the QuestionID of the same entry.
            _lsqSelectedQuestions = _configData.Where(c => GetConfigVal("SelectedQuestion", c)!=null).Select(c => new SelectedQuestion { SelectedValue = GetConfigVal("SelectedQuestion",c) as string, QuestionSID = GetConfigVal("QuestionID",c) as string }).ToList();
        }
        /// <summary>
        /// Gets an array of object[] representing the question selections for the task plugin 
        /// </summary>
        /// <returns>OBject array of object arrays</returns>
        public object[][] GetFormQuestionSelections()
            
        {
            // Form questions take precedence; task mappings are used only when _formQuestions is
            // null, and with neither the result is an empty array.
            var lAnswers = new List<object[]>();
            //we have mapped form questions
            if (_formQuestions != null)
            {
                lAnswers.AddRange(_formQuestions.Select(q =>
                {
                    string sSeletedVal = null;
                    // if we have already configured this task plugin
                    if (_lsqSelectedQuestions != null)
                    {
                        // Case-insensitive match on the question SID; the first saved selection
                        // wins, and unconfigured questions get null.
                        var sel = _lsqSelectedQuestions.Where(m => m.QuestionSID.Equals(q.SID, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        if (sel != null)
                        {
                            sSeletedVal = sel.SelectedValue;
                        }
                    }
                    // Row shape is SID, ID, Label, saved selection.
                    return new object[] { q.SID, q.ID, q.Label, sSeletedVal };

                }));

            }
            //we have task mappings
            else if (_taskMappings != null)
            {
                lAnswers.AddRange(_taskMappings.Select(q =>
                {
                    string sSeletedVal = null;
                    // if we have already configured this task plugin
                    if (_lsqSelectedQuestions != null)
                    {
                        var sel = _lsqSelectedQuestions.Where(m => m.QuestionSID.Equals(q.SID, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        if (sel != null)
                        {
                            sSeletedVal = sel.SelectedValue;
                        }
                    }
                    // Task mappings give Key and Text in the same positions, so both branches
                    // return rows of the same shape.
                    return new object[] {q.SID, q.Key, q.Text, sSeletedVal };

                }));
            }

            return lAnswers.ToArray();
        }

        /// <summary>
        /// Sets the values for the user selected questions on the form
        /// </summary>
        /// <returns>Nothing</returns>
        public void PostSelectedQuestions(IEnumerable<object[]> asSelectedQuestions)
        {
            var obj = new List<object[]>(1);
            // Prepended as the first row to name the columns of the posted rows, each of which is
            // expected to hold a selected value and a question ID.
            obj.Add(new object[] { "SelectedQuestion", "QuestionID" });
            UpdateConfigData(obj.Concat(asSelectedQuestions));
        }
        ///<summary>
        ///Gets the email addresses to send to based on form task values read at runtime
        ///along with FromAddress and CCAddress
        ///</summary>
        ///returns nothing
        public void PrepareEmailAddresses(object[][] taskData)
        {

            //load the selected questions from the config
            if (_lsqSelectedQuestions == null)
            {
                LoadSelectedQuestions();
            }

            //if noselected questions exist, bail
            if (_lsqSelectedQuestions == null || _lsqSelectedQuestions.Count < 1)
            {
                // Without any mapped questions the method returns here, so the fixed or prefilled
                // From and CC settings below are not applied and the runtime fields stay as they
                // were.
                return;
            }

            _lsqSelectedQuestions.ForEach(am =>
                {
                    // Rows whose position 2 matches the question SID, ignoring case; one question
                    // can match several rows, and each row is handled in turn.
                    var lAnswers = taskData.Where(ta => ta[2] != null && ta[2].ToString().Equals(am.QuestionSID, StringComparison.OrdinalIgnoreCase)).ToList();
                    for (int i = 0; i < lAnswers.Count; i++)
                    {
                        if (lAnswers[i] != null)
                        {
                            // Overwritten for each matching row; a non-string value becomes null,
                            // so the checks below skip it.
                            am.AnswerValue = lAnswers[i][eTaskData.Value] as string;

                        }

                        if (am.SelectedValue == "Yes" && !string.IsNullOrEmpty(am.AnswerValue))
                        {
                            _sRuntimeEmailAddresses = _sRuntimeEmailAddresses + am.AnswerValue + ";";
                        }

                        if (am.SelectedValue == "EmailCCAddress" && !string.IsNullOrEmpty(am.AnswerValue))
                        {
                            _sRuntimeEmailCCAddress = _sRuntimeEmailCCAddress + am.AnswerValue + ";";
                        }

                        // Sender address and name come from the form only under "FormValue"; the
                        // From block at the end of the method overwrites them only for an empty
                        // option, "FixedValue" or a prefill type.
                        if (GetConfigVal("EmailFromOption") as string == "FormValue")
                        {
                            if (am.SelectedValue == "EmailSenderAddress" && !string.IsNullOrEmpty(am.AnswerValue))
                            {
                                _sRuntimeFromAddress = am.AnswerValue;
                            }
                            if (am.SelectedValue == "EmailSenderName" && !string.IsNullOrEmpty(am.AnswerValue))
                            {
                                _sRuntimeFromDisplayName = am.AnswerValue;
                            }
                        }

                        if (GetConfigVal("EmailCCOption") as string == "FormValue")
                        {
                            if (am.SelectedValue == "EmailCCAddress" && !string.IsNullOrEmpty(am.AnswerValue))
                            {
                                _sRuntimeEmailCCAddress = _sRuntimeEmailCCAddress + am.AnswerValue + ";";
                            }

                        }

                    }
            });
                        
            //normalize the separators and strip the trailing semicolon
            if (_sRuntimeEmailAddresses.Length > 0)
            {
                //replace the commas and double semicolons
                _sRuntimeEmailAddresses = _sRuntimeEmailAddresses.Replace(",", ";");
                _sRuntimeEmailAddresses = _sRuntimeEmailAddresses.Replace(";;", ";");                
                _sRuntimeEmailAddresses = _sRuntimeEmailAddresses.Substring(0, _sRuntimeEmailAddresses.Length - 1);
            }

            if (_sRuntimeEmailCCAddress.Length > 0)
            {
                // Same normalisation for the CC list.
                _sRuntimeEmailCCAddress = _sRuntimeEmailCCAddress.Replace(",", ";");
                _sRuntimeEmailCCAddress = _sRuntimeEmailCCAddress.Replace(";;", ";");                
                _sRuntimeEmailCCAddress = _sRuntimeEmailCCAddress.Substring(0, _sRuntimeEmailCCAddress.Length - 1);
            }

            //if cc config value is not set or explicitly set to fixed value
            var sEmailCCType = GetConfigVal("EmailCCOption") as string;

            // The fixed CC applies when the option is "FixedValue", or when it is unset and no CC
            // came from the form; an unset option with a form CC keeps the form value.
            if ((String.IsNullOrEmpty(sEmailCCType) && String.IsNullOrEmpty(_sRuntimeEmailCCAddress)) || sEmailCCType == "FixedValue")
            {
                //set its value to the fixed value in the config
                _sRuntimeEmailCCAddress = GetConfigVal("EmailCC") as string;
            }
            else if (sEmailCCType == "Requester" || sEmailCCType == "Client" || sEmailCCType == "FormTaskCompleter")
            {

                // The prefill lookup is given "Task_Completer" for this option, while "Requester"
                // and "Client" pass through unchanged.
                sEmailCCType = sEmailCCType == "FormTaskCompleter" ? "Task_Completer" : sEmailCCType;
                var lMps = new List<MappingParameter>();


                // One parameter asks for the Email field of the chosen party on the mapped form
                // task.
                var oMpCC = new MappingParameter();
                oMpCC.ParameterName = "FromAddress";
                oMpCC.TaskSID = MappedFormTaskSID;
                oMpCC.Ordinal = 0;
                oMpCC.PrefillType = sEmailCCType;
                oMpCC.PrefillField = "Email";
                lMps.Add(oMpCC);

                // The value is read from column 4 of the first returned row; if the call returns
                // nothing usable, the CC gathered so far is kept.
                var retCC = CallServiceAction("iapi.prefilldata", GetParameterMappings(lMps)) as object[][];

                if (retCC != null)
                    _sRuntimeEmailCCAddress = retCC[0][4] as string;
            }

            //now handle from settings
            var sEmailFromType = GetConfigVal("EmailFromOption") as string;
            //if not specified or fixed value is set in config
            if (String.IsNullOrEmpty(sEmailFromType) || sEmailFromType == "FixedValue")
            {
                // Fixed configuration replaces any sender values taken from the form.
                _sRuntimeFromAddress = GetConfigVal("EmailFrom") as string;
                _sRuntimeFromDisplayName = GetConfigVal("EmailFromName") as string;
            }
            else if (sEmailFromType == "Requester" || sEmailFromType == "Client" || sEmailFromType == "FormTaskCompleter")
            {
                // Same option mapping as for CC.
                sEmailFromType = sEmailFromType == "FormTaskCompleter" ? "Task_Completer" : sEmailFromType;
                var lMps = new List<MappingParameter>();
                var oMpFrom = new MappingParameter();

                oMpFrom.ParameterName = "FromAddress";
                oMpFrom.TaskSID = MappedFormTaskSID;
                oMpFrom.Ordinal = 0;
                oMpFrom.PrefillType = sEmailFromType;
                oMpFrom.PrefillField = "Email";
                lMps.Add(oMpFrom);

                // A second parameter with Ordinal 1 asks for the Name field; the reply is read by
                // row position, row 0 for the address and row 1 for the name.
                var oMpFromName = new MappingParameter();
                oMpFromName.ParameterName = "FromAddressName";
                oMpFromName.TaskSID = MappedFormTaskSID;
                oMpFromName.Ordinal = 1;
                oMpFromName.PrefillType = sEmailFromType;
                oMpFromName.PrefillField = "Name";
                lMps.Add(oMpFromName);

                var retEmail = CallServiceAction("iapi.prefilldata", GetParameterMappings(lMps)) as object[][];

                if (retEmail != null)
                {
                    // Both values come from column 4 of their rows; when the result is null the
                    // earlier sender values stay.
                    _sRuntimeFromAddress = retEmail[0][4] as string;
                    _sRuntimeFromDisplayName = retEmail[1][4] as string;
                }
            }
        }
        #endregion

        public object[][] SendNotification(object[][] notificationParts)
        {
            // Each runtime data row carries these four attributes, written below as alternating
            // attribute name and value.
            this.SetRuntimeDataAttributes(new[] { "Property", "Label", "Value", "Ordinal" });
            
            //Bail if there's no notification configured
            if (notificationParts == null)
            {
                // Without notification parts nothing is sent and the task fails.
                _tsTaskStatus = TaskState.Failed;
                this.AppendToRuntimeData(new object[] {"Property","Notification Status","Label","Detail", "Value", "Notification not configured", "Ordinal", 0 });
                
                //return the runtime data
                return ExportRuntimeData().ToArray();
            }
            
            
            bool bUseAltServer = false;
            // Only the exact string "Yes" switches to the alternate server.
            if ((GetConfigVal("UseAlternateServer") != null) && (@"Yes" == GetConfigVal("UseAlternateServer").ToString()))
                {
                    bUseAltServer = true;
                }
           
            Dictionary<string, object> args = new Dictionary<string, object>();
            args["EMAIL_TO"] = _sRuntimeEmailAddresses;
            args["EMAIL_FROM"] = _sRuntimeFromAddress;
            args["EMAIL_FROM_NAME"] = _sRuntimeFromDisplayName;
            args["EMAIL_CC"] = _sRuntimeEmailCCAddress;
            // Rows of notificationParts hold their value at position 1: row 0 subject, row 1 body,
            // and an optional row 2 attachments.
            args["EMAIL_SUBJECT"] = notificationParts[0][1];
            args["EMAIL_BODY"] = notificationParts[1][1];
            // Sending is synchronous, so the call returns a result code to evaluate here.
            args["EMAIL_ASYNC"] = false;
            args["EMAIL_USE_ALT_SERVER"] = bUseAltServer;
            args["EMAIL_ATTACHMENTS"] = notificationParts.Length > 2 ? notificationParts[2][1] : null;

            if (bUseAltServer)
            {
                // Alternate server details are added only when that server is in use; the SSL flag
                // is true only for "Yes".
                args["EMAIL_ALT_SERVER_NAME"] = GetConfigVal("EmailServer") as string;
                args["EMAIL_ALT_SERVER_PORT"] = GetConfigVal("EmailPort") as string;
                args["EMAIL_ALT_SERVER_SSL"] = @"Yes" == GetConfigVal("UseSSL") as string;
                args["EMAIL_ALT_SERVER_USER"] = GetConfigVal("EmailUserName") as string;
                args["EMAIL_ALT_SERVER_PASSWORD"] = GetConfigVal("EmailPassword") as string;
            }
            // result holds the code that decides the task status; 0 means success.
            object result = 0;
            bool bAnySent = false;
            bool bAnyFailed = false;

            //send single email instead of combining to keep people from replying to each other
            if ((GetConfigVal("SingleEmail") != null) && (@"Yes" == GetConfigVal("SingleEmail").ToString()))
            {
            // Splitting an empty address string gives one empty entry, so one send is still made;
            // after the loop result holds the code of the last send.
            string[] aEmailAddresses = _sRuntimeEmailAddresses.Split(';');
            for (int i = 0; i < aEmailAddresses.Length; i++)
            {
                    args["EMAIL_TO"] = aEmailAddresses[i];
                    result = CallServiceAction("iapi.sendemail", args);
                    // A result of 0 counts as success.
                    if (result != null && int.Parse(result.ToString()) == 0)
                    {
                        bAnySent = true;
                    }
                    else
                    {
                        bAnyFailed = true;
                    }
                }

                if (bAnySent && bAnyFailed)
                {
                    // Mixed outcomes become 3; if every send fails, result keeps the last failing
                    // code, and if all succeed it stays 0.
                    result = 3; //return mixed results
                }

            } 
            else
            {
                // One send with every address in the To field.
                result = CallServiceAction("iapi.sendemail", args);
            }
         
            //without a result we send default of unspecified error
            if (result == null)
            {
                // A null result fails the task with a generic message.
                _tsTaskStatus = TaskState.Failed;
                this.AppendToRuntimeData(new object[] { "Property", "Notification Status", "Label", "Detail", "Value", "Unspecified error, please see logs", "Ordinal", 0 });
              
                //return the runtime data
                return ExportRuntimeData().ToArray();
            }
           
           
            // Unboxing cast, so the service result or the value set above must be a boxed int.
            int iResult = (int)result;

            //Get a string rep of the addresses
            var sResult = string.Concat(@"TO: ",_sRuntimeEmailAddresses);

            if (!string.IsNullOrEmpty(_sRuntimeEmailCCAddress))
            {
                sResult = string.Concat(sResult,";","CC: ",_sRuntimeEmailCCAddress);
            }
            
            if(!string.IsNullOrEmpty(_sRuntimeFromAddress))
            {
                sResult = string.Concat(sResult,";","FROM: ",_sRuntimeFromAddress);
            }

            // Success, or the "Never Fail" setting, completes the task; a nonzero code is
            // described through EmailResults.mapResultDetail.
            if ((iResult == 0) || (@"Never Fail" == GetConfigVal("EmailFailure") as string))
            {
                _tsTaskStatus= TaskState.Completed;
                this.AppendToRuntimeData(new object[] { "Property", "Notification Status", "Label", "Detail", "Value", iResult == 0 ? @"Email sent to all recipients: " + sResult : (string.IsNullOrEmpty(sResult) ? @"No email addresses specified" : "Status returned was: " + EmailResults.mapResultDetail[iResult] + " for addresses " + sResult), "Ordinal", 0 });
             
                //return the runtime data
                return ExportRuntimeData().ToArray();
            }
            else if (@"Any Address" == GetConfigVal("EmailFailure") as string)
            {
                // Under "Any Address" every nonzero code, including the mixed code 3, fails the
                // task.
                _tsTaskStatus = TaskState.Failed;
                this.AppendToRuntimeData(new object[] { "Property", "Notification Status", "Label", "Detail", "Value", string.IsNullOrEmpty(sResult) ? @"No email addresses specified" : "Status returned was: " + EmailResults.mapResultDetail[iResult] + " for addresses " + sResult, "Ordinal", 0 });
                
                //return the runtime data
                return ExportRuntimeData().ToArray();
            }
            else if (3 != iResult)
            {
               // Under other settings any failure code except the mixed code 3 fails the task.
               _tsTaskStatus = TaskState.Failed;
                this.AppendToRuntimeData(new object[] { "Property", "Notification Status", "Label", "Detail", "Value", string.IsNullOrEmpty(sResult) ? @"No email addresses specified" : "Status returned was: " + EmailResults.mapResultDetail[iResult] + " for addresses " + sResult, "Ordinal", 0 });
               
                //return the runtime data
                return ExportRuntimeData().ToArray();
            }
            
            // Reached only for the mixed code 3 when EmailFailure is neither "Never Fail" nor "Any
            // Address", so partial delivery still completes the task.
            _tsTaskStatus = TaskState.Completed;
            this.AppendToRuntimeData(new object[] { "Property", "Notification Status", "Label", "Detail", "Value", "Status returned was: " + EmailResults.mapResultDetail[iResult] + " for addresses " + _sRuntimeEmailAddresses, "Ordinal", 0 });
           
                //return the runtime data
            return ExportRuntimeData().ToArray();
            
        }

        public Object CompleteTask()
        {
            // Returns the status set by the last SendNotification call.
            return _tsTaskStatus;
        }

        
    }
