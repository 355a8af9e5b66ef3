/*
 * Exposes process-design operations over WCF: XML export and import of processes, copying,
 * versioning, creating, updating, saving and deleting them, adding and removing process
 * attachments, and building value/label arrays for select lists and form-question data. Each
 * public method builds its own Obvetro application service from the shared _userToken, so every
 * call runs under the caller's token, and no other state is kept between calls. Uploaded files are
 * read from the service's TempStoragePath together with a sibling "<name>_meta" file.
 * ImportProcess and SaveProcessAttachment both resolve the client-supplied name against that
 * folder and check it with IsPathInFolder before touching it. Lookups that may receive a process,
 * instance or task identifier go through GetProcessFromID, which returns null when nothing
 * resolves.
 */
namespace MelreTix.Service
{
    using global::MelreTix.Service.Contracts;
    using Obvetro.Workflow.AppService;
    using ProcessFilterType = Obvetro.Workflow.AppService.ProcessFilterType;

    using Question = Contracts.Question;
    using QuestionChoice = Contracts.QuestionChoice;
    using QuestionLineItemColumn = Contracts.QuestionLineItemColumn;
    using Process = Contracts.Process;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Activation;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Web;
    using System.Xml.Serialization;
    using System.Runtime.Serialization.Json;
    using System.ServiceModel.Dispatcher;

    using Obvetro.Workflow.AppService;
    using Obvetro.Common;
    using Attachment = Obvetro.Workflow.AppService.Attachment;
    using MelreTix.Service.Exceptions;
    using PermissionType = Obvetro.Workflow.AppService.PermissionType;
    using ObjectType = Obvetro.Workflow.AppService.ObjectType;
    using PublishStatus = Obvetro.Workflow.AppService.PublishStatus;

    public partial class ObvetroService
    {   
        /// <summary>
        /// Export an Obvetro Process object in XML format
        /// </summary>
        /// <param name="sid">Process object SID</param>
        public Stream ExportProcess(string sid)
        {
            // SelectDetailForExport loads the process with the detail needed for export, and the
            // runtime type of the result drives the serializer below.
            Obvetro.Workflow.AppService.Process p = new Obvetro.Workflow.AppService.Process.ProcessService(_userToken).SelectDetailForExport(sid);

            // The serializer is built from p.GetType() rather than the declared type, so the
            // members of the object's actual runtime type are written.
            XmlSerializer serializer = new XmlSerializer(p.GetType());
            MemoryStream stream = new MemoryStream();
            serializer.Serialize(stream, p);
            // The stream is rewound because Serialize leaves the position at the end, and WCF
            // would otherwise send an empty body.
            stream.Position = 0;


            HttpResponseMessageProperty responseProperty = new HttpResponseMessageProperty();
            // The download name comes from the process name, with spaces turned into underscores,
            // slashes and backslashes turned into hyphens, and ".ipml" appended. For example, "HR
            // Onboarding/v2" becomes "HR_Onboarding-v2.ipml", and all other characters are kept as
            // they are.
            responseProperty.Headers.Add("Content-Disposition", "attachment; filename=\"" + p.Name.Replace(" ", "_").Replace("/", "-").Replace("\\", "-") + ".ipml\"");
            responseProperty.Headers.Add("Content-Type", "application/xml");
            // The headers travel on the current operation's outgoing message properties, so this
            // method only works while a WCF operation context is active.
            OperationContext.Current.OutgoingMessageProperties.Add(HttpResponseMessageProperty.Name, responseProperty);

            return stream;
        }

