using CalvaNix.Storage.Repo;

namespace CalvaNix.App.Services;

/// <summary>
/// Builds the repositories before the first backup, so the user does it deliberately with a
/// passphrase rather than discovering one was missing partway through a backup.
/// </summary>
public interface IRepositoryBuilder
{
    /// <summary>What exists, for the app to check before it tries to back up.</summary>
    RepositoryState State { get; }

    /// <summary>The local repository's folder.</summary>
    string? LocalRepoPath { get; }

    /// <summary>The offsite repository's folder.</summary>
    string? OffsiteRepoPath { get; }

    /// <summary>Creates the local repository with <paramref name="passphrase"/>.</summary>
    Task CreateLocalAsync(string passphrase, CancellationToken cancellationToken);

    /// <summary>Creates an offsite repository at a chosen folder.</summary>
    Task CreateOffsiteAsync(string offsiteFolder, CancellationToken cancellationToken);
}
