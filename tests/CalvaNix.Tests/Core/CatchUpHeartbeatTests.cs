using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;

namespace CalvaNix.Tests.Core;

/// <summary>Times are local wall-clock on one day; the nightly slot is 02:00.</summary>
public class CatchUpHeartbeatTests
{
    /// <summary>
    /// Only Enabled is set; per the class summary the slot is the 02:00 default.
    /// </summary>
    private static readonly ScheduleSettings Nightly = new() { Enabled = true };
    private static readonly ConnectionProfile Shop = new() { Name = "shop", Host = "127.0.0.1", Username = "deploy" };

    /// <summary>
    /// Day 5 is "today" and day 4 the day before, for runs that belong to the previous night.
    /// </summary>
    private static DateTime Local(string hhmm, int day = 5) => new DateTime(2027, 1, day).Add(TimeSpan.Parse(hhmm));

    /// <summary>
    /// Built from an unspecified-kind DateTime, so it takes the local offset, matching Local.
    /// </summary>
    private static DateTimeOffset At(string hhmm, int day = 5) => new(Local(hhmm, day));

    /// <summary>
    /// Due from 08:00 and not at 07:59. A run at 02:00 covers the slot; one at 01:59 does not.
    /// Disabled is never due.
    /// </summary>
    [Theory]
    [InlineData(true, "08:00", null, true)]
    [InlineData(true, "07:59", null, false)]
    [InlineData(true, "09:00", "02:00", false)]
    [InlineData(true, "09:00", "01:59", true)]
    [InlineData(true, "01:00", "19:00", false)]
    [InlineData(false, "09:00", null, false)]
    public void IsDueOncePastGraceWithNoRunSinceTheSlot(bool enabled, string now, string? newest, bool due)
    {
        // At 01:00 the last slot is yesterday's 02:00, which a run yesterday evening covers.
        DateTime? run = newest is null ? null : Local(newest, newest == "19:00" ? 4 : 5);
        // The newest run's time goes in; null means no run at all.
        Assert.Equal(due, CatchUpRule.IsDue(Nightly with { Enabled = enabled }, run, Local(now)));
    }

    /// <summary>
    /// A failed run finished at 02:10 is retried from 02:40, not at 02:39. Only one retry: Attempt
    /// 2 and a rejected login get none.
    /// </summary>
    [Theory]
    [InlineData("none", "09:00", "catch-up")]
    [InlineData("none", "07:00", "")]
    [InlineData("yesterday", "09:00", "catch-up")]
    [InlineData("refused-login", "09:00", "")]
    [InlineData("running", "09:00", "")]
    [InlineData("covered", "09:00", "")]
    [InlineData("completed-no-snapshot", "02:40", "retry")]
    [InlineData("failed", "02:39", "")]
    [InlineData("failed", "02:40", "retry")]
    [InlineData("failed-again", "09:00", "")]
    [InlineData("login-rejected", "09:00", "")]
    [InlineData("with-problems", "09:00", "retry")]
    public void DecideCatchesUpMissedNightsAndRetriesOnce(string newest, string now, string expected)
    {
        // The base record is tonight's refused run at 02:10; each variant below changes it.
        var failed = RunOutcome.Refused(Shop, "down", At("02:10"), interactive: false);
        RunOutcome? outcome = newest switch
        {
            "none" or "refused-login" => null,
            "yesterday" => failed with { StartedAt = At("02:00", 4), FinishedAt = At("03:00", 4), Status = RunStatus.Completed, SnapshotId = "a" },
            "running" => RunOutcome.Started(Shop, "r", At("02:00"), false),
            "covered" => failed with { Status = RunStatus.Completed, SnapshotId = "a" },
            "completed-no-snapshot" => failed with { Status = RunStatus.Completed },
            "failed-again" => failed with { Attempt = 2 },
            "login-rejected" => failed with { Failure = RunFailure.LoginRejected },
            "with-problems" => failed with { Status = RunStatus.CompletedWithProblems, SnapshotId = "a" },
            _ => failed,
        };
        // The flag is true only for "refused-login", and it stops a catch-up even with no record.
        var decision = CatchUpRule.Decide(Nightly, [new ConnectionNight("shop", outcome, newest == "refused-login")], Local(now));
        // Catch-ups are listed before retries, so the string shows which list the connection fell
        // in; empty means neither.
        var got = decision.CatchUp.Select(_ => "catch-up").Concat(decision.Retry.Select(_ => "retry"));
        Assert.Equal(expected, string.Join(",", got));
    }

