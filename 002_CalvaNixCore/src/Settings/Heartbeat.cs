using System;
using System.IO;
using System.Text.Json;
using CalvaNix.Core.Model;

namespace CalvaNix.Core.Settings;

/// <summary>
/// What a running backup reports about itself: which connection, since when, and when it last checked in.
/// </summary>
/// <param name="CurrentItem">The site being copied right now.</param>
public sealed record Heartbeat(
    int Pid,
    Guid ConnectionId,
    string ConnectionName,
    DateTimeOffset StartedAt,
    DateTimeOffset At,
    string CurrentItem)
{
    /// <summary>The stamp is recent enough to count as a backup that is still reporting.</summary>
    public bool IsFresh(DateTimeOffset now) => now - At <= HeartbeatFile.StaleAfter;
}

/// <summary>
/// The heartbeat file itself: whole-file write via a temp file and a move, shared read, per-process lock inside.
/// It is rewritten every 30 s while a backup runs and deleted at its normal end, so a surviving file with a stale
/// stamp is a run that died.
/// </summary>
public sealed class HeartbeatFile
{
    /// <summary>How often a running backup rewrites its heartbeat.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    /// <summary>A stamp older than this is a backup that stopped reporting.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Serialises this process's writers and readers; other processes are covered only by the
    /// temp-file move and shared read.
    /// </summary>
    private readonly object _gate = new();

    public HeartbeatFile(string path)
    {
        Path = path;
    }

    public string Path { get; }

    /// <summary>Write the heartbeat (whole-file, via a temp file + move); false when the file cannot be written.</summary>
    public bool Write(Heartbeat heartbeat)
    {
        lock (_gate)
        {
            try
            {
                // A bare file name has no directory, so creation is skipped rather than given an
                // empty path.
                var directory = System.IO.Path.GetDirectoryName(Path);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var temporary = Path + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(heartbeat, JsonFileStore<Heartbeat>.SerializerOptions));
                // The move replaces the file in one step, so a reader sees either the old or the
                // new heartbeat, never half of one.
                File.Move(temporary, Path, overwrite: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed write is reported, not thrown, so a backup keeps running when the
                // heartbeat cannot be stored.
                return false;
            }
        }
    }

    /// <summary>The heartbeat on disk (null when absent or unreadable). Says nothing about freshness.</summary>
    public Heartbeat? Read()
    {
        lock (_gate)
        {
            try
            {
                // Absence is the normal state between runs and returns null without touching the
                // file.
                if (!File.Exists(Path)) return null;
                // Allows a concurrent writer's move and a delete while reading, so the running
                // backup is never blocked by this read.
                using var stream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                return JsonSerializer.Deserialize<Heartbeat>(stream, JsonFileStore<Heartbeat>.SerializerOptions);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Half-written or malformed JSON is read as no heartbeat rather than an error.
                return null;
            }
        }
    }

    /// <summary>Remove it. Silent: the normal end of a run.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            // A file already gone is not an error for File.Delete; only locks or permissions are
            // swallowed here.
            try { File.Delete(Path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
