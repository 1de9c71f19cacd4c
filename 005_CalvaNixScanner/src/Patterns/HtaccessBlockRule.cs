using System.Text.RegularExpressions;

namespace CalvaNix.Scanner.Patterns;

/// <summary>
///     The Apache rule a site owner gets for leftovers they confirm are named by these patterns: every extension and name
///     in <see cref="FilesMatch" /> (bak, old, log, sql, env, ...) is refused by the server.
/// </summary>
public static class HtaccessBlockRule
{
    public const string Marker = "BugOut Backup block-leftovers";

    /// <summary>
    /// The auditable FilesMatch pattern in full, as a readable constant. It covers every name
    /// <see cref="LeftoverPatterns" /> finds, case-insensitive like them, except the uppercase-only suffixes.
    /// </summary>
    public const string FilesMatch =
        @"(?i)(\.bak($|\d+$|[-_.].*$)|\.php\.bak|\.iconbak$|\.old$|\.orig$|\.save$|\.new$|\.tmp$|\.swp$|\.swo$|~$|(?-i:\.php[A-Z][A-Z0-9_]*$)|-backup-\d+\.php$|(?-i:OLD$)|\.sql$|\.sql\.gz$|\.tar\.gz$|\.tgz$|\.zip$|\.db$|\.sqlite$|^wp-config.*\.php\.|\.log$|\.log\.gz$|\.env$)";

    /// <summary>
    /// The BEGIN line must begin with "# BEGIN " plus Marker, or Contains and Strip will no longer
    /// find blocks written earlier.
    /// </summary>
    public static string Block(DateOnly added) =>
        $"# BEGIN {Marker} (added {added:yyyy-MM-dd}): never serve backup, old, log, sql or env files\n" +
        $"<FilesMatch \"{FilesMatch}\">\n" +
        "    Require all denied\n" +
        "</FilesMatch>\n" +
        $"# END {Marker}\n";

    /// <summary>
    /// Ordinal and exact, so a marker edited by hand, even only in case, is not recognised and
    /// Apply would add a second block.
    /// </summary>
    public static bool Contains(string? htaccess) =>
        htaccess != null && htaccess.Contains($"# BEGIN {Marker}", StringComparison.Ordinal);

    /// <summary>The rule at the top, so it applies from the first line regardless of what the file already says. Idempotent.</summary>
    public static string Apply(string? htaccess, DateOnly added)
    {
        if (Contains(htaccess))
        {
            // An existing block is kept as it is, including its old date, so applying twice
            // changes nothing.
            return htaccess!;
        }

        var existing = htaccess ?? string.Empty;
        // Block already ends in "\n"; adding one more leaves a blank line between the rule and the
        // existing content, unless that content already starts with a line break.
        return Block(added) + (existing.Length == 0 || existing.StartsWith('\n') ? existing : "\n" + existing);
    }

    /// <summary>Removes the first section between the markers, markers included, and the line break that ended it.</summary>
    public static string Strip(string htaccess)
    {
        // The count of 1 removes only the first block. TrimStart removes the blank line that Apply
        // put in after it.
        return BlockRegex.Replace(htaccess, string.Empty, 1).TrimStart('\n');
    }

    private static readonly Regex FilesMatchRegex = new(FilesMatch,
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Singleline lets ".*?" span the lines of the block, and the lazy match stops at the first END
    /// marker.
    /// </summary>
    private static readonly Regex BlockRegex = new(
        $@"# BEGIN {Regex.Escape(Marker)}.*?# END {Regex.Escape(Marker)}\r?\n?",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>True when this file's own name is one the rule above refuses, so a re-check knows what to expect back.</summary>
    public static bool Covers(string fileName) => FilesMatchRegex.IsMatch(fileName);
}
