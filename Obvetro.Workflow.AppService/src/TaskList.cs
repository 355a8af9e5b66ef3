/*
 * A named list of Task objects; it adds nothing beyond List<Task> and an empty constructor.
 */
using static Obvetro.Workflow.AppService.Attachment;
using static Obvetro.Workflow.AppService.Task;
using System.Collections.Generic;
using Obvetro.Workflow.IPlugIn.ITask;

namespace Obvetro.Workflow.AppService
{
    public class TaskList : List<Task>
    {
        public TaskList()
        {
        }
    }
}
