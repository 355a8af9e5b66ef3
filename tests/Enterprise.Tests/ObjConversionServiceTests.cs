using System.Collections.Generic;
using System.IO;
using System.Text;
using Obvetro.ObjConversionService;
using Xunit;

namespace Enterprise.Tests
{
  // 001 Obvetro.ObjConversionService
  public class StreamMessageConverterTests
  {
    private static Stream Body(string text)
    {
      return new MemoryStream(Encoding.UTF8.GetBytes(text));
    }

    private static string Text(Stream stream)
    {
      return new StreamReader(stream).ReadToEnd();
    }

    [Fact]
    public void RequestBodiesBecomeLowerCasedRecords()
    {
      StreamMessageConverter converter = new StreamMessageConverter();
      var record = (Dictionary<string, object>)converter.ConvertStreamMessageToDictionary(Body(" {\"Name\":\"Ann\",\"Age\":5}"));
      Assert.Equal("Ann", record["name"]);
      Assert.Equal(5L, record["age"]);

      var list = (List<Dictionary<string, object>>)converter.ConvertStreamMessageToDictionary(Body("[{\"A\":1},{\"A\":2}]"));
      Assert.Equal(2L, list[1]["a"]);

      var xmlList = (List<Dictionary<string, object>>)converter.ConvertStreamMessageToDictionary(Body("<rows><row><ID>1</ID></row><row><ID>2</ID></row></rows>"));
      Assert.Equal(new object[] { "1", "2" }, xmlList.ConvertAll(r => r["id"]).ToArray());
    }

    [Fact]
    public void ListsUseTheirHeaderRowAndRecordsKeepEnumNames()
    {
      StreamMessageConverter converter = new StreamMessageConverter();
      var rows = new List<object[]> { new object[] { "ID", "Name" }, new object[] { 1, "Ann" } };
      Assert.Equal("{\"users\":[{\"id\":1,\"name\":\"Ann\"}]}", Text(converter.ConvertEnumerableToMessage(rows, MessageConvertFormat.List, "application/json", "users")));
      Assert.Contains("<users><user><id>1</id><name>Ann</name></user></users>", Text(converter.ConvertEnumerableToMessage(rows, MessageConvertFormat.List, "text/XML", "users")));

      var record = new Dictionary<string, object> { { "State", MessageConvertFormat.SingleObject }, { "Note", null } };
      Assert.Equal("{\"response\":{\"state\":\"SingleObject\",\"note\":null}}", Text(converter.ConvertEnumerableToMessage(record, MessageConvertFormat.SingleObject)));
      Assert.Contains("<response><state>SingleObject</state><note /></response>", Text(converter.ConvertEnumerableToMessage(record, MessageConvertFormat.SingleObject, "xml")));
    }
  }
}
