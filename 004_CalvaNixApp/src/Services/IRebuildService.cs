using CalvaNix.Storage.Repo;

namespace CalvaNix.App.Services;

/// <summary>
/// Rebuilds the configuration of a lost machine from a repository. Reading and applying are separate,
/// because both take the passphrase and the application should ask for it once.
/// </summary>
public interface IRebuildService
{
    /// <summary>Looks at what <paramref name="folder"/> holds to rebuild from.</summary>
    RebuildSource Inspect(string folder);

    /// <summary>Reads the configuration bundle from the source.</summary>
    Task<ConfigBundle.Bundle> ReadAsync(
        RebuildSource source, string? passphrase, CancellationToken cancellationToken);

    /// <summary>Applies the bundle, reporting progress as it goes.</summary>
    Task<RebuildReport> ApplyAsync(
        RebuildSource source, string? passphrase, ConfigBundle.Bundle bundle,
        Action<string> report, CancellationToken cancellationToken);
}
