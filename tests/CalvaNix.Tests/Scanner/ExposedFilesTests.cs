/*
 * Integration tests of the leftover scanner against live Apache and sshd fixtures. They cover
 * classifying a local mirror's leftovers by fetching them over HTTP, and the backup stage that
 * writes scan reports. They also cover the HTTP probe's no-answer cases, the .htaccess block rule
 * with its verification and rollback, and deleting leftovers over SFTP. Lay writes a test's files,
 * and the constructor routes the test domain to the Apache fixture through an environment
 * variable.
 */
using System.Net.Sockets;
using System.Text;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Engine.Jobs;
using CalvaNix.Scanner.Check;
using CalvaNix.Scanner.Find;
using CalvaNix.Scanner.Fix;
using CalvaNix.Scanner.Stage;
using CalvaNix.Tests.Engine;
using CalvaNix.Tests.Hosts;
using CalvaNix.Transport.Abstractions;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvaNix.Tests.Scanner;

/// <summary>
/// The site shop.test is Apache's document root, reached through CALVANIX_SCAN_HOSTS and written over SFTP; its
/// mirror is a local folder. Tests of one class run one at a time, so each lays out the document root afresh.
/// </summary>
public sealed class ExposedFilesTests : IClassFixture<ApacheHost>, IClassFixture<SshHost>, IDisposable
{
    private const string Domain = "shop.test";
    private readonly ApacheHost _apache;
    private readonly SshHost _ssh;
    /// <summary>
    /// A fresh temp folder per test instance; Dispose deletes it recursively, mirror, run folders
    /// and settings included.
    /// </summary>
    private readonly string _work = ServerProcess.TempFolder("scanner");
    /// <summary>
    /// Owns the transport factory used for SFTP and the backup runner; it is disposed before the
    /// work folder is deleted.
    /// </summary>
    private readonly Transport.Connections _connections = new();

    public ExposedFilesTests(ApacheHost apache, SshHost ssh)
    {
        (_apache, _ssh) = (apache, ssh);
        // The value has the form "shop.test=host:port", so URLs built for the domain reach the
        // loopback Apache, as the Url assertion in the first test shows; the variable is
        // process-wide.
        Environment.SetEnvironmentVariable(UrlMapper.HostOverrideVariable, $"{Domain}={apache.Host}:{apache.Port}");
        // Folders are deleted recursively and files one at a time, leaving an empty document root.
        foreach (var entry in new DirectoryInfo(apache.DocumentRoot).EnumerateFileSystemInfos())
        {
            if (entry is DirectoryInfo d) d.Delete(true); else entry.Delete();
        }
    }

    public void Dispose()
    {
        _connections.Dispose();
        Directory.Delete(_work, true);
    }

    /// <summary>
    /// Nothing creates this folder up front; Lay creates it when it writes the first file's parent
    /// directory.
    /// </summary>
    private string Mirror => Path.Combine(_work, "mirror");

    /// <summary>
    /// Each call builds a new scanner whose probe factory hands out an HttpProbe with a 5-second
    /// limit.
    /// </summary>
    private static ExposedScanner Scanner() =>
        new(() => new HttpProbe(TimeSpan.FromSeconds(5)), NullLogger<ExposedScanner>.Instance);

    /// <summary>Writes each file into the mirror, and into the document root too when it is served.</summary>
    private void Lay(params (string Path, string Text, bool Served)[] files)
    {
        foreach (var (path, text, served) in files)
        {
            // Served files go to the mirror and the document root; unserved ones go only to the
            // mirror, so the scanner sees them locally while Apache has nothing at that path.
            foreach (var root in served ? [Mirror, _apache.DocumentRoot] : new[] { Mirror })
            {
                var full = Path.Combine(root, path);
                // Relative paths may hold folders such as "shop/", so parent directories are
                // created before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                File.WriteAllText(full, text);
            }
        }
    }

    /// <summary>
    /// Uses the fixture's default profile, which logs in with a key as the current user and so can
    /// write the document root.
    /// </summary>
    private Task<IFileSystem> OpenSftpAsync() => _connections.Factory.OpenFileSystemAsync(_ssh.Profile());

