/*
 * Runs a client-supplied SQL query described by a data-contract object and returns its rows as a
 * flat item container. RunQuery picks the provider, appends optional sorting, normalizes and binds
 * parameters through CheckPopulateParam, then executes with optional paging. With paging on, the
 * total row count comes from a separate count query on the first request. On later requests it
 * comes from the Total value the client sends back.
 */
using Obvetro.DataService;
using Obvetro.ObjConversionService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Obvetro.Workflow.AppService
{
    [DataContract]
    public class OpenQuery
    {
        [DataMember(Name = "query")]
        public string Query { get; set; }

        [DataMember(Name = "parameters")]
        public List<QueryParam> Parameters { get; set; }

        [DataMember(Name = "sort")]
        public string Sort { get; set; }
        [DataMember(Name = "dir")]
        public string Dir { get; set; }

        [DataMember(Name = "start")]
        public string Start { get; set; }

        [DataMember(Name = "count")]
        public string Count { get; set; }

        [DataMember(Name = "total")]
        public string Total { get; set; }

        [DataContract]
        public class QueryParam
        {
            [DataMember(Name = "name")]
            public string Name { get; set; }

            [DataMember(Name = "value")]
            public object Value { get; set; }

            [DataMember(Name = "type")]
            public string Type { get; set; }
        }

        public class Service : BaseService
        {
            public Service(Token token) : base(token)
            {
            }
            public DataItemsContainer RunQuery(OpenQuery queryObj)
            {
                var containerObj = new DataItemsContainer();
                var collConverter = new CollectionConverter();
                QueryGenerator queryGen = new QueryGenerator(_token, false);

                queryGen.Provider = GetProvider(queryObj);

                queryGen.Statement = queryObj.Query;

                if (!string.IsNullOrEmpty(queryObj.Sort))
                {
                    // A space separates the statement from the sort clause that AppendSort adds;
                    // Dir defaults to ASC.
                    queryGen.Statement += " ";
                    queryGen.AppendSort(null, queryObj.Sort, queryObj.Dir ?? "ASC");
                }

                var paramNames = new List<string>();
                if (queryObj.Parameters != null)
                {
                    queryObj.Parameters.ForEach((p) =>
                    {
                        // if param not defined but found in query then populate value and type
                        CheckPopulateParam(p, _token);
                        // CheckPopulateParam runs before the @ prefix is added, so its case labels
                        // match bare names such as created_by. When two names are equal after
                        // prefixing, only the first occurrence's value and type are bound.
                        if (!p.Name.StartsWith("@")) p.Name = "@" + p.Name;
                        if (!paramNames.Contains(p.Name))
                        {
                            paramNames.Add(p.Name);
                            // Type falls back to a DbType inferred from the value and is parsed
                            // ignoring case, so 'datetime' and 'DateTime' both map to
                            // DbType.DateTime.
                            queryGen.Provider.AddParameter(p.Name, (DbType)Enum.Parse(typeof(DbType), p.Type ?? DiscreteFunctions.AssumeDbTypeFromVal(p.Value).ToString(), true), p.Value);
                        }
                    });
                }

                if (!string.IsNullOrEmpty(queryObj.Start))
                {
                    // Paging example: start "20" with a null count gives FirstResult 20 and
                    // MaxResult 10. DisposeParameters is false so the bound parameters survive for
                    // the count query below.
                    queryGen.Provider.FirstResult = int.Parse(queryObj.Start);
                    queryGen.Provider.MaxResult = int.Parse(queryObj.Count ?? "10");
                    queryGen.Provider.DisposeParameters = false;
                }

                var result = queryGen.ExecuteQuery(QueryReturnType.DataTable, queryGen.Statement) as DataTable;
                // If the query returns no DataTable, Items and TotalItemCnt keep the container's
                // defaults.
                if (result != null)
                {
                    if (!string.IsNullOrEmpty(queryObj.Start))
                    {
                        // Paging limits are cleared so the count query counts every matching row
                        // rather than one page.
                        queryGen.Provider.FirstResult = -1;
                        queryGen.Provider.MaxResult = -1;

                        if (queryObj.Total == null) // do this only on the first request
                            containerObj.TotalItemCnt = queryGen.ExecuteCountQueryFromSelect(queryGen.Statement);
                        else
                            containerObj.TotalItemCnt = int.Parse(queryObj.Total);
                    }
                    containerObj.Items = collConverter.ConvertDataTableToFlatArray(result, queryGen.Provider.Name);
                }

                return containerObj;
            }

            /// <summary>
            /// Only a Type exactly equal to 'datetime' makes a supplied value get parsed into a
            /// DateTime. A null value for a known name is filled: date names get the current UTC
            /// time and user names get the token's user ID as a Guid. Any other null value stays
            /// null.
            /// </summary>
            void CheckPopulateParam(QueryParam p, Token _token)
            {
                if (p.Type == "datetime" && p.Value != null) { p.Value = DateTime.Parse(p.Value.ToString()); return; }
                if (p.Value != null) return;
                switch (p.Name)
                {
                    case "currdate":
                    case "end_date":
                    case "created_date":
                    case "deleted_date":
                    case "modified_date":
                    case "start_date":
                        p.Value = DateTime.UtcNow;
                        p.Type = DbType.DateTime.ToString();
                        break;
                    case "user_sid":
                    case "created_by":
                    case "deleted_by":
                    case "modified_by":
                        p.Value = _token.UserID;
                        p.Type = DbType.Guid.ToString();
                        break;
                }
            }

            public Provider GetProvider(OpenQuery queryObj)
            {
                // Queries that mention any of these table names, matched case-sensitively anywhere
                // in the text, run on the OAuth consumers provider; all others use the token's
                // data instance.
                var proper = $@"(OAUTH_ACCESS_TOKEN|OAUTH_REQUEST_TOKEN|DATA_INSTANCE|DATAINSTANCE_SETTINGS|OAUTH_CONSUMER)";
                if ((new Regex(proper)).IsMatch(queryObj.Query)) return new OAuthService().GetConsumersProvider();
                else return new DataService(_token).Provider;
            }
        }

    }
}
