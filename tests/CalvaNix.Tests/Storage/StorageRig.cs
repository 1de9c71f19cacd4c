using CalvaNix.Core.Settings;
using CalvaNix.Core.Secrets;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Restic;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvaNix.Tests.Storage;

/// <summary>
/// A backup root and an offsite folder in a temporary folder, the stores the Storage classes read,
/// and the real restic that ResticLocator finds in tools/restic.
/// </summary>
public sealed class StorageRig : IDisposable
{
    public const string Key = "correct horse battery";

    public StorageRig(string? backupRoot = null)
    {
        Root = Directory.CreateTempSubdirectory("calvanix-storage-").FullName;
        Paths = new AppPaths(Path.Combine(Root, "data"), Path.Combine(Root, "temp"));
        Settings = new SettingsStore(Paths.SettingsFile);
        Settings.Update(s => s with { BackupRoot = backupRoot ?? Path.Combine(Root, "backup") });
        Passphrase = new PassphraseStore(Secrets);
        Setup = new RepositorySetup(() => new ResticLocator(), Settings, Passphrase, NullLoggerFactory.Instance);
    }

    public string Root { get; }
    public AppPaths Paths { get; }
    public SettingsStore Settings { get; }
    public InMemorySecretStore Secrets { get; } = new();
    public PassphraseStore Passphrase { get; }
    public RepositorySetup Setup { get; }
    public RepositoryLayout Layout => Setup.Layout!;
    public string OffsiteFolder => Path.Combine(Root, "offsite");

    /// <summary>Creates the local repository, and the offsite one when asked.</summary>
    public async Task<StorageRig> CreateAsync(bool offsite = false)
    {
        await Setup.CreateLocalAsync(Key, default);
        if (offsite)
        {
            await Setup.CreateOffsiteAsync(OffsiteFolder, default);
        }
        return this;
    }

    /// <summary>Writes files (relative path, content) into a staging folder and backs it up with the given host and tags.</summary>
    public async Task<string> BackupAsync(string host, IReadOnlyList<string> tags, params (string Path, string Content)[] files)
    {
        var staging = Layout.StagingFor(host);
        foreach (var (relative, content) in files)
        {
            var path = Path.Combine(staging, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
        }
        var (summary, _) = await Setup.OpenLocal().BackupAsync([staging], new BackupOptions { Host = host, Tags = tags }, null, null, default);
        return summary.SnapshotId!;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
