/*
 * Runs whole account backups against the loopback hosts the shared `EngineHosts` collection
 * provides, plus an FTP host for this class. Each test gets an account, plans it with
 * `BackupPlanner.PlanAccount`, and runs the plan through `EngineHosts.RunAsync`. The run state and
 * the staging folder on disk are then inspected. Connection factories are swapped or wrapped
 * (`CountingConnections`, `TcpProxy`) to make the tar or dump tools missing, refuse a login, or
 * drop the network mid-run.
 */
using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;
using CalvaNix.Engine.Discovery;
using CalvaNix.Engine.Jobs;
using CalvaNix.Tests.Hosts;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvaNix.Tests.Engine;

/// <summary>
/// The collection shares one set of started hosts across classes, so each test picks its own
/// account name to keep its files apart.
/// </summary>
[Collection(EngineHosts.Name)]
public sealed class AccountTests(EngineHosts hosts, FtpHost ftp) : IClassFixture<FtpHost>
{
    [Fact]
    public async Task Account_files_and_database_land_verified_and_a_second_run_fetches_only_what_changed()
    {
        var account = await hosts.AccountAsync("mirror");
        var plan = BackupPlanner.PlanAccount(account.Profile, [account.Site], account.BackupRoot, EngineHosts.Today);

        var first = await EngineHosts.RunAsync(plan, hosts.Connections());

        Assert.Equal(RunStatus.Completed, first.Status);
        // Items with an empty output path write nothing to verify, so only the others are held to
        // Verified.
        Assert.All(first.Items.Where(i => i.OutputPath.Length > 0), i => Assert.Equal(ItemStatus.Verified, i.Status));
        // Staging is laid out as site name, then "files", then the remote folder. The account's
        // home outside its sites goes under "_home", with "domains" left out because the sites
        // live there.
        var files = Path.Combine(plan.StagingRoot, "site.test", "files", "public_html");
        Assert.True(File.Exists(Path.Combine(files, ".htaccess")));
        Assert.False(Directory.Exists(Path.Combine(files, "wp-content", "cache")));
        Assert.True(File.Exists(Path.Combine(plan.StagingRoot, "_home", "notes.txt")));
        Assert.False(Directory.Exists(Path.Combine(plan.StagingRoot, "_home", "domains")));
        var dump = File.ReadAllText(Path.Combine(plan.StagingRoot, "site.test", "databases", account.Database + ".sql"));
        Assert.Contains("INSERT INTO `posts`", dump);
        Assert.Contains("(Verified)", File.ReadAllText(Path.Combine(plan.RunFolder, OutputLayout.VerifyReportFile)));

        // One file changes on the server; the local copy of another is altered keeping its size
        // and time, so only a refetch could undo it.
        File.WriteAllText(Path.Combine(account.Site.RootPath, "public_html", "index.php"), "<?php echo 'changed';");
        var kept = Path.Combine(files, "style.css");
        var time = File.GetLastWriteTimeUtc(kept);
        File.WriteAllText(kept, "XXXXXX");
        // Restoring the old write time leaves the altered copy looking unchanged to a
        // size-and-time comparison.
        File.SetLastWriteTimeUtc(kept, time);

        var second = await EngineHosts.RunAsync(plan, hosts.Connections());

        Assert.Equal(RunStatus.Completed, second.Status);
        Assert.Equal("<?php echo 'changed';", File.ReadAllText(Path.Combine(files, "index.php")));
        // The changed server file came down, but the locally altered one was left alone. This
        // shows the second run fetched only what differed by size or time.
        Assert.Equal("XXXXXX", File.ReadAllText(kept));
    }

