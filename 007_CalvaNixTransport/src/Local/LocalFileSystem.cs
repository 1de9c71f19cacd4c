/*
 * Serves the local disk through the same file-system interface as the remote transports, mapping
 * listing, stat, streaming copy, rename, delete and directory creation onto System.IO calls.
 * System.IO exceptions are translated into the transport's own exception types (path not found,
 * entry exists, permission denied) so callers handle local and remote failures alike. Download and
 * upload share one private copy loop that moves data in 1 MiB chunks and reports running byte
 * totals. The only state is the starting directory; no handles outlive a call, so disposal has
 * nothing to release.
 */
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Transport.Local;

/// <summary>
/// The local disk as an <see cref="IFileSystem"/> — the same interface the remote transports implement.
///
/// It sits in Transport rather than Core on purpose: the whole point of the <c>IFileSystem</c> layer is
/// that the backup and move engines are written once, against the interface, and get a local→remote
/// transfer for free by being handed a <c>LocalFileSystem</c> on one side and an SFTP or FTP filesystem
/// on the other.
/// </summary>
public sealed class LocalFileSystem : IFileSystem, IAsyncDisposable
{
    /// <summary>
    /// 1 MiB, used both as the FileStream internal buffer and as the size of each read in the copy
    /// loop.
    /// </summary>
    private const int CopyBufferSize = 1024 * 1024;

    private readonly string _initialDirectory;

    public LocalFileSystem(string? initialDirectory = null)
    {
        // A null or empty argument falls back to the current user's profile folder.
        _initialDirectory = string.IsNullOrEmpty(initialDirectory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : initialDirectory;
    }

    public string Scheme => "local";

    // The local disk has no POSIX mode bits. SetPermissionsAsync throws rather than pretending to succeed.
    public bool SupportsPermissions => false;

    public Task<string> GetInitialDirectoryAsync(CancellationToken cancellationToken)
        => Task.FromResult(_initialDirectory);

    public Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken cancellationToken)
        => Task.Run<IReadOnlyList<RemoteEntry>>(() =>
        {
            // An empty path lists drives; drives that report not ready, such as one with no media,
            // are left out.
            if (string.IsNullOrEmpty(path))
            {
                // The "root" is the list of ready drives.
                return DriveInfo.GetDrives()
                    .Where(d => d.IsReady)
                    .Select(d => new RemoteEntry { Name = d.Name, FullPath = d.RootDirectory.FullName, Kind = EntryKind.Directory })
                    .ToList();
            }

            var directory = new DirectoryInfo(path);
            // A missing directory is an error rather than an empty listing; thrown inside
            // Task.Run, it surfaces as a faulted task.
            if (!directory.Exists)
            {
                throw new RemotePathNotFoundException(path);
            }

            try
            {
                // ToList forces the enumeration inside the try, so access errors raised while
                // walking the directory are caught and translated here rather than later, outside
                // this method.
                return directory.EnumerateFileSystemInfos().Select(ToEntry).ToList();
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new PermissionDeniedException(path, exception);
            }
        }, cancellationToken);

    /// <summary>
    /// Runs synchronously and checks for a directory before a file; a path that is neither gives
    /// null instead of an exception.
    /// </summary>
    public Task<RemoteEntry?> StatAsync(string path, CancellationToken cancellationToken = default)
    {
        if (Directory.Exists(path))
        {
            return Task.FromResult<RemoteEntry?>(ToEntry(new DirectoryInfo(path)));
        }

        if (File.Exists(path))
        {
            return Task.FromResult<RemoteEntry?>(ToEntry(new FileInfo(path)));
        }

        return Task.FromResult<RemoteEntry?>(null);
    }

