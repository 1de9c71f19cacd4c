/*
 * Tests run TransferEngine against a live SSH host fixture. They cover folder upload and download,
 * clash prompts, retrying a failed item, and workers that cannot connect. Each test builds a
 * password profile and an engine from a shared connection factory, then works in a remote folder
 * with a fresh Guid in its name. Each test removes that folder and its local temp files in
 * finally. NextBatch subscribes to BatchFinished before anything is enqueued, and RunAsync pairs
 * that with an automatic prompt answer. Refused connections are staged with a TcpProxy whose
 * disposal closes its port.
 */
using CalvaNix.Core.Model;
using CalvaNix.Tests.Hosts;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.Local;
using CalvaNix.Transport.Transfers;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvaNix.Tests.Transport;

public sealed class TransferEngineTests(SshHost host) : IClassFixture<SshHost>
{
    /// <summary>
    /// A folder goes up and comes back down; a second upload asks about the clashes and honours
    /// Cancel, Skip and Overwrite; every batch that runs ends with BatchFinished.
    /// </summary>
    [Fact]
    public async Task Uploads_and_downloads_batches_asking_before_overwriting()
    {
        using var connections = new Connections();
        var profile = connections.WithPassword(host.Profile(AuthMethod.Password), host.Password);
        // The number passed here is what these tests vary for workers: two here, one in the
        // single-worker tests.
        await using var engine = new TransferEngine(connections.Factory, 2, NullLogger<TransferEngine>.Instance);
        await using var fs = await connections.Factory.OpenFileSystemAsync(profile);
        // The "N" format gives 32 hex digits with no hyphens, so every run writes into a folder of
        // its own.
        var remote = $"{await fs.GetInitialDirectoryAsync()}/transfer-{Guid.NewGuid():N}";
        var local = Directory.CreateTempSubdirectory("calvanix-transfer-").FullName;
        try
        {
            // Parent of up/site/sub is up/site, so the tree is "site" holding a.txt and sub/b.txt.
            // It arrives remotely as remote/site.
            var tree = Directory.CreateDirectory(Path.Combine(local, "up", "site", "sub")).Parent!.FullName;
            File.WriteAllText(Path.Combine(tree, "a.txt"), "a1");
            File.WriteAllText(Path.Combine(tree, "sub", "b.txt"), "b1");
            await fs.CreateDirectoryAsync(remote);
            // The single source entry is the folder itself, which the engine expands into its two
            // files.
            var upload = new TransferRequest(profile, TransferDirection.Upload, [(await new LocalFileSystem().StatAsync(tree))!], remote);

            var asked = new List<OverwritePrompt>();
            var first = await RunAsync(engine, upload, OverwriteDecision.Cancel, asked);
            // The remote folder is empty, so no prompt is raised despite the Cancel answer.
            // Single() throws unless every item ends in the same state.
            Assert.Equal((0, TransferState.Done), (asked.Count, first!.Items.Select(i => i.State).Distinct().Single()));

            // New content lets the later reads tell whether the remote copy was kept (a1) or
            // overwritten (a2).
            File.WriteAllText(Path.Combine(tree, "a.txt"), "a2");
            // Answering Cancel makes EnqueueAsync return null, so RunAsync does not wait for a
            // BatchFinished.
            Assert.Null(await RunAsync(engine, upload, OverwriteDecision.Cancel, asked));
            // The bag is concurrent because ItemFinished may be raised from worker threads.
            var ended = new System.Collections.Concurrent.ConcurrentBag<TransferItem>();
            engine.ItemFinished += (_, item) => ended.Add(item);
            var skipped = await RunAsync(engine, upload, OverwriteDecision.Skip, asked);
            // Both files already exist remotely, so Skip marks both a.txt and sub/b.txt as
            // Skipped.
            Assert.Equal(2, skipped!.Count(TransferState.Skipped));
            // Skipped items must still be reported through ItemFinished, not only completed ones.
            Assert.All(skipped.Items.Where(i => i.State == TransferState.Skipped), i => Assert.Contains(i, ended));
            Assert.Equal("a1", await ReadAsync(fs, remote + "/site/a.txt"));
            await RunAsync(engine, upload, OverwriteDecision.Overwrite, asked);
            Assert.Equal("a2", await ReadAsync(fs, remote + "/site/a.txt"));
            // The Cancel, Skip and Overwrite runs each prompted once with 2 of 2 files clashing.
            // The first run raised none, hence 3.
            Assert.All(asked, p => Assert.Equal((2, 2), (p.Existing, p.TotalFiles)));
            Assert.Equal(3, asked.Count);

            // The download source is remote/site and the target is a fresh local "down" folder,
            // where "site" should be recreated.
            var download = new TransferRequest(profile, TransferDirection.Download, [(await fs.StatAsync(remote + "/site"))!], Path.Combine(local, "down"));
            // The target does not exist yet, so no clash arises and all items should end Done.
            Assert.Equal(TransferState.Done, (await RunAsync(engine, download, OverwriteDecision.Cancel, asked))!.Items.Select(i => i.State).Distinct().Single());
            // a2 shows the download fetched the overwritten copy.
            Assert.Equal(["a2", "b1"], new[] { "a.txt", "sub/b.txt" }.Select(f => File.ReadAllText(Path.Combine(local, "down", "site", f))));
        }
        finally
        {
            // Removes the remote test folder and everything under it.
            await CalvaNix.Transport.FileSystemOperations.DeleteRecursiveAsync(fs, (await fs.StatAsync(remote))!, null, default);
            Directory.Delete(local, recursive: true);
        }
    }

