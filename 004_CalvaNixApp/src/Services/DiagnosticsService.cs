/*
 * Collects the app's diagnostics into one zip and builds the support mail link for it. Build
 * creates the archive and writes a generated system summary first. It then copies configuration
 * files, outcome records, recent logs and reports from the newest run folders. Every entry's text
 * passes through LogRedactor before it is written, and missing files or folders are skipped rather
 * than failing the bundle. AppVersion feeds both the summary and MailtoFor.
 */
using System.IO;
using System.IO.Compression;
using CalvaNix.Core.Logging;
using CalvaNix.Core.Paths;
using CalvaNix.Core.Settings;

namespace CalvaNix.App.Services;

/// <summary>Builds the diagnostics bundle a tech asks for: plain text, already redacted,
/// packed into a single zip.</summary>
public sealed class DiagnosticsService
{
    private readonly AppPaths _paths;
    private readonly SettingsStore _settings;

    public DiagnosticsService(AppPaths paths, SettingsStore settings)
    {
        _paths = paths;
        _settings = settings;
    }

    /// <summary>
    /// A log is kept when it was last written on or after now minus this many days. RunFolders caps
    /// how many run folders are copied.
    /// </summary>
    public const int LogDays = 14;
    public const int RunFolders = 5;
    private const string SupportMail = "support@vendor.example";
    private static readonly string[] RunFiles = ["run.json", "run.log", "verify-report.txt", "exposed-files.txt"];

    /// <summary>
    /// This uses the clock, not Build's now argument. At 14:07 the name ends in -1407.zip, so two
    /// bundles made in the same minute share a name.
    /// </summary>
    public string SuggestedFileName => $"CalvaNix-diagnostics-{System.DateTime.Now:yyyyMMdd-HHmm}.zip";

    public DiagnosticsSummary Build(string zipPath, System.DateTime now)
    {
        var included = new List<string>();
        long bytes = 0;
        // ZipFile.Open in Create mode will not open an existing file, so an earlier bundle at the
        // same path is removed first.
        if (File.Exists(zipPath))
        {
            File.Delete(zipPath);
        }

        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);

        // 1. system summary (always included)
        AddText("system.txt", SystemSummary(now));

        // 2. configuration — secrets.json, known_hosts.json and the repository are never opened
        AddFile("settings.json", _paths.SettingsFile);
        AddFile("catalog.json", _paths.CatalogFile);
        AddFile("profiles.json", _paths.ProfilesFile);
        AddFile("sync-profiles.json", _paths.SyncProfilesFile);
        if (Directory.Exists(_paths.OutcomesDirectory))
        {
            // The ordinal sort keeps entry order the same between runs, whatever order the file
            // system enumerates in.
            foreach (var file in Directory.EnumerateFiles(_paths.OutcomesDirectory, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                AddFile($"outcomes/{Path.GetFileName(file)}", file);
            }
        }

        // 3. logs, last fortnight, already-redacted
        if (Directory.Exists(_paths.LogDirectory))
        {
            // With now at noon on the 20th, the cutoff is noon on the 6th, so a log last written
            // at 11:59 that day is left out.
            var cutoff = now.AddDays(-LogDays);
            foreach (var file in Directory.EnumerateFiles(_paths.LogDirectory, "bugout-*.log")
                         .Where(f => File.GetLastWriteTime(f) >= cutoff).OrderBy(f => f, StringComparer.Ordinal))
            {
                AddFile($"logs/{Path.GetFileName(file)}", file);
            }
        }

        // 4. run folders, newest five across all connections
        var backupRoot = _settings.Current.BackupRoot;
        if (backupRoot is not null && Directory.Exists(StagingLayout.RunsRoot(backupRoot)))
        {
            // Run folders sit one level below each connection folder. They are pooled across
            // connections, and the five whose names sort highest ordinally are taken, whichever
            // connection holds them.
            var recent = Directory.EnumerateDirectories(StagingLayout.RunsRoot(backupRoot))
                .SelectMany(connection => Directory.EnumerateDirectories(connection)
                    .Select(run => (connection: Path.GetFileName(connection), run)))
                .OrderByDescending(r => Path.GetFileName(r.run), StringComparer.Ordinal)
                .Take(RunFolders);
            foreach (var (connection, run) in recent)
            {
                foreach (var file in RunFiles)
                {
                    // Only the files named in RunFiles are copied from a run folder. Nothing else
                    // in it is opened.
                    var path = Path.Combine(run, file);
                    if (File.Exists(path))
                    {
                        AddFile($"runs/{connection}/{Path.GetFileName(run)}/{file}", path);
                    }
                }
            }

            var maintenance = Path.Combine(StagingLayout.RunsRoot(backupRoot), "maintenance.json");
            if (File.Exists(maintenance))
            {
                AddFile("runs/maintenance.json", maintenance);
            }
        }

        // The count is taken from the included list, so the two always agree. bytes is the summed
        // length of the redacted text, not the compressed size.
        return new DiagnosticsSummary(zipPath, included.Count, bytes, included);

        void AddText(string entryName, string content)
        {
            // A null from the redactor becomes an empty entry, so the entry is still written and
            // listed.
            var redacted = LogRedactor.Redact(content) ?? string.Empty;
            using var stream = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open();
            // UTF-8 without a byte order mark keeps each entry free of a leading marker.
            using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
            writer.Write(redacted);
            included.Add(entryName);
            bytes += redacted.Length;
        }

        void AddFile(string entryName, string path)
        {
            // Absent files are skipped without error, so an install with missing files still
            // yields a bundle.
            if (File.Exists(path))
            {
                AddText(entryName, ReadShared(path));
            }
        }
    }

