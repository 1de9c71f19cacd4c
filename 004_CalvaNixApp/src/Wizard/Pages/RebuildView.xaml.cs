using System.Windows;
using System.Windows.Controls;

namespace CalvaNix.App.Wizard.Pages;

public partial class RebuildView : UserControl
{
    public RebuildView()
    {
        InitializeComponent();
    }

    private RebuildPage? Page => DataContext as RebuildPage;

    // Checking the option for existing backups turns "start fresh" off.
    private void OnHaveBackupsChecked(object sender, RoutedEventArgs e)
    {
        if (Page is { } page)
        {
            // Only the checked event is handled here; turning StartFresh back on is left to the
            // binding of the other option.
            page.StartFresh = false;
        }
    }

    // PasswordBox.Password is not a bindable property (ADR-0024).
    private void OnPassphraseChanged(object sender, RoutedEventArgs e)
    {
        if (Page is { } page)
        {
            // Copies the PasswordBox text on every change so the page's Next rule sees the current
            // key.
            page.Passphrase = ((PasswordBox)sender).Password;
        }
    }
}
