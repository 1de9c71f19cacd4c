using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvaNix.Core.Model;

/// <summary>
/// One pairing of a local folder with a remote folder on a particular connection.
/// </summary>
public sealed record SyncProfile
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Which service connection owns this relationship.</summary>
    public required Guid ConnectionId { get; init; }

    /// <summary>The site this relationship exists to protect.</summary>
    public required Guid SiteId { get; init; }

    /// <summary>Absolute path on this computer.</summary>
    public required string LocalFolder { get; init; }

    /// <summary>
    /// Path on the remote computer, always in "/" notation. An empty path is normalised to the
    /// server root "/".
    /// </summary>
    public required string RemotePath { get; init; }

    public bool Enabled { get; init; } = true;

    /// <summary>Whether .gitignore files are honoured while syncing.</summary>
    public bool UseGitignore { get; init; } = true;

    /// <summary>Glob-style ignores</summary>
    public IReadOnlyList<string> ExtraIgnores { get; init; } = [];

    /// <summary>Whether local deletions are also carried out on the remote side.</summary>
    public bool MirrorDeletions { get; init; }

    /// <summary>Milliseconds after the last local change before we act (coalesces editor save-bursts).
    /// Bounded by <see cref="MinQuietPeriodMs"/>/<see cref="MaxQuietPeriodMs"/> when normalised.</summary>
    public const int DefaultQuietPeriodMs = 1500;
    /// <summary>
    /// Values below this are raised to it, and values above MaxQuietPeriodMs lowered, only by
    /// Normalized.
    /// </summary>
    public const int MinQuietPeriodMs = 500;
    public const int MaxQuietPeriodMs = 10000;
    /// <summary>
    /// Not validated on init, so a raw profile can hold any value until normalised.
    /// </summary>
    public int QuietPeriodMs { get; init; } = DefaultQuietPeriodMs;

    /// <summary>How often an idle relationship does a full consistency check, catching anything that was
    /// changed while we were not watching. Tunable per relationship; clamped to 1..120 minutes when
    /// normalised.</summary>
    public int RescanMinutes { get; init; } = DefaultRescanMinutes;
    /// <summary>
    /// Stored values outside 1..120 stay as they are until Normalized clamps them.
    /// </summary>
    public const int DefaultRescanMinutes = 5;

    public DateTimeOffset? LastBaselineAt { get; init; }

    /// <summary>
    /// Expects RemotePath in normalised form, with no trailing "/" except for the root itself; with
    /// RemotePath "/www", "a/b.txt" becomes "/www/a/b.txt".
    /// </summary>
    public SyncProfile()
    {
    }

    /// <summary>
    /// Return a version of the SyncProfile with trimmed paths, a "/"-notation remote path,
    /// trimmed non-empty ignore patterns and clamped timings.
    /// </summary>
    public SyncProfile Normalized()
    {
        // Both separators are trimmed because the local folder may be written in Windows or "/"
        // notation.
        var local = LocalFolder.Trim().TrimEnd('\\', '/');
        // Backslashes become "/" before trimming, so "\www\" ends as "/www"; an all-slash path
        // ends empty and becomes "/".
        var remote = RemotePath.Trim().Replace('\\', '/').TrimEnd('/');
        // Whitespace-only patterns are dropped so they never reach the ignore matcher as empty
        // globs.
        var extras = ExtraIgnores.Select(e => e.Trim()).Where(e => e.Length > 0).ToList();

        // Built with "with", so Id, ConnectionId, SiteId and the other flags carry over unchanged.
        return this with
        {
            LocalFolder = local,
            RemotePath = remote.Length == 0 ? "/" : remote,
            ExtraIgnores = extras,
            QuietPeriodMs = Math.Clamp(QuietPeriodMs, MinQuietPeriodMs, MaxQuietPeriodMs),
            RescanMinutes = Math.Clamp(RescanMinutes, 1, 120)
        };
    }

    /// <summary>
    /// Turn a file's RELATIVE path into the full server path beneath <see cref="RemotePath"/>,
    /// without producing "//" when RemotePath is the root "/".
    /// </summary>
    public string RemotePathFor(string relativePath)
        => RemotePath == "/" ? "/" + relativePath : RemotePath + "/" + relativePath;
}
