namespace CalvaNix.Transport.Abstractions;

/// <summary>
/// One file system the program can browse and change: a server over SFTP or FTP, the local disk,
/// or a snapshot. Paths are the file system's own (forward slashes on servers).
/// </summary>
public interface IFileSystem : IAsyncDisposable
{
    /// <summary>"sftp", "ftp", "ftps", "local"...: what the path bar shows before the path.</summary>
    string Scheme { get; }

    /// <summary>Whether modes can be read and set (chmod).</summary>
    bool SupportsPermissions { get; }

    /// <summary>Where a new pane starts: the login folder on a server.</summary>
    Task<string> GetInitialDirectoryAsync(CancellationToken cancellationToken = default);

    /// <summary>The entries of a folder; RemotePathNotFoundException when it is not there.</summary>
    Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>One entry, or null when nothing is at the path.</summary>
    Task<RemoteEntry?> StatAsync(string path, CancellationToken cancellationToken = default);

    Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default);

    Task DownloadAsync(string path, Stream destination, IProgress<long>? progress, CancellationToken cancellationToken = default);

    /// <summary>RemoteEntryExistsException when <paramref name="overwrite"/> is false and the target exists.</summary>
    Task UploadAsync(Stream source, string path, bool overwrite, IProgress<long>? progress, CancellationToken cancellationToken = default);

    Task RenameAsync(string fromPath, string toPath, bool overwrite, CancellationToken cancellationToken = default);

    Task DeleteFileAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Removes an empty folder; FileSystemOperations.DeleteRecursiveAsync empties it first.</summary>
    Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken = default);

    Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Sets the mode, given as a number (0o755 = 493).</summary>
    Task SetPermissionsAsync(string path, int mode, CancellationToken cancellationToken = default);
}

/// <summary>A shell on the server: runs one command at a time, with its own streams.</summary>
public interface IRemoteExec : IAsyncDisposable
{
    Task<ExecResult> RunAsync(string command, Stream? standardInput, Stream standardOutput, CancellationToken cancellationToken = default);

    /// <summary>Runs a command with UTF-8 text in and its output kept as text.</summary>
    async Task<ExecTextResult> RunTextAsync(string command, string? standardInput, CancellationToken cancellationToken = default)
    {
        using var input = standardInput is null ? null : new MemoryStream(System.Text.Encoding.UTF8.GetBytes(standardInput));
        using var output = new MemoryStream();
        var result = await RunAsync(command, input, output, cancellationToken).ConfigureAwait(false);
        return new ExecTextResult(result.ExitCode, System.Text.Encoding.UTF8.GetString(output.ToArray()), result.StandardError);
    }
}

/// <summary>How a command ended; the exit code is null when the server sent none (a signal ended it).</summary>
public sealed record ExecResult(int? ExitCode, string StandardError, string? ExitSignal)
{
    public bool Succeeded => ExitCode == 0;
}

/// <summary>How a command ended, with its output as text.</summary>
public sealed record ExecTextResult(int? ExitCode, string StandardOutput, string StandardError)
{
    public bool Succeeded => ExitCode == 0;
}

public enum EntryKind { File, Directory, Symlink, Other }

/// <summary>One entry of a listing.</summary>
public sealed record RemoteEntry
{
    public required string Name { get; init; }
    public required string FullPath { get; init; }
    public EntryKind Kind { get; init; }
    public long Size { get; init; }
    public DateTimeOffset? Modified { get; init; }

    /// <summary>The permission bits, as a number (0o644 = 420); null where the server gives none.</summary>
    public int? Mode { get; init; }
    public string? Owner { get; init; }
    public string? Group { get; init; }
    public string? LinkTarget { get; init; }
    public bool Hidden { get; init; }

    public bool IsDirectory => Kind == EntryKind.Directory;

    /// <summary>The mode as the permissions column shows it ("755").</summary>
    public string? ModeOctal => Mode is { } mode ? PosixMode.ToOctalString(mode) : null;
}

/// <summary>How far a recursive delete has got.</summary>
public sealed record DeleteProgress(int Deleted, int Total, string CurrentPath);

/// <summary>What a folder tree holds; Truncated when the count stopped at its limit.</summary>
public sealed record TreeCount(int Files, int Directories, long Bytes, bool Truncated);
