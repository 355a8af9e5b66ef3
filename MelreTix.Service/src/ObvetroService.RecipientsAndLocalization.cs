/*
 * Service operations that wrap the workflow app services for instance task history, instance
 * evaluation, localization labels, task and instance recipients, group member searches and
 * navigation menus. Most methods create a fresh app service with the caller's _userToken, call it,
 * and convert the results into Contracts types through their Converter Import or Export. Recipient
 * changes on a process task mark the owning process as updated, and changes on an instance task
 * clear the cached instance; both kinds then return the recipient list as it now stands.
 * Navigation items are read from an XML file once per data ID and kept in AppDomain data, and each
 * call filters that shared list for the current user.
 */
using System;
using System.IO;
using System.Xml;
using System.Web;
using System.Data;
using System.Web.Hosting;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Xml.Serialization;
using Obvetro.ObjConversionService;
using Obvetro.Common;
using Obvetro.Workflow.AppService;
using static Obvetro.Workflow.AppService.Task;
using static Obvetro.Workflow.AppService.LanguageText;
using static Obvetro.Workflow.AppService.Language;
using static Obvetro.Workflow.AppService.InstanceTask;

namespace MelreTix.Service
{
    public partial class ObvetroService
    {        

        #region InstanceTask Actions
        public Object[][] GetInstanceTasks(string instance_sid)
        {
            InstanceTaskService instTaskServ = new InstanceTaskService(_userToken);

            // Only user-ranked tasks not excluded from history are kept, newest first, so the
            // result reads as the instance's visible history.
            var instTasks = instTaskServ.List(instance_sid)                                   
                                    .Where(it=> it.BaseTask.TaskQueueRank.Equals(Obvetro.Workflow.AppService.TaskQueueRank.UserRanked) && it.BaseTask.ExcludeHistory == false)
                                    .OrderByDescending(auditTask=>auditTask.CreatedDate);

            CollectionConverter cc = new CollectionConverter();
            string[] fields = new string[]{"SID", "BaseTask.Name", "BaseTask.TaskTypeSID", "StartDate", "EndDate", "TaskState"};

            // Each row holds the values of the listed fields in that order, flattened from the
            // nested BaseTask properties; the TaskState by name.
            return cc.ConvertCollectionToFlatArray(instTasks, true, fields).Select(row => row.Select(v => v is Enum ? v.ToString() : v).ToArray()).ToArray();
        }
        #endregion
        #region Instance Actions
        /// <summary>
        /// Returns null both when no instance has the given SID and when evaluation yields no list,
        /// so callers cannot tell those two cases apart.
        /// </summary>
        public Contracts.InstanceRecipientTask[] Evaluate(string instance_sid)
        {
            Obvetro.Workflow.AppService.Instance.InstanceService instanceServ = new Obvetro.Workflow.AppService.Instance.InstanceService(_userToken);
            Obvetro.Workflow.AppService.Instance instance = instanceServ.Select(instance_sid);
            Obvetro.Workflow.AppService.InstanceRecipientTaskList instTasks = null;

            if (instance != null)
            {
                instTasks = instanceServ.Evaluate(instance);
            }

            if (instTasks != null)
            {
                return instTasks.Select(irt => Contracts.InstanceRecipientTask.Converter.Import(irt)).ToArray();
            }
            else
            {
                return null;
            }

        }
        #endregion

