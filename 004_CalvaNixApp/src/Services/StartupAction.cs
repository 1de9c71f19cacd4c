namespace CalvaNix.App.Services;

/// <summary>What to do at start-up when another copy of the app is involved.</summary>
public enum StartupAction
{
    /// <summary>This copy exits with a code.</summary>
    ExitWithCode,

    /// <summary>Shows that the app is busy.</summary>
    ShowBusy,

    /// <summary>Waits and tries again.</summary>
    WaitAndRetry,

    /// <summary>Runs headless in this copy.</summary>
    RunHeadlessHere,

    /// <summary>The other copy is not responding.</summary>
    NotResponding,
}
