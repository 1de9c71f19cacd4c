using System.Collections.Generic;
using CalvaNix.App.Services.Scheduling;
using CalvaNix.App.Themes;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Sync.Engine;
using Microsoft.Extensions.Logging;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Wpf = System.Windows;

namespace CalvaNix.App.Services.Tray;

/// <summary>
/// A trivial observer of explicit states; the backup engine does not know it exists.
/// Disposes cleanly and glues no window to the process.
/// </summary>
public sealed partial class TrayService : IDisposable
{
	/// <summary>How often the tray re-reads outcomes and heartbeats while the window is closed.</summary>
	public static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(15);

	/// <summary>
	/// How often a backup in progress is checked for having frozen while the App is the only thing watching at
	/// all — after the window and the scheduler are closed. Short enough to report an abort promptly; each
	/// check is one file and one tiny read.
	/// </summary>
	public static readonly TimeSpan HeartbeatWatchInterval = TimeSpan.FromSeconds(30);

	private readonly SettingsStore _settings;
	private readonly ProfileStore _profiles;
	private readonly Core.Settings.BackupCatalogStore _catalog;
	private readonly IBackupService _backups;
	private readonly ISyncService _sync;
	private readonly CatchUpService _catchUp;
	private readonly SchedulerService _scheduler;
	private readonly RunOutcomeStore _outcomes;
	private readonly OutcomeLookup _lookup;
	private readonly HeartbeatFile _heartbeat;
	private readonly ILogger<TrayService> _logger;

	private Forms.NotifyIcon? _icon;
	private TrayAnimator? _animator;
	private IFrameClock? _tick;
	private IFrameClock? _pulseWatch;

	/// <summary>
	/// WHICH backup in progress <see cref="OnHeartbeatWatch"/> last looked at — its start and what it said it was
	/// doing — so an unchanged frame is not re-read every <see cref="HeartbeatWatchInterval"/> while a long
	/// file copy holds the frame still. Cleared with the frame, so a new run is judged from its first beat.
	/// </summary>
	private (DateTimeOffset StartedAt, string Item, bool Stale)? _watchedBeat;

	/// <summary>
	/// Frame icons are created once per (state, frame) pair and reused for every later show of it.
	/// They are disposed only in Dispose, so replacing or clearing an entry elsewhere would leak
	/// the icon's handle.
	/// </summary>
	private readonly Dictionary<(TrayState State, int Frame), Drawing.Icon> _icons = new();
	private string _backupLine = "No backups yet";
	private Forms.ToolStripMenuItem? _backUpMenu;
	private Forms.ToolStripMenuItem? _pauseItem;
	private Forms.ToolStripMenuItem? _statusItem;
	private bool _exiting;

	public TrayService(
		SettingsStore settings,
		ProfileStore profiles,
		Core.Settings.BackupCatalogStore catalog,
		IBackupService backups,
		ISyncService sync,
		CatchUpService catchUp,
		SchedulerService scheduler,
		RunOutcomeStore outcomes,
		OutcomeLookup lookup,
		HeartbeatFile heartbeat,
		ILogger<TrayService> logger
	)
	{
		_settings = settings;
		_profiles = profiles;
		_catalog = catalog;
		_backups = backups;
		_sync = sync;
		_catchUp = catchUp;
		_scheduler = scheduler;
		_outcomes = outcomes;
		_lookup = lookup;
		_heartbeat = heartbeat;
		_logger = logger;
	}

	/// <summary>The window opens on request from the tray.</summary>
	public event EventHandler? OpenRequested;

	/// <summary>Raised once Exit has been chosen from the tray.</summary>
	public event EventHandler? ExitRequested;

	/// <summary>The state the icon last showed.</summary>
	public TrayState State { get; private set; }

	/// <summary>True once Exit has been chosen (which closes the window for real).</summary>
	public bool IsExiting => _exiting;

	public void Start()
	{
		if (_icon != null)
			return;

		_icon = new Forms.NotifyIcon
		{
			Visible = true,
			ContextMenuStrip = BuildMenu(),
		};
		_animator = new TrayAnimator(
			new DispatcherFrameClock(),
			() => Wpf.SystemParameters.ClientAreaAnimation,
			ShowFrame
		);
		ApplyMenuTheme();
		_icon.DoubleClick += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);

