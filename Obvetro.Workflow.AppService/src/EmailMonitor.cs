using System;
using System.Collections.Generic;
using System.Data;
using MailKit;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// A mailbox that is polled for e-mails, each of which starts the process ProcessSID with its
    /// content going to the task TaskForData. Active and UseSSL hold "Yes" or "No". Stored in
    /// EMAIL_MONITOR.
    /// </summary>
    public class EmailMonitor : BaseObject
    {
        private string _name;
        private string _description;
        private string _active;
        private string _mailserverurl;
        private string _mailserverport;
        private string _loginname;
        private string _loginpassword;
        private string _protocol;
        private string _usessl;
        private string _folder;
        private string _destinationfolder;
        private string _afterprocessaction;
        private string _processsid;
        private string _processname;
        private string _taskfordata;
        private string _taskname;
        private DateTime _laskcheckdate = DateTime.MinValue;
        private string _laskcheckdatef;

        public EmailMonitor()
        {
        }

        /// <summary>
        /// The token user's permissions on e-mail monitors, from their roles: the web service checks them before it
        /// shows, saves or deletes a monitor.
        /// </summary>
        public new int ObjectPermissions => _token == null ? 0 : new BaseService(_token).GetPermissions(ObjectType.EmailMonitor, SID);

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                _historyName = value;
            }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        /// <summary>
        /// "Yes" when the mailbox is polled; the e-mail monitor service compares exactly.
        /// </summary>
        public string Active
        {
            get { return _active; }
            set { _active = value; }
        }

        public string MailServerURL
        {
            get { return _mailserverurl; }
            set { _mailserverurl = value; }
        }

        public string MailServerPort
        {
            get { return _mailserverport; }
            set { _mailserverport = value; }
        }

        public string LoginName
        {
            get { return _loginname; }
            set { _loginname = value; }
        }

        /// <summary>
        /// Plain text in the object; stored encrypted.
        /// </summary>
        public string LoginPassword
        {
            get { return _loginpassword; }
            set { _loginpassword = value; }
        }

        public string Protocol
        {
            get { return _protocol; }
            set { _protocol = value; }
        }

        public string UseSSL
        {
            get { return _usessl; }
            set { _usessl = value; }
        }

        public string Folder
        {
            get { return _folder; }
            set { _folder = value; }
        }

        public string DestinationFolder
        {
            get { return _destinationfolder; }
            set { _destinationfolder = value; }
        }

        public string AfterProcessAction
        {
            get { return _afterprocessaction; }
            set { _afterprocessaction = value; }
        }

        public string ProcessSID
        {
            get { return _processsid; }
            set { _processsid = value; }
        }

        /// <summary>
        /// Name of the process ProcessSID, filled when read; not stored.
        /// </summary>
        public string ProcessName
        {
            get { return _processname; }
            set { _processname = value; }
        }

        /// <summary>
        /// SID of the process task that receives the e-mail's data.
        /// </summary>
        public string TaskForData
        {
            get { return _taskfordata; }
            set { _taskfordata = value; }
        }

        /// <summary>
        /// Name of the task TaskForData, filled when read; not stored.
        /// </summary>
        public string TaskName
        {
            get { return _taskname; }
            set { _taskname = value; }
        }

        /// <summary>
        /// When the mailbox was last read (UTC). Written by ProcessAllEmails only; Insert and
        /// Update do not write it.
        /// </summary>
        public DateTime LaskCheckDate
        {
            get { return StampUTC(_laskcheckdate); }
            set { _laskcheckdate = value; }
        }

        /// <summary>
        /// LaskCheckDate formatted for the user when read; empty when the mailbox was never read.
        /// </summary>
        public string LaskCheckDateF
        {
            get { return _laskcheckdatef; }
            set { _laskcheckdatef = value; }
        }
    }

    public class EmailMonitorList : List<EmailMonitor>
    {
    }

    public class EmailMonitorService : BaseService
    {
        private const string SelectColumns = @"SELECT EMAIL_MONITOR_GUID, EMAIL_MONITOR_NAME, EMAIL_MONITOR_DESC, ACTIVE, MAIL_SERVER_URL, MAIL_SERVER_PORT,
                            LOGIN_NAME, LOGIN_PASSWORD, PROTOCOL, USE_SSL, FOLDER, DESTINATION_FOLDER, AFTER_PROCESS_ACTION,
                            PROCESS_GUID, TASK_FOR_DATA_GUID, LAST_CHECK_DATE, CREATED_DATE, CREATED_BY, MODIFIED_DATE, MODIFIED_BY,
                            (SELECT MAX(PROCESS.PROCESS_NAME) FROM PROCESS WHERE PROCESS.PROCESS_GUID = EMAIL_MONITOR.PROCESS_GUID) AS PROCESS_NAME,
                            (SELECT MAX(PROCESS_TASK.TASK_NAME) FROM PROCESS_TASK WHERE PROCESS_TASK.PROCESS_TASK_GUID = EMAIL_MONITOR.TASK_FOR_DATA_GUID) AS TASK_NAME
                            FROM EMAIL_MONITOR ";

        public EmailMonitorService(Token t) : base(t) { }

        /// <summary>
        /// The monitor with this SID, or null when there is none or the query fails. Soft-deleted
        /// monitors are returned too, so instances started by a deleted monitor are still
        /// recognised by their parent SID.
        /// </summary>
        public EmailMonitor Select(string sid)
        {
            string sSQL = SelectColumns + "WHERE EMAIL_MONITOR_GUID = @email_monitor_guid";

            DataService ds = new DataService(_token);
            ds.Provider.AddParameter("@email_monitor_guid", DbType.Guid, sid);

            EmailMonitorList l = GetList(ds, sSQL);
            return l.Count > 0 ? l[0] : null;
        }

        /// <summary>
        /// All live monitors, active or not, by name. Errors are logged and yield an empty list.
        /// </summary>
        public EmailMonitorList List()
        {
            string sSQL = SelectColumns + "WHERE DELETED_DATE IS NULL ORDER BY EMAIL_MONITOR_NAME";

            DataService ds = new DataService(_token);

            return GetList(ds, sSQL);
        }

        /// <summary>
        /// A monitor without a SID gets a new one. A failed insert is only logged; the SID is
        /// returned either way.
        /// </summary>
        public object Insert(EmailMonitor emailmonitor)
        {
            if (string.IsNullOrEmpty(emailmonitor.SID))
            {
                emailmonitor.SID = NewGuid();
            }
            emailmonitor._token = _token;

            string sSQL = @"INSERT INTO EMAIL_MONITOR
                            (EMAIL_MONITOR_GUID, EMAIL_MONITOR_NAME, EMAIL_MONITOR_DESC, ACTIVE, MAIL_SERVER_URL, MAIL_SERVER_PORT,
                            LOGIN_NAME, LOGIN_PASSWORD, PROTOCOL, USE_SSL, FOLDER, DESTINATION_FOLDER, AFTER_PROCESS_ACTION,
                            PROCESS_GUID, TASK_FOR_DATA_GUID, CREATED_DATE, CREATED_BY)
                            VALUES (@email_monitor_guid, @email_monitor_name, @email_monitor_desc, @active, @mail_server_url, @mail_server_port,
                            @login_name, @login_password, @protocol, @use_ssl, @folder, @destination_folder, @after_process_action,
                            @process_guid, @task_for_data_guid, @created_date, @created_by)";

            DataService ds = new DataService(_token);
            AddParameters(ds, emailmonitor);
            ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
            ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);

            int nRecsAffected = 0;
            try
            {
                nRecsAffected = ds.Provider.ExecuteNonQuery(sSQL);
            }
            catch (Exception ex)
            {
                LogError(ex, sSQL);
            }

            if (nRecsAffected > 0)
            {
                LogHistory(_token, emailmonitor, ObjectHistoryAction.Insert);
            }

            return emailmonitor.SID;
        }

        /// <summary>
        /// Writes every stored field except the last check date. An empty password clears the
        /// stored one. Returns the number of rows affected, 0 after a logged error.
        /// </summary>
        public int Update(EmailMonitor emailmonitor)
        {
            string sSQL = @"UPDATE EMAIL_MONITOR
                            SET EMAIL_MONITOR_NAME = @email_monitor_name, EMAIL_MONITOR_DESC = @email_monitor_desc, ACTIVE = @active,
                            MAIL_SERVER_URL = @mail_server_url, MAIL_SERVER_PORT = @mail_server_port,
                            LOGIN_NAME = @login_name, LOGIN_PASSWORD = @login_password, PROTOCOL = @protocol, USE_SSL = @use_ssl,
                            FOLDER = @folder, DESTINATION_FOLDER = @destination_folder, AFTER_PROCESS_ACTION = @after_process_action,
                            PROCESS_GUID = @process_guid, TASK_FOR_DATA_GUID = @task_for_data_guid,
                            MODIFIED_DATE = @modified_date, MODIFIED_BY = @modified_by
                            WHERE EMAIL_MONITOR_GUID = @email_monitor_guid";

            DataService ds = new DataService(_token);
            AddParameters(ds, emailmonitor);
            ds.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
            ds.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);

            int nRecsAffected = 0;
            try
            {
                nRecsAffected = ds.Provider.ExecuteNonQuery(sSQL);
            }
            catch (Exception ex)
            {
                LogError(ex, sSQL);
            }

            if (nRecsAffected > 0)
            {
                LogHistory(_token, emailmonitor, ObjectHistoryAction.Update);
            }

            return nRecsAffected;
        }

        /// <summary>
        /// Soft delete: only sets DELETED_DATE and DELETED_BY. Returns the number of rows
        /// affected, 0 after a logged error.
        /// </summary>
        public int Delete(EmailMonitor emailmonitor)
        {
            string sSQL = @"UPDATE EMAIL_MONITOR
                            SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by WHERE EMAIL_MONITOR_GUID = @email_monitor_guid";

            DataService ds = new DataService(_token);
            ds.Provider.AddParameter("@email_monitor_guid", DbType.Guid, emailmonitor.SID);
            ds.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
            ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);

            int nRecsAffected = 0;
            try
            {
                nRecsAffected = ds.Provider.ExecuteNonQuery(sSQL);
            }
            catch (Exception ex)
            {
                LogError(ex, sSQL);
            }

            if (nRecsAffected > 0)
            {
                LogHistory(_token, emailmonitor, ObjectHistoryAction.Delete);
            }

            return nRecsAffected;
        }

        /// <summary>
        /// Reads the monitor's mailbox once and starts a request of ProcessSID for each new
        /// e-mail; returns the number of requests started.
        /// IMAP reads Folder (INBOX when empty); new means not seen. POP3 reads the whole mailbox,
        /// which has no read flag and no folders, so every message is deleted once its request
        /// has started, whatever AfterProcessAction says.
        /// The request's parent is the monitor (ParentSID) and its parent task SID names a
        /// completed recipient task on the request's start task that holds the e-mail's data:
        /// Subject, From, Date (UTC), Body (the text part, else the HTML part) and Attachments
        /// (the attached files, stored like an uploaded form file), each with TaskForData as its
        /// object; TaskEngine reads them back there (GetParentTaskIfApplicable).
        /// After its request started a message gets AfterProcessAction: "Delete", "Move" (into
        /// DestinationFolder), anything else marks it read. A message whose request fails is
        /// logged and left as it was, so the next pass tries it again. Connection and login
        /// errors are thrown. The last check date is written after the mailbox was read.
        /// </summary>
        public int ProcessAllEmails(EmailMonitor emailmonitor)
        {
            if (emailmonitor == null)
            {
                throw new ArgumentNullException("emailmonitor");
            }

            bool pop3 = string.Equals((emailmonitor.Protocol ?? "").Trim(), Obvetro.Common.Constants.AppSetting.EMAIL_TYPE_POP3, StringComparison.OrdinalIgnoreCase);
            bool ssl = string.Equals((emailmonitor.UseSSL ?? "").Trim(), "Yes", StringComparison.OrdinalIgnoreCase);
            int port;
            if (!int.TryParse(emailmonitor.MailServerPort, out port))
            {
                port = pop3 ? (ssl ? 995 : 110) : (ssl ? 993 : 143);
            }
            MailKit.Security.SecureSocketOptions security = ssl ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.None;

            int count = pop3 ? ProcessPop3(emailmonitor, port, security) : ProcessImap(emailmonitor, port, security);

            UpdateLastCheckDate(emailmonitor);
            return count;
        }

        private int ProcessImap(EmailMonitor emailmonitor, int port, MailKit.Security.SecureSocketOptions security)
        {
            string action = (emailmonitor.AfterProcessAction ?? "").Trim();
            bool delete = action.StartsWith("Delete", StringComparison.OrdinalIgnoreCase);
            bool move = action.StartsWith("Move", StringComparison.OrdinalIgnoreCase);
            int count = 0;

            using (MailKit.Net.Imap.ImapClient client = new MailKit.Net.Imap.ImapClient())
            {
                client.Connect(emailmonitor.MailServerURL, port, security);
                client.Authenticate(emailmonitor.LoginName, emailmonitor.LoginPassword ?? "");

                MailKit.IMailFolder folder = string.IsNullOrEmpty(emailmonitor.Folder) || emailmonitor.Folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
                    ? client.Inbox : client.GetFolder(emailmonitor.Folder);
                // The destination is looked up before any request starts: a missing one would
                // otherwise leave every message new, to be started again at each pass.
                MailKit.IMailFolder destination = null;
                if (move)
                {
                    if (string.IsNullOrEmpty(emailmonitor.DestinationFolder))
                    {
                        throw new InvalidOperationException("E-mail monitor " + emailmonitor.Name + ": the after-process action moves messages, but no destination folder is set");
                    }
                    destination = client.GetFolder(emailmonitor.DestinationFolder);
                }

                folder.Open(MailKit.FolderAccess.ReadWrite);
                foreach (MailKit.UniqueId uid in folder.Search(MailKit.Search.SearchQuery.NotSeen))
                {
                    // GetMessage peeks, so the message stays unseen until its request has started.
                    if (!StartRequestFromEmail(emailmonitor, folder.GetMessage(uid)))
                    {
                        continue;
                    }
                    count++;

                    if (move)
                    {
                        folder.AddFlags(uid, MailKit.MessageFlags.Seen, true);
                        folder.MoveTo(uid, destination);
                    }
                    else if (delete)
                    {
                        folder.AddFlags(uid, MailKit.MessageFlags.Deleted, true);
                        if (client.Capabilities.HasFlag(MailKit.Net.Imap.ImapCapabilities.UidPlus))
                        {
                            folder.Expunge(new[] { uid });
                        }
                        else
                        {
                            folder.Expunge();
                        }
                    }
                    else
                    {
                        folder.AddFlags(uid, MailKit.MessageFlags.Seen, true);
                    }
                }

                client.Disconnect(true);
            }

            return count;
        }

        private int ProcessPop3(EmailMonitor emailmonitor, int port, MailKit.Security.SecureSocketOptions security)
        {
            int count = 0;

            using (MailKit.Net.Pop3.Pop3Client client = new MailKit.Net.Pop3.Pop3Client())
            {
                client.Connect(emailmonitor.MailServerURL, port, security);
                client.Authenticate(emailmonitor.LoginName, emailmonitor.LoginPassword ?? "");

                int messages = client.Count;
                for (int i = 0; i < messages; i++)
                {
                    if (StartRequestFromEmail(emailmonitor, client.GetMessage(i)))
                    {
                        count++;
                        client.DeleteMessage(i);
                    }
                }

                // Deletions take effect when the session ends this way.
                client.Disconnect(true);
            }

            return count;
        }

        /// <summary>
        /// Starts one request of the monitor's process for the message and stores the message's
        /// data with it. Returns false when the request could not be created; an error after that
        /// is logged and the message counts as processed, so that it does not start a second
        /// request at the next pass.
        /// </summary>
        private bool StartRequestFromEmail(EmailMonitor emailmonitor, MimeKit.MimeMessage message)
        {
            Instance.InstanceService iservice;
            Instance instance;
            string dataIrtSid = NewGuid();
            try
            {
                iservice = new Instance.InstanceService(_token);
                instance = iservice.Create(emailmonitor.ProcessSID, null, null, null, emailmonitor.SID, dataIrtSid, null, null);
            }
            catch (Exception ex)
            {
                LogError(ex, "E-mail monitor " + emailmonitor.SID + ": no request started for message " + message.MessageId);
                return false;
            }

            try
            {
                // The data hangs on the start task (the one instance task so far) through a
                // completed recipient task whose SID is the request's parent task SID.
                InstanceTask start = new InstanceTask.InstanceTaskService(_token).List(instance.SID)[0];
                InstanceRecipientTask dataIrt = new InstanceRecipientTask();
                dataIrt.Token = _token;
                dataIrt.SID = dataIrtSid;
                dataIrt.InstanceSID = instance.SID;
                dataIrt.InstanceTaskSID = start.SID;
                dataIrt.Instance = instance;
                dataIrt.BaseTask = start.BaseTask;
                dataIrt.UserSID = _token.UserID;
                dataIrt.OriginalUserSID = _token.UserID;
                dataIrt.CreatedDate = DateTime.UtcNow;
                dataIrt.TaskState = TaskState.Completed;
                new InstanceRecipientTask.InstanceRecipientTaskService(_token).Insert(dataIrt);

                InstanceTaskDataList data = new InstanceTaskDataList();
                Func<string, DataType, string, InstanceTaskData> field = (name, type, value) =>
                {
                    InstanceTaskData itd = new InstanceTaskData();
                    itd.SID = NewGuid();
                    itd.InstanceRecipTaskSID = dataIrtSid;
                    itd.InstanceTaskSID = start.SID;
                    itd.TaskSID = start.BaseTask.SID;
                    itd.UserSID = _token.UserID;
                    itd.ObjectSID = emailmonitor.TaskForData;
                    itd.ObjectType = ObjectType.EmailMonitor.ToString();
                    itd.Property = name;
                    itd.Label = name;
                    itd.DataClientID = name;
                    itd.DataType = type;
                    itd.Value = value;
                    itd.Ordinal = data.Count + 1;
                    data.Add(itd);
                    return itd;
                };
                field("Subject", DataType.String, message.Subject ?? "");
                field("From", DataType.String, message.From.ToString());
                field("Date", DataType.DateTime, message.Date.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                field("Body", DataType.String, message.TextBody ?? message.HtmlBody ?? "");

                string keys = SaveAttachmentsToTemp(message);
                if (keys.Length > 0)
                {
                    // As an uploaded form file: moved into the request's data folder, Value
                    // becomes the file names and MetaValue2 the keys.
                    InstanceTaskData files = field("Attachments", DataType.FileAttachment, keys);
                    new TaskEngine(_token).UpdateDataAttachment(files, null, instance.ID);
                }

                new InstanceTaskData.InstanceTaskDataService(_token).Save(data);
                iservice.Evaluate(instance);
            }
            catch (Exception ex)
            {
                LogError(ex, "E-mail monitor " + emailmonitor.SID + ": request " + instance.SID + " started for message " + message.MessageId);
            }
            return true;
        }

        /// <summary>
        /// Writes each attachment of the message into the temporary folder under a new key, with
        /// its meta file, and returns the keys joined by commas (empty when there are none).
        /// </summary>
        private string SaveAttachmentsToTemp(MimeKit.MimeMessage message)
        {
            List<string> keys = new List<string>();
            string temp = TempStoragePath;
            Attachment.AttachmentService attachments = new Attachment.AttachmentService(_token);

            foreach (MimeKit.MimeEntity entity in message.Attachments)
            {
                if (keys.Count == 0)
                {
                    System.IO.Directory.CreateDirectory(temp);
                }

                string key = NewGuid();
                string path = System.IO.Path.Combine(temp, key);
                string name;
                using (System.IO.FileStream fs = System.IO.File.Create(path))
                {
                    MimeKit.MimePart part = entity as MimeKit.MimePart;
                    if (part != null)
                    {
                        part.Content.DecodeTo(fs);
                        name = part.FileName;
                    }
                    else
                    {
                        // An attached e-mail is kept whole.
                        ((MimeKit.MessagePart)entity).Message.WriteTo(fs);
                        name = entity.ContentDisposition != null ? entity.ContentDisposition.FileName : null;
                        if (string.IsNullOrEmpty(name))
                        {
                            name = "message.eml";
                        }
                    }
                }
                if (string.IsNullOrEmpty(name))
                {
                    name = "attachment" + (keys.Count + 1);
                }

                attachments.MakeMetaFile(path, key, System.IO.Path.GetFileName(name));
                keys.Add(key);
            }

            return string.Join(",", keys);
        }

        private void UpdateLastCheckDate(EmailMonitor emailmonitor)
        {
            string sSQL = "UPDATE EMAIL_MONITOR SET LAST_CHECK_DATE = @last_check_date WHERE EMAIL_MONITOR_GUID = @email_monitor_guid";
            DateTime now = DateTime.UtcNow;

            DataService ds = new DataService(_token);
            ds.Provider.AddParameter("@last_check_date", DbType.DateTime, now);
            ds.Provider.AddParameter("@email_monitor_guid", DbType.Guid, emailmonitor.SID);
            try
            {
                ds.Provider.ExecuteNonQuery(sSQL);
                emailmonitor.LaskCheckDate = now;
                emailmonitor.LaskCheckDateF = emailmonitor.CultureFormat(emailmonitor.LaskCheckDate);
            }
            catch (Exception ex)
            {
                LogError(ex, sSQL);
            }
        }

        /// <summary>
        /// The parameters Insert and Update share. A non-empty password is encrypted.
        /// </summary>
        private void AddParameters(DataService ds, EmailMonitor emailmonitor)
        {
            string pw = emailmonitor.LoginPassword;
            if (!string.IsNullOrEmpty(pw))
            {
                pw = Common.Encryption.Encrypt(pw);
            }

            ds.Provider.AddParameter("@email_monitor_guid", DbType.Guid, emailmonitor.SID);
            ds.Provider.AddParameter("@email_monitor_name", DbType.String, emailmonitor.Name);
            ds.Provider.AddParameter("@email_monitor_desc", DbType.String, emailmonitor.Description);
            ds.Provider.AddParameter("@active", DbType.String, emailmonitor.Active);
            ds.Provider.AddParameter("@mail_server_url", DbType.String, emailmonitor.MailServerURL);
            ds.Provider.AddParameter("@mail_server_port", DbType.String, emailmonitor.MailServerPort);
            ds.Provider.AddParameter("@login_name", DbType.String, emailmonitor.LoginName);
            ds.Provider.AddParameter("@login_password", DbType.String, pw);
            ds.Provider.AddParameter("@protocol", DbType.String, emailmonitor.Protocol);
            ds.Provider.AddParameter("@use_ssl", DbType.String, emailmonitor.UseSSL);
            ds.Provider.AddParameter("@folder", DbType.String, emailmonitor.Folder);
            ds.Provider.AddParameter("@destination_folder", DbType.String, emailmonitor.DestinationFolder);
            ds.Provider.AddParameter("@after_process_action", DbType.String, emailmonitor.AfterProcessAction);
            ds.Provider.AddParameter("@process_guid", DbType.Guid, emailmonitor.ProcessSID);
            ds.Provider.AddParameter("@task_for_data_guid", DbType.Guid, emailmonitor.TaskForData);
        }

        private EmailMonitorList GetList(DataService ds, string sSQL)
        {
            EmailMonitorList l = new EmailMonitorList();

            try
            {
                DataTable dt = ds.Provider.DataTable(sSQL);
                foreach (DataRow r in dt.Rows)
                {
                    l.Add(GetEmailMonitorFromDataRow(r));
                }
            }
            catch (Exception ex)
            {
                LogError(ex, sSQL);
            }

            return l;
        }

        /// <summary>
        /// Decrypts a non-empty password, so the returned object holds plain text.
        /// </summary>
        private EmailMonitor GetEmailMonitorFromDataRow(DataRow r)
        {
            EmailMonitor e = new EmailMonitor();
            e._token = _token;

            string pw = r["LOGIN_PASSWORD"].ToString();
            if (!string.IsNullOrEmpty(pw))
            {
                pw = Common.Encryption.Decrypt(pw);
            }

            e.SID = ParseGuid(r["EMAIL_MONITOR_GUID"]);
            e.Name = r["EMAIL_MONITOR_NAME"].ToString();
            e.Description = r["EMAIL_MONITOR_DESC"].ToString();
            e.Active = r["ACTIVE"].ToString();
            e.MailServerURL = r["MAIL_SERVER_URL"].ToString();
            e.MailServerPort = r["MAIL_SERVER_PORT"].ToString();
            e.LoginName = r["LOGIN_NAME"].ToString();
            e.LoginPassword = pw;
            e.Protocol = r["PROTOCOL"].ToString();
            e.UseSSL = r["USE_SSL"].ToString();
            e.Folder = r["FOLDER"].ToString();
            e.DestinationFolder = r["DESTINATION_FOLDER"].ToString();
            e.AfterProcessAction = r["AFTER_PROCESS_ACTION"].ToString();
            e.ProcessSID = ParseGuid(r["PROCESS_GUID"]);
            e.ProcessName = r["PROCESS_NAME"].ToString();
            e.TaskForData = ParseGuid(r["TASK_FOR_DATA_GUID"]);
            e.TaskName = r["TASK_NAME"].ToString();
            e.LaskCheckDate = r["LAST_CHECK_DATE"] == DBNull.Value ? DateTime.MinValue : DateTime.Parse(r["LAST_CHECK_DATE"].ToString());
            e.LaskCheckDateF = e.CultureFormat(e.LaskCheckDate);
            e.CreatedBy = ParseGuid(r["CREATED_BY"]);
            e.ModifiedBy = ParseGuid(r["MODIFIED_BY"]);
            e.CreatedDate = DateTime.Parse(r["CREATED_DATE"].ToString());
            e.ModifiedDate = r["MODIFIED_DATE"] == DBNull.Value ? DateTime.MinValue : DateTime.Parse(r["MODIFIED_DATE"].ToString());

            return e;
        }
    }
}
