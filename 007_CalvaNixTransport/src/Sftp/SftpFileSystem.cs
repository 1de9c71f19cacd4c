/*
 * Adapts an SSH.NET SftpClient to IFileSystem. Each remote operation hands its work to RunAsync as
 * a delegate. RunAsync waits on a one-slot semaphore, so only one call touches the client at a
 * time, and it turns SSH.NET exceptions into the transport's own exception types, tagged with the
 * path or host. ToEntry and ModeOf convert SFTP attributes into RemoteEntry values for listing and
 * stat. The instance holds the client, the connection lease and the semaphore, and DisposeAsync
 * disposes all three.
 */
using System.Globalization;
using System.Net.Sockets;
using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.Sessions;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace CalvaNix.Transport.Sftp;

/// <summary>A single SFTP session. One in-flight operation at a time; the session layer owns pooling.</summary>
public sealed class SftpFileSystem : IFileSystem
{
    /// <summary>
    /// Shared by every operation below and guarded by _operation; it is disposed first in
    /// DisposeAsync.
    /// </summary>
    private readonly SftpClient _client;
    /// <summary>
    /// Disposed in DisposeAsync's finally block, so it is released even if closing the client
    /// throws.
    /// </summary>
    private readonly ConnectionLease _lease;
    private readonly ConnectionProfile _profile;
    private readonly ILogger _logger;

    // SftpClient is not thread-safe; serialize operations on it.
    private readonly SemaphoreSlim _operation = new(1, 1);

    internal SftpFileSystem(
        SftpClient client,
        ConnectionLease lease,
        ConnectionProfile profile,
        ILogger logger)
    {
        _client = client;
        _lease = lease;
        _profile = profile;
        _logger = logger;
    }

    public string Scheme => "sftp";

    public bool SupportsPermissions => true;

    public bool IsConnected => _client.IsConnected;

    /// <summary>
    /// Not routed through RunAsync, so it neither waits on the semaphore nor translates exceptions.
    /// </summary>
    public Task<string> GetInitialDirectoryAsync(CancellationToken cancellationToken) =>
        // Without a configured path, start in the session's working directory.
        Task.FromResult(string.IsNullOrEmpty(_profile.InitialRemotePath)
            ? _client.WorkingDirectory
            : _profile.InitialRemotePath);

