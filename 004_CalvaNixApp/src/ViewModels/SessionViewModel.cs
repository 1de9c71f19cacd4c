/*
 * Runs one connection tab with two file panes, this PC on the left and the server on the right,
 * and links them to the transfer queue, backup snapshot history, restore and insta-sync services.
 * The constructor sets up the panes' commands and events and subscribes to service events;
 * DisposeAsync removes those subscriptions before it disconnects. ConnectAsync opens the file
 * system, asking once about a changed host key, attaches it to the remote pane, loads snapshot
 * chips and navigates both panes. History mode puts the remote pane on a snapshot index through
 * the staging path map. Restores go to local folders, zips, single files, or back onto the server
 * through the queue, and the server is checked once that batch finishes. Service events that can
 * arrive off the UI thread are passed to the WPF dispatcher before they touch pane state.
 */
using System.Windows;
using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.History;
using CalvaNix.Storage.Restic;
using CalvaNix.Storage.Restore;
using CalvaNix.Storage.Stages;
using CalvaNix.Transport;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.HostKeys;
using CalvaNix.Transport.Local;
using CalvaNix.Transport.Transfers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.ViewModels;

/// <summary>
/// One connection tab: two panes, left = this PC, right = the server.
/// </summary>
public sealed partial class SessionViewModel : ObservableObject, IAsyncDisposable, IDropHandler, IHistoryActions
{
    private readonly IConnectionFactory _connections;
    private readonly HostKeyStore _hostKeys;
    private readonly IDialogService _dialogs;
    private readonly SettingsStore _settings;
    private readonly TransferEngine _transfers;
    private readonly ExternalEditorService _editor;
    private readonly HistoryService _history;
    private readonly RestoreService _restore;
    private readonly IBackupService _backups;
    private readonly ILogger<SessionViewModel> _logger;
    private readonly ISyncService _sync;
    private readonly BackupCatalogStore _catalog;

    /// <summary>
    /// The open server connection. It is null while disconnected, set only by ConnectAsync and
    /// cleared by DisconnectAsync. ApplyStatusesAsync also reads it to list live folders while in
    /// history mode.
    /// </summary>
    private IFileSystem? _fileSystem;
    /// <summary>
    /// Filled the first time the Map property is read, then reused for this profile for the life of
    /// the tab.
    /// </summary>
    private StagingPathMap? _map;
    /// <summary>
    /// The remote path saved when history mode is switched on. ToggleHistoryAsync falls back to it
    /// when leaving history mode, and SelectSnapshotAsync maps it into the snapshot tree before the
    /// first snapshot is attached.
    /// </summary>
    private string? _livePathBeforeHistory;
    // Whether the history tree shows the second copy rather than this PC's repository.
    private bool _secondCopy;
    /// <summary>
    /// The sync profile whose local folder contains the local pane's path, as chosen by
    /// UpdateSyncBanner. ToggleSyncBannerPause acts on it, and it is null when no profile covers
    /// that path.
    /// </summary>
    private SyncProfile? _bannerProfile;

    public SessionViewModel(ConnectionProfile profile, IConnectionFactory connections, HostKeyStore hostKeys,
        IDialogService dialogs, SettingsStore settings, TransferEngine transfers, ExternalEditorService editor,
        HistoryService history, RestoreService restore, IBackupService backups, ISyncService sync,
        BackupCatalogStore catalog, ILogger<SessionViewModel> logger)
    {
        Profile = profile;
        _sync = sync;
        _catalog = catalog;
        _connections = connections;
        _hostKeys = hostKeys;
        _dialogs = dialogs;
        _settings = settings;
        _transfers = transfers;
        _editor = editor;
        _history = history;
        _restore = restore;
        _backups = backups;
        _logger = logger;

        // Both panes take the hidden-files setting as it stands when the tab is built. Drops on
        // either pane are routed back to this session through DropHandler.
        Local = new LocalPaneViewModel(dialogs, logger) { ShowHidden = settings.Current.ShowHiddenFiles, DropHandler = this, TransferLabel = "Upload ▸" };
        // The edit handler passes CancellationToken.None, so an edit started from the pane cannot
        // be cancelled through this call. The session hands itself to the remote pane as its
        // history actions.
        Remote = new RemotePaneViewModel(dialogs, logger) { ShowHidden = settings.Current.ShowHiddenFiles, DropHandler = this, Profile = profile, TransferLabel = "◂ Download",
            EditHandler = (fs, entry) => _editor.EditAsync(Profile, fs, entry, CancellationToken.None),
            HistoryActions = this, HistoryAvailable = history.IsAvailable, HasSecondCopy = history.HasSecondCopy };
        // Each pane's transfer button moves that pane's own selection to the other side: the local
        // pane uploads and the remote pane downloads.
        Local.TransferCommand = UploadSelectedCommand;
        Remote.TransferCommand = DownloadSelectedCommand;
        // Whichever pane raises Activated becomes ActivePane. The remote pane is the initial
        // value, set a few lines below.
        Local.Activated += (_, _) => ActivePane = Local;
        Remote.Activated += (_, _) => ActivePane = Remote;
        // Each remote navigation starts a status pass for the new path without awaiting it. Apply
        // later drops the results if the pane has moved on by then.
        Remote.Navigated += (_, path) => _ = ApplyStatusesAsync(path);
        // Local navigation recomputes the sync banner, because the banner depends on which sync
        // folder contains the local path.
        Local.Navigated += (_, _) => UpdateSyncBanner();
        Local.SyncBannerCommand = new RelayCommand(ToggleSyncBannerPause);
        // The backing field is assigned directly, so no property-change notification is raised
        // during construction.
        _activePane = Remote;

        // Finished transfer batches refresh the panes.
        _transfers.BatchFinished += OnBatchFinished;
        // A finished backup of THIS connection changes both the snapshot chips and the Status.
        _backups.RunFinished += OnRunFinished;
        // Sync: pane chrome follows the service, one arriving file re-checks its row.
        _sync.StateChanged += OnSyncStateChanged;
        // Sync events may be raised on a worker thread. Each handler below moves its work onto the
        // UI thread through OnUiThread.
        _sync.ProfilesChanged += OnSyncProfilesChanged;
        _sync.FileInFlight += OnSyncFileInFlight;
        _sync.Activity += OnSyncActivity;
    }

    /// <summary>Raised when this tab should close.</summary>
    public event EventHandler? CloseRequested;

    public ConnectionProfile Profile { get; }
    public string Title => Profile.Name;
    /// <summary>
    /// Any kind other than Sftp or Ftps is shown as FTP.
    /// </summary>
    public string KindText => Profile.Kind switch { ConnectionKind.Sftp => "SFTP", ConnectionKind.Ftps => "FTPS", _ => "FTP" };
    public LocalPaneViewModel Local { get; }
    public RemotePaneViewModel Remote { get; }

