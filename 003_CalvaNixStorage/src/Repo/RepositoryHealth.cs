using CalvaNix.Core.Settings;
using CalvaNix.Storage.Restic;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Storage.Repo;

/// <summary>
/// What the repositories look like right now: which id the local one has, and which id the offsite
/// copy has when it opens. Nothing here changes either repository.
/// </summary>
public sealed record RepositoryProbe(string RepositoryId, string? OffsiteRepositoryId);

/// <summary>
/// Ok false always comes with a Reason and the drive that was short; Ok true carries no Reason.
/// </summary>
public sealed record SpaceCheck(bool Ok, string? Reason, string Drive, long FreeBytes, long NeededBytes);

/// <summary>
/// Opens the repositories, finds out what is in them, and keeps <see cref="AppSettings.RepositoryId"/>
/// agreeing with what the local one actually is, which means a repository that has been moved or
/// rebuilt cannot be written into as though it were still who it was before.
/// </summary>
public sealed class RepositoryHealth : IRepositoryHealth
{
    /// <summary>The backup needs room to build and a little to spare; below this there may not be room once it has.</summary>
    public static readonly long MinimumFreeBytes = 2L * 1024 * 1024 * 1024;

    private readonly RepositorySetup _setup;
    private readonly SettingsStore _settings;
    private readonly Func<string, long?> _freeBytes;
    private readonly ILogger<RepositoryHealth> _logger;

    public RepositoryHealth(RepositorySetup setup, SettingsStore settings, ILogger<RepositoryHealth> logger)
        : this(setup, settings, FreeBytes, logger)
    {
    }

    public RepositoryHealth(
        RepositorySetup setup,
        SettingsStore settings,
        Func<string, long?> freeBytes,
        ILogger<RepositoryHealth> logger)
    {
        _setup = setup;
        _settings = settings;
        _freeBytes = freeBytes;
        _logger = logger;
    }

    public async Task<RepositoryProbe> ProbeAsync(CancellationToken cancellationToken)
    {
        var local = await _setup.OpenLocal().CatConfigAsync(cancellationToken).ConfigureAwait(false);

        // Runs after the local config has been read, so a missing repository or a wrong key fails
        // there first and is reported as that rather than as a lock problem.
        await UnlockStaleAsync(cancellationToken).ConfigureAwait(false);

        // Best-effort: a failure here must never escape to block a backup. If the offsite
        // repository is absent or unreachable, offsiteId stays null and the run continues normally.
        string? offsiteId = null;
        var layout = _setup.Layout;
        if (layout is not null && layout.OffsiteRepoExists)
        {
            var offsite = _setup.OpenOffsite();
            if (offsite is not null)
            {
                try
                {
                    var offsiteConfig = await offsite.CatConfigAsync(cancellationToken).ConfigureAwait(false);
                    offsiteId = offsiteConfig.Id;
                }
                catch (ResticException exception)
                {
                    // Opening the offsite copy is best-effort: an offline, passphrase-changed, or
                    // moved second copy must never block the local backup. The run continues with
                    // a null offsiteId.
                    _logger.LogWarning(exception, "The second copy could not be opened");
                }
            }
        }

        // Compared ordinally so an id differing only in case is still a different repository.
        // Settings are written only on a change, so an unchanged repository causes no save.
        if (!string.Equals(_settings.Current.RepositoryId, local.Id, StringComparison.Ordinal))
        {
            _settings.Update(s => s with { RepositoryId = local.Id });
        }

        return new RepositoryProbe(local.Id, offsiteId);
    }

