using System.Security.Cryptography;
using CalvaNix.Core.Model;
using CalvaNix.Storage.History;
using CalvaNix.Sync.State;
using CalvaNix.Sync.Watch;
using CalvaNix.Transport;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.Transfers;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Sync.Engine;

/// <summary>
/// Everything one push of one site reads: what is being synced, how to reach it, its mirror, and
/// where its record lives.
/// </summary>
/// <param name="Profile">The job being run.</param>
/// <param name="Connection">The account to connect with.</param>
/// <param name="Site">The site being pushed.</param>
/// <param name="Map">The mirror this site keeps, one folder path.</param>
/// <param name="StagingMap">Where History keeps the saved server versions.</param>
/// <param name="State">The record of what this site was left holding.</param>
public sealed record PushContext(
    SyncProfile Profile,
    ConnectionProfile Connection,
    Site Site,
    PathMap Map,
    StagingPathMap StagingMap,
    SyncStateStore State);

/// <summary>
/// Applies a <see cref="PushPlan"/> to one site — writes its uploads, deletes, and the undo record.
/// </summary>
/// <remarks>
/// <para>
/// The undo record is written here, in the same pass the push makes, not after it. Before each path is
/// overwritten or deleted its current server bytes are saved to History over the connection already open.
/// </para>
/// <para>
/// A conflict preempts the undo record too: a conflict means this path was not pushed, so there is nothing
/// to undo.
/// </para>
/// </remarks>
public sealed class Pusher
{
    public const string PartialSuffix = ".bugout-part";

    private readonly UndoSnapshot _undo;
    private readonly ILogger<Pusher> _logger;

    /// <summary>
    /// The changes a run left unpushed when the connection was lost. Empty for a run that finished.
    /// </summary>
    /// <remarks>
    /// Each run assigns it at the start, whatever it returns, so a field still holding the previous run is
    /// never read in its place.
    /// </remarks>
    public IReadOnlyList<PendingChange> Remaining { get; private set; } = [];

    public Pusher(UndoSnapshot undo, ILogger<Pusher> logger)
    {
        _undo = undo;
        _logger = logger;
    }

    /// <summary>Raised per action.</summary>
    public event EventHandler<SyncActivity>? Activity;

    /// <summary>Raised for each conflict found.</summary>
    public event EventHandler<Conflict>? ConflictFound;

    /// <summary>Raised with a relative path just before that file is sent, for the transfer window.</summary>
    public event EventHandler<string>? Pushing;