    [Fact]
    public async Task A_failed_item_is_retried_and_finishes_its_batch_again()
    {
        using var connections = new Connections();
        var profile = connections.WithPassword(host.Profile(AuthMethod.Password), host.Password);
        await using var engine = new TransferEngine(connections.Factory, 1, NullLogger<TransferEngine>.Instance);
        await using var fs = await connections.Factory.OpenFileSystemAsync(profile);
        var remote = $"{await fs.GetInitialDirectoryAsync()}/locked-{Guid.NewGuid():N}";
        // GetTempFileName creates an empty file, enough to attempt an upload.
        var file = Path.GetTempFileName();
        try
        {
            await fs.CreateDirectoryAsync(remote);
            await fs.SetPermissionsAsync(remote, 365); // 0555: the upload is refused
            var request = new TransferRequest(profile, TransferDirection.Upload, [(await new LocalFileSystem().StatAsync(file))!], remote);
            // No prompt is expected in the empty folder. The read-only mode makes the single item
            // fail.
            var item = (await RunAsync(engine, request, OverwriteDecision.Overwrite, []))!.Items.Single();
            Assert.Equal(TransferState.Failed, item.State);

            await fs.SetPermissionsAsync(remote, 493); // 0755
            // Subscribing before Retry ensures the batch finishing again is observed.
            var finished = NextBatch(engine);
            engine.Retry(item);
            await finished;
            // The retried item is the same object, and its State is updated in place.
            Assert.Equal(TransferState.Done, item.State);
        }
        finally
        {
            await CalvaNix.Transport.FileSystemOperations.DeleteRecursiveAsync(fs, (await fs.StatAsync(remote))!, null, default);
            File.Delete(file);
        }
    }

    /// <summary>
    /// A worker that cannot connect leaves the file another worker is sending to it and hands back
    /// the item it claimed, which that worker then sends.
    /// </summary>
    [Fact]
    public async Task A_worker_that_cannot_connect_leaves_its_items_to_the_worker_still_connected()
    {
        using var connections = new Connections();
        var profile = connections.WithPassword(host.Profile(AuthMethod.Password), host.Password);
        await using var engine = new TransferEngine(connections.Factory, 2, NullLogger<TransferEngine>.Instance);
        await using var fs = await connections.Factory.OpenFileSystemAsync(profile);
        var remote = $"{await fs.GetInitialDirectoryAsync()}/refused-{Guid.NewGuid():N}";
        var local = Directory.CreateTempSubdirectory("calvanix-transfer-").FullName;
        // The proxy forwards to the SSH port, so connections through relay.Port work until it is
        // disposed.
        var relay = new TcpProxy(host.Port);
        try
        {
            foreach (var name in new[] { "a.txt", "b.txt" }) File.WriteAllText(Path.Combine(local, name), name);
            // 64 << 20 is 67,108,864 zero bytes. That is large enough that the upload is still
            // running when the retries are queued.
            File.WriteAllBytes(Path.Combine(local, "big.bin"), new byte[64 << 20]);
            var stat = (string name) => new LocalFileSystem().StatAsync(Path.Combine(local, name));
            await fs.CreateDirectoryAsync(remote);
            await fs.SetPermissionsAsync(remote, 365); // 0555: both fail, to be retried
            // The record copy changes only the port, so this batch's connections go through the
            // relay.
            var small = new TransferRequest(profile with { Port = relay.Port }, TransferDirection.Upload, [(await stat("a.txt"))!, (await stat("b.txt"))!], remote);
            var failed = (await RunAsync(engine, small, OverwriteDecision.Overwrite, []))!.Items;
            await fs.SetPermissionsAsync(remote, 493); // 0755
            relay.Dispose(); // the relay's port now refuses, as a host refusing one more connection does

            var finished = new System.Collections.Concurrent.ConcurrentQueue<TransferState>();
            var three = new TaskCompletionSource();
            // Three items end here: a.txt, b.txt and big.bin. The third completion releases the
            // wait. The queue keeps the order states were reported.
            engine.ItemFinished += (_, item) => { finished.Enqueue(item.State); if (finished.Count == 3) three.TrySetResult(); };
            // big.bin uses the direct profile, so its worker stays connected after the relay is
            // gone.
            var big = (await engine.EnqueueAsync(new TransferRequest(profile, TransferDirection.Upload, [(await stat("big.bin"))!], remote),
                _ => Task.FromResult(OverwriteDecision.Overwrite)))!.Items.Single();
            while (big.Transferred == 0 && !big.IsFinished) await Task.Delay(10);
            // The retried items still carry the relay profile, whose port now refuses.
            foreach (var item in failed) engine.Retry(item);
            // Bounds the wait at 60 seconds so a stalled hand-back fails the test rather than
            // hanging it.
            await three.Task.WaitAsync(TimeSpan.FromSeconds(60));
            Assert.Equal([TransferState.Done, TransferState.Done, TransferState.Done], finished);
        }
        finally
        {
            relay.Dispose();
            await CalvaNix.Transport.FileSystemOperations.DeleteRecursiveAsync(fs, (await fs.StatAsync(remote))!, null, default);
            Directory.Delete(local, recursive: true);
        }
    }

