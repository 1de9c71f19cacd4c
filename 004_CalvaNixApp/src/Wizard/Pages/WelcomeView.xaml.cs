/*
 * Code-behind for a WPF user control; its constructor loads the control's XAML layout.
 */
using System.Windows.Controls;

namespace CalvaNix.App.Wizard.Pages;

public partial class WelcomeView : UserControl
{
    public WelcomeView() => InitializeComponent();
}
