using CalvaNix.Core.Model;
using CalvaNix.Transport.Abstractions;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Engine.Dump;

/// <summary>
/// Backs up SQLite files (SPEC.md §6.4).
/// </summary>
public sealed class SqliteDumper
{
    private readonly ILogger<SqliteDumper> _logger;

    public SqliteDumper(ILogger<SqliteDumper> logger)
    {
        _logger = logger;
    }

    /// <summary>Copies every file of a SQLite database through the vps-sqlite.sh script.</summary>
    public async Task<DumpResult> DumpAsync(
        IRemoteExec exec,
        DatabaseSource database,
        Stream destination,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        // Rejects an empty path list up front, since the script would otherwise run with no files
        // to copy.
        if (database.Engine != DatabaseEngine.Sqlite || database.SqlitePaths.Count == 0)
            throw new ArgumentException($"'{database.Label}' has no SQLite files.", nameof(database));

        // Every path goes to vps-sqlite.sh in one run, so all files of the database land in the
        // same stream.
        var copy = await RemoteScriptRunner.StreamAsync(exec, "vps-sqlite.sh", database.SqlitePaths.ToArray(), destination, progress, cancellationToken)
            .ConfigureAwait(false);
        if (!copy.Result.Succeeded)
            throw DumpException.From($"SQLite copy of '{database.Label}' failed", copy.Result.ExitCode, copy.Result.StandardError);

        _logger.LogInformation("Copied {Count} SQLite file(s) for {Label}: {Bytes} bytes",
            database.SqlitePaths.Count, database.Label, copy.BytesWritten);
        // The expected count here is the number of files, not tables, which is what verification
        // of this dump can check.
        return new DumpResult(DumpRung.SshExec, "sqlite3", copy.BytesWritten, database.SqlitePaths.Count, Array.Empty<string>());
    }
}