    [Fact]
    public async Task Without_tar_the_files_come_over_sftp_and_a_missing_dump_tool_takes_the_tunnel()
    {
        // Without tar on the host, the files must be walked one by one over SFTP.
        var account = await hosts.AccountAsync("walk", tar: false);
        File.WriteAllText(Path.Combine(account.Site.RootPath, "public_html", "a:b.txt"), "not a Windows name");
        // A second site on the account: two tunnels beside two lanes' shells and file systems would outrun the host's four slots.
        var other = (await hosts.AccountAsync("walk2", tar: false)).Site;
        // The second account's site is moved onto the first account's profile, with new ids for
        // the site and its database so their items do not clash with the first site's.
        other = other with { Id = Guid.NewGuid(), ConnectionId = account.Profile.Id, Name = "two.test", Databases = [other.Databases[0] with { Id = Guid.NewGuid() }] };
        var plan = BackupPlanner.PlanAccount(account.Profile, [account.Site, other], account.BackupRoot, EngineHosts.Today,
            PlanOptions.OneSite(offsite: false));

        // `toolMissing: true` reports the dump tool absent, so each database must fall to the SSH
        // tunnel rung.
        var state = await EngineHosts.RunAsync(plan, new CountingConnections(hosts.Connections(), toolMissing: true));

        Assert.Equal(RunStatus.Completed, state.Status);
        foreach (var database in new[] { account.Site, other }.Select(s => state.Find(BackupPlanner.DatabaseId(s.Databases[0]))!))
            Assert.Equal((ItemStatus.Verified, DumpRung.SshTunnel), (database.Status, database.Rung));
        Assert.Equal(ItemStatus.Verified, state.Find(BackupPlanner.SiteId(account.Site))!.Status);
        Assert.True(File.Exists(Path.Combine(plan.StagingRoot, "site.test", "files", "public_html", "a_b.txt")));

        // The tunnel's dump restores, values and all.
        var dump = Path.Combine(plan.StagingRoot, "site.test", "databases", account.Database + ".sql");
        // The dump is replayed into a new database over the MariaDB socket, and the rows are read
        // back raw (`-N -B -r`).
        await ServerProcess.RunAsync("mariadb", ["--no-defaults", "-S", hosts.MariaDb.SocketPath, "-u", "root", "-e", "CREATE DATABASE restored_walk"]);
        await ServerProcess.RunAsync("mariadb", ["--no-defaults", "-S", hosts.MariaDb.SocketPath, "-u", "root", "restored_walk"], File.ReadAllText(dump));
        var rows = await ServerProcess.RunAsync("mariadb", ["--no-defaults", "-S", hosts.MariaDb.SocketPath, "-u", "root", "-N", "-B", "-r", "restored_walk", "-e",
            "SELECT CONCAT_WS('|', id, title, HEX(body), at, flag) FROM posts ORDER BY id; SELECT COUNT(*) FROM titles"]);
        // The quote and backslash in the title and the 00 and FF bytes in the body survive the
        // round trip. CONCAT_WS skips NULLs, so row 2 shows only its non-NULL fields, and the
        // second table holds 2 rows.
        Assert.Equal("1|It's \\ new|00FF|2024-01-02 03:04:05|5\n2|0\n2\n", rows);
    }

    [Fact]
    public async Task A_site_at_the_root_of_a_chrooted_ftp_account_is_walked_and_verified()
    {
        File.WriteAllText(Path.Combine(ftp.RootFolder, "index.php"), "<?php echo 'root';");
        using var connections = new Transport.Connections();
        var profile = connections.WithPassword(ftp.Profile(tls: false), ftp.Password);
        // RootPath "/" is the top of the chrooted FTP account, where index.php was written.
        var site = new Site { ConnectionId = profile.Id, Name = "root.test", RootPath = "/" };
        var plan = BackupPlanner.PlanAccount(profile, [site], Path.Combine(hosts.Folder, "ftp-root"), EngineHosts.Today, PlanOptions.OneSite(offsite: false));

        var state = await EngineHosts.RunAsync(plan, connections.Factory);

        Assert.Equal(ItemStatus.Verified, state.Find(BackupPlanner.SiteId(site))!.Status);
    }

