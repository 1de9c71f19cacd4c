using System.Text.RegularExpressions;

namespace CalvaNix.Scanner.Patterns;

/// <summary>
///     What counts as a backup or dump left in a web root. Case-insensitive throughout, except for the *OLD rule.
/// </summary>
public static class LeftoverPatterns
{
    // CultureInvariant so the matching does not depend on the culture of the current thread.
    private static Regex Rx(string pattern) => new(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // A raw dump, an archive a site should never serve, a backup copy, a log, a database file or an .env.
    private static readonly (string Pattern, Regex Rule)[] Rules =
    [
        ("*.sql", Rx(@"\.sql$")),
        ("*.sql.gz", Rx(@"\.sql\.gz$")),
        ("*.tar.gz", Rx(@"\.tar\.gz$")),
        ("*.tgz", Rx(@"\.tgz$")),
        ("*.zip", Rx(@"\.zip$")),
        ("*.bak", Rx(@"\.bak$")),
        ("*.bak-*", Rx(@"\.bak-")),
        ("*.bak.*", Rx(@"\.bak\.")),
        ("*.old", Rx(@"\.old$")),

        // Case-sensitive on purpose: only an uppercase OLD suffix counts.
        ("*OLD", new Regex(@"OLD$", RegexOptions.Compiled | RegexOptions.CultureInvariant)),
        ("*.orig", Rx(@"\.orig$")),
        ("*.save", Rx(@"\.save$")),
        ("*~", Rx(@"~$")),
        (".env", Rx(@"^\.env$")),
        ("*.log", Rx(@"\.log$")),
        ("wp-config*.php.*", Rx(@"^wp-config.*\.php\.")),
        ("*.php.bak*", Rx(@"\.php\.bak")),
        ("*.db", Rx(@"\.db$")),
        ("*.sqlite", Rx(@"\.sqlite$")),
    ];

    /// <summary>The first rule that matches the file name, or null. Returns the rule's own pattern for the report.</summary>
    public static string? Match(string fileName)
    {
        foreach ((string pattern, Regex rule) in Rules)
        {
            if (rule.IsMatch(fileName))
            {
                return pattern;
            }
        }

        return null;
    }

    /// <summary>
    ///     Folders a scan does not walk: WordPress plugin, cache, upgrade and litespeed trees, vendored code and version
    ///     control. An entry with a "/" matches as a path prefix, any other entry as a whole path component;
    ///     case-insensitive either way.
    /// </summary>
    public static readonly IReadOnlyList<string> SkippedFolders =
    [
        "wp-content/plugins", "wp-content/cache", "wp-content/upgrade", "wp-content/litespeed",
        "node_modules", "vendor", ".git",
    ];

    /// <summary>Whether a path sits under one of <see cref="SkippedFolders" />, relative to the mirror's root, "/" or "\\" separated either way.</summary>
    public static bool IsSkipped(string relativePath)
    {
        // "\\vendor\\x\\" becomes "vendor/x", so leading and trailing separators do not affect the
        // prefix test.
        var normalized = relativePath.Replace('\\', '/').Trim('/');
        foreach (string folder in SkippedFolders)
        {
            if (folder.Contains('/'))
            {
                // Equals covers the folder itself, and the "/" after the prefix keeps
                // "wp-content/plugins2" from counting as a match.
                if (normalized.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
                    normalized.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                continue;
            }

            // Any component matches, at any depth, so "a/b/vendor/c" is skipped, but "vendors" is
            // not.
            foreach (string component in normalized.Split('/'))
            {
                if (component.Equals(folder, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>Every pattern, for the report's "what counts as a leftover" section.</summary>
    public static IReadOnlyList<string> Patterns { get; } = Rules.Select(r => r.Pattern).ToList();
}
