using System.Collections.Generic;
using System.Dynamic;
using System.Linq.Expressions;
using Obvetro.Workflow.Compiler;
using Microsoft.Scripting;
using ExpressionEval;
using Obvetro.Workflow.DataService.Entities;


namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Typed list of InstanceTaskData so callers can pass and return a named collection type.
    /// </summary>
    public class InstanceTaskDataList : List<InstanceTaskData>
    {
        public InstanceTaskDataList() { }
    }
}
