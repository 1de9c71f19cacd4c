using CalvaNix.Storage.Restic;
using CalvaNix.Storage.Stages;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Storage.Repo;

/// <summary>
/// Retires the snapshots of a connection that no longer exists, and finds the connections a
/// repository holds snapshots of that the settings no longer describe.
///
/// Only snapshots are forgotten. What <c>restic forget</c> removes is reclaimed later by
/// <c>restic prune</c>, which is not run here.
/// </summary>
public sealed class RepositoryMaintenance
{
    private readonly RepositorySetup _setup;
    private readonly ILogger<RepositoryMaintenance> _logger;

    public RepositoryMaintenance(RepositorySetup setup, ILogger<RepositoryMaintenance> logger)
    {
        _setup = setup;
        _logger = logger;
    }

    /// <summary>
    /// Removes every snapshot a single connection took, from the local repository and, when it
    /// exists, the offsite one. Returns how many snapshots were removed; zero is normal for a
    /// connection that had never been backed up.
    /// </summary>
    public async Task<int> ForgetConnectionAsync(Guid connectionId, CancellationToken cancellationToken)
    {
        // Nothing is forgotten and zero is returned until the repository is ready, so a connection
        // deleted before setup leaves nothing to undo.
        if (_setup.State != RepositoryState.Ready)
        {
            return 0;
        }

        var forgotten = 0;

        var repositories = new List<ResticRepository> { _setup.OpenLocal() };

        var layout = _setup.Layout;
        if (layout is not null && layout.OffsiteRepoExists)
        {
            var offsite = _setup.OpenOffsite();
            if (offsite is not null)
            {
                repositories.Add(offsite);
            }
        }

        foreach (var repository in repositories)
        {
            var ids = new List<string>();

            // Snapshots under both the connection tag and the sync tag belong to the connection,
            // and both are gathered before any is forgotten.
            foreach (var tag in new[] { SnapshotStage.ConnectionTag(connectionId), SnapshotStage.SyncTag(connectionId) })
            {
                var matching = await repository.SnapshotsAsync(null, [tag], cancellationToken).ConfigureAwait(false);

                ids.AddRange(matching.Select(s => s.Id));
            }

            if (ids.Count == 0)
            {
                continue;
            }

            // One forget call per repository; if the local one throws, the offsite one is not
            // reached.
            await repository.ForgetSnapshotsAsync(ids, cancellationToken).ConfigureAwait(false);

            forgotten += ids.Count;

            _logger.LogInformation(
                "Forgot {Count} snapshot(s) of connection {Id} in {Repository}", ids.Count, connectionId, repository.Path);
        }

        return forgotten;
    }

    /// <summary>
    /// The connections the local repository holds snapshots of but the settings no longer describe.
    /// Ordered by name, with a count of how many snapshots each has, and empty when the repository
    /// is not ready or holds nothing unknown.
    /// </summary>
    public async Task<IReadOnlyList<OrphanedConnection>> FindOrphanedAsync(
        IReadOnlySet<Guid> known,
        CancellationToken cancellationToken)
    {
        if (_setup.State != RepositoryState.Ready)
        {
            return Array.Empty<OrphanedConnection>();
        }

        // Every backup is tagged with the connection it is of, so this is one pass over the
        // snapshot list and reads no tree.
        var snapshots = await _setup.OpenLocal().SnapshotsAsync(null, null, cancellationToken).ConfigureAwait(false);

        return Orphans(snapshots, known);
    }

    /// <summary>
    /// Removes what <see cref="FindOrphanedAsync"/> found, one connection at a time, and returns
    /// how many snapshots were forgotten in all.
    /// </summary>
    public async Task<int> ForgetOrphanedAsync(IEnumerable<Guid> connectionIds, CancellationToken cancellationToken)
    {
        var forgotten = 0;

        foreach (var connectionId in connectionIds)
        {
            // A failure partway through stops the loop, and connections already handled stay
            // forgotten.
            forgotten += await ForgetConnectionAsync(connectionId, cancellationToken).ConfigureAwait(false);
        }

        return forgotten;
    }

    /// <summary>
    /// Reads a connection back off a snapshot's tag, which is what lets a repository be worked on
    /// without reading any of its trees. Null for a tag that names no connection.
    /// </summary>
    public static Guid? ConnectionIdOf(string tag)
    {
        // These prefixes have to match the tags SnapshotStage writes, or orphans go unseen.
        foreach (var prefix in new[] { "conn:", "sync:" })
        {
            if (tag.StartsWith(prefix, StringComparison.Ordinal)
                && Guid.TryParseExact(tag[prefix.Length..], "N", out var id))
            {
                return id;
            }
        }

        return null;
    }

    /// <summary>
    /// What a repository holds that the settings no longer describe, named by the machine that
    /// wrote it, counted, and ordered by name.
    /// </summary>
    public static IReadOnlyList<OrphanedConnection> Orphans(
        IReadOnlyList<ResticSnapshot> snapshots,
        IReadOnlySet<Guid> known)
    {
        var orphans = new Dictionary<Guid, (string Name, int Snapshots)>();

        foreach (var snapshot in snapshots)
        {
            foreach (var tag in snapshot.Tags ?? Array.Empty<string>())
            {
                if (ConnectionIdOf(tag) is not { } id || known.Contains(id))
                {
                    continue;
                }

                // The first snapshot seen for an id supplies its name; a snapshot with no host
                // name falls back to the first eight characters of the id in "N" form.
                var existing = orphans.TryGetValue(id, out var found) ? found : (string.IsNullOrEmpty(snapshot.Hostname) ? id.ToString("N")[..8] : snapshot.Hostname, 0);

                orphans[id] = (existing.Item1, existing.Item2 + 1);
                // Stops after the first orphaned connection tag, so a snapshot carrying both a
                // conn and a sync tag is counted once.
                break;
            }
        }

        return orphans
            .Select(pair => new OrphanedConnection(pair.Key, pair.Value.Name, pair.Value.Snapshots))
            .OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

/// <summary>
/// A snapshot set a repository holds for a connection this instance no longer has.
/// </summary>
public sealed record OrphanedConnection(Guid Id, string Name, int Snapshots);
