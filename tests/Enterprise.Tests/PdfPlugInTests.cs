using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Obvetro.ObjConversionService;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // The PDF plug-ins (PDFMerge, PDFGenerator) on the Aspose.Pdf stand-in (PDFsharp), run by
  // the engine through their templates as system tasks of a request after the worker's Review task; each
  // generated file is left in temp with its _meta and recorded in MongoDB (the stand-in of stubs/MongoServer).
  public class PdfPlugInTests
  {
    private const string PdfMergeType = "4f9b0e05-3b26-440b-b694-226dcfee3fda";
    private const string PdfGeneratorType = "33b1c35d-2cf3-4e5c-916c-260c421734ca";
    private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

    private static void Configure(Token token, Task task, params object[][] rows)
    {
      new TaskEngine(token).UpdateTaskConfig(task.SID, task.PlugInID, rows);
    }


    // Start -> Review (an Approval task of the worker) -> the system tasks given, one after the other -> End.
    private static DesignedProcess ReviewThen(Token token, string marker, ContactProfile worker, out Task review, params (string name, string type)[] steps)
    {
      var design = new DesignedProcess(token, marker);
      review = design.AddTask("Review", DesignedProcess.ApprovalType, design.Start);
      Task last = review;
      foreach (var step in steps)
      {
        last = design.AddTask(step.name, step.type, last);
        Engine.WhenCompleted(token, last);
      }
      design.Connect(last, design.End);
      design.AddRecipients(review, DesignedProcess.User(worker));
      new TaskEngine(token).UpdateTaskConfig(review.SID, review.PlugInID, new[] { new object[] { "Approval", "ApprovalComplete" }, new object[] { "Done", "No" } });
      return design;
    }

    // A file put in temp with its _meta, as an upload leaves it (AttachmentService.MakeMetaFile); its key.
    private static string Upload(Token token, string fileName, byte[] content)
    {
      var attachments = new Attachment.AttachmentService(token);
      string key = BaseObject.NewGuid();
      Directory.CreateDirectory(attachments.TempStoragePath);
      File.WriteAllBytes(Path.Combine(attachments.TempStoragePath, key), content);
      attachments.MakeMetaFile(Path.Combine(attachments.TempStoragePath, key), key, fileName);
      return key;
    }

    // The uploaded file made the task's own file (the task designer's upload: iapi.attachment).
    private static string TaskFile(Token token, Task task, string fileName, byte[] content)
    {
      return (string)new TaskEngine(token).ExecuteCoreServiceAction(new InstanceRecipientTask { BaseTask = task }, "iapi.attachment", Upload(token, fileName, content), "GET");
    }

    // The worker's answers on the Review task, each saved on its own as a form post saves it (a file answer
    // uploaded and moved into the request's data folder, TaskEngine.UpdateDataAttachment), a second apart so
    // that their creation times keep their order; then the task completed as MelreTix.Service CompleteTask does.
    private static void AnswerAndComplete(Token token, ContactProfile worker, Instance instance, Task review, params (string question, string text, string file, byte[] content)[] answers)
    {
      InstanceRecipientTask irt = new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance.SID).Single(t => t.TaskSID == review.SID);
      var engine = new TaskEngine(token);
      foreach (var a in answers)
      {
        var answer = new InstanceTaskData { Value = a.text, DataSID = a.question, Property = "Answer", Label = "Answer", DataType = DataType.String,
          ObjectType = "Form", InstanceRecipTaskSID = irt.SID, InstanceTaskSID = irt.InstanceTaskSID, TaskSID = review.SID, Ordinal = 1 };
        if (a.file != null)
        {
          answer.Value = Upload(token, a.file, a.content);
          answer.DataType = DataType.FileAttachment;
          engine.UpdateDataAttachment(answer, irt, instance.ID);
        }
        new InstanceTaskData.InstanceTaskDataService(token).Save(new List<InstanceTaskData> { answer });
        System.Threading.Thread.Sleep(1100);
      }
      Token signedIn = Engine.SignIn(worker);
      object posted = new StreamMessageConverter().ConvertStreamMessageToDictionary(new MemoryStream(Encoding.UTF8.GetBytes("[{\"approval\":\"Done\"}]")));
      var service = new InstanceRecipientTask.InstanceRecipientTaskService(signedIn);
      service.Open(service.Select(irt.SID).SID);
      new TaskEngine(signedIn).ExecTaskInEngine(service.Select(irt.SID), new[] { new object[] { "script_restpost", posted } }, TaskAction.Execute);
    }

    // The system task's run: its state, and the file it generated (in temp), with its _meta lines, its
    // MongoDB file record and the row holding it.
    private static InstanceRecipientTask Generated(Token token, Instance instance, string taskName, DesignedProcess design, out byte[] pdf,
      out Dictionary<string, string> meta, out Obvetro.Workflow.AppService.Files.FileRecord record, out InstanceTaskData row)
    {
      Task task = new Task.TaskService(token).List(design.Process.SID).Single(t => t.Name == taskName);
      InstanceRecipientTask irt = new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance.SID).Single(t => t.TaskSID == task.SID);
      row = new InstanceTaskData.InstanceTaskDataService(token).ListByRecipient(irt.SID).SingleOrDefault(d => d.Property == "GeneratedPDF");
      string path = Path.Combine(new Attachment.AttachmentService(token).TempStoragePath, row?.Value ?? "none");
      pdf = File.Exists(path) ? File.ReadAllBytes(path) : null;
      meta = File.Exists(path + "_meta") ? File.ReadAllLines(path + "_meta").ToDictionary(l => l.Split('|')[0], l => l.Split('|')[1]) : null;
      record = new Obvetro.Workflow.AppService.Files.Files(ConfigurationManager.AppSettings["mongo_connection"], token.DataID).GetBySid(row?.Value ?? "none");
      return irt;
    }

    private static string Trace(Token token, Instance instance, DesignedProcess d)
    {
      var names = new Task.TaskService(token).List(d.Process.SID).ToDictionary(t => t.SID, t => t.Name);
      return string.Join("; ", new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance.SID).Select(t => names[t.TaskSID] + "=" + t.TaskState + " "
        + string.Join(",", new InstanceTaskData.InstanceTaskDataService(token).ListByRecipient(t.SID).Select(x => x.Label + ":" + x.Value))));
    }

    // PDFMerge: the PDFs of two file answers of the Review task (FirstPDF, SecondPDF: "task;question")
    // merged into one, their pages in order, named from an answer ({Customer}); the file is in temp with its
    // _meta, its GeneratedPDF row on the task, and its MongoDB record owned by that row.
    [Fact]
    public void PdfMergeJoinsTheRequestsPdfAttachmentsInPageOrder()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("PdfMerge");
      ContactProfile worker = Engine.NewContact(token, marker.Replace("PdfMerge", "Worker"));
      string first = BaseObject.NewGuid(), second = BaseObject.NewGuid(), customer = BaseObject.NewGuid();
      DesignedProcess design = ReviewThen(token, marker, worker, out Task review, ("Merge", PdfMergeType));
      Task merge = new Task.TaskService(token).List(design.Process.SID).Single(t => t.Name == "Merge");
      Configure(token, merge, new object[] { "GeneratedFileName", "FirstPDF", "SecondPDF", "ParameterName", "PrefillType", "PrefillField", "TaskSID" },
        new object[] { "Orders {Customer}.pdf", review.SID + ";" + first, review.SID + ";" + second, "Customer", "Task Input", customer, review.SID });
      design.Publish();
      Instance instance = Engine.Start(token, design.Process, marker, out _);

      AnswerAndComplete(token, worker, instance, review, (customer, "Acme", null, null),
        (first, null, "first.pdf", Pages("A1", "A2")), (second, null, "second.pdf", Pages("B1")));

      InstanceRecipientTask merged = Generated(token, instance, "Merge", design, out byte[] pdf, out var meta, out var record, out InstanceTaskData row);
      Assert.True(merged.TaskState == TaskState.Completed && pdf != null, Trace(token, instance, design));
      Assert.Equal(new[] { "A1", "A2", "B1" }, PageTexts(pdf));
      Assert.Equal(new[] { "Orders Acme.pdf", "OrdersAcme.pdf", "application/pdf", pdf.Length.ToString() },
        new[] { meta["filename"], meta["formatted_filename"], meta["contenttype"], meta["length"] });
      Assert.Equal(new object[] { "Orders Acme.pdf", "application/pdf", (long)pdf.Length, "InstanceData", row.SID },
        new object[] { record.originalFilename, record.contentType, record.size, record.owners.Single().ownerType, record.owners.Single().ownerSid });
    }

    // PDFGenerator: the task's PDF form template filled from the Review task's answers: a text field, the
    // repeating group Item_1..Item_3 from the three answers to one question ("Item (multiple values)", in the
    // order given), and the signature field with the image of a file answer. One task flattens the form (no
    // fields left, their appearances drawn on the page), one keeps it editable (KeepEditable Yes: the values
    // in the fields); each file in temp with its _meta and its MongoDB record. A PDF Merge task after them joins
    // the two generated files (FirstPDF, SecondPDF: the PDF tasks, as GetPDFOptionsList offers them).
    [Fact]
    public void PdfGeneratorFillsTheFormTemplateFromAnswersFlattenedOrEditable()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("PdfForm");
      ContactProfile worker = Engine.NewContact(token, marker.Replace("PdfForm", "Worker"));
      string customer = BaseObject.NewGuid(), item = BaseObject.NewGuid(), signature = BaseObject.NewGuid();
      DesignedProcess design = ReviewThen(token, marker, worker, out Task review, ("Fill", PdfGeneratorType), ("Keep", PdfGeneratorType), ("Merge", PdfMergeType));
      List<Task> tasks = new Task.TaskService(token).List(design.Process.SID);
      foreach (Task task in tasks.Where(t => t.Name == "Fill" || t.Name == "Keep"))
      {
        string template = TaskFile(token, task, "order form.pdf", FormTemplate());
        Configure(token, task, new object[] { "PDFTemplateSID", "GeneratedFileName", "KeepEditable", "ParameterName", "PrefillType", "PrefillField", "TaskSID", "Description" },
          new object[] { template, task.Name + " {Customer}.pdf", task.Name == "Keep" ? "Yes" : "No", "Customer", "Task Input", customer, review.SID, null },
          new object[] { null, null, null, "Item (multiple values)", "Task Input", item, review.SID, null },
          new object[] { null, null, null, "Signature", "Task Input", signature, review.SID, null });
      }
      Configure(token, tasks.Single(t => t.Name == "Merge"), new object[] { "GeneratedFileName", "FirstPDF", "SecondPDF" },
        new object[] { "Both.pdf", tasks.Single(t => t.Name == "Fill").SID, tasks.Single(t => t.Name == "Keep").SID });
      design.Publish();
      Instance instance = Engine.Start(token, design.Process, marker, out _);

      AnswerAndComplete(token, worker, instance, review, (customer, "Acme", null, null), (item, "bolts", null, null), (item, "nuts", null, null),
        (item, "washers", null, null), (signature, null, "signature.png", Png(8, 4)));

      foreach (string name in new[] { "Fill", "Keep" })
      {
        InstanceRecipientTask irt = Generated(token, instance, name, design, out byte[] pdf, out var meta, out var record, out InstanceTaskData row);
        Assert.True(irt.TaskState == TaskState.Completed && pdf != null, Trace(token, instance, design));
        Assert.Equal(new[] { name + " Acme.pdf", "application/pdf", pdf.Length.ToString() }, new[] { meta["filename"], meta["contenttype"], meta["length"] });
        Assert.Equal(new object[] { name + " Acme.pdf", (long)pdf.Length, row.SID }, new object[] { record.originalFilename, record.size, record.owners.Single().ownerSid });
        string text = Text(pdf);
        Assert.Matches(@"/Subtype\s*/Image.*/Width 8\s*/Height 4", text);
        Dictionary<string, string> values = FieldValues(text);
        if (name == "Fill")
        {
          Assert.Empty(values);
          Assert.DoesNotMatch(@"/Subtype\s*/Widget", text);
          Assert.Equal(4, Regex.Matches(text, @"/FlatField\d+ Do").Count);
          Assert.Equal(new[] { "Acme", "bolts", "nuts", "washers" }, Regex.Split(text, @"\d+ 0 obj").Where(o => Regex.IsMatch(o, @"/Subtype\s*/Form"))
            .SelectMany(o => Regex.Matches(o, @"\((\w+)\) Tj").Cast<Match>().Select(m => m.Groups[1].Value)).OrderBy(v => v));
        }
        else
        {
          Assert.Equal(new[] { "Acme", "bolts", "nuts", "washers" }, new[] { "Customer", "Item_1", "Item_2", "Item_3" }.Select(f => values[f]));
        }
      }
      InstanceRecipientTask merged = Generated(token, instance, "Merge", design, out byte[] both, out var bothMeta, out _, out _);
      Assert.True(merged.TaskState == TaskState.Completed && both != null, Trace(token, instance, design));
      Assert.Equal(2, PageTexts(both).Length);
      Assert.Equal("Both.pdf", bothMeta["filename"]);
    }

    // ---- PDF files written and read here, byte by byte ----

    // A PDF file of the given objects (numbered from 1; object 1 is the catalog).
    private static byte[] Pdf(params string[] objects)
    {
      var text = new StringBuilder("%PDF-1.4\n");
      var offsets = new List<int>();
      for (int i = 0; i < objects.Length; i++)
      {
        offsets.Add(text.Length);
        text.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
      }
      int xref = text.Length;
      text.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
      offsets.ForEach(o => text.Append(o.ToString("D10")).Append(" 00000 n \n"));
      text.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
      return Latin1.GetBytes(text.ToString());
    }

    private static string Stream(string content)
    {
      return "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream";
    }

    // One page per text, the text drawn on it.
    private static byte[] Pages(params string[] texts)
    {
      var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Count " + texts.Length + " /Kids [" + string.Join(" ", texts.Select((t, i) => (4 + 2 * i) + " 0 R")) + "] >>",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
      for (int i = 0; i < texts.Length; i++)
      {
        objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
        objects.Add(Stream("BT /F1 24 Tf 72 700 Td (" + texts[i] + ") Tj ET"));
      }
      return Pdf(objects.ToArray());
    }

    // An order form: the text fields Customer and Item_1..Item_3 and the signature field Signature.
    private static byte[] FormTemplate()
    {
      string[] names = { "Customer", "Item_1", "Item_2", "Item_3", "Signature" };
      var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [6 0 R 7 0 R 8 0 R 9 0 R 10 0 R] /DR << /Font << /Helv 3 0 R >> >> /DA (/Helv 0 Tf 0 g) >> >>",
        "<< /Type /Pages /Count 1 /Kids [4 0 R] >>",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /Helv 3 0 R >> >> /Contents 5 0 R /Annots [6 0 R 7 0 R 8 0 R 9 0 R 10 0 R] >>",
        Stream("BT /Helv 18 Tf 72 740 Td (Order form) Tj ET") };
      for (int i = 0; i < names.Length; i++)
      {
        string rect = "[200 " + (680 - 40 * i) + " 450 " + (700 - 40 * i) + "]";
        objects.Add("<< /Type /Annot /Subtype /Widget /F 4 /P 4 0 R /Rect " + rect + " /T (" + names[i] + ") "
          + (names[i] == "Signature" ? "/FT /Sig" : "/FT /Tx /DA (/Helv 10 Tf 0 g)") + " >>");
      }
      return Pdf(objects.ToArray());
    }

    // A PNG image, width x height, of one colour.
    private static byte[] Png(int width, int height)
    {
      var raw = new MemoryStream();
      for (int y = 0; y < height; y++)
      {
        raw.WriteByte(0);
        for (int x = 0; x < width; x++) raw.Write(new byte[] { 20, 40, 160 }, 0, 3);
      }
      var zlib = new MemoryStream();
      zlib.Write(new byte[] { 0x78, 0x9C }, 0, 2);
      using (var deflate = new DeflateStream(zlib, CompressionMode.Compress, true)) deflate.Write(raw.ToArray(), 0, (int)raw.Length);
      uint a = 1, b = 0;
      foreach (byte x in raw.ToArray()) { a = (a + x) % 65521; b = (b + a) % 65521; }
      zlib.Write(BigEndian((b << 16) | a), 0, 4);
      var png = new MemoryStream();
      png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
      Chunk(png, "IHDR", BigEndian((uint)width).Concat(BigEndian((uint)height)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
      Chunk(png, "IDAT", zlib.ToArray());
      Chunk(png, "IEND", new byte[0]);
      return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
      byte[] typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
      uint crc = 0xFFFFFFFF;
      foreach (byte x in typed)
      {
        crc ^= x;
        for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
      }
      png.Write(BigEndian((uint)data.Length), 0, 4);
      png.Write(typed, 0, typed.Length);
      png.Write(BigEndian(crc ^ 0xFFFFFFFF), 0, 4);
    }

    private static byte[] BigEndian(uint v)
    {
      return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    }

    // The file's objects by number, each stream inflated where it is compressed (FlateDecode).
    private static Dictionary<int, string> Objects(byte[] pdf)
    {
      var objects = new Dictionary<int, string>();
      foreach (Match m in Regex.Matches(Latin1.GetString(pdf), @"(\d+) 0 obj(.*?)endobj", RegexOptions.Singleline))
      {
        string body = m.Groups[2].Value;
        Match s = Regex.Match(body, @"stream\r?\n(.*)\r?\nendstream", RegexOptions.Singleline);
        if (s.Success && body.Substring(0, s.Index).Contains("/FlateDecode"))
        {
          using (var inflate = new DeflateStream(new MemoryStream(Latin1.GetBytes(s.Groups[1].Value), 2, s.Groups[1].Length - 2), CompressionMode.Decompress))
          using (var plain = new MemoryStream())
          {
            inflate.CopyTo(plain);
            body = body.Substring(0, s.Index) + "stream\n" + Latin1.GetString(plain.ToArray()) + "\nendstream";
          }
        }
        objects[int.Parse(m.Groups[1].Value)] = body;
      }
      return objects;
    }

    private static string Text(byte[] pdf)
    {
      return string.Concat(Objects(pdf).Select(o => o.Key + " 0 obj" + o.Value + "endobj\n"));
    }

    // The text drawn on each page, pages in their order (the /Kids of the page tree's root).
    private static string[] PageTexts(byte[] pdf)
    {
      Dictionary<int, string> objects = Objects(pdf);
      string root = objects.Values.Single(o => Regex.IsMatch(o, @"/Type\s*/Pages") && !o.Contains("/Parent"));
      return Refs(Regex.Match(root, @"/Kids\s*\[([^\]]*)\]").Groups[1].Value)
        .Select(page => string.Concat(Refs(Regex.Match(objects[page], @"/Contents\s*(\[[^\]]*\]|\d+ 0 R)").Groups[1].Value)
          .Select(c => string.Concat(Regex.Matches(objects[c], @"\((\w+)\) Tj").Cast<Match>().Select(t => t.Groups[1].Value)))))
        .ToArray();
    }

    private static IEnumerable<int> Refs(string text)
    {
      return Regex.Matches(text, @"(\d+) 0 R").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value));
    }

    // The fields left in the file that have a value, name -> value.
    private static Dictionary<string, string> FieldValues(string text)
    {
      return Regex.Split(text, @"\d+ 0 obj").Select(o => new { name = Regex.Match(o, @"/T\s*\((\w+)\)"), value = Regex.Match(o, @"/V\s*\(([^)]*)\)") })
        .Where(f => f.name.Success && f.value.Success).ToDictionary(f => f.name.Groups[1].Value, f => f.value.Groups[1].Value);
    }
  }
}
