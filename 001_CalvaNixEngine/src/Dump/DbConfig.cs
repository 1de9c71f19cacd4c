using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CalvaNix.Engine.Dump;

/// <summary>The four values a framework's config file promises its application.</summary>
/// <param name="Port">Null unless the host part spelled one out.</param>
/// <param name="Socket">Set only when host was written without a port — a unix socket path.</param>
public sealed record DbConfig(string Name, string User, string Password, string Host, int? Port, string? Socket)
{
    // The password stays out of the printed form.
    public override string ToString() =>
        $"DbConfig {{ Name = {Name}, User = {User}, Host = {Host}, Port = {Port?.ToString(CultureInfo.InvariantCulture) ?? "default"} }}";
}

/// <summary>
/// Recognizes a framework by the way it names its own constants and picks the values
/// out by what they are called. PHP is read by regex, and only scalar string literals
/// (single- or double-quoted) are taken as values.
/// </summary>
public static partial class DbConfigParser
{
    /// <summary>
    /// The separator accepts a comma, =&gt; or =, so one suffix serves define(), array entries and
    /// property assignments; group 1 holds a single-quoted body, group 2 a double-quoted one, each
    /// allowing backslash escapes.
    /// </summary>
    private const string Value = @"\s*(?:,|=>|=)\s*(?:'((?:[^'\\]|\\.)*)'|""((?:[^""\\]|\\.)*)"")";

    private const string Q = @"['""]";

    /// <summary>
    /// Every pattern is matched against a whole file, so each match is bounded at two seconds
    /// rather than left to backtrack without limit.
    /// </summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Keys are tried in list order and the first that matches wins, so a file carrying two
    /// conventions yields the earlier one.
    /// </summary>
    private static readonly string[] NameKeys =
    [
        @"define\(\s*['""]DB_NAME['""]",
        @"\[\s*['""]db['""]\s*\]\s*\[\s*['""]database['""]\s*\]",
        @"\[\s*['""]database['""]\s*\]\s*\[\s*['""]database['""]\s*\]",
        @"\$Ossn->database",
    ];

    private static readonly string[] UserKeys =
    [
        @"define\(\s*['""]DB_USER['""]",
        @"\[\s*['""]db['""]\s*\]\s*\[\s*['""]user['""]\s*\]",
        @"\[\s*['""]database['""]\s*\]\s*\[\s*['""]username['""]\s*\]",
        @"\$Ossn->user",
    ];

    /// <summary>
    /// The optional WORD suffix lets DB_PASS and DB_PASSWORD both match.
    /// </summary>
    private static readonly string[] PasswordKeys =
    [
        @"define\(\s*['""]DB_PASS(?:WORD)?['""]",
        @"\[\s*['""]db['""]\s*\]\s*\[\s*['""]password['""]\s*\]",
        @"\[\s*['""]database['""]\s*\]\s*\[\s*['""]password['""]\s*\]",
        @"\$Ossn->password",
    ];

    private static readonly string[] HostKeys =
    [
        @"define\(\s*['""]DB_HOST['""]",
        @"\[\s*['""]db['""]\s*\]\s*\[\s*['""]server['""]\s*\]",
        @"\[\s*['""]database['""]\s*\]\s*\[\s*['""]hostname['""]\s*\]",
        @"\$Ossn->host",
    ];

    public static DbConfig Parse(string text) =>
        TryParse(text, out var config)
            ? config
            : throw new FormatException("parse failed: no known database config format found");

