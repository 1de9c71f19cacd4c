/*
 * Holds a named, checkable connection item whose IsChecked property notifies bound views, and a
 * connect request pairing a profile with an optional remote path.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalvaNix.App.ViewModels;

public sealed partial class ScheduleConnectionViewModel : ObservableObject
{
    [ObservableProperty] private bool _isChecked;

    public ScheduleConnectionViewModel(string name, bool isChecked)
    {
        Name = name;
        // Writing the backing field sets the starting value without raising a change notification.
        _isChecked = isChecked;
    }

    public string Name { get; }
}

public sealed record ConnectRequest(
    Core.Model.ConnectionProfile Profile,
    string? RemotePath = null);
