using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalvaNix.Core;

namespace CalvaNix.Storage.Restic;

/// <summary>Backup options expressible on the command line rather than in a config file.</summary>
public sealed record BackupOptions
{
    /// <summary>Operator tags.</summary>
    public IReadOnlyList<string> Tags { get; init; } = [];

    /// <summary>The host attribution.</summary>
    public string? Host { get; init; }

    /// <summary>The file name recorded for data backed up from stdin.</summary>
    public string? StdinFilename { get; init; }

    /// <summary>Glob patterns, matched by restic rather than enumerated by us.</summary>
    public IReadOnlyList<string> Excludes { get; init; } = [];

    /// <summary>Target pack size in MiB. <see langword="null"/> keeps restic's default.</summary>
    public int? PackSizeMiB { get; init; }

    /// <summary>
    /// Upload throughput cap in KiB/s.
    /// </summary>
    public int? LimitUploadKiB { get; init; }
}

/// <summary>
/// Per-restore options.
/// </summary>
public sealed record RestoreOptions
{
    /// <summary>
    /// Folder names under the save folder to restore; empty restores everything.
    /// </summary>
    public IReadOnlyList<string> Includes { get; init; } = [];

    /// <summary>
    /// Whether restored files are verified.
    /// </summary>
    public bool Verify { get; init; }
}

/// <summary>
/// The policy, restated to restic.
/// </summary>
/// <remarks>
/// These map to <c>--keep-last</c>, <c>--keep-daily</c>, <c>--keep-weekly</c>,
/// <c>--keep-monthly</c> and <c>--keep-yearly</c>.
/// </remarks>
public sealed record RetentionPolicy(
    int KeepLast = 0,
    int KeepDaily = 30,
    int KeepWeekly = 12,
    int KeepMonthly = 12,
    int KeepYearly = 0)
{
    /// <summary>30 daily, 12 weekly, 12 monthly — CalvaNix's default.</summary>
    public static RetentionPolicy Default { get; } = new();
}

/// <summary>
/// The outcome of <c>restic check</c>.
/// </summary>
public sealed record CheckResult(long NumErrors, IReadOnlyList<string> Messages)
{
    /// <summary><see langword="true"/> only when restic reported nothing wrong at all.</summary>
    public bool IsClean => NumErrors == 0;
}