        #region Localization        
        public int LocalizationSaveDefaultList(string[] defaultLabels)
        {
            LanguageTextService langTextServ = new LanguageTextService(_userToken);
            // filter the list to avoid adding duplicate values
            IEnumerable<string> enteredLabels = defaultLabels.ToList().Distinct().Except(langTextServ.List(true).Select(el => el.DefaultText).Distinct());
            // Count and the loop each enumerate the lazy query over that same fetched snapshot, so
            // the count returned equals the number of phrases saved.
            int addCount = enteredLabels.Count();
            foreach (string phrase in enteredLabels)
            {
                langTextServ.SaveDefaultPhrase(phrase);
            }

            return addCount;
        }
        public Contracts.LanguageText LocalizationSaveTranslation(Contracts.LanguageText translation)
        {
            LanguageTextService langTextServ = new LanguageTextService(_userToken);

            // A missing SID means the translation is new and is inserted; otherwise the row
            // already exists and is updated or deleted.
            if (string.IsNullOrEmpty(translation.SID))
            {
                if (langTextServ.CheckPermissions(ObjectType.System, PermissionType.Create))
                {
                    langTextServ.Insert(Contracts.LanguageText.Converter.Export(translation));
                }
                else
                {
                    throw new Exception("Permission to insert denied");
                }
            }
            else
            {
                // The update path checks the same Create permission on System objects that the
                // insert path uses.
                if (langTextServ.CheckPermissions(ObjectType.System, PermissionType.Create))
                {
                    // An empty translation for any language other than the default removes it.
                    if (string.IsNullOrEmpty(translation.TranslatedText) && (translation.LanguageName != "US English"))
                    {
                        langTextServ.Delete(Contracts.LanguageText.Converter.Export(translation));
                    }
                    else
                    {
                        langTextServ.Update(Contracts.LanguageText.Converter.Export(translation));
                    }
                }
                else
                {
                    throw new Exception("Permission to update denied");
                }
            }

            // The caller gets back the same object it passed in, not a record re-read after the
            // save.
            return translation;
        }
        public Contracts.LanguageText.List LocalizationAdminLabelList(String languagesid, String start, String count, String sort, String dir, String filters)
        {
            // Sort and dir are checked before anything else because they are later joined into the
            // dynamic OrderBy string.
            BaseService.VerifySQLParams(sort, dir);
            // The SID is lowercased so the case-insensitive GUID comparisons below, which also
            // lowercase the stored GUIDs, can use plain equality.
            languagesid = languagesid.ToLowerInvariant();
            LanguageTextService langTextServ = new LanguageTextService(_userToken);
            LanguageService langServ = new LanguageService(_userToken);
            string langName = langServ.Select(languagesid)[0].LanguageName;

            if (langTextServ.CheckPermissions(ObjectType.System, PermissionType.Create))
            {

                var filterList = Contracts.FilterService.Deserialize(filters) ?? new List<Filter>();

                LanguageTextList languageTextList = langTextServ.List();

                IEnumerable<LanguageText> others = languageTextList.Where(l => l.LanguageGuid.ToLowerInvariant() == languagesid);
                
                // This fixed GUID selects the rows treated as the master label list; every
                // returned row comes from one of them.
                List<LanguageText> defaultList = languageTextList.Where(l => l.LanguageGuid.ToLowerInvariant() == "2A803D80-DE6D-4ADC-A642-4E3D831F5460".ToLowerInvariant()).ToList(); //add the us standard english
                List<Contracts.LanguageText> ltList = new List<Contracts.LanguageText>();
                // Each default label yields exactly one row, so the list always has as many rows
                // as there are default labels, whether or not a translation exists.
                foreach (LanguageText defaultLabel in defaultList)
                {
                    // prevents default lang from being added
                    if (languagesid != "2A803D80-DE6D-4ADC-A642-4E3D831F5460".ToLowerInvariant())
                    {
                        IEnumerable<LanguageText> matchingOtherLang = others.Where(t => t.DefaultText == defaultLabel.DefaultText);
                        // When several stored translations share the default text, the first one
                        // is used.
                        if (matchingOtherLang.Count() > 0)
                        {
                            LanguageText lt = matchingOtherLang.FirstOrDefault();
                            ltList.Add(new Contracts.LanguageText { SID = lt.SID, LanguageName = langName, LanguageGuid = languagesid, DefaultText = defaultLabel.DefaultText, TranslatedText = lt.TranslatedText });
                        }
                        else
                        {
                            // A label with no translation yet gets a row without SID or translated
                            // text, so saving it later goes through the insert path of
                            // LocalizationSaveTranslation.
                            ltList.Add(new Contracts.LanguageText { DefaultText = defaultLabel.DefaultText, LanguageName = langName, LanguageGuid = languagesid });
                        }
                        
                    }
                    else
                    {                    
                       // When the requested language is the default one, the default rows are
                       // returned as they are, each carrying its own SID and text.
                       ltList.Add(new Contracts.LanguageText { SID = defaultLabel.SID, LanguageName = langName, LanguageGuid = defaultLabel.LanguageGuid, DefaultText = defaultLabel.DefaultText, TranslatedText = defaultLabel.TranslatedText });
                    }
                }

                if (String.IsNullOrEmpty(sort))
                {
                    sort = "DefaultText";
                }

                // The filters are turned into a dynamic LINQ where clause; an empty result means
                // no filtering, so only the ordering is applied.
                string linqWhere = FilterService.GetLinqQuery(filterList);
                IQueryable<Contracts.LanguageText> collection = null;
                if (!String.IsNullOrEmpty(linqWhere))
                {
                        collection = ltList.AsQueryable().Where(FilterService.GetLinqQuery(filterList)).OrderBy(sort + " " + dir);
                }
                else
                {
                    collection = ltList.AsQueryable().OrderBy(sort + " " + dir);
                }

                // Without start the page begins at 0, and without count it is int.MaxValue, so
                // omitting both returns every row.
                int start_number = 0;
                int count_number = int.MaxValue;

                if (!String.IsNullOrEmpty(start))
                {
                    start_number = int.Parse(start);
                }
                if (!String.IsNullOrEmpty(count))
                {
                    count_number = int.Parse(count);
                }
                ltList = collection.Page(start_number, count_number).ToList();

                var ltListToReturn = new Contracts.LanguageText.List { Items = ltList };
                // The total is the number of default labels, taken before filtering and paging, so
                // it does not shrink when filters are applied.
                ltListToReturn.TotalItemCnt = defaultList.Count();

                return ltListToReturn;
            }
            else
            {
                throw new Exception("You do not have permission manage labels");
            }
        }
        public Dictionary<string, string> LocalizationUserLabelList()
        {
            LanguageTextService langTextServ = new LanguageTextService(_userToken);
            var returnDictionary = langTextServ.UserList();
            // The extra "sysadmin" entry holds "True" or "False" from the Create permission check,
            // so the client receives the labels and the admin flag in one dictionary.
            returnDictionary.Add("sysadmin", langTextServ.CheckPermissions(ObjectType.System, PermissionType.Create).ToString());
            return returnDictionary;
        }

