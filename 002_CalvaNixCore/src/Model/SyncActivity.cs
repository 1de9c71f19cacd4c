using System;

namespace CalvaNix.Core.Model;

/// <summary>One entry per file that actually moved, for the Activity list. Ephemeral: kept in memory only.</summary>
public sealed record SyncActivity(
    DateTimeOffset At,
    Guid ProfileId,
    string RelativePath,
    SyncAction Action,
    long Bytes,
    string? Detail = null);
