using System.Collections.Immutable;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.LogManager;

namespace SoftwareCommon.Services.TaskOrchestrator;



/// <summary>
/// A class that runs a set of tasks on demand.
/// </summary>
public class TaskRunner : IDisposable
{
    #region Private Constants

    // The timeout for waiting for the runner thread to terminate
    private const int ThreadTerminationTimeoutMS = 1000;

    #endregion


    #region Instance Variables

    // The name of the task runner
    private readonly string _name;

    // The tasks to run
    private readonly IImmutableList<ITask> _tasks;

    // The task orchestrator to use
    private readonly TaskOrchestrator _taskOrchestrator;

    // The log manager to use
    private readonly ILogManager _logManager;

    // The priority of the tasks
    private readonly TaskPriority _priority;
    
    // The runner thread
    private Thread? _runnerThread;

    // The event to notify the caller that the runner thread has finished executing
    private readonly ManualResetEventSlim _runnerThreadCompleted = new(false);

    // The number of completed tasks
    private int _completedTaskCount;

    // The error message
    private string? _error;

    #endregion


    #region Synchronization

    // The cancellation token source used to stop the runner thread
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    
    // The object to use for synchronization
    private readonly object _objectLock = new();

    #endregion



    #region Public Properties

    /// <summary> Gets the number of tasks to run. </summary>
    public int TaskCount
    {
        get
        {
            // No lock is taken here because the task list is immutable and is assigned only once,
            // in the constructor.
            return _tasks.Count;
        }
    }

    /// <summary> Gets the number of completed tasks. </summary>
    public int CompletedTaskCount
    {
        get
        {
            // The runner thread writes this value while other threads read it, so both the getter
            // and the setter take the same lock.
            lock (_objectLock)
            {
                return _completedTaskCount;
            }
        }
        private set
        {
            lock (_objectLock)
            {
                _completedTaskCount = value;
            }
        }
    }

    /// <summary> Gets the error message, if any. </summary>
    public string? Error
    {
        get
        {
            lock (_objectLock)
            {
                return _error;
            }
        }
        private set
        {
            lock (_objectLock)
            {
                _error = value;
            }
        }
    }

    #endregion


    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="TaskRunner"/> class.
    /// </summary>
    /// <param name="name">The name of the task runner.</param>
    /// <param name="tasks">The set of tasks to run.</param>
    /// <param name="services">The application services to use.</param>
    /// <param name="priority">The priority of the tasks.</param>
    public TaskRunner(string name, IImmutableList<ITask> tasks, AppServices services, TaskPriority priority)
    {
        _name = name;
        _tasks = tasks;
        _taskOrchestrator = services.TaskOrchestrator;
        _logManager = services.LogManager;
        _priority = priority;
    }

    #endregion


    #region Public Methods

    /// <summary>
    /// Asynchronously executes the tasks.
    /// </summary>
    /// <remarks>
    /// Tasks execute in the background, call <see cref="WaitForCompletion"/> to wait for all tasks to complete.
    /// </remarks>
    public void Start()
    {
        // Create a new thread to run the tasks
        _runnerThread = new(Run)
        {
            IsBackground = true,
            Priority = ThreadPriority.Normal,
            Name = $"TaskRunner '{_name}'"
        };
        // The thread is a background thread, so it never keeps the process alive. Dispose cancels
        // it and waits at most one second for it to end.
        _runnerThread.Start();
    }

    /// <summary>
    /// Waits for the current task to complete.
    /// </summary>
    /// <remarks>
    /// Note that canceling an execution using the cancellation token does not cancel the execution of the task.
    /// You need to cancel the task through the task manager if you want to stop the task.
    /// </remarks>
    /// <param name="timeout"> Timeout (in milliseconds) to wait for the task to complete (or -1 to wait forever (default)).</param>
    /// <param name="cancellationToken"> The cancellation token to use. </param>
    /// <returns>True if the task has completed, false if the wait timed out or was cancelled through the cancellation token.</returns>
    public bool WaitForCompletion(int timeout = Timeout.Infinite, CancellationToken cancellationToken = default)
    {
        // In case our thread was never created, we are done already
        if (_runnerThread?.IsAlive != true)
            return true;


        // Index 0 is runner completion and index 1 is the caller's token. With the default token,
        // the second handle is never signalled.
        var handles = new[] { _runnerThreadCompleted.WaitHandle, cancellationToken.WaitHandle };

        int index = WaitHandle.WaitAny(handles, timeout);
        switch (index)
        {
            // WaitTimeout means neither handle fired within the timeout. A timeout of -1 waits
            // without limit.
            case WaitHandle.WaitTimeout:
                return false;
        }

        // The token is checked instead of the index. If completion and cancellation are both
        // signalled, the call still reports false.
        if (cancellationToken.IsCancellationRequested)
            return false;

        return true;
    }

    #endregion


    #region Private Methods

    // Executes the task
    private void Run()
    {
        // These are the ids this runner still owns. Whatever remains when Run exits, whether
        // through success, failure, cancellation or an exception, is released in the finally
        // block.
        var remainingTasks = _tasks.Select(t => t.Id).ToHashSet();
        try
        {
            // Create the tasks with the appropriate dependency levels
            _taskOrchestrator.AddPendingTasks(_tasks, _name, _priority);

            // An empty task list skips the loop. A false result from the wait, as when Dispose
            // cancels it, returns with Error left null.
            while (CompletedTaskCount != TaskCount)
            {
                // Wait for one or more tasks to complete (blocking, but allowing external cancellation)
                if (!_taskOrchestrator.WaitForAnyTasks(_name, out var taskIds, Timeout.Infinite, _cancellationTokenSource.Token))
                    return;

                foreach (var taskId in taskIds)
                {
                    var taskResult = _taskOrchestrator.GetTaskResult(taskId);
                    // The loop stops at the first failed task. That task and any later ids in the
                    // same batch are not released here, so they stay in remainingTasks for the
                    // finally block.
                    if (!taskResult.IsSuccessful)
                    {
                        Error = taskResult.ErrorMessage;
                        _logManager.Error($"{nameof(TaskRunner)} '{_name}' encountered an error in task '{taskId}': {taskResult.ErrorMessage}");
                        return;
                    }

                    // Release the obtained task
                    _taskOrchestrator.ReleaseTask(taskId, _name);
                }

                // This update runs only after the whole batch succeeded, so a failed batch is
                // never counted as completed.
                remainingTasks.ExceptWith(taskIds);
                CompletedTaskCount += taskIds.Count;
            }

        }
        finally
        {
            // cancel all remaining tasks, auto-cancellation has no effect if task has already completed.
            _taskOrchestrator.ReleaseTasks(remainingTasks, _name);

            // Notify the parent thread that we are done
            _runnerThreadCompleted.Set();
        }
    }

    #endregion


    #region IDisposable implementation

    /// <exception cref="ObjectDisposedException">The <see cref="CancellationTokenSource"/> has been disposed.</exception>
    public void Dispose()
    {
        // Cancelling first unblocks the wait in Run so the join below can succeed. If the thread
        // is still running after one second, Dispose logs this and returns anyway, leaving the
        // event and the token source to the thread.
        _cancellationTokenSource.Cancel();

        // Check we terminate within a reasonable time.
        if (_runnerThread != null && !_runnerThread.Join(ThreadTerminationTimeoutMS))
        {
            _logManager.Debug($"{nameof(TaskRunner)} '{_name}' main thread did not terminate in time.");
            return;
        }

        _runnerThreadCompleted.Dispose();
        _cancellationTokenSource.Dispose();
    }

    #endregion
}
