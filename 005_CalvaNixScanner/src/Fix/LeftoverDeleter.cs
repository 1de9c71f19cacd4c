using CalvaNix.Core.Paths;
using CalvaNix.Transport;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Scanner.Fix;

/// <summary>
/// The result of offering to remove one leftover backup file.
/// </summary>
/// <param name="RelativePath">The file that was considered.</param>
/// <param name="Deleted">True when the file is now off the server.</param>
/// <param name="Detail">Why it stayed, or what was left behind.</param>
public sealed record DeleteOutcome(string RelativePath, bool Deleted, string Detail);

/// <summary>
/// Removes a leftover backup file, and only under a hard rule: the local mirror must already hold a copy.
///
/// If the mirror does not hold the file, removing it would leave no copy anywhere, so the file is left alone and the outcome says so. The rule is enforced here rather than left to the caller.
/// </summary>
public static class LeftoverDeleter
{
    /// <summary>
    /// Removes one leftover file when, and only when, the mirror holds a copy of it.
    /// </summary>
    /// <param name="fileSystem">The connection to the site's own host.</param>
    /// <param name="webRootPath">The site's document root on the server, taken from the configuration.</param>
    /// <param name="mirrorWebRootFolder">The mirror's copy of that document root for this site.</param>
    /// <param name="relativePath">The leftover file's path relative to the site's document root.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    public static async Task<DeleteOutcome> DeleteAsync(
        IFileSystem fileSystem,
        string webRootPath,
        string mirrorWebRootFolder,
        string relativePath,
        CancellationToken cancellationToken = default)
    {
        // The mirror check runs before any server call, so a file without a local copy is never
        // touched even when the server cannot be reached.
        var copy = Path.Combine(mirrorWebRootFolder, relativePath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(copy))
        {
            return new DeleteOutcome(
                relativePath, false,
                "not in the local mirror, so no copy would remain; back the site up first");
        }

        var remote = RemotePath.Combine(webRootPath, relativePath);
        try
        {
            var entry = await fileSystem.StatAsync(remote, cancellationToken).ConfigureAwait(false);
            // A file already removed counts as not deleted, so the outcome reports only deletions
            // made by this call.
            if (entry == null)
            {
                return new DeleteOutcome(relativePath, false, "already gone from the server");
            }

            // A folder whose name matches a leftover pattern is never removed, since its contents
            // may not all be mirrored.
            if (entry.Kind == EntryKind.Directory)
            {
                return new DeleteOutcome(
                    relativePath, false,
                    "it is a folder on the server");
            }

            await fileSystem.DeleteFileAsync(remote, cancellationToken).ConfigureAwait(false);
            return new DeleteOutcome(relativePath, true, "deleted; the mirror and the snapshot keep a copy");
        }
        catch (TransportException exception)
        {
            // Transport failures become an outcome instead of an exception, so one failed file
            // does not stop the rest of a batch.
            return new DeleteOutcome(relativePath, false, exception.Message);
        }
    }
}
