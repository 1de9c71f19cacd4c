using System.Text.RegularExpressions;

namespace CalvaNix.Core.SshConfig;

/// <summary>
/// Parses OpenSSH client configuration — a practical subset of the ssh_config grammar.
///
/// Handled: <c>Host</c> / <c>Match</c> blocks with multi-pattern arguments and quoting, and
/// <c>Include</c> with multiple paths and home/relative/wildcard resolution. Every other keyword is
/// recorded as a lower-cased key with its value on the block it appears in.
/// </summary>
public static partial class SshConfigParser
{
    /// <summary>OpenSSH's own Include depth limit.</summary>
    private const int MaxIncludeDepth = 16;

    public static string DefaultPath => Path.Combine(UserHome, ".ssh", "config");

    private static string UserHome => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static SshConfig ParseFile(string path)
        => Parse(File.Exists(path) ? File.ReadAllText(path) : string.Empty, Path.GetDirectoryName(path));

    public static SshConfig Parse(
        string text,
        string? baseDirectory = null,
        Func<string, string?>? fileReader = null,
        string? homeDirectory = null,
        string? localUser = null)
    {
        var home = homeDirectory ?? UserHome;
        // With no base directory, relative Include paths resolve against ~/.ssh, matching the
        // default config location.
        baseDirectory ??= Path.Combine(home, ".ssh");
        fileReader ??= p => File.Exists(p) ? File.ReadAllText(p) : null;

        var context = new ParseContext(baseDirectory, fileReader, home);
        var blocks = new List<SshConfigBlock>();
        var global = new SshConfigBlock(["*"], isMatchBlock: false);
        ParseInto(text, blocks, global, context, depth: 0);
        // The synthetic "*" block collects directives that appear before any Host or Match line;
        // it is placed first only when it holds something, so an empty preamble adds no block.
        if (global.Directives.Count > 0)
        {
            blocks.Insert(0, global);
        }
        return new SshConfig(blocks, home, localUser ?? Environment.UserName);
    }

    private static void ParseInto(string text, List<SshConfigBlock> blocks, SshConfigBlock global, ParseContext context, int depth)
    {
        var current = global;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }
            var match = DirectiveLine().Match(line);
            if (!match.Success)
            {
                // A bare keyword with no value, such as "Host" alone, fails the pattern and is
                // dropped too.
                continue; // a line without key-value shape is meaningless in ssh_config.
            }
            var key = match.Groups["key"].Value.ToLowerInvariant();
            // Host, Match and Include split the value as written, so a quoted "b c" stays one
            // argument; other keywords lose only quotes that both start and end the value.
            var value = match.Groups["value"].Value.Trim();

            switch (key)
            {
                case "host":
                    current = new SshConfigBlock(SplitArguments(value), isMatchBlock: false);
                    blocks.Add(current);
                    break;
                case "match":
                    current = new SshConfigBlock(SplitArguments(value), isMatchBlock: true);
                    blocks.Add(current);
                    break;
                case "include":
                    foreach (var spec in SplitArguments(value))
                    {
                        foreach (var included in context.ResolveInclude(spec))
                        {
                            var includedText = context.FileReader(included);
                            // Files past the depth limit are skipped silently rather than failing
                            // the parse, which also stops a file that includes itself from
                            // recursing forever.
                            if (includedText is not null && depth < MaxIncludeDepth)
                            {
                                // Included directives inherit the CURRENT block context, per OpenSSH.
                                ParseInto(includedText, blocks, current, context, depth + 1);
                            }
                        }
                    }
                    break;
                default:
                    current.Directives.Add(new KeyValuePair<string, string>(key, Unquote(value)));
                    break;
            }
        }
    }

    /// <summary>
    /// Splits a keyword value into OpenSSH arguments: whitespace-separated, or quoted to embed
    /// whitespace. Quotes group but are removed.
    /// </summary>
    internal static IReadOnlyList<string> SplitArguments(string value)
    {
        var args = new List<string>();
        foreach (Match m in ArgumentToken().Matches(value))
        {
            var token = m.Groups["quoted"].Success ? m.Groups["quoted"].Value : m.Value;
            // An empty quoted pair "" matches the quoted group with zero length and is discarded,
            // so it never becomes an empty argument.
            if (token.Length > 0)
            {
                args.Add(token);
            }
        }
        return args;
    }

    private static string Unquote(string value)
        => value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value[1..^1] : value;

    [GeneratedRegex(@"^(?<key>[A-Za-z][A-Za-z0-9]*)\s*(?:=\s*|\s+)(?<value>.*)$")]
    private static partial Regex DirectiveLine();

    [GeneratedRegex(@"""(?<quoted>[^""]*)""|\S+")]
    private static partial Regex ArgumentToken();

    private sealed class ParseContext
    {
        public ParseContext(string baseDirectory, Func<string, string?> fileReader, string home)
        {
            BaseDirectory = baseDirectory;
            FileReader = fileReader;
            Home = home;
        }

        public string BaseDirectory { get; }
        public Func<string, string?> FileReader { get; }
        public string Home { get; }

        /// <summary>
        /// Resolves an Include specifier to zero or more file paths: <c>~</c> expands to home,
        /// relative paths resolve against the base directory, and <c>*</c>/<c>?</c>
        /// wildcards expand via directory enumeration in sorted order.
        /// </summary>
        public IEnumerable<string> ResolveInclude(string includePath)
        {
            var path = includePath;
            // Only "~/" expands; "~user" or a lone "~" is treated as a relative path under the
            // base directory.
            if (path.StartsWith("~/", StringComparison.Ordinal))
            {
                path = Path.Combine(Home, path[2..]);
            }
            else if (!Path.IsPathRooted(path))
            {
                path = Path.Combine(BaseDirectory, path);
            }

            // A path without wildcards is returned even if absent; the file reader returns null
            // for it and the include is skipped.
            if (path.IndexOfAny(['*', '?']) < 0)
            {
                return [path];
            }
            var directory = Path.GetDirectoryName(path);
            var pattern = Path.GetFileName(path);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return [];
            }
            // Ordinal sorting makes the include order independent of culture and file-system
            // enumeration order, so later files consistently override or add after earlier ones.
            return Directory.EnumerateFiles(directory, pattern).OrderBy(f => f, StringComparer.Ordinal);
        }
    }
}
