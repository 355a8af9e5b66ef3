/*
 * Models a display tab for a token's user and stores it in the TAB table, with its widgets linked
 * through TAB_XREF rows. The nested TabService builds each query through a new DataService or
 * QueryGenerator and adds its values as provider parameters. Select and TabList turn rows into Tab
 * objects through GetFromDataRow, then run ListTabWidget once per tab to fill Widgets. Deletes are
 * soft: they stamp DELETED_DATE and DELETED_BY. Updates and the widget listing skip rows that are
 * already stamped. Insert, Update and Delete record history through LogHistory, but the tab-widget
 * methods do not.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Security.Cryptography;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// A Tab object holds display information for a given token.
    /// </summary>
    public class Tab : BaseObject
    {
        /// <summary>
        /// Backs Settings. Bit 0 is the default-tab flag that DefaultTab reads and writes. The
        /// other bits pass through untouched.
        /// </summary>
        private int _settings;
        public string Title { get; set; }
        public string Layout { get; set; }
        public string Banner { get; set; }
        public int Ordinal { get; set; }
        public List<TabWidget> Widgets { get; set; }

        public int Settings { get { return _settings; } set { _settings = value; } }

        /// <summary>
        /// The token user's permissions on tabs, from their roles: the web service checks them before it
        /// shows or deletes a tab.
        /// </summary>
        public new int ObjectPermissions => _token == null ? 0 : new BaseService(_token).GetPermissions(ObjectType.Tab, SID);

        /// <summary>
        /// Exposes bit 0 of Settings as a bool. Both the getter and the setter leave every higher
        /// bit as it was.
        /// </summary>
        [WebServiceExposeAttribute(WSAttrType.Ignore)]
        public bool DefaultTab
        {
            // We do a bitmask with the first bit, for default tab.
            get
            {
                return (_settings & 0x1) == 0x1;
            }
            set
            {
                // If we set this to false, and it used to be true, we subtract 1, changing it.
                // If we set this to true and it's already true, don't change the value
                // If we set this to true and it was false, and set it to true, +1

                // True -> False
                if ((_settings & 0x1) == 0x1 && !value)
                {
                    // Decrementing clears bit 0 only because bit 0 is known to be set on this
                    // path. For example, 5 (binary 101) becomes 4 (binary 100) and the higher bit
                    // survives.
                    _settings--;
                }
                else // False -> True
                    if ((_settings & 0x1) == 0x0)
                    {
                        // Bit 0 is clear on this path, so incrementing sets it without a carry.
                        // For example, 4 becomes 5. Passing false when the bit is already clear
                        // changes nothing.
                        if (value)
                            _settings++;
                    }
                    else
                        return;


            }
        }
        /// <summary>
        /// Both constructors set _seqcolumn to TAB_ID. This one also attaches the token and sets
        /// tv, which the parameterless one leaves unset.
        /// </summary>
        public Tab(Token t)
        {
            _token = t;
            _seqcolumn = "TAB_ID";
            tv = true;
        }
        public Tab()
        {
            _seqcolumn = "TAB_ID";
        }

        /// <summary>
        /// Each method creates its own DataService or QueryGenerator from the token it was built
        /// with, so no parameters carry over from one call to the next.
        /// </summary>
        public class TabService : BaseService
        {
            
            public TabService(Token t) : base(t) { }

            public Tab Select(string tab_sid)
            {
                // Starts with an empty Tab that already has the token. That Tab is what comes back
                // when the lookup fails.
                Tab t = new Tab(_token);

                string sql;

                sql = "select * from tab where tab_guid = @tab_guid";

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@tab_guid", System.Data.DbType.Guid, tab_sid);

                DataTable dt = ds.Provider.DataTable(sql);

                // Zero rows, or more than one, leave the empty Tab from above in place, so the
                // caller gets an unfilled Tab rather than null or an exception.
                if (dt.Rows.Count == 1)
                {
                    DataRow dr = dt.Rows[0];
                    t = GetFromDataRow(dr);
                    t.Widgets = ListTabWidget(t.SID);
                }

                return t;
            }

            public Tab Update(Tab tab)
            {
                string sql;

                // The match is on tab_guid and a null deleted_date, so a soft-deleted tab is not
                // changed. History is still logged after the statement.
                sql = @"update tab set 
            title = @title, banner = @banner, 
            layout = @layout,
            settings = @settings,
            ordinal = @ordinal,
            modified_date = @modified_date,  
            modified_by = @modified_by 
            where tab_guid = @tab_guid and deleted_date is null";
                
                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@title", System.Data.DbType.String, tab.Title);
                ds.Provider.AddParameter("@tab_guid", System.Data.DbType.Guid, tab.SID);
                ds.Provider.AddParameter("@banner", System.Data.DbType.String, tab.Banner);
                ds.Provider.AddParameter("@layout", System.Data.DbType.String, tab.Layout);
                // Settings and Ordinal are sent as Int16 even though the properties are int.
                ds.Provider.AddParameter("@settings", System.Data.DbType.Int16, tab.Settings);
                ds.Provider.AddParameter("@ordinal", System.Data.DbType.Int16, tab.Ordinal);
                ds.Provider.AddParameter("@modified_date", System.Data.DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@modified_by", System.Data.DbType.Guid, _token.UserID);

                ds.Provider.ExecuteNonQuery(sql);
                
                LogHistory(_token, tab, ObjectHistoryAction.Update);

                // Returns the same object it was given. The modified date and user are written
                // only to the database, not back onto tab.
                return tab;              
            }
            public Tab Insert(Tab tab)
            {
                string sql;

                sql = @"insert into tab (tab_guid, tab_id, title, banner, layout, settings, ordinal, created_date, created_by)
                        values (@tab_guid,@tab_id,@title, @banner, @layout, @settings, @ordinal, @created_date, @created_by)";

                // Stores the service's token on the tab before the insert. This is the tab that
                // gets returned and passed to LogHistory.
                tab.Token = _token;
                
                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@tab_id", System.Data.DbType.Int32, tab.ID);
                ds.Provider.AddParameter("@title", System.Data.DbType.String, tab.Title);
                ds.Provider.AddParameter("@tab_guid", System.Data.DbType.Guid, tab.SID);
                ds.Provider.AddParameter("@banner", System.Data.DbType.String, tab.Banner);
                ds.Provider.AddParameter("@layout", System.Data.DbType.String, tab.Layout);
                // Int32.MinValue is treated as unset and stored as 0. Any other value, including
                // 0, is stored as it is.
                ds.Provider.AddParameter("@settings", System.Data.DbType.Int16, tab.Settings == Int32.MinValue ? 0 : tab.Settings);
                // Both Int32.MinValue and 0 become ordinal 1, so a new tab with Ordinal 0 is
                // stored at 1, and one with Ordinal 3 stays at 3. GetFromDataRow likewise reads a
                // null ordinal as 1.
                ds.Provider.AddParameter("@ordinal", System.Data.DbType.Int16, tab.Ordinal == Int32.MinValue || tab.Ordinal == 0 ? 1 : tab.Ordinal);
                ds.Provider.AddParameter("@created_date", System.Data.DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@created_by", System.Data.DbType.Guid, _token.UserID);

                ds.Provider.ExecuteNonQuery(sql);
                LogHistory(_token, tab, ObjectHistoryAction.Insert);
                return tab;
            }
            public Object Delete(Tab tab)
            {
                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@deleted_date", System.Data.DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@deleted_by", System.Data.DbType.Guid, _token.UserID);
                ds.Provider.AddParameter("@tab_guid", System.Data.DbType.Guid, tab.SID);
                // Turned off before the loop so that the three parameters added above are kept and
                // reused by all four statements on the same provider.
                ds.Provider.DisposeParameters = false;
                
                string setClause = @" SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by ";
                string whereClause = @" WHERE tab_GUID = @tab_guid AND DELETED_DATE IS NULL";

                // Statement order: widget links on the tab first, then role links scoped to the
                // tab, then roles owned by the tab, and the tab row last.
                string[] sqls = new string[] { @"UPDATE TAB_XREF " + setClause + "WHERE TAB_GUID = @tab_guid AND DELETED_DATE IS NULL ",
            "UPDATE ROLE_XREF " + setClause + "WHERE SCOPE_GUID = @tab_guid AND SCOPE_OBJECT = 'Tab' AND DELETED_DATE IS NULL ",
            "UPDATE ROLE " + setClause + " WHERE OWNER_GUID = @tab_guid AND DELETED_DATE IS NULL ",
            "UPDATE TAB " + setClause + whereClause};
                
                Object result = null;

                foreach (string s in sqls)
                {
                    try
                    {
                        // Each statement runs in its own try. A failure is logged with its SQL
                        // text and the loop goes on. result ends up holding the value from the
                        // last statement that did not throw, or null if all of them threw.
                        result = ds.Provider.ExecuteNonQuery(s);
                    }
                    catch (Exception ex)
                    {
                        LogError(ex, s);
                    }
                }
                
                // History is logged whether or not any of the statements succeeded.
                LogHistory(_token, tab, ObjectHistoryAction.Delete);
                return result;
            }
            /// <summary>
            /// Counts tabs that match the filters after mapping them through MapFilters.
            /// </summary>
            public int TabsFilterCountList(List<Filter> filters)
            {
                DataService ds = new DataService(_token);

                int count = 0;

                QueryGenerator qgen = new QueryGenerator(_token, true);
                qgen.CreateCountStatement("Tab", "*", MapFilters(filters, "Tab"), false, true);
                try
                {
                    // If the count query throws, or returns text that int.Parse rejects, the error
                    // is logged and 0 is returned.
                    count = int.Parse(qgen.Provider.GetSingleItem(qgen.Statement));
                }


                catch (Exception ex)
                {
                    LogError(ex);
                }

                return count;
            }
            public List<Tab> TabList(int page, int count, string sort, List<Filter> filterList)
            {
                List<Tab> tabList = new List<Tab>();

                QueryGenerator qgen = new QueryGenerator(_token, true);


                // The filters are passed through as given, without the MapFilters step that
                // TabsFilterCountList applies.
                qgen.CreateSelectStatement("Tab", "*", filterList, false, true);

                if (string.IsNullOrEmpty(sort))
                {
                    qgen.AppendSort("Tab", "CreatedDate", "Desc", false);
                }
                else
                {
                    // A sort must be "Property Direction" separated by one space, such as "Title
                    // Asc". A sort with no space makes Split return one element, and indexing [1]
                    // throws.
                    qgen.AppendSort("Tab", sort.Split(' ')[0], sort.Split(' ')[1], false);
                }
                
                
                qgen.Provider.MaxResult = count;
                // Pages are zero-based. With page 2 and count 10, FirstResult is 20, so rows 21 to
                // 30 are returned.
                qgen.Provider.FirstResult = page * count;
                
                DataTable dt = qgen.Provider.DataTable(qgen.Statement);

                foreach (DataRow dr in dt.Rows)
                {
                    Tab tab = GetFromDataRow(dr);
                    // Runs one more query per returned tab to load its widgets.
                    tab.Widgets = ListTabWidget(tab.SID);
                    tabList.Add(tab);
                    
                }
                return tabList;
            }
            /// <summary>
            /// Copies one TAB row into a new Tab that carries the service token. It writes the
            /// private fields for SID, ID and settings directly.
            /// </summary>
            private Tab GetFromDataRow(DataRow r)
            {
                Tab t = new Tab(_token);

                t._sid = ParseGuid(r["tab_guid"]);
                t._id = int.Parse(r["tab_id"].ToString());
                // Title has no DBNull check. Banner and layout become empty strings when null,
                // settings becomes 0 and ordinal becomes 1.
                t.Title = r["title"].ToString();

                t.Banner = r["banner"] == System.DBNull.Value ? String.Empty : r["banner"].ToString();
                t.Layout = r["layout"] == System.DBNull.Value ? String.Empty : r["layout"].ToString();
                t._settings = r["settings"] == System.DBNull.Value ? 0 : int.Parse(r["settings"].ToString());
                t.Ordinal = r["ordinal"] == System.DBNull.Value ? 1 : int.Parse(r["ordinal"].ToString());

                //The following is for DBNull "modified_date" and "created_date" of custom query
                t._createddate = r.Table.Columns.Contains("CREATED_DATE") ? (DateTime)r["CREATED_DATE"] : t.CreatedDate;
                // MODIFIED_DATE is read only when the column exists and the value is not null.
                // Otherwise the Tab's current ModifiedDate is kept.
                t._modifieddate = r.Table.Columns.Contains("MODIFIED_DATE") ? r["MODIFIED_DATE"] != DBNull.Value ? (DateTime)r["MODIFIED_DATE"] : t.ModifiedDate : t.ModifiedDate;
                return t;
            }

            /// <summary>
            /// Matches on client_id, not on a guid, so every non-deleted TAB_XREF row with that
            /// client id is updated, whatever tab it is on. Returns the number of rows affected.
            /// </summary>
            public int UpdateTabWidget(TabWidget tabwidget)
            {
                string sql;

                sql = @"update tab_xref set 
            name = @name,
            preferences = @preferences,
            position = @position,
            modified_date = @modified_date,  
            modified_by = @modified_by 
            where client_id = @client_id and deleted_date is null";

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@name", System.Data.DbType.String, tabwidget.Name);
                ds.Provider.AddParameter("@client_id", System.Data.DbType.String, tabwidget.ClientID);
                ds.Provider.AddParameter("@preferences", System.Data.DbType.String, tabwidget.Preferences);
                ds.Provider.AddParameter("@position", System.Data.DbType.String, tabwidget.Position);
                ds.Provider.AddParameter("@modified_date", System.Data.DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@modified_by", System.Data.DbType.Guid, _token.UserID);

                return ds.Provider.ExecuteNonQuery(sql);
            }

            public TabWidget InsertTabWidget(TabWidget tabwidget)
            {
                string sql;
                //If no widgetSid has been entered, then use the filename to link the widgetsid to the tabwidget
                if (string.IsNullOrEmpty(tabwidget.WidgetSID) && ! string.IsNullOrEmpty(tabwidget.FileName))
                {
                    Widget.WidgetService ws = new Widget.WidgetService(_token);
                    Widget w = ws.Select(tabwidget.FileName);

                    if (w != null)
                    {
                        tabwidget.WidgetSID = w.SID;
                    }
                }

                sql = @"insert into tab_xref (tab_xref_guid, tab_guid, widget_guid, name, position, preferences, client_id, created_date, created_by)
                        values (@tab_xref_guid,@tab_guid, @widget_guid, @name, @position, @preferences, @client_id, @created_date, @created_by)";

                DataService ds = new DataService(_token);
                // tabwidget.SID is used as the new link row's key, so it must already be set when
                // this is called.
                ds.Provider.AddParameter("@tab_xref_guid", System.Data.DbType.Guid, tabwidget.SID);
                ds.Provider.AddParameter("@name", System.Data.DbType.String, tabwidget.Name);
                ds.Provider.AddParameter("@tab_guid", System.Data.DbType.Guid, tabwidget.TabSID);
                ds.Provider.AddParameter("@widget_guid", System.Data.DbType.Guid, tabwidget.WidgetSID);
                ds.Provider.AddParameter("@created_date", System.Data.DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@created_by", System.Data.DbType.Guid, _token.UserID);
                ds.Provider.AddParameter("@client_id", System.Data.DbType.String, tabwidget.ClientID);
                ds.Provider.AddParameter("@position", System.Data.DbType.String, tabwidget.Position);
                ds.Provider.AddParameter("@preferences", System.Data.DbType.String, tabwidget.Preferences);

                ds.Provider.ExecuteNonQuery(sql);
                return tabwidget;
            }

            /// <summary>
            /// Soft-deletes by client_id, so every live link row sharing that client id is marked
            /// deleted.
            /// </summary>
            public Object DeleteTabWidget(TabWidget tabwidget)
            {
                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@deleted_date", System.Data.DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@deleted_by", System.Data.DbType.Guid, _token.UserID);
                ds.Provider.AddParameter("@client_id", System.Data.DbType.String, tabwidget.ClientID);

                string sql;
                sql = @"UPDATE TAB_XREF SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by 
                where client_id = @client_id AND DELETED_DATE IS NULL";
                
                return ds.Provider.ExecuteNonQuery(sql);
            }

            /// <summary>
            /// Soft-deletes every live widget link on the tab except the link guids listed in
            /// TabXrefSids.
            /// </summary>
            public Object DeleteTabWidgets(List<string> TabXrefSids, string tabSid)
            {
                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@tabsid", System.Data.DbType.Guid, tabSid);
                ds.Provider.AddParameter("@deleted_date", System.Data.DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@deleted_by", System.Data.DbType.Guid, _token.UserID);

                string sql;
                sql = @"UPDATE TAB_XREF SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by 
                where TAB_GUID = @tabsid and DELETED_DATE IS NULL";

                // With two sids the statement ends in "and tab_xref_guid not in
                // (@tabxrefsid0,@tabxrefsid1)". Each guid goes in as its own parameter, and only
                // the index is placed in the SQL text. An empty list removes all widget links on
                // the tab.
                if (TabXrefSids.Count > 0)
                {
                    List<string> paramNames = new List<string>();
                    for (int i = 0; i < TabXrefSids.Count; i++)
                    {
                        string paramName = "@tabxrefsid" + i;
                        ds.Provider.AddParameter(paramName, System.Data.DbType.Guid, TabXrefSids[i]);
                        paramNames.Add(paramName);
                    }
                    sql += " and tab_xref_guid not in (" + String.Join(",", paramNames.ToArray()) + ")";
                }

                return ds.Provider.ExecuteNonQuery(sql);
            }

            public List<TabWidget> ListTabWidget(string tab_sid)
            {
                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@tab_guid", System.Data.DbType.Guid, tab_sid);
                
                string sql;
                // The inner join leaves out any link whose widget row is missing or soft-deleted.
                // Link dates are aliased with a tw_ prefix so they can be told apart from the
                // widget's own dates.
                sql = @"select tab_xref.tab_xref_guid, tab_xref.name, tab_xref.client_id, tab_xref.preferences, tab_xref.position, tab_xref.widget_guid, 
                widget.widget_guid, widget.widget_id, widget.name widget_name, widget.file_name, widget.created_date, widget.created_by,
                widget.description, widget.type, widget.settings, 
				widget.created_date, widget.created_by, widget.modified_date,widget.modified_by,
                tab_xref.created_date tw_created_date, tab_xref.created_by tw_created_by,
                tab_xref.modified_date tw_modified_date, tab_xref.modified_by tw_modified_by
                from tab_xref inner join widget on (tab_xref.widget_guid = widget.widget_guid)
                where tab_xref.deleted_date is null and widget.deleted_date is null and tab_xref.tab_guid = @tab_guid
                 order by tab_xref.position
                ";
                


                
                DataTable dt = ds.Provider.DataTable(sql);

                List<TabWidget> tabwidgets = new List<TabWidget>();
                Widget.WidgetService ws = new Widget.WidgetService(_token);

                foreach (DataRow dr in dt.Rows)
                {
                    TabWidget item = new TabWidget();
                    item._token = _token;
                    // The joined row is first read as a Widget through
                    // WidgetService.GetFromDataRow. Then the link's own columns are copied over
                    // it.
                    item.Widget = ws.GetFromDataRow(dr);
                    item.TabSID = tab_sid;
                    item.ID = item.Widget.ID;
                    // SID is first set to the widget guid, then overwritten by the link guid
                    // below. In the end SID identifies the TAB_XREF row and WidgetSID identifies
                    // the widget.
                    item.WidgetSID = item.SID = ParseGuid(dr["widget_guid"]);
                    // A link with no name of its own takes the widget's name.
                    item.Name = dr["name"] == System.DBNull.Value ? dr["widget_name"].ToString() : dr["name"].ToString();
                    item.ClientID = dr["client_id"].ToString();
                    item.FileName = dr["file_name"].ToString();
                    item.SID = ParseGuid(dr["tab_xref_guid"]);
                    item.Preferences = dr["preferences"] == DBNull.Value ? String.Empty : dr["preferences"].ToString();
                    item.Position = dr["position"] == DBNull.Value ? String.Empty : dr["position"].ToString();

                    //The following is for DBNull "modified_date" and "created_date" of custom query
                    item.CreatedDate = dr.Table.Columns.Contains("TW_CREATED_DATE") ? (DateTime)dr["TW_CREATED_DATE"] : item.CreatedDate;
                    item.ModifiedDate = dr.Table.Columns.Contains("TW_MODIFIED_DATE") ? dr["TW_MODIFIED_DATE"] != DBNull.Value ? (DateTime)dr["TW_MODIFIED_DATE"] : item.ModifiedDate : item.ModifiedDate;

                    tabwidgets.Add(item);

                }

                //Order the list of tabwidgets by Position before return
                tabwidgets = tabwidgets.OrderBy(w => w.Position).ToList();

                // Position is a string, so the sort above compares text. Positions "10" and "2"
                // come out with "10" first.
                return tabwidgets;
            }

        }



    }
}
