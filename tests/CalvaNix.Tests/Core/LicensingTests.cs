/*
 * Checks how licence keys are verified and how a licence turns into a working state. The signing
 * tests make a key with a fresh key pair and expect the production verifier to refuse it. The
 * malformed-key tests feed hand-built text and expect a named problem and no licence. The
 * `LicenseState.Decide` tests pass the shared `Pro` licence with a date for today and a build
 * date, and check the tier, the notice, the site limit and `Allows`.
 */
using CalvaNix.Core.Licensing;

namespace CalvaNix.Tests.Core;

public class LicensingTests
{
    /// <summary>
    /// Judging by the tests below, 2027-01-10 is the last day the beta still grants Pro, and
    /// 2027-06-30 is the last build date that gets it; 25 is the licence's own site limit.
    /// </summary>
    private static readonly License Pro = new(42, LicenseTier.Pro, LicenseKind.Beta, 25, 1,
        new DateOnly(2026, 6, 1), new DateOnly(2027, 6, 30), new DateOnly(2027, 1, 10));

    [Fact]
    public void ProductionRefusesAKeySignedByAnyKeyPairWeCanMake()
    {
        // A pair made here is not the one production trusts, so signing succeeds but the check at
        // 17 must fail on the signature.
        using var pair = LicenseVerifier.CreateKeyPair();
        var key = LicenseVerifier.Sign(Pro, pair);

        var production = LicenseVerifier.Production.Check(key);
        Assert.False(production.Ok);
        Assert.Equal(KeyProblem.SignatureRefused, production.Problem);
    }

    /// <summary>
    /// Builds an 80-byte body whose first byte is the format, encoded after the prefix and a dash,
    /// so single-byte changes reach the format check.
    /// </summary>
    private static string Raw(byte format) => LicenseKey.Prefix + "-" + Base32Crockford.Encode([format, .. new byte[79]]);

    /// <summary>
    /// A cut-off key, a character outside Crockford's alphabet and format 0 are typing errors;
    /// format 2 is told apart as a newer format.
    /// </summary>
    public static TheoryData<string, KeyProblem> Malformed => new()
    {
        { "", KeyProblem.NotAKey },
        { "not a licence key", KeyProblem.NotAKey },
        { "BOB1-ABCDEFGH-JKMN", KeyProblem.TypedWrong },
        { Raw(1)[..^1], KeyProblem.TypedWrong },
        { Raw(1)[..^1] + "U", KeyProblem.TypedWrong },
        { Raw(0), KeyProblem.TypedWrong },
        { Raw(2), KeyProblem.NewerFormat },
    };

    [Theory, MemberData(nameof(Malformed))]
    public void MalformedKeyIsRefusedWithItsProblem(string text, KeyProblem problem)
    {
        var check = LicenseVerifier.Production.Check(text);
        Assert.Null(check.License);
        Assert.Equal(problem, check.Problem);
    }

    /// <summary>
    /// Trace: 2027-01-03 is seven days before the beta's last day and gets no notice, 2027-01-04
    /// gets the warning, and on 2027-01-11 the tier falls to Free; a build dated 2027-07-01, one
    /// day past the update window, also falls to Free.
    /// </summary>
    [Theory]
    [InlineData("2027-01-03", "2026-12-01", LicenseTier.Pro, null)]
    [InlineData("2027-01-04", "2026-12-01", LicenseTier.Pro, LicenseNoticeKind.BetaEndsSoon)]
    [InlineData("2027-01-10", "2027-06-30", LicenseTier.Pro, LicenseNoticeKind.BetaEndsSoon)]
    [InlineData("2027-01-11", "2026-12-01", LicenseTier.Free, LicenseNoticeKind.BetaEnded)]
    [InlineData("2027-01-01", "2027-07-01", LicenseTier.Free, LicenseNoticeKind.BuildAfterUpdates)]
    public void DecideFallsBackToFreePastTheDatesAndWarnsAWeekAhead(string today, string build, LicenseTier tier, LicenseNoticeKind? notice)
    {
        var state = LicenseState.Decide(Pro, DateOnly.Parse(today), DateOnly.Parse(build));
        Assert.Equal(tier, state.Tier);
        Assert.Equal(notice, state.Notice?.Kind);
        // Free allows 2 sites and Pro 25, so `Allows(3)` is true only while the tier stays Pro.
        Assert.Equal(tier == LicenseTier.Free ? 2 : 25, state.SiteLimit);
        Assert.Equal(tier != LicenseTier.Free, state.Allows(3));
    }

    [Theory]
    [InlineData(LicenseTier.Free, null, 2)]
    [InlineData(LicenseTier.Pro, null, 25)]
    [InlineData(LicenseTier.Agency, null, null)]
    [InlineData(LicenseTier.Pro, 40, 40)]
    public void AKeyWithoutASiteOverrideGetsItsTiersLimit(LicenseTier tier, int? overridden, int? limit)
    {
        // Both dates are 2026-12-01, inside the beta and the update window, so only the tier and
        // the override decide the limit: Agency has none, and an override of 40 beats Pro's 25.
        var state = LicenseState.Decide(Pro with { Tier = tier, SiteLimit = overridden }, new DateOnly(2026, 12, 1), new DateOnly(2026, 12, 1));
        Assert.Equal(limit, state.SiteLimit);
    }
}
