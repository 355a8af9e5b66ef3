using System;
using System.Data;
using System.Linq;
using System.Reflection;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // The directory sync (P3, Obvetro.Workflow.ADSynchService) against the slapd of scripts/hosts.sh (ldap://127.0.0.1:3389/, the schema
  // and entries of tests/ldap) and a table of the local MariaDB, for the demo tenant behind the licence check
  // (DemoTenant). The tenant's "synchs" setting is set on its cached DataInstance for the test only; a pass
  // for one tenant takes the steps of ADSynchService.timer_Elapsed (system token, all contacts, then
  // ADSynch.RunADSynch and DBSynch.RunDBSynch on the same list).
  public class DirectorySyncTests
  {
    private const string Directory =
      "<ActiveDirectory searchRoot=\"ldap://127.0.0.1:3389/dc=example,dc=org\" username=\"cn=admin,dc=example,dc=org\""
      + " password=\"admin\" authenticationtype=\"None\"";
    private const string Groups = "<allowedGroups><group>Sales</group></allowedGroups><blockedGroups><group>Contractors</group></blockedGroups>";
    private const string Synchs = "<synchs>" + Directory + ">" + Groups + "</ActiveDirectory></synchs>";
    private const string Source = "Server=127.0.0.1;Port=3307;Database=synch_source;Uid=app;Pwd=app;SslMode=None";

    private static ContactProfile[] ByUserName(Contact.ContactService service, string userName)
    {
      return service.List(userName, true, ContactSelectType.ByUsername, null).Cast<ContactProfile>()
        .Where(c => string.Equals(c.UserName, userName, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    // Earlier runs' contacts of these user names, deleted ones too, are renamed away: the insert refuses a
    // user name that any contact, deleted or not, already has.
    private static void Forget(params string[] userNames)
    {
      foreach (string userName in userNames)
        DemoTenant.Execute("UPDATE CONTACT_AUTH SET USER_NAME = @n WHERE USER_NAME = @o",
          "@n", DbType.String, DemoTenant.Unique(userName + "-gone").Replace(" ", "-"), "@o", DbType.String, userName);
    }

    private static ContactProfile NewContact(Token token, string userName, string department)
    {
      var service = new Contact.ContactService(token);
      var contact = new ContactProfile(token) { UserName = userName, NameFirst = "Stale", NameLast = "Old", Email = "old@example.test",
        Department = department, Title = "Stale", Password = "x", PasswordConfirm = "x" };
      service.Insert(contact);
      return ByUserName(service, userName).Single();
    }

    private static bool Deleted(string sid)
    {
      return DemoTenant.Rows("SELECT DELETED_DATE FROM CONTACT WHERE CONTACT_GUID = @g", "@g", DbType.Guid, sid).Rows[0][0] != DBNull.Value;
    }

    // One pass for the tenant with the given "synchs". Its list of all contacts is kept to this class's
    // contacts (user names ldap*, dbsync*), because deleteNonADUsers deletes every unsynched contact of
    // the list and other tests share the tenant.
    private static void RunPass(Token token, string synchs)
    {
      DataInstance tenant = token.GetDataInstance();
      Assert.NotNull(tenant.License);
      SystemSettings setting = tenant.SystemSettings.Find(s => s.Key.Equals("synchs", StringComparison.OrdinalIgnoreCase));
      bool added = setting == null;
      if (added)
        tenant.SystemSettings.Add(setting = new SystemSettings { Key = "synchs" });
      string before = setting.Value;
      try
      {
        setting.Value = synchs;
        Token systemToken = Token.SecurityService.SystemToken(tenant.ID);
        AppDomain.CurrentDomain.SetData("token", systemToken);
        var contactService = new Contact.ContactService(systemToken);
        ContactList allUsers = contactService.List(string.Empty, true, ContactSelectType.All, null, -1, -1, true);
        allUsers.RemoveAll(c => !(c.UserName.StartsWith("ldap") || c.UserName.StartsWith("dbsync")));

        // ADSynch and DBSynch are internal to the service's assembly (Obvetro.Workflow.ADSynchService.exe).
        foreach (string synch in new[] { "ADSynch", "DBSynch" })
        {
          Type type = Type.GetType("Obvetro.Workflow.ADSynchService." + synch + ", Obvetro.Workflow.ADSynchService", true);
          object synchronizer = Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { systemToken }, null);
          try
          {
            type.GetMethod("Run" + synch.Substring(0, 2) + "Synch").Invoke(synchronizer, new object[] { tenant, systemToken, contactService, allUsers });
          }
          catch (TargetInvocationException e)
          {
            throw e.InnerException;
          }
        }
      }
      finally
      {
        if (added) tenant.SystemSettings.Remove(setting); else setting.Value = before;
      }
    }

    [Fact]
    public void DirectorySyncAddsAndUpdatesContactsOfTheAllowedGroupFromSlapd()
    {
      Token token = DemoTenant.Token();
      var service = new Contact.ContactService(token);
      // ldapboss is new to the tenant; ldapada exists with stale fields.
      Forget("ldapboss", "ldapada", "ldapbert", "ldapolga", "ldapnomail");
      ContactProfile ada = NewContact(token, "ldapada", "Stale");

      RunPass(token, Synchs);

      ContactProfile boss = ByUserName(service, "ldapboss").Single();
      Assert.Equal(new[] { "boss.man@example.org", "Boss", "Man", "Director", "Management", "Example Ltd", "Germany", "Berlin", "ldapboss" },
        new[] { boss.Email, boss.NameFirst, boss.NameLast, boss.Title, boss.Department, boss.Division, boss.Country, boss.City, boss.NetworkID });

      ContactProfile updated = ByUserName(service, "ldapada").Single();
      Assert.Equal(ada.SID, updated.SID);
      Assert.Equal(new[] { "ada.lovelace@example.org", "Ada", "Lovelace", "Analyst", "Sales", "Example Ltd", "Germany", "Berlin", "10115", "+49 30 1234", "HQ", "BE" },
        new[] { updated.Email, updated.NameFirst, updated.NameLast, updated.Title, updated.Department, updated.Division, updated.Country, updated.City,
          updated.Postal, updated.Phone, updated.Location, updated.State });

      // From the directory's memberOf: ldapbert is also in the blocked group Contractors, ldapolga only in
      // Support (not allowed); ldapnomail lacks mail, so the default filter leaves it out.
      Assert.Empty(ByUserName(service, "ldapbert"));
      Assert.Empty(ByUserName(service, "ldapolga"));
      Assert.Empty(ByUserName(service, "ldapnomail"));
    }

    [Fact]
    public void EachContactGetsItsManagerFromTheDirectory()
    {
      Token token = DemoTenant.Token();
      var service = new Contact.ContactService(token);
      // ldapada's manager is cn=Boss Man, which comes first in the search and is added before her.
      Forget("ldapboss", "ldapada");

      RunPass(token, Synchs);

      ContactProfile boss = ByUserName(service, "ldapboss").Single();
      Assert.Equal(boss.SID, ByUserName(service, "ldapada").Single().ManagerSID, StringComparer.OrdinalIgnoreCase);
    }

    [Fact]
    public void MembersOfTheDirectoryGroupsAreSynchedAndThoseWhoLeftAreTakenOut()
    {
      Token token = DemoTenant.Token();
      var service = new Contact.ContactService(token);
      // groupTestMode "ismember" with the groups' paths; ldapolga was synched before and has since left
      // Sales (she is only in Support now).
      Forget("ldapboss", "ldapada", "ldapbert", "ldapolga");
      ContactProfile olga = NewContact(token, "ldapolga", "Sales");

      RunPass(token, "<synchs>" + Directory + " groupTestMode=\"ismember\"><UserMappings deleteNonADUsers=\"true\">"
        + "<UserName>samaccountname</UserName><Email>mail</Email><NameFirst>givenname</NameFirst><NameLast>sn</NameLast></UserMappings>"
        + "<allowedGroups><group>LDAP://127.0.0.1:3389/cn=Sales,ou=Groups,dc=example,dc=org</group></allowedGroups>"
        + "<blockedGroups><group>LDAP://127.0.0.1:3389/cn=Contractors,ou=Groups,dc=example,dc=org</group></blockedGroups></ActiveDirectory></synchs>");

      Assert.Equal("Lovelace", ByUserName(service, "ldapada").Single().NameLast);
      Assert.Equal("Man", ByUserName(service, "ldapboss").Single().NameLast);
      Assert.Empty(ByUserName(service, "ldapbert"));
      Assert.True(Deleted(olga.SID));
    }

    [Fact]
    public void UsersGoneFromTheDirectoryOrNowBlockedAreRemovedAsTheSettingsSay()
    {
      Token token = DemoTenant.Token();
      var service = new Contact.ContactService(token);
      // ldapbert is now in the blocked group Contractors; ldapgone-... is in no directory.
      string goneName = DemoTenant.Unique("ldapgone").Replace(" ", "-");
      Forget("ldapbert");
      ContactProfile bert = NewContact(token, "ldapbert", "Sales"), gone = NewContact(token, goneName, "Sales");
      string synchs = "<synchs>" + Directory + "><UserMappings deleteNonADUsers=\"{0}\"><UserName>samaccountname</UserName><Email>mail</Email></UserMappings>"
        + Groups + "</ActiveDirectory></synchs>";

      RunPass(token, string.Format(synchs, "false"));
      Assert.False(Deleted(bert.SID) || Deleted(gone.SID));

      RunPass(token, string.Format(synchs, "true"));
      Assert.True(Deleted(bert.SID) && Deleted(gone.SID));
      Assert.Equal("ada.lovelace@example.org", ByUserName(service, "ldapada").Single().Email);
    }

    [Fact]
    public void DatabaseSourceAddsAndUpdatesContactsWithTheirManagers()
    {
      Token token = DemoTenant.Token();
      var service = new Contact.ContactService(token);
      // A table of its own database on the local MariaDB; this run's rows carry their own batch. ada's
      // manager boss comes later in the query, so ada's manager row inserts boss; carl exists already.
      string batch = Guid.NewGuid().ToString("N").Substring(0, 12), prefix = "dbsync-" + batch + "-";
      DemoTenant.Execute("CREATE DATABASE IF NOT EXISTS synch_source");
      DemoTenant.Execute("CREATE TABLE IF NOT EXISTS synch_source.people (login VARCHAR(100) PRIMARY KEY, mail VARCHAR(200), first_name VARCHAR(100),"
        + " last_name VARCHAR(100), department VARCHAR(100), title VARCHAR(100), manager_login VARCHAR(100), batch VARCHAR(20))");
      foreach (string[] row in new[] { new[] { "ada", "Ada", "Sales", "Analyst", prefix + "boss" }, new[] { "boss", "Boss", "Management", "Director", null },
        new[] { "carl", "Carl", "Support", "Engineer", prefix + "boss" } })
        DemoTenant.Execute("INSERT INTO synch_source.people VALUES (@l, @m, @f, 'Db', @d, @t, @ml, @b)", "@l", DbType.String, prefix + row[0],
          "@m", DbType.String, row[0] + "." + batch + "@example.org", "@f", DbType.String, row[1], "@d", DbType.String, row[2], "@t", DbType.String, row[3],
          "@ml", DbType.String, row[4], "@b", DbType.String, batch);
      ContactProfile carl = NewContact(token, prefix + "carl", "Stale");
      string columns = "SELECT login, mail, first_name, last_name, department, title, manager_login FROM people WHERE ";

      // A first source whose SourceKey names no column of its query: its rows are skipped, and the next source still runs.
      RunPass(token, "<synchs><Database connection=\"" + Source + "\"><UserMappings ObvetroKey=\"UserName\" SourceKey=\"user_login\" SourceManagerKey=\"manager_login\">"
        + "<UserName insert=\"true\">login</UserName></UserMappings><Query>" + columns + "batch = '" + batch + "'</Query><ManagerQuery>" + columns + "login = @SourceManagerKey</ManagerQuery></Database>"
        + "<Database connection=\"" + Source + "\"><UserMappings ObvetroKey=\"UserName\" SourceKey=\"login\" SourceManagerKey=\"manager_login\">"
        + "<UserName insert=\"true\">login</UserName><Email insert=\"true\">mail</Email><NameFirst insert=\"true\">first_name</NameFirst>"
        + "<NameLast insert=\"true\">last_name</NameLast><Department insert=\"true\" update=\"true\">department</Department>"
        + "<Title insert=\"true\" update=\"true\">title</Title></UserMappings>"
        + "<Query>" + columns + "batch = '" + batch + "' ORDER BY login</Query><ManagerQuery>" + columns + "login = @SourceManagerKey</ManagerQuery>"
        + "</Database></synchs>");

      ContactProfile ada = ByUserName(service, prefix + "ada").Single(), boss = ByUserName(service, prefix + "boss").Single(),
        updated = ByUserName(service, prefix + "carl").Single();
      Assert.Equal(new[] { "ada." + batch + "@example.org", "Ada", "Db", "Sales", "Analyst", "Boss", "Management", "Director" },
        new[] { ada.Email, ada.NameFirst, ada.NameLast, ada.Department, ada.Title, boss.NameFirst, boss.Department, boss.Title });
      Assert.Equal(boss.SID, ada.ManagerSID, StringComparer.OrdinalIgnoreCase);
      // carl's insert-only fields stay; department and title are updated, and he gets his manager.
      Assert.Equal(new[] { carl.SID, "Stale", "old@example.test", "Support", "Engineer", boss.SID },
        new[] { updated.SID, updated.NameFirst, updated.Email, updated.Department, updated.Title, updated.ManagerSID.ToLower() });
    }
  }
}
