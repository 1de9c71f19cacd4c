/*
 * Runs Insta sync's engine between a local folder and a loopback SFTP or FTP site. Each test
 * builds a `SyncSite` holding both folders and inspects the server's files as "path=content"
 * strings. The engine is driven either by `Start` with its watcher or by `RequestRescan` and
 * `FlushAsync` for one pass. Its records, conflicts, activity and the History snapshots of
 * replaced server copies are then checked. A `TcpProxy` relay lets tests cut the connection at
 * chosen points. They expect a `TransientTransportException` from that pass and a completed pass
 * after reconnecting.
 */
using System.Text;
using CalvaNix.Core.Model;
using CalvaNix.Storage.Restic;
using CalvaNix.Storage.Stages;
using CalvaNix.Sync.Engine;
using CalvaNix.Tests.Hosts;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Tests.Sync;

/// <summary>Insta sync's jobs, run by the engine against loopback SFTP and FTP sites.</summary>
public sealed class SyncJobTests(SshHost ssh, FtpHost ftp) : IClassFixture<SshHost>, IClassFixture<FtpHost>
{
    [Fact]
    public async Task Pushes_what_changes_in_the_folder_and_keeps_ignored_files_home()
    {
        await using var site = await SyncSite.CreateAsync(ssh.Profile());
        // *.env is ignored by the .gitignore, and node_modules is never pushed, so the first sync
        // leaves three files: .gitignore, keep.txt and old.txt.
        SyncSite.Write(site.Local, ".gitignore", "*.env\n");
        SyncSite.Write(site.Local, "keep.txt", "one");
        SyncSite.Write(site.Local, "old.txt", "old");
        SyncSite.Write(site.Local, "node_modules/lib.js", "x");
        var engine = site.Engine();
        // `Start` runs the watcher, so changes go up without a flush and the test polls for them.
        engine.Start();
        await UntilAsync(() => engine.State == SiteSyncState.InSync && site.RemoteFiles().Count() == 3);

        SyncSite.Write(site.Local, "app/new.txt", "new");
        SyncSite.Write(site.Local, "app/secret.env", "x");
        SyncSite.Write(site.Local, "keep.txt", "two!");
        // The swap file is another file that never reaches the server.
        SyncSite.Write(site.Local, "edit.swp", "x");
        File.Delete(Path.Combine(site.Local, "old.txt"));
        string[] expected = [".gitignore=*.env\n", "app/new.txt=new", "keep.txt=two!"];
        await UntilAsync(() => site.RemoteFiles().SequenceEqual(expected));

        var state = engine.Context.State;
        Assert.Equal([".gitignore", "app/new.txt", "keep.txt"], state.Files.Keys.Order());
        // Pushes: 3 at first, plus app/new.txt and keep.txt, makes 5; the deletion is not a push.
        // Bytes: 6+3+3 at first, plus 3+4, makes 19.
        Assert.Equal((5L, 19L), (state.TotalPushed, state.TotalBytes));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task First_connection_sends_only_what_the_server_lacks(bool overFtp)
    {
        // An FTP site needs the password and the server's root folder.
        await using var site = overFtp ? await SyncSite.CreateAsync(ftp.Profile(tls: false), ftp.Password, ftp.RootFolder) : await SyncSite.CreateAsync(ssh.Profile());
        // Hands the remote folder to the FTP user so the server can write into it.
        if (overFtp) await ServerProcess.RunAsync("chown", [$"{ftp.UserName}:", site.RemoteFolder]);
        SyncSite.Write(site.Local, "same.txt", "same");
        SyncSite.Write(site.RemoteFolder, "same.txt", "same");
        SyncSite.Write(site.Local, "size.txt", "local");
        SyncSite.Write(site.RemoteFolder, "size.txt", "SERVR");
        SyncSite.Write(site.Local, "new.txt", "new");
        var engine = site.Engine();
        await engine.FlushAsync(default);

        // same.txt already matches. size.txt is "local" against "SERVR", both 5 bytes, so only
        // new.txt is sent.
        Assert.Equal(["new.txt"], site.Activity.Where(a => a.Action == SyncAction.Pushed).Select(a => a.RelativePath));
        // Over SSH the bytes are compared, so the file of equal size is a conflict; over FTP only sizes are.
        Assert.Equal(overFtp ? [] : ["size.txt"], engine.Conflicts.Select(c => c.RelativePath));
        Assert.EndsWith(overFtp ? "(same size), 1 only here, 0 differ" : "(same SHA-256), 1 only here, 1 differ",
            site.Activity.Single(a => a.Action == SyncAction.Baseline).Detail);

        // The records outlive the engine: started again, it finds nothing to send and nothing in doubt.
        var again = site.Engine();
        await again.FlushAsync(default);
        Assert.Equal((1, 0), (site.Activity.Count(a => a.Action == SyncAction.Pushed), again.Conflicts.Count()));
    }

    [Fact]
    public async Task A_file_changed_on_the_server_waits_for_overwrite_or_skip()
    {
        await using var site = await SyncSite.CreateAsync(ssh.Profile());
        SyncSite.Write(site.Local, "a.txt", "a");
        SyncSite.Write(site.Local, "b.txt", "b");
        var engine = site.Engine();
        await engine.FlushAsync(default);
        foreach (var name in new[] { "a.txt", "b.txt" })
        {
            SyncSite.Write(site.RemoteFolder, name, "server edit");
            SyncSite.Write(site.Local, name, "local edit");
        }

        // No watcher was started, so the local edits are only seen after a rescan.
        engine.RequestRescan();
        await engine.FlushAsync(default);
        // Files edited on the server since the last push are held back, not overwritten.
        Assert.Equal(["a.txt=server edit", "b.txt=server edit"], site.RemoteFiles());
        var conflicts = engine.Conflicts.OrderBy(c => c.RelativePath).ToList();
        Assert.Equal([ConflictReason.ChangedOnServer, ConflictReason.ChangedOnServer], conflicts.Select(c => c.Reason));

        // Overwrite sends the local edit; Skip leaves the server copy and clears the conflict.
        engine.Resolve(conflicts[0], ConflictResolution.Overwrite);
        engine.Resolve(conflicts[1], ConflictResolution.Skip);
        await engine.FlushAsync(default);
        Assert.Equal(["a.txt=local edit", "b.txt=server edit"], site.RemoteFiles());
        Assert.Empty(engine.Conflicts);
    }

    [Fact]
    public async Task The_server_copy_a_push_replaces_can_be_restored_from_history()
    {
        await using var site = await SyncSite.CreateAsync(ssh.Profile());
        SyncSite.Write(site.Local, "index.html", "v1");
        var engine = site.Engine();
        await engine.FlushAsync(default);
        SyncSite.Write(site.Local, "index.html", "v2 here");
        engine.RequestRescan();
        await engine.FlushAsync(default);
        Assert.Equal(["index.html=v2 here"], site.RemoteFiles());

        // Tagged and hosted as the retention stage thins sync snapshots, and listed with the connection's history.
        var snapshot = Assert.Single(await site.History.GetSnapshotsAsync(site.Connection, true, default));
        Assert.Equal((true, site.Connection.Name), (snapshot.HasTag(SnapshotStage.SyncTag(site.Connection.Id)), snapshot.Hostname));
        var index = await site.History.GetIndexAsync(snapshot, default);
        using var copy = new MemoryStream();
        // `MapFor` turns the server path into its path inside the snapshot.
        var virtualPath = site.History.MapFor(site.Connection).ToVirtual(site.RemotePath + "/index.html")!;
        await site.History.Open(index).DownloadAsync(virtualPath, copy, null);
        Assert.Equal("v1", Encoding.UTF8.GetString(copy.ToArray()));
    }

    [Fact]
    public async Task A_sites_undo_snapshots_are_thinned_together()
    {
        await using var site = await SyncSite.CreateAsync(ssh.Profile());
        var engine = site.Engine();
        // The first push replaces nothing. The next two each save the server's copy, so two
        // snapshots exist before the forget.
        foreach (var text in new[] { "v1", "v2 here", "v3 at last" })
        {
            SyncSite.Write(site.Local, "index.html", text);
            engine.RequestRescan();
            await engine.FlushAsync(default);
        }

        // restic's forget groups by host and paths, as the retention stage's sync forget does; here it keeps one.
        await site.Storage.Setup.OpenLocal().ForgetAsync(new RetentionPolicy(1, 0, 0, 0, 0), false, site.Connection.Name,
            [SnapshotStage.SyncTag(site.Connection.Id)], default);
        Assert.Single(await site.History.GetSnapshotsAsync(site.Connection, true, default));
    }

    [Fact]
    public async Task A_push_cut_off_midway_finishes_after_reconnecting()
    {
        using var relay = new TcpProxy(ssh.Port);
        await using var site = await SyncSite.CreateAsync(ssh.Profile() with { Port = relay.Port });
        foreach (var name in new[] { "a.txt", "b.txt", "c.txt" }) SyncSite.Write(site.Local, name, name);
        var engine = site.Engine();
        var sent = 0;
        // The relay drops on the second push, so a.txt lands and b.txt's transfer fails.
        engine.Pushing += (_, _) => { if (++sent == 2) relay.DropAll(); };

        // That pass fails with a transient error. The next flush reconnects and sends b.txt and
        // c.txt.
        await Assert.ThrowsAsync<TransientTransportException>(() => engine.FlushAsync(default));
        Assert.Equal(["a.txt=a.txt"], site.RemoteFiles());
        await engine.FlushAsync(default);
        Assert.Equal(["a.txt=a.txt", "b.txt=b.txt", "c.txt=c.txt"], site.RemoteFiles());
    }

    [Fact]
    public async Task A_deletion_cut_off_while_being_checked_is_sent_after_reconnecting()
    {
        // The uploads are all checked before any deletion, so the drop comes while gone.txt is checked.
        var files = await CutAtTheFirstConflictAsync(site =>
        {
            SyncSite.Write(site.RemoteFolder, "a.txt", "server edit");
            SyncSite.Write(site.Local, "a.txt", "local edit");
        });
        // a.txt changed on the server, so its conflict keeps the server copy. gone.txt is deleted
        // once the connection is back.
        Assert.Equal(["a.txt=server edit"], files);
    }

    [Fact]
    public async Task A_push_cut_off_while_its_undo_copies_are_saved_is_sent_after_reconnecting()
    {
        // The deletion is checked last, so the drop comes just before the server's a.txt is saved to History.
        var files = await CutAtTheFirstConflictAsync(site =>
        {
            SyncSite.Write(site.Local, "a.txt", "local edit");
            SyncSite.Write(site.RemoteFolder, "gone.txt", "server edit");
        });
        // a.txt changed only locally and is pushed. gone.txt changed on the server, so its local
        // deletion waits as a conflict and the server copy stays.
        Assert.Equal(["a.txt=local edit", "gone.txt=server edit"], files);
    }

    /// <summary>
    /// Pushes a.txt and gone.txt, lets <paramref name="edit"/> change them, deletes gone.txt locally,
    /// cuts the connection at the next pass's first conflict and, once that pass has failed, runs
    /// it again; returns the server's files.
    /// </summary>
    private async Task<IReadOnlyList<string>> CutAtTheFirstConflictAsync(Action<SyncSite> edit)
    {
        using var relay = new TcpProxy(ssh.Port);
        await using var site = await SyncSite.CreateAsync(ssh.Profile() with { Port = relay.Port });
        SyncSite.Write(site.Local, "a.txt", "a");
        SyncSite.Write(site.Local, "gone.txt", "gone");
        var engine = site.Engine();
        await engine.FlushAsync(default);
        edit(site);
        File.Delete(Path.Combine(site.Local, "gone.txt"));
        var dropped = false;
        // The flag makes only the first conflict cut the connection, so the retry at 641 can run
        // through.
        engine.Activity += (_, a) => { if (a.Action == SyncAction.Conflict && !dropped) { dropped = true; relay.DropAll(); } };

        engine.RequestRescan();
        await Assert.ThrowsAsync<TransientTransportException>(() => engine.FlushAsync(default));
        await engine.FlushAsync(default);
        return site.RemoteFiles().ToList();
    }

    /// <summary>
    /// Polls every 100 ms and fails the test after 30 seconds.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 100)
        {
            Assert.True(waited < 30_000, "timed out");
            await Task.Delay(100);
        }
    }
}
