namespace CalvaNix.Core.Paths;

/// <summary>
/// POSIX path handling for backup roots and remote item paths. Never defers to
/// <see cref="Path"/>: that class is host-dependent.
/// Separator is always <c>/</c>; no path is "//", and no result has a trailing separator.
/// </summary>
public static class RemotePath
{
    /// <summary>The only path separator accepted anywhere on the remote side.</summary>
    public const char Separator = '/';

    /// <summary>The filesystem root.</summary>
    public const string Root = "/";

    /// <summary>True when the path starts at the filesystem root.</summary>
    public static bool IsAbsolute(string path) => path.Length > 0 && path[0] == Separator;

    /// <summary>True when the path is, or normalises to, the filesystem root.</summary>
    public static bool IsRoot(string path) => Normalize(path) == Root;

    /// <summary>
    /// Collapses repeated separators and resolves <c>.</c>/<c>..</c> lexically, without
    /// touching the filesystem. Trailing separators are dropped, and the empty path normalises
    /// to <c>"."</c> rather than the root, because "" is not a location.
    /// </summary>
    public static string Normalize(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        // Decided before splitting, because RemoveEmptyEntries discards the empty segment that
        // marked the leading slash.
        var absolute = IsAbsolute(path);
        var segments = new List<string>();

        foreach (var segment in path.Split(Separator, StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment is ".")
            {
                continue;
            }

            if (segment is "..")
            {
                // ".." cancels the previous segment only if that segment is a real name; in a
                // relative path "../.." stays as two levels up.
                if (segments.Count > 0 && segments[^1] != "..")
                {
                    segments.RemoveAt(segments.Count - 1);
                }
                // Above the root there is nothing to go up to; a relative path keeps the "..".
                else if (!absolute)
                {
                    // For an absolute path this branch is skipped, so "/../a" normalises to "/a".
                    segments.Add("..");
                }

                continue;
            }

            segments.Add(segment);
        }

        var joined = string.Join(Separator, segments);
        // An absolute path that resolves to nothing returns "/", never "/" plus an empty join
        // producing "//".
        return absolute ? Root + joined : joined is "" ? "." : joined;
    }

    /// <summary>Joins segments with a single separator and normalises the result.</summary>
    public static string Combine(params string[] parts)
    {
        var result = string.Empty;

        foreach (var part in parts)
        {
            if (string.IsNullOrEmpty(part))
            {
                continue;
            }

            // A later absolute part wins outright, matching POSIX join semantics.
            result = IsAbsolute(part) || result.Length is 0
                ? part
                : result.TrimEnd(Separator) + Separator + part;
        }

        return Normalize(result);
    }

    /// <summary>
    /// The containing directory. The root is its own parent, and a path with no separator at
    /// all (<c>"files"</c>) is taken to live in the current directory.
    /// </summary>
    public static string GetParent(string path)
    {
        var normalized = Normalize(path);

        if (normalized is Root or ".")
        {
            return normalized;
        }

        var index = normalized.LastIndexOf(Separator);

        // An index of 0 means a single segment directly under the root, e.g. "/etc" has parent
        // "/".
        return index switch
        {
            < 0 => ".",
            0 => Root,
            _ => normalized[..index]
        };
    }

    /// <summary>The last segment of the path, or <see cref="string.Empty"/> for the root.</summary>
    public static string GetFileName(string path)
    {
        var normalized = Normalize(path);

        if (normalized is Root)
        {
            return string.Empty;
        }

        var index = normalized.LastIndexOf(Separator);
        // A relative single segment has no separator and is returned whole, e.g. "files".
        return index >= 0 ? normalized[(index + 1)..] : normalized;
    }

    /// <summary>The normalised segments, in order. Empty for the root.</summary>
    public static IReadOnlyList<string> Segments(string path) =>
        Normalize(path).Split(Separator, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// True when <paramref name="child"/> is the same path as, or below, <paramref name="parent"/>.
    /// Component-wise, so <c>"/data-archive"</c> is <b>not</b> inside <c>"/data"</c> — a plain
    /// prefix test gets that wrong, and both strings are normalised first so a trailing slash
    /// or a <c>..</c> cannot smuggle a path out of its parent.
    /// </summary>
    public static bool IsWithin(string parent, string child)
    {
        var normalParent = Normalize(parent);
        var normalChild = Normalize(child);

        // Equality is checked first because the prefix test below would need the trailing
        // separator.
        if (normalParent == normalChild)
        {
            return true;
        }

        // At the root the prefix is the whole separator; below it the boundary is one more.
        var prefix = normalParent == Root ? Root : normalParent + Separator;
        // e.g. parent "/data" gives prefix "/data/", which "/data-archive" does not start with.
        return normalChild.StartsWith(prefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// True for a single path component that cannot itself traverse, contain a control
    /// character or carry a separator. Used to reject hostile names read from a remote listing
    /// before they are ever joined onto a path.
    /// </summary>
    public static bool IsValidEntryName(string name)
    {
        // Whitespace-only names are rejected along with "." and "..".
        if (string.IsNullOrWhiteSpace(name) || name is "." or "..")
        {
            return false;
        }

        foreach (var c in name)
        {
            // Backslash is rejected too, because once mapped to a Windows path it would act as a
            // separator.
            if (c is Separator or '\\' || char.IsControl(c))
            {
                return false;
            }
        }

        return true;
    }
}
