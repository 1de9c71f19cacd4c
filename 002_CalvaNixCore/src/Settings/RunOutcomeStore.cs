using System.Text.Json;
using CalvaNix.Core.Model;

namespace CalvaNix.Core.Settings;

/// <summary>
/// Where <see cref="RunOutcome"/>s persist — one JSON file per site under <see cref="Folder"/>.
/// Each site writes only its own file, so there is no read-modify-write on a shared document, and
/// a file that cannot be read is simply ignored.
///
/// This store moves no files and never changes what a run transfers; it records what the last
/// run of each site did.
/// </summary>
public sealed class RunOutcomeStore
{
    private readonly object _gate = new();

    public RunOutcomeStore(string folder) => Folder = folder;
    public string Folder { get; }

    /// <summary>Fired after any write.</summary>
    public event EventHandler? Changed;

    /// <summary>The path a site's outcome is filed under.</summary>
    public string PathFor(Guid connectionId) => Path.Combine(Folder, connectionId.ToString("N") + ".json");

    /// <summary>The outcome the last run of a site left, or <c>null</c> when there is none.</summary>
    public RunOutcome? Read(Guid connectionId) => ReadFile(PathFor(connectionId));

    /// <summary>Every persisted outcome, newest first.</summary>
    public IReadOnlyList<RunOutcome> All()
    {
        // A folder that does not exist yet means no run has been recorded, so this returns empty
        // instead of throwing.
        if (!Directory.Exists(Folder)) return Array.Empty<RunOutcome>();
        var outcomes = new List<RunOutcome>();
        // Files that fail to read or parse are skipped, so one corrupt site file never hides the
        // others.
        foreach (var file in Directory.EnumerateFiles(Folder, "*.json"))
            if (ReadFile(file) is { } outcome) outcomes.Add(outcome);
        return outcomes.OrderByDescending(o => o.At).ToList();
    }

    /// <summary>Finished outcomes not yet marked seen, newest first.</summary>
    public IReadOnlyList<RunOutcome> Unseen() => All().Where(o => !o.Seen && !o.IsRunning).ToList();

    /// <summary>
    /// Writes an outcome through a temporary file that is then moved into place, so a reader never
    /// sees a half-written file. A file it cannot write is skipped rather than thrown: an outcome
    /// that was not kept must never abort the run that produced it.
    /// </summary>
    public bool Write(RunOutcome outcome)
    {
        lock (_gate)
            try
            {
                // The folder is created on first write, which keeps the constructor free of disk
                // access.
                Directory.CreateDirectory(Folder);
                var path = PathFor(outcome.ConnectionId);
                // The temporary file sits beside the target so the move stays on one volume and
                // replaces the file in one step.
                var temp = path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(outcome, JsonFileStore<RunOutcome>.SerializerOptions));
                File.Move(temp, path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }

        // Changed fires only after a successful write; a skipped write returns false before
        // reaching this point.
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Marks a site's outcome as seen.</summary>
    public void MarkSeen(Guid connectionId)
    {
        var outcome = Read(connectionId);
        // Already-seen or absent outcomes cause no write, so repeated calls do not rewrite the
        // file or raise Changed.
        if (outcome is { Seen: false }) Write(outcome with { Seen = true });
    }

    private static RunOutcome? ReadFile(string path)
    {
        try
        {
            // A missing file yields null, like an unreadable one, so callers see one case meaning
            // no outcome.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<RunOutcome>(File.ReadAllText(path), JsonFileStore<RunOutcome>.SerializerOptions)
                : null;
        }
        catch (Exception ex) when (ex is IOException or System.UnauthorizedAccessException or JsonException) { return null; }
    }
}
