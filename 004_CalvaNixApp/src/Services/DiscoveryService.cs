/*
 * Connects to a server profile, probes what it can do when that is not yet known, then finds
 * either its websites (when the probe reports a domains layout) or the server's own databases. It
 * returns both the raw result and a view model the user can edit. Apply later writes that edited
 * result into the backup catalog, so it takes the Discovered value that DiscoverAsync produced.
 * TestAsync runs the same probe but only returns the updated profile, while DiscoverAsync saves
 * newly probed capabilities to the profile store.
 */
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Engine.Discovery;
using CalvaNix.Transport;
using CalvaNix.Transport.Probe;

using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Services;

public sealed class DiscoveryService : IDiscoveryService
{
    private readonly IConnectionFactory _connections;
    private readonly SiteDiscovery _siteDiscovery;
    private readonly ServerDiscovery _serverDiscovery;
    private readonly CapabilityProbe _probe;
    private readonly ProfileStore _profiles;
    private readonly BackupCatalogStore _catalog;
    private readonly ILogger<DiscoveryService> _logger;
    /// <summary>
    /// Optional; when it is absent, no allowance or license note is computed and a server is never
    /// marked as not covered.
    /// </summary>
    private readonly ILicenseService? _license;

    public DiscoveryService(
        IConnectionFactory connections,
        SiteDiscovery siteDiscovery,
        ServerDiscovery serverDiscovery,
        CapabilityProbe probe,
        ProfileStore profiles,
        BackupCatalogStore catalog,
        ILogger<DiscoveryService> logger,
        ILicenseService? license = null)
    {
        _license = license;
        _connections = connections;
        _siteDiscovery = siteDiscovery;
        _serverDiscovery = serverDiscovery;
        _probe = probe;
        _profiles = profiles;
        _catalog = catalog;
        _logger = logger;
    }

    /// <summary>
    /// Opens both channels, probes them, and returns a copy of the profile with fresh capabilities
    /// and shortcuts and LoginRefusedAt cleared; nothing is stored here, so saving the result is up
    /// to the caller.
    /// </summary>
    public async Task<ConnectionProfile> TestAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        await using var fileSystem = await _connections.OpenFileSystemAsync(profile, cancellationToken);
        await using var exec = await _connections.OpenExecAsync(profile, cancellationToken);
        var report = await _probe.ProbeAsync(fileSystem, exec, cancellationToken);
        return WithProbe(profile, report) with { LoginRefusedAt = null };
    }

    public async Task<Discovered> DiscoverAsync(
        ConnectionProfile profile, Action<string>? report, CancellationToken cancellationToken)
    {
        // The stored copy wins over the one passed in, so capabilities probed on an earlier run
        // are reused and the probe below is skipped.
        profile = _profiles.Find(profile.Id) ?? profile;

        report?.Invoke($"Connecting to {profile.Name}…");
        await using var fileSystem = await _connections.OpenFileSystemAsync(profile, cancellationToken);
        await using var exec = await _connections.OpenExecAsync(profile, cancellationToken);

        if (profile.Capabilities is null)
        {
            report?.Invoke($"Checking what {profile.Name} can do…");
            var probe = await _probe.ProbeAsync(fileSystem, exec, cancellationToken);
            profile = WithProbe(profile, probe);
            _profiles.Upsert(profile);
        }

        // The null-forgiving operator relies on the block above having filled Capabilities
        // whenever it was missing.
        if (profile.Capabilities!.HasDomainsLayout)
        {
            report?.Invoke($"Looking for websites on {profile.Name}…");
            var result = await _siteDiscovery.DiscoverAsync(
                profile, fileSystem, exec, _catalog.SitesFor(profile.Id), cancellationToken);
            var allowance = _license?.Allowance(profile.Id);
            return new Discovered(profile,
                ViewModels.DiscoveryViewModel.ForSites(profile, result, allowance,
                    _license is not null ? Infrastructure.LicenseWords.CapNote(_license.State) : null),
                result, null);
        }

        // Server discovery needs the exec channel; without one the method returns null rather than
        // a Discovered value.
        if (exec is null)
        {
            return null;
        }

        report?.Invoke($"Looking over the server {profile.Name}…");
        var server = await _serverDiscovery.DiscoverAsync(
            profile, exec, _catalog.ServerFor(profile.Id), cancellationToken);
        // Not licensed for this server: it is reported, not backed up.
        var notCovered = _license is not null && _license.Allowance(profile.Id) == 0
            ? Infrastructure.LicenseWords.ServerNotCovered(_license.State)
            : null;
        // Sites stays null here, which is how Apply tells a server result from a site result.
        return new Discovered(profile,
            ViewModels.DiscoveryViewModel.ForServer(profile, server, notCovered), null, server);
    }

    public void Apply(Discovered discovered)
    {
        var profile = discovered.Profile;
        if (discovered.Sites is { } result)
        {
            var merged = discovered.ViewModel.ApplyToSites(result.Sites);

            // Only catalog sites marked Detected that the merged list no longer contains are
            // removed; sites from any other source are kept even when discovery did not find them
            // again.
            var stale = _catalog.SitesFor(profile.Id)
                .Where(s => s.Source == SiteSource.Detected
                    && merged.All(n => n.Id != s.Id))
                .ToList();

            _catalog.UpsertSites(merged);
            foreach (var site in stale)
            {
                _catalog.RemoveSite(site.Id);
            }

            _logger.LogInformation("Catalog for {Name}: {Sites} site(s), {Databases} database(s)",
                profile.Name, merged.Count, merged.Sum(s => s.Databases.Count));
        }
        else if (discovered.Server is { } server)
        {
            var merged = discovered.ViewModel.ApplyToServer(server.Server);
            _catalog.UpsertServer(merged);
            _logger.LogInformation("Catalog for {Name}: server with {Databases} database(s)",
                profile.Name, merged.Databases.Count);
        }
    }

    /// <summary>
    /// Keeps every manual shortcut and adds the detected ones at other paths, while shortcuts
    /// detected earlier are replaced. For example, a manual /var/www plus detected /var/www and
    /// /home gives /var/www (manual), then /home (detected).
    /// </summary>
    private static ConnectionProfile WithProbe(ConnectionProfile profile, ProbeReport report)
    {
        // A shortcut the user typed themselves beats a detected one at the same place.
        var manual = profile.Shortcuts.Where(s => s.Source == ShortcutSource.Manual).ToList();
        return profile with
        {
            Capabilities = report.Capabilities,
            Shortcuts =
            [
                .. manual,
                .. report.Shortcuts.Where(d => manual.All(m => m.Path != d.Path))
            ]
        };
    }
}
