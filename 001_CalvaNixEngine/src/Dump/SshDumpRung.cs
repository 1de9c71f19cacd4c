using Microsoft.Extensions.Logging;
using CalvaNix.Core.Model;
using CalvaNix.Engine.Discovery;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Engine.Dump;

/// <summary>
/// Rung 1: mariadb-dump inside the VPS over an exec channel (SPEC.md §6.2). Streams the
/// dump to the writer as stdout and pulls the tool's name out of the channel stderr.
/// Used for MariaDB/MySQL only; Postgres and SQLite have rungs of their own (SPEC.md §6.3-§6.4).
/// </summary>
public sealed class SshDumpRung
{
    private readonly ILogger<SshDumpRung> _logger;

    public SshDumpRung(ILogger<SshDumpRung> logger)
    {
        _logger = logger;
    }

    /// <summary>Dumps one database, streaming bytes from the channel into <paramref name="destination"/>.</summary>
    public async Task<DumpResult> DumpAsync(
        IRemoteExec exec,
        DatabaseSource database,
        Stream destination,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        // Only MariaDB/MySQL sources get through; the access kind then picks the helper script.
        if (database.Engine != DatabaseEngine.MariaDb)
            throw new ArgumentException($"Rung 1 dumps MariaDB/MySQL databases only; '{database.Label}' is {database.Engine}.", nameof(database));

        var warnings = new List<string>();
        int? expected;
        string script;
        string[] arguments;

        switch (database.Access)
        {
            // ConfigFile sources are reached through the site's config file, so dbtool.sh gets the
            // config path rather than a name.
            case DatabaseAccessKind.ConfigFile:
                {
                    var configPath = database.ConfigPath ?? throw new ArgumentException($"'{database.Label}' has no config path.", nameof(database));
                    expected = await CountAsync(exec, "dbtool.sh", new[] { "count", configPath }, database.Label, warnings, cancellationToken).ConfigureAwait(false);
                    script = "dbtool.sh";
                    arguments = new[] { "dump", configPath };
                    break;
                }
            // ServerSocket sources are named directly and handled by vps-mariadb.sh.
            case DatabaseAccessKind.ServerSocket:
                {
                    var name = database.DatabaseName ?? throw new ArgumentException($"'{database.Label}' has no database name.", nameof(database));
                    expected = await CountAsync(exec, "vps-mariadb.sh", new[] { "count", name }, database.Label, warnings, cancellationToken).ConfigureAwait(false);
                    script = "vps-mariadb.sh";
                    arguments = new[] { "dump", name };
                    break;
                }
            default:
                throw new ArgumentException($"Rung 1 cannot dump '{database.Label}' ({database.Access}).", nameof(database));
        }

        // The count has already succeeded or only warned by this point, so a hard access error
        // never starts a stream.
        var dump = await RemoteScriptRunner.StreamAsync(exec, script, arguments, destination, progress, cancellationToken)
            .ConfigureAwait(false);
        if (!dump.Result.Succeeded)
            throw DumpException.From($"Dump of '{database.Label}' failed", dump.Result.ExitCode, dump.Result.StandardError);

        // The tool name reported by the script wins; "mariadb-dump" is used only when no DUMPING
        // line is found.
        var tool = RemoteScriptRunner.ToolFromStderr(dump.Result.StandardError) ?? "mariadb-dump";
        _logger.LogInformation("Dumped {Label} with {Tool}: {Bytes} bytes, {Expected} tables expected",
            database.Label, tool, dump.BytesWritten, expected);
        return new DumpResult(DumpRung.SshExec, tool, dump.BytesWritten, expected, warnings);
    }

    /// <summary>
    /// One dump of every MariaDB user and its grants (SPEC.md §6.2).
    /// </summary>
    public async Task<DumpResult> DumpUsersAsync(
        IRemoteExec exec,
        Stream destination,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        var dump = await RemoteScriptRunner.StreamAsync(exec, "vps-mariadb.sh", new[] { "users" }, destination, progress, cancellationToken)
            .ConfigureAwait(false);
        if (!dump.Result.Succeeded)
            throw DumpException.From("Dump of MariaDB users and grants failed", dump.Result.ExitCode, dump.Result.StandardError);

        // A users-and-grants dump has no table count to check.
        return new DumpResult(DumpRung.SshExec, "mariadb-dump", dump.BytesWritten, null, Array.Empty<string>());
    }

    private async Task<int?> CountAsync(
        IRemoteExec exec,
        string script,
        string[] arguments,
        string label,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        var count = await RemoteScriptRunner.TextAsync(exec, script, arguments, cancellationToken).ConfigureAwait(false);
        if (count.Succeeded)
        {
            // A schema line that fails to parse gives null, like the other script's unreadable
            // count, so verification checks the completion marker only.
            return script == "dbtool.sh"
                // dbtool reports its count on its first non-blank schema line.
                ? DiscoveryParsers.ParseSchemaLine(count.StandardOutput.Split('\n').FirstOrDefault(l => l.Trim().Length > 0))
                    ?.TableCount
                : RemoteScriptRunner.FirstInteger(count.StandardOutput);
        }

        // Exits 2 to 4 are not soft failures; each means we cannot dump.
        if (count.ExitCode is 4 or 2 or 3)
            throw DumpException.From($"Cannot dump '{label}'", count.ExitCode, count.StandardError);

        // Any other exit only warns, and the returned null tells verification to check the
        // completion marker only.
        warnings.Add($"Table count for '{label}' unavailable (exit {count.ExitCode}); verification will check the completion marker only.");
        _logger.LogWarning("Count for {Label} failed (exit {Code}): {Error}", label, count.ExitCode, count.StandardError.Trim());
        return null;
    }
}
