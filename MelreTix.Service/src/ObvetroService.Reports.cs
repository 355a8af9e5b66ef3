/*
 * Exposes report operations built on the Report50 service: reading report configuration, running
 * report queries, exporting results as delimited text and rendering chart XML. Each call creates a
 * new Report50 Service from _userToken and loads the report with Select. Most calls then require
 * the permission on either the report or its category before delegating. Paging, sorting and
 * filters arrive as flat name/value arrays, which GenerateReportQuery turns into service
 * arguments; GenerateReportChart and GenerateReportScript both go through it. Export rows pass
 * through ProcessDataForExport, which rescales time-interval columns and moves date columns from
 * UTC into the user's time zone, leaving row 0 untouched.
 */
using MelreTix.Service.Contracts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Obvetro.ObjConversionService;
using FilterSvc = Obvetro.Workflow.AppService.Report50;
using System.Xml;
using static Obvetro.Workflow.AppService.Report50;
using Report = MelreTix.Service.Contracts.Report;
using DataItemsContainer = Obvetro.Workflow.AppService.DataItemsContainer;
using System.Web.Script.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using Obvetro.Common;
using Obvetro.Workflow.AppService;
using System.Data.SqlClient;
using ObjectType = Obvetro.Workflow.AppService.ObjectType;
using PermissionType = Obvetro.Workflow.AppService.PermissionType;

namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        public Obvetro.Workflow.AppService.Report50.ReportColumn[] AutoGenerateReportColumns(string sReportSID)
        {
            FilterSvc.Service filterSvc = new FilterSvc.Service(_userToken);
            var report = filterSvc.Select(sReportSID);
            // Permission on the report itself or on its category is enough; the call throws only
            // when both checks fail. The same two-level rule is used by the methods below.
            if (!filterSvc.CheckPermissions(ObjectType.Report, sReportSID, PermissionType.ViewConfig) &&
                !filterSvc.CheckPermissions(ObjectType.Report, report.CategorySID, PermissionType.ViewConfig))
            {
                throw new Exception("Permission to view denied");
            }
            return filterSvc.AutoGenerateReportColumns(sReportSID);
        }

        public Obvetro.Workflow.AppService.Report50.ReportFilter[] GetReportFilters(string sReportSID)
        {
            FilterSvc.Service filterSvc = new FilterSvc.Service(_userToken);
            var report = filterSvc.Select(sReportSID);
            if (!filterSvc.CheckPermissions(ObjectType.Report, sReportSID, PermissionType.ViewConfig) &&
                !filterSvc.CheckPermissions(ObjectType.Report, report.CategorySID, PermissionType.ViewConfig))
            {
                throw new Exception("Permission to view denied");
            }
            return filterSvc.ListReportFilters(sReportSID);
        }

        /// <summary>
        /// Returns the report's parameter definitions. GetReport uses these instead of filters to
        /// decide HasExposedFilters for Queue reports.
        /// </summary>
        public FilterSvc.ReportParameter[] GetReportParameters(string sReportSID)
        {
            FilterSvc.Service filterSvc = new FilterSvc.Service(_userToken);
            var report = filterSvc.Select(sReportSID);
            if (!filterSvc.CheckPermissions(ObjectType.Report, sReportSID, PermissionType.ViewConfig) &&
                !filterSvc.CheckPermissions(ObjectType.Report, report.CategorySID, PermissionType.ViewConfig))
            {
                throw new Exception("Permission to view denied");
            }
            return filterSvc.ListReportParameters(sReportSID);
        }

        public object[][] GetReportLimits(string sReportSID)
        {
            FilterSvc.Service filterSvc = new FilterSvc.Service(_userToken);
            var report = filterSvc.Select(sReportSID);
            if (!filterSvc.CheckPermissions(ObjectType.Report, sReportSID, PermissionType.ViewConfig) &&
                !filterSvc.CheckPermissions(ObjectType.Report, report.CategorySID, PermissionType.ViewConfig))
            {
                throw new Exception("Permission to view denied");
            }
            return filterSvc.ListReportLimits(sReportSID);
        }

        /// <summary>
        /// The returned name/value rows are turned into a dictionary by GenerateReportChart and
        /// GetReport, which read DatapointMax, DefaultChartType and OnlyChart from it.
        /// </summary>
        public object[][] GetReportChartOptions(string sReportSID)
        {
            FilterSvc.Service filterSvc = new FilterSvc.Service(_userToken);
            var report = filterSvc.Select(sReportSID);

            return filterSvc.ListReportChartOptions(sReportSID);
        }

        public object[][] GetReportQueryConfig(string sReportSID)
        {
            FilterSvc.Service filterSvc = new FilterSvc.Service(_userToken);
            var report = filterSvc.Select(sReportSID);
            if (!filterSvc.CheckPermissions(ObjectType.Report, sReportSID, PermissionType.ViewConfig) &&
                !filterSvc.CheckPermissions(ObjectType.Report, report.CategorySID, PermissionType.ViewConfig))
            {
                throw new Exception("Permission to view denied");
            }
            return filterSvc.GetReportQueryConfig(sReportSID);
        }

        /// <summary>
        /// Requires Edit rather than ViewConfig. It returns 1 once the settings are handed to the
        /// service, and any failure surfaces as an exception.
        /// </summary>
        public int SaveReportQueryConfig(string sReportSID, IEnumerable<object[]> queryConfigSettings)
        {
            FilterSvc.Service filterSvc = new FilterSvc.Service(_userToken);
            var report = filterSvc.Select(sReportSID);
            if (!filterSvc.CheckPermissions(ObjectType.Report, sReportSID, PermissionType.Edit) &&
                !filterSvc.CheckPermissions(ObjectType.Report, report.CategorySID, PermissionType.Edit))
            {
                throw new Exception("Permission to edit denied");
            }
            filterSvc.SaveReportQueryConfig(sReportSID, queryConfigSettings);
            return 1;
        }

        public string GetReportName(string report_sid)
        {
            var filterSvc = new FilterSvc.Service(_userToken);
            return filterSvc.Select(report_sid).Name;
        }

        /// <summary>
        /// Runs the report for charting and fills a chart XML template with the resulting rows,
        /// returning the document as a stream positioned at its start.
        /// </summary>
        public Stream GenerateReportChart(string sReportSID, string sSerializedFilters)
        {
            List<object[]> reportParams = new List<object[]>();
            // GetReport is called only for the report's Name, which becomes the chart title.
            var report = GetReport(sReportSID, null);

            reportParams.Add(new object[] { "filters", sSerializedFilters});

            var chartSettings = new CollectionConverter().ConvertArrayToDictionary(GetReportChartOptions(sReportSID));

            // When DatapointMax is set, it serves as both limit and count, so the query returns at
            // most that many rows. With no start, GenerateReportQuery uses page 0.
            if (chartSettings.ContainsKey("DatapointMax"))
            {
                reportParams.Add(new[] { "limit", chartSettings["DatapointMax"] });
                reportParams.Add(new[] { "count", chartSettings["DatapointMax"] });
            }

            // The final true sets GeneratingChart on the service, because sObjectType is null
            // here.
            DataItemsContainer container = GenerateReportQuery(sReportSID, null, reportParams.ToArray(),true);

            // The chart type is lowercased and defaults to "column", so "Pie" and "pie" both
            // choose the "pie_chart.xml" template.
            string chartType = chartSettings.ContainsKey("DefaultChartType") && chartSettings["DefaultChartType"] != null ? chartSettings["DefaultChartType"].ToString().ToLower() : null;

            if (string.IsNullOrEmpty(chartType))
            {
                chartType = "column";
            }
            string sOutput = null;

            string templateDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "charttemplates"));
            string templatePath = Path.GetFullPath(Path.Combine(templateDir, chartType + "_chart.xml"));

            // Both paths are fully resolved first, so a chart type whose file would land outside
            // charttemplates, for example one containing ..\ segments, is rejected before any file
            // is opened.
            if (!templatePath.StartsWith(templateDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Invalid chart type");
            }

            using (StreamReader sr = new StreamReader(templatePath))
            {
                sOutput = sr.ReadToEnd();
                sr.Close();
            }

           // The template must contain a root settings element; the data element is appended to it
           // below.
           sOutput = sOutput.Replace("@ReportTitle", report.Name);

            var doc = XDocument.Parse(sOutput);

            XElement container_el = new XElement("data");

            var cols = new FilterSvc.Service(_userToken).ListReportColumns(sReportSID).ToList();
            var data = new CollectionConverter().ConvertFlatArrayToDictionaryCollection(container.Items);

            // Every column whose ChartOption is "Datapoint" becomes a plotted value. The first
            // column marked "Series" supplies the category labels; First throws if no column has
            // that mark.
            var columns = (from rc in cols
                           where rc.ChartOption == "Datapoint"
                           select rc).ToArray();
            var seriesKey = (from rc in cols
                             where rc.ChartOption == "Series"
                             select rc).First();

            // A pie chart uses only the first Datapoint column: each row becomes one slice whose
            // value is that column and whose title is the Series column.
            if (chartType.Equals("Pie", StringComparison.OrdinalIgnoreCase))
            {
                container_el.Add(new XElement("pie"));

                XElement pie = container_el.Element("pie");
                int x = 0;
                foreach (Dictionary<string, object> d in data)
                {
                    XElement slice = new XElement("slice", d[columns[0].Alias]);

                    slice.Add(new XAttribute("title", d[seriesKey.Alias]));

                    pie.Add(slice);

                    x++;
                }
            }
            else
            {
                // Other chart types get one graph per Datapoint column, with gid values 0, 1, … in
                // column order.
                container_el.Add(new XElement("chart", new XElement("series"), new XElement("graphs")));

                int x = 0;
                foreach (ReportColumn c in columns)
                {
                    container_el.Element("chart").Element("graphs").Add(new XElement("graph", new XAttribute("gid", x.ToString()), new XAttribute("type", "column"), new XAttribute("title", c.Alias)));
                    x++;
                }

                XElement series_el = container_el.Element("chart").Element("series");
                XElement[] graphs = container_el.Element("chart").Element("graphs").Elements("graph").ToArray();

                // Each row adds one series label and one value to every graph, all sharing xid =
                // row index. For example, 2 Datapoint columns and 3 rows give series values with
                // xid 0–2, and graphs 0 and 1 each hold three values with xid 0–2.
                int sidx = 0;
                foreach (Dictionary<string, object> d in data)
                {
                    series_el.Add(new XElement("value", new XAttribute("xid", sidx.ToString()), d[seriesKey.Alias]));

                    for (int c = 0; c < graphs.Length; c++)
                    {
                        XElement value = null;
                        value = new XElement("value", new XAttribute("xid", sidx.ToString()), d[columns[c].Alias]);
                        graphs[c].Add(value);
                    }

                    sidx++;
                }
                
            }

            doc.Element("settings").Add(container_el);

            // The writer is flushed but not closed, so the MemoryStream it wraps stays open and
            // can be rewound and returned to the caller.
            XmlTextWriter xtw = new XmlTextWriter(new MemoryStream(), Encoding.UTF8);
            doc.Save(xtw);
            xtw.Flush();
            xtw.BaseStream.Position = 0;
            return xtw.BaseStream;
        }

        /// <summary>
        /// Runs the query without chart mode and returns only the "Query" entry of the container's
        /// Internal data. The result is null if that entry is absent or not a string.
        /// </summary>
        public string GenerateReportScript(string sReportSID, string sObjectType, object[][] oArrReportParams)
        {
            return GenerateReportQuery(sReportSID, sObjectType, oArrReportParams, false).Internal["Query"] as string;
        }

        public DataItemsContainer GenerateReportQuery(string sReportSID, string sObjectType, object[][] oArrReportParams)
        {
            return GenerateReportQuery(sReportSID, sObjectType, oArrReportParams, false);
        }

        /// <summary>
        /// Turns the flat parameter array (filters, total, limit, start, sort, dir) into arguments
        /// for the service, checks Run permission, and returns the query result container.
        /// </summary>
        public DataItemsContainer GenerateReportQuery(string sReportSID, string sObjectType, object[][] oArrReportParams, bool bForChart)
        {
            var report = new System.Collections.Hashtable();

            report = new CollectionConverter().ConvertFlatArrayToHashTable(oArrReportParams);

            List<Filter> filters = new List<Filter>();

            if (report["filters"] != null)
            {
                // Filters arrive as a serialized string. A null result from Deserialize becomes an
                // empty list, so the service always receives a list.
                filters = MelreTix.Service.Contracts.FilterService.Deserialize(report["filters"] as string);

                if (filters == null)
                {
                    filters = new List<Filter>();
                }
                else
                {
                    // An ExposeDateFilter entry with no value is dropped, so a date filter the
                    // user left blank does not restrict the query.
                    filters.RemoveAll(f => f.Field == "ExposeDateFilter" && f.Data.Value == null);
                }
            }

            var filterSvc = new FilterSvc.Service(_userToken);

            //Grab the report
            var rpt = filterSvc.Select(sReportSID);

            //CHECK FOR PERMISSIONS to user EXEC query configuration
            if (!filterSvc.CheckPermissions(ObjectType.Report, sReportSID, PermissionType.Run) &&
                !filterSvc.CheckPermissions(ObjectType.Report, rpt.CategorySID, PermissionType.Run))
            {
                throw new Exception("Permission to run denied");
            }

            // GeneratingChart is set only when no object type is given; otherwise the service
            // keeps its own value.
            if(string.IsNullOrEmpty(sObjectType))
            {
                filterSvc.GeneratingChart = bForChart;
            }

            // -1 for limit and start means no paging unless a numeric limit is supplied. total
            // stays 0 unless "total" is a string holding an integer.
            int limit = -1;
            int start = -1;
            int total = 0;

            if (report["total"] != null)
            {
                int.TryParse(report["total"] as string, out total);
            }

            if (report["limit"] != null)
            {
                int count = 0;
                if (int.TryParse(report["limit"].ToString(), out count))
                {
                    limit = count;
                    // start is a row offset, converted here to a page index by integer division.
                    // For example, start 50 with limit 25 gives page 2, and start 60 gives page 2
                    // as well.
                    start = Convert.ToInt32((report["start"] != null ? int.Parse(report["start"].ToString()) : 0) / limit);
                }
            }
            
            var sort = report["sort"] as string;
            var dir = report["dir"] as string;

            return filterSvc.GenerateReportQuery(sReportSID, start, limit, sort, dir, filters, total);
        }

        /// <summary>
        /// Runs the report unpaged from the first row (start -1), up to count rows when count is
        /// given, and writes the rows as comma- or tab-separated text. It also sets the download
        /// headers on the current WCF response.
        /// </summary>
        public Stream ReportExport(string sReportSID, string exptype, string start, string count, string filters, string total)
        {
            List<Filter> filterList = null;

            if (filters != null)
            {
                filterList = MelreTix.Service.Contracts.FilterService.Deserialize(filters);
            }

            if (filterList == null)
            {
                filterList = new List<Filter>();
            }

            var filterSvc = new FilterSvc.Service(_userToken);

            //Grab the report
            var rpt = filterSvc.Select(sReportSID);
            
            //CHECK FOR PERMISSIONS to user EXEC query configuration
            if (!filterSvc.CheckPermissions(ObjectType.Report, sReportSID, PermissionType.Run) &&
                !filterSvc.CheckPermissions(ObjectType.Report, rpt.CategorySID, PermissionType.Run))
            {
                throw new Exception("Permission to run denied");
            }

            // A null count or "0" leaves limit at 0.
            int limit = 0;
            int totalcnt = 0;

            if (!string.IsNullOrEmpty(total))
            {
                int.TryParse(total, out totalcnt);
            }

            if (count != null && count != "0")
            {
                limit = int.Parse(count);

                Convert.ToInt32(int.Parse(start) / limit);
            }

            DataItemsContainer oTempContainer = ProcessDataForExport(filterSvc.GenerateReportQuery(sReportSID, -1, limit, filterList, totalcnt));

            var ms = new MemoryStream();
            // An exptype ending in "ascii" writes ASCII; every other type writes UTF-8.
            TextWriter writer = new StreamWriter(ms, exptype.EndsWith("ascii") ? Encoding.ASCII : Encoding.UTF8);//xls seems to work w/ utf however
            
            var httpResponse = new HttpResponseMessageProperty();
            // The file extension is the first three characters of exptype, so "csvascii" downloads
            // as Name.csv; exptype therefore needs at least three characters.
            httpResponse.Headers.Add("Content-Disposition", "attachment; filename=\"" + rpt.Name + "." + exptype.Substring(0, 3) + "\"");

            if (exptype.StartsWith("csv"))
                httpResponse.Headers.Add("Content-Type", "application/csv");
            else if (exptype.Contains("txt"))
                httpResponse.Headers.Add("Content-Type", "text/tab-separated-values");
            else
                httpResponse.Headers.Add("Content-Type", "application/vnd.ms-excel");

            OperationContext.Current.OutgoingMessageProperties.Add(
                HttpResponseMessageProperty.Name, httpResponse);

            int row = 0;
            int startidx = 1;
            var oColumns = filterSvc.ListReportColumns(sReportSID);

            // For non-Custom reports whose first column alias contains "_LINK", that first column
            // is left out of every exported line. Otherwise all columns are written.
            if (rpt.ReportType == FilterSvc.ReportType.Custom || oColumns.First().Alias.IndexOf("_LINK") == -1)
            {
                startidx = 0;
            }

            foreach (object[] o in oTempContainer.Items)
            {
                // Each cell is written by the first matching rule: null becomes empty; for csv,
                // strings after row 0 are quoted with inner quotes doubled; for exactly "xls" or
                // "txt", strings with line breaks are quoted with CR removed and LF written as a
                // literal \n; anything else uses ToString.
                string[] output = new string[o.Length - startidx];

                for (int i = startidx; i < o.Length; i++)
                {
                    if (o[i] == null)
                    {
                        output[i - startidx] = "";
                    }
                    else if (exptype.StartsWith("csv") && o[i] is string && row != 0)
                    {
                        // Row 0 is not quoted, so the first line of a CSV file is written as plain
                        // text.
                        output[i - startidx] = "\"" + o[i].ToString().Replace("\"", "\"\"") + "\"";
                    }
                    else if ((exptype == "xls" || exptype == "txt") && o[i] is string && (o[i] as string).IndexOfAny(new[] { '\n', '\r' }) != -1)
                    {
                        output[i - startidx] = "\"" + o[i].ToString().Replace("\r", "").Replace("\n", "\\n") + "\"";
                    }
                    else
                    {
                        output[i - startidx] = (o[i] ?? "").ToString();
                    }
                }
                row++;

                // Any exptype not starting with "csv", including xls, is tab-separated.
                var outline = string.Join(exptype.StartsWith("csv") ? "," : "\t", output);
                writer.WriteLine(outline);
            }
            writer.Flush();
            ms.Position = 0;
            return ms;
        }
        
        /// <summary>
        /// Looks at each column's type text in ColumnInfo slot 1. Any text containing "TIME IN"
        /// goes to ConvertTimeInterval. Otherwise, text containing DATE or TIME but not UTC is
        /// localized. The same container is changed in place and returned.
        /// </summary>
        public DataItemsContainer ProcessDataForExport(DataItemsContainer di)
        {
            var idx = 0;
            foreach (var item in di.ColumnInfo)
            {
                if (item != null && item[1] != null)
                {
                    var ct = item[1] as string;
                    if (!string.IsNullOrEmpty(ct) && ct.ToUpper().Contains("TIME IN"))
                    {
                        ConvertTimeInterval(di, idx, ct);
                    }
                    else if (!string.IsNullOrEmpty(ct) && !ct.ToUpper().Contains("UTC"))
                    {
                        // Because the UTC test comes first, a column whose type mentions UTC is
                        // exported unchanged.
                        if (ct.ToUpper().Contains("DATE") || ct.ToUpper().Contains("TIME"))
                        {
                            LocalizeColumn(di, idx, ct);
                        }
                    }
                }
                idx++;
            }
            return di;
        }

        /// <summary>
        /// Rescales one column in place for every row except row 0.
        /// </summary>
        public void ConvertTimeInterval(DataItemsContainer di, int column, string sType)
        {
            if (di.Items.Count() <= 1)//if texts the column title
                return;

            for (var i = 1; i < di.Items.Count(); i++)
            {
                var o = di.Items.ElementAt(i);
                if(o[column] != null)
                {
                    try
                    {
                        // A cell that is not a boxed decimal throws on this cast; the empty catch
                        // skips it, leaving the value unchanged.
                        var t = (decimal)o[column];

                        // The switch matches only these exact lowercase strings, so a type such as
                        // "Time In Hours" passes the "TIME IN" test in ProcessDataForExport but is
                        // not converted here. As an example, 90 becomes 1.500 for hours, and 2880
                        // becomes 2.000 for days.
                        switch (sType)
                        {
                            case "time in hours":
                                o[column] = decimal.Round(t / 60, 3);
                                break;
                            case "time in days":
                                o[column] = decimal.Round(t / 60 / 24, 3);
                                break;
                        }
                    }
                    catch
                    { }
                }
            }
        }

        /// <summary>
        /// Converts one column of every row except row 0 from UTC into the time zone named by
        /// _userToken.TimeZone, replacing each DateTime with its string form.
        /// </summary>
        public void LocalizeColumn(DataItemsContainer di, int column, string sType)
        {
            if (di.Items.Count() <= 1)
            {
                return;
            }

            for (var i = 1; i < di.Items.Count(); i++)
            {
                var o = di.Items.ElementAt(i);

                if (o[column] != null)
                {
                    try
                    {
                        DateTime d = (DateTime)o[column];
                        // An unknown time zone id, or a cell that is not a DateTime, throws inside
                        // the try. The catch leaves that cell as it was.
                        TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(_userToken.TimeZone);

                        // DateTime.MinValue cells are left as DateTime values instead of being
                        // shifted.
                        if (d != DateTime.MinValue)
                        {
                            // ToString uses the current culture's default date and time format, so
                            // the exported text follows the server's culture settings.
                            o[column] = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(d, tz), DateTimeKind.Local).ToString();
                        }
                    }
                    catch
                    { }
                }
            }
        }
        /// <summary>
        /// Unlike the configuration getters above, this one requires Run permission, because
        /// exposed filters are what a user running the report fills in.
        /// </summary>
        public Obvetro.Workflow.AppService.DataItemsContainer GetExposedReportFilters(string sReportSID)
        {
            var filterSvc = new FilterSvc.Service(_userToken);

            //Grab the report
            var report = filterSvc.Select(sReportSID);

            //CHECK FOR PERMISSIONS to user EXEC query configuration
            if (!filterSvc.CheckPermissions(ObjectType.Report, sReportSID, PermissionType.Run) &&
                !filterSvc.CheckPermissions(ObjectType.Report, report.CategorySID, PermissionType.Run))
            {
                throw new Exception("Permission to run denied");
            }

            return filterSvc.ListExposedFilters(sReportSID);
        }

        /// <summary>
        /// Builds the contract Report from the service record. It adds PageSize from the report
        /// file, optionally HasExposedFilters, and chart defaults from the chart options. No
        /// permission check is made here.
        /// </summary>
        public Report GetReport(string sReportSID, string checkFilters)
        {
            var filterSvc = new FilterSvc.Service(_userToken);

            var report = Report.Converter.Import(filterSvc.Select(sReportSID));

            var reportFile = new FilterSvc.Service(_userToken).GetReportFile(sReportSID);

            // The report file must contain report/limits/PageSize with an integer value; otherwise
            // this line throws.
            report.PageSize = int.Parse(reportFile.Element("report").Element("limits").Element("PageSize").Value);

            // HasExposedFilters is computed only when checkFilters is non-empty; otherwise it
            // keeps the value set by Import.
            if (!string.IsNullOrEmpty(checkFilters))
            {
                // A report limit row ("ExposeDateFilter", "Yes") counts as an exposed filter even
                // if no filter or parameter has its Expose value set.
                var isdynamicExposeFilter = ((object[][])filterSvc.ListReportLimits(sReportSID)).Where(o => (o[0] as string).Equals("ExposeDateFilter") && (o[1] as string).Equals("Yes")).FirstOrDefault();

                // Queue reports mark exposed items on their parameters; all other report types
                // mark them on their filters.
                if (report.ReportType == MelreTix.Service.Contracts.ReportType.Queue)
                {
                    var exposedFilters = filterSvc.ListReportParameters(sReportSID);

                    report.HasExposedFilters = exposedFilters.Where(f => !string.IsNullOrEmpty(f.Expose)).FirstOrDefault() != null || isdynamicExposeFilter != null;
                }
                else
                {
                    var exposedFilters = filterSvc.ListReportFilters(sReportSID);

                    report.HasExposedFilters = exposedFilters.Where(f => !string.IsNullOrEmpty(f.Expose)).FirstOrDefault() != null || isdynamicExposeFilter != null;
                }
            }

            var ctr = new CollectionConverter().ConvertArrayToDictionary(filterSvc.ListReportChartOptions(sReportSID));

            // OnlyChart must be exactly "Yes", and it is overridden to false when the report does
            // not allow charts.
            report.DefaultsToChart = ctr.ContainsKey("OnlyChart") && ctr["OnlyChart"].ToString() == "Yes";

            if (!report.AllowChart)
            {
                report.DefaultsToChart = false;
            }

            // The chart type is passed through as stored, without the lowercasing and "column"
            // default that GenerateReportChart applies.
            report.ChartType = ctr.ContainsKey("DefaultChartType") ? ctr["DefaultChartType"] as string : null;

            return report;
        }

        /// <summary>
        /// Lists the category's reports of the given type. It throws unless the user holds
        /// permissionType on reports in general, then keeps only reports where the user holds it on
        /// the report or its category.
        /// </summary>
        public Report.List GetReportsByCategory(string category_sid, PermissionType permissionType, object reportType)
        {
            Report.List result = null;

            var reportServ = new FilterSvc.Service(_userToken);
            
            var reportsList = reportServ.List(category_sid, ReportFilterType.All, reportType);

            if (reportServ.CheckPermissions(ObjectType.Report, permissionType))
            {
                var outputList = (from r in reportsList where reportServ.CheckPermissions(ObjectType.Report, r.SID, permissionType) || reportServ.CheckPermissions(ObjectType.Report, r.CategorySID, permissionType) select Report.Converter.Import(r)).ToList();

                // TotalItemCnt counts every report the service listed, before the permission
                // filter, so it can be larger than the number of Items.
                result = new Report.List {TotalItemCnt = reportsList.Count, Items = outputList};
            }
            else
            {
                throw new Exception("Permission to view denied");
            }

            return result;
        }

        /// <summary>
        /// Lists reports the user may run: report_type "queue" selects Queue reports, and any other
        /// value, including null, selects Process reports.
        /// </summary>
        public Report.List GetMyReportsByCategory(string category_sid, string report_type)
        {
            return GetReportsByCategory(category_sid, PermissionType.Run, (report_type == "queue" ? Obvetro.Workflow.AppService.Report50.ReportType.Queue : Obvetro.Workflow.AppService.Report50.ReportType.Process));
        }
    }
}
