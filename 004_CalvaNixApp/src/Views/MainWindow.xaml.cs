using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CalvaNix.App.Services.Tray;
using CalvaNix.App.ViewModels;
using CalvaNix.Core.Settings;

namespace CalvaNix.App.Views;

/// <summary>
/// The one main window: the sites tree, the session tabs, the bottom strip and the status bar.
/// Closing it either hides it in the tray or, for good, settles the open sessions and Insta
/// sync and ends the app; the placement it had is kept for the next start.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly TrayService _tray;
    private readonly SettingsStore _settings;
    private readonly ISyncService _sync;
    private bool _settled;

    public MainWindow(MainViewModel viewModel, TrayService tray, SettingsStore settings, ISyncService sync)
    {
        _viewModel = viewModel;
        _tray = tray;
        _settings = settings;
        _sync = sync;
        InitializeComponent();
        DataContext = viewModel;
        if (settings.Current.MainWindow is { } placement)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = placement.Left;
            Top = placement.Top;
            Width = placement.Width;
            Height = placement.Height;
            if (placement.Maximized) WindowState = WindowState.Maximized;
        }
        // Windows says a session is ending to the window's own message loop, not through Closing.
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(OnWindowMessage);
    }

    /// <summary>From the tray or a second start: shown, restored from the taskbar and in front.</summary>
    public void BringToFront()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Close to tray: the window hides and the app runs on.
        if (_tray.HandleWindowClosing(this))
        {
            e.Cancel = true;
            return;
        }
        Settle();
    }

    /// <summary>The app shuts down only when told to, and a window closed for good is that word.</summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Logging off or shutting down: settle at the question, exit when it is final. The
    /// Restart Manager (an installer or update) gets the exit at once; the app is registered
    /// to come back in the tray.
    /// </summary>
    private IntPtr OnWindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        var action = SessionEnd.Decide(message, wParam, lParam);
        if (action == SessionEndAction.PrepareToClose) Settle();
        if (action == SessionEndAction.ExitNow
            || (action == SessionEndAction.PrepareToClose && SessionEnd.IsRestartManager(lParam)))
            Dispatcher.BeginInvoke(((App)Application.Current).ExitFromMenu);
        return IntPtr.Zero;
    }

    /// <summary>Once: keeps the placement, closes the session tabs and stops the Insta sync watchers.</summary>
    private void Settle()
    {
        if (_settled) return;
        _settled = true;
        var bounds = RestoreBounds;
        if (!bounds.IsEmpty)
            _settings.Update(s => s with
            {
                MainWindow = new WindowPlacement(bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                    WindowState == WindowState.Maximized),
            });
        foreach (var session in _viewModel.Sessions.ToList()) _ = _viewModel.CloseSessionAsync(session);
        _ = _sync.StopAsync();
    }
}
