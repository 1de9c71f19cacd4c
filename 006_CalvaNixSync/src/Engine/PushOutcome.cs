namespace CalvaNix.Sync.Engine;

/// <summary>
/// What one pass did.
/// </summary>
public sealed record PushOutcome(
    int Pushed,
    long Bytes,
    int Deleted,
    int Conflicts,
    int Failed,
    int Deferred,
    string? UndoSnapshotId);
