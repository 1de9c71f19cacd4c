namespace CalvaNix.Core.Model;

/// <summary>
/// Members are numbered implicitly, so reordering any enum here shifts the values of all later
/// members; default(ConnectionKind) is Sftp.
/// </summary>
public enum ConnectionKind { Sftp, Ftp, Ftps }
public enum FtpsMode { Explicit, Implicit }
public enum AuthMethod { Password, PrivateKey }

public enum BackupItemKind
{
    DatabaseDump, SiteFileCounts, SiteArchive, SiteTree, HomeExtras,
    MariaDbUsers, PostgresGlobals, SqliteBundle, SystemInfo, ServerFileCount,
    RootFileSystem, SiteMirror, HomeMirror, Snapshot, Retention, OffsiteCopy, ExposedScan, Maintenance
}

/// <summary>
/// The first member is the default, so a new item reads Pending before any work starts.
/// Done is backed up without a verification verdict; Warning passed with a doubt (an approximate count);
/// Skipped is also an item the plan leaves out (disabled, or needs a licence).
/// </summary>
public enum ItemStatus { Pending, Running, Done, Verified, Warning, Failed, Skipped }
/// <summary>
/// The default is NotStarted, so a freshly created run never reads as Running or Failed.
/// Completed covers a run whose items all verified, warnings included; Abandoned is an unfinished
/// run that will not be resumed.
/// </summary>
public enum RunStatus { NotStarted, Running, Interrupted, Completed, CompletedWithProblems, Failed, Cancelled, Abandoned }
/// <summary>
/// NotVerified comes first, so anything not yet checked defaults to it rather than to Ok.
/// NothingToVerify passes vacuously: the item had nothing to check (an empty folder, no databases).
/// </summary>
public enum VerificationStatus { NotVerified, Ok, OkApprox, Problem, Missing, NothingToVerify }
public enum DatabaseEngine { MariaDb, Postgres, Sqlite }
public enum DatabaseAccessKind { ConfigFile, ServerSocket, SqliteFiles }
/// <summary>
/// None is the default, so no dump method counts as chosen until one is set.
/// </summary>
public enum DumpRung { None, SshExec, PanelApi, SshTunnel, PhpAgent }
public enum OffsiteState { NotConfigured, Pending, HandedToSync, Failed, Skipped }
public enum SiteSource { Detected, Manual }
/// <summary>
/// Mirror sync state of one site (site-sync ADR §7). Only meaningful while its account has a
/// file-sync destination and the site is syncable; otherwise every site reads Off (the honest "not
/// set up" rendering; nothing is ever red-flagged, ADR §6). Separate from <see cref="RunStatus"/>,
/// which is the backup question and stays untouched.
/// </summary>
public enum SiteSyncState
{
    /// <summary>No file sync destination, or the site is a database / not a deployed site.</summary>
    Off,
    /// <summary>Watching and tree caught up: every path mirrored, nothing outstanding.</summary>
    InSync,
    /// <summary>Debounce running; changes not yet handed to a push.</summary>
    Pending,
    /// <summary>A push is running right now.</summary>
    Pushing,
    /// <summary>The chip was switched off for this site (persisted per site).</summary>
    Paused,
    /// <summary>Out of sync because of an unresolved conflict (ADR §5 detection).</summary>
    Conflict,
    /// <summary>A recent push failed; the label carries the server's own words (hand-off).</summary>
    Error,
}
/// <summary>What a sync pass did with one path.</summary>
public enum SyncAction { Pushed, Ignored, Conflict, Failed, Deleted, Skipped, Baseline }
public enum ShortcutSource { Manual, Detected }
/// <summary>
/// Problem is a backup that finished with failed or unverified items; Failed one that did not finish.
/// </summary>
public enum OutcomeStatus { Verified, Warning, Problem, Failed }
/// <summary>
/// Unchecked is the default, so a path with no scan yet never shows a verdict.
/// </summary>
public enum ExposedVerdict { Unchecked, Reachable, Blocked, NotFound, SoftNotFound }

/// <summary>Why a run ended badly, driving the summary's tone (design §4.3).</summary>
public enum RunFailure { None, LoginRejected, HostKeyChanged, DiskFull, Unexpected }
