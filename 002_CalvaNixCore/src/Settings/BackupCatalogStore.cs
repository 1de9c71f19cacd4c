using System;
using System.Collections.Generic;
using System.Linq;
using CalvaNix.Core.Model;

namespace CalvaNix.Core.Settings;

/// <summary>
/// The planned side: which sites exist plus the per-server rules, kept in one JSON file that is quarantined when corrupt.
/// </summary>
public sealed class BackupCatalogStore
{
    /// <summary>The on-disk form.</summary>
    public sealed class Catalog
    {
        /// <summary>
        /// Defaults to 1 so a freshly created catalog carries a version the migrations recognise on
        /// its next load.
        /// </summary>
        public int SchemaVersion { get; set; } = Migrations.Current;

        public List<Site> Sites { get; set; } = [];

        public List<Server> Servers { get; set; } = [];
    }

    /// <summary>
    /// Owns the file; every read and write of the catalog goes through this one store.
    /// </summary>
    private readonly JsonFileStore<Catalog> _store;
    private readonly object _gate = new();
    /// <summary>
    /// Loaded once in the constructor; afterwards this in-memory copy is the truth and each change
    /// is saved whole.
    /// </summary>
    private readonly Catalog _data;

    public BackupCatalogStore(string path)
    {
        _store = new JsonFileStore<Catalog>(path, () => new());
        _data = _store.Load();
    }

    /// <summary>Where a corrupt catalog file was moved (null when it loaded cleanly).</summary>
    public string? QuarantinedPath => _store.QuarantinedPath;

    public event EventHandler? Changed;

    /// <summary>
    /// Returns a snapshot array so callers can enumerate while another thread changes the list
    /// under the lock.
    /// </summary>
    public IReadOnlyList<Site> Sites { get { lock (_gate) return _data.Sites.ToArray(); } }

    public IReadOnlyList<Server> Servers { get { lock (_gate) return _data.Servers.ToArray(); } }

    /// <summary>The copied sites of one connection, ordered by name so the panel is stable.</summary>
    public IReadOnlyList<Site> SitesFor(Guid connectionId)
    {
        lock (_gate) return _data.Sites.Where(s => s.ConnectionId == connectionId)
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public Server? ServerFor(Guid connectionId)
    {
        lock (_gate) return _data.Servers.FirstOrDefault(s => s.ConnectionId == connectionId);
    }

    public Site? FindSite(Guid id)
    {
        lock (_gate) return _data.Sites.FirstOrDefault(s => s.Id == id);
    }

    /// <summary>Insert or replace one site; Changed fires once at the end.</summary>
    public void UpsertSite(Site site) => UpsertSites([site]);

    /// <summary>Import merges: a new Id is added, an existing one is replaced, everything else stays.</summary>
    public void UpsertSites(IEnumerable<Site> sites)
    {
        lock (_gate)
        {
            foreach (var site in sites)
            {
                // Matching is by Id only, so two sites with the same name but different Ids both
                // stay.
                var index = _data.Sites.FindIndex(s => s.Id == site.Id);
                if (index >= 0) _data.Sites[index] = site;
                else _data.Sites.Add(site);
            }

            // Saves once per batch, not per site; an empty batch still rewrites the file and fires
            // Changed.
            _store.Save(_data);
        }

        // Raised outside the lock so a handler that reads the store back cannot deadlock or run
        // while the list is mid-change.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool RemoveSite(Guid id)
    {
        bool removed;
        lock (_gate)
        {
            removed = _data.Sites.RemoveAll(s => s.Id == id) > 0;
            // Nothing is written and no event fires when the Id was not present.
            if (removed) _store.Save(_data);
        }

        if (removed) Changed?.Invoke(this, EventArgs.Empty);
        return removed;
    }

    /// <summary>Replace the server rule of its connection.</summary>
    public void UpsertServer(Server server)
    {
        lock (_gate)
        {
            // Keeps at most one rule per connection: a rule with the same Id or the same
            // connection is dropped before the new one is added.
            _data.Servers.RemoveAll(s => s.Id == server.Id || s.ConnectionId == server.ConnectionId);
            _data.Servers.Add(server);
            _store.Save(_data);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool RemoveServer(Guid id)
    {
        bool removed;
        lock (_gate)
        {
            removed = _data.Servers.RemoveAll(s => s.Id == id) > 0;
            if (removed) _store.Save(_data);
        }

        if (removed) Changed?.Invoke(this, EventArgs.Empty);
        return removed;
    }

    /// <summary>Deleting a connection takes its server rule and copies with it; the run history is left untouched.</summary>
    public bool RemoveConnection(Guid connectionId)
    {
        bool removed;
        lock (_gate)
        {
            // Both removals always run; the sum is above zero when either list lost an entry.
            removed = (_data.Sites.RemoveAll(s => s.ConnectionId == connectionId)
                     + _data.Servers.RemoveAll(s => s.ConnectionId == connectionId)) > 0;
            if (removed) _store.Save(_data);
        }

        if (removed) Changed?.Invoke(this, EventArgs.Empty);
        return removed;
    }
}
