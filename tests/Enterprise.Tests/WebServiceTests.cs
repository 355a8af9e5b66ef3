using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // The web service (MelreTix.Service) opened in this process by its own start (Program.Open, appSetting service_address), after
  // the demo tenant is licensed here: the service reads its tenants from this process's cache.
  public sealed class WebService : IDisposable
  {
    public ServiceHost Host;

    public WebService()
    {
      DemoTenant.Token();
      // Mono's ServiceHost.Open leaves a transaction as the opening thread's ambient one, which the tests' database
      // calls would enlist in: the service is opened on a thread of its own.
      Exception failed = null;
      var open = new Thread(() => { try { Host = MelreTix.Service.Program.Open(); } catch (Exception e) { failed = e; } });
      open.Start();
      open.Join();
      if (failed != null)
        throw failed;
    }

    public void Dispose()
    {
      Host.Close();
    }
  }

  // A caller of the service as OAuth 1.0 callers sign (HMAC-SHA1): the oauth_ parameters ride in the query string
  // with the call's own, and the signature covers them all, as OAuthManager checks it.
  internal sealed class Caller
  {
    public const string ConsumerKey = "local-workflow", ConsumerSecret = "local-workflow-secret"; // db/seed.sql
    private static readonly string Base = ConfigurationManager.AppSettings["service_address"] + "json/";
    private readonly string _key, _secret;
    public string Token, TokenSecret;

    public Caller(string key = ConsumerKey, string secret = ConsumerSecret)
    {
      _key = key;
      _secret = secret;
    }

    // The reply: HTTP status and body (JSON).
    public sealed class Reply
    {
      public int Status;
      public string Body;
      public JToken Json => JToken.Parse(Body);
      // A string operation's reply is a JSON string; its text.
      public string Text => Json.Value<string>();
      public string Error => Json["errorMessage"]?.ToString();
    }

    public Reply Get(string path, params string[] query) => Send("GET", path, null, null, query);

    // Dates as the service's JSON serializer writes and reads them: "\/Date(ms)\/".
    public Reply Post(string path, object body, params string[] query) =>
      Send("POST", path, JsonConvert.SerializeObject(body, new JsonSerializerSettings { DateFormatHandling = DateFormatHandling.MicrosoftDateFormat }), "application/json", query);

    public Reply Form(string path, string form) => Send("POST", path, form, "application/x-www-form-urlencoded");

    public Reply Send(string method, string path, string body, string contentType, params string[] query)
    {
      var p = new List<KeyValuePair<string, string>>();
      for (int i = 0; i < query.Length; i += 2)
        p.Add(new KeyValuePair<string, string>(query[i], query[i + 1]));
      p.Add(new KeyValuePair<string, string>("oauth_consumer_key", _key));
      p.Add(new KeyValuePair<string, string>("oauth_signature_method", "HMAC-SHA1"));
      p.Add(new KeyValuePair<string, string>("oauth_timestamp", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString()));
      p.Add(new KeyValuePair<string, string>("oauth_nonce", Guid.NewGuid().ToString("N")));
      if (Token != null)
        p.Add(new KeyValuePair<string, string>("oauth_token", Token));
      string url = Base + path;
      string signatureBase = method + "&" + Encode(url) + "&" + Encode(string.Join("&", p.Select(kv => Encode(kv.Key) + "=" + Encode(kv.Value)).OrderBy(s => s, StringComparer.Ordinal)));
      using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Encode(_secret) + "&" + Encode(TokenSecret ?? ""))))
        p.Add(new KeyValuePair<string, string>("oauth_signature", Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase)))));

      Tuple<int, byte[], WebHeaderCollection> reply = Call(method, url + "?" + string.Join("&", p.Select(kv => Encode(kv.Key) + "=" + Encode(kv.Value))), body, contentType);
      using (var reader = new StreamReader(new MemoryStream(reply.Item2)))
        return new Reply { Status = reply.Item1, Body = reader.ReadToEnd() };
    }

    // One HTTP call, the reply of an error status included: status, bytes and headers.
    internal static Tuple<int, byte[], WebHeaderCollection> Call(string method, string url, string body, string contentType)
    {
      var request = (HttpWebRequest)WebRequest.Create(url);
      request.Method = method;
      // A kept-alive connection that the host has closed meanwhile (idle while a test works in-process, or the host of
      // an earlier test class closed) would fail the call: each call opens its own.
      request.KeepAlive = false;
      if (body != null)
      {
        request.ContentType = contentType;
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        using (Stream s = request.GetRequestStream())
          s.Write(bytes, 0, bytes.Length);
      }
      HttpWebResponse response;
      try
      {
        response = (HttpWebResponse)request.GetResponse();
      }
      catch (WebException e) when (e.Response != null)
      {
        response = (HttpWebResponse)e.Response;
      }
      using (response)
      using (var read = new MemoryStream())
      {
        response.GetResponseStream().CopyTo(read);
        return Tuple.Create((int)response.StatusCode, read.ToArray(), response.Headers);
      }
    }

    // The "oauth_token=...&oauth_token_secret=..." reply of the token operations becomes this caller's token.
    public void Use(string tokenPair)
    {
      string[] pair = tokenPair.Split('&');
      Token = pair[0].Split('=')[1];
      TokenSecret = pair[1].Split('=')[1];
    }

    // request_token, authenticate (user name in Base64 and password rows), exchange_token: signed in as the user.
    public Reply SignIn(string userName, string password)
    {
      Token = TokenSecret = null;
      Use(Get("request_token").Text);
      Reply user = Post("authenticate", new[] { new[] { "username", Convert.ToBase64String(Encoding.UTF8.GetBytes(userName)) }, new[] { "password", password } });
      if (user.Status == 200)
        Use(Get("exchange_token").Text);
      return user;
    }

    private static string Encode(string value)
    {
      var sb = new StringBuilder();
      foreach (byte b in Encoding.UTF8.GetBytes(value))
      {
        char c = (char)b;
        if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '.' || c == '_' || c == '~')
          sb.Append(c);
        else
          sb.Append('%').Append(b.ToString("X2"));
      }
      return sb.ToString();
    }
  }

  public class WebServiceTests : IClassFixture<WebService>
  {
    internal const string Password = "Secret-1";

    // A user of the demo tenant with a password, added as EngineTests add theirs.
    internal static ContactProfile NewUser(Token token, string name)
    {
      string user = name.Replace(" ", "");
      var contact = new ContactProfile(token)
        { UserName = user, NameFirst = name, NameLast = "Caller", Email = user.ToLower() + "@example.test", Password = Password, PasswordConfirm = Password };
      new Contact.ContactService(token).Insert(contact);
      return contact;
    }

    private const string RootCategory = "BB6CB26B-D179-4763-B2CB-69D107DFD1D8";

    // A user in a role of its own that grants every permission on every object type across the root category, as
    // the tenant's administrators hold it; made through RoleService as MelreTix.Service's role operations make roles.
    internal static ContactProfile NewAdmin(Token token, string name)
    {
      ContactProfile admin = NewUser(token, name);
      var roles = new Role.RoleService(token);
      var role = new Role(token) { Name = DemoTenant.Unique("Administrators"), OwnerType = ObjectType.System, OwnerSID = RootCategory };
      roles.Insert(role);
      foreach (ObjectType type in Enum.GetValues(typeof(ObjectType)))
        roles.InsertPermission(new UserPermission { RoleSID = role.SID, ObjectType = type, ChildType = type, Mode = PublishStatus.Any, Permissions = 1023 });
      roles.AddMembers(new List<GroupMember> { DesignedProcess.User(admin) }, role.SID, ObjectType.System, RootCategory);
      return admin;
    }

    // Signed in as a new user in a role of its own that grants the permissions on the object type for one owner (an
    // object or a category) only.
    internal static Caller Granted(Token token, ObjectType type, string owner, PermissionType permissions)
    {
      ContactProfile user = NewUser(token, DemoTenant.Unique("Granted"));
      var roles = new Role.RoleService(token);
      var role = new Role(token) { Name = DemoTenant.Unique("Grantees"), OwnerType = type, OwnerSID = owner };
      roles.Insert(role);
      roles.InsertPermission(new UserPermission { RoleSID = role.SID, ObjectType = type, ChildType = type, Mode = PublishStatus.Any, Permissions = (int)permissions });
      roles.AddMembers(new List<GroupMember> { DesignedProcess.User(user) }, role.SID, type, owner);
      var caller = new Caller();
      caller.SignIn(user.UserName, Password);
      return caller;
    }

    // Signed in as a new administrator / a new user without roles.
    internal static Caller Admin(Token token)
    {
      var caller = new Caller();
      caller.SignIn(NewAdmin(token, DemoTenant.Unique("Admin")).UserName, Password);
      return caller;
    }

    internal static Caller Plain(Token token)
    {
      var caller = new Caller();
      caller.SignIn(NewUser(token, DemoTenant.Unique("Plain")).UserName, Password);
      return caller;
    }

    // The OAUTH_ACCESS_TOKEN row of a token: its user and whether it carries the endpoint level's bit.
    private static Tuple<string, bool> AccessToken(string token, int level)
    {
      DataRow row = new OAuthService().GetConsumersProvider().DataTable("SELECT DELEGATED_GUID, PERMISSIONS FROM OAUTH_ACCESS_TOKEN WHERE ACC_TOKEN = UNHEX('" + token + "')").Rows[0];
      return Tuple.Create(BaseObject.ParseGuid(row[0]), new System.Collections.BitArray((byte[])row[1])[level]);
    }

    [Fact]
    public void W1_SignInTokensAndLogOut()
    {
      Token token = DemoTenant.Token();
      ContactProfile user = NewUser(token, DemoTenant.Unique("Signin"));
      var caller = new Caller();
      var consumer = new Caller();

      // Refused: an unknown consumer (the OAuth channel's error body), a wrong password.
      Assert.Equal("Sequence contains no elements", new Caller("no-such-consumer").Get("request_token").Error);
      Caller.Reply refused = caller.SignIn(user.UserName, "wrong");
      Assert.Equal(401, refused.Status);
      Assert.Equal("Invalid user name or password.", refused.Error);
      // A tenant that is not loaded (no licence) refuses the sign-in as Obvetro.Workflow.AppService does every other (null), not by throwing.
      Assert.Null(new Token.SecurityService().Authenticate(user.UserName, Password, "unlicensed", AuthenticationType.Database));

      // request token, its verifier, authenticate, exchange; a signed call as the user; log-out, then refused.
      caller.Token = caller.TokenSecret = null;
      caller.Use(caller.Get("request_token").Text);
      Assert.Equal("Created", JObject.Parse(consumer.Get("token-verifier/", "token", caller.Token, "_a", caller.TokenSecret).Text)["verifier"].ToString());
      Caller.Reply signedIn = caller.Post("authenticate", new[] { new[] { "email", Convert.ToBase64String(Encoding.UTF8.GetBytes(user.UserName)) }, new[] { "password", Password } });
      Assert.Equal(user.SID, JObject.Parse(signedIn.Text)["user_id"].ToString());
      Assert.Equal("Authorized", JObject.Parse(consumer.Get("token-verifier/", "token", caller.Token, "_a", caller.TokenSecret).Text)["verifier"].ToString());
      caller.Use(caller.Get("exchange_token").Text);
      Assert.Equal(user.SID, caller.Get("contacts/current").Json["SID"].ToString());
      Assert.True((bool)JObject.Parse(caller.Get("logout").Text)["logout"]);
      Assert.Contains("not found", caller.Get("contacts/current").Error);

      // Remote sign-in by the consumer (it may, ALLOW_PROGRAMMATIC_ACCESS 3) with a request token and its secret.
      var remote = new Caller();
      remote.Use(remote.Get("request_token").Text);
      Assert.Equal("Unknown request token or secret.", consumer.Get("remoteauth/", "user", Convert.ToBase64String(Encoding.UTF8.GetBytes(user.UserName)), "token", remote.Token, "_a", "wrong", "expires", "0").Error);
      JObject remoteUser = JObject.Parse(consumer.Get("remoteauth/", "user", Convert.ToBase64String(Encoding.UTF8.GetBytes(user.UserName)), "token", remote.Token, "_a", remote.TokenSecret, "expires", "0").Text);
      remote.Use("oauth_token=" + remoteUser["oauth_token"] + "&oauth_token_secret=" + remoteUser["oauth_token_secret"]);
      Assert.Equal(user.SID, remote.Get("contacts/current").Json["SID"].ToString());

      // API token: an access token of the user for the API endpoints; an unknown user is refused.
      string apiToken = consumer.Get("request_api_token", "user_id", user.UserName).Text;
      Assert.Equal(Tuple.Create(user.SID, true), AccessToken(apiToken, MelreTix.Service.Core.EndpointContext.ApiUser));
      Assert.Equal(401, consumer.Get("request_api_token", "user_id", "no-such-user").Status);

      // Guest and temporary guest tokens: refused while the tenant allows no guests (AllowGuest false); with
      // guests allowed (the setting changed in this process only), the guest account's token for guest endpoints.
      Assert.Equal("Guest access is not available for demo.", consumer.Get("request_guest_token/demo").Error);
      Assert.Equal(401, consumer.Get("request_temp_guest_token", "di", "demo").Status);
      SystemSettings allowGuest = token.GetDataInstance().SystemSettings.Find(setting => setting.Key == "AllowGuest");
      string allowed = allowGuest.Value;
      Token.SecurityService.GuestToken("demo"); // the guest account, made on first use
      try
      {
        allowGuest.Value = "yes";
        JArray guest = JArray.Parse(consumer.Get("request_guest_token/demo").Text);
        Assert.Equal(Tuple.Create(guest[0].ToString(), true), AccessToken(guest[2].ToString(), Obvetro.Common.Constants.EndpointAccess.GUEST_ENDPOINT));
        Assert.Equal("64ec8fc9-b426-4376-a1a4-3ad16f0f9906", guest[0].ToString());
        JArray temporary = JArray.Parse(consumer.Get("request_temp_guest_token", "di", "demo").Text);
        Assert.Equal(3600, (int)temporary[1]);
        Assert.Equal((int)TokenStatus.PreAuthorized, Convert.ToInt32(new OAuthService().GetRequestTokenStatus(temporary[2].ToString())));
      }
      finally
      {
        allowGuest.Value = allowed;
      }

      // The e-mail approval link's token (RecipientService.CreateApprovalToken) is used unsigned: it reaches the
      // approval operation (an unknown task: the code's INVALIDINPUT page, "Invalid entry"); an ordinary user token is refused there.
      var link = new Caller { Token = new RecipientService(token).CreateApprovalToken(user.SID) };
      Caller.Reply approval = link.Send("GET", "requests/tasks/" + Guid.NewGuid() + "/approve/", null, null, "choice", Guid.NewGuid().ToString(), "approval_token", "x");
      Assert.Equal(200, approval.Status);
      Assert.Contains("Invalid entry.  No data has been recorded.", approval.Body);
      Assert.Equal("Approval selection already recorded or you do not have access to this link.",
        new Caller { Token = apiToken }.Send("GET", "requests/tasks/" + Guid.NewGuid() + "/approve/", null, null, "choice", "c", "approval_token", "x").Error);
    }

    [Fact]
    public void W2_HealthCheckAndCacheWarmUp()
    {
      var open = new Caller();
      Assert.Equal("OK", open.Get("healthcheck").Text);
      // The script endpoint wraps the reply in the caller's JSONP callback.
      Assert.Equal("cb(\"OK\");", new WebClient().DownloadString(ConfigurationManager.AppSettings["service_address"] + "script/healthcheck?callback=cb"));
      Assert.Equal(200, (int)open.Get("boot/precache/demo/notification-custom").Json);
      // Help (Central HelpService): a feature's help gets its search entry on first view, and the help map lists it.
      string feature = DemoTenant.Unique("orders").Replace(" ", "-");
      Assert.Contains(open.Get("central/" + BaseObject.NewGuid() + "/demo/help/" + feature).Json, h => (string)h["Title"] == "Search Help For: " + feature);
      Assert.Contains(open.Get("central/" + BaseObject.NewGuid() + "/demo/help/helpmap").Json, m => (string)m["FeatureID"] == feature);
      Assert.Equal("Unknown cache type nothing.", open.Get("boot/precache/demo/nothing").Error);
      Caller.Reply unloaded = open.Get("boot/precache/no-such-tenant/file");
      Assert.Equal(400, unloaded.Status);
      Assert.Equal("No loaded data instance no-such-tenant.", unloaded.Error);

      // An address that matches no operation, called by a signed-in user, leaves the service answering.
      var user = new Caller();
      user.SignIn(NewUser(DemoTenant.Token(), DemoTenant.Unique("Helper")).UserName, Password);
      Assert.NotEqual(200, user.Get("no/such/operation").Status);
      Assert.Equal("OK", open.Get("healthcheck").Text);
    }

    [Fact]
    public void W5_RolesAndObjectPermissions()
    {
      Token token = DemoTenant.Token();
      Caller admin = Admin(token);
      ContactProfile member = NewUser(token, DemoTenant.Unique("Member"));
      var user = new Caller();
      user.SignIn(member.UserName, Password);
      var design = new DesignedProcess(token, DemoTenant.Unique("Granted"));
      design.Publish();
      string process = design.Process.SID;
      var report = new Report50.Report { SID = BaseObject.NewGuid(), Name = DemoTenant.Unique("Report"), CategorySID = design.Process.CategorySID,
        ObjectSID = process, ReportType = Report50.ReportType.Queue, Description = "granted" };
      new Report50.Service(token).Insert(report);
      Func<bool> listsProcess = () => ((JArray)user.Get("processes/", "permission_type", "Run").Json["Items"]).Any(p => p["SID"].ToString() == process);

      // Without a role the user neither lists nor opens the process, nor opens the report.
      Assert.False(listsProcess());
      Assert.Equal("Process does not exist or you do not have permission to access it.", user.Get("processes/" + process + "/", "permission_type", "Run").Error);
      Assert.Equal("Permission to view denied", user.Get("reports/" + report.SID + "/detail/", "permission_type", "ViewConfig").Error);

      // A role on the process (it grants Run) and one on the report, with the user as member; the user's cached
      // permissions refreshed (CacheUserPerms fills the Redis permission cache).
      JToken processRole = admin.Post("roles/save/Process", new { Name = DemoTenant.Unique("Runners"), OwnerType = 1, OwnerSID = process }).Json;
      admin.Post("roles/members/" + processRole["SID"] + "/Process/" + process + "/add", new[] { new { SID = member.SID, ContactType = 1 } });
      JToken reportRole = admin.Post("roles/save/Report", new { Name = DemoTenant.Unique("Readers"), OwnerType = 8, OwnerSID = report.SID }).Json;
      admin.Post("roles/members/" + reportRole["SID"] + "/Report/" + report.SID + "/addcheckobjecttype/Report", new[] { new { SID = member.SID, ContactType = 1 } });
      Assert.Equal(new[] { processRole["SID"], reportRole["SID"] }.Select(r => r.ToString()).OrderBy(r => r),
        ((JArray)admin.Get("roles/select/" + member.SID).Json["Items"]).Select(r => r["SID"].ToString()).OrderBy(r => r));
      Assert.Equal(200, user.Get("roles/permissions/user/cache/redis").Status);
      string cached = new OAuthService().GetRedisDB().StringGet("demo." + member.SID + ".userpermissions");
      Assert.Contains(processRole["SID"].ToString(), cached);
      Assert.True(listsProcess());
      Assert.Equal(process, user.Get("processes/" + process + "/", "permission_type", "Run").Json["SID"].ToString());

      // Grant ViewConfig on the report too: the user opens it; revoke Run on the process: the user lists it no more.
      Assert.Equal("Permission to view denied", user.Get("reports/" + report.SID + "/detail/", "permission_type", "ViewConfig").Error);
      JToken reportGrant = reportRole["Permissions"].First(p => (int)p["Permissions"] != 0);
      reportGrant["Permissions"] = (int)PermissionType.Run | (int)PermissionType.ViewConfig;
      admin.Post("roles/userpermissions/save", new[] { reportGrant });
      JToken processGrant = processRole["Permissions"].First(p => (int)p["Permissions"] != 0);
      processGrant["Permissions"] = 0;
      admin.Post("roles/userpermissions/save", new[] { processGrant });
      user.Get("roles/permissions/user/cache/redis");
      Assert.Equal(report.Name, ((JArray)user.Get("reports/" + report.SID + "/detail/", "permission_type", "ViewConfig").Json["Items"]).First(r => r[0].ToString() == "Name")[2].ToString());
      Assert.False(listsProcess());
    }

    [Fact]
    public void W6_Categories()
    {
      Token token = DemoTenant.Token();
      Caller admin = Admin(token);
      string parent = DemoTenant.Unique("Parent"), name = DemoTenant.Unique("Category");

      // Add two at the top (no parent), one as an HTML form posts it; both are in the tree.
      admin.Post("categories/save", new { Name = parent, CategorySID = "" });
      string parentSid = Find((JArray)admin.Get("categories").Json["Items"], parent)["SID"].ToString();
      Assert.Equal(200, admin.Form("categories/save", "Name=" + Uri.EscapeDataString(name) + "&CategorySID=&Description=d").Status);
      string sid = Find((JArray)admin.Get("categories").Json["Items"], name)["SID"].ToString();

      // Move it under the parent and rename it.
      admin.Post("categories/save", new { SID = sid, Name = name + " renamed", CategorySID = parentSid });
      JToken moved = admin.Get("categories/" + sid).Json;
      Assert.Equal(new[] { name + " renamed", parentSid }, new[] { moved["Name"].ToString(), moved["CategorySID"].ToString() });
      Assert.Equal(name + " renamed", admin.Get("categories/" + sid + "/name").Text);
      Assert.Contains(Find((JArray)admin.Get("categories").Json["Items"], parent)["SubCategories"], c => c["SID"].ToString() == sid);

      // A process in the category: listed there; the category holding it is not deleted.
      var design = new DesignedProcess(token, DemoTenant.Unique("Categorized"));
      design.Publish();
      string processCategory = design.Process.CategorySID;
      Assert.Equal(processCategory, ((JArray)admin.Get("categories/" + processCategory + "/process").Json["Items"]).Single()["SID"].ToString());
      Assert.Contains("cannot be deleted", admin.Get("categories/" + processCategory + "/delete").Error);

      // Delete; a user without a role may not add one.
      Assert.Equal(200, admin.Get("categories/" + sid + "/delete").Status);
      Assert.Null(Find((JArray)admin.Get("categories").Json["Items"], name + " renamed"));
      Assert.Equal("Permission to insert denied", Plain(token).Post("categories/save", new { Name = name, CategorySID = "" }).Error);
    }

    [Fact]
    public void W3_Contacts()
    {
      Token token = DemoTenant.Token();
      Caller admin = Admin(token);
      string name = DemoTenant.Unique("Contact"), userName = name.Replace(" ", "");

      // Add (a user without a role may not), then find it by search, quick search and user name, and read it.
      var added = new { UserName = userName, NameFirst = name, NameLast = "Added", Email = userName.ToLower() + "@example.test", Password = Password, PasswordConfirm = Password, IsActive = true };
      Assert.Equal("Permission to create user denied", Plain(token).Post("contacts/save", added).Error);
      string sid = admin.Post("contacts/save", added).Text;
      Assert.Equal(sid, ((JArray)admin.Get("contacts/search/", "name", name).Json["Items"]).Single()["SID"].ToString());
      Assert.Equal(sid, admin.Get("contacts/byuserid/" + userName).Json["SID"].ToString());
      Assert.Contains(sid, admin.Get("contacts/search/quick/name/", "start", "0", "count", "10", "sort", "", "dir", "", "total", "0", "filter", name + "%").Body);
      JObject contact = (JObject)admin.Get("contacts/detail/" + sid).Json;
      Assert.Equal(new[] { name, "Added", userName.ToLower() + "@example.test" }, new[] { contact["NameFirst"], contact["NameLast"], contact["Email"] }.Select(v => v.ToString()));
      Assert.Equal(200, new Caller().SignIn(userName, Password).Status);

      // Update; set a delegation to another user, which is listed as theirs.
      contact["Title"] = "Clerk";
      Assert.True((bool)admin.Post("contacts/update", contact).Json);
      Assert.Equal("Clerk", admin.Get("contacts/detail/" + sid).Json["Title"].ToString());
      ContactProfile delegated = NewUser(token, DemoTenant.Unique("Delegate")), replacement = NewUser(token, DemoTenant.Unique("Replacement"));
      contact["DelegateSid"] = delegated.SID;
      contact["DelegationStart"] = DateTime.UtcNow.Date;
      contact["DelegationEnd"] = DateTime.UtcNow.Date.AddDays(7);
      admin.Post("contacts/update", contact);
      Func<ContactProfile, IEnumerable<string>> delegationsTo = user => ((JArray)admin.Get("contact/" + user.SID + "/delegations").Json["Items"]).Select(c => c["SID"].ToString());
      Assert.Equal(new[] { sid }, delegationsTo(delegated));

      // Replace the delegate by another user: their open task of a started request and the delegation move to it.
      var design = new DesignedProcess(token, DemoTenant.Unique("Replace"));
      Task approve = design.AddTask("Approve", DesignedProcess.ApprovalType, design.Start);
      design.Connect(approve, design.End);
      design.AddRecipients(approve, DesignedProcess.User(delegated));
      design.Publish();
      Instance instance = Engine.Start(token, design.Process, DemoTenant.Unique("Replace"), out InstanceRecipientTaskList next);
      Func<ContactProfile, int> openTasks = user => new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance.SID)
        .Count(t => t.UserSID == user.SID && t.TaskSID == approve.SID && t.TaskState == TaskState.Initialized);
      Assert.Equal(1, openTasks(delegated));
      Assert.True((bool)admin.Post("contacts/replace", new[] { new[] { "OldContactSid", delegated.SID }, new[] { "ReplacementContactSid", replacement.SID },
        new[] { "RecipientReplace", "No" }, new[] { "OpenTaskReplace", "Yes" }, new[] { "GroupReplace", "No" }, new[] { "RoleReplace", "No" }, new[] { "DelegationReplace", "Yes" } }).Json);
      Assert.Equal(new[] { 0, 1 }, new[] { openTasks(delegated), openTasks(replacement) });
      Assert.Equal(new[] { sid }, delegationsTo(replacement));

      // The delegation cleared.
      contact = (JObject)admin.Get("contacts/detail/" + sid).Json;
      contact["DelegateSid"] = "";
      contact["DelegationStart"] = contact["DelegationEnd"] = DateTime.MinValue;
      admin.Post("contacts/update", contact);
      Assert.Empty(delegationsTo(replacement));

      // Delete (made inactive): no longer found, and no longer signs in.
      contact = (JObject)admin.Get("contacts/detail/" + sid).Json;
      contact["IsActive"] = false;
      admin.Post("contacts/update", contact);
      Assert.Empty((JArray)admin.Get("contacts/search/", "name", name).Json["Items"]);
      Assert.Equal(401, new Caller().SignIn(userName, Password).Status);
    }

    [Fact]
    public void W4_GroupsAndMembership()
    {
      Token token = DemoTenant.Token();
      Caller admin = Admin(token);
      string name = DemoTenant.Unique("Group");
      ContactProfile user = NewUser(token, DemoTenant.Unique("Member"));
      var inner = new Group(token) { Name = DemoTenant.Unique("Inner"), Description = "inner" };
      new Group.GroupService(token).Insert(inner);
      var role = new Role(token) { Name = DemoTenant.Unique("Role"), OwnerType = ObjectType.System, OwnerSID = RootCategory };
      new Role.RoleService(token).Insert(role);

      // Create, rename.
      string sid = admin.Post("groups/save", new { Name = name, Description = "d", Dynamic = 0 }).Text;
      Assert.Equal(name, admin.Get("groups/" + sid).Json["Name"].ToString());
      admin.Post("groups/save", new { SID = sid, Name = name + " renamed", Description = "d", Dynamic = 0 });
      Assert.Equal(name + " renamed", admin.Get("groups/" + sid).Json["Name"].ToString());

      // Members: a user, a group and a role; listed as members, no longer as non-members; one removed.
      string nonMembers = "nonmember/" + sid + "/0/25/Name/ASC/";
      Assert.Single((JArray)admin.Get(nonMembers, "filter", user.UserName, "include", "7").Json["Items"]);
      var members = new[] { new { SID = user.SID, ContactType = 1 }, new { SID = inner.SID, ContactType = 2 }, new { SID = role.SID, ContactType = 4 } };
      admin.Post("groups/members/" + sid + "/add", members);
      Assert.Equal(new[] { inner.SID, role.SID, user.SID }.OrderBy(x => x), ((JArray)admin.Get("groups/listmembers/" + sid).Json["Items"]).Select(m => m["SID"].ToString()).OrderBy(x => x));
      Assert.Empty((JArray)admin.Get(nonMembers, "filter", user.UserName, "include", "7").Json["Items"]);
      admin.Post("groups/members/" + sid + "/remove", new[] { members[0] });
      Assert.Equal(new[] { inner.SID, role.SID }.OrderBy(x => x), ((JArray)admin.Get("groups/listmembers/" + sid).Json["Items"]).Select(m => m["SID"].ToString()).OrderBy(x => x));

      // A user without a role may not change it; delete.
      Assert.Equal("You do not have permission to update groups", Plain(token).Post("groups/save", new { SID = sid, Name = "x", Dynamic = 0 }).Error);
      Assert.True((bool)admin.Get("groups/" + sid + "/delete").Json);
      Assert.NotEqual(DBNull.Value, DemoTenant.Rows("SELECT DELETED_DATE FROM CONTACT_GROUPS WHERE GROUP_GUID = @g", "@g", DbType.Guid, sid).Rows[0][0]);
    }

    // The category of that name in a category tree, at any depth.
    private static JToken Find(JArray tree, string name)
    {
      foreach (JToken category in tree)
      {
        if (category["Name"].ToString() == name)
          return category;
        JToken below = category["SubCategories"] is JArray subs ? Find(subs, name) : null;
        if (below != null)
          return below;
      }
      return null;
    }
  }
}
