using System.Collections.Concurrent;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.History;
using CalvaNix.Sync.Engine;
using CalvaNix.Sync.State;
using CalvaNix.Tests.Storage;
using CalvaNix.Tests.Transport;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvaNix.Tests.Sync;

/// <summary>
/// One Insta sync as the App's SyncService builds it (connection factory, path maps, state store,
/// pusher with its undo record in a backup repository), between a local temp folder and a folder on a loopback host.
/// Over SSH the remote folder is a temp folder of this machine; over FTP it lies under the FTP root.
/// </summary>
internal sealed class SyncSite : IAsyncDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("calvanix-sync-").FullName;
    private readonly List<SyncEngine> _engines = [];
    private readonly Connections _connections = new();

    private SyncSite(ConnectionProfile connection, string? password, string? ftpRoot)
    {
        Connection = password is null ? connection : _connections.WithPassword(connection, password);
        RemotePath = ftpRoot is null ? Path.Combine(_temp, "remote") : "/sync-" + Path.GetFileName(_temp);
        RemoteFolder = ftpRoot is null ? RemotePath : ftpRoot + RemotePath;
        Site = new Site { ConnectionId = connection.Id, Name = "site.test", RootPath = RemotePath };
        Profile = new SyncProfile
        {
            ConnectionId = connection.Id, SiteId = Site.Id, LocalFolder = Local, RemotePath = RemotePath,
            MirrorDeletions = true, QuietPeriodMs = SyncProfile.MinQuietPeriodMs,
        }.Normalized();
        Directory.CreateDirectory(Local);
        Directory.CreateDirectory(RemoteFolder);
    }

    /// <summary>A sync with its backup repository made (the undo record goes there).</summary>
    public static async Task<SyncSite> CreateAsync(ConnectionProfile connection, string? password = null, string? ftpRoot = null)
    {
        var site = new SyncSite(connection, password, ftpRoot);
        await site.Storage.CreateAsync();
        var catalog = new BackupCatalogStore(site.Storage.Paths.CatalogFile);
        catalog.UpsertSite(site.Site);
        site.History = new HistoryService(site.Storage.Setup, catalog, NullLogger<HistoryService>.Instance);
        return site;
    }

    public StorageRig Storage { get; } = new();
    public HistoryService History { get; private set; } = null!;
    public ConnectionProfile Connection { get; }
    public Site Site { get; }
    public string Local => Path.Combine(_temp, "local");
    /// <summary>The remote folder as the server names it.</summary>
    public string RemotePath { get; }
    /// <summary>The same folder on this machine's disk.</summary>
    public string RemoteFolder { get; }
    public SyncProfile Profile { get; }
    public ConcurrentQueue<SyncActivity> Activity { get; } = new();

    /// <summary>An engine for the profile, not started; a second one is the same profile after a restart.</summary>
    public SyncEngine Engine()
    {
        var context = new PushContext(Profile, Connection, Site, new PathMap(Profile), History.MapFor(Connection),
            new SyncStateStore(Path.Combine(_temp, "state"), Profile.Id));
        var engine = new SyncEngine(context, _connections.Factory, new Pusher(new UndoSnapshot(Storage.Setup, Storage.Paths, NullLogger<UndoSnapshot>.Instance), NullLogger<Pusher>.Instance), NullLogger<SyncEngine>.Instance)
        {
            ConfirmDeletions = _ => Task.FromResult(true),
        };
        engine.Activity += (_, activity) => Activity.Enqueue(activity);
        _engines.Add(engine);
        return engine;
    }

    public static void Write(string root, string relativePath, string text)
    {
        var path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>The files on the server, by relative path, with their text.</summary>
    public IEnumerable<string> RemoteFiles() => Directory.GetFiles(RemoteFolder, "*", SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath(RemoteFolder, f) + "=" + File.ReadAllText(f)).Order();

    public async ValueTask DisposeAsync()
    {
        foreach (var engine in _engines) await engine.DisposeAsync();
        _connections.Dispose();
        Storage.Dispose();
        Directory.Delete(_temp, recursive: true);
        if (RemoteFolder != RemotePath) Directory.Delete(RemoteFolder, recursive: true);
    }
}
