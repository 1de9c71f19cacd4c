using System.Text;
using System.Text.RegularExpressions;

namespace CalvaNix.Sync.Ignore;

/// <summary>
/// One line from an ignore file, parsed into <c>.gitignore</c> semantics.
/// </summary>
/// <remarks>
/// A pattern has three modifiers, and getting any of them wrong is the difference between ignoring
/// a tree and ignoring the file you have on the screen:
/// <list type="bullet">
/// <item><description>A leading <c>!</c> re-includes what an earlier pattern excluded.</description></item>
/// <item><description>A <i>trailing</i> <c>/</c> restricts the pattern to directories — <c>foder/</c>
/// matches the directory <c>foder</c>, not a file that happens to be called <c>foder</c>.</description></item>
/// <item><description>A slash anywhere <i>in</i> the pattern anchors it to the folder containing the
/// ignore file; without one it matches at any depth, so <c>*.tmp</c> matches <c>a/b/c.tmp</c>.</description></item>
/// </list>
/// </remarks>
public sealed class IgnorePattern
{
    private readonly Regex _regex;

    private IgnorePattern(string source, bool negated, bool directoryOnly, bool anchored, Regex regex)
    {
        Source = source;
        Negated = negated;
        DirectoryOnly = directoryOnly;
        Anchored = anchored;
        _regex = regex;
    }

    /// <summary>The pattern as written, for diagnostics.</summary>
    public string Source { get; }

    /// <summary>True for <c>!pattern</c>: a match re-includes a path rather than ignoring it.</summary>
    public bool Negated { get; }

    /// <summary>True for <c>pattern/</c>: the pattern can only match directories.</summary>
    public bool DirectoryOnly { get; }

    /// <summary>True when the pattern contains a slash and is therefore matched against the whole relative path.</summary>
    public bool Anchored { get; }

    /// <summary>
    /// Parses one ignore file line, or returns <see langword="null"/> when the line carries no rule — a
    /// comment, a blank line, or a pattern that reduces to nothing once its modifiers are stripped.
    /// </summary>
    /// <param name="line">The raw line. May include a trailing <c>\r</c> from CRLF.</param>
    /// <param name="ignoreCase">
    /// Whether the pattern matches case-insensitively. It must follow the filesystem the host watches: on
    /// Windows <c>Models/</c> and <c>models/</c> are the same folder.
    /// </param>
    public static IgnorePattern? Parse(string line, bool ignoreCase)
    {
        ArgumentNullException.ThrowIfNull(line);

        // Strip the line ending, then trailing spaces unless escaped: `foo\ ` matches `foo `.
        string body = line.TrimEnd('\r', '\n');
        int end = body.Length;
        // A space preceded by a backslash stops the trimming, so "foo\ " keeps its final space for
        // GlobToRegex to unescape.
        while (end > 0 && body[end - 1] == ' ' && (end < 2 || body[end - 2] != '\\'))
        {
            end--;
        }
        body = body[..end];

        // A "#" only starts a comment at the very first character; "\#" is handled below as a
        // literal.
        if (body.Length == 0 || body[0] == '#')
        {
            return null;
        }

        bool negated = false;
        if (body[0] == '!')
        {
            negated = true;
            // Only one "!" is stripped, so "!!x" negates a pattern whose body begins with a
            // literal "!".
            body = body[1..];
        }
        else if (body.StartsWith("\\!", StringComparison.Ordinal) ||
                 body.StartsWith("\\#", StringComparison.Ordinal))
        {
            // Dropping the backslash leaves a literal "!" or "#" as the first character of the
            // glob.
            body = body[1..];
        }

        bool directoryOnly = body.EndsWith('/');
        // Several trailing slashes collapse to one directory-only flag; "/" alone reduces to
        // nothing and yields no rule.
        body = body.TrimEnd('/');
        if (body.Length == 0)
        {
            return null;
        }

        // Anchoring is decided before the leading slash is removed, so "/foo" stays anchored even
        // though its body becomes "foo".
        bool anchored = body.Contains('/');
        if (body.StartsWith('/'))
        {
            body = body.TrimStart('/');
        }

        // A leading `**/` matches at any depth, which is exactly what an unanchored pattern does.
        if (body.StartsWith("**/", StringComparison.Ordinal))
        {
            body = body[3..];
            anchored = false;
        }

        if (body.Length == 0)
        {
            return null;
        }

        // An unanchored pattern matches against the final segment, so it may also sit under any directory.
        string prefix = anchored ? "^" : "^(?:.*/)?";
        RegexOptions options = RegexOptions.CultureInvariant | RegexOptions.Singleline |
                               (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);

        // The closing "$" forces a whole-path match, so "*.tmp" does not match "x.tmp.bak".
        Regex regex = new(prefix + GlobToRegex(body) + "$", options);

        // Source keeps the raw line, including any "!" and trailing slash, so diagnostics show
        // what was written.
        return new IgnorePattern(line, negated, directoryOnly, anchored, regex);
    }

