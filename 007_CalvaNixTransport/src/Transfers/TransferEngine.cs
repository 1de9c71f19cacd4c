using System.Collections.Concurrent;
using CalvaNix.Core.Model;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.Local;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Transport.Transfers;

/// <summary>
/// Runs transfers between this computer and one remote folder: plans a batch, opens a handful of connections,
/// and copies items in parallel while reporting progress per item. Completed batches are announced via <see cref="BatchFinished"/>.
/// </summary>
public sealed class TransferEngine : IAsyncDisposable
{
    /// <summary>Suffix of the disposable file an item is written to before being renamed into place.</summary>
    public const string PartialSuffix = ".bugout-part";

    /// <summary>How often a transfer may be re-queued after its connection dies.</summary>
    private const int MaxAttempts = 2;

    /// <summary>Buffer size for the local end of a copy.</summary>
    private const int LocalBufferSize = 1024 * 1024;

    private readonly IConnectionFactory _connections;
    private readonly int _workersPerHost;
    private readonly ILogger<TransferEngine> _logger;
    private readonly object _gate = new();
    private readonly List<TransferItem> _items = new();
    private readonly Dictionary<Guid, int> _workers = new();
    private readonly List<Task> _workerTasks = new();

    /// <summary>Creates the engine; <paramref name="workersPerHost"/> is the number of simultaneous connections per host.</summary>
    public TransferEngine(IConnectionFactory connections, int workersPerHost, ILogger<TransferEngine> logger)
    {
        _connections = connections;
        _workersPerHost = Math.Clamp(workersPerHost, 1, TransportLimits.MaxConnectionsPerHost);
        _logger = logger;
    }

    /// <summary>An item was added to the queue (raised for every item of a freshly planned batch).</summary>
    public event EventHandler<TransferItem>? ItemAdded;

    /// <summary>An item finished: done, failed, cancelled or skipped. Raised once per item.</summary>
    public event EventHandler<TransferItem>? ItemFinished;

    /// <summary>A batch finished.</summary>
    public event EventHandler<TransferBatch>? BatchFinished;

    /// <summary>Finished items were cleared from the queue.</summary>
    public event EventHandler? ItemsCleared;

    /// <summary>All items currently in the queue (most recent last).</summary>
    public IReadOnlyList<TransferItem> Items
    {
        get
        {
            lock (_gate)
            {
                return _items.ToArray();
            }
        }
    }

    /// <summary>Number of items queued or running.</summary>
    public int ActiveCount
    {
        get
        {
            lock (_gate)
            {
                return _items.Count(i => i.IsActive);
            }
        }
    }

    /// <summary>Plans a batch (asking <paramref name="overwritePrompt"/> what to do about name clashes) and queues its items.</summary>
    public async Task<TransferBatch?> EnqueueAsync(
        TransferRequest request,
        Func<OverwritePrompt, Task<OverwriteDecision>> overwritePrompt,
        CancellationToken cancellationToken = default)
    {
        if (request.Sources.Count == 0)
        {
            return null;
        }

        var batch = new TransferBatch(request);

        // Planning needs both ends: an upload lists the remote folder, a download lists this computer.
        var local = new LocalFileSystem();
        TransferPlan plan;
        HashSet<string> existing;
        // This connection only serves planning and is closed before any worker starts; workers
        // open their own.
        await using (var remote = await _connections.OpenFileSystemAsync(request.Profile, cancellationToken).ConfigureAwait(false))
        {
            // The new end is where files are written, the old end is where sources are listed.
            var newEndIsRemote = request.Direction == TransferDirection.Upload;
            var oldEnd = newEndIsRemote ? local : remote;
            plan = await TransferPlanner.PlanAsync(
                request.Sources, request.TargetDirectory, newEndIsRemote, oldEnd, cancellationToken)
                .ConfigureAwait(false);

            var newEnd = newEndIsRemote ? remote : local;
            existing = await TransferPlanner.FindExistingAsync(plan.Items, newEndIsRemote, newEnd, cancellationToken)
                .ConfigureAwait(false);
        }

        // With no clashes there is nothing to ask, and the default decision has no effect.
        OverwriteDecision decision = OverwriteDecision.Overwrite;
        if (existing.Count > 0)
        {
            decision = await overwritePrompt(new OverwritePrompt(
                    existing.Count, plan.FileCount, existing.Take(3).ToList()))
                .ConfigureAwait(false);
            if (decision == OverwriteDecision.Cancel)
            {
                return null;
            }
        }

        var items = plan.Items
            .Select(p => new TransferItem(batch, p.Kind, p.SourcePath, p.TargetPath, p.Size))
            .ToList();
        batch.SetItems(items, plan.Notes);

        foreach (var item in items)
        {
            // Only files that already exist at the target are skipped; directory items still run,
            // as creating an existing directory does no harm.
            if (decision == OverwriteDecision.Skip && item.Kind == TransferItemKind.File && existing.Contains(item.TargetPath))
            {
                item.SetState(TransferState.Skipped);
            }
        }

        lock (_gate)
        {
            _items.AddRange(items);
        }

        foreach (var item in items)
        {
            ItemAdded?.Invoke(this, item);
            // A skipped item is finished already; no worker will call Finish for it.
            if (item.State == TransferState.Skipped)
                ItemFinished?.Invoke(this, item);
        }

        _logger.LogInformation(
            "Queued {Count} item(s) ({Bytes} bytes) for {Direction} on {Name}; {Skipped} skipped",
            items.Count, batch.TotalBytes, request.Direction, request.Profile.Name, batch.Count(TransferState.Skipped));

        // When every item was skipped the batch is already finished, so it is announced here
        // because no worker would ever call Finish for it.
        if (batch.IsFinished)
        {
            BatchFinished?.Invoke(this, batch);
        }
        else
        {
            EnsureWorkers(request.Profile);
        }

        return batch;
    }

