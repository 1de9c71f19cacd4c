using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalvaNix.Core.Settings;

/// <summary>
/// Options for the scan of registered sites made before a backup.
/// </summary>
public sealed record ScanSettings
{
    /// <summary>Run the scan before a backup at all — the master switch.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Also check the site over HTTP, not just locally.</summary>
    public bool CheckOverHttp { get; init; } = true;

    /// <summary>How long the scan waits on the network, in seconds.</summary>
    public int HttpTimeoutSeconds { get; init; } = 15;

    /// <summary>Connection ids the scan leaves out.</summary>
    public IReadOnlyList<Guid> ExcludedSites { get; init; } = [];

    /// <summary>
    /// Keys this build does not know are kept and written back, but Equals and GetHashCode ignore
    /// them.
    /// </summary>
    [InternalState]
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownValues { get; init; }

    /// <summary>
    /// Compares the settings value by value, the excluded list in order; unknown keys do not take part.
    /// </summary>
    public bool Equals(ScanSettings? other) =>
        other is not null && Enabled == other.Enabled && CheckOverHttp == other.CheckOverHttp
        && HttpTimeoutSeconds == other.HttpTimeoutSeconds
        && ExcludedSites.SequenceEqual(other.ExcludedSites);

    /// <summary>See <see cref="Equals(ScanSettings?)"/>.</summary>
    public override int GetHashCode() =>
        HashCode.Combine(Enabled, CheckOverHttp, HttpTimeoutSeconds, ExcludedSites.Count);

    /// <summary>
    /// The HTTP timeout clamped to something a human config file can mean, and the excluded list
    /// with any repeat removed.
    /// </summary>
    public ScanSettings Normalized() => this with
    {
        HttpTimeoutSeconds = Math.Clamp(HttpTimeoutSeconds, 3, 120),
        ExcludedSites = ExcludedSites.Distinct().ToList(),
    };
}
