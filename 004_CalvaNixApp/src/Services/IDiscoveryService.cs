using CalvaNix.Core.Model;

namespace CalvaNix.App.Services;

/// <summary>
/// Connects to a server to find out what to back up and how, and applies what it finds only after
/// the user has reviewed it.
/// </summary>
public interface IDiscoveryService
{
    /// <summary>Tests a connection and returns the profile with the test's outcome.</summary>
    Task<ConnectionProfile> TestAsync(ConnectionProfile profile, CancellationToken cancellationToken);

    /// <summary>
    /// Connects and finds out what lives where on the server, reporting progress as it happens.
    /// </summary>
    Task<Discovered> DiscoverAsync(
        ConnectionProfile profile, Action<string> report, CancellationToken cancellationToken);

    /// <summary>Applies what the user has accepted.</summary>
    void Apply(Discovered discovered);
}
