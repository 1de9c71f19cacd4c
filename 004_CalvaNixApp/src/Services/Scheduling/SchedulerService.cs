/*
 * Keeps the nightly Task Scheduler entry in step with the saved schedule and the profile list, and
 * caches what the scheduler last reported. Apply reads the task and then registers, re-registers
 * or removes it. RepairAtStart asks TaskRepair whether start-up needs that, and Refresh rereads
 * the task. Status and Error are swapped under one lock, and each change raises Changed so
 * listeners can read them back through the properties.
 */
using System.Globalization;
using CalvaNix.App.Infrastructure;
using CalvaNix.Core.Settings;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Services.Scheduling;

public sealed class SchedulerService
{
    private readonly ITaskScheduler _scheduler;
    private readonly SettingsStore _settings;
    private readonly ProfileStore _profiles;
    /// <summary>
    /// A null path makes Definition return null, so Apply stops with an error.
    /// </summary>
    private readonly Func<string?> _exePath;
    private readonly ILogger<SchedulerService> _logger;
    /// <summary>
    /// Guards _status and _error; Changed is raised after the lock is released.
    /// </summary>
    private readonly object _gate = new();
    private ScheduledTaskStatus _status = ScheduledTaskStatus.Missing;
    private string? _error;

    public SchedulerService(ITaskScheduler scheduler, SettingsStore settings, ProfileStore profiles,
        Func<string?> exePath, ILogger<SchedulerService> logger)
    {
        _scheduler = scheduler;
        _settings = settings;
        _profiles = profiles;
        _exePath = exePath;
        _logger = logger;
        // Profile changes reapply the schedule because the task's arguments carry profile names; a
        // failure here ends up in Error.
        _profiles.Changed += (_, _) => Apply();
    }

    /// <summary>Raised whenever the task status or last error changes.</summary>
    public event EventHandler? Changed;

    public ScheduledTaskStatus Status
    {
        get { lock (_gate) { return _status; } }
    }

    /// <summary>The last register problem, for people who want a reason the status will not show.</summary>
    public string? Error
    {
        get { lock (_gate) { return _error; } }
    }

    public ScheduleSettings Schedule => _settings.Current.Schedule;

    /// <summary>The connections that would run: every profile when the schedule names none, else the named ones that still exist.</summary>
    public IReadOnlyList<string> EffectiveConnections(ScheduleSettings schedule)
    {
        // Names are sorted case-insensitively and keep the profile's own spelling. With profiles
        // beta and Alpha and schedule names ALPHA and gone, the result is [Alpha], so deleted
        // names drop out; naming only deleted profiles gives an empty list.
        List<string> all = _profiles.All.Select(p => p.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        return schedule.Connections.Count == 0 ? all
            : all.Where(n => schedule.Connections.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    public TaskDefinition? Definition(ScheduleSettings schedule)
    {
        string? exe = _exePath();
        return exe is null ? null : new TaskDefinition(exe, schedule.At, EffectiveConnections(schedule));
    }

    /// <summary>Make the task match the saved schedule: registered, re-registered when stale, or removed when off.</summary>
    public bool Apply()
    {
        ScheduleSettings schedule = Schedule.Normalized();
        try
        {
            if (!schedule.Enabled)
            {
                if (_scheduler.Read().Exists) { _scheduler.Remove(); _logger.LogInformation("Nightly task removed"); }
            }
            else
            {
                TaskDefinition? definition = Definition(schedule);
                // A null definition (no program path) or an empty connection list stops here,
                // leaving any existing task and Status untouched.
                if (definition is null || definition.Connections.Count == 0)
                {
                    SetError("No connections to back up; add one in the tree first.");
                    return false;
                }
                // Matches also needs Exists and Enabled, so a missing or disabled task is
                // registered again.
                if (!_scheduler.Read().Matches(definition))
                {
                    _scheduler.Register(definition);
                    _logger.LogInformation("Nightly task registered: {Count} connection(s) at {At}",
                        definition.Connections.Count, schedule.At.ToString("HH:mm", CultureInfo.InvariantCulture));
                }
            }
            // Status is reread after any change; Refresh and SetError each raise Changed.
            Refresh();
            SetError(null);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogError(ex, "Task Scheduler refused the nightly task");
            SetError(PlainError.ForScheduler(ex));
            return false;
        }
    }

    /// <summary>
    /// Set the task up again at start when the settings still ask for it and it has gone, points at another
    /// copy of the app, or no longer matches the settings. Returns the sentence to show, or null when
    /// nothing was there to repair.
    /// </summary>
    public string? RepairAtStart()
    {
        ScheduleSettings schedule = Schedule.Normalized();
        ScheduledTaskStatus status;
        // If this read fails, no repair is tried; Refresh tries once more and stores Missing if
        // that read fails too.
        try { status = _scheduler.Read(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogWarning(ex, "Could not read the nightly task at start");
            Refresh();
            return null;
        }
        TaskDefinition? definition = schedule.Enabled ? Definition(schedule) : null;
        TaskRepairReason reason = TaskRepair.Decide(schedule, status, definition);
        if (reason is TaskRepairReason.None) { Refresh(); return null; }

        _logger.LogWarning("Nightly task set up again at start: {Reason} (task exe {TaskExe}, app exe {AppExe})",
            reason, status.ExePath ?? "none", definition?.ExePath);
        if (!Apply())
        {
            // Apply's failure paths set Error, so the message carries the refusal reason.
            string? why = Error;
            return why is null ? null : $"The nightly backup task needs setting up again, but Task Scheduler refused: {why}";
        }
        return TaskRepair.Describe(reason, schedule.At);
    }

    /// <summary>Read the task again, for when something outside the app may have changed it.</summary>
    public void Refresh()
    {
        ScheduledTaskStatus status;
        try { status = _scheduler.Read(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogWarning(ex, "Could not read the nightly task");
            // A failed read counts as no task rather than keeping the old status.
            status = ScheduledTaskStatus.Missing;
        }
        lock (_gate) { _status = status; }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public string? NextRunText(DateTime now)
    {
        ScheduleSettings schedule = Schedule;
        if (!schedule.Enabled) return null;
        // Task Scheduler's own next time wins; when it has none, the schedule computes one from
        // now. With now Monday 22:00 and next Tuesday 02:00 the text is next 02:00 tomorrow;
        // anything further out uses the short day name of the current culture.
        DateTime next = Status.NextRunTime ?? schedule.NextAfter(now);
        string time = next.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (next.Date == now.Date) return $"next {time}";
        if (next.Date == now.Date.AddDays(1)) return $"next {time} tomorrow";
        return "next " + next.ToString("ddd", CultureInfo.CurrentCulture) + " " + time;
    }

    /// <summary>
    /// Null means never ran. The HeadlessRunner exit constants and two fixed codes get their own
    /// phrases, and any other code shows as exit plus the number.
    /// </summary>
    public static string DescribeResult(int? exitCode) => exitCode switch
    {
        null => "never ran",
        HeadlessRunner.ExitOk => "ok",
        HeadlessRunner.ExitProblems => "finished with problems",
        HeadlessRunner.ExitFailed => "failed",
        HeadlessRunner.ExitUnknownConnection => "a connection name was not found",
        267009 => "running now",
        267011 => "has not run yet",
        _ => $"exit {exitCode}",
    };

    private void SetError(string? error)
    {
        lock (_gate) { _error = error; }
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
