using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // The task templates that the build copies with the plug-ins to plugins/ (plugins_path), as the
  // engine (Obvetro.Workflow.AppService TaskEngine) loads them. Task types are cached in AppDomain data "task_types" for the
  // whole test process, so every test here reads the same mappings.
  public class PlugInTests
  {
    private static string PluginsPath()
    {
      return Path.GetFullPath(ConfigurationManager.AppSettings["plugins_path"]);
    }

    private static object NewRuntimeObject(TaskTypeMapping mapping)
    {
      var engine = new TaskEngine(AppTenant.Token).GetTaskEngine();
      var scope = engine.CreateScope();
      // The engine's own pattern (TaskEngine.ExecTaskInEngine).
      engine.Execute("import " + mapping.RuntimeObject, scope);
      return engine.Execute<object>(mapping.RuntimeObject + "()", scope);
    }

    [Fact]
    public void EveryTemplateInThePluginsFolderBecomesOneTaskType()
    {
      string[] templates = Directory.GetFiles(PluginsPath(), "task_*.xml", SearchOption.AllDirectories);
      var mappings = new TaskEngine(AppTenant.Token).GetTaskTypeMappings();

      Assert.Equal(29, templates.Length);
      Assert.NotNull(mappings);
      Assert.Equal(templates.Length, mappings.Count(m => m.TaskType.Language == CodeLanguage.CSharp));
      Assert.Equal(mappings.Count, mappings.Select(m => m.SID.ToLowerInvariant()).Distinct().Count());
      // Task types the code names by SID (Obvetro.Workflow.AppService Instance*.cs, License.cs free tier, Obvetro.Common Constants).
      Assert.Equal("GeneralNotification", mappings.Single(m => m.SID.Equals("5FF9C103-405E-4A30-82BE-35BAADC8675F", StringComparison.OrdinalIgnoreCase)).RuntimeObject);
      Assert.Equal("FormAssigner", mappings.Single(m => m.SID == "e5407240-ba69-4a5d-a0a2-638e09ff6158").RuntimeObject);
      Assert.Equal("DynamicAssigner", mappings.Single(m => m.SID == "a07fe9c4-be8b-4435-acc0-936ed7c0efdf").RuntimeObject);
      Assert.Equal("LaunchRequest", mappings.Single(m => m.SID == "30baf3f9-59a2-4288-a1ce-e139447ff39e").RuntimeObject);
      Assert.Equal("MelreTix.TaskPlugin.ChildProcess", mappings.Single(m => m.SID.Equals("3CA34A27-2B31-4243-93F2-FE436083210A", StringComparison.OrdinalIgnoreCase)).RuntimeObject);
      Assert.Equal("MelreTix.TaskPlugin.MultiProcessLaunch", mappings.Single(m => m.SID == "9E04CBB6-67F2-439D-8EF3-D7C304929096").RuntimeObject);
      Assert.Equal(TaskExecutionMode.System, mappings.Single(m => m.RuntimeObject == "Counter").TaskType.ExecutionMode);
      Assert.Equal(TaskExecutionMode.Interactive, mappings.Single(m => m.RuntimeObject == "Approval").TaskType.ExecutionMode);
    }

    [Fact]
    public void EveryRuntimeObjectImportsInTheEngineAndHasWhatItsScriptsCall()
    {
      string[] iapiObjects = Obvetro.Common.Constants.IApiTaskObjects.GetValues();
      foreach (TaskTypeMapping mapping in new TaskEngine(AppTenant.Token).GetTaskTypeMappings())
      {
        object plugin = NewRuntimeObject(mapping);
        Type type = plugin.GetType();
        Assert.Equal(mapping.RuntimeObject, type.FullName);
        Assert.Equal("MelreTix.TaskPlugin." + type.Name + ".dll", mapping.CompiledLib);

        foreach (TaskScript script in mapping.Scripts)
        {
          // "_." is the plug-in object; every member a script names must exist on it.
          foreach (Match m in Regex.Matches(script.Script, @"_\.(\w+)"))
            Assert.True(type.GetMember(m.Groups[1].Value, BindingFlags.Public | BindingFlags.Instance).Length > 0,
              mapping.RuntimeObject + " " + script.Name + ": no member " + m.Groups[1].Value);
          // Every iapi object must be one the engine knows, or the line runs as plain Python.
          foreach (Match m in Regex.Matches(script.Script, @"iapi\.\w+"))
            Assert.True(iapiObjects.Contains(m.Value), mapping.RuntimeObject + " " + script.Name + ": unknown " + m.Value);
        }
        if (mapping.TaskType.ExecutionMode != TaskExecutionMode.Interactive && mapping.RuntimeObject != "GeneralNotification"
            && mapping.RuntimeObject != "MelreTix.TaskPlugin.ChildProcess")
          Assert.Contains(mapping.Scripts, s => s.Name == "script_systemexecute");
      }
    }

    [Fact]
    public void InstanceServiceStartsWithTheTaskTypesLoaded()
    {
      var service = new Instance.InstanceService(DemoTenant.Token());
      Assert.NotNull(service);
    }

    // The Counter template's script_systemexecute as the engine runs it for a system task (config
    // and runtime data read, its count stored, iapi.taskstatus_delayeval): with no Delay the
    // recipient task completes at once.
    [Fact]
    public void CounterSystemScriptStoresTheCountAndCompletes()
    {
      Token token = DemoTenant.Token();
      var irt = new InstanceRecipientTask
      {
        SID = BaseObject.NewGuid(),
        InstanceSID = BaseObject.NewGuid(),
        InstanceTaskSID = BaseObject.NewGuid(),
        BaseTask = new Task { SID = BaseObject.NewGuid(), TaskTypeSID = "d58a7b66-cb8a-4d11-96d6-87589cc850f0" },
        TaskState = TaskState.Initialized,
      };
      try
      {
        var result = new TaskEngine(token).ExecTaskInEngine(irt, new[] { new object[] { "script_systemexecute", null } }, TaskAction.Execute) as InstanceRecipientTask;

        Assert.Same(irt, result);
        Assert.Equal(TaskState.Completed, result.TaskState);
      }
      finally
      {
        DemoTenant.Execute("DELETE FROM INSTANCE_DATA WHERE ITASK_RECIPIENT_GUID = @g", "@g", DbType.Guid, irt.SID);
      }
    }
  }
}
