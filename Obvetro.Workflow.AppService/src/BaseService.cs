/*
 * Shared base for the workflow services: it supplies configuration-driven storage paths, XML
 * serialization, a two-tier object cache, permission checks, password hashing, metadata sync and
 * SMTP mail sending. Most instance members read the per-request Token held in _token, so a service
 * built with the parameterless constructor can use only the parts that never touch it. Caching
 * resolves a CacheSetting first, then stores entries in the ASP.NET runtime cache, in AppDomain
 * data or as XML files under a _cache folder, and can maintain dependency and log files beside
 * them. Permission checks first make sure the cached permission set is current, then read it from
 * Redis and fall back to the in-process cache if Redis fails. Every mail overload funnels into a
 * dictionary of EMAIL_* keys that one method turns into a MailMessage, sends, and records in the
 * EMAIL_HISTORY table.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Data;
using System.Threading;
using System.Text.RegularExpressions;
using System.Web;
using System.Net;
using System.Net.Configuration;
using System.Net.Mail;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Linq;
using System.Configuration;
using System.Reflection;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Web.Security;
using System.Web.Caching;
using Obvetro.DataService;
using Obvetro.Common;
using StackExchange.Redis;
using Newtonsoft.Json;
using MongoDB.Driver;
using MongoDB.Bson;
using System.Linq;
using BCrypt.Net;
using Obvetro.ObjConversionService;
using MimeKit;
using MailKit.Security;


namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Derived services inherit the token, the debug flag and every helper below; nothing here is
    /// static state except the Redis connection and the cache-settings list, which live in
    /// AppDomain data and the runtime cache respectively.
    /// </summary>
    public class BaseService
    {
        /// <summary>
        /// Common/Shared objects which any service can use are here
        /// </summary>

        public BaseService()
        {
            // The debug flag is turned on only when debug_logs is exactly "on"; any other value,
            // including "ON", leaves DebugMesssage silent.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["debug_logs"]))
            {
                if (ConfigurationManager.AppSettings["debug_logs"] == "on")
                {
                    debuglogs = true;
                }
            }
        }

        /// <summary>
        /// Chains to the parameterless constructor first so the debug flag is read before the token
        /// is stored.
        /// </summary>
        public BaseService(Token t)
            : this()
        {
            _token = t;
        }

        /// <summary>
        /// Read by most instance members without a null check, so code that builds keys, paths or
        /// SQL from DataID or UserID needs a service built with a token.
        /// </summary>
        protected readonly Token _token;

        /// <summary>
        /// Set to RemovedCallback just before an item is inserted into the runtime cache with a
        /// dependency or logging; it stays null otherwise, and Insert accepts a null callback.
        /// </summary>
        private CacheItemRemovedCallback onRemove;

        /// <summary>
        /// Gates DebugMesssage only; WriteDebugMesssage ignores it.
        /// </summary>
        protected bool debuglogs;

        /// <summary>
        /// Lower-cased so that machine names compare the same whatever casing the OS reports.
        /// </summary>
        public static string GetMachineName()
        {
            return Environment.MachineName.ToLowerInvariant();
        }

        /// <summary>
        /// Stamps modified_by and a UTC modified_date on one Process, Form or Report row.
        /// </summary>
        public void SetModified(string objectType, string sid, string contactSid)
        {
            string sql = string.Empty;

            // The match is exact and case-sensitive; any other objectType leaves sql empty, so the
            // method does nothing at all.
            switch (objectType)
            {
                case "Process":
                    sql = "update process set modified_by = @contactSid, modified_date = @modifiedDate where process_guid = @sid";
                    break;
                case "Form":
                    sql = "update form set modified_by = @contactSid, modified_date = @modifiedDate where form_guid = @sid";
                    break;
                case "Report":
                    sql = "update report set modified_by = @contactSid, modified_date = @modifiedDate where report_guid = @sid";
                    break;
            }

            if (!string.IsNullOrEmpty(sql))
            {
                // All three values go in as Guid or DateTime parameters, so only the fixed table
                // and column names appear in the SQL text.
                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@contactSid", DbType.Guid, contactSid);
                ds.Provider.AddParameter("@modifiedDate", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@sid", DbType.Guid, sid);

                // A failed update is swallowed, so callers get no sign that the stamp was not
                // written.
                try
                {
                    ds.Provider.ExecuteNonQuery(sql);
                }
                catch { }
            }
        }

        /// <summary>
        /// Gives a template that already holds every key the core send path reads through the
        /// indexer, so callers only fill in what they need; EMAIL_FORMAT still has to be set before
        /// sending, since the send path casts it straight to EmailFormat whenever the key is
        /// present.
        /// </summary>
        public Dictionary<string, object> GetEmptyEmailParams()
        {
            return new Dictionary<string, object>
            {
                { "EMAIL_TO", null },
                { "EMAIL_CC", null },
                { "EMAIL_BCC", null },
                { "EMAIL_FROM", null },
                { "EMAIL_BODY", null },
                { "EMAIL_FORMAT", null },
                { "EMAIL_SUBJECT", null },
                { "EMAIL_ASYNC", null },
                { "EMAIL_ALT_VIEW", null },
                { "EMAIL_ATTACHMENTS", null }
            };
        }

        /// <summary>
        /// Object containing key/value pair configuration values for the cloud files provider
        /// </summary>
        public Dictionary<string, string> CloudFileConfig
        {
            get
            {
                // A new dictionary is built on every read, so later config changes show up without
                // a restart and callers can change the result without affecting each other.
                Dictionary<string, string> dictConfig = new Dictionary<string, string>();
                string configvalues = ConfigurationManager.AppSettings["cloudFilesConfig"];
                if (configvalues != null)
                {
                    // The setting is a ;-separated list of key=value pairs:
                    // "UserName=u1;apikey=k1" yields username→u1 and apikey→k1, because keys are
                    // lower-cased before matching.
                    string[] keyvalues = configvalues.Split(";".ToCharArray());
                    foreach (string keyvalue in keyvalues)
                    {
                        // Only the text between the first and second '=' is kept, so a value that
                        // itself contains '=' is cut short; each recognised key must carry '=' and
                        // appear once, or indexing and Add throw.
                        string[] cfgval = keyvalue.Split("=".ToCharArray());
                        // Unrecognised keys are skipped without error.
                        switch (cfgval[0].ToLowerInvariant())
                        {
                            case "username":
                                dictConfig.Add("username", cfgval[1]);
                                break;
                            case "apikey":
                                dictConfig.Add("apikey", cfgval[1]);
                                break;
                            case "basecontainer":
                                dictConfig.Add("basecontainer", cfgval[1]);
                                break;
                            case "servicenet":
                                dictConfig.Add("servicenet", cfgval[1]);
                                break;
                        }
                    }
                }
                return dictConfig;
            }
        }

        /// <summary>
        /// Flag for use of storage locations in the cloud
        /// </summary>
        public bool UseCloudFiles
        {
            get
            {
                // Only the exact string "true" enables cloud mode; "True" or "1" leave it off.
                if ((ConfigurationManager.AppSettings["useCloudFiles"] != null) && (ConfigurationManager.AppSettings["useCloudFiles"] == "true"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks for the existence of a file at x path
        /// </summary>
        /// <param name="path">string path to file</param>
        /// <returns>true/false whether or not the file exists</returns>
        public bool FileExists(string path)
        {
            // Checks the local file system only, even when UseCloudFiles is on.
            return File.Exists(path);
        }

        /// <summary>
        /// Joins segments with StorageDelimeter and puts no delimiter before the first: in cloud
        /// mode ("reports", "d1", "a.xml") becomes "reports/d1/a.xml". An empty array gives "", and
        /// segments that already end in a delimiter are not trimmed, so doubled separators pass
        /// through.
        /// </summary>
        public string StoragePathCombine(params string[] segments)
        {
            StringBuilder sgb = new StringBuilder(); // storage 

            for (int c = 0; c < segments.Length; c++)
            {
                if (c != 0)
                {
                    // StorageDelimeter reads the config again on each pass, so a config change in
                    // mid-call could mix separators.
                    sgb.Append(StorageDelimeter + segments[c]);
                }
                else
                {
                    sgb.Append(segments[c]);
                }
            }

            return sgb.ToString();
        }

        /// <summary>
        /// Two-argument form with the same result as the params version, without building an array.
        /// </summary>
        public string StoragePathCombine(string s1, string s2)
        {
            return s1 + StorageDelimeter + s2;
        }

        /// <summary>
        /// Base path for local disk temp storage
        /// </summary>
        public string TempStoragePath
        {
            get
            {
                // Falls back to a temp folder under the application base when the setting is
                // missing or empty; the folder is not created here.
                string sTempPath = ConfigurationManager.AppSettings["temp_path"];

                if (string.IsNullOrEmpty(sTempPath))
                {
                    sTempPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");
                }

                return sTempPath;
            }
        }

        /// <summary>
        /// Base path for local/cloud disk attachments storage
        /// </summary>
        public string AttachmentsBasePath
        {
            get
            {
                // Cloud mode returns a bare relative prefix, which paths are then built on with
                // "/".
                if (UseCloudFiles)
                {
                    return "attachments";
                }
                else
                {
                    // The ?? handles only a missing setting; an attachments_path set to the empty
                    // string is returned as "".
                    return ConfigurationManager.AppSettings["attachments_path"] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "attachments");
                }
            }
        }

        /// <summary>
        /// Base path for local/cloud disk report templates storage
        /// </summary>
        public string ReportsBasePath
        {
            get
            {
                // Same rules as AttachmentsBasePath, but for report templates.
                if (UseCloudFiles)
                {
                    return "reports";
                }
                else
                {
                    return ConfigurationManager.AppSettings["reports_path"] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reports");
                }
            }
        }

        /// <summary>
        /// Base path for local/cloud disk report instances storage
        /// </summary>
        public string ReportsInstancePath
        {
            // Report instances sit one level under the reports base, in a folder named after the
            // token's DataID; for local storage with DataID "d1" the result ends in reports plus
            // separator plus "d1".
            get
            {
                string sPath = string.Empty;

                if (UseCloudFiles)
                {
                    sPath = "reports" + StorageDelimeter + _token.DataID;
                }
                else
                {
                    sPath = ConfigurationManager.AppSettings["reports_path"] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reports");
                    sPath = sPath + StorageDelimeter + _token.DataID;
                }

                return sPath;
            }
        }

        public XDocument LoadXDoc(string path)
        {
            XDocument xdoc = null;

            // The stream is opened outside the try, so a missing file throws straight from
            // GetFileStream; only load errors reach the catch below.
            using (StreamReader sr = new StreamReader(GetFileStream(path)))
            {
                try
                {
                    // The whole document is loaded into memory before the reader is closed, so the
                    // returned XDocument holds no file handle.
                    xdoc = XDocument.Load(sr);
                    sr.Close();
                    sr.Dispose();
                }
                catch (Exception ex)
                {
                    sr.Close();
                    sr.Dispose();
                    throw ex;
                }
            }

            return xdoc;
        }

        public void SaveXDoc(System.Xml.Linq.XDocument doc, string reportSid, string destpath)
        {
            // Writes straight to destpath on local disk and replaces any existing file; reportSid
            // plays no part in where the file goes.
            doc.Save(destpath);
        }

        /// <summary>
        /// Returns the current files storage delimeter
        /// "\" for local disk storage, "/" for cloud storage
        /// </summary>
        public string StorageDelimeter
        {
            get
            {
                if (UseCloudFiles)
                {
                    return "/";
                }
                else
                {
                    // Local mode uses the platform separator, so paths built here are "\"-joined
                    // on Windows and "/"-joined on Unix.
                    return Path.DirectorySeparatorChar.ToString();
                }
            }
        }

        /// <summary>
        /// Saves a file to the new destination (disk/cloud)
        /// </summary>
        /// <param name="tempPath">string path to current file</param>
        /// <param name="destPath">string path to new location for file</param>
        public void SaveFileToStorage(string tempPath, string destPath)
        {
            
            // File.Move throws if destPath already exists, and the temp file is gone once the move
            // succeeds.
            File.Move(tempPath, destPath);
        }

        /// <summary>
        /// Copies file from one location in simultaneous storage location (cloud or local)
        /// </summary>
        /// <param name="sourcePath">what to copy</param>
        /// <param name="destPath">where to copy it to</param>
        public void CopyStorageFile(string sourcePath, string destPath)
        {
            
            // Refuses to overwrite: an existing destPath makes File.Copy throw.
            File.Copy(sourcePath, destPath);
        }

        /// <summary>
        /// Copies file from storage location to local disk
        /// </summary>
        /// <param name="sourcePath">what to copy</param>
        /// <param name="destPath">where to copy it to</param>
        public void CopyStoredFile(string sourcePath, string destPath)
        {
            
            // Unlike CopyStorageFile, this overwrites an existing destPath.
            File.Copy(sourcePath, destPath, true);
        }

        public string GetLocalFilePath(string path)
        {
            
            // Storage paths are already local paths here, so the input is returned unchanged.
            return path;
        }

        /// <summary>
        /// Gets and returns the file stream from the provided path
        /// </summary>
        /// <param name="sourcepath">string path to target file</param>
        /// <returns>Stream object representing the target file</returns>
        public Stream GetFileStream(string sourcepath)
        {
            
            // The caller owns the returned stream and must dispose of it; LoadXDoc does so through
            // its StreamReader.
            return GetLocalFileStream(sourcepath);
        }

        /// <summary>
        /// Gets and returns the file stream from the provided path
        /// </summary>
        /// <param name="sourcePath">string path to target file</param>
        /// <returns>Stream object representing the target file</returns>
        private Stream GetLocalFileStream(string sourcePath)
        {
            FileInfo fi = new FileInfo(sourcePath);
            // OpenRead gives a read-only stream and throws FileNotFoundException for a missing
            // path.
            return fi.OpenRead();
        }

        /// <summary>
        /// This and the next five members pass straight through to the static helpers on
        /// BaseObject, so services can call them without naming that class.
        /// </summary>
        public Nullable<E> ParseToEnum<E>(Object val) where E : struct
        {
            return BaseObject.ParseToEnum<E>(val);
        }

        public string NewGuid()
        {
            return BaseObject.NewGuid();
        }

        public string NewSeqGuid()
        {
            return BaseObject.NewSeqGuid();
        }

        public string ParseGuid(Object val)
        {
            return BaseObject.ParseGuid(val);
        }

        public Guid? ParseToGuid(Object val)
        {
            return BaseObject.ParseToGuid(val);
        }

        public Boolean IsGuid(string val)
        {
            return BaseObject.IsGuid(val);
        }

        /// <summary>
        /// Builds a string of size characters drawn from digits and letters, with each character
        /// taken from four bytes of a cryptographic random generator.
        /// </summary>
        public static string RandomString(int size)
        {
            StringBuilder builder = new StringBuilder();
            byte[] buffer = new byte[4];

            // Random char var
            char ch;

            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                // Loop and generate random string
                for (int i = 0; i < size; i++)
                {
                    rng.GetBytes(buffer);
                    // Turns four random bytes into a fraction in [0, 1); the +1 keeps
                    // uint.MaxValue itself from reaching 1.
                    double sample = BitConverter.ToUInt32(buffer, 0) / ((double)uint.MaxValue + 1d);

                    // Generate random number between digit and lower case letter
                    int randomNumber = Convert.ToInt32(Math.Floor(74d * sample + 48d));

                    // Check for num
                    if (randomNumber > 57 && randomNumber < 65)
                    {
                        randomNumber = 65 + (randomNumber - 57);
                    }
                    // Check for lower case
                    else if (randomNumber > 90 && randomNumber < 97)
                    {
                        randomNumber = 97 + (randomNumber - 90);
                    }

                    // convert to char
                    ch = Convert.ToChar(randomNumber);

                    // append ch to char var
                    builder.Append(ch);
                }
            }

            // Return string
            return builder.ToString();
        }

        /// <summary>
        /// Formats a GUID, or a comma-separated list of GUIDs, as SQL literal text for the given
        /// database provider.
        /// </summary>
        public string FormatGuidString(string val, string provider)
        {
            string sval = string.Empty;

            // Quotes are stripped only for this test, so "" and "''" both come out as the SQL
            // keyword NULL. A null val is not allowed here because Replace is called on it.
            if (string.IsNullOrEmpty(val.Replace("'", "")))
            {
                sval = "NULL";
            }
            else if (provider.Equals("Oracle", StringComparison.OrdinalIgnoreCase) || provider.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                // Oracle and MySql get the hex without dashes wrapped in a conversion function;
                // the provider name is matched case-insensitively.
                string func = provider.Equals("Oracle", StringComparison.OrdinalIgnoreCase) ? "HEXTORAW" : "UNHEX";

                if (val.StartsWith("'", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Quoted lists keep their quotes: "'a1-b2','c3-d4'" under Oracle becomes
                    // "HEXTORAW('A1B2'),HEXTORAW('C3D4')", because each comma closes one call and
                    // opens the next.
                    sval = func + "(" + val.Replace("-", "").Replace(",", ")," + func + "(").ToUpperInvariant() + ")";
                }
                else
                {
                    // Unquoted input gets quotes added around the whole value: "a1-b2" becomes
                    // "HEXTORAW('A1B2')".
                    sval = func + "('" + val.Replace("-", "").Replace(",", ")," + func + "(").ToUpperInvariant() + "')";
                }
            }
            else
            {
                if (val.StartsWith("'", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Other providers keep the dashes; an already quoted value is only
                    // upper-cased.
                    sval = val.ToUpperInvariant();
                }
                else
                {
                    // An unquoted value is upper-cased and quoted: "a1-b2" becomes "'A1-B2'".
                    sval = "'" + val.ToUpperInvariant() + "'";
                }
            }

            return sval;
        }

        public string MatchAngularToNETDataType(string sDataType)
        {
            // Only "Number" is renamed, to "Numeric"; every other name passes through as it is.
            if (sDataType == "Number")
                return "Numeric";
            else
                return sDataType;
        }

        #region Caching

        /// <summary>
        /// Does nothing; SetCachedObject passes it to the runtime cache, which calls it when an
        /// entry is removed.
        /// </summary>
        public void RemovedCallback(string k, Object v, CacheItemRemovedReason r)
        {
            ;
        }

        public Object GetCachedObject(CacheSettingKey cacheSettingKey)
        {
            // Same as the keyed overload with no key extension.
            return GetCachedObject(cacheSettingKey, null);
        }

        /// <summary>
        /// Returns the cached object for a setting key, or null when caching is off, the entry is
        /// missing or expired, or a file entry cannot be read.
        /// </summary>
        public Object GetCachedObject(CacheSettingKey cacheSettingKey, string keyExt)
        {
            CacheSetting cacheSetting = GetCacheSetting(cacheSettingKey);

            if ((cacheSetting != null) && cacheSetting.Enabled)
            {
                // Keys are "<DataID>_c<numeric enum value>", so for DataID "d1" and a key whose
                // value is 5 the base key is "d1_c5"; without a token the DataID part is empty,
                // giving "_c5".
                string key = String.Format("{0}_c{1}", (_token != null ? _token.DataID : ""), ((Int32)cacheSettingKey).ToString());

                // Per-user caching wins over a custom extension and needs a token: the key becomes
                // "d1_c5_<UserID>". A custom extension is added only when it is non-empty.
                if (cacheSetting.CacheByUser)
                {
                    key += "_" + _token.UserID;
                }
                else if (cacheSetting.CacheByCustomExt && !string.IsNullOrEmpty(keyExt))
                {
                    key += "_" + keyExt;
                }
                
                if (!cacheSetting.ToFile)
                {
                    // In-memory entries live in the ASP.NET runtime cache when web-hosted and in
                    // AppDomain data otherwise; WebHosted is checked each time rather than stored.
                    if (WebHosted)
                    {
                        return (System.Web.HttpRuntime.Cache.Get(key));
                    }
                    else
                    {
                        return AppDomain.CurrentDomain.GetData(key);
                    }
                }
                else
                {
                    // File entries are XML files named "<key>.cache" in a _cache folder under the
                    // application base, whichever host is running.
                    string cachefolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_cache");
                    if (System.IO.File.Exists(Path.Combine(cachefolder, key + ".cache")))
                    {
                        bool bExpired = false;
                        FileInfo fi = new FileInfo(Path.Combine(cachefolder, key + ".cache"));
                        // The offset expiry is measured from the file's creation time, not its
                        // last write, so saving over an existing file does not restart the clock.
                        if (cacheSetting.OffsetExpirationTimeSpan != TimeSpan.Zero)
                        {
                            //Absoulute - offset time since cold start of cache file
                            DateTime cacheExpiration = fi.CreationTimeUtc;
                            if (cacheExpiration.Add(cacheSetting.OffsetExpirationTimeSpan) < DateTime.UtcNow)
                            {
                                bExpired = true;
                            }
                        }

                        if (!bExpired)
                        {
                            // Sliding expiry is done by moving the creation time forward on each
                            // hit; if that fails the read still goes ahead with the old time.
                            if (cacheSetting.SlidingExpiration)
                            {
                                try
                                {
                                    fi.CreationTimeUtc = DateTime.UtcNow;
                                }
                                catch { ; }
                            }

                            try
                            {
                                XmlDocument xdoc = new XmlDocument();
                                xdoc.Load(Path.Combine(cachefolder, key + ".cache"));
                                // The stored XML is deserialized back to the type named in the
                                // cache setting; any load or parse failure gives null instead of
                                // an exception.
                                return Deserialize(xdoc.OuterXml, cacheSetting.ObjectType);
                            }
                            catch
                            {
                                return null;
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        return null;
                    }

                }
            }
            else
            {
                return null;
            }
        }

        public void UpdateDependency(CacheSettingKey cacheSettingKey, string action)
        {
            // Appends a log line rather than replacing the file.
            UpdateDependency(cacheSettingKey, action, false);
        }

        /// <summary>
        /// Writes to the dependency file for a cache setting, which changes the file that runtime
        /// cache entries depend on; ASP.NET evicts entries with a file dependency when that file
        /// changes.
        /// </summary>
        public void UpdateDependency(CacheSettingKey cacheSettingKey, string action, bool overwrite)
        {
            CacheSetting cacheSetting = GetCacheSetting(cacheSettingKey);

            if (cacheSetting != null)
            {
                string depPath = GetDependencyFilePath(cacheSetting);

                // Has an effect only for settings with CreateDependency; for others the path is
                // worked out and then not used.
                if (cacheSetting.CreateDependency)
                {
                    try
                    {
                        // The second StreamWriter argument is append, so overwrite=false appends
                        // and overwrite=true truncates the file.
                        using (System.IO.StreamWriter sw = new StreamWriter(depPath, !overwrite))
                        {
                            // In append mode each line is tab-separated: UTC time, machine name,
                            // working set, AppDomain name and the action text; in overwrite mode
                            // the file holds only the action text.
                            if(!overwrite)
                                sw.WriteLine(DateTime.UtcNow.ToString() + "\t" + Environment.MachineName + "\t" + Environment.WorkingSet.ToString() + "\t" + AppDomain.CurrentDomain.FriendlyName + "\t" + action);
                            else
                                sw.Write(action);

                            sw.Close();
                        }
                    }
                    catch { }
                }
            }
        }

        // Hosted by ASP.NET: the ".appId" that HttpRuntime.AppDomainAppId reads, read without touching
        // HttpRuntime, whose first use on Mono swaps in the web configuration (appSettings then read empty).
        private static bool WebHosted { get { return AppDomain.CurrentDomain.GetData(".appId") != null; } }

        /// <summary>
        /// Finds the cache setting for a key, falling back to built-in defaults for the three
        /// user-permission keys.
        /// </summary>
        public CacheSetting GetCacheSetting(CacheSettingKey settingKey)
        {
            CacheSetting cacheSetting = null;
            List<CacheSetting> settings = GetAllCacheSettings();

            if (settings != null)
            {
                // FindLast makes the later of two matching config entries win. An entry applies if
                // it names no data instance or names the token's DataID, compared
                // case-insensitively.
                cacheSetting = settings.FindLast(cs => cs.Key == settingKey && ((string.IsNullOrEmpty(cs.DataInstance)) || ((_token != null) && (cs.DataInstance.Equals(_token.DataID, StringComparison.OrdinalIgnoreCase)))));
            }

            if (cacheSetting == null)
            {
                //Default setting
                if (settingKey == CacheSettingKey.UserPermissions || settingKey == CacheSettingKey.UserPermissionsCacheDate || settingKey == CacheSettingKey.DuplicateUserPermissions)
                {
                    cacheSetting = new CacheSetting();
                    cacheSetting.CacheByUser = true;
                    cacheSetting.Key = settingKey;
                    cacheSetting.OffsetExpirationTime = "00:30";
                }
            }

            return cacheSetting;
        }

        /// <summary>
        /// True only when a setting exists and is enabled, using the same lookup as the cache reads
        /// and writes.
        /// </summary>
        public bool IsCacheEnabled(CacheSettingKey settingKey)
        {
            CacheSetting cacheSetting = GetCacheSetting(settingKey);
            return ((cacheSetting != null) && cacheSetting.Enabled);
        }

        internal List<CacheSetting> GetAllCacheSettings()
        {
            // Settings come from the CacheSettings config section first.
            Object cacheSection = ConfigurationManager.GetSection("CacheSettings");
            if (cacheSection == null)
            {
                // Without that section, a list built earlier is reused from the runtime cache when
                // web-hosted.
                cacheSection = WebHosted ? System.Web.HttpRuntime.Cache.Get("CacheSettings") : null;
                if (cacheSection == null)
                {
                    // Otherwise the section handler is run with no config node, and its result is
                    // pinned in the runtime cache as NotRemovable, so web hosts build it once;
                    // non-web hosts rebuild it on every call.
                    cacheSection = new CacheSetting.CacheSettingSectionHandler().Create(null, null, null);

                    if (cacheSection != null && WebHosted)
                    {
                        System.Web.HttpRuntime.Cache.Insert("CacheSettings", cacheSection, null, System.Web.Caching.Cache.NoAbsoluteExpiration, System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.NotRemovable, null);
                    }
                }
            }

            if (cacheSection != null)
            {
                // The stored object is cast to List<CacheSetting>, so whatever the section handler
                // returns must be that type.
                return (List<CacheSetting>)cacheSection;
            }
            else
            {
                return null;
            }
        }

        public void SetCachedObject(CacheSettingKey key, Object data)
        {
            // A recordCount of -1 means no count was given; it is only written to the dependency
            // log.
            SetCachedObject(key, data, -1, null);
        }

        public void SetCachedObject(CacheSettingKey key, Object data, string keyExt)
        {
            SetCachedObject(key, data, -1, keyExt);
        }

        public void SetCachedObject(CacheSettingKey key, Object data, int recordCount)
        {
            SetCachedObject(key, data, recordCount, null);
        }

        /// <summary>
        /// Stores data under the same key scheme as GetCachedObject, applying the setting's expiry,
        /// priority, dependency file and logging.
        /// </summary>
        public void SetCachedObject(CacheSettingKey key, Object data, int recordCount, string keyExt)
        {
            CacheSetting cacheSetting = GetCacheSetting(key);

            if ((cacheSetting != null) && cacheSetting.Enabled)
            {
                string cacheKey = String.Format("{0}_c{1}", (_token != null ? _token.DataID : ""), ((Int32)key).ToString());

                // Per-user caching needs a token, as in GetCachedObject.
                if (cacheSetting.CacheByUser)
                {
                    cacheKey += "_" + _token.UserID;
                }
                else if (cacheSetting.CacheByCustomExt)
                {
                    cacheKey += "_" + keyExt;
                }
                if (WebHosted)
                {
                    // Any existing entry is removed first, so its removal callback runs before the
                    // new value goes in.
                    if (System.Web.HttpRuntime.Cache[cacheKey] != null)
                    {
                        System.Web.HttpRuntime.Cache.Remove(cacheKey);
                    }

                    CacheDependency cacheDependency = null;

                    if (!cacheSetting.ToFile)
                    {
                        if (cacheSetting.CreateDependency || cacheSetting.LoggingEnabled)
                        {
                            onRemove = new CacheItemRemovedCallback(RemovedCallback);
                            // Called with cacheSuccessful=true; this creates the dependency file
                            // on first use and returns its path, which the CacheDependency below
                            // watches.
                            string dependencyFileName = UpdateCacheDependencyLogging(cacheSetting, true, recordCount);

                            if (cacheSetting.CreateDependency)
                            {
                                cacheDependency = new CacheDependency(dependencyFileName, DateTime.Now);
                            }
                        }
                    }
                    // Only one of cacheExp and slidingExp ends up set, because the runtime cache
                    // rejects an insert that has both an absolute and a sliding expiry.
                    DateTime absoluteExp = DateTime.UtcNow;
                    DateTime cacheExp = System.Web.Caching.Cache.NoAbsoluteExpiration;
                    TimeSpan slidingExp = System.Web.Caching.Cache.NoSlidingExpiration;

                    if (cacheSetting.FixedExpirationTimeSpan != TimeSpan.Zero)
                    {
                        //Absoulute - exact time
                        cacheExp = new DateTime(absoluteExp.Year, absoluteExp.Month, absoluteExp.Day, cacheSetting.FixedExpirationTimeSpan.Hours, cacheSetting.FixedExpirationTimeSpan.Minutes, 0);

                        if (cacheExp < absoluteExp)
                        {
                            cacheExp = cacheExp.AddDays(1);
                        }
                    }
                    else if (cacheSetting.OffsetExpirationTimeSpan != TimeSpan.Zero && !cacheSetting.SlidingExpiration)
                    {
                        //Absoulute - offset time
                        cacheExp = absoluteExp.AddTicks(cacheSetting.OffsetExpirationTimeSpan.Ticks);
                    }
                    else
                    {
                        // Any other case uses the offset as a sliding window; a zero offset equals
                        // NoSlidingExpiration, so the entry then has no time limit at all.
                        slidingExp = cacheSetting.OffsetExpirationTimeSpan;
                    }
                    if (!cacheSetting.ToFile)
                    {
                        if (data != null)
                        {
                            // A null value is never inserted; since any old entry was removed
                            // above, passing null clears the key.
                            System.Web.HttpRuntime.Cache.Insert(cacheKey, data, cacheDependency, cacheExp, slidingExp, cacheSetting.Priority, onRemove);
                        }

                        // Reads the key back right away: if the entry is already gone, for example
                        // because its dependency file has just changed, that miss is logged as an
                        // unsuccessful cache.
                        if ((System.Web.HttpRuntime.Cache[cacheKey] == null) && (data != null))
                        {
                            if (cacheSetting.LoggingEnabled)
                            {
                                UpdateCacheDependencyLogging(cacheSetting, false, recordCount);
                            }
                        }
                    }
                    else
                    {
                        string cachefolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_cache");
                        if (!Directory.Exists(cachefolder))
                        {
                            Directory.CreateDirectory(cachefolder);
                        }

                        // For file caching a null value deletes the file, matching how null clears
                        // the in-memory entry.
                        if (data == null)
                        {
                            try
                            {
                                File.Delete(Path.Combine(cachefolder, cacheKey + ".cache"));
                            }
                            catch { }
                        }
                        else
                        {
                            try
                            {
                                // SerializeToDoc also handles Hashtable values, which Deserialize
                                // turns back into Hashtables on read.
                                XmlDocument doc = SerializeToDoc(data);
                                doc.Save(Path.Combine(cachefolder, cacheKey + ".cache"));
                            }
                            catch
                            {
                                // If serializing or saving fails, any partial file is deleted so a
                                // later read misses instead of loading broken XML.
                                try
                                {
                                    File.Delete(Path.Combine(cachefolder, cacheKey + ".cache"));
                                }
                                catch { }
                            }
                        }
                    }
                }
                else
                {
                    // Outside ASP.NET the value goes into AppDomain data under the same key;
                    // expiry, dependencies and priority are not applied there, and null stores
                    // null.
                    AppDomain.CurrentDomain.SetData(cacheKey, data);

                    if (cacheSetting.LoggingEnabled)
                    {
                        UpdateCacheDependencyLogging(cacheSetting, true, recordCount);
                    }
                }
            }
        }

        /// <summary>
        /// Works out the dependency file path for a setting; the same path also decides where the
        /// matching .log file goes.
        /// </summary>
        public string GetDependencyFilePath(CacheSetting cacheSetting)
        {
            if (cacheSetting != null)
            {
                // The folder comes from the setting's own DependencyPath, then the cachePath app
                // setting, then the web application root or the AppDomain base directory.
                string depPath = !string.IsNullOrEmpty(cacheSetting.DependencyPath) ? cacheSetting.DependencyPath : ConfigurationManager.AppSettings["cachePath"];

                if (string.IsNullOrEmpty(depPath))
                {
                    depPath = WebHosted ? HttpRuntime.AppDomainAppPath : AppDomain.CurrentDomain.BaseDirectory;
                }

                // Without an explicit file name, the default is built from DataID and the enum
                // name, e.g. "_cache_d1_UserPermissions.dep"; this needs a token.
                string depValue = !string.IsNullOrEmpty(cacheSetting.DependencyFile) ? cacheSetting.DependencyFile : "_cache_" + _token.DataID + "_" + cacheSetting.Key.ToString() + ".dep";

                return System.IO.Path.Combine(depPath, depValue);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the whole text of the dependency file, "" when the file does not exist, or null
        /// when the key has no setting.
        /// </summary>
        public string GetCacheDependency(CacheSettingKey settingKey)
        {
            CacheSetting cacheSetting = GetCacheSetting(settingKey);
            if (cacheSetting != null)
            {
                string depPath = GetDependencyFilePath(cacheSetting);
                string ret = string.Empty;

                if (System.IO.File.Exists(depPath))
                {
                    using (StreamReader sr = new StreamReader(depPath))
                    {
                        ret = sr.ReadToEnd();
                        sr.Close();
                    }
                }

                return ret;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Writes a line to the dependency file or its .log companion and returns the dependency
        /// file path whatever happened.
        /// </summary>
        public string UpdateCacheDependencyLogging(CacheSetting cacheSetting, bool cacheSuccessful, int recordCount)
        {
            string depPath = GetDependencyFilePath(cacheSetting);

            bool fileExists = System.IO.File.Exists(depPath);
            string logPath = depPath;
            // The first successful write for a setting with CreateDependency goes into the .dep
            // file itself and so creates it; once it exists, or for failed caches or settings
            // without dependencies, lines go to a file with the same name ending in .log.
            if (fileExists || !(cacheSetting.CreateDependency) || !cacheSuccessful)
            {
                //Logs to current cache server
                logPath = logPath.Replace(System.IO.Path.GetExtension(logPath), ".log");
            }
            // A line is written either to create a missing dependency file or because logging is
            // on; a setting with neither gets no file at all.
            if ((!fileExists && cacheSetting.CreateDependency) || (cacheSetting.LoggingEnabled))
            {
                try
                {
                    using (System.IO.StreamWriter sw = new StreamWriter(logPath, true))
                    {
                        // Tab-separated fields: UTC time, machine name, working set, AppDomain
                        // name, record count and whether the cache write succeeded.
                        sw.WriteLine(DateTime.UtcNow.ToString() + "\t" + Environment.MachineName + "\t" + Environment.WorkingSet.ToString() + "\t" + AppDomain.CurrentDomain.FriendlyName + "\t" + recordCount.ToString() + "\t" + cacheSuccessful.ToString());

                        sw.Close();
                    }
                }
                catch { }
            }

            if (!fileExists && cacheSetting.CreateDependency)
            {
                // Waits 200 ms after the dependency file is first created, before SetCachedObject
                // builds a CacheDependency on it with a start time of DateTime.Now.
                System.Threading.Thread.Sleep(200);
            }

            return depPath;
        }
        #endregion

        /// <summary>
        /// BCrypt picks a random salt and stores it inside the returned hash, so the same password
        /// gives a different string on each call and can only be checked with VerifyPassword.
        /// </summary>
        public static string HashPassword(string password)
        {
            string salt = BCrypt.Net.BCrypt.GenerateSalt();
            return BCrypt.Net.BCrypt.HashPassword(password, salt); 
        }

        /// <summary>
        /// An empty salt is replaced with a new one and handed back through ref, so a caller that
        /// keeps it can hash the same password again to the same result.
        /// </summary>
        public static string HashPassword(string password, ref string salt)
        {
            if (string.IsNullOrEmpty(salt))
            {
                salt = BCrypt.Net.BCrypt.GenerateSalt();
            }
            return BCrypt.Net.BCrypt.HashPassword(password, salt);
        }

        /// <summary>
        /// Tries BCrypt first, then compares against the uppercase hex SHA1 digest that
        /// FormsAuthentication produces, so stored values in either format are accepted.
        /// </summary>
        public static bool VerifyPassword(string password, string storedPassword)
        {
            bool success = false;

            try
            {
                // A stored value that is not a BCrypt hash can make Verify throw; that counts as a
                // mismatch and the SHA1 comparison is tried next.
                success = BCrypt.Net.BCrypt.Verify(password, storedPassword);
            }
            catch (Exception)
            {
                success = false;
            }

            if (!success)
            {
                // This comparison is an exact, case-sensitive string match with the stored value.
                success = (FormsAuthentication.HashPasswordForStoringInConfigFile(password, "SHA1") == storedPassword);
            }

            return success;
        }

        /// <summary>
        /// Turns XML text back into an object of the given type; the Hashtable case mirrors the
        /// list-of-entries form that SerializeToDoc writes.
        /// </summary>
        public Object Deserialize(string doc, Type type)
        {
            bool isHashTable = false;

            if (type == typeof(Hashtable))
            {
                // XmlSerializer cannot handle Hashtable, so the XML is read as
                // List<DictionaryEntry> and rebuilt into a Hashtable below.
                type = typeof(List<DictionaryEntry>);
                isHashTable = true;
            }

            Object o = null;
            XmlTextReader xr = new XmlTextReader(doc, XmlNodeType.Document, null);
            // With no resolver, external entities and DTDs in the text are not fetched.
            xr.XmlResolver = null;
            XmlSerializer xs = new XmlSerializer(type);

            // If the root element does not match the type, o stays null instead of an exception
            // being thrown.
            if (xs.CanDeserialize(xr))
            {
                o = xs.Deserialize(xr);
            }

            if (isHashTable)
            {
                List<DictionaryEntry> table = (List<DictionaryEntry>)o;

                Hashtable hashTable = new Hashtable();
                // Duplicate keys in the list make Hashtable.Add throw.
                table.ForEach(d => { hashTable.Add(d.Key, d.Value); });
                o = hashTable;
            }

            return o;
        }

        /// <summary>
        /// Accepts either a string or a Stream; anything that is not a string is read with the as
        /// Stream cast.
        /// </summary>
        public static object Deserialize(object xml, Type type, Type overrideType)
        {
            Object o = null;
            XmlTextReader xr = null;

            if (xml.GetType() == typeof(string))
            {
                xr = new XmlTextReader(xml as String, XmlNodeType.Document, null);
            }
            else // Stream
            {
                xr = new XmlTextReader(xml as Stream);
            }

            xr.XmlResolver = null;

            XmlSerializer xs = null;

            if (overrideType != null)
            {
                // With overrideType set, both types are serialized with Xmlns turned off through
                // attribute overrides.
                XmlAttributes xmlAttrs = new XmlAttributes();
                XmlAttributeOverrides xOver = new XmlAttributeOverrides();
                xmlAttrs.Xmlns = false;
                xOver.Add(type, xmlAttrs);

                if (overrideType != null)
                {
                    xOver.Add(overrideType, xmlAttrs);
                }

                xs = new XmlSerializer(type, xOver);
            }
            else
            {
                xs = new XmlSerializer(type);
            }

            // A root element that does not match leaves the result null instead of throwing.
            if (xs.CanDeserialize(xr))
            {
                o = xs.Deserialize(xr);
            }

            return o;
        }

        public static StringBuilder Serialize(Object o)
        {
            XmlSerializer xs = null;

            StringBuilder output = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            // Leaves out the XML declaration, so the output can be embedded in other XML.
            settings.OmitXmlDeclaration = true;
            XmlWriter xw = XmlWriter.Create(output, settings);

            xs = new XmlSerializer(o.GetType());
            xs.Serialize(xw, o);

            xw.Flush();
            xw.Close();

            return output;
        }

        public static XmlDocument SerializeToDoc(Object o)
        {
            XmlSerializer xs = null;

            // Hashtables are turned into List<DictionaryEntry> because XmlSerializer cannot write
            // them; Deserialize reverses this.
            if (o is Hashtable)
            {
                List<DictionaryEntry> list = new List<DictionaryEntry>();
                Hashtable table = (Hashtable)o;
                // The foreach casts each key to string, so a Hashtable with non-string keys throws
                // InvalidCastException here.
                foreach (string key in table.Keys)
                {
                    list.Add(new DictionaryEntry(key, table[key]));
                }

                o = list;
            }


            MemoryStream ms = new MemoryStream();
            xs = new XmlSerializer(o.GetType());

            XmlTextWriter xw = new XmlTextWriter(ms, Encoding.UTF8);

            xs.Serialize(xw, o);

            XmlDocument retDoc = new XmlDocument();

            // The memory stream is rewound after serializing so the XmlDocument can load what was
            // just written.
            xw.BaseStream.Position = 0;

            retDoc.Load(xw.BaseStream);

            return retDoc;
        }

        /// <summary>
        /// Maps each public property name that has a MetaDataAttribute to that attribute, taking
        /// the first one found; attributes from base declarations are not looked up.
        /// </summary>
        public Hashtable MetaDataProperties(BaseObject obj)
        {
            Hashtable mapping = new Hashtable();
            PropertyInfo[] properties = obj.GetType().GetProperties();

            foreach (PropertyInfo p in properties)
            {
                Object[] attributes = p.GetCustomAttributes(typeof(MetaDataAttribute), false);
                if ((attributes.Length > 0))
                {
                    MetaDataAttribute att = (MetaDataAttribute)attributes[0];
                    mapping.Add(p.Name, att);
                }
            }

            return mapping;
        }

        public MetaDataValueList LoadBulkMetaData(Type objType, PropertyInfo p)
        {
            // The property must have a MetaDataAttribute, or indexing [0] throws.
            MetaDataAttribute att = (MetaDataAttribute)(p.GetCustomAttributes(typeof(MetaDataAttribute), false))[0];
            MetaDataService metaDataService = new MetaDataService(_token);

            MetaDataValueList _mdValues = metaDataService.List(ObjectTypeFromTypeString(objType.ToString()), att.MetaDataElementKey);

            return _mdValues;
        }

        /// <summary>
        /// Copies stored system metadata values into the object's attributed properties, creating
        /// any missing metadata elements on the way.
        /// </summary>
        public void LoadSystemMetaData(BaseObject obj)
        {
            if ((_token != null) && (MetaDataProperties(obj).Count > 0))
            {
                MetaDataService metaDataService = new MetaDataService(_token);
                MetaDataValueList _mdValues = metaDataService.ValueList(obj.SID, ObjectTypeFromTypeString(obj.GetType().ToString()), true);

                foreach (DictionaryEntry de in MetaDataProperties(obj))
                {
                    // Matches a stored value to a property by element key, ignoring case.
                    MetaDataValue mdv = _mdValues.Find(v => v.ElementSid.Equals(((MetaDataAttribute)de.Value).MetaDataElementKey, StringComparison.InvariantCultureIgnoreCase));
                    PropertyInfo pi = (obj.GetType()).GetProperty(de.Key.ToString());

                    // A missing element is inserted into the store as a system text-box string
                    // element, and a new placeholder value is added to the list so the object
                    // stays in step with the store.
                    if (mdv == null)
                    {
                        MetaDataElement element = new MetaDataElement();
                        element.SID = ((MetaDataAttribute)de.Value).MetaDataElementKey;
                        element.ControlType = MetaDataControlType.TextBox;
                        element.Label = pi.Name;
                        element.ObjectType = ObjectTypeFromTypeString(obj.GetType().ToString());
                        element.DataType = DataType.String;
                        element.IsSystem = true;

                        metaDataService.InsertElement(element);

                        mdv = new MetaDataValue();
                        mdv.Ordinal = 0;
                        mdv.ObjectType = element.ObjectType;
                        mdv.Label = element.Label;
                        mdv.DataType = element.DataType;
                        mdv.ControlType = element.ControlType;
                        mdv.IsNew = true;
                        mdv.ElementSid = element.SID;
                        _mdValues.Add(mdv);
                    }

                    mdv.OwnerSid = obj.SID;
                    mdv.IsSystem = true;
                    Object o = mdv.Value;
                    if (mdv.Value != null)
                    {
                        // Null values and empty strings leave the property unchanged; everything
                        // else is converted to the property's type.
                        if ((o.GetType() != typeof(string)) || ((o.GetType() == typeof(string)) && ((string)o != String.Empty)))
                        {
                            if (pi.PropertyType == typeof(DateTime))
                            {
                                // Dates are parsed with en-US formats, so a stored month/day
                                // string is read the same way whatever the server culture.
                                o = Convert.ChangeType(o, pi.PropertyType, new System.Globalization.CultureInfo("en-us").DateTimeFormat);
                            }
                            else
                            {
                                o = Convert.ChangeType(o, pi.PropertyType);
                            }
                            pi.SetValue(obj, o, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes each attributed property of the object back as a system metadata value, inserting
        /// elements and values that do not exist yet.
        /// </summary>
        public void SaveSystemMetaData(BaseObject obj)
        {
            if (_token != null)
            {
                Hashtable mdProp = MetaDataProperties(obj);
                if (mdProp.Count > 0)
                {
                    MetaDataService metaDataService = new MetaDataService(_token);
                    // Uses the metadata list already on the object when there is one, and
                    // otherwise an empty list built for its SID and type.
                    MetaDataValueList _mdValues = obj.MetaData;
                    if (_mdValues == null)
                    {
                        _mdValues = metaDataService.EmptyValueList(obj.SID, ObjectTypeFromTypeString(obj.GetType().ToString()), true);
                    }

                    foreach (DictionaryEntry de in mdProp)
                    {
                        MetaDataValue mdv = _mdValues.Find(v => v.ElementSid.Equals(((MetaDataAttribute)de.Value).MetaDataElementKey, StringComparison.InvariantCultureIgnoreCase));
                        PropertyInfo pi = (obj.GetType()).GetProperty(de.Key.ToString());

                        if (mdv == null)
                        {
                            MetaDataElement element = new MetaDataElement();
                            element.SID = ((MetaDataAttribute)de.Value).MetaDataElementKey;
                            element.ControlType = MetaDataControlType.TextBox;
                            element.Label = pi.Name;
                            element.ObjectType = ObjectTypeFromTypeString(obj.GetType().ToString());
                            element.DataType = DataType.String;
                            element.IsSystem = true;

                            metaDataService.InsertElement(element);

                            mdv = new MetaDataValue();
                            mdv.Ordinal = 0;
                            mdv.ObjectType = element.ObjectType;
                            mdv.Label = element.Label;
                            mdv.DataType = element.DataType;
                            mdv.ControlType = element.ControlType;
                            mdv.OwnerSid = obj.SID;
                            mdv.IsNew = true;
                            mdv.ElementSid = element.SID;
                            _mdValues.Add(mdv);
                        }

                        mdv.Value = pi.GetValue(obj, null);
                        if (pi.PropertyType == typeof(DateTime))
                        {
                            // DateTime values are stored as "yyyy-MM-dd HH:mm", so seconds are
                            // lost: 14:05:59 is saved as 14:05.
                            mdv.Value = ((DateTime)mdv.Value).ToString("yyyy-MM-dd HH:mm"); 
                        }
                        if (mdv.IsNew)
                        {
                            metaDataService.Insert(mdv);
                            // An empty value is not stored, so it stays new until a value is inserted.
                            mdv.IsNew = mdv.Value == null || (string)mdv.Value == string.Empty;
                        }
                        else
                        {
                            // Values already in the store are updated in place.
                            metaDataService.Update(mdv);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With PublishStatus.NA the status filter is skipped, so any publish mode matches.
        /// </summary>
        public bool CheckPermissions(ObjectType objtype, string object_sid, PermissionType permissiontype)
        {
            return CheckPermissions(objtype, object_sid, permissiontype, PublishStatus.NA);
        }

        /// <summary>
        /// True when any cached permission row belongs to the given role.
        /// </summary>
        public bool CheckPermissions(string role_sid)
        {
            VerifyPermissionsCache();

            UserPermissionList userPermissions = GetPermissions();
            return userPermissions.Exists(p => p.RoleSID == role_sid);
        }

        /// <summary>
        /// Checks the user's own permission rows first, then falls back to the duplicate-permission
        /// list from the in-process cache, which may not exist.
        /// </summary>
        public bool CheckQuestionPermissions(string role_sid)
        {
            VerifyPermissionsCache();

            UserPermissionList userPermissions = GetPermissions();
            if (userPermissions.Exists(p => p.RoleSID == role_sid))
            {
                return true;
            }
            else
            {
                userPermissions = GetDuplicatePermissions();
                if (userPermissions == null)
                {
                    return false;
                }

                return userPermissions.Exists(p => p.RoleSID == role_sid);
            }
        }

        /// <summary>
        /// Returns the largest single Permissions value among matching rows, not their OR: rows
        /// with 3 and 4 give 4. The status overload below would give 3 | 4 = 7.
        /// </summary>
        public int GetPermissions(ObjectType objtype, string object_sid)
        {
            int _permission = 0;
            VerifyPermissionsCache();

            // A row matches the object if its OwnerSID is the object's SID, is empty (meaning
            // every object of the type), or equals the fixed GUID literal.
            List<UserPermission> permList = GetPermissions().Where(p => p.ObjectType == objtype && (p.OwnerSID == object_sid || p.OwnerSID == "" || p.OwnerSID.Equals("BB6CB26B-D179-4763-B2CB-69D107DFD1D8", StringComparison.InvariantCultureIgnoreCase))).OrderByDescending(p => p.Permissions).ToList();

            if (permList != null && permList.Count > 0)
            {
                _permission = permList.First().Permissions;
            }

            return _permission;
        }

        /// <summary>
        /// ORs together the flags of every row that matches the object and whose mode is the given
        /// status or Any; no match gives 0.
        /// </summary>
        public int GetPermissions(ObjectType objtype, string object_sid, PublishStatus status)
        {
            int _permission = 0;
            VerifyPermissionsCache();

            List<UserPermission> permList = GetPermissions().Where(p => p.ObjectType == objtype && (p.OwnerSID == object_sid || p.OwnerSID == "" || p.OwnerSID.Equals("BB6CB26B-D179-4763-B2CB-69D107DFD1D8", StringComparison.InvariantCultureIgnoreCase)) && (p.Mode == status || p.Mode == PublishStatus.Any)).ToList();

            if (permList != null)
            {
                foreach (UserPermission perm in permList)
                {
                    _permission |= perm.Permissions;
                }
            }

            return _permission;
        }

        public bool CheckPermissions(ObjectType objtype, string object_sid, PermissionType permissiontype, PublishStatus status)
        {
            return CheckPermissions(objtype, object_sid, permissiontype, status, null);
        }

        /// <summary>
        /// This overload does not filter on publish mode. Passing a list skips the cache refresh,
        /// so one list can be checked against many objects.
        /// </summary>
        public bool CheckPermissions(ObjectType objtype, string object_sid, PermissionType permissiontype, UserPermissionList permissions)
        {
            if (permissions == null)
            {
                VerifyPermissionsCache();
                permissions = GetPermissions();
            }

            // Matches if any flag is shared: Permissions 5 (binary 101) with a requested type of 4
            // passes, but with 2 it fails.
            return permissions.Exists(p => (
                        p.ObjectType == objtype
                        && (p.OwnerSID == object_sid || p.OwnerSID == "" || p.OwnerSID.Equals("BB6CB26B-D179-4763-B2CB-69D107DFD1D8", StringComparison.InvariantCultureIgnoreCase))
                        && ((p.Permissions & (int)permissiontype) != 0)));
        }

        public bool CheckPermissions(ObjectType objtype, string object_sid, PermissionType permissiontype, PublishStatus status, UserPermissionList permissions)
        {
            // A null list means the current user's cached permissions, refreshed first if they are
            // stale.
            if (permissions == null)
            {
                VerifyPermissionsCache();
                permissions = GetPermissions();
            }

            return permissions.Exists(p => (
                        p.ObjectType == objtype
                        && (p.OwnerSID == object_sid || p.OwnerSID == "" || p.OwnerSID.Equals("BB6CB26B-D179-4763-B2CB-69D107DFD1D8", StringComparison.InvariantCultureIgnoreCase))
                        && (p.Mode == status || p.Mode == PublishStatus.Any || status == PublishStatus.NA)
                        && ((p.Permissions & (int)permissiontype) != 0)));
        }

        /// <summary>
        /// No owner filter: true if the user holds the flag on any object of the type in a matching
        /// mode.
        /// </summary>
        public bool CheckPermissions(ObjectType objtype, PermissionType permissiontype, PublishStatus status)
        {
            VerifyPermissionsCache();

            return GetPermissions().Exists(p => ((
                    p.ObjectType == objtype
                    && (p.Mode == status || p.Mode == PublishStatus.Any)
                    && (p.Permissions & (int)permissiontype) != 0)));
        }

        public bool CheckPermissions(ObjectType objtype, PermissionType permissiontype)
        {
            VerifyPermissionsCache();

            return GetPermissions().Exists(p => (
                        p.ObjectType == objtype
                        && ((p.Permissions & (int)permissiontype) != 0)));
        }

        /// <summary>
        /// True if any permission row of any type carries an overlapping flag.
        /// </summary>
        public bool CheckPermissions(PermissionType permissiontype)
        {
            VerifyPermissionsCache();

            return GetPermissions().Exists(p => ((p.Permissions & (int)permissiontype) != 0));
        }

        /// <summary>
        /// Rebuilds the cached permissions through the role service when there is no cache
        /// timestamp or it is older than the token's login, so a fresh login always gets fresh
        /// permissions; this needs a token.
        /// </summary>
        private void VerifyPermissionsCache()
        {
            Token t = _token;
            Object oCacheDate = GetCachedObject(CacheSettingKey.UserPermissionsCacheDate);

            if (oCacheDate == null || (DateTime)oCacheDate < t.LoginDate)
            {
                Role.RoleService rs = new Role.RoleService(_token);
                rs.CachePermissions();
            }
        }

        /// <summary>
        /// Reads the user's permissions as a JSON list from Redis under "&lt;lower-case
        /// DataID&gt;.&lt;UserID&gt;.userpermissions".
        /// </summary>
        private UserPermissionList GetPermissions()
        {
            try
            {
                IDatabase cache = GetRedisDB();
                string value;
                new StreamMessageConverter();

                value = cache.StringGet(_token.DataID.ToLowerInvariant() + "." + _token.UserID + ".userpermissions");

                UserPermissionList list = new UserPermissionList();
                // A missing or empty Redis value gives an empty list, which makes every check
                // fail; the in-process cache is used only when Redis throws.
                if (!string.IsNullOrEmpty(value))
                {
                    List<UserPermission> up = JsonConvert.DeserializeObject<List<UserPermission>>(value);
                    list.AddRange(up);
                }

                return list;
            }
            catch (Exception ex)
            {
                // Redis errors are logged, not thrown, and the read falls back to the in-process
                // cache, which can return null.
                LogError(ex);
            }

            return (UserPermissionList)GetCachedObject(CacheSettingKey.UserPermissions);
        }

        private UserPermissionList GetDuplicatePermissions()
        {
            return (UserPermissionList)GetCachedObject(CacheSettingKey.DuplicateUserPermissions);
        }

        /// <summary>
        /// Same read as GetPermissions, but it refreshes a stale cache first and is public, for
        /// callers that want the whole list.
        /// </summary>
        public UserPermissionList GetUserPermissionsList()
        {
            VerifyPermissionsCache();

            try
            {
                IDatabase cache = GetRedisDB();
                string value;
                new StreamMessageConverter();

                value = cache.StringGet(_token.DataID.ToLowerInvariant() + "." + _token.UserID + ".userpermissions");

                UserPermissionList list = new UserPermissionList();
                if (!string.IsNullOrEmpty(value))
                {
                    List<UserPermission> up = JsonConvert.DeserializeObject<List<UserPermission>>(value);
                    list.AddRange(up);
                }

                return list;
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            return (UserPermissionList)GetCachedObject(CacheSettingKey.UserPermissions);
        }

        public string ObjectName(Token token, string object_sid, string object_type_name)
        {
            return ObjectName(token, object_sid, object_type_name, null);
        }

        /// <summary>
        /// Looks up a display name in the VW_OBJECT_NAME view; when query_name is given it is
        /// matched on QUERY_STR and object_type_name is ignored.
        /// </summary>
        public string ObjectName(Token token, string object_sid, string object_type_name, string query_name)
        {
            DataService ds = new DataService(token);
            ds.Provider.AddParameter("@object_guid", DbType.Guid, object_sid);
            string sql = string.Empty;

            if (query_name != null)
            {
                ds.Provider.AddParameter("@query", DbType.String, query_name);
                sql = "SELECT OBJECT_NAME FROM VW_OBJECT_NAME WHERE OBJECT_GUID = @object_guid AND QUERY_STR = @query";
            }
            else
            {
                ds.Provider.AddParameter("@object_type", DbType.String, object_type_name);
                sql = "SELECT OBJECT_NAME FROM VW_OBJECT_NAME WHERE OBJECT_GUID = @object_guid AND OBJECT_TYPE = @object_type";
            }

            // Returns whatever GetSingleItem gives for the first result.
            return ds.Provider.GetSingleItem(sql);
        }

        /// <summary>
        /// Maps a full type name, as Type.ToString gives it, to an ObjectType. Both contact type
        /// names map to Contact, and any other name gives Unknown, never the System starting value.
        /// </summary>
        public ObjectType ObjectTypeFromTypeString(string t)
        {
            ObjectType objType = ObjectType.System;

            switch (t)
            {
                case "Obvetro.Workflow.AppService.Process":
                    {
                        objType = ObjectType.Process;
                        break;
                    }
                case "Obvetro.Workflow.AppService.FormBuilder.Form":
                    {
                        objType = ObjectType.Form;
                        break;
                    }
                case "Obvetro.Workflow.AppService.ContactProfile":
                    {
                        objType = ObjectType.Contact;
                        break;
                    }
                case "Obvetro.Workflow.AppService.Contact":
                    {
                        objType = ObjectType.Contact;
                        break;
                    }
                case "Obvetro.Workflow.AppService.Category":
                    {
                        objType = ObjectType.Category;
                        break;
                    }
                case "Obvetro.Workflow.AppService.Group":
                    {
                        objType = ObjectType.Group;
                        break;
                    }
                case "Obvetro.Workflow.AppService.ReportBuilder":
                    {
                        objType = ObjectType.Report;
                        break;
                    }
                case "Obvetro.Workflow.AppService.Role":
                    {
                        objType = ObjectType.Role;
                        break;
                    }
                case "Obvetro.Workflow.AppService.BizTime":
                    {
                        objType = ObjectType.BizTime;
                        break;
                    }
                case "Obvetro.Workflow.AppService.Holiday":
                    {
                        objType = ObjectType.Holiday;
                        break;
                    }
                case "Obvetro.Workflow.AppService.EmailMonitor":
                    {
                        objType = ObjectType.EmailMonitor;
                        break;
                    }
                default:
                    {
                        return ObjectType.Unknown;
                    }
            }

            return objType;
        }

        internal Type GetTypeFromTypeStringName(string typename)
        {
            // Exact, case-sensitive names; "BaseTask" and "Task" both map to Task.
            if (typename == "Instance")
            {
                return typeof(Instance);
            }
            else if (typename == "InstanceTask")
            {
                return typeof(InstanceTask);
            }
            else if (typename == "BaseTask" || typename == "Task")
            {
                return typeof(Task);
            }
            else if (typename == "Process")
            {
                return typeof(Process);
            }
            else if (typename == "InstanceRecipientTask")
            {
                return typeof(InstanceRecipientTask);
            }
            else if (typename == "InstanceTaskData")
            {
                return typeof(InstanceTaskData);
            }
            else if (typename == "Category")
            {
                return typeof(Category);
            }
            else
            {
                // Any name that is not matched, including null, resolves to ContactProfile.
                return typeof(ContactProfile);
            }
        }

        /// <summary>
        /// Works out the database column name behind a property of an entity type from
        /// DBColumnAttribute and naming rules.
        /// </summary>
        public string GetSQLAttributeFromProperty(Type baseType, string propertyName)
        {
            string attrString = "";

            if (propertyName == "ID")
            {
                // For ID, the column prefix comes from the DBColumn attribute on the type, or on
                // its base class when that base is not BaseObject, and "_ID" is added. That
                // attribute must be present.
                if (baseType.BaseType.Name != "BaseObject")
                {
                    attrString += ((DBColumnAttribute)baseType.BaseType.GetCustomAttributes(typeof(DBColumnAttribute), false)[0]).DBColName + "_ID";
                }
                else
                {
                    attrString += ((DBColumnAttribute)baseType.GetCustomAttributes(typeof(DBColumnAttribute), false)[0]).DBColName + "_ID";
                }
            }
            else if (propertyName == "SID")
            {
                // For SID the name is built rather than read from an attribute: a type named
                // Widget that derives straight from BaseObject gives "WIDGET_GUID".
                if (baseType.BaseType.Name != "BaseObject")
                {
                    attrString += baseType.BaseType.Name.ToUpper() + "_GUID";
                }
                else
                {
                    attrString += baseType.Name.ToUpper() + "_GUID";
                }
            }
            else
            {
                // Any other property must exist and carry a DBColumnAttribute, or this line
                // throws.
                attrString += ((DBColumnAttribute)baseType.GetProperty(propertyName).GetCustomAttributes(typeof(DBColumnAttribute), false)[0]).DBColName;
            }

            return attrString;
        }

        /// <summary>
        /// Sorts a property into one of three SQL type names, with ID and SID hard-wired.
        /// </summary>
        public string GetSQLDataTypeFromProperty(Type baseType, string propertyName)
        {
            if (propertyName == "ID")
            {
                return "Numeric";
            }
            else if (propertyName == "SID")
            {
                return "String";
            }

            string t = baseType.GetProperty(propertyName).PropertyType.Name;

            if (t == "DateTime")
            {
                return t;
            }
            else if (t.ToLower().StartsWith("int"))
            {
                return "Numeric";
            }
            else
            {
                return "String";
            }
        }

        /// <summary>
        /// Stamps modified_date and modified_by on any table's row; the table and key column names
        /// go into the SQL text, while the values are parameters.
        /// </summary>
        public void SetModifiedDate(string tableName, DateTime mod_date, string pk_column_name, string sid)
        {
            string sql = "update " + tableName + " set modified_date = @mod_date, modified_by = @mod_by where " + pk_column_name + " = @sid";
            try
            {
                // Names must be identifier-like: the table may include dots, as in "dbo.process",
                // but the key column may not. A name with a space or a quote makes the method
                // return without doing anything.
                if (!Regex.IsMatch(tableName ?? "", @"^[A-Za-z_][A-Za-z0-9_\.]*$") || !Regex.IsMatch(pk_column_name ?? "", @"^[A-Za-z_][A-Za-z0-9_]*$"))
                {
                    return;
                }

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@mod_date", DbType.DateTime, mod_date);
                ds.Provider.AddParameter("@mod_by", DbType.Guid, _token.UserID);
                ds.Provider.AddParameter("@sid", DbType.Guid, sid);
                // Needs a token for modified_by; any failure, including a database error, is
                // swallowed.
                ds.Provider.ExecuteNonQuery(sql);
            }
            catch
            { }
        }

        /// <summary>
        /// Static, so callers without a service instance can record history with any token.
        /// </summary>
        public static void LogHistory(Token t, BaseObject o, ObjectHistoryAction action)
        {
            ObjectHistoryService ohs = new ObjectHistoryService(t);
            ohs.LogHistory(o, action);
        }

        /// <summary>
        /// Handles error via settings in the config file
        /// </summary>
        public void LogError(Exception oError)
        {
            // bubble=false asks the logger not to rethrow.
            ExceptionLogger el = new ExceptionLogger(_token);
            el.LogError(oError, false);
        }

        /// <summary>
        /// Handles error via settings in the config file
        /// </summary>
        public void LogError(Exception oError, string info)
        {
            ExceptionLogger el = new ExceptionLogger(_token);
            el.LogError(oError, info, false);
        }

        /// <summary>
        /// Handles error via settings in the config file
        /// </summary>
        public void LogError(Exception oError, string info, bool bubble)
        {
            ExceptionLogger el = new ExceptionLogger(_token);
            el.LogError(oError, info, bubble);
        }

        /// <summary>
        /// Appends one line to a file in the application base directory, and only when debug_logs
        /// is on; write errors are ignored.
        /// </summary>
        public void DebugMesssage(string msg, string fileName)
        {
            if (debuglogs)
            {
                try
                { 
                    System.IO.StreamWriter sw = new System.IO.StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName), true);
                    sw.WriteLine(msg);
                    sw.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Same as DebugMesssage but always writes, whatever the debug flag says.
        /// </summary>
        public void WriteDebugMesssage(string msg, string fileName)
        {
            try
            {
                System.IO.StreamWriter sw = new System.IO.StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName), true);
                sw.WriteLine(msg);
                sw.Close();
            }
            catch { }
        }

        public void SendEmail(EmailFormat format, string email_address, string subj, string body)
        {
            SendEmail(format, email_address, subj, body, null, null, null, null);
        }

        public void SendEmailWithAttachments(EmailFormat format, string email_address, string subj, string body, string from_address, object attachments)
        {
            // Sends asynchronously unless the subject contains "reminder" in any case, so "Task
            // Reminder" is sent synchronously.
            SendEmail(format, email_address, subj, body, null, from_address, null, (subj.IndexOf("reminder", StringComparison.OrdinalIgnoreCase) == -1), null, attachments);
        }

        public void SendEmail(EmailFormat format, string email_address, string subj, string body, AlternateView view)
        {
            SendEmail(format, email_address, subj, body, null, null, null, view);
        }

        public void SendEmail(EmailFormat format, string email_address, string subj, string body, string cc)
        {
            SendEmail(format, email_address, subj, body, cc, null, null, null);
        }

        /// <summary>
        /// Records one send attempt in EMAIL_HISTORY; calls with no recipient string are not
        /// recorded.
        /// </summary>
        private void LogEmail(string email_address, string subj, string body, string cc, string from, bool success, string error)
        {
            if (!string.IsNullOrEmpty(email_address))
            {
                DataService ds = new DataService(_token);
                string sql = "INSERT INTO EMAIL_HISTORY\r\n                          (EMAIL_GUID, EMAIL_TO, EMAIL_CC, EMAIL_FROM, EMAIL_SUBJ, EMAIL_BODY, SUCCESS, ERROR_MESSAGE, CREATED_DATE, CREATED_BY)\r\n                            VALUES\r\n                            (@email_guid, @email_to, @email_cc, @email_from, @email_subj, @email_body, @success, @error_message, @created_date, @created_by)";

                ds.Provider.AddParameter("@email_guid", DbType.Guid, Guid.NewGuid().ToString());
                ds.Provider.AddParameter("@email_to", DbType.String, email_address);
                ds.Provider.AddParameter("@email_cc", DbType.String, cc);
                ds.Provider.AddParameter("@email_from", DbType.String, from);
                ds.Provider.AddParameter("@email_subj", DbType.String, subj);
                ds.Provider.AddParameter("@email_body", DbType.String, body);
                // Success is stored as the text "True" or "False".
                ds.Provider.AddParameter("@success", DbType.String, success.ToString());
                ds.Provider.AddParameter("@error_message", DbType.String, error);
                ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);

                try
                {
                    ds.Provider.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    // A failed history insert is passed to the error log along with its SQL and
                    // never reaches the sender.
                    LogError(ex, sql);
                }
            }
        }

        public void SendEmail(EmailFormat format, string email_address, string subj, string body, string cc, string from, string bcc = null)
        {
            SendEmail(format, email_address, subj, body, cc, from, bcc, null);
        }

        public int SendEmail(EmailFormat format, string email_address, string subj, string body, string cc, string from, string bcc, AlternateView view)
        {
            // Same async rule as SendEmailWithAttachments: subjects containing "reminder" are sent
            // synchronously.
            return SendEmail(format, email_address, subj, body, cc, from, bcc, (subj.IndexOf("reminder", StringComparison.OrdinalIgnoreCase) == -1), view);
        }

        public int SendEmail(EmailFormat format, string email_address, string subj, string body, string cc, string from, string bcc, bool async, AlternateView view)
        {
            return SendEmail(format, email_address, subj, body, cc, from, bcc, async, view, null);
        }

        /// <summary>
        /// Builds an SMTP client from the token's data instance and hands off to the dictionary
        /// send path; returns 1 if setting up the client throws.
        /// </summary>
        public int SendEmail(EmailFormat format, string email_address, string subj, string body, string cc, string from, string bcc, bool async, AlternateView view, object attachments)
        {
            try
            {
                SmtpClient client = null;

                // Only an empty server string falls back to localhost.
                if (_token.GetDataInstance().EmailServer == string.Empty)
                {
                    client = new SmtpClient("localhost");
                }
                else
                {
                    client = new SmtpClient(_token.GetDataInstance().EmailServer);
                }

                // Apply port, credentials, and TLS settings so SMTP servers requiring authentication can deliver the message.
                ApplyEmailServerSettings(client, _token.GetDataInstance());

                // Async failures are reported through client_SendCompleted.
                client.SendCompleted += new SendCompletedEventHandler(client_SendCompleted);

                return SendEmail(client, format, email_address, subj, body, cc, from, bcc, async, view, attachments);
            }
            catch (Exception ex)
            {
                LogEmail(email_address, subj, body, cc, from, false, ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Sends through a server named in the parameters instead of the data instance's server.
        /// </summary>
        public int SendEmailAltServer(Dictionary<string, object> emailParams)
        {
            SmtpClient client = new SmtpClient(emailParams["EMAIL_ALT_SERVER_NAME"] as string);

            if (emailParams.ContainsKey("EMAIL_ALT_SERVER_PORT") && !string.IsNullOrEmpty(emailParams["EMAIL_ALT_SERVER_PORT"] as string))
            {
                // The port arrives as a string and goes through int.Parse; this method has no
                // catch, so a bad port throws to the caller.
                client.Port = int.Parse(emailParams["EMAIL_ALT_SERVER_PORT"] as string);
            }

            if (emailParams.ContainsKey("EMAIL_ALT_SERVER_USER") && !string.IsNullOrEmpty(emailParams["EMAIL_ALT_SERVER_USER"] as string))
            {
                string user = emailParams["EMAIL_ALT_SERVER_USER"] as string;
                string passwd = emailParams["EMAIL_ALT_SERVER_PASSWORD"] as string;
                client.Credentials = new NetworkCredential(user, passwd);
            }
            else
            {
                UseDefaultSmtpCredentials(client);
            }

            // The SSL value must be a boxed bool; any other type makes the cast throw.
            if (emailParams.ContainsKey("EMAIL_ALT_SERVER_SSL") && (bool)emailParams["EMAIL_ALT_SERVER_SSL"])
            {
                client.EnableSsl = true;
            }

            // Goes straight to the core send, skipping the email_sync_send check and the
            // SendCompleted handler that the token-based path adds.
            return SendEmail(client, emailParams);
        }

        // The logged-on Windows user's credentials, where the runtime has them. Mono's SmtpClient has no
        // default credentials and throws on UseDefaultCredentials = true ("Default credentials are not
        // supported"), so there the client sends without a login.
        private static void UseDefaultSmtpCredentials(SmtpClient client)
        {
            // The check looks for the Mono.Runtime type, which is present only when running on
            // Mono.
            if (Type.GetType("Mono.Runtime") == null)
            {
                client.UseDefaultCredentials = true;
            }
        }

        /// <summary>
        /// Applies a data instance's EmailPort, EmailUsername/EmailPassword and EmailUseTLS system
        /// settings to a client; a null client is ignored, and a null instance gets only the
        /// default credentials.
        /// </summary>
        public static void ApplyEmailServerSettings(SmtpClient client, DataInstance di)
        {
            if (client == null) { return; }
            if (di == null)
            {
                UseDefaultSmtpCredentials(client);
                return;
            }

            // Override the default port if the instance defines one.
            string portValue = di.GetSystemSettingValue("EmailPort");
            int port;
            // A port that is missing, not a number, or not positive leaves the client's default
            // port.
            if (!string.IsNullOrEmpty(portValue) && int.TryParse(portValue, out port) && port > 0)
            {
                client.Port = port;
            }

            // When username/password settings are present, switch client to explicit credentials (needed for authenticated SMTP servers).
            string username = di.GetSystemSettingValue("EmailUsername");
            if (!string.IsNullOrEmpty(username))
            {
                string password = di.GetSystemSettingValue("EmailPassword");
                // UseDefaultCredentials is cleared before Credentials are set, so the explicit
                // login is what gets sent.
                client.UseDefaultCredentials = false;
                client.Credentials = new NetworkCredential(username, password);
            }
            else
            {
                // Otherwise use the default credentials.
                UseDefaultSmtpCredentials(client);
            }

            // Turn on TLS if configured.
            string useTls = di.GetSystemSettingValue("EmailUseTLS");
            // Only the text "true", trimmed and in any case, turns TLS on.
            if (!string.IsNullOrEmpty(useTls) && useTls.Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                client.EnableSsl = true;
            }
        }

        // For port 465 (implicit TLS/SMTPS), .NET's SmtpClient doesn't support it.
        // Uses MailKit to send via SecureSocketOptions.SslOnConnect.
        public static void SendViaMailKit(SmtpClient netClient, MailMessage msg)
        {
            // MimeKit's explicit conversion builds a MimeMessage from the System.Net.Mail message,
            // including recipients, body and attachments.
            MimeMessage mimeMsg = (MimeMessage)msg;
            // Port 465 means TLS from the start; otherwise EnableSsl means STARTTLS, and Auto lets
            // MailKit decide.
            SecureSocketOptions secureSocketOptions =
                (netClient.Port == 465) ? SecureSocketOptions.SslOnConnect :
                (netClient.EnableSsl) ? SecureSocketOptions.StartTls :
                SecureSocketOptions.Auto;

            using (MailKit.Net.Smtp.SmtpClient mkClient = new MailKit.Net.Smtp.SmtpClient())
            {
                mkClient.Connect(netClient.Host, netClient.Port, secureSocketOptions);

                NetworkCredential creds = netClient.Credentials as NetworkCredential;
                // Logs in only when explicit network credentials with a user name are set;
                // default-credential clients connect without logging in.
                if (!netClient.UseDefaultCredentials && creds != null && !string.IsNullOrEmpty(creds.UserName))
                {
                    mkClient.Authenticate(creds.UserName, creds.Password);
                }

                mkClient.Send(mimeMsg);
                mkClient.Disconnect(true);
            }
        }

        /// <summary>
        /// Packs the separate arguments into a fresh parameter dictionary for the core send.
        /// </summary>
        public int SendEmail(SmtpClient client, EmailFormat format, string email_address, string subj, string body, string cc, string from, string bcc, bool async, AlternateView view, object attachments)
        {
            Dictionary<string, object> emailParams = GetEmptyEmailParams();

            emailParams["EMAIL_FORMAT"] = format;
            emailParams["EMAIL_TO"] = email_address;
            emailParams["EMAIL_SUBJECT"] = subj;
            emailParams["EMAIL_BODY"] = body;
            emailParams["EMAIL_CC"] = cc;
            emailParams["EMAIL_FROM"] = from;
            emailParams["EMAIL_BCC"] = bcc;
            emailParams["EMAIL_ALT_VIEW"] = view;
            emailParams["EMAIL_ASYNC"] = async;
            emailParams["EMAIL_ATTACHMENTS"] = attachments;

            return SendEmail(emailParams);
        }

        /// <summary>
        /// Same keys as GetEmptyEmailParams except EMAIL_ATTACHMENTS; the send path checks for that
        /// key before reading it.
        /// </summary>
        internal static Dictionary<string, object> _baseEmailParams = new Dictionary<string, object>
        {
            { "EMAIL_TO", null },
            { "EMAIL_CC", null },
            { "EMAIL_BCC", null },
            { "EMAIL_FROM", null },
            { "EMAIL_BODY", null },
            { "EMAIL_FORMAT", null },
            { "EMAIL_SUBJECT", null },
            { "EMAIL_ASYNC", null },
            { "EMAIL_ALT_VIEW", null }
        };

        /// <summary>
        /// Picks the data instance's SMTP server and settings, then runs the core send; setup
        /// failures are recorded in EMAIL_HISTORY and return 1.
        /// </summary>
        public int SendEmail(Dictionary<string, object> emailParams)
        {
            try
            {
                SmtpClient client = null;

                if (_token.GetDataInstance().EmailServer == string.Empty)
                {
                    client = new SmtpClient("localhost");
                }
                else
                {
                    client = new SmtpClient(_token.GetDataInstance().EmailServer);
                }

                // The email_sync_send setting lists data instances that always send synchronously;
                // the test is a case-insensitive substring match, so "d1,d2" forces DataID "D1" to
                // send synchronously.
                if (ConfigurationManager.AppSettings["email_sync_send"] != null && ConfigurationManager.AppSettings["email_sync_send"].ToLowerInvariant().Contains(_token.DataID.ToLowerInvariant()))
                {
                    emailParams["EMAIL_ASYNC"] = false;
                }

                // Apply port, credentials, and TLS settings so SMTP servers requiring authentication can deliver the message.
                ApplyEmailServerSettings(client, _token.GetDataInstance());

                client.SendCompleted += new SendCompletedEventHandler(client_SendCompleted);

                return SendEmail(client, emailParams);
            }
            catch (Exception ex)
            {
                LogEmail(emailParams["EMAIL_TO"] as string, emailParams["EMAIL_SUBJECT"] as string, emailParams["EMAIL_BODY"] as string,
                         emailParams["EMAIL_CC"] as string, emailParams["EMAIL_FROM"] as string, false, ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Builds a MailMessage from the EMAIL_* keys, sends it, and records the outcome.
        /// </summary>
        public int SendEmail(SmtpClient client, Dictionary<string, object> emailParams)
        {
            // Status return code - status 0 is okay, 1 is failure, 2 is invalid address, 3 is partially invalid addresses
            bool emailAddrOkay = false;
            bool error_caught = false;

            try
            {
                MailMessage msgMail = new MailMessage();

                string emailAddr = emailParams["EMAIL_TO"] as string;
                string[] emailArr = new string[1] { emailAddr };
                // Addresses are split on ';' and empty entries dropped, so "a@x;;b@y;" gives two
                // recipients.
                if (!string.IsNullOrEmpty(emailAddr) && (emailAddr.IndexOf(";") != -1))
                {
                    emailArr = emailAddr.Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                }

                for (int i = 0; i < emailArr.Length; i++)
                {
                    try
                    {
                        // Each bad address is recorded separately with its own error and skipped,
                        // and the rest of the list is still used.
                        msgMail.To.Add(new MailAddress(emailArr[i]));
                        emailAddrOkay = true;
                    }
                    catch (Exception ex)
                    {
                        LogEmail(emailParams["EMAIL_TO"] as string, emailParams["EMAIL_SUBJECT"] as string, emailParams["EMAIL_BODY"] as string,
                                 emailParams.ContainsKey("EMAIL_CC") ? (emailParams["EMAIL_CC"] as string) : null, emailParams["EMAIL_FROM"] as string, false, (ex.Message + " " + emailArr[i]));
                        error_caught = true;
                    }
                }

                // Sending stops with 2 only when not one To address was valid.
                if (!emailAddrOkay)
                {
                    LogEmail(emailParams["EMAIL_TO"] as string, emailParams["EMAIL_SUBJECT"] as string, emailParams["EMAIL_BODY"] as string,
                             emailParams.ContainsKey("EMAIL_CC") ? (emailParams["EMAIL_CC"] as string) : null, emailParams["EMAIL_FROM"] as string, false, "Email sending aborted due to no valid addresses");
                    return 2;
                }

                // Start CC here
                if (emailParams.ContainsKey("EMAIL_CC") && !string.IsNullOrEmpty(emailParams["EMAIL_CC"] as string))
                {
                    string emailAddrCC = emailParams["EMAIL_CC"] as string;
                    string[] emailArrCC = new string[1] { emailAddrCC };
                    if (!string.IsNullOrEmpty(emailAddrCC) && (emailAddrCC.IndexOf(";") != -1))
                    {
                        emailArrCC = emailAddrCC.Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    }

                    for (int i = 0; i < emailArrCC.Length; i++)
                    {
                        try
                        {
                            msgMail.CC.Add(new MailAddress(emailArrCC[i]));
                        }
                        catch (Exception ex)
                        {
                            LogEmail(emailParams["EMAIL_TO"] as string, emailParams["EMAIL_SUBJECT"] as string, emailParams["EMAIL_BODY"] as string,
                                     emailParams.ContainsKey("EMAIL_CC") ? (emailParams["EMAIL_CC"] as string) : null, emailParams["EMAIL_FROM"] as string, false, (ex.Message + " " + emailArrCC[i]));
                            error_caught = true;
                        }
                    }
                }

                // Start BCC here
                if (emailParams.ContainsKey("EMAIL_BCC") && !string.IsNullOrEmpty(emailParams["EMAIL_BCC"] as string))
                {
                    string emailAddrBCC = emailParams["EMAIL_BCC"] as string;
                    string[] emailArrBCC = new string[1] { emailAddrBCC };
                    if (!string.IsNullOrEmpty(emailAddrBCC) && (emailAddrBCC.IndexOf(";") != -1))
                    {
                        emailArrBCC = emailAddrBCC.Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    }

                    for (int i = 0; i < emailArrBCC.Length; i++)
                    {
                        try
                        {
                            msgMail.Bcc.Add(new MailAddress(emailArrBCC[i]));
                        }
                        catch (Exception ex)
                        {
                            LogEmail(emailParams["EMAIL_TO"] as string, emailParams["EMAIL_SUBJECT"] as string, emailParams["EMAIL_BODY"] as string,
                                     emailParams.ContainsKey("EMAIL_CC") ? (emailParams["EMAIL_CC"] as string) : null, emailParams["EMAIL_FROM"] as string, false, (ex.Message + " " + emailArrBCC[i]));
                            error_caught = true;
                        }
                    }
                }

                string from_addr = "";
                if (emailParams.ContainsKey("EMAIL_FROM") && !string.IsNullOrEmpty(emailParams["EMAIL_FROM"] as string))
                {
                    from_addr = emailParams["EMAIL_FROM"] as string;
                }
                else // If no from, use the system email
                {
                    // Without a from address the instance's system address is used and written
                    // back into the dictionary, so the history rows below show the address
                    // actually used.
                    from_addr = _token.GetDataInstance().SystemEmail;
                    emailParams["EMAIL_FROM"] = from_addr;
                }

                if (emailParams.ContainsKey("EMAIL_FROM_NAME") && !string.IsNullOrEmpty(emailParams["EMAIL_FROM_NAME"] as string))
                {
                    msgMail.From = new MailAddress(from_addr, emailParams["EMAIL_FROM_NAME"] as string);
                    // Replies go to the sender address, with the display name when one is given.
                    msgMail.ReplyToList.Add(msgMail.From);
                }
                else
                {
                    msgMail.From = new MailAddress(from_addr);
                    msgMail.ReplyToList.Add(msgMail.From);
                }
                msgMail.Subject = emailParams["EMAIL_SUBJECT"] as string;
                // The subject is HTML-decoded, so "A &amp; B" becomes "A & B"; line breaks are
                // then turned into spaces, because MailMessage rejects a subject that contains CR
                // or LF.
                msgMail.Subject = System.Net.WebUtility.HtmlDecode(msgMail.Subject);
                msgMail.Subject = msgMail.Subject.Replace('\r', ' ').Replace('\n', ' ');

                // A missing format key means HTML; when the key is present its value is cast
                // straight to EmailFormat.
                if (!emailParams.ContainsKey("EMAIL_FORMAT") || ((EmailFormat)emailParams["EMAIL_FORMAT"]) == EmailFormat.HTML)
                {
                    msgMail.IsBodyHtml = true;
                }

                // An alternate view takes the place of EMAIL_BODY; the body text is not set then.
                if (emailParams.ContainsKey("EMAIL_ALT_VIEW") && (emailParams["EMAIL_ALT_VIEW"] != null))
                {
                    msgMail.AlternateViews.Add((AlternateView)emailParams["EMAIL_ALT_VIEW"]);
                }
                else
                {
                    msgMail.Body = emailParams["EMAIL_BODY"] as string;
                }

                if (emailParams.ContainsKey("EMAIL_ATTACHMENTS") && (emailParams["EMAIL_ATTACHMENTS"] != null))
                {
                    (emailParams["EMAIL_ATTACHMENTS"] as List<Dictionary<string, string>>).ForEach(fiDict =>
                    {
                        FileStream fs = File.OpenRead(fiDict["physical_path"]);
                        msgMail.Attachments.Add(new System.Net.Mail.Attachment(fs, fiDict["formatted_filename"]));
                    });
                }

                try
                {
                    // Port 465 always goes through MailKit and is sent synchronously, whatever the
                    // async flag says.
                    if (client.Port == 465)
                    {
                        SendViaMailKit(client, msgMail);
                        msgMail.Attachments.Dispose();
                        LogEmail(emailParams["EMAIL_TO"] as string, emailParams["EMAIL_SUBJECT"] as string, emailParams["EMAIL_BODY"] as string,
                                 emailParams.ContainsKey("EMAIL_CC") ? (emailParams["EMAIL_CC"] as string) : null, emailParams["EMAIL_FROM"] as string, true, null);
                    }
                    else if (emailParams["EMAIL_ASYNC"] == null || !(bool)emailParams["EMAIL_ASYNC"])
                    {
                        client.Send(msgMail);
                        msgMail.Attachments.Dispose();

                        LogEmail(emailParams["EMAIL_TO"] as string, emailParams["EMAIL_SUBJECT"] as string, emailParams["EMAIL_BODY"] as string,
                                     emailParams.ContainsKey("EMAIL_CC") ? (emailParams["EMAIL_CC"] as string) : null, emailParams["EMAIL_FROM"] as string, true, null);
                    }
                    else
                    {
                        // The async path closes attachment streams when the send finishes and
                        // records no success here; the method returns before delivery, so its
                        // result reflects only the address checks.
                        client.SendCompleted += (s, e) => msgMail.Attachments.Dispose();
                        client.SendAsync(msgMail, null);
                    }
                }
                catch (Exception ex)
                {
                    // A send failure closes the attachments, is recorded, and returns 1.
                    msgMail.Attachments.Dispose();
                    LogEmail(emailParams["EMAIL_TO"] as string, emailParams["EMAIL_SUBJECT"] as string, emailParams["EMAIL_BODY"] as string,
                             emailParams.ContainsKey("EMAIL_CC") ? (emailParams["EMAIL_CC"] as string) : null, emailParams["EMAIL_FROM"] as string, false, ex.Message);
                    return 1;
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
                LogEmail(emailParams["EMAIL_TO"] as string, emailParams["EMAIL_SUBJECT"] as string, emailParams["EMAIL_BODY"] as string,
                         emailParams.ContainsKey("EMAIL_CC") ? (emailParams["EMAIL_CC"] as string) : null, emailParams["EMAIL_FROM"] as string, false, ex.Message);
                return 1;
            }

            return (error_caught ? 3 : 0);
        }

        /// <summary>
        /// Records failed or cancelled async sends. A MailMessage in the user state is recorded in
        /// EMAIL_HISTORY; without one the error is passed to the error log.
        /// </summary>
        public void client_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Cancelled || (e.Error != null))
                {
                    if (e.UserState != null)
                    {
                        MailMessage m = (MailMessage)e.UserState;
                        if (e.Error != null)
                        {
                            LogEmail(m.To.ToString(), m.Subject, m.Body, m.CC.ToString(), m.From.ToString(), false, e.Error.Message);
                        }
                        else // Cancelled
                        {
                            LogEmail(m.To.ToString(), m.Subject, m.Body, m.CC.ToString(), m.From.ToString(), false, "Cancelled");
                        }
                    }
                    else
                    {
                        LogError(e.Error);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Renames filter fields to database columns through FieldMapper and sets their value
        /// types; guid fields are switched to an "in" comparison. The list is changed in place and
        /// the same list is returned.
        /// </summary>
        protected virtual List<Filter> MapFilters(List<Filter> filterList, string mappingObject)
        {
            filterList.ForEach(f =>
            {
                FieldMapping mfm = FieldMapper.GetMatch(mappingObject, f.Field);

                if (mfm != null)
                {
                    f.Field = mfm.ColumnName;
                    f.Data.Type = mfm.ValType;

                    if (f.Data.Type == "guid")
                    {
                        f.Data.Comparison = "in";
                    }
                }
            });

            return filterList;
        }

        /// <summary>
        /// Screens sort and direction values before they are used in SQL: sort must be at most 40
        /// characters with no parentheses, and dir must be ASC or DESC in any case. Empty values
        /// pass, and anything else throws instead of returning false.
        /// </summary>
        public static bool VerifySQLParams(string sort, string dir)
        {
            if (!string.IsNullOrEmpty(sort))
            {
                if (sort.Length > 40 || sort.Contains(")") || sort.Contains("("))
                {
                    throw new Exception("Invalid parameter sort: " + sort);
                }
            }

            if (!string.IsNullOrEmpty(dir) && ((dir.ToUpper() != "ASC") && (dir.ToUpper() != "DESC")))
            {
                throw new Exception("Invalid parameter dir: " + dir);
            }

            return true;
        }

        /// <summary>
        /// Replaces each regex match in the text, read as a UTC date-time, with that time shown in
        /// the given time zone.
        /// </summary>
        public string LocalizeDatesInText(string sOriginalText, string sTimeZone, Regex sDateRegEx)
        {
            return sDateRegEx.Replace(sOriginalText, m =>
                            {
                                TimeZoneInfo tzDefault = System.TimeZoneInfo.FindSystemTimeZoneById(sTimeZone);
                                // Parsing uses the current culture; a match it cannot read throws
                                // FormatException and stops the whole replacement.
                                DateTime converted = DateTime.Parse(m.Value);

                                if (converted != DateTime.MinValue)
                                {
                                    // A value at exactly midnight is treated as a plain date and
                                    // shown as a short date with no zone conversion; any other
                                    // value is converted from UTC and formatted with the current
                                    // culture.
                                    return (converted.Hour == 0 && converted.Minute == 0 && converted.Second == 0) ? converted.ToShortDateString() : (DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(converted, tzDefault), DateTimeKind.Local)).ToString();
                                }
                                return string.Empty;
                            });
        }

        /// <summary>
        /// Does the reverse of LocalizeDatesInText: each matched local time in the given zone is
        /// converted to UTC. An empty zone returns the text unchanged.
        /// </summary>
        public string UtcDatesInText(string sOriginalText, string sTimeZone, Regex sDateRegEx)
        {
            if (!string.IsNullOrEmpty(sTimeZone))
            {
                return sDateRegEx.Replace(sOriginalText, m =>
                {
                    TimeZoneInfo tzDefault = System.TimeZoneInfo.FindSystemTimeZoneById(sTimeZone);
                    DateTime dtUtc = System.DateTime.Parse(m.Value);
                    DateTime dtConverted = TimeZoneInfo.ConvertTimeToUtc(dtUtc, tzDefault);
                    dtConverted = DateTime.SpecifyKind(dtConverted, DateTimeKind.Local);
                    return dtConverted.ToString();
                });
            }

            return sOriginalText;
        }

        /// <summary>
        /// Keeps one Redis connection per AppDomain in AppDomain data and creates it on first use.
        /// </summary>
        public ConnectionMultiplexer GetRedisProvider()
        {
            // Return provider if it is set already
            object o = AppDomain.CurrentDomain.GetData("RedisProvider");
            if (o == null)
            {
                // Get the server
                string server = ConfigurationManager.AppSettings["redis_address"] ?? "127.0.0.1";

                string port = ConfigurationManager.AppSettings["redis_port"] ?? "6379";

                // Authentication Key
                string auth_pw = ConfigurationManager.AppSettings["redis_password"] ?? null;

                string database = ConfigurationManager.AppSettings["redis_db"] ?? null;

                string connection = server + ":" + port;
                if (auth_pw != null) { connection += ",password=" + auth_pw; }

                ConfigurationOptions options = ConfigurationOptions.Parse(connection);

                if (database != null)
                {
                    // redis_db must be an integer, or int.Parse throws.
                    options.DefaultDatabase = int.Parse(database);
                }

                // With AbortOnConnectFail off, Connect returns even when the server cannot be
                // reached and keeps retrying in the background, so errors show up at the first
                // command instead.
                options.AbortOnConnectFail = false;
                options.ClientName = "service";
                ConnectionMultiplexer connectionMultiplexer = ConnectionMultiplexer.Connect(options);
                AppDomain.CurrentDomain.SetData("RedisProvider", connectionMultiplexer);
                return connectionMultiplexer;
            }
            else
            {
                return (ConnectionMultiplexer)o;
            }
        }

        public IDatabase GetRedisDB()
        {
            // Uses the DefaultDatabase set when the connection was made.
            return GetRedisProvider().GetDatabase();
        }

        /// <summary>
        /// Strips '#' and then entity-encodes the five XML special characters; null gives "".
        /// </summary>
        internal static string filterVal(string str)
        {
            if (str != null)
            {

                // get rid of # for security reasons
                str = str.Replace("#", "");

                // '&' is encoded first so that the entities added below are not encoded twice:
                // "a<b & 'c'#" becomes "a&lt;b &amp; &apos;c&apos;".
                str = str.Replace("&", "&amp;");
                str = str.Replace("<", "&lt;");
                str = str.Replace(">", "&gt;");
                str = str.Replace("'", "&apos;");
                str = str.Replace("\"", "&quot;");

                return str;
            }

            return "";
        }

        /// <summary>
        /// Public twin of filterVal with the same steps and results.
        /// </summary>
        public static string CleanVal(string str)
        {
            if (str != null)
            {

                // get rid of # for security reasons
                str = str.Replace("#", "");

                str = str.Replace("&", "&amp;");
                str = str.Replace("<", "&lt;");
                str = str.Replace(">", "&gt;");
                str = str.Replace("'", "&apos;");
                str = str.Replace("\"", "&quot;");

                return str;
            }

            return "";
        }

        /// <summary>
        /// Encodes only angle brackets, leaving quotes, ampersands and '#' as they are; null gives
        /// "".
        /// </summary>
        public static string EscapeTags(string str)
        {
            if (str != null)
            {
                str = str.Replace("<", "&lt;");
                str = str.Replace(">", "&gt;");

                return str;
            }

            return "";
        }

        /// <summary>
        /// Maps a condition operator to its SQL operator text; the three text-matching operators
        /// all map to LIKE.
        /// </summary>
        internal string GetSymbolFromOperator(ConditionOperator op)
        {
            string sSymbol = "";

            switch (op)
            {
                case ConditionOperator.Is:
                    sSymbol = "=";
                    break;
                case ConditionOperator.Is_Not:
                    sSymbol = "!=";
                    break;
                case ConditionOperator.Is_Empty:
                    // Is_Empty maps to the keyword IS, for an IS NULL test.
                    sSymbol = "IS";
                    break;
                case ConditionOperator.Less_Than:
                    sSymbol = "<";
                    break;
                case ConditionOperator.Greater_Than:
                    sSymbol = ">";
                    break;
                case ConditionOperator.Greater_Than_Eq_To:
                    sSymbol = ">=";
                    break;
                case ConditionOperator.Less_Than_Eq_To:
                    sSymbol = "<=";
                    break;
                case ConditionOperator.Contains:
                case ConditionOperator.Begins_With:
                case ConditionOperator.Ends_With:
                    sSymbol = "LIKE";
                    break;
                // Operators with no mapping give "".
                default:
                    break;
            }

            return sSymbol;
        }

        /// <summary>
        /// Collects the first column of each schema row as a string, in row order; a non-string
        /// value in that column makes the cast throw.
        /// </summary>
        public ArrayList GetColumnsFromSchema(DataTable dt)
        {
            ArrayList a = new ArrayList(dt.Rows.Count);

            foreach (DataRow dr in dt.Rows)
            {
                a.Add((string)dr[0]);
            }

            return (a);
        }
    }
}
