/*
 * Declares an empty record that other records can derive from and share as a common base type.
 */
namespace SoftwareCommon.Models.Core;

public record BaseUniqueId
{
}
