using CalvaNix.App.Wizard;
using CalvaNix.Storage.Offsite;
using CalvaNix.Storage.Repo;

namespace CalvaNix.App.Services;

/// <summary>The entry point's view of the rebuild tool — see <see cref="IRebuildService"/>.</summary>
/// <remarks>Answers the question of where the rebuilt copy's backups go — see <see cref="ChooseBackupRoot"/>.</remarks>
public sealed class RebuildService : IRebuildService
{
    private readonly RepositoryRebuild _rebuild;
    private readonly IDrives _drives;
    private readonly Func<IReadOnlyList<SyncRoot>> _syncRoots;

    public RebuildService(RepositoryRebuild rebuild, IDrives drives, Func<IReadOnlyList<SyncRoot>> syncRoots)
    {
        _rebuild = rebuild;
        _drives = drives;
        _syncRoots = syncRoots;
    }

    /// <summary>See <see cref="IRebuildService.Inspect"/>.</summary>
    public RebuildSource Inspect(string folder) => RepositoryRebuild.Inspect(folder, _syncRoots());

    /// <summary>See <see cref="IRebuildService.ReadAsync"/>.</summary>
    public Task<Storage.Repo.ConfigBundle.Bundle> ReadAsync(RebuildSource source, string passphrase, CancellationToken cancellationToken) =>
        _rebuild.ReadAsync(source, passphrase, cancellationToken);

    /// <summary>See <see cref="IRebuildService.ApplyAsync"/>.</summary>
    /// <remarks>Fails when no backup root can be chosen.</remarks>
    public Task<RebuildReport> ApplyAsync(RebuildSource source, string passphrase, Storage.Repo.ConfigBundle.Bundle bundle, Action<string> report, CancellationToken cancellationToken)
    {
        // The sync roots are fetched again on each call, so the choice uses the current list.
        var folder = ChooseBackupRoot(source, bundle, _drives, _syncRoots()) ??
            throw new InvalidOperationException("No built-in drive on this PC has room for the backups. Plug one in or free some space, then try again.");
        return _rebuild.ApplyAsync(source, passphrase, bundle, folder, report, cancellationToken);
    }

    /// <summary>Where the restored copy's backups go: the backup drive itself when that is what the source was, else the configuration's saved location, else the recommended choice.</summary>
    /// <remarks><para>The saved location in <paramref name="bundle"/> counts only when the recommended-folder check finds nothing wrong with it.</para>
    /// <para>What it falls back to is the same recommendation made from the live drive list.</para></remarks>
    public static string? ChooseBackupRoot(RebuildSource source, Storage.Repo.ConfigBundle.Bundle bundle, IDrives drives, IReadOnlyList<SyncRoot> syncRoots)
    {
        // A repository opened in place on its drive keeps its backups there, whatever the saved
        // settings say.
        if (source.Kind == RebuildSourceKind.LocalRepository && source.BackupRootInPlace is { } root) return root;
        var saved = bundle.Settings?.BackupRoot;
        // An empty or missing saved location, or one the check finds a reason against, falls
        // through to the recommendation.
        if (saved is { Length: > 0 } && RecommendedFolder.Check(saved, drives, syncRoots).Reason is null) return saved;
        // Null when no drive is suitable, which ApplyAsync turns into an error.
        return RecommendedFolder.Choose(drives.List(), syncRoots)?.Path;
    }
}