    [Fact]
    public void HeartbeatLeftByADeadRunReadsAsCrashedAndClosesTheRecord()
    {
        // A real temp folder, since the stores write files; it is removed in the finally.
        var dir = Directory.CreateTempSubdirectory("calvanix-beat-").FullName;
        try
        {
            var paths = new AppPaths(dir, dir);
            var outcomes = new RunOutcomeStore(paths.OutcomesDirectory);
            var beats = new HeartbeatFile(paths.HeartbeatFile);
            outcomes.Write(RunOutcome.Started(Shop, "r", At("14:00"), false));
            // A pid other than this process, so Assess cannot read it as running here. The last
            // beat is 14:20.
            beats.Write(new Heartbeat(Environment.ProcessId + 1, Shop.Id, "shop", At("14:00"), At("14:20"), "shop.test"));

            var heartbeat = beats.Read();
            // 14:26 is six minutes after the last beat, which reads as Crashed.
            var assessed = HeartbeatRule.Assess(heartbeat, outcomes.Read(Shop.Id), At("14:26"), Environment.ProcessId);
            Assert.Equal(HeartbeatVerdict.Crashed, assessed.Verdict);
            Assert.StartsWith("The backup of shop that started at 14:00 stopped reporting at 14:20:", assessed.Line);

            // Closes the Started record as Failed and Unexpected, finished at the assessment time.
            outcomes.Write(HeartbeatRule.CrashedOutcome(heartbeat!, outcomes.Read(Shop.Id)!, At("14:26")));
            var closed = outcomes.Read(Shop.Id)!;
            Assert.Equal((RunStatus.Failed, RunFailure.Unexpected, (DateTimeOffset?)At("14:26")), (closed.Status, closed.Failure, closed.FinishedAt));
            Assert.False(closed.Seen);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Theory]
    [InlineData("no-file", "14:04", HeartbeatVerdict.None, null)]
    [InlineData("own-pid", "14:04", HeartbeatVerdict.RunningHere, null)]
    [InlineData("no-record", "14:04", HeartbeatVerdict.Leftover, null)]
    [InlineData("record-finished", "14:04", HeartbeatVerdict.Leftover, null)]
    [InlineData("later-run", "14:04", HeartbeatVerdict.Leftover, null)]
    [InlineData("running", "14:05", HeartbeatVerdict.RunningElsewhere, "Backing up shop since 13:50 (shop.test)")]
    [InlineData("running", "14:06", HeartbeatVerdict.Crashed, null)]
    public void AssessReadsTheHeartbeatAgainstTheRunRecord(string state, string now, HeartbeatVerdict verdict, string? line)
    {
        // Pid 7 is passed as ownPid below, so "own-pid" is this process's own heartbeat.
        var beat = new Heartbeat(state == "own-pid" ? 7 : 8, Shop.Id, "shop", At("13:50"), At("14:00"), "shop.test");
        var running = RunOutcome.Started(Shop, "r", At("13:51"), false);
        // The heartbeat started at 13:50 and the record at 13:51. Moving the record one second
        // later, to 13:51:01, makes it a later run, read as Leftover.
        var record = state switch
        {
            "no-record" => null,
            "record-finished" => running with { Status = RunStatus.Completed },
            "later-run" => running with { StartedAt = At("13:51:01") },
            _ => running,
        };
        // The last beat was 14:00: at 14:05 the run still counts as elsewhere, and at 14:06 it has
        // crashed.
        var assessed = HeartbeatRule.Assess(state == "no-file" ? null : beat, record, At(now), ownPid: 7);
        Assert.Equal(verdict, assessed.Verdict);
        // The Crashed line is checked only by its opening, in the test above.
        if (verdict != HeartbeatVerdict.Crashed) Assert.Equal(line, assessed.Line);
    }
}