    public bool IsConnected => State == SessionState.Connected;
    public bool IsConnecting => State == SessionState.Connecting;
    /// <summary>
    /// Only the Connecting text shows the endpoint; Failed and the default case name just the
    /// profile.
    /// </summary>
    public string StateText => State switch
    {
        SessionState.Connecting => "Connecting to " + Profile.Endpoint + "…",
        SessionState.Connected => "Connected · " + KindText + " · " + Profile.Name,
        SessionState.Failed => "Not connected · " + Profile.Name,
        _ => "Disconnected · " + Profile.Name,
    };

    /// <summary>
    /// Changing State raises notifications for the derived flags and text. It also re-queries the
    /// two transfer commands, whose CanExecute is IsConnected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnected), nameof(IsConnecting), nameof(StateText))]
    [NotifyCanExecuteChangedFor(nameof(UploadSelectedCommand), nameof(DownloadSelectedCommand))]
    private SessionState _state = SessionState.Disconnected;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private FilePaneViewModel _activePane;

    /// <summary>Where the remote pane starts once connected; null = the server's initial directory.</summary>
    public string? PendingRemotePath { get; set; }

    [RelayCommand]
    public async Task ConnectAsync()
    {
        // A connect request while one is in progress or already established is ignored, so a
        // second click does not open a second connection.
        if (State is SessionState.Connecting or SessionState.Connected)
        {
            return;
        }

        State = SessionState.Connecting;
        StatusMessage = null;
        Remote.ErrorMessage = null;

        // ConfigureAwait(true) keeps the continuation on the UI thread, where the State and pane
        // setters below run.
        var fileSystem = await OpenWithHostKeyPromptAsync().ConfigureAwait(true);
        // On failure, OpenWithHostKeyPromptAsync has already written the reason to StatusMessage,
        // and that reason is copied into the remote pane's error.
        if (fileSystem is null)
        {
            State = SessionState.Failed;
            Remote.ErrorMessage = StatusMessage;
            return;
        }

        _fileSystem = fileSystem;
        Remote.Attach(fileSystem);
        State = SessionState.Connected;
        _logger.LogInformation("Connected to {Name} ({Endpoint}) over {Kind}", Profile.Name, Profile.Endpoint, KindText);

        // The pending path is used only once. A later reconnect starts from the server's initial
        // directory unless someone sets a new path.
        var remotePath = PendingRemotePath;
        PendingRemotePath = null;
        try
        {
            remotePath ??= await fileSystem.GetInitialDirectoryAsync();
        }
        catch (TransportException ex)
        {
            // If the server cannot report its starting directory, the pane opens at the root
            // instead of failing the whole connect.
            remotePath = "/";
            _logger.LogWarning(ex, "Could not read the initial directory for {Name}", Profile.Name);
        }

        // Load the snapshot tree now that the connection works, so Backup history
        // is there the moment the pane is.
        Remote.HistoryAvailable = _history.IsAvailable;
        Remote.HasSecondCopy = _history.HasSecondCopy;
        // Not awaited: the snapshot listing runs alongside the first directory listings, and
        // LoadSnapshotsAsync catches and logs its own restic errors.
        _ = LoadSnapshotsAsync();

        // Both panes list in parallel, and a remote pane already in history mode keeps its
        // snapshot view. The local start folder is the profile's own, else the settings default,
        // else the user profile folder.
        await Task.WhenAll(
            Remote.HistoryMode ? Task.CompletedTask : Remote.NavigateAsync(remotePath),
            Local.NavigateAsync(Profile.InitialLocalPath ?? _settings.Current.DefaultLocalPath
                                 ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
    }

    [RelayCommand]
    public async Task DisconnectAsync()
    {
        // Disconnecting when never connected, or a second time, does nothing.
        if (_fileSystem is null)
        {
            return;
        }

        // The pane is detached first, so it releases the file system before that file system is
        // disposed.
        Remote.Detach();
        await _fileSystem.DisposeAsync().ConfigureAwait(true);
        _fileSystem = null;
        State = SessionState.Disconnected;
        _logger.LogInformation("Disconnected from {Name}", Profile.Name);
    }

    [RelayCommand]
    public async Task ReconnectAsync()
    {
        // DisconnectAsync does nothing when there is no connection, so after a failed connect this
        // behaves as a plain connect; Failed state is not blocked by ConnectAsync's guard.
        await DisconnectAsync().ConfigureAwait(true);
        await ConnectAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// In history mode the right pane shows a read-only snapshot, so uploading the left selection
    /// does nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsConnected))]
    private Task UploadSelectedAsync()
        => Remote.HistoryMode ? Task.CompletedTask : TransferAsync(TransferDirection.Upload, Local.SelectedEntries.Select(e => e.Entry).ToList(), Remote.Path, Profile);

    [RelayCommand(CanExecute = nameof(IsConnected))]
    private Task DownloadSelectedAsync()
        // In history mode the download restores the selection into the local pane's folder.
        => Remote.HistoryMode
            ? RestoreEntriesToAsync(Remote.SelectedEntries, Local.Path)
            : TransferAsync(TransferDirection.Download, Remote.SelectedEntries.Select(e => e.Entry).ToList(), Local.Path, Profile);

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Navigate the remote pane to <paramref name="path"/>, connecting first if needed.</summary>
    public async Task OpenRemotePathAsync(string path)
    {
        // Leaves history mode first, so the path is opened on the live server and not inside a
        // snapshot.
        if (Remote.HistoryMode)
        {
            Remote.HistoryMode = false;
        }

        if (IsConnected)
        {
            await Remote.NavigateAsync(path);
            return;
        }

        // When not connected, the path is stored for ConnectAsync, which navigates there once the
        // connection is up.
        PendingRemotePath = path;
        await ConnectAsync();
    }

    /// <summary>A drag landed on one of this session's panes (same connection).</summary>
    public Task DropAsync(FilePaneViewModel target, string targetDirectory, DragPayload payload)
    {
        // Payload rows are matched back to the remote pane's current entries by full path, so only
        // rows still shown in the snapshot tree are restored.
        if (payload.FromHistory && !target.IsRemote)
        {
            // Drag out of the snapshot tree: the rows carry historical paths, so restore
            // them into the target folder.
            return RestoreEntriesToAsync(
                Remote.Entries.Where(e => payload.Entries.Any(p => p.FullPath == e.FullPath)).ToList(),
                targetDirectory);
        }

        // A drag from the remote pane onto the local pane downloads using the profile carried in
        // the payload. A payload without a profile falls through and is ignored.
        if (payload.FromRemote && !target.IsRemote && payload.Profile is not null)
        {
            return TransferAsync(TransferDirection.Download, payload.Entries, targetDirectory, payload.Profile);
        }

        // Never upload INTO the snapshot tree (read-only).
        if (!payload.FromRemote && target.IsRemote && !target.IsHistory)
        {
            // A local-to-server drop uploads with this tab's own profile.
            return TransferAsync(TransferDirection.Upload, payload.Entries, targetDirectory, Profile);
        }

        // Other drags are ignored.
        return Task.CompletedTask;
    }

    /// <summary>Files dragged in from Explorer.</summary>
    public async Task DropExplorerFilesAsync(FilePaneViewModel target, string targetDirectory,
        IReadOnlyList<string> localPaths)
    {
        // Explorer files are accepted only on the live server pane. Drops on the local pane or on
        // the snapshot tree are ignored.
        if (!target.IsRemote || target.IsHistory)
        {
            return;
        }

        var local = new LocalFileSystem();
        var entries = new List<RemoteEntry>();
        foreach (var path in localPaths)
        {
            // Each path is looked up on this PC one at a time. A path for which StatAsync returns
            // null is left out of the upload.
            var entry = await local.StatAsync(path).ConfigureAwait(true);
            if (entry is not null)
            {
                entries.Add(entry);
            }
        }

        // If every path was left out, the empty list reaches TransferAsync, which returns without
        // queueing anything.
        await TransferAsync(TransferDirection.Upload, entries, targetDirectory, Profile).ConfigureAwait(true);
    }

    public async ValueTask DisposeAsync()
    {
        // Each event subscribed in the constructor is removed before disconnecting, so service
        // events stop reaching a disposed tab.
        _transfers.BatchFinished -= OnBatchFinished;
        _backups.RunFinished -= OnRunFinished;
        _sync.StateChanged -= OnSyncStateChanged;
        _sync.ProfilesChanged -= OnSyncProfilesChanged;
        _sync.FileInFlight -= OnSyncFileInFlight;
        _sync.Activity -= OnSyncActivity;
        _editor.StopWatching(Profile);
        await DisconnectAsync().ConfigureAwait(true);
    }

    // ----- backup history + restore ------------------------------------

    private StagingPathMap Map => _map ??= _history.MapFor(Profile);

    public async Task ToggleHistoryAsync(bool on)
    {
        if (!on)
        {
            // Leaving history mode: the snapshot folder being viewed is mapped back to its live
            // path. If that folder has no live counterpart, the path saved on entry is used
            // instead.
            var historical = Remote.Path;
            Remote.DetachHistory();
            var back = Map.ToLive(historical) ?? _livePathBeforeHistory;
            // When disconnected there is no live folder to show, so the pane is detached instead
            // of navigated.
            if (IsConnected && back is not null)
            {
                await Remote.NavigateAsync(back);
            }
            else if (!IsConnected)
            {
                Remote.Detach();
            }

            return;
        }

        // The live path is saved before anything changes, so SelectSnapshotAsync and the later way
        // back can both use it.
        _livePathBeforeHistory = Remote.Path;
        if (!Remote.HasSnapshots)
        {
            // The tab was opened before any snapshot existed (or while restic was
            // missing): try again now.
            await LoadSnapshotsAsync(refresh: true);
        }

        // The chip already selected takes priority; otherwise the first chip is used, which
        // SwitchHistorySourceAsync also treats as the newest.
        var chip = Remote.SelectedSnapshot ?? Remote.Snapshots.FirstOrDefault();
        // With no chip at all, history mode is switched back off and the pane shows why.
        if (chip is null)
        {
            Remote.ErrorMessage = "No snapshots of this connection yet. Run a backup first.";
            Remote.HistoryMode = false;
            return;
        }

        await SelectSnapshotAsync(chip);
    }

    public async Task SelectSnapshotAsync(SnapshotChipViewModel chip)
    {
        // Once a snapshot is attached the current path is already virtual. Until then it is still
        // live (the checkbox and Ctrl+H switch history mode on first), so the live path saved when
        // history was turned on is mapped into the snapshot tree.
        var livePath = Remote.CurrentIndex is not null ? Remote.Path : _livePathBeforeHistory;
        var wantedVirtual = Remote.CurrentIndex is not null ? livePath : livePath is null ? null : Map.ToVirtual(livePath);
        // IsBusy is cleared in the finally block, so a restic failure still leaves the pane
        // usable.
        Remote.IsBusy = true;
        Remote.ErrorMessage = null;
        try
        {
            // The index is read from whichever repository the source switch selected, either this
            // PC's or the second copy.
            var index = await _history.GetIndexAsync(chip.Snapshot, secondCopy: _secondCopy);
            Remote.AttachHistory(_history.Open(index), chip);
            // Falls back to the snapshot root when there is no wanted folder or when that path is
            // not a directory in this index.
            var start = wantedVirtual is not null && index.IsDirectory(wantedVirtual) ? wantedVirtual : "/";
            // The checkbox and Ctrl+H switch history mode on before the index is attached, so it is
            // normally on already, and the pane is not ready until AttachHistory above.
            if (!Remote.HistoryMode)
            {
                Remote.HistoryMode = true;
            }

            await Remote.NavigateAsync(start);
        }
        catch (ResticException ex)
        {
            // Only ResticException becomes a pane error here. Other exceptions propagate to the
            // caller after IsBusy is reset.
            Remote.ErrorMessage = ex.Message;
            _logger.LogError(ex, "Could not open snapshot {Id}", chip.Snapshot.ShortId);
        }
        finally
        {
            Remote.IsBusy = false;
        }
    }

    public Task RefreshSnapshotsAsync() => LoadSnapshotsAsync(refresh: true);

    /// <summary>
    /// The history tree shows either this PC's repository (“Local copy”) or the
    /// external one (“Second copy”). Switching reloads the chips and opens the
    /// newest snapshot of that source (or says it has none).
    /// </summary>
    public async Task SwitchHistorySourceAsync(bool secondCopy)
    {
        // Choosing the source already shown does nothing, so the chips are not reloaded.
        if (_secondCopy == secondCopy)
        {
            return;
        }

        _secondCopy = secondCopy;
        // The chips are cleared first, so the old source's chips do not stay visible while the new
        // list loads.
        Remote.SetSnapshots([]);
        await LoadSnapshotsAsync(refresh: true);
        // Outside history mode only the chip list changes, and no snapshot is opened.
        if (!Remote.HistoryMode)
        {
            return;
        }

        var newest = Remote.Snapshots.FirstOrDefault();
        if (newest is not null)
        {
            await SelectSnapshotAsync(newest);
        }
        else
        {
            // The index of the previous source is wrong for this one.
            Remote.DetachHistory();
            Remote.ErrorMessage = secondCopy
                ? "No snapshots of this connection in the second copy yet."
                : "No snapshots of this connection yet. Run a backup first.";
        }
    }

    public async Task OpenCopyAsync(FileEntryViewModel entry)
    {
        // Requires an attached snapshot and, when the settings demand it, the correct passphrase.
        var index = Remote.CurrentIndex;
        if (index is null || !await EnsureRestoreAllowedAsync())
        {
            return;
        }

        // Named after the snapshot AND a fresh slice, so two opens of the same file
        // never hand back the previous fetch.
        var folder = Path.Combine(Path.GetTempPath(), "CalvaNix", "view", index.Snapshot.ShortId,
                                  Guid.NewGuid().ToString("N")[..8]);
        // A false result from RunHistoryOperationAsync stops here, and nothing is opened.
        if (!await Remote.RunHistoryOperationAsync($"Fetching {entry.Name}…",
                ct => _restore.RestoreToFolderAsync(index, [entry.FullPath], folder, ct: ct)))
        {
            return;
        }

        // Only a file found at folder plus entry name is opened. For a directory entry File.Exists
        // is false, so nothing is launched.
        var local = Path.Combine(folder, entry.Name);
        if (File.Exists(local))
        {
            // UseShellExecute hands the file to the shell, which opens it with the application
            // associated with its extension.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(local) { UseShellExecute = true });
        }
    }

    /// <summary>Restore the selection, keeping its paths, into a folder you choose (merge).</summary>
    public async Task RestoreToFolderAsync(IReadOnlyList<FileEntryViewModel> entries)
    {
        // A cancelled folder dialog returns null and ends the restore.
        var folder = _dialogs.BrowseForFolder("Restore to folder");
        if (folder is null)
        {
            return;
        }

        await RestoreEntriesToAsync(entries, folder);
    }

    /// <summary>Zip the selection (one entry keeps its name, several take the connection's name).</summary>
    public async Task SaveAsZipAsync(IReadOnlyList<FileEntryViewModel> entries)
    {
        var index = Remote.CurrentIndex;
        if (index is null || entries.Count == 0 || !await EnsureRestoreAllowedAsync())
        {
            return;
        }

        // For example, one entry named logs gives logs-yyyy-MM-dd.zip, with the snapshot's time
        // converted to local time. Several entries use the profile name in place of logs.
        var suggested = (entries.Count == 1 ? entries[0].Name : Profile.Name)
                        + "-" + index.Snapshot.Time.ToLocalTime().ToString("yyyy-MM-dd") + ".zip";
        var zipPath = _dialogs.BrowseForSaveFile("Save as zip", "Zip archives|*.zip", suggested);
        if (zipPath is null)
        {
            return;
        }

        // The lambda stores result, and the status line is written only when the operation
        // reported success and a result was produced.
        RestoreResult? result = null;
        if (await Remote.RunHistoryOperationAsync("Packing…", async ct =>
                result = await _restore.RestoreToZipAsync(
                    index, entries.Select(e => e.FullPath).ToList(), zipPath, Progress(), ct)) && result is not null)
        {
            Remote.SetStatusLine($"Saved {Formatting.Bytes(result.Bytes)} to {zipPath}");
            _logger.LogInformation("Zipped {Count} entr(y/ies) from snapshot {Id} to {Zip}",
                entries.Count, index.Snapshot.ShortId, zipPath);
        }
    }

    /// <summary>Save one file from the snapshot under a name and place you choose.</summary>
    public async Task SaveCopyAsync(FileEntryViewModel entry)
    {
        var index = Remote.CurrentIndex;
        if (index is null || entry.IsDirectory || !await EnsureRestoreAllowedAsync())
        {
            return;
        }

        // Entries ending in .sql get dump filters, including a gzipped variant; every other file
        // gets a single all-files filter.
        var filter = entry.Name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)
            ? "SQL dump|*.sql|Gzip'd SQL dump|*.sql.gz|All files|*.*"
            : "All files|*.*";
        var destination = _dialogs.BrowseForSaveFile("Save a copy", filter, entry.Name);
        if (destination is null)
        {
            return;
        }

        // A .gz name asks for gzip'd output; anything else is saved plain.
        var gzip = destination.EndsWith(".gz", StringComparison.OrdinalIgnoreCase);
        RestoreResult? result = null;
        if (await Remote.RunHistoryOperationAsync($"Saving {entry.Name}…", async ct =>
                result = await _restore.SaveFileAsync(index, entry.FullPath, destination, gzip, ct)) && result is not null)
        {
            Remote.SetStatusLine($"Saved {Formatting.Bytes(result.Bytes)} to {destination}");
            // The local pane is refreshed only when the copy landed in the folder it shows. An
            // empty local path never matches.
            if (Local.Path.Length > 0 && string.Equals(Path.GetDirectoryName(destination), Local.Path,
                    StringComparison.OrdinalIgnoreCase))
            {
                await Local.RefreshAsync();
            }
        }
    }

    /// <summary>
    /// Restore the selection onto the live server: it is fetched from the snapshot
    /// and uploaded into its live folder through the transfer queue. Nothing on the
    /// server is removed.
    /// </summary>
    public async Task RestoreToLiveAsync(IReadOnlyList<FileEntryViewModel> entries)
    {
        var index = Remote.CurrentIndex;
        if (index is null || entries.Count == 0)
        {
            return;
        }

        // Restoring to live needs the live session, because the fetched files are uploaded through
        // the transfer queue with this profile.
        if (!IsConnected)
        {
            await _dialogs.ShowErrorAsync("Not connected", $"Connect to {Profile.Name} first; the restored files are uploaded through the live session.");
            return;
        }

        var paths = entries.Select(e => e.FullPath).ToList();
        // When WholeRootOf returns a path, Measure below counts only that path, and the
        // confirmation changes to "the N files of name".
        var wholeRoot = LiveRestore.WholeRootOf(Map, index, paths);
        var liveDirectory = LiveRestore.LiveDirectoryFor(Map, index, paths);
        // A null live directory means the selection has no place on the server, and the message
        // explains that such entries go to this PC instead.
        if (liveDirectory is null)
        {
            await _dialogs.ShowErrorAsync("No place on the server",
                "Database dumps and the root image are restored to this PC; only site, home and web-root files go back to the server.");
            return;
        }

        // The passphrase is asked for only after a server location is known, so a selection that
        // cannot go live never triggers a prompt.
        if (!await EnsureRestoreAllowedAsync())
        {
            return;
        }

        // Example: two entries holding 3 files give "2 items (3 files, size)". When files is
        // exactly 1 the plural "s" is dropped, and N0 adds thousands separators.
        var (files, bytes) = RestoreService.Measure(index, wholeRoot is { } whole ? [whole] : paths);
        var what = wholeRoot is null
            ? (entries.Count == 1 ? $"'{entries[0].Name}'" : $"{entries.Count} items") + $" ({files:N0} file{(files == 1 ? string.Empty : "s")}, {Formatting.Bytes(bytes)})"
            : $"the {files:N0} file{(files == 1 ? string.Empty : "s")} ({Formatting.Bytes(bytes)}) of {entries[0].Name}";
        // Marked destructive because files on the server with the same names are overwritten.
        if (!await _dialogs.ConfirmAsync("Restore to the live server",
                $"Put {what} from the snapshot of {Remote.SelectedSnapshot?.Label} back onto {Profile.Name} ({Profile.Host}) in {liveDirectory}?",
                confirmText: "Restore to server",
                detail: "Files already there with the same names are overwritten; nothing else on the server is touched. The upload goes through the transfer queue and every file is checked against the snapshot afterwards.",
                destructive: true))
        {
            return;
        }

        LiveRestorePlan? plan = null;
        // The snapshot files are fetched to this PC first. A failed operation or a null plan ends
        // here, before anything is queued.
        if (!await Remote.RunHistoryOperationAsync("Fetching from the snapshot…",
                async ct => plan = await LiveRestore.PrepareAsync(_restore, index, Map, paths, Progress(), ct)) || plan is null)
        {
            return;
        }

        try
        {
            // Overwrite questions are answered Overwrite without asking, because the user already
            // confirmed the replacement above.
            var batch = await _transfers.EnqueueAsync(
                new TransferRequest(Profile, TransferDirection.Upload, plan.LocalEntries, plan.LiveDirectory),
                _ => Task.FromResult(OverwriteDecision.Overwrite));
            // A null batch means nothing was queued, so the plan is cleaned up now because no
            // verification will follow.
            if (batch is null)
            {
                LiveRestore.Cleanup(plan);
                return;
            }

            // Keyed by batch id so OnBatchFinished can tell a live restore's upload from an
            // ordinary transfer of the same connection. A batch that already finished found no
            // plan in OnBatchFinished, so it is taken back out and verified here.
            LiveRestorePlan? finishedEarly = null;
            // The same lock is taken in OnBatchFinished. Whether the batch finished before or
            // after registration, only one of the two paths removes the plan, so it is verified
            // exactly once.
            lock (_liveRestores)
            {
                _liveRestores[batch.Id] = plan;
                if (batch.IsFinished) _liveRestores.Remove(batch.Id, out finishedEarly);
            }

            if (finishedEarly is not null)
            {
                _ = VerifyLiveRestoreAsync(finishedEarly, batch);
            }

            _logger.LogWarning("Restoring {Count} item(s) from snapshot {Id} onto {Name} in {Directory}",
                entries.Count, index.Snapshot.ShortId, Profile.Name, plan.LiveDirectory);
            Remote.SetStatusLine($"Uploading {plan.Restored.Files} file(s) to {plan.LiveDirectory} (see the transfer queue)");
        }
        catch (TransportException ex)
        {
            LiveRestore.Cleanup(plan);
            await _dialogs.ShowErrorAsync("Restore to server", ex);
        }
    }

    /// <summary>
    /// The finished upload of a restore onto the live server: compare the server
    /// with the snapshot entry by entry (size, modification time, hash where the
    /// connection offers one), add nothing, and say what is what. Runs in the
    /// background — the transfer queue already announced the failures it had.
    /// </summary>
    private async Task VerifyLiveRestoreAsync(LiveRestorePlan plan, TransferBatch batch)
    {
        // Counted before verification, so the summary can include uploads the queue already marked
        // as failed.
        var failed = batch.Count(TransferState.Failed);
        try
        {
            try
            {
                LiveRestoreVerification result;
                IRemoteExec? exec = null;
                try
                {
                    // The command channel is optional. If it cannot be opened, exec stays null and
                    // is passed to VerifyAsync as null.
                    try
                    {
                        exec = await _connections.OpenExecAsync(Profile);
                    }
                    catch (TransportException)
                    {
                        exec = null;
                    }

                    // Verification opens its own file-system connection instead of using the tab's
                    // connection, and disposes it when this block ends.
                    await using var verifyFileSystem = await _connections.OpenFileSystemAsync(Profile);
                    result = await LiveRestore.VerifyAsync(plan, exec, verifyFileSystem);
                }
                finally
                {
                    // exec is disposed even when opening the file system or running the
                    // verification throws.
                    if (exec is not null)
                    {
                        await exec.DisposeAsync();
                    }
                }

                foreach (var problem in result.Problems)
                {
                    _logger.LogWarning("Restore onto {Name}: {Problem}", Profile.Name, problem);
                }

                // Example: 10 checked, 9 verified, one problem and no failed uploads gives
                // "Restored to dir: 9 of 10 checked out on the server, 1 problem(s) in the log."
                var line = result.AllGood && failed == 0
                    ? $"Restored {result.Verified:N0} file{(result.Verified == 1 ? string.Empty : "s")} to {plan.LiveDirectory}; every one checked on the server ({result.Method})."
                    : $"Restored to {plan.LiveDirectory}: {result.Verified:N0} of {result.Checked:N0} checked out on the server" +
                      (failed > 0 ? $", {failed} upload(s) failed" : string.Empty) +
                      (result.Problems.Count > 0 ? $", {result.Problems.Count} problem(s) in the log" : string.Empty) + ".";
                _logger.LogInformation("Restore onto {Name} finished: {Line}", Profile.Name, line);
                // This method runs without a UI-thread guarantee, so the status line is set
                // through the dispatcher. When Application.Current is null, nothing is shown.
                Application.Current?.Dispatcher.BeginInvoke(() => Remote.SetStatusLine(line));
            }
            catch (Exception ex) when (ex is TransportException or IOException or InvalidOperationException)
            {
                // Only transport, IO and invalid-operation failures produce this message. Any
                // other exception propagates after the cleanup in the outer finally.
                _logger.LogWarning(ex, "The files restored onto {Name} could not be checked", Profile.Name);
                Application.Current?.Dispatcher.BeginInvoke(() =>
                    Remote.SetStatusLine($"Restored to {plan.LiveDirectory}; the check on the server did not run (see the log)."));
            }
        }
        finally
        {
            // The plan is cleaned up however verification ends, including when it throws.
            LiveRestore.Cleanup(plan);
        }
    }

    public async Task ShowVersionsAsync(FileEntryViewModel entry)
    {
        var index = Remote.CurrentIndex;
        if (index is null || entry.IsDirectory)
        {
            return;
        }

        IReadOnlyList<FileVersion> versions = [];
        if (!await Remote.RunHistoryOperationAsync($"Looking for versions of {entry.Name}…",
                async ct => versions = await _history.FindVersionsAsync(Profile, index, entry.FullPath, ct, secondCopy: _secondCopy)))
        {
            return;
        }

        var chosen = await _dialogs.ShowVersionsAsync(new VersionsViewModel(entry.Name, versions, index.SnapshotId));
        // Cancelling the dialog, or choosing the snapshot already shown, leaves the view
        // unchanged.
        if (chosen is null || chosen == index.SnapshotId)
        {
            return;
        }

        // Open the chosen snapshot at the same folder.
        var chip = Remote.FindChip(chosen);
        // A version whose snapshot has no chip in the current list is not opened.
        if (chip is not null)
        {
            await SelectSnapshotAsync(chip);
        }
    }

    // ----- shared restore implementation ----------------------------------------

    private async Task RestoreEntriesToAsync(IReadOnlyList<FileEntryViewModel> entries, string folder)
    {
        var index = Remote.CurrentIndex;
        // An empty folder string counts as having no destination.
        if (index is null || entries.Count == 0 || string.IsNullOrEmpty(folder) || !await EnsureRestoreAllowedAsync())
        {
            return;
        }

        // Files already in the folder are the only destructive part of a restore,
        // so spell out how many.
        var existing = RestoreService.CountExisting(index, entries.Select(e => e.FullPath).ToList(), folder);
        // Example: one existing file reads "1 file in X already exists and would be replaced by
        // the snapshot's version"; two files switch to "files", "exist" and "versions".
        if (existing > 0 && !await _dialogs.ConfirmAsync("Replace files?",
                $"{existing:N0} file{(existing == 1 ? string.Empty : "s")} in {folder} already exist{(existing == 1 ? "s" : string.Empty)} and would be replaced by the snapshot's version{(existing == 1 ? string.Empty : "s")}.",
                confirmText: "Replace", detail: "The other files are added beside them.", destructive: true))
        {
            return;
        }

        RestoreResult? result = null;
        if (await Remote.RunHistoryOperationAsync("Restoring…", async ct =>
                result = await _restore.RestoreToFolderAsync(
                    index, entries.Select(e => e.FullPath).ToList(), folder, Progress(), ct)) && result is not null)
        {
            // Warnings are counted in the status line and each one is written to the log below.
            var warnings = result.Warnings.Count > 0 ? $" ({result.Warnings.Count} warning(s), see the log)" : string.Empty;
            Remote.SetStatusLine($"Restored {result.Files} file(s), {Formatting.Bytes(result.Bytes)}, to {folder}{warnings}");
            foreach (var warning in result.Warnings)
            {
                _logger.LogWarning("Restore: {Warning}", warning);
            }

            // Refreshes when the local pane shows the restore folder or any path that starts with
            // it; this is a plain string prefix test, ignoring case.
            if (string.Equals(folder, Local.Path, StringComparison.OrdinalIgnoreCase)
                || Local.Path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
            {
                await Local.RefreshAsync();
            }
        }
    }

    /// <summary>
    /// Creates a new reporter for each operation. Each report is posted to the UI thread to update
    /// the remote status line, and reports are dropped when there is no application.
    /// </summary>
    private IProgress<string> Progress() => new InlineProgress<string>(s =>
        Application.Current?.Dispatcher.BeginInvoke(() => Remote.SetStatusLine(s)));

    private async Task<bool> EnsureRestoreAllowedAsync()
    {
        // With the setting off, every restore is allowed without a prompt.
        if (!_settings.Current.RequirePassphraseForRestore)
        {
            return true;
        }

        var typed = await _dialogs.AskPassphraseAsync("Enter the repository passphrase to restore from a snapshot (Settings asks for it on every restore).");
        // A cancelled prompt returns null and stops the restore without showing an error.
        if (typed is null)
        {
            return false;
        }

        if (_history.PassphraseMatches(typed))
        {
            return true;
        }

        await _dialogs.ShowErrorAsync("Passphrase", "That is not the repository passphrase.");
        return false;
    }

    private async Task LoadSnapshotsAsync(bool refresh = false)
    {
        // Without history support the pane is told history is unavailable, and no listing is
        // attempted.
        if (!_history.IsAvailable)
        {
            Remote.HistoryAvailable = false;
            return;
        }

        Remote.SnapshotsLoading = true;
        try
        {
            // refresh is passed straight through; the callers after a backup, a manual refresh or
            // a source switch ask for true.
            var snapshots = (await _history.GetSnapshotsAsync(Profile, refresh, secondCopy: _secondCopy))
                .Select(s => new SnapshotChipViewModel(s))
                .ToList();
            Remote.SetSnapshots(snapshots);
            Remote.HistoryAvailable = true;
            Remote.HasSecondCopy = _history.HasSecondCopy;
        }
        catch (Exception ex) when (ex is ResticException or InvalidOperationException)
        {
            // Listing errors are always logged, but only a pane in history mode shows them; a live
            // pane shows nothing.
            _logger.LogWarning(ex, "Could not list snapshots for {Name}", Profile.Name);
            if (Remote.HistoryMode)
            {
                Remote.ErrorMessage = ex.Message;
            }
        }
        finally
        {
            Remote.SnapshotsLoading = false;
        }
    }

    // ----- backup sync status --------------------------------------------------

    private void OnSyncStateChanged(object? sender, SyncStateChange e) => OnUiThread(UpdateSyncBanner);

    private void OnSyncProfilesChanged(object? sender, EventArgs e) => OnUiThread(UpdateSyncBanner);

    /// <summary>
    /// Marks the live row that matches exactly by full path. In history mode the rows carry
    /// snapshot paths, so nothing is marked.
    /// </summary>
    private void OnSyncFileInFlight(object? sender, SyncFileInFlight e) => OnUiThread(() =>
    {
        if (Remote.HistoryMode)
        {
            return;
        }

        var row = Remote.Entries.FirstOrDefault(r => r.FullPath == e.RemotePath);
        if (row is not null)
        {
            row.StatusText = "Syncing…";
        }
    });

    private void OnSyncActivity(object? sender, SyncActivity e) => OnUiThread(() =>
    {
        // Only pushes, failures and conflicts change a row, and only for a profile the service
        // still returns. The relative path is turned into a remote path for the match.
        if (e.Action is SyncAction.Pushed or SyncAction.Failed or SyncAction.Conflict
            && !Remote.HistoryMode && _sync.Profile(e.ProfileId) is { } profile)
        {
            var remote = profile.RemotePathFor(e.RelativePath);
            var row = Remote.Entries.FirstOrDefault(r => r.FullPath == remote);
            if (row is not null)
            {
                // Failed falls through to the default arm.
                row.StatusText = e.Action switch
                {
                    SyncAction.Pushed => "Synced " + Formatting.Clock(e.At),
                    SyncAction.Conflict => "Sync conflict",
                    _ => "Sync failed",
                };
            }

            // The banner is refreshed only inside this condition, so other sync actions leave it
            // unchanged.
            UpdateSyncBanner();
        }
    });

    private void UpdateSyncBanner()
    {
        var local = Local.Path;
        // The first profile whose local folder contains the local pane's path is used. With an
        // empty path there is no banner.
        _bannerProfile = local.Length == 0 ? null : _sync.Profiles.FirstOrDefault(p => IsUnder(local, p.LocalFolder));
        if (_bannerProfile is null)
        {
            Local.SyncBannerText = null;
            return;
        }

        // The catalog's site name is shown when the site is found; otherwise the profile's remote
        // path is shown.
        var site = _catalog.FindSite(_bannerProfile.SiteId);
        var state = _sync.StateFor(_bannerProfile.SiteId);
        // Off reads "repository not ready" when the profile is enabled but the service still
        // reports it as off.
        var text = state switch
        {
            SiteSyncState.Off => _bannerProfile.Enabled ? "off (repository not ready)" : "off",
            SiteSyncState.InSync => "in sync",
            SiteSyncState.Pending => "changes pending",
            SiteSyncState.Pushing => "pushing…",
            SiteSyncState.Paused => "paused",
            SiteSyncState.Conflict => "conflict, see the Insta sync tab",
            SiteSyncState.Error => "stopped: " + (_sync.ErrorFor(_bannerProfile.SiteId) ?? "error"),
            _ => state.ToString(),
        };
        // Produces, for example, "Insta sync to Shop: in sync · 1,234 pushed", where the count is
        // this profile's pushed total.
        Local.SyncBannerText = $"Insta sync to {site?.Name ?? _bannerProfile.RemotePath}: {text} · {_sync.TotalsFor(_bannerProfile.Id).Pushed:N0} pushed";
        // The button offers Resume only while the site is paused, and Pause in every other state.
        Local.SyncBannerButtonText = state == SiteSyncState.Paused ? "Resume" : "Pause";
    }

    private void ToggleSyncBannerPause()
    {
        if (_bannerProfile is null)
        {
            return;
        }

        // The paused state is read per site id, but pausing and resuming are applied per profile
        // id.
        if (_sync.StateFor(_bannerProfile.SiteId) == SiteSyncState.Paused)
        {
            _sync.ResumeProfile(_bannerProfile.Id);
        }
        else
        {
            _sync.PauseProfile(_bannerProfile.Id);
        }

        // The banner is rebuilt right away instead of waiting for the service to raise an event.
        UpdateSyncBanner();
    }

    private static bool IsUnder(string path, string root)
    {
        try
        {
            // Trailing separators are trimmed so a folder given with or without one compares
            // equal; GetFullPath turns either slash into the platform's separator.
            var folder = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var parent = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Example: C:\Sites\Shop\css is under C:\Sites\Shop, but C:\Sites\Shop2 is not,
            // because the prefix must be followed by a separator.
            return folder.Equals(parent, StringComparison.OrdinalIgnoreCase)
                || folder.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            // A path that GetFullPath rejects is treated as not under the root.
            return false;
        }
    }

    private static void OnUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Runs inline when already on the dispatcher's thread or when there is no application.
        // Otherwise it is queued without waiting.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            _ = dispatcher.BeginInvoke(action);
        }
    }

    /// <summary>
    /// Status column, one pass per pane navigation. Live panes compare against the
    /// newest backup snapshot of this connection; the history tree compares the shown
    /// snapshot against the live server.
    /// </summary>
    private async Task ApplyStatusesAsync(string path)
    {
        // The rows are copied first, so this pass works on the listing as it was when the
        // navigation happened.
        var rows = Remote.Entries.ToList();
        if (rows.Count == 0 || !_history.IsAvailable)
        {
            return;
        }

        try
        {
            if (Remote.HistoryMode)
            {
                // History labels need both the live connection and an attached index; without
                // either, no labels are set.
                if (_fileSystem is null || Remote.CurrentIndex is not { } index)
                {
                    return;
                }

                // A snapshot folder with no live counterpart gets no labels.
                var livePath = Map.ToLive(path);
                if (livePath is null)
                {
                    return;
                }

                IReadOnlyList<RemoteEntry> live;
                try
                {
                    live = await _fileSystem.ListAsync(livePath);
                }
                catch (TransportException)
                {
                    // An unreadable live folder is treated as empty, so each historical row is
                    // compared against no live entry.
                    live = [];
                }

                // Live entries are matched to rows by exact, case-sensitive name.
                var byName = live.ToDictionary(e => e.Name, StringComparer.Ordinal);
                Apply(path, rows, row =>
                {
                    var historical = index.Find(row.FullPath);
                    return historical is null ? string.Empty
                        : LiveVsHistory.Label(LiveVsHistory.ForHistory(historical,
                            byName.GetValueOrDefault(row.Name)));
                });
                return;
            }

            // Each live row's path is mapped into the snapshot tree, and rows outside every mapped
            // root map to null.
            var mapped = rows.ToDictionary(r => r, r => Map.ToVirtual(r.FullPath));
            // When nothing in the folder maps, every label is cleared instead of left over from an
            // earlier pass.
            if (mapped.Values.All(v => v is null))
            {
                Apply(path, rows, _ => string.Empty);
                return;
            }

            if (!Remote.HasSnapshots)
            {
                await LoadSnapshotsAsync();
            }

            // Reads this PC's repository and keeps snapshots tagged with this connection. The
            // first match in the listing order is taken as the newest.
            var newestSnapshot = (await _history.GetSnapshotsAsync(Profile, false, secondCopy: false))
                .FirstOrDefault(s => s.HasTag(SnapshotStage.ConnectionTag(Profile.Id)));
            if (newestSnapshot is not { } newest)
            {
                return;
            }

            // The live status column always compares against the local repository's newest
            // backup snapshot (the connection's tag, not a sync's undo snapshot), whichever source
            // the history tree shows.
            var newestIndex = await _history.GetIndexAsync(newest, secondCopy: false);
            Apply(path, rows, row =>
            {
                var historicalPath = mapped[row];
                // Unmapped rows, and directories above a mapped root, stay blank.
                if (historicalPath is null || row.IsDirectory && Map.IsAboveARoot(row.FullPath))
                {
                    return string.Empty;
                }

                var historical = newestIndex.Find(historicalPath);
                return LiveVsHistory.Label(LiveVsHistory.ForLive(row.Entry, historical));
            });
        }
        catch (ResticException ex)
        {
            _logger.LogWarning(ex, "Status column unavailable for {Path}", path);
        }
    }

    private void Apply(string path, List<FileEntryViewModel> rows, Func<FileEntryViewModel, string> status)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // When called from a worker thread, Apply re-invokes itself on the UI thread and returns.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.BeginInvoke(() => Apply(path, rows, status));
            return;
        }

