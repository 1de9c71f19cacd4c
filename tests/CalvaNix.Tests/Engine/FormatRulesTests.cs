/*
 * Checks the verdicts and parsers that judge staged copies against small files built in a per-test
 * temp folder, without contacting any server. It covers dump, archive and walked-tree
 * verification, tar extraction, listing manifests, database config parsing and discovery schema
 * lines. Each test writes its input, calls one static engine method and compares the status or
 * values it returns.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using CalvaNix.Core.Model;
using CalvaNix.Engine.Discovery;
using CalvaNix.Engine.Dump;
using CalvaNix.Engine.Pull;
using CalvaNix.Engine.Verify;

namespace CalvaNix.Tests.Engine;

/// <summary>The verdicts on what lands in staging, and the file formats the pulls and dumps read.</summary>
public sealed class FormatRulesTests : IDisposable
{
    /// <summary>
    /// Two CREATE TABLE lines and one final view marker make three objects, so a count of 3 passes
    /// and 2 fails below.
    /// </summary>
    private const string MariaDbDump = "CREATE TABLE `a` (\nCREATE TABLE `b` (\n-- Final view structure for view `v`\n-- Dump completed on 2024-01-01\n";
    private readonly string _dir = Directory.CreateTempSubdirectory("calvanix-formats-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// A null expected count means the server gave none, so a dump that otherwise looks right earns
    /// OkApprox instead of Ok. The cut-off one-table dump fails although its count matches. The
    /// globals dump passes only when the cluster-dump completion line is present.
    /// </summary>
    [Theory]
    [InlineData("mariadb", MariaDbDump, 3, VerificationStatus.Ok)]
    [InlineData("mariadb", MariaDbDump, 2, VerificationStatus.Problem)]
    [InlineData("mariadb", MariaDbDump, null, VerificationStatus.OkApprox)]
    [InlineData("mariadb", "CREATE TABLE `a` (\nINSERT INTO `a` VALUES (1", 1, VerificationStatus.Problem)]
    [InlineData("mariadb.gz", MariaDbDump, 3, VerificationStatus.Ok)]
    [InlineData("postgres", "PGDMP\u0001\u000e", 4, VerificationStatus.Ok)]
    [InlineData("postgres", "--\n-- PostgreSQL database dump\n", 4, VerificationStatus.Problem)]
    [InlineData("globals", "CREATE ROLE x;\n-- PostgreSQL database cluster dump complete\n", null, VerificationStatus.Ok)]
    [InlineData("globals", "CREATE ROLE x;\n", null, VerificationStatus.Problem)]
    public void Dumps_are_judged_by_their_shape_completion_and_the_servers_count(string kind, string text, int? expected, VerificationStatus status)
    {
        var path = Path.Combine(_dir, "dump");
        // A .gz kind writes the same text gzip-compressed and still falls to the MariaDB branch of
        // the switch, so the verifier must read compressed dumps.
        if (kind.EndsWith(".gz"))
        {
            // The using declaration closes the gzip stream, writing its trailer, at the end of
            // this block and before the verifier opens the file.
            using var gzip = new GZipStream(File.Create(path), CompressionLevel.Fastest);
            gzip.Write(Encoding.UTF8.GetBytes(text));
        }
        else File.WriteAllText(path, text);

        var verdict = kind switch
        {
            "postgres" => DumpVerifier.VerifyPostgresCustom(path, expected),
            "globals" => DumpVerifier.VerifyTextDump(path, "PostgreSQL database cluster dump complete"),
            _ => DumpVerifier.VerifyMariaDbDump(path, expected),
        };

        Assert.Equal(status, verdict.Status);
    }

    /// <summary>
    /// The archive holds three regular files, one directory and one symlink. A server count of 3
    /// matches exactly, 7 falls inside SiteTolerance and 9 outside it. With no count, the best
    /// verdict is OkApprox.
    /// </summary>
    [Theory]
    [InlineData(3, VerificationStatus.Ok)]
    [InlineData(7, VerificationStatus.OkApprox)]
    [InlineData(9, VerificationStatus.Problem)]
    [InlineData(null, VerificationStatus.OkApprox)]
    public void An_archive_is_counted_against_the_server_within_the_tolerance(int? serverFiles, VerificationStatus status)
    {
        var path = Path.Combine(_dir, "rootfs.tar");
        using (var tar = new TarWriter(File.Create(path), TarEntryFormat.Ustar, leaveOpen: false))
        {
            tar.WriteEntry(new UstarTarEntry(TarEntryType.Directory, "./etc/"));
            foreach (var name in new[] { "./etc/a", "./etc/b", "./etc/c" })
                tar.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream("x"u8.ToArray()) });
            tar.WriteEntry(new UstarTarEntry(TarEntryType.SymbolicLink, "./etc/l") { LinkName = "a" });
        }

        Assert.Equal(status, ArchiveVerifier.VerifyTar(path, serverFiles, ArchiveVerifier.SiteTolerance).Status);
    }

    [Fact]
    public void A_walked_tree_is_checked_file_by_file_under_the_names_it_was_saved_as()
    {
        var root = Directory.CreateDirectory(Path.Combine(_dir, "files")).FullName;
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        File.WriteAllText(Path.Combine(root, "a_b.txt"), "abc");
        File.WriteAllText(Path.Combine(root, "sub", ".env"), "k");
        var manifest = Path.Combine(_dir, "manifest");
        // Each line is a size, a tab and the path as the server named it. The saved file a_b.txt
        // must be matched to a:b.txt, so the check has to map names the way they were saved.
        File.WriteAllText(manifest, "3\ta:b.txt\n1\tsub/.env\ntotal 2 files\n");

        Assert.Equal(VerificationStatus.Ok, ArchiveVerifier.VerifyTree(root, manifest).Status);
        // Removing one listed file turns the same check into Problem.
        File.Delete(Path.Combine(root, "sub", ".env"));
        Assert.Equal(VerificationStatus.Problem, ArchiveVerifier.VerifyTree(root, manifest).Status);
    }

    [Fact]
    public void Extraction_keeps_every_entry_inside_the_root_and_writes_regular_files_only()
    {
        using var tar = new MemoryStream();
        using (var writer = new TarWriter(tar, TarEntryFormat.Ustar, leaveOpen: true))
        {
            writer.WriteEntry(new UstarTarEntry(TarEntryType.Directory, "./"));
            writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, "./site/index.php")
            {
                DataStream = new MemoryStream("hi"u8.ToArray()), ModificationTime = DateTimeOffset.FromUnixTimeSeconds(1_000_000_000),
            });
            // Parent-directory, absolute and mid-path escapes are written as plain files, so only
            // the path check can refuse them.
            foreach (var name in new[] { "../evil.txt", "/etc/abs.txt", "site/../../up.txt" })
                writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream("x"u8.ToArray()) });
            // A link pointing outside the root must not appear on disk; site ends up holding
            // index.php alone.
            writer.WriteEntry(new UstarTarEntry(TarEntryType.SymbolicLink, "./site/link") { LinkName = "/etc/passwd" });
        }
        tar.Position = 0;
        var root = Path.Combine(_dir, "out", "mirror");

        var result = TarExtractor.Extract(tar, root, null, CancellationToken.None);

        // Files counts only index.php. Skipped is 1 while three entries are refused, so the
        // refusals show up as warnings rather than in the skipped count.
        Assert.Equal((1, 1), (result.Files, result.Skipped));
        Assert.Equal(3, result.Warnings.Count(w => w.StartsWith("refused entry outside the root")));
        Assert.Equal(["index.php"], Directory.EnumerateFileSystemEntries(Path.Combine(root, "site")).Select(Path.GetFileName));
        // The entry's Unix modification time is carried onto the extracted file.
        Assert.Equal(new DateTime(2001, 9, 9, 1, 46, 40, DateTimeKind.Utc), File.GetLastWriteTimeUtc(Path.Combine(root, "site", "index.php")));
        // The root did not exist before extraction; afterwards it is the only thing in out, so
        // nothing was written beside it.
        Assert.Equal(["mirror"], Directory.EnumerateFileSystemEntries(Path.Combine(_dir, "out")).Select(Path.GetFileName));
    }

    /// <summary>
    /// The first listing is NUL-separated with a fractional time and a ../up entry. The second is
    /// newline-separated with a line that has no tabs. In each case one bad record is dropped with
    /// one warning, leaving two entries.
    /// </summary>
    [Theory]
    [InlineData("./a b\t5\t1700000000.75\0dir/c\t0\t1\0../up\t1\t1\0", 2)]
    [InlineData("./a b\t5\t1700000000\ndir/c\t0\t1\nno tabs here\n", 2)]
    public void A_listing_gives_each_file_its_relative_path_size_and_whole_second_time(string listing, int entries)
    {
        var manifest = Manifest.Parse(Encoding.UTF8.GetBytes(listing));

        Assert.Equal(entries, manifest.Entries.Count);
        // The leading ./ is stripped and 1700000000.75 is cut to 1700000000.
        Assert.Equal(new ManifestEntry("a b", 5, 1_700_000_000), manifest.Entries[0]);
        Assert.Single(manifest.Warnings);
    }

    /// <summary>
    /// The cases are: define() constants with spaced arguments, an escaped quote and host:port;
    /// double-quoted strings with a hex escape and an empty DB_PASS, where a missing host gives
    /// localhost; an array config whose server splits into localhost and a socket path; and object
    /// properties. A file without a password line parses to nothing.
    /// </summary>
    [Theory]
    [InlineData("define('DB_NAME', 'wp');\ndefine( 'DB_USER', 'u' );\ndefine('DB_PASSWORD', 'p\\'q');\ndefine('DB_HOST', 'db:3307');", "wp", "u", "p'q", "db", 3307, null)]
    [InlineData("define(\"DB_NAME\", \"w\\x41\");\ndefine(\"DB_USER\", \"u\");\ndefine(\"DB_PASS\", \"\");", "wA", "u", "", "localhost", null, null)]
    [InlineData("$config['db']['database'] = 'ci';\n$config['db']['user'] = 'u';\n$config['db']['password'] = 'p';\n$config['db']['server'] = 'localhost:/run/mysqld/mysqld.sock';", "ci", "u", "p", "localhost", null, "/run/mysqld/mysqld.sock")]
    [InlineData("$Ossn->database = 'o';\n$Ossn->user = 'u';\n$Ossn->password = 'p';\n$Ossn->host = '10.0.0.5';", "o", "u", "p", "10.0.0.5", null, null)]
    [InlineData("define('DB_NAME', 'wp');\ndefine('DB_USER', 'u');", null, null, null, null, null, null)]
    public void A_config_file_gives_the_database_login_it_names(string text, string? name, string? user, string? password, string? host, int? port, string? socket)
    {
        var parsed = DbConfigParser.TryParse(text, out var config);

        Assert.Equal(name is not null, parsed);
        if (parsed) Assert.Equal(new DbConfig(name!, user!, password!, host!, port, socket), config);
    }

    /// <summary>
    /// The count is the fourth tab field. A non-numeric field, a single field or a null line all
    /// yield null.
    /// </summary>
    [Theory]
    [InlineData("schema\tmariadb\twp\t12\t0.5", 12)]
    [InlineData("schema\tmariadb\twp\tmany\t0.5", null)]
    [InlineData("12", null)]
    [InlineData(null, null)]
    public void A_schema_line_gives_the_table_count_or_nothing(string? line, int? tables) =>
        Assert.Equal(tables, DiscoveryParsers.ParseSchemaLine(line)?.TableCount);
}
