using CalvaNix.App.ViewModels;
using CalvaNix.App.Wizard;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Sync.Engine;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.Transfers;

namespace CalvaNix.App.Services;

/// <summary>
/// Everything modal in the application. Keeping it behind one seam means the view-model stays testable
/// and every dialog follows the same rules.
/// </summary>
public interface IDialogService
{
    /// <summary>Opens the connection editor; null when the user cancels.</summary>
    Task<ConnectionProfile?> EditConnectionAsync(ConnectionProfile? existing);

    /// <summary>Asks what to do about a changed host key; false means refuse.</summary>
    Task<bool> ConfirmHostKeyChangeAsync(HostKeyChangedException exception);

    /// <summary>A plain question; true for the positive button.</summary>
    Task<bool> ConfirmAsync(string title, string message, string confirmText = "OK", string? detail = null, bool destructive = false);

    /// <summary>What to do when a transfer meets a file that already exists there.</summary>
    Task<OverwriteDecision> AskOverwriteAsync(OverwritePrompt prompt);

    /// <summary>Asks for one line of text; null when the user cancels. <paramref name="selectLength"/> bounds the auto-selected text for a rename.</summary>
    Task<string?> PromptTextAsync(string title, string label, string initial, string okText,
        Func<string, string?>? validate, int selectLength = -1);

    /// <summary>Asks what to set a file or folder's permissions to; null when the user cancels.</summary>
    Task<int?> AskPermissionsAsync(string targetDescription, int initialMode);

    /// <summary>Shows an error.</summary>
    Task ShowErrorAsync(string title, string message);

    /// <summary>Shows an error from <paramref name="exception"/>, with the context it happened in.</summary>
    Task ShowErrorAsync(string title, Exception exception, string? context = null);

    /// <summary>Offers the hosts from the SSH config to import.</summary>
    Task<IReadOnlyList<ConnectionProfile>> ImportSshConfigAsync();

    /// <summary>Opens the settings window; null when the user cancels.</summary>
    Task<AppSettings?> ShowSettingsAsync();

    /// <summary>Opens the probe report for a connection.</summary>
    Task ShowProbeReportAsync(ConnectionProfile profile);

    /// <summary>Opens the discovery window and returns whether it applied what it found.</summary>
    Task<bool> ShowDiscoveryAsync(DiscoveryViewModel viewModel);

    /// <summary>Opens the repository setup window.</summary>
    Task<bool> ShowRepositorySetupAsync();

    /// <summary>Asks for the passphrase, with what it will be used for; null when the user cancels.</summary>
    Task<string?> AskPassphraseAsync(string reason);

    /// <summary>Opens a site's Insta-sync profile editor; null when cancelled, a removed one when taken off.</summary>
    Task<SyncProfileEdit?> ShowSyncProfileAsync(SyncProfile? profile, ConnectionProfile connection, Site site);

    /// <summary>Opens the conflict window; null when cancelled, the chosen resolution otherwise.</summary>
    Task<ConflictResolution?> ShowConflictAsync(ConflictDiffViewModel model);

    /// <summary>The versions dialog for one file; the chosen snapshot id, or null when cancelled.</summary>
    Task<string?> ShowVersionsAsync(VersionsViewModel model);

    /// <summary>Opens the exposed files window.</summary>
    Task ShowExposedFilesAsync(ExposedFilesViewModel model);

    /// <summary>The application's own version and credits.</summary>
    Task ShowAboutAsync();

    /// <summary>The licence text, opened from the About window.</summary>
    Task<bool> ShowLicenseAsync();

    /// <summary>"Add site"; null when cancelled.</summary>
    Task<Site?> AddSiteAsync(ConnectionProfile connection);

    /// <summary>The keyboard shortcuts.</summary>
    void ShowShortcuts();

    /// <summary>The third-party notices.</summary>
    void ShowNotices();

    /// <summary>The settings window's help, opened at <paramref name="key"/> when it is given.</summary>
    void ShowSettingsHelp(string? key = null);

    /// <summary>Opens the first-run wizard.</summary>
    Task<SetupWizardOutcome?> ShowSetupWizardAsync();

    /// <summary>A file open dialog; null when cancelled.</summary>
    string? BrowseForFile(string title, string filter);

    /// <summary>
    /// A folder picker; the chosen path, or null when cancelled.
    /// </summary>
    string? BrowseForFolder(string title);

    /// <summary>A save dialog for a file to write; null when cancelled.</summary>
    string? BrowseForSaveFile(string title, string filter, string defaultFileName);
}
