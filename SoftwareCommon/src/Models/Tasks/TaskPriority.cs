namespace SoftwareCommon.Models.Tasks;

/// <summary>
///     Priorities for internal tasks (not to confuse with thread priority, these tasks are typically run on the same
///     thread).
///     Note: Integer value is an internal priority (higher means more important) and not ='s ThreadPriority.
/// </summary>
public enum TaskPriority
{
    /// <summary>
    /// Rank by integer value: higher is more important, and None (0) ranks lowest.
    /// </summary>
    None = 0,

    Low = 1,

    Background = 2,

    Display = 3,

    High = 4
}
