using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Obvetro.ObjConversionService
{
    /// <summary>
    /// Converts objects, collections, data tables and hash tables to and from dictionaries and flat
    /// arrays (rows of object[]; a header row of names comes first where asked). A property name
    /// may be a path, "BaseTask.Name", and may be renamed, "Subject=>NotifySubj" reads Subject and
    /// names it NotifySubj. An unknown property or a null on the path gives null.
    /// </summary>
    public class CollectionConverter
    {
        /// <summary>
        /// One row per item with the named properties' values; with no names, every public
        /// property of T.
        /// </summary>
        public IEnumerable<object[]> ConvertCollectionToFlatArray<T>(IEnumerable<T> collection, bool includeHeader, params string[] propertyNames)
        {
            string[] names = NamesOrAll(typeof(T), propertyNames);
            List<object[]> rows = collection.Select(item => names.Select(n => GetValue(item, n)).ToArray()).ToList();
            if (includeHeader)
                rows.Insert(0, names.Select(Target).ToArray<object>());
            return rows;
        }

        /// <summary>
        /// A row of column names, then one row per data row, led by a row of type names that
        /// ParseDbType reads when includeDataTypes. DBNull becomes null and a Guid its upper-case
        /// text, as entity SIDs; Oracle and MySql return GUIDs as 16 bytes in text order.
        /// </summary>
        public IEnumerable<object[]> ConvertDataTableToFlatArray(DataTable dataTable, string providerName, bool includeDataTypes = false)
        {
            bool rawGuids = "Oracle".Equals(providerName, StringComparison.OrdinalIgnoreCase) || "MySql".Equals(providerName, StringComparison.OrdinalIgnoreCase);
            DataColumn[] columns = dataTable.Columns.Cast<DataColumn>().ToArray();
            List<object[]> rows = new List<object[]>();
            if (includeDataTypes)
                rows.Add(columns.Select(c => (object)(rawGuids && c.DataType == typeof(byte[]) ? "Guid" : c.DataType.Name)).ToArray());
            rows.Add(columns.Select(c => (object)c.ColumnName).ToArray());
            rows.AddRange(dataTable.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(v => CellValue(v, rawGuids)).ToArray()));
            return rows;
        }

        /// <summary>
        /// Header row from the first dictionary's keys; each row holds the values of those keys.
        /// </summary>
        public IEnumerable<object[]> ConvertDictionaryCollectionToFlatArray(IEnumerable<Dictionary<string, object>> dictionaries, bool includeHeader)
        {
            string[] keys = dictionaries.FirstOrDefault()?.Keys.ToArray() ?? new string[0];
            List<object[]> rows = dictionaries.Select(d => keys.Select(k => d.TryGetValue(k, out object v) ? v : null).ToArray()).ToList();
            if (includeHeader)
                rows.Insert(0, keys.ToArray<object>());
            return rows;
        }

        /// <summary>
        /// Row 0 names the keys; a column with a null name is left out and a short row gives null.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> ConvertFlatArrayToDictionaryCollection(IEnumerable<object[]> flatArray)
        {
            object[] header = flatArray.FirstOrDefault();
            return flatArray.Skip(1).Select(row =>
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                for (int i = 0; i < header.Length; i++)
                    if (header[i] != null)
                        dict[header[i].ToString()] = i < row.Length ? row[i] : null;
                return dict;
            }).ToList();
        }

        /// <summary>
        /// One dictionary per item, keyed by the (renamed) property names in their order.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> ConvertCollectionToDictionaryCollection(IEnumerable<object> collection, params string[] propertyNames)
        {
            return collection.Select(item => ConvertObjectToDictionary(item, propertyNames)).ToList();
        }

        /// <summary>
        /// The named properties in their order; with no names, every public property.
        /// </summary>
        public Dictionary<string, object> ConvertObjectToDictionary(object obj, params string[] propertyNames)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            foreach (string name in NamesOrAll(obj.GetType(), propertyNames))
                dict[Target(name)] = GetValue(obj, name);
            return dict;
        }

        /// <summary>
        /// A [name, value] row per named property, in order.
        /// </summary>
        public IEnumerable<object[]> ConvertObjectToKeyValArray(object obj, params string[] propertyNames)
        {
            return ConvertObjectToDictionary(obj, propertyNames).Select(kv => new object[] { kv.Key, kv.Value }).ToList();
        }

        /// <summary>
        /// Builds a listType of itemType objects, setting each property named by a key.
        /// </summary>
        public object ConvertIEnumDictToObjCollection(IEnumerable<Dictionary<string, object>> dictionaries, Type itemType, Type listType)
        {
            IList list = (IList)Activator.CreateInstance(listType);
            foreach (Dictionary<string, object> dict in dictionaries)
            {
                object item = Activator.CreateInstance(itemType);
                foreach (KeyValuePair<string, object> kv in dict)
                    GetProperty(itemType, kv.Key)?.SetValue(item, kv.Value, null);
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Rows of [key, value]; a later key replaces an earlier one.
        /// </summary>
        public Dictionary<string, object> ConvertArrayToDictionary(IEnumerable<object[]> keyValRows)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            foreach (object[] row in keyValRows)
                dict[row[0].ToString()] = row[1];
            return dict;
        }

        /// <summary>
        /// Rows of [key, value]; null when there are no rows.
        /// </summary>
        public Dictionary<string, string> ConvertArrayToStringDictionary(IEnumerable<string[]> keyValRows)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (string[] row in keyValRows)
                dict[row[0]] = row.Length > 1 ? row[1] : null;
            return dict.Count > 0 ? dict : null;
        }

        /// <summary>
        /// Rows of [key, value].
        /// </summary>
        public Hashtable ConvertFlatArrayToHashTable(IEnumerable<object[]> keyValRows)
        {
            Hashtable table = new Hashtable();
            foreach (object[] row in keyValRows)
                table[row[0]] = row[1];
            return table;
        }

        /// <summary>
        /// A [key, value] row per entry.
        /// </summary>
        public IEnumerable<object[]> ConvertHashTableToFlatArray(Hashtable table)
        {
            return table.Cast<DictionaryEntry>().Select(e => new object[] { e.Key, e.Value }).ToList();
        }

        private static string[] NamesOrAll(Type type, string[] propertyNames)
        {
            return propertyNames != null && propertyNames.Length > 0 ? propertyNames
                : type.GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0).Select(p => p.Name).ToArray();
        }

        private static object CellValue(object value, bool rawGuids)
        {
            if (value == DBNull.Value)
                return null;
            if (rawGuids && value is byte[] bytes && bytes.Length == 16)
                value = new Guid(BitConverter.ToString(bytes).Replace("-", ""));
            return value is Guid ? value.ToString() : value;
        }

        // "Source=>Target": the property read, and the name it is given.
        private static string Source(string name)
        {
            return name.Split(new[] { "=>" }, StringSplitOptions.None)[0].Trim();
        }

        private static string Target(string name)
        {
            return name.Split(new[] { "=>" }, StringSplitOptions.None).Last().Trim();
        }

        private static object GetValue(object obj, string name)
        {
            foreach (string part in Source(name).Split('.'))
                obj = obj == null ? null : GetProperty(obj.GetType(), part)?.GetValue(obj, null);
            return obj;
        }

        // The first match, so a property hidden with "new" in a derived class does not make the
        // name ambiguous.
        private static PropertyInfo GetProperty(Type type, string name)
        {
            return type.GetProperties().FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0);
        }
    }
}
