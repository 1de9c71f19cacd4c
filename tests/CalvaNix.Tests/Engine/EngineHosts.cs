using System.Collections.Concurrent;
using CalvaNix.Core.Model;
using CalvaNix.Engine.Dump;
using CalvaNix.Engine.Jobs;
using CalvaNix.Engine.Pull;
using CalvaNix.Tests.Hosts;
using CalvaNix.Transport;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.Sftp;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvaNix.Tests.Engine;

/// <summary>A hosting account laid out on the SSH host: its home, one site with a database, and where backups go.</summary>
public sealed record Account(ConnectionProfile Profile, Site Site, string Home, string BackupRoot, string Database);

[CollectionDefinition(EngineHosts.Name)]
public sealed class EngineCollection : ICollectionFixture<EngineHosts>;

/// <summary>
/// sshd, MariaDB and PostgreSQL side by side; every SSH session finds both database servers the
/// way a server's own shell would (MYSQL_HOME's my.cnf, PGHOST, PGPORT).
/// </summary>
public sealed class EngineHosts : IAsyncLifetime
{
    public const string Name = "engine hosts";
    private readonly ConcurrentBag<Transport.Connections> _connections = [];

    public MariaDbHost MariaDb { get; } = new();
    public PostgresHost Postgres { get; } = new();
    public SshHost Ssh { get; } = new();
    public string Folder { get; } = ServerProcess.TempFolder("engine");
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    public async Task InitializeAsync()
    {
        await Task.WhenAll(MariaDb.InitializeAsync(), Postgres.InitializeAsync());
        // The client reads MYSQL_HOME/my.cnf after the system's option files, so its socket wins.
        var mysqlHome = Directory.CreateDirectory(Path.Combine(Folder, "mysql")).FullName;
        File.WriteAllText(Path.Combine(mysqlHome, "my.cnf"), $"[client]\nsocket={MariaDb.SocketPath}\n");
        Ssh.SessionEnvironment = $"MYSQL_HOME={mysqlHome} PGHOST={Postgres.SocketDirectory} PGPORT={Postgres.Port}";
        await Ssh.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await Task.WhenAll(Ssh.DisposeAsync(), MariaDb.DisposeAsync(), Postgres.DisposeAsync());
        foreach (var connections in _connections) connections.Dispose();
        Directory.Delete(Folder, recursive: true);
    }

    /// <summary>A factory of its own (pool, known hosts) per call, as each program start has.</summary>
    public IConnectionFactory Connections()
    {
        var connections = new Transport.Connections();
        _connections.Add(connections);
        return connections.Factory;
    }

    /// <summary>The runner as the program registers it, without the storage and scan stages unless given.</summary>
    public static BackupRunner Runner(IConnectionFactory connections, RetryPolicy? retry = null, IEnumerable<IRunStage>? stages = null) => new(connections,
        new DumpLadder(new SshDumpRung(NullLogger<SshDumpRung>.Instance), new TunnelDumpRung(connections, NullLogger<TunnelDumpRung>.Instance),
            new PostgresDumper(NullLogger<PostgresDumper>.Instance), new SqliteDumper(NullLogger<SqliteDumper>.Instance), NullLogger<DumpLadder>.Instance),
        new SshDumpRung(NullLogger<SshDumpRung>.Instance), new PostgresDumper(NullLogger<PostgresDumper>.Instance), new SystemInfoCollector(),
        new TarStreamPuller(NullLogger<TarStreamPuller>.Instance), new MirrorPuller(NullLogger<MirrorPuller>.Instance),
        new SftpTreePuller(NullLogger<SftpTreePuller>.Instance), retry ?? RetryPolicy.Fast, stages ?? [], NullLogger<BackupRunner>.Instance);

    public static async Task<BackupRunState> RunAsync(BackupPlan plan, IConnectionFactory connections, RetryPolicy? retry = null,
        Action<BackupRunState>? onChange = null)
    {
        using var run = BackupRun.Open(plan, allowResume: false);
        var runner = Runner(connections, retry);
        if (onChange is not null) runner.StateChanged += (_, state) => onChange(state);
        return await runner.RunAsync(plan, run, 2, CancellationToken.None);
    }

