namespace CalvaNix.Tests.Hosts;

/// <summary>
/// A PostgreSQL 15 cluster of its own, run as the postgres OS user (it refuses root), with its
/// unix socket in <see cref="SocketDirectory"/> and TCP on 127.0.0.1:<see cref="LoopbackHost.Port"/>.
/// A superuser role root lets the SSH user (root) run psql / pg_dump; clients find the server
/// with <c>PGHOST=SocketDirectory PGPORT=Port</c> (or <c>-h SocketDirectory -p Port</c>).
/// </summary>
public sealed class PostgresHost : LoopbackHost
{
    private const string Bin = "/usr/lib/postgresql/15/bin/";

    public string SocketDirectory => Folder;

    public override async Task InitializeAsync()
    {
        await ServerProcess.RunAsync("chown", ["postgres:", Folder]);
        var data = Path.Combine(Folder, "data");
        await ServerProcess.RunAsync(Bin + "initdb", ["-D", data, "-U", "postgres", "-A", "trust", "--no-sync"], user: "postgres");
        Server = await ServerProcess.StartAsync(Port, Bin + "postgres", ["-D", data, "-p", Port.ToString(), "-k", Folder,
            "-c", "listen_addresses=127.0.0.1", "-c", "fsync=off"], user: "postgres", stopSignal: 2);
        await ExecAsync("CREATE ROLE root SUPERUSER LOGIN");
    }

    /// <summary>Runs <paramref name="sql"/> as postgres in <paramref name="database"/>, stopping at the first error; returns psql's unaligned output.</summary>
    public Task<string> ExecAsync(string sql, string database = "postgres") =>
        ServerProcess.RunAsync(Bin + "psql", ["-X", "-q", "-A", "-t", "-v", "ON_ERROR_STOP=1",
            "-h", SocketDirectory, "-p", Port.ToString(), "-U", "postgres", "-d", database], sql);
}
