/*
 * Service operations for data object attribute values, email monitors, uploaded files and groups.
 * Most methods create their own app-service object from _userToken, so lookups and permissions
 * follow the calling user. File handling runs in steps: UploadFile writes a 'key|value' metadata
 * file with a '_meta' suffix beside a temporary upload. VerifyFile reads such a file back for a
 * key, can move the upload into storage, and records it in a file store. GetFile and
 * GetInstanceAttachment_NoSecurity then stream a stored file with download headers. Permission
 * checks mostly test bits of an object's ObjectPermissions mask and throw plain exceptions with a
 * message; list methods turn app-service objects into contract types through each contract's
 * Converter.
 */
using Obvetro.Workflow.AppService;
using static Obvetro.Workflow.AppService.Attachment;
using static Obvetro.Workflow.AppService.Contact;
using static Obvetro.Workflow.AppService.ContactProfile;
using static Obvetro.Workflow.AppService.ContactType;
using static Obvetro.Workflow.AppService.DataObject;
using static Obvetro.Workflow.AppService.DataObjectAttributeValue;
using static Obvetro.Workflow.AppService.DataObjectType;
using static Obvetro.Workflow.AppService.EmailMonitor;
using Obvetro.Workflow.AppService.Files;
using static Obvetro.Workflow.AppService.Group;
using static Obvetro.Workflow.AppService.InstanceTaskData;
using static Obvetro.Workflow.AppService.Token;
using MelreTix.Service.Contracts;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Web;
using static Obvetro.Workflow.AppService.BaseService;
using PermissionType = Obvetro.Workflow.AppService.PermissionType;
using GroupMember = MelreTix.Service.Contracts.GroupMember;
using EmailMonitor = MelreTix.Service.Contracts.EmailMonitor;
using Group = MelreTix.Service.Contracts.Group;
using DataObjectAttributeValue = MelreTix.Service.Contracts.DataObjectAttributeValue;
using InstanceTaskData = Obvetro.Workflow.AppService.InstanceTaskData;
using DataObjectType = Obvetro.Workflow.AppService.DataObjectType;
using ObjectType = Obvetro.Workflow.AppService.ObjectType;
using DataType = Obvetro.Workflow.AppService.DataType;
using YesNo = MelreTix.Service.Contracts.YesNo;

namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        public DataObjectAttributeValue.List GetDataObjectAttributeValues(string data_obj_type_sid, string data_object_id)
        {
            DataObjectAttributeValueService service = new DataObjectAttributeValueService(_userToken);
            // The third argument is passed as null. The same result is both converted to contracts
            // and used for the total count.
            DataObjectAttributeValueList data = service.ListAttributesForDataObject(data_obj_type_sid, data_object_id, null);
            List<DataObjectAttributeValue> contracts = new List<DataObjectAttributeValue>(
                   from dobj in data
                   select DataObjectAttributeValue.Converter.Import(dobj));
            DataObjectAttributeValue.List lst = new DataObjectAttributeValue.List();
            lst.TotalItemCnt = data.Count;
            lst.Items = contracts;

            return lst;
        }

        public string SaveDataObjectAttributes(string data_obj_type_sid, string data_object_id, object[][] objectData)
        {
            DataObjectAttributeValueService service = new DataObjectAttributeValueService(_userToken);
            // objectData is handed to the service as given; the method returns the object id it
            // was called with, not a value from the service.
            service.UpdateAttributesForDataObject(data_obj_type_sid, data_object_id, objectData);
            return data_object_id;
        }

        public object[][] ListDOColTypesForSimpleSelect()
        {
            // The fixed column types are keyed by a type code and carry a display label for the
            // select list.
            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("TEXT", "Text");
            data.Add("INT", "Int");
            data.Add("DATETIME", "Date/Time");
            data.Add("FILE", "File");
            data.Add("PICTURE", "Picture");
            data.Add("YESNO", "Yes/No");
            data.Add("CONTACT", "User");

            DataObjectTypeService service = new DataObjectTypeService(_userToken);
            DataObjectTypeList dots = service.List();
            foreach(DataObjectType dot in dots)
            {
                // Dictionary.Add throws on a repeated key; the 'DOTYPE;' prefix keeps data object
                // type SIDs apart from the fixed codes, and lets the client tell the two kinds
                // apart.
                data.Add("DOTYPE;" + dot.SID, dot.Name);
            }

            // Each entry becomes a two-element row of code and label.
            return data.Select(g => new object[] { g.Key, g.Value }).ToArray();
        }

        public string SaveEmailMonitor(EmailMonitor e)
        {
            object result;
            EmailMonitorService service = new EmailMonitorService(_userToken);

            // Set before Export runs, so the contract handed to the converter holds the caller's
            // token.
            e.Token = _userToken;

            try
            {
                Obvetro.Workflow.AppService.EmailMonitor m = EmailMonitor.Converter.Export(e);

                // Export returning null is reported as a missing object. Otherwise the SID decides
                // the check: a non-null SID needs the Edit bit and a null SID needs Create, both
                // read from the exported monitor's own mask. An empty-string SID counts as
                // non-null and takes the update path.
                if (m == null)
                {
                    throw new Exception("Object not found");
                }
                else if (e.SID != null && (m.ObjectPermissions & (int)PermissionType.Edit) != (int)PermissionType.Edit)
                {
                    throw new Exception("You do not have permission to update email monitors");
                }
                else if (e.SID == null && (m.ObjectPermissions & (int)PermissionType.Create) != (int)PermissionType.Create)
                {
                    throw new Exception("You do not have permission to create email monitors");
                }
                else
                {
                    if (e.SID == null)
                    {
                        result = service.Insert(m);
                    }
                    else
                    {
                        result = service.Update(m);
                    }
                }
            }
            catch (Exception er)
            {
                throw er;
            }

            // Whatever Insert or Update returned is passed back in its string form.
            return result.ToString();
        }

        public EmailMonitor GetEmailMonitor(string sid)
        {
            EmailMonitor monitorData = null;
            EmailMonitorService service = new EmailMonitorService(_userToken);
            Obvetro.Workflow.AppService.EmailMonitor monitor = service.Select(sid);
            // A null result from Select is reported as a missing object, and reading the monitor
            // requires the ViewConfig bit.
            if (monitor == null)
            {
                throw new Exception("Object not found");
            }
            else if ((monitor.ObjectPermissions & (int)PermissionType.ViewConfig) != (int)PermissionType.ViewConfig)
            {
                throw new Exception("Permission denied");
            }
            else
            {
                monitorData = EmailMonitor.Converter.Import(monitor);
            }

            return monitorData;
        }

        public EmailMonitor.List ListEmailMonitors(string page, string count, string sort, string dir, string filters)
        {
            EmailMonitorService service = new EmailMonitorService(_userToken);
            // The whole service list is converted, and TotalItemCnt is its count.
            Obvetro.Workflow.AppService.EmailMonitorList data = service.List();

            List<EmailMonitor> contracts = new List<EmailMonitor>(
                           from emailmon in data
                           select EmailMonitor.Converter.Import(emailmon));

            EmailMonitor.List lst = new EmailMonitor.List();
            lst.TotalItemCnt = data.Count;
            lst.Items = contracts;

            return lst;
        }

        public int DeleteEmailMonitor(String sid)
        {
            int result;

            EmailMonitorService service = new EmailMonitorService(_userToken);
            Obvetro.Workflow.AppService.EmailMonitor emonitor = service.Select(sid);
            if (emonitor == null)
            {
                throw new Exception("Object not found");
            }
            else if ((emonitor.ObjectPermissions & (int)PermissionType.Delete) != (int)PermissionType.Delete)
            {
                throw new Exception("Permission denied");
            }
            else
            {
                result = service.Delete(emonitor);
            }

            return result;
        }

        public int ProcessEmails(string sid)
        {
            EmailMonitorService service = new EmailMonitorService(_userToken);
            Obvetro.Workflow.AppService.EmailMonitor emonitor = service.Select(sid);
            if (emonitor == null)
            {
                throw new Exception("Object not found");
            }
            else if ((emonitor.ObjectPermissions & (int)PermissionType.Run) != (int)PermissionType.Run)
            {
                throw new Exception("Permission denied");
            }
            return service.ProcessAllEmails(emonitor);
        }

        public int DeleteEmailMonitors(string[] monitorSids)
        {
            EmailMonitorService service = new EmailMonitorService(_userToken);
            // Starts as the string "0", so an array with no deletable monitors yields 0 from
            // int.Parse; each delete overwrites it, so only the last result is returned.
            object result = "0";

            foreach (String sid in monitorSids)
            {
                Obvetro.Workflow.AppService.EmailMonitor monitor = service.Select(sid);

                // Monitors whose selected SID is empty are skipped. This check goes through
                // CheckPermissions rather than the ObjectPermissions mask that DeleteEmailMonitor
                // tests.
                if (!String.IsNullOrEmpty(monitor.SID))
                {
                    if (service.CheckPermissions(ObjectType.EmailMonitor, monitor.SID, PermissionType.Delete))
                    {
                        result = service.Delete(monitor);
                    }
                    else
                    {
                        throw new Exception("Permission to delete denied");
                    }
                }

                // A boolean false from Delete aborts the remaining SIDs; monitors deleted earlier
                // are not restored.
                if (result.GetType() == typeof(Boolean) && !(Boolean)result)
                {
                    throw new Exception("This monitor cannot be deleted");
                }
            }

            return int.Parse(result.ToString());
        }

        public string UploadFile(object[][] fileInfo)
        {
            // fileInfo is an array of [key, value] pairs. ToDictionary throws on a repeated or
            // null key, and values that are not strings become null through the 'as' cast.
            Dictionary<string, string> metadata = fileInfo.ToDictionary(f => f[0] as string, f => f[1] as string);
            string file = Path.GetFileName(metadata["filepath"]);
            metadata["filename"] = file;
            metadata["formatted_filename"] = file.Replace(",", "_");

            // The temp folder comes from the temp_path app setting, with a 'temp' folder under the
            // application base directory as the fallback.
            string tempdir = ConfigurationManager.AppSettings["temp_path"] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");
            // A client-supplied temppath is kept only if the file exists and lies inside the temp
            // folder. Otherwise the path is rebuilt from the key and must still resolve inside
            // that folder, so a key such as '..\x' is refused.
            if (!File.Exists(metadata["temppath"]) || !IsWithinFolder(tempdir, metadata["temppath"]))
            {
                metadata["temppath"] = Path.Combine(tempdir, metadata["key"]);
                if (!IsWithinFolder(tempdir, metadata["temppath"]))
                {
                    throw new ArgumentException("Invalid file key");
                }
            }
            // The metadata file name is built before temppath is removed, so it sits beside the
            // upload as '<temppath>_meta'. temppath itself is not written; each remaining entry
            // becomes one 'key|value' line.
            using (StreamWriter valuesFile = new StreamWriter(metadata["temppath"] + "_meta"))
            {
                metadata.Remove("temppath");
                foreach (string metaKey in metadata.Keys)
                {
                    valuesFile.WriteLine(metaKey + "|" + metadata[metaKey]);
                }
                valuesFile.Close();
                valuesFile.Dispose();
            }

            return "true";
        }

        /// <summary>
        /// Both paths are resolved to absolute form and compared as text, ignoring case. The
        /// separator added to the root keeps a sibling folder from matching: 'C:\app\temp2\f' does
        /// not start with 'C:\app\temp\'. A null or empty base folder means the current directory.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public string GetFileKey()
        {
            // Each call returns a new GUID in its default hyphenated text form.
            return Guid.NewGuid().ToString();
        }

        public String[][] VerifyFile(string key, string moveTo, string owner_type, string owner_sid)
        {
            AttachmentService service = new AttachmentService(_userToken);
            string tempStPath = service.TempStoragePath;
            List<String[]> fileData = new List<string[]>();
            // The key must resolve inside the temporary storage path before any file is read.
            if (!IsWithinFolder(tempStPath, Path.Combine(tempStPath, key)))
            {
                throw new ArgumentException("Invalid file key");
            }

            // When the upload is missing, no metadata is read and fileData stays empty.
            if (File.Exists(Path.Combine(tempStPath, key)))
            {
                // Each line of the '_meta' file becomes one row, split on '|'.
                using (StreamReader reader = new StreamReader(Path.Combine(tempStPath, key) + "_meta"))
                {
                    string metaLine = reader.ReadLine();
                    while (metaLine != null)
                    {
                        fileData.Add(metaLine.Split('|'));
                        metaLine = reader.ReadLine();
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }

            if (!String.IsNullOrEmpty(moveTo))
            {
                // moveTo must be a bare name with no directory part. Lowercased, it selects the
                // '<name>_path' app setting, or a folder of that name under the base directory.
                if (moveTo != Path.GetFileName(moveTo))
                {
                    throw new ArgumentException("Invalid location");
                }
                string networkPath = ConfigurationManager.AppSettings[moveTo.ToLower() + "_path"]
                    ?? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, moveTo.ToLower());
                // Stored files are grouped by the token's DataID, joined with the service's
                // StorageDelimeter.
                networkPath = networkPath + service.StorageDelimeter + _userToken.DataID;

                // A missing local folder is created on demand; when cloud files are in use no
                // directory is created.
                if (!service.UseCloudFiles && !Directory.Exists(networkPath))
                {
                    Directory.CreateDirectory(networkPath);
                }

                // The target name is the value of the sixth metadata row, fileData[5][1], so it
                // depends on the order of lines in the '_meta' file.
                service.SaveFileToStorage(tempStPath + service.StorageDelimeter + key, networkPath + service.StorageDelimeter + fileData[5][1]);

                // Only the '_meta' file is deleted here; the upload itself was passed to
                // SaveFileToStorage just before.
                File.Delete(tempStPath + service.StorageDelimeter + key + "_meta");

                // A 'location' row goes first, holding the relative storage path: lowercased
                // moveTo, DataID and file name, joined by the delimiter.
                fileData.Insert(0, new String[2] { "location", moveTo.ToLower() + service.StorageDelimeter + _userToken.DataID + service.StorageDelimeter + fileData[5][1] });
            }

            String[][] result = fileData.ToArray();

            // Built from the first two fields of each row; a repeated name throws.
            Dictionary<string, string> data = result.ToDictionary(x => x[0], x => x[1]);

            string fileName, key_, mime, lenSTr;

            // A file-store record is written only when owner_type is not 'ignore' and the metadata
            // has filename, key, contenttype and length.
            if (owner_type != "ignore" && data.TryGetValue("filename", out fileName) && data.TryGetValue("key", out key_) && data.TryGetValue("contenttype", out mime) && data.TryGetValue("length", out lenSTr) )
            {
                Files files = new Files(ConfigurationManager.AppSettings["mongo_connection"], _userToken.DataID);
                // Missing owner values fall back to type 'temp' and the current user's ID.
                if (string.IsNullOrEmpty(owner_type))
                {
                    owner_type = "temp";
                }
                if (string.IsNullOrEmpty(owner_sid))
                {
                    owner_sid = _userToken.UserID;
                }

                List<Obvetro.Workflow.AppService.Files.Owner> owners = new List<Obvetro.Workflow.AppService.Files.Owner> {
                    new Obvetro.Workflow.AppService.Files.Owner{ ownerType = owner_type , ownerSid = owner_sid}
                };

                // A non-numeric length throws a FormatException before any record is inserted.
                long length = long.Parse(lenSTr);

                // The record uses the key argument, not the metadata's own key value.
                files.InsertFileRecord(key, fileName, mime, length, owners);

            }

            return result;
        }

        public Stream GetFile(string owner_sid, string owner_type, string object_sid, string objtype)
        {
            return GetFile(owner_sid, owner_type, object_sid, objtype, null);
        }

        public Stream GetFileFromExternalLink(string owner_sid, string object_sid)
        {
            
            AttachmentService service = new AttachmentService(_userToken);
            // The instance's data-type file info is tried first; when it is null, the file is
            // fetched as a task file with no object type.
            Dictionary<string, string> data  = service.GetFileInfo(owner_sid, "instance", object_sid, "data");
            if (data != null)    
            {
                return GetFile(owner_sid, "instance", object_sid, "data");
            }
            else
            {
                return GetFile(owner_sid, "task", object_sid, null);
            }
            

        }

        public List<AtachmentInfo> GetInstanceFilesInfo (string instance_sid)
        {
            InstanceTaskDataService ts = new InstanceTaskDataService(_userToken);
            // Only file-attachment data with a non-empty MetaValue2 is kept. MetaValue2 is split
            // on commas below, and each part yields one entry as a file key.
            List<InstanceTaskData> data = ts.List(instance_sid)
                .Where(f => f.DataType == DataType.FileAttachment && !String.IsNullOrEmpty(f.MetaValue2))
                .ToList();


            List<AtachmentInfo> filesInfo= new List<AtachmentInfo>();

            AttachmentService service = new AttachmentService(_userToken);
            
            foreach (InstanceTaskData itdata in data)
            {
                string ivalue = itdata.MetaValue2;
                if (!String.IsNullOrEmpty(ivalue))
                {
                    string[] keys = ivalue.Split(',');
                    foreach(string key in keys)
                    {

                        AtachmentInfo fileInfo = new AtachmentInfo();
                        fileInfo.FileKey = key;
                        // The file info is looked up with the instance as owner and the data's
                        // ObjectSID. The indexers below throw KeyNotFoundException if
                        // formatted_filename or physical_path is absent.
                        Dictionary<string, string> metaVals = service.GetFileInfo(instance_sid, "instance", itdata.ObjectSID, "data", key);
                        fileInfo.FileName = metaVals["formatted_filename"];
                        fileInfo.FilePath = metaVals["physical_path"];
                        // A relative link built from the instance SID and the key, with owner_type
                        // fixed to 'Instance'.
                        fileInfo.StreamEndpoint = "/files/link?owner_sid=" + instance_sid + "&owner_type=Instance&file_id=" + key;
                        // DataID is used when it is not empty; otherwise DataClientID is used.
                        fileInfo.QuestionID = itdata.DataID.Length > 0 ? itdata.DataID : itdata.DataClientID;
                        fileInfo.QuestionLabel = itdata.Label;
                        fileInfo.TaskSID = itdata.TaskSID;
                        fileInfo.TaskState = itdata.TaskState.ToString();
                        fileInfo.CreatedDate = itdata.CreatedDate;
                        fileInfo.CreatedBy = itdata.CreatedBy;
                        filesInfo.Add(fileInfo);
                    }
                    
                }
                
            }


            return filesInfo;

        }

        public Stream GetFile(string owner_sid, string owner_type, string object_sid, string objtype, string file_id)
        {
            Stream result = null;

            AttachmentService service = new AttachmentService(_userToken);

            // Stored file info is tried first. When it is null, the temp file info for file_id is
            // converted from an array into a dictionary.
            Dictionary<string, string> data = service.GetFileInfo(owner_sid, owner_type, object_sid, objtype, file_id);
            if (data == null)
            {
                Obvetro.ObjConversionService.CollectionConverter converter = new Obvetro.ObjConversionService.CollectionConverter();

                data = converter.ConvertArrayToStringDictionary(service.GetTempFileInfo(file_id));
            }

            if (data != null)
            {

                System.ServiceModel.Channels.HttpResponseMessageProperty headers = new System.ServiceModel.Channels.HttpResponseMessageProperty();

                // The headers are attached through OperationContext.Current, so these download
                // methods rely on running inside a WCF operation.
                if (service.FileExists(data["physical_path"]))
                {
                    result = service.GetFileStream(data["physical_path"]);

                    // If adding the headers with the formatted name fails, the download is named
                    // by key plus the last dot-separated part of filename. Key 'abc' with
                    // 'report.final.pdf' gives 'abc.pdf'; a filename with no dot, such as
                    // 'readme', gives 'abc.readme'.
                    try
                    {
                        headers.Headers.Add("iapi_attachment", data["formatted_filename"]);
                        headers.Headers.Add("Content-Disposition", "attachment; filename=\"" + data["formatted_filename"] + "\"");
                    }
                    catch (Exception)
                    {
                        string[] pathparts = data["filename"].Split(".".ToCharArray());
                        string gid = data["key"] + "." + pathparts.Last();
                        headers.Headers.Add("iapi_attachment", gid);
                        headers.Headers.Add("Content-Disposition", "attachment; filename=\"" + gid + "\"");
                    }

                    // Content-Type is set only when the metadata carries one.
                    if (data.ContainsKey("contenttype"))
                    {
                        headers.Headers.Add("Content-Type", data["contenttype"]);
                    }

                    System.ServiceModel.OperationContext.Current.OutgoingMessageProperties.Add(System.ServiceModel.Channels.HttpResponseMessageProperty.Name, headers);
                }
                else
                {
                    // When the physical file is missing, a UTF-8 text message is returned as
                    // 'FileNotFound.txt' instead of null; Position is reset so the stream is read
                    // from its start.
                    string err = "File does not exist or has not yet been uploaded";
                    MemoryStream ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(err));
                    ms.Position = 0;

                    headers.Headers.Add("iapi_attachment", data["formatted_filename"]);
                    headers.Headers.Add("Content-Disposition", "attachment; filename=\"FileNotFound.txt\"");
                    System.ServiceModel.OperationContext.Current.OutgoingMessageProperties.Add(System.ServiceModel.Channels.HttpResponseMessageProperty.Name, headers);

                    return ms;
                }
                return result;
            }
            // null is returned only when neither stored nor temp file info is found.
            return null;
        }
        public Stream GetInstanceAttachment_NoSecurity(string owner_sid, string owner_type, string object_sid, string objtype, string file_id, string di)
        {
            // The file info is looked up under the system token for di rather than the caller's
            // _userToken. Unlike GetFile, there is no fallback to temp file info.
            Token token = Token.SecurityService.SystemToken(di);

            Stream result = null;

            AttachmentService service = new AttachmentService(token);

            Dictionary<string, string> data = service.GetFileInfo(owner_sid, owner_type, object_sid, objtype, file_id);

            if (data != null)
            {

                System.ServiceModel.Channels.HttpResponseMessageProperty headers = new System.ServiceModel.Channels.HttpResponseMessageProperty();

                if (service.FileExists(data["physical_path"]))
                {
                    result = service.GetFileStream(data["physical_path"]);

                    headers.Headers.Add("iapi_attachment", data["formatted_filename"]);
                    headers.Headers.Add("Content-Disposition", "attachment; filename=\"" + data["formatted_filename"] + "\"");

                    if (data.ContainsKey("contenttype"))
                    {
                        headers.Headers.Add("Content-Type", data["contenttype"]);
                    }
                    System.ServiceModel.OperationContext.Current.OutgoingMessageProperties.Add(System.ServiceModel.Channels.HttpResponseMessageProperty.Name, headers);

                    string contentType = null;
                    // Overriden Content-Types in web.config / system configuration. There's no nice way to extend these in .NET Framework 4.6.1
                    // https://stackoverflow.com/questions/8805844/how-to-configure-the-mimemapping-in-the-webconfig
                    if (System.Configuration.ConfigurationManager.AppSettings["mime_ext_overrides"] != null)
                    {
                        // mime_ext_overrides is a comma-separated list of 'extension=type'
                        // entries. The first entry whose start matches the file's extension,
                        // ignoring case, supplies the type: for 'a.PDF' and
                        // '.pdf=application/pdf', contentType becomes 'application/pdf'.
                        var extMimeOverrides = System.Configuration.ConfigurationManager.AppSettings["mime_ext_overrides"].Split(',').ToList();
                        var fileExt = System.IO.Path.GetExtension(data["formatted_filename"]);
                        var overriden = extMimeOverrides.Where(eo => eo.ToLowerInvariant().StartsWith(fileExt.ToLowerInvariant()));
                        var mime = overriden.FirstOrDefault();
                        if(mime != null) { 
                        contentType = mime.Split('=')[1];
                        } 
                    }
                    // If an override is not found...
                    if (contentType == null && data.ContainsKey("contenttype"))
                    {
                        contentType = data["contenttype"];
                    }
                    // If an override an content-type not found, set it if we have it.
                    if(contentType != null)
                    {
                        // The chosen type is stored in the outgoing message properties under
                        // 'iapi_ctype', apart from the Content-Type header added above.
                        System.ServiceModel.OperationContext.Current.OutgoingMessageProperties["iapi_ctype"] = contentType;
                    }

                }
                else
                {
                    string err = "File does not exist or has not yet been uploaded";
                    MemoryStream ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(err));
                    ms.Position = 0;

                    headers.Headers.Add("iapi_attachment", data["formatted_filename"]);
                    headers.Headers.Add("Content-Disposition", "attachment; filename=\"FileNotFound.txt\"");
                    headers.Headers.Add("Content-Type", "text/plain");

                    System.ServiceModel.OperationContext.Current.OutgoingMessageProperties.Add(System.ServiceModel.Channels.HttpResponseMessageProperty.Name, headers);

                    return ms;
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Reads '&lt;path&gt;_meta' through the attachment service when the file exists, turning
        /// each 'key|value' line into one entry; a repeated key makes Dictionary.Add throw. A
        /// missing file gives an empty dictionary.
        /// </summary>
        private Dictionary<string, string> GetFileInfo(string path)
        {
            AttachmentService _service = new AttachmentService(_userToken);
            Dictionary<string, string> metadata = new Dictionary<string, string>();

            if (_service.FileExists(path))
            {
                using (StreamReader reader = new StreamReader(_service.GetFileStream(path + "_meta")))
                {
                    string metaLine = reader.ReadLine();
                    while (metaLine != null)
                    {
                        metadata.Add(metaLine.Split('|')[0], metaLine.Split('|')[1]);
                        metaLine = reader.ReadLine();
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return metadata;
        }

        #region Contracts.Group
        public Group GetGroup(string sid)
        {
            Group groupData = null;
            GroupService service = new GroupService(_userToken);
            // Select returns a list, and only its first element is used.
            Obvetro.Workflow.AppService.Group group = service.Select(sid)[0];
            if (group == null)
            {
                throw new Exception("Object not found");
            }
            else if ((group.ObjectPermissions & (int)PermissionType.ViewConfig) != (int)PermissionType.ViewConfig)
            {
                throw new Exception("Permission denied");
            }
            else
            {
                groupData = Group.Converter.Import(group);
            }

            return groupData;
        }

        public bool DeleteGroup(string sid)
        {
            // Nothing ever sets this to false: the method returns true once Delete has been
            // called, whatever Delete returns.
            Boolean _delete = true;

            GroupService service = new GroupService(_userToken);
            Obvetro.Workflow.AppService.Group group = service.Select(sid)[0];
            if (group == null)
            {
                throw new Exception("Object not found");
            }
            else if ((group.ObjectPermissions & (int)PermissionType.Delete) != (int)PermissionType.Delete)
            {
                throw new Exception("You do not have permission to delete this group");
            }
            else
            {
                service.Delete(group);
            }
            return _delete;
        }

        /// <summary>
        /// Saves (Inserts or updates) group to the DB
        /// </summary>
        /// <returns>Group.sid</returns>
        public string SaveGroup(Group g)
        {
            Boolean validDynSQL = true;
            object result;
            GroupService service = new GroupService(_userToken);
            g.Token = _userToken;

            try
            {
                Obvetro.Workflow.AppService.Group group = Group.Converter.Export(g);

                if (group == null)
                {
                    throw new Exception("Object not found");
                }
                else if ((group.ObjectPermissions & (int)PermissionType.Edit) != (int)PermissionType.Edit)
                {
                    throw new Exception("You do not have permission to update groups");
                }
                else
                {
                    // A dynamic group's SQL must be present and pass DynamicSQLIsValid after
                    // trimming, and a null DynamicSQL counts as invalid. The check runs before
                    // insert or update, so an invalid dynamic group is not stored.
                    if (g.Dynamic == YesNo.Yes)
                    {
                        if (g.DynamicSQL != null)
                        {
                            validDynSQL = service.DynamicSQLIsValid(g.DynamicSQL.ToString().Trim());
                        }
                        else
                        {
                            validDynSQL = false;
                        }

                        if (!validDynSQL)
                        {
                            throw new Exception("Dynamic SQL is invalid.");
                        }
                    }

                    // A null SID inserts and any other value updates; the result's string form is
                    // returned.
                    if (g.SID == null)
                    {
                        result = service.Insert(group);
                    }
                    else
                    {
                        result = service.Update(group);
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return result.ToString();
        }

        public GroupMember.List ListMembers(string group_sid)
        {
            GroupService service = new GroupService(_userToken);
            List<Obvetro.Workflow.AppService.GroupMember> data = service.MemberList(group_sid);

            List<GroupMember> contracts = new List<GroupMember>(
                               from grp in data
                               select GroupMember.Converter.Import(grp));



            GroupMember.List lst = new GroupMember.List();
            // Only Items is filled here; TotalItemCnt is set in the paged variant.
            lst.Items = contracts;

            return lst;
        }

        public GroupMember.List ListMembersWithPaging(string sid, string start, string count, string sort, string dir, string filters)
        {
            return ListMembersByPage(sid, start, count, sort, dir, filters);
        }

        private GroupMember.List ListMembersByPage(string sid, string start, string count, string sort, string dir, string filter)
        {
            // sort and dir go through VerifySQLParams before they are joined into sort text.
            VerifySQLParams(sort, dir);
            GroupService service = new GroupService(_userToken);
            // start is a row offset turned into a page number by integer division: start 40 with
            // count 20 gives page 2, and start 45 also gives 2. A count of 0 throws
            // DivideByZeroException.
            int pageNum = Convert.ToInt32(int.Parse(start) / int.Parse(count));
            // An empty sort gives empty sort text; otherwise sort and dir are joined by a space,
            // as in 'Name ASC'.
            string sortText = string.IsNullOrEmpty(sort) ? string.Empty : sort + " " + dir;
            int totalnum = 0;

            // The total comes back through the out parameter and becomes TotalItemCnt.
            List<Obvetro.Workflow.AppService.GroupMember> data = service.MemberListByPage(sid, pageNum, int.Parse(count), sortText, filter, out totalnum);

            List<GroupMember> contracts = new List<GroupMember>(
                               from grp in data
                               select GroupMember.Converter.Import(grp));

            GroupMember.List lst = new GroupMember.List();
            lst.TotalItemCnt = totalnum;
            lst.Items = contracts;

            return lst;
        }

        public Group.List ListGroupsByMember(string contact_sid)
        {
            GroupService service = new GroupService(_userToken);
            GroupList data = service.ListGroupsByMember(contact_sid);

            List<Group> contracts = new List<Group>(
                               from grp in data
                               select Group.Converter.Import(grp));

            // The contracts are sorted by their Name property through DynamicComparer.
            DynamicComparer<Group> dc = new DynamicComparer<Group>("Name");
            contracts.Sort(dc.Compare);

            return new Group.List()
            {
                Items = contracts
            };
        }

        public Group.List ListGroupsForAdmin(string start, string count, string sort, string dir, string filters)
        {
            // Passes 'ViewConfig' as the permission name to ListGroupsByPermission.
            return ListGroupsByPermission(start, count, sort, dir, filters, "ViewConfig");
        }

        public object[][] ListGroupsForSimpleSelect()
        {
            GroupService service = new GroupService(_userToken);
            // All groups are listed and each becomes a [SID, Name] row.
            GroupList data = service.List(null, GroupSelectType.All);
            return data.Select(g => new object[] {
                g.SID,
                g.Name}).ToArray();
        }

        public object[][] ListNonDynamicGroupsForSimpleSelect()
        {
            GroupService service = new GroupService(_userToken);
            GroupList data = service.List(null, GroupSelectType.All);
            // Dynamic is compared by its string form, so only groups whose value prints as 'No'
            // are kept.
            return data.Where(group => group.Dynamic.ToString() == "No").Select(g => new object[] {
                g.SID,
                g.Name}).ToArray();
        }
        #endregion //Group
    }
}
