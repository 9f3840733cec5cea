namespace SoftwareCommon.Models.Core;

/// <summary>
///     Provides indicator whether the implemented item is currently locked (e.g. has a lock active).
///     It is highly recommended (almost mandatory) to also implement IDirtiable to track changed data after applying a
///     lock
///     (lock not active, then active by the owner of this item, then inactive again).
///     The data may change whilst the lock is active or even while trying to create the lock.
/// </summary>
public interface ILockable
{
    /// <summary>
    /// Data may change even while the lock is being taken, so check IDirtiable after locking.
    /// </summary>
    object ObjectLock { get; }
    ILockable Owner { get; }
}
