namespace CalvaNix.App.Services.Scheduling;

/// <summary>
/// Registers the Task Scheduler tasks the application runs and reads back what is actually registered.
/// Behind an interface because the OS scheduler is not available in tests.
/// </summary>
public interface ITaskScheduler
{
    /// <summary>The name the task is registered under.</summary>
    string TaskName { get; }

    /// <summary>The state of the registered tasks.</summary>
    ScheduledTaskStatus Read();

    /// <summary>Registers or replaces the application's tasks from <paramref name="definition"/>.</summary>
    void Register(TaskDefinition definition);

    /// <summary>Removes the application's tasks.</summary>
    void Remove();
}
