using System;

namespace Obvetro.Common
{
    /// <summary>
    /// Contains global constants that are used in the application.
    /// </summary>
    public static class Constants
    {
        #region Database
        /// <summary>
        /// Format for how dates are formatted when pushed into the database.
        /// </summary>
        public const string DATABASE_DATE_FORMAT = "yyyy-MM-dd";

        /// <summary>
        /// Format for how dates are formatted when sent to clients
        /// </summary>
        public const string OUTGOING_DATE_FORMAT = "yyyy-MM-dd";

        /// <summary>
        /// Proper string for GET request
        /// </summary>
        public const string GET_ACTION = "GET";

        /// <summary>
        /// Proper string for SET requests
        /// </summary>
        public const string SET_ACTION = "SET";

        #endregion Database

        /// <summary>
        /// Contains all known keys for objects being passed to and from the IApi.  Also, allows for
        /// retrieval of the keys using reflection
        /// </summary>
        public static class IApiTaskObjects
        {
            /// <summary>
            /// When passing data between API methods, this object specifies
            /// which object contains the tasks configuration settings.
            /// </summary>
            public const string ConfigData = "iapi.configdata";

            /// <summary>
            /// When passing data between API methods, this object specifies
            /// which object contains the tasks configuration settings with task GUIDS instead of indices.
            /// </summary>
            public const string ConfigDataWithGUID = "iapi.configdatawithguid";

            /// <summary>
            /// When passing data between API methods, this object specifies
            /// which object contains the tasks runtime settings from
            /// the last time this task was completed.
            /// </summary>
            public const string RuntimeData = "iapi.runtimedata";

            /// <summary>
            /// When passing data between API methods, this object specifies
            /// the dictionary that contains all runtime data keys
            /// </summary>
            public const string RuntimeDataDict = "iapi.runtimedatadict";

            /// <summary>
            /// When passing data between API methods, this object specifies
            /// which object contains the tasks data that is
            /// currently being saved.  Does not include previous or
            /// subsequent tasks objects.
            /// </summary>
            public const string CurrentTaskData = "iapi.currenttaskdata";

            /// <summary>
            /// When passing data between API methods, this object specifies
            /// which object contains all tasks data performed for this instance.
            /// </summary>
            public const string TaskData = "iapi.taskdata";

            /// <summary>
            /// When passing data between API methods, this object specifies
            /// which object contains all tasks data completed before the
            /// current state of this instance.
            /// </summary>
            public const string PrevTaskData = "iapi.prevtaskdata";

            /// <summary>
            /// When passing data between API methods, this object specifies
            /// which object contains all previously completed tasks and their
            /// respective data from the instance.
            /// </summary>
            public const string InstanceData = "iapi.instancedata";

            /// <summary>
            /// When passing data between API methods, this object specifies
            /// the dictionary that contains all Instance data keys
            /// </summary>
            public const string InstanceDataDict = "iapi.instancedatadict";

            /// <summary>
            /// When passing data between API methods, this object specifies
            /// the dictionary that contains all Task data keys
            /// </summary>
            public const string TaskDataDict = "iapi.taskdatadict";

            /// <summary>
            /// When passing data between API methods, this object specifies
            /// the dictionary that contains all task data keys including only common attributes between all current tasks.
            /// </summary>
            public const string CompletedLatestDataDict = "iapi.completedlatestdatadict";

            /// <summary>
            /// When passing data between API methods, this object specifies
            /// which object contains the tasks data that is
            /// currently being saved.  Does not include previous or
            /// subsequent tasks objects.  Only includes tasks that are common from the current list of tasks.
            /// </summary>
            public const string CompletedLatestTaskData = "iapi.completedlatesttaskdata";

            /// <summary>
            /// When passing data between API methods, this object specifies
            /// which object contains the tasks data that was received
            /// from the previous task to this one.
            /// </summary>
            public const string ReceivedTaskData = "iapi.receivedtaskdata";

            /// <summary>
            /// When passing data between API methods, this object specifies
            /// which object contains the instances comments if this first
            /// task in the process is being saved (will be blank otherwise).
            /// </summary>
            public const string InstanceComments = "iapi.instancecomments";

            /// <summary>
            /// When passing data between API methods, this object specifies
            /// which object contains all instance comments.
            /// </summary>
            public const string AllInstanceComments = "iapi.allinstancecomments";

            /// <summary>
            /// These are the recipients chosen from either the current or
            /// previous task (or from the task assigner).
            /// </summary>
            public const string TaskRecipients = "iapi.taskrecipients";

            /// <summary>
            /// Keeps track of the current recipient when processing recipients either singly or sequentially.
            /// </summary>
            public const string CurrentRecipientSID = "iapi.currentrecipientsid";

            /// <summary>
            /// Signals to method to get a file's local path. Takes either a file key, guid,
            /// or BaseFileSID.
            /// </summary>
            public const string GetLocalFilePath = "iapi.getlocalfilepath";

            /// <summary>
            /// Signals to save a file to the storage system being used.
            /// </summary>
            public const string SaveFileToStorage = "iapi.savefiletostorage";

            /// <summary>
            /// Signals to method to get a local file stream.
            /// </summary>
            public const string GetFileStream = "iapi.savefiletostorage";

            /// <summary>
            /// Gets or sets the dataset containing form questions.
            /// </summary>
            public const string FormQuestions = "iapi.formquestions";

            /// <summary>
            /// Gets or sets the dataset containing form questions without extra metadata.
            /// </summary>
            public const string FormQuestionsSimple = "iapi.formquestions_simple";

            /// <summary>
            /// Gets or sets the dataset containing a task's form questions without extra metadata.
            /// </summary>
            public const string FormTaskQuestionsSimple = "iapi.formtaskquestions_simple";

            /// <summary>
            /// Gets or sets the dataset containing question to db column mappings without extra metadata.
            /// </summary>
            public const string TaskMappingsSimple = "iapi.taskmappings_simple";

            /// <summary>
            /// Stores a list of attributes with the key of the ID of the data type
            /// </summary>
            public const string DataObjectAttributes = "iapi.dataobjectattributes";

            /// <summary>
            /// Stores a list of data columns needed for a data object type with the key of the data type's ID
            /// This isn't actually a table or ID, but a collection of all attributes that are not a navigation property for the data type
            /// You can still access navigation properties by nesting the type's ID in to the attribute
            /// </summary>
            public const string DataObjectColumns = "iapi.dataobjectcolumns";

            /// <summary>
            /// A list of DataObjects that are loading that should check to see if the ID exists when it's completing
            /// </summary>
            public const string MakeOrEditDataObject = "iapi.makedataobjectwithattributes";

            /// <summary>
            /// A list of questions that are meant to set the instanceDataObject's data on completion of the task
            /// </summary>
            public const string SetInstanceDataObject = "iapi.setinstancedataobject";

            /// <summary>
            /// Contains a dataset with a task's questions matched to an instance's form
            /// </summary>
            public const string FormQuestionsFromInstance = "iapi.formquestionsfrominstance";

            /// <summary>
            /// Contains a dataset with a task's formatted questions derived from the pages object.
            /// </summary>
            public const string FormPage = "iapi.formpage";

            /// <summary>
            /// Contains a dataset with a task's formatted questions derived from the pages object.
            /// </summary>
            public const string FormPagesFormatted = "iapi.formpagesformatted";

            /// <summary>
            /// Contains the computed HTML for a form page.
            /// </summary>
            public const string FormPageHtml = "iapi.formpagehtml";

            /// <summary>
            /// Contains the computed HTML for the entire form.
            /// </summary>
            public const string Form = "iapi.form";

            /// <summary>
            /// Contains the computed HTML for a form page.
            /// </summary>
            public const string FormPageHtmlNewChoices = "iapi.formpagehtmlnewchoices";

            /// <summary>
            /// Contains a list of question choices computed by the result of a query
            /// </summary>
            public const string QuestionChoicesFromQuery = "iapi.questionchoicesfromquery";

            /// <summary>
            /// Contains the task notification collection.
            /// </summary>
            public const string TaskNotification = "iapi.tasknotification";

            /// <summary>
            /// Contains information about the current member.
            /// </summary>
            public const string MemberInfo = "iapi.memberinfo";

            /// <summary>
            /// Contains information about the process.
            /// </summary>
            public const string ProcessInfo = "iapi.processinfo";

