/*
 * Supplies UI refresh latency and memory figures from the shared MemoryManager to the monitor
 * controls. Update is meant to run once per UI refresh. Once at least a second has passed, it
 * averages the elapsed time over the calls counted and restarts the timer. Only if the memory
 * manager's ModifiedVersion has changed does it raise change notifications for the four
 * current-size properties.
 */
using System.Diagnostics;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;

namespace SoftwareCommon.UI.AppMonitor;

public class AppMonitorViewModel(AppServices services) : BaseViewModel
{
    private const double RefreshIntervalMs = 1000.0;
    /// <summary>
    /// This is 2^30 bytes, so each size property reports gibibytes: 536870912 bytes shows as 0.5.
    /// </summary>
    private const long OneGigabyte = 1073741824L;
    private readonly AppServices _services = services;
    private int _refreshCounter; // can be used to get the amount of updates/refreshes within the last refreshIntervalMs
    private readonly Stopwatch _refreshStopwatch = Stopwatch.StartNew();
    private double _uiLatency;
    /// <summary>
    /// Starting at -1 makes the first full interval raise notifications whenever ModifiedVersion is
    /// 0 or more.
    /// </summary>
    private int _memoryManagerVersion = -1; // don't actually count up the memory usage every second, only when the version gets updated 

    public double UILatency
    {
        get => _uiLatency;
        set => SetProperty(nameof(UILatency), ref _uiLatency, value);
    }

    public double MaxMemorySize => _services.MemoryManager.MaxMemorySize / (double)OneGigabyte;

    public double CurrentMemorySize => _services.MemoryManager.CurrentMemorySize / (double)OneGigabyte;

    public double CurrentBufferCacheSize => _services.MemoryManager.CurrentBufferCacheSize / (double)OneGigabyte;

    public double CurrentStandardCacheSize => _services.MemoryManager.CurrentStandardCacheSize / (double)OneGigabyte;

    public double CurrentDiskCacheSize => _services.MemoryManager.CurrentDiskCacheSize / (double)OneGigabyte;

    public void Update()
    {
        _refreshCounter += 1;
        if (_refreshStopwatch.ElapsedMilliseconds >= RefreshIntervalMs)
        {
            // Average milliseconds per Update call; 1020 ms over 60 calls gives 17.
            UILatency = (double)_refreshStopwatch.ElapsedMilliseconds / _refreshCounter;
            _refreshCounter = 0;
            _refreshStopwatch.Restart();

            // Update the read-only version of certain properties
            if (_memoryManagerVersion != _services.MemoryManager.ModifiedVersion)
            {
                _memoryManagerVersion = _services.MemoryManager.ModifiedVersion;
                OnPropertyChanged(nameof(CurrentMemorySize));
                OnPropertyChanged(nameof(CurrentBufferCacheSize));
                OnPropertyChanged(nameof(CurrentStandardCacheSize));
                OnPropertyChanged(nameof(CurrentDiskCacheSize));
            }
        }
    }
}
