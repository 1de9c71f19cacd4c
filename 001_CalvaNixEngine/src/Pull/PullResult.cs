namespace CalvaNix.Engine.Pull;

/// <summary>What one streamed pull delivered: bytes, the expected file count where known, and warnings.</summary>
public sealed record PullResult(long Bytes, int? ExpectedFiles, IReadOnlyList<string> Warnings);

/// <summary>A failure of the pull itself, with the remote exit code and error output where there was one.</summary>
public sealed class PullException : Exception
{
    public PullException(string message, int? exitCode, string standardError) : base(message)
    {
        ExitCode = exitCode;
        StandardError = standardError;
    }

    public int? ExitCode { get; }

    public string StandardError { get; }

    /// <summary>
    /// The message keeps only the last three non-empty stderr lines, joined with " | ". The full
    /// stderr stays in StandardError.
    /// </summary>
    internal static PullException From(string what, int? exitCode, string standardError)
    {
        var lines = standardError.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var tail = lines.Length == 0 ? "no error output" : string.Join(" | ", lines.TakeLast(3));
        // A null exit code is shown as "?".
        return new PullException($"{what} (exit {exitCode?.ToString() ?? "?"}): {tail}", exitCode, standardError);
    }
}
