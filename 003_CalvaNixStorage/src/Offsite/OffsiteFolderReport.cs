using CalvaNix.Transport.Cloud;

namespace CalvaNix.Storage.Offsite;

/// <summary>What <see cref="SyncFolderInspector.Inspect"/> found about the offsite folder.</summary>
/// <param name="Client">The sync folder it lies in, or null when the copy never leaves this PC.</param>
/// <param name="CloudOnly">Files the sync client has turned into cloud-only placeholders.</param>
/// <param name="Warnings">Advice in the user's words.</param>
public sealed record OffsiteFolderReport(
    SyncRoot? Client,
    bool Exists,
    bool Pinned,
    int CloudOnly,
    IReadOnlyList<string> Warnings,
    UploadState Uploads);
