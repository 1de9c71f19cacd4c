using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Restic;
using CalvaNix.Storage.Stages;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Storage.History;

/// <summary>One way a file appears in the repository history, with its stored metadata.</summary>
public sealed record FileVersion(ResticSnapshot Snapshot, long? Size, DateTimeOffset? Mtime);

/// <summary>
/// Reads the backup history back out of a connection's repository, for the Restore window.
/// </summary>
/// <remarks>
/// <para>
/// This service only reads the repositories; restore reads files through
/// <see cref="SnapshotFileSystem"/>.
/// </para>
/// <para>
/// Index building (one <c>restic ls</c> per snapshot) is the expensive part of browsing, so a small
/// most-recently-used cache keeps the last few indexes resident.
/// </para>
/// </remarks>
public sealed class HistoryService
{
	/// <summary>Snapshot indexes kept resident.</summary>
	public const int IndexCacheSize = 3;

	private readonly RepositorySetup _setup;
	private readonly BackupCatalogStore _catalog;
	private readonly ILogger<HistoryService> _logger;
	/// <summary>
	/// One lock guards both caches; awaits run outside it so restic calls never hold the gate.
	/// </summary>
	private readonly object _gate = new();
	/// <summary>
	/// Keyed by location too, because the local and offsite repositories can hold different
	/// snapshot sets.
	/// </summary>
	private readonly Dictionary<(Guid Connection, bool Offsite), IReadOnlyList<ResticSnapshot>> _snapshots = new();
	private readonly List<SnapshotIndex> _indexes = new();

	/// <summary>Creates the service over one connection's repositories and naming catalog.</summary>
	public HistoryService(RepositorySetup setup, BackupCatalogStore catalog, ILogger<HistoryService> logger)
	{
		_setup = setup;
		_catalog = catalog;
		_logger = logger;
	}

	/// <summary>False while the backup files are missing (the Offsite card's job to repair).</summary>
	public bool IsAvailable => _setup.State == RepositoryState.Ready;

	/// <summary>True when the second copy is set up and reachable.</summary>
	public bool HasSecondCopy => IsAvailable && _setup.Layout is { OffsiteRepoExists: true };

	/// <summary>
	/// Whether the typed passphrase opens the repository — the restore window's up-front check, so a
	/// wrong one is one box and one answer instead of a failure flood in every panel.
	/// </summary>
	public bool PassphraseMatches(string typed) => _setup.PassphraseMatches(typed);

	/// <summary>Clears cached snapshot lists (after a scan, so newly taken snapshots show).</summary>
	public void Invalidate()
	{
		lock (_gate)
		{
			_snapshots.Clear();
		}
	}

	/// <summary>Every snapshot of one connection's data, newest first, cached per location.</summary>
	public async Task<IReadOnlyList<ResticSnapshot>> GetSnapshotsAsync(
		ConnectionProfile profile, bool refresh, CancellationToken cancellationToken = default, bool secondCopy = false)
	{
		lock (_gate)
		{
			// refresh bypasses the cache but still replaces the entry afterwards.
			if (!refresh && _snapshots.TryGetValue((profile.Id, secondCopy), out var cached))
			{
				return cached;
			}
		}

		// The connection's history is its own snapshots and those of its syncs.
		var found = await Repository(secondCopy)
			.SnapshotsAsync(
				host: null, tags: [SnapshotStage.ConnectionTag(profile.Id), SnapshotStage.SyncTag(profile.Id)], cancellationToken: cancellationToken)
			.ConfigureAwait(false);
		// Sorted newest first once here, so every cached reader sees the same order.
		var list = found.OrderByDescending(s => s.Time).ToList();
		lock (_gate)
		{
			// Two concurrent misses both run restic; the later write wins, which is harmless since
			// both lists are full results.
			_snapshots[(profile.Id, secondCopy)] = list;
		}

		return list;
	}

