/*
 * Integration tests that run EmailMonitorService against a local mail server. Each test builds a
 * process and a monitor tied to that process's initialization task, then seeds the mailbox over
 * IMAP and calls ProcessAllEmails. They check three things: the request rows in INSTANCE, the
 * stored mail fields and attachment, and the flags left in the mailbox. Mailbox must run after
 * NewMonitor and before ProcessAllEmails, and MailboxState reads back the same two folders that
 * Mailbox empties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // The e-mail monitor (P2) on the Dovecot of scripts/hosts.sh: user monitor / monitor, IMAP on
  // 127.0.0.1:1143, POP3 on 127.0.0.1:1110; the demo tenant behind the licence check (DemoTenant).
  public class EmailMonitorTests
  {
    /// <summary>
    /// Done is both the folder that Mailbox creates and the DestinationFolder passed in the Move
    /// case, so the "Processed: Seen" expectation relies on the two matching.
    /// </summary>
    private const string Host = "127.0.0.1", User = "monitor", Password = "monitor", Done = "Processed";

    /// <summary>
    /// Connects on the IMAP port without TLS and signs in; callers dispose the returned client.
    /// </summary>
    private static ImapClient Imap()
    {
      var client = new ImapClient();
      client.Connect(Host, 1143, SecureSocketOptions.None);
      client.Authenticate(User, Password);
      return client;
    }

    // Empties INBOX and the folder Processed (made when missing), then appends the message to INBOX.
    private static void Mailbox(MimeMessage message)
    {
      using (ImapClient client = Imap())
      {
        // Processed is created under the first personal namespace as a folder that can hold
        // messages, so a Move has somewhere to go.
        IMailFolder root = client.GetFolder(client.PersonalNamespaces[0]);
        if (!root.GetSubfolders().Any(f => f.Name == Done))
          root.Create(Done, true);
        foreach (IMailFolder folder in new[] { client.Inbox, client.GetFolder(Done) })
        {
          folder.Open(FolderAccess.ReadWrite);
          if (folder.Count > 0)
          {
            // Messages are removed by flagging them all Deleted and expunging; the Count check
            // avoids searching an empty folder.
            folder.AddFlags(folder.Search(MailKit.Search.SearchQuery.All), MessageFlags.Deleted, true);
            folder.Expunge();
          }
        }
        if (message != null)
          client.Inbox.Append(message);
        client.Disconnect(true);
      }
    }

    // Flags of the messages in each folder, e.g. "INBOX: Seen" or "INBOX: None"; empty folders are left out.
    private static string[] MailboxState()
    {
      using (ImapClient client = Imap())
      {
        var state = new List<string>();
        foreach (IMailFolder folder in new[] { client.Inbox, client.GetFolder(Done) })
        {
          folder.Open(FolderAccess.ReadOnly);
          if (folder.Count > 0)
            state.AddRange(folder.Fetch(0, -1, MessageSummaryItems.Flags).Select(m => folder.FullName + ": " + (m.Flags & ~MessageFlags.Recent)));
        }
        client.Disconnect(true);
        return state.ToArray();
      }
    }

    // The system token as the e-mail monitor service (Obvetro.Workflow.EmailMonitor) takes it for the tenant: on the tenant's first
    // load it adds the system account, the requester of the requests it starts, when missing.
    private static Token SystemToken()
    {
      // Clearing HasSystemAcount on the tenant data lets the token request re-add the system
      // account if it is missing.
      DemoTenant.Token().GetDataInstance().HasSystemAcount = false;
      return Token.SecurityService.SystemToken("demo");
    }

    private static MimeMessage Mail(string subject)
    {
      var body = new BodyBuilder { TextBody = "Please ship order 42." };
      body.Attachments.Add("order.txt", System.Text.Encoding.UTF8.GetBytes("42 widgets"));
      // The +02:00 offset makes 07:08:09 local equal 05:08:09 UTC, which is the Date value the
      // test later expects from the stored mail data.
      var message = new MimeMessage { Subject = subject, Date = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(2)), Body = body.ToMessageBody() };
      message.From.Add(new MailboxAddress("Alice", "alice@example.org"));
      message.To.Add(new MailboxAddress("Orders", "monitor@example.org"));
      return message;
    }

    private static EmailMonitor NewMonitor(Token token, string protocol, string action, string destination)
    {
      var category = new Category(token) { Name = DemoTenant.Unique("Category") };
      new CategoryService(token).Insert(category);
      var process = new Process(token) { Name = DemoTenant.Unique("Mail process"), CategorySID = category.SID };
      new Process.ProcessService(token).Insert(process); // with its Start and End tasks
      // The initialization task becomes TaskForData, the task under which the monitor stores the
      // mail fields.
      Task start = new Task.TaskService(token).List(process.SID).Single(t => t.TaskQueueRank == TaskQueueRank.Initialization);

      var service = new EmailMonitorService(token);
      var monitor = new EmailMonitor
      {
        Name = DemoTenant.Unique("Monitor"), Active = "Yes", MailServerURL = Host, MailServerPort = protocol == "POP3" ? "1110" : "1143",
        LoginName = User, LoginPassword = Password, Protocol = protocol, UseSSL = "No", Folder = "INBOX",
        DestinationFolder = destination, AfterProcessAction = action, ProcessSID = process.SID, TaskForData = start.SID,
      };
      service.Insert(monitor);
      return service.Select(monitor.SID); // as the e-mail monitor service reads it: password decrypted
    }

    private static DataTable Requests(EmailMonitor monitor)
    {
      // Requests a monitor starts are found by PARENT_INSTANCE_GUID equal to the monitor's SID.
      return DemoTenant.Rows("SELECT INSTANCE_GUID, INSTANCE_ID, PROCESS_GUID, PARENT_IRT_GUID FROM INSTANCE WHERE PARENT_INSTANCE_GUID = @m",
        "@m", DbType.Guid, monitor.SID);
    }

    /// <summary>
    /// The last argument is the single expected mailbox-state line; null means both folders end up
    /// empty, as after Delete.
    /// </summary>
    [Theory]
    [InlineData("IMAP", "Mark as read", "INBOX: Seen")]
    [InlineData("IMAP", "Move", "Processed: Seen")]
    [InlineData("IMAP", "Delete", null)]
    [InlineData("POP3", "Delete", null)]
    public void ANewMailStartsOneRequestWithItsDataAndAttachmentThenGetsTheAfterProcessAction(string protocol, string action, string after)
    {
      Token token = SystemToken();
      EmailMonitor monitor = NewMonitor(token, protocol, action, Done);
      string subject = DemoTenant.Unique("Order");
      Mailbox(Mail(subject));
      var service = new EmailMonitorService(token);

      // ProcessAllEmails returns the number of mails handled; the one seeded mail gives 1.
      Assert.Equal(1, service.ProcessAllEmails(monitor));

      DataRow request = Requests(monitor).Rows.Cast<DataRow>().Single();
      string instanceSid = BaseObject.ParseGuid(request["INSTANCE_GUID"]), dataIrt = BaseObject.ParseGuid(request["PARENT_IRT_GUID"]);
      Assert.Equal(monitor.ProcessSID, BaseObject.ParseGuid(request["PROCESS_GUID"]));
      // The engine finds the mail's data where a task of the request reads its parent's data.
      Assert.Equal(dataIrt, new TaskEngine(token).GetParentTaskIfApplicable(instanceSid, monitor.TaskForData, null));
      Dictionary<string, InstanceTaskData> data = new InstanceTaskData.InstanceTaskDataService(token).ListByRecipient(dataIrt).ToDictionary(d => d.Property);
      Assert.Equal(new[] { "Subject", "From", "Date", "Body", "Attachments" }, data.Keys);
      Assert.Equal(new[] { subject, "\"Alice\" <alice@example.org>", "2024-05-06 05:08:09", "Please ship order 42.", "order.txt" },
        data.Values.Select(d => d.Value.Trim()));
      Assert.All(data.Values, d => Assert.Equal(monitor.TaskForData, d.ObjectSID));
      // The attachment file lives in the request's "data" attachment directory under the name
      // stored in MetaValue2.
      string file = Path.Combine(new Instance.InstanceService(token).GetInstanceAttachmentPath(Convert.ToInt32(request["INSTANCE_ID"]), "data"), data["Attachments"].MetaValue2);
      Assert.Equal("42 widgets", File.ReadAllText(file));
      // The request is also listed with its data (through the completed recipient task).
      Assert.Contains(new InstanceTaskData.InstanceTaskDataService(token).List(instanceSid), d => d.Property == "Subject" && d.Value == subject);

      Assert.Equal(after == null ? new string[0] : new[] { after }, MailboxState());
      // The check date must have been written during this run, which is taken to mean within the
      // last five minutes.
      Assert.True(service.Select(monitor.SID).LaskCheckDate > DateTime.UtcNow.AddMinutes(-5));

      // A second pass must handle nothing and start no further request, whether the mail was
      // marked read, moved or deleted.
      Assert.Equal(0, service.ProcessAllEmails(monitor));
      Assert.Equal(1, Requests(monitor).Rows.Count);
    }

    [Fact]
    public void MovingToAMissingFolderFailsBeforeAnyRequestStarts()
    {
      Token token = SystemToken();
      EmailMonitor monitor = NewMonitor(token, "IMAP", "Move", "No such folder");
      Mailbox(Mail(DemoTenant.Unique("Order")));

      // A Move to a folder that does not exist must throw before any request row is written,
      // leaving the mail unread in INBOX.
      Assert.ThrowsAny<Exception>(() => new EmailMonitorService(token).ProcessAllEmails(monitor));
      Assert.Equal(0, Requests(monitor).Rows.Count);
      Assert.Equal(new[] { "INBOX: None" }, MailboxState());
    }
  }
}
