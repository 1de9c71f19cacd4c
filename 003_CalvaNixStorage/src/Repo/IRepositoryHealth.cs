namespace CalvaNix.Storage.Repo;

/// <summary>What a backup asks of the repositories before it starts: do they open, and is there room.</summary>
public interface IRepositoryHealth
{
    Task<RepositoryProbe> ProbeAsync(CancellationToken cancellationToken);

    SpaceCheck CheckSpace(long? lastDataAdded);
}
