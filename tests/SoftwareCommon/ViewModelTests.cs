/*
 * Exercises FastObservableCollection's range operations and their change events, and
 * AppMonitorViewModel's Update. Update measures latency between calls and re-raises memory
 * properties. The monitor test calls Update with one-second sleeps between calls. It then reads
 * the PropertyChanged names to see which properties were raised.
 */
using System.Collections.Specialized;
using SoftwareCommon.Services;
using SoftwareCommon.Services.MemoryManager.Models;
using SoftwareCommon.UI.AppMonitor;
using SoftwareCommon.UI.Core;

namespace Tests.SoftwareCommon;

public class ViewModelTests
{
    /// <summary>
    /// Supplies a unique id for the AllocateData call below.
    /// </summary>
    private record DataId : global::SoftwareCommon.Models.Core.BaseUniqueId;

    [Fact]
    public void FastObservableCollectionAnnouncesOneResetPerRangeChange()
    {
        var collection = new FastObservableCollection<int> { 1 };
        var changes = new List<NotifyCollectionChangedAction>();
        collection.CollectionChanged += (_, e) => changes.Add(e.Action);

        collection.AddRange(new[] { 2, 3, 4 });
        Assert.Equal([1, 2, 3, 4], collection);

        // RemoveFrom drops everything from the index to the end, so index 1 on [1, 2, 3, 4] leaves
        // [1].
        collection.RemoveFrom(1);
        Assert.Equal([1], collection);
        // Each range call raised a single Reset, not one event per item.
        Assert.Equal([NotifyCollectionChangedAction.Reset, NotifyCollectionChangedAction.Reset], changes);

        // Index 1 now equals Count, so it is rejected just like a negative index.
        Assert.Throws<ArgumentOutOfRangeException>(() => collection.RemoveFrom(1));
        Assert.Throws<ArgumentOutOfRangeException>(() => collection.RemoveFrom(-1));
    }

    [Fact]
    public void AppMonitorMeasuresLatencyAndReannouncesMemoryOnlyWhenTheManagerChanged()
    {
        using var memoryManager = TaskOrchestratorTests.CreateMemoryManager();
        // Only the memory manager is supplied, and every other service is null.
        var monitor = new AppMonitorViewModel(new AppServices(null!, null!, null!, null!, null!, memoryManager, null!));
        var announced = new List<string?>();
        monitor.PropertyChanged += (_, e) => announced.Add(e.PropertyName);

        monitor.Update();
        Thread.Sleep(1000);
        monitor.Update();
        // The one-second gap between the two updates passes if UILatency falls between 450 and
        // 2000.
        Assert.InRange(monitor.UILatency, 450, 2000);
        Assert.Contains(nameof(AppMonitorViewModel.CurrentMemorySize), announced);

        announced.Clear();
        Thread.Sleep(1000);
        monitor.Update();
        // Memory has not changed since the last update, so only UILatency is raised.
        Assert.Equal([nameof(AppMonitorViewModel.UILatency)], announced);

        memoryManager.AllocateData(new DataId(), 1 << 20, CacheBehavior.Default);
        Thread.Sleep(1000);
        monitor.Update();
        Assert.Contains(nameof(AppMonitorViewModel.CurrentStandardCacheSize), announced);
        // 1 << 20 is 1,048,576, so expecting 1.0 / 1024 means the property reports that amount
        // divided by 2^30.
        Assert.Equal(1.0 / 1024, monitor.CurrentStandardCacheSize);
    }
}
