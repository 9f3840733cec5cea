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

    private static MemoryManager CreateManager(long maxMemorySize) =>
        new(new NLogManager(TestEnvironment.NewDirectory()), maxMemorySize, 0, 0);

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

        var otherId = new DataId(2);
        manager.AllocateData(otherId, 700);
        manager.StoreData(otherId, new byte[700], ImmutableDictionary<DataOwnerKey, TaskExecutionTime?>.Empty);

        Assert.True(manager.HasData(imageId));
        Assert.Null(manager.GetData(imageId, out _));
        Assert.Equal(400, manager.CurrentDiskCacheSize);
        Assert.Equal(700, manager.CurrentStandardCacheSize);

        manager.ReserveData(imageId, "viewer");

        var restored = Assert.IsType<int[]>(manager.GetData(imageId, out var size));
        Assert.Equal(pixels, restored);
        Assert.Equal(400, size);
        Assert.Equal(0, manager.CurrentDiskCacheSize);
        Assert.False(manager.HasData(otherId));
    }
}
