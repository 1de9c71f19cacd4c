using CalvaNix.Core.Model;
using CalvaNix.Core.Secrets;

namespace CalvaNix.Core.Settings;

/// <summary>
/// Saved connection profiles, persisted through the shared <see cref="JsonFileStore{T}"/>. A profile
/// document that cannot be read is set aside (see <see cref="QuarantinedPath"/>) and the store
/// starts empty. The file holds no passwords: credentials are referenced by id and kept in an
/// <see cref="ISecretStore"/>.
/// </summary>
public sealed class ProfileStore
{
    private readonly JsonFileStore<ProfileCollection> _store;
    private readonly ISecretStore _secrets;
    private readonly ProfileCollection _data;
    private readonly object _gate = new();

    /// <summary>
    /// The versioned persisted document; it is written with <see cref="Migrations.Current"/>.
    /// </summary>
    public sealed class ProfileCollection
    {
        /// <summary>
        /// A newly created collection is stamped with the current version, so a fresh file needs no
        /// migration on its next load.
        /// </summary>
        public int SchemaVersion { get; set; } = Migrations.Current;
        public List<ConnectionProfile> Profiles { get; set; } = [];
    }

    public ProfileStore(string path, ISecretStore secrets)
    {
        _store = new JsonFileStore<ProfileCollection>(path, static () => new ProfileCollection());
        _secrets = secrets;
        // The document is read once here; afterwards _data is the only copy and every save writes
        // it whole.
        _data = _store.Load();
    }

    /// <summary>Where an unreadable profile document was renamed to, or <c>null</c>.</summary>
    public string? QuarantinedPath => _store.QuarantinedPath;

    /// <summary>Fired after any mutation.</summary>
    public event EventHandler? Changed;

    public IReadOnlyList<ConnectionProfile> All
    {
        // A copy is returned so callers can enumerate while another thread mutates the list under
        // the lock.
        get { lock (_gate) return _data.Profiles.ToArray(); }
    }

    public ConnectionProfile? Find(Guid id)
    {
        lock (_gate) return _data.Profiles.FirstOrDefault(p => p.Id == id);
    }

    public void Upsert(ConnectionProfile profile)
    {
        lock (_gate)
        {
            // Matching by Id replaces an existing profile in place, keeping its position; only an
            // unknown Id appends.
            var index = _data.Profiles.FindIndex(p => p.Id == profile.Id);
            if (index >= 0)
                _data.Profiles[index] = profile;
            else
                _data.Profiles.Add(profile);
            _store.Save(_data);
        }
        // The event is raised outside the lock so a handler that calls back into the store cannot
        // deadlock on _gate.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool Remove(Guid id)
    {
        bool removed;
        lock (_gate)
        {
            // RemoveAll clears every profile with this Id, should the file hold duplicates; the
            // file is saved only when something was removed.
            removed = _data.Profiles.RemoveAll(p => p.Id == id) > 0;
            if (removed) _store.Save(_data);
        }
        if (removed)
        {
            // Never orphan stored credentials.
            _secrets.Remove(new CredentialRef(id, CredentialPurpose.Password));
            // Both credential purposes are cleared whatever kind of profile it was, after the file
            // is saved and outside the lock.
            _secrets.Remove(new CredentialRef(id, CredentialPurpose.KeyPassphrase));
            Changed?.Invoke(this, EventArgs.Empty);
        }
        return removed;
    }
}