    public async Task<PushOutcome> PushAsync(PushContext context, PushPlan plan,
                                             IFileSystem fileSystem,
                                             ISet<string> forced,
                                             IProgress<string>? status,
                                             CancellationToken cancellationToken)
    {
        // Assigned before any early exit or throw, so a caller that catches an exception never
        // reads the list a previous run left behind.
        Remaining = [];
        var now = DateTimeOffset.UtcNow;
        var pushed = 0;
        long bytes = 0;
        var deleted = 0;
        var conflicts = 0;
        var failed = 0;
        var deferred = plan.Deferred.Count;

        var known = context.State.Files;

        // Classify first, touching nothing: which uploads may proceed and which stop on a conflict.
        var toUpload = new List<(PlannedUpload Upload, RemoteStamp? Remote)>();
        var toDelete = new List<string>();
        var toSave = new List<string>();

        // Only the first ignored path is reported, with a count of the rest, so a large ignore
        // list does not flood the activity feed.
        foreach (var path in plan.Ignored.Take(1))
            Report(context, path, SyncAction.Ignored, 0,
                plan.Ignored.Count != 1 ? $"and {plan.Ignored.Count - 1:N0} more ignored" : null, now);

        foreach (var path in plan.DeletionsNotMirrored)
            Report(context, path, SyncAction.Skipped, 0,
                "deleted here; deletions are not mirrored for this site", now);

        foreach (var path in plan.Deferred)
            Report(context, path, SyncAction.Skipped, 0,
                "in use; tried again after the next change", now);

        foreach (var upload in plan.Uploads)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var remotePath = context.Map.ToRemote(upload.RelativePath);
            RemoteEntry? existing;
            RemoteStamp? observedRemote;
            try
            {
                existing = await fileSystem.StatAsync(remotePath, cancellationToken).ConfigureAwait(false);
                observedRemote = RemoteStamp.From(existing);
            }
            catch (TransientTransportException)
            {
                // Lost the connection while checking a file: the changes not yet sent are owed a retry, so
                // the watcher is left carrying them rather than the event disappearing with the pass.
                // Deletions are all still owed here, because the delete loop runs only after every
                // upload has been classified.
                Remaining = Owed(toUpload.Select(t => t.Upload).Concat(plan.Uploads.SkipWhile(u => u != upload)),
                                 plan.Deletions, now);
                throw;
            }

            if (existing is not null && existing.Kind == EntryKind.Directory)
            {
                // A folder is on the server where this file should go.
                failed++;
                Report(context, upload.RelativePath, SyncAction.Failed, 0,
                    "a directory with this name exists on the server", now);
                continue;
            }

            // A path with no record yields null, which ConflictCheck treats as a file the server
            // holds that this site never synced.
            var lastSynced = known.GetValueOrDefault(upload.RelativePath);
            var conflict = ConflictCheck(lastSynced, observedRemote, forced.Contains(upload.RelativePath));
            if (conflict is { } reason)
            {
                conflicts++;
                Raise(context, upload, remotePath, reason, isDeletion: false, observedRemote, lastSynced, now);
                continue;
            }

            toUpload.Add((upload, observedRemote));
            if (observedRemote is not null) toSave.Add(upload.RelativePath);
        }

        foreach (var path in plan.Deletions)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var remotePath = context.Map.ToRemote(path);
            // A transient failure here leaves every classified upload and every deletion not yet
            // sent in Remaining for a retry.
            RemoteEntry? atServer;
            try
            {
                atServer = await fileSystem.StatAsync(remotePath, cancellationToken).ConfigureAwait(false);
            }
            catch (TransientTransportException)
            {
                Remaining = Owed(toUpload.Select(t => t.Upload), toDelete.Concat(plan.Deletions.SkipWhile(d => d != path)), now);
                throw;
            }
            if (atServer is null)
            {
                // Already gone: nothing to delete.
                context.State.Remove(path);
                continue;
            }

            var lastSynced = known.GetValueOrDefault(path);
            // A path with no record is deleted without a stamp check, and a forced path skips the
            // check entirely.
            if (!forced.Contains(path) && lastSynced is not null
                && !RemoteStamp.From(atServer)!.Matches(RemoteStamp.From(lastSynced)!))
            {
                // A file somebody else changed is not destroyed.
                conflicts++;
                ConflictFound?.Invoke(this, new Conflict(Guid.NewGuid(), context.Profile.Id, path, remotePath,
                    ConflictReason.ChangedBeforeDelete, true,
                    null, RemoteStamp.From(atServer), RemoteStamp.From(lastSynced),
                    now));
                Report(context, path, SyncAction.Conflict, 0, "changed on the server; not deleted", now);
                continue;
            }

