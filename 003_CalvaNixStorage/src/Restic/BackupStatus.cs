using System.Text.Json.Serialization;

namespace CalvaNix.Storage.Restic;

/// <summary>
/// One progress message emitted by <c>restic --json backup</c>.
/// </summary>
public sealed record BackupStatus(
    [property: JsonPropertyName("percent_done")] double PercentDone,
    [property: JsonPropertyName("total_files")] long TotalFiles,
    [property: JsonPropertyName("files_done")] long FilesDone,
    [property: JsonPropertyName("total_bytes")] long TotalBytes,
    [property: JsonPropertyName("bytes_done")] long BytesDone,
    [property: JsonPropertyName("current_files")] IReadOnlyList<string>? CurrentFiles);
