using SoftwareCommon.Models.Core;

namespace SoftwareCommon.Services.MemoryManager.Models;

/// <summary>
/// Represents the key of a data owner for cache registration.
/// </summary>
public record DataOwnerKey
{
    /// <summary>
    /// Holds either a string or a BaseUniqueId. Record equality compares this value, so two keys
    /// built from equal strings are equal.
    /// </summary>
    private readonly object _value;

    public DataOwnerKey(string stringValue)
    {
        _value = stringValue;
    }

    public DataOwnerKey(BaseUniqueId taskIdValue)
    {
        _value = taskIdValue;
    }

    /// <summary>
    /// Lets a string or an id be passed wherever a key is expected.
    /// </summary>
    public static implicit operator DataOwnerKey(string stringValue) => new DataOwnerKey(stringValue);
    public static implicit operator DataOwnerKey(BaseUniqueId taskIdValue) => new DataOwnerKey(taskIdValue);
}