    /// <summary>Cancels a queued or running item.</summary>
    public void Cancel(TransferItem item)
    {
        var cancelledWhileQueued = false;
        lock (_gate)
        {
            // The state check and change share the lock with TryClaim, so a worker cannot claim
            // the item between them.
            if (item.State == TransferState.Queued)
            {
                item.SetState(TransferState.Cancelled);
                cancelledWhileQueued = true;
            }
        }

        if (cancelledWhileQueued)
        {
            // Finish runs outside the lock so event handlers never run while the gate is held.
            Finish(item);
        }
        else if (item.State == TransferState.Running)
        {
            // A running item is stopped through its token; ProcessAsync then cleans up the partial
            // file and marks it cancelled.
            item.Cancellation.Cancel();
        }
    }

    /// <summary>Cancels everything that is still queued or running.</summary>
    public void CancelAll()
    {
        // Items is a snapshot, so cancelling while workers change states does not disturb the
        // enumeration.
        foreach (var item in Items.Where(i => i.IsActive))
        {
            Cancel(item);
        }
    }

    /// <summary>Re-queues a failed item.</summary>
    public void Retry(TransferItem item)
    {
        if (!item.CanRetry)
        {
            return;
        }

        item.Reset();
        EnsureWorkers(item.Profile);
    }