    /// <summary>A batch whose only worker cannot connect fails each of its items and is announced once.</summary>
    [Fact]
    public async Task A_batch_whose_worker_cannot_connect_fails_its_items_and_finishes_once()
    {
        using var connections = new Connections();
        var profile = connections.WithPassword(host.Profile(AuthMethod.Password), host.Password);
        await using var engine = new TransferEngine(connections.Factory, 1, NullLogger<TransferEngine>.Instance);
        await using var fs = await connections.Factory.OpenFileSystemAsync(profile);
        var remote = $"{await fs.GetInitialDirectoryAsync()}/unreached-{Guid.NewGuid():N}";
        var local = Directory.CreateTempSubdirectory("calvanix-transfer-").FullName;
        var relay = new TcpProxy(host.Port);
        try
        {
            await fs.CreateDirectoryAsync(remote);
            var sources = new List<RemoteEntry>();
            foreach (var name in new[] { "a.txt", "b.txt" })
            {
                File.WriteAllText(Path.Combine(local, name), name);
                sources.Add((await new LocalFileSystem().StatAsync(Path.Combine(local, name)))!);
                // Empty remote copies of each name guarantee a clash, so the prompt callback runs
                // and can drop the relay.
                await fs.UploadAsync(new MemoryStream(), $"{remote}/{name}", true, null);
            }
            var announced = 0;
            // Interlocked because the event may be raised on a worker thread. Every BatchFinished
            // is counted, not only the first.
            engine.BatchFinished += (_, _) => Interlocked.Increment(ref announced);
            var finished = NextBatch(engine);
            // The clash prompt comes after planning and before the worker connects: the relay goes then.
            var batch = await engine.EnqueueAsync(new TransferRequest(profile with { Port = relay.Port }, TransferDirection.Upload, sources, remote),
                _ => { relay.Dispose(); return Task.FromResult(OverwriteDecision.Overwrite); });
            await finished;
            // Any second announcement would be counted before the assertion reads the total.
            await engine.DisposeAsync(); // waits for the worker to end
            // Both items must end Failed and the batch must have been announced exactly once.
            Assert.Equal((TransferState.Failed, 1), (batch!.Items.Select(i => i.State).Distinct().Single(), announced));
        }
        finally
        {
            relay.Dispose();
            await CalvaNix.Transport.FileSystemOperations.DeleteRecursiveAsync(fs, (await fs.StatAsync(remote))!, null, default);
            Directory.Delete(local, recursive: true);
        }
    }

    /// <summary>Enqueues a request, answering a clash prompt with <paramref name="answer"/>, and waits for its BatchFinished.</summary>
    private static async Task<TransferBatch?> RunAsync(TransferEngine engine, TransferRequest request, OverwriteDecision answer, List<OverwritePrompt> asked)
    {
        // Subscribing first means a batch that finishes quickly cannot be missed.
        var finished = NextBatch(engine);
        var batch = await engine.EnqueueAsync(request, prompt =>
        {
            asked.Add(prompt);
            return Task.FromResult(answer);
        });
        // A null batch means the prompt was cancelled and nothing will finish. Otherwise the
        // announced batch must be this same instance.
        if (batch is not null)
            Assert.Same(batch, await finished);
        return batch;
    }

    private static Task<TransferBatch> NextBatch(TransferEngine engine)
    {
        // Continuations run asynchronously so the awaiting test does not resume inline on the
        // thread raising the event.
        var finished = new TaskCompletionSource<TransferBatch>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnFinished(object? sender, TransferBatch batch)
        {
            // Unsubscribing on the first call makes the task track only the next batch to finish.
            engine.BatchFinished -= OnFinished;
            finished.TrySetResult(batch);
        }
        engine.BatchFinished += OnFinished;
        // A batch that never finishes raises TimeoutException after 30 seconds instead of hanging.
        return finished.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    private static async Task<string> ReadAsync(IFileSystem fs, string path)
    {
        using var copy = new MemoryStream();
        await fs.DownloadAsync(path, copy, null);
        // File.WriteAllText writes UTF-8, so UTF-8 decoding gives back the text written locally.
        return System.Text.Encoding.UTF8.GetString(copy.ToArray());
    }
}
