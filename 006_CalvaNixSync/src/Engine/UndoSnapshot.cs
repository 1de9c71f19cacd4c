using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.History;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Restic;
using CalvaNix.Storage.Stages;
using CalvaNix.Sync.State;
using CalvaNix.Transport.Abstractions;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Sync.Engine;

/// <summary>
/// The undo record of one push: before files on the server are overwritten or deleted, their
/// current bytes go into the backup repository as one snapshot. It carries the connection's sync
/// tag and host, which the retention stage thins sync snapshots by, and lays the files out where a
/// backup stages them, so History lists it beside the backups and restores from it to the server.
/// </summary>
public sealed class UndoSnapshot(RepositorySetup setup, AppPaths paths, ILogger<UndoSnapshot> logger)
{
    /// <summary>
    /// Saves the server copy of each path and returns the snapshot id; null when none was saved
    /// (all gone from the server, or outside every folder the backups keep).
    /// </summary>
    public async Task<string?> CaptureAsync(
        ConnectionProfile connection,
        Site site,
        StagingPathMap stagingMap,
        PathMap map,
        IFileSystem fileSystem,
        IReadOnlyCollection<string> relativePaths,
        IProgress<string>? status,
        CancellationToken cancellationToken)
    {
        // One folder per site, so restic's forget, which groups by host and paths, thins a site's
        // undo snapshots together.
        var root = Path.Combine(paths.TempRoot, "undo", site.Id.ToString("N"));
        try
        {
            var saved = 0;
            foreach (var relative in relativePaths)
            {
                var live = map.ToRemote(relative);
                if (stagingMap.ToVirtual(live) is not { } virtualPath)
                {
                    logger.LogWarning("No undo copy of {Path}: it lies outside the folders the backups of {Site} keep", live, site.Name);
                    continue;
                }

                var local = Path.Combine(root, virtualPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                try
                {
                    await using var file = File.Create(local);
                    await fileSystem.DownloadAsync(live, file, null, cancellationToken).ConfigureAwait(false);
                    saved++;
                }
                catch (RemotePathNotFoundException)
                {
                    // Gone since it was looked at: nothing of it to keep.
                    File.Delete(local);
                }
            }

            if (saved == 0) return null;
            status?.Report($"Saving {saved:N0} server version{(saved == 1 ? "" : "s")} to History…");
            var options = new BackupOptions { Host = connection.Name, Tags = [SnapshotStage.SyncTag(connection.Id)] };
            var (summary, _) = await setup.OpenLocal().BackupAsync([root], options, null, null, cancellationToken).ConfigureAwait(false);
            logger.LogInformation("Undo snapshot {Id} of {Site}: {Count} server versions", summary.SnapshotId, site.Name, saved);
            return summary.SnapshotId;
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
        }
    }
}
