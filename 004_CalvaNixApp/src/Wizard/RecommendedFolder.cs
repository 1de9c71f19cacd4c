using CalvaNix.App.Infrastructure;
using CalvaNix.Storage.Offsite;

namespace CalvaNix.App.Wizard;

/// <summary>A folder the wizard offers by default, and why.</summary>
public sealed record FolderChoice(string Path, string Reason, long FreeBytes);

/// <summary>
/// Where the backup goes: the freest drive that is not the system drive, and is
/// not inside a cloud folder.
/// </summary>
/// <remarks>
/// SPEC §3 and §18: a machine with only a C: drive gets C:\CalvaNix and is told
/// so, because a backup on the same disk is still better than none. Only ready,
/// fixed drives are offered, so a mapped drive (DPAPI cannot run on it, SPEC §18)
/// never is, and a folder inside a cloud folder is skipped.
/// </remarks>
public static class RecommendedFolder
{
    public const string FolderName = "CalvaNix";

    /// <param name="drives">Every drive this machine has.</param>
    /// <param name="syncRoots">The cloud folders; <see cref="SyncRoots.Detect"/>.</param>
    /// <returns>The folder, or null when no drive qualifies.</returns>
    public static FolderChoice? Choose(
        IReadOnlyList<DriveFacts> drives, IReadOnlyList<SyncRoot> syncRoots)
    {
        // TotalBytes > 0 drops drives that answered ready but reported no size.
        var usable = drives
            .Where(d => d.IsReady && d.IsFixed && d.TotalBytes > 0)
            .ToList();

        // Another drive first, the system drive last and only as a last resort,
        // each group richest-first ("If more than one other drive qualifies,
        // the one with the most free space").
        foreach (var d in usable
            .Where(d => !d.IsSystem)
            .OrderByDescending(d => d.FreeBytes)
            .Concat(usable.Where(d => d.IsSystem))
            .ToList())
        {
            // Example: a root of "D:\" gives "D:\CalvaNix".
            string folder = Path.Combine(d.Root, FolderName);
            // A candidate under a cloud folder is skipped rather than ending the search, so the
            // next drive, and finally the system drive, still gets a turn.
            if (SyncRoots.Owning(folder, syncRoots) is not null) continue;

            string free = Formatting.Bytes(d.FreeBytes);
            // The wording depends on how many usable drives there are: with only the system drive
            // usable, it is the only built-in drive; when the system drive is picked although
            // others exist, those others were all skipped as cloud folders.
            string reason = d.IsSystem
                ? (usable.Count == 1
                    ? $"{d.Letter} is the only built-in drive on this PC ({free} free)."
                    : $"{d.Letter} is the Windows drive, but the other drives are inside a cloud folder ({free} free).")
                : (usable.Count(x => !x.IsSystem) == 1
                    ? $"{d.Letter} is not the Windows drive and has {free} free."
                    : $"{d.Letter} has the most free space ({free}) and is not the Windows drive.");
            return new FolderChoice(folder, reason, d.FreeBytes);
        }

        // Null when there is no ready fixed drive, or when every candidate folder is inside a
        // cloud folder.
        return null;
    }

    /// <summary>
    /// Where a choice stands right now. Blocking wins over advising: a cloud
    /// folder is never usable, a removable drive is usable but worth a word.
    /// </summary>
    /// <returns>Both messages, or null each when the point passes.</returns>
    public static (string? Blocking, string? Advice) Check(
        string folder, IDrives drives, IReadOnlyList<SyncRoot> syncRoots)
    {
        // The checks run cheapest and most basic first; each returns on the first blocking reason,
        // so only one blocking message is ever shown.
        if (string.IsNullOrWhiteSpace(folder))
            return ("Choose a folder.", null);
        // Both tests are needed: a path such as "\folder" counts as rooted but has no drive letter
        // to look up.
        if (!Path.IsPathRooted(folder) || (Path.GetPathRoot(folder) ?? "").Length == 0)
            return ("Use a full path, such as D:\\CalvaNix.", null);

        SyncRoot? cloud = SyncRoots.Owning(folder, syncRoots);
        if (cloud is not null)
            return ($"This folder is inside {cloud.Client}. Backups there would be uploaded a second " +
                "time and can turn into placeholders that break restores. Pick a folder outside it; the " +
                "second copy is the way into the cloud.", null);

        // The cloud check comes before the drive lookup, so a cloud folder is refused even on a
        // drive that is unplugged.
        DriveFacts? drive = drives.For(folder);
        if (drive is null || !drive.IsReady)
            return ($"The drive {Path.GetPathRoot(folder)?.TrimEnd('\\')} is not available right now. " +
                "Plug it in, or pick a folder on another drive.", null);

        // Only a ready drive reaches here; a removable one is allowed, with advice only.
        return (null, drive.IsRemovable
            ? "This is a removable drive: a backup fails while it is unplugged. A built-in drive is safer."
            : null);
    }
}