            /// <summary>
            /// Contains list of tasks specific to the current process.
            /// </summary>
            public const string ProcessTasks = "iapi.processtasks";

            /// <summary>
            /// Contains list of roles specific to the current process.
            /// </summary>
            public const string ProcessRoles = "iapi.processroles";

            /// <summary>
            /// Any data to be prefilled is stored in this query object.
            /// </summary>
            public const string PrefillData = "iapi.prefilldata";

            /// <summary>
            /// Any description to be prefilled is stored in this query object.
            /// </summary>
            public const string PrefillDesc = "iapi.prefilldesc";

            /// <summary>
            /// Contains current task.
            /// </summary>
            public const string CurrentTask = "iapi.currenttask";

            /// <summary>
            /// Contains current task dictionary.
            /// </summary>
            public const string CurrentTaskDict = "iapi.currenttaskdict";

            /// <summary>
            /// Contains all completed tasks.
            /// </summary>
            public const string CompletedTasks = "iapi.completedtasks";

            /// <summary>
            /// Contains queried information about Launch Tasks in a process
            /// </summary>
            public const string LaunchTasks = "iapi.launchtasks";

            /// <summary>
            /// Contains the most recent task.
            /// </summary>
            public const string LastAction = "iapi.lastaction";

            /// <summary>
            /// Information about how to complete a task, including all recipients and assigners.
            /// </summary>
            public const string TaskStatus = "iapi.taskstatus";

            /// <summary>
            /// Information about how to finish a task that is not evaluating visibilities.
            /// </summary>
            public const string TaskStatusNoEval = "iapi.taskstatus_noeval";

            /// <summary>
            /// Information about how to finish a task that is delaying evaluating visibilities.
            /// </summary>
            public const string TaskStatusDelayEval = "iapi.taskstatus_delayeval";

            /// <summary>
            /// Information about how to add a single recipient and assigner.
            /// </summary>
            public const string DynamicRecipient = "iapi.dynamicrecip";

            /// <summary>
            /// Object to overwrite the milestone task type's parameter object with.
            /// </summary>
            public const string RequestMilestone = "iapi.requestmilestone";

            /// <summary>
            /// The current query object used to query the database.
            /// </summary>
            public const string DBQuery = "iapi.dbquery";

            /// <summary>
            /// Object encapsulating the current database bulk operation.
            /// </summary>
            public const string DBBulkOp = "iapi.dbbulkoperation";

            /// <summary>
            /// The current query object used to do modify the database.
            /// </summary>
            public const string DBNonQuery = "iapi.dbnonquery";

            /// <summary>
            /// A list of the current tables and columns.
            /// </summary>
            public const string TableColumns = "iapi.tablecolumns";

            /// <summary>
            /// Object containing search results for user search based on search criteria.
            /// </summary>
            public const string ContactMultiSearch = "iapi.contactmultisearch";

            /// <summary>
            /// Object containing user profile information for a given OAuth Token.
            /// </summary>
            public const string UserProfile = "iapi.userprofile";

            /// <summary>
            /// Contains mount point, directory, and filename of attachment.
            /// </summary>
            public const string AttachInfo = "iapi.attachmentinfo";

            /// <summary>
            /// Contains list of mount point, directory, and filenames of attachments for a multi-file attachment question.
            /// </summary>
            public const string MultiInstanceAttachInfo = "iapi.multiinstanceattachmentinfo";

            /// <summary>
            /// Contains mount point, directory, and filename of attachment, allow for different file list.
            /// </summary>
            public const string InstanceAttachInfo = "iapi.instanceattachmentinfo";

            /// <summary>
            /// Contains mount point, directory, and filename of file.
            /// </summary>
            public const string TempFileInfo = "iapi.tempfileinfo";

            /// <summary>
            /// Contains physical location of attachment to send.
            /// </summary>
            public const string Attachment = "iapi.attachment";

            /// <summary>
            /// Contains physical location of attachment to send.
            /// </summary>
            public const string DataAttachment = "iapi.data_attachment";

            /// <summary>
            /// Contains the contact signature attachment file
            /// </summary>
            public const string ContactSignatureFile = "iapi.contactsignature";

            /// <summary>
            /// Contains keys to cancel tasks.
            /// </summary>
            public const string CancelTasks = "iapi.canceltasks";

            /// <summary>
            /// Contains processSID for the process to be launched.
            /// </summary>
            public const string LaunchRequest = "iapi.launchrequest";

            /// <summary>
            /// Contains an object to disable visibility evaluaton causing a jump.
            /// </summary>
            public const string EvaluateInstance = "iapi.evaluateinstance";

            /// <summary>
            /// Contains a path to the prefill method.
            /// </summary>
            public const string PassPrefillData = "iapi.passprefilldata";

            public const string SendEmail = "iapi.sendemail";

            public const string InstanceXML = "iapi.instancexml";

            public const string ParentFormData = "iapi.parentdata";

            public const string ChildLaunchData = "iapi.childlaunchdata";

            public const string StoreRuntimeData = "iapi.storeruntimedata";

            public const string DeletePreviousLineItems = "iapi.deletepreviouslineitems";

            public const string ProcessInstanceClient = "iapi.instanceclient";
            public const string AddUsersToGroups = "iapi.groupaddusers";
            public const string DefaultProvider = "iapi.defaultprovider";
            public const string DataInstanceSetting = "iapi.instancesetting";

            public const string CacheTaskData = "iapi.cachetaskdata";

            /// <summary>
            /// Object containing question search results
            /// </summary>
            public const string QuestionSearchResults = "iapi.questionsearchresults";

            /// <summary>
            /// Contains the next line number
            /// </summary>
            public const string NextSequence = "iapi.nextsequence";

            /// <summary>
            /// Contains the InstanceSID
            /// </summary>
            public const string InstanceSID = "iapi.instancesid";

            /// <summary>
            /// When working with the task engine, denotes that the config data must only be re-structured for the
            /// tasks specified.
            /// </summary>
            public const string TaskConfigDataSpecifyTask = "iapi.taskconfigdataspecifytask";

            /// <summary>
            /// When relaunching the most recent task in the context, mitigates complications with tasks.
            /// </summary>
            public const string RelaunchPersistentTask = "iapi.relaunchpersistenttask";

            /// <summary>
            /// When relaunching the most recent task, and keeping a trace to the current recipient.
            /// </summary>
            public const string CompleteAndRelaunchPersistentTask = "iapi.taskstatus_noeval_relaunch";

            /// <summary>
            /// Gets all constant values in this class
            /// </summary>
            /// <returns></returns>
            public static string[] GetValues()
            {
                // using reflection grab all constants values and put them in an array
                System.Reflection.FieldInfo[] fieldInfos = typeof(IApiTaskObjects).GetFields();
                // GetFields() with no arguments returns the public static fields, which includes
                // every public const here, so the array has one slot per key. Reflection does not
                // promise declaration order, so callers should treat the result as a set, not a
                // sequence.
                var returnValues = new string[fieldInfos.Length];
                for (int i = 0; i < fieldInfos.Length; i++)
                {
                    // GetRawConstantValue only works on const fields, and the cast needs a string.
                    // Adding a public static readonly field, or a const of another type, to this
                    // class would make this line throw for every caller.
                    returnValues[i] = (string)fieldInfos[i].GetRawConstantValue();
                }
                // Two constants that share the same string both show up here, so the same value
                // can appear more than once in the result.
                return returnValues;
            }
        }

        /// <summary>
        /// Contains all known keys for properties being passed through the query string.
        /// </summary>
        public static class IApiProperties
        {
            /// <summary>
            /// If a callback function is available.
            /// </summary>
            public const string Callback = "callback";

            /// <summary>
            /// If the culture being requested.
            /// </summary>
            public const string Culture = "iapi_culture";

            /// <summary>
            /// If the user wants the results of the query added to a JavaScript variable.
            /// </summary>
            public const string ScriptVar = "iapi_var";

            /// <summary>
            /// Contains the cache ID if the value is stored in the cache.
            /// </summary>
            public const string CacheID = "iapi_cid";

            /// <summary>
            /// Contains the cache message.
            /// </summary>
            public const string CacheMsg = "iapi_cmsg";

            /// <summary>
            /// When updating the cache, declares the endpoint in the cache to update.
            /// </summary>
            public const string CacheEndpoint = "iapi_cep";

            /// <summary>
            /// Contains redirect info.
            /// </summary>
            public const string Redirect = "iapi_rdir";

