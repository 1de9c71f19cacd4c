namespace CalvaNix.Engine.Pull;

/// <summary>
/// How a server's relative path becomes a local one. A server name may hold characters a Windows
/// file name cannot, so each is mapped to '_' (and a trailing dot or space too); every puller
/// and verifier goes through here so they agree on the local name of each server file.
/// </summary>
public static class MirrorPaths
{
    private static readonly char[] NotOnWindows = ['<', '>', ':', '"', '|', '?', '*', '\\'];

    /// <summary>
    /// A listing or archive name as a clean relative path with '/' separators ("./a//b/" gives
    /// "a/b"); null for the root itself and for anything that would leave it (absolute, "..").
    /// </summary>
    public static string? Normalize(string name)
    {
        if (name.StartsWith('/')) return null;
        var segments = new List<string>();
        foreach (var segment in name.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".") continue;
            if (segment == "..") return null;
            segments.Add(segment);
        }
        return segments.Count == 0 ? null : string.Join('/', segments);
    }

    /// <summary>The local relative path, with this platform's separator, of a server relative path.</summary>
    public static string LocalRelative(string path) =>
        string.Join(Path.DirectorySeparatorChar, path.Split('/').Select(Segment));

    /// <summary>True when some part of the name had to change to be a local file name.</summary>
    public static bool IsRenamed(string path) => path.Split('/').Any(s => Segment(s) != s);

    /// <summary>Where a server relative path lands below <paramref name="root"/>.</summary>
    public static string ToLocal(string root, string path) => Path.Combine(root, LocalRelative(path));

    private static string Segment(string name)
    {
        var mapped = new string(name.Select(c => c < ' ' || NotOnWindows.Contains(c) ? '_' : c).ToArray());
        return mapped.EndsWith('.') || mapped.EndsWith(' ') ? mapped[..^1] + "_" : mapped;
    }
}
