using System;
using System.Linq;
using System.Reflection;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // The directory sync (P3, 002) against the slapd of scripts/hosts.sh (ldap://127.0.0.1:3389/, the schema
  // and entries of tests/ldap), for the demo tenant behind the licence check (DemoTenant). The tenant's
  // "synchs" setting is set on its cached DataInstance for the test only; the pass's steps for one tenant
  // are those of ADSynchService.timer_Elapsed (system token, all contacts, then ADSynch.RunADSynch).
  public class DirectorySyncTests
  {
    private const string Synchs =
      "<synchs><ActiveDirectory searchRoot=\"ldap://127.0.0.1:3389/dc=example,dc=org\" username=\"cn=admin,dc=example,dc=org\""
      + " password=\"admin\" authenticationtype=\"None\">"
      + "<allowedGroups><group>Sales</group></allowedGroups><blockedGroups><group>Contractors</group></blockedGroups>"
      + "</ActiveDirectory></synchs>";

    private static ContactProfile[] ByUserName(Contact.ContactService service, string userName)
    {
      return service.List(userName, true, ContactSelectType.ByUsername, null).Cast<ContactProfile>()
        .Where(c => string.Equals(c.UserName, userName, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    private static void RunDirectorySync(Token token)
    {
      DataInstance tenant = token.GetDataInstance();
      Token systemToken = Token.SecurityService.SystemToken(tenant.ID);
      AppDomain.CurrentDomain.SetData("token", systemToken);
      var contactService = new Contact.ContactService(systemToken);
      ContactList allUsers = contactService.List(string.Empty, true, ContactSelectType.All, null, -1, -1, true);

      // ADSynch is internal to the service's assembly (Obvetro.Workflow.ADSynchService.exe).
      Type adSynch = Type.GetType("Obvetro.Workflow.ADSynchService.ADSynch, Obvetro.Workflow.ADSynchService", true);
      object synch = Activator.CreateInstance(adSynch, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { systemToken }, null);
      try
      {
        adSynch.GetMethod("RunADSynch").Invoke(synch, new object[] { tenant, systemToken, contactService, allUsers });
      }
      catch (TargetInvocationException e)
      {
        throw e.InnerException;
      }
    }

    [Fact]
    public void DirectorySyncAddsAndUpdatesContactsOfTheAllowedGroupFromSlapd()
    {
      Token token = DemoTenant.Token();
      DataInstance tenant = token.GetDataInstance();
      Assert.NotNull(tenant.License);
      var service = new Contact.ContactService(token);

      // ldapboss is new to the tenant (earlier runs' copies, deleted ones too, are renamed away, because the
      // sync's contact list holds deleted contacts as well); ldapada exists with stale fields.
      DemoTenant.Execute("UPDATE CONTACT_AUTH SET USER_NAME = @n WHERE USER_NAME = 'ldapboss'",
        "@n", System.Data.DbType.String, DemoTenant.Unique("ldapboss-gone").Replace(" ", "-"));
      ContactProfile ada = ByUserName(service, "ldapada").FirstOrDefault();
      if (ada == null)
      {
        ada = new ContactProfile(token) { UserName = "ldapada", NameFirst = "Ada", NameLast = "Old", Email = "old@example.test", Password = "x", PasswordConfirm = "x" };
        service.Insert(ada);
        ada = ByUserName(service, "ldapada").Single();
      }
      ada.Department = "Stale";
      ada.Title = "Stale";
      ada.NameLast = "Old";
      service.UpdateProfile(ada);

      SystemSettings setting = tenant.SystemSettings.Find(s => s.Key.Equals("synchs", StringComparison.OrdinalIgnoreCase));
      bool added = setting == null;
      if (added)
        tenant.SystemSettings.Add(setting = new SystemSettings { Key = "synchs" });
      string before = setting.Value;
      try
      {
        setting.Value = Synchs;
        RunDirectorySync(token);
      }
      finally
      {
        if (added) tenant.SystemSettings.Remove(setting); else setting.Value = before;
      }

      ContactProfile boss = ByUserName(service, "ldapboss").Single();
      Assert.Equal(new[] { "boss.man@example.org", "Boss", "Man", "Director", "Management", "Example Ltd", "Germany", "Berlin", "ldapboss" },
        new[] { boss.Email, boss.NameFirst, boss.NameLast, boss.Title, boss.Department, boss.Division, boss.Country, boss.City, boss.NetworkID });

      // Not compared: State (db/tenant.sql keeps CONTACT.STATE as INT, so "BE" is stored as 0) and the
      // manager (Mono reads the host of "LDAP://<manager dn>" from the DN; ADSynch logs it and saves the user).
      ContactProfile updated = ByUserName(service, "ldapada").Single();
      Assert.Equal(ada.SID, updated.SID);
      Assert.Equal(new[] { "ada.lovelace@example.org", "Ada", "Lovelace", "Analyst", "Sales", "Example Ltd", "Germany", "Berlin", "10115", "+49 30 1234", "HQ" },
        new[] { updated.Email, updated.NameFirst, updated.NameLast, updated.Title, updated.Department, updated.Division, updated.Country, updated.City,
          updated.Postal, updated.Phone, updated.Location });

      // Group memberships from the directory's memberOf: ldapbert is also in the blocked group Contractors,
      // ldapolga only in Support (not allowed); ldapnomail lacks mail, so the default filter leaves it out.
      Assert.Empty(ByUserName(service, "ldapbert"));
      Assert.Empty(ByUserName(service, "ldapolga"));
      Assert.Empty(ByUserName(service, "ldapnomail"));
    }
  }
}
