using System.Text;
using CalvaNix.Core.Model;
using CalvaNix.Scanner.Find;
using CalvaNix.Scanner.Patterns;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Scanner.Check;

/// <summary>
/// Finds the leftovers in a site's mirror and asks the live site whether it hands each one out.
///
/// The mirror says what is there; only the web server can say what a visitor gets, so each leftover is fetched
/// at its URL. A site that answers every path with a page (a catch-all) would make every leftover look reachable,
/// so a 2xx is weighed against a control request for a name that cannot exist in the same folder.
/// </summary>
public sealed class ExposedScanner
{
    private readonly Func<HttpProbe> _probes;
    private readonly ILogger<ExposedScanner> _logger;

    public ExposedScanner(Func<HttpProbe> probes, ILogger<ExposedScanner> logger)
    {
        _probes = probes;
        _logger = logger;
    }

    /// <summary>
    /// The leftovers of one web root, each with its verdict: Unchecked when the site has no domain, HTTP checks are
    /// off or nothing answered; otherwise Reachable, Blocked (401/403), NotFound (any other non-2xx) or SoftNotFound.
    /// </summary>
    public async Task<IReadOnlyList<ExposedFile>> ScanAsync(
        ScanTarget target, bool checkOverHttp, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        var leftovers = MirrorScanner.Scan(target.WebRootFolder, cancellationToken);
        progress?.Report($"{target.SiteName}: {leftovers.Count} leftover file{(leftovers.Count == 1 ? "" : "s")} in the mirror");

        if (target.Domain is null || !checkOverHttp)
        {
            var why = target.Domain is null ? "the site name is not a domain" : "the HTTP check is off";
            return leftovers.Select(l => new ExposedFile(target.SiteId, target.SiteName, l.RelativePath, l.Size,
                l.Pattern, null, ExposedVerdict.Unchecked, Detail: why)).ToList();
        }

        var files = new List<ExposedFile>();
        using var probe = _probes();
        foreach (var leftover in leftovers)
        {
            var file = await CheckAsync(probe, target, target.Domain, leftover, cancellationToken).ConfigureAwait(false);
            progress?.Report($"{file.Verdict} {file.Url} {file.HttpStatus}");
            files.Add(file);
        }

        _logger.LogInformation("Exposed-file scan of {Site}: {Reachable} reachable of {Found}",
            target.SiteName, files.Count(f => f.IsReachable), files.Count);
        return files;
    }

    private static async Task<ExposedFile> CheckAsync(
        HttpProbe probe, ScanTarget target, string domain, Leftover leftover, CancellationToken cancellationToken)
    {
        var (url, answer) = await FirstAnswerAsync(probe, UrlMapper.UrlsFor(domain, leftover.RelativePath), cancellationToken)
            .ConfigureAwait(false);
        var file = new ExposedFile(target.SiteId, target.SiteName, leftover.RelativePath, leftover.Size, leftover.Pattern,
            url.AbsoluteUri, ExposedVerdict.Unchecked, answer.Status, answer.ContentType, answer.BytesServed, answer.Detail);

        if (!answer.Answered)
        {
            return file;
        }

        if (answer.Status is 401 or 403)
        {
            return file with { Verdict = ExposedVerdict.Blocked };
        }

        if (answer.Status is < 200 or >= 300)
        {
            return file with { Verdict = ExposedVerdict.NotFound };
        }

        // On a catch-all site the control name gets a 2xx too; the leftover then counts as served only when the
        // server hands out exactly the mirrored file's length, not the length of its page for unknown paths.
        var (_, control) = await FirstAnswerAsync(
                probe, UrlMapper.UrlsFor(domain, UrlMapper.ProbePathFor(leftover.RelativePath)), cancellationToken)
            .ConfigureAwait(false);
        return control.Status is >= 200 and < 300 && answer.BytesServed != leftover.Size
            ? file with { Verdict = ExposedVerdict.SoftNotFound, Detail = "the site answers any name here with a page" }
            : file with { Verdict = ExposedVerdict.Reachable };
    }

    /// <summary>The first URL that got any answer, in UrlMapper's order; the first URL when none did.</summary>
    private static async Task<(Uri Url, ProbeResult Answer)> FirstAnswerAsync(
        HttpProbe probe, IReadOnlyList<Uri> urls, CancellationToken cancellationToken)
    {
        ProbeResult? first = null;
        foreach (var url in urls)
        {
            var answer = await probe.ProbeAsync(url, cancellationToken).ConfigureAwait(false);
            if (answer.Answered)
            {
                return (url, answer);
            }

            first ??= answer;
        }

        return (urls[0], first!);
    }

    /// <summary>The report for people (exposed-files.txt): the reachable files first, per site, then the notes and the rules.</summary>
    public static string Render(ExposedScanReport report)
    {
        var text = new StringBuilder();
        text.AppendLine($"Exposed files for {report.PlanName}, scanned {report.At:yyyy-MM-dd HH:mm} UTC");
        text.AppendLine($"{report.Reachable} reachable of {report.Found} leftover file{(report.Found == 1 ? "" : "s")} in {report.Sites.Count} site{(report.Sites.Count == 1 ? "" : "s")}");

        foreach (var site in report.Files.GroupBy(f => f.SiteName))
        {
            text.AppendLine().AppendLine(site.Key);
            foreach (var file in site.OrderByDescending(f => f.IsReachable).ThenBy(f => f.RelativePath, StringComparer.Ordinal))
            {
                text.AppendLine($"  {file.Verdict,-12} {file.HttpStatus?.ToString() ?? "-",-4} {file.RelativePath}  ({file.Pattern}, {file.Size} bytes)"
                                + (file.Url is null ? "" : "  " + file.Url) + (file.Detail is null ? "" : "  " + file.Detail));
            }
        }

        if (report.Notes.Count > 0)
        {
            text.AppendLine().AppendLine("Notes");
            foreach (var note in report.Notes)
            {
                text.AppendLine("  " + note);
            }
        }

        text.AppendLine().AppendLine("What counts as a leftover");
        text.AppendLine("  " + string.Join("  ", LeftoverPatterns.Patterns));
        text.AppendLine("  Folders not walked: " + string.Join(", ", LeftoverPatterns.SkippedFolders));
        return text.ToString();
    }
}