    /// <summary>
    /// Clears locks a crashed run left behind. A repository is exclusive while a backup writes to
    /// it, and an abandoned lock would keep every later attempt out.
    /// </summary>
    private async Task UnlockStaleAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _setup.UnlockAllAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ResticException exception)
        {
            _logger.LogWarning(exception, "Stale locks could not be cleared before the run; the run goes ahead");
        }
    }

    public SpaceCheck CheckSpace(long? lastDataAdded)
    {
        var layout = _setup.Layout
            ?? throw new InvalidOperationException("No backup root is set.");

        return CheckSpace(layout, lastDataAdded, _freeBytes);
    }

    /// <summary>
    /// Says what is wrong with the repository in plain words, below the library's own message. Null
    /// when there is nothing to explain, which is the common case.
    /// </summary>
    public static string? Describe(Exception exception, RepositoryLayout? layout)
    {
        // Falls back to a generic phrase so the messages still read properly when no backup root
        // is set.
        var local = layout?.LocalRepo ?? "the backup folder";

        return exception switch
        {
            PassphraseMissingException =>
                "The key to your backups is not on this PC. Open BugOut Backup and enter it under Backups, Set up backups.",

            ResticPasswordException =>
                "The key stored on this PC does not open the backups. Open BugOut Backup, choose Backups, Set up backups, and enter the key from your recovery sheet.",

            ResticRepositoryMissingException =>
                $"The backups at {local} are missing. Is the drive connected? Plug it in and run Back up now, or pick the folder again in Settings.",

            ResticNotFoundException =>
                "restic.exe is missing beside CalvaNix.exe. Reinstall BugOut Backup.",

            ResticDiskFullException =>
                Core.Paths.DiskFull.Message(local, true),

            ResticException restic =>
                $"The backups at {local} could not be opened: {restic.Message}",

            _ => null,
        };
    }

    /// <summary>
    /// Checks the drives rather than the repositories, which <c>restic stats</c> can do but far too
    /// slowly to ask before every day's run. Both drives are checked: the offsite copy filling up
    /// would otherwise surface as a failed second run. An unreadable free-space figure counts as
    /// enough, because refusing to run because a check failed would be the wrong way round.
    /// </summary>
    public static SpaceCheck CheckSpace(RepositoryLayout layout, long? lastDataAdded, Func<string, long?> freeBytes)
    {
        // Twice the last run's added data, never below the floor: 3 GB added last time needs 6 GB,
        // and 500 MB added needs the 2 GB minimum. A missing or negative figure counts as zero, so
        // only the floor applies.
        var needed = Math.Max(MinimumFreeBytes, 2 * Math.Max(0, lastDataAdded ?? 0));

        foreach (var (folder, isMainDrive) in new[]
                 {
                     (layout.BackupRoot, true),
                     (layout.OffsiteRepo, false),
                 })
        {
            if (folder is null)
            {
                continue;
            }

            var free = freeBytes(folder);
            if (free is null)
            {
                continue;
            }

            // The first drive short of space is the only one reported, and the main drive is
            // checked before the offsite one.
            if (free.Value < needed)
            {
                var drive = Core.Paths.DiskFull.DriveOf(folder);

                return new SpaceCheck(
                    false,
                    $"The drive {drive} has {Bytes(free.Value)} free; the backup needs about {Bytes(needed)}. " +
                    $"Free some space{(isMainDrive ? ", or move the backup folder in Settings," : " on the drive of the second copy")} " +
                    "and run Back up now.",
                    drive,
                    free.Value,
                    needed);
            }
        }

        // Drive and free bytes are empty and zero on success; only Needed carries a value that
        // callers can show.
        return new SpaceCheck(true, null, string.Empty, 0, needed);
    }

    /// <summary>Null when the drive cannot be read, in which case the run is not stopped for it.</summary>
    public static long? FreeBytes(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }

            var drive = new DriveInfo(root);

            // A drive that is not ready, such as an unplugged removable one, reports no figure and
            // so does not stop the run.
            return drive.IsReady ? drive.AvailableFreeSpace : null;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Uses binary units, so 1,610,612,736 bytes shows as 1.5 GB and 5,242,880 bytes as 5 MB.
    /// </summary>
    private static string Bytes(long value)
        => value >= 1024L * 1024 * 1024
            ? $"{value / (1024.0 * 1024 * 1024):N1} GB"
            : value >= 1024L * 1024
                ? $"{value / (1024.0 * 1024):N0} MB"
                : $"{value / 1024.0:N0} KB";
}
