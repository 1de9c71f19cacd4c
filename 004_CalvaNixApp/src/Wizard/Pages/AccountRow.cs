using CalvaNix.Core.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalvaNix.App.Wizard.Pages;

/// <summary>
/// One existing connection profile, and the state of its connection test.
/// </summary>
public sealed partial class AccountRow : ObservableObject
{
    /// <summary>
    /// The profile is replaceable later through Update, which also refreshes Name and Where.
    /// </summary>
    public AccountRow(ConnectionProfile profile) => Profile = profile;

    /// <summary>
    /// The typed password.
    /// </summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// True while this row's connection test is running.
    /// </summary>
    [ObservableProperty]
    private bool _isWorking;

    /// <summary>
    /// True when this row needs a password before it can be used.
    /// </summary>
    [ObservableProperty]
    private bool _needsPassword;

    /// <summary>
    /// True after the connection test.
    /// </summary>
    [ObservableProperty]
    private bool _ok;

    /// <summary>
    /// The latest connection test message for this row.
    /// </summary>
    [ObservableProperty]
    private string _status = "Not tested yet.";

    /// <summary>
    /// The account's name.
    /// </summary>
    public string Name => Profile.Name;

    /// <summary>
    /// Who the account signs in as and where.
    /// </summary>
    public string Where => Profile.Username + " at " + Profile.Host;

    public ConnectionProfile Profile { get; private set; }

    public void Update(ConnectionProfile profile)
    {
        // Name and Where are computed from Profile, so they are raised by hand; the setter is
        // private and raises nothing itself.
        Profile = profile;
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Where));
    }
}
