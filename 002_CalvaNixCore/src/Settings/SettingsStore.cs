using System.Text.Json;

namespace CalvaNix.Core.Settings;

/// <summary>
/// Thread-safe wrapper over the settings file: one writer, whole-file saves,
/// in-memory current state for lookups.
/// </summary>
public sealed class SettingsStore
{
    private readonly JsonFileStore<AppSettings> _store;
    private readonly object _gate = new();
    /// <summary>
    /// Replaced whole on each update, never mutated, so a reference handed out by Current stays
    /// consistent.
    /// </summary>
    private AppSettings _current;

    public SettingsStore(string path)
    {
        _store = new JsonFileStore<AppSettings>(path, () => new AppSettings());
        _current = _store.Load().Normalized();
        QuarantinedPath = _store.QuarantinedPath;
        FromNewerVersion = _store.FromNewerVersion;
        LoadedVersion = _store.LoadedVersion;
    }

    /// <summary>Where a corrupt settings file was moved, if one was found at startup.</summary>
    public string? QuarantinedPath { get; }

    /// <summary>True when the file on disk was written by a newer version of the app.</summary>
    public bool FromNewerVersion { get; }

    public int LoadedVersion { get; }

    public AppSettings Current
    {
        get { lock (_gate) return _current; }
    }

    /// <summary>Apply a change and persist it.</summary>
    public void Update(Func<AppSettings, AppSettings> change)
    {
        AppSettings updated;
        lock (_gate)
        {
            // The change runs under the lock, so it must not call back into this store or it would
            // deadlock on another thread.
            updated = change(_current).Normalized();
            _current = updated;
            _store.Save(updated);
        }
        // Raised outside the lock so handlers can read Current or call Update without blocking
        // writers.
        Changed?.Invoke(this, updated);
    }

    public event EventHandler<AppSettings>? Changed;
}
