using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;
using CalvaNix.Core.Settings;
using CalvaNix.Engine.Jobs;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Restic;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.HostKeys;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace CalvaNix.Storage.Stages;

/// <summary>
/// The snapshot stage: a restic backup of the staging folder, with the run and date as
/// tags so maintenance can find this run's snapshot. Records the snapshot id in the run
/// state and saves a config bundle beside the data.
/// </summary>
public sealed class SnapshotStage : IRunStage
{
    public const string ConnectionTagPrefix = "conn:";
    public const string RunTagPrefix = "run:";
    public const string DateTagPrefix = "date:";
    public const string AccountTag = "kind:account";
    public const string ServerTag = "kind:server";
    public const string PartialTag = "partial";

    /// <summary>
    /// The tag sync snapshots carry, one per connection, so a sync's own changes get
    /// undone separately from backup snapshots and the two retentions run independently.
    /// </summary>
    public const string SyncTagPrefix = "sync:";

    private readonly RepositorySetup _setup;
    private readonly ProfileStore _profiles;
    private readonly BackupCatalogStore _catalog;
    private readonly SettingsStore _settings;
    private readonly SyncProfileStore? _syncProfiles;
    private readonly HostKeyStore? _hostKeys;
    private readonly ILogger<SnapshotStage> _logger;

    public SnapshotStage(RepositorySetup setup, ProfileStore profiles, BackupCatalogStore catalog,
        SettingsStore settings, ILogger<SnapshotStage> logger)
        : this(setup, profiles, catalog, settings, null, null, logger)
    {
    }

    public SnapshotStage(RepositorySetup setup, ProfileStore profiles, BackupCatalogStore catalog,
        SettingsStore settings, SyncProfileStore? syncProfiles, HostKeyStore? hostKeys, ILogger<SnapshotStage> logger)
    {
        _syncProfiles = syncProfiles;
        _hostKeys = hostKeys;
        _setup = setup;
        _profiles = profiles;
        _catalog = catalog;
        _settings = settings;
        _logger = logger;
    }

    public BackupItemKind Kind => BackupItemKind.Snapshot;

    /// <summary>The tag a connection's snapshots carry; maintenance targets it per connection.</summary>
    public static string ConnectionTag(Guid connectionId)
        => ConnectionTagPrefix + connectionId.ToString("N");

    /// <summary>
    /// The tag one connection's sync snapshots carry. Prefix-distinct from the backup tag
    /// (<c>sync:</c> against <c>conn:</c>) so the undo snapshots and the backup snapshots
    /// are separate cohorts with their own schedules.
    /// </summary>
    public static string SyncTag(Guid connectionId)
        => SyncTagPrefix + connectionId.ToString("N");

    public static IReadOnlyList<string> TagsFor(BackupPlan plan, BackupRunState state)
    {
        // The connection tag must come from the same helper retention filters on; a different
        // format would leave these snapshots outside every forget. The run tag uses the "N"
        // format, 32 hex digits with no dashes.
        var tags = new List<string>
        {
            ConnectionTag(plan.Profile.Id), RunTagPrefix + state.RunId.ToString("N"),
            DateTagPrefix + OutputLayout.DateFolderName(plan.Date),
            plan.IsServer ? ServerTag : AccountTag
        };
        // Partial runs carry an extra tag so they can be told apart; they still share the
        // connection tag and are thinned with the rest.
        if (plan.IsPartial) tags.Add(PartialTag);
        return tags;
    }

    public async Task<StageResult> RunAsync(StageContext context, CancellationToken cancellationToken)
    {
        ResticRepository repo;
        // The passphrase is asked for here rather than in the first restic call, where only
        // restic's own failures are caught.
        try { repo = _setup.OpenLocal(); _setup.RequirePassphrase(); }
        catch (Exception exception) when (exception is PassphraseMissingException or InvalidOperationException or ResticNotFoundException)
        { return StageResult.Problem(exception.Message); }

        var plan = context.Plan;

        // The exclude keeps a crashed run's partly written .bugout-part files out of the
        // snapshot.
        var options = new BackupOptions
        {
            Host = plan.Name,
            Tags = TagsFor(plan, context.Run.State),
            Excludes = new[] { "*.bugout-part" }
        };
        try
        {
            // restic's status ticks report the bytes done so far.
            var progress = new InlineProgress<BackupStatus>(status => context.Progress.Report(status.BytesDone));
            var (summary, concerns) = await repo.BackupAsync(
                new[] { plan.StagingRoot }, options, null, progress, cancellationToken)
                .ConfigureAwait(false);

            // A config bundle that would not save still leaves a good snapshot: its warning
            // joins the ones the backup itself listed.
            var all = new List<string>(concerns);
            // Saved only after the data snapshot succeeded; if the backup throws, no bundle is
            // attempted.
            all.AddRange(await SaveConfigAsync(repo, cancellationToken).ConfigureAwait(false));

            // Ids shorter than 8 characters are shown whole rather than throwing on the slice.
            var idShort = summary.SnapshotId is { Length: >= 8 } id ? id[..8] : summary.SnapshotId;
            var verification = new VerificationResult(VerificationStatus.Ok,
                $"snapshot {idShort}: {summary.TotalFilesProcessed:N0} files, {summary.FilesNew:N0} new, "
                + $"{summary.FilesChanged:N0} changed, {Bytes(summary.DataAdded)} added to the repository",
                summary.TotalFilesProcessed, summary.TotalFilesProcessed);
            _logger.LogInformation("Snapshot {Id} for {Name}: {Files} files, {Added} bytes added",
                idShort, plan.Name, summary.TotalFilesProcessed, summary.DataAdded);
            // The snapshot id is written into the run state through the updater, and only on
            // success; failures leave the state untouched.
            return new StageResult(verification, summary.DataAdded, all,
                state => state with { SnapshotId = summary.SnapshotId });
        }
        catch (ResticException exception)
        {
            _logger.LogError(exception, "Snapshot for {Name} failed", plan.Name);
            // Any restic failure, including a full disk, ends as a problem result; the repository
            // path is given so the message can name the drive.
            return ResultFor(exception, repo.Path);
        }
    }

