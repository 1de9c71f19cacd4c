using CalvaNix.Core.Model;
using CalvaNix.Engine.Dump;
using CalvaNix.Engine.RemoteScripts;
using CalvaNix.Transport.Abstractions;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Engine.Discovery;

/// <summary>What a server walk found: the server record to store, and what to tell the person.</summary>
public sealed record ServerDiscoveryResult(Server Server, IReadOnlyList<string> Notes, string Headline);

/// <summary>
/// Takes stock of a server (a VPS rather than a hosting account) with one run of vps-discover.sh:
/// host facts, web roots, and the MariaDB, PostgreSQL and SQLite databases to back up.
/// </summary>
public sealed class ServerDiscovery(ILogger<ServerDiscovery> logger)
{
    /// <summary>
    /// Databases seen before keep their id, label and Enabled flag, and the server keeps its
    /// options; a database the server no longer has is dropped.
    /// </summary>
    public async Task<ServerDiscoveryResult> DiscoverAsync(
        ConnectionProfile profile, IRemoteExec exec, Server? existing, CancellationToken cancellationToken)
    {
        var run = await RemoteScriptRunner.TextAsync(exec, Scripts.VpsDiscover, [], cancellationToken).ConfigureAwait(false);
        // Exit 1: some facts could not be read; what was printed still counts.
        if (run.ExitCode is not (0 or 1))
            throw DumpException.From("Server discovery failed", run.ExitCode, run.StandardError);

        var (inventory, scriptNotes) = DiscoveryParsers.ParseInventory(run.StandardOutput, DateTimeOffset.UtcNow);
        var notes = scriptNotes.ToList();
        if (run.ExitCode == 1)
            notes.Add("Some server facts could not be read: " + run.StandardError.Trim());

        var old = existing?.Databases ?? [];
        DatabaseSource Keep(DatabaseSource found) =>
            old.FirstOrDefault(o => o.Engine == found.Engine && o.DatabaseName == found.DatabaseName
                                    && o.SqlitePaths.SequenceEqual(found.SqlitePaths)) is { } seen
                ? seen with { LastTableCount = found.LastTableCount }
                : found;

        List<DatabaseSource> databases =
        [
            .. inventory.MariaDbDatabases.Select(d => Keep(new DatabaseSource
            {
                Label = d.Name, Engine = DatabaseEngine.MariaDb, Access = DatabaseAccessKind.ServerSocket,
                DatabaseName = d.Name, LastTableCount = d.TableCount,
            })),
            .. inventory.PostgresDatabases.Select(d => Keep(new DatabaseSource
            {
                Label = d.Name, Engine = DatabaseEngine.Postgres, Access = DatabaseAccessKind.ServerSocket,
                DatabaseName = d.Name, LastTableCount = d.TableCount,
            })),
            .. inventory.SqliteFiles.Select(path => Keep(new DatabaseSource
            {
                Label = path, Engine = DatabaseEngine.Sqlite, Access = DatabaseAccessKind.SqliteFiles, SqlitePaths = [path],
            })),
        ];

        var server = (existing ?? new Server { ConnectionId = profile.Id, Name = profile.Name })
            with { Inventory = inventory, Databases = databases };
        var host = inventory.Hostname.Length > 0 ? inventory.Hostname : profile.Host;
        var headline = $"Found {SiteDiscoveryResult.Count(databases.Count, "database")} and "
                       + $"{SiteDiscoveryResult.Count(inventory.WebRoots.Count, "web root")} on {host}";
        logger.LogInformation("Server discovery on {Name}: {Headline}", profile.Name, headline);
        return new ServerDiscoveryResult(server, notes, headline);
    }
}