            /// <summary>
            /// Access token for determining application.
            /// </summary>
            public const string OAuthToken = "iapi_oauth_token";

            /// <summary>
            /// Access token for determining member.
            /// </summary>
            public const string UserToken = "iapi_user_token";

            /// <summary>
            /// If the client received an error.
            /// </summary>
            public const string Error = "iapi_error";

            /// <summary>
            /// Contains the method to override.
            /// </summary>
            public const string Override = "iapi_override";

            /// <summary>
            /// Specifies the content type.
            /// </summary>
            public const string ContentType = "iapi_ctype";

            /// <summary>
            /// Contains the file name being downloaded, if it is to be downloaded.
            /// </summary>
            public const string Attachment = "iapi_attachment";

            /// <summary>
            /// Contains the content length if it is being set.
            /// </summary>
            public const string ContentLength = "iapi_clength";

            /// <summary>
            /// Contains the request's consumer.
            /// </summary>
            public const string Consumer = "iapi_consumer";

            /// <summary>
            /// Contains the request's method.
            /// </summary>
            public const string Method = "iapi_meth";

            /// <summary>
            /// Determines whether this request can be completed anonymously.
            /// </summary>
            public const string OpenAccess = "iapi_openacc";

            /// <summary>
            /// Gets all constant values in this class
            /// </summary>
            /// <returns></returns>
            public static string[] GetValues()
            {
                // using reflection grab all constants values and put them in an array
                System.Reflection.FieldInfo[] fieldInfos = typeof(IApiProperties).GetFields();
                // There is one slot per public static field. The order follows reflection, not the
                // order in the source.
                var returnValues = new string[fieldInfos.Length];
                for (int i = 0; i < fieldInfos.Length; i++)
                {
                    // This line has the same rule as its twin in IApiTaskObjects: every public
                    // field of IApiProperties must be a const string, or the cast or
                    // GetRawConstantValue throws.
                    returnValues[i] = (string)fieldInfos[i].GetRawConstantValue();
                }
                // The returned values are the raw query-string keys, for example "callback" and
                // "iapi_culture", with no prefix added.
                return returnValues;
            }
        }

        /// <summary>
        /// Holds email result codes and detail
        /// </summary>
        public static class EmailResults
        {
            /// <summary>
            /// These codes double as indexes into mapResultDetail below.
            /// </summary>
            public const int SUCCESS = 0;
            public const int SENDING_FAILURE = 1;
            public const int ADDRESS_FAILURE = 2;
            public const int PARTIAL_ADDRESS_FAILURE = 3;
            /// <summary>
            /// CONFIG_FAILURE is the last index that mapResultDetail covers.
            /// </summary>
            public const int CONFIG_FAILURE = 4;

            /// <summary>
            /// This is a free-text detail message, separate from the indexed mapResultDetail
            /// entries.
            /// </summary>
            public const string ABORTED_NO_VALID_ADDRESS = "Email sending aborted due to no valid addresses";

            /// <summary>
            /// The array is indexed by the result codes above, so the codes must stay 0-based and
            /// contiguous. For example, PARTIAL_ADDRESS_FAILURE (3) maps to "Partial failure
            /// sending emails". A new code needs a new entry at the matching position, or the
            /// lookup goes out of range.
            /// </summary>
            public static string[] mapResultDetail = new string[] { "Success",
                                                        "Unable to send any emails",
                                                        "Invalid address(es) entered",
                                                        "Partial failure sending emails",
                                                        "Configuration error" };
        }

        /// <summary>
        /// These values are consts, so the compiler copies them into every assembly that uses them.
        /// Changing a value here has no effect on those assemblies until they are rebuilt.
        /// </summary>
        public static class AppSetting
        {
            /// <summary>
            /// This is the key for MIME extension overrides.
            /// </summary>
            public const string MIMEEXTENSION_OVERRIDES = "mime_ext_overrides";
            /// <summary>
            /// This is the key used to look up a connection setting, not a connection string
            /// itself.
            /// </summary>
            public const string OBVETRO_DB_CONN = "5aa8f7c2-c0fa-4913-8df7-3a5a4430e39a";
            public const string CUSTOM_DB_CONN = "f03066a5-71e6-424a-9a71-157770232e49";
            /// <summary>
            /// These are the email protocol names, written in upper case.
            /// </summary>
            public const string EMAIL_TYPE_IMAP = "IMAP";
            public const string EMAIL_TYPE_POP3 = "POP3";
            /// <summary>
            /// This is a fixed group identifier, compared as a string.
            /// </summary>
            public const string SYSTEM_ADMIN_GROUP = "A03BDD24-A0BA-4071-9A5B-2833C865EC3D";
        }

        /// <summary>
        /// Constants for the IApi approval endpoint
        /// </summary>
        public static class Approval
        {
            /// <summary>
            /// Setting used by Dynamic Notification to determine whether to include the approval link in an email.
            /// </summary>
            public const string ALLOW_EMAIL_SETTING = "AllowEmail";

            /// <summary>
            /// Setting used by approval to determine the confirmation text to show when an approver clicks an approval link.
            /// </summary>
            public const string APPROVAL_CONFIRM_TEXT = "ApprovalConfirmText";

            /// <summary>
            /// Setting used by Dynamic Notification to put an HTML that includes all the approve / disapprove links.
            /// </summary>
            public const string ALL_LINKS = "AllLinks";

            /// <summary>
            /// Setting used by Dynamic Notification to put an approve or disapprove link dynamically.
            /// </summary>
            public const string LINK_NUMBER = "Link";

            /// <summary>
            /// Setting used by Dynamic Notification to put an approve or disapprove link dynamically.
            /// </summary>
            public const string APPROVAL_LINK = "ApprovalLink";

            /// <summary>
            /// The returned result when the task type isn't an approval task
            /// </summary>
            public const string EMAIL_INVALID_TASK_TYPE = "INVALIDTASKTYPE";

            /// <summary>
            /// The returned result when the approval task type completes successfully from an email link.
            /// </summary>
            public const string EMAIL_SUCCESS = "SUCCESS";

            /// <summary>
            /// The returned result when approval task type completes successfully from an email link 
            /// but there are no more remaining approvers and the approval status is saved as 0.
            /// </summary>
            public const string EMAIL_NOT_ALLOWED = "NOTALLOWED";

            /// <summary>
            /// The returned result when the email link provided to approval is invalid.
            /// </summary>
            public const string EMAIL_INVALID_INPUT = "INVALIDINPUT";

            /// <summary>
            /// The returned result when the approver has already previously approved, disapproved or canceled
            /// and clicked on an email link.
            /// </summary>
            public const string EMAIL_ALREADY_FINISHED = "ALREADYFINISHED";

            /// <summary>
            /// The returned result when the approver's email link wasn't accepted by the approval task.
            /// </summary>
            public const string EMAIL_TASK_NOT_COMPLETED = "NOTCOMPLETED";

            /// <summary>
            /// The constant is spelled with a doubled 'N', but the setting key it holds is
            /// "RequireComments".
            /// </summary>
            public const string REQUIRE_COMMNENTS = "RequireComments";

            /// <summary>
            /// Used in the old single form version.  DEPRECATED in place of multiple forms settings
            /// </summary>
            public const string FORM_TO_SHOW_DEPRECATED = "FormToShow";

            /// <summary>
            /// Used to set the forms to show if multiple forms are attached.
            /// </summary>
            public const string FORMS_TO_SHOW = "FormsToShow";

            /// <summary>
            /// When comments are required, should they really be required
            /// </summary>
            public const string REQUIRED = "Required";

            /// <summary>
            /// For when they're not required always show avaiable comments
            /// </summary>
            public const string OPTIONAL = "Optional";

        }

        /// <summary>
        /// This value is wrapped in 'x' characters so that it stands apart from ordinary attribute
        /// names.
        /// </summary>
        public static class DataObjects
        {
            /// <summary>
            /// The surrounding 'x' characters are part of the key.
            /// </summary>
            public const string ORIGINAL_ID = "xORIGINAL_IDx";
        }

        /// <summary>
        /// Constants for the IApi task type Data Receiver
        /// </summary>
        public static class DataReceiver
        {
            /// <summary>
            /// The setting used to get and set the type of Task to create for the data being imported
            /// </summary>
            public const string RECEIVER_TYPE = "ReceiverType";
        }

