/*
 * Serves contextual help for UI features from the central CentralHelp table. HelpService reads all
 * help through a cached list that it loads from the database on a cache miss, sorted by FeatureID.
 * GetHelp filters that list by feature and logs each view. When a feature has no search-type
 * entry, GetHelp writes one built from a configured URL template and clears the cache so the next
 * read reloads. MappingList projects the same cached list into the lighter HelpMap shape for UI
 * mapping.
 */
namespace Obvetro.Workflow.AppService.Central
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data;
    using System.Linq;
    using System.Web;
    using Obvetro.Workflow.AppService;

    #region Help Mapping

    /// <summary>
    /// Lightweight projection of a help entry: which feature it belongs to, its scope and its type,
    /// without the text fields.
    /// </summary>
    public class HelpMap : BaseObject
    { 
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FeatureID { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public HelpScope Scope { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public HelpType Type { get; set; }

        public HelpMap()
        {

        }
    }

    #endregion

    /// <summary>
    /// Full help entry; adds the display Title, Text and Link to the HelpMap fields.
    /// </summary>
    public class Help : HelpMap
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Title { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Text { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Link { get; set; }

        public Help()
        {

        }

        #region Central Help Service

        /// <summary>
        /// Nested service; its AnonID constructor runs the CentralService anon-ID check and insert
        /// before any help call.
        /// </summary>
        public class HelpService : CentralService
        {
            public HelpService(AnonID aid) : base(aid)
            {
            }

            /// <summary>
            /// Returns the help entries for one feature, ensuring at least one of them has the
            /// search type by creating and storing it when absent.
            /// </summary>
            public List<Help> GetHelp(string featureID)
            {
                // We create the anon ID if it doesn't exist.
                if (!AnonIdExists())
                    CreateAnonID();
                // Each call records a view row, even when the feature has no stored help.
                LogView(featureID);
                // Stays empty when the setting is missing or empty, and then a generated search
                // entry gets an empty Link.
                string baseURL = string.Empty;
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["search_help_docs_baseurl"]))
                    baseURL = ConfigurationManager.AppSettings["search_help_docs_baseurl"].ToString();

                // We check to see if we find any help
                List<Help> featureHelp = this.List().Where(h => h.FeatureID == featureID).ToList();

                // We check for the search help.  If it doesn't exist
                // we create it.
                if (featureHelp.FindIndex(
                    delegate(Help sl)
                    {
                        // FindIndex returns -1 when no entry of the feature has the search type;
                        // that is the case that triggers the insert.
                        return sl.Type == HelpType.search;
                    }
                    ) == -1)
                {
                    // Example: with a base URL of docs/{searchterm} and featureID Invoice, Link
                    // becomes docs/Invoice and Title becomes "Search Help For: Invoice".
                    Help h =
                        new Help()
                        {
                            FeatureID = featureID,
                            Type = HelpType.search,
                            Scope = HelpScope.element,
                            Title = "Search Help For: " + featureID,
                            Link = baseURL.Replace("{searchterm}", featureID)
                        };

                    // Text is not written, so the stored search entry has no body text.
                    var qg = new QueryGenerator(_token, true);
                    qg.CreateInsertStatement("CentralHelp",
                        "SID", h.SID,
                        "FeatureID", h.FeatureID,
                        "Type", h.Type.ToString(),
                        "Scope", h.Scope.ToString(),
                        "Title", h.Title,
                        "Link", h.Link);

                    qg.ExecuteQuery(QueryReturnType.NonQuery);

                    // Sets the cached help list to null so that, once the cache reads back as
                    // null, List reloads from the database and picks up the new row.
                    this.SetCachedObject(CacheSettingKey.HelpList, null, null);

                    // featureHelp is a copy made by ToList, so adding here changes only the result
                    // of this call, not the cached list.
                    featureHelp.Add(h);
                }
                
                return featureHelp;
            }

            /// <summary>
            /// Writes one CentralHelpLog row linking the feature, the caller's anon SID and the UTC
            /// view time.
            /// </summary>
            public void LogView(string FeatureID)
            {
                var qg = new QueryGenerator(_token, true);
                // Set before CreateInsertStatement so it is in force when this insert statement is
                // built; ViewDate is supplied explicitly.
                qg.ExcludeAutoDates = true;
                qg.CreateInsertStatement("CentralHelpLog", "FeatureID", FeatureID, "AnonID", _anonID.SID, "ViewDate", DateTime.UtcNow);
                qg.ExecuteQuery(QueryReturnType.NonQuery);
            }

            /// <summary>
            /// Returns a list of HelpMap objects, built from the cached help, which allow
            /// for quick iterating and mapping of help features to the UI.
            /// </summary>
            /// <returns></returns>
            public List<HelpMap> MappingList()
            {
                var md = new List<HelpMap>();

                // Reads through List, so a cache miss triggers a database load here too.
                foreach (Help h in this.List())
                {
                    HelpMap m =
                        new HelpMap()
                        {
                            SID = h.SID,
                            FeatureID = h.FeatureID,
                            Type = h.Type,
                            Scope = h.Scope
                        };

                    md.Add(m);
                }

                return md;
            }

            /// <summary>
            /// Lists our Help from the cache, loading it from the database when it is not cached
            /// </summary>
            /// <returns></returns>
            public List<Help> List()
            {
                List<Help> hl = null;
                // A null return is treated as a cache miss, which also covers the null that
                // GetHelp stores to clear the cache.
                object tmpHelp = this.GetCachedObject(CacheSettingKey.HelpList);

                if (tmpHelp == null)
                {
                    // Get our help from the database
                    hl = this.ListFromDB();

                    // The list is cached together with its Count as the third argument.
                    this.SetCachedObject(CacheSettingKey.HelpList, hl, hl.Count);
                }
                else
                {
                    // Returns the cached instance itself; callers that modify it would change what
                    // later callers see.
                    hl = (List<Help>)tmpHelp;
                }

                return hl;
            }

            public List<Help> ListFromDB()
            {

                // Starts empty so a table with no rows yields an empty list rather than null.
                var hl = new List<Help>();

                QueryGenerator h = new QueryGenerator(_token, true);

                // An empty filter list, so the select covers every CentralHelp row.
                List<Filter> f = new List<Filter>();

                // Set before the select is built so that MapDataToObjects can match the result
                // columns to Help properties.
                h.UseObjectAliases = true;

                // Create 1 big query;
                h.CreateSelectStatement("CentralHelp", f, "SID", "FeatureID", "Title", "Link", "Type", "Scope", "Text");
                
                // Run the statement
                DataTable helpDT = h.ExecuteQuery(QueryReturnType.DataTable) as DataTable;

                // Mapping only runs when rows exist; otherwise the empty list from above is
                // returned.
                if (helpDT.Rows.Count > 0)
                {
                    // Map our data to our lists
                    hl = h.MapDataToObjects(helpDT, typeof(Help), typeof(List<Help>)) as List<Help>;
                }

                // Sorted by FeatureID so List and MappingList give entries grouped by feature.
                return hl.OrderBy(help => help.FeatureID).ToList<Help>();
            }
        }

        #endregion
    }
}
