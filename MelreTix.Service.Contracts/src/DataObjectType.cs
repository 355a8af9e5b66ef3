/*
 * Maps a data object type between this contract and the engine type of the same name. Each
 * Converter method copies the table and column settings explicitly and then calls
 * BaseContract.Converter. EditTableDesign and EditTableContent are copied in neither direction.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obvetro.Workflow.AppService;

namespace MelreTix.Service.Contracts
{
    /// <summary>
    /// DatabaseConnectionSid holds the SID of a DatabaseConnection as a string. Nothing here checks
    /// that it refers to an existing connection.
    /// </summary>
    [DataContract()]
    public class DataObjectType : BaseContract
    {
        [DataMember()]
        public string Name { get; set; }
        [DataMember()]
        public string Description { get; set; }
        [DataMember()]
        public string DatabaseConnectionSid { get; set; }
        [DataMember()]
        public string TableName { get; set; }
        /// <summary>
        /// EditTableDesign and EditTableContent are set by neither Converter method. A value sent
        /// by a client is therefore not passed to the engine, and these members come back null on
        /// Import.
        /// </summary>
        [DataMember()]
        public string EditTableDesign { get; set; }
        [DataMember()]
        public string EditTableContent { get; set; }
        [DataMember()]
        public string NameColumn { get; set; }
        [DataMember()]
        public string IDColumn { get; set; }
        [DataMember()]
        public string DescColumn { get; set; }

        public DataObjectType()
        {
        }


        public class Converter
        {
            /// <summary>
            /// Returns null for null input. Otherwise it copies the explicit members first and then
            /// lets the base converter fill inherited ones.
            /// </summary>
            public static DataObjectType Import(Obvetro.Workflow.AppService.DataObjectType dotype)
            {
                DataObjectType c = null;

                if (dotype != null)
                {
                    c = new DataObjectType
                    {

                        Name = dotype.Name,
                        Description = dotype.Description,
                        DatabaseConnectionSid = dotype.DatabaseConnectionSid,
                        TableName = dotype.TableName,
                        NameColumn = dotype.NameColumn,
                        IDColumn = dotype.IDColumn,
                        DescColumn = dotype.DescColumn
                    };

                    BaseContract.Converter.Import(dotype, c);
                }

                return c;
            }

            public static Obvetro.Workflow.AppService.DataObjectType Export(DataObjectType dotype)
            {
                Obvetro.Workflow.AppService.DataObjectType c = null;

                if (dotype != null)
                {
                    // SID is assigned here on Export only. The base converter runs afterwards and
                    // replaces any field it also writes.
                    c = new Obvetro.Workflow.AppService.DataObjectType
                    {

                        Name = dotype.Name,
                        Description = dotype.Description,
                        SID = dotype.SID,
                        DatabaseConnectionSid = dotype.DatabaseConnectionSid,
                        TableName = dotype.TableName,
                        NameColumn = dotype.NameColumn,
                        DescColumn = dotype.DescColumn,
                    };

                    BaseContract.Converter.Export(dotype, c);
                }

                return c;
            }
        }

        /// <summary>
        /// Items is null until a caller assigns a list.
        /// </summary>
        [DataContract()]
        public class List : ObjectList
        {
            [DataMember()]
            public List<DataObjectType> Items { get; set; }
        }


    }
}