        /// <summary>
        /// Holds the settings keys Dynamic Notification task uses in the HTTP Post parameters.
        /// </summary>
        public static class DynamicNotification
        {
            /// <summary>
            /// The values are form-post field names, so they must match the posted names exactly,
            /// including case.
            /// </summary>
            public const string EMAIL_FROM_SETTING = "EmailFrom";
            public const string ALT_EMAIL_SERVER_SETTING = "UseAlternateServer";
            public const string EMAIL_SERVER_SETTING = "EmailServer";
            public const string EMAIL_USERNAME_SETTING = "EmailUserName";
            public const string EMAIL_PASSWORD_SETTING = "EmailPassword";
            public const string EMAIL_PORT_SETTING = "EmailPort";
            public const string USE_SSL_SETTING = "UseSSL";
            public const string FORM_FOR_EMAILS_SETTING = "FormForEmails";
            public const string EMAIL_INDIVIDUALLY_SETTING = "SingleEmail";
            public const string EMAIL_FAILURE_SETTING = "EmailFailure";
            public const string EMAIL_FROM_OPTION = "EmailFromOption";
            public const string EMAIL_FROM_NAME = "EmailFromName";
            public const string EMAIL_CC_OPTION = "EmailCCOption";
            public const string EMAIL_CC_ADDRESS = "EmailCC";
            public const string EMAIL_SENDER_ADDRESS_FORM_QUESTION = "EmailSenderAddress";
            public const string EMAIL_SENDER_NAME_FORM_QUESTION = "EmailSenderName";
            public const string EMAIL_CC_ADDRESS_FORM_QUESTION = "EmailCCAddress";
            public const string SELECTED_QUESTION_SETTING = "SelectedQuestion";
            public const string QUESTION_ID_SETTING = "QuestionID";

            /// <summary>
            /// These failure-mode values are the same strings as in FormNotification, so both tasks
            /// accept the same setting text.
            /// </summary>
            public const string EMAIL_FAILURE_NEVER = "Never Fail";
            public const string EMAIL_FAILURE_ALL = "All Addresses";
            public const string EMAIL_FAILURE_ANY = "Any Address";
        }


        /// <summary>
        /// Holds email parameter keys that can be used in the task queue parameters for sending an email
        /// </summary>
        public static class EmailParameters
        {
            /// <summary>
            /// Each value equals its constant name, which keeps queue parameters readable when they
            /// are stored.
            /// </summary>
            public const string EMAIL_TO = "EMAIL_TO";
            public const string EMAIL_CC = "EMAIL_CC";
            public const string EMAIL_BCC = "EMAIL_BCC";
            public const string EMAIL_FROM = "EMAIL_FROM";
            /// <summary>
            /// The constant name and its value differ: the key actually sent is "EMAIL_FROM_NAME".
            /// </summary>
            public const string EMAIL_FROM_DISPLAY_NAME = "EMAIL_FROM_NAME";
            public const string EMAIL_BODY = "EMAIL_BODY";
            public const string EMAIL_FORMAT = "EMAIL_FORMAT";
            public const string EMAIL_SUBJECT = "EMAIL_SUBJECT";
            public const string EMAIL_ASYNC = "EMAIL_ASYNC";
            public const string EMAIL_ALT_VIEW = "EMAIL_ALT_VIEW";
            public const string EMAIL_ATTACHMENTS = "EMAIL_ATTACHMENTS";
            public const string EMAIL_USE_ALT_SERVER = "EMAIL_USE_ALT_SERVER";
            public const string EMAIL_ALT_SERVER_NAME = "EMAIL_ALT_SERVER_NAME";
            public const string EMAIL_ALT_SERVER_PORT = "EMAIL_ALT_SERVER_PORT";
            public const string EMAIL_ALT_SERVER_USER = "EMAIL_ALT_SERVER_USER";
            public const string EMAIL_ALT_SERVER_PASSWORD = "EMAIL_ALT_SERVER_PASSWORD";
            public const string EMAIL_ALT_SERVER_SSL = "EMAIL_ALT_SERVER_SSL";
        }

        /// <summary>
        /// Contains endpoint access numbers
        /// </summary>
        public static class EndpointAccess
        {
            /// <summary>
            /// These are fixed access numbers. Keep them unique, because they are compared by
            /// value.
            /// </summary>
            public const int GUEST_ENDPOINT = 1;
            public const int APPROVAL_ENDPOINT = 3;
            public const int ATTACHMENT_ENDPOINT = 4;
            public const int QUERY_ENDPOINT = 8;

            /// <summary>
            /// This is the placeholder for OAuth tokens for endpoints that have been set in an email's html.
            /// For example an email body that includes an approval link.
            /// </summary>
            public const string APPROVAL_TOKEN_PLACEHODER = "#appauthtoken#";

            /// <summary>
            /// This is the placeholder for OAuth tokens for endpoints that have been set in an email's html.
            /// For example an email body that includes an attachment link.
            /// </summary>
            public const string ATTACHMENT_TOKEN_PLACEHOLDER = "#appauthtoken#";
        }

        /// <summary>
        /// Constants for the IApi task type Excel Import
        /// </summary>
        public static class ExcelImport
        {
            /// <summary>
            /// A setting used to select an attachment that acts as a template for Excel Uploads
            /// </summary>
            public const string TEMPLATE_ATTACHMENT = "Template Attachment";
        }

        /// <summary>
        /// Setting keys for the FTP Push task
        /// </summary>
        public static class FTPPush
        {
            /// <summary>
            /// These are the keys under which the FTP Push settings are read.
            /// </summary>
            public const string FILE_TO_FTP = "FileToFTP";
            public const string FTP_SITE = "FTPSite";
            public const string FTP_USERNAME = "FTPUsername";
            public const string FTP_PASSWORD = "FTPPassword";
            public const string ALLOW_DIRECTORY_PICK = "PickDirectory";
        }

        /// <summary>
        /// Constants for the File Driven Request Launcher
        /// </summary>
        public static class FileDrivenRequestLauncher
        {
            /// <summary>
            /// SID for the File Driven Request Launcher task type
            /// </summary>
            public const string FILE_DRIVEN_REQUEST_LAUNCHER_SID = "73960806-1794-4D56-8FFF-B99254746200";
        }

        /// <summary>
        /// Constants for the global Form object
        /// </summary>
        public static class Form
        {
            /// <summary>
            /// SID for the Task Type Form
            /// </summary>
            public const string FORM_TASK_TYPE = "B5AA194F-6A24-4C3E-949B-327413961AE8";
            /// <summary>
            /// The value of the AutoComplete setting is one of the three string codes below,
            /// compared as text.
            /// </summary>
            public const string AUTO_COMPLETE_TASK = "AutoComplete";
            public const string AUTO_COMPLETE_YES = "1";
            public const string AUTO_COMPLETE_NO = "0";
            /// <summary>
            /// "2" is a third state, used alongside the yes ("1") and no ("0") values.
            /// </summary>
            public const string AUTO_COMPLETE_IFLAUNCHED = "2";
        }

        /// <summary>
        /// Holds all Form Notification Task
        /// </summary>
        public static class FormNotification
        {
            /// <summary>
            /// The setting used for the form that stores the data to be formatted and inserted
            /// </summary>
            public const string FORM_FOR_DATA_SETTING = "FormContainingData";

            /// <summary>
            /// The setting used for the desired format of the data
            /// </summary>
            public const string FORMAT_FOR_DATA_SETTING = "Format";

            /// <summary>
            /// The setting used for the subject of the email
            /// </summary>
            public const string EMAIL_SUBJECT_SETTING = "Subject";

            /// <summary>
            /// The setting used for if comments should be include with the HTML
            /// </summary>
            public const string INCLUDE_COMMENTS_SETTING = "IncludeComments";

            /// <summary>
            /// The setting used to control versioning
            /// </summary>
            public const string VERSION_SETTING = "Version";

            /// <summary>
            /// The setting used to know when to declare an email result a failure
            /// </summary>
            public const string EMAIL_FAILURE_SETTING = "EmailFailure";

            /// <summary>
            /// Set email failure to fail to never send
            /// </summary>
            public const string EMAIL_FAILURE_NEVER = "Never Fail";

            /// <summary>
            /// Set email failure to fail all recipients not receive their email
            /// </summary>
            public const string EMAIL_FAILURE_ALL = "All Addresses";

            /// <summary>
            /// Set email failure to fail if any recipient don't receive their email
            /// </summary>
            public const string EMAIL_FAILURE_ANY = "Any Address";
        }

