using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Engine.Jobs;
using CalvaNix.Storage.Repo;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Services;

/// <summary>Drives discovery and backups behind the toolbar buttons.</summary>
public sealed partial class BackupService : IBackupService
{
    /// <summary>How long an interrupted run stays worth resuming.</summary>
    public static readonly TimeSpan ResumeWindow = TimeSpan.FromHours(36);

    private readonly IBackupRunner _runner;
    private readonly IDiscoveryService _discovery;
    private readonly ProfileStore _profiles;
    private readonly BackupCatalogStore _catalog;
    private readonly SettingsStore _settings;
    private readonly RepositorySetup _repository;
    private readonly IRepositoryHealth _health;
    private readonly CalvaNix.Storage.History.HistoryService _history;
    private readonly IDialogService _dialogs;
    private readonly RunOutcomeStore _outcomes;
    private readonly ILogger<BackupService> _logger;
    private readonly HeartbeatFile? _heartbeat;
    private readonly IKeepAwake _keepAwake;
    private readonly ILicenseService? _license;
    private readonly object _gate = new();
    private CancellationTokenSource? _cancellation;

    public BackupService(
        IBackupRunner runner,
        IDiscoveryService discovery,
        ProfileStore profiles,
        BackupCatalogStore catalog,
        SettingsStore settings,
        RepositorySetup repository,
        IRepositoryHealth health,
        CalvaNix.Storage.History.HistoryService history,
        IDialogService dialogs,
        RunOutcomeStore outcomes,
        ILogger<BackupService> logger,
        HeartbeatFile? heartbeat = null,
        IKeepAwake? keepAwake = null,
        ILicenseService? license = null)
    {
        _runner = runner;
        _license = license;
        _discovery = discovery;
        _profiles = profiles;
        _catalog = catalog;
        _settings = settings;
        _repository = repository;
        _health = health;
        _history = history;
        _dialogs = dialogs;
        _outcomes = outcomes;
        _logger = logger;
        _heartbeat = heartbeat;
        // A null keep-awake becomes a no-op instance, so later code can call it without a null
        // check; heartbeat and license stay nullable and are checked at use.
        _keepAwake = keepAwake ?? new NullKeepAwake();

        // The runner's state is mirrored into CurrentState before listeners are told, so a handler
        // that reads CurrentState sees the state it was sent.
        _runner.StateChanged += (_, state) =>
        {
            CurrentState = state;
            StateChanged?.Invoke(this, state);
        };
        _runner.Progress += (_, progress) => Progress?.Invoke(this, progress);
    }

    public event EventHandler<BackupRunState>? StateChanged;
    public event EventHandler<ItemProgress>? Progress;
    public event EventHandler? RunStarted;
    public event EventHandler<BackupRunState>? RunFinished;

    /// <summary>
    /// A run counts as active exactly while a cancellation source is held; reading it under the
    /// gate keeps it consistent with Cancel.
    /// </summary>
    public bool IsRunning { get { lock (_gate) return _cancellation is not null; } }
    public BackupRunState? CurrentState { get; private set; }
    public string? CurrentFolder { get; private set; }

