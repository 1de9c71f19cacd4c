using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CalvaNix.App.ViewModels;

/// <summary>Where activation happens: paste a key, say what came of it.</summary>
/// <remarks>
/// Activation is an offer, never a wall, and the wording says so: a refusal means the app stays
/// as it is, and the user keeps working. Nothing here can lock anything.
/// </remarks>
public sealed partial class LicenseViewModel(ILicenseService license) : ObservableObject
{
    /// <summary>What the licence is right now, read once per dialog.</summary>
    public string Current { get; private set; } = LicenseWords.TierLine(license.State);

    /// <summary>The two things people keep asking when they buy: where the key is, and the plain form.</summary>
    public string Help =>
        "Your key came by email when you bought the licence, and it is printed on your "
        + "recovery sheet. It starts with BOB1. Paste it whole; spaces, dashes and line breaks "
        + "do not matter.";

    public string BuyUrl => "https://vendor.example/#pricing";

    /// <summary>
    /// Each edit re-evaluates CanEnter so the button tracks the text box.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EnterCommand))]
    private string _keyText = string.Empty;

    [ObservableProperty]
    private string? _result;

    [ObservableProperty]
    private bool _accepted;

    /// <summary>
    /// Whitespace alone never enables the command; the key itself is passed on untrimmed, leaving
    /// cleanup of spaces and dashes to the service.
    /// </summary>
    private bool CanEnter => KeyText.Trim().Length > 0;

    [RelayCommand(CanExecute = nameof(CanEnter))]
    private void Enter()
    {
        var response = license.Enter(KeyText);

        if (response.Ok)
        {
            // Accepted is set before Result so anything bound to both sees the outcome flag
            // already settled when the message appears.
            Accepted = true;
            // Current has a private setter with no generated notification, so the refresh must be
            // raised by hand or the dialog keeps the old tier.
            Current = LicenseWords.TierLine(license.State);
            OnPropertyChanged(nameof(Current));
            Result = LicenseWords.Accepted(license.State);
        }
        else
        {
            // A refusal only resets the flag and explains; the tier line stays as it was.
            Accepted = false;
            Result = LicenseWords.Refusal(response.Problem);
        }
    }

    [RelayCommand]
    private void Buy() => Browser.Open(BuyUrl);
}
