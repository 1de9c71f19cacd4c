/*
 * Lets the user edit, save or remove one site's Insta-sync profile, with the view-model holding
 * the fields. The outcome reaches the caller through Result, which Save and Remove set just before
 * DialogResult because setting DialogResult closes the window.
 */
using System.IO;
using System.Windows;
using CalvaNix.App.ViewModels;
using Microsoft.Win32;

namespace CalvaNix.App.Dialogs;

/// <summary>The Insta-sync profile editor for one site.</summary>
public partial class SyncProfileDialog : Window
{
    private readonly SyncProfileViewModel _viewModel;

    public SyncProfileDialog(SyncProfileViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>The edit to apply, a removed one when the user took the profile off; null when the dialog was cancelled.</summary>
    public SyncProfileEdit? Result { get; private set; }

    private void OnBrowseLocalClick(object sender, RoutedEventArgs e)
    {
        // The picker opens in the current local folder only when that folder still exists;
        // otherwise it uses its own default.
        var dialog = new OpenFolderDialog
        {
            Title = "Choose the local folder to watch",
            InitialDirectory = Directory.Exists(_viewModel.LocalFolder) ? _viewModel.LocalFolder : null,
        };
        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.LocalFolder = dialog.FolderName;
        }
    }

    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        var confirmed = new ConfirmDialog(
            "Remove profile",
            $"Remove the Insta sync profile of {_viewModel.Site.Name}?\n" +
            "Nothing on the server or in the local folder is touched.",
            null, "Remove", true, true, null)
        { Owner = this };

        // A false or null answer counts as a cancel, so Result stays unset and the dialog stays
        // open.
        if (confirmed.ShowDialog() != true)
        {
            return;
        }

        Result = new SyncProfileEdit(null, true);
        DialogResult = true;
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // When CanSave is false the click does nothing and the dialog stays open.
        if (!_viewModel.CanSave)
        {
            return;
        }
        Result = new SyncProfileEdit(_viewModel.ToProfile(), false);
        DialogResult = true;
    }
}
