namespace CalvaNix.Engine.Dump;

/// <summary>
/// What the child actually said, and what it returned. The caller decides how much
/// of it belongs in a catalog; this type refuses to decide which exit codes are
/// acceptable, because that decision is the mechanism's.
/// </summary>
public class DumpException(string message, int? exitCode, string standardError) : Exception(message)
{
    public int? ExitCode { get; } = exitCode;
    public string StandardError { get; } = standardError;

    internal static DumpException From(string what, int? exitCode, string standardError)
    {
        var tail = Tail(standardError);
        // Exit 2 or 3 is read as a configuration failure and 4 as a missing tool; the ladder falls
        // back only on 4, so these codes are the contract with the dump mechanisms.
        return exitCode switch
        {
            2 or 3 => new DumpConfigException($"{what}: {tail}", exitCode, standardError),
            4 => new DumpToolMissingException($"{what}: {tail}", exitCode, standardError),
            _ => new DumpException($"{what} (exit {exitCode?.ToString() ?? "?"}): {tail}", exitCode, standardError),
        };
    }

    private static string Tail(string text)
    {
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Only the last three non-blank lines are kept, joined by " | ", to keep the message
        // short; the full stderr remains in StandardError.
        return lines.Length == 0 ? "no error output" : string.Join(" | ", lines.TakeLast(3));
    }
}

/// <summary>A dump that failed on its configuration: credentials or connection.</summary>
public sealed class DumpConfigException(string message, int? exitCode, string standardError)
    : DumpException(message, exitCode, standardError);

/// <summary>A dump that could not run because its tool is missing on the target.</summary>
public sealed class DumpToolMissingException(string message, int? exitCode, string standardError)
    : DumpException(message, exitCode, standardError);
