using System.Text.Json;
using System.Text.Json.Serialization;
using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;
using CalvaNix.Core.Settings;
using CalvaNix.Engine.Jobs;
using CalvaNix.Scanner.Check;
using CalvaNix.Scanner.Find;
using CalvaNix.Transport.Abstractions;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Scanner.Stage;

/// <summary>
///     The verification side of the block: after the pull has finished, look at what actually landed in the plan's
///     staging and write the confirmed list for the site owner.
///
///     This scans files that already came down; it does not widen what the pull asks for.
/// </summary>
public sealed class ExposedScanStage : IRunStage
{
    public const string ReportFile = "exposed-files.txt";
    public const string JsonFile = "exposed-files.json";

    /// <summary>
    /// One shared options instance so the saved report and Load agree; the enum converter writes
    /// enum values as names rather than numbers, and Load depends on the same converter to read
    /// them back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly ExposedScanner _scanner;
    private readonly SettingsStore _settings;
    private readonly ILogger<ExposedScanStage> _logger;

    public ExposedScanStage(ExposedScanner scanner, SettingsStore settings, ILogger<ExposedScanStage> logger)
    {
        _scanner = scanner;
        _settings = settings;
        _logger = logger;
    }

    public BackupItemKind Kind => BackupItemKind.ExposedScan;

    /// <summary>
    ///     The web roots this plan wrote, as mirrored on disk: the enabled sites that are not excluded in the scan
    ///     settings, plus the mirror items that belong to no site and write under www/.
    /// </summary>
    public static IReadOnlyList<ScanTarget> TargetsFor(BackupPlan plan, ScanSettings settings)
    {
        var targets = new List<ScanTarget>();

        // A site listed in ExcludedSites is dropped here even when enabled, so it never shows up
        // in the report or its notes.
        foreach (var site in plan.Sites.Where(s => s.Enabled && !settings.ExcludedSites.Contains(s.Id)))
        {
            var localRoot = StagingLayout.ToLocal(plan.StagingRoot, StagingLayout.SiteFiles(site.Name));
            // A site with no document root is left out of the targets entirely, so it gets no "not
            // scanned" note either.
            if (site.DocRootRelative is null)
            {
                continue;
            }

            // DocRootRelative is relative to the site's mirrored files; "" is the whole home.
            var webRoot = site.DocRootRelative.Length == 0
                ? localRoot
                : Path.Combine(localRoot, site.DocRootRelative.Replace('/', Path.DirectorySeparatorChar));

            targets.Add(new ScanTarget(site.Id, site.Name, webRoot, UrlMapper.DomainFor(site.Name)));
        }

        // A server's mirror items that write under www/ are web roots too; each carries a stand-in site named
        // after its folder. They are scanned under the server's id, or an empty id when the plan has no server.
        foreach (var item in plan.Items.Where(i =>
                     i.Kind == BackupItemKind.SiteMirror && i.Server is not null &&
                     i.State.OutputPath.StartsWith("www/", StringComparison.Ordinal)))
        {
            var siteName = item.Site?.Name ?? item.State.DisplayName;
            // Guid.Empty stands in when the plan has no server, so several such targets can share
            // one id.
            targets.Add(new ScanTarget(plan.Server?.Id ?? Guid.Empty, siteName,
                StagingLayout.ToLocal(plan.StagingRoot, item.State.OutputPath), UrlMapper.DomainFor(siteName)));
        }

        return targets;
    }

