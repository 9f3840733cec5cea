/*
 * Each new identifier takes the next value of a static counter, starting at 1.
 */
using SoftwareCommon.Models.Core;

namespace SoftwareCommon.Services.MemoryManager;

internal record BufferDataId : BaseUniqueId
{
    private static int _counter = 0;
    private readonly int _id = ++_counter;
}
