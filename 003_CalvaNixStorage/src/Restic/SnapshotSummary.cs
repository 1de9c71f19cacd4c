using System.Text.Json.Serialization;

namespace CalvaNix.Storage.Restic;

/// <summary>
/// The summary object restic prints last in a `backup --json` run.
///
/// Every count is carried so that "files scanned" and "data written" stay distinguishable later.
/// </summary>
public sealed record SnapshotSummary(
	[property: JsonPropertyName("files_new")] long FilesNew,
	[property: JsonPropertyName("files_changed")] long FilesChanged,
	[property: JsonPropertyName("files_unmodified")] long FilesUnmodified,
	[property: JsonPropertyName("dirs_new")] long DirsNew,
	[property: JsonPropertyName("dirs_changed")] long DirsChanged,
	[property: JsonPropertyName("dirs_unmodified")] long DirsUnmodified,
	[property: JsonPropertyName("data_added")] long DataAdded,
	[property: JsonPropertyName("data_added_packed")] long DataAddedPacked,
	[property: JsonPropertyName("total_files_processed")] long TotalFilesProcessed,
	[property: JsonPropertyName("total_bytes_processed")] long TotalBytesProcessed);
