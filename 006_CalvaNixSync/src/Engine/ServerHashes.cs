using System.Text;
using System.Text.RegularExpressions;
using CalvaNix.Core.Paths;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Sync.Engine;

/// <summary>
/// Computes SHA-256 on the server in place over an exec channel, so the file bytes never leave the
/// server and only the digest lines come back. GNU sha256sum, xargs and bash are the only tools
/// required.
/// </summary>
public static class ServerHashes
{
    // NUL-separated arguments cross the channel unescaped, so a space or a newline in a name reaches
    // sha256sum as one path rather than several, and a leading dash remains one too: this is the
    // difference between a fingerprint that covers the file and one that silently excludes it.
    private const string Script = "cd \"$1\" && xargs -0 -r sha256sum --";

    public static async Task<IReadOnlyDictionary<string, string>> ComputeAsync(
        IRemoteExec exec,
        string remoteRoot,
        IReadOnlyList<string> relativePaths,
        CancellationToken cancellationToken)
    {
        // Returns early so that an empty stdin never reaches the server.
        if (relativePaths.Count == 0)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        var stdin = new StringBuilder();
        foreach (var path in relativePaths)
        {
            // Each path ends with a NUL, which is the only separator xargs -0 reads.
            stdin.Append(path).Append('\0');
        }

        using var input = new MemoryStream(Encoding.UTF8.GetBytes(stdin.ToString()), writable: false);
        using var output = new MemoryStream();
        // The root is passed as $1 and is not put into the script text, so the script stays fixed
        // whatever the root holds.
        var command = ShellQuote.Command("bash -c", Script, "bash", remoteRoot);
        var result = await exec.RunAsync(command, input, output, cancellationToken).ConfigureAwait(false);

        // GetBuffer avoids copying the output, but it can be longer than what was written, so only
        // Length bytes are decoded.
        var text = Encoding.UTF8.GetString(output.GetBuffer(), 0, checked((int)output.Length));
        var parsed = Parse(text);

        // Missing files exit 1 and unreadable ones 123; both still print lines for the rest. Any
        // other exit, or none reported at all, is surfaced when no line could be parsed, since
        // silently treating it as "no content" would hide the trouble.
        if (result.ExitCode is not (0 or 1 or 123) && parsed.Count == 0)
        {
            throw new InvalidOperationException(
                $"Server-side hashing failed (exit {result.ExitCode}): {Tail(result.StandardError)}");
        }
        return parsed;
    }

    internal static IReadOnlyDictionary<string, string> Parse(string output)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // 66 is 64 hex digits plus the two separator characters; a shorter line cannot carry a
            // name.
            if (line.Length < 66)
            {
                continue;
            }

            // GNU tools backslash-escape names containing a newline (or a backslash) and mark such
            // lines with a leading backslash; leaving the marker in place would make every
            // fingerprint of such a file silently partial.
            var escaped = line[0] == '\\';
            if (escaped)
            {
                line = line[1..];
            }

            var hash = line[..64];
            // At least one path character must follow, and the checked space keeps a malformed
            // line from being read as a hash.
            if (!IsHex(hash) || line.Length < 67 || line[64] != ' ')
            {
                continue;
            }

            var path = line[66..];
            if (escaped)
            {
                // One left-to-right pass, so an escaped backslash followed by the letter n stays
                // a backslash and an n.
                path = Regex.Replace(path, @"\\[\\n]", m => m.Value == "\\n" ? "\n" : "\\");
            }
            if (path.StartsWith("./", StringComparison.Ordinal))
            {
                path = path[2..];
            }
            // If a name appears twice, the later line wins.
            result[path] = hash;
        }
        return result;
    }

    private static bool IsHex(string value)
        => value.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F'));

    private static string Tail(string stderr)
    {
        var lines = stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Only the last three non-empty stderr lines go into the message, which keeps it short.
        return lines.Length == 0 ? "no error output" : string.Join(" | ", lines.TakeLast(3));
    }
}
