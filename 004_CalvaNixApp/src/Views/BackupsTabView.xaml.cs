/*
 * Code-behind for a WPF user control; its constructor loads the control's XAML layout.
 */
using System.Windows.Controls;

namespace CalvaNix.App.Views;

public partial class BackupsTabView : UserControl
{
    public BackupsTabView() => InitializeComponent();
}
