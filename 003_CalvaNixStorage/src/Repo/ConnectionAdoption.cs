using CalvaNix.Core.Model;
using CalvaNix.Core.Secrets;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.Restic;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Storage.Repo;

/// <summary>
/// A connection added again (imported, retyped after a rebuild) takes over the backups the
/// repository still holds under its name, so its history does not start empty beside an orphan.
/// Snapshots are tagged with the connection's id, so taking them over means taking that id.
/// </summary>
public sealed class ConnectionAdoption
{
    private readonly RepositoryMaintenance _maintenance;
    private readonly ProfileStore _profiles;
    private readonly ISecretStore _secrets;
    private readonly ILogger<ConnectionAdoption> _logger;

    public ConnectionAdoption(RepositoryMaintenance maintenance, ProfileStore profiles, ISecretStore secrets,
        ILogger<ConnectionAdoption> logger)
    {
        _maintenance = maintenance;
        _profiles = profiles;
        _secrets = secrets;
        _logger = logger;
    }

    /// <summary>
    /// The profile with the id of the orphaned backups named like it, its stored secrets moved to
    /// that id; the profile unchanged when there are none or the repository cannot be read.
    /// </summary>
    public async Task<ConnectionProfile> AdoptAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        var known = _profiles.All.Select(p => p.Id).Append(profile.Id).ToHashSet();
        IReadOnlyList<OrphanedConnection> orphans;
        try
        {
            orphans = await _maintenance.FindOrphanedAsync(known, cancellationToken).ConfigureAwait(false);
        }
        catch (ResticException exception)
        {
            // Adding a connection must not fail because the backups could not be read.
            _logger.LogWarning(exception, "Backups of {Name} could not be looked for", profile.Name);
            return profile;
        }

        var orphan = orphans.FirstOrDefault(o => string.Equals(o.Name, profile.Name, StringComparison.OrdinalIgnoreCase));
        if (orphan is null)
        {
            return profile;
        }

        var adopted = profile with { Id = orphan.Id };
        // Credential references are built from the id, so the secrets typed for the profile follow it.
        foreach (var (from, to) in new[] { (profile.PasswordRef, adopted.PasswordRef), (profile.KeyPassphraseRef, adopted.KeyPassphraseRef) })
        {
            if (_secrets.Get(from) is { } secret)
            {
                _secrets.Set(to, secret);
                _secrets.Remove(from);
            }
        }

        _logger.LogInformation("{Name} takes over {Count} snapshot(s) left in the repository", profile.Name, orphan.Snapshots);
        return adopted;
    }
}
