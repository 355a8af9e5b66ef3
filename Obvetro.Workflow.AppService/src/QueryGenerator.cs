/*
 * Builds parameterized SQL (select, count, update, soft delete and insert) from object types and
 * field aliases resolved through FieldMapper, registers the values as parameters on the shared
 * Provider, and runs the result. Each Create method appends its text to _statementCache. Statement
 * returns either an explicitly set statement or the last cached one, and AppendRawSql, AppendSorts
 * and UnionStatements rewrite that text before ExecuteQuery runs it. Generated parameter names
 * come from the _paramCnt counter, which most creators reset to zero when they finish. When a name
 * is already on the Provider's command, AddObjectParam overwrites that parameter's value instead
 * of adding a new one. Select state such as _selectAliases and _applyGroupBy feeds sorting,
 * counting and MapDataToObjects, so those calls must follow CreateSelectStatement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Reflection;
using Obvetro.DataService;
using Obvetro.ObjConversionService;
using System.Text;
using System.Text.RegularExpressions;
using Obvetro.Common;


namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Provides methods to generate and execute queries against the database.
    /// </summary>
    public class QueryGenerator
    {
        #region "---- properties ---- "
        /// <summary>
        /// Get the Query Generator's data Provider.
        /// </summary>
        public Provider Provider { get; set; }
        /// <summary>
        /// User token handed to DataService, read for UserID by AddUserRecordParams and passed to
        /// BaseService in MapDataToObjects; the parameterless constructor leaves it null, so audit
        /// parameters need one of the other constructors.
        /// </summary>
        private Token _token = null;
        /// <summary>
        /// Numeric suffix for generated parameter names p0, p1, and so on. It is incremented per
        /// new parameter and reset to 0 at the end of the select, update, delete and insert
        /// creators, but not by CreateCountStatement.
        /// </summary>
        private int _paramCnt = 0;
        /// <summary>
        /// Statement text set explicitly through the Statement setter or by AppendRawSql,
        /// UnionStatements and AppendSorts; while it is null, Statement falls back to the newest
        /// cached statement.
        /// </summary>
        private string _statement = null;
        /// <summary>
        /// String form of the key value used by the latest CreateUpdateStatement or
        /// CreateDeleteStatement call.
        /// </summary>
        public string LastKey { get; set; }
        /// <summary>
        /// When true, bit-mask mappings that have a DefaultVal are written as dbo.fn_updatebmask
        /// expressions with one parameter each; when false, all bit values for a column are summed
        /// into one parameter named after that column.
        /// </summary>
        public bool InlineBMaskUpdates { get; set; }
        /// <summary>
        /// Enabled from the querygen_trace app setting; ExecuteQuery then appends each statement to
        /// a daily trace file, and AddObjectParam records the parameter values that go into it.
        /// </summary>
        public bool Trace { get; set; }
        /// <summary>
        /// Records parameter values into TraceParams like Trace does, without ExecuteQuery writing
        /// a trace file.
        /// </summary>
        public bool Capture { get; set; }
        /// <summary>
        /// Set by callers whose statement contains its own grouping; ExecuteCountQueryFromSelect
        /// then counts over a derived table instead of replacing the select list.
        /// </summary>
        public bool ContainsGroupBy { get; set; }
        /// <summary>
        /// Set by each CreateSelectStatement run when a selected field is an aggregate or manual
        /// aggregates are defined; it drives the group by clause and the way the count query is
        /// built.
        /// </summary>
        private bool _applyGroupBy = false;
        /// <summary>
        /// Fields with alias matches from the last select, including the OverrideColumn values
        /// written during that build; AppendSorts looks up override aliases here and
        /// MapDataToObjects maps columns through it.
        /// </summary>
        private List<FieldMapping> _selectAliases;
        public List<FieldMapping> SelectAliases { get { return _selectAliases; } }
        /// <summary>
        /// Every created statement is appended here in order; Statement reads the last entry and
        /// UnionStatements joins all of them.
        /// </summary>
        private List<string> _statementCache = new List<string>();
        private Regex _regexParamSub = new Regex("@[i,s,g,d]\\{[^\\}]*\\}");
        /// <summary>
        /// Maps an @-prefixed parameter name to its value so ExecuteQuery can print a traced copy
        /// of the SQL with the values inlined.
        /// </summary>
        public Dictionary<string, object> TraceParams;
        /// <summary>
        /// Maps a field alias to an aggregate function name; when set, the matching select columns
        /// are wrapped in that function and every select gets a group by clause.
        /// </summary>
        public Dictionary<string, string> ManualAggregates;
        public string CurrentQueryObj { get; set; }
        public bool UseColumnAliases { get; set; }
        public bool UseObjectAliases { get; set; }
        public bool IncludeDeletedData { get; set; }
        public bool UseDerivedTable { get; set; }
        public bool AllowCustomFilters { get; set; }
        /// <summary>
        /// Builds mappings with FieldMapper.ConstructMappingEntry instead of looking them up, and
        /// skips join resolution, the DELETED_DATE filters and the audit columns.
        /// </summary>
        public bool AssumeNoMappings { get; set; }
        /// <summary>
        /// Leaves out the CREATED_/MODIFIED_ audit columns and their parameters from inserts and
        /// updates.
        /// </summary>
        public bool ExcludeAutoDates { get; set; }
        #endregion

        #region "---- constructors ---- "        
        /// <summary>
        /// Tracing turns on only when the querygen_trace setting equals "true" in any letter case;
        /// Provider stays null and must be assigned before Statement, AddObjectParam or any execute
        /// call is used.
        /// </summary>
        public QueryGenerator()
        {
            if (System.Configuration.ConfigurationManager.AppSettings["querygen_trace"] != null &&
                System.Configuration.ConfigurationManager.AppSettings["querygen_trace"].ToLowerInvariant() == "true")
            {
                this.Trace = true;
                TraceParams = new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// With createProvider false, Provider stays null and must be set before statements that
        /// add parameters are built.
        /// </summary>
        public QueryGenerator(Token token, bool createProvider)
        {
            _token = token;
            if (createProvider)
                Provider = new DataService(_token).Provider;

            if (System.Configuration.ConfigurationManager.AppSettings["querygen_trace"] != null &&
                System.Configuration.ConfigurationManager.AppSettings["querygen_trace"].ToLowerInvariant() == "true")
            {
                this.Trace = true;
                TraceParams = new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// This constructor does not read querygen_trace, so Trace stays false unless the caller
        /// sets it.
        /// </summary>
        public QueryGenerator(Provider provider, Token token)
        {
            Provider = provider;
            _token = token;
        }
        #endregion

        /// <summary>
        /// Each entry has the form func(alias): the key is the text between the first '(' and the
        /// final character, and the value is the text before '('. For example "sum(Amount)" gives
        /// key "Amount" and value "sum". An entry without '(' throws, a repeated alias throws from
        /// ToDictionary, and each call replaces the whole dictionary.
        /// </summary>
        public void AddManualAggregates(params string[] aggregateList) {
            ManualAggregates = aggregateList.ToDictionary(
                c => c.Remove(c.Length-1).Substring(c.IndexOf('(') + 1), 
                c => c.Substring(0, c.IndexOf('(')));
        }

        #region "---- string creators ---- "

        /// <summary>
        /// Reads the explicit statement if one is set, otherwise the last cached one; with neither
        /// present the index -1 throws ArgumentOutOfRangeException.
        /// </summary>
        public string Statement
        {
            get
            {
                string statement = _statement == null ? _statementCache[_statementCache.Count - 1] : _statement;
                // For providers named Oracle, the dbo. schema prefix is stripped from function
                // calls such as dbo.fn_daterange or dbo.fn_updatebmask.
                if (this.Provider.Name.Equals("Oracle", StringComparison.OrdinalIgnoreCase) && statement != null)
                    statement = statement.Replace("dbo.fn", "fn");
                return statement;
            }
            set { _statement = value; }
        }

        /// <summary>
        /// Inner SQL that is placed in the FROM clause as "(...) derived" when UseDerivedTable is
        /// set; the computed-column and sort logic also search its text for column names.
        /// </summary>
        public string DerivedTableStatement { get; set; }

        /// <summary>
        /// Create an SQL statement returning (SELECT) data from the database, given object of interest, has object fields to return, and a filter
        /// </summary>
        /// <param name="objectType">Represents the object type being queried.</param>
        /// <param name="selectAliases">The list of field aliases to query.</param>
        /// <param name="filters">A List of <c>Filter</c> objects used to filter the outpul.</param>
        /// <param name="includeDeleted">Whether to include soft-deleted data to the output.</param>
        /// <param name="useAliases">Whether to use SQL column aliases to the output.</param>
        public string CreateSelectStatement(string objectType, IEnumerable<string> selectAliases, List<Filter> filters, bool includeDeleted, bool useAliases)
        {
            // The useAliases argument is passed on as the column-alias flag, and object aliases
            // are turned off.
            List<FieldMapping> fields = FieldMapper.GetMatches(objectType, selectAliases.ToArray()).ToList();
            return CreateSelectStatement(objectType, fields, filters, null, includeDeleted, useAliases, false);
        }

        public string CreateSelectStatement(string objectType, IEnumerable<string> selectAliases, List<Filter> filters, bool includeDeleted, bool useAliases, bool useColAliases)
        {
            List<FieldMapping> fields = FieldMapper.GetMatches(objectType, selectAliases.ToArray()).ToList();
            return CreateSelectStatement(objectType, fields, filters, null, includeDeleted, useAliases, useColAliases);
        }

        public string CreateSelectStatement(string objectType, string parent, List<Filter> filters, bool includeDeleted, bool useColAliases)
        {
            // Selects every mapping registered under the parent, rather than a list of aliases;
            // filters are then resolved against the same parent.
            List<FieldMapping> fields = FieldMapper.GetMatchesByParent(objectType, parent).ToList();
            return CreateSelectStatement(objectType, fields, filters, parent, includeDeleted, useColAliases, false);
        }

        public string CreateSelectStatement(string objectType, string parent, List<Filter> filters, bool includeDeleted, bool useColAliases, bool useObjAliases)
        {
            List<FieldMapping> fields = FieldMapper.GetMatchesByParent(objectType, parent).ToList();
            return CreateSelectStatement(objectType, fields, filters, parent, includeDeleted, useColAliases, useObjAliases);
        }

        public string CreateSelectStatement(string objectType, List<FieldMapping> selectFields, List<Filter> filters, string parent, bool includeDeleted, bool useColAliases, bool useObjAliases)
        {
            // These flags stay set on the instance and also apply to later select, sort and count
            // calls.
            this.IncludeDeletedData = includeDeleted;
            this.UseColumnAliases = useColAliases;
            this.UseObjectAliases = useObjAliases;
            return CreateSelectStatement(objectType, selectFields, filters, parent);
        }

        /// <summary>
        /// Returns a collection of database objects based on a given object type, filters, and column aliases.
        /// This API also supports creating a new field that aggregates the values from multiple existing columns.
        /// </summary>
        /// <param name="objectType">The object type to query.</param>
        /// <param name="filters">A list of filters to limit records to return.</param>
        /// <param name="selectAliases">
        /// This param can accept either a string (whose value is the alias of the column to return) or an object array.
        /// If the latter is supplied, the first item must be the field alias, the mid (optional) portion can be 
        /// <see cref="Flags"/> to be applied in the SELECT portion of the query, and the last element is the
        /// new alias name to return the aggregated value as.
        /// </param>
        /// <returns></returns>
        public string CreateSelectStatement(string objectType, List<Filter> filters, params string[] selectAliases)
        {
            // Unlike the overloads with explicit flags, this one keeps whatever
            // IncludeDeletedData, UseColumnAliases and UseObjectAliases were last set to.
            List<FieldMapping> fields = FieldMapper.GetMatches(objectType, selectAliases).ToList();
            return CreateSelectStatement(objectType, fields, filters, null);
        }
        public string CreateSelectStatement(string objectType, List<Filter> filters, params object[] selectAliases)
        {
            // Each element is either an alias string or an object[] {alias, extra values...,
            // newAlias}; only the leading alias is used for the lookup.
            var sAliases = selectAliases.Select(o => o is string ? o as string : (o as object[])[0] as string).ToArray();
            var fields = FieldMapper.GetNonDistinctMatches(objectType, sAliases).ToList();
            var nFields = new List<FieldMapping>(fields.Count);
            // fields and selectAliases are indexed in parallel, so this relies on
            // GetNonDistinctMatches returning one mapping per requested alias, in the same order.
            for (int i = 0; i < fields.Count; i++)
            {
                if (selectAliases[i] is object[])
                {
                    // The override is set on the Clone result, so fields[i] keeps its own alias.
                    // For example {"Amount", 5, "Over"} gives AdditionalData {5} and OverrideAlias
                    // "Over", while {"Amount", "Over"} sets only the alias.
                    FieldMapping o = fields[i].Clone() as FieldMapping;
                    object[] objs = selectAliases[i] as object[];
                    if (objs.Count() > 2)
                        o.AdditionalData = objs.Skip(1).Take(objs.Length - 2).ToArray();
                    o.OverrideAlias = objs.Last().ToString();
                    nFields.Add(o);
                }
                else
                    nFields.Add(fields[i]);

            }
            return CreateSelectStatement(objectType, nFields, filters, null);
        }

        /// <summary>
        /// Generates a SELECT SQL statement, given parameters queried fields, filters, and other parameters.
        /// </summary>
        /// <param name="objectType">The type of object being queried.</param>
        /// <param name="selectFields">A collection of <see cref="FieldMapping"/> objects representing the list of fields returned.</param>
        /// <param name="filters">The collection of <see cref="Filter"/> objects.</param>
        /// <param name="parent">The parent identifier.</param>
        private string CreateSelectStatement(string objectType, List<FieldMapping> selectFields, List<Filter> filters, string parent)
        {
            StringBuilder sbQuery = new StringBuilder("");
            //// Load filters with the underlying mappings from the database
            filters.ForEach(f => { 
                if (f.Mapping == null)
                    f.Mapping = parent != null ? FieldMapper.GetMatch(objectType, parent, f.Field) : FieldMapper.GetMatch(objectType, f.Field);
            });
            // TableWAlias is the table name, optionally followed by a space and an alias, as the
            // alias split for the DELETED_DATE filters shows.
            var selectTables = selectFields.Select(sf => sf.TableWAlias).Distinct();
            var tables = null as IEnumerable<string>;
            if (!this.AssumeNoMappings) {
                // Get the list of tables to select from, factoring joins and inner joins
                if (FieldMapper.GetMappingEntry(objectType).Mappings.Exists(fm => fm.JoinTable != null))
                {
                    // Get tables requested for selection (only tables filtered using normal CompareTo existsWhereClause, inner joins can't be pulled with select or filtering we will pull them later)
                    IEnumerable<string> filterTables = filters.Where(f => f.Mapping != null).Select(f => f.Mapping).Select(fm => fm.TableWAlias).Distinct();
                    // Starts from the ranked join mappings whose table is selected or filtered on,
                    // ordered numerically, so every JoinRank must parse as an int.
                    List<FieldMapping> joinTables = FieldMapper.GetMappingEntry(objectType).Mappings.Where(m => m.JoinRank != null && 
                        (filterTables.Contains(m.TableWAlias) || selectTables.Contains(m.TableWAlias))).OrderBy(m => int.Parse(m.JoinRank)).ToList();
                    // Get tables joined to tables requested for selection
                    List<FieldMapping> neededTableEntries = new List<FieldMapping>();
                    // Adds each ranked table, then walks back through the JoinTable chain over
                    // lower-ranked mappings to add intermediate tables. For example, if C (rank 3)
                    // joins B and B joins A, selecting only C adds C, then B, then A.
                    joinTables.ForEach(m =>
                    {
                        neededTableEntries.Add(m);
                        int jRank = int.Parse(m.JoinRank);
                        FieldMapping joinTable = FieldMapper.GetMappingEntry(objectType).Mappings
                            .Where(g => g.JoinRank != null && g.TableName == m.JoinTable).FirstOrDefault();
                        if (joinTable != null)
                        {
                            // The chain walk runs only when the table directly joined to is not
                            // already present; each step moves currentJTable to the matched table,
                            // so the next match must be the table it joins to.
                            if (!neededTableEntries.Exists(nt => nt.TableName == joinTable.TableName)) {
                                List<FieldMapping> joinTables2 = FieldMapper.GetMappingEntry(objectType).Mappings
                                    .Where(g => g.JoinRank != null && int.Parse(g.JoinRank) < jRank)
                                    .OrderByDescending(jt => jt.JoinRank)
                                    .ToList();
                                FieldMapping currentJTable = m;
                                joinTables2.ForEach(jt =>
                                {
                                    if (currentJTable.JoinTable.Equals(jt.TableName))
                                    {
                                        currentJTable = jt;
                                        if (!neededTableEntries.Exists(nt => nt.TableName == jt.TableName))
                                            neededTableEntries.Add(jt);
                                    }
                                });
                            }
                        }
                    });
                    // The final FROM order follows JoinRank, so tables come after the ones they
                    // join to; Distinct removes repeated table-with-alias strings.
                    tables = neededTableEntries.OrderBy(t => int.Parse(t.JoinRank)).Select(t => t.TableWAlias).Distinct();
                }
                else
                    tables = selectTables;
            }
            else
                tables = selectTables;

            // Once more than one table is in play, select and filter columns are qualified with
            // the table alias, or the table name when there is no alias.
            bool useTablePrefixes = false;
            // The from line ends in \r\n, which is the first marker ExecuteCountQueryFromSelect
            // searches for when it cuts off the select list.
            string fromSQL = "from\r\n";
            if (!UseDerivedTable)
            {
                // If more than one table requested, build joins using the JOIN_TABLE, JOIN_COL, JOIN_RANK, and JOIN_TYPE properties
                if (tables.Count() > 1)
                {
                    var joinTablesEntries = FieldMapper.GetMappingEntry(objectType).Mappings.Where(m => tables.Contains(m.TableWAlias) && m.JoinTable != null);
                    // Each table with a join entry becomes "<JoinType> join <table> on
                    // <condition>", using JoinExpression when present. For example, type left,
                    // table "TASK t", JoinTable INSTANCE, JoinCol ID, alias t and column
                    // INSTANCE_ID give "left join TASK t on INSTANCE.ID = t.INSTANCE_ID". Tables
                    // without an entry are listed bare.
                    foreach (string t in tables)
                    {
                        var jtEntry = joinTablesEntries.Where(jm => jm.TableWAlias == t).FirstOrDefault();
                        if (jtEntry != null)
                            fromSQL += jtEntry.JoinType + " join " + t + " on " + (jtEntry.JoinExpression ?? 
                                (jtEntry.JoinTableAlias ?? jtEntry.JoinTable) + "." + jtEntry.JoinCol + " = " + (jtEntry.TableAlias ?? jtEntry.TableName) + "." + jtEntry.ColumnName) + "\n";
                        else
                            fromSQL += t + "\n";
                    }
                    useTablePrefixes = true;
                }
                else
                    fromSQL += tables.ElementAt(0);
            }
            else
            {
                fromSQL += "(" + this.DerivedTableStatement + ") derived\n";
            }
            // Only fields that matched at least one requested alias are selected; this list also
            // becomes _selectAliases.
            List<FieldMapping> selectAliasFlds = selectFields.Where(sf => sf.AliasMatches.Count > 0).ToList();

            _applyGroupBy = selectAliasFlds.Exists(sf => sf.IsAggregate) || ManualAggregates != null;
            
            sbQuery.AppendLine("select");
            List<string> arSelects = new List<string>();
            selectAliasFlds.ForEach(sf =>
            {
                string field = string.Empty;
                if (sf.AdditionalData == null)
                {
                    // Non-computed columns get a table prefix in multi-table queries. Over a
                    // derived table the column alias is used, since that is the name the outer
                    // query sees. Computed fields keep their ColumnName, which holds the
                    // expression.
                    field = useTablePrefixes && !sf.IsComputed ? (sf.TableAlias ?? sf.TableName) + "." + sf.ColumnName :
                        UseDerivedTable ? (sf.ColAlias ?? sf.ColumnName) : sf.ColumnName;

                    // Over a derived table, each source column named in a computed expression is
                    // rewritten to its ColAlias. For the listed date columns, the choice depends
                    // on whether the DerivedTableStatement text contains the alias or the column
                    // name. If the text already uses the column name and not the alias, an alias
                    // in the expression is turned back into the column name.
                    if (UseDerivedTable && sf.IsComputed) {
                        if (sf.SourceColumns != null) {
                            string[] sourceColumns = sf.SourceColumns.Split(',');
                            foreach (string s in sourceColumns) {
                                var srcField = FieldMapper.GetMatch(objectType, s);
                                if (srcField.ColAlias != null) {
                                    string names = ";IRECIPTASK_CREATED_DATE;INSTANCE_CREATED_DATE;INSTANCE_END_DATE;INSTANCE_START_DATE;";
                                            names += ";START_INSTANCE_DATE;END_INSTANCE_DATE;";
                                    if (!string.IsNullOrEmpty(srcField.ColAlias) && !string.IsNullOrEmpty(this.DerivedTableStatement) &&
                                        names.Contains(";" + srcField.ColAlias + ";"))
                                    {
                                        if (this.DerivedTableStatement.Contains(srcField.ColAlias) && !this.DerivedTableStatement.Contains("\""+srcField.ColumnName+"\""))
                                            field = field.Replace(srcField.ColumnName, srcField.ColAlias);
                                        else if (!this.DerivedTableStatement.Contains(srcField.ColumnName))
                                            field = field.Replace(srcField.ColumnName, srcField.ColAlias);
                                        else if (!this.DerivedTableStatement.Contains(srcField.ColAlias) && this.DerivedTableStatement.Contains(srcField.ColumnName) &&
                                            field.Contains(srcField.ColAlias))
                                            field = field.Replace(srcField.ColAlias, srcField.ColumnName);
                                    }
                                    else
                                        field = field.Replace(srcField.ColumnName, srcField.ColAlias);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // With AdditionalData, ColumnName is treated as a fragment template filled by
                    // FormatFragmentWithValues. The resulting expression is kept in
                    // OverrideColumn, so group by and sorting reuse it.
                    field = FormatFragmentWithValues(sf.ColumnName, sf.AdditionalData);
                    sf.OverrideColumn = field;
                }

                // The manual aggregate is looked up by the override alias first, then the alias.
                // For a string column and any function other than count, thousands commas are
                // stripped and the value is cast. For example, sum over "1,234.50" becomes
                // sum(cast(replace(col, ',','') as decimal(10,2))), or number(10,2) on Oracle.
                if (ManualAggregates != null)
                {
                    if (ManualAggregates.Keys.Contains(sf.OverrideAlias ?? sf.Alias))
                    {
                        string aggregate = ManualAggregates[sf.OverrideAlias ?? sf.Alias];
                        if (!aggregate.Equals("count", StringComparison.OrdinalIgnoreCase) && sf.DbType == DbType.String)
                        {
                            if (this.Provider.Name.Equals("oracle", StringComparison.OrdinalIgnoreCase))
                                field = aggregate + "(cast(replace(" + field + ", ',','') as number(10,2)))";
                            else
                                field = aggregate + "(cast(replace(" + field + ", ',','') as decimal(10,2)))";
                        }
                        else
                            field = aggregate + "(" + field + ")";
                        sf.OverrideColumn = field;
                    }
                }

                // Alias precedence: a quoted OverrideAlias first, then the unquoted ColAlias when
                // column aliases are on, then the quoted object alias.
                if (sf.OverrideAlias != null)
                    field = field + " \"" + sf.OverrideAlias + "\"";
                else if (UseColumnAliases && sf.ColAlias != null)
                    field = field + " " + sf.ColAlias;
                else if (UseObjectAliases)
                    field = field + " \"" + (sf.OverrideAlias  ?? sf.Alias) + "\"";

                // When INSTANCE_RECIPIENT_TASK.END_DATE would appear both plain and aliased
                // END_DATE, the later one is renamed END_DATE2, so the two columns keep distinct
                // names.
                if (field == "INSTANCE_RECIPIENT_TASK.END_DATE \"END_DATE\"" && arSelects.Contains("INSTANCE_RECIPIENT_TASK.END_DATE") ||
                    field == "INSTANCE_RECIPIENT_TASK.END_DATE" && arSelects.Contains("INSTANCE_RECIPIENT_TASK.END_DATE \"END_DATE\""))
                    field = "INSTANCE_RECIPIENT_TASK.END_DATE \"END_DATE2\"";

                // Exact duplicate select expressions are emitted once, and commas go only between
                // entries.
                if (!arSelects.Contains(field))
                {
                    if (arSelects.Count > 0)
                        sbQuery.AppendLine(",");
                    arSelects.Add(field);
                    sbQuery.Append(field);
                }
            });
            _selectAliases = selectAliasFlds;
            sbQuery.AppendLine();
            sbQuery.Append(fromSQL);
            sbQuery.AppendLine();
            // Rebinding filters keeps the caller's list intact, but the Filter objects are shared,
            // so the Conjunction blanked below changes the caller's filters too.
            filters = filters.FindAll(f => f.Mapping != null);
            if (filters.Count > 0)
            {
                // InQuery filters only feed placeholders already present in the statement text.
                // WHERE is written only when at least one filter is a real condition, and the
                // first such filter gets an empty conjunction, so no dummy condition is needed.
                if( filters.Exists(f => !f.InQuery) )
                {
                    sbQuery.AppendLine("where");
                
	                // Since we don't want to use a throwaway filter (like ID = 1), simply set the conjunction of the first applicable filter to be blank
	                if (filters.Exists(f => f.InQuery))
	                    filters.SkipWhile(f => f.InQuery).First().Conjunction = "";
	                else
	                    filters[0].Conjunction = "";
		        }
            }
            filters.ForEach(f =>
            {
                FieldMapping fm = f.Mapping;
                if (!f.InQuery)
                {      
                    string whereClause = null;
                    // Uses the same column naming as the select list: table-prefixed in
                    // multi-table queries, the column alias over a derived table, and the bare
                    // column otherwise.
                    string col = useTablePrefixes && !fm.IsComputed ? (fm.TableAlias ?? fm.TableName) + "." + fm.ColumnName : 
                        UseDerivedTable ? fm.ColAlias ?? fm.ColumnName : fm.ColumnName;
                    // Comparisons ending in in, null or empty are written inline by FormatFilter
                    // with the raw value text; all other comparisons bind the value as a
                    // parameter.
                    if (!f.Data.Comparison.EndsWith("in") && !f.Data.Comparison.EndsWith("null") && !f.Data.Comparison.EndsWith("empty"))
                    {
                        // For eval, the mapping's EvalFormat replaces the comparison and reaches
                        // FormatFilter's default branch, where it serves as the whole template
                        // with {0} for the column and {1} for the parameter.
                        string comp = f.Data.Comparison == "eval" ? fm.EvalFormat : f.Data.Comparison;
                        // With ReuseParam, the alias is the parameter name, so repeated filters on
                        // that field share one parameter whose value the last filter sets. Over a
                        // derived table, the d_ prefix keeps these names apart from the plain
                        // p-numbered ones.
                        string paramName = fm.ReuseParam ? fm.Alias : "p" + _paramCnt.ToString();
                        if (this.UseDerivedTable)
                            paramName = "d_" + paramName;
                        whereClause = FormatFilter(col, comp, fm.DbType, "@" + paramName, f.Data.AdditionalData);
                        // A range value is always bound as a string, since FormatFilter passes it
                        // to dbo.fn_daterange.
                        if (f.Data.Comparison != "range")
                            AddObjectParam(fm, f.Data.Value, paramName, out paramName);
                        else
                            AddObjectParam(fm, f.Data.Value, paramName, DbType.String, out paramName);
                        // The counter advances even when a reused name means no new parameter was
                        // added.
                        _paramCnt++;
                    }
                    else
                    {
                        string comp = f.Data.Comparison == "eval" ? fm.EvalFormat : f.Data.Comparison;
                        whereClause = FormatFilter(col, comp, fm.DbType, f.Data.Value, f.Data.AdditionalData);
                    }
                    // A missing conjunction defaults to and; GroupStart and GroupEnd let callers
                    // bracket groups of conditions.
                    sbQuery.AppendLine((f.Conjunction ?? "and") + " " + f.GroupStart + whereClause + f.GroupEnd);
                }
                else
                {
                    // An InQuery filter binds its value under the filter's Field name. For in and
                    // null, the literal "@Field" text already in the query is replaced by the
                    // formatted right-hand side, such as " is null" or a list of generated
                    // parameters.
                    if (!f.Data.Comparison.EndsWith("in") && !f.Data.Comparison.EndsWith("null"))
                    {
                        string update = null;                        
                        AddObjectParam(fm, f.Data.Value, f.Field, out update);                        
                    }
                    else
                        sbQuery.Replace("@" + f.Field, FormatFilterValue(f.Data.Comparison, fm.DbType, f.Data.Value));
                }
            });
            // Soft-deleted rows are excluded by adding a DELETED_DATE test for every table whose
            // name does not start with control_. The alias is the text after the first space, so
            // "TASK t" gives t.DELETED_DATE is null. The first test opens the WHERE clause when no
            // condition did.
            if (!AssumeNoMappings && !IncludeDeletedData && !UseDerivedTable)
            {
                var nonZeroTables = tables.Where(t => !t.StartsWith("control_", StringComparison.OrdinalIgnoreCase));
                for (int i = 0; i < nonZeroTables.Count(); i++)
                {
                    string tableCode = nonZeroTables.ElementAt(i);
                    string alias = tableCode.IndexOf(' ') != -1 ? tableCode.Split(' ')[1] : tableCode;
                    if( !filters.Exists(f => !f.InQuery) && i ==0 )
                        sbQuery.AppendLine("where " + alias + ".DELETED_DATE is null");
                    else
                        sbQuery.AppendLine("and " + alias + ".DELETED_DATE is null");
                }
            }
            if (_applyGroupBy)
            {
                // Groups by every selected field that is not an aggregate, an outer reference or a
                // manual aggregate, using the same expression as the select list, with
                // OverrideColumn first.
                var aggregateFields = selectAliasFlds.Where(sf => !sf.IsAggregate && !sf.OuterRef &&
                   (ManualAggregates==null || !ManualAggregates.Keys.Contains(sf.OverrideAlias ?? sf.Alias)) );

                var groupByClause = aggregateFields.Select(sf => 
                    sf.OverrideColumn != null ? sf.OverrideColumn : 
                    sf.IsComputed && !UseDerivedTable ? sf.ColumnName :
                    UseDerivedTable ? sf.ColAlias ?? sf.ColumnName : (sf.TableAlias ?? sf.TableName) + "." + sf.ColumnName).ToArray();
                sbQuery.AppendLine("group by");
                sbQuery.AppendLine("\t" + string.Join(", ", groupByClause));
            }
            string sqlStatement = sbQuery.ToString();
            // The statement is cached for Statement and UnionStatements before the counter is
            // reset, so the next statement starts again at p0.
            _statementCache.Add(sqlStatement);
            CurrentQueryObj = objectType;
            _paramCnt = 0;
            return sqlStatement;
        }


        /// <summary>
        /// Create an SQL statement returning a single object from the database, given object of interest, has object fields to return, and a filter
        /// </summary>
        /// <param name="objectType">Represents the object type being queried.</param>
        /// <param name="keyAlias">Represents the key alias of the data to query.</param>
        /// <param name="keyValue">The key value to filter the query.</param>
        /// <param name="selectAliases">Not used; the key field is selected.</param>
        public string CreateKeySelectStatement(string objectType, string keyAlias, Object keyValue, params string[] selectAliases)
        {
            // Filters on the key with eq and selects only the mapping built for the key alias. A
            // null keyValue throws on ToString.
            FieldMapper fMap  = new FieldMapper();
            FieldMapping mapping = this.AssumeNoMappings ? fMap.ConstructMappingEntry(objectType, keyAlias, keyValue) : FieldMapper.GetMatch(objectType, keyAlias);
            Filter filter = new Filter { Mapping = mapping, Field = mapping.Alias, 
                Data = new FilterData { Value = keyValue.ToString(), Comparison = "eq" } };
            return CreateSelectStatement(objectType, fMap.ConstructMappingEntries(objectType, new[]{keyAlias}).ToList(), 
                new List<Filter>() { filter }, null);
        }
        #endregion

        #region "---- Count Statement ---- "

        /// <summary>
        /// Builds a separate count query over all mappings under the parent. Joins here are plain
        /// and use table names without aliases, and this method does not reset _paramCnt, so a
        /// following statement continues the numbering.
        /// </summary>
        public string CreateCountStatement(string objectType, string parent, List<Filter> filters, bool includeDeleted, bool useAliases)
        {
            StringBuilder sbQuery = new StringBuilder("");
            List<FieldMapping> fields = FieldMapper.GetMatchesByParent(objectType, parent).ToList();
            sbQuery.AppendLine("select count(*) COUNT");

            var tables = fields.Select(sf => sf.TableName).Distinct();
            bool useTablePrefixes = false;
            string fromString = "from\n";
            // If more than one table requested, build joins using the JOIN_TABLE, JOIN_COL, JOIN_RANK, and JOIN_TYPE properties
            if (tables.Count() > 1)
            {
                var joinTablesEntries = FieldMapper.GetMappingEntry(objectType).Mappings.Where(m => tables.Contains(m.TableName) && m.JoinTable != null);
                foreach (string t in tables)
                {
                    var jtEntry = joinTablesEntries.Where(jm => jm.TableName == t).FirstOrDefault();
                    if (jtEntry != null)
                        fromString += " join " + t + " on " + jtEntry.JoinTable + "." + jtEntry.JoinCol + " = " + t + "." + jtEntry.ColumnName + "\n";
                    else
                        fromString += t + "\n";
                }
                useTablePrefixes = true;
            }
            else
                fromString += tables.ElementAt(0);

            sbQuery.AppendLine(fromString);
            if (filters.Count > 0)
            {
                sbQuery.AppendLine("where");
                // We don't want to use a throwaway existsWhereClause, simply set the conjunction of the first existsWhereClause to be blank
                filters[0].Conjunction = "";
            }
            int filtersFound = 0;
            filters.ForEach(f =>
            {
                FieldMapping fm = FieldMapper.GetMatch(objectType, parent, f.Field);
                if (fm != null)
                {
                    filtersFound++;
                    string whereClause = null;
                    string col = useTablePrefixes ? fm.TableName + "." + fm.ColumnName : fm.ColumnName;
                    if (!f.Data.Comparison.EndsWith("in") && !f.Data.Comparison.EndsWith("null"))
                    {
                        string paramName = "p" + _paramCnt.ToString();
                        whereClause = FormatFilter(col, f.Data.Comparison, fm.DbType, "@" + paramName);
                        AddObjectParam(fm, f.Data.Value, paramName, out paramName);
                        _paramCnt++;
                    }
                    else
                    {
                        whereClause = FormatFilter(col, f.Data.Comparison, fm.DbType, f.Data.Value);
                    }
                    sbQuery.AppendLine(f.Conjunction + " " + f.GroupStart + whereClause + f.GroupEnd);
                }
            });
            // Adds a DELETED_DATE test per table. With no filters the first test opens WHERE. When
            // filters existed but none resolved, WHERE was already written, so the first test has
            // no prefix. Otherwise each test is joined with and.
            if (!includeDeleted)
            {
                for (int i = 0; i < tables.Count(); i++)
                {
                    if( filters.Count()==0 && i ==0 )
                        sbQuery.AppendLine("where " + tables.ElementAt(i) + ".DELETED_DATE is null");
                    else if (filtersFound == 0 && i == 0)
                        sbQuery.AppendLine(tables.ElementAt(i) + ".DELETED_DATE is null");
                    else
                        sbQuery.AppendLine("and " + tables.ElementAt(i) + ".DELETED_DATE is null");
                }
            }
            this.CurrentQueryObj = objectType;
            string sqlStatement = sbQuery.ToString();
            _statementCache.Add(sqlStatement);
            return sqlStatement;
        }
        #endregion

        #region "---- UPDATE statement ---- "
        public string CreateUpdateStatement(string objectType, string keyAlias, Object keyVal, params Object[] keyValList)
        {
            // Arguments alternate alias and value: ("Name", "x", "Status", 2) gives {Name: "x",
            // Status: 2}. An odd count throws IndexOutOfRangeException and a repeated alias throws
            // from Add.
            Dictionary<string, object> valCollection = new Dictionary<string, object>(keyValList.Length / 2);
            for (int i = 0; i < keyValList.Length; i += 2)
                valCollection.Add(keyValList[i] as string, keyValList[i + 1]);
            return CreateUpdateStatement(objectType, keyAlias, keyVal, valCollection);
        }

        public string CreateUpdateStatement(string objectType, string keyAlias, Object keyVal, string updateAlias, Object updateVal)
        {
            Dictionary<string, object> valCollection = new Dictionary<string, object>(1);
            valCollection.Add(updateAlias, updateVal);
            return CreateUpdateStatement(objectType, keyAlias, keyVal, valCollection);
        }

        /// <summary>
        /// valCollection must be an object[][] of {alias, value} pairs or a Dictionary&lt;string,
        /// object&gt;. When the key alias is among the values, that value becomes the key and is
        /// removed from the SET list. A passed Dictionary is modified in place.
        /// </summary>
        public string CreateUpdateStatement(string objectType, string keyAlias, Object keyVal, Object valCollection)
        {
            StringBuilder sbUpdate = new StringBuilder("");
            FieldMapper fMap = new FieldMapper();
            FieldMapping keyMapping = this.AssumeNoMappings ? fMap.ConstructMappingEntry(objectType, keyAlias, keyVal) : FieldMapper.GetMatch(objectType, keyAlias);
            Dictionary<string, object> valToInsert = new Dictionary<string, object>();
            FieldMapping fm = null;
            if (valCollection != null)
            {
                valToInsert = valCollection.GetType() == typeof(object[][]) ?
                    (valCollection as object[][]).ToDictionary(o => o[0].ToString(), o => o[1]) :
                    valCollection as Dictionary<string, object>;
                if (valToInsert.ContainsKey(keyAlias))
                {
                    keyVal = valToInsert[keyAlias];
                    valToInsert.Remove(keyAlias);
                }
            }
            this.LastKey = keyVal.ToString();
            string sqlStatement = null;
            // An objectType containing a space and not starting with '[' is taken as a literal SQL
            // statement; then only the values whose @name appears in it are bound.
            if (objectType.Contains(' ') && !objectType.StartsWith("["))
            {
                sqlStatement = objectType;
                objectType = null;
            }
            // The mapping of the first value alias, or of the key alias when no values are given,
            // decides the table that is updated; an empty value set throws on First.
            fm = this.AssumeNoMappings ? new FieldMapping { TableName = objectType, ColumnName = keyAlias } : FieldMapper.GetMatch( objectType, valCollection != null ? valToInsert.Keys.First() : keyAlias );
            if (objectType != null)
            {
                sbUpdate.AppendLine("update " + fm.TableName);
                sbUpdate.AppendLine("set");
                List<FieldMapping> mappings = null;
                if (this.AssumeNoMappings)
                    mappings = fMap.ConstructMappingEntries(objectType, valToInsert).ToList();
                else
                {
                    mappings = FieldMapper.GetMatches(objectType, valToInsert.Keys.ToArray()).ToList();
                    mappings.OrderBy(m => m.TableName).ThenBy(m => m.ColumnName).ThenBy(m => m.Alias);
                    // Only the table's own stored columns: no joined or computed alias, no bit of a mask given whole, no audit column (set below).
                    var wholeColumns = mappings.Where(m => m.ValType != "bit").Select(m => m.ColumnName).ToList();
                    mappings.RemoveAll(m => m.IsComputed || m.TableName != fm.TableName || (m.ValType == "bit" && wholeColumns.Contains(m.ColumnName)) ||
                        (!ExcludeAutoDates && new[] { "CREATED_BY", "CREATED_DATE", "MODIFIED_BY", "MODIFIED_DATE" }.Contains(m.ColumnName)));
                }
                string priorColumnName = "";
                int cnt = 0;
                foreach (FieldMapping mapping in mappings)
                {
                    // The value is the first pair whose key is among the mapping's alias matches;
                    // a mapping with no such pair throws.
                    object val = valToInsert.Where(ap => mapping.AliasMatches.Contains(ap.Key)).First().Value;
                    string paramName = "p" + _paramCnt.ToString();
                    // Outside inline mode, bit mappings share a parameter named after the column,
                    // so AddObjectParam adds each bit to the value already stored. For example,
                    // flags with DefaultVal 1 and 4, both true on FLAGS, leave @flags at 5, and
                    // only the first bit writes the SET line.
                    if (mapping.ValType == "bit" && !this.InlineBMaskUpdates)
                        paramName = mapping.ColumnName.ToLower();                    
                    if (!AddObjectParam(mapping, val, paramName, out paramName))
                    {
                        // In inline mode, the first bit of a column writes COL = ISNULL(COL,0) +
                        // dbo.fn_updatebmask(COL,@p), and later adjacent bits on that column add
                        // further fn_updatebmask terms. The comma follows only the last mapping of
                        // the run.
                        if (mapping.ValType == "bit" && mapping.DefaultVal != null && this.InlineBMaskUpdates)
                        {                            
                            if (mapping.ColumnName != priorColumnName)
                                sbUpdate.Append(mapping.ColumnName + " = ISNULL(" + mapping.ColumnName + ",0) + dbo.fn_updatebmask(" + mapping.ColumnName + ",@" + paramName + ")");
                            else
                                sbUpdate.Append( " + dbo.fn_updatebmask(" + mapping.ColumnName + ",@" + paramName + ")");
                            if (cnt + 1 == mappings.Count || mappings[cnt + 1].ColumnName != mapping.ColumnName)
                                sbUpdate.AppendLine(",");
                        }
                        else
                            sbUpdate.AppendLine(mapping.ColumnName + " = @" + paramName + ",");
                        // The counter advances only when a new parameter was added, which keeps
                        // the numbering dense.
                        _paramCnt++;                        
                    }
                    priorColumnName = mapping.ColumnName;
                    cnt++;
                }
                // The modified-by and modified-date assignments follow the last trailing comma.
                // Without them, the comma just before the final line break is removed, for example
                // "= @p1,\r\n" loses its comma.
                if (!AssumeNoMappings && !ExcludeAutoDates)
                {
                    sbUpdate.AppendLine(GetUserRecordFragment("modified"));
                    AddUserRecordParams("modified");
                }
                else
                    sbUpdate.Remove(sbUpdate.Length - Environment.NewLine.Length - 1, 1);
                sbUpdate.AppendLine("where");
                string paramKey = null;
                // The key parameter takes the current counter value after all SET parameters, and
                // the WHERE text builds the same p-name independently.
                AddObjectParam(keyMapping, keyVal, "p" + _paramCnt.ToString(), out paramKey);
                sbUpdate.AppendLine(keyMapping.ColumnName + " = @" + "p" + _paramCnt.ToString());
                sqlStatement = sbUpdate.ToString();
            }
            else
            {
                // For a literal statement, the key is bound under its column name when the text
                // contains @ followed by the key's alias.
                if (sqlStatement.IndexOf("@" + keyMapping.Alias, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    var keyStatementVal = keyVal;
                    string upd = null;
                    AddObjectParam(keyMapping, keyStatementVal, keyMapping.ColumnName, out upd);
                }
                foreach (string key in valToInsert.Keys)
                {
                    if (sqlStatement.IndexOf("@" + key, StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        FieldMapping valMapping = this.AssumeNoMappings ? fMap.ConstructMappingEntry(objectType, key, valToInsert[key]) : FieldMapper.GetMatch(objectType, key);
                        string valParam = null;
                        AddObjectParam(valMapping, valToInsert[key], valMapping.ColumnName, out valParam);
                    }
                }
            }
            _statementCache.Add(sqlStatement);
            _paramCnt=0;
            CurrentQueryObj = objectType;
            return sqlStatement;
        }

        public string CreateDeleteStatement(string objectType, string keyAlias, Object keyVal)
        {
            StringBuilder sbUpdate = new StringBuilder("");
            FieldMapping keymapping = FieldMapper.GetMatch(objectType, keyAlias);
            this.LastKey = keyVal.ToString();
            FieldMapping fm = FieldMapper.GetMatch(objectType, keyAlias);
            sbUpdate.AppendLine("update " + fm.TableName);
            sbUpdate.AppendLine("set");
            sbUpdate.AppendLine(GetUserRecordFragment("deleted"));
            AddUserRecordParams("deleted");
            sbUpdate.AppendLine("where");
            string paramName = "p" + _paramCnt.ToString();
            AddObjectParam(keymapping, keyVal, paramName, out paramName);
            sbUpdate.AppendLine(keymapping.ColumnName + " = @" + paramName);
            string sqlStatement = sbUpdate.ToString();
            _statementCache.Add(sqlStatement);
            _paramCnt = 0;
            CurrentQueryObj = objectType;
            return sqlStatement;
        }
        #endregion

        #region "---- INSERT statement ---- "
        public string CreateInsertStatement(string objectType, params Object[] insertKeyVals)
        {
            // Layout is [keyAlias, keyValue, alias, value, ...]: ("Id", g, "Name", "x") gives key
            // Id with value g, and {Name: "x"}.
            string keyAlias = insertKeyVals[0].ToString();
            object keyVal = insertKeyVals[1];
            Dictionary<string, object> dictAliasPairs = new Dictionary<string, object>();
            for (int i = 2; i < insertKeyVals.Length; i += 2)
                dictAliasPairs.Add(insertKeyVals[i].ToString(), insertKeyVals[i + 1]);
            return CreateInsertStatement(objectType, keyAlias, keyVal, dictAliasPairs);
        }

        public string CreateInsertStatement(string objectType, string keyAlias, Object keyVal, Dictionary<string, object> dictAliasPairs)
        {
            StringBuilder sbInsert = new StringBuilder("");
            StringBuilder sbInsertValues = new StringBuilder("");
            // Works on a copy, so removing the key entry below leaves the caller's dictionary
            // unchanged.
            Dictionary<string, object> insertVals = new Dictionary<string, object>(dictAliasPairs);
            FieldMapper fMap = new FieldMapper();
            // Without a key alias, the entry returned first by the dictionary is used as the key
            // column.
            if (keyAlias == null )
            {
                keyAlias = insertVals.Keys.First();
                keyVal = insertVals.Values.First();
                insertVals.Remove(keyAlias);
            }

            string sqlStatement = null;
            if (objectType.Contains(' ') && !objectType.StartsWith("["))
            {
                sqlStatement = objectType;
                objectType = null;
            }
            FieldMapping keyMapping = this.AssumeNoMappings ? fMap.ConstructMappingEntry(objectType, keyAlias, keyVal) : FieldMapper.GetMatch(objectType, keyAlias);
            if (objectType != null)
            {
                // The column list and the values list are built in step: each column followed by a
                // comma in one, and its @parameter followed by a comma in the other.
                sbInsert.AppendLine("insert into " + keyMapping.TableName);
                sbInsert.Append("(");

                sbInsertValues.AppendLine("values");
                sbInsertValues.Append("(");

                sbInsert.Append(keyMapping.ColumnName + ",");
                string paramKey = "p" + _paramCnt.ToString();
                AddObjectParam(keyMapping, keyVal, paramKey, out paramKey);
                sbInsertValues.Append("@" + paramKey + ",");
                _paramCnt++;

                foreach (string key in insertVals.Keys)
                {
                    FieldMapping fm = this.AssumeNoMappings ? fMap.ConstructMappingEntry(objectType, key, insertVals[key]) : FieldMapper.GetMatch( objectType, key );
                    string paramName = "p" + _paramCnt.ToString();
                    // Bit values on one column share a parameter named after the column; when
                    // AddObjectParam reports that the parameter already existed, the column is not
                    // listed a second time.
                    if (fm.ValType == "bit")
                        paramName = fm.ColumnName.ToLower();                    
                    if (!AddObjectParam(fm, insertVals[key], paramName, out paramName))
                    {
                        sbInsert.Append(fm.ColumnName + ",");
                        sbInsertValues.Append("@" + paramName + ",");
                        _paramCnt++;
                    }
                }

                // The audit fragments close both lists after the loop's trailing commas, giving
                // for example "(ID,NAME,CREATED_BY,CREATED_DATE) values
                // (@p0,@p1,@created_by,@created_date)". Without them, the last comma of each list
                // is replaced by ")".
                if (!AssumeNoMappings && !ExcludeAutoDates)
                {
                    this.AddUserRecordParams("created");
                    sbInsert.AppendLine(GetUserRecordFragment("created") + ")");
                    sbInsertValues.AppendLine(GetUserRecordFragment(null) + ")");
                }
                else
                {
                    sbInsert.Remove(sbInsert.Length - 1, 1).AppendLine(")");
                    sbInsertValues.Remove(sbInsertValues.Length - 1, 1).AppendLine(")");
                }
                sqlStatement = sbInsert.Append(sbInsertValues.ToString()).ToString();
            }
            else
            {
                // For a literal statement, only values whose @alias appears in its text are bound,
                // each under its column name.
                if (sqlStatement.IndexOf("@" + keyMapping.Alias, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    var keyStatementVal = keyVal;
                    string ins = keyMapping.ColumnName;
                    AddObjectParam(keyMapping, keyStatementVal, ins, out ins);
                }
                foreach (string key in insertVals.Keys)
                {
                    if (sqlStatement.IndexOf("@" + key, StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        FieldMapping fm = this.AssumeNoMappings ? fMap.ConstructMappingEntry(objectType, key, insertVals[key]) : FieldMapper.GetMatch(objectType, key);
                        var keyStatementVal = insertVals[key];
                        string ins = fm.ColumnName;
                        AddObjectParam(fm, keyStatementVal, ins, out ins);
                    }
                }
            }
            _statementCache.Add(sqlStatement);
            CurrentQueryObj = objectType;
            _paramCnt = 0;
            return sqlStatement;
        }

        /// <summary>
        /// The names match the parameters AddUserRecordParams adds for the same action. Any action
        /// other than the three, including null, returns the created placeholders used in the
        /// insert values list.
        /// </summary>
        public string GetUserRecordFragment(string action)
        {
            if (action == "modified")
                return "MODIFIED_BY = @modified_by,\nMODIFIED_DATE = @modified_date";
            else if (action == "created")
                return "CREATED_BY,CREATED_DATE";
            else if (action == "deleted")
                return "DELETED_BY = @deleted_by,\nDELETED_DATE = @deleted_date";
            else
                return "@created_by,@created_date";
        }
        #endregion

        #region "---- Additional SQL advance options ---- "

        /// <summary>
        /// Allows the caller to append any arbitrary fragment of SQL as desired.
        /// </summary>
        /// <param name="sqlFragment">The SQL fragment to append.</param>
        public void AppendRawSql(string sqlFragment)
        {
            // Builds on Statement, including the Oracle rewrite, and stores the result as the
            // explicit statement, so later Statement reads return it.
            StringBuilder sbSql = new StringBuilder(Statement);
            sbSql.Append(sqlFragment);
            _statement = sbSql.ToString();
        }

        /// <summary>
        /// Wraps every cached statement in parentheses, joined by union and followed by the given
        /// alias, starting from the first statement built on this instance; an empty cache throws.
        /// All parameters stay on the shared Provider.
        /// </summary>
        public void UnionStatements(string alias)
        {
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine("(");
            // Append the first object type being queried (the core object)
            sbSql.Append(_statementCache[0]);
            for (int i = 1; i < _statementCache.Count; i++ )
            {
                sbSql.AppendLine("union");
                sbSql.Append(_statementCache[i]);
            }       
            sbSql.AppendLine(") " + alias);
            _statement = sbSql.ToString();
        }

        public void AppendSort(string objectType, string sortAlias, string sortDir, bool useAliases)
        {
            Dictionary<string, string> sortPairs = new Dictionary<string, string>();
            sortPairs.Add(sortAlias, sortDir);
            AppendSorts(objectType, sortPairs, useAliases, false);
        }

        public void AppendSort(string objectType, string sortAlias, string sortDir, bool useAliases, bool useObjAliases)
        {
            Dictionary<string, string> sortPairs = new Dictionary<string, string>();
            sortPairs.Add(sortAlias, sortDir);
            AppendSorts(objectType, sortPairs, useAliases, useObjAliases);
        }

        public void AppendSort(string objectType, string sortAlias, string sortDir)
        {
            Dictionary<string, string> sortPairs = new Dictionary<string, string>();
            sortPairs.Add(sortAlias, sortDir);
            // With noAliases, a mapped sort key falls back to its bare column or override
            // expression instead of a table-prefixed one.
            AppendSorts(objectType, sortPairs, false, false, true);
        }

        public void AppendSorts(string objectType, Dictionary<string, string> sortPairs, bool useAliases, bool useObjAliases)
        {            
            AppendSorts(objectType, sortPairs, useAliases, useObjAliases, false);
        }

        /// <summary>
        /// Each call appends its own order by clause to the current statement. A direction may
        /// carry a type after '|': "desc|currency" sorts descending with baseType number, which
        /// adds a numeric cast.
        /// </summary>
        public void AppendSorts(string objectType, Dictionary<string, string> sortPairs, bool useAliases, bool useObjAliases, bool noAliases)
        {
            StringBuilder sbSql = new StringBuilder(Statement);
            sbSql.AppendLine("order by");
            int cnt = 1;
            int total = sortPairs.Count;
            foreach (string key in sortPairs.Keys)
            {
                string sDir = sortPairs[key];
                string dir = sDir.IndexOf("|") != -1 ? sDir.Split('|')[0] : sDir;
                string baseType = sDir.IndexOf("|") != -1 ? sDir.Split('|')[1] : null;
                FieldMapping fm = null;
                if (baseType == "currency")
                    baseType = "number";
                // Override aliases from the last select are checked first, so sorting by a renamed
                // or aggregated column reuses its OverrideColumn expression.
                if( _selectAliases != null )
                    fm = _selectAliases.Where(sa => sa.OverrideAlias == key).FirstOrDefault();
                if( fm == null )
                    fm = FieldMapper.GetMatch(objectType, key);
                string sortCol = null;
                if (fm != null)
                {
                    // The default is a table-prefixed column, replaced in this order: the bare
                    // expression for computed fields outside a derived table, the quoted column
                    // alias, the quoted object alias, derived.<name>, and finally the unprefixed
                    // column.
                    string col = (fm.TableAlias ?? fm.TableName) + "." + (fm.OverrideColumn ?? fm.ColumnName);
                    if (fm.IsComputed && !UseDerivedTable)
                        col = fm.OverrideColumn ?? fm.ColumnName;
                    else if (useAliases && fm.ColAlias != null)
                        col = "\"" + fm.ColAlias + "\"";
                    else if (useObjAliases)
                        col = "\"" + fm.Alias + "\"";
                    else if (UseDerivedTable && fm.OverrideColumn == null)
                        col = "derived." + (fm.ColAlias ?? fm.ColumnName);
                    else if (noAliases)
                        col = fm.OverrideColumn ?? fm.ColumnName;
                    sortCol = col;
                }
                else if (key.StartsWith("!"))
                    sortCol = key.Replace("!", "");
                else
                    sortCol = "\"" + key + "\"";
                if (baseType != null)
                {
                    if (baseType == "numeric" || baseType == "number")
                        sortCol = (this.Provider.Name.Equals("MySql", StringComparison.OrdinalIgnoreCase) ? "CAST(" : "TRY_PARSE(") + sortCol + " AS DECIMAL(10, 2))";
                }
                sbSql.Append(sortCol + " " + dir );
                if (cnt < total)
                    sbSql.Append(",");
                cnt++;
            }
            _statement = sbSql.ToString();
        }
        #endregion

        #region "---- misc methods ---- "

        public string FormatFilter(string col, string comparison, DbType dbType, string val)
        {
            return FormatFilter(col, comparison, dbType, val, null);
        }

        public string FormatFilter(string col, string comparison, DbType dbType, string val, params Object[] additionalData)
        {
            string sWhereClause = null;
            if (comparison == "is_empty")
                comparison = "null";
            else if (comparison == "is_not_empty")
                comparison = "not null";
            switch (comparison)
            {
                case "gt":
                case "greater_than":
                    sWhereClause = "{0} > {1}";
                    break;
                case "lt":
                case "less_than":
                    sWhereClause = "{0} < {1}";
                    break;
                case "gteq":
                case "greater_than_eq_to":
                    sWhereClause = "{0} >= {1}";
                    break;
                case "lteq":
                case "less_than_eq_to":
                    sWhereClause = "{0} <= {1}";
                    break;
                case "eq":
                case "is":
                    sWhereClause = "{0} = {1}";
                    break;
                case "noteq":
                case "is_not":
                    sWhereClause = "{0} != {1}";
                    break;
                case "bitand":
                    sWhereClause = "(({0} & {1}) = {1})";
                    break;
                case "like":
                case "contains":
                    sWhereClause = "LOWER({0}) like LOWER({1})";
                    break;
                case "not_contains":
                    sWhereClause = "LOWER({0}) not like LOWER({1})";
                    break;
                case "null":
                case "not null":
                    sWhereClause = "{0} is " + comparison;
                    break;
                case "in":
                case "not in":
                {
                    // A string or Guid list that is not a subquery becomes one generated parameter
                    // per item. For example "a,b|c" becomes 'a','b','c', is split into a, b and c,
                    // and each item is bound, giving "COL in(@p_…,@p_…,@p_…)". Other lists are
                    // inserted as text.
                    if ((dbType == DbType.String || dbType == DbType.Guid) && !val.Contains("(select"))
                    {
                        sWhereClause = "{0} " + comparison + "({1})";
                        if (val.IndexOf("','") == -1)
                            val = val.Replace(",", "','");
                        if (val.IndexOf("|") != -1)
                            val = val.Replace("|", "','");
                        if (!val.StartsWith("'"))
                            val = "'" + val + "'";
                        val = string.Join(",", Regex.Replace(val, "^'|'$", "").Split(new[] { "','" }, StringSplitOptions.None).Select(v => { string name; AddObjectParam(v, null, dbType, out name); return "@" + name; }));
                    }
                    else
                        sWhereClause = "{0} " + comparison + "({1})";
                    break;
                }
                case "range":
                {
                    // The range value goes to dbo.fn_daterange, and the column must be greater
                    // than its result.
                    sWhereClause = "{0} > dbo.fn_daterange({1})";
                    break;
                }
                default:
                    sWhereClause = comparison;
                    break;
            }
            if (additionalData != null)
                return string.Format(sWhereClause, FormatFragmentWithValues(col, additionalData), val);
            else
                return string.Format(sWhereClause, col, val);
        }

        public string FormatFilterValue(string comparison, DbType dbType, string val)
        {
            string whereClause = null;
            switch (comparison)
            {
                case "not null":
                case "null":
                    whereClause = " is " + comparison;
                    break;
                case "in":
                case "not in":
                    if (dbType == DbType.String || dbType == DbType.Guid)
                    {
                        if (val.IndexOf("','") == -1)
                            val = val.Replace(",", "','");
                        if (val.IndexOf("|") != -1)
                            val = val.Replace("|", "','");
                        if (!val.StartsWith("'"))
                            val = "'" + val + "'";
                        val = string.Join(",", Regex.Replace(val, "^'|'$", "").Split(new[] { "','" }, StringSplitOptions.None).Select(v => { string name; AddObjectParam(v, null, dbType, out name); return "@" + name; }));
                        whereClause = "(" + val + ")";
                    }
                    else
                        whereClause = "(" + val + ")";
                    break;
                default:
                    break;
            }
            return whereClause;
        }

        public string FormatFragmentWithValues(string sFragment, params Object[] arrValsToPass)
        {
            if (sFragment.IndexOf("@") != -1)
            {
                sFragment = _regexParamSub.Replace(sFragment, m =>
                {
                    // Removing the braces and the first two characters leaves the token: "@i{0}"
                    // becomes "@i0" and then "0".
                    string key = m.Value.Replace("{", "").Replace("}", "").Substring(2);
                    object val = null;
                    int intKey = -1;
                    if (key.Length == 1 && int.TryParse(key, out intKey))
                        val = arrValsToPass[intKey];
                    else
                        val = key;
                    string paramType = m.Value.Substring(1, 1);
                    string outVar = null;
                    AddObjectParam(val, null, DiscreteFunctions.ParseDbType(paramType), out outVar);
                    return "@" + outVar;
                });
                return sFragment;
            }
            else
                return string.Format(sFragment, arrValsToPass);
        }

        /// <summary>
        /// Binds the acting user's id and the current UTC time under @&lt;action&gt;_by and
        /// @&lt;action&gt;_date, matching the names in GetUserRecordFragment.
        /// </summary>
        public void AddUserRecordParams(string action)
        {
            Provider.AddParameter("@" + action + "_by", DbType.Guid, _token.UserID);
            Provider.AddParameter("@" + action + "_date", DbType.DateTime, DateTime.UtcNow);
        }

        public void AddObjectParam(string objectType, string fieldAlias, string val, string paramName, out string sOutParamName)
        {            
            // Resolves the field's mapping and binds the value with that mapping's DbType.
            FieldMapping fm = FieldMapper.GetMatch( objectType, fieldAlias );
            AddObjectParam(fm, val, paramName, fm.DbType, out sOutParamName);
        }

        public bool AddObjectParam(FieldMapping mapping, Object val, string paramName, out string sOutParamName)
        {
            return AddObjectParam(mapping, val, paramName, mapping.DbType, out sOutParamName);
        }

        public bool AddObjectParam(Object val, string paramName, DbType dbType, out string sOutParamName)
        {
            return AddObjectParam(null, val, paramName, dbType, out sOutParamName);
        }

        /// <summary>
        /// Converts val to the given DbType and binds it. A null paramName becomes p_ plus the last
        /// seven hex digits of a new GUID, and the final name is returned through sOutParamName.
        /// The return value is true when the name already existed on the command, in which case
        /// only its value is replaced, and callers use that to avoid writing the column twice.
        /// </summary>
        public bool AddObjectParam(FieldMapping mapping, Object val, string paramName, DbType dbType, out string sOutParamName)
        {
            if (paramName == null)
                paramName = "p_" + Guid.NewGuid().ToString().Replace("-","").Substring(25);
            sOutParamName = paramName;
            bool isDuplicatePar = false;
            Object typeVal = null;
            IDbDataParameter existingPar = null;
            if( Provider.DbCommand != null )
                existingPar = Provider.Parameters.IndexOf("@" + paramName) != -1 ? Provider.Parameters["@" + paramName] as IDbDataParameter : null;
            switch( dbType )
            {                
                case DbType.Guid:
                case DbType.String:                    
                    // Guids are sent as their string form; any other non-string value yields null
                    // through the as cast.
                    typeVal = val is Guid ? val.ToString() : val as string;
                    break;
                case DbType.DateTime:
                    // A string is parsed as a date, except the literal NOW, which becomes the
                    // current UTC time; other values pass through unchanged.
                    if( val != null && val.GetType() == typeof(string) && val.ToString() != "NOW" )
                        typeVal = DateTime.Parse( val as string );
                    else if (val != null && val.GetType() == typeof(string) && val.ToString() == "NOW")
                        typeVal = DateTime.UtcNow;
                    else
                        typeVal = val;
                    break;
                case DbType.Decimal:
                    if (val != null) { 
                        if(  val is string )
                            typeVal = float.Parse( val as string );
                        else
                            typeVal = val;
                    }
                    break;
                case DbType.Int32:
                    if (val != null) { 
                        // For bit mappings outside inline mode, the value adds to the parameter
                        // already bound: a true value adds DefaultVal, otherwise the value itself
                        // is added. For example, an existing 1 plus a true flag with DefaultVal 4
                        // gives 5. In inline mode the value is +DefaultVal or -DefaultVal, for
                        // fn_updatebmask.
                        if (mapping != null && mapping.ValType == "bit")
                        {
                            if (!this.InlineBMaskUpdates || mapping.DefaultVal == null)
                            {
                                int origVal = existingPar != null ? (int)existingPar.Value : 0;
                                if (mapping.DefaultVal != null && IsTrueValue(val))
                                    typeVal = origVal + int.Parse(mapping.DefaultVal);
                                else
                                    typeVal = origVal + Convert.ToInt32(val);
                            }
                            else
                                typeVal = Convert.ToInt32(val) == 0 ? -int.Parse(mapping.DefaultVal) : int.Parse(mapping.DefaultVal);
                        }
                        else if (mapping != null && mapping.ValType == "bool")
                        {
                            // Bool mappings become 1 only for the text "true" in any letter case,
                            // and 0 otherwise.
                            typeVal = val.ToString().ToLowerInvariant() == "true" ? 1 : 0;
                        }
                        else if (val.GetType() == typeof(string))
                        {
                            int intVal = 0;
                            // Numeric strings are sent as ints; any other string is sent as a
                            // string parameter instead.
                            if (int.TryParse(val as string, out intVal))
                                typeVal = intVal;
                            else
                            {
                                typeVal = val;
                                dbType = DbType.String;
                            }
                        }
                        else
                            typeVal = val;
                    }
                    break;
                case DbType.Double:
                case DbType.Int16:
                    break;
            }
            // Booleans are always sent as Int32 1 or 0, using IsTrueValue.
            if (dbType == DbType.Boolean)
            {
                dbType = DbType.Int32;
                typeVal = IsTrueValue(val) ? 1 : 0;
            }

            if (existingPar == null)
                Provider.AddParameter("@" + (paramName ?? (mapping.ColumnName).ToLowerInvariant()), dbType, typeVal);
            else
            {
                existingPar.Value = typeVal;
                isDuplicatePar = true;
            }
            // Trace values are keyed by the @-prefixed name so ExecuteQuery can substitute them
            // into the traced SQL.
            if( this.Trace  || this.Capture )
            {
                if (this.TraceParams == null)
                    this.TraceParams = new Dictionary<string, object>();
                this.TraceParams["@" + (paramName ?? (mapping.ColumnName).ToLowerInvariant())] = typeVal;
            }
            return isDuplicatePar;
        }
        #endregion

        #region "---- execute methods ---- "

        /// <summary>
        /// Executes the generated SQL statement based on the query type.
        /// </summary>
        /// <param name="queryReturnType"><see cref="QueryReturnType"/> indicating the query type to execute.</param>
        public object ExecuteQuery(QueryReturnType queryReturnType)
        {
            // Runs the current Statement, so the explicit or last cached statement, including any
            // appended sorts or raw SQL.
            return ExecuteQuery(queryReturnType, this.Statement);
        }

        public int ExecuteCountQueryFromSelect(string sqlStatement)
        {
            string cntStatement = sqlStatement;
            // For ungrouped statements, everything before the from marker is cut off: first the
            // "from\r\n" that CreateSelectStatement writes, then the last "from\n", "from (" or
            // "from ". The cut starts one character earlier, so the line break before from is
            // kept.
            if (!this._applyGroupBy && !ContainsGroupBy)
            {
                int pos = sqlStatement.IndexOf("from\r\n", StringComparison.OrdinalIgnoreCase);
                if (pos == -1)
                    pos = sqlStatement.LastIndexOf("from\n", StringComparison.OrdinalIgnoreCase);
                if (pos == -1)
                    pos = sqlStatement.LastIndexOf("from (",StringComparison.OrdinalIgnoreCase);
                if (pos == -1)
                    pos = sqlStatement.LastIndexOf("from ",StringComparison.OrdinalIgnoreCase);
                if( pos != -1 )
                    cntStatement = sqlStatement.Substring( pos - 1);
            }
            // order by is dropped, since it does not affect the count.
            int posEnd = cntStatement.IndexOf("order by",StringComparison.OrdinalIgnoreCase);
            if (posEnd != -1)
                cntStatement = cntStatement.Substring(0, posEnd - 1);
            // Grouped statements keep their select list and are counted as rows of a derived
            // table, because each group is one row. For example "select a from\r\nT" becomes
            // "select count(*) \nfrom\r\nT".
            if (this._applyGroupBy || ContainsGroupBy)
                cntStatement = "select count(*) from (" + cntStatement + ") cntDerived";
            else
                cntStatement = "select count(*) " + cntStatement;
            
            // On Oracle, parameters whose name without the leading @ no longer appears in the
            // count text are removed. Their indexes are removed from last to first, so each
            // earlier index still points at the same parameter.
            if ( this.Provider.Name.Equals("Oracle", StringComparison.OrdinalIgnoreCase))
            {
                int pCnt = 0;
                List<int> removePars = new List<int>();
                foreach(IDbDataParameter par in this.Provider.Parameters)
                {
                    if( cntStatement.IndexOf(par.ParameterName.Substring(1)) == -1 )
                        removePars.Add(pCnt);
                    pCnt++;
                }
                if (removePars.Count > 0)
                {
                    removePars.Reverse();
                    removePars.ForEach(i => ((System.Collections.IList)this.Provider.Parameters).RemoveAt(i));
                }
            }
            return int.Parse(ExecuteQuery(QueryReturnType.Scalar, cntStatement).ToString());
        }

        /// <summary>
        /// Executes the generated SQL statement passed in the function based on the query type.
        /// </summary>
        /// <param name="queryReturnType"><see cref="QueryReturnType"/> indicating the query type to execute.</param>
        /// <param name="sqlStatement">The sql statement to exectue.</param>
        public object ExecuteQuery(QueryReturnType queryReturnType, string sqlStatement)
        {
            try
            {
                if (this.Trace)
                {
                    // Appends to a file named querygen.trace_<date>.trace in the application base
                    // directory: the raw SQL, then a copy with each traced parameter name replaced
                    // by {value}, or {null}.
                    using (StreamWriter writer = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "querygen.trace_" + DateTime.Now.ToString("yyyy-MM-dd") + ".trace"), true)) {
                        string traceCmd = sqlStatement;
                        writer.WriteLine(DateTime.Now.ToString() + "\t" + this.CurrentQueryObj);
                        writer.WriteLine("--------------");
                        writer.WriteLine( sqlStatement );
                        writer.WriteLine("--------------");
                        foreach (string par in this.TraceParams.Keys)
                            traceCmd = traceCmd.Replace(par, "{" + (this.TraceParams[par] ?? "null") + "}");
                        writer.WriteLine(traceCmd);
                        writer.WriteLine("---");
                        writer.Close();
                    }
                }
                try
                {
                    if (queryReturnType == QueryReturnType.DataTable)
                        return Provider.DataTable(sqlStatement);
                    else if (queryReturnType == QueryReturnType.Scalar)
                        return Provider.GetScalar(sqlStatement);
                    else if (queryReturnType == QueryReturnType.NonQuery)
                        return Provider.ExecuteNonQuery(sqlStatement);
                    else
                        return null;
                }
                catch (Exception e)
                {
                    // Failures are always logged to the same daily file with the SQL text the
                    // provider reports. The exception rethrown carries the message and that SQL,
                    // separated by HTML <br/> breaks.
                    string erSql = Provider.SqlCommandString;
                    using (StreamWriter writer = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "querygen.trace_" + DateTime.Now.ToString("yyyy-MM-dd") + ".trace"), true)) {
                        writer.WriteLine(DateTime.Now.ToString() + "\t" + this.CurrentQueryObj);
                        writer.WriteLine("------ERROR--------");
                        writer.WriteLine(e.Message);
                        writer.WriteLine("------SQL EXECUTED--------");
                        writer.WriteLine(erSql);
                        writer.WriteLine("-------END ERROR STATEMENT-------");
                        writer.Close();
                        throw new Exception(e.Message + "<br/><br/>" + erSql + "<br/><br/>");
                    }
                }
            }
            catch
            {
                throw;
            }
        }
        #endregion

        #region "---- helper methods ---- "

        /// <summary>
        /// Maps the rows of a <see cref="DataTable"/> to objects of the given type, optionally added to a collection of the given collection type.
        /// </summary>
        /// <param name="dt">A <see cref="DataTable"/> containing the result set of a database query.</param>
        /// <param name="type">The type of object the data should be mapped to.</param>
        /// <param name="collectionType">The collection type to fill, or null to return the last mapped object.</param>
        public object MapDataToObjects(System.Data.DataTable dt, Type type, Type collectionType = null)
        {
            // collectionType needs a public parameterless constructor and an Add method. Without
            // it, the result is the object from the last row, or null for an empty table. This
            // reads _selectAliases, so it must follow a CreateSelectStatement on this instance.
            bool hasCollection = collectionType != null;
            object collectionObj = hasCollection ? collectionType.GetConstructor(Type.EmptyTypes).Invoke(null) : null;
            MethodInfo collMethod = hasCollection ? collectionType.GetMethod("Add") : null;
            ConstructorInfo objCons = type.GetConstructor(Type.EmptyTypes);
            var baseServ = new BaseService(_token);
            // Each DataTable column is paired with the property of the same name and with the
            // selected field whose alias equals that name, ignoring case; the row value is then
            // read by that alias.
            List<PropertyInfo> propInfoList = new List<PropertyInfo>(dt.Columns.Count);
            foreach (DataColumn dc in dt.Columns)
                propInfoList.Add(type.GetProperty(dc.ColumnName));
            List<PropertyMapping<PropertyInfo,FieldMapping>> zippedValues = propInfoList.Select(pi => new PropertyMapping<PropertyInfo, FieldMapping>(pi, 
                _selectAliases.Find(f => f.Alias.Equals(pi.Name, StringComparison.OrdinalIgnoreCase)))).ToList();
            foreach (DataRow r in dt.Rows)
            {
                var newObj = objCons.Invoke(null);
                zippedValues.ForEach(m =>
                {
                    var val = r[m.Mapping.Alias];
                    var mapType = m.Mapping.DbType;
                    // Values are converted by mapping type: enums are parsed from text, Guids go
                    // through BaseService.ParseGuid, Int32 values are parsed from text, and
                    // DateTime values are cast. DBNull leaves the property at its default, and
                    // other DbTypes are not set.
                    if (m.PropInfo.PropertyType.IsEnum && val != DBNull.Value)
                    {
                        val = Enum.Parse(m.PropInfo.PropertyType, val.ToString());
                        m.PropInfo.SetValue(newObj, val, null);
                    }
                    else if (mapType == DbType.Guid)
                        m.PropInfo.SetValue(newObj, baseServ.ParseGuid(val), null );
                    else if (mapType == DbType.Int32 && val != DBNull.Value )
                        m.PropInfo.SetValue(newObj, int.Parse(val.ToString()), null);
                    else if (mapType == DbType.DateTime && val != DBNull.Value)
                        m.PropInfo.SetValue(newObj, (DateTime)(val), null);
                    else if (mapType == DbType.String && !m.PropInfo.PropertyType.IsEnum)
                        m.PropInfo.SetValue(newObj, val as string, null);
                });
                if (hasCollection)
                    collMethod.Invoke(collectionObj, new[] { newObj });
                else
                    collectionObj = newObj;
            }
            return collectionObj;
        }

        /// <summary>
        /// Returns null when allowableProperties is null. When its first element is null, every
        /// public instance property is read; otherwise only properties whose names are listed are
        /// read. Enum values are returned as their names.
        /// </summary>
        public Dictionary<string, object> GetValuesFromObject(Object o, string[] allowableProperties)
        {
            if (allowableProperties != null)
            {
                Type myType = o.GetType();
                IEnumerable<PropertyInfo> props = allowableProperties[0] != null ? 
                    myType.GetProperties().Where(p => Array.IndexOf(allowableProperties, p.Name) != -1) : myType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
                return props.ToDictionary(p => p.Name, p => p.PropertyType.IsEnum ? p.GetValue(o, 
                    null).ToString() : p.GetValue(o, null));
            }
            else
                return null;
        }

        /// <summary>
        /// True for a bool true and for text that bool.TryParse reads as true. Anything else goes
        /// through Convert.ToInt32, so "1" is true and "0" is false, while text such as "yes"
        /// throws FormatException.
        /// </summary>
        private static bool IsTrueValue(object val)
        {
            if (val is bool)
                return (bool)val;
            bool b;
            if (bool.TryParse(val.ToString(), out b))
                return b;
            return Convert.ToInt32(val) != 0;
        }
        #endregion

    }
}
