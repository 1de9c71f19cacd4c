namespace CalvaNix.App.Services.Scheduling;

/// <summary>Why a registered task needs repairing.</summary>
public enum TaskRepairReason
{
    /// <summary>Nothing to repair.</summary>
    None,

    /// <summary>The task is not registered.</summary>
    Missing,

    /// <summary>The task runs another executable.</summary>
    OtherExe,

    /// <summary>The task differs from what the settings say.</summary>
    Drift,
}
