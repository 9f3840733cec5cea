/*
 * Joins ILockable and IModifiable, adding an Owner of this same interface type.
 */
namespace SoftwareCommon.Models.Core {
    public interface ILockableModifiable : ILockable, IModifiable {

        /// <summary>
        /// Self-typed, so owners can form chains.
        /// </summary>
        ILockableModifiable Owner { get; }
    }
}
