/*
 * Opens the review of exposed files found by a scan run. OpenAsync looks up the run's connection
 * profile and loads the report saved in the run folder, then passes both, with the catalog,
 * settings, connections and scanner, to a view model shown in a dialog. HasReport lets callers
 * check for the saved report file before offering to open it.
 */
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Scanner.Check;
using CalvaNix.Scanner.Stage;
using CalvaNix.Transport;

using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Services;

/// <summary>Opens a scan run's exposed-files findings.</summary>
public sealed class ExposedFilesReview
{
    private readonly ProfileStore _profiles;
    private readonly BackupCatalogStore _catalog;
    private readonly SettingsStore _settings;
    private readonly IConnectionFactory _connections;
    private readonly ExposedScanner _scanner;
    private readonly IDialogService _dialogs;
    private readonly ILogger<ExposedFilesReview> _logger;

    public ExposedFilesReview(
        ProfileStore profiles,
        BackupCatalogStore catalog,
        SettingsStore settings,
        IConnectionFactory connections,
        ExposedScanner scanner,
        IDialogService dialogs,
        ILogger<ExposedFilesReview> logger)
    {
        _profiles = profiles;
        _catalog = catalog;
        _settings = settings;
        _connections = connections;
        _scanner = scanner;
        _dialogs = dialogs;
        _logger = logger;
    }

    /// <summary>Whether the run folder has a saved exposed-files report worth opening.</summary>
    public static bool HasReport(string runFolder) =>
        runFolder is not null && File.Exists(Path.Combine(runFolder, "exposed-files.json"));

    /// <summary>Opens the review window for one saved report.</summary>
    public async Task OpenAsync(Guid connectionId, string runFolder)
    {
        var profile = _profiles.Find(connectionId);
        var report = ExposedScanStage.Load(runFolder);
        // A deleted connection or a report that cannot be loaded both end here, with an error
        // dialog and no review window.
        if (profile is null || report is null)
        {
            await _dialogs.ShowErrorAsync("Exposed files", "This run has no scan report, or its connection no longer exists.");
            return;
        }

        // The probe factory reads the timeout setting each time it is called, so a probe created
        // later uses the setting current at that moment.
        var viewModel = new ViewModels.ExposedFilesViewModel(
            profile, runFolder, report, _catalog, _settings, _connections, _scanner,
            () => new HttpProbe(TimeSpan.FromSeconds(_settings.Current.Scan.HttpTimeoutSeconds)),
            _dialogs, _logger);
        await _dialogs.ShowExposedFilesAsync(viewModel);
    }
}