		_backups.RunStarted += OnRunStarted;
		_backups.RunFinished += OnRunFinished;
		_sync.ProfilesChanged += (_, _) =>
			OnUiThread(() =>
			{
				RefreshMenu();
				Refresh();
			});
		// Pause, resume and the scheduled wake are just states: the icon follows them without a menu open.
		_sync.StateChanged += (_, _) => OnUiThread(() => Refresh());
		_sync.ConflictsChanged += (_, _) => OnUiThread(OnSyncConflicts);
		_profiles.Changed += (_, _) => OnUiThread(RefreshMenu);
		_catchUp.CatchUpStarted += (_, age) => OnUiThread(() => Show(TrayText.ForCatchUp(age)));
		_catchUp.RetryStarted += (_, names) => OnUiThread(() => Show(TrayText.ForRetry(names)));

		RefreshMenu();
		Refresh();
		ReportUnseenOutcomes();

		_tick = new DispatcherFrameClock();
		_tick.Start(TickInterval, OnTick);
		// Faster than the periodic outcome sweep: here a backup was still in progress and its process was
		// the thing to go, so none of its own tasks could report it.
		_pulseWatch = new DispatcherFrameClock();
		_pulseWatch.Start(HeartbeatWatchInterval, OnHeartbeatWatch);
	}

	/// <summary>
	/// Recomputes the state from everything known: an engine run in this process, the newest recorded outcome per
	/// backup, and the newest sync settlement. An explicit <paramref name="backupLine"/> supersedes the last one
	/// (the caller may know more than the history has stored yet).
	/// </summary>
	public void Refresh(string? backupLine = null)
	{
		if (backupLine != null)
			_backupLine = backupLine;

		var now = DateTimeOffset.Now;
		var summary = TrayText.Summarize(_lookup.NewestPerConnection(_profiles.All), now, ScheduledConnections());
		var beat = _heartbeat.Read();

		// A pulse from another process is judged on its own: the App being alive does not make a copy that
		// stopped half an hour ago still running. A beat from THIS process is ignored — the engine writes it
		// synchronously, so the in-memory state already knows better.
		if (beat != null && beat.Pid != Environment.ProcessId)
		{
			var recorded = _outcomes.Read(beat.ConnectionId);
			var assessment = HeartbeatRule.Assess(beat, recorded, now, Environment.ProcessId);
			switch (assessment.Verdict)
			{
				case HeartbeatVerdict.RunningElsewhere:
					// The run is still going: show it as running, with the item it says it is working on.
					summary = summary with { Running = true };
					_backupLine = assessment.Line;
					break;
				case HeartbeatVerdict.Crashed:
					// Without this the App would keep believing in a run that no longer exists. Record the
					// failure ourselves so the next catch-up retries the copy.
					if (recorded != null)
					{
						var crashed = HeartbeatRule.CrashedOutcome(beat, recorded, now);
						// The failure is written before the pulse is cleared and the outcome
						// marked seen. If Write fails, the beat survives and the next Refresh
						// tries again, rather than the crash being lost.
						if (!_outcomes.Write(crashed))
							break;
						_heartbeat.Clear();
						_logger.LogError("Backup of {Name} stopped reporting at {At}; recorded as failed", beat.ConnectionName, beat.At);
						Show(TrayText.ForOutcome(crashed));
						_outcomes.MarkSeen(crashed.ConnectionId);
						// The summary is recomputed because the outcome just written is now the
						// newest for that connection. The summary built above would still carry
						// the run's earlier state.
						summary = TrayText.Summarize(_lookup.NewestPerConnection(_profiles.All), now, ScheduledConnections());
					}
					break;
				case HeartbeatVerdict.Leftover:
					// Nothing to record and nothing that needs reporting: just drop the pulse once it is well
					// past its interval so it stops competing.
					if (now - beat.At > HeartbeatFile.Interval * 2)
						_heartbeat.Clear();
					break;
			}
		}

		var inMemory = _backups.CurrentState;
		// A recorded outcome or heartbeat takes precedence over the in-memory run. The engine's
		// own state only fills in when the summary has nothing to show.
		var status = summary.Status ?? inMemory?.Status;
		var at = summary.Status is null ? inMemory?.FinishedAt : summary.At;

		// Suppression and state come from the SAME test: a tray that counts the session as backup activity
		// while showing a warning marker is exactly the contradiction this avoids.
		var syncError = _sync.Profiles.Any(p =>
			p.Enabled && _sync.StateFor(p.SiteId) == SiteSyncState.Error
		);
		// Sync as a whole paused while at least one profile is enabled: sync's suppressed state.
		var syncSuppressed = _sync.AllPaused && _sync.Profiles.Any(p => p.Enabled);

		// The icon shows running if either this process's engine is running or another process's
		// fresh heartbeat said so above.
		SetState(TrayText.StateFor(status, at, now, _backups.IsRunning || summary.Running, syncError, syncSuppressed));
		if (_icon != null)
		{
			_icon.Text = TrayText.Tooltip(_backupLine);
			// An already-open context menu does not move with the setting, so it is re-derived here too.
			ApplyMenuTheme();
		}
		if (_statusItem != null)
			_statusItem.Text = _backupLine;
	}

	/// <summary>
	/// A balloon for an event reviewed against the history store. A no-op when notifications are off —
	/// the caller still records the event, so turning notifications on later shows the day's state rather
	/// than a backlog of stale balloons.
	/// </summary>
	public void Show(ToastMessage message)
	{
		// This is also a no-op before Start and after Dispose, because there is no icon to attach
		// a balloon to.
		if (_icon == null || !_settings.Current.Tray.Toasts)
			return;

		var icon = message.Kind switch
		{
			TrayState.Warning => Forms.ToolTipIcon.Warning,
			TrayState.Error => Forms.ToolTipIcon.Error,
			_ => Forms.ToolTipIcon.Info,
		};
		// The 6000 is the balloon's display timeout in milliseconds.
		_icon.ShowBalloonTip(6000, message.Title, message.Text, icon);
		_logger.LogInformation("Toast: {Title}: {Text}", message.Title, message.Text);
	}

	/// <summary>
	/// Close-to-tray: X does NOT Exit; it hides the window and leaves the watcher alive. Exit (the tray
	/// menu, or the single-instance signal) closes for real. With the preference off, X exits as usual.
	/// </summary>
	public bool HandleWindowClosing(Wpf.Window window)
	{
		// Returning false lets the window close normally. That happens when Exit has begun, the
		// preference is off, or there is no tray icon to reopen it from.
		if (_exiting || !_settings.Current.Tray.CloseToTray || _icon == null)
			return false;

		window.Hide();
		// The explanatory balloon appears only on the first hide. The flag is persisted so later
		// sessions skip it.
		if (!_settings.Current.Tray.CloseNoteShown)
		{
			Show(TrayText.CloseNote);
			_settings.Update(s => s with { Tray = s.Tray with { CloseNoteShown = true } });
		}
		return true;
	}

	/// <summary>
	/// Applies the stored preference to "Start with Windows" and repairs a registration that points
	/// somewhere other than this executable. An unwritable registry is logged, never fatal.
	/// </summary>
	public void ApplyStartup()
	{
		var executable = Environment.ProcessPath;
		// ProcessPath can be null when the executable path cannot be determined. Startup
		// registration is then left untouched.
		if (executable == null)
			return;

		try
		{
			StartupRegistration.Apply(_settings.Current.Tray.StartWithWindows, executable);
		}
		catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
		{
			_logger.LogWarning(ex, "Could not update the Start with Windows entry");
		}
	}

	public void BeginExit()
	{
		// The flag is set before the event is raised, so a window Closing raised by a handler
		// already sees IsExiting and really closes.
		_exiting = true;
		ExitRequested?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The connections the next unattended cycle will reach, as profile ids, through the scheduler's own
	/// effective-connection rule. Null while the schedule as a whole is off, so the caller leaves a last
	/// recorded outcome's colour alone.
	/// </summary>
	private HashSet<Guid>? ScheduledConnections()
	{
		var schedule = _scheduler.Schedule.Normalized();
		if (!schedule.Enabled)
			return null;

		// Schedule names are matched to profiles case-insensitively. Profiles whose name the
		// scheduler does not list are left out of the set.
		var names = _scheduler
			.EffectiveConnections(schedule)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		return _profiles.All.Where(p => names.Contains(p.Name)).Select(p => p.Id).ToHashSet();
	}

	/// <summary>
	/// Reviews outcomes recorded before this session — the way a finish arrives from Task Scheduler or the
	/// cleanup task, which the engine cannot report.
	/// </summary>
	private void ReportUnseenOutcomes()
	{
		// Every unseen outcome is marked seen, but only bad ones get a balloon, so successful runs
		// never produce a backlog of toasts.
		foreach (var outcome in _outcomes.Unseen())
		{
			if (outcome.IsBad)
				Show(TrayText.ForOutcome(outcome));
			_outcomes.MarkSeen(outcome.ConnectionId);
		}
	}

	private void OnTick()
	{
		try
		{
			ReportUnseenOutcomes();
			Refresh();
			RefreshMenu();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
		{
			_logger.LogWarning(ex, "The tray's periodic refresh failed");
		}
	}

	/// <summary>
	/// Every <see cref="HeartbeatWatchInterval"/>: refreshes only when another process's backup has moved on,
	/// started, ended or stopped beating; an unchanged frame costs one small read.
	/// </summary>
	private void OnHeartbeatWatch()
	{
		try
		{
			var key = WatchKey(_heartbeat.Read(), Environment.ProcessId, DateTimeOffset.Now);
			if (key == _watchedBeat)
				return;
			_watchedBeat = key;
			Refresh();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
		{
			_logger.LogWarning(ex, "The tray's heartbeat watch failed");
		}
	}

	/// <summary>
	/// The key the heartbeat watch compares between ticks: started-at, the current item, and whether the beat
	/// is no longer fresh — or null when this process owns the heartbeat (the engine's own updates already
	/// drive this icon) or nothing is in progress. Pure, so it can be tested without running a clock.
	/// </summary>
	internal static (DateTimeOffset StartedAt, string Item, bool Stale)? WatchKey(
		Heartbeat? beat,
		int ownPid,
		DateTimeOffset now
	) =>
		beat is null || beat.Pid == ownPid ? null : (beat.StartedAt, beat.CurrentItem, !beat.IsFresh(now));

	private Forms.ContextMenuStrip BuildMenu()
	{
		var menu = new Forms.ContextMenuStrip();

		// Open is the double-click action, bolded like Explorer's "Open".
		var open = new Forms.ToolStripMenuItem("Open BugOut Backup")
		{
			Font = new Drawing.Font(menu.Font, Drawing.FontStyle.Bold),
		};
		open.Click += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
		menu.Items.Add(open);

		menu.Items.Add(new Forms.ToolStripSeparator());

		_backUpMenu = new Forms.ToolStripMenuItem("Back up now");
		menu.Items.Add(_backUpMenu);

		// Pause/Resume is a toggle over sync as a whole: never backup, never a single site.
		_pauseItem = new Forms.ToolStripMenuItem("Pause Insta sync");
		_pauseItem.Click += (_, _) =>
		{
			// The toggle reads AllPaused at click time, not the menu text, so a menu left open
			// across a state change still does the right thing.
			if (_sync.AllPaused)
				_sync.ResumeAll();
			else
				_sync.PauseAll();
			RefreshMenu();
		};
		menu.Items.Add(_pauseItem);

		menu.Items.Add(new Forms.ToolStripSeparator());

		_statusItem = new Forms.ToolStripMenuItem(_backupLine) { Enabled = false };
		menu.Items.Add(_statusItem);

		menu.Items.Add(new Forms.ToolStripSeparator());

		var exit = new Forms.ToolStripMenuItem("Exit");
		exit.Click += (_, _) => BeginExit();
		menu.Items.Add(exit);

		return menu;
	}

	/// <summary>
	/// "Back up now" plus Insta sync's pause/resume, rebuilt from the current profiles and sync state. The
	/// submenu lists every profile; a run already in progress disables them all (one run at a time).
	/// Pause/resume is disabled while no sync is running.
	/// </summary>
	private void RefreshMenu()
	{
		if (_backUpMenu == null || _pauseItem == null)
			return;

		_backUpMenu.DropDownItems.Clear();
		foreach (var profile in _profiles.All.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
		{
			var item = new Forms.ToolStripMenuItem(profile.Name);
			// Each handler captures its own copy of the profile for its click.
			var target = profile;
			item.Click += async (_, _) =>
			{
				// The user who chose to back up is watching the app, so the window steps forward.
				OpenRequested?.Invoke(this, EventArgs.Empty);
				// The window is asked to open before the backup is awaited, so it appears
				// immediately rather than after the run.
				await _backups.BackUpAsync(target);
			};
			_backUpMenu.DropDownItems.Add(item);
		}
		// The submenu is disabled when there are no profiles, as well as while a run is active.
		_backUpMenu.Enabled = _backUpMenu.DropDownItems.Count > 0 && !_backups.IsRunning;

		_pauseItem.Text = _sync.AllPaused ? "Resume Insta sync" : "Pause Insta sync";
		// The check is on running sync only, so with everything paused and nothing running, Resume
		// is disabled too.
		_pauseItem.Enabled = _sync.RunningCount > 0; // Nothing running → nothing to pause.
	}

	private void OnRunStarted(object? sender, EventArgs e) =>
		OnUiThread(() =>
		{
			Refresh();
			RefreshMenu();
		});

	private void OnRunFinished(object? sender, BackupRunState state) =>
		OnUiThread(() =>
		{
			// Refresh prefers the recorded outcome over the in-memory one (Summarize keeps the newest by At);
			// only if it has no status at all to show does this run's own answer fill in.
			Refresh();
			RefreshMenu();
			Show(TrayText.ForRun(state));
			// The run's outcome is marked seen after its toast, so ReportUnseenOutcomes on the
			// next tick does not show it a second time.
			_outcomes.MarkSeen(state.ConnectionId);

			// After this cycle the newest report may hold reachable exposed files — a second toast, never
			// folded into the outcome one.
			var folder = _backups.CurrentFolder;
			if (folder != null && ExposedFilesReview.HasReport(folder))
			{
				var report = CalvaNix.Scanner.Stage.ExposedScanStage.Load(folder);
				// The exposed-files toasts are skipped when the report fails to load or has no
				// reachable files.
				if (report != null && report.Reachable > 0)
				{
					// Per site, not a grand total: "312 files" over six unrelated sites is not actionable.
					foreach (
						var group in report.Files.Where(f => f.IsReachable).GroupBy(f => f.SiteName).Take(3)
					)
						Show(TrayText.ForExposedFiles(group.Key, group.Count()));
				}
			}
		});

	private void OnSyncConflicts()
	{
		var latest = _sync.Conflicts.OrderByDescending(c => c.At).FirstOrDefault();
		// Only a conflict from the last ten seconds is announced. A change event that merely
		// clears or reorders older conflicts stays silent.
		if (latest != null && DateTimeOffset.UtcNow - latest.At < TimeSpan.FromSeconds(10))
		{
			var profile = _sync.Profile(latest.ProfileId);
			var site = profile is null ? null : _catalog.FindSite(profile.SiteId)?.Name;
			// If the profile or its catalog site cannot be found, the balloon still shows, naming
			// "a site".
			Show(TrayText.ForSyncConflict(site ?? "a site", latest.RelativePath));
		}
		RefreshMenu();
	}

	private void SetState(TrayState state)
	{
		State = state;
		_animator?.Play(state);
	}

	private void ShowFrame(TrayState state, int frame)
	{
		if (_icon == null)
			return;
		if (!_icons.TryGetValue((state, frame), out var icon))
		{
			icon = TrayIcons.Load(state, frame);
			_icons[(state, frame)] = icon;
		}
		_icon.Icon = icon;
	}

	/// <summary>
	/// Re-derives the context menu's theme on every refresh: a dark renderer is assigned when the resolved
	/// theme is Dark and the menu is not already using one, so a menu built at <see cref="Start"/> follows a
	/// later switch in place. Light reverts to the manager's render mode and the system menu colours.
	/// </summary>
	private void ApplyMenuTheme()
	{
		var menu = _icon?.ContextMenuStrip;
		if (menu == null)
			return;

		var darkNow = ThemeManager.Effective == AppTheme.Dark;
		if (darkNow && menu.Renderer is not DarkMenuRenderer)
		{
			menu.Renderer = new DarkMenuRenderer();
			menu.BackColor = DarkMenuRenderer.Background;
			menu.ForeColor = DarkMenuRenderer.Text;
		}
		else if (!darkNow && menu.Renderer is DarkMenuRenderer)
		{
			// Resetting RenderMode replaces the dark renderer with the manager's renderer, so the
			// renderer check above sees Light next time.
			menu.RenderMode = Forms.ToolStripRenderMode.ManagerRenderMode;
			menu.BackColor = Drawing.SystemColors.Menu;
			menu.ForeColor = Drawing.SystemColors.MenuText;
		}
	}

	private static void OnUiThread(Action action)
	{
		// Without a WPF application or dispatcher, the action runs on the calling thread. Off the
		// UI thread it is queued asynchronously, so the caller never waits for it.
		var dispatcher = Wpf.Application.Current?.Dispatcher;
		if (dispatcher == null || dispatcher.CheckAccess())
			action();
		else
			dispatcher.BeginInvoke(action);
	}

	public void Dispose()
	{
		// Clocks and the animator stop before the icon is disposed, so no tick or frame touches a
		// disposed icon. ShowFrame also returns once _icon is null.
		_tick?.Stop();
		_pulseWatch?.Stop();
		_animator?.Stop();
		if (_icon != null)
		{
			_icon.Visible = false;
			_icon.Dispose();
			_icon = null;
		}
		// Cached frame icons are disposed only after the tray icon that may still display one of
		// them is gone.
		foreach (var icon in _icons.Values)
			icon.Dispose();
		_icons.Clear();
	}
}
