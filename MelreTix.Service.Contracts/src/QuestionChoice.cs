/*
 * Converts the answer choices of a question between the service contract and the workflow
 * FormBuilder choice. The contract renames ChoiceLabel and ChoiceValue to Label and Value, and
 * Import and Export apply that renaming in opposite directions before calling the base converter.
 * Selected passes between the two YesNo enums by a numeric cast.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obvetro.Workflow.AppService.FormBuilder;

namespace MelreTix.Service.Contracts
{
    [DataContract]
    public class QuestionChoice : BaseContract
    {
        [DataMember]
        public string Label { get; set; }
        [DataMember]
        public string Value { get; set; }
        /// <summary>
        /// QuestionSID and FormSID lack DataMember, so they are not serialized. They survive only
        /// object-to-object conversion, and a choice deserialized from a client arrives with both
        /// set to null.
        /// </summary>
        public string QuestionSID { get; set; }
        public string FormSID { get; set; }
        [DataMember]
        public YesNo Selected { get; set; }
        [DataMember]
        public int Ordinal { get; set; }

        public class Converter
        {
            /// <summary>
            /// A null argument throws a NullReferenceException in either direction.
            /// </summary>
            public static QuestionChoice Import(Obvetro.Workflow.AppService.FormBuilder.QuestionChoice questionChoice)
            {
                QuestionChoice q = new QuestionChoice()
                {
                    FormSID = questionChoice.FormSID,
                    Label = questionChoice.ChoiceLabel,
                    Value = questionChoice.ChoiceValue,
                    Selected = (YesNo)questionChoice.Selected,
                    Ordinal = questionChoice.Ordinal,
                    QuestionSID = questionChoice.QuestionSID
                };

                BaseContract.Converter.Import(questionChoice, q);

                return q;
            }

            public static Obvetro.Workflow.AppService.FormBuilder.QuestionChoice Export(QuestionChoice questionChoice)
            {
                Obvetro.Workflow.AppService.FormBuilder.QuestionChoice q = new Obvetro.Workflow.AppService.FormBuilder.QuestionChoice()
                {
                    FormSID = questionChoice.FormSID,
                    ChoiceLabel = questionChoice.Label,
                    ChoiceValue = questionChoice.Value,
                    Selected = (Obvetro.Workflow.AppService.YesNo)questionChoice.Selected,
                    Ordinal = questionChoice.Ordinal,
                    QuestionSID = questionChoice.QuestionSID
                };
                BaseContract.Converter.Export(questionChoice, q);

                return q;
            }
        }

        [DataContract]
        public new class List : ObjectList
        {
            [DataMember]
            public System.Collections.Generic.List<QuestionChoice> Items { get; set; }
        }
    }
}
