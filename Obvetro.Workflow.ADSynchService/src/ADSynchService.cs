/*
 * Runs as a Windows service that periodically synchronises contacts from external sources into
 * each data instance. OnStart reads interval, offset and mode settings from app config and then
 * does one of three things: arms a repeating timer, arms a one-shot offset timer that later starts
 * the repeating one, or runs a single pass at once. Each pass in timer_Elapsed loads every data
 * instance, builds a system token and the full contact list, and hands both to ADSynch and then
 * DBSynch, so both receive that one list. DBSynch reads users from the database queries in the
 * instance's Database nodes, inserts or updates matching contacts, links managers and can delete
 * contacts left unsynched. Program starts the service inside a shadow-copy AppDomain and also
 * handles /install and /uninstall.
 */
using Obvetro.Workflow.AppService;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Reflection;
using System.ServiceProcess;
using System.Timers;
using System.Xml;

namespace Obvetro.Workflow.ADSynchService {
    #region Obvetro Specific Classes

    /// <summary>
    /// Hosts the timers and the pass loop; sb is a plain SynchBase used here only to write progress
    /// lines to the message log, while each data instance gets its own synch objects.
    /// </summary>
    internal class ADSynchService : ServiceBase {
        protected System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// One-shot timer used only when an offset is configured, to delay the first pass; its
        /// handler then starts the repeating timer.
        /// </summary>
        protected System.Timers.Timer offsettimer = new System.Timers.Timer();
        /// <summary>
        /// Set for the length of a pass, so a tick that arrives while a pass is still running logs
        /// its entry and returns without starting a second pass.
        /// </summary>
        private bool running;
        /// <summary>
        /// Minutes between passes, kept as the raw ad_interval string; "0" together with no offset
        /// means a single pass at start-up.
        /// </summary>
        private string interval;
        /// <summary>
        /// Minutes to wait before the first pass, from the offset setting; when non-empty it takes
        /// precedence over starting the repeating timer directly.
        /// </summary>
        private string startoffset;
        private string logMode;
        private string detailLog = string.Empty;
        private AppService.Token.SecurityService secService = new AppService.Token.SecurityService();
        private SynchBase sb;
        /// <summary>
        /// When true, passes still walk the data instances but skip both the AD and the database
        /// synch for each of them.
        /// </summary>
        private bool remotesynconly = false;
        private System.ComponentModel.IContainer components = null;
        public ADSynchService() {
            InitializeComponent();
        }

        protected override void OnStart(string[] args) {
            interval = ConfigurationManager.AppSettings["ad_interval"];
            // The setting is parsed only when present and stays false otherwise; a value that
            // bool.Parse rejects throws out of OnStart.
            if (ConfigurationManager.AppSettings["remotesynconly"] != null) {
                remotesynconly = bool.Parse(ConfigurationManager.AppSettings["remotesynconly"]);
            }
            logMode = ConfigurationManager.AppSettings["logMode"];
            startoffset = ConfigurationManager.AppSettings["offset"];
            timer.Elapsed += new ElapsedEventHandler(this.timer_Elapsed);
            offsettimer.Elapsed += new ElapsedEventHandler(offsettimer_Elapsed);
            // The repeating timer keeps firing after each interval, whereas the offset timer fires
            // once.
            timer.AutoReset = true;
            offsettimer.AutoReset = false;

            // sb gets the configured log mode, so its LogMessage calls write only when that mode
            // is "Full".
            sb = new SynchBase();
            sb.LogMode = logMode;

            // For example, ad_interval "15" with no offset starts a 900000 ms repeating timer;
            // offset "5" fires one pass after 300000 ms and then repeats every ad_interval
            // minutes; ad_interval "0" with no offset runs one pass synchronously inside OnStart
            // and never schedules another.
            if (interval != "0" && string.IsNullOrEmpty(startoffset)) {
                timer.Interval = int.Parse(interval) * 60 * 1000;
                timer.Enabled = true;
                timer.Start();
            } else if (!string.IsNullOrEmpty(startoffset)) {
                offsettimer.Interval = int.Parse(startoffset) * 60 * 1000;
                offsettimer.Enabled = true;
                offsettimer.Start();
            } else {
                timer_Elapsed(null, null);
            }
        }

