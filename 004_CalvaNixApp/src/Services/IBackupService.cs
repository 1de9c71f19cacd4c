using CalvaNix.Core.Model;
using CalvaNix.Engine.Jobs;

namespace CalvaNix.App.Services;

/// <summary>
/// The owner of the application's backup engine: it discovers sites and runs backups, so every caller
/// that starts a backup goes through the same place.
/// </summary>
public interface IBackupService
{
    /// <summary>Raised as the state of a run changes.</summary>
    event EventHandler<BackupRunState>? StateChanged;

    /// <summary>Raised as items progress during a run.</summary>
    event EventHandler<ItemProgress>? Progress;

    /// <summary>Raised when a run begins.</summary>
    event EventHandler? RunStarted;

    /// <summary>Raised when a run ends, with the state it ended in.</summary>
    event EventHandler<BackupRunState>? RunFinished;

    /// <summary>Whether a run is in progress right now.</summary>
    bool IsRunning { get; }

    /// <summary>Where the active run has got to.</summary>
    BackupRunState CurrentState { get; }

    /// <summary>The folder the run is working in now.</summary>
    string CurrentFolder { get; }

    /// <summary>Discovers the sites of a connection.</summary>
    Task DiscoverAsync(ConnectionProfile profile);

    /// <summary>Runs a backup — of <paramref name="onlySite"/> alone when it is set — and returns what it did, success or not.</summary>
    Task<RunOutcome> BackUpAsync(ConnectionProfile profile, Site? onlySite = null, bool interactive = true, int attempt = 1);

    /// <summary>Cancels the run in progress. Safe to call when nothing is running.</summary>
    void Cancel();
}