	/// <summary>The file index for one snapshot, built once (one <c>restic ls</c>) and LRU-cached.</summary>
	public async Task<SnapshotIndex> GetIndexAsync(
		ResticSnapshot snapshot, CancellationToken cancellationToken = default, bool secondCopy = false)
	{
		lock (_gate)
		{
			// Matching on location as well as id keeps an offsite index from serving a local
			// browse.
			var cached = _indexes.FirstOrDefault(i => i.SnapshotId == snapshot.Id && i.FromSecondCopy == secondCopy);
			if (cached is not null)
			{
				// Most recently used moves to the front; the tail is evicted.
				_indexes.Remove(cached);
				_indexes.Insert(0, cached);
				return cached;
			}
		}

		// Only the snapshot's first path is listed; the index's paths are relative to it.
		string path = ResticPaths.ToRestic(snapshot.Paths[0]);
		var entries = await Repository(secondCopy)
			.LsAsync(snapshot.Id, path, recursive: true, cancellationToken)
			.ConfigureAwait(false);

		var index = SnapshotIndex.Build(snapshot, path, entries);
		index.FromSecondCopy = secondCopy;
		_logger.LogInformation(
			"Indexed snapshot {Id}{Where}: {Files} files",
			snapshot.ShortId,
			secondCopy ? " (second copy)" : string.Empty,
			index.FileCount);
		lock (_gate)
		{
			// A concurrent build of the same snapshot may have inserted first; removing it keeps
			// one entry per snapshot and location.
			_indexes.RemoveAll(i => i.SnapshotId == snapshot.Id && i.FromSecondCopy == secondCopy);
			_indexes.Insert(0, index);
			// Trims the tail to IndexCacheSize; with 3 resident, indexing a fourth snapshot drops
			// the least recently used.
			while (_indexes.Count > IndexCacheSize)
			{
				_indexes.RemoveAt(_indexes.Count - 1);
			}
		}

		return index;
	}

	/// <summary>Every stored version of one file, newest first.</summary>
	public async Task<IReadOnlyList<FileVersion>> FindVersionsAsync(
		ConnectionProfile profile, SnapshotIndex index, string virtualPath, CancellationToken cancellationToken,
		bool secondCopy = false)
	{
		string normalized = RemotePath.Normalize(virtualPath);
		// A file name restic would treat as a glob pattern gets no versions rather than matching
		// other files.
		if (!ResticPaths.IsGlobSafe(RemotePath.GetFileName(normalized)))
		{
			return [];
		}

		string resticPath = index.ToRestic(normalized);

		var known = await GetSnapshotsAsync(profile, false, cancellationToken, secondCopy).ConfigureAwait(false);
		// Throws on duplicate snapshot ids, so the cached list is assumed to hold each id once.
		var snapshots = known.ToDictionary(s => s.Id, StringComparer.Ordinal);

		var results = await Repository(secondCopy).FindAsync(resticPath, host: null, tags: [SnapshotStage.ConnectionTag(profile.Id),
			SnapshotStage.SyncTag(profile.Id)], cancellationToken: cancellationToken).ConfigureAwait(false);

		// Only matches on the file's exact path count; restic also reports other objects.
		var versions = new List<FileVersion>();
		foreach (var result in results)
		{
			// Results from snapshots not in the cached list are dropped; Invalidate or refresh is
			// needed for newly taken ones to appear.
			if (!snapshots.TryGetValue(result.Snapshot, out var snapshot))
			{
				continue;
			}

			// Ordinal comparison: a path differing only in case is a different file on the server.
			foreach (var match in result.Matches.Where(m => string.Equals(m.Path, resticPath, StringComparison.Ordinal)))
			{
				versions.Add(new FileVersion(snapshot, match.Size, match.Mtime));
			}
		}

		return versions.OrderByDescending(v => v.Snapshot.Time).ToList();
	}

	/// <summary>A read-only file system over one snapshot's staged tree.</summary>
	public SnapshotFileSystem Open(SnapshotIndex index) =>
		new(Repository(index.FromSecondCopy), index);

	/// <summary>The local repository, or the offsite one when the user chose that copy.</summary>
	public ResticRepository Repository(bool secondCopy) =>
		_setup.Open(secondCopy);

	/// <summary>The served-path map for one connection (site aliases, name collisions, redirects).</summary>
	public StagingPathMap MapFor(ConnectionProfile profile) =>
		new(_catalog.SitesFor(profile.Id), profile.Capabilities?.HomeDirectory, _catalog.ServerFor(profile.Id));
}
