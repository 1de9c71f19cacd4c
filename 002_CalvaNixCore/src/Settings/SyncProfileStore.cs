using CalvaNix.Core.Model;

namespace CalvaNix.Core.Settings;

/// <summary>Persists sync profiles. One sync per backup site.</summary>
public sealed class SyncProfileStore
{
    private readonly JsonFileStore<SyncProfiles> _store;
    private readonly object _gate = new();
    /// <summary>
    /// Mutated in place under _gate; readers get copies so callers never see the list change under
    /// them.
    /// </summary>
    private readonly SyncProfiles _data;

    public SyncProfileStore(string path)
    {
        _store = new JsonFileStore<SyncProfiles>(path, () => new SyncProfiles());
        _data = _store.Load();
    }

    public string? QuarantinedPath => _store.QuarantinedPath;

    public event EventHandler? Changed;

    public IReadOnlyList<SyncProfile> All
    {
        // ToArray snapshots under the lock; enumerating the live list outside it could throw if
        // another thread upserts.
        get { lock (_gate) return _data.Profiles.ToArray(); }
    }

    public SyncProfile? Find(Guid id)
    {
        lock (_gate) return _data.Profiles.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>The sync profile attached to a backup site, if any. At most one exists.</summary>
    public SyncProfile? ForSite(Guid siteId)
    {
        lock (_gate) return _data.Profiles.FirstOrDefault(p => p.SiteId == siteId);
    }

    /// <summary>The sync profiles whose source is a connection.</summary>
    public IReadOnlyList<SyncProfile> ForConnection(Guid connectionId)
    {
        lock (_gate) return _data.Profiles.Where(p => p.ConnectionId == connectionId).ToArray();
    }

    public IReadOnlyList<SyncProfile> Enabled
    {
        get { lock (_gate) return _data.Profiles.Where(p => p.Enabled).ToArray(); }
    }

    /// <summary>Insert or replace, by id.</summary>
    public void Upsert(SyncProfile profile)
    {
        // Normalized outside the lock to keep the critical section short.
        var normalized = profile.Normalized();
        lock (_gate)
        {
            // One sync per site: any other profile on the same site is replaced.
            _data.Profiles.RemoveAll(p => p.Id != normalized.Id && p.SiteId == normalized.SiteId);

            var index = _data.Profiles.FindIndex(p => p.Id == normalized.Id);
            if (index >= 0) _data.Profiles[index] = normalized;
            else _data.Profiles.Add(normalized);
            // The whole file is rewritten on every change, inside the lock so saves never
            // interleave.
            _store.Save(_data);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Remove(Guid id)
    {
        lock (_gate)
        {
            // Nothing removed means nothing saved and no Changed event.
            if (_data.Profiles.RemoveAll(p => p.Id == id) == 0) return;
            _store.Save(_data);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The on-disk shape of the profiles file.</summary>
    private sealed class SyncProfiles
    {
        /// <summary>
        /// Stored in the file so later versions can tell which layout they are reading.
        /// </summary>
        public int SchemaVersion { get; set; } = Migrations.Current;
        public List<SyncProfile> Profiles { get; set; } = [];
    }
}
