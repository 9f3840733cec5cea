namespace SoftwareCommon.Models.Core;

/// <summary>
///     Provides indicator whether the implemented item has changed since last interaction with the Owner.
///     ModifiedVersion can be checked at two times to determine whether the object has modifications or not.
///     The value is never decreased to prevent race conditions that might even occur without multi threading.
///     Every modification applied increases this value by one.
///     Does not take in account read-only operations, these won't increase the ModifiedVersion.
/// </summary>
public interface IModifiable
{
    /// <summary>
    /// Read it twice. A higher second value means modifications happened in between, and an equal
    /// one means none did.
    /// </summary>
    int ModifiedVersion { get; }
    IModifiable Owner { get; }
}
