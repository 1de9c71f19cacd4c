/*
 * Shows the application's modal dialogs and file pickers and hands their answers back as plain
 * values or tasks. Each public method builds a dialog around a view model or arguments, sets its
 * owner from the computed Owner property, and maps a true dialog result to the dialog's or view
 * model's answer; cancel gives null, false or an empty list. The Task-returning methods go through
 * OnUiAsync, which runs the work inline on the UI thread or queues it to the dispatcher, while the
 * synchronous ones go through OnUi, which blocks the calling thread until the dialog closes. The
 * only state held is the service provider.
 */
using System.Windows;
using CalvaNix.App.Dialogs;
using CalvaNix.App.Help;
using CalvaNix.App.Infrastructure;
using CalvaNix.App.ViewModels;
using CalvaNix.App.Wizard;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Engine.Discovery;
using CalvaNix.Sync.Engine;
using CalvaNix.Transport.Transfers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using WpfWindow = System.Windows.Window;

namespace CalvaNix.App.Services;

/// <summary>
/// Owns every dialog the shell can show, and the owner window all of them
/// hang off. The View Models ask for "confirm this" and get a 
/// <see cref="Task{T}"/> back; they never see a <c>Window</c> and never
/// need dispatcher access, so the same view model logic is testable without
/// a running shell.
/// </summary>
public sealed class DialogService : IDialogService
{
    /// <summary>
    /// View models are resolved from this provider inside each call, at the moment a dialog is
    /// shown, not when the service is constructed.
    /// </summary>
    private readonly IServiceProvider _services;

    public DialogService(IServiceProvider services) => _services = services;

    /// <summary>
    /// The active window, or the main window when none is active and it has been shown (a window
    /// never shown, as after a tray start, can't own one; the dialog then has none). Every dialog
    /// is modal on it.
    /// </summary>
    private static WpfWindow? Owner
        => System.Windows.Application.Current?.Windows.OfType<WpfWindow>().FirstOrDefault(w => w.IsActive)
           ?? (System.Windows.Application.Current?.MainWindow is { IsLoaded: true } main ? main : null);

    /// <summary>Runs on the UI thread, since that is where every answer is read.</summary>
    public Task<ConnectionProfile?> EditConnectionAsync(ConnectionProfile? existing) => OnUiAsync(() =>
    {
        var vm = _services.GetRequiredService<ConnectionEditorViewModel>();
        // Load runs before the dialog is constructed, so the view model already holds the existing
        // profile when the dialog is given it.
        vm.Load(existing);
        var dialog = new ConnectionEditorDialog(vm) { Owner = Owner };
        // ShowDialog returns a nullable bool; only true counts, so a dialog closed without
        // confirming yields null.
        return dialog.ShowDialog() == true ? dialog.Result : null;
    });

    public Task<bool> ConfirmHostKeyChangeAsync(Transport.Abstractions.HostKeyChangedException exception)
        => OnUiAsync(() => new HostKeyDialog(exception) { Owner = Owner }.ShowDialog() == true);

    public Task<bool> ConfirmAsync(string title, string message, string confirmText = "OK",
        string? detail = null, bool destructive = false)
        => OnUiAsync(() => new ConfirmDialog(title, message, detail, confirmText, destructive, cancelVisible: true) { Owner = Owner }.ShowDialog() == true);

    public Task<string?> PromptTextAsync(string title, string label, string? initial, string okText,
        Func<string, string?> validate, int selectLength = -1) => OnUiAsync(() =>
    {
        // The validate callback and selectLength, which defaults to -1, are passed straight
        // through; the dialog decides how it uses them.
        var dialog = new InputDialog(title, label, initial, okText, validate, selectLength) { Owner = Owner };
        return dialog.ShowDialog() == true ? dialog.Value : null;
    });

    public Task<int?> AskPermissionsAsync(string targetDescription, int initialMode) => OnUiAsync(() =>
    {
        var dialog = new ChmodDialog(targetDescription, initialMode) { Owner = Owner };
        // The cast to int? gives the conditional a common type with null.
        return dialog.ShowDialog() == true ? dialog.Mode : (int?)null;
    });

    public Task<OverwriteDecision> AskOverwriteAsync(OverwritePrompt prompt) => OnUiAsync(() =>
    {
        var dialog = new OverwriteDialog(prompt) { Owner = Owner };
        // Cancelling or closing the dialog leaves its Decision at Cancel, so a dismissed prompt
        // queues nothing and overwrites nothing.
        dialog.ShowDialog();
        return dialog.Decision;
    });

