using CalvaNix.Sync.Ignore;

namespace CalvaNix.Sync.Watch;

/// <summary>
/// Reads the watched folder from the disk rather than from events: the whole tree for the baseline
/// and the periodic rescan, one file when the planner needs a size and time the event did not carry.
/// </summary>
public static class Rescanner
{
    /// <summary>The file's size and time, or null when no file is there (gone, a folder, unreadable).</summary>
    public static LocalEntry? Stat(string localRoot, string relativePath)
    {
        try
        {
            var info = new FileInfo(Path.Combine(localRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            return info.Exists ? new LocalEntry(info.Length, new DateTimeOffset(info.LastWriteTimeUtc)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every file the rules keep. An ignored folder is not entered, and links are neither followed
    /// nor listed, so a link's target is never shipped; an unreadable folder contributes nothing.
    /// </summary>
    public static LocalSnapshot Scan(string localRoot, IgnoreRules rules)
    {
        var files = new Dictionary<string, LocalEntry>(StringComparer.Ordinal);
        var pending = new Stack<(DirectoryInfo Dir, string Relative)>();
        pending.Push((new DirectoryInfo(localRoot), ""));
        while (pending.Count > 0)
        {
            var (dir, relative) = pending.Pop();
            FileSystemInfo[] entries;
            try { entries = dir.GetFileSystemInfos(); }
            // A folder inside that cannot be read is skipped; the root itself missing is an error, not
            // an empty tree, or every recorded file would count as deleted.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && relative.Length > 0) { continue; }

            foreach (var entry in entries)
            {
                var path = relative.Length == 0 ? entry.Name : relative + "/" + entry.Name;
                bool isDirectory = entry is DirectoryInfo;
                if (entry.LinkTarget is not null || rules.IsIgnored(path, isDirectory)) continue;
                if (entry is DirectoryInfo child) pending.Push((child, path));
                else if (entry is FileInfo file)
                    files[path] = new LocalEntry(file.Length, new DateTimeOffset(file.LastWriteTimeUtc));
            }
        }
        return new LocalSnapshot(files);
    }
}
