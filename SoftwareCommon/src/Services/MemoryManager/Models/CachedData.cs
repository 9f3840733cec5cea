/*
 * Holds one cached item's in-memory value together with its size, cache behavior, owners and
 * optional memory-mapped file, and ranks the item for cleaning. Each owner maps to a planned use
 * time, and a null time marks an owner that is using the data now. GetCleaningPriority reads those
 * entries and the last use time to build a CleaningPriority, or returns none while the data is in
 * use.
 */
using System.IO.MemoryMappedFiles;
using SoftwareCommon.Services.TaskOrchestrator.Models;
using SoftwareCommon.Utilities;

namespace SoftwareCommon.Services.MemoryManager.Models;

/// <summary>
/// Represents the data loaded into memory.
/// </summary>
internal record CachedData
{
    private readonly object _dataLock = new();
    private object? _data = null;
    private readonly int _size;
    private readonly CacheBehavior _behavior;
    private readonly Dictionary<DataOwnerKey, TaskExecutionTime?> _owners = new();
    private int? _lastUseTime = 0;
    private MemoryMappedFile? _file;
    private SerializedDescriptorEntry? _fileDescriptor;
    private readonly bool _isBuffer;

    public object DataLock => _dataLock;
    public object? Data { get => _data; set => _data = value; }
    public int Size { get => _size; init => _size = value; }
    public CacheBehavior Behavior { get => _behavior; init => _behavior = value; }
    public Dictionary<DataOwnerKey, TaskExecutionTime?> Owners => _owners;
    /// <summary>
    /// A single owner with a null time is enough to mark the data as in use.
    /// </summary>
    public bool IsCurrentlyUsed => _owners.Values.Any(v => v == null);
    public int? LastUseTime { get => _lastUseTime; set => _lastUseTime = value; }
    public MemoryMappedFile? File { get => _file; set => _file = value; }
    public SerializedDescriptorEntry? FileDescriptor { get => _fileDescriptor; set => _fileDescriptor = value; }
    public bool IsBuffer { get => _isBuffer; init => _isBuffer = value; }

    public CleaningPriority? GetCleaningPriority()
    {
        if (IsCurrentlyUsed)
        {
            return null;
        }

        // The field starts at 0, so this throws only if LastUseTime was explicitly set to null.
        if (!this.LastUseTime.HasValue)
        {
            throw new InvalidOperationException("Last use time was not defined.");
        }

        // No owner holds a null time at this point; ExpectedUseTime is the earliest planned time,
        // or null when there are no owners.
        return new()
        {
            ExpectedUseTime = _owners.Count > 0 ? _owners.Values.Min() : null,
            LastUseTime = this.LastUseTime.Value
        };
    }
}

internal record CleaningPriority
{
    public TaskExecutionTime? ExpectedUseTime { get; init; }
    public int LastUseTime { get; init; }
}
