using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DA.WPF;

/// <summary>
/// Base of view models and of bound models. Many derived models are saved as JSON, so this class adds no
/// public property, and it names no WPF type.
/// </summary>
public abstract class BaseViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Tells bindings that every property may have changed (an empty name means all).
    /// </summary>
    public void OnAllPropertiesChanged() => OnPropertyChanged(string.Empty);
}
