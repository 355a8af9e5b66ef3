/*
 * Converts the column definitions of a line-item question between the service contract and the
 * workflow FormBuilder type. Import and Export copy the same eight members under identical names
 * in opposite directions, then call the base converter, so a round trip leaves those members as
 * they were. The nested List wraps a collection of columns for serialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obvetro.Workflow.AppService.FormBuilder;

namespace MelreTix.Service.Contracts
{
    [DataContract]
    public class QuestionLineItemColumn : BaseContract
    {
        [DataMember]
        public string ColumnLabel { get; set; }
        [DataMember]
        public string ColumnType { get; set; }
        [DataMember]
        public string ColumnStyle { get; set; }
        /// <summary>
        /// Width, style, type and the extra configuration are opaque strings here, copied without
        /// parsing or checking.
        /// </summary>
        [DataMember]
        public string ColumnWidth { get; set; }
        [DataMember]
        public string ExtraConfig { get; set; }
        /// <summary>
        /// These two IDs lack DataMember and are not serialized, so a column built from a client
        /// request carries null for both until code sets them.
        /// </summary>
        public string QuestionSID { get; set; }
        public string FormSID { get; set; }
        /// <summary>
        /// Ordinal is copied unchanged in both directions, so column order comes entirely from the
        /// source object; nothing renumbers or sorts the columns.
        /// </summary>
        [DataMember]
        public int Ordinal { get; set; }
        public class Converter
        {
            /// <summary>
            /// Neither direction checks for null. A null argument throws a NullReferenceException
            /// when the initializer reads it.
            /// </summary>
            public static QuestionLineItemColumn Import(Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumn questionLineItemColumn)
            {
                QuestionLineItemColumn q = new QuestionLineItemColumn()
                {
                    ColumnLabel = questionLineItemColumn.ColumnLabel,
                    ColumnStyle = questionLineItemColumn.ColumnStyle,
                    ColumnType = questionLineItemColumn.ColumnType,
                    ColumnWidth = questionLineItemColumn.ColumnWidth,
                    ExtraConfig = questionLineItemColumn.ExtraConfig,
                    Ordinal = questionLineItemColumn.Ordinal,
                    FormSID = questionLineItemColumn.FormSID,
                    QuestionSID = questionLineItemColumn.QuestionSID

                };

                BaseContract.Converter.Import(questionLineItemColumn, q);

                return q;
            }

            public static Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumn Export(QuestionLineItemColumn questionLineItemColumn)
            {
                Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumn q = new Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumn()
                {
                    ColumnLabel = questionLineItemColumn.ColumnLabel,
                    ColumnStyle = questionLineItemColumn.ColumnStyle,
                    ColumnType = questionLineItemColumn.ColumnType,
                    ColumnWidth = questionLineItemColumn.ColumnWidth,
                    ExtraConfig = questionLineItemColumn.ExtraConfig,
                    Ordinal = questionLineItemColumn.Ordinal,
                    FormSID = questionLineItemColumn.FormSID,
                    QuestionSID = questionLineItemColumn.QuestionSID
                };

                BaseContract.Converter.Export(questionLineItemColumn, q);

                return q;
            }
        }

        [DataContract]
        public new class List : ObjectList
        {
            [DataMember]
            public System.Collections.Generic.List<QuestionLineItemColumn> Items { get; set; }
        }
    }
}
