/*
 * Presents one FluentFTP client as an IFileSystem. Each remote operation runs through RunAsync,
 * which holds a one-slot semaphore for the whole operation and turns FluentFTP, socket, IO and
 * timeout failures into the transport's exception types. Listing and stat results become
 * RemoteEntry values via ToEntry. Reply codes are classified by MapCommandException, which the
 * session factory also uses for connect errors. Overwrite and existence rules are enforced with
 * extra FileExists or DirectoryExists calls made inside the same locked operation. Disposal closes
 * the client, then releases the lease and the semaphore.
 */
using CalvaNix.Core.Model;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.Sessions;
using FluentFTP;
using FluentFTP.Exceptions;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Transport.Ftp;

/// <summary>
/// <see cref="IFileSystem"/> over an authenticated <see cref="AsyncFtpClient"/>.
/// </summary>
/// <remarks>
/// One instance owns one FTP control connection, and an FTP control connection carries exactly one
/// command at a time: a transfer occupies it until it completes. <see cref="_operation"/> serializes
/// callers so no two operations interleave their commands and replies.
/// </remarks>
public sealed class FtpFileSystem : IFileSystem
{
    /// <summary>
    /// Used only inside RunAsync lambdas, except by IsConnected and DisposeAsync, which read or
    /// close it without taking the lock.
    /// </summary>
    private readonly AsyncFtpClient _client;
    private readonly ConnectionLease _lease;
    private readonly ConnectionProfile _profile;
    private readonly ILogger _logger;
    /// <summary>
    /// One slot: a second caller waits in RunAsync until the first operation's finally releases it.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(initialCount: 1, maxCount: 1);

    internal FtpFileSystem(AsyncFtpClient client, ConnectionLease lease, ConnectionProfile profile, ILogger logger)
    {
        _client = client;
        _lease = lease;
        _profile = profile;
        _logger = logger;
    }

    /// <summary>"ftp" for plain FTP, "ftps" for explicit and implicit FTPS.</summary>
    public string Scheme =>
        _profile.Kind == ConnectionKind.Ftps ? "ftps" : "ftp";

    public bool SupportsPermissions => true;

    public bool IsConnected => _client.IsConnected;

    /// <summary>
    /// A configured path is returned without contacting the server or taking the lock. Otherwise
    /// the server's working directory is asked for, and "/" is only the path named in any mapped
    /// error.
    /// </summary>
    public Task<string> GetInitialDirectoryAsync(CancellationToken cancellationToken) =>
        string.IsNullOrEmpty(_profile.InitialRemotePath)
            ? RunAsync("/", () => _client.GetWorkingDirectory(cancellationToken))
            : Task.FromResult(_profile.InitialRemotePath);

