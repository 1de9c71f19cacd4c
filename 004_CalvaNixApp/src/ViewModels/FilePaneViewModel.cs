using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CalvaNix.Core.Model;
using CalvaNix.Transport;
using CalvaNix.Transport.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Dispatcher = System.Windows.Threading.Dispatcher;

namespace CalvaNix.App.ViewModels;

/// <summary>
///     Behavior shared by both sides of the two pane browser: the path box, the sortable
///     table, filtering, and every operation either side can perform. What the sides do
///     differ in (where a directory listing comes from, what Enter on a file does, what
///     transferring means) is left to subclasses, so the shared code stays out of
///     <see cref="LocalPaneViewModel" /> and <see cref="RemotePaneViewModel" />.
/// </summary>
public abstract partial class FilePaneViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound per selected entry for the size walk behind the delete confirmation.
    /// </summary>
    private const int CountCap = 5000;

    private readonly IDialogService _dialogs;
    private readonly ILogger _logger;
    private CancellationTokenSource? _navigation;
    /// <summary>
    /// The unfiltered listing; Entries is always rebuilt from it.
    /// </summary>
    private List<FileEntryViewModel> _all = [];

    protected FilePaneViewModel(IDialogService dialogs, ILogger logger)
    {
        _dialogs = dialogs;
        _logger = logger;
    }

    /// <summary>What the shell shows above the pane: "Local" or the profile name.</summary>
    public abstract string Title { get; }

    /// <summary>True on the right hand side, which every operation below targets.</summary>
    public abstract bool IsRemote { get; }

    /// <summary>The transfer button label, "Upload" or "Download".</summary>
    public abstract string OpenFileLabel { get; }

    /// <summary>Where this side lists and changes things, or null before a connection exists.</summary>
    protected abstract IFileSystem? FileSystem { get; }

    /// <summary>The path above <paramref name="path" />, using this side's separator.</summary>
    protected abstract string ParentOf(string path);

    /// <summary>Joins a directory onto an entry name with this side's separator and rules.</summary>
    protected abstract string Combine(string directory, string name);

    /// <summary>True at this side's root (a drive, or "/"), where there is nothing above.</summary>
    protected abstract bool IsAtRoot(string path);

    /// <summary>Raised by <see cref="Activate" />.</summary>
    public event System.EventHandler? Activated;

    /// <summary>Fires with the path a completed navigation landed on.</summary>
    public event System.EventHandler<string>? Navigated;


    [ObservableProperty]
    private ICommand? _transferCommand;


    /// <summary>One click on the path box's sync banner - resume when paused, otherwise pause.</summary>
    public ICommand? SyncBannerCommand { get; set; }

    /// <summary>
    ///     True while a listing or an operation runs; the file commands are re-queried
    ///     whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RenameSelectedCommand), nameof(DeleteSelectedCommand),
        nameof(NewFolderCommand), nameof(ChangePermissionsCommand))]
    private bool _isBusy;


    [ObservableProperty] private string? _errorMessage;

    /// <summary>What an in-flight operation is doing, shown in the toolbar's progress line.</summary>
    [ObservablePropertyAttribute] private string? _operationStatus;

    [ObservableProperty] private string _filter = string.Empty;
    [ObservablePropertyAttribute] private bool _showHidden;
    [ObservablePropertyAttribute] private FileEntryViewModel? _selectedEntry;
    [ObservablePropertyAttribute] private string _sortColumn = "Name";
    [ObservablePropertyAttribute] private bool _sortDescending;

    [ObservableProperty] private string _summary = string.Empty;
    [ObservablePropertyAttribute] private string _syncBannerButtonText = "Pause";

    [ObservableProperty] private string? _syncBannerText;

    /// <summary>What the listing shows after the hidden filter and the name box are applied.</summary>
    public ObservableCollection<FileEntryViewModel> Entries { get; } = [];


    /// <summary>True for a pane showing the database rather than a file system.</summary>
    public virtual bool IsHistory => false;

    /// <summary>Where a drop onto this pane is routed.</summary>
    public IDropHandler? DropHandler { get; set; }

    /// <summary>
    ///     The profile this pane is currently talking to. Null on the local side and
    ///     while remote is unconnected.
    /// </summary>
    public ConnectionProfile? Profile { get; set; }

    /// <summary>
    ///     False when the pane cannot do anything useful, so the shell disables the whole
    ///     action bar rather than each command. The remote side while disconnected and
    ///     before a profile is chosen; local is always wired to something.
    /// </summary>
    public virtual bool IsReady => true;

    public bool HasError => ErrorMessage != null;

    /// <summary>
    ///     Every selected entry. The transfers move all of these and the file operations
    ///     require exactly one - see <see cref="HasSingleSelection" />.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(HasSingleSelection))]
    [NotifyCanExecuteChangedFor(nameof(RenameSelectedCommand), nameof(DeleteSelectedCommand),
        nameof(ChangePermissionsCommand), nameof(CopyPathCommand))]
    private IReadOnlyList<FileEntryViewModel> _selectedEntries = [];

    /// <summary>The button's text, naming the direction of the copy.</summary>
    [ObservableProperty]
    private string _transferLabel = string.Empty;

    public bool HasSelection => SelectedEntries.Count > 0;
    public bool HasSingleSelection => SelectedEntries.Count == 1;
    /// <summary>
    /// Computed from Path and FileSystem, so it is raised by hand after navigating and clearing.
    /// </summary>
    public bool CanGoUp => FileSystem != null && !IsAtRoot(Path);

    [ObservableProperty]
    private string _path = string.Empty;

    [ObservableProperty]
    private string _pathInput = string.Empty;

    protected IDialogService Dialogs => _dialogs;
    protected ILogger Logger => _logger;

    partial void OnSelectedEntriesChanged(IReadOnlyList<FileEntryViewModel> value)
    {
        SelectedEntriesChanged?.Invoke(this, System.EventArgs.Empty);
    }

    partial void OnPathChanged(string value)
    {
        // CanCreate depends on Path being non-empty.
        NewFolderCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsBusyChanged(bool value)
    {
        OnBusyChanged();
    }

    partial void OnErrorMessageChanged(string? value)
    {
        // HasError is derived from ErrorMessage and has no notification of its own.
        OnPropertyChanged(nameof(HasError));
    }

    partial void OnFilterChanged(string value)
    {
        ApplyFilterAndSort();
    }

    partial void OnShowHiddenChanged(bool value)
    {
        ApplyFilterAndSort();
    }

    /// <summary>
    ///     WPF sets DataGrid.SelectedItems through the code behind rather than binding,
    ///     because the DataGrid offers no selection binding of its own.
    /// </summary>
    public void SetSelection(IEnumerable<object> items)
    {
        // Items that are not entries are dropped from the grid's selection.
        SelectedEntries = items.OfType<FileEntryViewModel>().ToList();
    }

    /// <summary>Whether this pane can change permissions, which either side's server has to say.</summary>
    public virtual bool SupportsPermissions => FileSystem?.SupportsPermissions ?? false;

    /// <summary>Raises <see cref="Activated" />.</summary>
    public void Activate()
    {
        Activated?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    ///     Lists <paramref name="path" /> and, only once it is known to work, makes it the
    ///     current one. Navigating does not clear the filter - narrowing with "*.log" and
    ///     drilling in is usually wanted, and Entries refilters the new listing anyway.
    /// </summary>
    [RelayCommand]
    public async Task NavigateAsync(string? path)
    {
        IFileSystem? fileSystem = FileSystem;
        // With no file system or no path there is nothing to list, and busy and error state stay
        // untouched.
        if (fileSystem == null || path == null)
        {
            return;
        }

        // Each navigation cancels the previous one and becomes the owner of _navigation, so the
        // latest call always decides what is shown.
        _navigation?.Cancel();
        CancellationTokenSource cts = new();
        _navigation = cts;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            IReadOnlyList<RemoteEntry> loaded = await fileSystem.ListAsync(path, cts.Token);
            // ListAsync may finish without throwing even though a newer navigation cancelled this
            // one. Without this check, a slow, stale listing would overwrite the newer path and
            // entries.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            // Path and PathInput change only after the listing succeeded, so a failed navigation
            // leaves the previous folder and its entries on screen with the error.
            Path = path;
            PathInput = path;
            _all = loaded.Select(e => new FileEntryViewModel(e)).ToList();
            ApplyFilterAndSort();
            OnPropertyChanged(nameof(CanGoUp));
            // FileSystem may have changed since the last listing, which can change whether
            // permissions are supported.
            OnPropertyChanged(nameof(SupportsPermissions));
            Navigated?.Invoke(this, path);
        }
        catch (OperationCanceledException)
        {
            // A quicker navigation won; its outcome is all that matters.
        }
        catch (TransportException e)
        {
            ErrorMessage = PlainError.Describe(e);
        }
        catch (NotSupportedException e)
        {
            ErrorMessage = PlainError.Describe(e);
        }
        finally
        {
            // Only the navigation still owning _navigation clears IsBusy. An older one finishing
            // late must not mark the pane idle while the newer listing is still loading.
            if (_navigation == cts)
            {
                IsBusy = false;
            }
        }
    }

    [RelayCommand]
    public Task RefreshAsync()
    {
        return NavigateAsync(Path);
    }

    [RelayCommand]
    public Task GoUpAsync()
    {
        // At the root, or with no file system, going up does nothing.
        return CanGoUp ? NavigateAsync(ParentOf(Path)) : Task.CompletedTask;
    }

    [RelayCommand]
    public Task GoToPathInputAsync()
    {
        // Surrounding whitespace from typing or pasting would otherwise become part of the path.
        return NavigateAsync(PathInput.Trim());
    }

    /// <summary>Enter and double click: descend into a folder, do whatever applies to a file.</summary>
    [RelayCommand]
    public async Task OpenAsync(FileEntryViewModel? entry)
    {
        if (entry == null)
        {
            return;
        }

        if (entry.IsNavigable)
        {
            await NavigateAsync(entry.FullPath);
        }
        else
        {
            await OpenFileAsync(entry);
        }
    }

    /// <summary>Runs the transfer this side's button is bound to - upload for local, download for remote.</summary>
    protected abstract Task OpenFileAsync(FileEntryViewModel entry);

    /// <summary>
    ///     Clicking a column heading sorts by it, clicking it again reverses the order.
    ///     Folders always come first, so the direction only affects the two groups below.
    /// </summary>
    [RelayCommand]
    public void SortBy(string? column)
    {
        if (string.IsNullOrEmpty(column))
        {
            return;
        }

        if (SortColumn == column)
        {
            // Clicking the current column flips the direction; a new column always starts
            // ascending.
            SortDescending = !SortDescending;
        }
        else
        {
            SortColumn = column;
            SortDescending = false;
        }

        ApplyFilterAndSort();
    }

    [RelayCommand(CanExecute = nameof(CanRename))]
    private async Task RenameSelectedAsync()
    {
        IFileSystem? fileSystem = FileSystem;
        // SingleOrDefault throws on more than one element; CanRename requiring exactly one
        // selection keeps it from being reached that way.
        FileEntryViewModel? entry = SelectedEntries.SingleOrDefault();
        if (fileSystem == null || entry == null)
        {
            return;
        }

        // Files preselect the name without its extension, folders the whole name. For
        // "report.tar.gz" that is "report.tar", 10 characters.
        int selectLength = entry.IsDirectory ? entry.Name.Length : System.IO.Path.GetFileNameWithoutExtension(entry.Name).Length;
        string? name = await _dialogs.PromptTextAsync("Rename", $"New name for '{entry.Name}':", entry.Name, "Rename",
            typed => EntryNames.Validate(typed, IsRemote), selectLength);
        // Null means the dialog was cancelled; an unchanged name skips a rename that would do
        // nothing.
        if (name == null || name == entry.Name)
        {
            return;
        }

        string target = Combine(Path, name);
        bool done = await RunOperationAsync($"Renaming {entry.Name}…", async ct =>
        {
            await fileSystem.RenameAsync(entry.FullPath, target, false, ct);
            _logger.LogInformation("Renamed {From} to {To}", entry.FullPath, target);
        });
        if (done)
        {
            await RefreshAsync();
            // The refresh rebuilds every row, so the renamed entry has to be found again by its
            // new path.
            SelectByPath(target);
        }
    }

    /// <summary>
    ///     Says how much is in the selection before destroying it, because - unlike a
    ///     delete out of a backup set - this removes the folder's contents as well, and
    ///     for the remote side there is no restore point to fall back on.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanModifySelection))]
    private async Task DeleteSelectedAsync()
    {
        IFileSystem? fileSystem = FileSystem;
        // The selection is copied before the dialog awaits, so a selection change while it is open
        // cannot alter what gets deleted.
        List<RemoteEntry> entries = SelectedEntries.Select(e => e.Entry).ToList();
        if (fileSystem == null || entries.Count == 0)
        {
            return;
        }

        string before = await DescribeAsync(fileSystem, entries);
        string where = IsRemote ? "on the server" : "from this PC";
        bool sure = await _dialogs.ConfirmAsync("Delete",
            entries.Count == 1 ? $"Delete '{entries[0].Name}' {where}?" : $"Delete {entries.Count} items {where}?",
            "Delete",
            before + (IsRemote ? " This cannot be undone; nothing is backed up yet." : " This bypasses the Recycle Bin."),
            true);
        if (!sure)
        {
            return;
        }

        int deleted = 0;

        await RunOperationAsync("Deleting…", async ct =>
        {
            foreach (RemoteEntry entry in entries)
            {
                // deleted only grows once an entry is fully removed, so progress adds the running
                // total to the current entry's counts. If the first entry removed 10 and the
                // second reports 3 of 5, the line reads "Deleting 13 of 15".
                deleted += await FileSystemOperations.DeleteRecursiveAsync(fileSystem, entry,
                    new InlineProgress<DeleteProgress>(p => OnUiThread(() => OperationStatus =
                        $"Deleting {deleted + p.Deleted} of {deleted + p.Total}: {p.CurrentPath}")), ct);
            }

            _logger.LogInformation("Deleted {Count} entries under {Path}", deleted, Path);
        });
        // Refreshes even when the delete failed, because a recursive delete can stop partway and
        // the listing must show what is actually left.
        await RefreshKeepingErrorAsync();
    }

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task NewFolderAsync()
    {
        IFileSystem? fileSystem = FileSystem;
        if (fileSystem == null)
        {
            return;
        }

        string? name = await _dialogs.PromptTextAsync("New folder", "Folder name:", "New folder", "Create",
            n => EntryNames.Validate(n, IsRemote), -1);
        if (name == null)
        {
            return;
        }

        string target = Combine(Path, name);
        bool done = await RunOperationAsync("Creating folder…", async ct =>
        {
            await fileSystem.CreateDirectoryAsync(target, ct);
            _logger.LogInformation("Created folder {Path}", target);
        });
        if (done)
        {
            await RefreshAsync();
            SelectByPath(target);
        }
    }

    /// <summary>
    ///     Sets the selection's mode bits outright, which is what a chmod dialog means.
    ///     Folders are not recursed into; a multi-selection covers several entries instead.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChangePermissions))]
    private async Task ChangePermissionsAsync()
    {
        IFileSystem? fileSystem = FileSystem;
        // Copied before the dialog for the same reason as in delete; only the first entry's mode
        // seeds the dialog, with 420 when it reports none.
        List<RemoteEntry> entries = SelectedEntries.Select(e => e.Entry).ToList();
        if (fileSystem == null || entries.Count == 0)
        {
            return;
        }

        string caption = entries.Count == 1 ? entries[0].FullPath : $"{entries.Count} selected entries in {Path}";

        // One octal value for the whole run: a posix mode is an absolute setting, so each
        // entry gets the same bits rather than its own relative toggle set.
        int? mode = await _dialogs.AskPermissionsAsync(caption, entries[0].Mode ?? 420);
        if (mode == null)
        {
            return;
        }

        await RunOperationAsync("Changing permissions…", async ct =>
        {
            foreach (RemoteEntry entry in entries)
            {
                await fileSystem.SetPermissionsAsync(entry.FullPath, mode.Value, ct);
            }

            _logger.LogInformation("Set mode {Mode} on {Count} entries under {Path}", PosixMode.ToOctalString(mode.Value),
                entries.Count, Path);
        });
        await RefreshKeepingErrorAsync();
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void CopyPath()
    {
        // One full path per line, in selection order.
        string text = string.Join(Environment.NewLine, SelectedEntries.Select(e => e.FullPath));

        try
        {
            // The clipboard can be held open by another process; the copy is then dropped and only
            // logged.
            Clipboard.SetText(text);
        }
        catch (COMException e)
        {
            _logger.LogWarning("Clipboard unavailable: {Message}", e.Message);
        }
    }

    /// <summary>Drops the current listing, for when a connect attempt fails and the old one is gone with it.</summary>
    protected void Clear()
    {
        // Clears the unfiltered listing too, so a later filter or sort change cannot bring old
        // rows back.
        _all = [];
        Entries.Clear();
        Path = string.Empty;
        PathInput = string.Empty;
        Summary = string.Empty;
        OnPropertyChanged(nameof(CanGoUp));
    }

    /// <summary>
    ///     Runs one user initiated operation: <see cref="IsBusy" /> is set for as long as
    ///     it runs, and a failure lands in <see cref="ErrorMessage" /> rather than escaping
    ///     the command. Returns whether it completed, so a caller with a follow up (select
    ///     the new name, say) does not have to look at the result.
    /// </summary>
    protected async Task<bool> RunOperationAsync(string status, Func<CancellationToken, Task> operation)
    {
        // The previous error is cleared up front so it is not shown against this operation's
        // outcome.
        IsBusy = true;
        ErrorMessage = null;
        OperationStatus = status;

        try
        {
            // No token reaches the operation, so a cancellation exception here only comes from the
            // operation itself.
            await operation(CancellationToken.None);
            return true;
        }
        catch (TransportException e)
        {
            ErrorMessage = PlainError.Describe(e);
            _logger.LogError("Operation failed in {Path}: {Message}", Path, e.Message);
        }
        catch (NotSupportedException e)
        {
            ErrorMessage = PlainError.Describe(e);
        }
        catch (OperationCanceledException)
        {
            // The status field stays honest: a cancellation says nothing about what is in the folder.
        }
        finally
        {
            // Runs for exceptions not caught above too, which still escape, so the pane is never
            // left busy.
            OperationStatus = null;
            IsBusy = false;
        }

        return false;
    }

    /// <summary>
    ///     Refreshes the listing after an operation without losing the operation's error,
    ///     which the refresh clears on its way in. If the refresh fails itself, its own
    ///     error is the one shown.
    /// </summary>
    private async Task RefreshKeepingErrorAsync()
    {
        string? error = ErrorMessage;
        await RefreshAsync();
        // ??= keeps the refresh's own error if it set one; otherwise the operation's error,
        // cleared by the refresh, is put back.
        ErrorMessage ??= error;
    }

    private bool CanRename => !IsBusy && HasSingleSelection && IsReady && !IsHistory;
    private bool CanModifySelection => !IsBusy && HasSelection && IsReady && !IsHistory;
    private bool CanCreate => !IsBusy && IsReady && Path.Length > 0 && !IsHistory;
    private bool CanChangePermissions => !IsBusy && HasSelection && IsReady && SupportsPermissions && !IsHistory;

    /// <summary>How much a selection holds, in the words the delete confirmation uses.</summary>
    private async Task<string> DescribeAsync(IFileSystem fileSystem, IReadOnlyList<RemoteEntry> entries)
    {
        try
        {
            int files = 0, directories = 0;
            long bytes = 0;
            bool truncated = false;
            foreach (RemoteEntry entry in entries)
            {
                // CountCap applies per selected entry and the counts are summed, so several capped
                // folders can report more than CountCap files in total. Any truncation prefixes
                // "more than".
                TreeCount counted = await FileSystemOperations.CountAsync(fileSystem, entry, CountCap, CancellationToken.None);
                files += counted.Files;
                directories += counted.Directories;
                bytes += counted.Bytes;
                truncated |= counted.Truncated;
            }

            string prefix = truncated ? "more than " : string.Empty;

            // With folders involved the sentence names them; plain files are only counted.
            return directories > 0
                ? $"That is {prefix}{files} files in {directories} folders, {Formatting.Bytes(bytes)}."
                : $"{prefix}{files} file(s), {Formatting.Bytes(bytes)}.";
        }
        catch (TransportException)
        {
            // Counting failures still let the confirmation appear; only transport errors are
            // absorbed here.
            return "The contents could not be counted.";
        }
    }

    /// <summary>Marks the row that names <paramref name="path" /> after a refresh re-creates it.</summary>
    private void SelectByPath(string path)
    {
        // Remote paths compare case-sensitively, local ones ignoring case, matching how each side
        // treats names.
        SelectedEntry = Entries.FirstOrDefault(e => string.Equals(e.FullPath, path, IsRemote ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    ///     Marshals to the UI thread. The per file progress reports land on a worker
    ///     thread, and the status they set is bound to the view.
    /// </summary>
    private static void OnUiThread(Action action)
    {
        // Without an application dispatcher, or already on the UI thread, the action runs inline.
        // Otherwise it is queued without waiting, so the worker reporting progress is not blocked.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action);
        }
    }

    /// <summary>
    ///     Hook for subclasses to re-evaluate commands that gate more than
    ///     <see cref="IsBusy" />, since the partial method that does this is
    ///     generated on the declaring type.
    /// </summary>
    protected virtual void OnBusyChanged()
    {
    }

    /// <summary>Fires whenever <see cref="SelectedEntries" /> changes.</summary>
    public event System.EventHandler? SelectedEntriesChanged;

    /// <summary>Puts a whole listing in place and shows it filtered and sorted.</summary>
    protected void ReplaceEntries(IReadOnlyList<RemoteEntry> entries)
    {
        // Leaves Path alone; callers set it themselves.
        _all = entries.Select(e => new FileEntryViewModel(e)).ToList();
        ApplyFilterAndSort();
    }

    /// <summary>Rebuilds <see cref="Entries" /> from the listing, keeping the wanted order.</summary>
    private void ApplyFilterAndSort()
    {
        IEnumerable<FileEntryViewModel> shown = _all;

        if (!ShowHidden)
        {
            shown = shown.Where(e => !e.Hidden);
        }

        if (!string.IsNullOrWhiteSpace(Filter))
        {
            // The trimmed filter is a plain case-insensitive substring match on the name, not a
            // pattern.
            string wanted = Filter.Trim();
            shown = shown.Where(e => e.Name.Contains(wanted, StringComparison.OrdinalIgnoreCase));
        }

        // Folders (true) sort ahead of files in every column and direction; the chosen column only
        // orders within each group.
        IOrderedEnumerable<FileEntryViewModel> ordered = shown.OrderByDescending(e => e.IsDirectory);

        IOrderedEnumerable<FileEntryViewModel> sorted = SortColumn switch
        {
            "Size" => SortDescending
                ? ordered.ThenByDescending(e => e.SortSize)
                    .ThenBy(e => e.Name, System.StringComparer.OrdinalIgnoreCase)
                : ordered.ThenBy(e => e.SortSize)
                    .ThenBy(e => e.Name, System.StringComparer.OrdinalIgnoreCase),

            "Modified" => SortDescending
                ? ordered.ThenByDescending(e => e.Entry.Modified)
                    .ThenBy(e => e.Name, System.StringComparer.OrdinalIgnoreCase)
                : ordered.ThenBy(e => e.Entry.Modified)
                    .ThenBy(e => e.Name, System.StringComparer.OrdinalIgnoreCase),

            "Status" => SortDescending
                ? ordered.ThenByDescending(e => e.StatusText, System.StringComparer.OrdinalIgnoreCase)
                    .ThenBy(e => e.Name, System.StringComparer.OrdinalIgnoreCase)
                : ordered.ThenBy(e => e.StatusText, System.StringComparer.OrdinalIgnoreCase)
                    .ThenBy(e => e.Name, System.StringComparer.OrdinalIgnoreCase),

            _ => SortDescending
                ? ordered.ThenByDescending(e => e.Name, System.StringComparer.OrdinalIgnoreCase)
                : ordered.ThenBy(e => e.Name, System.StringComparer.OrdinalIgnoreCase)
        };

        // Clearing Entries drops the grid's selection, so the selected row is found again by path
        // afterwards. It becomes null if the filter now hides it.
        string? selected = SelectedEntry?.FullPath;
        Entries.Clear();
        foreach (FileEntryViewModel entry in sorted)
        {
            Entries.Add(entry);
        }

        SelectedEntry = selected == null
            ? null
            : Entries.FirstOrDefault(e => e.FullPath == selected);

        // The counts come from the whole listing, not the filtered view. The hidden count is added
        // only while hidden entries are excluded.
        int directories = _all.Count(e => e.IsDirectory);
        int files = _all.Count - directories;
        Summary = $"{directories} folders, {files} files" +
                  (ShowHidden ? string.Empty : $", {_all.Count(e => e.Hidden)} hidden");
    }
}