    /// <summary>
    /// A home with <c>domains/site.test/public_html</c> (a WordPress config naming a MariaDB
    /// database reached on 127.0.0.1) and a file of its own; <paramref name="tar"/> says whether
    /// the profile's probe found tar and gzip.
    /// </summary>
    public async Task<Account> AccountAsync(string name, bool tar = true)
    {
        var home = Path.Combine(Folder, name, "home");
        var web = Path.Combine(home, "domains", "site.test", "public_html");
        Directory.CreateDirectory(Path.Combine(web, "wp-content", "cache"));
        File.WriteAllText(Path.Combine(home, "notes.txt"), "account notes");
        File.WriteAllText(Path.Combine(web, "index.php"), "<?php echo 'hello';");
        File.WriteAllText(Path.Combine(web, "style.css"), "body{}");
        File.WriteAllText(Path.Combine(web, ".htaccess"), "Options -Indexes");
        File.WriteAllText(Path.Combine(web, "wp-content", "cache", "page.html"), "cached");
        var database = "wp_" + name;
        File.WriteAllText(Path.Combine(web, "wp-config.php"), $"""
            <?php
            define( 'DB_NAME', '{database}' );
            define( 'DB_USER', 'u_{name}' );
            define( 'DB_PASSWORD', 'p\'w-{name}' );
            define( 'DB_HOST', '127.0.0.1:{MariaDb.Port}' );
            """);
        await MariaDb.CreateDatabaseAsync(database, "u_" + name, "p'w-" + name, """
            CREATE TABLE posts (id INT PRIMARY KEY, title VARCHAR(200), body BLOB, at DATETIME, flag TINYINT(1));
            INSERT INTO posts VALUES (1, 'It''s \\ new', 0x00FF, '2024-01-02 03:04:05', 5), (2, NULL, NULL, NULL, 0);
            CREATE VIEW titles AS SELECT title FROM posts;
            CREATE TRIGGER stamp BEFORE INSERT ON posts FOR EACH ROW SET NEW.at = NOW();
            """);

        var profile = Ssh.Profile(name: name) with
        {
            Capabilities = new CapabilitySet { Sftp = true, Exec = true, HomeDirectory = home, HasDomainsLayout = true, Tools = tar ? ["tar", "gzip"] : [] },
        };
        var site = new Site
        {
            ConnectionId = profile.Id, Name = "site.test", RootPath = Path.Combine(home, "domains", "site.test"), DocRoot = "public_html",
            Databases = [new DatabaseSource { Label = database, Access = DatabaseAccessKind.ConfigFile, ConfigPath = Path.Combine(web, "wp-config.php") }],
        };
        return new Account(profile, site, home, Path.Combine(Folder, name, "backups"), database);
    }
}

/// <summary>
/// The real factory, counting shell logins; with <c>toolMissing</c>, every shell answers as a
/// host without the MariaDB client does (exit 4), so a dump must take the tunnel.
/// </summary>
public sealed class CountingConnections(IConnectionFactory inner, bool toolMissing = false) : IConnectionFactory
{
    private int _execOpens;
    public int ExecOpens => _execOpens;

    public Task<IFileSystem> OpenFileSystemAsync(ConnectionProfile profile, CancellationToken cancellationToken = default) =>
        inner.OpenFileSystemAsync(profile, cancellationToken);

    public async Task<IRemoteExec?> OpenExecAsync(ConnectionProfile profile, CancellationToken cancellationToken = default)
    {
        Interlocked.Increment(ref _execOpens);
        var shell = await inner.OpenExecAsync(profile, cancellationToken);
        // The stand-in keeps the real login open, so it holds its connection slot as the host's shell would.
        return toolMissing ? new ToolMissingExec(shell!) : shell;
    }

    public Task<SshTunnel> OpenTunnelAsync(ConnectionProfile profile, string remoteHost, int remotePort, CancellationToken cancellationToken = default) =>
        inner.OpenTunnelAsync(profile, remoteHost, remotePort, cancellationToken);

    private sealed class ToolMissingExec(IRemoteExec shell) : IRemoteExec
    {
        public Task<ExecResult> RunAsync(string command, Stream? standardInput, Stream standardOutput, CancellationToken cancellationToken = default) =>
            Task.FromResult(new ExecResult(4, "no mariadb or mysql client on this host\n", null));

        public ValueTask DisposeAsync() => shell.DisposeAsync();
    }
}
