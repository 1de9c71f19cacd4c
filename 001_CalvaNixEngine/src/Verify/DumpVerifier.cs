using System.IO.Compression;
using CalvaNix.Core.Model;

namespace CalvaNix.Engine.Verify;

/// <summary>
/// Structural checks on the dumps the engine produces. These never execute a dump; they only
/// read it. Reading a gzip stream to its end checks its CRC, which is what catches a truncated
/// or corrupt artifact; a read failure surfaces as Problem.
/// </summary>
public static class DumpVerifier
{
    /// <summary>
    /// Five-byte header that every pg_dump custom-format archive starts with.
    /// </summary>
    private static readonly byte[] PostgresMagic = "PGDMP"u8.ToArray();
    /// <summary>
    /// Sixteen-byte header, including its trailing NUL, at the start of every SQLite database file.
    /// </summary>
    private static readonly byte[] SqliteMagic = "SQLite format 3\0"u8.ToArray();

    // The dump names every table with CREATE TABLE and every view with a final view structure
    // comment. The completion marker is the truncation sentinel: a dump cut off mid-table has
    // no "-- Dump completed" line.
    public static VerificationResult VerifyMariaDbDump(string path, int? expectedCount)
    {
        if (!File.Exists(path))
            return new VerificationResult(VerificationStatus.Missing, "file missing", null, null);

        int tables = 0, views = 0;
        bool completed = false;
        try
        {
            using var reader = OpenText(path);
            for (string? line; (line = reader.ReadLine()) != null;)
            {
                // Matches only at line start and is case-sensitive. The else-if chain counts each
                // line at most once.
                if (line.StartsWith("CREATE TABLE", StringComparison.Ordinal)) tables++;
                else if (line.StartsWith("-- Final view structure for view", StringComparison.Ordinal)) views++;
                else if (line.StartsWith("-- Dump completed", StringComparison.Ordinal)) completed = true;
            }
        }
        catch (InvalidDataException e)
        {
            // The counts reported here are partial, covering only what was read before the
            // failure.
            return new VerificationResult(VerificationStatus.Problem,
                "gzip stream damaged or truncated: " + e.Message, expectedCount, tables + views);
        }
        catch (IOException e)
        {
            return new VerificationResult(VerificationStatus.Problem,
                "could not read: " + e.Message, expectedCount, tables + views);
        }

        int found = tables + views;
        // For example, 12 tables and 3 views give "tables 12 + views 3 = 15", and 12 tables with
        // no views give "tables 12".
        string shape = views == 0 ? $"tables {found}" : $"tables {tables} + views {views} = {found}";

        // Completion is checked before the count, so a cut-short dump is Problem even when its
        // counts happen to match.
        if (!completed)
            return new VerificationResult(VerificationStatus.Problem,
                $"{shape}; no '-- Dump completed' marker (dump cut short)", expectedCount, found);
        // Without a server count the best verdict is OkApprox, never Ok.
        if (expectedCount == null)
            return new VerificationResult(VerificationStatus.OkApprox, $"{shape}; completed; server count unavailable",
                null, found);
        if (found != expectedCount)
            return new VerificationResult(VerificationStatus.Problem,
                $"{shape}, server has {expectedCount}; completed", expectedCount, found);
        return new VerificationResult(VerificationStatus.Ok, $"{shape}/{expectedCount}; completed",
            expectedCount, found);
    }

    // Enough to know pg_dump wrote a custom-format file, not a plain SQL script — pg_restore
    // rejects the latter, and finding out at restore time is finding out too late.
    public static VerificationResult VerifyPostgresCustom(string path, int? expectedTables)
    {
        if (!File.Exists(path))
            return new VerificationResult(VerificationStatus.Missing, "file missing", null, null);

        // The size only appears in the message. An empty file fails the magic check below.
        long size = new FileInfo(path).Length;
        if (!StartsWith(path, PostgresMagic))
            return new VerificationResult(VerificationStatus.Problem,
                "not a pg_dump custom-format file", expectedTables, null);

        // Empty when the server gave no table count, so the message just ends after the size.
        string serverNote = expectedTables == null ? "" : $"; server reports {expectedTables} tables";
        return new VerificationResult(VerificationStatus.Ok,
            $"pg_dump custom format, {size:N0} bytes{serverNote}", expectedTables, null);
    }

