/*
 * Turns the backup service's events into bindable rows, a header and a summary line for one backup
 * run. Every event handler goes through OnUiThread, so Items and the id index are changed on the
 * dispatcher thread when one is available. RunStarted empties the rows. StateChanged and
 * RunFinished pass a whole BackupRunState snapshot to Apply, which updates known rows by id and
 * inserts new ones. Progress only touches the byte count of a row that already exists, and each
 * BackupItemViewModel turns an item state into display text and decides whether Review is offered.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CalvaNix.Core.Model;
using CalvaNix.Engine.Jobs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CalvaNix.App.ViewModels;

/// <summary>
/// The live view of a run, fed by the backup service's events.
/// </summary>
public sealed partial class BackupsViewModel : ObservableObject
{
    private readonly IBackupService _service;
    /// <summary>
    /// Keyed by item id and filled alongside Items, so Apply and Progress find a row without
    /// scanning the collection.
    /// </summary>
    private readonly Dictionary<string, BackupItemViewModel> _byId = new(StringComparer.Ordinal);
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CancelCommand))] private bool _isRunning;
    [ObservableProperty] private string _header = "Backups";
    [ObservableProperty] private string _summary = "No backup has run in this session.";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenFolderCommand))] private string? _folder;
    /// <summary>
    /// Taken from the last state passed to Apply and handed out with Folder when Review fires.
    /// </summary>
    private Guid _connectionId;

    public ObservableCollection<BackupItemViewModel> Items { get; } = new();

    public BackupsViewModel(IBackupService service)
    {
        _service = service;
        _service.RunStarted += (_, _) => OnUiThread(() =>
        {
            // Both are cleared together so an old id cannot point at a row that is no longer
            // shown.
            Items.Clear();
            _byId.Clear();
            IsRunning = true;
            Folder = _service.CurrentFolder;
        });
        _service.StateChanged += (_, state) => OnUiThread(() => Apply(state));
        _service.Progress += (_, progress) => OnUiThread(() =>
        {
            // Progress for an id that Apply has not added yet is dropped.
            if (_byId.TryGetValue(progress.ItemId, out BackupItemViewModel? row)) row.Bytes = progress.Bytes;
        });
        _service.RunFinished += (_, state) => OnUiThread(() =>
        {
            Apply(state);
            // Set after Apply, so the run shows as stopped even if that final state still reports
            // Running.
            IsRunning = false;
        });
    }

    /// <summary>Asks for the exposed-files result in this connection's folder to be reviewed.</summary>
    public event EventHandler<(Guid ConnectionId, string Folder)>? ReviewRequested;

    [RelayCommand]
    private void Review(BackupItemViewModel? item)
    {
        // Fires only for rows whose CanReview was set by Update, and only once a folder is known.
        if (item is not null && item.CanReview && Folder is not null)
            ReviewRequested?.Invoke(this, (_connectionId, Folder));
    }

    /// <summary>
    /// Derived from Items, so Apply raises its change notice by hand at the end.
    /// </summary>
    public bool HasItems => Items.Count > 0;

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void Cancel() => _service.Cancel();

    [RelayCommand(CanExecute = nameof(CanOpenFolder))]
    private void OpenFolder()
    {
        // Checked again here because the folder can disappear after CanExecute was last evaluated.
        if (Folder is not null && Directory.Exists(Folder))
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Folder}\"") { UseShellExecute = true });
    }

    /// <summary>
    /// Re-evaluated only when Folder changes, through the NotifyCanExecuteChangedFor attribute on
    /// _folder.
    /// </summary>
    private bool CanOpenFolder => Folder is not null && Directory.Exists(Folder);

    internal void Apply(BackupRunState state)
    {
        _connectionId = state.ConnectionId;
        // Rows keep the snapshot's order: an item's index in state.Items is used as its insert
        // position.
        for (int index = 0; index < state.Items.Count; index++)
        {
            BackupItemState item = state.Items[index];
            if (_byId.TryGetValue(item.Id, out BackupItemViewModel? row))
            {
                row.Update(item);
                continue;
            }
            // The callback reads Folder each time it is called, not when the row is created.
            row = new BackupItemViewModel(item)
            {
                ReviewFolderHasReport = () => ExposedFilesReview.HasReport(Folder),
            };
            // Needed because the constructor's own Update ran before ReviewFolderHasReport was
            // set, when CanReview could only come out false.
            row.Update(item);
            _byId[item.Id] = row;
            // The index is clamped to the current count: with 2 rows present and a new item at
            // index 5, it is appended at position 2.
            Items.Insert(Math.Min(index, Items.Count), row);
        }

        int running = state.Count(ItemStatus.Running);
        int queued = state.Count(ItemStatus.Pending);
        int failed = state.Count(ItemStatus.Failed);
        // Warning counts as done alongside Verified; Done (not yet verified), Failed and Pending do not.
        int finished = state.Items.Count(i => i.Status is ItemStatus.Verified or ItemStatus.Warning);
        // Skipped items are left out of the total: with 10 items, 2 skipped, 3 verified and 1
        // warning, the header reads "Backups (4/8)".
        int relevant = state.Items.Count(i => i.Status != ItemStatus.Skipped);

        IsRunning = state.Status == RunStatus.Running;
        Header = IsRunning ? $"Backups ({finished}/{relevant})" : "Backups";

        // Only Running lists live counts, with the failed and reconnect parts added only when they
        // are above zero; the other statuses build on state.Summary().
        Summary = state.Status switch
        {
            RunStatus.Running =>
                $"{state.ConnectionName}: {finished}/{relevant} done, {running} running, {queued} queued"
                + (failed > 0 ? $", {failed} failed" : "")
                + (state.Reconnects > 0 ? $", {state.Reconnects} reconnect(s)" : ""),
            RunStatus.Completed =>
                $"{state.ConnectionName}: {state.Summary()}, all verified, finished {Formatting.LocalTime(state.FinishedAt)}",
            RunStatus.CompletedWithProblems =>
                $"{state.ConnectionName}: {state.Summary()}, {failed} problem(s), finished {Formatting.LocalTime(state.FinishedAt)}",
            RunStatus.Interrupted => $"{state.ConnectionName}: interrupted at {state.Summary()}; Back up now resumes it",
            RunStatus.Cancelled => $"{state.ConnectionName}: cancelled at {state.Summary()}; Back up now resumes it",
            RunStatus.Failed => $"{state.ConnectionName}: failed at {state.Summary()}; see the log",
            _ => $"{state.ConnectionName}: {state.Summary()}",
        };

        OnPropertyChanged(nameof(HasItems));
    }

    private static void OnUiThread(Action action)
    {
        // When there is no WPF application or dispatcher, or the caller is already on its thread,
        // the action runs at once; otherwise it is queued without waiting.
        System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}

public sealed partial class BackupItemViewModel : ObservableObject
{
    public string Id { get; }
    public string Name { get; }
    public string KindText { get; }
    public BackupItemKind Kind { get; }

    /// <summary>True when the connection's newest Exposed files result is an issue report worth reviewing.</summary>
    public Func<bool>? ReviewFolderHasReport { get; set; }
    /// <summary>
    /// Not observable, so changes made in Update raise no property-changed notice.
    /// </summary>
    public string? OutputPath { get; private set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText), nameof(IsActive))]
    private ItemStatus _status;
    [ObservableProperty] private long _bytes;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Details))]
    private string? _verification;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Details))]
    private string? _message;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText))]
    private int _attempts;
    [ObservableProperty] private bool _canReview;

    public BackupItemViewModel(BackupItemState state)
    {
        Id = state.Id;
        Name = state.DisplayName;
        Kind = state.Kind;
        // Any kind not listed falls back to the enum name.
        KindText = state.Kind switch
        {
            BackupItemKind.DatabaseDump => "database",
            BackupItemKind.SqliteBundle => "sqlite",
            BackupItemKind.MariaDbUsers => "users+grants",
            BackupItemKind.PostgresGlobals => "pg globals",
            BackupItemKind.SystemInfo => "system info",
            BackupItemKind.SiteFileCounts or BackupItemKind.ServerFileCount => "file count",
            BackupItemKind.SiteArchive => "site archive",
            BackupItemKind.SiteMirror => "site mirror",
            BackupItemKind.SiteTree => "site files",
            BackupItemKind.HomeExtras => "home extras",
            BackupItemKind.HomeMirror => "home mirror",
            BackupItemKind.RootFileSystem => "root image",
            BackupItemKind.Snapshot => "snapshot",
            BackupItemKind.Retention => "retention",
            BackupItemKind.OffsiteCopy => "offsite copy",
            BackupItemKind.ExposedScan => "exposed files",
            _ => state.Kind.ToString(),
        };
        OutputPath = state.OutputPath;
        Update(state);
    }

    public bool IsActive => Status == ItemStatus.Running;

    /// <summary>
    /// The attempt number appears only from the second try on, for example "running (attempt 2)".
    /// </summary>
    public string StatusText => Status switch
    {
        ItemStatus.Pending => "queued",
        ItemStatus.Running => Attempts > 1 ? $"running (attempt {Attempts})" : "running",
        ItemStatus.Done => "landed",
        ItemStatus.Verified => "verified",
        ItemStatus.Warning => "verified ~",
        ItemStatus.Failed => "problem",
        ItemStatus.Skipped => "skipped",
        _ => Status.ToString(),
    };

    /// <summary>
    /// Joins the non-empty parts with two spaces and gives an empty string when both are empty.
    /// </summary>
    public string Details => string.Join("  ", new[] { Verification, Message }.Where(s => !string.IsNullOrEmpty(s)));

    public void Update(BackupItemState state)
    {
        // Exposed files offers Review only once verified and when its newest result is an issue report.
        CanReview = state.Kind == BackupItemKind.ExposedScan
            && (state.Status is ItemStatus.Verified or ItemStatus.Warning)
            && (ReviewFolderHasReport?.Invoke() ?? false);
        Status = state.Status;
        Attempts = state.Attempts;
        // While running, a zero size keeps the last reported progress.
        if (state.Bytes > 0 || state.Status != ItemStatus.Running) Bytes = state.Bytes;
        Verification = state.Verification?.Summary;
        Message = state.Message;
        OutputPath = state.OutputPath;
    }
}
