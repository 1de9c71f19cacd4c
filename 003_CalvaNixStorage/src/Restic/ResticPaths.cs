namespace CalvaNix.Storage.Restic;

/// <summary>
/// Translates between local filesystem paths and the POSIX paths a restic repository
/// stores them under.
/// </summary>
/// <remarks>
/// <para>
/// A repository stores <c>C:\Users\user\Documents\Saves</c> as
/// <c>/C/Users/user/Documents/Saves</c> — so a path has to be renamed into, and back
/// out of, the repository's namespace.
/// </para>
/// <para>
/// On a POSIX host the repository namespace <i>is</i> the filesystem, so the
/// conversions here leave the path as it is. Only Windows drive roots need the rename.
/// </para>
/// </remarks>
public static class ResticPaths
{
    /// <summary>
    /// A local path as restic addresses it.
    /// </summary>
    /// <param name="localPath">
    /// An absolute path. <c>C:\Users\user\Documents</c> becomes
    /// <c>/C/Users/user/Documents</c>; on other platforms the full path is returned
    /// without a trailing slash.
    /// </param>
    /// <exception cref="ArgumentException"><paramref name="localPath"/> is null or whitespace.</exception>
    /// <exception cref="NotSupportedException">
    /// A UNC path (<c>\\server\share</c>).
    /// </exception>
    public static string ToRestic(string localPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        string full = Path.GetFullPath(localPath);
        // On POSIX only the trailing slash goes: "/home/u/" becomes "/home/u", and the root "/"
        // trims to empty, so it is restored as "/".
        if (!OperatingSystem.IsWindows()) return full.TrimEnd('/') is { Length: > 0 } trimmed ? trimmed : "/";
        // This is checked before indexing, because a UNC path has no drive letter at full[0].
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
            throw new NotSupportedException("A network (UNC) path cannot be a backup root.");
        // Upper-casing makes "c:\" and "C:\" map to the same repository path.
        char letter = char.ToUpperInvariant(full[0]);
        // "C:\" trims to an empty rest and yields "/C"; "C:\Users\x\" yields "/Users/x", then
        // "/C/Users/x". The length guard keeps a bare "C:" from slicing past the end.
        string rest = full.Length <= 2 ? string.Empty : full[2..].Replace('\\', '/').TrimEnd('/');
        return $"/{letter}{rest}";
    }

    /// <summary>
    /// Back to a local path.
    /// </summary>
    /// <param name="resticPath">A POSIX path such as <c>/C/Users/user/Documents</c>.</param>
    /// <remarks>
    /// On Windows the first segment is taken as the drive letter —
    /// <c>/C/Users/user</c> comes back as <c>C:\Users\user</c>.
    /// </remarks>
    /// <exception cref="ArgumentException">
    /// <paramref name="resticPath"/> is null or whitespace, or its first segment is not
    /// a single drive letter.
    /// </exception>
    public static string ToLocal(string resticPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(resticPath);
        // This mirrors ToRestic, where POSIX paths were never renamed.
        if (!OperatingSystem.IsWindows()) return resticPath;
        // RemoveEmptyEntries absorbs doubled or trailing slashes, so "/C//Users/" gives ["C",
        // "Users"] and comes back as "C:\Users".
        string[] segments = resticPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Only the first segment's length is checked; any single character is taken as the drive.
        if (segments.Length == 0 || segments[0].Length != 1)
            throw new ArgumentException($"'{resticPath}' does not start with a drive letter segment.", nameof(resticPath));
        // The separator after the colon keeps a drive-only path such as "/C" as the root "C:\"
        // rather than the drive-relative "C:".
        return $"{segments[0]}:{Path.DirectorySeparatorChar}" +
            string.Join(Path.DirectorySeparatorChar, segments.Skip(1));
    }

    /// <summary>
    /// <paramref name="resticDirectory"/> and <paramref name="name"/> as one POSIX path.
    /// </summary>
    public static string Join(string resticDirectory, string name) =>
        resticDirectory.EndsWith('/') ? resticDirectory + name : resticDirectory + "/" + name;

    /// <summary>Whether <paramref name="name"/> is taken literally in an include pattern.</summary>
    /// <remarks>
    /// restic pattern-matches <c>--include</c> arguments, so a name containing
    /// <c>*</c>, <c>?</c>, <c>[</c>, <c>]</c> or <c>\</c> is not safe to pass as one.
    /// </remarks>
    public static bool IsGlobSafe(string name) => name.IndexOfAny(['*', '?', '[', ']', '\\']) < 0;
}
