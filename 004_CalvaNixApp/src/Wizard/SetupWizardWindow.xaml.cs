using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace CalvaNix.App.Wizard;

/// <summary>
/// Hosts the wizard. A plain window rather than a WPF wizard control, so every page is an ordinary
/// page with its own view model, and so adding one never means editing this file.
/// </summary>
public partial class SetupWizardWindow : Window
{
    /// <summary>
    /// Kept so key and closing handlers can read IsBusy.
    /// </summary>
    private readonly SetupWizardViewModel _viewModel;

    public SetupWizardWindow(SetupWizardViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;

        // Setting DialogResult closes a window opened with ShowDialog, and true is what tells the
        // host setup finished.
        viewModel.Finished += (_, _) => DialogResult = true;
    }

    /// <summary>
    /// Escape closes the window, but not while a page is working. Closing is not finishing, so
    /// setup stays unfinished.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !_viewModel.IsBusy)
        {
            // Marked handled so Escape does not also reach a control on the page.
            e.Handled = true;
            Close();
        }
    }

    /// <summary>
    /// The window is never the way out on a page that is working.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_viewModel.IsBusy)
        {
            // Covers every close path, including the title bar button and Escape, so a running
            // apply is never abandoned mid-way.
            e.Cancel = true;
        }
    }
}
