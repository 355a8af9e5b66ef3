/*
 * Answers whether a table exists in the token's data instance, with a catalog count query chosen
 * by the provider name read once in the constructor.
 */
using Obvetro.DataService;
using System;
using System.Linq;

namespace Obvetro.Workflow.AppService
{
    public class SQLOperations
    {
        string _provider, _connectionStr;
        readonly Token _token;
        public SQLOperations(Token t)
        {
            _token = t;
            var ds = t.GetDataInstance();
            _provider = ds.Provider.ToLowerInvariant();
            _connectionStr = ds.ConnectionString;
        }

        public bool TableExists(string table_name)
        {
            string q = null;
            // Quotes are doubled and the name is lowercased to match LOWER() on the catalog side,
            // so the check ignores case; O'Brien becomes o''brien.
            var safeName = table_name?.Replace("'", "''").ToLowerInvariant();
            if (_provider == "oracle") q = $@"select count(*) from USER_TABLES where LOWER(TABLE_NAME) = '{safeName}'";
            else if (_provider == "sqlserver") q = $@"select count(*) from sys.objects where  LOWER(name) = '{safeName}'";
            var ds = new DataService(_token);
            return (int)ds.Provider.GetScalar(q) > 0;
        }

        public bool CreateTable(string table_name, params string[] columnsAndProperties) { return false; }
    }
}
