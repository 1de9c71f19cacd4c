/*
 * Tests cleanup of snapshots left by a removed connection. Blog's snapshots must be found as
 * orphans when only Shop is known. A re-added Blog with a new id must adopt them back. Forgetting
 * must then remove them from the local repository and the second copy alike.
 */
using CalvaNix.Core.Secrets;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Stages;
using Microsoft.Extensions.Logging.Abstractions;
using static CalvaNix.Tests.Storage.HistoryTests;

namespace CalvaNix.Tests.Storage;

public sealed class ConnectionCleanupTests
{
    [Fact]
    public async Task ARemovedConnectionsSnapshotsAreForgottenHereAndInTheSecondCopy()
    {
        using var rig = await new StorageRig().CreateAsync(offsite: true);
        var profiles = new ProfileStore(rig.Paths.ProfilesFile, new InMemorySecretStore());
        profiles.Upsert(Shop);
        await rig.BackupAsync(Shop.Name, [SnapshotStage.ConnectionTag(Shop.Id)], ("a.txt", "shop"));
        await rig.BackupAsync(Blog.Name, [SnapshotStage.ConnectionTag(Blog.Id)], ("a.txt", "blog"));
        await rig.BackupAsync(Blog.Name, [SnapshotStage.SyncTag(Blog.Id)], ("a.txt", "blog undo"));
        await rig.Setup.OpenOffsite()!.CopyFromAsync(rig.Layout.LocalRepo, StorageRig.Key, [], null, default);
        var maintenance = new RepositoryMaintenance(rig.Setup, NullLogger<RepositoryMaintenance>.Instance);

        // Only Shop's id is passed as known, so Blog is the single orphan, counted with 2
        // snapshots: its connection-tagged one and its sync-tagged one.
        Assert.Equal(new OrphanedConnection(Blog.Id, "blog", 2), Assert.Single(await maintenance.FindOrphanedAsync(new HashSet<Guid> { Shop.Id }, default)));

        // Added again under its old name, the connection takes its backups back, password and all.
        var again = Blog with { Id = Guid.NewGuid() };
        rig.Secrets.Set(again.PasswordRef, "pw");
        // The adopted profile carries the old Blog id, and the password stored under the re-added
        // profile's PasswordRef is readable through it.
        var adopted = await new ConnectionAdoption(maintenance, profiles, rig.Secrets, NullLogger<ConnectionAdoption>.Instance).AdoptAsync(again, default);
        Assert.Equal((Blog.Id, "pw"), (adopted.Id, rig.Secrets.Get(adopted.PasswordRef)));

        // 4 is Blog's two snapshots in each of the two repositories.
        Assert.Equal(4, await maintenance.ForgetOrphanedAsync([Blog.Id], default));
        foreach (var repository in new[] { rig.Setup.OpenLocal(), rig.Setup.OpenOffsite()! })
        {
            // In each repository only Shop's snapshot is left.
            Assert.Equal(["shop"], (await repository.SnapshotsAsync(null, [], default)).Select(s => s.Hostname));
        }
    }
}
