namespace CalvaNix.Core.Paths;

/// <summary>
/// Quotes arguments for the remote POSIX shell. Paths and database names are interpolated into
/// remote commands, and a single unquoted metacharacter would turn a name like
/// <c>a$(...)b</c> into remote command execution.
/// <para>
/// Always quote with <see cref="Single"/> and never build a command string by concatenation
/// elsewhere — quoting is applied once, at the point of construction.
/// </para>
/// </summary>
public static class ShellQuote
{
    /// <summary>
    /// Single-quotes a string for a POSIX shell. Inside single quotes only <c>'</c> is special;
    /// every other byte, including <c>\</c>, <c>$</c>, <c>`</c>, <c>;</c>, <c>|</c>, <c>&amp;</c> and
    /// newlines, is taken literally. A literal quote is emitted by closing the quote, escaping
    /// one, and reopening (<c>'\''</c>).
    /// </summary>
    public static string Single(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // e.g. it's becomes 'it'\''s', which the shell reads back as the single word it's.
        return "'" + value.Replace("'", @"'\''", StringComparison.Ordinal) + "'";
    }

    /// <summary>Quotes each argument and joins them with single spaces.</summary>
    public static string Join(IEnumerable<string> arguments) =>
        string.Join(' ', arguments.Select(Single));

    /// <summary>
    /// Builds a remote command from a trusted command prefix, quoting only the arguments. The
    /// command itself must come from compile-time constants; remote-supplied strings belong in
    /// the arguments.
    /// </summary>
    public static string Command(string command, params string[] arguments)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(command);

        // The command is emitted verbatim, so a remote-supplied string passed here would bypass
        // quoting entirely.
        return arguments.Length is 0 ? command : command + " " + Join(arguments);
    }
}
