using System;
using System.Data;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Evaluates the condition strings of transitions: true and false joined by &amp; (and) and
    /// | (or), with brackets; and binds tighter than or.
    /// </summary>
    public static class ExpressionEval
    {
        public static object Evaluate(string expression)
        {
            return new DataTable().Compute(expression.Replace("&", " AND ").Replace("|", " OR "), null);
        }
    }
}
