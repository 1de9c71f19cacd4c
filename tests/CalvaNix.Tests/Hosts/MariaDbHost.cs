namespace CalvaNix.Tests.Hosts;

/// <summary>
/// A MariaDB server of its own (fresh datadir, run as root) on <see cref="SocketPath"/> and
/// 127.0.0.1:<see cref="LoopbackHost.Port"/>. The OS root logs in as MariaDB root over the socket
/// (unix_socket auth), so root's scripts need no ~/.my.cnf: <c>mariadb -S SocketPath</c>.
/// A site's wp-config.php reaches it with DB_HOST <c>localhost:SocketPath</c>, or
/// <c>127.0.0.1:Port</c> over TCP (what an SSH tunnel forwards to).
/// </summary>
public sealed class MariaDbHost : LoopbackHost
{
    public string SocketPath => Path.Combine(Folder, "mysqld.sock");

    public override async Task InitializeAsync()
    {
        var data = Path.Combine(Folder, "data");
        await ServerProcess.RunAsync("mariadb-install-db", ["--no-defaults", "--user=root", $"--datadir={data}",
            "--auth-root-authentication-method=socket", "--skip-test-db"]);
        Server = await ServerProcess.StartAsync(Port, "/usr/sbin/mariadbd", ["--no-defaults", "--user=root",
            $"--datadir={data}", $"--socket={SocketPath}", $"--port={Port}", "--bind-address=127.0.0.1",
            $"--pid-file={Folder}/mariadbd.pid", "--skip-name-resolve", "--innodb-buffer-pool-size=16M"]);
    }

    /// <summary>
    /// Creates database <paramref name="name"/>, a user for it that logs in with
    /// <paramref name="password"/> over the socket and TCP, and runs <paramref name="sql"/> in it.
    /// </summary>
    public Task CreateDatabaseAsync(string name, string user, string password, string sql = "") =>
        ServerProcess.RunAsync("mariadb", ["--no-defaults", "-S", SocketPath, "-u", "root"], $"""
            CREATE DATABASE `{name.Replace("`", "``")}`;
            CREATE USER '{Quote(user)}'@'localhost' IDENTIFIED BY '{Quote(password)}';
            CREATE USER '{Quote(user)}'@'%' IDENTIFIED BY '{Quote(password)}';
            GRANT ALL ON `{name.Replace("`", "``")}`.* TO '{Quote(user)}'@'localhost', '{Quote(user)}'@'%';
            USE `{name.Replace("`", "``")}`;
            {sql}
            """);

    private static string Quote(string value) => value.Replace("\\", "\\\\").Replace("'", "''");
}
