namespace CalvaNix.Core.Model;

/// <summary>
/// What a probe learned about a connection - reasserted each run, never trusted from a cache
/// (ADR 0004). Probing is what lets one working method be chosen per server, so the backup does
/// not roll a six-sided die for every task.
/// </summary>
public sealed record CapabilitySet
{
    /// <summary>
    /// These flags start false, so a probe that never ran reports no capability rather than
    /// assuming one.
    /// </summary>
    public bool Sftp { get; init; }
    public bool Exec { get; init; }

    /// <summary>Tools found on the server, by name ("tar", "gzip", ...).</summary>
    public IReadOnlyList<string> Tools { get; init; } = Array.Empty<string>();

    public string? Uname { get; init; }
    public string? HomeDirectory { get; init; }

    public bool HasDomainsLayout { get; init; }
    public DateTimeOffset ProbedAt { get; init; }

    /// <summary>Ordinal, exact match: "Json utility ( jq utils )" must not satisfy "jq".</summary>
    public bool Has(string tool) => Tools.Contains(tool, StringComparer.Ordinal);

    [System.Text.Json.Serialization.JsonIgnore]
    public bool CanDumpMariaDb => Has("mariadb-dump") || Has("mysqldump");

    /// <summary>
    /// Streaming needs both tools present; tar alone is not enough.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool CanStreamTar => Has("tar") && Has("gzip");
}
