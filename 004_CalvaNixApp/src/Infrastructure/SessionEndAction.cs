namespace CalvaNix.App.Infrastructure;

/// <summary>What the app is to do when Windows says a session is ending.</summary>
public enum SessionEndAction
{
    /// <summary>Nothing is acted on.</summary>
    None,

    /// <summary>The application prepares to close.</summary>
    PrepareToClose,

    /// <summary>The application exits now.</summary>
    ExitNow,
}
