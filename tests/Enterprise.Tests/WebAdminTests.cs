using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // The web service's administration jobs W19-W23 over HTTP: e-mail monitors, system settings and updates,
  // the business calendar, localisation and navigation, search.
  public class WebAdminTests : IClassFixture<WebService>
  {
    private static JArray Items(Caller.Reply reply) => (JArray)reply.Json["Items"];

    // The rows of a list with a header row, as name => value dictionaries.
    private static List<Dictionary<string, JToken>> Rows(JArray items) =>
      items.Skip(1).Select(r => items[0].Select((h, i) => new { h, i }).ToDictionary(c => c.h.ToString(), c => r[c.i])).ToList();

    [Fact]
    public void W19_EmailMonitors()
    {
      Token token = DemoTenant.Token();
      Caller admin = WebServiceTests.Admin(token), plain = WebServiceTests.Plain(token);
      var design = new DesignedProcess(token, DemoTenant.Unique("Mailed"));
      design.Publish();
      // Named to sort before the "Monitor ..." rows of EmailMonitorTests: the list ends at a row whose password does not
      // decrypt with this encryption_key (a shared database may hold rows of checkouts with another key).
      var monitor = new JObject { ["Name"] = DemoTenant.Unique("Mailbox"), ["Active"] = "Yes", ["MailServerURL"] = "127.0.0.1",
        ["MailServerPort"] = "1143", ["LoginName"] = "monitor", ["LoginPassword"] = "monitor", ["Protocol"] = "IMAP", ["UseSSL"] = "No",
        ["Folder"] = "INBOX", ["AfterProcessAction"] = "Mark as read", ["ProcessSID"] = design.Process.SID, ["TaskForData"] = design.Start.SID };

      // Add (not by a user without a role); the password is stored encrypted.
      Assert.Equal("You do not have permission to create email monitors", plain.Post("emailmons/save", monitor).Error);
      string sid = admin.Post("emailmons/save", monitor).Text;
      Assert.NotEqual("monitor", DemoTenant.Rows("SELECT LOGIN_PASSWORD FROM EMAIL_MONITOR WHERE EMAIL_MONITOR_GUID = @g", "@g", DbType.Guid, sid).Rows[0][0]);

      // Listed with its process and task; read (not by the user without a role) and edited.
      JToken listed = Items(admin.Get("emailmons/list/0/25/Name/ASC/")).Single(m => m["SID"].ToString() == sid);
      Assert.Equal(new[] { design.Process.Name, design.Start.Name }, new[] { listed["Process"].ToString(), listed["TaskName"].ToString() });
      Assert.Equal("Permission denied", plain.Get("emailmons/" + sid).Error);
      JObject read = (JObject)admin.Get("emailmons/" + sid).Json;
      Assert.Equal("monitor", read["LoginPassword"].ToString());
      read["Description"] = "edited";
      Assert.Equal("You do not have permission to update email monitors", plain.Post("emailmons/save", read).Error);
      Assert.Equal("1", admin.Post("emailmons/save", read).Text);
      Assert.Equal("edited", admin.Get("emailmons/" + sid).Json["Description"].ToString());
      // A user who may only view it neither processes nor deletes it.
      Caller viewer = WebServiceTests.Granted(token, ObjectType.EmailMonitor, sid, PermissionType.ViewConfig);
      Assert.Equal("monitor", viewer.Get("emailmons/" + sid).Json["LoginName"].ToString());
      Assert.Equal("Permission denied", viewer.Get("emailmons/" + sid + "/processemails").Error);
      Assert.Equal("Permission denied", viewer.Get("emailmons/" + sid + "/delete").Error);

      // Process now: the mail in the Dovecot mailbox starts one request of the process, marked read.
      string subject = DemoTenant.Unique("Order");
      Mailbox(subject);
      Assert.Equal(1, (int)admin.Get("emailmons/" + sid + "/processemails").Json);
      DataRow request = DemoTenant.Rows("SELECT INSTANCE_GUID, PROCESS_GUID FROM INSTANCE WHERE PARENT_INSTANCE_GUID = @m", "@m", DbType.Guid, sid).Rows.Cast<DataRow>().Single();
      Assert.Equal(design.Process.SID, BaseObject.ParseGuid(request["PROCESS_GUID"]));
      Assert.Contains(new InstanceTaskData.InstanceTaskDataService(token).List(BaseObject.ParseGuid(request["INSTANCE_GUID"])), d => d.Property == "Subject" && d.Value == subject);
      Assert.Equal(0, (int)admin.Get("emailmons/" + sid + "/processemails").Json);

      // Delete (not by the user without a role): no longer listed.
      Assert.Equal("Permission denied", plain.Get("emailmons/" + sid + "/delete").Error);
      Assert.Equal(1, (int)admin.Get("emailmons/" + sid + "/delete").Json);
      Assert.DoesNotContain(Items(admin.Get("emailmons/list/0/25/Name/ASC/")), m => m["SID"].ToString() == sid);
    }

    // The Dovecot mailbox of scripts/hosts.sh (monitor / monitor, IMAP 127.0.0.1:1143) with one new mail in INBOX.
    private static void Mailbox(string subject)
    {
      var message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = "Please ship order 42." } };
      message.From.Add(new MailboxAddress("Alice", "alice@example.org"));
      message.To.Add(new MailboxAddress("Orders", "monitor@example.org"));
      using (var client = new ImapClient())
      {
        client.Connect("127.0.0.1", 1143, SecureSocketOptions.None);
        client.Authenticate("monitor", "monitor");
        client.Inbox.Open(FolderAccess.ReadWrite);
        if (client.Inbox.Count > 0)
        {
          client.Inbox.AddFlags(client.Inbox.Search(MailKit.Search.SearchQuery.All), MessageFlags.Deleted, true);
          client.Inbox.Expunge();
        }
        client.Inbox.Append(message);
        client.Disconnect(true);
      }
    }

    [Fact]
    public void W20_SystemSettingsPasswordPolicyMessagesAndUpdates()
    {
      Token token = DemoTenant.Token();
      Caller admin = WebServiceTests.Admin(token), plain = WebServiceTests.Plain(token);
      StackExchange.Redis.IDatabase redis = new OAuthService().GetRedisDB();
      // Saving settings refreshes the tenant cache, which also writes this process's tenants (the test's licence
      // object among them) to the Redis key "data_instances": put back what was there.
      StackExchange.Redis.RedisValue instances = redis.StringGet("data_instances");
      try
      {
        // The settings, the connection hidden; one read by its SID; the theme changed and read back.
        List<Dictionary<string, JToken>> settings = Rows(Items(admin.Get("systemsettings/list")));
        Assert.Equal("***************", settings.Single(s => s["KeyName"].ToString() == "connection")["KeyValue"].ToString());
        string themeSid = settings.Single(s => s["KeyName"].ToString() == "Theme")["SID"].ToString();
        string mailSid = settings.Single(s => s["KeyName"].ToString() == "EmailPassword")["SID"].ToString();
        string theme = admin.Get("systemsettings/select/" + themeSid).Text, mailPassword = token.GetDataInstance().EmailPassword;
        try
        {
          Assert.True((bool)admin.Post("systemsettings/save", new[] { new[] { "SID", themeSid }, new[] { "KeyValue", "w20" } }).Json);
          Assert.Equal("w20", admin.Get("systemsettings/theme").Text);
          // The e-mail password is listed masked; the mask saved back is left out.
          Assert.True((bool)admin.Post("systemsettings/save", new[] { new[] { "SID", mailSid }, new[] { "KeyValue", "w20-secret" } }).Json);
          string masked = Rows(Items(admin.Get("systemsettings/list"))).Single(s => s["KeyName"].ToString() == "EmailPassword")["KeyValue"].ToString();
          Assert.False((bool)admin.Post("systemsettings/save", new[] { new[] { "SID", mailSid }, new[] { "KeyValue", masked } }).Json);
          Assert.Equal("w20-secret", token.GetDataInstance().EmailPassword);
        }
        finally
        {
          admin.Post("systemsettings/save", new[] { new[] { "SID", themeSid }, new[] { "KeyValue", theme } });
          admin.Post("systemsettings/save", new[] { new[] { "SID", mailSid }, new[] { "KeyValue", mailPassword } });
        }

        // Password policy: read, a password tested against an expression, a setting changed (not by a user
        // without a role) and put back.
        Func<Dictionary<string, string>> policy = () => ((JArray)admin.Get("systemsettings/passwordsettings").Json).ToDictionary(p => p[0].ToString(), p => p[1].ToString());
        string expiration = policy()["pwd_expiration"];
        Assert.True((bool)admin.Post("systemsettings/passwordtest", new[] { new[] { "PWD_STRENGTH", "^(?=.*\\d).{8,}$" }, new[] { "Password", "Secret-12" } }).Json);
        Assert.False((bool)admin.Post("systemsettings/passwordtest", new[] { new[] { "PWD_STRENGTH", "^(?=.*\\d).{8,}$" }, new[] { "Password", "secret" } }).Json);
        Assert.Equal("You do not have permission to update system settings", plain.Post("systemsettings/SavePasswordSettings", new[] { new[] { "PWD_EXPIRATION", "90" } }).Error);
        try
        {
          Assert.True((bool)admin.Post("systemsettings/SavePasswordSettings", new[] { new[] { "PWD_EXPIRATION", "90" } }).Json);
          Assert.Equal("90", policy()["pwd_expiration"]);
          Assert.Equal("90", token.GetDataInstance().PasswordExpiration);
        }
        finally
        {
          admin.Post("systemsettings/SavePasswordSettings", new[] { new[] { "PWD_EXPIRATION", expiration } });
        }
      }
      finally
      {
        redis.StringSet("data_instances", instances);
      }

      // System information.
      Assert.Contains(Items(admin.Get("system/information/list")), i => i[0].ToString() == "Operating System");

      // System messages: added (not by a user without a role), listed, shown as active to everybody, edited, deleted.
      string subject = DemoTenant.Unique("Message");
      var message = new { MessageSubject = subject, MessageBody = "Maintenance tonight", Priority = 1, MessageType = 1,
        StartDate = DateTime.UtcNow.Date.AddDays(-1), EndDate = DateTime.UtcNow.Date.AddDays(2) };
      Assert.Equal("Permission to insert denied", plain.Post("systemmessages/save", message).Error);
      admin.Post("systemmessages/save", message);
      string filter = JsonConvert.SerializeObject(new[] { new { field = "MessageSubject", data = new { type = "string", comparison = "eq", value = subject } } });
      JObject saved = (JObject)Items(admin.Get("systemmessages/list/", "filters", filter)).Single();
      Assert.Equal("Permission to view denied", plain.Get("systemmessages/list/", "filters", filter).Error);
      Assert.Equal(saved["SID"].ToString(), Items(plain.Get("systemmessages/active/list/", "filters", filter)).Single()["SID"].ToString());
      saved["MessageBody"] = "Maintenance tomorrow";
      admin.Post("systemmessages/save", saved);
      Assert.Equal("Maintenance tomorrow", admin.Get("systemmessages/" + saved["SID"]).Json["MessageBody"].ToString());
      Assert.Equal("Permission to delete denied", plain.Post("systemmessages/delete", new[] { saved["SID"].ToString() }).Error);
      Assert.Equal(1, (int)admin.Post("systemmessages/delete", new[] { saved["SID"].ToString() }).Json);
      Assert.Empty(Items(admin.Get("systemmessages/list/", "filters", filter)));

      // A system update from a patch file (not by a user without a role): its files copied to the destination set in
      // the update overrides, its log monitored, listed and exported; no recycle needed.
      string work = Path.Combine(Path.GetTempPath(), DemoTenant.Unique("update").Replace(" ", "-")), destination = Path.Combine(work, "app");
      Directory.CreateDirectory(work);
      string patch = Path.Combine(work, "patch.zip");
      using (var zip = new ZipOutputStream(File.Create(patch)))
        foreach (string entry in new[] { "client/index.html", "readme.txt" })
        {
          zip.PutNextEntry(new ZipEntry(entry));
          byte[] bytes = System.Text.Encoding.UTF8.GetBytes("patched " + entry);
          zip.Write(bytes, 0, bytes.Length);
        }
      var update = new[] { new[] { "PatchPath", patch }, new[] { "SkipDBScripts", "true" }, new[] { "AssumeVersion", "5.0.24.1231" } };
      Assert.Equal("You do not have permission to update the system.", plain.Post("system/update", update).Error);
      try
      {
        admin.Post("system/update/overrides/save", new[] { new[] { "OverrideDestinationPaths", destination } });
        Assert.Contains((JArray)admin.Get("system/update/overrides").Json, o => o[0].ToString() == "OverrideDestinationPaths" && o[1].ToString() == destination);
        string patchSid = admin.Post("system/update", update).Text;
        List<Dictionary<string, JToken>> log = null;
        for (int i = 0; i < 100 && (log == null || !log.Any(e => e["Results"].ToString().StartsWith("File updates complete"))); i++)
        {
          Thread.Sleep(100);
          log = Rows(Items(admin.Get("system/update/" + patchSid + "/monitor/")));
        }
        Assert.Contains(log, e => e["Results"].ToString() == "File updates complete. 2 updated");
        Assert.Equal("patched client/index.html", File.ReadAllText(Path.Combine(destination, "Obvetro5", "index.html")));
        Assert.Equal("patched readme.txt", File.ReadAllText(Path.Combine(destination, "readme.txt")));
        Assert.Contains(Path.Combine(destination, "readme.txt"), admin.Send("GET", "system/update/" + patchSid + "/log/export", null, null).Body);
        Assert.Contains(Items(admin.Get("system/update/logs")), l => l[0].ToString() == patchSid);
        Assert.Equal("No recycle required", admin.Get("system/update/recycle").Text);
      }
      finally
      {
        admin.Post("system/update/overrides/save", new string[0][]);
        Directory.Delete(work, true);
      }
    }

    private static DateTime Utc(int day, int hour) => new DateTime(2031, 6, day, hour, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void W21_BusinessCalendar()
    {
      Token token = DemoTenant.Token();
      Caller admin = WebServiceTests.Admin(token), plain = WebServiceTests.Plain(token);
      string country = DemoTenant.Unique("Country");
      ContactProfile recipient = WebServiceTests.NewUser(token, country);
      recipient.TimeZone = "Europe/Berlin";
      recipient.Country = country;
      new Contact.ContactService(token).Update(recipient);
      // Due in 10 h of business time from Friday 6 June 2031 14:00 in Berlin (UTC+2).
      Func<DateTime> due = () => new BizHours(token).CalcIntervalDate(Utc(6, 12), 600, recipient.SID, true);

      // The week: seven days; one read (not by a user without a role); Mon-Fri set to 09:00-17:00 (not by the user
      // without a role), each put back afterwards (a day stored here for the first time removed).
      JArray week = Items(admin.Get("biztimes"));
      Assert.Equal(Enumerable.Range(0, 7), week.Select(b => (int)b["Weekday"]));
      JArray workdays = new JArray(week.Where(b => (int)b["Weekday"] >= 1 && (int)b["Weekday"] <= 5).Select(b => b.DeepClone()));
      var stored = workdays.Where(b => DemoTenant.Rows("SELECT 1 FROM BUSINESS_TIMES WHERE BIZ_TIME_GUID = @g AND DELETED_DATE IS NULL", "@g", DbType.Guid, b["SID"].ToString()).Rows.Count > 0).ToList();
      Assert.Equal("Permission to update denied", plain.Post("biztimes/save", workdays[0]).Error);
      try
      {
        foreach (JToken day in workdays)
        {
          JToken set = day.DeepClone();
          set["StartTimeF"] = "09:00 AM";
          set["EndTimeF"] = "05:00 PM";
          set["StartMinute"] = set["EndMinute"] = 0;
          set["Active"] = true;
          admin.Post("biztimes/save", set);
        }
        JToken monday = admin.Get("biztimes/" + workdays[0]["SID"]).Json;
        Assert.Equal(new object[] { 9, 0, 17, 0, true }, new object[] { (int)monday["StartHour"], (int)monday["StartMinute"], (int)monday["EndHour"], (int)monday["EndMinute"], (bool)monday["Active"] });
        Assert.Equal("Permission denied", plain.Get("biztimes/" + workdays[0]["SID"]).Error);
        // Monday's start, as read, edited to 09:30 and then back to the whole hour: the minutes follow the text.
        foreach (string start in new[] { "09:30 AM", "09:00 AM" })
        {
          JToken edited = admin.Get("biztimes/" + workdays[0]["SID"]).Json;
          edited["StartTimeF"] = start;
          admin.Post("biztimes/save", edited);
        }
        monday = admin.Get("biztimes/" + workdays[0]["SID"]).Json;
        Assert.Equal(new[] { 9, 0 }, new[] { (int)monday["StartHour"], (int)monday["StartMinute"] });

        // A holiday of the recipient's country on Monday 9 June (not added by the user without a role): listed, and
        // the due date moves from Monday 16:00 to Tuesday 16:00 in Berlin.
        Assert.Equal(Utc(9, 14), due());
        var holiday = new JObject { ["HolidayName"] = DemoTenant.Unique("Holiday"), ["Country"] = country, ["StartDate"] = "2031-06-09", ["EndDate"] = "2031-06-09" };
        Assert.Equal("Permission to insert denied", plain.Post("holidays/save", holiday).Error);
        Dictionary<string, JToken> saved = ((JArray)admin.Post("holidays/save", holiday).Json).ToDictionary(p => p[0].ToString(), p => p[1]);
        string sid = saved["SID"].ToString();
        Assert.Equal(new[] { "2031-06-09", "2031-06-09" }, new[] { saved["StartDateF"].ToString(), saved["EndDateF"].ToString() });
        Assert.Contains(Rows(Items(admin.Get("holidays/", "start", "0", "limit", "25"))), h => h["SID"].ToString() == sid && h["Country"].ToString() == country);
        try
        {
          Assert.Equal(Utc(10, 14), due());

          // Edited; deleted (not by the user without a role): the due date is Monday's again. A user with these rights
          // on another holiday only may do neither.
          holiday["SID"] = sid;
          holiday["HolidayName"] = "Renamed " + country;
          Caller other = WebServiceTests.Granted(token, ObjectType.Holiday, BaseObject.NewGuid(), PermissionType.Edit | PermissionType.Delete);
          Assert.Equal("Permission to update denied", other.Post("holidays/save", holiday).Error);
          Assert.Equal("Permission to delete denied", other.Get("holidays/" + sid + "/delete").Error);
          admin.Post("holidays/save", holiday);
          Assert.Contains((JArray)admin.Get("holidays/" + sid).Json, p => p[0].ToString() == "HolidayName" && p[1].ToString() == "Renamed " + country);
          Assert.Equal("Permission to delete denied", plain.Get("holidays/" + sid + "/delete").Error);
          Assert.Equal(1, (int)admin.Get("holidays/" + sid + "/delete").Json);
          Assert.DoesNotContain(Rows(Items(admin.Get("holidays/", "start", "0", "limit", "25"))), h => h["SID"].ToString() == sid);
          Assert.Equal(Utc(9, 14), due());
        }
        finally
        {
          DemoTenant.Execute("DELETE FROM HOLIDAYS WHERE HOLIDAY_GUID = @g", "@g", DbType.Guid, sid);
        }
      }
      finally
      {
        stored.ForEach(day => admin.Post("biztimes/save", day));
        foreach (JToken day in workdays.Except(stored))
          DemoTenant.Execute("DELETE FROM BUSINESS_TIMES WHERE BIZ_TIME_GUID = @g", "@g", DbType.Guid, day["SID"].ToString());
      }
    }

    [Fact]
    public void W22_LocalisationNavigationAndPreferences()
    {
      Token token = DemoTenant.Token();
      Caller admin = WebServiceTests.Admin(token), plain = WebServiceTests.Plain(token);

      // A language of the tenant is listed; a phrase added to the default list, then translated into the language
      // (not by a user without a role), as its admin label list shows.
      string language = BaseObject.NewGuid(), languageName = DemoTenant.Unique("Language"), phrase = DemoTenant.Unique("Phrase");
      DemoTenant.Execute("INSERT INTO LANGUAGE (LANGUAGE_GUID, LANGUAGE_NAME, DEFAULT_LANGUAGE, CREATED_DATE) VALUES (@g, @n, 0, UTC_TIMESTAMP())",
        "@g", DbType.Guid, language, "@n", DbType.String, languageName);
      Assert.Contains((JArray)admin.Get("utilities/languages").Json, l => l[0].ToString() == language && l[1].ToString() == languageName);
      Assert.Equal(1, (int)admin.Post("localization/save-default-list", new[] { phrase, phrase }).Json);
      Func<Caller, Caller.Reply> labels = caller => caller.Get("localization/admin-label-list/" + language + "/", "start", "0", "count", "", "sort", "DefaultText", "dir", "ASC");
      JToken label = Items(labels(admin)).Single(l => l["DefaultText"].ToString() == phrase);
      Assert.Equal(JTokenType.Null, label["SID"].Type);
      Assert.Equal("You do not have permission manage labels", labels(plain).Error);
      var translation = new { LanguageGuid = language, LanguageName = languageName, DefaultText = phrase, TranslatedText = "Übersetzt" };
      Assert.Equal("Permission to insert denied", plain.Post("localization/save", translation).Error);
      admin.Post("localization/save", translation);
      label = Items(labels(admin)).Single(l => l["DefaultText"].ToString() == phrase);
      Assert.Equal("Übersetzt", label["TranslatedText"].ToString());
      // The caller's own labels (the default language's) and whether they may manage them.
      Func<Caller, Dictionary<string, string>> userLabels = caller => ((JArray)caller.Get("localization/user-label-list").Json).ToDictionary(p => p["Key"].ToString(), p => p["Value"].ToString());
      Assert.Equal(phrase, userLabels(admin)[phrase]);
      Assert.Equal(new[] { "True", "False" }, new[] { userLabels(admin)["sysadmin"], userLabels(plain)["sysadmin"] });
      // The culture code, also for a call signed by the consumer alone (no user, so the thread's culture).
      Assert.Equal(System.Globalization.CultureInfo.CurrentCulture.Name, new Caller().Get("localization/culture-codes").Text);

      // Time zones and locales; the XPath tree of an XML document.
      Assert.Contains((JArray)admin.Get("utilities/timezone").Json, z => z[0].ToString() == "Europe/Berlin");
      Assert.Contains((JArray)admin.Get("utilities/locales").Json, l => l[0].ToString() == "de-DE");
      JToken tree = admin.Post("xpath/nodetree", "<order><item><sku/></item><total/></order>").Json;
      Assert.Equal("def:order", tree["Path"].ToString());
      Assert.Equal(new[] { "item", "total" }, tree["ChildNodes"].Select(n => n["NodeName"].ToString()));
      Assert.Equal("def:sku", tree["ChildNodes"][0]["ChildNodes"][0]["Path"].ToString());

      // The tenant's menu (navigation/demo/main.xml): the administration items for the administrator, without the
      // e-mail monitors the licence leaves out; the user without a role sees only the items for everybody.
      JArray menu = (JArray)admin.Get("navigation/main.xml").Json;
      Assert.Equal(new[] { "mytasks", "myrequests", "admin" }, menu.Select(i => i["id"].ToString()));
      Assert.Equal(new[] { "processes", "systemsettings" }, menu[2]["children"].Select(i => i["id"].ToString()));
      Assert.Equal(new[] { "mytasks", "myrequests" }, ((JArray)plain.Get("navigation/main.xml").Json).Select(i => i["id"].ToString()));

      // User preferences, set by query and by post, read back; another user's are their own.
      Assert.Equal(2, (int)admin.Get("userpreferences/set/", "parent_key", "reqmgmt", "prefs", "sort:name|dir:asc").Json);
      Assert.Equal(1, (int)admin.Post("userpreferences/post/", new[] { new { Key = "pagesize", Value = "50" } }, "parent_key", "reqmgmt").Json);
      Assert.Equal(new[] { "dir=asc", "pagesize=50", "sort=name" },
        ((JArray)admin.Get("userpreferences/list/", "parent_key", "reqmgmt").Json).Select(p => p[0] + "=" + p[1]).OrderBy(p => p));
      Assert.Empty((JArray)plain.Get("userpreferences/list/", "parent_key", "reqmgmt").Json);
    }

    [Fact]
    public void W23_Search()
    {
      Token token = DemoTenant.Token();
      Caller admin = WebServiceTests.Admin(token), plain = WebServiceTests.Plain(token);
      // Objects of each kind named with one word of their own.
      string word = Guid.NewGuid().ToString("N").Substring(0, 12);
      var design = new DesignedProcess(token, "Searched " + word);
      design.Publish();
      var form = new Obvetro.Workflow.AppService.FormBuilder.Form(token) { Name = word + " form", CategorySID = design.Process.CategorySID };
      new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(token).Insert(form);
      var group = new Group(token) { Name = "Group " + word, Description = "searched" };
      new Group.GroupService(token).Insert(group);
      ContactProfile contact = WebServiceTests.NewUser(token, "Found " + word);
      var role = new Role(token) { Name = "Role " + word, OwnerType = ObjectType.System, OwnerSID = "BB6CB26B-D179-4763-B2CB-69D107DFD1D8" };
      new Role.RoleService(token).Insert(role);
      var report = new Report50.Report { SID = BaseObject.NewGuid(), Name = "Report " + word, CategorySID = design.Process.CategorySID,
        ObjectSID = design.Process.SID, ReportType = Report50.ReportType.Queue, Description = "searched" };
      new Report50.Service(token).Insert(report);

      // Full-text search by kind finds each; the user without a role finds none.
      var found = new Dictionary<string, string> { ["Process"] = design.Process.SID, ["Form"] = form.SID, ["Group"] = group.SID,
        ["Contact"] = contact.SID, ["Role"] = role.SID, ["Report"] = report.SID };
      foreach (KeyValuePair<string, string> kind in found)
      {
        Func<Caller, JArray> search = caller => Items(caller.Get("search/0/10/", "search", word, "threshold", "2", "objectType", kind.Key,
          "statkeys", "", "permissionType", "ViewConfig", "viewName", ""));
        Assert.Equal(kind.Value, search(admin).Single()["ObjectSID"].ToString(), StringComparer.OrdinalIgnoreCase);
        Assert.Empty(search(plain));
      }
      // The same by post.
      Assert.Equal(role.SID, Items(admin.Post("search/post", new[] { new[] { "start", "0" }, new[] { "limit", "10" }, new[] { "search", word },
        new[] { "threshold", "2" }, new[] { "objectType", "Role" }, new[] { "permissionType", "ViewConfig" } })).Single()["ObjectSID"].ToString());

      // Fuzzy process search: a misspelt word finds the process (distance 1), for users who may start it.
      string misspelt = "x" + word.Substring(1);
      Func<Caller, JArray> processes = caller => Items(caller.Get("search/processes/0/10/", "search", misspelt, "threshold", "2", "statkeys", "", "permissionType", "Run"));
      JToken hit = processes(admin).Single();
      Assert.Equal(new[] { design.Process.SID, "1", word }, new[] { hit["ObjectSID"].ToString(), hit["LD"].ToString(), hit["MatchedPhrase"].ToString() });
      Assert.Empty(processes(plain));
      Assert.Equal(design.Process.SID, Items(admin.Post("search/processes/post", new[] { new[] { "start", "0" }, new[] { "limit", "10" },
        new[] { "search", misspelt }, new[] { "threshold", "2" }, new[] { "statkeys", "" }, new[] { "permissionType", "Run" } })).Single()["ObjectSID"].ToString());
    }
  }
}
