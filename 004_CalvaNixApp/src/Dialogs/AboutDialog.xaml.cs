using System.Windows;
using CalvaNix.App.ViewModels;

namespace CalvaNix.App.Dialogs;

/// <summary>
/// The About dialog, bound to its view model.
/// </summary>
public partial class AboutDialog : Window
{
    public AboutDialog(AboutViewModel viewModel)
    {
        // The bindings from the XAML resolve against this view model once it is set as
        // DataContext.
        InitializeComponent();
        DataContext = viewModel;
    }
}
