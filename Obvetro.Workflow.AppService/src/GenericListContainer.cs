/*
 * Data contract that carries one untyped Items value together with a total item count.
 */
using System.Runtime.Serialization;

namespace Obvetro.Workflow.AppService
{
    [DataContract]
    public class GenericListContainer
    {
        [DataMember]
        public object Items { get; set; }

        [DataMember]
        public int TotalItemCnt { get; set; }
    }
}