        // Results for a folder the pane has already left are dropped, so a slow pass cannot label
        // the wrong listing.
        if (!string.Equals(Remote.Path, path, StringComparison.Ordinal))
        {
            return;
        }

        foreach (var row in rows)
        {
            row.StatusText = status(row);
        }
    }

    private void OnRunFinished(object? sender, BackupRunState state)
    {
        // Backups of other connections are ignored.
        if (state.ConnectionId != Profile.Id)
        {
            return;
        }

        _ = Application.Current?.Dispatcher.BeginInvoke(async () =>
        {
            // The tab may have been opened BEFORE the backup created the repository: pick
            // up the now-writable source and re-list the chips.
            Remote.HistoryAvailable = _history.IsAvailable;
            Remote.HasSecondCopy = _history.HasSecondCopy;
            await LoadSnapshotsAsync(refresh: true);
            // The live panes' Status column may be behind the new snapshot.
            if (IsConnected && !Remote.HistoryMode)
            {
                await ApplyStatusesAsync(Remote.Path);
            }
        });
    }

    private async Task TransferAsync(TransferDirection direction, IReadOnlyList<RemoteEntry> sources, string targetDirectory, ConnectionProfile profile)
    {
        // Nothing is queued for an empty source list or a missing target folder.
        if (sources.Count == 0 || string.IsNullOrEmpty(targetDirectory))
        {
            return;
        }

        try
        {
            // When the engine hits an existing file during the transfer, it asks through
            // PromptOverwriteAsync.
            var batch = await _transfers.EnqueueAsync(new TransferRequest(profile, direction, sources, targetDirectory), PromptOverwriteAsync);
            if (batch is not null)
            {
                // The batch's notes are only logged and are not shown to the user.
                foreach (var note in batch.Notes)
                {
                    _logger.LogWarning("{Note}", note);
                }
            }
        }
        catch (TransportException ex)
        {
            // Only TransportException is caught here, and it is shown as a dialog as well as
            // logged.
            _logger.LogError("Transfer could not start: {Message}", ex.Message);
            await _dialogs.ShowErrorAsync("Transfer", ex, "The transfer could not start.");
        }
    }

    private Task<OverwriteDecision> PromptOverwriteAsync(OverwritePrompt prompt)
    {
        // With overwrite confirmation turned off, every conflict is answered Overwrite.
        if (!_settings.Current.ConfirmOverwrite)
        {
            return Task.FromResult(OverwriteDecision.Overwrite);
        }

        // The dialog is opened on the UI thread, and Unwrap hands back the inner task so the
        // caller awaits the user's actual answer.
        return Application.Current.Dispatcher.InvokeAsync(() => _dialogs.AskOverwriteAsync(prompt)).Task.Unwrap();
    }

    private void OnBatchFinished(object? sender, TransferBatch batch)
    {
        // Batches of other connections are ignored, because each tab refreshes only its own panes.
        if (batch.Profile.Id != Profile.Id)
        {
            return;
        }

        // A live restore's upload just finished: compare the server with the
        // snapshot, in the background — the queue already announced the failures
        // and the panes are about to re-list the folder.
        LiveRestorePlan? restored;
        lock (_liveRestores)
        {
            // Removed under the lock shared with RestoreToLiveAsync, so the same plan is never
            // verified twice.
            _liveRestores.Remove(batch.Id, out restored);
        }

        if (restored is not null)
        {
            _ = VerifyLiveRestoreAsync(restored, batch);
        }

        _ = Application.Current?.Dispatcher.BeginInvoke(async () =>
        {
            // Uploads refresh the server pane when it shows a live folder; downloads refresh the
            // local pane.
            if (batch.Direction == TransferDirection.Upload && IsConnected && !Remote.HistoryMode)
            {
                await Remote.RefreshAsync();
            }
            else if (batch.Direction == TransferDirection.Download)
            {
                await Local.RefreshAsync();
            }
        });
    }

    /// <summary>
    /// The live restores that were uploaded onto the server, by their transfer batch:
    /// when the batch has finished, the panel compares the server with the snapshot
    /// entry by entry and says (in the status bar) what made it there.
    /// </summary>
    private readonly Dictionary<Guid, LiveRestorePlan> _liveRestores = new();

    private async Task<IFileSystem?> OpenWithHostKeyPromptAsync()
    {
        // Only a changed host key reaches the prompt; a key the user accepts is
        // pinned and the connect is tried once more.
        const int maxAttempts = 2;
        // On the first attempt a changed host key can be confirmed, pinned and then retried once.
        // On the second attempt the host-key catch no longer applies.
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                return await _connections.OpenFileSystemAsync(Profile);
            }
            catch (HostKeyChangedException ex) when (attempt == 0)
            {
                _logger.LogWarning("Host key changed for {Name}: {Message}", Profile.Name, ex.Message);
                if (!await _dialogs.ConfirmHostKeyChangeAsync(ex))
                {
                    StatusMessage = "Connection refused: the server's key changed and was not trusted.";
                    return null;
                }

                // The new fingerprint is pinned with the current UTC time, and the loop then tries
                // to connect again.
                _hostKeys.Pin(new HostKeyRecord(ex.Host, ex.Port, ex.Algorithm, ex.ActualFingerprint, DateTimeOffset.UtcNow));
                _logger.LogWarning("User re-pinned the key for {Host}:{Port} ({Algorithm})", ex.Host, ex.Port, ex.Algorithm);
            }
            catch (AuthenticationFailedException ex)
            {
                // Authentication and other transport failures end the connect with the reason in
                // StatusMessage, which ConnectAsync copies into the remote pane.
                StatusMessage = ex.Message;
                _logger.LogError("Authentication failed for {Name}: {Message}", Profile.Name, ex.Message);
                return null;
            }
            catch (TransportException ex)
            {
                StatusMessage = ex.Message;
                _logger.LogError(ex, "Could not connect to {Name}", Profile.Name);
                return null;
            }
        }

        StatusMessage = "Connection refused: the server's key changed again.";
        return null;
    }
}
