using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Transport;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.Local;
using CalvaNix.Transport.Transfers;

using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Services;

/// <summary>Edit in your own editor: download the remote file, open it with the system's
/// default (or the chosen) editor, watch its temp file, and add an upload to the transfer queue
/// on every save (debounced - editors write in bursts). The remote file is never touched until
/// the user's editor says "save"; each save then overwrites the remote copy.</summary>
public sealed class ExternalEditorService : IDisposable
{
    /// <summary>Saves this close together are one edit.</summary>
    private static readonly TimeSpan SaveDebounce = TimeSpan.FromMilliseconds(600);

    /// <summary>Download confirm threshold.</summary>
    private const long SizeWarningBytes = 20 * 1024 * 1024;

    private readonly TransferEngine _transfers;
    private readonly SettingsStore _settings;
    private readonly AppPaths _paths;
    private readonly IDialogService _dialogs;
    private readonly ILogger<ExternalEditorService> _logger;
    /// <summary>
    /// Keyed by local temp path, case-insensitive to match Windows file names; every access goes
    /// through _gate because watcher callbacks run on thread-pool threads.
    /// </summary>
    private readonly Dictionary<string, Watch> _watches = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public ExternalEditorService(
        TransferEngine transfers,
        SettingsStore settings,
        AppPaths paths,
        IDialogService dialogs,
        ILogger<ExternalEditorService> logger)
    {
        _transfers = transfers;
        _settings = settings;
        _paths = paths;
        _dialogs = dialogs;
        _logger = logger;
    }

    /// <summary>How many files are being watched.</summary>
    public int WatchedCount
    {
        get
        {
            lock (_gate) return _watches.Count;
        }
    }

    /// <summary>Downloads <paramref name="file"/> into the app's temp area, opens it for
    /// editing, and watches the temp file until the profile's session ends or <see cref="StopWatching"/>
    /// runs: every save becomes an upload to the file's own directory on the server.</summary>
    /// <returns>Whether an editor was launched - false when the user declined the large-file prompt
    /// or the download failed.</returns>
    public async Task<bool> EditAsync(
        ConnectionProfile profile,
        IFileSystem fileSystem,
        RemoteEntry file,
        CancellationToken cancellationToken)
    {
        // Only the size is checked; a file at or under 20 MB downloads without asking. The message
        // rounds down, so 20.5 MB shows as 20 MB.
        if (file.Size > SizeWarningBytes)
        {
            var proceed = await _dialogs.ConfirmAsync(
                "Large file",
                $"{file.Name} is {file.Size / 1048576} MB. Download it for editing anyway?",
                "Download");
            if (!proceed)
            {
                return false;
            }
        }

        // Per-connection folders so sessions on two servers cannot clash; a hash of the remote
        // path keeps two different remote files with the same name apart.
        var dir = Path.Combine(_paths.EditTempRoot, profile.Id.ToString("N"), StableHash(file.FullPath));
        // The folder is {EditTempRoot}/{profile id, 32 hex digits}/{16 hex digits of the path
        // hash}.
        Directory.CreateDirectory(dir);
        var localPath = Path.Combine(dir, file.Name);
        // A remote name holding a separator, "..", or a rooted path could resolve outside the
        // per-file folder; only a file directly in it is written.
        if (!IsDirectlyInside(dir, localPath))
        {
            _logger.LogError("Could not edit {Path}: its name is not a valid local file name", file.FullPath);
            await _dialogs.ShowErrorAsync("Edit", $"{file.Name} cannot be saved under that name on this computer.");
            return false;
        }

        bool watched;
        lock (_gate)
        {
            watched = _watches.ContainsKey(localPath);
        }
        // A file already under watch is not downloaded again, so edits in it that have not been
        // uploaded yet are not overwritten; the editor is just opened again.
        if (watched)
        {
            Launch(localPath);
            return true;
        }

        try
        {
            // FileMode.Create truncates any earlier copy left from a session that was not watched
            // any more.
            await using (var stream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                await fileSystem.DownloadAsync(file.FullPath, stream, null, cancellationToken);
            }
        }
        catch (TransportException ex)
        {
            _logger.LogError(ex, "Could not download {Path} for editing: {Message}", file.FullPath, ex.Message);
            await _dialogs.ShowErrorAsync("Edit", ex, "The file could not be downloaded for editing.");
            return false;
        }

        // The watch starts after the download closes the stream, so the download's own write is
        // not taken for a save.
        var watch = new Watch(this, profile, file, localPath);
        lock (_gate) { _watches[localPath] = watch; }
        _logger.LogInformation("Editing {Path}; saves upload automatically", file.FullPath);
        Launch(localPath);
        return true;
    }

