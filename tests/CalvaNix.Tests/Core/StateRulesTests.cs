using CalvaNix.Core.Model;

namespace CalvaNix.Tests.Core;

/// <summary>
/// The rules that read the states every part shares: a state one part sets must be read as the
/// same state here (the runner's CompletedWithProblems, an item's Warning, a licence skip).
/// </summary>
public class StateRulesTests
{
    // One letter per item: V verified, W warning, D done, F failed, M verified but its output
    // missing, S skipped (disabled), L skipped for a licence, P pending.
    private static BackupRunState Run(RunStatus status, string items) => new()
    {
        ConnectionId = Guid.NewGuid(),
        ConnectionName = "shop",
        Date = new DateOnly(2026, 3, 5),
        Status = status,
        Items = items.Select((c, i) => new BackupItemState
        {
            Id = "item" + i,
            DisplayName = "item" + i,
            OutputPath = "item" + i,
            Status = c switch
            {
                'V' or 'M' => ItemStatus.Verified, 'W' => ItemStatus.Warning, 'D' => ItemStatus.Done,
                'F' => ItemStatus.Failed, 'S' or 'L' => ItemStatus.Skipped, _ => ItemStatus.Pending,
            },
            Message = c == 'L' ? BackupItemState.NeedsLicence : c == 'S' ? "disabled" : c == 'F' ? "dump failed" : null,
            Verification = c == 'M' ? new VerificationResult(VerificationStatus.Missing, "file missing") : null,
        }).ToList(),
    };

    [Theory]
    [InlineData(ItemStatus.Pending, false, false)]
    [InlineData(ItemStatus.Running, false, false)]
    [InlineData(ItemStatus.Done, true, true)]
    [InlineData(ItemStatus.Verified, true, true)]
    [InlineData(ItemStatus.Warning, true, true)]
    [InlineData(ItemStatus.Failed, false, true)]
    [InlineData(ItemStatus.Skipped, true, true)]
    public void ItemIsCompleteAndFinishedByItsStatus(ItemStatus status, bool complete, bool finished)
    {
        var item = Run(RunStatus.Running, "P").Items[0] with { Status = status };
        Assert.Equal((complete, finished), (item.IsComplete, item.IsFinished));
    }

    [Theory]
    [InlineData(RunStatus.Completed, "VVS", OutcomeStatus.Verified, "2/2 OK")]
    [InlineData(RunStatus.Completed, "VW", OutcomeStatus.Warning, "2/2 OK")]
    [InlineData(RunStatus.Completed, "VL", OutcomeStatus.Warning, "1/1 OK")]
    [InlineData(RunStatus.Completed, "VD", OutcomeStatus.Verified, "1/2 OK")]
    [InlineData(RunStatus.Completed, "VM", OutcomeStatus.Problem, "2/2 OK")]
    [InlineData(RunStatus.CompletedWithProblems, "VWF", OutcomeStatus.Problem, "2/3 OK")]
    [InlineData(RunStatus.Interrupted, "VP", OutcomeStatus.Failed, "1/2 OK")]
    [InlineData(RunStatus.Cancelled, "V", OutcomeStatus.Failed, "1/1 OK")]
    [InlineData(RunStatus.Running, "V", OutcomeStatus.Failed, "1/1 OK")]
    public void RunOutcomeAndSummaryReadTheRunAndItemStates(RunStatus status, string items, OutcomeStatus outcome, string summary)
    {
        var run = Run(status, items);
        Assert.Equal((outcome, summary), (run.Outcome(), run.Summary()));
    }

    [Theory]
    [InlineData(RunStatus.Running, false, "The backup did not finish.")]
    [InlineData(RunStatus.Completed, false, null)]
    [InlineData(RunStatus.CompletedWithProblems, true, "1 item failed (item1). Open the Backups tab for the details.")]
    [InlineData(RunStatus.Interrupted, true, "The connection to the host was lost and did not come back. The backup resumes where it stopped with the next run.")]
    [InlineData(RunStatus.Cancelled, true, "The backup was cancelled.")]
    [InlineData(RunStatus.Failed, true, "item1: dump failed")]
    [InlineData(RunStatus.Abandoned, true, "The backup did not finish.")]
    public void RecordedOutcomeCountsAgainstTheConnectionUnlessCompleted(RunStatus status, bool bad, string? reason)
    {
        var outcome = RunOutcome.From(Run(status, "VF"), "runs/shop", interactive: false, DateTimeOffset.UnixEpoch);
        Assert.Equal((status, bad, reason), (outcome.Status, outcome.IsBad, outcome.Reason));
    }
}
