using System.Windows.Threading;

namespace CalvaNix.App.Services.Tray;

/// <summary>
/// The dispatcher half of the animation clock's seam: one timer, owned by the dispatcher, that can be stopped and restarted, which is
/// what makes "nothing animates while nothing is happening" true rather than a policy.
/// </summary>
public sealed class DispatcherFrameClock : IFrameClock
{
    /// <summary>
    /// At Background priority ticks run on the UI thread below input and rendering, so a busy UI
    /// delays frames rather than the other way round.
    /// </summary>
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Background);
    private Action? _tick;

    /// <summary>
    /// Subscribing once through _tick lets Start swap the callback without stacking handlers.
    /// </summary>
    public DispatcherFrameClock() => _timer.Tick += (_, _) => _tick?.Invoke();

    public bool IsRunning => _timer.IsEnabled;

    public void Start(TimeSpan interval, Action tick)
    {
        _tick = tick;
        _timer.Interval = interval;
        _timer.Start();
    }

    public void Stop() => _timer.Stop();
}
