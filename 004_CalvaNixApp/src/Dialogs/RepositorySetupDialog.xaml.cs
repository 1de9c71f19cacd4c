/*
 * Runs repository setup over its view model: feeds it the password boxes, closes with true once it
 * reports Completed, and prints the recovery kit.
 */
using System.ComponentModel;
using System.Windows;
using CalvaNix.App.Infrastructure;
using CalvaNix.App.ViewModels;

namespace CalvaNix.App.Dialogs;

public partial class RepositorySetupDialog : Window
{
    private readonly RepositorySetupViewModel _viewModel;

    public RepositorySetupDialog(RepositorySetupViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to Completed that reads true closes the dialog.
        if (e.PropertyName == nameof(RepositorySetupViewModel.Completed) && _viewModel.Completed)
            DialogResult = true;
    }

    private void OnPassphraseChanged(object sender, RoutedEventArgs e)
    {
        // A change in either box copies both, keeping passphrase and confirmation paired in the
        // view model.
        _viewModel.Passphrase = PassphraseBox.Password;
        _viewModel.Confirmation = ConfirmationBox.Password;
    }

    private void OnPrintClick(object sender, RoutedEventArgs e)
    {
        string? printed = RecoveryKitPrinter.Print(_viewModel.Kit.KitSections);
        // A null result from Print leaves the kit unmarked.
        if (printed != null) _viewModel.Kit.Printed(printed);
    }
}
