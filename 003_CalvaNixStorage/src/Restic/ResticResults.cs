/*
 * Immutable records that System.Text.Json can fill from JSON objects, with each property tied by
 * JsonPropertyName to a lowercase or snake_case key. LsEntry describes one listed item, FindResult
 * groups FindMatch items with a hit count and snapshot string, and RestoreSummary and ResticStats
 * carry totals.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalvaNix.Storage.Restic;

public sealed record LsEntry(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("size")] long? Size,
    [property: JsonPropertyName("mode")] long? Mode,
    [property: JsonPropertyName("mtime")] DateTimeOffset? Mtime,
    [property: JsonPropertyName("uid")] long? Uid,
    [property: JsonPropertyName("gid")] long? Gid)
{
    /// <summary>
    /// The comparison is exact and case-sensitive, so any other Type value, including null, makes
    /// both IsDirectory and IsFile false.
    /// </summary>
    public bool IsDirectory => Type == "dir";
    public bool IsFile => Type == "file";
}

/// <summary>
/// Hits is kept as read from the JSON and is not computed from Matches.Count, so the two can
/// differ.
/// </summary>
public sealed record FindResult(
    [property: JsonPropertyName("matches")] IReadOnlyList<FindMatch> Matches,
    [property: JsonPropertyName("hits")] int Hits,
    [property: JsonPropertyName("snapshot")] string Snapshot);

public sealed record FindMatch(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("size")] long? Size,
    [property: JsonPropertyName("mtime")] DateTimeOffset? Mtime);

/// <summary>
/// Every count is a non-nullable long, so a key missing from the JSON deserializes as 0.
/// </summary>
public sealed record RestoreSummary(
    [property: JsonPropertyName("total_files")] long TotalFiles,
    [property: JsonPropertyName("files_restored")] long FilesRestored,
    [property: JsonPropertyName("files_skipped")] long FilesSkipped,
    [property: JsonPropertyName("total_bytes")] long TotalBytes,
    [property: JsonPropertyName("bytes_restored")] long BytesRestored,
    [property: JsonPropertyName("bytes_skipped")] long BytesSkipped);

/// <summary>
/// TotalSize falls back to 0 when absent, while the nullable figures stay null, so a missing value
/// can be told apart from a real zero.
/// </summary>
public sealed record ResticStats(
    [property: JsonPropertyName("total_size")] long TotalSize,
    [property: JsonPropertyName("total_file_count")] long? TotalFileCount,
    [property: JsonPropertyName("total_blob_count")] long? TotalBlobCount,
    [property: JsonPropertyName("snapshots_count")] long? SnapshotsCount,
    [property: JsonPropertyName("total_uncompressed_size")] long? TotalUncompressedSize,
    [property: JsonPropertyName("compression_ratio")] double? CompressionRatio);
