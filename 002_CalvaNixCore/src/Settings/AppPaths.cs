namespace CalvaNix.Core.Settings;

/// <summary>
/// Where CalvaNix keeps its own files. Everything is per-user: settings, profiles, and secrets
/// live under LocalApplicationData (roaming one would copy credentials to other machines); the
/// transient editor files live under the temp directory.
/// </summary>
public sealed class AppPaths
{
    public const string DataRootVariable = "CALVANIX_DATA_ROOT";

    public AppPaths(string dataRoot, string tempRoot)
    {
        DataRoot = dataRoot;
        TempRoot = tempRoot;
    }

    /// <summary>The path root settled for this user: <see cref="DataRootVariable"/>, else the per-user default.</summary>
    public static AppPaths Default { get; }

    /// <summary>Durable per-user data: settings, profiles, secrets, logs.</summary>
    public string DataRoot { get; }

    /// <summary>Transient working data: staged editor copies and downloaded originals.</summary>
    public string TempRoot { get; }

    public string SettingsFile => Path.Combine(DataRoot, "settings.json");
    public string ProfilesFile => Path.Combine(DataRoot, "profiles.json");
    public string SecretsFile => Path.Combine(DataRoot, "secrets.json");
    public string KnownHostsFile => Path.Combine(DataRoot, "known_hosts.json");
    public string CatalogFile => Path.Combine(DataRoot, "catalog.json");
    public string LogDirectory => Path.Combine(DataRoot, "logs");

    /// <summary>The run outcome history lives here.</summary>
    public string OutcomesDirectory => Path.Combine(DataRoot, "outcomes");

    /// <summary>The engine heartbeat — the live progress/phase window.</summary>
    public string HeartbeatFile => Path.Combine(DataRoot, "heartbeat.json");

    /// <summary>Scheduled-sync profiles.</summary>
    public string SyncProfilesFile => Path.Combine(DataRoot, "sync-profiles.json");

    /// <summary>Per-profile sync state lives here.</summary>
    public string SyncStateFolder => Path.Combine(DataRoot, "sync");

    /// <summary>Foreign-file edit copies.</summary>
    public string EditTempRoot => Path.Combine(TempRoot, "edit");

    /// <summary>
    /// Computed once per process at type initialization; changing the variable later has no effect
    /// on Default.
    /// </summary>
    static AppPaths()
    {
        // An empty variable is treated as unset, so CALVANIX_DATA_ROOT= falls back to the
        // per-user default instead of a relative empty root.
        var overridden = Environment.GetEnvironmentVariable(DataRootVariable);
        Default = new AppPaths(
            dataRoot: overridden is { Length: > 0 }
                ? overridden
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CalvaNix"),
            tempRoot: Path.Combine(Path.GetTempPath(), "CalvaNix"));
    }
}