    /// <summary>
    /// Reads name, user, password and host; a missing host means localhost, and a host
    /// written as host:port or host:/socket is split into its parts.
    /// </summary>
    public static bool TryParse(string text, out DbConfig? config)
    {
        config = null;
        var name = Grab(NameKeys, text);
        var user = Grab(UserKeys, text);
        var password = Grab(PasswordKeys, text);
        // Host may be absent; it is the only value with a fallback.
        var host = Grab(HostKeys, text);
        // An empty password is a valid password; only a missing one fails.
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(user) || password is null)
        {
            return false;
        }
        // An empty host is treated the same as a missing one.
        host = string.IsNullOrEmpty(host) ? "localhost" : host;
        int? port = null;
        string? socket = null;
        // Port is tried before socket: "db:3306" splits into host "db" and port 3306, while
        // "db:/tmp/mysql.sock" fails this pattern and falls through to the socket split.
        var withPort = HostPortRegex().Match(host);
        if (withPort.Success)
        {
            host = withPort.Groups[1].Value;
            // The pattern guarantees digits only, but a run too long for an int still makes this
            // throw an OverflowException.
            port = int.Parse(withPort.Groups[2].Value, CultureInfo.InvariantCulture);
        }
        else
        {
            var withSocket = HostSocketRegex().Match(host);
            if (withSocket.Success)
            {
                host = withSocket.Groups[1].Value;
                socket = withSocket.Groups[2].Value;
            }
        }
        config = new DbConfig(name, user, password, host, port, socket);
        return true;
    }

    private static string? Grab(string[] keys, string text)
    {
        foreach (var key in keys)
        {
            var match = Regex.Match(
                text,
                key + Value,
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase,
                MatchTimeout);
            if (!match.Success)
            {
                continue;
            }
            // An empty double-quoted value falls through to group 1, which is then empty too, so
            // both quote styles yield an empty string.
            if (match.Groups[2].Success && match.Groups[2].Value.Length > 0)
            {
                // A double-quoted PHP string literal: C-style escapes apply.
                return StripCSlashes(match.Groups[2].Value);
            }
            return UnescapeSingleQuoted(match.Groups[1].Value);
        }
        return null;
    }

    /// <summary>
    /// PHP's single-quoted escapes: an escaped quote and an escaped backslash are the
    /// only two sequences that lose their backslash.
    /// </summary>
    internal static string UnescapeSingleQuoted(string value) =>
        value.Replace("\\'", "'", StringComparison.Ordinal).Replace("\\\\", "\\", StringComparison.Ordinal);

    /// <summary>
    /// PHP's stripcslashes: the C escapes (\n\r\t\v\f\a\b), octal and \xHH; any other
    /// escaped character stands for itself.
    /// </summary>
    internal static string StripCSlashes(string value)
    {
        var sb = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            // A trailing lone backslash has nothing to escape and is kept as written.
            if (c != '\\' || i + 1 >= value.Length)
            {
                sb.Append(c);
                continue;
            }
            var next = value[++i];
            switch (next)
            {
                // Up to three octal digits are read; for example "\101" becomes 65, 'A', and "\7"
                // alone becomes 7.
                case '0' or '1' or '2' or '3' or '4' or '5' or '6' or '7':
                    var end = i;
                    while (end < value.Length && end < i + 3 && value[end] is >= '0' and <= '7')
                    {
                        end++;
                    }
                    // Three octal digits can reach 511, so values above 255 still become a single
                    // char.
                    sb.Append((char)Convert.ToInt32(value[i..end], 8));
                    i = end - 1;
                    continue;
                // Without a hex digit after it, "\x" drops to the default case and yields a plain
                // 'x'.
                case 'x' when i + 1 < value.Length && Uri.IsHexDigit(value[i + 1]):
                    var hexEnd = i + 1;
                    // At most two hex digits: "\x41" gives 'A', and "\x4g" gives 4 followed by
                    // "g".
                    while (hexEnd < value.Length && hexEnd < i + 3 && Uri.IsHexDigit(value[hexEnd]))
                    {
                        hexEnd++;
                    }
                    sb.Append((char)int.Parse(value[(i + 1)..hexEnd], NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    i = hexEnd - 1;
                    continue;
                case 'n':
                    sb.Append('\n');
                    continue;
                case 'r':
                    sb.Append('\r');
                    continue;
                case 't':
                    sb.Append('\t');
                    continue;
                case 'v':
                    sb.Append('\v');
                    continue;
                case 'f':
                    sb.Append('\f');
                    continue;
                case 'a':
                    sb.Append('\a');
                    continue;
                case 'b':
                    sb.Append('\b');
                    continue;
                default:
                    sb.Append(next);
                    continue;
            }
        }
        return sb.ToString();
    }

    // host:port, or host:/path/to/socket.
    [System.Text.RegularExpressions.GeneratedRegex(@"^(.+):(\d+)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex HostPortRegex();

    /// <summary>
    /// The path must start with a slash, so "host:abc" matches neither pattern and stays whole as
    /// the host.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(.+):(/.+)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex HostSocketRegex();
}
