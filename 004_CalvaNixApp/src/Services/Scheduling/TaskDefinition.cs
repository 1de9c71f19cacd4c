using System.Text.RegularExpressions;

namespace CalvaNix.App.Services.Scheduling;

/// <summary>
/// Everything the Windows scheduled task needs, as one value. <see cref="Arguments"/> names each
/// connection individually.
/// </summary>
/// <param name="ExePath">The executable the task starts.</param>
public sealed record TaskDefinition(string ExePath, TimeOnly At, IReadOnlyList<string> Connections)
{
    /// <summary>
    /// One '--backup "Name"' per connection, in the order given.
    /// </summary>
    public string Arguments => string.Join(" ", Connections.Select(c => "--backup " + Quoted(c)));

    private static string Quoted(string value)
    {
        // Each run of backslashes before a quote is doubled and the quote escaped, so a name like
        // a\"b reaches the task's argv unchanged.
        var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
        // Trailing backslashes are doubled so they do not escape the closing quote added next: a
        // name ending in \ ends in \\".
        escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
        return "\"" + escaped + "\"";
    }
}
