using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Obvetro.ObjConversionService;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // The plug-ins that reach outside hosts, each run by the engine through its template as a
  // system task of a request started from a DesignedProcess, against the loopback hosts of scripts/hosts.sh
  // (MariaDB, the FTP server, the SOAP and SharePoint stand-ins of stubs/).
  public class PlugInHostTests
  {
    private const string DatabasePullType = "f66d2c1f-21ee-49a8-a8ca-3aa870a3ab77";
    private const string DatabasePushType = "169e6eee-efda-4ec4-87a3-a31c82ed544e";
    private const string FtpPushType = "6c625490-5628-4dd7-a0a6-d4341d1ee0fc";
    private const string SharePointType = "b447ee8e-4cb6-4c94-8670-47a2aab4b5e6";
    private const string WebServiceType = "8d74e181-6cfe-455e-8b25-837d5a21da7d";
    private const string RemedyType = "36f32d0a-bd1d-49c6-bffe-d50eb23286d7";
    private const string ExcelImportType = "f9547bf6-46a7-4501-b19c-c284b13f0a18";
    private const string MultiProcessLaunchType = "9e04cbb6-67f2-439d-8ef3-d7c304929096";
    // The loopback hosts of scripts/hosts.sh.
    private const string SoapService = "http://127.0.0.1:8091";
    private const string FtpSite = "ftp://127.0.0.1:2121";
    private const string SharePointSite = "http://127.0.0.1:8092";

    // The task's configuration as its config scripts store it (iapi.configdata SET): a header row, then
    // rows of values in its order.
    private static void Configure(Token token, Task task, string[] header, params object[][] rows)
    {
      new TaskEngine(token).ExecuteCoreServiceAction(new InstanceRecipientTask { BaseTask = task }, "iapi.configdata",
        new object[][] { header }.Concat(rows).ToArray(), "SET");
    }



    // Start -> Review (an Approval task of the worker) -> the system task of the given type -> End.
    private static DesignedProcess ReviewThen(Token token, string marker, ContactProfile worker, string taskType, out Task review, out Task system)
    {
      var design = new DesignedProcess(token, DemoTenant.Unique(marker.Split(' ')[0]));
      review = design.AddTask("Review", DesignedProcess.ApprovalType, design.Start);
      system = design.AddTask(marker.Split(' ')[0], taskType, review);
      Engine.WhenCompleted(token, system);
      design.Connect(system, design.End);
      design.AddRecipients(review, DesignedProcess.User(worker));
      new TaskEngine(token).UpdateTaskConfig(review.SID, review.PlugInID, new[] { new object[] { "Approval", "ApprovalComplete" }, new object[] { "Done", "No" } });
      return design;
    }

    // The worker's Review task of the request, with a file answer to the question: the file and its _meta put in
    // temp as an upload (AttachmentService.MakeMetaFile), moved into the request's data folder as the engine
    // stores a posted file answer (TaskEngine.UpdateDataAttachment), the answer saved; then completed as MelreTix.Service
    // CompleteTask does (Select, Open, the Approval's script_restpost), which runs the system task after it.
    private static void AttachAndComplete(Token token, ContactProfile worker, Instance instance, Task review, string question, string fileName, string content)
    {
      InstanceRecipientTask irt = RecipientTask(token, instance, review);
      var attachments = new Attachment.AttachmentService(token);
      string key = BaseObject.NewGuid();
      Directory.CreateDirectory(attachments.TempStoragePath);
      File.WriteAllText(Path.Combine(attachments.TempStoragePath, key), content);
      attachments.MakeMetaFile(Path.Combine(attachments.TempStoragePath, key), key, fileName);
      var answer = new InstanceTaskData { Value = key, DataSID = question, Property = "Attachment", Label = "Attachment", DataType = DataType.FileAttachment,
        ObjectType = "Form", InstanceRecipTaskSID = irt.SID, InstanceTaskSID = irt.InstanceTaskSID, TaskSID = review.SID, Ordinal = 1 };
      var engine = new TaskEngine(token);
      engine.UpdateDataAttachment(answer, irt, instance.ID);
      new InstanceTaskData.InstanceTaskDataService(token).Save(new List<InstanceTaskData> { answer });

      Token signedIn = Engine.SignIn(worker);
      object posted = new StreamMessageConverter().ConvertStreamMessageToDictionary(new MemoryStream(Encoding.UTF8.GetBytes("[{\"approval\":\"Done\"}]")));
      var service = new InstanceRecipientTask.InstanceRecipientTaskService(signedIn);
      service.Open(service.Select(irt.SID).SID);
      new TaskEngine(signedIn).ExecTaskInEngine(service.Select(irt.SID), new[] { new object[] { "script_restpost", posted } }, TaskAction.Execute);
    }

    private static InstanceRecipientTask RecipientTask(Token token, Instance instance, Task task)
    {
      return new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance.SID).Single(t => t.TaskSID == task.SID);
    }

    // Property -> Value of the rows the task stored (iapi.runtimedata SET).
    private static Dictionary<string, string> Stored(Token token, InstanceRecipientTask irt)
    {
      return new InstanceTaskData.InstanceTaskDataService(token).ListByRecipient(irt.SID)
        .GroupBy(d => d.Property ?? d.Label).ToDictionary(g => g.Key, g => g.First().Value);
    }

    private static string Trace(Token token, Instance instance, DesignedProcess d)
    {
      var names = new Task.TaskService(token).List(d.Process.SID).ToDictionary(t => t.SID, t => t.Name);
      return string.Join("; ", new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance.SID).Select(t => names[t.TaskSID] + "=" + t.TaskState + " "
        + string.Join(",", new InstanceTaskData.InstanceTaskDataService(token).ListByRecipient(t.SID).Select(x => x.Label + ":" + x.Value))));
    }

    private static string State(Instance instance)
    {
      return DemoTenant.Rows("SELECT INSTANCE_STATE FROM INSTANCE WHERE INSTANCE_GUID = @g", "@g", DbType.Guid, instance.SID).Rows[0][0] as string;
    }

    // MelreTix.Service SaveDatabaseConnection: a MySql connection by its own connection string to the database plugin_data of
    // the local MariaDB, with its table orders.
    private static DatabaseConnection OrdersDatabase(Token token, string marker)
    {
      DemoTenant.Execute("CREATE DATABASE IF NOT EXISTS plugin_data");
      DemoTenant.Execute("CREATE TABLE IF NOT EXISTS plugin_data.orders (code VARCHAR(64) PRIMARY KEY, customer VARCHAR(200), amount INT)");
      var connection = new DatabaseConnection(token) { Name = marker, DBProvider = "MySql", UseCustomConnString = "Yes", DBUserName = "app", DBPassword = "app",
        CustomConnString = "Server=127.0.0.1;Port=3307;Database=plugin_data;Uid=app;Pwd=app;SslMode=None" };
      new DatabaseConnectionService(token).Insert(connection);
      return connection;
    }

    // DatabasePull and DatabasePush in one request: Pull reads an order by its code (a fixed parameter)
    // into two answers, by column name and by column number; Push writes a new order named after the request
    // (the Request's Name prefill). A second request whose statement names a missing table fails its Push task
    // with the database's error stored.
    [Fact]
    public void DatabasePullFillsAnswersFromCellsAndDatabasePushWritesTheRequestsValuesOrFailsWithItsError()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Database");
      string code = marker.Split(' ')[1], pushed = code + "-push";
      DatabaseConnection db = OrdersDatabase(token, marker);
      DemoTenant.Execute("INSERT INTO plugin_data.orders (code, customer, amount) VALUES (@c, @n, 42)", "@c", DbType.String, code, "@n", DbType.String, "Customer " + code);
      string customerQuestion = BaseObject.NewGuid(), amountQuestion = BaseObject.NewGuid();

      Func<string, DesignedProcess> design = statement =>
      {
        var d = new DesignedProcess(token, DemoTenant.Unique("Database"));
        Task pull = d.AddTask("Pull", DatabasePullType, d.Start);
        Task push = d.AddTask("Push", DatabasePushType, pull);
        Engine.WhenCompleted(token, push);
        d.Connect(push, d.End);
        Configure(token, pull, new[] { "Remote Query", "DatabaseConnectionSID", "ParameterName", "Prefill Field Type", "Prefill Field",
            "Coordinates", "Question ID", "Question Client ID", "Question Label", "Mapping SID" },
          new object[] { "SELECT customer, amount FROM orders WHERE code = @code", db.SID, "code", "Fixed Value", code,
            "customer|1", customerQuestion, "customer", "Customer", BaseObject.NewGuid() },
          new object[] { null, null, null, null, null, "2|1", amountQuestion, "amount", "Amount", BaseObject.NewGuid() });
        Configure(token, push, new[] { "Remote Query", "DatabaseConnectionSID", "ParameterName", "Prefill Field Type", "Prefill Field" },
          new object[] { statement, db.SID, "code", "Fixed Value", pushed },
          new object[] { null, null, "name", "Request", "Name" });
        d.Publish();
        return d;
      };

      DesignedProcess good = design("INSERT INTO orders (code, customer, amount) VALUES (@code, @name, 7)");
      Instance instance = Engine.Start(token, good.Process, marker, out _);

      Task pullTask = new Task.TaskService(token).List(good.Process.SID).Single(t => t.Name == "Pull");
      InstanceRecipientTask pulled = RecipientTask(token, instance, pullTask);
      Assert.Equal(TaskState.Completed, pulled.TaskState);
      Dictionary<string, InstanceTaskData> answers = new InstanceTaskData.InstanceTaskDataService(token).ListByRecipient(pulled.SID).ToDictionary(d => d.DataID);
      Assert.Equal(new[] { "Customer " + code, "42" }, new[] { answers[customerQuestion].Value, answers[amountQuestion].Value });
      Assert.True(State(instance) == "Completed", Trace(token, instance, good));
      DataRow row = DemoTenant.Rows("SELECT customer, amount FROM plugin_data.orders WHERE code = @c", "@c", DbType.String, pushed).Rows[0];
      Assert.Equal(new object[] { marker, 7 }, new[] { row[0], Convert.ToInt32(row[1]) });

      DesignedProcess bad = design("INSERT INTO no_such_orders (code, customer) VALUES (@code, @name)");
      Instance failing = Engine.Start(token, bad.Process, marker + " bad", out _);

      Task badPush = new Task.TaskService(token).List(bad.Process.SID).Single(t => t.Name == "Push");
      InstanceRecipientTask failed = RecipientTask(token, failing, badPush);
      Assert.Equal(TaskState.Failed, failed.TaskState);
      Assert.Contains(new InstanceTaskData.InstanceTaskDataService(token).ListByRecipient(failed.SID), d => d.Value != null && d.Value.Contains("no_such_orders"));
      Assert.Equal("Started", State(failing));
    }

    // FTPPush: the file answer of the request's Review task is uploaded to the FTP server with the configured
    // login and the task completes with its status; the site's folders are listed (script_restdiscover, as MelreTix.Service's
    // discovery runs it). With a wrong password the upload fails and the task is Failed with the server's answer.
    [Fact]
    public void FtpPushUploadsTheRequestsAttachmentAndListsTheFoldersOrFailsOnAWrongPassword()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Ftp");
      ContactProfile worker = Engine.NewContact(token, marker.Replace("Ftp", "Worker"));
      string question = BaseObject.NewGuid(), file = "report-" + marker.Split(' ')[1] + ".txt";
      string[] header = { "FileToFTP", "FTPSite", "FTPUsername", "FTPPassword", "PickDirectory" };

      DesignedProcess design = ReviewThen(token, marker, worker, FtpPushType, out Task review, out Task push);
      Configure(token, push, header, new object[] { review.SID + ";" + question, FtpSite + "/incoming", "transfer", "transfer", "Yes" });
      design.Publish();
      Instance instance = Engine.Start(token, design.Process, marker, out _);
      AttachAndComplete(token, worker, instance, review, question, file, "Quarterly figures " + marker);

      InstanceRecipientTask pushed = RecipientTask(token, instance, push);
      Assert.True(pushed.TaskState == TaskState.Completed, Trace(token, instance, design));
      Assert.Equal(file + " successfully uploaded to " + FtpSite + "/incoming", Stored(token, pushed)["FTPStatus"]);
      Assert.Equal("Completed", State(instance));
      using (var ftp = new WebClient { Credentials = new NetworkCredential("transfer", "transfer") })
        Assert.Equal("Quarterly figures " + marker, ftp.DownloadString(FtpSite + "/incoming/" + file));

      Configure(token, push, header, new object[] { review.SID + ";" + question, FtpSite, "transfer", "transfer", "Yes" });
      var folders = (object[][])new TaskEngine(token).ExecTaskInEngine(new InstanceRecipientTask { BaseTask = push },
        new[] { new object[] { "script_restdiscover", null } }, TaskAction.Execute);
      Assert.Contains(new object[] { "incoming", "incoming" }, folders);

      DesignedProcess refused = ReviewThen(token, marker, worker, FtpPushType, out Task review2, out Task push2);
      Configure(token, push2, header, new object[] { review2.SID + ";" + question, FtpSite + "/incoming", "transfer", "wrong", "Yes" });
      refused.Publish();
      Instance failing = Engine.Start(token, refused.Process, marker + " refused", out _);
      AttachAndComplete(token, worker, failing, review2, question, "refused-" + file, "Not for you");

      InstanceRecipientTask failed = RecipientTask(token, failing, push2);
      Assert.Equal(TaskState.Failed, failed.TaskState);
      Assert.Contains("530", Stored(token, failed)["Error"]);
    }

    // UploadToSharePoint: the Review task's file answer is PUT into the SharePoint folder with the configured
    // credentials; the stand-in stores it and the task completes. A refused credential leaves the task incomplete
    // (Started) with the server's refusal stored.
    [Fact]
    public void UploadToSharePointPutsTheAttachmentIntoTheFolderOrStaysIncompleteWhenRefused()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("SharePoint");
      ContactProfile worker = Engine.NewContact(token, marker.Replace("SharePoint", "Worker"));
      string question = BaseObject.NewGuid(), folder = SharePointSite + "/sites/" + marker.Split(' ')[1] + "/Documents";
      Func<string, string, string, string, (string, object[][])> general = (form, url, user, password) => ("PostGeneralSettings", new[] { new object[] { "FormTaskSID", form },
        new object[] { "FolderURL", url }, new object[] { "AttachmentQuestion", question }, new object[] { "SharePointUserName", user }, new object[] { "SharePointPassword", password } });

      DesignedProcess design = ReviewThen(token, marker, worker, SharePointType, out Task review, out Task upload);
      Engine.Settings(token, upload, general(review.SID, folder, "sharepoint", "sharepoint"));
      design.Publish();
      Instance instance = Engine.Start(token, design.Process, marker, out _);
      AttachAndComplete(token, worker, instance, review, question, "minutes.txt", "Minutes of " + marker);

      InstanceRecipientTask uploaded = RecipientTask(token, instance, upload);
      Assert.True(uploaded.TaskState == TaskState.Completed, Trace(token, instance, design));
      Assert.Equal("File Uploaded to " + folder.Replace("http://", ""), Stored(token, uploaded)["Upload Status"]);
      using (var web = new WebClient { Credentials = new NetworkCredential("sharepoint", "sharepoint") })
        Assert.Equal("Minutes of " + marker, web.DownloadString(folder + "/minutes.txt"));

      DesignedProcess refused = ReviewThen(token, marker, worker, SharePointType, out Task review2, out Task upload2);
      Engine.Settings(token, upload2, general(review2.SID, folder + "/refused", "sharepoint", "wrong"));
      refused.Publish();
      Instance failing = Engine.Start(token, refused.Process, marker + " refused", out _);
      AttachAndComplete(token, worker, failing, review2, question, "minutes.txt", "Not for you");

      InstanceRecipientTask incomplete = RecipientTask(token, failing, upload2);
      Assert.Equal(TaskState.Started, incomplete.TaskState);
      Assert.Contains("401", Stored(token, incomplete)["Upload Status"]);
      Assert.Equal("Started", State(failing));
    }

    // A ticket as the SOAP stand-in stored it (its GET /tickets/<Ticket_ID>, JSON).
    private static string Ticket(string id)
    {
      using (var web = new WebClient())
        return web.DownloadString(SoapService + "/tickets/" + id);
    }

    // WebService: the configured SOAP 1.1 message, the request's name merged in as a parameter (Request Name
    // prefill; its angle brackets escaped), is posted to the help desk's Clarity_Submit; the reply's Ticket_ID and
    // Status are mapped by XPath into the task's data and the task completes.
    [Fact]
    public void WebServicePostsItsSoapMessageAndMapsTheReplyByXPath()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("WebService");
      var design = new DesignedProcess(token, marker);
      Task call = design.AddTask("Call", WebServiceType, design.Start);
      design.Connect(call, design.End);
      const string response = "/soapenv:Envelope/soapenv:Body/urn:Clarity_SubmitResponse/urn:";
      Configure(token, call, new[] { "WSUrl", "PostType", "SoapAction", "PostMsg", "ParameterName", "Prefill Field Type", "Prefill Field",
          "InboundParam", "InboundPath", "InboundDataType", "InboundMsgSource" },
        new object[] { SoapService + "/arsys/services/ARService", "Soap 1.1", "urn:Clarity/Clarity_Submit",
          "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:Clarity\"><soapenv:Body><urn:Clarity_Submit>"
          + "<urn:Summary>@summary</urn:Summary><urn:Task_SID>@taskid</urn:Task_SID></urn:Clarity_Submit></soapenv:Body></soapenv:Envelope>",
          "@summary", "Request", "Name", "Ticket ID", response + "Ticket_ID", "string", "Response" },
        new object[] { null, null, null, null, null, null, null, "Status", response + "Status", "string", "Response" });
      design.Publish();

      Instance instance = Engine.Start(token, design.Process, marker + " <urgent>", out _);

      InstanceRecipientTask called = RecipientTask(token, instance, call);
      Assert.True(called.TaskState == TaskState.Completed, Trace(token, instance, design));
      Dictionary<string, string> mapped = Stored(token, called);
      Assert.StartsWith("INC", mapped["Ticket ID"]);
      Assert.Equal("Assigned", mapped["Status"]);
      Assert.Contains("\"Summary\": \"" + marker + " <urgent>\"", Ticket(mapped["Ticket ID"]));
      Assert.Contains("\"Task_SID\": \"" + called.SID + "\"", Ticket(mapped["Ticket ID"]));
    }

    // Remedy: a ticket opened by SOAP (remedy_* appSettings, the envelope of stubs/SoapService) from the
    // configured summary and group, the requester's network id, the answers of the Review task (its file answer
    // as a link) and the request's comments; the stand-in creates it and the Ticket_ID is mapped into the task.
    [Fact]
    public void RemedyOpensATicketFromTheSummaryAnswersLinksAndCommentsAndMapsItsTicketId()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Remedy");
      ContactProfile requester = Engine.NewContact(token, marker.Replace("Remedy", "Requester"));
      var contacts = new Contact.ContactService(token);
      Contact profile = contacts.List(requester.SID, true, ContactSelectType.ById)[0];
      profile.NetworkID = "CORP\\" + requester.UserName;
      contacts.Update(profile, false);
      string question = BaseObject.NewGuid();
      DesignedProcess design = ReviewThen(token, marker, requester, RemedyType, out Task review, out Task remedy);
      Engine.Settings(token, remedy, ("PostCoreSettings", new[] { new object[] { "Summary", "Printer jam " + marker }, new object[] { "InitialTask", review.SID },
        new object[] { "AssignedGroup", "Service Desk" }, new object[] { "IncludeComments", "True" }, new object[] { "Attachment", "No" } }));
      design.Publish();
      Token signedIn = Engine.SignIn(requester);
      Instance instance = Engine.Start(signedIn, design.Process, marker, out _);
      new Instance.InstanceService(signedIn).InsertComment(new Instance.Comment { SID = BaseObject.NewGuid(), Subject = "Tray", Message = "Tray 2 jams " + marker }, instance.SID);

      AttachAndComplete(token, requester, instance, review, question, "photo.txt", "a photo");

      InstanceRecipientTask opened = RecipientTask(token, instance, remedy);
      Assert.True(opened.TaskState == TaskState.Completed, Trace(token, instance, design));
      string ticket = Ticket(Stored(token, opened)["Ticket ID"]);
      Assert.Contains("\"Summary\": \"Printer jam " + marker + "\"", ticket);
      Assert.Contains("\"AssignedToGroup\": \"Service Desk\"", ticket);
      Assert.Contains("\"Requester\": \"CORP\\\\" + requester.UserName + "\"", ticket);
      Assert.Contains("Comment: Tray 2 jams " + marker, ticket);
      string answer = new InstanceTaskData.InstanceTaskDataService(token).ListByRecipient(RecipientTask(token, instance, review).SID).Single(d => d.DataSID == question).SID;
      Assert.Contains("/files/streamexternal/?owner_sid=" + instance.SID + "&object_sid=" + answer, ticket);
    }

    // A workbook of one sheet, Sheet1, with the rows given (all cells inline strings), as an .xlsx file.
    private static void Workbook(string path, params string[][] rows)
    {
      const string ns = "http://schemas.openxmlformats.org/";
      var parts = new Dictionary<string, string>
      {
        { "[Content_Types].xml", "<Types xmlns=\"" + ns + "package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
          + "<Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
          + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>" },
        { "_rels/.rels", "<Relationships xmlns=\"" + ns + "package/2006/relationships\"><Relationship Id=\"r1\" Type=\"" + ns
          + "officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>" },
        { "xl/workbook.xml", "<workbook xmlns=\"" + ns + "spreadsheetml/2006/main\" xmlns:r=\"" + ns + "officeDocument/2006/relationships\">"
          + "<sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>" },
        { "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"" + ns + "package/2006/relationships\"><Relationship Id=\"r1\" Type=\"" + ns
          + "officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>" },
        { "xl/worksheets/sheet1.xml", "<worksheet xmlns=\"" + ns + "spreadsheetml/2006/main\"><sheetData>" + string.Concat(rows.Select((r, i) => "<row r=\"" + (i + 1) + "\">"
          + string.Concat(r.Select((c, j) => "<c r=\"" + (char)('A' + j) + (i + 1) + "\" t=\"inlineStr\"><is><t>" + c + "</t></is></c>")) + "</row>")) + "</sheetData></worksheet>" },
      };
      using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
        foreach (KeyValuePair<string, string> part in parts)
          using (var w = new StreamWriter(zip.CreateEntry(part.Key).Open()))
            w.Write(part.Value);
    }

    // The workbook uploaded to the task at design time, as the config scripts store it (iapi.attachment: the
    // uploaded temp file moved into the task's folder, its ATTACHMENTS row); returns its SID.
    private static string TaskWorkbook(Token token, Task task, params string[][] rows)
    {
      var attachments = new Attachment.AttachmentService(token);
      string key = BaseObject.NewGuid(), temp = Path.Combine(attachments.TempStoragePath, key);
      Directory.CreateDirectory(attachments.TempStoragePath);
      Workbook(temp, rows);
      attachments.MakeMetaFile(temp, key, "orders.xlsx");
      return (string)new TaskEngine(token).ExecuteCoreServiceAction(new InstanceRecipientTask { BaseTask = task }, "iapi.attachment", key, "GET");
    }

    // A form with the questions of the given labels (MelreTix.Service SaveForm, SaveQuestion); returns the questions' SIDs.
    private static string[] OrderForm(Token token, string marker, out string formSid, params string[] labels)
    {
      var category = new Category(token) { Name = DemoTenant.Unique("Category") };
      new CategoryService(token).Insert(category);
      var form = new Obvetro.Workflow.AppService.FormBuilder.Form(token) { Name = marker + " form", CategorySID = category.SID };
      new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(token).Insert(form);
      var questions = new Obvetro.Workflow.AppService.FormBuilder.Question.QuestionService(token);
      formSid = form.SID;
      return labels.Select((label, i) =>
      {
        var q = new Obvetro.Workflow.AppService.FormBuilder.Question(token) { FormSID = form.SID, Label = label, Ordinal = i + 1 };
        questions.Insert(q, false);
        return q.SID;
      }).ToArray();
    }

    private static readonly string[][] Orders = { new[] { "Customer", "Amount" }, new[] { "Acme", "10" }, new[] { "Globex", "20" } };

    // ExcelImport: the ranges (sheet|TL|BR) of the task's workbook, read by ExcelDataReader, become the
    // answers of the mapped form questions: a cell, and a column range joined by commas; the workbook is
    // recorded as the task's file.
    [Fact]
    public void ExcelImportMapsSheetRangesIntoFormAnswers()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Excel");
      string[] questions = OrderForm(token, marker, out string formSid, "Customer", "Amounts");
      var design = new DesignedProcess(token, marker);
      Task import = design.AddTask("Import", ExcelImportType, design.Start);
      design.Connect(import, design.End);
      string workbook = TaskWorkbook(token, import, Orders);
      Configure(token, import, new[] { "Form ID", "Template Attachment", "Sheets", "Coordinates", "Question ID" },
        new object[] { formSid, workbook, "Sheet1$", "Sheet1$|A2|A2", questions[0] },
        new object[] { null, null, null, "Sheet1$|B2|B3", questions[1] });
      design.Publish();

      Instance instance = Engine.Start(token, design.Process, marker, out _);

      InstanceRecipientTask imported = RecipientTask(token, instance, import);
      Assert.True(imported.TaskState == TaskState.Completed, Trace(token, instance, design));
      List<InstanceTaskData> rows = new InstanceTaskData.InstanceTaskDataService(token).ListByRecipient(imported.SID);
      Assert.Equal(new[] { "Acme", "10,20" }, questions.Select(q => rows.Single(r => r.DataSID == q).Value));
      Assert.Equal(workbook, rows.Single(r => r.Property == "Excel File").Value);
      Assert.Equal("Completed", State(instance));
    }

    // MultiProcessLaunch: one child request of the configured process per row of the workbook's first sheet
    // (the header row skipped), named from its row ({sheet|A1|A1}), each with its row's mapped cell stored as the
    // answer of the receiving task's form question; the number launched is stored with the task.
    [Fact]
    public void MultiProcessLaunchStartsOneChildRequestPerRowWithItsMappedData()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("MultiLaunch");
      string amount = OrderForm(token, marker, out string formSid, "Amount")[0];
      ContactProfile worker = Engine.NewContact(token, marker.Replace("MultiLaunch", "Worker"));
      var child = new DesignedProcess(token, marker + " child");
      Task order = child.AddTask("Order", DesignedProcess.ApprovalType, child.Start);
      child.Connect(order, child.End);
      child.AddRecipients(order, DesignedProcess.User(worker));
      Configure(token, order, new[] { "Form ID" }, new object[] { formSid });
      child.Publish();
      var design = new DesignedProcess(token, marker);
      Task launch = design.AddTask("Launch", MultiProcessLaunchType, design.Start);
      design.Connect(launch, design.End);
      // A blank row among the rows launches no request.
      string workbook = TaskWorkbook(token, launch, Orders[0], Orders[1], new string[0], Orders[2]);
      Configure(token, launch, new[] { "ProcessSID", "RequestName", "FormReceivingData", "SampleSpreadsheetSID", "LaunchClient", "LaunchRequester",
          "SkipFirstRow", "Sheets", "Coordinates", "Question ID" },
        new object[] { child.Process.SID, "Order {Sheet1$|A1|A1} " + marker, order.SID, workbook, "1", "2", "Yes", "Sheet1$", "Sheet1$|B1|B1", amount });
      design.Publish();

      Instance instance = Engine.Start(token, design.Process, marker, out _);

      InstanceRecipientTask launched = RecipientTask(token, instance, launch);
      Assert.True(launched.TaskState == TaskState.Completed, Trace(token, instance, design));
      Assert.Equal("2", Stored(token, launched)["Number of requests launched"]);
      DataTable children = DemoTenant.Rows("SELECT INSTANCE_NAME, PARENT_IRT_GUID FROM INSTANCE WHERE PARENT_INSTANCE_GUID = @g ORDER BY INSTANCE_NAME",
        "@g", DbType.Guid, instance.SID);
      Assert.Equal(new[] { "Order Acme " + marker, "Order Globex " + marker }, children.Rows.Cast<DataRow>().Select(r => r[0] as string));
      var data = new InstanceTaskData.InstanceTaskDataService(token);
      Assert.Equal(new[] { "10", "20" }, children.Rows.Cast<DataRow>().Select(r => data.ListByRecipient(BaseObject.ParseGuid(r[1])).Single(d => d.DataSID == amount).Value));
    }
  }
}
