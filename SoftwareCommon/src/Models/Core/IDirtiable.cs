/*
 * Contract for types that expose a read-only IsDirty flag, which callers can only query and never
 * set.
 */
namespace SoftwareCommon.Models.Core;

public interface IDirtiable
{
    bool IsDirty { get; }
}