    /// <summary>Removes all finished items from the queue.</summary>
    public void ClearFinished()
    {
        lock (_gate)
        {
            _items.RemoveAll(i => i.IsFinished);
        }

        ItemsCleared?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Stops all workers (cancelling running transfers) and waits up to 10 s for the workers to finish.</summary>
    public async ValueTask DisposeAsync()
    {
        CancelAll();
        Task[] tasks;
        lock (_gate)
        {
            tasks = _workerTasks.ToArray();
        }

        try
        {
            // Waits at most 10 s; on timeout the workers are left running and only a warning is
            // logged.
            await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("Transfer workers did not stop within 10 s");
        }
    }

    private void EnsureWorkers(ConnectionProfile profile)
    {
        lock (_gate)
        {
            var pending = _items.Count(i => i.Profile.Id == profile.Id && i.State == TransferState.Queued);
            _workers.TryGetValue(profile.Id, out var running);
            // Starts no more workers than there are queued items for the host, and never more than
            // the per-host limit; with limit 3, one running worker and five queued items, two more
            // are started.
            while (running < _workersPerHost && running < pending)
            {
                running++;
                _workers[profile.Id] = running;
                _workerTasks.Add(Task.Run(() => RunWorkerAsync(profile)));
                // Completed worker tasks are pruned here so the list kept for DisposeAsync does
                // not grow with every batch.
                _workerTasks.RemoveAll(t => t.IsCompleted);
            }
        }
    }

    /// <summary>Picks the next queued item of the host and marks it running; false when there is no work left.</summary>
    private bool TryClaim(Guid profileId, out TransferItem item)
    {
        lock (_gate)
        {
            item = _items.FirstOrDefault(i => i.Profile.Id == profileId && i.State == TransferState.Queued)!;
            if (item is null)
            {
                return false;
            }

            // Counted on each claim, so a re-queued item carries its earlier attempts into the
            // MaxAttempts check.
            item.Attempts++;
            item.SetState(TransferState.Running);
            return true;
        }
    }

    /// <summary>True when the claimed item went back to the queue for another live worker of the host.</summary>
    private bool FailAllQueued(Guid profileId, TransferItem claimed, string error)
    {
        List<TransferItem> failed;
        lock (_gate)
        {
            if (_workers.GetValueOrDefault(profileId) > 1)
            {
                claimed.SetState(TransferState.Queued);
                return true;
            }

            failed = _items
                .Where(i => i.Profile.Id == profileId && (i.State == TransferState.Queued || i == claimed))
                .ToList();
            foreach (var item in failed)
            {
                item.SetState(TransferState.Failed, error);
            }
        }

        // Every item is failed before any is finished, so only a batch's last one announces it.
        var lastOfBatch = failed.GroupBy(item => item.Batch).Select(batch => batch.Last()).ToHashSet();
        foreach (var item in failed)
        {
            Finish(item, announceBatch: lastOfBatch.Contains(item));
        }

        return false;
    }

    private async Task RunWorkerAsync(ConnectionProfile profile)
    {
        IFileSystem? remote = null;
        HashSet<string> knownDirectories = new(StringComparer.Ordinal);
        var handedBack = false;
        try
        {
            // A worker keeps claiming items for its host until none are queued, so an item
            // re-queued after an interruption is picked up by this or another worker of the same
            // host.
            while (TryClaim(profile.Id, out var item))
            {
                if (remote is null)
                {
                    try
                    {
                        // Opened lazily on the first claimed item and again after a dropped
                        // connection; the directory cache is cleared because it describes what was
                        // learned through the previous connection.
                        remote = await _connections.OpenFileSystemAsync(profile, CancellationToken.None).ConfigureAwait(false);
                        knownDirectories.Clear();
                    }
                    catch (TransportException ex)
                    {
                        _logger.LogError("Transfer worker could not connect to {Name}: {Message}", profile.Name, ex.Message);
                        // A failed connect leaves the items other workers of this host are
                        // running to them, and gives the one just claimed back to the queue while
                        // another worker is alive; the last worker fails it and every queued item
                        // of this host, instead of leaving them queued with no worker to pick them up.
                        handedBack = FailAllQueued(profile.Id, item, ex.Message);
                        break;
                    }
                }

                var retry = await ProcessAsync(remote, item, knownDirectories).ConfigureAwait(false);
                if (item.IsFinished)
                {
                    Finish(item);
                }

                if (!retry)
                {
                    continue;
                }

                // The connection hiccuped: drop it and let this or another worker open a new one.
                await remote.DisposeAsync().ConfigureAwait(false);
                remote = null;
            }
        }
        finally
        {
            if (remote is not null)
            {
                await remote.DisposeAsync().ConfigureAwait(false);
            }

            int left;
            lock (_gate)
            {
                // The count is clamped at zero so a worker exiting after its entry was never
                // raised cannot drive it negative; EnsureWorkers reads this count to decide how
                // many more workers to start.
                left = _workers[profile.Id] = Math.Max(0, _workers.GetValueOrDefault(profile.Id) - 1);
            }

            // An item queued (a retry, a new batch) after this worker's last claim but while it
            // still counted as running found no worker to start; one is started for it now. A
            // worker that could not connect starts none while the worker it handed its item to
            // lives, or each new one would try, and fail, to connect in turn.
            if (!handedBack || left == 0) EnsureWorkers(profile);
        }
    }

    /// <summary>Runs one attempt of an item on the shared connection. Returns true if the connection should be dropped.</summary>
    private async Task<bool> ProcessAsync(IFileSystem remote, TransferItem item, HashSet<string> knownDirectories)
    {
        var cancellationToken = item.Cancellation.Token;
        var progress = new InlineProgress<long>(item.Report);
        // Non-null only while a partial file may exist at either end; reset once the rename
        // succeeds so cleanup never deletes the finished file.
        string? partial = null;
        try
        {
            if (item.Kind == TransferItemKind.Directory)
            {
                if (item.Direction == TransferDirection.Upload)
                {
                    await FileSystemOperations.EnsureRemoteDirectoryAsync(remote, item.TargetPath, knownDirectories, cancellationToken)
                        .ConfigureAwait(false);
                }
                else
                {
                    Directory.CreateDirectory(item.TargetPath);
                }

                item.SetState(TransferState.Done);
                return false;
            }

            if (item.Direction == TransferDirection.Upload)
            {
                // Written under a temporary name first so an interrupted upload never leaves a
                // truncated file under the real name.
                partial = item.TargetPath + PartialSuffix;
                await FileSystemOperations.EnsureRemoteDirectoryAsync(
                    remote, TransferPlanner.ParentOf(item.TargetPath, remote: true), knownDirectories, cancellationToken)
                    .ConfigureAwait(false);
                await using (var source = new FileStream(
                                 item.SourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                                 LocalBufferSize, useAsync: true))
                {
                    // Overwrite allows a partial file left by an earlier attempt to be replaced.
                    await remote.UploadAsync(source, partial, overwrite: true, progress, cancellationToken).ConfigureAwait(false);
                }

                // The real file only appears with its complete content.
                await remote.RenameAsync(partial, item.TargetPath, overwrite: true, cancellationToken).ConfigureAwait(false);
                partial = null;
            }
            else
            {
                partial = item.TargetPath + PartialSuffix;
                Directory.CreateDirectory(TransferPlanner.ParentOf(item.TargetPath, remote: false));
                await using (var destination = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None,
                                 LocalBufferSize, useAsync: true))
                {
                    await remote.DownloadAsync(item.SourcePath, destination, progress, cancellationToken).ConfigureAwait(false);
                }

                // Replaces an existing target only after the download completed.
                File.Move(partial, item.TargetPath, overwrite: true);
                partial = null;
            }

            item.SetState(TransferState.Done);
            return false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation does not drop the connection, since the link itself did not fail.
            await CleanUpAsync(remote, item, partial).ConfigureAwait(false);
            item.SetState(TransferState.Cancelled);
            return false;
        }
        catch (TransientTransportException ex)
        {
            await CleanUpAsync(remote, item, partial).ConfigureAwait(false);
            // Attempts is raised in TryClaim before the attempt runs, so with MaxAttempts of 2 the
            // first interruption re-queues the item and the second marks it failed.
            if (item.Attempts < MaxAttempts)
            {
                _logger.LogWarning("Transfer of {Name} interrupted ({Message}); reconnecting for another try", item.Name, ex.Message);
                item.SetState(TransferState.Queued);
            }
            else
            {
                item.SetState(TransferState.Failed, ex.Message);
            }

            // True even when the item failed, because the connection itself is suspect; the worker
            // discards it and the next claim opens a new one.
            return true;
        }
        catch (TransportException ex)
        {
            await CleanUpAsync(remote, item, partial).ConfigureAwait(false);
            item.SetState(TransferState.Failed, ex.Message);
            return false;
        }
        catch (IOException ex)
        {
            await CleanUpAsync(remote, item, partial).ConfigureAwait(false);
            item.SetState(TransferState.Failed, ex.Message);
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            await CleanUpAsync(remote, item, partial).ConfigureAwait(false);
            item.SetState(TransferState.Failed, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Best effort: a failure deleting the partial file is swallowed so it cannot replace the
    /// item's real outcome. Uses no token, so it still runs after the item was cancelled.
    /// </summary>
    private static async Task CleanUpAsync(IFileSystem remote, TransferItem item, string? partial)
    {
        if (partial is null)
        {
            return;
        }

        try
        {
            if (item.Direction == TransferDirection.Upload)
            {
                await remote.DeleteFileAsync(partial, CancellationToken.None).ConfigureAwait(false);
            }
            else
            {
                File.Delete(partial);
            }
        }
        catch (TransportException)
        {
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Announces the batch when its last item finishes; called once per finished item.
    /// </summary>
    private void Finish(TransferItem item, bool announceBatch = true)
    {
        ItemFinished?.Invoke(this, item);
        if (announceBatch && item.Batch.IsFinished)
        {
            _logger.LogInformation(
                "Batch finished on {Name}: {Done} done, {Skipped} skipped, {Failed} failed, {Cancelled} cancelled",
                item.Profile.Name,
                item.Batch.Count(TransferState.Done), item.Batch.Count(TransferState.Skipped),
                item.Batch.Count(TransferState.Failed), item.Batch.Count(TransferState.Cancelled));
            BatchFinished?.Invoke(this, item.Batch);
        }
    }
}
