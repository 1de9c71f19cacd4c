using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaNix.Sync.Engine;

/// <summary>
/// Lowercase hex SHA-256 of a local file, or null when it cannot be read.
///
/// Files are opened with Read, Write and Delete sharing so a file another process has open can
/// still be read.
/// </summary>
public static class LocalHash
{
    public static async Task<string?> Sha256Async(string path, CancellationToken cancellationToken)
    {
        try
        {
            // Sharing Write and Delete lets a file open in an editor still be read, but a
            // concurrent write can leave the hash covering a mix of old and new bytes.
            await using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: 1 << 16, useAsync: true);
            byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            // Lowercased so equal contents give identical strings here.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
        catch (IOException)            { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Same sharing and buffer as Sha256Async. Returns null on I/O or access failure, and the
    /// caller disposes the stream.
    /// </summary>
    public static FileStream? OpenShared(string path)
    {
        try
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: 1 << 16, useAsync: true);
        }
        catch (IOException)                { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
