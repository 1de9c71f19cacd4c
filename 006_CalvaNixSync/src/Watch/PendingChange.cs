namespace CalvaNix.Sync.Watch;

/// <summary>
/// What a change event says about a path. Created, changed and renamed-to are all Modified: the
/// planner reads the disk again anyway, so only "is it gone" is worth carrying.
/// </summary>
public enum ChangeKind { Modified, Deleted }

/// <summary>One local change waiting for the quiet period, keyed by its watch-relative path.</summary>
public sealed record PendingChange(string RelativePath, ChangeKind Kind, DateTimeOffset At);

/// <summary>Size and modification time of one local file, as the rescan and the planner read them.</summary>
public sealed record LocalEntry(long Size, DateTimeOffset Modified);

/// <summary>Every file under the watched folder that the ignore rules keep, by watch-relative path.</summary>
public sealed record LocalSnapshot(IReadOnlyDictionary<string, LocalEntry> Files);
