/*
 * Tests for the conversion library. StreamMessageConverter reads posted JSON or XML bodies into
 * dictionaries with lower-cased keys, and writes row lists or records back as JSON or XML.
 * CollectionConverter flattens objects, dictionaries, hash tables and DataTables into a header row
 * followed by value rows, and back again. DiscreteFunctions parses and casts database type names
 * and values. Every input is built in memory, and xUnit makes a new test-class instance per test,
 * so the readonly fixtures below are never shared between tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Obvetro.ObjConversionService;
using Xunit;

namespace Enterprise.Tests
{
  // Obvetro.ObjConversionService
  public class StreamMessageConverterTests
  {
    /// <summary>
    /// Wraps the text as UTF-8 in a MemoryStream at position zero, the form in which a request body
    /// reaches the converter.
    /// </summary>
    private static Stream Body(string text)
    {
      return new MemoryStream(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// StreamReader reads from the stream's current position, so these assertions see the whole
    /// message only if the converter hands its stream back rewound.
    /// </summary>
    private static string Text(Stream stream)
    {
      return new StreamReader(stream).ReadToEnd();
    }

    [Fact]
    public void RequestBodiesBecomeLowerCasedRecords()
    {
      StreamMessageConverter converter = new StreamMessageConverter();
      // The leading space is tolerated. Keys are lower-cased ("Name" becomes "name"), and JSON
      // integers come back as long (5L), not int.
      var record = (Dictionary<string, object>)converter.ConvertStreamMessageToDictionary(Body(" {\"Name\":\"Ann\",\"Age\":5}"));
      Assert.Equal("Ann", record["name"]);
      Assert.Equal(5L, record["age"]);

      // A top-level array gives a list of dictionaries instead of a single dictionary.
      var list = (List<Dictionary<string, object>>)converter.ConvertStreamMessageToDictionary(Body("[{\"A\":1},{\"A\":2}]"));
      Assert.Equal(2L, list[1]["a"]);

      // Repeated child elements give one dictionary per element, and element text stays a string
      // ("1"), not a number.
      var xmlList = (List<Dictionary<string, object>>)converter.ConvertStreamMessageToDictionary(Body("<rows><row><ID>1</ID></row><row><ID>2</ID></row></rows>"));
      Assert.Equal(new object[] { "1", "2" }, xmlList.ConvertAll(r => r["id"]).ToArray());
    }

    [Fact]
    public void ListsUseTheirHeaderRowAndRecordsKeepEnumNames()
    {
      StreamMessageConverter converter = new StreamMessageConverter();
      var rows = new List<object[]> { new object[] { "ID", "Name" }, new object[] { 1, "Ann" } };
      // Row 0 is the header and supplies the lower-cased keys, and the rows are wrapped under the
      // given name. In XML each row element takes the singular of that name: "users" gives "user".
      Assert.Equal("{\"users\":[{\"id\":1,\"name\":\"Ann\"}]}", Text(converter.ConvertEnumerableToMessage(rows, MessageConvertFormat.List, "application/json", "users")));
      Assert.Contains("<users><user><id>1</id><name>Ann</name></user></users>", Text(converter.ConvertEnumerableToMessage(rows, MessageConvertFormat.List, "text/XML", "users")));

      // An enum is written by its name and null as JSON null or as an empty element. With no name
      // given, the record is wrapped under "response".
      var record = new Dictionary<string, object> { { "State", MessageConvertFormat.SingleObject }, { "Note", null } };
      Assert.Equal("{\"response\":{\"state\":\"SingleObject\",\"note\":null}}", Text(converter.ConvertEnumerableToMessage(record, MessageConvertFormat.SingleObject)));
      Assert.Contains("<response><state>SingleObject</state><note /></response>", Text(converter.ConvertEnumerableToMessage(record, MessageConvertFormat.SingleObject, "xml")));
    }

    [Fact]
    public void SingleXmlRecordBecomesOneRecord()
    {
      // A single root with child elements becomes one dictionary, and the empty element <B/>
      // becomes null.
      var record = (Dictionary<string, object>)new StreamMessageConverter().ConvertStreamMessageToDictionary(Body("<req><A>1</A><B/></req>"));
      Assert.Equal("1", record["a"]);
      Assert.Null(record["b"]);
    }

    [Fact]
    public void ListXmlWritesGuidAsTextAndDBNullAsEmpty()
    {
      // A Guid is written as hyphenated lower-case text, and DBNull as an empty element.
      var id = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");
      var rows = new List<object[]> { new object[] { "ID", "Note" }, new object[] { id, DBNull.Value } };
      Assert.Contains("<user><id>0f8fad5b-d9cb-469f-a165-70867728950e</id><note /></user>", Text(new StreamMessageConverter().ConvertEnumerableToMessage(rows, MessageConvertFormat.List, "xml", "users")));
      // A nested table's cells the same way.
      var nested = new List<object[]> { new object[] { "Orders" }, new object[] { new List<object[]> { new object[] { id, null } } } };
      // A cell holding a list is written as a nested element named from its header ("Orders" gives
      // "order"), with its cells named by column index (order_0, order_1). A null cell becomes
      // empty, as DBNull does.
      Assert.Contains("<order><order_0>0f8fad5b-d9cb-469f-a165-70867728950e</order_0><order_1 /></order>", Text(new StreamMessageConverter().ConvertEnumerableToMessage(nested, MessageConvertFormat.List, "xml", "users")));
    }

    [Fact]
    public void StringArrayTakesTheHeaderRowPath()
    {
      // StringArray follows the same header-row path as List, and dotted path names stay as keys
      // after lower-casing.
      var rows = new List<object[]> { new object[] { "SID", "BaseTask.Name" }, new object[] { "1", "Form" } };
      Assert.Equal("{\"nexttasks\":[{\"sid\":\"1\",\"basetask.name\":\"Form\"}]}", Text(new StreamMessageConverter().ConvertEnumerableToMessage(rows, MessageConvertFormat.StringArray, "json", "nexttasks")));
    }
  }

  public class CollectionConverterTests
  {
    public class Inner { public string Name { get; set; } }
    /// <summary>
    /// BaseTask gives the nested property that dotted path names reach.
    /// </summary>
    public class Item { public string SID { get; set; } public string Subject { get; set; } public Inner BaseTask { get; set; } }

    private readonly CollectionConverter converter = new CollectionConverter();
    private readonly Item item = new Item { SID = "1", Subject = "Hi", BaseTask = new Inner { Name = "Form" } };

    [Fact]
    public void CollectionGivesHeaderThenValuesByPathAndRename()
    {
      // With true the header row comes first. "Subject=>NotifySubj" reads Subject but labels the
      // column NotifySubj. The unknown "Missing" gives null, and the second item's null BaseTask
      // gives null for BaseTask.Name without throwing.
      var rows = converter.ConvertCollectionToFlatArray(new List<Item> { item, new Item { SID = "2" } }, true, "SID", "BaseTask.Name", "Subject=>NotifySubj", "Missing").ToArray();
      Assert.Equal(new object[] { "SID", "BaseTask.Name", "NotifySubj", "Missing" }, rows[0]);
      Assert.Equal(new object[] { "1", "Form", "Hi", null }, rows[1]);
      Assert.Equal(new object[] { "2", null, null, null }, rows[2]);
    }

    [Fact]
    public void CollectionWithoutNamesGivesEveryProperty()
    {
      // With false no header row is written, and with no names every public property is taken.
      Assert.Equal(new[] { new object[] { "A" } }, converter.ConvertCollectionToFlatArray(new[] { new Inner { Name = "A" } }, false));
    }

    [Fact]
    public void ObjectBecomesDictionaryOfNamedOrAllProperties()
    {
      // A null name list keys every property by its own name.
      Assert.Equal(new Dictionary<string, object> { { "BaseTask.Name", "Form" }, { "NotifySubj", "Hi" } }, converter.ConvertObjectToDictionary(item, "BaseTask.Name", "Subject=>NotifySubj"));
      Assert.Equal(new Dictionary<string, object> { { "Name", "Form" } }, converter.ConvertObjectToDictionary(item.BaseTask, null));
    }

    [Fact]
    public void ObjectBecomesNameValueRowsInOrder()
    {
      // Rows come in the order the names are given, not in declaration order.
      Assert.Equal(new[] { new object[] { "NotifySubj", "Hi" }, new object[] { "SID", "1" } }, converter.ConvertObjectToKeyValArray(item, "Subject=>NotifySubj", "SID"));
    }

    [Fact]
    public void DictionaryCollectionCanBeChangedThenFlattened()
    {
      // The returned dictionaries are live: "Selected" is set after the conversion and still shows
      // in the flattened output.
      var dicts = converter.ConvertCollectionToDictionaryCollection(new[] { item }, "SID", "Selected");
      foreach (var d in dicts)
        d["Selected"] = "Yes";
      Assert.Equal(new[] { new object[] { "SID", "Selected" }, new object[] { "1", "Yes" } }, converter.ConvertDictionaryCollectionToFlatArray(dicts, true));
    }

    [Fact]
    public void FlatArrayBecomesDictionariesKeyedByHeader()
    {
      // A null header cell drops its column, so the value 2 is lost. The short row {4} gets null
      // for C.
      var dicts = converter.ConvertFlatArrayToDictionaryCollection(new List<object[]> { new object[] { "A", null, "C" }, new object[] { 1, 2, 3 }, new object[] { 4 } }).ToArray();
      Assert.Equal(new Dictionary<string, object> { { "A", 1 }, { "C", 3 } }, dicts[0]);
      Assert.Equal(new Dictionary<string, object> { { "A", 4 }, { "C", null } }, dicts[1]);
    }

    [Fact]
    public void KeyValueRowsBecomeDictionariesAndHashTables()
    {
      // Each row is a [key, value] pair.
      var rows = new[] { new object[] { "start", 0 }, new object[] { "search", "x" } };
      Assert.Equal(new Dictionary<string, object> { { "start", 0 }, { "search", "x" } }, converter.ConvertArrayToDictionary(rows));
      Assert.Equal("p", converter.ConvertArrayToStringDictionary(new[] { new[] { "physical_path", "p" } })["physical_path"]);
      // Empty input gives null, not an empty dictionary.
      Assert.Null(converter.ConvertArrayToStringDictionary(new string[0][]));
      // A hash table keeps no order, so both sides are sorted before they are compared.
      Assert.Equal(rows.OrderBy(r => r[0]), converter.ConvertHashTableToFlatArray(converter.ConvertFlatArrayToHashTable(rows)).OrderBy(r => r[0]));
    }

    [Fact]
    public void DataTableGivesHeaderThenRowsWithGuidTextAndNulls()
    {
      var table = new DataTable();
      table.Columns.Add("ID", typeof(Guid));
      table.Columns.Add("Note", typeof(string));
      table.Rows.Add(new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"), DBNull.Value);
      // A Guid column becomes text and DBNull becomes null.
      Assert.Equal(new[] { new object[] { "ID", "Note" }, new object[] { "0f8fad5b-d9cb-469f-a165-70867728950e", null } }, converter.ConvertDataTableToFlatArray(table, "SQLServer"));
    }

    [Fact]
    public void MySqlGuidBytesBecomeTextAndTypesRowLeads()
    {
      var table = new DataTable();
      table.Columns.Add("SID", typeof(byte[]));
      table.Columns.Add("N", typeof(int));
      table.Rows.Add(Enumerable.Range(1, 16).Select(b => (byte)b).ToArray(), 5);
      // With true, a row of type names leads, so the header is rows[1] and the data starts at
      // rows[2]. Under "MySql" a 16-byte column is read as a Guid with its bytes in stored order:
      // bytes 1 to 16 give "01020304-0506-…", where new Guid(bytes) would give "04030201-0605-…".
      var rows = converter.ConvertDataTableToFlatArray(table, "MySql", true).ToArray();
      Assert.Equal(new object[] { "Guid", "Int32" }, rows[0]);
      Assert.Equal(new object[] { "01020304-0506-0708-090a-0b0c0d0e0f10", 5 }, rows[2]);
      // The type names in that leading row parse back into DbType values.
      Assert.Equal(DbType.Guid, DiscreteFunctions.ParseDbType((string)rows[0][0]));
    }

    [Fact]
    public void DictionariesBecomeTypedList()
    {
      // Each dictionary becomes an instance of the element type, its keys matched to properties,
      // and the instances are collected into the given list type.
      var list = (List<Inner>)converter.ConvertIEnumDictToObjCollection(new[] { new Dictionary<string, object> { { "Name", "A" } } }, typeof(Inner), typeof(List<Inner>));
      Assert.Equal("A", list.Single().Name);
    }
  }

  public class DiscreteFunctionsTests
  {
    [Fact]
    public void DbTypeIsParsedFromLetterOrName()
    {
      // Both one-letter codes and full type names are accepted, and null falls back to String.
      Assert.Equal("Int32 Guid DateTime String Int64 String", string.Join(" ", new[] { "i", "g", "d", "s", "int64", null }.Select(DiscreteFunctions.ParseDbType)));
    }

    [Fact]
    public void DbTypeIsAssumedFromValue()
    {
      // A null value is taken as String.
      Assert.Equal("Guid Int32 String", string.Join(" ", new object[] { Guid.Empty, 5, null }.Select(DiscreteFunctions.AssumeDbTypeFromVal)));
    }

    [Fact]
    public void ValueIsCastToNamedDbType()
    {
      Assert.Equal(5, DiscreteFunctions.CastValueToDbType("5", "Int32"));
      Assert.Equal(Guid.Empty, DiscreteFunctions.CastValueToDbType(Guid.Empty.ToString(), "Guid"));
      // An empty string casts to null instead of throwing.
      Assert.Null(DiscreteFunctions.CastValueToDbType("", "Int32"));
    }

    [Fact]
    public void PostedDateIsParsed()
    {
      // The "Z" suffix yields a UTC DateTime, and an empty string yields null.
      Assert.Equal(new DateTime(2024, 1, 31, 10, 0, 0, DateTimeKind.Utc), DiscreteFunctions.ParseDateFromVal("2024-01-31T10:00:00Z"));
      Assert.Null(DiscreteFunctions.ParseDateFromVal(""));
    }

    [Fact]
    public void HashtableBecomesJson()
    {
      // A Hashtable is serialized as compact JSON.
      Assert.Equal("{\"a\":1}", DiscreteFunctions.ConvertToJson(new Hashtable { { "a", 1 } }));
    }
  }
}
