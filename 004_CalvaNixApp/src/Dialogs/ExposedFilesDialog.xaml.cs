/*
 * Window showing an ExposedFilesViewModel purely through data binding, with no handlers of its
 * own.
 */
using System.Windows;
using CalvaNix.App.ViewModels;

namespace CalvaNix.App.Dialogs;

public partial class ExposedFilesDialog : Window
{
    public ExposedFilesDialog(ExposedFilesViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
