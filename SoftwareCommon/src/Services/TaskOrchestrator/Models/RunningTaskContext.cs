using System.Threading;
using System.Threading.Tasks;
using SoftwareCommon.Models.Tasks;

namespace SoftwareCommon.Services.TaskOrchestrator.Models;

/// <summary>
/// Represents a task that is either running or queued by the task manager.
/// </summary>
internal class RunningTaskContext
{
    /// <summary> Gets the system task that is executing this task. </summary>
    public Task? SystemTask { get; }

    /// <summary> Gets the priority of the task with which this task was submitted. </summary>
    public TaskPriority Priority { get; }

    /// <summary>
    /// Gets the number of threads reserved to execute this task.
    /// Will be zero if <see cref="SystemTask"/> is null, meaning the task is waiting to run.
    /// </summary>
    public int ThreadCount { get; }

    /// <summary>
    /// Gets the cancellation token source that can be used to cancel the task.
    /// </summary>
    public CancellationTokenSource CancellationTokenSource { get; }


    /// <summary>
    /// A queued task that is yet to be run.
    /// </summary>
    /// <param name="systemTask">The system task that is executing this task.</param>
    /// <param name="priority">The priority of this task with which it was submitted.</param>
    /// <param name="threadCount">The number of threads reserved to execute this task.</param>
    /// <param name="cancellationTokenSource">The cancellation token source that can be used to cancel the task.</param>

    public RunningTaskContext(Task systemTask, TaskPriority priority, int threadCount, CancellationTokenSource cancellationTokenSource)
    {
        // This constructor takes a non-null task, so instances built through it always carry a
        // system task.
        SystemTask = systemTask;
        Priority = priority;
        ThreadCount = threadCount;
        // The source is stored by reference, so cancelling it here also cancels it for every other
        // holder of the same source.
        CancellationTokenSource = cancellationTokenSource;
    }
}