        /// <summary>
        /// Global setting names that are regularly used when making HTTP requests.
        /// </summary>
        public static class HttpHeaders
        {
            /// <summary>
            /// This is the standard header name for carrying the intended HTTP method on a POST.
            /// </summary>
            public const string X_HTTP_METHOD_OVERRIDE_HEADER = "X-HTTP-Method-Override";
        }

        /// <summary>
        /// HTTP supported methods for a RESTful web APIs. 
        /// </summary>
        public static class HttpMethods
        {
            /// <summary>
            /// These are the upper-case method tokens, as used on the wire.
            /// </summary>
            public const string GET = "GET";
            public const string POST = "POST";
            public const string PUT = "PUT";
            public const string DELETE = "DELETE";
            public const string HEAD = "HEAD";
            public const string OPTIONS = "OPTIONS";
            public const string TRACE = "TRACE";
        }

        /// <summary>
        /// These are the names of cache entries used by IApi.
        /// </summary>
        public static class IApiCacheConstants
        {
            /// <summary>
            /// These are the names of cache entries.
            /// </summary>
            public const string EndpointAccessSettings = "EndpointAccessSettings";
            public const string EndpointCacheSettings = "EndpointCacheSettings";
            /// <summary>
            /// The task keys use snake_case, unlike the two PascalCase endpoint keys above.
            /// </summary>
            public const string TaskEngine = "task_engine";
            public const string TaskTypes = "task_types";
        }

        /// <summary>
        /// Instance-level markers, attribute identifiers and parent-child visibility codes.
        /// </summary>
        public static class Instance
        {
            #region Instance Visibility Bits

            /// <summary>
            /// These visibility values are stored and compared as strings. "2" does not equal the
            /// integer 2 in a string comparison.
            /// </summary>
            public const string CAN_SEE_PARENT = "2";
            /// <summary>
            /// This value is "1", paired with SIBLINGS_CAN_SEE_ME ("3").
            /// </summary>
            public const string PARENT_CAN_SEE_ME = "1";
            public const string SIBLINGS_CAN_SEE_ME = "3";
            public const string SEE_NO_RELATIVES = "0";

            #endregion Instance Visibility Bits

            // Used as internal marker for attributes that should only be copied between instances
            public const string DUMMY_PARENT_PROCESS = "909ab4e4-ceaa-46b4-82cc-10ea2a9f321b";

            // InstanceAttribute used to determine visibility settings for parent-child relationships
            public const string PARENT_CHILD_VISIBILITY = "1200";

            // Used to track target parent instance until completion
            // Copies value to field with name specified in variable X under the new parent instance's form.
            // Usually used along with Launch Request task to set a prop as final mandatory task.
            public const string PARENT_INSTANCE_HOLDER = "3F481E74-4890-4449-B3AC-2FB0D4219241";

            // InstanceAttribute used to determine whether the form should prefill with Instance Attribute data
            public const string INSTANCE_ATTRIBUTE_PREFILL = "bbd88a37-701f-4659-a518-c49425a6ed5e";
        }

        /// <summary>
        /// The values are assigned explicitly, so the number behind each member stays fixed when it
        /// is cast to or from int, even if the members are reordered.
        /// </summary>
        public enum InstanceCompletionReqs
        {
            /// <summary>
            /// NO_DEPENDENCIES is 0, so it is the default value of the enum.
            /// </summary>
            NO_DEPENDENCIES = 0,
            CHILD_FIRST = 1,
            PARENT_FIRST = 2
        }

        /// <summary>
        /// Holds information about the form to the Launch Request object
        /// </summary>
        public static class LaunchRequest
        {
            /// <summary>
            /// The setting to store the process sid
            /// </summary>
            public const string PROCESS_TO_LAUNCH_SETTING = "ProcessSID";

            /// <summary>
            /// Contains the name of the process to launch
            /// </summary>
            public const string PROCESS_NAME_SETTING = "Process";

            /// <summary>
            /// The setting to store the name of the new process/request for the process to be launched
            /// </summary>
            public const string REQUEST_NAME_SETTING = "RequestName";

            /// <summary>
            /// The setting to store the sourceform id
            /// </summary>
            public const string FORM_SID_SETTING = "FormContainingData";

            /// <summary>
            /// The setting to store the destination form id
            /// </summary>
            public const string DEST_FORM_SID_SETTING = "FormReceivingData";

            /// <summary>
            /// The setting to store when the process/parent should complete
            /// </summary>
            public const string PROCESS_COMPLETION_SETTING = "ProcessCompletesWhen";

            /// <summary>
            /// The settings to store when all tasks should be completed
            /// </summary>
            public const string TASK_COMPLETION_SETTING = "TaskCompletesWhen";

            /// <summary>
            /// The setting to store whether or not a child process will be viewable from the parent process
            /// </summary>
            public const string PARENT_VIEW_SETTING = "ParentView";

            /// <summary>
            /// The setting to store whether or not the child process will be viewable from sibling processes
            /// </summary>
            public const string SIBLING_VIEW_SETTING = "SiblingView";

            /// <summary>
            /// The setting to store whether the task should be viewable to the client
            /// </summary>
            public const string LAUNCH_CLIENT_SETTING = "LaunchClient";

            /// <summary>
            /// The setting to store whether the taks should be viewable to the requester
            /// </summary>
            public const string LAUNCH_REQUESTER_SETTING = "LaunchRequester";

            /// <summary>
            /// Maps user SID for an employee to be allowed viewing of the child instance
            /// </summary>
            public const string VIEW_PERMISSIONS = "ViewPermissions";

            /// <summary>
            /// Setting identifying whether to use the client or requester or select a new one
            /// </summary>
            public const string REQUESTER_GUID = "RequesterGuid";

            /// <summary>
            /// This key is the client counterpart of REQUESTER_GUID.
            /// </summary>
            public const string CLIENT_GUID = "ClientGuid";

            /// <summary>
            /// Meaning a selected user will be picked
            /// </summary>
            public const string SELECT_USER = "0";

            /// <summary>
            /// The order is not alphabetical: "2" means the requester and "1" means the client.
            /// </summary>
            public const string USE_REQUESTER = "2";

            public const string USE_CLIENT = "1";

            /// <summary>
            /// The setting value for when the process should be completed
            /// </summary>
            public const string COMPLETE_AT_LAUNCH = "0";

            /// <summary>
            /// This is the counterpart to COMPLETE_AT_LAUNCH ("0") for PROCESS_COMPLETION_SETTING.
            /// </summary>
            public const string COMPLETE_AT_FINISH = "1";

            /// <summary>
            /// These keys tie a launched child instance to its parent request.
            /// </summary>
            public const string PARENT_REQUEST_SID = "ParentRequestSID";

            public const string PARENT_IRT_SID = "ParentIRTSID";

            /// <summary>
            /// This is a marker value rather than a setting name.
            /// </summary>
            public const string USE_THIS_IRT = "USETHISIRT";

            /// <summary>
            /// This is the setting key for the status of the launched request.
            /// </summary>
            public const string LAUNCHED_REQUEST_STATUS = "LaunchedRequestStatus";
        }

        /// <summary>
        /// Constants for the Manage Data Object task type.
        /// </summary>
        public static class ManageDataObject
        {
            /// <summary>
            /// SID for the ManageDataObject task type
            /// </summary>
            public const string MANAGE_DATA_OBJECT_TASK_TYPE = "F9E5D074-9EB8-42BF-BA02-AEA3BCB2E503";

            /// <summary>
            /// Key Storing the Data Type SID captured
            /// </summary>
            public const string DATA_OBJECT_TYPE = "DataObjectTypeSid";

            /// <summary>
            /// Key storing the dataObject's UUID captured
            /// </summary>
            public const string DATA_OBJECT_ID = "DataObjectId";

            /// <summary>
            /// Setting used to identify a task is meant to load a data type to the process Data Object
            /// </summary>
            public const string SET_PROCESS_OBJECT = "SetProcessObject";

            /// <summary>
            /// The error message when there is no data object attribute set
            /// </summary>
            public const string TASK_NOT_CONFIGURED = "Task_Not_Configured";

            /// <summary>
            /// Throws an error when the data object type has no attributes
            /// </summary>
            public const string NO_ATTRIBUTES_FOR_TYPE = "No_Attributes_For_Type";

