/*
 * Builds a transfer plan by expanding selected entries into file and directory items with their
 * target paths, then finds which planned file targets already exist. PlanAsync walks each selected
 * directory through the source file system and records links and special entries as notes instead
 * of failing. FindExistingAsync lists each target parent once and matches names against it.
 * JoinTarget, ParentOf and NameOf choose local or remote path rules from one flag, so both steps
 * should get the flag the targets were built with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaNix.Core.Paths;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Transport.Transfers;

/// <summary>Expands selected paths into the exact files and directories a transfer will touch.</summary>
public static class TransferPlanner
{
    /// <summary>
    /// A selected directory's own item is added before any of its walked descendants, and
    /// directories always carry size 0.
    /// </summary>
    public static async Task<TransferPlan> PlanAsync(
        IReadOnlyList<RemoteEntry> sources,
        string targetDirectory,
        bool targetIsRemote,
        IFileSystem sourceFileSystem,
        CancellationToken cancellationToken)
    {
        var items = new List<PlannedItem>();
        var notes = new List<string>();

        foreach (var source in sources)
        {
            switch (source.Kind)
            {
                case EntryKind.File:
                    items.Add(new PlannedItem(
                        TransferItemKind.File,
                        source.FullPath,
                        JoinTarget(targetDirectory, source.Name, targetIsRemote),
                        source.Size));
                    break;
                case EntryKind.Directory:
                    var directoryTarget = JoinTarget(targetDirectory, source.Name, targetIsRemote);
                    items.Add(new PlannedItem(TransferItemKind.Directory, source.FullPath, directoryTarget, 0));
                    await foreach (var (node, relative) in FileSystemOperations
                        .WalkAsync(sourceFileSystem, source.FullPath, cancellationToken).ConfigureAwait(false))
                    {
                        // The walk's relative path goes under the directory's target, so target
                        // "dl", name "photos" and relative "a/b.jpg" give "dl/photos/a/b.jpg"
                        // locally on Unix.
                        var targetPath = JoinTarget(directoryTarget, relative, targetIsRemote);
                        switch (node.Kind)
                        {
                            case EntryKind.File:
                                items.Add(new PlannedItem(
                                    TransferItemKind.File, node.FullPath, targetPath, node.Size));
                                break;
                            case EntryKind.Directory:
                                items.Add(new PlannedItem(
                                    TransferItemKind.Directory, node.FullPath, targetPath, 0));
                                break;
                            default:
                                // Links and special files are never transferred: they would recurse,
                                // duplicate, or point outside the selected subtree.
                                notes.Add($"Skipped {node.FullPath}: links and special files are not transferred.");
                                break;
                        }
                    }
                    break;
                default:
                    // Only top-level entries that are neither files nor directories reach here;
                    // they are noted and the plan continues.
                    notes.Add($"Skipped {source.FullPath}: links and special files are not transferred.");
                    break;
            }
        }

        return new TransferPlan(items, notes);
    }

    /// <summary>
    /// Directories are ignored; the result holds target paths of planned files whose name is found
    /// in their parent's listing.
    /// </summary>
    public static async Task<HashSet<string>> FindExistingAsync(
        IEnumerable<PlannedItem> items,
        bool targetIsRemote,
        IFileSystem targetFileSystem,
        CancellationToken cancellationToken)
    {
        var existing = new HashSet<string>(StringComparer.Ordinal);
        // Local names match case-insensitively, so a planned "A.txt" counts as existing when
        // "a.txt" is there; remote names must match exactly.
        var nameComparer = targetIsRemote ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

        // Grouping by parent string means one ListAsync call per distinct target folder.
        foreach (var parentGroup in items
            .Where(item => item.Kind == TransferItemKind.File)
            .GroupBy(item => ParentOf(item.TargetPath, targetIsRemote), StringComparer.Ordinal))
        {
            HashSet<string> names;
            try
            {
                var entries = await targetFileSystem.ListAsync(parentGroup.Key, cancellationToken)
                    .ConfigureAwait(false);
                names = entries.Select(entry => entry.Name).ToHashSet(nameComparer);
            }
            catch (RemotePathNotFoundException)
            {
                // A missing parent folder means nothing in this group exists yet, so the group is
                // skipped.
                continue;
            }

            foreach (var item in parentGroup)
                if (names.Contains(NameOf(item.TargetPath, targetIsRemote)))
                    existing.Add(item.TargetPath);
        }

        return existing;
    }

    public static string JoinTarget(string directory, string relative, bool remote)
    {
        if (!remote)
        {
            // Forward slashes from remote names become local separators before combining.
            var local = Path.Combine(directory, relative.Replace('/', Path.DirectorySeparatorChar));
            // A server's name may hold "..", a drive or a backslash: one that would land outside
            // the chosen folder stops the download before anything is written.
            var inside = Path.GetRelativePath(directory, local);
            // Directory "/dl" with relative "../x" combines to "/dl/../x", whose relative form
            // "../x" starts with "../" and is rejected; a rooted result covers another drive.
            if (Path.IsPathRooted(inside) || inside == ".." || inside.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new TransportException($"'{relative}' would be written outside {directory}.");
            return local;
        }
        // Backslashes become forward slashes for the remote side.
        return RemotePath.Combine(new[] { directory, relative.Replace('\\', '/') });
    }

    public static string ParentOf(string path, bool remote)
    {
        if (!remote)
            return Path.GetDirectoryName(path) ?? path;
        return RemotePath.GetParent(path);
    }

    public static string NameOf(string path, bool remote)
    {
        if (!remote)
            return Path.GetFileName(path);
        return RemotePath.GetFileName(path);
    }
}
