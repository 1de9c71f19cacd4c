using CalvaNix.Core.Model;
using CalvaNix.Sync.Engine;

namespace CalvaNix.App.Services;

/// <summary>
/// The application's one sync service: it runs the sync profiles, holds the conflicts waiting,
/// and applies the user's resolutions.
/// </summary>
public interface ISyncService
{
    /// <summary>Raised for every phase a sync reports.</summary>
    event EventHandler<SyncActivity>? Activity;

    /// <summary>Raised as each site's state changes.</summary>
    event EventHandler<SyncStateChange>? StateChanged;

    /// <summary>Raised when the conflict list changes; read <see cref="Conflicts"/>.</summary>
    event EventHandler? ConflictsChanged;

    /// <summary>Raised as a sync writes or removes a file on this machine.</summary>
    event EventHandler<SyncFileInFlight>? FileInFlight;

    /// <summary>Raised when the saved profiles change.</summary>
    event EventHandler? ProfilesChanged;

    /// <summary>Whether every session is paused.</summary>
    bool AllPaused { get; }

    /// <summary>The profiles there are.</summary>
    IReadOnlyList<SyncProfile> Profiles { get; }

    /// <summary>The conflicts waiting.</summary>
    IReadOnlyList<Conflict> Conflicts { get; }

    /// <summary>How many profiles are running right now.</summary>
    int RunningCount { get; }

    /// <summary>How many have work waiting.</summary>
    int PendingCount { get; }

    /// <summary>The profile keyed by <paramref name="profileId"/>, null when there is none.</summary>
    SyncProfile? Profile(Guid profileId);

    /// <summary>The profile of <paramref name="siteId"/>; null when there is none.</summary>
    SyncProfile? ProfileForSite(Guid siteId);

    /// <summary>One site's sync state.</summary>
    SiteSyncState StateFor(Guid siteId);

    /// <summary>One site's failure, null when the site is healthy.</summary>
    string? ErrorFor(Guid siteId);

    /// <summary>One profile's counts as they stand.</summary>
    (long Pushed, long Bytes) TotalsFor(Guid profileId);

    /// <summary>Edits the sync profile of <paramref name="site"/>.</summary>
    Task EditProfileAsync(ConnectionProfile connection, Site site);

    /// <summary>Switches the sync of <paramref name="site"/> on or off.</summary>
    Task ToggleAsync(ConnectionProfile connection, Site site);

    /// <summary>Enables an already-saved profile.</summary>
    Task EnableAsync(SyncProfile profile);

    /// <summary>Takes <paramref name="profileId"/> off.</summary>
    Task DisableAsync(Guid profileId);

    /// <summary>Pauses every profile.</summary>
    void PauseAll();

    /// <summary>
    /// The counterpart of PauseAll, for every profile.
    /// </summary>
    void ResumeAll();

    /// <summary>Pauses or resumes one profile.</summary>
    void PauseProfile(Guid profileId);

    /// <summary>
    /// Resumes one profile, the counterpart of PauseProfile.
    /// </summary>
    void ResumeProfile(Guid profileId);

    /// <summary>Pushes what is waiting now.</summary>
    Task PushNowAsync();

    /// <summary>Rescans every profile.</summary>
    void RescanAll();

    /// <summary>Applies the chosen resolution to a conflict.</summary>
    void Resolve(Conflict conflict, ConflictResolution resolution);

    /// <summary>Downloads the server copy of a conflict to a destination path of the caller's choosing.</summary>
    Task DownloadServerCopyAsync(Conflict conflict, string destinationPath, System.Threading.CancellationToken cancellationToken);

    /// <summary>Starts every enabled profile.</summary>
    void Start();

    /// <summary>Stops every session.</summary>
    Task StopAsync();
}
