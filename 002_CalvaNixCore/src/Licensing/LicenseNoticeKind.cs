namespace CalvaNix.Core.Licensing;

/// <summary>The note a license state may carry.</summary>
public enum LicenseNoticeKind
{
    /// <summary>
    /// BetaEndsSoon keeps the tier; the other two fall back to Free.
    /// </summary>
    BetaEndsSoon, BetaEnded, BuildAfterUpdates,
}