        /// <summary>
        /// Runs the first pass directly on the offset timer's thread and starts the repeating timer
        /// only after that pass returns, so the first scheduled tick comes a full interval after
        /// the pass ends.
        /// </summary>
        void offsettimer_Elapsed(object sender, ElapsedEventArgs e) {
            timer_Elapsed(null, null);
            timer.Interval = int.Parse(interval) * 60 * 1000;
            timer.Start();
            offsettimer.Stop();
            sb.LogMessage(DateTime.Now.ToString() + "\tOffset Timer started");
        }
        /// <summary>
        /// Performs one synch pass over all data instances. Settings and the instance list are
        /// loaded fresh on each pass; if loading fails, the pass logs the error and ends, and
        /// running is cleared so the next tick can retry.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e) {
            sb.LogMessage(DateTime.Now.ToString() + "\tEnter timer elapsed");
            if (!running) {
                running = true;
                sb.LogMessage(DateTime.Now.ToString() + "\tRunning....");
                System.Collections.IDictionaryEnumerator dataInstanceList;

                try {
                    new AppService.SystemSettings.SystemSettingsService().ConfigConsumersSettings();
                    dataInstanceList = new AppService.SystemSettings.SystemSettingsService().LoadAllDataInstancesFromDB().GetEnumerator();
                } catch (Exception ex) {
                    sb.LogMessage(DateTime.Now.ToString() + "\t" + ex.Message + " " + ex.StackTrace);
                    detailLog = string.Empty;
                    dataInstanceList = null;
                }

                if (dataInstanceList == null) {
                    sb.LogMessage(DateTime.Now.ToString() + "\tFailed to load data instances. Exiting sync.");
                    running = false;
                    return;
                }

                DataInstance di = null;

                // The try wraps the whole loop, so an exception from one instance ends this pass
                // for every instance after it; running is still cleared below.
                try {
                while (dataInstanceList.MoveNext()) {
                    sb.LogMessage(DateTime.Now.ToString() + "\tChecking data instance.");
                    di = ((DataInstance)dataInstanceList.Value);

                    // This field is separate from the DetailLog that each synch object builds for
                    // itself.
                    detailLog = string.Empty;

                    if (remotesynconly == false) {
                        // The system token is built for this instance's ID and also stored under
                        // the AppDomain data key "token", so it is available domain-wide while
                        // this instance is processed; each instance overwrites it.
                        var systemToken = AppService.Token.SecurityService.SystemToken(di.ID);
                        System.AppDomain.CurrentDomain.SetData("token", systemToken);
                        sb.LogMessage(DateTime.Now.ToString() + "\tSystem Token set " + systemToken.DataID);
                        var contactService = new AppService.Contact.ContactService(systemToken);

                        // The full contact list is fetched once per instance and passed to both
                        // synchs; DBSynch matches rows against it and adds new contacts to it, and
                        // its IsSynched flags decide what the database step skips or deletes.
                        ContactList allUsers = contactService.List(string.Empty, true, ContactSelectType.All, null, -1, -1, true);
                        sb.LogMessage(DateTime.Now.ToString() + "\tUsers retrieved " + allUsers.Count.ToString());

                        // Order matters: DBSynch runs after ADSynch on the same list, so any
                        // contact the list already holds flagged IsSynched when DBSynch starts is
                        // skipped by it and escapes its deletion step.
                        new ADSynch(systemToken) { LogMode = logMode }.RunADSynch(di, systemToken, contactService, allUsers);
                        new DBSynch(systemToken) { LogMode = logMode }.RunDBSynch(di, systemToken, contactService, allUsers);
                    }
                }
                } catch (Exception ex) {
                    sb.LogMessage(DateTime.Now.ToString() + "\t" + ex.Message + " " + ex.StackTrace);
                }
                running = false;
            }
        }