    public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken)
        => Task.FromResult(File.Exists(path) || Directory.Exists(path));

    public async Task DownloadAsync(string path, Stream destination, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        // The source stream is disposed once the copy finishes or fails.
        await using var source = OpenRead(path);
        await CopyAsync(source, destination, progress, cancellationToken).ConfigureAwait(false);
    }

    public async Task UploadAsync(Stream source, string path, bool overwrite, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        // Without overwrite, an existing file or directory is refused before any stream is opened.
        if (!overwrite && (File.Exists(path) || Directory.Exists(path)))
        {
            throw new RemoteEntryExistsException(path);
        }

        try
        {
            // Create truncates an existing file; CreateNew makes the open itself fail if a file
            // appeared after the check above. FileShare.None keeps other processes out while
            // writing.
            await using var destination = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew,
                FileAccess.Write, FileShare.None, CopyBufferSize, useAsync: true);

            await CopyAsync(source, destination, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new PermissionDeniedException(path, exception);
        }
        catch (DirectoryNotFoundException exception)
        {
            // Reports the parent folder that is missing; GetDirectoryName gives null for a root
            // path, so the full path is used then.
            throw new RemotePathNotFoundException(Path.GetDirectoryName(path) ?? path, exception);
        }
    }

    public Task RenameAsync(string fromPath, string toPath, bool overwrite, CancellationToken cancellationToken)
    {
        try
        {
            // Directory moves refuse any existing destination, whatever the overwrite flag says.
            if (Directory.Exists(fromPath))
            {
                if (Directory.Exists(toPath) || File.Exists(toPath))
                {
                    throw new RemoteEntryExistsException(toPath);
                }

                Directory.Move(fromPath, toPath);
            }
            else if (File.Exists(fromPath))
            {
                if (!overwrite && (File.Exists(toPath) || Directory.Exists(toPath)))
                {
                    throw new RemoteEntryExistsException(toPath);
                }

                // With overwrite, File.Move replaces an existing destination file.
                File.Move(fromPath, toPath, overwrite);
            }
            else
            {
                throw new RemotePathNotFoundException(fromPath);
            }
        }
        catch (UnauthorizedAccessException exception)
        {
            // Permission failures name the source path, even when the denial came from the
            // destination.
            throw new PermissionDeniedException(fromPath, exception);
        }

        return Task.CompletedTask;
    }

    public Task DeleteFileAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            // File.Exists is false for directories, so a plain directory falls through to not
            // found; only a directory that is a link is removed here.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            else if (Directory.Exists(path) && new DirectoryInfo(path).LinkTarget is not null)
            {
                // A symlink to a directory: remove the link, never the target's contents.
                Directory.Delete(path);
            }
            else
            {
                throw new RemotePathNotFoundException(path);
            }
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new PermissionDeniedException(path, exception);
        }

        return Task.CompletedTask;
    }

    public Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(path))
        {
            throw new RemotePathNotFoundException(path);
        }

        // Non-recursive: a delete removes one empty directory.
        try
        {
            Directory.Delete(path);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new PermissionDeniedException(path, exception);
        }
        catch (IOException exception)
        {
            // A directory that still has entries makes the non-recursive delete throw IOException,
            // reported here with the system message.
            throw new TransportException($"Could not delete {path}: {exception.Message}", exception);
        }

        return Task.CompletedTask;
    }

    public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        // Directory.CreateDirectory succeeds quietly when the directory already exists and creates
        // missing parents, so only a file at the path is refused.
        if (File.Exists(path))
        {
            throw new RemoteEntryExistsException(path);
        }

        try
        {
            Directory.CreateDirectory(path);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new PermissionDeniedException(path, exception);
        }

        return Task.CompletedTask;
    }

    // The local disk has no POSIX mode bits and no chmod.
    public Task SetPermissionsAsync(string path, int mode, CancellationToken cancellationToken)
        => throw new NotSupportedException("The local disk has no POSIX permission bits.");

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    // --- Internals ---

    internal static RemoteEntry ToEntry(FileSystemInfo info)
    {
        var isDirectory = (info.Attributes & FileAttributes.Directory) != 0;
        // A non-null LinkTarget marks a link; it is checked before the directory flag, so a link
        // to a directory reports Symlink. The modified time is the UTC write time with a zero
        // offset.
        var isLink = info.LinkTarget is not null;

        return new RemoteEntry
        {
            Name = info.Name,
            FullPath = info.FullName,
            Kind = isLink ? EntryKind.Symlink : isDirectory ? EntryKind.Directory : EntryKind.File,
            // A directory has no meaningful size. Zero rather than a misleading number.
            Size = info is FileInfo file ? file.Length : 0,
            Modified = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero),
            LinkTarget = info.LinkTarget,
            Hidden = (info.Attributes & FileAttributes.Hidden) != 0,
        };
    }

    private static FileStream OpenRead(string path)
    {
        try
        {
            // Read sharing plus write and delete sharing lets other processes keep using the file
            // while it is being read.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
                CopyBufferSize, useAsync: true);
        }
        catch (FileNotFoundException exception)
        {
            // A missing file and a missing folder both become the same not-found error.
            throw new RemotePathNotFoundException(path, exception);
        }
        catch (DirectoryNotFoundException exception)
        {
            throw new RemotePathNotFoundException(path, exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new PermissionDeniedException(path, exception);
        }
    }

    private static async Task CopyAsync(Stream source, Stream destination, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        var buffer = new byte[CopyBufferSize];
        long total = 0;

        int read;
        // Stops when ReadAsync returns zero. Progress is cumulative: a 2.5 MiB file reports
        // 1048576, 2097152, then 2621440.
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            total += read;
            progress?.Report(total);
        }

        // Flushes before returning so buffered bytes reach the destination before the caller
        // disposes or reads it.
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