        public string LocalCultureCode()
        {
            // Precedence is the token's locale, then the "iapi_culture" message property, then the
            // current thread's culture name.
            if (_userToken != null && !String.IsNullOrEmpty(_userToken.Locale))
            {
                return _userToken.Locale;
            }
            if (System.ServiceModel.OperationContext.Current.IncomingMessageProperties.ContainsKey("iapi_culture"))
            {
                string wcfCulture = System.ServiceModel.OperationContext.Current.IncomingMessageProperties["iapi_culture"] as string;
                if (!String.IsNullOrEmpty(wcfCulture))
                {
                    // At most the first five characters are kept, so "en-US-x" becomes "en-US"
                    // and "de" stays "de".
                    return wcfCulture.Substring(0, Math.Min(5, wcfCulture.Length));
                }
            }
            return System.Threading.Thread.CurrentThread.CurrentCulture.Name;
        }
        #endregion
        #region Group Roster

        public Contracts.GroupMember.List SearchMembers(string start, string count, string sort, string dir, string filter, string include)
        {
            Obvetro.Workflow.AppService.Group.GroupService groupServ = new Obvetro.Workflow.AppService.Group.GroupService(_userToken);

            // Integer division turns the row offset into a page index: start 40 with count 20
            // gives page 2, and start 45 also gives page 2. A count of 0 throws
            // DivideByZeroException.
            int page = Convert.ToInt32(int.Parse(start) / int.Parse(count));
            int totalCount = -1;

            List<GroupMember> memberList = groupServ.MemberSearch(filter, page, int.Parse(count), int.Parse(include), dir);
            // The total comes from a separate count query with the same filter and include values,
            // not from the length of the page.
            totalCount = groupServ.MemberSearchCnt(filter, int.Parse(include));

            List<Contracts.GroupMember> returnList = memberList.Select(m => Contracts.GroupMember.Converter.Import(m)).ToList();

            var returnValue = new Contracts.GroupMember.List { Items = returnList };
            returnValue.TotalItemCnt = totalCount;
            return returnValue;
        }
        public Contracts.GroupMember.List SearchNonGroupMembers(string group_guid, string start, string count, string sort, string dir, string filter, string include)
        {
            Obvetro.Workflow.AppService.Group.GroupService groupServ = new Obvetro.Workflow.AppService.Group.GroupService(_userToken);

            // Same offset-to-page conversion as SearchMembers, with the same behaviour on a zero
            // count.
            int page = Convert.ToInt32(int.Parse(start)/int.Parse(count));
            int totalCount = -1;

            // Unlike SearchMembers, this search also passes sort along with the group GUID.
            List<GroupMember> memberList = groupServ.NonMemberSearch(group_guid, filter, page, int.Parse(count), int.Parse(include), sort, dir);
            totalCount = groupServ.NonMemberSearchCnt(group_guid, filter, int.Parse(include));

            List<Contracts.GroupMember> returnList = memberList.Select(m => Contracts.GroupMember.Converter.Import(m)).ToList();

            var returnValue = new Contracts.GroupMember.List { Items = returnList };
            returnValue.TotalItemCnt = totalCount;
            return returnValue;

        }
        public Contracts.Recipient.List TaskRecipients(string task_sid)
        {
            RecipientService recServ = new RecipientService(_userToken);
            // The whole list is returned without paging, so the total equals the number of items.
            var memberList = recServ.RecipientList(task_sid, true);
            int totalCount = memberList.Count;

            List<Contracts.Recipient> returnList = memberList.Select(m => Contracts.Recipient.Converter.Import(m)).ToList();

            var returnValue = new Contracts.Recipient.List { Items = returnList };
            returnValue.TotalItemCnt = totalCount;
            return returnValue;
        }
        public Contracts.Recipient.List AddRecipients(string task_sid, IEnumerable<Contracts.GroupMember> members)
        {
            RecipientService recServ = new RecipientService(_userToken);
            List<GroupMember> memberList = new List<GroupMember>( members.Select(m => Contracts.GroupMember.Converter.Export(m)));
            recServ.AddMembers(memberList, task_sid);

            // The owning process is marked updated after the members are added, and the refreshed
            // recipient list is then read back.
            MarkTaskProcessUpdated(task_sid);

            return TaskRecipients(task_sid);
        }
        public Contracts.Recipient.List UpdateRecipientOrder(Object[][] recipientOrderData)
        {
            RecipientService recServ = new RecipientService(_userToken);
            // Row 0 is a header whose second column holds the task SID; each later row is
            // [recipient SID, order]. For [[x, "t1"], ["r1", 2]], recipient r1 gets order 2 and
            // the list for "t1" is returned.
            for (int i = 1; i < recipientOrderData.Length; i++)
            {
                // The cast needs the order to be a boxed int; any other numeric type throws
                // InvalidCastException.
                recServ.UpdateOrder(recipientOrderData[i][0] as string, (int)recipientOrderData[i][1]);
            }
            return TaskRecipients(recipientOrderData[0][1] as string);
        }
        public Contracts.Recipient.List RemoveRecipients(string task_sid, IEnumerable<Contracts.GroupMember> members)
        {
            RecipientService recServ = new RecipientService(_userToken);
            List<GroupMember> memberList = new List<GroupMember>(members.Select(m => Contracts.GroupMember.Converter.Export(m)));
            recServ.RemoveMembers(memberList, task_sid);
            MarkTaskProcessUpdated(task_sid);

            return TaskRecipients(task_sid);
        }
        public Contracts.GroupMember.List DynamicRecipients(string task_sid, string search)
        {
            // The task's ProcessID is used to load every task in the same process, and the dynamic
            // members are built from that task list.
            string did = new TaskService(_userToken).Select(task_sid)[0].ProcessID;

            List<Task> fullTaskList = new TaskService(_userToken).FullList(did);

            // dynamic groups don't need a Group GUID so just pass in null
            var memberList = new Obvetro.Workflow.AppService.Group.GroupService(_userToken).DynamicMemberList(null, fullTaskList);

            var returnList = memberList.Select(m => Contracts.GroupMember.Converter.Import(m)).ToList();
            // The search keeps only members whose name contains the text, ignoring case, so "ann"
            // matches "Joanne".
            if (!String.IsNullOrEmpty(search))
            {
                returnList.RemoveAll(m => m.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) == -1);
            }


