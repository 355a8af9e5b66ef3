/*
 * Serves search, system-setting, system-update and system-message operations for the service. Each
 * method builds its own app-service object from _userToken, so every call works under the caller's
 * identity and permissions. The two search paths share one pipeline: parse paging strings, fetch a
 * list from SearchService, run FuzzySearch, order by LD, add any sort column and stat tiebreakers,
 * convert to contract items, count, then page. Setting and password edits refresh the
 * data-instance cache after saving so later reads see the new values. Writes that change the
 * system are gated by CheckPermissions on ObjectType.System.
 */
using System;
using System.Configuration.Provider;
using System.Web.Security;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Activation;
using System.Data;
using System.Xml;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;
using System.Text;
using MelreTix.Service.Contracts;
using Obvetro.Workflow.AppService;
using Obvetro.ObjConversionService;

using System.Drawing.Printing;
using SearchItem = MelreTix.Service.Contracts.SearchItem;
using SystemMessage = MelreTix.Service.Contracts.SystemMessage;
using SystemSettings = Obvetro.Workflow.AppService.SystemSettings;
using PermissionType = Obvetro.Workflow.AppService.PermissionType;
using ObjectType = Obvetro.Workflow.AppService.ObjectType;
using PublishStatus = Obvetro.Workflow.AppService.PublishStatus;


namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        public SearchItem.List SearchProcesses(string start, string limit, string searchterm, string ldThreshold,
            string statkeys, string permissionType, string platform)
        {
            int startNum = default(int);
            int defaultNum = default(int);

            // Paging defaults are start 0 and page size 100 when the strings are null or empty; a
            // non-numeric value makes int.Parse throw a FormatException instead of falling back to
            // the default.
            startNum = 0;
            defaultNum = 100;
            

            if (!string.IsNullOrEmpty(start))
            {
                startNum = int.Parse(start);
            }

            if (!string.IsNullOrEmpty(limit))
            {
                defaultNum = int.Parse(limit);
            }


            List<SearchItem> myList = new List<SearchItem>();

            
            // statKeys stays null when statkeys is empty, which later skips the stat tiebreakers.
            // The split does no trimming, so "views, runs" yields the key " runs", which matches
            // only a StatKey with that leading space.
            string[] statKeys = null;
            if (!string.IsNullOrEmpty(statkeys))
            {
                statKeys = statkeys.Split(",".ToCharArray());
            }

            // get process list
            PermissionType permType = (PermissionType)System.Enum.Parse(typeof(PermissionType), permissionType);
            // Only processes are searched, with an empty view name and the caller's platform.
            // permissionType must match a PermissionType member name in exact case, because
            // Enum.Parse is called without ignoreCase.
            List<Obvetro.Workflow.AppService.SearchItem> list = (new Obvetro.Workflow.AppService.SearchService(_userToken)).GetSearchList(ObjectType.Process, permType, statKeys, string.Empty, platform);            

            // ldThreshold is parsed with int.Parse, so it is required: a null or non-numeric value
            // throws before any search runs.
            var listResults = FuzzySearch(searchterm, list, int.Parse(ldThreshold))
                .OrderBy(s => s.LD); // orders the search results by the lowest LD value first

            // sorts by desc stats given, the order of stats is determined by the first stat given
            if (statKeys != null)
            {
                foreach (string statKey in statKeys)
                {
                    // Each pass appends a lower-priority descending key, and each lambda captures
                    // its own statKey because a foreach variable is scoped per iteration. For
                    // statkeys "views,runs", order is LD ascending, then views descending, then
                    // runs descending. Items whose Stats list is empty sort as 0.
                    listResults = listResults.ThenByDescending(t => t.Stats.Count > 0 ? t.Stats.Where(s => s.StatKey == statKey).FirstOrDefault().Value : 0);
                }
            }

            // The deferred query runs only here, once, and each result is converted to the
            // contract SearchItem.
            myList = new List<SearchItem>(listResults.ToList<Obvetro.Workflow.AppService.SearchItem>().Select(s => SearchItem.Converter.Import(s)));           

            SearchItem.List returnList = new SearchItem.List();
            // The count is taken before paging, so the caller gets the full match count. With 250
            // matches, start 200 and limit 100, TotalItemCnt is still 250 whatever the page holds.
            returnList.TotalItemCnt = myList.Count;

            // apply paging
             returnList.Items = myList.Page(startNum, defaultNum).ToList(); 

            return returnList;
           
        }

        /// <summary>
        /// Takes a flat array of key/value rows, turns it into a hashtable, and forwards the values
        /// to the full Search overload. start and limit are read with ToString, so they must be
        /// present. The other keys use "as string" and become null when absent or not strings.
        /// </summary>
        public SearchItem.List SearchPost(IEnumerable<object[]> postSearchData)
        {
            Hashtable hashData = new CollectionConverter().ConvertFlatArrayToHashTable(postSearchData.ToArray());
            string start = hashData["start"].ToString();
            string limit = hashData["limit"].ToString();
            string search = hashData["search"] as string;
            string threshold = hashData["threshold"] as string;
            string statkeys = hashData["statkeys"] as string;
            string objectType = hashData["objectType"] as string;
            string permissionType = hashData["permissionType"] as string;
            string viewName = hashData["viewName"] as string;
            string publishStatus = string.Empty;
            string sortby = hashData["sort"] as string;
            string sortdirection = hashData["dir"] as string;

            if (hashData.ContainsKey("publishStatus") && hashData["publishStatus"] != null)
            {
                // The round trip through Enum.Parse turns the value into a PublishStatus member
                // name, so a numeric string becomes its name. An unknown value, or one in a
                // different case, throws.
                publishStatus = Enum.Parse(typeof(PublishStatus), hashData["publishStatus"].ToString()).ToString();
            }

            // sort and dir carry the client's sort column and direction into the full overload.
            return Search(start, limit, search, threshold, objectType, statkeys, permissionType, viewName, publishStatus, sortby, sortdirection);
        }

        public SearchItem.List Search(string start, string limit, string searchterm, string ldThreshold,
            string objectType, string statkeys, string permissionType, string viewName)
        {
            // Empty publish status, sort column and direction mean no publish filter and no column
            // sort in the full overload.
            return Search(start, limit, searchterm, ldThreshold, objectType, statkeys, permissionType, viewName, string.Empty, string.Empty, string.Empty);
        }

        public SearchItem.List Search(string start, string limit, string searchterm, string ldThreshold,
            string objectType, string statkeys, string permissionType, string viewName, string publishStatus)
        {
            // Empty sort column and direction leave results ordered by LD and stats only.
            return Search(start, limit, searchterm, ldThreshold, objectType, statkeys, permissionType, viewName, publishStatus, string.Empty, string.Empty);
        }

        public SearchItem.List Search(string start, string limit, string searchterm, string ldThreshold,
            string objectType, string statkeys, string permissionType, string viewName, string publishStatus, string sortby, string sortdirection)
        {
            int startNum = default(int);
            int defaultNum = default(int);

            startNum = 0;
            defaultNum = 100;

            if (!string.IsNullOrEmpty(start))
            {
                startNum = int.Parse(start);
            }

            if (!string.IsNullOrEmpty(limit))
            {
                defaultNum = int.Parse(limit);
            }

            // permissionType must match a member name in exact case. objectType is parsed
            // case-insensitively, and an empty value searches with ObjectType.Unknown.
            PermissionType permType = (PermissionType)System.Enum.Parse(typeof(PermissionType), permissionType);
            List<SearchItem> myList = new List<SearchItem>();
            
            string[] statKeys = null;
            if (!string.IsNullOrEmpty(statkeys))
            {
                statKeys = statkeys.Split(",".ToCharArray());
            }

            SearchService searchsvc = new SearchService(_userToken);
            ObjectType objType = ObjectType.Unknown;
            if (!string.IsNullOrEmpty(objectType))
            {
                objType = (ObjectType)Enum.Parse(typeof(ObjectType), objectType, true);
            }
            
            // viewName is passed through to narrow the list, and the platform argument is left
            // empty here.
            List<Obvetro.Workflow.AppService.SearchItem> list = searchsvc.GetSearchList(objType, permType, statKeys, viewName, string.Empty);
            
            // filters by publish status
            if (!string.IsNullOrEmpty(publishStatus))
            {
                // The filter is an exact, case-sensitive string match against
                // CurrentPublishStatus, so SearchPost's normalisation to an enum name is what
                // makes client values comparable.
                list = list.Where(s => s.CurrentPublishStatus == publishStatus).ToList();
            }

            var listResults = FuzzySearch(searchterm, list, int.Parse(ldThreshold)).OrderBy(s => s.LD); // orders the search results by the lowest LD value first
            
            // sorts by sortby column given
            if(!string.IsNullOrEmpty(sortby))
            {
                // Name is the fallback, so an unrecognised sortby still sorts by name. Column
                // names are matched case-insensitively through ToLower. The key type is object, so
                // ModifiedDate and LD are boxed and compared by the default comparer.
                Func<Obvetro.Workflow.AppService.SearchItem, object> predicate = s => s.Name;

                if (sortby.ToLower().Equals("name"))
                {
                    predicate = s => s.Name;
                }
                else if (sortby.ToLower().Equals("description"))
                {
                    predicate = s => s.Description;
                }
                else if (sortby.ToLower().Equals("categoryname"))
                {
                    predicate = s => s.CategoryName;
                }
                else if (sortby.ToLower().Equals("currentpublishstatus"))
                {
                    predicate = s => s.CurrentPublishStatus;
                }
                else if (sortby.ToLower().Equals("modifieddate"))
                {
                    predicate = s => s.ModifiedDate;
                }
                else if (sortby.ToLower().Equals("ld"))
                {
                    predicate = s => s.LD;
                }

                // if the given sort direction is descending, sort in descending order
                // otherwise sort in ascending order
                if (!string.IsNullOrEmpty(sortdirection) && sortdirection.ToLower().Equals("desc"))
                {
                    // OrderBy on an already ordered sequence makes this column the primary key.
                    // Because LINQ sorting is stable, items tied on the column keep their LD
                    // order. For example, sort=name and dir=DESC lists names Z to A, and equal
                    // names come lowest LD first.
                    listResults = listResults.OrderByDescending(predicate);
                }
                else
                {
                    listResults = listResults.OrderBy(predicate);
                }
            }

            // sorts by desc stats given, the order of stats is determined by the first stat given
            if (statKeys != null)
            {
                // Stat keys become tiebreakers after the sort column, or after LD when no column
                // was given.
                foreach (string statKey in statKeys)
                {
                    listResults = listResults.ThenByDescending(t => t.Stats.Count > 0 ? t.Stats.Where(s => s.StatKey == statKey).FirstOrDefault().Value : 0);
                }
            }
            // The query is executed and converted once here, before counting and paging.
            myList = new List<SearchItem>(listResults.ToList<Obvetro.Workflow.AppService.SearchItem>().Select(s => SearchItem.Converter.Import(s)));            

            SearchItem.List returnList = new SearchItem.List();
            // TotalItemCnt is the full filtered count, not the size of the returned page.
            returnList.TotalItemCnt = myList.Count;

            // apply paging
            returnList.Items = myList.Page(startNum, defaultNum).ToList();

            return returnList;
        }

        // returns the value of the setting with the given SID, or an empty string if it does not exist
        public string GetSpecificSystemSetting(string settings_guid)
        {
            // The whole settings list is fetched on every call. The SID match uses an invariant,
            // case-insensitive comparison.
            SystemSettingsList sysSettings = new SystemSettings.SystemSettingsService(_userToken).List();
            SystemSettings value = (sysSettings as List<SystemSettings>).Find(s => s.SID.Equals(settings_guid, System.StringComparison.InvariantCultureIgnoreCase));
            
            if (value != null)
            {
                return value.Value;
            }

            return "";
        }
        

        public ObjectArrayList GetSystemSettingsList()
        {
            SystemSettingsList sysSettings = new SystemSettings.SystemSettingsService(_userToken).List();
            // First throws InvalidOperationException if no Connection setting exists. The mask is
            // written onto the fetched object, which the loop below reads, so the real connection
            // value never reaches the rows.
            SystemSettings connectionObj = sysSettings.Where(s => s.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase)).First();
            connectionObj.Value = "***************";

            // One extra row holds the column headers, so data row i is stored at index i + 1.
            object[][] systemSettingsList = new object[(sysSettings as List<SystemSettings>).Count() + 1][];

            systemSettingsList[0] = new object[7] { "KeyName", "ID", "KeyValue", "ReadOnly", "KeyOptions", "SID", "Description" };
            for (int i = 0; i < sysSettings.Count; i++)
            {
                string val = sysSettings[i].Value.ToString();
                // Only a non-empty EmailPassword is masked, so an unset password stays blank
                // rather than showing the mask. SaveSystemSetting recognises the mask when it
                // comes back.
                if (sysSettings[i].Key.Equals("EmailPassword", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(val))
                {
                    val = MASKED_PASSWORD;
                }
                // KeyName and ID both carry the setting key, and the SID column is what
                // SaveSystemSetting expects back. ReadOnly is true only for the Connection row.
                systemSettingsList[i + 1] = (new object[7] { 
                    sysSettings[i].Key.ToString(),
                    sysSettings[i].Key.ToString(), 
                    val,
                    sysSettings[i].Key.Equals("Connection", StringComparison.OrdinalIgnoreCase),
                    sysSettings[i].KeyOptions, 
                    sysSettings[i].SID, 
                    sysSettings[i].Description });
            }


            // ColumnHeaders = true marks row 0 as headers rather than data.
            return new ObjectArrayList() { Items = systemSettingsList, ColumnHeaders = true };
        }

        public string GetDefaultTheme()
        {   
            // First throws InvalidOperationException when no Theme setting exists; the key match
            // ignores case.
            string defaultTheme = new SystemSettings.SystemSettingsService(_userToken).List().Where(s => s.Key.Equals("Theme", System.StringComparison.OrdinalIgnoreCase)).First().Value;
            
            return defaultTheme;
        }

        public void RefreshDataInstanceCache()
        {
            try
            {
                SystemSettings.SystemSettingsService sysSettings = new SystemSettings.SystemSettingsService(_userToken);
                // The refresh is keyed by the DataID of the current user's token. Any exception is
                // passed on to the caller.
                sysSettings.RefreshDataInstanceByID(_userToken.DataID.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool SaveSystemSetting(object[][] systemSetting)
        {
            bool success = false;
            SystemSettings.SystemSettingsService sysSettings = new SystemSettings.SystemSettingsService(_userToken);
            try
            {
                // first spot of new array is the column headers, the row value follows
                string settingsKey = systemSetting[0][1].ToString();
                // Column 1 of row 0 is read as the setting's SID and column 1 of row 1 as its new
                // value; a shorter array throws IndexOutOfRangeException.
                string settingsValue = systemSetting[1][1].ToString();
                
                // if the field (settingsKey is its SID) is the Email Password and contains the masked string value
                if (settingsValue == MASKED_PASSWORD && string.Equals(sysSettings.List().FirstOrDefault(s => s.SID == settingsKey)?.Key, "EmailPassword", StringComparison.OrdinalIgnoreCase))
                {   // leave out the masked password from being updated
                    // This early exit returns false, and it is the only path that does. It keeps
                    // the stored password when a client echoes back the mask produced by
                    // GetSystemSettingsList. An unknown SID gives a null key through ?., so it
                    // falls through to the update.
                    return success;
                }
                
                // The cache refresh runs only after the update has succeeded, so a failed update
                // leaves the cache untouched and the exception reaches the caller.
                sysSettings.UpdateSystemSetting(settingsKey, settingsValue);
                success = true;
                RefreshDataInstanceCache();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            
            return success;
        }

        public object[][] ListPasswordSettings()
        {
            // These are the five password-policy keys read together.
            string[] keys = new string[] { "PWD_EXPIRATION", "PWD_STRENGTH", "PWD_STRENGTH_CUSTOM", "PWD_STRENGTH_ACTIVE", "PWD_EXPIRATION_ACTIVE" };
            
            SystemSettings.SystemSettingsService sysSettings = new SystemSettings.SystemSettingsService(_userToken);
            SystemSettingsList pwdSettings = sysSettings.ListByKeys(keys);

            // The array is sized by what ListByKeys returns, so missing keys are simply absent.
            // Unlike GetSystemSettingsList, no header row is added, and each row is a key/value
            // pair.
            object[][] pwdSettingsList = new object[pwdSettings.Count][];
            
            for (int i = 0; i < pwdSettings.Count; i++)
            {
                pwdSettingsList[i] = (new object[2] { pwdSettings[i].Key.ToString(), pwdSettings[i].Value.ToString() });
            }

            return pwdSettingsList;
        }

        public bool TestPasswordStrength(object[][] pwdSettings)
        {
            bool result = true;
            try
            {
                SystemSettings.SystemSettingsService sysSettings = new SystemSettings.SystemSettingsService(_userToken);
                // Column 1 of row 1 is passed first and column 1 of row 0 second, so callers must
                // send the rows in that order.
                result = sysSettings.TestPasswordStrength(pwdSettings[1][1].ToString(), pwdSettings[0][1].ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        public bool SavePasswordSettings(object[][] pwdSettings)
        {
            bool result = true;
            try
            {
                SystemSettings.SystemSettingsService sysSettings = new SystemSettings.SystemSettingsService(_userToken);
                BaseService baseService = new BaseService(_userToken);

                // The permission check runs before any change, so a denied caller leaves the
                // settings and the cache untouched.
                if (!baseService.CheckPermissions(ObjectType.System, PermissionType.Edit))
                {
                    throw new Exception("You do not have permission to update system settings");
                }

                // The cache is refreshed after the update whatever UpdatePasswordSettings returns,
                // true or false.
                result = sysSettings.UpdatePasswordSettings(pwdSettings);

                // refreshes the data instance cache
                RefreshDataInstanceCache();
                                
            }
            catch(Exception ex)
            {                
                throw ex;
            }
            return result;
        }

        public DataItemsContainer GetSystemInformation()
        {
            DataItemsContainer dataItemsContainer = new DataItemsContainer();
            SystemDetails sysDetails = new SystemDetails();

            // Each hashtable entry becomes a row, and rows are sorted by their first column read
            // as a string; a non-string key sorts as null. Count enumerates the sorted items
            // again.
            dataItemsContainer.Items = new CollectionConverter().ConvertHashTableToFlatArray(sysDetails.GetAllSystemInfo()).OrderBy(o => o[0] as string).AsEnumerable();
            dataItemsContainer.TotalItemCnt = dataItemsContainer.Items.Count();

            return dataItemsContainer;
        }

        public string UpdateSystem(object[][] patchUploadInfo)
        {
            BaseService baseService = new BaseService(_userToken);
            // Only callers with Edit on System may apply a patch. The upload rows are turned into
            // a hashtable, and SystemUpdater's result string is returned as-is.
            if (baseService.CheckPermissions(ObjectType.System, PermissionType.Edit))
            {
                SystemUpdater sysUpdater = new SystemUpdater();
                CollectionConverter converter = new CollectionConverter();
                return sysUpdater.UpdateSystem(converter.ConvertFlatArrayToHashTable(patchUploadInfo));
            }
            throw new Exception("You do not have permission to update the system.");
        }

        public DataItemsContainer MonitorSystemUpdates(string sPatchSID, string sLogType, string start, string limit)
        {
            SystemUpdater updater = new SystemUpdater();
            int startIndex = -1;
            int itemCnt = -1;
            // int.TryParse sets its out value to 0 on failure. For start="0" and limit="", that
            // gives startIndex 0 and itemCnt 0. The else branch restores -1 after a failed start
            // parse, and itemCnt then stays -1 because limit is not parsed.
            if (int.TryParse(start, out startIndex))
            {
                int.TryParse(limit, out itemCnt);
            }
            else
                startIndex = -1;

            return updater.MonitorFileUpdates(sPatchSID, sLogType, startIndex, itemCnt);
        }

        public Stream ExportSystemUpdateLog(string sPatchSID)
        {
            SystemUpdater updater = new SystemUpdater();
            XmlDocument xdoc = updater.ExportUpdateLog(sPatchSID);            
            // The writer is flushed but never closed, because closing an XmlTextWriter closes its
            // base stream, which must stay open for the response.
            XmlTextWriter xtw = new XmlTextWriter(new MemoryStream(), Encoding.UTF8);
            xdoc.WriteTo(xtw);
            xtw.Flush();
            HttpResponseMessageProperty rep = new HttpResponseMessageProperty();
            // Content-Disposition makes the client save the XML as an attachment named after the
            // patch SID with a .log extension.
            rep.Headers.Add("Content-Disposition", @"attachment; filename=""" + sPatchSID + @".log""");
            rep.Headers.Add("Content-Type", "application/xml");
            // The header property is attached to the current WCF operation's outgoing message, so
            // this method only works inside a service call.
            OperationContext.Current.OutgoingMessageProperties.Add(HttpResponseMessageProperty.Name, rep);
            // The stream is rewound so the response is read from the start and not from the end
            // left by writing.
            xtw.BaseStream.Position = 0;
            return xtw.BaseStream;
        }

        public string RecycleApp()
        {
            string sBinCopyFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin_copy");
            // A recycle is requested only when a bin_copy folder exists under the app base
            // directory and holds at least one file; otherwise nothing is written.
            if (Directory.Exists(sBinCopyFolder) && Directory.GetFiles(sBinCopyFolder).Count() > 0)
            {
                // Write log in temp bin_copy folder
                string sBinCopyLogFile = Path.Combine(sBinCopyFolder, DateTime.Now.Ticks + ".log");
                // The name is built from DateTime.Now.Ticks to keep it unique. ASP.NET restarts
                // the application when a file in bin changes, which is why the log is then moved
                // there.
                StreamWriter sw = new StreamWriter(sBinCopyLogFile);
                sw.Write(DateTime.Now.ToString() + "\t" + Directory.GetFiles(sBinCopyFolder).Count().ToString() + " files copied.");
                sw.Close();
                // Move log to bin folder to cause web app to be recycled
                File.Move(sBinCopyLogFile, Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin"), Path.GetFileName(sBinCopyLogFile)));
                return "App recycle in progress.  Please close all browser windows and log back into system.";
            }
            return "No recycle required";
        }

        public DataItemsContainer SystemUpdateLogs()
        {
            // Listing update logs is delegated entirely to SystemUpdater, with no permission check
            // here.
            return (new Obvetro.Workflow.AppService.SystemUpdater()).ListLogs();
        }


        public object[][] GetSystemUpdateOverrideSettings()
        {
            SystemUpdater updater = new SystemUpdater();
            // Reading the overrides needs no permission here. The overrides hashtable is flattened
            // into key/value rows.
            return (new CollectionConverter().ConvertHashTableToFlatArray(updater.OverridesTable)).ToArray();
        }

        public object[][] SaveSystemOverrideSettings(object[][] overrideSettings)
        {
            BaseService baseService = new BaseService(_userToken);
            if (!baseService.CheckPermissions(ObjectType.System, PermissionType.Edit))
            {
                throw new Exception("You do not have permission to update the system.");
            }
            SystemUpdater updater = new SystemUpdater();
            updater.SaveOverrideSettings(overrideSettings);
            // After saving, the same array it received is returned to the caller unchanged.
            return overrideSettings;
        }


        //////////////////////////////////
        // System Message Methods
        
        public SystemMessage.List GetSystemMessageList(string filters)
        {   
            Obvetro.Workflow.AppService.SystemMessage.SystemMessageService service = new Obvetro.Workflow.AppService.SystemMessage.SystemMessageService(_userToken);
            SystemMessage.List list = new SystemMessage.List();
            // Viewing the full message list requires ViewConfig on System; filters is a serialized
            // filter list turned into Filter objects.
            if (service.CheckPermissions(ObjectType.System, PermissionType.ViewConfig))
            {
                List<Filter> listFilters = Contracts.FilterService.Deserialize(filters);
                List<SystemMessage> messages = 
                    new List<SystemMessage>(service.List(listFilters).Select(m => SystemMessage.Converter.Import(m)));

                list.TotalItemCnt = messages.Count;
                list.Items = messages;

                // Messages are ordered by StartDate ascending, and no paging is applied, so
                // TotalItemCnt equals the number of items returned.
                list.Items = list.Items.OrderBy(m => m.StartDate).ToList();
            }
            else
            {
                throw new Exception("Permission to view denied");
            }
            return list;            
        }

        public SystemMessage GetSystemMessage(string sid)
        {
            Obvetro.Workflow.AppService.SystemMessage.SystemMessageService service = new Obvetro.Workflow.AppService.SystemMessage.SystemMessageService(_userToken);
            SystemMessage message = null;
            if (service.CheckPermissions(ObjectType.System, PermissionType.ViewConfig))
            {
                // Reading a single message requires ViewConfig, the same as the full list.
                message = SystemMessage.Converter.Import(service.Select(sid));
            }
            else
            {
                throw new Exception("Permission to view denied");
            }
            return message;
        }

        public SystemMessage.List GetActiveSystemMessageList(string filters)
        {
            // Active messages are returned without any permission check, unlike
            // GetSystemMessageList.
            Obvetro.Workflow.AppService.SystemMessage.SystemMessageService service = new Obvetro.Workflow.AppService.SystemMessage.SystemMessageService(_userToken);
            List<Filter> listFilters = Contracts.FilterService.Deserialize(filters);
            List<SystemMessage> messages =
                new List<SystemMessage>(service.ListActive(listFilters).Select(m => SystemMessage.Converter.Import(m)));

            SystemMessage.List list = new SystemMessage.List();
            list.TotalItemCnt = messages.Count;
            list.Items = messages;

            list.Items = list.Items.OrderBy(m => m.StartDate).ToList();

            return list;
            
        }

        public SystemMessage SaveSystemMessage(SystemMessage message)
        {
            Obvetro.Workflow.AppService.SystemMessage.SystemMessageService service = new Obvetro.Workflow.AppService.SystemMessage.SystemMessageService(_userToken);
            // An empty or null SID means insert and needs Create. Any other SID means update and
            // needs Edit. Each denial throws before the service is called.
            if (string.IsNullOrEmpty(message.SID)) // New Message
            {
                if (service.CheckPermissions(ObjectType.System, PermissionType.Create))
                {
                    service.Insert(SystemMessage.Converter.Export(message));
                }
                else
                {
                    throw new Exception("Permission to insert denied");
                }
            }
            else // Updated Message
            {
                if (service.CheckPermissions(ObjectType.System, PermissionType.Edit))
                {
                    service.Update(SystemMessage.Converter.Export(message));
                }
                else
                {
                    throw new Exception("Permission to update denied");
                }
            }
            // The same message object it received is returned.
            return message;
        }

    }
}
