/*
 * A named collection type for InstanceTaskData items, adding nothing to List<T>.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq.Expressions;
using Microsoft.Scripting;


namespace Obvetro.Workflow.AppService
{
    public class InstanceTaskDataList : List<InstanceTaskData>
    {
        public InstanceTaskDataList() { }
    }
}
