using System.Buffers;
using System.Collections.Immutable;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.MemoryManager.Models;
using SoftwareCommon.Services.TaskOrchestrator.Models;
using SoftwareCommon.Utilities;

namespace SoftwareCommon.Services.MemoryManager;

public class MemoryManager : ModifiableObject, IDisposable
{
    #region Construction

    public MemoryManager(ILogManager logManager, long maxMemorySize, long reservedBufferCacheSize = DefaultBufferReservedSize, long reservedStandardCacheSize = DefaultStandardCacheReservedSize)
    {
        MaxMemorySize = maxMemorySize;
        _reservedBufferCacheSize = reservedBufferCacheSize;
        _reservedStandardCacheSize = reservedStandardCacheSize;
        _logManager = logManager;
    }

    #endregion Construction

    #region Public Properties

    public long MaxMemorySize { get; }

    public long CurrentBufferCacheSize
    {
        get => GetProperty(ref _currentBufferCacheSize);
        private set => SetProperty(ref _currentBufferCacheSize, value);
    }

    public long CurrentStandardCacheSize
    {
        get => GetProperty(ref _currentStandardCacheSize);
        private set => SetProperty(ref _currentStandardCacheSize, value);
    }

    public long CurrentDiskCacheSize
    {
        get => GetProperty(ref _currentDiskCacheSize);
        private set => SetProperty(ref _currentDiskCacheSize, value);
    }

    public long CurrentMemorySize => CurrentBufferCacheSize + CurrentStandardCacheSize;

    #endregion Public Properties

    #region Public Fields

    public const long DefaultBufferReservedSize = 4096L * 1024L * 1024L;

    public const long DefaultStandardCacheReservedSize = 4096L * 1024L * 1024L;

    #endregion Public Fields

    #region Private Fields

    private const double BufferReuseThreshold = 1.5;

    private const double AdditionalCacheCleaningFactor = 0.1;

    private const int MemoryFreeCheckSleepMs = 100;

    private int _useTimeCounter;

    private readonly long _reservedBufferCacheSize;

    private readonly long _reservedStandardCacheSize;

    private readonly ILogManager _logManager;

    private long _currentBufferCacheSize;

    private long _currentStandardCacheSize;

    private long _currentDiskCacheSize;

    private readonly Dictionary<int, SortedDictionary<CleaningPriority, BaseUniqueId>> _availableBuffers = new();

    private readonly SortedSet<int> _availableBufferSizes = new();

    private readonly Dictionary<string, List<BaseUniqueId>> _threadToData = new();

    private readonly Dictionary<BaseUniqueId, CachedData> _cachedData = new();

    private readonly SortedDictionary<CleaningPriority, BaseUniqueId> _bufferCacheCleaningQueue = new(CleaningPriorityComparer);

    private readonly SortedDictionary<CleaningPriority, BaseUniqueId> _standardCacheCleaningQueue = new(CleaningPriorityComparer);

    private static readonly IComparer<CleaningPriority> CleaningPriorityComparer = Comparer<CleaningPriority>.Create((x, y) =>
    {
        if (x.ExpectedUseTime is null && y.ExpectedUseTime is null)
            return x.LastUseTime.CompareTo(y.LastUseTime);

        if (x.ExpectedUseTime is null)
            return -1;

        if (y.ExpectedUseTime is null)
            return 1;

        var result = -x.ExpectedUseTime.CompareTo(y.ExpectedUseTime);
        if (result != 0)
            return result;

        return x.LastUseTime.CompareTo(y.LastUseTime);
    });

    #endregion Private Fields

    #region Buffer Allocation & Deallocation

