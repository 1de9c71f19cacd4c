using System.Text.Json.Serialization;

namespace CalvaNix.Core.Settings;

public sealed record AppSettings
{
    /// <summary>
    /// Normalized clamps MaxConnectionsPerHost to 1..this value, so a loaded 10 becomes 4 and 0 or
    /// a negative becomes 1. The default already sits at this ceiling.
    /// </summary>
    public const int HardMaxConnectionsPerHost = 4;
    /// <summary>
    /// This is also the clamp ceiling for SiteParallelism. It equals the default, so a loaded value
    /// can only stay at 2 or drop to 1.
    /// </summary>
    public const int MaxSiteParallelism = 2;
    public const int DefaultSiteParallelism = 2;

    public AppTheme Theme { get; init; } = AppTheme.System;
    public string? ExternalEditorPath { get; init; }

    public bool ConfirmDelete { get; init; } = true;
    public bool ConfirmOverwrite { get; init; } = true;

    public int MaxConnectionsPerHost { get; init; } = HardMaxConnectionsPerHost;
    public bool ShowHiddenFiles { get; init; }
    public string? DefaultLocalPath { get; init; }
    [InternalState] public WindowPlacement? MainWindow { get; init; }

    // --- v0.8 backup settings ---
    // The observer's backup repository root. Null means the app has never
    // configured a destination, and backup commands report a clear idle/not-
    // configured state rather than failing blindly.
    public string? BackupRoot { get; init; }
    public int SiteParallelism { get; init; } = DefaultSiteParallelism;
    public string? OffsiteFolder { get; init; }
    // Compressed pack size. The default (128 MiB) matches the design proposal
    // v0.2 settled; the floor (16 MiB) prevents thousands of tiny remote
    // files, the ceiling (256 MiB) keeps one pack inside a flaky link's
    // comfortable upload window.
    public const int DefaultOffsitePackSizeMiB = 128;
    /// <summary>
    /// Normalized clamps this to 16..256, so a loaded 0 becomes 16 and 1024 becomes 256.
    /// </summary>
    public int OffsitePackSizeMiB { get; init; } = DefaultOffsitePackSizeMiB;

    /// <summary>
    /// A settings file can hold an explicit JSON null here, which skips this initializer.
    /// Normalized replaces a null with a fresh instance before normalizing it.
    /// </summary>
    public RetentionSettings Retention { get; init; } = new();
    public ScheduleSettings Schedule { get; init; } = new();
    /// <summary>
    /// Tray, Updates and License are only null-replaced in Normalized and are never clamped.
    /// </summary>
    public TraySettings Tray { get; init; } = new();
    public ScanSettings Scan { get; init; } = new();
    public UpdateSettings Updates { get; init; } = new();
    public LicenseSettings License { get; init; } = new();

    // v0.8: OFF by default so the Recovery Key is available without knowing
    // the passphrase.
    public bool RequirePassphraseForRestore { get; init; }

    // The Recovery Kit ceremony: null until the user confirms they have saved
    // their Recovery Kit, so the first-run flow can show exactly once.
    [InternalState] public DateTimeOffset? RecoveryKitAcknowledgedAt { get; init; }
    // The no-surprises wizard: setup counts as complete once the user has
    // confirmed every first-run choice, stamped here. The wizard reopens only
    // when this is null. A CURRENT SetupVersion, or a repository already
    // present at BackupRoot, counts as confirmed.
    [InternalState] public DateTimeOffset? SetupCompletedAt { get; init; }
    // The wizard revision SetupCompletedAt records. Bumping SetupVersion
    // reopens the wizard -- for existing users too -- to collect any
    // first-run settings introduced since they last ran setup. 0 (the
    // default) means setup was never recorded as complete.
    [InternalState] public int SetupVersion { get; init; }
    // This observer's repository id, cached here once learned so setup and
    // licensing remain identifiable even before the first backup: read from
    // the Recovery Kit material or from an existing repository's identity
    // manifest.
    [InternalState] public string? RepositoryId { get; init; }
    // The local index schema version recorded here once the index has been
    // built or upgraded (v0.5.0). An old backup can be opened read-only
    // without this; an index migration records its own completion.
    [InternalState] public int SchemaVersion { get; init; } = 1;

    // The per-user, per-repository dismissal of the setup banner. This is
    // distinct from SetupCompletedAt and is stored per local settings profile.
    [InternalState] public DateTimeOffset? SetupBannerDismissedAt { get; init; }

    // Preserves settings keys this build does not know about.
    [InternalState, JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> UnknownValues { get; init; } = new();

    // Clamps every value to its documented safe range. Safe to call on any
    // input, including values loaded from a corrupt or hand-edited settings
    // file.
    public AppSettings Normalized() => this with
    {
        MaxConnectionsPerHost = Math.Clamp(
            MaxConnectionsPerHost, 1, HardMaxConnectionsPerHost),
        SiteParallelism = Math.Clamp(
            SiteParallelism, 1, MaxSiteParallelism),
        BackupRoot = string.IsNullOrWhiteSpace(BackupRoot) ? null : BackupRoot.Trim(),
        OffsiteFolder = string.IsNullOrWhiteSpace(OffsiteFolder) ? null : OffsiteFolder.Trim(),
        OffsitePackSizeMiB = Math.Clamp(OffsitePackSizeMiB, 16, 256),
        Retention = (Retention ?? new RetentionSettings()).Normalized(),
        Schedule = (Schedule ?? new ScheduleSettings()).Normalized(),
        Scan = (Scan ?? new ScanSettings()).Normalized(),
        Tray = Tray ?? new TraySettings(),
        Updates = Updates ?? new UpdateSettings(),
        License = License ?? new LicenseSettings(),
    };
}

public sealed record RetentionSettings
{
    /// <summary>
    /// This keeps keys inside the retention object that this build does not know, so they survive a
    /// load and save. A `with` copy shares this same dictionary instance.
    /// </summary>
    [InternalState, JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> UnknownValues { get; init; } = new();

    // 0 means that particular tier keeps nothing.
    public int KeepDaily { get; init; } = 30;
    public int KeepWeekly { get; init; } = 12;
    public int KeepMonthly { get; init; } = 12;
    /// <summary>
    /// The default is 0, so no yearly snapshots are kept unless the user opts in.
    /// </summary>
    public int KeepYearly { get; init; }

    /// <summary>
    /// Each tier is clamped to 0..about ten years of its unit: 3650 days, 520 weeks, 120 months and
    /// 100 years. A negative value becomes 0, which turns that tier off instead of failing.
    /// </summary>
    public RetentionSettings Normalized() => this with
    {
        KeepDaily = Math.Clamp(KeepDaily, 0, 3650),
        KeepWeekly = Math.Clamp(KeepWeekly, 0, 520),
        KeepMonthly = Math.Clamp(KeepMonthly, 0, 120),
        KeepYearly = Math.Clamp(KeepYearly, 0, 100),
    };
}
