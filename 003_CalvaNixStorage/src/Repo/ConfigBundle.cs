using System.Text.Json;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.Restic;
using CalvaNix.Transport.HostKeys;

namespace CalvaNix.Storage.Repo;

/// <summary>
/// The configuration a new PC needs to carry on, stored in the repository itself as a small stdin
/// snapshot of its own (host <see cref="Host"/>, tag <see cref="Tag"/>): encrypted with the same key
/// as the data, and found again by a rebuild that has nothing but the repository and the key.
/// </summary>
public static class ConfigBundle
{
    /// <summary>The snapshot host of every bundle, whichever connection's run saved it.</summary>
    public const string Host = "calvanix";

    public const string Tag = "config";

    /// <summary>The file name the bundle is stored under in its snapshot.</summary>
    public const string FileName = "calvanix-config.json";

    /// <summary>Everything but secrets: those stay in this PC's secret store, apart from the passphrase the user brings.</summary>
    public sealed record Bundle(
        AppSettings? Settings,
        IReadOnlyList<ConnectionProfile> Profiles,
        IReadOnlyList<Site> Sites,
        IReadOnlyList<Server> Servers,
        IReadOnlyList<SyncProfile> SyncProfiles,
        IReadOnlyList<HostKeyRecord> KnownHosts,
        DateTimeOffset SavedAt,
        string? Version);

    public static Bundle Build(ProfileStore profiles, BackupCatalogStore catalog, SettingsStore settings,
        string? version, SyncProfileStore? syncProfiles = null, IReadOnlyList<HostKeyRecord>? knownHosts = null)
        => new(settings.Current, profiles.All, catalog.Sites, catalog.Servers,
            syncProfiles?.All ?? [], knownHosts ?? [], DateTimeOffset.UtcNow, version);

    /// <summary>Stores the bundle as a new snapshot. Fails only with <see cref="ResticException"/>.</summary>
    public static async Task SaveAsync(ResticRepository repository, Bundle bundle, CancellationToken cancellationToken)
    {
        using var json = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(bundle, JsonFileStore<Bundle>.SerializerOptions));
        await repository.BackupAsync([], new BackupOptions { Host = Host, Tags = [Tag], StdinFilename = FileName },
            json, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The newest bundle in the repository, or null when it holds none.</summary>
    public static async Task<Bundle?> LoadLatestAsync(ResticRepository repository, CancellationToken cancellationToken)
    {
        var snapshots = await repository.SnapshotsAsync(Host, [Tag], cancellationToken).ConfigureAwait(false);
        var latest = snapshots.MaxBy(s => s.Time);
        if (latest is null)
        {
            return null;
        }

        using var json = new MemoryStream();
        await repository.DumpAsync(latest.Id, "/" + FileName, null, json, cancellationToken).ConfigureAwait(false);
        json.Position = 0;
        return JsonSerializer.Deserialize<Bundle>(json, JsonFileStore<Bundle>.SerializerOptions);
    }
}