    // A plain or gzipped text dump with no table count worth checking; what it does offer is a
    // marker that must appear somewhere in it.
    public static VerificationResult VerifyTextDump(string path, string requiredMarker)
    {
        if (!File.Exists(path))
            return new VerificationResult(VerificationStatus.Missing, "file missing", null, null);

        try
        {
            using var reader = OpenText(path);
            bool found = false;
            long lines = 0;
            for (string? line; (line = reader.ReadLine()) != null; lines++)
            {
                // The loop keeps reading after a match so the line total is complete and a gzip
                // stream is read to its end, where its CRC is checked.
                found |= line.Contains(requiredMarker, StringComparison.Ordinal);
            }
            return found
                ? new VerificationResult(VerificationStatus.Ok,
                    $"{lines} lines; contains '{requiredMarker}'", null, null)
                : new VerificationResult(VerificationStatus.Problem,
                    $"{lines} lines; '{requiredMarker}' not found", null, null);
        }
        catch (InvalidDataException e)
        {
            return new VerificationResult(VerificationStatus.Problem,
                "gzip stream damaged or truncated: " + e.Message, null, null);
        }
        catch (IOException e)
        {
            return new VerificationResult(VerificationStatus.Problem,
                "could not read: " + e.Message, null, null);
        }
    }

    // Ordinal order keeps the list of bad files in the verdict stable.
    public static VerificationResult VerifySqliteFolder(string folder, int expectedFiles)
    {
        if (!Directory.Exists(folder))
            return new VerificationResult(VerificationStatus.Missing, "folder missing", null, null);

        int files = 0;
        var bad = new List<string>();
        foreach (string path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                     .OrderBy(f => f, StringComparer.Ordinal))
        {
            // .bugout-part files are unfinished writes, not snapshots.
            if (path.EndsWith(".bugout-part", StringComparison.Ordinal)) continue;
            // .bugout- prefixed files are staging leftovers, not snapshots.
            if (Path.GetFileName(path).StartsWith(".bugout-", StringComparison.Ordinal)) continue;
            // Only files past the two skips count toward expectedFiles, including ones that turn
            // out not to be SQLite.
            files++;
            var header = new byte[SqliteMagic.Length];
            try
            {
                using var fs = File.OpenRead(path);
                // A file shorter than the magic, or with a different header, is listed as bad
                // rather than failing the run.
                if (fs.Read(header, 0, header.Length) < header.Length
                    || !header.AsSpan().SequenceEqual(SqliteMagic))
                    bad.Add(Path.GetFileName(path));
            }
            catch (IOException e)
            {
                // The first unreadable file ends the scan, and the count covers only files reached
                // so far.
                return new VerificationResult(VerificationStatus.Problem,
                    "could not read " + Path.GetFileName(path) + ": " + e.Message, expectedFiles, files);
            }
        }

        // Bad headers outrank a count mismatch, so the verdict names the offending files first.
        if (bad.Count > 0)
            return new VerificationResult(VerificationStatus.Problem,
                "not SQLite: " + string.Join(", ", bad), expectedFiles, files);
        if (files != expectedFiles)
            return new VerificationResult(VerificationStatus.Problem,
                $"{files}/{expectedFiles} SQLite files", expectedFiles, files);
        return new VerificationResult(VerificationStatus.Ok,
            $"{files}/{expectedFiles} SQLite files", expectedFiles, files);
    }

