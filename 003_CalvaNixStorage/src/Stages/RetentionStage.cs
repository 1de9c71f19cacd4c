using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Engine.Jobs;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Restic;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Storage.Stages;

/// <summary>
/// Retention: restic forget --keep-daily/--keep-monthly, confined to this plan's host and
/// connection tag so accounts do not thin each other's snapshots. Also thins the tagged
/// config bundles and the sync undo snapshots. Thinning only schedules deletion - getting
/// the size back is the job of MaintenanceStage's prune.
/// </summary>
public sealed class RetentionStage : IRunStage
{
    /// <summary>
    /// How many sync undo snapshots survive a forget, whatever days or months. Cheap - the
    /// metadata is a few kilobytes each - and kept apart from time so a long gap, a missed
    /// week, or monthly thinning can not drop the ones an outage still needs.
    /// </summary>
    public const int SyncUndoToKeep = 200;

    /// <summary>
    /// How many config bundles are kept, separately from the backups' own count: settings
    /// and token bundles are a few kilobytes each, and this is what a settings deletion can
    /// still be undone from after an accident.
    /// </summary>
    public const int ConfigBundlesToKeep = 14;

    private readonly RepositorySetup _setup;
    private readonly SettingsStore _settings;
    private readonly ILogger<RetentionStage> _logger;

    public RetentionStage(RepositorySetup setup, SettingsStore settings, ILogger<RetentionStage> logger)
    {
        _setup = setup;
        _settings = settings;
        _logger = logger;
    }

    public BackupItemKind Kind => BackupItemKind.Retention;

    public async Task<StageResult> RunAsync(StageContext context, CancellationToken cancellationToken)
    {
        ResticRepository repo;
        // A missing passphrase or an unopenable repository ends the stage as a problem instead of
        // throwing; other exceptions still propagate.
        // The passphrase is asked for here rather than in the first restic call, where only
        // restic's own failures are caught.
        try { repo = _setup.OpenLocal(); _setup.RequirePassphrase(); }
        catch (Exception exception) when (exception is PassphraseMissingException or InvalidOperationException or ResticNotFoundException)
        { return StageResult.Problem(exception.Message); }

        var plan = context.Plan;
        var warnings = new List<string>();
        try
        {
            var policy = RepositorySetup.ToPolicy(_settings.Current.Retention);
            // Confined to this plan's host and its connection tag, so forgetting here never thins
            // another connection's or account's snapshots. Pruning is left off; this only marks
            // snapshots, and the space comes back in a later stage.
            var groups = await repo.ForgetAsync(policy, prune: false, plan.Name,
                    new[] { SnapshotStage.ConnectionTag(plan.Profile.Id) }, cancellationToken)
                .ConfigureAwait(false);
            // Keep and Remove can be null in a group, so each counts as zero; the totals are
            // backup snapshots only, not config bundles or undo snapshots.
            var kept = groups.Sum(group => group.Keep?.Count ?? 0);
            var removed = groups.Sum(group => group.Remove?.Count ?? 0);

            // A failure in these two secondary forgets becomes a warning, so the backup thinning
            // above still reports as passed.
            try
            {
                // Config bundles are kept by count alone under their own host; the sync undo
                // snapshots keep a fixed count plus the daily policy.
                // Bundles are grouped under the fixed "calvanix" host rather than the plan
                // name, so this keeps the latest 14 bundles across every plan, not per plan.
                await repo.ForgetAsync(new RetentionPolicy(ConfigBundlesToKeep, 0, 0, 0, 0), prune: false, ConfigBundle.Host,
                    new[] { "config" }, cancellationToken).ConfigureAwait(false);
                // The undo snapshots keep the 200 most recent plus the daily slots of the backup
                // policy; monthly and the other counts are zero, so the fixed count, not time, is
                // the floor.
                await repo.ForgetAsync(
                        new RetentionPolicy(SyncUndoToKeep, policy.KeepDaily, 0, 0, 0),
                        prune: false, plan.Name, new[] { SnapshotStage.SyncTag(plan.Profile.Id) },
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (ResticException configException)
            { warnings.Add("config bundles not trimmed: " + configException.Message); }

            var summary = $"kept {kept}, removed {removed}";
            _logger.LogInformation("Retention for {Name}: {Summary}", plan.Name, summary);

            // The bytes figure is zero because forgetting without a prune adds nothing and frees
            // nothing yet.
            return new StageResult(
                    new VerificationResult(VerificationStatus.Ok, summary, null, kept),
                    0L, warnings);
        }
        catch (ResticException exception)
        {
            _logger.LogError(exception, "Retention for {Name} failed", plan.Name);
            return StageResult.Problem(exception.Message);
        }
    }
}