    /// <summary>
    /// Reports whether this pattern matches a relative path.
    /// </summary>
    /// <param name="relativePath">The path, relative to the watch folder, using <c>/</c> no <c>\</c>.</param>
    /// <param name="isDirectory">Whether the path is a directory. Decides the fate of directory-only patterns.</param>
    public bool Matches(string relativePath, bool isDirectory) =>
        (!DirectoryOnly || isDirectory) && _regex.IsMatch(relativePath);

    /// <summary>
    /// Translates a glob body into a regular expression.
    /// </summary>
    /// <remarks>
    /// <c>*</c> and <c>?</c> stop at a slash, <c>[...]</c> is a character class, and <c>**</c> crosses any
    /// number of directories. Every other character is escaped by <see cref="Regex.Escape(string)"/>, so a
    /// literal <c>.</c> or <c>$</c> in a folder name cannot turn into a wildcard.
    /// </remarks>
    internal static string GlobToRegex(string glob)
    {
        StringBuilder sb = new();

        for (int i = 0; i < glob.Length; i++)
        {
            char c = glob[i];

            switch (c)
            {
                case '*':
                    if (i + 1 < glob.Length && glob[i + 1] == '*')
                    {
                        if (i + 2 < glob.Length && glob[i + 2] == '/')
                        {
                            // `**/` — zero or more whole directories, so `**/foo` matches `foo` and
                            // `a/b/foo`.
                            sb.Append("(?:.*/)?");
                            // Skips the second "*" and the "/", whose meaning is already covered
                            // by the appended group.
                            i += 2;
                        }
                        else if (i + 2 == glob.Length)
                        {
                            // A trailing `**` — everything beneath.
                            sb.Append(".*");
                            i++;
                        }
                        else
                        {
                            // A "**" that is neither followed by "/" nor at the end, as in "a**b",
                            // acts like a single "*".
                            sb.Append("[^/]*");
                            i++;
                        }
                    }
                    else
                    {
                        sb.Append("[^/]*");
                    }

                    break;

                case '?':
                    sb.Append("[^/]");
                    break;

                case '[':
                    int close = glob.IndexOf(']', i + 1);
                    // An unclosed "[" is taken literally rather than producing an invalid regex.
                    if (close < 0)
                    {
                        sb.Append("\\[");
                        break;
                    }

                    string cls = glob[(i + 1)..close];
                    if (cls.StartsWith('!'))
                    {
                        // git's negated class is POSIX; .NET's is `[^...]`.
                        cls = "^" + cls[1..];
                    }

                    // Backslashes inside the class are doubled so the regex engine reads them as
                    // literal backslashes.
                    sb.Append('[').Append(cls.Replace("\\", "\\\\", StringComparison.Ordinal)).Append(']');
                    // The loop's own increment then moves past the "]".
                    i = close;
                    break;

                case '\\':
                    if (i + 1 < glob.Length)
                    {
                        // An escaped character, including "*", "?" or "[", is emitted as a
                        // literal.
                        sb.Append(Regex.Escape(glob[i + 1].ToString()));
                        i++;
                    }
                    else
                    {
                        // A lone trailing backslash literally means a backslash.
                        sb.Append("\\\\");
                    }

                    break;

                default:
                    sb.Append(Regex.Escape(c.ToString()));
                    break;
            }
        }

        return sb.ToString();
    }
}
