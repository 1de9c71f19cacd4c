using System.Windows.Threading;

namespace CalvaNix.App.Services.Tray;

/// <summary>
/// The one real timer behind the tray animation. Play(state) and Stop() are the whole public surface; everything
/// else is a private tick. Nothing here changes while the app goes unused.
///
/// Two behaviours are load-bearing and both are pinned by TrayAnimatorTests:
/// - Play() from the middle of a cycle restarts it from frame 0, so a state change never shows a half-finished wave.
/// - Play() to the same animated state while one is running does nothing, so a busy signal arriving twice does not jerk the
///   icon back to frame 0 twice in the same beat.
/// </summary>
public sealed class TrayAnimator
{
    private readonly IFrameClock _clock;
    private readonly Func<bool> _animationsEnabled;
    private readonly Action<TrayState, int> _show;

    public TrayAnimator(IFrameClock clock, Func<bool> animationsEnabled, Action<TrayState, int> show)
    {
        _clock = clock;
        _animationsEnabled = animationsEnabled;
        _show = show;
    }

    public TrayState State { get; private set; }
    public int Frame { get; private set; }
    public bool IsAnimating => _clock.IsRunning;

    public void Play(TrayState state)
    {
        // With animations off, Running is treated as still and shows frame 0 with the clock
        // stopped.
        bool animated = TrayIcons.FrameCount(state) > 1 && _animationsEnabled();
        // The early return applies only while the clock runs. Replaying a still state, or a state
        // whose clock was stopped, repaints frame 0.
        if (animated && state == State && _clock.IsRunning) return;

        State = state;
        Frame = 0;
        _show(state, 0);
        // Start replaces both the tick and the interval, so it does not matter which state was
        // running before.
        if (animated) _clock.Start(TrayIcons.FrameInterval, Tick);
        else _clock.Stop();
    }

    /// <summary>
    /// Stop leaves State and Frame as they were, so the icon stays on whatever frame it last
    /// showed.
    /// </summary>
    public void Stop() => _clock.Stop();

    private void Tick()
    {
        // Wraps after the last frame: with 12 frames, frame 11 is followed by 0.
        Frame = (Frame + 1) % TrayIcons.FrameCount(State);
        _show(State, Frame);
    }
}