    public async Task<StageResult> RunAsync(StageContext context, CancellationToken cancellationToken)
    {
        // Normalized settings are read once per run, so a settings change mid-run does not affect
        // this scan.
        var settings = _settings.Current.Scan.Normalized();
        if (!settings.Enabled)
        {
            return StageResult.Skip("the exposed-file scan is off in Settings");
        }

        var targets = TargetsFor(context.Plan, settings);
        if (targets.Count == 0)
        {
            return StageResult.Skip("no web roots in this run");
        }

        var files = new List<ExposedFile>();
        var notes = new List<string>();
        foreach (var target in targets)
        {
            // Checked between targets only; a cancelled scan writes no report files at all.
            cancellationToken.ThrowIfCancellationRequested();

            // A missing mirror is a note, not a failure, so one failed pull does not stop the
            // other sites being scanned.
            if (!Directory.Exists(target.WebRootFolder))
            {
                notes.Add($"{target.SiteName}: no mirror on disk yet (the pull did not run or failed), not scanned");
                continue;
            }

            // The target is still scanned on disk; only the HTTP check is skipped, so its files
            // get no URL and cannot be reachable.
            if (target.Domain is null)
            {
                notes.Add($"{target.SiteName}: the name is not a domain, so nothing was checked over HTTP");
            }

            // Only I/O, permission and HTTP errors are turned into notes; any other exception ends
            // the stage without writing a report.
            try
            {
                var found = await _scanner.ScanAsync(target, settings.CheckOverHttp,
                        new InlineProgress<string>(s => context.Run.Log.Write($"SCAN {s}")), cancellationToken)
                    .ConfigureAwait(false);
                files.AddRange(found);
                // Reports the running total across targets, not the count for this target alone.
                context.Progress.Report(files.Count);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or HttpRequestException)
            {
                _logger.LogWarning(e, "Exposed-file scan of {Site} failed", target.SiteName);
                notes.Add($"{target.SiteName}: scan failed: {e.Message}");
            }
        }

        // The report is built even when every target was skipped or failed, so the notes still
        // reach the owner.
        var report = new ExposedScanReport(DateTimeOffset.UtcNow, context.Plan.Name, files, notes);

        // Both files are written on every run, so a report from an earlier attempt is always replaced.
        await File.WriteAllTextAsync(context.Run.LocalPath(ReportFile), ExposedScanner.Render(report), cancellationToken)
            .ConfigureAwait(false);
        await File.WriteAllTextAsync(context.Run.LocalPath(JsonFile), JsonSerializer.Serialize(report, JsonOptions),
                cancellationToken)
            .ConfigureAwait(false);

        foreach (var file in files.Where(f => f.IsReachable))
        {
            context.Run.Log.Write($"EXPOSED {file.Url} ({file.Pattern}, {file.Size} bytes)");
        }

        // With two targets and no files the summary reads "no leftover files in 2 web roots"; with
        // one file, "0 reachable of 1 leftover file in 1 site".
        var summary = files.Count == 0
            ? $"no leftover files in {targets.Count} web root{(targets.Count == 1 ? "" : "s")}"
            : $"{report.Reachable} reachable of {files.Count} leftover file{(files.Count == 1 ? "" : "s")} in {report.Sites.Count} site{(report.Sites.Count == 1 ? "" : "s")}";

        // The reachable files and the scan notes go with the result; the full list stays in the report files.
        var notesForStatus = files.Where(f => f.IsReachable).Select(f => $"reachable: {f.Url}")
            .Concat(notes).ToList();

        _logger.LogInformation("Exposed-file scan for {Name}: {Summary}", context.Plan.Name, summary);
        // The status is Ok whether or not anything is reachable; reachable files surface only
        // as warnings.
        return new StageResult(
            new VerificationResult(VerificationStatus.Ok, summary, files.Count, files.Count),
            Bytes: 0, Warnings: notesForStatus);
    }

    /// <summary>Writes both report files into a run folder.</summary>
    public static void Save(string runFolder, ExposedScanReport report)
    {
        File.WriteAllText(Path.Combine(runFolder, ReportFile), ExposedScanner.Render(report));
        File.WriteAllText(Path.Combine(runFolder, JsonFile), JsonSerializer.Serialize(report, JsonOptions));
    }

    /// <summary>Reads the JSON report of a run folder, or null when it is missing or unreadable.</summary>
    public static ExposedScanReport? Load(string runFolder)
    {
        // Load reads only the JSON file; the text report is for people and is never parsed back.
        var path = Path.Combine(runFolder, JsonFile);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // A file that holds the JSON literal null deserializes to null as well, the same as a
            // missing file.
            return JsonSerializer.Deserialize<ExposedScanReport>(File.ReadAllText(path), JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
