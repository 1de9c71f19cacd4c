/*
 * Edits application settings through its view model. Each browse button opens a Windows file or
 * folder picker owned by this window and writes the chosen path into the matching view model
 * property. Save closes the dialog with true.
 */
using System.Windows;
using CalvaNix.App.ViewModels;

namespace CalvaNix.App.Dialogs;

public partial class SettingsDialog : Window
{
    private readonly SettingsViewModel _viewModel;

    public SettingsDialog(SettingsViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnBrowseEditorClick(object sender, RoutedEventArgs e)
    {
        // The filter offers executables and scripts first, with All files as a fallback, and
        // CheckFileExists rejects typed names that don't exist.
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose the editor", Filter = "Programs|*.exe;*.cmd;*.bat|All files|*.*", CheckFileExists = true };
        // Cancelling the picker leaves the current path unchanged.
        if (dialog.ShowDialog(this) == true) _viewModel.ExternalEditorPath = dialog.FileName;
    }

    private void OnBrowseFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the default local folder" };
        if (dialog.ShowDialog(this) == true) _viewModel.DefaultLocalPath = dialog.FolderName;
    }

    private void OnBrowseBackupRootClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the local backup folder (not inside OneDrive or another sync folder)" };
        if (dialog.ShowDialog(this) == true) _viewModel.BackupRoot = dialog.FolderName;
    }

    private void OnBrowseOffsiteClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the sync folder that holds the offsite copy" };
        if (dialog.ShowDialog(this) == true) _viewModel.OffsiteFolder = dialog.FolderName;
    }

    /// <summary>
    /// Save only closes with true; the caller decides what to do with the edited view model.
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
