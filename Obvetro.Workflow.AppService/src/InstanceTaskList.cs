/*
 * Gives List<InstanceTask> its own type name without adding behaviour.
 */
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService
{
    public class InstanceTaskList : List<InstanceTask>
    {
        /// <summary>
        /// Creates an empty list.
        /// </summary>
        public InstanceTaskList()
        {

        }
    }
}
