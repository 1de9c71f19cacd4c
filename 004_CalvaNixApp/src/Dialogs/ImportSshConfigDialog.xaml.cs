/*
 * Hosts the SSH config import view over the supplied view model and reports acceptance through
 * DialogResult.
 */
using System.Windows;
using CalvaNix.App.ViewModels;

namespace CalvaNix.App.Dialogs;

public partial class ImportSshConfigDialog : Window
{
    public ImportSshConfigDialog(ImportSshConfigViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnImportClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
