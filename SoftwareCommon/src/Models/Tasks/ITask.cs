using System.Collections.Immutable;
using System.Threading;
using SoftwareCommon.Models.Core;

using SoftwareCommon.Services.MemoryManager;


namespace SoftwareCommon.Models.Tasks;

public interface ITask
{
    BaseUniqueId Id { get; }

    IImmutableList<ITask> Prerequisites { get; }
    
    TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount, MemoryManager memoryManager, CancellationToken cancellationToken);

    /// <summary>
    /// Defaults: each task is its own sequence at index 0, runs on one thread and can always
    /// execute.
    /// </summary>
    public BaseUniqueId SequenceId => Id;

    public int SequenceIndex => 0;
    
    public int ThreadCount => 1;
    
    public bool CanExecute() => true;
    
    public void OnTaskReset(MemoryManager memoryManager) => 
        // Do nothing by default, but can be overridden by specific tasks
        // if they need to release memory or buffers
        _ = memoryManager;
}
