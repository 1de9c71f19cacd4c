/*
 * Runs the engine against the SSH host itself. Each test creates a uniquely named web root under
 * /var/www with a SQLite file, plus MariaDB and PostgreSQL databases of that name. One test plans
 * and runs a whole server backup and expects every copy to verify. The other runs ServerDiscovery
 * over an exec session and expects it to find those objects while keeping an existing record's
 * settings.
 */
using CalvaNix.Core.Model;
using CalvaNix.Engine.Discovery;
using CalvaNix.Engine.Jobs;
using CalvaNix.Tests.Hosts;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvaNix.Tests.Engine;

/// <summary>
/// A server (the SSH host itself): a web root under /var/www with a SQLite file, and a MariaDB and
/// a PostgreSQL database of its own name. The web root is removed again after each test.
/// </summary>
[Collection(EngineHosts.Name)]
public sealed class ServerTests(EngineHosts hosts) : IAsyncLifetime
{
    /// <summary>
    /// Eight hex digits of a GUID keep names apart, and the srv prefix makes the name start with a
    /// letter, so it works unquoted in CREATE DATABASE.
    /// </summary>
    private readonly string _name = "srv" + Guid.NewGuid().ToString("N")[..8];
    private string WebRoot => "/var/www/calvanix-" + _name;
    private string Sqlite => WebRoot + "/data/app.sqlite";

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(WebRoot + "/public");
        Directory.CreateDirectory(WebRoot + "/data");
        File.WriteAllText(WebRoot + "/public/index.html", "<h1>shop</h1>");
        await ServerProcess.RunAsync("sqlite3", [Sqlite, "CREATE TABLE t (x); INSERT INTO t VALUES (1);"]);
        // The PostgreSQL database is created first and then filled by connecting to it by name.
        await hosts.MariaDb.CreateDatabaseAsync(_name, "u_" + _name, "pw", "CREATE TABLE t (x INT);");
        await hosts.Postgres.ExecAsync($"CREATE DATABASE {_name}");
        await hosts.Postgres.ExecAsync("CREATE TABLE items (id int); INSERT INTO items VALUES (1);", _name);
    }

    public Task DisposeAsync()
    {
        Directory.Delete(WebRoot, recursive: true);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task Server_databases_grants_globals_system_info_web_root_and_root_archive_each_verify()
    {
        var profile = hosts.Ssh.Profile(name: _name);
        var server = new Server
        {
            ConnectionId = profile.Id, Name = _name,
            Inventory = new ServerInventory { WebRoots = ["calvanix-" + _name] },
            Databases =
            [
                new DatabaseSource { Label = _name, Engine = DatabaseEngine.MariaDb, Access = DatabaseAccessKind.ServerSocket, DatabaseName = _name },
                new DatabaseSource { Label = _name, Engine = DatabaseEngine.Postgres, Access = DatabaseAccessKind.ServerSocket, DatabaseName = _name },
                new DatabaseSource { Label = "app", Engine = DatabaseEngine.Sqlite, Access = DatabaseAccessKind.SqliteFiles, SqlitePaths = [Sqlite] },
            ],
            // The root archive keeps to /etc, a small tree every host has.
            ExtraExcludes = Directory.EnumerateFileSystemEntries("/").Where(p => p != "/etc").ToList(),
        };
        var plan = BackupPlanner.PlanServer(profile, server, Path.Combine(hosts.Folder, _name), EngineHosts.Today);

        var state = await EngineHosts.RunAsync(plan, hosts.Connections());

        // Items with an empty OutputPath made no copy and are excluded before counting.
        var copies = state.Items.Where(i => i.OutputPath.Length > 0).ToList();
        Assert.Equal(8, copies.Count);
        // The message names the item, its status and the verification summary, so a failure shows
        // which copy broke.
        Assert.All(copies, i => Assert.True(i.Status == ItemStatus.Verified, $"{i.Id}: {i.Status} {i.Verification?.Summary} {i.Message}"));
        Assert.Equal(RunStatus.Completed, state.Status);
        Assert.True(File.Exists(Path.Combine(plan.StagingRoot, "www", "calvanix-" + _name, "files", "public", "index.html")));
    }

    [Fact]
    public async Task Server_discovery_reports_the_host_its_web_roots_and_databases_and_keeps_known_ones()
    {
        var profile = hosts.Ssh.Profile(name: _name);
        var known = new DatabaseSource { Label = "shop", Engine = DatabaseEngine.Postgres, Access = DatabaseAccessKind.ServerSocket, DatabaseName = _name, Enabled = false };
        // The existing record has its own name, has ArchiveFileSystem off and holds a disabled
        // PostgreSQL source; discovery must keep all three.
        var existing = new Server { ConnectionId = profile.Id, Name = "vps", Databases = [known], ArchiveFileSystem = false };
        await using var exec = (await hosts.Connections().OpenExecAsync(profile))!;

        var result = await new ServerDiscovery(NullLogger<ServerDiscovery>.Instance).DiscoverAsync(profile, exec, existing, CancellationToken.None);

        var inventory = result.Server.Inventory!;
        // The inventory user is the local OS user because the SSH host is this machine.
        Assert.Equal((Environment.UserName, "vps", false), (inventory.User, result.Server.Name, result.Server.ArchiveFileSystem));
        Assert.Contains("calvanix-" + _name, inventory.WebRoots);
        Assert.Contains(inventory.MariaDbDatabases, d => d.Name == _name && d.TableCount == 1);
        Assert.Contains(inventory.PostgresDatabases, d => d.Name == _name && d.TableCount == 1);
        Assert.Contains(Sqlite, inventory.SqliteFiles);
        // The known source comes back identical, still disabled, apart from the table count it now
        // reports.
        Assert.Contains(known with { LastTableCount = 1 }, result.Server.Databases);
        Assert.Contains(result.Server.Databases, d => d.Engine == DatabaseEngine.Sqlite && d.SqlitePaths.SequenceEqual([Sqlite]));
        Assert.StartsWith("Found ", result.Headline);
    }
}
