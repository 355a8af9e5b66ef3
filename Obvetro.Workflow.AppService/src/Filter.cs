using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// One condition of a filter list, in the JSON shape of the ExtJS grid filters
    /// ({"field": ..., "data": {"type": ..., "value": ..., "comparison": ...}}).
    /// </summary>
    [DataContract]
    public class Filter
    {
        /// <summary>
        /// The field to filter on: an alias, a column name or a property name, depending on who
        /// reads the filter.
        /// </summary>
        [DataMember(Name = "field")]
        public string Field { get; set; }

        /// <summary>
        /// The type, value and comparison of the condition.
        /// </summary>
        [DataMember(Name = "data")]
        public FilterData Data { get; set; }

        /// <summary>
        /// "and" or "or", joining this condition to the one before it.
        /// </summary>
        [DataMember(Name = "conjunction")]
        public string Conjunction { get; set; }

        /// <summary>
        /// Opening brackets placed before the condition, e.g. "(".
        /// </summary>
        [DataMember(Name = "groupstart")]
        public string GroupStart { get; set; }

        /// <summary>
        /// Closing brackets placed after the condition, e.g. ")".
        /// </summary>
        [DataMember(Name = "groupend")]
        public string GroupEnd { get; set; }

        /// <summary>
        /// True when the value feeds a parameter already written in the query instead of adding
        /// a condition (QueryGenerator).
        /// </summary>
        [DataMember(Name = "inquery")]
        public bool InQuery { get; set; }

        /// <summary>
        /// The exposed report parameter this filter gives a value to.
        /// </summary>
        [DataMember(Name = "paramname")]
        public string ParamName { get; set; }

        /// <summary>
        /// "INCLUDE" lets the value replace a report parameter's default even when it is not
        /// exposed.
        /// </summary>
        [DataMember(Name = "filteroverride")]
        public string FilterOverride { get; set; }

        /// <summary>
        /// The field mapping resolved by QueryGenerator; not serialised.
        /// </summary>
        public FieldMapping Mapping { get; set; }

        /// <summary>
        /// Report filter mappings this filter has already fed; not serialised.
        /// </summary>
        public List<string> MatchExpose { get; set; }
    }

    /// <summary>
    /// The type, value and comparison of a <see cref="Filter"/>.
    /// </summary>
    [DataContract]
    public class FilterData
    {
        /// <summary>
        /// The value type: string, numeric/int, date, bool/boolean, guid, list, bit, or a
        /// FieldMapping.ValType.
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; set; }

        /// <summary>
        /// The value as text; lists are separated by "," or "|".
        /// </summary>
        [DataMember(Name = "value")]
        public string Value { get; set; }

        /// <summary>
        /// The comparison, e.g. eq, noteq, lt, gt, lteq, gteq, like, contains, in, null, bitand.
        /// </summary>
        [DataMember(Name = "comparison")]
        public string Comparison { get; set; }

        /// <summary>
        /// The value exactly as received.
        /// </summary>
        public string RawValue
        {
            get { return this.Value; }
        }

        /// <summary>
        /// Values passed to QueryGenerator.FormatFilter for the column fragment; not serialised.
        /// </summary>
        public object[] AdditionalData { get; set; }

        /// <summary>
        /// The database type for <see cref="Type"/>, the reverse of FieldMapping.ValType:
        /// "numeric" gives Int32, "date" DateTime, and unknown or missing types String.
        /// </summary>
        public DbType DbType
        {
            get
            {
                switch ((this.Type ?? string.Empty).ToLowerInvariant())
                {
                    case "numeric":
                    case "int":
                    case "bit":
                        return DbType.Int32;
                    case "date":
                        return DbType.DateTime;
                    case "bool":
                        return DbType.Boolean;
                    case "list":
                        return DbType.String;
                    default:
                        DbType dbType;
                        return Enum.TryParse(this.Type, true, out dbType) ? dbType : DbType.String;
                }
            }
        }
    }

    /// <summary>
    /// Turns filter lists into SQL conditions, dynamic LINQ predicates and permission filters.
    /// </summary>
    public static class FilterService
    {
        private static readonly Regex FieldPattern = new Regex(@"^[\w.]+$");

        private static readonly Dictionary<string, string> Operators = new Dictionary<string, string>
        {
            { "eq", "=" }, { "noteq", "<>" }, { "gt", ">" }, { "lt", "<" }, { "gteq", ">=" }, { "lteq", "<=" }
        };

        private const string RootCategorySID = "BB6CB26B-D179-4763-B2CB-69D107DFD1D8";

        /// <summary>
        /// Reads a JSON filter list; null or empty text gives null.
        /// </summary>
        public static List<Filter> Deserialize(string filters)
        {
            if (string.IsNullOrEmpty(filters))
                return null;

            var serializer = new DataContractJsonSerializer(typeof(List<Filter>));
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(filters)))
            {
                return (List<Filter>)serializer.ReadObject(ms);
            }
        }

        /// <summary>
        /// Adds the filters to the SQL as one bracketed condition, each value as a parameter of
        /// <paramref name="ds"/>. Field must be a column name. The condition goes after a WHERE,
        /// AND or OR the SQL ends with, else after " AND " when the SQL has a WHERE, else after
        /// " WHERE ", and always before a trailing ORDER BY.
        /// </summary>
        public static void SetQuery(ref string sql, ref DataService ds, List<Filter> filters)
        {
            // Only an ORDER BY with no bracket after it is the statement's own.
            int orderBy = sql.LastIndexOf("order by", StringComparison.OrdinalIgnoreCase);
            if (orderBy != -1 && sql.IndexOf(')', orderBy) != -1)
                orderBy = -1;
            string head = (orderBy == -1 ? sql : sql.Substring(0, orderBy)).TrimEnd();
            string tail = orderBy == -1 ? string.Empty : " " + sql.Substring(orderBy);
            bool open = Regex.IsMatch(head, @"\b(where|and|or)$", RegexOptions.IgnoreCase);

            if (filters == null || filters.Count == 0)
            {
                // A WHERE or AND left for the filters is dropped.
                if (open)
                    head = Regex.Replace(head, @"\s*\b(where|and|or)$", string.Empty, RegexOptions.IgnoreCase);
                sql = head + tail;
                return;
            }

            var where = new StringBuilder();
            for (int i = 0; i < filters.Count; i++)
            {
                Filter f = filters[i];
                where.Append(Prefix(f, i, " OR ", " AND "));
                where.Append(SqlCondition(f, "@filter" + i, ds));
                where.Append(new string(')', (f.GroupEnd ?? string.Empty).Count(c => c == ')')));
            }

            string prefix = open ? " " : Regex.IsMatch(head, @"\bwhere\b", RegexOptions.IgnoreCase) ? " AND " : " WHERE ";
            sql = head + prefix + "(" + where + ")" + tail;
        }

        /// <summary>
        /// Builds a System.Linq.Dynamic.Core predicate over properties named by Field; values are
        /// written as string literals, which the parser converts to each property's type. No
        /// filters give an empty string.
        /// </summary>
        public static string GetLinqQuery(List<Filter> filters)
        {
            if (filters == null)
                return string.Empty;

            var where = new StringBuilder();
            for (int i = 0; i < filters.Count; i++)
            {
                Filter f = filters[i];
                where.Append(Prefix(f, i, " || ", " && "));
                where.Append(LinqCondition(f));
                where.Append(new string(')', (f.GroupEnd ?? string.Empty).Count(c => c == ')')));
            }

            return where.ToString();
        }

        /// <summary>
        /// Limits the filters to the objects the user holds <paramref name="permissionType"/> on
        /// for <paramref name="objectType"/>. A grant with no owner or on the root category adds
        /// nothing. Otherwise an "in" filter on the granted SIDs is added: "SID" for groups,
        /// "ProcessSID" for processes and instances, with category grants turned into the
        /// processes of those categories. haspermissions is false when nothing is granted.
        /// </summary>
        public static List<Filter> AddUserPermissionFilters(Token token, List<Filter> filters, ObjectType objectType, PermissionType permissionType, ref bool haspermissions)
        {
            int mask = (int)permissionType;
            List<UserPermission> grants = new BaseService(token).GetUserPermissionsList()
                .Where(p => p.ObjectType == objectType && (p.Permissions & mask) == mask).ToList();

            if (grants.Exists(p => string.IsNullOrEmpty(p.OwnerSID) || p.OwnerSID.Equals(RootCategorySID, StringComparison.OrdinalIgnoreCase)))
            {
                haspermissions = true;
                return filters;
            }

            bool byProcess = objectType == ObjectType.Process || objectType == ObjectType.Instance;
            ObjectType ownerType = byProcess ? ObjectType.Process : objectType;
            List<string> sids = grants.Where(p => p.OwnerType == ownerType).Select(p => p.OwnerSID).ToList();
            if (byProcess)
            {
                List<string> categories = grants.Where(p => p.OwnerType == ObjectType.Category).Select(p => p.OwnerSID.ToLowerInvariant()).ToList();
                if (categories.Count > 0)
                    sids.AddRange(new Process.ProcessService(token).ListCachedProcesses()
                        .Where(pr => pr.CategorySID != null && categories.Contains(pr.CategorySID.ToLowerInvariant()))
                        .Select(pr => pr.SID));
            }

            haspermissions = sids.Count > 0;
            if (!haspermissions)
                return filters;

            // Bracketing keeps "or" filters from bypassing the permission filter.
            if (filters.Exists(f => string.Equals(f.Conjunction, "or", StringComparison.OrdinalIgnoreCase)))
            {
                filters[0].GroupStart = "(" + filters[0].GroupStart;
                filters[filters.Count - 1].GroupEnd = filters[filters.Count - 1].GroupEnd + ")";
            }

            filters.Add(new Filter
            {
                Field = byProcess ? "ProcessSID" : "SID",
                Conjunction = "and",
                Data = new FilterData { Type = "guid", Comparison = "in", Value = string.Join("|", sids.Distinct()) }
            });
            return filters;
        }

        /// <summary>
        /// The conjunction (none for the first filter) and the opening brackets of a filter.
        /// </summary>
        private static string Prefix(Filter f, int index, string or, string and)
        {
            string join = index == 0 ? string.Empty : string.Equals(f.Conjunction, "or", StringComparison.OrdinalIgnoreCase) ? or : and;
            return join + new string('(', (f.GroupStart ?? string.Empty).Count(c => c == '('));
        }

        /// <summary>
        /// The comparison with QueryGenerator's aliases folded in. With none given, a "list" is
        /// "in", a "string" is "contains" and anything else "eq", as the ExtJS grid filters mean.
        /// </summary>
        private static string GetComparison(FilterData data)
        {
            string comparison = (data.Comparison ?? string.Empty).ToLowerInvariant();
            switch (comparison)
            {
                case "":
                    string type = (data.Type ?? string.Empty).ToLowerInvariant();
                    return type == "list" ? "in" : type == "string" ? "contains" : "eq";
                case "is": return "eq";
                case "is_not": return "noteq";
                case "greater_than": return "gt";
                case "less_than": return "lt";
                case "greater_than_eq_to": return "gteq";
                case "less_than_eq_to": return "lteq";
                case "is_empty": return "null";
                case "is_not_empty": return "not null";
                default: return comparison;
            }
        }

        /// <summary>
        /// The field, which must be a plain (dotted) name since it is written into the text.
        /// </summary>
        private static string CheckField(string field)
        {
            if (field == null || !FieldPattern.IsMatch(field))
                throw new ArgumentException("Invalid filter field: " + field);
            return field;
        }

        /// <summary>
        /// One SQL condition, adding its parameters (named from <paramref name="param"/>) to ds.
        /// </summary>
        private static string SqlCondition(Filter f, string param, DataService ds)
        {
            string col = CheckField(f.Field);
            string comparison = GetComparison(f.Data);
            DbType dbType = f.Data.DbType;
            string value = f.Data.Value;

            if (Operators.ContainsKey(comparison))
            {
                ds.Provider.AddParameter(param, dbType, ToParameterValue(dbType, value));
                return col + " " + Operators[comparison] + " " + param;
            }

            switch (comparison)
            {
                case "like":
                case "contains":
                case "not_contains":
                case "begins_with":
                case "ends_with":
                    string pattern = comparison == "begins_with" ? value + "%" : comparison == "ends_with" ? "%" + value
                        : comparison == "like" ? value : "%" + value + "%";
                    ds.Provider.AddParameter(param, DbType.String, pattern);
                    return "LOWER(" + col + ")" + (comparison == "not_contains" ? " NOT" : string.Empty) + " LIKE LOWER(" + param + ")";
                case "null":
                    return col + " IS NULL";
                case "not null":
                    return col + " IS NOT NULL";
                case "in":
                case "not in":
                    var names = new List<string>();
                    foreach (string item in SplitList(value))
                    {
                        string name = param + "_" + names.Count;
                        ds.Provider.AddParameter(name, dbType, ToParameterValue(dbType, item));
                        names.Add(name);
                    }
                    return col + (comparison == "in" ? " IN (" : " NOT IN (") + string.Join(", ", names) + ")";
                case "bitand":
                    ds.Provider.AddParameter(param, DbType.Int32, ToParameterValue(DbType.Int32, value));
                    return "((" + col + " & " + param + ") = " + param + ")";
                default:
                    throw new ArgumentException("Unsupported filter comparison: " + f.Data.Comparison);
            }
        }

        /// <summary>
        /// One dynamic LINQ condition; text comparisons ignore case.
        /// </summary>
        private static string LinqCondition(Filter f)
        {
            string field = CheckField(f.Field);
            string comparison = GetComparison(f.Data);
            string value = f.Data.Value;

            if (Operators.ContainsKey(comparison))
            {
                string op = comparison == "eq" ? "==" : comparison == "noteq" ? "!=" : Operators[comparison];
                return field + " " + op + " " + (value == null ? "null" : Literal(value));
            }

            switch (comparison)
            {
                case "like":
                case "contains":
                case "not_contains":
                case "begins_with":
                case "ends_with":
                    string method = comparison == "begins_with" ? "StartsWith" : comparison == "ends_with" ? "EndsWith" : "Contains";
                    string text = (comparison == "like" ? (value ?? string.Empty).Trim('%') : value ?? string.Empty).ToLowerInvariant();
                    return (comparison == "not_contains" ? "!" : string.Empty) + "(" + field + " != null && " + field + ".ToLower()." + method + "(" + Literal(text) + "))";
                case "null":
                    return field + " == null";
                case "not null":
                    return field + " != null";
                case "in":
                case "not in":
                    return (comparison == "in" ? "(" : "!(") + string.Join(" || ", SplitList(value).Select(v => field + " == " + Literal(v))) + ")";
                case "bitand":
                    long bits = long.Parse(value);
                    return "((" + field + " & " + bits + ") == " + bits + ")";
                default:
                    throw new ArgumentException("Unsupported filter comparison: " + f.Data.Comparison);
            }
        }

        /// <summary>
        /// The items of a "," or "|" separated list, trimmed of spaces and single quotes.
        /// </summary>
        private static IEnumerable<string> SplitList(string value)
        {
            return (value ?? string.Empty).Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim().Trim('\''));
        }

        /// <summary>
        /// A dynamic LINQ string literal.
        /// </summary>
        private static string Literal(string value)
        {
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// The text value converted for a parameter of the given type.
        /// </summary>
        private static object ToParameterValue(DbType dbType, string value)
        {
            if (value == null)
                return null;

            bool flag;
            switch (dbType)
            {
                case DbType.Int32:
                    return bool.TryParse(value, out flag) ? (flag ? 1 : 0) : int.Parse(value);
                case DbType.Boolean:
                    return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                case DbType.Decimal:
                    return decimal.Parse(value);
                case DbType.DateTime:
                    return DateTime.Parse(value);
                default:
                    return value;
            }
        }
    }
}
