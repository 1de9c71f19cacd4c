using System.Text.Json.Serialization;

namespace CalvaNix.Core.Settings;

/// <summary>
/// What the application knows about its own releases.
/// </summary>
public sealed record UpdateSettings
{
    /// <summary>
    /// Keeps fields from newer versions on round trip, so a downgrade and save does not drop them.
    /// </summary>
    [JsonExtensionData]
    [InternalState]
    public Dictionary<string, System.Text.Json.JsonElement>? UnknownValues { get; init; }

    /// <summary>Check for a newer release.</summary>
    public bool Check { get; init; } = true;

    /// <summary>When the releases were last asked, successfully or not.</summary>
    [InternalState]
    public DateTimeOffset? LastCheckedAt { get; init; }

    /// <summary>The newest release seen, without its leading "v".</summary>
    [InternalState]
    public string? LatestVersion { get; init; }

    /// <summary>Its release page.</summary>
    [InternalState]
    public string? LatestUrl { get; init; }

    /// <summary>When that release was published.</summary>
    [InternalState]
    public DateTimeOffset? LatestPublished { get; init; }

    /// <summary>The version the user chose to be told of no more.</summary>
    [InternalState]
    public string? DismissedVersion { get; init; }
}
