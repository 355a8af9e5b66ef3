/*
 * Stores named database connection definitions (name, provider, connection string and password) in
 * the ConnectionString table and reads them back. A nested service class does all the database
 * work. Every service method builds a fresh QueryGenerator from the service token, has it generate
 * SQL for the ConnectionString table keyed on SID, and executes it. The read methods then map the
 * returned DataTable onto ConnectionString objects. Each object the service writes or returns gets
 * the service token assigned to its _token field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using System.Web.Services;
using Obvetro.ObjConversionService;

namespace Obvetro.Workflow.AppService
{
    [DataContract]
    public class ConnectionString: BaseObject
    {
        [DataMember]
        public string ConnectionName { get; set; }
        [DataMember]
        public string Provider { get; set; }
        [DataMember]
        public string ConnStr { get; set; }
        [DataMember]
        public string Password { get; set; }


        public class ConnectionStringService : BaseService
        {
            public ConnectionStringService(Token t) : base(t) { }

            /// <summary>
            /// The caller supplies the SID, and nothing here generates one. Columns and values are
            /// passed positionally as name, value, name, value, so adding a column means adding
            /// both entries together.
            /// </summary>
            public ConnectionString Insert(ConnectionString connString)
            {
                QueryGenerator qg = new QueryGenerator(_token, true);
                connString._token = _token;
                
                qg.CreateInsertStatement("ConnectionString",
                    "SID", connString.SID,
                    "ConnectionName", connString.ConnectionName, 
                    "ConnStr", connString.ConnStr, 
                    "Provider", connString.Provider, 
                    "Password", connString.Password);

                qg.ExecuteQuery(QueryReturnType.NonQuery);

                return connString;

            }

            public ConnectionString Update(ConnectionString connString, params string[] updatePropertyNames)
            {
                QueryGenerator qg = new QueryGenerator(this._token, true);
                connString._token = _token;

                // Only the properties named in updatePropertyNames go into the dictionary, so only
                // those columns appear in the UPDATE, and the row is matched on the object's SID.
                var connProps = new CollectionConverter().ConvertObjectToDictionary(connString, updatePropertyNames);

                qg.CreateUpdateStatement("ConnectionString", "SID", connString.SID, connProps);
                qg.ExecuteQuery(QueryReturnType.NonQuery);

                return connString;
            }

            public int Delete(string sConnectionSID)
            {
                QueryGenerator qg = new QueryGenerator(this._token, true);

                qg.CreateDeleteStatement("ConnectionString", "SID", sConnectionSID);

                return (int)qg.ExecuteQuery(QueryReturnType.NonQuery);
            }

            public ConnectionString  Select(string sConnectionSID)
            {
                QueryGenerator qg = new QueryGenerator(_token, true);
                qg.UseObjectAliases = true;

                
                var filters = new List<Filter>()
                                {
                                    new Filter{Field = "SID", Data = new FilterData {Comparison = "eq", Value = sConnectionSID}}
                                };

                qg.CreateSelectStatement("ConnectionString", filters, new string[] { "SID", "ConnectionName", "ConnStr", "Provider", "Password", "CreatedByName", "CreatedDate" });
                
                var dt = qg.ExecuteQuery(QueryReturnType.DataTable) as DataTable;
                // The single-object overload of MapDataToObjects is cast straight to
                // ConnectionString, while List asks for a typed list instead.
                var cs = (ConnectionString)qg.MapDataToObjects(dt, typeof(ConnectionString));
                cs._token = _token;
                return cs;

            }
            public List<ConnectionString> List(  )
            {
                QueryGenerator qg = new QueryGenerator(_token, true);
                qg.UseObjectAliases = true;

                qg.CreateSelectStatement("ConnectionString", new List<Filter>(), new string[] { "SID", "ConnectionName", "ConnStr", "Provider", "Password", "CreatedDate" });

                var dt = qg.ExecuteQuery(QueryReturnType.DataTable) as DataTable;
                var connList = qg.MapDataToObjects(dt, typeof(ConnectionString), typeof(List<ConnectionString>)) as List<ConnectionString>;
                connList.ForEach(c => c._token = _token);

                // Sorting happens in memory after mapping, not in SQL. List also selects no
                // CreatedByName column, unlike Select.
                return connList.OrderBy(c => c.ConnectionName).ToList();
            }
        }
    }

}
