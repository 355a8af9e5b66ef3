using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using StackExchange.Redis;
using Obvetro.DataService;
using Obvetro.ObjConversionService;
using Obvetro.Common;
using Obvetro.Workflow.AppService.Licensing;


namespace Obvetro.Workflow.AppService
{
    public class SystemSettings : BaseObject
    {
        private bool _addNew;
        private string _key = string.Empty;
        private string _value = string.Empty;
        private string _default = string.Empty;
        private string _options = string.Empty;
        private string _description = string.Empty;
        private string _datainstanceGUID = string.Empty;

        public SystemSettings(Token t)
        {
            _token = t;
        }

        public SystemSettings()
        {
        }

        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public string KeyDefaultValue
        {
            get { return _default; }
            set { _default = value; }
        }

        public string KeyOptions
        {
            get { return _options; }
            set { _options = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        //Please note that this pertains only to new settings added at the platform level.
        //If you are adding instance settings for a new instance, please user stored procedures or sql.
        public string DataInstanceGUID
        {
            get { return _datainstanceGUID; }
            set { _datainstanceGUID = value; }
        }

        //used to decide if the object was read from the collection or user is
        //trying to add an entirely new record
        public bool AddNew
        {
            get { return _addNew; }
            set { _addNew = value; }
        }
        /// <summary>
        /// The service class for SystemSetting.
        /// </summary>
        /// 
        public class SystemSettingsService : BaseService
        {

            public SystemSettingsService(Token t)
                : base(t)
            {
            }

            public SystemSettingsService()
            { //do nothing
            }

            //only reads settings that are listed explicitly
            public SystemSettingsList ListByKeys(string[] keys)
            {
                return ListSettings(keys);
            }

            //list all settings
            public SystemSettingsList List()
            {
                return ListSettings(null);
            }


            //This is the new method that should be used for updating the settings
            //The code will check if the setting requested is valid and then update this setting
            public int UpdateSystemSetting(string KeyGUID, string KeyValue)
            {
                return UpdateSetting(null, KeyGUID, KeyValue);

            }

            //Added method to refresh datainstance object in cache

            public void RefreshDataInstanceByID(string ID)
            {

                UpdateCacheSingleDataInstance(ID);

            }


            #region ObvetroProServer

            private Provider createProvider()
            {
                OAuthService oa = new OAuthService();
                return oa.GetConsumersProvider();
            }




            public SortedList LoadAllDataInstancesFromDB()
            {
                //this version checks the requested data intance for validity
                //and only adds the data instance if the check passes

                Hashtable hParameters;
                SortedList returnData = null;
                string logFile = "SystemSettings.log";

                //check app domain cache first
                object tmpHash = AppDomain.CurrentDomain.GetData("DATA_INTANCES_HASH_TABLE");

                //only loads data from database if app domain does not have it
                if (tmpHash == null)
                {
                    try
                    {
                        hParameters = new Hashtable();


                        // let's do some redis settings:
                        ConnectionMultiplexer redis = GetRedisProvider();
                        IDatabase cache = redis.GetDatabase();
                        ISubscriber sub = redis.GetSubscriber();
                        StreamMessageConverter objConverter = new StreamMessageConverter();

                        // Every appSettings entry is copied into the shared "app_settings" hash on
                        // each full load, overwriting fields with the same key and leaving fields
                        // that are no longer in the config file.
                        foreach (string key in ConfigurationManager.AppSettings.AllKeys)
                        {
                            cache.HashSet("app_settings", key, ConfigurationManager.AppSettings[key]);
                        }


                        DataTable dtActiveInstances = ListActiveInstances();
                        //this writes all instances to the debug log
                        DebugMesssage("Active Instances: " + dtActiveInstances.Rows.Count.ToString(), logFile);

                        SystemSettingsList systemSettings;
                        License license;

                        foreach (DataRow row in dtActiveInstances.Rows)
                        {
                            //moved this here so that we no longer need to hadle DB calls from the data layer
                            systemSettings = GetInstanceSystemSettings(ParseGuid(row["DATA_INSTANCE_GUID"]));
                            DebugMesssage("System settings for this instance: " + systemSettings.Count.ToString(), logFile);

                            // Matching is case-insensitive, so "LicenseKey" and "licensekey" both
                            // count; if several settings match, the first one in list order is
                            // used.
                            SystemSettings licenseKey = systemSettings.Find(delegate (SystemSettings sysSetting)
                              {
                                  return sysSetting.Key.ToLower() == "licensekey";
                              });

                            DebugMesssage("License Key Found?: " + (!string.IsNullOrEmpty(licenseKey.Value)).ToString(), logFile);
                            license = null;
                            // A tenant with an empty license value is never license-checked and so
                            // is left out of the cache entirely.
                            if (!string.IsNullOrEmpty(licenseKey.Value))
                            {
                                license = CheckLicense(row["instance_name"].ToString(), licenseKey.Value.ToString());
                                DebugMesssage("Instance name used for check license:" + row["instance_name"].ToString() + " license valid: " + (license != null).ToString(), logFile);

                            }

                            // Only tenants with a non-null license are cached; CheckLicense
                            // returns null for a missing, unreadable or expired license.
                            if (license != null)
                            {
                                DataInstance instance = new DataInstance();
                                instance.License = license;
                                instance.SystemSettings = systemSettings;

                                // A licensed tenant with zero settings is also skipped, so every
                                // cached DataInstance has at least one setting.
                                if (instance.SystemSettings.Count > 0)
                                {
                                    // Hashtable.Add throws on a duplicate key, so two active rows
                                    // resolving to the same instance ID abort the whole load
                                    // through the outer catch.
                                    hParameters.Add(instance.ID, instance);
                                    DebugMesssage("Added data instance to hash table", logFile);

                                    //this gets the subscriber for the pub/sub env, based on instance name and process cach refersh

                                    sub.Subscribe(instance.ID.ToLower() + "-refreshProcessCache", delegate (RedisChannel c, RedisValue v)
                                    {
                                        Token token = Token.SecurityService.SystemToken(instance.ID);
                                        Obvetro.Workflow.AppService.Process.ProcessService processSysSettings = new Obvetro.Workflow.AppService.Process.ProcessService(token);

                                        processSysSettings.ListCachedProcesses(true);

                                    });

                                    DebugMesssage("subscribed to " + instance.ID.ToLower() + "-refreshProcessCache", logFile);

                                }




                            }


                        }

                        // SortedList orders the tenants by key, which gives a stable order for the
                        // JSON written to the shared cache.
                        returnData = new SortedList(hParameters);

                        // The AppDomain copy is stored before the shared-cache write, so a failure
                        // in that write still leaves this process with the loaded table while the
                        // exception goes up to the caller.
                        AppDomain.CurrentDomain.SetData("DATA_INTANCES_HASH_TABLE", returnData);

                        DebugMesssage("Added data instance hash table to AppDomain cache", logFile);


                        // just to save this and load from the platform in json format
                        try
                        {
                            // Other processes read the full tenant table from the "data_instances"
                            // string key as JSON; each full load overwrites it.
                            cache.StringSet("data_instances", objConverter.ConvertObjectToJson(returnData));
                        }
                        catch (Exception e)
                        {
                            throw e; // trap for error
                        }



                    }
                    catch (Exception e)
                    {
                        // Handle any exceptions that might have been thrown.
                        DebugMesssage("An Error Occured" + e.Message, logFile);


                        // Rethrowing with a bare throw keeps the original stack trace; nothing is
                        // cached in the AppDomain when the load fails before the SetData call.
                        throw;
                    }
                }
                else
                {

                    returnData = (SortedList)tmpHash;
                    DebugMesssage("Pulling DataInstance list from AppDomain cache", logFile);
                }

                return returnData;
            }

            //reads the license and plugin values of the instance from the redis cache
            private License CheckLicense(string InstanceName, string LicenseKey)
            {
                try
                {
                    var db = GetRedisDB();
                    StreamMessageConverter objConverter = new StreamMessageConverter();

                    Dictionary<string, string> licenseValues = db.HashGetAll(InstanceName.ToLowerInvariant() + ".license").ToStringDictionary();
                    Dictionary<string, string> pluginValues = db.HashGetAll(InstanceName.ToLowerInvariant() + ".plugins").ToStringDictionary();

                    NameValueCollection convertValues = new NameValueCollection();
                    if (licenseValues != null && licenseValues.Count > 0)
                    {
                        foreach (KeyValuePair<string, string> kvp in licenseValues)
                        {
                            convertValues.Add(kvp.Key, kvp.Value);
                        }


                        // we need to check for an expired one here.
                        License license = new License();

                        license.ParseLicense(InstanceName, convertValues, pluginValues);

                        // An expired license marks the tenant as deleted in the database, so it
                        // drops out of ListActiveInstances on every later load as well, not just
                        // this one.
                        if (license.IsExpired())
                        {

                            // if an instance is expired then we mark it deleted in the database to prevent further access

                            // write error to the debug log
                            string logFile = InstanceName + "_LicenseDeleted.log";

                            WriteDebugMesssage("marking " + InstanceName + " deleted  - expired on " + license.Expires.ToString(), logFile);
                            // The ToString on a missing "license_file_path" setting throws, which
                            // the outer catch turns into a null license after DeleteDataInstance
                            // has not yet run.
                            WriteDebugMesssage("license path: " + ConfigurationManager.AppSettings["license_file_path"].ToString(), logFile);
                            WriteDebugMesssage("Exe directory: " + AppDomain.CurrentDomain.BaseDirectory, logFile);

                            DeleteDataInstance(InstanceName);

                            license = null;

                        }


                        return license;
                    }
                    return null;
                }

                catch (Exception)
                {
                    return null;
                }
            }

            //created this method to simplify enviroment specific implementations
            //for on-premise instances
            private License CheckLicense_Legacy(string InstanceName, string LicenseKey)
            {
                License returnData = null;
                try
                {
                    StreamReader licenseReader = new StreamReader(new FileStream(ConfigurationManager.AppSettings["license_file_path"].ToString() + "\\" + InstanceName + ".lic", FileMode.Open, FileAccess.Read));
                    returnData = new License(LicenseKey, licenseReader.ReadToEnd());
                    licenseReader.Close();

                    if (returnData.Expires != DateTime.MinValue && returnData.Expires < DateTime.Now)
                    {
                        // write error to the debug log
                        string logFile = InstanceName + "_LicenseDeleted.log";

                        WriteDebugMesssage("marking " + InstanceName + " deleted  - expired on " + returnData.Expires.ToString(), logFile);
                        WriteDebugMesssage("license path: " + ConfigurationManager.AppSettings["license_file_path"].ToString(), logFile);
                        WriteDebugMesssage("Exe directory: " + AppDomain.CurrentDomain.BaseDirectory, logFile);

                        Exception e = new Exception("The license has expired for " + InstanceName + " on " + returnData.Expires.ToShortDateString());

                        // The tenant is marked deleted and the error is only logged, not thrown,
                        // so the caller just gets null.
                        DeleteDataInstance(InstanceName);

                        returnData = null;

                        //logs the error, in this case we dont wnt to throw exception since this may throw an unexpected exception on the client side
                        LogError(e);

                    }

                }
                catch (Exception e)
                {
                    returnData = null;

                    try
                    {
                        string logFile = InstanceName + "_LicenseDeleted.log";

                        WriteDebugMesssage("Error marking " + InstanceName + " deleted  - due to error ", logFile);
                        WriteDebugMesssage("Error: " + e.Message, logFile);
                        WriteDebugMesssage("StackTrace: " + e.StackTrace, logFile);
                        WriteDebugMesssage("Source: " + e.Source, logFile);
                        WriteDebugMesssage("TargetSite: " + e.TargetSite, logFile);
                        WriteDebugMesssage("Inner Error: " + e.InnerException?.Message, logFile);
                        WriteDebugMesssage("license path: " + ConfigurationManager.AppSettings["license_file_path"].ToString(), logFile);
                        WriteDebugMesssage("Exe directory: " + AppDomain.CurrentDomain.BaseDirectory, logFile);

                        // A failure to read or parse the license only marks the tenant deleted
                        // when "disbaleDeleteLicenseCode" holds exactly this fixed value;
                        // otherwise the error is only written to the per-instance log and null is
                        // returned.
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["disbaleDeleteLicenseCode"]) && ConfigurationManager.AppSettings["disbaleDeleteLicenseCode"] == "C963411B-5A5A-435c-8057-88E2D8941D46")
                        {

                            //marks as deletd if there is an exception that impacts services.
                            //This disables all bussiness rules that use service and are set to on-error
                            //only deletes instance if code in perimeter is correct
                            DeleteDataInstance(InstanceName);

                            //logs the error, in this case we dont wnt to throw exception since this may throw an unexpected exception on the client side
                            LogError(e, "License file not found or License key is invalid: " + InstanceName, false);

                        }


                    }
                    catch
                    {
                        //log second error here


                        string logFile = InstanceName + "_LicenseDeleted.log";

                        WriteDebugMesssage("Error Writng to log file or Deleting an instance: " + e.Message, logFile);
                        WriteDebugMesssage("StackTrace: " + e.StackTrace, logFile);
                        WriteDebugMesssage("Source: " + e.Source, logFile);
                        WriteDebugMesssage("TargetSite: " + e.TargetSite, logFile);
                        WriteDebugMesssage("Inner Error: " + e.InnerException?.Message, logFile);
                        WriteDebugMesssage("license path: " + ConfigurationManager.AppSettings["license_file_path"].ToString(), logFile);
                        WriteDebugMesssage("Exe directory: " + AppDomain.CurrentDomain.BaseDirectory, logFile);

                    }

                }

                return returnData;
            }

            /*****************************************
            Description: Reads DataInstanceName from ConsumerProvider
            ********************************************/
            private DataTable ListActiveInstances()
            {

                OAuthService oAuthService = new OAuthService();

                DataTable dt = new DataTable();

                //load consumer data
                string sqlString = @"select data_instance_guid, instance_name
                              from data_instance
                              where deleted_date is null";


                try
                {
                    dt = createProvider().DataTable(sqlString);
                }
                catch (Exception e)
                {
                    LogError(e);
                    throw e;
                }

                // Return the collection.
                return dt;


            }

            /*****************************************
            Description: Reads Settings from the instance SQLProvider
            ********************************************/
            public SystemSettingsList GetInstanceSystemSettings(string DataInstanceGUID)
            {

                DataTable dt = new DataTable();
                string sqlString = string.Empty;

                SystemSettingsList systemSettings = new SystemSettingsList();

                // Read in system settings from current tables        
                try
                {
                    Provider provider = createProvider();


                    sqlString = @"select a.settings_guid, a.data_instance_guid, a.settings_key, 
                                   a.settings_value, b.key_options, b.description,a.created_date, a.created_by,
                                   a.modified_by, a.modified_date
                                   from datainstance_settings a join master_settings b on a.settings_guid = b.settings_guid
                                   where data_instance_guid = @DataInstanceGUID";

                    // Use connection to try and connect, and use settings to load in the settings
                    provider.AddParameter("@DataInstanceGUID", DbType.Guid, DataInstanceGUID);


                    foreach (DataRow dr in provider.DataTable(sqlString).Rows)
                    {
                        SystemSettings item = new SystemSettings();
                        item.SID = ParseGuid(dr["settings_guid"]);
                        item.Key = dr["SETTINGS_KEY"].ToString();
                        item.Value = dr["SETTINGS_VALUE"].ToString();
                        item.KeyOptions = dr["key_options"].ToString();
                        item.Description = dr["description"].ToString();
                        item._modifiedby = ParseGuid(dr["modified_by"]);
                        // A NULL date column leaves the default from BaseObject in place instead
                        // of throwing on the cast.
                        item._modifieddate = (dr["modified_date"] == DBNull.Value) ? item._modifieddate : (DateTime)dr["modified_date"];
                        item._createdby = ParseGuid(dr["created_by"]);
                        item._createddate = (dr["created_date"] == DBNull.Value) ? item._createddate : (DateTime)dr["created_date"];

                        systemSettings.Add(item);
                    }


                    //We need to add the settings here.
                    //We will not refresh CONFIG.PROCESSED on the server which will result in a change
                    //in the master settings not being added to datainstance_settings.
                    //In addition we have to dynamically keep in mind new settings added to the system\


                    //get master settings
                    SystemSettingsList sysMaster = ListAvailableMasterSettings();

                    for (int cnt = 0; cnt < sysMaster.Count; cnt++)
                    {
                        if (systemSettings.Find(delegate (SystemSettings s) { return s.Key.ToString().ToLower() == sysMaster[cnt].Key.ToLower(); }) == null)
                        {
                            // The master item added here takes its default as its value, as the
                            // row inserted for it stores it.
                            sysMaster[cnt].Value = sysMaster[cnt].KeyDefaultValue;
                            systemSettings.Add(sysMaster[cnt]);
                            InsertDataInstanceSetting(DataInstanceGUID, sysMaster[cnt].SID, sysMaster[cnt].Key, sysMaster[cnt].KeyDefaultValue);
                        }
                    }


                }
                catch (Exception e)
                {
                    // Handle any exceptions that might have been thrown.
                    LogError(e);
                    throw;
                }

                // Return the collection.
                return systemSettings;
            }

            /***********************************************
            Description: This procedure will be exposed as a service
            only used for installing consumers, when a new config file
            is generated.
            *************************************************/
            public void ConfigConsumersSettings()
            {
                OAuthService oAuthService = new OAuthService();

                string instanceName = string.Empty;
                string sSettingGuid = string.Empty;

                try
                {
                    // load consumer data
                    FileInfo dataInstanceFile = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataInstances.config"));
                    FileInfo processedFile = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.processed"));

                    if (dataInstanceFile.Exists && !processedFile.Exists)
                    {

                        //Changed XML reader here to makes sure we treat child elements and attributes of XML element
                        //identically. I was experiencing issues with complex settings such as synchronizational which had extended XML nodes.

                        XDocument xdoc = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataInstances.config"));
                        IEnumerable<XElement> xel = xdoc.Element("DataInstances").Elements("DataInstance");
                        foreach (XElement el in xel)
                        {

                            List<XAttribute> xatt = el.Attributes().ToList<XAttribute>();
                            List<XElement> xeltmp = el.Elements().ToList<XElement>();

                            XAttribute idAtt = xatt.Find(delegate (XAttribute theAtts)
                            { return theAtts.Name.ToString().ToLower() == "id"; });

                            if (!HasDataInstanceSetting(idAtt.Value.ToString()))
                            {
                                createDataInstanceRow(idAtt.Value.ToString());

                            }

                            // The instance name is resolved to its GUID here, and that GUID is
                            // what the create and update methods receive.
                            instanceName = oAuthService.GetDataInstanceSID(idAtt.Value.ToString());

                            // A tenant with no rows yet in datainstance_settings gets a full set
                            // created from master_settings; otherwise only the values that changed
                            // are updated.
                            if (!HasMasterSettings(idAtt.Value.ToString()))
                            {
                                CreateMasterSettings(instanceName, xatt, xeltmp);
                            }
                            else
                            {
                                UpdateMasterSettings(instanceName, xatt, xeltmp);
                            }

                            xatt = null;
                            xeltmp = null;




                        }

                        //Marks the end of processing.
                        processedFile = null;
                        // config.processed is written only after every element succeeded; an
                        // exception skips it, so the next call imports the whole file again.
                        StreamWriter sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.processed"));
                        sw.WriteLine("Processed on: " + DateTime.Now.ToString());
                        sw.Close();


                    }

                }

                catch (Exception e)
                {
                    LogError(e);
                    throw;
                }
            }


            //Added this method to update a single instance in the systeem cache when datainstance refresh 
            //is called outside of platform startup procedure
            private void UpdateCacheSingleDataInstance(string ID)
            {
                SortedList hParameters = null;
                string logFile = "SystemSettings.log";
                try
                {

                    hParameters = (SortedList)AppDomain.CurrentDomain.GetData("DATA_INTANCES_HASH_TABLE");
                    DataInstance thisInstance;
                    thisInstance = (DataInstance)hParameters[ID.ToLower()];
                    SystemSettingsList systemSettings = new SystemSettingsService(Token.SecurityService.SystemToken(ID)).List();
                    thisInstance.SystemSettings = systemSettings;

                    hParameters[ID.ToLower()] = thisInstance;
                    AppDomain.CurrentDomain.SetData("DATA_INTANCES_HASH_TABLE", hParameters);

                    //get the connection
                    try
                    {
                        IDatabase sub = GetRedisProvider().GetDatabase();
                        StreamMessageConverter objConverter = new StreamMessageConverter();
                        // just to save this and load from the platform in json format
                        sub.StringSet("data_instances", objConverter.ConvertObjectToJson(hParameters));

                        DebugMesssage("Successfully updated Redis cache for instance: " + ID, logFile);
                    }
                    catch (Exception e)
                    {
                        LogError(e, "Redis cache update failed for instance: " + ID);
                        throw e;
                    }

                }
                catch (Exception e)
                {
                    LogError(e, "Datainstance refresh failed for: " + ID.ToString());
                    throw e;
                }



            }

            /// <summary>
            /// Inserts one row per master setting for a new tenant. A value comes first from a
            /// matching attribute, then from a matching child element; when neither exists or the
            /// value is empty, the master default is used. Errors are logged and thrown again, so the
            /// remaining inserts stop and config.processed is not written.
            /// </summary>
            private void CreateMasterSettings(string DataInstanceGUID, List<XAttribute> atts, List<XElement> elList)
            {

                string s = string.Empty;

                try
                {

                    //added to dynamically create settings

                    SystemSettingsList sysList = ListAvailableMasterSettings();

                    for (int cnt = 0; cnt < sysList.Count; cnt++)
                    {

                        string attVal = string.Empty;

                        XAttribute xa = atts.Find(delegate (XAttribute keyValue)
                            { return keyValue.Name.ToString().ToLower() == sysList[cnt].Key.ToLower(); });
                        XElement xe;

                        // Set the attribute value..
                        if (xa != null)
                        {
                            attVal = xa.Value.ToString();
                        }
                        else
                        {
                            xe = elList.Find(delegate (XElement elVal)
                                { return elVal.Name.ToString().ToLower() == sysList[cnt].Key.ToLower(); });
                            if (xe != null)
                            {
                                // The "synchs" setting keeps the whole child element as XML text,
                                // because its value is nested markup; every other element
                                // contributes only its text content.
                                if (sysList[cnt].Key.ToLower() == "synchs")
                                {
                                    attVal = xe.ToString();
                                }
                                else
                                {
                                    attVal = xe.Value.ToString();
                                }
                            }

                        }

                        // if there is no field then set the default as the value.
                        if (attVal == string.Empty)
                        {
                            s = sysList[cnt].KeyDefaultValue;
                        }
                        else
                        {
                            s = attVal;
                        }
                        InsertDataInstanceSetting(DataInstanceGUID, sysList[cnt].SID, sysList[cnt].Key.ToString(), s);
                    }

                }
                catch (Exception e)
                {
                    LogError(e, "CreateMasterSettings()");
                    throw;
                }

            }

            /// <summary>
            /// Updates a tenant's settings from the config file. The comparison ignores case, so a
            /// value that differs only in case is not written; settings that have neither an
            /// attribute nor an element in the file are left unchanged, even though attVal is empty
            /// for them.
            /// </summary>
            private void UpdateMasterSettings(string DataInstanceGUID, List<XAttribute> atts, List<XElement> elList)
            {
                string s = string.Empty;

                try
                {

                    SystemSettingsList sysList = GetInstanceSystemSettings(DataInstanceGUID);

                    for (int cnt = 0; cnt < sysList.Count; cnt++)
                    {
                        string attVal = string.Empty;

                        XAttribute xa = atts.Find(delegate (XAttribute keyValue)
                            { return keyValue.Name.ToString().ToLower() == sysList[cnt].Key.ToLower(); });

                        XElement xe = elList.Find(delegate (XElement elVal)
                            { return elVal.Name.ToString().ToLower() == sysList[cnt].Key.ToLower(); });

                        // Set the attribute value..
                        if (xa != null)
                        {
                            attVal = xa.Value.ToString();
                        }
                        else if (xe != null)
                        {
                            if (sysList[cnt].Key.ToLower() == "synchs")
                            {
                                attVal = xe.ToString();
                            }
                            else
                            {
                                attVal = xe.Value.ToString();
                            }
                        }

                        if (attVal.ToLower() != sysList[cnt].Value.ToLower())
                        {
                            if (xa != null || xe != null)
                            {
                                UpdateSetting(DataInstanceGUID, sysList[cnt].SID, attVal);
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    LogError(e, "UpdateMasterSettings()");
                    throw;
                }

            }

            /// <summary>
            /// With no DataInstanceGUID, the tenant is taken from the current token. The update
            /// matches both the setting GUID and the tenant, so it affects at most that tenant's
            /// row. Returns the rows changed, or 0 when an error is logged.
            /// </summary>
            private int UpdateSetting(string DataInstanceGUID, string SettingsGUID, string Settings_Val)
            {

                string sqlString = string.Empty;
                int numRetVal = 0;
                string sInstanceGUID = string.Empty;

                OAuthService oAuthService = new OAuthService();
                Provider provider = oAuthService.GetConsumersProvider();


                try
                {
                    sqlString = @"update datainstance_settings set settings_value = @settings_value, modified_by = @modified_by, modified_date = @modified_date where settings_guid = @SettingsGUID and data_instance_guid = @DataInstanceGUID ";

                    if (string.IsNullOrEmpty(DataInstanceGUID))
                    {
                        sInstanceGUID = oAuthService.GetDataInstanceSID(_token.DataID.ToString());
                    }
                    else
                    {
                        sInstanceGUID = DataInstanceGUID;
                    }

                    provider.AddParameter("@settings_value", DbType.String, Settings_Val);
                    provider.AddParameter("@modified_by", DbType.Guid, DataInstanceGUID);
                    provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                    provider.AddParameter("@SettingsGUID", DbType.Guid, SettingsGUID);
                    provider.AddParameter("@DataInstanceGUID", DbType.Guid, sInstanceGUID);

                    numRetVal = provider.ExecuteNonQuery(sqlString);

                }
                catch (Exception e)
                {
                    // Handle any exceptions that might have been thrown.
                    LogError(e, "UpdateSetting()");
                }

                return numRetVal;


            }

            /// <summary>
            /// Returns the number of rows inserted, or 0 when the insert failed and was logged;
            /// callers go on either way.
            /// </summary>
            private int InsertDataInstanceSetting(string DataInstanceGUID, string Settings_GUID, string Settings_Key, string Settings_Val)
            {
                string sqlString = string.Empty;
                int numRetVal = 0;

                Provider provider = createProvider();

                try
                {
                    sqlString = @"Insert into datainstance_settings
                        (SETTINGS_GUID,DATA_INSTANCE_GUID,SETTINGS_KEY,SETTINGS_VALUE,CREATED_BY,CREATED_DATE)
                        values(@settings_guid,@di_guid, @settings_key,@settings_value,
                    @created_by, @created_date)";

                    provider.AddParameter("@settings_value", DbType.String, Settings_Val);
                    provider.AddParameter("@settings_key", DbType.String, Settings_Key);
                    provider.AddParameter("@di_guid", DbType.Guid, DataInstanceGUID);
                    provider.AddParameter("@settings_guid", DbType.Guid, Settings_GUID);
                    provider.AddParameter("@created_by", DbType.Guid, "4E99E0DD-B3B3-4D5D-826D-3D5AE62A16CF");
                    provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);

                    numRetVal = provider.ExecuteNonQuery(sqlString);


                }
                catch (Exception e)
                {
                    LogError(e);
                }


                return numRetVal;
            }

            /*----------------------------------------------------*/
            /* DeleteDataInstance: this method is used by load datainstance when
             * there is an issue with the license key.
             * it MARKS an instance as DELETED since records may exist against this instance
             * in the system. 
             * This method cannot be used as a service to delete instances of data in the system.
            */
            private int DeleteDataInstance(string ID)
            {
                OAuthService oAuthService = new OAuthService();
                Provider provider = oAuthService.GetConsumersProvider();
                string query = string.Empty;
                int retVal = 0;

                try
                {
                    if (HasDataInstanceSetting(ID))
                    {
                        string instanceGUID = oAuthService.GetDataInstanceSID(ID);

                        query = @"Update data_instance set
                                deleted_date = @DeletedDate, 
                                deleted_by = @DeletedBy 
                                where data_instance_guid = @DataInstanceGUID ";

                        provider.AddParameter("@DeletedBy", DbType.Guid, "4E99E0DD-B3B3-4D5D-826D-3D5AE62A16CF");
                        provider.AddParameter("@DeletedDate", DbType.DateTime, DateTime.UtcNow);
                        provider.AddParameter("@DataInstanceGUID", DbType.Guid, instanceGUID);

                        retVal = provider.ExecuteNonQuery(query);
                    }


                }
                catch (Exception e)
                {
                    // Handle any exceptions that might have been thrown.
                    LogError(e);
                }

                return retVal;

            }



            /*************ObvetroEnterprise Only Methods***************************************/
            public bool HasMasterSettings(string ID) // ID refers to instancename.
            {

                OAuthService oAuthService = new OAuthService();
                Provider provider = oAuthService.GetConsumersProvider();
                string databaseGUID = string.Empty;
                bool retVal = false;

                // Return number of rows in the table for the defined data instance to determine if we
                // need to create settings.
                string query = @"select count(*)
                               from datainstance_settings
                               where data_instance_guid = (select data_instance_guid 
                                                           from data_instance
                                                           where instance_name = @instanceID) ";
                try
                {
                    oAuthService.GetDataInstanceSID(ID);

                    provider.AddParameter("@instanceID", DbType.String, ID);

                    if (int.Parse(provider.GetSingleItem(query)) > 0) retVal = true;

                }
                catch (Exception e)
                {
                    throw e;
                }


                return retVal;
            }

            public void createDataInstanceRow(string ID)
            {

                Provider provider = createProvider();
                string query = @"insert into data_instance 
                               values(@newID, @instanceID, @CreateDate, @CreatedBy, null, null, null, null)";

                try
                {

                    provider.AddParameter("@newID", DbType.Guid, ParseGuid(Guid.NewGuid()));
                    provider.AddParameter("@instanceID", DbType.String, ID);
                    provider.AddParameter("@CreateDate", DbType.DateTime, DateTime.UtcNow);
                    provider.AddParameter("@CreatedBy", DbType.Guid, "4E99E0DD-B3B3-4D5D-826D-3D5AE62A16CF");
                    provider.ExecuteNonQuery(query);

                }
                catch (Exception e)
                {
                    throw e; // trap for error
                }

            }

            /// <summary>
            /// Despite the name, this counts data_instance rows by instance name, so it is true for
            /// a tenant that exists even with no settings rows.
            /// </summary>
            public bool HasDataInstanceSetting(string ID)
            {

                OAuthService oAuthService = new OAuthService();
                Provider provider = oAuthService.GetConsumersProvider();
                string databaseGUID = string.Empty;
                bool retVal = false;

                // Return number of rows in the table for the defined data instance to determine if we
                // need to create settings.
                //This should now only return the number of entries in the data_instance table as this is the true way of telling if the 
                //entry exists in the data_instance table, and also prevents an error from being thrown in the event of a migrated project with upgrade scripts run
                //which dont have instance config entries in the datainstance_settings table but have a proper entry in the data_instance table.

                string query = @"select count(*)
                               from data_instance
                               where instance_name = @instanceID ";
                try
                {
                    oAuthService.GetDataInstanceSID(ID);

                    provider.AddParameter("@instanceID", DbType.String, ID);

                    if (int.Parse(provider.GetSingleItem(query)) > 0) retVal = true;

                }
                catch (Exception e)
                {
                    throw e;
                }


                return retVal;
            }

            public SystemSettingsList ListAvailableMasterSettings()
            {

                SystemSettingsList systemSettings = new SystemSettingsList();
                Provider provider = createProvider();
                string query = @"select settings_guid, settings_key, key_default, key_options, description
                               from master_settings";
                DataTable dt = new DataTable();


                try
                {

                    foreach (DataRow dr in provider.DataTable(query).Rows)
                    {
                        // Each row, we have to attach the specific settings to this specific
                        // object.  We start by creating a new settings object.
                        SystemSettings item = new SystemSettings();
                        // Now we assign the proper value to each name.
                        item.SID = ParseGuid(dr["SETTINGS_GUID"]);
                        item.Key = dr["SETTINGS_KEY"].ToString();
                        item.KeyDefaultValue = dr["KEY_DEFAULT"].ToString();
                        item.KeyOptions = dr["KEY_OPTIONS"].ToString();
                        item.Description = dr["DESCRIPTION"].ToString();

                        systemSettings.Add(item);
                    }


                }
                catch (Exception e)
                {
                    throw e; // trap for error
                }

                // Return the collection.
                return systemSettings;

            }

            /// <summary>
            /// Reads the settings of the tenant in the current token, ordered by key. A null keys
            /// array returns all settings; an empty array returns none. Each key is bound as its
            /// own parameter, so keys are never put into the SQL text.
            /// </summary>
            public SystemSettingsList ListSettings(string[] keys)
            {

                SystemSettingsList systemSettings = new SystemSettingsList();

                OAuthService oAuthService = new OAuthService();
                Provider provider = oAuthService.GetConsumersProvider();

                string query = @"select a.settings_guid, a.data_instance_guid, a.settings_key, 
                                   a.settings_value, b.key_options, b.description,a.created_date, a.created_by,
                                   a.modified_by, a.modified_date
                                   from datainstance_settings a join master_settings b on a.settings_guid = b.settings_guid
                                   where a.data_instance_guid = @DataInstanceGUID ";

                DataTable dt = new DataTable();
                string dataInstanceGUID = oAuthService.GetDataInstanceSID(_token.DataID.ToString());

                provider.AddParameter("@DataInstanceGUID", DbType.Guid, dataInstanceGUID);

                try
                {
                    if (keys != null)
                    {
                        string[] keyParams = new string[keys.Length];
                        for (int k = 0; k < keys.Length; k++)
                        {
                            keyParams[k] = "@key" + k.ToString();
                            provider.AddParameter(keyParams[k], DbType.String, keys[k] ?? string.Empty);
                        }
                        // With an empty array, "in ('')" keeps the SQL valid while matching
                        // nothing.
                        query = query + " and a.SETTINGS_KEY in (" + (keys.Length > 0 ? string.Join(",", keyParams) : "''") + ")";
                    }

                    //added order by so that data is ordered for multipe requests to instance
                    query = query + " ORDER BY a.SETTINGS_KEY";


                    foreach (DataRow dr in provider.DataTable(query).Rows)
                    {
                        // Each row, we have to attach the specific settings to this specific
                        // object.  We start by creating a new settings object.
                        SystemSettings item = new SystemSettings();
                        // Now we assign the proper value to each name.
                        item.SID = ParseGuid(dr["settings_guid"]);
                        item.Key = dr["SETTINGS_KEY"].ToString();
                        item.Value = dr["SETTINGS_VALUE"].ToString();

                        // Only the exact strings "True" and "False" are lower-cased, so boolean
                        // values reach callers as "true" and "false" whatever the stored case of
                        // those two words.
                        if (item.Value == "True" || item.Value == "False")
                        {
                            item.Value = item.Value.ToLowerInvariant();
                        }

                        item.KeyOptions = dr["key_options"].ToString();
                        item.Description = dr["description"].ToString();
                        item._modifiedby = ParseGuid(dr["modified_by"]);
                        item._modifieddate = (dr["modified_date"] == DBNull.Value) ? item._modifieddate : (DateTime)dr["modified_date"];
                        item._createdby = ParseGuid(dr["created_by"]);
                        item._createddate = (dr["created_date"] == DBNull.Value) ? item._createddate : (DateTime)dr["created_date"];

                        systemSettings.Add(item);
                    }



                }
                catch (Exception e)
                {
                    throw e; // trap for error
                }

                // Return the collection.
                return systemSettings;
            }

            /// <summary>
            /// An empty StrengthExpression falls back to the tenant's PWD_STRENGTH setting; if that
            /// setting is missing, indexing the empty list throws. The pattern is unanchored unless
            /// the stored expression anchors it, so a match anywhere in the password passes.
            /// </summary>
            public bool TestPasswordStrength(string password, string StrengthExpression)
            {

                bool retVal = true;
                //pwd strength regex
                string regExp = string.Empty;

                try
                {
                    if (string.IsNullOrEmpty(StrengthExpression))
                    {
                        string[] keys = new string[] { "PWD_STRENGTH" };

                        regExp = ListByKeys(keys)[0].Value.ToString();
                    }
                    else
                    {
                        regExp = StrengthExpression.ToString();
                    }


                    Regex regex = new Regex(regExp);
                    retVal = regex.IsMatch(password);


                }
                catch (Exception e)
                {
                    throw e;
                }



                return retVal;
            }

            /// <summary>
            /// Each entry is a pair of setting key and new value, applied to the current token's
            /// tenant with the current user as modifier. Parameters are cleared after each row so
            /// names can be reused; an exception stops the batch, leaving earlier rows updated.
            /// </summary>
            public bool UpdatePasswordSettings(object[][] pwdSettings)
            {
                //batch update security settings

                bool retVal = true;

                OAuthService oAuthService = new OAuthService();
                Provider provider = oAuthService.GetConsumersProvider();
                string query = "";
                string dataInstanceGUID = "";


                try
                {
                    dataInstanceGUID = oAuthService.GetDataInstanceSID(_token.DataID.ToString());

                    for (int i = 0; i < pwdSettings.Length; i++)
                    {
                        query = "UPDATE DATAINSTANCE_SETTINGS SET SETTINGS_VALUE = @keyVal, MODIFIED_BY = @modifiedby, MODIFIED_DATE = @modifieddate WHERE DATA_INSTANCE_GUID = @instanceID and SETTINGS_KEY = @keyName ";

                        provider.AddParameter("@keyVal", DbType.String, pwdSettings[i][1].ToString());
                        provider.AddParameter("@keyName", DbType.String, pwdSettings[i][0].ToString());
                        provider.AddParameter("@instanceID", DbType.Guid, dataInstanceGUID);
                        provider.AddParameter("@modifieddate", DbType.DateTime, DateTime.UtcNow);
                        provider.AddParameter("@modifiedby", DbType.Guid, _token.UserID);

                        provider.ExecuteNonQuery(query);
                        provider.Parameters.Clear();

                    }

                }
                catch (Exception e) { throw e; }


                return retVal;
            }

            #endregion
        }
    }
}
