using System.IO;
using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;
using CalvaNix.Core.Settings;

namespace CalvaNix.Engine.Jobs;

/// <summary>
///     A snapshot's working state: its own folder under the day's connection runs
///     folder, holding run.json (state), the staged objects, and run.log.
///     Persisted after every change. Write failures are recorded rather than
///     thrown so a full disk cannot abort a backup that is otherwise running fine.
/// </summary>
/// <remarks>
///     Each snapshot keeps its own isolated folder, staging root, state, and log. A
///     previous <i>incomplete</i> snapshot is still adopted and resumed for
///     the SAME connection — within its own folder (the day's, or yesterday's
///     for a backup resumed across midnight). A previous backup that SUCCEEDED
///     is never adopted, so a new run starts fresh rather than refreshing it.
/// </remarks>
public sealed class BackupRun : IDisposable
{
    private readonly JsonFileStore<BackupRunState> _store;
    private readonly object _gate = new();

    private BackupRun(string folder, string stagingRoot,
        BackupRunState state, bool resumed)
    {
        Folder = folder;
        StagingRoot = stagingRoot;
        State = state;
        Resumed = resumed;

        // The store's default factory returns this construction-time state; Save is always passed
        // the current state explicitly.
        _store = new JsonFileStore<BackupRunState>(Path.Combine(folder, "run.json"),
            () => state);
        Log = new RunLog(Path.Combine(folder, "run.log"));
    }

    public string Folder { get; }

    public string StagingRoot { get; }

    public BackupRunState State { get; private set; }

    public bool Resumed { get; }

    public RunLog Log { get; }

    /// <summary>Set when a state write failed; the run continues regardless.</summary>
    public string? SaveError { get; private set; }

    /// <summary>The previous run in this snapshot folder, if it is resumable.</summary>
    public static BackupRunState? FindResumable(string runFolder)
    {
        var file = Path.Combine(runFolder, "run.json");

        if (!File.Exists(file))
            return null;

        // The null! factory means a missing or unreadable file loads as null, which the check
        // below treats as not resumable.
        var state = new JsonFileStore<BackupRunState>(file, () => null!).Load();

        // A succeeded snapshot is never adopted (see the class remarks).
        return state is null || state.Status is RunStatus.Completed
            ? null
            : state;
    }

    /// <summary>
    ///     Find a resumable run across today's and yesterday's runs folders — the
    ///     latter for an interrupted backup whose snapshot folder still carries
    ///     yesterday's date and which is not older than the given maximum age.
    ///     Today's takes precedence; yesterday's is returned with its folder date
    ///     so its files resume into the right place.
    /// </summary>
    public static (DateOnly Date, BackupRunState Run)? FindResumable(
        string connectionRunsFolder, DateOnly today,
        TimeSpan maxAge, DateTimeOffset now)
    {
        var todayFolder = Path.Combine(connectionRunsFolder,
            OutputLayout.DateFolderName(today));

        if (FindResumable(todayFolder) is { } here)
            return (today, here);

        var yesterday = today.AddDays(-1);

        var previous = FindResumable(Path.Combine(connectionRunsFolder,
            OutputLayout.DateFolderName(yesterday)));

        // Yesterday's run is adopted only when it was Interrupted; a Failed or still-Running state
        // there is left alone. Its age is measured from FinishedAt, or StartedAt when it never
        // finished, so a 12-hour maxAge rejects a run that stopped 13 hours ago.
        if (previous is not { Status: RunStatus.Interrupted } ||
            now - (previous.FinishedAt ?? previous.StartedAt) > maxAge)
            return null;

        return (yesterday, previous);
    }

