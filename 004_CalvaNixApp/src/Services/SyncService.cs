/*
 * Runs one live sync engine per enabled profile and keeps the stored profiles and the running
 * engines in step. Engines live in a dictionary keyed by profile id, guarded by a single lock.
 * Start, Enable, Toggle and Edit create and register engines through CreateEngine and then start
 * them through StartEngine. Stop and Disable take engines out of the dictionary under the lock and
 * dispose them outside it. Each engine's events are re-raised with the profile and site ids
 * attached, and the pause-all flag is applied to every engine started later.
 */
using System.IO;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.History;
using CalvaNix.Storage.Repo;
using CalvaNix.Sync.Engine;
using CalvaNix.Sync.State;
using CalvaNix.Transport;
using CalvaNix.Transport.Abstractions;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Services;

/// <summary>
/// <see cref="ISyncService"/> in the app. Keeps one live <see cref="SyncEngine"/> per enabled
/// profile, hands server-deletion prompts to the UI thread, and republishes the engines' events
/// for the shell.
/// </summary>
public sealed partial class SyncService : ISyncService
{
	private readonly SyncProfileStore _store;
	private readonly ProfileStore _connections;
	private readonly BackupCatalogStore _catalog;
	private readonly AppPaths _paths;
	private readonly IConnectionFactory _factory;
	private readonly RepositorySetup _setup;
	private readonly HistoryService _history;
	private readonly Func<Pusher> _pushers;
	private readonly IDialogService _dialogs;
	private readonly ILoggerFactory _loggers;
	private readonly ILogger<SyncService> _logger;
	/// <summary>
	/// Keyed by profile id and read or changed only under _gate, so each profile has at most one
	/// registered engine.
	/// </summary>
	private readonly Dictionary<Guid, SyncEngine> _engines = [];
	private readonly object _gate = new();
	/// <summary>
	/// StartEngine reads this flag, so engines started after PauseAll also come up paused.
	/// </summary>
	private bool _allPaused;

	public SyncService(
		SyncProfileStore store,
		ProfileStore connections,
		BackupCatalogStore catalog,
		AppPaths paths,
		IConnectionFactory factory,
		RepositorySetup setup,
		HistoryService history,
		Func<Pusher> pushers,
		IDialogService dialogs,
		ILoggerFactory loggers)
	{
		_store = store;
		_connections = connections;
		_catalog = catalog;
		_paths = paths;
		_factory = factory;
		_setup = setup;
		_history = history;
		_pushers = pushers;
		_dialogs = dialogs;
		_loggers = loggers;
		_logger = loggers.CreateLogger<SyncService>();
	}

	public event EventHandler<SyncActivity>? Activity;
	public event EventHandler<SyncStateChange>? StateChanged;
	public event EventHandler? ConflictsChanged;
	public event EventHandler<SyncFileInFlight>? FileInFlight;
	public event EventHandler? ProfilesChanged;

	public bool AllPaused => _allPaused;
	public IReadOnlyList<SyncProfile> Profiles => _store.All;

	/// <summary>Every unresolved conflict of every running profile, oldest first.</summary>
	public IReadOnlyList<Conflict> Conflicts
	{
		get
		{
			lock (_gate)
			{
				// The snapshot is built inside the lock, so callers get a stable list even while
				// engines are added or removed.
				return _engines.Values.SelectMany(e => e.Conflicts).OrderBy(c => c.At).ToList();
			}
		}
	}

	public int RunningCount
	{
		get
		{
			lock (_gate)
			{
				return _engines.Count;
			}
		}
	}

	public int PendingCount
	{
		get
		{
			lock (_gate)
			{
				return _engines.Values.Sum(e => e.PendingCount);
			}
		}
	}

	public SyncProfile? Profile(Guid profileId) => _store.Find(profileId);

	public SyncProfile? ProfileForSite(Guid siteId) => _store.ForSite(siteId);

	/// <summary>
	/// Resolves the site through the first running engine whose profile targets it; reports Off
	/// when no engine for that site is registered.
	/// </summary>
	public SiteSyncState StateFor(Guid siteId) => EngineForSite(siteId)?.State ?? SiteSyncState.Off;

	public string? ErrorFor(Guid siteId) => EngineForSite(siteId)?.Error;

