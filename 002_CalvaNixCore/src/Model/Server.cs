/*
 * Records that describe a managed server: what a scan of it found, its backup options, and the
 * result of its last recorded run. Server ties these together by holding an optional
 * ServerInventory and an optional BackupOutcome.
 */
using System.Diagnostics.CodeAnalysis;

namespace CalvaNix.Core.Model;

public sealed record ServerInventory
{
    /// <summary>
    /// The default! initializers only silence nullable warnings, so these three strings stay null
    /// unless an initializer sets them.
    /// </summary>
    public string User { get; init; } = default!;
    public string Hostname { get; init; } = default!;
    public string OsName { get; init; } = default!;
    public IReadOnlyList<string> Tools { get; init; } = [];
    public IReadOnlyList<string> Services { get; init; } = [];
    public IReadOnlyList<string> DockerContainers { get; init; } = [];
    public IReadOnlyList<string> DockerVolumes { get; init; } = [];
    public IReadOnlyList<string> WebConfigs { get; init; } = [];
    public IReadOnlyList<string> WebRoots { get; init; } = [];
    public IReadOnlyList<DatabaseSummary> MariaDbDatabases { get; init; } = [];
    public IReadOnlyList<DatabaseSummary> PostgresDatabases { get; init; } = [];
    public IReadOnlyList<string> SqliteFiles { get; init; } = [];
    public IReadOnlyList<DiskUsage> Sizes { get; init; } = [];
    public DateTimeOffset DiscoveredAt { get; init; }
}

public sealed record Server
{
    /// <summary>
    /// A new Guid is made per construction unless one is supplied, while a with-expression copies
    /// the existing Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid ConnectionId { get; init; }
    public required string Name { get; init; }
    public ServerInventory? Inventory { get; init; }
    public IReadOnlyList<DatabaseSource> Databases { get; init; } = [];
    /// <summary>
    /// All four switches start true, so every step stays enabled until one is cleared.
    /// </summary>
    public bool DumpMariaDbUsers { get; init; } = true;
    public bool DumpPostgresGlobals { get; init; } = true;
    public bool CollectSystemInfo { get; init; } = true;
    public bool ArchiveFileSystem { get; init; } = true;
    public IReadOnlyList<string> ExtraExcludes { get; init; } = [];
    public BackupOutcome? LastOutcome { get; init; }
}

/// <summary>
/// Summary and SnapshotId may be omitted and then stay null.
/// </summary>
public sealed record BackupOutcome(
    DateTimeOffset At,
    OutcomeStatus Status,
    string RunFolder,
    string? Summary = null,
    string? SnapshotId = null);
