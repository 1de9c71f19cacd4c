/*
 * Runs the nightly upkeep for one plan's restic repositories. It checks and prunes the local
 * repository, then the offsite copy when one exists, then trims old run folders. A
 * MaintenanceState record holds each step's last-run time, and a step runs only when its interval
 * has passed. Done items form the summary, problems make the result amber, and warnings pass
 * through without changing the status. The record is saved in a finally block, so times stamped
 * before a failure or cancellation are kept.
 */
using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;
using CalvaNix.Engine.Jobs;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Restic;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaNix.Storage.Stages;

/// <summary>
/// The night's upkeep: checks before prunes, local maintenance before the
/// second copy, then trimmed run folders.
/// </summary>
public sealed class MaintenanceStage : IRunStage
{
    /// <summary>
    /// Passed as the subset argument of the deep check, so that check reads only part of the data.
    /// </summary>
    public const string DeepCheckSubset = "5%";

    /// <summary>
    /// TrimRunFolders reads this as whole days: the cutoff is 60 days before today's local date.
    /// </summary>
    public static readonly TimeSpan KeepRunFolders = TimeSpan.FromDays(60);

    public BackupItemKind Kind => BackupItemKind.Maintenance;

    private readonly RepositorySetup _setup;
    /// <summary>
    /// Read once per run, so every check timestamp written during a run carries that single value.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly ILogger<MaintenanceStage> _logger;

    public MaintenanceStage(RepositorySetup setup, Func<DateTimeOffset> now, ILogger<MaintenanceStage> logger)
    {
        _setup = setup;
        _now = now;
        _logger = logger;
    }

    public async Task<StageResult> RunAsync(StageContext context, CancellationToken cancellationToken)
    {
        ResticRepository local; RepositoryLayout layout;
        // Layout is read only after OpenLocal returns, so it is not dereferenced while the setup
        // has failed.
        // The passphrase is asked for here, where a missing one ends the stage, rather than in
        // the first restic call, where only restic's own failures are caught.
        try { local = _setup.OpenLocal(); layout = _setup.Layout!; _setup.RequirePassphrase(); }
        catch (Exception ex) when (ex is PassphraseMissingException or InvalidOperationException or ResticNotFoundException)
        { return StageResult.Problem(ex.Message); }

        var maintenance = new MaintenanceState(layout.Runs);
        var record = maintenance.Load();
        var now = _now();
        var done = new System.Collections.Generic.List<string>();
        var warnings = new System.Collections.Generic.List<string>();
        var problems = new System.Collections.Generic.List<string>();
        var log = context.Run.Log;
        try
        {
            // CheckAsync returns true whenever the check ran, clean or not. A check that found
            // errors still moves its time forward. Only a check that restic could not run stays
            // due for tomorrow.
            if (MaintenanceState.IsDue(record.LastLocalCheckAt, MaintenanceState.LocalCheckInterval, now) &&
                await CheckAsync(local, subset: null, "local check", done, problems, warnings, log, cancellationToken).ConfigureAwait(false))
                record = record with { LastLocalCheckAt = now };

            if (MaintenanceState.IsDue(record.LastLocalDeepCheckAt, MaintenanceState.LocalDeepCheckInterval, now) &&
                await CheckAsync(local, DeepCheckSubset, "local data read 5%", done, problems, warnings, log, cancellationToken).ConfigureAwait(false))
                record = record with { LastLocalDeepCheckAt = now };

            // The start time is saved before pruning begins, so a prune that is killed part way is
            // not started again on every following night; a prune restic refuses puts the earlier
            // time back, so it is due again tomorrow.
            var lastPrune = record.LastLocalPruneAt;
            // The callback gets the start time, saves it, and reassigns the captured record. The
            // restore on refusal and the final save then both work on that updated record.
            if (maintenance.IsDue(record.LastLocalPruneAt, MaintenanceState.LocalPruneInterval, now,
                started => { maintenance.Save(record = record with { LastLocalPruneAt = started }); }) &&
                !await PruneAsync(local, "local prune (weekly)", done, warnings, log, cancellationToken).ConfigureAwait(false))
                record = record with { LastLocalPruneAt = lastPrune };

            // A null from OpenOffsite skips every offsite step silently, just as a missing offsite
            // repository does.
            if (layout.OffsiteRepoExists && _setup.OpenOffsite() is { } offsite)
            {
                if (MaintenanceState.IsDue(record.LastOffsiteCheckAt, MaintenanceState.OffsiteCheckInterval, now) &&
                    await CheckAsync(offsite, subset: null, "second copy check", done, problems, warnings, log, cancellationToken).ConfigureAwait(false))
                    record = record with { LastOffsiteCheckAt = now };

                // lastPrune is reused to keep the offsite prune's earlier time for the same
                // restore on refusal.
                lastPrune = record.LastOffsitePruneAt;
                if (maintenance.IsDue(record.LastOffsitePruneAt, MaintenanceState.OffsitePruneInterval, now,
                    started => { maintenance.Save(record = record with { LastOffsitePruneAt = started }); }) &&
                    !await PruneAsync(offsite, "second copy prune (monthly)", done, warnings, log, cancellationToken).ConfigureAwait(false))
                    record = record with { LastOffsitePruneAt = lastPrune };
            }

            // Trimming has no interval of its own and runs every night.
            var trimmed = TrimRunFolders(layout.Runs, now);
            // For example, a count of 1 gives "1 old run folder trimmed" and a count of 3 gives "3
            // old run folders trimmed".
            if (trimmed > 0) done.Add($"{trimmed} old run folder{(trimmed == 1 ? string.Empty : "s")} trimmed");
        }
        finally { maintenance.Save(record); }

        // A night where every due step only produced warnings also has no done items, so it reads
        // as "nothing due tonight".
        var summary = done.Count == 0 ? "nothing due tonight" : string.Join(", ", done);
        _logger.LogInformation("Maintenance for {Name}: {Summary}{Problems}", context.Plan.Name, summary,
            problems.Count == 0 ? string.Empty : "; " + string.Join("; ", problems));
        // A failed check is an amber result: the night is not "done".
        return problems.Count > 0
            ? new StageResult(new VerificationResult(VerificationStatus.Problem,
                string.Join("; ", problems) + (done.Count == 0 ? string.Empty : " (" + summary + ")")), 0, warnings)
            : new StageResult(new VerificationResult(VerificationStatus.Ok, summary), 0, warnings);
    }

