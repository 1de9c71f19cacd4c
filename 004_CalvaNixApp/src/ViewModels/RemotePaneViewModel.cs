using CalvaNix.App.Services;
using CalvaNix.Core.Paths;
using CalvaNix.Storage.History;
using CalvaNix.Storage.Restic;
using CalvaNix.Transport.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;

namespace CalvaNix.App.ViewModels;

/// <summary>
/// The remote side of the browser: the live server, or a point in time read out of a restic
/// snapshot. The entry list, status lines and navigation are inherited; history adds the
/// snapshot chips and the restore actions.
/// </summary>
public sealed partial class RemotePaneViewModel : FilePaneViewModel
{
    /// <summary>The chips shown before the "N more…" link; the rest are one click away.</summary>
    public const int ChipsShown = 14;

    private IFileSystem? _live;
    private SnapshotFileSystem? _history;

    /// <summary>True while the pane reads out of a snapshot instead of the live server.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(IsHistory), nameof(IsReady), nameof(OpenFileLabel), nameof(CurrentSnapshotId), nameof(CanGoUp))]
    [NotifyCanExecuteChangedFor(nameof(RestoreToFolderCommand), nameof(SaveAsZipCommand), nameof(SaveCopyCommand), nameof(RestoreToLiveCommand))]
    private bool _historyMode;

    /// <summary>Whether the repository has a second copy that history can read from; set by the page.</summary>
    [ObservableProperty]
    private bool _hasSecondCopy;

