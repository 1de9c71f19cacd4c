using System.Text.Json.Serialization;

namespace CalvaNix.Core.Model;

/// <summary>
/// One execution of one connection's backup.
/// </summary>
public sealed record BackupRunState
{
    public int SchemaVersion { get; init; } = 1;

    public Guid RunId { get; init; } = Guid.NewGuid();
    public required Guid ConnectionId { get; init; }

    /// <summary>
    /// Connection name at the time of the run, frozen into the record so declaring a run a loss
    /// (ADR 0008) does not need to look the connection up - it may have been deleted since.
    /// </summary>
    public required string ConnectionName { get; init; }

    public required DateOnly Date { get; init; }
    public DateTimeOffset StartedAt { get; init; }

    /// <summary>When the run finished; null while it has not (ADR 0005).</summary>
    public DateTimeOffset? FinishedAt { get; init; }

    public RunStatus Status { get; init; }

    /// <summary>Successful reconnects during the run, surfaced rather than hidden (ADR 0006).</summary>
    public int Reconnects { get; init; }

    /// <summary>Tool snapshot id, so a drift guard can tell "server changed" from "our bug" (ADR 0013).</summary>
    public string? SnapshotId { get; init; }

    public OffsiteState Offsite { get; init; }

    public RunFailure Failure { get; init; }
    public string? FailureMessage { get; init; }

    /// <summary>
    /// Defaults to empty so Summary() on a run with no items gives "0/0 OK" rather than throwing.
    /// </summary>
    public IReadOnlyList<BackupItemState> Items { get; init; } = Array.Empty<BackupItemState>();

    /// <summary>
    /// Derived from Status, so it is left out of the JSON to avoid a stored copy that could
    /// disagree.
    /// </summary>
    [JsonIgnore]
    public bool IsFinished => Status is RunStatus.Completed or RunStatus.CompletedWithProblems or RunStatus.Failed or RunStatus.Interrupted or RunStatus.Abandoned;

    /// <summary>Items not yet complete. Non-empty while a run is non-terminal means there is resumable work.</summary>
    [JsonIgnore]
    public IEnumerable<BackupItemState> Incomplete => Items.Where(i => !i.IsComplete);

    /// <summary>
    /// Returns null when no item has this id.
    /// </summary>
    public BackupItemState? Find(string id) => Items.FirstOrDefault(i => i.Id == id);

    /// <summary>Count of items at a given status - drives the run summary line (FR-20).</summary>
    public int Count(ItemStatus status) => Items.Count(i => i.Status == status);

    /// <summary>Replaces the item with the same Id, or appends it if there is none.</summary>
    public BackupRunState WithItem(BackupItemState item)
    {
        // Copies the list so the current record's Items stay unchanged; the caller gets a new
        // record.
        var list = Items.ToList();
        var idx = list.FindIndex(i => i.Id == item.Id);
        // Ids are matched ordinally and only the first match is replaced, so duplicate ids keep
        // their later copies.
        if (idx >= 0) list[idx] = item;
        else list.Add(item); // run log rows ("diary", ...) appear mid-run
        return this with { Items = list };
    }

    /// <summary>"42/43 OK" style summary, excluding items that were legitimately skipped.</summary>
    public string Summary()
    {
        // Skipped items leave the denominator, so with 43 items of which 1 skipped, 40 verified
        // and 1 warning, the summary reads "41/42 OK".
        var ran = Items.Count(i => i.Status != ItemStatus.Skipped);
        // Warning items count as OK in the summary even though Outcome() reports them as a
        // warning.
        var ok = Items.Count(i => i.Status is ItemStatus.Verified or ItemStatus.Warning);
        return $"{ok}/{ran} OK";
    }

    /// <summary>
    /// The verdict on this run's quality (ADR 0005), not merely whether it is finished.
    /// A finished backup with failed or unverifiable items is not "OK".
    /// </summary>
    public OutcomeStatus Outcome()
    {
        // An unfinished run counts as failed here, so a run still in progress or abandoned midway
        // never reads as a good backup; Completed, CompletedWithProblems and Abandoned pass on to the
        // item checks.
        if (!IsFinished || Status is RunStatus.Failed or RunStatus.Interrupted)
            return OutcomeStatus.Failed;

        // Checks run worst first: any failed item, or a verification that failed or is missing,
        // outweighs warnings and licence skips.
        if (Items.Any(i => i.Status == ItemStatus.Failed || i.Verification?.Status is VerificationStatus.Problem or VerificationStatus.Missing))
            return OutcomeStatus.Problem;

        return Items.Any(i => i.Status == ItemStatus.Warning || i.IsSkippedForLicence)
            ? OutcomeStatus.Warning
            : OutcomeStatus.Verified;
    }
}
