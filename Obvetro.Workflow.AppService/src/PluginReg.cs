/*
 * Plain holder of six string properties describing a plugin; the configurable and previewable
 * flags are kept as text.
 */
using Obvetro.ObjConversionService;
using Newtonsoft.Json;

namespace Obvetro.Workflow.AppService
{
    public class PluginReg
    {
        public string sid { get; set; }
        public string mode { get; set; }
        public string isconfigurable { get; set; }
        public string ispreviewable { get; set; }
        public string name { get; set; }
        public string language { get; set; }
    }
}
