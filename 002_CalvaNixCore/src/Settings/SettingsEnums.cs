/*
 * Enumerations for settings: the app theme and heartbeat verdicts.
 */
namespace CalvaNix.Core.Settings;

public enum AppTheme { System, Light, Dark }

public enum HeartbeatVerdict
{
    /// <summary>
    /// Listed first, so an unset verdict reads None.
    /// </summary>
    None,
    RunningHere,
    RunningElsewhere,
    Crashed,
    Leftover
}
