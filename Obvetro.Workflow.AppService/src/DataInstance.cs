/*
 * Loads workflow instance settings from a configuration section and answers license limit checks
 * for one instance. The nested section handler walks each DataInstance node and uses reflection to
 * find every property tagged with DIPropAttribute. It reads each setting by its Format name,
 * converts the text through GetProperty and writes it into a private field, then tries to load a
 * license file named after the instance id. Enabled instances are keyed by id in a sorted list
 * that is cached in AppDomain data, so later calls reuse it. Most public properties read the
 * SystemSettings list by case-insensitive key instead, so that list must be assigned before they
 * are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Data;
using System.Data.Common;
using System.Web;
using System.Reflection;
using System.Configuration;
using Obvetro.Common;
using Obvetro.Workflow.AppService;
using ICSharpCode.SharpZipLib.Zip;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Values for one instance come from two places: private fields filled by the nested section
    /// handler, and the SystemSettings list read through GetSystemSettingValue. The license checks
    /// ask services for live counts each time they run.
    /// </summary>
    public class DataInstance
    {
        //Root settings
        private long _usercount = 0;
        /// <summary>
        /// Holds the last value returned by GetAdminCount; each call fetches it again.
        /// </summary>
        private long _admincount = 0;
        /// <summary>
        /// Shared by GetProcessCount and GetProductionProcessCount, so it holds whichever count was
        /// fetched last: all processes or production only.
        /// </summary>
        private long _processcount = 0;
        private LoginType _logintype;
        private bool _hassystemaccount;
        private bool _hasguestaccount;
        /// <summary>
        /// Set by the section handler when the license file loads; it stays null when loading
        /// fails, a case ConcurrencyExceeded checks for.
        /// </summary>
        private Licensing.License _license;
        /// <summary>
        /// Counts separate episodes of the concurrency limit being exceeded. It rises once per run
        /// of consecutive exceeded checks, guarded by _concurrencyLimitHit.
        /// </summary>
        private short _concurrencyExceededCount;
        /// <summary>
        /// True while the last ConcurrencyExceeded call found the limit exceeded. Any call that
        /// finds no license or the limit respected resets it to false.
        /// </summary>
        private bool _concurrencyLimitHit;



        /// <summary>
        /// Filled by the section handler from a synchs element; the UserSynchs property reads the
        /// setting list rather than this field.
        /// </summary>
        private System.Xml.XmlNode _userSynchs;

        //SystemSettings
        private string _licensekey = string.Empty;
        /// <summary>
        /// SetDIField fills these fields by looking up "_" plus a DIPropAttribute Format, so
        /// renaming one detaches it from its setting. For example, Format "provider" fills
        /// _provider.
        /// </summary>
        private string _connection = String.Empty;
        private string _provider = String.Empty;
        private string _id = String.Empty;
        private string _hostheader = String.Empty;
        private string _helpurl = String.Empty;
        private string _ldappath = String.Empty; // Used to specify LDAP SERVER
        private string _helpemail = String.Empty;
        private string _helpphone = String.Empty;
        private string _theme = String.Empty;
        private string _cssurl = String.Empty;
        private string _logourl = String.Empty;
        private string _allowguest = String.Empty;
        private string _allowclient = string.Empty;
        private string _allowgroupfilter = String.Empty;
        private string _allowgetreqinfo = String.Empty;
        /// <summary>
        /// Created along with the instance, and no shown code reassigns it.
        /// </summary>
        private LanguageTextList _languageTextList = new LanguageTextList();
        private string _emailserver = String.Empty;
        private string _recentitems = String.Empty;
        private string _systememail = String.Empty;
        private string _erroremail = String.Empty;
        private string _adfilter = String.Empty;
        private string _scheme = String.Empty;
        private string _CacheTaskIDInSession = String.Empty;
        private string _logtype = String.Empty;
        private string _privatecomments = String.Empty;
        private string _ignorecontext = string.Empty;
        private string _developerreassign = string.Empty;
        private string _globaldateformat = String.Empty;
        private string _allowimpersonation = String.Empty;
        private string _userregistrationprocess = String.Empty;
        private string _ssourl = String.Empty;
        private string _awscredentials = String.Empty;
        /// <summary>
        /// Starts as "false", so an instance whose node omits disabled counts as enabled. The
        /// handler adds only instances whose value is exactly "false" after GetProperty lowercases
        /// it.
        /// </summary>
        private string _disabled = "false";

        /// <summary>
        /// Stays "false" unless the downloadfrompath setting overwrites it during loading;
        /// DownloadFromPath returns this field.
        /// </summary>
        private string _downloadfrompath = "false";
        private string _resourcepath = String.Empty;
        private string _resourceurl = String.Empty;
        private string _serviceurl = String.Empty;

        /// <summary>
        /// Nested holder that creates a SystemSettings object when constructed; it has no other
        /// members.
        /// </summary>
        public class LoadDataInstances
        {

            private SystemSettings sysSettings = new SystemSettings();

            public LoadDataInstances()
            {

            }
        }

        /// <summary>
        /// Leaves the settings list null; SystemSettings must be assigned before any getter that
        /// calls GetSystemSettingValue is read.
        /// </summary>
        public DataInstance()
        {
        }
        [DIPropAttribute("License Key", Format = "licensekey", Required = true, Order = 5, RenderAsElement = true)]
        public string InactivityLogoutMinutes { get { return GetSystemSettingValue("InactivityLogoutMinutes"); } }

        public string EnableFileSecurityChecks { get { return GetSystemSettingValue("EnableFileSecurityChecks"); } }
        /// <summary>
        /// The password settings use lower-case keys with underscores. The lookup ignores case, so
        /// only the spelling and underscores have to match.
        /// </summary>
        public string PasswordStrength { get { return GetSystemSettingValue("pwd_strength"); } }
        public string PasswordStrengthActive { get { return GetSystemSettingValue("pwd_strength_active"); } }
        public string PasswordExpiration { get { return GetSystemSettingValue("pwd_expiration"); } }
        public string PasswordExpirationActive { get { return GetSystemSettingValue("pwd_expiration_active"); } }
        /// <summary>
        /// Read from the setting list. During loading, the handler passes this value together with
        /// the license file text to build the License.
        /// </summary>
        public string LicenseKey { get { return GetSystemSettingValue("licensekey"); } }

        /// <summary>
        /// GetProperty returns connection and provider values trimmed but not lowercased, so
        /// connection strings and provider names keep their case.
        /// </summary>
        [DIPropAttribute("Database connection string", Format = "connection", Required = true, Order = 4, RenderAsElement = true)]
        public string ConnectionString { get { return GetSystemSettingValue("connection"); } }

        /// <summary>
        /// The Default applies only when the value is present but blank. A provider missing as both
        /// attribute and child element makes the handler throw, because it is Required. The listed
        /// values are not checked during loading.
        /// </summary>
        [DIPropAttribute("Database connection provider type", Format = "provider", Required = true, Order = 3, Default = "SQLServer", RenderAsElement = true)]
        [DIPropValAttribute("Oracle")]
        [DIPropValAttribute("SQLServer")]
        [DIPropValAttribute("OleDb")]
        public string Provider { get { return GetSystemSettingValue("provider"); } }

        /// <summary>
        /// Returns the field the handler filled from adfilter, not the setting list. The handler
        /// does not check Deprecated, so this is still loaded.
        /// </summary>
        [DIPropAttribute("Active Directory Filter", Format = "adfilter", Deprecated = true)]
        public string ADFilter { get { return _adfilter; } }


        /// <summary>
        /// Parses the synchs setting into a new XmlDocument on every read and returns the first
        /// synchs element found in it. An empty or missing setting gives null, and malformed XML
        /// makes LoadXml throw.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public System.Xml.XmlNode UserSynchs
        {
            get
            {
                XmlDocument doc = new System.Xml.XmlDocument();

                if (!string.IsNullOrEmpty(GetSystemSettingValue("synchs")))
                {
                    doc.LoadXml(GetSystemSettingValue("synchs"));
                    return doc.SelectSingleNode("//synchs");
                }
                else return null;
            }
        }

        [DIPropAttribute("Login Type", Format = "logintype", Deprecated = true)]
        public LoginType LoginType { get { return _logintype; } }

        [DIPropAttribute("Determines how users will be authenticated", Format = "authenticationtype", Required = false, Default = "database", RenderAsElement = true)]
        [DIPropValAttribute("database", Description = "authenticated users against the database")]
        [DIPropValAttribute("windows", Description = "Uses integrated authentication")]
        [DIPropValAttribute("activedirectory", Description = "User types credentials to validate against AD")]
        public AuthenticationType AuthenticationType
        {
            get
            {
                // A missing setting becomes empty, then the text is trimmed and lowercased. For
                // example, " WindowsOrAD" maps to WindowsOrAD. Any unrecognised text, such as
                // "ldap", falls back to Database.
                switch ((GetSystemSettingValue("authenticationtype") ?? string.Empty).ToString().Trim().ToLower())
                {
                    case "database":
                        return Obvetro.Workflow.AppService.AuthenticationType.Database;
                    case "windows":
                        return Obvetro.Workflow.AppService.AuthenticationType.Windows;
                    case "activedirectory":
                        return Obvetro.Workflow.AppService.AuthenticationType.ActiveDirectory;
                    case "windowsorad":
                        return Obvetro.Workflow.AppService.AuthenticationType.WindowsOrAD;
                    default:
                        return Obvetro.Workflow.AppService.AuthenticationType.Database;
                }
            }
        }

        [DIPropAttribute("Default URL for administrative help", Format = "helpurl", Required = false, RenderAsElement = true)]
        public string HelpURL { get { return GetSystemSettingValue("HelpURL"); } }

        [DIPropAttribute("Name of a optional directory in App_Themes, to customize apearence", Format = "theme", Required = false, RenderAsElement = true)]
        public string Theme { get { return GetSystemSettingValue("Theme"); } }

        [DIPropAttribute("The default stylesheet used to display Requests", Format = "defaultrequeststylesheet", Required = false, RenderAsElement = true)]
        public string DefaultRequestStylesheet
        {
            get { return GetSystemSettingValue("DefaultRequestStylesheet"); }
        }

        [DIPropAttribute("Default phone number for administrative help", Format = "helpphone", Required = false, RenderAsElement = true)]
        public string HelpPhone { get { return GetSystemSettingValue("HelpPhone"); } }

        [DIPropAttribute("Default email number for administrative help", Format = "helpemail", Required = false, RenderAsElement = true)]
        public string HelpEmail { get { return GetSystemSettingValue("HelpEmail"); } }

        [DIPropAttribute("Relative path to logo image", Format = "logourl", Required = false, RenderAsElement = true)]
        public string LogoUrl { get { return GetSystemSettingValue("LogoUrl"); } }

        [DIPropAttribute("Built in guest account control", Format = "allowguest", Required = false, Default = "yes", RenderAsElement = true)]
        [DIPropValAttribute("yes", Description = "built in guest account enabled")]
        [DIPropValAttribute("no", Description = "built in guest account disabled")]
        public string AllowGuest { get { return GetSystemSettingValue("AllowGuest"); } }

        [DIPropAttribute("Controls ability to make requests on others behalf", Format = "allowclient", Required = false, Default = "yes", RenderAsElement = true)]
        [DIPropValAttribute("yes", Description = "client functionality enabled")]
        [DIPropValAttribute("no", Description = "client functionality disabled")]
        public string AllowClient { get { return GetSystemSettingValue("AllowClient"); } }

        [DIPropAttribute("Controls ability to make reports that let views manage tasks", Format = "allowmanagetaskreports", Required = false, Default = "yes", RenderAsElement = true)]
        [DIPropValAttribute("yes", Description = "manage task report functionality enabled")]
        [DIPropValAttribute("no", Description = "manage task report functionality disabled")]
        public string AllowManageTaskReports { get { return GetSystemSettingValue("AllowManageTaskReports"); } }

        [DIPropAttribute("Display 'My Request Records' in left naviation", Format = "exposerequestrecords", Required = false, Default = "no", RenderAsElement = true)]
        [DIPropValAttribute("yes", Description = "My Request Records visible")]
        [DIPropValAttribute("no", Description = "My Request Records hidden")]
        public string ExposeRequestRecords { get { return GetSystemSettingValue("ExposeRequestRecords"); } }
        /// <summary>
        /// This getter reads the setting list. The handler decides whether to register the instance
        /// from its own _disabled field, filled from the same Format.
        /// </summary>
        [DIPropAttribute("Disables the Instance", Format = "disabled", Required = false, Default = "false", Order = 2, RenderAsElement = true)]
        [DIPropValAttribute("true", Description = "instance disabled")]
        [DIPropValAttribute("false", Description = "instance enabled")]
        public string Disabled { get { return GetSystemSettingValue("Disabled"); } }
        /// <summary>
        /// Reads the private field, so it reflects the handler's loaded value, not the setting
        /// list.
        /// </summary>
        [DIPropAttribute("Download plug-in can be configured to take server paths", Format = "downloadfrompath", Required = false, Default = "false", RenderAsElement = true)]
        [DIPropValAttribute("true", Description = "allow download plug-in to accept paths")]
        [DIPropValAttribute("false", Description = "do not allow download plug-in to accept paths")]
        public string DownloadFromPath { get { return _downloadfrompath; } }

        [DIPropAttribute("Allow Group Filter", Format = "allowgroupfilter", Required = false, Default = "", RenderAsElement = true)]
        public string AllowGroupFilter { get { return GetSystemSettingValue("AllowGroupFilter"); } }

        [DIPropAttribute("Allow Get Request Info", Format = "allowgetreqinfo", Required = false, Default = "", RenderAsElement = true)]
        public string AllowGetReqInfo { get { return GetSystemSettingValue("AllowGetReqInfo"); } }


        /// <summary>
        /// Also reads its field, whose name matches the Format's mixed casing exactly, which is
        /// what lets SetDIField find _CacheTaskIDInSession.
        /// </summary>
        [DIPropAttribute("Used for automatic testing", Format = "CacheTaskIDInSession", Required = false, Default = "no", RenderAsElement = true)]
        [DIPropValAttribute("yes", Description = "enable automated testing")]
        [DIPropValAttribute("no", Description = "disable automated testing")]
        public string CacheTaskIDInSession { get { return _CacheTaskIDInSession; } }


        /// <summary>
        /// Plain flags set by callers; nothing in this class reads them.
        /// </summary>
        public bool HasSystemAcount { get { return _hassystemaccount; } set { _hassystemaccount = value; } }
        public bool HasGuestAccount { get { return _hasguestaccount; } set { _hasguestaccount = value; } }


        /// <summary>
        /// Lowercased on read. The handler keys its list by _id, which GetProperty also lowercases,
        /// so "Sales" and "sales" name the same instance.
        /// </summary>
        [DIPropAttribute("Name of the instance (must match license name)", Format = "id", Required = true, Order = 1, RenderAsElement = false)]
        public string ID { get { return GetSystemSettingValue("ID").ToLower(); } }

        [DIPropAttribute("the base URL of the site", Format = "hostheader", Required = false, Default = "", RenderAsElement = true)]
        public string HostHeader { get { return GetSystemSettingValue("HostHeader"); } }


        [DIPropAttribute("Base URL for service site", Format = "serviceurl", Required = false, RenderAsElement = true)]
        public string ServiceURL { get { return GetSystemSettingValue("ServiceURL"); } }

        [DIPropAttribute("Indicates whether the site is encrypted or not", Format = "scheme", Required = false, Default = "https", RenderAsElement = true)]
        [DIPropValAttribute("http", Description = "website traffic is not encrypted")]
        [DIPropValAttribute("https", Description = "website traffic is encrypted")]
        public string Scheme
        {
            get
            {
                // The fallback order is the instance's scheme setting, then the global_scheme app
                // setting, then "http". For example, with no setting and no app setting the result
                // is "http".
                string _scheme = GetSystemSettingValue("scheme");
                if (string.IsNullOrEmpty(_scheme))
                {
                    if (ConfigurationManager.AppSettings["global_scheme"] != null)
                    {
                        _scheme = ConfigurationManager.AppSettings["global_scheme"];
                    }
                    else
                    {
                        _scheme = "http";
                    }
                }
                return _scheme;
            }
        }

        [DIPropAttribute("Controls whether private comments are allowed", Format = "privatecomments", Required = false, Default = "yes", RenderAsElement = true)]
        [DIPropValAttribute("yes", Description = "private comments enabled")]
        [DIPropValAttribute("no", Description = "private comments disabled")]
        public string PrivateComments { get { return GetSystemSettingValue("PrivateComments"); } }

        [DIPropAttribute("Determines whether links are generated based on request info or hostheader", Format = "ignorecontext", Required = false, Default = "no", RenderAsElement = true)]
        [DIPropValAttribute("yes", Description = "generate links based on hostheader attribute")]
        [DIPropValAttribute("no", Description = "generate links based on request context")]
        public string IgnoreContext
        {
            get { return GetSystemSettingValue("IgnoreContext"); }
        }

        [DIPropAttribute("Allows for one developer to test a process in development status", Format = "developerreassign", Required = false, Default = "yes", RenderAsElement = true)]
        [DIPropValAttribute("yes", Description = "Automatically assign all tasks to requester for processes in development")]
        [DIPropValAttribute("no", Description = "Do not reassign tasks to requester")]
        public string DeveloperReassign
        {
            get { return GetSystemSettingValue("DeveloperReassign"); }
        }

        [DIPropAttribute("String used to customize the date format", Format = "globaldateformat", Required = false, RenderAsElement = true)]
        public string GlobalDateFormat
        {
            get
            {
                // Upper-case Y and D are lowered, so "DD/MM/YYYY" reads as "dd/MM/yyyy". M is left
                // alone, which keeps months apart from minutes in .NET format strings.
                string dateformat = GetSystemSettingValue("globaldateformat");
                if (dateformat != null)
                    dateformat = dateformat.Replace("Y", "y").Replace("D", "d");
                // Each read also publishes the trimmed format to AppDomain data under
                // "globaldateformat", or clears that entry when the format is empty, so reading
                // this property changes process-wide state.
                if (!string.IsNullOrEmpty(dateformat))
                {
                    AppDomain.CurrentDomain.SetData("globaldateformat", dateformat.Trim());
                }
                else
                {
                    AppDomain.CurrentDomain.SetData("globaldateformat", null);
                }
                return dateformat;
            }
        }

        [DIPropAttribute("For web service only: allows authentication to web service with username only - allowing consumer to impersonate any account (should only be used with service running in a secure environment with limited access)", Format = "allowimpersonation", Required = false, Default = "no", RenderAsElement = true)]
        [DIPropValAttribute("yes")]
        [DIPropValAttribute("no")]
        public string AllowImpersonation { get { return GetSystemSettingValue("AllowImpersonation"); } }

        public string SSOUrl { get { return GetSystemSettingValue("SSOUrl"); } }

        [DIPropAttribute("Ignores case sensitivity of username matching during authentication", Format = "ignoreuidcase", Required = false, Default = "true", RenderAsElement = true)]
        [DIPropValAttribute("true")]
        [DIPropValAttribute("false")]
        public bool IgnoreUIDCase
        {
            get
            {
                // An empty or missing setting gives false. Otherwise Convert.ToBoolean accepts
                // "true" or "false" in any case and throws FormatException on other text.
                if (string.IsNullOrEmpty(GetSystemSettingValue("IgnoreUIDCase")))
                    return false;
                else
                    return Convert.ToBoolean(GetSystemSettingValue("IgnoreUIDCase"));
            }
        }

        [DIPropAttribute("Limit task reassignment to only users with process level permissions", Format = "limittaskreassignment", Required = false, Default = "true", RenderAsElement = true)]
        [DIPropValAttribute("true")]
        [DIPropValAttribute("false")]
        public bool LimitTaskReassignment
        {
            get
            {
                // An empty setting means true, the declared default, and unparsable text throws.
                if (string.IsNullOrEmpty(GetSystemSettingValue("LimitTaskReassignment")))
                    return true;
                else
                    return Convert.ToBoolean(GetSystemSettingValue("LimitTaskReassignment"));
            }
        }

        [DIPropAttribute("Process that allows users to self-register", Format = "userregistrationprocess", Required = false, Default = "", RenderAsElement = true)]
        public string UserRegistrationProcess
        {
            get
            {
                // Turns a missing setting (null) into an empty string, so callers only need to
                // test for "".
                if (string.IsNullOrEmpty(GetSystemSettingValue("UserRegistrationProcess")))
                    return "";
                else
                    return GetSystemSettingValue("UserRegistrationProcess");
            }
        }


        /// <summary>
        /// Returns null when the setting is absent; the declared Default is not applied by this
        /// getter.
        /// </summary>
        [DIPropAttribute("Controls the display order of the buttons on a form task", Format = "formsubmitorder", Required = false, Default = "SaveDraft,Submit", RenderAsElement = true)]
        [DIPropValAttribute("SaveDraft,Submit")]
        [DIPropValAttribute("Submit,SaveDraft")]
        public string FormSubmitOrder
        {
            get
            {
                return GetSystemSettingValue("FormSubmitOrder");
            }
        }

        /// <summary>
        /// Returned exactly as stored; splitting the three parts on the bar is done elsewhere.
        /// </summary>
        [DIPropAttribute("Amazon Web Service Credentials: AWSAccessKey|AWSSecretKey|Bucket", Format = "awscredentials", Required = false, Default = "", RenderAsElement = true)]
        public string AWSCredentials { get { return GetSystemSettingValue("AWSCredentials"); } }


        /// <summary>
        /// Read-only view of the counter advanced by ConcurrencyExceeded.
        /// </summary>
        public short ConcurrencyExceededCount
        {
            get { return _concurrencyExceededCount; }
        }


        [Newtonsoft.Json.JsonIgnore]
        public Licensing.License License { get { return _license; } set { _license = value; } }

        /// <summary>
        /// Each read calls GetUserCount and queries the contact service again. JsonIgnore means
        /// serializing the instance does not trigger that query.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public long UserCount
        {
            get
            {
                return GetUserCount();

            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public long AdminCount
        {
            get
            {
                return GetAdminCount();
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public long ProcessCount
        {
            get
            {
                return GetProcessCount();
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public long ConcurrentCount
        {
            get
            {
                // Asks the security service for the current concurrent count, using a system token
                // for this instance's id. Nothing is cached, so each read is a fresh call.
                Token concurrenttoken = Token.SecurityService.SystemToken(this.ID);
                Token.SecurityService svc = new Token.SecurityService();
                return svc.GetConcurrentCount(concurrenttoken);
            }
        }

        /// <summary>
        /// Counts contacts through the contact service under a system token and subtracts two, so
        /// 12 contacts report 10 users. The result is also kept in _usercount.
        /// </summary>
        public long GetUserCount()
        {
            Contact.ContactService contactservice = new Contact.ContactService(Token.SecurityService.SystemToken(this.ID));
            _usercount = (contactservice.Count() - 2);
            return _usercount;
        }

        /// <summary>
        /// Concurrent, unlimited and enterprise licenses always allow another user. For named
        /// users, the live count is compared with the allowance: with 10 allowed and 10 counted the
        /// result is false. Any other user type gives false, and License must be set because it is
        /// read without a null check.
        /// </summary>
        public bool CanAddUser()
        {
            if (this.License.UserType == Licensing.UserType.Concurrent || this.License.LicenseType == Licensing.LicenseType.Enterprise || this.License.UserType == Licensing.UserType.Unlimited)
            {
                return true;
            }
            if (this.License.UserType == Licensing.UserType.Named && GetUserCount() < this.License.AllowedUserCount)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts every process, whatever its status.
        /// </summary>
        public long GetProcessCount()
        {
            Process.ProcessService processservice = new Process.ProcessService(Token.SecurityService.SystemToken(this.ID));
            _processcount = processservice.Count();
            return _processcount;
        }

        /// <summary>
        /// Counts only production processes. CanAddProcess compares this count with the license.
        /// </summary>
        public long GetProductionProcessCount()
        {
            Process.ProcessService processservice = new Process.ProcessService(Token.SecurityService.SystemToken(this.ID));
            _processcount = processservice.CountProduction();
            return _processcount;
        }

        /// <summary>
        /// Counts members of the admin role through the role service under a system token.
        /// </summary>
        public long GetAdminCount()
        {
            Role.RoleService adminroleservice = new Role.RoleService(Token.SecurityService.SystemToken(this.ID));
            _admincount = adminroleservice.AdminMemberCount();
            return _admincount;
        }

        /// <summary>
        /// Int64.MinValue in AllowedProcessCount means no limit. Otherwise there is room while
        /// production processes are below the allowance: with 5 allowed, 4 in production gives true
        /// and 5 gives false.
        /// </summary>
        public bool CanAddProcess()
        {
            if (this.License.AllowedProcessCount == Int64.MinValue)
            {
                return true;
            }

            if (GetProductionProcessCount() < this.License.AllowedProcessCount)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same rule for administrators: Int64.MinValue means no limit, otherwise the live admin
        /// count must be below AllowedAdminCount.
        /// </summary>
        public bool CanAddAdmin()
        {
            if (this.License.AllowedAdminCount == Int64.MinValue)
            {
                return true;
            }

            if (GetAdminCount() < this.License.AllowedAdminCount)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false when there is no license. For concurrent licenses, only a count strictly
        /// above AllowedUserCount counts as exceeded, so 11 against 10 does and 10 does not. Other
        /// user types never count as exceeded here.
        /// </summary>
        public bool ConcurrencyExceeded()
        {
            if (License == null)
            {
                _concurrencyLimitHit = false;
                return false;
            }

            if (License.UserType == Licensing.UserType.Concurrent && (this.ConcurrentCount > this.License.AllowedUserCount))
            {
                // The flag makes the counter rise only on the first exceeded check of a run. Later
                // exceeded calls still send mail and log, but do not add to the count until a
                // check finds the limit respected again.
                if (!_concurrencyLimitHit)
                {
                    _concurrencyLimitHit = true;
                    _concurrencyExceededCount++;
                }

                // Email licensing
                String subject = "License Violation - Concurrent Users Exceeded for: " + this.License.Licensee;
                // ConcurrentCount is read again for the message, which is a fresh service call, so
                // the reported number comes from that call rather than from the comparison above.
                String body = "License Violation: Concurrent Users " +
                    this.ConcurrentCount.ToString() +
                    " Maximum Allowed Users: " +
                    this.License.AllowedUserCount.ToString();
                // On every exceeded call, the notice is mailed and logged using a system token for
                // this instance.
                Token sys = Token.SecurityService.SystemToken(this.ID);
                AppService.BaseService svc = new AppService.BaseService(sys);
                svc.SendEmail(EmailFormat.TEXT, "licensing@vendor.example", subject, body);
                AppService.ExceptionLogger logger = new AppService.ExceptionLogger(sys);
                logger.LogError(new Exception("License Violation: Concurrent Users " +
                    this.ConcurrentCount.ToString() +
                    " Maximum Allowed Users: " +
                    this.License.AllowedUserCount.ToString()));
                return true;
            }
            else
            {
                _concurrencyLimitHit = false;
                return false;
            }
        }




        /// <summary>
        /// Required with no Default, so a missing or blank emailserver makes the handler log an
        /// error and throw during loading.
        /// </summary>
        [DIPropAttribute("Name of the email server", Format = "emailserver", Required = true, Order = 6, RenderAsElement = true)]
        public string EmailServer { get { return GetSystemSettingValue("EmailServer"); } }

        /// <summary>
        /// The email credential, TLS and port settings carry no DIPropAttribute, so the handler
        /// does not load them; they come only from the setting list.
        /// </summary>
        public string EmailUsername { get { return GetSystemSettingValue("EmailUsername"); } }

        public string EmailPassword { get { return GetSystemSettingValue("EmailPassword"); } }

        public string EmailUseTLS { get { return GetSystemSettingValue("EmailUseTLS"); } }

        public string EmailPort { get { return GetSystemSettingValue("EmailPort"); } }


        /// <summary>
        /// Returns the handler-loaded field, which GetProperty lowercases, so "Left" is stored as
        /// "left".
        /// </summary>
        [DIPropAttribute("Controls placement of the recent items and most popular items sidebar", Format = "recentitems", Required = false, Default = "left", RenderAsElement = true)]
        [DIPropValAttribute("left", Description = "recent items and most popular times on left of screen")]
        [DIPropValAttribute("right", Description = "recent items and most popular items on right of screen")]
        [DIPropValAttribute("leftrecentonly", Description = "recent items show on left, most popular do not display")]
        [DIPropValAttribute("rightrecentonly", Description = "recentitems show on right, most popular do not display")]
        [DIPropValAttribute("off", Description = "recent items and most popular items do not display")]
        public string RecentItems
        {
            get
            {
                return _recentitems;

            }
        }

        [DIPropAttribute("Type of error logging", Format = "logtype", Required = false, Default = "database", RenderAsElement = true)]
        [DIPropValAttribute("database", Description = "logs to database")]
        [DIPropValAttribute("file", Description = "logs to file")]
        public string LogType { get { return GetSystemSettingValue("LogType"); } }

        /// <summary>
        /// A blank value takes the Default, but a value missing as both attribute and element
        /// throws during loading.
        /// </summary>
        [DIPropAttribute("Email address that the system will send emails from", Format = "systememail", Required = true, Default = "noreply@vendor.example", Order = 7, RenderAsElement = true)]
        public string SystemEmail { get { return GetSystemSettingValue("SystemEmail"); } }

        [DIPropAttribute("Email address that the system will send errors to", Format = "erroremail", Required = false, Default = "errors@vendor.example", RenderAsElement = true)]
        public string ErrorEmail { get { return GetSystemSettingValue("ErrorEmail"); } }

        [DIPropAttribute("File Path to Resources site", Format = "resourcepath", Required = false, Default = "", RenderAsElement = true)]
        public string ResourcePath { get { return GetSystemSettingValue("ResourcePath"); } }

        [DIPropAttribute("URL to Resources site", Format = "resourceurl", Required = false, Default = "", RenderAsElement = true)]
        public string ResourceURL { get { return GetSystemSettingValue("ResourceURL"); } }

        /// <summary>
        /// Backing list that GetSystemSettingValue searches; it starts null.
        /// </summary>
        SystemSettingsList _systemSettingsList = null;
        [Newtonsoft.Json.JsonIgnore]
        public SystemSettingsList SystemSettings
        {
            get { return _systemSettingsList; }
            set { _systemSettingsList = value; }

        }

        /// <summary>
        /// Matches keys using the invariant culture and ignoring case, so "HelpURL" finds an entry
        /// keyed "helpurl". It returns null when nothing matches, and getters such as
        /// AuthenticationType and UserRegistrationProcess turn that null into a default.
        /// </summary>
        public string GetSystemSettingValue(string PropertyName)
        {
            // retrieve the specified system setting
            SystemSettings result = _systemSettingsList.Find(ss => ss.Key.Equals(PropertyName, StringComparison.InvariantCultureIgnoreCase));
            if (result == null)
            {
                return null;
            }
            return (result.Value);
        }



        /// <summary>
        /// Builds the table of enabled instances when the configuration system reads the section.
        /// </summary>
        public class DataInstanceSectionHandler : System.Configuration.IConfigurationSectionHandler
        {

            public DataInstanceSectionHandler()
            {
            }

            /// <summary>
            /// Specifies a configuration handler for the DataInstanexystem_settingsFactory. 
            /// </summary>
            /// <param name="parent"></param>
            /// <param name="configContext"></param>
            /// <param name="section"></param>
            /// <returns></returns>
            public object Create(object parent, object configContext, System.Xml.XmlNode section)
            {

                // The result is cached in AppDomain data under this key. Once it is set, later
                // calls return the same sorted list and ignore the section passed in.
                System.Collections.Hashtable instanceHashtable;
                System.Collections.SortedList instanceHashtableSorted;
                if (AppDomain.CurrentDomain.GetData("DATA_INTANCES_HASH_TABLE") == null)
                {
                    instanceHashtable = new System.Collections.Hashtable();

                    // Comment and whitespace children are skipped. Any other child must be named
                    // DataInstance, in any case, or loading stops with an exception.
                    foreach (System.Xml.XmlNode thisNode in section.ChildNodes)
                    {
                        if (thisNode.NodeType != XmlNodeType.Comment && thisNode.NodeType != XmlNodeType.Whitespace)
                        {
                            if (!thisNode.Name.Equals("DataInstance", StringComparison.OrdinalIgnoreCase))
                            {
                                throw new Exception("Invalid configuration attribute in DataInstance");
                            }

                            // A fresh instance for each node; its fields start at their declared
                            // values, so options absent from the node keep those values.
                            DataInstance di = new DataInstance();

                            //Iterate all properties on the instance looking for DIProp attributes
                            Type t = typeof(DataInstance);
                            // Every public property is examined. Only those carrying
                            // DIPropAttribute take part, and only the first such attribute with a
                            // non-empty Format is used. Order is not consulted, so settings are
                            // read in reflection order.
                            PropertyInfo[] myPropertyInfo = t.GetProperties();
                            foreach (PropertyInfo piProp in myPropertyInfo)
                            {
                                //Get the title of the property
                                DIPropAttribute[] att = (DIPropAttribute[])(piProp.GetCustomAttributes(typeof(DIPropAttribute), false));

                                if (att.Length > 0) //Prop is DIProp
                                {
                                    if (att[0].Format.Length > 0)
                                    {
                                        if (thisNode.Attributes[att[0].Format] != null)
                                        {
                                            // Each property marked with DIPropAttribute is filled
                                            // by reflection into the private field named "_" plus
                                            // its Format, so Format must match a field name
                                            // exactly, including case. For example, Format
                                            // "connection" writes _connection. A missing field,
                                            // or one whose type does not match the value, is
                                            // skipped. The value is taken from an attribute of
                                            // the same name when one is present.
                                            SetDIField(t, di, att[0].Format, GetProperty(att[0], thisNode.Attributes[att[0].Format].Value.Trim()));
                                        }
                                        else if (thisNode.HasChildNodes)
                                        {
                                            // With no attribute of that name, a child element
                                            // named by the Format is tried. A leading CDATA
                                            // section supplies its raw text; otherwise InnerXml is
                                            // used, so nested markup arrives as text.
                                            string xpath = "./" + att[0].Format;
                                            System.Xml.XmlNode result = thisNode.SelectSingleNode(xpath);
                                            if (result != null)
                                            {
                                                if (result.HasChildNodes && result.ChildNodes[0] is XmlCDataSection)
                                                {
                                                    XmlCDataSection xmlCDataSection;
                                                    xmlCDataSection = (XmlCDataSection)result.ChildNodes[0];
                                                    SetDIField(t, di, att[0].Format, GetProperty(att[0], xmlCDataSection.Value));
                                                }
                                                else
                                                {
                                                    SetDIField(t, di, att[0].Format, GetProperty(att[0], result.InnerXml));
                                                }
                                            }
                                            else if (att[0].Required)
                                            {
                                                // A Required setting missing as both attribute and
                                                // child element is logged, then loading stops. The
                                                // message names the Format and the node's id
                                                // attribute.
                                                BaseService bs = new BaseService();
                                                bs.LogError(new Exception("Datainstance.config file syntax error at node: " + att[0].Format + " missing in " + thisNode.Attributes["id"].Value + "'s section"), "");
                                                throw new Exception("Datainstance.config file syntax error at node: " + att[0].Format + " missing in " + thisNode.Attributes["id"].Value + "'s section");
                                            }
                                        }
                                        else if (att[0].Required)
                                        {
                                            // Same failure for a Required setting when the node
                                            // has no attribute for it and no child nodes at all.
                                            BaseService bs = new BaseService();
                                            bs.LogError(new Exception("Datainstance.config file syntax error at node: " + att[0].Format + " missing in " + thisNode.Attributes["id"].Value + "'s section"), "");
                                            throw new Exception("Datainstance.config file syntax error at node: " + att[0].Format + " missing in " + thisNode.Attributes["id"].Value + "'s section");
                                        }
                                    }
                                }
                            }

                            //Special Settings
                            if (thisNode.SelectSingleNode("//synchs") != null && thisNode.SelectSingleNode("//synchs") != null)
                            {
                                // Keeps the found synchs element on the instance's private field.
                                di._userSynchs = thisNode.SelectSingleNode("//synchs");
                            }

                            // An exception can be throw for three different reasons
                            // 1) license file is missing
                            // 2) license is malformed
                            // 3) license signature is incorrect
                            try
                            {

                                String licensePath;

                                // The license file is looked for in the relative search path when
                                // one is set, otherwise in the base directory, named after the
                                // lowercased id; for example, id "sales" reads sales.lic.
                                licensePath = System.AppDomain.CurrentDomain.RelativeSearchPath == null ? System.AppDomain.CurrentDomain.BaseDirectory : System.AppDomain.CurrentDomain.RelativeSearchPath;
                                System.IO.StreamReader licenseFile = new System.IO.StreamReader(new System.IO.FileStream(licensePath + "\\" + di.ID + ".lic", System.IO.FileMode.Open, System.IO.FileAccess.Read));

                                // Built from the licensekey setting and the file text. Any
                                // exception here leaves _license null, and the instance still
                                // loads.
                                Licensing.License license = new Licensing.License(di.LicenseKey, licenseFile.ReadToEnd());
                                di._license = license;
                                licenseFile.Close();
                            }
                            catch
                            {
                                // do not stop loading datainstance, if license is invalid.
                            }

                            // Only instances whose _disabled is exactly "false" are added.
                            // Hashtable.Add rejects duplicate keys, so two enabled instances with
                            // the same id make loading throw.
                            if (di._disabled == "false")
                            {
                                instanceHashtable.Add(di._id, di);
                            }
                        }

                    } // foreach each datainstance node 
                    // SortedList orders the instances by their id keys.
                    instanceHashtableSorted = new System.Collections.SortedList(instanceHashtable);
                    AppDomain.CurrentDomain.SetData("DATA_INTANCES_HASH_TABLE", instanceHashtableSorted);
                }
                else
                {
                    instanceHashtableSorted = (System.Collections.SortedList)AppDomain.CurrentDomain.GetData("DATA_INTANCES_HASH_TABLE");
                }
                return (instanceHashtableSorted);
            }

            /// <summary>
            /// Stores the value only when the field exists and the value is null or its runtime
            /// type fits the field. For example, a bool aimed at a string field is skipped rather
            /// than raising an error.
            /// </summary>
            private static void SetDIField(Type t, DataInstance di, string format, object value)
            {
                FieldInfo fi = t.GetField("_" + format, BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null && (value == null || fi.FieldType.IsInstanceOfType(value)))
                    fi.SetValue(di, value);
            }

            /// <summary>
            /// A blank Required value is replaced by its Default, or logged and thrown when there
            /// is none; blank optional values pass through. The switch then converts by Format: an
            /// enum or bool for a few keys, trimmed text for keys whose case matters, and trimmed
            /// lower-case text for the rest.
            /// </summary>
            public object GetProperty(DIPropAttribute propattr, string propvalue)
            {
                if (string.IsNullOrEmpty(propvalue.Trim()) && propattr.Required)
                {
                    if (propattr.Default != null)
                    {
                        propvalue = propattr.Default;
                    }
                    else
                    {
                        BaseService bs = new BaseService();
                        bs.LogError(new Exception("Datainstance.config file syntax error at node: " + propattr.Format + " missing"), "");
                        throw new Exception("Datainstance.config file syntax error at node: " + propattr.Format + " missing");
                    }
                }

                string myscheme;
                switch (propattr.Format)
                {
                    // Same mapping as the AuthenticationType getter: unrecognised text yields
                    // Database.
                    case "authenticationtype":
                        switch (propvalue.Trim().ToLower())
                        {
                            case "database":
                                return Obvetro.Workflow.AppService.AuthenticationType.Database;
                            case "windows":
                                return Obvetro.Workflow.AppService.AuthenticationType.Windows;
                            case "activedirectory":
                                return Obvetro.Workflow.AppService.AuthenticationType.ActiveDirectory;
                            case "windowsorad":
                                return Obvetro.Workflow.AppService.AuthenticationType.WindowsOrAD;
                            default:
                                return Obvetro.Workflow.AppService.AuthenticationType.Database;
                        }
                    // Publishes the format to AppDomain data during loading, as the
                    // GlobalDateFormat getter does, but without lowering Y and D.
                    case "globaldateformat":
                        if (!string.IsNullOrEmpty(propvalue))
                        {
                            AppDomain.CurrentDomain.SetData("globaldateformat", propvalue.Trim());
                        }
                        return propvalue;
                    // Only "false", in any case, gives false; any other text, including blank,
                    // gives true.
                    case "limittaskreassignment":
                        if (propvalue.Trim().ToLower() == "false")
                            return false;
                        else
                            return true;
                    // Same fallback as the Scheme getter: the given value trimmed, then the
                    // global_scheme app setting, then "http".
                    case "scheme":
                        if (string.IsNullOrEmpty(propvalue))
                        {
                            if (ConfigurationManager.AppSettings["global_scheme"] != null)
                            {
                                myscheme = ConfigurationManager.AppSettings["global_scheme"];
                            }
                            else
                            {
                                myscheme = "http";
                            }
                        }
                        else
                        {
                            myscheme = propvalue.Trim();
                        }
                        return myscheme;
                    // Only the exact lower-case text "false" gives false, so "False" or a blank
                    // value gives true.
                    case "ignoreuidcase":
                        if (propvalue.Trim() == "false")
                            return false;
                        else
                            return true;
                    // These keys keep their original case and are only trimmed, so "SQLServer"
                    // stays "SQLServer".
                    case "licensekey":
                        return propvalue.Trim();
                    case "privatecomments":
                        return propvalue.Trim();
                    case "ignorecontext":
                        return propvalue.Trim();
                    case "developerreassign":
                        return propvalue.Trim();
                    case "allowimpersonation":
                        return propvalue.Trim();
                    case "connection":
                        return propvalue.Trim();
                    case "provider":
                        return propvalue.Trim();
                    case "awscredentials":
                        return propvalue.Trim();
                    // Every other Format is lowercased, so " Yes " becomes "yes"; ids, disabled
                    // flags and URLs are stored in lower case.
                    default:
                        return propvalue.Trim().ToLower();
                }
            }
        }
    }


    /// <summary>
    /// Marks a DataInstance property as a loadable setting. Format names the XML attribute or child
    /// element and, with a leading underscore, the private field that receives the value. Required
    /// and Default decide what the handler does with missing and blank values. No AttributeUsage is
    /// declared, so the defaults apply: any target, once per target.
    /// </summary>
    public class DIPropAttribute : Attribute
    {
        private string _description;
        private string _default;
        private string _format;
        private bool _deprecated;
        private bool _required;
        private int _order;
        private bool _renderaselement;


        public DIPropAttribute(string Description)
        {
            _description = Description;
        }


        public string Description
        {
            get { return _description; }
        }

        public string Format
        {
            get { return _format; }
            set { _format = value; }
        }
        public string Default
        {
            get { return _default; }
            set { _default = value; }
        }
        public bool Deprecated
        {
            get { return _deprecated; }
            set { _deprecated = value; }
        }
        public bool Required
        {
            get { return _required; }
            set { _required = value; }
        }
        /// <summary>
        /// Not consulted by the section handler.
        /// </summary>
        public int Order
        {
            get { return _order; }
            set { _order = value; }
        }

        /// <summary>
        /// The section handler accepts the value as an attribute or as a child element regardless
        /// of this flag.
        /// </summary>
        public bool RenderAsElement
        {
            get { return _renderaselement; }
            set { _renderaselement = value; }
        }
    }

    /// <summary>
    /// Names one permitted value with an optional description; AllowMultiple lets a property list
    /// several. The section handler does not check loaded values against these.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
    public class DIPropValAttribute : Attribute
    {
        private string _value;
        private string _description;


        public DIPropValAttribute(string Value)
        {
            _value = Value;
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }

        }
        public string Value
        {
            get { return _value; }
        }
    }

}
