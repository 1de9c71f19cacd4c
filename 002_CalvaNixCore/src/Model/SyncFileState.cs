namespace CalvaNix.Core.Model;

/// <summary>What Insta sync last knew of one file on both sides, after a push or the baseline.</summary>
public sealed record SyncFileState
{
    public required string RelativePath { get; init; }
    public long LocalSize { get; init; }
    public DateTimeOffset LocalModified { get; init; }
    public string? LocalSha256 { get; init; }
    public long RemoteSize { get; init; }
    public DateTimeOffset? RemoteModified { get; init; }
    public DateTimeOffset SyncedAt { get; init; }
    public bool Verified { get; init; }
}