            var returnValue = new Contracts.GroupMember.List { Items = returnList };
            // The total is counted after the search filter, so it matches the items returned.
            returnValue.TotalItemCnt = returnList.Count;
            return returnValue;            
        }

        public void MarkTaskProcessUpdated(string task_sid)
        {
            // The process is found through the task, so a task SID is enough for callers to flag
            // its process as changed.
            var task = new TaskService(_userToken).Select(task_sid).FirstOrDefault();
            
            new Obvetro.Workflow.AppService.Process.ProcessService(_userToken).MarkProcessUpdated(task.ProcessID);
        }

        public Contracts.Recipient.List InstanceTaskRecipients(string itask_sid)
        {
            RecipientService recServ = new RecipientService(_userToken);

            int totalCount = -1;
            // The instance list is returned whole, without paging, so the total equals its length.
            List<GroupMember> memberList = recServ.InstanceRecipientList(itask_sid);

            totalCount = memberList.Count;

            List<Contracts.Recipient> returnList = memberList.Select(m => Contracts.Recipient.Converter.Import(m)).ToList();

            var returnValue = new Contracts.Recipient.List { Items = returnList };
            returnValue.TotalItemCnt = totalCount;
            return returnValue;
        }
        public Contracts.Recipient.List AddInstanceRecipients(string itask_sid, IEnumerable<Contracts.GroupMember> members)
        {
            InstanceTaskService instTaskServ = new InstanceTaskService(_userToken);
            Obvetro.Workflow.AppService.Instance.InstanceService instanceServ = new Obvetro.Workflow.AppService.Instance.InstanceService(_userToken);
            // The instance task is loaded first because its InstanceSID is needed to find the
            // instance whose cache is cleared.
            InstanceTask itask = instTaskServ.Select(itask_sid);
            var instance = instanceServ.Select(itask.InstanceSID);

            RecipientService recServ = new RecipientService(_userToken);
            List<GroupMember> memberList = new List<GroupMember>(members.Select(m => Contracts.GroupMember.Converter.Export(m)));
            recServ.AddInstanceMembers(memberList, itask_sid);

            // The cached instance is cleared after the members are added, so later reads load the
            // instance again.
            instanceServ.clearCachedInstance(instance.SID);

            return InstanceTaskRecipients(itask_sid);


        }
        public Contracts.Recipient.List RemoveInstanceRecipients(string itask_sid, IEnumerable<Contracts.GroupMember> members)
        {
            InstanceTaskService instTaskServ = new InstanceTaskService(_userToken);
            Obvetro.Workflow.AppService.Instance.InstanceService instanceServ = new Obvetro.Workflow.AppService.Instance.InstanceService(_userToken);
            
            InstanceTask itask = instTaskServ.Select(itask_sid);
            
            // Here the cache is cleared before the members are removed, the reverse of the order
            // used in AddInstanceRecipients.
            instanceServ.clearCachedInstance(itask.InstanceSID);

            RecipientService recServ = new RecipientService(_userToken);
            List<GroupMember> memberList = new List<GroupMember>(members.Select(m => Contracts.GroupMember.Converter.Export(m)));
            recServ.RemoveInstanceMembers(memberList, itask_sid);

            return InstanceTaskRecipients(itask_sid);


        }
        public Contracts.Recipient.List UpdateInstanceRecipientOrder(Object[][] recipientOrderData)
        {
            RecipientService recServ = new RecipientService(_userToken);
            // Rows from index 1 on are [recipient SID, order], as in UpdateRecipientOrder.
            for (int i = 1; i < recipientOrderData.Length; i++)
            {
                recServ.UpdateInstanceOrder(recipientOrderData[i][0] as string, (int)recipientOrderData[i][1]);
            }
            // Here the instance task SID is read from the first column of the header row, not the
            // second column used in UpdateRecipientOrder.
            return InstanceTaskRecipients(recipientOrderData[0][0] as string);
        }
        #endregion

