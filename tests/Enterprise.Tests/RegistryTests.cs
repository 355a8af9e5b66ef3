using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // The plug-in registry (E10). The engine's task types come from the templates (TaskEngine, see
  // PlugInTests); the task types offered to the designer are the TASK_TYPE rows (TaskTypeService,
  // licence-filtered) that also have a template (MelreTix.Service GetTaskTypes). TASK_TYPE rows are written only by
  // PlugInLoaderService.RefreshPlugIns, through TaskTypeService Insert/Update/IsMarkedDeleted/UnDelete.
  public class RegistryTests
  {
    private static TaskType Listed(Token token, string sid)
    {
      return new TaskTypeService(token).List().SingleOrDefault(t => t.SID.Equals(sid, StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void TaskTypeRowsAsTheLoaderWritesThemAreListedThroughTheLicenceFilter()
    {
      Token token = DemoTenant.Token();
      var service = new TaskTypeService(token);
      // The test's License carries no plug-in list (the loader's ParseLicense is what fills one), and
      // with none the filter lists every task type.
      Assert.Null(token.GetDataInstance().License.LicensedPlugins);
      Assert.NotNull(Listed(token, "35b989bf-bc68-487a-b1bb-d225b1ee6057")); // System, the seeded row

      // A new plug-in's task type, as RefreshPlugIns writes it.
      var type = new TaskType { SID = BaseObject.NewGuid(), ID = 7, Name = DemoTenant.Unique("TaskType"), PluginID = BaseObject.NewGuid(),
        Shape = "rect", Image = "t.png", IsSystem = true };
      Assert.Equal(type.SID, service.Insert(type));
      TaskType read = Listed(token, type.SID);
      Assert.Equal(new object[] { 7, type.Name, type.PluginID.ToUpperInvariant(), "rect", "t.png", true },
        new object[] { read.ID, read.Name, read.PluginID.ToUpperInvariant(), read.Shape, read.Image, read.IsSystem });

      // A removed plug-in that comes back: undeleted, then updated.
      service.Delete(type.SID);
      Assert.Null(Listed(token, type.SID));
      Assert.True(service.IsMarkedDeleted(type.SID));
      Assert.Equal(1, service.UnDelete(type.SID));
      type.Name += " 2";
      type.IsSystem = false;
      service.Update(type);
      read = Listed(token, type.SID);
      Assert.Equal(new object[] { type.Name, false }, new object[] { read.Name, read.IsSystem });
      service.Delete(type.SID);
    }

    [Fact]
    public void PlugInLoaderFindsNoPlugInOfThe022ContractInThePluginsFolder()
    {
      Token token = DemoTenant.Token();
      var loader = new PlugInLoaderService(token);
      string root = Path.GetFullPath(ConfigurationManager.AppSettings["plugins_path"]);

      // The scan is not recursive, and no plug-in assembly references Obvetro.Workflow.IPlugIn.ITask:
      // the 29 plug-ins are Task_Base classes reached through their templates.
      foreach (string folder in new[] { root }.Concat(Directory.GetDirectories(root)))
      {
        Assert.Empty(loader.ListPlugins(folder));
        loader.RefreshPlugIns(folder);
      }
      // RefreshPlugIns would have written a PLUG_IN row (with its TASK_TYPE row) per plug-in found.
      Assert.DoesNotContain(new PlugInService(token).List(), p => p.AssemblyPath.StartsWith(root));
    }
  }
}
