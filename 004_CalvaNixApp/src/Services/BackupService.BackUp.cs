using CalvaNix.Core.Logging;
using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;
using CalvaNix.Core.Settings;
using CalvaNix.Engine.Jobs;
using CalvaNix.Storage.Repo;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Services;

public sealed partial class BackupService
{
    /// <summary>
    /// The whole backup of one connection — or of <paramref name="onlySite"/> alone — from the
    /// checks that may refuse it, through the plan and the run, to the outcome file the tray, the
    /// catch-up and the scheduled task's exit code read.
    /// </summary>
    public async Task<RunOutcome> BackUpAsync(ConnectionProfile profile, Site? onlySite = null, bool interactive = true, int attempt = 1)
    {
        var now = DateTimeOffset.UtcNow;
        // The stored profile, so a login refused or cleared since the caller read it counts.
        profile = _profiles.Find(profile.Id) ?? profile;
        var settings = _settings.Current;

        if (profile.LoginRefusedAt is not null)
        {
            return await RefuseAsync(profile, interactive, attempt, now, "Backups of " + profile.Name + " are off",
                "The host refused the login. Open the connection, check the password or key, and press Test; backups start again once the test passes.",
                "The host refused the login; backups stay off until the connection's Test passes.");
        }

        if (settings.BackupRoot is not { } root || _repository.State != RepositoryState.Ready)
        {
            var reason = _repository.State == RepositoryState.PassphraseMissing
                ? "The key to your backups is not on this PC. Enter it under Backup, Set up repository."
                : "The backup repository is not set up. Choose Backup, Set up repository first.";
            return await RefuseAsync(profile, interactive, attempt, now, "Nothing was backed up", reason, reason);
        }

        var server = _catalog.ServerFor(profile.Id);
        // A server takes one place of the licence; with none left it is listed, not backed up.
        if (server is not null && _license is not null && _license.Allowance(profile.Id) == 0)
        {
            var words = Infrastructure.LicenseWords.ServerNotCovered(_license.State);
            return await RefuseAsync(profile, interactive, attempt, now, "Not covered by the licence", words, words);
        }

        var cancellation = new CancellationTokenSource();
        bool claimed;
        lock (_gate)
        {
            claimed = _cancellation is null;
            if (claimed) _cancellation = cancellation;
        }
        if (!claimed)
        {
            cancellation.Dispose();
            return await RefuseAsync(profile, interactive, attempt, now, "A backup is already running",
                "Wait for the running backup to finish, then try again.", "Another backup was running.");
        }

        // Lets go of the run's claim; IsRunning is false again before RunFinished is raised.
        void Release()
        {
            lock (_gate)
            {
                if (_cancellation == cancellation) _cancellation = null;
            }
        }

        var token = cancellation.Token;
        BackupRun? run = null;
        try
        {
            try
            {
                // Opens the repository (and clears a crashed run's locks) before anything is copied,
                // so a missing drive or a wrong key refuses the run instead of failing it at the end.
                await _health.ProbeAsync(token);
                var space = _health.CheckSpace(_outcomes.Read(profile.Id)?.DataAdded);
                if (!space.Ok)
                {
                    return await RefuseAsync(profile, interactive, attempt, now, "Not enough free space", space.Reason, space.Reason!);
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                var reason = RepositoryHealth.Describe(ex, _repository.Layout) ?? ex.Message;
                return await RefuseAsync(profile, interactive, attempt, now, "The backups could not be opened", reason, reason);
            }

            // An interrupted run of yesterday, not older than the resume window, is finished in its
            // own dated folder; today's incomplete run is resumed by BackupRun.Open itself.
            var today = DateOnly.FromDateTime(DateTime.Now);
            var runs = OutputLayout.ConnectionFolder(StagingLayout.RunsRoot(root), server?.Name ?? profile.Name);
            var date = BackupRun.FindResumable(runs, today, ResumeWindow, now)?.Date ?? today;
            var options = new PlanOptions(
                IncludeHome: onlySite is null,
                Partial: onlySite is not null,
                Offsite: settings.OffsiteFolder is not null,
                Scan: settings.Scan.Enabled,
                CoveredSites: _license?.CoveredSites(profile.Id));
            var plan = server is not null
                ? BackupPlanner.PlanServer(profile, server, root, date, options)
                : BackupPlanner.PlanAccount(profile,
                    onlySite is null ? _catalog.SitesFor(profile.Id) : [_catalog.FindSite(onlySite.Id) ?? onlySite],
                    root, date, options);

            run = BackupRun.Open(plan, allowResume: true);
            CurrentFolder = run.Folder;
            CurrentState = run.State;
            var startedAt = DateTimeOffset.UtcNow;
            _outcomes.Write(RunOutcome.Started(profile, run.Folder, startedAt, interactive) with { Attempt = attempt });
            RunStarted?.Invoke(this, EventArgs.Empty);

            BackupRunState state;
            RunOutcome outcome;
            // The pulse timer is disposed asynchronously, which waits out a pulse in flight, so none
            // lands after Clear.
            using (_keepAwake.Hold("Backing up " + plan.Name))
            await using (new Timer(_ => Pulse(profile, run, startedAt), null, TimeSpan.Zero, HeartbeatFile.Interval))
            {
                try
                {
                    state = await _runner.RunAsync(plan, run, settings.SiteParallelism, token);
                    RecordOutcomes(plan, state, run.Folder);
                    outcome = RunOutcome.From(state, run.Folder, interactive, DateTimeOffset.UtcNow) with { Attempt = attempt };
                    // Backups of the account stay off until its Test passes (ConnectionEditor,
                    // discovery), so a refused password is not tried again every night.
                    if (state.Failure == RunFailure.LoginRejected)
                    {
                        _profiles.Upsert(profile with { LoginRefusedAt = DateTimeOffset.UtcNow });
                    }
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    _logger.LogError(ex, "Backup of {Name} crashed", profile.Name);
                    state = run.State;
                    outcome = RunOutcome.Crashed(profile, LogRedactor.Redact(ex.Message), startedAt, DateTimeOffset.UtcNow, interactive)
                        with { Attempt = attempt, RunFolder = run.Folder };
                }
            }

            _heartbeat?.Clear();
            _outcomes.Write(outcome);
            // The new snapshot shows in the history panes on their next read.
            _history.Invalidate();
            CurrentState = state;
            Release();
            RunFinished?.Invoke(this, state);
            return outcome;
        }
        finally
        {
            run?.Dispose();
            Release();
            cancellation.Dispose();
        }
    }
}
