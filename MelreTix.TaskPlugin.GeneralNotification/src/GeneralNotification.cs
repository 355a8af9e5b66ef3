public class GeneralNotification
{
    public GeneralNotification()
    {
    }
}

// Enum for task state
internal enum TaskState
{
    /// <summary>
    /// Explicit values fix each state's number; keep them when reordering or adding.
    /// </summary>
    Started = 0,
    Completed = 1,
    Failed = 2,
    Cancelled = 3
}
