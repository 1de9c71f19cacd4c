using CalvaNix.Core.Model;

namespace CalvaNix.Engine.Verify;

// Checks a backup against the server's own file count. It parses the archive's
// headers only; extraction is pull's job. Deliberately free of SSH and SQL.
public static class ArchiveVerifier
{
    // 5 files covers a log created while pull ran: +/-1 or +/-2. 50 covers a FULL
    // backup where the file count crept past the pull. A larger gap is failure.
    public const int SiteTolerance = 5;
    public const int RootTolerance = 50;

    public static VerificationResult VerifyTar(string path, int? expectedFiles, int tolerance) {
        if (!File.Exists(path))
            return new(VerificationStatus.Missing, "file missing");

        long files, entries;
        try {
            using var raw = File.OpenRead(path);
            // Tars are usually gzipped, sometimes plain. Sniff instead of guessing.
            int b0 = raw.ReadByte(), b1 = raw.ReadByte();
            // The two-byte sniff advanced the stream, so rewind before either reader sees it; the
            // gzip header would otherwise be misread.
            raw.Position = 0;
            using Stream tar = b0 == 0x1F && b1 == 0x8B
                ? new System.IO.Compression.GZipStream(raw, System.IO.Compression.CompressionMode.Decompress)
                : raw;
            var counts = TarWalker.Count(tar);
            files = counts.RegularFiles;
            entries = counts.Entries;
        }
        catch (EndOfStreamException e) {
            // Read problems are reported as Problem rather than Missing, since the file exists and
            // only its contents are bad.
            return new(VerificationStatus.Problem, "archive truncated: " + e.Message, expectedFiles);
        }
        catch (InvalidDataException e) {
            return new(VerificationStatus.Problem, "archive damaged: " + e.Message, expectedFiles);
        }
        catch (IOException e) {
            return new(VerificationStatus.Problem, "could not read: " + e.Message, expectedFiles);
        }

        // Without a server count nothing can be compared, so a readable archive is tolerated
        // rather than failed.
        if (expectedFiles == null)
            return new(VerificationStatus.OkApprox, $"{files} files in {entries} entries; server count unavailable", Actual: files);

        // Absolute difference, so extra files and missing files count alike: 103 against 100 is
        // off by 3, tolerated at SiteTolerance.
        long diff = Math.Abs(files - expectedFiles.Value);
        if (diff == 0)
            return new(VerificationStatus.Ok, $"files {files}/{expectedFiles}", expectedFiles, files);
        if (diff > tolerance)
            return new(VerificationStatus.Problem, $"files {files}/{expectedFiles} (off by {diff})", expectedFiles, files);
        return new(VerificationStatus.OkApprox, $"files {files}/{expectedFiles} (within {tolerance})", expectedFiles, files);
    }

    // manifest.txt is "<bytes>\t<rel>" per file, plus "total <n> <bytes>".
    public static VerificationResult VerifyTree(string localRoot, string manifestPath) {
        if (!File.Exists(manifestPath))
            return new(VerificationStatus.Missing, "manifest missing");

        int listed = 0;
        var missing = new List<string>();
        var wrongSize = new List<string>();
        int? expected = null;

        // The listing is the server's ground truth, so checking each name against
        // disk proves every listed file landed.
        foreach (var line in File.ReadLines(manifestPath, System.Text.Encoding.UTF8)) {
            if (line.StartsWith("total ", StringComparison.Ordinal)) {
                // How many paths the server listed, not how many are on disk.
                var p = line.Split(' ');
                // A malformed total leaves expected null, which fails the check below just as a
                // missing total line would.
                expected = p.Length > 1 && int.TryParse(p[1], out int t) ? t : null;
                continue;
            }
            int tab = line.IndexOf('\t');
            // Lines without a tab, with a tab first, or with a non-numeric size are skipped and
            // not counted as listed.
            if (tab <= 0 || !long.TryParse(line[..tab], out long bytes)) continue;
            listed++;
            string rel = line[(tab + 1)..];
            // Manifest paths are the server's, with forward slashes; the pull stored each under
            // its mirror name.
            string dest = CalvaNix.Engine.Pull.MirrorPaths.ToLocal(localRoot, rel);
            if (!File.Exists(dest)) missing.Add(rel);
            else if (new FileInfo(dest).Length != bytes) wrongSize.Add(rel);
        }

        if (expected == null)
            return new(VerificationStatus.Problem,
                $"manifest has no total line (pull cut short); {listed} files listed", Actual: listed);

        // Ok needs every listed file present at its listed size and the listed count to match the
        // total line exactly; no tolerance applies to trees.
        if (missing.Count == 0 && wrongSize.Count == 0 && listed == expected)
            return new(VerificationStatus.Ok, $"files {listed}/{expected}", expected, listed);

        var detail = string.Join("; ", new[] {
            missing.Count > 0 ? $"{missing.Count} missing" : null,
            wrongSize.Count > 0 ? $"{wrongSize.Count} wrong size" : null,
            listed != expected ? $"listed {listed}, total {expected}" : null
        }.Where(s => s != null));
        return new(VerificationStatus.Problem, $"files {listed}/{expected}: {detail}",
            expected, listed);
    }
}