	/// <summary>
	/// A running engine reports its live counters; otherwise the totals are read from the profile's
	/// stored sync state under SyncStateFolder.
	/// </summary>
	public (long Pushed, long Bytes) TotalsFor(Guid profileId)
	{
		SyncEngine? engine;
		lock (_gate)
		{
			engine = _engines.GetValueOrDefault(profileId);
		}

		if (engine is not null)
		{
			return (engine.Context.State.TotalPushed, engine.Context.State.TotalBytes);
		}

		var stored = new SyncStateStore(_paths.SyncStateFolder, profileId);
		return (stored.TotalPushed, stored.TotalBytes);
	}

	public void Start()
	{
		// The repository check runs inside the loop, so a missing repository logs one warning per
		// enabled profile and no engine starts.
		foreach (var profile in _store.Enabled)
		{
			if (_setup.State != RepositoryState.Ready)
			{
				_logger.LogWarning("Insta sync for {Folder} stays off: the backup repository is not set up", profile.LocalFolder);
				continue;
			}

			var engine = CreateEngine(profile);
			if (engine is not null)
			{
				StartEngine(engine);
			}
		}
	}

	public async Task StopAsync()
	{
		List<SyncEngine> stopped;
		lock (_gate)
		{
			// The engines are copied and cleared under the lock, so lookups see no engines while
			// the slow disposal runs without holding it.
			stopped = [.. _engines.Values];
			_engines.Clear();
		}

		foreach (var engine in stopped)
		{
			// App.OnExit waits for this on the UI thread, so the rest must not need that thread.
			await engine.DisposeAsync().ConfigureAwait(false);
		}
	}

