using System.Text.Json.Serialization;

namespace CalvaNix.Storage.Restic;

/// <summary>
/// Last "summary" message emitted by restic --json backup. Carries the per-
/// run aggregate stats; emitted once at the end of a successful backup.
/// </summary>
public sealed record BackupSummary(
    [property: JsonPropertyName("files_new")] long FilesNew,
    [property: JsonPropertyName("files_changed")] long FilesChanged,
    [property: JsonPropertyName("files_unmodified")] long FilesUnmodified,
    [property: JsonPropertyName("dirs_new")] long DirsNew,
    [property: JsonPropertyName("dirs_changed")] long DirsChanged,
    [property: JsonPropertyName("dirs_unmodified")] long DirsUnmodified,
    [property: JsonPropertyName("data_added")] long DataAdded,
    [property: JsonPropertyName("data_added_packed")] long DataAddedPacked,
    [property: JsonPropertyName("total_files_processed")] long TotalFilesProcessed,
    [property: JsonPropertyName("total_bytes_processed")] long TotalBytesProcessed,
    [property: JsonPropertyName("total_duration")] double TotalDuration,
    [property: JsonPropertyName("snapshot_id")] string? SnapshotId);