    // This function allocates a new buffer reference. If there is no current buffer available, this allocates a new
    // buffer. If there is a buffer available, then that buffer is reallocated to the new reference.
    public bool AllocateBuffer(
        int size,
        out byte[]? data,
        out BaseUniqueId dataId,
        CancellationToken cancellationToken = default,
        bool zeroed = false)
    {
        data = null;
        dataId = null!;

        if (cancellationToken.IsCancellationRequested)
            return false;

        // Reuse is limited to buffers under 1.5 times the request. For example, a request for 1000
        // bytes accepts any free buffer from 1000 up to 1499 bytes; anything larger is left alone
        // and a new buffer is allocated instead.
        var maxSize = (int)(size * BufferReuseThreshold);
        var ownerKey = GetThreadOwnerKey();
        var allocateNewBuffer = false;

        lock (ObjectLock)
        {
            var smallestBufferSize = FindSmallestAvailableBuffer(size);

            if (smallestBufferSize is { } largerSize && largerSize < maxSize)
            {
                var sizeQueue = _availableBuffers[largerSize];
                // The per-size queue is ordered by the cleaning comparer, so the last entry is the
                // one that would be evicted last. Reusing it leaves the likelier eviction
                // candidates in place.
                var (priority, id) = sizeQueue.Last();
                dataId = id;
                sizeQueue.Remove(priority);

                // Clean up empty size entries
                if (sizeQueue.Count == 0)
                {
                    _availableBuffers.Remove(largerSize);
                    _availableBufferSizes.Remove(largerSize);
                }

                // Reserving the entry again makes it used, which takes it out of the buffer
                // cleaning queue and keeps the eviction pass from freeing it while it is handed
                // out.
                ReserveData(dataId, ownerKey, cancellationToken: cancellationToken);
                data = (byte[])GetData(dataId, out _)!;
            }
            else
            {
                dataId = new BufferDataId();
                allocateNewBuffer = true;
            }
        }

        if (allocateNewBuffer)
        {
            // This may wait for memory to be freed, so don't include it in the lock
            if (!AllocateData(dataId, size, CacheBehavior.Default, true, cancellationToken))
            {
                dataId = null!;
                return false;
            }

            data = new byte[size];
        }

        // Add to thread tracking
        lock (ObjectLock)
        {
            if (allocateNewBuffer)
            {
                // Create empty summary so data can be deallocated
                var owners = new Dictionary<DataOwnerKey, TaskExecutionTime?>
                {
                    [ownerKey] = null
                }.ToImmutableDictionary();

                // StoreData drops this thread's tracking entry and owner key and installs the
                // given owners. The entry is added back for tracking just below.
                StoreData(dataId, data, owners);
            }

            AddThreadResource(dataId);

            // A reused buffer can be longer than the request. Only the first size bytes are
            // cleared when zeroed is set, so anything past that keeps its earlier contents.
            var span = data.AsSpan(0, size);

            if (zeroed)
                span.Clear();

            return true;
        }
    }

    // This function allocates a new buffer reference. If there is no current buffer available, this allocates a new
    // buffer. If there is a buffer available, then that buffer is reallocated to the new reference.
    public unsafe bool AllocateBuffer<T>(
        int size,
        out Memory<T> data,
        out BaseUniqueId dataId,
        CancellationToken cancellationToken = default,
        bool zeroed = false)
        where T : unmanaged
    {
        data = null!;
        // The byte size is the element count times the element size. For example, 10 ints need 40
        // bytes.
        var adjustedSize = size * sizeof(T);

        if (!AllocateBuffer(adjustedSize, out var byteData, out dataId, cancellationToken, zeroed))
            return false;

        var memory = byteData!.AsMemory(0, adjustedSize);
        data = new CastMemoryManager<byte, T>(memory).Memory;
        return true;
    }

    // This function allocates a new buffer reference. If there is no current buffer available, this allocates a new
    // buffer. If there is a buffer available, then that buffer is reallocated to the new reference.
    // WARNING:  THIS FUNCTION WILL NOT TIMEOUT!!  IT HAS TO WAIT OTHERWISE IT WILL CORRUPT THE MEMORY!
    public unsafe bool AllocateBuffer<T>(
        int size,
        out Span<T> data,
        out BaseUniqueId dataId,
        CancellationToken cancellationToken = default,
        bool zeroed = false)
        where T : unmanaged
    {
        data = null!;
        var adjustedSize = size * sizeof(T);

        if (!AllocateBuffer(adjustedSize, out var byteData, out dataId, cancellationToken, zeroed))
            return false;

        var span = byteData!.AsSpan(0, adjustedSize);
        // The span is a reinterpretation of the pooled byte array, so it stays tied to that array
        // until ReleaseBuffer is called.
        data = MemoryMarshal.Cast<byte, T>(span);
        return true;
    }

