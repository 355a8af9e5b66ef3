using System;
using System.Collections.Generic;
using System.Data;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Reads the shape of a table in an outside database, given its connection string and provider
    /// name (SQLServer, Oracle, OleDb or MySql, as Obvetro.DataService.Provider takes them).
    /// </summary>
    public class DBAnalyzerEngine
    {
        private readonly string _connectionString;
        private readonly string _providerName;

        public DBAnalyzerEngine(string connectionString, string providerName)
        {
            _connectionString = connectionString;
            _providerName = providerName;
        }

        /// <summary>
        /// The columns of table in their database order, read from the result schema of
        /// "SELECT * FROM table WHERE 1 = 0", so no rows are read. table is put into the statement
        /// as given (a name, optionally owner-qualified or quoted). Null is "YES" or "NO" and Length
        /// the column size the provider reports.
        /// </summary>
        public List<AppColumn> ListColumnsSql(string table)
        {
            List<AppColumn> columns = new List<AppColumn>();
            Obvetro.DataService.Provider provider = new Obvetro.DataService.Provider(_connectionString, _providerName);
            IDataReader reader = null;
            try
            {
                reader = provider.ExecuteQuery("SELECT * FROM " + table + " WHERE 1 = 0");
                DataTable schema = reader.GetSchemaTable();
                foreach (DataRow r in schema.Rows)
                {
                    AppColumn column = new AppColumn();
                    column.Name = r["ColumnName"].ToString();
                    column.TableName = table;
                    if (schema.Columns.Contains("DataTypeName") && r["DataTypeName"] != DBNull.Value)
                        column.DataType = r["DataTypeName"].ToString();
                    else if (r["DataType"] != DBNull.Value)
                        column.DataType = ((Type)r["DataType"]).Name;
                    if (r["ColumnSize"] != DBNull.Value)
                        column.Length = r["ColumnSize"].ToString();
                    if (r["AllowDBNull"] != DBNull.Value)
                        column.Null = (bool)r["AllowDBNull"] ? "YES" : "NO";
                    columns.Add(column);
                }
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                provider.CloseConnection();
            }
            return columns;
        }
    }
}
