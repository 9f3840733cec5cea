namespace SoftwareCommon.Services.MemoryManager.Models;

/// <summary>
/// Members have no explicit values, so default(CacheBehavior) is DropAsap, not Default. Reordering
/// them changes the stored numbers.
/// </summary>
public enum CacheBehavior
{
    /// <summary>
    ///     Drop as soon as no external access exists
    /// </summary>
    DropAsap,

    /// <summary>
    ///     No limiting behavior for RAM size, starts dropping items using defined DropBehavior after RAM is filled, as
    ///     soon as before the first Garbage Collection occurs
    /// </summary>
    Default,

    /// <summary>
    ///     Will be disposed when RAM provider runs low on memory and no external users are
    ///     using it (e.g. for buffered data bitmaps that can be reloaded from file)
    /// </summary>
    DiskBacked
}