            /// <summary>
            /// Prefix for prefilling data objects
            /// </summary>
            public const string DATA_OBJECT_PREFILL = "DATAOBJECT;";
        }

        /// <summary>
        /// Contains all static global settings that are used for the Multi Process Launch task.
        /// </summary>
        public static class MultiProcessLaunch
        {
            /// <summary>
            /// This holds the SID of a sample spreadsheet attachment.
            /// </summary>
            public const string SAMPLE_SPREADSHEET_SETTING = "SampleSpreadsheetSID";

            /// <summary>
            /// The setting to store the process to launch.
            /// </summary>
            public const string PROCESS_TO_LAUNCH_SETTING = "ProcessSID";

            /// <summary>
            /// The setting to store the name of the process for the text editor
            /// </summary>
            public const string PROCESS_NAME_SETTING = "Process";

            /// <summary>
            /// The setting to store the form on the created processes to save to.
            /// </summary>
            public const string DEST_FORM_TASK_SID_SETTING = "FormReceivingData";

            /// <summary>
            /// Denotes whether the launch requester is being used for a launch request.
            /// </summary>
            public const string LAUNCH_REQUESTER_SETTING = "LaunchRequester";

            /// <summary>
            /// Denotes whether the launch client is being used for a launch request.
            /// </summary>
            public const string LAUNCH_CLIENT_SETTING = "LaunchClient";

            /// <summary>
            /// Denotes whether the launch requester is being used when the settting and actual user SID
            /// is being used for a launch request
            /// </summary>
            public const string LAUNCH_REQUESTER_SID_SETTING = "RequesterSID";

            /// <summary>
            /// Denotes whether the launch client is being used when the settting and
            /// actual user SID is being used for a launch request
            /// </summary>
            public const string LAUNCH_CLIENT_SID_SETTING = "ClientSID";

            /// <summary>
            /// Denotes whether the launch client is being used when the settting with the 
            /// display names of the user is being used for a launch request
            /// </summary>
            public const string LAUNCH_CLIENT_SID_NAME_SETTING = "Client";

            /// <summary>
            /// Denotes whether the launch requester is being used when the settting with the 
            /// display names of the user is being used for a launch request.
            /// </summary>
            public const string LAUNCH_REQUESTER_SID_NAME_SETTING = "Requester";

            /// <summary>
            /// Set true to ignore first row of spreadsheet for headers.
            /// </summary>
            public const string SKIP_FIRST_ROW = "SkipFirstRow";

            /// <summary>
            /// The setting to store the name of the new process/request for the process to be launched
            /// </summary>
            public const string REQUEST_NAME_SETTING = "RequestName";

            /// <summary>
            /// SID for the MultiProcessLaunch task type
            /// </summary>
            public const string MULTI_PROCESS_LAUNCH_SID = "9E04CBB6-67F2-439D-8EF3-D7C304929096";
        }

        /// <summary>
        /// Objects used in the task engine
        /// </summary>
        public static class Objects
        {
            /// <summary>
            /// This is used for the multi process launch
            /// </summary>
            public const string Report = "Report";

            /// <summary>
            /// The key name here is the same as the type-level constant name, but its value differs
            /// from CONNECTION_STRING ("ConnStr").
            /// </summary>
            public const string ConnectionString = "ConnectionString";
        }

        /// <summary>
        /// Constants used in the PDF Generator task.
        /// </summary>
        public static class PDFGenerator
        {
            /// <summary>
            /// PDF_TEMPLATE_SID_SETTING holds the template SID, while PDF_TEMPLATE_NAME_SETTING
            /// holds its display name.
            /// </summary>
            public const string PDF_TEMPLATE_SID_SETTING = "PDFTemplateSID";
            public const string PDF_TEMPLATE_NAME_SETTING = "PDFTemplate";
            /// <summary>
            /// This is the flag for the print-and-sign flow, which uses the field settings below.
            /// </summary>
            public const string PRINT_AND_SIGN_SETTING = "PrintAndSign";
            public const string FIELD_NAME_LIST = "FieldNames";
            /// <summary>
            /// These are the output names for the signed PDF and the unsigned PDF.
            /// </summary>
            public const string GENERATED_PDF = "GeneratedPDF";
            public const string GENERATED_UNSIGNED_PDF = "GeneratedUnsignedPDF";
            public const string PDF_NAME_SETTING = "GeneratedFileName";
            public const string NAME_FIELD_SETTING = "NameField";
            public const string DATE_FIELD_SETTING = "DateField";
            public const string SIGNATURE_FIELD_SETTING = "SignatureField";
            public const string PDF_SOURCE_SETTING = "PDFSource";
            public const string PDF_TASK_SETTING = "PDFTask";
            /// <summary>
            /// This flag controls whether the form fields of the generated PDF stay editable.
            /// </summary>
            public const string KEEP_EDITABLE_SETTING = "KeepEditable";
        }

        /// <summary>
        /// Constants used in the PDF Merge task.
        /// </summary>
        public static class PDFMerge
        {
            /// <summary>
            /// Merge inputs have fixed keys for up to five PDFs, from FirstPDF to FifthPDF.
            /// </summary>
            public const string PDF_1 = "FirstPDF";
            public const string PDF_2 = "SecondPDF";
            public const string PDF_3 = "ThirdPDF";
            public const string PDF_4 = "FourthPDF";
            public const string PDF_5 = "FifthPDF";
        }

        /// <summary>
        /// When present, "_method" overrides the HTTP method of the request.
        /// </summary>
        public static class QueryStringParameters
        {
            /// <summary>
            /// Allows user to force method being used on a POST or GET request.
            /// </summary>
            public const string METHOD = "_method";
        }

        /// <summary>
        /// Contains regular expressions that are frequently used across the application
        /// </summary>
        public static class RegEx
        {
            /// <summary>
            /// The pattern allows an optional opening brace or parenthesis, then 32 hex digits in
            /// 8-4-4-4-12 groups, where each dash is optional, then an optional closing brace or
            /// parenthesis. It is anchored only at the start, so IsMatch also succeeds when other
            /// text follows a valid GUID. Inside the brackets, '|' is a literal character, not
            /// alternation.
            /// </summary>
            public const string REGEX_GUID = @"^[{|\(]?[0-9a-fA-F]{8}[-]?([0-9a-fA-F]{4}[-]?){3}[0-9a-fA-F]{12}[\)|}]?";
        }

        /// <summary>
        /// Constants for reporting.
        /// </summary>
        public static class Reporting
        {
            public const string PARAM_DATE_LIMIT_START = @"@date_limit_start";
            public const string PARAM_DATE_LIMIT_END = @"@date_limit_end";
            public const string PARAM_USER_SID = @"@user_sid";

            // Datapoint Keys
            public const string KEY_EXPOSE = @"expose";
            /// <summary>
            /// This value equals FILTER_KEY_ALIAS ("alias"). Datapoint and filter lookups use the
            /// same key text.
            /// </summary>
            public const string KEY_ALIAS = @"alias";

            /// <summary>
            /// The filter keys are lower snake_case, and they are read from filter definitions.
            /// </summary>
            public const string FILTER_KEY_MAPPING_TEXT = "mapping_text";
            public const string FILTER_KEY_MAPPING_VALUE = "mapping_val";
            public const string FILTER_KEY_ALIAS = "alias";
            public const string FILTER_KEY_OPERATOR = "operator";
            public const string FILTER_KEY_CONJUNCTION = "conjunction";
            public const string FILTER_KEY_GROUP_START = "group_start";
            public const string FILTER_KEY_GROUP_END = "group_end";
            public const string FILTER_KEY_VALUE = "value";
            public const string FILTER_KEY_TEXT = "text";

            /// <summary>
            /// These are the keys for report parameter definitions.
            /// </summary>
            public const string PARAMETER_KEY_DEFAULTVALUE = "default_value";
            public const string PARAMETER_KEY_DATATYPE = "data_type";
            public const string PARAMETER_KEY_NAME = "parameter_name";

            /// <summary>
            /// The values name the kind of reporting element.
            /// </summary>
            public const string DATAPOINT = "Datapoint";
            public const string SERIES = "Series";

            /// <summary>
            /// The chart type values are the capitalised words "Column", "Line" and "Pie".
            /// </summary>
            public const string CHART_COLUMN = "Column";
            public const string CHART_LINE = "Line";
            public const string CHART_PIE = "Pie";

            /// <summary>
            /// This is the key for the maximum number of datapoints in a chart.
            /// </summary>
            public const string CHART_DATAPOINTMAX = "DatapointMax";
        }