    /// <summary>
    /// Puts the outcome into done or problems and returns whether restic ran the check. Only
    /// ResticException is caught here. Anything else leaves RunAsync, whose finally still saves the
    /// record.
    /// </summary>
    private async Task<bool> CheckAsync(
        ResticRepository repository, string? subset, string what, List<string> done,
        List<string> problems, System.Collections.Generic.List<string> warnings, RunLog log, CancellationToken cancellationToken)
    {
        try
        {
            log.Write($"REPO   maintenance                  {what} started");
            var result = await repository.CheckAsync(subset, cancellationToken).ConfigureAwait(false);
            if (result.IsClean) done.Add($"{what} clean");
            else
            {
                // At most the first three restic messages go into the problem text, so a check
                // with many errors stays one readable line.
                var detail = string.Join(" | ", result.Messages.Take(3));
                problems.Add($"{what} found {result.NumErrors} error{(result.NumErrors == 1 ? string.Empty : "s")} in {repository.Path}" +
                    (detail.Length == 0 ? string.Empty : ": " + detail) +
                    ". Keep the second copy; run Help, Save diagnostics bundle and get in touch.");
            }
            return true;
        }
        catch (ResticException ex)
        {
            // Busy, read only, or unavailable: say so and try again tomorrow.
            _logger.LogWarning(ex, "{What} did not run", what);
            warnings.Add($"{what} did not run: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns false only when restic refused the prune, which makes RunAsync put the earlier prune
    /// time back.
    /// </summary>
    private async Task<bool> PruneAsync(
        ResticRepository repository, string what, List<string> done, System.Collections.Generic.List<string> warnings, RunLog log, CancellationToken cancellationToken)
    {
        try
        {
            log.Write($"REPO   maintenance                  {what} started");
            await repository.PruneAsync(cancellationToken).ConfigureAwait(false);
            // The label depends on the what text starting with "local". A local label that starts
            // any other way would be reported as "second copy pruned".
            done.Add(what.StartsWith("local", StringComparison.Ordinal) ? "local pruned" : "second copy pruned");
            return true;
        }
        catch (ResticException ex)
        {
            _logger.LogWarning(ex, "{What} did not run", what);
            warnings.Add($"{what} did not run, tries again tomorrow: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Delete every file and subfolder from every run folder two months
    /// or older, keeping the run.json sidecar. Folder names are the
    /// run's local date.
    /// </summary>
    internal static int TrimRunFolders(string runsRoot, DateTimeOffset now)
    {
        // Day folders sit two levels down, as runsRoot/plan/yyyy-MM-dd. A name that does not parse
        // as such a date is left untouched.
        if (!Directory.Exists(runsRoot)) return 0;
        // Worked example: with today as day D, the cutoff is D − 60. A folder dated D − 60 passes
        // the >= test and is kept, while one dated D − 61 is trimmed.
        var cutoff = DateOnly.FromDateTime(now.LocalDateTime.Date).AddDays(-(int)KeepRunFolders.TotalDays);
        var trimmedCount = 0;
        foreach (var plan in Directory.EnumerateDirectories(runsRoot))
        foreach (var day in Directory.EnumerateDirectories(plan))
        {
            if (!DateOnly.TryParseExact(Path.GetFileName(day), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var date) || date >= cutoff) continue;
            // An I/O or access error stops work on this folder only. What it already deleted goes
            // uncounted and the rest waits for the next night. Errors while listing the plan or
            // day folders are outside this try and propagate.
            try
            {
                var anyRemoved = false;
                // The comparison ignores case, so a sidecar written as RUN.JSON is kept as well.
                foreach (var file in Directory.EnumerateFiles(day))
                    if (!string.Equals(Path.GetFileName(file), "run.json", StringComparison.OrdinalIgnoreCase))
                    { File.Delete(file); anyRemoved = true; }
                foreach (var folder in Directory.EnumerateDirectories(day))
                    { Directory.Delete(folder, recursive: true); anyRemoved = true; }
                // A folder trimmed on an earlier night holds only run.json. It removes nothing
                // now, so it is not counted again.
                if (anyRemoved) trimmedCount++;   // folders are counted by contents
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* tries again next night */ }
        }
        return trimmedCount;
    }
}
