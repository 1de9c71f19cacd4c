using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalvaNix.Core.Licensing;

namespace CalvaNix.Core.Settings;

/// <summary>
/// The operator's license record, kept in the settings JSON. Fields round-trip: keys this build
/// does not know are kept in <see cref="UnknownValues"/> and written back out, the same tolerance
/// <see cref="ScheduleSettings"/> shows.
/// </summary>
public sealed record LicenseSettings
{
    /// <summary>The license serial.</summary>
    [InternalState]
    public uint? Serial { get; init; }

    /// <summary>The tier name the license carries.</summary>
    [InternalState]
    public string? Tier { get; init; }

    /// <summary>The kind of license, as its name.</summary>
    [InternalState]
    public string? Kind { get; init; }

    /// <summary>How many sites the license allows.</summary>
    [InternalState]
    public int? SiteLimit { get; init; }

    /// <summary>Until when updates are covered.</summary>
    [InternalState]
    public DateOnly? UpdatesUntil { get; init; }

    /// <summary>Until when the license stays valid, if it expires at all.</summary>
    [InternalState]
    public DateOnly? ValidUntil { get; init; }

    /// <summary>When this install applied the key.</summary>
    [InternalState]
    public DateTimeOffset? EnteredAt { get; init; }

    /// <summary>The build whose notice has been shown and dismissed.</summary>
    [InternalState]
    public string? NoticeSeen { get; init; }

    /// <summary>Builds the filed record from a decoded license and the moment it was applied.</summary>
    public static LicenseSettings From(License license, DateTimeOffset enteredAt)
    {
        // A null license throws here rather than filing an empty record; NoticeSeen and
        // UnknownValues start unset, so a freshly applied key shows its notice again and carries
        // no keys from a previous record.
        ArgumentNullException.ThrowIfNull(license);
        // Kind is stored by its enum name, not its number, so a reader must parse the name back
        // and a renamed member would no longer match an older file.
        return new LicenseSettings
        {
            Serial = license.Serial,
            Tier = license.TierName,
            Kind = license.Kind.ToString(),
            SiteLimit = license.SiteLimit,
            UpdatesUntil = license.UpdatesUntil,
            ValidUntil = license.ValidUntil,
            EnteredAt = enteredAt,
        };
    }

    /// <summary>Unknown keys survive a round trip instead of being dropped.</summary>
    [InternalState]
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownValues { get; init; }
}
