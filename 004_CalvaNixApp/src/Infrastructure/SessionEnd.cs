namespace CalvaNix.App.Infrastructure;

// What a window does when Windows asks about ending the session.
public enum SessionEndAction
{
    // Not a session message this window acts on.
    None,

    // WM_QUERYENDSESSION: the session asks whether it may end.
    PrepareToClose,

    // WM_ENDSESSION with wParam set: the session is ending.
    ExitNow,
}

/// <summary>
/// Turns Windows end-of-session messages into actions, with no window handling here.
/// </summary>
public static class SessionEnd
{
    // Windows message ids (WinUser.h).
    public const int WM_QUERYENDSESSION = 0x0011;
    /// <summary>
    /// An ENDSESSION whose wParam is zero means the ending was cancelled, so Decide returns None
    /// for it.
    /// </summary>
    public const int WM_ENDSESSION = 0x0016;

    // lParam flag: the system asked this one application to close.
    public const long ENDSESSION_CLOSEAPP = 0x1;

    // Pure, so the cases can be tested without driving Windows.
    public static SessionEndAction Decide(int message, nint wParam, nint lParam) => message switch
    {
        WM_QUERYENDSESSION => SessionEndAction.PrepareToClose,
        WM_ENDSESSION when wParam != 0 => SessionEndAction.ExitNow,
        _ => SessionEndAction.None,
    };

    /// <summary>
    /// Checks only the close-app bit; any other lParam bits are ignored.
    /// </summary>
    public static bool IsRestartManager(nint lParam) => (lParam & ENDSESSION_CLOSEAPP) != 0;
}
