namespace CalvaNix.Core.Model;

/// <summary>
/// What a finished (or refused) run left in its history folder: which result the run got.
/// The history window and the toast read this record, never the raw restic output.
/// </summary>
/// <remarks>
/// <para>
/// <b>SchemaVersion.</b> Outcome files may be written by one release and read by another.
/// The reader ignores unknown fields and fills defaults for missing ones.
/// </para>
/// <para>
/// Values stored here are expected to be redacted already: a file on disk can be read
/// by other accounts.
/// </para>
/// </remarks>
public sealed record RunOutcome
{
    /// <summary>A run still marked Running longer than this is history, not hope: a service that crashed mid-run never writes the file.</summary>
    public static readonly TimeSpan RunningLimit = TimeSpan.FromHours(6);

    /// <summary>The file format version; readers ignore shapes they do not know and take only the fields they do.</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>
    /// History is grouped by this id. ConnectionName is stored beside it because the connection can
    /// be renamed later.
    /// </summary>
    public required Guid ConnectionId { get; init; }

    /// <summary>The connection's name at the time of the run.</summary>
    public required string ConnectionName { get; init; }

    /// <summary>
    /// IsBad counts every status other than Running and Completed against the connection. A status
    /// that stays Running past RunningLimit is treated as a run whose writer died.
    /// </summary>
    public RunStatus Status { get; init; }

    /// <summary>
    /// Refused and Started set this to the same now that they receive. Crashed keeps the real start
    /// time, and From takes it from the run state. At falls back to this value while FinishedAt is
    /// null.
    /// </summary>
    public DateTimeOffset StartedAt { get; init; }

    /// <summary>null while running or when the writer crashed.</summary>
    public DateTimeOffset? FinishedAt { get; init; }

    /// <summary>One line for the toast and the snapshots tab.</summary>
    public string? Summary { get; init; }

    /// <summary>One patient sentence for the log and a failed item.</summary>
    public string? Reason { get; init; }

    /// <summary>The per-run history folder.</summary>
    public string? RunFolder { get; init; }

    /// <summary>
    /// Only From sets this, copying it from the run state. Refused, Started and Crashed leave it
    /// null.
    /// </summary>
    public string? SnapshotId { get; init; }

    /// <summary>Started by a person: the outcome is worth a toast. false: a run the application stayed out of.</summary>
    public bool Interactive { get; init; }

    /// <summary>The status was shown to a person. false means the result is still unread.</summary>
    public bool Seen { get; init; } = false;

    /// <summary>The attempt number of this run.</summary>
    public int Attempt { get; init; } = 1;

    /// <summary>What the run added to the repository in bytes (restic's data_added).</summary>
    public long? DataAdded { get; init; }

    /// <summary>Which failure, when the status is Failed.</summary>
    public RunFailure Failure { get; init; }

    /// <summary>The host refused the login of one of its accounts.</summary>
    public bool LoginRefused => Failure == RunFailure.LoginRejected;

    /// <summary>A run the disk says is still going; after <see cref="RunningLimit"/> it counts as one whose writer died.</summary>
    public bool IsRunning => Status == RunStatus.Running;

    /// <summary>Counts against the connection (red dot): anything that did not end in an unblemished backup.</summary>
    public bool IsBad => Status is not (RunStatus.Running or RunStatus.Completed);

    /// <summary>The run's time for label and sort order.</summary>
    public DateTimeOffset At => FinishedAt ?? StartedAt;

    /// <summary>The run that was refused before it started, with the reason why.</summary>
    public static RunOutcome Refused(ConnectionProfile profile, string reason, DateTimeOffset now, bool interactive)
        => new()
        {
            ConnectionId = profile.Id,
            ConnectionName = profile.Name,
            Status = RunStatus.Failed,
            StartedAt = now,
            FinishedAt = now,
            Reason = reason,
            Interactive = interactive,
            Seen = interactive
        };

    /// <summary>The record of a run that has started and not yet finished.</summary>
    public static RunOutcome Started(ConnectionProfile profile, string folder, DateTimeOffset now, bool interactive)
        => new()
        {
            ConnectionId = profile.Id,
            ConnectionName = profile.Name,
            Status = RunStatus.Running,
            StartedAt = now,
            RunFolder = folder,
            Interactive = interactive,
            Seen = interactive
        };

