/*
 * Copies the store's current settings into observable fields when it is built, lets the panels
 * edit those fields, and rebuilds an AppSettings from them in Apply. The Section value drives the
 * Show flags, so only the matching panel reports itself visible. Schedule connections become
 * checkbox rows, and ScheduleFromRows turns them back into a ScheduleSettings. Apply layers the
 * edited values onto the settings it is given using record `with` copies, so members no panel
 * edits carry through unchanged, and then calls Normalized on the result.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CalvaNix.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalvaNix.App.ViewModels;

/// <summary>The Settings screen, one panel per section. Works on a copy of the
/// settings - nothing touches the file until Save applies the copy back.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Each change of Section raises change notifications for all six Show flags, so every bound
    /// panel re-reads its visibility. A flag left out of this list would keep its old value on
    /// screen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowGeneral), nameof(ShowBackups), nameof(ShowSecondCopy), nameof(ShowNightly), nameof(ShowBackground), nameof(ShowAdvanced))]
    private SettingsSection _section;

    // ----- General -----
    [ObservableProperty] private AppTheme _theme;
    /// <summary>
    /// Optional paths are held as empty strings for the text boxes. Apply turns blank or
    /// whitespace-only text back into null and trims anything else.
    /// </summary>
    [ObservableProperty] private string _externalEditorPath = string.Empty;
    [ObservableProperty] private string _defaultLocalPath = string.Empty;
    [ObservableProperty] private bool _confirmDelete;
    [ObservableProperty] private bool _confirmOverwrite;
    [ObservableProperty] private bool _showHiddenFiles;
    /// <summary>
    /// Lists every AppTheme value in enum order for the theme picker.
    /// </summary>
    public static IReadOnlyList<AppTheme> Themes { get; } = Enum.GetValues<AppTheme>();

    // ----- Advanced -----
    [ObservableProperty] private int _maxConnectionsPerHost;
    [ObservableProperty] private string _backupRoot = string.Empty;
    [ObservableProperty] private int _siteParallelism;
    [ObservableProperty] private string _offsiteFolder = string.Empty;
    [ObservableProperty] private int _offsitePackSizeMiB;
    [ObservableProperty] private int _keepDaily;
    [ObservableProperty] private int _keepWeekly;
    [ObservableProperty] private int _keepMonthly;
    [ObservableProperty] private int _keepYearly;
    [ObservableProperty] private bool _requirePassphraseForRestore;
    /// <summary>
    /// Enumerable.Range(1, n) yields n values starting at 1, so a cap of 8 offers 1 through 8. The
    /// parallelism list is built the same way.
    /// </summary>
    public static IReadOnlyList<int> ConnectionCaps { get; } = Enumerable.Range(1, AppSettings.HardMaxConnectionsPerHost).ToList();
    public static IReadOnlyList<int> ParallelismOptions { get; } = Enumerable.Range(1, AppSettings.MaxSiteParallelism).ToList();

    // ----- Background -----
    [ObservableProperty] private bool _scheduleEnabled;
    /// <summary>
    /// Editing the time also raises a change notification for ScheduleProblem, so the hint updates
    /// as the user types. The constructor overwrites the "02:00" start value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleProblem))]
    private string _scheduleAt = "02:00";
    [ObservableProperty] private bool _catchUp;
    [ObservableProperty] private bool _closeToTray;
    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private bool _toasts;
    [ObservableProperty] private bool _checkForUpdates;

    /// <summary>The connections the schedule runs - every one checked when
    /// the schedule has never named any.</summary>
    public ObservableCollection<ScheduleConnectionViewModel> ScheduleConnections { get; } = new();

    /// <summary>
    /// Set once in the constructor and never raises a change notification. A null argument shows
    /// the fallback text.
    /// </summary>
    public string ScheduleStatus { get; }

    // ----- Scan -----
    [ObservableProperty] private bool _scanEnabled;
    [ObservableProperty] private bool _scanCheckOverHttp;
    [ObservableProperty] private int _scanHttpTimeoutSeconds;

    /// <param name="connectionNames">The connections in the store, for the
    /// schedule's connection checkboxes - empty when only the schedule
    /// sections are wanted.</param>
    public SettingsViewModel(
        SettingsStore settings,
        IReadOnlyList<string>? connectionNames = null,
        string? scheduleStatus = null)
    {
        var s = settings.Current;
        _scheduleEnabled = s.Schedule.Enabled;
        // Formatted with "HH:mm" in the invariant culture so it matches the exact parse in
        // ScheduleProblem and ScheduleFromRows. For example, 2:05 AM becomes "02:05".
        _scheduleAt = s.Schedule.At.ToString("HH:mm", CultureInfo.InvariantCulture);
        _catchUp = s.Schedule.CatchUp;
        _closeToTray = s.Tray.CloseToTray;
        _startWithWindows = s.Tray.StartWithWindows;
        _toasts = s.Tray.Toasts;
        _checkForUpdates = s.Updates.Check;
        _scanEnabled = s.Scan.Enabled;
        _scanCheckOverHttp = s.Scan.CheckOverHttp;
        _scanHttpTimeoutSeconds = s.Scan.HttpTimeoutSeconds;
        ScheduleStatus = scheduleStatus ?? "Not registered yet.";
        // A null name list produces no rows. A row starts checked when the stored list is empty,
        // meaning every connection, or when the list names it ignoring case, so a stored "Prod"
        // checks the row "prod".
        foreach (var name in connectionNames ?? [])
        {
            ScheduleConnections.Add(new ScheduleConnectionViewModel(
                name,
                s.Schedule.Connections.Count == 0
                || s.Schedule.Connections.Contains(name, StringComparer.OrdinalIgnoreCase)));
        }
        // Null paths become empty strings here. Apply maps them back to null on the way out.
        _theme = s.Theme;
        _externalEditorPath = s.ExternalEditorPath ?? string.Empty;
        _defaultLocalPath = s.DefaultLocalPath ?? string.Empty;
        _confirmDelete = s.ConfirmDelete;
        _confirmOverwrite = s.ConfirmOverwrite;
        _showHiddenFiles = s.ShowHiddenFiles;
        _maxConnectionsPerHost = s.MaxConnectionsPerHost;
        _backupRoot = s.BackupRoot ?? string.Empty;
        _siteParallelism = s.SiteParallelism;
        _offsiteFolder = s.OffsiteFolder ?? string.Empty;
        _offsitePackSizeMiB = s.OffsitePackSizeMiB;
        _keepDaily = s.Retention.KeepDaily;
        _keepWeekly = s.Retention.KeepWeekly;
        _keepMonthly = s.Retention.KeepMonthly;
        _keepYearly = s.Retention.KeepYearly;
        _requirePassphraseForRestore = s.RequirePassphraseForRestore;
    }

    public bool ShowGeneral => Section == SettingsSection.General;
    public bool ShowBackups => Section == SettingsSection.Backups;
    public bool ShowSecondCopy => Section == SettingsSection.SecondCopy;
    public bool ShowNightly => Section == SettingsSection.Nightly;
    public bool ShowBackground => Section == SettingsSection.Background;
    public bool ShowAdvanced => Section == SettingsSection.Advanced;
    /// <summary>
    /// Computed from the current row count on each read.
    /// </summary>
    public bool HasNoConnections => ScheduleConnections.Count == 0;

    /// <summary>Why the time box won't take – surfaced the moment it's blank
    /// or unreadable, rather than as a dead Save.</summary>
    public string? ScheduleProblem => TimeOnly.TryParseExact(
        ScheduleAt.Trim(), "HH:mm",
        CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
        ? null
        : "Use a 24-hour time such as 02:00.";

    /// <summary>The schedule as the rows say it – ticking every connection
    /// writes "every connection" back (an empty list), so a store that later
    /// grows a connection keeps running it.</summary>
    public ScheduleSettings ScheduleFromRows()
    {
        // Trims first, so " 02:00 " parses. Unreadable text falls back to
        // ScheduleSettings.DefaultAt instead of failing, so the schedule still builds while
        // ScheduleProblem shows its message.
        var at = TimeOnly.TryParseExact(
            ScheduleAt.Trim(), "HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : ScheduleSettings.DefaultAt;
        // Names are taken in row order, from rows checked at the moment of the call.
        var picked = ScheduleConnections.Where(c => c.IsChecked)
            .Select(c => c.Name)
            .ToList();
        // Enabled holds only when the box is ticked and at least one row is checked, or when there
        // are no rows at all. Unchecking every row therefore saves the schedule as off. When the
        // checked count equals the row count, the list is stored empty. With 3 rows all checked it
        // becomes [], with 2 of 3 checked it holds those two names, and with 0 rows it is also [].
        return new ScheduleSettings
        {
            Enabled = ScheduleEnabled && (picked.Count > 0 || ScheduleConnections.Count == 0),
            At = at,
            Connections = picked.Count == ScheduleConnections.Count ? [] : picked,
            CatchUp = CatchUp,
        };
    }

    /// <summary>The panel values laid over <paramref name="current"/>.</summary>
    public AppSettings Apply(AppSettings current) => (current with
    {
        Theme = Theme,
        ExternalEditorPath = string.IsNullOrWhiteSpace(ExternalEditorPath) ? null : ExternalEditorPath.Trim(),
        DefaultLocalPath = string.IsNullOrWhiteSpace(DefaultLocalPath) ? null : DefaultLocalPath.Trim(),
        ConfirmDelete = ConfirmDelete,
        ConfirmOverwrite = ConfirmOverwrite,
        ShowHiddenFiles = ShowHiddenFiles,
        MaxConnectionsPerHost = MaxConnectionsPerHost,
        BackupRoot = string.IsNullOrWhiteSpace(BackupRoot) ? null : BackupRoot.Trim(),
        SiteParallelism = SiteParallelism,
        OffsiteFolder = string.IsNullOrWhiteSpace(OffsiteFolder) ? null : OffsiteFolder.Trim(),
        OffsitePackSizeMiB = OffsitePackSizeMiB,
        Retention = current.Retention with
        {
            KeepDaily = KeepDaily,
            KeepWeekly = KeepWeekly,
            KeepMonthly = KeepMonthly,
            KeepYearly = KeepYearly,
        },
        RequirePassphraseForRestore = RequirePassphraseForRestore,
        Schedule = ScheduleFromRows() with { UnknownValues = current.Schedule.UnknownValues },
        Tray = current.Tray with
        {
            CloseToTray = CloseToTray,
            StartWithWindows = StartWithWindows,
            Toasts = Toasts,
        },
        Updates = current.Updates with { Check = CheckForUpdates },
        Scan = current.Scan with
        {
            Enabled = ScanEnabled,
            CheckOverHttp = ScanCheckOverHttp,
            HttpTimeoutSeconds = ScanHttpTimeoutSeconds,
        },
    }).Normalized();
}
