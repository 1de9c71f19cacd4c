using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CalvaNix.App.Services.Scheduling;
using CalvaNix.App.Services.Tray;
using CalvaNix.App.Themes;
using CalvaNix.App.Wizard;
using CalvaNix.Core.Licensing;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Core.Update;
using CalvaNix.Storage.Offsite;
using CalvaNix.Transport.Cloud;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CalvaNix.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly Func<ConnectionProfile, SessionViewModel> _sessionFactory;
    private readonly SettingsStore _settings;
    private readonly IDialogService _dialogs;
    private readonly IBackupService _backups;
    private readonly ISyncService _sync;
    private readonly SchedulerService _scheduler;
    private readonly TrayService _tray;
    private readonly ExposedFilesReview _review;
    private readonly BackupCatalogStore _catalog;
    private readonly SetupStateReader _setup;
    private readonly ProfileStore _profiles;
    private readonly RunOutcomeStore _outcomes;
    private readonly UpdateCheckService _updates;
    private readonly ILicenseService _license;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowTitle), nameof(HasActiveSession))]
    private SessionViewModel? _activeSession;

    [ObservableProperty]
    private bool _showHiddenFiles;

    private bool _setupBannerDismissed;

    [ObservableProperty]
    private bool _noticeVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoticeDismissText))]
    private string? _noticeButton;

    [ObservableProperty]
    private string _noticeText = string.Empty;

    private Action? _noticeAction;
    private Action? _noticeDismiss;

    private readonly Queue<(string Text, string? Button, Action? Action, Action? OnDismiss)> _pendingNotices = new();

    [ObservableProperty]
    private int _bottomTabIndex;

    [ObservableProperty]
    private bool _setupBannerVisible;

    [ObservableProperty]
    private string _setupBannerText = string.Empty;

    [ObservableProperty]
    private string _setupBannerButton = "Start";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SyncPillText), nameof(SyncPillTooltip), nameof(CanToggleSync))]
    private SiteSyncState _syncPillState;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SyncPillTooltip), nameof(CanToggleSync))]
    private Site? _syncTargetSite;

    private ConnectionProfile? _syncTargetConnection;

    private (string Folder, DateTimeOffset At, string Words)? _secondCopyWords;

    public ObservableCollection<SessionViewModel> Sessions { get; } = new();

    /// <param name="review">Reviews exposed files from a restore point.</param>
    public MainViewModel(
        SitesTreeViewModel sites,
        StatusBarViewModel statusBar,
        LogViewModel log,
        TransferQueueViewModel transferQueue,
        BackupsViewModel backups,
        InstaSyncViewModel instaSync,
        IBackupService backupService,
        ISyncService sync,
        SchedulerService scheduler,
        TrayService tray,
        ExposedFilesReview review,
        BackupCatalogStore catalog,
        SettingsStore settings,
        IDialogService dialogs,
        SetupStateReader setup,
        ProfileStore profiles,
        RunOutcomeStore outcomes,
        UpdateCheckService updates,
        ILicenseService license,
        Func<ConnectionProfile, SessionViewModel> sessionFactory)
    {
        Sites = sites;
        StatusBar = statusBar;
        Log = log;
        TransferQueue = transferQueue;
        Backups = backups;
        InstaSync = instaSync;
        _backups = backupService;
        _sync = sync;
        _scheduler = scheduler;
        _tray = tray;
        _review = review;
        _catalog = catalog;

        // A review asked for from the Backups tab opens here.
        Backups.ReviewRequested += async (_, e) => await _review.OpenAsync(e.ConnectionId, e.Folder);

        _settings = settings;
        _dialogs = dialogs;
        _setup = setup;
        _profiles = profiles;
        _outcomes = outcomes;
        _updates = updates;
        // The check can complete after the window is up, on a pool thread:
        // marshal onto the Dispatcher before touching the view model.
        _updates.Available += (_, info) => OnUiThread(() => ShowUpdateNotice(info));
        _license = license;
        // A key entered from the menu repaints the state at once.
        _license.Changed += (_, _) => OnUiThread(UpdateLicenseStatus);
        // Each profile's session is made by the factory.
        _sessionFactory = sessionFactory;
        _showHiddenFiles = settings.Current.ShowHiddenFiles;

        Sites.ConnectRequested += async (_, request) => await OpenSessionAsync(request);
        // A back-up or discovery started before the window is up marshals onto the UI thread.
        _backups.StateChanged += (_, state) => OnUiThread(() => UpdateBackupStatus(state));
        _backups.RunFinished += (_, state) => OnUiThread(() => UpdateBackupStatus(state));
        // The schedule changes: the next back-up time follows it, so it is re-worked
        // against the current state.
        _scheduler.Changed += (_, _) => OnUiThread(() => UpdateBackupStatus(_backups.CurrentState));
        UpdateBackupStatus(null);
        // The Insta sync pill follows whichever node is selected.
        Sites.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SitesTreeViewModel.SelectedNode)) UpdateSyncPill();
        };
        // Toggles and pause-alls arrive from the background service and the Backups
        // tab as well as the pill.
        _sync.StateChanged += (_, _) => OnUiThread(UpdateSyncPill);
        _sync.ProfilesChanged += (_, _) => OnUiThread(UpdateSyncPill);
        _catalog.Changed += (_, _) => OnUiThread(UpdateSyncPill);
        UpdateSyncPill();

        _catalog.Changed += (_, _) => OnUiThread(RefreshSetupBanner);
        RefreshSetupBanner();

        _catalog.Changed += (_, _) => OnUiThread(UpdateLicenseStatus);
        UpdateLicenseStatus();
        ShowLicenseNoticeOnce();

        // A notice already found this launch waits no longer than the window takes to appear.
        if (updates.Pending is { } pendingUpdate) ShowUpdateNotice(pendingUpdate);
    }

    // --- One notice line in the tree column header -------------------------

    /// <summary>The X's words: "OK", or "Not now" beside a button.</summary>
    public string NoticeDismissText => NoticeButton is null ? "OK" : "Not now";

    /// <summary>
    /// Shows <paramref name="text"/> in the notice strip. Several can arrive at once
    /// (a licence notice found at start-up and an update banner delivered by the check,
    /// which may finish after the window is up); they show one at a time, in the order
    /// they arrived.
    /// </summary>
    /// <param name="button">Null leaves the one word to dismiss the notice.</param>
    /// <param name="action">What the button does. It runs first, then the next notice shows.</param>
    /// <param name="onDismiss">Run when the notice is dismissed with the X.</param>
    public void ShowNotice(string text, string? button = null, Action? action = null, Action? onDismiss = null)
    {
        // A notice already on screen keeps it; later ones wait in arrival order and are shown by
        // NextNotice, so none overwrites the visible text or its actions.
        if (NoticeVisible)
        {
            _pendingNotices.Enqueue((text, button, action, onDismiss));
            return;
        }
        NoticeText = text;
        NoticeButton = button;
        _noticeAction = action;
        _noticeDismiss = onDismiss;
        NoticeVisible = true;
    }

    [RelayCommand]
    private void NoticeAction()
    {
        // The button's action runs before the strip moves on, so an action that itself calls
        // ShowNotice is queued behind any notices already waiting.
        _noticeAction?.Invoke();
        NextNotice();
    }

    /// <summary>The X: closes the notice and shows the next one waiting.</summary>
    [RelayCommand]
    private void DismissNotice()
    {
        // Only the X runs the dismiss callback; the button path never does, so an update taken
        // with Download is not recorded as dismissed.
        _noticeDismiss?.Invoke();
        NextNotice();
    }

    /// <summary>
    /// Clears the strip and its actions before the next waiting notice is shown; ShowNotice sees
    /// NoticeVisible false and shows it at once instead of queuing it again.
    /// </summary>
    private void NextNotice()
    {
        // NoticeVisible is cleared first: ShowNotice queues anything that arrives while it is
        // still true.
        NoticeVisible = false;
        _noticeAction = null;
        _noticeDismiss = null;
        if (_pendingNotices.TryDequeue(out var next))
            ShowNotice(next.Text, next.Button, next.Action, next.OnDismiss);
    }

    /// <summary>
    /// The arrival of an update notice - shown from the check's event and again at
    /// launch, so the order does not matter. The actions: Download goes to the
    /// version's own download page, Renew to the pricing page.
    /// </summary>
    private void ShowUpdateNotice(UpdateInfo info)
    {
        // Both branches use the same banner text and record a dismissal the same way; only the
        // button and where it leads differ, by whether the update is covered.
        if (_updates.Covers(info))
        {
            ShowNotice(_updates.BannerFor(info), "Download",
                action: () => Browser.Open(info.Url),
                onDismiss: () => _updates.Dismiss(info));
            return;
        }
        ShowNotice(_updates.BannerFor(info), "Renew",
            action: () => Browser.Open("https://vendor.example/#pricing"),
            onDismiss: () => _updates.Dismiss(info));
    }

    // --- Status bar: sync pill ---------------------------------------------

    /// <summary>The Insta sync engines, for the status-bar pill and the Backups tab.</summary>
    public InstaSyncViewModel InstaSync { get; }

    /// <summary>The one word on the pill.</summary>
    public string SyncPillText => SyncBadge.TextFor(SyncPillState);

    /// <summary>The pill's tooltip: the site and its state in words, and what clicking does.</summary>
    public string SyncPillTooltip
    {
        get
        {
            if (SyncTargetSite is null)
                return "Insta sync: select a site in the tree (run Discover sites first) to turn it on or off";
            var detail = SyncBadge.TooltipFor(SyncPillState, _sync.ErrorFor(SyncTargetSite.Id),
                _sync.ProfileForSite(SyncTargetSite.Id));
            return $"{SyncTargetSite.Name}: {detail}\nClick to turn Insta sync on or off";
        }
    }

    /// <summary>Without a site and its connection the pill has nothing to act on.</summary>
    public bool CanToggleSync => SyncTargetSite is not null && _syncTargetConnection is not null;

    /// <summary>Turns the target site's background sync on, or off.</summary>
    [RelayCommand(CanExecute = nameof(CanToggleSync))]
    private async Task ToggleSyncAsync()
    {
        // The command can still be invoked after the target changed; re-checking both here guards
        // against a null site or connection reaching the sync service.
        if (SyncTargetSite is not { } site || _syncTargetConnection is not { } connection) return;
        await _sync.ToggleAsync(connection, site);
        UpdateSyncPill();
    }

    /// <summary>Stops every site's sync, or starts them all again.</summary>
    [RelayCommand]
    private void PauseSync()
    {
        if (_sync.AllPaused) _sync.ResumeAll(); else _sync.PauseAll();
        UpdateSyncPill();
    }

    /// <summary>
    /// Works out which site the pill is for and what it is doing.
    /// </summary>
    private void UpdateSyncPill()
    {
        var (connection, site) = ResolveSyncTarget();
        _syncTargetConnection = connection;
        SyncTargetSite = site;
        SyncPillState = site is null
            ? SiteSyncState.Off
            : _sync.StateFor(site.Id);
        // SyncTargetSite raises CanToggleSync, but the command's enabled state is only re-read
        // when told, so this keeps the pill's clickability in step with the new target.
        ToggleSyncCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Names the site the pill is for, and the profile to connect it with. The
    /// selected node first, then the tab showing this.
    /// </summary>
    private (ConnectionProfile? Connection, Site? Site) ResolveSyncTarget()
    {
        // A selected site shortcut wins over any open tab, so clicking a site in the tree always
        // aims the pill at that site.
        if (Sites.SelectedNode is ShortcutNodeViewModel { Site: { } selectedSite } selected)
            return (selected.Parent.Profile, selectedSite);

        // The tab showing this: the active session is the site being looked at.
        if (ActiveSession is { } session)
        {
            IReadOnlyList<Site> sites = _catalog.SitesFor(session.Profile.Id);
            var remotePath = session.Remote.Path;
            var owned = _sync.Profiles.Where(p => p.ConnectionId == session.Profile.Id)
                .Select(p => (Profile: p, Site: sites.FirstOrDefault(s => s.Id == p.SiteId)))
                .Where(x => x.Site is not null).ToList();

            // A match works either way: the tab is somewhere under the synced folder, or the tab
            // shows a parent of it. An empty remote path matches nothing, since every string
            // starts with the empty string.
            var inTab = owned.FirstOrDefault(x => remotePath.Length > 0
                && (remotePath.StartsWith(x.Profile.RemotePath, StringComparison.Ordinal)
                    || x.Profile.RemotePath.StartsWith(remotePath, StringComparison.Ordinal)));
            if (inTab.Site is not null) return (session.Profile, inTab.Site);

            // With no path match, the connection's first sync profile whose site is still in the
            // catalog stands in.
            if (owned.Count > 0) return (session.Profile, owned[0].Site);

            // A discovered site with no sync set up yet: the one under the remote path,
            // or the connection's only site.
            var fromCatalog = sites.FirstOrDefault(s =>
                remotePath.Length > 0 && remotePath.StartsWith(s.RootPath, StringComparison.Ordinal))
                ?? (sites.Count == 1 ? sites[0] : null);
            // Sites with no sync profile are the last resort for an open tab; several sites and no
            // path match leave the pill to the tree selection below.
            if (fromCatalog is not null) return (session.Profile, fromCatalog);
        }

        // Nothing connected: a selected connection with one discovered site speaks for it.
        if (Sites.SelectedConnection is { } connectionNode)
        {
            var sites = _catalog.SitesFor(connectionNode.Profile.Id);
            // Only a connection with exactly one discovered site names it; with two or more the
            // choice would be a guess, so the pill stays unset.
            if (sites is { Count: 1 }) return (connectionNode.Profile, sites[0]);
        }
        return (null, null);
    }

    public SitesTreeViewModel Sites { get; }

    public StatusBarViewModel StatusBar { get; }

    public LogViewModel Log { get; }

    public TransferQueueViewModel TransferQueue { get; }

    public BackupsViewModel Backups { get; }

    // --- Main menu: Backup and Help --------------------------------------

    /// <summary>The tree selection if a profile is selected; otherwise the profile on the tab in front.</summary>
    public ConnectionProfile? TargetProfile =>
        Sites.SelectedConnection?.Profile ?? ActiveSession?.Profile;

    /// <summary>Backs up the selected site now (Backup → Back up now).</summary>
    [RelayCommand]
    private async Task BackUpNowAsync()
    {
        if (TargetProfile is not { } profile)
        {
            await _dialogs.ShowErrorAsync("Nothing selected", "Pick a site or server in the tree first.");
            return;
        }
        await _backups.BackUpAsync(profile);
    }

    /// <summary>Names the managed directories under the selected site (Backup → Discover sites).</summary>
    [RelayCommand]
    private async Task DiscoverAsync()
    {
        if (TargetProfile is not { } profile)
        {
            await _dialogs.ShowErrorAsync("Nothing selected", "Pick a site or server in the tree first.");
            return;
        }
        await _backups.DiscoverAsync(profile);
    }

    /// <summary>Backup → Set up repository: needs a backup folder chosen first, then
    /// opens the repository setup window.</summary>
    [RelayCommand]
    private async Task SetUpRepositoryAsync()
    {
        if (_settings.Current.BackupRoot is null)
        {
            await _dialogs.ShowErrorAsync(
                "Choose a backup folder first",
                "Open Settings, Backups, and pick the folder on this PC that holds your backups. The key and the recovery sheet are made inside it.");
            return;
        }
        await _dialogs.ShowRepositorySetupAsync();
        UpdateBackupStatus(_backups.CurrentState);
    }

    // --- The Open Backup Folder button -----------------------------------

    /// <summary>Opens the current run's folder in Explorer, else the backup root.</summary>
    [RelayCommand]
    private void OpenBackupFolder()
    {
        var folder = _backups.CurrentFolder ?? _settings.Current.BackupRoot;
        if (folder is not null && Directory.Exists(folder))
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
    }

    // --- The status bar ----------------------------------------------------

    /// <summary>
    /// The second copy's words for the status bar, worked out from the sync folder
    /// that owns the offsite folder. The words for the same folder are reused for a
    /// minute.
    /// </summary>
    private string SecondCopyWords()
    {
        var folder = _settings.Current.OffsiteFolder;
        if (folder is null) return "handed to the sync folder";
        var now = DateTimeOffset.UtcNow;
        // Inspecting the folder's sync client is repeated at most once a minute per folder; a
        // changed OffsiteFolder misses the cache at once. Example: built at 10:00:00, reused until
        // 10:00:59, rebuilt at 10:01:00.
        if (_secondCopyWords is { } remembered
            && remembered.Folder == folder && now - remembered.At < TimeSpan.FromMinutes(1))
            return remembered.Words;
        var owner = SyncRoots.Owning(folder, null);
        var client = owner?.Client ?? "the sync folder";
        var words = CloudFiles.Inspect(folder).Words(client);
        _secondCopyWords = (folder, now, words);
        return words;
    }

    /// <summary>The status bar's repository and backup lines: the run in hand, else
    /// the newest remembered run, else the newest outcome in the catalog.</summary>
    internal void UpdateBackupStatus(BackupRunState? state)
    {
        StatusBar.LocalRepoText = _settings.Current.BackupRoot is { } root ? $"Local: {root}" : "Local: not set up";
        StatusBar.OffsiteText = _settings.Current.OffsiteFolder is { } folder ? $"Offsite: {folder}" : "Offsite: not set up";

        // The next scheduled back-up, if there is one.
        var next = _scheduler.NextRunText(DateTime.Now);
        var nextSuffix = next is null ? string.Empty : $" · {next}";

        if (state is not null)
        {
            var clock = Formatting.Clock(state.FinishedAt ?? state.StartedAt);
            // Only snapshot ids of at least eight characters are shown, as their first eight; a
            // shorter or null id leaves the part out rather than throwing on the slice.
            var snapshot = state.SnapshotId is { Length: >= 8 }
                ? $" · snapshot {state.SnapshotId[..8]}" : "";
            var offsite = state.Offsite switch
            {
                OffsiteState.HandedToSync => $" · second copy {SecondCopyWords()}",
                OffsiteState.Failed => " · second copy FAILED",
                _ => ""
            };
            StatusBar.BackupText = (state.Status == RunStatus.Running
                ? $"Backing up {state.ConnectionName} · {state.Summary()}"
                : $"Last backup {clock} · {state.Summary()} ({state.Status}){snapshot}{offsite}") + nextSuffix;
            // The tray's tooltip repeats the status-bar line on every path, so the two never
            // differ.
            _tray.Refresh(StatusBar.BackupText);
            return;
        }

        // No run in hand: the newest finished run record names it.
        var remembered = _outcomes.All().FirstOrDefault(o => !o.IsRunning);
        if (remembered is not null)
        {
            var summary = remembered.Summary is null ? $"{remembered.Status}" : $"{remembered.Summary} ({remembered.Status})";
            StatusBar.BackupText = $"Last backup {Formatting.LocalTime(remembered.At)} · {summary}" + nextSuffix;
            _tray.Refresh(StatusBar.BackupText);
            return;
        }

        // Otherwise the newest of the sites' and servers' outcomes.
        var outcome = _catalog.Sites.Select(s => s.LastOutcome)
            .Concat(_catalog.Servers.Select(s => s.LastOutcome))
            .Where(o => o is not null)
            .MaxBy(o => o!.At);
        StatusBar.BackupText = (outcome is null
            ? "No backups yet"
            : $"Last backup {Formatting.LocalTime(outcome.At)} · {outcome.Summary ?? outcome.Status.ToString()}")
            + nextSuffix;
        _tray.Refresh(StatusBar.BackupText);
    }

    /// <summary>
    /// Ensures <paramref name="action"/> runs on the UI thread: service events
    /// can fire from other threads.
    /// </summary>
    private static void OnUiThread(Action action)
    {
        // With no Application, as outside the app, the action runs directly on the calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    public bool HasActiveSession => ActiveSession is not null;

    public string WindowTitle => ActiveSession is null
        ? "BugOut Backup"
        : $"BugOut Backup — {ActiveSession.Title}";

    /// <summary>The user's choice of theme.</summary>
    public AppTheme Theme => _settings.Current.Theme;

    [RelayCommand]
    public async Task OpenSessionAsync(ConnectRequest request)
    {
        // Each profile gets one session; re-selecting it brings its tab forward.
        var session = Sessions.FirstOrDefault(s => s.Profile.Id == request.Profile.Id);
        if (session is null)
        {
            session = _sessionFactory(request.Profile);
            session.CloseRequested += async (s, _) => await CloseSessionAsync((SessionViewModel)s!);
            session.PropertyChanged += OnSessionPropertyChanged;
            Sessions.Add(session);
        }

        ActiveSession = session;

        if (request.RemotePath is not null)
            await session.OpenRemotePathAsync(request.RemotePath);
        else if (!session.IsConnected)
            await session.ConnectAsync();
    }

    [RelayCommand]
    public async Task CloseSessionAsync(SessionViewModel? session)
    {
        // A null argument closes the tab in front, so the keyboard command and a tab's own close
        // button share one path.
        session ??= ActiveSession;
        if (session is null) return;

        var index = Sessions.IndexOf(session);
        Sessions.Remove(session);
        session.PropertyChanged -= OnSessionPropertyChanged;

        // The neighbour at the closed tab's old index takes over, clamped to the last tab.
        // Example: closing index 2 of 3 leaves 2 tabs and activates index 1.
        if (ActiveSession == session)
            ActiveSession = Sessions.Count == 0 ? null : Sessions[Math.Clamp(index, 0, Sessions.Count - 1)];

        // Disposed after being removed and unhooked, so no property change from the closing
        // session reaches the status bar.
        await session.DisposeAsync();
    }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        var updated = await _dialogs.ShowSettingsAsync();
        // Null means the dialog was cancelled; nothing is saved or applied.
        if (updated is null) return;
        _settings.Update(_ => updated);
        // Applied at once; every surface re-reads the choice.
        ThemeManager.Apply(updated.Theme);
        OnPropertyChanged(nameof(Theme));
        ShowHiddenFiles = updated.ShowHiddenFiles;
        // A schedule that would not register is reported, never hidden.
        if (!_scheduler.Apply() && _scheduler.Error is { } failure)
            await _dialogs.ShowErrorAsync("Nightly backup",
                $"The nightly backup could not be set up.\n{failure}");
        _tray.ApplyStartup();
        UpdateBackupStatus(_backups.CurrentState);
        RefreshSetupBanner();
    }

    /// <summary>
    /// Every shortcut the app has, on one window.
    /// </summary>
    [RelayCommand]
    private void ShowShortcuts() => _dialogs.ShowShortcuts();

    [RelayCommand]
    private void ShowSettingsHelp() => _dialogs.ShowSettingsHelp();

    /// <summary>Opens the licence window, then repaints the licence state.</summary>
    [RelayCommand]
    private async Task EnterLicenseKeyAsync()
    {
        await _dialogs.ShowLicenseAsync();
        UpdateLicenseStatus();
    }

    /// <summary>
    /// The status bar's licence words: shown only when the licence covers fewer sites
    /// than are held, with a one-time notice offering to enter a key.
    /// </summary>
    internal void UpdateLicenseStatus()
    {
        var state = _license.State;
        // The count the engine may back up: enabled sites plus servers, capped by
        // the licence's site limit.
        var eligible = _catalog.Sites.Count(s => s.Enabled) + _catalog.Servers.Count;
        var leftOut = _catalog.Sites.Count(s => s.LeftOutByLicence && !s.Enabled);
        var limit = state.SiteLimit is { } siteLimit ? Math.Min(eligible, siteLimit) : eligible;
        var held = eligible + leftOut;
        StatusBar.LicenseText = limit < held
            ? LicenseWords.StatusLine(state, limit, held) : null;

        // The seen mark is written before the notice shows, so a repaint from a catalog change
        // cannot show the capped notice twice.
        if (limit < held && !NoticeSeen("Capped"))
        {
            MarkNoticeSeen("Capped");
            ShowNotice(LicenseWords.CappedNotice(state, held - limit), "Enter a key", () => EnterLicenseKeyAsync());
        }
    }

    private bool NoticeSeen(string key)
        => (_settings.Current.License.NoticeSeen ?? string.Empty).Split(';').Contains(key);

    private void MarkNoticeSeen(string key)
        => _settings.Update(s => s with
        {
            License = s.License with { NoticeSeen = string.IsNullOrEmpty(s.License.NoticeSeen)
                ? key : $"{s.License.NoticeSeen};{key}" }
        });

    /// <summary>A licence notice shows once; each notice kind remembers its own key.</summary>
    private void ShowLicenseNoticeOnce()
    {
        var notice = _license.State.Notice;
        if (notice is null) return;
        var key = LicenseWords.NoticeKey(notice);
        if (NoticeSeen(key)) return;
        // Marked before showing: the notice counts as seen even if the app closes while it waits
        // in the queue.
        MarkNoticeSeen(key);
        // The wrong copy for its owner: the notice puts the download page in reach.
        if (notice.Kind == LicenseNoticeKind.BuildAfterUpdates)
        {
            ShowNotice(LicenseWords.Notice(notice), "Download page",
                action: () => Browser.Open("https://vendor.example/download/"));
            return;
        }
        ShowNotice(LicenseWords.Notice(notice), "Enter a key", () => EnterLicenseKeyAsync());
    }

    // --- First-run setup ---------------------------------------------------

    /// <summary>Opens the setup wizard (the banner and the menu item). If it completes
    /// and asked for it, the first backups run in the background.</summary>
    [RelayCommand]
    private async Task RunSetupWizardAsync()
    {
        var outcome = await _dialogs.ShowSetupWizardAsync();
        Sites.Reload();
        if (outcome.Completed)
        {
            _tray.ApplyStartup();
            _scheduler.Refresh();
            UpdateBackupStatus(_backups.CurrentState);
            if (outcome.RunFirstBackup)
            {
                // Fire and forget: the wizard does not wait for the back-up.
                BottomTabIndex = 1;
                _ = RunFirstBackupAsync();
            }
        }
        RefreshSetupBanner();
    }

    /// <summary>Backs up each profile in turn, as the wizard's last step promised.</summary>
    private async Task RunFirstBackupAsync()
    {
        try
        {
            // The profile list is copied first, so profiles added or removed during the back-ups
            // do not disturb the loop. A failure stops the remaining profiles.
            foreach (var profile in _profiles.All.ToList())
                await _backups.BackUpAsync(profile);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            await _dialogs.ShowErrorAsync("First backup", ex, "The first backup stopped.");
        }
    }

    /// <summary>The banner's ×.</summary>
    [RelayCommand]
    private void DismissSetupBanner()
    {
        // The in-memory flag hides the banner for the rest of this run whatever Snoozed decides
        // from the saved time.
        _setupBannerDismissed = true;
        _settings.Update(s => s with { SetupBannerDismissedAt = DateTimeOffset.Now });
        RefreshSetupBanner();
    }

    /// <summary>Re-derives the banner from the disk. Cheap: nothing pings.</summary>
    public void RefreshSetupBanner()
    {
        var state = _setup.Read();
        var snoozed = _setupBannerDismissed
            || FirstRun.Snoozed(_settings.Current.SetupBannerDismissedAt, DateTimeOffset.Now);
        // interactive is always passed true, so the banner follows only the setup state read from
        // disk and the snooze.
        SetupBannerVisible = !snoozed && FirstRun.Decide(state, interactive: true) != FirstRun.Action.None;
        SetupBannerText = FirstRun.BannerText(state);
        SetupBannerButton = FirstRun.BannerButton(state);
    }

    /// <summary>Help → About.</summary>
    [RelayCommand]
    private Task ShowAboutAsync() => _dialogs.ShowAboutAsync();

    [RelayCommand]
    private void SetTheme(AppTheme theme)
    {
        _settings.Update(s => s with { Theme = theme });
        ThemeManager.Apply(theme);
        OnPropertyChanged(nameof(Theme));
    }

    [RelayCommand]
    private void Exit() => ((App)System.Windows.Application.Current).ExitFromMenu();

    private void OnSessionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the tab in front drives the connection line; background tabs changing state leave
        // it alone.
        if (sender == ActiveSession && e.PropertyName is nameof(SessionViewModel.State) or nameof(SessionViewModel.StateText))
            UpdateStatusBar();
    }

    private void UpdateStatusBar()
    {
        StatusBar.ConnectionText = ActiveSession?.StateText ?? "Not connected";
    }

    partial void OnActiveSessionChanged(SessionViewModel? value)
    {
        UpdateStatusBar();
        UpdateSyncPill();
    }

    partial void OnShowHiddenFilesChanged(bool value)
    {
        // The choice is saved and pushed to both panes of every open tab; new tabs are not touched
        // here.
        _settings.Update(s => s with { ShowHiddenFiles = value });
        foreach (var session in Sessions)
        {
            session.Local.ShowHidden = value;
            session.Remote.ShowHidden = value;
        }
    }
}
