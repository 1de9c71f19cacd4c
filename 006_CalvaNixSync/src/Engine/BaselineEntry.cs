using CalvaNix.Sync.Watch;

namespace CalvaNix.Sync.Engine;

/// <summary>
/// One path as it now exists on either side, with the verdict the baseline assigned to it.
/// </summary>
/// <param name="RelativePath">The path, relative to the watched folder, using <c>/</c>.</param>
/// <param name="Verdict">What to do about it.</param>
/// <param name="Local">The local file and its size/mtime, or <see langword="null"/> when it is gone.</param>
/// <param name="Remote">The remote file and its size/mtime, or <see langword="null"/> when it is gone.</param>
/// <param name="LocalHash">The local content hash, when one was computed.</param>
/// <param name="RemoteHash">The remote content hash, when one was computed.</param>
public sealed record BaselineEntry(
    string RelativePath,
    BaselineVerdict Verdict,
    LocalEntry? Local,
    RemoteFile? Remote,
    string? LocalHash,
    string? RemoteHash)
{
    /// <summary>
    /// Whether this entry's <see cref="Verdict"/> rests on a content hash rather than on size+mtime.
    /// </summary>
    public bool Verified => LocalHash != null && RemoteHash != null;
}
