using CalvaNix.Engine.Pull;
using CalvaNix.Transport.Abstractions;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvaNix.Sync.Engine;

/// <summary>One file the backup holds, with the attributes the planner decides on.</summary>
public sealed record RemoteFile(string RelativePath, long Size, DateTimeOffset? Modified);

/// <summary>
/// Inventories what the backup holds under one remote root. The mirror listing is used when an
/// exec channel is available, because it is a single round trip however large the tree; the
/// file-system listing walks the tree directory by directory otherwise.
///
/// Paths are relative with '/' separators and exclusions are applied here, so the local inventory
/// and this one can be compared without either side re-deriving rules the other does not share.
/// </summary>
public static class RemoteLister
{
    public static async Task<IReadOnlyList<RemoteFile>> ListAsync(
        IRemoteExec? exec,
        IFileSystem fileSystem,
        string remoteRoot,
        Func<string, bool, bool> isIgnored,
        CancellationToken cancellationToken)
    {
        if (exec is not null)
        {
            var puller = new MirrorPuller(NullLogger<MirrorPuller>.Instance);
            // The empty array passes no extra exclusions; filtering happens below with the
            // caller's predicate.
            var listing = await puller.ListAsync(exec, remoteRoot, Array.Empty<string>(), cancellationToken).ConfigureAwait(false);
            // The mirror listing names only files, so each file and each of its ancestor
            // directories is tested against the rules.
            return listing.Entries
                .Where(e => !isIgnored(e.Path, false) && !AncestorIgnored(e.Path, isIgnored))
                .Select(e => new RemoteFile(e.Path, e.Size, DateTimeOffset.FromUnixTimeSeconds(e.Mtime)))
                .ToList();
        }

        var files = new List<RemoteFile>();
        var pending = new Stack<string>();
        // The empty string stands for the root itself, so its entries get bare names with no
        // leading '/'.
        pending.Push(string.Empty);
        while (pending.Count > 0)
        {
            var relativeDir = pending.Pop();
            var remoteDir = relativeDir.Length == 0 ? remoteRoot : Core.Paths.RemotePath.Combine(remoteRoot, relativeDir);
            IReadOnlyList<RemoteEntry> entries;
            try
            {
                entries = await fileSystem.ListAsync(remoteDir, cancellationToken).ConfigureAwait(false);
            }
            catch (PermissionDeniedException)
            {
                // One unreadable directory is skipped on its own and is not a reason to treat the
                // rest of the backup as gone.
                continue;
            }

            foreach (var entry in entries)
            {
                // For example, "a/b" plus the name "c.txt" gives "a/b/c.txt", matching the mirror
                // listing's form.
                var relative = relativeDir.Length == 0 ? entry.Name : relativeDir + "/" + entry.Name;
                if (entry.Kind == EntryKind.Directory)
                {
                    // An excluded directory is never descended into, so nothing beneath it is
                    // listed or checked.
                    if (!isIgnored(relative, true))
                    {
                        pending.Push(relative);
                    }
                    continue;
                }
                // Links and other non-file kinds are left out of the inventory.
                if (entry.Kind != EntryKind.File || isIgnored(relative, false))
                {
                    continue;
                }
                files.Add(new RemoteFile(relative, entry.Size, entry.Modified));
            }
        }
        return files;
    }

    /// <summary>
    /// A file under an excluded directory is excluded too; the mirror listing names files only, so
    /// each ancestor directory is asked in turn. '/' is the only component separator here.
    /// </summary>
    private static bool AncestorIgnored(string path, Func<string, bool, bool> isIgnored)
    {
        var index = -1;
        // For "a/b/c.txt" this asks about "a" and then "a/b"; the file's own full path is not
        // asked here.
        while ((index = path.IndexOf('/', index + 1)) >= 0)
        {
            if (isIgnored(path[..index], true))
            {
                return true;
            }
        }
        return false;
    }
}
