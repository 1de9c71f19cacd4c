using System.Text.Json.Serialization;

namespace CalvaNix.Storage.Restic;

/// <summary>One group of <c>restic forget --json</c> output.</summary>
/// <remarks>
/// The grouping is restic's own — snapshots are grouped by host/path/tag — so a result
/// is per group, not a flat list of removed ids.
/// </remarks>
public sealed record ForgetGroup(
    [property: JsonPropertyName("tags")] IReadOnlyList<string>? Tags,
    [property: JsonPropertyName("host")] string? Host,
    [property: JsonPropertyName("paths")] IReadOnlyList<string>? Paths,
    [property: JsonPropertyName("keep")] IReadOnlyList<ResticSnapshot>? Keep,
    [property: JsonPropertyName("remove")] IReadOnlyList<ResticSnapshot>? Remove);
