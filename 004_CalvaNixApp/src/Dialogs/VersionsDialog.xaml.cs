using System.Windows;
using CalvaNix.App.ViewModels;

namespace CalvaNix.App.Dialogs;

/// <summary>
/// The version history of one file on a backed-up site, with "Open" to choose one of them.
/// The caller owns switching to the chosen snapshot; this class only says which one.
/// </summary>
public partial class VersionsDialog : Window
{
    public VersionsDialog(VersionsViewModel model)
    {
        InitializeComponent();
        DataContext = model;
    }

    /// <summary>The snapshot whose version the owner is to switch to; only meaningful when the dialog closed as accepted.</summary>
    public string? ChosenSnapshotId { get; private set; }

    /// <summary>
    /// The Open button and a row double-click both go through Choose, so they behave the same.
    /// </summary>
    private void OnOpenClick(object sender, RoutedEventArgs e) => Choose();
    private void OnRowDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Choose();

    private void Choose()
    {
        // With no row selected nothing happens: ChosenSnapshotId stays null and the dialog stays
        // open.
        if (DataContext is VersionsViewModel { Selected: { } row })
        {
            ChosenSnapshotId = row.SnapshotId;
            DialogResult = true;
        }
    }
}