	public async Task EditProfileAsync(ConnectionProfile connection, Site site)
	{
		var existing = _store.ForSite(site.Id);
		var working = existing ?? new SyncProfile
		{
			ConnectionId = connection.Id,
			SiteId = site.Id,
			LocalFolder = string.Empty,
			RemotePath = site.WebRootPath,
		};
		// A null result means the dialog was cancelled, and nothing is stored or restarted.
		var edit = await _dialogs.ShowSyncProfileAsync(working, connection, site);
		if (edit is null)
		{
			return;
		}

		if (edit.Remove)
		{
			if (existing is not null)
			{
				await DisableAsync(existing.Id);
				_store.Remove(existing.Id);
				_logger.LogInformation("Removed the Insta sync profile of {Site}", site.Name);
				ProfilesChanged?.Invoke(this, EventArgs.Empty);
			}

			return;
		}

		var next = edit.Profile.Normalized();
		// Recorded before any change, because the branches below stop or replace the engine.
		var wasRunning = existing is not null && IsRunning(existing.Id);

		if (!next.Enabled)
		{
			if (wasRunning)
			{
				await DisableAsync(next.Id);
			}

			_store.Upsert(next with { Enabled = false });
			ProfilesChanged?.Invoke(this, EventArgs.Empty);
			return;
		}

		// The folder compares case-insensitively and the remote path case-sensitively. A folder
		// change from C:\Site to c:\site keeps restart false, while a remote path change from /www
		// to /WWW sets it true.
		var restart = existing is null || !existing.Enabled
			|| !string.Equals(existing.LocalFolder, next.LocalFolder, StringComparison.OrdinalIgnoreCase)
			|| !string.Equals(existing.RemotePath, next.RemotePath, StringComparison.Ordinal);

		// Any running engine is stopped first, so the engine built next runs on the edited profile
		// rather than the old one.
		if (wasRunning)
		{
			await StopEngineAsync(next.Id);
		}

		// The restart path goes through EnableAsync, which checks the repository again and stores
		// the profile enabled. The other path stores next as it is and builds a fresh engine
		// directly.
		if (restart)
		{
			await EnableAsync(next);
		}
		else
		{
			_store.Upsert(next);
			var engine = CreateEngine(next);
			if (engine is not null)
			{
				StartEngine(engine);
			}

			ProfilesChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public async Task ToggleAsync(ConnectionProfile connection, Site site)
	{
		var existing = _store.ForSite(site.Id);
		_logger.LogInformation(
			"Insta sync toggle for {Site}: {State}",
			site.Name,
			existing is null ? "no profile yet" : existing.Enabled ? "turning off" : "turning on");
		// With no profile stored for the site, a toggle opens the editor instead of switching
		// anything.
		if (existing is null)
		{
			await EditProfileAsync(connection, site);
			return;
		}

		if (existing.Enabled)
		{
			await DisableAsync(existing.Id);
		}
		else
		{
			await EnableAsync(existing);
		}
	}

	/// <summary>
	/// Saves the profile enabled and starts its engine. Refused while the backup repository is not
	/// ready: every push first saves the server's copy of what it replaces there, as the undo record.
	/// </summary>
	public async Task EnableAsync(SyncProfile profile)
	{
		if (_setup.State != RepositoryState.Ready)
		{
			_logger.LogWarning("Insta sync for {Folder} not turned on: the backup repository is not set up", profile.LocalFolder);
			await _dialogs.ShowErrorAsync("Insta sync stays off",
				"Set up the backup repository first: Insta sync keeps the server's copy of every file it replaces there, so a push can be undone.");
			return;
		}

		// The profile is stored before the engine is built, and Find below relies on that upsert
		// keeping it under the same id.
		_store.Upsert(profile with { Enabled = true });
		// The engine runs on the stored, normalised form.
		var engine = CreateEngine(_store.Find(profile.Id)!);
		if (engine is not null)
		{
			StartEngine(engine);
		}

		ProfilesChanged?.Invoke(this, EventArgs.Empty);
	}

	public async Task DisableAsync(Guid profileId)
	{
		// The engine is stopped before the store is touched. ProfilesChanged is raised even when
		// the profile was missing or already disabled.
		await StopEngineAsync(profileId);
		var existing = _store.Find(profileId);
		if (existing is not null && existing.Enabled)
		{
			// The profile keeps its folder and path; only the watching stops.
			_store.Upsert(existing with { Enabled = false });
		}

		ProfilesChanged?.Invoke(this, EventArgs.Empty);
	}

	public void PauseAll()
	{
		// The flag is set before looping so that StartEngine pauses engines started after this
		// call.
		_allPaused = true;
		foreach (var engine in Engines())
		{
			engine.Pause();
		}

		ProfilesChanged?.Invoke(this, EventArgs.Empty);
	}

	public void ResumeAll()
	{
		_allPaused = false;
		foreach (var engine in Engines())
		{
			engine.Resume();
		}

		ProfilesChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Acts only on one running engine and leaves _allPaused untouched; it does nothing when the
	/// profile has no engine.
	/// </summary>
	public void PauseProfile(Guid profileId) => EngineFor(profileId)?.Pause();

	public void ResumeProfile(Guid profileId) => EngineFor(profileId)?.Resume();

	public async Task PushNowAsync()
	{
		foreach (var engine in Engines())
		{
			try
			{
				// Engines flush one after another. A transport, IO or invalid-operation failure is
				// logged and the loop moves on, while any other exception ends the loop and
				// reaches the caller.
				await engine.FlushAsync(CancellationToken.None);
			}
			catch (Exception ex) when (ex is TransportException or IOException or InvalidOperationException)
			{
				_logger.LogWarning(ex, "Push now for {Folder} failed", engine.Context.Map.LocalRoot);
			}
		}
	}

	public void RescanAll()
	{
		foreach (var engine in Engines())
		{
			engine.RequestRescan();
		}
	}

	public void Resolve(Conflict conflict, ConflictResolution resolution) =>
		EngineFor(conflict.ProfileId)?.Resolve(conflict, resolution);

	/// <summary>
	/// When the profile has no running engine this returns a completed task, so the caller's await
	/// finishes without writing anything.
	/// </summary>
	public Task DownloadServerCopyAsync(Conflict conflict, string destinationPath, CancellationToken cancellationToken) =>
		EngineFor(conflict.ProfileId)?.DownloadServerCopyAsync(conflict, destinationPath, cancellationToken) ?? Task.CompletedTask;

	private SyncEngine? CreateEngine(SyncProfile profile)
	{
		var connection = _connections.Find(profile.ConnectionId);
		var site = _catalog.FindSite(profile.SiteId);
		// Both the connection and the site must still exist; otherwise nothing is registered and
		// callers skip starting.
		if (connection is null || site is null)
		{
			_logger.LogWarning("Insta sync profile {Id} points at a missing site or connection", profile.Id);
			return null;
		}

		var context = new PushContext(
			profile,
			connection,
			site,
			new PathMap(profile),
			_history.MapFor(connection),
			new SyncStateStore(_paths.SyncStateFolder, profile.Id));
		// Each engine gets its own Pusher from the factory delegate.
		var engine = new SyncEngine(context, _factory, _pushers(), _loggers.CreateLogger<SyncEngine>())
		{
			ConfirmDeletions = paths => OnUiThreadAsync(() => _dialogs.ConfirmAsync(
				$"Delete {paths.Count:N0} file{(paths.Count == 1 ? "" : "s")} on {connection.Name}?",
				"They were deleted under " + profile.LocalFolder + " and this site mirrors deletions.",
				"Delete on the server",
				string.Join('\n', paths.Take(40)) + (paths.Count > 40 ? $"\n… and {paths.Count - 40:N0} more" : string.Empty),
				destructive: true)),
		};
		// Engine events are re-raised with this service as the sender. StateChanged adds the
		// profile and site ids and the engine's current error, and Pushing adds the mapped remote
		// path.
		engine.Activity += (_, activity) => Activity?.Invoke(this, activity);
		engine.StateChanged += (_, state) => StateChanged?.Invoke(this, new SyncStateChange(profile.Id, profile.SiteId, state, engine.Error));
		engine.ConflictsChanged += (_, _) => ConflictsChanged?.Invoke(this, EventArgs.Empty);
		engine.Pushing += (_, path) => FileInFlight?.Invoke(this, new SyncFileInFlight(profile.Id, path, context.Map.ToRemote(path)));
		lock (_gate)
		{
			// The engine is registered before it is started, and the indexer replaces any entry
			// already held for this profile.
			_engines[profile.Id] = engine;
		}

		return engine;
	}

	private void StartEngine(SyncEngine engine)
	{
		var profile = engine.Profile;
		// Pausing happens after Start, so an engine created while everything is paused starts and
		// then pauses at once.
		engine.Start();
		if (_allPaused)
		{
			engine.Pause();
		}

		_logger.LogInformation("Insta sync on for {Site}: {Folder} → {Remote}", engine.Context.Site.Name, profile.LocalFolder, profile.RemotePath);
		// The state is raised here because no engine event may report the first state to the
		// shell.
		StateChanged?.Invoke(this, new SyncStateChange(profile.Id, profile.SiteId, engine.State, engine.Error));
	}

	private async Task StopEngineAsync(Guid profileId)
	{
		SyncEngine? engine;
		lock (_gate)
		{
			// Removal happens under the lock while disposal runs outside it, so other lookups are
			// not blocked while the engine shuts down.
			_engines.Remove(profileId, out engine);
		}

		if (engine is null)
		{
			return;
		}

		await engine.DisposeAsync();
		_logger.LogInformation("Insta sync off for {Folder}", engine.Context.Map.LocalRoot);
		// After disposal the site is reported Off with no error. ConflictsChanged is raised
		// because this engine's conflicts no longer appear in Conflicts.
		StateChanged?.Invoke(this, new SyncStateChange(profileId, engine.Profile.SiteId, SiteSyncState.Off, null));
		ConflictsChanged?.Invoke(this, EventArgs.Empty);
	}

	private bool IsRunning(Guid profileId)
	{
		lock (_gate)
		{
			return _engines.ContainsKey(profileId);
		}
	}

	private SyncEngine? EngineFor(Guid profileId)
	{
		lock (_gate)
		{
			return _engines.GetValueOrDefault(profileId);
		}
	}

	private SyncEngine? EngineForSite(Guid siteId)
	{
		lock (_gate)
		{
			// Returns the first match in dictionary order when more than one engine targets the
			// same site.
			return _engines.Values.FirstOrDefault(e => e.Profile.SiteId == siteId);
		}
	}

	private List<SyncEngine> Engines()
	{
		lock (_gate)
		{
			// Returns a copy so callers can pause, resume or flush engines without holding _gate.
			return [.. _engines.Values];
		}
	}

	/// <summary>
	/// Runs a dialog on the UI thread. The engine calls it from its push loop, so the dialog is
	/// handed to the application's dispatcher unless the caller is already on it.
	/// </summary>
	private static async Task<bool> OnUiThreadAsync(Func<Task<bool>> action)
	{
		// Current is null when no WPF application is running, and the action then runs on the
		// calling thread. InvokeAsync yields the action's task once the dispatcher runs it, and
		// the second await yields the dialog's answer.
		var dispatcher = System.Windows.Application.Current?.Dispatcher;
		return dispatcher is null || dispatcher.CheckAccess()
			? await action()
			: await await dispatcher.InvokeAsync(action);
	}
}
