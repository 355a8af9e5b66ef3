/*
 * Carries report metadata over the service contract and converts it to and from the workflow
 * library's Report50.Report. Each converter method builds a new object field by field and then
 * passes the source and the new object to BaseContract's converter. Enums cross between the two
 * sides by cast, which keeps the numeric value. The nested List wraps a collection of reports for
 * serialization as an ObjectList.
 */
namespace MelreTix.Service.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Web;
    using System.Runtime.Serialization;    
    using Obvetro.Workflow.AppService;
    
    [DataContract]
    public class Report : BaseContract 
	{    
		[DataMember] public string Name { get; set; }
        [DataMember] public string Category { get; set; }
        [DataMember] public string CategorySID { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string ObjectSID { get; set; }
        [DataMember] public string ObjectName { get; set; }
        [DataMember] public ObjectType ObjectType { get; set; }
        [DataMember] public ReportType ReportType { get; set; }
        [DataMember] public ReportDataType DataType { get; set; }
        [DataMember] public bool HasExposedFilters { get; set; }
        [DataMember] public bool DefaultsToChart { get; set; }
        [DataMember] public bool AllowChart { get; set; }
        [DataMember] public bool HideInMyReports { get; set; }
        [DataMember] public string ChartType { get; set; }
        [DataMember] public int PageSize { get; set; }

        #region Converter

        public class Converter 
        {
            /// <summary>
            /// Copies the source's fields onto a new Report, and CategoryName arrives as Category.
            /// ObjectName, HasExposedFilters, DefaultsToChart, ChartType and PageSize are not set,
            /// so they keep false, null or 0. A null report is not checked, so reading its first
            /// property throws NullReferenceException.
            /// </summary>
            public static Report Import(Obvetro.Workflow.AppService.Report50.Report report)
            {
                Report rep = new Report
                {
                    CategorySID = report.CategorySID
                    , Name = report.Name
                    , Category = report.CategoryName
                    , Description = report.Description
                    , ObjectType = (ObjectType)report.ObjectType
                    , ObjectSID = report.ObjectSID
                    , ReportType = (ReportType)report.ReportType
                    , DataType = (ReportDataType)report.DataType
                    , AllowChart = report.AllowChart
                    , HideInMyReports = report.HideInMyReports
                };
                BaseContract.Converter.Import(report, rep);
                return rep;
            }

            /// <summary>
            /// Reverses Import, so Category goes back to CategoryName, and unlike Import it also
            /// copies ObjectName. The enum casts keep the underlying number, so a ReportType of
            /// value 2 is still 2 on the workflow side, whatever name it has there. A null report
            /// throws as it does in Import.
            /// </summary>
            public static Obvetro.Workflow.AppService.Report50.Report Export(Report report)
            {
                Obvetro.Workflow.AppService.Report50.Report rep = new Obvetro.Workflow.AppService.Report50.Report
                {
                    CategorySID = report.CategorySID
                    , Name = report.Name
                    , Description = report.Description
                    , CategoryName = report.Category
                    , ObjectType = (Obvetro.Workflow.AppService.ObjectType)report.ObjectType
                    , ObjectName = report.ObjectName
                    , ObjectSID = report.ObjectSID
                    , ReportType = (Obvetro.Workflow.AppService.Report50.ReportType)report.ReportType
                    , DataType = (Obvetro.Workflow.AppService.Report50.ReportDataType)report.DataType
                    , AllowChart = report.AllowChart
                    , HideInMyReports = report.HideInMyReports
                };

                BaseContract.Converter.Export(report, rep);
                return rep;
            }

		}
        #endregion  

        [DataContract]
        public class List : ObjectList
        {
            /// <summary>
            /// Written with a type argument, List&lt;Report&gt; names the generic collection, not
            /// this nested non-generic List.
            /// </summary>
            [DataMember]
            public List<Report> Items { get; set; }
        }
    }
}
