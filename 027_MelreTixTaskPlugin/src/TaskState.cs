using System;

namespace MelreTix.TaskPlugin
{
    public enum TaskState
    {
        /// <summary>
        /// Explicit values keep stored or passed numbers stable if members are reordered.
        /// </summary>
        Started = 0,
        Completed = 1,
        Failed = 2,
        Cancelled = 3,
        Timed_Out = 4
    }
    public delegate object ExecuteServiceAction(Object sender, String sActionName, Object oInputData);
}
