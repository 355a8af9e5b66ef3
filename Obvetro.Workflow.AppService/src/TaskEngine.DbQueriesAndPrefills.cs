/*
 * Runs ad hoc SQL and bulk row writes for task plug-ins, saves task configuration grids as
 * attribute records, and fills task prefill values from contacts, instance data and data object
 * attributes. ExecuteDbQuery, GetTableColumns and ExecuteBulkDbOperation each pick a database
 * provider in the same order: a stored database connection SID first, then the service's own data
 * instance when no connection string is given, otherwise a provider built from the given
 * connection string and provider name. ExecuteDbQuery adds paging, filters, sort and a total count
 * on top of that, and reports failures as an error array instead of throwing. UpdateTaskConfig
 * compares a header-row grid with the stored attributes and then calls MarkTaskProcessUpdated.
 * SetPrefillValues handles each prefill by its type and caches attribute values per task while it
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Linq;
using MongoDB.Driver;
using Obvetro.ObjConversionService;
using Obvetro.Workflow.IPlugIn.ITask;

namespace Obvetro.Workflow.AppService
{
    public partial class TaskEngine : BaseService
    {
        #region generic plug-in helper methods
        
        /// <summary>
        /// Execute a database command
        /// </summary>
        /// <param name="queryInfo">An array of arrays that contain [SQL text, connection string, provider name, command type(optional) and parameters (optional)]</param>
        /// <param name="returnResultSet">True if a result set is to be returned; otherwise, false</param>
        /// <returns>A flat array of items</returns>
        public object ExecuteDbQuery(object queryInfo, bool returnResultSet)
        {
            object data = null;

            // The whole body runs inside this try, so any failure ends in the error array built by
            // the catch rather than in an exception to the caller. That includes a queryInfo of
            // neither form, a missing Sql key and a Page without a Count.
            try
            {
                // commandType defaults to Text. The other values this method reacts to are Table,
                // which treats sql as a table name, and Stored Procedure.
                string sql = null, connStr = null, providerName = null, commandType = "Text", dbConnectionId = null;
                
                // A value of -1 means no paging. page and count are set together and only from the
                // dictionary form, so the positional form never pages.
                int page = -1, count = -1;
                string sort = null;
                // Filters and Sort can also only be supplied through the dictionary form.
                System.Collections.Generic.List<Filter> filters = null;
                object[][] parameters = null;
                // When true, an unpaged read returns a DataItemsContainer instead of a bare array
                // of rows.
                bool returnDataItemsContainer = false;
                
                // Positional form: the first five rows each carry one value in column 0 (SQL,
                // connection string, provider name, command type, connection SID), and every later
                // row is a parameter row of name, type name and value. With fewer than five rows
                // the indexing throws, and the catch returns the error array.
                if (queryInfo is object[][])
                {                    
                    object[][] commandDescriptor = queryInfo as object[][];
                    sql = commandDescriptor[0][0] as string;
                    connStr = commandDescriptor[1][0] as string;
                    providerName = commandDescriptor[2][0] as string;
                    commandType = commandDescriptor[3][0] as string;
                    dbConnectionId = commandDescriptor[4][0] as string;
                    if (commandDescriptor.Length > 5)
                        parameters = commandDescriptor.Skip(5).ToArray();
                }
                else
                {
                    // Dictionary form: a queryInfo of any other type makes this null, and the next
                    // line throws into the catch. Only Sql is required; every other key keeps its
                    // default when absent.
                    var parametersDict = queryInfo as Dictionary<string, object>;

                    sql = parametersDict["Sql"] as string;
                    
                    if(parametersDict.ContainsKey("ConnStr"))
                        connStr = parametersDict["ConnStr"] as string;

                    if (parametersDict.ContainsKey("DatabaseConnectionSID"))
                        dbConnectionId = parametersDict["DatabaseConnectionSID"] as string;

                    if(parametersDict.ContainsKey("ProviderName"))
                        providerName = parametersDict["ProviderName"] as string;

                    if (parametersDict.ContainsKey("CommandType"))
                        commandType = parametersDict["CommandType"] as string;

                    if (parametersDict.ContainsKey("Parameters"))
                        parameters = parametersDict["Parameters"] as object[][];

                    if (parametersDict.ContainsKey("Page"))
                    {
                        // Page and Count are unboxed as int, so both must be present as boxed
                        // ints. Page is zero-based, because the offset below is page * count.
                        page = (int)parametersDict["Page"];
                        count = (int)parametersDict["Count"];
                    }

                    if (parametersDict.ContainsKey("Filters"))
                        filters = FilterService.Deserialize(parametersDict["Filters"] as string);

                    if (parametersDict.ContainsKey("Sort"))
                        sort = parametersDict["Sort"] as string;

                    returnDataItemsContainer = parametersDict.ContainsKey("DataSetType") && parametersDict["DataSetType"] as string == "DataItemsContainer";
                }

                // An empty or missing Sql skips all work and leaves data null, so null is
                // returned.
                if (!string.IsNullOrEmpty(sql))
                {
                    var partialTable = string.Empty;
                    // For Table the text is a table name: Orders becomes select * from, a newline,
                    // then Orders. The trimmed name is kept for the column lookup below.
                    if (commandType == "Table")
                    {
                        partialTable = sql.Trim();
                        sql = "select * from \n " + partialTable;
                    }

                    // A stored connection SID wins over everything else. Without it, a missing
                    // connection string means the service's own data instance; otherwise a
                    // provider is built from the given connection string and provider name. The
                    // first two branches overwrite providerName from the provider, so the
                    // SQLServer check below sees the real provider name.
                    Obvetro.DataService.Provider databaseProvider = null;
                    if (!string.IsNullOrEmpty(dbConnectionId))
                    {
                        //Get database provider by databasconnection ID passed
                        DatabaseConnectionService dbService = new DatabaseConnectionService(this._token);
                        var dbc = dbService.Select(dbConnectionId);

                        //Get provider of the database, convert database connection string to appropaite format depending on database
                        databaseProvider = dbService.GetDatabaseConnectionProvider(dbc);

                        databaseProvider.Connect();
                        databaseProvider.CreateCommand(sql);
                        providerName = databaseProvider.Name;
                    }
                    else if (string.IsNullOrEmpty(connStr))
                    {
                        databaseProvider = new DataService(_token).Provider;
                        providerName = databaseProvider.Name;
                    }
                    else
                    {                        
                        databaseProvider = new Obvetro.DataService.Provider(connStr, providerName);
                        databaseProvider.Connect();
                        databaseProvider.CreateCommand(sql);                        
                    }

                    // Paging a whole SQL Server table gets a fixed row order by appending the
                    // first column that DBAnalyzerEngine reports for the table. Example: table
                    // Orders whose first column is Id gets order by Id added after the select.
                    if (commandType == "Table" 
                        && providerName.Equals("SQLServer", StringComparison.OrdinalIgnoreCase) 
                        && page != -1)
                    {
                        DBAnalyzerEngine ae = new Obvetro.Workflow.AppService.DBAnalyzerEngine(databaseProvider.ConnectionString, databaseProvider.Name);
                        var firstCol = ae.ListColumnsSql(partialTable).First().Name;

                        sql = sql + " order by "+firstCol;
                    }

                    // Paging skips page * count rows: page 2 with count 25 sets FirstResult 50 and
                    // MaxResult 25. DisposeParameters is set false here, as it is again before the
                    // count query that later runs on this same provider.
                    if (page != -1)
                    {
                        databaseProvider.FirstResult = page * count;
                        databaseProvider.MaxResult = count;
                        databaseProvider.DisposeParameters = false;
                    }

                    // The stored procedure type is set on the provider's command object. The
                    // default-data-instance branch does not call CreateCommand itself, so one is
                    // created here when missing.
                    if (commandType == "Stored Procedure")
                    {
                        if (databaseProvider.DbCommand == null)
                            databaseProvider.CreateCommand();

                        databaseProvider.DbCommand.CommandType = CommandType.StoredProcedure;
                    }
                    
                    if (returnResultSet)
                    {
                        // A parameter is added only when its name occurs in the SQL text as a
                        // case-insensitive substring; a stored procedure takes every parameter.
                        // Example: with @id in the text, a row of @id, a type name and 7 is added,
                        // while a row for @name is skipped. Column 1 is a type name parsed by
                        // DiscreteFunctions.ParseDbType.
                        if (parameters != null)
                        {
                            foreach (object[] parameter in parameters)
                            {
                                if ((sql.IndexOf(parameter[0] as string, StringComparison.OrdinalIgnoreCase) != -1)
                                    || commandType == "Stored Procedure")
                                    databaseProvider.AddParameter(parameter[0] as string, DiscreteFunctions.ParseDbType(parameter[1] as string), parameter[2]);
                            }
                        }

                        var qGen = new QueryGenerator(databaseProvider, _token);
                        // origSqlForCount keeps the text as it was before filters and sort were
                        // applied, for the fallbacks below. Everything from the last order by to
                        // the end is cut off and kept in toChopOff, so that filter clauses land
                        // before it and it can be put back afterwards.
                        var origSqlForCount = sql; var toChopOff = string.Empty;
                        if (sql.IndexOf("order by", StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            toChopOff = sql.Substring(sql.LastIndexOf("order by", StringComparison.OrdinalIgnoreCase));
                            sql = sql.Substring(0, sql.LastIndexOf("order by", StringComparison.OrdinalIgnoreCase));
                        }

                        // Each filter becomes a clause with its own parameter, named f0, f1 and so
                        // on, so two filters on the same column do not clash. The first clause is
                        // joined with where when the text contains no where anywhere; later
                        // clauses are joined with AND. Example: select * from t order by a,
                        // filtered on b and c, becomes select * from t where (b clause) AND (c
                        // clause), then the order by.
                        if (filters != null)
                        {
                            int paramIndex = 0; //used to create distinct parameter names in query for multiple filters on the same column
                            filters.ForEach(f =>
                            {
                                var distParamName = "f" + (paramIndex++).ToString();
                                var filterClause = qGen.FormatFilter(f.Field, f.Data.Comparison, f.Data.DbType, "@" + distParamName);
                                //Decimals are used to ensure that the int keys are not implicitly converted to ints
                                qGen.AddObjectParam(f.Data.Value, distParamName, f.Data.DbType == DbType.Int32 ? DbType.Decimal : f.Data.DbType, out distParamName);
                                
                                sql = sql + ((sql.LastIndexOf("where", StringComparison.OrdinalIgnoreCase) == -1) ? " where " : " AND ") + filterClause;
                            });
                        }

                        // A supplied Sort replaces the original order by. Without one, the
                        // chopped-off order by, or nothing, is put back on a new line.
                        sql = sql + "\n" + (sort != null ? "order by " + sort : toChopOff) ;

                        DataTable dataTable = null;
                        // If the read fails, the code tries to recover. When the original text has
                        // no @ in it, that text is run again without the added filters or Sort,
                        // and page is set to -1 so the result is treated as unpaged. Otherwise, or
                        // if that retry also fails, the error goes to the inner handler.
                        try
                        {
                            dataTable = databaseProvider.DataTable(sql);
                        }
                        catch (Exception sqlExc)
                        {
                            try
                            {
                                // The throw here is caught by the catch just below, so a text with
                                // @ placeholders goes straight to error analysis without a retry.
                                if (origSqlForCount.IndexOf("@") >= 0)
                                    throw sqlExc;
                                else
                                {
                                    dataTable = databaseProvider.DataTable(origSqlForCount);
                                    page = -1;
                                }
                            }
                            catch (Exception sqlExc2)
                            {
                                // This case applies when the error message mentions both
                                // ROW_NUMBER and ORDER BY past its first character and the final
                                // text has no ORDER BY. A text that also contains " COUNT(" or "
                                // COUNT (" is then run again with FirstResult and MaxResult at 0.
                                // It is accepted as unpaged if it returns at most ten rows. More
                                // rows, or a failing retry, raise the error with a hint to add an
                                // ORDER BY.
                                bool recoveredWithoutPaging = false;
                                if (sqlExc2.Message.ToUpper().IndexOf("ROW_NUMBER") > 0 && sqlExc2.Message.ToUpper().IndexOf("ORDER BY") > 0 && sql.ToUpper().IndexOf("ORDER BY") == -1)
                                {
                                    if (sql.ToUpper().IndexOf(" COUNT(") > 0 || sql.ToUpper().IndexOf(" COUNT (") > 0)
                                    {
                                        try
                                        {
                                            databaseProvider.FirstResult = 0;
                                            databaseProvider.MaxResult = 0;
                                            dataTable = databaseProvider.DataTable(sql);
                                            if (dataTable.Rows.Count > 10)
                                            {
                                                throw new Exception(sqlExc2.Message + " You may need to add an ORDER BY clause to your query.", sqlExc2.InnerException);
                                            }
                                            page = -1;
                                            recoveredWithoutPaging = true;
                                        }
                                        catch
                                        { throw new Exception(sqlExc2.Message + " You may need to add an ORDER BY clause to your query.", sqlExc2.InnerException); }
                                    }
                                }

                                // Any case not recovered above throws again. Under the same
                                // ROW_NUMBER and ORDER BY pattern, the message gets the ORDER BY
                                // hint; otherwise the second error goes out unchanged. The outer
                                // catch turns either one into the error array.
                                if (!recoveredWithoutPaging)
                                {
                                    if (sqlExc2.Message.ToUpper().IndexOf("ROW_NUMBER") > 0 && sqlExc2.Message.ToUpper().IndexOf("ORDER BY") > 0 && sql.ToUpper().IndexOf("ORDER BY") == -1)
                                    {
                                        throw new Exception(sqlExc2.Message + " You may need to add an ORDER BY clause to your query.", sqlExc2.InnerException);
                                    }

                                    throw sqlExc2;
                                }
                            }
                        }

                        // The converted array starts with a column-type row. The container treats
                        // a header row as also coming before the data, so TotalItemCnt is the
                        // entry count minus two: 12 entries give 10. The bare-array result drops
                        // only the type row.
                        var dataItems = new CollectionConverter().ConvertDataTableToFlatArray(dataTable, databaseProvider.Name, true);
                        if (page < 0)
                        {
                            if (!returnDataItemsContainer)
                                data = dataItems.Skip(1).ToArray();
                            else
                            {
                                data = new DataItemsContainer
                                {
                                    ColumnDataTypes = dataItems.First(),
                                    Items = dataItems.Skip(1),
                                    ColumnHeaders = true,
                                    TotalItemCnt = dataItems.Count() - 2
                                };
                            }
                        }
                        else
                        {
                            //since the query above to get row number has been executed with limits in place; need to remove limits to get an accurate count               
                            databaseProvider.MaxResult = -1;
                            databaseProvider.FirstResult = -1;
                            databaseProvider.DisposeParameters = false;
                            // ContainsGroupBy is set from whether the final text contains group
                            // by, before the count query is built from that text.
                            qGen.ContainsGroupBy = !(sql.IndexOf("group by", StringComparison.OrdinalIgnoreCase) == -1);
                            int cnt = 0;
                            
                            try
                            {
                                // The count first runs over the final filtered and sorted text. If
                                // that fails, the original text, cut at its last order by, is
                                // wrapped as a derived table: select count(*) from (select * from
                                // t ) derived2. This fallback counts without the added filters.
                                cnt = qGen.ExecuteCountQueryFromSelect(sql);
                            }
                            catch
                            {
                                if (origSqlForCount.IndexOf("order by", StringComparison.OrdinalIgnoreCase) != -1)
                                {
                                    origSqlForCount = origSqlForCount.Substring(0, origSqlForCount.LastIndexOf("order by", StringComparison.OrdinalIgnoreCase));
                                }

                                cnt = int.Parse(databaseProvider.GetScalar("select count(*) from (" + origSqlForCount + ") derived2").ToString());
                            }
                            

                            // The paged container carries the page size and the full count, from
                            // which a caller can get the page total: cnt 53 with count 25 gives
                            // three pages.
                            data = new DataItemsContainer
                            {
                                ColumnDataTypes = dataItems.First(),
                                Items = dataItems.Skip(1),
                                ColumnHeaders = true,
                                PageSize = count,
                                TotalItemCnt = cnt
                            };
                        }                        
                    }
                    else
                    {
                        databaseProvider.DisposeParameters = true;

                        // Oracle text with statements separated by a semicolon and a newline is
                        // run one statement at a time. Each piece is trimmed, loses a trailing
                        // semicolon, is skipped when empty, and gets only the parameters whose
                        // names appear in it. data ends up holding only the affected-row count of
                        // the last statement: an insert followed by an update returns the update's
                        // count.
                        if (databaseProvider.Name == "Oracle" && sql.IndexOf(";\n") != -1)
                        //may be multiple inserts/updates
                        {
                            data = new object[1][];
                            var commands = sql.Split(new[]{";\n"}, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var c in commands)
                            {
                                var statement = c.Trim();
                                if (statement.EndsWith(";")) statement = statement.Remove(statement.Length - 1);
                                if (string.IsNullOrEmpty(statement)) continue;
                            
                                if (parameters != null)
                                {
                                    foreach (object[] parameter in parameters)
                                    {
                                        if (c.IndexOf(parameter[0] as string, StringComparison.OrdinalIgnoreCase) != -1)
                                            databaseProvider.AddParameter(parameter[0] as string, DiscreteFunctions.ParseDbType(parameter[1] as string), parameter[2]);
                                    }
                                }

                                var affectedRows = databaseProvider.ExecuteNonQuery(statement);
                                data = new object[][] { new object[] { (int)affectedRows } };
                            }
                        }
                        else
                        {
                            // A single-statement non-query uses the same rule as the read path: a
                            // parameter is added when its name is in the text, or always for a
                            // stored procedure. The result is a one-by-one array holding the
                            // affected-row count.
                            if (parameters != null)
                            {
                                foreach (object[] parameter in parameters)
                                {
                                    if ((sql.IndexOf(parameter[0] as string, StringComparison.OrdinalIgnoreCase) != -1)
                                        || commandType == "Stored Procedure")
                                        databaseProvider.AddParameter(parameter[0] as string, DiscreteFunctions.ParseDbType(parameter[1] as string), parameter[2]);
                                }
                            }

                            var affectedRows = databaseProvider.ExecuteNonQuery(sql);
                            data = new object[][] { new object[] { (int)affectedRows } };
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The error is returned as a header row of !error, !source and !stack followed by
                // one value row, the same header-plus-rows shape as a result array.
                LogError(e, "Error executing task query");

                data = new object[][]{
                        new object[]{"!error", "!source", "!stack"},
                        new object[]{e.Message, e.Source, e.StackTrace}
                    };
            }

            return data;
        }

        /// <summary>
        /// Returns a table's column schema by running a select that matches no rows. It returns
        /// null when the Table key is missing or empty. Unlike ExecuteDbQuery there is no catch
        /// here, so failures reach the caller, and queryInfo must be a Dictionary&lt;string,
        /// object&gt;.
        /// </summary>
        public DataColumnCollection GetTableColumns(object queryInfo)
        {
            string tableName = null;
            string connStr = null;
            string providerName = null;
            string sql = null;
            string dbConnectionId = null;

            var parametersDict = queryInfo as Dictionary<string, object>;

            if (parametersDict.ContainsKey("ConnStr"))
                connStr = parametersDict["ConnStr"] as string;

            if (parametersDict.ContainsKey("ProviderName"))
                providerName = parametersDict["ProviderName"] as string;

            if (parametersDict.ContainsKey("Table"))
                tableName = parametersDict["Table"] as string;

            if (parametersDict.ContainsKey("DatabaseConnectionSID"))
                dbConnectionId = parametersDict["DatabaseConnectionSID"] as string;

            if (!string.IsNullOrEmpty(tableName))
            {
                Obvetro.DataService.Provider databaseProvider = null;
                // Without a connection string, the provider name comes from the data instance on
                // the token, because it decides the SQL form below. With a connection string,
                // ProviderName must also be supplied for that choice.
                if (string.IsNullOrEmpty(connStr))
                {
                    providerName = string.IsNullOrEmpty(connStr) ? _token.GetDataInstance().Provider : providerName;
                }

                // Both forms return no rows but still carry the table's columns: Oracle uses
                // rownum = 0, and every other provider uses the always-false 1 = 0.
                sql = providerName.Equals("Oracle", StringComparison.OrdinalIgnoreCase) ?
                    "select * from " + tableName + " where rownum = 0" :
                    "select * from " + tableName + " where 1 = 0";

                if (!string.IsNullOrEmpty(dbConnectionId))
                {
                    DatabaseConnectionService dbService = new DatabaseConnectionService(this._token);
                    var dbc = dbService.Select(dbConnectionId);

                    //Get provider of the database, convert database connection string to appropaite format depending on database
                    databaseProvider = dbService.GetDatabaseConnectionProvider(dbc);
                    // A stored connection may use a different database type than the one assumed
                    // above, so the provider name and the SQL are rebuilt from that connection's
                    // own provider.
                    providerName = databaseProvider.Name;

                    sql = providerName.Equals("Oracle", StringComparison.OrdinalIgnoreCase) ?
                    "select * from " + tableName + " where rownum = 0" :
                    "select * from " + tableName + " where 1 = 0";

                    databaseProvider.Connect();

                    databaseProvider.CreateCommand(sql);
                }
                else if (string.IsNullOrEmpty(connStr))
                {
                    databaseProvider = new DataService(_token).Provider;
                }
                else
                {
                    databaseProvider = new Obvetro.DataService.Provider(connStr, providerName);
                    databaseProvider.Connect();

                    databaseProvider.CreateCommand(sql);
                }

                return databaseProvider.DataTable(sql).Columns;
            }

            return null;
        }

        /// <summary>
        /// Writes a batch of rows to one table as upserts and optional deletes, and returns each
        /// affected key mapped to insert, update or delete. Table, PrimaryKey and Data are required
        /// keys; Parameters is also required whenever an insert or update template is given. A key
        /// that comes up twice, across any operations, makes Dictionary.Add throw. With no catch
        /// here, that exception reaches the caller after earlier rows have already been written.
        /// </summary>
        public Dictionary<string, string> ExecuteBulkDbOperation(Dictionary<string, object> bulkParameters)
        {           
            Dictionary<string, string> keys = new Dictionary<string, string>();

            #region unpack inputs
            //database args
            string connStr = null, providerName = null, dbConnectionId = null;
            if(bulkParameters.ContainsKey("ConnStr"))
                connStr = bulkParameters["ConnStr"] as string;

            if (bulkParameters.ContainsKey("ProviderName"))
                providerName = bulkParameters["ProviderName"] as string;

            if (bulkParameters.ContainsKey("DatabaseConnectionSID"))
                dbConnectionId = bulkParameters["DatabaseConnectionSID"] as string;
            
            //table & query args
            var tableName = bulkParameters["Table"] as string;
            string insertTemplate = null, updateTemplate = null, selectTemplate = null, deleteTemplate = null;
            if (bulkParameters.ContainsKey("InsertTemplate"))
                insertTemplate = bulkParameters["InsertTemplate"] as string;
            if (bulkParameters.ContainsKey("UpdateTemplate"))
                updateTemplate = bulkParameters["UpdateTemplate"] as string;
            if (bulkParameters.ContainsKey("SelectTemplate"))
                selectTemplate = bulkParameters["SelectTemplate"] as string;
            if (bulkParameters.ContainsKey("DeleteTemplate"))
                deleteTemplate = bulkParameters["DeleteTemplate"] as string;

            var primaryKey = bulkParameters["PrimaryKey"] as string;
            string primaryKeySequence = null;
            if (bulkParameters.ContainsKey("PrimaryKeySequence"))
                primaryKeySequence = bulkParameters["PrimaryKeySequence"] as string;

            //rows
            var rows = bulkParameters["Data"] as IEnumerable<Dictionary<string, object>>;
            // Each delete entry is an object array whose element 0 is the key value.
            var rowsToDelete = bulkParameters.ContainsKey("DataToDelete") ? bulkParameters["DataToDelete"] as List<object[]> : null;

            #endregion

            // Provider choice follows the same order as ExecuteDbQuery: stored connection SID,
            // then the default data instance, then the given connection string. providerName is
            // needed later to pick the key-generation form.
            Obvetro.DataService.Provider databaseProvider = null;            
            if (!string.IsNullOrEmpty(dbConnectionId))
            {
                //Get database provider by databasconnection ID passed
                DatabaseConnectionService dbService = new DatabaseConnectionService(this._token);
                var dbc = dbService.Select(dbConnectionId);

                //Get provider of the database, convert database connection string to appropaite format depending on database
                databaseProvider = dbService.GetDatabaseConnectionProvider(dbc);
                providerName = databaseProvider.Name;

                databaseProvider.Connect();
            }
            else if (string.IsNullOrEmpty(connStr))
            {
                databaseProvider = new DataService(_token).Provider;
                providerName = databaseProvider.Name;
            }
            else
            {
                databaseProvider = new Obvetro.DataService.Provider(connStr, providerName);
                databaseProvider.Connect();                
            }

            var qGen = new QueryGenerator(databaseProvider, _token);
            qGen.AssumeNoMappings = true;
            // Parameters is only read when a template is present. Each parameter row of name, type
            // and value becomes the name without @ mapped to the value: @Status, a type, done
            // becomes Status = done. Repeated names make ToDictionary throw. The delete step
            // reuses this map, so delete templates get parameters only when an insert or update
            // template was also given.
            var insertParametersSpecified = !string.IsNullOrEmpty(insertTemplate) && bulkParameters["Parameters"] != null;
            var updateParametersSpecified = !string.IsNullOrEmpty(updateTemplate) && bulkParameters["Parameters"] != null;

            //the default parameter specified is treated as a match for both the insert and the update
            Dictionary<string, object> templateParameters = null;
            if (insertParametersSpecified || updateParametersSpecified)
                templateParameters = (bulkParameters["Parameters"] as object[][]).ToDictionary(o => o[0].ToString().Replace("@", ""), o => o[2]);

            string pkUsed = null;

            foreach (var row in rows)
            {
                //allow parameters for update statements to shadow the row for eaiser customization of individual values
                var updateRow = updateParametersSpecified ? row.Concat(templateParameters).GroupBy(o => o.Key).ToDictionary(g => g.Key, g => g.Last().Value) : row;
                // Merging joins the row with the template map and keeps the last value per key, so
                // template values win: row Id 5, Status new, with Status = done gives Id 5, Status
                // done. Keys are compared case-sensitively here.
                var insertRow = insertParametersSpecified ? row.Concat(templateParameters).GroupBy(o => o.Key).ToDictionary(g => g.Key, g => g.Last().Value) : row;


                // The first row that has the primary key under any casing fixes primaryKey to that
                // row's spelling: PrimaryKey id with a row key ID becomes ID. Until such a row is
                // found, each row runs the search again.
                if (pkUsed == null)
                {
                    pkUsed = row.Keys.Where(s => s.Equals(primaryKey, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if(pkUsed != null)
                        primaryKey = pkUsed;
                }

                // A row with a non-null key is an upsert. A key select decides whether the row
                // exists: a non-null scalar means it exists and is updated, otherwise it is
                // inserted with the row's own key. When a template is given, it is passed in place
                // of the table name.
                if (row.ContainsKey(primaryKey) && row[primaryKey] != null)
                {
                    qGen.CreateKeySelectStatement(tableName, primaryKey, row[primaryKey], new[] { primaryKey });

                    var count = qGen.ExecuteQuery(QueryReturnType.Scalar);
                    var id = row[primaryKey].ToString();
                    if (count != null)
                    {
                        qGen.CreateUpdateStatement(updateTemplate ?? tableName, primaryKey, updateRow[primaryKey], updateRow);
                        keys.Add(id, "update");
                    }
                    else
                    {
                        qGen.CreateInsertStatement(insertTemplate ?? tableName, null, null, insertRow);
                        keys.Add(id, "insert");
                    }
                    qGen.ExecuteQuery(QueryReturnType.NonQuery);
                }
                else
                {
                    // A row without a key needs a way to learn its generated key. With a sequence,
                    // Oracle fetches NEXTVAL first and inserts the row with it. SQL Server inserts
                    // the row and appends a SELECT of the sequence expression, so one scalar call
                    // returns the key. For any other provider, nothing runs for the row.
                    object newKey = null;
                    if(!string.IsNullOrEmpty(primaryKeySequence))
                    {
                        if(providerName.Equals("Oracle", StringComparison.InvariantCultureIgnoreCase))
                        {
                            newKey = qGen.Provider.GetScalar("select " + primaryKeySequence + ".NEXTVAL from dual");
                            qGen.CreateInsertStatement(insertTemplate ?? tableName, primaryKey, newKey, insertRow);
                            qGen.ExecuteQuery(QueryReturnType.NonQuery);
                        }
                        else if(providerName.Equals("SQLServer", StringComparison.InvariantCultureIgnoreCase))
                        {
                            qGen.CreateInsertStatement(insertTemplate ?? tableName, null, null, insertRow);
                            qGen.AppendRawSql("\nSELECT " + primaryKeySequence);
                            newKey = qGen.ExecuteQuery(QueryReturnType.Scalar);
                        }

                        if (newKey != null)
                            keys.Add(newKey.ToString(), "insert");
                    }
                    else if (!string.IsNullOrEmpty(selectTemplate))
                    {
                        // Without a sequence, a select template finds the new key after a plain
                        // insert, using the row's columns named in it as parameters with their
                        // merged insert values. A keyless row with neither a sequence nor a select
                        // template is not written.
                        qGen.CreateInsertStatement(insertTemplate ?? tableName, null, null, insertRow);
                        qGen.ExecuteQuery(QueryReturnType.NonQuery);
                        qGen.Provider.DisposeParameters = true;
                        //t-sql not always cool with named parameters in the middle of sql statements
                        foreach (string paramName in row.Keys)
                        {
                            if (selectTemplate.IndexOf("@" + paramName, StringComparison.OrdinalIgnoreCase) != -1)
                                qGen.Provider.AddParameter("@" + paramName, DiscreteFunctions.AssumeDbTypeFromVal(insertRow[paramName]), insertRow[paramName]);
                        }
                        
                        // A byte[] key is turned into a GUID string by ParseGuid, and any other
                        // value uses ToString. A null result is not recorded.
                        newKey = qGen.Provider.GetScalar(selectTemplate);
                        if (newKey != null)
                            keys.Add(newKey is byte[] ? this.ParseGuid(newKey) : newKey.ToString(), "insert");
                        
                    }
                }
            }

            // Deletes run after all upserts. A delete template gets the template parameters named
            // in it and then the primary key from pKey[0]. Without a template, a basic delete by
            // @pKey is used, e.g. delete from Orders where ID = @pKey. A key is recorded only when
            // exactly one row was affected.
            if (rowsToDelete != null)
            {
                string basicDeleteTempl = "delete from " + tableName + " where " + primaryKey + " = @pKey";
                foreach (object[] pKey in rowsToDelete)
                {
                    int affectedRows = 0;
                    if (!string.IsNullOrEmpty(deleteTemplate))
                    {
                        if (templateParameters != null)
                        {
                            foreach (var paramName in templateParameters.Keys)
                            {
                                if (deleteTemplate.IndexOf("@" + paramName, StringComparison.OrdinalIgnoreCase) != -1)
                                    qGen.Provider.AddParameter("@" + paramName, DiscreteFunctions.AssumeDbTypeFromVal(templateParameters[paramName]), templateParameters[paramName]);
                            }
                        }
                        //give identifying primary key priority in name and type mapping
                        if (deleteTemplate.IndexOf("@" + primaryKey, StringComparison.OrdinalIgnoreCase) != -1)
                            qGen.Provider.AddParameter("@" + primaryKey, DiscreteFunctions.AssumeDbTypeFromVal(pKey[0]), pKey[0]);

                        affectedRows = qGen.Provider.ExecuteNonQuery(deleteTemplate);
                    }
                    else
                    {
                        qGen.Provider.AddParameter("@pKey", DiscreteFunctions.AssumeDbTypeFromVal(pKey[0]), pKey[0]);
                        affectedRows = qGen.Provider.ExecuteNonQuery(basicDeleteTempl);
                    }

                    if (affectedRows == 1)
                        keys.Add(pKey[0].ToString(), "delete");
                }
            }

            return keys;
        }

        /// <summary>
        /// Saves a configuration grid for a task. Row 0 of configData holds attribute names, and
        /// each later row i holds the values stored with ordinal i. The stored grid from
        /// GetTaskConfigData has the same header row with TaskAttribute objects in its cells. A new
        /// value can therefore reuse the SID and ExtAttSID of the stored cell at the same row and
        /// column name.
        /// </summary>
        public void UpdateTaskConfig(string task_sid, string plug_in_guid, object[][] configData, bool batchOverwrite = false)
        {
            object[][] oldData = GetTaskConfigData(task_sid, true);
            Dictionary<string, int> attIndicies = new Dictionary<string, int>();
            Dictionary<string, int> newIndicies = new Dictionary<string, int>();

            // A header map is built only when a grid has at least one data row. A repeated header
            // name keeps its last column index.
            if (oldData.Length > 1)
            {
                for (int c = 0; c < oldData[0].Length; c++)
                {
                    attIndicies[oldData[0][c] as string] = c;
                }
            }

            if (configData.Length > 1)
            {
                for (int c = 0; c < configData[0].Length; c++)
                {
                    newIndicies[configData[0][c] as string] = c;
                }
            }
            List<TaskAttribute> newAttributes = new List<TaskAttribute>();
            List<TaskAttribute> updAttributes = new List<TaskAttribute>();
            List<TaskAttribute> remAttributes = new List<TaskAttribute>();

            // For each new column and each data row, a non-null value becomes an attribute; a row
            // shorter than the header counts as null. Example: a value at row 2 under Color is an
            // update when the stored grid has a TaskAttribute at row 2 under Color, and an insert
            // otherwise. Null values create nothing and, without batchOverwrite, leave stored
            // values in place.
            for (int o = 0; o < newIndicies.Count; o++)
            {
                var key = newIndicies.Keys.ElementAt(o);
                var newIdx = newIndicies[key];
                var origIdx = attIndicies.ContainsKey(key) ? attIndicies[key] : -1;
                //start at index 1; 0 row contains the attribute headers
                for (int i = 1; i < configData.Length; i++)
                {
                    object newVal = configData[i].Length > newIdx ? configData[i][newIdx] : null;
                    if (newVal != null)
                    {
                        TaskAttribute att = new TaskAttribute();
                        att.TaskID = task_sid;
                        att.PlugInID = plug_in_guid;
                        att.KeyID = key;
                        att.Ordinal = i;
                        att.Value = newVal.ToString();

                        if (origIdx != -1 && i < oldData.Length)
                        {
                            TaskAttribute origVal = oldData[i][origIdx] != null ? oldData[i][origIdx] as TaskAttribute : null;
                            if (origVal != null)
                            {
                                att.SID = origVal.SID;
                                att.ExtAttSID = origVal.ExtAttSID;
                                updAttributes.Add(att);
                            }
                            else
                            {
                                newAttributes.Add(att);
                            }
                        }
                        else
                        {
                            newAttributes.Add(att);
                        }
                    }
                }
            }
            #region batch overwrite
            //if during a save all SIDs not specified should be removed
            if (batchOverwrite)
            {                
                // Every stored attribute whose SID is not reused by an update is removed. This
                // covers both dropped columns and stored rows beyond the new grid: stored Color
                // values at rows 1 and 2, with only row 1 sent again, delete the row 2 attribute.
                remAttributes = oldData.Skip(1).SelectMany(o => o.Where(r => r != null).Select(r => r as TaskAttribute)).Where(s => !updAttributes.Exists(a => a.SID.Equals(s.SID))).ToList();
            }
            #endregion
            // Inserts, updates and deletes run in that order, and then the owning process is
            // flagged as updated.
            TaskAttributeService attrServ = new TaskAttributeService(_token);
            newAttributes.ForEach(a => attrServ.Insert(a));
            updAttributes.ForEach(a => attrServ.Update(a));
            remAttributes.ForEach(a => attrServ.Delete(a));

            this.MarkTaskProcessUpdated(task_sid);
        }

        /// <summary>
        /// Flags the process that owns the task as updated. The task must exist: FirstOrDefault
        /// returns null for an unknown SID, and its ProcessID is then read.
        /// </summary>
        public void MarkTaskProcessUpdated(string task_sid)
        {
            var taskService = new Task.TaskService(this._token);
            var task = taskService.Select(task_sid).FirstOrDefault();

            var processService = new Process.ProcessService(this._token);
            processService.MarkProcessUpdated(task.ProcessID);
        }

        /// <summary>
        /// Resolves a value for each prefill and returns the prefills in the form they came in. An
        /// exact List&lt;TaskPrefill&gt; is filled in place and returned. An object[][] of TaskSID,
        /// Ordinal, PrefillType, PrefillField rows comes back as rows of eight fields, with Value,
        /// Meta1, Meta2 and InstanceDataSID appended. A null input returns null.
        /// </summary>
        public object SetPrefillValues(object prefills, string instance_sid, InstanceRecipientTask irtTask, string threadSID, string client_sid = null)
        {
            bool passInputAsReturnObj = false;
            if (prefills != null)
            {
                List<TaskPrefill> prefillsList = null;
                if (prefills.GetType() == typeof(List<TaskPrefill>))
                {
                    prefillsList = prefills as List<TaskPrefill>;
                    passInputAsReturnObj = true;
                }
                else
                    prefillsList = (prefills as object[][]).Select(pf => new TaskPrefill
                    {
                        TaskSID = pf[0] as string,
                        Ordinal = (int)pf[1],
                        PrefillType = pf[2] as string,
                        PrefillField = pf[3] as string
                    }).ToList();

                var irecipTaskService = new InstanceRecipientTask.InstanceRecipientTaskService(this._token);
                var contactService = new Contact.ContactService(this._token);
                var instanceService = new Instance.InstanceService(this._token);

                // The instance and its task data are loaded only when an instance SID is given.
                // Otherwise instance stays null, which blocks contact lookups by field, and
                // instanceData is an empty list.
                Instance instance = null;
                InstanceTaskDataList instanceData = new InstanceTaskDataList();

                if (!string.IsNullOrEmpty(instance_sid))
                {
                    instance = instanceService.Select(instance_sid);
                    instanceData = new InstanceTaskData.InstanceTaskDataService(this._token).List(instance_sid);
                }

                // Cache of data object attribute values keyed by task SID, shared by every prefill
                // in this call. Plain attribute lookups below remove the values they use from it.
                var dAttVals = new Dictionary<string, DataObjectAttributeValueList>();
                prefillsList.ForEach(pf =>
                {
                    switch (pf.PrefillType)
                    {
                        // Me resolves the calling client's contact. Any other field is used as a
                        // contact SID, looked up only when an instance was loaded. The value is
                        // the first and last name joined by a space.
                        case "Contact":
                            Contact cntct = null;
                            if (pf.PrefillField == "Me")
                            {
                                cntct = contactService.Select(client_sid).FirstOrDefault();
                            }
                            else if (instance != null)
                            {
                                cntct = contactService.Select(pf.PrefillField).FirstOrDefault();

                            }
                            if (cntct != null)
                                pf.Value = cntct.NameFirst + " " + cntct.NameLast;
                            break;
                        case "DataObjectAttribute":
                            bool dAttValsLoadedForTask = dAttVals.ContainsKey(pf.TaskSID);
                            // A field starting with # names an instance task data SID, matched
                            // case-insensitively, and that data's value is used directly.
                            // Attribute resolution still runs afterwards when that data's ordinal
                            // equals the prefill's ordinal, and it always runs for fields without
                            // #.
                            bool itdSid = pf.PrefillField.StartsWith("#");
                            int itdOrdinal = -1;
                            string itdCellValue = null;
                            if (itdSid)
                            {
                                itdOrdinal = instanceData.FindIndex(itd => string.Equals(itd.SID, pf.PrefillField.TrimStart('#'), StringComparison.OrdinalIgnoreCase));
                                if (itdOrdinal != -1)
                                    pf.Value = instanceData[itdOrdinal].Value;
                            }
                            if (!itdSid || (itdOrdinal != -1 && instanceData[itdOrdinal].Ordinal == pf.Ordinal))
                            {
                                // Attribute values are fetched when the cache has no entry for
                                // this task SID. The out argument replaces the whole dictionary
                                // that dAttVals refers to with what GetDataObjectAttributeValues
                                // returns.
                                if (!dAttValsLoadedForTask)
                                {
                                    irtTask.GetDataObjectAttributeValues(pf.TaskSID, instance_sid, threadSID, out dAttVals);
                                    dAttValsLoadedForTask = true;
                                }

                                if (dAttVals.ContainsKey(pf.TaskSID))
                                {
                                    // A field of at least two characters that starts with ! is a
                                    // command, and its parts are split on dots:
                                    // !TATTVALINLIST.Colors.task2 gives the command, a list name
                                    // and a task SID. A lone ! is matched as a plain attribute
                                    // name.
                                    if (!(pf.PrefillField.Length <= 1) && pf.PrefillField.Substring(0, 1) == "!")
                                    {
                                        var splittedCommand = pf.PrefillField.Split('.');

                                        switch (splittedCommand[0])
                                        {
                                            // LLIST and TLIST read the named list: LLIST takes its
                                            // selected item's value and TLIST its string form.
                                            // Each acts only when InstanceUtil.lists has that
                                            // name.
                                            case "!LLIST":
                                                //fetch the SelectedItem if list
                                                if (InstanceUtil.lists.ContainsKey(splittedCommand[1]))
                                                {
                                                    pf.Value = DataObjectAttributePlugInRegister.getValuesFromObject(instance_sid, threadSID, splittedCommand[1], p => p.GetReference().SelectedItem.Value);
                                                }
                                                break;
                                            // Reads the list's selected value, then looks for
                                            // another prefill with the same ordinal, type
                                            // DataObjectAttribute and a TaskSID equal to the third
                                            // part, whose cached values include that value, and
                                            // sets that prefill's value. The cache must already
                                            // hold an entry for that task SID, because it is
                                            // indexed directly. Assigning to pf only changes this
                                            // lambda's variable, not the list being iterated.
                                            case "!LATTVALINLIST":
                                                if (InstanceUtil.lists.ContainsKey(splittedCommand[1]))
                                                {
                                                    //fetch the SelectedItem if list
                                                    pf.Value = DataObjectAttributePlugInRegister.getValuesFromObject(instance_sid, threadSID, splittedCommand[1], p => p.GetReference().SelectedItem.Value);
                                                    if (pf.Value != null)
                                                    {
                                                        var listItemValue = pf.Value.ToString();
                                                        pf = prefillsList.FirstOrDefault(pf2 => pf2.Ordinal == pf.Ordinal
                                                                && pf2.TaskSID == splittedCommand[2]
                                                                && pf2.PrefillType == "DataObjectAttribute"
                                                                && dAttVals[pf2.TaskSID].Exists(dAttVal => dAttVal.AttributeValue == listItemValue));
                                                        if (pf != null)
                                                            pf.Value = dAttVals[pf.TaskSID].FirstOrDefault(dAttVal => dAttVal.AttributeValue == listItemValue).AttributeValue;
                                                    }
                                                }
                                                break;
                                            case "!TLIST":
                                                if (InstanceUtil.lists.ContainsKey(splittedCommand[1]))
                                                {
                                                    pf.Value = DataObjectAttributePlugInRegister.getValuesFromObject(instance_sid, threadSID, splittedCommand[1], p => p.ToString());
                                                }
                                                break;
                                            // Uses the same matching as LATTVALINLIST but with the
                                            // list's string form. Here the current prefill's own
                                            // value is left unset.
                                            case "!TATTVALINLIST":
                                                if (InstanceUtil.lists.ContainsKey(splittedCommand[1]))
                                                {
                                                    var refValue = DataObjectAttributePlugInRegister.getValuesFromObject(instance_sid, threadSID, splittedCommand[1], p => p.ToString());
                                                    if (refValue != null)
                                                    {
                                                        var listItemValue = refValue.ToString();
                                                        pf = prefillsList.FirstOrDefault(pf2 => pf2.Ordinal == pf.Ordinal
                                                                && pf2.TaskSID == splittedCommand[2]
                                                                && pf2.PrefillType == "DataObjectAttribute"
                                                                && dAttVals[pf2.TaskSID].Exists(dAttVal => dAttVal.AttributeValue == listItemValue));
                                                        if (pf != null)
                                                            pf.Value = dAttVals[pf.TaskSID].FirstOrDefault(dAttVal => dAttVal.AttributeValue == listItemValue).AttributeValue;
                                                    }
                                                }
                                                break;
                                            // TTEXT reads the value of a named text attribute.
                                            // CURRENTDATETIME writes the local time in the pattern
                                            // yyyy-MM-ddTHH:mm:ss.
                                            case "!TTEXT":
                                                if (InstanceUtil.texts.ContainsKey(splittedCommand[1]))
                                                {
                                                    pf.Value = DataObjectAttributePlugInRegister.getValuesFromObject(instance_sid, threadSID, splittedCommand[1],
                                                        p => ((Obvetro.Workflow.IPlugIn.ITask.DataObjectAttribute.Attributes.Text)p).Value);
                                                }
                                                break;
                                            case "!CURRENTDATETIME":
                                                pf.Value = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        // A plain field takes the attribute values with that exact
                                        // name. For a # field, the element at the instance data's
                                        // index is used when there are more than index + 1
                                        // matches; index 1 with three matches picks the second.
                                        // Otherwise the first match is used. All values with that
                                        // name are then removed from the cache, so a later prefill
                                        // with the same name in the same task finds none.
                                        var matchingAtts = dAttVals[pf.TaskSID].Where(val => val.AttributeName == pf.PrefillField);
                                        if ((itdSid && matchingAtts.Count() > (itdOrdinal + 1)))
                                        {
                                            pf.Value = matchingAtts.ElementAt(itdOrdinal).AttributeValue;
                                        }
                                        else if (matchingAtts.Count() > 0)
                                        {
                                            pf.Value = matchingAtts.First().AttributeValue;
                                        }

                                        dAttVals[pf.TaskSID].RemoveAll(val => val.AttributeName == pf.PrefillField);
                                    }
                                }
                            }
                            break;
                        default:
                            // Every other prefill type goes to ResolvePrefill, along with the
                            // loaded instance, services and cache.
                            ResolvePrefill(pf, instance_sid, irtTask, threadSID, client_sid, instance, instanceData, contactService, irecipTaskService, instanceService, dAttVals);
                            break;
                    }
                });

                if (passInputAsReturnObj)
                    return prefillsList;
                else
                    return prefillsList.Select(pf => new object[] { pf.TaskSID, pf.Ordinal, pf.PrefillType, pf.PrefillField, pf.Value, pf.Meta1, pf.Meta2, pf.InstanceDataSID }).ToArray();
            }

            return null;
        }
        #endregion generic plug-in helper methods
    }
}