        /// <summary>
        /// Save the XML process at the location contained in the "importFile" property, import the data, then return the resulting Process SID
        /// </summary>
        public string ImportProcess(object[][] importData)
        {
            // importData is an array of [key, value] pairs. ToDictionary throws on a duplicate or
            // null key, and each key read below throws KeyNotFoundException if the client left it
            // out.
            Dictionary<string, object> import_parms = importData.ToDictionary(c => c[0] as string, c => c[1]);
            string importFile = import_parms["importFile"] as string;
            string CategorySID = import_parms["CategorySID"] as string;
            string processName = import_parms["ProcessName"] as string;
            // Convert.ToBoolean accepts a boolean or the strings "True"/"False" in any case, and
            // treats null as false.
            bool createLocalIds = Convert.ToBoolean(import_parms["CreateLocalIds"]);

            Obvetro.Workflow.AppService.Process.ProcessService service = new Obvetro.Workflow.AppService.Process.ProcessService(_userToken);
            // Path.Combine returns importFile unchanged when it is absolute, and IsPathInFolder
            // resolves ".." segments, so any name that lands outside temp storage is rejected
            // before any file access.
            string localFile = System.IO.Path.Combine(service.TempStoragePath, importFile);
            if (!IsPathInFolder(service.TempStoragePath, localFile))
            {
                throw new ArgumentException("The import file name is not valid.", "importFile");
            }
            string processSid = string.Empty;

            Obvetro.Workflow.AppService.Process importProcess = null;

            try
            {
                // When the file does not exist, nothing is imported and the empty processSid is
                // returned. The deletes below still run, and File.Delete does not throw for a
                // missing file.
                if (File.Exists(localFile))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(Obvetro.Workflow.AppService.Process));
                    StreamReader sr = new StreamReader(localFile);

                    importProcess = serializer.Deserialize(sr) as Obvetro.Workflow.AppService.Process;

                    // Import receives the target category, the new process name and the
                    // createLocalIds flag, and the SID of the process it creates becomes the
                    // return value.
                    processSid = service.Import(importProcess, CategorySID, processName, createLocalIds).SID;
                    // The reader must be closed before File.Delete below, because an open handle
                    // would make the delete fail on Windows.
                    sr.Close();
                    sr.Dispose();
                }

                // The upload and its "_meta" companion are removed only after a successful import.
                // If deserialization or Import throws, control leaves before these lines and both
                // files stay in temp storage.
                File.Delete(localFile);
                File.Delete(localFile + "_meta");
            }
            catch (Exception ex) {
                throw ex;
            }

