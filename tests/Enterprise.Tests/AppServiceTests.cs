/*
 * Exercises the workflow app service without a database: base objects, filter SQL building,
 * expression evaluation, sorting and the DataInstance file editor, with the tenant token built
 * once by AppTenant. AppTenant puts a minimal DataInstance into the AppDomain cache and asks the
 * security service for a system token, which later tests share. TenantTests instead run against a
 * live MariaDB and Redis and use DemoTenant's token, so they need those hosts up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // Obvetro.Workflow.AppService, without a database. Tests start behind the licence check: the
  // tenant is put into the AppDomain cache the loader fills, with only the settings the code reads.
  internal static class AppTenant
  {
    /// <summary>
    /// Lock object that makes the token's first build happen once even when xUnit runs test classes
    /// in parallel.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Built on first read and then handed to every caller, so changes one test makes to it remain
    /// for the others.
    /// </summary>
    private static Token _token;

    public static Token Token
    {
      get
      {
        lock (Gate)
        {
          if (_token == null)
          {
            var instance = new DataInstance
            {
              SystemSettings = new SystemSettingsList
              {
                new SystemSettings { Key = "ID", Value = "AppTest" },
                new SystemSettings { Key = "connection", Value = "" },
                new SystemSettings { Key = "provider", Value = "MySql" },
              },
              // The system contact exists, so SystemToken need not query for it.
              HasSystemAcount = true,
            };
            // An existing cache is reused so that tenants already in it stay; the key has to
            // match, letter for letter, the one the loader uses.
            var cache = AppDomain.CurrentDomain.GetData("DATA_INTANCES_HASH_TABLE") as SortedList ?? new SortedList();
            cache[instance.ID] = instance;
            AppDomain.CurrentDomain.SetData("DATA_INTANCES_HASH_TABLE", cache);
            // SystemToken looks the tenant up by ID, so it must run after the cache holds the
            // instance.
            _token = Token.SecurityService.SystemToken(instance.ID);
          }
          return _token;
        }
      }
    }
  }

  public class BaseObjectTests
  {
    [Fact]
    public void ParseGuidReadsEachStoredForm()
    {
      const string text = "0f8fad5b-d9cb-469f-a165-70867728950e";
      Assert.Equal(text, BaseObject.ParseGuid(new Guid(text)));
      // Upper-case input comes back in lower case, so ParseGuid normalises the text form.
      Assert.Equal(text, BaseObject.ParseGuid(text.ToUpperInvariant()));
      // MariaDB BINARY(16) returns the bytes in textual order, not Guid.ToByteArray's order.
      byte[] binary = { 0x0F, 0x8F, 0xAD, 0x5B, 0xD9, 0xCB, 0x46, 0x9F, 0xA1, 0x65, 0x70, 0x86, 0x77, 0x28, 0x95, 0x0E };
      Assert.Equal(text, BaseObject.ParseGuid(binary));
      // Null, a byte array not 16 long and unparsable text all give an empty string rather than an
      // exception.
      Assert.Equal("", BaseObject.ParseGuid(DBNull.Value));
      Assert.Equal("", BaseObject.ParseGuid(new byte[15]));
      Assert.Equal("", BaseObject.ParseGuid("not a guid"));
    }

    [Fact]
    public void SequentialGuidsMadeLaterSortLater()
    {
      string first = BaseObject.NewSeqGuid();
      // A pause so the second value is made at a later time, which the ordering below depends on.
      Thread.Sleep(5);
      string second = BaseObject.NewSeqGuid();
      Assert.True(BaseObject.IsGuid(first));
      // An ordinal comparison of the text forms, so the order holds for string sorting as well.
      Assert.True(string.CompareOrdinal(first, second) < 0, first + " !< " + second);
    }

    [Fact]
    public void NewObjectsGetTheirOwnSidButNoIdWithoutAToken()
    {
      // Without a token, reading ID must not run the sequence (it needs the tenant's database).
      var process = new Process();
      // ID stays 0 because no token is set.
      Assert.Equal(0, process.ID);
      Assert.True(BaseObject.IsGuid(process.SID));
      Assert.NotEqual(process.SID, new Process().SID);
      // A SID set empty stays empty: callers test it to add nobody.
      var member = new GroupMember { SID = "" };
      Assert.Equal("", member.SID);
      // A SID given to the constructor is the object's own.
      string sid = BaseObject.NewGuid();
      // Both constructors keep the given SID instead of making a fresh one.
      Assert.Equal(sid, new Category(null, sid).SID);
      Assert.Equal(sid, new Transition(null, sid).SID);
    }

    [Fact]
    public void CopyForInsertGetsNewSidKeepsIdAndClearsModifiedStamps()
    {
      var process = new Process { ID = 7, SID = BaseObject.NewGuid(), AllowProcessComments = true };
      process.CreatedDate = new DateTime(2024, 1, 2);
      process.ModifiedDate = new DateTime(2024, 2, 3);

      // GetCopyForInsert returns the base type, hence the cast.
      var copy = (Process)process.GetCopyForInsert();

      Assert.Equal(7, copy.ID);
      Assert.True(BaseObject.IsGuid(copy.SID));
      Assert.NotEqual(process.SID, copy.SID);
      // The copy loses its modified stamp but keeps ID, created stamp and settings; the original's
      // stamp at 215 shows it was not touched.
      Assert.Equal(DateTime.MinValue, copy.ModifiedDate);
      Assert.Equal(process.CreatedDate, copy.CreatedDate);
      Assert.True(copy.AllowProcessComments);
      Assert.Equal(new DateTime(2024, 2, 3), process.ModifiedDate);
    }

    [Fact]
    public void ProcessSettingsAreIndependentBitsOfOneMask()
    {
      var process = new Process { AllowProcessComments = true, HideFlowTab = true, DisplayInStartMenu = true };
      // Each flag is its own bit, so clearing AllowProcessComments leaves the other two set.
      process.HideFlowTab = true; // setting a set bit keeps it set
      process.AllowProcessComments = false;

      Assert.False(process.AllowProcessComments);
      Assert.True(process.HideFlowTab);
      Assert.True(process.DisplayInStartMenu);
    }

    [Fact]
    public void StampsAreUtcAndShownInTheUsersZoneAndCulture()
    {
      Token token = AppTenant.Token;
      // This is the shared token, so this zone and culture stay on it for later tests.
      token.TimeZone = "Europe/Berlin";
      token.Culture = "de-DE";
      var process = new Process { Token = token, CreatedDate = new DateTime(2024, 1, 15, 12, 0, 0, DateTimeKind.Unspecified) };

      // A date given with Unspecified kind is stored as UTC.
      Assert.Equal(DateTimeKind.Utc, process.CreatedDate.Kind);
      // Noon UTC in January is 13:00 in Berlin (UTC+1 in winter), printed in the German
      // day.month.year format.
      Assert.Equal("15.01.2024 13:00:00", process.CreatedDateF);
      // Unset dates stay MinValue and show as empty text.
      Assert.Equal(DateTime.MinValue, process.ModifiedDate);
      Assert.Equal("", process.ModifiedDateF);
    }
  }

  public class FilterServiceTests
  {
    /// <summary>
    /// Builds one filter; a null conjunction lets SetQuery use its default AND.
    /// </summary>
    private static Filter F(string field, string type, string value, string comparison, string conjunction = null)
    {
      return new Filter { Field = field, Conjunction = conjunction, Data = new FilterData { Type = type, Value = value, Comparison = comparison } };
    }

    /// <summary>
    /// The provider's bound parameters as name to value, which shows how each text value was
    /// converted.
    /// </summary>
    private static Dictionary<string, object> Parameters(DataService ds)
    {
      return ds.Provider.Parameters.Cast<IDataParameter>().ToDictionary(p => p.ParameterName, p => p.Value);
    }

    [Fact]
    public void EachComparisonJoinsAnExistingWhereBeforeTheOrderBy()
    {
      var ds = new DataService(AppTenant.Token);
      string sql = "SELECT * FROM VW_CONTACTS WHERE DELETED_DATE IS NULL ORDER BY NAME";
      FilterService.SetQuery(ref sql, ref ds, new List<Filter>
      {
        F("NAME", "string", "an", "contains"),
        F("AGE", "numeric", "30", "gt"),
        F("STATUS", "numeric", "1, 2", "in"),
        F("EMAIL", "string", null, "null"),
        F("TITLE", "string", "Dr%", "like"),
      });

      // The filters form one bracketed group after the existing condition and ahead of ORDER BY.
      // "contains" wraps the value in % and lower-cases both sides, "in" splits "1, 2" into
      // @filter2_0 and @filter2_1, and "null" binds nothing, so index 3 is skipped and TITLE gets
      // @filter4.
      Assert.Equal("SELECT * FROM VW_CONTACTS WHERE DELETED_DATE IS NULL AND (LOWER(NAME) LIKE LOWER(@filter0)"
        + " AND AGE > @filter1 AND STATUS IN (@filter2_0, @filter2_1) AND EMAIL IS NULL"
        + " AND LOWER(TITLE) LIKE LOWER(@filter4)) ORDER BY NAME", sql);
      // Numeric values are bound as integers, not as the text they came in.
      Assert.Equal(new Dictionary<string, object>
      {
        { "@filter0", "%an%" }, { "@filter1", 30 }, { "@filter2_0", 1 }, { "@filter2_1", 2 }, { "@filter4", "Dr%" },
      }, Parameters(ds));
    }

    [Fact]
    public void GroupsAndBitFiltersFromRequestJsonCompleteAnOpenWhere()
    {
      // groupstart and groupend open and close a bracket; conjunction joins a filter to the one
      // before it.
      List<Filter> filters = FilterService.Deserialize(
        "[{\"field\":\"NAME\",\"groupstart\":\"(\",\"data\":{\"type\":\"string\",\"value\":\"x\",\"comparison\":\"eq\"}},"
        + "{\"field\":\"NAME\",\"conjunction\":\"or\",\"groupend\":\")\",\"data\":{\"type\":\"string\",\"value\":\"y\",\"comparison\":\"eq\"}},"
        + "{\"field\":\"SETTINGS\",\"conjunction\":\"and\",\"data\":{\"type\":\"bit\",\"value\":\"16\",\"comparison\":\"bitand\"}}]");
      var ds = new DataService(AppTenant.Token);
      string sql = "SELECT * FROM QUESTION WHERE";
      FilterService.SetQuery(ref sql, ref ds, filters);

      // A WHERE with nothing after it is completed without a leading AND; bitand binds one
      // parameter and uses it twice, so the test passes only when all of its bits are set.
      Assert.Equal("SELECT * FROM QUESTION WHERE ((NAME = @filter0 OR NAME = @filter1) AND ((SETTINGS & @filter2) = @filter2))", sql);
      Assert.Equal(new Dictionary<string, object> { { "@filter0", "x" }, { "@filter1", "y" }, { "@filter2", 16 } }, Parameters(ds));
    }

    [Fact]
    public void WithoutFiltersTheSqlGetsAWhereOnlyWhenItHasNone()
    {
      // Empty JSON yields null, not an empty list.
      Assert.Null(FilterService.Deserialize(""));
      var ds = new DataService(AppTenant.Token);

      string open = "SELECT * FROM T WHERE A = 1 AND ORDER BY B";
      // With no filters, the dangling AND in front of ORDER BY is removed.
      FilterService.SetQuery(ref open, ref ds, null);
      Assert.Equal("SELECT * FROM T WHERE A = 1 ORDER BY B", open);

      // An ORDER BY inside a sub-query is not the statement's own.
      string plain = "SELECT * FROM (SELECT * FROM T ORDER BY B) Q";
      FilterService.SetQuery(ref plain, ref ds, new List<Filter> { F("A", "numeric", "5", "noteq") });
      // The statement has no WHERE of its own, so one is appended at the end.
      Assert.Equal("SELECT * FROM (SELECT * FROM T ORDER BY B) Q WHERE (A <> @filter0)", plain);
    }

    [Fact]
    public void FieldsThatAreNotPlainNamesAndUnknownComparisonsAreRejected()
    {
      var ds = new DataService(AppTenant.Token);
      string sql = "SELECT * FROM T";
      // A field that is not a bare column name is refused, which keeps it from adding SQL of its
      // own.
      Assert.Throws<ArgumentException>(() => FilterService.SetQuery(ref sql, ref ds, new List<Filter> { F("A = 1 OR 1", "string", "x", "eq") }));
      Assert.Throws<ArgumentException>(() => FilterService.SetQuery(ref sql, ref ds, new List<Filter> { F("A", "string", "x", "between") }));
      // A failed call leaves the SQL text as it was.
      Assert.Equal("SELECT * FROM T", sql);
    }
  }

  public class ExpressionEvalTests
  {
    // Strings as InstanceService builds them from transition conditions: a leading "true",
    // each condition's match joined by & or | inside its own brackets.
    [Fact]
    public void AndBindsTighterThanOrAndBracketsGroup()
    {
      Assert.True(Convert.ToBoolean(ExpressionEval.Evaluate("true & (false | true)")));
      Assert.False(Convert.ToBoolean(ExpressionEval.Evaluate("true & (false | false)")));
      // Left to right this would be ((true & true) | true) & false = false.
      Assert.True(Convert.ToBoolean(ExpressionEval.Evaluate("true & true | true & false")));
      Assert.False(Convert.ToBoolean(ExpressionEval.Evaluate("true & (true | true) & false")));
    }
  }

  public class SortTests
  {
    [Fact]
    public void DataInstanceSettingsAreListedByOrderWithUnorderedLast()
    {
      // With no files, the creator still lists every known setting.
      DIPropertyList properties = new DataInstanceCreator(new string[0]).GetProperties();

      Assert.Equal(new[] { "id", "disabled", "provider", "connection" }, properties.Take(4).Select(p => p.Format));
      List<int> orders = properties.Select(p => p.Order).ToList();
      Assert.Equal(orders.OrderBy(o => o), orders);
      // Settings with no order take 999 and so come last.
      Assert.Equal(999, orders.Last());
    }

    [Fact]
    public void IterationDescendingThenOrdinalWithNullsFirst()
    {
      Func<int, int, InstanceTaskData> d = (iteration, ordinal) => new InstanceTaskData { Iteration = iteration, Ordinal = ordinal };
      var list = new List<InstanceTaskData> { d(1, 2), d(2, 3), null, d(2, 1), d(1, 1) };

      // The string form: comma-separated property names, each optionally followed by DESC.
      list.Sort(new DynamicComparer<InstanceTaskData>("Iteration DESC, Ordinal").Compare);

      Assert.Null(list[0]);
      // A null item sorts before every item; the rest go by Iteration 2 before 1, then Ordinal
      // ascending within each.
      Assert.Equal(new[] { "2.1", "2.3", "1.1", "1.2" }, list.Skip(1).Select(x => x.Iteration + "." + x.Ordinal));
    }

    [Fact]
    public void TextDescendingThenDateAndUnknownNamesRejected()
    {
      Func<string, int, ObjectHistory> h = (name, day) => new ObjectHistory { ObjectName = name, ActionDate = new DateTime(2024, 1, day) };
      var list = new List<ObjectHistory> { h("a", 1), h("b", 3), h("b", 2) };

      // The second argument true sorts that property descending, which puts "b" ahead of "a"; then
      // ActionDate ascending orders day 2 before day 3.
      list.Sort(new DynamicComparer<ObjectHistory>(new SortProperty("ObjectName", true), new SortProperty("ActionDate", false)));

      Assert.Equal(new[] { "b2", "b3", "a1" }, list.Select(x => x.ObjectName + x.ActionDate.Day));
      // An unknown property name is refused when the comparer is constructed, before any sort.
      Assert.Throws<ArgumentException>(() => new DynamicComparer<ObjectHistory>("NoSuchProperty"));
    }
  }

  public class DataInstanceCreatorTests
  {
    // Two DataInstances files: A is in both, B only in the first.
    [Fact]
    public void AnInstanceMissingFromAFileLeavesNoInstanceToUpdate()
    {
      // A unique temporary folder, so runs cannot clash; it is removed at the end of the test.
      string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      System.IO.Directory.CreateDirectory(dir);
      string web = System.IO.Path.Combine(dir, "web.config"), processor = System.IO.Path.Combine(dir, "processor.config");
      System.IO.File.WriteAllText(web, "<DataInstances><DataInstance id=\"A\"><connection>a</connection></DataInstance>"
        + "<DataInstance id=\"B\"><connection>b</connection></DataInstance></DataInstances>");
      System.IO.File.WriteAllText(processor, "<DataInstances><DataInstance id=\"A\" /></DataInstances>");
      var creator = new DataInstanceCreator(new[] { web, processor });

      Assert.Equal("Success", creator.LoadDataInstance("A"));
      // B is missing from processor.config, so loading it fails with this message.
      Assert.Equal("Datainstance: B was not found in all files", creator.LoadDataInstance("B"));
      // B's values are loaded, but A is no longer the instance to update.
      Assert.Equal("No instance data loaded", creator.UpdateInstance());
      Assert.Contains("<connection>a</connection>", System.IO.File.ReadAllText(web));

      // A value with '&', as a CDATA section gives it, is written back as the same text.
      var doc = new System.Xml.XmlDocument();
      doc.LoadXml("<DataInstances><DataInstance id=\"C\"><connection><![CDATA[Pwd=a&b]]></connection></DataInstance></DataInstances>");
      System.Xml.XmlNode c = doc.SelectSingleNode("/DataInstances/DataInstance");
      // Reads the value, writes it back through UpdatePropertyValue and reads it again to check
      // that '&' is not escaped twice.
      creator.UpdatePropertyValue(ref c, creator.GetProperties().Find(p => p.Format == "connection"), ref doc, creator.GetPropValue(c, "connection"));
      Assert.Equal("Pwd=a&b", creator.GetPropValue(c, "connection"));
      System.IO.Directory.Delete(dir, true);
    }
  }

  // On the MariaDB and Redis of scripts/hosts.sh.
  public class TenantTests
  {
    [Fact]
    public void TenantsLoadFromTheConsumersDatabaseAndOneWithoutLicenceIsNotCached()
    {
      // The cache is saved and cleared so that the loader reads from the database; finally puts it
      // back.
      object saved = AppDomain.CurrentDomain.GetData("DATA_INTANCES_HASH_TABLE");
      AppDomain.CurrentDomain.SetData("DATA_INTANCES_HASH_TABLE", null);
      try
      {
        var service = new SystemSettings.SystemSettingsService();
        SortedList tenants = service.LoadAllDataInstancesFromDB();
        // "demo" has no licence, so it is left out of the cached list.
        Assert.False(tenants.ContainsKey("demo"));
        // The loader stores its list in the AppDomain under the same key.
        Assert.Same(tenants, AppDomain.CurrentDomain.GetData("DATA_INTANCES_HASH_TABLE"));
        // The tenant was read: its settings come with every master setting filled in.
        SystemSettingsList settings = service.GetInstanceSystemSettings(Live.DemoTenantGuid);
        Assert.Equal("MySql", settings.Find(s => s.Key == "provider").Value);
        // Master settings the tenant lacks are filled in; licensekey has no value for it, so it
        // comes back empty.
        Assert.Equal("", settings.Find(s => s.Key == "licensekey").Value);
      }
      finally
      {
        AppDomain.CurrentDomain.SetData("DATA_INTANCES_HASH_TABLE", saved);
      }
    }

    [Fact]
    public void DataServiceOfTheTenantRunsParameterisedSqlWithPagingAndGuids()
    {
      Token token = DemoTenant.Token();

      // A fresh DataService for each statement keeps each one's parameters apart.
      new DataService(token).Provider.ExecuteNonQuery("DROP TABLE IF EXISTS T_ROWS");
      new DataService(token).Provider.ExecuteNonQuery("CREATE TABLE T_ROWS (ROW_GUID BINARY(16), N INT, NAME VARCHAR(20))");
      var guids = Enumerable.Range(0, 5).Select(i => BaseObject.NewGuid()).ToList();
      for (int i = 0; i < 5; i++)
      {
        DataService insert = new DataService(token);
        insert.Provider.AddParameter("@row_guid", DbType.Guid, guids[i]);
        insert.Provider.AddParameter("@n", DbType.Int32, i);
        // The apostrophe goes in as a parameter value, never into the SQL text.
        insert.Provider.AddParameter("@name", DbType.String, "it's " + i);
        insert.Provider.ExecuteNonQuery("INSERT INTO T_ROWS (ROW_GUID, N, NAME) VALUES (@row_guid, @n, @name)");
      }

      DataService page = new DataService(token);
      // FirstResult 1 skips the row with N 0 and MaxResult 2 keeps two rows, so N comes back as 1
      // and 2.
      page.Provider.FirstResult = 1;
      page.Provider.MaxResult = 2;
      page.Provider.AddParameter("@min", DbType.Int32, 0);
      DataTable rows = page.Provider.DataTable("SELECT ROW_GUID, N, NAME FROM T_ROWS WHERE N >= @min ORDER BY N");
      Assert.Equal(new[] { 1, 2 }, rows.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["N"])));
      // Paging adds no column of its own to the result.
      Assert.Equal(3, rows.Columns.Count);
      // The BINARY(16) value read back parses to the same GUID that was inserted.
      Assert.Equal(guids[1], BaseObject.ParseGuid(rows.Rows[0]["ROW_GUID"]));

      DataService byGuid = new DataService(token);
      byGuid.Provider.AddParameter("@row_guid", DbType.Guid, guids[3]);
      // A GUID parameter finds the row by its binary key.
      Assert.Equal("it's 3", byGuid.Provider.GetSingleItem("SELECT NAME FROM T_ROWS WHERE ROW_GUID = @row_guid"));
    }
  }
}
