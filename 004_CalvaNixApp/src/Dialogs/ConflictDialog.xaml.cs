using System.IO;
using System.Windows;
using CalvaNix.App.ViewModels;
using CalvaNix.Sync.Engine;
using Microsoft.Win32;

namespace CalvaNix.App.Dialogs;

/// <summary>
/// Usage: new ConflictDialog(viewModel) { Owner = this }; Resolution holds
/// the user's choice, or null when the dialog is closed without one.
/// </summary>
public partial class ConflictDialog : Window
{
    private readonly ConflictDiffViewModel _model;

    public ConflictDialog(ConflictDiffViewModel model)
    {
        _model = model;
        InitializeComponent();
        DataContext = model;
    }

    /// <summary>
    /// Null when the user closes the window rather than choosing.
    /// Otherwise ConflictResolution.Overwrite or ConflictResolution.Skip.
    /// </summary>
    public ConflictResolution? Resolution { get; private set; }

    private void OnOverwriteClick(object sender, RoutedEventArgs e)
    {
        Resolution = ConflictResolution.Overwrite;
        DialogResult = true;
    }

    private void OnSkipClick(object sender, RoutedEventArgs e)
    {
        Resolution = ConflictResolution.Skip;
        DialogResult = true;
    }

    private void OnSaveServerCopyClick(object sender, RoutedEventArgs e)
    {
        // With no saved server copy, or one no longer on disk, the click does nothing rather than
        // offering to save a missing file.
        if (_model.ServerCopyPath is null || !File.Exists(_model.ServerCopyPath)) return;

        var name = Path.GetFileName(_model.Conflict.RelativePath);
        var dialog = new SaveFileDialog
        {
            Title = "Save the server's version as",
            FileName = Path.GetFileNameWithoutExtension(name) + ".server" + Path.GetExtension(name),
            Filter = "All files|*.*",
            AddExtension = false,
        };
        if (dialog.ShowDialog(this) == true)
        {
            // The user already confirmed the target in the save dialog, so an existing file there
            // is replaced.
            File.Copy(_model.ServerCopyPath, dialog.FileName, overwrite: true);
        }
    }
}
