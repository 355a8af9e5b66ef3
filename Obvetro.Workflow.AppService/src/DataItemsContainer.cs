using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Serialized by data contract; only members marked DataMember travel, so a new property needs
    /// the attribute too.
    /// </summary>
    [DataContract]
    [KnownType(typeof(UpdateLogEntryType))] // the rows of a system update's log (SystemUpdater.MonitorFileUpdates)
    public class DataItemsContainer
    {
        [DataMember]
        public IEnumerable<object[]> Items { get; set; }

        [DataMember]
        public bool ColumnHeaders { get; set; }

        [DataMember]
        public int TotalItemCnt { get; set; }

        [DataMember]
        public IEnumerable<object[]> ColumnInfo { get; set; }

        /// <summary>
        /// Type name of each column by position, the row CollectionConverter.ConvertDataTableToFlatArray
        /// puts first when asked for data types; DiscreteFunctions.ParseDbType reads the names.
        /// </summary>
        [DataMember]
        public object[] ColumnDataTypes { get; set; }

        [DataMember]
        public int PageSize { get; set; }

        /// <summary>
        /// The report's meta data as JSON.
        /// </summary>
        [DataMember]
        public string Meta { get; set; }

        /// <summary>
        /// Values for internal use, such as the query behind the items ("Query").
        /// </summary>
        [DataMember]
        public System.Collections.Hashtable Internal { get; set; }

    }
}
