using CalvaNix.Scanner.Patterns;

namespace CalvaNix.Scanner.Find;

/// <summary>
/// Walks a site's document tree in its local mirror and reports every file that is a leftover backup rather than part of the site.
/// </summary>
public static class MirrorScanner
{
    /// <summary>
    /// Enumerates the mirror's document tree and returns the leftover backup files in it, ordered by path.
    /// </summary>
    /// <param name="webRootFolder">The site's mirrored document tree.</param>
    /// <param name="cancellationToken">Cancels the walk; a large document tree is the slow part.</param>
    public static IReadOnlyList<Leftover> Scan(string webRootFolder, CancellationToken cancellationToken)
    {
        var found = new List<Leftover>();
        if (!Directory.Exists(webRootFolder))
        {
            return found;
        }

        Walk(new DirectoryInfo(webRootFolder), string.Empty, found, cancellationToken);
        // Ordinal order keeps the list stable across runs and platforms, whatever order the file
        // system enumerates in.
        return found.OrderBy(f => f.RelativePath, StringComparer.Ordinal).ToList();
    }

    private static void Walk(DirectoryInfo directory, string relative, List<Leftover> found, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        IEnumerable<FileSystemInfo> entries;
        try
        {
            // An unreadable folder is skipped silently, so one permission error does not end the
            // whole scan.
            entries = directory.EnumerateFileSystemInfos();
        }
        catch (IOException)
        {
            return;
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }

        foreach (var entry in entries)
        {
            var path = relative.Length == 0 ? entry.Name : relative + "/" + entry.Name;

            // A link is never followed: following one could lead outside the site's own document tree, and a cycle could walk forever. It is not reported either.
            if (entry.LinkTarget != null)
            {
                continue;
            }

            if (entry is DirectoryInfo subdirectory)
            {
                // Skipped folders are matched on their path from the root, and nothing under them
                // is reported.
                if (!LeftoverPatterns.IsSkipped(path))
                {
                    Walk(subdirectory, path, found, cancellationToken);
                }
            }
            else if (entry is FileInfo file)
            {
                // Only the file name is matched, so a leftover is found at any depth.
                var pattern = LeftoverPatterns.Match(file.Name);
                if (pattern != null)
                {
                    found.Add(new Leftover(path, file.Length, pattern));
                }
            }
        }
    }
}
