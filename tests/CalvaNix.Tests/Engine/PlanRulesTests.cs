/*
 * Exercises BackupPlanner on one account whose sites each carry a single database. It checks the
 * order of planned items, how licence coverage and disabled sites mark items skipped, and how a
 * resumed BackupRun keeps finished items while StagingPruner deletes staging folders the new plan
 * does not expect.
 */
using CalvaNix.Core.Licensing;
using CalvaNix.Core.Model;
using CalvaNix.Engine.Jobs;

namespace CalvaNix.Tests.Engine;

public sealed class PlanRulesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("calvanix-plan-").FullName;
    private readonly ConnectionProfile _profile = new() { Name = "acct", Host = "127.0.0.1", Username = "u" };

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Each site gets one database labelled after it, so it yields both a database item and a files
    /// item.
    /// </summary>
    private Site Site(string name, bool enabled = true, bool leftOut = false) => new()
    {
        ConnectionId = _profile.Id, Name = name, RootPath = "/home/u/domains/" + name, Enabled = enabled, LeftOutByLicence = leftOut,
        Databases = [new DatabaseSource { Label = name + "-db", ConfigPath = "wp-config.php" }],
    };

    [Fact]
    public void An_account_plan_dumps_every_database_before_any_files_then_home_then_the_follow_on_steps()
    {
        // The sites are passed out of order and differ in case. The plan expects a.test before
        // B.test, so ordering ignores case, and every database precedes any site's files.
        var b = Site("B.test");
        var a = Site("a.test");

        var plan = BackupPlanner.PlanAccount(_profile, [b, a], _root, EngineHosts.Today,
            new PlanOptions(Offsite: true, Scan: true));

        Assert.Equal(
        [
            BackupPlanner.DatabaseId(a.Databases[0]), BackupPlanner.DatabaseId(b.Databases[0]),
            BackupPlanner.SiteId(a), BackupPlanner.SiteId(b), BackupPlanner.HomeId,
            BackupPlanner.ExposedScanId, BackupPlanner.SnapshotId, BackupPlanner.RetentionId, BackupPlanner.OffsiteId, BackupPlanner.MaintenanceId,
        ], plan.Items.Select(i => i.Id));
    }

    [Fact]
    public void Past_the_free_licence_cap_sites_are_skipped_as_needing_a_licence_and_disabled_ones_as_disabled()
    {
        // d.test is disabled and left out by the licence, and is expected as a licence skip.
        // e.test is only disabled and is skipped with the message disabled. The assertions expect
        // c.test and its database past the cap.
        Site[] sites = [Site("a.test"), Site("b.test"), Site("c.test"), Site("d.test", enabled: false, leftOut: true), Site("e.test", enabled: false)];
        // The licence covers the first enabled sites by name, as many as the tier allows.
        var covered = sites.Where(s => s.Enabled).OrderBy(s => s.Name).Take(LicenseLimits.FreeSites).Select(s => s.Id).ToHashSet();

        var plan = BackupPlanner.PlanAccount(_profile, sites, _root, EngineHosts.Today, new PlanOptions(CoveredSites: covered));

        var files = sites.Select(s => plan.Find(BackupPlanner.SiteId(s)).State).ToList();
        Assert.Equal([false, false, true, true, false], files.Select(i => i.IsSkippedForLicence));
        Assert.Equal([ItemStatus.Pending, ItemStatus.Pending, ItemStatus.Skipped, ItemStatus.Skipped, ItemStatus.Skipped], files.Select(i => i.Status));
        Assert.Equal("disabled", files[4].Message);
        Assert.True(plan.Find(BackupPlanner.DatabaseId(sites[2].Databases[0])).State.IsSkippedForLicence);
    }

    [Fact]
    public void A_resumed_run_keeps_the_finished_sites_and_their_staging_copies_and_prunes_the_rest()
    {
        var done = Site("done.test");
        var left = Site("left.test");
        var first = BackupPlanner.PlanAccount(_profile, [done, left], _root, EngineHosts.Today);
        // Marking done.test's two items Verified and ending Interrupted leaves a saved state for
        // the resume to pick up.
        using (var run = BackupRun.Open(first, allowResume: false))
        {
            foreach (var id in new[] { BackupPlanner.DatabaseId(done.Databases[0]), BackupPlanner.SiteId(done) })
                run.UpdateItem(id, i => i with { Status = ItemStatus.Verified });
            run.Update(s => s with { Status = RunStatus.Interrupted });
        }
        // One staging file belongs to a finished site and the other to a site in no plan; pruning
        // must keep the first and delete the second.
        var kept = Path.Combine(first.StagingRoot, "done.test", "files", "index.php");
        var orphan = Path.Combine(first.StagingRoot, "gone.test", "files", "index.php");
        foreach (var file in new[] { kept, orphan })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "x");
        }

        // The resume plans only the site still to do; the other reads as left out.
        var resume = BackupPlanner.PlanAccount(_profile, [done, left], _root, EngineHosts.Today, new PlanOptions(CoveredSites: new HashSet<Guid> { left.Id }));
        using var resumed = BackupRun.Open(resume, allowResume: true);
        // Expected entries come from the new plan and the resumed state together, which keeps
        // done.test's folder although only left.test is covered.
        StagingPruner.Prune(resume.StagingRoot, BackupPlanner.ExpectedStagingEntries(resume, resumed.State));

        Assert.True(resumed.Resumed);
        Assert.Equal(ItemStatus.Verified, resumed.State.Find(BackupPlanner.SiteId(done))!.Status);
        Assert.Equal(ItemStatus.Pending, resumed.State.Find(BackupPlanner.SiteId(left))!.Status);
        Assert.Equal((true, false), (File.Exists(kept), File.Exists(orphan)));
    }
}
