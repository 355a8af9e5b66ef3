/*
 * A list of TaskAttribute objects, adding no members of its own.
 */
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService
{
    public class TaskAttributeList : List<TaskAttribute>
    {
    }
}
