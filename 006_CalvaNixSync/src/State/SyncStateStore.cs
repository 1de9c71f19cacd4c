using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;

namespace CalvaNix.Sync.State;

/// <summary>
/// What one profile last left on the server, file by file, and its running totals: one file per
/// profile under the sync state folder, so the conflict check and the totals survive restarts.
/// </summary>
public sealed class SyncStateStore
{
    private readonly JsonFileStore<Document> _store;
    private readonly Document _data;
    private readonly object _gate = new();

    public SyncStateStore(string folder, Guid profileId)
    {
        _store = new JsonFileStore<Document>(Path.Combine(folder, profileId.ToString("N") + ".json"), () => new Document());
        _data = _store.Load();
    }

    /// <summary>A copy, so a pass reading it is not changed under by its own records.</summary>
    public IReadOnlyDictionary<string, SyncFileState> Files
    {
        get { lock (_gate) return new Dictionary<string, SyncFileState>(_data.Files, StringComparer.Ordinal); }
    }

    /// <summary>When the first-connection baseline was stored; null until then.</summary>
    public DateTimeOffset? BaselineAt { get { lock (_gate) return _data.BaselineAt; } }

    public long TotalPushed { get { lock (_gate) return _data.TotalPushed; } }
    public long TotalBytes { get { lock (_gate) return _data.TotalBytes; } }

    public void RecordPush(SyncFileState state, long bytes)
    {
        lock (_gate)
        {
            _data.Files[state.RelativePath] = state;
            _data.TotalPushed++;
            _data.TotalBytes += bytes;
            _store.Save(_data);
        }
    }

    /// <summary>Forgets the paths, with one write of the file however many they are.</summary>
    public void Remove(params IEnumerable<string> paths)
    {
        lock (_gate)
        {
            var removed = false;
            foreach (var path in paths) removed |= _data.Files.Remove(path);
            if (removed) _store.Save(_data);
        }
    }

    /// <summary>Stores what the baseline found on both sides; nothing was pushed, so the totals stay.</summary>
    public void RecordBaseline(IEnumerable<SyncFileState> states, DateTimeOffset at)
    {
        lock (_gate)
        {
            foreach (var state in states) _data.Files[state.RelativePath] = state;
            _data.BaselineAt = at;
            _store.Save(_data);
        }
    }

    /// <summary>The on-disk shape of one profile's state file.</summary>
    private sealed class Document
    {
        public Dictionary<string, SyncFileState> Files { get; set; } = new(StringComparer.Ordinal);
        public DateTimeOffset? BaselineAt { get; set; }
        public long TotalPushed { get; set; }
        public long TotalBytes { get; set; }
    }
}