    /// <summary>The run threw on this side (an OS error, an unexpected crash); the message is already redacted.</summary>
    public static RunOutcome Crashed(ConnectionProfile profile, string redactedMessage, DateTimeOffset startedAt, DateTimeOffset now, bool interactive)
        => new()
        {
            ConnectionId = profile.Id,
            ConnectionName = profile.Name,
            Status = RunStatus.Failed,
            StartedAt = startedAt,
            FinishedAt = now,
            Reason = $"The backup stopped with an unexpected error: {redactedMessage} Open the Log tab for the details.",
            Interactive = interactive,
            Seen = interactive
        };

    /// <summary>
    /// The record of a run that finished with the state it finished in.
    /// </summary>
    public static RunOutcome From(BackupRunState state, string folder, bool interactive, DateTimeOffset now)
        => new()
        {
            ConnectionId = state.ConnectionId,
            ConnectionName = state.ConnectionName,
            Status = state.Status,
            StartedAt = state.StartedAt,
            FinishedAt = state.FinishedAt ?? now,
            Summary = state.Summary(),
            Reason = ReasonFor(state),
            RunFolder = folder,
            SnapshotId = state.SnapshotId,
            Failure = state.Failure,
            DataAdded = state.Items.FirstOrDefault(i => i.Kind == BackupItemKind.Snapshot)?.Bytes,
            Interactive = interactive,
            Seen = interactive
        };

    /// <summary>One patient sentence about why a run is not green, for the log and a failed item.</summary>
    public static string ReasonFor(BackupRunState state)
    {
        // The list is built once so that the count, the caption and failed[0] all see the same
        // items.
        var failed = state.Items.Where(i => i.Status == ItemStatus.Failed).ToList();
        // Only the first three names are listed, so one sentence stays short however many items
        // fail.
        var names = string.Join(", ", failed.Take(3).Select(i => i.DisplayName));
        // For five failed items named a, b, c, d and e, the caption reads "a, b, c and 2 more".
        // For three or fewer items it is just the names, and with none it is an empty string.
        var caption = names + (failed.Count > 3 ? $" and {failed.Count - 3} more" : string.Empty);

        // A clean run yields null, so From leaves Reason empty for it even though the return type
        // is not marked nullable. Any other status gets a sentence. Within Failed, the order of
        // arms matters: login and host-key failures always win, then a disk-full message, then the
        // first failed item's message, then the run's own message. An item's message therefore
        // hides a general FailureMessage unless the failure is DiskFull.
        return state.Status switch
        {
            RunStatus.Completed => null!,
            RunStatus.CompletedWithProblems => failed.Count > 0
                ? $"{failed.Count} item{(failed.Count == 1 ? string.Empty : "s")} failed ({caption}). Open the Backups tab for the details."
                : "Some items did not verify. Open the Backups tab for the details.",
            RunStatus.Interrupted => "The connection to the host was lost and did not come back"
                + (state.Reconnects > 0 ? $" after {state.Reconnects} reconnect attempt{(state.Reconnects == 1 ? string.Empty : "s")}" : string.Empty)
                + ". The backup resumes where it stopped with the next run.",
            RunStatus.Cancelled => "The backup was cancelled.",
            RunStatus.Failed => state.Failure switch
            {
                RunFailure.LoginRejected => "The host refused the login. Open the connection, check the password or key, and press Test. Backups of this account stay off until the test passes.",
                RunFailure.HostKeyChanged => "The host's identity (its key) changed. Open the connection and press Test to review the new key before anything else happens.",
                RunFailure.DiskFull when state.FailureMessage is { Length: > 0 } => state.FailureMessage,
                _ when failed.Count > 0 && failed[0].Message is { Length: > 0 } => failed[0].DisplayName + ": " + failed[0].Message,
                _ when state.FailureMessage is { Length: > 0 } => state.FailureMessage,
                _ => "The backup stopped before it finished. Open the Log tab for the reason."
            },
            _ => "The backup did not finish."
        };
    }
}