            return processSid;
        }

        /// <summary>
        /// Create and save a copy of the process specified
        /// </summary>
        /// <returns>SID of the created object</returns>
        public string CopyProcess(string sid)
        {
            Obvetro.Workflow.AppService.Process.ProcessService service = new Obvetro.Workflow.AppService.Process.ProcessService(_userToken);
            string returnSid = string.Empty;
            // Takes the first process returned for sid, which is the source of the copy.
            Obvetro.Workflow.AppService.Process process = service.Select(sid)[0];

            // Permission is checked against the category of the source process with Create rights,
            // not against the process itself.
            if (!service.CheckPermissions(ObjectType.Process, process.CategorySID, PermissionType.Create))
            {
                throw new Exception("Permission to copy this process is denied.  You must have Create permissions for this category.");
            }

            // MakeCopy stores the copy, and only its SID is returned to the caller.
            returnSid = service.MakeCopy(process).SID;

            return returnSid;
        }

        /// <summary>
        /// Create and save a new version of the process specified.  This works the same as the user interface.
        /// </summary>
        public string VersionProcess(string sid)
        {
            Obvetro.Workflow.AppService.Process.ProcessService service = new Obvetro.Workflow.AppService.Process.ProcessService(_userToken);
            string returnSid = string.Empty;
            Obvetro.Workflow.AppService.Process process = service.Select(sid)[0];

            // Versioning needs the same Create permission on the source process's category as
            // copying.
            if (!service.CheckPermissions(ObjectType.Process, process.CategorySID, PermissionType.Create))
            {
                throw new Exception("Permission to version this process is denied.  You must have Create permissions for this category.");
            }

            returnSid = service.MakeVersion(process).SID;

            return returnSid;
        }

        /// <summary>
        /// Updates process name and description
        /// </summary>
        public Process UpdateProcess(string sid, Process p)
        {
            // A null body returns an empty Process instead of raising an error.
            if(p != null)
            {
                Obvetro.Workflow.AppService.Process.ProcessService service = new Obvetro.Workflow.AppService.Process.ProcessService(_userToken);

                // The stored record is looked up by p.SID from the request body.
                Obvetro.Workflow.AppService.Process process = service.Select(p.SID)[0];

                if(process != null)
                {
                    // Only Name and Description are copied onto the stored process, so every other
                    // field keeps its stored value through Update.
                    process.Name = p.Name;
                    process.Description = p.Description;

                    process = service.Update(process);
                }
                else
                {
                    throw new ResourceNotFoundException(string.Format("No process with ID of {0} found", p.ID));
                }

                // The response is a reduced contract that carries only ID, SID, Name, Category and
                // Description from the updated process.
                Process returnItem = new Process();
                returnItem.ID = process.ID;
                returnItem.SID = process.SID;
                returnItem.Name = process.Name;
                returnItem.Category = process.Category;
                returnItem.Description = process.Description;

                return returnItem;

            }

            return new Process();
        }


        /// <summary>
        /// Create a new process from the defined properties
        /// </summary>
        /// <param name="p">Process to create.  Name, and Category properties are required,</param>
        public Process CreateProcess(Process p)
        {
            Obvetro.Workflow.AppService.Process.ProcessService service = new Obvetro.Workflow.AppService.Process.ProcessService(_userToken);

            // Converter.Export maps the contract to the application-service type. The defaults set
            // below overwrite whatever p carried for those fields.
            Obvetro.Workflow.AppService.Process serviceProcess = Process.Converter.Export(p);

            serviceProcess.Version = 1;
            serviceProcess.DisplayInStartMenu = true;
            serviceProcess.AllowProcessComments = true;
            serviceProcess.HideFlowTab = false;
            serviceProcess.CanLaunchChild = false;
            serviceProcess.IgnoreIterationCnt = true;
            serviceProcess.StyleTemplate = "forms_on_top.xsl";
            // A new process starts at version 1 in Development status. ViewConfig lookups in
            // GetProcessByPermission skip Development processes, so those lookups do not return it
            // until its status changes.
            serviceProcess.PublishStatus = PublishStatus.Development;

            serviceProcess = service.Insert(serviceProcess, true, false);

            // The inserted object is converted back, so the caller receives the values assigned
            // during Insert, such as the SID.
            return Process.Converter.Import(serviceProcess);
        }


        /// <summary>
        /// Saves an existing process if the SID property has a value, or creates a new process if no SID is provided
        /// </summary>
        public Process SaveProcess(Process p)
        {
            Obvetro.Workflow.AppService.Process.ProcessService service = new Obvetro.Workflow.AppService.Process.ProcessService(_userToken);

            Obvetro.Workflow.AppService.Process serviceProcess = Process.Converter.Export(p);

            // A null or empty SID means insert and any other SID means update. Unlike
            // CreateProcess, no default settings are applied here.
            if (!string.IsNullOrEmpty(p.SID))
                serviceProcess = service.Update(serviceProcess);
            else
                serviceProcess = service.Insert(serviceProcess);


            return Process.Converter.Import(serviceProcess);
        }

        /// <summary>
        /// Delete an existing process
        /// </summary>
        public int DeleteProcess(string sid)
        {
            object deleteResult = 0;
            Obvetro.Workflow.AppService.Process.ProcessService service = new Obvetro.Workflow.AppService.Process.ProcessService(_userToken);

            Obvetro.Workflow.AppService.Process process = service.Select(sid)[0];

            if(!string.IsNullOrEmpty(process.SID))
            {
                // Delete permission on either the process itself or its category is enough.
                if(service.CheckPermissions(ObjectType.Process, process.SID, PermissionType.Delete) || service.CheckPermissions(ObjectType.Process, process.CategorySID, PermissionType.Delete))
                {
                    deleteResult = service.Delete(process);
                }
                else
                {
                    throw new Exception("Permission to delete denied");
                }
            }

            // Delete may return a boolean or a number, and a false result becomes an exception. If
            // the loaded process had an empty SID, deleteResult stays 0 and the method returns 0.
            if (deleteResult.GetType() == typeof(bool) && (bool)deleteResult == false)
            {
                throw new Exception("This process cannot be deleted");
            }

            // A numeric result is converted through its string form, so a result of 1 gives "1"
            // and then 1.
            return int.Parse(deleteResult.ToString());
        }

        /// <summary>
        /// Resolves a process the caller holds the given permission on. permissionType may be a
        /// PermissionType value, its name as a string (parsed case-sensitively by Enum.Parse, which
        /// throws on unknown names), or null/empty, which means ViewConfig.
        /// </summary>
        private Obvetro.Workflow.AppService.Process GetProcessByPermission(string process_sid, object permissionType)
        {
            Obvetro.Workflow.AppService.Process.ProcessService service = new Obvetro.Workflow.AppService.Process.ProcessService(_userToken);

            var PermType = PermissionType.ViewConfig;
            if (permissionType != null && permissionType.GetType() == typeof(System.String))
            {
                if (!string.IsNullOrEmpty(permissionType as string))
                {
                    PermType = (PermissionType)Enum.Parse(typeof(Obvetro.Workflow.AppService.PermissionType), permissionType as string);
                }
            }
            else if (permissionType != null)
            {
                // Any non-string value must unbox to PermissionType, otherwise the cast throws
                // InvalidCastException.
                PermType = (Obvetro.Workflow.AppService.PermissionType)permissionType;
            }

            Obvetro.Workflow.AppService.ProcessList processList = null;

            Obvetro.Workflow.AppService.Process target = null;
            int pVersion = 0;
            // A numeric identifier is treated as an integer ID shared by all versions. Under
            // ViewConfig, the highest version not in Development is chosen: with versions 1 and 2
            // released and 3 in Development, version 2 is returned. First() throws if every
            // version is in Development.
            if (int.TryParse(process_sid, out pVersion))
            {
                processList = service.List(process_sid, ProcessFilterType.ByIntID, PermType);

                if (PermType == PermissionType.ViewConfig)
                {
                    target = processList
                        .Where(p => p.PublishStatus != PublishStatus.Development)
                        .OrderByDescending(p => p.Version).First();
                }
            }
            else if (PermType == PermissionType.ViewConfig)
            {
                // A non-numeric identifier is looked up by string ID. Under ViewConfig,
                // Development processes are excluded, and null is returned when nothing matches.
                target = service.List(process_sid, ProcessFilterType.ById, PermType).Where(p => p.PublishStatus != PublishStatus.Development).FirstOrDefault();
            }
            else
            {
                // For any permission other than ViewConfig, Development processes are included.
                target = service.List(process_sid, ProcessFilterType.ById, PermType).FirstOrDefault();
            }

            return target;
        }

        /// <summary>
        /// Both outputs stay null when the process has no attachments. Each link is the name, or
        /// the file path when the name is empty, followed by a literal backslash-comma separator
        /// and the description. Both sequences are deferred Select queries over the attachment
        /// list.
        /// </summary>
        private void GetProcessAttachmentInfo(string process_sid, out IEnumerable<string> attachmentGuids, out IEnumerable<string> attachmentLinks)
        {
            attachmentLinks = null;
            attachmentGuids = null;

            Obvetro.Workflow.AppService.AttachmentList attachments = new Attachment.AttachmentService(_userToken).List(process_sid, "Process");

            if (attachments.Count > 0)
            {
                attachmentLinks = attachments.Select(a => {
                    return (string.IsNullOrEmpty(a.Name) ? a.FilePath : a.Name) + "\\," + a.Description;
                });

                attachmentGuids = attachments.Select(a => a.SID);
            }
        }

        /// <summary>
        /// processAttachment carries the description at [0][1] and the temp file name at [1][1].
        /// The method requires Edit permission on the process and returns the new attachment's SID,
        /// which is that file name.
        /// </summary>
        public String SaveProcessAttachment(string process_sid, object[][] processAttachment)
        {
            Obvetro.Workflow.AppService.Process p = GetProcessByPermission(process_sid, PermissionType.Edit);
            if (p != null)
            {
                Attachment.AttachmentService service = new Attachment.AttachmentService(_userToken);
                Attachment a = new Attachment();
                string filename = processAttachment[1][1] as string;
                string description = processAttachment[0][1] as string;
                string attBase = service.AttachmentsBasePath;
                // Attachments are stored under base path / DataID / "process" / process_sid.
                string attPath = service.StoragePathCombine(new string[] { attBase, _userToken.DataID, "process", process_sid });

                // A local directory is created only when storage is not cloud-based.
                if (!service.UseCloudFiles && !System.IO.Directory.Exists(attPath))
                    System.IO.Directory.CreateDirectory(attPath);

                string localPath = service.TempStoragePath;

                Dictionary<string, string> meta = new Dictionary<string, string>();
                string fqname = System.IO.Path.Combine(localPath, filename);
                if (IsPathInFolder(localPath, fqname) && System.IO.File.Exists(fqname))
                {
                    // The meta file holds "key|value" lines, and a later duplicate key overwrites
                    // an earlier one. For example, "formatted_filename|Report.pdf" stores
                    // "Report.pdf" under "formatted_filename". A line without '|' throws
                    // IndexOutOfRangeException, and a value containing '|' is cut at the second
                    // bar.
                    using (StreamReader sr = new StreamReader(fqname + "_meta"))
                    {
                        string s = sr.ReadLine();
                        while (s != null)
                        {
                            meta[s.Split('|')[0]] = s.Split('|')[1];
                            s = sr.ReadLine();
                        }
                        sr.Close();
                        sr.Dispose();
                    }

                    // The file and its meta companion are both copied into attachment storage
                    // under the same name.
                    service.SaveFileToStorage(fqname, attPath + service.StorageDelimeter + filename);
                    service.SaveFileToStorage(fqname + "_meta", attPath + service.StorageDelimeter + filename + "_meta");

                    a.AttachmentType = AttachmentType.File;
                    // The display name comes from the meta entry "formatted_filename", and
                    // indexing throws KeyNotFoundException if that entry is missing.
                    a.Name = meta["formatted_filename"];
                    a.SID = filename;
                    a.Description = description;
                    a.OwnerType = "Process";
                    a.OwnerSID = process_sid;
                    service.Insert(a);

                    // The file store, opened with the "mongo_connection" app setting and the
                    // tenant's DataID, records this process as the file's owner.
                    Obvetro.Workflow.AppService.Files.Files file = new Obvetro.Workflow.AppService.Files.Files(System.Configuration.ConfigurationManager.AppSettings["mongo_connection"], _userToken.DataID);
                    List<Obvetro.Workflow.AppService.Files.Owner> owner = new List<Obvetro.Workflow.AppService.Files.Owner> { new Obvetro.Workflow.AppService.Files.Owner { ownerType = "Process", ownerSid = process_sid } };
                    file.UpdateFileOwners(a.SID, owner);

                    return a.SID;
                }
                else
                    throw new Exception("File does not exist or attachment upload failed");
            }
            else
                throw new Exception("Process does not exist or you do not have access to this process.");
        }

        /// <summary>
        /// Removes an attachment only when the caller has Edit permission on the owning process.
        /// The attachment record is deleted first, then the stored file is soft-deleted, and the
        /// owning process's SID is returned.
        /// </summary>
        public string RemoveProcessAttachment(string attachment_sid)
        {
            Attachment.AttachmentService service = new Attachment.AttachmentService(_userToken);
            Attachment a = service.Select(attachment_sid).FirstOrDefault();
            if (a != null)
            {
                Obvetro.Workflow.AppService.Process p = GetProcessByPermission(a.OwnerSID, PermissionType.Edit);
                if (p != null)
                {
                    service.Delete(a.SID);

                    Obvetro.Workflow.AppService.Files.Files file = new Obvetro.Workflow.AppService.Files.Files(System.Configuration.ConfigurationManager.AppSettings["mongo_connection"], _userToken.DataID);
                    file.SoftDelete(a.SID);

                    return p.SID;
                }
                else
                {
                    throw new Exception("Process does not exist or you do not have access to this process.");
                }
            }
            else
            {
                throw new Exception("Attachment does not exist.");
            }
        }

        public Object[][] GetStyleTemplates()
        {
            StyleTemplateService service = new StyleTemplateService();
            // Each row is [template file, template name], which gives a value/label pair for a
            // select list.
            return service.ListTemplates(_userToken).ConvertAll(t => new object[] { t.TemplateFile, t.TemplateName }).ToArray();
        }

        public object[][] GetDataObjectTypeProcessesForSimpleSelect(string data_obj_type_sid)
        {
            Obvetro.Workflow.AppService.Process.ProcessService service = new Obvetro.Workflow.AppService.Process.ProcessService(_userToken);

            // Each row is [SID, Name] for the processes bound to the data object type that the
            // caller may view with ViewConfig.
            return
                service.List(data_obj_type_sid, ProcessFilterType.ByDataObjectType, PermissionType.ViewConfig, false)
                    .Select(g => new object[] { g.SID, g.Name }).ToArray();

        }

        public object[][] GetProcessDataObjectColumnsForSimpleSelect(string task_or_process_sid)
        {

            Obvetro.Workflow.AppService.DataObjectTypeColumnService columnService = new Obvetro.Workflow.AppService.DataObjectTypeColumnService(_userToken);
            // The identifier may belong to a task, an instance or a process. Null is returned when
            // it cannot be resolved or the process has no data object type.
            Obvetro.Workflow.AppService.Process process = GetProcessFromID(task_or_process_sid);

            if (process == null || process.DataObjectTypeSID == null)
                return null;

            string data_obj_type_sid = process.DataObjectTypeSID;

            //List the data object type columns from their service
            var columnServiceResult = columnService.List(data_obj_type_sid);

            //Return array of strings to display the data object type columns for the select
            return columnServiceResult.Select(g => new object[] { g.SID, g.ColumnLabel }).ToArray();
        }


        /// <summary>
        /// Each row is [value, label, flag], where the flag is 1 on the Task_* entries and 0 on the
        /// others.
        /// </summary>
        public Object[][] GetInstanceSourcesForSimpleSelect(string instance_or_process_sid,string start)
        {
            List<Object[]> sources = new List<object[]>();

            sources.Add(new Object[] { "Task_State", "Status", 1 });
            sources.Add(new Object[] { "Task_Input", "Data", 1 });
            sources.Add(new Object[] { "Requester", "Requester", 0 });
            sources.Add(new Object[] { "Client", "Client", 0 });
            sources.Add(new Object[] { "Task_Completer", "Task Completer", 1 });
            sources.Add(new Object[] { "Task_Recipient", "Task Recipient", 1 });
            sources.Add(new Object[] { "Requester", "Requester", 0 });
            sources.Add(new Object[] { "Requester_Manager", "Requester's Manager", 0 });
            sources.Add(new Object[] { "Client_Manager", "Client's Manager", 0 });
            sources.Add(new Object[] { "Task_Completer_Manager", "Task Completer's Manager", 1 });
            sources.Add(new Object[] { "Task_Recipient_Manager", "Task Recipient's Manager", 1 });
            sources.Add(new Object[] { "Request", "Request", 0 });
            sources.Add(new Object[] { "Fixed_Value", "Fixed Value", 0 });

            Obvetro.Workflow.AppService.Process process = GetProcessFromID(instance_or_process_sid);
            if(process != null)
            {
                // Process_Data_Object is added only when the process has a data object type, and
                // Instance_Attribute only when the process has at least one attribute setting.
                if (!string.IsNullOrEmpty(process.DataObjectType))
                sources.Add(new Object[] { "Process_Data_Object", "Process Object", 0 });

                if(new Obvetro.Workflow.AppService.ProcessAttributeSettingService(_userToken).List(process.SID).Count > 0)
                    sources.Add(new Object[] { "Instance_Attribute", "Instance Attribute", 0 });
            }

            if(!String.IsNullOrEmpty(start))
            {
                // start drops that many rows from the front, so "2" removes Task_State and
                // Task_Input. int.Parse throws on non-numeric text, and a count larger than the
                // list throws ArgumentOutOfRangeException.
                var s = int.Parse(start);
                for(var i=0;i<s;i++)
                    sources.RemoveAt(0);
            }

            return sources.ToArray();
        }

        public object[][] GetProcessAttributesForSimpleSelect(string instance_or_process_sid)
        {
            Obvetro.Workflow.AppService.Process p = GetProcessFromID(instance_or_process_sid);

            if (p == null)
                return null;

            Obvetro.Workflow.AppService.ProcessAttributeSettingService service = new Obvetro.Workflow.AppService.ProcessAttributeSettingService(_userToken);
            var processAttributes = service.List(p.SID);

            // The attribute key serves as both value and label.
            return processAttributes.Select(g => new object[] { g.Key, g.Key }).ToArray();
        }

        private static bool IsPathInFolder(string baseFolder, string path)
        {
            // Both paths are made absolute, which resolves "." and "..", and an empty base means
            // the current directory.
            string root = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The root ends with exactly one separator, so "C:\temp" does not match "C:\temp2\a".
            // "C:\temp\..\win\a" resolves to "C:\win\a" and is rejected.
            root = root.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(path);
            // The prefix comparison ignores case.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolves the identifier as a process first, then as an instance's ProcessSID, then as a
        /// task's ProcessID. Any exception along the way, such as a task lookup that finds nothing,
        /// makes the method return null.
        /// </summary>
        private Obvetro.Workflow.AppService.Process GetProcessFromID(string sid)
        {
            try
            {
                Obvetro.Workflow.AppService.Process.ProcessService service = new Obvetro.Workflow.AppService.Process.ProcessService(_userToken);
                Obvetro.Workflow.AppService.Process p = service.Select(sid).FirstOrDefault();

                if (p == null)
                {
                    string pSid = new Obvetro.Workflow.AppService.Instance.InstanceService(_userToken).Select(sid).ProcessSID;
                    p = service.Select(pSid).FirstOrDefault();
                }
                if (p == null)
                {
                    Obvetro.Workflow.AppService.Task.TaskService taskService = new Obvetro.Workflow.AppService.Task.TaskService(_userToken);
                    string pSid = taskService.Select(sid).FirstOrDefault().ProcessID;
                    p = service.Select(pSid).FirstOrDefault();
                }

                return p;
            }
            catch
            {
                return null;
            }

        }

        public Obvetro.Workflow.AppService.DataItemsContainer Query(Obvetro.Workflow.AppService.OpenQuery queryObj)
        {
            // Passes the query straight through to the OpenQuery service under the caller's token.
            return new Obvetro.Workflow.AppService.OpenQuery.Service(_userToken).RunQuery(queryObj);
        }


        /// <summary>
        /// Gets questions for the form 
        /// </summary>
        public Question.List GetFormQuestions(string form_sid)
        {
            Question.List returnQuestions = null;
            Obvetro.Workflow.AppService.FormBuilder.Question.QuestionService client = new Obvetro.Workflow.AppService.FormBuilder.Question.QuestionService(_userToken);
            // Reading questions requires Manage permission on forms, and without it an exception
            // is thrown.
            if (client.CheckPermissions(ObjectType.Form, PermissionType.Manage))
            {
                returnQuestions = new Question.List();
                Obvetro.Workflow.AppService.FormBuilder.QuestionList qlist = client.List(form_sid);
                Obvetro.Workflow.AppService.FormBuilder.QuestionChoice.QuestionChoiceService choiceSvc = new Obvetro.Workflow.AppService.FormBuilder.QuestionChoice.QuestionChoiceService(_userToken);
                Obvetro.Workflow.AppService.FormBuilder.QuestionAttributeService qAttSvc = new Obvetro.Workflow.AppService.FormBuilder.QuestionAttributeService(_userToken);
                Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumn.QuestionLineItemColumnService qColSvc = new Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumn.QuestionLineItemColumnService(_userToken);

                // All questions are converted first, and choice, attribute and column data is then
                // attached to the converted item with the matching SID.
                returnQuestions.Items = new List<Question>(qlist.Select(q => Question.Converter.Import(q)));

                qlist.ForEach(q =>
                {
                    // Only question types whose name contains "MultiChoice", in any case, get
                    // choices, configuration attributes and line-item columns. Other questions
                    // keep what the converter produced.
                    if (q.QuestionType.ToString().IndexOf("MultiChoice", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        Obvetro.Workflow.AppService.FormBuilder.QuestionChoiceList allChoices = choiceSvc.List(q);
                        Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumnList allColumns = qColSvc.List(q);
                        Obvetro.Workflow.AppService.FormBuilder.QuestionAttributeList attList = qAttSvc.SelectAllAttributes(q.SID);

                        // Each Find scans the converted list and uses the first item whose SID
                        // matches.
                        returnQuestions.Items.Find(qf => qf.SID == q.SID).Choices = new List<QuestionChoice>(allChoices.Select(c => QuestionChoice.Converter.Import(c)));
                        returnQuestions.Items.Find(qf => qf.SID == q.SID).ConfigAttributes = new List<QuestionAttribute>(attList.Select(c => QuestionAttribute.Converter.Import(c)));
                        returnQuestions.Items.Find(qf => qf.SID == q.SID).Columns = new List<QuestionLineItemColumn>(allColumns.Select(c => QuestionLineItemColumn.Converter.Import(c)));
                    }
                });
            }
            else
            {
                throw new Exception("Permission denied to view");
            }
            return returnQuestions;
        }

        /// <summary>
        /// Provides a single form question by its unique identifier (SID)
        /// </summary>
        public Question GetFormQuestion(string question_sid)
        {
            Question r = new Question();
            // The result is whatever Question.Converter builds from GetQuestion's result for
            // question_sid, and it replaces the empty Question created just above.
            r = Question.Converter.Import(new Obvetro.Workflow.AppService.FormBuilder.Question.QuestionService(_userToken).GetQuestion(question_sid));
            return r;
        }
    }
}
