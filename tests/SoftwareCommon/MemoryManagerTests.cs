/*
 * Tests the memory manager, which caches data by id within a byte budget and, when over budget,
 * spills entries to disk or drops them according to their cache behaviour and when their owners
 * next need them. Data takes two calls. AllocateData charges the size against the budget, then
 * StoreData hands over the object together with its owners, each mapped to an optional task
 * execution time. Reserving adds an owner and brings disk-backed data back into memory, while
 * releasing removes one. Buffers are allocated, released for reuse and counted separately.
 */
using System.Collections.Immutable;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;
using SoftwareCommon.Services.TaskOrchestrator.Models;

namespace Tests.SoftwareCommon;

public class MemoryManagerTests
{
    private record DataId(int Value) : BaseUniqueId;

    private struct Pixel
    {
        public int Value;
        public double Weight;
    }

    private record Frame(int Index);

    private sealed record ColorFrame(int Index, double Gain) : Frame(Index);

    /// <summary>
    /// The reserve value is passed as both of the last two constructor arguments. With a 1000-byte
    /// maximum and no reserve, a few hundred bytes of data are enough to force eviction.
    /// </summary>
    private static MemoryManager CreateManager(long maxMemorySize, long reservedSize = 0) =>
        new(new NLogManager(TestEnvironment.NewDirectory()), maxMemorySize, reservedSize, reservedSize);

    /// <summary>
    /// The cast turns each string into a DataOwnerKey; a null time is allowed for an owner.
    /// </summary>
    private static IImmutableDictionary<DataOwnerKey, TaskExecutionTime?> Owners(params (string Key, TaskExecutionTime? Time)[] owners) =>
        owners.ToImmutableDictionary(owner => (DataOwnerKey)owner.Key, owner => owner.Time);

    [Fact]
    public void DiskBackedArrayIsMovedOutUnderPressureAndReservedBackWithItsContents()
    {
        using var manager = CreateManager(1000);
        var imageId = new DataId(1);
        var pixels = Enumerable.Range(0, 100).ToArray();

        manager.AllocateData(imageId, 400, CacheBehavior.DiskBacked);
        // Wanted again later by a reader, but not in use now.
        manager.StoreData(imageId, pixels, ImmutableDictionary<DataOwnerKey, TaskExecutionTime?>.Empty
            .Add("reader", new TaskExecutionTime(TaskPriority.Low, 1)));

        // Trace: the 400 disk-backed bytes plus 700 exceed the 1000-byte budget by 100. The image
        // therefore moves to disk: HasData stays true, GetData gives null, and the disk and
        // standard counters read 400 and 700.
        var otherId = new DataId(2);
        manager.AllocateData(otherId, 700);
        manager.StoreData(otherId, new byte[700], ImmutableDictionary<DataOwnerKey, TaskExecutionTime?>.Empty);

        Assert.True(manager.HasData(imageId));
        Assert.Null(manager.GetData(imageId, out _));
        Assert.Equal(400, manager.CurrentDiskCacheSize);
        Assert.Equal(700, manager.CurrentStandardCacheSize);

        // Reserving loads the array back and needs room again, since 400 plus 700 exceeds 1000.
        // The other entry has no owners, so it is dropped rather than spilled, and the disk
        // counter falls to 0.
        manager.ReserveData(imageId, "viewer");

        var restored = Assert.IsType<int[]>(manager.GetData(imageId, out var size));
        Assert.Equal(pixels, restored);
        Assert.Equal(400, size);
        Assert.Equal(0, manager.CurrentDiskCacheSize);
        Assert.False(manager.HasData(otherId));
    }

