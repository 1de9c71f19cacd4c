using CalvaNix.Storage.Restic;

namespace CalvaNix.Storage.Offsite;

/// <summary>
/// Moves what a sync client left in the offsite repository that restic did not write - conflict
/// copies ("config (1)", "…-DESKTOP-PC", "… conflicted copy …") and other strays - out of the
/// repository, so restic only ever reads its own files. Nothing is deleted: the files wait beside
/// the repository in <see cref="QuarantineFolderFor"/>.
/// </summary>
public static class ConflictQuarantine
{
    /// <summary>What a scan found, and how many of those it moved.</summary>
    public sealed record Result(int Moved, IReadOnlyList<string> Files);

    /// <summary>The restic folders whose files are named by their 64-hex id.</summary>
    private static readonly string[] IdFolders = ["keys", "index", "snapshots", "locks"];

    /// <summary>Beside the repository, never inside it, so restic does not see the strays again.</summary>
    public static string QuarantineFolderFor(string folder)
    {
        var full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return full + " sync conflicts";
    }

    /// <summary>Finds the foreign files of a repository, relative to it; with <paramref name="move"/> moves them to quarantine.</summary>
    public static Result Scan(string folder, bool move)
    {
        if (!Directory.Exists(Path.Combine(folder, "data")) || !File.Exists(Path.Combine(folder, "config")))
        {
            // Not a repository (yet): nothing here is restic's, so nothing is foreign either.
            return new Result(0, []);
        }

        var foreign = new List<string>();
        foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
        {
            var name = Path.GetFileName(entry);
            var known = name == "config" ? File.Exists(entry)
                : name == "data" || IdFolders.Contains(name) ? Directory.Exists(entry)
                : false;
            if (!known)
            {
                foreign.Add(name);
            }
        }

        foreach (var sub in IdFolders.Where(f => Directory.Exists(Path.Combine(folder, f))))
        {
            foreign.AddRange(Strays(folder, sub, e => File.Exists(e) && ResticRepository.SixtyFourHexDigitsRegex().IsMatch(Path.GetFileName(e))));
        }
        foreach (var shard in Directory.EnumerateFileSystemEntries(Path.Combine(folder, "data")))
        {
            if (Directory.Exists(shard) && ResticRepository.TwoHexDigitsRegex().IsMatch(Path.GetFileName(shard)))
            {
                foreign.AddRange(Strays(folder, Path.Combine("data", Path.GetFileName(shard)),
                    e => File.Exists(e) && ResticRepository.SixtyFourHexDigitsRegex().IsMatch(Path.GetFileName(e))));
            }
            else
            {
                foreign.Add(Path.Combine("data", Path.GetFileName(shard)));
            }
        }

        if (!move)
        {
            return new Result(0, foreign);
        }

        var quarantine = QuarantineFolderFor(folder);
        var moved = 0;
        foreach (var relative in foreign)
        {
            var from = Path.Combine(folder, relative);
            // A name already in quarantine from an earlier night gets a time stamp, so nothing is overwritten.
            var to = Path.Combine(quarantine, relative);
            if (File.Exists(to) || Directory.Exists(to))
            {
                to += "." + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            try
            {
                if (Directory.Exists(from))
                {
                    Directory.Move(from, to);
                }
                else
                {
                    File.Move(from, to);
                }
                moved++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Left where it is; the next copy tries again.
            }
        }

        return new Result(moved, foreign);
    }

    private static IEnumerable<string> Strays(string repository, string sub, Func<string, bool> isRestics)
        => Directory.EnumerateFileSystemEntries(Path.Combine(repository, sub))
            .Where(e => !isRestics(e))
            .Select(e => Path.Combine(sub, Path.GetFileName(e)))
            .ToList();
}