    public async Task DiscoverAsync(ConnectionProfile profile)
    {
        // Cancellation is let through to the caller; any other failure becomes an error dialog
        // instead of escaping the toolbar command.
        try { await DiscoverCoreAsync(profile).ConfigureAwait(true); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { await _dialogs.ShowErrorAsync("Discovery failed", ex).ConfigureAwait(true); }
    }

    /// <summary>Writes the heartbeat for a running backup: who runs it, since when, and the item being copied now.</summary>
    private void Pulse(ConnectionProfile profile, BackupRun run, DateTimeOffset startedAt)
    {
        // Without a heartbeat file the pulse does nothing.
        if (_heartbeat is null) return;
        string? current = null;
        try
        {
            // Only the first running item is named; when none is running the heartbeat carries no
            // current item.
            current = run.State.Items.FirstOrDefault(i => i.Status == ItemStatus.Running)?.DisplayName;
        }
        catch (InvalidOperationException)
        {
            // the item list changed while it was read; the heartbeat goes out without the current item
        }
        _heartbeat.Write(new Heartbeat(Environment.ProcessId, profile.Id, profile.Name, startedAt, DateTimeOffset.UtcNow, current));
    }

    public void Cancel()
    {
        lock (_gate)
        {
            // Does nothing when no run holds a cancellation source.
            _cancellation?.Cancel();
        }
    }

    /// <summary>Refuses a run: shows the reason when someone is watching, otherwise logs it and records the refusal.</summary>
    private async Task<RunOutcome> RefuseAsync(ConnectionProfile profile, bool interactive, int attempt, DateTimeOffset now,
        string? dialogTitle, string? dialogText, string reason)
    {
        var outcome = RunOutcome.Refused(profile, reason, now, interactive) with { Attempt = attempt };
        // A watched refusal is shown, not logged or written to the outcome store; it is still
        // returned to the caller.
        if (interactive)
        {
            // Both title and text are needed for a dialog; with either missing the refusal is
            // returned silently.
            if (dialogTitle is not null && dialogText is not null)
            {
                await _dialogs.ShowErrorAsync(dialogTitle, dialogText);
            }
            return outcome;
        }
        _logger.LogError("Backup of {Name} refused: {Reason}", profile.Name, reason);
        _outcomes.Write(outcome);
        return outcome;
    }

    private async Task DiscoverCoreAsync(ConnectionProfile profile)
    {
        // Discovery here cannot be cancelled and reports no progress.
        var discovered = await _discovery.DiscoverAsync(profile, null, CancellationToken.None);
        // A null result means the account has no listable site layout, not a failure.
        if (discovered is null)
        {
            await _dialogs.ShowErrorAsync("Nothing to discover",
                profile.Name + " offers file access only and has no ~/domains layout, so its websites cannot be listed automatically. Add each one with + Add site.");
            return;
        }
        // Discovered sites are applied only when the user confirms the dialog.
        if (await _dialogs.ShowDiscoveryAsync(discovered.ViewModel))
        {
            _discovery.Apply(discovered);
        }
    }

    /// <summary>Writes one outcome per scope — the plan's server, or each enabled site the run reached — onto the catalog's current entry. The shared items count towards every scope's status.</summary>
    private void RecordOutcomes(BackupPlan plan, BackupRunState state, string folder)
    {
        // A run with no finish time is stamped with the current time.
        var at = state.FinishedAt ?? DateTimeOffset.UtcNow;
        var shared = SharedItems(state);

        if (plan.Server is { } host)
        {
            // a backup scopes to one place; read that place's items back from the same run
            var mine = state.Items.Where(i => i.OwnerId == host.Id).ToList();
            var status = OutcomeFor(state, [.. mine, .. shared]);
            // A server missing from the catalog gets no outcome.
            if (_catalog.ServerFor(host.ConnectionId) is { } stored)
            {
                _catalog.UpsertServer(stored with { LastOutcome = new BackupOutcome(at, status, folder, state.Summary(), state.SnapshotId) });
            }
            return;
        }

        var updated = new List<Site>();
        foreach (var site in plan.Sites.Where(s => s.Enabled))
        {
            var mine = state.Items.Where(i => i.OwnerId == site.Id).ToList();
            // A site whose record is gone from the catalog is skipped as well.
            if (mine.Count == 0) continue;                      // never started: keep the last outcome it had
            if (_catalog.FindSite(site.Id) is not { } stored) continue;
            // Copies count both clean and warned successes; the denominator leaves out skipped
            // items, e.g. 3 succeeded of 5 items with 1 skipped gives "3/4 OK".
            var copies = mine.Count(i => i.Status is ItemStatus.Verified or ItemStatus.Warning);
            var status = OutcomeFor(state, [.. mine, .. shared]);
            updated.Add(stored with
            {
                LastOutcome = new BackupOutcome(at, status, folder,
                    $"{copies}/{mine.Count(i => i.Status != ItemStatus.Skipped)} OK", state.SnapshotId)
            });
        }
        // Sites are written in one batch, and not at all when no site was reached.
        if (updated.Count > 0) _catalog.UpsertSites(updated);
    }

    /// <summary>The items no single website owns — the shared database and account-wide data — that a run covered. They belong to every run on the server, so they contribute to each scope's outcome and to none of their counts.</summary>
    internal static IReadOnlyList<BackupItemState> SharedItems(BackupRunState state) =>
        state.Items.Where(i => i.OwnerId is null && i.Kind is BackupItemKind.DatabaseDump or BackupItemKind.MariaDbUsers
            or BackupItemKind.PostgresGlobals or BackupItemKind.HomeExtras).ToList();

    internal static OutcomeStatus OutcomeFor(BackupRunState state, IReadOnlyList<BackupItemState> items)
    {
        // Order matters: unfinished beats failed, failed beats the early-stop check, and warnings
        // only downgrade an otherwise clean scope.
        if (items.Any(i => !i.IsFinished)) return OutcomeStatus.Failed;
        if (items.Any(i => i.Status == ItemStatus.Failed)) return OutcomeStatus.Problem;
        // a run that stopped early did not check what it had not reached: an empty scope is not evidence of nothing
        if (state.Status is RunStatus.Cancelled or RunStatus.Failed or RunStatus.Interrupted && items.All(i => i.Status == ItemStatus.Skipped))
            return OutcomeStatus.Failed;
        // Warnings and licence skips map to Warning, so a scope with only warned or
        // unlicensed items is never reported as Verified.
        if (items.Any(i => i.Status == ItemStatus.Warning || i.IsSkippedForLicence)) return OutcomeStatus.Warning;
        return OutcomeStatus.Verified;
    }
}
