/*
 * Holds one notification template: the task type it serves, plus its subject and body text.
 */
using static Obvetro.Workflow.AppService.Task;
using System.Web;

namespace Obvetro.Workflow.AppService
{
    public class NotificationTemplate
    {
        public string TaskTypeName { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }
}