    /// <summary>Whether history can be switched on; gates <see cref="ToggleHistoryCommand"/>.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ToggleHistoryCommand))]
    private bool _historyAvailable;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title))]
    private SnapshotChipViewModel? _selectedSnapshot;

    [ObservableProperty]
    private bool _snapshotsLoading;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMoreSnapshots))]
    private bool _showAllSnapshots;

    /// <summary>True when history reads out of the second copy; a change is passed on to
    /// <see cref="HistoryActions"/>.</summary>
    [ObservableProperty]
    private bool _useSecondCopy;

    partial void OnUseSecondCopyChanged(bool value)
    {
        // Fire-and-forget: the setter cannot wait on the switch. Without an attached
        // HistoryActions the flag changes and nothing is reloaded.
        _ = HistoryActions?.SwitchHistorySourceAsync(value);
    }

    /// <summary>True while the list holds search results, a flat listing that does not
    /// correspond to any folder.</summary>
    [ObservableProperty]
    private bool _isSearchResult;

    /// <summary>Offered while <see cref="HistoryAvailable"/>.</summary>
    [RelayCommand(CanExecute = nameof(HistoryAvailable))]
    private void ToggleHistory() => HistoryMode = !HistoryMode;

    /// <summary>The page does the switching between the live server and a snapshot.</summary>
    partial void OnHistoryModeChanged(bool value)
    {
        // Also fire-and-forget. The flag flips at once, and IsReady stays false until the page
        // calls AttachHistory, or DetachHistory when leaving.
        if (HistoryActions is not null) _ = HistoryActions.ToggleHistoryAsync(value);
    }

    /// <summary>Hands the chosen snapshot to the page.</summary>
    [RelayCommand]
    private Task SelectSnapshotAsync(SnapshotChipViewModel? chip) =>
        chip is null || HistoryActions is null ? Task.CompletedTask : HistoryActions.SelectSnapshotAsync(chip);

    /// <summary>Asks the page to reload the snapshot list.</summary>
    [RelayCommand]
    private Task RefreshSnapshotsAsync() =>
        HistoryActions?.RefreshSnapshotsAsync() ?? Task.CompletedTask;

    [RelayCommand]
    private void ShowMoreSnapshots()
    { ShowAllSnapshots = true; RefreshChips(); }

    /// <summary>
    /// "Search below here": one substring match, anywhere below the folder currently on
    /// show, in the current snapshot's index. The result is a flat listing; clearing the
    /// box goes back to the folder it was searched from.
    /// </summary>
    [RelayCommand]
    private async Task FindInSnapshotAsync()
    {
        if (!HistoryMode || _history is null) return;
        var text = FindText.Trim();
        // Clearing the box reloads the folder the search started from. The Navigated handler then
        // resets IsSearchResult and FindText.
        if (text.Length == 0) { await NavigateAsync(Path); return; }
        var under = Path;
        // At most 2000 hits are listed; the status line counts only what came back, so a capped
        // search looks the same as one with exactly 2000 matches.
        var hits = _history.Index.Search(under, text, 2000);
        // Turns the full path of each hit into a name relative to the searched folder. At the root
        // only the leading slash is cut, so "/etc/hosts" becomes "etc/hosts". Below "/srv", the
        // folder and its slash are cut (5 characters), so "/srv/www/a" becomes "www/a".
        var skip = under == "/" ? 1 : under.Length + 1;
        ReplaceEntries(hits.Select(h =>
            SnapshotIndex.ToRemoteEntry(h.node, h.path) with { Name = h.path[skip..] }).ToList());
        IsSearchResult = true;
        SetStatusLine(hits.Count == 0
            ? $"Nothing named like \"{text}\" below {under} in this snapshot."
            : $"{hits.Count:N0} match{(hits.Count == 1 ? "" : "es")} for \"{text}\" below {under}. Restore or open a row as usual; clear the box to go back to the folder.");
    }

    /// <summary>Restores the selected rows to a folder the user chooses.</summary>
    [RelayCommand(CanExecute = nameof(CanRestore))]
    private Task RestoreToFolderAsync() =>
        HistoryActions?.RestoreToFolderAsync(SelectedEntries) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanRestore))]
    private Task SaveAsZipAsync() =>
        HistoryActions?.SaveAsZipAsync(SelectedEntries) ?? Task.CompletedTask;

    /// <summary>Saves a copy of the single selected file; disabled unless exactly one file row
    /// is selected.</summary>
    [RelayCommand(CanExecute = nameof(CanSaveCopy))]
    private Task SaveCopyAsync() =>
        HistoryActions is null || SelectedEntries.Count != 1
            ? Task.CompletedTask : HistoryActions.SaveCopyAsync(SelectedEntries[0]);

    /// <summary>Restores the selected rows back to the live side.</summary>
    [RelayCommand(CanExecute = nameof(CanRestore))]
    private Task RestoreToLiveAsync() =>
        HistoryActions?.RestoreToLiveAsync(SelectedEntries) ?? Task.CompletedTask;

    /// <summary>
    /// Also re-evaluated on busy changes through OnBusyChanged, so that no restore starts while an
    /// operation is running.
    /// </summary>
    private bool CanRestore => HistoryMode && HasSelection && !IsBusy && HistoryActions is not null;

    /// <summary>
    /// Shared by SaveCopy and ShowVersions: exactly one row is selected, and it is a file. Both
    /// commands check the count again because they can be invoked without going through CanExecute.
    /// </summary>
    private bool CanSaveCopy => HistoryMode && HasSingleSelection && !IsBusy
        && SelectedEntries[0] is { IsDirectory: false } && HistoryActions is not null;

    /// <summary>Shows the older versions of the selected file.</summary>
    [RelayCommand(CanExecute = nameof(CanSaveCopy))]
    private Task ShowVersionsAsync() =>
        HistoryActions is null || SelectedEntries.Count != 1
            ? Task.CompletedTask : HistoryActions.ShowVersionsAsync(SelectedEntries[0]);

    private List<SnapshotChipViewModel> _allChips = new();

    [ObservableProperty]
    private string _findText = string.Empty;

    public ObservableCollection<SnapshotChipViewModel> Snapshots { get; } = new();

    public RemotePaneViewModel(IDialogService dialogs, ILogger logger)
        : base(dialogs, logger)
    {
        // The action buttons follow the selection.
        SelectedEntriesChanged += (_, _) =>
        {
            RestoreToFolderCommand.NotifyCanExecuteChanged();
            SaveAsZipCommand.NotifyCanExecuteChanged();
            SaveCopyCommand.NotifyCanExecuteChanged();
            RestoreToLiveCommand.NotifyCanExecuteChanged();
            ShowVersionsCommand.NotifyCanExecuteChanged();
        };
        // A listing is no longer a search result the moment the folder changes.
        Navigated += (_, _) => { IsSearchResult = false; FindText = string.Empty; };
    }

    public override string Title => !HistoryMode ? "Live server"
        : SelectedSnapshot is { } chip ? $"History · {chip.Label}" : "History";

    public override bool IsRemote => true;
    public override bool IsHistory => HistoryMode;

    public override string OpenFileLabel => HistoryMode ? "Open a copy" : "Edit in external editor";

    /// <summary>True while a live server's file system is attached.</summary>
    public bool IsAttached => _live is not null;

    public override bool IsReady => HistoryMode ? _history is not null : _live is not null;

    /// <summary>Set by the page: edits a live file in the external editor.</summary>
    public Func<IFileSystem, RemoteEntry, Task>? EditHandler { get; set; }

    public IHistoryActions? HistoryActions { get; set; }

    public bool HasSnapshots => _allChips.Count > 0;
    public bool HasMoreSnapshots => !ShowAllSnapshots && _allChips.Count > ChipsShown;

    /// <summary>The snapshot currently being read out of, or null outside history mode.</summary>
    public string? CurrentSnapshotId => HistoryMode ? _history?.Index.SnapshotId : null;

    /// <summary>The index behind <see cref="CurrentSnapshotId"/>.</summary>
    public SnapshotIndex? CurrentIndex => HistoryMode ? _history?.Index : null;

    /// <summary>The live server's file system, regardless of mode.</summary>
    public IFileSystem? LiveFileSystem => _live;

    /// <summary>
    /// Every inherited listing and navigation call goes through whichever source matches the mode.
    /// Either source may be null, and IsReady reflects that.
    /// </summary>
    protected override IFileSystem? FileSystem => HistoryMode ? _history : _live;

    /// <summary>
    /// Wires the live client in without touching what is on display.
    /// </summary>
    public void Attach(IFileSystem fileSystem)
    {
        // Changes nothing on display, so a live connection can arrive while history is on show. In
        // live mode, the caller has to navigate.
        _live = fileSystem;
        OnPropertyChanged(nameof(IsAttached));
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(CanGoUp));
        OnPropertyChanged(nameof(SupportsPermissions));
    }

    /// <summary>
    /// Drops the live client; outside history mode the list is cleared.
    /// </summary>
    public void Detach()
    {
        _live = null;
        // In history mode the list still comes from the snapshot, so it is kept.
        if (!HistoryMode) Clear();
        OnPropertyChanged(nameof(IsAttached));
        OnPropertyChanged(nameof(IsReady));
    }

    public void AttachHistory(SnapshotFileSystem fileSystem, SnapshotChipViewModel chip)
    {
        _history = fileSystem;
        // The highlight is matched by reference, so a chip that is not in the current list leaves
        // every chip unhighlighted even though SelectedSnapshot is still set.
        foreach (var c in _allChips) c.IsSelected = ReferenceEquals(c, chip);
        SelectedSnapshot = chip;
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(CurrentSnapshotId));
        OnPropertyChanged(nameof(CanGoUp));
    }

    /// <summary>Leaving history mode: the file system goes, the chips stay.</summary>
    public void DetachHistory()
    {
        // SelectedSnapshot and the chip highlight are left in place, so that returning to history
        // can show the same point in time.
        _history = null;
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(CurrentSnapshotId));
    }

    public void SetSnapshots(IReadOnlyList<SnapshotChipViewModel> chips)
    {
        // The selection is carried across by id, not by reference, because the reload brings new
        // chip objects. If the selected snapshot is gone, SelectedSnapshot becomes null and no
        // chip stays highlighted.
        var selectedId = SelectedSnapshot?.Id;
        _allChips = chips.ToList();
        // Chips with the same label get their short id added, so no two look alike.
        foreach (var group in _allChips.GroupBy(c => c.Label, StringComparer.Ordinal).Where(g => g.Count() > 1))
            foreach (var chip in group) chip.Label += $" ({chip.Snapshot.ShortId})";
        foreach (var c in _allChips) c.IsSelected = c.Id == selectedId;
        SelectedSnapshot = _allChips.FirstOrDefault(c => c.Id == selectedId);
        RefreshChips();
        OnPropertyChanged(nameof(HasSnapshots));
        OnPropertyChanged(nameof(HasMoreSnapshots));
    }

    /// <summary>
    /// Runs an operation on behalf of the page through this pane's own operation runner.
    /// </summary>
    public Task<bool> RunHistoryOperationAsync(string status, Func<CancellationToken, Task> operation)
        => RunOperationAsync(status, operation);

    /// <summary>A status or error line without starting an operation.</summary>
    public void SetStatusLine(string status) => OperationStatus = status;

    public SnapshotChipViewModel? FindChip(string snapshotId) =>
        _allChips.FirstOrDefault(c => c.Id == snapshotId);

    protected override string ParentOf(string path) => RemotePath.GetParent(path);
    protected override string Combine(string directory, string name) => RemotePath.Combine(directory, name);
    /// <summary>
    /// An empty path counts as the root as well, so Up is not offered before anything has been
    /// listed.
    /// </summary>
    protected override bool IsAtRoot(string path) => string.IsNullOrEmpty(path) || RemotePath.IsRoot(path);

    protected override async Task OpenFileAsync(FileEntryViewModel entry)
    {
        if (HistoryMode)
        {
            if (HistoryActions is not null) await HistoryActions.OpenCopyAsync(entry);
        }
        else if (_live is not null && EditHandler is not null)
        {
            // In live mode, opening does nothing until both a connection and an editor handler are
            // present.
            await EditHandler(_live, entry.Entry);
        }
    }

    private void RefreshChips()
    {
        Snapshots.Clear();
        // Rebuilt from scratch on every call, so the visible chips always follow _allChips and
        // ShowAllSnapshots.
        foreach (var c in ShowAllSnapshots ? _allChips : _allChips.Take(ChipsShown)) Snapshots.Add(c);
        OnPropertyChanged(nameof(HasMoreSnapshots));
    }

    protected override void OnBusyChanged()
    {
        RestoreToFolderCommand.NotifyCanExecuteChanged();
        SaveAsZipCommand.NotifyCanExecuteChanged();
        SaveCopyCommand.NotifyCanExecuteChanged();
        RestoreToLiveCommand.NotifyCanExecuteChanged();
        ShowVersionsCommand.NotifyCanExecuteChanged();
    }
}
