/*
 * Maps a database connection definition between this contract and the engine type of the same
 * name. Server, database, provider, credentials and custom connection string settings are copied
 * in both directions. Export also sets SID explicitly. Each direction returns null for null input
 * and ends with BaseContract.Converter, so inherited members are handled after the explicit
 * copies.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Obvetro.Workflow.AppService;

namespace MelreTix.Service.Contracts
{
    /// <summary>
    /// All settings here are strings, including the UseCustomConnString switch, and they pass
    /// through the Converter unchanged.
    /// </summary>
    [DataContract()]
    public class DatabaseConnection : BaseContract
    {
        [DataMember()]
        public string Name { get; set; }
        [DataMember()]
        public string Description { get; set; }
        [DataMember()]
        public string Server { get; set; }
        [DataMember()]
        public string DatabaseName { get; set; }
        [DataMember()]
        public string DBProvider { get; set; }
        [DataMember()]
        public string DBUserName { get; set; }
        /// <summary>
        /// DBPassword is a DataMember copied in both directions, so it appears in every serialized
        /// form of this contract, including list results.
        /// </summary>
        [DataMember()]
        public string DBPassword { get; set; }
        /// <summary>
        /// Kept as text. Neither this contract nor its Converter chooses between CustomConnString
        /// and the separate Server, DatabaseName and credential members.
        /// </summary>
        [DataMember()]
        public string UseCustomConnString { get; set; }
        [DataMember()]
        public string CustomConnString { get; set; }

        public DatabaseConnection(): base()
        {
        }

        /// <summary>
        /// Both methods build the target in one initializer and then call the base converter, which
        /// replaces any field it also sets.
        /// </summary>
        public class Converter
        {
            public static DatabaseConnection Import(Obvetro.Workflow.AppService.DatabaseConnection dbconn)
            {
                DatabaseConnection c = null;

                if (dbconn != null)
                {
                    c = new DatabaseConnection
                    {

                        Name = dbconn.Name,
                        Description = dbconn.Description,
                        Server = dbconn.Server,
                        DatabaseName = dbconn.DatabaseName,
                        DBProvider = dbconn.DBProvider,
                        DBUserName = dbconn.DBUserName,
                        DBPassword = dbconn.DBPassword,
                        UseCustomConnString = dbconn.UseCustomConnString,
                        CustomConnString = dbconn.CustomConnString
                    };

                    BaseContract.Converter.Import(dbconn, c);
                }

                return c;
            }

            /// <summary>
            /// Besides the members Import copies, Export sets SID explicitly in the initializer.
            /// </summary>
            public static Obvetro.Workflow.AppService.DatabaseConnection Export(DatabaseConnection dbconn)
            {
                Obvetro.Workflow.AppService.DatabaseConnection c = null;

                if (dbconn != null)
                {
                    c = new Obvetro.Workflow.AppService.DatabaseConnection
                    {

                        Name = dbconn.Name,
                        Description = dbconn.Description,
                        SID = dbconn.SID,
                        Server = dbconn.Server,
                        DatabaseName = dbconn.DatabaseName,
                        DBProvider = dbconn.DBProvider,
                        DBUserName = dbconn.DBUserName,
                        DBPassword = dbconn.DBPassword,
                        UseCustomConnString = dbconn.UseCustomConnString,
                        CustomConnString = dbconn.CustomConnString
                    };

                    BaseContract.Converter.Export(dbconn, c);
                }

                return c;
            }
        }

        [DataContract()]
        public class List : ObjectList
        {
            /// <summary>
            /// Items is null until a caller assigns a list.
            /// </summary>
            [DataMember()]
            public List<DatabaseConnection> Items { get; set; }
        }

    }
}