    /// <summary>
    /// Gzipped tar of SQLite snapshots. Each regular entry must start with the SQLite magic, and
    /// their number must equal expectedFiles.
    /// </summary>
    public static VerificationResult VerifySqliteBundle(string path, int expectedFiles)
    {
        if (!File.Exists(path))
            return new VerificationResult(VerificationStatus.Missing, "file missing", null, null);

        int files = 0;
        var bad = new List<string>();
        try
        {
            using var fs = File.OpenRead(path);
            using var gz = new GZipStream(fs, CompressionMode.Decompress);
            TarWalker.Walk(gz, (entry, read) =>
            {
                // Links, directories and device nodes are neither counted nor checked against the
                // magic.
                if (!entry.IsRegularFile) return;
                // Counted before the header check, so a non-SQLite entry still counts toward the
                // file total.
                files++;

                var header = new byte[SqliteMagic.Length];
                int got = 0;
                // A read callback may return fewer bytes than asked, so keep reading until the
                // header is full or the entry yields 0. An entry shorter than the 16-byte SQLite
                // magic ends up in the bad list.
                while (got < header.Length)
                {
                    var chunk = new byte[header.Length - got];
                    int n = read(chunk);
                    if (n == 0) break;
                    Array.Copy(chunk, 0, header, got, n);
                    got += n;
                }
                if (got < header.Length || !header.AsSpan().SequenceEqual(SqliteMagic))
                    bad.Add(entry.Name);
            });
        }
        catch (EndOfStreamException e)
        {
            // EndOfStreamException derives from IOException, so this catch must stay ahead of the
            // IOException one or truncation would be reported as a read failure.
            return new VerificationResult(VerificationStatus.Problem,
                "archive truncated: " + e.Message, expectedFiles, files);
        }
        catch (InvalidDataException e)
        {
            return new VerificationResult(VerificationStatus.Problem,
                "archive damaged: " + e.Message, expectedFiles, files);
        }
        catch (IOException e)
        {
            return new VerificationResult(VerificationStatus.Problem,
                "could not read: " + e.Message, expectedFiles, files);
        }

        if (bad.Count > 0)
            return new VerificationResult(VerificationStatus.Problem,
                "not SQLite: " + string.Join(", ", bad), expectedFiles, files);
        if (files != expectedFiles)
            return new VerificationResult(VerificationStatus.Problem,
                $"{files}/{expectedFiles} SQLite files", expectedFiles, files);
        return new VerificationResult(VerificationStatus.Ok,
            $"{files}/{expectedFiles} SQLite files", expectedFiles, files);
    }

    // Plain text only; unlike VerifyTextDump this never unpacks gzip.
    public static VerificationResult VerifyText(string path, string requiredMarker)
    {
        if (!File.Exists(path))
            return new VerificationResult(VerificationStatus.Missing, "file missing", null, null);

        try
        {
            // Bytes are decoded as UTF-8 whatever they are, so a gzipped file here will usually
            // lack the marker and give Problem.
            using var reader = new StreamReader(path, System.Text.Encoding.UTF8);
            bool found = false;
            long lines = 0;
            for (string? line; (line = reader.ReadLine()) != null; lines++)
                found |= line.Contains(requiredMarker, StringComparison.Ordinal);
            return found
                ? new VerificationResult(VerificationStatus.Ok, $"{lines} lines", null, null)
                : new VerificationResult(VerificationStatus.Problem,
                    $"{lines} lines; '{requiredMarker}' not found", null, null);
        }
        catch (IOException e)
        {
            return new VerificationResult(VerificationStatus.Problem,
                "could not read: " + e.Message, null, null);
        }
    }

    private static bool StartsWith(string path, byte[] magic)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var header = new byte[magic.Length];
            // With throwOnEndOfStream false, a file shorter than the 5-byte magic returns a short
            // count instead of throwing, and is reported as not custom format.
            return fs.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length
                && header.AsSpan().SequenceEqual(magic);
        }
        catch (IOException)
        {
            // An unreadable file gives Problem "not a pg_dump custom-format file", not Missing.
            return false;
        }
    }

    // Decompresses transparently when the file starts with the gzip magic bytes; the file
    // extension is not relied on.
    internal static StreamReader OpenText(string path)
    {
        var fs = File.OpenRead(path);
        int b1 = fs.ReadByte(), b2 = fs.ReadByte();
        // Rewind after sniffing two bytes so the reader or GZipStream sees the file from its first
        // byte. Without it the gzip header would be skipped and decompression would fail. A file
        // of zero or one byte gets -1 from ReadByte and is read as plain text.
        fs.Position = 0;
        // 0x1F 0x8B are the two gzip magic bytes.
        if (b1 != 0x1F || b2 != 0x8B)
            return new StreamReader(fs, System.Text.Encoding.UTF8);
        return new StreamReader(
            new GZipStream(fs, CompressionMode.Decompress),
            System.Text.Encoding.UTF8);
    }
}
