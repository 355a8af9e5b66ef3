using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // E4: system (plug-in) tasks run through their templates' scripts inside a request's evaluation.
  // E5: the iapi.* call-back actions those scripts and plug-ins call (TaskEngine.ExecuteCoreServiceAction:
  // "GET" as a plug-in's ExecuteServiceAction event forwards it, "SET" for a script line "iapi.x = ...").
  public class SystemTaskTests
  {
    private static string State(string instanceSid)
    {
      return DemoTenant.Rows("SELECT INSTANCE_STATE FROM INSTANCE WHERE INSTANCE_GUID = @g", "@g", DbType.Guid, instanceSid).Rows[0][0] as string;
    }

    private static InstanceRecipientTask RecipientTask(Token token, string instanceSid, Task task)
    {
      return new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instanceSid).Single(t => t.TaskSID == task.SID);
    }

    // Start -> Counter -> End, the Counter task's Delay configured as its config scripts store it.
    private static DesignedProcess CounterProcess(Token token, string marker, string delay, out Task counter)
    {
      var design = new DesignedProcess(token, marker);
      counter = design.AddTask("Counter " + marker, DesignedProcess.CounterType, design.Start);
      design.Connect(counter, design.End);
      new TaskEngine(token).ExecuteCoreServiceAction(new InstanceRecipientTask { BaseTask = counter }, "iapi.configdata",
        new[] { new object[] { "Delay" }, new object[] { delay } }, "SET");
      design.Publish();
      return design;
    }

    // E4: the Counter's script_systemexecute runs as the request reaches it; with Delay 0 its task
    // completes at once and the evaluation goes on to End.
    [Fact]
    public void ACounterTaskRunsItsScriptInTheRequestStoresItsCountAndTheRequestCompletes()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Counter");
      DesignedProcess design = CounterProcess(token, marker, "0", out Task counter);

      Instance instance = Engine.Start(token, design.Process, marker, out InstanceRecipientTaskList next);

      Assert.Equal("Completed", State(instance.SID));
      InstanceRecipientTask run = RecipientTask(token, instance.SID, counter);
      Assert.Equal(new object[] { TaskState.Completed, token.UserID.ToLowerInvariant() }, new object[] { run.TaskState, run.UserSID });
      InstanceTaskData count = Assert.Single(new InstanceTaskData.InstanceTaskDataService(token).List(instance.SID));
      Assert.Equal(new[] { "Count", "1", run.SID }, new[] { count.Property, count.Value, count.InstanceRecipTaskSID });
    }

    // E4: a script that fails (a Delay the plug-in cannot parse) is not caught: its exception leaves
    // the evaluation, the system task stays open and the request stays Started, with nothing stored.
    [Fact]
    public void ACounterScriptThatCannotParseItsConfigurationStopsTheEvaluationWithItsError()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Counter");
      DesignedProcess design = CounterProcess(token, marker, "soon", out Task counter);
      var service = new Instance.InstanceService(token);
      Instance instance = service.Create(design.Process.SID, token.UserID, null, marker, null, null, null, null, null, null);

      Assert.Throws<FormatException>(() => service.Evaluate(instance, true));

      Assert.Equal("Started", State(instance.SID));
      Assert.Equal(TaskState.Initialized, RecipientTask(token, instance.SID, counter).TaskState);
      Assert.Empty(new InstanceTaskData.InstanceTaskDataService(token).List(instance.SID));
    }

    // A started request of Start -> Approve -> End whose Approve task is the approver's, opened as
    // MelreTix.Service CompleteTask opens it before running the task's scripts.
    private static InstanceRecipientTask OpenedTask(Token token, string marker, out Instance instance)
    {
      ContactProfile approver = Engine.NewContact(token, marker.Replace("Api", "Approver"));
      var design = new DesignedProcess(token, marker);
      Task approve = design.AddTask("Approve " + marker, DesignedProcess.ApprovalType, design.Start);
      design.Connect(approve, design.End);
      design.AddRecipients(approve, DesignedProcess.User(approver));
      design.Publish();
      instance = Engine.Start(token, design.Process, marker, out InstanceRecipientTaskList next);
      return new InstanceRecipientTask.InstanceRecipientTaskService(token).Open(RecipientTask(token, instance.SID, approve).SID);
    }

    // E5: config set and get, task data set and get (the task's own and the request's), then the
    // task status, which completes the task and moves the request on to its end.
    [Fact]
    public void CallBacksReadAndWriteConfigAndTaskDataAndTheTaskStatusMovesTheRequest()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Api");
      InstanceRecipientTask irt = OpenedTask(token, marker, out Instance instance);
      var engine = new TaskEngine(token);

      engine.ExecuteCoreServiceAction(irt, "iapi.configdata", new[] { new object[] { "Label", "Limit" }, new object[] { marker, "5" } }, "SET");
      object[][] config = (object[][])engine.ExecuteCoreServiceAction(irt, "iapi.configdata", null, "GET");
      Assert.Equal(2, config.Length);
      Assert.Equal(new[] { marker, "5" }, new[] { "Label", "Limit" }.Select(k => config[1][Array.IndexOf(config[0], k)]));

      engine.ExecuteCoreServiceAction(irt, "iapi.runtimedata", new[] { new object[] { "Property", "Label", "Value" }, new object[] { "Answer", "Answer", marker } }, "SET");
      // Rows as FormatInstanceTaskData gives them: [3] recipient task, [7] property, [11] value.
      foreach (string read in new[] { "iapi.runtimedata", "iapi.currenttaskdata", "iapi.instancedata" })
      {
        object[] row = Assert.Single((object[][])engine.ExecuteCoreServiceAction(irt, read, null, "GET"));
        Assert.Equal(new object[] { irt.SID, "Answer", marker }, new[] { row[3], row[7], row[11] });
      }
      Assert.Equal(instance.SID, engine.ExecuteCoreServiceAction(irt, "iapi.instancesid", null, "GET"));

      engine.ExecuteCoreServiceAction(irt, "iapi.taskstatus", "Completed", "GET");

      Assert.Equal(TaskState.Completed, new InstanceRecipientTask.InstanceRecipientTaskService(token).Select(irt.SID).TaskState);
      Assert.Equal("Completed", State(instance.SID));
    }

    // E5: a child request of another published process, a mail through the tenant's SMTP server,
    // numbers of a named sequence, and a query on a DATABASE_CONNECTION.
    [Fact]
    public void CallBacksLaunchAChildRequestSendMailNumberASequenceAndQueryAConnection()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Api");
      InstanceRecipientTask irt = OpenedTask(token, marker, out Instance instance);
      var engine = new TaskEngine(token);

      var child = new DesignedProcess(token, marker + " child");
      child.Publish();
      string childSid = (string)engine.ExecuteCoreServiceAction(irt, "iapi.launchrequest", new Dictionary<string, object>
        { { "ProcessSID", child.Process.SID }, { "RequestName", marker + " child" }, { "ProcessCompletesWhen", "0" }, { "ViewPermissions", "0" },
          { "ClientGuid", "1" }, { "RequesterGuid", "2" } }, "GET");
      DataRow launched = DemoTenant.Rows("SELECT INSTANCE_NAME, PARENT_INSTANCE_GUID, PARENT_IRT_GUID, PROCESS_GUID FROM INSTANCE WHERE INSTANCE_GUID = @g",
        "@g", DbType.Guid, childSid).Rows[0];
      Assert.Equal(new[] { marker + " child", instance.SID, irt.SID, child.Process.SID },
        new[] { launched[0] as string, BaseObject.ParseGuid(launched[1]), BaseObject.ParseGuid(launched[2]), BaseObject.ParseGuid(launched[3]) });

      string to = "api." + marker.Split(' ')[1] + "@example.test", subject = "Plug-in mail " + marker;
      Assert.Equal(0, engine.ExecuteCoreServiceAction(irt, "iapi.sendemail", new Dictionary<string, object>
        { { "EMAIL_TO", to }, { "EMAIL_SUBJECT", subject }, { "EMAIL_BODY", "Sent by a plug-in." } }, "GET"));
      MimeKit.MimeMessage mail = SmtpSink.Find(subject);
      Assert.Equal(new[] { to }, mail.To.Mailboxes.Select(m => m.Address));

      string sequence = "SEQ_" + marker.Split(' ')[1];
      Assert.Equal(new object[] { 1, 2 }, new[] { engine.ExecuteCoreServiceAction(irt, "iapi.nextsequence", sequence, "GET"),
        engine.ExecuteCoreServiceAction(irt, "iapi.nextsequence", sequence, "GET") });

      // MelreTix.Service SaveDatabaseConnection: a MySql connection by its own connection string, here to the consumers database.
      var connection = new DatabaseConnection(token) { Name = marker, DBProvider = "MySql", UseCustomConnString = "Yes", DBUserName = "app", DBPassword = "app",
        CustomConnString = "Server=127.0.0.1;Port=3307;Database=consumers;Uid=app;Pwd=app;SslMode=None" };
      new DatabaseConnectionService(token).Insert(connection);
      Assert.NotEqual("app", DemoTenant.Rows("SELECT DB_USER_PASSWORD FROM DATABASE_CONNECTION WHERE DATABASE_CONNECTION_GUID = @g", "@g", DbType.Guid, connection.SID).Rows[0][0]);
      object[][] rows = ((IEnumerable<object[]>)engine.ExecuteCoreServiceAction(irt, "iapi.dbquery", new Dictionary<string, object>
        { { "Sql", "SELECT DATABASE() AS db, @name AS name" }, { "DatabaseConnectionSID", connection.SID },
          { "Parameters", new[] { new object[] { "@name", "String", marker } } } }, "GET")).ToArray();
      Assert.Equal(new[] { new object[] { "db", "name" }, new object[] { "consumers", marker } }, rows);
    }
  }
}
