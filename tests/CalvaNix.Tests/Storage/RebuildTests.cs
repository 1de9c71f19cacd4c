/*
 * Tests rebuilding a new PC's setup from a repository. The old PC's profiles, catalog, sync
 * profiles and pinned host keys are saved as a config bundle inside the repository. A
 * RepositoryRebuild bound to fresh stores then inspects a folder, reads the bundle with the key,
 * and applies it. When read from the second copy, applying also copies the repository into a new
 * backup root. The tests also cover an interrupted copy and folders without a repository or
 * bundle.
 */
using CalvaNix.Core.Model;
using CalvaNix.Core.Secrets;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.Offsite;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Restic;
using CalvaNix.Transport.HostKeys;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvaNix.Tests.Storage;

public sealed class RebuildTests
{
    /// <summary>The stores of one PC, under its own data root.</summary>
    private sealed record Pc(AppPaths Paths)
    {
        public SettingsStore Settings { get; } = new(Paths.SettingsFile);
        public ProfileStore Profiles { get; } = new(Paths.ProfilesFile, new InMemorySecretStore());
        public BackupCatalogStore Catalog { get; } = new(Paths.CatalogFile);
        public SyncProfileStore SyncProfiles { get; } = new(Paths.SyncProfilesFile);
        public HostKeyStore HostKeys { get; } = new(Paths.KnownHostsFile);
        public PassphraseStore Passphrase { get; } = new(new InMemorySecretStore());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ANewPcGetsItsSetupBackFromTheRepository(bool fromSecondCopy)
    {
        using var rig = await new StorageRig().CreateAsync(offsite: fromSecondCopy);
        var old = new Pc(rig.Paths);
        var profile = new ConnectionProfile { Name = "shop", Host = "127.0.0.1", Username = "deploy" };
        old.Profiles.Upsert(profile);
        old.Catalog.UpsertSite(new Site { ConnectionId = profile.Id, Name = "shop.test", RootPath = "/srv/shop" });
        old.Catalog.UpsertServer(new Server { ConnectionId = profile.Id, Name = "web1" });
        old.SyncProfiles.Upsert(new SyncProfile { ConnectionId = profile.Id, SiteId = Guid.NewGuid(), LocalFolder = "/work/shop", RemotePath = "/srv/shop" });
        // A pinned host key with fingerprint "abc", checked after the rebuild to show pins are
        // carried over.
        old.HostKeys.Pin(new HostKeyRecord("127.0.0.1", 22, "ssh-ed25519", "abc", DateTimeOffset.UtcNow));
        var local = rig.Setup.OpenLocal();
        // The bundle is saved into the local repository only.
        await ConfigBundle.SaveAsync(local, ConfigBundle.Build(old.Profiles, old.Catalog, rig.Settings, "1.0.0", old.SyncProfiles, old.HostKeys.All), default);
        if (fromSecondCopy)
        {
            // In the second-copy case, copying the local repository to the second copy brings the
            // bundle along.
            await rig.Setup.OpenOffsite()!.CopyFromAsync(rig.Layout.LocalRepo, StorageRig.Key, [], null, default);
        }

        // The new PC gets its own data and temp roots, so none of the old PC's files are visible
        // to it.
        var pc = new Pc(new AppPaths(Path.Combine(rig.Root, "new-pc"), Path.Combine(rig.Root, "new-temp")));
        var rebuild = new RepositoryRebuild(pc.Settings, pc.Profiles, pc.Catalog, pc.SyncProfiles, pc.HostKeys, pc.Passphrase,
            () => new ResticLocator(), NullLoggerFactory.Instance);
        // Inspecting the second copy's folder gives SecondCopy, and inspecting the backup root
        // gives LocalRepository.
        var source = RepositoryRebuild.Inspect(fromSecondCopy ? rig.OffsiteFolder : rig.Layout.BackupRoot, []);
        Assert.Equal(fromSecondCopy ? RebuildSourceKind.SecondCopy : RebuildSourceKind.LocalRepository, source.Kind);
        // A wrong key fails with ResticPasswordException at read time, before anything is applied.
        await Assert.ThrowsAsync<ResticPasswordException>(() => rebuild.ReadAsync(source, "not the key at all", default));
        var bundle = await rebuild.ReadAsync(source, StorageRig.Key, default);

        // Rebuilding from the second copy copies the repository into a new backup root; rebuilding
        // from the local one reuses the existing root.
        var backupRoot = fromSecondCopy ? Path.Combine(rig.Root, "new-backup") : rig.Layout.BackupRoot;
        var report = await rebuild.ApplyAsync(source, StorageRig.Key, bundle, backupRoot, _ => { }, default);

        // One account, one site and one server; Copied is true only when the repository was copied
        // from the second copy.
        Assert.Equal((1, 1, 1, fromSecondCopy), (report.Accounts, report.Sites, report.Servers, report.Copied));
        Assert.Equal(profile.Id, Assert.Single(pc.Profiles.All).Id);
        Assert.Equal("shop.test", Assert.Single(pc.Catalog.Sites).Name);
        Assert.Equal("web1", Assert.Single(pc.Catalog.Servers).Name);
        Assert.Equal("/work/shop", Assert.Single(pc.SyncProfiles.All).LocalFolder);
        Assert.Equal("abc", Assert.Single(pc.HostKeys.All).FingerprintSha256);
        // The key used for the rebuild is stored as the new PC's passphrase.
        Assert.Equal(StorageRig.Key, pc.Passphrase.Get());
        Assert.Equal(backupRoot, pc.Settings.Current.BackupRoot);
        // OffsiteFolder is set only when the rebuild came from the second copy.
        Assert.Equal(fromSecondCopy ? rig.OffsiteFolder : null, pc.Settings.Current.OffsiteFolder);
        // RepositoryId matches the id in the config of the repository that was read.
        Assert.Equal((await (fromSecondCopy ? rig.Setup.OpenOffsite()! : local).CatConfigAsync(default)).Id, pc.Settings.Current.RepositoryId);
    }

