/*
 * Reads and maintains a category hierarchy kept in the CATEGORY table, where each row points to
 * its parent through PARENT_GUID and stores its depth in NODE_LEVEL. Insert and Update derive
 * NODE_LEVEL from the parent, Update rejects cycles and repairs levels below a moved category, and
 * Delete only soft-deletes a category that nothing live refers to. The list and tree builders read
 * rows ordered by NODE_LEVEL so parents arrive before children, attach each child under its
 * parent, flag ancestors of categories holding forms, processes or reports, then prune with
 * RebuildCategoryList. Most failures are logged and yield empty or partial results.
 */
using System;
using System.Data;
using Obvetro.DataService;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using Obvetro.ObjConversionService;
using System.Collections;
using StackExchange.Redis;
using System.Security.Cryptography;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Each method opens its own DataService with the token held by the base service, so parameters
    /// added in one method are not shared with another.
    /// </summary>
    public class CategoryService : BaseService
    {
        public CategoryService(Token t) : base(t) { }

        /// <summary>
        /// Looks up the guid of the category with the given numeric CATEGORY_ID and returns it as
        /// text through ParseGuid. When no row matches, Rows[0] throws and the empty catch returns
        /// string.Empty; any other failure gives the same empty result without logging, so callers
        /// cannot tell a missing id from a database error.
        /// </summary>
        public string GetSidFromId(int id)
        {
            string sid = string.Empty;
            string sqlExec = "select category_guid from category where category_id = @category_id";

            DataService dsExec = new DataService(_token);
            try
            {

                dsExec.Provider.AddParameter("@category_id", System.Data.DbType.Int32, id);
                sid = ParseGuid(dsExec.Provider.DataTable(sqlExec).Rows[0][0]);
            }
            catch
            {

            }

            return sid;
        }

        /// <summary>
        /// Loads one category by guid, with PARENT_NAME filled by a correlated subquery, and
        /// attaches the current user's permissions. The result holds at most one item; with no
        /// matching row, Rows[0] throws, the error is logged and the empty list comes back. The
        /// WHERE clause has no DELETED_DATE test, and TreeListFiltered calls this method to load
        /// parents that its own query left out.
        /// </summary>
        public CategoryList Select(string sid)
        {
            DataService ds = new DataService(_token);
            DataTable dt = new DataTable();
            CategoryList list = new CategoryList();
            string sql = " SELECT CATEGORY_GUID, CATEGORY_ID, CATEGORY_NAME, CATEGORY_DESC,PARENT_GUID,(SELECT C.CATEGORY_NAME FROM CATEGORY C WHERE C.CATEGORY_GUID = CATEGORY.PARENT_GUID) AS PARENT_NAME, NODE_LEVEL FROM CATEGORY " +
                " WHERE  CATEGORY_GUID = @category_guid";
            // This call sits outside the try block, so any exception from adding the parameter
            // reaches the caller instead of being logged.
            ds.Provider.AddParameter("@category_guid", System.Data.DbType.Guid, sid);
            try
            {

                dt = ds.Provider.DataTable(sql);
                list.Add(GetCategoryFromDataRow(dt.Rows[0]));
                // The user's permissions on it, which the web service checks before it shows it.
                list[0].ObjectPermissions = GetPermissions(ObjectType.Category, sid);
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }

            return list;
        }

        /// <summary>
        /// Inserts a new category under the parent named by category.CategorySID, or at the top
        /// when that is null or empty. The guid and numeric id come from the caller's object rather
        /// than being generated here, and the method returns that same SID.
        /// </summary>
        public object Insert(Category category)
        {
            DataService ds = new DataService(_token);
            int node_level = 0;
            // The code adds @parent_guid once and uses it in both the level lookup and the INSERT,
            // so parameter disposal is switched off first to let that one parameter serve both
            // statements.
            ds.Provider.DisposeParameters = false;
            ds.Provider.AddParameter("@parent_guid", System.Data.DbType.Guid, category.CategorySID);
            if (!string.IsNullOrEmpty(category.CategorySID))
            {
                const string SqlGetCategory = "SELECT NODE_LEVEL FROM CATEGORY WHERE CATEGORY_GUID = @parent_guid";

                // The new level is one below the parent's. Example: a parent stored with
                // NODE_LEVEL 2 gives the new category level 3; without a parent the else branch
                // sets level 0.
                node_level = Convert.ToInt32(ds.Provider.GetSingleItem(SqlGetCategory)) + 1;

            }
            else
            {
                node_level = 0;
            }

            string sql = "INSERT INTO CATEGORY (CATEGORY_GUID,CATEGORY_ID, CATEGORY_NAME, CATEGORY_DESC, PARENT_GUID, NODE_LEVEL,CREATED_DATE, CREATED_BY) VALUES (@category_guid,@category_id,@category_name, @category_desc, @parent_guid, @node_level, @created_date, @created_by)";
            // category.SID goes into CATEGORY_GUID exactly as supplied, so the caller must set a
            // unique guid before calling.
            ds.Provider.AddParameter("@category_guid", System.Data.DbType.Guid, category.SID);
            ds.Provider.AddParameter("@category_id", System.Data.DbType.Int32, category.ID);
            ds.Provider.AddParameter("@category_name", System.Data.DbType.String, category.Name);
            ds.Provider.AddParameter("@category_desc", System.Data.DbType.String, category.Description);
            ds.Provider.AddParameter("@node_level", System.Data.DbType.Int32, node_level);
            // Insert, Update and Delete all stamp DateTime.UtcNow, so created, modified and
            // deleted dates share one time base.
            ds.Provider.AddParameter("@created_date", System.Data.DbType.DateTime, DateTime.UtcNow);
            ds.Provider.AddParameter("@created_by", System.Data.DbType.Guid, _token.UserID);
            try
            {

                ds.Provider.ExecuteNonQuery(sql);
            }
            catch (Exception ex)
            {

                LogError(ex, sql);
                throw;
            }
            // History is written only after the INSERT succeeded; a failed INSERT is logged and rethrown.
            LogHistory(_token, category, ObjectHistoryAction.Insert);
            return category.SID;
        }

        /// <summary>
        /// Saves a category's name, description and parent, recomputes its NODE_LEVEL from the new
        /// parent, repairs the levels below it, marks the cached process category list as changed
        /// when caching is on, and writes history. It returns 0 when the main UPDATE throws or
        /// matches no row, and the main statement's count when that count is above 1. Otherwise it
        /// returns the rows changed by the repair passes, or 1 if the first repair statement
        /// throws. Both cycle checks run before any database write and throw plain Exceptions.
        /// </summary>
        public object Update(Category category)
        {
            // Rejects direct self-parenting and assigning a descendant as the parent, either of
            // which would form a cycle.
            if (category.SID == category.CategorySID)
                throw new Exception("A category cannot be its own parent");
            // ChildCategorySIDs returns the category itself plus every live descendant, compared
            // here ignoring case. Example: with A over B over C, moving A under C finds C in A's
            // subtree and throws; moving C under A passes because A is not below C.
            if (!string.IsNullOrEmpty(category.CategorySID) && ChildCategorySIDs(category.SID).Contains(category.CategorySID, StringComparer.OrdinalIgnoreCase))
                throw new Exception("A category cannot be placed under one of its own subcategories");
            DataService ds = new DataService(_token);
            int node_level = 0;
            ds.Provider.DisposeParameters = false;
            // @parent_guid serves both the level lookup and the UPDATE, which is why
            // DisposeParameters stays off until every parameter has been added.
            ds.Provider.AddParameter("@parent_guid", System.Data.DbType.Guid, category.CategorySID);
            if (!string.IsNullOrEmpty(category.CategorySID))
            {
                const string SqlGetCategory = "SELECT NODE_LEVEL FROM CATEGORY WHERE CATEGORY_GUID = @parent_guid";

                // Same derivation as in Insert: the parent's level plus one, or 0 without a
                // parent.
                node_level = Convert.ToInt32(ds.Provider.GetSingleItem(SqlGetCategory)) + 1;

            }
            else
            {
                node_level = 0;
            }

            string sql = @"UPDATE CATEGORY 
                         SET  CATEGORY_NAME = @category_name, CATEGORY_DESC = @category_desc,
                         PARENT_GUID = @parent_guid, 
                         NODE_LEVEL = @node_level, MODIFIED_DATE = @updated_date, MODIFIED_BY = @updated_by
                         WHERE CATEGORY_GUID = @category_guid";
            ds.Provider.AddParameter("@category_guid", System.Data.DbType.Guid, category.SID);
            ds.Provider.AddParameter("@category_name", System.Data.DbType.String, category.Name);
            ds.Provider.AddParameter("@category_desc", System.Data.DbType.String, category.Description);
            ds.Provider.AddParameter("@node_level", System.Data.DbType.Int32, node_level);
            ds.Provider.AddParameter("@updated_date", System.Data.DbType.DateTime, DateTime.UtcNow);
            ds.Provider.AddParameter("@updated_by", System.Data.DbType.Guid, _token.UserID);
            // Set to true just before the UPDATE runs; the repair statement below uses no
            // parameters, so it does not depend on these staying in place.
            ds.Provider.DisposeParameters = true;
            int retVal = 0;
            try
            {
                retVal = ds.Provider.ExecuteNonQuery(sql);
            }
            catch (Exception ex)
            {
                // After a failure retVal stays 0, which skips the repair block, but the cache step
                // and the history entry below still run.
                LogError(ex, sql);
            }
            // Repairs run only when exactly one row was updated, that is, when the guid matched a
            // single category.
            if (retVal == 1)
            {
                try
                {
                    // Repairs NODE_LEVEL for every live category whose level no longer equals its
                    // parent's level plus one. Example: moving a category from level 0 under a
                    // level-2 parent makes it 3, and each direct child still at 1 no longer sits
                    // one below its parent, so it is reset to 4. One pass fixes only rows whose
                    // parent is already right, so the statement is repeated until no row changes,
                    // which reaches grandchildren and deeper descendants of the moved category.
                    string sql2 = @"UPDATE CATEGORY
                    SET NODE_LEVEL = (SELECT PC.NODE_LEVEL + 1 FROM CATEGORY PC WHERE PC.CATEGORY_GUID = CATEGORY.PARENT_GUID)
                    WHERE CATEGORY_GUID
                    IN 
                    (SELECT CAT.CATEGORY_GUID FROM CATEGORY CAT JOIN CATEGORY PCAT
                    ON CAT.PARENT_GUID = PCAT.CATEGORY_GUID AND (PCAT.NODE_LEVEL >= CAT.NODE_LEVEL
                     OR PCAT.NODE_LEVEL < (CAT.NODE_LEVEL - 1)) AND PCAT.DELETED_DATE IS NULL)
                    AND DELETED_DATE IS NULL";
                    // retVal is replaced by the repair count from here on, so a successful move no
                    // longer reports the main UPDATE's 1.
                    int repaired = ds.Provider.ExecuteNonQuery(sql2);
                    retVal = repaired;
                    // The pass limit is the size of the category's subtree including itself, read
                    // after the move. The first statement runs before the loop and the loop starts
                    // at pass 1, so at most maxPasses statements run in all. Example: a category
                    // with a child and a grandchild, three rows in all, gets up to three passes; a
                    // leaf gets only the first. The loop also stops as soon as a pass changes no
                    // row.
                    int maxPasses = ChildCategorySIDs(category.SID).Length;
                    for (int pass = 1; repaired > 0 && pass < maxPasses; pass++)
                    {
                        repaired = ds.Provider.ExecuteNonQuery(sql2);
                        retVal += repaired;
                    }
                }
                catch (Exception ex)
                {
                    // A repair failure is logged and does not undo the main UPDATE; retVal keeps
                    // whatever the passes before the failure counted.
                    LogError(ex, sql);
                }
            }
            // Marks the dependency under the same cache key that ProcessCategoryListCached reads
            // and writes, so the process category list is tied to this change.
            if(IsCacheEnabled(CacheSettingKey.ProcessCategoryList))
                UpdateDependency(CacheSettingKey.ProcessCategoryList, "Category Update");
            // History is written even when the UPDATE threw or matched no row.
            LogHistory(_token, category, ObjectHistoryAction.Update);
            return retVal;
        }

        /// <summary>
        /// Soft-deletes a category only when nothing live refers to it: no process link, form,
        /// report, power form or live subcategory. The checks run in that order and stop at the
        /// first count that is not "0"; in that case the method returns false and writes nothing.
        /// Otherwise it stamps DELETED_DATE and DELETED_BY, then updates rows whose PARENT_GUID is
        /// this category, and returns the second statement's row count. It returns the first
        /// statement's count if the second throws, or null if both throw, so callers receive a
        /// bool, a row count or null.
        /// </summary>
        public object Delete(Category category)
        {
            DataService ds = new DataService(_token);
            // The five count queries and both UPDATEs reuse @category_guid, which is added only
            // once below, so parameter disposal is turned off first.
            ds.Provider.DisposeParameters = false;
            object retVal = null;
            string sid = category.SID;
            ds.Provider.AddParameter("@category_guid", System.Data.DbType.Guid, sid);
            // GetSingleItem hands the count back as a string, so each check compares against the
            // text "0". Starting at "0" means a count query that throws leaves the value
            // unchanged, so the remaining checks and the delete still go ahead after a logged
            // error.
            string countItems = "0";

            string SqlGetCategory = "SELECT COUNT(*) FROM PROCESS_CATEGORY WHERE CATEGORY_GUID = @category_guid AND DELETED_DATE IS NULL";
            try
            {

                countItems = ds.Provider.GetSingleItem(SqlGetCategory);
            }
            catch (Exception ex)
            {
                LogError(ex, SqlGetCategory);
            }
            // Each later check runs only while every earlier count was "0". Example: a category
            // with one live form and no process links stops after the FORM query with "1", skips
            // the report, power form and subcategory checks, and returns false.
            if (countItems == "0")
            {
                SqlGetCategory = "SELECT COUNT(*) FROM FORM WHERE CATEGORY_GUID = @category_guid AND DELETED_DATE IS NULL";
                try
                {

                    countItems = ds.Provider.GetSingleItem(SqlGetCategory);
                }
                catch (Exception ex)
                {
                    LogError(ex, SqlGetCategory);
                }
            }
            if (countItems == "0")
            {
                SqlGetCategory = "SELECT COUNT(*) FROM REPORT WHERE CATEGORY_GUID = @category_guid AND DELETED_DATE IS NULL";
                try
                {

                    countItems = ds.Provider.GetSingleItem(SqlGetCategory);
                }
                catch (Exception ex)
                {
                    LogError(ex, SqlGetCategory);
                }
            }
            if (countItems == "0")
            {
                SqlGetCategory = "SELECT COUNT(*) FROM POWER_FORM WHERE CATEGORY_GUID = @category_guid AND DELETED_DATE IS NULL";
                try
                {

                    countItems = ds.Provider.GetSingleItem(SqlGetCategory);
                }
                catch (Exception ex)
                {
                    LogError(ex, SqlGetCategory);
                }
            }
            if (countItems == "0")
            {
                // Only live subcategories block the delete; soft-deleted children are not counted.
                SqlGetCategory = "SELECT COUNT(*) FROM CATEGORY WHERE PARENT_GUID = @category_guid AND DELETED_DATE IS NULL";
                try
                {

                    countItems = ds.Provider.GetSingleItem(SqlGetCategory);
                }
                catch (Exception ex)
                {
                    LogError(ex, SqlGetCategory);
                }
            }
            if (countItems == "0") // there are no objects in this category, or sub-category
            {
                // The deletion stamps join the same parameter set as @category_guid.
                ds.Provider.AddParameter("@deleted_date", System.Data.DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@deleted_by", System.Data.DbType.Guid, _token.UserID);
                string sql = "UPDATE CATEGORY SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by " +
                    " WHERE CATEGORY_GUID = @category_guid";

                try
                {

                    retVal = ds.Provider.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    LogError(ex, sql);
                }

                ds.Provider.AddParameter("@parent_guid", System.Data.DbType.Guid, sid);
                ds.Provider.AddParameter("@updated_date", System.Data.DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@updated_by", System.Data.DbType.Guid, _token.UserID);
                // Applies to every row whose PARENT_GUID is this category, whether live or
                // deleted, lowering its NODE_LEVEL by one and stamping it as modified.
                string sql2 = "UPDATE CATEGORY SET PARENT_GUID = NULLIF(@parent_guid,''), NODE_LEVEL = NODE_LEVEL - 1, MODIFIED_BY = @updated_by, MODIFIED_DATE = @updated_date " +
                    " WHERE PARENT_GUID = @category_guid";
                try
                {

                    // retVal is overwritten with this statement's count, and history is written
                    // only when this statement does not throw.
                    retVal = ds.Provider.ExecuteNonQuery(sql2);
                    LogHistory(_token, category, ObjectHistoryAction.Delete);
                }
                catch (Exception ex)
                {
                    LogError(ex, sql2);
                }

                return retVal;
            }

            else
                return false;
        }

        /// <summary>
        /// Builds a flat, indented list for display, in which each child is placed directly after
        /// its parent and its name is padded with non-breaking spaces, four per level. With filter
        /// "Form" or "Process" the rows carry HAS_ITEMS, and only categories that hold items or
        /// have a descendant that does are kept; an empty filter keeps everything. A category whose
        /// SID equals filter is left out, and so is a child whose parent is not already in the
        /// list.
        /// </summary>
        public CategoryList SelectList(string filter)
        {
            string sql = "";
            DataService ds = new DataService(_token);
            DataTable dt = new DataTable();
            CategoryList list = new CategoryList();
            // Filter names are matched case-sensitively here, unlike in TreeListFiltered.
            if (filter == "Form")
            {
                // The LEFT JOIN keeps categories that have no forms. HAS_ITEMS is 1 on rows with a
                // joined form, and DISTINCT collapses the identical rows that a category with
                // several forms would produce.
                sql = @"SELECT DISTINCT VW_CATEGORY.CATEGORY_GUID, VW_CATEGORY.CATEGORY_ID, VW_CATEGORY.CATEGORY_NAME,
                    VW_CATEGORY.CATEGORY_DESC, VW_CATEGORY.PARENT_GUID,
                      VW_CATEGORY.PARENT_NAME,  VW_CATEGORY.NODE_LEVEL, (CASE WHEN FORM.FORM_ID IS NULL THEN 0 ELSE 1 END)
                    AS HAS_ITEMS
                        FROM VW_CATEGORY LEFT JOIN FORM ON (VW_CATEGORY.CATEGORY_GUID = FORM.CATEGORY_GUID AND FORM.DELETED_DATE IS NULL)
                      WHERE VW_CATEGORY.DELETED_DATE IS NULL ORDER BY NODE_LEVEL, CATEGORY_NAME";
            }

            else if (filter == "Process")
            {
                sql = @"SELECT DISTINCT VW_CATEGORY.CATEGORY_GUID, VW_CATEGORY.CATEGORY_ID, VW_CATEGORY.CATEGORY_NAME, 
                    VW_CATEGORY.CATEGORY_DESC, VW_CATEGORY.PARENT_GUID,
                      VW_CATEGORY.PARENT_NAME, VW_CATEGORY.NODE_LEVEL, 
                    (CASE WHEN PROCESS_CATEGORY.PROCESS_GUID IS NULL THEN 0 ELSE 1 END) AS HAS_ITEMS 
                        FROM VW_CATEGORY LEFT JOIN PROCESS_CATEGORY ON (VW_CATEGORY.CATEGORY_GUID = PROCESS_CATEGORY.CATEGORY_GUID AND PROCESS_CATEGORY.DELETED_DATE IS NULL)
                      WHERE VW_CATEGORY.DELETED_DATE IS NULL ORDER BY NODE_LEVEL, CATEGORY_NAME";
            }
            else
            {
                // This query has no HAS_ITEMS column, so HasItems keeps the value a new Category
                // starts with.
                sql = @" SELECT CATEGORY_GUID, CATEGORY_ID, CATEGORY_NAME, CATEGORY_DESC, PARENT_GUID,
                        PARENT_NAME,NODE_LEVEL FROM VW_CATEGORY
                        WHERE DELETED_DATE IS NULL ORDER BY NODE_LEVEL, CATEGORY_NAME";
            }
            try
            {

                // Rows arrive ordered by NODE_LEVEL, so a live parent is already in the list when
                // its children are read.
                foreach (DataRow dr in ds.Provider.DataTable(sql).Rows)
                {
                    Category c = GetCategoryFromDataRow(dr);
                    // Top-level item
                    if (c.CategorySID == "" && c.SID != filter)
                        list.Add(c);
                    else
                    {
                        // FindIndex compares SIDs exactly, including case. i is -1 when the parent
                        // was dropped or is not live, and the child is then skipped.
                        string key = c.CategorySID;
                        int i = list.FindIndex(ci => ci.SID == key);
                        int nodeLevel = Convert.ToInt32(c.NodeLevel);
                        // Example: "Invoices" at NODE_LEVEL 2 becomes eight non-breaking spaces
                        // followed by "Invoices". NodeLevel must parse as an integer, or the whole
                        // loop aborts into the catch.
                        c.Name = c.Name.PadLeft(c.Name.Length + (nodeLevel * 4), '\u00A0');
                        // Each child goes directly after its parent, appended when the parent is
                        // last. Example: siblings "A" and "B" under P arrive in name order; A
                        // lands at P's index plus one, then B is inserted at that same index,
                        // ahead of A.
                        if (i == list.Count - 1 && c.SID != filter && i != -1)
                        {
                            list.Add(c);
                        }
                        else if (c.SID != filter && i != -1)
                        {
                            list.Insert(i + 1, c);
                        }
                        // Walks backwards from the parent's position, flagging each earlier entry
                        // whose level is lower than the last one flagged, until a top-level entry
                        // is flagged. Example: a level-3 child with items flags the nearest
                        // level-2 entry above it, then the nearest level-1 entry, then the level-0
                        // root. When i is -1 the loop does not run.
                        if (filter != "" && c.HasItems) // Mark all parents that we should display
                        {
                            for (int j = i; j >= 0; j--)
                            {
                                if (list[j].CategorySID == "")
                                {
                                    list[j].HasItems = true;
                                    break;
                                }
                                else if (int.Parse(list[j].NodeLevel) < nodeLevel)
                                {
                                    list[j].HasItems = true;
                                    nodeLevel = int.Parse(list[j].NodeLevel);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }
            // Only entries flagged HasItems survive. Because ancestors were flagged above, kept
            // children keep their parents in the list.
            if (filter != "")
            {
                List<Category> filteredCategories = list.FindAll(c => c.HasItems);
                list.Clear();
                list.AddRange(filteredCategories);
            }

            return list;
        }


        /// <summary>
        /// Returns the given SID followed by its parent, grandparent and so on up to the top level.
        /// Rows come deepest first, so as long as each parent's NODE_LEVEL is lower than its
        /// child's, a parent's row is still ahead when its child is matched, and one pass climbs
        /// the whole chain. Example: C at level 2 under B under A gives [C, B, A]. Matching uses
        /// exact string equality with the ParseGuid output, so the SID passed in must use the same
        /// text form. A top-level or unknown SID returns just itself.
        /// </summary>
        public string[] ParentCategorySIDs(string category_sid) 
        {
            List<string> parent_category_sids = new List<string>();
            parent_category_sids.Add(category_sid);

            DataService ds = new DataService(this._token);
            string sql =
                " SELECT CATEGORY_GUID, CATEGORY_ID, CATEGORY_NAME, CATEGORY_DESC, PARENT_GUID, " + 
                "(SELECT C.CATEGORY_NAME FROM CATEGORY C WHERE C.CATEGORY_GUID = CATEGORY.PARENT_GUID) " +
                "AS PARENT_NAME,NODE_LEVEL FROM CATEGORY WHERE DELETED_DATE IS NULL ORDER BY NODE_LEVEL DESC, CATEGORY_NAME";
            try 
            {
                DataTable dt = ds.Provider.DataTable(sql);
                foreach (DataRow dr in dt.Rows)
                {
                    if(parent_category_sids.Contains(ParseGuid(dr["CATEGORY_GUID"])))
                    {
                        // If this is a top-level category or the parent guid is empty, bug out.
                        if(int.Parse(dr["NODE_LEVEL"].ToString()) <= 0 ||
                            dr["PARENT_GUID"] == DBNull.Value ||
                            ParseGuid(dr["PARENT_GUID"]) == String.Empty)
                        {
                            break;
                        }

                        // If this a sub category then add the parent guid to the list
                        parent_category_sids.Add(ParseGuid(dr["PARENT_GUID"]));
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }
            return parent_category_sids.ToArray();
        }


        /// <summary>
        /// Returns the given SID followed by every live descendant, gathered in one pass over rows
        /// sorted by NODE_LEVEL: a row is added once its parent is already in the set. Example: A
        /// with child B and grandchild C gives [A, B, C]. A descendant whose NODE_LEVEL is not
        /// above its parent's can be read before that parent and is missed, so the result depends
        /// on the consistent levels that Update's repair restores. Update uses the result for both
        /// its cycle check and its pass limit.
        /// </summary>
        public string[] ChildCategorySIDs(string category_sid)
        {
            List<string> categorySids = new List<string>();
            categorySids.Add(category_sid);


            DataService ds = new DataService(this._token);
            string sql =
                " SELECT CATEGORY_GUID, CATEGORY_ID, CATEGORY_NAME, CATEGORY_DESC, PARENT_GUID, " +
                "(SELECT C.CATEGORY_NAME FROM CATEGORY C WHERE C.CATEGORY_GUID = CATEGORY.PARENT_GUID) " +
                "AS PARENT_NAME,NODE_LEVEL FROM CATEGORY WHERE DELETED_DATE IS NULL ORDER BY NODE_LEVEL, CATEGORY_NAME";
            try
            {
                DataTable dt = ds.Provider.DataTable(sql);
                foreach (DataRow dr in dt.Rows)
                {
                    if (categorySids.Contains(ParseGuid(dr["PARENT_GUID"])))
                    {
                        categorySids.Add(ParseGuid(dr["CATEGORY_GUID"]));
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }
            return categorySids.ToArray();
        }

        /// <summary>
        /// Returns the flat list of live categories, with HAS_ITEMS set when a live process link
        /// exists. The list comes from the cache when present and is otherwise loaded and stored.
        /// Rows are ordered by level, parent name and name, so the tree builders below see parents
        /// before children. A failed query returns the partial list without caching it, so the next
        /// call queries again.
        /// </summary>
        public CategoryList ProcessCategoryListCached()
        {
            Object o = GetCachedObject(CacheSettingKey.ProcessCategoryList);
            if (o != null) //found it
                return (CategoryList)o;
            
            string sql = "";
            DataService ds = new DataService(_token);
            DataTable dt = new DataTable();
            CategoryList list = new CategoryList();
            
            sql = @"SELECT DISTINCT VW_CATEGORY.CATEGORY_GUID, VW_CATEGORY.CATEGORY_ID, VW_CATEGORY.CATEGORY_NAME, 
                    VW_CATEGORY.CATEGORY_DESC, VW_CATEGORY.PARENT_GUID,
                          VW_CATEGORY.PARENT_NAME, VW_CATEGORY.NODE_LEVEL, 
                        (CASE WHEN PROCESS_CATEGORY.PROCESS_GUID IS NULL THEN 0 ELSE 1 END) AS HAS_ITEMS 
                            FROM VW_CATEGORY LEFT JOIN PROCESS_CATEGORY ON (VW_CATEGORY.CATEGORY_GUID = PROCESS_CATEGORY.CATEGORY_GUID AND PROCESS_CATEGORY.DELETED_DATE IS NULL)
                          WHERE VW_CATEGORY.DELETED_DATE IS NULL ORDER BY NODE_LEVEL,PARENT_NAME, CATEGORY_NAME";
            try
            {
                foreach (DataRow dr in ds.Provider.DataTable(sql).Rows)
                {
                    Category c = GetCategoryFromDataRow(dr);
                    list.Add(c); 
                }
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
                return list;
            }
            //insert into cache
            SetCachedObject(CacheSettingKey.ProcessCategoryList, list,list.Count);
            return list;
        }
        //only gets categories used by a set of processes
        public CategoryList FilteredProcessCategoryTreeList(IEnumerable<Process> filterProcesses)
        {
            // Builds a nested tree from copies of the cached list. A category keeps HasItems only
            // if some process in filterProcesses names it, matched ignoring case, while a null
            // filterProcesses leaves the cached flag alone. Children attach under a parent found
            // anywhere in the tree, ancestors of flagged categories are flagged in turn, and
            // RebuildCategoryList then drops every unflagged branch. Example: a root R with child
            // S, where only S has a process, keeps R because S flagged it, and keeps S under it.
            CategoryList treeList = new CategoryList();
            foreach (Category cat in this.ProcessCategoryListCached())
            {
                // Copying and resetting SubCategories before any change means the flags and child
                // lists set below land on the copies, not on the objects that
                // ProcessCategoryListCached returned.
                Category c = (Category)cat.GetCopy();
                c.SubCategories = new CategoryList();
                if (filterProcesses != null && filterProcesses.FirstOrDefault(f => f.CategorySID.Equals(c.SID, StringComparison.InvariantCultureIgnoreCase)) == null)
                    c.HasItems = false;
                if (string.IsNullOrEmpty(c.CategorySID))
                    treeList.Add(c);
                else
                {
                    string key = c.CategorySID;
                    // A child whose parent is not in the tree is dropped here, and its own
                    // children are dropped in turn because their parent never gets placed.
                    Category parent = FindParent(treeList, key);
                    if (parent != null)
                    {

                        parent.SubCategories.Add(c);
                    }
                }
                if (c.HasItems) //it or one of its parents(or their parents..) should be added
                {
                    string pSid = c.CategorySID;
                    while(!string.IsNullOrEmpty(pSid))
                    {
                        // FindParent searches the whole tree built so far, so each step climbs one
                        // level until a category with an empty CategorySID has been flagged.
                        Category parent = FindParent(treeList, pSid);
                        parent.HasItems = true;
                        pSid = parent.CategorySID;
                    }
                }
            }
           
            //Take out categories with no items, except subcategories with items
            List<Category> filteredTreeList = treeList.FindAll(delegate (Category c) { return c.HasItems; });
            treeList.Clear();

            //Rebuild category list based on filteredTreeList (which is flat list of all categories with items)
            RebuildCategoryList(filteredTreeList, treeList);
            return treeList;
        }
        /// <summary>
        /// Recursively gives cat its direct subcategories from the cached list, matched by exact
        /// CategorySID. It sets HasItems when a process in filterProcesses names cat, ignoring
        /// case, or when cat has any subcategory, and it never clears the flag. filterProcesses
        /// must not be null, since Where is called on it directly. The attached subcategories are
        /// the entries of the list ProcessCategoryListCached returned, not copies.
        /// </summary>
        private Category mapProcessSubCategories(IEnumerable<Process> filterProcesses,Category cat)
        {
            List<Category> subCategories = ProcessCategoryListCached().Where(c => c.CategorySID.Equals(cat.SID)).ToList();
            cat.SubCategories = new CategoryList();
            cat.SubCategories.AddRange(subCategories);
            int processCount = filterProcesses.Where(p=>p.CategorySID.Equals(cat.SID,StringComparison.InvariantCultureIgnoreCase)).Count();
            if (processCount > 0 || subCategories.Count > 0)
            {
                cat.HasItems = true;
            }
            foreach (Category subCat in subCategories)
            {
                mapProcessSubCategories(filterProcesses, subCat);
            }
            return cat;
        }
        /// <summary>
        /// Builds a one-root tree for the category whose SID matches categorySid ignoring case,
        /// using a copy of that cached entry and mapProcessSubCategories for its descendants.
        /// categorySid must name a cached category, because GetCopy is called on the FirstOrDefault
        /// result. Example: a root with one subcategory is kept even when no process names it,
        /// because having a subcategory flags it; the subcategory itself stays only if its own flag
        /// is set. If the root ends up unflagged, the result is empty.
        /// </summary>
        public CategoryList FilteredProcessSingleCategoryTreeList(IEnumerable<Process> filterProcesses, string categorySid)
        {
            CategoryList treeList = new CategoryList();
            Category mainCategory = (Category)ProcessCategoryListCached().Where(c => c.SID.Equals(categorySid,StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault().GetCopy();
            mainCategory = mapProcessSubCategories(filterProcesses, mainCategory);
            treeList.Add(mainCategory);
            
            //Take out categories with no items, except subcategories with items
            List<Category> filteredTreeList = treeList.FindAll(c => c.HasItems);
            treeList.Clear();

            //Rebuild category list based on filteredTreeList (which is flat list of all categories with items)
            RebuildCategoryList(filteredTreeList, treeList);
            return treeList;
        }

        /// <summary>
        /// Builds the tree without a process filter, so HasItems comes from the query alone.
        /// </summary>
        public CategoryList TreeList(string filter)
        {
            return TreeList(filter, null);
        }
        /// <summary>
        /// Produces a tree of categories , grouped by parent_sid->subcategory all the way down.
        /// filter filters what categories get returned
        /// </summary>

        public CategoryList TreeList(string filter,List<Process> filterProcesses)
        {
            // When both filter and filterProcesses are non-null, HasItems is cleared on every
            // category that no process names, whichever query ran. With an empty or null filter no
            // ancestors are flagged and nothing is pruned, so the full live tree comes back. A
            // filter other than Form, Process or Report uses a query without HAS_ITEMS and then
            // prunes on the flag a new Category starts with.
            string sql = "";
            DataService ds = new DataService(_token);
            DataTable dt = new DataTable();
            CategoryList list = new CategoryList();
            if (filter == "Form")
            {
                sql = @"SELECT DISTINCT VW_CATEGORY.CATEGORY_GUID, VW_CATEGORY.CATEGORY_ID, VW_CATEGORY.CATEGORY_NAME, 
                    VW_CATEGORY.CATEGORY_DESC, VW_CATEGORY.PARENT_GUID,
                      VW_CATEGORY.PARENT_NAME,  VW_CATEGORY.NODE_LEVEL, 
                        (CASE WHEN FORM.FORM_ID IS NULL THEN 0 ELSE 1 END) AS HAS_ITEMS
                        FROM VW_CATEGORY LEFT JOIN FORM ON (VW_CATEGORY.CATEGORY_GUID = FORM.CATEGORY_GUID AND FORM.DELETED_DATE IS NULL)
                      WHERE VW_CATEGORY.DELETED_DATE IS NULL ORDER BY NODE_LEVEL,PARENT_NAME, CATEGORY_NAME";
            }

            else if (filter == "Process")
            {
                sql = @"SELECT DISTINCT VW_CATEGORY.CATEGORY_GUID, VW_CATEGORY.CATEGORY_ID, VW_CATEGORY.CATEGORY_NAME, 
                VW_CATEGORY.CATEGORY_DESC, VW_CATEGORY.PARENT_GUID,
                      VW_CATEGORY.PARENT_NAME, VW_CATEGORY.NODE_LEVEL, 
                (CASE WHEN PROCESS_CATEGORY.PROCESS_GUID IS NULL THEN 0 ELSE 1 END) AS HAS_ITEMS 
                        FROM VW_CATEGORY LEFT JOIN PROCESS_CATEGORY ON (VW_CATEGORY.CATEGORY_GUID = PROCESS_CATEGORY.CATEGORY_GUID 
                        AND PROCESS_CATEGORY.DELETED_DATE IS NULL)  
                      WHERE VW_CATEGORY.DELETED_DATE IS NULL ORDER BY NODE_LEVEL,PARENT_NAME, CATEGORY_NAME";
            }
            else if (filter == "Report")
            {
                // The Report filter takes HAS_ITEMS from REPORT_50 rows.
                sql = @"SELECT DISTINCT VW_CATEGORY.CATEGORY_GUID, VW_CATEGORY.CATEGORY_ID, VW_CATEGORY.CATEGORY_NAME, 
                VW_CATEGORY.CATEGORY_DESC, VW_CATEGORY.PARENT_GUID,
                      VW_CATEGORY.PARENT_NAME, VW_CATEGORY.NODE_LEVEL, 
                (CASE WHEN REPORT_50.REPORT_GUID IS NULL THEN 0 ELSE 1 END) AS HAS_ITEMS 
                        FROM VW_CATEGORY LEFT JOIN REPORT_50 ON (VW_CATEGORY.CATEGORY_GUID = REPORT_50.CATEGORY_GUID 
                        AND REPORT_50.DELETED_DATE IS NULL)  
                      WHERE VW_CATEGORY.DELETED_DATE IS NULL ORDER BY NODE_LEVEL,PARENT_NAME, CATEGORY_NAME";
            }
            else
            {
                sql = @" SELECT CATEGORY_GUID, CATEGORY_ID, CATEGORY_NAME, CATEGORY_DESC, PARENT_GUID, (SELECT C.CATEGORY_NAME FROM CATEGORY C WHERE C.CATEGORY_GUID = CATEGORY.PARENT_GUID) AS PARENT_NAME,NODE_LEVEL FROM CATEGORY WHERE DELETED_DATE IS NULL ORDER BY NODE_LEVEL, CATEGORY_NAME";
            }

            try
            {
                dt = ds.Provider.DataTable(sql);
                // Rows are sorted by NODE_LEVEL, then parent name and name, so a parent is
                // attached before any of its children are read; a child whose parent never appears
                // is dropped.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    Category c = GetCategoryFromDataRow(dt.Rows[i]);
                    if (filter != null && filterProcesses != null && (!filterProcesses.Exists(f => f.CategorySID.Equals(c.SID, StringComparison.InvariantCultureIgnoreCase))))
                        c.HasItems = false;
                    if (string.IsNullOrEmpty(c.CategorySID))
                        list.Add(c);
                    else
                    {
                        string key = c.CategorySID;
                        Category parent = FindParent(list, key);
                        if (parent != null)
                        {

                            parent.SubCategories.Add(c);
                        }
                    }
                    if (!string.IsNullOrEmpty(filter))
                    {
                        if (c.HasItems) //it or one of its parents(or their parents..) should be added
                        {
                            string pSid = c.CategorySID;
                            while (!string.IsNullOrEmpty(pSid))
                            {
                                Category parent = FindParent(list, pSid);
                                parent.HasItems = true;
                                pSid = parent.CategorySID;
                            }
                        }
                    }



                }
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }
            // Top-level entries without HasItems are dropped together with all their children, and
            // RebuildCategoryList repeats this at every depth.
            if (!string.IsNullOrEmpty(filter))
            {
                //take out categories with no items, except subcategories with items
                List<Category> filteredList = list.FindAll(delegate (Category c) { return c.HasItems; });
                list.Clear();

                RebuildCategoryList(filteredList, list);

            }

            return list;
        }
        /// <summary>
        /// Works like TreeList, but HasItems is limited to categories whose SID is in categorySids,
        /// compared exactly. filter is matched ignoring case and must not be null. For processes,
        /// view_mode adds extra conditions: a value containing "mobile" keeps rows whose process
        /// SETTINGS has bit 256 set, and a value starting with "request" keeps bit 2. Each has a
        /// BITAND form for Oracle and a bitwise-and form for other providers. These conditions also
        /// drop categories that have no matching process, so the parents those categories need are
        /// loaded separately below.
        /// </summary>
        public CategoryList TreeListFiltered(string filter,IEnumerable<string> categorySids, string view_mode = null)
        {
            string sql = "";
            DataService ds = new DataService(_token);
            DataTable dt = new DataTable();
            CategoryList list = new CategoryList();
            if (filter.Equals("form",StringComparison.OrdinalIgnoreCase))
            {
                sql = @"SELECT DISTINCT VW_CATEGORY.CATEGORY_GUID, VW_CATEGORY.CATEGORY_ID, VW_CATEGORY.CATEGORY_NAME, 
                    VW_CATEGORY.CATEGORY_DESC, VW_CATEGORY.PARENT_GUID,
                      VW_CATEGORY.PARENT_NAME,  VW_CATEGORY.NODE_LEVEL, 
                    (CASE WHEN FORM.FORM_ID IS NULL THEN 0 ELSE 1 END) AS HAS_ITEMS
                        FROM VW_CATEGORY LEFT JOIN FORM ON (VW_CATEGORY.CATEGORY_GUID = FORM.CATEGORY_GUID AND FORM.DELETED_DATE IS NULL)
                      WHERE VW_CATEGORY.DELETED_DATE IS NULL ORDER BY NODE_LEVEL,PARENT_NAME, CATEGORY_NAME";
            }

            else if (filter.Equals("process", StringComparison.OrdinalIgnoreCase))
            {
                // The mobile test comes first and matches anywhere in view_mode, so a value such
                // as "request-mobile" takes this branch.
                if(view_mode != null && view_mode.IndexOf("mobile", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    if(ds.Provider.Name.Equals("Oracle",StringComparison.OrdinalIgnoreCase))
                    {
                        // The bit test on PROCESS.SETTINGS is not true when the LEFT JOIN found no
                        // process, because it then works on NULL, so only categories with a
                        // matching process remain.
                        sql = @"SELECT DISTINCT VW_CATEGORY.CATEGORY_GUID, VW_CATEGORY.CATEGORY_ID, VW_CATEGORY.CATEGORY_NAME, 
                            VW_CATEGORY.CATEGORY_DESC, VW_CATEGORY.PARENT_GUID,
                              VW_CATEGORY.PARENT_NAME, VW_CATEGORY.NODE_LEVEL, 
                            (CASE WHEN PROCESS_CATEGORY.PROCESS_GUID IS NULL THEN 0 ELSE 1 END) AS HAS_ITEMS 
                                FROM ( VW_CATEGORY LEFT JOIN PROCESS_CATEGORY ON (VW_CATEGORY.CATEGORY_GUID = PROCESS_CATEGORY.CATEGORY_GUID 
                                AND PROCESS_CATEGORY.DELETED_DATE IS NULL) )  LEFT JOIN PROCESS ON (PROCESS_CATEGORY.PROCESS_GUID = PROCESS.PROCESS_GUID)
                              WHERE VW_CATEGORY.DELETED_DATE IS NULL AND (BITAND(PROCESS.SETTINGS,256) > 0 )
                              ORDER BY NODE_LEVEL,PARENT_NAME, CATEGORY_NAME";
                    }
                    else //postgre
                    {
                        sql = @"SELECT DISTINCT VW_CATEGORY.CATEGORY_GUID, VW_CATEGORY.CATEGORY_ID, VW_CATEGORY.CATEGORY_NAME, 
                            VW_CATEGORY.CATEGORY_DESC, VW_CATEGORY.PARENT_GUID,
                              VW_CATEGORY.PARENT_NAME, VW_CATEGORY.NODE_LEVEL, 
                            (CASE WHEN PROCESS_CATEGORY.PROCESS_GUID IS NULL THEN 0 ELSE 1 END) AS HAS_ITEMS 
                                FROM ( VW_CATEGORY LEFT JOIN PROCESS_CATEGORY ON (VW_CATEGORY.CATEGORY_GUID = PROCESS_CATEGORY.CATEGORY_GUID 
                                AND PROCESS_CATEGORY.DELETED_DATE IS NULL) )  LEFT JOIN PROCESS ON (PROCESS_CATEGORY.PROCESS_GUID = PROCESS.PROCESS_GUID)
                              WHERE VW_CATEGORY.DELETED_DATE IS NULL AND PROCESS.SETTINGS & 256 > 0 
                              ORDER BY NODE_LEVEL,PARENT_NAME, CATEGORY_NAME";
                    }
                }
                else if(view_mode !=null && view_mode.StartsWith("request", StringComparison.OrdinalIgnoreCase))
                {
                    if (ds.Provider.Name.Equals("Oracle", StringComparison.OrdinalIgnoreCase))
                    {
                        sql = @"SELECT DISTINCT VW_CATEGORY.CATEGORY_GUID, VW_CATEGORY.CATEGORY_ID, VW_CATEGORY.CATEGORY_NAME, 
                        VW_CATEGORY.CATEGORY_DESC, VW_CATEGORY.PARENT_GUID,
                          VW_CATEGORY.PARENT_NAME, VW_CATEGORY.NODE_LEVEL, 
                        (CASE WHEN PROCESS_CATEGORY.PROCESS_GUID IS NULL THEN 0 ELSE 1 END) AS HAS_ITEMS 
                            FROM ( VW_CATEGORY LEFT JOIN PROCESS_CATEGORY ON (VW_CATEGORY.CATEGORY_GUID = PROCESS_CATEGORY.CATEGORY_GUID 
                            AND PROCESS_CATEGORY.DELETED_DATE IS NULL) )  LEFT JOIN PROCESS ON (PROCESS_CATEGORY.PROCESS_GUID = PROCESS.PROCESS_GUID)
                          WHERE VW_CATEGORY.DELETED_DATE IS NULL AND (BITAND(PROCESS.SETTINGS, 2) > 0 ) 
                          ORDER BY NODE_LEVEL,PARENT_NAME, CATEGORY_NAME";
                    }
                    else //postgre
                    {
                        sql = @"SELECT DISTINCT VW_CATEGORY.CATEGORY_GUID, VW_CATEGORY.CATEGORY_ID, VW_CATEGORY.CATEGORY_NAME, 
                        VW_CATEGORY.CATEGORY_DESC, VW_CATEGORY.PARENT_GUID,
                          VW_CATEGORY.PARENT_NAME, VW_CATEGORY.NODE_LEVEL, 
                        (CASE WHEN PROCESS_CATEGORY.PROCESS_GUID IS NULL THEN 0 ELSE 1 END) AS HAS_ITEMS 
                            FROM ( VW_CATEGORY LEFT JOIN PROCESS_CATEGORY ON (VW_CATEGORY.CATEGORY_GUID = PROCESS_CATEGORY.CATEGORY_GUID 
                            AND PROCESS_CATEGORY.DELETED_DATE IS NULL) )  LEFT JOIN PROCESS ON (PROCESS_CATEGORY.PROCESS_GUID = PROCESS.PROCESS_GUID)
                          WHERE VW_CATEGORY.DELETED_DATE IS NULL AND PROCESS.SETTINGS & 2 > 0 
                          ORDER BY NODE_LEVEL,PARENT_NAME, CATEGORY_NAME";
                    }
                }
                else
                {
                    sql = @"SELECT DISTINCT VW_CATEGORY.CATEGORY_GUID, VW_CATEGORY.CATEGORY_ID, VW_CATEGORY.CATEGORY_NAME, 
                    VW_CATEGORY.CATEGORY_DESC, VW_CATEGORY.PARENT_GUID,
                      VW_CATEGORY.PARENT_NAME, VW_CATEGORY.NODE_LEVEL, 
                    (CASE WHEN PROCESS_CATEGORY.PROCESS_GUID IS NULL THEN 0 ELSE 1 END) AS HAS_ITEMS 
                       FROM VW_CATEGORY LEFT JOIN PROCESS_CATEGORY ON (VW_CATEGORY.CATEGORY_GUID = PROCESS_CATEGORY.CATEGORY_GUID 
                        AND PROCESS_CATEGORY.DELETED_DATE IS NULL)  
                      WHERE VW_CATEGORY.DELETED_DATE IS NULL ORDER BY NODE_LEVEL,PARENT_NAME, CATEGORY_NAME";
                }
            }
            else if (filter.Equals("report", StringComparison.OrdinalIgnoreCase))
            {
                sql = @"SELECT DISTINCT VW_CATEGORY.CATEGORY_GUID, VW_CATEGORY.CATEGORY_ID, VW_CATEGORY.CATEGORY_NAME, 
                        VW_CATEGORY.CATEGORY_DESC, VW_CATEGORY.PARENT_GUID,
                      VW_CATEGORY.PARENT_NAME, VW_CATEGORY.NODE_LEVEL, (CASE WHEN REPORT_50.REPORT_GUID IS NULL THEN 0 ELSE 1 END) AS HAS_ITEMS 
                        FROM VW_CATEGORY LEFT JOIN REPORT_50 ON (VW_CATEGORY.CATEGORY_GUID = REPORT_50.CATEGORY_GUID 
                        AND REPORT_50.DELETED_DATE IS NULL)  
                      WHERE VW_CATEGORY.DELETED_DATE IS NULL ORDER BY NODE_LEVEL,PARENT_NAME, CATEGORY_NAME";
            }
            else
            {
                sql = @" SELECT CATEGORY_GUID, CATEGORY_ID, CATEGORY_NAME, CATEGORY_DESC, PARENT_GUID, (SELECT C.CATEGORY_NAME FROM CATEGORY C WHERE C.CATEGORY_GUID = CATEGORY.PARENT_GUID) AS PARENT_NAME,NODE_LEVEL FROM CATEGORY WHERE DELETED_DATE IS NULL ORDER BY NODE_LEVEL, CATEGORY_NAME";
            }

            try
            {
                dt = ds.Provider.DataTable(sql);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    Category c = GetCategoryFromDataRow(dt.Rows[i]);
                    // HasItems is cleared for categories outside categorySids; filter cannot be
                    // null at this point, so only categorySids decides.
                    if (filter != null && categorySids != null && (!categorySids.Contains(c.SID)))
                        c.HasItems = false;
                    if (string.IsNullOrEmpty(c.CategorySID))
                        list.Add(c);
                    else
                    {
                        string key = c.CategorySID;  
                        Category parent = FindParent(list, key);
                        if (parent != null && !parent.SubCategories.Any(item => item.SID == c.SID)) //prevent endless loop from one bad DB record
                        {
                            parent.SubCategories.Add(c);
                            // The flag is pushed up as soon as a flagged child attaches, walking
                            // ancestors through FindParent until it reaches a top-level category
                            // or one that is not found in the list.
                            if (c.HasItems && !parent.HasItems)
                            {
                                parent.HasItems = true;
                                Category p = parent;
                                while (p != null && !string.IsNullOrEmpty(p.CategorySID))
                                {
                                    p = FindParent(list, p.CategorySID);
                                    if (p != null) p.HasItems = true;
                                }

                            }

                        }
                        //category might not have an item, go up the parent list where we have to
                        else if (filter.Equals("process", StringComparison.OrdinalIgnoreCase))
                        {
                            // Reached when the parent is not in the list, or when the parent
                            // already holds a subcategory with this SID. Select queries the
                            // database for the parent, permissions included, and the loaded parent
                            // takes the child's HasItems.
                            parent = Select(key).FirstOrDefault();
                            parent.HasItems = c.HasItems;
                            if (!parent.SubCategories.Any(item => item.SID == c.SID))
                                parent.SubCategories.Add(c);

                            // The climb reuses an ancestor already in the list when FindParent
                            // finds one, setting parentInList; otherwise it loads the ancestor
                            // with Select. Each ancestor receives the one below it as a
                            // subcategory unless it already holds that SID. Example: child C,
                            // whose parent B and grandparent A were both left out by the mobile
                            // condition, loads B and then A, and adds A to the list as a new root.
                            bool parentInList = false;
                            while (!string.IsNullOrEmpty(parent.CategorySID))
                            {
                                Category child = parent;
                                parent = FindParent(list, child.CategorySID);
                                if (parent == null)
                                {
                                    parent = Select(child.CategorySID).FirstOrDefault();
                                    parent.HasItems = child.HasItems;
                                }
                                else
                                    parentInList = true;

                                if (!parent.SubCategories.Any(item => item.SID == child.SID))
                                    parent.SubCategories.Add(child);

                            }
                            if(!parentInList)
                            list.Add(parent);
                        }

                    }
                    if (!string.IsNullOrEmpty(filter))
                    {
                        if (c.HasItems) //it or one of its parents(or their parents..) should be added
                        {
                            string pSid = c.CategorySID;
                            while (!string.IsNullOrEmpty(pSid))
                            {
                                Category parent = FindParent(list, pSid);
                                parent.HasItems = true;
                                pSid = parent.CategorySID;
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }
            // As in TreeList, unflagged top-level entries are removed with their subtrees, and the
            // rest are pruned level by level.
            if (!string.IsNullOrEmpty(filter))
            {
                //take out categories with no items, except subcategories with items
                List<Category> filteredList = list.FindAll(delegate (Category c) { return c.HasItems; });
                list.Clear();

                RebuildCategoryList(filteredList, list);

            }

            return list;
        }
        /// <summary>
        /// Returns one level of the filtered tree: the top-level categories when parentSID is null,
        /// otherwise the direct subcategories of the category whose SID equals parentSID exactly.
        /// Each returned category has its SubCategories set to null, leaving only its own fields.
        /// An unknown parentSID gives an empty list.
        /// </summary>
        public List<Category> TreeListBranchFiltered(string filter, IEnumerable<string> categorySids, string parentSID, string view_mode = null)
        {
            CategoryList list=TreeListFiltered(filter, categorySids,view_mode);
            List<Category> returnCategories = new List<Category>();
            if (parentSID == null)
                list.ForEach(c => { c.SubCategories = null; returnCategories.Add(c); });
            else
            {
                // Wrapping the roots in an unsaved Category lets FindNestedCategory search all of
                // them with a single recursive call.
                Category dummyCategory = new Category() { SubCategories=list};
                Category branch=FindNestedCategory(dummyCategory, parentSID);
                if (branch != null)
                    branch.SubCategories.ForEach(c => { c.SubCategories = null; ; returnCategories.Add(c); });
            }
            return returnCategories;
        }
        /// <summary>
        /// Depth-first search that stops at the first category whose SID equals category_sid under
        /// case-sensitive ==, unlike FindParent, and returns null when none matches. Every visited
        /// category needs a non-null SubCategories.
        /// </summary>
        private Category FindNestedCategory(Category c, string category_sid)
        {
            if (c.SID == category_sid)
                return c;
            Category c2 = null;
            for(int i=0;c2==null && i < c.SubCategories.Count; i++)
            {
                c2 = FindNestedCategory(c.SubCategories[i], category_sid);
            }
            return c2;
        }
        public CategoryList TreeListBranchFiltered2(string filter, string[] categorySids,string parentSID)
        {
            string sql = "";
            DataService ds = new DataService(_token);
            DataTable dt = new DataTable();
            CategoryList list = new CategoryList();
            if (filter.Equals("form", StringComparison.OrdinalIgnoreCase))
            {
                sql = @"SELECT DISTINCT VW_CATEGORY.CATEGORY_GUID, VW_CATEGORY.CATEGORY_ID, VW_CATEGORY.CATEGORY_NAME, 
                    VW_CATEGORY.CATEGORY_DESC, VW_CATEGORY.PARENT_GUID,
                      VW_CATEGORY.PARENT_NAME,  VW_CATEGORY.NODE_LEVEL, 
                    (CASE WHEN FORM.FORM_ID IS NULL THEN 0 ELSE 1 END) AS HAS_ITEMS
                        FROM VW_CATEGORY LEFT JOIN FORM ON (VW_CATEGORY.CATEGORY_GUID = FORM.CATEGORY_GUID AND FORM.DELETED_DATE IS NULL)
                      WHERE 
                     (VW_CATEGORY.PARENT_GUID = @parent_guid OR (VW_CATEGORY.PARENT_GUID is null and @parent_guid is null)) AND
                    VW_CATEGORY.DELETED_DATE IS NULL ORDER BY NODE_LEVEL,PARENT_NAME, CATEGORY_NAME";
            }

            else if (filter.Equals("process", StringComparison.OrdinalIgnoreCase))
            {
                sql = @"SELECT DISTINCT VW_CATEGORY.CATEGORY_GUID, VW_CATEGORY.CATEGORY_ID, VW_CATEGORY.CATEGORY_NAME, 
                    VW_CATEGORY.CATEGORY_DESC, VW_CATEGORY.PARENT_GUID,
                      VW_CATEGORY.PARENT_NAME, VW_CATEGORY.NODE_LEVEL, 
                    (CASE WHEN PROCESS_CATEGORY.PROCESS_GUID IS NULL THEN 0 ELSE 1 END) AS HAS_ITEMS 
                        FROM VW_CATEGORY LEFT JOIN PROCESS_CATEGORY ON (VW_CATEGORY.CATEGORY_GUID = PROCESS_CATEGORY.CATEGORY_GUID 
                        AND PROCESS_CATEGORY.DELETED_DATE IS NULL)  
                        WHERE
                          (VW_CATEGORY.PARENT_GUID = @parent_guid OR (VW_CATEGORY.PARENT_GUID is null and @parent_guid is null)) AND
                    VW_CATEGORY.DELETED_DATE IS NULL ORDER BY NODE_LEVEL,PARENT_NAME, CATEGORY_NAME";
            }
            else if (filter.Equals("report", StringComparison.OrdinalIgnoreCase))
            {
                sql = @"SELECT DISTINCT VW_CATEGORY.CATEGORY_GUID, VW_CATEGORY.CATEGORY_ID, VW_CATEGORY.CATEGORY_NAME, 
                        VW_CATEGORY.CATEGORY_DESC, VW_CATEGORY.PARENT_GUID,
                      VW_CATEGORY.PARENT_NAME, VW_CATEGORY.NODE_LEVEL, (CASE WHEN REPORT_50.REPORT_GUID IS NULL THEN 0 ELSE 1 END) AS HAS_ITEMS 
                        FROM VW_CATEGORY LEFT JOIN REPORT_50 ON (VW_CATEGORY.CATEGORY_GUID = REPORT_50.CATEGORY_GUID 
                        AND REPORT_50.DELETED_DATE IS NULL)  
                        WHERE
                          (VW_CATEGORY.PARENT_GUID = @parent_guid OR (VW_CATEGORY.PARENT_GUID is null and @parent_guid is null)) AND
                    VW_CATEGORY.DELETED_DATE IS NULL ORDER BY NODE_LEVEL,PARENT_NAME, CATEGORY_NAME";
            }
            else
            {
                //HAS_ITEMS counts the subcategories, which is used later to populate HasItems
                sql = @" SELECT CATEGORY_GUID, CATEGORY_ID, CATEGORY_NAME, CATEGORY_DESC, PARENT_GUID,NULL AS PARENT_NAME, (SELECT count(*) FROM CATEGORY C WHERE C.PARENT_GUID = CATEGORY.CATEGORY_GUID and DELETED_DATE IS NULL) AS HAS_ITEMS,NODE_LEVEL FROM CATEGORY WHERE (PARENT_GUID = @parent_guid OR (PARENT_GUID is null and @parent_guid is null)) AND DELETED_DATE IS NULL ORDER BY NODE_LEVEL, CATEGORY_NAME";
            }

            try
            {
                // Adding the parameter happens inside the try, so if it throws, the error is
                // logged like a query failure and an empty list is returned.
                ds.Provider.AddParameter("@parent_guid",DbType.Guid,parentSID);
                dt = ds.Provider.DataTable(sql);
                for (int i = 0; i < dt.Rows.Count; i++) 
                {
                    Category c = GetCategoryFromDataRow(dt.Rows[i]);
                    if (filter != null && filter != "category" && categorySids != null && (!categorySids.Contains(c.SID)))
                        c.HasItems = false;
                    list.Add(c);
                    if (!string.IsNullOrEmpty(filter))
                    {
                        if (c.HasItems) //it or one of its parents(or their parents..) should be added
                        {
                            string pSid = c.CategorySID;
                            while (!string.IsNullOrEmpty(pSid))
                            {
                                // Every returned row has the same parent, which is never in this
                                // list, so a row with HasItems and a parent makes FindParent
                                // return null and the walk stops here.
                                Category parent = FindParent(list, pSid);
                                if (parent == null)
                                    break;
                                parent.HasItems = true;
                                pSid = parent.CategorySID;
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }
            if (!string.IsNullOrEmpty(filter) && filter != "category")
            {
                //take out categories with no items
                List<Category> filteredList = list.FindAll(delegate (Category c) { return c.HasItems; });
                list.Clear();

                RebuildCategoryList(filteredList, list);

            }

            return list;
        }
        /// <summary>
        /// Copies into newList, in order, each entry of treeList whose HasItems is set, and
        /// recursively does the same for its subcategories, so an unflagged category disappears
        /// together with its whole subtree. Example: A flagged over B unflagged over C flagged
        /// keeps A alone, and C is dropped along with B.
        /// </summary>
        private void RebuildCategoryList(List<Category> treeList, List<Category> newList)
        {


            foreach (Category c in treeList)
            {
                if (c.HasItems)
                {
                    //remove sub-cat before we send it for processing by RebuildCategoryList
                    CategoryList tempList = new CategoryList();
                    // The children are moved to a temporary list and c.SubCategories is emptied,
                    // so the recursive call can refill that same list with only the flagged
                    // children.
                    tempList.AddRange(c.SubCategories);
                    c.SubCategories.Clear();
                    newList.Add(c);
                    if (tempList.Count > 0)
                    {
                        RebuildCategoryList(tempList, c.SubCategories);
                    }
                }
            }

        }

        /// <summary>
        /// Maps a CATEGORY or VW_CATEGORY row to a Category and keeps NODE_LEVEL as text for
        /// callers to parse. Every query in this class selects PARENT_NAME, even as NULL, because
        /// the column is read unconditionally, and DBNull turns into an empty string. HAS_ITEMS is
        /// read only when the query selected it, and any value above zero counts, so a subcategory
        /// count of 3 works as well as a 0/1 flag. CATEGORY_ID must parse as an integer.
        /// </summary>
        private Category GetCategoryFromDataRow(DataRow r)
        {
            Category c = new Category();
            c.SID = ParseGuid(r["CATEGORY_GUID"]);
            c.Name = r["CATEGORY_NAME"].ToString();
            c.Description = r["CATEGORY_DESC"].ToString();
            c.CategorySID = ParseGuid(r["PARENT_GUID"]);
            c.NodeLevel = r["NODE_LEVEL"].ToString();
            c.ID = int.Parse(r["CATEGORY_ID"].ToString());
            c.ParentName = r["PARENT_NAME"].ToString();
            // HistoryName takes the unpadded name; SelectList pads Name only after this mapping,
            // so HistoryName keeps the name as read.
            c.HistoryName = c.Name;
            if (r.Table.Columns.Contains("HAS_ITEMS"))
                c.HasItems = (int.Parse(r["HAS_ITEMS"].ToString()) > 0);
            c._token = _token;
            return c;

        }

        /// <summary>
        /// Same mapping over an open IDataReader, except that HAS_ITEMS is looked up in the schema
        /// list passed in rather than in the row's table, and a nonzero value maps to true through
        /// Convert.ToBoolean.
        /// </summary>
        private Category GetCategoryFromDataReader(IDataReader r, ArrayList schema)
        {
            Category c = new Category();
            c.SID = ParseGuid(r["CATEGORY_GUID"]);
            c.Name = r["CATEGORY_NAME"].ToString();
            c.Description = r["CATEGORY_DESC"].ToString();
            c.CategorySID = ParseGuid(r["PARENT_GUID"]);
            c.NodeLevel = r["NODE_LEVEL"].ToString();
            c.ID = int.Parse(r["CATEGORY_ID"].ToString());
            c.ParentName = r["PARENT_NAME"].ToString();
            c.HistoryName = c.Name;
            if(schema.Contains("HAS_ITEMS"))
                c.HasItems = Convert.ToBoolean(int.Parse(r["HAS_ITEMS"].ToString()));
            c._token = _token;
            return c;


        }
        //find parent of not-yet-in-place subcategory
        private Category FindParent(CategoryList cats, string key)
        {
            // Searches the given level first, ignoring case, then each non-empty subtree
            // depth-first, and returns the first match or null. A single call may visit every
            // category already placed, and the builders call it once per row and again for each
            // ancestor step.
            Category c = cats.Find(delegate (Category ci) { return ci.SID.Equals(key, StringComparison.InvariantCultureIgnoreCase); });
            if (c == null)
            {
                for (int i = 0; c == null && i < cats.Count; i++)
                {
                    if (cats[i].SubCategories.Count > 0)
                        c = FindParent(cats[i].SubCategories, key);
                }
            }
            return c;

        }
    }
}
