/*
 * Backs up a staged "shop" site and builds a SnapshotIndex from restic's recursive listing of it.
 * The tests then restore a selection to a folder, to a zip and as one gzipped file, and read the
 * snapshot through SnapshotFileSystem. IndexAsync creates the repository on the rig, so each test
 * calls it exactly once before anything else. Dispose deletes the rig's temporary folder.
 */
using System.IO.Compression;
using CalvaNix.Storage.History;
using CalvaNix.Storage.Restic;
using CalvaNix.Storage.Restore;
using CalvaNix.Transport.Abstractions;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvaNix.Tests.Storage;

public sealed class RestoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own rig and temporary folder.
    /// </summary>
    private readonly StorageRig _rig = new();

    public void Dispose() => _rig.Dispose();

    /// <summary>A snapshot of a staged site (files and a dump) and its index.</summary>
    private async Task<SnapshotIndex> IndexAsync()
    {
        await _rig.CreateAsync();
        // "[old].css" has brackets in its name, and every later step must treat that name as plain
        // text.
        var id = await _rig.BackupAsync("shop", ["t"], ("shop/files/index.php", "<?php echo 1;"),
            ("shop/files/css/site.css", "body{}"), ("shop/files/css/[old].css", "old"), ("shop/databases/shop.sql", "CREATE TABLE t;"));
        var repository = _rig.Setup.OpenLocal();
        // Finds the snapshot just made by its id among all snapshots.
        var snapshot = (await repository.SnapshotsAsync(null, [], default)).Single(s => s.Id == id);
        // The snapshot's first path, in restic's form, is the root for both the listing and the
        // index.
        var root = ResticPaths.ToRestic(snapshot.Paths[0]);
        return SnapshotIndex.Build(snapshot, root, await repository.LsAsync(id, root, recursive: true, default));
    }

    [Fact]
    public async Task RestoresToAFolderAZipAndOneFile()
    {
        var index = await IndexAsync();
        var restore = new RestoreService(_rig.Setup, NullLogger<RestoreService>.Instance);
        string[] selection = ["/shop/files/index.php", "/shop/files/css"];

        var folder = Path.Combine(_rig.Root, "restored");
        var result = await restore.RestoreToFolderAsync(index, selection, folder);
        // Three files: index.php (13 bytes), site.css (6) and [old].css (3) give 22 bytes. The
        // dump is not selected.
        Assert.Equal((3, 22L), (result.Files, result.Bytes));
        // Paths come out relative to the selection's parent: index.php at the top and the css
        // folder under its own name.
        Assert.Equal(["css/[old].css", "css/site.css", "index.php"],
            Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).Order());
        Assert.Equal("body{}", File.ReadAllText(Path.Combine(folder, "css", "site.css")));
        // After the restore, all three selected files already exist in the target, so
        // CountExisting returns 3.
        Assert.Equal(3, RestoreService.CountExisting(index, selection, folder));

        var zip = Path.Combine(_rig.Root, "shop.zip");
        await restore.RestoreToZipAsync(index, selection, zip);
        using (var archive = ZipFile.OpenRead(zip))
        {
            // The zip holds the same relative layout as the folder restore.
            Assert.Equal(["css/[old].css", "css/site.css", "index.php"], archive.Entries.Select(e => e.FullName).Order());
        }

        var dump = Path.Combine(_rig.Root, "shop.sql.gz");
        // gzip: true compresses the saved file, so it reads back through a GZipStream.
        await restore.SaveFileAsync(index, "/shop/databases/shop.sql", dump, gzip: true);
        using var gunzip = new StreamReader(new GZipStream(File.OpenRead(dump), CompressionMode.Decompress));
        Assert.Equal("CREATE TABLE t;", gunzip.ReadToEnd());
    }

    [Fact]
    public async Task ASnapshotReadsAsAReadOnlyFileSystem()
    {
        var index = await IndexAsync();
        await using var snapshot = new SnapshotFileSystem(_rig.Setup.OpenLocal(), index);

        // Entries come back by name, and '[' sorts before 's'.
        Assert.Equal(["[old].css", "site.css"], (await snapshot.ListAsync("/shop/files/css")).Select(e => e.Name));
        Assert.True((await snapshot.StatAsync("/shop/files"))!.IsDirectory);
        // Stat returns null for a missing path, while listing a file (below) throws.
        Assert.Null(await snapshot.StatAsync("/shop/nothing"));
        using var content = new MemoryStream();
        await snapshot.DownloadAsync("/shop/files/index.php", content, null);
        Assert.Equal("<?php echo 1;", System.Text.Encoding.UTF8.GetString(content.ToArray()));
        // Search matches ".CSS" against ".css" names, so case does not matter. Only paths under
        // "/shop" are returned.
        Assert.Equal(["/shop/files/css/[old].css", "/shop/files/css/site.css"], index.Search("/shop", ".CSS", 10).Select(h => h.path));
        await Assert.ThrowsAsync<RemotePathNotFoundException>(() => snapshot.ListAsync("/shop/files/index.php"));
        // The snapshot view is read-only: deleting throws a TransportException.
        await Assert.ThrowsAsync<TransportException>(() => snapshot.DeleteFileAsync("/shop/files/index.php"));
    }
}
