using System.Collections.Generic;
using System.Globalization;
using CalvaNix.Core.Model;

namespace CalvaNix.App.Services.Tray;

/// <summary>
/// What the tray shows, decided from the outcome history alone so the icon is
/// right after a restart too.
/// </summary>
public sealed record TraySummary(RunStatus? Status, DateTimeOffset? At, bool Running, RunOutcome? Worst);

public static class TrayText
{
    /// <summary>A connection whose newest outcome is older than this reads as warning: a nightly backup
    /// has missed a couple of nights, so the scheduler probably stopped or the machine never woke.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(2);

    /// <summary>First-close balloon, phrased for someone who still thinks closing quits.</summary>
    public static ToastMessage CloseNote { get; } = new(
        "BugOut Backup keeps running here",
        "The window closed to the tray. Right-click the icon for Back up now, Pause Insta sync and Exit.",
        Kind: TrayState.Idle);

    /// <summary>
    /// The icon for this moment. A run in progress or Insta sync pushing a change wins over everything;
    /// what the Connection Profiles last did comes next; then a gone-quiet schedule as warning, because
    /// nothing failed but a backup has not completed where one was expected; and only after that
    /// Insta sync paused as its own state.
    /// </summary>
    public static TrayState StateFor(RunStatus? lastStatus, DateTimeOffset? lastAt, DateTimeOffset now, bool running, bool syncPushing = false, bool syncPaused = false)
    {
        // A push from Insta sync shows as Running too, so the icon never reads Error or Idle while
        // a change is going out.
        if (running || syncPushing)
            return TrayState.Running;

        if (lastStatus is RunStatus.Failed or RunStatus.Interrupted or RunStatus.Cancelled or RunStatus.Abandoned)
            return TrayState.Error;

        if (lastStatus == RunStatus.CompletedWithProblems)
            return TrayState.Warning;

        // Only reached when the newest status is neither failing nor CompletedWithProblems; a null lastAt
        // (nothing recorded) never ages into a warning.
        if (lastAt is { } at && now - at > StaleAfter)
            return TrayState.Warning;

        return syncPaused ? TrayState.Paused : TrayState.Idle;
    }

    /// <summary>
    /// The worst newest outcome, whether a run is in progress, and the oldest of the newest outcomes.
    /// <paramref name="scheduled"/> is the set the last-night window covers: the unscheduled ones still
    /// count to Error when newest, but should not age into a nightly warning.
    /// </summary>
    public static TraySummary Summarize(IEnumerable<RunOutcome> newestPerConnection, DateTimeOffset now, ISet<Guid>? scheduled = null)
    {
        RunOutcome? worst = null;
        var worstRank = -1;
        DateTimeOffset? stalest = null;
        var running = false;
        foreach (var outcome in newestPerConnection)
        {
            var status = outcome.Status;
            if (status == RunStatus.Running)
            {
                // A Running record younger than RunningLimit counts as a live run and is left
                // out of the worst and stalest tallies entirely.
                if (now - outcome.StartedAt <= RunOutcome.RunningLimit)
                {
                    running = true;
                    continue;
                }

                // A crash orphans the state file; reading it again does not make it true.
                status = RunStatus.Failed;
            }

            // Completed ranks 0, CompletedWithProblems 1 and every other status 2, so one failure outranks any
            // number of warnings; on ties the first outcome seen is kept.
            var rank = Rank(status);
            if (rank > worstRank)
            {
                worstRank = rank;
                // The copy carries the downgraded status, so an orphaned Running reaches
                // StateFor as Failed and shows as Error.
                worst = outcome with { Status = status };
            }

            // Unscheduled connections still count toward the worst status above but are skipped
            // here, so they never make the tray stale.
            if (scheduled is null || !scheduled.Contains(outcome.ConnectionId))
                continue;

            // The oldest newest outcome is kept, so a single quiet scheduled connection is enough
            // to turn the icon to warning after StaleAfter.
            if (stalest is null || outcome.At < stalest)
                stalest = outcome.At;
        }

        return new TraySummary(worst?.Status, stalest, running, worst);
    }

    /// <summary>
    /// Warning maps to Completed, Problem to CompletedWithProblems; any status not listed, including ones added later, reads as Failed.
    /// </summary>
    public static RunStatus RunStatusFor(OutcomeStatus status) => status switch
    {
        OutcomeStatus.Verified => RunStatus.Completed,
        OutcomeStatus.Warning => RunStatus.Completed,
        OutcomeStatus.Problem => RunStatus.CompletedWithProblems,
        _ => RunStatus.Failed,
    };

