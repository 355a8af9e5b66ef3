using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using MimeKit;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // E7, notifications by e-mail: Obvetro.Workflow.AppService BaseService.SendEmail through System.Net.Mail to the demo tenant's
  // EmailServer/EmailPort (127.0.0.1:2525, seeded), the SMTP sink of scripts/hosts.sh (aiosmtpd), which
  // stores every message in the maildir .run/smtp/mail. The tenant is loaded behind the licence check
  // (DemoTenant); App.config's email_sync_send names "demo", so the send is synchronous and logged.
  internal static class SmtpSink
  {
    public static string MailDir
    {
      get
      {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Enterprise.sln")))
          dir = dir.Parent;
        Assert.True(dir != null, "repository root not found above " + AppDomain.CurrentDomain.BaseDirectory);
        return Path.Combine(dir.FullName, ".run", "smtp", "mail", "new");
      }
    }

    // The one message in the sink whose subject holds the marker, waiting a little for it.
    public static MimeMessage Find(string marker)
    {
      string dir = MailDir;
      Assert.True(Directory.Exists(dir), "no SMTP sink folder " + dir + ": run scripts/hosts.sh start (python3-aiosmtpd)");
      for (int i = 0; i < 40; i++)
      {
        List<MimeMessage> found = Directory.GetFiles(dir).Select(f => MimeMessage.Load(f)).Where(m => (m.Subject ?? "").Contains(marker)).ToList();
        if (found.Count > 0)
        {
          Assert.Single(found);
          return found[0];
        }
        Thread.Sleep(250);
      }
      throw new Xunit.Sdk.XunitException("no message with subject '" + marker + "' arrived in " + dir);
    }

    public static DataRow History(string subject)
    {
      DataTable rows = DemoTenant.Rows("SELECT EMAIL_TO, EMAIL_FROM, EMAIL_SUBJ, EMAIL_BODY, SUCCESS, ERROR_MESSAGE FROM EMAIL_HISTORY WHERE EMAIL_SUBJ = @s",
        "@s", DbType.String, subject);
      Assert.Equal(1, rows.Rows.Count);
      return rows.Rows[0];
    }
  }

  public class NotificationTests
  {
    private static ContactProfile NewContact(Token token, string name)
    {
      string user = name.Replace(" ", "");
      var contact = new ContactProfile(token)
        { UserName = user, NameFirst = name, NameLast = "Recipient", Email = user.ToLower() + "@example.test", Password = "x", PasswordConfirm = "x" };
      new Contact.ContactService(token).Insert(contact);
      return contact;
    }

    [Fact]
    public void SendEmailOfAServiceReachesTheSmtpSinkAndIsLoggedInEmailHistory()
    {
      Token token = DemoTenant.Token();
      DataInstance tenant = token.GetDataInstance();
      Assert.NotNull(tenant.License);
      Assert.Equal(new[] { "127.0.0.1", "2525" }, new[] { tenant.EmailServer, tenant.GetSystemSettingValue("EmailPort") });

      string subject = DemoTenant.Unique("Mail");
      string to = "someone." + subject.Split(' ')[1] + "@example.test";
      // The four-argument overload the engine uses (e.g. a contact's new password): asynchronous unless
      // the tenant is listed in email_sync_send; the From is the tenant's SystemEmail.
      new Contact.ContactService(token).SendEmail(EmailFormat.TEXT, to, subject, "Hello from the workflow engine.\r\nLine two.");

      MimeMessage message = SmtpSink.Find(subject);
      Assert.Equal(subject, message.Subject);
      Assert.Equal(new[] { to }, message.To.Mailboxes.Select(m => m.Address));
      Assert.Equal(tenant.SystemEmail, message.From.Mailboxes.Single().Address);
      Assert.Equal("Hello from the workflow engine.\nLine two.", message.TextBody.Replace("\r\n", "\n").TrimEnd());

      DataRow row = SmtpSink.History(subject);
      Assert.Equal(new object[] { to, tenant.SystemEmail, "True", DBNull.Value },
        new[] { row["EMAIL_TO"], row["EMAIL_FROM"], row["SUCCESS"], row["ERROR_MESSAGE"] });
    }

    // W3's password reset (ContactService.ResetPassword): the new password is stored and mailed with the text of
    // notifications.xml beside the program.
    [Fact]
    public void APasswordResetStoresANewPasswordAndMailsIt()
    {
      Token token = DemoTenant.Token();
      ContactProfile contact = NewContact(token, DemoTenant.Unique("Reset").Replace(" ", ""));
      string password = new Contact.ContactService(token).ResetPassword(contact);

      Assert.Equal(8, password.Length);
      Assert.NotNull(new Token.SecurityService().Authenticate(contact.UserName, password, "demo", AuthenticationType.Database));
      MimeMessage message = null;
      for (int i = 0; i < 40 && message == null; i++, Thread.Sleep(250))
        message = Directory.GetFiles(SmtpSink.MailDir).Select(f => MimeMessage.Load(f)).FirstOrDefault(m => m.To.Mailboxes.Any(a => a.Address == contact.Email));
      Assert.Equal("Your new password", message.Subject);
      Assert.Contains("as " + contact.UserName + " with the password " + password + ".", message.TextBody);
    }

    [Fact]
    public void ReminderOfARecipientTaskIsFormattedFromTheTaskNotificationAndMailedToTheRecipient()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Notify");
      ContactProfile recipient = NewContact(token, marker.Replace("Notify", "Person"));

      // A request of a process, with one open recipient task of the contact on the start task.
      var category = new Category(token) { Name = DemoTenant.Unique("Category") };
      new CategoryService(token).Insert(category);
      var process = new Process(token) { Name = DemoTenant.Unique("Process"), CategorySID = category.SID };
      new Process.ProcessService(token).Insert(process);
      process = new Process.ProcessService(token).Select(process.SID)[0]; // as stored, as InstanceService.Create copies it
      string instanceSid = DemoTenant.InsertInstance(token, process, marker);
      new Process.ProcessService(token).InsertInstanceCopy(process, instanceSid);
      new Contact.ContactService(token).InsertInstanceCopy(token.UserID, instanceSid, null); // the requester, as Create copies it
      Task start = new Task.TaskService(token).List(process.SID).Single(t => t.TaskQueueRank == TaskQueueRank.Initialization);
      start.SendEmail = true;
      start.EmailFormat = EmailFormat.TEXT;
      start.NotifySubj = "Task waiting " + marker;
      start.NotifyBody = "Please look at the request " + marker + ".";
      InstanceTask itask = new InstanceTask.InstanceTaskService(token).Insert(new InstanceTask
        { SID = BaseObject.NewGuid(), BaseTask = start, InstanceSID = instanceSid, TaskState = TaskState.Started, RecipientCnt = 1, RecipientReq = 1 });
      InstanceRecipientTask irt = new InstanceRecipientTask.InstanceRecipientTaskService(token).Insert(new InstanceRecipientTask
        { SID = BaseObject.NewGuid(), InstanceTaskSID = itask.SID, InstanceSID = instanceSid, UserSID = recipient.SID, TaskState = TaskState.Started, BaseTask = start });

      // The reminder job: NotificationFormatter formats the task's subject and body, BaseService.SendEmail sends.
      Assert.NotNull(new InstanceRecipientTask.InstanceRecipientTaskService(token).SendReminder(irt));

      MimeMessage message = SmtpSink.Find(marker);
      Assert.Equal("Reminder: Task waiting " + marker, message.Subject);
      Assert.Equal(new[] { recipient.Email }, message.To.Mailboxes.Select(m => m.Address));
      Assert.Contains("Please look at the request " + marker + ".", message.TextBody);

      DataRow row = SmtpSink.History(message.Subject);
      Assert.Equal(new object[] { recipient.Email, "True", DBNull.Value }, new[] { row["EMAIL_TO"], row["SUCCESS"], row["ERROR_MESSAGE"] });
      Assert.Contains("Please look at the request " + marker + ".", (string)row["EMAIL_BODY"]);

      // The assignment mail's Format, which also renders the body with attachments as links, leaves the task's attachments as configured.
      Instance instance = new Instance.InstanceService(token).Select(instanceSid);
      var formatter = new NotificationFormatter(new TaskEngine(token), token);
      formatter.Format(out _, out _, out _, out _, start, instance, null, irt, null);
      Assert.False(start.AttachmentsAsLinks);

      // In a plain-text mail a task link with its own text (the placeholder's fourth part) stays the link.
      start.NotifyBody = "Open <pf prefill=\"Task_Input|TaskLink|" + start.SID + "|the task\" />";
      formatter.Format(out _, out string body, out _, start, instance, null, irt, null, out _, out _);
      Assert.Contains("/recipienttask/", body);
      // Without a recipient task, a placeholder before a Current Task one on the same line is filled; the Current Task one stays.
      start.NotifyBody = "<pf prefill=\"Request|Name\" /> for <pf prefill=\"Current Task|Name\" />";
      formatter.Format(out _, out body, out _, start, instance, null, null, null, out _, out _);
      Assert.Equal(instance.Name + " for <pf prefill=\"Current Task|Name\" />", body);

      // The task's own attachment (its row, and its file where the task's files are kept) goes with the mail, though
      // neither subject nor body holds a placeholder.
      var files = new Attachment.AttachmentService(token);
      var file = new Attachment { SID = BaseObject.NewGuid(), OwnerSID = start.SID, OwnerType = "task", Name = "terms.txt" };
      files.Insert(file);
      string folder = files.StoragePathCombine(files.AttachmentsBasePath, token.DataID, "process", start.ProcessID, "task", start.SID);
      Directory.CreateDirectory(folder);
      File.WriteAllText(Path.Combine(folder, file.SID), "terms");
      start.NotifyBody = "Please look at the request.";
      start.NotifyAttachmentSIDs = file.SID;
      formatter.Format(out _, out _, out object attachments, start, instance, null, irt, null, out _, out _);
      Assert.NotNull(attachments);
    }
  }
}
