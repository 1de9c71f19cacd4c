using CalvaNix.Core.Model;
using CalvaNix.Engine.Common;
using CalvaNix.Transport.Abstractions;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Engine.Dump;

/// <summary>
/// Dumps Postgres databases (SPEC.md §6.3).
/// </summary>
public sealed class PostgresDumper
{
    private readonly ILogger<PostgresDumper> _logger;

    public PostgresDumper(ILogger<PostgresDumper> logger)
    {
        _logger = logger;
    }

    /// <summary>Dumps one named database with pg_dump.</summary>
    public async Task<DumpResult> DumpAsync(
        IRemoteExec exec,
        DatabaseSource database,
        Stream destination,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        // Only a named Postgres database can go to pg_dump; cluster-wide globals go through
        // DumpGlobalsAsync instead.
        if (database.Engine != DatabaseEngine.Postgres || database.DatabaseName is null)
            throw new ArgumentException($"'{database.Label}' is not a named Postgres database.", nameof(database));

        var warnings = new List<string>();

        // Table count for the catalogue; failure to count is only a warning, except exit 4.
        var count = await RemoteScriptRunner.TextAsync(exec, "vps-pg.sh", new[] { "count", database.DatabaseName }, cancellationToken)
            .ConfigureAwait(false);
        int? expected;
        // Counting runs before the dump so a database that cannot be reached stops here, before
        // any bytes land in the destination.
        if (count.Succeeded)
        {
            // FirstInteger may still give null when the first non-blank line is not a number, and
            // that case adds no warning.
            expected = RemoteScriptRunner.FirstInteger(count.StandardOutput);
        }
        else if (count.ExitCode == 4)
        {
            // Exit 4 from the count means the dump cannot work either, so it fails now rather than
            // after a partial stream.
            throw DumpException.From($"Cannot dump '{database.Label}'", count.ExitCode, count.StandardError);
        }
        else
        {
            // A null count leaves verification without a table total; the warning travels in the
            // result so the caller sees why.
            expected = null;
            warnings.Add($"Table count for '{database.Label}' unavailable (exit {count.ExitCode}).");
        }

        var dump = await RemoteScriptRunner.StreamAsync(exec, "vps-pg.sh", new[] { "dump", database.DatabaseName }, destination, progress, cancellationToken)
            .ConfigureAwait(false);
        // A failed dump may already have written bytes to the destination; the caller owns
        // discarding them.
        if (!dump.Result.Succeeded)
            throw DumpException.From($"Dump of '{database.Label}' failed", dump.Result.ExitCode, dump.Result.StandardError);

        _logger.LogInformation("Dumped Postgres {Label}: {Bytes} bytes, {Expected} tables expected",
            database.Label, dump.BytesWritten, expected);
        return new DumpResult(DumpRung.SshExec, "pg_dump", dump.BytesWritten, expected, warnings);
    }

    /// <summary>Dumps cluster-wide globals with pg_dumpall.</summary>
    public async Task<DumpResult> DumpGlobalsAsync(
        IRemoteExec exec,
        Stream destination,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        var dump = await RemoteScriptRunner.StreamAsync(exec, "vps-pg.sh", new[] { "globals" }, destination, progress, cancellationToken)
            .ConfigureAwait(false);
        if (!dump.Result.Succeeded)
            throw DumpException.From("Dump of Postgres globals failed", dump.Result.ExitCode, dump.Result.StandardError);

        // Globals carry no table count, so expected is null and there are no warnings.
        return new DumpResult(DumpRung.SshExec, "pg_dumpall", dump.BytesWritten, null, Array.Empty<string>());
    }
}

/// <summary>Shared plumbing for the embedded remote dump scripts.</summary>
internal static class RemoteScriptRunner
{
    /// <summary>
    /// Streams the script's stdout into the destination through a counting wrapper, so BytesWritten
    /// counts only stdout bytes.
    /// </summary>
    public static async Task<(ExecResult Result, long BytesWritten)> StreamAsync(
        IRemoteExec exec,
        string script,
        string[] arguments,
        Stream destination,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        var counting = new CountingStream(destination, progress);
        // The script body is fed to the remote command as stdin and disposed once the run ends.
        using var input = RemoteScripts.Scripts.Open(script);
        var result = await exec.RunAsync(RemoteScripts.Scripts.CommandLine(arguments), input, counting, cancellationToken)
            .ConfigureAwait(false);
        // Flushing the underlying destination, not just the wrapper, makes the returned byte count
        // match what has reached the destination.
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        return (result, counting.BytesWritten);
    }

    /// <summary>
    /// Text variant for short outputs such as counts; stdout is returned whole rather than
    /// streamed.
    /// </summary>
    public static Task<ExecTextResult> TextAsync(IRemoteExec exec, string script, string[] arguments, CancellationToken cancellationToken)
        => exec.RunTextAsync(RemoteScripts.Scripts.CommandLine(arguments), RemoteScripts.Scripts.Get(script), cancellationToken);

    /// <summary>The first integer on the first non-blank line of <paramref name="text"/>.</summary>
    public static int? FirstInteger(string text)
    {
        // Splitting on '\n' alone works for CRLF output too, because Trim removes the trailing
        // '\r'.
        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0)
                continue;
            // Only the first whitespace-separated token counts, e.g. "12\tpublic" gives 12; a
            // non-numeric first token gives null and later lines are never tried.
            var first = trimmed.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];
            return int.TryParse(first, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
        }
        return null;
    }

    /// <summary>Pulls the tool name out of a dump script's stderr, e.g. the "with" part of a DUMPING line.</summary>
    public static string? ToolFromStderr(string standardError)
    {
        foreach (var line in standardError.Split('\n'))
        {
            // Only lines beginning "DUMPING " and containing " with " qualify; the first such line
            // wins.
            if (!line.StartsWith("DUMPING ", StringComparison.Ordinal) || !line.Contains(" with ", StringComparison.Ordinal))
                continue;
            // LastIndexOf takes the text after the final " with ", e.g. "DUMPING shop with
            // mariadb-dump" gives "mariadb-dump".
            var index = line.LastIndexOf(" with ", StringComparison.Ordinal) + " with ".Length;
            return line[index..].Trim();
        }
        return null;
    }
}
