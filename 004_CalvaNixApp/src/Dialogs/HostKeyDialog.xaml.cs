using System.Windows;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.App.Dialogs;

/// <summary>
/// Shown when a server presents a key that does not match the one pinned on
/// first use. Returns true only when the user has ticked the confirmation
/// and then chosen to trust the new key.
/// The caller owns re-running the operation; this dialog owns nothing but
/// the decision.
/// </summary>
public partial class HostKeyDialog : Window
{
    public HostKeyDialog(HostKeyChangedException exception)
    {
        InitializeComponent();

        HostText.Text = $"{exception.Host}:{exception.Port} presented a key that does not match the one pinned on first use.";
        AlgorithmText.Text = exception.Algorithm;
        // Both fingerprints carry the same prefix so the user can compare them character by
        // character.
        ExpectedText.Text = "SHA256:" + exception.ExpectedFingerprint;
        ActualText.Text = "SHA256:" + exception.ActualFingerprint;

        // Trust becomes available only while the confirmation box is ticked; unticking it disables
        // Trust again.
        Confirm.Checked += (_, _) => TrustButton.IsEnabled = true;
        Confirm.Unchecked += (_, _) => TrustButton.IsEnabled = false;
    }

    private void OnTrustClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
