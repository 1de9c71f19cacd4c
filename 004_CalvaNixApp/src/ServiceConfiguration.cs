/*
 * Builds the app's dependency-injection container and logging pipeline from one set of data paths.
 * Every file-backed store takes its location from that one paths object. Most services are
 * singletons, some built eagerly as instances and some through factories that read settings or
 * pass clock and path delegates. The headless flag changes only which dialog service is
 * registered. Wizard pages, editors and a few view models are transient, so each resolution gets a
 * fresh object.
 */
using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CalvaNix.App.Services.Scheduling;
using CalvaNix.App.Services.Tray;
using CalvaNix.App.ViewModels;
using CalvaNix.App.Views;
using CalvaNix.App.Wizard;
using CalvaNix.App.Wizard.Pages;
using CalvaNix.Core.Logging;
using CalvaNix.Core.Model;
using CalvaNix.Core.Secrets;
using CalvaNix.Core.Settings;
using CalvaNix.Engine.Discovery;
using CalvaNix.Engine.Dump;
using CalvaNix.Engine.Jobs;
using CalvaNix.Engine.Pull;
using CalvaNix.Scanner.Check;
using CalvaNix.Scanner.Stage;
using CalvaNix.Storage.History;
using CalvaNix.Storage.Offsite;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Restic;
using CalvaNix.Storage.Restore;
using CalvaNix.Storage.Stages;
using CalvaNix.Sync.Engine;
using CalvaNix.Transport;
using CalvaNix.Transport.Ftp;
using CalvaNix.Transport.HostKeys;
using CalvaNix.Transport.Probe;
using CalvaNix.Transport.Sessions;
using CalvaNix.Transport.Sftp;
using CalvaNix.Transport.Transfers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App;

