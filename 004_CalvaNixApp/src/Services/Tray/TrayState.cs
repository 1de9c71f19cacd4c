namespace CalvaNix.App.Services.Tray;

/// <summary>
/// The backup state the tray icon shows, the one a user sees without opening the application.
/// </summary>
public enum TrayState
{
    /// <summary>Nothing is running.</summary>
    Idle,

    /// <summary>A run is in progress.</summary>
    Running,

    /// <summary>The last run finished with a warning.</summary>
    Warning,

    /// <summary>The last run did not complete.</summary>
    Error,

    /// <summary>Nothing runs until it is resumed.</summary>
    Paused,
}
