/*
 * Converts question attributes, which are typed key-value pairs with an ordinal, between the
 * service contract and the workflow FormBuilder type. Import and Export copy the same five members
 * in opposite directions and then call the base converter. The nested List wraps a collection of
 * attributes for serialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obvetro.Workflow.AppService.FormBuilder;

namespace MelreTix.Service.Contracts
{
    [DataContract]
    public class QuestionAttribute : BaseContract
    {
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Key { get; set; }
        [DataMember]
        public string Value { get; set; }
        [DataMember]
        public int Ordinal { get; set; }

        /// <summary>
        /// Without DataMember, this property is left out of data contract serialization, so clients
        /// neither see nor send it, yet the converters still carry it between objects.
        /// </summary>
        public string QuestionSID { get; set; }

        public class Converter
        {
            /// <summary>
            /// There is no null check here. A null argument throws a NullReferenceException, unlike
            /// the Group and Holiday converters, which return null.
            /// </summary>
            public static QuestionAttribute Import(Obvetro.Workflow.AppService.FormBuilder.QuestionAttribute questionAttribute)
            {
                QuestionAttribute q = new QuestionAttribute
                {
                    Type = questionAttribute.Type,
                    Key = questionAttribute.Key,
                    Value = questionAttribute.Value,
                    Ordinal = questionAttribute.Ordinal,
                    QuestionSID = questionAttribute.QuestionSID
                };

                BaseContract.Converter.Import(questionAttribute, q);

                return q;
            }

            public static Obvetro.Workflow.AppService.FormBuilder.QuestionAttribute Export(QuestionAttribute questionAttribute)
            {
                Obvetro.Workflow.AppService.FormBuilder.QuestionAttribute q = new Obvetro.Workflow.AppService.FormBuilder.QuestionAttribute
                {
                    Type = questionAttribute.Type,
                    Key = questionAttribute.Key,
                    Value = questionAttribute.Value,
                    Ordinal = questionAttribute.Ordinal,
                    QuestionSID = questionAttribute.QuestionSID
                };

                BaseContract.Converter.Export(questionAttribute, q);

                return q;
            }
        }

        [DataContract]
        public new class List : ObjectList
        {
            [DataMember]
            public System.Collections.Generic.List<QuestionAttribute> Items { get; set; }
        }
    }
}
