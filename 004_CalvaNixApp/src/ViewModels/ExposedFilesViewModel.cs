/*
 * Shows the files from an exposure scan report as tickable rows and runs the fixes on them. The
 * constructor and RecheckAsync go through Load, which turns a report into sorted rows. BlockAsync
 * writes a deny rule per Apache site, re-probes the files and keeps each write in _applied so
 * RollbackAsync can restore the saved .htaccess. DeleteAsync removes ticked files on the server
 * when PathsFor finds a local mirror, and RecheckAsync rescans each web root from its mirror.
 * IsBusy disables the server commands while one runs, and SaveReport writes the rows back into
 * _report and the run folder after each change.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using CalvaNix.App.Infrastructure;
using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;
using CalvaNix.Core.Settings;
using CalvaNix.Scanner.Check;
using CalvaNix.Scanner.Fix;
using CalvaNix.Scanner.Stage;
using CalvaNix.Transport;
using CalvaNix.Transport.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.ViewModels;

/// <summary>
/// The exposed-file list with the fixes that act on it: one button that puts every
/// backup file on an Apache site behind a deny, and one that removes the left-overs
/// from the server's copy.
/// </summary>
public sealed partial class ExposedFilesViewModel : ObservableObject
{
	private readonly ConnectionProfile _connection;
	private readonly string _runFolder;
	private readonly BackupCatalogStore _catalog;
	private readonly SettingsStore _settings;
	private readonly IConnectionFactory _connections;
	private readonly ExposedScanner _scanner;
	private readonly Func<HttpProbe> _probes;
	private readonly CalvaNix.App.Services.IDialogService _dialogs;
	private readonly ILogger _logger;
	/// <summary>
	/// Never changed in place: Load, DeleteAsync, RecheckAsync and SaveReport each assign a new
	/// record made with "with", and Headline reads the current one.
	/// </summary>
	private ExposedScanReport _report;

	/// <summary>
	/// Holds one write outcome per site id, but only for writes that added the rule. Entries leave
	/// the map only as each rollback succeeds, so one that fails keeps the rest for another try.
	/// </summary>
	private readonly Dictionary<Guid, BlockRuleOutcome> _applied = new();

	[ObservableProperty][NotifyPropertyChangedFor(nameof(Headline))]
	private string _status = string.Empty;

	/// <summary>
	/// Each change re-evaluates the four server commands, so their buttons are disabled while one
	/// runs. CopyNginx and OpenReport have no CanExecute and stay available.
	/// </summary>
	[ObservableProperty][NotifyCanExecuteChangedFor(nameof(BlockCommand), nameof(DeleteCommand), nameof(RecheckCommand), nameof(RollbackCommand))]
	private bool _isBusy;

	[ObservableProperty][NotifyCanExecuteChangedFor(nameof(RollbackCommand))]
	private bool _canRollback;

	public ObservableCollection<ExposedFileRowViewModel> Rows { get; } = new();

	public ExposedFilesViewModel(
		ConnectionProfile connection,
		string runFolder,
		ExposedScanReport report,
		BackupCatalogStore catalog,
		SettingsStore settings,
		IConnectionFactory connections,
		ExposedScanner scanner,
		Func<HttpProbe> probes,
		CalvaNix.App.Services.IDialogService dialogs,
		ILogger logger)
	{
		_connection = connection;
		_runFolder = runFolder;
		_report = report;
		_catalog = catalog;
		_settings = settings;
		_connections = connections;
		_scanner = scanner;
		_probes = probes;
		_dialogs = dialogs;
		_logger = logger;

		Load(report);
		// For example, a report with Reachable 3 and Found 10 shows "3 of 10 can be downloaded by
		// anyone".
		Status = report.Reachable == 0
			? "Nothing here is reachable from the internet."
			: $"{report.Reachable} of {report.Found} can be downloaded by anyone. Tick what to fix.";
	}

	public string Title => "Exposed files: " + _connection.Name;

	public string Headline =>
		$"{_connection.Name} · scanned {Formatting.LocalTime(_report.At)} · {_report.Reachable} reachable of {_report.Found} found";

	public bool HasRows => Rows.Count > 0;

	/// <summary>
	/// Builds a new list on each read. Callers keep one snapshot so that removing rows from Rows
	/// during a loop does not change what they iterate.
	/// </summary>
	public IReadOnlyList<ExposedFileRowViewModel> Checked => Rows.Where(r => r.IsChecked).ToList();

	/// <summary>
	/// Uses only the first ticked row's site name, or "the site" when nothing is ticked.
	/// </summary>
	public string NginxRule => NginxSnippet.For(Checked.Select(r => r.SiteName).FirstOrDefault() ?? "the site");

	private void Load(ExposedScanReport report)
	{
		_report = report;
		Rows.Clear();
		// Descending on a bool puts reachable files first. Within that, rows sort by site name
		// ignoring case, then by path with an ordinal compare.
		foreach (var file in report.Files
			.OrderByDescending(f => f.IsReachable)
			.ThenBy(f => f.SiteName, StringComparer.OrdinalIgnoreCase)
			.ThenBy(f => f.RelativePath, StringComparer.Ordinal))
		{
			Rows.Add(new ExposedFileRowViewModel(file));
		}
		// HasRows and Headline are computed properties, so their change notices are raised by hand
		// after the rows are rebuilt.
		OnPropertyChanged(nameof(HasRows));
		OnPropertyChanged(nameof(Headline));
	}

	private bool CanAct() => !IsBusy;

	[RelayCommand(CanExecute = nameof(CanAct))]
	private async Task BlockAsync()
	{
		// Groups the rows by site id, so each site gets one confirmation and one .htaccess write.
		var groups = Checked.GroupBy(r => r.File.SiteId).ToList();
		if (groups.Count == 0)
		{
			Status = "Tick at least one file first.";
			return;
		}

		IsBusy = true;
		try
		{
			foreach (var group in groups)
			{
				var site = _catalog.FindSite(group.Key);
				if (site is null)
				{
					Status = group.First().SiteName + ": not an Apache site with an .htaccess; use the nginx rule on the clipboard instead.";
					continue;
				}
				var files = group.Select(r => r.File).ToList();
				// The dialog lists at most 30 paths; 45 files show 30 plus "… and 15 more".
				// Declining skips only this site, and the loop moves on to the next one.
				if (!await _dialogs.ConfirmAsync(
					"Add the block rule to " + site.Name + "?",
					$"The rule denies backup, old, log, sql and env names in {site.WebRootPath}/.htaccess on {_connection.Name} ({_connection.Host}).",
					"Add block rule",
					"Saved first: the current .htaccess goes into this run's folder and into " +
					(_connection.Capabilities?.HomeDirectory is { } home ? home + "/bugout-retired/<date>/" : "the run folder") +
					".\nVerified after: the reachable files are fetched again and must come back 403, and the homepage must still answer as before; " +
					"otherwise Rollback puts the saved file back.\n\n" +
					string.Join('\n', files.Select(f => f.RelativePath).Take(30)) +
					(files.Count > 30 ? $"\n… and {files.Count - 30} more" : string.Empty)))
					continue;

				await ApplyBlockAsync(site, files);
			}
		}
		finally
		{
			IsBusy = false;
		}
	}

	private async Task ApplyBlockAsync(Site site, IReadOnlyList<ExposedFile> files)
	{
		// When no domain is found, the homepage is not probed and before and after both stay null.
		var domain = CalvaNix.Scanner.Find.UrlMapper.DomainFor(site.Name);
		try
		{
			using var probe = _probes();
			// The homepage status is read before the write so the verification can compare it with
			// the status read afterwards.
			var before = domain is null ? null : await BlockRuleVerifier.HomepageStatusAsync(probe, domain);

			Status = site.Name + ": saving the current .htaccess and writing the rule…";
			await using var fs = await _connections.OpenFileSystemAsync(_connection);
			var outcome = await BlockRuleWriter.ApplyAsync(
				fs, site.WebRootPath, site.Name, _runFolder, _connection.Capabilities?.HomeDirectory, DateOnly.FromDateTime(DateTime.Today));
			if (outcome.AlreadyPresent)
			{
				Status = site.Name + ": the rule was already in .htaccess.";
			}
			else
			{
				// Records only a rule that was newly written, so a later rollback never touches an
				// .htaccess that already had it.
				_applied[site.Id] = outcome;
				CanRollback = true;
				_logger.LogInformation("Block rule written to {Path} on {Connection}; saved copy {Local}",
					outcome.HtaccessPath, _connection.Name, outcome.LocalCopy);
			}

			Status = $"{site.Name}: re-checking {files.Count} file{(files.Count == 1 ? "" : "s")}…";
			// Only files that were reachable are probed again, so rechecks covers that subset.
			var reachable = files.Where(f => f.IsReachable).ToList();
			var rechecks = await BlockRuleVerifier.RecheckAsync(probe, reachable);
			var after = domain is null ? null : await BlockRuleVerifier.HomepageStatusAsync(probe, domain);
			var verification = new BlockRuleVerification(rechecks, before, after);

			foreach (var recheck in rechecks)
			{
				// Rows match by reference. Each update replaces File with a new record instead of
				// changing it, so only the original record objects match.
				var row = Rows.FirstOrDefault(r => ReferenceEquals(r.File, recheck.File));
				if (row is null) continue;
				row.File = row.File with
				{
					Verdict = recheck.Blocked ? ExposedVerdict.Blocked : ExposedVerdict.Reachable,
					HttpStatus = recheck.Status,
				};
				// Blocked files are unticked; files still reachable stay ticked for another
				// attempt.
				row.IsChecked = !recheck.Blocked;
			}

			SaveReport();
			// The failure text includes the homepage change only when the status differs, for
			// example "from 200 to 500", and then the count still reachable.
			Status = verification.Passed
				? $"{site.Name}: rule in place, {rechecks.Count} file{(rechecks.Count == 1 ? "" : "s")} now blocked, homepage answers {after?.ToString() ?? "as before"}."
				: $"{site.Name}: {(verification.HomepageUnchanged ? string.Empty : $"the homepage changed from {before} to {after}; ")}" +
				  $"{verification.StillReachable} still reachable. Rollback puts the saved .htaccess back.";
		}
		catch (Exception ex) when (ex is TransportException or IOException or UnauthorizedAccessException or HttpRequestException)
		{
			_logger.LogError(ex, "Block rule on {Site} failed", site.Name);
			// CanRollback can be true because of an earlier site's write, not this one.
			Status = site.Name + ": " + PlainError.Describe(ex) + (CanRollback ? " Rollback is available." : string.Empty);
		}
	}

	[RelayCommand(CanExecute = nameof(CanRollbackNow))]
	private async Task RollbackAsync()
	{
		// Names each site waiting for a rollback; a site id the catalog no longer knows shows as
		// "a site".
		if (!await _dialogs.ConfirmAsync(
			"Put the saved .htaccess back?",
			"The block rule is removed again on " + string.Join(", ",
				_applied.Keys.Select(id => _catalog.FindSite(id)?.Name ?? "a site")) + ".",
			"Rollback"))
			return;

		IsBusy = true;
		try
		{
			await using var fs = await _connections.OpenFileSystemAsync(_connection);
			// Iterates a copy because entries are removed from _applied inside the loop.
			foreach (var (siteId, outcome) in _applied.ToList())
			{
				await BlockRuleWriter.RollbackAsync(fs, outcome);
				_applied.Remove(siteId);
				_logger.LogInformation("Block rule rolled back on {Path}", outcome.HtaccessPath);
			}
			// Reached only when every entry was restored; an exception leaves the flag set and the
			// remaining entries in place.
			CanRollback = false;
			Status = "The saved .htaccess files are back. Re-check to see the current state.";
		}
		catch (Exception ex) when (ex is TransportException or IOException)
		{
			Status = "Rollback failed. " + PlainError.Describe(ex);
		}
		finally
		{
			IsBusy = false;
		}
	}

	private bool CanRollbackNow => CanRollback && !IsBusy;

	[RelayCommand(CanExecute = nameof(CanAct))]
	private async Task DeleteAsync()
	{
		// This snapshot lets the loop remove rows from Rows while it runs.
		var rows = Checked;
		if (rows.Count == 0)
		{
			Status = "Tick at least one file first.";
			return;
		}
		// The dialog lists at most 40 rows, each as site name and path.
		if (!await _dialogs.ConfirmAsync(
			$"Delete {rows.Count} file{(rows.Count == 1 ? "" : "s")} on {_connection.Name}?",
			"Each one is only deleted when this PC's mirror has a copy, so History can bring it back.",
			"Delete on the server",
			string.Join('\n', rows.Select(r => r.SiteName + ": " + r.Path).Take(40))
				+ (rows.Count > 40 ? $"\n… and {rows.Count - 40} more" : string.Empty),
			true))
			return;

		IsBusy = true;
		try
		{
			await using var fs = await _connections.OpenFileSystemAsync(_connection);
			int deleted = 0;
			foreach (var row in rows)
			{
				var (documentRoot, mirrorRoot) = PathsFor(row.File);
				// Rows without a document root or a mirror get a note and stay in the list.
				if (mirrorRoot is null || documentRoot is null)
				{
					row.Note = "no mirror for this site";
					continue;
				}
				var outcome = await LeftoverDeleter.DeleteAsync(fs, documentRoot, mirrorRoot, row.File.RelativePath);
				row.Note = outcome.Detail;
				// Only deleted rows leave the list; the others keep the deleter's detail as their
				// note.
				if (outcome.Deleted)
				{
					deleted++;
					Rows.Remove(row);
					_logger.LogInformation("Deleted exposed file {Path} on {Site} (copy kept in the backup)", row.Path, row.SiteName);
				}
			}
			// Rebuilds the report from the remaining rows, so deleted files drop out of the saved
			// copy.
			_report = _report with { Files = Rows.Select(r => r.File).ToList() };
			SaveReport();
			OnPropertyChanged(nameof(HasRows));
			OnPropertyChanged(nameof(Headline));
			// For example, "2 of 3 deleted" when one file was refused.
			Status = $"{deleted} of {rows.Count} deleted; the mirror and the snapshot keep their copies.";
		}
		catch (Exception ex) when (ex is TransportException or IOException)
		{
			Status = "Delete failed. " + PlainError.Describe(ex);
		}
		finally
		{
			IsBusy = false;
		}
	}

	[RelayCommand(CanExecute = nameof(CanAct))]
	private async Task RecheckAsync()
	{
		IsBusy = true;
		try
		{
			var files = new List<ExposedFile>();
			// One scan per web root (site id with site name, since a server's web roots share its
			// id), each from its own mirror; web roots without a mirror are not scanned and keep
			// their earlier files in the reloaded list.
			foreach (var (siteId, siteName) in _report.Files.Select(f => (f.SiteId, f.SiteName)).Distinct())
			{
				// The first file of each pair supplies the site name and the paths for the whole
				// web root.
				var existing = _report.Files.First(f => f.SiteId == siteId && f.SiteName == siteName);
				var mirrorRoot = PathsFor(existing).mirrorRoot;
				if (mirrorRoot is null)
				{
					files.AddRange(_report.Files.Where(f => f.SiteId == siteId && f.SiteName == siteName));
					continue;
				}
				Status = "Re-checking " + existing.SiteName + "…";
				var target = new ScanTarget(siteId, existing.SiteName, mirrorRoot,
					CalvaNix.Scanner.Find.UrlMapper.DomainFor(existing.SiteName));
				// The CheckOverHttp setting is read again for each web root, so it reflects the
				// current settings.
				files.AddRange(await _scanner.ScanAsync(target, _settings.Current.Scan.CheckOverHttp));
			}
			// Stamps the report with the current time; Load then rebuilds every row, so ticks and
			// notes are reset.
			Load(_report with { At = DateTimeOffset.UtcNow, Files = files });
			SaveReport();
			Status = _report.Reachable == 0 ? "Nothing is reachable now." : $"{_report.Reachable} still reachable.";
		}
		catch (Exception ex) when (ex is IOException or HttpRequestException)
		{
			Status = "Re-check failed. " + PlainError.Describe(ex);
		}
		finally
		{
			IsBusy = false;
		}
	}

	[RelayCommand]
	private void CopyNginx()
	{
		try
		{
			// Clipboard failures are caught as ExternalException and only reported in Status.
			Clipboard.SetText(NginxRule);
			Status = "nginx rule copied; paste it into the site's server block and reload nginx.";
		}
		catch (System.Runtime.InteropServices.ExternalException ex)
		{
			Status = "Could not reach the clipboard. " + PlainError.Describe(ex);
		}
	}

	[RelayCommand]
	private void OpenReport()
	{
		// Opens the run's text report with the shell's default program; nothing happens when the
		// file is absent.
		var path = Path.Combine(_runFolder, "exposed-files.txt");
		if (File.Exists(path))
			Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
	}

	/// <summary>
	/// Returns the server document root and the local mirror folder for a file's site. Without a
	/// backup root, both are null. A catalog site with no DocRootRelative gets its web root but no
	/// mirror. An empty DocRootRelative maps to the site-files folder itself, and "public/html"
	/// maps to that folder's public\html. A site unknown to the catalog falls back to "/var/www/"
	/// plus its name and the web-root staging folder.
	/// </summary>
	private (string? documentRoot, string? mirrorRoot) PathsFor(ExposedFile file)
	{
		var root = _settings.Current.BackupRoot;
		if (root is null) return (null, null);
		var staging = StagingLayout.StagingFor(root, _connection.Name);

		var site = _catalog.FindSite(file.SiteId);
		if (site is not null)
		{
			var rel = site.DocRootRelative;
			if (rel is null)
				return (site.WebRootPath, null);
			var local = StagingLayout.ToLocal(staging, StagingLayout.SiteFiles(site.Name));
			return (site.WebRootPath, rel.Length == 0
				? local
				: Path.Combine(local, rel.Replace('/', Path.DirectorySeparatorChar)));
		}
		return ("/var/www/" + file.SiteName,
			StagingLayout.ToLocal(staging, StagingLayout.WebRootFiles(file.SiteName)));
	}

	private void SaveReport()
	{
		try
		{
			// The in-memory report is refreshed before writing, so a write error, logged only as a
			// warning, still leaves _report matching the rows.
			_report = _report with { Files = Rows.Select(r => r.File).ToList() };
			ExposedScanStage.Save(_runFolder, _report);
		}
		catch (IOException ex)
		{
			_logger.LogWarning(ex, "Could not update the scan report in {Folder}", _runFolder);
		}
	}
}