    public Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken cancellationToken) =>
        RunAsync<IReadOnlyList<RemoteEntry>>(path, async () =>
        {
            // The whole directory is collected before returning, so the semaphore stays held until
            // the listing has been fully read.
            var entries = new List<RemoteEntry>();
            await foreach (var file in _client.ListDirectoryAsync(path, cancellationToken).ConfigureAwait(false))
            {
                // Dropping the self and parent entries leaves only real children in the result.
                if (file.Name is "." or "..")
                {
                    continue;
                }

                entries.Add(ToEntry(file.Name, file.FullName, file.Attributes));
            }

            return entries;
        });

    /// <summary>
    /// Returns null for a missing path instead of throwing. RunAsync turns
    /// SftpPathNotFoundException into RemotePathNotFoundException, which is caught here, and every
    /// other failure still propagates. The entry's name is the last path segment from
    /// RemotePath.GetFileName.
    /// </summary>
    public async Task<RemoteEntry?> StatAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            return await RunAsync<RemoteEntry>(path, async () =>
            {
                var attributes = await _client.GetAttributesAsync(path, cancellationToken).ConfigureAwait(false);
                return ToEntry(RemotePath.GetFileName(path), path, attributes);
            }).ConfigureAwait(false);
        }
        catch (RemotePathNotFoundException)
        {
            return null;
        }
    }

    public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken) =>
        RunAsync(path, () => _client.ExistsAsync(path, cancellationToken));

    public Task DownloadAsync(
        string path,
        Stream destination,
        IProgress<long>? progress,
        CancellationToken cancellationToken) =>
        RunAsync(path, async () =>
        {
            // Adapts each client report to a plain byte count cast to long; without a progress
            // sink, null is passed to the client.
            var inline = progress is null
                ? null
                : new InlineProgress<DownloadFileProgressReport>(
                    report => progress.Report((long)report.TotalBytesDownloaded));

            await _client.DownloadFileAsync(path, destination, inline, cancellationToken).ConfigureAwait(false);
            // The bool result only satisfies RunAsync's generic signature; callers get a plain
            // Task. The other void-style operations below do the same.
            return true;
        });

    public Task UploadAsync(
        Stream source,
        string path,
        bool overwrite,
        IProgress<long>? progress,
        CancellationToken cancellationToken) =>
        RunAsync(path, async () =>
        {
            // Refuse to replace an existing file unless overwriting was asked for.
            // The check and the upload are not atomic.
            if (!overwrite && await _client.ExistsAsync(path, cancellationToken).ConfigureAwait(false))
            {
                // Thrown before any bytes are sent to the server.
                throw new RemoteEntryExistsException(path);
            }

            var inline = progress is null
                ? null
                : new InlineProgress<UploadFileProgressReport>(
                    report => progress.Report((long)report.TotalBytesUploaded));

            await _client.UploadFileAsync(source, path, overwrite, inline, cancellationToken).ConfigureAwait(false);
            return true;
        });

    /// <summary>
    /// Takes one of two paths. With overwrite, the posix-rename form replaces any existing target.
    /// Without it, an existence check on toPath refuses a taken name before the async rename runs.
    /// RunAsync tags failures with fromPath, even when the target is the cause.
    /// </summary>
    public Task RenameAsync(string fromPath, string toPath, bool overwrite, CancellationToken cancellationToken) =>
        RunAsync(fromPath, async () =>
        {
            if (overwrite)
            {
                // The posix-rename form of RenameFile is synchronous only; once started it
                // cannot be cancelled.
                await Task.Run(() => _client.RenameFile(fromPath, toPath, true), cancellationToken)
                    .ConfigureAwait(false);
                return true;
            }

            // As in UploadAsync, the check and the rename are separate round trips.
            if (await _client.ExistsAsync(toPath, cancellationToken).ConfigureAwait(false))
            {
                throw new RemoteEntryExistsException(toPath);
            }

            await _client.RenameFileAsync(fromPath, toPath, cancellationToken).ConfigureAwait(false);
            return true;
        });

    public Task DeleteFileAsync(string path, CancellationToken cancellationToken) =>
        RunAsync(path, async () =>
        {
            await _client.DeleteFileAsync(path, cancellationToken).ConfigureAwait(false);
            return true;
        });

    /// <summary>
    /// Issues a single client call for the directory itself; no recursion over its contents is done
    /// here.
    /// </summary>
    public Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken) =>
        RunAsync(path, async () =>
        {
            await _client.DeleteDirectoryAsync(path, cancellationToken).ConfigureAwait(false);
            return true;
        });

    public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken) =>
        RunAsync(path, async () =>
        {
            await _client.CreateDirectoryAsync(path, cancellationToken).ConfigureAwait(false);
            return true;
        });

    public Task SetPermissionsAsync(string path, int mode, CancellationToken cancellationToken) =>
        RunAsync(path, async () =>
        {
            // Narrowed to short because ChangePermissions takes the mode as a short.
            var digits = (short)PosixMode.ToOctalDigits(mode);

            // ChangePermissions has no async form.
            await Task.Run(() => _client.ChangePermissions(path, digits), cancellationToken).ConfigureAwait(false);
            return true;
        });

    /// <summary>
    /// The work is synchronous, so a completed ValueTask is returned. Only an SshException from
    /// closing the client is swallowed and logged at debug level. The lease and the semaphore are
    /// disposed in finally in every case.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        try
        {
            _client.Dispose();
        }
        catch (SshException exception)
        {
            _logger.LogDebug(exception, "Ignoring error while closing SFTP session to {Endpoint}", _profile.Endpoint);
        }
        finally
        {
            _lease.Dispose();
            _operation.Dispose();
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Kind is tested in the order directory, symlink, regular file, and anything else becomes
    /// Other. Modified is marked as UTC before wrapping, so the offset is zero rather than local.
    /// Owner and Group are the numeric ids as invariant-culture strings, not names. Mode comes from
    /// ModeOf: rwxr-xr-x with no special bits gives 256+128+64+32+8+4+1 = 493, which is octal 755.
    /// Hidden follows the Unix dot-file convention.
    /// </summary>
    internal static RemoteEntry ToEntry(string name, string fullPath, SftpFileAttributes attributes) =>
        new()
        {
            Name = name,
            FullPath = fullPath,
            Kind = attributes.IsDirectory
                ? EntryKind.Directory
                : attributes.IsSymbolicLink
                    ? EntryKind.Symlink
                    : attributes.IsRegularFile
                        ? EntryKind.File
                        : EntryKind.Other,
            Size = attributes.Size,
            Modified = new DateTimeOffset(
                DateTime.SpecifyKind(attributes.LastWriteTimeUtc, DateTimeKind.Utc)),
            Mode = ModeOf(attributes),
            Owner = attributes.UserId.ToString(CultureInfo.InvariantCulture),
            Group = attributes.GroupId.ToString(CultureInfo.InvariantCulture),
            Hidden = name.StartsWith('.'),
        };

    // Permission bits only — the owner class (rwx), the group class and the world class,
    // plus setuid, setgid and sticky.
    internal static int ModeOf(SftpFileAttributes a) =>
        (a.OwnerCanRead ? 256 : 0)
        | (a.OwnerCanWrite ? 128 : 0)
        | (a.OwnerCanExecute ? 64 : 0)
        | (a.GroupCanRead ? 32 : 0)
        | (a.GroupCanWrite ? 16 : 0)
        | (a.GroupCanExecute ? 8 : 0)
        | (a.OthersCanRead ? 4 : 0)
        | (a.OthersCanWrite ? 2 : 0)
        | (a.OthersCanExecute ? 1 : 0)
        | (a.IsUIDBitSet ? 2048 : 0)
        | (a.IsGroupIDBitSet ? 1024 : 0)
        | (a.IsStickyBitSet ? 512 : 0);

    /// <summary>
    /// Every SftpClient call in this class except GetInitialDirectoryAsync runs here. The semaphore
    /// wait takes no token, so a queued caller waits for the current operation to end even if it
    /// has been cancelled. Earlier catch clauses take the more specific SSH.NET cases. Connection
    /// loss, timeouts and socket errors become TransientTransportException, kept apart from the
    /// TransportException fallbacks.
    /// </summary>
    private async Task<T> RunAsync<T>(string path, Func<Task<T>> operation)
    {
        // Acquired before the try block, so the Release in finally only runs after a successful
        // wait.
        await _operation.WaitAsync().ConfigureAwait(false);
        try
        {
            return await operation().ConfigureAwait(false);
        }
        catch (SftpPathNotFoundException exception)
        {
            throw new RemotePathNotFoundException(path, exception);
        }
        catch (SftpPermissionDeniedException exception)
        {
            throw new PermissionDeniedException(path, exception);
        }
        catch (SshConnectionException exception)
        {
            throw new TransientTransportException(
                "Connection to " + _profile.Host + " was lost: " + exception.Message, exception);
        }
        catch (SshOperationTimeoutException exception)
        {
            throw new TransientTransportException(
                "Operation on " + _profile.Host + " timed out.", exception);
        }
        catch (SocketException exception)
        {
            throw new TransientTransportException(
                "Network error talking to " + _profile.Host + ": " + exception.Message, exception);
        }
        catch (SftpException exception)
        {
            // Puts the SFTP status code and the path into the message.
            throw new TransportException(
                $"{exception.StatusCode}: {exception.Message} ({path})", exception);
        }
        catch (SshException exception)
        {
            throw new TransportException(exception.Message, exception);
        }
        finally
        {
            _operation.Release();
        }
    }
}
