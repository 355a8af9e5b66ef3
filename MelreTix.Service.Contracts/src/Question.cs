/*
 * Converts a form question between the FormBuilder service type and a serializable contract.
 * Converter.Import fills the contract from the service question, and Converter.Export builds a new
 * service question from the contract. Each first copies the question fields in an object
 * initializer and then calls BaseContract.Converter to copy the shared base fields onto the
 * finished object. Neither converter touches the three child lists, so a caller that needs
 * choices, attributes or columns must move them separately.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Obvetro.Workflow.AppService.FormBuilder;

namespace MelreTix.Service.Contracts
{
    /// <summary>
    /// Question definition; Choices, ConfigAttributes and Columns are not data members, so they are
    /// neither serialized nor filled by the converters.
    /// </summary>
    [DataContract]
    public class Question : BaseContract
    {
        #region Proto-Contract
        /// <summary>
        /// Every member from here to Ordinal is listed by hand in both Import and Export, so a new
        /// data member also needs a line in each converter, or it is lost in that direction.
        /// </summary>
        [DataMember]
        public string ClientID { get; set; }
        [DataMember]
        public string FormSID { get; set; }
        [DataMember]
        public string Label { get; set; }
        [DataMember]
        public string Help { get; set; }
        [DataMember]
        public string Section { get; set; }
        [DataMember]
        public int Page { get; set; }
        /// <summary>
        /// This property uses the FormBuilder enum type itself, so both converters assign it
        /// directly with no cast, unlike Required.
        /// </summary>
        [DataMember]
        public Obvetro.Workflow.AppService.FormBuilder.QuestionType QuestionType { get; set; }
        /// <summary>
        /// Read-only text form of QuestionType for clients; the empty setter lets deserialization
        /// succeed and discards the incoming value.
        /// </summary>
        [DataMember]
        public string QuestionTypeF { get { return QuestionType.ToString(); } set { } }
        /// <summary>
        /// The contract's YesNo and the service's YesNo are converted by a plain numeric cast both
        /// ways, so their members must keep the same underlying values, or Yes and No will swap or
        /// fall out of range.
        /// </summary>
        [DataMember]
        public YesNo Required { get; set; }
        /// <summary>
        /// The blank line does not detach this attribute; it still applies to ValidatorRegex, the
        /// next declaration.
        /// </summary>
        [DataMember]

        public string ValidatorRegex { get; set; }
        [DataMember]
        public string ValidatorMessage { get; set; }
        [DataMember]
        public int Maxlength { get; set; }
        /// <summary>
        /// These connection and query strings travel as plain text in both directions, and the
        /// converters copy them without checking them.
        /// </summary>
        [DataMember]
        public string DbSourceConnString { get; set; }
        [DataMember]
        public string DbSourceQuery { get; set; }
        [DataMember]
        public string DbSourceLabelColumn { get; set; }
        [DataMember]
        public string DbSourceValueColumn { get; set; }
        [DataMember]
        public string DbAddlMappedFields { get; set; }
        [DataMember]
        public string DbHiddenSearchFields { get; set; }
        [DataMember]
        public string DbProvider { get; set; }
        [DataMember]
        public string DatabaseConnectionSID { get; set; }
        [DataMember]
        public int Ordinal { get; set; }
        #endregion

        /// <summary>
        /// Inside Question, List&lt;...&gt; with one type argument still resolves to the generic
        /// collection, because the nested non-generic List class has a different arity.
        /// </summary>
        public List<QuestionChoice> Choices { get; set; }
        public List<QuestionAttribute> ConfigAttributes { get; set; }
        public List<QuestionLineItemColumn> Columns { get; set; }

        public class Converter
        {
            /// <summary>
            /// Copies every contract field, then base fields; child lists are left null and must be
            /// filled by the caller.
            /// </summary>
            public static Question Import(Obvetro.Workflow.AppService.FormBuilder.Question question)
            {
                // There is no null check, so a null argument throws NullReferenceException at the
                // first property read.
                Question q = new Question()
                {
                    ClientID = question.ClientID,
                    FormSID = question.FormSID,
                    Label = question.Label,
                    Help = question.Help,
                    Section = question.Section,
                    Page = question.Page,
                    QuestionType = question.QuestionType,
                    Required = (YesNo)question.Required,
                    ValidatorRegex = question.ValidatorRegex,
                    ValidatorMessage = question.ValidatorMessage,
                    Maxlength = question.Maxlength,
                    DatabaseConnectionSID = question.DatabaseConnectionSID,
                    DbSourceConnString = question.DbSourceConnString,
                    DbSourceQuery = question.DbSourceQuery,
                    DbSourceLabelColumn = question.DbSourceLabelColumn,
                    DbSourceValueColumn = question.DbSourceValueColumn,
                    DbAddlMappedFields = question.DbAddlMappedFields,
                    DbHiddenSearchFields = question.DbHiddenSearchFields,
                    DbProvider = question.DbProvider,
                    Ordinal = question.Ordinal
                };
                // The base copy runs after the initializer so it writes onto the already built
                // contract.
                BaseContract.Converter.Import(question, q);

                return q;
            }

            /// <summary>
            /// Reverse of Import with the same field set; no null check.
            /// </summary>
            public static Obvetro.Workflow.AppService.FormBuilder.Question Export(Question question)
            {
                Obvetro.Workflow.AppService.FormBuilder.Question q = new Obvetro.Workflow.AppService.FormBuilder.Question()
                {
                    ClientID = question.ClientID,
                    FormSID = question.FormSID,
                    Label = question.Label,
                    Help = question.Help,
                    Section = question.Section,
                    Page = question.Page,
                    QuestionType = question.QuestionType,
                    Required = (Obvetro.Workflow.AppService.YesNo)question.Required,
                    ValidatorRegex = question.ValidatorRegex,
                    ValidatorMessage = question.ValidatorMessage,
                    Maxlength = question.Maxlength,
                    DatabaseConnectionSID = question.DatabaseConnectionSID,
                    DbSourceConnString = question.DbSourceConnString,
                    DbSourceQuery = question.DbSourceQuery,
                    DbSourceLabelColumn = question.DbSourceLabelColumn,
                    DbSourceValueColumn = question.DbSourceValueColumn,
                    DbAddlMappedFields = question.DbAddlMappedFields,
                    DbHiddenSearchFields = question.DbHiddenSearchFields,
                    DbProvider = question.DbProvider,
                    Ordinal = question.Ordinal
                };
                // The base fields go last, onto the new service question. Its child lists are
                // never set here, so exported choices, attributes and columns are not carried
                // over.
                BaseContract.Converter.Export(question, q);

                return q;
            }
        }

        /// <summary>
        /// XmlRoot gives the list element the name "questionlist".
        /// </summary>
        [DataContract]
        [XmlRoot(ElementName = "questionlist", Namespace = "api.workflow.example")]
        public new class List : ObjectList
        {
            /// <summary>
            /// The enclosing List is declared with new, which hides an inherited member of the same
            /// name. Items is serialized under the questionlist root.
            /// </summary>
            [DataMember]
            public List<Question> Items { get; set; }
        }

    }
}
