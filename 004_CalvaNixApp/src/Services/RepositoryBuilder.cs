/*
 * Hands a RepositorySetup to callers through IRepositoryBuilder by forwarding each member to it.
 * State and the local and offsite repository paths are read from the setup and its layout, and
 * both create calls pass straight through with their arguments. The two paths are null while the
 * setup has no layout.
 */
using CalvaNix.Storage.Repo;

namespace CalvaNix.App.Services;

/// <summary>The job's seam over the two record-of-last-resort jobs <see cref="IRepositoryBuilder"/> describes.</summary>
public sealed class RepositoryBuilder : IRepositoryBuilder
{
    /// <summary>
    /// The one object every call goes to; this class keeps no state of its own.
    /// </summary>
    private readonly RepositorySetup _setup;

    public RepositoryBuilder(RepositorySetup setup) => _setup = setup;

    /// <inheritdoc cref="IRepositoryBuilder.State"/>
    public RepositoryState State => _setup.State;

    /// <inheritdoc cref="IRepositoryBuilder.LocalRepoPath"/>
    public string? LocalRepoPath => _setup.Layout?.LocalRepo;

    /// <inheritdoc cref="IRepositoryBuilder.OffsiteRepoPath"/>
    public string? OffsiteRepoPath => _setup.Layout?.OffsiteRepo;

    /// <inheritdoc cref="IRepositoryBuilder.CreateLocalAsync"/>
    public Task CreateLocalAsync(string passphrase, CancellationToken cancellationToken) =>
        _setup.CreateLocalAsync(passphrase, cancellationToken);

    /// <inheritdoc cref="IRepositoryBuilder.CreateOffsiteAsync"/>
    public Task CreateOffsiteAsync(string offsiteFolder, CancellationToken cancellationToken) =>
        _setup.CreateOffsiteAsync(offsiteFolder, cancellationToken);
}
