using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace CalvaNix.App.Services.Scheduling;

/// <summary>
/// Runs a connection's backup when its Task Scheduler run window is missed.
///
/// Windows has no anacron: a task whose time passes while the machine is asleep does not run, and a laptop
/// is usually asleep then. This service checks on resume from sleep and periodically, runs the scheduled
/// connections that went quiet, and gives a connection whose last night stopped its one retry.
/// </summary>
public sealed class CatchUpService : IDisposable
{
    public static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(15);

    private readonly SchedulerService _scheduler;
    private readonly BackupCatalogStore _catalog;
    private readonly ProfileStore _profiles;
    private readonly OutcomeLookup _outcomes;
    private readonly HeadlessRunner _runner;
    private readonly Func<DateTime> _now;
    private readonly ILogger<CatchUpService> _logger;

    private Timer? _tick;
    private int _running;
    private bool _subscribed;

    public CatchUpService(
        SchedulerService scheduler,
        BackupCatalogStore catalog,
        ProfileStore profiles,
        OutcomeLookup outcomes,
        HeadlessRunner runner,
        Func<DateTime> now,
        ILogger<CatchUpService> logger)
    {
        _scheduler = scheduler;
        _catalog = catalog;
        _profiles = profiles;
        _outcomes = outcomes;
        _runner = runner;
        _now = now;
        _logger = logger;
    }

    /// <summary>Raised on the ThreadPool before a catch-up run starts, so the UI can say why work is happening unprompted.</summary>
    public event EventHandler<TimeSpan?>? CatchUpStarted;

    /// <summary>Raised on the ThreadPool before a one-off retry starts, so the UI can say why work is happening unprompted.</summary>
    public event EventHandler<IReadOnlyList<string>>? RetryStarted;

    /// <summary>Raised on the ThreadPool once a catch-up has finished, with the worst exit code it produced.</summary>
    public event EventHandler<int>? CatchUpFinished;

    public bool IsRunning => Volatile.Read(ref _running) == 1;

    /// <summary>Call once, early: it registers for power events and starts the periodic check.</summary>
    public void Start()
    {
        if (_subscribed)
            return;

        _subscribed = true;

        if (OperatingSystem.IsWindows())
            SystemEvents.PowerModeChanged += OnPowerModeChanged;

        _tick = new Timer(_ => RunCheck("tick"), null, TickInterval, TickInterval);
    }

    /// <summary>
    /// The newest of any Connection Profile's runs, read back from the catalogue, or null if none of them
    /// has ever run. Scoped to the connections the schedule runs.
    /// </summary>
    public DateTime? NewestRun(ScheduleSettings schedule)
    {
        var scheduled = _scheduler.EffectiveConnections(schedule).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ids = _profiles.All.Where(p => scheduled.Contains(p.Name)).Select(p => p.Id).ToHashSet();
        var times = new List<DateTime>();
        foreach (var site in _catalog.Sites)
            if (ids.Contains(site.ConnectionId) && site.LastOutcome?.At is { } at)
                times.Add(at.LocalDateTime);
        foreach (var server in _catalog.Servers)
            if (ids.Contains(server.ConnectionId) && server.LastOutcome?.At is { } at)
                times.Add(at.LocalDateTime);

        return times.Count > 0 ? times.Max() : null;
    }

    public CatchUpDecision Decide()
    {
        var schedule = _scheduler.Schedule.Normalized();
        var connections = _scheduler.EffectiveConnections(schedule).Select(Night).ToList();

        return CatchUpRule.Decide(schedule, connections, _now());
    }

    /// <summary>
    /// A connection's numbers as the catch-up rule reads them: when it is expected to run and what its
    /// newest outcome says.
    /// </summary>
    private ConnectionNight Night(string name)
    {
        // Names are matched case-insensitively; a name with no profile gets no outcome rather
        // than failing.
        var profile = _profiles.All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        return new ConnectionNight(name, profile is null ? null : _outcomes.Newest(profile), profile?.LoginRefusedAt != null);
    }

    /// <summary>
    /// Runs the ones that missed, then does the one-off retry a stopped connection is owed.
    ///
    /// Returns the worst exit code across both, or null when there was nothing to do or a check is
    /// already running.
    /// </summary>
    public async Task<int?> CheckAsync(string reason)
    {
        var decision = Decide();
        if (decision.IsEmpty)
            return null;

        // Deciding happens before the guard, so an empty decision costs no lock; two concurrent
        // checks can both decide, but only one runs.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return null;

        try
        {
            var worst = HeadlessRunner.ExitOk;

            if (decision.CatchUp.Count > 0)
            {
                // The age is only for the log and the toast; the decision itself came from
                // CatchUpRule above.
                var at = NewestRun(_scheduler.Schedule.Normalized());
                var age = at is { } previous ? _now() - previous : (TimeSpan?)null;
                _logger.LogInformation(
                    "Catch-up backup ({Reason}): newest run {Age}, running {Names}",
                    reason,
                    age is { } ? $"{age.Value.TotalHours:F0} h ago" : "never",
                    string.Join(", ", decision.CatchUp));
                CatchUpStarted?.Invoke(this, age);

                // Catch-up runs before the retry, and the retry still happens if the catch-up
                // returns a nonzero code.
                var first = await _runner.RunAsync(decision.CatchUp);
                worst = Math.Max(worst, first);
            }

            // A night that stopped is owed one retry.
            if (decision.Retry.Count > 0)
            {
                _logger.LogInformation(
                    "Retrying last night's backup ({Reason}) once: {Names}",
                    reason,
                    string.Join(", ", decision.Retry));
                RetryStarted?.Invoke(this, decision.Retry);

                // Attempt 2 marks the one retry a stopped night is owed.
                var second = await _runner.RunAsync(decision.Retry, attempt: 2);
                worst = Math.Max(worst, second);
            }

            CatchUpFinished?.Invoke(this, worst);
            return worst;
        }
        finally
        {
            // Cleared in finally so a throwing run does not leave IsRunning stuck and block every
            // later check.
            Volatile.Write(ref _running, 0);
        }
    }

    /// <summary>
    /// Resume is when a laptop delivers its missed run, so it starts a check after a short settle delay.
    /// </summary>
    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode != PowerModes.Resume)
            return;

        _ = Task.Run(async () =>
        {
            // The 30-second wait lets the machine settle after resume before a backup starts.
            await Task.Delay(TimeSpan.FromSeconds(30));
            RunCheck("resume");
        });
    }

    private void RunCheck(string reason)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await CheckAsync(reason);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _logger.LogError(ex, "Catch-up ({Reason}) failed", reason);
            }
        });
    }

    public void Dispose()
    {
        _tick?.Dispose();
        _tick = null;

        // Unsubscribing matters because SystemEvents is static and would otherwise keep this
        // instance reachable.
        if (_subscribed && OperatingSystem.IsWindows())
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;

        _subscribed = false;
    }
}