            toDelete.Add(path);
            // A deleted file the server still holds is history; the undo record is what makes it restorable.
            toSave.Add(path);
        }

        // The undo record for what is about to change, written in the same pass.
        String? undoId = null;
        // Only paths the server already holds are saved; a brand-new upload has no server version
        // to restore, and with nothing to save no undo record is made and undoId stays null.
        if (toSave.Count > 0)
        {
            status?.Report($"Saving {toSave.Count:N0} server version{(toSave.Count == 1 ? "" : "s")} to History…");
            try
            {
                undoId = await _undo.CaptureAsync(context.Connection, context.Site, context.StagingMap,
                                                  context.Map, fileSystem, toSave, status,
                                                  cancellationToken)
                                    .ConfigureAwait(false);
            }
            catch (TransientTransportException)
            {
                // Nothing is sent yet: every classified upload and deletion is owed a retry.
                Remaining = Owed(toUpload.Select(t => t.Upload), toDelete, now);
                throw;
            }
        }

        // Shared across uploads so each remote folder is created or checked once per run.
        var knownDirectories = new HashSet<string>(StringComparer.Ordinal);
        var i = 0;
        foreach (var (upload, observedRemote) in toUpload)
        {
            i++;
            cancellationToken.ThrowIfCancellationRequested();

            var remotePath = context.Map.ToRemote(upload.RelativePath);
            var localPath = context.Map.ToLocal(upload.RelativePath);

            status?.Report("Pushing " + upload.RelativePath + "…");
            Pushing?.Invoke(this, upload.RelativePath);

            string? partial = null;
            try
            {
                // The hash and a shared open are taken together at send time, so a file changed or
                // locked since classification is deferred instead of sent.
                var hash = await LocalHash.Sha256Async(localPath, cancellationToken).ConfigureAwait(false);
                await using var source = LocalHash.OpenShared(localPath);
                // source is disposed by the await using even on this deferred path.
                if (hash is null || source is null)
                {
                    // Deleted or held by a writer between classification and now.
                    deferred++;
                    Report(context, upload.RelativePath, SyncAction.Skipped, 0,
                           "in use; tried again after the next change", now);
                    continue;
                }

                // The file goes up under a temporary name and is renamed over the real path only
                // when complete, so a dropped upload never leaves a half-written file at the real
                // name.
                partial = remotePath + PartialSuffix;
                await FileSystemOperations.EnsureRemoteDirectoryAsync(
                        fileSystem, TransferPlanner.ParentOf(remotePath, true), knownDirectories,
                        cancellationToken)
                    .ConfigureAwait(false);

                await fileSystem.UploadAsync(source, partial, overwrite: true, progress: null, cancellationToken)
                    .ConfigureAwait(false);
                await fileSystem.RenameAsync(partial, remotePath, overwrite: true, cancellationToken)
                    .ConfigureAwait(false);
                // Cleared once the rename succeeds, so a later failure in this iteration does not
                // delete the finished file by its old temporary name.
                partial = null;

                // The stamp is read back after the write so the record holds what the server
                // reports, which the next run's conflict check compares against.
                var written = await fileSystem.StatAsync(remotePath, cancellationToken).ConfigureAwait(false);
                var writtenAt = DateTimeOffset.UtcNow;
                // The stamp after the write, which records the server copy as synced.
                context.State.RecordPush(new SyncFileState
                {
                    RelativePath = upload.RelativePath,
                    LocalSize = upload.Local.Size,
                    LocalModified = upload.Local.Modified,
                    LocalSha256 = hash,
                    RemoteSize = written?.Size ?? source.Length,
                    RemoteModified = written?.Modified,
                    SyncedAt = writtenAt,
                    Verified = true,
                }, source.Length);
                pushed++;
                bytes += source.Length;

                Report(context, upload.RelativePath, SyncAction.Pushed, source.Length, null, writtenAt);
            }
            catch (TransientTransportException)
            {
                // CleanUpAsync ignores a null partial, so a failure before the temporary name was
                // set deletes nothing.
                await CleanUpAsync(fileSystem, partial).ConfigureAwait(false);
                // This upload, the ones after it and every deletion are owed a retry.
                Remaining = Owed(toUpload.Skip(i - 1).Select(t => t.Upload), toDelete, now);
                throw;
            }
            catch (Exception transferEx) when (transferEx is TransportException
                                                             or IOException
                                                             or UnauthorizedAccessException)
            {
                // A write that failed for this file alone: it is reported and the rest of the job carries on.
                await CleanUpAsync(fileSystem, partial).ConfigureAwait(false);
                failed++;
                _logger.LogWarning("Push of {Path} failed: {Message}", upload.RelativePath,
                                   transferEx.Message);
                Report(context, upload.RelativePath, SyncAction.Failed, 0, transferEx.Message, now);
            }
        }

        var j = 0;
        foreach (var path in toDelete)
        {
            j++;
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await fileSystem.DeleteFileAsync(context.Map.ToRemote(path), cancellationToken)
                    .ConfigureAwait(false);
                context.State.Remove(path);
                deleted++;
                Report(context, path, SyncAction.Deleted, 0, null, now);
            }
            catch (TransientTransportException)
            {
                // Only the deletions from this one onward are carried, because uploads have all
                // been attempted by this point and earlier deletions have gone through.
                Remaining = toDelete.Skip(j - 1).Select(d => new PendingChange(d, ChangeKind.Deleted, now)).ToList();
                throw;
            }
            catch (RemotePathNotFoundException)
            {
                context.State.Remove(path);
            }
            catch (TransportException transportEx)
            {
                failed++;
                Report(context, path, SyncAction.Failed, 0, transportEx.Message, now);
            }
        }

        return new PushOutcome(pushed, bytes, deleted, conflicts, failed, deferred, undoId);
    }

    /// <summary>
    /// Whether a change to this path is a conflict, against a per-site record.
    /// ExistsOnServer covers a remote file the record has not seen for this path; UnverifiedBaseline covers a
    /// record whose verification failed or was never done — its write may not have landed, and pushing over it
    /// could discard the file the server actually holds.
    /// </summary>
    internal static ConflictReason? ConflictCheck(
        CalvaNix.Core.Model.SyncFileState? lastSynced, RemoteStamp? remote, bool forced)
    {
        // Order matters: forced wins over everything, and a path absent on the server is never a
        // conflict even if the record is unverified.
        if (forced) return null;
        if (remote is null) return null;
        if (lastSynced is null) return ConflictReason.ExistsOnServer;
        // An unverified record is never compared by stamp, since its remote values may not
        // describe a write that landed.
        if (!lastSynced.Verified) return ConflictReason.UnverifiedBaseline;
        if (!remote.Matches(RemoteStamp.From(lastSynced)!)) return ConflictReason.ChangedOnServer;
        return null;
    }

    private void Raise(PushContext context, PlannedUpload upload, string remotePath,
                       ConflictReason reason, bool isDeletion, RemoteStamp? remote,
                       SyncFileState? state, DateTimeOffset now)
    {
        var conflict = new Conflict(Guid.NewGuid(), context.Profile.Id, upload.RelativePath, remotePath, reason,
                                    isDeletion,
                                    new LocalStamp(upload.Local.Size, upload.Local.Modified),
                                    remote,
                                    RemoteStamp.From(state),
                                    now);
        ConflictFound?.Invoke(this, conflict);
        Report(context, upload.RelativePath, SyncAction.Conflict, 0, conflict.Summary, now);
    }

    /// <summary>The uploads and deletions a lost connection leaves owed, as the watcher carries them.</summary>
    private static List<PendingChange> Owed(IEnumerable<PlannedUpload> uploads, IEnumerable<string> deletions,
                                            DateTimeOffset at)
        => uploads.Select(u => new PendingChange(u.RelativePath, ChangeKind.Modified, at))
                  .Concat(deletions.Select(d => new PendingChange(d, ChangeKind.Deleted, at)))
                  .ToList();

    private void Report(PushContext context, string path, SyncAction action, long bytes, string? detail,
                        DateTimeOffset at)
        => Activity?.Invoke(this, new SyncActivity(at, context.Profile.Id, path, action, bytes, detail));

    /// <summary>
    /// Called with CancellationToken.None so a cancelled run still tries to remove its temporary
    /// file; a failure here is swallowed so it cannot mask the original exception.
    /// </summary>
    private static async Task CleanUpAsync(IFileSystem fileSystem, string? partial)
    {
        if (partial is null) return;
        try { await fileSystem.DeleteFileAsync(partial, CancellationToken.None).ConfigureAwait(false); }
        catch (TransportException) { /* already gone, or the next attempt replaces it */ }
    }
}

/// <summary>
/// The path is relative to the site mirror and is mapped to remote and local paths through PathMap.
/// </summary>
public sealed record PlannedUpload(string RelativePath, LocalEntry Local);
