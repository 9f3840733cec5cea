using System.Runtime.CompilerServices;
using SoftwareCommon.Models.Core;

namespace SoftwareCommon.Services.TaskOrchestrator.Models;

/// <summary>
/// Record to enable multiple hashmap types for task owners.
/// </summary>
/// <remarks>
/// Values may be auto-converted if they can be uniquely translated.
/// </remarks>
internal record TaskOwnerKey
{
    /// <summary>
    /// The internal (boxed) value if this object.
    /// </summary>
    private readonly object _value;
    
    
    /// <summary>
    /// Internal helper constructor.
    /// </summary>
    /// <param name="stringValue">The string value of the key.</param>
    public TaskOwnerKey(string stringValue)
    {
        // The boxed value is the record's only field, so equality and hashing depend on it alone.
        // Two keys holding equal strings are equal.
        _value = stringValue;
    }


    /// <summary>
    /// Internal helper constructor.
    /// </summary>
    /// <param name="taskIdValue">The task id value of the key.</param>
    public TaskOwnerKey(BaseUniqueId taskIdValue)
    {
        _value = taskIdValue;
    }



    /// <summary>
    /// Convenience method to allow implicit string conversion.
    /// </summary>
    /// <param name="stringValue">The string value of the key.</param>
    /// <returns>A key holding the string value.</returns>
    public static implicit operator TaskOwnerKey(string stringValue)
    {
        // Only strings convert implicitly. An id key has to be built with the constructor.
        return new TaskOwnerKey(stringValue);
    }
}
