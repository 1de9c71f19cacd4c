using CalvaNix.Core.Paths;
using CalvaNix.Storage.Restic;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Storage.History;

/// <summary>
/// One snapshot's tree, read once with <c>restic ls</c> and kept in memory so browsing it costs
/// nothing more. Paths here are virtual: <c>/</c> is the staging folder the snapshot was taken of,
/// whatever drive and folder that was on the PC that took it.
/// </summary>
public sealed class SnapshotIndex
{
    private readonly string _resticRoot;
    private readonly Dictionary<string, LsEntry> _nodes;
    private readonly Dictionary<string, List<LsEntry>> _children;

    private SnapshotIndex(ResticSnapshot snapshot, string resticRoot, Dictionary<string, LsEntry> nodes,
        Dictionary<string, List<LsEntry>> children)
    {
        Snapshot = snapshot;
        _resticRoot = resticRoot;
        _nodes = nodes;
        _children = children;
        FileCount = nodes.Values.Count(n => n.IsFile);
    }

    public ResticSnapshot Snapshot { get; }

    public string SnapshotId => Snapshot.Id;

    /// <summary>Read from the second copy rather than the local repository.</summary>
    public bool FromSecondCopy { get; set; }

    public int FileCount { get; }

    /// <param name="resticRoot">The path the listing was taken below, as restic stores it.</param>
    public static SnapshotIndex Build(ResticSnapshot snapshot, string resticRoot, IReadOnlyList<LsEntry> entries)
    {
        var root = resticRoot.TrimEnd('/');
        var nodes = new Dictionary<string, LsEntry>(StringComparer.Ordinal);
        var children = new Dictionary<string, List<LsEntry>>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // restic lists the folders above the root too; only what lies below it is the tree.
            if (!entry.Path.StartsWith(root + "/", StringComparison.Ordinal))
            {
                continue;
            }

            var virtualPath = entry.Path[root.Length..];
            nodes[virtualPath] = entry;
            var parent = RemotePath.GetParent(virtualPath);
            if (!children.TryGetValue(parent, out var list))
            {
                children[parent] = list = [];
            }
            list.Add(entry);
        }

        return new SnapshotIndex(snapshot, root, nodes, children);
    }

    /// <summary>A virtual path as restic stores it in the snapshot.</summary>
    public string ToRestic(string virtualPath)
    {
        var normalized = RemotePath.Normalize(virtualPath);
        return normalized == RemotePath.Root ? _resticRoot : _resticRoot + normalized;
    }

    public bool IsDirectory(string virtualPath)
    {
        var normalized = RemotePath.Normalize(virtualPath);
        return normalized == RemotePath.Root || Find(normalized) is { IsDirectory: true };
    }

    /// <summary>The entries of one folder, by name; empty for a path that is no folder.</summary>
    public IReadOnlyList<LsEntry> List(string virtualDirectory)
        => _children.TryGetValue(RemotePath.Normalize(virtualDirectory), out var list)
            ? list.OrderBy(e => e.Name, StringComparer.Ordinal).ToList()
            : [];

    public LsEntry? Find(string virtualPath) => _nodes.GetValueOrDefault(RemotePath.Normalize(virtualPath));

    /// <summary>Entries below <paramref name="under"/> whose name contains the text, any case, at most <paramref name="max"/>.</summary>
    public IReadOnlyList<(LsEntry node, string path)> Search(string under, string text, int max)
        => Below(under)
            .Where(n => n.path != RemotePath.Normalize(under) && n.node.Name.Contains(text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n.path, StringComparer.Ordinal)
            .Take(max)
            .ToList();

    /// <summary>The entry at a virtual path and every entry below it.</summary>
    internal IEnumerable<(LsEntry node, string path)> Below(string virtualPath)
    {
        var normalized = RemotePath.Normalize(virtualPath);
        return _nodes.Where(n => RemotePath.IsWithin(normalized, n.Key)).Select(n => (n.Value, n.Key));
    }

    /// <summary>An entry as the file panes show one.</summary>
    public static RemoteEntry ToRemoteEntry(LsEntry node, string path) => new()
    {
        Name = node.Name,
        FullPath = path,
        Kind = node.Type switch { "dir" => EntryKind.Directory, "file" => EntryKind.File, "symlink" => EntryKind.Symlink, _ => EntryKind.Other },
        Size = node.Size ?? 0,
        Modified = node.Mtime,
        // restic gives Go's file mode, whose type bits sit above the permission bits.
        Mode = node.Mode is { } mode ? (int)(mode & 0x1FF) : null,
        Hidden = node.Name.StartsWith('.'),
    };
}
