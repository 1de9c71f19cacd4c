using System.Text.Json.Serialization;

namespace CalvaNix.Core.Model;

/// <summary>
/// A single row in the per-item progress list.
/// </summary>
public sealed record BackupItemState
{
    /// <summary>The exact user-facing message for a skip caused by missing authority.</summary>
    public const string NeedsLicence = "needs a licence";

    /// <summary>Stable within a run.</summary>
    public required string Id { get; init; }

    /// <summary>Broad category, for grouping and icons in the dashboard.</summary>
    public BackupItemKind Kind { get; init; }

    /// <summary>Label exactly as the user named it.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Destination path below the chosen backup root.</summary>
    public required string OutputPath { get; init; }

    /// <summary>
    /// The item that owns the write and the final verification verdict, when it is someone else.
    /// <c>null</c> when this item does its own work.
    /// </summary>
    public Guid? OwnerId { get; init; }

    /// <summary>Lifecycle position.</summary>
    public ItemStatus Status { get; init; }

    /// <summary>How many times the run already tried this item.</summary>
    public int Attempts { get; init; }

    /// <summary>Bytes written so far.</summary>
    public long Bytes { get; init; }

    /// <summary>Which ladder action produced this item's database dump.</summary>
    public DumpRung Rung { get; init; }

    /// <summary>Start of the current attempt; <c>null</c> until it first writes.</summary>
    public DateTimeOffset? StartedAt { get; init; }

    /// <summary>Time the item reached a terminal state.</summary>
    public DateTimeOffset? FinishedAt { get; init; }

    /// <summary>The verification outcome, once it has run.</summary>
    public VerificationResult? Verification { get; init; }

    /// <summary>One-line human reason for <see cref="ItemStatus.Failed"/> and <see cref="ItemStatus.Skipped"/>.</summary>
    public string? Message { get; init; }

    /// <summary>True when licence posture skipped this optional item.</summary>
    [JsonIgnore]
    public bool IsSkippedForLicence => Status is ItemStatus.Skipped && Message is NeedsLicence;

    /// <summary>True once the item no longer needs work or waiting — verified (with a warning too), or deliberately skipped.</summary>
    [JsonIgnore]
    public bool IsComplete =>
        Status is ItemStatus.Verified or ItemStatus.Warning or ItemStatus.Done or ItemStatus.Skipped;

    /// <summary>True once no further automatic attempt is made, whatever the outcome.</summary>
    [JsonIgnore]
    public bool IsFinished => IsComplete || Status is ItemStatus.Failed;
}