    /// <summary>
    ///     Claim this plan's snapshot to back up. A previous incomplete snapshot
    ///     of the same connection is resumed, keeping its completed items;
    ///     otherwise a new snapshot state is created in the plan's folder.
    /// </summary>
    public static BackupRun Open(BackupPlan plan, bool allowResume)
    {
        // Folders are created before any state is saved, so the first Save and log write have
        // somewhere to go.
        Directory.CreateDirectory(plan.RunFolder);
        Directory.CreateDirectory(plan.StagingRoot);

        // Every folder the run stages into; an item without an output path
        // has none.
        foreach (var container in plan.Items
                     .Where(i => i.State.OutputPath.Length > 0)
                     .Select(i => Path.GetDirectoryName(plan.StagingPath(i.State)))
                     .Distinct())
        {
            // GetDirectoryName returns null for a root path, so such entries are skipped rather
            // than passed to CreateDirectory.
            if (!string.IsNullOrEmpty(container))
                Directory.CreateDirectory(container);
        }

        // The plan's items define the snapshot's contents; items only in the previous state are
        // dropped, and new ones start fresh.
        var fresh = plan.Items.Select(i => i.State).ToList();

        var previous = allowResume ? FindResumable(plan.RunFolder) : null;

        var resumed = false;

        if (previous is not null)
        {
            var adopted = new List<BackupItemState>();

            foreach (var item in fresh)
            {
                var old = previous.Find(item.Id);

                // Items with a warning are re-run even if complete, so a doubtful item is
                // never silently kept.
                if (old is not null && old.IsComplete && old.Status != ItemStatus.Warning)
                {
                    adopted.Add(old); // keep it; the scan will find or re-stage it
                    // Resumed is true only when at least one completed item was kept, not merely
                    // because a previous state existed.
                    resumed = true;
                }
                else
                {
                    // Fresh descriptor, but keep its attempt count so the
                    // retry cap holds across service restarts.
                    adopted.Add(item with { Attempts = old?.Attempts ?? 0 });
                }
            }

            // Identity, date and start time come from the previous state; only items, status and
            // finish time are reset.
            var state = previous with
            {
                Items = adopted,
                Status = RunStatus.Running,
                FinishedAt = null,
            };

            var opened = new BackupRun(plan.RunFolder, plan.StagingRoot, state, resumed);
            // This initial save is not guarded like Update, so a write failure here propagates to
            // the caller.
            opened._store.Save(state);
            return opened;
        }

        var run = new BackupRunState
        {
            ConnectionId = plan.Profile.Id,
            ConnectionName = plan.Name,
            Date = plan.Date,
            Items = fresh,
        };

        var created = new BackupRun(plan.RunFolder, plan.StagingRoot, run, resumed: false);
        created._store.Save(run);
        return created;
    }

    /// <summary>Mutate the state, then persist it; write failures are recorded, never thrown.</summary>
    public void Update(Func<BackupRunState, BackupRunState> change)
    {
        BackupRunState changed;

        lock (_gate)
        {
            // The change runs under the lock, so concurrent updates apply one after another and
            // none is lost.
            changed = change(State);
            State = changed;

            try
            {
                _store.Save(changed);
                SaveError = null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A failed write leaves the in-memory state updated; the next successful save
                // persists it and clears this error.
                SaveError = e.Message;
            }
        }

        // Raised outside the lock so handlers that call Update again cannot deadlock; they may see
        // events out of order across threads.
        Changed?.Invoke(this, changed);
    }

    /// <summary>Update one item; no-op when the item is not part of this snapshot.</summary>
    public void UpdateItem(string id, Func<BackupItemState, BackupItemState> change)
    {
        Update(s =>
        {
            var item = s.Find(id);
            // An unknown id returns the state unchanged, but it is still saved and Changed still
            // fires.
            return item is null ? s : s.WithItem(change(item));
        });
    }

    /// <summary>Local path of an output file, by its relative output path.</summary>
    public string LocalPath(string relativePath) =>
        OutputLayout.ToLocal(Folder, relativePath);

    /// <summary>Local path of an item's file in the staging mirror.</summary>
    public string StagingPath(BackupItemState item) =>
        StagingLayout.ToLocal(StagingRoot, item.OutputPath);

    public void Dispose() => Log.Dispose();

    /// <summary>Raised after every state change.</summary>
    public event EventHandler<BackupRunState>? Changed;
}
