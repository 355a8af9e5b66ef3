/*
 * Stores, finds and copies file and hyperlink attachments that belong to instances, processes,
 * tasks, contacts and forms. Attachment holds one ATTACHMENTS row, and the nested
 * AttachmentService reads and writes those rows through DataService, mapping each result row back
 * with GetAttachmentFromDataRow. GetFileInfo turns an owner type and ids into a physical file
 * path. It tries legacy locations under the application folder and the storage layout built with
 * StoragePathCombine, then merges in the key|value or JSON metadata kept in a sibling file named
 * path + "_meta". MakeMetaFile writes that sidecar for uploaded temp files, and GetTempFileInfo
 * reads it back. The row methods log database errors instead of throwing, so callers see empty
 * lists, zero counts or the unchanged SID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Data;
using System.Configuration;

namespace Obvetro.Workflow.AppService
{
    public class Attachment:BaseObject
    {
        /// <summary>
        /// Names ATTACH_ID as this object's sequence column; Insert writes ID into that same
        /// column.
        /// </summary>
        public Attachment()
        {   
            _seqcolumn = "ATTACH_ID";
        }
        public string Name { get; set; }
        public string OwnerSID { get; set; }
        public string OwnerType { get; set; }
        public string Description { get; set; }
        public string FilePath { get; set; }
        public string SourcePath { get; set; }
        public string LinkRef { get; set; }
        public AttachmentType AttachmentType { get; set; }

        /// <summary>
        /// Where the stored file sits relative to an attachments root, or the target of a
        /// hyperlink. For a file with OwnerType "Task", OwnerSID "abc" and FilePath "f1" it gives
        /// "Task/abc/f1"; GetFileInfo appends it to legacy base paths.
        /// </summary>
        public string Link
        {
            get
            {
                if (this.AttachmentType == AttachmentType.HyperLink)
                {
                    // Reading Link on a hyperlink also copies LinkRef into FilePath, so this
                    // getter changes the object.
                    this.FilePath = this.LinkRef;

                    return this.LinkRef;
                }
                else
                {
                    return "" + this.OwnerType + "/" + OwnerSID + "/" + this.FilePath + "";
                }
            }
        }

        /// <summary>
        /// Data access and file lookup for attachments, bound to the caller's Token. Each method
        /// makes its own DataService from that token and adds its parameters to it before running
        /// its one statement.
        /// </summary>
        public class AttachmentService : BaseService
        {
            public AttachmentService(Token t): base(t)
            {
                
            }

            /// <summary>
            /// All live attachments of one owner, oldest first. Rows with DELETED_DATE set, which
            /// Delete produces, are left out. On a query error the error is logged and the rows
            /// built so far, usually none, are returned.
            /// </summary>
            public AttachmentList List(string ownerguid, string ownertype)
            {
                string sql = "SELECT ATTACH_GUID, ATTACH_ID, OWNER_GUID, OWNER_TYPE, ATTACH_TYPE, ATTACH_NAME, ATTACH_DESC, FILE_PATH, " +
                    "SOURCE_PATH, LINK_REF,CREATED_DATE, MODIFIED_DATE  FROM ATTACHMENTS WHERE OWNER_GUID = @owner_guid AND OWNER_TYPE = @owner_type AND DELETED_DATE IS NULL ORDER BY CREATED_DATE";

                AttachmentList list = new AttachmentList();
                var ds = new DataService(_token);
                var dt = new DataTable();

                ds.Provider.AddParameter("@owner_guid", DbType.Guid, ownerguid);
                ds.Provider.AddParameter("@owner_type", DbType.String, ownertype);

                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(sql).Rows)
                    {
                        var f = GetAttachmentFromDataRow(r);
                        list.Add(f);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex, sql);
                }

                return list;
            }

            /// <summary>
            /// Looks up one attachment by its GUID but returns a list, empty when none matches, the
            /// row is soft-deleted or the query fails; callers take FirstOrDefault.
            /// </summary>
            public AttachmentList Select(string sid)
            {
                string sql = "SELECT ATTACH_GUID, ATTACH_ID, OWNER_GUID, OWNER_TYPE, ATTACH_TYPE, ATTACH_NAME, ATTACH_DESC, FILE_PATH, " +
                    "SOURCE_PATH, LINK_REF,CREATED_DATE, MODIFIED_DATE  FROM ATTACHMENTS WHERE ATTACH_GUID = @attach_guid AND DELETED_DATE IS NULL ORDER BY CREATED_DATE";

                AttachmentList list = new AttachmentList();
                var ds = new DataService(_token);
                var dt = new DataTable();

                ds.Provider.AddParameter("@attach_guid", DbType.Guid, sid);

                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(sql).Rows)
                    {
                        var f = GetAttachmentFromDataRow(r);
                        list.Add(f);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex, sql);
                }

                return list;
            }


            /// <summary>
            /// Adds a row stamped with the current UTC time and the token user as creator.
            /// AttachmentType is stored by its enum name, which GetAttachmentFromDataRow parses
            /// back. A failed insert is only logged, and the attachment's SID is returned either
            /// way.
            /// </summary>
            public object Insert(Attachment attachment)
            {
                var ds = new DataService(_token);
                string sql = "INSERT INTO ATTACHMENTS (" +
                "ATTACH_GUID, " +
                "ATTACH_ID, " +
                "OWNER_GUID, " +
                "OWNER_TYPE, " +
                "ATTACH_TYPE, " +
                "ATTACH_NAME, " +
                "ATTACH_DESC, " +
                "FILE_PATH, " +
                "SOURCE_PATH, " +
                "LINK_REF," +
                "CREATED_DATE, CREATED_BY) " +
                " VALUES " +
                "(@attachment_guid, @attachment_id, @owner_guid,@owner_type, @attach_type,@attachment_name,@attachment_desc,@file_path,@source_path, @link_ref,@created_date,@created_by)";

                ds.Provider.AddParameter("@attachment_guid", DbType.Guid, attachment.SID);
                ds.Provider.AddParameter("@attachment_id", DbType.Int32, attachment.ID);
                ds.Provider.AddParameter("@owner_guid", DbType.Guid, attachment.OwnerSID);
                ds.Provider.AddParameter("@owner_type", DbType.String, attachment.OwnerType);
                ds.Provider.AddParameter("@attach_type", DbType.String, attachment.AttachmentType.ToString());
                ds.Provider.AddParameter("@attachment_name", DbType.String, attachment.Name);
                ds.Provider.AddParameter("@attachment_desc", DbType.String, attachment.Description);
                ds.Provider.AddParameter("@file_path", DbType.String, attachment.FilePath);
                ds.Provider.AddParameter("@source_path", DbType.String, attachment.SourcePath);
                ds.Provider.AddParameter("@link_ref", DbType.String, attachment.LinkRef);
                ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
                
                try
                {
                    ds.Provider.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    LogError(ex,  sql);
                }

                return attachment.SID;
            }


            /// <summary>
            /// Rewrites every editable column of the row matched by SID and stamps the UTC time and
            /// user. Returns the affected row count: 1 on success, 0 when no row matches or the
            /// statement failed and was logged.
            /// </summary>
            public int Update(Attachment attachment)
            {
                var ds = new DataService(_token);

                string sql = "UPDATE ATTACHMENTS SET OWNER_GUID =  @owner_guid, " +
                "OWNER_TYPE = @owner_type, " +
                "ATTACH_TYPE = @attach_type, " +
                "ATTACH_NAME = @attach_name, " +
                "ATTACH_DESC = @attachment_desc, " +
                "FILE_PATH = @file_path, " +
                "SOURCE_PATH = @source_path, " +
                "LINK_REF = @link_ref, " +
                "UPDATED_DATE = @updated_date, " +
                "UPDATED_BY = @updated_by " +
                " WHERE ATTACH_GUID = @attachment_guid";

                ds.Provider.AddParameter("@attachment_guid", DbType.Guid, attachment.SID);
                ds.Provider.AddParameter("@attachment_id", DbType.Int32, attachment.ID);
                ds.Provider.AddParameter("@owner_guid", DbType.Guid, attachment.OwnerSID);
                ds.Provider.AddParameter("@owner_type", DbType.String, attachment.OwnerType);
                ds.Provider.AddParameter("@attach_type", DbType.String, attachment.AttachmentType.ToString());
                ds.Provider.AddParameter("@attach_name", DbType.String, attachment.Name);
                ds.Provider.AddParameter("@attachment_desc", DbType.String, attachment.Description);
                ds.Provider.AddParameter("@file_path", DbType.String, attachment.FilePath);
                ds.Provider.AddParameter("@source_path", DbType.String, attachment.SourcePath);
                ds.Provider.AddParameter("@link_ref", DbType.String, attachment.LinkRef);
                ds.Provider.AddParameter("@updated_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@updated_by", DbType.Guid, _token.UserID);

                int returnValue = 0;
                try
                {
                    returnValue =  ds.Provider.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    LogError(ex, sql);
                }

                return returnValue;
            }

            /// <summary>
            /// Soft delete: the row stays, but DELETED_DATE and DELETED_BY are set, which hides it
            /// from List and Select. The boxed row count is 0 for an unknown GUID or a logged
            /// failure.
            /// </summary>
            public object Delete(string attachment_id)
            {
                var ds = new DataService(_token);
                string sql = "UPDATE ATTACHMENTS " +
                " SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by " +
                " WHERE ATTACH_GUID = @attachment_guid";

                ds.Provider.AddParameter("@attachment_guid", DbType.Guid, attachment_id);
                ds.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);
                
                int returnValue = 0;
                try
                {
                    returnValue = ds.Provider.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    LogError(ex,  sql);
                }

                return returnValue;
            }

            /// <summary>
            /// Shorthand with no file_id, which sends the instance branches down their object_sid
            /// defaults.
            /// </summary>
            public Dictionary<string, string> GetFileInfo(string owner_sid, string owner_type, string object_sid, string objtype = null)
            {
                return GetFileInfo(owner_sid, owner_type, object_sid, objtype, null);
            }
            /// <summary>
            /// Resolves an attachment to a file on storage and returns its metadata plus a
            /// "physical_path" entry, or null when the owner type is not handled, a check fails or
            /// the file is missing. owner_type is compared case-insensitively; objtype picks the
            /// sub-case for instances. Branches that read a "_meta" file fill fileInfo from it;
            /// legacy branches leave it null, so at the end only "formatted_filename" from
            /// origFname is added.
            /// </summary>
            public Dictionary<string, string> GetFileInfo(string owner_sid, string owner_type, string object_sid, string objtype, string file_id)
            {
                string sPath = null;
                string origFname = null;
                Dictionary<string, string> fileInfo = null;

                bool isCloudInstance = UseCloudFiles;
                var cloudConfig = CloudFileConfig;

                if (owner_type.Equals("instance", StringComparison.OrdinalIgnoreCase))
                {
                    Instance.InstanceService insservice = new Instance.InstanceService(_token);
                    Instance ins = insservice.Select(owner_sid);
                    
                    // Fetched up front for the comment case, which tests its SourcePath and builds
                    // the legacy path from its Link.
                    Attachment att = Select(object_sid).FirstOrDefault();  //owner may be different  owner_sid

                    //if we have a reference (custom attachment id), use that
                    string sFilenameFromObject = null;
                    // Attribute files are named by file_id when given, else by object_sid. A
                    // file_id that resolves outside the application's base folder ends the lookup
                    // with null.
                    if (objtype == "attribute")
                    {
                        if (!string.IsNullOrEmpty(file_id) && !IsInsideFolder(AppDomain.CurrentDomain.BaseDirectory, file_id))
                            return null;
                        sFilenameFromObject = string.IsNullOrEmpty(file_id) ? object_sid : file_id;
                    }
                    else if (objtype == "data")
                    {
                        InstanceTaskData.InstanceTaskDataService _datasvc = new InstanceTaskData.InstanceTaskDataService(_token);

                        var attref = _datasvc.Select(object_sid);


                        bool bFoundInAttachmentCSV = false;
                        // Value and MetaValue2 hold parallel comma-separated lists matched by
                        // position. With Value "a.pdf,b.doc", MetaValue2 "k1,k2" and file_id "k2",
                        // the file is looked up as "k2" and shown as "b.doc".
                        if (!string.IsNullOrEmpty(file_id) && !string.IsNullOrEmpty(attref.Value))
                        {
                            var filerefs = attref.Value.ToString().Split(',');
                            var origfilenames = attref.MetaValue2.ToString().Split(',');

                            for (int fx = 0; fx < filerefs.Length; fx++)
                            {
                                if (origfilenames[fx] == file_id)
                                {
                                    sFilenameFromObject = file_id;
                                    origFname = filerefs[fx];
                                    bFoundInAttachmentCSV = true;
                                    break;
                                }

                            }
                        }

                        
                        // Without a list match, a file_id naming a file that exists in temp
                        // storage is used as the name; otherwise the data row's MetaValue2 and
                        // Value give the file and display names; otherwise the name falls back to
                        // file_id or object_sid.
                        if (!bFoundInAttachmentCSV)
                        {
                            string sTempPath = TempStoragePath;
                            if (file_id != null && IsInsideFolder(sTempPath, file_id) && File.Exists(Path.Combine(sTempPath, file_id)))
                            {
                                sFilenameFromObject = string.IsNullOrEmpty(file_id) ? object_sid : file_id;
                            }
                            else if (attref != null && attref.Value != null)
                            {
                                sFilenameFromObject = attref.MetaValue2;
                                origFname = attref.Value;
                            }
                            else
                            {
                                sFilenameFromObject = string.IsNullOrEmpty(file_id) ? object_sid : file_id;
                            }
                        }
                    }
                    else if (objtype == "comment")
                    {
                        // Comment attachments show their recorded Name; the stored file is
                        // FilePath, or object_sid when FilePath is empty.
                        Attachment commentatt = Select(object_sid).FirstOrDefault();

                        origFname = commentatt.Name;

                        if (string.IsNullOrEmpty(commentatt.FilePath))
                            sFilenameFromObject = object_sid;   //there is no filepath on new comments that have just added an attachment
                        else
                            sFilenameFromObject = commentatt.FilePath;
                    } 
                    else if (objtype == "custom")
                    {
                        // Custom files are looked up by object_sid in the "data" folder, since
                        // objtype is switched before the path is built.
                        sFilenameFromObject = object_sid;
                        objtype = "data";   
                    }
                    
                    // A '/' in the name, or a comment with a SourcePath, marks a legacy file under
                    // the legacy_attachments_path setting or BaseDirectory\attachments. Comments
                    // append instance\<owner_sid>\ plus the attachment's Link; other cases append
                    // the name as it is.
                    if ((sFilenameFromObject.IndexOf('/') != -1) || (objtype == "comment" && !string.IsNullOrEmpty(att.SourcePath)))
                    {
                        sPath = (ConfigurationManager.AppSettings["legacy_attachments_path"] ?? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "attachments")) + @"\";

                        if (objtype == "comment")
                            sPath += @"instance\" + owner_sid + @"\" + att.Link;
                        else
                            sPath += sFilenameFromObject;
                    } 
                    else
                    {
                        // The instance layout needs the instance's ID, so an unknown instance ends
                        // with null.
                        if (ins == null)
                            return null;

                        // Tried in order: the folder for this objtype, then for "data" a search
                        // that also checks related instances, then the "attribute" folder. The
                        // first that exists is kept; when none does, sPath keeps the last one
                        // tried and the final existence check returns null.
                        sPath = insservice.GetInstanceAttachmentPath(ins.ID, objtype) + StorageDelimeter + sFilenameFromObject;

                        if (!FileExists(sPath) && (objtype == "data"))  //older attachments that did not record grid owner, look closer for the file
                            sPath = insservice.GetInstanceAttachmentPathCheckRelatives(ins.ID, objtype, sFilenameFromObject, ins.SID) + StorageDelimeter + sFilenameFromObject;

                        if (!FileExists(sPath))
                        {
                            string sOld = insservice.GetInstanceAttachmentPath(ins.ID, "attribute") + StorageDelimeter + sFilenameFromObject;
                            if (FileExists(sOld))
                                sPath = sOld;
                        }
                        // Metadata comes from sPath + "_meta"; the dictionary is empty when the
                        // file is missing.
                        fileInfo = GetFileInfo(sPath);
                    }
                }
                else if (owner_type.Equals("process", StringComparison.OrdinalIgnoreCase))
                {
                    Process.ProcessService psv = new Process.ProcessService(_token);
                    // Only a process the token user can list with Run permission is searched;
                    // otherwise sPath stays null and the method returns null.
                    var procs = psv.List(owner_sid, ProcessFilterType.ById, PermissionType.Run);
                    if (procs.FirstOrDefault() != null)
                    {
                        string sFilenameFromObject = null;
                        AttachmentService attSvc = new AttachmentService(_token);
                        Attachment att = attSvc.Select(object_sid).FirstOrDefault();



                        // The display name falls back to FilePath, and the stored name to
                        // object_sid, when those fields are empty.
                        origFname = string.IsNullOrEmpty(att.Name) ? att.FilePath : att.Name;
                        sFilenameFromObject = string.IsNullOrEmpty(att.FilePath) ? object_sid : att.FilePath;

                        // A recorded FilePath marks a legacy file. With the
                        // legacy_attachments_path setting, the path is that folder plus Link;
                        // without it, the path is BaseDirectory\attachments\ plus FilePath alone.
                        // No metadata is read for it.
                        if (!string.IsNullOrEmpty(att.FilePath))
                        {

                            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["legacy_attachments_path"]))
                                sPath = System.Configuration.ConfigurationManager.AppSettings["legacy_attachments_path"] + @"\" + att.Link;
                            else
                            {
                                sPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"attachments\");
                                sPath += sFilenameFromObject;
                            }
                        }
                        else
                        {
                            // Files without a FilePath sit in the process's folder under the data
                            // id, named by object_sid.
                            sPath = StoragePathCombine(AttachmentsBasePath, _token.DataID, "process", owner_sid) + StorageDelimeter + sFilenameFromObject;
                            fileInfo = GetFileInfo(sPath);
                        }
                    }
                }
                else if (owner_type.Equals("contact", StringComparison.OrdinalIgnoreCase))
                {
                    // Both ids go into the path, so names with '/', '\\' or ':', or equal to "."
                    // or "..", are refused; empty ids pass this check.
                    if (!IsPlainFileName(object_sid) || !IsPlainFileName(owner_sid))
                        return null;

                    sPath = StoragePathCombine(AttachmentsBasePath, _token.DataID, "contacts", owner_sid, "signature") + StorageDelimeter + object_sid;
                    fileInfo = GetFileInfo(sPath);
                }
                else if (owner_type.Equals("form", StringComparison.OrdinalIgnoreCase))
                {
                    // Same guard as for contacts; the file lives in the form's folder under the
                    // data id.
                    if (!IsPlainFileName(object_sid) || !IsPlainFileName(owner_sid))
                        return null;

                    sPath = StoragePathCombine(AttachmentsBasePath, _token.DataID, "form", owner_sid) + StorageDelimeter + object_sid;
                    fileInfo = GetFileInfo(sPath);
                }
                else if (owner_type.Equals("task", StringComparison.OrdinalIgnoreCase))
                {
                    string sFileName = null;
                    Task.TaskService tsvc = new Task.TaskService(_token);
                    // An unknown task leaves sPath null, so the method returns null.
                    var task = tsvc.Select(owner_sid).FirstOrDefault();
                    if (task != null)
                    {
                        var attSvc = new AttachmentService(_token);
                        var att = attSvc.Select(object_sid).FirstOrDefault();
                        if (att != null)
                        {
                            // Display and stored names fall back in the same way as in the process
                            // branch.
                            origFname = string.IsNullOrEmpty(att.Name) ? att.FilePath : att.Name;
                            sFileName = string.IsNullOrEmpty(att.FilePath) ? object_sid : att.FilePath;

                        }
               

                        // A recorded FilePath means a legacy file under
                        // BaseDirectory\attachments\task\<owner_sid>; otherwise the file sits in
                        // the storage layout under its process and task. Both paths read the
                        // "_meta" sidecar.
                        if (att != null && !string.IsNullOrEmpty(att.FilePath))
                        {
                            sPath = System.IO.Path.Combine(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"attachments\task\" + owner_sid), sFileName);
                        }
                        else
                        {
                            sPath = StoragePathCombine(AttachmentsBasePath, _token.DataID, "process", task.ProcessID, "task", owner_sid) + StorageDelimeter + sFileName;
                        }
                        fileInfo = GetFileInfo(sPath);
                    }
                }



                // Only a path that exists is returned, and physical_path is added on top of
                // whatever the metadata held.
                if (sPath != null && FileExists(sPath))
                {
                    if (fileInfo == null)
                    {
                        fileInfo = new Dictionary<string, string>(3);
                        fileInfo.Add("formatted_filename", origFname);
                    }
                    fileInfo.Add("physical_path", sPath);

                    return fileInfo;
                }

                return null;
            }

            /// <summary>
            /// Parses the "_meta" sidecar of path. Leading lines are "key|value" pairs; the first
            /// line starting with "{" begins a JSON object that runs to the end of the file, and it
            /// then replaces the pairs read before it. A missing file gives an empty dictionary. A
            /// read error, such as a line with no '|' or a repeated key, is logged, and the pairs
            /// read so far are returned.
            /// </summary>
            private Dictionary<string, string> GetFileInfo(string path)
            {
                bool bExists = FileExists(path);
                var fileInfo = new Dictionary<string, string>();

                try
                {
                    if (bExists)
                    {
                        string sJSON = null;
                        using (var sr = new StreamReader(GetFileStream(path + "_meta")))
                        {
                            string str = sr.ReadLine();
                            while (str != null)
                            {
                                // The JSON form is detected only by the opening brace and is read
                                // to the end in one piece.
                                if (str.StartsWith("{"))
                                {
                                    sJSON = str + sr.ReadToEnd();
                                    break;
                                }
                                else
                                    fileInfo.Add(str.Split('|')[0], str.Split('|')[1]);

                                str = sr.ReadLine();
                            }
                        
                            sr.Close();
                            sr.Dispose();
                        }

                        if (sJSON != null)
                            fileInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(sJSON);
                    }
                }
                catch (Exception ex) {
                    LogError(ex);
                }

                return fileInfo;
            }

            /// <summary>
            /// Reads the metadata of an uploaded temp file by key. Each "_meta" line becomes the
            /// array of its '|'-separated parts, usually [key, value], and a final
            /// ["physical_path", full path] entry is appended. A key that resolves outside
            /// TempStoragePath or names no existing file gives an empty array. This reads the local
            /// disk directly and does not parse the JSON form.
            /// </summary>
            public string[][] GetTempFileInfo(string key)
            {
                string sTempPath = TempStoragePath;

                List<string[]> fileInfo = new List<string[]>();
                if (IsInsideFolder(sTempPath, key) && File.Exists(Path.Combine(sTempPath, key)))
                {
                    using (var sr = new StreamReader(Path.Combine(sTempPath, key) + "_meta"))
                    {
                       
                        string str = sr.ReadLine();
                        while (str != null)
                        {
                            fileInfo.Add(str.Split('|'));

                            str = sr.ReadLine();
                        }
                        

                        sr.Close();
                        sr.Dispose();
                    }
                    fileInfo.Add(new string[] { "physical_path", Path.Combine(sTempPath, key) });
                }

                return fileInfo.ToArray();
            }

            /// <summary>
            /// True only when basePath combined with name resolves inside basePath, compared
            /// without case. The trailing separator stops sibling folders from matching: with base
            /// "C:\temp", "a.txt" gives "C:\temp\a.txt" and passes, while "..\x" gives "C:\x" and
            /// "..\temp2\x" gives "C:\temp2\x", and both fail. A rooted name replaces the base in
            /// Path.Combine and is judged by where it points. Empty names and paths that throw are
            /// rejected.
            /// </summary>
            private static bool IsInsideFolder(string basePath, string name)
            {
                if (string.IsNullOrEmpty(name))
                    return false;

                try
                {
                    // An empty basePath stands for the current directory.
                    string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath)
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    string full = Path.GetFullPath(Path.Combine(basePath ?? string.Empty, name));
                    return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// Accepts a name only when it has no '/', '\\' or ':' and is not "." or "..", so it
            /// stays a single path segment. Null or empty counts as plain.
            /// </summary>
            private static bool IsPlainFileName(string name)
            {
                if (string.IsNullOrEmpty(name))
                    return true;

                return name.IndexOfAny(new[] { '/', '\\', ':' }) == -1 && name != "." && name != "..";
            }


            /// <summary>
            /// Copies a task attachment's file and its "_meta" to a new task and inserts the
            /// matching row, returning the new attachment's SID, or null when the original row is
            /// not found. The source path follows the task branch of GetFileInfo: legacy under
            /// BaseDirectory\attachments\task when FilePath is set, else the storage layout. The
            /// copy always lands in the storage layout.
            /// </summary>
            public string CopyTaskAttachmentToNewTask(string orig_attachment_sid, string orig_task_sid, string orig_process_sid, string new_task_sid, string new_process_sid)
            {
                Attachment origatt = Select(orig_attachment_sid).FirstOrDefault();

                if (origatt == null)
                    return null;

                string origFname = null; 
                string sPath = null;

                origFname = string.IsNullOrEmpty(origatt.Name) ? origatt.FilePath : origatt.Name;
                string fileName = string.IsNullOrEmpty(origatt.FilePath) ? orig_attachment_sid : origatt.FilePath;

                string sBasePath = AttachmentsBasePath;
                if (!string.IsNullOrEmpty(origatt.FilePath))
                {
                    sPath = System.IO.Path.Combine(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"attachments\task\" + orig_task_sid), fileName);
                    
                }
                else
                {
                    sPath = StoragePathCombine(sBasePath, _token.DataID, "process", orig_process_sid, "task", orig_task_sid) + StorageDelimeter + fileName;
                }

                // The copy's SID also names the new stored file, so the inserted row and the file
                // share that id.
                Attachment att = (Attachment)origatt.GetCopyForInsert();

                string newfid = att.SID;                
               

                string newPath = StoragePathCombine(sBasePath, _token.DataID, "process", new_process_sid, "task", new_task_sid);
                // Local storage needs the folder created first; with cloud files no folder is
                // made.
                if (!UseCloudFiles && !Directory.Exists(newPath))
                    Directory.CreateDirectory(newPath);

                string sNewFile = newPath + StorageDelimeter + newfid;

                CopyStoredFile(sPath, sNewFile);
                CopyStoredFile(sPath + "_meta", sNewFile + "_meta");

                // The copy is always a File owned by the new task, and it keeps the original's
                // display name.
                att.AttachmentType = AttachmentType.File;
   
                att.Name = origFname;
                att.OwnerType = "Task";
                att.OwnerSID = new_task_sid;

                // Insert logs failures instead of throwing, so the SID comes back either way.
                this.Insert(att);

                return att.SID;
            }

            /// <summary>
            /// Maps one ATTACHMENTS row into an Attachment bound to this service's token. Text
            /// columns use ToString, so NULLs become empty strings; a NULL ATTACH_NAME falls back
            /// to FILE_PATH. ATTACH_TYPE must hold an AttachmentType name, or Enum.Parse throws.
            /// </summary>
            internal Attachment GetAttachmentFromDataRow(DataRow r)
            {
                Attachment a = new Attachment();

                a._sid = ParseGuid(r["ATTACH_GUID"]); 
                a._id = int.Parse(r["ATTACH_ID"].ToString());
                a.OwnerSID = ParseGuid(r["OWNER_GUID"]);
                a.OwnerType = r["OWNER_TYPE"].ToString();
                if (r["ATTACH_NAME"] != DBNull.Value)
                    a.Name = r["ATTACH_NAME"].ToString();
                else
                    a.Name = r["FILE_PATH"].ToString();

                a.Description = r["ATTACH_DESC"].ToString();
                a.AttachmentType = (AttachmentType)Enum.Parse(typeof(AttachmentType), r["ATTACH_TYPE"].ToString()); ;
                a.FilePath = r["FILE_PATH"].ToString();
                a.SourcePath = r["SOURCE_PATH"].ToString();
                a.LinkRef = r["LINK_REF"].ToString();


                a._token = this._token;

                // Dates are read only when the query returned those columns; a NULL MODIFIED_DATE
                // keeps the object's existing value.
                a._createddate = r.Table.Columns.Contains("CREATED_DATE") ? (DateTime)r["CREATED_DATE"] : a.CreatedDate;
                a._modifieddate = r.Table.Columns.Contains("MODIFIED_DATE") ? (r["MODIFIED_DATE"] == DBNull.Value ? a.ModifiedDate : (DateTime)r["MODIFIED_DATE"]) : a.ModifiedDate;

                return a;
            }


            /// <summary>
            /// Display name of the attachment with this GUID; an empty string for an empty id.
            /// </summary>
            public string GetFileName(string file_sid)
            {
                if (string.IsNullOrEmpty(file_sid))
                    return string.Empty;

                return Select(file_sid).FirstOrDefault().Name;
            }

            /// <summary>
            /// Writes the sidecar sTempFilePath + "_meta" as "key|value" lines in the format that
            /// GetFileInfo and GetTempFileInfo read. The lines hold the MIME type, byte length,
            /// key, temp path, original name and a formatted name. Backslashes in temppath are
            /// doubled, so "C:\t\a" is stored as "C:\\t\\a", and commas in formatted_filename
            /// become underscores, so "a,b.txt" gives "a_b.txt". Returns sFileKey unchanged.
            /// </summary>
            public string MakeMetaFile(string sTempFilePath, string sFileKey, string sFileName)
            {
                var fs = File.OpenRead(sTempFilePath);
                var fslen = fs.Length;

                fs.Close();
                fs.Dispose();

                

                Dictionary<string, string> metata = new Dictionary<string, string>();
                metata["contenttype"] = GetMimeType(sTempFilePath);
                metata["length"] = fslen.ToString();
                metata["key"] = sFileKey;
                metata["temppath"] = sTempFilePath.Replace("\\", "\\\\");
                metata["filename"] = sFileName;
                metata["formatted_filename"] = sFileName.Replace(",", "_");

                

                using (StreamWriter outfile = new StreamWriter(sTempFilePath + "_meta"))
                {
                    foreach (string s in metata.Keys)
                    {
                        outfile.WriteLine(s + "|" + metata[s]);
                    }

                    outfile.Close();
                    outfile.Dispose();
                }

                return sFileKey;
            }

            /// <summary>
            /// MIME type from the Windows registry value
            /// HKEY_CLASSES_ROOT\&lt;extension&gt;\Content Type, with the extension lower-cased, so
            /// ".PDF" looks under ".pdf". Falls back to application/octet-stream when the key or
            /// value is absent.
            /// </summary>
            public string GetMimeType(string Filename)
            {
                string mime = @"application/octet-stream";

                string ext = Path.GetExtension(Filename).ToLower();

                Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(ext);

                if (rk != null && rk.GetValue("Content Type") != null)
                    mime = rk.GetValue("Content Type").ToString();

                return mime;
            }


        }

    }

    /// <summary>
    /// A plain list of Attachment, the type that List and Select return.
    /// </summary>
    public class AttachmentList : List<Attachment>
    {
        public AttachmentList()
        { 
        }
    }
}
