/*
 * Prompts for a passphrase under the caller's reason, focusing the box on load.
 */
using System.Windows;

namespace CalvaNix.App.Dialogs;

public partial class PassphraseDialog : Window
{
    public PassphraseDialog(string reason)
    {
        InitializeComponent();
        Reason.Text = reason;
        Loaded += (_, _) => Box.Focus();
    }

    public string Passphrase => Box.Password;

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // An empty box leaves the dialog open.
        if (Box.Password.Length > 0) DialogResult = true;
    }
}
