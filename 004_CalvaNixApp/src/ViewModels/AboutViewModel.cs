/*
 * Backs the support page, combining fixed display text, folder paths, optional update and licence
 * state, and commands that open web pages, save a diagnostics zip and start a mail message about
 * it. The update and licence services may be null. When they are, HasUpdateCheck and HasLicense
 * are false, the update check cannot execute, and the licence line and download label fall back to
 * defaults. Saving a bundle sets LastBundle, which is what enables the email command. Checking for
 * updates sets Checking, which disables that command until the check finishes.
 */
using System.Diagnostics;
using System.IO;
using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CalvaNix.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CalvaNix.App.ViewModels;

/// <summary>
/// The support page the customer can hand over: version, contact details,
/// update and licence state, and the diagnostics bundle, which holds no
/// passwords, host keys or repository.
/// </summary>
public sealed partial class AboutViewModel : ObservableObject
{
    private readonly DiagnosticsService _diagnostics;
    private readonly IDialogService _dialogs;
    private readonly AppPaths _paths;
    private readonly SettingsStore _settings;
    private readonly UpdateCheckService? _updates;
    private readonly ILicenseService? _license;

    [ObservableProperty] private string _status = string.Empty;
    /// <summary>
    /// Seeded in the constructor from the update service's text, then refreshed only after a check
    /// run from this page.
    /// </summary>
    [ObservableProperty] private string _updateStatus;
    /// <summary>
    /// Stays null until a bundle has been saved in this session; each change re-evaluates
    /// CanEmailBundle.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EmailBundleCommand))]
    private string? _lastBundle;

    /// <summary>
    /// While this is true, CanCheckForUpdates is false, so a second check cannot start on top of a
    /// running one.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
    private bool _checking;
    /// <summary>
    /// Changing availability also raises DownloadButtonText, so the button label is re-read.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DownloadButtonText))]
    private bool _updateAvailable;

    public AboutViewModel(DiagnosticsService diagnostics, IDialogService dialogs, AppPaths paths, SettingsStore settings,
        UpdateCheckService? updates = null, ILicenseService? license = null)
    {
        _license = license;
        _diagnostics = diagnostics;
        _dialogs = dialogs;
        _paths = paths;
        _settings = settings;
        _updates = updates;
        // Writes the backing fields directly, so no change notifications fire during construction.
        _updateStatus = updates?.StatusText ?? string.Empty;
        // Counts as available only when the service holds a pending release; with no service it is
        // false.
        _updateAvailable = updates?.Pending is not null;
    }

    public string Name => "BugOut Backup";
    public string Version => "Version " + DiagnosticsService.AppVersion;
    public string Tagline => "Your sites. Your drive. Before your host decides otherwise.";
    public string Company => "Fernhill Software Inc. · calvanix.example";
    public string Support => "Support: https://fernhill-software.example/contact/ (phone, email and more) or support@fernhill-software.example";

    /// <summary>The contact page without its scheme, for the link button.</summary>
    public string SupportPage => "https://fernhill-software.example/contact/".Replace("https://", string.Empty).TrimEnd('/');

    [RelayCommand]
    private void OpenSupport()
    {
        Infrastructure.Browser.Open("https://fernhill-software.example/contact/");
    }

    [RelayCommand]
    private void OpenTerms()
    {
        Infrastructure.Browser.Open("https://calvanix.example/terms.html");
    }

    [RelayCommand]
    private void OpenPrivacy()
    {
        Infrastructure.Browser.Open("https://calvanix.example/privacy.html");
    }

    public string Components =>
        $"restic 0.19.1 · .NET {Environment.Version.ToString(2)} · SSH.NET, FluentFTP, MySqlConnector, DiffPlex, TaskScheduler";

    public string DataFolder => _paths.DataRoot;
    /// <summary>
    /// Shows the text "not set" when the settings hold no backup root.
    /// </summary>
    public string BackupFolder => _settings.Current.BackupRoot ?? "not set";

    /// <summary>Whether a release source is wired at all, so the buttons can step back when none is.</summary>
    public bool HasUpdateCheck => _updates is not null;

