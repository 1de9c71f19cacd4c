/*
 * Tests browsing backup history: a connection's snapshots newest first, a snapshot's file index
 * and a file's versions, downloading from a snapshot, and mapping between snapshot paths and live
 * server paths. Shop and Blog are shared profiles that other test classes import statically.
 */
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.History;
using CalvaNix.Storage.Stages;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvaNix.Tests.Storage;

public sealed class HistoryTests
{
    /// <summary>
    /// Both profiles have the same host and user and differ only by name and Id.
    /// </summary>
    internal static readonly ConnectionProfile Shop = new() { Name = "shop", Host = "127.0.0.1", Username = "deploy" };
    internal static readonly ConnectionProfile Blog = new() { Name = "blog", Host = "127.0.0.1", Username = "deploy" };

    [Fact]
    public async Task BrowsesAConnectionsSnapshotsAndTheVersionsOfAFile()
    {
        using var rig = await new StorageRig().CreateAsync();
        var catalog = new BackupCatalogStore(rig.Paths.CatalogFile);
        catalog.UpsertSite(new Site { ConnectionId = Shop.Id, Name = "shop.test", RootPath = "/srv/shop" });
        await rig.BackupAsync(Shop.Name, [SnapshotStage.ConnectionTag(Shop.Id)], ("shop.test/files/index.php", "v1"));
        await rig.BackupAsync(Shop.Name, [SnapshotStage.SyncTag(Shop.Id)], ("shop.test/files/index.php", "version 2"));
        await rig.BackupAsync(Blog.Name, [SnapshotStage.ConnectionTag(Blog.Id)], ("blog/files/index.php", "blog"));
        var history = new HistoryService(rig.Setup, catalog, NullLogger<HistoryService>.Instance);

        // Blog's snapshot is not listed for Shop, but both of Shop's are, its connection-tagged
        // one and its sync-tagged one, newest first.
        var snapshots = await history.GetSnapshotsAsync(Shop, refresh: false);
        Assert.Equal(2, snapshots.Count);
        Assert.True(snapshots[0].Time > snapshots[1].Time);
        var index = await history.GetIndexAsync(snapshots[0]);
        // The newest snapshot holds just index.php, so its index counts one file.
        Assert.Equal(1, index.FileCount);
        // Versions come newest first: "version 2" is 9 bytes and "v1" is 2.
        Assert.Equal([9L, 2L], (await history.FindVersionsAsync(Shop, index, "/shop.test/files/index.php", default)).Select(v => v.Size));

        await using var snapshot = history.Open(index);
        using var content = new MemoryStream();
        await snapshot.DownloadAsync("/shop.test/files/index.php", content, null);
        Assert.Equal("version 2"u8.ToArray(), content.ToArray());
        var map = history.MapFor(Shop);
        // A path under "/<site>/files" maps to the catalog site's RootPath.
        Assert.Equal("/srv/shop/index.php", map.ToLive("/shop.test/files/index.php"));
        // True for a proper ancestor of a site root, false for the root itself.
        Assert.Equal((true, false), (map.IsAboveARoot("/srv"), map.IsAboveARoot("/srv/shop")));
        // Where a remote pane can stand with History on: outside every backed-up root.
        Assert.Null(map.ToVirtual("/"));
    }

    /// <summary>
    /// Rows: site files map under RootPath, "/_home" maps under the home folder, and "/www/&lt;web
    /// root&gt;/files" maps under "/var/www/&lt;web root&gt;"; database dumps and the bare site
    /// folder have no live path.
    /// </summary>
    [Theory]
    [InlineData("/shop.test/files/a/b.php", "/home/u/shop/a/b.php")]
    [InlineData("/_home/notes.txt", "/home/u/notes.txt")]
    [InlineData("/www/api/files/index.php", "/var/www/api/index.php")]
    [InlineData("/shop.test/databases/shop.sql", null)]
    [InlineData("/shop.test", null)]
    public void SnapshotFoldersMapToTheirLiveFolders(string inSnapshot, string? live)
    {
        var map = new StagingPathMap([new Site { ConnectionId = Shop.Id, Name = "shop.test", RootPath = "/home/u/shop" }], "/home/u",
            new Server { ConnectionId = Shop.Id, Name = "web", Inventory = new ServerInventory { WebRoots = ["api"] } });
        Assert.Equal(live, map.ToLive(inSnapshot));
        // Whenever a live path exists, mapping it back gives the snapshot path again.
        if (live is not null) Assert.Equal(inSnapshot, map.ToVirtual(live));
    }
}
