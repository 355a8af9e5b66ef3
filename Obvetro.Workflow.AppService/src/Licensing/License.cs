/*
 * Builds and exposes a workflow server's license terms. One path decrypts a Base64 license through
 * LicenseService and reads its XML elements into private fields. The other, ParseLicense, fills
 * the same fields from a name/value collection and a plugin list, then appends a fixed set of
 * plugins. Both paths share those fields, so calling ParseLicense on an instance built by the
 * decrypting constructor overwrites some values and keeps others. Read-only properties return the
 * fields, two checks compare the expiry dates with today, and two helpers report the running
 * assembly's version and the loaded assemblies whose names carry a set prefix.
 */
using System;
using System.Collections;
using System.Xml;
using System.Security.Cryptography;
using System.Reflection;
using Obvetro.Workflow.AppService;
using System.Globalization;
using System.Collections.Specialized;
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService.Licensing
{
    /// <summary>
    /// Holds one licensed plugin as a display name and an identifier in SID; neither parsing path
    /// in this file sets PType, so it stays null.
    /// </summary>
    public class LicensedPluginItem
    {
        public string Name { get; set; }
        public string SID { get; set; }
        public string PType { get; set; }
    }

    /// <summary>
    /// A license for an instance of a workflow server
    /// </summary>
    public sealed class License
    {
        #region Property Variables

        private LicenseType _licensetype;
        /// <summary>
        /// These defaults last only on an instance built with the parameterless constructor; both
        /// parsing paths overwrite the license location and user type.
        /// </summary>
        private LicenseLocation _licenselocation = LicenseLocation.OnDemand;
        private UserType _usertype = UserType.Concurrent;
        private string _licensee = string.Empty;
        private string _product = string.Empty;
        /// <summary>
        /// Stays long.MinValue when the allowedusercount element is empty or, in ParseLicense, when
        /// no userLimit key is given.
        /// </summary>
        private long _allowedusercount = long.MinValue;
        /// <summary>
        /// No code here assigns this after initialization, so AllowedAdminCount returns
        /// long.MaxValue on every instance.
        /// </summary>
        private long _allowedadmincount = long.MaxValue;
        /// <summary>
        /// Set only by the decrypting constructor; ParseLicense leaves it at long.MinValue or at
        /// the value already read.
        /// </summary>
        private long _allowedprocesscount = long.MinValue;
        private DateTime _expires;
        private DateTime _supportexpires;
        /// <summary>
        /// Null until a plugins element is found or ParseLicense runs; each of those replaces the
        /// whole list.
        /// </summary>
        private List<LicensedPluginItem> _licensedplugins = null;

        private bool _APIAccess;
        private bool _EmailMonitor;
        private bool _ObjectManagement;

        #endregion

        /// <summary>
        /// Default constructor
        /// </summary>
        public License() { }

        /// <summary>
        /// standard constructor
        /// </summary>
        /// <param name="key">It will the use the key to decrpt the encrypedLicense</param>
        /// <param name="encryptedLicense">The encrypted license in Base64 format</param>
        public License(string key, string encryptedLicense)
        {
            // Holds the decrypted text once decryption succeeds, so the error message below can
            // carry it; it stays empty if decryption itself fails.
            string partiallyDecrypted = string.Empty;

            try
            {
                // Parse through the xml and set properties.

                // Parse the license key and ensure it is valid
                LicenseService licensing = new LicenseService();
                // Key and ciphertext are assigned before DecryptLicense is called, and the result
                // is read back from LicenseDecrypted afterwards.
                licensing.LicenseEncrypted = encryptedLicense;
                licensing.Key = key;
                licensing.DecryptLicense();
                partiallyDecrypted = licensing.LicenseDecrypted;

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(licensing.LicenseDecrypted);

                    // These five elements must exist: a missing one makes SelectSingleNode return
                    // null and InnerText throw, which the catch rewraps. Enum.Parse here is
                    // case-sensitive, unlike in ParseLicense.
                    _licensee = doc.SelectSingleNode("//license/licensee").InnerText;
                    _product = doc.SelectSingleNode("//license/product").InnerText;
                    _licensetype = (LicenseType)Enum.Parse(typeof(LicenseType), doc.SelectSingleNode("//license/licensetype").InnerText);
                    _usertype = (UserType)Enum.Parse(typeof(UserType), doc.SelectSingleNode("//license/usertype").InnerText);
                    _licenselocation = (LicenseLocation)Enum.Parse(typeof(LicenseLocation), doc.SelectSingleNode("//license/licenselocation").InnerText);

                    // The count elements must be present but may be empty; empty text keeps the
                    // long.MinValue default, while non-numeric text makes Int64.Parse throw.
                    if (doc.SelectSingleNode("//license/allowedusercount").InnerText != string.Empty)
                    {
                        _allowedusercount = Int64.Parse(doc.SelectSingleNode("//license/allowedusercount").InnerText);
                    }
                    if (doc.SelectSingleNode("//license/allowedprocesscount").InnerText != string.Empty)
                    {
                        _allowedprocesscount = Int64.Parse(doc.SelectSingleNode("//license/allowedprocesscount").InnerText);
                    }
                    if (doc.SelectSingleNode("//license/expires").InnerText != string.Empty)
                    {
                        // Parsed with en-US rules, so a numeric date is read month first whatever
                        // the server culture is.
                        _expires = DateTime.Parse(doc.SelectSingleNode("//license/expires").InnerText,
                            new CultureInfo("en-us").DateTimeFormat);
                    }

                    if (doc.SelectSingleNode("//license/supportexpires").InnerText != string.Empty)
                    {
                        _supportexpires = DateTime.Parse(doc.SelectSingleNode("//license/supportexpires").InnerText,
                            new CultureInfo("en-us").DateTimeFormat);
                    }


                    // Unlike the elements above, plugins and the three feature flags are optional
                    // and are checked for null before use.
                    if (doc.SelectSingleNode("//license/plugins") != null)
                    {
                        List<LicensedPluginItem> Plugins = new List<LicensedPluginItem>();
                        foreach (XmlNode node in doc.SelectSingleNode("//license/plugins").ChildNodes)
                        {
                            // Every child must carry a name attribute; its text becomes SID, and a
                            // child without the attribute throws and fails the whole license.
                            string name = node.Attributes["name"].Value;
                            string sid = node.InnerText;
                            Plugins.Add(new LicensedPluginItem() { Name = name, SID = sid });
                        }
                        _licensedplugins = Plugins;
                    }
                    if (doc.SelectSingleNode("//license/apiaccess") != null)
                    {
                        // bool.Parse accepts "true" or "false" in any letter case and throws on
                        // other text; an absent element leaves the flag false.
                        _APIAccess = bool.Parse(doc.SelectSingleNode("//license/apiaccess").InnerText);
                    }
                    if (doc.SelectSingleNode("//license/emailmonitor") != null)
                    {
                        _EmailMonitor = bool.Parse(doc.SelectSingleNode("//license/emailmonitor").InnerText);
                    }
                    if (doc.SelectSingleNode("//license/objectmanagement") != null)
                    {
                        _ObjectManagement = bool.Parse(doc.SelectSingleNode("//license/objectmanagement").InnerText);
                    }
            }
            catch (Exception ex)
            {
                // Every failure, from decryption through XML parsing, surfaces as this one
                // exception with the original kept as the inner exception.
                throw new Exception("The was a problem parsing the license file with the supplied key. " +
                    "Please make sure you have the correct key. " + partiallyDecrypted, ex);
            }
        }

        public string Licensee
        {
            get
            {
                return _licensee;
            }
        }

        /// <summary>
        /// Fills fields from a name/value collection instead of decrypted XML. It always overwrites
        /// product, the three enum values and the plugin list, and sets user limit, email
        /// monitoring, expiry and API access only when their keys are present; licensee, process
        /// count, support expiry and object management keep whatever they held.
        /// </summary>
        public void ParseLicense(string Name, NameValueCollection items, IEnumerable<KeyValuePair<string, string>> plugItems)
        {
            _product = items["product"];
            // The three enum keys are required: a missing one passes null to Enum.Parse, which
            // throws. Matching ignores case, so "concurrent" and "Concurrent" give the same value.
            _licensetype = (LicenseType)Enum.Parse(typeof(LicenseType), items["licenseType"], true);
            _usertype = (UserType)Enum.Parse(typeof(UserType), items["userType"], true);
            _licenselocation = (LicenseLocation)Enum.Parse(typeof(LicenseLocation), items["licenseLocation"], true);

            if (items["userLimit"] != null)
            {
                _allowedusercount = Int64.Parse(items["userLimit"]);
            }
            if (items["emailMonitor"] != null)
            {
                // Only the exact lowercase string "true" turns email monitoring on; any other
                // value, including "True", leaves the current setting, and nothing here turns it
                // off.
                if (items["emailMonitor"] == "true")
                {
                    _EmailMonitor = true;  
                }
            }
            if (items["expires"] != null)
            {
                // No format provider is given, so the date is read with the current thread
                // culture, unlike the en-US parsing in the constructor.
                _expires = DateTime.Parse(items["expires"]);
            }
            if (items["apiLimit"] != null)
            {
                // The presence of an apiLimit key alone enables API access; its value is never
                // read.
                _APIAccess = true;
            }

            List<LicensedPluginItem> Plugins = new List<LicensedPluginItem>();
            foreach (KeyValuePair<string, string> keyvaluepair in plugItems)
            {
                // Each pair's Key becomes SID and its Value becomes Name.
                Plugins.Add(new LicensedPluginItem() { Name = keyvaluepair.Value, SID = keyvaluepair.Key });
            }

            // Free Tier Plugins
            Plugins.Add(new LicensedPluginItem() { Name = "Milestone", SID = "00d7a8be-94e0-4795-911c-a86b118e0bb4" }); // Milestone Plugin
            Plugins.Add(new LicensedPluginItem() { Name = "Child Process", SID = "3ca34a27-2b31-4243-93f2-fe436083210a" }); // Calls another workflow process
            Plugins.Add(new LicensedPluginItem() { Name = "Approval", SID = "3eb88f70-b41b-4764-9d5d-0de0752340e6" }); // Approval engine
            Plugins.Add(new LicensedPluginItem() { Name = "General Notification", SID = "5ff9c103-405e-4a30-82be-35baadc8675f" }); // email notification plugin
            Plugins.Add(new LicensedPluginItem() { Name = "Form", SID = "b5aa194f-6a24-4c3e-949b-327413961ae8" });
            Plugins.Add(new LicensedPluginItem() { Name = "Task Assigner", SID = "ff7f44b2-331b-4919-9290-43364ea1c69c" });
            Plugins.Add(new LicensedPluginItem() { Name = "User Profile", SID = "c2395aa9-ff66-48a3-985d-925093a59731" });
            Plugins.Add(new LicensedPluginItem() { Name = "Counter", SID = "d58a7b66-cb8a-4d11-96d6-87589cc850f0" });
            Plugins.Add(new LicensedPluginItem() { Name = "Task Scheduler", SID = "786edbd7-3ccd-42cf-82da-1ac265f7132d" });
            Plugins.Add(new LicensedPluginItem() { Name = "Form Assigner", SID = "e5407240-ba69-4a5d-a0a2-638e09ff6158" });
            Plugins.Add(new LicensedPluginItem() { Name = "Launch Request", SID = "30baf3f9-59a2-4288-a1ce-e139447ff39e" });
            Plugins.Add(new LicensedPluginItem() { Name = "System", SID = "35b989bf-bc68-487a-b1bb-d225b1ee6057" });
            Plugins.Add(new LicensedPluginItem() { Name = "System Start", SID = "aa00f5eb-39de-407f-ba68-1ea3f24c7dc5" });
            Plugins.Add(new LicensedPluginItem() { Name = "Developer Form", SID = "dd235890-9dfe-11e2-8cd8-7dab4fba8719" });
            Plugins.Add(new LicensedPluginItem() { Name = "FTP Push", SID = "6c625490-5628-4dd7-a0a6-d4341d1ee0fc" });
            Plugins.Add(new LicensedPluginItem() { Name = "Data Container", SID = "9b438c6d-9fa9-49d0-abfc-8bd153928422" });
            Plugins.Add(new LicensedPluginItem() { Name = "Power Form", SID = "322ffece-654f-49e4-bb5c-4ae41768d5be" });

            // The supplied plugins come first and the 17 built-in entries follow; duplicates are
            // not removed, so a supplied SID matching a built-in one appears twice.
            _licensedplugins = Plugins;
        }

        /// <summary>
        /// Returns the stored list itself, so changes a caller makes are seen by every later
        /// caller; it is null when neither parsing path produced plugins.
        /// </summary>
        public List<LicensedPluginItem> LicensedPlugins
        {
            get
            {
                return _licensedplugins;
            }
        }

        public string Product
        {
            get
            {
                return _product;
            }
        }

        public LicenseType LicenseType
        {
            get
            {
                return _licensetype;
            }
        }

        public bool APIAccess
        {
            get
            {
                return _APIAccess;
            }
        }

        public bool EmailMonitor
        {
            get
            {
                return _EmailMonitor;
            }
        }
        public bool ObjectManagement
        {
            get
            {
                return _ObjectManagement;
            }
        }

        public LicenseLocation LicenseLocation
        {
            get
            {
                return _licenselocation;
            }
        }
        public UserType UserType
        {
            get
            {
                return _usertype;
            }
        }
        /// <summary>
        /// Returns long.MinValue when no user count was parsed.
        /// </summary>
        public long AllowedUserCount
        {
            get
            {
                return _allowedusercount;
            }
        }
        public long AllowedAdminCount
        {
            get
            {
                return _allowedadmincount;
            }
        }

        public long AllowedProcessCount
        {
            get
            {
                return _allowedprocesscount;
            }
        }

        /// <summary>
        /// DateTime.MinValue when no expiry was parsed; IsExpired treats that as never expiring.
        /// </summary>
        public DateTime Expires
        {
            get
            {
                return _expires;
            }
        }
        public DateTime SupportExpires
        {
            get
            {
                return _supportexpires;
            }
        }
        public bool IsExpired()
        {
            // Today is midnight of the current date, so an Expires of midnight on day D reports
            // expired from D on, while one of 15:00 on D first reports expired on the following
            // day.
            if ((DateTime.Today >= Expires) && (Expires != DateTime.MinValue))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool IsSupportExpired()
        {
            // There is no DateTime.MinValue guard here, so a license without a support expiry date
            // is reported as support-expired.
            if (DateTime.Today >= SupportExpires)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the product version from the file of the assembly running this code; on any
        /// failure it logs the error through a new BaseService and returns "unknown".
        /// </summary>
        public string GetAppServiceVersion()
        {
            string version = "unknown";
            try
            {
                // Check the version number of the asembly.
                version = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion;
            }
            catch (Exception ex)
            {
                BaseService service = new BaseService();
                service.LogError(ex);
            }
            return version;
        }

        /// <summary>
        /// Collects the assemblies already loaded into the current application domain whose full
        /// name starts with the fixed prefix; assemblies loaded later are not included. On an
        /// exception it logs the error and returns whatever was gathered so far.
        /// </summary>
        public ArrayList GetAssemblies()
        {
            ArrayList assemblies = new ArrayList();

            try
            {
                // Get all Assemblies
                Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < asms.Length; i++)
                {
                    if (asms[i].FullName.StartsWith("Obvetro"))
                    {
                        // Add all Obvetro.* assemblies
                        assemblies.Add(asms[i]);
                    }

                }
            }
            catch (Exception ex)
            {
                BaseService service = new BaseService();
                service.LogError(ex);
            }
            return assemblies;

        }
    }
}