    private int? FindSmallestAvailableBuffer(int minSize)
    {
        // First try exact size
        if (_availableBuffers.ContainsKey(minSize))
            return minSize;

        // Then get next larger size using view
        var viewBetween = _availableBufferSizes.GetViewBetween(minSize + 1, int.MaxValue);
        if (viewBetween.Count == 0) return null;
        return viewBetween.Min;
    }

    public void ReleaseBuffer(BaseUniqueId dataId)
    {
        lock (ObjectLock)
        {
            var ownerKey = GetThreadOwnerKey();
            ReleaseData(dataId, ownerKey);
            RemoveThreadResource(dataId);
        }
    }

    #endregion Buffer Allocation & Deallocation

    #region Data Lifecycle

    public void AllocateData(
        BaseUniqueId dataId,
        int size,
        CacheBehavior behavior = CacheBehavior.Default) => AllocateData(dataId, size, behavior, false);

    private bool AllocateData(
        BaseUniqueId dataId,
        int size,
        CacheBehavior behavior,
        bool isBuffer,
        CancellationToken cancellationToken = default)
    {
        // Room is made before the lock is taken, because this step can wait. Whatever is freed
        // here can still be used up by another thread before the entry is recorded.
        if (!TryFreeMemory(size, isBuffer, cancellationToken, false))
        {
            return false;
        }

        lock (ObjectLock)
        {
            // A new entry starts without data and is owned by the calling thread with no expected
            // use time. StoreData has to fill it in before HasData reports it.
            _cachedData[dataId] = new CachedData
            {
                Size = size,
                Behavior = behavior,
                IsBuffer = isBuffer,
                Owners = { [GetThreadOwnerKey()] = null }
            };

            // The calling thread is recorded so that ReleaseThreadResources can drop the entry if
            // the data is never stored.
            AddThreadResource(dataId); // For thread-safety

            // Track memory usage
            if (isBuffer)
            {
                CurrentBufferCacheSize += size;
            }
            else
            {
                CurrentStandardCacheSize += size;
            }

            return true;
        }
    }

    public void StoreData(BaseUniqueId dataId, object data, IImmutableDictionary<DataOwnerKey, TaskExecutionTime?> owners)
    {
        lock (ObjectLock)
        {
            if (!_cachedData.TryGetValue(dataId, out var entry))
            {
                throw new InvalidOperationException("Data must be allocated before being stored.");
            }

            lock (entry.DataLock)
            {
                // Every entry is stored at most once. Holding data either in memory or in a mapped
                // file both count as stored.
                if (entry.Data != null || entry.File != null)
                {
                    throw new InvalidOperationException("Data is already stored.");
                }

                entry.Data = data;
            }

            // Update owners
            RemoveThreadResource(dataId);
            entry.Owners.Remove(GetThreadOwnerKey());

            foreach (var (key, time) in owners)
            {
                entry.Owners[key] = time;
            }

            // The creating thread's ownership is removed by StoreData. If the passed owners leave
            // the entry unused, it goes straight into a cleaning queue and can be evicted.
            UpdateCleaningQueueIfNeeded(dataId, entry, true);
        }
    }

    // Called by attach:  Can ensure data is in memory for buffer.
    public void ReserveData(
        BaseUniqueId dataId,
        DataOwnerKey ownerKey,
        TaskExecutionTime? expectedUseTime = null,
        CancellationToken cancellationToken = default,
        bool force = false)
    {
        CachedData entry;
        var load = false;

        lock (ObjectLock)
        {
            if (!_cachedData.TryGetValue(dataId, out entry!))
            {
                return;
            }

            var wasUsed = entry.IsCurrentlyUsed;
            var oldPriority = entry.GetCleaningPriority();

            // Setting the owner again for the same key only replaces its expected use time; it
            // does not add a second ownership.
            entry.Owners[ownerKey] = expectedUseTime;

            load = entry.IsCurrentlyUsed;

            // The priority taken before the change is passed in, because the queues are keyed by
            // priority and the old key is needed to find and remove the entry.
            UpdateCleaningQueueIfNeeded(dataId, entry, wasUsed, oldPriority);
        }

        var beingLoaded = false;
        lock (entry.DataLock)
        {
            // The entry is loaded back only if it is now in use and currently lives in a mapped
            // file. Entries held in memory need nothing more.
            beingLoaded = load && entry.File != null;
        }

        if (beingLoaded)
        {
            // This runs outside ObjectLock because it may wait for memory to be freed.
            LoadDataFromDisk(entry, cancellationToken, force);
        }
    }

