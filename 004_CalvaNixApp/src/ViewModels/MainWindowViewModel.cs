/*
 * Holds the view models for the main window: a tree of connection nodes that own shortcut nodes,
 * snapshot chips with calendar-relative captions, the status bar cells, and the insta sync badge
 * text. A connection node builds its shortcut children once in its constructor from the profile's
 * current shortcut list. Each child keeps a back reference to that node. Observable fields
 * generate change-notifying properties. Derived properties such as Subtitle and the badge caption
 * are re-announced through NotifyPropertyChangedFor when the field they depend on changes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CalvaNix.Core.Model;
using CalvaNix.Storage.Restic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalvaNix.App.ViewModels;

/// <summary>
/// A connection in the tree, with its shortcuts as child nodes.
/// </summary>
public sealed partial class ConnectionNodeViewModel : ObservableObject
{
    public ConnectionNodeViewModel(ConnectionProfile profile)
    {
        Profile = profile;
        // The collection is filled from the profile's shortcuts at construction. Each child gets
        // this node as its parent, so a shortcut can reach its connection's profile.
        Shortcuts = new ObservableCollection<ShortcutNodeViewModel>(
            profile.Shortcuts.Select(s => new ShortcutNodeViewModel(this, s)));
    }

    public ConnectionProfile Profile { get; }

    public string Name => Profile.Name;

    /// <summary>
    /// Any kind other than Sftp or Ftps shows as "FTP", including values this switch does not list.
    /// </summary>
    public string KindText => Profile.Kind switch
    {
        ConnectionKind.Sftp => "SFTP",
        ConnectionKind.Ftps => "FTPS",
        _ => "FTP",
    };

    /// <summary>
    /// True for exec-capable connections that don't use the domains layout.
    /// </summary>
    public bool IsServer => Profile.Capabilities is { Exec: true, HasDomainsLayout: false };

    /// <summary>
    /// Picks the second half by priority: the catalog summary if set, otherwise the site count,
    /// otherwise the host. For example, an SFTP profile with 3 shortcuts and no summary reads "SFTP
    /// · 3 sites".
    /// </summary>
    public string Subtitle => CatalogSummary is { } summary
        ? $"{KindText} · {summary}"
        : (Shortcuts.Count > 0
            ? $"{KindText} · {Shortcuts.Count} sites"
            : $"{KindText} · {Profile.Host}");

    public ObservableCollection<ShortcutNodeViewModel> Shortcuts { get; }

    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private NodeStatus _status;
    [ObservableProperty] private string _statusTooltip = "Never backed up";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Subtitle))]
    private string? _catalogSummary;
}

/// <summary>
/// A shortcut (remote site) under its connection node.
/// </summary>
public sealed partial class ShortcutNodeViewModel : ObservableObject
{
    public ShortcutNodeViewModel(ConnectionNodeViewModel parent, RemoteShortcut shortcut)
    {
        Parent = parent;
        Shortcut = shortcut;
    }

    public ConnectionNodeViewModel Parent { get; }
    public RemoteShortcut Shortcut { get; }
    public string Name => Shortcut.Name;
    public string Path => Shortcut.Path;

    [ObservableProperty] private NodeStatus _status;
    [ObservableProperty] private string _statusTooltip = "Never backed up";
    [ObservableProperty] private Site? _site;

    /// <summary>Per-site insta sync state.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSyncBadge), nameof(SyncBadgeText))]
    private SiteSyncState _syncState;

    /// <summary>
    /// The badge is hidden only in the Off state.
    /// </summary>
    public bool HasSyncBadge => SyncState != SiteSyncState.Off;
    public string SyncBadgeText => SyncBadge.TextFor(SyncState);

    /// <summary>Tooltip for the SYNC badge — the state and what it syncs.</summary>
    [ObservableProperty] private string? _syncTooltip;
}

/// <summary>Caption and tooltip text of the insta sync badge.</summary>
public static class SyncBadge
{
    /// <summary>
    /// States not listed here fall back to their enum name in upper case.
    /// </summary>
    public static string TextFor(SiteSyncState state) => state switch
    {
        SiteSyncState.Off => "OFF",
        SiteSyncState.InSync => "ON",
        SiteSyncState.Pending => "PENDING",
        SiteSyncState.Pushing => "PUSHING",
        SiteSyncState.Paused => "PAUSED",
        SiteSyncState.Conflict => "CONFLICT",
        SiteSyncState.Error => "ERROR",
        _ => state.ToString().ToUpperInvariant(),
    };

    public static string TooltipFor(SiteSyncState state, string? error, SyncProfile? profile)
    {
        // The second line shows the local folder and remote path, and stays empty when there is no
        // profile. It is appended to every message except Off without a profile. Error shows the
        // given message, or "error" when it is null.
        var target = profile is null ? "" : $"\n{profile.LocalFolder} → {profile.RemotePath}";
        return state switch
        {
            SiteSyncState.Off => profile is null ? "Insta sync is not set up for this site"
                                                 : "Insta sync is off" + target,
            SiteSyncState.InSync => "Insta sync is on: in sync" + target,
            SiteSyncState.Pending => "Insta sync: changes waiting for the quiet period" + target,
            SiteSyncState.Pushing => "Insta sync: pushing" + target,
            SiteSyncState.Paused => "Insta sync is paused" + target,
            SiteSyncState.Conflict => "Insta sync: a file changed on the server needs an answer (Insta sync tab)" + target,
            SiteSyncState.Error => $"Insta sync stopped: {error ?? "error"}" + target,
            _ => state.ToString(),
        };
    }
}

public sealed partial class SnapshotChipViewModel : ObservableObject
{
    public SnapshotChipViewModel(ResticSnapshot snapshot, DateTimeOffset? now = null)
    {
        Snapshot = snapshot;
        var files = snapshot.Summary?.TotalFilesProcessed;
        // Snapshot must already be set, because IsSyncUndo and IsPartial read it. Undo chips show
        // the local time and the file count. For example, 1 file gives "Undo 14:05 (1 file)" and
        // 1200 files gives "(1,200 files)", grouped per the current culture. Other chips use
        // LabelFor, with now defaulting to the current time.
        Label = IsSyncUndo
            ? "Undo " + snapshot.Time.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture)
              + (files is null ? "" : $" ({files:N0} file{(files == 1 ? "" : "s")})")
            : LabelFor(snapshot.Time, now ?? DateTimeOffset.Now) + (IsPartial ? " (one site)" : "");
        Tooltip = $"Snapshot {snapshot.ShortId} · {snapshot.Time.ToLocalTime():f}"
                  + (files is null ? "" : $" · {files:N0} files")
                  + (IsPartial ? " · one-site run" : "")
                  + (IsSyncUndo ? " · the server versions Insta sync replaced in this batch" : "");
    }

    public ResticSnapshot Snapshot { get; }
    public string Id => Snapshot.Id;

    /// <summary>The chip caption — "Today 11:55" / "Yesterday 09:14" / "May 28 09:14".</summary>
    public string Label { get; internal set; }

    public string Tooltip { get; }
    /// <summary>
    /// Depends only on the snapshot carrying the "partial" tag.
    /// </summary>
    public bool IsPartial => Snapshot.HasTag("partial");

    /// <summary>A snapshot holding the server versions an insta-sync batch replaced; captioned "Undo".</summary>
    public bool IsSyncUndo => Snapshot.Tags?.Any(t => t.StartsWith("sync:", StringComparison.Ordinal)) == true;

    public static string LabelFor(DateTimeOffset time, DateTimeOffset now)
    {
        var local = time.ToLocalTime();
        var nowLocal = now.ToLocalTime();
        // Counts whole calendar days in local time, not elapsed hours. A snapshot at 23:50 seen at
        // 00:10 the next day gives 1, so it reads "Yesterday 23:50". Two to six days show the
        // weekday abbreviation. Seven or more, or a negative count for a future time, show month
        // and day, with the year added when it differs from now.
        var days = (nowLocal.Date - local.Date).Days;
        // The invariant culture keeps the clock at 24-hour HH:mm, while the date parts follow the
        // current culture.
        var clock = local.ToString("HH:mm", CultureInfo.InvariantCulture);
        var datePart = days switch
        {
            0 => "Today",
            1 => "Yesterday",
            > 1 and < 7 => local.ToString("ddd", CultureInfo.CurrentCulture),
            _ => local.Year == nowLocal.Year
                ? local.ToString("MMM d", CultureInfo.CurrentCulture)
                : local.ToString("MMM d, yyyy", CultureInfo.CurrentCulture),
        };
        return datePart + " " + clock;
    }

    [ObservableProperty] private bool _isSelected;
}

/// <summary>
/// The status bar's cells: connection, backups, local and offsite repositories, and license.
/// </summary>
public sealed partial class StatusBarViewModel : ObservableObject
{
    /// <summary>
    /// These defaults show until real connection, backup, repository and license data is assigned.
    /// </summary>
    [ObservableProperty] private string _connectionText = "Not connected";
    [ObservableProperty] private string _backupText = "No backups yet";
    [ObservableProperty] private string _localRepoText = "Local: not set up";
    [ObservableProperty] private string _offsiteText = "Offsite: not set up";
    [ObservableProperty] private string? _licenseText;
}

/// <summary>Carrier from a sync dialog to its caller: the saved profile, plus whether the dialog asked
/// to remove it.</summary>
public sealed record SyncProfileEdit(SyncProfile? Profile, bool Remove);
