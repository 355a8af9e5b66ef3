/*
 * Resolves a token's data instance into a connection string and provider type, then builds a
 * shared database provider for it. Construction also records the user's last activity when the
 * audit_user_activity app setting is "true". It then attaches a handler so that each SQL command
 * the provider creates is written to SYSTEM_AUDITS through a separate provider. Failures in the
 * settings lookup are logged, and construction continues. ContactList is a plain list of Contact
 * with no added behaviour.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;

using Obvetro.Common;
using Obvetro.DataService;

namespace Obvetro.Workflow.AppService
{
    public class ContactList : List<Obvetro.Workflow.AppService.Contact>
    {
        public ContactList() : base()
        {

        }
    }

}

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Respresents a DataService. 
    /// Contains methods to interact with the DataService
    /// </summary>
    public class DataService
    {

        #region properties

        /// <summary>
        /// Caller's token: its DataID selects the data instance, and its UserID feeds the activity
        /// and audit records.
        /// </summary>
        protected Token _oToken = null;

        /// <summary>
        /// Provider instance to use to communicate with the database
        /// </summary>
        private Provider _oProvider;

        /// <summary>
        /// System configuration object for the data instance
        /// </summary>
        private DataInstance _dataInstanceConfig;

        /// <summary>
        /// The database connection string
        /// </summary>
        private string _sConnection = string.Empty;

        /// <summary>
        ///The database provider "SQL, MSAccess, Oracle"
        /// </summary>
        private string _sProvider = string.Empty;

        /// <summary>
        /// The license key
        /// </summary>
        private string _licenseKey = string.Empty;

        /// <summary>
        /// Identifier for the data instance
        /// </summary>
        private string _dataIntanceID = string.Empty;


        #endregion properties

        #region constructors

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="Token"></param>
        public DataService(Token Token)
        {
            _oToken = Token;
            _dataIntanceID = Token.DataID;

            try
            {
                SystemSettings.SystemSettingsService oSettings = new SystemSettings.SystemSettingsService();
                System.Collections.SortedList slDataInstances = oSettings.LoadAllDataInstancesFromDB();
                // The instance list is keyed by lowercased ID, so a DataID of "Main" is looked up
                // as "main". A missing key yields null, and the next line then throws into the
                // catch.
                _dataInstanceConfig = (DataInstance)slDataInstances[_dataIntanceID.ToLower()];
                _licenseKey = _dataInstanceConfig.LicenseKey;
                _sConnection = _dataInstanceConfig.ConnectionString;
                _sProvider = _dataInstanceConfig.Provider;
            }
            catch (Exception ex)
            {
                // Any failure here is logged and swallowed. The license, connection and provider
                // strings keep whatever they held when the failure happened, which is empty unless
                // already assigned.
                AppService.BaseService _oBaseService = new BaseService();
                _oBaseService.LogError(ex, "The group entered is not valid.");
            }


            _oProvider = new Provider(_sConnection, _sProvider);
            // Runs before auditing is configured and before the CommandCreated handler is
            // attached, so this instance does not pass the activity queries issued here to Audit.
            ActivityUpdate();

            // Only the exact string "true" enables auditing; a missing key or any other value
            // disables it.
            if (System.Configuration.ConfigurationManager.AppSettings["auditsql"] == "true")
            {
                _oProvider.AuditActions = true;
            }
            else
            {
                _oProvider.AuditActions = false;
            }

            // From here on, each command for which the shared provider raises CommandCreated is
            // handed to Audit.
            _oProvider.CommandCreated += new CommandCreatedHandler(CommandChanged);
        }

        private DataInstance getDataInstance(string InstanceID)
        {
            return new DataInstance();
        }
        #endregion constructors

        #region accessors

        /// <summary>
        /// Gets or sets the data provider instance
        /// </summary>
        public Provider Provider
        {
            get { return _oProvider; }
            set { _oProvider = value; }
        }

        #endregion accessors

        #region methods

        private void CommandChanged(object sender, string sql)
        {
            Audit(sql);
        }

        /// <summary>
        /// Insert an audit record into the database
        /// </summary>
        /// <param name="statement"></param>
        private void Audit(string statement)
        {
            try
            {
                string sUserSID = string.Empty;
                string sUserName = string.Empty;
                string sUserAagent = string.Empty;


                // A new provider with no CommandCreated handler, so the audit insert does not
                // re-enter Audit and leaves the shared provider's parameters untouched.
                Provider oTempProvider = new Provider(_sConnection, _sProvider);

                // Outside a web request these values stay empty.
                if (System.Web.HttpContext.Current != null)
                {
                    sUserName = System.Web.HttpContext.Current.User.Identity.Name;
                    sUserAagent = System.Web.HttpContext.Current.Request.UserHostAddress.ToString();
                }

                oTempProvider.AuditInProgress = true;

                string sInsert = @"INSERT INTO SYSTEM_AUDITS (AUDIT_GUID, USER_GUID, SQL_STATEMENT, CREATED_DATE)
            VALUES 
            (@audit_guid,@user_sid,@statement,@created_date)";
                oTempProvider.Connect();
                oTempProvider.CreateCommand(sInsert);
                oTempProvider.AddParameter("@audit_guid", System.Data.DbType.Guid, System.Guid.NewGuid().ToString());
                // Null when there is no token; otherwise the token's UserID string is sent as a
                // Guid parameter.
                oTempProvider.AddParameter("@user_sid", System.Data.DbType.Guid, this._oToken == null ? null : this._oToken.UserID);
                oTempProvider.AddParameter("@statement", System.Data.DbType.String, statement);
                oTempProvider.AddParameter("@created_date", System.Data.DbType.DateTime, System.DateTime.UtcNow);
                oTempProvider.ExecuteNonQuery(sInsert);

            }
            catch (Exception)
            {
                // don't throw an error if there is an issue auditing, the operation should continue
            }

        }

        private void ActivityUpdate()
        {

            // Only the exact value "true" turns activity tracking on; otherwise the method does
            // nothing.
            string enabled = System.Configuration.ConfigurationManager.AppSettings["audit_user_activity"];

            if (enabled == "true")
            {
                string sql = String.Empty;
                int cnt = 0;

                // Tokens without a UserID are not tracked.
                if (String.IsNullOrEmpty(_oToken.UserID)) return;

                DataService service = this;
                if (service == null) return;

                sql = "SELECT COUNT(*) FROM SYSTEM_USER_ACTIVITY WHERE CONTACT_GUID = @user_sid";

                bool _exception = false;

                try
                {
                    // Parameters are added to the shared provider and are cleared again before
                    // the later insert or update adds its own.
                    service.Provider.AddParameter("@user_sid", System.Data.DbType.Guid, _oToken.UserID);

                    // The scalar result is parsed as an integer. A null or non-numeric result
                    // throws and is handled like a query failure.
                    cnt = Int32.Parse(service.Provider.GetSingleItem(sql));
                }
                catch (Exception ex)
                {
                    // Marks the count as unknown, so no insert or update is attempted below.
                    _exception = true;

                    // Failures are appended to _activity_exceptions.log in the application root as
                    // a user line, the message, the local time and a blank line. If the file
                    // cannot be written, the error is dropped.
                    try
                    {
                        // log to text file directly instead of to the database
                        System.IO.StreamWriter w = new System.IO.StreamWriter(System.IO.Path.Combine(System.Web.HttpRuntime.AppDomainAppPath, "_activity_exceptions.log"), true);

                        if (!String.IsNullOrEmpty(_oToken.UserID))
                        {
                            w.WriteLine(_oToken.UserID + "\t" + _oToken.UserName);
                        }
                        w.WriteLine(ex.Message);
                        w.WriteLine(DateTime.Now.ToString());
                        w.WriteLine();

                        w.Close();
                    }
                    catch
                    {

                    }
                }

                if (!String.IsNullOrEmpty(_oToken.UserID) && !_exception)
                {
                    // Removes the count query's parameters before the write adds its own.
                    service.Provider.Parameters.Clear();
                    service.Provider.AddParameter("@activity_date", System.Data.DbType.DateTime, DateTime.UtcNow);
                    // Added again after the count query's parameters are cleared; the Clear at
                    // the end of this method removes it.
                    service.Provider.AddParameter("@user_sid", System.Data.DbType.Guid, _oToken.UserID);

                    // Zero rows for this user means a first record is inserted; any other count,
                    // such as 1, updates LAST_ACTIVITY_DATE on the existing row.
                    if (cnt == 0)
                    {
                        sql = "INSERT INTO SYSTEM_USER_ACTIVITY (CONTACT_GUID, LAST_ACTIVITY_DATE) VALUES (@user_sid,@activity_date)";
                    }
                    else
                    {
                        sql = @" UPDATE SYSTEM_USER_ACTIVITY SET
                            LAST_ACTIVITY_DATE = @activity_date
                            WHERE CONTACT_GUID = @user_sid";
                    }

                    try
                    {
                        // Write failures are ignored so that construction is not interrupted.
                        this.Provider.ExecuteNonQuery(sql);
                    }
                    catch { }
                }
                // Runs on every path, including after a failed count, so later commands on the
                // shared provider start with no parameters.
                service.Provider.Parameters.Clear();


            }
        }
        #endregion methods
    }
}