    public Task ShowErrorAsync(string title, string message) => OnUiAsync(()
        => new ConfirmDialog(title, message, null, "OK", destructive: false, cancelVisible: false) { Owner = Owner }.ShowDialog());

    public Task ShowErrorAsync(string title, Exception exception, string? context = null) => OnUiAsync(() =>
    {
        // The plain sentence up front, the technical details beside it.
        var plain = PlainError.From(exception);
        return new ConfirmDialog(title, plain.Message(context), null, "OK", destructive: false, cancelVisible: false, technical: plain.Technical)
            { Owner = Owner }.ShowDialog();
    });

    public Task<IReadOnlyList<ConnectionProfile>> ImportSshConfigAsync() => OnUiAsync<IReadOnlyList<ConnectionProfile>>(() =>
    {
        // View model in hand, because the selection is read from it.
        var vm = _services.GetRequiredService<ImportSshConfigViewModel>();
        // A cancelled import yields an empty array rather than null, so callers can enumerate the
        // result without a null check.
        return new ImportSshConfigDialog(vm) { Owner = Owner }.ShowDialog() == true
            ? vm.SelectedProfiles : Array.Empty<ConnectionProfile>();
    });

    public Task<AppSettings?> ShowSettingsAsync() => OnUiAsync(() =>
    {
        // The names come out of the profile store, sorted without regard to case.
        var settings = _services.GetRequiredService<SettingsStore>();
        var profileNames = _services.GetRequiredService<ProfileStore>().All
            .Select(p => p.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The status line is worked out up front, while this is still on the
        // UI thread - the dialog itself only renders strings it is handed.
        var scheduler = _services.GetRequiredService<CalvaNix.App.Services.Scheduling.SchedulerService>();
        // Refresh runs before Status and Error are read, so the line shows the scheduler's state
        // at the moment the dialog opens; "ddd HH:mm" gives an abbreviated day name and 24-hour
        // time in the current culture.
        scheduler.Refresh();
        var task = scheduler.Status;
        var scheduleLine = scheduler.Error is { } failed
            ? $"The nightly task could not be registered. {failed}"
            : task.Exists
                ? $"Task registered · last run {(task.LastRunTime is { } lastRun ? lastRun.ToString("ddd HH:mm", System.Globalization.CultureInfo.CurrentCulture) + " " + CalvaNix.App.Services.Scheduling.SchedulerService.DescribeResult(task.LastTaskResult) : "never")} · {scheduler.NextRunText(DateTime.Now) ?? "no next run"}"
                : "No task registered yet; it is registered when you save with the box ticked.";

        // Unlike most view models here, this one is constructed directly, because it needs the
        // profile names and status line built above.
        var vm = new SettingsViewModel(settings, profileNames, scheduleLine);
        // On OK, Apply is given the current settings and its result is returned; cancel returns
        // null.
        return new SettingsDialog(vm) { Owner = Owner }.ShowDialog() == true
            ? vm.Apply(settings.Current)
            : null;
    });

    public Task ShowProbeReportAsync(ConnectionProfile profile)
        => OnUiAsync(() => new ProbeReportDialog(ActivatorUtilities.CreateInstance<ProbeReportViewModel>(_services, profile)) { Owner = Owner }.ShowDialog());

    public Task<bool> ShowDiscoveryAsync(DiscoveryViewModel viewModel)
        => OnUiAsync(() => new DiscoveryDialog(viewModel) { Owner = Owner }.ShowDialog() == true);

    public Task<bool> ShowRepositorySetupAsync()
        => OnUiAsync(() => new RepositorySetupDialog(_services.GetRequiredService<RepositorySetupViewModel>())
            { Owner = Owner }.ShowDialog() == true);

    public Task<string?> AskPassphraseAsync(string reason) => OnUiAsync(() =>
    {
        var dialog = new PassphraseDialog(reason) { Owner = Owner };
        return dialog.ShowDialog() == true ? dialog.Passphrase : null;
    });

    public Task<SyncProfileEdit?> ShowSyncProfileAsync(SyncProfile profile, ConnectionProfile connection, Site site)
        => OnUiAsync(() =>
        {
            var dialog = new SyncProfileDialog(new SyncProfileViewModel(profile, connection, site)) { Owner = Owner };
            return dialog.ShowDialog() == true ? dialog.Result : null;
        });

    /// <summary>
    /// GetService returns null for an unregistered type, so the About dialog is still built when
    /// the update check or licence service is absent; the dialog service passes itself in.
    /// </summary>
    public Task ShowAboutAsync() => OnUiAsync(() => new AboutDialog(new AboutViewModel(
        _services.GetRequiredService<DiagnosticsService>(), this,
        _services.GetRequiredService<AppPaths>(), _services.GetRequiredService<SettingsStore>(),
        _services.GetService<UpdateCheckService>(),
        _services.GetService<ILicenseService>()))
        { Owner = Owner }.ShowDialog());

    public Task<bool> ShowLicenseAsync() => OnUiAsync(() =>
    {
        // GetRequiredService throws when no licence service is registered, unlike the optional
        // lookup in the About dialog.
        var vm = new LicenseViewModel(_services.GetRequiredService<ILicenseService>());
        new LicenseDialog(vm) { Owner = Owner }.ShowDialog();
        // The answer comes from the view model's Accepted flag, not from the dialog result.
        return vm.Accepted;
    });

    public Task<Site?> AddSiteAsync(ConnectionProfile connection) => OnUiAsync(() =>
    {
        var dialog = new AddSiteDialog(new AddSiteViewModel(connection)) { Owner = Owner };
        return dialog.ShowDialog() == true ? dialog.Result : null;
    });

    public Task<string?> ShowVersionsAsync(VersionsViewModel model) => OnUiAsync(() =>
    {
        var dialog = new VersionsDialog(model) { Owner = Owner };
        return dialog.ShowDialog() == true ? dialog.ChosenSnapshotId : null;
    });

    public Task ShowExposedFilesAsync(ExposedFilesViewModel model)
        => OnUiAsync(() => new ExposedFilesDialog(model) { Owner = Owner }.ShowDialog());

    public Task<ConflictResolution?> ShowConflictAsync(ConflictDiffViewModel model) => OnUiAsync(() =>
    {
        var dialog = new ConflictDialog(model) { Owner = Owner };
        return dialog.ShowDialog() == true ? dialog.Resolution : null;
    });

    /// <summary>
    /// These synchronous variants block a background caller through OnUi until the dialog closes.
    /// </summary>
    public void ShowShortcuts() => OnUi(() => new ShortcutsDialog { Owner = Owner }.ShowDialog());
    public void ShowNotices() => OnUi(() => new NoticesDialog { Owner = Owner }.ShowDialog());

    public void ShowSettingsHelp(string? key = null) => OnUi(() => HelpWindow.Open(key, Owner));

    public Task<SetupWizardOutcome> ShowSetupWizardAsync() => OnUiAsync(() =>
    {
        var wizard = _services.GetRequiredService<SetupWizardViewModel>();
        new SetupWizardWindow(wizard) { Owner = Owner }.ShowDialog();
        // Only a completed wizard carries RunFirstBackup; any other close yields the Closed
        // outcome.
        return wizard.Completed
            ? new SetupWizardOutcome(true, wizard.RunFirstBackup)
            : SetupWizardOutcome.Closed;
    });

    public string? BrowseForFile(string title, string filter) => OnUi(() =>
    {
        // CheckFileExists makes the picker reject names that do not exist.
        var dialog = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    });

    public string? BrowseForFolder(string title) => OnUi(() =>
    {
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog(Owner) == true ? dialog.FolderName : null;
    });

    public string? BrowseForSaveFile(string title, string filter, string defaultFileName) => OnUi(() =>
    {
        // AddExtension lets the dialog append an extension taken from the filter when the typed
        // name has none.
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = filter,
            FileName = defaultFileName,
            AddExtension = true,
        };
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    });

    /// <summary>
    /// With no dispatcher, as when no Application exists, or when already on the UI thread, the
    /// action runs inline and its result is wrapped. An exception then escapes synchronously from
    /// the call instead of faulting the task. Otherwise InvokeAsync queues the action and the task
    /// completes when it has run.
    /// </summary>
    private static Task<T> OnUiAsync<T>(Func<T> action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        return dispatcher is null || dispatcher.CheckAccess()
            ? Task.FromResult(action())
            : dispatcher.InvokeAsync(action).Task;
    }

    /// <summary>
    /// Dispatcher.Invoke blocks the calling thread until the UI thread has run the action, then
    /// returns its result.
    /// </summary>
    private static T OnUi<T>(Func<T> action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        return dispatcher is not null && !dispatcher.CheckAccess()
            ? dispatcher.Invoke(action)
            : action();
    }

    /// <summary>
    /// Wraps the Action so it returns a dummy bool and can reuse the generic OnUi.
    /// </summary>
    private static void OnUi(Action action) => OnUi(() => { action(); return true; });
}
