namespace CalvaNix.Storage.Restore;

/// <summary>One restored file with its size and SHA-256, as verification checks it.</summary>
public sealed record LiveRestoreFile(string RelativePath, long Size, string Sha256);

/// <summary>
/// A restore into a temporary folder, ready to be applied to the live directory: the
/// entries found locally, restic's result, and the files the restore produced.
/// </summary>
public sealed record LiveRestorePlan(string TempFolder,
    IReadOnlyList<Transport.Abstractions.RemoteEntry> LocalEntries, string LiveDirectory,
    RestoreResult Restored, IReadOnlyList<LiveRestoreFile> Files, string WholeRoot);
