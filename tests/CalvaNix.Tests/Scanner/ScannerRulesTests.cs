/*
 * Unit tests of the scanner's name rules. They check which file names are leftovers, and that the
 * .htaccess rule and the nginx snippet block exactly those. They also check which folders are
 * skipped, how site names become domains and URLs, and that the .htaccess block is added once and
 * stripped cleanly.
 */
using System.Text.RegularExpressions;
using CalvaNix.Scanner.Find;
using CalvaNix.Scanner.Fix;
using CalvaNix.Scanner.Patterns;

namespace CalvaNix.Tests.Scanner;

public sealed class ScannerRulesTests
{
    /// <summary>The nginx location pattern, as the operator would paste it.</summary>
    private static readonly Regex Nginx = new(
        Regex.Match(NginxSnippet.For("shop.test"), "location ~ \"(.*)\"").Groups[1].Value, RegexOptions.CultureInvariant);

    /// <summary>
    /// Each row gives a name and the pattern Match must return, or null for no leftover.
    /// "Site.SQL.GZ" giving "*.sql.gz" shows that case is ignored there. "indexOLD" matches "*OLD",
    /// but "threshold", which ends in lowercase "old", matches nothing.
    /// </summary>
    [Theory]
    [InlineData("dump.sql", "*.sql")]
    [InlineData("Site.SQL.GZ", "*.sql.gz")]
    [InlineData("www.tar.gz", "*.tar.gz")]
    [InlineData("www.TGZ", "*.tgz")]
    [InlineData("backup.zip", "*.zip")]
    [InlineData("index.php.bak", "*.bak")]
    [InlineData("index.php.bak-2023", "*.bak-*")]
    [InlineData("index.php.BAK.1", "*.bak.*")]
    [InlineData("style.css.old", "*.old")]
    [InlineData("indexOLD", "*OLD")]
    [InlineData("threshold", null)]
    [InlineData("config.orig", "*.orig")]
    [InlineData("wp-config.php.save", "*.save")]
    [InlineData("notes~", "*~")]
    [InlineData(".env", ".env")]
    [InlineData("error.LOG", "*.log")]
    [InlineData("wp-config-old.php.txt", "wp-config*.php.*")]
    [InlineData("index.php.bakup", "*.php.bak*")]
    [InlineData("users.db", "*.db")]
    [InlineData("data.sqlite", "*.sqlite")]
    [InlineData("index.php", null)]
    public void LeftoverNamesAreMatchedAndBlockedByBothRules(string name, string? pattern)
    {
        // Match returns the pattern text itself, so the test also pins which pattern wins when
        // several could fit, as "index.php.bakup" shows.
        Assert.Equal(pattern, LeftoverPatterns.Match(name));
        // What the scan reports, the .htaccess rule and the nginx snippet must refuse, whatever its case.
        Assert.Equal(pattern != null, HtaccessBlockRule.Covers(name));
        Assert.Equal(pattern != null, Nginx.IsMatch(name));
    }

    /// <summary>
    /// Rows show that whole segments match, not prefixes, with case ignored and either slash
    /// accepted: "plugins2" and "vendors" are not skipped, while a backslash path holding "Vendor"
    /// and "/.git/" are.
    /// </summary>
    [Theory]
    [InlineData("wp-content/plugins", true)]
    [InlineData("WP-Content/Plugins/akismet", true)]
    [InlineData("wp-content/plugins2", false)]
    [InlineData("a\\b\\Vendor\\c", true)]
    [InlineData("vendors", false)]
    [InlineData("/.git/", true)]
    public void SkippedFolders(string path, bool skipped) => Assert.Equal(skipped, LeftoverPatterns.IsSkipped(path));

    [Theory]
    [InlineData("Www.Example.COM.", "example.com")]
    [InlineData("shop.test", "shop.test")]
    [InlineData("localhost", null)]
    [InlineData("my site.com", null)]
    public void DomainFor(string siteName, string? domain) => Assert.Equal(domain, UrlMapper.DomainFor(siteName));

    [Fact]
    public void UrlsEscapeEachSegmentAndTryHttpsFirst()
    {
        // The backslash becomes a path separator, the space and '#' are percent-escaped within
        // their segment, and the https URL comes before the http one.
        Assert.Equal(["https://example.com/old%20files/a%23b.bak", "http://example.com/old%20files/a%23b.bak"],
            UrlMapper.UrlsFor("example.com", "old files\\a#b.bak").Select(u => u.AbsoluteUri));
        // The probe path keeps the file's folder but replaces its name with a random 10-hex-digit
        // name ending in ".bak", so two calls give different paths.
        var probe = UrlMapper.ProbePathFor("old files/a.sql");
        Assert.Matches("^old files/bugout-probe-[0-9a-f]{10}\\.bak$", probe);
        Assert.NotEqual(probe, UrlMapper.ProbePathFor("old files/a.sql"));
    }

    /// <summary>
    /// Covers null, empty text, plain rules and text starting with a newline.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("Options -Indexes\n")]
    [InlineData("\nRewriteEngine On\n")]
    public void BlockRuleGoesOnTopOnceAndStripsBackToTheOriginal(string? original)
    {
        var day = new DateOnly(2025, 3, 9);
        var applied = HtaccessBlockRule.Apply(original, day);
        Assert.StartsWith($"# BEGIN {HtaccessBlockRule.Marker} (added 2025-03-09)", applied);
        Assert.True(HtaccessBlockRule.Contains(applied));
        // Applying to already-ruled text on a later day returns it unchanged, so the block is
        // never stacked and keeps its first date.
        Assert.Equal(applied, HtaccessBlockRule.Apply(applied, day.AddDays(1)));
        // Strip gives back the original without leading newlines, and null comes back as an empty
        // string.
        Assert.Equal((original ?? "").TrimStart('\n'), HtaccessBlockRule.Strip(applied));
    }
}
