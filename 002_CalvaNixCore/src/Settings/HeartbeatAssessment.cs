using System;
using System.Globalization;
using CalvaNix.Core.Model;

namespace CalvaNix.Core.Settings;

/// <summary>How the heartbeat file reads, with the line to show for it (null when there is nothing to say).</summary>
public sealed record HeartbeatAssessment(HeartbeatVerdict Verdict, Heartbeat? Heartbeat, string? Line)
{
    /// <summary>
    /// Shared instance for "no heartbeat"; the record is immutable, so reuse is harmless.
    /// </summary>
    public static readonly HeartbeatAssessment Nothing = new(HeartbeatVerdict.None, null, null);
}

/// <summary>
/// How to read the heartbeat file, kept out of <see cref="HeartbeatFile"/> so it can be tested with clock and history
/// as plain inputs.
/// </summary>
public static class HeartbeatRule
{
    /// <summary>Judge the heartbeat against the newest history entry of its connection.</summary>
    /// <param name="heartbeat">The file content, null when there is none or it could not be read.</param>
    /// <param name="newestForConnection">The newest history entry of that connection, or null when there is none.</param>
    /// <param name="now">The current time.</param>
    /// <param name="ownPid">This process id (a backup started from this very window is running here).</param>
    public static HeartbeatAssessment Assess(Heartbeat? heartbeat, RunOutcome? newestForConnection, DateTimeOffset now, int ownPid)
    {
        // No file means nothing runs and nothing crashed.
        if (heartbeat is null) return HeartbeatAssessment.Nothing;
        // Checked before the history so a run in this process is never reported as elsewhere or
        // crashed.
        if (heartbeat.Pid == ownPid)
            return new HeartbeatAssessment(HeartbeatVerdict.RunningHere, heartbeat, null);

        // A heartbeat only means something while the record still says "running", and only when it is for that very run:
        // the record must not have started more than a minute after the heartbeat's run.
        if (newestForConnection is null
            || newestForConnection.Status != RunStatus.Running
            || newestForConnection.StartedAt > heartbeat.StartedAt.AddMinutes(1))
            return new HeartbeatAssessment(HeartbeatVerdict.Leftover, heartbeat, null);

        // Times are shown in local clock time, invariant format, e.g. 14:05.
        var since = heartbeat.StartedAt.LocalDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Fresh means the last stamp is at most 5 minutes old; e.g. At 14:00 and now 14:04 is
        // running, now 14:06 is crashed.
        if (heartbeat.IsFresh(now))
        {
            var item = string.IsNullOrEmpty(heartbeat.CurrentItem) ? string.Empty : $" ({heartbeat.CurrentItem})";
            return new HeartbeatAssessment(HeartbeatVerdict.RunningElsewhere, heartbeat, $"Backing up {heartbeat.ConnectionName} since {since}{item}");
        }

        // Reaching here means the record still says Running but reporting stopped, so the process
        // died mid-run.
        var stopped = heartbeat.At.LocalDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
        return new HeartbeatAssessment(HeartbeatVerdict.Crashed, heartbeat,
            $"The backup of {heartbeat.ConnectionName} that started at {since} stopped reporting at {stopped}:"
            + " the process ended without finishing. The log folder has the details; the next backup resumes it.");
    }

    /// <summary>Close the record of a run whose process stopped without writing one.</summary>
    public static RunOutcome CrashedOutcome(Heartbeat heartbeat, RunOutcome running, DateTimeOffset now)
    {
        // The stopped time is the last stamp, not now, so the reason shows when reporting ceased.
        var stopped = heartbeat.At.LocalDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
        return running with
        {
            Status = RunStatus.Failed,
            FinishedAt = now,
            Reason = $"The backup stopped reporting at {stopped}: the process ended without finishing"
                + " (a crash, a forced sign-out or a power cut). The log folder has the details;"
                + " the next backup resumes it.",
            Failure = RunFailure.Unexpected,
            // Unread like every new entry.
            Seen = false,
        };
    }
}
