using CalvaNix.Core.Model;

namespace CalvaNix.Sync.Engine;

/// <summary>
/// The outcome of a reconciliation: one <see cref="BaselineEntry"/> per path that needs a decision.
/// </summary>
/// <param name="Entries">Everything the baseline walk found to act on or to note, in path order.</param>
/// <param name="UsedHashes">Whether any content hash was computed.</param>
/// <param name="At">When the reconciliation ran, for the sync state this is meant to hand back.</param>
public sealed record BaselineResult(
    IReadOnlyList<BaselineEntry> Entries,
    bool UsedHashes,
    DateTimeOffset At)
{
    /// <summary>How many entries carry the given verdict — the start-up log's running totals.</summary>
    public int Count(BaselineVerdict verdict) => Entries.Count(e => e.Verdict == verdict);

    /// <summary>
    /// The <paramref name="At"/>-stamped, unverified <see cref="SyncFileState"/> for every path with local
    /// changes not yet pushed, or whose local copy could not be read.
    /// </summary>
    public IEnumerable<SyncFileState> UnpushedStates() => Entries
        .Where(e => e.Verdict is BaselineVerdict.LocalOnly or BaselineVerdict.Differs
            or BaselineVerdict.LocalUnreadable)
        .Where(e => e.Local != null)
        .Select(e => new SyncFileState
        {
            RelativePath   = e.RelativePath,
            LocalSize      = e.Local!.Size,
            LocalModified  = e.Local.Modified,
            LocalSha256    = e.LocalHash,
            RemoteSize     = e.Remote?.Size ?? 0L,
            RemoteModified = e.Remote?.Modified,
            SyncedAt       = At,
            Verified       = false,
        });

    /// <summary>
    /// The <paramref name="At"/>-stamped <see cref="SyncFileState"/> for every path found in sync and present
    /// on both sides.
    /// </summary>
    public IEnumerable<SyncFileState> InSyncStates() => Entries
        .Where(e => e.Verdict == BaselineVerdict.Identical && e.Local != null && e.Remote != null)
        .Select(e => new SyncFileState
        {
            RelativePath   = e.RelativePath,
            LocalSize      = e.Local!.Size,
            LocalModified  = e.Local.Modified,
            LocalSha256    = e.LocalHash,
            RemoteSize     = e.Remote!.Size,
            RemoteModified = e.Remote.Modified,
            SyncedAt       = At,
            Verified       = e.Verified,
        });
}
