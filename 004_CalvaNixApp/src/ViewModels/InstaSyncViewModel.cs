using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CalvaNix.Transport.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Sync.Engine;

namespace CalvaNix.App.ViewModels;

/// <summary>
/// The control window's Insta sync pane.
///
/// <para>It owns no watcher: it is a view over <see cref="ISyncService"/>. The service's
/// events may arrive on any thread, so each is handed to the UI thread before the
/// lists are touched.</para>
///
/// <para>The list is capped at <see cref="MaxRows"/>: at a high action rate the bottom
/// rows are recycled rather than the list growing without bound.</para>
/// </summary>
public sealed partial class InstaSyncViewModel : ObservableObject
{
    /// <summary>Cap on <see cref="Items"/>.</summary>
    public const int MaxRows = 500;

    private readonly ISyncService _sync;
    private readonly BackupCatalogStore _catalog;
    private readonly IDialogService _dialogs;
    private readonly Dictionary<Guid, string> _siteNames = new();

    public InstaSyncViewModel(ISyncService sync, BackupCatalogStore catalog, IDialogService dialogs)
    {
        _sync = sync;
        _catalog = catalog;
        _dialogs = dialogs;

        // These handlers hold this view model alive for as long as the service lives; nothing
        // shown unsubscribes them.
        _sync.Activity += (_, a) => OnUiThread(() => Add(a));
        _sync.StateChanged += (_, _) => OnUiThread(Refresh);
        _sync.ConflictsChanged += (_, _) => OnUiThread(RefreshConflicts);
        _sync.ProfilesChanged += (_, _) => OnUiThread(Refresh);
        Refresh();
    }

