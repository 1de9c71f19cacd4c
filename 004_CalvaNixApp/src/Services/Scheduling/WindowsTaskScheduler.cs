using System.IO;
using System.Text.RegularExpressions;
using CalvaNix.Core;
using Microsoft.Win32.TaskScheduler;
using Task = Microsoft.Win32.TaskScheduler.Task;

namespace CalvaNix.App.Services.Scheduling;

/// <summary>What makes the nightly task match the settings again, found from what Task Scheduler holds now.</summary>
public enum TaskRepairReason
{
    None,

    /// <summary>Nothing there at the reserved name.</summary>
    Missing,

    /// <summary>There, but pointing at somewhere the app is not running from.</summary>
    OtherExe,

    /// <summary>There, from this copy, but the time or the connections have fallen out of step with the settings.</summary>
    Drift,
}

/// <summary>
/// Decides at start whether the nightly task still matches what the settings ask for, and words the result.
/// </summary>
public static class TaskRepair
{
    /// <summary>
    /// What, if anything, makes the nightly task match <paramref name="schedule"/>. Only an enabled schedule
    /// with something to run is checked.
    /// </summary>
    public static TaskRepairReason Decide(CalvaNix.Core.Settings.ScheduleSettings schedule, ScheduledTaskStatus status,
        TaskDefinition? definition)
    {
        // Same guard as Apply, so start-up never reports a repair that Apply would refuse.
        if (!schedule.Enabled || definition is null || definition.Connections.Count == 0) return TaskRepairReason.None;
        if (!status.Exists) return TaskRepairReason.Missing;
        // Checked before the full match so a task from another copy gets its own message rather
        // than Drift.
        if (!string.Equals(status.ExePath, definition.ExePath, StringComparison.OrdinalIgnoreCase))
            return TaskRepairReason.OtherExe;
        return status.Matches(definition) ? TaskRepairReason.None : TaskRepairReason.Drift;
    }

    /// <summary>The sentence to show, naming the time the app sets the task up for again.</summary>
    public static string Describe(TaskRepairReason reason, TimeOnly at) => reason switch
    {
        TaskRepairReason.Missing => $"The nightly backup task was missing and has been set up again for {at:HH\\:mm}.",
        TaskRepairReason.OtherExe => $"The nightly backup task pointed at an old copy of the app and has been set up again for {at:HH\\:mm}.",
        TaskRepairReason.Drift => $"The nightly backup task did not match your settings and has been set up again for {at:HH\\:mm}.",
        _ => string.Empty,
    };
}

/// <summary>
/// Microsoft.Win32.TaskScheduler against Task Scheduler 2.0. Windows only.
/// </summary>
public sealed class WindowsTaskScheduler : ITaskScheduler
{
    public static string DefaultTaskName => DevNames.NightlyTaskName;

    public WindowsTaskScheduler(string? taskName = null)
    {
        TaskName = taskName ?? DefaultTaskName;
    }

    public string TaskName { get; }

    public ScheduledTaskStatus Read()
    {
        using TaskService service = new();
        // GetTask returns null when nothing is registered under the name.
        Task? task = service.GetTask(TaskName);
        if (task is null) return ScheduledTaskStatus.Missing;

        // Only the first exec action and daily trigger are read; others are ignored.
        ExecAction? action = task.Definition.Actions.OfType<ExecAction>().FirstOrDefault();
        DailyTrigger? trigger = task.Definition.Triggers.OfType<DailyTrigger>().FirstOrDefault();
        IReadOnlyList<string> connections = action is null ? Array.Empty<string>() : ParseConnections(action.Arguments);
        bool ran = HasRun(task.LastRunTime);
        return new ScheduledTaskStatus(
            true, task.Enabled,
            trigger is null ? null : TimeOnly.FromDateTime(trigger.StartBoundary),
            connections,
            ran ? task.LastRunTime : null,
            ran ? task.LastTaskResult : null,
            // Task Scheduler reports a far-past date when nothing is scheduled (a disabled task).
            task.NextRunTime.Year >= 2000 ? task.NextRunTime : null,
            action?.Path);
    }

    public void Register(TaskDefinition definition)
    {
        using TaskService service = new();
        Microsoft.Win32.TaskScheduler.TaskDefinition task = service.NewTask();
        task.RegistrationInfo.Description = "Backs up the chosen BugOut Backup connections every night. " +
            "Exit codes: 0 ok, 1 problems, 2 failed, 3 unknown connection.";
        task.RegistrationInfo.Author = "BugOut Backup";
        // S4U runs the task whether or not the user is logged on, without a stored password.
        task.Principal.LogonType = TaskLogonType.S4U;
        task.Principal.RunLevel = TaskRunLevel.LUA;
        // Starts a missed run once the machine is next available rather than skipping the night.
        task.Settings.StartWhenAvailable = true;
        task.Settings.RunOnlyIfNetworkAvailable = true;
        // A run still going from the night before makes the new start be skipped, not stacked.
        task.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
        task.Settings.WakeToRun = false;
        task.Settings.DisallowStartIfOnBatteries = false;
        task.Settings.StopIfGoingOnBatteries = false;
        task.Settings.ExecutionTimeLimit = TimeSpan.FromHours(6);
        task.Settings.RestartCount = 1;
        task.Settings.RestartInterval = TimeSpan.FromMinutes(30);
        task.Settings.Enabled = true;

        // Today's date only anchors the trigger; a time already past simply first fires tomorrow.
        var firstRun = DateTime.Today.Add(definition.At.ToTimeSpan());
        task.Triggers.Add(new DailyTrigger(1) { StartBoundary = firstRun, DaysInterval = 1 });
        task.Actions.Add(new ExecAction(definition.ExePath, definition.Arguments, Path.GetDirectoryName(definition.ExePath)));

        // CreateOrUpdate overwrites the existing task, so Register also serves as update.
        service.RootFolder.RegisterTaskDefinition(TaskName, task, TaskCreation.CreateOrUpdate, null, null,
            TaskLogonType.S4U);
    }

    public void Remove()
    {
        using TaskService service = new();
        // Removing a task that is not there is a no-op.
        if (service.GetTask(TaskName) is not null) service.RootFolder.DeleteTask(TaskName, false);
    }

    // Task Scheduler reports a far-past date rather than MinValue for a task that never ran.
    private static bool HasRun(DateTime lastRun) => lastRun.Year >= 2000;

    /// <summary>
    /// Captures the quoted value after each --backup, allowing backslash-escaped characters inside
    /// the quotes.
    /// </summary>
    private static readonly Regex BackupArgument = new("--backup\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Compiled);

    /// <summary>The connections named by the --backup arguments in an action's argument string.</summary>
    internal static IReadOnlyList<string> ParseConnections(string? arguments)
    {
        // A task with no argument string has no connections.
        if (arguments is null) return new List<string>();
        // Undoes TaskDefinition.Quoted: the backslashes before an escaped quote, and those at the
        // end, are halved and the quote unescaped; other backslashes are kept as written.
        return BackupArgument.Matches(arguments).Select(m => Regex.Replace(m.Groups[1].Value, @"(\\*)\\""|(\\+)$",
            e => new string('\\', (e.Groups[2].Success ? e.Groups[2].Length : e.Groups[1].Length) / 2) + (e.Groups[2].Success ? "" : "\""))).ToList();
    }
}
