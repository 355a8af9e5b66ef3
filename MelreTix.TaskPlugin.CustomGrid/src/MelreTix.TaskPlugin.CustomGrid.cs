/*
 * Configures and runs an editable data grid task: design-time methods read and write column
 * mappings and grid options in the base task's config store, and runtime methods turn that config
 * into service requests, reshape query results and prepare posted rows for saving. Reading goes
 * through ReturnQueryToService, which builds a paged, filtered and sorted source query, and then
 * ReturnQueryResults, which reorders the returned columns into the configured alias order. Saving
 * goes through ProcessPostedData, which maps aliases to destination columns, fills defaults,
 * converts types and collects rule-capture values, and then SaveRecordData, which writes counts,
 * primary keys and those captured values into runtime data. ReturnReloadQueryToService later reads
 * the saved primary keys back from task data handed to ReloadTaskData. LoadParameters is shared
 * state that supplies query parameters and prefill defaults, so it is filled and given values
 * before the runtime calls that read it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;
using System.Data;
using Obvetro.ObjConversionService;
using DataItemsContainer = Obvetro.Workflow.AppService.DataItemsContainer;
using MelreTix.TaskPlugin;

namespace MelreTix.TaskPlugin
{
    /// <summary>
    /// Grid task built on Task_Base, whose config, service-call and runtime-data helpers do all
    /// storage; this class only shapes the rows, dictionaries and strings passed to and from them.
    /// </summary>
    public class CustomGrid : Task_Base
    {
        /// <summary>
        /// Rule-capture entries of the form [alias, value, 1-based row number], added by
        /// ProcessPostedData and read by SaveRecordData; nothing shown here clears the list, so
        /// entries from repeated ProcessPostedData calls on one instance accumulate.
        /// </summary>
        private List<object[]> _ruleCaptureData = new List<object[]>();
        /// <summary>
        /// Primary key value to operation name ("insert"/"update"), set by SaveRecordData;
        /// ReturnRecordsAffected returns null until that has run.
        /// </summary>
        private Dictionary<string, string> _recordsAffected;

        //Declare global variables for use in service functions
        private IEnumerable<Dictionary<string, object>> _runtimeTaskData;

        //Constants defined for mappings fields
        private const string PAGESIZE = "PageSize";
        /// <summary>
        /// PageSize config value meaning no paging; it maps to a page size of -1, whereas a missing
        /// PageSize maps to 10.
        /// </summary>
        private const string ALLRECORDS = "All Records";

        /// <summary>
        /// Column-mapping field names; every column-settings method below reads or writes these
        /// same 18 fields in this same order, so a new field has to be added to each list.
        /// </summary>
        private const string ALIAS = "Alias";
        private const string INBOUNDMAPPING = "InboundMapping";
        private const string OUTBOUNDMAPPING = "OutboundMapping";
        private const string DATATYPE = "DataType";
        private const string DEFAULTVALUE = "DefaultValue";
        private const string CONTROL = "Control";
        private const string HIDDEN = "Hidden";
        private const string WIDTH = "Width";
        private const string SORTING = "Sorting";
        private const string FILTERING = "Filtering";
        private const string RULESCAPTURE = "RulesCapture";
        private const string LINKFORMAT = "LinkFormat";
        private const string OPTIONS = "Options";
        private const string INPUTMASK = "InputMask";
        private const string OPTIONSQUERY = "OptionsQuery";
        private const string OPTIONSCONNSID = "OptionsConnSID";
        private const string OPTIONSCONNSTR = "OptionsConnStr";
        private const string OPTIONSPROVIDER = "OptionsProvider";

        //Public Task settings
        public List<MappingParameter> LoadParameters { get; set; }

        /// <summary>
        /// Stores edited column-mapping rows back into config unchanged.
        /// </summary>
        public void PostColumnSettings(IEnumerable<object[]> columnData)
        {
            UpdateConfigData(columnData);
        }

        /// <summary>
        /// Returns the stored column mappings as a grid with a header row, reading all 18 mapping
        /// fields.
        /// </summary>
        public DataItemsContainer GetColumnSettings()
        {
            var colArrayData = GetConfigValuesArray(true, ALIAS, INBOUNDMAPPING, OUTBOUNDMAPPING, DATATYPE, DEFAULTVALUE, CONTROL, 
                                                HIDDEN, WIDTH, SORTING, FILTERING, RULESCAPTURE, LINKFORMAT, OPTIONS, INPUTMASK, 
                                                OPTIONSQUERY, OPTIONSCONNSID, OPTIONSPROVIDER, OPTIONSCONNSTR);
            
            return new DataItemsContainer
            {
                Items = colArrayData,
                ColumnHeaders = true,
                TotalItemCnt = colArrayData.Count()
            };
        }

        /// <summary>
        /// Builds a fresh column-mapping grid from the destination table's schema, for use as a
        /// starting point instead of the stored mappings.
        /// </summary>
        public DataItemsContainer GetColSettingsBasedOnDestination()
        {
            // Only the exact string "Yes" counts; any other value, including null, leaves
            // InboundMapping empty for every generated row.
            var bSourceFill = GetConfigVal("SourceFill") as string == "Yes";
            var destTable = GetConfigVal("DestinationTable");

            var dictGetColumns = new Dictionary<string,object>();
            dictGetColumns["ProviderName"] = GetConfigVal("DestProvider");
            dictGetColumns["ConnStr"] = GetConfigVal("DestConnStr");
            dictGetColumns["DatabaseConnectionSID"] = GetConfigVal("DestConnectionSID");
            dictGetColumns["Table"] = GetConfigVal("DestinationTable");
            // The "iapi.tablecolumns" service action is expected to return a DataColumnCollection;
            // the result is cast with "as", so any other return type gives null here.
            var destTableCols = CallServiceAction("iapi.tablecolumns", dictGetColumns) as DataColumnCollection;

            var arrColumns = new List<object[]>();
            // Header row listing the 18 field names, so TotalItemCnt below counts it too: a
            // 3-column table yields 4.
            arrColumns.Add(new object[]{ALIAS,INBOUNDMAPPING,OUTBOUNDMAPPING,DATATYPE,DEFAULTVALUE,CONTROL,
                                                HIDDEN,WIDTH,SORTING,FILTERING,RULESCAPTURE,LINKFORMAT,OPTIONS,INPUTMASK,OPTIONSQUERY,
                                                OPTIONSCONNSID,OPTIONSPROVIDER,OPTIONSCONNSTR});
            foreach (DataColumn col in destTableCols)
            {
                // Turns the CLR type name into the grid's type labels: System.Int32 becomes
                // "Integer", System.DateTime becomes "Date", System.Byte[] becomes "Guid", and
                // other types simply lose the "System." prefix (System.String becomes "String").
                var colType = col.DataType.ToString().Replace("System.","").Replace("Byte[]","Guid").Replace("DateTime","Date").Replace("Int32","Integer");
                // Alias is the column name title-cased with underscores as spaces ("first_name"
                // becomes "First Name"); the outbound mapping is always the column name, the
                // control is "Read-only", and the other fields stay null.
                arrColumns.Add(new object[] {System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(col.ColumnName.Replace("_"," ").ToLower())
                                             ,bSourceFill ? col.ColumnName : null,col.ColumnName,colType,null,"Read-only",null,null,null,
                                             null,null,null,null,null,null,null,null,null});
            }

            return new DataItemsContainer
            {
                Items = arrColumns,
                ColumnHeaders = true,
                TotalItemCnt = arrColumns.Count()
            };
        }

        /// <summary>
        /// Produces everything the runtime grid needs: the column mappings with options filled from
        /// their own queries, the page size, and a semicolon-separated Meta string of grid options.
        /// </summary>
        public DataItemsContainer GetColumnSettingsForRuntime()
        {
            IEnumerable<Dictionary<string, object>> colArrayData = GetConfigValuesDictionaryArray(ALIAS, INBOUNDMAPPING, OUTBOUNDMAPPING, DATATYPE, DEFAULTVALUE, CONTROL, 
                                                HIDDEN, WIDTH, SORTING, FILTERING, RULESCAPTURE, LINKFORMAT, OPTIONS, INPUTMASK, 
                                                OPTIONSQUERY, OPTIONSCONNSID, OPTIONSPROVIDER, OPTIONSCONNSTR);

            // Only mappings with a non-null OptionsQuery run a query; the Options field of each
            // one is overwritten in the dictionary, so the flattened array below carries the fresh
            // options.
            var oQueryColumns = colArrayData.Where(cs => cs.ContainsKey(OPTIONSQUERY) && cs[OPTIONSQUERY] != null);
            if (oQueryColumns.Count() > 0)
            {
                foreach (var c in oQueryColumns)
                {
                    // Each options query runs as plain text against the connection stored on the
                    // mapping itself, not the grid's source or destination connection.
                    Dictionary<string,object> queryParams = new Dictionary<string, object>();
                    queryParams["Sql"] = c[OPTIONSQUERY];
                    queryParams["CommandType"] = "Text";
                    queryParams["DatabaseConnectionSID"] = c[OPTIONSCONNSID];
                    queryParams["ProviderName"] = c[OPTIONSPROVIDER];
                    queryParams["ConnStr"] = c[OPTIONSCONNSTR];

                    //Run options query
                    var rArray = CallServiceAction("iapi.dbquery",queryParams) as object[][];
                    //Check for errors
                    if (!DoQueryResultsContainError(rArray))
                    {
                        //Get aliases barring column header
                        if (rArray.First().Length > 1) {
                            // The first row of the result is the header, so Skip(1) drops it. With
                            // two or more columns each row becomes a [value, label] pair: rows (1,
                            // Red) and (2, Blue) give [["1","Red"],["2","Blue"]].
                            c[OPTIONS] = "[" + string.Join(",",rArray.Skip(1).Select(r=> "[\"" + r[0].ToString() + "\",\"" + r[1].ToString() + "\"]").ToArray()) + "]";  
                        }
                        else {
                            // With a single column the options are a plain comma list: rows Red
                            // and Blue give "Red,Blue".
                            c[OPTIONS] = string.Join(",",rArray.Skip(1).Select(r=> r[0].ToString()).ToArray());  
                        }
                    }


                }
            }

            // Flattens the dictionaries into arrays after the Options updates above, so the
            // options values are included in the result.
            var colArrayDataArray = new CollectionConverter().ConvertDictionaryCollectionToFlatArray(colArrayData,true);

            // Page size rule, repeated in ReturnQueryToService: no PageSize config gives 10, "All
            // Records" gives -1, and anything else is parsed as an integer ("25" gives 25), which
            // throws if it is not numeric.
            var pSize = -1;
            var metaString = "";

            var pSizeCfg = GetConfigVal(PAGESIZE) as string;
            if (pSizeCfg == null)
            {
                pSize = 10;
            }
            else if (pSizeCfg != null && pSizeCfg != ALLRECORDS)
            {
                pSize = int.Parse(pSizeCfg);
            }

            // True when SourceFill is NOT "Yes". In that case the source grid reuses the
            // destination height and title.
            var bNoSourceFill = GetConfigVal("SourceFill") as string != "Yes";
            // Options that are empty or missing are left out of the Meta string below rather than
            // written with empty values.
            var use2Grids = GetConfigVal("Use2Grids") as string;
            var allowPaste = GetConfigVal("AllowPaste") as string;

            var destHeight = GetConfigVal("DestGridHeight") as string;
            var destTitle = GetConfigVal("DestGridTitle") as string;
            var srcHeight = bNoSourceFill ? destHeight : GetConfigVal("SourceGridHeight") as string;
            var srcTitle = bNoSourceFill ? destTitle : GetConfigVal("SourceGridTitle") as string;

            var allowUpd = GetConfigVal("AllowUpdate") as string;
            var allowIns = GetConfigVal("AllowInsert") as string;
            var allowAdd = GetConfigVal("AllowAddData") as string;
            var allowEdit = GetConfigVal("AllowEditData") as string;
            var allowDel = GetConfigVal("AllowDeleteData") as string;
            var rowStyle = GetConfigVal("RowEntryStyle") as string;

            // The primary key's alias is found by matching OutboundMapping to
            // DestinationPrimaryKey; with no match PrimaryKeyAlias is omitted.
            var pkDataItem = colArrayData.Where(dC => dC[OUTBOUNDMAPPING] as string == GetConfigVal("DestinationPrimaryKey") as string).FirstOrDefault();
            if (pkDataItem != null)
            {
                metaString += "PrimaryKeyAlias=" + pkDataItem[ALIAS] + ";";
            }
            // SourceFill is written even when unset, giving "SourceFill=;". A typical result is
            // "PrimaryKeyAlias=Id;SourceFill=Yes;use2Grids=Yes;allowPaste=Yes;".
            metaString += "SourceFill=" + GetConfigVal("SourceFill") + ";";

            if (!string.IsNullOrEmpty(use2Grids)) { metaString += "use2Grids=" + use2Grids + ";"; }
            if (!string.IsNullOrEmpty(allowPaste)) { metaString += "allowPaste=" + allowPaste + ";"; }
            if (!string.IsNullOrEmpty(destHeight)) { metaString += "destGridHeight=" + destHeight + ";"; }
            if (!string.IsNullOrEmpty(destTitle)) { metaString += "destGridTitle=" + destTitle + ";"; }
            if (!string.IsNullOrEmpty(srcHeight)) { metaString += "sourceGridHeight=" + srcHeight + ";"; }
            if (!string.IsNullOrEmpty(srcTitle)) { metaString += "sourceGridTitle=" + srcTitle + ";"; }
            if (!string.IsNullOrEmpty(allowUpd)) { metaString += "allowUpdate=" + allowUpd + ";"; }
            if (!string.IsNullOrEmpty(allowIns)) { metaString += "allowInsert=" + allowIns + ";"; }
            if (!string.IsNullOrEmpty(allowAdd)) { metaString += "allowAddData=" + allowAdd + ";"; }
            if (!string.IsNullOrEmpty(allowEdit)) { metaString += "allowEditData=" + allowEdit + ";"; }
            if (!string.IsNullOrEmpty(allowDel)) { metaString += "allowDeleteData=" + allowDel + ";"; }
            if (!string.IsNullOrEmpty(rowStyle)) { metaString += "rowEntryStyle=" + rowStyle + ";"; }

            // TotalItemCnt is the length of the flattened array, the same count that Items holds.
            return new DataItemsContainer
            {
                Items = colArrayDataArray,
                ColumnHeaders = true,
                PageSize = pSize,
                Meta = !string.IsNullOrEmpty(metaString) ? metaString : null,
                TotalItemCnt = colArrayDataArray.Count()
            };
        }

        //Public Task settings
        public IEnumerable<object[]> GetCoreSettings()
        {
            // Each of these getters returns key/value rows for a fixed list of config keys;
            // several keys, such as Query and CommandType, appear in more than one list so
            // different editor pages show them.
            var cfgSourceArray = GetConfigKeyValuePairs("Query", "CommandType", "DestinationTable", "DestinationPrimaryKey", "Use2Grids");

            IEnumerable<object[]> oResults = cfgSourceArray.ToArray();
            return oResults;
        }

        public IEnumerable<object[]> GetSourceSettings()
        {
            // Source settings are the ones ReturnQueryToService reads to build the source query
            // and its paging.
            var cfgSourceArray = GetConfigKeyValuePairs("Query", "CommandType", "SourceConnectionSID", "SourceConnStr", "SourceProvider", PAGESIZE, "SourceGridHeight", "SourceGridTitle");

            IEnumerable<object[]> oResults = cfgSourceArray.ToArray();
            return oResults;
        }

        public IEnumerable<object[]> GetQueryTemplates()
        {
            // Query templates; ProcessPostedData reads the insert, update, select and delete
            // templates, and ReturnReloadQueryToService reads DestReadOnlyQuery.
            var cfgQuerArray = GetConfigKeyValuePairs("InsertTemplate", "UpdateTemplate", "DeleteTemplate", "SelectTemplate", "DestReadOnlyQuery");

            IEnumerable<object[]> oResults = cfgQuerArray.ToArray();
            return oResults;
        }

        public IEnumerable<object[]> GetDestinationSettings()
        {
            // Destination settings used by ProcessPostedData for writing and by
            // ReturnReloadQueryToService for reading saved rows back.
            var cfgDestArray = GetConfigKeyValuePairs("DestinationTable", "DestinationPrimaryKey", "PrimaryKeyDataType", 
                                                    "PrimaryKeySequence", "CommandType", "DestConnectionSID", "DestConnStr", 
                                                    "DestProvider", "DestGridHeight", "DestGridTitle");

            IEnumerable<object[]> oResults = cfgDestArray.ToArray();
            return oResults;
        }

        public IEnumerable<object[]> GetGridOptions()
        {
            // Grid option keys that GetColumnSettingsForRuntime copies into the Meta string.
            var cfgOptionArray = GetConfigKeyValuePairs("SourceFill", "Use2Grids", "AllowUpdate", "AllowInsert", "AllowAddData", "AllowEditData", "AllowDeleteData", "RowEntryStyle", "AllowPaste");

            IEnumerable<object[]> oResults = cfgOptionArray.ToArray();
            return oResults;
        }

        /// <summary>
        /// Stores the posted key/value rows back into config.
        /// </summary>
        public void PostCoreSettings(IEnumerable<object[]> keyVals)
        {
            UpdateConfigDataFromKeyValPairs(keyVals);
        }

        /// <summary>
        /// Stores the posted key/value rows back into config in the same way as PostCoreSettings.
        /// </summary>
        public void PostGridOptions(IEnumerable<object[]> keyVals)
        {
            UpdateConfigDataFromKeyValPairs(keyVals);
        }

        /// <summary>
        /// Loads the parameter rows from config into LoadParameters; LoadPrefillParams and
        /// GetLoadParameters act on the list this leaves.
        /// </summary>
        public void FillLoadParameters()
        {
            LoadParameters = LoadParametersFromConfig("ParameterName", "PrefillType", "PrefillField", "TaskSID");
        } 

        /// <summary>
        /// Lists the tasks in _processTasks as [SID, Name, TaskTypeSID] rows for choosing a prefill
        /// source.
        /// </summary>
        public object[][] GetPrefillTasksList()
        {
            return _processTasks.Select(t => new object[] { t.SID, t.Name, t.TaskTypeSID }).ToList().ToArray();
        }

        /// <summary>
        /// Copies prefill values onto LoadParameters; a null array leaves the parameters untouched,
        /// but with a non-null array LoadParameters itself must already be filled.
        /// </summary>
        public void LoadPrefillParams(object[][] mappingArray)
        {
            if (mappingArray != null)
            {
                LoadParameters.ForEach(p =>
                {
                    // Each row's column 1 must hold a boxed int equal to the parameter's Ordinal,
                    // and Single throws unless exactly one row matches each parameter. Columns 4
                    // to 7 then give the value, both meta strings and the instance data SID.
                    var mapping = mappingArray.Where(pd => p.Ordinal == (int)pd[1]).Single();
                    p.Value = mapping[4];
                    p.Meta1 = mapping[5] as string;
                    p.Meta2 = mapping[6] as string;
                    p.InstanceDataSID = mapping[7] as string;
                });
            }
        }

        /// <summary>
        /// Returns the parameters as a grid with a header row, or null when FillLoadParameters has
        /// not set the list.
        /// </summary>
        public DataItemsContainer GetLoadParameters()
        {
            if (LoadParameters != null)
            {
                var oResults = new DataItemsContainer();
                oResults.Items = new CollectionConverter().ConvertCollectionToFlatArray(LoadParameters, true, "ParameterName", "PrefillType", "PrefillField", "Description", "TaskSID");

                oResults.ColumnHeaders = true;
                oResults.TotalItemCnt = LoadParameters.Count();

                return oResults;
            }

            return null;
        }

        public void PostLoadParameters(IEnumerable<object[]> paramData)
        {
            // Stores parameter rows back into config under the same four fields that
            // FillLoadParameters reads.
            UpdateConfigData(paramData, "ParameterName", "PrefillType", "PrefillField", "TaskSID");
        }

        private object[][] FormatDBParameters(bool bCheckSourceQuery)
        {
            var paramsList = new List<object[]>();
            if (LoadParameters != null)
            {
                LoadParameters.ForEach(p =>
                {
                    // The DbType comes from the value's runtime type: DateTime, int and Guid get
                    // matching types, and every other type is sent as String.
                    var pType = DbType.String;
                    var pVal = p.Value.GetType();
                    if (pVal == typeof(DateTime))
                    {
                        pType = DbType.DateTime;
                    }
                    else if (pVal == typeof(int))
                    {
                        pType = DbType.Int32;
                    }
                    else if (pVal == typeof(Guid))
                    {
                        pType = DbType.Guid;
                        // Guids are sent as strings, and an empty Guid becomes null, so a
                        // parameter holding Guid.Empty is passed as a database null.
                        p.Value = (Guid)p.Value != Guid.Empty ? p.Value.ToString() : null;
                    }

                    paramsList.Add(new object[] { p.ParameterName, pType.ToString(), p.Value });
                });
            }

            // If the source query mentions @user_sid (in any letter case) and no load parameter
            // supplies it, the current user's SID is added, so the query can be scoped to the user
            // without a configured parameter.
            if (bCheckSourceQuery && (GetConfigVal("Query") as string).IndexOf("@user_sid", StringComparison.OrdinalIgnoreCase) != -1)
            {
                // Parameter names are compared without "@" and ignoring case, so "@User_SID" and
                // "user_sid" both count as already supplied.
                if (LoadParameters == null || !LoadParameters.Exists(lp => lp.ParameterName.Replace("@", "").Equals("user_sid", StringComparison.OrdinalIgnoreCase)))
                {
                    paramsList.Add(new object[] { "@user_sid", DbType.Guid.ToString(), CurrentTaskInfo["UserSID"] as string});
                }
            }

            return paramsList.Count > 0 ? paramsList.ToArray() : null;
        }

        /// <summary>
        /// Builds the service request for one page of source data from the grid's posted paging,
        /// filter and sort values, mapping the grid's aliases back to source column names.
        /// </summary>
        public Dictionary<string, object> ReturnQueryToService (object[][] filterParams)
        {
            //Convert the posted parameters array to dictionary (none posted, as by the task detail: the first page)
            var qParams = new CollectionConverter().ConvertArrayToDictionary(filterParams ?? new object[0][]);

            // Query text and connection come from the Source* settings, so the grid reads from the
            // source while saves go to the destination.
            Dictionary<string,object> queryParams = new Dictionary<string, object>();
            queryParams["Sql"] = GetConfigVal("Query") as string;
            queryParams["CommandType"] = GetConfigVal("CommandType") as string;
            queryParams["ProviderName"] = GetConfigVal("SourceProvider") as string;
            queryParams["ConnStr"] = GetConfigVal("SourceConnStr") as string;
            queryParams["DatabaseConnectionSID"] = GetConfigVal("SourceConnectionSID") as string;

            var iPageSize = -1;
            var pSizeCfg = GetConfigVal(PAGESIZE) as string;
            if (pSizeCfg == null)
            {
                iPageSize = 10;
            }
            else if (pSizeCfg != null && pSizeCfg != ALLRECORDS)
            {
                iPageSize = int.Parse(pSizeCfg);
            }

            //Determine page by division of start / limit
            int iPage = 0;
            // The page index is the zero-based start row divided by the page size: start 20 with
            // page size 10 gives page 2. Without a "limit" key the first page, 0, is requested.
            if (qParams.ContainsKey("limit"))
            {
                iPage = (int)qParams["start"] / iPageSize;
            }

            queryParams["Page"] = iPage;
            // Count carries the same page size, -1 for "All Records".
            queryParams["Count"] = iPageSize;
            queryParams["Parameters"] = FormatDBParameters(true);

            //Determine if any filters - pass them on to the service function
            IEnumerable<Dictionary<string, object>> colArrayData = null;
            if (qParams.ContainsKey("filters"))
            {
                var filters = qParams["filters"] as string;
                // Filters are passed on only if the string contains "field"; otherwise the Filters
                // key is left unset and nothing is filtered.
                if (filters.IndexOf("field", StringComparison.OrdinalIgnoreCase) != -1) //Aliased field
                {
                    colArrayData = GetConfigValuesDictionaryArray(ALIAS, INBOUNDMAPPING);
                    foreach (var dC in colArrayData)
                    {
                        // Each alias is swapped for its source column inside the filter JSON:
                        // "field":"Customer Name" becomes "field":"CUST_NAME" when that alias has
                        // CUST_NAME as its InboundMapping. The match ignores case, but Replace
                        // itself is case-sensitive.
                        if (filters.IndexOf(("\"field\":\"" + dC[ALIAS] + "\""), StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            filters = filters.Replace(("\"field\":\"" + dC[ALIAS] + "\""), "\"field\":\"" + dC[INBOUNDMAPPING] + "\"");
                        }
                    }

                    queryParams["Filters"] = filters;
                }
            }

            //Determine if sorting passed
            if (qParams.ContainsKey("sort"))
            {
                var sortField = qParams["sort"] as string;
                // Reuses the mappings already loaded for filters when there are any.
                colArrayData = colArrayData ?? GetConfigValuesDictionaryArray(ALIAS, INBOUNDMAPPING);
                
                // The posted sort value is an alias and must match one exactly, since First throws
                // when none does; the alias is replaced by its inbound source column.
                sortField = colArrayData.Where(cs => cs[ALIAS] as string == sortField).First()[INBOUNDMAPPING] as string;
                // Any direction other than "DESC" (in any case), including none, sorts ascending:
                // alias "Name" with dir "desc" gives "CUST_NAME DESC".
                queryParams["Sort"] = sortField + " " + (string.Equals(qParams["dir"] as string, "DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC");
            }

            return queryParams;
        }

        /// <summary>
        /// Converts posted grid rows into a save request for the destination table: header aliases
        /// become destination columns, blanks get defaults, values are converted to their column
        /// types, and rows marked for deletion are split off.
        /// </summary>
        public Dictionary<string, object> ProcessPostedData(IEnumerable<object[]> postedData)
        {
            Dictionary<string,object> postedDictData = new Dictionary<string,object>();
            postedDictData["Operation"] = "Update";
            postedDictData["Table"] = GetConfigVal("DestinationTable") as string;
            postedDictData["PrimaryKey"] = GetConfigVal("DestinationPrimaryKey") as string;
            postedDictData["PrimaryKeySequence"] = GetConfigVal("PrimaryKeySequence") as string;
            postedDictData["ProviderName"] = GetConfigVal("DestProvider") as string;
            postedDictData["ConnStr"] = GetConfigVal("DestConnStr") as string;
            postedDictData["DatabaseConnectionSID"] = GetConfigVal("DestConnectionSID") as string;
            
            //Determine mapping for output variables
            var outboundMappings = GetConfigValuesDictionaryArray(ALIAS, OUTBOUNDMAPPING, DATATYPE, DEFAULTVALUE, RULESCAPTURE, CONTROL);

            //Get templates from config
            var queryTemplates = GetConfigKeyValueDictionary("InsertTemplate", "UpdateTemplate", "SelectTemplate", "DeleteTemplate");
            postedDictData["InsertTemplate"] = queryTemplates["InsertTemplate"];
            postedDictData["UpdateTemplate"] = queryTemplates["UpdateTemplate"];
            postedDictData["SelectTemplate"] = queryTemplates["SelectTemplate"];
            postedDictData["DeleteTemplate"] = queryTemplates["DeleteTemplate"];
            
            //Format DB Parameters
            postedDictData["Parameters"] = FormatDBParameters(false);

            //Rearrange the column order - map posted aliases to DB columns
            var newColumnOrder = postedData.First().Select(h => h as string).ToList();
            var pdList = postedData.Where(pd => pd[0] as string != "!DELETE").ToList();
            // Deleted rows are reduced to just that key, one element per row.
            var pdDelList = postedData.Where(pd => pd[0] as string == "!DELETE").Select(pd => new object[] {pd[1]}).ToList();

            var newHeaderRow = new List<object>();
            newColumnOrder.ForEach(h =>
            {
                // Posted columns without a mapping or with an empty OutboundMapping get a null
                // header, so the service has no destination column for them.
                var mappingDict = outboundMappings.Where(m => m[ALIAS] as string == h as string).FirstOrDefault();
                if (mappingDict != null && !string.IsNullOrEmpty(mappingDict[OUTBOUNDMAPPING] as string))
                {
                    newHeaderRow.Add(mappingDict[OUTBOUNDMAPPING]);
                }
                else
                {
                    newHeaderRow.Add(null);
                }
            });
            // Replaces the alias header, which stays at index 0 because the header row is not a
            // "!DELETE" row. The data rows are the same array objects as in postedData, so all
            // later conversions change them in place.
            pdList[0] = newHeaderRow.ToArray();

            foreach (var mappingDict in outboundMappings)
            {
                // colIndex is -1 when the mapping's column was not posted. Such a mapping is
                // skipped, since the "colIndex < pd.Length" guards below do not exclude -1 and
                // indexing a row with it would throw.
                var colIndex = newHeaderRow.IndexOf(mappingDict[OUTBOUNDMAPPING] as string);
                if (colIndex == -1)
                {
                    continue;
                }

                //Apply default values
                var defaultValue = mappingDict.ContainsKey(DEFAULTVALUE) ? mappingDict[DEFAULTVALUE] as string : null;
                if (!string.IsNullOrEmpty(defaultValue) && defaultValue != "(Enter a value)")
                {
                    SetDefaultValues(pdList, colIndex, defaultValue);
                }

                //Perform datatype conversions of column data
                if (mappingDict[DATATYPE] as string == "Guid")
                {
                    pdList.Skip(1).ToList().ForEach(pd =>
                    {
                        if (colIndex < pd.Length && pd[colIndex] != null)
                        {
                            pd[colIndex] = new Guid(pd[colIndex] as string);
                        }
                    });

                    // Delete keys are converted too, but only when this Guid column is the
                    // destination primary key, so they match the key type.
                    if (mappingDict[OUTBOUNDMAPPING] as string == postedDictData["PrimaryKey"] as string
                        && pdDelList != null)
                    {
                        pdDelList.ForEach(r =>
                        {
                            r[0] = new Guid(r[0] as string);
                        });
                    }
                }
                else if (mappingDict[DATATYPE] as string == "Date" || mappingDict[DATATYPE] as string == "Date (Simple)")
                {
                    pdList.Skip(1).ToList().ForEach(pd =>
                    {
                        if (colIndex < pd.Length && pd[colIndex] != null && pd[colIndex] is string)
                        {
                            pd[colIndex] = DiscreteFunctions.ParseDateFromVal(pd[colIndex]);
                        }
                    });
                }

                //Store values marked as rule capture
                if (mappingDict[RULESCAPTURE] as string == "Yes")
                {
                    // The ordinal is the 1-based data-row number and still advances for rows too
                    // short to hold the column, so captured values stay tied to their row: the
                    // third data row is recorded as 3.
                    var ordinal = 0;
                    pdList.Skip(1).ToList().ForEach(pd =>
                    {
                        if (colIndex < pd.Length)
                        {
                            _ruleCaptureData.Add(new object[] {mappingDict[ALIAS] as string, pd[colIndex], (ordinal + 1)});
                        }
                        ordinal++;
                    });
                }

                //Process attachment IDs
                if (mappingDict[CONTROL] as string == "Attachment")
                {
                    // An attachment cell is split on '|', and only the second segment is passed to
                    // the "iapi.data_attachment" service action; a cell without '|' makes the
                    // index throw.
                    pdList.Skip(1).ToList().ForEach(pd =>
                    {
                        if (colIndex < pd.Length && pd[colIndex] != null)
                        {
                            var attList = (pd[colIndex] as string).Split('|')[1];

                            //Call the service action for the attachments
                            CallServiceAction("iapi.data_attachment",attList);
                        }
                    });
                }

            }

            // The header row, now holding destination column names, supplies the dictionary keys
            // for each data row; null-headed columns travel with it.
            var postedDataCollection = new CollectionConverter().ConvertFlatArrayToDictionaryCollection(pdList);
            postedDictData["Data"] = postedDataCollection;

            // DataToDelete is set only when there are deletions, so callers must check for the key
            // rather than expect an empty list.
            if (pdDelList.Count > 0){postedDictData["DataToDelete"] = pdDelList;}

            return postedDictData;
        }

        /// <summary>
        /// Records the result of a save in the task's runtime data and returns it. The argument
        /// maps each primary key value to the operation applied, such as "insert" or "update".
        /// </summary>
        public object[][] SaveRecordData(Dictionary<string,string> recordsAffected)
        {
            _recordsAffected = recordsAffected;
    
            SetRuntimeDataAttributes("Property", "Label", "Value", "Ordinal");

            // The two count rows both use ordinal 0: two keys marked "insert" and one marked
            // "Update" give "2" and "1", since the comparison ignores case.
            AppendToRuntimeData("Property", "Records Inserted", "Label", "Records Inserted"
                                ,"Value",   _recordsAffected.Where(k => k.Value.Equals("insert", StringComparison.OrdinalIgnoreCase)).Count().ToString()
                                ,"Ordinal", 0);

            AppendToRuntimeData("Property", "Records Updated", "Label", "Records Updated"
                                ,"Value",   _recordsAffected.Where(k => k.Value.Equals("update", StringComparison.OrdinalIgnoreCase)).Count().ToString()
                                ,"Ordinal", 0);

            var ordinal = 1;
            // One "PrimaryKey" row per affected key, labelled with its operation and numbered from
            // 1; ReturnReloadQueryToService reads rows with this Property name back to find the
            // saved keys.
            foreach (var k in recordsAffected.Keys)
            {
                AppendToRuntimeData("Property", "PrimaryKey"
                                    ,"Label", recordsAffected[k]
                                    ,"Value", k
                                    ,"Ordinal", ordinal);
                ordinal++;
            }

            //Add ordinal values for supplied rule capture values in the report
            if (_ruleCaptureData.Count() > 0)
            {
                // Rule-capture rows continue the ordinal numbering after the key rows. Each label
                // is the alias plus its data-row number, for example "Amount (2)", and a null
                // value stays null.
                _ruleCaptureData.ForEach(rc =>
                {
                    AppendToRuntimeData("Property", (rc[0] as string) 
                                        ,"Label", (rc[0] as string) + " (" + rc[2].ToString() + ")"
                                        ,"Value", rc[1] != null ? rc[1].ToString() : null
                                        ,"Ordinal", ordinal);
                    ordinal++;
                });
            }

            return ExportRuntimeData().ToArray();
        }

        //Public report functions
        public object[][] ReturnRecordsAffected()
        {
            // Null until SaveRecordData has run on this instance.
            if (_recordsAffected == null)
            {
                return null;
            }

            return _recordsAffected.Select(r => new object[] {r.Key,r.Value}).ToArray();
        }

        /// <summary>
        /// Lists columns marked RulesCapture "Yes" as rule options; each row repeats the alias in
        /// its first two cells and always gives the type as "string", whatever the column's
        /// DataType.
        /// </summary>
        public object[][] ListRuleOptions()
        {
            var cfgMappings = GetConfigValuesDictionaryArray(ALIAS, OUTBOUNDMAPPING, DATATYPE, OPTIONS, RULESCAPTURE); //Array containing all mappings
            var cfgRuleMappings = cfgMappings.Where(m => m.ContainsKey(RULESCAPTURE) && (m[RULESCAPTURE] as string) == "Yes");
            var ruleArray = cfgRuleMappings.Select(dm => new object[] {dm[ALIAS],dm[ALIAS],"string",null}).ToArray();

            return ruleArray;
        }

        /// <summary>
        /// Editable grid results come from the source query, so the columns are matched on
        /// InboundMapping.
        /// </summary>
        public DataItemsContainer ReturnQueryResults(object passedData)
        {
            return ReturnQueryResults(passedData, false); 
        }

        /// <summary>
        /// Read-only results come from the destination, so the columns are matched on
        /// OutboundMapping where one is set.
        /// </summary>
        public DataItemsContainer ReturnQueryResultsReadOnly(object passedData)
        {
            return ReturnQueryResults(passedData, true); 
        }

        /// <summary>
        /// Reorders a query result into the configured column order under alias headers. A
        /// DataItemsContainer is remapped in place; any other non-null value is treated as an error
        /// array; null gives an empty container.
        /// </summary>
        public DataItemsContainer ReturnQueryResults(object passedData, bool readOnly)
        {
            if (passedData != null)
            {
                if (passedData is DataItemsContainer)
                {
                    var oResults = passedData as DataItemsContainer;

                    //Reconstruct result set arrangement from source result to client-side mappings
                    var cfgMappings = GetConfigValuesDictionaryArray(ALIAS, INBOUNDMAPPING, OUTBOUNDMAPPING, DATATYPE); //Array containing all mappings
                    
                    //Determine mapping for logic and grid display
                    var cfgAliases = cfgMappings.Select(d => {return d.ContainsKey(ALIAS) ? d[ALIAS] : d[INBOUNDMAPPING];});
                    int numAliases = cfgAliases.Count();
                    int[] inboundMappingIndexes = new int[numAliases];

                    // Source headers are upper-cased and each mapping is upper-cased before
                    // lookup, so matching ignores case: a mapping "cust_name" finds column
                    // "CUST_NAME".
                    var srcArray = oResults.Items.First().Select(o => {return (o as string).ToUpperInvariant();}).ToList();
                    int mcnt = 0; //Counter for outer loop
                    foreach(var m in cfgMappings)
                    {
                        string srcMapping = null;
                        srcMapping = m.ContainsKey(INBOUNDMAPPING) ? m[INBOUNDMAPPING] as string : null;

                        // Read-only mode prefers the destination column name, because those rows
                        // were read back from the destination table.
                        if (readOnly && m.ContainsKey(OUTBOUNDMAPPING) && m[OUTBOUNDMAPPING] != null) 
                        {
                            srcMapping = m[OUTBOUNDMAPPING] as string;
                        }

                        if (srcMapping != null)
                        {
                            // A column missing from the result gets -1 from IndexOf and so shows
                            // as null, just like a mapping with no source column. Source header
                            // [ID, NAME] with mappings Name then Id gives indexes [1, 0].
                            inboundMappingIndexes[mcnt] = srcArray.IndexOf(srcMapping.ToUpperInvariant());
                        }
                        else
                        {
                            //Attachment ID placeholder
                            inboundMappingIndexes[mcnt] = -1;
                        }

                        mcnt++;
                    }
                    
                    //Arrange data content accordingly
                    var newDataSet = new List<object[]>(oResults.Items.Count());
                    newDataSet.Add(cfgAliases.ToArray());

                    foreach (var r in oResults.Items.Skip(1))
                    {
                        // Each output row has one cell per configured alias, whatever the width of
                        // the source row.
                        object[] colDataRow = new object[numAliases];
                        for (var cnt = 0; cnt < inboundMappingIndexes.Length; cnt++)
                        {
                            if (inboundMappingIndexes[cnt] != -1)
                            {
                                colDataRow[cnt] = r[inboundMappingIndexes[cnt]];
                            }
                        }

                        newDataSet.Add(colDataRow);
                    }

                    // Items is replaced on the container that was passed in, so the same instance
                    // the caller passed is returned.
                    oResults.Items = newDataSet.AsEnumerable();

                    return oResults;
                }
                else //Posted error result
                {
                    var oResults = passedData as object[][];
                    var returnResults = new DataItemsContainer();
                    // Reads the error from the second row's first three cells and joins them with
                    // ", " into Meta, leaving Items unset.
                    returnResults.Meta = (oResults[1][0] as string) + ", " + (oResults[1][1] as string) + ", " + (oResults[1][2] as string);

                    return returnResults;
                }
            }

            var returnEmpty = new DataItemsContainer();
            returnEmpty.Items = new object[0][];

            return returnEmpty;
        }

        public void ReloadTaskData(IEnumerable<Dictionary<string, object>> taskData)
        {
            // Stores runtime task data for the next ReturnReloadQueryToService call, which fails
            // while this has not been set.
            _runtimeTaskData = taskData;
        }

        /// <summary>
        /// Builds a read-only query for the rows saved by this task, using the primary keys found
        /// among "PrimaryKey" runtime entries.
        /// </summary>
        public Dictionary<string, object> ReturnReloadQueryToService (object[][] filterParams)
        {
            //Convert the posted parameters array to dictionary
            var qParams = new CollectionConverter().ConvertArrayToDictionary(filterParams);

            var destPrimaryKey = GetConfigVal("DestinationPrimaryKey") as string;
            var pkType = GetConfigVal("PrimaryKeyDataType") as string;
            var destTable = GetConfigVal("DestinationTable") as string;
            var destReadOnlyQuery = GetConfigVal("DestReadOnlyQuery") as string;

            //Primary key values recorded for this task
            var pks = _runtimeTaskData.Where(rt => (rt["Property"] as string).Equals("PrimaryKey", StringComparison.OrdinalIgnoreCase)).Select(rt => rt["Value"].ToString()).ToArray();
            var pkParams = new List<object[]>();

            Dictionary<string,object> queryParams = new Dictionary<string, object>();
            queryParams["CommandType"] = "Text";
            queryParams["ProviderName"] = GetConfigVal("DestProvider") as string;
            queryParams["ConnStr"] = GetConfigVal("DestConnStr") as string;
            queryParams["DataSetType"] = "DataItemsContainer";

            var qSql = string.IsNullOrEmpty(destReadOnlyQuery) ? "select * from " + destTable + " where " + destPrimaryKey + " in (" : destReadOnlyQuery;
            var pkVal = (string)null;

            if (pkType == "Guid")
            {
                // With no destination provider configured, the provider name comes from the
                // "iapi.defaultprovider" service action, since the Guid key format depends on it.
                if (!queryParams.ContainsKey("ProviderName") || string.IsNullOrEmpty(queryParams["ProviderName"] as string)){
                    queryParams["ProviderName"] = CallServiceAction("iapi.defaultprovider", queryParams) as string;
                }

                if (queryParams["ProviderName"].ToString().Equals("Oracle",StringComparison.OrdinalIgnoreCase))
                {
                    // For Oracle the dashes are removed and each key is wrapped for HEXTORAW, so a
                    // Guid string becomes a hex string converted to raw bytes in the query.
                    pkVal = AddPrimaryKeyParameters(pks.Select(v => {return v.Replace("-","");}), pkParams, "HEXTORAW({0})");
                }
                else
                {
                    pkVal = AddPrimaryKeyParameters(pks, pkParams, "{0}");
                }
            }
            else if (pkType == "Integer")
            {
                // Integer keys are placed straight into the SQL text, and only values that parse
                // as a long are kept: keys "5", "x" and "7" give "5,7". No parameters are added in
                // this case.
                pkVal = String.Join(",", pks.Where(v => { long num; return long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out num); }));
            }
            else
            {
                pkVal = AddPrimaryKeyParameters(pks, pkParams, "{0}");
            }
            

            if (!string.IsNullOrEmpty(destReadOnlyQuery))
            {
                // A custom read-only query must contain "@primarykeys", which is replaced by the
                // comma-separated key list or parameter names.
                qSql = destReadOnlyQuery.Replace("@primarykeys",pkVal);
            }
            else
            {
                qSql = "select * from " + destTable + " where " + destPrimaryKey + " in (" + pkVal + ")";
            }

            queryParams["Sql"] = qSql;
            // Parameters stay null when no keys were parameterised, as in the Integer case.
            queryParams["Parameters"] = pkParams.Count > 0 ? pkParams.ToArray() : null;

            return queryParams;
        }

        private static string AddPrimaryKeyParameters(IEnumerable<string> pkValues, List<object[]> paramsList, string placeholderFormat)
        {
            var names = new List<string>();
            foreach (var v in pkValues)
            {
                var name = "@pk" + paramsList.Count;
                paramsList.Add(new object[] { name, DbType.String.ToString(), v });
                names.Add(string.Format(placeholderFormat, name));
            }
            return string.Join(",", names.ToArray());
        }

        /// <summary>
        /// Fills null cells of one column in every data row (skipping the header) with the
        /// configured default; cells that already hold a value, even an empty string, are left
        /// alone.
        /// </summary>
        private void SetDefaultValues(IEnumerable<object[]> postedData, int colIndex, string defaultValue)
        {
            postedData.Skip(1).ToList().ForEach(pd =>
            {
                if (colIndex < pd.Length && pd[colIndex] == null)
                {
                    object defaultVal = null;
                    // Tokens starting with "@" are resolved from the current task context when
                    // each blank cell is filled, so "@newguid" gives each row its own Guid.
                    switch (defaultValue)
                    {
                        case "@newguid":
                            defaultVal = Guid.NewGuid().ToString();
                            break;
                        case "@timestamp":
                            defaultVal = DateTime.UtcNow;
                            break;
                        case "@request_id":
                            defaultVal = (int)CurrentTaskInfo["Instance.ID"];
                            break;
                        case "@request_sid":
                            defaultVal = CurrentTaskInfo["Instance.SID"] as string;
                            break;
                        case "@task_sid":
                            defaultVal = CurrentTaskInfo["SID"] as string;
                            break;
                        case "@task_id":
                            defaultVal = (int)CurrentTaskInfo["ID"];
                            break;
                        case "@user_id":
                            // A missing UserID gives 0, but a non-numeric one makes int.Parse
                            // throw.
                            defaultVal = int.Parse((CurrentTaskInfo["UserID"] as string) ?? "0");
                            break;
                        case "@user_name":
                            defaultVal = CurrentTaskInfo["UserName"] as string;
                            break;
                        case "@user_sid":
                            defaultVal = CurrentTaskInfo["UserSID"] as string;
                            break;
                        // Any other value is looked up by exact ParameterName among
                        // LoadParameters. With no match the cell stays null, so a literal text
                        // default is never written as-is.
                        default: //Prefill mapping
                            var mappingVal = LoadParameters.Where(lp => lp.ParameterName == defaultValue).FirstOrDefault();
                            if (mappingVal != null)
                            {
                                defaultVal = mappingVal.Value;
                            }
                            break;
                    }

                    pd[colIndex] = defaultVal;
                }
            });
        }

        /// <summary>
        /// Always reports the task as completed; nothing is checked first.
        /// </summary>
        public TaskState CompleteTask()
        {
            return TaskState.Completed;
        }
    }
}
