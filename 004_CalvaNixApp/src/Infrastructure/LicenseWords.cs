using System.Globalization;
using CalvaNix.Core.Licensing;

namespace CalvaNix.App.Infrastructure;

/// <summary>
/// Everything the app says about the licence, in one place so the status bar, the notices, the
/// licence dialog, discovery and the wizard never word the same fact two ways. An offer, never a
/// wall: every line says what stays working.
/// </summary>
public static class LicenseWords
{
    /// <summary>On the recovery sheet of a copy whose licence came built in.</summary>
    public const string SheetBetaLine =
        "This copy runs on the beta licence built into it; no key of yours is needed to restore these backups.";

    /// <summary>On the wizard's first page for a copy whose licence came built in.</summary>
    public const string WelcomeBetaLine =
        "This beta comes with a licence built in: back up as many websites as the beta allows, with no key to enter.";

    /// <summary>What the copy runs as now, in one line (licence dialog, About box).</summary>
    public static string TierLine(LicenseState state)
    {
        var limit = Limit(state);
        if (state.License is not { } license)
            return $"Free version: backs up {limit}.";
        var source = state.BuiltIn ? "built-in beta licence" : $"{license.TierName} licence";
        return state.Notice?.Kind switch
        {
            LicenseNoticeKind.BetaEnded => $"Free version: the {source} ended on {Date(state.Notice.Date)}. Backs up {limit}.",
            LicenseNoticeKind.BuildAfterUpdates => $"Free version: the {source} covers versions released until {Date(state.Notice.Date)}. Backs up {limit}.",
            _ => $"{license.TierName}, {source}: backs up {limit}"
                 + (license.ValidUntil is { } until ? $", until {Date(until)}." : "."),
        };
    }

    /// <summary>Said when a key has just been accepted.</summary>
    public static string Accepted(LicenseState state) => "Thank you, the key is accepted. " + TierLine(state);

    /// <summary>Why a typed key was not taken; the app stays as it was.</summary>
    public static string Refusal(KeyProblem problem) => problem switch
    {
        KeyProblem.NotAKey => "That is not a licence key. Keys start with BOB1; paste the whole key from the email.",
        KeyProblem.TypedWrong => "The key has a typing slip: a character is missing, extra or wrong. Paste it again from the email.",
        KeyProblem.SignatureRefused => "This key was not issued for BugOut Backup. Check that you pasted the key from your purchase email.",
        KeyProblem.NewerFormat => "This key is for a newer version of BugOut Backup. Install the newest version, then enter the key again.",
        _ => "The key was not accepted.",
    } + " Nothing has changed; the app keeps working as before.";

    /// <summary>The note in discovery and the wizard's sites page; null when the licence has no limit.</summary>
    public static string? CapNote(LicenseState state)
        => state.SiteLimit is null ? null
            : $"{TierName(state)} backs up {Limit(state)} in all. Ticked sites beyond that are kept in the list, left out of backups until a key is entered.";

    /// <summary>Discovery of a server the licence has no room left for.</summary>
    public static string ServerNotCovered(LicenseState state)
        => $"{TierName(state)} backs up {Limit(state)}, and they are taken. The server is listed but not backed up until a key is entered.";

    /// <summary>A site saved turned off because the licence has no room for it.</summary>
    public static string NotCovered(LicenseState state)
        => $"{TierName(state)} backs up {Limit(state)}; this one is kept but left out of backups until a key is entered.";

    /// <summary>The status bar while some sites are left out: <paramref name="covered"/> of <paramref name="held"/> backed up.</summary>
    public static string StatusLine(LicenseState state, int covered, int held)
        => $"{TierName(state)}: {covered} of {held} sites backed up";

    /// <summary>The one-time notice when <paramref name="leftOut"/> sites are left out for want of room.</summary>
    public static string CappedNotice(LicenseState state, int leftOut)
        => $"{leftOut} {(leftOut == 1 ? "site is" : "sites are")} left out of backups: {TierName(state)} backs up {Limit(state)}. "
           + "Everything else keeps running; a licence key brings them back in.";

    /// <summary>The key a notice is remembered as seen by: its kind and date, so a new date shows again.</summary>
    public static string NoticeKey(LicenseNotice notice)
        => notice.Kind + ":" + notice.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The words of a licence notice.</summary>
    public static string Notice(LicenseNotice notice)
    {
        var source = notice.BuiltIn ? "The built-in beta licence" : "Your licence";
        return notice.Kind switch
        {
            LicenseNoticeKind.BetaEndsSoon => $"{source} ends on {Date(notice.Date)}. After that the app backs up {LicenseLimits.FreeSites} websites, as the free version does; enter a key to keep them all.",
            LicenseNoticeKind.BetaEnded => $"{source} ended on {Date(notice.Date)}. The app now backs up {LicenseLimits.FreeSites} websites, as the free version does; enter a key to back up the rest.",
            _ => $"{source} covers versions released until {Date(notice.Date)}, and this one is newer, so it runs as the free version. Install a version from before that date, or renew the licence.",
        };
    }

    private static string TierName(LicenseState state)
        => state.IsFree ? "The free version" : $"The {state.Tier} licence";

    private static string Limit(LicenseState state)
        => state.SiteLimit is { } limit ? $"{limit} {(limit == 1 ? "site or server" : "sites and servers")}" : "any number of sites and servers";

    private static string Date(DateOnly date) => date.ToString("d MMMM yyyy", CultureInfo.CurrentCulture);
}
