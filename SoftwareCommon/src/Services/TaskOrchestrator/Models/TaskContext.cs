using System.Collections.Generic;
using System.Threading;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;

// ReSharper disable PossibleMultipleEnumeration

namespace SoftwareCommon.Services.TaskOrchestrator.Models;

/// <summary>
/// A class that represents the context of a task as it is managed by the <see cref="TaskOrchestrator"/>.
/// </summary>
internal class TaskContext
{
    /// <summary> The task that is being managed. </summary>
    public required ITask Task { get; init; }

    /// <summary> Indicates whether the task is in the pending tasks queue of the TaskOrchestrator. </summary>
    public bool IsInPendingQueue { get; set; }


    /// <summary> Indicates whether the task is in the pending tasks backlog of the TaskOrchestrator. </summary>
    public bool IsInPendingBacklog { get; set; }


    /// <summary> Gets the execution priority of the task.</summary>
    public TaskPriority Priority => ExecutionTime.Priority;


    /// <summary> The namespaces and priorities of the task owners.
    /// Optional, used by task runners to track ownership of tasks. Allows for priority overrides per  
    /// task owner. </summary>
    public Dictionary<string, TaskPriority> Owners { get; } = new();


    /// <summary> The execution time of the task. </summary>
    /// <remarks>
    /// Note that changing the priority via the Owner map Setter may have no effect on tasks
    /// that are already in the queue or executing.
    /// </remarks>
    public TaskExecutionTime ExecutionTime { get; set; } = new(TaskPriority.None);


    
    /// <summary>
    /// A dictionary of parent task ids and their execution time.
    /// </summary>
    /// <remarks>
    /// If this task has multiple parents, the updated execution time is bubbled up to its parents accordingly.
    /// If a parent has more than one of the updated tasks as child, the greatest execution time of those tasks will is used.
    /// </remarks>
    public Dictionary<NullableKey<BaseUniqueId>, TaskExecutionTime> Parents { get; } = new();


    /// <summary> Gets a task that is used to signal completion to the caller. </summary>
    public ManualResetEventSlim TaskCompleted { get; } = new(false);


    /// <summary> The number of WaitForTask calls waiting on <see cref="TaskCompleted"/>. </summary>
    public int WaiterCount { get; set; }


    /// <summary> Gets a flag indicating whether the task has been completed (or cancelled). </summary>
    public bool IsCompleted => TaskCompleted.IsSet;


    /// <summary> Gets or sets the error message of the task, if it failed.</summary> 
    public string? ErrorMessage { get; set; }


    /// <summary> Gets a flag indicating whether the task was cancelled.</summary> 
    public bool IsCancelled { get; set; }


    /// <summary> Gets a flag indicating whether the task completed without an error. </summary>
    public bool IsSuccessful => IsCompleted && ErrorMessage == null;


    /// <summary> Gets a flag indicating whether the task has result data available. </summary>
    public bool HasResultData { get; set; }


    /// <returns>A string that represents the current object.</returns>
    public override string ToString() => Task.Id.ToString();
}
