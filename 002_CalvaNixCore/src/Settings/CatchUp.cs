using CalvaNix.Core.Model;

namespace CalvaNix.Core.Settings;

/// <summary>
/// What the catch-up pass should do at startup: fire the backup slots the machine
/// slept through, and retry any connection whose last attempt failed.
/// </summary>
public static class CatchUpRule
{
    /// <summary>
    /// One slot per day, so a missed night is at most one backup to make up regardless of how many
    /// slots passed.
    /// </summary>
    public static readonly TimeSpan Period = TimeSpan.FromDays(1);

    /// <summary>How long past a slot a launch must be before the slot counts as missed.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromHours(6);

    /// <summary>How soon after a failed attempt the machine tries once more.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Whether a launch should run the catch-up pass at all.
    ///
    /// Due when the most recent slot is at least <see cref="Grace"/> in the past and
    /// no backup has run since it.
    /// </summary>
    public static bool IsDue(ScheduleSettings schedule, DateTime? newestRun, DateTime now)
    {
        if (!schedule.Enabled || !schedule.CatchUp) return false;

        // Slots are local wall-clock times, so lastSlot and now are compared as local DateTimes
        // here.
        var lastSlot = schedule.LastScheduledBefore(now);
        if (now - lastSlot < Grace) return false;

        // A run at exactly the slot time counts as covering it; only a run strictly before the
        // slot leaves the night due.
        return !newestRun.HasValue || newestRun.Value < lastSlot;
    }

    /// <summary>
    /// Whether a run covers its night: it succeeded, with or without warnings,
    /// and left a snapshot.
    /// </summary>
    public static bool Covered(RunOutcome outcome) =>
        outcome.Status is RunStatus.Completed &&
        outcome.SnapshotId != null;

    /// <summary>
    /// The connections that missed the most recent slot and need catching up, and
    /// those whose attempt since that slot failed and should be retried.
    /// </summary>
    public static CatchUpDecision Decide(
        ScheduleSettings schedule,
        IReadOnlyList<ConnectionNight> nights,
        DateTime now)
    {
        if (!schedule.Enabled || !schedule.CatchUp) return CatchUpDecision.Empty;

        var lastSlot = schedule.LastScheduledBefore(now);
        // RunOutcome times are offsets, so the local slot and now get their local UTC offsets
        // before comparing; comparing a bare DateTime against them would shift by the zone offset.
        var slotOffset = new DateTimeOffset(lastSlot, TimeZoneInfo.Local.GetUtcOffset(lastSlot));
        var nowOffset = new DateTimeOffset(now, TimeZoneInfo.Local.GetUtcOffset(now));

        var stale = new List<string>();
        var retry = new List<string>();

        foreach (var night in nights)
        {
            // A connection refused at login is skipped entirely, neither caught up nor retried.
            if (night.LoginRefused) continue;

            var last = night.Newest;

            // Nothing has run since the last slot: catch up once the grace period has passed.
            if (last is null || last.StartedAt < slotOffset)
            {
                // Inside grace the connection is neither stale nor retried; the continue keeps it
                // from falling through to the retry checks.
                if (now - lastSlot >= Grace) stale.Add(night.Name);
                continue;
            }

            // Already covered, already running, or refused by the server — a refusal
            // is not a connection problem, so a retry would only be knocked back again.
            if (last.IsRunning || Covered(last) || last.LoginRefused) continue;

            // Retried at most once.
            if (last.Attempt > 1) continue;

            // Example: a failure at 02:10 becomes retryable at 02:40 or later.
            if (nowOffset - last.At >= RetryAfter) retry.Add(night.Name);
        }

        return new CatchUpDecision(stale, retry);
    }
}

/// <param name="LoginRefused">The server turned the connection away, so catching
/// the night up would only be turned away again.</param>
public sealed record ConnectionNight(string Name, RunOutcome? Newest, bool LoginRefused);

/// <summary>
/// A connection lands in at most one list, because the stale branch always continues.
/// </summary>
public sealed record CatchUpDecision(IReadOnlyList<string> CatchUp, IReadOnlyList<string> Retry)
{
    /// <summary>
    /// Shared instance returned whenever catch-up is disabled; its lists are empty collection
    /// expressions.
    /// </summary>
    public static CatchUpDecision Empty { get; } = new([], []);

    /// <summary>Nothing is due.</summary>
    public bool IsEmpty => CatchUp.Count == 0 && Retry.Count == 0;
}
