using System.ComponentModel;

namespace SoftwareCommon.UI.Core;

/// <summary>
/// Announces property changes to bound views.
/// </summary>
public abstract class BaseViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores the value and announces the property, unless it already held that value.
    /// </summary>
    protected void SetProperty<T>(string name, ref T field, T value)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        OnPropertyChanged(name);
    }

    /// <summary>
    /// An empty name announces every property of the view model.
    /// </summary>
    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