    public Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken cancellationToken) =>
        RunAsync<IReadOnlyList<RemoteEntry>>(path, async () =>
        {
            // When the folder exists, an empty result is returned as an empty list. The extra
            // DirectoryExists call is made only when the listing has no items.
            var items = await _client.GetListing(path, FtpListOption.Auto, cancellationToken).ConfigureAwait(false);
            // A missing folder lists as empty on many servers; it is reported as missing, as SFTP
            // and the local disk do.
            if (items.Length == 0 && !await _client.DirectoryExists(path, cancellationToken).ConfigureAwait(false))
                throw new RemotePathNotFoundException(path);
            // The listed folder is passed as parent so ToEntry can build a full path when the
            // server gives no FullName.
            return items.Select(i => ToEntry(i, path)).ToList();
        });

    public Task<RemoteEntry?> StatAsync(string path, CancellationToken cancellationToken) =>
        RunAsync<RemoteEntry?>(path, async () =>
        {
            // GetObjectInfo needs MLST; without it the entry is looked up in its folder's listing.
            if (!_client.HasFeature(FtpCapability.MLST))
            {
                // Fallback path: the parent folder is listed and the entry is picked out by name.
                var parent = Core.Paths.RemotePath.GetParent(path);
                var name = Core.Paths.RemotePath.GetFileName(path);
                var listed = await _client.GetListing(parent, FtpListOption.Auto, cancellationToken).ConfigureAwait(false);
                // The name match is an exact, case-sensitive string comparison. No match yields
                // null rather than an exception.
                return listed.FirstOrDefault(i => i.Name == name) is { } item ? ToEntry(item, parent) : null;
            }

            var info = await _client.GetObjectInfo(path, dateModified: true, cancellationToken).ConfigureAwait(false);
            // A null from GetObjectInfo is passed on as null, meaning the entry does not exist.
            return info is null ? null : ToEntry(info, Core.Paths.RemotePath.GetParent(path));
        });

    /// <summary>
    /// The || short-circuits, so a file costs one round trip, and DirectoryExists is asked only
    /// when FileExists returns false.
    /// </summary>
    public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken) =>
        RunAsync(path, async () =>
            await _client.FileExists(path, cancellationToken).ConfigureAwait(false) ||
            await _client.DirectoryExists(path, cancellationToken).ConfigureAwait(false));

    public Task DownloadAsync(string path, Stream destination, IProgress<long>? progress, CancellationToken cancellationToken) =>
        RunAsync(path, async () =>
        {
            // Adapts FluentFTP's progress object to a plain byte count. InlineProgress calls the
            // handler directly, so the caller's progress runs on whatever thread the client
            // reports from.
            var inner = progress is null ? null : new InlineProgress<FtpProgress>(p => progress.Report(p.TransferredBytes));
            // The restart position is 0, so a download always starts from the beginning. A false
            // result becomes a TransportException carrying the server's last reply text.
            var ok = await _client.DownloadStream(destination, path, 0, inner, cancellationToken).ConfigureAwait(false);
            if (!ok)
                throw new TransportException("Download of " + path + " failed: " + _client.LastReply.Message);
            return true;
        });

    public Task UploadAsync(Stream source, string path, bool overwrite, IProgress<long>? progress, CancellationToken cancellationToken) =>
        RunAsync(path, async () =>
        {
            // Only a file is looked for here, so an existing directory at the target does not
            // raise RemoteEntryExistsException.
            if (!overwrite && await _client.FileExists(path, cancellationToken).ConfigureAwait(false))
                throw new RemoteEntryExistsException(path);

            var inner = progress is null ? null : new InlineProgress<FtpProgress>(p => progress.Report(p.TransferredBytes));
            // With overwrite off, the check above has already been made, so the client is told
            // NoCheck. createRemoteDir false means the parent folder must already exist.
            var status = await _client.UploadStream(source, path,
                overwrite ? FtpRemoteExists.Overwrite : FtpRemoteExists.NoCheck,
                createRemoteDir: false, progress: inner, token: cancellationToken).ConfigureAwait(false);
            // Only Failed is treated as an error; any other status returns normally.
            if (status == FtpStatus.Failed)
                throw new TransportException("Upload to " + path + " failed: " + _client.LastReply.Message);
            return true;
        });

    /// <summary>
    /// fromPath is the path RunAsync attaches to mapped errors, even when the failure concerns
    /// toPath.
    /// </summary>
    public Task RenameAsync(string fromPath, string toPath, bool overwrite, CancellationToken cancellationToken) =>
        RunAsync(fromPath, async () =>
        {
            // FTP RNTO replaces an existing target on most servers; honour the caller's flag rather
            // than whatever the server happens to do.
            if (!overwrite && (await _client.FileExists(toPath, cancellationToken).ConfigureAwait(false) ||
                               await _client.DirectoryExists(toPath, cancellationToken).ConfigureAwait(false)))
                throw new RemoteEntryExistsException(toPath);

            await _client.Rename(fromPath, toPath, cancellationToken).ConfigureAwait(false);
            return true;
        });

    public Task DeleteFileAsync(string path, CancellationToken cancellationToken) =>
        RunAsync(path, async () =>
        {
            await _client.DeleteFile(path, cancellationToken).ConfigureAwait(false);
            return true;
        });

    public Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken) =>
        RunAsync(path, async () =>
        {
            // A plain delete refuses a non-empty directory.
            var children = await _client.GetListing(path, FtpListOption.Auto, cancellationToken).ConfigureAwait(false);
            // Any listed child blocks the delete. The TransportException thrown here passes
            // through RunAsync unchanged.
            if (children.Length > 0)
                throw new TransportException("Directory is not empty: " + path);

            await _client.DeleteDirectory(path, FtpListOption.Auto, cancellationToken).ConfigureAwait(false);
            return true;
        });

    public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken) =>
        RunAsync(path, async () =>
        {
            // Only a file at the path is rejected; an existing directory goes on to
            // CreateDirectory.
            if (await _client.FileExists(path, cancellationToken).ConfigureAwait(false))
                throw new RemoteEntryExistsException(path);

            await _client.CreateDirectory(path, cancellationToken).ConfigureAwait(false);
            return true;
        });

    public Task SetPermissionsAsync(string path, int mode, CancellationToken cancellationToken) =>
        RunAsync(path, async () =>
        {
            try
            {
                // The mode goes to the server as octal digits built by PosixMode.ToOctalDigits.
                await _client.Chmod(path, CalvaNix.Transport.Abstractions.PosixMode.ToOctalDigits(mode), cancellationToken).ConfigureAwait(false);
            }
            catch (FtpCommandException ex) when (ex.CompletionCode is "500" or "502" or "504")
            {
                // Not a failure of the caller's request: the server cannot be asked to change modes.
                throw new NotSupportedException(_profile.Host + " does not support SITE CHMOD.", ex);
            }
            return true;
        });

    public ValueTask DisposeAsync()
    {
        try
        {
            // An FtpException while closing is logged at debug level and swallowed. Any other
            // exception still propagates after the finally block.
            _client.Dispose();
        }
        catch (FtpException ex)
        {
            _logger.LogDebug(ex, "Ignoring error while closing FTP session to {Endpoint}", _profile.Endpoint);
        }
        finally
        {
            // Runs whether or not closing the client threw, so the connection slot is always
            // handed back.
            _lease.Dispose();
            _operation.Dispose();
        }
        return ValueTask.CompletedTask;
    }

    internal static RemoteEntry ToEntry(FtpListItem item, string parentPath)
    {
        // The server's FullName is preferred; the combined parent and name are used only when it
        // is null or empty.
        var full = string.IsNullOrEmpty(item.FullName) ? Core.Paths.RemotePath.Combine(parentPath, item.Name) : item.FullName;

        // Any type other than Directory or Link, including an unrecognised one, is reported as a
        // file.
        var kind = item.Type switch
        {
            FtpObjectType.Directory => EntryKind.Directory,
            FtpObjectType.Link => EntryKind.Symlink,
            _ => EntryKind.File,
        };

        // A negative size is clamped to 0. DateTime.MinValue, meaning no timestamp, becomes null.
        // Names starting with a dot are marked hidden.
        return new RemoteEntry
        {
            Name = item.Name,
            FullPath = full,
            Kind = kind,
            Size = Math.Max(0, item.Size),
            // The listing's timestamp is converted to UTC by the client configuration.
            Modified = item.Modified == DateTime.MinValue ? null : new DateTimeOffset(DateTime.SpecifyKind(item.Modified, DateTimeKind.Utc)),
            Mode = CalvaNix.Transport.Abstractions.PosixMode.FromOctalDigits(item.Chmod),
            Owner = item.RawOwner,
            Group = item.RawGroup,
            LinkTarget = item.LinkTarget,
            Hidden = item.Name.StartsWith('.'),
        };
    }

    /// <summary>
    /// Maps an FTP reply code to the transport's exception vocabulary.
    /// </summary>
    /// <remarks>
    /// The reply code decides the exception type and the reply text is folded in.
    /// <c>530</c> in particular covers both "not logged in" and "too many users", and the
    /// difference has to be read out of the text.
    /// </remarks>
    internal static TransportException MapCommandException(FtpCommandException ex, string host, string pathOrEndpoint)
    {
        // A null message becomes empty so the Contains checks below cannot throw.
        var message = ex.Message ?? string.Empty;

        switch (ex.CompletionCode)
        {
            // 421 is the server closing the session; it is mapped to busy with a 60-second delay
            // value.
            case "421":
                return new ServerBusyException($"{host} asked us to back off (421): {message}", TimeSpan.FromSeconds(60), ex);

            // The guarded 530 case must come before the unguarded one. For example, "530 Too many
            // users" maps here, while "530 Login incorrect" falls through to
            // AuthenticationFailedException.
            case "530" when LooksLikeConnectionLimit(message):
                return new ServerBusyException($"{host} refused another connection (530): {message}", TimeSpan.FromSeconds(30), ex);

            case "530":
                return new AuthenticationFailedException($"Login to {pathOrEndpoint} was rejected: {message}", ex);

            // 425 (cannot open data connection), 426 (transfer aborted) and 450 (file unavailable)
            // are treated as retryable.
            case "425":
            case "426":
            case "450":
                return new TransientTransportException($"Transfer with {host} was interrupted ({ex.CompletionCode}): {message}", ex);

            // Not-found is tested first, so a 550 text matching both helpers maps to not found.
            // "550 Permission denied" fails LooksLikeNotFound and maps to
            // PermissionDeniedException. A 550 matching neither reaches the default.
            case "550" when LooksLikeNotFound(message):
                return new RemotePathNotFoundException(pathOrEndpoint, ex);

            case "550" when LooksLikeDenied(message):
                return new PermissionDeniedException(pathOrEndpoint, ex);

            default:
                // Keep the code in the message.
                return new TransportException($"{ex.CompletionCode}: {message} ({pathOrEndpoint})", ex);
        }
    }

    /// <summary>
    /// "connection" alone is not enough: "Connection limit reached" matches, "Connection closed"
    /// does not.
    /// </summary>
    private static bool LooksLikeConnectionLimit(string message) =>
        message.Contains("too many", StringComparison.OrdinalIgnoreCase) ||
        (message.Contains("connection", StringComparison.OrdinalIgnoreCase) &&
            (message.Contains("limit", StringComparison.OrdinalIgnoreCase) ||
             message.Contains("maximum", StringComparison.OrdinalIgnoreCase) ||
             message.Contains("exceed", StringComparison.OrdinalIgnoreCase)));

    private static bool LooksLikeNotFound(string message) =>
        message.Contains("not found", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("no such", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("does not exist", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("cannot find", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("can't find", StringComparison.OrdinalIgnoreCase);

    private static bool LooksLikeDenied(string message) =>
        message.Contains("denied", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("permission", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("not allowed", StringComparison.OrdinalIgnoreCase);

    private async Task<T> RunAsync<T>(string path, Func<Task<T>> operation)
    {
        // No cancellation token is passed, so a caller's token does not end a wait for the lock.
        await _operation.WaitAsync().ConfigureAwait(false);
        try
        {
            return await operation().ConfigureAwait(false);
        }
        catch (TransportException)
        {
            // Exceptions the operation lambdas throw themselves, such as
            // RemoteEntryExistsException, pass through unmapped.
            throw;
        }
        // Order matters where one FluentFTP type derives from another: the more specific type is
        // the one callers act on.
        catch (FtpMissingObjectException ex)
        {
            throw new RemotePathNotFoundException(path, ex);
        }
        catch (FtpCommandException ex)
        {
            throw MapCommandException(ex, _profile.Host, path);
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            // Socket, IO and timeout failures are classed as transient. Exceptions matching none
            // of these catches, such as cancellation, propagate unchanged.
            throw new TransientTransportException($"Network error talking to {_profile.Host}: {ex.Message}", ex);
        }
        catch (IOException ex)
        {
            throw new TransientTransportException($"Connection to {_profile.Host} was lost: {ex.Message}", ex);
        }
        catch (TimeoutException ex)
        {
            throw new TransientTransportException($"Operation on {_profile.Host} timed out.", ex);
        }
        catch (FtpException ex)
        {
            // What is left is a protocol failure FluentFTP reports that no reply code describes.
            throw new TransportException($"{ex.Message} ({path})", ex);
        }
        finally
        {
            // Released in finally so a failed operation cannot leave the connection locked for
            // later callers.
            _operation.Release();
        }
    }
}
