/*
 * Stores report definitions as rows in the Report table plus one XML file per report, and turns
 * that XML into executable queries. The nested Service lists, inserts, updates and deletes rows
 * through QueryGenerator. It reads and rewrites the XML's columns, filters, limits, chart options,
 * parameters and query sections; each Save method loads the file, replaces one section and writes
 * it back through SaveReportFile. GenerateReportQuery reads those sections and does one of two
 * things. It either runs a stored custom statement through TaskEngine, or builds a two-level
 * select whose inner derived table computes FILTER_n match flags and whose outer select tests
 * them. Either way it returns rows, column info, totals and chart metadata in one
 * DataItemsContainer.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Net.Mail;
using System.Runtime.Serialization;
using System.Xml.Linq;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Configuration;
using Obvetro.ObjConversionService;

namespace Obvetro.Workflow.AppService{
	
	/// <summary>
	/// Besides its own plain properties, this class is the enclosing scope of every report type
	/// below, so outside code reaches them as Report50.Report, Report50.Service,
	/// Report50.ReportColumn and so on.
	/// </summary>
	public class Report50
	{
		public string ConfigID{
			get;
			set;
		}
		
		public string Query{
			get;
			set;
		}
		
		public string SeriesCol{
			get;
			set;
		}
		
		public string Graph1Col{
			get;
			set;
		}
		
		public List<Column> Columns{
			get;
			set;
		}
		
		public DataTable Data{
			get;
			set;
		}
		
		public XElement BarChartSettings{
			get;
			set;
		}
		
		public XElement PieChartSettings{
			get;
			set;
		}

		/// <summary>
		/// One row of the Report table. List and SelectReport fill it by mapping selected columns
		/// onto these properties by name, and Insert and Update write it back. The XML definition
		/// is not held here; GetReportFile and SaveReportFile locate it from ID and SID.
		/// </summary>
		public class Report : BaseObject{
		
			public Report() : base() {
				base._seqcolumn = "REPORT_ID";
			}

			public string Name{
				get;
				set;
			}
			
			public string Description{
				get;
				set;
			}
			
			public string CategorySID{
				get;
				set;
			}
			
			public string CategoryName{
				get;
				set;
			}
			
			/// <summary>
			/// Defaults to Process. Insert writes Process to the ObjectType column whatever this
			/// property holds.
			/// </summary>
			private ObjectType _objecttype = ObjectType.Process;
			public ObjectType ObjectType{
				get {return _objecttype;}
				set {_objecttype = value;}
			}
			
			public string ObjectSID{
				get;
				set;
			}
			
			public string ObjectName{
				get;
				set;
			}
			
			/// <summary>
			/// Insert normalises this together with DataType: a Queue report always gets Task data,
			/// and Custom data always makes the report type Custom.
			/// </summary>
			public ReportType ReportType{
				get;
				set;
			}
			
			public ReportDataType DataType{
				get;
				set;
			}

			/// <summary>
			/// Packed option flags. The value 1 is AllowChart, and HideInMyReports goes through the
			/// bitmask helpers with 2. OptionsBMask reads and writes the whole integer, which is
			/// how List, Select, Insert and Update persist every flag in one column.
			/// </summary>
			internal int _iOptionsBMask = 0;
			
			/// <summary>
			/// Uses the lowest bit. The setter subtracts 1 only when the bit is set and adds 1 only
			/// when it is clear, so other bits never change. For example, mask 3 set to false gives
			/// 2, mask 2 set to true gives 3, and setting true again on 3 leaves 3.
			/// </summary>
			public bool AllowChart
			{
				get
				{
					return (_iOptionsBMask & 1) == 1;
				}
				set
				{
					if ((_iOptionsBMask & 1) == 1 && !value)
					{
						_iOptionsBMask--;
						return;
					}
					if ((_iOptionsBMask & 1) == 0 && value)
					{
						_iOptionsBMask++;
					}
				}
			}

            /// <summary>
            /// Reads and writes its flag through the base helpers GetBitMaskVal and
            /// ToggleBitMaskVal with 2, rather than with the arithmetic AllowChart uses.
            /// </summary>
            public bool HideInMyReports
			{
				get
				{
					return GetBitMaskVal(_iOptionsBMask, 2);
				}
				set
				{
					_iOptionsBMask = ToggleBitMaskVal(_iOptionsBMask, 2, value);
				}
			}

			/// <summary>
			/// Setting this replaces every flag at once, including AllowChart and HideInMyReports;
			/// mapping the OptionsBMask column onto a Report goes through here.
			/// </summary>
			public int OptionsBMask
			{
				get
				{
					return this._iOptionsBMask;
				}
				set
				{
					this._iOptionsBMask = value;
				}
			}
			
			/// <summary>
			/// Selected by List and SelectReport; Insert does not write it.
			/// </summary>
			public string File{
				get;
				set;
			}
		
		}
		
		/// <summary>
		/// One entry of the XML columns section. SaveReportColumns writes MappingVal and
		/// MappingText as child elements and every other non-empty value as an attribute;
		/// ListReportColumns reads them back. An empty string saved here therefore comes back as
		/// null. All values are strings, including Width and flags such as Sortable, which
		/// GenerateReportQuery compares against Yes.
		/// </summary>
		[DataContract]
		public class ReportColumn{
			/// <summary>
			/// A pipe-separated key. Its first part is a ReportMappingKey prefix or a plain object
			/// prefix such as Request or Task. GenerateReportQuery splits it on '|' and reads parts
			/// 1 and 2 in whatever way that prefix needs.
			/// </summary>
			[DataMember]
			public string MappingVal{
				get;
				set;
			}
			
			[DataMember]
			public string MappingText{
				get;
				set;
			}
			
			[DataMember]
			public string Width{
				get;
				set;
			}
			
			/// <summary>
			/// Becomes the column name in the generated outer select. GenerateReportQuery matches
			/// result columns back to this entry by Alias, ignoring case, to build the column info.
			/// </summary>
			[DataMember]
			public string Alias{
				get;
				set;
			}
			
			/// <summary>
			/// Any value other than Group is emitted as Aggregate(Alias); for example, Sum with
			/// alias Total becomes Sum(Total). Group only marks the column as group in the column
			/// info, and any non-empty value suppresses the automatic link column.
			/// </summary>
			[DataMember]
			public string Aggregate{
				get;
				set;
			}
			
			[DataMember]
			public string Format{
				get;
				set;
			}
			
			[DataMember]
			public string Sortable{
				get;
				set;
			}
			
			/// <summary>
			/// The report-defined sort direction, used only when the caller gives no user sort.
			/// GenerateReportQuery appends |format when Format is set, so DESC with format Date
			/// becomes DESC|date. In the custom-query branch the value Yes instead adds a sort
			/// marker to the column info.
			/// </summary>
			[DataMember]
			public string Sort{
				get;
				set;
			}
			
			/// <summary>
			/// Copied unchanged into the fourth slot of this column's column info.
			/// </summary>
			[DataMember]
			public string ChartOption{
				get;
				set;
			}
			
		}
		
    	
		/// <summary>
		/// One entry of the filters section. Operator, Conjunction, Alias and grouping are
		/// attributes; Value, Text and Expose are child elements. Expose names the runtime input.
		/// Filters sharing an Expose value are fed from the same caller-supplied Filter, and
		/// ListExposedFilters renders one field per distinct name.
		/// </summary>
		[DataContract]
		public class ReportFilter{
			[DataMember]
			public string MappingVal{
				get;
				set;
			}
			
			[DataMember]
			public string MappingText{
				get;
				set;
			}
			
			[DataMember]
			public string Alias{
				get;
				set;
			}
			
			/// <summary>
			/// ProcessReportFilter rewrites contains, begins_with, ends_with, not_contains and
			/// range into concrete comparisons. Every other operator is passed on lowercased as the
			/// comparison text.
			/// </summary>
			[DataMember]
			public string Operator{
				get;
				set;
			}
			
			[DataMember]
			public string Value{
				get;
				set;
			}
			
			[DataMember]
			public string Text{
				get;
				set;
			}
			
			/// <summary>
			/// Literal parenthesis text, copied as-is into the generated Filter objects. Balancing
			/// the groups is left to whoever edits the filter list.
			/// </summary>
			[DataMember]
			public string GroupStart{
				get;
				set;
			}
			
			[DataMember]
			public string GroupEnd{
				get;
				set;
			}
			
			/// <summary>
			/// SaveReportFilters writes AND when this is empty. ProcessReportFilter lowercases it
			/// before passing it on, and the bOrGroupingsExist check looks for or in any case.
			/// </summary>
			[DataMember]
			public string Conjunction{
				get;
				set;
			}

			/// <summary>
			/// When non-empty, the filter takes its value from a runtime Filter at query time
			/// instead of from Value.
			/// </summary>
			[DataMember]
			public string Expose{
				get;
				set;
			}
		}
		
    	/// <summary>
    	/// One entry of the optional parameters section, used only by custom-query reports, where
    	/// each becomes a typed command parameter. A runtime Filter whose Field equals
    	/// ParameterName can replace DefaultValue.
    	/// </summary>
    	[DataContract]
		public class ReportParameter{
			[DataMember]
			public string ParameterName{
				get;
				set;
			}
			
			[DataMember]
			public string DefaultValue{
				get;
				set;
			}
			
			/// <summary>
			/// A DbType name handed to DiscreteFunctions.CastValueToDbType. The value DateTime
			/// makes ListExposedFilters render a date field.
			/// </summary>
			[DataMember]
			public string DataType{
				get;
				set;
			}
			
			[DataMember]
			public string Expose{
				get;
				set;
			}
		}

		public static class ColumnFormat{
			public const string String = "String";
			public const string Date = "Date";
			public const string Integer = "Integer";
			public const string Hyperlink = "Hyperlink";
			public const string Attachment = "Attachment";
		}
		
		/// <summary>
		/// Element names in the limits section. GenerateReportQuery looks these up by the same
		/// literal strings, together with PageSize, HideLink, IncludeLaunchRequest and
		/// ExposeDateFilter, which have no constant here.
		/// </summary>
		public static class ReportLimitKey{
			public const string PublishStatus = "PublishStatus";
			public const string UserFilter = "UserFilter";
			public const string DateRange = "DateRange";
			public const string StartRange = "StartRange";
			public const string EndRange = "EndRange";
			public const string Version = "Version";
		}
		
		/// <summary>
		/// Prefixes that can start a MappingVal. ProcessReportFilter and the column loop in
		/// GenerateReportQuery switch on them, and any other prefix falls to their default case,
		/// which selects a plain property. Current Task contains a space, unlike the others.
		/// </summary>
		public static class ReportMappingKey{
			public const string TaskInput = "Task_Input";
			public const string TaskIterationInput = "Task_Iteration_Input";
			public const string TaskRecipient = "Task_Recipient";
			public const string TaskCompleter = "Task_Completer";
			public const string Task = "Task";
			public const string TaskIteration = "Task_Iteration";
			public const string TaskState = "Task_State";
			public const string CurrentTask = "Current Task";
			public const string Requester = "Requester";
			public const string Client = "Client";
			public const string AnyData = "AnyData";
		}
		
		/// <summary>
		/// Request reports query the Instance object and Task reports query InstanceRecipientTask.
		/// Any report whose type is Custom runs the stored statement from the query section
		/// instead.
		/// </summary>
		public enum ReportDataType{
			Request = 0, Task = 1, Custom = 2
		}
		
		/// <summary>
		/// Queue reports are normalised to Task data. They also add the current-user and
		/// Initialized|Started task-state filters in GenerateReportQuery.
		/// </summary>
		public enum ReportType{
			Process = 0, Queue = 1, Custom = 2
		}
		
		/// <summary>
		/// List reacts only to ByCategorySid and NameSearch. Every other value adds no condition,
		/// so those calls list all reports, narrowed only by the optional report type.
		/// </summary>
		public enum ReportFilterType{
			ById = 0, NameSearch = 1, ByIntID = 2, ByCategorySid = 3, ByCategoryName = 4, All = 5
		}
		
		public class Column{
			public string Header{
				get; set;
			}
			
			public string Name{
				get; set;
			}
		}
		
		/// <summary>
		/// Report operations bound to the caller's Token. Every QueryGenerator and helper service
		/// created here receives that token, and it is copied into each Report returned so later
		/// base-object calls on that report carry it.
		/// </summary>
		public class Service : BaseService{
			/// <summary>
			/// Root folder for templates. It is the reports_path app setting when that is present
			/// and non-empty; otherwise it is a reports folder under the application base
			/// directory. GetReportFile looks for templates/&lt;type&gt;.xml below it.
			/// </summary>
			protected string _reportingPath = 
                !string.IsNullOrEmpty(ConfigurationManager.AppSettings["reports_path"]) ? 
                    ConfigurationManager.AppSettings["reports_path"] : 
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reports");
			
			public Service (Token token): base(token) {}

            public bool GeneratingChart { get; set; }

            /// <summary>
            /// When set, GetReportFile(string) reads the file from this object type's folder keyed
            /// by the SID instead of the process folder. GenerateReportQuery also builds an
            /// in-memory Request report instead of selecting one, treating report_sid as the object
            /// SID.
            /// </summary>
            public string OverrideObjectType { get; set; }

			/// <summary>
			/// Builds a filter list from filterType and the optional report type, selects a fixed
			/// column set through object aliases, and maps each row to a Report. It then attaches
			/// the token and sorts by Name in memory.
			/// </summary>
			public List<Report> List(string filter, ReportFilterType filterType, object reportType = null){
			
				QueryGenerator query = new QueryGenerator(_token, true);
				List<Filter> filterList = new List<Filter>();
				
				if (filterType == ReportFilterType.ByCategorySid){
					filterList.Add(new Filter{Field = "CategorySID",
						Data = new FilterData{Comparison = "eq", Value = filter}});
				}
				
				if (filterType == ReportFilterType.NameSearch){
					filterList.Add(new Filter{Field = "Name",
						Data = new FilterData{Comparison = "like", Value = filter}});
				}
				
				// reportType arrives boxed and is unboxed, so it must hold a ReportType value or
				// the cast throws InvalidCastException. Queue lists only Queue reports; any other
				// value lists Custom and Process reports together.
				if (reportType != null){
					ReportType rt = (ReportType)reportType;
					if (rt == ReportType.Queue)
						filterList.Add(new Filter{Conjunction = "AND", Field = "ReportType", 
							Data = new FilterData{Comparison = "eq", Value = rt.ToString()}});
					else
						filterList.Add(new Filter{Conjunction = "AND", Field = "ReportType", 
							Data = new FilterData{Comparison = "in", Value = "'Custom','Process'"}});
				}
				
				query.UseObjectAliases = true;
				query.CreateSelectStatement("Report",
							filterList, new [] {"SID", "ID", "Name", "Description", "CategorySID", "ObjectType",
                            "ObjectSID", "ReportType", "OptionsBMask", "File", "CategoryName", "CreatedDate", "ModifiedDate", "CreatedBy", "ModifiedBy", "CreatedByName", "ModifiedByName"});
				DataTable dt = query.ExecuteQuery(QueryReturnType.DataTable) as DataTable;
				// MapDataToObjects is given the list type, so it returns a List<Report> even for
				// several rows. The single-object call in SelectReport passes null instead.
				List<Report> list = query.MapDataToObjects(dt, typeof(Report), typeof(List<Report>)) as List<Report>;
                list.ForEach(r => { r._token = _token; });
				return list.OrderBy(r => r.Name).ToList();							
			}
			
			/// <summary>
			/// Normalises the two type properties, then inserts one row using the SID and ID
			/// already on the report, and returns the same instance. It does not create the XML
			/// file; GetReportFile creates that on first access.
			/// </summary>
			public Report Insert(Report report) {
				
				QueryGenerator query = new QueryGenerator(_token, true);
				
				// Order matters. The Queue check runs first and forces Task data, so the Custom
				// check cannot then turn a Queue report into Custom. A Process report with Custom
				// data becomes a Custom report.
				if (report.ReportType == ReportType.Queue)
					report.DataType = ReportDataType.Task;
				
				//Custom vs. Process Report types dictate DataType as well
				if (report.DataType == ReportDataType.Custom)
					report.ReportType = ReportType.Custom;
				
				// add token to report obj
				report._token = _token;
				
				query.CreateInsertStatement("Report", 
					"SID", report.SID,
					"ID", report.ID,
					"Name", report.Name,
					"CategorySID", report.CategorySID,
					"ReportType", report.ReportType.ToString(),
					"DataType", report.DataType.ToString(),
					"ObjectType", ObjectType.Process.ToString(),
					"ObjectSID", report.ObjectSID,
					"Description", report.Description,
					"OptionsBMask", report.OptionsBMask);
				
				int result = (int) query.ExecuteQuery(QueryReturnType.NonQuery);
				
				return report;				
			}
			
			/// <summary>
			/// Writes only the properties named in updatePropertyNames, as converted by
			/// CollectionConverter, to the row whose SID matches. SaveReportFile calls it with null
			/// for that list. InlineBMaskUpdates lets the QueryGenerator treat OptionsBMask
			/// specially when it is among the values.
			/// </summary>
			public Report Update(Report report, params string[] updatePropertyNames){
				QueryGenerator query = new QueryGenerator(_token, true);
				
				// add token to report obj
				report._token = _token;
				
				Dictionary<string, object> columnDict = new CollectionConverter().ConvertObjectToDictionary(report, updatePropertyNames);
				query.InlineBMaskUpdates = true;
				query.CreateUpdateStatement("Report", "SID", report.SID, columnDict);
				int result = (int) query.ExecuteQuery(QueryReturnType.NonQuery);
				
				return report;
			}
			
			/// <summary>
			/// Deletes the row by SID and returns the affected row count. The cached search view
			/// entry is cleared only when a row was actually removed. The XML file in storage is
			/// left as it is.
			/// </summary>
			public int Delete(string report_sid){
				
				QueryGenerator query = new QueryGenerator(_token, true);
				
				query.CreateDeleteStatement("Report", "SID", report_sid);
				int r = (int) query.ExecuteQuery(QueryReturnType.NonQuery);                

                if (r > 0)
                {
                    SetCachedObject(CacheSettingKey.Search, null, 0, "vw_search_report");
                }
				
				return r;
			}
			
			/// <summary>
			/// Requires the full column set including ObjectName, so no fallback lookup is made
			/// here.
			/// </summary>
			public Report Select(string report_sid) {
                return SelectReport(report_sid, false);
			}

            /// <summary>
            /// First tries the select that includes ObjectName. Only if that finds nothing and the
            /// flag is set does it repeat the select without ObjectName. A report found that way
            /// gets a warning sentence in ObjectName, which callers can show in place of the
            /// process name.
            /// </summary>
            public Report Select(string report_sid, bool bSuceedIfProcessDeleted) {

                Report o = SelectReport(report_sid, false);

                if (o == null && bSuceedIfProcessDeleted) {
                    o = SelectReport(report_sid, true);
                    if(o != null)
                        o.ObjectName = "Process has been deleted!  Please select a valid process before continuing.";
                }

                return o;
            }

			/// <summary>
			/// Selects one report by SID. The two column lists differ only in ObjectName. Returns
			/// null when no row maps; otherwise it copies the token into the report.
			/// </summary>
			private Report SelectReport(string report_sid, bool bNoProcessInfo){
				
				QueryGenerator query = new QueryGenerator(_token, true);
				query.UseObjectAliases = true;
				List<Filter> filterList = new List<Filter>();
				filterList.Add(new Filter{Field = "SID", 
						Data = new FilterData{Comparison = "eq", Value = report_sid}});

                if (!bNoProcessInfo)
				    query.CreateSelectStatement("Report",
							filterList, new [] {"SID", "ID", "Name", "Description", "CategorySID", "CategoryName", "ObjectType",
                                "ObjectSID", "ReportType", "DataType", "CreatedByName", "CreatedDate", "ModifiedByName", "ModifiedDate", "ObjectName", "OptionsBMask", "File"});
                else
                    query.CreateSelectStatement("Report",
                            filterList, new[] {"SID", "ID", "Name", "Description", "CategorySID", "CategoryName", "ObjectType",
                                "ObjectSID", "ReportType", "DataType", "CreatedByName", "CreatedDate", "ModifiedByName", "ModifiedDate", "OptionsBMask", "File"});

				var dt = query.ExecuteQuery(QueryReturnType.DataTable) as DataTable;
				Report report = query.MapDataToObjects(dt, typeof(Report), null) as Report;

                if (report != null)
                    report._token = _token;

				return report;				
			}
			
			/// <summary>
			/// Reads the source XML first, through GetReportFile with the current
			/// OverrideObjectType. It then inserts the new row, because SaveReportFile selects that
			/// row to find its ID and SID for the file name. Finally it writes the copied XML under
			/// the new report.
			/// </summary>
			public Report Copy(string srcReportSID, Report newReportObj)
			{
				XDocument reportFile = GetReportFile(srcReportSID);
				Report copiedReport = Insert(newReportObj);
				SaveReportFile(copiedReport.SID, reportFile);
				return copiedReport;
			}

			/// <summary>
			/// Uses OverrideObjectType as the object type. When that is null, report_sid is a
			/// report SID and the process folder is used.
			/// </summary>
			public XDocument GetReportFile(string report_sid) {
                return GetReportFile(report_sid, OverrideObjectType);
			}
			
			/// <summary>
			/// Resolves the storage path and a temporary local path for the report XML. It returns
			/// the stored document or, when none exists yet, creates one, persists it and returns
			/// it. Later calls for the same report therefore load the saved copy.
			/// </summary>
			public XDocument GetReportFile(string object_sid, string object_type) {
				
				string reportsLoc = null;
				string reportFile = null;
				XDocument reportDoc = null;
                string tempFile = null;

                // The process branch names the file <ID>_<SID>.xml. It selects the report row for
                // that, so the report must exist or rptFile.ID throws.
                if (object_type == null) {
                    var rptFile = Select(object_sid);
                    reportsLoc = StoragePathCombine(ReportsInstancePath, "process");
                    if (!UseCloudFiles && !Directory.Exists(reportsLoc)) {
                        Directory.CreateDirectory(reportsLoc);
                    }

                    reportFile = StoragePathCombine(reportsLoc, rptFile.ID.ToString() + "_" + rptFile.SID + ".xml");

                    tempFile = Path.Combine(TempStoragePath, rptFile.ID.ToString() + "_" + rptFile.SID + ".xml");

                } else {
                    // Both values become path segments below. This rejects '.', '..' and names
                    // containing characters the platform forbids in file names, before anything is
                    // combined.
                    EnsurePlainFileName(object_type, "object_type");
                    EnsurePlainFileName(object_sid, "object_sid");
                    reportsLoc = StoragePathCombine(ReportsInstancePath, object_type.ToLowerInvariant());
                    // Local directories are created only when cloud storage is off; with cloud
                    // files, StoragePathCombine paths are not local folders.
                    if (!UseCloudFiles && !Directory.Exists(reportsLoc)) {
                        Directory.CreateDirectory(reportsLoc);
                    }

                    reportFile = StoragePathCombine(reportsLoc, object_sid + ".xml");

                    tempFile = Path.Combine(TempStoragePath, object_sid + ".xml");

                }
				
				// Check Storage
                if (!FileExists(reportFile)) {
					//Load Template since it doesn't exist yet
                    if (object_type != null && File.Exists(Path.Combine(_reportingPath, "templates", object_type.ToLowerInvariant() + ".xml"))) {
                        // A template named after the lowercased object type wins over the built-in
                        // skeleton. The process branch has a null type and so always gets the
                        // skeleton.
                        reportDoc = XDocument.Load(Path.Combine(_reportingPath, "templates", object_type.ToLowerInvariant() + ".xml"));
					} else {
						//Create Basic Report File
						reportDoc = new XDocument(
						new XElement("report",
						new XElement("columns"),
						new XElement("filters"),
						new XElement("query"),
						new XElement("limits", new XElement("DateRange", 30), new XElement("UserFilter", "No"), new XElement("PageSize", 10))));
					}

                    // The new document is written to a local temporary file, copied into storage
                    // and the temporary file deleted. This is how a freshly created definition is
                    // persisted before it is returned.
                    reportDoc.Save(tempFile);
                    SaveFileToStorage(tempFile, reportFile);
                    File.Delete(tempFile);
				} else {
					// An existing file is loaded and returned without checking its sections. The
					// List and Save methods assume report, columns, filters and limits elements
					// exist.
					reportDoc = LoadXDoc(reportFile);
				}

				return reportDoc;				
			}
			
			/// <summary>
			/// Always writes to the process folder as &lt;ID&gt;_&lt;SID&gt;.xml, looked up from
			/// the report row, whichever folder GetReportFile read from. It then calls Update with
			/// no property names and stamps the modification by the token's user.
			/// </summary>
			public void SaveReportFile(string report_sid, XDocument reportDoc) {
				Report rptFile = Select(report_sid);
				string reportsLoc = StoragePathCombine(ReportsInstancePath, "process");

				if (!UseCloudFiles && !Directory.Exists(reportsLoc)){
					Directory.CreateDirectory(reportsLoc);
				}
				
				string reportFile = StoragePathCombine(reportsLoc, rptFile.ID.ToString() + "_" + rptFile.SID + ".xml");
				SaveXDoc(reportDoc, report_sid, reportFile);
				Update(rptFile, null);
				
				SetModified("Report", report_sid, _token.UserID);
			}

			/// <summary>
			/// Replaces the whole columns section with the given list, in its order. RemoveAll also
			/// drops any attributes of the columns element. Each conditional expression yields null
			/// for an empty value, and XElement ignores null content, so empty settings are simply
			/// not written.
			/// </summary>
			public void SaveReportColumns(string report_sid, IEnumerable<ReportColumn> columns) {
				XDocument reportDoc = GetReportFile(report_sid);
				reportDoc.Element("report").Element("columns").RemoveAll();
				reportDoc.Element("report").Element("columns").Add(
						from c in columns
						select 
						new XElement("column",
							new XElement("mapping_val", c.MappingVal),
							new XElement("mapping_text", c.MappingText), 
							(!string.IsNullOrEmpty(c.Alias) ? new XAttribute("alias", c.Alias) : null),
							(!string.IsNullOrEmpty(c.Width) ? new XAttribute("width", c.Width) : null),
							(!string.IsNullOrEmpty(c.Sort) ? new XAttribute("sort", c.Sort) : null),
							(!string.IsNullOrEmpty(c.Sortable) ?new XAttribute("sortable", c.Sortable) : null),
							(!string.IsNullOrEmpty(c.Format) ? new XAttribute("format", c.Format) : null),
			                (!string.IsNullOrEmpty(c.Aggregate) ? new XAttribute("aggregate", c.Aggregate) : null),
                            (!string.IsNullOrEmpty(c.ChartOption) ? new XAttribute("chartoption", c.ChartOption) : null))
					);
				SaveReportFile(report_sid, reportDoc);	
			}

			/// <summary>
			/// Replaces the filters section. Operator must be non-null, because XAttribute rejects
			/// a null value. Conjunction falls back to AND, and Value, Text and Expose become child
			/// elements only when non-empty.
			/// </summary>
			public void SaveReportFilters(string report_sid, IEnumerable<ReportFilter> filters) {
				XDocument reportDoc = GetReportFile(report_sid);
				reportDoc.Element("report").Element("filters").RemoveAll();
                reportDoc.Element("report").Element("filters").Add(
						from c in filters
						select 
						new XElement("filter",
							new XElement("mapping_val", c.MappingVal),
							new XElement("mapping_text", c.MappingText), 
							new XAttribute("operator", c.Operator), 
							new XAttribute("conjunction", String.IsNullOrEmpty(c.Conjunction)?"AND":c.Conjunction),
							(!string.IsNullOrEmpty(c.Alias) ? new XAttribute("alias", c.Alias) : null),
							(!string.IsNullOrEmpty(c.GroupStart) ? new XAttribute("group_start", c.GroupStart) : null),
							(!string.IsNullOrEmpty(c.GroupEnd) ? new XAttribute("group_end", c.GroupEnd) : null),
							(!string.IsNullOrEmpty(c.Value) ? new XElement("value", c.Value) : null),
							(!string.IsNullOrEmpty(c.Text) ? new XElement("text", c.Text) : null),
							(!string.IsNullOrEmpty(c.Expose) ? new XElement("expose", c.Expose) : null)
							)
					);
				SaveReportFile(report_sid, reportDoc);
			}

			/// <summary>
			/// Each pair is [element name, content]. The first entry must be a valid XML name
			/// string. Limits missing from the new set vanish, so GenerateReportQuery then uses its
			/// own defaults, such as 30 days and page size 10.
			/// </summary>
			public void SaveReportLimits(string report_sid, IEnumerable<object[]> limits) {
				XDocument reportDoc = GetReportFile(report_sid);
				reportDoc.Element("report").Element("limits").RemoveAll();
                reportDoc.Element("report").Element("limits").Add(
						from l in limits
						select 
						new XElement(l[0] as string, l[1])
					);
				SaveReportFile(report_sid, reportDoc);
			}
			
			/// <summary>
			/// Adds the chartoptions section first when the file has none, since the skeleton does
			/// not contain one; then replaces its children with the given name/value pairs.
			/// </summary>
			public void SaveReportChartOtions(string report_sid, IEnumerable<object[]> chartOptions) {
				XDocument reportDoc = GetReportFile(report_sid);
				if (reportDoc.Element("report").Element("chartoptions") == null) {
                    reportDoc.Element("report").Add(new XElement("chartoptions"));
				}
				reportDoc.Element("report").Element("chartoptions").RemoveAll();
                reportDoc.Element("report").Element("chartoptions").Add(
						from l in chartOptions
						select 
						new XElement(l[0] as string, l[1])
					);
				SaveReportFile(report_sid, reportDoc);
			}
			
			/// <summary>
			/// Adds a parameters section when missing, then writes one parameter element per entry.
			/// The expose element is written only when Expose is non-empty.
			/// </summary>
			public void SaveReportParameters(string report_sid, IEnumerable<ReportParameter> filters) {
				XDocument reportDoc = GetReportFile(report_sid);
				if (reportDoc.Element("report").Element("parameters") == null) {
                    reportDoc.Element("report").Add(new XElement("parameters"));
				}
				reportDoc.Element("report").Element("parameters").RemoveAll();
                reportDoc.Element("report").Element("parameters").Add(
						from c in filters
						select 
						new XElement("parameter",
							new XElement("parameter_name", c.ParameterName),
							new XElement("default_value", c.DefaultValue),
							new XElement("data_type", c.DataType),
							(!string.IsNullOrEmpty(c.Expose) ? new XElement("expose", c.Expose) : null)
							)
					);
				SaveReportFile(report_sid, reportDoc);
			}
			
			/// <summary>
			/// Stores [name, value] pairs. For a Custom report, GenerateReportQuery later reads
			/// Query and CommandType by key and fails without them; optionally it also reads
			/// DatabaseConnectionSID, ProviderName and ConnStr.
			/// </summary>
			public void SaveReportQueryConfig(string report_sid, IEnumerable<object[]> queryConfigProperties) {
				XDocument reportDoc = GetReportFile(report_sid);
				if (reportDoc.Element("report").Element("query") == null) {
					reportDoc.Element("report").Add(new XElement("query"));
				}
				reportDoc.Element("report").Element("query").RemoveAll();
				reportDoc.Element("report").Element("query").Add(
						from q in queryConfigProperties
						select
						new XElement(q[0] as string, q[1])
					);
				SaveReportFile(report_sid, reportDoc);
			}

            /// <summary>
            /// Returns the saved columns, or an empty array when none are configured.
            /// </summary>
            public ReportColumn[] ListReportColumns(string report_sid)
            {
                return ListReportColumns(report_sid, false);
            }

            /// <summary>
            /// Derives column definitions from the result of the report's own custom query. It
            /// clears the saved columns while the query runs so the header row keeps raw database
            /// names. It returns the derived columns without saving them and always restores the
            /// previous columns afterwards.
            /// </summary>
            public ReportColumn[] AutoGenerateReportColumns(string report_sid)
            {
                var reportDoc = GetReportFile(report_sid);
                // clear current columns
				List<ReportColumn> returnColumns = new List<ReportColumn>();
                // The current columns are captured before clearing so the finally block can put
                // them back.
                var currColumns = ListReportColumns(report_sid);
				// With no saved columns, GenerateReportQuery marks every column hidden but does
				// not replace header names with aliases, so the names read below are the query's
				// own.
				this.SaveReportColumns(report_sid, returnColumns);
				
				try {
				// Only Custom reports with a query section holding a Query element are queried.
				// Any other report returns an empty array after the save and restore.
				if (this.Select(report_sid).ReportType == ReportType.Custom && 
				    reportDoc.Element("report").Element("query") != null && 
				    reportDoc.Element("report").Element("query").Element("Query") != null){
					// Page 0 with count 1 fetches one row at most. Passing total 1 keeps the count
					// argument as given. Only the header row and the column types are used.
					var dataParameters = this.GenerateReportQuery(report_sid, 0, 1, new List<Filter>(), 1);
					if (dataParameters.Items.Count() > 0){
	                    // The first item is the header row, because the container is built with
	                    // column headers.
	                    List<string> columnNames = dataParameters.Items.First().Select(c => c as string).ToList();
	                    int iColIndex = 0;
	                    columnNames.ForEach(cn => {
							// A first column named r is the injected row number and produces no
							// report column. iColIndex still advances, so the column type lookup
							// below stays aligned with the names.
							if (iColIndex == 0 && cn == "r"){
								//do nothing since we are injecting row number
							} else {
								ReportColumn rc = new ReportColumn();
								// Underscores become spaces and the words are title-cased in
								// invariant culture; for example, order_date becomes the alias
								// Order Date.
								rc.Alias = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(cn.Replace("_", " ").ToLower());
								rc.MappingText = cn;
								rc.MappingVal = cn;
								rc.Format = DiscreteFunctions.ParseDbType(dataParameters.ColumnDataTypes[iColIndex] as string).ToString();
								// The parsed type is reduced to the four formats the report uses:
								// DateTime becomes Date, Guid becomes String, String stays, and
								// every other type becomes Number.
								if (rc.Format == "DateTime"){
									rc.Format = "Date";
								} else if (rc.Format == "Guid"){
									rc.Format = "String";
								} else if (rc.Format != "String"){
									rc.Format = "Number";
								}
								
								returnColumns.Add(rc);
							}
							iColIndex++;
						});
					}
				}
				
				} finally {
				// Runs even when the query throws, so a failed generation never leaves the report
				// with its columns cleared.
				this.SaveReportColumns(report_sid, currColumns);
				}
				
				return returnColumns.ToArray();
			}

            /// <summary>
            /// Reads each column element back into a ReportColumn. Missing attributes or elements
            /// become null through the explicit string casts. bForRuntime only skips the count
            /// check; with no columns both branches yield an empty array.
            /// </summary>
            public ReportColumn[] ListReportColumns(string report_sid, bool bForRuntime)
            {
                XDocument reportDoc = GetReportFile(report_sid);

                if (bForRuntime || reportDoc.Element("report").Element("columns").Elements().Count() > 0) {
                    return (
                        from e in reportDoc.Element("report").Element("columns").Elements()
                        select
                        new ReportColumn{
                            MappingText = (string)e.Element("mapping_text"),
                            MappingVal = (string)e.Element("mapping_val"),
                            Aggregate = (string)e.Attribute("aggregate"),
                            Alias = (string)e.Attribute("alias"),
                            Format = (string)e.Attribute("format"),
                            Sort = (string)e.Attribute("sort"),
                            Sortable = (string)e.Attribute("sortable"),
                            Width = (string)e.Attribute("width"),
                            ChartOption = (string)e.Attribute("chartoption")
                        }
                    ).ToArray();
                } else {
                    List<ReportColumn> rcList = new List<ReportColumn>();
                    return rcList.ToArray();
                }
            }

            /// <summary>
            /// Reads the filters section in stored order. That order is the order in which
            /// GenerateReportQuery applies conjunctions and groups.
            /// </summary>
            public ReportFilter[] ListReportFilters(string report_sid)
            {
                XDocument reportDoc = GetReportFile(report_sid);

                return (
                    from e in reportDoc.Element("report").Element("filters").Elements()
                    select
                    new ReportFilter{
                        MappingText = (string)e.Element("mapping_text"),
                        MappingVal = (string)e.Element("mapping_val"),
                        Alias = (string)e.Attribute("alias"),
                        Operator = (string)e.Attribute("operator"),
                        Conjunction = (string)e.Attribute("conjunction"),
			            GroupStart = (string)e.Attribute("group_start"),
						GroupEnd = (string)e.Attribute("group_end"),
                        Value = (string)e.Element("value"),
                        Text = (string)e.Element("text"),
                        Expose = (string)e.Element("expose")
                    }
                ).ToArray();
            }
			
			/// <summary>
			/// Returns an empty array rather than null when the file has no parameters section.
			/// </summary>
			public ReportParameter[] ListReportParameters(string report_sid)
            {
                XDocument reportDoc = GetReportFile(report_sid);

				if (reportDoc.Element("report").Element("parameters") != null) {
	                return (
	                    from e in reportDoc.Element("report").Element("parameters").Elements()
	                    select
	                    new ReportParameter{
	                        ParameterName = (string)e.Element("parameter_name"),
	                        DataType = (string)e.Element("data_type"),
	                        DefaultValue = (string)e.Element("default_value"),
							Expose = (string)e.Element("expose")
	                    }
	                ).ToArray();
				} else {
					return new ReportParameter[0];
				}
            }

            /// <summary>
            /// Each limit comes back as [name, text value], so numbers such as DateRange stay
            /// strings and callers parse them.
            /// </summary>
            public object[][] ListReportLimits(string report_sid)
            {
                XDocument reportDoc = GetReportFile(report_sid);

                return (
                    from e in reportDoc.Element("report").Element("limits").Elements()
                    select
                    new object[] { e.Name.ToString(), e.Value}
                ).ToArray();
            }
			
			/// <summary>
			/// Returns an empty array when the section is absent. GenerateReportQuery then adds no
			/// chart options to its metadata.
			/// </summary>
			public object[][] ListReportChartOptions(string report_sid)
            {
                XDocument reportDoc = GetReportFile(report_sid);
				if (reportDoc.Element("report").Element("chartoptions") != null) {
					return (
						from e in reportDoc.Element("report").Element("chartoptions").Elements()
						select
						new object[] { e.Name.ToString(), e.Value}
					).ToArray();
				} else {
					return new object[0][];
				}
            }
			
			/// <summary>
			/// Same name/value shape as limits, read from the query section. GenerateReportQuery
			/// turns it into a dictionary keyed by element name.
			/// </summary>
			public object[][] GetReportQueryConfig(string report_sid)
            {
                XDocument reportDoc = GetReportFile(report_sid);
				if (reportDoc.Element("report").Element("query") != null) {
                    return (
                        from e in reportDoc.Element("report").Element("query").Elements()
                        select
                        new object[] { e.Name.ToString(), e.Value }
                    ).ToArray();
				} else {
					return new object[0][];
				}
			}
			
			/// <summary>
			/// Builds the input fields a caller must offer for a report. The result is a header row
			/// followed by one row per distinct Expose name: mapping, label, default value, text,
			/// operator, field type and an optional options string. The field type is chosen from
			/// the linked form question or task attribute. Parameters are used only when the report
			/// has no filters at all.
			/// </summary>
			public DataItemsContainer ListExposedFilters(string report_sid)
			{
				ReportFilter[] reportFilters = this.ListReportFilters(report_sid);
                ReportParameter[] reportParameters = this.ListReportParameters(report_sid);
                // Picks the limit named ExposeDateFilter only when its value is exactly Yes; it
                // adds a date range row at the end.
                object[] exposeDateFilter = ListReportLimits(report_sid).Where(o => (o[0] as string).Equals("ExposeDateFilter") && (o[1] as string).Equals("Yes")).FirstOrDefault();
                CollectionConverter collectionConverter = new CollectionConverter();
                // Matches text that starts with GUID-shaped hex groups, with or without dashes and
                // an optional opening brace or parenthesis. It is used to tell question SIDs apart
                // from other keys.
                Regex regexGuid = new Regex(@"^[{|\(]?[0-9a-fA-F]{8}[-]?([0-9a-fA-F]{4}[-]?){3}[0-9a-fA-F]{12}[\)|}]?");
	            Obvetro.Workflow.AppService.FormBuilder.Question.QuestionService questionService = new FormBuilder.Question.QuestionService(this._token);
	            Obvetro.Workflow.AppService.FormBuilder.QuestionChoice.QuestionChoiceService questionChoiceService = new FormBuilder.QuestionChoice.QuestionChoiceService(this._token);

                List<object[]> filtersList = new List<object[]>();

                // populate column headers //
                filtersList.Add(new object[] {"MappingVal","Expose","Value","Text","Operator","FieldType","Options"});

                // Deduplicates by Expose name, so when several filters share one name only the
                // first in stored order produces a row.
                List<string> renderedFilterNames = new List<string>();

                if (reportFilters.Length > 0) {
                    reportFilters.Where(f => !String.IsNullOrEmpty(f.Expose)).ToList().ForEach(f => {
                        if (!renderedFilterNames.Contains(f.Expose)) {
	                        string expressionParms = null;
                            string fieldType = "textfield";
                            // Task_Input mappings carry a question SID or a keyword in part 1. The
                            // question type decides the input widget.
                            if (f.MappingVal.StartsWith("Task_Input")) {
                                string[] sArrMappingValParts = f.MappingVal.Split(new char[] {Convert.ToChar("|")});
                                if (regexGuid.IsMatch(sArrMappingValParts[1])) {
		                            // Takes the first question returned for that SID; the question
		                            // must exist.
		                            var q = questionService.Select(sArrMappingValParts[1])[0];
									//Does the input exist as a question in any form as a multichoice type question?  e.g. MultiChoiceRadio, MultiChoiceCheckbox, MultiChoiceDropdown
									//If so, find the options and populate them into the filter after replacing combo filterbox with single select cobo (type = combo)
									if (q.QuestionType.ToString().StartsWith("MultiChoice")) {
			                            var choices = questionChoiceService.List(q.SID);
			                            var flatchoices = collectionConverter.ConvertCollectionToFlatArray(choices, false, "ChoiceValue", "ChoiceLabel").ToArray();
			                            // Builds an options array with an initial Any entry
			                            // holding null. For example, choices A/Alpha and B/Beta
			                            // give [[null,"(Any)"],["A","Alpha"],["B","Beta"]].
			                            expressionParms = @"[[null,""(Any)""]," + String.Join(",", flatchoices.Select(r => @"[""" + r[0].ToString() + @""",""" + r[1].ToString() + @"""]").ToArray()) + "]";
										//change question type from multiple select to single select
										fieldType = "combo";
									} else if (q.QuestionType == Obvetro.Workflow.AppService.FormBuilder.QuestionType.Date || q.QuestionType == Obvetro.Workflow.AppService.FormBuilder.QuestionType.Calendar) {
                                        // A range on a date question becomes a two-date span. The
                                        // operator is rewritten to range,gteq,lteq on this
                                        // in-memory filter only.
                                        if (f.Operator.ToLowerInvariant() == "range") {
                                            fieldType = "datespan";
                                            f.Operator = "range,gteq,lteq";
                                        } else {
                                            fieldType = "datefield";
                                        }
			                        } else if (q.QuestionType == Obvetro.Workflow.AppService.FormBuilder.QuestionType.ContactSearch || q.QuestionType == Obvetro.Workflow.AppService.FormBuilder.QuestionType.MultiContactSearch) {
				                        fieldType = "contactsearch";
			                        }
                                } else if (sArrMappingValParts[1] == "Milestone" || sArrMappingValParts[1] == "Approval") {
					                var taskAttributeService = new TaskAttributeService(this._token);
					                var options = taskAttributeService.List(sArrMappingValParts[2], null).Where(ta => ta.KeyID == sArrMappingValParts[1]).Select(ta => ta.Value).ToArray();
									// Starts with an empty choice; for example, values Done and
									// Open give ["","Done","Open"].
									expressionParms = @"[""""," + @"""" + String.Join(@""",""", options) + @"""]";
									fieldType = "combo";
			                    }
                            }	else {
				                // Any other mapping with a range operator is rendered as a date
				                // span as well.
				                if (f.Operator.ToLowerInvariant() == "range") {
                                    fieldType = "datespan";
                                    f.Operator = "range,gteq,lteq";
                                } 
			                }
				
                            // The row order must match the header row above: mapping, expose,
                            // value, text, operator, field type, options.
                            filtersList.Add(new object[] { f.MappingVal, f.Expose, f.Value, f.Text, f.Operator, fieldType, expressionParms});
                            renderedFilterNames.Add(f.Expose);
                        }
                    });
                } else if (reportParameters.Length > 0) {
                    reportParameters.Where (f => !String.IsNullOrEmpty (f.Expose)).ToList ().ForEach (delegate(ReportParameter f) {
                        if (!renderedFilterNames.Contains (f.Expose)) {
                            string fieldType = "textfield";
                            if (f.DataType == "DateTime") {
                                fieldType = "datefield";
                            }
                            // Parameters always use eq. Expose serves as both label and text, and
                            // DefaultValue is the initial value.
                            filtersList.Add (new object[] { f.ParameterName, f.Expose, f.DefaultValue, f.Expose, "eq", fieldType, null});
                            renderedFilterNames.Add (f.Expose);
                        }
                    });
                }

                if (exposeDateFilter != null) {
                    // The caller sends this back as an ExposeDateFilter filter, which
                    // GenerateReportQuery intersects with the report's own date limits.
                    filtersList.Add (new object[] { "ExposeDateFilter", "Date Range", null, null, "range,gteq,lteq", "datespan" });
                }

                // return
                return new DataItemsContainer {
                    ColumnHeaders = true,
                    Items = filtersList
                };
			}
			
			/// <summary>
			/// Convenience overload without a user sort column or direction.
			/// </summary>
			public DataItemsContainer GenerateReportQuery(string report_sid, int page, int count, List<Filter> filterList, int total) {
				return this.GenerateReportQuery(report_sid, page, count, null, null, filterList, total);
			}
			
			/// <summary>
			/// Appends one select entry. Entries are either a plain property name or an object[]
			/// whose first item names a match or value kind that QueryGenerator expands.
			/// </summary>
			public void UpdateAliases(List<object> aliases, object aliasToAdd){
				aliases.Add(aliasToAdd);
			}
			
			
			/// <summary>
			/// Turns one stored report filter into query pieces and advances filterCnt. An exposed
			/// filter first takes its value and possibly its operator from a runtime Filter.
			/// Match-style mappings add a computed FILTER_n column to innerSelectAliases and an
			/// outer FILTER_n = 1 test carrying the filter's conjunction and parentheses. Plain
			/// properties go into innerFilters, or into the outer select when OR groupings mix
			/// plain and match filters.
			/// </summary>
			private void ProcessReportFilter(Report rep, ReportFilter f, List<Filter> filterList, List<ReportFilter> reportFilters, List<object> innerSelectAliases, bool bAcrossVersions, Regex regexGuid, ref int filterCnt, List<Filter> outerFilters, List<Filter> innerFilters, string provider, string objectType, bool bOrGroupingsExist){
				
				// Part 0 is the prefix that chooses the case below; parts 1 and 2 are read per
				// case, so a mapping needs as many parts as its case reads.
				string[] sArrMappingValParts = f.MappingVal.Split(new char[] {Convert.ToChar("|")});
                string prefix = sArrMappingValParts[0] as string;

		        // Exposed filters are resolved to one runtime Filter in several steps. First by
		        // ParamName and operator, then by Field and operator, then through the first
		        // report filter sharing this Expose. MatchExpose records which mappings have
		        // already taken each runtime filter.
		        if (!string.IsNullOrEmpty(f.Expose)) {
                    Filter filter = filterList.Where(fl => 
                            !string.IsNullOrEmpty(fl.ParamName) && fl.ParamName.Equals(f.Expose, StringComparison.OrdinalIgnoreCase) && 
                            fl.Data.Comparison.Equals(f.Operator, StringComparison.OrdinalIgnoreCase)
                        ).FirstOrDefault();
                    if (filter == null)
                        filter = filterList.Where(fl => fl.Field.Equals(f.MappingVal) && fl.Data.Comparison.Equals(f.Operator, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                    if (filter == null) {
                        // When called from GenerateReportQuery, the list passed in contains f
                        // itself, so this search always finds at least f.
                        ReportFilter matchReportFilter = reportFilters.Where(rf => rf.Expose == f.Expose).First();
                        // Excluding runtime filters already claimed for this mapping is what
                        // splits a range pair. Trace: two stored range filters on mapping M and
                        // runtime filters M gteq a and M lteq b. Neither matches range, so the
                        // first stored filter claims the gteq one. Since that one now lists M, the
                        // cloned second filter claims the lteq one.
                        filter = filterList.Where(fl => fl.Field.Equals(matchReportFilter.MappingVal) && fl.Data.Comparison.Equals(matchReportFilter.Operator, StringComparison.OrdinalIgnoreCase) && !fl.MatchExpose.Contains(matchReportFilter.MappingVal)).FirstOrDefault();

                        if (filter == null) {
                            filter = filterList.Where(fl => fl.Field.Equals(matchReportFilter.MappingVal) && !fl.MatchExpose.Contains(matchReportFilter.MappingVal)).FirstOrDefault();
                            if (filter == null)
                                filter = filterList.Where(fl => fl.Field.Equals(matchReportFilter.MappingVal) && fl.Data.Comparison.Equals(matchReportFilter.Operator, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        }

                        // With no runtime value the exposed filter is skipped entirely, and
                        // filterCnt is not advanced.
                        if (filter == null)
                            return;
                        else
                            filter.MatchExpose.Add(matchReportFilter.MappingVal);
                    } else
                        filter.MatchExpose.Add(f.MappingVal);

                    // The stored operator range is replaced by the runtime comparison, such as
                    // gteq or lteq, so the pair above becomes two bounds.
                    f.Value = filter.Data.Value;
					if (f.Operator.ToLowerInvariant() == "range") {
						f.Operator = filter.Data.Comparison;
					}
                }

                // Text operators become pattern values. With value abc, contains gives %abc%,
                // begins_with gives abc% and ends_with gives %abc; those two also become contains.
                // not_contains gives %abc%.
                switch (f.Operator.ToLowerInvariant()) {
	                case "contains":
	                    f.Value = "%" + f.Value + "%";
	                    break;
	                case "begins_with":
	                    f.Value = f.Value + "%";
	                    f.Operator = "contains";
	                    break;
	                case "ends_with":
	                    f.Value = "%" + f.Value;
	                    f.Operator = "contains";
	                    break;
	                case "not_contains":
	                    f.Value = "%" + f.Value + "%";
	                    f.Operator = "not_contains";
	                    break;
	            }

                switch (prefix) {
	                case ReportMappingKey.TaskInput:
	                case ReportMappingKey.TaskIterationInput:
	                    // A range on task input means the last N days. For example, value 7
	                    // becomes the UTC date seven days back with operator gteq, and a second lt
	                    // condition on tomorrow's local date is added below.
	                    bool bSetupDateRange = false;
	                    if (f.Operator.ToLowerInvariant() == "range") {
	                        bSetupDateRange = true;
	                        f.Value = DateTime.UtcNow.AddDays(-int.Parse(f.Value)).ToString("yyyy-MM-dd");
	                        f.Operator = "gteq";
                        }
                        // Across versions the version-specific column is matched. When part 1 is
                        // not GUID-shaped it is a task property key rather than a field SID, so
                        // the prop_task columns are used.
                        string propFilterCol = bAcrossVersions ? "sid_version" : "sid";
                        if (!regexGuid.IsMatch(sArrMappingValParts[1])) {
	                        propFilterCol = propFilterCol == "sid_version" ? "prop_task_version" : "prop_task";
                        }

                        // Entry layout: match kind, part 2, part 1, match column, operator, value
                        // and the FILTER_n column name that the outer filter tests.
                        this.UpdateAliases(
                            innerSelectAliases,
                            new object[] {
	                            prefix==ReportMappingKey.TaskInput?"DataValueMatch":"DataIterationMatch",
	                            sArrMappingValParts[2],
	                            sArrMappingValParts[1],
	                            propFilterCol,
	                            f.Operator.ToLowerInvariant(),
	                            f.Value,
                                "FILTER_" + filterCnt.ToString()
                            }
                        );
                        // The inner derived table exposes FILTER_n as an int, and this outer
                        // filter keeps rows where it is 1. The user's conjunction and parentheses
                        // live here rather than in the inner query.
                        outerFilters.Add (new Filter {
	                            Field = "FILTER_" + filterCnt.ToString(),
	                            Data = new FilterData{ Comparison = "eq", Type = "int", Value = "1"},
	                            Conjunction = f.Conjunction.ToLowerInvariant(),
	                            GroupStart = f.GroupStart,
	                            GroupEnd = f.GroupEnd,
	                            Mapping = new FieldMapping{TableAlias="derived", ColumnName="FILTER_" + filterCnt.ToString(), DbType=DbType.Int32}
	                        }
                        	);
                        // Adds the upper bound as the next FILTER column and wraps both in
                        // parentheses. The first filter gains an opening parenthesis and gives up
                        // its GroupEnd, and the second receives that GroupEnd plus a closing one.
                        // With no user grouping that gives (FILTER_n = 1 AND FILTER_n+1 = 1).
                        if (bSetupDateRange) {
	                        filterCnt++;
	                        innerSelectAliases.Add(new object[] {
                                prefix==ReportMappingKey.TaskInput?"DataValueMatch":"DataIterationMatch",
                                sArrMappingValParts[2],
                                sArrMappingValParts[1],
                                propFilterCol,
                                "lt",
                                DateTime.Now.AddDays(1).ToString("yyyy-MM-dd"),
                                "FILTER_" + filterCnt.ToString()
                            });
                            outerFilters.Last().GroupStart += "(";
                            string sGrpEnd = outerFilters.Last().GroupEnd;
                            outerFilters.Last().GroupEnd = null;
		                    outerFilters.Add (new Filter {
	                            Field = "FILTER_" + filterCnt.ToString(),
	                            Data = new FilterData{ Comparison = "eq", Type = "int", Value = "1"},
	                            Conjunction = "AND",
	                            GroupStart = "",
	                            GroupEnd = sGrpEnd + ")",
	                            Mapping = new FieldMapping{TableAlias="derived", ColumnName="FILTER_" + filterCnt.ToString(), DbType=DbType.Int32}
	                        }
                        	);
	                    }
	                    break;
	                case ReportMappingKey.AnyData:
	                    // Part 1 has the form key=value. The key is lowercased and the value
	                    // stripped of quotes and braces; for example, Ab="{x}" gives key ab and
	                    // value x. A part without '=' throws here.
	                    var dataSID = sArrMappingValParts[1].Split('=')[0].ToLowerInvariant();
	                    var dataVal = sArrMappingValParts[1].Split('=')[1].Replace("\"", "").Replace("{", "").Replace("}", "");
	                    this.UpdateAliases(
                            innerSelectAliases,
                            new object[] {
	                            "AnyDataValueMatch",
	                            dataVal,
	                            dataSID,
	                            f.Operator.ToLowerInvariant(),
	                            f.Value,
                                "FILTER_" + filterCnt.ToString()
                            }
                        );
                        outerFilters.Add (new Filter {
	                            Field = "FILTER_" + filterCnt.ToString(),
	                            Data = new FilterData{ Comparison = "eq", Type = "int", Value = "1"},
	                            Conjunction = f.Conjunction.ToLowerInvariant(),
	                            GroupStart = f.GroupStart,
	                            GroupEnd = f.GroupEnd,
	                            Mapping = new FieldMapping{TableAlias="derived", ColumnName="FILTER_" + filterCnt.ToString(), DbType=DbType.Int32}
	                        }
                        	);
	                    break;
	                // Requester and Client use an empty GUID, formatted for the provider, in the
	                // task slot, and part 1 names the user property.
	                case "Requester":
	                case "Client":
	                    this.UpdateAliases(
                            innerSelectAliases,
                            new object[] {
	                            "RequestUserMatch",
	                            prefix,
	                            FormatGuidString(Guid.Empty.ToString(), provider),
	                            sArrMappingValParts[1],
	                            f.Operator.ToLowerInvariant(),
	                            f.Value,
                                "FILTER_" + filterCnt.ToString()
                            }
                        );
                        outerFilters.Add (new Filter {
	                            Field = "FILTER_" + filterCnt.ToString(),
	                            Data = new FilterData{ Comparison = "eq", Type = "int", Value = "1"},
	                            Conjunction = f.Conjunction.ToLowerInvariant(),
	                            GroupStart = f.GroupStart,
	                            GroupEnd = f.GroupEnd,
	                            Mapping = new FieldMapping{TableAlias="derived", ColumnName="FILTER_" + filterCnt.ToString(), DbType=DbType.Int32}
	                        }
                        	);
	                    break;
	                case ReportMappingKey.TaskRecipient:
	                case ReportMappingKey.TaskCompleter:
	                    // Task-level reports also restrict the inner rows to the task in part 2
	                    // and match against that task's users, using Completed for completers.
	                    // Request-level reports instead match the request's Recipient or Completer
	                    // users of that task.
	                    if (rep.DataType == ReportDataType.Task) {
		                    
		                    innerFilters.Add(new Filter{
			                    Field = "TaskSID",
			                    Data = new FilterData{Comparison = "eq", Type = "guid", Value = sArrMappingValParts[2]},
			                    Conjunction = String.IsNullOrEmpty(f.Conjunction)?"AND":f.Conjunction,
			                    GroupStart = f.GroupStart,
			                    GroupEnd = f.GroupEnd
		                    });
		                    
		                    this.UpdateAliases(
	                            innerSelectAliases,
	                            new object[] {
		                            "TaskUserMatch",
		                            FormatGuidString(sArrMappingValParts[2], provider),
		                            prefix==ReportMappingKey.TaskRecipient?"":"Completed",
		                            sArrMappingValParts[1],
		                            f.Operator.ToLowerInvariant(),
		                            f.Value,
	                                "FILTER_" + filterCnt.ToString()
	                            }
	                        );
	                        outerFilters.Add (new Filter {
		                            Field = "FILTER_" + filterCnt.ToString(),
		                            Data = new FilterData{ Comparison = "eq", Type = "int", Value = "1"},
		                            Conjunction = f.Conjunction.ToLowerInvariant(),
		                            GroupStart = f.GroupStart,
		                            GroupEnd = f.GroupEnd,
		                            Mapping = new FieldMapping{TableAlias="derived", ColumnName="FILTER_" + filterCnt.ToString(), DbType=DbType.Int32}
		                        }
	                        );
	                    } else {
		                    this.UpdateAliases(
	                            innerSelectAliases,
	                            new object[] {
		                            "RequestUserMatch",
		                            prefix==ReportMappingKey.TaskRecipient?"Recipient":"Completer",
		                            FormatGuidString(sArrMappingValParts[2], provider),
		                            sArrMappingValParts[1],
		                            f.Operator.ToLowerInvariant(),
		                            f.Value,
	                                "FILTER_" + filterCnt.ToString()
	                            }
	                        );
	                        outerFilters.Add (new Filter {
		                            Field = "FILTER_" + filterCnt.ToString(),
		                            Data = new FilterData{ Comparison = "eq", Type = "int", Value = "1"},
		                            Conjunction = f.Conjunction.ToLowerInvariant(),
		                            GroupStart = f.GroupStart,
		                            GroupEnd = f.GroupEnd,
		                            Mapping = new FieldMapping{TableAlias="derived", ColumnName="FILTER_" + filterCnt.ToString(), DbType=DbType.Int32}
		                        }
	                        );
	                    }
	                    break;
	                case ReportMappingKey.TaskIteration:
	                case ReportMappingKey.Task:
	                    //huge assumption here... date columns will ALWAYS have date string in alias
	                    var taskProp = sArrMappingValParts[1].ToLowerInvariant();
	                    var taskAlias = "TaskMatch";
	                    if (prefix == ReportMappingKey.TaskIteration) {
							taskAlias = taskProp.ToLowerInvariant().IndexOf("date") != -1 ? "DateIterationMatch" : "TaskIterationMatch";
	                    } else if (bAcrossVersions) {
							taskProp += "_version";
						}
	                    this.UpdateAliases(
                            innerSelectAliases,
                            new object[] {
	                            taskAlias,
	                            FormatGuidString(sArrMappingValParts[2], provider),
	                            taskProp,
	                            f.Operator.ToLowerInvariant(),
	                            f.Value,
                                "FILTER_" + filterCnt.ToString()
                            }
                        );
                        outerFilters.Add (new Filter {
	                            Field = "FILTER_" + filterCnt.ToString(),
	                            Data = new FilterData{ Comparison = "eq", Type = "int", Value = "1"},
	                            Conjunction = f.Conjunction.ToLowerInvariant(),
	                            GroupStart = f.GroupStart,
	                            GroupEnd = f.GroupEnd,
	                            Mapping = new FieldMapping{TableAlias="derived", ColumnName="FILTER_" + filterCnt.ToString(), DbType=DbType.Int32}
	                        }
                        	);
	                    break;
	                case ReportMappingKey.TaskState:
						// Part 1 is the task identifier here; the property matched is the task
						// state, versioned when several process versions are queried.
						var taskStateProp = "taskstate";
	                    if (bAcrossVersions) {
							taskStateProp += "_version";
						}
	                    this.UpdateAliases(
                            innerSelectAliases,
                            new object[] {
	                            "TaskMatch",
	                            FormatGuidString(sArrMappingValParts[1], provider),
	                            taskStateProp,
	                            f.Operator.ToLowerInvariant(),
	                            f.Value,
                                "FILTER_" + filterCnt.ToString()
                            }
                        );
                        outerFilters.Add (new Filter {
	                            Field = "FILTER_" + filterCnt.ToString(),
	                            Data = new FilterData{ Comparison = "eq", Type = "int", Value = "1"},
	                            Conjunction = f.Conjunction.ToLowerInvariant(),
	                            GroupStart = f.GroupStart,
	                            GroupEnd = f.GroupEnd,
	                            Mapping = new FieldMapping{TableAlias="derived", ColumnName="FILTER_" + filterCnt.ToString(), DbType=DbType.Int32}
	                        }
                        	);
	                    break;
	                case ReportMappingKey.CurrentTask:
	                	var currTaskProp = sArrMappingValParts[1].ToLowerInvariant();
	                	// Looks up how the current-task property maps onto the queried object. The
	                	// mapping decides between a computed match column and a plain inner
	                	// filter.
	                	var compTaskFieldMapping = FieldMapper.GetMatch(objectType, currTaskProp);
	                	
	                	if (compTaskFieldMapping != null) {
		                	
		                	// Computed mappings that are not date differences and not Iteration
		                	// are matched in the derived table. Everything else is filtered
		                	// directly on the inner query, with Iteration renamed to
		                	// IterationFilter.
		                	if (compTaskFieldMapping.IsComputed && compTaskFieldMapping.ColumnName.IndexOf("fn_datediff") == -1 && currTaskProp.ToLowerInvariant() != "iteration") {
			                    this.UpdateAliases(
	                            innerSelectAliases,
	                            new object[] {
		                            "CurrentTaskMatch",
		                            currTaskProp,
		                            f.Operator.ToLowerInvariant(),
		                            f.Value,
	                                "FILTER_" + filterCnt.ToString()
	                            }
	                        );
	                        outerFilters.Add (new Filter {
		                            Field = "FILTER_" + filterCnt.ToString(),
		                            Data = new FilterData{ Comparison = "eq", Type = "int", Value = "1"},
		                            Conjunction = f.Conjunction.ToLowerInvariant(),
		                            GroupStart = f.GroupStart,
		                            GroupEnd = f.GroupEnd,
		                            Mapping = new FieldMapping{TableAlias="derived", ColumnName="FILTER_" + filterCnt.ToString(), DbType=DbType.Int32}
		                        }
	                        );
	                      	} else {
	                        	innerFilters.Add(new Filter {
	                            	Field = (currTaskProp=="iteration")?"IterationFilter":currTaskProp,
	                            	GroupStart = f.GroupStart,
	                            	Data = new FilterData{Comparison = f.Operator.ToLowerInvariant(), Value = f.Value},
		                            Conjunction = f.Conjunction,
		                            GroupEnd = f.GroupEnd
		                        });
	                        }
	                	} else {
		                    // Properties with no field mapping are still matched through a
		                    // CurrentTaskMatch column.
		                    this.UpdateAliases(
                            innerSelectAliases,
                            new object[] {
	                            "CurrentTaskMatch",
	                            currTaskProp,
	                            f.Operator.ToLowerInvariant(),
	                            f.Value,
                                "FILTER_" + filterCnt.ToString()
                            }
                        );
                        outerFilters.Add (new Filter {
	                            Field = "FILTER_" + filterCnt.ToString(),
	                            Data = new FilterData{ Comparison = "eq", Type = "int", Value = "1"},
	                            Conjunction = f.Conjunction.ToLowerInvariant(),
	                            GroupStart = f.GroupStart,
	                            GroupEnd = f.GroupEnd,
	                            Mapping = new FieldMapping{TableAlias="derived", ColumnName="FILTER_" + filterCnt.ToString(), DbType=DbType.Int32}
	                        }
                        	);
                        }
	                    break;
	                default:
						// Plain properties are qualified by object. For example, Task|Name in a
						// Request report becomes Task.Name, Request|Status in a Task report
						// becomes Instance.Status, and ProcessName is renamed Process. A Request
						// property in a Request report, or a Task property in a Task report, stays
						// unqualified.
						var selectAlias = sArrMappingValParts[1];
						
						if (selectAlias == "ProcessName") {
							selectAlias = "Process";
						}
						
						if (rep.DataType == ReportDataType.Request && prefix == "Request") {
							//do nothing
						} else if (rep.DataType == ReportDataType.Task && prefix == "Task") {
							//do nothing
						} else {
		                    selectAlias = (prefix=="Request"?"Instance":prefix) + "." + selectAlias;
						}
	                    
	                    if (!bOrGroupingsExist) {	//need to add to the inner filters instead because we only append grouped filters
		                    innerFilters.Add(new Filter {Field = selectAlias, Data = new FilterData{Comparison = f.Operator.ToLowerInvariant(), Value = f.Value}, Conjunction = f.Conjunction.ToLowerInvariant(), GroupStart = f.GroupStart, GroupEnd = f.GroupEnd});
		                    // The always-true SID not null outer test carries this filter's
		                    // conjunction and parentheses. Groups that span it and FILTER_n
		                    // filters therefore still open and close in the outer where clause.
		                    outerFilters.Add (new Filter {Field = "SID", Data = new FilterData{Comparison = "not null"}, Conjunction = f.Conjunction.ToLowerInvariant(), GroupStart = f.GroupStart, GroupEnd = f.GroupEnd});
	                    } else {
	                    
		                    // The property is selected once in the derived table so the outer
		                    // filter can reference it, however many filters use it.
		                    if (!innerSelectAliases.Exists(isa => isa is string && (isa as string).Equals(selectAlias))) {
		                    	this.UpdateAliases(innerSelectAliases, selectAlias);
		                    }
		                    
	                        outerFilters.Add (new Filter {Field = selectAlias, Data = new FilterData{Comparison = f.Operator.ToLowerInvariant(), Value = f.Value}, Conjunction = f.Conjunction.ToLowerInvariant(), GroupStart = f.GroupStart, GroupEnd = f.GroupEnd});
	                    }
	                    break;
	            }
	
				//ensure filter aliases don't conflict on common properties such as CreatedDate
	            filterCnt++;
			}
			
			
			/// <summary>
			/// Produces one page of report data. It resolves the report and its XML sections,
			/// computes the date window and page size, then runs either the stored custom statement
			/// or the generated derived-table query. It then builds per-column info, chart and sort
			/// metadata, and, for generated queries, the SQL text with parameter values filled in.
			/// Columns come from the runtime column list, and ListReportFilters supplies the stored
			/// filters.
			/// </summary>
			public DataItemsContainer GenerateReportQuery(string report_sid, int page, int count, string userSort, string dir, List<Filter> filterList, int total){
               
                Regex regexGuid = new Regex(@"^[{|\(]?[0-9a-fA-F]{8}[-]?([0-9a-fA-F]{4}[-]?){3}[0-9a-fA-F]{12}[\)|}]?");
                Report rep = null;
                // With an override, no report row is read: a Request report over the object SID is
                // synthesised, so limits and sections still come from the override file.
                if (!string.IsNullOrEmpty(OverrideObjectType)) {
                    rep = new Report {
                        ObjectType = ObjectType.Process,
                        ObjectSID = report_sid,
                        ReportType = ReportType.Process,
                        DataType = ReportDataType.Request
                    };
                } else {
                    rep = this.Select(report_sid);
                }
                string provider = this._token.GetDataInstance().Provider;
                // Names the object FieldMapper resolves current-task and computed properties
                // against; it matches the object the main select later reads.
                var objectType = rep.DataType == ReportDataType.Task ? "InstanceRecipientTask" : "Instance";
                
                string sSQL = null;
                Dictionary<string, object> traceParams = null;
                
                ReportFilter[] reportFilters = this.ListReportFilters(report_sid);
                ReportColumn[] reportCols = this.ListReportColumns(report_sid, true);
                List<ReportColumn> sortColumns = new List<ReportColumn>();
                List<string> sortAliases = new List<string>();
                object[][] colInfo = null;
                
                // Limits become a name-to-text dictionary; a limit name appearing twice would make
                // ToDictionary throw.
                Dictionary<string, string> reportLimits = this.ListReportLimits(report_sid).ToDictionary(o => o[0] as string, o => o[1] as string);
                IEnumerable<object[]> returnData = null;
                object[] columnDataTypes = null;
                // Stays -1 unless a count is computed, passed in or returned by the custom query.
                int totalCnt = -1;

                // Build Inner Select Cols //
                List<object> innerSelectAliases = new List<object>();
                List<object> outerSelectAliases = new List<object>();
                List<Filter> outerFilters = new List<Filter>();
                List<Filter> innerFilters = new List<Filter>();

                // A negative count means use the report's page size, default 10, and treat page as
                // a negative row offset. For example, page -30 with PageSize 10 becomes page 3.
                if (count < 0) {
                    count = int.Parse((reportLimits.ContainsKey("PageSize") ? reportLimits["PageSize"] : null) ?? "10");
                    page = page / count * -1;
                }

                // The default window is the last 30 days in UTC. DateRange, as a day count,
                // replaces the start; StartRange and EndRange replace either end with parsed
                // dates.
                DateTime dtStart = DateTime.UtcNow.AddDays(-30);
                DateTime dtEnd = DateTime.UtcNow;
                
                if (reportLimits.ContainsKey("DateRange")) {
                    // Prepends a minus sign to the day count; for example, DateRange 7 moves the
                    // start to seven days before now.
                    dtStart = DateTime.UtcNow.AddDays(int.Parse("-" + reportLimits["DateRange"]));
                }
                if (reportLimits.ContainsKey("StartRange")) {
                    dtStart = DateTime.Parse(reportLimits["StartRange"]);
                }
                if (reportLimits.ContainsKey("EndRange")) {
                    dtEnd = DateTime.Parse(reportLimits["EndRange"]);
                }
                // A caller-supplied date filter can only narrow the window. A range comparison
                // gives a day count; otherwise the first and, if present, last ExposeDateFilter
                // values give start and end.
                if (filterList.Exists(f => f.Field.Equals("ExposeDateFilter"))) {
                    DateTime dtFilterStart = DateTime.UtcNow.AddDays(-30);
                    DateTime dtFilterEnd = DateTime.UtcNow;
                    var dateFilter = filterList.Where (f => f.Field.Equals("ExposeDateFilter") && f.Data.Comparison.Equals("range")).FirstOrDefault();
                    if (dateFilter != null) {
                        dtFilterStart = DateTime.UtcNow.AddDays(int.Parse("-" + dateFilter.Data.Value));
                    } else {
                        IEnumerable<Filter> filters = filterList.Where(f => f.Field.Equals("ExposeDateFilter"));
                        if (!String.IsNullOrEmpty(filters.First().Data.Value)) {
                            dtFilterStart = DateTime.Parse(filters.First().Data.Value);
                        }
                        if (filters.Count() > 1 && !String.IsNullOrEmpty(filters.Last().Data.Value)) {
                            dtFilterEnd = DateTime.Parse(filters.Last().Data.Value);
                        }
                    }
                    // The later start and earlier end win. For example, report limits of 30 days
                    // intersected with a caller range of 7 days give the last 7 days.
                    dtStart = (DateTime.Compare(dtFilterStart, dtStart) > 0 ? dtFilterStart : dtStart);
                    dtEnd = (DateTime.Compare(dtFilterEnd, dtEnd) < 0 ? dtFilterEnd : dtEnd);
                }
                
                // pseudo Process
                if (rep.ReportType == ReportType.Custom) {
	                // Custom branch: everything about the statement comes from the query section,
	                // and the indexers below throw when Query or CommandType is missing.
	                var queryConfig = GetReportQueryConfig(report_sid).ToArray();
					var queryConfigTable = queryConfig.ToDictionary(c => c[0] as string, c => c[1] as string);
					var reportParameters = this.ListReportParameters(report_sid);

					Dictionary<string, object> connectionDict = new Dictionary<string, object>();
					
					string sql = queryConfigTable["Query"];
					connectionDict["Sql"] = sql;
	                connectionDict["CommandType"] = queryConfigTable["CommandType"];
	                // A saved database connection takes precedence over inline ProviderName and
	                // ConnStr values.
	                if (queryConfigTable.ContainsKey("DatabaseConnectionSID") && !String.IsNullOrEmpty(queryConfigTable["DatabaseConnectionSID"])) {
						var dbConnectionService = new DatabaseConnectionService(_token);
						var dbConnection = dbConnectionService.Select(queryConfigTable["DatabaseConnectionSID"]);
	                    connectionDict["ProviderName"] = dbConnection.DBProvider;
	                    connectionDict["ConnStr"] = dbConnectionService.GetConnectionString(dbConnection);
	                } else {
		                if (queryConfigTable.ContainsKey("ProviderName")) {
		                    connectionDict["ProviderName"] = queryConfigTable["ProviderName"];
		                }
		                if (queryConfigTable.ContainsKey("ConnStr")) {
		                    connectionDict["ConnStr"] = queryConfigTable["ConnStr"];
		                }
	                }
	                connectionDict["Page"] = page;
	                // Page -1 asks for every row by also sending count -1.
	                connectionDict["Count"] = page == -1 ? -1 : count;
	                
	                List<object[]> queryParameters = new List<object[]>();
	                
	                // Date bounds and the user SID are supplied automatically, but only when the
	                // statement mentions their parameter names, matched without regard to case.
	                if (sql.IndexOf("@date_limit_start", StringComparison.OrdinalIgnoreCase) != -1) {
	                	queryParameters.Add(new object[] {"@date_limit_start", DbType.DateTime.ToString(), dtStart});
	                }
	                if (sql.IndexOf("@date_limit_end", StringComparison.OrdinalIgnoreCase) != -1) {
	                	queryParameters.Add(new object[] {"@date_limit_end", DbType.DateTime.ToString(), dtEnd});
	                }
	                if (sql.IndexOf("@user_sid", StringComparison.OrdinalIgnoreCase) != -1) {
	                	queryParameters.Add(new object[] {"@user_sid", DbType.Guid.ToString(), this._token.UserID});
	                }
	                
	                reportParameters.ToList().ForEach(reportParam => {
						
		                // A runtime filter replaces the default only when the parameter is exposed
		                // or the filter says INCLUDE. Otherwise a same-named filter is ignored.
		                var externalParam = filterList.Where(fl => fl.Field.Equals(reportParam.ParameterName)).FirstOrDefault(); //names MUST match
		                if (externalParam != null) {
			                if (!String.IsNullOrEmpty(reportParam.Expose) || externalParam.FilterOverride == "INCLUDE") {
			                	reportParam.DefaultValue = externalParam.Data.Value; //take whats given for defaultvalue
			                }
			            }
	
		                queryParameters.Add(new object[] {reportParam.ParameterName, reportParam.DataType, DiscreteFunctions.CastValueToDbType(reportParam.DefaultValue, reportParam.DataType)}); //["@id", "Int32", 5]
					});
	                
	                
	                connectionDict["Parameters"] = queryParameters.ToArray();
	                connectionDict["DataSetType"] = "DataItemsContainer";
	                
	                var dataItems = new TaskEngine(_token).ExecuteDbQuery(connectionDict, true);
	                DataItemsContainer dataItemsContainer = null;

	                if (dataItems is Object[][]) {
	                    // An array result signals failure; its second row's first cell is raised
	                    // as the exception message.
	                    throw new Exception((dataItems as Object[][])[1][0] as string); //assume the error is in second array element
	                } else {
	                    dataItemsContainer = dataItems as DataItemsContainer;
	                }
	                
	                // The first item is the header row. Renaming entries of this array below
	                // changes the headers returned to the caller.
	                var columnNames = dataItemsContainer.Items.First();
	                colInfo = new object[columnNames.Count()][];
	                for (int i = 0; i < colInfo.Length; i++) {
		                object dc = columnNames[i];
		                var matchedReportCol = reportCols.Where(rc => rc.MappingVal.Equals(dc as string, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
						
						// Column info layout: width, format, hidden marker and chart option.
						// Unmatched columns get only the hidden marker.
						var colInfoObj = new object[4];
						colInfoObj[1] = null;
						if (matchedReportCol != null) {
							colInfoObj[0] = matchedReportCol.Width;
							if (!String.IsNullOrEmpty(matchedReportCol.Format)) {
								colInfoObj[1] = matchedReportCol.Format.ToLowerInvariant();
							} else {
								// Without a stored format, a column counts as a date if any row
								// holds a DateTime in that position.
								if (dataItemsContainer.Items.Where(ri => ri[i] is DateTime).Count() > 0){
									colInfoObj[1] = "date";
								} else if (matchedReportCol.Aggregate == "Group") {
									colInfoObj[1] = "group";
								}
							}
							
							// Sort Yes marks the column for sorting by appending sort to the
							// format, or setting sort when no format was chosen.
							if (matchedReportCol.Sort == "Yes")
								colInfoObj[1] = (colInfoObj[1] != null ? colInfoObj[1] as string + ",sort" : "sort");
								
							// Report aliases replace database names, which is why
							// AutoGenerateReportColumns clears columns before reading names.
							columnNames[i] = matchedReportCol.Alias; //replace name to match what report config is suggesting
							colInfoObj[3] = matchedReportCol.ChartOption;
						} else {
							colInfoObj[2] = "hidden";
						}

						colInfo[i] = colInfoObj;
					}

	                returnData = dataItemsContainer.Items;
	                totalCnt = dataItemsContainer.TotalItemCnt;
	                columnDataTypes = dataItemsContainer.ColumnDataTypes;
				} else {
					
					//we want to govern list of used aliases so when using column aliases, must inject the derived table with all aliases used in summary so they exist in result set
					string sColAliasesUsed = ";";
		            
		            // Version decides which process SIDs are queried. Current, or no limit, means
		            // only the report's process; All means every cached version with the same ID;
		            // otherwise it is a comma list of version numbers.
		            bool bAcrossVersions = false;
		            string processSID = rep.ObjectSID;
		            
		            if (reportLimits.ContainsKey("Version") && reportLimits["Version"] != null && reportLimits["Version"] != "Current") {
		                bAcrossVersions = true;
		                if (!String.IsNullOrEmpty(processSID)) {
		                	var versionVal = reportLimits["Version"];
		                	var processService = new Process.ProcessService(this._token);
		                    var processCurrent = processService.Select(rep.ObjectSID)[0];
		                    var processVersions = processService.ListCachedProcesses().Where(p => p.ID == processCurrent.ID).ToList();
		                    if (versionVal == "All") {
		                        // Joined with ',' so the single value fills a quoted IN list; for
		                        // example, SIDs a and b become a','b.
		                        processSID = String.Join ("','", processVersions.Select (p => p.SID).ToArray ());
		                    } else {
		                        string[] sArrVersionVals = versionVal.Trim().Split(',');
		                        processSID = String.Join ("','", processVersions.Where(p => Array.IndexOf (sArrVersionVals, p.Version.ToString ()) != -1).Select (p => p.SID).ToArray ());
		                    }
							// Stays true only when several SIDs were chosen or the one chosen is
							// not the current version. Version-suffixed columns are used only
							// then.
							bAcrossVersions = (processSID.IndexOf(',') != -1 || processSID != processCurrent.SID);
						}
		            }
		            
		            if (!String.IsNullOrEmpty(rep.ObjectSID)) innerFilters.Add(new Filter {Field = "ProcessSID", Data = new FilterData{Type = "guid", Comparison = "in", Value = processSID}});
		            
		            if (reportLimits.ContainsKey("PublishStatus") && !String.IsNullOrEmpty(reportLimits["PublishStatus"]) && !reportLimits["PublishStatus"].Equals("Any", StringComparison.OrdinalIgnoreCase)){
		            	innerFilters.Add(new Filter {Field = "PublishStatus", Data=new FilterData{Type="string", Comparison="eq", Value=reportLimits["PublishStatus"]}, Conjunction="AND"});
		            }
		            
		            // Queue reports, or UserFilter Yes, show only the current user's rows:
		            // requests they raised for Request data, or their tasks for Task data.
		            if (rep.ReportType == ReportType.Queue || (reportLimits.ContainsKey("UserFilter") && reportLimits["UserFilter"].Equals("Yes", StringComparison.OrdinalIgnoreCase))) {
		                innerFilters.Add(new Filter {Field = (rep.DataType==ReportDataType.Request)?"RequesterSID":"UserSID", Data = new FilterData {Type = "guid", Comparison = "eq", Value = _token.UserID}, Conjunction="AND"});
		            }
		            
		            if (rep.ReportType == ReportType.Queue){
		            	// Queue reports list open tasks only, in the two states joined by '|'.
		            	innerFilters.Add(new Filter {Field = "TaskState", Data = new FilterData {Type = "string", Comparison = "in", Value = "Initialized|Started"}, Conjunction="AND"});
		            }
		
	                // The two CreatedDate bounds form one group. The end is moved to midnight
	                // after dtEnd, so an end at 14:30 on a day includes that whole day.
	                innerFilters.Add(new Filter {Field = "CreatedDate", Data = new FilterData{Type = "date", Comparison = "gteq", Value = dtStart.ToString("s")}, Conjunction = "AND", GroupStart = "("});
	                innerFilters.Add(new Filter {Field = "CreatedDate", Data = new FilterData{Type = "date", Comparison = "lteq", Value = (dtEnd.AddDays(1)).Subtract(dtEnd.TimeOfDay).ToString("s")}, Conjunction = "AND", GroupEnd=")"});
		
		            // IncludeLaunchRequest Yes switches task input columns to the cross-process
		            // value kind.
		            bool bCrossProcess = reportLimits.ContainsKey("IncludeLaunchRequest") && reportLimits["IncludeLaunchRequest"] == "Yes"; //the way a user can declare a request across processes... if that's even desirable.
	
		            //encapsulate all loose filters given per execution - ensure proper isolation within query
		            filterList.ForEach(f => f.MatchExpose = new List<string>());
		            int filterCnt = 0;
		            // Keeps every non-exposed filter and each exposed one the caller supplied a
		            // value for. It then adds exposed filters on other mappings that share an
		            // Expose name with one kept, so one input can drive several mappings.
		            List<ReportFilter> reportFilters2 = reportFilters.Where(r => string.IsNullOrEmpty(r.Expose) || (!String.IsNullOrEmpty(r.Expose) && filterList.Exists(f => f.Field.Equals(r.MappingVal)))).ToList();
		            reportFilters2.AddRange(reportFilters.Where(r => !String.IsNullOrEmpty(r.Expose) && !reportFilters2.Exists(erf => erf.MappingVal == r.MappingVal) && reportFilters2.Exists(erf => erf.Expose == r.Expose)));
		            // Selects stored range filters for which the caller sent only non-range
		            // comparisons on that mapping, typically gteq and lteq. Partner filters
		            // sharing their Expose name are added.
		            List<ReportFilter> rangeFilters = reportFilters2.Where(f => filterList.Exists(fl => fl.Field.Equals(f.MappingVal) && !fl.Data.Comparison.Equals(f.Operator, StringComparison.OrdinalIgnoreCase)) && !filterList.Exists(fl => fl.Field.Equals(f.MappingVal) && fl.Data.Comparison.Equals(f.Operator, StringComparison.OrdinalIgnoreCase)) && f.Operator.ToLowerInvariant() == "range").ToList();
	                rangeFilters.AddRange(reportFilters2.Where(f => !rangeFilters.Exists(rf => rf.MappingVal == f.MappingVal) && rangeFilters.Exists(rf => rf.Expose == f.Expose)));
	                var reportFilters3 = new List<ReportFilter>();
	                // Each such filter opens a group and gets a clone inserted right after it that
	                // closes the group with AND. ProcessReportFilter then feeds the two copies the
	                // two runtime bounds.
	                foreach (var rangeFilter in rangeFilters) {
	                    rangeFilter.GroupStart = "(";
		                reportFilters3.Add(new ReportFilter{Alias = rangeFilter.Alias, Conjunction = "AND", Expose = rangeFilter.Expose, Operator = rangeFilter.Operator, MappingVal = rangeFilter.MappingVal, GroupEnd = ")", MappingText = rangeFilter.MappingText});
				    }
				    foreach (var rf in reportFilters3){
					    reportFilters2.Insert(reportFilters2.FindIndex(rp => rp.Expose == rf.Expose && rp.MappingVal == rf.MappingVal) + 1, rf); //place inside the first tuple found... may want more coordinated structures than localized each iteration lookup
	                }
	                bool bOrGroupingsExist = false;
		            // Set only when some filter uses or, some maps Request| or Task| properties,
		            // and some maps anything else. In that case plain properties are filtered in
		            // the outer select next to the FILTER_n flags.
		            if (reportFilters2.Where(r => r.Conjunction.Equals("or", StringComparison.OrdinalIgnoreCase)).Count() > 0 && reportFilters2.Where(r => r.MappingVal.StartsWith("Request|") || r.MappingVal.StartsWith("Task|")).Count() > 0) {
						//if the list includes user-generated criteria specified as grouped, adjust inner filtering to be more liberal thus inclusive of task data once aggregated
						bOrGroupingsExist = (reportFilters2.Where(r => !r.MappingVal.StartsWith("Request|") && !r.MappingVal.StartsWith("Task|")).Count() > 0);
					}
		            // Filters are processed in list order and share filterCnt by reference, so
		            // each gets distinct FILTER_n names.
		            reportFilters2.ForEach(f => this.ProcessReportFilter(rep, f, filterList, reportFilters2, innerSelectAliases, bAcrossVersions, regexGuid, ref filterCnt, outerFilters, innerFilters, provider, objectType, bOrGroupingsExist));

	                var aggregates = new List<string>();
	                // Turns each report column into select entries. Match-style columns add an
	                // outer value entry; plain and computed columns also add the properties they
	                // need to the inner derived table. The loop also gathers sorts, sortable
	                // aliases and aggregates.
	                reportCols.ToList().ForEach(c => {
	                    string sAlias = c.Alias;
	                    string[] sMappingParts = c.MappingVal.Split(new char[] {Convert.ToChar("|")});
	                    string sContext = sMappingParts[0];
	                    switch(sContext) {
		                    case ReportMappingKey.TaskInput:
	                            // Same match-column choice as for task input filters;
	                            // cross-process reports use the DataValueCP kind.
	                            string propFilterCol = bAcrossVersions ? "sid_version" : "sid";
		                        if (!regexGuid.IsMatch(sMappingParts[1])) {
		                        	propFilterCol = propFilterCol == "sid_version" ? "prop_task_version" : "prop_task";
		                        }
		                        this.UpdateAliases(
	                                outerSelectAliases,
	                                new object[] {
		                                bCrossProcess?"DataValueCP":"DataValue",
		                                sMappingParts[2],
		                                sMappingParts[1].ToLowerInvariant(),
		                                propFilterCol,
		                                sAlias
	                                }
	                            );
		                        break;
		                    case ReportMappingKey.TaskIterationInput:
		                    	// Iteration input ignores versions and only switches to prop_task
		                    	// for non-GUID keys.
		                    	var _propFilterCol = "sid";
		                        if (!regexGuid.IsMatch(sMappingParts[1])) {
		                        	_propFilterCol = "prop_task";
		                        }
		                        this.UpdateAliases(
	                                outerSelectAliases,
	                                new object[] {
		                                "DataIterationValue",
		                                sMappingParts[2],
		                                sMappingParts[1].ToLowerInvariant(),
		                                _propFilterCol,
		                                sAlias
	                                }
	                            );
		                    	break;
		                    case ReportMappingKey.AnyData:
			                    var dataSID = sMappingParts[1].Split('=')[0].ToLowerInvariant();
			                    var dataVal = sMappingParts[1].Split('=')[1].Replace("\"", "").Replace("{", "").Replace("}", "");
			                    this.UpdateAliases(
	                                outerSelectAliases,
	                                new object[] {
		                                "AnyDataValue",
		                                dataVal,
		                                dataSID,
		                                sAlias
	                                }
	                            );
				                break;
		                    case ReportMappingKey.TaskRecipient:
		                    case ReportMappingKey.TaskCompleter:
		                    	// Recipient or Completer, versioned when several versions are
		                    	// queried, for the task in part 2 and the user property in part 1.
		                    	string userProp = sContext==ReportMappingKey.TaskRecipient?"Recipient":"Completer";
				                if (bAcrossVersions) {
									userProp += "_version";
								}
		                        this.UpdateAliases(
	                                outerSelectAliases,
	                                new object[] {
		                                "UserValue",
		                                userProp,
		                                FormatGuidString(sMappingParts[2], provider),
		                                sMappingParts[1].ToLowerInvariant(),
		                                sAlias
	                                }
	                            );
		                        break;
		                    case ReportMappingKey.TaskIteration:
		                    case ReportMappingKey.Task:
		                    	var taskProp = sMappingParts[1].ToLowerInvariant();
		                    	var taskValue = "TaskValue";
		                    	// A property name containing date is read as a date; iteration
		                    	// columns switch to the TaskIteration kinds and never use
		                    	// _version.
		                    	if (taskProp.ToLowerInvariant().IndexOf("date") != -1){
			                        taskValue = "TaskDate";
		                        }
		                        if (sContext == ReportMappingKey.TaskIteration) {
	                            	taskValue = taskValue.Replace("Task", "TaskIteration");
	                            } else if (bAcrossVersions) {
									taskProp += "_version";
								}
		                        this.UpdateAliases(
	                                outerSelectAliases,
	                                new object[] {
		                                taskValue,
		                                FormatGuidString(sMappingParts[2], provider),
		                                taskProp,
		                                sAlias
	                                }
	                            );
		                        break;
		                    case ReportMappingKey.TaskState:
			                    var taskStateProp = "taskstate";
	                            if (bAcrossVersions) {
									taskStateProp += "_version";
								}
		                        this.UpdateAliases(
	                                outerSelectAliases,
	                                new object[] {
		                                "TaskValue",
		                                FormatGuidString(sMappingParts[1], provider),
		                                taskStateProp,
		                                sAlias
	                                }
	                            );
		                        break;
		                    case ReportMappingKey.CurrentTask:
		                    	var currTaskProp = sMappingParts[1];
		                    	var compTaskFieldMapping = FieldMapper.GetMatch(objectType, currTaskProp);
		                    	if (compTaskFieldMapping != null) {
			                    	// Computed properties are rebuilt in the outer select from
			                    	// their source columns, which are added to the inner select
			                    	// once each.
			                    	if (compTaskFieldMapping.IsComputed && compTaskFieldMapping.SourceColumns != null && currTaskProp!="Iteration") {
				                    	var sArrSourceColumns = compTaskFieldMapping.SourceColumns.Split(',');
				                    	for (int i = 0; i < sArrSourceColumns.Length; i++) {
				                    		string sSourceAlias = sArrSourceColumns[i];

				                    		var sourceColMapping = FieldMapper.GetMatch(objectType, sSourceAlias);

											// sColAliasesUsed is a semicolon-delimited list
											// starting with ';', so ';name;' matches only whole
											// names. When Instance.StartDate's column name is
											// already selected, it is selected under its ColAlias
											// instead to avoid a duplicate name.
											if (sSourceAlias == "Instance.StartDate" && sColAliasesUsed.Contains(";" + sourceColMapping.ColumnName + ";")) {
												if (!innerSelectAliases.Exists(isa => isa is object[] && 
							                    (isa as object[]).First().Equals(sSourceAlias) && 
							                    (isa as object[]).Last().Equals(sourceColMapping.ColAlias) || 
							                    (isa is string && isa as string == sSourceAlias))) {
							                        this.UpdateAliases(
								                        innerSelectAliases,
								                        new object[] {
								                            sSourceAlias,
								                            sourceColMapping.ColAlias
								                        }
								                    );
							                    }
											} else {
							                    if (!innerSelectAliases.Exists(isa => isa is object[] && 
							                    (isa as object[]).First().Equals(sSourceAlias) && 
							                    (isa as object[]).Last().Equals(sourceColMapping.ColumnName) || 
							                    (isa is string && isa as string == sSourceAlias))) {
							                        this.UpdateAliases(
								                        innerSelectAliases,
								                        new object[] {
								                            sSourceAlias,
								                            sourceColMapping.ColumnName
								                        }
								                    );
								                    sColAliasesUsed += sourceColMapping.ColumnName + ";";
							                    }
						                    }
					                    }
					                    this.UpdateAliases(
	                                        outerSelectAliases,
	                                        new object[] {
		                                        currTaskProp,
		                                        sAlias
	                                        }
	                                    );
			                        } else {
				                        //single available value
				                        if (currTaskProp != "Iteration") {
					                        // A plain current-task property is selected in the
					                        // inner table and aliased outside; Iteration is only
					                        // referenced outside.
					                        this.UpdateAliases(
						                        innerSelectAliases,
						                        currTaskProp
					                        );
					                        this.UpdateAliases(
	                                        outerSelectAliases,
	                                        new object[] {
		                                        currTaskProp,
		                                        sAlias
	                                        }
		                                );
				                        } else {
					                        this.UpdateAliases(
	                                        outerSelectAliases,
	                                        new object[] {
		                                        currTaskProp,
		                                        currTaskProp,
		                                        sAlias
	                                        }
		                                );
				                        }
			                        }
			                    } else {
				                    //legacy computed
				                    var _currTaskProp = sMappingParts[1].ToLowerInvariant();
				                    // Unmapped current-task properties use the older value kinds,
				                    // the date one whenever the name contains date in any case.
				                    var _taskValue = "CurrentTaskValue";
		                    		if (_currTaskProp.ToLowerInvariant().IndexOf("Date", StringComparison.OrdinalIgnoreCase) != -1){
				                        _taskValue = "CurrentTaskDate";
			                        }
					                this.UpdateAliases(
                                        outerSelectAliases,
                                        new object[] {
	                                        _taskValue,
	                                        _currTaskProp,
	                                        sAlias
                                        }
	                                );
			                    }
		                        break;
		                    case ReportMappingKey.Requester:
		                    case ReportMappingKey.Client:
		                        this.UpdateAliases(
	                                outerSelectAliases,
	                                new object[] {
		                                "UserValue",
		                                sContext,
		                                FormatGuidString(Guid.Empty.ToString(), provider),
		                                sMappingParts[1],
		                                sAlias
	                                }
	                            );
		                        break;
		                    default:
		                    	var selectAlias = sMappingParts[1];
		                    	var colProp = sMappingParts[1];
		                    	var colFieldMapping = FieldMapper.GetMatch(objectType, colProp);
		                    	// Computed default-case properties get the same source-column
		                    	// treatment as current-task ones.
		                    	if (colFieldMapping != null && colFieldMapping.IsComputed && colFieldMapping.SourceColumns != null && colProp != "Iteration") {
			                    	var sArrColSourceColumns = colFieldMapping.SourceColumns.Split(',');
			                    	for (int j = 0; j < sArrColSourceColumns.Length; j++) {
			                    		string sColSourceAlias = sArrColSourceColumns[j];
			                    		var colSourceMapping = FieldMapper.GetMatch(objectType, sColSourceAlias);
			                    		if (!innerSelectAliases.Exists(isa => isa is object[] && 
						                    (isa as object[]).First().Equals(sColSourceAlias) && 
						                    (isa as object[]).Last().Equals(colSourceMapping.ColumnName) || 
						                    (isa is string && isa as string == sColSourceAlias))) {
					                        this.UpdateAliases(
						                        innerSelectAliases,
						                        new object[] {
						                            sColSourceAlias,
						                            colSourceMapping.ColumnName
						                        }
						                    );
					                    }
			                    	}
			                    	this.UpdateAliases(outerSelectAliases, new object[] {colProp, sAlias});
			                    	break;
		                    	}
		                    	// REQUEST_LINK asks for the request SID as a link column, placed
		                    	// first.
		                    	var isSpecialColAlias = (selectAlias == "REQUEST_LINK");
		                    	
		                    	if (!isSpecialColAlias) {
									// Same qualification rules as the default case of
									// ProcessReportFilter, so filters and columns name properties
									// alike.
									if (selectAlias == "ProcessName") {
										selectAlias = "Process";
									}
									
									if (rep.DataType == ReportDataType.Request && sContext == "Request") {
										//do nothing
									} else if (rep.DataType == ReportDataType.Task && sContext == "Task") {
										//do nothing
									} else {
				                    	selectAlias = (sContext=="Request"?"Instance":sContext) + "." + selectAlias;
									}
				                    if (!innerSelectAliases.Exists(isa => isa is string && (isa as string).Equals(selectAlias))) {
				                    	this.UpdateAliases(innerSelectAliases, selectAlias);
				                    }
				                    this.UpdateAliases(outerSelectAliases, new object[] {selectAlias, sAlias});
								} else {
									outerSelectAliases.Insert(0, new object[] {"Instance.SID", "REQUEST_LINK"});
				                    UpdateAliases(innerSelectAliases, "Instance.SID");
								}
			                    break;
		                }
		                //do not enforce user-provided sort if user sort is provided
		                if (String.IsNullOrEmpty(userSort) && !String.IsNullOrEmpty(c.Sort)) {
			                // A report-defined sort applies only when no user sort was given; its
			                // direction carries the lowercased format after '|'.
			                sortColumns.Add(new ReportColumn {
				                Alias = sAlias,
				                Sort = c.Sort + (!string.IsNullOrEmpty(c.Format)?"|" + c.Format.ToLowerInvariant():"")
			                });
	                    }
	                    if (!String.IsNullOrEmpty(c.Sortable) && c.Sortable == "Yes") {
		                    //FIXED This needs to be handled AS a column alias because chart output treats alias as unique
		                    //FIXED We do NOT want to encapsulate everything in aliases since it doesn't translate well with different column formats (e.g. numbers => strings etc... which messes up javascript client-side sort)
		                    sortAliases.Add(sAlias); 
		                    if (!String.IsNullOrEmpty(userSort) && sAlias == userSort) {
			                    // The user's sort applies only to a column marked sortable;
			                    // direction defaults to ASC.
			                    sortColumns.Add(new ReportColumn {
				                Alias = sAlias,
				                Sort = (dir ?? "ASC") + (!string.IsNullOrEmpty(c.Format)?"|" + c.Format.ToLowerInvariant():"")
			                });
			                }
	                    }
		                if (!String.IsNullOrEmpty(c.Aggregate) && !c.Aggregate.Equals("Group", StringComparison.OrdinalIgnoreCase)) {
			                // For example, Count on alias Requests becomes Count(Requests);
			                // AddManualAggregates receives these strings.
			                aggregates.Add(c.Aggregate + "(" + c.Alias + ")");
		                }
	                });

		            // General Logic //
		            if (reportCols.ToList().Find(c => !String.IsNullOrEmpty(c.Aggregate)) == null && (!reportLimits.ContainsKey("HideLink") || reportLimits["HideLink"] != "Yes")) {
			            // Without aggregates, and unless HideLink is Yes, a link column is added
			            // first. Queue task reports get TASK_LINK plus the request and process
			            // SIDs; other task reports get REQUEST_LINK unless a column already
			            // supplied it; request reports link on SID.
			            if (rep.DataType == ReportDataType.Task && rep.ReportType == ReportType.Queue) {
			                outerSelectAliases.Insert(0, new object[] {"SID", "TASK_LINK"});
			                UpdateAliases(innerSelectAliases, "Instance.SID");
			                UpdateAliases(outerSelectAliases, "Instance.SID");
			                UpdateAliases(innerSelectAliases, "ProcessSID");
			                UpdateAliases(outerSelectAliases, "ProcessSID");
			            } else if (rep.DataType == ReportDataType.Task) {
			                var v = outerSelectAliases.FirstOrDefault(osa => osa is object[] && (osa as object[])[1].ToString() == "REQUEST_LINK");
			                if (v == null) {
			                	outerSelectAliases.Insert(0, new object[] {"Instance.SID", "REQUEST_LINK"});
			                	UpdateAliases(innerSelectAliases, "Instance.SID");
			                }
			            } else {
			                outerSelectAliases.Insert(0, new object[] {"SID", "REQUEST_LINK"});
			            }
		            } else {
			            if (rep.DataType == ReportDataType.Task) {
			            	// Aggregated task reports still select the request SID in the inner
			            	// table; entries are compared by name whether plain or array.
			            	if (!innerSelectAliases.Exists(a => (a is string ? a as string : (a as object[])[0] as string).Equals("Instance.SID", StringComparison.OrdinalIgnoreCase))) {
					       		UpdateAliases(innerSelectAliases, "Instance.SID");
							}
			            }
					}
		            // SID is always in the derived table; it is the fallback sort and the target
		            // of the SID not null outer filters.
		            if (!innerSelectAliases.Exists(sa => sa is string && sa as string == "SID")) {
		                UpdateAliases(innerSelectAliases, "SID");
					}
			       
			       	// The owner column is selected for the user filter: the task user for Task
			       	// data, the requester for Request data.
			       	if (rep.DataType == ReportDataType.Task) {
					    UpdateAliases(innerSelectAliases, "UserSID");
					} else {
					    UpdateAliases(innerSelectAliases, "RequesterSID");
					}
			        
			        // Assemble Query //
			        var queryGen = new QueryGenerator (this._token, true);
			        // Capture and TraceParams collect the statement and its parameter values, used
			        // below to fill Internal["Query"].
			        queryGen.Capture = true;
			        queryGen.TraceParams = new Dictionary<string, object>();
			        queryGen.UseObjectAliases = false;
			        queryGen.UseColumnAliases = true;
			        //This is necessary when using column aliases because conjunction in derived table at the moment is hard coded to AND at the moment
					if (innerFilters.Count > 1) {
				        // The second filter is forced to AND and the rest wrapped in one group, so
				        // OR conditions from the report stay inside it.
				        innerFilters[1].Conjunction = "AND";
				        innerFilters[1].GroupStart = "(" + innerFilters[1].GroupStart;
				        innerFilters[innerFilters.Count - 1].GroupEnd = innerFilters[innerFilters.Count - 1].GroupEnd + ")";
					}
					var objectName = rep.DataType == ReportDataType.Request ? "Instance" : "InstanceRecipientTask";
			        // First pass builds the inner statement with column aliases. Its text becomes
			        // the derived table of the second, outer pass below.
			        var selectStatement = queryGen.CreateSelectStatement(objectName, innerFilters, innerSelectAliases.ToArray());
			        queryGen.UseObjectAliases = true;
			        queryGen.UseColumnAliases = false;
			        queryGen.UseDerivedTable = true;
			        queryGen.DerivedTableStatement = selectStatement;
			        if (aggregates.Count > 0) {
			        	queryGen.AddManualAggregates(aggregates.ToArray());
			        }
					queryGen.CreateSelectStatement(objectName, outerFilters, outerSelectAliases.ToArray());
			        // Sort precedence: collected sorts, else the first aggregate column
			        // descending, else SID descending.
			        if (sortColumns.Count > 0) {
			            queryGen.AppendSorts(objectName, sortColumns.ToDictionary(sc => sc.Alias, sc => sc.Sort), false, false, true);
			        } else if (aggregates.Count > 0) {
			        	var firstAggregateCol = reportCols.Where(rc => !String.IsNullOrEmpty(rc.Aggregate)).First();
			            queryGen.AppendSort(objectName, firstAggregateCol.Alias, "Desc");
			        } else {
			            queryGen.AppendSort(objectName, "SID", "Desc");
			        }
			        // A page is page times count rows in; for example, page 2 with count 10 starts
			        // at row 20. Parameters are kept so the count query can reuse them.
			        if (count > 0) {
			            queryGen.Provider.DisposeParameters = false;
			            queryGen.Provider.MaxResult = count; //count < 0 -> return all results
			            queryGen.Provider.FirstResult = page * count;
			        }
			        
			        //TRACE statement can be reused to pull total hits 
			        //    by replacing the text between SELECT... FROM with "COUNT(*)" 
			        //    then executing query and parsing for first value in datatable
			        sSQL = queryGen.Statement;
			        traceParams = queryGen.TraceParams;
			        
			        var dt = queryGen.ExecuteQuery(QueryReturnType.DataTable, queryGen.Statement) as DataTable;

			        // The total is counted with the same statement only when paging and the caller
			        // passed no total; otherwise the caller's total is echoed back.
			        if (count > 0 && total < 1) {
			            queryGen.Provider.MaxResult = -1;
			            queryGen.Provider.FirstResult = -1;
			            totalCnt = queryGen.ExecuteCountQueryFromSelect(queryGen.Statement);
			        }
			        else
			            totalCnt = total;
		
			        returnData = new CollectionConverter().ConvertDataTableToFlatArray(dt, queryGen.Provider.Name);
			        
			        // Same column info layout as the custom branch, matched by alias against the
			        // result's columns.
			        colInfo = new object[dt.Columns.Count][];
			        for (int i = 0; i < dt.Columns.Count; i++) {
						var dc = dt.Columns[i];
						var matchedReportCol = reportCols.Where(rc => rc.Alias.Equals(dc.ColumnName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
						var colInfoObj = new object[4];
						if (matchedReportCol != null) {
							colInfoObj[0] = matchedReportCol.Width;
							if (!String.IsNullOrEmpty(matchedReportCol.Format)) {
								colInfoObj[1] = matchedReportCol.Format.ToLowerInvariant();
							} else if (dc.DataType == typeof(System.DateTime)) {
								colInfoObj[1] = "date";
							} else if (matchedReportCol.Aggregate == "Group") {
								colInfoObj[1] = "group";
							}
							colInfoObj[3] = matchedReportCol.ChartOption;
					    } else {
							//Non-report spec'd columns shouldn't be in the runtime schema... being cautious in the meantime
							if (dc.ColumnName.EndsWith("_LINK", StringComparison.OrdinalIgnoreCase)) {
						        // Generated link columns carry their own name as format so the
						        // client can recognise them; other unmatched columns are hidden.
						        colInfoObj[1] = dc.ColumnName;
						    } else {
								colInfoObj[2] = "hidden";
						    }
						}
						colInfo[i] = colInfoObj;
			        }
		        }

                var reportChartOptionsList = this.ListReportChartOptions(report_sid);
                string metaStr = "";
                Hashtable metaObj = new Hashtable();
                
                if (reportChartOptionsList.Length > 0)
                {
                    // Chart options become key/value entries of the metadata, which is returned as
                    // JSON.
                    metaObj = new CollectionConverter().ConvertFlatArrayToHashTable(reportChartOptionsList);
                }
                
                if (sortAliases.Count > 0) {
	                // Lists the aliases the client may sort by.
	                metaObj.Add("SortCols", sortAliases);
                }
                
                if (metaObj.Count > 0)
                    metaStr = DiscreteFunctions.ConvertToJson(metaObj);

                var itemsContainer = new 
                    DataItemsContainer() 
                    {
                        ColumnHeaders = true,
                        Items = returnData,
                        TotalItemCnt = totalCnt,
                        ColumnDataTypes = columnDataTypes
                    };
                
                itemsContainer.ColumnInfo = colInfo;
                // PageSize reports the count actually used, after any substitution from the
                // PageSize limit.
                itemsContainer.PageSize = count;
                itemsContainer.Meta = metaStr;

		        // return sql statement in Internal hash.  Will be assigned to Interal Collection property of Dataresult when used in task dataset and got by tracking
	            if (sSQL != null) {
		            // Only generated queries produce SQL text. Each parameter name is replaced by
		            // its value: strings in quotes, dates in braces, null as the word null.
		            itemsContainer.Internal = new Hashtable();
					
					foreach (string key in traceParams.Keys){
						var val = traceParams[key];
						if (val != null){
							if (val is String){
								val = "'" + val.ToString() + "'";
							} else if (val is DateTime){
								val = "{" + val.ToString() + "}";
							}
						} else
							val = "null";
						sSQL = sSQL.Replace(key, val.ToString());
					}
					
		            itemsContainer.Internal["Query"] = sSQL;
	            }

	
	            return itemsContainer;
            }
			
			/// <summary>
			/// Reads the pm elements of the settings file into a header row plus one row per
			/// element. property and label must be present, since their Value is read without a
			/// check. Boolean attributes are parsed with bool.Parse and default to false; other
			/// missing attributes give null.
			/// </summary>
			public object[][] GetReportOptions(string report_id)
			{
				var returnlist = new List<object[]>();
				var xdoc = this.GetReportSettingsDoc(report_id);
				returnlist.Add(new object[] { "Property", "Label", "Value", "Required", "ReadOnly", "Text", "Filter", "FieldType", "Conjunction", "Hidden", "GroupStart", "GroupEnd", "InQuery", "AllowedVals" });
				var propertyNodes = xdoc.Element ("report").Element ("params").Elements ("pm");
				returnlist.AddRange(propertyNodes.Select (p => new[] {
				p.Attribute("property").Value,
				p.Attribute("label").Value,
				p.Attribute("value") != null ? p.Attribute("value").Value : null,
				p.Attribute("required") != null ? (object)bool.Parse (p.Attribute("required").Value) : false,
				p.Attribute("readonly") != null ? (object)bool.Parse (p.Attribute("readonly").Value) : false,
				p.Attribute("text") != null ? p.Attribute("text").Value : null,
				p.Attribute("filter") != null ? p.Attribute("filter").Value : null,
				p.Attribute("fieldtype") != null ? p.Attribute("fieldtype").Value : null,
				p.Attribute("conjunction") != null ? p.Attribute("conjunction").Value : null,
				p.Attribute("hidden") != null ? (object)bool.Parse (p.Attribute("hidden").Value) : false,
				p.Attribute("groupstart") != null ? p.Attribute("groupstart").Value : null,
				p.Attribute("groupend") != null ? p.Attribute("groupend").Value : null,
				p.Attribute("inquery") != null ? (object)bool.Parse (p.Attribute("inquery").Value) : false,
				p.Attribute("allowedvals") != null ? p.Attribute("allowedvals").Value : null,
				}));
                if(returnlist != null)
                    return returnlist.ToArray();
                return null;
			}
			
			
			/// <summary>
			/// Accepts null unchanged. Otherwise it rejects '.', '..' and any character from
			/// Path.GetInvalidFileNameChars, such as '/', so the value stays a single path segment.
			/// </summary>
			private static void EnsurePlainFileName(string name, string paramName) {
				if (name == null) {
					return;
				}
				if (name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) != -1) {
					throw new ArgumentException("Invalid file name.", paramName);
				}
			}
			
			/// <summary>
			/// Looks first in the folder for the token's DataID, then in the shared base folder,
			/// and loads whichever path results.
			/// </summary>
			public System.Xml.Linq.XDocument GetReportSettingsDoc(string report_id){
				EnsurePlainFileName(report_id, "report_id");
				string settingsLoc = ReportsBasePath;

				string reportFile = StoragePathCombine(settingsLoc, _token.DataID, report_id + ".xml");
                if (!FileExists(reportFile))
                    reportFile = StoragePathCombine(settingsLoc, "" + report_id + ".xml");

                return LoadXDoc(reportFile);
			}
			
			/// <summary>
			/// Same tenant-first lookup as the settings file, but returns the path rather than
			/// loading it.
			/// </summary>
			public string GetReportsDataMappingsPath(string mappings_file) {
				EnsurePlainFileName(mappings_file, "mappings_file");
				string reportsLoc = ReportsInstancePath;
				string reportFile = StoragePathCombine(reportsLoc, _token.DataID, mappings_file);

                if (!FileExists(reportFile))
                    reportFile = StoragePathCombine(reportsLoc, "" + "" + mappings_file);

                return reportFile;
			}
			
			/// <summary>
			/// Runs an ad-hoc select against a mapped source: a mappings file when the ID ends in
			/// .xml, otherwise the ID itself. sort must be a field and a direction separated by one
			/// space, because both parts are read. With returnAsDataItems the rows come back as a
			/// container whose total is counted only when paging; otherwise the raw DataTable is
			/// returned.
			/// </summary>
			public object GenerateReportData(string reportMappingId, int page, int count, string sort, List<Filter> filterList, string cols, bool returnAsDataItems, bool filterDeletedData){
				
				var configSourceToUse = reportMappingId.EndsWith(".xml") ? this.GetReportsDataMappingsPath(reportMappingId) : reportMappingId;

				var query = new QueryGenerator(_token, true);
				query.UseObjectAliases = true;
				// Deleted rows are included unless filterDeletedData is true.
				query.IncludeDeletedData = !filterDeletedData;
				if (String.IsNullOrEmpty(cols) || cols == "*"){
					// An empty cols value or * selects every column; otherwise it is split on
					// commas.
					query.CreateSelectStatement(configSourceToUse, filterList, new [] {"*"});
				} else {
					query.CreateSelectStatement(configSourceToUse, filterList, cols.Split(','));
				}
				
				if (!String.IsNullOrEmpty(sort)){
					query.AppendSort(configSourceToUse, sort.Split(' ')[0], sort.Split(' ')[1], false, (count<=0));
				}
				if (count > 0) {
					query.Provider.DisposeParameters = false;
					query.Provider.MaxResult = count;
					// The page works as in GenerateReportQuery: FirstResult is page times count.
					query.Provider.FirstResult = page * count;
				}
				
				var dt = query.ExecuteQuery(QueryReturnType.DataTable, query.Statement) as DataTable;
				
				if (returnAsDataItems) {
					int totalCnt = -1;
					if (count > 0) {
			            query.Provider.MaxResult = -1;
			            query.Provider.FirstResult = -1;
			            // Limits are cleared so the count covers every matching row, not just this
			            // page.
			            totalCnt = query.ExecuteCountQueryFromSelect(query.Statement);
			        }
					
					var returnData = new CollectionConverter().ConvertDataTableToFlatArray(dt, query.Provider.Name);
					
					return new DataItemsContainer(){ ColumnHeaders = true, Items = returnData, TotalItemCnt = totalCnt};
				}
				
				return dt;
				
			}
		}
		
	}
}
