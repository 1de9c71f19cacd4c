using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;
using CalvaNix.Engine.Dump;
using CalvaNix.Engine.RemoteScripts;
using CalvaNix.Transport.Abstractions;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Engine.Discovery;

/// <summary>What a hosting-account walk found: its sites with their databases, and what to tell the person.</summary>
public sealed record SiteDiscoveryResult(IReadOnlyList<Site> Sites, int DatabaseCount, IReadOnlyList<string> Notes)
{
    public string Headline => $"{Count(Sites.Count, "website")} and {Count(DatabaseCount, "database")} found.";

    /// <summary>"1 website", "3 websites".</summary>
    public static string Count(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";
}

/// <summary>
/// Finds the websites of a hosting account laid out as <c>~/domains/&lt;site&gt;/public_html</c>,
/// and each site's database from the config file its application keeps.
/// </summary>
public sealed class SiteDiscovery(ILogger<SiteDiscovery> logger)
{
    /// <summary>The config files <see cref="DbConfigParser"/> reads, relative to the document root.</summary>
    private static readonly string[] ConfigFiles =
        ["wp-config.php", "configurations/ossn.config.db.php", "application/config/database.php"];

    /// <summary>
    /// Sites and databases seen before keep their ids, labels and Enabled flags. With a shell, each
    /// database is counted through dbtool.sh, which also proves the config's login works.
    /// </summary>
    public async Task<SiteDiscoveryResult> DiscoverAsync(
        ConnectionProfile profile, IFileSystem fileSystem, IRemoteExec? exec, IReadOnlyList<Site> existing,
        CancellationToken cancellationToken)
    {
        var home = profile.Capabilities?.HomeDirectory
                   ?? await fileSystem.GetInitialDirectoryAsync(cancellationToken).ConfigureAwait(false);
        var domains = RemotePath.Combine(home, "domains");
        var notes = new List<string>();
        IReadOnlyList<RemoteEntry> folders = [];
        try { folders = await fileSystem.ListAsync(domains, cancellationToken).ConfigureAwait(false); }
        catch (RemotePathNotFoundException) { notes.Add($"There is no {domains} folder, so no websites were found."); }

        var sites = new List<Site>();
        foreach (var folder in folders.Where(f => f.IsDirectory).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
        {
            var old = existing.FirstOrDefault(s => s.RootPath == folder.FullPath);
            var publicHtml = RemotePath.Combine(folder.FullPath, "public_html");
            var hasDocRoot = await fileSystem.ExistsAsync(publicHtml, cancellationToken).ConfigureAwait(false);
            if (!hasDocRoot) notes.Add($"{folder.Name}: no public_html folder; the whole folder is backed up.");

            var databases = new List<DatabaseSource>();
            foreach (var name in ConfigFiles)
            {
                var config = RemotePath.Combine(hasDocRoot ? publicHtml : folder.FullPath, name);
                if (await fileSystem.ExistsAsync(config, cancellationToken).ConfigureAwait(false))
                    databases.Add(await DescribeAsync(fileSystem, exec, folder.Name, config, old, notes, cancellationToken).ConfigureAwait(false));
            }

            sites.Add((old ?? new Site { ConnectionId = profile.Id, Name = folder.Name, RootPath = folder.FullPath, Source = SiteSource.Detected })
                with { DocRoot = hasDocRoot ? "public_html" : null, Databases = databases });
        }

        var result = new SiteDiscoveryResult(sites, sites.Sum(s => s.Databases.Count), notes);
        logger.LogInformation("Site discovery on {Name}: {Headline}", profile.Name, result.Headline);
        return result;
    }

    /// <summary>
    /// One database from its config file. The name is read over SFTP; a config that cannot be
    /// read still gives a source (DatabaseName null), so the dump can try again with the shell.
    /// </summary>
    private static async Task<DatabaseSource> DescribeAsync(
        IFileSystem fileSystem, IRemoteExec? exec, string siteName, string config, Site? old,
        List<string> notes, CancellationToken cancellationToken)
    {
        string? databaseName = null;
        int? tables = null;
        try
        {
            databaseName = (await TunnelDumpRung.ReadConfigAsync(fileSystem, config, siteName, cancellationToken).ConfigureAwait(false)).Name;
        }
        catch (Exception failure) when (failure is DumpException or PermissionDeniedException) { notes.Add($"{siteName}: {failure.Message}"); }

        if (exec is not null)
        {
            var count = await RemoteScriptRunner.TextAsync(exec, Scripts.DbTool, ["count", config], cancellationToken).ConfigureAwait(false);
            var schema = count.Succeeded
                ? DiscoveryParsers.ParseSchemaLine(count.StandardOutput.Split('\n').FirstOrDefault(l => l.Trim().Length > 0))
                : null;
            if (schema is null)
                notes.Add($"{siteName}: the database in {RemotePath.GetFileName(config)} could not be reached (exit {count.ExitCode}): {count.StandardError.Trim()}");
            databaseName ??= schema?.Name;
            tables = schema?.TableCount;
        }

        var seen = old?.Databases.FirstOrDefault(d => d.ConfigPath == config);
        return (seen ?? new DatabaseSource
        {
            Label = databaseName ?? siteName, Engine = DatabaseEngine.MariaDb, Access = DatabaseAccessKind.ConfigFile, ConfigPath = config,
        }) with { DatabaseName = databaseName, LastTableCount = tables ?? seen?.LastTableCount };
    }
}