/// <summary>The one place that knows how the real app is wired.</summary>
public static class ServiceConfiguration
{
    /// <param name="headless">
    /// True for --backup NAME: the dialog service answers by policy instead of
    /// blocking on a window.
    /// </param>
    /// <param name="dataPaths">
    /// Where app data lives. Defaults to <see cref="AppPaths.Default"/>.
    /// </param>
    public static void Configure(
        IServiceCollection services, ILoggingBuilder logging, bool headless = false, CalvaNix.Core.Settings.AppPaths? dataPaths = null)
    {
        // When no paths are given, the defaults apply; passing another AppPaths moves the logs,
        // settings, secrets, catalog and every other store together.
        var paths = dataPaths ?? CalvaNix.Core.Settings.AppPaths.Default;
        // Created before the container exists so the UI log sink and the container hold the same
        // instance; what the logger writes is what the view registered below shows.
        var log = new LogViewModel();

        // Clearing first leaves exactly the debug, redacting-file and UI providers; with the
        // minimum set to Debug, every level from Debug up reaches all three.
        logging.ClearProviders();
        logging.SetMinimumLevel(LogLevel.Debug);
        logging.AddDebug();
        logging.AddProvider(new RedactingFileLoggerProvider(paths.LogDirectory));
        logging.AddProvider(new UiLogSink(log));

        services.AddSingleton(paths);
        services.AddSingleton(log);
        // Stores passed as ready instances are constructed here, during configuration, whether or
        // not anything ever resolves them.
        services.AddSingleton(new SettingsStore(paths.SettingsFile));
        services.AddSingleton<ISecretStore>(new DpapiSecretStore(paths.SecretsFile));
        // The factory hands ProfileStore the same ISecretStore singleton registered just above, so
        // profiles and other secret users share one store.
        services.AddSingleton(sp => new ProfileStore(paths.ProfilesFile, sp.GetRequiredService<ISecretStore>()));
        services.AddSingleton(new BackupCatalogStore(paths.CatalogFile));
        services.AddSingleton(new RunOutcomeStore(paths.OutcomesDirectory));
        services.AddSingleton<ILicenseService>(sp => new LicenseService(
            sp.GetRequiredService<ISecretStore>(), sp.GetRequiredService<SettingsStore>(),
            sp.GetRequiredService<BackupCatalogStore>()));
        services.AddSingleton(new HeartbeatFile(paths.HeartbeatFile));
        services.AddSingleton<IKeepAwake, WindowsKeepAwake>();
        // Shared, not per-VM: the dashboard and the backups page ask the same
        // questions, and the engine's stop flag is a singleton too — a VM of their
        // own would disable Stop there while running here.
        services.AddSingleton<OutcomeLookup>();
        services.AddSingleton(new HostKeyStore(paths.KnownHostsFile));
        // MaxConnectionsPerHost is read once, when the pool is first resolved; as a singleton it
        // keeps that size after the setting changes.
        services.AddSingleton(sp => new ConnectionPool(
            sp.GetRequiredService<SettingsStore>().Current.MaxConnectionsPerHost));
        services.AddSingleton<SshSessionFactory>();
        services.AddSingleton<FtpSessionFactory>();
        services.AddSingleton<IConnectionFactory, ConnectionFactory>();
        services.AddSingleton<CapabilityProbe>();
        // The dialog service is the boundary that lets ViewModels run with no window open.
        if (headless)
            services.AddSingleton<IDialogService, HeadlessDialogService>();
        else
            services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<HeadlessRunner>();
        services.AddSingleton<ITaskScheduler>(new WindowsTaskScheduler());
#pragma warning disable CA1416 // the publish target constrains analysis
        // The process path is passed as a delegate, so it is read when the scheduler asks for it
        // rather than at registration.
        services.AddSingleton(sp => new SchedulerService(
            sp.GetRequiredService<ITaskScheduler>(), sp.GetRequiredService<SettingsStore>(),
            sp.GetRequiredService<ProfileStore>(),
            () => Environment.ProcessPath,
            sp.GetRequiredService<ILogger<SchedulerService>>()));
#pragma warning restore CA1416
        services.AddSingleton<TrayService>();
        // The clock is injected as a delegate returning local time, which lets the catch-up logic
        // be given a different time source.
        services.AddSingleton(sp => new CatchUpService(
            sp.GetRequiredService<SchedulerService>(), sp.GetRequiredService<BackupCatalogStore>(),
            sp.GetRequiredService<ProfileStore>(), sp.GetRequiredService<OutcomeLookup>(),
            sp.GetRequiredService<HeadlessRunner>(), () => DateTime.Now,
            sp.GetRequiredService<ILogger<CatchUpService>>()));
        // The engine's limit is one below the per-host connection setting, floored at 1: a setting
        // of 4 gives 3, while 1 or 0 both give 1.
        services.AddSingleton(sp => new TransferEngine(
            sp.GetRequiredService<IConnectionFactory>(),
            Math.Max(1, sp.GetRequiredService<SettingsStore>().Current.MaxConnectionsPerHost - 1),
            sp.GetRequiredService<ILogger<TransferEngine>>()));
        services.AddSingleton<SiteDiscovery>();
        services.AddSingleton<ServerDiscovery>();
        services.AddSingleton<SshDumpRung>();
        services.AddSingleton<TunnelDumpRung>();
        services.AddSingleton<PostgresDumper>();
        services.AddSingleton<SqliteDumper>();
        services.AddSingleton<DumpLadder>();
        services.AddSingleton<TarStreamPuller>();
        services.AddSingleton<MirrorPuller>();
        services.AddSingleton<SftpTreePuller>();
        services.AddSingleton<SystemInfoCollector>();
        // A single shared policy instance is registered, so every consumer resolving RetryPolicy
        // gets the same object.
        services.AddSingleton(RetryPolicy.Default);
        services.AddSingleton<BackupRunner>();

        // The concrete runner and its contract resolve to the same instance.
        services.AddSingleton<IBackupRunner>(sp => sp.GetRequiredService<BackupRunner>());
        services.AddSingleton<IDiscoveryService, DiscoveryService>();
        services.AddSingleton<IBackupService, BackupService>();
        services.AddSingleton<BackupsViewModel>();

        // The factory defers locating the restic binary until a stage asks for it.
        services.AddSingleton<Func<ResticLocator>>(_ => () => new ResticLocator());

        services.AddSingleton(sp => new PassphraseStore(sp.GetRequiredService<ISecretStore>()));
        services.AddSingleton<RepositorySetup>();
        services.AddSingleton<IRepositoryHealth, RepositoryHealth>();
        services.AddSingleton<RepositoryMaintenance>();
        services.AddSingleton<ConnectionAdoption>();
        // Transient, so each request for the repository setup screen gets a new view model with no
        // state left from an earlier one.
        services.AddTransient<RepositorySetupViewModel>();

        // Stage order here becomes run order.
        services.AddSingleton<IRunStage, SnapshotStage>();
        services.AddSingleton<IRunStage, RetentionStage>();
        services.AddSingleton<IRunStage, OffsiteCopyStage>();
        // Registered among the stages but under a different service type, so it does not change
        // the IRunStage order; it supplies the current UTC time on each call.
        services.AddSingleton<Func<DateTimeOffset>>(_ => () => DateTimeOffset.UtcNow);
        services.AddSingleton<IRunStage, MaintenanceStage>();

        // The timeout is read from settings each time the factory builds a probe, so a changed
        // scan timeout applies to later probes without a restart.
        services.AddSingleton<ExposedScanner>(sp => new ExposedScanner(
            () => new HttpProbe(TimeSpan.FromSeconds(
                sp.GetRequiredService<SettingsStore>().Current.Scan.HttpTimeoutSeconds)),
            sp.GetRequiredService<ILogger<ExposedScanner>>()));
        // Fifth and final IRunStage registration, so the scan comes after maintenance in the run
        // order.
        services.AddSingleton<IRunStage, ExposedScanStage>();
        services.AddSingleton<ExposedFilesReview>();

        services.AddSingleton<DiagnosticsService>();
        // The update cutoff is fetched through the license service on each call and is null when
        // no license is loaded.
        services.AddSingleton(sp => new UpdateCheckService(
            sp.GetRequiredService<SettingsStore>(), sp.GetRequiredService<ILogger<UpdateCheckService>>(),
            () => sp.GetRequiredService<ILicenseService>().State.License?.UpdatesUntil));
        services.AddSingleton<HistoryService>();
        services.AddSingleton<RestoreService>();
        services.AddSingleton(new SyncProfileStore(paths.SyncProfilesFile));
        services.AddSingleton<UndoSnapshot>();
        // Pusher is transient, so each call of the factory registered next resolves a new instance
        // from the provider.
        services.AddTransient<Pusher>();
        services.AddSingleton<Func<Pusher>>(sp => () => sp.GetRequiredService<Pusher>());
        services.AddSingleton<ISyncService, SyncService>();
        services.AddSingleton<InstaSyncViewModel>();
        services.AddSingleton<CalvaNix.App.Services.ExternalEditorService>();
        services.AddSingleton<TransferQueueViewModel>();
        services.AddSingleton<StatusBarViewModel>();
        services.AddSingleton<SitesTreeViewModel>();
        services.AddSingleton<MainViewModel>();
        // ActivatorUtilities fills the constructor from the given profile plus container services,
        // producing a new SessionViewModel on every call.
        services.AddSingleton<Func<ConnectionProfile, CalvaNix.App.ViewModels.SessionViewModel>>(sp =>
            profile => ActivatorUtilities.CreateInstance<CalvaNix.App.ViewModels.SessionViewModel>(sp, profile));
        services.AddTransient<ViewModels.ConnectionEditorViewModel>();
        services.AddTransient<ViewModels.ImportSshConfigViewModel>();

        // Reads fresh on every call rather than once: the wizard can be one
        // window that is opened repeatedly, and the order it begins from has to
        // be the state as of now, not as of the first launch.
        services.AddSingleton<SetupStateReader>();
        services.AddSingleton<IDrives, SystemDrives>();
        // The method group is registered, so sync roots are detected each time the delegate is
        // invoked, not once at startup.
        services.AddSingleton<Func<IReadOnlyList<SyncRoot>>>(_ => SyncRoots.Detect);
        services.AddSingleton<IRepositoryBuilder, RepositoryBuilder>();
        services.AddSingleton<RepositoryRebuild>();
        services.AddSingleton<IRebuildService, RebuildService>();
        services.AddTransient<RecoveryKitViewModel>();

        services.AddTransient<WelcomePage>();
        services.AddTransient<RebuildPage>();
        services.AddTransient<AccountPage>();
        services.AddTransient<SitesPage>();
        services.AddTransient<FolderPage>();
        services.AddTransient<SecondCopyPage>();
        services.AddTransient<PassphrasePage>();
        services.AddTransient<RecoveryKitPage>();
        services.AddTransient<BackgroundPage>();
        services.AddTransient<InstaSyncPage>();
        services.AddTransient<FinishPage>();
        // Transient, and it resolves transient pages, so every new wizard gets fresh pages in the
        // order listed; the state reader is passed as its Read method, so the wizard reads current
        // state when it calls it.
        services.AddTransient(sp => new SetupWizardViewModel(
            sp.GetRequiredService<SettingsStore>(),
            sp.GetRequiredService<SetupStateReader>().Read,
            [
                sp.GetRequiredService<WelcomePage>(),
                sp.GetRequiredService<RebuildPage>(),
                sp.GetRequiredService<AccountPage>(),
                sp.GetRequiredService<SitesPage>(),
                sp.GetRequiredService<FolderPage>(),
                sp.GetRequiredService<SecondCopyPage>(),
                sp.GetRequiredService<PassphrasePage>(),
                sp.GetRequiredService<RecoveryKitPage>(),
                sp.GetRequiredService<BackgroundPage>(),
                sp.GetRequiredService<InstaSyncPage>(),
                sp.GetRequiredService<FinishPage>(),
            ]));

        // A singleton, so the container gives out one main window for its lifetime.
        services.AddSingleton<MainWindow>();
    }
}
