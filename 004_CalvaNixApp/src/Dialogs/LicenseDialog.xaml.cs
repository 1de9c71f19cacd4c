using System.Windows;
using CalvaNix.App.ViewModels;

namespace CalvaNix.App.Dialogs;

public partial class LicenseDialog : Window
{
    public LicenseDialog(LicenseViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) => KeyBox.Focus();
    }

    public LicenseViewModel ViewModel => (LicenseViewModel)DataContext;

    /// <summary>
    /// An empty or non-text clipboard leaves the current key untouched.
    /// </summary>
    private void OnPasteClick(object sender, RoutedEventArgs e)
    {
        // A signed grant is one long unbroken line; pasting is the normal path here.
        if (Clipboard.ContainsText())
        {
            // Setting the view model property updates KeyBox through its binding, so the caret is
            // moved after the text is in place.
            ViewModel.KeyText = Clipboard.GetText();
            KeyBox.CaretIndex = KeyBox.Text.Length;
        }
    }
}