    public ObservableCollection<SyncActivityViewModel> Items { get; } = new();
    public ObservableCollection<ConflictViewModel> Conflicts { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PauseLabel))]
    private bool _allPaused;
    [ObservableProperty] private string _summary = "Insta sync is off.";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Header))]
    private int _conflictCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Header))]
    private int _runningCount;

    /// <summary>True when there is something for the user to look at.</summary>
    public bool HasItems => Items.Count > 0;

    /// <summary>True when a conflict is waiting on an answer.</summary>
    public bool HasConflicts => Conflicts.Count > 0;

    /// <summary>The pane title; shows the attention count when there is one.</summary>
    public string Header => ConflictCount > 0
        ? $"Insta sync · {ConflictCount} conflict{(ConflictCount == 1 ? "" : "s")}"
        : RunningCount > 0
            ? $"Insta sync · {RunningCount} on"
            : "Insta sync";

    public string PauseLabel => AllPaused ? "Resume all" : "Pause all";

    /// <summary>How many of the listed rows were pushed today.</summary>
    public int PushedToday => Items.Count(i =>
        i.Action == SyncAction.Pushed && i.At.ToLocalTime().Date == DateTime.Today);

    /// <summary>Drop-sweep rows are collected into one row, so they are summed, not counted.</summary>
    public int IgnoredToday => Items
        .Where(i => i.Action == SyncAction.Ignored && i.At.ToLocalTime().Date == DateTime.Today)
        .Sum(i => i.Count);

    [RelayCommand]
    private void TogglePause()
    {
        // The service's own flag decides the direction, not AllPaused here, which may lag until
        // the next Refresh.
        if (_sync.AllPaused) _sync.ResumeAll();
        else _sync.PauseAll();
        Refresh();
    }

    [RelayCommand]
    private Task PushNowAsync() => _sync.PushNowAsync();

    [RelayCommand]
    private void Rescan() => _sync.RescanAll();

    [RelayCommand]
    private void Clear()
    {
        // Clearing Items also zeroes today's pushed and ignored counts, since both are computed
        // from the list.
        Items.Clear();
        OnPropertyChanged(nameof(HasItems));
        Refresh();
    }

    /// <summary>The choice in the list: this side wins.</summary>
    [RelayCommand]
    private void Overwrite(ConflictViewModel? conflict)
    {
        if (conflict is not null) _sync.Resolve(conflict.Conflict, ConflictResolution.Overwrite);
    }

    /// <summary>
    /// Opens the side-by-side dialog for the conflict.
    ///
    /// <para>The dialog diffs two local files, so this first pulls the server's current
    /// copy down to a temp path to be the "theirs" side. The temp copy is deleted
    /// afterwards, and closing the dialog without a choice leaves the conflict open.</para>
    /// </summary>
    [RelayCommand]
    private async Task CompareAsync(ConflictViewModel? conflict)
    {
        if (conflict is null) return;

        var profile = _sync.Profile(conflict.Conflict.ProfileId);
        // With no matching profile there is no local side; localPath stays null and the dialog
        // gets only the server copy.
        string? localPath = profile is null
            ? null
            : Path.Combine(profile.LocalFolder, conflict.Path.Replace('/', Path.DirectorySeparatorChar));

        // A fresh GUID per comparison keeps two open comparisons from sharing a temp file; the
        // original extension is kept so the file type stays recognisable.
        string serverCopy = Path.Combine(Path.GetTempPath(), "CalvaNix", "conflicts",
                                   Guid.NewGuid().ToString("N") + Path.GetExtension(conflict.Path));
        // The conflicts folder may not exist yet on first use.
        Directory.CreateDirectory(Path.GetDirectoryName(serverCopy)!);

        try
        {
            try
            {
                // The server copy must be on disk before the diff model loads, since the dialog
                // compares two local files.
                await _sync.DownloadServerCopyAsync(conflict.Conflict, serverCopy, default);
            }
            catch (Exception e) when (e is TransportException or IOException)
            {
                await _dialogs.ShowErrorAsync("Insta sync", e,
                    "The server's version could not be downloaded.");
                // Returning here still runs the finally block, so the partly written temp file is
                // removed.
                return;
            }

            var model = await ConflictDiffViewModel.LoadAsync(
                conflict.Conflict, conflict.SiteName, localPath, serverCopy, default);

            var choice = await _dialogs.ShowConflictAsync(model);
            // A null choice means the dialog closed without a decision, and the conflict stays
            // open.
            if (choice is ConflictResolution decided)
                _sync.Resolve(conflict.Conflict, decided);
        }
        finally
        {
            // Only an IO fault is expected here. Anything else is a real bug and must
            // not be swallowed as a successful cleanup.
            try { File.Delete(serverCopy); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Resolves the conflict by skipping it.</summary>
    [RelayCommand]
    private void Skip(ConflictViewModel? conflict)
    {
        if (conflict is not null) _sync.Resolve(conflict.Conflict, ConflictResolution.Skip);
    }

    /// <summary>Resolved once per profile and cached.</summary>
    public string SiteNameFor(Guid profileId)
    {
        // A profile's name is looked up once; later renames of the site are not picked up while
        // this view model lives.
        if (_siteNames.TryGetValue(profileId, out var cached)) return cached;
        var profile = _sync.Profile(profileId);
        // Falls back to the remote path when the catalog has no such site, and to "?" when the
        // profile itself is gone.
        string name = profile is not null
            ? _catalog.FindSite(profile.SiteId)?.Name ?? profile.RemotePath
            : "?";
        _siteNames[profileId] = name;
        return name;
    }

    private void Add(SyncActivity activity)
    {
        // Newest first: rows go in at the top, so trimming the bottom drops the oldest.
        Items.Insert(0, new SyncActivityViewModel(activity, SiteNameFor(activity.ProfileId)));

        // Recycle from the bottom rather than growing without bound.
        while (Items.Count > MaxRows) Items.RemoveAt(Items.Count - 1);

        OnPropertyChanged(nameof(HasItems));
        Refresh();
    }

    private void RefreshConflicts()
    {
        var current = _sync.Conflicts;
        // Rebuilt from the service's full list each time rather than patched, so a resolved
        // conflict disappears without tracking which one went.
        Conflicts.Clear();
        foreach (var conflict in current)
            Conflicts.Add(new ConflictViewModel(conflict, SiteNameFor(conflict.ProfileId)));

        ConflictCount = Conflicts.Count;
        OnPropertyChanged(nameof(HasConflicts));
        Refresh();
    }

    private void Refresh()
    {
        AllPaused = _sync.AllPaused;
        RunningCount = _sync.RunningCount;
        int pending = _sync.PendingCount;

        var parts = new List<string>();
        // RunningCount is read from the service just above, so the summary and header agree within
        // one refresh.
        if (RunningCount == 0)
        {
            parts.Add(_sync.Profiles.Count == 0
                ? "Insta sync is off. Right-click a site in the tree and choose Sync settings… to map a local folder to it."
                : "Insta sync is off for every site.");
        }
        else
        {
            parts.Add($"{RunningCount} site{(RunningCount == 1 ? "" : "s")} on"
                      + (AllPaused ? " (paused)" : string.Empty));
            // PushedToday and IgnoredToday only see rows still in Items, so after Clear or once
            // rows are recycled they undercount the day.
            parts.Add($"{PushedToday:N0} pushed today");
            parts.Add($"{IgnoredToday:N0} ignored");
            if (pending > 0) parts.Add($"{pending:N0} pending");
            if (ConflictCount > 0)
                parts.Add($"{ConflictCount:N0} conflict{(ConflictCount == 1 ? "" : "s")} need an answer");
        }
        Summary = string.Join(" · ", parts);
    }

    private static void OnUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Runs inline on the UI thread or when no application exists; otherwise queued with
        // BeginInvoke, so the service thread never waits on the UI.
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
