using System.ComponentModel;

namespace CalvaNix.Core;

/// <summary>A plain <see cref="INotifyPropertyChanged"/> base for objects a view binds to.</summary>
public abstract class NotifyingObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string? name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
