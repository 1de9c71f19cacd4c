/*
 * Walks a remote tree breadth-first through IFileSystem, and builds counting, recursive deletion
 * and directory creation on top of that walk. CountAsync and DeleteRecursiveAsync both consume
 * WalkAsync. EnsureRemoteDirectoryAsync instead climbs parent paths recursively and records
 * confirmed directories in a set that the caller owns and can reuse across calls.
 */
using CalvaNix.Core.Paths;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Transport;

public static class FileSystemOperations
{
    /// <summary>
    /// Breadth-first: the root itself is not yielded, and each directory is queued so its children
    /// are listed only after all its siblings. Relative paths are joined with "/", so a root
    /// holding directory "a" that contains "b" yields "a", then "a/b".
    /// </summary>
    public static async IAsyncEnumerable<(RemoteEntry Entry, string RelativePath)> WalkAsync(
        IFileSystem fileSystem,
        string root,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var queue = new Queue<(string Path, string Relative)>();
        queue.Enqueue((root, string.Empty));

        while (queue.Count > 0)
        {
            var (current, currentRelative) = queue.Dequeue();
            var entries = await fileSystem.ListAsync(current, cancellationToken).ConfigureAwait(false);
            foreach (var entry in entries)
            {
                var relative = currentRelative.Length == 0 ? entry.Name : currentRelative + "/" + entry.Name;
                yield return (entry, relative);
                if (entry.Kind == EntryKind.Directory)
                {
                    queue.Enqueue((entry.FullPath, relative));
                }
            }
        }
    }

    /// <summary>
    /// The directory count starts at 1 to include the entry itself. The cap is checked after each
    /// walked entry; with cap 3, a directory holding files x and y stops at y, because 2 files plus
    /// 1 directory reaches 3, and it returns with the fourth value true.
    /// </summary>
    public static async Task<TreeCount> CountAsync(IFileSystem fileSystem, RemoteEntry entry, int cap, CancellationToken cancellationToken)
    {
        if (entry.Kind != EntryKind.Directory)
        {
            // A non-directory counts as one file with its own size and is never capped.
            return new TreeCount(1, 0, entry.Size, false);
        }

        var files = 0;
        var directories = 1;
        long bytes = 0;
        await foreach (var (item, _) in WalkAsync(fileSystem, entry.FullPath, cancellationToken).ConfigureAwait(false))
        {
            if (item.Kind == EntryKind.Directory)
            {
                directories++;
            }
            else
            {
                files++;
                bytes += item.Size;
            }

            if (files + directories >= cap)
            {
                return new TreeCount(files, directories, bytes, true);
            }
        }

        return new TreeCount(files, directories, bytes, false);
    }

    /// <summary>
    /// Deletes a file or directory and, when supplied, reports per-item progress.
    /// Returns the number of filesystem items deleted. A deletion error aborts
    /// the remainder of the tree and is propagated to the caller.
    /// </summary>
    public static async Task<int> DeleteRecursiveAsync(
        IFileSystem fileSystem,
        RemoteEntry entry,
        IProgress<DeleteProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (entry.Kind != EntryKind.Directory)
        {
            await fileSystem.DeleteFileAsync(entry.FullPath, cancellationToken).ConfigureAwait(false);
            progress?.Report(new DeleteProgress(1, 1, entry.FullPath));
            return 1;
        }

        var files = new List<string>();
        var directories = new List<string>();
        // The whole tree is listed before anything is deleted, so the walk never lists directories
        // that are being removed.
        await foreach (var item in WalkAsync(fileSystem, entry.FullPath, cancellationToken).ConfigureAwait(false))
        {
            (item.Entry.Kind == EntryKind.Directory ? directories : files).Add(item.Entry.FullPath);
        }

        // The extra 1 is the root directory, which is deleted last.
        var total = files.Count + directories.Count + 1;
        var completed = 0;
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await fileSystem.DeleteFileAsync(file, cancellationToken).ConfigureAwait(false);
            completed++;
            progress?.Report(new DeleteProgress(completed, total, file));
        }

        // All files are already gone. Reverse order deletes the directories the walk listed last
        // first, and those are the deepest, so each directory is empty by the time it is deleted.
        for (var i = directories.Count - 1; i >= 0; i--)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await fileSystem.DeleteDirectoryAsync(directories[i], cancellationToken).ConfigureAwait(false);
            completed++;
            progress?.Report(new DeleteProgress(completed, total, directories[i]));
        }
        await fileSystem.DeleteDirectoryAsync(entry.FullPath, cancellationToken).ConfigureAwait(false);
        completed++;
        progress?.Report(new DeleteProgress(completed, total, entry.FullPath));
        return completed;
    }

    /// <summary>
    /// Paths in the known set, plus "/" and ".", are treated as existing without asking the
    /// filesystem.
    /// </summary>
    public static async Task EnsureRemoteDirectoryAsync(IFileSystem fileSystem, string path, ISet<string> known, CancellationToken cancellationToken)
    {
        var normalized = RemotePath.Normalize(path);
        if (normalized == "/" || normalized == "." || known.Contains(normalized)) return;
        if (await fileSystem.ExistsAsync(normalized, cancellationToken).ConfigureAwait(false))
        {
            known.Add(normalized);
            return;
        }
        // The parent chain is created first, from the top down, through recursion.
        await EnsureRemoteDirectoryAsync(fileSystem, RemotePath.GetParent(normalized), known, cancellationToken).ConfigureAwait(false);
        try
        {
            await fileSystem.CreateDirectoryAsync(normalized, cancellationToken).ConfigureAwait(false);
        }
        catch (TransportException)
        {
            // If creation fails but the path now exists, the failure is ignored; otherwise the
            // exception is rethrown.
            if (!await fileSystem.ExistsAsync(normalized, cancellationToken).ConfigureAwait(false)) throw;
        }
        known.Add(normalized);
    }
}
