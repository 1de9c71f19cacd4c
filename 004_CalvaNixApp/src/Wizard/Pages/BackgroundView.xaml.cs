using System.Windows.Controls;

namespace CalvaNix.App.Wizard.Pages;

public partial class BackgroundView : UserControl
{
    /// <summary>
    /// All behaviour lives in BackgroundPage; this view only loads its markup.
    /// </summary>
    public BackgroundView() => InitializeComponent();
}
