/*
 * Builds search lists of workflow objects from database views, caches them per view or object
 * type, and filters them by the caller's permissions. GetSearchList reads the cache or falls back
 * to ListFromDB, optionally attaches stats and stores the list. It then applies type-specific
 * permission checks on every call, so a cached list is never returned unfiltered. ListFromDB maps
 * each view row to a SearchItem and carries any column prefixed x_ as a name and value pair.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Obvetro.Workflow.AppService
{
    public class SearchItem
    {
        public string SearchSID { get; set; }
        public string ObjectSID { get; set; }
        public string CategorySID { get; set; } //parent category
        public string CategoryName { get; set; }
        public string LanguageSID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string SourceText { get; set; }
        public DateTime ModifiedDate { get; set; }
        public int LD { get; set; }
        public double Weight { get; set; }
        public string Info { get; set; }
        public string CurrentPublishStatus { get; set; }
        public int Permissions { get; set; }

        // for stats
        public List<Stats> Stats { get; set; }
        public string MatchedPhrase { get; set; }
        public string[] PossibleMatches { get; set; }

        /// <summary>
        /// Pairs of column name and value from view columns starting with x_, with database nulls
        /// as null.
        /// </summary>
        public object[][] Attributes { get; set; }
        public bool HideInMyReports { get; set; } // for report access control
    }

    public class SearchService : BaseService
    {
        public SearchService(Token t) : base(t)
        {

        }

        public List<SearchItem> GetSearchList(ObjectType o, PermissionType permissionType, string[] statkeys)
        {
            return GetSearchList(o, permissionType, statkeys, string.Empty,string.Empty);
        }

        public List<SearchItem> GetSearchList(ObjectType o, PermissionType permissionType, string[] statkeys,string view_name,string platform)
        {
            List<SearchItem> items;
            // The cache key is the lowercased view name when one is given, otherwise the
            // lowercased object type name, so a custom view and the default list for a type are
            // cached separately.
            var cacheNo = "unknown";
            if(!string.IsNullOrEmpty(view_name))
            {
                cacheNo = view_name.ToLower();
            }
            else
            {
                cacheNo = o.ToString().ToLower();
            }
            // With stat keys the list is built anew, as a cached one may lack their stats.
            object cachedObject = statkeys == null ? GetCachedObject(CacheSettingKey.Search,cacheNo) : null;
            if (cachedObject == null)
            {
                // On a cache miss the database is queried, and when stats are requested each item
                // then triggers its own stats lookup.
                items = ListFromDB(o,view_name);
                if (statkeys != null)
                {
                    StatService statsserv = new StatService(_token);
                    items.ForEach((s) =>
                    {
                        if (statkeys != null)
                        {
                            s.Stats = statsserv.GetObjectStats(o, s.ObjectSID, statkeys, false);
                        }
                    });
                }

                // The list is cached even when built with stats, so a later call without stat keys
                // may receive items that carry Stats.
                SetCachedObject(CacheSettingKey.Search, items, items.Count, cacheNo);
            }
            else
            {
                items = (List<SearchItem>)cachedObject;
            }

            if (o == ObjectType.Process)
            {
                // Check permission again b/c out of sync

                if (permissionType == PermissionType.Run)
                {
                    // For Run, an item passes when the user holds the permission on its category
                    // or on the object itself, and its publish status is not Inactive.
                    // CurrentPublishStatus must parse as a PublishStatus name; Enum.Parse throws
                    // on the empty value that is set when the view lacks publish_status.
                    items = items.Where(s =>{            
                        return (
                            (s.CategorySID != string.Empty ? CheckPermissions(o, s.CategorySID, permissionType, (PublishStatus)Enum.Parse(typeof(PublishStatus), s.CurrentPublishStatus)) : false)
                        || CheckPermissions(o, s.ObjectSID, permissionType, (PublishStatus)Enum.Parse(typeof(PublishStatus), s.CurrentPublishStatus))
                        ) && (PublishStatus)Enum.Parse(typeof(PublishStatus), s.CurrentPublishStatus) != PublishStatus.Inactive; }).ToList();

                }
                else
                {
                    items = items.Where(s => { return (
                        (s.CategorySID != string.Empty ? CheckPermissions(o, s.CategorySID, permissionType, (PublishStatus)Enum.Parse(typeof(PublishStatus), s.CurrentPublishStatus)) : false)
                        || CheckPermissions(o, s.ObjectSID, permissionType, (PublishStatus)Enum.Parse(typeof(PublishStatus), s.CurrentPublishStatus))
                        );
                    }).ToList();
                }
                // On mobile, only processes whose cached definition has ExposeMobile set are kept,
                // and items whose process is not found are dropped.
                if (!string.IsNullOrEmpty(platform) && platform.Equals("mobile", StringComparison.OrdinalIgnoreCase))
                {
                    var result = new List<SearchItem>();
                    var proc = new Process.ProcessService(_token);
                    foreach (var item in items)
                    {
                        var singleProc = proc.SelectCached(item.ObjectSID);
                        if (singleProc != null && singleProc.ExposeMobile)
                        {
                            result.Add(item);
                        }
                    }
                    items = result;
                }
            }
            else if (o == ObjectType.Report || o == ObjectType.Form)
            {
                // Unlike processes, a report or form with a category is checked only against the
                // category, not against the object.
                items = items.Where(s => { return s.CategorySID != string.Empty ? CheckPermissions(o, s.CategorySID, permissionType) : CheckPermissions(o, s.ObjectSID, permissionType); }).ToList();

                // Reports flagged HideInMyReports are dropped unless the caller asks for
                // ViewConfig access.
                if ((o == ObjectType.Report) && (permissionType != PermissionType.ViewConfig))
                    items = items.Where(r => { return !r.HideInMyReports;}).ToList();
            }
            else
            {
                // Other types are checked against the object SID alone.
                items = items.Where(s => { return CheckPermissions(o, s.ObjectSID, permissionType); }).ToList();
            }
            return items;
        }

        public List<SearchItem> ListFromDB(ObjectType o,string view_name)
        {
            // Every view is aliased s. A non-empty view_name is appended as the table name;
            // otherwise the object type picks a vw_search_ view.
            var q = "select s.* from ";

            var items = new List<SearchItem>();
            if(string.IsNullOrEmpty(view_name))
            {
                switch (o)
                {
                    case ObjectType.Unknown: break;
                    case ObjectType.Widget: break;
                    case ObjectType.BizTime: break;
                    case ObjectType.Holiday: break;
                    case ObjectType.Process: q += "vw_search_process s"; break;
                    case ObjectType.Category: q += "vw_search_category s"; break;
                    case ObjectType.Form: q += "vw_search_Form s"; break;
                    case ObjectType.Group: q += "vw_search_Group s"; break;
                    case ObjectType.Contact: q += "vw_search_Contact s"; break;
                    case ObjectType.Role: q += "vw_search_Role s"; break;
                    case ObjectType.Report: q += "vw_search_Report s"; break;
                    default:
                        break;
                }
            }
            else
            {
                q += view_name + " s";
            }

            var ds = new DataService(_token);
            DataTable result = (DataTable)ds.Provider.DataTable(q);
            foreach (DataRow r in result.Rows)
            {
                object[][] atts = null;
                var cols = new String[r.Table.Columns.Count];
                for (int i = 0; i < result.Columns.Count; i++)
                {
                    cols[i] = result.Columns[i].ColumnName;
                }
                // Every column whose name starts with x_ becomes a [name, value] pair; a column
                // x_size holding 42 gives ["x_size", 42].
                atts = cols.Where(c => c.StartsWith("x_")).Select(c => new object[] { c, r[c] == DBNull.Value ? null : r[c] }).ToArray();

                // search_guid, sid, language_guid, name, description and text are required
                // columns; the others are optional and default to empty or DateTime.MinValue.
                // Description falls back to name. SourceText joins name with text, or with
                // description when text is null.
                var s = new SearchItem
                {
                    SearchSID = ParseGuid(r["search_guid"]),
                    ObjectSID = ParseGuid(r["sid"]),
                    LanguageSID = ParseGuid(r["language_guid"]),
                    Name = r["name"].ToString(),
                    Description = r["description"] == DBNull.Value ? r["name"].ToString() : r["description"].ToString(),
                    SourceText = r["name"].ToString() + " " + (r["text"] == DBNull.Value ? r["description"].ToString() : r["text"].ToString()),
                    CurrentPublishStatus = r.Table.Columns.Contains("publish_status") ? r["publish_status"].ToString() : string.Empty,
                    CategorySID = r.Table.Columns.Contains("category_sid") ? ParseGuid(r["category_sid"]) : string.Empty,
                    CategoryName = r.Table.Columns.Contains("category_name") ? r["category_name"].ToString() : string.Empty,
                    ModifiedDate = r.Table.Columns.Contains("modified_date") && r["modified_date"] != DBNull.Value ? (DateTime)r["modified_date"] : DateTime.MinValue,
                    Attributes = atts
                };

                if(r.Table.Columns.Contains("HideInMyReports"))
                {
                    // The column is cast to int, so its value must be an integer and not null.
                    s.HideInMyReports = ((int)r["HideInMyReports"] == 1);
                }

                items.Add(s);
            }


            return items;
        }



    }
}
