/*
 * Maps a data object link between this contract and the engine type of the same name. The link's
 * name, description, table name and LinkedTypes text are copied in both directions. Export
 * additionally sets SID in its initializer before the base converter runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Obvetro.Workflow.AppService;

namespace MelreTix.Service.Contracts
{
    [DataContract()]
    public class DataObjectLink : BaseContract
    {
        [DataMember()]
        public string Name { get; set; }
        [DataMember()]
        public string Description { get; set; }
        [DataMember()]
        public string TableName { get; set; }
        [DataMember()]
        public string LinkedTypes { get; set; }

        public DataObjectLink(): base()
        {
        }

        public class Converter
        {
            /// <summary>
            /// Import sets no SID in the initializer. Any SID on the result comes only from the
            /// base converter call that follows.
            /// </summary>
            public static DataObjectLink Import(Obvetro.Workflow.AppService.DataObjectLink dolink)
            {
                DataObjectLink c = null;

                if (dolink != null)
                {
                    c = new DataObjectLink
                    {

                        Name = dolink.Name,
                        Description = dolink.Description,
                        TableName = dolink.TableName,
                        LinkedTypes = dolink.LinkedTypes,
                    };

                    BaseContract.Converter.Import(dolink, c);
                }

                return c;
            }

            public static Obvetro.Workflow.AppService.DataObjectLink Export(DataObjectLink dolink)
            {
                Obvetro.Workflow.AppService.DataObjectLink c = null;

                if (dolink != null)
                {
                    // Export names SID explicitly. The base converter then runs after it and
                    // replaces it if it sets SID too.
                    c = new Obvetro.Workflow.AppService.DataObjectLink
                    {
                        Name = dolink.Name,
                        Description = dolink.Description,
                        SID = dolink.SID,
                        TableName = dolink.TableName,
                        LinkedTypes = dolink.LinkedTypes,
                    };

                    BaseContract.Converter.Export(dolink, c);
                }

                return c;
            }
        }


        /// <summary>
        /// Follows the same pattern as the other wrappers, with Items left null until assigned.
        /// </summary>
        [DataContract()]
        public class List : ObjectList
        {
            [DataMember()]
            public List<DataObjectLink> Items { get; set; }
        }

    }
}
