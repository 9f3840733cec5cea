/*
 * Schedules ITask work across a bounded number of threads and keeps the results in the
 * MemoryManager. Each task is ordered by the highest priority that any owner or dependent task
 * gives it. Public calls add, reprioritize and release tasks per owner, and each change recomputes
 * a task's execution time from its owners and parents and passes derived times down to its
 * prerequisites. Depending on its state, a task sits in a per-priority backlog, the sorted pending
 * queue, a set waiting on prerequisites or per-sequence lists waiting for CanExecute.
 * TryToExecuteNextPending starts queued tasks while threads and memory allow, and each finished
 * task goes through ExecuteTask and HandleTaskCompletion, which store its result, wake waiters and
 * schedule again. A background thread polls the CanExecute lists, evicted results reset their
 * tasks, and one lock guards all shared state.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;
using SoftwareCommon.Services.TaskOrchestrator.Models;
using SoftwareCommon.Utilities;

namespace SoftwareCommon.Services.TaskOrchestrator;

/// <summary>
/// Implements IDisposable because it owns a background polling thread and a subscription to the
/// memory manager's eviction event, and Dispose ends both.
/// </summary>
public class TaskOrchestrator : IDisposable
{
    /// <summary>
    /// Lower bound on the threads given to one task, as a fraction of MaxThreadCount, floored and
    /// never below 1.
    /// </summary>
    private const double MinThreadCountPerTaskRatio = 0.25;

    /// <summary>
    /// Upper bound on the threads given to one task, as a fraction of MaxThreadCount, floored and
    /// never below the lower bound.
    /// </summary>
    private const double MaxThreadCountPerTaskRatio = 0.75;

    /// <summary>
    /// Before each start the scheduler asks the memory manager to free 1 - 0.9 = 10% of its maximum
    /// size; for a MaxMemorySize of 1000 that is 100.
    /// </summary>
    private const double LowMemoryModeThreshold = 0.9;

    /// <summary>
    /// How long Dispose waits for the polling thread; that thread is a background thread, so an
    /// unfinished join does not keep the process alive.
    /// </summary>
    private const int ThreadTerminationTimeoutMS = 1000;

    /// <summary>
    /// Pause between polls of tasks waiting for CanExecute, so such a task can start up to this
    /// long after it becomes able to.
    /// </summary>
    private const int WaitingTasksCheckIntervalMS = 50;

    /// <summary>
    /// Negates TaskPriority's natural comparison so the pending queue enumerates the largest
    /// priority value first; elsewhere a key &gt;= priority therefore means equal or higher
    /// priority.
    /// </summary>
    private static readonly IComparer<TaskPriority> TaskPriorityComparer = Comparer<TaskPriority>.Create((k1, k2) => k1.CompareTo(k2) * -1);

    /// <summary>
    /// Every registered task, whether an owner added it or it came in as a prerequisite; a context
    /// leaves once neither owners nor parents give it a priority.
    /// </summary>
    private readonly Dictionary<BaseUniqueId, TaskContext> _tasks = new();

    /// <summary>
    /// Tasks each owner holds; an owner's entry here and its entry in the completed-task map are
    /// created and removed together, so both maps always have the same owners.
    /// </summary>
    private readonly Dictionary<string, HashSet<BaseUniqueId>> _ownerToTasks = new();

    /// <summary>
    /// The completed subset of each owner's tasks; entries stay until the task is released or its
    /// completion is cleared, so WaitForAnyTasks reports them again on every call until then.
    /// </summary>
    private readonly Dictionary<string, HashSet<BaseUniqueId>> _ownerToCompletedTasks = new();

    /// <summary>
    /// Events of WaitForAnyTasks calls in progress, per owner; each completion for that owner sets
    /// all of them.
    /// </summary>
    private readonly Dictionary<string, HashSet<ManualResetEventSlim>> _waitingOwners = new();

    /// <summary>
    /// Outer order is priority, highest first, and inner order is the task's TaskExecutionTime; the
    /// scheduler always takes the first entry. A task's key must match its current ExecutionTime,
    /// which is why changes remove it under the previous time before re-adding it.
    /// </summary>
    private readonly SortedDictionary<TaskPriority, SortedDictionary<TaskExecutionTime, BaseUniqueId>> _pendingTasksQueue = new(TaskPriorityComparer);

    /// <summary>
    /// Unsorted FIFO per priority where newly added tasks land first; removal only clears the
    /// context's IsInPendingBacklog flag, so entries can be stale and are skipped when dequeued.
    /// </summary>
    private readonly Dictionary<TaskPriority, Queue<BaseUniqueId>> _pendingTaskBacklog = new();

    /// <summary>
    /// Tasks parked because a prerequisite is not done and none could be queued; a prerequisite's
    /// completion moves them back into the queue.
    /// </summary>
    private readonly HashSet<BaseUniqueId> _tasksWaitingForPrerequisites = [];

    /// <summary>
    /// Tasks whose CanExecute returned false, grouped by SequenceId and ordered by SequenceIndex;
    /// the polling thread releases them in index order.
    /// </summary>
    private readonly Dictionary<BaseUniqueId, SortedDictionary<int, BaseUniqueId>> _tasksWaitingForCanExecute = new();

    /// <summary>
    /// Tasks started and not yet handled as complete, with the priority and thread count each was
    /// started with.
    /// </summary>
    private readonly Dictionary<BaseUniqueId, RunningTaskContext> _runningTasks = new();

    private readonly MemoryManager.MemoryManager _memoryManager;

    private readonly int _minThreadCountPerTask;

    private readonly int _maxThreadCountPerTask;

    private readonly Thread _waitingTasksThread;

    private bool _isDisposed;

    /// <summary>
    /// Pre-incremented ordinal stored in each task's owners' entry when that entry is first
    /// created, so each task carries its own number; it goes back to 0 when the last context is
    /// removed.
    /// </summary>
    private int _pendingCounter = 1;

    /// <summary>
    /// Guards every collection and counter here; Monitor locks are reentrant, so locked code can
    /// call public methods such as GetTaskResult that take the lock again.
    /// </summary>
    private readonly object _objectLock = new();

    /// <summary>
    /// Sum of the thread counts of running tasks; a start is refused when it would push the sum
    /// past MaxThreadCount, and completion subtracts the task's count.
    /// </summary>
    private int _curThreadCount;

    public int MaxThreadCount { get; }

    /// <summary>
    /// Subscribes to eviction events and starts the polling thread right away, so every instance
    /// must be disposed to stop both.
    /// </summary>
    public TaskOrchestrator(MemoryManager.MemoryManager memoryManager, int maxThreadCount = 0)
    {
        _memoryManager = memoryManager;
        
        _memoryManager.ReservedDataEvicted += OnReservedDataEvicted;

        // Zero or less means one fewer than the processor count, but at least 1, which leaves a
        // core for the rest of the process.
        if (maxThreadCount <= 0)
        {
            maxThreadCount = Math.Max(1, Environment.ProcessorCount - 1);
        }

        MaxThreadCount = maxThreadCount;

        // Example: MaxThreadCount 8 gives floor(2) = 2 as the minimum and floor(6) = 6 as the
        // maximum per task; MaxThreadCount 1 gives 1 and 1, because the maximum is clamped to the
        // minimum.
        _minThreadCountPerTask = Math.Max(1, (int)Math.Floor(this.MaxThreadCount * MinThreadCountPerTaskRatio));
        _maxThreadCountPerTask = Math.Max(_minThreadCountPerTask, (int)Math.Floor(this.MaxThreadCount * MaxThreadCountPerTaskRatio));

        // Every priority, None included, gets an empty queue and backlog up front, so indexing by
        // a task's priority never misses.
        foreach (var priority in Enum.GetValues<TaskPriority>())
        {
            _pendingTasksQueue[priority] = new SortedDictionary<TaskExecutionTime, BaseUniqueId>();
            _pendingTaskBacklog[priority] = [];
        }

        // Marked as a background thread so it does not keep the process alive; it loops until
        // Dispose sets the disposed flag.
        _waitingTasksThread = new Thread(WaitingTasksThread)
        {
            IsBackground = true,
            Name = "TaskOrchestrator.WaitingTasksThread"
        };
        _waitingTasksThread.Start();
    }

    // Methods

    private void WaitingTasksThread()
    {
        // Polls until disposal, holding the lock only for one scan and sleeping outside it.
        while (!_isDisposed)
        {
            lock (_objectLock)
            {
                // Ready tasks are collected first and moved afterwards, because moving them edits
                // the dictionaries being enumerated.
                var tasksReadyCanExec = new List<(BaseUniqueId TaskId, TaskContext Context)>();

                foreach (var sequence in _tasksWaitingForCanExecute.Values)
                {
                    // Each sequence is a SortedDictionary, so its tasks come in ascending
                    // SequenceIndex.
                    foreach (var taskId in sequence.Values)
                    {
                        var taskContext = _tasks[taskId];

                        if (!taskContext.Task.CanExecute())
                        {
                            // Stops at the first task of a sequence that still can't run, so later
                            // ones wait even when ready: with indexes 3 and 5 waiting and 3 not
                            // ready, 5 stays parked.
                            break;
                        }

                        tasksReadyCanExec.Add((taskId, taskContext));
                    }
                }

                foreach (var (taskId, taskContext) in tasksReadyCanExec)
                {
                    RemoveTaskWaitingForCanExecute(taskContext);
                    // Once the task is out of the waiting map, the queue accepts it again under
                    // its current execution time.
                    TryAddingTaskToQueue(taskId, taskContext);
                }

                // A scheduling pass runs only when something was released.
                if (tasksReadyCanExec.Count > 0)
                {
                    TryToExecuteNextPending();
                }
            }

            Thread.Sleep(WaitingTasksCheckIntervalMS);
        }
    }

    /// <summary>
    /// Builds and registers a context. When the memory manager already holds data under the task's
    /// id, the task is marked completed with result data at once, reusing what is stored instead of
    /// running.
    /// </summary>
    private TaskContext CreateTaskContext(ITask task)
    {
        var taskContext = new TaskContext
        {
            Task = task
        };

        if (_memoryManager.HasData(task.Id))
        {
            taskContext.TaskCompleted.Set();
            taskContext.Task.OnTaskReset(_memoryManager);
            taskContext.HasResultData = true;
        }

        _tasks[task.Id] = taskContext;

        return taskContext;
    }

    /// <summary>
    /// Removes a task from every structure, cancels it if running and withdraws its priority from
    /// its prerequisites. That withdrawal can remove those prerequisites in turn when nothing else
    /// holds them.
    /// </summary>
    private void RemoveTaskContext(BaseUniqueId taskId, TaskContext? taskContext = null)
    {
        taskContext ??= _tasks[taskId];

        RemoveTaskFromQueue(taskId, taskContext);
        RemoveTaskWaitingForPrerequisites(taskId);
        RemoveTaskWaitingForCanExecute(taskContext);

        if (_runningTasks.TryGetValue(taskId, out var runningTaskContext))
        {
            runningTaskContext.CancellationTokenSource.Cancel();
        }

        foreach (var prerequisite in taskContext.Task.Prerequisites)
        {
            UpdatePrerequisitePriority(prerequisite, taskId, new TaskExecutionTime(TaskPriority.None));
        }

        _tasks.Remove(taskId);

        // Restarts the ordinals when nothing is registered, so the next owners' entry gets 1.
        if (_tasks.Count == 0)
        {
            _pendingCounter = 0;
        }

        // Only an unfinished task is reset here; every path that marks a task completed calls
        // OnTaskReset when it does so.
        if (!taskContext.IsCompleted)
        {
            taskContext.Task.OnTaskReset(_memoryManager);
        }

        // Waiters that already took this event from WaitForTask are woken and find no result; the
        // last of them disposes the event.
        taskContext.TaskCompleted.Set();
        if (taskContext.WaiterCount == 0)
        {
            taskContext.TaskCompleted.Dispose();
        }
    }

    /// <summary>
    /// Adds one task for an owner and runs a scheduling pass inside the same lock.
    /// </summary>
    public void AddPendingTask(ITask task, string owner, TaskPriority priority)
    {
        lock (_objectLock)
        {
            AddPendingTaskImpl(task, owner, priority);
            TryToExecuteNextPending();
        }
    }

    /// <summary>
    /// Registers all the tasks before a single scheduling pass, so the batch is sorted by priority
    /// together instead of the first task starting alone.
    /// </summary>
    public void AddPendingTasks(IImmutableList<ITask> tasks, string owner, TaskPriority priority)
    {
        lock (_objectLock)
        {
            foreach (var task in tasks)
            {
                AddPendingTaskImpl(task, owner, priority);
            }
            TryToExecuteNextPending();
        }
    }

    /// <summary>
    /// Shared by both add paths; an already registered task, for example one known as a
    /// prerequisite, keeps its context and only gains this owner.
    /// </summary>
    private void AddPendingTaskImpl(ITask task, string owner, TaskPriority priority)
    {
        // None is the release value, so adding a task with it is rejected.
        if (priority == TaskPriority.None)
        {
            throw new ArgumentException($"Cannot add a task with no priority to the pending tasks.", nameof(priority));
        }

        if (!_tasks.TryGetValue(task.Id, out var taskContext))
        {
            taskContext = CreateTaskContext(task);
        }

        // The owners' entry, keyed by null in Parents, gets its ordinal only once, so re-adding or
        // reprioritizing the task keeps the ordinal from the first add.
        if (!taskContext.Parents.ContainsKey(null))
        {
            taskContext.Parents[null] = new TaskExecutionTime(TaskPriority.None, ++_pendingCounter);
        }

        UpdateOwnerPriority(task.Id, owner, priority, taskContext);

        TryAddTaskToBacklog(task.Id, taskContext);
    }

    /// <summary>
    /// Puts a task in its priority's backlog unless it has succeeded, is running, or already sits
    /// in the queue, the backlog or a waiting set. A failed result is cleared first so the task can
    /// run again.
    /// </summary>
    private void TryAddTaskToBacklog(BaseUniqueId taskId, TaskContext? taskContext = null)
    {
        taskContext ??= _tasks[taskId];

        if (taskContext.IsSuccessful)
        {
            return;
        }
        if (taskContext.IsCompleted && !taskContext.IsSuccessful)
        {
            ClearTaskCompletion(taskContext);
        }
        if (_runningTasks.ContainsKey(taskId))
        {
            return;
        }
        if (taskContext.IsInPendingQueue)
        {
            return;
        }
        if (_tasksWaitingForPrerequisites.Contains(taskId))
        {
            return;
        }
        if (IsTaskWaitingForCanExecute(taskContext))
        {
            return;
        }

        // Both flags are set: IsInPendingQueue means queued in either form, and IsInPendingBacklog
        // says the queue entry is still the backlog one.
        taskContext.IsInPendingQueue = true;
        taskContext.IsInPendingBacklog = true;

        _pendingTaskBacklog[taskContext.Priority].Enqueue(taskId);
    }

    /// <summary>
    /// Only clears the flag; the id stays in the backlog queue until a dequeue skips it.
    /// </summary>
    private void RemoveTaskFromBacklog(BaseUniqueId taskId, TaskContext? taskContext = null)
    {
        taskContext ??= _tasks[taskId];

        taskContext.IsInPendingBacklog = false;
    }

    /// <summary>
    /// Moves backlog tasks of one priority into the sorted queue while each is no later than the
    /// queue's current head. It reports whether any moved, so the caller reads the head again.
    /// </summary>
    private bool TryMoveTasksFromBacklog(TaskPriority priority, TaskExecutionTime executionTime)
    {
        var backlog = _pendingTaskBacklog[priority];

        var madeAnyMove = false;

        while (backlog.Count > 0)
        {
            var taskId = backlog.Peek();

            // A stale entry: the task was removed, or it left the backlog another way.
            if ((!_tasks.TryGetValue(taskId, out var taskContext)) || (!taskContext.IsInPendingBacklog))
            {
                backlog.Dequeue();
                continue;
            }

            // A later task stays in the backlog, since it can't come before the head.
            if (taskContext.ExecutionTime > executionTime)
            {
                break;
            }

            backlog.Dequeue();

            TryAddingTaskToQueue(taskId, taskContext);

            madeAnyMove = true;
        }

        return madeAnyMove;
    }

    /// <summary>
    /// Runs at the start of every scheduling round, highest priority first, so a backlog task is
    /// never passed by queued tasks of a lower priority. Stops after MaxThreadCount successful
    /// moves, since more could not start at once.
    /// </summary>
    private void MoveFirstBacklogTasks()
    {
        var movedTasksCount = 0;

        // The keys enumerate the highest priority first because of the reversed comparer.
        foreach (var priority in _pendingTasksQueue.Keys)
        {
            var backlog = _pendingTaskBacklog[priority];

            while (backlog.Count > 0)
            {
                // Each entry is dequeued even when the queue refuses it; a refused task is done,
                // running or parked elsewhere.
                var taskId = backlog.Dequeue();

                if ((_tasks.TryGetValue(taskId, out var taskContext)) && (taskContext.IsInPendingBacklog))
                {
                    if (TryAddingTaskToQueue(taskId, taskContext))
                    {
                        movedTasksCount++;
                    }

                    // The count is checked only after a valid entry, so at most MaxThreadCount
                    // tasks move per call and the rest wait for a later round or for
                    // TryMoveTasksFromBacklog.
                    if (movedTasksCount >= MaxThreadCount)
                    {
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Inserts a task into the sorted queue under its current priority and execution time, clearing
    /// a failed completion first. It returns false when the task has succeeded, is running, already
    /// sits in the sorted queue, or waits on prerequisites or CanExecute; a backlog task passes
    /// because IsInPendingBacklog marks it.
    /// </summary>
    private bool TryAddingTaskToQueue(BaseUniqueId taskId, TaskContext? taskContext = null)
    {
        taskContext ??= _tasks[taskId];

        if (taskContext.IsSuccessful)
        {
            return false;
        }
        if (taskContext.IsCompleted && !taskContext.IsSuccessful)
        {
            ClearTaskCompletion(taskContext);
        }
        if (_runningTasks.ContainsKey(taskId))
        {
            return false;
        }
        if (!taskContext.IsInPendingBacklog && taskContext.IsInPendingQueue)
        {
            return false;
        }
        if (_tasksWaitingForPrerequisites.Contains(taskId))
        {
            return false;
        }
        if (IsTaskWaitingForCanExecute(taskContext))
        {
            return false;
        }

        taskContext.IsInPendingQueue = true;

        RemoveTaskFromBacklog(taskId, taskContext);

        // Add throws if another task already holds the same execution time at this priority, so
        // the keys must stay distinct.
        _pendingTasksQueue[taskContext.Priority].Add(taskContext.ExecutionTime, taskId);

        return true;
    }

    /// <summary>
    /// Withdraws a task from either queue form. executionPriority names the key it was stored under
    /// when ExecutionTime has already changed. Returns true only if the task was queued.
    /// </summary>
    private bool RemoveTaskFromQueue(BaseUniqueId taskId, TaskContext? taskContext = null, TaskExecutionTime? executionPriority = null)
    {
        taskContext ??= _tasks[taskId];

        if (!taskContext.IsInPendingQueue)
        {
            return false;
        }

        taskContext.IsInPendingQueue = false;

        if (taskContext.IsInPendingBacklog)
        {
            RemoveTaskFromBacklog(taskId, taskContext);

            return true;
        }

        executionPriority ??= taskContext.ExecutionTime;

        return _pendingTasksQueue[executionPriority.Priority].Remove(executionPriority);
    }

    /// <summary>
    /// The task comes out of the queue before it is parked, so the scheduler's loop doesn't meet it
    /// again.
    /// </summary>
    private void AddTaskWaitingForPrerequisites(BaseUniqueId taskId, TaskContext taskContext)
    {
        RemoveTaskFromQueue(taskId, taskContext);

        _tasksWaitingForPrerequisites.Add(taskId);
    }

    private bool RemoveTaskWaitingForPrerequisites(BaseUniqueId taskId)
    {
        return _tasksWaitingForPrerequisites.Remove(taskId);
    }

    /// <summary>
    /// Parks a task under its sequence at its SequenceIndex; a second task with the same index
    /// replaces the first in the map.
    /// </summary>
    private void AddTaskWaitingForCanExecute(BaseUniqueId taskId, TaskContext taskContext)
    {
        RemoveTaskFromQueue(taskId, taskContext);

        if (!_tasksWaitingForCanExecute.TryGetValue(taskContext.Task.SequenceId, out var sequence))
        {
            sequence = [];
            _tasksWaitingForCanExecute[taskContext.Task.SequenceId] = sequence;
        }

        sequence[taskContext.Task.SequenceIndex] = taskId;
    }

    private void RemoveTaskWaitingForCanExecute(TaskContext taskContext)
    {
        if (_tasksWaitingForCanExecute.TryGetValue(taskContext.Task.SequenceId, out var sequence))
        {
            sequence.Remove(taskContext.Task.SequenceIndex);

            if (sequence.Count == 0)
            {
                _tasksWaitingForCanExecute.Remove(taskContext.Task.SequenceId);
            }
        }
    }

    private bool IsTaskWaitingForCanExecute(TaskContext taskContext)
    {
        if (!_tasksWaitingForCanExecute.TryGetValue(taskContext.Task.SequenceId, out var sequence))
        {
            return false;
        }

        return sequence.ContainsKey(taskContext.Task.SequenceIndex);
    }

    /// <summary>
    /// Returns the lowest waiting SequenceIndex of a sequence, or -1 when none waits; First is safe
    /// because an empty sequence map is always removed.
    /// </summary>
    private int GetFirstWaitingForCanExecuteIndex(BaseUniqueId sequenceId)
    {
        if (!_tasksWaitingForCanExecute.TryGetValue(sequenceId, out var sequence))
        {
            return -1;
        }

        return sequence.Keys.First();
    }

    /// <summary>
    /// Sets an owner's priority on a registered task without running a scheduling pass, so a raised
    /// priority takes effect at the next pass.
    /// </summary>
    public void UpdatePriority(BaseUniqueId taskId, string owner, TaskPriority newPriority)
    {
        lock (_objectLock)
        {
            UpdateOwnerPriority(taskId, owner, newPriority);
        }
    }

    /// <summary>
    /// Applies an owner's priority, with None meaning release. Each owner also reserves the task's
    /// data in the memory manager under its own name, and releasing drops that reservation together
    /// with the owner's bookkeeping.
    /// </summary>
    private void UpdateOwnerPriority(BaseUniqueId taskId, string owner, TaskPriority priority, TaskContext? taskContext = null)
    {
        // An unknown task can be released silently but can't be given a priority.
        if ((taskContext == null) && (!_tasks.TryGetValue(taskId, out taskContext)))
        {
            if (priority == TaskPriority.None)
            {
                return;
            }
            else
            {
                throw new InvalidOperationException($"Cannot update owner priority for a task that is not registered in the orchestrator.");
            }
        }

        TaskExecutionTime prevExecutionTime;

        if (priority == TaskPriority.None)
        {
            taskContext.Owners.Remove(owner);
            _memoryManager.ReleaseData(taskId, owner);
            if (_ownerToTasks.TryGetValue(owner, out var tasks))
            {
                tasks.Remove(taskId);
                _ownerToCompletedTasks[owner].Remove(taskId);
                if (tasks.Count == 0)
                {
                    _ownerToTasks.Remove(owner);
                    _ownerToCompletedTasks.Remove(owner);
                }
            }
        }
        else
        {
            // An unchanged priority returns early and skips the reservation and the recomputation.
            if (taskContext.Owners.GetValueOrDefault(owner, TaskPriority.None) == priority)
            {
                return;
            }
            taskContext.Owners[owner] = priority;
            _memoryManager.ReserveData(taskId, owner, null, CancellationToken.None, true);
            if (!_ownerToTasks.TryGetValue(owner, out var tasks))
            {
                tasks = [];
                _ownerToTasks[owner] = tasks;
                _ownerToCompletedTasks[owner] = [];
            }
            tasks.Add(taskId);

            // An owner joining a finished task is told at once, so WaitForAnyTasks sees the task.
            if (taskContext.IsCompleted)
            {
                InformOwnerOfTaskCompletion(taskId, owner);
            }
        }

        // Both branches recompute; once the last owner and parent are gone, CheckPriorityChange
        // removes the context.
        prevExecutionTime = taskContext.ExecutionTime;
        ComputeNewTaskPriority(taskContext);
        CheckPriorityChange(taskContext, prevExecutionTime);
    }

    /// <summary>
    /// Applies the execution time a parent gives one prerequisite, with a None time withdrawing it.
    /// The prerequisite's data is reserved under the parent's id with that time and released when
    /// withdrawn, and an unknown prerequisite is registered the first time it is needed.
    /// </summary>
    private void UpdatePrerequisitePriority(ITask task, BaseUniqueId parentId, TaskExecutionTime executionTime)
    {
        if ((!_tasks.TryGetValue(task.Id, out var taskContext)))
        {
            if (executionTime.Priority == TaskPriority.None)
            {
                _memoryManager.ReleaseData(task.Id, parentId);
                return;
            }
            else
            {
                taskContext = CreateTaskContext(task);
            }
        }

        if (executionTime.Priority == TaskPriority.None)
        {
            taskContext.Parents.Remove(parentId);
            _memoryManager.ReleaseData(task.Id, parentId);
        }
        else
        {
            // The same time from the same parent needs no work, which also stops propagation from
            // repeating.
            if (taskContext.Parents.GetValueOrDefault(parentId, null) == executionTime)
            {
                return;
            }
            taskContext.Parents[parentId] = executionTime;
            _memoryManager.ReserveData(task.Id, parentId, executionTime, default, false);
        }

        var prevExecutionTime = taskContext.ExecutionTime;
        ComputeNewTaskPriority(taskContext);
        CheckPriorityChange(taskContext, prevExecutionTime);
    }

    /// <summary>
    /// Derives a task's ExecutionTime. Owners fold into the entry keyed by null at the highest
    /// owner priority, and an unfinished task takes the smallest entry across owners and parents,
    /// the one that sorts first in the queue. A completed task keeps its time, except that it drops
    /// to None with no entries left and is raised to Low while entries remain.
    /// </summary>
    private void ComputeNewTaskPriority(TaskContext taskContext)
    {
        if (taskContext.Owners.Count > 0)
        {
            var ownerPriority = taskContext.Owners.Values.Max();
            // A task that was only a prerequisite, or whose owners were all released, gets its
            // owners' entry, with its ordinal, when an owner comes.
            if (!taskContext.Parents.TryGetValue(null, out var ownersExecutionTime))
            {
                ownersExecutionTime = new TaskExecutionTime(TaskPriority.None, ++_pendingCounter);
            }
            taskContext.Parents[null] = ownersExecutionTime.WithPriority(ownerPriority);
        }
        else
        {
            taskContext.Parents.Remove(null);
        }

        if (taskContext.IsCompleted)
        {
            if (taskContext.Parents.Count == 0)
            {
                taskContext.ExecutionTime = new TaskExecutionTime(TaskPriority.None);
            }
            else if (taskContext.Priority == TaskPriority.None)
            {
                taskContext.ExecutionTime = new TaskExecutionTime(TaskPriority.Low);
            }
        }
        else
        {
            var newExecutionTime = new TaskExecutionTime(TaskPriority.None);
            if (taskContext.Parents.Count > 0)
            {
                newExecutionTime = taskContext.Parents.Values.Min();
            }
            taskContext.ExecutionTime = newExecutionTime;
        }
    }

    /// <summary>
    /// Acts on a recomputed time. No priority removes the task entirely, and a completed task needs
    /// nothing more. A changed time re-keys the queue entry and gives each prerequisite a time
    /// built from the new one and its index, so the change spreads down the whole prerequisite
    /// tree.
    /// </summary>
    private void CheckPriorityChange(TaskContext taskContext, TaskExecutionTime? prevExecutionTime)
    {
        if (taskContext.Priority == TaskPriority.None)
        {
            // The queue entry sits under the previous time, so that key is used before the context
            // goes.
            RemoveTaskFromQueue(taskContext.Task.Id, taskContext, prevExecutionTime);
            RemoveTaskContext(taskContext.Task.Id, taskContext);
        }
        else
        {
            if (taskContext.IsCompleted)
            {
                return;
            }

            if (taskContext.ExecutionTime != prevExecutionTime)
            {
                // The task is re-added only if it was queued, so a parked or running task stays
                // where it is.
                if (RemoveTaskFromQueue(taskContext.Task.Id, taskContext, prevExecutionTime))
                {
                    TryAddingTaskToQueue(taskContext.Task.Id, taskContext);
                }

                var prerequisites = taskContext.Task.Prerequisites;
                for (var i = 0; i < prerequisites.Count; i++)
                {
                    // The index i keeps one parent's prerequisites apart even though they share
                    // the same parent time.
                    var prerequisiteExecutionTime = new TaskExecutionTime(taskContext.ExecutionTime, i);
                    UpdatePrerequisitePriority(prerequisites[i], taskContext.Task.Id, prerequisiteExecutionTime);
                }
            }
        }
    }

    /// <summary>
    /// Same as UpdatePriority with None; releasing the last holder removes the task and cancels it
    /// if it is running.
    /// </summary>
    public void ReleaseTask(BaseUniqueId taskId, string owner)
    {
        UpdatePriority(taskId, owner, TaskPriority.None);
    }

    /// <summary>
    /// Releases several tasks under a single lock.
    /// </summary>
    public void ReleaseTasks(IEnumerable<BaseUniqueId> taskIds, string owner)
    {
        lock (_objectLock)
        {
            foreach (var taskId in taskIds)
            {
                UpdateOwnerPriority(taskId, owner, TaskPriority.None);
            }
        }
    }

    /// <summary>
    /// Blocks until the task completes, the timeout passes or the token is cancelled, and returns
    /// null on timeout or cancellation. It throws for an id that isn't registered.
    /// </summary>
    public DetailedTaskResult? WaitForTask(BaseUniqueId taskId, int timeout = Timeout.Infinite, CancellationToken cancellationToken = default)
    {
        ManualResetEventSlim taskCompleted;
        TaskContext taskContext;
        
        lock (_objectLock)
        {
            var taskResult = GetTaskResult(taskId);
            if (taskResult != null)
            {
                return taskResult;
            }
            
            if (!_tasks.TryGetValue(taskId, out taskContext))
            {
                throw new InvalidOperationException($"Task '{taskId}' was not submitted to the orchestrator. No result available and no task is pending or running.");
            }
            
            taskCompleted = taskContext.TaskCompleted;
            // Counting the waiter stops RemoveTaskContext from disposing the event this call is
            // about to wait on.
            taskContext.WaiterCount++;
        }

        try
        {
            // WaitAny reports the lowest signalled index, so when completion and cancellation
            // race, the cancellation check below still returns null.
            var waitHandleIndex = WaitHandle.WaitAny([taskCompleted.WaitHandle, cancellationToken.WaitHandle], timeout);
            if (waitHandleIndex == WaitHandle.WaitTimeout)
            {
                return null;
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }
            
            // Can still return null if the result was evicted in the meantime, in which case the
            // task is requeued, or if the task was removed during the wait.
            return GetTaskResult(taskId);
        }
        finally
        {
            lock (_objectLock)
            {
                // The last waiter disposes the event of a task that was removed during the wait.
                if (--taskContext.WaiterCount == 0 && _tasks.GetValueOrDefault(taskId) != taskContext)
                {
                    taskCompleted.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Returns true with the owner's completed tasks, at once if there are any and otherwise after
    /// one of its tasks completes; it returns false on timeout or cancellation. The set is a
    /// snapshot and repeats earlier reports until those tasks are released.
    /// </summary>
    public bool WaitForAnyTasks(string owner, out IImmutableSet<BaseUniqueId>? completedTasks, int timeout = Timeout.Infinite, CancellationToken cancellationToken = default)
    {
        completedTasks = null;
        // A private event per call; the finally removes it from the waiting map under the lock
        // before using disposes it, so a completion never sets a disposed event.
        using var anyTaskCompleted = new ManualResetEventSlim(false);
        
        lock (_objectLock)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            
            // An owner with no tasks reads as an empty set, so the call goes on to wait.
            var ownerCompletedTasks = _ownerToCompletedTasks.GetValueOrDefault(owner, []);
            if (ownerCompletedTasks.Count > 0)
            {
                completedTasks = ownerCompletedTasks.ToImmutableHashSet();
                return true;
            }

            if (!_waitingOwners.TryGetValue(owner, out var waitingOwners))
            {
                waitingOwners = [];
                _waitingOwners[owner] = waitingOwners;
            }
            waitingOwners.Add(anyTaskCompleted);
        }
        
        try
        {
            var waitHandleIndex = WaitHandle.WaitAny([anyTaskCompleted.WaitHandle, cancellationToken.WaitHandle], timeout);
            if (waitHandleIndex == WaitHandle.WaitTimeout)
            {
                return false;
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            lock (_objectLock)
            {
                // The owner may have released all its tasks during the wait.
                completedTasks = _ownerToCompletedTasks.GetValueOrDefault(owner, []).ToImmutableHashSet();
                return true;
            }
        }
        finally
        {
            lock (_objectLock)
            {
                if (_waitingOwners.TryGetValue(owner, out var waitingOwners))
                {
                    waitingOwners.Remove(anyTaskCompleted);
                    if (waitingOwners.Count == 0)
                    {
                        _waitingOwners.Remove(owner);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns null while the task is unknown or unfinished. A failure gives its error, and a
    /// success without data gives only the cancel flag. A success whose data was evicted is reset
    /// and requeued if it still has a priority, and the caller gets null.
    /// </summary>
    public DetailedTaskResult? GetTaskResult(BaseUniqueId taskId)
    {
        lock (_objectLock)
        {
            if (!_tasks.TryGetValue(taskId, out var taskContext) ||
                (!taskContext.IsCompleted))
            {
                return null;
            }

            if (!taskContext.IsSuccessful)
            {
                return new DetailedTaskResult
                {
                    IsCancelled = taskContext.IsCancelled,
                    ErrorMessage = taskContext.ErrorMessage
                };
            }
            else if (taskContext.HasResultData)
            {
                var data = _memoryManager.GetData(taskId, out var dataSize, out var cacheBehavior);

                if (data != null)
                {
                    return new DetailedTaskResult
                    {
                        Data = data,
                        DataSize = dataSize,
                        CacheBehavior = cacheBehavior,
                        IsCancelled = taskContext.IsCancelled
                    };
                }
                else
                {
                    ClearTaskCompletion(taskContext);
                    if (taskContext.Priority != TaskPriority.None)
                    {
                        TryAddingTaskToQueue(taskId, taskContext);
                    }
                    return null;
                }
            }
            else
            {
                return new DetailedTaskResult
                {
                    IsCancelled = taskContext.IsCancelled
                };
            }
        }
    }

    /// <summary>
    /// True only when every prerequisite has succeeded; each prerequisite must be registered, which
    /// holds while this task passes its priority to them.
    /// </summary>
    private bool ArePrerequisitesReady(ITask task)
    {
        return task.Prerequisites
            .Select(p => p.Id)
            .ToList()
            .Select(pId => _tasks[pId])
            .ToList()
            .All(c => c.IsSuccessful);
    }

    /// <summary>
    /// Reserves each prerequisite's data for the task about to run, in the form owners use, and
    /// then reads the results. If any result was evicted, the reservations go back to the
    /// prerequisite form with the time this task gave, and null tells the scheduler not to start
    /// the task.
    /// </summary>
    private IImmutableList<DetailedTaskResult>? GetPrerequisitesResults(ITask task)
    {
        var prerequisitesIds = task.Prerequisites
            .Select(p => p.Id)
            .ToList();
        var prerequisitesContexts = prerequisitesIds
            .Select(pId => _tasks[pId])
            .ToList();
        
        foreach (var prerequisiteId in prerequisitesIds)
        {
            _memoryManager.ReserveData(prerequisiteId, task.Id, null, CancellationToken.None, true);
        }

        var results = prerequisitesIds
            .Select(GetTaskResult)
            .ToArray()
            .ToImmutableList();

        // An evicted result comes back null, and GetTaskResult has already requeued that
        // prerequisite.
        if (results.Any(r => r == null))
        {
            foreach (var prerequisiteContext in prerequisitesContexts)
            {
                _memoryManager.ReserveData(prerequisiteContext.Task.Id, task.Id, prerequisiteContext.Parents[task.Id], default, false);
            }
            return null;
        }

        return results!;
    }

    /// <summary>
    /// Turns a finished task back into an unfinished one by resetting the task and its event,
    /// dropping its result flags and removing it from each owner's completed set. With no previous
    /// time, CheckPriorityChange treats the time as changed once the task no longer counts as
    /// completed, and it gives the prerequisites back the times that completion withdrew.
    /// </summary>
    private void ClearTaskCompletion(TaskContext taskContext)
    {
        taskContext.Task.OnTaskReset(_memoryManager);

        taskContext.TaskCompleted.Reset();
        taskContext.IsCancelled = false;
        taskContext.ErrorMessage = null;
        taskContext.HasResultData = false;

        foreach (var owner in taskContext.Owners.Keys)
        {
            _ownerToCompletedTasks[owner].Remove(taskContext.Task.Id);
        }

        ComputeNewTaskPriority(taskContext);
        CheckPriorityChange(taskContext, null);
    }

    /// <summary>
    /// Records the completion for the owner and wakes every WaitForAnyTasks call of that owner; the
    /// events are only set, and the waiters read the set themselves.
    /// </summary>
    private void InformOwnerOfTaskCompletion(BaseUniqueId taskId, string owner)
    {
        _ownerToCompletedTasks[owner].Add(taskId);

        if (!_waitingOwners.TryGetValue(owner, out var waitingOwners))
        {
            return;
        }

        foreach (var waitingOwner in waitingOwners)
        {
            waitingOwner.Set();
        }
    }

    /// <summary>
    /// Starts as many queued tasks as threads and memory allow, highest priority first, and must be
    /// called under the lock. A pass repeats only when unready prerequisites blocked a task, after
    /// those were queued or the task was parked.
    /// </summary>
    private void TryToExecuteNextPending()
    {
        bool done;
        do
        {
            if (_isDisposed)
            {
                return;
            }

            MoveFirstBacklogTasks();
            // The loop ends when nothing is queued after the backlog move.
            if (_pendingTasksQueue.Sum(q => q.Value.Count) == 0)
            {
                break;
            }

            done = false;

            var cannotExecute = false;
            TaskContext? cannotExecuteContext = null;
            foreach (var (priority, queue) in _pendingTasksQueue)
            {
                if (cannotExecute)
                {
                    break;
                }

                // Counts queued, backlog and running tasks at this priority or above, with backlog
                // entries counted as they stand. The count is at least 1 whenever the loop below
                // runs, because this priority's queue is then non-empty.
                var numberOfTasksAtPriority = _pendingTasksQueue
                        .Where(kvp => kvp.Key >= priority)
                        .Sum(kvp => kvp.Value.Count) +
                    _pendingTaskBacklog
                        .Where(kvp => kvp.Key >= priority)
                        .Sum(kvp => kvp.Value.Count) +
                    _runningTasks
                        .Count(t => t.Value.Priority >= priority);

                // A fair share, then clamped: with MaxThreadCount 8 (2 to 6 per task) and 3 tasks,
                // floor(8 / 3) = 2; with 1 task, 8 is cut to 6.
                var threadCount = (int)Math.Floor((double)MaxThreadCount / numberOfTasksAtPriority);
                threadCount = Math.Min(Math.Max(threadCount, _minThreadCountPerTask), _maxThreadCountPerTask);
                
                while (queue.Count > 0)
                {
                    // When the budget is full this priority stops, and each lower one stops at the
                    // same check.
                    if (_curThreadCount >= MaxThreadCount)
                    {
                        break;
                    }
                    
                    // Asks for 10% of the memory limit without waiting. If that fails while other
                    // tasks run, the pass stops and their completions schedule again; with nothing
                    // running, a task starts anyway.
                    var sufficientMemoryTriedToBeFreed =
                        _memoryManager.TryFreeMemory((int)(_memoryManager.MaxMemorySize * (1.0 - LowMemoryModeThreshold)), noWait: true);
                    if ((!sufficientMemoryTriedToBeFreed) && (_runningTasks.Count > 0))
                    {
                        cannotExecute = true;
                        break;
                    }
                    if (queue.Count == 0)
                    {
                        break;
                    }
                    
                    var (taskExecutionPriority, taskId) = queue.First();

                    // Backlog tasks that belong before the head are sorted in first, and then the
                    // head is read again.
                    if (TryMoveTasksFromBacklog(priority, taskExecutionPriority))
                    {
                        continue;
                    }

                    var taskContext = _tasks[taskId];
                    var task = taskContext.Task;
                    
                    // A task that declares a ThreadCount never gets more threads than that.
                    var taskThreadCount = threadCount;
                    if (task.ThreadCount > 0)
                    {
                        taskThreadCount = Math.Min(taskThreadCount, task.ThreadCount);
                    }
                    // A task that doesn't fit stops the pass, so smaller tasks behind it are not
                    // started ahead of it.
                    if ((_curThreadCount + taskThreadCount) > MaxThreadCount)
                    {
                        cannotExecute = true;
                        break;
                    }
                    
                    // Unready prerequisites are dealt with after the loop through
                    // cannotExecuteContext.
                    if (!ArePrerequisitesReady(taskContext.Task))
                    {
                        cannotExecute = true;
                        cannotExecuteContext = taskContext;
                        break;
                    }

                    var firstWaitingForCanExecuteIndex = GetFirstWaitingForCanExecuteIndex(task.SequenceId);
                    // A task waits if an earlier index of its sequence already waits or if
                    // CanExecute is false. Parking removes it from the queue, so the loop goes on
                    // with the next head.
                    if ((firstWaitingForCanExecuteIndex != -1 && firstWaitingForCanExecuteIndex < task.SequenceIndex) ||
                        (!task.CanExecute()))
                    {
                        AddTaskWaitingForCanExecute(taskId, taskContext);
                        continue;
                    }
                    else
                    {
                        var prerequisitesResults = GetPrerequisitesResults(task);
                        if (prerequisitesResults == null)
                        {
                            cannotExecute = true;
                            cannotExecuteContext = taskContext;
                            break;
                        }

                        // The task leaves the queue only once its start is certain.
                        RemoveTaskFromQueue(taskId, taskContext);
                        
                        var cancellationTokenSource = new CancellationTokenSource();
                        // The system task is created first and started only after its running
                        // entry and thread count are recorded; its completion needs this lock, so
                        // it always finds them.
                        var systemTask = new Task(() => ExecuteTask(task, prerequisitesResults, taskThreadCount, cancellationTokenSource.Token));
                        var runningTaskContext = new RunningTaskContext(systemTask, priority, taskThreadCount, cancellationTokenSource);
                        _runningTasks.Add(task.Id, runningTaskContext);
                        _curThreadCount += taskThreadCount;
                        SystemTaskUtils.Start(systemTask);
                    }
                }
            }

            // Example: the head's prerequisites aren't queued, so they get queued and the pass
            // repeats. If the head comes up again with them still pending, none can be added, and
            // it parks until one of them completes.
            if (cannotExecuteContext != null)
            {
                var anyPrerequisiteAdded = false;
                foreach (var prerequisite in cannotExecuteContext.Task.Prerequisites)
                {
                    if (TryAddingTaskToQueue(prerequisite.Id))
                    {
                        anyPrerequisiteAdded = true;
                    }
                }
                if (!anyPrerequisiteAdded)
                {
                    AddTaskWaitingForPrerequisites(cannotExecuteContext.Task.Id, cannotExecuteContext);
                }
                // Repeating lets the next pass start the prerequisites or the tasks behind the
                // parked one.
                done = true;
            }
        } while (done);
    }

    /// <summary>
    /// Runs on a worker and takes the lock only after Execute returns, so tasks run in parallel
    /// while their completions are handled one at a time.
    /// </summary>
    private void ExecuteTask(ITask task, IImmutableList<DetailedTaskResult>? prerequisitesResults, int threadCount, CancellationToken cancellationToken)
    {
        try
        {
            TaskResult result;
            try
            {
                result = task.Execute(prerequisitesResults, threadCount, _memoryManager, cancellationToken);
            }
            catch (Exception exception)
            {
                // A task that throws fails like one that returns a failure, so its thread budget
                // and its waiters are released.
                result = TaskResult.Failure(exception.Message);
            }
            lock (_objectLock)
            {
                // The cancel flag comes from the token, so a task cancelled by release or disposal
                // is marked cancelled whatever it returned.
                HandleTaskCompletion(task.Id, result, cancellationToken.IsCancellationRequested);

                TryToExecuteNextPending();
            }  
        }
        finally
        {
            // Runs even if the completion handling throws.
            _memoryManager.ReleaseThreadResources();
        }
    }

    /// <summary>
    /// Records a finished task under the lock. A failure goes up to every parent task, recursively,
    /// as a failure whose message names this task. A success with data is stored with every owner
    /// and parent as data owners.
    /// </summary>
    private void HandleTaskCompletion(BaseUniqueId taskId, TaskResult result, bool isCancelled)
    {
        // After disposal the contexts are gone, and their events are set or disposed.
        if (_isDisposed)
        {
            return;
        }

        // Only a task that actually ran gives back threads; a parent failed through its
        // prerequisite never started.
        if (_runningTasks.TryGetValue(taskId, out var runningTaskContext))
        {
            _curThreadCount -= runningTaskContext.ThreadCount;
            _runningTasks.Remove(taskId);
        }

        if (_tasks.TryGetValue(taskId, out var taskContext))
        {
            if (result.IsSuccessful)
            {
                if (result.Data != null)
                {
                    taskContext.HasResultData = true;
                    _memoryManager.StoreData(taskId, result.Data, GetDataOwnersForTask(taskContext));
                }
            }
            else
            {
                taskContext.ErrorMessage = result.ErrorMessage;
                // The null key is the owners' entry, not a task.
                foreach (var key in taskContext.Parents.Keys)
                {
                    if (!key.IsNull)
                    {
                        var newFailResult = TaskResult.Failure($"The prerequisite '{taskId}' failed. {result.ErrorMessage}");
                        HandleTaskCompletion(key, newFailResult, isCancelled);
                    }
                }
            }

            RemoveTaskFromQueue(taskId, taskContext);
            RemoveTaskWaitingForPrerequisites(taskId);
            RemoveTaskWaitingForCanExecute(taskContext);
            // The result is in hand, so the prerequisites' reservations for this task are
            // withdrawn, which can remove prerequisites that nothing else needs.
            foreach (var prerequisite in taskContext.Task.Prerequisites)
            {
                UpdatePrerequisitePriority(prerequisite, taskId, new TaskExecutionTime(TaskPriority.None));
            }

            // Parents parked on prerequisites get another chance to be queued.
            foreach (var key in taskContext.Parents.Keys)
            {
                if (!key.IsNull)
                {
                    if (RemoveTaskWaitingForPrerequisites(key!))
                    {
                        TryAddingTaskToQueue(key);
                    }
                }
            }

            if (isCancelled)
            {
                taskContext.IsCancelled = true;
            }

            // WaitForTask callers wake here and read the result through GetTaskResult once this
            // lock is released.
            taskContext.TaskCompleted.Set();
            taskContext.Task.OnTaskReset(_memoryManager);

            foreach (var owner in taskContext.Owners.Keys)
            {
                InformOwnerOfTaskCompletion(taskId, owner);
            }
        }
    }

    /// <summary>
    /// Unsubscribes first so evictions no longer reach the instance. Under the lock it marks the
    /// instance disposed and removes every context, which wakes waiters; then it cancels running
    /// tasks and gives the polling thread ThreadTerminationTimeoutMS to stop.
    /// </summary>
    public void Dispose()
    {
        _memoryManager.ReservedDataEvicted -= OnReservedDataEvicted;

        IImmutableList<RunningTaskContext> runningTasks;
        
        lock (_objectLock)
        {
            // The flag is set before removal, so a task that finishes now skips
            // HandleTaskCompletion's work and starts nothing.
            _isDisposed = true;
            runningTasks = _runningTasks.Values.ToArray().ToImmutableList();
            // Iterates a copy because the removal edits _tasks.
            foreach (var (taskId, taskContext) in _tasks.ToDictionary())
            {
                RemoveTaskContext(taskId, taskContext);
            }
        }
        
        foreach (var runningTask in runningTasks)
        {
            runningTask.CancellationTokenSource.Cancel();
        }

        _waitingTasksThread.Join(ThreadTerminationTimeoutMS);
    }

    /// <summary>
    /// Lists the data owners used when a result is stored: each owner name with no time and each
    /// parent id with the time it gave, skipping the owners' null entry.
    /// </summary>
    private static IImmutableDictionary<DataOwnerKey, TaskExecutionTime?> GetDataOwnersForTask(TaskContext taskContext)
    {
        var builder = ImmutableDictionary.CreateBuilder<DataOwnerKey, TaskExecutionTime?>();

        foreach (var owner in taskContext.Owners.Keys)
        {
            builder[owner] = null;
        }

        foreach (var (parentId, parentExecutionTime) in taskContext.Parents)
        {
            if (!parentId.IsNull)
            {
                builder[parentId.Item] = parentExecutionTime;
            }
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Evicted results of registered tasks are reset so they run again if still wanted. Each id
    /// takes the lock on its own, and one scheduling pass follows.
    /// </summary>
    private void OnReservedDataEvicted(object? sender, IImmutableList<BaseUniqueId> dataIds)
    {
        foreach (var dataId in dataIds)
        {
            lock (_objectLock)
            {
                if (!_tasks.TryGetValue(dataId, out var taskContext))
                {
                    continue;
                }
                ClearTaskCompletion(taskContext);
                // A task left without a priority after the reset isn't requeued.
                if (taskContext.Priority == TaskPriority.None)
                {
                    continue;
                }
                TryAddingTaskToQueue(dataId, taskContext);
            }
        }
        
        lock (_objectLock)
        {
            TryToExecuteNextPending();
        }
    }
}
