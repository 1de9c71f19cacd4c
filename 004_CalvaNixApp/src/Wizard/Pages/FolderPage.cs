using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.Offsite;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Wizard.Pages;

public sealed partial class FolderPage : WizardPage
{
    private readonly SettingsStore _settings;
    private readonly IDrives _drives;
    private readonly Func<IReadOnlyList<SyncRoot>> _syncRoots;
    private readonly IDialogService _dialogs;
    private readonly ILogger<FolderPage> _logger;
    /// <summary>
    /// Empty until OnEnter runs, so a Check before then tests the folder against no cloud roots.
    /// </summary>
    private IReadOnlyList<SyncRoot> _roots = [];
    private FolderChoice? _recommended;

    // The page always holds a folder: the resolved suggestion, or what the person picked.
    [NotifyPropertyChangedFor(nameof(IsRecommended), nameof(CanUseRecommended))]
    [ObservableProperty] private string _folder = string.Empty;

    // Why the suggestion was chosen, for the card.
    [ObservableProperty] private string? _reason;

    // Free space of the chosen folder's drive, for the status card.
    [ObservableProperty] private string? _free;

    // Why the chosen folder is not usable yet; Next waits on this.
    [ObservableProperty] private string? _problem;

    // A note that does not stop moving on.
    [ObservableProperty] private string? _warning;

    // Browsing opens the picker either way; the choice panel also opens when there is
    // no suggestion or the person asks to change it.
    [ObservableProperty] private bool _showChange;

    public FolderPage(SettingsStore settings, IDrives drives, Func<IReadOnlyList<SyncRoot>> syncRoots,
        IDialogService dialogs, ILogger<FolderPage> logger)
    {
        _settings = settings;
        _drives = drives;
        _syncRoots = syncRoots;
        _dialogs = dialogs;
        _logger = logger;
        // Next stays off until Check has run on a folder; the page never starts out usable.
        CanNext = false;
    }

    public override string Key => "folder";
    public override string Title => "Where the copies go on this PC";
    public override string RailTitle => "Backup folder";

    public override string Lead =>
        "Every backup of your websites lands in one folder on this PC. It needs free space, " +
        "roughly twice the size of your sites, and it must not be inside OneDrive, Google Drive or " +
        "another cloud folder; the second copy, on the next page, is the right way into the cloud. " +
        "The app has picked a folder for you.";

    /// <summary>
    /// Paths match ignoring case, so a folder typed with other casing still counts as the
    /// suggestion.
    /// </summary>
    public bool IsRecommended => _recommended is not null && string.Equals(Folder, _recommended.Path, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Offered only when a suggestion exists and the person has moved away from it.
    /// </summary>
    public bool CanUseRecommended => _recommended is not null && !IsRecommended;

    public override bool IsComplete(SetupState state) => state.HasBackupFolder;

    public override void OnEnter(SetupState state)
    {
        // Drives and cloud roots are read again on every entry, so a drive plugged in or a sync
        // client set up since the last visit is seen.
        _roots = _syncRoots();
        _recommended = RecommendedFolder.Choose(_drives.List(), _roots);

        // A folder already in use on this PC wins over a fresh suggestion: the wizard may
        // be opening for a machine that backs up already.
        if (state.BackupFolder is { } already)
        {
            Folder = already;
            Reason = "The folder already in use on this PC.";
        }
        else if (_recommended is { } suggestion)
        {
            Folder = suggestion.Path;
            Reason = suggestion.Reason;
        }
        else
        {
            // Setting the folder runs Check through OnFolderChanged, so the empty folder gets its
            // Problem and Next stays off.
            Folder = string.Empty;
            Reason = "No built-in drive was found on this PC; choose a folder.";
            ShowChange = true;
        }
        // Folder may keep its old value, in which case no change fires for it, yet the suggestion
        // itself may be new.
        OnPropertyChanged(nameof(CanUseRecommended));
        // Called again because OnFolderChanged does not fire when Folder is set to the value it
        // already held.
        Check();
    }

    [RelayCommand]
    private void Browse()
    {
        if (_dialogs.BrowseForFolder("Choose the backup folder (not inside OneDrive or another cloud folder)") is { } picked)
        {
            // Only a confirmed pick replaces the folder; cancelling leaves it as it was.
            Folder = picked;
            ShowChange = true;
        }
    }

    [RelayCommand]
    private void UseRecommended()
    {
        if (_recommended is { } suggestion)
        {
            Folder = suggestion.Path;
            Reason = suggestion.Reason;
        }
    }

    [RelayCommand]
    private void ToggleChange() => ShowChange = !ShowChange;

    partial void OnFolderChanged(string value) => Check();

    public override Task<bool> ApplyAsync(Action<string> report, CancellationToken cancellationToken)
    {
        // Checked again here because drives or cloud folders may have changed since the last edit.
        Check();
        if (Problem is not null) return Task.FromResult(false);

        try
        {
            report("Preparing the backup folder…");
            // Creates every missing parent as well; a folder that already exists is left as it is.
            Directory.CreateDirectory(Folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only these three failures are turned into a plain message; any other exception
            // passes to the caller.
            Problem = PlainError.Describe(ex);
            CanNext = false;
            return Task.FromResult(false);
        }

        // Saved only after the folder exists, so the setting never names a folder that could not
        // be made.
        _settings.Update(s => s with { BackupRoot = Folder });
        _logger.LogInformation("Wizard: backup folder {Folder}", Folder);
        return Task.FromResult(true);
    }

    private void Check()
    {
        (Problem, Warning) = RecommendedFolder.Check(Folder, _drives, _roots);

        // Drive facts are only looked up for a usable folder; with a problem the free space card
        // clears.
        DriveFacts? drive = Problem is null ? _drives.For(Folder) : null;
        Free = drive is null ? null : $"{Formatting.Bytes(drive.FreeBytes)} free on {drive.Letter}";

        // Next follows the Problem alone; a Warning never holds the person back.
        CanNext = Problem is null;
    }
}