    public string SystemSummary(System.DateTime now)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"BugOut Backup {AppVersion}");
        sb.AppendLine($"Generated {now:yyyy-MM-dd HH:mm} local");
        sb.AppendLine($"OS: {System.Environment.OSVersion} ({(System.Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")})");
        sb.AppendLine($".NET: {System.Environment.Version}");
        sb.AppendLine("restic: 0.19.1 (pinned)");
        sb.AppendLine($"Data folder: {_paths.DataRoot}");
        sb.AppendLine($"Backup folder: {_settings.Current.BackupRoot ?? "not set"}");
        sb.AppendLine($"Offsite folder: {_settings.Current.OffsiteFolder ?? "not set"}");
        sb.AppendLine($"Schedule: {(_settings.Current.Schedule.Enabled ? $"on at {_settings.Current.Schedule.At:HH:mm}" : "off")}, catch-up {(_settings.Current.Schedule.CatchUp ? "on" : "off")}");
        sb.AppendLine($"Scan: {(_settings.Current.Scan.Enabled ? "on" : "off")}, HTTP checks {(_settings.Current.Scan.CheckOverHttp ? "on" : "off")}");
        sb.AppendLine($"Tray: close to tray {(_settings.Current.Tray.CloseToTray ? "on" : "off")}, start with Windows {(_settings.Current.Tray.StartWithWindows ? "on" : "off")}, toasts {(_settings.Current.Tray.Toasts ? "on" : "off")}");
        sb.AppendLine($"Update check: {(_settings.Current.Updates.Check ? "on" : "off")}, last {_settings.Current.Updates.LastCheckedAt?.ToString("yyyy-MM-dd HH:mm") ?? "never"}, newest known {_settings.Current.Updates.LatestVersion ?? "?"}");
        sb.AppendLine($"Support: https://vendor.example/contact/ or {SupportMail}");
        sb.AppendLine("Not included: secrets.json, known_hosts.json, the repository, the staging mirror.");
        return sb.ToString();
    }

    public static string AppVersion => typeof(DiagnosticsService).Assembly.GetName().Version?.ToString(3) ?? "dev";

    /// <summary>The mailto: URL the "open in mail client" button uses. The body names the file —
    /// mailto cannot attach — so a tech does not have to hunt for it.</summary>
    public static string MailtoFor(string zipPath, string version)
    {
        // EscapeDataString turns spaces into %20 and CRLF into %0D%0A, so an ampersand or question
        // mark in the path cannot cut the body parameter short.
        var subject = Uri.EscapeDataString($"BugOut Backup {version}: diagnostics bundle");
        var body = Uri.EscapeDataString(
            $"Please attach this file to the mail:\r\n{zipPath}\r\n\r\n" +
            "What happened, and when:\r\n\r\n");
        return $"mailto:{SupportMail}?subject={subject}&body={body}";
    }

    private static string ReadShared(string path)
    {
        // Allowing shared write and delete lets the file be read while another handle still has it
        // open for writing or deletion.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
