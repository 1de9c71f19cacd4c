namespace CalvaNix.Sync.Ignore;

/// <summary>
/// A parsed batch of ignore rules with the directory whose <c>.gitignore</c> they came from.
/// </summary>
/// <remarks>
/// Patterns without a slash (<c>*.tmp</c>, <c>node_modules/</c>) match at any depth, but only within the tree
/// under the file that declared them — a <c>.gitignore</c> in <c>API/</c> has no say over <c>WEB/</c>. The
/// matcher uses <see cref="BaseDirectory"/> to strip that prefix before testing.
/// </remarks>
/// <param name="BaseDirectory">
/// The watch-relative folder holding the ignore file, slash-separated and without leading or trailing
/// slashes. The empty string for rules that apply to the whole tree — the defaults and a profile's own list.
/// </param>
/// <param name="Patterns">The patterns, in the order they are to be evaluated.</param>
/// <param name="Origin">The <c>.gitignore</c> path, or a label such as <c>"defaults"</c> or <c>"profile"</c>.</param>
public sealed record IgnoreRuleSet(
    string BaseDirectory,
    IReadOnlyList<IgnorePattern> Patterns,
    string Origin)
{
    /// <summary>
    /// Parses raw ignore-file lines into a rule set, dropping blanks, comments and anything that turns out
    /// empty once its modifiers are stripped.
    /// </summary>
    /// <param name="baseDirectory">The watch-relative folder these rules belong to; <c>""</c> for the root.</param>
    /// <param name="lines">The lines of a <c>.gitignore</c> or of a profile's pattern list.</param>
    /// <param name="origin">Where the rules came from, for diagnostics.</param>
    /// <param name="ignoreCase">Whether matching should ignore case — true on Windows, false elsewhere.</param>
    public static IgnoreRuleSet Parse(string baseDirectory, IEnumerable<string> lines, string origin, bool ignoreCase)
    {
        // The base directory is normalised the same way as paths in GitIgnoreMatcher, so its
        // prefix test compares like with like.
        return new IgnoreRuleSet(
            baseDirectory.Replace('\\', '/').Trim('/'),
            lines
                .Select(l => IgnorePattern.Parse(l, ignoreCase))
                .Where(p => p != null)
                .Select(p => p!)
                .ToList(),
            origin);
    }
}
