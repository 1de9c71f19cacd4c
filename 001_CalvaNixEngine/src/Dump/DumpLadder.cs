using CalvaNix.Core.Model;
using CalvaNix.Transport.Abstractions;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Engine.Dump;

/// <summary>Everything one target can say about itself.</summary>
/// <param name="Exec">Null when the connection has no shell.</param>
/// <param name="OpenFileSystem">Opened only when the tunnel rung needs the remote files.</param>
/// <param name="HomeDirectory">The remote home directory the tunnel rung works from.</param>
public sealed record DumpTarget(
    ConnectionProfile Profile,
    IRemoteExec? Exec,
    Func<CancellationToken, Task<IFileSystem>> OpenFileSystem,
    string HomeDirectory)
{
    /// <summary>
    /// Wraps an already open file system so callers without lazy opening can build a target.
    /// </summary>
    public DumpTarget(ConnectionProfile profile, IRemoteExec? exec, IFileSystem fileSystem, string homeDirectory)
        : this(profile, exec, _ => Task.FromResult(fileSystem), homeDirectory)
    {
    }
}

/// <summary>
/// The rung order, written down: rung 1 is the dump itself, run through the shell the
/// profile hands us; rung 3a is the same dump over an SSH tunnel, tried when the
/// connection has no shell or the tool is missing on it.
/// </summary>
public sealed class DumpLadder(
    SshDumpRung sshDump,
    TunnelDumpRung tunnelDump,
    PostgresDumper postgres,
    SqliteDumper sqlite,
    ILogger<DumpLadder> logger)
{
    public async Task<DumpResult> DumpAsync(
        DumpTarget target,
        DatabaseSource database,
        Stream destination,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        // Only MySQL has a fallback; Postgres and SQLite need a shell and fail at once without
        // one.
        switch (database.Engine)
        {
            case DatabaseEngine.Postgres:
                return await postgres
                    .DumpAsync(RequireShell(target, database), database, destination, progress, cancellationToken)
                    .ConfigureAwait(false);

            case DatabaseEngine.Sqlite:
                return await sqlite
                    .DumpAsync(RequireShell(target, database), database, destination, progress, cancellationToken)
                    .ConfigureAwait(false);

            // A MariaDB source on the server's socket goes through the shell rung only, never
            // the tunnel rung, which needs a config file's credentials.
            case DatabaseEngine.MariaDb when database.Access is DatabaseAccessKind.ServerSocket:
                return await sshDump
                    .DumpAsync(RequireShell(target, database), database, destination, progress, cancellationToken)
                    .ConfigureAwait(false);

            case DatabaseEngine.MariaDb:
                return await DumpFromConfigAsync(target, database, destination, progress, cancellationToken)
                    .ConfigureAwait(false);

            default:
                throw new ArgumentOutOfRangeException(nameof(database), database.Engine, "Unknown database engine.");
        }
    }

    private async Task<DumpResult> DumpFromConfigAsync(
        DumpTarget target,
        DatabaseSource database,
        Stream destination,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        // Kept so a tunnel failure can be reported together with why the shell rung was skipped.
        DumpToolMissingException? rungOneFailure = null;
        if (target.Exec is not null)
        {
            try
            {
                return await sshDump
                    .DumpAsync(target.Exec, database, destination, progress, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (DumpToolMissingException failure)
            {
                // Only a missing tool moves on to rung 3a; every other failure propagates.
                rungOneFailure = failure;
                logger.LogInformation(
                    "Rung 1 unavailable for {Label} ({Message}); trying rung 3a through a tunnel",
                    database.Label,
                    failure.Message);
                // Rung 3a starts over on an empty destination.
                if (destination.CanSeek)
                {
                    // A non-seekable destination cannot be cleared, so any bytes rung 1 wrote stay
                    // ahead of rung 3a's output.
                    destination.SetLength(0);
                }
            }
        }

        // Reached both when there is no shell and when rung 1 found its tool missing.
        if (!target.Profile.UsesSsh)
        {
            throw new DumpException(
                $"'{database.Label}' cannot be dumped: the connection has no shell and no SSH (FTP-only hosts arrive with rung 4).",
                null,
                "");
        }

        try
        {
            // The file system is opened only here, so a successful rung 1 never opens it.
            var fileSystem = await target.OpenFileSystem(cancellationToken).ConfigureAwait(false);
            return await tunnelDump
                .DumpAsync(target.Profile, fileSystem, target.HomeDirectory, database, destination, progress, cancellationToken)
                .ConfigureAwait(false);
        }
        // Both rungs keep their own words: neither failure is a trustworthy summary
        // of the pair.
        catch (DumpException failure) when (rungOneFailure is not null)
        {
            // The exception keeps rung 3a's exit code and stderr; rung 1's survive only in the
            // message text.
            throw new DumpException(
                $"rung 1: {rungOneFailure.Message}; rung 3a: {failure.Message}",
                failure.ExitCode,
                failure.StandardError);
        }
    }

    private static IRemoteExec RequireShell(DumpTarget target, DatabaseSource database) =>
        target.Exec ?? throw new DumpException(
            $"'{database.Label}' needs shell access on this connection ({database.Engine} over {database.Access}).",
            null,
            "");
}