        protected override void OnStop() {
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
            // 
            // ADSynchService
            // 
            this.ServiceName = "Obvetro 5 AD Sync Service";
        }

        #endregion Component Designer generated code
    }

    /// <summary>
    /// Performs the database synch for one data instance: each Database node under the instance's
    /// UserSynchs supplies a connection, a user Query, a ManagerQuery and mappings, and every
    /// result row becomes an inserted or updated contact.
    /// </summary>
    internal class DBSynch : SynchBase {
        public DBSynch(AppService.Token token) {
            t = token;
            base.LogMode = ConfigurationManager.AppSettings["logMode"];
        }

        /// <summary>
        /// The counters span all Database nodes and feed the single log entry written at the end; t
        /// here is the parameter, not the inherited field set in the constructor.
        /// </summary>
        public void RunDBSynch(DataInstance di, AppService.Token t, Obvetro.Workflow.AppService.Contact.ContactService contactService, ContactList allUsers) {
            var usersInserted = 0;
            var usersDeleted = 0;
            var usersUpdated = 0;
            // Captured before any node is processed and written as start_date in the log entry.
            var lastSyncRunTime = DateTime.Now;

            // Nodes are processed in document order; when a node's set-up fails, break ends the
            // loop, so later nodes and the deletion step are skipped for this run, though the
            // summary entry is still written.
            foreach (System.Xml.XmlNode DBSynchNode in di.UserSynchs.SelectNodes("Database")) {
                LogMessage(DateTime.Now.ToString() + "\tChecking synch nodes...");
                var metaDataService = new AppService.MetaDataService(t);
                string intKey, sourceKey, sourceManagerKey, externalQuery, externalManagerQuery;
                AppService.DataService dataService;
                DataTable externalResults;

                try {
                    LogMessage(DateTime.Now.ToString() + "\tExamining database.");
                    var userMappings = DBSynchNode.SelectSingleNode("UserMappings");
                    // Each Database node needs a UserMappings element with ObvetroKey, SourceKey
                    // and SourceManagerKey attributes, plus Query and ManagerQuery elements. If
                    // any is missing, the exception is caught below. ObvetroKey names a Contact
                    // property and SourceKey names a result column.
                    intKey = userMappings.Attributes["ObvetroKey"].Value.ToString().Trim();
                    sourceKey = userMappings.Attributes["SourceKey"].Value.ToString().Trim();
                    sourceManagerKey = userMappings.Attributes["SourceManagerKey"].Value.ToString().Trim();
                    externalQuery = DBSynchNode.SelectSingleNode("Query").InnerText.Trim();
                    externalManagerQuery = DBSynchNode.SelectSingleNode("ManagerQuery").InnerText.Trim();

                    // The logged connection string has its password value masked and is wrapped in
                    // CDATA; only the provider gets the raw string.
                    AppendDetailLog("<DBConnection>" + CommentXML(MaskConnectionPassword(DBSynchNode.Attributes["connection"].Value.Trim())) + "</DBConnection>");
                    AppendDetailLog("<Query>" + CommentXML(DBSynchNode.SelectSingleNode("Query").InnerText.Trim()) + "</Query>");

                    dataService = new AppService.DataService(t);
                    dataService.Provider.ConnectionString = DBSynchNode.Attributes["connection"].Value.Trim();
                    // The command is created first because its connection string is set through
                    // the command. A provider that has not connected yet has no connection; the
                    // query then connects with the connection string set above.
                    dataService.Provider.CreateCommand();
                    if (dataService.Provider.DbCommand.Connection != null)
                        dataService.Provider.DbCommand.Connection.ConnectionString = dataService.Provider.ConnectionString;

                    LogMessage(DateTime.Now.ToString() + "\tGetting data from remote table.");
                    // The whole result set is loaded into memory before any row is processed.
                    externalResults = dataService.Provider.DataTable(externalQuery);
                    LogMessage(DateTime.Now.ToString() + "\tRetrieved" + externalResults.Rows.Count.ToString() + " from remote table.");

                    AppendDetailLog("<ExternalDBResultCount>" + externalResults.Rows.Count.ToString() + "</ExternalDBResultCount>");
                    // Opens a results element that is closed after the row loop.
                    AppendDetailLog("<DBSearchResults>");

                    LogMessage(DateTime.Now.ToString() + "\tSync parameters initialized.");
                } catch (Exception ex) {
                    LogMessage(DateTime.Now.ToString() + "\tSync parameter initialization failed.");
                    new AppService.BaseService(t).LogError(ex);
                    DetailLog = string.Empty;
                    break;
                }

                // Each row is processed in its own try, so a failure is logged and the loop moves
                // on to the next row.
                foreach (DataRow row in externalResults.Rows) {
                    AppendDetailLog("<user><keyfield>" + CommentXML(row.Table.Columns.Contains(sourceKey) ? row[sourceKey].ToString() : string.Empty) + "</keyfield>");
                    try {
                        ContactProfile iUser = null;
                        Contact existingUser = null;
                        // Matching compares the row's SourceKey value as a string with the Contact
                        // property named by ObvetroKey, and the first match wins. For example,
                        // with ObvetroKey "NetworkID" and SourceKey "login", row["login"] is
                        // compared with each contact's NetworkID. An empty list means every row is
                        // treated as new.
                        if (allUsers.Count != 0) {
                            System.Reflection.PropertyInfo syncPropInfo;
                            var val = row[sourceKey].ToString();
                            var iUserUserName = new Contact();
                            syncPropInfo = iUserUserName.GetType().GetProperty(intKey);
                            existingUser = allUsers.Find(c => syncPropInfo.GetValue(c, null).ToString() == val.ToString());
                        }

                        // A matched contact is cast to ContactProfile and gets its stored
                        // metadata; a new profile gets an empty metadata list, which MapDBProps
                        // then fills.
                        if (existingUser != null) {
                            iUser = (ContactProfile)existingUser;
                            iUser.MetaData = metaDataService.ValueList(iUser.SID, ObjectType.Contact, false);
                        } else {
                            iUser = new ContactProfile(t);
                            iUser.MetaData = metaDataService.EmptyValueList(iUser.SID, ObjectType.Contact, false);
                        }

                        // A contact already flagged IsSynched is left untouched, so a later row
                        // that matches a contact already inserted or updated in this run is
                        // skipped.
                        if (!iUser.IsSynched) {
                            MapDBProps(DBSynchNode, row, iUser);

                            // Get the user's manager DataRow. 
                            try {
                                // The manager step is skipped when the result set has no
                                // SourceManagerKey column; parameters are cleared first because
                                // the provider is reused for every row.
                                if (row.Table.Columns.Contains(sourceManagerKey)) {
                                    dataService.Provider.Parameters.Clear();
                                    dataService.Provider.AddParameter("@SourceManagerKey", DbType.String, row[sourceManagerKey]);
                                    // Only a result of exactly one row is used; zero or several
                                    // rows leave ManagerSID unchanged.
                                    var tempResults = dataService.Provider.DataTable(externalManagerQuery);

                                    // Check for duplicates
                                    if (tempResults.Rows.Count == 1) {
                                        System.Reflection.PropertyInfo syncPropInfo;
                                        // The manager key is matched against the same ObvetroKey
                                        // property, so it must take the same form as the users'
                                        // source key.
                                        var val = row[sourceManagerKey].ToString();
                                        var userUserName1 = new Contact();
                                        syncPropInfo = userUserName1.GetType().GetProperty(intKey);
                                        var existingManager = allUsers.Find(c => syncPropInfo.GetValue(c, null).ToString() == val.ToString());

                                        try {
                                            // A manager not yet in the list is built from its own
                                            // query row, inserted with its metadata and added to
                                            // the list, so later reports under the same manager
                                            // link to this one record; it counts toward
                                            // users_added.
                                            if (existingManager == null) {
                                                existingManager = new ContactProfile(t);
                                                MapDBProps(DBSynchNode, tempResults.Rows[0], (ContactProfile)existingManager);
                                                existingManager.IsSynched = true;
                                                LogMessage(DateTime.Now.ToString() + "\tInserting manager for " + iUser.UserName);
                                                contactService.InsertProfile((ContactProfile)existingManager);
                                                metaDataService.SaveMetaData(existingManager);
                                                allUsers.Add((Contact)existingManager);
                                                usersInserted++;
                                                existingManager.IsSynched = true;
                                            }
                                            iUser.ManagerSID = existingManager.SID;
                                        } catch {
                                            base.LogMessage("\tManager could not be inserted.");
                                        }
                                    }
                                }
                            } catch (Exception ex) {
                                LogMessage(DateTime.Now.ToString() + "\tInserting manager for " + iUser.UserName);
                                // Errors from the manager query or lookup end up here, and the
                                // user's own insert or update below still runs.
                                new AppService.BaseService(t).LogError(ex);
                                DetailLog = string.Empty;
                            }

                            // New contacts are flagged IsSynched before insertion, so both the
                            // deletion step and later matching rows treat them as done.
                            if (existingUser == null) {
                                LogMessage(DateTime.Now.ToString() + "\tInserting contact " + iUser.UserName);
                                iUser.IsSynched = true;
                                //insert records in all users to avoid inserting duplicates
                                allUsers.Add(iUser);
                                base.AppendDetailLog("<UserInserted>true</UserInserted>");
                                contactService.InsertProfile(iUser);
                                LogMessage(DateTime.Now.ToString() + "\tSaving metadata for " + iUser.UserName);
                                metaDataService.SaveMetaData(iUser);
                                iUser.IsSynched = true;
                                usersInserted++;
                            } else {
                                // Updated contacts are also flagged before saving, which keeps
                                // them from deletion and makes later rows with the same key skip
                                // them.
                                LogMessage(DateTime.Now.ToString() + "\tUpdating contact " + iUser.UserName);
                                iUser.IsSynched = true;
                                base.AppendDetailLog("<UserUpdated>true</UserUpdated>");
                                contactService.UpdateProfile(iUser);
                                LogMessage(DateTime.Now.ToString() + "\tSaving metadata for " + iUser.UserName);
                                metaDataService.SaveMetaData(iUser);
                                usersUpdated++;
                            }
                        }
                    } catch (Exception ex) {
                        LogMessage(DateTime.Now.ToString() + "\tError processing user. ");
                        new AppService.BaseService(t).LogError(ex);
                        DetailLog = string.Empty;
                    }
                    AppendDetailLog("</user>");
                }
                AppendDetailLog("</DBSearchResults>");

                // Deletion runs only when a Database node has the attribute exactly "true", which
                // is case-sensitive. It runs once, after the last Database node, and sees the flags
                // set by all nodes in this run.
                if (DBSynchNode != null && DBSynchNode.SelectSingleNode("following-sibling::Database") == null && di.UserSynchs.SelectSingleNode("Database[@deleteNonADUsers='true']") != null) {
                    // Every contact in the shared list that no step flagged IsSynched is deleted,
                    // except three fixed SIDs compared case-insensitively; a failed delete is
                    // logged and the loop continues.
                    foreach (var user in allUsers) {
                        try {
                            if (!user.IsSynched) {
                                if (!string.Equals(user.SID, "D8C469C3-F781-4179-A09C-6D148885FB30", StringComparison.OrdinalIgnoreCase)
                                    && !string.Equals(user.SID, "4E99E0DD-B3B3-4D5D-826D-3D5AE62A16CF", StringComparison.OrdinalIgnoreCase)
                                    && !string.Equals(user.SID, "64EC8FC9-B426-4376-A1A4-3AD16F0F9906", StringComparison.OrdinalIgnoreCase)) {
                                    contactService.Delete(user);
                                    usersDeleted++;
                                }
                            }
                        } catch (Exception ex) {
                            new AppService.BaseService(t).LogError(ex);
                        }
                    }
                }
            }

            // The summary is an XML fragment of the run's counts and times, followed by any detail
            // collected in Full mode; LogToFile stores it as a new entry in this instance's log
            // file.
            var logEntry = "<synch_type>Database</synch_type><start_date>" +
                lastSyncRunTime.ToString() +
                "</start_date><end_date>" + DateTime.Now.ToString() +
                "</end_date><users_added>" + usersInserted.ToString() +
                "</users_added><users_updated>" + usersUpdated.ToString() +
                "</users_updated><users_deleted>" + usersDeleted.ToString() +
                "</users_deleted>";

            logEntry = logEntry + DetailLog;
            logEntry = LogToFile(t, logEntry);
        }

        /// <summary>
        /// Parses the string with DbConnectionStringBuilder, whose keys are case-insensitive, and
        /// replaces any Password or Pwd value with asterisks, so Server=db;Password=x comes back
        /// with ***** as the password. A string that fails to parse yields an empty string, so none
        /// of it reaches the detail log.
        /// </summary>
        static private string MaskConnectionPassword(string connection) {
            try {
                var builder = new System.Data.Common.DbConnectionStringBuilder();
                builder.ConnectionString = connection;
                foreach (var key in new[] { "Password", "Pwd" }) {
                    if (builder.ContainsKey(key)) {
                        builder[key] = "*****";
                    }
                }
                return builder.ConnectionString;
            } catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// Copies mapped columns from a row onto a profile. A profile whose CreatedDate is not
        /// DateTime.MinValue counts as existing and uses the mappings marked update='true';
        /// otherwise it uses those marked insert='true'. For contact fields, the element name picks
        /// the property and its text names the column, so &lt;Email
        /// insert='true'&gt;mail&lt;/Email&gt; copies row["mail"] into Email on insert.
        /// </summary>
        static private void MapDBProps(XmlNode DBSynchNode, DataRow row, ContactProfile iUser) {
            XmlNodeList props;
            if (iUser.CreatedDate != DateTime.MinValue) {
                props = DBSynchNode.SelectNodes("UserMappings/*[@update='true']");
            } else {
                props = DBSynchNode.SelectNodes("UserMappings/*[@insert='true']");
            }
            foreach (XmlNode prop in props) {
                // Element names not listed here are ignored, and a mapping whose column is missing
                // from the row leaves the property as it was.
                switch (prop.Name) {
                    case "UserName":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.UserName = row[prop.InnerText].ToString();
                        }
                        break;

                    case "NetworkID":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.NetworkID = row[prop.InnerText].ToString();
                        }

                        break;

                    case "Email":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.Email = row[prop.InnerText].ToString();
                        }
                        break;

                    case "NameFirst":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.NameFirst = row[prop.InnerText].ToString();
                        }
                        break;

                    case "NameLast":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.NameLast = row[prop.InnerText].ToString();
                        }
                        break;

                    case "NameMiddle":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.NameMiddle = row[prop.InnerText].ToString();
                        }
                        break;

                    case "AddressLine1":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.AddressLine1 = row[prop.InnerText].ToString();
                        }
                        break;

                    case "AddressLine2":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.AddressLine2 = row[prop.InnerText].ToString();
                        }
                        break;

                    case "City":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.City = row[prop.InnerText].ToString();
                        }
                        break;

                    case "Location":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.Location = row[prop.InnerText].ToString();
                        }
                        break;

                    case "Country":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.Country = row[prop.InnerText].ToString();
                        }
                        break;

                    case "Department":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.Department = row[prop.InnerText].ToString();
                        }
                        break;

                    case "Division":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.Division = row[prop.InnerText].ToString();
                        }
                        break;

                    case "Phone":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.Phone = row[prop.InnerText].ToString();
                        }
                        break;

                    case "Postal":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.Postal = row[prop.InnerText].ToString();
                        }
                        break;

                    case "State":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.State = row[prop.InnerText].ToString();
                        }
                        break;

                    case "Title":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.Title = row[prop.InnerText].ToString();
                        }
                        break;

                    case "TimeZone":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.TimeZone = row[prop.InnerText].ToString();
                        }
                        break;

                    case "LanguageID":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.LanguageID = row[prop.InnerText].ToString();
                        }
                        break;

                    case "Custom1":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.Custom1 = row[prop.InnerText].ToString();
                        }
                        break;

                    case "Custom2":
                        if (row.Table.Columns.Contains(prop.InnerText)) {
                            iUser.Custom2 = row[prop.InnerText].ToString();
                        }
                        break;
                }
            }

            // Defaults apply after mapping and only where the property is still null: LanguageID
            // gets a fixed identifier and TimeZone gets the TimeZoneIndex setting.
            if (iUser.LanguageID == null) {
                iUser.LanguageID = "2A803D80-DE6D-4ADC-A642-4E3D831F5460";
            }

            if (iUser.TimeZone == null) {
                iUser.TimeZone = ConfigurationManager.AppSettings["TimeZoneIndex"];
            }

            if (iUser.CreatedDate != DateTime.MinValue) {
                props = DBSynchNode.SelectNodes("MetaDataMappings/*[@update='true']");
            } else {
                props = DBSynchNode.SelectNodes("MetaDataMappings/*[@insert='true']");
            }

            // Metadata mappings use the element name both as the metadata label and as the column
            // name; a missing label is skipped, and a missing column throws into the empty catch,
            // which skips just that mapping.
            foreach (XmlNode prop in props) {
                try {
                    var mde = iUser.MetaData.Find(a => a.Label == prop.Name);
                    if (mde != null) {
                        mde.Value = row[prop.Name].ToString();
                    }
                } catch { }
            }
        }
    }
    #endregion Obvetro Specific Classes

    #region Project Installer

    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer {
        public ProjectInstaller() {
            InitializeComponent();
        }
    }

    #endregion Project Installer

    #region Program

    /// <summary>
    /// Main runs once in the default domain and again inside the shadow-copy domain, where it
    /// installs, uninstalls or runs the service.
    /// </summary>
    static class Program {

        // Name of our AppDomain
        private const String m_sSHADOW_APPDOMAIN = "ShadowDomain";

        /// <summary>
        /// Determines whether this application instance should create AppDomain or run
        /// the service itself. Main() method is executed two times.
        /// </summary>
        static void Main(string[] args) {
            // When service is executed by Windows OS, it executes Main() method with empty
            // array of program arguments. It starts in original AppDomain. Under Mono's
            // mono-service the service runs in the domain it starts, where its RunService hook is set.
            if (AppDomain.CurrentDomain.FriendlyName != m_sSHADOW_APPDOMAIN
                && typeof(ServiceBase).GetField("RunService", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(null) == null) {
                _CreateShadowCopyDomain(args);
            } else // When AppDomain is created and service runs in that AppDomain, it executes
              // Main() with cmd arguments that were provided when invoking AppDomain.ExecuteAssembly.
              // In that case we will run the service.
            {
                _RunApplication(args);
            }
        }

        /// <summary>
        /// This method creates AppDomain with shadow copy functionality enables, initializes
        /// it with proper values and executes existing assembly in that AppDomain
        /// </summary>
        static private void _CreateShadowCopyDomain(String[] args) {
            // First we need to create new AppDomain. In order to instantiate new AppDomain
            // we need an AppDomainSetup class instance. AppDomainSetup class contains
            // bunch of parameters that are needed for initialization of new AppDomain.
            // Most important initialization parameter are ApplicationBase,
            // PrivateBinPath and ShadowCopyXXX parameters

            AppDomain appDomain = AppDomain.CurrentDomain;

            AppDomainSetup adSetup = new AppDomainSetup();
            // we need to initialize PrivateBinPath property first so that we can pick the right path
            adSetup.PrivateBinPath = appDomain.SetupInformation.PrivateBinPath;
            adSetup.PrivateBinPathProbe = appDomain.SetupInformation.PrivateBinPathProbe;
            // ApplicationBase should be initialized as well
            adSetup.ApplicationBase = appDomain.SetupInformation.ApplicationBase;
            // Property ShadowCopyDirectory is used to specify directories
            // that are allowed for assembly shadow copying. If we want to shadow copy dynamically loaded
            // plugin assemblies as well, this is the place to set the plugin path
            adSetup.ShadowCopyDirectories = appDomain.SetupInformation.ApplicationBase + ";" + ConfigurationManager.AppSettings["plugins_path"];
            // Property ShadowCopyFiles specifies whether shadow copy is on or off
            adSetup.ShadowCopyFiles = "true";

            // Now when we have prepared setup for the new AppDomain, let's create it
            AppDomain shadowAppDomain = AppDomain.CreateDomain(
              m_sSHADOW_APPDOMAIN,        // Domain friendly name
                appDomain.Evidence,         // Domain evidence
              adSetup);                   // Domain intialization properties

            // New AppDomain is created. Now we need to execute actual service code. Main() method
            // is executed once again but this time in different AppDomain, where it starts this windows
            // service application.
            shadowAppDomain.ExecuteAssemblyByName(
               Assembly.GetEntryAssembly().FullName,
              args);
        }

        /// <summary>
        /// Chooses by the first argument, compared case-insensitively: /install, /uninstall, or
        /// anything else, including no argument, runs the service.
        /// </summary>
        static private void _RunApplication(String[] args) {
            string parameter = null;
            if (args.Length > 0)
                parameter = args[0];

            // Install first removes any existing registration of the same service; a failure there
            // is written to the event log under the service's name, and installation goes ahead.
            if (parameter != null && parameter.ToLower() == "/install") {
                System.Configuration.Install.TransactedInstaller ti = new System.Configuration.Install.TransactedInstaller();
                ProjectInstaller mi = new ProjectInstaller();
                ti.Installers.Add(mi);
                // The installers register the executable named by /assemblypath, here this
                // assembly's own location.
                String path = String.Format("/assemblypath={0}", System.Reflection.Assembly.GetExecutingAssembly().Location);
                String[] cmdline = { path };
                System.Configuration.Install.InstallContext ctx = new System.Configuration.Install.InstallContext("", cmdline);
                ti.Context = ctx;

                try {
                    ti.Uninstall(null);
                } catch (Exception uninstallExp) {
                    System.Diagnostics.EventLog myLog = new System.Diagnostics.EventLog();
                    myLog.Source = new ADSynchService().ServiceName;
                    myLog.WriteEntry(uninstallExp.Message, System.Diagnostics.EventLogEntryType.Error);
                }

                ti.Install(new Hashtable());
            } else if (parameter != null && parameter.ToLower() == "/uninstall") {
                // Uninstall alone, with the same /assemblypath context as install.
                System.Configuration.Install.TransactedInstaller ti = new System.Configuration.Install.TransactedInstaller();
                ProjectInstaller mi = new ProjectInstaller();
                ti.Installers.Add(mi);
                String path = String.Format("/assemblypath={0}", System.Reflection.Assembly.GetExecutingAssembly().Location);
                String[] cmdline = { path };
                System.Configuration.Install.InstallContext ctx = new System.Configuration.Install.InstallContext("", cmdline);
                ti.Context = ctx;
                ti.Uninstall(null);
            } else {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new ADSynchService() };
                // Blocks while the Service Control Manager runs the service.
                ServiceBase.Run(ServicesToRun);
            }
        }
    }

    #endregion Program
}
