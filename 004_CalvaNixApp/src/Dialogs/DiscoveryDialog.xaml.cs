using System.Windows;
using CalvaNix.App.ViewModels;

namespace CalvaNix.App.Dialogs;

/// <summary>
/// Review of a finished discovery. Save closes it with a true result; the
/// caller asks the DiscoveryViewModel what was chosen.
/// </summary>
public partial class DiscoveryDialog : Window
{
    public DiscoveryDialog(DiscoveryViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Closing the window any other way leaves DialogResult false, and the caller should then
    /// ignore the selections.
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
