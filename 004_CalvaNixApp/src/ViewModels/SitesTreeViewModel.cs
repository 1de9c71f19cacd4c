/*
 * Builds and maintains the account tree: one node per stored connection profile, with shortcut
 * children, plus status cues, sync badges and catalog summaries taken from the backup catalog and
 * the sync service. A change in the profile store rebuilds the whole tree through Reload. Catalog
 * and sync events only re-run RefreshStatuses, which writes onto the existing nodes, and every
 * handler is routed through OnUiThread first. Node-targeted commands use an explicit node argument
 * or fall back to the current selection, then hand off to the backup, dialog, sync, licence and
 * maintenance services. Destructive steps ask for confirmation before the maintenance service
 * forgets snapshots.
 */
using System.Collections.ObjectModel;
using CalvaNix.App.Services;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.Repo;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.ViewModels;

/// <summary>
/// The site tree: hosting accounts, the shortcuts each one lists with a remembered chosen site
/// under it, and the connect, discover and back-up actions that belong to the account.
///
/// Colour cues are computed here. They ride on <see cref="ConnectionNodeViewModel.Status"/>,
/// <see cref="ConnectionNodeViewModel.StatusTooltip"/>,
/// <see cref="ShortcutNodeViewModel.Status"/> and their tooltips, so a status refresh updates
/// the existing node instances instead of rebuilding the tree.
/// </summary>
public sealed partial class SitesTreeViewModel : ObservableObject
{
    private readonly ProfileStore _profiles;
    private readonly BackupCatalogStore _catalog;
    private readonly IBackupService _backups;
    private readonly ISyncService _sync;
    private readonly IDialogService _dialogs;
    private readonly RepositoryMaintenance _maintenance;
    /// <summary>
    /// Optional; when it is absent, AdoptAsync returns the profile unchanged.
    /// </summary>
    private readonly ConnectionAdoption? _adoption;
    private readonly ILicenseService _license;
    private readonly ILogger<SitesTreeViewModel> _logger;

    public SitesTreeViewModel(
        ProfileStore profiles, BackupCatalogStore catalog, IBackupService backups, ISyncService sync,
        IDialogService dialogs, RepositoryMaintenance maintenance, ILicenseService license,
        ILogger<SitesTreeViewModel> logger, ConnectionAdoption? adoption = null)
    {
        _license = license;
        _adoption = adoption;
        _maintenance = maintenance;
        _profiles = profiles;
        _catalog = catalog;
        _backups = backups;
        _sync = sync;
        _dialogs = dialogs;
        _logger = logger;
        // Profile changes can add, remove or rename connections, and the list is sorted by name,
        // so they rebuild the nodes. Catalog and sync events only change cues, so they refresh the
        // nodes in place.
        _profiles.Changed += (_, _) => OnUiThread(Reload);
        _catalog.Changed += (_, _) => OnUiThread(RefreshStatuses);
        _sync.StateChanged += (_, _) => OnUiThread(RefreshStatuses);
        _sync.ProfilesChanged += (_, _) => OnUiThread(RefreshStatuses);
        // Builds the tree once at construction, before any store or sync event has fired.
        Reload();
    }

    public ObservableCollection<ConnectionNodeViewModel> Connections { get; } = new();

    /// <summary>
    /// Can hold a connection node, a shortcut node or anything else the view binds;
    /// SelectedConnection turns it into the account it belongs to.
    /// </summary>
    [ObservableProperty] private object? _selectedNode;

    /// <summary>
    /// Raised when a site should be opened: a connection is opened without a folder, a shortcut
    /// opens its own path.
    /// </summary>
    public event EventHandler<ConnectRequest>? ConnectRequested;

    /// <summary>
    /// Changes to Connections do not raise this property's notification, so Reload raises it
    /// explicitly.
    /// </summary>
    public bool IsEmpty => Connections.Count == 0;

    /// <summary>
    /// A selected shortcut resolves to its parent connection, so account-level commands still work
    /// while a shortcut is selected; any other selection gives null.
    /// </summary>
    public ConnectionNodeViewModel? SelectedConnection => SelectedNode switch
    {
        ConnectionNodeViewModel c => c,
        ShortcutNodeViewModel f => f.Parent,
        _ => null
    };

