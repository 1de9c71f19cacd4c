/*
 * Presents one restic snapshot as an IFileSystem that the file panes can browse and download from.
 * Listings and lookups are answered from the in-memory SnapshotIndex, whose virtual "/" is the
 * staged folder. Only DownloadAsync reaches the repository: it streams one file with restic dump,
 * at the restic path the index maps it to. Every writing operation throws a TransportException and
 * changes nothing.
 */
using CalvaNix.Core.Paths;
using CalvaNix.Storage.Restic;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Storage.History;

/// <summary>
/// One snapshot as a file system the panes can browse: listings come from the index, file
/// contents from <c>restic dump</c>. Read-only - history is never written to.
/// </summary>
public sealed class SnapshotFileSystem : IFileSystem
{
    private readonly ResticRepository _repository;

    public SnapshotFileSystem(ResticRepository repository, SnapshotIndex index)
    {
        _repository = repository;
        Index = index;
    }

    public SnapshotIndex Index { get; }

    public string Scheme => "snapshot";

    public bool SupportsPermissions => false;

    public Task<string> GetInitialDirectoryAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(RemotePath.Root);

    public Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken cancellationToken = default)
    {
        // A missing path and a file path both throw here. Index.List alone would return an empty
        // list for them, and that would look like an empty folder.
        if (!Index.IsDirectory(path))
        {
            throw new RemotePathNotFoundException(path);
        }
        IReadOnlyList<RemoteEntry> entries = Index.List(path)
            .Select(e => SnapshotIndex.ToRemoteEntry(e, RemotePath.Combine(path, e.Name)))
            .ToList();
        return Task.FromResult(entries);
    }

    public Task<RemoteEntry?> StatAsync(string path, CancellationToken cancellationToken = default)
    {
        var normalized = RemotePath.Normalize(path);
        // The index keeps no node for the root, because Build stores only entries below it. So "/"
        // is answered with a made-up directory entry.
        RemoteEntry? entry = normalized == RemotePath.Root
            ? new RemoteEntry { Name = string.Empty, FullPath = RemotePath.Root, Kind = EntryKind.Directory }
            : Index.Find(normalized) is { } node ? SnapshotIndex.ToRemoteEntry(node, normalized) : null;
        return Task.FromResult(entry);
    }

    /// <summary>
    /// IsDirectory is checked first because it is the only test here that is true for the root.
    /// </summary>
    public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
        => Task.FromResult(Index.IsDirectory(path) || Index.Find(path) is not null);

    public async Task DownloadAsync(string path, Stream destination, IProgress<long>? progress,
        CancellationToken cancellationToken = default)
    {
        // Only a file entry can be dumped. A folder, a symlink or an unknown path throws
        // not-found.
        if (Index.Find(path) is not { IsFile: true } node)
        {
            throw new RemotePathNotFoundException(path);
        }
        await _repository.DumpAsync(Index.SnapshotId, Index.ToRestic(path), null, destination, cancellationToken)
            .ConfigureAwait(false);
        // Progress is reported once, after the dump ends, with the indexed size. It is 0 when
        // restic gave no size.
        progress?.Report(node.Size ?? 0);
    }

    public Task UploadAsync(Stream source, string path, bool overwrite, IProgress<long>? progress,
        CancellationToken cancellationToken = default) => throw ReadOnly(path);

    public Task RenameAsync(string fromPath, string toPath, bool overwrite, CancellationToken cancellationToken = default)
        => throw ReadOnly(fromPath);

    public Task DeleteFileAsync(string path, CancellationToken cancellationToken = default) => throw ReadOnly(path);

    public Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken = default) => throw ReadOnly(path);

    public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default) => throw ReadOnly(path);

    public Task SetPermissionsAsync(string path, int mode, CancellationToken cancellationToken = default)
        => throw ReadOnly(path);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private static TransportException ReadOnly(string path)
        => new($"{path} is in a snapshot, and snapshots are read-only. Restore it to change it.");
}
