/*
 * A named list type for InstanceRecipientTask items that adds no behaviour beyond List.
 */
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService
{
    public class InstanceRecipientTaskList : List<InstanceRecipientTask>
    {
        public InstanceRecipientTaskList()
            : base()
        { 
        }
    }
}