        /// <summary>
        /// Holds all settings for all tasks
        /// </summary>
        public static class TaskConfigurationAllTasks
        {
            /// <summary>
            /// The prefill settings apply to every task type.
            /// </summary>
            public const string PREFILLTASKLIST = "PrefillTaskList";
            public const string PREFILLBYPRIORITY = "PrefillByPriority";
            public const string PREFILLPARAMS = "PrefillParams";
            /// <summary>
            /// This is an older key for prefill parameters, kept alongside PREFILLPARAMS.
            /// </summary>
            public const string OLD_PREFILLPARAMS = "queryParams";
            /// <summary>
            /// The prefill source codes are the strings "1" to "4". Code that compares them must
            /// use the exact strings, because "01" or an int will not match.
            /// </summary>
            public const string PREFILL_WITH_LAUNCHED_CHILD = "4";
            public const string PREFILL_WITH_ANY_MATCHING_ID = "3";
            public const string PREFILL_WITH_PARENT = "2";
            public const string PREFILL_WITH_SETTINGS = "1";
        }

        /// <summary>
        /// Holds all Scheduled Task
        /// </summary>
        public static class TaskScheduler
        {
            /// <summary>
            /// The setting key to hold the task to be scheduled
            /// </summary>
            public const string TASK_TO_SCHEDULE_SETTING = "Task Scheduled";

            /// <summary>
            /// The setting key to communicate back the name of the scheduled task to successful creation
            /// </summary>
            public const string TASK_TO_SCHEDULE_NAME_SETTING = "NameOfScheduledTask";
        }

        /// <summary>
        /// Every value is a lower-case GUID string.
        /// </summary>
        public static class TaskTypes
        {
            /// <summary>
            /// Task types are identified by these fixed GUID strings, and renaming a constant does
            /// not change what is matched.
            /// </summary>
            public const string APPROVAL = "3eb88f70-b41b-4764-9d5d-0de0752340e6";
            public const string AWSUPLOAD = "577237e9-6d9b-4399-ab44-e5b15035f6a1";
            public const string CHILD_PROCESS = "3ca34a27-2b31-4243-93f2-fe436083210a";
            public const string COUNTER = "d58a7b66-cb8a-4d11-96d6-87589cc850f0";
            public const string CUSTOM_GRID = "4264555f-6c68-4f76-b448-0ee124737b82";
            public const string DATABASE_PULL = "f66d2c1f-21ee-49a8-a8ca-3aa870a3ab77";
            public const string DATABASE_PUSH = "169e6eee-efda-4ec4-87a3-a31c82ed544e";
            public const string DEVELOPER_FORM = "dd235890-9dfe-11e2-8cd8-7dab4fba8719";
            public const string DOWNLOAD = "d579d321-6714-4448-bfbf-3b5483ae0ce3";
            public const string DYNAMIC_ASSIGNER = "a07fe9c4-be8b-4435-acc0-936ed7c0efdf";
            public const string DYNAMIC_NOTIFICATION = "b9a3ff29-93e7-4de4-b5cd-3f6fbf3407a0";
            public const string EXCEL_IMPORT = "f9547bf6-46a7-4501-b19c-c284b13f0a18";
            /// <summary>
            /// This value is the same GUID as Form.FORM_TASK_TYPE, written in lower case. String
            /// equality in .NET is ordinal and case-sensitive, so compare task-type SIDs ignoring
            /// case, or as parsed Guid values, or the two will not match.
            /// </summary>
            public const string FORM = "b5aa194f-6a24-4c3e-949b-327413961ae8";
            public const string FORM_ASSIGNER = "e5407240-ba69-4a5d-a0a2-638e09ff6158";
            public const string FORM_NOTIFICATION = "a89e203e-6ef9-4f9f-bc06-b9ec425015ba";
            public const string GENERAL_NOTIFICATION = "5ff9c103-405e-4a30-82be-35baadc8675f";
            public const string HTTP_REDIRECT = "c32b17e2-5aab-4ae0-8667-7169fb2cab34";
            public const string LAUNCH_REQUEST = "30baf3f9-59a2-4288-a1ce-e139447ff39e";
            public const string MILESTONE = "00d7a8be-94e0-4795-911c-a86b118e0bb4";
            public const string SOAP_CLIENT = "cf3583a8-5bcf-41c5-942c-ab7bb7507edc";
            public const string SYSTEM = "35b989bf-bc68-487a-b1bb-d225b1ee6057";
            public const string SYSTEM_START = "aa00f5eb-39de-407f-ba68-1ea3f24c7dc5";
            public const string TASK_ASSIGNER = "ff7f44b2-331b-4919-9290-43364ea1c69c";
            public const string TASK_SCHEDULER = "786edbd7-3ccd-42cf-82da-1ac265f7132d";
            public const string UPLOAD_TO_SHAREPOINT = "b447ee8e-4cb6-4c94-8670-47a2aab4b5e6";
            /// <summary>
            /// These are identifiers for the individual task types.
            /// </summary>
            public const string USER_PROFILE = "c2395aa9-ff66-48a3-985d-925093a59731";
            public const string WEB_SERVICE = "8d74e181-6cfe-455e-8b25-837d5a21da7d";
            public const string PDF_GENERATOR = "33b1c35d-2cf3-4e5c-916c-260c421734ca";
            public const string PDF_MERGE = "4f9b0e05-3b26-440b-b694-226dcfee3fda";
            /// <summary>
            /// POWERFORM is the last task type in the list, and its value is in lower case like the
            /// rest.
            /// </summary>
            public const string POWERFORM = "322ffece-654f-49e4-bb5c-4ae41768d5be";
        }

        /// <summary>
        /// Contains all static global settings that are used for the UploadToSharePoint task.
        /// </summary>
        public static class UploadToSharePoint
        {
            /// <summary>
            /// Form task SID that has the needed attachment information.
            /// </summary>
            public const string FORM_TASK_SID_SETTING = "FormTaskSID";

            /// <summary>
            /// URL to the place on the SharePoint site to send the file.
            /// </summary>
            public const string SP_FOLDER_URL_SETTING = "FolderURL";

            /// <summary>
            /// The actual attachment question data that has the stored attachment.
            /// </summary>
            public const string ATT_QUESTION_SID_SETTING = "AttachmentQuestion";

            /// <summary>
            /// Account that has access to effect changes on SharePoint
            /// </summary>
            public const string SP_USERNAME_SETTING = "SharePointUserName";

            /// <summary>
            /// The password for the account that has access to the SharePoint
            /// </summary>
            public const string SP_PASSWORD_SETTING = "SharePointPassword";

            /// <summary>
            /// The domain for the account that has access to the SharePoint
            /// </summary>
            public const string SP_DOMAIN_SETTING = "SharePointDomain";
        }

        /// <summary>
        /// Contains constants that configure the way users and/or groups are looked up when the directory puller executes.
        /// </summary>
        public static class UsersAndGroups
        {
            /// <summary>
            /// Contains a list of usernames, one per line, to match existing Obvetro users to. Used
            /// by directory puller.
            /// </summary>
            public const string USER_LIST = "USER_LIST";

            /// <summary>
            /// Contains a list of groups, one per line, to match existing Obvetro groups to. Used
            /// by directory puller.
            /// </summary>
            public const string GROUP_LIST = "GROUP_LIST";
        }

        /// <summary>
        /// Constants used when inserting, updating or deleting a task object
        /// </summary>
        public const string INSERT = "insert";

        /// <summary>
        /// Constants used when inserting, updating or deleting a task object
        /// </summary>
        public const string UPDATE = "update";

        /// <summary>
        /// Constants used when inserting, updating or deleting a task object
        /// </summary>
        public const string DELETE = "delete";

        #region SqlService

        // used when a Sql command text is declared
        public const string SQL_COMMAND_TEXT = "Sql";

        // key for the connection string
        public const string CONNECTION_STRING = "ConnStr";

        // key for the provider name
        public const string PROVIDER_NAME = "ProviderName";

        // key for whether the text is a command, stored proch, or table
        public const string COMMAND_TYPE = "CommandType";

        // key for the parameters
        public const string SQL_PARAMETERS = "Parameters";

        // value for page being queried
        public const string PAGE = "Page";

        // value that will be sent indicating the result full length, will only be sent if user include
        // that data in the query string and calls this query method.)
        public const string COUNT = "Count";

