using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalvaNix.Core.Update;

/// <summary>The newest-version notice, in the pure query half (no I/O): is there a newer build than the one running, what it reports as, where its download is, and whether the automatic check is due.</summary>
public static class UpdateCheck
{
    /// <summary>The version feed.</summary>
    public const string FeedUrl = "https://updates.example/version.json";

    /// <summary>Automatic checks run at most once per day.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromDays(1);

    /// <summary>How long a single check may take.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    // Where a feed may send the browser: the download page and the releases the build is attached to. A feed that points anywhere outside those two places is not offered, so a hostile or mistaken feed cannot send the user anywhere else.
    private static readonly string[] AllowedUrlPrefixes =
    [
        "https://updates.example/",
        "https://github.com/example-vendor/example-app/releases/"
    ];

    /// <summary>Reads the feed: a version and a download URL; anything that is not that shape, or that points outside the allowed places, reads as no notice. The SHA-256 and the publication time ride along when present.</summary>
    public static UpdateInfo? Parse(string json)
    {
        // Stays null when the JSON is the literal null; the shape check below turns that into no
        // notice as well.
        Feed? feed;
        try
        {
            // Malformed JSON throws JsonException and reads as no notice; a missing key or an
            // unknown key does not throw.
            feed = JsonSerializer.Deserialize<Feed>(json);
        }
        catch (JsonException)
        {
            return null;
        }

        // Version.TryParse needs at least major.minor, so a feed version such as "5" fails here
        // and yields no notice.
        if (feed?.Version is null || feed.Url is null || !Version.TryParse(feed.Version, out var version))
        {
            return null;
        }

        // A feed that names anywhere else is not offered: the browser is never sent off the download page and the releases the build is attached to.
        if (!AllowedUrlPrefixes.Any(p => feed.Url.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
        {
            // The match is a plain prefix, ignoring case; each allowed prefix ends in a slash, so
            // a host that merely begins with an allowed name does not pass.
            return null;
        }

        // The digest is kept only when it is one sha256sum writes (64 hex digits); anything else degrades to no SHA-256.
        var digest = feed.Sha256?.Trim().ToLowerInvariant();
        // The digest is trimmed and lowercased before this check, so " ABCD…" with 64 upper-case
        // hex digits is kept as lowercase.
        if (digest is not null && (digest.Length != 64 || !digest.All(Uri.IsHexDigit)))
        {
            digest = null;
        }

        // A missing or unreadable time becomes null instead of failing the notice; a time without
        // an offset is read as UTC, so "2024-05-01T10:00" stays 10:00 UTC.
        DateTimeOffset? published = DateTimeOffset.TryParse(feed.Published, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var when) ? when : null;

        return new UpdateInfo(Normalize(version), feed.Url, digest, published);
    }

    /// <summary>Is the automatic check due: never checked counts as due.</summary>
    public static bool IsDue(DateTimeOffset? lastCheckedAt, DateTimeOffset now) =>
        lastCheckedAt is null || now - lastCheckedAt.Value >= Interval;

    /// <summary>Strictly newer than the build running, comparing major.minor.build with the revision ignored.</summary>
    public static bool IsNewer(Version current, Version latest) =>
        Normalize(latest) > Normalize(current);

    /// <summary>Whether <paramref name="latest"/> came out within the update period that ends on <paramref name="updatesUntil"/>.</summary>
    /// <remarks>Without an end date, or without a publication time on the notice, the release counts as covered. The end date is a day, so a release that came out on that day is still covered.</remarks>
    public static bool Covers(UpdateInfo latest, DateOnly? updatesUntil)
    {
        ArgumentNullException.ThrowIfNull(latest);
        // The UTC calendar day is compared, so a release published 23:30 at -02:00 counts as the
        // next day.
        return updatesUntil is null || latest.Published is null || DateOnly.FromDateTime(latest.Published.Value.UtcDateTime) <= updatesUntil;
    }

    /// <summary>The line the UI shows on a manual check: either the notice, or why there is none.</summary>
    /// <remarks><paramref name="lastCheckedAt"/> tells apart a check that returned nothing (no feed reachable) from no check made at all.</remarks>
    public static string Describe(Version current, UpdateInfo? latest, DateTimeOffset? lastCheckedAt, bool enabled, DateOnly? updatesUntil = null)
    {
        // The order of these checks sets which reason wins: off, then never checked, then nothing
        // found, then not newer, then not covered.
        if (!enabled)
        {
            return "The check for a newer version is off (Settings, Background).";
        }

        if (lastCheckedAt is null)
        {
            return "Not checked for a newer version yet.";
        }

        if (latest is null)
        {
            // The lastCheckedAt check above ensures that a null notice at this point means a check
            // ran and found nothing.
            return "The website could not be reached for the version check; it is tried again tomorrow.";
        }

        if (!IsNewer(current, latest.Version))
        {
            // ToString(3) is safe because Normalize always fills major, minor and build with
            // non-negative values.
            return $"You have the newest version ({Normalize(current).ToString(3)}).";
        }

        if (!Covers(latest, updatesUntil))
        {
            // updatesUntil cannot be null here, because Covers returns true whenever it is null.
            return $"{latest.VersionText} is available, but it came out after your year of updates ended on {Day(updatesUntil!.Value)} (you have {Normalize(current).ToString(3)}). Renew to get it, or keep this version.";
        }

        return $"{latest.VersionText} is available (you have {Normalize(current).ToString(3)}).";
    }

    /// <summary>The line the banner shows when a newer build is on the website; <paramref name="updatesUntil"/> changes only what it promises when that build is beyond the covered update period.</summary>
    public static string BannerText(UpdateInfo latest, DateOnly? updatesUntil = null) =>
        Covers(latest, updatesUntil)
            ? $"BugOut Backup {latest.VersionText} is available. Download opens the page in your browser; install it when it suits you."
            : $"BugOut Backup {latest.VersionText} is available. It came out after your year of updates ended on {Day(updatesUntil!.Value)}. Renew for the new versions, or keep using the version you have.";

    /// <summary>
    /// With the invariant culture, the month names are always English, e.g. "3 March 2025".
    /// </summary>
    private static string Day(DateOnly date) => date.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>Major.minor.build, the three fields a release names itself by; the revision a build carries is not part of it.</summary>
    public static Version Normalize(Version version) => new(Math.Max(version.Major, 0), Math.Max(version.Minor, 0), Math.Max(version.Build, 0));

    /// <summary>The feed as published: a version, where its download is, the SHA-256 of that download, and the publication time. The last two are optional and a reader must accept their absence. Unknown keys are ignored, so the feed may grow without a newer build breaking.</summary>
    private sealed record Feed(
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("url")] string? Url,
        [property: JsonPropertyName("sha256")] string? Sha256,
        [property: JsonPropertyName("published")] string? Published);
}
