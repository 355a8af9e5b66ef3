using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Obvetro.ObjConversionService
{
    /// <summary>
    /// Database type names and values: DbType from a name or from a value, values cast to a
    /// DbType, dates from posted text, and JSON.
    /// </summary>
    public static class DiscreteFunctions
    {
        private static readonly Dictionary<Type, DbType> DbTypes = new Dictionary<Type, DbType>
        {
            { typeof(string), DbType.String }, { typeof(int), DbType.Int32 }, { typeof(long), DbType.Int64 },
            { typeof(short), DbType.Int16 }, { typeof(byte), DbType.Byte }, { typeof(bool), DbType.Boolean },
            { typeof(decimal), DbType.Decimal }, { typeof(double), DbType.Double }, { typeof(float), DbType.Single },
            { typeof(DateTime), DbType.DateTime }, { typeof(Guid), DbType.Guid }, { typeof(byte[]), DbType.Binary }
        };

        /// <summary>
        /// A DbType name in any case, or a placeholder letter of QueryGenerator's "@i{..}": i, s,
        /// g or d. Anything else is String.
        /// </summary>
        public static DbType ParseDbType(string typeName)
        {
            switch (typeName)
            {
                case "i": return DbType.Int32;
                case "g": return DbType.Guid;
                case "d": return DbType.DateTime;
            }
            return Enum.TryParse(typeName, true, out DbType dbType) ? dbType : DbType.String;
        }

        /// <summary>
        /// The DbType of the value's type; String for null and for other types.
        /// </summary>
        public static DbType AssumeDbTypeFromVal(object value)
        {
            return value != null && DbTypes.TryGetValue(value.GetType(), out DbType dbType) ? dbType : DbType.String;
        }

        /// <summary>
        /// The value as the .NET type of the named DbType (invariant culture); null and "" give null.
        /// </summary>
        public static object CastValueToDbType(object value, string typeName)
        {
            if (value == null || value.Equals(string.Empty))
                return null;
            DbType dbType = ParseDbType(typeName);
            Type type = DbTypes.FirstOrDefault(t => t.Value == dbType).Key ?? typeof(string);
            return type == typeof(Guid) ? new Guid(value.ToString()) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A posted date, e.g. "2024-01-31" or ISO 8601 with its zone kept; null and "" give null.
        /// </summary>
        public static DateTime? ParseDateFromVal(object value)
        {
            if (value == null || value.Equals(string.Empty))
                return null;
            return value is DateTime date ? date : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        public static string ConvertToJson(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
