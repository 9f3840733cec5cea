using SoftwareCommon.Models.Core;

namespace SoftwareCommon.UI.Core;

/// <summary>
/// Exposes the same model passed to the base, typed as M.
/// </summary>
public abstract class BaseEditionViewModel<M> : BaseEditionViewModel where M : ILockableModifiable
{
    protected BaseEditionViewModel(M model) : base(model)
    {
        Model = model;
    }

    public M Model { get; }
}

/// <summary>
/// View model over a model: Update re-announces all of its properties once the model's
/// ModifiedVersion has changed since the previous call.
/// </summary>
public abstract class BaseEditionViewModel : BaseViewModel
{
    private readonly IModifiable _model;
    private int _lastModifiedVersion;

    protected BaseEditionViewModel(IModifiable model)
    {
        _model = model;
        _lastModifiedVersion = model.ModifiedVersion;
    }

    public virtual void Update()
    {
        var modifiedVersion = _model.ModifiedVersion;
        if (modifiedVersion == _lastModifiedVersion)
        {
            return;
        }

        _lastModifiedVersion = modifiedVersion;
        OnPropertyChanged(string.Empty);
    }
}
