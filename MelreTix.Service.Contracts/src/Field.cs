/*
 * Name, value and message triple, used as input to FieldMapper's reflection-based property
 * assignment.
 */
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace MelreTix.Service.Contracts
{
    [DataContract()]
    public class Field
    {
        [DataMember()]
        public string Name { get; set; }
        [DataMember()]
        public string Value { get; set; }
        [DataMember()]
        public string Message { get; set; }
    }
}
