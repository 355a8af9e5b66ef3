/*
 * Applies patch packages to an installed application. A zip is extracted into a per-run folder
 * under the patches path. A background thread then runs the matching database scripts against each
 * data instance and copies changed files into the application folders. Run state lives in instance
 * fields (PatchSID, PatchFolder, the skip flags, LogEntries), so UpdateSystem must set them before
 * ApplyUpdates starts. Progress goes to a "<SID>.status" file holding only the latest message, the
 * final entry list is serialized to "<SID>.log", and MonitorFileUpdates, ListLogs and
 * ExportUpdateLog read those files back so a caller can poll a run by its SID.
 */
using static Obvetro.Workflow.AppService.Attachment;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Obvetro.ObjConversionService;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace Obvetro.Workflow.AppService
{
    public class SystemUpdater
    {
        /// <summary>
        /// Names of the top-level folders inside a patch archive. UpdateFile matches the first path
        /// segment against them to pick a destination folder. WINDOWS_SERVICES has no case there,
        /// so such files take the default branch.
        /// </summary>
        public static class PatchSubFolder
        {
            public const string RESOURCES = "resources";
            public const string AUTHORIZATION = "authorization";
            public const string SERVICE = "service";
            public const string WINDOWS_SERVICES = "windowsservices";
            public const string CLIENT = "client";
        }

        #region Properties

        /// <summary>
        /// Root folder for extracted patches, logs and settings. The constructor sets it once, from
        /// the patches_path app setting or from RootPath\patches.
        /// </summary>
        public string PatchPath { get; set; }

        public string[] DestinationPaths { get; set; }

        /// <summary>
        /// Subfolder of PatchPath holding the current extraction. UpdateSystem sets it to the run's
        /// SID, and file listing, script lookup and source paths all depend on it.
        /// </summary>
        public string PatchFolder { get; set; }

        /// <summary>
        /// Install root derived from the running folder in the constructor. It is lower-cased
        /// because the base directory is lowered before splitting.
        /// </summary>
        public string RootPath { get; set; }

        /// <summary>
        /// Identifies one run and names the extraction folder and the .status and .log files.
        /// </summary>
        public string PatchSID { get; set; }

        public string PatchLogFolder { get; set; }

        /// <summary>
        /// Saved override settings win over appSettings, and an empty string in either is treated
        /// as unset. Reading it requires OverridesTable to be non-null.
        /// </summary>
        public string OverrideDestinationPaths
        {
            get
            {
                if (!string.IsNullOrEmpty(OverridesTable["OverrideDestinationPaths"] as string))
                    return OverridesTable["OverrideDestinationPaths"] as string;

                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["override_application_path"]))
                    return ConfigurationManager.AppSettings["override_application_path"];

                return null;
            }
        }

        /// <summary>
        /// Only appSettings is consulted here, because the constructor reads this before
        /// OverridesTable is loaded from a file under the patches path.
        /// </summary>
        public string OverridePatchesPath
        {
            get
            {
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["patches_path"]))
                    return ConfigurationManager.AppSettings["patches_path"];
                
                return null;
            }
        }

        /// <summary>
        /// A value of "Standard" or "Advanced" (any case) overrides the layout detected from the
        /// folder. The constructor ignores any other value.
        /// </summary>
        public string OverrideAppConfiguration
        {
            get
            {
                if (!string.IsNullOrEmpty(OverridesTable["OverrideConfiguration"] as string))
                    return OverridesTable["OverrideConfiguration"] as string;

                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["override_application_configuration"]))
                    return ConfigurationManager.AppSettings["override_application_configuration"];

                return null;
            }
        }

        /// <summary>
        /// When set, UpdateDatabase runs scripts against this single connection instead of every
        /// instance loaded from the database.
        /// </summary>
        public string OverrideInstanceConnection
        {
            get
            {
                if (!string.IsNullOrEmpty(OverridesTable["OverrideConnectionString"] as string))
                    return OverridesTable["OverrideConnectionString"] as string;

                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["override_instance_connection"]))
                    return ConfigurationManager.AppSettings["override_instance_connection"];

                return null;
            }
        }

        public string OverrideInstanceProvider
        {
            get
            {
                if (!string.IsNullOrEmpty(OverridesTable["OverrideProvider"] as string))
                    return OverridesTable["OverrideProvider"] as string;

                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["override_instance_provider"]))
                    return ConfigurationManager.AppSettings["override_instance_provider"];

                return null;
            }
        }

        /// <summary>
        /// Version string used instead of the application's file version when choosing scripts. It
        /// needs at least four dot-separated parts.
        /// </summary>
        public string OverrideAppVersion { get; set; }

        public bool SkipDBScripts { get; set; }

        public bool SkipFileUpdates { get; set; }

        /// <summary>
        /// Comma-separated name fragments. When non-empty, GetLatestDBScripts selects scripts by
        /// these instead of by version.
        /// </summary>
        public string SelectedScripts { get; set; }

        public bool IsStandard { get; set; }

        /// <summary>
        /// Deserialized from patch_settings.config, or empty when that file is absent. The override
        /// properties read their keys from it.
        /// </summary>
        public Hashtable OverridesTable { get; set; }

        /// <summary>
        /// The Destination_* properties give folders relative to a destination path. They differ
        /// between the standard layout (everything under Web) and the advanced one (a separate API
        /// folder).
        /// </summary>
        public string Destination_Resources
        {
            get
            {
                return IsStandard ? "Web\\Resources" : "Resource";
            }
        }

        public string Destination_Authorization
        {
            get
            {
                return IsStandard ? "Web\\Authorization" : "API\\Authorization";
            }
        }

        public string Destination_Service
        {
            get
            {
                return IsStandard ? "Web\\Service" : "API\\Service";
            }
        }

        public string Destination_Client
        {
            get
            {
                return IsStandard ? "Web" : "Obvetro5";
            }
        }

        public string Destination_Plugins
        {
            get
            {
                return "Plugins";
            }
        }

        public string Destination_WindowServices
        {
            get
            {
                return "WindowsServices";
            }
        }

        /// <summary>
        /// Collects status, database and file entries for the current run. It is serialized to the
        /// .log file when the run ends.
        /// </summary>
        public List<UpdateLogEntry> LogEntries { get; set; }

        #endregion

        #region Constructor

        public SystemUpdater()
        {
            // Example: base "c:\site\api\" splits into c:, site, api and an empty tail. "api" is
            // at index 2, so apiPos is 1 and RootPath becomes "c:\site".
            var fldrs = AppDomain.CurrentDomain.BaseDirectory.ToLowerInvariant().Split('\\');
            int apiPos = -1;
            if (Array.IndexOf(fldrs, "api") != -1)
            {
                apiPos = Array.IndexOf(fldrs, "api") - 1;
            }
            else if (Array.IndexOf(fldrs, "obvetro5") != -1)
            {
                // For the client folder name the root includes that folder itself, unlike the api
                // and web cases, which take its parent.
                apiPos = Array.IndexOf(fldrs, "obvetro5");
                IsStandard = true;
            }
            else if (Array.IndexOf(fldrs, "web") != -1)
            {
                apiPos = Array.IndexOf(fldrs, "web") - 1;
                IsStandard = true;
            }

            // If no marker folder matches, apiPos stays -1, Take(0) yields nothing and RootPath is
            // an empty string.
            RootPath = string.Join("\\", fldrs.Take(apiPos + 1).ToArray());

            // OverridePatchesPath reads only appSettings, so it can be used before OverridesTable
            // exists.
            this.PatchPath = OverridePatchesPath ?? Path.Combine(RootPath, "patches");

            try
            {

                if (!Directory.Exists(PatchPath))
                {
                    Directory.CreateDirectory(PatchPath);
                }
            }
            catch (Exception ex)
            {
                // The original exception is replaced by a message explaining how to grant access
                // or configure patches_path.
                throw new Exception("Cannot create folder \"" + PatchPath + "\".\n Please create the folder, give write permissions to your application pool account to this path, or configure <app key=\"patches_path\" value=[your path] />  in the web.config appSettings to your custom patches path.");
            }

            if (!Directory.Exists(Path.Combine(PatchPath, "logs")))
            {
                Directory.CreateDirectory(Path.Combine(PatchPath, "logs"));
            }
            PatchLogFolder = Path.Combine(PatchPath, "logs");

            if (!Directory.Exists(Path.Combine(PatchPath, "settings")))
            {
                Directory.CreateDirectory(Path.Combine(PatchPath, "settings"));
            }

            // The table read here backs the Override* properties, so it must be loaded before the
            // checks below use them.
            if (File.Exists(Path.Combine(Path.Combine(PatchPath, "settings"), "patch_settings.config")))
            {
                var configDoc = new XmlDocument();
                configDoc.Load(Path.Combine(Path.Combine(PatchPath, "settings"), "patch_settings.config"));
                OverridesTable = new BaseService().Deserialize(configDoc.OuterXml, typeof(Hashtable)) as Hashtable;
            }
            else
            {
                OverridesTable = new Hashtable();
            }

            // Explicit configuration takes precedence over the IsStandard value inferred from the
            // folder names above.
            if (OverrideAppConfiguration != null)
            {
                if (OverrideAppConfiguration.Equals("Standard", StringComparison.OrdinalIgnoreCase))
                {
                    IsStandard = true;
                }
                else if (OverrideAppConfiguration.Equals("Advanced", StringComparison.OrdinalIgnoreCase))
                {
                    IsStandard = false;
                }
            }

            if (OverrideDestinationPaths != null)
            {
                // Entries may be separated by newlines or commas, so "c:\a, c:\b" gives two
                // trimmed paths. UpdateFile only uses the first one.
                DestinationPaths = OverrideDestinationPaths.Split(new string[] { "\n", "," }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
            }
            else
            {
                DestinationPaths = new string[] { RootPath };
            }
        }

        #endregion

        /// <summary>
        /// Replaces the whole override table from flat rows and writes it to patch_settings.config,
        /// so the next SystemUpdater constructed picks it up. This instance's IsStandard and
        /// DestinationPaths are not recomputed.
        /// </summary>
        public void SaveOverrideSettings(object[][] overrideSettingsData)
        {
            OverridesTable = new CollectionConverter().ConvertFlatArrayToHashTable(overrideSettingsData);

            var configDoc = BaseService.SerializeToDoc(OverridesTable);

            configDoc.Save(Path.Combine(Path.Combine(PatchPath, "settings"), "patch_settings.config"));
        }

        /// <summary>
        /// Starts a run from either an uploaded attachment (PatchSID key) or a file path (PatchPath
        /// key) and returns the SID that callers poll. Zip files are extracted synchronously and
        /// then applied on a background thread, while .log files are imported as an existing run's
        /// log. Other extensions do nothing beyond producing a fresh SID.
        /// </summary>
        public string UpdateSystem(Hashtable updateOptions)
        {
            // Local-time stamp with second precision. It names the extraction folder and the
            // status and log files.
            PatchSID = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            var attachKey = updateOptions["PatchSID"] as string;

            var patchPath = updateOptions["PatchPath"] as string;

            // Convert.ToBoolean turns a missing key (null) into false.
            SkipDBScripts = Convert.ToBoolean(updateOptions["SkipDBScripts"]);

            SkipFileUpdates = Convert.ToBoolean(updateOptions["SkipFileUpdates"]);

            SelectedScripts = updateOptions["RunOnlyFollowingScripts"] as string;

            OverrideAppVersion = updateOptions["AssumeVersion"] as string;
            string patchFile = null;

            if (attachKey != null)
            {
                // Attachment uploads are stored in the temp folder under their key. The temp_path
                // setting overrides the default folder beside the application.
                string tempPath = ConfigurationManager.AppSettings["temp_path"] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");

                var asSvc = new AttachmentService(null);

                // Takes the second column of the first row returned for the key as the file name.
                // Copying the upload to that name restores its extension, which the dispatch below
                // depends on.
                patchFile = asSvc.GetTempFileInfo(attachKey)[0][1];

                if (File.Exists(Path.Combine(tempPath, patchFile)))
                {
                    File.Delete(Path.Combine(tempPath, patchFile));
                }

                File.Copy(Path.Combine(tempPath, attachKey), Path.Combine(tempPath, patchFile), true);

                patchFile = Path.Combine(tempPath, patchFile);
            }
            else if (patchPath != null)
            {
                patchFile = patchPath;

            }

            // The match is a case-insensitive substring test anywhere in the path, and ".zip" is
            // checked before ".log".
            if (patchFile.IndexOf(".zip", StringComparison.OrdinalIgnoreCase) != -1)
            {
                // Extraction and all later file lookups use PatchPath\PatchSID.
                PatchFolder = PatchSID;

                UpdatePatchStatus("Starting patch extraction..." + Path.GetFileName(patchFile), true);

                ExtractZipFile(patchFile, null);

                //Creating entry collection inside updateSystem thread
                LogEntries = new List<UpdateLogEntry>();

                UpdatePatchStatus("Extracted patch from file:" + Path.GetFileName(patchFile), true);

                UpdatePatchStatus("Patch update processing - " + PatchSID + " ....", true);

                //Create update thread here
                var writeThread = new Thread(new ThreadStart(this.ApplyUpdates));

                // The thread reads this instance's fields, so UpdateSystem returns the SID at once
                // while database and file updates continue. Progress is visible only through the
                // status and log files.
                writeThread.Start();
            }
            else if (patchFile.IndexOf(".log", StringComparison.OrdinalIgnoreCase) != -1)
            {
                // When importing a log, its file name without ".log" becomes the SID, and any log
                // already stored under that SID is replaced.
                PatchSID = Path.GetFileName(patchFile).Replace(".log", "");
                if (File.Exists(Path.Combine(PatchLogFolder, PatchSID + ".log")))
                {
                    File.Delete(Path.Combine(PatchLogFolder, PatchSID + ".log"));
                }
                File.Move(patchFile, Path.Combine(PatchLogFolder, PatchSID + ".log"));
            }

            return PatchSID;
        }

        private void ApplyUpdates()
        {
            try
            {
                // Database scripts run before file copies. Each step returns its own entries,
                // which are appended after the status entries added along the way.
                LogEntries.AddRange(UpdateDatabase());

                LogEntries.AddRange(ApplyFileUpdates());

                var tempGuid = Guid.NewGuid().ToString();

                // Saving under a temporary name and then moving means "<SID>.log" appears only
                // once it is complete. Until then MonitorFileUpdates falls back to the status
                // file.
                BaseService.SerializeToDoc(LogEntries).Save(Path.Combine(PatchLogFolder, tempGuid + ".log"));

                File.Move(Path.Combine(PatchLogFolder, tempGuid + ".log"), Path.Combine(PatchLogFolder, PatchSID + ".log"));
            }
            catch (Exception ex)
            {
                // On any failure, the entries gathered so far are written directly under the SID
                // name so the run still leaves a log.
                UpdatePatchStatus("EXCEPTION!: Update failed. " + ex.Message, true);
                BaseService.SerializeToDoc(LogEntries).Save(Path.Combine(PatchLogFolder, PatchSID + ".log"));
            }
        }

        /// <summary>
        /// Copies every extracted file to its destination through UpdateFile. It returns entries
        /// only for files that were copied or failed, so identical files are counted but not
        /// listed.
        /// </summary>
        private List<UpdateLogEntry> ApplyFileUpdates()
        {
            UpdatePatchStatus("Beginning file updates...", true);

            var entryCollection = new List<UpdateLogEntry>();

            if (!SkipFileUpdates)
            {
                // Paths are made relative by removing the extraction folder prefix, which leaves a
                // leading separator, as in "\service\bin\a.dll". UpdateFile appends them to the
                // same prefix.
                var fileListToUpdate = Directory.GetFiles(Path.Combine(PatchPath, PatchFolder), "*.*", SearchOption.AllDirectories).ToList().Select(s => s.Replace(Path.Combine(PatchPath, PatchFolder), "")).ToList();

                var totalCount = fileListToUpdate.Count();

                int counter = 0;
                int counterUpdated = 0;
                foreach (var fileToUpdate in fileListToUpdate)
                {
                    var currentEntry = UpdateFile(fileToUpdate);

                    if (currentEntry.Updated || currentEntry.Exception != null)
                    {
                        entryCollection.Add(currentEntry);

                        counterUpdated++;
                    }

                    counter++;
                    // Per-file progress only overwrites the status file (logEntry false), so the
                    // log is not filled with one entry per file. The final count below is logged.
                    UpdatePatchStatus(counter
                        + " files out of " + totalCount
                        + " files processed.", false);
                }

                UpdatePatchStatus(counter
                    + " files out of " + totalCount
                    + " files processed.", true);

                UpdatePatchStatus("File updates complete. " + counterUpdated + " updated", true);
            }
            else
            {
                UpdatePatchStatus("File updates skipped.", true);
            }

            return entryCollection;
        }

        /// <summary>
        /// Returns the stored log as XML, or an empty document when no log exists for that SID.
        /// </summary>
        public XmlDocument ExportUpdateLog(string sPatchSID)
        {
            var updateLogDoc = new XmlDocument();

            if (File.Exists(Path.Combine(PatchLogFolder, sPatchSID + ".log")))
            {
                updateLogDoc.Load(Path.Combine(PatchLogFolder, sPatchSID + ".log"));
            }

            return updateLogDoc;
        }

        /// <summary>
        /// Serves polling clients by returning a page of log entries for a SID, optionally filtered
        /// by entry type, with column headers and the total count.
        /// </summary>
        public DataItemsContainer MonitorFileUpdates(string sPatchSID, string sLogType, int start, int count)
        {
            var returnContainer = new DataItemsContainer();
            returnContainer.ColumnHeaders = true;

            var conv = new CollectionConverter();

            List<UpdateLogEntry> patchEntries = new List<UpdateLogEntry>();

            if (File.Exists(Path.Combine(PatchLogFolder, sPatchSID + ".log")))
            {
                XmlDocument logDoc = new XmlDocument();
                logDoc.Load(Path.Combine(PatchLogFolder, sPatchSID + ".log"));

                patchEntries = BaseService.Deserialize(logDoc.OuterXml, typeof(List<UpdateLogEntry>), null) as List<UpdateLogEntry>;

                if (sLogType != null)
                {
                    // The type name is parsed case-insensitively. A name that matches no
                    // UpdateLogEntryType value makes Enum.Parse throw.
                    var logType = (UpdateLogEntryType)Enum.Parse(typeof(UpdateLogEntryType), sLogType, true);
                    patchEntries = patchEntries.Where(le => le.EntryType == logType).ToList();
                }
            }

            // While a run is in progress there is no log yet, so the latest status message is
            // returned as a single entry in FileName. This also happens when a filter leaves no
            // entries.
            if (File.Exists(Path.Combine(PatchLogFolder, sPatchSID + ".status")) && patchEntries.Count == 0)
            {
                try
                {
                    using (StreamReader sr = new StreamReader(Path.Combine(PatchLogFolder, sPatchSID + ".status")))
                    {
                        var currentContents = sr.ReadToEnd();

                        var le = new UpdateLogEntry { FileName = currentContents };

                        patchEntries.Add(le);

                        sr.Close();
                        sr.Dispose();
                    }
                }
                catch
                {
                    // Reading can fail while UpdatePatchStatus is rewriting the file, in which
                    // case a placeholder entry is returned instead.
                    var le = new UpdateLogEntry { FileName = "Processing Updates...." };

                    patchEntries.Add(le);
                }
            }
            // Paging applies only with a non-negative start and more than one entry. Example: with
            // 10 entries, start 8 and count 5 give end 10 and two items, while start 12 is clamped
            // to 10 and yields none.
            if (start > -1 && patchEntries.Count > 1)
            {
                start = Math.Min(start, patchEntries.Count);
                int end = Math.Min(start + count, patchEntries.Count);
                returnContainer.Items = conv.ConvertCollectionToFlatArray(patchEntries.GetRange(start, end - start), true);
            }
            else
            {
                returnContainer.Items = conv.ConvertCollectionToFlatArray(patchEntries, true);
            }

            // The total is the filtered count before paging, so clients can compute page numbers.
            returnContainer.TotalItemCnt = patchEntries.Count();

            return returnContainer;
        }

        /// <summary>
        /// Maps one relative patch path to its destination under DestinationPaths[0], copies the
        /// file when it is new or different, and records the outcome. Failures inside the try
        /// become entries with Exception set instead of stopping the run.
        /// </summary>
        private UpdateLogEntry UpdateFile(string patchFilePath)
        {
            UpdateLogEntry updateLog = new UpdateLogEntry { EntryType = UpdateLogEntryType.File };

            // Leading segments equal to the client folder name or "web" are skipped, so the next
            // segment decides the mapping. SkipWhile stops at the first other segment.
            var fileParts = patchFilePath.Split(new char[] { '\\', Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).SkipWhile((s) => s.Equals("obvetro5", StringComparison.OrdinalIgnoreCase) || s.Equals("web", StringComparison.OrdinalIgnoreCase)).ToArray();

            updateLog.FileName = Path.GetFileName(patchFilePath);
            updateLog.SourcePath = Path.Combine(PatchPath, PatchFolder) + patchFilePath;


            var destinationPath = DestinationPaths[0];
            var destFldr = string.Empty;
            // Example: "\service\bin\a.dll" gives the parts service, bin and a.dll. The service
            // case sets Destination_Service and strips the first part, giving
            // root\Web\Service\bin\a.dll in the standard layout or root\API\Service\bin\a.dll
            // otherwise.
            var path1st = fileParts[0].ToLowerInvariant();

            var strippedPath = string.Empty;


            switch (path1st)
            {
                case PatchSubFolder.AUTHORIZATION:
                    destFldr = Destination_Authorization;
                    strippedPath = string.Join("\\", fileParts.Skip(1).ToArray());
                    break;
                case PatchSubFolder.CLIENT:
                    destFldr = Destination_Client;
                    strippedPath = string.Join("\\", fileParts.Skip(1).ToArray());
                    break;
                case PatchSubFolder.SERVICE:
                    destFldr = Destination_Service;
                    strippedPath = string.Join("\\", fileParts.Skip(1).ToArray());
                    break;
                case PatchSubFolder.RESOURCES:
                    destFldr = Destination_Resources;
                    strippedPath = string.Join("\\", fileParts.Skip(1).ToArray());
                    break;
                default:
                    // Unrecognized top folders keep every segment. The path goes under the client
                    // folder only when the original path contains the client folder name followed
                    // by "\web"; otherwise it goes directly under the destination root.
                    if (patchFilePath.IndexOf("obvetro5\\web", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        destFldr = Destination_Client;
                    }
                    strippedPath = string.Join("\\", fileParts.ToArray());
                    break;
            }

            destinationPath = Path.Combine(Path.Combine(destinationPath, destFldr), strippedPath);

            // New files skip comparison and are always copied, while existing ones are copied only
            // when their hashes differ.
            updateLog.IsNew = !File.Exists(destinationPath);

            var destFile = new FileInfo(destinationPath);
            var update = true;

            try
            {
                if (!updateLog.IsNew)
                {
                    update = !FileComparer.CompareFiles(Path.Combine(PatchPath, PatchFolder) + patchFilePath, destinationPath);
                }

                if (!Directory.Exists(Path.GetDirectoryName(destinationPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                }

                if (update)
                {
                    //If in BIN flder, use RegEx to replace BIN with BIN_COPY
                    //add .copy to the file and move the bin site over...
                    if (destinationPath.IndexOf("\\bin\\", StringComparison.OrdinalIgnoreCase) != -1 && destinationPath.IndexOf(AppDomain.CurrentDomain.BaseDirectory, StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        // Applies only to bin folders under the running application's base
                        // directory. Every "\bin\" becomes "\bin_copy\" and ".copy" is appended,
                        // so "...\api\bin\a.dll" becomes "...\api\bin_copy\a.dll.copy" and loaded
                        // assemblies are not overwritten.
                        Regex rgx = new Regex("\\\\bin\\\\", RegexOptions.IgnoreCase);
                        destinationPath = rgx.Replace(destinationPath, @"\bin_copy\") + ".copy";
                        if (!Directory.Exists(Path.GetDirectoryName(destinationPath)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                        }
                    }
                    File.Copy(Path.Combine(PatchPath, PatchFolder) + patchFilePath, destinationPath, true);
                }
                // The destination is recorded even when the file was identical and not copied.
                updateLog.DestinationPath = destinationPath;

                updateLog.Updated = update;
                updateLog.UpdateDate = DateTime.Now;
            }
            catch (Exception ex)
            {
                updateLog.Updated = false;
                updateLog.Exception = ex.Message;
                updateLog.UpdateDate = DateTime.Now;
            }

            return updateLog;
        }

        /// <summary>
        /// Overwrites the status file with only the latest message, and with logEntry true also
        /// appends a Status entry to LogEntries. Any exception, such as the file being held by a
        /// reader, is swallowed so status reporting never aborts a run.
        /// </summary>
        private void UpdatePatchStatus(string sStatus, bool logEntry)
        {
            var sPatchStatusFilePath = Path.Combine(PatchLogFolder, PatchSID + ".status");


            try
            {
                using (StreamWriter sw = new StreamWriter(sPatchStatusFilePath))
                {
                    sw.Write(sStatus);
                    sw.Close();
                    sw.Dispose();
                }

                if (logEntry)
                {
                    LogEntries.Add(new UpdateLogEntry { EntryType = UpdateLogEntryType.Status, Results = sStatus, UpdateDate = DateTime.Now });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs the selected scripts against each data instance whose provider matches the script.
        /// It returns one entry per result row or per failed execution.
        /// </summary>
        public List<UpdateLogEntry> UpdateDatabase()
        {
            var scriptOutputItems = new List<UpdateLogEntry>();
            var sysSettingsSvc = new SystemSettings.SystemSettingsService();
            SortedList dataInstances = new SortedList();
            // An override connection replaces the instance list with a single instance keyed
            // "Override", built from Connection, Provider and ID settings.
            if (OverrideInstanceConnection != null)
            {
                var di = new DataInstance();
                var csSetting = new SystemSettings
                {
                    Key = "Connection",
                    Value = OverrideInstanceConnection
                };

                var provSetting = new SystemSettings
                {
                    Key = "Provider",
                    Value = OverrideInstanceProvider
                };

                var idSetting = new SystemSettings
                {
                    Key = "ID",
                    Value = "Override"
                };

                var diSettings = new SystemSettingsList();
                diSettings.AddRange(new[] { csSetting, provSetting, idSetting });

                di.SystemSettings = diSettings;
                dataInstances.Add("Override", di);
            }
            else
            {
                dataInstances = sysSettingsSvc.LoadAllDataInstancesFromDB();
            }

            // The list is empty when SkipDBScripts is set, so the loops below run nothing.
            var sqlScriptsPaths = GetLatestDBScripts();

            UpdatePatchStatus("Begin database scripts...", true);

            foreach (string instanceID in dataInstances.Keys)
            {
                var di = (DataInstance)dataInstances[instanceID];

                foreach (string sUpdateScriptPath in sqlScriptsPaths)
                {
                    // The provider is inferred from the script path. A path naming no known
                    // provider gives null and matches no instance.
                    if (di.Provider.Equals(GetProviderNameForScript(sUpdateScriptPath), StringComparison.OrdinalIgnoreCase))
                    {
                        var sScriptContent = GetDBScriptContents(sUpdateScriptPath);

                        var provider = new Obvetro.DataService.Provider(di.ConnectionString, di.Provider);

                        UpdatePatchStatus("Executing " + Path.GetFileName(sUpdateScriptPath) + " on Instance: " + di.ID, true);

                        object scriptRes = null;

                        try
                        {
                            // Exceptions are turned into their message so one failing script does
                            // not stop the remaining scripts or instances.
                            scriptRes = provider.ExecuteScript(sScriptContent);
                        }
                        catch (Exception ex)
                        {
                            scriptRes = ex.Message;
                        }

                        // Each row reads as [0] success flag, [1] error text, [2] script text, [3]
                        // results. A successful row logs the script when present and otherwise the
                        // results.
                        if (scriptRes is List<object[]>)
                        {
                            (scriptRes as List<object[]>).ForEach((ro) =>
                            {
                                var le = new UpdateLogEntry { EntryType = UpdateLogEntryType.Database };

                                le.FileName = Path.GetFileName(sUpdateScriptPath);
                                le.DestinationPath = di.ID;
                                le.UpdateDate = DateTime.Now;

                                if ((bool)ro[0])
                                {
                                    le.Successful = true;

                                    if (ro[2] != null)
                                    {
                                        le.Script = ro[2] as string;
                                    }
                                    else
                                    {
                                        le.Results = ro[3] as string;
                                    }
                                }
                                else
                                {
                                    le.Successful = false;
                                    le.Exception = ro[1] as string;
                                    le.Script = ro[2] as string;
                                }

                                scriptOutputItems.Add(le);
                            });
                        }
                        else
                        {
                            // Any other result, including a caught exception message, becomes one
                            // failed entry holding the whole script and the result's text.
                            // EntryType is left at its default here.
                            var le = new UpdateLogEntry();
                            le.FileName = Path.GetFileName(sUpdateScriptPath);
                            le.DestinationPath = di.ID;
                            le.Script = sScriptContent;
                            le.Exception = scriptRes.ToString();
                            le.Successful = false;

                            scriptOutputItems.Add(le);
                        }
                    }

                }
            }
            // The message reflects whether any entries were produced, not whether any scripts were
            // found.
            if (scriptOutputItems.Count == 0)
            {
                UpdatePatchStatus("No database scripts to execute", true);
            }
            else
            {
                UpdatePatchStatus("Database script execution complete", true);
            }

            return scriptOutputItems;
        }

        /// <summary>
        /// Chooses the update scripts for the run, sorted by full path. It takes either the scripts
        /// whose names contain a selected fragment or those whose file name sorts after a string
        /// derived from the version.
        /// </summary>
        public string[] GetLatestDBScripts()
        {
            var scriptFiles = Directory.GetFiles(Path.Combine(PatchPath, PatchFolder), "*_updatescript.sql", SearchOption.AllDirectories);

            var sAppVersion = (OverrideAppVersion ?? SystemDetails.FileVersion).Split('.');

            string sAppServiceDate = "20" + sAppVersion[2] + "_" + sAppVersion[3].PadLeft(4, '0').Substring(0, 2) + "_" + sAppVersion[3].Substring(sAppVersion[3].Length - 2, 2);

            if (SkipDBScripts)
            {
                return new string[0];
            }

            if (!string.IsNullOrEmpty(SelectedScripts))
            {
                // Hyphens become underscores, so "a-b, c" selects names containing "a_b" or "c".
                // Matching is case-sensitive.
                var selectedScripts = SelectedScripts.Replace("-", "_").Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                return scriptFiles.Where(s => selectedScripts.Where(ss => Path.GetFileName(s).Contains(ss.Trim())).Count() > 0).OrderBy(s => s).ToArray();
            }
            else
            {
                // This is a plain string comparison of the file name against the derived string,
                // not a parsed version comparison.
                return scriptFiles.Where(s => Path.GetFileName(s).CompareTo(sAppServiceDate) > 0).OrderBy(s => s).ToArray();
            }
        }

        /// <summary>
        /// Lists stored logs newest first by creation time (UTC) as SID, file name and date rows,
        /// with a header row at index 0. TotalItemCnt excludes the header, and without a logs
        /// folder the container is returned with no Items set.
        /// </summary>
        public DataItemsContainer ListLogs()
        {
            var result = new DataItemsContainer();

            var logItems = new List<object[]>();

            if (Directory.Exists(PatchLogFolder))
            {
                foreach (string patchLog in Directory.GetFiles(PatchLogFolder, "*.log"))
                {
                    var fi = new FileInfo(patchLog);
                    var name = Path.GetFileNameWithoutExtension(patchLog);
                    var file = Path.GetFileName(patchLog);
                    var date = fi.CreationTimeUtc;

                    logItems.Add(new object[] { name, file, date });
                }

                logItems = logItems.OrderByDescending(le => (DateTime)le[2]).ToList();

                //add header row
                logItems.Insert(0, new object[] { "SID", "File", "Date" });

                result.Items = logItems.ToArray();

                result.ColumnHeaders = true;

                result.TotalItemCnt = logItems.Count - 1;
            }

            return result;
        }

        /// <summary>
        /// Reads the whole script file as text.
        /// </summary>
        public string GetDBScriptContents(string sDBScriptPath)
        {
            string result = null;

            using (StreamReader sr = new StreamReader(sDBScriptPath))
            {
                result = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Infers the provider from any part of the path, checked in the order Oracle, mssql,
        /// MySql. For example, "...\mssql\x_updatescript.sql" gives "SQLServer".
        /// </summary>
        public string GetProviderNameForScript(string sDBScriptPath)
        {

            if (sDBScriptPath.IndexOf("Oracle", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return "Oracle";
            }
            else if (sDBScriptPath.IndexOf("mssql", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return "SQLServer";
            }
            else if (sDBScriptPath.IndexOf("MySql", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return "MySql";
            }
            return null;
        }

        /// <summary>
        /// Extracts every file entry of the archive into PatchPath\PatchFolder, creating subfolders
        /// as needed. Directory entries are skipped.
        /// </summary>
        public void ExtractZipFile(string archiveFilenameIn, string password)
        {
            ZipFile zf = null;
            try
            {
                FileStream fs = File.OpenRead(archiveFilenameIn);
                zf = new ZipFile(fs);
                if (!String.IsNullOrEmpty(password))
                {
                    zf.Password = password;     // AES encrypted entries are handled automatically
                }
                // The root is normalized with exactly one trailing separator, so the prefix test
                // below cannot match a sibling folder such as "...\abcd" against "...\abc".
                String extractRoot = Path.GetFullPath(Path.Combine(PatchPath, this.PatchFolder)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (ZipEntry zipEntry in zf)
                {
                    if (!zipEntry.IsFile)
                    {
                        continue;           // Ignore directories
                    }
                    String entryFileName = zipEntry.Name;

                    byte[] buffer = new byte[4096];
                    Stream zipStream = zf.GetInputStream(zipEntry);

                    String fullZipToPath = Path.GetFullPath(Path.Combine(extractRoot, entryFileName));
                    // An entry that resolves outside the root, for example through "..\", stops
                    // extraction with an exception. Files written before it remain.
                    if (!fullZipToPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Archive entry \"" + entryFileName + "\" is outside the patch folder.");
                    }
                    string directoryName = Path.GetDirectoryName(fullZipToPath);
                    if (directoryName.Length > 0)
                        Directory.CreateDirectory(directoryName);

                    // Unzip file in buffered chunks. This is just as fast as unpacking to a buffer the full size
                    // of the file, but does not waste memory.
                    // The "using" will close the stream even if an exception occurs.
                    using (FileStream streamWriter = File.Create(fullZipToPath))
                    {
                        StreamUtils.Copy(zipStream, streamWriter, buffer);
                    }
                }
            }
            finally
            {
                if (zf != null)
                {
                    zf.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zf.Close(); // Ensure we release resources
                }
            }
        }

    }

    /// <summary>
    /// Decides whether two files have identical content by hashing both.
    /// </summary>
    public class FileComparer
    {
        public static bool CompareFiles(string filePath1, string filePath2)
        {
            var areFilesIdentical = false;

            // HashAlgorithm.Create() returns the platform's default hash algorithm; the variable
            // name does not select one.
            using (var md5 = HashAlgorithm.Create())
            {

                // FileShare.ReadWrite lets the files open even while another process has them open
                // for writing. Both files must exist, or the constructor throws.
                using (var stream = new FileStream(filePath1, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var stream2 = new FileStream(filePath2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var md5Hash = md5.ComputeHash(stream);
                    var md5Hash2 = md5.ComputeHash(stream2);

                    // The hashes are compared as hyphenated hex strings, and equal strings mean
                    // identical content.
                    areFilesIdentical = BitConverter.ToString(md5Hash) == BitConverter.ToString(md5Hash2);

                }
            }

            return areFilesIdentical;
        }

    }
}
