/*
 * Scans a directory for DLLs that carry workflow task plug-ins and either syncs them with the
 * stored plug-in and task type records or lists them. For each .dll, the assembly is loaded, and
 * only those referencing the task plug-in interface assembly are inspected. In those, an exported
 * type whose base type is the plug-in base class is created, and its GetPlugInInfo result, a
 * string dictionary, describes the plug-in. RefreshPlugIns splits the discovered plug-ins into
 * those whose pguid matches an existing plug-in record and the rest, then updates the first group
 * and inserts or restores the second. ListPlugins returns each info dictionary with an "installed"
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;



namespace Obvetro.Workflow.AppService
{
    public class PlugInLoaderService : BaseService
    {
        public int errorCode = 0;
        public string errorText = string.Empty;

        public PlugInLoaderService(Token t) : base(t) { }

        /// <summary>
        /// The existing plug-in list is read once, before the scan. The path must name an existing
        /// directory, because GetFiles is called on it.
        /// </summary>
        public void RefreshPlugIns(string path)
        {
            TaskTypeService tts = new TaskTypeService(_token);
            PlugInService ps = new PlugInService(_token);
            PlugInList pl = ps.List();

            System.IO.DirectoryInfo di = new DirectoryInfo(path);

            Dictionary<string, Dictionary<string, string>> newInstances = new Dictionary<string, Dictionary<string, string>>();
            // oldInstances holds plug-ins with no matching plug-in record and installed holds
            // those with a match. Both are keyed by the DLL's full path.
            Dictionary<string, Dictionary<string, string>> oldInstances = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, Dictionary<string, string>> installed = new Dictionary<string, Dictionary<string, string>>();

            foreach (System.IO.FileInfo fi in di.GetFiles())
            {
                // The match ignores case, so ".DLL" files are scanned too.
                if (!fi.Extension.Equals(".dll", StringComparison.CurrentCultureIgnoreCase))
                {
                    continue;
                }

                Assembly a = null;

                // The scan loop has no try/catch, so an exception while loading or inspecting any
                // assembly ends the method before any record is written.
                a = Assembly.LoadFrom(fi.FullName);

                foreach (AssemblyName an in a.GetReferencedAssemblies())
                {
                    // The simple assembly name is compared exactly, including case.
                    if (an.Name == "Obvetro.Workflow.IPlugIn.ITask")
                    {
                        #region Discover the plugin

                        Type t = null;

                        // Only a type whose direct base type is the plug-in class matches, not
                        // deeper subclasses. If several match, the last one wins.
                        foreach (Type x in a.GetExportedTypes()) if (x.BaseType != null && x.BaseType.FullName == "Obvetro.Workflow.IPlugIn.ITask.PlugIn") t = x;

                        // Passing true allows a non-public parameterless constructor.
                        object o = Activator.CreateInstance(t, true);

                        // The code below reads the keys pguid, pid, name, tid, image, shape, tguid
                        // and is_system from this dictionary.
                        Dictionary<string, string> tp = (Dictionary<string, string>)t.InvokeMember("GetPlugInInfo", BindingFlags.InvokeMethod, null, o, null);

                        #endregion

                        #region Check if plugin is installed

                        foreach (PlugIn p in pl)
                        {
                            // Compares the plug-in GUID string with each stored SID, ignoring
                            // case.
                            if (p.SID.Equals(tp["pguid"], StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Dictionary.Add throws on duplicates, so the info must not
                                // already contain ClassName or FileName.
                                tp.Add("ClassName", t.Name);
                                tp.Add("FileName", fi.Name);

                                installed.Add(fi.FullName, tp);

                                break;
                            }
                        }

                        #endregion

                        // For a matched plug-in, this break stops the file from also entering
                        // oldInstances. Either way, only the first matching reference of an
                        // assembly is handled.
                        if (newInstances.ContainsKey(fi.FullName) || installed.ContainsKey(fi.FullName)) break;

                        tp.Add("ClassName", t.Name);
                        tp.Add("FileName", fi.Name);

                        oldInstances.Add(fi.FullName, tp);

                        break;
                    }
                }
            }

            // GUID strings go through Guid, so the stored SIDs use its lowercase, hyphenated
            // 36-character form whatever case or braces the plug-in supplied. is_system is parsed
            // as an int: "0" becomes false and "1" becomes true, while a non-numeric value throws
            // and is caught below.
            foreach (string config in installed.Keys)
            {
                try
                {
                    PlugIn p = new PlugIn();

                    p.SID = new Guid(installed[config]["pguid"]).ToString();
                    p.AssemblyPath = config;
                    p.ClassName = installed[config]["ClassName"];
                    p.Description = string.Empty;
                    p.ID = int.Parse(installed[config]["pid"]);
                    p.Name = installed[config]["name"];
                    p.PlugInType = PlugInType.Task;
                    p.SourceFile = installed[config]["FileName"];

                    ps.Update(p);

                    TaskType tt = new TaskType();

                    tt.ID = int.Parse(installed[config]["tid"]);
                    tt.Image = installed[config]["image"];
                    tt.Name = installed[config]["name"];
                    tt.PluginID = p.SID;
                    tt.Shape = installed[config]["shape"];
                    tt.SID = new Guid(installed[config]["tguid"]).ToString();
                    tt.IsSystem = Convert.ToBoolean(int.Parse(installed[config]["is_system"]));

                    tts.Update(tt);
                }
                catch (Exception ex)
                {
                    // A failure skips the rest of that entry only. If the plug-in update succeeded
                    // before the task type failed, the plug-in change remains.
                    LogError(ex, config);
                }
            }

            // For each plug-in not yet recorded, a soft-deleted record with the same SID is
            // restored and updated; otherwise a new record is inserted. The task type is checked
            // the same way, independently.
            foreach (string path_ in oldInstances.Keys)
            {
                try
                {
                    PlugIn p = new PlugIn();

                    p.SID = new Guid(oldInstances[path_]["pguid"]).ToString();
                    p.AssemblyPath = path_;
                    p.ClassName = oldInstances[path_]["ClassName"];
                    p.Description = string.Empty;
                    p.ID = int.Parse(oldInstances[path_]["pid"]);
                    p.Name = oldInstances[path_]["name"];
                    p.PlugInType = PlugInType.Task;
                    p.SourceFile = oldInstances[path_]["FileName"];


                    if (ps.IsMarkedDeleted(p.SID))
                    {
                        ps.UnDelete(p.SID);
                        ps.Update(p);
                    }
                    else
                    {
                        ps.Insert(p);
                    }

                    TaskType tt = new TaskType();
                    tt.ID = int.Parse(oldInstances[path_]["tid"]);
                    tt.Image = oldInstances[path_]["image"];
                    tt.IsSystem = false;
                    tt.Name = oldInstances[path_]["name"];
                    tt.PluginID = p.SID;
                    tt.Shape = oldInstances[path_]["shape"];
                    tt.SID = new Guid(oldInstances[path_]["tguid"]).ToString();
                    tt.IsSystem = Convert.ToBoolean(int.Parse(oldInstances[path_]["is_system"]));

                    if (tts.IsMarkedDeleted(tt.SID))
                    {
                        tts.UnDelete(tt.SID);
                        tts.Update(tt);
                    }
                    else
                    {
                        tts.Insert(tt);
                    }
                }
                catch (Exception ex)
                {
                    // As above, the failure is logged with the DLL path and the loop moves on to
                    // the next plug-in.
                    LogError(ex, path_);
                }
            }
        }


        /// <summary>
        /// Discovers plug-ins the same way as RefreshPlugIns but writes nothing. The task type list
        /// is read once for the whole scan.
        /// </summary>
        public List<Dictionary<string, string>> ListPlugins(string path)
        {
            List<Dictionary<string, string>> plugins = new List<Dictionary<string, string>>();

            DirectoryInfo di = new DirectoryInfo(path);

            TaskTypeService tts = new TaskTypeService(_token);
            TaskTypeList tl = tts.List();

            foreach (System.IO.FileInfo fi in di.GetFiles())
            {
                if (!fi.Extension.Equals(".dll", StringComparison.CurrentCultureIgnoreCase))
                {
                    continue;
                }

                Assembly a = null;

                a = Assembly.LoadFrom(fi.FullName);

                foreach (AssemblyName an in a.GetReferencedAssemblies())
                {
                    if (an.Name == "Obvetro.Workflow.IPlugIn.ITask")
                    {
                        #region Discover the plugin

                        Type t = null;

                        foreach (Type x in a.GetExportedTypes()) if (x.BaseType != null && x.BaseType.FullName == "Obvetro.Workflow.IPlugIn.ITask.PlugIn") t = x;

                        object o = Activator.CreateInstance(t, true);

                        Dictionary<string, string> plugin = (Dictionary<string, string>)t.InvokeMember("GetPlugInInfo", BindingFlags.InvokeMethod, null, o, null);

                        #endregion

                        #region Check if plugin is installed

                        string installed = "false";

                        // A plug-in counts as installed when any task type's Name equals its name
                        // exactly, including case; GUIDs are not compared.
                        foreach (TaskType pl in tl)
                        {
                            if (pl.Name == plugin["name"])
                            {
                                installed = "true";
                            }
                        }

                        // The flag is the string "true" or "false", and Add throws if
                        // GetPlugInInfo already returned an "installed" key.
                        plugin.Add("installed", installed);

                        #endregion

                        plugins.Add(plugin);
                    }
                }
            }

            // An empty list results when the directory has no qualifying DLLs.
            return plugins;
        }
    }
}
