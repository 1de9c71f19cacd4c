/*
 * Runs the retention and maintenance stages one at a time against a `StorageRig`'s repository, by
 * building an empty account plan, opening a run and handing the stage the run item with that
 * stage's id. xUnit makes a new instance for each test, so each test starts with a new rig,
 * disposed afterwards. Tests seed the repository with `BackupAsync`, change settings, secrets or
 * pack files, and then read the stage's verification result and the saved maintenance stamps.
 */
using CalvaNix.Core.Model;
using CalvaNix.Engine.Jobs;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Stages;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvaNix.Tests.Storage;

/// <summary>The retention and maintenance stages, each run on its own as the runner runs it.</summary>
public sealed class StageTests : IDisposable
{
    private readonly StorageRig _rig = new();
    private readonly ConnectionProfile _profile = new() { Name = "shop", Host = "127.0.0.1", Username = "deploy" };

    public void Dispose() => _rig.Dispose();

    /// <summary>
    /// A plan with no sites still has the retention and maintenance items, so `Find` returns the
    /// item the stage expects.
    /// </summary>
    private async Task<StageResult> RunAsync(IRunStage stage, string item)
    {
        var plan = BackupPlanner.PlanAccount(_profile, [], _rig.Layout.BackupRoot, DateOnly.FromDateTime(DateTime.Now));
        using var run = BackupRun.Open(plan, allowResume: false);
        return await stage.RunAsync(new StageContext(plan, run, run.State.Find(item)!, new Progress<long>()), default);
    }

    private RetentionStage Retention => new(_rig.Setup, _rig.Settings, NullLogger<RetentionStage>.Instance);

    private MaintenanceStage Maintenance => new(_rig.Setup, () => DateTimeOffset.UtcNow, NullLogger<MaintenanceStage>.Instance);

    [Fact]
    public async Task RetentionForgetsWhatThePolicySaysAndKeepsTheRest()
    {
        await _rig.CreateAsync();
        // Keep one daily snapshot and no weekly or monthly ones.
        _rig.Settings.Update(s => s with { Retention = s.Retention with { KeepDaily = 1, KeepWeekly = 0, KeepMonthly = 0 } });
        var tag = SnapshotStage.ConnectionTag(_profile.Id);
        // Three snapshots of one host under one tag. With one daily kept, the newest survives and
        // the other two go, giving "kept 1, removed 2".
        for (var i = 0; i < 3; i++) await _rig.BackupAsync(_profile.Name, [tag], ("a.txt", "version " + i));
        var newest = (await _rig.Setup.OpenLocal().SnapshotsAsync(null, [tag], default)).MaxBy(s => s.Time)!.Id;
        // A different host and tag, which the forget must leave untouched.
        var other = await _rig.BackupAsync("blog", [SnapshotStage.ConnectionTag(Guid.NewGuid())], ("b.txt", "blog"));

        var result = await RunAsync(Retention, BackupPlanner.RetentionId);

        Assert.Equal((VerificationStatus.Ok, "kept 1, removed 2"), (result.Verification.Status, result.Verification.Summary));
        Assert.Equal(new[] { newest, other }.Order(), (await _rig.Setup.OpenLocal().SnapshotsAsync(null, [], default)).Select(s => s.Id).Order());
    }

    [Fact]
    public async Task MaintenanceReportsADamagedRepositoryAsAProblem()
    {
        await _rig.CreateAsync();
        await _rig.BackupAsync(_profile.Name, ["t"], ("a.txt", "data"));
        var clean = await RunAsync(Maintenance, BackupPlanner.MaintenanceId);
        Assert.Equal(VerificationStatus.Ok, clean.Verification.Status);
        // On an undamaged repository, the stage checks the repository, reads 5% of its data and
        // prunes.
        Assert.StartsWith("local check clean, local data read 5% clean, local pruned", clean.Verification.Summary);

        // Deleting one data file damages the repository. Saving a fresh record clears the stamps,
        // so the next run does its checks again.
        File.Delete(Directory.EnumerateFiles(Path.Combine(_rig.Layout.LocalRepo, "data"), "*", SearchOption.AllDirectories).First());
        new MaintenanceState(_rig.Layout.Runs).Save(new MaintenanceRecord());
        var damaged = await RunAsync(Maintenance, BackupPlanner.MaintenanceId);

        Assert.Equal(VerificationStatus.Problem, damaged.Verification.Status);
        Assert.Contains("local check found", damaged.Verification.Summary);
        // restic refuses to prune it, so the prune keeps no stamp and is due again on the next run.
        Assert.Null(new MaintenanceState(_rig.Layout.Runs).Load().LastLocalPruneAt);
    }

    [Fact]
    public async Task AStageWithoutThePassphraseEndsAsAProblem()
    {
        await _rig.CreateAsync();
        // Without the repository passphrase, both stages must end as a Problem rather than throw.
        _rig.Secrets.Remove(CalvaNix.Core.Secrets.CredentialRef.Repository);
        Assert.Equal(VerificationStatus.Problem, (await RunAsync(Retention, BackupPlanner.RetentionId)).Verification.Status);
        Assert.Equal(VerificationStatus.Problem, (await RunAsync(Maintenance, BackupPlanner.MaintenanceId)).Verification.Status);
    }
}