    /// <summary>Stops every watch for <paramref name="profile"/> - its session ended.
    /// In-flight saves still enqueue: the work is a transfer now, not an edit.</summary>
    public void StopWatching(ConnectionProfile profile)
    {
        // Watches are removed under the lock but disposed outside it, so a timer callback that is
        // running does not wait on _gate while it is disposed.
        List<Watch> stopped;
        lock (_gate)
        {
            stopped = _watches.Values.Where(w => w.Profile.Id == profile.Id).ToList();
            foreach (var w in stopped)
            {
                _watches.Remove(w.LocalPath);
            }
        }
        foreach (var w in stopped)
        {
            w.Dispose();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var w in _watches.Values)
            {
                w.Dispose();
            }
            _watches.Clear();
        }
    }

    private void Launch(string localPath)
    {
        var custom = _settings.Current.ExternalEditorPath;
        try
        {
            // UseShellExecute on the file itself means "the file's associated application", which is
            // the user's double-click default; a custom path wins when they chose one.
            if (!string.IsNullOrWhiteSpace(custom))
            {
                // The path is quoted so a temp path with spaces reaches the editor as one
                // argument.
                Process.Start(new ProcessStartInfo(custom, $"\"{localPath}\"") { UseShellExecute = true });
            }
            else
            {
                Process.Start(new ProcessStartInfo(localPath) { UseShellExecute = true });
            }
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // A failed launch is only logged; the watch stays, and the caller has already been
            // told an editor was launched.
            _logger.LogError("Could not open an editor for {Path}: {Message}", localPath, ex.Message);
        }
    }

    private async Task OnSavedAsync(Watch watch)
    {
        // CancellationToken.None: this runs from a timer with no caller to cancel it, and the
        // upload should finish even after the watch has stopped.
        var info = await new LocalFileSystem().StatAsync(watch.LocalPath, CancellationToken.None);
        if (info is null)
        {
            return; // file vanished between debounce and stat; nothing to upload
        }

        var remoteDirectory = Core.Paths.RemotePath.GetParent(watch.Remote.FullPath);
        try
        {
            // An editor save always overwrites the remote copy.
            var job = await _transfers.EnqueueAsync(
                new TransferRequest(watch.Profile, TransferDirection.Upload, [info], remoteDirectory),
                _ => Task.FromResult(OverwriteDecision.Overwrite),
                CancellationToken.None);
            if (job is not null)
            {
                _logger.LogInformation("Saved {Name}; uploading to {Directory}", watch.Remote.Name, remoteDirectory);
            }
        }
        catch (TransportException ex)
        {
            _logger.LogError("Could not upload {Name} after save: {Message}", watch.Remote.Name, ex.Message);
        }
    }

    /// <summary>
    /// The first 16 hex digits (64 bits) of SHA-256 over the UTF-8 path: the same remote path
    /// always gives the same folder across runs.
    /// </summary>
    private static string StableHash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16].ToLowerInvariant();

    /// <summary>Whether <paramref name="path"/> names a file directly in <paramref name="directory"/>.</summary>
    private static bool IsDirectlyInside(string directory, string path)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return parent is not null && string.Equals(parent, root, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class Watch : IDisposable
    {
        private readonly ExternalEditorService _owner;
        private readonly FileSystemWatcher _watcher;
        private readonly Timer _debounce;
        /// <summary>
        /// UTC last-write time of the last upload, or of the download; Fire compares against it to
        /// tell real writes from other events.
        /// </summary>
        private DateTime _lastWriteSeen;

        public Watch(ExternalEditorService owner, ConnectionProfile profile, RemoteEntry remote, string localPath)
        {
            _owner = owner;
            Profile = profile;
            Remote = remote;
            LocalPath = localPath;
            _lastWriteSeen = File.GetLastWriteTimeUtc(localPath);
            // Created stopped; each matching event pushes it 600 ms ahead, so a burst of writes
            // ends in one Fire.
            _debounce = new Timer(_ => Fire(), null, Timeout.Infinite, Timeout.Infinite);
            // The whole folder is watched, not only the file, because editors often save by
            // writing a temp file and renaming it over the original; Renamed and Created catch
            // that.
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(localPath)!)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true,
            };
            _watcher.Changed += OnEvent;
            _watcher.Created += OnEvent;
            _watcher.Renamed += OnEvent;
        }

        public ConnectionProfile Profile { get; }

        public RemoteEntry Remote { get; }

        public string LocalPath { get; }

        public void Dispose()
        {
            _watcher.Dispose();
            _debounce.Dispose();
        }

        private void OnEvent(object sender, FileSystemEventArgs e)
        {
            var name = Path.GetFileName(LocalPath);
            // For a rename the new name counts, so a temp file renamed onto the watched name
            // triggers an upload.
            var eventName = e is RenamedEventArgs renamed ? renamed.Name : e.Name;
            if (!string.Equals(eventName, name, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _debounce.Change(SaveDebounce, Timeout.InfiniteTimeSpan);
        }

        private void Fire()
        {
            // The watcher fires on every metadata change, including reads; only a real write
            // (new LastWriteTimeUtc) is a save worth uploading.
            if (!File.Exists(LocalPath))
            {
                return;
            }
            var write = File.GetLastWriteTimeUtc(LocalPath);
            if (write == _lastWriteSeen)
            {
                return;
            }
            _lastWriteSeen = write;
            // Fire-and-forget: OnSavedAsync catches transport errors itself, and Timer callbacks
            // cannot await.
            _ = _owner.OnSavedAsync(this);
        }
    }
}
