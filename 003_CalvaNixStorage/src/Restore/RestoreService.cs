using System.Diagnostics;
using System.IO.Compression;
using CalvaNix.Core.Paths;
using CalvaNix.Storage.History;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Restic;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Storage.Restore;

/// <summary>
/// Gets files back out of a snapshot onto this PC: into a folder, into a zip, or one file under a
/// name of the user's choosing. Each selected item lands as <c>folder/NAME</c>, the way a copy out
/// of a file pane would, not under the staging path it was backed up from.
/// </summary>
public sealed class RestoreService
{
    private readonly RepositorySetup _setup;
    private readonly ILogger<RestoreService> _logger;

    public RestoreService(RepositorySetup setup, ILogger<RestoreService> logger)
    {
        _setup = setup;
        _logger = logger;
    }

    /// <summary>Restores the selected virtual paths into a folder, replacing files of the same name.</summary>
    public async Task<RestoreResult> RestoreToFolderAsync(SnapshotIndex index, IReadOnlyList<string> paths,
        string folder, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var watch = Stopwatch.StartNew();
        var repository = _setup.Open(index.FromSecondCopy);
        // restic restores "snapshot:folder" with that folder as the root, so the items of one
        // parent folder come back at the top of the target, picked out by name.
        foreach (var group in paths.Select(RemotePath.Normalize).GroupBy(RemotePath.GetParent, StringComparer.Ordinal))
        {
            progress?.Report($"Restoring {group.Count():N0} item(s) from {group.Key}…");
            var options = new RestoreOptions { Includes = group.Select(p => "/" + RemotePath.GetFileName(p)).ToList() };
            await repository.RestoreAsync($"{index.SnapshotId}:{index.ToRestic(group.Key)}", folder, options, ct)
                .ConfigureAwait(false);
        }

        var (files, bytes) = Measure(index, paths);
        _logger.LogInformation("Restored {Files} file(s) from snapshot {Id} to {Folder}", files, index.Snapshot.ShortId, folder);
        return new RestoreResult(files, bytes, folder, [], watch.Elapsed);
    }

    /// <summary>Restores the selection into a zip, each item at the top of the archive.</summary>
    public async Task<RestoreResult> RestoreToZipAsync(SnapshotIndex index, IReadOnlyList<string> paths,
        string zipPath, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var watch = Stopwatch.StartNew();
        var temp = Path.Combine(Path.GetTempPath(), "CalvaNix", "zip-" + Guid.NewGuid().ToString("N"));
        try
        {
            var restored = await RestoreToFolderAsync(index, paths, temp, progress, ct).ConfigureAwait(false);
            progress?.Report("Packing…");
            File.Delete(zipPath);
            ZipFile.CreateFromDirectory(temp, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
            return new RestoreResult(restored.Files, new FileInfo(zipPath).Length, zipPath, restored.Warnings, watch.Elapsed);
        }
        finally
        {
            if (Directory.Exists(temp))
            {
                Directory.Delete(temp, recursive: true);
            }
        }
    }

    /// <summary>Writes one file out of the snapshot, gzipped when asked (a <c>.sql.gz</c> dump).</summary>
    public async Task<RestoreResult> SaveFileAsync(SnapshotIndex index, string path, string destination, bool gzip,
        CancellationToken ct = default)
    {
        var watch = Stopwatch.StartNew();
        await using (var file = File.Create(destination))
        await using (Stream target = gzip ? new GZipStream(file, CompressionLevel.Optimal) : file)
        {
            await _setup.Open(index.FromSecondCopy).DumpAsync(index.SnapshotId, index.ToRestic(path), null, target, ct).ConfigureAwait(false);
        }

        return new RestoreResult(1, new FileInfo(destination).Length, destination, [], watch.Elapsed);
    }

    /// <summary>How many files, and how many bytes, the selection holds.</summary>
    public static (int Files, long Bytes) Measure(SnapshotIndex index, IReadOnlyList<string> paths)
    {
        var files = FilesOf(index, paths).ToList();
        return (files.Count, files.Sum(f => f.Size));
    }

    /// <summary>How many of the selection's files are already in the folder, and would be replaced.</summary>
    public static int CountExisting(SnapshotIndex index, IReadOnlyList<string> paths, string folder)
        => FilesOf(index, paths).Count(f => File.Exists(Path.Combine(folder, f.Relative)));

    /// <summary>The files of a selection, with where each lands relative to the target folder.</summary>
    private static IEnumerable<(string Relative, long Size)> FilesOf(SnapshotIndex index, IReadOnlyList<string> paths)
        => paths.Select(RemotePath.Normalize).Distinct(StringComparer.Ordinal).SelectMany(selected =>
            index.Below(selected).Where(n => n.node.IsFile).Select(n =>
                (Path.Combine(RemotePath.GetFileName(selected), Path.Combine(RemotePath.Segments(n.path).Skip(RemotePath.Segments(selected).Count).ToArray())),
                 n.node.Size ?? 0)));
}
