using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // Web service jobs W16 reports, W17 dashboards and W18 data objects, over HTTP as callers use them.
  public class WebReportDataTests : IClassFixture<WebService>
  {
    // A published process with a request of each requester, named "<name> 0", "<name> 1"...
    private static DesignedProcess Requested(Token token, string name, params ContactProfile[] requesters)
    {
      var design = new DesignedProcess(token, name);
      Task approve = design.AddTask("Approve", DesignedProcess.ApprovalType, design.Start);
      design.Connect(approve, design.End);
      design.AddRecipients(approve, DesignedProcess.User(requesters[0]));
      design.Publish();
      var instances = new Instance.InstanceService(token);
      for (int i = 0; i < requesters.Length; i++)
        instances.Evaluate(instances.Create(design.Process.SID, requesters[i].SID, null, name + " " + i), true);
      return design;
    }

    private static string[][] Rows(JToken items) => items.Select(r => r.Select(v => v.ToString()).ToArray()).ToArray();

    [Fact]
    public void W16_Reports()
    {
      Token token = DemoTenant.Token();
      Caller admin = WebServiceTests.Admin(token), plain = WebServiceTests.Plain(token);
      string name = DemoTenant.Unique("Reported");
      ContactProfile ann = WebServiceTests.NewUser(token, DemoTenant.Unique("Ann")), bob = WebServiceTests.NewUser(token, DemoTenant.Unique("Bob"));
      string annName = ann.NameFirst + " " + ann.NameLast, bobName = bob.NameFirst + " " + bob.NameLast;
      DesignedProcess design = Requested(token, name, ann, bob, bob);
      // A new report's file is written to the temp folder before it is moved under reports/ (GetReportFile).
      Directory.CreateDirectory(new BaseService(token).TempStoragePath);

      // Design a request report of the process: columns (one the computed Requester), a filter, limits, a
      // parameter and chart options; each save rewrites the report file and its row (SaveReportFile).
      var added = new { Name = DemoTenant.Unique("Report"), CategorySID = design.Process.CategorySID, ObjectSID = design.Process.SID, ReportType = 0, DataType = 0, AllowChart = true };
      Assert.Equal("Permission to insert denied", plain.Post("reports/save/", added, "properties", "").Error);
      string sid = admin.Post("reports/save/", added, "properties", "").Json["SID"].ToString();
      string path = "reports/" + sid + "/";
      Assert.Equal(1, (int)admin.Post(path + "columns/save", new[] {
        new { MappingVal = "Request|Name", MappingText = "Name", Alias = "Request", Sortable = "Yes", Sort = "ASC" },
        new { MappingVal = "Request|Requester", MappingText = "Requester", Alias = "Requester", Sortable = "Yes", Sort = (string)null } }).Json);
      Assert.Equal(1, (int)admin.Post(path + "filters/save", new[] { new { MappingVal = "Request|Name", MappingText = "Name", Operator = "begins_with", Value = name, Conjunction = "AND" } }).Json);
      Assert.Equal(1, (int)admin.Post(path + "limits/save", new[] { new object[] { "DateRange", 7 }, new object[] { "UserFilter", "No" }, new object[] { "PageSize", 25 } }).Json);
      Assert.Equal(1, (int)admin.Post(path + "parameters/save", new[] { new { ParameterName = "@min", DefaultValue = "1", DataType = "Int32", Expose = "Minimum" } }).Json);
      Assert.Equal(1, (int)admin.Post(path + "chartoptions/save", new[] { new object[] { "DefaultChartType", "Column" }, new object[] { "DatapointMax", "10" } }).Json);

      // Reloaded from the report file; the row keeps its creator and names the last editor.
      Assert.Equal(new[] { "Request", "Requester" }, admin.Get(path + "columns").Json.Select(c => c["Alias"].ToString()));
      Assert.Equal(new[] { "begins_with", name }, admin.Get(path + "filters").Json.Select(f => new[] { f["Operator"].ToString(), f["Value"].ToString() }).Single());
      Assert.Equal(new[] { new[] { "DateRange", "7" }, new[] { "UserFilter", "No" }, new[] { "PageSize", "25" } }, Rows(admin.Get(path + "limits").Json));
      Assert.Equal("Minimum", admin.Get(path + "parameters").Json.Single()["Expose"].ToString());
      JToken report = admin.Get(path, "check_filters", "1").Json;
      Assert.Equal(new object[] { 25, "Column" }, new object[] { (int)report["PageSize"], report["ChartType"].ToString() });
      string[][] summary = Rows(admin.Get(path + "detail/", "permission_type", "ViewConfig").Json["Items"]);
      string createdBy = summary.Single(r => r[0] == "CreatedByName")[2];
      Assert.StartsWith("Admin ", createdBy);
      Assert.Equal(createdBy, summary.Single(r => r[0] == "ModifiedByName")[2]);
      // Listed among the reports, found by its name (reports/list/, not reports/{report_sid}/).
      Assert.Equal(sid, admin.Get("reports/list/", "report_type", "0", "search", added.Name, "start", "0", "count", "25").Json["Items"].Single()["SID"].ToString());
      // A user with report rights in another category only may neither save it into that category nor import a copy there.
      string own = BaseObject.NewGuid();
      Caller other = WebServiceTests.Granted(token, ObjectType.Report, own, PermissionType.Edit | PermissionType.Create);
      JToken moved = report.DeepClone();
      moved["CategorySID"] = own;
      Assert.Equal("Permission to update denied", other.Post("reports/save/", moved, "properties", "CategorySID").Error);
      Assert.Equal("Permission to view denied", other.Post("reports/import", new[] { new object[] { "ImportSID", sid }, new object[] { "CategorySID", own }, new object[] { "Name", name + " taken" } }).Error);

      // Run: the process's requests of the window that the filter keeps, in the column's sort, then sorted by
      // the caller on the computed Requester; a user without a role may not run it.
      JToken run = admin.Post(path + "query/", new[] { new[] { "limit", "10" }, new[] { "start", "0" } }, "object_type", "").Json;
      Assert.Equal(3, (int)run["TotalItemCnt"]);
      Assert.Equal(new[] { new[] { "Request", "Requester" }, new[] { name + " 0", annName }, new[] { name + " 1", bobName }, new[] { name + " 2", bobName } },
        Rows(run["Items"]).Select(r => r.Skip(1).ToArray()));
      run = admin.Post(path + "query/", new[] { new[] { "limit", "10" }, new[] { "sort", "Requester" }, new[] { "dir", "DESC" } }, "object_type", "").Json;
      Assert.Equal(new[] { "Requester", bobName, bobName, annName }, Rows(run["Items"]).Select(r => r[2]));
      Assert.Equal("Permission to run denied", plain.Post(path + "query/", new[] { new[] { "limit", "10" } }, "object_type", "").Error);
      Assert.Equal("Permission to run denied", plain.Post(path + "query/", new[] { new[] { "limit", "10" } }, "object_type", "Process").Error);

      // Export of the rows as CSV.
      string[] csv = admin.Get(path + "export/csv/", "start", "0", "count", "0", "total", "0", "filters", "").Body.Trim().Split('\n');
      Assert.Equal("REQUEST_LINK,Request,Requester", csv[0].Trim());
      Assert.Equal(new[] { "\"" + name + " 0\",\"" + annName + "\"", "\"" + name + " 2\",\"" + bobName + "\"" }, new[] { csv[1], csv[3] }.Select(l => l.Trim().Substring(l.IndexOf(',') + 1)));

      // Chart: requests per requester, grouped on the computed Requester (charttemplates/column_chart.xml).
      admin.Post(path + "columns/save", new[] {
        new { MappingVal = "Request|Requester", MappingText = "Requester", Alias = "Requester", Aggregate = "Group", ChartOption = "Series", Sort = "ASC" },
        new { MappingVal = "Request|SID", MappingText = "SID", Alias = "Requests", Aggregate = "Count", ChartOption = "Datapoint", Sort = (string)null } });
      Assert.Equal(new[] { new[] { "Requester", "Requests" }, new[] { annName, "1" }, new[] { bobName, "2" } }, Rows(admin.Post(path + "query/", new[] { new[] { "limit", "10" } }, "object_type", "").Json["Items"]));
      XElement chart = XDocument.Parse(admin.Get(path + "query/chart/", "filters", "").Body).Root;
      Assert.Equal(added.Name, chart.Descendants("text").Single().Value);
      Assert.Equal(new[] { annName, bobName }, chart.Element("data").Element("chart").Element("series").Elements("value").Select(v => v.Value));
      XElement graph = chart.Element("data").Element("chart").Element("graphs").Elements("graph").Single();
      Assert.Equal(new[] { "Requests", "1", "2" }, new[] { graph.Attribute("title").Value }.Concat(graph.Elements("value").Select(v => v.Value)));

      // The report file exported, a copy imported from the report, the report deleted.
      XElement file = XDocument.Parse(admin.Get(path + "export").Body).Root;
      Assert.Equal(new[] { added.Name, "Request|Requester", "Request|SID" }, new[] { file.Element("Name").Value }.Concat(file.Element("columns").Elements().Select(c => c.Element("mapping_val").Value)));
      string copy = admin.Post("reports/import", new[] { new object[] { "ImportSID", sid }, new object[] { "CategorySID", design.Process.CategorySID }, new object[] { "Name", name + " copy" } }).Json["SID"].ToString();
      Assert.Equal(new[] { "Requester", "Requests" }, admin.Get("reports/" + copy + "/columns").Json.Select(c => c["Alias"].ToString()));
      Assert.Equal(1, (int)admin.Get(path + "delete").Json);
      Assert.NotEqual(DBNull.Value, DemoTenant.Rows("SELECT DELETED_DATE FROM REPORT WHERE REPORT_GUID = @g", "@g", DbType.Guid, sid).Rows[0][0]);
    }

    [Fact]
    public void W17_Dashboards()
    {
      Token token = DemoTenant.Token();
      Caller admin = WebServiceTests.Admin(token), plain = WebServiceTests.Plain(token);
      string name = DemoTenant.Unique("Dash"), file = name.Replace(" ", "_") + ".js";

      // A widget, then two tabs (a user without a role may add neither).
      var widget = new { Name = name, FileName = file, Description = "d", Type = 2, UserSelectable = true };
      Assert.Equal("Permission to insert denied", plain.Post("widgets/save", widget).Error);
      admin.Post("widgets/save", widget);
      string widgetSid = ((JArray)admin.Get("widgets/admin/", "start", "0", "count", "10000", "sort", "Name", "dir", "ASC", "filters", "").Json["Items"])
        .Single(w => w["FileName"].ToString() == file)["SID"].ToString();
      Assert.Equal("Permission to insert denied", plain.Post("tabs/save", new { Title = name }).Error);
      string tab = admin.Post("tabs/save", new { Title = name, Layout = "2cols" }).Json["SID"].ToString();
      string other = admin.Post("tabs/save", new { Title = name + " 2", Layout = "1col" }).Json["SID"].ToString();

      // Two placements of the widget on the tab (found by its file name), then arranged the other way round.
      Func<object, object, object[]> placed = (first, second) => new object[] {
        new { ClientID = name + "-" + first, FileName = file, Position = "0,0", TabSID = tab, Name = first },
        new { ClientID = name + "-" + second, FileName = file, Position = "1,0", TabSID = tab, Name = second } };
      JToken widgets = admin.Post("tabs/widgets/saveall/" + tab, placed("a", "b")).Json;
      Assert.Equal(new[] { widgetSid, widgetSid }, widgets.Select(w => w["WidgetSID"].ToString()));
      Func<string[]> arranged = () => admin.Get("tabs/" + tab).Json["Widgets"].Select(w => w["Name"] + "@" + w["Position"]).ToArray();
      Assert.Equal(new[] { "a@0,0,0", "b@1,0,1" }, arranged());
      admin.Post("tabs/widgets/saveall/" + tab, placed("b", "a"));
      Assert.Equal(new[] { "b@0,0,0", "a@1,0,1" }, arranged());

      // A new tab saved with a widget placed on it holds the widget.
      string placedTab = admin.Post("tabs/save", new { Title = name + " 3", Layout = "1col",
        Widgets = new[] { new { ClientID = name + "-c", FileName = file, Position = "0,0", Name = "c" } } }).Json["SID"].ToString();
      Assert.Equal(new[] { "c@0,0" }, admin.Get("tabs/" + placedTab).Json["Widgets"].Select(w => w["Name"] + "@" + w["Position"]));
      Assert.Equal(1, (int)admin.Get("tabs/" + placedTab + "/delete").Json);

      // The tabs reordered and listed.
      Assert.Equal(2, (int)admin.Post("tabs/reorder", new[] { other, tab }).Json);
      JArray tabs = (JArray)admin.Get("tabs/user/all").Json["Items"];
      Assert.Equal(new[] { 0, 1 }, new[] { other, tab }.Select(s => (int)tabs.Single(t => t["SID"].ToString() == s)["Ordinal"]));
      Assert.Equal(widgetSid, admin.Get("widgets/" + widgetSid).Json["SID"].ToString());

      // A placement removed; a user without a role neither sees nor deletes the tab; the tab and the widget deleted.
      Assert.Equal(1, (int)admin.Post("tabs/widgets/delete", new { ClientID = name + "-b" }).Json);
      Assert.Equal(new[] { "a@1,0,1" }, arranged());
      Assert.Equal("You do not have permission to view or executre this widget", plain.Get("tabs/" + tab).Error);
      Assert.Equal(0, (int)plain.Get("tabs/" + tab + "/delete").Json);
      Assert.Equal(1, (int)admin.Get("tabs/" + tab + "/delete").Json);
      Assert.DoesNotContain(admin.Get("tabs/user/all").Json["Items"], t => t["SID"].ToString() == tab);
      Assert.Equal(1, (int)admin.Get("widgets/" + widgetSid + "/delete").Json);
    }

    [Fact]
    public void W18_DataObjects()
    {
      Token token = DemoTenant.Token();
      Caller admin = WebServiceTests.Admin(token), plain = WebServiceTests.Plain(token);
      string name = DemoTenant.Unique("Data");

      // A connection to the local MariaDB database object_data by its own connection string; its password is
      // stored encrypted (encryption_key) and read back decrypted.
      DemoTenant.Execute("CREATE DATABASE IF NOT EXISTS object_data");
      var connection = new { Name = name, DBProvider = "MySql", UseCustomConnString = "Yes", DBUserName = "app", DBPassword = "app",
        CustomConnString = "Server=127.0.0.1;Port=3307;Database=object_data;Uid=app;Pwd=app;SslMode=None" };
      Assert.Equal("Permission to save database connection denied", plain.Post("dbconns/save", connection).Error);
      string connectionSid = admin.Post("dbconns/save", connection).Text;
      string stored = (string)DemoTenant.Rows("SELECT DB_USER_PASSWORD FROM DATABASE_CONNECTION WHERE DATABASE_CONNECTION_GUID = @g", "@g", DbType.Guid, connectionSid).Rows[0][0];
      Assert.NotEqual("app", stored);
      Assert.Equal("app", Obvetro.Workflow.AppService.Common.Encryption.Decrypt(stored));
      JToken read = admin.Get("dbconns/" + connectionSid).Json;
      Assert.Equal(new[] { name, "app", connection.CustomConnString }, new[] { read["Name"], read["DBPassword"], read["CustomConnString"] }.Select(v => v.ToString()));
      // The users' list names it without its server, credentials or connection string.
      JToken simple = ((JArray)plain.Get("dbconns/list/simple").Json["Items"]).Single(c => c["SID"].ToString() == connectionSid);
      Assert.Equal(new[] { name, "", "" }, new[] { simple["Name"], simple["DBPassword"], simple["CustomConnString"] }.Select(v => v.ToString()));

      // A data object type on that connection: its table made in object_data, then an attribute (a column)
      // added and the table rebuilt with it. A user without a role may not add a type.
      string typeName = "Obj" + name.Split(' ')[1].Substring(0, 9);
      Func<string, string> typeSidOf = n => ((JArray)admin.Get("dotypes/list/0/100/Name/ASC/", "filters", "").Json["Items"]).Single(t => t["Name"].ToString() == n)["SID"].ToString();
      Assert.Equal("You do not have permission to update data object types", plain.Post("dotypes/createtable", new { Name = typeName, DatabaseConnectionSid = connectionSid }).Error);
      Assert.Equal("DONE", admin.Post("dotypes/createtable", new { Name = typeName, Description = "d", DatabaseConnectionSid = connectionSid }).Text);
      string typeSid = typeSidOf(typeName);
      JToken type = admin.Get("dotypes/" + typeSid).Json;
      string table = type["TableName"].ToString();
      Assert.Equal(connectionSid, type["DatabaseConnectionSid"].ToString());
      admin.Post("dotypes/" + typeSid + "/columns/save", new[] { new object[] { "", "COLOR", "Color", "TEXT", 100, "No", null } });
      admin.Get("dotypes/" + typeSid + "/updatetable");
      Assert.Equal(new[] { table + "_GUID", table + "_ID", table + "_NAME", table + "_DESC", "CREATED_DATE", "CREATED_BY", "MODIFIED_DATE", "MODIFIED_BY", "DELETED_DATE", "DELETED_BY", "COLOR" },
        DemoTenant.Rows("SELECT COLUMN_NAME FROM information_schema.columns WHERE table_schema = 'object_data' AND table_name = @t ORDER BY ORDINAL_POSITION", "@t", DbType.String, table).AsEnumerable().Select(r => r[0].ToString()));

      // Objects added, one renamed and given its attribute, listed.
      admin.Post("dataobjects/" + typeSid + "/save", new[] { new object[] { null, "first" }, new object[] { null, "second" } });
      Func<JToken[]> objects = () => admin.Get("dataobjects/" + typeSid + "/list").Json["Items"].ToArray();
      string first = objects().Single(o => o["Name"].ToString() == "first")["SID"].ToString();
      admin.Post("dataobjects/" + typeSid + "/save", new[] { new object[] { first, "first renamed" } });
      admin.Post("dataobjects/" + typeSid + "/" + first + "/attributes/save", new[] { new object[] { "COLOR", "red" } });
      Assert.Equal(new[] { "first renamed", "second" }, objects().Select(o => o["Name"].ToString()));
      JToken[] attributes = admin.Get("dataobjects/" + typeSid + "/" + first + "/attributes").Json["Items"].ToArray();
      Assert.Equal(new[] { "first renamed", "red" }, new[] { table + "_NAME", "COLOR" }.Select(a => attributes.Single(v => v["AttributeName"].ToString() == a)["AttributeValue"].ToString()));

      // A second type linked with the first: the link's table holds a column for each (a user without a role
      // may not link them).
      admin.Post("dotypes/createtable", new { Name = typeName + "B", DatabaseConnectionSid = connectionSid });
      string typeB = typeSidOf(typeName + "B");
      var linked = new { Name = name + " link", LinkedTypes = typeSid + ";" + typeB };
      Assert.Equal("You do not have permission to update data object types", plain.Post("dolinks/save", linked).Error);
      JToken link = admin.Get("dolinks/" + admin.Post("dolinks/save", linked).Text).Json;
      Assert.Equal(linked.LinkedTypes, link["LinkedTypes"].ToString());
      Assert.Equal(new[] { link["TableName"] + "_GUID", table + "_GUID", admin.Get("dotypes/" + typeB).Json["TableName"] + "_GUID" },
        DemoTenant.Rows("SELECT COLUMN_NAME FROM information_schema.columns WHERE table_schema = DATABASE() AND table_name = @t ORDER BY ORDINAL_POSITION", "@t", DbType.String, link["TableName"].ToString())
          .AsEnumerable().Select(r => r[0].ToString()).Take(3));
      // The link saved again (its table rebuilt): its rows are kept.
      string linkTable = link["TableName"].ToString(), linkRow = BaseObject.NewGuid();
      DemoTenant.Execute("INSERT INTO `" + linkTable + "` (`" + linkTable + "_GUID`, `" + table + "_GUID`, CREATED_DATE, CREATED_BY) VALUES (@l, @o, UTC_TIMESTAMP(), @u)",
        "@l", DbType.Guid, linkRow, "@o", DbType.Guid, first, "@u", DbType.Guid, token.UserID);
      Assert.Equal(link["SID"].ToString(), admin.Post("dolinks/save", link).Text);
      Assert.Equal(1L, DemoTenant.Rows("SELECT COUNT(*) FROM `" + linkTable + "` WHERE `" + linkTable + "_GUID` = @l AND CREATED_BY = @u",
        "@l", DbType.Guid, linkRow, "@u", DbType.Guid, token.UserID).Rows[0][0]);

      // The ad-hoc query, with a parameter; a token of another endpoint level (an e-mail approval link's) may not run it.
      JToken rows = admin.Post("query", new { query = "SELECT DATABASE_CONNECTION_NAME FROM DATABASE_CONNECTION WHERE DATABASE_CONNECTION_GUID = @g",
        parameters = new[] { new { name = "g", value = connectionSid, type = "Guid" } } }).Json["Items"];
      Assert.Equal(new[] { new[] { "DATABASE_CONNECTION_NAME" }, new[] { name } }, Rows(rows));
      string approval = new RecipientService(token).CreateApprovalToken(token.UserID);
      var approvalLink = new Caller { Token = approval, TokenSecret = (string)new OAuthService().GetConsumersProvider().DataTable("SELECT SECRET FROM OAUTH_ACCESS_TOKEN WHERE ACC_TOKEN = UNHEX('" + approval + "')").Rows[0][0] };
      Assert.Equal("You do not have access to this endpoint.", approvalLink.Post("query", new { query = "SELECT 1 x" }).Error);
    }
  }
}
