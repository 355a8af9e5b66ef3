using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Serialized by data contract; only members marked DataMember travel, so a new property needs
    /// the attribute too.
    /// </summary>
    [DataContract]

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

        [DataMember]
        public int PageSize { get; set; }

    }
}
