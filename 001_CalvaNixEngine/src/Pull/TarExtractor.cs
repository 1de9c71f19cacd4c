using CalvaNix.Engine.Verify;

namespace CalvaNix.Engine.Pull;

/// <summary>Unpacks a ustar stream safely: every entry is re-keyed to a known relative name before being
/// joined under the root, and anything whose real path cannot be put back inside the root is refused.</summary>
/// <remarks>
/// Permissions are not restored. Files land with whatever mode the process creates them with. A site's
/// <c>.env</c> pulled this way is no longer owner-only and should be re-protected after a restore.
/// </remarks>
public static class TarExtractor
{
    /// <summary>
    /// One mebibyte (1024 * 1024 = 1,048,576 bytes), used both as the copy buffer and as the
    /// FileStream buffer for each partial.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    /// <summary>Mirrors the archive into <paramref name="root"/>. Every regular file is written under a
    /// <c>.bugout-part</c> partial and renamed onto its path, so an interrupted extraction never leaves a
    /// truncated file wearing a real name. <paramref name="mtimeFor"/> supplies the restored modification time
    /// as Unix seconds by archive-relative path. When it is null or returns null, the archived time is
    /// used.</summary>
    public static ExtractResult Extract(
        Stream tar,
        string root,
        Func<string, long?>? mtimeFor,
        CancellationToken cancellationToken)
    {
        // The root is made absolute once so every destination is joined under the same full path.
        string rootFull = Path.GetFullPath(root);
        Directory.CreateDirectory(rootFull);

        byte[] buffer = new byte[BufferSize];
        List<string> warnings = [];
        long files = 0, bytes = 0, directories = 0, skipped = 0, unsafePaths = 0;

        // The walker calls back once per entry, in archive order, and read drains the current
        // entry's data until it returns zero.
        TarWalker.Walk(tar, (entry, read) =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A null result means the name cannot be kept under the root; only such entries reach
            // the refusal branches below.
            string? relative = MirrorPaths.Normalize(entry.Name);

            // The archive's own root directory entry ("./") has nothing to create.
            if (relative is null && entry.IsDirectory && entry.Name.Trim('.', '/').Length == 0)
            {
                return;
            }
            if (relative is null)
            {
                // Only the first three refused names are listed, so a hostile archive cannot flood
                // the warnings; the total is added after the walk.
                if (++unsafePaths <= 3)
                {
                    warnings.Add($"refused entry outside the root: {entry.Name}");
                }
                return;
            }

            string destination = MirrorPaths.ToLocal(rootFull, relative);

            if (entry.IsDirectory)
            {
                Directory.CreateDirectory(destination);
                directories++;
                return;
            }
            // Symlinks, devices and other non-regular entries are counted and never written, so
            // nothing can point outside the root.
            if (!entry.IsRegularFile)
            {
                skipped++;
                return;
            }

            // A file may appear before its directory's own entry, so the parent is created here as
            // well.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Writing goes to the partial first; the real name is taken only after the data and
            // mtime are in place.
            string part = destination + ".bugout-part";
            using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize))
            {
                int bytesRead;
                while ((bytesRead = read(buffer)) > 0)
                {
                    output.Write(buffer, 0, bytesRead);
                    bytes += bytesRead;
                }
            }

            // An outside time wins when it is non-null; otherwise the archived mtime is used. It
            // is set before the move so the final file never carries the extraction time.
            SetMtime(part, mtimeFor?.Invoke(relative) is { } fromOutside ? fromOutside : entry.Mtime);

            // File.Move overwrites a file already at the destination.
            File.Move(part, destination, overwrite: true);
            files++;
        });

        if (skipped > 0)
        {
            warnings.Add($"{skipped} non-regular entr{(skipped == 1 ? "y" : "ies")} (symlinks, devices) skipped");
        }
        // Above three refusals, the per-entry list was cut off, so the full count is reported
        // once.
        if (unsafePaths > 3)
        {
            warnings.Add($"{unsafePaths} entries outside the root refused in all");
        }
        return new ExtractResult(files, bytes, directories, skipped, warnings);
    }

    /// <summary>
    /// Times are Unix seconds, e.g. 1,000,000,000 converts to a UTC DateTime before it is set.
    /// </summary>
    internal static void SetMtime(string path, long unixSeconds)
    {
        try
        {
            File.SetLastWriteTimeUtc(path, DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime);
        }
        catch (ArgumentOutOfRangeException)
        {
            // A time outside the representable range stays whatever it stands at.
        }
    }

    /// <summary>Removes partial files an interrupted extraction left behind.</summary>
    public static int DeletePartials(string root)
    {
        if (!Directory.Exists(root))
        {
            return 0;
        }
        int removed = 0;
        // Partials can sit at any depth, so the whole tree is searched.
        foreach (string part in Directory.EnumerateFiles(root, "*.bugout-part", SearchOption.AllDirectories))
        {
            // A partial that is locked or protected is left behind and not counted, so the result
            // counts only files actually deleted.
            try
            {
                File.Delete(part);
                removed++;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return removed;
    }
}

/// <summary>What unpacking a backup produced.</summary>
public sealed record ExtractResult(
    long Files,
    long Bytes,
    long Directories,
    long Skipped,
    IReadOnlyList<string> Warnings);
