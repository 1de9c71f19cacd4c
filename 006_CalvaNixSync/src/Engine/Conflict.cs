using System;

namespace CalvaNix.Sync.Engine;

/// <summary>
/// One change that was not sent because the server's copy is not the one this side recorded.
/// </summary>
public sealed record Conflict(
    Guid Id,
    Guid ProfileId,
    string RelativePath,
    string RemotePath,
    ConflictReason Reason,
    bool IsDeletion,
    LocalStamp? Local,
    RemoteStamp? Remote,
    RemoteStamp? LastSynced,
    DateTimeOffset At)
{
    /// <summary>
    /// Any reason without a sentence here falls back to the enum name rather than throwing.
    /// </summary>
    public string Summary => Reason switch
    {
        ConflictReason.ChangedOnServer       => "Changed on the server since the last sync",
        ConflictReason.ExistsOnServer        => "Already exists on the server and was never synced",
        ConflictReason.UnverifiedBaseline    => "First push after a size-only comparison",
        ConflictReason.ChangedBeforeDelete   => "Changed on the server; not deleted",
        _                                    => Reason.ToString(),
    };
}
