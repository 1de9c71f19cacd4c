/*
 * Shows a connection profile's probed capabilities as label/value rows and lets the user rerun the
 * probe. ProbeAgainAsync opens a file system and an exec connection from the factory, runs the
 * probe over both, merges the found shortcuts with the manual ones, saves the new profile to the
 * store and replaces Profile. Replacing Profile raises change notifications for HasReport, Facts
 * and Summary, so the rows are rebuilt from the new capabilities. IsProbing disables the command
 * while a run is in progress, and transport failures end up in Error as readable text.
 */
using System.Windows;
using CalvaNix.App.Infrastructure;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Transport;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.Probe;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.ViewModels;

/// <summary>One fact row in the probe report ("SFTP", "yes").</summary>
public sealed record ProbeFact(string Label, string Value);

/// <summary>
/// A station's observed capabilities, as a dialog: the latest probe's facts, found tool paths and
/// notes, with a "Probe again". Read-only commands only.
/// </summary>
public sealed partial class ProbeReportViewModel : ObservableObject
{
    private readonly IConnectionFactory _connections;
    private readonly CapabilityProbe _probe;
    private readonly ProfileStore _profiles;
    private readonly ILogger<ProbeReportViewModel> _logger;

    /// <summary>
    /// Replaced as a whole record by the probe, never changed in place, so setting it is what
    /// refreshes the dependent properties.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReport), nameof(Facts), nameof(Summary))]
    private ConnectionProfile _profile;

    /// <summary>
    /// Each change re-checks CanProbe, so the command is disabled from the start of a probe until
    /// its finally block.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ProbeAgainCommand))]
    private bool _isProbing;

    [ObservableProperty]
    private string? _error;

    public ProbeReportViewModel(
        ConnectionProfile profile,
        IConnectionFactory connections,
        CapabilityProbe probe,
        ProfileStore profiles,
        ILogger<ProbeReportViewModel> logger)
    {
        _profile = profile;
        _connections = connections;
        _probe = probe;
        _profiles = profiles;
        _logger = logger;
    }

    public string Title => "Capabilities: " + Profile.Name;

    public bool HasReport => Profile.Capabilities is not null;

    public string Summary => Profile.Capabilities is { } caps
        ? "Probed " + Formatting.LocalTime(caps.ProbedAt)
        : "This connection has not been probed yet. Probe runs read-only commands only.";

    /// <summary>The facts, oriented the way a human asks ("Can the server dump the database?").</summary>
    public IReadOnlyList<ProbeFact> Facts
    {
        get
        {
            // Without capabilities the list is empty, which matches HasReport being false.
            if (Profile.Capabilities is not { } caps)
                return Array.Empty<ProbeFact>();

            return new List<ProbeFact>
            {
                new("Endpoint", Profile.Endpoint),
                new("Protocol", Profile.Kind.ToString().ToUpperInvariant()),
                new("SFTP", caps.Sftp ? "yes" : "no"),
                new("Shell access", caps.Exec ? "yes" : "no"),
                new("Home", caps.HomeDirectory ?? "unknown"),
                new("System", caps.Uname ?? "unknown"),
                new("Tools found", caps.Tools.Count == 0 ? "none" : string.Join(", ", caps.Tools)),
                new("Database dumps", caps.CanDumpMariaDb ? "server-side with mariadb-dump/mysqldump" : "no dump binary; tunnel method"),
                new("Archive streaming", caps.CanStreamTar ? "tar + gzip available" : "no tar/gzip; per-file download"),
                new("Site layout", caps.HasDomainsLayout ? $"~/domains detected, {Profile.Shortcuts.Count(s => s.Source == ShortcutSource.Detected)} sites" : "no ~/domains layout"),
            };
        }
    }

    [RelayCommand(CanExecute = nameof(CanProbe))]
    private async Task ProbeAgainAsync()
    {
        IsProbing = true;
        Error = null;
        try
        {
            // Both connections are disposed when the try block ends, including when the probe
            // throws.
            await using var fs = await _connections.OpenFileSystemAsync(Profile, CancellationToken.None);
            await using var exec = await _connections.OpenExecAsync(Profile, CancellationToken.None);
            var report = await _probe.ProbeAsync(fs, exec, CancellationToken.None);

            // Manual shortcuts survive a probe; earlier detected shortcuts are replaced by this
            // report's.
            var manual = Profile.Shortcuts.Where(s => s.Source == ShortcutSource.Manual).ToList();
            // A detected shortcut is added only if no manual one has its path. For example, manual
            // /a with detected /a and /b gives the manual /a, then the detected /b.
            var updated = Profile with
            {
                Capabilities = report.Capabilities,
                Shortcuts = [.. manual, .. report.Shortcuts.Where(d => manual.All(m => m.Path != d.Path))],
            };
            // The store is written before Profile changes, so the dialog shows only capabilities
            // that were handed to the store.
            _profiles.Upsert(updated);
            Profile = updated;
            foreach (var note in report.Notes)
                _logger.LogWarning("Probe note for {Name}: {Note}", Profile.Name, note);
            _logger.LogInformation("Probed {Name}: exec={Exec}, {ToolCount} tools, {Sites} sites",
                Profile.Name, report.Capabilities.Exec, report.Capabilities.Tools.Count, report.Shortcuts.Count);
        }
        catch (TransportException exception)
        {
            // Only TransportException is caught. Other exceptions leave the command, though
            // finally still clears IsProbing.
            Error = Infrastructure.PlainError.Describe(exception);
            _logger.LogError("Probe of {Name} failed: {Message}", Profile.Name, exception.Message);
        }
        finally { IsProbing = false; }
    }

    private bool CanProbe => !IsProbing;
}