    [Fact]
    public async Task ScanChecksEachLeftoverOfTheMirrorOverHttp()
    {
        // Expected trace: index.html is no leftover, served db.sql is Reachable 200, and unserved
        // old/site.zip is NotFound 404. Under shop/, the .htaccess rewrites missing files to
        // index.html, so unserved gone.bak gets 200 with the catch-all page and counts as
        // SoftNotFound. Served kept.bak stays Reachable, and vendor/x.sql sits in a skipped folder
        // and is not listed.
        Lay(("index.html", "home", true), ("db.sql", "dump", true), ("old/site.zip", "zip", false),
            ("shop/.htaccess", "RewriteEngine On\nRewriteCond %{REQUEST_FILENAME} !-f\nRewriteRule . index.html [L]\n", true),
            ("shop/index.html", "catch-all page", true), ("shop/gone.bak", "was here", false),
            ("shop/kept.bak", "still here", true), ("vendor/x.sql", "skipped", true));
        // A symlink named like a leftover; the expected list leaves it out, so the scan does not
        // report it.
        File.CreateSymbolicLink(Path.Combine(Mirror, "link.sql"), Path.Combine(Mirror, "db.sql"));

        var target = new ScanTarget(Guid.NewGuid(), Domain, Mirror, Domain);
        var files = await Scanner().ScanAsync(target, checkOverHttp: true);

        // The expected list is in path order, and only leftover names appear.
        Assert.Equal(
            ["db.sql Reachable 200", "old/site.zip NotFound 404", "shop/gone.bak SoftNotFound 200", "shop/kept.bak Reachable 200"],
            files.Select(f => $"{f.RelativePath} {f.Verdict} {f.HttpStatus}"));
        // The recorded URL names Apache's host and port instead of the domain, showing the host
        // override was used.
        Assert.Equal($"http://{_apache.Host}:{_apache.Port}/db.sql", files[0].Url);

        // With no domain there is nothing to request, so every file stays Unchecked with no URL.
        var off = await Scanner().ScanAsync(target with { Domain = null }, checkOverHttp: true);
        Assert.All(off, f => Assert.True(f is { Verdict: ExposedVerdict.Unchecked, Url: null }));
    }

    [Fact]
    public async Task BackupWithTheScanStageWritesTheReportsIntoTheRunFolder()
    {
        Lay(("index.html", "home", true), ("db.sql", "dump", true));
        // The capabilities are set by hand: SFTP, exec, and tar plus gzip.
        var profile = _ssh.Profile() with { Capabilities = new CapabilitySet { Sftp = true, Exec = true, Tools = ["tar", "gzip"] } };
        var site = new Site { ConnectionId = profile.Id, Name = Domain, RootPath = _apache.DocumentRoot };
        // Scan: true adds the exposed-scan item, found later by BackupPlanner.ExposedScanId;
        // IncludeHome false leaves the home folder out.
        var plan = BackupPlanner.PlanAccount(profile, [site], Path.Combine(_work, "backups"), DateOnly.FromDateTime(DateTime.Now),
            new PlanOptions(IncludeHome: false, Scan: true));
        var stage = new ExposedScanStage(Scanner(), new SettingsStore(Path.Combine(_work, "settings.json")), NullLogger<ExposedScanStage>.Instance);

        using var run = BackupRun.Open(plan, allowResume: false);
        var state = await EngineHosts.Runner(_connections.Factory, stages: [stage]).RunAsync(plan, run, 1, CancellationToken.None);

        // One reachable leftover, db.sql, gives the scan item a Warning status.
        Assert.Equal(ItemStatus.Warning, state.Find(BackupPlanner.ExposedScanId)!.Status);
        var report = ExposedScanStage.Load(plan.RunFolder)!;
        // Only db.sql is listed, because index.html is no leftover, and the report's Reachable
        // count is 1.
        Assert.Equal(("db.sql", ExposedVerdict.Reachable, 1), (report.Files.Single().RelativePath, report.Files[0].Verdict, report.Reachable));
        // Besides the report Load reads, a text report named ReportFile is written into the run
        // folder.
        Assert.Contains("db.sql", File.ReadAllText(Path.Combine(plan.RunFolder, ExposedScanStage.ReportFile)));
    }

    [Fact]
    public async Task ProbeAnswersNoAnswerForARefusedOrSilentServer()
    {
        // A started listener that never accepts still completes the TCP handshake through its
        // backlog, so the HTTP request waits unanswered until the 1-second limit.
        using var silent = new TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        using var probe = new HttpProbe(TimeSpan.FromSeconds(1));
        // Points at a port meant to have no listener, so the connection is refused.
        var refused = await probe.ProbeAsync(new Uri($"http://127.0.0.1:{Ports.Free()}/"));
        var timedOut = await probe.ProbeAsync(new Uri($"http://127.0.0.1:{((System.Net.IPEndPoint)silent.LocalEndpoint).Port}/"));
        Assert.False(refused.Answered || timedOut.Answered);
        Assert.Contains("within 1 s", timedOut.Detail);
        // An already-cancelled token makes the probe throw an OperationCanceledException or a
        // subclass instead of returning an answer.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => probe.ProbeAsync(_apache.BaseUri, new CancellationToken(true)));
    }

