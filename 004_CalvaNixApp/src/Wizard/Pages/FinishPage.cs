using System.Globalization;
using CalvaNix.Engine.Discovery;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalvaNix.App.Wizard.Pages;

/// <summary>
/// What setup came to, read back from the configuration, and the offer of a first backup. The page
/// never starts a backup: the wizard hands <see cref="RunFirstBackup"/> to the host, which runs it
/// once the window has closed.
/// </summary>
public sealed partial class FinishPage : WizardPage
{
    /// <summary>One line per thing set up, in the order of the pages.</summary>
    [ObservableProperty] private IReadOnlyList<string> _summary = [];

    /// <summary>What still stands between this PC and a nightly backup (<see cref="SetupState.Missing"/>).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMissing))]
    private IReadOnlyList<string> _missing = [];

    /// <summary>Something to back up and a repository whose key is on this PC.</summary>
    [ObservableProperty] private bool _canRunFirstBackup;

    /// <summary>Ticked by default: a first backup tonight is a night without one now.</summary>
    [ObservableProperty] private bool _runFirstBackup = true;

    public override string Key => "finish";
    public override string Title => "That is all";
    public override string RailTitle => "Done";

    public override string Lead =>
        "Here is what the app will do from now on. Everything can be changed later in Settings, and " +
        "this wizard can be opened again from the Backup menu.";

    public bool HasMissing => Missing.Count > 0;

    public override bool IsComplete(SetupState state) => state.Completed;

    public override void OnEnter(SetupState state)
    {
        var lines = new List<string>
        {
            $"{SiteDiscoveryResult.Count(state.Accounts, "hosting account")}, with " +
            $"{SiteDiscoveryResult.Count(state.Sites, "website")} and {SiteDiscoveryResult.Count(state.Servers, "server")} to back up.",
        };
        if (state.BackupFolder is { } folder)
            lines.Add($"The backups go to {folder}.");
        lines.Add(state.SecondCopyFolder is { } second
            ? $"A second copy goes to {second}."
            : "No second copy: the backups stay on this PC only.");
        if (state.KitAcknowledged)
            lines.Add("Your recovery sheet is made; keep it with your papers.");
        if (state.NightlyOn)
            lines.Add($"Every night at {state.NightlyAt.ToString("HH:mm", CultureInfo.InvariantCulture)}.");

        Summary = lines;
        Missing = state.Missing;
        CanRunFirstBackup = state.HasAnythingToBackUp && state.HasRepository && state.PassphraseStored;
    }
}
