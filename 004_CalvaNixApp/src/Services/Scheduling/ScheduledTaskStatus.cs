namespace CalvaNix.App.Services.Scheduling;

/// <summary>What Task Scheduler holds for the nightly task, read fresh each time.</summary>
/// <param name="Exists">There is a task at the reserved name.</param>
/// <param name="Enabled">The task is switched on.</param>
/// <param name="At">The time from its daily trigger.</param>
/// <param name="Connections">The backups it runs on, read back off its arguments.</param>
/// <param name="LastRunTime">When it last ran, `null` when it never has.</param>
/// <param name="LastTaskResult">Its last exit code, `null` when it never ran.</param>
/// <param name="NextRunTime">When Task Scheduler expects it again, `null` when nothing is scheduled.</param>
/// <param name="ExePath">The program it runs, which tells whether a task came from this copy.</param>
public sealed record ScheduledTaskStatus(bool Exists, bool Enabled, TimeOnly? At, IReadOnlyList<string> Connections,
    DateTime? LastRunTime, int? LastTaskResult, DateTime? NextRunTime, string? ExePath)
{
    /// <summary>
    /// Shared empty status used when no task exists or it cannot be read.
    /// </summary>
    public static ScheduledTaskStatus Missing { get; } = new(false, false, null, Array.Empty<string>(), null, null, null, null);

    /// <summary>Whether this is the entry the app would write for <paramref name="definition"/>: the same time, connections and program.</summary>
    public bool Matches(TaskDefinition definition) =>
        Exists && Enabled && At == definition.At
        && string.Equals(ExePath, definition.ExePath, StringComparison.OrdinalIgnoreCase)
        && Connections.SequenceEqual(definition.Connections, StringComparer.OrdinalIgnoreCase);
}