    [Fact]
    public async Task ASecondCopyWhoseCopyingWasCutShortIsCopiedWholeTheNextTime()
    {
        using var rig = await new StorageRig().CreateAsync(offsite: true);
        var old = new Pc(rig.Paths);
        // Saves a bundle of the old PC's empty stores, enough for ReadAsync to find one.
        await ConfigBundle.SaveAsync(rig.Setup.OpenLocal(), ConfigBundle.Build(old.Profiles, old.Catalog, rig.Settings, "1.0.0", old.SyncProfiles, old.HostKeys.All), default);
        // Enough snapshots for the copy to report progress, and be cut there, before its last file.
        for (var i = 0; i < 8; i++) await rig.BackupAsync("web1", [], ($"f{i}.txt", $"{i}"));
        await rig.Setup.OpenOffsite()!.CopyFromAsync(rig.Layout.LocalRepo, StorageRig.Key, [], null, default);
        var pc = new Pc(new AppPaths(Path.Combine(rig.Root, "new-pc"), Path.Combine(rig.Root, "new-temp")));
        var rebuild = new RepositoryRebuild(pc.Settings, pc.Profiles, pc.Catalog, pc.SyncProfiles, pc.HostKeys, pc.Passphrase,
            () => new ResticLocator(), NullLoggerFactory.Instance);
        var source = RepositoryRebuild.Inspect(rig.OffsiteFolder, []);
        var bundle = await rebuild.ReadAsync(source, StorageRig.Key, default);
        var backupRoot = Path.Combine(rig.Root, "new-backup");

        using var cut = new CancellationTokenSource();
        // The progress callback cancels at the first line ending in " files", so ApplyAsync stops
        // partway and leaves a partial copy in backupRoot.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => rebuild.ApplyAsync(source, StorageRig.Key, bundle, backupRoot,
            line => { if (line.EndsWith(" files")) cut.Cancel(); }, cut.Token));
        // The same call, run again without cancelling, completes despite the partial copy left by
        // the first attempt.
        var report = await rebuild.ApplyAsync(source, StorageRig.Key, bundle, backupRoot, _ => { }, default);

        Assert.True(report.Copied);
        // Equal file counts in the second copy and the new local repository show the copy is now
        // whole.
        Assert.Equal(Directory.GetFiles(rig.OffsiteFolder, "*", SearchOption.AllDirectories).Length,
            Directory.GetFiles(new RepositoryLayout(backupRoot, null).LocalRepo, "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public async Task ARepositoryWithoutABundleOrAFolderWithoutARepositoryIsSaidSo()
    {
        using var rig = await new StorageRig().CreateAsync();
        // No bundle was saved, so loading the latest one returns null.
        Assert.Null(await ConfigBundle.LoadLatestAsync(rig.Setup.OpenLocal(), default));
        // The rig's root folder holds no repository itself.
        Assert.Equal(RebuildSourceKind.NotARepository, RepositoryRebuild.Inspect(rig.Root, []).Kind);
        // The same backup root counts as a second copy once it lies inside a given sync root, here
        // named Dropbox and placed at the rig's root.
        Assert.Equal(RebuildSourceKind.SecondCopy,
            RepositoryRebuild.Inspect(rig.Layout.BackupRoot, [new SyncRoot("Dropbox", rig.Root)]).Kind);
    }
}
