/*
 * Code-behind for the second-copy view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace CalvaNix.App.Wizard.Pages;

/// <summary>The second-copy page's code-behind.</summary>
public partial class SecondCopyView : UserControl
{
    public SecondCopyView() => InitializeComponent();
}
