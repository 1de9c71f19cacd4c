using CalvaNix.Core.Model;

namespace CalvaNix.Engine.Pull;

/// <summary>What a mirror pull will do: the files to fetch, how many stay as they are, and the local files to delete.</summary>
/// <param name="Extras">Local relative paths the server no longer lists.</param>
public sealed record MirrorPlan(IReadOnlyList<ManifestEntry> Fetch, long Unchanged, IReadOnlyList<string> Extras);

/// <summary>What a mirror pull did, and whether the local folder now matches the server's listing.</summary>
/// <param name="WireBytes">Compressed bytes that came over the connection.</param>
/// <param name="UnpackedBytes">Bytes written into the mirror.</param>
public sealed record MirrorResult(
    int Listed,
    int Fetched,
    int Deleted,
    long Unchanged,
    long WireBytes,
    long UnpackedBytes,
    VerificationResult Verification,
    IReadOnlyList<string> Warnings,
    TimeSpan Elapsed);