    [RelayCommand]
    public void Reload()
    {
        // Expansion is remembered by profile Id because the node instances are thrown away and
        // recreated below.
        var expanded = Connections.Where(c => c.IsExpanded).Select(c => c.Profile.Id).ToHashSet();
        Connections.Clear();
        foreach (var p in _profiles.All.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            // A node opens expanded if it was expanded before or has at least one shortcut. For
            // example, a new profile with two shortcuts opens expanded, and one with none stays
            // collapsed.
            Connections.Add(new ConnectionNodeViewModel(p)
            {
                IsExpanded = expanded.Contains(p.Id) || p.Shortcuts.Count > 0
            });
        }
        // Freshly created nodes carry no cues yet, so they are filled in straight after the
        // rebuild.
        RefreshStatuses();
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// Recompute the cue that sits over every node, from the remembered per-site status and
    /// the connection's server entry in the catalog.
    /// </summary>
    public void RefreshStatuses()
    {
        // One timestamp is used for every verdict, so all nodes are judged against the same
        // moment.
        var now = DateTimeOffset.UtcNow;
        foreach (var c in Connections)
        {
            var sites = _catalog.SitesFor(c.Profile.Id);
            var server = _catalog.ServerFor(c.Profile.Id);
            foreach (var shortcut in c.Shortcuts)
            {
                // A shortcut is linked to a catalog site by case-insensitive name. The first match
                // wins, and with no match Site becomes null.
                var found = sites.FirstOrDefault(s => string.Equals(s.Name, shortcut.Name, StringComparison.OrdinalIgnoreCase));
                shortcut.Site = found;
                (shortcut.Status, shortcut.StatusTooltip) = found is null || found.Enabled || !found.LeftOutByLicence
                    ? NodeStatusRules.For(found?.LastOutcome, now)
                    : (NodeStatus.Warn,
                        "Not covered by the licence: this website stays switched off until a key with room is entered or another website is unticked.");
                // Without a catalog entry, the sync badge shows Off and has no tooltip.
                shortcut.SyncState = found is null ? SiteSyncState.Off : _sync.StateFor(found.Id);
                shortcut.SyncTooltip = found is null ? null
                    : SyncBadge.TooltipFor(shortcut.SyncState, _sync.ErrorFor(found.Id), _sync.ProfileForSite(found.Id));
            }
            // The connection cue combines every catalog site of the account, including sites
            // without a shortcut, plus the server entry when there is one.
            var verdicts = sites.Select(s => NodeStatusRules.For(s.LastOutcome, now)).ToList();
            if (server is not null) verdicts.Add(NodeStatusRules.For(server.LastOutcome, now));
            (c.Status, c.StatusTooltip) = NodeStatusRules.Aggregate(verdicts);
            // A server entry takes precedence over the site summary. Otherwise, for example, 3
            // sites with 2 enabled and 5 enabled databases in total give "2 of 3 sites, 5
            // databases". Databases are counted across all sites, enabled or not, and with no
            // sites the summary is null.
            c.CatalogSummary = server is not null
                ? "server"
                : sites.Count > 0
                    ? $"{sites.Count(s => s.Enabled)} of {sites.Count} sites, {sites.Sum(s => s.Databases.Count(d => d.Enabled))} databases"
                    : null;
        }
    }

    [RelayCommand]
    private void Connect(object? node)
    {
        // An explicit node argument wins over the selection; any other node type does nothing.
        switch (node ?? SelectedNode)
        {
            case ConnectionNodeViewModel c: ConnectRequested?.Invoke(this, new ConnectRequest(c.Profile)); break;
            case ShortcutNodeViewModel f: ConnectRequested?.Invoke(this, new ConnectRequest(f.Parent.Profile, f.Path)); break;
        }
    }

    [RelayCommand]
    private async Task DiscoverAsync(object? node)
    {
        // Discovery works per account, so a shortcut argument resolves to its parent, and without
        // an argument the selection decides.
        var connection = (node as ConnectionNodeViewModel) ?? (node as ShortcutNodeViewModel)?.Parent ?? SelectedConnection;
        if (connection is not null)
        {
            await _backups.DiscoverAsync(connection.Profile);
        }
    }

    [RelayCommand]
    private async Task BackUpAsync(object? node)
    {
        switch (node ?? SelectedNode)
        {
            // The shortcut's own site, matched in the catalog by name. Without a catalog entry
            // the back-up runs for the connection with no site given.
            case ShortcutNodeViewModel f when f.Site is not null:
                await _backups.BackUpAsync(f.Parent.Profile, f.Site);
                break;
            case ShortcutNodeViewModel f:
                await _backups.BackUpAsync(f.Parent.Profile, null);
                break;
            // A connection node backs up at account level with no site given; other node types do
            // nothing.
            case ConnectionNodeViewModel c: await _backups.BackUpAsync(c.Profile, null); break;
        }
    }

    [RelayCommand]
    private async Task AddConnectionAsync()
    {
        // Passing null opens the dialog for a new connection; a null result means the dialog was
        // cancelled.
        var profile = await _dialogs.EditConnectionAsync(null);
        if (profile is not null)
        {
            // Adoption runs before the profile is stored, so the store receives whatever the
            // adoption returns.
            profile = await AdoptAsync(profile);
            _profiles.Upsert(profile);
            _logger.LogInformation("Added connection {Name}", profile.Name);
        }
    }

    /// <summary>
    /// A shortcut by hand, for an address the agent does not list: for example a second website
    /// of the same account.
    /// </summary>
    [RelayCommand]
    private async Task AddSiteAsync()
    {
        var connection = SelectedConnection;
        if (connection is null)
        {
            // The fallback to adding an account applies only when there are no connections; with
            // connections but no selection, the user gets an error instead.
            if (Connections.Count == 0)
            {
                // A brand-new install has no account at all, so the button that reads "Add
                // website" must start at account level instead of refusing with instructions.
                await AddConnectionAsync();
                return;
            }
            await _dialogs.ShowErrorAsync("Add a site", "Select the hosting account in the tree first, then add the site under it.");
            return;
        }
        var site = await _dialogs.AddSiteAsync(connection.Profile);
        if (site is null)
        {
            return;
        }
        // The licence can hand back an adjusted site together with a reason it was left out. The
        // site is stored either way, and the reason is shown afterwards.
        site = _license.Admit(site, out var leftOut);
        _catalog.UpsertSite(site);
        if (leftOut is not null)
        {
            await _dialogs.ShowErrorAsync("Added, but not backed up yet", leftOut);
        }
        // A shortcut is appended only if none already has the same name, compared
        // case-insensitively as in RefreshStatuses, so adding the same site twice does not
        // duplicate the shortcut.
        var shortcuts = connection.Profile.Shortcuts.Any(s => string.Equals(s.Name, site.Name, StringComparison.OrdinalIgnoreCase))
            ? connection.Profile.Shortcuts
            : connection.Profile.Shortcuts.Append(new RemoteShortcut(site.Name, site.RootPath)).ToList();
        // The record copy replaces only the Shortcuts list before the profile is written back.
        _profiles.Upsert(connection.Profile with { Shortcuts = shortcuts });
        _logger.LogInformation("Added site {Site} by hand on {Connection}", site.Name, connection.Name);
    }

    [RelayCommand]
    private async Task EditConnectionAsync(object? node)
    {
        if (node is not ConnectionNodeViewModel c)
        {
            // SelectedConnection can still be null here; the next line returns in that case.
            c = SelectedConnection!;
            if (c is null) return;
        }
        var updated = await _dialogs.EditConnectionAsync(c.Profile);
        if (updated is not null)
        {
            // The store receives the edited profile only when the dialog returns one.
            _profiles.Upsert(updated);
        }
    }

    [RelayCommand]
    private async Task RemoveConnectionAsync(object? node)
    {
        if (node is not ConnectionNodeViewModel connection)
        {
            connection = SelectedConnection!;
            if (connection is null) return;
        }
        if (!await _dialogs.ConfirmAsync("Remove connection", $"Remove '{connection.Name}', its saved password and its backup list? Nothing on the server is touched.", "Remove", null, false))
        {
            return;
        }
        // Two different questions, asked in order: whether to remove the connection, and whether
        // to forget its backups as well. Cancel on the second one keeps the backups.
        var forgetBackups = await _dialogs.ConfirmAsync(
            "Forget its backups too?",
            $"The backups of '{connection.Name}' stay in the repository and in the second copy, where the recovery sheet's commands can still reach them. Forget backups removes them from both; the space comes back with the next prune.",
            confirmText: "Forget backups",
            detail: "Cancel keeps them.",
            destructive: true);
        // The profile and its catalog entries are removed whatever the answer to the second
        // question was.
        _profiles.Remove(connection.Profile.Id);
        _catalog.RemoveConnection(connection.Profile.Id);
        _logger.LogInformation("Removed connection {Name}", connection.Name);
        // Snapshots are forgotten only after the connection is gone. If forgetting fails, the
        // error is shown, but the removal is not undone.
        if (forgetBackups)
        {
            try
            {
                var forgotten = await _maintenance.ForgetConnectionAsync(connection.Profile.Id, CancellationToken.None);
                _logger.LogInformation("Forgot {Count} snapshot(s) of {Name}", forgotten, connection.Name);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                await _dialogs.ShowErrorAsync(
                    "Forget backups",
                    ex,
                    $"The backups of {connection.Name} could not be forgotten.");
            }
        }
    }

    /// <summary>
    /// Take ownership of an imported connection's existing backups at import time.
    /// </summary>
    private async Task<ConnectionProfile> AdoptAsync(ConnectionProfile profile)
    {
        // Without an adoption service, the profile passes through unchanged.
        return _adoption is null ? profile : await _adoption.AdoptAsync(profile, CancellationToken.None);
    }

    /// <summary>
    /// Connections removed from the app leave their backups behind. This finds them and removes
    /// them, from the repository and from the second copy.
    /// </summary>
    [RelayCommand]
    private async Task ForgetRemovedAccountsAsync()
    {
        IReadOnlyList<OrphanedConnection> orphans;
        try
        {
            // Orphans are judged against the Ids of the profiles currently stored, so every
            // account removed earlier counts as an orphan.
            orphans = await _maintenance.FindOrphanedAsync(
                _profiles.All.Select(p => p.Id).ToHashSet(), CancellationToken.None);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            await _dialogs.ShowErrorAsync("Backups of removed accounts", ex, "The backups could not be read.");
            return;
        }
        if (orphans.Count == 0)
        {
            // This only informs the user; the confirm result is ignored.
            await _dialogs.ConfirmAsync(
                "Backups of removed accounts",
                "Every backup in the repository belongs to an account in the list. Nothing to remove.",
                "OK", null, false);
            return;
        }
        // Total snapshots across all orphans, used for the plural-aware message. For example, 1
        // snapshot of 2 accounts reads "1 snapshot of 2 accounts".
        var total = orphans.Sum(o => o.Snapshots);
        if (!await _dialogs.ConfirmAsync(
                "Remove the backups of removed accounts?",
                $"{total} snapshot{(total == 1 ? string.Empty : "s")} of {orphans.Count} account" +
                $"{(orphans.Count == 1 ? string.Empty : "s")} no longer in the list sit in the repository and in the second copy. " +
                "Remove them from both? The space comes back with the next prune.",
                confirmText: "Remove backups",
                detail: string.Join('\n', orphans.Select(o => $"{o.Name}: {o.Snapshots} snapshot{(o.Snapshots == 1 ? string.Empty : "s")}")) +
                    "\n\nCancel keeps them; the recovery sheet's commands can still reach them.",
                destructive: true))
        {
            return;
        }
        try
        {
            // Only the orphans the user confirmed are passed on, and the returned count is what
            // gets logged and shown.
            var forgotten = await _maintenance.ForgetOrphanedAsync(orphans.Select(o => o.Id), CancellationToken.None);
            _logger.LogInformation("Forgot {Count} snapshot(s) of {Accounts} removed account(s)", forgotten, orphans.Count);
            await _dialogs.ConfirmAsync(
                "Backups removed",
                $"{forgotten} snapshot{(forgotten == 1 ? string.Empty : "s")} forgotten. The space comes back with the next prune.",
                "OK", null, false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            await _dialogs.ShowErrorAsync("Remove backups", ex, "The backups could not be forgotten.");
        }
    }

    [RelayCommand]
    private async Task ShowCapabilitiesAsync(object? node)
    {
        // Only a connection argument is used directly. Anything else falls back to the selection,
        // where a selected shortcut maps to its parent.
        var connection = (node as ConnectionNodeViewModel) ?? SelectedConnection;
        if (connection is not null)
        {
            await _dialogs.ShowProbeReportAsync(connection.Profile);
        }
    }

    [RelayCommand]
    private async Task ImportSshConfigAsync()
    {
        var imported = await _dialogs.ImportSshConfigAsync();
        // Each imported profile is adopted and stored in turn. An empty import stores nothing and
        // logs nothing.
        foreach (var p in imported)
        {
            _profiles.Upsert(await AdoptAsync(p));
        }
        if (imported.Count > 0)
        {
            _logger.LogInformation("Imported {Count} connection(s) from ssh_config", imported.Count);
        }
    }

    /// <summary>
    /// The sync profile of the selected website.
    /// </summary>
    [RelayCommand]
    private async Task SyncSettingsAsync(object? node)
    {
        // Sync profiles belong to shortcuts only, so a connection or an empty selection returns
        // silently.
        var shortcut = node as ShortcutNodeViewModel ?? SelectedNode as ShortcutNodeViewModel;
        if (shortcut is null)
        {
            return;
        }
        // The sync profile is attached to the catalog site, so a shortcut without a matched site
        // cannot carry one.
        if (shortcut.Site is null)
        {
            await _dialogs.ShowErrorAsync("Insta sync", $"Run Discover sites and databases on {shortcut.Parent.Name} first, so {shortcut.Name} has a catalog entry to attach the sync profile to.");
            return;
        }
        await _sync.EditProfileAsync(shortcut.Parent.Profile, shortcut.Site);
    }

    private static void OnUiThread(Action action)
    {
        // With no current WPF application there is no dispatcher, and the action runs inline.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            // BeginInvoke queues the action on the dispatcher thread and returns without waiting
            // for it to run.
            dispatcher.BeginInvoke(action);
        }
    }
}