    [Fact]
    public async Task A_refused_login_ends_the_run_without_a_retry()
    {
        var account = await hosts.AccountAsync("refused");
        var key = Path.Combine(hosts.Folder, "refused", "stranger");
        // A fresh key the server has never seen, with an empty passphrase, so the login is refused
        // outright.
        await ServerProcess.RunAsync("ssh-keygen", ["-q", "-t", "ed25519", "-N", "", "-f", key]);
        var profile = account.Profile with { PrivateKeyPath = key };
        var connections = new CountingConnections(hosts.Connections());
        var plan = BackupPlanner.PlanAccount(profile, [account.Site], account.BackupRoot, EngineHosts.Today);

        var state = await EngineHosts.RunAsync(plan, connections, RetryPolicy.Default);

        // Even under the default retry policy, a refused login gives no reconnect and exactly one
        // exec open, yet the verify report is still written.
        Assert.Equal((RunStatus.Failed, RunFailure.LoginRejected, 0, 1), (state.Status, state.Failure, state.Reconnects, connections.ExecOpens));
        Assert.True(File.Exists(Path.Combine(plan.RunFolder, OutputLayout.VerifyReportFile)));
    }

    [Fact]
    public async Task A_dropped_connection_is_reopened_and_the_run_completes()
    {
        var account = await hosts.AccountAsync("dropped");
        // The proxy sits between client and SSH host so the test can cut every open connection.
        using var proxy = new TcpProxy(hosts.Ssh.Port);
        var profile = account.Profile with { Port = proxy.Port };
        var plan = BackupPlanner.PlanAccount(profile, [account.Site], account.BackupRoot, EngineHosts.Today, PlanOptions.OneSite(offsite: false));
        var dropped = 0;

        var state = await EngineHosts.RunAsync(plan, hosts.Connections(), RetryPolicy.Fast, s =>
        {
            // The first time the site's files start, the network goes away under them.
            if (s.Find(BackupPlanner.SiteId(account.Site))?.Status == ItemStatus.Running && Interlocked.Exchange(ref dropped, 1) == 0)
                proxy.DropAll();
        });

        // Exactly one reconnect, after which every item with output still verifies.
        Assert.Equal((RunStatus.Completed, 1), (state.Status, state.Reconnects));
        Assert.All(state.Items.Where(i => i.OutputPath.Length > 0), i => Assert.Equal(ItemStatus.Verified, i.Status));
    }

    [Fact]
    public async Task Discovery_finds_the_sites_under_domains_and_their_databases_keeping_what_was_known()
    {
        var account = await hosts.AccountAsync("found");
        // A domain folder with no public_html, which discovery should list with a note and no doc
        // root.
        Directory.CreateDirectory(Path.Combine(account.Home, "domains", "bare.test"));
        // Disabling the known site checks that discovery keeps its id and its Enabled flag instead
        // of replacing them.
        var known = account.Site with { Enabled = false };
        await using var fileSystem = await hosts.Connections().OpenFileSystemAsync(account.Profile);
        await using var exec = await hosts.Connections().OpenExecAsync(account.Profile);

        var result = await new SiteDiscovery(NullLogger<SiteDiscovery>.Instance)
            .DiscoverAsync(account.Profile, fileSystem, exec, [known], CancellationToken.None);

        Assert.Equal(["bare.test", "site.test"], result.Sites.Select(s => s.Name));
        Assert.Equal((null, SiteSource.Detected), (result.Sites[0].DocRoot, result.Sites[0].Source));
        var site = result.Sites[1];
        Assert.Equal((known.Id, false, "public_html"), (site.Id, site.Enabled, site.DocRoot));
        var database = Assert.Single(site.Databases);
        // The database keeps the known id, and its table count is refreshed from the server.
        Assert.Equal((known.Databases[0].Id, account.Database, 2), (database.Id, database.DatabaseName, database.LastTableCount));
        Assert.Equal("2 websites and 1 database found.", result.Headline);
        Assert.Contains(result.Notes, n => n.StartsWith("bare.test: no public_html"));
    }
}