    /// <summary>"Download" while the newest build still covers the paid plan; "Renew" once it does not.</summary>
    public string DownloadButtonText
    {
        get
        {
            var latest = _updates?.Latest;
            // With no known release, or one the plan covers, the label is "Download". The
            // null-forgiving operator holds because latest can only be non-null when _updates is.
            return latest is null || _updates!.Covers(latest) ? "Download" : "Renew";
        }
    }

    /// <summary>Whether there is a licence state to show at all (false when the service is not wired).</summary>
    public bool HasLicense => _license is not null;

    /// <summary>The tier line beside "Enter key…".</summary>
    public string LicenseLine => _license is null ? string.Empty : LicenseWords.TierLine(_license.State);

    [RelayCommand]
    private async Task EnterKeyAsync()
    {
        await _dialogs.ShowLicenseAsync();
        // The dialog may have changed the licence state, and nothing else tells this view model,
        // so the tier line is re-raised after it closes.
        OnPropertyChanged(nameof(LicenseLine));
    }

    [RelayCommand]
    private void BuyLicense()
    {
        Infrastructure.Browser.Open("https://calvanix.example/#pricing");
    }

    [RelayCommand]
    private void SaveDiagnostics()
    {
        var target = _dialogs.BrowseForSaveFile("Save the diagnostics bundle", "Zip files|*.zip", _diagnostics.SuggestedFileName);
        // Null means the save dialog was cancelled; nothing is built and Status keeps its old
        // text.
        if (target is null)
        {
            return;
        }

        try
        {
            var summary = _diagnostics.Build(target, DateTime.Now);
            // Assigned only after Build returns, so the email command is enabled only for a bundle
            // that was written.
            LastBundle = target;
            Status = $"Saved {summary.Files} files to {Path.GetFileName(target)}. Passwords, host keys and the repository are not in it. " +
                     "Email this bundle opens your mail program with the file's path; attach it there.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures are caught and shown; any other exception propagates to
            // the caller.
            Status = "Could not write the bundle. " + PlainError.Describe(ex);
        }
    }

    private bool CanEmailBundle => LastBundle is not null;

    [RelayCommand(CanExecute = nameof(CanEmailBundle))]
    private void EmailBundle()
    {
        if (LastBundle is null)
        {
            // Repeats the CanExecute rule for callers that invoke the method without checking it.
            return;
        }

        // When Open returns false, nothing handled the mail link, so the status tells the user to
        // send the file by hand.
        if (!Infrastructure.Browser.Open(DiagnosticsService.MailtoFor(LastBundle, DiagnosticsService.AppVersion)))
        {
            Status = $"No mail program answered. Send {Path.GetFileName(LastBundle)} to support@fernhill-software.example from your mail program.";
        }
    }

    private bool CanCheckForUpdates => _updates is not null && !Checking;

    /// <summary>The visible half: ask the release feed, say what it answered.</summary>
    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private async Task CheckForUpdatesAsync()
    {
        if (_updates is null)
        {
            return;
        }

        // Set before the await, so the command disables itself for the whole check.
        Checking = true;
        try
        {
            await _updates.CheckAsync(true);
            // Status and availability are copied from the service after the check, because this
            // view model does not observe the service.
            UpdateStatus = _updates.StatusText;
            UpdateAvailable = _updates.Pending is not null;
        }
        finally
        {
            // Reset in finally, so a check that throws does not leave the command disabled.
            Checking = false;
        }
    }

    [RelayCommand]
    private void OpenDownload()
    {
        var latest = _updates?.Latest;
        if (latest is not null)
        {
            // Follows the same rule as DownloadButtonText: a covered release opens its own URL,
            // otherwise the pricing page opens. Nothing opens when no release is known.
            Infrastructure.Browser.Open(_updates!.Covers(latest) ? latest.Url : "https://calvanix.example/#pricing");
        }
    }

    [RelayCommand]
    private void ShowNotices()
    {
        _dialogs.ShowNotices();
    }

    [RelayCommand]
    private void OpenDataFolder() => Open(_paths.DataRoot);

    [RelayCommand]
    private void OpenLogFolder() => Open(_paths.LogDirectory);

    private static void Open(string folder)
    {
        // A missing folder is skipped silently. The path is wrapped in quotes so a path with
        // spaces reaches explorer.exe as one argument.
        if (Directory.Exists(folder))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }
    }
}
