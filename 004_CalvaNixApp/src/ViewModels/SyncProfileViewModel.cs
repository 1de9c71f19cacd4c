/*
 * Holds an editable copy of a SyncProfile as text and flags for the dialog, validates it, and
 * builds the profile to save. The constructor copies each setting into a backing field, turning
 * the quiet period from milliseconds into seconds text and the ignore list into one pattern per
 * line. Problem checks the fields in a fixed order and reports only the first failure, and CanSave
 * is true only when there is none. ToProfile uses Parse rather than TryParse on the numeric text,
 * so it relies on the checks in Problem having passed.
 */
using System.Globalization;
using System.IO;
using CalvaNix.Core.Model;
using CalvaNix.Sync.Ignore;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalvaNix.App.ViewModels;

/// <summary>The insta sync dialog's data: one site's settings plus its connection.</summary>
public sealed partial class SyncProfileViewModel : ObservableObject
{
    /// <summary>
    /// The profile as loaded. ToProfile copies it with a `with` expression, so settings not edited
    /// here carry over unchanged.
    /// </summary>
    private readonly SyncProfile _original;

    public SyncProfileViewModel(SyncProfile profile, ConnectionProfile connection, Site site)
    {
        _original = profile;
        Connection = connection;
        Site = site;
        _localFolder = profile.LocalFolder;
        _remotePath = profile.RemotePath;
        _useGitignore = profile.UseGitignore;
        _extraIgnores = string.Join(Environment.NewLine, profile.ExtraIgnores);
        _mirrorDeletions = profile.MirrorDeletions;
        // Example: 1500 ms becomes "1.5" and 2000 ms becomes "2". The "0.#" format keeps at most
        // one decimal, and invariant culture keeps the dot that Problem's parser expects.
        _quietPeriodSeconds = (profile.QuietPeriodMs / 1000.0).ToString("0.#", CultureInfo.InvariantCulture);
        _rescanMinutes = profile.RescanMinutes.ToString(CultureInfo.InvariantCulture);
        _enabled = profile.Enabled;
    }

    public ConnectionProfile Connection { get; }
    public Site Site { get; }

    /// <summary>A new profile still has no local folder.</summary>
    public bool IsNew => _original.LocalFolder.Length == 0;

    public string Title => "Insta sync: " + Site.Name;
    public string ServerHint => $"Absolute path on {Connection.Name} ({Connection.Host})";
    public string DefaultsText => "Always ignored: " + string.Join("  ", DefaultIgnores.Patterns);
    public bool HasShell => Connection.UsesSsh;

    public string BaselineHint => HasShell
        ? "When turned on, every file is compared by SHA-256 on both sides; differing files are pushed only after you confirm."
        : "This connection has no shell, so the comparison uses sizes; the first overwrite of each file asks.";

    /// <summary>
    /// Only the fields that feed Problem carry NotifyPropertyChangedFor, so each edit to them
    /// re-raises CanSave and Problem. The ignore, mirror and enabled fields do not affect
    /// validation.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave), nameof(Problem))]
    private string _localFolder;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave), nameof(Problem))]
    private string _remotePath;

    [ObservableProperty]
    private bool _useGitignore;

    [ObservableProperty]
    private string _extraIgnores;

    [ObservableProperty]
    private bool _mirrorDeletions;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave), nameof(Problem))]
    private string _quietPeriodSeconds;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave), nameof(Problem))]
    private string _rescanMinutes;

    [ObservableProperty]
    private bool _enabled;

    /// <summary>What is wrong with the profile, or null when it can be saved.</summary>
    public string? Problem
    {
        get
        {
            // The text is trimmed first, so a folder of only spaces counts as not chosen.
            if (LocalFolder.Trim().Length == 0) return "Choose the local folder to watch.";
            if (!Directory.Exists(LocalFolder.Trim())) return "The local folder does not exist.";
            // Only the leading slash is checked, after trimming. Any text starting with / passes.
            if (!RemotePath.Trim().StartsWith('/')) return "The server folder must be an absolute path (it starts with /).";
            // Parsing uses invariant culture, so "1,5" fails while "1.5" passes. The limits 0.5
            // and 10 are inclusive.
            if (!double.TryParse(QuietPeriodSeconds, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
                || seconds < 0.5 || seconds > 10) return $"The quiet period is {0.5:0.#} to {10:0.#} seconds.";
            // NumberStyles.Integer allows no decimal point, so "1.5" fails. The limits 1 and 120
            // are inclusive.
            if (!int.TryParse(RescanMinutes, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes)
                || minutes < 1 || minutes > 120) return "Rescan every 1 to 120 minutes.";
            return null;
        }
    }

    /// <summary>Whether Save is allowed.</summary>
    public bool CanSave => Problem is null;

    /// <summary>
    /// Starts from the original, overrides each edited field, then calls Normalized on the result.
    /// ExtraIgnores splits on CR and LF, dropping empty entries and trimming each, so "a\r\n\r\n b
    /// " gives ["a", "b"]. A quiet period of "1.5" becomes 1500 ms after rounding. LocalFolder and
    /// RemotePath are stored as typed, without the trimming Problem applies.
    /// </summary>
    public SyncProfile ToProfile() => (_original with
    {
        LocalFolder = LocalFolder,
        RemotePath = RemotePath,
        UseGitignore = UseGitignore,
        ExtraIgnores = ExtraIgnores.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        MirrorDeletions = MirrorDeletions,
        QuietPeriodMs = (int)Math.Round(double.Parse(QuietPeriodSeconds, NumberStyles.Float, CultureInfo.InvariantCulture) * 1000),
        RescanMinutes = int.Parse(RescanMinutes, NumberStyles.Integer, CultureInfo.InvariantCulture),
        Enabled = Enabled,
    }).Normalized();
}