        // contains the filters
        public const string FILTERS = "Filters";

        // contains the sort direction
        public const string SORT = "Sort";

        // the primary key of the table
        public const string PRIMARY_KEY = "PrimaryKey";

        // command text value for Text
        public const string COMMAND_TYPE_TEXT = "Text";

        // command text value for Stored Procedure
        public const string COMMAND_TYPE_STOREDPROC = "Stored Procedure";

        // command text value for Table
        public const string COMMAND_TYPE_TABLE = "Table";

        // Database Connection SID
        public const string DATABASE_CONNECTION_SID = "DatabaseConnectionSID";

        /// <summary>
        /// This is the key under which a primary-key sequence setting travels with the query
        /// settings.
        /// </summary>
        public const string PRIMARY_KEY_SEQUENCE = "PrimaryKeySequence";

        // Command Type Tablele
        public const string TABLE = "Table";

        // Insert Template
        public const string INSERT_TEMPLATE = "InsertTemplate";

        // Update Template
        public const string UPDATE_TEMPLATE = "UpdateTemplate";

        // Select Template
        public const string SELECT_TEMPLATE = "SelectTemplate";

        // Delete Template 
        public const string DELETE_TEMPLATE = "DeleteTemplate";

        // Bulk Data to Execute
        public const string BULK_DATA = "Data";

        // Bulk Data To Delete
        public const string BULK_DATA_TO_DELETE = "DataToDelete";

        /// <summary>
        /// These are provider names held under PROVIDER_NAME. The spelling and case here are the
        /// values that get matched.
        /// </summary>
        public const string PROVIDER_SQLSERVER = "SQLServer";
        public const string PROVIDER_MYSQL = "MySql";
        public const string PROVIDER_ORACLE = "Oracle";
        /// <summary>
        /// OleDb is listed as a provider name in the same way as the others.
        /// </summary>
        public const string PROVIDER_OLEDB = "OleDb";
        #endregion SqlService

        public const string OPERATOR_RANGE = "range";

        /// <summary>
        /// This is the key for the type of dataset requested as the result.
        /// </summary>
        public const string RETURN_DATASET_TYPE = "DataSetType";

        public const string DATA_ITEMS_CONTAINER = "DataItemsContainer";

        /// <summary>
        /// This is the key for the cache setting used by a query.
        /// </summary>
        public const string CACHE_SETTING_KEY = "CacheSettingKey";

        /// <summary>
        /// This is the key for the SID of the current base task.
        /// </summary>
        public const string CURRENT_BASETASK_SID = "CurrentBaseTaskSID";

        /// <summary>
        /// These paging keys are lower case, unlike the PascalCase SqlService keys such as "Page"
        /// and "Count".
        /// </summary>
        public const string RESULTS_LIMIT = "limit";

        public const string RESULTS_COUNT = "count";

        public const string RESULTS_START = "start";

        public const string RESULTS_TOTAL = "total";

        /// <summary>
        /// This key is lower case, so it differs from FILTERS ("Filters") in any case-sensitive
        /// lookup.
        /// </summary>
        public const string QUERY_FILTERS = "filters";

        public const string QUERY_SORT = "sort";

        public const string PAGE_SIZE = "PageSize";

        /// <summary>
        /// The sort directions are mixed-case words, "Desc" and "Asc".
        /// </summary>
        public const string SORT_DESC = "Desc";

        public const string SORT_ASC = "Asc";

        /// <summary>
        /// These are the lower-case names of field widgets.
        /// </summary>
        public const string FIELD_TEXT = "textfield";

        public const string FIELD_COMBO = "combo";

        public const string FIELD_DATE = "datefield";

        public const string FIELD_DATESPAN = "datespan";

        public const string FIELD_CONTACTSEARCH = "contactsearch";

        /// <summary>
        /// These values are task-type names in word form, as opposed to the GUIDs in TaskTypes.
        /// </summary>
        public const string MILESTONE = "Milestone";

        public const string APPROVAL = "Approval";

        /// <summary>
        /// This is a setting key that contains an underscore, unlike its neighbours.
        /// </summary>
        public const string TASK_INPUT = "Task_Input";

        /// <summary>
        /// Yes and no settings are stored as the words "Yes" and "No", not as booleans.
        /// </summary>
        public const string YES_SETTING_VALUE = "Yes";

        public const string NO_SETTING_VALUE = "No";

        public const string LI_SUM_CORR_QUESTION = "QuestionToSum";

        public const string LI_SUM_FIELDS_TO_SUM = "FieldsToSum";

        /// <summary>
        /// This is the key for the group used to limit contact searches.
        /// </summary>
        public const string CONTACT_SEARCH_GROUP = "SearchGroup";

        /// <summary>
        /// These keys configure contact replacement. Each of the areas below has its own flag.
        /// </summary>
        public const string REPLACECONTACT_OLD_CONTACT_SID = "OldContactSid";

        public const string REPLACECONTACT_NEW_CONTACT_SID = "ReplacementContactSid";

        public const string REPLACECONTACT_RECIPIENTS = "RecipientReplace";

        public const string REPLACECONTACT_OPENTASKS = "OpenTaskReplace";

        public const string REPLACECONTACT_GROUPS = "GroupReplace";

        public const string REPLACECONTACT_ROLES = "RoleReplace";

        public const string REPLACECONTACT_DELEGATION = "DelegationReplace";

        #region Guest Account

        /// <summary>
        /// This is a fixed account identifier, compared as a string. Its letters are upper case,
        /// which matters for ordinal comparisons.
        /// </summary>
        public const string GUEST_GUID = "64EC8FC9-B426-4376-A1A4-3AD16F0F9906";

        #endregion Guest Account

        #region IAPI Submission

        /// <summary>
        /// These are the recipient-processing modes. CurrentRecipientSID tracks the recipient for
        /// the Single and Sequential modes.
        /// </summary>
        public const string RECIP_PROCESSING_SINGLE = "Single";

        public const string RECIP_PROCESSING_ALL = "All";

        public const string RECIP_PROCESSING_SEQUENTIAL = "Sequential";

        #endregion IAPI Submission

        #region Questions Types

        /// <summary>
        /// These question type names are compared against stored type strings, so renaming a value
        /// changes which stored questions match.
        /// </summary>
        public const string QT_CALENDAR = "Calendar";

        public const string QT_CONTACTSEARCH = "ContactSearch";

        public const string QT_EMAILADDRESS = "EmailAddress";

        public const string QT_FILEATTACHMENT = "FileAttachment";

        public const string QT_HYPERLINK = "Hyperlink";

        public const string QT_LONGTEXT = "LongText";

        public const string QT_MULTICHECKBOX = "MultiChoiceCheckbox";

        public const string QT_MULTIRADIOBUTTON = "MultiChoiceRadioButton";

        public const string QT_MULTISELECTLIST = "MultiChoiceSelectList";

        /// <summary>
        /// This is a separate type from QT_FILEATTACHMENT, and it pairs with the
        /// MultiInstanceAttachInfo data key.
        /// </summary>
        public const string QT_MULTIFILEATTACHMENT = "MultiFileAttachment";

        public const string QT_NUMBER = "Number";

        public const string QT_PASSWORD = "Password";

        public const string QT_SEARCHBOX = "SearchBox";

        public const string QT_SHORTTEXT = "ShortText";

        public const string QT_TIMEZONE = "TimeZone";

        public const string QT_YESNO = "YesNo";

        public const string QT_LINEITEM = "LineItem";

        /// <summary>
        /// This type works with LI_SUM_CORR_QUESTION and LI_SUM_FIELDS_TO_SUM.
        /// </summary>
        public const string QT_LINEITEMSUM = "LineItemSum";

        #endregion Questions Types

        #region Query Parameters

        public const string QUERY_PARAM_START = "@";
        /// <summary>
        /// The end marker is a single space, so a parameter at the very end of the text has no
        /// closing delimiter.
        /// </summary>
        public const string QUERY_PARAM_END = " ";

        /// <summary>
        /// This value already includes the "@" prefix.
        /// </summary>
        public const string SEARCH_QUERY_PARAM = "@search";

        #endregion Query Parameters

        #region Tokens

        /// <summary>
        /// The braces are part of the token, so the whole "{TIMESTAMP}" text is what gets matched
        /// in a template.
        /// </summary>
        public const string TIMESTAMP = "{TIMESTAMP}";

        #endregion Tokens
    }
}
