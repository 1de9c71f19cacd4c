/*
 * The wizard's opening page, which supplies fixed welcome text and a list of what setup needs. Its
 * note ends with one of two licence lines, chosen from the optional licence service's state. It
 * always counts as complete, so Next is never blocked here.
 */
using CalvaNix.App.Services;

namespace CalvaNix.App.Wizard.Pages;

/// <summary>What the setup is about, what it does not change, and what it needs from the person.</summary>
public sealed class WelcomePage : WizardPage
{
    private readonly ILicenseService? _license;

    /// <summary>
    /// Each string is one item the person should have ready before starting.
    /// </summary>
    public IReadOnlyList<string> Needs { get; } = new[]
    {
        "Your hosting login: the address, username and password from your hosting panel. If another program " +
            "on this PC already connects to your host, the app can find those details.",
        "About ten minutes.",
        "A printer, or a safe place for one printed sheet: your recovery sheet.",
    };

    public WelcomePage(ILicenseService? license = null) => _license = license;

    public override string Key => "welcome";

    public override string Title => "Welcome to BugOut Backup";

    public override string RailTitle => "Welcome";

    public override string Lead =>
        "Every night, a copy of your websites lands on this PC and in your cloud folder, so a hosting " +
        "mishap never costs you your work. The next pages set that up. Each one says what it does and " +
        "starts with the recommended choice, so Next is usually the right answer.";

    /// <summary>
    /// The built-in beta line is used only when a licence service exists and its state is built in
    /// and not free. In every other case, including no service at all, the text ends with the
    /// free-version line.
    /// </summary>
    public new string? Note =>
        "Nothing here changes your websites; the app only reads from them. You can close this window at any " +
        "time and pick up where you left off. " +
        (_license is { State: { BuiltIn: true, IsFree: false } }
            ? Infrastructure.LicenseWords.WelcomeBetaLine
            : "The free version backs up two websites; a licence key can be entered at any time from Help.");

    public override bool IsComplete(SetupState state) => true;
}
