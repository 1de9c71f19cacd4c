/*
 * Displays a probe report by binding the given view model as DataContext.
 */
using System.Windows;
using CalvaNix.App.ViewModels;

namespace CalvaNix.App.Dialogs;

public partial class ProbeReportDialog : Window
{
    public ProbeReportDialog(ProbeReportViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
