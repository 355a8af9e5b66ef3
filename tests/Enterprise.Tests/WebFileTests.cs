using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // Web service jobs W14 (comments on a request) and W15 (files of a request) over HTTP.
  public class WebFileTests : IClassFixture<WebService>
  {
    // A started request of a published process whose one approval task waits for a new user.
    private static Instance Request(Token token, string name, out Task approve)
    {
      var design = new DesignedProcess(token, name);
      approve = design.AddTask("Approve", DesignedProcess.ApprovalType, design.Start);
      design.Connect(approve, design.End);
      design.AddRecipients(approve, DesignedProcess.User(WebServiceTests.NewUser(token, DemoTenant.Unique("Approver"))));
      design.Publish();
      return Engine.Start(token, design.Process, name, out InstanceRecipientTaskList next);
    }

    private static object[][] Rows(params object[] keyValues)
    {
      return Enumerable.Range(0, keyValues.Length / 2).Select(i => new[] { keyValues[2 * i], keyValues[2 * i + 1] }).ToArray();
    }

    private static JToken Comment(Caller caller, string list, Instance instance, string subject)
    {
      return ((JArray)caller.Get(list + "/instance/" + instance.SID).Json["Items"]).SingleOrDefault(c => c["Subject"].ToString() == subject);
    }

    [Fact]
    public void W14_Comments()
    {
      Token token = DemoTenant.Token();
      Caller admin = WebServiceTests.Admin(token);
      Instance instance = Request(token, DemoTenant.Unique("Commented"), out _);
      ContactProfile reader = WebServiceTests.NewUser(token, DemoTenant.Unique("Reader"));
      var readerCaller = new Caller();
      readerCaller.SignIn(reader.UserName, WebServiceTests.Password);
      Caller other = WebServiceTests.Plain(token);
      string plain = DemoTenant.Unique("Plain"), mailed = DemoTenant.Unique("Mailed"), secret = DemoTenant.Unique("Private");

      // Add a comment, and a reply to it in its thread: the reply is nested under it.
      JToken first = admin.Get("comments/add/" + instance.SID + "/", "subj", plain, "message", "first", "response", "", "thread", "").Json["Items"].Single();
      JToken tree = admin.Get("comments/add/" + instance.SID + "/", "subj", plain + " reply", "message", "reply", "response", first["SID"].ToString(), "thread", first["SID"].ToString()).Json;
      Assert.Equal(2, (int)tree["TotalItemCnt"]);
      Assert.Equal(plain + " reply", tree["Items"].Single()["SubComments"].Single()["Subject"].ToString());

      // A comment mailed to its recipient: the recipient's row, and the mail in the sink.
      admin.Post("comments/post", Rows("instance_sid", instance.SID, "subject", mailed, "message", "for the reader", "send_email", true,
        "has_recipients", true, "make_private", false, "email_recips", new[] { reader.SID }));
      Assert.Equal(reader.SID, Comment(admin, "comments", instance, mailed)["Recipients"].Single()["SID"].ToString());
      MimeKit.MimeMessage mail = SmtpSink.Find(mailed);
      Assert.Equal(reader.Email, mail.To.Mailboxes.Single().Address);
      Assert.Contains("for the reader", mail.TextBody);

      // A private comment: its recipient reads it, another user does not see it.
      admin.Post("comments/post", Rows("instance_sid", instance.SID, "subject", secret, "message", "only the reader", "send_email", false,
        "has_recipients", true, "make_private", true, "email_recips", new[] { reader.SID }));
      Assert.Equal("only the reader", Comment(readerCaller, "comments", instance, secret)["Message"].ToString());
      Assert.Null(Comment(other, "comments", instance, secret));
      Assert.NotNull(Comment(other, "comments", instance, mailed));

      // Edit: its commenter may (CanEdit), the reader may not; the change is listed.
      Assert.True((bool)Comment(admin, "comments", instance, mailed)["CanEdit"]);
      Assert.False((bool)Comment(readerCaller, "comments", instance, mailed)["CanEdit"]);
      string sid = Comment(admin, "comments", instance, mailed)["SID"].ToString();
      Assert.Equal(1, (int)admin.Post("comments/update/post", Rows("SID", sid, "Message", "edited", "subject", mailed + " edited")).Json);
      Assert.Equal("edited", Comment(admin, "allcomments", instance, mailed + " edited")["Message"].ToString());

      // Delete: no longer listed, the row kept as deleted.
      Assert.DoesNotContain(admin.Get("comments/delete/" + sid + "/" + instance.SID).Json["Items"], c => c["SID"].ToString() == sid);
      Assert.Null(Comment(admin, "comments", instance, mailed + " edited"));
      Assert.NotEqual(DBNull.Value, DemoTenant.Rows("SELECT DELETED_DATE FROM INSTANCE_COMMENT WHERE INSTANCE_COMMENT_GUID = @g", "@g", DbType.Guid, sid).Rows[0][0]);
    }

    // Upload: a key; the upload handler stores the body in the temp folder under it; the upload call, unsigned
    // (only oauth_token), records the file's metadata beside it. The file's key.
    internal static string Upload(Caller caller, string temp, string name, byte[] content)
    {
      string key = caller.Get("files/key").Text;
      Directory.CreateDirectory(temp);
      File.WriteAllBytes(Path.Combine(temp, key), content);
      string rows = Newtonsoft.Json.JsonConvert.SerializeObject(Rows("key", key, "filepath", name, "contenttype", "text/plain", "length", content.Length.ToString(), "temppath", ""));
      Assert.Equal("\"true\"", Encoding.UTF8.GetString(Raw("POST", "files/upload", rows, "application/json", "oauth_token", caller.Token).Item2));
      return key;
    }

    // An HTTP call carrying only the given query (no OAuth signature): status, bytes and headers.
    private static Tuple<int, byte[], WebHeaderCollection> Raw(string method, string path, string body, string contentType, params string[] query)
    {
      string url = ConfigurationManager.AppSettings["service_address"] + "json/" + path + "?"
        + string.Join("&", Enumerable.Range(0, query.Length / 2).Select(i => query[2 * i] + "=" + Uri.EscapeDataString(query[2 * i + 1])));
      return Caller.Call(method, url, body, contentType);
    }

    private static string Error(Tuple<int, byte[], WebHeaderCollection> reply)
    {
      return JObject.Parse(Encoding.UTF8.GetString(reply.Item2))["errorMessage"].ToString();
    }

    [Fact]
    public void W15_Files()
    {
      Token token = DemoTenant.Token();
      Caller admin = WebServiceTests.Admin(token);
      Instance instance = Request(token, DemoTenant.Unique("Filed"), out Task approve);
      var attachments = new Attachment.AttachmentService(token);
      string temp = attachments.TempStoragePath;
      // The bytes: every ASCII value (the signed caller reads replies as text), and the file's name.
      byte[] content = Enumerable.Range(0, 128).Select(i => (byte)i).Concat(Encoding.ASCII.GetBytes(DemoTenant.Unique("content"))).ToArray();
      string name = DemoTenant.Unique("report").Replace(" ", "_") + ".txt";
      string text = Encoding.ASCII.GetString(content);

      // Upload (Upload); refused: a key outside the temp folder, no token, an unknown token.
      Func<string> upload = () => Upload(admin, temp, name, content);
      string first = upload();
      Assert.Equal(new[] { "key|" + first, "filepath|" + name, "contenttype|text/plain", "length|" + content.Length, "filename|" + name, "formatted_filename|" + name },
        File.ReadAllLines(Path.Combine(temp, first + "_meta")));
      Assert.Equal("Invalid file key", Error(Raw("POST", "files/upload", Newtonsoft.Json.JsonConvert.SerializeObject(Rows("key", "../escaped", "filepath", name, "temppath", "")),
        "application/json", "oauth_token", admin.Token)));
      Assert.Equal("No token provided", Error(Raw("POST", "files/upload", "[]", "application/json")));
      Assert.StartsWith("Invalid token access attempted.", Error(Raw("POST", "files/upload", "[]", "application/json", "oauth_token", Guid.NewGuid().ToString("N"))));

      // Verify it for the request: its metadata, and its file record (MongoDB) owned by the request; streamed from temp.
      JArray verified = (JArray)admin.Get("files/verify/", "file_key", first, "moveto", "", "owner_type", "Instance", "owner_sid", instance.SID).Json;
      Assert.Contains(verified, row => row[0].ToString() == "formatted_filename" && row[1].ToString() == name);
      var files = new Obvetro.Workflow.AppService.Files.Files(ConfigurationManager.AppSettings["mongo_connection"], token.DataID);
      Obvetro.Workflow.AppService.Files.FileRecord record = files.GetBySid(first);
      Assert.Equal(new object[] { name, "text/plain", (long)content.Length, "Instance", instance.SID },
        new object[] { record.originalFilename, record.contentType, record.size, record.owners.Single().ownerType, record.owners.Single().ownerSid });
      Assert.Equal(text, admin.Get("files/stream/", "owner_sid", instance.SID, "owner_type", "instance", "object_sid", first, "object_type", "data", "file_id", first).Body);

      // Attached to a comment: moved into the request's comment folder, listed with the comment, streamed from there.
      string subject = DemoTenant.Unique("Attached");
      admin.Post("comments/post", Rows("instance_sid", instance.SID, "subject", subject, "message", "see file", "send_email", false,
        "has_recipients", false, "make_private", false, "attachment", new[] { first }));
      string folder = new Instance.InstanceService(token).GetInstanceAttachmentPath(instance.ID, "comment");
      Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, first)));
      Assert.False(File.Exists(Path.Combine(temp, first)));
      JToken comment = Comment(admin, "comments", instance, subject);
      Assert.Equal(new[] { name, first }, new[] { comment["Attachments"].Single()["AttachmentName"].ToString(), comment["Attachments"].Single()["AttachmentSID"].ToString() });
      Assert.Equal(text, admin.Get("files/stream/", "owner_sid", instance.SID, "owner_type", "instance", "object_sid", first, "object_type", "comment", "file_id", "").Body);

      // The no-security link (image tags of the request's pages): the same bytes with nothing but the tenant.
      Tuple<int, byte[], WebHeaderCollection> open = Raw("GET", "files/stream-open/", null, null, "owner_sid", instance.SID, "owner_type", "instance",
        "object_sid", first, "object_type", "comment", "file_id", "", "di", "demo");
      // Served with a content type override set for its extension (appSetting mime_ext_overrides).
      Assert.Equal(200, open.Item1);
      Assert.Equal(content, open.Item2);
      Assert.Equal("attachment; filename=\"" + name + "\"", open.Item3["Content-Disposition"]);

      // A file answer of the request's task, moved into the request's data folder as a form post saves it
      // (TaskEngine.UpdateDataAttachment): listed as the request's file and streamed from there.
      string second = upload();
      admin.Get("files/verify/", "file_key", second, "moveto", "", "owner_type", "Instance", "owner_sid", instance.SID);
      InstanceRecipientTask irt = new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance.SID).Single(t => t.TaskSID == approve.SID);
      var answer = new InstanceTaskData { Value = second, DataSID = BaseObject.NewGuid(), DataID = "7", Property = "Form Data", Label = "Report", DataType = DataType.FileAttachment,
        ObjectType = "Form", ObjectSID = approve.SID, InstanceRecipTaskSID = irt.SID, InstanceTaskSID = irt.InstanceTaskSID, TaskSID = approve.SID, Ordinal = 1 };
      new TaskEngine(token).UpdateDataAttachment(answer, irt, instance.ID);
      new InstanceTaskData.InstanceTaskDataService(token).Save(new List<InstanceTaskData> { answer });
      JToken listed = admin.Get("files/instance/" + instance.SID + "/list").Json.Single();
      string data = new Instance.InstanceService(token).GetInstanceAttachmentPath(instance.ID, "data");
      Assert.Equal(new[] { second, name, "Report", approve.SID, Path.Combine(data, second) },
        new[] { "FileKey", "FileName", "QuestionLabel", "TaskSID", "FilePath" }.Select(k => listed[k].ToString()));
      Assert.Equal(text, admin.Get("files/stream/", "owner_sid", instance.SID, "owner_type", "instance", "object_sid", answer.SID, "object_type", "data", "file_id", second).Body);

      // Its external link (unsigned: only oauth_token), as the Remedy plug-in makes it with the tenant's
      // FileAccessToken (an attachment-level token), opens it; a guest's token is refused, as is an unknown token.
      Func<string, Tuple<int, byte[], WebHeaderCollection>> external = linkToken => Raw("GET", "files/streamexternal/", null, null,
        "owner_sid", instance.SID, "object_sid", answer.SID, "oauth_token", linkToken);
      Assert.Equal(content, external((string)new TaskEngine(token).GetDataInstanceSetting("FileAccessToken")).Item2);
      Assert.Equal("You do not have access to this file.", Error(external(new OAuthService().GenerateRestrictedAccessToken(token.DataID, token.UserID, new[] { Obvetro.Common.Constants.EndpointAccess.GUEST_ENDPOINT }))));
      Assert.StartsWith("Invalid token access attempted.", Error(external(Guid.NewGuid().ToString("N"))));

      // Verified with a place to move it to: moved into that folder (attachments_path) of the tenant; a key or a
      // place outside their folders is refused.
      string third = upload();
      Assert.Equal("Invalid file key", admin.Get("files/verify/", "file_key", "../" + third, "moveto", "", "owner_type", "ignore", "owner_sid", "").Error);
      Assert.Equal("Invalid location", admin.Get("files/verify/", "file_key", third, "moveto", "../escaped", "owner_type", "ignore", "owner_sid", "").Error);
      JArray moved = (JArray)admin.Get("files/verify/", "file_key", third, "moveto", "attachments", "owner_type", "Instance", "owner_sid", instance.SID).Json;
      Assert.Equal(new[] { "location", "attachments/demo/" + name }, moved[0].Select(v => v.ToString()));
      Assert.Equal(content, File.ReadAllBytes(Path.Combine(attachments.AttachmentsBasePath, "demo", name)));
      Assert.False(File.Exists(Path.Combine(temp, third)) || File.Exists(Path.Combine(temp, third + "_meta")));
    }
  }
}