    public void ReleaseData(BaseUniqueId dataId, DataOwnerKey ownerKey)
    {
        lock (ObjectLock)
        {
            if (!_cachedData.TryGetValue(dataId, out var entry))
            {
                return;
            }

            var wasUsed = entry.IsCurrentlyUsed;
            var oldPriority = entry.GetCleaningPriority();

            entry.Owners.Remove(ownerKey);

            // Check if no longer used after removing this owner
            var exists = true;
            // An entry that was allocated but never stored has nothing to keep, so it is dropped
            // as soon as its last owner goes away.
            lock (entry.DataLock)
            {
                if (entry.Data == null && entry.File == null)
                    exists = false;
            }

            // DropAsap entries are freed the moment they lose their last owner. Other entries stay
            // cached and are only made available for eviction.
            if (entry.Owners.Count == 0 && (!exists || entry.Behavior == CacheBehavior.DropAsap))
            {
                FreeData(dataId, entry, oldPriority);
            }
            else
            {
                UpdateCleaningQueueIfNeeded(dataId, entry, wasUsed, oldPriority);

                // Cleanup unneeded buffers
                if (entry.Owners.Count == 0)
                {
                    // Once an entry has no owners, any cached data above the reserved sizes is
                    // trimmed right away.
                    FreeDataWithoutOwners();
                }
            }
        }
    }

    // Called by access:  Can return null at any time (if allocation doesn't exist, if data was removed from ram, etc.)
    public object? GetData(BaseUniqueId dataId, out int size)
    {
        return GetData(dataId, out size, out _);
    }

    // Called by access:  Can return null at any time (if allocation doesn't exist, if data was removed from ram, etc.)
    public object? GetData(BaseUniqueId dataId, out int size, out CacheBehavior cacheBehavior)
    {
        size = 0;
        cacheBehavior = CacheBehavior.DropAsap;

        CachedData entry;

        lock (ObjectLock)
        {
            // This returns null both for unknown ids and for ids that were allocated but never
            // stored.
            if (!HasData(dataId))
            {
                return null;
            }

            if (!_cachedData.TryGetValue(dataId, out entry!))
            {
                throw new InvalidOperationException("Data not found.");
            }
        }

        lock (entry.DataLock)
        {
            // Data that has been moved to a mapped file is not loaded here. Callers have to
            // reserve it first so that it is brought back into memory.
            if (entry.Data == null)
            {
                return null;
            }

            size = entry.Size;
            cacheBehavior = entry.Behavior;
            return entry.Data;
        }
    }

