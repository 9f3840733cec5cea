/*
 * Outcome of a task: success carries optional data, and failure carries an error message.
 */
namespace SoftwareCommon.Models.Tasks;

public record TaskResult
{
    protected TaskResult() { }
    
    public static TaskResult Success(object? data = null) => new() { Data = data };
    
    public static TaskResult Failure(string errorMessage) => new() { ErrorMessage = errorMessage };


    /// <summary>
    /// Depends only on ErrorMessage; Data plays no part.
    /// </summary>
    public bool IsSuccessful => ErrorMessage == null;
    
    public string? ErrorMessage { get; init; }

    public object? Data { get; init; }
}
