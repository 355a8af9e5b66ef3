/*
 * Maps one attribute value and its column metadata between this contract and the engine's
 * DataObjectAttributeValue. Import and Export copy the same twelve members, so these members
 * round-trip unchanged. Unlike the other contracts' converters, neither direction calls
 * BaseContract.Converter, so inherited members start at their defaults on each new object.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obvetro.Workflow.AppService;

namespace MelreTix.Service.Contracts
{
    /// <summary>
    /// MandatoryColumn, Required and ShowOnForm are strings, not bools. The Converter copies them
    /// as text without parsing or validating them.
    /// </summary>
    [DataContract()]
    public class DataObjectAttributeValue : BaseContract
    {
        [DataMember()]
        public string AttributeName { get; set; }
        [DataMember()]
        public string AttributeValue { get; set; }
        [DataMember()]
        public string ColumnLabel { get; set; }
        [DataMember()]
        public string ColumnType { get; set; }
        [DataMember()]
        public string ColumnWidth { get; set; }
        [DataMember()]
        public string ColumnSID { get; set; }
        [DataMember()]
        public string DataObjectTypeSID { get; set; }
        [DataMember()]
        public string DataObjectID { get; set; }
        [DataMember()]
        public string MandatoryColumn { get; set; }
        /// <summary>
        /// An int, so a contract deserialized without it reads 0, which cannot be told apart from
        /// an explicit 0.
        /// </summary>
        [DataMember()]
        public int Ordinal { get; set; }
        [DataMember()]
        public string Required { get; set; }
        [DataMember()]
        public string ShowOnForm { get; set; }

        public DataObjectAttributeValue()
        {
        }


        /// <summary>
        /// Both methods return null for null input and copy member by member. Neither calls
        /// BaseContract.Converter, so inherited members such as ID or SID are not carried in either
        /// direction.
        /// </summary>
        public class Converter
        {
            public static DataObjectAttributeValue Import(Obvetro.Workflow.AppService.DataObjectAttributeValue dob)
            {
                DataObjectAttributeValue c = null;

                if (dob != null)
                {
                    c = new DataObjectAttributeValue
                    {
                        AttributeName = dob.AttributeName,
                        AttributeValue = dob.AttributeValue,
                        ColumnLabel = dob.ColumnLabel,
                        ColumnType = dob.ColumnType,
                        ColumnWidth = dob.ColumnWidth,
                        ColumnSID = dob.ColumnSID,
                        DataObjectID = dob.DataObjectID,
                        DataObjectTypeSID = dob.DataObjectTypeSID,
                        MandatoryColumn = dob.MandatoryColumn,
                        Ordinal = dob.Ordinal,
                        Required = dob.Required,
                        ShowOnForm = dob.ShowOnForm
                    };
                }

                return c;
            }

            /// <summary>
            /// Copies exactly the same members as Import, so Import(Export(x)) reproduces all
            /// twelve declared members of x but none of its inherited ones.
            /// </summary>
            public static Obvetro.Workflow.AppService.DataObjectAttributeValue Export(DataObjectAttributeValue dob)
            {
                Obvetro.Workflow.AppService.DataObjectAttributeValue c = null;

                if (dob != null)
                {
                    c = new Obvetro.Workflow.AppService.DataObjectAttributeValue
                    {
                        AttributeName = dob.AttributeName,
                        AttributeValue = dob.AttributeValue,
                        ColumnLabel = dob.ColumnLabel,
                        ColumnType = dob.ColumnType,
                        ColumnWidth = dob.ColumnWidth,
                        ColumnSID = dob.ColumnSID,
                        DataObjectID = dob.DataObjectID,
                        DataObjectTypeSID = dob.DataObjectTypeSID,
                        MandatoryColumn = dob.MandatoryColumn,
                        Ordinal = dob.Ordinal,
                        Required = dob.Required,
                        ShowOnForm = dob.ShowOnForm
                    };
                }

                return c;
            }
        }

        [DataContract()]
        public class List : ObjectList
        {
            /// <summary>
            /// Not initialized, so Items is null until a caller assigns a list.
            /// </summary>
            [DataMember()]
            public List<DataObjectAttributeValue> Items { get; set; }
        }


    }
}
