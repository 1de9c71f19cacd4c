using System;
using System.Collections.Generic;
using System.Linq;

using CalvaNix.Core.Model;

namespace CalvaNix.App.Services;

public static class InstanceStartup
{
    /// <summary>How long a tray start waits before asking again</summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);

    /// <summary>How long a tray start keeps retrying</summary>
    public static readonly TimeSpan RetryLimit = RunOutcome.RunningLimit;

    /// <summary>What to tell someone who starts the app while a scheduled backup is running</summary>
    public static string BusyText(IEnumerable<RunOutcome> outcomes, DateTimeOffset now)
    {
        // Outcomes still marked running but older than RunningLimit are treated as stale and left
        // out; the earliest start is shown.
        var running = outcomes.Where(o => o.IsRunning && now - o.StartedAt <= RunOutcome.RunningLimit).OrderBy(o => o.StartedAt).ToList();
        // With no fresh running outcome the text still reports a backup as running, just without
        // names or a time.
        if (running.Count == 0) return "The scheduled backup is still running. Open BugOut Backup again when it is done.";

        var names = string.Join(", ", running.Select(o => o.ConnectionName));
        var started = running[0].StartedAt.LocalDateTime.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        return $"The scheduled backup of {names} is still running (started {started}). Open BugOut Backup again when it is done.";
    }

    /// <summary>Decides what a start does with the code the running instance answered, or with no answer</summary>
    public static StartupAction Decide(int? code, bool headlessRequest, bool trayStart)
    {
        // No answer means no instance replied: a headless request does the work itself, an
        // interactive start reports it as not responding.
        if (code is null) return headlessRequest ? StartupAction.RunHeadlessHere : StartupAction.NotResponding;
        // A headless request passes the code straight through as its
        // own exit code; a tray start retries, any other start shows the busy text.
        if (code == HeadlessRunner.ExitBusy && !headlessRequest) return trayStart ? StartupAction.WaitAndRetry : StartupAction.ShowBusy;

        return StartupAction.ExitWithCode;
    }
}