    public bool HasData(BaseUniqueId dataId)
    {
        lock (ObjectLock)
        {
            if (_cachedData.TryGetValue(dataId, out var entry))
            {
                if (entry.Data != null || entry.File != null)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private void AddThreadResource(BaseUniqueId dataId)
    {
        var threadId = GetThreadOwnerKey();

        if (_threadToData.TryGetValue(threadId, out var list))
        {
            list.Add(dataId);
        }
        else
        {
            _threadToData[threadId] = [dataId];
        }
    }

    private void RemoveThreadResource(BaseUniqueId dataId)
    {
        var threadKey = GetThreadOwnerKey();

        if (_threadToData.TryGetValue(threadKey, out var list))
        {
            list.Remove(dataId);

            if (list.Count == 0)
                _threadToData.Remove(threadKey);
        }
    }

    // Releases all resources for the current thread
    public void ReleaseThreadResources()
    {
        lock (ObjectLock)
        {
            var threadId = GetThreadOwnerKey();
            if (!_threadToData.TryGetValue(threadId, out var resources))
            {
                return;
            }

            var sessionResources = resources.ToList();

            foreach (var dataId in sessionResources)
            {
                // The list is copied first because ReleaseData can change this thread's tracking
                // list while the loop runs.
                ReleaseData(dataId, threadId);
            }

            _threadToData.Remove(threadId);
        }
    }

    #endregion Data Lifecycle

    #region File Movement

    private void UpdateCleaningQueueIfNeeded(BaseUniqueId dataId, CachedData cachedData, bool wasUsed, CleaningPriority? oldPriority = null)
    {
        var nowUsed = cachedData.IsCurrentlyUsed;

        if (wasUsed && !nowUsed)
        {
            // No longer used, so add to cleaning queue

            // Update last used time
            cachedData.LastUseTime = ++_useTimeCounter;

            // The priority is read after LastUseTime is set, because the queue key depends on that
            // value.
            var newPriority = cachedData.GetCleaningPriority() ?? throw new Exception("New cleaning priority was not defined.");

            // Add to new queue
            if (cachedData.IsBuffer)
            {
                _bufferCacheCleaningQueue.Add(newPriority, dataId);

                // Add to available list
                if (!_availableBuffers.TryGetValue(cachedData.Size, out var sizeQueue))
                {
                    sizeQueue = new SortedDictionary<CleaningPriority, BaseUniqueId>(CleaningPriorityComparer);
                    _availableBuffers[cachedData.Size] = sizeQueue;
                    _availableBufferSizes.Add(cachedData.Size);
                }

                sizeQueue.Add(newPriority, dataId);
            }
            else
            {
                _standardCacheCleaningQueue.Add(newPriority, dataId);
            }
        }
        else if (!wasUsed && nowUsed)
        {
            // Now used, so remove from cleaning queue
            if (oldPriority == null)
            {
                throw new Exception("Old cleaning priority was not defined.");
            }

            // Remove from appropriate queue
            if (cachedData.IsBuffer)
            {
                _bufferCacheCleaningQueue.Remove(oldPriority);

                // A buffer in use again leaves the reuse lists too, so AllocateBuffer cannot hand it
                // out a second time.
                if (_availableBuffers.TryGetValue(cachedData.Size, out var sizeQueue) && sizeQueue.Remove(oldPriority) && sizeQueue.Count == 0)
                {
                    _availableBuffers.Remove(cachedData.Size);
                    _availableBufferSizes.Remove(cachedData.Size);
                }
            }
            else
            {
                _standardCacheCleaningQueue.Remove(oldPriority);
            }
        }
        else if (!nowUsed)
        {
            // Remained unused, but expected use time may have changed
            if (oldPriority == null)
            {
                throw new Exception("Old cleaning priority was not defined.");
            }

            var newPriority = cachedData.GetCleaningPriority() ?? throw new Exception("New cleaning priority was not defined.");

            // If the priority is unchanged, the entry is already stored under the right key.
            if (oldPriority == newPriority)
                return;

            // Remove from old queue
            if (cachedData.IsBuffer)
            {
                if (_bufferCacheCleaningQueue.Remove(oldPriority))
                {
                    _bufferCacheCleaningQueue.Add(newPriority, dataId);

                    // The reuse list is keyed by the same priority.
                    var sizeQueue = _availableBuffers[cachedData.Size];
                    sizeQueue.Remove(oldPriority);
                    sizeQueue.Add(newPriority, dataId);
                }
            }
            else
            {
                if (_standardCacheCleaningQueue.Remove(oldPriority))
                {
                    _standardCacheCleaningQueue.Add(newPriority, dataId);
                }
            }
        }
    }

    /// <summary>
    /// Ensures that there's enough room in memory for the specified amount of additional memory, possibly removing
    /// other data or moving it to disk.
    /// </summary>
    /// <param name="neededSize">The size of data allocation being requested.</param>
    /// <param name="cancellationToken">Whether to cancel this request.  Useful for wind-down.</param>
    /// <param name="noWait">Whether to give up instead of waiting for memory to be freed.</param>
    public bool TryFreeMemory(int neededSize, CancellationToken cancellationToken = default, bool noWait = false) =>
        TryFreeMemory(neededSize, false, cancellationToken, noWait);

    private bool TryFreeMemory(int neededSize, bool isBuffer, CancellationToken cancellationToken = default, bool noWait = false)
    {
        // Each cache may use the total budget minus what is reserved for the other cache. For
        // example, with 16 GiB total and 4 GiB reserved for standard data, buffers may grow to 12
        // GiB.
        var maxBuffer = MaxMemorySize - _reservedStandardCacheSize;
        var maxStandards = MaxMemorySize - _reservedBufferCacheSize;

        do
        {
            var cachedDataToMove = new List<CachedData>();
            var evictedIds = ImmutableArray.CreateBuilder<BaseUniqueId>();

            try
            {
                lock (ObjectLock)
                {
                    // First we'll just see if completely removing any non-owned buffers or standards will be enough
                    if (!FreeDataWithoutOwners(cancellationToken))
                        return false;

                    // Now, we'll see if we need to move any standard cacheables, and if it will even help, while setting
                    // up to do the move
                    if (!isBuffer)
                    {
                        // If there is enough room without freeing reserved buffers, then we're done
                        if (CurrentStandardCacheSize + neededSize < maxStandards)
                            return true;

                        // Extra room is freed beyond the request to avoid freeing again on every
                        // allocation. For example, with maxStandards at 12 GiB, about 1.2 GiB more
                        // than needed is cleared, capped at 12 GiB.
                        var requestedSize = neededSize + (long)Math.Floor(maxStandards * AdditionalCacheCleaningFactor);
                        requestedSize = Math.Min(requestedSize, maxStandards);

                        while (CurrentStandardCacheSize + requestedSize > maxStandards)
                        {
                            if (_standardCacheCleaningQueue.Count == 0)
                            {
                                break;
                            }

                            var (priority, id) = _standardCacheCleaningQueue.First();
                            var cachedData = _cachedData[id];

                            // Disk-backed entries are spilled to a mapped file instead of being
                            // dropped. Everything else is freed, and its owners are told through
                            // ReservedDataEvicted.
                            if (cachedData.Behavior == CacheBehavior.DiskBacked)
                            {
                                cachedDataToMove.Add(cachedData);

                                // Reserve this data so we can move it
                                Monitor.Enter(cachedData.DataLock);
                                // The size counters move to the disk count now, so the loop
                                // condition sees the space as already freed before the actual
                                // write happens.
                                PrepareMoveToDisk(cachedData);
                            }
                            else
                            {
                                FreeData(id, cachedData, priority);

                                evictedIds.Add(id);
                            }

                            _standardCacheCleaningQueue.Remove(priority);

                            if (cancellationToken.IsCancellationRequested)
                            {
                                return false;
                            }
                        }
                    }

                    // OK!  So, we have the necessary data to move to disk, or we were able to just free it already.  Do we have enough room?
                    //
                    // We need to check if we need to start moving buffers to disk, or if freeing space associated with the standards
                    // was sufficient.
                    if (CurrentMemorySize + neededSize < MaxMemorySize)
                    {
                        // Buffer or standard cache is OK!
                        if (isBuffer)
                        {
                            if (CurrentBufferCacheSize + neededSize < maxBuffer)
                                return true;
                        }
                        else
                        {
                            if (CurrentStandardCacheSize + neededSize < maxStandards)
                                return true;
                        }
                    }
                }
            }
            finally
            {
                // The slow serialization into mapped files runs after ObjectLock has been
                // released, and each entry's data lock is released only once its move is complete.
                foreach (var cachedData in cachedDataToMove)
                {
                    MoveDataToDisk(cachedData);
                    Monitor.Exit(cachedData.DataLock);
                }

                // Notify handlers after unlocking
                if (evictedIds.Count != 0)
                {
                    // The event is raised outside ObjectLock, so handlers can call back into this
                    // manager.
                    ReservedDataEvicted?.Invoke(this, evictedIds.ToImmutable());
                }
            }

            if (noWait)
                return false;

            if (!isBuffer)
                _logManager.Warn("Standard data allocation is waiting for memory to be freed.");
        }
        // Called if we need to wait because nothing is available to remove
        while (WaitHandle.WaitAny([cancellationToken.WaitHandle], MemoryFreeCheckSleepMs) == WaitHandle.WaitTimeout);

        return false;
    }

    /// <summary>
    /// Removes all items that don't have any owners, starting with buffer until they're no longer reserved.
    /// </summary>
    /// <param name="cancellationToken">Whether to cancel this request.  Useful for wind-down.</param>
    private bool FreeDataWithoutOwners(CancellationToken cancellationToken = default)
    {
        // Unused buffers are only freed down to the reserved buffer size, so that amount stays
        // available for reuse.
        while (CurrentBufferCacheSize > _reservedBufferCacheSize)
        {
            if (_bufferCacheCleaningQueue.Count == 0)
            {
                break;
            }

            var (priority, id) = _bufferCacheCleaningQueue.First();

            FreeData(id, priority: priority);

            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
        }

        while (CurrentStandardCacheSize > _reservedStandardCacheSize)
        {
            if (_standardCacheCleaningQueue.Count == 0)
            {
                break;
            }

            var (priority, id) = _standardCacheCleaningQueue.First();

            // The comparer sorts entries with no expected use time first. Once an entry with an
            // expected use time comes up, none of the later ones are free to drop here.
            if (priority.ExpectedUseTime != null)
                break;

            FreeData(id, priority: priority);

            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// FreeData removes the entry from the cleaning queue, the reuse lists, the size counters and
    /// the entry table. Whichever of data or file it holds is released, and the matching counter is
    /// reduced.
    /// </summary>
    private void FreeData(BaseUniqueId dataId, CachedData? cachedData = null, CleaningPriority? priority = null)
    {
        cachedData ??= _cachedData[dataId];
        priority ??= cachedData.GetCleaningPriority();

        if (cachedData.IsBuffer)
        {
            if (priority == null)
            {
                throw new Exception("Cleaning priority was not defined.");
            }

            // Remove from all queues
            var sizeQueue = _availableBuffers[cachedData.Size];

            // A buffer that is still in use is not in the reuse list, and then this removal does
            // nothing.
            sizeQueue.Remove(priority);

            if (sizeQueue.Count == 0)
            {
                _availableBuffers.Remove(cachedData.Size);
                _availableBufferSizes.Remove(cachedData.Size);
            }
        }

        lock (cachedData.DataLock)
        {
            // Unlink underlying data
            if (cachedData.File != null)
            {
                cachedData.File.Dispose();
                CurrentDiskCacheSize -= cachedData.Size;
            }
            else
            {
                cachedData.Data = null;

                // Update memory usage
                if (cachedData.IsBuffer)
                {
                    CurrentBufferCacheSize -= cachedData.Size;
                }
                else
                {
                    CurrentStandardCacheSize -= cachedData.Size;
                }
            }
        }

        if (priority != null)
        {
            if (cachedData.IsBuffer)
            {
                _bufferCacheCleaningQueue.Remove(priority);
            }
            else
            {
                _standardCacheCleaningQueue.Remove(priority);
            }
        }

        _cachedData.Remove(dataId);
    }

    /// <summary>
    /// The move is counted here, under ObjectLock, while the data itself is written later in
    /// MoveDataToDisk.
    /// </summary>
    private void PrepareMoveToDisk(CachedData cachedData)
    {
        // Update memory usage stats before disposal
        if (cachedData.IsBuffer)
        {
            CurrentBufferCacheSize -= cachedData.Size;
        }
        else
        {
            CurrentStandardCacheSize -= cachedData.Size;
        }

        CurrentDiskCacheSize += cachedData.Size;
    }

    private void MoveDataToDisk(CachedData cachedData)
    {
        // A null map name creates an unnamed mapping that no other process can open.
        var file = MemoryMappedFile.CreateNew(null, cachedData.Size);
        using var accessor = file.CreateViewAccessor(0, cachedData.Size, MemoryMappedFileAccess.Write);

        // Serialize and get descriptor
        unsafe
        {
            byte* ptr = null;
            accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);

            SerializedDescriptorEntry descriptor;
            try
            {
                // The descriptor is kept, because the mapped bytes alone are not enough to
                // deserialize the data.
                ByteSerializer.Serialize(cachedData.Data, ptr, out descriptor);
            }
            finally
            {
                accessor.SafeMemoryMappedViewHandle.ReleasePointer();
            }

            // Update cache data
            cachedData.Data = null;
            cachedData.File = file;
            cachedData.FileDescriptor = descriptor;
        }
    }

    private void LoadDataFromDisk(CachedData cachedData, CancellationToken cancellationToken = default, bool force = false)
    {
        // Room is made before loading. With force set, this does not wait, and the data is loaded
        // even if room could not be made.
        TryFreeMemory(cachedData.Size, cachedData.IsBuffer, cancellationToken, force);

        lock (cachedData.DataLock)
        {
            // Another reservation of the same entry may have loaded it in the meantime.
            if (cachedData.File == null)
            {
                return;
            }

            using var accessor = cachedData.File.CreateViewAccessor(0, cachedData.Size, MemoryMappedFileAccess.Read);

            unsafe
            {
                byte* ptr = null;
                accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);

                try
                {
                    cachedData.Data = ByteSerializer.Deserialize(ptr, cachedData.FileDescriptor!);
                }
                finally
                {
                    accessor.SafeMemoryMappedViewHandle.ReleasePointer();
                }

                // Once the data is back in memory, the mapping is disposed and the entry counts as
                // in memory only.
                cachedData.File.Dispose();
                cachedData.File = null;
                cachedData.FileDescriptor = null;
            }
        }

        // The counters are shared with every allocation and release, so they change under the
        // object lock.
        lock (ObjectLock)
        {
            if (cachedData.IsBuffer)
            {
                CurrentBufferCacheSize += cachedData.Size;
            }
            else
            {
                CurrentStandardCacheSize += cachedData.Size;
            }

            CurrentDiskCacheSize -= cachedData.Size;
        }
    }

    #endregion File Movement

    #region Utility

    public void Dispose()
    {
        lock (ObjectLock)
        {
            // Each entry's data lock is taken so that no move or load is in progress while its
            // data and file are being dropped.
            foreach (var data in _cachedData.Values)
            {
                lock (data.DataLock)
                {
                    data.Data = null;

                    data.File?.Dispose();
                }
            }

            _cachedData.Clear();
            _availableBuffers.Clear();
            _availableBufferSizes.Clear();
            _bufferCacheCleaningQueue.Clear();
            _standardCacheCleaningQueue.Clear();
            _threadToData.Clear();

            CurrentBufferCacheSize = 0;
            CurrentStandardCacheSize = 0;
            CurrentDiskCacheSize = 0;
        }
    }

    /// <summary>
    /// Ownership is tracked per managed thread. Work that moves to a different thread after an
    /// await gets a different key and cannot release what the first thread reserved.
    /// </summary>
    private static string GetThreadOwnerKey() => $"Thread-{Environment.CurrentManagedThreadId}";

    #endregion Utility

    public event EventHandler<IImmutableList<BaseUniqueId>>? ReservedDataEvicted;

    /// <summary>
    /// CastMemoryManager exposes a Memory of another unmanaged element type over the same bytes,
    /// without copying them.
    /// </summary>
    private sealed class CastMemoryManager<TFrom, TTo> : MemoryManager<TTo> where TFrom : unmanaged where TTo : unmanaged
    {
        private readonly Memory<TFrom> _from;

        public CastMemoryManager(Memory<TFrom> from) => _from = from;

        /// <summary>
        /// Each span is reinterpreted from the underlying memory on every call. Trailing bytes that
        /// do not fill a whole element are left out.
        /// </summary>
        public override Span<TTo> GetSpan() => MemoryMarshal.Cast<TFrom, TTo>(_from.Span);

        public override MemoryHandle Pin(int elementIndex = 0) => throw new NotImplementedException();

        public override void Unpin() => throw new NotImplementedException();

        /// <summary>
        /// The memory belongs to the underlying array, so there is nothing to free here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Do nothing.
        }
    }
}
