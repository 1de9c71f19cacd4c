/*
 * Wizard page that chooses the folder for an off-PC second copy of the backups and saves it to
 * settings. OnEnter fills Roots from the injected provider, then either restores the folder
 * already in the setup state or proposes one under a root. Any later change to Folder runs Check,
 * which sets Problem, Warning and CanNext. ApplyAsync runs Check again and writes OffsiteFolder
 * only when no problem remains.
 */
using System.Collections.ObjectModel;
using CalvaNix.App.Services;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.Offsite;
using CalvaNix.Storage.Repo;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Wizard.Pages;

/// <summary>
/// A second copy in a folder that a cloud program carries off the PC. The page proposes a
/// folder inside a cloud root it found; declining is fine, and the page says so.
/// </summary>
public sealed partial class SecondCopyPage : WizardPage
{
    private readonly SettingsStore _settings;
    private readonly Func<IReadOnlyList<SyncRoot>> _syncRoots;
    private readonly IDialogService _dialogs;
    private readonly ILogger<SecondCopyPage> _logger;
    /// <summary>
    /// True only while OnEnter fills the page. The change handlers skip their work during that
    /// time, so setting SelectedRoot does not replace a restored folder, and Check runs once at the
    /// end.
    /// </summary>
    private bool _loading;

    public SecondCopyPage(
        SettingsStore settings,
        Func<IReadOnlyList<SyncRoot>> syncRoots,
        IDialogService dialogs,
        ILogger<SecondCopyPage> logger)
    {
        _settings = settings;
        _syncRoots = syncRoots;
        _dialogs = dialogs;
        _logger = logger;
        // Next stays disabled until Check accepts a folder.
        CanNext = false;
    }

    public override string Key => "secondcopy";
    public override string Title => "A second copy in your cloud folder";
    public override string RailTitle => "Second copy";
    public override string Lead =>
        "After every backup, a second copy goes into a folder that your cloud program carries off this PC. If this PC is lost, the copy in the cloud still has everything, and it is as private as the first: only your key can read it.";

    /// <summary>Skippable: the backups then stay on this PC only, and the page says so.</summary>
    public override bool CanSkip => true;
    public string SkipNote =>
        "Skip for now: the backups then stay on this PC only, and a lost PC means lost backups. The second copy can be added later in Settings.";

    public ObservableCollection<SyncRoot> Roots { get; } = new();

    public bool HasRoots => Roots.Count > 0;

    [ObservableProperty] private SyncRoot? _selectedRoot;
    [ObservableProperty] private string _folder = string.Empty;
    [ObservableProperty] private string? _warning;
    [ObservableProperty] private string? _problem;
    [ObservableProperty] private bool _showChange;

    public override bool IsComplete(SetupState state) => state.HasSecondCopy;

    public override void OnEnter(SetupState state)
    {
        _loading = true;
        try
        {
            Roots.Clear();
            foreach (var root in _syncRoots())
                Roots.Add(root);
            // HasRoots is computed from Roots, so its change has to be raised by hand after the
            // refill.
            OnPropertyChanged(nameof(HasRoots));
            if (state.SecondCopyFolder is { } existing)
            {
                // A folder was already chosen: show it.
                Folder = existing;
                SelectedRoot = SyncRoots.Owning(existing, Roots);
            }
            else
            {
                // Prefers the first root whose client name starts with OneDrive (ordinal
                // comparison), else the first root. With no roots, SelectedRoot is null and Folder
                // stays empty.
                SelectedRoot = Roots.FirstOrDefault(r => r.Client.StartsWith("OneDrive", StringComparison.Ordinal))
                    ?? Roots.FirstOrDefault();
                Folder = SelectedRoot is null ? string.Empty : RepositoryLayout.ProposeOffsite(SelectedRoot.Path);
            }

            // With no roots there is nothing to select, so the controls for changing the folder
            // start open.
            ShowChange = Roots.Count == 0;
        }
        finally
        {
            _loading = false;
        }

        // Runs after _loading is cleared, so the final values are checked exactly once.
        Check();
    }

    [RelayCommand]
    private void Browse()
    {
        // A null result means nothing changes. Paths are compared case-insensitively after
        // trimming trailing backslashes, so choosing C:\Cloud\ matches a root at C:\Cloud and gets
        // a proposed subfolder.
        var chosen = _dialogs.BrowseForFolder("Choose the cloud folder that holds the second copy");
        if (chosen is null)
            return;
        // A cloud root gets its own folder underneath; any other folder is used as chosen.
        Folder = Roots.Any(r => string.Equals(r.Path.TrimEnd('\\'), chosen.TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase))
            ? RepositoryLayout.ProposeOffsite(chosen)
            : chosen;
        ShowChange = true;
    }

    [RelayCommand]
    private void ToggleChange() => ShowChange = !ShowChange;

    public override Task<bool> ApplyAsync(Action<string> report, CancellationToken cancellationToken)
    {
        // Checks again instead of trusting the last CanNext, because Check also reads the current
        // backup root from settings.
        Check();
        if (Problem is not null)
            return Task.FromResult(false);

        // Settings are written only after the checks pass, and only OffsiteFolder is replaced in
        // the copied record.
        _settings.Update(s => s with { OffsiteFolder = Folder });
        _logger.LogInformation("Wizard: second copy folder {Folder}", Folder);
        return Task.FromResult(true);
    }

    private void Check()
    {
        if (string.IsNullOrWhiteSpace(Folder))
        {
            // The message depends on whether any cloud root was found.
            Problem = Roots.Count == 0
                ? "No cloud folder was found on this PC. If you use OneDrive, Google Drive, Dropbox or Proton Drive, choose its folder with Browse; otherwise skip for now."
                : "Choose a folder inside your cloud program's folder, or skip for now.";
            Warning = null;
            CanNext = false;
            return;
        }

        // Without a backup root, the overlap test is skipped.
        var backupRoot = _settings.Current.BackupRoot;
        if (backupRoot is not null &&
            new RepositoryLayout(backupRoot, Folder).OffsiteOverlapsLocal)
        {
            Problem =
                "The second copy must not be inside the backup folder, or contain it. Pick a folder inside your cloud program's folder.";
            Warning = null;
            CanNext = false;
            return;
        }

        Problem = null;
        // Problem is cleared first, so a folder that has only warnings still lets the user
        // continue.
        var inspection = SyncFolderInspector.Inspect(Folder, Roots);
        // The "will be pinned" note is not a warning here: the next backup pins it anyway.
        var concerns = inspection.Warnings
            .Where(w => !w.Contains("pins it on the next copy", StringComparison.Ordinal))
            .ToList();
        Warning = concerns.Count == 0 ? null : string.Join(" ", concerns);
        CanNext = true;
    }

    partial void OnSelectedRootChanged(SyncRoot? value)
    {
        // A null selection leaves Folder untouched.
        if (_loading || value is null)
            return;
        Folder = RepositoryLayout.ProposeOffsite(value.Path);
    }

    partial void OnFolderChanged(string value)
    {
        // During OnEnter this is skipped; OnEnter calls Check itself once loading ends.
        if (!_loading)
            Check();
    }
}
