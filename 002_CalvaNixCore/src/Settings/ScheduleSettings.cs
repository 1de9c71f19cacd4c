using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalvaNix.Core.Settings;

/// <summary>
/// The persisted daily schedule, kept in the settings file. Unknown keys round-trip through
/// <see cref="UnknownValues"/>, so a newer or older build never clobbers what it did not write.
/// </summary>
public sealed record ScheduleSettings
{
    /// <summary>The default moment of day — 02:00, in the machine's own time zone.</summary>
    public static readonly TimeOnly DefaultAt = new(2, 0);

    /// <summary>
    /// Unknown keys are kept for the round trip and are left out of Equals and GetHashCode, so two
    /// schedules differing only there compare equal.
    /// </summary>
    [InternalState]
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownValues { get; init; }

    /// <summary>
    /// Disabled, not absent: the property reads false from the first run, so it is discoverable and
    /// editable as plain data.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>The time of day the daily run is due. See <see cref="DefaultAt"/>.</summary>
    public TimeOnly At { get; init; } = DefaultAt;

    /// <summary>
    /// The names of the registered connections to run. <see cref="Normalized"/> compares them
    /// case-insensitively.
    /// </summary>
    public IReadOnlyList<string> Connections { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Whether a run that fell due while the machine was asleep or off is still taken afterwards.
    /// </summary>
    public bool CatchUp { get; init; } = true;

    /// <summary>Compares the settings value by value, connection names in order and case-sensitively.</summary>
    public bool Equals(ScheduleSettings? other) =>
        other is not null && Enabled == other.Enabled && At == other.At && CatchUp == other.CatchUp
        && Connections.SequenceEqual(other.Connections, StringComparer.Ordinal);

    /// <summary>See <see cref="Equals(ScheduleSettings?)"/>.</summary>
    public override int GetHashCode() =>
        HashCode.Combine(Enabled, At, CatchUp, Connections.Count);

    /// <summary>Connection names order-stably de-duplicated, blank entries removed.</summary>
    public ScheduleSettings Normalized() => this with
    {
        Connections = Connections
            .Select(c => c.Trim())
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList(),
    };

    /// <summary>
    /// The latest scheduled moment at or before <paramref name="now"/> — a time of day that has not
    /// yet arrived today is treated as yesterday's instance.
    /// </summary>
    public DateTime LastScheduledBefore(DateTime now)
    {
        // At is added to the local calendar date of now with no zone conversion; for At 02:00 and
        // now 01:30 today lands at 02:00, later than now, so the result is 02:00 the previous day.
        var today = now.Date.Add(At.ToTimeSpan());
        // A moment exactly equal to now counts as already scheduled, so at 02:00 sharp this
        // returns today and NextAfter returns tomorrow at 02:00.
        return today <= now ? today : today.AddDays(-1);
    }

    /// <summary>The next moment a run is due, strictly after <paramref name="now"/>.</summary>
    public DateTime NextAfter(DateTime now) => LastScheduledBefore(now).AddDays(1);
}
