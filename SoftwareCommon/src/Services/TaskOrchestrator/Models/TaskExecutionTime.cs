using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;

namespace SoftwareCommon.Services.TaskOrchestrator.Models;

/// <summary>
/// Represents an execution time of a task.
/// </summary>
public record TaskExecutionTime : IComparable<TaskExecutionTime>
{
    #region Instance Variables

    // The execution time components of the task
    private readonly ImmutableEquatableList<int> _timeComponents;

    // The priority of the task
    private readonly TaskPriority _priority;

    #endregion


    #region Properties

    /// <summary> Gets the time components of the task. </summary>
    public ImmutableEquatableList<int> TimeComponents => _timeComponents;

    /// <summary> Gets the priority of the task. </summary>
    public TaskPriority Priority => _priority;

    #endregion


    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="TaskExecutionTime"/> class.
    /// </summary>
    /// <param name="priority">The priority of the task.</param>
    /// <param name="requestTime">The request time of the task.</param>
    public TaskExecutionTime(TaskPriority priority, int? requestTime = null)
    {
        _priority = priority;
        // With a request time the path has one element, for example [5]. Without one the path is
        // empty, and at equal priority it sorts after any non-empty path, because the shorter path
        // sorts later.
        _timeComponents = requestTime.HasValue
            ? ImmutableCollectionsMarshal.AsImmutableArray([requestTime.Value])
            : [];
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="TaskExecutionTime"/> class.
    /// </summary>
    /// <param name="parent">The parent execution time of the task.</param>
    /// <param name="childIndex">The index of the child task in the parent task.</param>
    public TaskExecutionTime(TaskExecutionTime parent, int childIndex)
    {
        // A child always inherits its parent's priority. Only its path differs.
        _priority = parent.Priority;
        // The child's path is the parent's path with childIndex appended, so parent [5] with index
        // 2 gives [5, 2]. The result is a new list rather than a change to the parent's.
        _timeComponents = new(parent.TimeComponents.AsImmutableList().Add(childIndex));
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="TaskExecutionTime"/> class.
    /// </summary>
    /// <param name="priority">The priority of the task.</param>
    /// <param name="timeComponents">The time components of the task.</param>
    private TaskExecutionTime(TaskPriority priority, ImmutableEquatableList<int> timeComponents)
    {
        _priority = priority;
        _timeComponents = timeComponents;
    }

    #endregion


    #region Methods

    /// <summary>
    /// Creates a new task execution time with the specified priority.
    /// </summary>
    /// <param name="priority">The new priority.</param>
    /// <returns>A new task execution time with the updated priority.</returns>
    public TaskExecutionTime WithPriority(TaskPriority priority)
    {
        // The path is kept as it is, so a re-prioritised task keeps its relative order among tasks
        // that share the new priority.
        return new(priority, TimeComponents);
    }


    /// <summary>
    /// Compares the current instance with another object of the same type and returns an integer that indicates whether the
    /// current instance precedes, follows, or occurs in the same position in the sort order as the other object.
    /// </summary>
    /// <param name="other">An object to compare with this instance.</param>
    /// <returns>
    /// A value that indicates the relative order of the objects being compared. The return value has these meanings:
    /// Value
    /// Meaning
    /// Less than zero
    /// This instance precedes <paramref name="other" /> in the sort order.
    /// Zero
    /// This instance occurs in the same position in the sort order as <paramref name="other" />.
    /// Greater than zero
    /// This instance follows <paramref name="other" /> in the sort order.
    /// </returns>
    public int CompareTo(TaskExecutionTime? other) => TaskExecutionPriorityComparer.Instance.Compare(this, other);


    /// <summary>
    /// Determines whether one task execution time precedes another in the execution order.
    /// </summary>
    /// <param name="left">The first execution time to compare.</param>
    /// <param name="right">The second execution time to compare.</param>
    /// <returns>
    /// <see langword="true"/> if <paramref name="left"/> precedes <paramref name="right"/> in the execution order; otherwise, <see langword="false"/>.
    /// </returns>
    public static bool operator <(TaskExecutionTime? left, TaskExecutionTime? right) => TaskExecutionPriorityComparer.Instance.Compare(left, right) < 0;


    /// <summary>
    /// Determines whether one task execution time follows another in the execution order.
    /// </summary>
    /// <param name="left">The first execution time to compare.</param>
    /// <param name="right">The second execution time to compare.</param>
    /// <returns>
    /// <see langword="true"/> if <paramref name="left"/> follows <paramref name="right"/> in the execution order; otherwise, <see langword="false"/>.
    /// </returns>
    public static bool operator >(TaskExecutionTime? left, TaskExecutionTime? right) => TaskExecutionPriorityComparer.Instance.Compare(left, right) > 0;

    /// <summary>
    /// Determines whether one task execution time precedes or is the same as another in the execution order.
    /// </summary>
    /// <param name="left">The first execution time to compare.</param>
    /// <param name="right">The second execution time to compare.</param>
    /// <returns>
    /// <see langword="true"/> if <paramref name="left"/> precedes or is the same as <paramref name="right"/> in the execution order; otherwise, <see langword="false"/>.
    /// </returns>
    public static bool operator <=(TaskExecutionTime? left, TaskExecutionTime? right) => TaskExecutionPriorityComparer.Instance.Compare(left, right) <= 0;

    /// <summary>
    /// Determines whether one task execution time follows or is the same as another in the execution order.
    /// </summary>
    /// <param name="left">The first execution time to compare.</param>
    /// <param name="right">The second execution time to compare.</param>
    /// <returns>
    /// <see langword="true"/> if <paramref name="left"/> follows or is the same as <paramref name="right"/> in the execution order; otherwise, <see langword="false"/>.
    /// </returns>
    public static bool operator >=(TaskExecutionTime? left, TaskExecutionTime? right) => TaskExecutionPriorityComparer.Instance.Compare(left, right) >= 0;

    #endregion


    #region Object Overrides

    /// <returns>A string that represents the current object.</returns>
    public override string ToString()
    {
        StringBuilder stringBuilder = new();
        stringBuilder.Append(nameof(TaskExecutionTime));
        stringBuilder.Append(" { ");
        // PrintMembers always returns true here, so a space always precedes the closing brace.
        if (PrintMembers(stringBuilder))
            stringBuilder.Append(' ');
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }


    /// <returns><see langword="true" /> if members were appended to the builder.</returns>
    protected virtual bool PrintMembers(StringBuilder builder)
    {
        // If nested printing recurses too deeply, this throws InsufficientExecutionStackException
        // rather than overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append(nameof(TimeComponents));
        builder.Append(" = ");
        builder.Append(TimeComponents);
        builder.Append(", ");

        builder.Append(nameof(Priority));
        builder.Append(" = ");
        builder.Append(Priority.ToString());

        return true;
    }

    #endregion
}


/// <summary>
/// Comparer for task execution times.
/// </summary>
internal sealed class TaskExecutionPriorityComparer : IComparer<TaskExecutionTime?>
{
    #region Singleton Implementation

    /// <summary>
    /// Gets the global, thread-safe, sigleton isntance.
    /// </summary>
    public static TaskExecutionPriorityComparer Instance { get; } = new ();

    #endregion


    #region IComparer<TaskExecutionTime> Implementation

    /// <returns>A signed integer that indicates the relative values of <c>x</c> and <c>y</c>, as shown in the following table.Value Meaning Less than zero <c>x</c> is less than <c>y</c>. Zero <c>x</c> equals <c>y</c>. Greater than zero <c>x</c> is greater than <c>y</c>.</returns>
    public int Compare(TaskExecutionTime? x, TaskExecutionTime? y)
    {
        // This uses the record's value equality, so equal priority and equal paths compare as 0,
        // and so do two nulls.
        if (x == y) 
            return 0;
        // A null time sorts after every non-null time.
        if (x == null) 
            return 1;
        if (y == null) 
            return -1;

        // First, compare task priorities
        var priorityComparison = y.Priority.CompareTo(x.Priority);
        // The operands are swapped, so a higher TaskPriority value sorts first and priority always
        // outranks the path.
        if (priorityComparison != 0)
            return priorityComparison;

        // In case of equal priority, compare by time components
        var minLength = Math.Min(x.TimeComponents.Count, y.TimeComponents.Count);
        // At equal priority the paths are compared element by element, for example [3, 9] before
        // [4] and [5, 1] before [5, 2]. When one path is a prefix of the other, the longer one
        // comes first, so [5, 2] precedes [5].
        for (int i = 0; i < minLength; i++)
        {
            var comparison = x.TimeComponents[i].CompareTo(y.TimeComponents[i]);
            if (comparison != 0)
                return comparison;
        }

        // If all components are equal up to min length, shorter is greater
        return y.TimeComponents.Count.CompareTo(x.TimeComponents.Count);
    }

    #endregion
}
