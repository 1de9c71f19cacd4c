using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Transport.HostKeys;

/// <summary>
/// The truthful answer to "have you connected before?" — the set of server host keys this app has seen.
///
/// A connection whose key later changes is a security event, not a network setting.
///
/// Everything here is synchronous and thread-safe.
/// </summary>
public sealed class HostKeyStore
{
    private readonly JsonFileStore<List<HostKeyRecord>> _store;
    private readonly List<HostKeyRecord> _records;
    private readonly object _gate = new();

    public HostKeyStore(string path)
    {
        _store = new JsonFileStore<List<HostKeyRecord>>(path,
            createDefault: static () => new List<HostKeyRecord>());
        // Loaded once; after this the in-memory list is authoritative and every change writes the
        // whole list back.
        _records = _store.Load();
    }

    /// <summary>The quarantine path, if the file held data the reader could not understand.</summary>
    public string? QuarantinedPath => _store.QuarantinedPath;

    public event EventHandler? Changed;

    public IReadOnlyList<HostKeyRecord> All
    {
        get
        {
            lock (_gate)
            {
                // A copy is returned so callers can enumerate while other threads pin or remove
                // keys.
                return _records.ToArray();
            }
        }
    }

    /// <summary>Every key the store holds for one host — one row per algorithm.</summary>
    public IReadOnlyList<HostKeyRecord> Find(string host, int port)
    {
        // Records are matched on the combined host and port key, so one host on two ports has two
        // separate sets of keys.
        var key = HostKeyRecord.MakeKey(host, port);
        lock (_gate)
        {
            return _records.Where(r => r.Key == key).ToArray();
        }
    }

    public HostKeyRecord? Find(string host, int port, string algorithm)
    {
        var key = HostKeyRecord.MakeKey(host, port);
        lock (_gate)
        {
            return _records.FirstOrDefault(r =>
                r.Key == key && string.Equals(r.Algorithm, algorithm, StringComparison.OrdinalIgnoreCase));
        }
    }

    public void Pin(HostKeyRecord record)
    {
        lock (_gate)
        {
            // At most one record per host, port and algorithm: a new pin replaces that algorithm's
            // old record, ignoring case.
            _records.RemoveAll(r => r.Key == record.Key && string.Equals(r.Algorithm, record.Algorithm, StringComparison.OrdinalIgnoreCase));
            _records.Add(record);
            _store.Save(_records);
        }

        // The event is raised outside the lock so a handler that calls back into the store cannot
        // deadlock on it.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Forget every key pinned for one host. True when there was anything to forget.</summary>
    public bool Remove(string host, int port)
    {
        var key = HostKeyRecord.MakeKey(host, port);
        bool changed;
        lock (_gate)
        {
            // The file is only rewritten when something was actually removed.
            changed = _records.RemoveAll(r => r.Key == key) > 0;
            if (changed)
            {
                _store.Save(_records);
            }
        }

        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        return changed;
    }
}
