using System;
using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CalvaNix.App.Services.Scheduling;
using CalvaNix.App.Services.Tray;
using CalvaNix.App.Themes;
using CalvaNix.App.ViewModels;
using CalvaNix.App.Views.Controls;
using CalvaNix.Core.Secrets;
using CalvaNix.Core.Settings;
using CalvaNix.Transport.HostKeys;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App;

/// <summary>Application object: the dependency-injection host, the three ways
/// in (a person, the scheduled task, the updater handing over), and the
/// crash boxes that stand between a bug and a silent exit.</summary>
public partial class App : System.Windows.Application
{
    private Microsoft.Extensions.Hosting.IHost? _host;
    private SingleInstance? _instance;
    private bool _headless;
    private bool _started;
    private bool _crashBoxOpen;

    public App()
    {
        // The app runs until it is shut down on purpose; the tray keeps it
        // running in the background between openings of the window.
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
    }

    /// <summary>
    /// This is null until the host is built, so every Logger?. call before then, including from the
    /// crash handlers, logs nothing.
    /// </summary>
    private Microsoft.Extensions.Logging.ILogger<App>? Logger => _host?.Services.GetService<ILogger<App>>();

    internal static string FileName(string path) => System.IO.Path.GetFileName(path);

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // The styles live in App.xaml, but a window raised by a wizard's nested
        // message loop (or by a stray call) can stand up before that dictionary
        // is consulted. A default style keyed on the Window type applies to
        // every window - including ones made later, like the About box - so
        // none of them ever opens as a bare, unthemed white box.
        System.Windows.FrameworkElement.StyleProperty.OverrideMetadata(
            typeof(System.Windows.Window),
            new System.Windows.FrameworkPropertyMetadata(FindResource(typeof(System.Windows.Window))));
        var backupNames = HeadlessRunner.ParseArguments(e.Args);
        // The tray switch is matched without regard to case. It is not consumed by ParseArguments.
        var startInTray = System.Linq.Enumerable.Any(e.Args, a =>
            string.Equals(a, "--tray", System.StringComparison.OrdinalIgnoreCase));
        // This is set before the host is built because the crash handlers read it. A failure
        // inside host start-up must already know whether a box may be shown.
        _headless = backupNames.Count > 0;
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new Microsoft.Extensions.Hosting.HostApplicationBuilderSettings
        {
            ContentRootPath = System.AppContext.BaseDirectory,
            ApplicationName = "CalvaNix",
        });
        ServiceConfiguration.Configure(builder.Services, builder.Logging, _headless);
        _host = builder.Build();
        _host.Start();
        // The task is not awaited. StartAsync catches its own failures and shuts down itself, so
        // OnStartup returns and the dispatcher starts pumping the dialogs it awaits.
        _ = StartAsync(backupNames, startInTray);
    }

    private async System.Threading.Tasks.Task StartAsync(
        System.Collections.Generic.IReadOnlyList<string> backupNames, bool startInTray)
    {
        try
        {
            // The name is derived from the data folder, so two copies pointed at different data
            // roots do not block each other.
            var name = SingleInstance.NameFor(AppPaths.Default.DataRoot);
            // A tray start that finds the scheduled backup running waits up to
            // RetryLimit, trying again every RetryDelay.
            var waitingSince = System.DateTimeOffset.UtcNow;
            while (true)
            {
                _instance = SingleInstance.Acquire(name);
                if (_instance.IsOwner) break;

                // Someone holds the data folder - before settling for a second copy,
                // hand the request over (a visible window comes forward; a tray
                // start finds the same scheduled backup running and steps aside).
                var request = backupNames.Count > 0
                    ? new InstanceRequest("backup", backupNames)
                    : new InstanceRequest("show", System.Array.Empty<string>());
                // The running copy has ten seconds to answer. A null code stands for no answer.
                var code = await SingleInstance.ForwardAsync(name, request,
                    System.TimeSpan.FromSeconds(10), System.Threading.CancellationToken.None);
                switch (InstanceStartup.Decide(code, headlessRequest: backupNames.Count > 0, trayStart: startInTray))
                {
                    case StartupAction.RunHeadlessHere:
                        // An old owner that predates forwarding: last resort only.
                        Logger?.LogWarning(
                            "Another instance holds the data folder but did not answer; running here");
                        // RunHeadlessAsync calls Shutdown itself, so there is nothing left to do
                        // here.
                        await RunHeadlessAsync(backupNames);
                        return;
                    case StartupAction.ExitWithCode:
                        Logger?.LogInformation(
                            "Forwarded {Command} to the running instance; it reported exit {Code}",
                            request.Command, code);
                        // The exit code is the one the running instance reported for the forwarded
                        // command, so the scheduled task sees the real result of the backup.
                        Shutdown(code!.Value);
                        return;
                    case StartupAction.ShowBusy:
                        Logger?.LogInformation("The scheduled backup owns the data folder; telling the person");
                        var outcomes = _host!.Services.GetRequiredService<CalvaNix.Core.Settings.RunOutcomeStore>();
                        var busyText = InstanceStartup.BusyText(outcomes.All(), System.DateTimeOffset.UtcNow);
                        await _host!.Services.GetRequiredService<IDialogService>()
                            .ShowErrorAsync("BugOut Backup is busy", busyText);
                        Shutdown(0);
                        return;
                    case StartupAction.WaitAndRetry:
                        // The time is measured from the first attempt, not from the last retry.
                        // The whole wait is therefore bounded by RetryLimit, however many retries
                        // fit inside it.
                        if (System.DateTimeOffset.UtcNow - waitingSince > InstanceStartup.RetryLimit)
                        {
                            Logger?.LogWarning(
                                "The scheduled backup has owned the data folder for {Hours} hours; giving up the tray start",
                                InstanceStartup.RetryLimit.TotalHours);
                            Shutdown(HeadlessRunner.ExitFailed);
                            return;
                        }
                        Logger?.LogInformation(
                            "The scheduled backup is running; the tray start waits {Seconds} s and tries again",
                            InstanceStartup.RetryDelay.TotalSeconds);
                        // The losing handle is let go before the wait, so the next pass asks for
                        // ownership afresh rather than reusing a handle that lost.
                        _instance.Dispose();
                        _instance = null;
                        await System.Threading.Tasks.Task.Delay(InstanceStartup.RetryDelay);
                        // This break leaves only the switch, so the while loop tries Acquire again
                        // after the delay. Every other case returns.
                        break;
                    default:
                        Logger?.LogWarning("Another instance holds the data folder but did not answer");
                        await _host!.Services.GetRequiredService<IDialogService>().ShowErrorAsync(
                            "BugOut Backup is already running",
                            "The running copy did not answer. Find its icon in the tray and choose Exit, "
                            + "or end CalvaNix.exe in Task Manager, then try again.");
                        Shutdown(HeadlessRunner.ExitFailed);
                        return;
                }
            }

            if (backupNames.Count > 0)
            {
                // The scheduled task (or a hand-written one) with words: the GUI
                // runs the same engine the wizard would, then exits with its code.
                _instance.Serve(HandleForwardedAsync);
                await RunHeadlessAsync(backupNames);
                return;
            }

            StartWindow(startInTray);
        }
        catch (System.Exception exception) when (exception is not System.OutOfMemoryException)
        {
            Logger?.LogCritical(exception, "Start-up failed");
            if (!_headless)
            {
                // A start-up failure must never end in a silent exit.
                ShowCrashBox(exception);
            }
            Shutdown(HeadlessRunner.ExitFailed);
        }
    }

    private void StartWindow(bool startInTray)
    {
        var settingsStore = _host!.Services.GetRequiredService<SettingsStore>();

        // The installer hands off by writing install.json; adopt it once at
        // start (the option the person ticked overrides the install default,
        // even the default being off), then delete the file.
        var adopted = Core.Settings.InstallMarker.Adopt(
            System.IO.Path.Combine(_host!.Services.GetRequiredService<Core.Settings.AppPaths>().DataRoot,
                "install.json"),
            settingsStore);
        if (adopted != null)
            Logger?.LogInformation(
                "Installer hand-off adopted: start with Windows {On}, installer {Version}",
                adopted.StartWithWindows, adopted.Version ?? "?");

        // Frames, buttons and menus take the theme the settings file kept,
        // before anything is drawn; the title bars are made dark as the
        // windows open.
        DarkTitleBar.Install();
        ThemeManager.Apply(settingsStore.Current.Theme);

        var window = _host!.Services.GetRequiredService<Views.MainWindow>();
        MainWindow = window;

        var mainViewModel = _host!.Services.GetRequiredService<MainViewModel>();
        var tray = _host!.Services.GetRequiredService<TrayService>();
        // The handlers are attached before tray.Start, so a click on the icon right after it
        // appears is not missed.
        tray.OpenRequested += (_, _) => window.BringToFront();
        tray.ExitRequested += (_, _) =>
        {
            // The window is closed before Shutdown(0), so its own closing logic runs first.
            window.Close();
            Shutdown(0);
        };
        tray.Start();
        tray.ApplyStartup();

        if (!startInTray)
        {
            window.Show();
            // On a first run the setup wizard opens once the window is drawn
            // and the application is idle.
            var setup = _host!.Services.GetRequiredService<Wizard.SetupStateReader>().Read();
            if (Wizard.FirstRun.Decide(setup, true) == Wizard.FirstRun.Action.OpenWizard)
            {
                // ApplicationIdle waits until layout and rendering are done, so the wizard opens
                // over a drawn window.
                window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                    () => mainViewModel.RunSetupWizardCommand.Execute(null));
            }
        }

        foreach (var notice in StartupNotices(settingsStore))
        {
            Logger?.LogWarning("Start-up notice: {Notice}", notice);
            mainViewModel.ShowNotice(notice);
        }

        if (_host!.Services.GetRequiredService<Core.Secrets.ISecretStore>() is DpapiSecretStore dpapiStore
            && dpapiStore.QuarantinedPath is { } quarantined)
        {
            // secrets.json is the file a person cannot rewrite from the
            // screen: put it out of the way so at least the app runs, and say
            // exactly what to do.
            Logger?.LogError("secrets.json could not be read; kept as {Path}", quarantined);
            // The dialog is not awaited. Start-up goes on to start the services while the message
            // is on screen.
            _host!.Services.GetRequiredService<IDialogService>().ShowErrorAsync(
                "Your saved passwords could not be read",
                "The file that holds them was damaged. It was kept as " + System.IO.Path.GetFileName(quarantined) + " in the data folder and a new one started. Nothing else is lost: enter each account's password again (the account's settings, or the setup wizard), and the key for the backups if the app asks for it.");
        }

        _host!.Services.GetRequiredService<ISyncService>().Start();
        // The instance starts serving only after the window, the tray and sync exist, so a
        // forwarded "show" has something to bring forward.
        _instance!.Serve(HandleForwardedAsync);

        // A person who finishes an update in the window is put back in the
        // tray when it reopens, in the terms the installer was handed.
        ApplicationRestart.Register("--tray");

        // The trigger comes first: a start-up that breaks the schedule says
        // so on the window, instead of finding out at two in the morning.
        var scheduler = _host!.Services.GetRequiredService<SchedulerService>();
        // The schedule is repaired before the catch-up starts, and a repair notice appears on the
        // window.
        var scheduleRepair = scheduler.RepairAtStart();
        if (scheduleRepair != null) mainViewModel.ShowNotice(scheduleRepair);

        var catchUp = _host!.Services.GetRequiredService<CatchUpService>();
        catchUp.Start();
        _host!.Services.GetRequiredService<UpdateCheckService>().Start();
        // This is set only after every service has started. Until then a UI-thread crash also
        // shuts the app down, and unobserved task exceptions show no box.
        _started = true;
        _ = RunCatchUpAsync(catchUp);
    }

    /// <summary>Notices for settings the app had to set aside at start-up.</summary>
    private System.Collections.Generic.IEnumerable<string> StartupNotices(SettingsStore settings)
    {
        if (settings.QuarantinedPath is { } settingsPath)
            yield return "Your settings file could not be read and was set aside as " + FileName(settingsPath) + ". The settings are back to their defaults; your accounts and your backups are not affected.";
        if (settings.FromNewerVersion)
            yield return "Your settings were saved by a newer version of BugOut Backup. This version uses the settings it knows and leaves the rest alone until that version is installed again.";
        if (_host!.Services.GetRequiredService<ProfileStore>().QuarantinedPath is { } profilesPath)
            yield return "The account list could not be read and was set aside as " + FileName(profilesPath) + ". Add your hosting accounts again; their saved passwords are still here.";
        if (_host!.Services.GetRequiredService<BackupCatalogStore>().QuarantinedPath is { } catalogPath)
            yield return "The list of websites and servers could not be read and was set aside as " + FileName(catalogPath) + ". Run Discover sites on each account to build it again.";
        if (_host!.Services.GetRequiredService<SyncProfileStore>().QuarantinedPath is { } syncPath)
            yield return "The Insta sync settings could not be read and were set aside as " + FileName(syncPath) + ". Turn Insta sync on again for the sites that had it.";
        if (_host!.Services.GetRequiredService<HostKeyStore>().QuarantinedPath is { } hostKeysPath)
            yield return "The saved server fingerprints could not be read and were set aside as " + FileName(hostKeysPath) + ". The next connection to each server asks you to accept its fingerprint again.";
    }

    private async System.Threading.Tasks.Task RunCatchUpAsync(CatchUpService catchUp)
    {
        try
        {
            // Give start-up time first: the window, the offer to open a newer
            // version and the wizard's hand-off all run before the catch-up.
            await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(10));
            await catchUp.CheckAsync("start");
        }
        catch (System.Exception exception) when (exception is not System.OutOfMemoryException)
        {
            Logger?.LogError(exception, "Catch-up at start failed");
        }
    }

    /// <summary>Runs forwarded requests (from the scheduled task's repeats, the
    /// wizard's first run, or a person opening the app again) and reports the code.</summary>
    private async System.Threading.Tasks.Task<int> HandleForwardedAsync(InstanceRequest request)
    {
        switch (request.Command)
        {
            case "show":
                // A headless instance has no window to bring forward, so it answers "show" with 4
                // and the caller decides what to tell the person.
                if (_headless) return HeadlessRunner.ExitBusy;

                await Dispatcher.InvokeAsync(() =>
                    (MainWindow as Views.MainWindow)?.BringToFront());
                return 0;
            case "backup":
                var runner = _host!.Services.GetRequiredService<HeadlessRunner>();
                // InvokeAsync hands back an operation whose result is itself the backup task, so
                // the first await gets that task off the UI thread and the second waits for the
                // run's exit code. The runner starts on the UI thread because the headless engine
                // is the same one the window drives.
                return await await Dispatcher.InvokeAsync(
                    () => runner.RunAsync(request.Names, 1));
            default:
                // Any command this version does not know gets 2.
                return HeadlessRunner.ExitFailed;
        }
    }

    private async System.Threading.Tasks.Task RunHeadlessAsync(
        System.Collections.Generic.IReadOnlyList<string> names)
    {
        // If the runner throws, the process still exits, with 2 instead of a success code.
        int code = HeadlessRunner.ExitFailed;
        try
        {
            code = await _host!.Services.GetRequiredService<HeadlessRunner>().RunAsync(names, 1);
        }
        catch (System.Exception exception) when (exception is not System.OutOfMemoryException)
        {
            Logger?.LogCritical(exception, "Headless backup crashed");
        }
        Shutdown(code);
    }

    /// <summary>Exiting from the tray menu: through the guarded path, so an
    /// account settled by close first is not settled twice.</summary>
    public void ExitFromMenu()
    {
        var tray = _host?.Services.GetService<TrayService>();
        if (tray != null)
        {
            tray.BeginExit();
            return;
        }
        Shutdown(0);
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // The single-instance hold is released first, so a copy waiting to start is not kept out
        // while the rest of the shutdown runs.
        _instance?.Dispose();
        try
        {
            var viewTemp = System.IO.Path.Combine(AppPaths.Default.TempRoot, "view");
            // The preview temp folder is removed recursively. Locked files are left for the next
            // start.
            if (System.IO.Directory.Exists(viewTemp)) System.IO.Directory.Delete(viewTemp, recursive: true);
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // A file still held by a preview window; the next start sweeps again.
        }
        // The tray is disposed before the host, so its icon leaves the notification area even if
        // stopping the host takes its full time.
        _host?.Services.GetService<TrayService>()?.Dispose();

        if (_host is not null)
        {
            // Any Insta-sync watchers still subscribed (the window closed without
            // the clean settle that normally stops them) stop before the host's
            // service container disposes.
            try { _host.Services.GetRequiredService<ISyncService>().StopAsync().GetAwaiter().GetResult(); }
            catch (System.InvalidOperationException)
            {
                // There is nothing to stop, and exit must not fail here.
            }

            // The hosted services get three seconds to stop. Exit does not wait past that.
            _host.StopAsync(System.TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
            _host.Dispose();
        }
        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object? sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Logger?.LogCritical(e.Exception, "Unhandled exception on the UI thread");
        // Marking the exception handled keeps the dispatcher alive after a crash that happens once
        // start-up is done.
        e.Handled = true;
        if (_headless)
        {
            Shutdown(HeadlessRunner.ExitFailed);
            return;
        }
        ShowCrashBox(e.Exception);
        // A crash while the app is still coming up takes the app with it.
        if (!_started) Shutdown(HeadlessRunner.ExitFailed);
    }

    private void OnUnobservedTaskException(object? sender,
        System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        Logger?.LogCritical(e.Exception, "Unobserved task exception");
        // The exception is marked observed, so it does not come back under the runtime's
        // unobserved-task policy. It has already been logged.
        e.SetObserved();
        if (!_headless && _started)
        {
            // Shown on the UI thread; a box already open keeps later ones out.
            var inner = e.Exception.GetBaseException();
            // Unobserved task exceptions are raised on the finalizer thread, so the box is
            // marshalled to the dispatcher. Only the base exception is shown, not the aggregate
            // wrapper.
            Dispatcher.BeginInvoke(() => ShowCrashBox(inner));
        }
    }

    private void OnUnhandledException(object? sender, System.UnhandledExceptionEventArgs e)
    {
        var exception = e.ExceptionObject as System.Exception;
        Logger?.LogCritical(exception, "Unhandled exception; BugOut Backup is stopping");
        // After the logger has tried: a headless run shows no box, only the log.
        if (!_headless && exception != null)
        {
            // This box uses the plain MessageBox, because the process is going down and the themed
            // dialog may not be usable.
            var error = PlainError.From(exception);
            try
            {
                System.Windows.MessageBox.Show(
                    error.Line + "\n\nThe details are in the log folder (%LOCALAPPDATA%\\CalvaNix\\logs).\n\n" + error.Technical,
                    "BugOut Backup stopped", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch (System.Exception boxFailure) when (boxFailure is not System.OutOfMemoryException)
            {
            }
        }
        // When the runtime is terminating anyway, this exits with the app's own failure code 2,
        // after the log and the box have had their turn.
        if (e.IsTerminating) Environment.Exit(HeadlessRunner.ExitFailed);
    }

    /// <summary>The crash box itself cannot fail the way the thing it reports did:
    /// the dialog is tried first, and the message box is only the last step.</summary>
    private void ShowCrashBox(System.Exception exception)
    {
        // ShowDialog runs a nested message loop, so another exception can arrive while the box is
        // open and call back in here. This flag drops those calls instead of stacking boxes. It is
        // cleared in the finally block, so the next crash after OK still gets a box.
        if (_crashBoxOpen) return;
        _crashBoxOpen = true;
        try
        {
            var error = PlainError.From(exception);
            try
            {
                // WPF throws if Owner is a window that has never been shown, which is the case for
                // a crash during start-up or a tray start. In those cases the box opens without an
                // owner.
                var owner = MainWindow is { IsLoaded: true } main ? main : null;
                var body = error.Message();
                new CalvaNix.App.Dialogs.ConfirmDialog(
                    "BugOut Backup: unexpected error",
                    body,
                    "The details are also in the log (Help, About, Open log folder).",
                    "OK", destructive: false, cancelVisible: false,
                    error.Technical) { Owner = owner }.ShowDialog();
            }
            catch (System.Exception dialogFailure) when (dialogFailure is not System.OutOfMemoryException)
            {
                // This fallback shows only the short line and the technical text, so it depends on
                // nothing from the themed dialog that just failed.
                System.Windows.MessageBox.Show(error.Line + "\n\n" + error.Technical,
                    "BugOut Backup: unexpected error", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
        finally
        {
            _crashBoxOpen = false;
        }
    }
}