    /// <summary>
    /// How a failed restic run is recorded. A full disk earns its own fatal class so the
    /// history reads like the problems a person can act on rather than like a crash - and
    /// so the message can say where it was and where it was not.
    /// </summary>
    public static StageResult ResultFor(ResticException exception, string repositoryPath,
        Func<string, long?>? freeBytes = null)
    {
        // Only a full disk gets the fatal DiskFull class; every other restic error stays an
        // ordinary problem with restic's message.
        if (exception is not ResticDiskFullException diskFull)
        { return StageResult.Problem(exception.Message); }

        // The free-space probe can be injected; without one it measures the real drive.
        var words = DiskFullWords(diskFull, repositoryPath, isBackupFolder: true,
            freeBytes ?? RepositoryHealth.FreeBytes);
        return StageResult.Problem(words) with { Fatal = RunFailure.DiskFull };
    }

    internal static string DiskFullWords(ResticDiskFullException exception, string repositoryPath,
        bool isBackupFolder, Func<string, long?> freeBytes)
    {
        // A null reading means the drive could not be measured and counts like a low one.
        var free = freeBytes(repositoryPath);
        // When the repository's drive is low or cannot be measured, it gets the usual
        // advice; otherwise some other drive restic writes to ran out.
        if (free is null || free < RepositoryHealth.MinimumFreeBytes)
            return DiskFull.Message(repositoryPath, isBackupFolder);

        // Reached only when the repository drive has at least the minimum free, so the full drive
        // is elsewhere, such as a temp or cache folder.
        return $"A drive restic writes to is full, and it is not {DiskFull.DriveOf(repositoryPath)} "
               + $"({Bytes(free.Value)} free). Free some space on the full drive and run Back up now. "
               + $"restic said: {ResticException.Tail(exception.StandardError)}";
    }

    /// <summary>
    /// Writes the config bundle next to the data it describes: settings, profiles, catalog,
    /// sync profiles and known host keys, encrypted by the same repository key and tagged to
    /// be found again. Best effort - a run that backed up its data is not failed over a bundle
    /// that would not go, and the customer is told the copy was not made.
    /// </summary>
    private async Task<IReadOnlyList<string>> SaveConfigAsync(ResticRepository repo, CancellationToken cancellationToken)
    {
        try
        {
            // Three parts only, such as 1.4.2; null if the assembly has no version.
            var version = typeof(SnapshotStage).Assembly.GetName().Version?.ToString(3);
            await ConfigBundle.SaveAsync(repo, ConfigBundle.Build(_profiles, _catalog, _settings, version,
                _syncProfiles, _hostKeys?.All), cancellationToken).ConfigureAwait(false);
            // An empty list adds no warnings to the backup's own.
            return Array.Empty<string>();
        }
        catch (ResticException exception)
        {
            _logger.LogWarning(exception, "Config bundle snapshot failed");
            return new[] { "config bundle not saved: " + exception.Message };
        }
    }

    /// <summary>
    /// Binary units: 1536 gives "2 KB" (N0 rounds 1.5 up), 5,242,880 gives "5.0 MB", and
    /// 1,073,741,824 gives "1.00 GB". Values under 1024, including negatives, print as plain bytes.
    /// </summary>
    public static string Bytes(long value)
        => value >= 1024L * 1024 * 1024 ? $"{value / 1024.0 / 1024 / 1024:N2} GB"
            : value >= 1024 * 1024 ? $"{value / 1024.0 / 1024:N1} MB"
            : value >= 1024 ? $"{value / 1024.0:N0} KB" : $"{value} B";
}