    /// <summary>
    /// The icon's tooltip, cut with an ellipsis at the 63 characters the tray allows.
    /// </summary>
    public static string Tooltip(string backupLine)
    {
        var line = "BugOut Backup · " + backupLine;
        // 60 characters plus the ellipsis make 61, under the 63 limit; a 64-character line keeps
        // its first 60.
        return line.Length <= 63 ? line : line[..60] + "…";
    }

    public static ToastMessage ForRun(BackupRunState state)
    {
        var summary = state.Summary();
        var offsite = state.Offsite switch
        {
            OffsiteState.HandedToSync => " Offsite copy handed to the sync folder.",
            OffsiteState.Failed => " Offsite copy FAILED.",
            _ => string.Empty,
        };

        return state.Status switch
        {
            RunStatus.Completed => new ToastMessage("Backup finished: " + state.ConnectionName, summary + "." + offsite, TrayState.Idle),
            RunStatus.CompletedWithProblems => new ToastMessage("Backup finished with problems: " + state.ConnectionName, summary + ". Open the Backups tab for the details." + offsite, TrayState.Warning),
            RunStatus.Interrupted => new ToastMessage("Backup interrupted: " + state.ConnectionName, summary + ". It resumes with the next Back up now.", TrayState.Error),
            _ => new ToastMessage("Backup failed: " + state.ConnectionName, summary + ". Open the Log tab for the reason.", TrayState.Error),
        };
    }

    /// <summary>
    /// A toast for an outcome recorded earlier, with the reason persisted in the outcome.
    /// </summary>
    public static ToastMessage ForOutcome(RunOutcome outcome)
    {
        var when = outcome.At.LocalDateTime.ToString("ddd HH:mm", CultureInfo.CurrentCulture);
        var headline = outcome.Status switch
        {
            RunStatus.CompletedWithProblems => "Last backup of " + outcome.ConnectionName + " finished with problems",
            RunStatus.Interrupted => "Last backup of " + outcome.ConnectionName + " was interrupted",
            RunStatus.Cancelled => "Last backup of " + outcome.ConnectionName + " was cancelled",
            RunStatus.Running => "Last backup of " + outcome.ConnectionName + " did not finish",
            _ => "Last backup of " + outcome.ConnectionName + " failed",
        };

        var reason = outcome.Reason ?? "Open BugOut Backup for the details.";
        var detail = outcome.Summary;
        return new ToastMessage(
            headline,
            when + ": " + (string.IsNullOrEmpty(detail) || outcome.Status == RunStatus.Running ? string.Empty : detail + ". ") + reason,
            Kind: outcome.Status == RunStatus.CompletedWithProblems ? TrayState.Warning : TrayState.Error);
    }

    public static ToastMessage ForCatchUp(TimeSpan? age) => new(
        "Catching up on a missed backup",
        age is null
            ? "No completed backup yet; running one now."
            : "The newest backup is " + Describe(age.Value) + " old; running one now.",
        TrayState.Running);

    public static ToastMessage ForRetry(IReadOnlyList<string> names) => new(
        "Trying last night's backup again",
        string.Join(", ", names) + ": the run stopped; this is its one retry. The tray shows how it ends.",
        TrayState.Running);

    /// <summary>The toast for files a scan found downloadable from a site.</summary>
    public static ToastMessage ForExposedFiles(string siteName, int reachable) => new(
        $"{reachable} exposed file{(reachable == 1 ? string.Empty : "s")} on {siteName}",
        "Anyone can download them. Open the Backups tab and choose Review to block or delete them.",
        TrayState.Warning);

    public static ToastMessage ForSyncConflict(string siteName, string relativePath) => new(
        "Insta sync needs an answer on " + siteName,
        relativePath + " changed on the server since the last sync. Open the Insta sync tab.",
        TrayState.Warning);

    /// <summary>An age in whole days from two days on, in whole hours below that.</summary>
    public static string Describe(TimeSpan age)
    {
        // 2.9 days reads "2 days" and 47 hours reads "47 hours"; values are floored, never rounded
        // up.
        if (age.TotalDays >= 2)
            return Math.Floor(age.TotalDays).ToString(CultureInfo.InvariantCulture) + " days";

        if (age.TotalHours >= 1)
            return Math.Floor(age.TotalHours).ToString(CultureInfo.InvariantCulture) + " hours";

        return "under an hour";
    }

    private static int Rank(RunStatus status) => status switch
    {
        RunStatus.Completed => 0,
        RunStatus.CompletedWithProblems => 1,
        _ => 2,
    };
}
