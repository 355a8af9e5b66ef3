/*
 * Two named list types for Process and ProcessStatistic items, each adding only a parameterless
 * constructor over List<T>.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Obvetro.ObjConversionService;
using System.Xml.Serialization;

namespace Obvetro.Workflow.AppService
{
    public class ProcessList : List<Process>
    {
        public ProcessList() : base() { }
    }

    public class ProcessStatList : List<ProcessStatistic>
    {
        public ProcessStatList() : base() { }
    }
}