    [Fact]
    public async Task BlockRuleBlocksTheReachableFilesKeepsTheHomepageAndRollsBack()
    {
        // The owner's rules, which must survive in three places: the run's local copy, the dated
        // retired copy, and the document root after rollback.
        const string original = "# the owner's rules\nOptions -Indexes\n";
        Lay(("index.html", "home", true), (".htaccess", original, true), ("db.sql", "dump", true),
            ("backup.zip", "zip", true), ("Dump.SQL.GZ", "gz", true), ("old/www.tar.gz", "tar", true));
        // All five leftovers answer before the rule is applied; this list is what the rechecks and
        // the rollback check fetch again.
        var reachable = await Scanner().ScanAsync(new ScanTarget(Guid.NewGuid(), Domain, Mirror, Domain), true);
        Assert.All(reachable, f => Assert.True(f.IsReachable, f.RelativePath));

        using var probe = new HttpProbe(TimeSpan.FromSeconds(5));
        await using var fs = await OpenSftpAsync();
        // The homepage status before the rule, kept so verification can compare before and after.
        var before = await BlockRuleVerifier.HomepageStatusAsync(probe, Domain);
        var run = Path.Combine(_work, "run");
        // Writes the rule over SFTP into the document root. It keeps the original as a local copy
        // in the run folder. It also files a retired copy under _work in RetiredFolderName, inside
        // a folder named for the given day, as "<domain>.htaccess".
        var outcome = await BlockRuleWriter.ApplyAsync(fs, _apache.DocumentRoot, Domain, run, _work, new DateOnly(2025, 3, 9));
        // Combines the rechecks of every formerly reachable file with the homepage status before
        // and after the rule.
        var verification = new BlockRuleVerification(await BlockRuleVerifier.RecheckAsync(probe, reachable), before,
            await BlockRuleVerifier.HomepageStatusAsync(probe, Domain));

        // If verification fails, the message lists each recheck's path and status.
        Assert.True(verification.Passed, string.Join(", ", verification.Rechecks.Select(r => $"{r.File.RelativePath} {r.Status}")));
        // The rule blocks only leftovers, so the homepage still answers 200.
        Assert.Equal(200, verification.HomepageAfter);
        Assert.Equal(original, File.ReadAllText(outcome.LocalCopy!));
        Assert.Equal(original, File.ReadAllText(Path.Combine(_work, BlockRuleWriter.RetiredFolderName, "2025-03-09", "shop.test.htaccess")));

        // After rollback, the document root holds the original text again and every file answers
        // 200 again.
        await BlockRuleWriter.RollbackAsync(fs, outcome);
        Assert.Equal(original, File.ReadAllText(Path.Combine(_apache.DocumentRoot, ".htaccess")));
        Assert.All(await BlockRuleVerifier.RecheckAsync(probe, reachable), r => Assert.Equal(200, r.Status));
    }

    [Fact]
    public async Task RollbackPutsBackTheBytesOfAnHtaccessThatIsNotUtf8()
    {
        // The accented letters in Latin-1 are not valid UTF-8, so any decode and re-encode would
        // change these bytes; comparing raw bytes shows rollback restores them exactly.
        var original = Encoding.Latin1.GetBytes("# règles du propriétaire\nOptions -Indexes\n");
        var htaccess = Path.Combine(_apache.DocumentRoot, ".htaccess");
        File.WriteAllBytes(htaccess, original);
        await using var fs = await OpenSftpAsync();

        // Passes null where the other block-rule test passes the folder for retired copies.
        var outcome = await BlockRuleWriter.ApplyAsync(fs, _apache.DocumentRoot, Domain, Path.Combine(_work, "run"), null, new DateOnly(2025, 3, 9));
        await BlockRuleWriter.RollbackAsync(fs, outcome);

        Assert.Equal(original, File.ReadAllBytes(htaccess));
    }

    [Fact]
    public async Task DeleteRemovesOnlyALeftoverTheMirrorHoldsACopyOf()
    {
        // Setup: db.sql exists on both sides, and old.bak stays only on the server because its
        // mirror copy is deleted next. dir.sql becomes a folder on the server but a file in the
        // mirror.
        Lay(("db.sql", "dump", true), ("old.bak", "old", true), ("dir.sql/a", "x", true));
        File.Delete(Path.Combine(Mirror, "old.bak"));
        Directory.Delete(Path.Combine(Mirror, "dir.sql"), true);
        File.WriteAllText(Path.Combine(Mirror, "dir.sql"), "a file in the mirror, a folder on the server");
        await using var fs = await OpenSftpAsync();

        // db.sql is deleted, old.bak is refused because the mirror holds no copy, and dir.sql is
        // refused because the server holds a folder where the mirror holds a file.
        var deleted = await LeftoverDeleter.DeleteAsync(fs, _apache.DocumentRoot, Mirror, "db.sql");
        var refused = await LeftoverDeleter.DeleteAsync(fs, _apache.DocumentRoot, Mirror, "old.bak");
        var folder = await LeftoverDeleter.DeleteAsync(fs, _apache.DocumentRoot, Mirror, "dir.sql");

        Assert.True(deleted.Deleted);
        Assert.False(File.Exists(Path.Combine(_apache.DocumentRoot, "db.sql")));
        Assert.False(refused.Deleted || folder.Deleted);
        Assert.True(File.Exists(Path.Combine(_apache.DocumentRoot, "old.bak")));
        Assert.True(Directory.Exists(Path.Combine(_apache.DocumentRoot, "dir.sql")));
    }
}
