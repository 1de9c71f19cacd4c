using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;
using CalvaNix.Core.Settings;
using CalvaNix.Engine.Jobs;
using CalvaNix.Storage.Offsite;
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
/// The second copy, last of a run's stages: copy the local repository's
/// snapshots to the offsite folder, so a sync client (Dropbox/OneDrive)
/// sees ordinary files it can upload. It may lag behind; it must not
/// drift away from local (local-repository.md). An unreachable offsite
/// folder returns an amber result and the next night's run tries again;
/// a full disk there is reported in the same words as the other stages.
/// </summary>
public sealed class OffsiteCopyStage : IRunStage
{
    public BackupItemKind Kind => BackupItemKind.OffsiteCopy;

    private readonly RepositorySetup _setup;
    private readonly SettingsStore _settings;
    private readonly ILogger<OffsiteCopyStage> _logger;

    public OffsiteCopyStage(RepositorySetup setup, SettingsStore settings, ILogger<OffsiteCopyStage> logger)
    {
        _setup = setup;
        _settings = settings;
        _logger = logger;
    }

    public async Task<StageResult> RunAsync(StageContext context, CancellationToken cancellationToken)
    {
        var layout = _setup.Layout;
        // Neither skip marks the offsite state as failed: one records it as not set up, the other
        // as not needed this run.
        if (layout?.OffsiteRepo is null)
            return StageResult.Skip("no offsite folder configured") with
            { Apply = state => state with { Offsite = OffsiteState.NotConfigured } };
        if (context.Run.State.SnapshotId is null)
            return StageResult.Skip("no snapshot this run, nothing to copy") with
            { Apply = state => state with { Offsite = OffsiteState.Skipped } };

        var offsiteFolder = layout.OffsiteRepo;
        // A configured but absent repository is a failure rather than a skip, so the run turns
        // amber until it is created.
        if (!layout.OffsiteRepoExists)
            return Failed("the offsite repository at " + offsiteFolder + " is missing; open Backups, Set up repository to create it");

        ResticRepository offsite; string passphrase;
        // OpenOffsite is expected to return a repository here because OffsiteRepoExists was
        // checked just above.
        try { offsite = _setup.OpenOffsite()!; passphrase = _setup.RequirePassphrase(); }
        catch (Exception ex) when (ex is PassphraseMissingException or InvalidOperationException or ResticNotFoundException)
        { return Failed(ex.Message); }

        var warnings = new List<string>();
        var report = SyncFolderInspector.Inspect(offsiteFolder, null, null);
        // The inspector's pinning advice is dropped because this stage pins the folder itself
        // after copying.
        warnings.AddRange(report.Warnings.Where(warning => !warning.Contains("pins it on the next copy", StringComparison.Ordinal)));
        // Sync conflict files are moved aside before restic runs, so restic sees only its own
        // files in the repository.
        var quarantine = ConflictQuarantine.Scan(offsiteFolder, true);
        if (quarantine.Moved > 0)
        {
            warnings.Add($"{quarantine.Moved} foreign file(s) (sync conflicts) moved to {ConflictQuarantine.QuarantineFolderFor(offsiteFolder)}");
            context.Run.Log.Write($"REPO   offsite copy                 quarantined {quarantine.Moved} foreign file(s): {string.Join(", ", quarantine.Files.Take(3))}");
        }

        try
        {
            // Size and snapshot count are taken before the copy so that the growth and the number
            // copied can be reported.
            var before = FolderSize(offsiteFolder);
            var alreadyThere = (await offsite.SnapshotsAsync(null, [], cancellationToken).ConfigureAwait(false)).Count;
            await offsite.CopyFromAsync(layout.LocalRepo, passphrase,
                Array.Empty<string>(), _settings.Current.OffsitePackSizeMiB, cancellationToken).ConfigureAwait(false);

            var after = (await offsite.SnapshotsAsync(null, [], cancellationToken).ConfigureAwait(false)).Count;
            // Compare by the connection tag in both repositories.
            var tag = SnapshotStage.ConnectionTag(context.Plan.Profile.Id);
            var localShots = await _setup.OpenLocal().SnapshotsAsync(context.Plan.Name,
                [tag],
                cancellationToken: cancellationToken).ConfigureAwait(false);
            var offsiteShots = await offsite.SnapshotsAsync(null,
                [tag], cancellationToken).ConfigureAwait(false);
            // A lagging copy is a warning, not a failure: the next run copies what is missing.
            var missing = Missing(localShots, offsiteShots);
            if (missing.Count > 0)
                warnings.Add($"{missing.Count} snapshot(s) of {context.Plan.Name} are not in the second copy yet; the next run copies them");

            // Keep the offsite copy bounded by the local retention rules
            // (local-repository.md).
            var policy = RepositorySetup.ToPolicy(_settings.Current.Retention);
            // Stays 0 when the plan's retention throws, so the summary omits the forgotten count.
            var removed = 0;
            try
            {
                // Only snapshots forgotten under the plan's own policy count toward removed; the
                // config and sync snapshot passes are not counted.
                var forgotten = await offsite.ForgetAsync(policy, false, context.Plan.Name,
                    [tag], cancellationToken).ConfigureAwait(false);
                removed = forgotten.Sum(group => group.Remove?.Count ?? 0);
                // The config and sync tagged snapshots have their own fixed limits, apart from the
                // plan's retention.
                await offsite.ForgetAsync(new RetentionPolicy(RetentionStage.ConfigBundlesToKeep, 0, 0, 0, 0), false,
                    "calvanix", ["config"], cancellationToken).ConfigureAwait(false);
                // The sync tag keeps the last 200 snapshots plus the plan's daily count.
                await offsite.ForgetAsync(new RetentionPolicy(RetentionStage.SyncUndoToKeep, policy.KeepDaily, 0, 0, 0), false, context.Plan.Name,
                    [SnapshotStage.SyncTag(context.Plan.Profile.Id)], cancellationToken).ConfigureAwait(false);
            }
            catch (ResticException ex)
            {
                // A retention failure does not fail the copy, which has already finished.
                warnings.Add("offsite retention not applied: " + ex.Message);
            }

            var pinned = Pinning.Pin(offsiteFolder, true);
            // Sizes can shrink as well as grow (retention, dedup settling):
            // the stats line must never be negative.
            var grown = Math.Max(0, FolderSize(offsiteFolder) - before);
            // Both counts are taken before retention runs, so the
            // difference is what this copy added.
            var copied = Math.Max(0, after - alreadyThere);
            var summary = $"{copied} snapshot(s) copied, {SnapshotStage.Bytes(grown)} handed to {report.Client?.Client ?? "the sync folder"}" +
                (removed > 0 ? $", {removed} old snapshot(s) forgotten offsite" : string.Empty) +
                (missing.Count > 0 ? $", {missing.Count} not yet in the second copy" : string.Empty) +
                (pinned > 0 ? $", {pinned} entries pinned" : string.Empty);
            _logger.LogInformation("Offsite copy for {Name}: {Summary}", context.Plan.Name, summary);
            // The snapshot count reported is after, the count measured before retention ran.
            return new StageResult(new VerificationResult(VerificationStatus.Ok, summary, null, after),
                grown, warnings) with
            { Apply = state => state with { Offsite = OffsiteState.HandedToSync } };
        }
        catch (ResticException ex)
        {
            _logger.LogError(ex, "Offsite copy for {Name} failed", context.Plan.Name);
            // A full disk gets the same wording the other stages use; any other restic error
            // passes its message through.
            return Failed(ex switch
            {
                ResticDiskFullException full => SnapshotStage.DiskFullWords(full, offsiteFolder, false, RepositoryHealth.FreeBytes),
                _ => ex.Message
            }) with { Warnings = warnings };
        }
    }

    /// <summary>A problem result that marks the second copy as failed.</summary>
    private static StageResult Failed(string message) => StageResult.Problem(message) with
    { Apply = state => state with { Offsite = OffsiteState.Failed } };

    /// <summary>Snapshots in the local repository the offsite one lacks,
    /// by id or by the id an offsite snapshot was copied from.</summary>
    internal static IReadOnlyList<string> Missing(
        IReadOnlyList<ResticSnapshot> local, IReadOnlyList<ResticSnapshot> offsite)
    {
        // A copied snapshot gets a new id offsite, with Original holding the source id, so both
        // ids count as present.
        var present = new HashSet<string>(offsite.Select(snapshot => snapshot.Id), StringComparer.Ordinal);
        present.UnionWith(offsite.Select(snapshot => snapshot.Original).OfType<string>());
        return local.Where(snapshot => !present.Contains(snapshot.Id)).Select(snapshot => snapshot.Id).ToList();
    }

    /// <summary>Total bytes of the files under a folder.</summary>
    internal static long FolderSize(string folder)
    {
        try
        {
            // Any unreadable entry makes the whole size 0, so the growth figure can be understated
            // but never throws.
            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length);
        }
        catch (IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
    }
}
