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
        Timed_Out = 4,
        /// <summary>
        /// Not applicable: the task had nothing to do (UserProfile: no profile was updated); the
        /// engine reads the same name.
        /// </summary>
        NA = 5
    }
}
