using System.Globalization;
using CalvaNix.App.Services.Scheduling;
using CalvaNix.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Wizard.Pages;

/// <summary>
/// The nightly backup and how the app keeps running between backups. Every choice starts on the
/// recommended answer, the one the help gives for its setting.
/// </summary>
/// <remarks>
/// The page saves the settings and asks <see cref="SchedulerService"/> for the nightly task itself,
/// so a Task Scheduler refusal is seen here, while someone can still do something about it, not
/// the first morning without a backup. Start with Windows is applied by the host once the wizard
/// finishes, as after Settings.
/// </remarks>
public sealed partial class BackgroundPage : WizardPage
{
    private readonly SettingsStore _settings;
    private readonly SchedulerService _scheduler;
    private readonly ILogger<BackgroundPage> _logger;

    [ObservableProperty] private bool _nightlyOn = true;

    /// <summary>Typed as 24-hour text, as in Settings.</summary>
    [ObservableProperty] private string _at = "02:00";

    [ObservableProperty] private bool _catchUp = true;
    [ObservableProperty] private bool _startWithWindows = true;
    [ObservableProperty] private bool _closeToTray = true;
    [ObservableProperty] private bool _toasts = true;
    [ObservableProperty] private bool _checkForUpdates = true;
    [ObservableProperty] private bool _scanEnabled = true;

    /// <summary>Why Next will not go on: an unreadable time, or the scheduler's refusal.</summary>
    [ObservableProperty] private string? _problem;

    public BackgroundPage(SettingsStore settings, SchedulerService scheduler, ILogger<BackgroundPage> logger)
    {
        _settings = settings;
        _scheduler = scheduler;
        _logger = logger;
    }

    public override string Key => "background";
    public override string Title => "Every night, on its own";
    public override string RailTitle => "Nightly backup";

    public override string Lead =>
        "Windows starts the backup every night, even when the app window is closed, and catches up " +
        "on a night the PC was off. The app can also wait quietly next to the clock, to tell you how " +
        "each night went.";

    public override bool IsComplete(SetupState state) => state.NightlyOn;

    /// <summary>
    /// A PC that finished setup before keeps what it chose; otherwise the nightly backup and Start
    /// with Windows begin on, where the settings file still says off from its first write.
    /// </summary>
    public override void OnEnter(SetupState state)
    {
        var s = _settings.Current;
        NightlyOn = s.Schedule.Enabled || !state.Completed;
        At = s.Schedule.At.ToString("HH:mm", CultureInfo.InvariantCulture);
        CatchUp = s.Schedule.CatchUp;
        StartWithWindows = s.Tray.StartWithWindows || !state.Completed;
        CloseToTray = s.Tray.CloseToTray;
        Toasts = s.Tray.Toasts;
        CheckForUpdates = s.Updates.Check;
        ScanEnabled = s.Scan.Enabled;
        Problem = null;
    }

    public override Task<bool> ApplyAsync(Action<string> report, CancellationToken cancellationToken)
    {
        if (!TimeOnly.TryParseExact(At.Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
        {
            Problem = "Use a 24-hour time such as 02:00.";
            return Task.FromResult(false);
        }

        Problem = null;
        _settings.Update(s => s with
        {
            Schedule = s.Schedule with { Enabled = NightlyOn, At = at, CatchUp = CatchUp },
            Tray = s.Tray with { StartWithWindows = StartWithWindows, CloseToTray = CloseToTray, Toasts = Toasts },
            Updates = s.Updates with { Check = CheckForUpdates },
            Scan = s.Scan with { Enabled = ScanEnabled },
        });

        report("Setting up the nightly backup…");
        // The settings stay saved either way; only the task is missing, and the page says why.
        if (!_scheduler.Apply())
        {
            Problem = $"The nightly backup could not be set up. {_scheduler.Error}";
            return Task.FromResult(false);
        }

        _logger.LogInformation("Wizard: nightly backup {State} at {At}", NightlyOn ? "on" : "off", at);
        return Task.FromResult(true);
    }
}
