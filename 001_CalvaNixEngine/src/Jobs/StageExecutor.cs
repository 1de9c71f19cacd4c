/*
 * Holds the context and result records for a backup stage, a reconnect delay schedule, a per-run
 * connection holder and a pruner for the local staging tree. A stage gets a StageContext and
 * returns a StageResult, which may carry an Apply function from one BackupRunState to another.
 * RunSession opens its exec and file-system connections when first needed and reuses them until
 * ResetAsync disposes and clears both, so the next open call creates fresh ones. StagingPruner
 * walks the staging root recursively, keeps expected paths, their contents and the directories
 * leading to them, and deletes everything else.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using CalvaNix.Core.Model;
using CalvaNix.Transport;
using CalvaNix.Transport.Abstractions;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Engine.Jobs;

public sealed record StageContext(
    BackupPlan Plan,
    BackupRun Run,
    BackupItemState Item,
    IProgress<long> Progress);

public sealed record StageResult(
    VerificationResult Verification,
    long Bytes = 0,
    IReadOnlyList<string>? Warnings = null,
    Func<BackupRunState, BackupRunState>? Apply = null,
    bool Skipped = false,
    string? Message = null,
    RunFailure? Fatal = null)
{
    /// <summary>
    /// The same message goes into the NotVerified verification and into Message, with Skipped set
    /// to true.
    /// </summary>
    public static StageResult Skip(string message) => new(
        new VerificationResult(VerificationStatus.NotVerified, message),
        Skipped: true, Message: message);

    /// <summary>
    /// Bytes stays zero and Skipped false, so only the verification carries the message.
    /// </summary>
    public static StageResult Problem(string message) => new(
        new VerificationResult(VerificationStatus.Problem, message));
}

public sealed record RetryPolicy(IReadOnlyList<TimeSpan> Delays, TimeSpan Budget)
{
    public static RetryPolicy Default { get; } = new(
        [TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(45), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5)],
        TimeSpan.FromMinutes(30));

    public static RetryPolicy Fast { get; } = new([TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(200)], TimeSpan.FromSeconds(30));

    /// <summary>
    /// Each delay entry allows one reconnect, so Default allows five and Fast three.
    /// </summary>
    public int MaxReconnects => Delays.Count;

    /// <summary>
    /// The reconnect number counts from 1 and is clamped: with Default, reconnect 1 or 0 gives 5 s
    /// and reconnect 9 gives the last entry, 5 min.
    /// </summary>
    public TimeSpan DelayFor(int reconnect) => Delays[Math.Clamp(reconnect - 1, 0, Delays.Count - 1)];
}

/// <summary>Dedicated connections for one run: an exec and one file-system.</summary>
internal sealed class RunSession : IAsyncDisposable
{
    private readonly IConnectionFactory _connections;
    private readonly ConnectionProfile _profile;
    private readonly bool _needFileSystem;

    public RunSession(IConnectionFactory connections, ConnectionProfile profile, bool needFileSystem)
    {
        _connections = connections;
        _profile = profile;
        _needFileSystem = needFileSystem;
    }

    public IFileSystem? FileSystem { get; private set; }
    public IRemoteExec? Exec { get; private set; }
    public string? HomeDirectory { get; private set; }

    public async Task EnsureOpenAsync(CancellationToken cancellationToken)
    {
        // Exec is opened only for profiles that use SSH and otherwise stays null.
        if (Exec is null && _profile.UsesSsh) Exec = await _connections.OpenExecAsync(_profile, cancellationToken).ConfigureAwait(false);
        if (_needFileSystem && FileSystem is null) FileSystem = await _connections.OpenFileSystemAsync(_profile, cancellationToken).ConfigureAwait(false);
        // The profile's capability value is used only if no home directory is cached yet, and it
        // may itself be null.
        HomeDirectory ??= _profile.Capabilities?.HomeDirectory;
    }

    public async Task<string?> GetHomeDirectoryAsync(CancellationToken cancellationToken)
    {
        if (HomeDirectory is null)
        {
            // This opens the file system even when the session was created without needing one,
            // then caches its initial directory.
            var fileSystem = await GetFileSystemAsync(cancellationToken).ConfigureAwait(false);
            HomeDirectory = await fileSystem.GetInitialDirectoryAsync(cancellationToken).ConfigureAwait(false);
        }
        return HomeDirectory;
    }

    public async Task<IFileSystem> GetFileSystemAsync(CancellationToken cancellationToken) => FileSystem ??= await _connections.OpenFileSystemAsync(_profile, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// HomeDirectory survives the reset, because only the two connections are cleared.
    /// </summary>
    public async Task ResetAsync()
    {
        await DisposeAsync().ConfigureAwait(false);
        FileSystem = null;
        Exec = null;
    }

    public async ValueTask DisposeAsync()
    {
        // A failure while disposing is swallowed, so one broken connection does not stop the other
        // from being disposed.
        if (Exec is not null) { try { await Exec.DisposeAsync().ConfigureAwait(false); } catch (Exception) { /* best effort */ } }
        if (FileSystem is not null) { try { await FileSystem.DisposeAsync().ConfigureAwait(false); } catch (Exception) { /* best effort */ } }
    }
}

/// <summary>Removes orphan entries from the staging tree after a crash (expected ones kept).</summary>
public static class StagingPruner
{
    public sealed record Result(int Deleted, IReadOnlyList<string> Removed);

    public static Result Prune(string stagingRoot, IReadOnlyList<string> expected)
    {
        if (!Directory.Exists(stagingRoot)) return new Result(0, Array.Empty<string>());
        // Slashes at both ends are trimmed and empty entries are dropped, so "/a/b/" becomes "a/b"
        // and "/" is ignored.
        var keep = expected.Select(e => e.Trim('/')).Where(e => e.Length > 0).ToList();
        var removed = new List<string>();
        Walk(stagingRoot, stagingRoot, keep, removed);
        return new Result(removed.Count, removed);
    }

    private static void Walk(string root, string directory, List<string> keep, List<string> removed)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            // Backslashes become forward slashes so the relative path matches the form of the keep
            // entries.
            var relative = Path.GetRelativePath(root, entry).Replace('\\', '/');
            var isDirectory = Directory.Exists(entry);
            // With keep "a/b", both "a/b" and "a/b/c" are kept, "a" is walked into as an ancestor,
            // and "a/x" is deleted. All comparisons ignore case.
            if (IsExpected(relative, keep) || IsInsideExpected(relative, keep)) continue;
            if (isDirectory && IsAncestorOfExpected(relative, keep)) { Walk(root, entry, keep, removed); continue; }
            try
            {
                if (isDirectory) Directory.Delete(entry, recursive: true);
                else { File.SetAttributes(entry, FileAttributes.Normal); File.Delete(entry); }
                removed.Add(relative);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* ignore */ }
        }
    }

    private static bool IsExpected(string relative, List<string> keep) => keep.Any(k => string.Equals(k, relative, StringComparison.OrdinalIgnoreCase));
    private static bool IsInsideExpected(string relative, List<string> keep) => keep.Any(k => relative.StartsWith(k + "/", StringComparison.OrdinalIgnoreCase));
    private static bool IsAncestorOfExpected(string relative, List<string> keep) => keep.Any(k => k.StartsWith(relative + "/", StringComparison.OrdinalIgnoreCase));
}
