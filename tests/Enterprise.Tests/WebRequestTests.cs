using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using MimeKit;
using Newtonsoft.Json.Linq;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // Web service jobs W9 (start a request), W12 (task inbox and completion) and W13 (request tracking and admin) over
  // HTTP, on processes designed through Obvetro.Workflow.AppService as the engine tests design them.
  public class WebRequestTests : IClassFixture<WebService>
  {
    // Start -> Request (the requester's own Approval, dynamic recipient Requestor) -> Approve (the approver's) -> End;
    // each Approval offers Approve and Reject; the requester may run the process (a Run role on it).
    private sealed class Flow
    {
      public DesignedProcess Design;
      public Task Request, Approve;
      public ContactProfile Requester, Approver;
      public Caller AsRequester = new Caller(), AsApprover = new Caller();

      public Flow(Token token, string marker, params KeyValuePair<string, string>[] approveSettings)
      {
        Requester = WebServiceTests.NewUser(token, marker + "Requester");
        Approver = WebServiceTests.NewUser(token, marker + "Approver");
        Design = new DesignedProcess(token, marker);
        Request = Design.AddTask("Request", DesignedProcess.ApprovalType, Design.Start);
        Approve = Design.AddTask("Approve", DesignedProcess.ApprovalType, Request);
        Engine.WhenCompleted(token, Approve);
        Design.Connect(Approve, Design.End);
        Design.AddRecipients(Request, new Group.GroupService(token).DynamicMemberSelect(1));
        Design.AddRecipients(Approve, DesignedProcess.User(Approver));
        Choices(token, Request);
        Choices(token, Approve, approveSettings);
        Design.Publish();
        var roles = new Role.RoleService(token);
        var role = new Role(token) { Name = marker + " runners", OwnerType = ObjectType.Process, OwnerSID = Design.Process.SID };
        roles.Insert(role);
        roles.InsertPermission(new UserPermission { ObjectType = ObjectType.Process, Mode = PublishStatus.Any, Permissions = (int)PermissionType.Run, RoleSID = role.SID });
        roles.AddMembers(new List<GroupMember> { DesignedProcess.User(Requester) }, role.SID, ObjectType.Process, Design.Process.SID);
        AsRequester.SignIn(Requester.UserName, WebServiceTests.Password);
        AsApprover.SignIn(Approver.UserName, WebServiceTests.Password);
        AsRequester.Get("roles/permissions/user/cache/redis");
      }

      // The request's recipient task of that task, open or not.
      public InstanceRecipientTask Assigned(Token token, string instance, Task task)
      {
        return new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance).Single(t => t.TaskSID == task.SID);
      }

      // POST processes/{sid}/requests/new/json: the request with the start task's answers, posted as plain text (the
      // operation reads its body as a Stream, which the service takes raw).
      public string Start(string name, string choice)
      {
        Caller.Reply started = AsRequester.Send("POST", "processes/" + Design.Process.SID + "/requests/new/json", "[{\"approval\":\"" + choice + "\"}]",
          "text/plain", "request_name", name, "client", "");
        Assert.True(started.Status == 200, started.Body);
        return started.Json["request"]["sid"].ToString();
      }
    }

    // The Approval task's configuration (iapi.configdata SET, as the task's settings page saves it): its choices,
    // with settings of its own.
    private static void Choices(Token token, Task task, params KeyValuePair<string, string>[] settings)
    {
      new TaskEngine(token).UpdateTaskConfig(task.SID, DesignedProcess.ApprovalType, new[]
      {
        new object[] { "Approval", "ApprovalComplete" }.Concat(settings.Select(s => s.Key)).ToArray(),
        new object[] { "Approve", null }.Concat(settings.Select(s => s.Value)).ToArray(),
        new object[] { "Reject", null }.Concat(settings.Select(s => (string)null)).ToArray(),
      });
    }


    private static string State(string instance)
    {
      return (string)DemoTenant.Rows("SELECT INSTANCE_STATE FROM INSTANCE WHERE INSTANCE_GUID = @g", "@g", DbType.Guid, instance).Rows[0][0];
    }

    [Fact]
    public void W9_StartARequestWithFormData()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Start");
      var flow = new Flow(token, marker.Replace(" ", ""));

      // The requester starts it with the start form's answer: the request task is done with it, the approver's is open.
      string request = flow.Start(marker, "Approve");
      InstanceRecipientTask own = flow.Assigned(token, request, flow.Request);
      Assert.Equal(new object[] { flow.Requester.SID, TaskState.Completed }, new object[] { own.UserSID, own.TaskState });
      Assert.Equal("Approve", DemoTenant.Rows("SELECT DATA_VALUE FROM INSTANCE_DATA WHERE ITASK_RECIPIENT_GUID = @g AND DATA_PROPERTY = 'Approval'",
        "@g", DbType.Guid, own.SID).Rows[0][0]);
      Assert.Equal(TaskState.Initialized, flow.Assigned(token, request, flow.Approve).TaskState);

      // It is in the requester's lists.
      Assert.Contains((JArray)flow.AsRequester.Get("requests/myrequests/", "start", "0", "count", "25", "sort", "", "dir", "", "filters", "").Json["Items"],
        r => r["SID"].ToString() == request && r["Name"].ToString() == marker);
      Assert.Contains((JArray)flow.AsRequester.Get("myinprogressrequests/0/25/CreatedDate/DESC/", "filters", "").Json["Items"], r => r["SID"].ToString() == request);
      Assert.Contains(request, flow.AsRequester.Get("requests/array/mine/", "start", "0", "count", "25", "sort", "", "dir", "", "total", "0", "filters", "").Body);

      // The plain start (GET request/start) by a user who may not run the process is refused.
      Assert.Equal("You do not have permission to start this process.",
        WebServiceTests.Plain(token).Get("request/start/" + flow.Design.Process.SID + "/", "request_name", marker, "client", "").Error);
    }

    [Fact]
    public void W12_TaskInboxOpenExecuteReassignCompleteAndApproveByMail()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Inbox");
      var flow = new Flow(token, marker.Replace(" ", ""), new KeyValuePair<string, string>("AllowEmail", "Yes"));
      ContactProfile colleague = WebServiceTests.NewUser(token, marker.Replace(" ", "") + "Colleague");
      // The approval's mail carries the link of its Approve choice (MelreTix.Service SaveTaskNotification; the link needs the
      // tenant's ServiceURL, set in this process only).
      string approveChoice = new TaskAttributeService(token).List(flow.Approve.SID, null).Single(a => a.KeyID == "Approval" && a.Value == "Approve").SID;
      new Task.TaskService(token).UpdateTaskNotification(new object[][] { new object[] { "SID", flow.Approve.SID },
        new object[] { "NotifySubj", "Approve " + marker }, new object[] { "NotifyBody", "<pf prefill=\"Task_Input|ApprovalLink" + approveChoice + "|" + flow.Approve.SID + "\" />" },
        new object[] { "EmailFormat", "TEXT" }, new object[] { "SendEmail", true } });
      SystemSettings serviceUrl = token.GetDataInstance().SystemSettings.Find(setting => setting.Key == "ServiceURL");
      string url = serviceUrl.Value;
      serviceUrl.Value = "http://127.0.0.1";
      try
      {
        // The approver's inbox lists the task; the requester may neither open nor complete it.
        string request = flow.Start(marker, "Approve");
        string task = flow.Assigned(token, request, flow.Approve).SID;
        Assert.Contains((JArray)flow.AsApprover.Get("myopentasks/0/25/DueDate/ASC/", "filters", "").Json["Items"], t => t["SID"].ToString() == task);
        Assert.Contains((JArray)flow.AsApprover.Get("mytasks/0/25/DueDate/ASC/").Json["Items"], t => t["SID"].ToString() == task);
        Assert.Contains((JArray)flow.AsApprover.Get("task/openlist/" + flow.Approver.SID).Json["Items"], t => t["SID"].ToString() == task);
        Assert.Equal(JTokenType.Null, flow.AsRequester.Get("task/open/" + task).Json.Type);
        Assert.Equal("Task is not configured, does not exist or is not assigned to you",
          flow.AsRequester.Send("POST", "requests/tasks/" + task + "/complete/json", "[{\"approval\":\"Approve\"}]", "text/plain").Json["message"]["error"].ToString());

        // Open it (Started), run its plug-in's read-only action (the choices it offers), reassign it to a colleague.
        Assert.Equal(task, flow.AsApprover.Get("task/open/" + task).Json["SID"].ToString());
        Assert.Equal(TaskState.Started, flow.Assigned(token, request, flow.Approve).TaskState);
        Caller.Reply choices = flow.AsApprover.Get("task/execute/" + task + "/1/", "op", "script_restdiscover", "data", "");
        Assert.Equal(new[] { "Approve", "Reject" }, ((JArray)choices.Json["Data"]).Skip(1).Select(c => c[0].ToString()));
        Assert.Equal(request, flow.AsApprover.Get("task/" + task + "/reassign/", "member_sid", colleague.SID).Json["InstanceSID"].ToString());
        InstanceRecipientTask reassigned = new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(request).Single(t => t.TaskSID == flow.Approve.SID && t.TaskState == TaskState.Initialized);
        Assert.Equal(new[] { colleague.SID, flow.Approver.SID }, new[] { reassigned.UserSID, reassigned.OriginalUserSID });
        Assert.Equal(TaskState.Reassigned, new InstanceRecipientTask.InstanceRecipientTaskService(token).Select(task).TaskState);

        // The colleague approves through the link of the mail: the request moves on to its end; the link is spent.
        System.Text.RegularExpressions.Match link = System.Text.RegularExpressions.Regex.Match(Mail(marker, colleague).TextBody, @"requests/tasks/([0-9a-f-]+)/approve/\?choice=([0-9a-f-]+)&approval_token=([0-9a-fA-F-]+)");
        Assert.Equal(new[] { reassigned.SID, approveChoice }, new[] { link.Groups[1].Value, link.Groups[2].Value });
        var byMail = new Caller { Token = link.Groups[3].Value };
        Func<Caller.Reply> approve = () => byMail.Send("GET", "requests/tasks/" + reassigned.SID + "/approve/", null, null, "choice", approveChoice, "approval_token", link.Groups[3].Value);
        Caller.Reply approved = approve();
        Assert.Equal(200, approved.Status);
        Assert.Equal(TaskState.Completed, new InstanceRecipientTask.InstanceRecipientTaskService(token).Select(reassigned.SID).TaskState);
        Assert.Equal("Completed", State(request));
        // (the link's token was logged out: it is no longer found, as a logged-out user's token)
        Assert.Contains("not found", approve().Error);

        // Another request: the approver completes the task with the answer posted; the request moves on to its end.
        string second = flow.Start(marker + " 2", "Approve");
        string secondTask = flow.Assigned(token, second, flow.Approve).SID;
        Caller.Reply completed = flow.AsApprover.Send("POST", "requests/tasks/" + secondTask + "/complete/json", "[{\"approval\":\"Approve\"}]", "text/plain");
        Assert.Equal(second, completed.Json["request"]["sid"].ToString());
        Assert.Equal(TaskState.Completed, flow.Assigned(token, second, flow.Approve).TaskState);
        Assert.Equal("Completed", State(second));

        // Two more requests: the approver's inbox a task a page; page 1 holds one task, not pages 0 and 1.
        flow.Start(marker + " 3", "Approve");
        flow.Start(marker + " 4", "Approve");
        JToken page = flow.AsApprover.Get("mytasks/1/1/CreatedDate/ASC/").Json;
        Assert.Equal(2, (int)page["TotalItemCnt"]);
        Assert.Single((JArray)page["Items"]);
      }
      finally
      {
        serviceUrl.Value = url;
      }
    }

    [Fact]
    public void W13_RequestTrackingAndAdmin()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Track");
      var flow = new Flow(token, marker.Replace(" ", ""));
      Caller admin = WebServiceTests.Admin(token), stranger = WebServiceTests.Plain(token);
      ContactProfile colleague = WebServiceTests.NewUser(token, marker.Replace(" ", "") + "Colleague");
      string request = flow.Start(marker, "Approve");
      string process = flow.Design.Process.SID;
      Func<Task, string> itask = t => flow.Assigned(token, request, t).InstanceTaskSID;
      Func<string[]> open = () => new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(request)
        .Where(t => t.TaskState == TaskState.Initialized || t.TaskState == TaskState.Started).Select(t => t.UserSID).OrderBy(u => u).ToArray();

      // Lists and detail.
      Assert.Contains((JArray)admin.Get("requests/", "start", "0", "count", "25", "sort", "", "dir", "",
        "filters", "[{\"field\":\"SID\",\"data\":{\"type\":\"guid\",\"comparison\":\"eq\",\"value\":\"" + request + "\"}}]").Json["Items"], r => r["SID"].ToString() == request);
      Assert.Contains((JArray)admin.Get("requests/", "start", "0", "count", "25", "sort", "", "dir", "").Json["Items"], r => r["SID"].ToString() == request);
      Assert.Equal(marker, flow.AsRequester.Get("request/" + request + "/detail").Json["Name"].ToString());
      Assert.Equal(marker, flow.AsRequester.Get("requests/" + request).Json["Name"].ToString());
      Assert.Equal(new[] { "Approve Initialized", "Request Completed" }, ((JArray)admin.Get("requests/" + request + "/tasks").Json).Skip(1).Select(t => t[1] + " " + t[5]));

      // The HTML view (the process's style template) and the PDF view; a stranger may not view it.
      JArray html = (JArray)flow.AsRequester.Get("request/" + request + "/htmldetail/", "resource_url", "").Json;
      Assert.Contains("<h1>" + marker + "</h1>", html.Single(r => r[0].ToString() == "Html")[1].ToString());
      Assert.StartsWith("%PDF", flow.AsRequester.Get("request/pdfexport/", "instance", request).Body);
      Assert.Equal("You do not have permission to view this request.", stranger.Get("request/" + request + "/htmldetail/", "resource_url", "").Error);

      // Its graph: the process's tasks as mxGraph cells.
      string graph = admin.Get("taskflow/graph/instance/" + request + "/" + process).Text;
      Assert.Contains("Approve", graph);

      // Recipients of the approval: a colleague added gets the task too, then is removed.
      string approval = itask(flow.Approve);
      JArray added = (JArray)admin.Post("request/tasks/" + approval + "/recipients/add", new[] { new { SID = colleague.SID, ContactType = 1 } }).Json["Items"];
      Assert.Equal(new[] { flow.Approver.SID, colleague.SID }.OrderBy(u => u), added.Select(m => m["SID"].ToString()).OrderBy(u => u));
      Assert.Equal(new[] { flow.Approver.SID, colleague.SID }.OrderBy(u => u), open());
      admin.Post("request/tasks/" + approval + "/recipients/remove", new[] { new { SID = colleague.SID, ContactType = 1 } });
      Assert.Equal(new[] { flow.Approver.SID }, ((JArray)admin.Get("request/tasks/" + approval + "/recipients").Json["Items"]).Select(m => m["SID"].ToString()));
      // Removed together with the requester, who has not the task, the colleague is counted off all the same.
      Func<object> count = () => DemoTenant.Rows("SELECT RECIPIENT_COUNT FROM INSTANCE_TASK WHERE ITASK_GUID = @g", "@g", DbType.Guid, approval).Rows[0][0];
      object recipients = count();
      admin.Post("request/tasks/" + approval + "/recipients/add", new[] { new { SID = colleague.SID, ContactType = 1 } });
      admin.Post("request/tasks/" + approval + "/recipients/remove", new[] { new { SID = colleague.SID, ContactType = 1 }, new { SID = flow.Requester.SID, ContactType = 1 } });
      Assert.Equal(recipients, count());

      // Its due date set for 12 PM: noon of that day.
      admin.Post("processes/tasks/" + approval + "/timesettings/change", new[] { new object[] { "TimeBasedHour", "12" }, new object[] { "TimeBasedAMPM", "PM" },
        new object[] { "TimeBasedZone", "UTC" }, new object[] { "duedate", "2030-01-15" } });
      Assert.Equal(new DateTime(2030, 1, 15, 12, 0, 0), DemoTenant.Rows("SELECT DUE_DATE FROM INSTANCE_RECIP_DATES WHERE ITASK_RECIPIENT_GUID = @g",
        "@g", DbType.Guid, flow.Assigned(token, request, flow.Approve).SID).Rows[0][0]);

      // Completed, then reset at the approval: it is open again; the evaluation after the request task re-fired
      // starts the approval anew.
      flow.AsApprover.Send("POST", "requests/tasks/" + flow.Assigned(token, request, flow.Approve).SID + "/complete/json", "[{\"approval\":\"Approve\"}]", "text/plain");
      Assert.Equal("Completed", State(request));
      admin.Get("request/" + request + "/" + approval + "/reset");
      Assert.Equal(new object[] { "Started", new[] { flow.Approver.SID } }, new object[] { State(request), open() });
      string reopened = flow.Assigned(token, request, flow.Approve).SID;
      admin.Get("request/" + request + "/" + itask(flow.Request) + "/refiretransitions");
      Assert.NotEqual(reopened, flow.Assigned(token, request, flow.Approve).SID);
      Assert.Equal(new[] { flow.Approver.SID }, open());

      // Cancel (the requester): the open task is cancelled; delete (an administrator): gone from the lists.
      Assert.True((bool)flow.AsRequester.Get("request/" + request + "/cancel").Json);
      Assert.Equal(new object[] { "Cancelled", new string[0] }, new object[] { State(request), open() });
      Assert.False((bool)flow.AsRequester.Get("request/" + Guid.NewGuid() + "/cancel").Json);
      Assert.Equal(200, admin.Get("request/" + request + "/delete").Status);
      Assert.NotEqual(DBNull.Value, DemoTenant.Rows("SELECT DELETED_DATE FROM INSTANCE WHERE INSTANCE_GUID = @g", "@g", DbType.Guid, request).Rows[0][0]);
      Assert.DoesNotContain(request, flow.AsRequester.Get("requests/myrequests/", "start", "0", "count", "25", "sort", "", "dir", "", "filters", "").Body);
    }

    // A Milestone task, then a Launch Request, their settings saved over HTTP as their settings pages post them: the
    // milestone's recipient sees its choices in the task's detail and picks one; the Launch Request then starts the
    // child request (with the milestone's answer) and completes at once (TaskCompletesWhen 0), and the request ends.
    [Fact]
    public void W12_MilestoneChoicesInTheTaskDetailThenALaunchedRequest()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Launch");
      Caller admin = WebServiceTests.Admin(token), chooser = new Caller();
      ContactProfile person = WebServiceTests.NewUser(token, marker.Replace(" ", "") + "Chooser");
      var child = new DesignedProcess(token, "Child " + marker);
      Task review = child.AddTask("Review", DesignedProcess.ApprovalType, child.Start);
      child.Connect(review, child.End);
      child.AddRecipients(review, DesignedProcess.User(person));
      child.Publish();
      var parent = new DesignedProcess(token, "Parent " + marker);
      Task phase = parent.AddTask("Phase", "00d7a8be-94e0-4795-911c-a86b118e0bb4", parent.Start);
      Task launch = parent.AddTask("Launch", "30baf3f9-59a2-4288-a1ce-e139447ff39e", phase);
      Engine.WhenCompleted(token, launch);
      parent.Connect(launch, parent.End);
      parent.AddRecipients(phase, DesignedProcess.User(person));
      Func<Task, object[], Caller.Reply> settings = (task, lines) => admin.Post("task/execute-submit/" + task.SID + "/4/", new { Items = lines }, "request_name", "", "client_sid", "");
      Assert.Equal(200, settings(phase, new object[] { new { Action = "_.LoadOptions(iapi.configdata)" },
        new { Action = "_.UpdateOptions([data])", Data = new[] { new[] { "Design" }, new[] { "Build" } } }, new { Action = "iapi.configdata = _.SaveOptions()" } }).Status);
      Assert.Equal(200, settings(launch, new object[] { new { Action = "_.InitializeConfigData(iapi.configdata)" }, new { Action = "_.PostGeneralSettings([data])", Data = new[] {
          new[] { "ProcessSID", child.Process.SID }, new[] { "RequestName", "Child " + marker }, new[] { "FormContainingData", phase.SID }, new[] { "FormReceivingData", review.SID } } },
        new { Action = "_.PostPermissionSettings([data])", Data = new[] { new[] { "TaskCompletesWhen", "0" } } },
        new { Action = "iapi.configdata = _.ExportConfigData()" } }).Status);
      parent.Publish();
      Instance request = Engine.Start(token, parent.Process, "Parent " + marker, out _);
      string task = new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(request.SID).Single(t => t.TaskSID == phase.SID).SID;

      chooser.SignIn(person.UserName, WebServiceTests.Password);
      Caller.Reply detail = chooser.Get("requests/tasks/" + task + "/detail/json");
      Assert.True(detail.Status == 200, detail.Body);
      Assert.Equal(new[] { "Design", "Build" }, ((JObject)detail.Json["task"]["data"]["milestoneoptions"]).Properties().Skip(1).Select(p => p.Value.ToString()));
      Caller.Reply completed = chooser.Send("POST", "requests/tasks/" + task + "/complete/json", "[{\"milestone\":\"Build\"}]", "text/plain");
      Assert.True(completed.Status == 200, completed.Body);

      Assert.Equal("Completed", State(request.SID));
      Assert.Equal("Child " + marker, DemoTenant.Rows("SELECT INSTANCE_NAME FROM INSTANCE WHERE PARENT_INSTANCE_GUID = @g", "@g", DbType.Guid, request.SID).Rows[0][0]);
    }

    // The one mail to that contact whose subject holds the marker.
    private static MimeMessage Mail(string marker, ContactProfile to)
    {
      for (int i = 0; i < 40; i++)
      {
        MimeMessage found = Directory.GetFiles(SmtpSink.MailDir).Select(f => MimeMessage.Load(f))
          .SingleOrDefault(m => (m.Subject ?? "").Contains(marker) && m.To.Mailboxes.Any(a => a.Address == to.Email));
        if (found != null)
          return found;
        System.Threading.Thread.Sleep(250);
      }
      throw new Xunit.Sdk.XunitException("no mail '" + marker + "' to " + to.Email);
    }
  }
}
