/*
 * Loads workflow task-type plug-ins from XML templates found under a plug-ins folder, compiling
 * embedded C# source to a DLL when no prebuilt library is named, and registers node plug-ins read
 * from a Redis hash. State is shared process-wide through AppDomain data slots: "task_types" holds
 * the mapping list, "knownTypes" a name-to-Type dictionary, "dependencyPaths" the paths
 * AssemblyResolve searches, and "task_engine" the IronPython engine. LoadTaskTypes drives the
 * sequence: CompileTaskType per template, then LoadPluginsInEngine, then LoadNodeTaskTypes.
 * GetTaskTypeMappings triggers that load on first use.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.IO;

using System.CodeDom.Compiler;
using Microsoft.CSharp;
using Microsoft.Scripting;
using Microsoft.Scripting.Runtime;
using Microsoft.Scripting.Hosting;

using IronPython;
using IronPython.Hosting;

using StackExchange.Redis;

using Newtonsoft.Json;


namespace Obvetro.Workflow.AppService {
    public partial class TaskEngine : BaseService {
        /// <summary>
        /// Root folder searched recursively for task_*.xml templates; comes from the "plugins_path"
        /// app setting, else a "plugins" folder under the base directory.
        /// </summary>
        private String _plugins_path;
        /// <summary>
        /// Comes from the "js_plugins_path" app setting, else a path built onto the base directory
        /// with String.Concat, which adds no separator of its own.
        /// </summary>
        private String _js_plugins_path;

        /// <summary>
        /// Appended in step with _pluginAssemblyPaths and _pluginAssemblies in LoadTaskTypes, one
        /// entry per library this instance loads; names are stored lower-cased.
        /// </summary>
        private List<String> _pluginAssemblyNames = new List<string>();
        private List<String> _pluginAssemblyPaths = new List<String>();
        /// <summary>
        /// Lower-cased dependency file names, used to skip a dependency already recorded; the entry
        /// at the same index in _dependencyPaths is its full path under the template folder where
        /// it was first seen.
        /// </summary>
        private List<String> _dependencyNames = new List<String>();
        private List<String> _dependencyPaths = new List<String>();
        /// <summary>
        /// LoadPluginsInEngine walks this list, so it only covers assemblies loaded through this
        /// instance's LoadTaskTypes.
        /// </summary>
        private List<Assembly> _pluginAssemblies = new List<Assembly>();
        /// <summary>
        /// Ordered longest first, so a 12-character name comes before a 5-character one.
        /// </summary>
        private List<String> _iapiTaskObjectList;
        /// <summary>
        /// The task that ExecuteActionEventHandler passes on to ExecuteCoreServiceAction.
        /// </summary>
        private InstanceRecipientTask _irtCurrentExecutingTask;
        /// <summary>
        /// Matches "iapi." then any text up to the last "= " on the line, since .* is greedy; for
        /// "iapi.result = x" the match is "iapi.result = ".
        /// </summary>
        private Regex _returnObjMatchRegEx = new Regex(@"iapi\..*= ");
        /// <summary>
        /// Static, so shared by every TaskEngine; stays 0 until the first constructor swaps in 1.
        /// </summary>
        private static int _assemblyResolveHooked;

        private Assembly AssemblyResolve(object sender, ResolveEventArgs args) {
            var dependencyPaths = AppDomain.CurrentDomain.GetData("dependencyPaths") as List<String> ?? new List<String>();
            var path = dependencyPaths.FirstOrDefault(p => p.IndexOf(args.Name.Split(',')[0], StringComparison.OrdinalIgnoreCase) > -1);
            if(path != null) {
                return Assembly.LoadFrom(path);
            }
            return null;
        }

        public TaskEngine(Token token) : base(token) {
            this._plugins_path = ConfigurationManager.AppSettings["plugins_path"] ?? 
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins");

            // The handler is process-wide. Only the first TaskEngine constructed adds the
            // subscription.
            if(System.Threading.Interlocked.Exchange(ref _assemblyResolveHooked, 1) == 0) {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolve);
            }

            this._js_plugins_path = ConfigurationManager.AppSettings["js_plugins_path"] ??
                String.Concat(AppDomain.CurrentDomain.BaseDirectory, @"..\webserver\app\plugins\data\_temp-plugins.yml");

            // Stored longest first, so among names where one is a prefix of another the longer is
            // met first.
            this._iapiTaskObjectList = Obvetro.Common.Constants.IApiTaskObjects.GetValues()
                .OrderByDescending(s => s.Length)
                .ToList();
        }

        /// <summary>
        /// Returns the shared mapping list, running the full LoadTaskTypes sequence only when the
        /// slot is still empty; LoadNodeTaskTypes always creates the slot, so after one load the
        /// list is non-null even with no templates.
        /// </summary>
        public List<TaskTypeMapping> GetTaskTypeMappings() {
            List<TaskTypeMapping> tt_mappings = AppDomain.CurrentDomain.GetData("task_types") as List<TaskTypeMapping>;
            if(tt_mappings == null) {
                LoadTaskTypes();
                tt_mappings = AppDomain.CurrentDomain.GetData("task_types") as List<TaskTypeMapping>;
            }
            return tt_mappings;
        }

        public void LoadTaskTypes() {
            // Longest paths come first, so when two templates share a file name in different
            // folders, the one with the longer full path is loaded and the other is skipped below.
            var taskTypeTemplates = Directory.GetFiles(_plugins_path, "task_*.xml", SearchOption.AllDirectories).OrderByDescending(s => s.Length).ToArray();
            List<String> loadedTemplates = new List<String>();
            Dictionary<String, Type> knownTypes = (AppDomain.CurrentDomain.GetData("knownTypes") as Dictionary<String, Type>) ?? new Dictionary<String, Type>();

            foreach(var filepath in taskTypeTemplates) {
                String template_filename = Path.GetFileName(filepath);
                var dir = Path.GetDirectoryName(filepath);

                // De-duplication by file name is case-insensitive and only spans this call.
                if(!loadedTemplates.Exists(s => s.Equals(template_filename, StringComparison.OrdinalIgnoreCase))) {
                    loadedTemplates.Add(template_filename);
                    XDocument doc = XDocument.Load(filepath);
                    TaskTypeMapping task_type_mapping = CompileTaskType(doc, dir);
                    // The IsLoadedInEngine flag lives on the mapping kept in the shared list, so a
                    // template handled by an earlier call is skipped here; templates whose
                    // language is not C# load no assembly.
                    if(!task_type_mapping.TaskType.IsLoadedInEngine && task_type_mapping.TaskType.Language != CodeLanguage.Python) {
                        // CompiledLib is relative to the template's own folder.
                        String libpath = Path.Combine(dir, task_type_mapping.CompiledLib);
                        Assembly a = Assembly.LoadFrom(libpath);
                        _pluginAssemblyNames.Add(task_type_mapping.CompiledLib.ToLowerInvariant());
                        _pluginAssemblyPaths.Add(libpath);
                        _pluginAssemblies.Add(a);

                        if(task_type_mapping.Dependencies != null && task_type_mapping.Dependencies.Length > 0) {
                            foreach(String d in task_type_mapping.Dependencies) {
                                if(!_dependencyNames.Contains(d.ToLowerInvariant())) {
                                    _dependencyNames.Add(d.ToLowerInvariant());
                                    _dependencyPaths.Add(Path.Combine(dir, d));
                                }
                            }
                        }
                        // Publishing here, inside the loop, lets the Type.GetType calls below find
                        // dependency DLLs through AssemblyResolve.
                        if(_dependencyPaths.Count > 0)
                            AppDomain.CurrentDomain.SetData("dependencyPaths", _dependencyPaths);

                        foreach(String exportedtype in task_type_mapping.ExportTypes) {
                            // Exported type names must resolve from here, usually as
                            // assembly-qualified names; an unresolved name yields null and t.Name
                            // then throws.
                            Type t = Type.GetType(exportedtype);
                            // Keyed by short type name, so the first type seen under a name wins.
                            if(!knownTypes.ContainsKey(t.Name)) {
                                knownTypes.Add(t.Name, t);
                            }
                        }
                        task_type_mapping.TaskType.IsLoadedInEngine = true;
                    }
                }          
            }
            // This must be set before any plug-in type is touched through the engine, because
            // AssemblyResolve reads it from here. A later load that found every template already
            // loaded has no paths of its own and keeps the list already published.
            if (_dependencyPaths.Count > 0 || AppDomain.CurrentDomain.GetData("dependencyPaths") == null)
                AppDomain.CurrentDomain.SetData("dependencyPaths", _dependencyPaths);
            // The types the web service's posted data may carry (PostData's known types).
            AppDomain.CurrentDomain.SetData("knownTypes", knownTypes);
            // Runs after the knownTypes slot is set, because LoadPluginsInEngine reads and extends
            // that same dictionary.
            LoadPluginsInEngine();
            LoadNodeTaskTypes();
        }


        public void LoadNodeTaskTypes() {
            // Each field of the "plugins" hash holds one plug-in registration as JSON.
            var hashKey = GetRedisDB().HashGetAll("plugins");
            var dictionary = hashKey.ToStringDictionary();
            List<PluginReg> nodePluginList = new List<PluginReg>();

            foreach(string k in dictionary.Keys) {
                var pluginObj = JsonConvert.DeserializeObject(dictionary[k], typeof(PluginReg)) as PluginReg;
                // Only registrations whose language is "node", in any case, are kept; a null
                // language is skipped.
                if(pluginObj.language != null && pluginObj.language.Equals("node", StringComparison.OrdinalIgnoreCase)) {
                    nodePluginList.Add(pluginObj);
                }
            }

            // Creates the shared slot when no template-based load has run yet.
            List<TaskTypeMapping> tt_map = (AppDomain.CurrentDomain.GetData("task_types") as List<TaskTypeMapping>);
            if(tt_map == null) {
                tt_map = new List<TaskTypeMapping>();
                AppDomain.CurrentDomain.SetData("task_types", tt_map);
            }

            nodePluginList.ForEach(delegate (PluginReg pluginObj) {
                // An existing mapping with a matching SID is left unchanged, so template-based
                // task types keep their own settings.
                TaskTypeMapping ttObj = tt_map.FirstOrDefault(tt => tt.SID.ToLowerInvariant() == pluginObj.sid);
                if(ttObj == null) {
                    // mode is parsed case-insensitively and an unknown value throws;
                    // isconfigurable and ispreviewable must be "true" or "false" text when
                    // present, and default to false when absent.
                    ttObj = new TaskTypeMapping() {
                        SID = pluginObj.sid,                        
                        TaskType = new TaskType() {
                            SID = pluginObj.sid,
                            Name = pluginObj.name,
                            Language = CodeLanguage.Node,
                            ExecutionMode = (TaskExecutionMode) Enum.Parse(typeof(TaskExecutionMode), pluginObj.mode, true),
                            IsConfigurable = pluginObj.isconfigurable != null ? bool.Parse(pluginObj.isconfigurable) : false,
                            IsPreviewable = pluginObj.ispreviewable != null ? bool.Parse(pluginObj.ispreviewable) : false
                        }
                    };

                    tt_map.Add(ttObj);
                }
            });
        }

        /// <summary>
        /// Adds each exported type of every loaded plug-in assembly to knownTypes, plus
        /// List&lt;T&gt; of it, then loads the assembly into the shared IronPython runtime so
        /// scripts can import its types.
        /// </summary>
        public void LoadPluginsInEngine() {
            // Called from LoadTaskTypes the slot is already set, so additions land in the shared
            // dictionary.
            Dictionary<String, Type> knownTypes = (AppDomain.CurrentDomain.GetData("knownTypes") as Dictionary<String, Type>) ?? new Dictionary<String, Type>();            
            ScriptEngine engine = this.GetTaskEngine();
            _pluginAssemblies.ForEach(delegate (Assembly a) {
                a.GetExportedTypes().ToList().ForEach(
                    delegate (Type t) {
                        String name = t.Name;
                        if(!knownTypes.ContainsKey(name)) {
                            knownTypes.Add(name, t);
                        }

                        // note special case for lists of each exported type
                        Type special_case = typeof(List<>).MakeGenericType(new Type[] { t });
                        // List<>.Name is "List`1", so for a type named Invoice the key is
                        // "List`1_Invoice".
                        name = special_case.Name + "_" + t.Name;
                        if(!knownTypes.ContainsKey(name)) {
                            knownTypes.Add(name, special_case);
                        }


                    });
                engine.Runtime.LoadAssembly(a);
            });
        }

        /// <summary>
        /// filepath is the template's directory: compiled output and library paths are placed in
        /// it. A template whose language is not C# must name compiled_lib, or this throws.
        /// </summary>
        public TaskTypeMapping CompileTaskType(XDocument templateDoc, String filepath) {
            List<String> errors = new List<String>();
            Boolean filesCompiled = false;
            TaskTypeMapping tt_map = null;

            // These elements and the attributes read below are required; a missing one raises a
            // NullReferenceException.
            XElement tasktype_node = templateDoc.Element("tasktype_template").Element("tasktype");
            XElement codenode = tasktype_node.Element("code");
            String language = codenode.Attribute("language").Value;
            // The explicit cast gives null when the attribute is absent, unlike .Value, which the
            // compile decision below relies on.
            String compiled_lib = (String)codenode.Attribute("compiled_lib");

            XElement[] scriptnodes = tasktype_node.Elements("scripts").Elements("script").ToArray();
            List<TaskScript> task_scripts = new List<TaskScript>();

            // A script's text comes from its "script" attribute when present, else from the
            // element's inner text.
            task_scripts.AddRange(scriptnodes.Select(e => new TaskScript() {
                Name = e.Attribute("name").Value,
                Script = e.Attribute("script") != null ? e.Attribute("script").Value : e.Value
            }));

            String default_object_name = tasktype_node.Element("runtime_object").Value;
            String config_object_name = tasktype_node.Element("config_object") != null ? tasktype_node.Element("config_object").Value : default_object_name;
            String view_object_name = tasktype_node.Element("view_object") != null ? tasktype_node.Element("view_object").Value : default_object_name;

            // Elements never returns null, so libraries becomes an empty array when the template
            // lists none; dependencies below behaves the same way.
            var libraries_node = codenode.Elements("libraries");
            String[] libraries = null;
            if(libraries_node != null) {
                libraries = libraries_node.Elements("library").Select(l => l.Value).ToArray();
            }

            var dependencies_node = codenode.Elements("dependencies");
            String[] dependencies = null;
            if(dependencies_node != null) {
                dependencies = dependencies_node.Elements("dependency").Select(l => l.Value).ToArray();
            }

            String sourcecode = codenode.Element("source") != null ? codenode.Element("source").Value : null;

            String tasktype_sid = tasktype_node.Attribute("sid").Value;
            String tasktype_name = tasktype_node.Attribute("name").Value;
            Boolean tasktype_configurable = true;
            if(tasktype_node.Attribute("isConfigurable") != null) {
                tasktype_configurable = Boolean.Parse(tasktype_node.Attribute("isConfigurable").Value);
            }
            TaskExecutionMode executemode = (TaskExecutionMode)Enum.Parse(typeof(TaskExecutionMode), tasktype_node.Attribute("executeMode").Value);

            // Any language other than "c#" is treated as Python.
            CodeLanguage code_lang = language.Equals("c#", StringComparison.OrdinalIgnoreCase) ? CodeLanguage.CSharp : CodeLanguage.Python;

            if(code_lang == CodeLanguage.CSharp && compiled_lib == null) {
                CSharpCodeProvider csharp_code_provider = new CSharpCodeProvider(new Dictionary<String, String>() { { "CompilerVersion", "v3.5" } });
                // The output name is "{sid}.{name}.dll", e.g. sid "T1" and name "Mail" give
                // "T1.Mail.dll".
                compiled_lib = tasktype_sid + "." + tasktype_name + ".dll";

                // The template's libraries become the assemblies the compiled source references.
                CompilerParameters compiler_params = new CompilerParameters(libraries);
                compiler_params.GenerateExecutable = false;
                // Written to disk next to the template so LoadTaskTypes can load it from
                // Path.Combine(dir, CompiledLib).
                compiler_params.OutputAssembly = Path.Combine(filepath, compiled_lib);
                compiler_params.GenerateInMemory = false;
                compiler_params.TreatWarningsAsErrors = false;
                compiler_params.WarningLevel = 4;

                CompilerResults results = new CompilerResults((TempFileCollection)null);
                // Replaces the empty result created on the line above.
                results = csharp_code_provider.CompileAssemblyFromSource(compiler_params, new String[] { sourcecode });

                if(results.Errors.HasErrors) {
                    for(int i = 0; i < results.Errors.Count; i++) {
                        errors.Add(results.Errors[i].ErrorText + "\n(line " + results.Errors[i].Line + ")");
                    }
                    filesCompiled = false;
                } else {
                    filesCompiled = true;
                }
            } else {
                if(compiled_lib == null) {
                    throw new Exception("Language undefined or not supported");
                }
                filesCompiled = true;
            }

            if(filesCompiled) {
                if(code_lang != CodeLanguage.Python) {
                    // Removing the code element here keeps source code out of the Template text
                    // stored below, since tasktype_node belongs to templateDoc.
                    tasktype_node.Elements("code").Remove();
                }

                if(AppDomain.CurrentDomain.GetData("task_types") == null) {
                    AppDomain.CurrentDomain.SetData("task_types", new List<TaskTypeMapping>());
                }

                String[] exportedtypes = tasktype_node.Elements("exportedtypes").Elements("type").Select(t => t.Value).ToArray();

                List<TaskTypeMapping> tt_mappings = AppDomain.CurrentDomain.GetData("task_types") as List<TaskTypeMapping>;

                // A mapping already registered under this SID, in any case, is returned as is, and
                // the freshly parsed data is discarded.
                tt_map = tt_mappings.Where(t => t.SID.Equals(tasktype_sid, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                if(tt_map == null) {
                    tt_map = new TaskTypeMapping() {
                        SID = tasktype_sid,
                        Scripts = task_scripts,
                        ConfigObject = config_object_name,
                        RuntimeObject = default_object_name,
                        ViewObject = view_object_name,
                        CompiledLib = compiled_lib,
                        ExportTypes = exportedtypes,
                        Dependencies = dependencies,
                        TaskType = new TaskType() {
                            SID = tasktype_sid,
                            Name = tasktype_name,
                            Language = code_lang,
                            Template = templateDoc.ToString(),
                            ExecutionMode = executemode,
                            IsConfigurable = tasktype_configurable,
                        }
                    };

                    tt_mappings.Add(tt_map);
                }

            } else if(errors.Count > 0) {
                // All compile errors are joined into one exception message, one per line.
                throw new Exception(errors.Aggregate((a, b) => a + "\n" + b));
            }
            return tt_map;
        }

        /// <summary>
        /// One IronPython engine per AppDomain, created on first call and reused by every
        /// TaskEngine afterwards.
        /// </summary>
        public ScriptEngine GetTaskEngine() {
            Object o = AppDomain.CurrentDomain.GetData("task_engine");
            if(o == null) {
                o = Python.CreateEngine();
                AppDomain.CurrentDomain.SetData("task_engine", o);
            }
            return o as ScriptEngine;
        }

        /// <summary>
        /// The sender is ignored; the action always runs against _irtCurrentExecutingTask with the
        /// "GET" method.
        /// </summary>
        public Object ExecuteActionEventHandler(Object sender, String sActionName, Object oInputData) {
            return this.ExecuteCoreServiceAction(this._irtCurrentExecutingTask, sActionName, oInputData, "GET");
        }
        
    }
}
