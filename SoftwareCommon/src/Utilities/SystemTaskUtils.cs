namespace SoftwareCommon.Utilities;

public static class SystemTaskUtils
{
    /// <summary>
    /// Starts the task on the thread pool, whatever scheduler the calling thread runs under.
    /// </summary>
    public static void Start(Task task) => task.Start(TaskScheduler.Default);
}
