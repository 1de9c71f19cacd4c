namespace CalvaNix.App.Services.Tray;

/// <summary>
/// Drives the tray icon's animation by delivering ticks at a cadence.
/// <para>
/// The abstraction exists so the animation logic is testable without a timer.
/// </para></summary>
public interface IFrameClock
{
    /// <summary>Whether ticks are currently being delivered.</summary>
    bool IsRunning { get; }

    /// <summary>Begins ticking every <paramref name="interval"/>.</summary>
    void Start(TimeSpan interval, Action tick);

    /// <summary>Stops ticking.</summary>
    void Stop();
}
