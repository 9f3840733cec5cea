/*
 * Adds cancellation state, a data size and a cache behavior to a task result.
 */
using SoftwareCommon.Services.MemoryManager.Models;


namespace SoftwareCommon.Models.Tasks;

public record DetailedTaskResult : TaskResult {
    public bool IsCancelled { get; init; }
  
    public int DataSize { get; init; }
    
    public CacheBehavior CacheBehavior { get; init; }
}
