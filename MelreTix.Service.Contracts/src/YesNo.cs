/*
 * Data-contract yes/no flag, serialized by member name.
 */
using System.Runtime.Serialization;

namespace MelreTix.Service.Contracts
{
    [DataContract(Name = "YesNo")]
    public enum YesNo
    {
        [EnumMember]
        Yes = 1,

        /// <summary>
        /// Zero makes No the default for unset values.
        /// </summary>
        [EnumMember]
        No = 0
    }
}
