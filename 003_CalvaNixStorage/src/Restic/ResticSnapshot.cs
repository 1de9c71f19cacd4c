using System.Text.Json.Serialization;

namespace CalvaNix.Storage.Restic;

/// <summary>
/// Maps one snapshot object from the backup program's JSON output. Tags, ProgramVersion and Summary
/// may be absent, so they are nullable; Original defaults to null, which makes SourceId fall back
/// to Id, e.g. an unset original yields the snapshot's own id.
/// </summary>
public sealed record ResticSnapshot(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("short_id")] string ShortId,
    [property: JsonPropertyName("time")] DateTimeOffset Time,
    [property: JsonPropertyName("tree")] string Tree,
    [property: JsonPropertyName("paths")] IReadOnlyList<string> Paths,
    [property: JsonPropertyName("hostname")] string Hostname,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("tags")] IReadOnlyList<string>? Tags,
    [property: JsonPropertyName("program_version")] string? ProgramVersion,
    [property: JsonPropertyName("summary")] SnapshotSummary? Summary,
    [property: JsonPropertyName("original")] string? Original = null)
{
    /// <summary>True if `tags` contains the supplied tag exactly (case-sensitive).</summary>
    public bool HasTag(string tag) =>
        Tags is not null && Tags.Contains(tag, StringComparer.Ordinal);

    /// <summary>Id of the original snapshot if one is set, else own Id.</summary>
    public string SourceId => Original ?? Id;
}
