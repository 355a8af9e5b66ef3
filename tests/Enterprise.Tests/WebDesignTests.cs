using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // Web service W7, W8, W10, W11: process and form design over HTTP, as the designer calls the operations.
  public class WebDesignTests : IClassFixture<WebService>
  {
    // A process made through process/create in a new category of the admin's.
    private static JToken NewProcess(Token token, Caller admin, string name)
    {
      var category = new Category(token) { Name = DemoTenant.Unique("Design") };
      new CategoryService(token).Insert(category);
      return admin.Post("process/create", new { Name = name, CategorySID = category.SID }).Json;
    }

    // A reply that succeeded (its body shown when not).
    private static Caller.Reply Ok(Caller.Reply reply, [CallerLineNumber] int line = 0)
    {
      Assert.True(reply.Status == 200, "line " + line + ": " + reply.Status + " " + reply.Body);
      return reply;
    }

    // The process published through its detail save: a request of it reaches the user at its Review task (the task's
    // transition from Start and its recipient kept).
    private static void Reaches(Token token, Caller admin, string process, ContactProfile user)
    {
      Ok(admin.Post("processes/detail/save/", new[] { new object[] { "SID", process }, new object[] { "PublishStatus", "Production" } }, "apply_instance", "false"));
      Instance request = Engine.Start(token, new Process.ProcessService(token).Select(process)[0], DemoTenant.Unique("Reached"), out _);
      string task = new Task.TaskService(token).List(process).Single(t => t.Name == "Review").SID;
      Assert.Contains(new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(request.SID), t => t.TaskSID == task && t.UserSID == user.SID);
    }

    // A row of a key/label/value detail array by key.
    private static JToken Row(JToken detail, string key) => detail.First(r => r[0].ToString() == key);

    [Fact]
    public void W7_Processes()
    {
      Token token = DemoTenant.Token();
      Caller admin = WebServiceTests.Admin(token);
      Caller plain = WebServiceTests.Plain(token);
      string name = DemoTenant.Unique("Process");

      // Create: in Development with the Start and End tasks; listed for its manager, not for a plain user.
      JToken process = NewProcess(token, admin, name);
      string sid = process["SID"].ToString();
      Assert.Equal(new[] { "Development", "forms_on_top.xsl" }, new[] { process["PublishStatusF"].ToString(), process["StyleTemplate"].ToString() });
      Assert.Equal(2, new Task.TaskService(token).List(sid).Count);
      // A task after the Start task, as the designer adds one, with a user as its recipient.
      Task start = new Task.TaskService(token).List(sid).Single(t => t.TaskQueueRank == TaskQueueRank.Initialization);
      string review = Ok(admin.Post("processes/" + sid + "/tasks/save", new[] { new object[] { "Name", "Review" }, new object[] { "TaskTypeSID", DesignedProcess.ApprovalType }, new object[] { "SourceTaskSID", start.SID } })).Json["SID"].ToString();
      ContactProfile reviewer = WebServiceTests.NewUser(token, DemoTenant.Unique("Reviewer"));
      Ok(admin.Post("processes/tasks/" + review + "/recipients/add", new[] { new { SID = reviewer.SID, ContactType = 1 } }));
      Assert.Contains((JArray)admin.Get("processes/", "permission_type", "Manage").Json["Items"], p => p["SID"].ToString() == sid);
      Assert.DoesNotContain((JArray)plain.Get("processes/", "permission_type", "Manage").Json["Items"], p => p["SID"].ToString() == sid);

      // Detail; settings saved (description, a flag, then the process's style template, from those listed).
      JToken detail = admin.Get("processes/" + sid + "/detail/", "permission_type", "Manage").Json;
      Assert.Equal(name, Row(detail, "Name")[2].ToString());
      JArray templates = (JArray)admin.Get("styletemplates").Json;
      Assert.Contains(templates, t => t[0].ToString() == "forms_on_top.xsl");
      Assert.Contains(templates, t => t[0].ToString() == "default.xsl");
      Assert.DoesNotContain(templates, t => t[0].ToString().Contains("_export"));
      admin.Post("processes/detail/save/", new[] { new object[] { "SID", sid }, new object[] { "Description", "designed" } }, "apply_instance", "false");
      admin.Post("processes/detail/save/", new[] { new object[] { "SID", sid }, new object[] { "AllowCopyRequest", true } }, "apply_instance", "false");
      detail = admin.Post("processes/detail/save/", new[] { new object[] { "SID", sid }, new object[] { "StyleTemplate", "default.xsl" } }, "apply_instance", "false").Json;
      Assert.Equal("designed", Row(detail, "Description")[2].ToString());
      Assert.True((bool)Row(detail, "AllowCopyRequest")[2]);
      Assert.Equal("default.xsl", Row(detail, "StyleTemplate")[4].ToString());
      Assert.Equal("Optimize execution for multiple loopbacks", admin.Get("processes/" + sid + "/advancedsettings/", "permission_type", "Manage").Json["Items"][1][1].ToString());
      // Published, with a request started; a setting and a new category applied to the requests' process copies too.
      admin.Post("processes/detail/save/", new[] { new object[] { "SID", sid }, new object[] { "PublishStatus", "Production" } }, "apply_instance", "false");
      Instance instance = Engine.Start(token, new Process.ProcessService(token).Select(sid)[0], DemoTenant.Unique("Applied"), out InstanceRecipientTaskList next);
      var moved = new Category(token) { Name = DemoTenant.Unique("Moved") };
      new CategoryService(token).Insert(moved);
      Ok(admin.Post("processes/detail/save/", new[] { new object[] { "SID", sid }, new object[] { "Objective", "applied" } }, "apply_instance", "true"));
      Ok(admin.Post("processes/detail/save/", new[] { new object[] { "SID", sid }, new object[] { "CategorySID", moved.SID } }, "apply_instance", "true"));
      DataRow copied = DemoTenant.Rows("SELECT OBJECTIVE, CATEGORY_GUID FROM INSTANCE_PROCESS WHERE INSTANCE_GUID = @g", "@g", DbType.Guid, instance.SID).Rows[0];
      Assert.Equal(new[] { "applied", moved.SID }, new[] { copied[0].ToString(), BaseObject.ParseGuid(copied[1]) });
      Assert.Equal(moved.SID, admin.Get("processes/" + sid + "/", "permission_type", "Manage").Json["CategorySID"].ToString());
      Assert.Equal("Permission to edit denied", plain.Post("processes/detail/save/", new[] { new object[] { "SID", sid }, new object[] { "Description", "x" } }, "apply_instance", "false").Error);

      // Copy and new version.
      string copy = Ok(admin.Get("processes/" + sid + "/copy")).Text;
      string version = Ok(admin.Get("processes/" + sid + "/version")).Text;
      Assert.Equal("Copy of " + name, admin.Get("processes/" + copy + "/name").Text);
      Assert.Contains(new Task.TaskService(token).List(copy), t => t.Name == "Review");
      JToken versioned = admin.Get("processes/" + version + "/", "permission_type", "Manage").Json;
      Assert.Equal(2, (int)versioned["Version"]);
      Reaches(token, admin, copy, reviewer);
      Reaches(token, admin, version, reviewer);
      Assert.Contains("Permission to copy this process is denied", plain.Get("processes/" + sid + "/copy").Error);

      // Export, then import the file (as the upload leaves it in the temp folder) into a new process.
      Caller.Reply export = admin.Get("processes/" + sid + "/export");
      Assert.Contains("<Process", export.Body);
      string temp = new BaseService(token).TempStoragePath, key = Guid.NewGuid().ToString("N");
      Directory.CreateDirectory(temp);
      File.WriteAllText(Path.Combine(temp, key), export.Body);
      string imported = Ok(admin.Post("processes/import", new[] { new object[] { "importFile", key }, new object[] { "CategorySID", process["CategorySID"].ToString() },
        new object[] { "ProcessName", name + " imported" }, new object[] { "CreateLocalIds", true } })).Text;
      Assert.Equal(name + " imported", admin.Get("processes/" + imported + "/name").Text);
      Reaches(token, admin, imported, reviewer);
      Assert.False(File.Exists(Path.Combine(temp, key)));

      // Delete: refused to a plain user; gone from the list.
      Assert.Equal("Permission to delete denied", plain.Get("processes/" + copy + "/delete").Error);
      Assert.Equal(1, (int)admin.Get("processes/" + copy + "/delete").Json);
      Assert.DoesNotContain((JArray)admin.Get("processes/", "permission_type", "Manage").Json["Items"], p => p["SID"].ToString() == copy);
    }

    [Fact]
    public void W8_ProcessTasks()
    {
      Token token = DemoTenant.Token();
      Caller admin = WebServiceTests.Admin(token);
      ContactProfile approver = WebServiceTests.NewUser(token, DemoTenant.Unique("Approver"));
      string sid = NewProcess(token, admin, DemoTenant.Unique("Tasks"))["SID"].ToString();
      var tasks = new Task.TaskService(token);
      Task start = tasks.List(sid).Single(t => t.TaskQueueRank == TaskQueueRank.Initialization);
      Task end = tasks.List(sid).Single(t => t.TaskQueueRank == TaskQueueRank.Completion);

      // A task of each template type listed, after the Start task; listed with the process's tasks; all but the
      // Approval task deleted again.
      JArray types = (JArray)Ok(admin.Get("tasktypes")).Json;
      Assert.Equal(Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../plugins"), "task_*.xml", SearchOption.AllDirectories).Length, types.Count);
      var added = types.ToDictionary(t => t[0].ToString(), t => Ok(admin.Post("processes/" + sid + "/tasks/save",
        new[] { new object[] { "Name", t[1].ToString() }, new object[] { "TaskTypeSID", t[0].ToString() }, new object[] { "SourceTaskSID", start.SID } })).Json["SID"].ToString());
      JArray listed = (JArray)Ok(admin.Get("processes/" + sid + "/tasks/", "sort", "Name", "dir", "ASC")).Json["Items"];
      Assert.Subset(new HashSet<string>(listed.Select(t => t[0].ToString())), new HashSet<string>(added.Values));
      string review = added[DesignedProcess.ApprovalType];

      // Plug-in settings saved through the engine in configuration mode as each settings page posts them (the
      // task's settings loaded, the page's rows posted, iapi.configdata stored), then read back the same way.
      Func<string, string> taskOf = name => added[types.Single(t => t[1].ToString() == name)[0].ToString()];
      Func<string, object[], JToken> settings = (task, lines) =>
        Ok(admin.Post("task/execute-submit/" + task + "/4/", new { Items = lines }, "request_name", "", "client_sid", "")).Json["Data"];
      string counter = taskOf("Counter"), ftp = taskOf("FTP Push"), assigner = taskOf("Task Assigner"), launch = taskOf("Launch Request");
      settings(counter, new object[] { new { Action = "_.LoadConfigData(iapi.configdata)" }, new { Action = "_.PostTaskSettings([data])", Data = new[] { new[] { "Delay", "5" } } },
        new { Action = "iapi.configdata = _.SaveSettings()" } });
      Assert.Equal("[[\"Delay\",5]]", settings(counter, new object[] { new { Action = "_.LoadConfigData(iapi.configdata)" }, new { Action = "_.GetConfigSettings()" } }).ToString(Newtonsoft.Json.Formatting.None));
      settings(ftp, new object[] { new { Action = "_.InitializeConfigData(iapi.configdata)" }, new { Action = "_.PostFileSettings([data])", Data = new[] {
        new[] { "FTPSite", "ftp://127.0.0.1:2121" }, new[] { "FTPUsername", "transfer" }, new[] { "FTPPassword", "transfer" }, new[] { "PickDirectory", "Yes" } } },
        new { Action = "iapi.configdata = _.ExportConfigData()" } });
      Assert.Equal("ftp://127.0.0.1:2121", settings(ftp, new object[] { new { Action = "_.InitializeConfigData(iapi.configdata)" }, new { Action = "_.GetFileSettings()" } })
        .Single(r => r[0].ToString() == "FTPSite")[1].ToString());
      Assert.Contains(settings(ftp, new object[] { new { Action = "script_restdiscover" } }), f => f[0].ToString() == "incoming");
      settings(assigner, new object[] { new { Action = "_.LoadOptions(iapi.configdata)" }, new { Action = "_.PostTaskSettings([data])", Data = new[] { new[] { "AssignedTask", counter }, new[] { "ForceSelection", "False" } } },
        new { Action = "_.PostAllowableAssignees([data])", Data = new[] { new object[] { approver.SID, approver.UserName, 1 } } },
        new { Action = "iapi.configdata = _.SaveSettings()" }, new { Action = "iapi.dynamicrecip = _.UpdateRecipsForTasks()" } });
      Assert.Equal(approver.SID, settings(assigner, new object[] { new { Action = "script_restdiscover" } }).Single()[0].ToString());
      TaskAttributeList stored = new TaskAttributeService(token).List(assigner, null);
      Assert.Equal(new[] { counter, "False" }, new[] { "Assigned Task", "ForceSelection" }.Select(k => stored.Single(a => a.KeyID == k).Value));
      settings(launch, new object[] { new { Action = "_.InitializeConfigData(iapi.configdata)" }, new { Action = "_.PostGeneralSettings([data])", Data = new[] {
        new[] { "ProcessSID", sid }, new[] { "RequestName", "Child" }, new[] { "FormContainingData", review }, new[] { "FormReceivingData", review } } },
        new { Action = "_.PostPermissionSettings([data])", Data = new[] { new[] { "TaskCompletesWhen", "0" } } },
        new { Action = "iapi.configdata = _.ExportConfigData()" } });
      JToken general = settings(launch, new object[] { new { Action = "_.InitializeConfigData(iapi.configdata)" }, new { Action = "_.GetGeneralSettings()" } });
      Assert.Equal(new[] { sid, "Child", review, review }, new[] { "ProcessSID", "RequestName", "FormContainingData", "FormReceivingData" }.Select(k => general.Single(r => r[0].ToString() == k)[1].ToString()));
      Assert.Equal("0", settings(launch, new object[] { new { Action = "_.InitializeConfigData(iapi.configdata)" }, new { Action = "_.GetPermissionSettings()" } })
        .Single(r => r[0].ToString() == "TaskCompletesWhen")[1].ToString());
      // A template plug-in: the uploaded spreadsheet (files/key, files/upload) kept as the task's own through its key's
      // line and UpdateAttachmentSID, with the form and a mapping, then stored; the Counter's rule options listed.
      string excel = taskOf("Excel Import"), key = WebFileTests.Upload(admin, new BaseService(token).TempStoragePath, "orders.xlsx", System.Text.Encoding.ASCII.GetBytes("Customer"));
      settings(excel, new object[] { new { Action = "_.LoadConfigData(iapi.configdata)" },
        new { Action = "_.PostTaskSettings([data])", Data = new[] { new[] { "FormSID", NewForm(token, admin, DemoTenant.Unique("Imported")) }, new[] { "AttachmentSID", key } } },
        new { Action = "\"" + key + "\"" }, new { Action = "_.UpdateAttachmentSID(iapi.attachment)" },
        new { Action = "_.PostExcelMappings([data])", Data = new[] { new object[] { "Sheet1$|A2|A2", null, "Customer" } } }, new { Action = "iapi.configdata = _.SaveSettings()" } });
      Assert.Equal(key, new TaskAttributeService(token).List(excel, null).Single(a => a.KeyID == "Template Attachment").Value);
      Assert.Equal("[[\"Count\",\"Count\",\"numeric\"]]", Ok(admin.Get("task/config/ruleoptions/" + counter + "/", "op", "_.ListRuleOptions()")).Json.ToString(Newtonsoft.Json.Formatting.None));

      Assert.Equal(types.Count - 1, (int)Ok(admin.Post("processes/tasks/deletemultiple", added.Values.Where(t => t != review).ToArray())).Json);
      Assert.Equal(new[] { start.SID, review, end.SID }.OrderBy(t => t), tasks.List(sid).Select(t => t.SID).OrderBy(t => t));
      // A process left with its Start task alone lists just that.
      string lone = NewProcess(token, admin, DemoTenant.Unique("Lone"))["SID"].ToString();
      Ok(admin.Post("processes/tasks/deletemultiple", new[] { tasks.List(lone).Single(t => t.TaskQueueRank == TaskQueueRank.Completion).SID }));
      Assert.Equal(new[] { "SID", tasks.List(lone).Single().SID }, ((JArray)Ok(admin.Get("processes/" + lone + "/tasks/", "sort", "", "dir", "")).Json["Items"]).Select(t => t[0].ToString()));

      // The rule options of the Approval task before its choices are set: the choice, without a list, and the comments.
      Assert.Equal("[[\"Approval\",\"Approval Choice\",\"string\",null],[\"ApprovalComments\",\"Comments\",\"string\"]]",
        Ok(admin.Get("task/config/ruleoptions/" + review + "/", "op", "_.ListRuleOptions(iapi.configdatawithguid)")).Json.ToString(Newtonsoft.Json.Formatting.None));
      // Settings: detail, advanced settings; the Approval plug-in's configuration (its choices) saved through the
      // engine in configuration mode and read back by the task's discovery; a line no setting allows is refused.
      Ok(admin.Post("processes/tasks/detail/save", new[] { new object[] { "SID", review }, new object[] { "Name", "Review" }, new object[] { "HelpNotes", "Pick one" } }));
      Assert.Equal("Pick one", Ok(admin.Get("processes/tasks/" + review)).Json["HelpNotes"].ToString());
      JToken advanced = Ok(admin.Post("processes/tasks/advancedsettings/save", new[] { new object[] { "SID", review }, new object[] { "IndependentEval", true } })).Json;
      Assert.True((bool)advanced.Single(r => r[0].ToString() == "IndependentEval")[2]);
      // The task's form chosen under the older key (FormToShow) is kept, under FormsToShow.
      new TaskEngine(token).UpdateTaskConfig(review, tasks.List(sid).Single(t => t.SID == review).PlugInID, new[] { new object[] { "FormToShow" }, new object[] { start.SID } });
      Ok(admin.Post("task/execute-submit/" + review + "/4/", new { Items = new object[] {
        new { Action = "_.LoadOptions(iapi.configdata)" },
        new { Action = "_.UpdateOptions([data])", Data = new[] { new[] { "Approve", "Yes" }, new[] { "Reject", "No" } } },
        new { Action = "iapi.configdata = _.SaveOptions()" } } }, "request_name", "", "client_sid", ""));
      Assert.Equal(start.SID, new TaskAttributeService(token).List(review, null).Single(a => a.KeyID == "FormsToShow").Value);
      JToken options = Ok(admin.Get("processes/tasks/configuration/discover/json", "process_sid", sid, "task_sid", review, "ireciptask_sid", "")).Json["task"]["data"]["approvaloptions"];
      Assert.Equal(new[] { "Yes", "No" }, new[] { options["approve"].ToString(), options["reject"].ToString() });
      Assert.Contains("Illegal action", admin.Post("task/execute-submit/" + review + "/4/", new { Items = new object[] { new { Action = "_.CompleteTask()" } } }, "request_name", "", "client_sid", "").Error);

      // Notification: subject and body saved, then sending turned off.
      Ok(admin.Post("processes/tasks/notification/save", new[] { new object[] { "SID", review }, new object[] { "EmailFormat", "HTML" },
        new object[] { "NotifySubj", "Please review" }, new object[] { "NotifyBody", "A request waits for you." } }));
      JToken notification = Ok(admin.Get("processes/tasks/" + review + "/notification")).Json;
      Assert.Equal("Please review", notification.Single(r => r[0].ToString() == "NotifySubj")[1].ToString());
      Assert.False((bool)Ok(admin.Get("processes/tasks/" + review + "/notification/disable")).Json.Single(r => r[0].ToString() == "SendEmail")[1]);

      // Recipients.
      Ok(admin.Post("processes/tasks/" + review + "/recipients/add", new[] { new { SID = approver.SID, ContactType = 1 } }));
      Assert.Contains((JArray)Ok(admin.Get("processes/tasks/" + review + "/recipients")).Json["Items"], r => r["SID"].ToString() == approver.SID);

      // Rules: one added (the Start task's state), listed, read, deleted.
      int rules = ((JArray)Ok(admin.Get("processes/" + sid + "/tasks/" + review + "/rules/", "actionType", "0", "recip_sid", "")).Json).Count;
      JToken rule = Ok(admin.Post("processes/" + sid + "/tasks/" + review + "/rules/update", new[] { new object[] { "Source", start.SID }, new object[] { "SourceType", "Task_State" },
        new object[] { "Operator", "Is" }, new object[] { "Value", "Completed" }, new object[] { "DestinationAction", "Initiating" } })).Json;
      Assert.Equal(rules + 1, ((JArray)Ok(admin.Get("processes/" + sid + "/tasks/" + review + "/rules/", "actionType", "0", "recip_sid", "")).Json).Count);
      Assert.Equal("Completed", Ok(admin.Get("processes/tasks/rules/" + rule["SID"] + "/Transition")).Json["Value"].ToString());
      Assert.Equal(rules, ((JArray)Ok(admin.Get("processes/" + sid + "/tasks/" + review + "/rules/" + rule["SID"] + "/Transition/delete")).Json).Count);

      // Graph: a Counter task drawn after the review, with edges into it and on to End; saved, then reloaded with
      // the new task's SID, and the transitions stored.
      XDocument graph = XDocument.Parse(Ok(admin.Get("taskflow/graph/" + sid + "/", "displayRules", "0", "displayRecips", "0")).Text);
      XElement root = graph.Root.Element("root");
      root.Add(new XElement("mxCell", new XAttribute("id", "2"), new XAttribute("value", "Count"), new XAttribute("style", "image=" + DesignedProcess.CounterType + ".png"),
          new XAttribute("vertex", "1"), new XAttribute("parent", "1"), new XElement("mxGeometry", new XAttribute("x", "40"), new XAttribute("y", "200"), new XAttribute("width", "120"), new XAttribute("height", "60"), new XAttribute("as", "geometry"))),
        new XElement("mxCell", new XAttribute("id", "3"), new XAttribute("edge", "1"), new XAttribute("parent", "1"), new XAttribute("source", review), new XAttribute("target", "2")),
        new XElement("mxCell", new XAttribute("id", "4"), new XAttribute("edge", "1"), new XAttribute("parent", "1"), new XAttribute("source", "2"), new XAttribute("target", end.SID)));
      Assert.Equal(sid, Ok(admin.Send("POST", "taskflow/graph/" + sid + "/save", graph.ToString(), "text/plain")).Json["layout"].ToString());
      Task count = tasks.List(sid).Single(t => t.Name == "Count");
      Assert.Equal(DesignedProcess.CounterType, count.TaskTypeSID);
      XDocument reloaded = XDocument.Parse(Ok(admin.Get("taskflow/graph/" + sid + "/", "displayRules", "0", "displayRecips", "0")).Text);
      Assert.Contains(reloaded.Descendants("mxCell"), c => (string)c.Attribute("id") == count.SID);
      var transitions = new TransitionService(token);
      Assert.Contains(transitions.List(count.SID), t => t.SourceTaskID == review && t.SourceState == TaskState.Completed);
      Assert.Contains(transitions.List(end.SID), t => t.SourceTaskID == count.SID);
      // The drawn edge from Start kept its source: a request of the published process reaches the review.
      Assert.Contains(transitions.List(review), t => t.SourceTaskID == start.SID);
      // The edge from Count to End removed and the whole graph saved back: its transition is gone, the others kept.
      reloaded.Descendants("mxCell").Single(c => (string)c.Attribute("source") == count.SID && (string)c.Attribute("target") == end.SID).Remove();
      Ok(admin.Send("POST", "taskflow/graph/" + sid + "/save", reloaded.ToString(), "text/plain"));
      Assert.DoesNotContain(transitions.List(end.SID), t => t.SourceTaskID == count.SID);
      Assert.Contains(transitions.List(count.SID), t => t.SourceTaskID == review);
      Reaches(token, admin, sid, approver);
    }

    // A form made through form/save in a new category.
    private static string NewForm(Token token, Caller admin, string name)
    {
      var category = new Category(token) { Name = DemoTenant.Unique("Forms") };
      new CategoryService(token).Insert(category);
      return Ok(admin.Post("form/save", new { Name = name, CategorySID = category.SID, Description = "designed" })).Json["SID"].ToString();
    }

    [Fact]
    public void W10_Forms()
    {
      Token token = DemoTenant.Token();
      Caller admin = WebServiceTests.Admin(token);
      Caller plain = WebServiceTests.Plain(token);
      string name = DemoTenant.Unique("Form");

      // Create (refused to a plain user), listed in its category, detail saved.
      Assert.Equal("Permission to insert denied", plain.Post("form/save", new { Name = name, Description = "x" }).Error);
      string form = NewForm(token, admin, name);
      // The form list filtered by name (FormService.FilteredCacheList, for an administrator): the new form only.
      Token adminToken = new Token.SecurityService().Authenticate(WebServiceTests.NewAdmin(token, DemoTenant.Unique("Admin")).UserName, WebServiceTests.Password, "demo", AuthenticationType.Database);
      var byName = new List<Filter> { new Filter { Field = "Name", Data = new FilterData { Type = "string", Value = name, Comparison = "eq" } } };
      Assert.Equal(new[] { form }, new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(adminToken).FilteredCacheList(byName, PermissionType.ViewConfig).Select(f => f.SID));
      string category = Ok(admin.Get("form/" + form + "/select")).Json["CategorySID"].ToString();
      Assert.Contains((JArray)Ok(admin.Get("forms/adminbycategory/" + category)).Json["Items"], f => f["SID"].ToString() == form);
      JToken detail = Ok(admin.Post("forms/detail/save", new[] { new object[] { "SID", form }, new object[] { "Description", "edited" } })).Json;
      Assert.Equal("edited", Row(detail, "Description")[2].ToString());
      Assert.Equal("Permisssion to update denied", plain.Post("forms/detail/save", new[] { new object[] { "SID", form }, new object[] { "Description", "x" } }).Error);

      // Pages: a question on page 1 and one on page 2.
      Ok(admin.Post("forms/" + form + "/questions/save", new[] { new object[] { "", "First name", "ShortText", "Yes", 1 }, new object[] { "", "Comments", "LongText", "No", 2 } }));
      Assert.Equal(2, ((JArray)Ok(admin.Get("forms/" + form + "/pagenumbers")).Json).Count);
      Assert.Equal("Comments", ((JArray)Ok(admin.Get("forms/page/" + form + "/2")).Json["Questions"]).Single()["Label"].ToString());

      // Layout of page 1: the default one names its question; a layout saved, read back, then the default restored.
      string layout = Ok(admin.Get("forms/" + form + "/pages/1/layout/", "unformatted", "")).Json.Single(r => r[0].ToString() == "Layout")[1].ToString();
      Assert.Contains("First name", layout);
      string custom = "<table class=\"custom\"><tr><td>" + layout + "</td></tr></table>";
      Ok(admin.Send("POST", "forms/" + form + "/pages/1/layout/save", custom, "text/plain", "import_questions", "false"));
      Assert.Contains("class=\"custom\"", Ok(admin.Get("forms/" + form + "/pages/1/layout/", "unformatted", "")).Json.Single(r => r[0].ToString() == "Layout")[1].ToString());
      Assert.DoesNotContain("class=\"custom\"", Ok(admin.Get("forms/" + form + "/pages/1/layout/restore")).Json.Single(r => r[0].ToString() == "Layout")[1].ToString());
      // A layout of page 2 with its questions imported: a text input's maxlength becomes its question's.
      Ok(admin.Send("POST", "forms/" + form + "/pages/2/layout/save", "<input type=\"text\" id=\"Title\" name=\"Title\" maxlength=\"50\"/>", "text/plain", "import_questions", "true"));
      Assert.Equal(50, (int)((JArray)Ok(admin.Get("forms/page/" + form + "/2")).Json["Questions"]).Single(q => q["Label"].ToString() == "Title")["Maxlength"]);
      // An import that fails (a radio input without a value) is reported, not shown as saved.
      Assert.NotNull(admin.Send("POST", "forms/" + form + "/pages/2/layout/save", "<input type=\"radio\" name=\"Size\" value=\"S\"/><input type=\"radio\" name=\"Size\"/>", "text/plain", "import_questions", "true").Error);

      // The page rendered as HTML: the includes, then the page's fields.
      string html = Ok(admin.Get("forms/pagehtml/" + form + "/0")).Body;
      Assert.Contains("First name", html);
      Assert.Single(System.Text.RegularExpressions.Regex.Matches(html, "<head>").Cast<object>());

      // Copy, and delete (refused to a plain user).
      string copy = Ok(admin.Get("forms/" + form + "/copy")).Text;
      Assert.Equal(2, ((JArray)Ok(admin.Get("forms/" + copy + "/pagenumbers")).Json).Count);
      Assert.Equal("Permission to delete denied", plain.Get("form/" + copy + "/delete").Error);
      Assert.Equal(1, (int)Ok(admin.Get("form/" + copy + "/delete")).Json);
      Assert.DoesNotContain((JArray)Ok(admin.Get("forms/adminbycategory/" + category)).Json["Items"], f => f["SID"].ToString() == copy);

      // Power form: created in the category (refused to a plain user), read, its type set, detail saved, deleted.
      Assert.Equal("You do not have permission to create power forms", plain.Post("powerform/save", new { Name = name, CategorySID = category }).Error);
      JToken power = Ok(admin.Post("powerform/save", new { Name = name + " power", CategorySID = category, Description = "power" })).Json;
      string powerSid = power["SID"].ToString();
      JToken fetched = Ok(admin.Get("powerform/" + powerSid)).Json;
      Assert.Equal(new[] { name + " power", category }, new[] { fetched["Name"].ToString(), fetched["CategorySID"].ToString() });
      Assert.Equal(category, Ok(admin.Post("powerform/save", fetched)).Json["CategorySID"].ToString());
      Assert.Equal("You do not have permission to update power forms", plain.Get("powerform/" + powerSid + "/setting/", "name", "PowerFormType", "value", "1").Error);
      Ok(admin.Get("powerform/" + powerSid + "/setting/", "name", "PowerFormType", "value", "1"));
      JToken powerDetail = Ok(admin.Post("powerform/detail/save", new[] { new object[] { "SID", powerSid }, new object[] { "Description", "edited" } })).Json;
      Assert.Equal("edited", Row(powerDetail, "Description")[2].ToString());
      Assert.Equal(1, (int)Row(powerDetail, "PowerFormType")[4]);
      Caller viewer = WebServiceTests.Granted(token, ObjectType.PowerForm, powerSid, PermissionType.ViewConfig);
      Assert.Equal(name + " power", Ok(viewer.Get("powerform/" + powerSid)).Json["Name"].ToString());
      Assert.Equal("Permission denied", viewer.Get("powerform/" + powerSid + "/delete").Error);
      Assert.Equal(1, (int)Ok(admin.Get("powerform/" + powerSid + "/delete")).Json);
    }

    [Fact]
    public void W11_Questions()
    {
      Token token = DemoTenant.Token();
      Caller admin = WebServiceTests.Admin(token);
      string form = NewForm(token, admin, DemoTenant.Unique("Questions"));

      // A question of each type the form builder knows, on page 1, in order.
      string[] types = Enum.GetNames(typeof(Obvetro.Workflow.AppService.FormBuilder.QuestionType));
      Ok(admin.Post("forms/" + form + "/questions/save", types.Select(t => new object[] { "", t + " question", t, "No", 1 }).ToArray()));
      Func<JArray> questions = () => (JArray)Ok(admin.Get("forms/" + form + "/questions/", "page", "1")).Json["Items"];
      Assert.Equal(types, questions().Skip(1).Select(q => q[3].ToString()));
      Assert.Equal(Enumerable.Range(1, types.Length), questions().Skip(1).Select(q => (int)q[7]));
      // The question search of a grid with nothing filtered (no filters): a full page of the tenant's questions.
      JToken search = Ok(admin.Get("questions/questiondetailsearch/", "start", "0", "limit", "25", "sort", "", "dir", "")).Json;
      Assert.Equal(25, ((JArray)search["Items"]).Count);
      Assert.True((int)search["TotalItemCnt"] >= types.Length);
      Func<string, string> sidOf = type => questions().Skip(1).Single(q => q[3].ToString() == type)[0].ToString();

      // Choices of a select list: added, listed, reordered, deleted (one in a list, one by its own address).
      string select = sidOf("MultiChoiceSelectList");
      Ok(admin.Post("forms/questions/" + select + "/choices/save", new[] { new object[] { "", "Red", "red", "No" }, new object[] { "", "Green", "green", "Yes" }, new object[] { "", "Blue", "blue", "No" } }));
      JArray choices = (JArray)Ok(admin.Get("forms/questions/" + select + "/choices")).Json;
      Assert.Equal(new[] { "Red", "Green", "Blue" }, choices.Select(c => c[1].ToString()));
      Ok(admin.Post("forms/questions/" + select + "/choices/reorder", new[] { new object[] { choices[0][0].ToString(), 3 }, new object[] { choices[2][0].ToString(), 1 } }));
      Assert.Equal(new[] { "Blue", "Green", "Red" }, ((JArray)Ok(admin.Get("forms/questions/" + select + "/choices")).Json).Select(c => c[1].ToString()));
      Ok(admin.Post("forms/questions/choices/delete", new[] { new object[] { choices[1][0].ToString() } }));
      Assert.Equal(new[] { "Blue|1", "Red|2" }, ((JArray)Ok(admin.Get("forms/questions/" + select + "/choices")).Json).Select(c => c[1] + "|" + c[4]));
      Ok(admin.Get("forms/questions/choices/" + choices[0][0] + "/delete"));
      Assert.Equal(new[] { "Blue|1" }, ((JArray)Ok(admin.Get("forms/questions/" + select + "/choices")).Json).Select(c => c[1] + "|" + c[4]));

      // Line-item columns: added, listed, reordered, one deleted.
      string lineItem = sidOf("LineItem");
      // A question as read, saved back by a user without a role: refused.
      Assert.Equal("Permisssion to update denied", WebServiceTests.Plain(token).Post("question/save", Ok(admin.Get("question/" + lineItem + "/select")).Json).Error);
      Ok(admin.Post("forms/questions/" + lineItem + "/lineitems/save", new[] { new object[] { "", "Item", "ShortText", 200, "", "" }, new object[] { "", "Qty", "Number", 80, "", "" }, new object[] { "", "Price", "Number", 80, "", "" } }));
      JArray columns = (JArray)Ok(admin.Get("forms/questions/" + lineItem + "/lineitems")).Json;
      Assert.Equal(new[] { "Item", "Qty", "Price" }, columns.Select(c => c[1].ToString()));
      Assert.Equal("Item;Qty;Price;", Ok(admin.Get("forms/questions/" + lineItem + "/lineitemcolumns")).Text);
      Ok(admin.Post("forms/questions/" + lineItem + "/columns/reorder", new[] { new object[] { columns[0][0].ToString(), 2 }, new object[] { columns[2][0].ToString(), 0 } }));
      Assert.Equal(new[] { "Price", "Qty", "Item" }, ((JArray)Ok(admin.Get("forms/questions/" + lineItem + "/lineitems")).Json).Select(c => c[1].ToString()));
      Ok(admin.Get("forms/questions/columns/" + columns[1][0] + "/delete"));
      Assert.Equal(new[] { "Price|0", "Item|1" }, ((JArray)Ok(admin.Get("forms/questions/" + lineItem + "/lineitems")).Json).Select(c => c[1] + "|" + c[5]));

      // A search box whose query reads the request's client: the results of a client named O'Brien give the name as it is.
      string searchBox = sidOf("SearchBox");
      JToken searchQuestion = Ok(admin.Get("question/" + searchBox + "/select")).Json;
      searchQuestion["DbSourceQuery"] = "SELECT '{Request.Client.NameLast}' AS client";
      Ok(admin.Post("question/update", searchQuestion));
      string clientUser = DemoTenant.Unique("Client").Replace(" ", "");
      var client = new ContactProfile(token) { UserName = clientUser, NameFirst = "Siobhan", NameLast = "O'Brien", Email = clientUser.ToLower() + "@example.test", Password = "x", PasswordConfirm = "x" };
      new Contact.ContactService(token).Insert(client);
      JToken found = Ok(admin.Get("forms/questions/" + searchBox + "/search/undefined/0/", "keyword", "", "client_sid", client.SID, "start", "0", "count", "10", "sort", "", "dir", "")).Json;
      Assert.Equal("O'Brien", found["Items"][1][0].ToString());
      // Two placeholders with a table-qualified column between them: each placeholder filled, the column kept.
      searchQuestion["DbSourceQuery"] = "SELECT '{Request.Client.NameFirst}' AS client UNION SELECT c.client FROM (SELECT '{Request.Client.NameLast}' AS client) c";
      Ok(admin.Post("question/update", searchQuestion));
      found = Ok(admin.Get("forms/questions/" + searchBox + "/search/undefined/0/", "keyword", "", "client_sid", client.SID, "start", "0", "count", "10", "sort", "", "dir", "")).Json;
      Assert.Equal(new[] { "Siobhan", "O'Brien" }, ((JArray)found["Items"]).Skip(1).Select(r => r[0].ToString()));

      // Reorder: the last question moved first; then the first deleted, the rest renumbered.
      string last = questions().Last()[0].ToString(), first = questions()[1][0].ToString();
      Ok(admin.Post("forms/" + form + "/pages/1/questions/reorder", new[] { new object[] { last, 1 }, new object[] { first, types.Length } }));
      Assert.Equal(last, questions()[1][0].ToString());
      Ok(admin.Get("question/" + last + "/delete"));
      Assert.Equal(Enumerable.Range(1, types.Length - 1), questions().Skip(1).Select(q => (int)q[7]));
      Assert.DoesNotContain(questions(), q => q[0].ToString() == last);
    }
  }
}
