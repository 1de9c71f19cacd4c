/*
 * Runs a full account backup with the storage stages plugged into the runner, and checks what
 * reaches the restic repositories and the run's saved state. Each test builds a `StorageRig` under
 * the account's backup root. It stores the profile and site in a `ProfileStore` and a
 * `BackupCatalogStore`, so the snapshot stage can bundle them. The run is opened with
 * `BackupRun.Open` and passed to `EngineHosts.Runner`. The second test runs twice in one run
 * folder to show that a resumed run takes a new snapshot.
 */
using CalvaNix.Core.Model;
using CalvaNix.Core.Secrets;
using CalvaNix.Core.Settings;
using CalvaNix.Engine.Jobs;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Stages;
using CalvaNix.Tests.Engine;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvaNix.Tests.Storage;

[Collection(EngineHosts.Name)]
public sealed class BackupRunTests(EngineHosts hosts)
{
    /// <summary>The storage stages in the order the program registers them.</summary>
    public static IRunStage[] Stages(StorageRig rig, ProfileStore profiles, BackupCatalogStore catalog) =>
    [
        new SnapshotStage(rig.Setup, profiles, catalog, rig.Settings, NullLogger<SnapshotStage>.Instance),
        new RetentionStage(rig.Setup, rig.Settings, NullLogger<RetentionStage>.Instance),
        new OffsiteCopyStage(rig.Setup, rig.Settings, NullLogger<OffsiteCopyStage>.Instance),
        new MaintenanceStage(rig.Setup, () => DateTimeOffset.UtcNow, NullLogger<MaintenanceStage>.Instance),
    ];

    [Fact]
    public async Task AWholeRunLandsInTheRepositoryAndItsSecondCopy()
    {
        var account = await hosts.AccountAsync("storage");
        // `offsite: true` also creates the second repository that the offsite copy stage writes
        // to.
        using var rig = await new StorageRig(account.BackupRoot).CreateAsync(offsite: true);
        var profiles = new ProfileStore(rig.Paths.ProfilesFile, new InMemorySecretStore());
        profiles.Upsert(account.Profile);
        var catalog = new BackupCatalogStore(rig.Paths.CatalogFile);
        catalog.UpsertSite(account.Site);
        var plan = BackupPlanner.PlanAccount(account.Profile, [account.Site], account.BackupRoot, EngineHosts.Today, PlanOptions.Full(offsite: true));

        BackupRunState state;
        // The run is disposed before its run.json is read back at 343.
        using (var run = BackupRun.Open(plan, allowResume: false))
        {
            state = await EngineHosts.Runner(hosts.Connections(), stages: Stages(rig, profiles, catalog)).RunAsync(plan, run, 2, default);
        }

        Assert.Equal(RunStatus.Completed, state.Status);
        // Warning is accepted alongside Verified; anything else fails the run check.
        Assert.All(state.Items, i => Assert.Contains(i.Status, new[] { ItemStatus.Verified, ItemStatus.Warning }));
        var tag = SnapshotStage.ConnectionTag(account.Profile.Id);
        // Exactly one snapshot is filed under the plan's name and the connection's tag, and it is
        // the one the state records.
        var snapshot = Assert.Single(await rig.Setup.OpenLocal().SnapshotsAsync(plan.Name, [tag], default));
        Assert.Equal(state.SnapshotId, snapshot.Id);
        Assert.Equal(SnapshotStage.TagsFor(plan, state), snapshot.Tags);
        Assert.Contains(await rig.Setup.OpenLocal().LsAsync(snapshot.Id, null, true, default), n => n.Name == "index.php");
        // The offsite copy records the local snapshot's id as its original.
        Assert.Equal(snapshot.Id, Assert.Single(await rig.Setup.OpenOffsite()!.SnapshotsAsync(null, [tag], default)).Original);
        Assert.Equal(OffsiteState.HandedToSync, state.Offsite);
        // The config bundle in the local repository holds the single profile stored at 320.
        Assert.Equal(account.Profile.Id, Assert.Single((await ConfigBundle.LoadLatestAsync(rig.Setup.OpenLocal(), default))!.Profiles).Id);

        // What the run recorded is what the next start reads back.
        var recorded = new JsonFileStore<BackupRunState>(Path.Combine(plan.RunFolder, "run.json"), () => null!).Load();
        Assert.Equal((snapshot.Id, OffsiteState.HandedToSync), (recorded.SnapshotId, recorded.Offsite));
        Assert.NotNull(new MaintenanceState(rig.Layout.Runs).Load().LastLocalCheckAt);
    }

    [Fact]
    public async Task ARunResumedAfterAFailedDumpTakesANewSnapshotThatHoldsIt()
    {
        var account = await hosts.AccountAsync("resumed");
        using var rig = await new StorageRig(account.BackupRoot).CreateAsync();
        var profiles = new ProfileStore(rig.Paths.ProfilesFile, new InMemorySecretStore());
        profiles.Upsert(account.Profile);
        var catalog = new BackupCatalogStore(rig.Paths.CatalogFile);
        catalog.UpsertSite(account.Site);
        var plan = BackupPlanner.PlanAccount(account.Profile, [account.Site], account.BackupRoot, EngineHosts.Today, PlanOptions.OneSite(offsite: false));
        // The site's database config file. Swapping the password text in it makes the first run's
        // dump fail to log in.
        var config = account.Site.Databases[0].ConfigPath!;
        var written = File.ReadAllText(config);
        async Task<BackupRunState> RunAsync()
        {
            // `allowResume: true` lets the second call pick up the first run's folder instead of
            // starting clean.
            using var run = BackupRun.Open(plan, allowResume: true);
            return await EngineHosts.Runner(hosts.Connections(), stages: Stages(rig, profiles, catalog)).RunAsync(plan, run, 2, default);
        }

        File.WriteAllText(config, written.Replace(@"p\'w-resumed", "wrong"));
        var first = await RunAsync();
        File.WriteAllText(config, written);
        var second = await RunAsync();

        Assert.Equal((RunStatus.CompletedWithProblems, RunStatus.Completed), (first.Status, second.Status));
        // The resumed run takes a new snapshot, which now holds the dump the first run lacked.
        Assert.NotEqual(first.SnapshotId, second.SnapshotId);
        Assert.Contains(await rig.Setup.OpenLocal().LsAsync(second.SnapshotId!, null, true, default), n => n.Name == account.Database + ".sql");
    }
}
