/*
 * Tests a whole-site restore to the live server over SSH. A snapshot is indexed, LiveRestore
 * stages the site's files in a temp folder, the test uploads them over SFTP, and verification
 * compares the server's copies with the snapshot. The live folder is local and served by the
 * loopback sshd, so the test edits it directly to cause mismatches.
 */
using CalvaNix.Core.Model;
using CalvaNix.Storage.History;
using CalvaNix.Storage.Restic;
using CalvaNix.Storage.Restore;
using CalvaNix.Tests.Hosts;
using CalvaNix.Tests.Transport;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvaNix.Tests.Storage;

public sealed class LiveRestoreTests(SshHost host) : IClassFixture<SshHost>
{
    [Fact]
    public async Task AWholeSiteGoesBackToTheServerAndIsCheckedThere()
    {
        using var rig = await new StorageRig().CreateAsync();
        var live = Directory.CreateDirectory(Path.Combine(rig.Root, "live", "shop")).FullName;
        // The mirror marker and the database dump are in the snapshot, but the plan's local
        // entries list only css and index.php.
        var id = await rig.BackupAsync("shop", ["t"], ("shop/files/index.php", "<?php echo 1;"),
            ("shop/files/css/site.css", "body{}"), ("shop/files/.bugout-mirror", "marker"), ("shop/databases/shop.sql", "--"));
        var repository = rig.Setup.OpenLocal();
        var snapshot = (await repository.SnapshotsAsync(null, [], default)).Single(s => s.Id == id);
        // Converts the snapshot's first path into restic's path form, used both for listing and
        // for building the index.
        var root = ResticPaths.ToRestic(snapshot.Paths[0]);
        var index = SnapshotIndex.Build(snapshot, root, await repository.LsAsync(id, root, true, default));
        var map = new StagingPathMap([new Site { ConnectionId = Guid.NewGuid(), Name = "shop", RootPath = live }], null, null);

        // Asking for "/shop" selects the whole site, so WholeRoot is its files folder and
        // LiveDirectory is the site's RootPath.
        var plan = await LiveRestore.PrepareAsync(new RestoreService(rig.Setup, NullLogger<RestoreService>.Instance),
            index, map, ["/shop"], null, default);
        Assert.NotNull(plan);
        Assert.Equal((live, "/shop/files"), (plan.LiveDirectory, plan.WholeRoot));
        Assert.Equal(["css", "index.php"], plan.LocalEntries.Select(e => e.Name).Order());

        // The upload, as the transfer queue makes it.
        using var connections = new Connections();
        await using var fs = await connections.Factory.OpenFileSystemAsync(host.Profile());
        await using var exec = await connections.Factory.OpenExecAsync(host.Profile());
        // Creates the css folder before site.css is uploaded into it.
        await fs.CreateDirectoryAsync(live + "/css");
        foreach (var file in plan.Files)
        {
            await using var content = File.OpenRead(Path.Combine(plan.TempFolder, file.RelativePath));
            await fs.UploadAsync(content, live + "/" + file.RelativePath, overwrite: true, null);
        }

        var verified = await LiveRestore.VerifyAsync(plan, exec, fs);
        Assert.True(verified.AllGood);
        // Two files are checked, index.php and css/site.css, by SHA-256, which the exec session
        // makes possible.
        Assert.Equal((2, "sha256"), (verified.Verified, verified.Method));

        // Same size, other content: only the hash tells.
        File.WriteAllText(Path.Combine(live, "index.php"), "<?php echo 2;");
        // "<?php echo 2;" has the same length as "<?php echo 1;", so a size check alone would pass
        // it.
        Assert.Equal(["index.php: the copy on the server differs from the snapshot"], (await LiveRestore.VerifyAsync(plan, exec, fs)).Problems);
        File.Delete(Path.Combine(live, "css", "site.css"));
        // Without an exec session, the missing file is still reported.
        Assert.Equal(["css/site.css: not found on the server after the upload"], (await LiveRestore.VerifyAsync(plan, null, fs)).Problems);

        // Cleanup deletes the plan's temp folder with the staged files.
        LiveRestore.Cleanup(plan);
        Assert.False(Directory.Exists(plan.TempFolder));
    }
}