    [Fact]
    public void DiskBackedStructAndDerivedRecordComeBackWithAllTheirFields()
    {
        using var manager = CreateManager(1000);
        var pixelId = new DataId(1);
        var frameId = new DataId(2);
        manager.AllocateData(pixelId, 100, CacheBehavior.DiskBacked);
        manager.StoreData(pixelId, new Pixel { Value = 3, Weight = 0.5 }, Owners(("reader", new TaskExecutionTime(TaskPriority.Low, 1))));
        manager.AllocateData(frameId, 100, CacheBehavior.DiskBacked);
        manager.StoreData(frameId, new ColorFrame(4, 1.5), Owners(("reader", new TaskExecutionTime(TaskPriority.Low, 2))));
        // 100 plus 100 plus 900 is 1100, over 1000, so both disk-backed entries go out and the
        // disk size is 200.
        manager.AllocateData(new DataId(3), 900);
        manager.StoreData(new DataId(3), new byte[900], Owners());
        Assert.Equal(200, manager.CurrentDiskCacheSize);

        manager.ReserveData(pixelId, "viewer");
        manager.ReserveData(frameId, "viewer");

        // The struct compares by its fields and the records by generated equality, which includes
        // the type. The value read back must be a ColorFrame carrying Gain, not just a Frame.
        Assert.Equal(new Pixel { Value = 3, Weight = 0.5 }, manager.GetData(pixelId, out _));
        Assert.Equal(new ColorFrame(4, 1.5), manager.GetData(frameId, out _));
    }

    [Fact]
    public void DiskBackedEntryReservedByTwoThreadsAtOnceIsLoadedOnce()
    {
        using var manager = CreateManager(1000);
        var imageId = new DataId(1);
        manager.AllocateData(imageId, 400, CacheBehavior.DiskBacked);
        manager.StoreData(imageId, new[] { 1, 2, 3 }, Owners(("reader", new TaskExecutionTime(TaskPriority.Low, 1))));
        manager.AllocateData(new DataId(2), 700);
        manager.StoreData(new DataId(2), new byte[700], Owners(("reader", new TaskExecutionTime(TaskPriority.Low, 2))));
        // Making room for the viewer's load evicts the other entry; the exporter's reservation
        // comes in from another thread then, before the viewer's load reads the file.
        manager.ReservedDataEvicted += (_, _) => Task.Run(() => manager.ReserveData(imageId, "exporter")).Wait();

        manager.ReserveData(imageId, "viewer");

        // Loaded once: the contents are intact, nothing stays on disk, and the standard cache
        // holds a single 400 bytes, not 800.
        Assert.Equal(new[] { 1, 2, 3 }, manager.GetData(imageId, out _));
        Assert.Equal((0, 400), (manager.CurrentDiskCacheSize, manager.CurrentStandardCacheSize));
    }

    [Fact]
    public void ReleasedBufferIsReusedForARequestItFits_ButNotWhenItIsTooLarge()
    {
        // 1 << 20 is 1 MiB and 1 << 19 is half of it; the buffers below stay far under both.
        using var manager = CreateManager(1 << 20, 1 << 19);

        Assert.True(manager.AllocateBuffer(1000, out var first, out var firstId));
        manager.ReleaseBuffer(firstId);

        // 700 times 1.5 is 1050, and 1000 is under that, so the released buffer qualifies. The
        // same array and id come back, and the buffer counter stays at 1000.
        Assert.True(manager.AllocateBuffer(700, out var reused, out var reusedId, zeroed: true));
        Assert.Same(first, reused);
        Assert.Equal(firstId, reusedId);
        Assert.Equal(1000, manager.CurrentBufferCacheSize);
        manager.ReleaseBuffer(reusedId);

        // 1000 bytes is not under 1.5 times a 600-byte request.
        Assert.True(manager.AllocateBuffer(600, out var fresh, out var freshId));
        Assert.NotSame(first, fresh);
        Assert.NotEqual(firstId, freshId);
        Assert.Equal(600, fresh!.Length);
        // The fresh buffer adds to the count: 1000 plus 600 gives 1600.
        Assert.Equal(1600, manager.CurrentBufferCacheSize);

        // Reserved again after its release, the buffer is in use and is not handed out.
        manager.ReleaseBuffer(freshId);
        manager.ReserveData(freshId, "viewer");
        Assert.True(manager.AllocateBuffer(600, out var other, out _));
        Assert.NotSame(fresh, other);
    }

