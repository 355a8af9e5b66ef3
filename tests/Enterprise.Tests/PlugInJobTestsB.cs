using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // The task plug-ins CustomGrid, TaskAssigner, FormAssigner, DynamicAssigner,
  // ManageDataObject and PickDataObject doing their jobs as tasks of requests started from a
  // DesignedProcess, configured as the design operations store task settings (iapi.configdata SET,
  // iapi.dynamicrecip SET) and run through their templates by the engine (script_systemexecute) or by the
  // task inbox (MelreTix.Service ExecutePostTaskAction: Open, then the task's script with the posted rows).
  public class PlugInJobTestsB : IClassFixture<WebService>
  {
    private const string CustomGridType = "4264555f-6c68-4f76-b448-0ee124737b82";
    private const string TaskAssignerType = "ff7f44b2-331b-4919-9290-43364ea1c69c";
    private const string FormAssignerType = "e5407240-ba69-4a5d-a0a2-638e09ff6158";
    private const string DynamicAssignerType = "a07fe9c4-be8b-4435-acc0-936ed7c0efdf";
    private const string ManageDataObjectType = "f9e5d074-9eb8-42bf-ba02-aea3bcb2e503";
    private const string PickDataObjectType = "6ab82aab-a8b3-43a6-876d-411d8999eec2";

    // A task's settings as its configuration scripts store them (iapi.configdata SET: TaskEngine.UpdateTaskConfig).
    private static void Configure(Token token, Task task, params object[][] rows)
    {
      new TaskEngine(token).ExecuteCoreServiceAction(new InstanceRecipientTask { BaseTask = task }, "iapi.configdata", rows, "SET");
    }

    // An assigner's configuration script "iapi.dynamicrecip = _.UpdateRecipsForTasks()": the later task gets
    // the dynamic recipient "Assigned Recipients" of the assigner.
    private static void AssignsRecipientsOf(Token token, Task assigner, Task later)
    {
      new TaskEngine(token).ExecuteCoreServiceAction(new InstanceRecipientTask { BaseTask = assigner }, "iapi.dynamicrecip",
        new[] { new object[] { later.SID, 1 } }, "SET");
    }



    private static InstanceRecipientTask Assigned(Token token, Instance instance, Task task)
    {
      return new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance.SID)
        .Single(t => t.TaskSID == task.SID && (t.TaskState == TaskState.Initialized || t.TaskState == TaskState.Started));
    }

    // MelreTix.Service ExecutePostTaskAction in Execute mode, as the task inbox posts a task's script with its rows: the
    // recipient's task opened, then the script run on it.
    private static object Post(ContactProfile recipient, InstanceRecipientTask assigned, string script, object[][] rows)
    {
      Token token = Engine.SignIn(recipient);
      InstanceRecipientTask task = new InstanceRecipientTask.InstanceRecipientTaskService(token).Open(assigned.SID);
      return new TaskEngine(token).ExecTaskInEngine(task, new[] { new object[] { script, rows } }, TaskAction.Execute);
    }

    private static string[] People(Token token, Instance instance, Task task)
    {
      return new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance.SID)
        .Where(t => t.TaskSID == task.SID).Select(t => t.UserSID).OrderBy(s => s).ToArray();
    }

    // The local database grid_demo (tables of each test named t_<marker>...), and a DATABASE_CONNECTION to it as
    // MelreTix.Service SaveDatabaseConnection stores it (a MySql connection by its own connection string).
    private static DatabaseConnection GridDatabase(Token token, string marker)
    {
      DemoTenant.Execute("CREATE DATABASE IF NOT EXISTS grid_demo");
      var connection = new DatabaseConnection(token) { Name = marker, DBProvider = "MySql", UseCustomConnString = "Yes", DBUserName = "app", DBPassword = "app",
        CustomConnString = "Server=127.0.0.1;Port=3307;Database=grid_demo;Uid=app;Pwd=app;SslMode=None" };
      new DatabaseConnectionService(token).Insert(connection);
      return connection;
    }

    // An interactive task's answers as its post stores them (iapi.runtimedata SET), then the task completed
    // (iapi.taskstatus, which evaluates the request).
    private static void Answer(ContactProfile recipient, InstanceRecipientTask assigned, params object[][] rows)
    {
      Token token = Engine.SignIn(recipient);
      InstanceRecipientTask task = new InstanceRecipientTask.InstanceRecipientTaskService(token).Open(assigned.SID);
      var engine = new TaskEngine(token);
      engine.ExecuteCoreServiceAction(task, "iapi.runtimedata", rows, "SET");
      engine.ExecuteCoreServiceAction(task, "iapi.taskstatus", "Completed", "SET");
    }

    // A data object type as MelreTix.Service SaveAndCreateDataObjectTable makes it: its table on the connection's database,
    // with the columns every type has (<table>_GUID is the object's id, _NAME and _DESC are shown on forms).
    private static DataObjectType NewDataObjectType(Token token, string marker, DatabaseConnection connection)
    {
      var types = new DataObjectTypeService(token);
      var type = new DataObjectType(token) { Name = "Obj" + marker.Split(' ')[1].Substring(0, 9), DatabaseConnectionSid = connection.SID };
      string table = type.TableName = types.GenerateUniqueTableName(type.Name, type.DatabaseConnectionSid);
      type.NameColumn = table + "_NAME";
      type.DescColumn = table + "_DESC";
      types.Insert(type);
      types.CreateDataObjectTypeTable(table, type.DatabaseConnectionSid);
      string[] names = { table + "_GUID", table + "_ID", table + "_NAME", table + "_DESC", "CREATED_DATE", "CREATED_BY", "MODIFIED_DATE", "MODIFIED_BY", "DELETED_DATE", "DELETED_BY" };
      string[] kinds = { "GUID", "INT", "TEXT", "TEXT", "DATETIME", "GUID", "DATETIME", "GUID", "DATETIME", "GUID" };
      var columns = new DataObjectTypeColumnService(token);
      for (int i = 0; i < names.Length; i++)
        columns.Insert(new DataObjectTypeColumn(token) { DataObjectTypeSID = type.SID, Name = names[i], Ordinal = i, ColumnLabel = names[i], ColumnType = kinds[i],
          ColumnWidth = i == 2 || i == 3 ? "200" : "100", MandatoryColumn = i == 3 ? "No" : "Yes", ShowOnForm = i == 2 || i == 3 ? "Yes" : "No", Required = i < 3 || i == 4 || i == 5 ? "Yes" : "No" });
      return type;
    }

    // A process whose first task, Ask, is the asker's.
    private static DesignedProcess AskFirst(Token token, string marker, ContactProfile asker, out Task ask)
    {
      var design = new DesignedProcess(token, marker);
      ask = design.AddTask("Ask", DesignedProcess.ApprovalType, design.Start);
      design.AddRecipients(ask, DesignedProcess.User(asker));
      return design;
    }

    // A task that starts when its source is completed.
    private static Task Then(Token token, DesignedProcess design, string name, string type, Task source)
    {
      Task task = design.AddTask(name, type, source);
      Engine.WhenCompleted(token, task);
      return task;
    }

    private static int ContactId(ContactProfile contact)
    {
      return Convert.ToInt32(DemoTenant.Rows("SELECT CONTACT_ID FROM CONTACT WHERE CONTACT_GUID = @g", "@g", DbType.Guid, contact.SID).Rows[0][0]);
    }

    // 018: the assigner's recipient picks two people in the task inbox; the later task goes to them.
    [Fact]
    public void TheTaskAssignersPickedPeopleGetTheLaterTask()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Assigner");
      ContactProfile assignerPerson = Engine.NewContact(token, marker.Replace("Assigner", "Picker"));
      ContactProfile first = Engine.NewContact(token, marker.Replace("Assigner", "PickedA"));
      ContactProfile second = Engine.NewContact(token, marker.Replace("Assigner", "PickedB"));
      var design = new DesignedProcess(token, marker);
      Task assign = design.AddTask("Assign", TaskAssignerType, design.Start);
      Task work = Then(token, design, "Work", DesignedProcess.ApprovalType, assign);
      design.Connect(work, design.End);
      design.AddRecipients(assign, DesignedProcess.User(assignerPerson));
      // The later task, and the people one may pick (a row each).
      Configure(token, assign, new object[] { "Assigned Task", "ForceSelection", "AllowableAssignee" },
        new object[] { work.SID, "true", first.SID }, new object[] { null, null, second.SID });
      AssignsRecipientsOf(token, assign, work);
      design.Publish();

      Instance instance = Engine.Start(token, design.Process, marker, out _);
      var offered = (object[][])Post(assignerPerson, Assigned(token, instance, assign), "script_restdiscover", null);
      Assert.Equal(new[] { first.SID, second.SID }.OrderBy(s => s), offered.Select(o => (string)o[0]).OrderBy(s => s));
      Post(assignerPerson, Assigned(token, instance, assign), "script_restpost", new[] {
        new object[] { first.SID, ContactId(first), first.UserName, 1 }, new object[] { second.SID, ContactId(second), second.UserName, 1 } });

      Assert.Equal(new[] { first.SID, second.SID }.OrderBy(s => s), People(token, instance, work));
    }

    // 030: the form's answers name the people of the later task and its due interval; the assigner runs as
    // the request reaches it.
    [Fact]
    public void TheFormAssignerGivesTheLaterTaskThePeopleAndDueIntervalOfTheFormsAnswers()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("FormAssigner");
      ContactProfile former = Engine.NewContact(token, marker.Replace("FormAssigner", "Former"));
      ContactProfile first = Engine.NewContact(token, marker.Replace("FormAssigner", "NamedA"));
      ContactProfile second = Engine.NewContact(token, marker.Replace("FormAssigner", "NamedB"));
      string peopleQuestion = BaseObject.NewGuid(), dueQuestion = BaseObject.NewGuid();
      DesignedProcess design = AskFirst(token, marker, former, out Task form);
      Task assign = Then(token, design, "Assign", FormAssignerType, form);
      Task work = Then(token, design, "Work", DesignedProcess.ApprovalType, assign);
      design.Connect(work, design.End);
      Configure(token, assign, new object[] { "Assigned Task", "FormAssignmentTask", "AssignmentMapping", "Question ID" },
        new object[] { work.SID, form.SID, "Assignment", peopleQuestion }, new object[] { null, null, "DueIntervalDays", dueQuestion });
      AssignsRecipientsOf(token, assign, work);
      design.Publish();

      Instance instance = Engine.Start(token, design.Process, marker, out _);
      // The form's answers, each with its question in DataSID.
      Answer(former, Assigned(token, instance, form), new object[] { "Property", "Label", "DataSID", "Value" },
        new object[] { "People", "People", peopleQuestion, first.SID + "," + second.SID }, new object[] { "Due", "Due", dueQuestion, "2" });

      Assert.Equal(new[] { first.SID, second.SID }.OrderBy(s => s), People(token, instance, work));
      Assert.Equal(2 * 1440, Convert.ToInt32(DemoTenant.Rows("SELECT b.COMPLETE_TIME FROM INSTANCE_TASK_BASE b JOIN INSTANCE_TASK t ON t.ITASK_GUID = b.ITASK_GUID"
        + " WHERE t.INSTANCE_GUID = @g AND t.TASK_GUID = @t", "@g", DbType.Guid, instance.SID, "@t", DbType.Guid, work.SID).Rows[0][0]));
    }

    // 030: an answer listing contact ids, comma-separated, names the people of the later task.
    [Fact]
    public void TheFormAssignerGivesTheLaterTaskThePeopleOfAnAnsweredListOfContactIds()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("FormAssigner");
      ContactProfile former = Engine.NewContact(token, marker.Replace("FormAssigner", "Former"));
      ContactProfile first = Engine.NewContact(token, marker.Replace("FormAssigner", "NumberedA"));
      ContactProfile second = Engine.NewContact(token, marker.Replace("FormAssigner", "NumberedB"));
      string peopleQuestion = BaseObject.NewGuid();
      DesignedProcess design = AskFirst(token, marker, former, out Task form);
      Task assign = Then(token, design, "Assign", FormAssignerType, form);
      Task work = Then(token, design, "Work", DesignedProcess.ApprovalType, assign);
      design.Connect(work, design.End);
      Configure(token, assign, new object[] { "Assigned Task", "FormAssignmentTask", "AssignmentMapping", "Question ID" },
        new object[] { work.SID, form.SID, "Assignment", peopleQuestion });
      AssignsRecipientsOf(token, assign, work);
      design.Publish();

      Instance instance = Engine.Start(token, design.Process, marker, out _);
      Answer(former, Assigned(token, instance, form), new object[] { "Property", "Label", "DataSID", "Value" },
        new object[] { "People", "People", peopleQuestion, first.ID + "," + second.ID });

      Assert.Equal(new[] { first.SID, second.SID }.OrderBy(s => s), People(token, instance, work));
    }

    // 030: an assigner configured with no mapping rows completes, and the request moves on to the later task's own people.
    [Fact]
    public void TheFormAssignerWithNoMappingsLetsTheRequestMoveOn()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("FormAssigner");
      ContactProfile former = Engine.NewContact(token, marker.Replace("FormAssigner", "Former"));
      ContactProfile worker = Engine.NewContact(token, marker.Replace("FormAssigner", "Worker"));
      DesignedProcess design = AskFirst(token, marker, former, out Task form);
      Task assign = Then(token, design, "Assign", FormAssignerType, form);
      Task work = Then(token, design, "Work", DesignedProcess.ApprovalType, assign);
      design.Connect(work, design.End);
      design.AddRecipients(work, DesignedProcess.User(worker));
      Configure(token, assign, new object[] { "Assigned Task", "FormAssignmentTask" }, new object[] { work.SID, form.SID });
      design.Publish();

      Instance instance = Engine.Start(token, design.Process, marker, out _);
      Answer(former, Assigned(token, instance, form), new object[] { "Property", "Label", "Value" }, new object[] { "Note", "Note", "done" });

      Assert.Equal(new[] { worker.SID }, People(token, instance, work));
    }

    // 038: the later task goes to the people a query on a database connection returns for an earlier answer.
    [Fact]
    public void TheDynamicAssignerGivesTheLaterTaskThePeopleItsQueryReturns()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Dynamic");
      ContactProfile asker = Engine.NewContact(token, marker.Replace("Dynamic", "Asker"));
      ContactProfile red1 = Engine.NewContact(token, marker.Replace("Dynamic", "RedA"));
      ContactProfile red2 = Engine.NewContact(token, marker.Replace("Dynamic", "RedB"));
      ContactProfile blue = Engine.NewContact(token, marker.Replace("Dynamic", "Blue"));
      DatabaseConnection connection = GridDatabase(token, marker);
      string table = "t_" + marker.Split(' ')[1];
      DemoTenant.Execute("CREATE TABLE grid_demo." + table + " (TEAM VARCHAR(20), EMAIL VARCHAR(200))");
      foreach (var member in new[] { Tuple.Create("red", red1), Tuple.Create("red", red2), Tuple.Create("blue", blue) })
        DemoTenant.Execute("INSERT INTO grid_demo." + table + " VALUES (@t, @e)", "@t", DbType.String, member.Item1, "@e", DbType.String, member.Item2.Email);
      DesignedProcess design = AskFirst(token, marker, asker, out Task ask);
      Task assign = Then(token, design, "Assign", DynamicAssignerType, ask);
      Task work = Then(token, design, "Work", DesignedProcess.ApprovalType, assign);
      design.Connect(work, design.End);
      // Its query with the parameter @team from the Ask task's answer "Team".
      Configure(token, assign, new object[] { "Assigned Task", "Remote Query", "DatabaseConnectionSID", "ParameterName", "Prefill Field Type", "Prefill Task", "Prefill Field" },
        new object[] { work.SID, "SELECT EMAIL FROM " + table + " WHERE TEAM = @team", connection.SID, "team", "Task Input", ask.SID, "Team" });
      AssignsRecipientsOf(token, assign, work);
      design.Publish();

      Instance instance = Engine.Start(token, design.Process, marker, out _);
      Answer(asker, Assigned(token, instance, ask), new object[] { "Property", "Label", "Value" }, new object[] { "Team", "Team", "red" });

      Assert.Equal(new[] { red1.SID, red2.SID }.OrderBy(s => s), People(token, instance, work));
    }

    // ManageDataObject and PickDataObject: a data object made from a request's answers, picked in a later task and set as the request's
    // object; then a second request edits it from its answer.
    [Fact]
    public void ADataObjectIsMadeFromAnswersPickedAsTheRequestsObjectAndEditedFromAnswers()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("DataObject");
      ContactProfile asker = Engine.NewContact(token, marker.Replace("DataObject", "Asker"));
      ContactProfile picker = Engine.NewContact(token, marker.Replace("DataObject", "Picker"));
      DataObjectType type = NewDataObjectType(token, marker, GridDatabase(token, marker));

      DesignedProcess design = AskFirst(token, marker, asker, out Task ask);
      Task make = Then(token, design, "Make", ManageDataObjectType, ask);
      Task again = Then(token, design, "Again", ManageDataObjectType, make);
      Task pick = Then(token, design, "Pick", PickDataObjectType, again);
      design.Connect(pick, design.End);
      design.AddRecipients(pick, DesignedProcess.User(picker));
      // The object's name and description from the answers "Name" and "Desc" of Ask.
      Configure(token, make, new object[] { "DataObjectTypeSid", "ParameterName", "PrefillType", "PrefillField", "TaskSID" },
        new object[] { type.SID, type.NameColumn, "Task Input", "Name", ask.SID }, new object[] { null, type.DescColumn, "Task Input", "Desc", ask.SID });
      // A second object of the type, named by the answer "Desc".
      Configure(token, again, new object[] { "DataObjectTypeSid", "ParameterName", "PrefillType", "PrefillField", "TaskSID" },
        new object[] { type.SID, type.NameColumn, "Task Input", "Desc", ask.SID });
      Engine.Settings(token, pick, ("PostGeneralSettings", new[] { new object[] { "DataObjectTypeSid", type.SID }, new object[] { "SetProcessObject", "Yes" } }));
      design.Publish();

      Instance instance = Engine.Start(token, design.Process, marker, out _);
      Answer(asker, Assigned(token, instance, ask), new object[] { "Property", "Label", "Value" },
        new object[] { "Name", "Name", marker }, new object[] { "Desc", "Desc", "made" });
      string made = new InstanceTaskData.InstanceTaskDataService(token).List(instance.SID).Single(d => d.Property == "DataObjectId" && d.TaskSID == make.SID).Value;
      Func<object[]> stored = () => DemoTenant.Rows("SELECT " + type.NameColumn + ", " + type.DescColumn + " FROM grid_demo." + type.TableName + " WHERE " + type.IDColumn + " = @g",
        "@g", DbType.Guid, made).Rows.Cast<DataRow>().Single().ItemArray;
      Assert.Equal(new object[] { marker, "made" }, stored());
      // Each task's object named in one evaluation of prefills (a DATAOBJECT field of each task, as a notification reads them).
      string nameColumn = new DataObjectTypeColumnService(token).List(type.SID).Single(c => c.Name == type.NameColumn).SID;
      var names = (List<TaskPrefill>)new TaskEngine(token).SetPrefillValues(new[] { make, again }.Select(t =>
        new TaskPrefill { PrefillType = "Task_Input", PrefillField = "DATAOBJECT;" + nameColumn, TaskSID = t.SID }).ToList(), instance.SID, null, null);
      Assert.Equal(new object[] { marker, "made" }, names.Select(p => p.Value));

      // The picker's task shows the type's columns; the picked object becomes the request's.
      var columns = (object[][])Post(picker, Assigned(token, instance, pick), "script_restdiscover", null);
      Assert.Contains(columns, c => (string)c[1] == type.NameColumn);
      Post(picker, Assigned(token, instance, pick), "script_restpost", new[] { new object[] { marker, made } });
      Assert.Equal(made, DemoTenant.Rows("SELECT DATA_OBJECT_ID FROM INSTANCE WHERE INSTANCE_GUID = @g", "@g", DbType.Guid, instance.SID).Rows[0][0]);

      // A second process's task edits that object (DataObjectId) from its request's answer.
      DesignedProcess editing = AskFirst(token, marker + " edit", asker, out Task ask2);
      Task edit = Then(token, editing, "Edit", ManageDataObjectType, ask2);
      editing.Connect(edit, editing.End);
      Configure(token, edit, new object[] { "DataObjectTypeSid", "DataObjectId", "ParameterName", "PrefillType", "PrefillField", "TaskSID" },
        new object[] { type.SID, made, type.DescColumn, "Task Input", "Desc", ask2.SID });
      editing.Publish();
      Instance second = Engine.Start(token, editing.Process, marker + " edit", out _);
      Answer(asker, Assigned(token, second, ask2), new object[] { "Property", "Label", "Value" }, new object[] { "Desc", "Desc", "edited" });

      Assert.Equal(new object[] { marker, "edited" }, stored());
    }

    // 015: the grid pages the rows of its source query, then the posted rows are updated, inserted and deleted
    // in its destination table (both tables in the local database grid_demo).
    [Fact]
    public void TheCustomGridPagesItsSourceAndWritesThePostedRowsToItsDestination()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Grid");
      ContactProfile editor = Engine.NewContact(token, marker.Replace("Grid", "Editor"));
      DatabaseConnection connection = GridDatabase(token, marker);
      string source = "t_" + marker.Split(' ')[1], destination = source + "_dest";
      foreach (string table in new[] { source, destination })
        DemoTenant.Execute("CREATE TABLE grid_demo." + table + " (ID INT PRIMARY KEY, NAME VARCHAR(50))");
      DemoTenant.Execute("INSERT INTO grid_demo." + source + " VALUES (1, 'one'), (2, 'two'), (3, 'three'), (4, 'four'), (5, 'five')");
      DemoTenant.Execute("INSERT INTO grid_demo." + destination + " VALUES (1, 'one'), (2, 'two')");
      var design = new DesignedProcess(token, marker);
      Task grid = design.AddTask("Grid", CustomGridType, design.Start);
      design.Connect(grid, design.End);
      design.AddRecipients(grid, DesignedProcess.User(editor));
      // Its settings and, one per row, its columns (alias, source column, destination column), as its settings page
      // posts them.
      Engine.Settings(token, grid, ("PostCoreSettings", new[] { new object[] { "Query", "SELECT ID, NAME FROM " + source + " ORDER BY ID" },
          new object[] { "SourceConnectionSID", connection.SID }, new object[] { "PageSize", "2" }, new object[] { "DestinationTable", destination },
          new object[] { "DestinationPrimaryKey", "ID" }, new object[] { "PrimaryKeyDataType", "Integer" }, new object[] { "DestConnectionSID", connection.SID } }),
        ("PostColumnSettings", new[] { new object[] { "Alias", "InboundMapping", "OutboundMapping", "DataType" },
          new object[] { "Id", "ID", "ID", "Integer" }, new object[] { "Name", "NAME", "NAME", "String" } }));
      design.Publish();
      Instance instance = Engine.Start(token, design.Process, marker, out _);

      // The editor's inbox over HTTP: the second page (the discover post with its paging rows), and the task's detail
      // (its first page).
      var inbox = new Caller();
      inbox.SignIn(editor.UserName, "x");
      string irt = Assigned(token, instance, grid).SID;
      JToken page = inbox.Post("task/execute-submit/" + irt + "/0/", new { Items = new[] { new { Action = "script_restdiscover",
        Data = new[] { new object[] { "start", 2 }, new object[] { "limit", 2 } } } } }, "request_name", "", "client_sid", "").Json["Data"];
      Assert.Equal("[[\"Id\",\"Name\"],[3,\"three\"],[4,\"four\"]]", page["Items"].ToString(Newtonsoft.Json.Formatting.None));
      Assert.Equal(5, (int)page["TotalItemCnt"]);
      Caller.Reply detail = inbox.Get("requests/tasks/" + irt + "/detail/json");
      Assert.True(detail.Status == 200, detail.Body);
      Assert.Equal("[{\"id\":1,\"name\":\"one\"},{\"id\":2,\"name\":\"two\"}]", detail.Json["task"]["data"]["items"].ToString(Newtonsoft.Json.Formatting.None));

      Post(editor, Assigned(token, instance, grid), "script_restpost", new[] {
        new object[] { "Id", "Name" }, new object[] { 2, "two again" }, new object[] { 9, "nine" }, new object[] { "!DELETE", 1 } });
      Assert.Equal(new[] { "2 two again", "9 nine" }, DemoTenant.Rows("SELECT CONCAT(ID, ' ', NAME) FROM grid_demo." + destination + " ORDER BY ID").Rows.Cast<DataRow>().Select(r => (string)r[0]));
      Assert.Equal(new[] { "Records Inserted 1", "Records Updated 1", "PrimaryKey 2 update", "PrimaryKey 9 insert", "PrimaryKey 1 delete" },
        new InstanceTaskData.InstanceTaskDataService(token).List(instance.SID).OrderBy(d => d.Ordinal).ThenBy(d => d.Property)
          .Select(d => d.Property + " " + (d.Property == "PrimaryKey" ? d.Value + " " + d.Label : d.Value)));
      Assert.Equal("Completed", DemoTenant.Rows("SELECT INSTANCE_STATE FROM INSTANCE WHERE INSTANCE_GUID = @g", "@g", DbType.Guid, instance.SID).Rows[0][0]);
    }
  }
}