        #region Navigation
        public List<Contracts.NavigationItem> GetNavItems(string navfilename)
        {
            // The list is cached per data ID in AppDomain data, so navfilename only matters on the
            // first call for a given data ID; later calls reuse that list whatever file name they
            // pass.
            object appData = AppDomain.CurrentDomain.GetData("navigation_" + _userToken.DataID);
            IEnumerable<Contracts.NavigationItem> list = null;
            LanguageTextService langTextServ = null;
            Obvetro.Workflow.AppService.DataInstance dataInstance = null; ;
            if (appData == null)
            {
                // Load data wide navigation.
                string navPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "navigation", _userToken.DataID);
                string path = NavigationFilePath(navPath, navfilename);
                XmlDocument doc = new XmlDocument();
                // If the data ID's own folder has no such file, the path is rebuilt from the
                // folder with the data ID cut off: base/navigation/abc becomes base/navigation/.
                if (!File.Exists(path))
                {// dev issue, get nav from test instance
                    path = NavigationFilePath(navPath.Substring(0, navPath.LastIndexOf(_userToken.DataID)), navfilename);
                }
                doc.Load(path);
                list = Deserialize(doc.OuterXml.ToString(), typeof(List<Contracts.NavigationItem>), typeof(Contracts.NavigationItem)) as IEnumerable<Contracts.NavigationItem>;
                // The unfiltered list is what gets cached, so it is shared by every user of the
                // same data ID.
                AppDomain.CurrentDomain.SetData("navigation_" + _userToken.DataID, list);
            }
            else
            {
                list = (IEnumerable<Contracts.NavigationItem>)appData;
            }
            
            langTextServ = new LanguageTextService(_userToken);
            dataInstance = _userToken.GetDataInstance();
            // Filtering runs on every call with services built from the current token, so each
            // user gets their own view of the shared list.
            return FilterList(list, new BaseService(_userToken), langTextServ, dataInstance);
        }

        private static string NavigationFilePath(string baseFolder, string fileName)
        {
            // A trailing separator is appended so the prefix check below compares whole folder
            // names; without it "navigation\abc2\x.xml" would also start with "navigation\abc".
            string basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments, so a name like "..\other\x.xml" produces a path
            // outside the base folder.
            string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            // The comparison ignores case; any resolved path outside the base folder throws
            // ArgumentException instead of being read.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid navigation file name", "navfilename");
            }
            return fullPath;
        }
        #endregion        
    }
}