    [Fact]
    public void CachedDataIsStoredReservedReleasedAndReadBack()
    {
        using var manager = CreateManager(1 << 20, 1 << 19);
        var id = new DataId(1);
        var data = new object();

        // AllocateData alone leaves HasData false; only StoreData makes the data present. The
        // entry then gains viewer from the store and exporter by reservation, and both release.
        manager.AllocateData(id, 100);
        Assert.False(manager.HasData(id));
        manager.StoreData(id, data, Owners(("viewer", null)));
        manager.ReserveData(id, "exporter");
        manager.ReleaseData(id, "viewer");
        manager.ReleaseData(id, "exporter");

        // Default data stays cached without owners while there is room.
        Assert.Same(data, manager.GetData(id, out var size, out var behavior));
        Assert.Equal((100, CacheBehavior.Default), (size, behavior));
        Assert.Equal(100, manager.CurrentStandardCacheSize);
        // Storing again under a stored id, or under an id never allocated, throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => manager.StoreData(id, data, Owners()));
        Assert.Throws<InvalidOperationException>(() => manager.StoreData(new DataId(2), data, Owners()));
    }

    [Fact]
    public void DropAsapDataIsFreedWithItsLastOwner()
    {
        using var manager = CreateManager(1 << 20, 1 << 19);
        var id = new DataId(1);
        manager.AllocateData(id, 100, CacheBehavior.DropAsap);
        manager.StoreData(id, "pixels", Owners(("viewer", null), ("exporter", null)));

        // With two owners, the DropAsap entry survives the first release and is freed, with its
        // 100 bytes, when the second one goes.
        manager.ReleaseData(id, "viewer");
        Assert.True(manager.HasData(id));

        manager.ReleaseData(id, "exporter");
        Assert.False(manager.HasData(id));
        Assert.Equal(0, manager.CurrentStandardCacheSize);
    }

    [Fact]
    public void EvictionUnderASmallBudgetDropsTheDataNeededLatestAndNamesIt()
    {
        using var manager = CreateManager(1000);
        var evicted = new List<BaseUniqueId>();
        manager.ReservedDataEvicted += (_, ids) => evicted.AddRange(ids);
        var soon = new DataId(1);
        var later = new DataId(2);
        // Trace: 400 plus 400 uses 800 of 1000, and another 300 would need 1100, so one 400-byte
        // entry must go. Both are Low; the one at time 2 is needed later than time 1, so it is
        // evicted, reported by id, and 400 plus 300 leaves 700.
        manager.AllocateData(soon, 400);
        manager.StoreData(soon, "soon", Owners(("task", new TaskExecutionTime(TaskPriority.Low, 1))));
        manager.AllocateData(later, 400);
        manager.StoreData(later, "later", Owners(("task", new TaskExecutionTime(TaskPriority.Low, 2))));
        var versionBefore = manager.ModifiedVersion;

        manager.AllocateData(new DataId(3), 300);

        Assert.Equal([later], evicted);
        Assert.True(manager.HasData(soon));
        Assert.False(manager.HasData(later));
        Assert.Equal(700, manager.CurrentStandardCacheSize);
        // Eviction counts as a modification of the manager.
        Assert.True(manager.ModifiedVersion > versionBefore);
    }

    [Fact]
    public void ReleaseThreadResourcesDropsUnstoredDataAndFreesTheThreadsBuffers()
    {
        using var manager = CreateManager(1 << 20, 1 << 19);
        var unstored = new DataId(1);
        manager.AllocateData(unstored, 100);
        manager.AllocateBuffer(64, out var buffer, out var bufferId);

        // Data allocated but never stored, and buffers taken on this thread, are tied to the
        // thread. Releasing them drops the data and its 100 bytes and returns the buffer to the
        // pool, so the next 64-byte request gets the same array.
        manager.ReleaseThreadResources();

        Assert.False(manager.HasData(unstored));
        Assert.Equal(0, manager.CurrentStandardCacheSize);
        manager.AllocateBuffer(64, out var again, out _);
        Assert.Same(buffer, again);
    }
}
