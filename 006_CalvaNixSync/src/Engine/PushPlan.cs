using CalvaNix.Sync.Ignore;
using CalvaNix.Sync.State;
using CalvaNix.Sync.Watch;

namespace CalvaNix.Sync.Engine;

/// <summary>
/// What one batch of local changes amounts to: files to upload and deletions to mirror, plus the
/// paths that were ignored, deletions that were not mirrored, and files that could not be read yet.
/// </summary>
public sealed record PushPlan(
    IReadOnlyList<PlannedUpload> Uploads,
    IReadOnlyList<string> Deletions,
    IReadOnlyList<string> Ignored,
    IReadOnlyList<string> DeletionsNotMirrored,
    IReadOnlyList<string> Deferred)
{
    /// <summary>
    /// Ignored, unmirrored and deferred paths do not count; a plan holding only those still has
    /// nothing to send.
    /// </summary>
    public bool IsEmpty => Uploads.Count == 0 && Deletions.Count == 0;
}

/// <summary>
/// Translates one debounced batch into what to do, from the event alone, except where the event
/// carries no reliable answer about what the path is now: whether the path is a file or a
/// directory is read from the disk instead, once, here.
/// </summary>
public static class PushPlanner
{
    /// <summary>
    /// Each change produces at most one entry, and paths that are empty or unsafe on the server
    /// produce none.
    /// </summary>
    public static PushPlan Plan(
        IReadOnlyList<PendingChange> batch,
        Core.Model.SyncProfile profile,
        PathMap map,
        IgnoreRules rules,
        IReadOnlyDictionary<string, Core.Model.SyncFileState> known)
    {
        var uploads = new List<PlannedUpload>();
        var deletions = new List<string>();
        var ignored = new List<string>();
        var notMirrored = new List<string>();
        var deferred = new List<string>();

        foreach (var change in batch)
        {
            var relative = PathMap.Normalize(change.RelativePath);
            // An empty or server-unsafe path is dropped without being reported in any list.
            if (relative.Length == 0 || !PathMap.IsServerSafe(relative))
            {
                continue;
            }

            var local = map.ToLocal(relative);
            // A path that is a directory now is skipped even if the event said it was deleted.
            if (Directory.Exists(local))
            {
                // A pending change is a file; a modified directory is reported alongside what
                // happened inside it and adds nothing the rescan would not also find.
                continue;
            }

            // Read once and used for both the link check and the deletion test, so the two agree.
            var isFile = File.Exists(local);

            // The rules are applied again here because they can change while the queue is draining;
            // junctions and symlinks are skipped as well, so a link's target is never shipped.
            if (rules.IsIgnored(relative, isDirectory: false) || (isFile && IsReparsePoint(local)))
            {
                ignored.Add(relative);
                continue;
            }

            // A path that is neither a directory nor a file now is treated as deleted, whatever
            // the event kind said.
            if (change.Kind == ChangeKind.Deleted || !isFile)
            {
                // A deletion is applied only to a path this mirror has recorded; one it never
                // recorded is left alone on the server.
                if (!known.ContainsKey(relative))
                {
                    continue;
                }
                if (profile.MirrorDeletions)
                {
                    deletions.Add(relative);
                    continue;
                }
                // With mirroring off the deletion is reported rather than performed.
                notMirrored.Add(relative);
                continue;
            }

            // The event says nothing reliable about size or time, so the file is read again here.
            var entry = Watch.Rescanner.Stat(map.LocalRoot, relative);
            if (entry is null)
            {
                // Unreadable right now; reported as deferred rather than dropped.
                deferred.Add(relative);
                continue;
            }
            uploads.Add(new PlannedUpload(relative, entry));
        }

        return new PushPlan(uploads, deletions, ignored, notMirrored, deferred);
    }

    /// <summary>
    /// Any failure to read the attributes counts as "not a link", so the caller goes on to the
    /// upload path, where an unreadable file ends up deferred.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (IOException)
        {
            // Vanished between the event and here, or briefly unreadable.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
