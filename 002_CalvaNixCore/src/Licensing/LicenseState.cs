namespace CalvaNix.Core.Licensing;

/// <summary>
/// What the installed licence means to the running copy: the tier, the site limit,
/// the licence behind it and the notice, if any, to show. Decided without a window,
/// a disk or a network.
/// </summary>
public sealed record LicenseState(
    LicenseTier Tier,
    int? SiteLimit,
    License? License,
    LicenseNotice? Notice,
    bool BuiltIn = false)
{
    /// <summary>How many days before a hard end date the warning starts.</summary>
    public const int BetaWarningDays = 7;

    /// <summary>What an install with no valid key runs under.</summary>
    public static LicenseState Free { get; } = new(LicenseTier.Free, LicenseLimits.FreeSites, License: null, Notice: null);

    public bool IsFree => Tier == LicenseTier.Free;

    /// <summary>Whether a key is installed behind this state.</summary>
    public bool HasKey => License is not null;

    /// <summary>
    /// Decide what the installed license means, and the notice, if any, to show with it.
    ///
    /// <para>
    /// Past ValidUntil, or on a build released after UpdatesUntil, the copy falls back
    /// to Free with a notice; a hard end date less than <see cref="BetaWarningDays"/>
    /// away keeps the tier and adds a warning.
    /// </para>
    /// </summary>
    public static LicenseState Decide(
        License? license,
        DateOnly today,
        DateOnly buildReleased,
        bool builtIn = false)
    {
        if (license is null)
        {
            return Free;
        }

        // The end date itself still counts as valid. This check comes first, so a key that has
        // both ended and run out of updates reports BetaEnded.
        if (license.ValidUntil is { } validUntil && today > validUntil)
        {
            // The license is kept on the state even though it has fallen back to Free.
            return new LicenseState(
                LicenseTier.Free,
                LicenseLimits.FreeSites,
                license,
                new LicenseNotice(LicenseNoticeKind.BetaEnded, validUntil, builtIn),
                builtIn);
        }

        // Compares the build's release date, not today: a key keeps its tier on every build
        // released on or before UpdatesUntil.
        if (buildReleased > license.UpdatesUntil)
        {
            return new LicenseState(
                LicenseTier.Free,
                LicenseLimits.FreeSites,
                license,
                new LicenseNotice(LicenseNoticeKind.BuildAfterUpdates, license.UpdatesUntil, builtIn),
                builtIn);
        }

        LicenseNotice? warning = null;
        // Warns while fewer than 7 days remain, including the end day itself. Ending on the 10th:
        // warned from the 4th (6 days), not on the 3rd (7 days).
        if (license.ValidUntil is { } ends && ends.DayNumber - today.DayNumber < BetaWarningDays)
        {
            warning = new LicenseNotice(LicenseNoticeKind.BetaEndsSoon, ends, builtIn);
        }

        return new LicenseState(license.Tier, license.SiteLimit ?? LicenseLimits.SitesFor(license.Tier), license, warning, builtIn);
    }

    /// <summary>Whether adding or keeping <paramref name="count"/> sites is inside the limit.</summary>
    public bool Allows(int count) => LicenseLimits.Allows(SiteLimit, count);
}

/// <summary>
/// A note about the license: something needing attention that is not a backup.
/// </summary>
public sealed record LicenseNotice(LicenseNoticeKind Kind, DateOnly Date, bool BuiltIn = false);
