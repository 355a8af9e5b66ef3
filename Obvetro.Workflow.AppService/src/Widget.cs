/*
 * Defines the widget record and the service that reads and writes it in the widget table. Widget
 * carries the row's fields and packs flags into the Settings integer, where UserSelectable is flag
 * 1. WidgetService can look up one row by GUID or file name, page through rows with a sort, and
 * count rows for filters. It also inserts, updates and soft-deletes rows by stamping DELETED_DATE.
 * Each method builds its own DataService, binds parameters and then executes, and the write
 * methods log history afterwards. Rows become objects through GetFromDataRow.
 */
using System;
using Obvetro.Workflow.AppService.Common;
using System.Data;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService
{
    public class Widget : BaseObject
    {
        /// <summary>
        /// Backing bitmask for Settings; UserSelectable reads and writes one flag inside it.
        /// </summary>
        private int _settings;

        public string FileName { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public WidgetType Type { get; set; }
        public int Settings { get { return _settings; } set { _settings = value; } }

        /// <summary>
        /// The token user's permissions on widgets, from their roles: the web service checks them before it
        /// shows or deletes a widget.
        /// </summary>
        public new int ObjectPermissions => _token == null ? 0 : new BaseService(_token).GetPermissions(ObjectType.Widget, SID);

        [WebServiceExposeAttribute(WSAttrType.Ignore)]
        public bool UserSelectable
        {
            get { return GetBitMaskVal(_settings, 1); }
            // The setter changes only flag 1 of _settings, so Settings changes with it and the
            // other flags are kept.
            set { _settings = ToggleBitMaskVal(_settings, 1, value); }
        }

        /// <summary>
        /// GetFromDataRow builds widgets through this constructor; a null or empty sid leaves _sid
        /// at whatever the base object holds.
        /// </summary>
        public Widget(Token t, string sid, int id, string name, string description, string filename, WidgetType type, int settings)
        {
            _token = t;
            _seqcolumn = "WIDGET_ID";
            _id = id;
            this.Name = name;
            this.FileName = filename;
            this.Description = description;
            this.Type = type;
            this.Settings = settings;
            if (!string.IsNullOrEmpty(sid)) _sid = sid;            
        }

        public Widget()
        {
            _seqcolumn = "WIDGET_ID";
        }

        public Widget(Token t)
        {
            _token = t;
            tv = true;
            _seqcolumn = "WIDGET_ID";
        }

        public class WidgetService : BaseService
        {
            public WidgetService(Token t) : base(t) { }

            public Widget Select(string filter)
            {
                DataService dbprovider = new DataService(_token);
                string LoadStatement = null;
                // A GUID-shaped filter matches widget_guid; any other string is matched against
                // file_name. Rows that have a deleted_date are excluded either way.
                if (IsGuid(filter))
                {
                    LoadStatement = "select * from widget where widget_guid = @filter and deleted_date is null";
                    dbprovider.Provider.AddParameter("@filter", DbType.Guid, filter);
                }
                else
                {
                    LoadStatement = "select * from widget where file_name = @filter and deleted_date is null";
                    dbprovider.Provider.AddParameter("@filter", DbType.String, filter);
                }

                DataTable t = dbprovider.Provider.DataTable(LoadStatement);
                Widget w = new Widget(_token);

                // Only exactly one matching row fills the result; zero or several matches return
                // the blank Widget(_token) rather than null.
                if (t.Rows.Count == 1)
                {
                    DataRow r = t.Rows[0];                    
                    w = GetFromDataRow(r);
                }

                return w;
            }

            /// <summary>
            /// The row is found by SID among rows that are not deleted, and ID and created fields
            /// are left unchanged. The modified date and user are stamped in UTC.
            /// </summary>
            public Widget Update(Widget widget)
            {
                string UpdateStatement = @"update widget set 
            name = @name, description = @description, 
            file_name = @filename, 
            settings = @settings, type = @type,
            modified_date = @modified_date,  
            modified_by = @modified_by 
            where widget_guid = @widget_guid and deleted_date is null";

                DataService dbprovider = new DataService(_token);
                dbprovider.Provider.AddParameter("@name", DbType.String, widget.Name);
                dbprovider.Provider.AddParameter("@widget_guid", DbType.Guid, widget.SID);
                dbprovider.Provider.AddParameter("@description", DbType.String, widget.Description);
                dbprovider.Provider.AddParameter("@filename", DbType.String, widget.FileName);
                // Settings and type are bound as Int16 parameters, here and in Insert.
                dbprovider.Provider.AddParameter("@settings", DbType.Int16, widget.Settings);
                dbprovider.Provider.AddParameter("@type", DbType.Int16, (int)widget.Type);
                dbprovider.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                dbprovider.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);
                dbprovider.Provider.ExecuteNonQuery(UpdateStatement);

                BaseService.LogHistory(_token, widget, ObjectHistoryAction.Update);
                return widget;
            }

            public Widget Insert(Widget widget)
            {
                string InsertStatement = @"insert into widget (widget_guid, widget_id, name, description, file_name, settings, type, created_date, created_by)
                        values (@widget_guid,@widget_id,@name, @description, @filename, @settings, @type, @created_date, @created_by)";

                // The widget takes the service's token before the insert and the history entry.
                widget.Token = _token;

                DataService dbprovider = new DataService(_token);
                // ID and SID are written as the caller set them; nothing here generates them.
                dbprovider.Provider.AddParameter("@widget_id", DbType.Int32, widget.ID);
                dbprovider.Provider.AddParameter("@name", DbType.String, widget.Name);
                dbprovider.Provider.AddParameter("@widget_guid", DbType.Guid, widget.SID);
                dbprovider.Provider.AddParameter("@description", DbType.String, widget.Description);
                dbprovider.Provider.AddParameter("@filename", DbType.String, widget.FileName);
                // int.MinValue counts as unset and is stored as 0.
                dbprovider.Provider.AddParameter("@settings", DbType.Int16, widget.Settings == int.MinValue ? 0 : widget.Settings);
                dbprovider.Provider.AddParameter("@type", DbType.Int16, (int)widget.Type);
                dbprovider.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                dbprovider.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
                dbprovider.Provider.ExecuteNonQuery(InsertStatement);

                // History is logged only after the insert has executed, so an exception from
                // ExecuteNonQuery skips it.
                BaseService.LogHistory(_token, widget, ObjectHistoryAction.Insert);
                return widget;
            }

            public object Delete(Widget widget)
            {
                DataService dbprovider = new DataService(_token);
                dbprovider.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
                dbprovider.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);
                dbprovider.Provider.AddParameter("@widget_guid", DbType.Guid, widget.SID);
                // Keeps the three bound parameters in place so that each statement in the loop
                // below can use them.
                dbprovider.Provider.DisposeParameters = false;

                string updatecols = " SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by ";
                string parms = " WHERE widget_GUID = @widget_guid AND DELETED_DATE IS NULL";

                // The statements are soft deletes, run in this order: role cross-references scoped
                // to this widget, then roles owned by it, then the widget row itself.
                string[] deletesql = new string[] {
                    "UPDATE ROLE_XREF " + updatecols + "WHERE SCOPE_GUID = @widget_guid AND SCOPE_OBJECT = 'Widget' AND DELETED_DATE IS NULL "
                   ,"UPDATE ROLE " + updatecols + " WHERE OWNER_GUID = @widget_guid AND DELETED_DATE IS NULL "
                   ,"UPDATE WIDGET " + updatecols + parms
                };

                object result = null;
                // Each statement has its own try, so a failure is logged and the next one still
                // runs. result holds the value of the last statement that succeeded, and history
                // is logged whatever happened.
                foreach (string cmd in deletesql)
                    try
                    {
                        result = dbprovider.Provider.ExecuteNonQuery(cmd);
                    }
                    catch (Exception ex) { LogError(ex, cmd); }

                BaseService.LogHistory(_token, widget, ObjectHistoryAction.Delete);
                return result;
            }

            public int WidgetsFilterCountList(List<Filter> filters)
            {
                int tot = 0;

                QueryGenerator query = new QueryGenerator(_token, true);

                // Filters are mapped for the Widget object before the count statement is built.
                query.CreateCountStatement("Widget", "*", MapFilters(filters, "Widget"), false, true);
                
                try
                {
                    // A query or parse failure is logged and the count comes back as 0.
                    tot = int.Parse(query.Provider.GetSingleItem(query.Statement));
                }
                catch (Exception e) { LogError(e); }

                return tot;
            }

            public List<Widget> WidgetList(int page, int count, string sort, List<Filter> filterList)
            {
                List<Widget> wl = new List<Widget>();
                QueryGenerator query = new QueryGenerator(_token, true);

                query.CreateSelectStatement("Widget", "*", filterList, false, true);
                // With no sort, rows are ordered by CreatedDate descending. Otherwise sort must be
                // "Field Direction", for example "Name Asc", because it is split on a space and
                // both parts are read.
                if (string.IsNullOrEmpty(sort))
                    query.AppendSort("Widget", "CreatedDate", "Desc", false);
                else
                    query.AppendSort("Widget", sort.Split(' ')[0], sort.Split(' ')[1], false);

                query.Provider.MaxResult = count;
                // Pages are zero-based: page 2 with count 20 starts at row 40 and takes at most 20
                // rows.
                query.Provider.FirstResult = page * count;

                DataTable t = query.Provider.DataTable(query.Statement);
                foreach (DataRow r in t.Rows)
                {
                    Widget w = GetFromDataRow(r);
                    wl.Add(w);
                }
                return wl;
            }
            public Widget GetFromDataRow(DataRow r)
            {                             
                // A DBNull settings value becomes 0. Type is converted from the stored value's
                // text with Enum.Parse.
                Widget w = new Widget(_token, ParseGuid(r["widget_guid"]),
                    int.Parse(r["widget_id"].ToString()), r["name"].ToString(), r["description"].ToString(), r["file_name"].ToString(), (WidgetType)Enum.Parse(typeof(WidgetType), r["type"].ToString()),
                    r["settings"] == DBNull.Value ? 0 : int.Parse(r["settings"].ToString()));
                
                //METAS
                w._createddate = (r.Table.Columns.Contains("CREATED_DATE")) ? (DateTime)r["CREATED_DATE"] : w.CreatedDate;
                // The modified date is taken only when the column exists and is not null;
                // otherwise the widget keeps its default ModifiedDate.
                w._modifieddate = (r.Table.Columns.Contains("MODIFIED_DATE")) ? (r["MODIFIED_DATE"] != DBNull.Value) ? (DateTime)r["MODIFIED_DATE"] : w.ModifiedDate : w.ModifiedDate;                                

                return w;
            }

        }
    }
}
