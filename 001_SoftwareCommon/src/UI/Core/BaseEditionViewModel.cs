using SoftwareCommon.Models.Core;

namespace SoftwareCommon.UI.Core;

/// <summary>
/// Exposes the same model passed to the base, typed as M.
/// </summary>
public abstract class BaseEditionViewModel<M> : BaseEditionViewModel where M : IAdvancedModifiable
{
    protected BaseEditionViewModel(M model) : base(model)
    {
        Model = model;
    }

    public M Model { get; }
}
