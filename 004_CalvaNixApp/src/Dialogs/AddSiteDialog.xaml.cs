using System.Windows;
using CalvaNix.App.ViewModels;
using CalvaNix.Core.Model;

namespace CalvaNix.App.Dialogs;

/// <summary>
/// Collects what is needed to seed one new site. Nothing is written until
/// Add is pressed: returning without a result cancels cleanly.
/// </summary>
public partial class AddSiteDialog : Window
{
    private readonly AddSiteViewModel _viewModel;

    public AddSiteDialog(AddSiteViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>The site the user chose to create; null after a cancel.</summary>
    public Site? Result { get; private set; }

    /// <summary>
    /// Add stays inert until the view model reports CanSave, so Result is only ever set from a site
    /// that passed its checks.
    /// </summary>
    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanSave) return;
        Result = _viewModel.ToSite();
        // Setting DialogResult closes the window; Result must already be assigned because the
        // caller reads it straight after ShowDialog returns.
        DialogResult = true;
    }
}
