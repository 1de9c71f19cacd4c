using System.Globalization;
using CalvaNix.Storage.Stages;

namespace CalvaNix.App.Infrastructure;

/// <summary>The few ways the screens write sizes and times, so every list and status line reads alike.</summary>
public static class Formatting
{
    /// <summary>Binary units, as the snapshot stage writes them in its verification line.</summary>
    public static string Bytes(long value) => SnapshotStage.Bytes(value);

    /// <summary>Date and time in the machine's zone and culture; empty when there is no time to show.</summary>
    public static string LocalTime(DateTimeOffset? value)
        => value is { } time ? time.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture) : string.Empty;

    /// <summary>The time of day only, for rows that all fall on the same day (log, activity).</summary>
    public static string Clock(DateTimeOffset value)
        => value.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
}
