using CalvaNix.Core.Model;
using CalvaNix.Scanner.Check;
using CalvaNix.Scanner.Find;

namespace CalvaNix.Scanner.Fix;

/// <summary>
///     What a re-check of the reachable leftovers found after the owner installed the block rule: one answer per file, and
///     whether the homepage still answers the way it did before the rule went in.
/// </summary>
/// <remarks>
///     Blocked means a 403 from Apache, a 401 where a password sits in front of the host, or a 404 once the file is gone.
///     Any other answer, or no answer at all, counts as still reachable.
/// </remarks>
public sealed record RecheckResult(ExposedFile File, int? Status, bool Blocked);

/// <summary>The re-checks of the files together with the homepage status before and after the rule went in.</summary>
/// <remarks>
///     A homepage status is null when no URL for the domain answered at all.
/// </remarks>
public sealed record BlockRuleVerification(IReadOnlyList<RecheckResult> Rechecks, int? HomepageBefore, int? HomepageAfter)
{
    public bool AllBlocked => Rechecks.All(r => r.Blocked);

    /// <summary>True when either answer is missing, or both were the same kind of thing: both 2xx, both redirects; a rule that changed a page to a plain "400 Bad Request" counts as changed.</summary>
    public bool HomepageUnchanged => HomepageBefore is null || HomepageAfter is null || HomepageBefore / 100 == HomepageAfter / 100;

    public bool Passed => AllBlocked && HomepageUnchanged;

    /// <summary>The files that did not come back blocked.</summary>
    public int StillReachable => Rechecks.Count(r => !r.Blocked);
}

public static class BlockRuleVerifier
{
    /// <summary>
    ///     The homepage, the way visitors get it: the same URLs the scan used, stopping at the first one that answered
    ///     at all.
    /// </summary>
    public static async Task<int?> HomepageStatusAsync(HttpProbe probe, string domain, CancellationToken cancellationToken = default)
    {
        // The empty path asks UrlMapper for the domain root; the order of the URLs it returns
        // decides which answer wins.
        foreach (Uri uri in UrlMapper.UrlsFor(domain, string.Empty))
        {
            ProbeResult probed = await probe.ProbeAsync(uri, cancellationToken).ConfigureAwait(false);
            // The first URL that answers decides, even with an error status; only URLs that got no
            // answer at all are skipped.
            if (probed.Answered)
            {
                return probed.Status;
            }
        }

        return null;
    }

    /// <summary>
    ///     One request per file, through the same probe the scan used. 401, 403 and 404 mean blocked.
    /// </summary>
    /// <remarks>A file without a URL comes back with a null status and Blocked false.</remarks>
    public static async Task<IReadOnlyList<RecheckResult>> RecheckAsync(HttpProbe probe, IReadOnlyList<ExposedFile> files, CancellationToken cancellationToken = default)
    {
        var results = new List<RecheckResult>();
        foreach (ExposedFile file in files)
        {
            // Checked before each request; results gathered so far are dropped when this throws.
            cancellationToken.ThrowIfCancellationRequested();
            if (file.Url is null)
            {
                results.Add(new RecheckResult(file, null, false));
                continue;
            }

            // Each URL is probed once, with no fallback to other URLs for the domain, unlike the
            // homepage check.
            ProbeResult probed = await probe.ProbeAsync(new Uri(file.Url), cancellationToken).ConfigureAwait(false);
            // A probe that got no answer has a null status here and counts as still reachable, the
            // same as a 200.
            results.Add(new RecheckResult(file, probed.Status, probed.Status is 401 or 403 or 404));
        }

        return results;
    }
}
